namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Fila tal como existe en <c>impresoras_excepcion</c>. <c>IdCaja = NULL</c> vale para todas las cajas.
    /// </summary>
    public sealed record FilaImpresora(int Id, int? IdCaja, string Clave, string Impresora, int Copias, bool Preguntar);

    /// <summary>
    /// Asignación ya resuelta para una clave: en qué impresora va cada documento.
    /// </summary>
    public sealed record AsignacionImpresora(string Clave, string Impresora, int Copias, bool Preguntar)
    {
        /// <summary>
        /// A blank or whitespace-only printer name counts as no printer, so the row assigns
        /// nothing.
        /// </summary>
        public bool TieneImpresora => !string.IsNullOrWhiteSpace(Impresora);
    }

    /// <summary>
    /// Un paso del árbol tal como lo guarda <c>regla_tipo_venta</c>/<c>detalle_regla</c>: tipo
    /// textual y tipo de copias.
    /// </summary>
    public readonly record struct PasoLegado(string Tipo, string TipoCopias);

    /// <summary>
    /// Resultado de qué impresora toca y cuántas copias, con el origen para diagnóstico.
    /// </summary>
    public sealed record ImpresoraResuelta(string Impresora, int Copias, bool Preguntar, OrigenImpresora Origen, string ClaveUsada, bool OmitioDocumento, string Motivo)
    {
        /// <summary>
        /// A whitespace-only name counts as no printer, just like an empty one.
        /// </summary>
        public bool Hay => !string.IsNullOrWhiteSpace(Impresora);
    }
}

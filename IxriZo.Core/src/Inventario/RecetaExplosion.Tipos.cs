namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// Una línea ya traducida de la hoja de captura de inventario.
    /// </summary>
    /// <param name="Linea">Renglón de la hoja, que vuelve al operador para que sepa dónde se equivocó.</param>
    /// <param name="Clave">Se conserva textual.</param>
    public readonly record struct RenglonColector(
        int Linea,
        string Clave,
        decimal Cantidad,
        decimal? Costo = null,
        string? Detalle = null);

    /// <summary>
    /// Un renglón que la hoja trajo y no se pudo leer, con el motivo para el reporte.
    /// </summary>
    public readonly record struct RechazoColector(int Linea, string Texto, string Motivo);
}

namespace IxriZo.Core.Reportes;

/// <summary>
/// <para>
/// DEC_00368 — lo que cambia entre un documento y otro, en la misma
/// forma de presentación.
/// </para>
/// </summary>
public sealed class PerfilDocumento
{
    /// <summary>Destino del documento.</summary>
    public string Destino { get; init; } = string.Empty;

    /// <summary>Título visible.</summary>
    public string Titulo { get; init; } = string.Empty;

    /// <summary>
    /// Encabezado (DEC_00317), una línea por dato.
    /// </summary>
    public IReadOnlyList<CampoDocumento> Encabezado { get; init; } = [];

    /// <summary>Desglose de importes (subtotal, impuestos, total).</summary>
    public IReadOnlyList<CampoDocumento> Importes { get; init; } = [];

    /// <summary>
    /// DEC_00346 — Columnas de las partidas del documento.
    /// </summary>
    public IReadOnlyList<CampoDocumento> Partidas { get; init; } = [];

    /// <summary>
    /// DEC_00357..00359 — Columnas que nunca se imprimen.
    /// </summary>
    public IReadOnlyList<string> Ocultas { get; init; } = [];

    /// <summary>
    /// ¿El costo de la partida pertenece al documento y no al producto?
    ///
    /// <para>
    /// DEC_00357 — en una compra es lo pagado, que casi nunca es
    /// el <c>Precio1</c> del catálogo.
    /// </para>
    /// </summary>
    public bool CostoEsDelDocumento { get; init; }

    /// <summary>
    /// ¿El IEPS llega <em>desglosado</em> dentro del IVA mismo?
    ///
    /// <para>
    /// DEC_00358 — en una compra, sí.
    /// </para>
    /// </summary>
    public bool IvaTraeIeps { get; init; }

    /// <summary>
    /// ¿La referencia y el UUID del documento pertenecen al proveedor y no a
    /// la tienda? (DEC_00359)
    /// </summary>
    public bool ReferenciaEsDelProveedor { get; init; }

    /// <summary>
    /// ¿Una columna que el perfil no nombra se imprime de todos modos?
    /// (DEC_00372)
    /// </summary>
    public bool MostrarNoNombradas { get; init; }

    /// <summary>
    /// Columnas de serie y folio del documento (DEC_00388).
    /// </summary>
    public IReadOnlyList<string> ColFolio { get; init; } = [];

    /// <summary>
    /// DEC_00351 — Columnas de la contraparte: el cliente en una venta y el
    /// <em>proveedor</em> en una compra.
    /// </summary>
    public IReadOnlyList<string> ColContraparte { get; init; } = [];
}

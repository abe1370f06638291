namespace IxriZo.Core.Compras;

/// <summary>
/// Neto de una línea de la compra: base sin impuestos, IVA, IEPS y neto.
/// </summary>
public readonly struct NetoLinea
{
    /// <summary>Índice del renglón en la compra.</summary>
    public int Indice { get; }

    /// <summary>Importe sin impuestos.</summary>
    public decimal Base { get; }

    /// <summary>IVA de la línea.</summary>
    public decimal Iva { get; }

    /// <summary>IEPS de la línea.</summary>
    public decimal Ieps { get; }

    /// <summary>IVA más IEPS.</summary>
    public decimal Impuestos => Iva + Ieps;

    /// <summary>Neto de la línea.</summary>
    public decimal Neto { get; }

    /// <summary>La línea no se pudo costear.</summary>
    public bool SinCostear { get; }

    /// <summary>
    /// Stores the figures as given; net is not checked against base plus taxes.
    /// </summary>
    public NetoLinea(int indice, decimal baseSinImp, decimal iva, decimal ieps, decimal neto, bool sinCostear)
    {
        Indice = indice;
        Base = baseSinImp;
        Iva = iva;
        Ieps = ieps;
        Neto = neto;
        SinCostear = sinCostear;
    }
}

/// <summary>
/// Neto de un documento de compra <b>por línea</b>, con su suma.
/// </summary>
/// <remarks>
/// Sin estado ni IO. Todo <c>decimal</c> (no <c>double</c>): es dinero.
/// </remarks>
public readonly struct NetoDocumento
{
    /// <summary>Las líneas calculadas; nunca <c>null</c>.</summary>
    public IReadOnlyList<NetoLinea> Lineas { get; }

    /// <summary>Suma de los netos de las líneas.</summary>
    public decimal Suma { get; }

    /// <summary>Cuántas líneas quedaron sin costear.</summary>
    public int SinCostear { get; }

    /// <summary>Por qué no hay nada que sumar; vacío cuando sí lo hay.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Null lines become an empty list and a null reason an empty text, so readers need no null
    /// checks; sum and count are not recomputed from the lines.
    /// </summary>
    public NetoDocumento(IReadOnlyList<NetoLinea> lineas, decimal suma, int sinCostear, string motivo)
    {
        Lineas = lineas ?? Array.Empty<NetoLinea>();
        Suma = suma;
        SinCostear = sinCostear;
        Motivo = motivo ?? string.Empty;
    }
}

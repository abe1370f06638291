namespace IxriZo.Core.Cajas;

/// <summary>
/// Catálogo de la tasa que cobra la terminal bancaria por forma de pago y
/// plazo.
/// </summary>
public sealed class TasaComisionBancaria
{
    /// <summary>Identificador del renglón del catálogo.</summary>
    public int Id { get; set; }

    /// <summary>Forma de pago a la que aplica la tasa.</summary>
    public int IdFormaPago { get; set; }

    /// <summary>0 = contado; otro valor = meses SIN intereses.</summary>
    public int PlazoMeses { get; set; }

    /// <summary>Porcentaje tal como lo cobra el banco, ej. 2.90.</summary>
    public decimal TasaPct { get; set; }

    /// <summary>Desde cuándo rige. NULL = vigente desde siempre.</summary>
    public DateTime? VigenteDesde { get; set; }

    /// <summary>NULL = vigente de forma indefinida.</summary>
    public DateTime? VigenteHasta { get; set; }

    /// <summary>
    /// Baja lógica.
    /// </summary>
    public bool Activo { get; set; } = true;
}

/// <summary>
/// Un cobro con tarjeta tal como el corte lo conoce al imprimir, más la tasa que
/// acompañó a la venta cuando se cobró.
///
/// <para>Si la tasa congelada falta, se resuelve contra el catálogo usando la
/// fecha del corte.</para>
/// </summary>
public sealed class CobroConTarjeta
{
    /// <summary>Forma de pago.</summary>
    public int IdFormaPago { get; set; }

    /// <summary>
    /// ¿Es tarjeta (débito o crédito)? Solo estos cobros entran a la estimación.</summary>
    public bool EsTarjeta { get; set; }

    /// <summary>Importe cobrado.</summary>
    public decimal Importe { get; set; }

    /// <summary>Meses SIN intereses; 0 = contado.</summary>
    public int PlazoMeses { get; set; }

    /// <summary>Tasa congelada al cobrar. NULL = se resuelve contra el catálogo.</summary>
    public decimal? TasaSnapshot { get; set; }

    /// <summary>Devolución de ESTA forma. La estimación no la descuenta; solo la avisa.</summary>
    public decimal Devuelto { get; set; }

    /// <summary>Etiqueta legible para la línea impresa.</summary>
    public string NombreForma { get; set; } = "";
}

/// <summary>
/// Comisión estimada de UNA forma, ya con los avisos de sus cobros.
/// </summary>
public sealed class ComisionPorForma
{
    /// <summary>Forma de pago.</summary>
    public int IdFormaPago { get; init; }

    /// <summary>Nombre de la forma.</summary>
    public string NombreForma { get; init; } = "";

    /// <summary>Total cobrado con esta forma.</summary>
    public decimal Cobrado { get; init; }

    /// <summary>Comisión estimada total.</summary>
    public decimal Comision { get; init; }

    /// <summary>Lo que queda después de la comisión.</summary>
    public decimal NetoEstimado { get; init; }

    /// <summary>Tasa efectiva ponderada = comisión / cobrado.</summary>
    public decimal TasaEfectivaPct { get; init; }

    /// <summary>Avisos POR FORMA (tasa ausente, negativa, del 0%, devoluciones no
    /// descontadas).</summary>
    public IReadOnlyList<string> Notas { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Resultado del cálculo. <b>Es una estimación</b>: el banco puede aplicar una
/// tasa distinta.</summary>
public sealed class ComisionBancariaResultado
{
    /// <summary>La casilla está activa.</summary>
    public bool Habilitada { get; init; }

    /// <summary>Estimación por forma de pago.</summary>
    public IReadOnlyList<ComisionPorForma> PorForma { get; init; } = Array.Empty<ComisionPorForma>();

    /// <summary>Total cobrado con tarjeta.</summary>
    public decimal TotalCobrado { get; init; }

    /// <summary>Total de comisión.</summary>
    public decimal TotalComision { get; init; }

    /// <summary>Total NETO estimado (lo que se espera del banco).</summary>
    public decimal TotalNetoEstimado { get; init; }

    /// <summary>Avisos de todas las formas: el cálculo JAMÁS omite una forma en
    /// silencio.</summary>
    public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <c>true</c> cuando la casilla está activa y hay al menos una forma en el
    /// desglose.
    /// </summary>
    public bool HayQueImprimir => Habilitada && PorForma.Count > 0;
}

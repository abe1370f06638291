using IxriZo.Fiscal;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Base gravada de una clase de IVA y el descuento por concepto que le corresponde.
/// </summary>
public readonly record struct BaseClaseIva(
    ClaseIvaVenta Clase, decimal Base, decimal Descuento = 0m);

/// <summary>
/// Clasificación del IVA en la declaración de ventas del SAT a partir de los
/// impuestos impresos de un CFDI.
/// </summary>
public static class ClasificacionIvaVenta
{
    /// <summary>Clase de un renglón: por su IVA cobrado; en cero, por exento o tasa 0 del artículo.</summary>
    public static ClaseIvaVenta DeRenglon(decimal ivaCobrado, bool exento, decimal? tasaArticulo)
    {
        // Any VAT charged, even negative, makes the line general before exemption is looked at.
        if (ivaCobrado != 0) return ClaseIvaVenta.General;
        if (exento) return ClaseIvaVenta.Exento;
        // El artículo de tasa 16/8 es gravable aunque el comprobante no incluya el
        // traslado (importe a cero), así que una tasa positiva cuenta como general.
        return tasaArticulo is { } tasa && tasa > 0
            ? ClaseIvaVenta.General
            : ClaseIvaVenta.Tasa0;
    }

    /// <summary>Bases de tasa 0 y exentas por cada IVA impreso; vacía si no hay ninguna.</summary>
    public static IReadOnlyList<BaseClaseIva> DelComprobante(CfdiImpreso? cfdi)
    {
        var resultado = new List<BaseClaseIva>();
        if (cfdi == null) return resultado;
        // A CFDI without concepts falls back to the document-level transfers; with concepts, those
        // transfers are ignored so bases are not counted twice.
        if (cfdi.Conceptos.Count == 0)
            return DeTraslados(cfdi.Traslados);
        foreach (var concepto in cfdi.Conceptos)
        {
            // Only the first VAT transfer ("002") of each concept is used.
            var iva = concepto.Traslados.FirstOrDefault(x => x?.Impuesto == "002");
            if (iva == null) continue;
            var clase = ClaseDe(iva);
            // General-rate and unreadable rates are left out; only zero-rate and exempt bases are
            // returned.
            if (clase is not (null or ClaseIvaVenta.General))
                resultado.Add(new BaseClaseIva(clase.Value,
                    iva.Base ?? concepto.Importe - concepto.Descuento, concepto.Descuento));
        }
        return Sumar(resultado);
    }

    /// <summary>Bases de tasa 0 y exentas de los IVA de nivel comprobante.</summary>
    public static IReadOnlyList<BaseClaseIva> DeTraslados(
        IEnumerable<CfdiImpresoImpuesto> traslados)
        => Sumar((traslados ?? Enumerable.Empty<CfdiImpresoImpuesto>())
            .Where(t => t != null && t.Impuesto == "002" && t.Base.GetValueOrDefault() != 0)
            .Select(t => new { clase = ClaseDe(t), t.Base })
            .Where(x => x.clase is not (null or ClaseIvaVenta.General))
            .Select(x => new BaseClaseIva(x.clase!.Value, x.Base!.Value)));

    /// <summary>
    /// Clase de un impuesto impreso; <c>null</c> si la tasa no se puede leer.
    /// <c>Exento</c> en <c>TipoFactor</c> es exento; una tasa de cero es tasa 0 y
    /// cualquier otra, general.
    /// </summary>
    private static ClaseIvaVenta? ClaseDe(CfdiImpresoImpuesto t)
    {
        if (string.Equals(t.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
            return ClaseIvaVenta.Exento;
        // A numeric rate wins over the text; the text is parsed with invariant culture, so
        // "0.160000" reads as 0.16 on any machine.
        var tasa = t.TasaOCuotaValor ?? (decimal.TryParse(t.TasaOCuota,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var parseada)
            ? parseada : null);
        // An unreadable rate yields null, so the caller skips that tax instead of guessing a
        // class.
        if (tasa is null) return null;
        return tasa == 0 ? ClaseIvaVenta.Tasa0 : ClaseIvaVenta.General;
    }

    /// <summary>Suma las bases por clase, descartando las que quedan en cero.</summary>
    public static IReadOnlyList<BaseClaseIva> Sumar(
        IEnumerable<BaseClaseIva> bases)
        => (bases ?? Enumerable.Empty<BaseClaseIva>())
            .GroupBy(b => b.Clase)
            .Select(g => new BaseClaseIva(g.Key, g.Sum(b => b.Base),
                g.Sum(b => b.Descuento)))
            .Where(b => b.Base != 0 || b.Descuento != 0)
            .OrderBy(b => b.Clase)
            .ToList();

    /// <summary>Escala las bases por clase (redondeando a centavos).</summary>
    public static IReadOnlyList<BaseClaseIva> Escalar(
        IEnumerable<BaseClaseIva> bases, decimal k)
        => Sumar(bases)
            .Select(b => new BaseClaseIva(b.Clase, R(b.Base * k), R(b.Descuento * k)))
            .ToList();

    /// <summary>Bases por clase de <paramref name="todo"/> menos las de <paramref name="parte"/>.</summary>
    public static IReadOnlyList<BaseClaseIva> Restar(
        IEnumerable<BaseClaseIva> todo, IEnumerable<BaseClaseIva> parte)
        => Sumar((todo ?? Enumerable.Empty<BaseClaseIva>())
            .Concat((parte ?? Enumerable.Empty<BaseClaseIva>())
                .Select(b => b with
                {
                    Base = -b.Base,
                    Descuento = -b.Descuento,
                })));

    /// <summary>
    /// Suma por documento las bases de tasa 0 y exentas (con sus descuentos) de las
    /// casillas que se cuentan. Lo vendido a terceros (<c>DeTerceros</c>) se resta
    /// primero de la tasa 0 y lo que sobra, de la exenta.
    /// </summary>
    public static (decimal ventasTasa0, decimal tasa0Impreso,
        decimal ventasExentas, decimal exentasImpreso) Repartir(
        IEnumerable<DocumentoIngreso> docs, bool cuentaTasa0, bool cuentaExento)
    {
        decimal ventasTasa0 = 0, tasa0Impreso = 0, ventasExentas = 0, exentasImpreso = 0;
        // With neither box counted the documents are not enumerated at all.
        if (!cuentaTasa0 && !cuentaExento)
            return (0, 0, 0, 0);
        foreach (var d in docs)
        {
            if (d.Clases == null || d.Clases.Count == 0) continue;
            // Summing first merges repeated entries of a class in the same document.
            var clases = Sumar(d.Clases);
            // A class whose box is not counted stays at zero, so third-party amounts fall through
            // entirely to the other class.
            decimal cap0 = cuentaTasa0 ? clases.Where(c => c.Clase == ClaseIvaVenta.Tasa0)
                .Sum(c => c.Base) : 0;
            decimal dsc0 = cuentaTasa0 ? clases.Where(c => c.Clase == ClaseIvaVenta.Tasa0)
                .Sum(c => c.Descuento) : 0;
            decimal capE = cuentaExento ? clases.Where(c => c.Clase == ClaseIvaVenta.Exento)
                .Sum(c => c.Base) : 0;
            decimal dscE = cuentaExento ? clases.Where(c => c.Clase == ClaseIvaVenta.Exento)
                .Sum(c => c.Descuento) : 0;
            // Third-party amounts come off the counted bases only; a negative DeTerceros is
            // treated as zero. The zero-rate base absorbs them first and only the remainder
            // reduces the exempt one. Example: DeTerceros 150, tasa 0 base 100, exempt base 80
            // gives tasa 0 0 and exempt 30.
            decimal restante = Math.Max(0, d.DeTerceros);
            if (restante > 0 && cap0 > 0)
            {
                decimal de0 = Math.Min(restante, cap0);
                cap0 -= de0;
                restante -= de0;
            }
            // Whatever exceeds both bases is dropped; it never carries over to the next document.
            if (restante > 0 && capE > 0)
            {
                decimal deE = Math.Min(restante, capE);
                capE -= deE;
            }
            ventasTasa0 += cap0;
            // Discounts are added as summed and are not reduced by the third-party amounts.
            tasa0Impreso += dsc0;
            ventasExentas += capE;
            exentasImpreso += dscE;
        }
        return (ventasTasa0, tasa0Impreso, ventasExentas, exentasImpreso);
    }

    /// <summary>
    /// Half cents round away from zero: 10.005 becomes 10.01 and -10.005 becomes -10.01.
    /// </summary>
    private static decimal R(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Una venta a crédito con IVA por declarar.
/// </summary>
public sealed record VentaPendienteIva(
    int IdVenta,
    DateTime Fecha,
    decimal Credito,
    decimal CobradoAntes,
    IReadOnlyList<IvaNoCobradoVenta> Iva,
    string Tipo = "Venta")
{
    /// <summary>Crédito que aún no se cobra.</summary>
    public decimal Pendiente =>
        Math.Max(0, Math.Round(Credito - CobradoAntes, 2));
}

/// <summary>
/// Lo que se aplica de un cobro a cuenta a una venta a crédito: importe e IVA
/// del cobro.
/// </summary>
public sealed record AplicacionCobroACuenta(
    int IdVenta,
    decimal Importe,
    IReadOnlyList<(decimal Base, string Clase, decimal Descuento)> Iva,
    string Tipo = "Venta");

using System;
using System.Collections.Generic;

namespace IxriZo.Core.Ventas;

/// <summary>
/// La regla de comisión, con el alcance como ESCALÓN: la del artículo le gana a la de su categoría, la de
/// su categoría a la de su familia y todas ellas a la global. Dentro del mismo alcance mandan la del mesero,
/// la del nivel de precio y la que tiene fechas, y después la más nueva.
/// </summary>
public readonly struct ReglaComision
{
    public int IdRegla { get; }
    public AmbitoComision Ambito { get; }
    public int IdReferencia { get; }
    public BaseComision Base { get; }
    public decimal Valor { get; }
    public int? IdMesero { get; }
    public int? NivelPrecio { get; }
    public DateTime? Desde { get; }
    public DateTime? Hasta { get; }
    public bool Activo { get; }
    public ReglaComision(int idRegla, AmbitoComision ambito, int idReferencia, BaseComision baseCalculo, decimal valor,
        int? idMesero = null, DateTime? desde = null, DateTime? hasta = null, bool activo = true,
        int? nivelPrecio = null)
    {
        IdRegla = idRegla; Ambito = ambito; IdReferencia = idReferencia; Base = baseCalculo; Valor = valor;
        IdMesero = idMesero; Desde = desde; Hasta = hasta; Activo = activo; NivelPrecio = nivelPrecio;
    }
}

/// <summary>La línea de una venta con lo que las comisiones mandan en cuenta.</summary>
public readonly struct LineaComisionable
{
    public int IdArticulo { get; }
    public int IdCategoria { get; }
    public int IdFamilia { get; }
    public decimal Cantidad { get; }
    public decimal ImporteCobrado { get; }
    public decimal? Costo { get; }
    public bool EsCortesia { get; }
    public int NivelPrecio { get; }
    public LineaComisionable(int idArticulo, int idCategoria, int idFamilia, decimal cantidad, decimal importeCobrado,
        decimal? costo = null, bool esCortesia = false, int nivelPrecio = 0)
    {
        IdArticulo = idArticulo; IdCategoria = idCategoria; IdFamilia = idFamilia; Cantidad = cantidad;
        ImporteCobrado = importeCobrado; Costo = costo; EsCortesia = esCortesia; NivelPrecio = nivelPrecio;
    }
}

/// <summary>
/// El resultado de una línea. Ambito e IdRegla dicen qué regla se tomó; Motivo dice por qué no se cobró o
/// por qué se cobró menos, para que nadie tenga que adivinarlo.
/// </summary>
public readonly struct ComisionLinea
{
    public decimal Importe { get; }
    public int? IdRegla { get; }
    public AmbitoComision? Ambito { get; }
    public string Motivo { get; }
    public ComisionLinea(decimal importe, int? idRegla, AmbitoComision? ambito, string motivo)
    { Importe = importe; IdRegla = idRegla; Ambito = ambito; Motivo = motivo ?? string.Empty; }
}

/// <summary>
/// El cálculo de la comisión, puro: por línea, por documento y el ajuste al regresar un documento.
/// </summary>
public static class ComisionCalculo
{
    public const int Decimales = 2;

    /// <summary>Una línea. Cortesía, sin cantidad o sin cobro no generan nada.</summary>
    public static ComisionLinea Calcular(LineaComisionable linea, int idMesero, DateTime fecha,
        IReadOnlyList<ReglaComision> reglas)
    {
        // Order matters: the first reason that matches is the one reported.
        if (linea.EsCortesia) return new ComisionLinea(0, null, null, "Cortesía: no se cobró, no se comisiona.");
        if (linea.Cantidad <= 0) return new ComisionLinea(0, null, null, "La línea no tiene cantidad.");
        if (linea.ImporteCobrado <= 0) return new ComisionLinea(0, null, null, "La línea no cobró nada (descuento total o importe en cero).");
        var regla = ElegirRegla(linea, idMesero, fecha, reglas);
        if (regla == null) return new ComisionLinea(0, null, null, "Ninguna regla de comisión aplica a esta línea.");
        var r = regla.Value;
        decimal importe;
        switch (r.Base)
        {
            case BaseComision.PorcentajeUtilidad:
                // Only profit-based rules need the cost; rules of other bases ignore a missing
                // cost.
                if (linea.Costo == null)
                    return new ComisionLinea(0, r.IdRegla, r.Ambito, "La regla paga sobre la utilidad y el costo de este artículo no está capturado.");
                var utilidad = linea.ImporteCobrado - linea.Costo.Value;
                if (utilidad <= 0)
                    return new ComisionLinea(0, r.IdRegla, r.Ambito, "La línea se vendió sin utilidad: no genera comisión.");
                // Example: charged 150, cost 100, Valor 10 gives 50 × 10 / 100 = 5.00.
                importe = utilidad * r.Valor / 100m;
                break;
            case BaseComision.MontoPorUnidad:
                // Paid per unit regardless of the amount charged. Example: 3 units × 2.50 = 7.50.
                importe = r.Valor * linea.Cantidad;
                break;
            default:
                // Any other base is a percentage of the amount charged. Example: 200 × 5 / 100 =
                // 10.00.
                importe = linea.ImporteCobrado * r.Valor / 100m;
                break;
        }
        // Each line is rounded to cents before the total is summed, so the document total is the
        // sum of rounded lines.
        importe = Math.Round(importe, Decimales, MidpointRounding.AwayFromZero);
        // A negative Valor gives a negative amount; it is reported as zero but keeps the rule for
        // reference.
        if (importe < 0) return new ComisionLinea(0, r.IdRegla, r.Ambito, "La regla produjo un importe negativo: se toma como cero. Revísela.");
        return new ComisionLinea(importe, r.IdRegla, r.Ambito, importe == 0 ? "La regla aplica pero da cero." : string.Empty);
    }

    /// <summary>
    /// La regla que manda. El alcance es un escalón —artículo, sobre categoría, sobre familia, sobre global—;
    /// dentro del escalón manda la del mesero sobre la compartida, la del nivel de precio sobre la general,
    /// la que tiene fechas sobre la que no, y entre iguales gana la más reciente.
    /// </summary>
    public static ReglaComision? ElegirRegla(LineaComisionable linea, int idMesero, DateTime fecha,
        IReadOnlyList<ReglaComision> reglas)
    {
        if (reglas == null || reglas.Count == 0) return null;
        ReglaComision? mejor = null;
        foreach (var r in reglas)
        {
            if (!r.Activo || !Vigente(r, fecha)) continue;
            // A rule tied to another waiter is discarded; a rule with no waiter applies to all of
            // them.
            if (r.IdMesero != null && r.IdMesero != idMesero) continue;
            if (r.NivelPrecio != null && r.NivelPrecio != linea.NivelPrecio) continue;
            if (!Alcanza(r, linea)) continue;
            if (mejor == null) { mejor = r; continue; }
            var m = mejor.Value;
            // This assumes AmbitoComision values increase in priority from global to item;
            // reordering the enum changes which rule wins.
            if (r.Ambito > m.Ambito) { mejor = r; continue; }
            if (r.Ambito < m.Ambito) continue;
            var meseroRegla = r.IdMesero != null;
            var meseroMejor = m.IdMesero != null;
            // Each tie-breaker is only checked when all the earlier ones are equal; the first
            // difference decides.
            if (meseroRegla != meseroMejor) { if (meseroRegla) mejor = r; continue; }
            var precioRegla = r.NivelPrecio != null;
            var precioMejor = m.NivelPrecio != null;
            if (precioRegla != precioMejor) { if (precioRegla) mejor = r; continue; }
            var condicioned = r.Desde != null || r.Hasta != null;
            var condicionedM = m.Desde != null || m.Hasta != null;
            if (condicioned != condicionedM) { if (condicioned) mejor = r; continue; }
            // The highest IdRegla is taken as the newest. On an exact tie the rule found first is
            // kept.
            if (r.IdRegla > m.IdRegla) mejor = r;
        }
        return mejor;
    }

    private static bool Vigente(ReglaComision r, DateTime fecha)
    {
        // Only the date part is compared, so Desde and Hasta both include the whole day.
        if (r.Desde != null && fecha.Date < r.Desde.Value.Date) return false;
        if (r.Hasta != null && fecha.Date > r.Hasta.Value.Date) return false;
        return true;
    }

    private static bool Alcanza(ReglaComision r, LineaComisionable l) => r.Ambito switch
    {
        AmbitoComision.Articulo => r.IdReferencia == l.IdArticulo,
        AmbitoComision.Categoria => r.IdReferencia == l.IdCategoria,
        AmbitoComision.Familia => r.IdReferencia == l.IdFamilia,
        AmbitoComision.Global => true,
        _ => false,
    };

    /// <summary>El documento entero: lo que se comisiona y el desglose línea por línea.</summary>
    public static (decimal Total, IReadOnlyList<ComisionLinea> Lineas) CalcularDocumento(
        IReadOnlyList<LineaComisionable> lineas, int idMesero, DateTime fecha, IReadOnlyList<ReglaComision> reglas)
    {
        var desglose = new List<ComisionLinea>();
        decimal total = 0m;
        // A null list gives zero with an empty breakdown; each returned line, even a zero one,
        // carries its reason.
        if (lineas == null) return (0m, desglose);
        foreach (var linea in lineas)
        {
            var c = Calcular(linea, idMesero, fecha, reglas);
            desglose.Add(c);
            total += c.Importe;
        }
        // Rounding again only keeps the scale fixed, since every part is already rounded to cents.
        return (Math.Round(total, Decimales, MidpointRounding.AwayFromZero), desglose);
    }

    /// <summary>
    /// La comisión que se ASIENTA al regresar el documento: solo la diferencia entre lo que corresponde y lo
    /// ya devengado, en las dos direcciones.
    /// </summary>
    public static (decimal Asentar, string Motivo) Reversa(decimal comisionQueCorresponde, decimal comisionYaDevengada)
    {
        // Positive means the commission owed is still short and is added; negative means goods
        // were returned and the excess is withdrawn.
        var delta = Math.Round(comisionQueCorresponde - comisionYaDevengada, Decimales, MidpointRounding.AwayFromZero);
        if (delta == 0) return (0m, "Ya estaba asentado: no hay nada que ajustar.");
        return (delta, delta < 0 ? "Se devolvió mercancía: se retira la comisión que ya no corresponde." : "Se devengó de menos: se completa la comisión faltante.");
    }
}

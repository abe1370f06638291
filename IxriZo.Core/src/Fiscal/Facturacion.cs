using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Un concepto (renglón) del comprobante.
/// </summary>
public readonly record struct ConceptoCfdi(
    int? IdArticulo,
    string ClaveProdServ,
    string ClaveUnidad,
    string Descripcion,
    decimal Cantidad,
    decimal ValorUnitario,
    decimal Descuento,
    decimal Importe,
    decimal Impuesto,
    string ObjetoImp,
    decimal Tasa);

/// <summary>Resultado de juntar renglones repetidos.</summary>
public readonly struct AgrupacionConceptos
{
    /// <summary>Los conceptos que quedan en la factura.</summary>
    public IReadOnlyList<ConceptoCfdi> Conceptos { get; }

    /// <summary>Partidas antes de juntar.</summary>
    public int Antes { get; }

    /// <summary>Partidas después de juntar.</summary>
    public int Despues => Conceptos.Count;

    /// <summary>Renglones que coincidieron en producto y precio pero su importe no cuadra contra
    /// cantidad × valor unitario y se dejaron por separado: el PAC rechaza un importe que no
    /// cuadra.</summary>
    public int NoJuntados { get; }

    /// <summary>En claro de por qué las partidas son menos o más.</summary>
    public string Motivo { get; }

    internal AgrupacionConceptos(IReadOnlyList<ConceptoCfdi> c, int antes, int noJuntados, string motivo)
    {
        Conceptos = c;
        Antes = antes;
        NoJuntados = noJuntados;
        Motivo = motivo;
    }
}

/// <summary>Veredicto sobre si las partidas caben en lo que se firma de una vez.</summary>
public readonly struct DictamenPartidas
{
    public bool Cabe { get; }
    public int Partidas { get; }
    public int ComprobantesNecesarios { get; }
    public string Motivo { get; }

    internal DictamenPartidas(bool cabe, int partidas, int comprobantes, string motivo)
    {
        Cabe = cabe;
        Partidas = partidas;
        ComprobantesNecesarios = comprobantes;
        Motivo = motivo;
    }
}

/// <summary>
/// Reglas de la factura global que se firma en lote: agrupar renglones repetidos y decidir si
/// caben o no.
/// </summary>
public static class PartidasFacturaConsolidada
{
    /// <summary>
    /// Junta los renglones que traen el mismo producto, al mismo precio, con la misma clave y el
    /// mismo tratamiento de impuesto.
    /// </summary>
    public static AgrupacionConceptos Agrupar(IEnumerable<ConceptoCfdi> conceptos, bool agrupar)
    {
        // A null sequence is treated as empty. The list is copied once, so the input is enumerated
        // a single time.
        var orig = conceptos?.ToList() ?? new List<ConceptoCfdi>();
        if (!agrupar || orig.Count <= 1)
        {
            // With grouping off, or with 0 or 1 rows, the rows come back untouched and the reason
            // is empty.
            return new AgrupacionConceptos(orig, orig.Count, 0, string.Empty);
        }

        // The keys are recorded in order of first appearance, so the output keeps the order of the
        // invoice rows and does not depend on dictionary order.
        var orden = new List<string>();
        var grupos = new Dictionary<string, List<ConceptoCfdi>>(StringComparer.Ordinal);
        foreach (var c in orig)
        {
            var llave = Llave(c);
            if (!grupos.TryGetValue(llave, out var lista))
            {
                lista = new List<ConceptoCfdi>();
                grupos[llave] = lista;
                orden.Add(llave);
            }
            lista.Add(c);
        }

        var salida = new List<ConceptoCfdi>();
        var noJuntados = 0;
        foreach (var llave in orden)
        {
            var lista = grupos[llave];
            if (lista.Count == 1)
            {
                salida.Add(lista[0]);
                continue;
            }

            // Quantity, amount, discount and tax are summed, so the invoice totals are the same
            // before and after merging.
            var cantidad = lista.Sum(x => x.Cantidad);
            var importe = lista.Sum(x => x.Importe);
            var descuento = lista.Sum(x => x.Descuento);
            var impuesto = lista.Sum(x => x.Impuesto);

            // Si juntar las filas deja el concepto sin cuadrar contra cantidad × valor unitario,
            // el PAC rechaza el comprobante: el grupo se deja por separado y el total no cambia.
            if (decimal.Round(cantidad * lista[0].ValorUnitario, 2, MidpointRounding.AwayFromZero) != importe)
            {
                noJuntados += lista.Count;
                salida.AddRange(lista);
                continue;
            }

            // The merged row takes every other field from the first row of the group. Because the
            // key compares at six decimals, that row's unit price stands for the whole group.
            var j = lista[0] with
            {
                Cantidad = cantidad,
                Importe = importe,
                Descuento = descuento,
                Impuesto = impuesto,
            };
            salida.Add(j);
        }

        // The reason is empty only when nothing was merged. If every group failed the check, the
        // reason begins with a space, which the Trim below removes.
        var motivo = salida.Count == orig.Count
            ? string.Empty
            : $"Se juntaron renglones repetidos: la factura pasa de {orig.Count} a {salida.Count} " +
              "partidas. Los importes no cambian.";
        if (noJuntados > 0)
        {
            motivo +=
                $" {noJuntados} renglón(es) se dejaron separados porque juntarlos dejaría el " +
                "concepto sin cuadrar contra cantidad × valor unitario, y el PAC lo rechazaría.";
        }

        return new AgrupacionConceptos(salida, orig.Count, noJuntados, motivo.Trim());
    }

    /// <summary>
    /// Llave de agrupación. El precio unitario y la tasa se comparan a seis decimales.
    /// </summary>
    private static string Llave(ConceptoCfdi c)
    {
        // The separator keeps the fields apart, so different splits of the same text cannot
        // produce the same key. A null id becomes "-" and does not collide with any numeric id.
        const char S = '\u001F'; // fuera de uso en cualquier descripción
        return string.Join(S,
            c.IdArticulo?.ToString() ?? "-",
            (c.ClaveProdServ ?? string.Empty).Trim(),
            (c.ClaveUnidad ?? string.Empty).Trim(),
            (c.Descripcion ?? string.Empty).Trim(),
            c.ValorUnitario.ToString("F6", CultureInfo.InvariantCulture),
            (c.ObjetoImp ?? string.Empty).Trim(),
            c.Tasa.ToString("F6", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Dice si las partidas caben en el máximo dado (sin base de datos, para poder probarse).
    /// </summary>
    public static DictamenPartidas Revisar(int partidas, int maximo)
    {
        if (partidas < 0)
        {
            partidas = 0;
        }

        // A maximum of zero or less means there is no limit: everything fits in one invoice.
        if (maximo <= 0)
        {
            return new DictamenPartidas(true, partidas, 1, string.Empty);
        }

        if (partidas <= maximo)
        {
            return new DictamenPartidas(true, partidas, 1, string.Empty);
        }

        // Ceiling division. For example, 250 items with a maximum of 100 need (250 + 99) / 100 = 3
        // invoices.
        var haran = (partidas + maximo - 1) / maximo;
        return new DictamenPartidas(
            false, partidas, haran,
            $"La factura llevaría {partidas} partidas y el máximo capturado es {maximo}. " +
            $"Harían falta {haran} facturas. Seleccione menos tickets, o encienda «juntar " +
            "renglones repetidos» en la configuración: los importes no cambian y casi siempre " +
            "bastan menos partidas.");
    }
}

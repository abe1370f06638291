using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes;

/// <summary>El DESCUENTO PACTADO con el cliente que se aplica al venderle un artículo: por regla de artículo, subfamilia,
/// familia o categoría y, si ninguna aplica, el descuento general de la ficha del cliente.</summary>
public static class DescuentoClienteArticulo
{
    /// <summary>Resuelve el descuento MANDANDO EL ÁMBITO: UNA sola regla, de la ESPECIFICIDAD más fina que tenga el dato
    /// — <c>ARTICULO → SUBFAMILIA → FAMILIA → CATEGORIA</c>— y, SI NO TIENE NINGUNO de esos ámbitos, el
    /// <c>descuento GENERAL</c> de la ficha. Un artículo que no admite descuento no recibe ninguno.</summary>
    public static DescuentoResuelto Resolver(IEnumerable<ReglaDescuentoCliente> reglas, int idArticulo, int? idFamilia, int? idSubfamilia,
        int? idCategoria, decimal? descuentoGeneral, bool permiteDescuento = true)
    {
        // El ARTÍCULO dice "este producto no admite descuento": corta TODO, CON RAZÓN EXPLÍCITA.
        if (!permiteDescuento)
            return new DescuentoResuelto(0m, AmbitoDescuento.Ninguno, 0,
                "El artículo está marcado como que NO admite descuento: el convenio con el cliente no puede saltarse una decisión del catálogo.");

        // Order is most specific first, and the first scope with a matching rule wins outright; a
        // rule with 0 % at the article still beats a family rule of 15 %, because it is returned
        // and normalised to zero.
        foreach (var ambito in new[] { AmbitoDescuento.Articulo, AmbitoDescuento.Subfamilia, AmbitoDescuento.Familia, AmbitoDescuento.Categoria })
        {
            var id = ambito switch
            {
                AmbitoDescuento.Articulo => idArticulo > 0 ? (int?)idArticulo : null,
                AmbitoDescuento.Subfamilia => idSubfamilia,
                AmbitoDescuento.Familia => idFamilia,
                _ => idCategoria,
            };

            // A scope without an id, or with id zero or negative, is skipped rather than matched
            // against rules stored with IdAmbito 0.
            if (!id.HasValue || id.Value <= 0) continue;
            var regla = Mejor(reglas, ambito, id.Value);
            if (regla == null) continue;

            // The stored percentage is clamped before use, so a rule of 120 gives 100 and one of
            // 12.345 gives 12.35.
            var pct = Normalizar(regla.Value.Porcentaje);
            return new DescuentoResuelto(pct, ambito, regla.Value.Id,
                $"Pactado con el cliente por {Texto(ambito)}: {pct:0.##} %.");
        }

        // The general discount applies only when no scope found a rule; null counts as zero and
        // ends in Ninguno.
        var general = Normalizar(descuentoGeneral ?? 0m);
        if (general > 0m)
            return new DescuentoResuelto(general, AmbitoDescuento.General, 0,
                $"Descuento general de la ficha del cliente: {general:0.##} %.");

        return new DescuentoResuelto(0m, AmbitoDescuento.Ninguno, 0,
            "Este cliente no tiene descuento pactado para este artículo.");
    }

    /// <summary>La regla de MENOR Id entre las de este ámbito para este id; ante Ids iguales queda la primera.</summary>
    private static ReglaDescuentoCliente? Mejor(IEnumerable<ReglaDescuentoCliente> reglas, AmbitoDescuento ambito, int idAmbito)
    {
        ReglaDescuentoCliente? mejor = null;
        // A null rule list behaves as empty, so every scope misses and the general discount
        // decides.
        foreach (var r in reglas ?? System.Array.Empty<ReglaDescuentoCliente>())
        {
            if (r.Ambito != ambito || r.IdAmbito != idAmbito) continue;
            // Strictly greater-or-equal skips, so among duplicate Ids the first one seen is kept.
            if (mejor != null && r.Id >= mejor.Value.Id) continue;
            mejor = r;
        }
        return mejor;
    }

    public static decimal Normalizar(decimal pct)
    {
        // Zero and negative values both become 0; values above 100 become 100 without rounding.
        if (pct <= 0m) return 0m;
        if (pct > 100m) return 100m;
        // AwayFromZero sends 2.005 to 2.01, where the default banker's rounding would give 2.00.
        return Math.Round(pct, 2, MidpointRounding.AwayFromZero);
    }

    public static string Texto(AmbitoDescuento a) => a switch
    {
        AmbitoDescuento.Articulo => "artículo",
        AmbitoDescuento.Subfamilia => "subfamilia",
        AmbitoDescuento.Familia => "familia",
        AmbitoDescuento.Categoria => "categoría",
        AmbitoDescuento.General => "la ficha del cliente",
        _ => "ninguno",
    };

    /// <summary>Hay al menos una regla de descuento pactada con el cliente.</summary>
    public static bool TieneConvenio(IEnumerable<ReglaDescuentoCliente> reglas) => (reglas ?? System.Array.Empty<ReglaDescuentoCliente>()).Any();
}

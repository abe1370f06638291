using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes;

/// <summary>Las PARTES del domicilio en su forma de TEXTO: la línea que se guarda en la ficha, la que se imprime en el
/// ticket y la del domicilio de ENTREGA con sus referencias.</summary>
public static class DomicilioTexto
{
    /// <summary>Línea compacta con los campos capturados. Formato `calle, Ext. n, Int. n, colonia, municipio, ciudad, estado,
    /// país, C.P. n`: separadores `, `, y `Ext.`, `Int.` y `C.P.` solo cuando hay valor. Referencias y teléfono quedan fuera.</summary>
    public static string Linea(DomicilioCliente? d)
    {
        if (d == null) return string.Empty;
        var partes = new List<string>
        {
            Limpio(d.Calle), Prefijo("Ext.", d.NumeroExterior), Prefijo("Int.", d.NumeroInterior),
            Limpio(d.Colonia), Limpio(d.Municipio), Limpio(d.Ciudad), Limpio(d.Estado), Limpio(d.Pais),
            Prefijo("C.P.", d.CodigoPostal),
        };
        // Blank parts are dropped before joining, so no empty ", , " pieces appear; all blank
        // gives an empty string.
        return string.Join(", ", partes.Where(p => p.Length > 0));
    }

    /// <summary>La línea del domicilio con las referencias al final, entre paréntesis, cuando las hay.</summary>
    public static string ConReferencias(DomicilioCliente? d)
    {
        var linea = Linea(d);
        var ref_ = Limpio(d?.Referencias);
        if (ref_.Length == 0) return linea;
        // With references but no address line, the references alone are returned without the
        // "Ref.:" wrapper.
        return linea.Length == 0 ? ref_ : $"{linea} (Ref.: {ref_})";
    }

    /// <summary>Como <see cref="Linea"/>, pero sin repetir el municipio cuando es igual a la ciudad.</summary>
    public static string LineaCompacta(DomicilioCliente? d)
    {
        if (d == null) return string.Empty;
        var municipio = Limpio(d.Municipio);
        var ciudad = Limpio(d.Ciudad);
        // Comparison is on trimmed values and ignores case, so " Puebla" and "PUEBLA" count as
        // equal; an empty municipio is never removed.
        if (!string.IsNullOrWhiteSpace(municipio) && string.Equals(municipio, ciudad, StringComparison.OrdinalIgnoreCase))
            return Linea(d with { Municipio = "" });
        return Linea(d);
    }

    /// <summary>Hay DATOS en alguna parte del domicilio</summary>
    public static bool TieneUbicacion(DomicilioCliente? d) =>
        d != null && new[] { d.Calle, d.NumeroExterior, d.NumeroInterior, d.Colonia, d.Municipio, d.Ciudad, d.Estado, d.CodigoPostal }.Any(x => Limpio(x).Length > 0);

    /// <summary>Línea que se GUARDA en la ficha: con partes, la línea compuesta; sin ellas, la dirección capturada.</summary>
    public static string LineaParaGuardar(string lineaCompuesta, DomicilioCliente? partes, string direccionActual) =>
        TieneUbicacion(partes) ? lineaCompuesta : Limpio(direccionActual);

    /// <summary>Línea del TICKET: compacta con partes, y SI NO las hubo, el campo capturado.</summary>
    public static string ParaImprimir(DomicilioCliente? partes, string direccionCapturada) =>
        TieneUbicacion(partes) ? LineaCompacta(partes) : Limpio(direccionCapturada);

    /// <summary>El domicilio de ENTREGA que se imprime: con ubicación, el de entrega con sus referencias; sin ella, el fiscal
    /// impreso con las referencias de la entrega.</summary>
    public static string EntregaParaImprimir(DomicilioCliente? entrega, string fiscalImpreso)
    {
        // Location ignores references, phone and country, so an entrega holding only references
        // falls back to the fiscal line.
        if (TieneUbicacion(entrega)) return ConReferencias(entrega);
        var fiscal = Limpio(fiscalImpreso);
        var ref_ = Limpio(entrega?.Referencias);
        if (ref_.Length == 0) return fiscal;
        return fiscal.Length == 0 ? ref_ : $"{fiscal} (Ref.: {ref_})";
    }

    private static string Limpio(string? s) => (s ?? string.Empty).Trim();

    private static string Prefijo(string etiqueta, string? valor)
    {
        var v = Limpio(valor);
        return v.Length == 0 ? string.Empty : $"{etiqueta} {v}";
    }
}

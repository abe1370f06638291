/*
 * Builds a Carta Porte version 3.1 complement with LINQ to XML and attaches it to a CFDI 4.0
 * document. AgregarComplemento makes sure the root declares the cartaporte31 prefix and has a
 * cfdi:Complemento container, then appends the element returned by ConstruirCartaPorte.
 * ConstruirCartaPorte builds Ubicaciones, then Mercancias (with Autotransporte inside it when
 * present), then an optional FiguraTransporte, each from a per-section helper. Decimals are
 * written with invariant culture at fixed scales, and Claves turns free-text code lists into
 * normalized, de-duplicated tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;

namespace IxriZo.CartaPorte;

public static class CartaPorteXmlBuilder
{
    public const string NS_CARTAPORTE = "http://www.sat.gob.mx/CartaPorte31";
    public const string NS_CFDI = "http://www.sat.gob.mx/cfd/4";

    /// <summary>
    /// The implicit string-to-XNamespace conversion lets every element below be named as cp +
    /// "Name", which places it in the complement namespace.
    /// </summary>
    private static readonly XNamespace cp = NS_CARTAPORTE;
    private static readonly XNamespace cfdi = NS_CFDI;

    /// <summary>
    /// Appends a cartaporte31:CartaPorte element into an existing CFDI 4.0 XDocument.
    /// </summary>
    public static void AgregarComplemento(XDocument cfdiDoc, CartaPorteFull data)
    {
        // A null document and a document without a root element both throw ArgumentNullException.
        if (cfdiDoc?.Root == null) throw new ArgumentNullException(nameof(cfdiDoc));

        XElement root = cfdiDoc.Root!;
        // The prefix is declared once on the root so serialized children use cartaporte31: instead
        // of redeclaring the namespace. Adding the same xmlns attribute a second time would throw,
        // which is why it is checked first.
        if (root.Attribute(XNamespace.Xmlns + "cartaporte31") == null)
            root.Add(new XAttribute(XNamespace.Xmlns + "cartaporte31", NS_CARTAPORTE));

        // An existing Complemento is reused so other complements already in it are kept. Calling
        // this twice appends a second CartaPorte element.
        XElement complemento = root.Element(cfdi + "Complemento");
        if (complemento == null) { complemento = new XElement(cfdi + "Complemento"); root.Add(complemento); }
        complemento.Add(ConstruirCartaPorte(data));
    }

    public static XElement ConstruirCartaPorte(CartaPorteFull data)
    {
        var h = data.Header;
        // A blank or whitespace IdCCP is replaced by a generated one, and that value is stored
        // back into the header.
        var idCCP = string.IsNullOrWhiteSpace(h.IdCCP) ? GenerarIdCCP() : h.IdCCP;
        h.IdCCP = idCCP;

        var root = new XElement(cp + "CartaPorte",
            new XAttribute("Version",          "3.1"),
            new XAttribute("IdCCP",            idCCP),
            new XAttribute("TranspInternac",   h.TranspInternac ? "Sí" : "No"),
            new XAttribute("ViaTransporte",    string.IsNullOrWhiteSpace(h.ViaTransporte) ? "01" : h.ViaTransporte)
        );

        if (h.TranspInternac)
        {
            if (!string.IsNullOrWhiteSpace(h.EntradaSalidaMerc))
                root.SetAttributeValue("EntradaSalidaMerc", h.EntradaSalidaMerc);
            // ViaEntradaSalida repeats ViaTransporte, with the same "01" default when that field
            // is blank.
            root.SetAttributeValue("ViaEntradaSalida", string.IsNullOrWhiteSpace(h.ViaTransporte) ? "01" : h.ViaTransporte);
        }
        if (h.TotalDistRec.HasValue)
            root.SetAttributeValue("TotalDistRec", Dec3(h.TotalDistRec.Value));

        if (h.TranspInternac)
        {
            // Codes are split and normalized by Claves, and only the first ten are kept. For
            // example, "imd; exd" yields IMD and EXD. The container is left out when no codes
            // remain.
            var regs = Claves(h.RegimenAduanero).Take(10).ToList();
            if (regs.Count > 0)
                root.Add(new XElement(cp + "RegimenesAduaneros",
                    regs.Select(r => new XElement(cp + "RegimenAduaneroCCP", new XAttribute("RegimenAduanero", r)))));
        }

        // Ubicaciones is always emitted, even when the list is empty.
        var ubs = new XElement(cp + "Ubicaciones");
        foreach (var u in data.Ubicaciones) ubs.Add(ConstruirUbicacion(u));
        root.Add(ubs);

        // PesoBrutoTotal and NumTotalMercancias come from data as given; they are not recomputed
        // from the Mercancia items. The weight unit is fixed to KGM.
        var merc = new XElement(cp + "Mercancias",
            new XAttribute("PesoBrutoTotal",   Dec3(data.PesoBrutoTotal)),
            new XAttribute("UnidadPeso",       "KGM"),
            new XAttribute("NumTotalMercancias", data.NumTotalMercancias));
        foreach (var m in data.Mercancias) merc.Add(ConstruirMercancia(m));
        if (data.Autotransporte != null) merc.Add(ConstruirAutotransporte(data.Autotransporte));
        root.Add(merc);

        if (data.Figuras.Any())
        {
            var fig = new XElement(cp + "FiguraTransporte");
            foreach (var f in data.Figuras) fig.Add(ConstruirFigura(f));
            root.Add(fig);
        }
        return root;
    }

    private static XElement ConstruirUbicacion(CartaPorteUbicacion u)
    {
        var el = new XElement(cp + "Ubicacion", new XAttribute("TipoUbicacion", u.TipoUbicacion));
        if (!string.IsNullOrWhiteSpace(u.IDUbicacion))     el.SetAttributeValue("IDUbicacion",     u.IDUbicacion);
        if (!string.IsNullOrWhiteSpace(u.RFC))             el.SetAttributeValue("RFCRemitenteDestinatario", u.RFC);
        if (!string.IsNullOrWhiteSpace(u.NombreRemitenteDestinatario)) el.SetAttributeValue("NombreRemitenteDestinatario", u.NombreRemitenteDestinatario);
        if (!string.IsNullOrWhiteSpace(u.NumRegIdTrib))    el.SetAttributeValue("NumRegIdTrib",    u.NumRegIdTrib);
        if (!string.IsNullOrWhiteSpace(u.ResidenciaFiscal))el.SetAttributeValue("ResidenciaFiscal",u.ResidenciaFiscal);
        if (u.FechaHoraSalidaLlegada.HasValue)
            el.SetAttributeValue("FechaHoraSalidaLlegada", u.FechaHoraSalidaLlegada.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        // DistanciaRecorrida is written only for a "Destino" location, matched case-insensitively,
        // so "destino" also qualifies. On any other location it is dropped even if set.
        if (u.TipoUbicacion.Equals("Destino", StringComparison.OrdinalIgnoreCase) && u.DistanciaRecorrida.HasValue)
            el.SetAttributeValue("DistanciaRecorrida", Dec3(u.DistanciaRecorrida.Value));

        // Estado, Pais and CodigoPostal are always present: a null Estado or CodigoPostal becomes
        // an empty string, and a blank Pais becomes MEX. The remaining address parts appear only
        // when non-blank.
        var dom = new XElement(cp + "Domicilio",
            new XAttribute("Estado",      (u.Estado ?? "").Trim()),
            new XAttribute("Pais",        string.IsNullOrWhiteSpace(u.Pais) ? "MEX" : u.Pais),
            new XAttribute("CodigoPostal",(u.CodigoPostal ?? "")));
        if (!string.IsNullOrWhiteSpace(u.Calle))           dom.SetAttributeValue("Calle",          u.Calle);
        if (!string.IsNullOrWhiteSpace(u.NumeroExterior))  dom.SetAttributeValue("NumeroExterior", u.NumeroExterior);
        if (!string.IsNullOrWhiteSpace(u.NumeroInterior))  dom.SetAttributeValue("NumeroInterior", u.NumeroInterior);
        if (!string.IsNullOrWhiteSpace(u.Colonia))         dom.SetAttributeValue("Colonia",        u.Colonia);
        if (!string.IsNullOrWhiteSpace(u.Localidad))       dom.SetAttributeValue("Localidad",      u.Localidad);
        if (!string.IsNullOrWhiteSpace(u.Referencia))      dom.SetAttributeValue("Referencia",     u.Referencia);
        if (!string.IsNullOrWhiteSpace(u.Municipio))       dom.SetAttributeValue("Municipio",      u.Municipio);
        el.Add(dom);
        return el;
    }

    private static XElement ConstruirMercancia(CartaPorteMercancia m)
    {
        // These values are passed unchecked, and the XAttribute constructor throws
        // ArgumentNullException when any of them is null.
        var el = new XElement(cp + "Mercancia",
            new XAttribute("BienesTransp", m.BienesTransp),
            new XAttribute("Descripcion",  m.Descripcion),
            new XAttribute("Cantidad",     Dec3(m.Cantidad)),
            new XAttribute("ClaveUnidad",  m.ClaveUnidad),
            new XAttribute("PesoEnKg",     Dec3(m.PesoEnKg)));
        if (!string.IsNullOrWhiteSpace(m.Unidad))      el.SetAttributeValue("Unidad", m.Unidad);
        if (!string.IsNullOrWhiteSpace(m.Dimensiones)) el.SetAttributeValue("Dimensiones", m.Dimensiones);
        el.SetAttributeValue("MaterialPeligroso", m.MaterialPeligroso ? "Sí" : "No");
        // The hazardous-material details are written only when the item is flagged and a key is
        // present. Note that DescEmbalaje is emitted under the attribute name DescripEmbalaje.
        if (m.MaterialPeligroso && !string.IsNullOrWhiteSpace(m.CveMaterialPeligroso))
        {
            el.SetAttributeValue("CveMaterialPeligroso", m.CveMaterialPeligroso);
            if (!string.IsNullOrWhiteSpace(m.Embalaje))    el.SetAttributeValue("Embalaje",        m.Embalaje);
            if (!string.IsNullOrWhiteSpace(m.DescEmbalaje))el.SetAttributeValue("DescripEmbalaje", m.DescEmbalaje);
        }
        if (m.ValorMercancia.HasValue)
        {
            // For example, 1500 becomes "1500.00". Moneda is written only alongside a value and
            // defaults to MXN.
            el.SetAttributeValue("ValorMercancia", Dec2(m.ValorMercancia.Value));
            el.SetAttributeValue("Moneda", string.IsNullOrWhiteSpace(m.Moneda) ? "MXN" : m.Moneda);
        }
        if (!string.IsNullOrWhiteSpace(m.FraccionArancelaria))
            el.SetAttributeValue("FraccionArancelaria", m.FraccionArancelaria);
        return el;
    }

    private static XElement ConstruirAutotransporte(CartaPorteAutotransporte a)
    {
        var el = new XElement(cp + "Autotransporte",
            new XAttribute("PermSCT",    a.PermSCT),
            new XAttribute("NumPermisoSCT", a.NumPermisoSCT));
        el.Add(new XElement(cp + "IdentificacionVehicular",
            new XAttribute("ConfigVehicular",  a.ConfigVehicular),
            new XAttribute("PesoBrutoVehicular", Dec2(a.PesoBrutoVehicular ?? 0)),
            new XAttribute("PlacaVM",   a.PlacaVM),
            new XAttribute("AnioModeloVM", (a.AnioModeloVM ?? "").Trim())));

        // Seguros is always added, and it stays empty if no insurer name is set. Each insurer's
        // policy defaults to "" when missing, and PrimaSeguro can appear only in the cargo branch.
        var seg = new XElement(cp + "Seguros");
        if (!string.IsNullOrWhiteSpace(a.NombreAseg))
        { seg.SetAttributeValue("AseguraRespCivil", a.NombreAseg);
          seg.SetAttributeValue("PolizaRespCivil",  a.NumPolizaSegur ?? ""); }
        if (!string.IsNullOrWhiteSpace(a.AseguraMedAmbiente))
        { seg.SetAttributeValue("AseguraMedAmbiente", a.AseguraMedAmbiente);
          seg.SetAttributeValue("PolizaMedAmbiente",  a.PolizaMedAmbiente ?? ""); }
        if (!string.IsNullOrWhiteSpace(a.AseguraCarga))
        { seg.SetAttributeValue("AseguraCarga", a.AseguraCarga);
          seg.SetAttributeValue("PolizaCarga",  a.PolizaCarga ?? "");
          if (a.PrimaSeguro.HasValue) seg.SetAttributeValue("PrimaSeguro", Dec2(a.PrimaSeguro.Value)); }
        el.Add(seg);

        if (a.Remolques.Any())
        {
            var rems = new XElement(cp + "Remolques");
            foreach (var r in a.Remolques)
                rems.Add(new XElement(cp + "Remolque",
                    new XAttribute("SubTipoRem", r.SubTipoRem),
                    new XAttribute("Placa",      r.Placa)));
            el.Add(rems);
        }
        return el;
    }

    private static XElement ConstruirFigura(CartaPorteFigura f)
    {
        var el = new XElement(cp + "TiposFigura",
            new XAttribute("TipoFigura",  f.TipoFigura),
            new XAttribute("NombreFigura", f.NombreFigura));
        if (!string.IsNullOrWhiteSpace(f.RFCFigura))      el.SetAttributeValue("RFCFigura",      f.RFCFigura);
        if (!string.IsNullOrWhiteSpace(f.NumLicencia))    el.SetAttributeValue("NumLicencia",    f.NumLicencia);
        if (!string.IsNullOrWhiteSpace(f.NumRegIdTribFigura))    el.SetAttributeValue("NumRegIdTribFigura",    f.NumRegIdTribFigura);
        if (!string.IsNullOrWhiteSpace(f.ResidenciaFiscalFigura))el.SetAttributeValue("ResidenciaFiscalFigura",f.ResidenciaFiscalFigura);
        // Each distinct normalized code becomes its own PartesTransporte child, with no count
        // limit, unlike the ten-item cap on RegimenesAduaneros.
        foreach (var pt in Claves(f.PartesTransporte))
            el.Add(new XElement(cp + "PartesTransporte", new XAttribute("ParteTransporte", pt)));
        return el;
    }

    /// <summary>
    /// The first three characters of the 36-character GUID are replaced with "CCC", and the result
    /// is uppercased. Length and hyphen positions are kept, so "3f2a9c1e-…" becomes "CCCA9C1E-…".
    /// </summary>
    public static string GenerarIdCCP() =>
        ("CCC" + Guid.NewGuid().ToString("D")[3..]).ToUpperInvariant();

    /// <summary>
    /// The delimiters include brackets and quotes, so array-like text such as ["ab", "cd'] yields
    /// AB and CD, and "ab;AB" yields AB once. Null or whitespace input gives an empty sequence. The
    /// result is materialized, so enumerating it again does not repeat the split.
    /// </summary>
    public static IEnumerable<string> Claves(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return Array.Empty<string>();
        return texto.Split([',', ';', ' ', '[', ']', '"', '\'', '\n', '\r', '\t'],
                           StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim().ToUpperInvariant())
                    .Where(t => t.Length > 0)
                    .Distinct()
                    .ToList();
    }

    /// <summary>
    /// Values are rounded to the stated scale, so Dec3(1.23456) gives "1.235" and Dec2(7) gives
    /// "7.00".
    /// </summary>
    private static string Dec3(decimal v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    private static string Dec2(decimal v) => v.ToString("0.00",  CultureInfo.InvariantCulture);
}

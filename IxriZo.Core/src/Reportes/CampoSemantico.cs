/*
 * Maps a report column name to a semantic group and sorts columns by those groups. De normalizes
 * the name, then tests rule blocks in a fixed order where the first match wins, so a name that
 * fits several groups lands in the earliest block. Ordenar sorts by the numeric value of the
 * resulting Campo, which makes the enum's declaration order the display order of columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxriZo.Core.Reportes;

public static class CampoSemantico
{
    /// <summary>
    /// Declaration order is the column order Ordenar produces, so moving a member moves every
    /// column of that group; Otro sorts ahead of Fiscal, Estatus, Notas and Auditoria.
    /// </summary>
    public enum Campo
    {
        Identidad,
        Nombre,
        FechaDocumento,
        Partes,
        Clasificacion,
        Cantidades,
        Costos,
        Precios,
        Importes,
        Otro,
        Fiscal,
        Estatus,
        Notas,
        Auditoria,
    }

    public static CampoSemantico.Campo De(string columna)
    {
        string n = (columna ?? string.Empty).Trim();
        if (n.Length == 0) return CampoSemantico.Campo.Otro;
        // The rules below match against this normalized key, e.g. "Fecha_Creación UTC" becomes
        // "fechacreacionutc".
        string k = Normalizar(n);

        // Audit checks run first so that "FechaCreacionUtc" ends up here and not under
        // FechaDocumento, whose "fecha" prefix would also match.
        if (k.EndsWith("utc") || k.StartsWith("fechacreacion") || k.StartsWith("fechamodificacion")
            || k.StartsWith("fechaalta") || k.StartsWith("fechabaja") || k.StartsWith("fechaactualizacion")
            || k.StartsWith("creadopor") || k.StartsWith("creadapor") || k.StartsWith("modificadopor")
            || k.StartsWith("usuarioalta") || k.StartsWith("usuariomodifica") || k == "rowver" || k == "rowversion")
            return CampoSemantico.Campo.Auditoria;

        // A "numero" prefix counts only for short keys: "numeroserie" (11 chars) is Identidad,
        // "numerodecuenta" (14) is not. Names ending in "clave" that start with a classification
        // or party prefix fall through, so "ClienteClave" reaches Partes.
        if (k is "folio" or "serie" or "clave" or "codigo" or "codigobarras" or "sku" or "uuid"
            || k.StartsWith("folio") || k.EndsWith("folio")
            || (k.StartsWith("numero") && k.Length <= 12)
            || (k.EndsWith("clave") && !k.StartsWith("familia") && !k.StartsWith("subfamilia") && !k.StartsWith("categoria") && !k.StartsWith("unidad") && !EsParte(k))
            || k.StartsWith("codigo"))
            return CampoSemantico.Campo.Identidad;

        // A trailing "nombre" is skipped for classification and party names, so "FamiliaNombre" is
        // Clasificacion and "ProveedorNombre" is Partes.
        if (k is "nombre" or "descripcion" or "razonsocial" or "nombrecomercial" or "articulo" or "concepto"
            || k.StartsWith("nombre") || k.StartsWith("descripcion") || k.EndsWith("descripcion")
            || (k.EndsWith("nombre") && !EsClasificacion(k) && !EsParte(k)))
            return CampoSemantico.Campo.Nombre;

        if (k is "fecha" or "hora" || k.StartsWith("fecha") || k.StartsWith("hora"))
            return CampoSemantico.Campo.FechaDocumento;

        if (EsClasificacion(k)) return CampoSemantico.Campo.Clasificacion;
        if (EsParte(k)) return CampoSemantico.Campo.Partes;

        // Cantidades is checked before the money groups, so "CantidadTotal" stays here even though
        // it also ends in "total".
        if (k.StartsWith("existencia") || k.StartsWith("cantidad") || k.StartsWith("stock") || k is "piezas" or "peso" or "unidades" or "metros"
            || k.StartsWith("minimo") || k.StartsWith("maximo") || k.EndsWith("existencia") || k.EndsWith("cantidad"))
            return CampoSemantico.Campo.Cantidades;

        // Costos and Precios come before Importes, so "PrecioTotal" is Precios and "CostoImporte"
        // is Costos.
        if (k.StartsWith("costo") || k.EndsWith("costo")) return CampoSemantico.Campo.Costos;
        if (k.StartsWith("precio") || k.EndsWith("precio")) return CampoSemantico.Campo.Precios;

        if (k is "subtotal" or "utilidad" or "importe" or "iva" or "ieps" or "neto" or "total" or "abono"
               or "cargo" or "saldo" or "monto" or "descuento" or "pagado" or "margen" or "cambio"
            || k.StartsWith("total") || k.StartsWith("subtotal") || k.StartsWith("importe") || k.StartsWith("saldo")
            || k.StartsWith("descuento") || k.StartsWith("impuesto") || k.StartsWith("utilidad") || k.StartsWith("monto")
            || k.EndsWith("total") || k.EndsWith("importe") || k.EndsWith("saldo"))
            return CampoSemantico.Campo.Importes;

        if (k.Contains("sat") || k.StartsWith("tasa") || k.StartsWith("regimen") || k.StartsWith("usocfdi")
            || k.StartsWith("metodopago") || k.StartsWith("formapago") || k.StartsWith("objetoimp")
            || k.StartsWith("claveprodserv") || k.StartsWith("retencion") || k == "rfc")
            return CampoSemantico.Campo.Fiscal;

        // The "es" and "no" prefix tests read the third character of the trimmed original name,
        // before lowercasing, so "EsActivo" and "NoFacturable" match while "escala" does not.
        if (k is "estatus" or "estado" or "activo" or "activa" or "cancelada" or "cancelado" or "descontinuado"
            || k.StartsWith("estatus")
            || (k.StartsWith("es") && n.Length > 2 && char.IsUpper(n[2]))
            || k.StartsWith("maneja") || k.StartsWith("permite") || k.StartsWith("requiere") || k.StartsWith("aplica")
            || (k.StartsWith("no") && n.Length > 2 && char.IsUpper(n[2])))
            return CampoSemantico.Campo.Estatus;

        if (k.StartsWith("observacion") || k.StartsWith("nota") || k.StartsWith("motivo") || k.StartsWith("comentario"))
            return CampoSemantico.Campo.Notas;

        return CampoSemantico.Campo.Otro;
    }

    /// <summary>
    /// Stable ordering: columns in the same group keep their input order through the index
    /// tie-break, and null input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Ordenar(IEnumerable<string> columnas)
        => (columnas ?? Array.Empty<string>())
            .Select((c, i) => (Column: c, Indice: i))
            .OrderBy(t => (int)De(t.Column))
            .ThenBy(t => t.Indice)
            .Select(t => t.Column)
            .ToList();

    /// <summary>
    /// The bare "tipo" prefix is limited to 16 normalized characters, e.g. "tipomovimiento" (14) is
    /// a classification.
    /// </summary>
    private static bool EsClasificacion(string k)
        => k.StartsWith("familia") || k.StartsWith("subfamilia") || k.StartsWith("categoria")
            || k.StartsWith("unidad") || k.StartsWith("marca") || k is "tipo" or "linea" or "talla" or "color"
            || (k.StartsWith("tipo") && k.Length <= 16);

    private static bool EsParte(string k)
        => k.StartsWith("cliente") || k.StartsWith("proveedor") || k.StartsWith("tienda")
            || k.StartsWith("almacen") || k.StartsWith("caja") || k.StartsWith("vendedor")
            || k.StartsWith("cajero") || k.StartsWith("usuario") || k.StartsWith("mesero")
            || k.StartsWith("repartidor") || k.StartsWith("sucursal");

    /// <summary>
    /// Decomposes to Unicode form D and drops the combining marks, which strips accents ("Almacén"
    /// becomes "almacen"). It then removes spaces, underscores, dots and parentheses and lowercases
    /// with the invariant culture.
    /// </summary>
    private static string Normalizar(string s)
    {
        var sb = new StringBuilder(s.Length);
        string formD = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < formD.Length; i++)
        {
            char c = formD[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark
                || c == ' ' || c == '_' || c == '.' || c == '(' || c == ')') continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}

namespace IxriZo.Fiscal;

/// <summary>
/// La serie de la nota de crédito: reconoce su marca, arma los predicados SQL que separan las notas
/// de las facturas y da el nombre del documento.
/// </summary>
public static class NotaCreditoSerie
{
    /// <summary>La marca con la que empieza la serie de una nota de crédito.</summary>
    public const string Prefijo = "NC";

    /// <summary>
    /// El <c>TipoDeComprobante</c> del SAT de la nota de crédito: <b>egreso</b>.
    /// </summary>
    public const string TipoComprobanteEgreso = "E";

    /// <summary>¿La serie identifica una nota de crédito? Sin importar mayúsculas ni los espacios iniciales.</summary>
    public static bool Es(string serie) => (serie ?? string.Empty).TrimStart().StartsWith(Prefijo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Predicado SQL que es verdadero cuando la serie de la columna indicada es de nota de crédito.
    /// Se calcula sobre la serie, igual que <see cref="Es"/>.
    /// </summary>
    /// <param name="columna">
    /// El calificador completo de la serie, p. ej. <c>m.SERIE</c> o <c>mi.SERIE</c>.
    /// </param>
    public static string SqlEs(string columna) => $"UPPER(LTRIM(ISNULL({columna}, ''))) LIKE '{Prefijo}%'";

    /// <summary>La misma regla en su negativo: la suma de ambos es el total.</summary>
    public static string SqlNoEs(string columna) => $"UPPER(LTRIM(ISNULL({columna}, ''))) NOT LIKE '{Prefijo}%'";

    /// <summary>
    /// ¿El comprobante es una nota de crédito? Cuando viene el tipo de comprobante, manda el tipo
    /// (egreso); sin tipo, decide la serie.
    /// </summary>
    public static bool EsComprobante(string? tipoComprobante, string serie)
    {
        var tipo = (tipoComprobante ?? string.Empty).Trim();
        // A blank or whitespace type falls back to the series; any non-blank type other than E
        // means not a credit note, whatever the series.
        if (tipo.Length <= 0)
        {
            return Es(serie);
        }

        return string.Equals(tipo, TipoComprobanteEgreso, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El nombre del documento en pantalla y en el ticket.</summary>
    public static string NombreDocumento(string tipoComprobante, string serie) => EsComprobante(tipoComprobante, serie) ? "NOTA DE CRÉDITO"
            : "FACTURA";
}

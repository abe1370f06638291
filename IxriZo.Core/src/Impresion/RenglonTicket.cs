namespace IxriZo.Core.Impresion;

/// <summary>
/// Lo que acompaña a la descripción de una partida en el ticket: el identificador configurado, la
/// observación de la partida, los componentes del kit y el separador entre renglones.
/// </summary>
public static class RenglonTicket
{
    /// <summary>La descripción a imprimir y los renglones que van debajo de la cantidad.</summary>
    public sealed record Partida(string Descripcion, IReadOnlyList<string> Extras);

    /// <summary>
    /// Arma la partida del ticket de texto. Con <see cref="IdentificadorRenglon.Automatico"/> la
    /// clave va antepuesta a la descripción, como en el diseño; con otro identificador va en su
    /// propio renglón.
    /// </summary>
    public static Partida Componer(string descripcion, string? clave, string? barras, string? observacion,
        IdentificadorRenglon identificador, bool imprimeObservacion, int ancho, string? kit)
    {
        var c = (clave ?? string.Empty).Trim();
        var d = identificador == IdentificadorRenglon.Automatico && c.Length > 0 ? c + " " + descripcion : descripcion;
        var extras = new List<string>();
        foreach (var texto in Renglones(IdentificadorYObservacionParaReporte(clave, barras, observacion,
                     identificador == IdentificadorRenglon.Automatico ? IdentificadorRenglon.Ninguno : identificador,
                     imprimeObservacion)).Concat(Renglones(TextoDeKitParaReporte(kit))))
            extras.AddRange(TicketTexto.Envolver("  " + texto, ancho));
        return new Partida(d, extras);
    }

    /// <summary>
    /// El identificador (clave o código de barras, según la configuración) y la observación de la
    /// partida, un renglón cada uno; vacío si no hay nada. En automático el diseño pone la clave.
    /// </summary>
    public static string IdentificadorYObservacionParaReporte(string? clave, string? barras, string? observacion,
        IdentificadorRenglon identificador = IdentificadorRenglon.Automatico, bool imprimeObservacion = true)
    {
        var partes = new List<string>();
        var id = identificador switch
        {
            IdentificadorRenglon.Clave => (clave ?? string.Empty).Trim(),
            IdentificadorRenglon.Codigo => (barras ?? string.Empty).Trim(),
            _ => string.Empty,
        };
        if (id.Length > 0) partes.Add((identificador == IdentificadorRenglon.Clave ? "Clave: " : "Código: ") + id);
        var obs = (observacion ?? string.Empty).Trim();
        if (imprimeObservacion && obs.Length > 0) partes.Add("Obs: " + obs);
        return string.Join(Environment.NewLine, partes);
    }

    /// <summary>Los componentes del kit, un renglón cada uno; vacío sin kit.</summary>
    public static string TextoDeKitParaReporte(string? kit) => string.Join(Environment.NewLine, Renglones(kit));

    /// <summary>
    /// La línea de guiones entre partidas cuando se pide separarlas; nunca en el ticket compacto ni
    /// después de la última.
    /// </summary>
    public static string Separador(bool separaRenglones, bool compacto, int indice, int renglones, int ancho) =>
        separaRenglones && !compacto && indice < renglones - 1 && ancho > 0 ? new string('-', ancho) : string.Empty;

    private static IEnumerable<string> Renglones(string? texto) =>
        (texto ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);
}

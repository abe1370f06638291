namespace IxriZo.Core.Restaurante;

/// <summary>
/// Datos de la mesa que se agregan al ticket: la MESA, las PERSONAS,
/// las observaciones de la comanda y las notas por artículo.
/// </summary>
public sealed record DatosTicketRestaurante(
    string Mesa,
    int? Personas,
    string ObsComanda,
    IReadOnlyList<(string? Titulo, string Notas)> Notas);

public static class TicketRestaurante
{
    public const string ClaveMesa = "REST_TICKET_MESA";
    public const string ClaveComensales = "REST_TICKET_COMENSALES";
    public const string ClaveObservaciones = "REST_TICKET_OBSERVACIONES";
    public const string ClaveKitDetalle = "REST_TICKET_KIT_DETALLE";

    /// <summary>Renglones que se agregan al texto del ticket.</summary>
    public static IReadOnlyList<string> Renglones(DatosTicketRestaurante? d, bool mesa,
        bool comensales, bool observaciones)
    {
        var lineas = new List<string>();
        if (d is null)
            return lineas;

        // The table text is trimmed; when empty it is left out and only the guest count (if any)
        // is printed.
        var linea = (mesa ? (d.Mesa ?? string.Empty).Trim() : string.Empty);
        // Zero or negative guest counts print nothing; 1 is singular.
        var personas = comensales && d.Personas is > 0
            ? d.Personas.Value == 1 ? "1 persona" : $"{d.Personas.Value} personas"
            : string.Empty;
        if (linea.Length > 0 && personas.Length > 0)
            lineas.Add($"{linea} · {personas}");
        else if (linea.Length > 0)
            lineas.Add(linea);
        else if (personas.Length > 0)
            lineas.Add(personas);

        if (observaciones)
        {
            // Primero las observaciones de la comanda, luego las notas.
            foreach (var l in ReglasCocinaCuenta.RenglonesObservacion(
                         ObservacionesMesa.DelCliente(d.ObsComanda)))
                lineas.Add(l);

            if (d.Notas is not null)
                foreach (var (titulo, notas) in d.Notas)
                {
                    // Line breaks become spaces so that each note takes exactly one receipt line;
                    // blank notes are dropped.
                    var nota = (notas ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                    if (nota.Length == 0)
                        continue;
                    var pre = (titulo ?? string.Empty).Trim();
                    lineas.Add(pre.Length > 0 ? $"· {pre}: {nota}" : "· " + nota);
                }
        }

        return lineas;
    }

    /// <summary>
    /// Junta el texto existente con los renglones nuevos, uno por línea.
    /// </summary>
    public static string Unir(string? existentes, IReadOnlyList<string> renglones)
    {
        // Only the existing text is trimmed; new lines are joined with "\n" as they are.
        var previo = (existentes ?? string.Empty).Trim();
        var nuevos = renglones.Count == 0 ? string.Empty : string.Join("\n", renglones);
        if (previo.Length == 0)
            return nuevos;
        if (nuevos.Length == 0)
            return previo;
        return previo + "\n" + nuevos;
    }
}

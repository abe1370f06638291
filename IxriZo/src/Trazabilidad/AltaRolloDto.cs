/*
 * Holds the data for registering a roll: its number, metres, width, tone and notes, with every
 * string defaulting to empty.
 */
namespace IxriZo.Trazabilidad;

public sealed class AltaRolloDto
{
    public string NumeroRollo { get; set; } = "";
    public decimal Metros { get; set; }
    public decimal Ancho { get; set; }
    public string Tono { get; set; } = "";
    public string Observaciones { get; set; } = "";
}

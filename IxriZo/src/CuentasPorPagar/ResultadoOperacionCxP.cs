/*
 * Outcome of a payables operation: a success flag, the generated id and folio, and a message.
 */
namespace IxriZo.CuentasPorPagar;

public sealed class ResultadoOperacionCxP
{
    public bool    Exitoso        { get; set; }
    public int     IdGenerado     { get; set; }
    public string  FolioGenerado  { get; set; } = "";
    public string  Mensaje        { get; set; } = "";
}

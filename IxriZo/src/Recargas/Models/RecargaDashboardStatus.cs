namespace IxriZo.Recargas.Models;

/// <summary>Conteo de las recargas EMIDA por estatus, para el tablero.</summary>
public sealed class RecargaDashboardStatus
{
    public int Total { get; set; }
    public int Aprobadas { get; set; }
    public int Rechazadas { get; set; }
    public int Errores { get; set; }
    public int Pendientes { get; set; }
}

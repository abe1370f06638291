namespace IxriZo.Core.Ventas;

/// <summary>Cómo terminó el ticket del que se quitó una partida.</summary>
public enum DestinoTicketQuitado
{
    SinDocumento,
    Cobrada,
    Suspendida,
    Descartada,
}

namespace IxriZo.Core.Plataformas;

/// <summary>Los estados que se le avisan a Deliverect.</summary>
public enum EstadoDeliverect
{
    Aceptada,
    ListaParaRecoger,
    Finalizada,
    Cancelada,
    Fallida,
}

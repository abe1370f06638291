namespace IxriZo.Notificaciones
{
    /// <summary>Gravedad de una notificación (de menor a mayor).</summary>
    public enum NivelNotificacion
    {
        Info = 0,
        Advertencia = 1,
        Critico = 2,
    }
}

namespace IxriZo.Core.Configuracion
{
    /// <summary>Cómo están guardados los secretos de la caja.</summary>
    public enum JuicioSecretos
    {
        Bueno,
        Alerta,
        Malo,
    }
}

namespace IxriZo.Mantenimiento
{
    /// <summary>Qué hace una depuración: cerrar lo anterior a una fecha de corte, o reiniciar los módulos.</summary>
    public enum ModoDepuracion
    {
        CierrePorFecha = 0,
        Reiniciar = 1,
    }
}

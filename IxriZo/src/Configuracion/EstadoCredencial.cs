namespace IxriZo.Configuracion
{
    /// <summary>
    /// Cómo terminó la validación de un usuario que autoriza la caja.
    /// </summary>
    internal enum EstadoCredencial
    {
        Valida,
        FaltanDatos,
        Incorrecta,
        SinPermiso,
        SinConexion,
    }
}

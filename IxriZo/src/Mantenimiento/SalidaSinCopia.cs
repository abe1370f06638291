namespace IxriZo.Mantenimiento
{
    /// <summary>Qué hace el programa cuando no pudo sacar la copia previa a la depuración.</summary>
    public enum SalidaSinCopia
    {
        /// <summary>No se sabe el motor: se bloquea la depuración.</summary>
        Bloquear = 0,
        /// <summary>Servidor propio sin respaldo local.</summary>
        SinRespaldoLocal = 1,
        /// <summary>Azure: queda la restauración a un punto en el tiempo (PITR) del servicio.</summary>
        PitrAzure = 2,
    }
}

namespace IxriZo.Configuracion
{
    /// <summary>
    /// La llave de secretos de despliegue de esta caja (<c>SECRETOS_KEY</c> en <c>conexion.ini</c>),
    /// vista desde la pantalla de configuración.
    /// </summary>
    internal static class Cifrado
    {
        /// <summary>La llave que quedó en el ini de esta caja (vacía = no hay).</summary>
        internal static string LlaveConfigurada() => SecretosDespliegue.LlaveActual();

        /// <summary>Escribe la llave en el ini y lo guarda; vacía la quita.</summary>
        internal static void ConfigurarLlave(string llave)
        {
            AppConfig.Ini.Write("General", SecretosDespliegue.CLAVE_INI, (llave ?? string.Empty).Trim());
            AppConfig.Ini.Save();
        }
    }
}

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Decide cómo respaldar la base antes de una depuración, según el motor en que corre.
    /// </summary>
    public static class RespaldoDepuracion
    {
        /// <summary>El motor en que corre la base, para decidir CÓMO respaldarla.</summary>
        public static MotorBaseDepuracion DeEdicion(int? engineEdition)
        {
            // Only editions 5 and 8 count as Azure, and only 1 to 4 as a local server. Null or any
            // other edition gives NoSeSabe, which SalidaCuandoNoHayCopia turns into Bloquear.
            return engineEdition switch
            {
                5 or 8 => MotorBaseDepuracion.Azure,        // SQL Database / Azure SQL Managed Instance
                1 or 2 or 3 or 4 => MotorBaseDepuracion.Local, // Personal / Standard / Enterprise / Express
                _ => MotorBaseDepuracion.NoSeSabe
            };
        }

        /// <summary>
        /// Qué hace el programa cuando no pudo sacar la copia. Función pura.
        /// </summary>
        public static SalidaSinCopia SalidaCuandoNoHayCopia(MotorBaseDepuracion motor)
            => motor switch
            {
                MotorBaseDepuracion.Local => SalidaSinCopia.SinRespaldoLocal,
                MotorBaseDepuracion.Azure => SalidaSinCopia.PitrAzure,
                _ => SalidaSinCopia.Bloquear
            };

        /// <summary>
        /// A null, empty or blank detalle adds no "Detalle" section. Otherwise the detail is
        /// trimmed so stray line breaks don't pad the message.
        /// </summary>
        public static string MensajeNoSeSabe(string detalle)
            => "No se pudo confirmar en qué servidor está la base (Azure o un servidor"
             + " propio), así que no se puede decidir cómo respaldarla. No se borró nada.\n\n"
             + "Revise la conexión y vuelva a intentarlo."
             + (string.IsNullOrWhiteSpace(detalle) ? string.Empty : "\n\nDetalle: " + detalle.Trim());
    }
}

namespace IxriZo.Notificaciones
{
    /// <summary>
    /// Modelo de una notificación del sistema. Tipo y Titulo forman la clave
    /// de la notificación.
    /// </summary>
    public sealed class Notificacion
    {
        /// <summary>
        /// Empty defaults keep Clave free of null text; with both unset, the key is just "|".
        /// </summary>
        public string Tipo { get; init; } = "";
        public string Titulo { get; init; } = "";
        public string Mensaje { get; init; } = "";
        public NivelNotificacion Nivel { get; init; }
        /// <summary>
        /// Modulo is not part of Clave, so alerts differing only by module share one key.
        /// </summary>
        public string? Modulo { get; init; }

        /// <summary>Clave de la notificación.</summary>
        public string Clave => $"{Tipo}|{Titulo}";
    }
}

namespace IxriZo.Dispositivos
{
    /// <summary>Valores de fábrica de la ventana de lectura de la báscula serial.</summary>
    internal static class Bascula
    {
        /// <summary>Milisegundos entre una revisión del puerto y la siguiente.</summary>
        public const int AnchoLecturaDefault = 15;
        /// <summary>Revisiones seguidas sin bytes nuevos para dar por completa una lectura sin terminador.</summary>
        public const int EstabilidadDefault = 4;
    }
}

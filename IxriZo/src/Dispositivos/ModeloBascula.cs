namespace IxriZo.Dispositivos
{
    /// <summary>Protocolo de la báscula serial (el número es el que recibe <see cref="HarnessLectura"/>).</summary>
    public enum ModeloBascula
    {
        /// <summary>Torrey: se le pide el peso con «P».</summary>
        Torrey = 0,
        /// <summary>Magellan: se le pide el peso con «W».</summary>
        Magellan = 1,
    }
}

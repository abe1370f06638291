namespace IxriZo.Configuracion
{
    /// <summary>Perfiles de comando de la impresora de tickets (como se muestran en el selector del cajón).</summary>
    internal static class ImpresionConfig
    {
        public const string PerfilEscPos = "ESC/POS";
        public const string PerfilSte = "Star";
    }
}

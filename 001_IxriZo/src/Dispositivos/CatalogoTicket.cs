namespace IxriZo.Dispositivos
{
    /// <summary>Comandos de fábrica de la impresora de tickets, en bytes decimales separados por coma.</summary>
    internal static class CatalogoTicket
    {
        /// <summary>Apertura del cajón en ESC/POS (ESC p 0 25 250).</summary>
        public const string CajonApertura = "27,112,0,25,250";
        /// <summary>Apertura del cajón en impresoras Star.</summary>
        public const string CajonAperturaSte = "27,7,10,10";
    }
}

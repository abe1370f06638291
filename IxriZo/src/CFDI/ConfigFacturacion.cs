namespace IxriZo.CFDI
{
    /// <summary>
    /// Configuración de facturación. El lugar de expedición es el código postal del emisor.
    /// </summary>
    internal static class ConfigFacturacion
    {
        /// <summary>
        /// Missing or null settings give an empty string, never null.
        /// </summary>
        internal static string LugarExpedicion()
            => (CfdiConfigStore.Get("EMISOR_CODIGO_POSTAL", "") ?? string.Empty).Trim();
    }
}

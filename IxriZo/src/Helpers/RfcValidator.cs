namespace IxriZo.Helpers
{
    /// <summary>
    /// Validación del RFC capturado en el receptor de factura. SOLO valida el
    /// FORMATO: no calcula ni verifica el dígito verificador.
    /// </summary>
    public static class RfcValidator
    {
        public const string GenericoNacional = "XAXX010101000";
        public const string GenericoExtranjero = "XEXX010101000";

        /// <summary>
        /// RFC con formato CFDI 4.0: 12 caracteres para personas morales o
        /// 13 para personas físicas, sin verificar el dígito verificador.
        /// </summary>
        public static bool EsValido(string? rfc) =>
            IxriZo.Core.Fiscal.ReceptorFactura.RfcConFormatoValido(rfc);

        /// <summary>True si el RFC es uno de los dos genéricos oficiales del SAT.</summary>
        public static bool EsGenerico(string? rfc)
        {
            string r = (rfc ?? string.Empty).Trim().ToUpperInvariant();
            // Trimmed and compared in upper case, so " xaxx010101000 " counts as generic.
            return r == GenericoNacional || r == GenericoExtranjero;
        }
    }
}

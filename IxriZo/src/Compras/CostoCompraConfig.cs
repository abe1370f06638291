using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>
    /// Si el CostoUnitario capturado en la compra ya trae el impuesto dentro.
    /// Apagada por defecto: ante cualquier error o valor ausente devuelve false.
    /// </summary>
    public static class CostoCompraConfig
    {
        public const string Clave = "COMPRAS_COSTO_INCLUYE_IMPUESTO";

        /// <summary>
        /// This is not cached: every call reads the configuration again.
        /// </summary>
        public static bool CapturadoConImpuesto()
        {
            try
            {
                // If Get returns null, Trim throws. The catch turns that into false, so a missing
                // key means the cost does not include tax.
                string v = new ConfigService().Get(Clave).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CostoCompraConfig] " + ex.Message);
                return false;
            }
        }
    }
}

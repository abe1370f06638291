using System;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;

namespace IxriZo.Restaurante
{
    /// <summary>Liquidación (pago) de las comisiones devengadas de los meseros.</summary>
    public static partial class ComisionLiquidacionService
    {
        /// <summary>
        /// Política de liquidación de la configuración: solo sobre lo cobrado
        /// (COMISION_SOLO_SOBRE_COBRADO) y mínimo a pagar (COMISION_MINIMO_LIQUIDAR).
        /// </summary>
        public static PoliticaComision Politica()
        {
            var cfg = new ConfigService();
            string? soloCobrado = cfg.Get("COMISION_SOLO_SOBRE_COBRADO");
            bool sobreCobrado = string.Equals(soloCobrado?.Trim(), "TRUE", StringComparison.OrdinalIgnoreCase)
                                || soloCobrado?.Trim() == "1";
            decimal minimo = decimal.TryParse(cfg.Get("COMISION_MINIMO_LIQUIDAR"), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var m) && m > 0m ? m : 0m;
            return new PoliticaComision(sobreCobrado, minimo);
        }
    }
}

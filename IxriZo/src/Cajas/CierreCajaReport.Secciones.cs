using System;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport
    {
        /// <summary>Si la sección del corte está prendida en la configuración (TRUE, 1 o SI).</summary>
        private static bool SeccionPrendida(string clave)
        {
            string? valor = new IxriZo.Configuracion.ConfigService().Get(clave)?.Trim();
            return string.Equals(valor, "TRUE", StringComparison.OrdinalIgnoreCase)
                   || valor == "1"
                   || string.Equals(valor, "SI", StringComparison.OrdinalIgnoreCase);
        }
    }
}

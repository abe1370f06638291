using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras;

/// <summary>
/// ¿El descuento en pesos que captura una compra viene <b>con impuestos incluidos</b>
/// (baja el TOTAL en ese importe) o <b>sin impuestos</b> (como el <c>Descuento</c> del
/// CFDI)? La opción de Configuración nace encendida (con impuestos incluidos) y el
/// administrador puede apagarla.
/// </summary>
public static class DescuentoCompraConfig
{
    public const string Clave = "COMPRAS_DESCUENTO_INCLUYE_IMPUESTO";

    /// <summary>
    /// ¿El descuento del proveedor baja el TOTAL incluyendo sus impuestos? Por
    /// defecto sí. Un fallo al leer la configuración equivale a no saberlo y se deja
    /// el defecto (sigue encendida).
    /// </summary>
    public static bool IncluyeImpuesto
    {
        get
        {
            try
            {
                // ConfigService is created on every read, so a change in Configuración takes
                // effect on the next access without restarting.
                string v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();

                // Ausente (BD anterior) → defecto; solo un valor reconocible como
                // apagado la apaga.
                if (v.Length == 0) return true;
                // Only FALSE, 0 or NO, in any case, turn it off; any other text, such as "off",
                // leaves it on.
                return !(v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
                         v.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                         v.Equals("NO", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Swallowed on purpose: a configuration error must not block a purchase, so the
                // default applies.
                AppLogger.Debug("[DescuentoCompraConfig] " + ex.Message);
                return true;
            }
        }
    }

    /// <summary>Texto de ayuda del campo del descuento.</summary>
    public static string AyudaPanel()
        => "Descuento del proveedor en pesos. Se reparte entre los renglones antes de " +
           "impuestos y baja su costo. Con la casilla «El descuento en pesos del proveedor " +
           "incluye impuestos» encendida (de fábrica, en Configuración → Compras), teclear " +
           "$100 baja el total $100; apagada, $100 es sin impuestos, como el «Descuento» del CFDI.";
}

using System;
using IxriZo.Configuracion;

namespace IxriZo.Ventas;

// La política de impuestos (IVA / IEPS) se lee del catálogo de Configuración del Sistema.
//
// Dos banderas: IVA y IEPS. Separadas a propósito: se puede tener activo IEPS y DESACTIVADO el IVA.
public static class ImpuestosCajaConfig
{
    // Default maestro, para los que no tienen contexto de caja a la mano. Lee POS_IMPUESTOS. Si no
    // hay valor, prendido.
    public static bool PrendidosPorOmision(ConfigService? cfg = null) => Leer(cfg, "POS_IMPUESTOS", null);

    /// <summary>
    /// Falls back to the USAR_IVA key when POS_USAR_IVA is empty; IEPS and the master default have
    /// no fallback key.
    /// </summary>
    public static bool UsaIva(ConfigService? cfg = null) => Leer(cfg, "POS_USAR_IVA", "USAR_IVA");

    public static bool UsaIeps(ConfigService? cfg = null) => Leer(cfg, "POS_USAR_IEPS", null);

    private static bool Leer(ConfigService? cfg, string clave, string? respaldo)
    {
        try
        {
            var c = cfg ?? new ConfigService();
            var v = c.Get(clave);
            if (string.IsNullOrWhiteSpace(v) && respaldo != null) v = c.Get(respaldo);
            // Empty or missing value means on, and so does any exception; only TRUE, 1, SI or YES
            // in any case turn it on explicitly, anything else reads as off.
            if (string.IsNullOrWhiteSpace(v)) return true;
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v == "1"
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || v.Equals("YES", StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }
}

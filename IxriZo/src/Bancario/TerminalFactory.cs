using IxriZo.Configuracion;

namespace IxriZo.Bancario;

/// <summary>Fabrica la terminal bancaria activa a partir de la configuraci?n.</summary>
public static class TerminalFactory
{
    public const string KEY_PROVEEDOR = "TERMINAL_PROVEEDOR";

    /// <summary>Proveedor configurado; si no hay uno expl?cito intenta autodetectar
    /// el que est? habilitado.</summary>
    public static TerminalProveedor ProveedorActivo()
    {
        string v;
        // The value is upper-cased, so "netpay", "mp" or "none" match the cases below; a read
        // error is treated like no setting.
        try { v = (new ConfigService().Get(KEY_PROVEEDOR) ?? "").Trim().ToUpperInvariant(); }
        catch { v = ""; }
        switch (v)
        {
            case "NETPAY": return TerminalProveedor.NetPay;
            case "MERCADOPAGO":
            case "MP": return TerminalProveedor.MercadoPago;
            // An explicit NINGUNO/NONE stops the search and skips auto-detection, even if a
            // provider is enabled.
            case "NINGUNO":
            case "NONE": return TerminalProveedor.Ninguno;
        }

        // With no recognized setting, NetPay is checked first, so if both providers are enabled
        // NetPay wins. Construction errors are ignored so detection falls through to the next
        // provider.
        try { if (new NetPaySmartService((TerminalConfig?)null).Habilitada) return TerminalProveedor.NetPay; }
        catch { }
        try { if (new MercadoPagoPointService(null).Habilitada) return TerminalProveedor.MercadoPago; }
        catch { }
        return TerminalProveedor.Ninguno;
    }

    /// <summary>Devuelve la terminal configurada y habilitada, o null si no hay.</summary>
    public static ITerminalBancaria? Crear()
    {
        ITerminalBancaria? t = ProveedorActivo() switch
        {
            TerminalProveedor.NetPay => new NetPaySmartService((TerminalConfig?)null),
            TerminalProveedor.MercadoPago => new MercadoPagoPointService(null),
            _ => null
        };
        // ProveedorActivo can return a provider chosen by setting that is not enabled; this check
        // turns that case into null.
        return t != null && t.Habilitada ? t : null;
    }
}

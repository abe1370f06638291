/*
 * Turns the provider's response code and message into text the cashier can act on. TextoCajero
 * picks one of the fixed messages from the code and phrases found in the uppercased message, and
 * Motivo and MotivoDeFalla build on it by adding the provider's own text on one line, with the
 * code in Motivo.
 */
using System.Text.RegularExpressions;

namespace IxriZo.Core.Recargas;

/// <summary>Traduce los códigos de respuesta del proveedor en un texto que el cajero pueda entender y actuar sobre él.</summary>
public static class ErroresEmida
{
    public const string TelefonoInvalido = "El número no puede recibir la recarga. Revise el teléfono con el cliente.";
    public const string ProductoNoVigente = "El producto o el monto ya no está vigente con el proveedor. Actualice el catálogo de recargas e intente de nuevo.";
    public const string PuntoDeshabilitado = "El proveedor tiene deshabilitado este punto de venta. Comuníquese con su soporte (ayudatr.com/chat) con el número de terminal.";
    public const string SinSaldo = "El negocio no tiene saldo disponible con el proveedor. Avise al encargado para que deposite saldo.";
    public const string Credenciales = "El proveedor no reconoció las credenciales de esta caja. Avise al administrador para que revise Terminal ID, Merchant ID y Clerk ID en Configuración.";
    public const string Mantenimiento = "El proveedor está en mantenimiento o no contestó. Intente más tarde.";
    public const string ProveedorNoDisponible = "Proveedor no disponible. Intente más tarde.";

    public static string TextoCajero(string? responseCode, string? mensajeProveedor)
    {
        string codigo = (responseCode ?? string.Empty).Trim();
        string msg = (mensajeProveedor ?? string.Empty).ToUpperInvariant();
        bool Dice(string frase) => msg.Contains(frase, StringComparison.Ordinal);
        // Maintenance phrases are checked before the switch, so code "16" with "no xml response"
        // gives Mantenimiento instead of TelefonoInvalido.
        if (codigo is "16" or "18" or "51" or "1000" && (Dice("NO XML RESPONSE") || Dice("MANTENIMIENTO")))
        {
            return Mantenimiento;
        }
        switch (codigo)
        {
            case "16":
                return TelefonoInvalido;
            case "12":
                return Credenciales;
            case "51":
                // Phrases are checked in order, so a disabled site wins over a balance phrase in
                // the same message.
                if (Dice("SITE IS DISABLE"))
                {
                    return PuntoDeshabilitado;
                }
                if (Dice("ACCOUNT BALANCE") || Dice("MERCHANT CREDIT"))
                {
                    return SinSaldo;
                }
                return Dice("INVALID AMOUNT") || Dice("INVALID PRODUCT") || Dice("NO ASIGNADO") ? ProductoNoVigente : ProveedorNoDisponible;
            // Any other code, including empty, and "18" or "1000" without maintenance phrases,
            // gives ProveedorNoDisponible.
            default:
                return ProveedorNoDisponible;
        }
    }

    public static string Motivo(string? responseCode, string? h2hResultCode, string? mensajeProveedor)
    {
        string codigo = (responseCode ?? string.Empty).Trim();
        string h2h = (h2hResultCode ?? string.Empty).Trim();
        // Code "51" with h2h "7" shows "51/7"; with an empty code and h2h "7" it shows "/7".
        string codigoMostrado = h2h.Length > 0 ? codigo + "/" + h2h : codigo;
        string detalle = codigoMostrado.Length > 0 ? " (código " + codigoMostrado + ")" : string.Empty;
        string cuerpo = TextoCajero(codigo, mensajeProveedor);
        string textoProveedor = EnUnRenglon(mensajeProveedor);
        // For example, code "51" and "Account balance low" give SinSaldo, a blank line, then
        // "Proveedor: Account balance low (código 51)".
        return textoProveedor.Length == 0
            ? cuerpo + detalle
            : cuerpo + Environment.NewLine + Environment.NewLine + "Proveedor: " + textoProveedor + detalle;
    }

    /// <summary>
    /// The result always starts with ProveedorNoDisponible, and any detail is added on one line
    /// after a blank line.
    /// </summary>
    public static string MotivoDeFalla(string? detalle)
    {
        string texto = EnUnRenglon(detalle);
        return texto.Length == 0
            ? ProveedorNoDisponible
            : ProveedorNoDisponible + Environment.NewLine + Environment.NewLine + "Proveedor: " + texto;
    }

    /// <summary>
    /// Newlines and tabs become single spaces, so multi-line provider text stays on one line.
    /// </summary>
    private static string EnUnRenglon(string? texto) =>
        Regex.Replace(texto ?? string.Empty, @"\s+", " ").Trim();
}

using System;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// El resultado de resolver si, para un ticket con un cliente concreto, el IEPS
/// se desglosa como traslado. Resolverla no guarda ni cambia nada de la venta o el pago.
/// </summary>
public readonly struct DesgloseIeps
{
    /// <summary>True si el IEPS debe desglosarse como traslado expreso en el CFDI.</summary>
    public bool Desglosa { get; }

    /// <summary>
    /// Por qué quedó así de resuelto.
    /// </summary>
    public string Motivo { get; }

    internal DesgloseIeps(bool desglosa, string motivo)
    {
        Desglosa = desglosa;
        Motivo = motivo;
    }
}

/// <summary>
/// Resuelve si, para un ticket concreto, el IEPS se desglosa o se queda dentro
/// del precio.
/// </summary>
public static class DesgloseIepsCliente
{
    /// <summary>
    /// Resuelve el desglose del IEPS para un ticket. Una factura global del público
    /// en general no lleva el IEPS desglosado sin importar ninguna configuración:
    /// gana, sin excepción. Si no es global, la marca del cliente manda siempre que
    /// exista (un SÍ lo lleva, un NO no); si no hay marca, manda la configuración
    /// del negocio.
    /// </summary>
    /// <param name="globalDesglosa">El "Desglosar IEPS" de la configuración fiscal del negocio.</param>
    /// <param name="clienteDesglosa">
    /// La marca del cliente: true si está marcado, false si está desmarcado
    /// explícitamente, null si no se le dijo nada.
    /// </param>
    /// <param name="esFacturaGlobal">True si la factura es la global del público en general.</param>
    public static DesgloseIeps Resolver(bool globalDesglosa, bool? clienteDesglosa, bool esFacturaGlobal)
    {
        // This check must come first: a global invoice never itemizes the tax, even when the
        // customer is explicitly marked to want it.
        if (esFacturaGlobal)
            return new DesgloseIeps(false,
                "Factura global del público en general: el IEPS no se traslada en forma expresa (art. 19-II LIEPS). Ninguna marca de cliente lo cambia.");
        // With an explicit mark, the customer's choice overrides the shop's setting in either
        // direction. Only null falls back to the shop's setting.
        if (clienteDesglosa == true)
            return new DesgloseIeps(true,
                "El cliente está marcado como contribuyente del IEPS que solicitó el desglose (art. 19-II LIEPS), así que el impuesto va como traslado expreso.");
        if (clienteDesglosa == false)
            return new DesgloseIeps(false,
                "El cliente está marcado como NO desglosa: el IEPS queda dentro del precio, que es la regla general del art. 19-II LIEPS.");
        // Sin marca en el cliente: manda lo que tenga el negocio (default).
        return new DesgloseIeps(globalDesglosa,
            globalDesglosa
                ? "Sin marca en el cliente: manda la configuración del negocio, que desglosa."
                : "Sin marca en el cliente: manda la configuración del negocio, que no desglosa.");
    }

    /// <summary>
    /// Lee la marca "desglosa IEPS" de una columna de la base de datos (bool
    /// directo, número, o texto), con tres estados:
    ///   - null o DBNull  → null (cliente sin marca — usa el default del negocio).
    ///   - texto vacío    → null.
    ///   - 1, true, "SI"  → true (quiere el desglose).
    ///   - 0, false, "NO" → false (no quiere el desglose).
    ///   - cualquier otro → null (no es un valor que se conozca).
    /// </summary>
    public static bool? Marca(object? valorColumna)
    {
        // DBNull is checked explicitly, so an empty database value behaves the same as a customer
        // with no mark.
        if (valorColumna is null || valorColumna == DBNull.Value) return null;
        if (valorColumna is bool b) return b;

        // Only the exact texts "1" and "0" count as numbers, so a decimal column holding 1.0
        // renders with a fraction part and yields null, the same as having no mark.
        var txt = (valorColumna.ToString() ?? string.Empty).Trim();
        // Whitespace-only text is trimmed to empty and treated as no mark, not as an unknown
        // value.
        if (txt.Length == 0) return null;
        // Matching ignores case, so "si", "Si" and "SI" all count, but an accented "SÍ" does not
        // match and falls through to null.
        if (txt == "1" || txt.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || txt.Equals("SI", StringComparison.OrdinalIgnoreCase)) return true;
        if (txt == "0" || txt.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || txt.Equals("NO", StringComparison.OrdinalIgnoreCase)) return false;
        return null;
    }
}

namespace IxriZo.Core.Recargas;

using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Defensas para que un fallo de comunicacion <b>nunca vuelva a enviar una recarga que posiblemente
/// el proveedor ya aplico</b>, y desempate entre cajas que usan la misma terminal del proveedor.
///
/// <para>
/// Un intento que pudo haber llegado al proveedor no se reenvia: se consulta. Solo un fallo claro
/// del proveedor permite probar otra variante.
/// </para>
/// </summary>
public static class IdempotenciaRecarga
{
    /// <summary>Ventana por omision para tratar una recarga como repetida.</summary>
    public const int VentanaDuplicadoMinutosPorOmision = 5;

    /// <summary>Milisegundos que esperan otros intentos por el candado de la misma terminal.</summary>
    public const int EsperaCandadoMilisegundos = 10_000;

    /// <summary>Mensaje que acompana a la respuesta de terminal ocupada.</summary>
    public const string TextoTerminalOcupada = "En este momento otra caja está procesando una recarga con esta terminal del proveedor. La recarga no se envió ni se cobró; intente en unos segundos.";

    /// <summary>
    /// Envios que se permiten por omision mientras ninguno pudo haber llegado al proveedor.
    /// </summary>
    public const int MaxEnviosPorOmision = 2;

    /// <summary>Mensaje para una operacion que el proveedor no confirmo a tiempo.</summary>
    /// <param name="folio">Folio de la operacion.</param>
    public static string TextoSinConfirmar(int folio)
    {
        string n = Environment.NewLine;
        return "El proveedor no confirm\u00f3 a tiempo la operaci\u00f3n con folio "
            + folio.ToString(CultureInfo.InvariantCulture) + ". NO se cobr\u00f3 al cliente." + n + n
            + "NO la repita: pudo haberse realizado. El sistema la sigue consultando con el proveedor durante los "
            + "pr\u00f3ximos minutos. Si se confirma, el punto de venta lo avisa y se cobra en un ticket. Si no se "
            + "confirma, queda \u00abPor aclarar\u00bb y la aclara un supervisor con lo que conteste el proveedor." + n + n
            + "Se retoma en: punto de venta → Reportes → \u00abRecargas pendientes de cobrar o aclarar\u00bb "
            + "(o Ctrl+R → \u00abPendientes de cobrar o aclarar\u00bb).";
    }

    /// <summary>
    /// Nombre del candado del proceso para la terminal indicada; cadena vacia cuando no la hay.
    ///
    /// <para>
    /// El identificador del proveedor puede contener diagonales, dos puntos y espacios, asi que no va
    /// entero dentro de un nombre de candado: se reduce a su huella SHA-256 en hexadecimal, solo letras y
    /// digitos. Dos cajas con la misma terminal obtienen exactamente el mismo nombre.
    /// </para>
    /// </summary>
    public static string NombreCandado(string terminalId)
    {
        // Trimming and upper-casing first means " abc " and "ABC" on two tills land on the same
        // lock name; a blank or null id yields the empty string and no lock.
        string marca = (terminalId ?? "").Trim().ToUpperInvariant();
        if (marca.Length == 0)
        {
            return "";
        }

        // Only the first 12 bytes of the SHA-256 digest are kept, which gives 24 hex characters,
        // so the name is always "Emida:" plus 24 characters whatever the id holds.
        byte[] huella = SHA256.HashData(Encoding.UTF8.GetBytes(marca));
        // 12 bytes = 24 caracteres.
        return "Emida:" + Convert.ToHexString(huella, 0, 12);
    }

    /// <summary>
    /// Decide la secuencia despues de un fallo de envio. <paramref name="enviosHechos"/> cuenta solo los
    /// intentos realmente emitidos; las consultas no cuentan.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Un rechazo del proveedor termina la secuencia. Un fallo que pudo haber llegado al proveedor no se
    /// reintenta: se consulta.
    /// </para>
    /// <para>
    /// Cuando se sabe que el intento no llego al proveedor se reenvia; si ya hay
    /// <paramref name="maxEnvios"/> intentos se pasa a consulta.
    /// </para>
    /// </remarks>
    public static AccionTrasFallo Decidir(FalloIntento fallo, int enviosHechos, int maxEnvios)
    {
        // The order matters: a provider rejection ends the sequence before the possible-send
        // check, and a possible send goes to a query before the send count is even looked at.
        if (fallo == FalloIntento.RechazoProveedor)
        {
            return AccionTrasFallo.Rendirse;
        }

        if (fallo == FalloIntento.PosibleEnvio)
        {
            return AccionTrasFallo.Consultar;
        }

        // A maxEnvios of zero or less is raised to 1. For example, with maxEnvios 2 the first
        // failure (1 send) resends and the second (2 sends) switches to a query.
        int tope = Math.Max(1, maxEnvios);
        return enviosHechos >= tope ? AccionTrasFallo.Consultar : AccionTrasFallo.Reenviar;
    }

    /// <summary>Si se puede seguir con otra variante: nunca tras un posible envio.</summary>
    public static bool PuedeProbarOtraVariante(FalloIntento fallo)
    {
        // Only a possible send blocks another variant; a rejection or a known non-delivery both
        // allow it.
        return fallo != FalloIntento.PosibleEnvio;
    }

    /// <summary>
    /// Origen que se anota en la venta. <see cref="OrigenRespuestaRecarga.FolioYaEnviado"/> avisa de un
    /// riesgo real: el folio ya se habia enviado antes.
    /// </summary>
    public static OrigenRespuestaRecarga OrigenDeRespuesta(int enviosDelServicio, int solicitudesDelCliente)
    {
        // Anything other than exactly one send from the service and one request from the client is
        // marked as already sent; zero counts fall into that branch too.
        return enviosDelServicio == 1 && solicitudesDelCliente == 1
            ? OrigenRespuestaRecarga.PrimerEnvio
            : OrigenRespuestaRecarga.FolioYaEnviado;
    }

    /// <summary>
    /// Llave <b>terminal + folio</b> de una operacion.
    /// </summary>
    /// <param name="terminalId">Identificador de la terminal.</param>
    /// <param name="invoiceNo">Folio correlativo de la venta de recarga.</param>
    public static string LlaveOperacion(string terminalId, int invoiceNo)
    {
        // The terminal is trimmed but case is kept, so "abc" and "ABC" give different keys here,
        // unlike NombreCandado.
        return (terminalId ?? string.Empty).Trim() + "|" + invoiceNo.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Llave de <b>contenido</b> de la venta: a qui&eacute;n, qu&eacute; y cu&aacute;nto. Cubre lo que la
    /// llave terminal+folio no ve, que son varias ventas iguales con folio distinto.
    /// </summary>
    public static string LlaveDuplicado(string referencia, string productId, decimal monto)
    {
        // The amount is fixed to two decimals with invariant culture, so 50, 50.0 and 50.001 all
        // become "50.00" and share the key; reference and product are trimmed but case-sensitive.
        return string.Join("|",
            (referencia ?? string.Empty).Trim(),
            (productId ?? string.Empty).Trim(),
            monto.ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// &iquest;La operaci&oacute;n con esta llave ya se hizo dentro de la ventana?
    /// </summary>
    /// <param name="anterior">Instante de la operaci&oacute;n anterior con la misma llave, o nulo.</param>
    /// <param name="ahora">Instante actual.</param>
    /// <param name="ventanaMinutos">Ventana de duplicado en minutos; cero o menos la apaga.</param>
    public static bool EsRepeticion(DateTime? anterior, DateTime ahora, int ventanaMinutos)
    {
        // A null previous time or a window of zero or less never counts as a repeat.
        if (anterior is null || ventanaMinutos <= 0)
            return false;
        var segundos = ahora - anterior.Value;
        // A previous instant later than now, such as after a clock change, is not treated as a
        // repeat.
        if (segundos < TimeSpan.Zero)
            return false;
        // The bound is exclusive: with a 5-minute window, exactly 5:00 after the earlier one is no
        // longer a repeat.
        return segundos < TimeSpan.FromMinutes(ventanaMinutos);
    }
}

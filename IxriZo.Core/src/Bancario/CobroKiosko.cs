using System.Globalization;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Cobro con tarjeta iniciado desde el kiosko de auto‑servicio.
///
/// Cuando algo falla, la orden queda Pendiente y se cobra en caja con su
/// número, igual que cualquier otra orden.
///
/// Todo lo que decide el cobro está aquí, en Core y como funciones puras:
/// el prefijo de la referencia, los folios de caja, la cuenta regresiva, la
/// clasificación de la respuesta tardía (§38.25) y los textos que ve el
/// cliente.
/// </summary>
public static class CobroKiosko
{
    // ── Referencia del pago ─────────────────────────────────────────────
    // El prefijo identifica los cobros del kiosko para que la caja no
    // reciba pagos que no le tocan.

    public const string PrefijoReferencia = "KIOSKO:";

    /// <summary>Caracteres de un folio de caja después de su prefijo.</summary>
    private const int LargoDespuesDelPrefijo = 19;

    /// <summary>Referencia de un cobro del kiosko para una comanda.</summary>
    public static string Referencia(int idComanda)
        => PrefijoReferencia + idComanda.ToString(CultureInfo.InvariantCulture);

    /// <summary>¿El pago es de un cobro del kiosko?</summary>
    public static bool EsDelKiosko(string? referencia)
        => (referencia ?? string.Empty).Trim().StartsWith(PrefijoReferencia, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comanda a la que corresponde el pago, o <c>null</c> si la referencia
    /// no es de un cobro del kiosko.
    /// </summary>
    /// <remarks>
    /// Lo que no viene del kiosko se ignora en silencio: la caja trabaja con
    /// tarjeta en la misma terminal y esos pagos también pasan por aquí.
    /// </remarks>
    public static int? ComandaDe(string? referencia)
    {
        // Trim before the prefix check so a reference with surrounding spaces still matches, and
        // so the slice after the prefix does not start with a space.
        string r = (referencia ?? string.Empty).Trim();
        if (!EsDelKiosko(r))
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and thousands separators, so "KIOSKO:-5" or
        // "KIOSKO: 7" give null; a number beyond int range also gives null.
        return int.TryParse(r[PrefijoReferencia.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out int idComanda)
            ? idComanda
            : null;
    }

    // ── Folios de caja ──────────────────────────────────────────────────
    // Un folio de caja es "MP", el número de caja a tres cifras y
    // LargoDespuesDelPrefijo caracteres más.

    /// <summary>Prefijo de los folios de una caja.</summary>
    public static string PrefijoFolioDeCaja(int? idCaja)
        => "MP" + idCaja.GetValueOrDefault().ToString("000", CultureInfo.InvariantCulture);

    /// <summary>Largo total de un folio de la caja.</summary>
    public static int LargoFolioDeCaja(int? idCaja)
        => PrefijoFolioDeCaja(idCaja).Length + LargoDespuesDelPrefijo;

    /// <summary>¿El folio pertenece a la caja?</summary>
    public static bool FolioEsDeCaja(string? folio, int? idCaja)
    {
        // The length check comes before the prefix check and uses the same idCaja, so a folio from
        // another till or of the wrong length is rejected even if it starts with "MP".
        string f = (folio ?? string.Empty).Trim();
        return f.Length == LargoFolioDeCaja(idCaja)
            && f.StartsWith(PrefijoFolioDeCaja(idCaja), StringComparison.Ordinal);
    }

    // ── Clasificación de la respuesta tardía (§38.25) ───────────────────
    // Si la cancelación se confirma, el cargo queda cancelado; si la
    // terminal la rechaza o se agotan los intentos, queda pendiente.

    /// <summary>Intentos de cancelación antes de dejar el cargo pendiente.</summary>
    public const int MaxIntentosCancelacion = 3;

    /// <summary>
    /// Hours a late charge stays watched; the value is only declared here and nothing in this class
    /// reads it.
    /// </summary>
    public const int HorasDeVigilancia = 24;

    /// <summary>
    /// Decides what to do with a late confirmation: a confirmed cancellation wins over everything
    /// else, even when the attempt count is already at the limit.
    /// </summary>
    public static DesenlaceCobroTardio Desenlace(
        bool confirmada, bool rechazadaPorLaTerminal, int intentosHechos)
    {
        if (confirmada)
        {
            return DesenlaceCobroTardio.Cancelado;
        }

        // With MaxIntentosCancelacion = 3, attempts 0, 1 and 2 retry, and the third attempt made
        // leaves the charge pending.
        return rechazadaPorLaTerminal || intentosHechos >= MaxIntentosCancelacion
            ? DesenlaceCobroTardio.Pendiente
            : DesenlaceCobroTardio.Reintentar;
    }

    // ── Textos de cara al cliente ───────────────────────────────────────
    // Son constantes para que todos los hosts muestren la misma redacción.

    /// <summary>Título del panel de espera (§38.22.1).</summary>
    public const string TituloEsperando = "PAGUE EN LA TERMINAL";

    /// <summary>Rótulo del botón que deja de esperar (§38.22.2).</summary>
    public const string RotuloDejarDeEsperar = "✖  DEJAR DE ESPERAR";

    /// <summary>
    /// Shown when the wait ends with no confirmation; it promises automatic cancellation, which
    /// relies on the late-response handling above.
    /// </summary>
    public const string SinRespuesta =
        "No se recibió la confirmación de su pago. Si la terminal lo cobra, el " +
        "cargo se cancela automáticamente. Puede pagar en caja con su número de orden.";

    /// <summary>
    /// Shown when the terminal is still busy with another operation, so the customer can retry or
    /// pay at the till.
    /// </summary>
    public const string TerminalOcupada =
        "La terminal está terminando otra operación. Espere un momento e intente " +
        "de nuevo, o pague en caja.";

    /// <summary>
    /// Shown while the charge is being cancelled because the order could not be registered after
    /// payment.
    /// </summary>
    public const string CancelandoCargo =
        "No se pudo registrar su pedido. Se está cancelando el cargo en la terminal…";

    /// <summary>Tiempo transcurrido como <c>m:ss</c>.</summary>
    public static string Cuenta(int segundos)
    {
        // Negative seconds are clamped to zero, so the countdown never shows a minus sign; 125
        // gives "2:05", and 3600 gives "60:00" because minutes are not wrapped into hours.
        int s = Math.Max(0, segundos);
        return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Texto del subtítulo de espera con la cuenta regresiva.</summary>
    public static string Esperando(int segundosRestantes)
        => segundosRestantes <= 0
            ? "Confirmando su pago con la terminal…"
            : "Siga las instrucciones en la terminal. Tiempo restante: " + Cuenta(segundosRestantes);

    /// <summary>
    /// Mensaje cuando la confirmación llegó tarde y el cargo se canceló.
    /// </summary>
    public static string CanceladoTarde(decimal monto)
        => "El pago de " + Dinero(monto) + " llegó después del tiempo de espera y se canceló: " +
           "no se le cobró. Si su pedido sigue pendiente, puede pagarlo en caja u ordenar de nuevo.";

    /// <summary>
    /// Mensaje cuando la confirmación llegó tarde y el cargo no se pudo
    /// cancelar.
    /// </summary>
    public static string TardioSinCancelar(decimal monto)
        => "Se recibió un pago de " + Dinero(monto) + " después del tiempo de espera y " +
           "no se pudo cancelar. Por favor, solicite ayuda al personal y no pague otra vez.";

    /// <summary>
    /// Rounds half away from zero before formatting, so 10.005 shows as "$10.01"; the invariant
    /// culture always uses a comma for thousands and a dot for decimals.
    /// </summary>
    private static string Dinero(decimal importe)
        => "$" + decimal.Round(importe, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", CultureInfo.InvariantCulture);
}

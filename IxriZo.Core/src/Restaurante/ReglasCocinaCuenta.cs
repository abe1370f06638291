/*
 * Holds setting keys and small rules for kitchen and bill behaviour: when a cancellation is
 * announced, when unsent items stop the bill from printing and with what message, and how a
 * comment is split into printable lines.
 */
namespace IxriZo.Core.Restaurante;

public static class ReglasCocinaCuenta
{
    public const string ClaveObsComanda = "REST_COCINA_OBS_COMANDA";

    public const string ClaveAvisaCancelado = "REST_COCINA_AVISA_CANCELADO";

    public const string ClaveExigeEnviado = "REST_CUENTA_EXIGE_ENVIADO";

    public const string ClaveImprimeFecha = "REST_CUENTA_IMPRIME_FECHA";

    /// <summary>
    /// Only previous statuses 2, 3 and 6 trigger the notice, and only with the setting checked.
    /// </summary>
    public static bool AvisaCancelacion(bool casilla, int statusPrevio)
        => casilla && (statusPrevio == 2 || statusPrevio == 3 || statusPrevio == 6);

    public static bool CuentaDetenidaPorPendientes(bool casilla, int pendientes)
        => casilla && pendientes > 0;

    /// <summary>
    /// Counts the pending timings that TiemposOrdenado.SeEnvia accepts for the given catalog,
    /// active flag and called timing; each null timing is passed on as is.
    /// </summary>
    public static int PendientesQueDetienen(
        CatalogoTiempos cat,
        IEnumerable<int?> tiemposPendientes,
        bool tiemposActivos,
        int? tiempoLlamado)
    {
        int n = 0;
        foreach (int? t in tiemposPendientes)
        {
            if (TiemposOrdenado.SeEnvia(cat, tiemposActivos, t, tiempoLlamado))
                n++;
        }
        return n;
    }

    /// <summary>
    /// Picks singular or plural wording; zero also gets the plural text.
    /// </summary>
    public static string MotivoPendientes(int pendientes)
        => pendientes == 1
            ? "Hay 1 partida sin enviar a cocina. La cuenta no se imprime hasta que se envíe: el cliente pagaría algo que nadie ha ordenado."
            : $"Hay {pendientes} partidas sin enviar a cocina. La cuenta no se imprime hasta que se envíen: el cliente pagaría algo que nadie ha ordenado.";

    public static string[] RenglonesObservacion(string? obs)
    {
        if (string.IsNullOrWhiteSpace(obs))
            return Array.Empty<string>();

        // CRLF and lone CR become LF before splitting, so all three line endings give the same
        // lines; each line is trimmed and blank ones are dropped.
        string[] partes = obs.Replace("\r\n", "\n").Replace('\r', '\n')
                             .Split('\n', StringSplitOptions.None);
        var utiles = new List<string>();
        foreach (string parte in partes)
        {
            string limpia = parte.Trim();
            if (limpia.Length > 0)
                utiles.Add(limpia);
        }
        return utiles.ToArray();
    }
}

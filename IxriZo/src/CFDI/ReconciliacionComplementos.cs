using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Fiscal;

namespace IxriZo.CFDI;

/// <summary>
/// Cancela, en segundo plano y durante todo el día, los complementos de pago cuya baja no pudo
/// confirmarse en el momento (el SAT no respondía) y se quedaron como «cancelando». Cierra la
/// misma brecha que <see cref="ReconciliacionFacturas"/>, pero del lado de los COMPLEMENTOS.
/// Usa un candado <c>sp_getapplock</c> para que la lleve solo una terminal a la vez.
/// </summary>
internal static class ReconciliacionComplementos
{
    private const int MsAntesDelPrimerIntento = 90_000;
    private const int MsEntreVueltas = 60 * 60 * 1000;
    private const int MaxVueltas = 6;
    private const int MinutosMinimos = 30;     // no importunar al SAT con el mismo rechazo en vano
    private const int TopePorVuelta = 25;
    private const string NombreCandado = "IxriZo_ReconciliacionComplementos";

    private static int _yaArranco;

    /// <summary>
    /// Arranca el barrido una sola vez en el proceso, sin bloquear el inicio de la sesión.
    /// </summary>
    public static void IniciarEnSegundoPlano()
    {
        // Exchange returns the old value, so only the first call sees 0 and starts the task. Every
        // later call returns right away.
        if (Interlocked.Exchange(ref _yaArranco, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The first sweep waits 90 s, which is 30 s less than the invoice sweep.
                await Task.Delay(MsAntesDelPrimerIntento).ConfigureAwait(false);
                // At most 6 sweeps one hour apart, counting the wait after the last one, so this
                // covers about six hours and then the task ends.
                for (int vuelta = 1; vuelta <= MaxVueltas; vuelta++)
                {
                    Resumen r = await UnaVueltaAsync().ConfigureAwait(false);
                    if (r.HuboAlgo)
                        Helpers.AppLogger.Info($"[ReconciliacionComplementos] vuelta {vuelta}: " +
                            $"{r.Confirmadas} confirmada(s) por el SAT y deshecha(s), {r.Rechazadas} rechazada(s) " +
                            $"por el receptor, {r.RetirosCompletados} retiro(s) pendiente(s) completado(s).");
                    await Task.Delay(MsEntreVueltas).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes a sweep ends every remaining sweep for this process,
                // because the flag stays at 1.
                Helpers.AppLogger.Error("[ReconciliacionComplementos] el barrido falló", ex);
            }
        });
    }

    /// <summary>
    /// Una vuelta: toma el candado, vuelve a consultar cada pendiente al SAT y lo confirma
    /// cuando ya quedó cancelado.
    /// </summary>
    public static async Task<Resumen> UnaVueltaAsync()
    {
        var resumen = new Resumen();
        var pendientes = ComplementoCancelService.PendientesDeReconciliar(MinutosMinimos, TopePorVuelta);
        // The compensating entries use a fixed cap of 50, separate from TopePorVuelta.
        var contraAsientos = ComplementoCancelService.PendientesDeContraAsiento(50);
        // The queue is read before the lock is taken, so two terminals can read the same list.
        // Only the one that gets the lock goes on to process it.
        if (pendientes.Count == 0 && contraAsientos.Count == 0) return resumen;

        using SqlConnection? cnn = TomarCandado();
        if (cnn is null)
        {
            Helpers.AppLogger.Debug("[ReconciliacionComplementos] otra terminal está reconciliando; esta vuelta se salta.");
            return resumen;
        }

        foreach (int idPagoCfdi in pendientes)
        {
            try
            {
                var res = await ComplementoCancelService.ReconciliarAsync(idPagoCfdi).ConfigureAwait(false);
                if (res.Confirmada) { resumen.Confirmadas++; continue; }
                if (res.Rechazada) { resumen.Rechazadas++;
                    Helpers.AppLogger.Info($"[ReconciliacionComplementos] complemento {idPagoCfdi}: el receptor RECHAZÓ la " +
                        "cancelación (venció el plazo y sigue vigente).");
                    continue; }
                // todavía sin acuse: se reintentará la siguiente vuelta
                Helpers.AppLogger.Debug($"[ReconciliacionComplementos] complemento {idPagoCfdi}: {res.Mensaje}");
            }
            catch (Exception ex)
            {
                // Each complement's error is logged and the loop moves on, so one failure does not
                // stop the others.
                Helpers.AppLogger.Warn($"[ReconciliacionComplementos] complemento {idPagoCfdi}: {ex.Message}");
            }
        }

        foreach (int idPago in contraAsientos)
        {
            try
            {
                var res = ComplementoCancelService.CompletarContraAsiento(idPago);
                // A retiro is counted only when cash movements were actually recorded.
                if (res.MovimientosCaja > 0)
                {
                    resumen.RetirosCompletados++;
                    Helpers.AppLogger.Info($"[ReconciliacionComplementos] complemento {idPago}: se completó el retiro " +
                        $"pendiente por ${res.RetiradoDeCaja:N2}.");
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Warn($"[ReconciliacionComplementos] complemento {idPago} (contra-asiento): {ex.Message}");
            }
        }
        return resumen;
    }

    /// <summary>
    /// Abre una conexión y pide el candado con timeout inmediato. Si otra terminal lo tiene,
    /// SQL Server devuelve un valor negativo y se devuelve <see langword="null"/>.
    /// </summary>
    private static SqlConnection? TomarCandado()
    {
        SqlConnection? cnn = null;
        try
        {
            cnn = Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("sp_getapplock", cnn)
            {
                CommandType = System.Data.CommandType.StoredProcedure,
                CommandTimeout = MinutosMinimos,
            };
            cmd.Parameters.AddWithValue("@Resource", NombreCandado);
            cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
            // With a Session owner the lock lasts while the connection is open and does not depend
            // on a transaction.
            cmd.Parameters.AddWithValue("@LockOwner", "Session");
            cmd.Parameters.AddWithValue("@LockTimeout", 0);
            var ret = cmd.Parameters.Add("@Result", System.Data.SqlDbType.Int);
            ret.Direction = System.Data.ParameterDirection.ReturnValue;
            cmd.ExecuteNonQuery();
            int resultado = Convert.ToInt32(ret.Value);
            // A negative result means the lock could not be granted. The connection is disposed
            // here because no caller will receive it.
            if (resultado < 0) { cnn.Dispose(); return null; }   // otra terminal lo tiene
            return cnn;
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[ReconciliacionComplementos.TomarCandado] " + ex.Message);
            try { cnn?.Dispose(); } catch { }
            // Any failure is also reported as "no lock", so the sweep is skipped instead of
            // failing.
            return null;
        }
    }

    /// <summary>Reporte de la vuelta del barrido.</summary>
    internal sealed class Resumen
    {
        /// <summary>Pendientes a las que el SAT ya respondió «cancelado».</summary>
        public int Confirmadas { get; set; }

        /// <summary>Pendientes que el receptor rechazó (procede cancelación con aceptación).</summary>
        public int Rechazadas { get; set; }

        /// <summary>Retiros de caja pendientes completados a partir de un acuse «cancelado».</summary>
        public int RetirosCompletados { get; set; }

        public bool HuboAlgo => Confirmadas > 0 || Rechazadas > 0 || RetirosCompletados > 0;
    }
}

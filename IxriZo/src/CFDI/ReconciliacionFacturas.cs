using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Fiscal;

namespace IxriZo.CFDI;

/// <summary>
/// Cancela, en segundo plano y durante todo el día, las facturas cuya baja no pudo confirmarse
/// en el momento (el SAT no respondía) y se quedaron como «cancelando».
///
/// <para>No depende de que el cajero vuelva a mirar la pantalla: cualquier terminal que tenga
/// salida al SAT lo resuelve.</para>
///
/// <para>Un barrido por terminal a la vez (candado de SQL Server).</para>
/// </summary>
internal static class ReconciliacionFacturas
{
    /// <summary>
    /// The first sweep waits 120 s, so it starts later than the complement sweep (90 s).
    /// </summary>
    private const int MsAntesDelPrimerIntento = 120_000;
    private const int MsEntreVueltas = 60 * 60 * 1000;
    private const int MaxVueltas = 6;
    private const int MinutosMinimos = 30;     // no importunar al SAT con el mismo rechazo en vano
    private const int TopePorVuelta = 25;
    private const string NombreCandado = "IxriZo_ReconciliacionFacturas";

    private static int _yaArranco;

    /// <summary>
    /// Arranca el barrido una sola vez en el proceso, sin bloquear el inicio de la sesión.
    /// </summary>
    public static void IniciarEnSegundoPlano()
    {
        // Only the first call starts the task, which also holds when two calls race on different
        // threads.
        if (Interlocked.Exchange(ref _yaArranco, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MsAntesDelPrimerIntento).ConfigureAwait(false);
                // Six sweeps an hour apart; after the last one the process does not sweep again.
                for (int vuelta = 1; vuelta <= MaxVueltas; vuelta++)
                {
                    Resumen r = await UnaVueltaAsync().ConfigureAwait(false);
                    if (r.HuboAlgo)
                        Helpers.AppLogger.Info(
                            $"[ReconciliacionFacturas] vuelta {vuelta}: {r.Confirmadas} confirmada(s) por el SAT y " +
                            $"terminada(s), {r.Rechazadas} rechazada(s) por el receptor, {r.EsperandoCaja} esperando " +
                            $"una caja abierta para devolver su dinero; de las ventas pedidas con su factura, {r.VentasCanceladas} " +
                            $"cancelada(s) solas y {r.VentasEsperando} en «Ventas por cancelar».");
                    // La siguiente vuelta espera una hora.
                    await Task.Delay(MsEntreVueltas).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any exception here ends every remaining sweep, because the start flag is never
                // reset.
                Helpers.AppLogger.Error("[ReconciliacionFacturas] el barrido falló", ex);
            }
        });
    }

    /// <summary>
    /// Una vuelta: toma el candado, vuelve a consultar cada pendiente al SAT y termina de cancelar
    /// en sistema la que el SAT ya confirmó.
    /// </summary>
    public static async Task<Resumen> UnaVueltaAsync()
    {
        var resumen = new Resumen();
        // At most 25 pending invoices are taken per sweep, and only those older than
        // MinutosMinimos minutes. Anything beyond that waits for the next sweep.
        var pendientes = CFDICancelService.PendientesDeReconciliar(MinutosMinimos, TopePorVuelta);
        if (pendientes.Count == 0) return resumen;

        using SqlConnection? cnn = TomarCandado();
        if (cnn is null)
        {
            Helpers.AppLogger.Debug("[ReconciliacionFacturas] otra terminal está reconciliando; esta vuelta se salta.");
            return resumen;
        }

        var servicio = new CFDICancelService();
        foreach (int idFactura in pendientes)
        {
            try
            {
                // The second argument is true only when there is a logged-in user at the moment of
                // the call.
                ReconciliacionResult res = await servicio.ReconciliarCancelacionAsync(idFactura, Program.UsuarioActual != null).ConfigureAwait(false);
                if (res.Confirmada) { resumen.Confirmadas++;
                    Helpers.AppLogger.Info($"[ReconciliacionFacturas] factura {idFactura}: {res.Mensaje}");
                    // La venta que emitía esta factura y pidió su cancelación sigue sola al confirmarse.
                    var auto = CancelacionVentaPendienteService.AplicarAutomaticas(idFactura);
                    resumen.VentasCanceladas += auto.Canceladas.Count;
                    resumen.VentasEsperando += auto.Esperando.Count;
                    foreach (string es in auto.Esperando)
                        Helpers.AppLogger.Info($"[ReconciliacionFacturas] factura {idFactura}: la venta {es}");
                    continue; }
                // Confirmada is checked first, so a result that sets more than one flag is counted
                // only once.
                if (res.Rechazada) { resumen.Rechazadas++; continue; }
                // Cancelada ante el SAT, pero falta el retiro de caja: espera una caja abierta.
                if (res.EsperaCajaAbierta) { resumen.EsperandoCaja++;
                    Helpers.AppLogger.Info($"[ReconciliacionFacturas] factura {idFactura}: {res.Mensaje}");
                    continue; }
                // todavía sin acuse: se reintentará la siguiente vuelta
                Helpers.AppLogger.Debug($"[ReconciliacionFacturas] factura {idFactura}: {res.Mensaje}");
            }
            catch (Exception ex)
            {
                // Nunca debe salir del barrido: la siguiente vuelta lo reintenta.
                Helpers.AppLogger.Warn($"[ReconciliacionFacturas] factura {idFactura}: {ex.Message}");
            }
        }
        return resumen;
    }

    /// <summary>
    /// Abre una conexión y pide el candado de aplicación con timeout inmediato.
    /// Si otra terminal ya lo tiene, SQL Server devuelve un valor negativo y se devuelve <see langword="null"/>.
    /// La conexión queda tomada mientras dura el candado; quien llama debe desecharla al terminar.
    /// </summary>
    /// <returns>Conexión con el candado, o <see langword="null"/> si otra terminal lo tiene o falló el pedido.</returns>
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
            // The lock belongs to the session, so it lasts only as long as the returned
            // connection. Disposing that connection releases it.
            cmd.Parameters.AddWithValue("@LockOwner", "Session");
            cmd.Parameters.AddWithValue("@LockTimeout", 0);
            var ret = cmd.Parameters.Add("@Result", System.Data.SqlDbType.Int);
            ret.Direction = System.Data.ParameterDirection.ReturnValue;
            cmd.ExecuteNonQuery();
            int resultado = Convert.ToInt32(ret.Value);
            // A negative return means the lock was not granted. Zero or more means it was granted,
            // and the connection stays open to keep it.
            if (resultado < 0) { cnn.Dispose(); return null; }   // otra terminal lo tiene
            return cnn;
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[ReconciliacionFacturas.TomarCandado] " + ex.Message);
            try { cnn?.Dispose(); } catch { }
            return null;
        }
    }

    /// <summary>Reporte de la vuelta del barrido.</summary>
    internal sealed class Resumen
    {
        /// <summary>Pendientes que el SAT reporta como «Cancelado» y ya se dieron de baja.</summary>
        public int Confirmadas { get; set; }

        /// <summary>Pendientes que el cliente rechazó (procede cancelación con aceptación).</summary>
        public int Rechazadas { get; set; }

        /// <summary>
        /// Pendientes que sí se cancelaron ante el SAT pero a las que les falta el retiro de la
        /// caja.
        /// </summary>
        public int EsperandoCaja { get; set; }

        /// <summary>
        /// Ventas pidiendo cancelación que SÍ se cancelaron solas, porque su factura se
        /// confirmó en el SAT.
        /// </summary>
        public int VentasCanceladas { get; set; }

        /// <summary>
        /// Ventas que siguen en «Ventas por cancelar».
        /// </summary>
        public int VentasEsperando { get; set; }

        /// <summary>
        /// Both sale counters are included, so a sweep that only left sales waiting is still
        /// logged.
        /// </summary>
        public bool HuboAlgo => Confirmadas > 0 || Rechazadas > 0 || EsperandoCaja > 0
                              || VentasCanceladas > 0 || VentasEsperando > 0;
    }
}

using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Aplica en segundo plano las migraciones marcadas «diferible» que no pudieron correr al abrir la
/// base. Espera un rato tras el arranque para no competir con él, trabaja con prioridad de deadlock baja
/// y un tiempo de espera de bloqueo corto, y reintenta cada pocos minutos hasta que no quede nada
/// diferible pendiente o se agoten los intentos. Si lo que queda fue pospuesto a su ventana nocturna,
/// espera a esa ventana en lugar de gastar intentos.
/// </summary>
internal static class MigracionesDiferidas
{
    /// <summary>
    /// Waits one minute after startup so the first attempt does not compete with opening the
    /// database.
    /// </summary>
    private const int MsAntesDelPrimerIntento = 60_000;
    private const int MsEntreIntentos = 15 * 60 * 1000;
    /// <summary>
    /// 12 attempts, 15 minutes apart, give about three hours of retries per session, not counting
    /// waits for the window.
    /// </summary>
    private const int MaxIntentos = 12;

    /// <summary>
    /// Tiempo que cada intento espera a que se libere un bloqueo antes de rendirse.</summary>
    private const int SegundosEsperandoBloqueo = 5;

    /// <summary>
    /// Cuántas veces se espera a la ventana nocturna antes de volver a los reintentos normales.
    /// </summary>
    private const int MaxEsperasDeVentana = 3;

    /// <summary>
    /// 0 = not started, 1 = already launched; it never goes back to 0 during the process.
    /// </summary>
    private static int _yaArranco;

    public static void IniciarEnSegundoPlano()
    {
        // Una sola lanzada por sesión, aunque se reabra la base.
        if (Interlocked.Exchange(ref _yaArranco, 1) != 0) return;

        // Runs on the thread pool without being awaited: errors go only to the log and never reach
        // the caller.
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MsAntesDelPrimerIntento).ConfigureAwait(false);

                // Cada intento que llega a aplicar algo gasta una «vuelta». Los que sólo CONFIRMAN que lo
                // que falta espera la ventana nocturna NO gastan: se difieren a esa ventana.
                int vueltasGastadas = 0;
                int esperasDeVentana = 0;
                int intento = 0;
                while (vueltasGastadas < MaxIntentos)
                {
                    // If the query fails it counts as "nothing pending" and the loop ends for this
                    // session.
                    if (!QuedaAlgoPendiente(out var pend)) return;

                    AppLogger.Info($"[MigracionesDiferidas] intento {++intento} (vueltas gastadas " +
                        $"{vueltasGastadas}/{MaxIntentos}) sobre: {string.Join(", ", pend)}");
                    // AplicarUnaVuelta catches its own errors, so a failed attempt just shows up
                    // as work still pending.
                    AplicarUnaVuelta();

                    if (!QuedaAlgoPendiente(out var siguen))
                    {
                        AppLogger.Info("[MigracionesDiferidas] no queda trabajo pesado pendiente.");
                        return;
                    }

                    // Si lo que queda fue pospuesto a su ventana nocturna (según MigrationRunner.UltimasPospuestas),
                    // se espera a esa ventana en lugar de gastar vueltas antes de tiempo.
                    if (esperasDeVentana < MaxEsperasDeVentana &&
                        EsperaHastaLaVentana(siguen) is { } hasta)
                    {
                        esperasDeVentana++;
                        AppLogger.Info($"[MigracionesDiferidas] {string.Join(", ", siguen)} espera su " +
                            $"ventana nocturna: se vuelve a intentar en {(int)hasta.TotalHours} h " +
                            $"{hasta.Minutes:00} min (espera {esperasDeVentana}/{MaxEsperasDeVentana}).");
                        await Task.Delay(hasta).ConfigureAwait(false);
                        // A window wait does not count toward vueltasGastadas and does not add
                        // MsEntreIntentos.
                        continue;
                    }

                    vueltasGastadas++;
                    await Task.Delay(MsEntreIntentos).ConfigureAwait(false);
                }
                AppLogger.Warn("[MigracionesDiferidas] se agotaron los reintentos de esta sesión; " +
                    "continúa al reabrir IxriZo o desde Configuración → Verificar/Reparar tablas.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("[MigracionesDiferidas] el aplicador de segundo plano falló", ex);
            }
        });
    }

    /// <summary>
    /// Consulta liviana: ¿sigue habiendo migraciones diferibles pendientes?
    /// Devuelve las versiones pendientes por si el llamador las necesita. Cualquier error → false
    /// (no hay base de datos todavía, no hay conexión, etc.).
    /// </summary>
    public static bool QuedaAlgoPendiente(out System.Collections.Generic.List<string> pendientes)
    {
        pendientes = new System.Collections.Generic.List<string>();
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            pendientes = MigrationRunner.DiferiblesPendientes(cn);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[MigracionesDiferidas] no se pudo consultar lo pendiente: " + ex.Message);
        }
        return pendientes.Count > 0;
    }

    /// <summary>
    /// Cuánto esperar hasta la próxima oportunidad de las migraciones pospuestas a su ventana nocturna.
    /// <c>null</c> si no conviene esperar (algo pendiente no fue pospuesto o no hay dato de cuándo
    /// se pospuso lo que queda).
    /// </summary>
    private static TimeSpan? EsperaHastaLaVentana(System.Collections.Generic.List<string> siguen)
    {
        var posp = MigrationRunner.UltimasPospuestas();
        // With no postponement data, or nothing pending, there is nothing to wait for, and normal
        // retries follow.
        if (posp.Count == 0 || siguen.Count == 0) return null;

        // Se toma la oportunidad más cercana entre las migraciones que todavía quedan pendientes.
        DateTime? laMasCercana = null;
        foreach (var v in siguen)
        {
            DateTime? oportunidad = null;
            foreach (var p in posp)
                if (p.Version == v) { oportunidad = p.ProximaOportunidad; break; }
            // Si algo que quedó pendiente NO fue pospuesto por la ventana (falló por otra razón), no
            // conviene esperar la ventana.
            if (oportunidad is null) return null;
            // Waits only for the earliest opportunity; after it the loop checks again which ones
            // remain.
            if (laMasCercana is null || oportunidad < laMasCercana) laMasCercana = oportunidad;
        }

        // One minute is added so the attempt lands after the opportunity opens. For example, an
        // opportunity at 02:00 and now 22:30 gives 3 h 31 min.
        var espera = laMasCercana!.Value - HorarioSistema.Ahora() + TimeSpan.FromMinutes(1);
        // An opportunity already past still waits one minute, so the loop never spins without a
        // pause.
        if (espera < TimeSpan.FromMinutes(1)) espera = TimeSpan.FromMinutes(1);
        // Capped at 24 h so a far-off or wrong date does not stall the applier longer than a day.
        if (espera > TimeSpan.FromHours(24)) espera = TimeSpan.FromHours(24);
        return espera;
    }

    /// <summary>
    /// Una vuelta del aplicador: abre una conexión para cambios de esquema con prioridad de deadlock baja
    /// y un tiempo de espera de bloqueo corto, y aplica sólo las migraciones diferibles.
    /// </summary>
    private static void AplicarUnaVuelta()
    {
        try
        {
            // The SET options apply only to this session, which is discarded when the connection
            // is disposed.
            using var cn = SqlConnectionFactory.OpenNewParaEsquema();
            // Prioridad baja: si choca con otra sesión, la que cede es ésta.
            using (var cmd = new SqlCommand(
                $"SET DEADLOCK_PRIORITY LOW; SET LOCK_TIMEOUT {SegundosEsperandoBloqueo * 1000};", cn))
                cmd.ExecuteNonQuery();

            // SoloDiferibles limits this pass to deferrable migrations; the others stay with the
            // normal path when the database is opened.
            MigrationRunner.EjecutarPendientes(cn, verbose: false, AlcanceMigracion.SoloDiferibles);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[MigracionesDiferidas] vuelta incompleta: " + ex.Message);
        }
    }
}

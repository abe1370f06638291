/*
 * Opens every SQL Server connection the program asks for. Each public entry point derives an
 * origin string from its caller, picks a connection string, opens the connection with retries and
 * registers it with SqlDiagnostico. When hybrid routing is on, the active route is tried first; a
 * failure the router treats as a failover candidate is reported, and the open is repeated on the
 * string the router then returns. EscrituraDeEsquema may mark the connection after it opens. With
 * and With<T> keep a connection for one callback, and RestablecerAislamientoAlSalir gives a
 * disposable that sets the isolation level back to READ COMMITTED.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Datos;
using IxriZo.Sincronizacion;

namespace IxriZo.Helpers;

public static class SqlConnectionFactory
{
    /// <summary>
    /// The caller-info attributes fill quien and archivo at each call site, so origins such as
    /// "Ventas.Cargar" appear without the caller passing anything.
    /// </summary>
    public static SqlConnection OpenNew(
        [System.Runtime.CompilerServices.CallerMemberName] string? quien = null,
        [System.Runtime.CompilerServices.CallerFilePath]   string? archivo = null)
        => AbrirRuteado(commandTimeoutSeg: null, origen: SqlDiagnostico.Origen(quien, archivo));

    /// <summary>
    /// The timeout is written into the connection string's Command Timeout, so commands on this
    /// connection inherit 600 seconds unless the caller passes another value.
    /// </summary>
    public static SqlConnection OpenNewParaEsquema(
        int commandTimeoutSeg = 600,
        [System.Runtime.CompilerServices.CallerMemberName] string? quien = null,
        [System.Runtime.CompilerServices.CallerFilePath]   string? archivo = null)
        => AbrirRuteado(commandTimeoutSeg, SqlDiagnostico.Origen(quien, archivo));

    /// <summary>La ruta del archivo de quien llama, para pasarla como origen de la conexión.</summary>
    public static string Here([System.Runtime.CompilerServices.CallerFilePath] string archivo = "") => archivo;

    private static SqlConnection AbrirRuteado(int? commandTimeoutSeg, string origen)
    {
        var cnn = AbrirRuteadoSinMarca(commandTimeoutSeg, origen);

        // Marking happens after the route is chosen, so it covers both the direct open and the
        // failover open.
        if (EscrituraDeEsquema.Activa)
            EscrituraDeEsquema.MarcarSiHayCandado(cnn);

        return cnn;
    }

    private static SqlConnection AbrirRuteadoSinMarca(int? commandTimeoutSeg, string origen)
    {
        // Without hybrid routing no yield callback is passed, so every failure goes through the
        // retry policy.
        if (!ConexionRouter.HibridoActivo)
            return Abrir(ConTimeoutDeComando(AppConfig.GetConnectionString(), commandTimeoutSeg), origen, cederA: null);

        string cs = ConTimeoutDeComando(ConexionRouter.CadenaActiva(), commandTimeoutSeg);
        try
        {
            // The callback makes Abrir rethrow failover candidates at once instead of retrying
            // them, so the catch below can switch routes without waiting out the retries.
            var cnn = Abrir(cs, origen, ex => ConexionRouter.EsCandidatoFailover(ex, cs));
            if (!ConexionRouter.EnModoLocal) ConexionRouter.ReportarExitoAzure();
            return cnn;
        }
        catch (Exception ex) when (ConexionRouter.EsCandidatoFailover(ex, cs))
        {
            ConexionRouter.ReportarFalloAzure(ex);
            // CadenaActiva is read again after the failure is reported. If it still returns the
            // same string, the original exception is rethrown rather than trying the same target
            // twice.
            string local = ConTimeoutDeComando(ConexionRouter.CadenaActiva(), commandTimeoutSeg);
            if (string.Equals(local, cs, StringComparison.Ordinal)) throw;
            // The second route gets no yield callback, so it uses the full retry policy.
            return Abrir(local, origen, cederA: null);
        }
    }

    private static SqlConnection Abrir(string cs, string origen, Func<Exception, bool>? cederA)
    {
        int maximo = AppConfig.SqlReintentos;
        int espataMs = AppConfig.SqlReintentoBaseMs;
        int intento = 1;

        while (true)
        {
            var reloj = Stopwatch.StartNew();
            try
            {
                var cnn = new SqlConnection(cs);
                cnn.Open();
                reloj.Stop();
                SqlDiagnostico.Vigilar(cnn, origen, reloj.ElapsedMilliseconds);
                return cnn;
            }
            catch (Exception ex)
            {
                reloj.Stop();
                if (cederA != null && cederA(ex)) throw;

                // Exceptions that are not SqlException pass error number 0 to the retry decision.
                int err = ex is SqlException sx ? sx.Number : 0;

                // Every open is classed as a read, the backoff is capped at 3,000 ms, and each
                // attempt draws a random jitter between 0 and 1000.
                var plan = ReintentoSql.Decidir(new IntentoSql
                {
                    NumeroError        = err,
                    FueTimeoutDeCliente = EsTimeout(ex),
                    Clase              = ClaseOperacionSql.Lectura,
                    IntentoNumero      = intento,
                    MaxIntentos        = maximo,
                    EsperaBaseMs       = espataMs,
                    EsperaTopeMs       = 3_000,
                    DuracionIntentoMs  = (int)Math.Min(reloj.ElapsedMilliseconds, int.MaxValue),
                    JitterPorMil       = Random.Shared.Next(0, 1001),
                });

                if (!plan.Reintentar)
                {
                    // Only transient failures are logged before giving up. The bare throw keeps
                    // the original exception and stack.
                    if (plan.EsTransitorio)
                        AppLogger.Warn($"[SQL] {origen}: la base no aceptó la conexión tras {reloj.ElapsedMilliseconds:N0} ms. {plan.Motivo}");
                    throw;
                }

                AppLogger.Warn($"[SQL] {origen}: {plan.Motivo}");
                // The wait blocks the calling thread.
                Thread.Sleep(plan.EsperaMs);
                intento++;
            }
        }
    }

    /// <summary>
    /// SqlClient reports a client-side timeout as error number -2. A TimeoutException is treated
    /// the same way.
    /// </summary>
    private static bool EsTimeout(Exception ex)
        => (ex is SqlException sx && sx.Number == -2)
        || ex is TimeoutException;

    private static string ConTimeoutDeComando(string cs, int? segundos)
    {
        // A null, zero or negative value leaves the string untouched. If the builder rejects the
        // string, the unchanged string is returned so the problem surfaces at Open.
        if (segundos is not (> 0)) return cs;
        try
        {
            var b = new SqlConnectionStringBuilder(cs) { CommandTimeout = segundos.Value };
            return b.ConnectionString;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[SqlConnectionFactory] no se pudo fijar Command Timeout: {ex.Message}");
            return cs;
        }
    }

    public static IDisposable RestablecerAislamientoAlSalir(SqlConnection cnn)
        => new RestableceAislamiento(cnn);

    private sealed class RestableceAislamiento(SqlConnection cnn) : IDisposable
    {
        /// <summary>
        /// A null connection throws as soon as the helper is created, not later at Dispose.
        /// </summary>
        private SqlConnection? _cnn = cnn ?? throw new ArgumentNullException(nameof(cnn));

        public void Dispose()
        {
            var cn = _cnn;
            // The field is cleared first, so a second Dispose does nothing.
            _cnn = null;
            if (cn == null || cn.State == System.Data.ConnectionState.Broken)
                return;

            try
            {
                // A connection that is no longer open cannot be reset here, so it goes to the
                // catch. That path clears the pool for this connection string rather than reuse
                // pooled connections with an unknown isolation level.
                if (cn.State != System.Data.ConnectionState.Open)
                    throw new InvalidOperationException("la conexión ya regresó al pool");

                using var cmd = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", cn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[SqlConnectionFactory] no se pudo regresar la conexión a READ COMMITTED ({ex.Message}); se vacía su pool.");
                // Errors from ClearPool are swallowed so Dispose itself does not throw.
                try { SqlConnection.ClearPool(cn); } catch { }
            }
        }
    }

    /// <summary>
    /// The connection is disposed when the callback returns or throws.
    /// </summary>
    public static void With(Action<SqlConnection> action,
                            [System.Runtime.CompilerServices.CallerMemberName] string? quien = null,
                            [System.Runtime.CompilerServices.CallerFilePath]   string? archivo = null)
    {
        using var cnn = AbrirRuteado(null, SqlDiagnostico.Origen(quien, archivo));
        action(cnn);
    }

    public static T With<T>(Func<SqlConnection, T> func,
                            [System.Runtime.CompilerServices.CallerMemberName] string? quien = null,
                            [System.Runtime.CompilerServices.CallerFilePath]   string? archivo = null)
    {
        using var cnn = AbrirRuteado(null, SqlDiagnostico.Origen(quien, archivo));
        return func(cnn);
    }
}

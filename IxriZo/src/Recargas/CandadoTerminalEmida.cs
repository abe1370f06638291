using Microsoft.Data.SqlClient;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.Recargas;

/// <summary>
/// Candado de sesión de SQL Server por Terminal ID de EMIDA.
/// Una terminal del proveedor atiende una sola petición a la vez; en una caja
/// COMPARTIDA (varias cajas con el mismo Terminal ID) el candado evita que dos
/// cajas se crucen y, sobre todo, evita que se cobre a un cliente una recarga
/// que el proveedor no completó.
///
/// Es un SqlConnection que vive DURANTE TODA LA TRANSACCIÓN de recarga: se
/// abre al empezar, se toma el applock (<c>sp_getapplock</c>, Exclusive,
/// Transaction) y se suelta al liberarlo. Si la caja pierde la red, SQL Server
/// descarta la conexión y el candado se suelta solo al caer la sesión, sin
/// dejar la terminal colgada.
/// </summary>
internal sealed class CandadoTerminalEmida : IDisposable, IAsyncDisposable
{
    internal enum Estado
    {
        Adquirido,
        Ocupado,
        NoDisponible,
        SinTerminal
    }

    internal Estado Resultado { get; }
    internal string Detalle { get; }

    private SqlConnection? _cnn;
    private SqlTransaction? _tx;

    private CandadoTerminalEmida(Estado resultado, string detalle, SqlConnection? cnn = null,
        SqlTransaction? tx = null)
    {
        Resultado = resultado;
        Detalle = detalle;
        _cnn = cnn;
        _tx = tx;
    }

    /// <summary>
    /// Espera hasta <paramref name="esperaMilisegundos"/> el candado de la
    /// terminal. <c>Ocupado</c> quiere decir otra caja (o esta misma, por una
    /// doble invocación) atiende la MISMA terminal: hay que rehusar la recarga.
    /// </summary>
    internal static async Task<CandadoTerminalEmida> TomarAsync(string terminalId,
        int esperaMilisegundos = 0, Func<SqlConnection?>? abrirConexion = null,
        CancellationToken ct = default)
    {
        string nombre = IdempotenciaRecarga.NombreCandado(terminalId);
        // An empty lock name means there is no Terminal ID. No connection is opened, and the
        // caller gets SinTerminal.
        if (nombre.Length == 0)
            return new CandadoTerminalEmida(Estado.SinTerminal, "sin Terminal ID");

        SqlConnection? cnn = null;
        SqlTransaction? tx = null;
        try
        {
            cnn = abrirConexion is not null ? abrirConexion() : SqlConnectionFactory.OpenNew("TomarAsync");
            if (cnn.State != System.Data.ConnectionState.Open)
                await cnn.OpenAsync(ct).ConfigureAwait(false);

            // The lock is tied to this transaction (LockOwner Transaction). Committing or rolling
            // back the transaction, or closing the connection, releases it.
            tx = cnn.BeginTransaction();
            using var cmd = new SqlCommand("sp_getapplock", cnn, tx)
            {
                CommandType = System.Data.CommandType.StoredProcedure,
                CommandTimeout = Math.Max(30, esperaMilisegundos / 1000 + 20)
            };
            cmd.Parameters.AddWithValue("@Resource", nombre);
            cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
            cmd.Parameters.AddWithValue("@LockOwner", "Transaction");
            // A wait of 0 means fail at once if the lock is held, rather than queue.
            cmd.Parameters.AddWithValue("@LockTimeout", Math.Max(0, esperaMilisegundos));
            var ret = cmd.Parameters.Add("@ret", System.Data.SqlDbType.Int);
            ret.Direction = System.Data.ParameterDirection.ReturnValue;

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // A missing or non-integer return value is treated as -999, which falls under
            // NoDisponible.
            int resultado = ret.Value is int r ? r : -999;

            // 0 means granted immediately and 1 means granted after waiting. Both keep the
            // connection and transaction open inside the returned object until Dispose.
            if (resultado >= 0)
                return new CandadoTerminalEmida(Estado.Adquirido, string.Empty, cnn, tx);

            Soltar(cnn, tx);   // -1 = ocupado, -2 = agotó tiempo, -3 = víctima de deadlock
            return resultado == -1
                ? new CandadoTerminalEmida(Estado.Ocupado, "otra caja tiene la terminal")
                : new CandadoTerminalEmida(Estado.NoDisponible, $"sp_getapplock devolvió {resultado}");
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the connection is still closed before the exception is rethrown, so
            // a partly acquired lock does not remain.
            Soltar(cnn, tx);
            throw;
        }
        catch (Exception ex)
        {
            Soltar(cnn, tx);
            // Any other failure, such as network or login errors, comes back as NoDisponible
            // rather than being thrown. The caller decides what to do from Resultado.
            return new CandadoTerminalEmida(Estado.NoDisponible, ex.Message);
        }
    }

    private static void Soltar(SqlConnection? cnn, SqlTransaction? tx)
    {
        // Each step swallows its own error, so the connection is disposed even if the rollback
        // fails on a dropped link.
        try { tx?.Rollback(); } catch { }
        try { tx?.Dispose(); } catch { }
        try { cnn?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        // The fields are cleared after releasing, so a second Dispose does nothing.
        Soltar(_cnn, _tx);
        _cnn = null;
        _tx = null;
    }

    /// <summary>Soltar el candado no espera nada: es el mismo <see cref="Dispose"/>.</summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

/// <summary>
/// Otra caja está atendiendo la MISMA terminal EMIDA. La recarga se rehúsa
/// antes de tocar al proveedor y no se le cobra al cliente, porque no se llegó
/// a enviar ni a apartar nada.
/// </summary>
internal sealed class TerminalEmidaOcupadaException : InvalidOperationException
{
    internal TerminalEmidaOcupadaException()
        : base("En este momento otra caja está procesando una recarga con esta " +
            "terminal del proveedor. La recarga no se envió ni se cobró; intente " +
            "en unos segundos.")
    {
    }
}

using IxriZo.Core.Recargas;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IxriZo.Recargas;

/// <summary>
/// Hands out sequential invoice numbers for each terminal. The counter in EmidaInvoiceControl
/// stores the last number used, not the next one.
/// </summary>
public sealed class InvoiceManager
{
    /// <summary>
    /// Static, so every instance in the process shares the same lock; the serializable transaction
    /// covers other processes and machines.
    /// </summary>
    private static readonly SemaphoreSlim Sync = new(1, 1);
    private readonly string _terminalId;

    /// <summary>
    /// Solo para pruebas: hace que <see cref="GetNextInvoice(Func{int?})"/> no tome el semáforo estático compartido.
    /// </summary>
    internal static bool PruebaSinSemaforo;

    public InvoiceManager(string terminalId)
    {
        if (string.IsNullOrWhiteSpace(terminalId))
        {
            throw new ArgumentException("TerminalId requerido.", nameof(terminalId));
        }

        _terminalId = terminalId.Trim();
    }

    public int GetNextInvoice() => GetNextInvoice(null);

    /// <summary>
    /// Reserva el siguiente folio de la terminal bajo candado: el semáforo de este proceso y una transacción
    /// serializable en la base. La semilla solo se pide si la terminal aún no tiene contador.
    /// </summary>
    public int GetNextInvoice(Func<int?>? semillaSiNoExiste)
    {
        var tomar = !PruebaSinSemaforo;
        // Synchronous wait: it blocks the calling thread, including the UI thread, while another
        // reservation is in progress.
        if (tomar) Sync.Wait();
        try
        {
            using var connection = new SqlConnection(ConexionRouter.CadenaActiva());
            connection.Open();
            EnsureTable(connection);
            // Opened before the transaction so that the pool connection gets its isolation level
            // back when it is released.
            using var aislamiento = SqlConnectionFactory.RestablecerAislamientoAlSalir(connection);

            using var tx = connection.BeginTransaction(IsolationLevel.Serializable);

            var current = GetCurrentInvoice(connection, tx, _terminalId);
            // La semilla solo cuenta si el contador NO existe.
            var semilla = current == null ? semillaSiNoExiste?.Invoke() : null;
            // Folio más alto registrado localmente para la terminal.
            var mayor = MayorRegistrado(connection, tx, _terminalId);
            var next = FolioEmida.Siguiente(current, semilla, mayor);

            // The number stored is the one being returned, so the next call starts from it.
            UpsertInvoice(connection, tx, _terminalId, next);
            tx.Commit();

            return next;
        }
        finally
        {
            if (tomar) Sync.Release();
        }
    }

    /// <summary>
    /// El siguiente folio que se emitiría en ESTA terminal, calculado con el contador local y el folio más
    /// alto registrado, sin reservarlo.
    /// </summary>
    public int Siguiente()
    {
        using var connection = new SqlConnection(ConexionRouter.CadenaActiva());
        connection.Open();
        EnsureTable(connection);
        // Reads without locks or a transaction: the value is an estimate and may already be taken
        // when it is used.
        var actual = LeerContador(connection, null, _terminalId, bloquear: false);
        return FolioEmida.Siguiente(actual, null, MayorRegistrado(connection, null, _terminalId));
    }

    /// <summary>
    /// Mueve a mano el siguiente folio. Si el ajuste trae un motivo de rechazo, lanza
    /// <see cref="InvalidOperationException"/> con ese motivo y no cambia nada. Si el ajuste no aplica,
    /// devuelve el siguiente actual sin guardar. Si aplica, guarda como contador el último folio usado que
    /// indica el ajuste y devuelve el nuevo siguiente.
    /// </summary>
    public int SubirSiguiente(int siguiente)
    {
        Sync.Wait();
        try
        {
            using var connection = new SqlConnection(ConexionRouter.CadenaActiva());
            connection.Open();
            EnsureTable(connection);
            using var aislamiento = SqlConnectionFactory.RestablecerAislamientoAlSalir(connection);

            using var tx = connection.BeginTransaction(IsolationLevel.Serializable);

            var actual = GetCurrentInvoice(connection, tx, _terminalId);
            var next = FolioEmida.Siguiente(actual, null, MayorRegistrado(connection, tx, _terminalId));

            var ajuste = FolioEmida.AjusteManual(siguiente, next);
            // A rejection throws before anything is written; the transaction is rolled back when
            // it is disposed.
            if (ajuste.Motivo.Length > 0) throw new InvalidOperationException(ajuste.Motivo);
            if (!ajuste.Aplica)
            {
                tx.Commit();
                return next;
            }

            UpsertInvoice(connection, tx, _terminalId, ajuste.UltimoUsado);

            tx.Commit();
            // The stored counter is the last number used, so the next one is that value plus 1.
            return ajuste.UltimoUsado + 1;
        }
        finally
        {
            Sync.Release();
        }
    }

    /// <summary>
    /// El folio más alto que la estación ya registró para su terminal (RecargasEmida.InvoiceNo). El siguiente
    /// a emitir nunca cae por debajo de esto. Null si aún no hay emisiones o la tabla no existe.
    /// </summary>
    private static int? MayorRegistrado(SqlConnection connection, SqlTransaction? tx, string terminalId)
    {
        using var cmd = new SqlCommand(
            """
            IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
                EXEC sp_executesql
                    N'SELECT MAX(InvoiceNo) FROM dbo.RecargasEmida WITH (READCOMMITTED) WHERE TerminalId = @t',
                    N'@t NVARCHAR(50)', @t = @TerminalId;
            """,
            connection, tx);
        // The parameter is typed as NVARCHAR(50) to match the TerminalId columns.
        cmd.Parameters.Add("@TerminalId", SqlDbType.NVarChar, 50).Value = terminalId;

        var scalar = cmd.ExecuteScalar();
        return scalar == null || scalar == DBNull.Value
            ? null
            : Convert.ToInt32(scalar, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void EnsureTable(SqlConnection cn)
    {
        using var cmd = new SqlCommand(
            """
            IF OBJECT_ID(N'dbo.EmidaInvoiceControl', N'U') IS NULL
            BEGIN
                CREATE TABLE dbo.EmidaInvoiceControl
                (
                    TerminalId NVARCHAR(50) NOT NULL PRIMARY KEY,
                    LastInvoiceNo INT NOT NULL,
                    UpdatedAt DATETIME2 NOT NULL CONSTRAINT DF_EmidaInvoiceControl_UpdatedAt DEFAULT SYSUTCDATETIME()
                )
            END
            """, cn);
        cmd.ExecuteNonQuery();
    }

    // El último folio usado por la terminal, leído con UPDLOCK y HOLDLOCK para que dos equipos no tomen
    // el mismo folio a la vez.
    private static int? GetCurrentInvoice(SqlConnection cn, SqlTransaction tx, string terminalId)
        => LeerContador(cn, tx, terminalId, bloquear: true);

    private static int? LeerContador(SqlConnection cn, SqlTransaction? tx, string terminalId, bool bloquear)
    {
        using var cmd = new SqlCommand(
            bloquear
                ? "SELECT LastInvoiceNo FROM dbo.EmidaInvoiceControl WITH (UPDLOCK, HOLDLOCK) WHERE TerminalId = @TerminalId"
                : "SELECT LastInvoiceNo FROM dbo.EmidaInvoiceControl WHERE TerminalId = @TerminalId",
            cn, tx);
        cmd.Parameters.AddWithValue("@TerminalId", terminalId);

        var scalar = cmd.ExecuteScalar();
        return scalar == null || scalar == DBNull.Value
            ? null
            : Convert.ToInt32(scalar, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The parameter name says next number, but it stores the last number used.
    /// </summary>
    private static void UpsertInvoice(SqlConnection cn, SqlTransaction tx, string terminalId, int nextInvoice)
    {
        using var cmd = new SqlCommand(
            """
            IF EXISTS (SELECT 1 FROM dbo.EmidaInvoiceControl WHERE TerminalId = @TerminalId)
            BEGIN
                UPDATE dbo.EmidaInvoiceControl
                SET LastInvoiceNo = @LastInvoiceNo,
                    UpdatedAt = SYSUTCDATETIME()
                WHERE TerminalId = @TerminalId
            END
            ELSE
            BEGIN
                INSERT INTO dbo.EmidaInvoiceControl (TerminalId, LastInvoiceNo)
                VALUES (@TerminalId, @LastInvoiceNo)
            END
            """, cn, tx);
        cmd.Parameters.AddWithValue("@TerminalId", terminalId);
        cmd.Parameters.AddWithValue("@LastInvoiceNo", nextInvoice);
        cmd.ExecuteNonQuery();
    }
}

/*
 * Makes sure the SQL Server tables for NetPay payments, terminal responses and refunds exist with
 * all their current columns and indexes, running the setup at most until it first succeeds in the
 * process. AsegurarTabla runs one T-SQL batch in which every step is guarded by an existence
 * check, so running it again changes nothing. The shared flag and lock make concurrent first
 * callers wait while one of them runs the batch. After that, every call returns at once. A failure
 * is logged and reported as false instead of thrown, so a later call tries again.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Asegura la tabla PagosNetPay. Idempotente: si no existe la crea.
/// </summary>
public static class NetPaySchemaHelper
{
    /// <summary>
    /// Serializes the first run of the batch so that two threads don't issue the same DDL at the
    /// same time.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Becomes true only after the batch has completed without an exception. It is also read
    /// outside the lock as a fast path.
    /// </summary>
    private static bool _listo;

    /// <summary>
    /// Each step checks OBJECT_ID, COL_LENGTH or sys.indexes first, so the batch works on an empty
    /// database, on a partly upgraded one and on a complete one. Columns are added with ALTER
    /// before any index that uses them. Those indexes are created through EXEC or sp_executesql so
    /// they are compiled only when reached, after the column exists. In the same static batch, a
    /// reference to a column added in that batch would fail when the batch is compiled. The
    /// filtered indexes (WHERE ... IS NOT NULL) leave out rows where the key is absent.
    /// </summary>
    private const string SqlCrear = @"
IF OBJECT_ID(N'dbo.PagosNetPay', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosNetPay (
        ZaltanexTxnId     UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        VentaId       INT              NULL,
        MontoSolicit  DECIMAL(18,2)    NOT NULL,
        Estatus       VARCHAR(12)      NOT NULL CONSTRAINT DF_PagosNetPay_Estatus DEFAULT('PENDIENTE'),
        ResponseCode  VARCHAR(4)       NULL,
        AuthCode      VARCHAR(20)      NULL,
        OrderId       VARCHAR(60)      NULL,
        Marca         VARCHAR(30)      NULL,
        Ultimos4      VARCHAR(4)       NULL,
        TipoTarjeta   VARCHAR(2)       NULL,
        MontoCobrado  VARCHAR(20)      NULL,
        Propina       VARCHAR(20)      NULL,
        Mensaje       NVARCHAR(200)    NULL,
        FechaTerminal VARCHAR(40)      NULL,
        PayloadJson   NVARCHAR(MAX)    NULL,
        FechaAlta     DATETIME2        NOT NULL CONSTRAINT DF_PagosNetPay_FechaAlta DEFAULT(SYSUTCDATETIME()),
        FechaResp     DATETIME2        NULL
    );
END;
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_PagosNetPay_VentaId'
                 AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
BEGIN
    EXEC('CREATE INDEX IX_PagosNetPay_VentaId ON dbo.PagosNetPay(VentaId) WHERE VentaId IS NOT NULL');
END;
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','Referencia') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD Referencia NVARCHAR(60) NULL;
    IF COL_LENGTH('dbo.PagosNetPay','SinConfirmarUtc') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD SinConfirmarUtc DATETIME2 NULL;
    IF COL_LENGTH('dbo.PagosNetPay','DescartadoUtc') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD DescartadoUtc DATETIME2 NULL;
    IF COL_LENGTH('dbo.PagosNetPay','DescartadoPor') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD DescartadoPor INT NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PagosNetPay_Referencia' AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
        EXEC sp_executesql N'CREATE INDEX IX_PagosNetPay_Referencia ON dbo.PagosNetPay(Referencia) WHERE Referencia IS NOT NULL';
END;
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD Folio VARCHAR(60) NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PagosNetPay_Folio' AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
        EXEC sp_executesql N'CREATE INDEX IX_PagosNetPay_Folio ON dbo.PagosNetPay(Folio) WHERE Folio IS NOT NULL';
END;
IF OBJECT_ID(N'dbo.NetPayRespuestas','U') IS NULL
    CREATE TABLE dbo.NetPayRespuestas (
        IdRespuesta   BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NetPayRespuestas PRIMARY KEY,
        RecibidaUtc   DATETIME2        NOT NULL CONSTRAINT DF_NetPayRespuestas_RecibidaUtc DEFAULT (SYSUTCDATETIME()),
        Clase         VARCHAR(12)      NOT NULL,
        Destino       VARCHAR(16)      NOT NULL,
        ZaltanexTxnId     UNIQUEIDENTIFIER NULL,
        OrderId       VARCHAR(60)      NULL,
        Folio         NVARCHAR(250)    NULL,
        TransType     VARCHAR(5)       NULL,
        ResponseCode  VARCHAR(4)       NULL,
        ReprintModule VARCHAR(5)       NULL,
        Payload       NVARCHAR(MAX)    NOT NULL
    );
IF OBJECT_ID(N'dbo.NetPayRespuestas','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_Folio' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_Folio ON dbo.NetPayRespuestas(Folio, IdRespuesta) WHERE Folio IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_OrderId' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_OrderId ON dbo.NetPayRespuestas(OrderId, IdRespuesta) WHERE OrderId IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_RecibidaUtc' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_RecibidaUtc ON dbo.NetPayRespuestas(RecibidaUtc)';
END;
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','PropinaSolicit') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD PropinaSolicit DECIMAL(18,2) NULL;
    IF COL_LENGTH('dbo.PagosNetPay','MsiSolicit') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD MsiSolicit TINYINT NULL;
END;
IF OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NULL
    CREATE TABLE dbo.NetPayDevoluciones (
        IdNetPayDevolucion  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NetPayDevoluciones PRIMARY KEY,
        Origen              VARCHAR(16)      NOT NULL,
        IdVenta             INT              NULL,
        FolioVenta          NVARCHAR(60)     NULL,
        FolioDevolucion     NVARCHAR(60)     NULL,
        ZaltanexTxnId           UNIQUEIDENTIFIER NULL,
        TransactionIdNetPay VARCHAR(80)      NOT NULL,
        OrderIdTicket       VARCHAR(120)     NULL,
        Monto               DECIMAL(18,2)    NOT NULL,
        MontoCobro          DECIMAL(18,2)    NULL,
        Motivo              NVARCHAR(200)    NOT NULL,
        Estatus             VARCHAR(16)      NOT NULL,
        Codigo              VARCHAR(8)       NULL,
        HttpStatus          INT              NULL,
        Mensaje             NVARCHAR(500)    NULL,
        RespuestaTicket     NVARCHAR(MAX)    NULL,
        RespuestaDevolucion NVARCHAR(MAX)    NULL,
        IdFormaPago         INT              NULL,
        IdTienda            INT              NULL,
        IdCaja              INT              NULL,
        IdUsuario           INT              NULL,
        IdUsuarioAutoriza   INT              NULL,
        FechaSolicitud      DATETIME         NOT NULL CONSTRAINT DF_NetPayDevoluciones_FechaSolicitud DEFAULT (dbo.fn_HoraLocal()),
        FechaRespuesta      DATETIME         NULL,
        IdMovimientoCaja    INT              NULL,
        IdFormaPagoLiquida  INT              NULL,
        FolioVale           NVARCHAR(40)     NULL,
        Resolucion          VARCHAR(16)      NULL,
        MotivoResolucion    NVARCHAR(200)    NULL,
        IdUsuarioResuelve   INT              NULL,
        IdUsuarioAutorizaResolucion INT      NULL,
        FechaResolucion     DATETIME         NULL,
        IdSolicitudAnterior INT              NULL
    );
IF OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_Transaction' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_Transaction ON dbo.NetPayDevoluciones(TransactionIdNetPay, IdNetPayDevolucion)';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_Venta' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_Venta ON dbo.NetPayDevoluciones(IdVenta, IdNetPayDevolucion) WHERE IdVenta IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_PorResolver' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_PorResolver ON dbo.NetPayDevoluciones(IdTienda, FechaSolicitud) WHERE Resolucion IS NULL';
END;";

    /// <summary>
    /// Ejecuta idempotente el CREATE si no existe. Non-fatal: el flujo de cobro
    /// debe seguir aunque falle esto.
    /// </summary>
    public static bool AsegurarTabla()
    {
        // Fast path: once setup has succeeded, callers skip the lock entirely.
        if (_listo) return true;
        lock (_lock)
        {
            // Checked again under the lock because another thread may have finished the batch
            // while this one was waiting.
            if (_listo) return true;
            try
            {
                // Runs before the batch because the default for NetPayDevoluciones.FechaSolicitud
                // calls dbo.fn_HoraLocal(). CREATE TABLE fails if that function cannot be
                // resolved. If this call throws, the catch below handles it like any other setup
                // failure.
                IxriZo.Configuracion.HorarioSqlHelper.AsegurarFuncionSiFalta();
                // The connection and command are disposed when the try block ends, whether it
                // succeeds or throws.
                using var conexion = SqlConnectionFactory.OpenNew("AsegurarTabla");
                using var comando = new SqlCommand(SqlCrear, conexion);
                // Sixty seconds instead of the ADO.NET default of 30, because a first run may
                // create three tables and several indexes in one round trip.
                comando.CommandTimeout = 60;
                // The whole script goes in a single call. Because every step is guarded, a run
                // that failed partway can simply be repeated: steps that already completed are
                // skipped.
                comando.ExecuteNonQuery();
                // Reached only if ExecuteNonQuery did not throw, so a failed run leaves the flag
                // false.
                _listo = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. The caller learns of the failure only
                // through the false return value, and the payment flow can keep going.
                AppLogger.Error($"[NetPaySchemaHelper] No se pudo asegurar PagosNetPay: {ex.Message}", ex);
            }
            // True if this call or an earlier one completed the batch. False after a failure, and
            // the next call will retry the whole script.
            return _listo;
        }
    }
}

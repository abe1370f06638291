/*
 * Creates the batch and staged-row tables and their index for the import workflow, at most once
 * per process. AsegurarEsquema uses a double-checked lock on _ready so that concurrent first
 * callers run the DDL only once. Each statement is guarded by an existence check, so running it
 * against a database that already has the objects does nothing. Exec opens its own connection per
 * statement and only logs failures. _ready is set afterwards regardless, so a failed statement is
 * not retried until the process restarts.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Migracion;

/// <summary>
/// Garantiza las tablas persistentes del co-piloto de importación (lotes + filas staging).
/// Se crean con CREATE IF NOT EXISTS — nunca se pierden entre corridas.
/// </summary>
internal static class MigracionSchemaHelper
{
    private static bool _ready;
    private static readonly object _sync = new();

    public static void AsegurarEsquema()
    {
        if (_ready) return;
        lock (_sync)
        {
            // Checked again inside the lock, because another thread may have finished the setup
            // while this one waited.
            if (_ready) return;

            Exec("""
                IF OBJECT_ID('dbo.MigracionLote','U') IS NULL
                CREATE TABLE dbo.MigracionLote (
                    IdLote        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    FechaCreacion DATETIME      NOT NULL DEFAULT GETDATE(),
                    Fuente        NVARCHAR(60)  NOT NULL,
                    Entidad       NVARCHAR(30)  NOT NULL DEFAULT 'Articulos',
                    Usuario       NVARCHAR(100) NULL,
                    Estado        NVARCHAR(20)  NOT NULL DEFAULT 'Abierto',  -- Abierto | Comprometido | Cancelado
                    TotalFilas    INT           NOT NULL DEFAULT 0,
                    Comprometidas INT           NOT NULL DEFAULT 0
                );
                """);

            // IdLote holds the MigracionLote key as a plain value, and the index created next
            // supports lookups by batch.
            Exec("""
                IF OBJECT_ID('dbo.MigracionFila','U') IS NULL
                CREATE TABLE dbo.MigracionFila (
                    IdFila              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    IdLote              INT           NOT NULL,
                    NumFila             INT           NOT NULL,
                    DatosOriginalesJson NVARCHAR(MAX) NULL,
                    DatosMapeadosJson   NVARCHAR(MAX) NULL,
                    Estado              NVARCHAR(20)  NOT NULL DEFAULT 'Pendiente',  -- Pendiente | Aprobada | Rechazada | Duplicada | Comprometida
                    MensajeValidacion   NVARCHAR(500) NULL,
                    Confianza           FLOAT         NOT NULL DEFAULT 0
                );
                """);

            Exec("IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_MigracionFila_Lote') CREATE INDEX IX_MigracionFila_Lote ON dbo.MigracionFila(IdLote);");

            _ready = true;
        }
    }

    private static void Exec(string sql)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[MigracionSchemaHelper] " + ex.Message);
        }
    }
}

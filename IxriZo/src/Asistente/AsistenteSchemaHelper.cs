/*
 * Creates the assistant's audit table on first use and not again in the same process. A static
 * flag guarded by double-checked locking limits the work to one attempt. Failures are only logged
 * as warnings, and the flag is still set.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Asistente;

/// <summary>
/// Garantiza la tabla de auditoría del asistente IA (idempotente y silencioso).
/// </summary>
internal static class AsistenteSchemaHelper
{
    private static readonly object _sync = new();
    private static bool _ready;

    public static void AsegurarEsquema()
    {
        // Fast path: skips the lock once setup has run.
        if (_ready) return;
        lock (_sync)
        {
            // Re-checked inside the lock because another thread may have finished setup while this
            // one waited.
            if (_ready) return;
            try
            {
                using SqlConnection c = SqlConnectionFactory.OpenNew("AsegurarEsquema");
                using SqlCommand cmd = new(@"
IF OBJECT_ID('dbo.AsistenteAuditoria','U') IS NULL
CREATE TABLE dbo.AsistenteAuditoria (
    Id          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fecha       DATETIME      NOT NULL DEFAULT GETDATE(),
    Pregunta    NVARCHAR(500) NULL,
    Herramienta NVARCHAR(80)  NULL,
    Parametros  NVARCHAR(500) NULL,
    Resultado   NVARCHAR(500) NULL,
    Usuario     NVARCHAR(100) NULL
);", c);
                cmd.CommandTimeout = 60;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[AsistenteSchemaHelper] " + ex.Message);
            }
            // Set even after a failure, so a failed creation is not retried until the process
            // restarts.
            _ready = true;
        }
    }
}

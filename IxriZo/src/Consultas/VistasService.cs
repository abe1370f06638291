/*
 * Keeps named per-user layouts for each form in the SQL Server table VistasUsuario, and reads or
 * clears the one flagged as default. Each public method except the overload that takes a
 * connection first calls AsegurarTabla. That method runs a guarded schema script once per process,
 * then sets a static flag so later calls skip it. Apart from that overload, each method opens its
 * own connection through SqlConnectionFactory.OpenNew. GuardarVista runs its reset and upsert in
 * one transaction, while the overload joins the caller's connection and transaction.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.Consultas
{
    public sealed class VistasService
    {
        /// <summary>
        /// Passed, together with the calling method's name, to every SqlConnectionFactory.OpenNew
        /// call in this class.
        /// </summary>
        private const string SOURCE = @"C:\ixrizo-inst\IxriZo\Consultas\VistasService.cs";

        /// <summary>
        /// Serialises the check-and-run of the schema script, so concurrent first callers run it
        /// once rather than in parallel.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Static, so one successful script run covers every instance in the process; it stays
        /// false when the script throws, so the next call tries again.
        /// </summary>
        private static bool _tablaAsegurada;

        /// <summary>
        /// Saves a view keyed by user, form and view name, updating the row if that key exists and
        /// inserting it otherwise; a blank form or layout returns without touching the database.
        /// </summary>
        public void GuardarVista(int usuarioId, string nombre, string formulario, string layoutXML, bool esDefault)
        {
            if (string.IsNullOrWhiteSpace(formulario) || string.IsNullOrWhiteSpace(layoutXML))
                return;

            AsegurarTabla();

            using (var cnn = SqlConnectionFactory.OpenNew(nameof(GuardarVista), SOURCE))
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    // Clears the default flag on all of this user's views for the form before the
                    // upsert sets it, so at most one default remains; e.g. with A as default,
                    // saving B as default sets A to 0, then B to 1.
                    if (esDefault)
                    {
                        var sqlReset = @"
UPDATE VistasUsuario
SET EsDefault = 0
WHERE UsuarioId = @UsuarioId
  AND Formulario = @Formulario;";

                        using (var cmdReset = new SqlCommand(sqlReset, cnn, tx))
                        {
                            cmdReset.Parameters.AddWithValue("@UsuarioId", usuarioId);
                            cmdReset.Parameters.AddWithValue("@Formulario", formulario);
                            cmdReset.ExecuteNonQuery();
                        }
                    }

                    // The UPDATE branch stamps FechaActualizacion and also overwrites EsDefault,
                    // so saving an existing default view with esDefault false unflags it; the
                    // INSERT leaves FechaActualizacion NULL and lets FechaCreacion take its column
                    // default.
                    var sql = @"
IF EXISTS (
    SELECT 1 FROM VistasUsuario
    WHERE UsuarioId = @UsuarioId
      AND Formulario = @Formulario
      AND Nombre = @Nombre
)
BEGIN
    UPDATE VistasUsuario
    SET LayoutXML = @LayoutXML,
        EsDefault = @EsDefault,
        FechaActualizacion = @FechaActualizacion
    WHERE UsuarioId = @UsuarioId
      AND Formulario = @Formulario
      AND Nombre = @Nombre;
END
ELSE
BEGIN
    INSERT INTO VistasUsuario (UsuarioId, Nombre, Formulario, LayoutXML, EsDefault)
    VALUES (@UsuarioId, @Nombre, @Formulario, @LayoutXML, @EsDefault);
END";

                    using (var cmd = new SqlCommand(sql, cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        cmd.Parameters.AddWithValue("@Nombre", nombre);
                        cmd.Parameters.AddWithValue("@Formulario", formulario);
                        cmd.Parameters.AddWithValue("@LayoutXML", layoutXML);
                        cmd.Parameters.AddWithValue("@EsDefault", esDefault);
                        // Only the UPDATE branch reads this value; inserted rows get no update
                        // timestamp.
                        cmd.Parameters.AddWithValue("@FechaActualizacion", HorarioSistema.Ahora());

                        cmd.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
                catch
                {
                    // Undoes the flag reset too, so a failed upsert does not leave the form
                    // without its earlier default; the bare throw keeps the original exception and
                    // stack.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the default layout text, or null when the form is blank, no row is flagged or
        /// the stored value is DBNull.
        /// </summary>
        public string ObtenerVistaDefault(int usuarioId, string formulario)
        {
            if (string.IsNullOrWhiteSpace(formulario))
                return null;

            AsegurarTabla();

            // If several rows are flagged, the most recent wins by update time, falling back to
            // creation time; a row created at 11:00 and never updated beats one updated at 10:00.
            var sql = @"
SELECT TOP 1 LayoutXML
FROM VistasUsuario
WHERE UsuarioId = @UsuarioId
  AND Formulario = @Formulario
  AND EsDefault = 1
ORDER BY ISNULL(FechaActualizacion, FechaCreacion) DESC;";

            using (var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerVistaDefault), SOURCE))
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                cmd.Parameters.AddWithValue("@Formulario", formulario);

                var val = cmd.ExecuteScalar();
                return (val == null || val == DBNull.Value) ? null : Convert.ToString(val);
            }
        }

        /// <summary>
        /// Clears the default on every row for this user and form and stamps all of them, including
        /// rows that were already 0.
        /// </summary>
        public void LimpiarVistaDefault(int usuarioId, string formulario)
        {
            if (string.IsNullOrWhiteSpace(formulario))
                return;

            AsegurarTabla();

            var sql = @"
UPDATE VistasUsuario
SET EsDefault = 0,
    FechaActualizacion = @FechaActualizacion
WHERE UsuarioId = @UsuarioId
  AND Formulario = @Formulario;";

            using (var cnn = SqlConnectionFactory.OpenNew(nameof(LimpiarVistaDefault), SOURCE))
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                cmd.Parameters.AddWithValue("@Formulario", formulario);
                cmd.Parameters.AddWithValue("@FechaActualizacion", HorarioSistema.Ahora());

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction, so it commits or rolls back with the caller's
        /// work. It skips AsegurarTabla; the SQL itself does nothing when the table is missing.
        /// Only rows currently flagged get a new timestamp.
        /// </summary>
        public void LimpiarVistaDefault(SqlConnection cnn, SqlTransaction tx, int usuarioId, string formulario)
        {
            if (string.IsNullOrWhiteSpace(formulario))
                return;

            var sql = @"
IF OBJECT_ID(N'dbo.VistasUsuario', N'U') IS NOT NULL
    UPDATE dbo.VistasUsuario
    SET EsDefault = 0,
        FechaActualizacion = @FechaActualizacion
    WHERE UsuarioId = @UsuarioId
      AND Formulario = @Formulario
      AND EsDefault = 1;";

            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                cmd.Parameters.AddWithValue("@Formulario", formulario);
                cmd.Parameters.AddWithValue("@FechaActualizacion", HorarioSistema.Ahora());

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Forces the schema script to run again even if it already succeeded in this process; the
        /// flag is reset under the lock before rerunning.
        /// </summary>
        internal static void AsegurarEsquema()
        {
            lock (SyncRoot)
            {
                _tablaAsegurada = false;
            }

            AsegurarTabla();
        }

        private static void AsegurarTabla()
        {
            // Fast path without taking the lock once the script has succeeded.
            if (_tablaAsegurada)
                return;

            lock (SyncRoot)
            {
                // Checked again inside the lock so threads that waited do not rerun the script
                // after another thread finished it.
                if (_tablaAsegurada)
                    return;

                // The script creates the table if absent, then adds each missing column; WITH
                // VALUES fills existing rows for the NOT NULL ones. Every step is guarded, so a
                // rerun on an up-to-date table changes nothing. The cursor gives every NOT NULL,
                // non-identity, non-computed column that lacks a default one chosen by type: text
                // N'', numbers and bit 0, dates GETDATE(), uniqueidentifier NEWID(), binary 0x.
                // Unlisted types get none. For the time case, HorarioSistema.SqlAhora() is
                // concatenated into the script text when this string is built.
                var sql = @"
IF OBJECT_ID('dbo.VistasUsuario','U') IS NULL
BEGIN
    CREATE TABLE dbo.VistasUsuario
    (
        IdVistaUsuario INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        UsuarioId INT NOT NULL,
        Nombre NVARCHAR(150) NOT NULL,
        Formulario NVARCHAR(200) NOT NULL,
        LayoutXML NVARCHAR(MAX) NOT NULL,
        EsDefault BIT NOT NULL CONSTRAINT DF_VistasUsuario_EsDefault DEFAULT 0,
        FechaCreacion DATETIME NOT NULL CONSTRAINT DF_VistasUsuario_FechaCreacion DEFAULT GETDATE(),
        FechaActualizacion DATETIME NULL
    );
END

IF COL_LENGTH('dbo.VistasUsuario','UsuarioId') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD UsuarioId INT NOT NULL DEFAULT(0) WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','Nombre') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD Nombre NVARCHAR(150) NOT NULL DEFAULT(N'') WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','Formulario') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD Formulario NVARCHAR(200) NOT NULL DEFAULT(N'') WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','LayoutXML') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD LayoutXML NVARCHAR(MAX) NOT NULL DEFAULT(N'') WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','EsDefault') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD EsDefault BIT NOT NULL DEFAULT(0) WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','FechaCreacion') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD FechaCreacion DATETIME NOT NULL DEFAULT(GETDATE()) WITH VALUES;

IF COL_LENGTH('dbo.VistasUsuario','FechaActualizacion') IS NULL
    ALTER TABLE dbo.VistasUsuario ADD FechaActualizacion DATETIME NULL;

DECLARE @colName sysname;
DECLARE @typeName sysname;
DECLARE @defaultSql NVARCHAR(1000);

DECLARE c_missing_defaults CURSOR LOCAL FAST_FORWARD FOR
SELECT c.name, t.name
FROM sys.columns c
INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID('dbo.VistasUsuario')
  AND c.is_nullable = 0
  AND c.is_identity = 0
  AND c.is_computed = 0
  AND c.default_object_id = 0
  AND t.name <> 'timestamp';

OPEN c_missing_defaults;
FETCH NEXT FROM c_missing_defaults INTO @colName, @typeName;

WHILE @@FETCH_STATUS = 0
BEGIN
    SET @defaultSql = NULL;

    IF @typeName IN ('nvarchar','nchar','varchar','char','text','ntext','xml')
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(N'''') FOR [' + @colName + N']';
    ELSE IF @typeName IN ('int','bigint','smallint','tinyint','decimal','numeric','money','smallmoney','float','real')
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(0) FOR [' + @colName + N']';
    ELSE IF @typeName = 'bit'
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(0) FOR [' + @colName + N']';
    ELSE IF @typeName IN ('date','datetime','datetime2','smalldatetime','datetimeoffset')
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(GETDATE()) FOR [' + @colName + N']';
    ELSE IF @typeName = 'time'
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(CONVERT(time, " + HorarioSistema.SqlAhora() + @")) FOR [' + @colName + N']';
    ELSE IF @typeName = 'uniqueidentifier'
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(NEWID()) FOR [' + @colName + N']';
    ELSE IF @typeName IN ('binary','varbinary','image')
        SET @defaultSql = N'ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_' + @colName + N'_AUTO DEFAULT(0x) FOR [' + @colName + N']';

    IF @defaultSql IS NOT NULL
        EXEC sp_executesql @defaultSql;

    FETCH NEXT FROM c_missing_defaults INTO @colName, @typeName;
END

CLOSE c_missing_defaults;
DEALLOCATE c_missing_defaults;

IF COL_LENGTH('dbo.VistasUsuario','idUsuario') IS NOT NULL
BEGIN
    DECLARE @dfIdUsuario sysname;

    SELECT @dfIdUsuario = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.VistasUsuario')
      AND c.name = 'idUsuario';

    IF @dfIdUsuario IS NULL
        EXEC('ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_idUsuario DEFAULT(0) FOR idUsuario');
END

IF COL_LENGTH('dbo.VistasUsuario','NombreFormulario') IS NOT NULL
BEGIN
    DECLARE @dfNombreFormulario sysname;

    SELECT @dfNombreFormulario = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.VistasUsuario')
      AND c.name = 'NombreFormulario';

    IF @dfNombreFormulario IS NULL
        EXEC('ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_NombreFormulario DEFAULT(N'''') FOR NombreFormulario');
END

IF COL_LENGTH('dbo.VistasUsuario','NombreVista') IS NOT NULL
BEGIN
    DECLARE @dfNombreVista sysname;

    SELECT @dfNombreVista = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.VistasUsuario')
      AND c.name = 'NombreVista';

    IF @dfNombreVista IS NULL
        EXEC('ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_NombreVista DEFAULT(N'''') FOR NombreVista');
END

IF COL_LENGTH('dbo.VistasUsuario','VistaXML') IS NOT NULL
BEGIN
    DECLARE @dfVistaXML sysname;

    SELECT @dfVistaXML = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.VistasUsuario')
      AND c.name = 'VistaXML';

    IF @dfVistaXML IS NULL
        EXEC('ALTER TABLE dbo.VistasUsuario ADD CONSTRAINT DF_VistasUsuario_VistaXML DEFAULT(N'''') FOR VistaXML');
END

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE object_id = OBJECT_ID('dbo.VistasUsuario')
      AND name = 'IX_VistasUsuario_UsuarioFormulario'
)
BEGIN
    CREATE INDEX IX_VistasUsuario_UsuarioFormulario
    ON dbo.VistasUsuario (UsuarioId, Formulario);
END";

                using (var cnn = SqlConnectionFactory.OpenNew(nameof(AsegurarTabla), SOURCE))
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.ExecuteNonQuery();
                    // Set only after the script returns without error; an exception skips this
                    // line, so the flag stays false and the next call retries.
                    _tablaAsegurada = true;
                }
            }
        }
    }
}

/*
 * Brings a SQL Server database up to the table shapes and default rows the rest of the program
 * reads, with each step checking for what already exists before it creates, alters or inserts. The
 * schema and price-migration methods each send one T-SQL batch through ExecuteNonQuery and log any
 * exception to the console instead of throwing. The seeding methods probe the live schema with
 * TableExists and ColumnaExists, then build INSERT column and value lists to match. This lets the
 * same code seed tables whose optional columns differ. Default store, admin user, salesperson,
 * warehouse and register are seeded in a fixed order, because later rows look up ids created by
 * earlier ones.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using IxriZo.Helpers;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Copies legacy prices into the unified Precios table as base-quantity rows, makes sure
        /// every register has exactly one active price-list assignment, and adds two lookup
        /// indexes. Both target tables are created first when absent, so the MERGE and the UPDATEs
        /// never reference a missing table. ListasPrecios is read without an existence check, so if
        /// it is absent the batch raises an error and the catch below logs it.
        /// </summary>
        public static void MigrarPreciosLegacyAUnificado()
        {
            try
            {
                // In the ROW_NUMBER step, rn 1 is the newest legacy row per article and list, and
                // a null FechaActualizacion counts as the current local time. Example: article 5,
                // list 2 has rows priced 12 at 10:00 and 15 at 11:00; 15 gets rn 1, and the MERGE
                // updates the Precios row whose CantidadMinima is 1 or NULL, or inserts one with
                // CantidadMinima 1. Re-running only rewrites those same rows. When no active list
                // is found, the new fallback list is picked back by the highest IdListaPrecio. In
                // step 4, a NULL Activo counts as active.
                ExecuteNonQuery(@"
-- Requisitos mínimos del modelo unificado
IF OBJECT_ID(N'[dbo].[Precios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Precios](
        [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [ArticuloId] INT NULL,
        [ListaPrecioId] INT NULL,
        [CantidadMinima] DECIMAL(18,4) NOT NULL DEFAULT 1,
        [Precio] DECIMAL(18,2) NOT NULL,
        [FechaUltimaModificacion] DATETIME NOT NULL DEFAULT GETDATE(),
        [Activo] BIT NOT NULL DEFAULT 1
    );
END

IF OBJECT_ID(N'[dbo].[AsignacionListaCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[AsignacionListaCaja](
        [IdAsignacionListaCaja] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCaja] INT NOT NULL,
        [IdListaPrecio] INT NOT NULL,
        [Activo] BIT NOT NULL DEFAULT 1,
        [FechaAsignacion] DATETIME NOT NULL DEFAULT GETDATE()
    );
END

-- 1) Migrar precios base (CantidadMinima = 1) desde PreciosArticulo a Precios
IF OBJECT_ID(N'[dbo].[PreciosArticulo]', N'U') IS NOT NULL
BEGIN
    ;WITH Src AS
    (
        SELECT
            pa.IdArticulo,
            pa.IdListaPrecio,
            pa.Precio,
            ROW_NUMBER() OVER (
                PARTITION BY pa.IdArticulo, pa.IdListaPrecio
                ORDER BY ISNULL(pa.FechaActualizacion, dbo.fn_HoraLocal()) DESC, pa.IdPrecioArticulo DESC
            ) AS rn
        FROM dbo.PreciosArticulo pa
        WHERE pa.IdArticulo IS NOT NULL
          AND pa.IdListaPrecio IS NOT NULL
    )
    MERGE dbo.Precios AS T
    USING
    (
        SELECT IdArticulo, IdListaPrecio, Precio
        FROM Src
        WHERE rn = 1
    ) AS S
    ON  T.ArticuloId = S.IdArticulo
    AND T.ListaPrecioId = S.IdListaPrecio
    AND ISNULL(T.CantidadMinima, 1) = 1
    WHEN MATCHED THEN
        UPDATE SET
            T.Precio = S.Precio,
            T.Activo = 1,
            T.FechaUltimaModificacion = dbo.fn_HoraLocal()
    WHEN NOT MATCHED THEN
        INSERT (ArticuloId, ListaPrecioId, CantidadMinima, Precio, FechaUltimaModificacion, Activo)
        VALUES (S.IdArticulo, S.IdListaPrecio, 1, S.Precio, dbo.fn_HoraLocal(), 1);
END

-- 2) Asegurar al menos una lista de precios activa para asignación por caja
DECLARE @IdListaFallback INT;
SELECT TOP 1 @IdListaFallback = lp.IdListaPrecio
FROM dbo.ListasPrecios lp
WHERE ISNULL(lp.Activo, 1) = 1
ORDER BY lp.IdListaPrecio;

IF @IdListaFallback IS NULL
BEGIN
    INSERT INTO dbo.ListasPrecios (Nombre, Descripcion, Activo, FechaCreacion)
    VALUES (N'Público General', N'Lista creada automáticamente para migración', 1, dbo.fn_HoraLocal());

    SELECT TOP 1 @IdListaFallback = lp.IdListaPrecio
    FROM dbo.ListasPrecios lp
    ORDER BY lp.IdListaPrecio DESC;
END

-- 3) Si una caja no tiene asignación activa, crearla con la lista fallback
IF OBJECT_ID(N'[dbo].[Cajas]', N'U') IS NOT NULL
BEGIN
    INSERT INTO dbo.AsignacionListaCaja (IdCaja, IdListaPrecio, Activo, FechaAsignacion)
    SELECT c.IdCaja, @IdListaFallback, 1, dbo.fn_HoraLocal()
    FROM dbo.Cajas c
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.AsignacionListaCaja alc
        WHERE alc.IdCaja = c.IdCaja
          AND ISNULL(alc.Activo, 1) = 1
    );
END

-- 4) Mantener solo una asignación activa por caja (la más reciente)
;WITH Cte AS
(
    SELECT
        alc.IdAsignacionListaCaja,
        alc.IdCaja,
        alc.Activo,
        ROW_NUMBER() OVER (
            PARTITION BY alc.IdCaja
            ORDER BY alc.FechaAsignacion DESC, alc.IdAsignacionListaCaja DESC
        ) AS rn
    FROM dbo.AsignacionListaCaja alc
    WHERE ISNULL(alc.Activo, 1) = 1
)
UPDATE alc
SET Activo = 0
FROM dbo.AsignacionListaCaja alc
INNER JOIN Cte x ON x.IdAsignacionListaCaja = alc.IdAsignacionListaCaja
WHERE x.rn > 1;

-- 5) índices recomendados
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_Precios_Articulo_Lista_Cantidad'
      AND object_id = OBJECT_ID(N'[dbo].[Precios]'))
BEGIN
    CREATE INDEX [IX_Precios_Articulo_Lista_Cantidad]
    ON [dbo].[Precios]([ArticuloId], [ListaPrecioId], [CantidadMinima]);
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_AsignacionListaCaja_Caja_Activo'
      AND object_id = OBJECT_ID(N'[dbo].[AsignacionListaCaja]'))
BEGIN
    CREATE INDEX [IX_AsignacionListaCaja_Caja_Activo]
    ON [dbo].[AsignacionListaCaja]([IdCaja], [Activo]);
END
");
            }
            catch (Exception ex)
            {
                // Only the message is written, so callers cannot tell from a return value whether
                // the migration ran.
                Console.WriteLine("Error al migrar precios legacy a unificado: " + ex.Message);
            }
        }

        /// <summary>
        /// Either creates CorteCaja with its full column set or, when the table already exists,
        /// adds any of IdCaja, Incrementos, Diferencia or Estatus that are missing. The added
        /// columns use constraint names with a _Legacy suffix, because SQL Server constraint names
        /// must be unique within the schema. Each NOT NULL column is added with a DEFAULT, which
        /// fills existing rows with 0 or 'Cerrada' so the ALTER succeeds on a table that already
        /// holds data.
        /// </summary>
        public static void AsegurarEsquemaCorteCaja()
        {
            try
            {
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[CorteCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CorteCaja](
        [IdCorteCaja] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio] NVARCHAR(50) NOT NULL,
        [Fecha] DATE NOT NULL,
        [HoraInicio] TIME(7) NOT NULL,
        [HoraFin] TIME(7) NOT NULL,
        [IdTienda] INT NOT NULL,
        [IdCajero] INT NULL,
        [FondoInicial] DECIMAL(18,2) NOT NULL,
        [VentasEfectivo] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_VentasEfectivo DEFAULT(0),
        [VentasTarjeta] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_VentasTarjeta DEFAULT(0),
        [VentasTransferencia] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_VentasTransferencia DEFAULT(0),
        [VentasOtros] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_VentasOtros DEFAULT(0),
        [TotalVentas] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_TotalVentas DEFAULT(0),
        [Retiros] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Retiros DEFAULT(0),
        [EfectivoEsperado] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_EfectivoEsperado DEFAULT(0),
        [EfectivoReal] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_EfectivoReal DEFAULT(0),
        [Observaciones] NVARCHAR(500) NULL,
        [Estatus] NVARCHAR(20) NOT NULL CONSTRAINT DF_CorteCaja_Estatus DEFAULT('Cerrada'),
        [IdCaja] INT NULL,
        [Incrementos] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Incrementos DEFAULT(0),
        [Diferencia] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Diferencia DEFAULT(0),
        CONSTRAINT UQ_CorteCaja_Folio UNIQUE ([Folio])
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.CorteCaja', 'IdCaja') IS NULL
        ALTER TABLE [dbo].[CorteCaja] ADD [IdCaja] INT NULL;

    IF COL_LENGTH('dbo.CorteCaja', 'Incrementos') IS NULL
        ALTER TABLE [dbo].[CorteCaja] ADD [Incrementos] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Incrementos_Legacy DEFAULT(0);

    IF COL_LENGTH('dbo.CorteCaja', 'Diferencia') IS NULL
        ALTER TABLE [dbo].[CorteCaja] ADD [Diferencia] DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Diferencia_Legacy DEFAULT(0);

    IF COL_LENGTH('dbo.CorteCaja', 'Estatus') IS NULL
        ALTER TABLE [dbo].[CorteCaja] ADD [Estatus] NVARCHAR(20) NOT NULL CONSTRAINT DF_CorteCaja_Estatus_Legacy DEFAULT('Cerrada');
END");
            }
            catch (Exception ex)
            {
                // Only the message is logged; a partial ALTER sequence stops at the first failing
                // statement.
                Console.WriteLine("Error al asegurar esquema CorteCaja: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates UsuarioCajas when it is missing, adds Activo to an older table that lacks it,
        /// and adds a unique index on (IdUsuario, IdCaja) plus a lookup index on (IdCaja, Activo).
        /// If an existing table already holds duplicate user/register pairs, creating the unique
        /// index fails and the catch logs it. The second index is then never attempted in that run.
        /// The Activo column added here gets the _2 constraint name so it cannot clash with the
        /// name used in CREATE TABLE.
        /// </summary>
        public static void AsegurarTablaUsuarioCajas()
        {
            try
            {
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[UsuarioCajas]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[UsuarioCajas](
        [IdUsuarioCaja] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdUsuario] INT NOT NULL,
        [IdCaja] INT NOT NULL,
        [Activo] BIT NOT NULL CONSTRAINT [DF_UsuarioCajas_Activo] DEFAULT(1),
        [FechaAsignacion] DATETIME NOT NULL CONSTRAINT [DF_UsuarioCajas_FechaAsignacion] DEFAULT(GETDATE())
    )
END

IF COL_LENGTH('dbo.UsuarioCajas', 'Activo') IS NULL
BEGIN
    ALTER TABLE [dbo].[UsuarioCajas] ADD [Activo] BIT NOT NULL CONSTRAINT [DF_UsuarioCajas_Activo_2] DEFAULT(1)
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'UX_UsuarioCajas_Usuario_Caja'
      AND object_id = OBJECT_ID(N'[dbo].[UsuarioCajas]'))
BEGIN
    CREATE UNIQUE INDEX [UX_UsuarioCajas_Usuario_Caja]
    ON [dbo].[UsuarioCajas]([IdUsuario], [IdCaja])
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_UsuarioCajas_Caja_Activo'
      AND object_id = OBJECT_ID(N'[dbo].[UsuarioCajas]'))
BEGIN
    CREATE INDEX [IX_UsuarioCajas_Caja_Activo]
    ON [dbo].[UsuarioCajas]([IdCaja], [Activo])
END");
            }
            catch (Exception ex)
            {
                // The exception message is the only trace of a failed step.
                Console.WriteLine("Error al asegurar tabla UsuarioCajas: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts seven common payment-method names into FormasPago, each only when no row with
        /// that exact Nombre exists. Running it again therefore adds nothing. The guard checks for
        /// the table and the Nombre column only. If Activo is missing, the INSERT raises an error
        /// and the catch logs it.
        /// </summary>
        private static void AsegurarFormasPagoComunes()
        {
            try
            {
                if (TableExists("FormasPago") && ColumnaExists("FormasPago", "Nombre"))
                {
                    ExecuteNonQuery(@"
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Efectivo')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Efectivo', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Tarjeta de Crédito')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Tarjeta de Crédito', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Tarjeta de Débito')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Tarjeta de Débito', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Transferencia')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Transferencia', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Cheque')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Cheque', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Vale')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Vale', 1);
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Crédito')
    INSERT INTO dbo.FormasPago (Nombre, Activo) VALUES (N'Crédito', 1);
");
                }
            }
            catch (Exception ex)
            {
                // Only logged; payment methods inserted before the failing statement are kept.
                Console.WriteLine("Error al asegurar formas de pago comunes: " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters: the store goes first so the admin user's store subquery finds its id,
        /// the admin user must exist before its salesperson, and the store and warehouse must be
        /// seeded before the register so the register's subqueries can find their ids. An exception
        /// stops the remaining steps, and the catch only logs it.
        /// </summary>
        private static void AsegurarDatosInicialesVentas()
        {
            try
            {
                // Each helper opens its own connection through SqlConnectionFactory, so a failed
                // step leaves no connection shared with the next one.
                AsegurarTiendaDefault();
                AsegurarUsuarioAdmin();
                AsegurarVendedorDefaultAdmin();
                AsegurarAlmacenDefault();
                AsegurarCajaDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al asegurar datos iniciales de ventas: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the 'admin' user when no user with that login exists, and in both cases ends by
        /// seeding the admin role. An existing admin row is never modified here, including its
        /// password columns. Any exception propagates to AsegurarDatosInicialesVentas.
        /// </summary>
        private static void AsegurarUsuarioAdmin()
        {
            if (!TableExists("Usuarios"))
            {
                return;
            }

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                // ExecuteScalar returns null when the query yields no row, so a non-null result
                // means the admin login already exists.
                using (var checkCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Usuarios WHERE Usuario = 'admin'", cnn))
                {
                    if (checkCmd.ExecuteScalar() != null)
                    {
                        AsegurarRolAdminParaAdmin(cnn);
                        return;
                    }
                }

                // These four columns are assumed to exist on every Usuarios table; only the
                // columns added below are probed.
                var insertColumns = new List<string> { "Usuario", "Nombre", "Password", "Activo" };
                var insertValues = new List<string> { "@Usuario", "@Nombre", "@Password", "@Activo" };

                var tieneHash = ColumnaExists("Usuarios", "PasswordHash");
                var tieneSalt = ColumnaExists("Usuarios", "PasswordSalt");
                var tieneAlgo = ColumnaExists("Usuarios", "PasswordAlgo");
                // The hash is written only when both hash and salt columns exist, and PasswordAlgo
                // only together with them. A table without a salt column therefore gets no hash at
                // all, just the empty Password.
                var puedeGuardarHash = tieneHash && tieneSalt;

                if (puedeGuardarHash)
                {
                    insertColumns.Add("PasswordHash");
                    insertValues.Add("@PasswordHash");
                    insertColumns.Add("PasswordSalt");
                    insertValues.Add("@PasswordSalt");

                    if (tieneAlgo)
                    {
                        insertColumns.Add("PasswordAlgo");
                        insertValues.Add("@PasswordAlgo");
                    }
                }

                if (ColumnaExists("Usuarios", "Email"))
                {
                    insertColumns.Add("Email");
                    insertValues.Add("@Email");
                }

                if (ColumnaExists("Usuarios", "IdTienda") && TableExists("Tiendas"))
                {
                    insertColumns.Add("IdTienda");
                    // The value is a subquery rather than a parameter, so it picks the lowest
                    // IdTienda when the INSERT runs. If Tiendas is empty, it inserts NULL.
                    insertValues.Add("(SELECT TOP 1 IdTienda FROM dbo.Tiendas ORDER BY IdTienda)");
                }

                var tieneForceReset = ColumnaExists("Usuarios", "PasswordResetRequired");
                if (tieneForceReset)
                {
                    insertColumns.Add("PasswordResetRequired");
                    insertValues.Add("@PasswordResetRequired");
                }

                // Column names come only from the fixed literals above. Every value is either a
                // named parameter or the fixed subquery, so the two lists line up position by
                // position.
                using (var cmd = new SqlCommand($"INSERT INTO dbo.Usuarios ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})", cnn))
                {
                    cmd.Parameters.AddWithValue("@Usuario", "admin");
                    cmd.Parameters.AddWithValue("@Nombre", "Administrador");
                    cmd.Parameters.AddWithValue("@Password", string.Empty);
                    cmd.Parameters.AddWithValue("@Activo", true);

                    if (puedeGuardarHash)
                    {
                        // PasswordHasher returns the hash and salt as a tuple. They are sent as
                        // VarBinary explicitly rather than through AddWithValue, which fixes the
                        // parameter type.
                        var (hash, salt) = IxriZo.Security.PasswordHasher.HashPassword("admin123");
                        cmd.Parameters.Add("@PasswordHash", SqlDbType.VarBinary).Value = hash;
                        cmd.Parameters.Add("@PasswordSalt", SqlDbType.VarBinary).Value = salt;

                        if (tieneAlgo)
                        {
                            cmd.Parameters.AddWithValue("@PasswordAlgo", "PBKDF2-SHA256");
                        }
                    }

                    if (tieneForceReset)
                    {
                        cmd.Parameters.AddWithValue("@PasswordResetRequired", 1);
                    }

                    // This checks the column list rather than re-querying the schema, so the
                    // parameter exists exactly when the INSERT references it.
                    if (insertColumns.Contains("Email"))
                    {
                        cmd.Parameters.AddWithValue("@Email", "admin@pos.example");
                    }

                    cmd.ExecuteNonQuery();
                    // Reuses the open connection for the role step after the user row is inserted.
                    AsegurarRolAdminParaAdmin(cnn);
                }
            }
        }

        /// <summary>
        /// Role seeding requires both Roles and UsuariosRoles. When either is missing, this returns
        /// without doing anything. Otherwise it hands the open connection and a null second
        /// argument to RoleSeed.AsegurarAdmin.
        /// </summary>
        private static void AsegurarRolAdminParaAdmin(SqlConnection cnn)
        {
            if (!TableExists("Roles") || !TableExists("UsuariosRoles"))
            {
                return;
            }

            IxriZo.Security.RoleSeed.AsegurarAdmin(cnn, null);
        }

        /// <summary>
        /// Creates a salesperson row for the admin user, copying the admin's Nombre. It returns
        /// without inserting when the tables or the admin user are missing, or when a salesperson
        /// is already linked to that user id.
        /// </summary>
        private static void AsegurarVendedorDefaultAdmin()
        {
            if (!TableExists("Vendedores") || !TableExists("Usuarios"))
            {
                return;
            }

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                using (var adminCmd = new SqlCommand("SELECT TOP 1 IdUsuario, Nombre FROM dbo.Usuarios WHERE Usuario = 'admin'", cnn))
                using (var reader = adminCmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return;
                    }

                    // A NULL IdUsuario becomes 0, which the check below treats the same as a
                    // missing user.
                    var idUsuarioAdmin = reader["IdUsuario"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IdUsuario"]);
                    // A DBNull Nombre turns into an empty string here, not null, so the ??
                    // fallback does not apply. The IsNullOrWhiteSpace test at the insert replaces
                    // it with "Administrador".
                    var nombreAdmin = reader["Nombre"]?.ToString() ?? "Administrador";
                    // The reader must be closed before any other command runs on this connection.
                    // SqlClient allows only one open reader per connection unless multiple active
                    // result sets are enabled.
                    reader.Close();

                    if (idUsuarioAdmin <= 0)
                    {
                        return;
                    }

                    // Whether a salesperson already exists for the admin can only be checked when
                    // Vendedores has an IdUsuario column.
                    if (ColumnaExists("Vendedores", "IdUsuario"))
                    {
                        using (var checkCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Vendedores WHERE IdUsuario = @IdUsuario", cnn))
                        {
                            checkCmd.Parameters.AddWithValue("@IdUsuario", idUsuarioAdmin);
                            if (checkCmd.ExecuteScalar() != null)
                            {
                                return;
                            }
                        }
                    }

                    var insertColumns = new List<string>();
                    var insertValues = new List<string>();

                    if (ColumnaExists("Vendedores", "Nombre"))
                    {
                        insertColumns.Add("Nombre");
                        insertValues.Add("@Nombre");
                    }

                    if (ColumnaExists("Vendedores", "IdUsuario"))
                    {
                        insertColumns.Add("IdUsuario");
                        insertValues.Add("@IdUsuario");
                    }

                    if (ColumnaExists("Vendedores", "Activo"))
                    {
                        insertColumns.Add("Activo");
                        insertValues.Add("@Activo");
                    }

                    if (ColumnaExists("Vendedores", "PorcentajeComision"))
                    {
                        insertColumns.Add("PorcentajeComision");
                        insertValues.Add("@PorcentajeComision");
                    }

                    // An empty list would produce "INSERT INTO dbo.Vendedores () VALUES ()", which
                    // is not valid T-SQL, so nothing is inserted.
                    if (insertColumns.Count == 0)
                    {
                        return;
                    }

                    using (var cmd = new SqlCommand($"INSERT INTO dbo.Vendedores ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})", cnn))
                    {
                        if (insertColumns.Contains("Nombre"))
                        {
                            cmd.Parameters.AddWithValue("@Nombre", string.IsNullOrWhiteSpace(nombreAdmin) ? "Administrador" : nombreAdmin);
                        }

                        if (insertColumns.Contains("IdUsuario"))
                        {
                            cmd.Parameters.AddWithValue("@IdUsuario", idUsuarioAdmin);
                        }

                        if (insertColumns.Contains("Activo"))
                        {
                            cmd.Parameters.AddWithValue("@Activo", true);
                        }

                        if (insertColumns.Contains("PorcentajeComision"))
                        {
                            // The commission is seeded as a decimal zero.
                            cmd.Parameters.AddWithValue("@PorcentajeComision", 0m);
                        }

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts one default warehouse when Almacenes has no rows at all, using whichever of
        /// Clave, Nombre, IdTienda and Activo exist. Any existing row, active or not, makes this do
        /// nothing.
        /// </summary>
        private static void AsegurarAlmacenDefault()
        {
            if (!TableExists("Almacenes"))
            {
                return;
            }

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                using (var checkCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Almacenes", cnn))
                {
                    if (checkCmd.ExecuteScalar() != null)
                    {
                        return;
                    }
                }

                var insertColumns = new List<string>();
                var insertValues = new List<string>();

                if (ColumnaExists("Almacenes", "Clave"))
                {
                    insertColumns.Add("Clave");
                    insertValues.Add("@Clave");
                }

                if (ColumnaExists("Almacenes", "Nombre"))
                {
                    insertColumns.Add("Nombre");
                    insertValues.Add("@Nombre");
                }

                if (ColumnaExists("Almacenes", "IdTienda") && TableExists("Tiendas"))
                {
                    insertColumns.Add("IdTienda");
                    // This takes the lowest store id at insert time, which is why the store is
                    // seeded before this method runs. With no stores, it inserts NULL.
                    insertValues.Add("(SELECT TOP 1 IdTienda FROM dbo.Tiendas ORDER BY IdTienda)");
                }

                if (ColumnaExists("Almacenes", "Activo"))
                {
                    insertColumns.Add("Activo");
                    insertValues.Add("@Activo");
                }

                // If none of the probed columns exist, an INSERT with an empty column list would
                // be invalid, so the method returns.
                if (insertColumns.Count == 0)
                {
                    return;
                }

                using (var cmd = new SqlCommand($"INSERT INTO dbo.Almacenes ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})", cnn))
                {
                    if (insertColumns.Contains("Clave"))
                    {
                        cmd.Parameters.AddWithValue("@Clave", "ALM001");
                    }

                    if (insertColumns.Contains("Nombre"))
                    {
                        cmd.Parameters.AddWithValue("@Nombre", "Almacén General");
                    }

                    if (insertColumns.Contains("Activo"))
                    {
                        cmd.Parameters.AddWithValue("@Activo", true);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one default store when Tiendas is empty. This store is the lowest IdTienda that
        /// the user, warehouse and register inserts later pick up.
        /// </summary>
        private static void AsegurarTiendaDefault()
        {
            if (!TableExists("Tiendas"))
            {
                return;
            }

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                using (var checkCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Tiendas", cnn))
                {
                    if (checkCmd.ExecuteScalar() != null)
                    {
                        return;
                    }
                }

                var insertColumns = new List<string>();
                var insertValues = new List<string>();

                if (ColumnaExists("Tiendas", "Clave"))
                {
                    insertColumns.Add("Clave");
                    insertValues.Add("@Clave");
                }

                // Nombre is added without probing, so the list is never empty and no count check
                // is needed. A Tiendas table without Nombre makes the INSERT throw into the
                // caller's catch.
                insertColumns.Add("Nombre");
                insertValues.Add("@Nombre");

                if (ColumnaExists("Tiendas", "RFC"))
                {
                    insertColumns.Add("RFC");
                    insertValues.Add("@RFC");
                }

                if (ColumnaExists("Tiendas", "Activo"))
                {
                    insertColumns.Add("Activo");
                    insertValues.Add("@Activo");
                }

                using (var cmd = new SqlCommand($"INSERT INTO dbo.Tiendas ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})", cnn))
                {
                    if (insertColumns.Contains("Clave"))
                    {
                        cmd.Parameters.AddWithValue("@Clave", "01");
                    }

                    cmd.Parameters.AddWithValue("@Nombre", "Tienda Principal");

                    if (insertColumns.Contains("RFC"))
                    {
                        // A fixed RFC value is written only when the column exists.
                        cmd.Parameters.AddWithValue("@RFC", "XAXX010101000");
                    }

                    if (insertColumns.Contains("Activo"))
                    {
                        cmd.Parameters.AddWithValue("@Activo", true);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one default register when Cajas is empty. It adapts to either naming of the
        /// number and description columns and links the register to the lowest store and warehouse
        /// ids.
        /// </summary>
        private static void AsegurarCajaDefault()
        {
            if (!TableExists("Cajas"))
            {
                return;
            }

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                using (var checkCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.Cajas", cnn))
                {
                    if (checkCmd.ExecuteScalar() != null)
                    {
                        return;
                    }
                }

                var insertColumns = new List<string>();
                var insertValues = new List<string>();

                // NumeroCaja wins over Numero when both exist. The value placeholder stays @Numero
                // either way, so the column name varies but the parameter name does not. Example:
                // a table with only Numero and Nombre yields "INSERT INTO dbo.Cajas (Numero,
                // Nombre, ...) VALUES (@Numero, @Nombre, ...)".
                var columnaNumero = ColumnaExists("Cajas", "NumeroCaja") ? "NumeroCaja" : ColumnaExists("Cajas", "Numero") ? "Numero" : null;
                if (columnaNumero != null)
                {
                    insertColumns.Add(columnaNumero);
                    insertValues.Add("@Numero");
                }

                var columnaDescripcion = ColumnaExists("Cajas", "Descripcion") ? "Descripcion" : ColumnaExists("Cajas", "Nombre") ? "Nombre" : null;
                if (columnaDescripcion != null)
                {
                    insertColumns.Add(columnaDescripcion);
                    insertValues.Add("@Nombre");
                }

                if (ColumnaExists("Cajas", "IdTienda") && TableExists("Tiendas"))
                {
                    insertColumns.Add("IdTienda");
                    insertValues.Add("(SELECT TOP 1 IdTienda FROM dbo.Tiendas ORDER BY IdTienda)");
                }

                if (ColumnaExists("Cajas", "IdAlmacen") && TableExists("Almacenes"))
                {
                    insertColumns.Add("IdAlmacen");
                    // This resolves to the lowest warehouse id at insert time, so the register
                    // links to the warehouse that AsegurarAlmacenDefault seeded when the table was
                    // empty. It is NULL if Almacenes has no rows.
                    insertValues.Add("(SELECT TOP 1 IdAlmacen FROM dbo.Almacenes ORDER BY IdAlmacen)");
                }

                if (ColumnaExists("Cajas", "Activo"))
                {
                    insertColumns.Add("Activo");
                    insertValues.Add("@Activo");
                }

                if (insertColumns.Count == 0)
                {
                    return;
                }

                using (var cmd = new SqlCommand($"INSERT INTO dbo.Cajas ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})", cnn))
                {
                    // This tests the chosen column variable rather than insertColumns.Contains,
                    // because the column name in the list is NumeroCaja or Numero, not a fixed
                    // string.
                    if (columnaNumero != null)
                    {
                        cmd.Parameters.AddWithValue("@Numero", 1);
                    }

                    if (columnaDescripcion != null)
                    {
                        cmd.Parameters.AddWithValue("@Nombre", "Caja 1");
                    }

                    if (insertColumns.Contains("Activo"))
                    {
                        cmd.Parameters.AddWithValue("@Activo", true);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}

/*
 * Brings the database schema for article images, price lists, per-article and tiered prices, list
 * assignments and prescriptions up to the layout the rest of the code expects, keeping existing
 * data. Each of the two public methods opens its own connection and sends T-SQL batches. Every
 * CREATE or ALTER in those batches is guarded by an OBJECT_ID, COL_LENGTH or sys.indexes check, so
 * repeated runs leave a finished schema as it is. Errors are logged, not thrown. The methods share
 * no state and can run in either order.
 */
using Microsoft.Data.SqlClient;
using System;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Has no fields, and all the work is inside the SQL text, so each call depends only on the
    /// database it reaches.
    /// </summary>
    internal static class ArticulosSchemaHelper
    {
        /// <summary>
        /// Creates dbo.ArticulosImagenes, or converts an existing one-row-per-article table to the
        /// multi-image layout, then normalizes ordering and the principal flag. The first batch
        /// must run before the second, because the second indexes Orden and partitions on IdImagen,
        /// columns the first may have just added.
        /// </summary>
        public static void AsegurarTablaImagenes()
        {
            // If opening the connection or either batch throws, control jumps to the catch below,
            // so the second batch never runs after a failed first one.
            try
            {
                // The same connection serves both commands and is disposed when the method
                // returns.
                using var cn = SqlConnectionFactory.OpenNew("AsegurarTablaImagenes", @"C:\ixrizo-inst\IxriZo\Articulos\ArticulosSchemaHelper.cs");

                // On an existing table, SQL Server fills each added NOT NULL column's DEFAULT into
                // existing rows, so old images start with Orden 1 and Principal 0. If IdImagen is
                // missing, the current primary key is looked up by name in sys.key_constraints and
                // dropped through EXEC, because DROP CONSTRAINT cannot take a variable. The new
                // identity column then numbers the existing rows and becomes the key.
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF OBJECT_ID('dbo.ArticulosImagenes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ArticulosImagenes (
        IdImagen    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ArticulosImagenes PRIMARY KEY,
        IdArticulo  INT            NOT NULL,
        Orden       INT            NOT NULL CONSTRAINT DF_ArtImg_Orden     DEFAULT (1),
        Principal   BIT            NOT NULL CONSTRAINT DF_ArtImg_Principal DEFAULT (0),
        Imagen      VARBINARY(MAX) NOT NULL,
        Miniatura   VARBINARY(MAX) NULL,
        FechaUpdate DATETIME       NOT NULL CONSTRAINT DF_ArtImg_FechaUpdate DEFAULT (GETDATE())
    );
END
ELSE
BEGIN
    -- Tabla vieja (una foto por artículo, PK sobre IdArticulo): migrar a multi-foto.
    IF COL_LENGTH('dbo.ArticulosImagenes','Orden') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Orden INT NOT NULL CONSTRAINT DF_ArtImg_Orden DEFAULT (1);
    IF COL_LENGTH('dbo.ArticulosImagenes','Principal') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Principal BIT NOT NULL CONSTRAINT DF_ArtImg_Principal DEFAULT (0);
    IF COL_LENGTH('dbo.ArticulosImagenes','Miniatura') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Miniatura VARBINARY(MAX) NULL;

    IF COL_LENGTH('dbo.ArticulosImagenes','IdImagen') IS NULL
    BEGIN
        DECLARE @pk sysname;
        SELECT @pk = kc.name FROM sys.key_constraints kc
        WHERE kc.parent_object_id = OBJECT_ID('dbo.ArticulosImagenes') AND kc.type = 'PK';
        IF @pk IS NOT NULL EXEC('ALTER TABLE dbo.ArticulosImagenes DROP CONSTRAINT ' + @pk);
        ALTER TABLE dbo.ArticulosImagenes ADD IdImagen INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_ArticulosImagenes PRIMARY KEY;
    END
END", cn))
                {
                    // Two minutes instead of the 30-second SqlCommand default, since adding
                    // columns and replacing the key can touch every row of VARBINARY(MAX) data.
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }

                // Orden por defecto y un principal por artículo (la más antigua que ya existía).
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
UPDATE dbo.ArticulosImagenes SET Orden = 1 WHERE Orden IS NULL OR Orden = 0;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_ArtImg_Articulo_Orden' AND object_id=OBJECT_ID('dbo.ArticulosImagenes'))
    CREATE UNIQUE INDEX UX_ArtImg_Articulo_Orden ON dbo.ArticulosImagenes(IdArticulo, Orden);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_ArtImg_Articulo' AND object_id=OBJECT_ID('dbo.ArticulosImagenes'))
    CREATE INDEX IX_ArtImg_Articulo ON dbo.ArticulosImagenes(IdArticulo);

-- Garantiza EXACTAMENTE UNA principal por artículo (la de menor Orden si ninguna lo es).
;WITH x AS (
    SELECT IdImagen, Principal,
           ROW_NUMBER() OVER (PARTITION BY IdArticulo ORDER BY Orden, IdImagen) AS rn,
           SUM(CAST(Principal AS INT)) OVER (PARTITION BY IdArticulo)           AS nPrin
    FROM dbo.ArticulosImagenes
)
UPDATE x SET Principal = 1 WHERE rn = 1 AND nPrin = 0;", cn))
                {
                    // Sets Orden 0 to 1, then adds the unique (IdArticulo, Orden) index and the
                    // plain IdArticulo index only if no index of that name exists. The CTE numbers
                    // each article's rows by Orden then IdImagen and counts its principal rows;
                    // only articles with a count of 0 change. Example: rows (IdImagen 12, Orden 1)
                    // and (IdImagen 10, Orden 2), both Principal 0, give rn 1 to 12, which becomes
                    // principal. The leading semicolon ends any prior statement, as WITH requires.
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged at debug level and nothing is rethrown, so callers
                // cannot tell failure from success. No transaction wraps the batches, so
                // statements that completed before an error stay applied.
                Helpers.AppLogger.Debug("[ArticulosSchemaHelper] " + ex.Message);
            }
        }

        /// <summary>
        /// Adds SAT code, inventory, lot, expiry, auxiliary-unit and tare columns to dbo.Articulos
        /// only when that table already exists; it is never created here. ListasPrecios,
        /// PreciosArticulo, Precios, AsignacionListaCaja and AsignacionListaCliente are created or
        /// given their missing columns. RecetasVenta and PreciosVolumen are only created when
        /// absent.
        /// </summary>
        public static void AsegurarEsquemaAvanzado()
        {
            try
            {
                // Used for a single batch and disposed on return.
                using var cn = SqlConnectionFactory.OpenNew("AsegurarEsquemaAvanzado", @"C:\ixrizo-inst\IxriZo\Articulos\ArticulosSchemaHelper.cs");

                // In the ELSE branches, key columns such as IdArticulo or IdListaPrecio are added
                // as nullable, so pre-existing rows hold NULL there, unlike a freshly created
                // table. Added NOT NULL columns carry defaults that fill existing rows
                // (FactorConversion and CantidadMinima 1, Activo 1, dates GETDATE()), and their
                // constraints use _2 names distinct from the CREATE path. Indexes such as
                // IX_Precios_Articulo_Lista are built only together with a new table, never added
                // to an existing one.
                using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Articulos', 'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos', 'ClaveProdServSAT') IS NULL
        ALTER TABLE dbo.Articulos ADD ClaveProdServSAT NVARCHAR(20) NULL;

    IF COL_LENGTH('dbo.Articulos', 'ClaveUnidadSAT') IS NULL
        ALTER TABLE dbo.Articulos ADD ClaveUnidadSAT NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Articulos', 'ManejaInventario') IS NULL
        ALTER TABLE dbo.Articulos ADD ManejaInventario BIT NOT NULL CONSTRAINT DF_Articulos_ManejaInventario DEFAULT (1);

    IF COL_LENGTH('dbo.Articulos', 'EsPesable') IS NULL
        ALTER TABLE dbo.Articulos ADD EsPesable BIT NOT NULL CONSTRAINT DF_Articulos_EsPesable DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'RequiereReceta') IS NULL
        ALTER TABLE dbo.Articulos ADD RequiereReceta BIT NOT NULL CONSTRAINT DF_Articulos_RequiereReceta DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'ManejeLote') IS NULL
        ALTER TABLE dbo.Articulos ADD ManejeLote BIT NOT NULL CONSTRAINT DF_Articulos_ManejeLote DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'ManejeCaducidad') IS NULL
        ALTER TABLE dbo.Articulos ADD ManejeCaducidad BIT NOT NULL CONSTRAINT DF_Articulos_ManejeCaducidad DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'ManejaUnidadAuxiliar') IS NULL
        ALTER TABLE dbo.Articulos ADD ManejaUnidadAuxiliar BIT NOT NULL CONSTRAINT DF_Articulos_ManejaUnidadAuxiliar DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'UnidadAuxiliar') IS NULL
        ALTER TABLE dbo.Articulos ADD UnidadAuxiliar NVARCHAR(50) NULL;

    IF COL_LENGTH('dbo.Articulos', 'FactorConversion') IS NULL
        ALTER TABLE dbo.Articulos ADD FactorConversion DECIMAL(18,6) NOT NULL CONSTRAINT DF_Articulos_FactorConversion DEFAULT (1);

    IF COL_LENGTH('dbo.Articulos', 'ManejaTara') IS NULL
        ALTER TABLE dbo.Articulos ADD ManejaTara BIT NOT NULL CONSTRAINT DF_Articulos_ManejaTara DEFAULT (0);

    IF COL_LENGTH('dbo.Articulos', 'TaraDefault') IS NULL
        ALTER TABLE dbo.Articulos ADD TaraDefault DECIMAL(18,6) NOT NULL CONSTRAINT DF_Articulos_TaraDefault DEFAULT (0);
END

IF OBJECT_ID('dbo.ListasPrecios', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ListasPrecios(
        IdListaPrecio INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(200) NOT NULL,
        Descripcion NVARCHAR(500) NULL,
        Activo BIT NOT NULL CONSTRAINT DF_ListasPrecios_Activo DEFAULT(1),
        FechaCreacion DATETIME NOT NULL CONSTRAINT DF_ListasPrecios_FechaCreacion DEFAULT(GETDATE())
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.ListasPrecios', 'IdListaPrecio') IS NULL
        ALTER TABLE dbo.ListasPrecios ADD IdListaPrecio INT IDENTITY(1,1);

    IF COL_LENGTH('dbo.ListasPrecios', 'Nombre') IS NULL
        ALTER TABLE dbo.ListasPrecios ADD Nombre NVARCHAR(200) NULL;

    IF COL_LENGTH('dbo.ListasPrecios', 'Activo') IS NULL
        ALTER TABLE dbo.ListasPrecios ADD Activo BIT NOT NULL CONSTRAINT DF_ListasPrecios_Activo_2 DEFAULT(1);
END

IF OBJECT_ID('dbo.PreciosArticulo', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PreciosArticulo(
        IdPrecioArticulo INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdListaPrecio INT NOT NULL,
        IdArticulo INT NOT NULL,
        Precio DECIMAL(18,2) NOT NULL,
        FechaActualizacion DATETIME NOT NULL CONSTRAINT DF_PreciosArticulo_FechaActualizacion DEFAULT(GETDATE())
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.PreciosArticulo', 'IdListaPrecio') IS NULL
        ALTER TABLE dbo.PreciosArticulo ADD IdListaPrecio INT NULL;

    IF COL_LENGTH('dbo.PreciosArticulo', 'IdArticulo') IS NULL
        ALTER TABLE dbo.PreciosArticulo ADD IdArticulo INT NULL;

    IF COL_LENGTH('dbo.PreciosArticulo', 'Precio') IS NULL
        ALTER TABLE dbo.PreciosArticulo ADD Precio DECIMAL(18,2) NOT NULL CONSTRAINT DF_PreciosArticulo_Precio DEFAULT(0);

    IF COL_LENGTH('dbo.PreciosArticulo', 'FechaActualizacion') IS NULL
        ALTER TABLE dbo.PreciosArticulo ADD FechaActualizacion DATETIME NOT NULL CONSTRAINT DF_PreciosArticulo_FechaActualizacion_2 DEFAULT(GETDATE());
END

IF OBJECT_ID('dbo.Precios', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Precios(
        Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ArticuloId INT NOT NULL,
        ListaPrecioId INT NOT NULL,
        CantidadMinima DECIMAL(18,4) NOT NULL CONSTRAINT DF_Precios_CantidadMinima DEFAULT(1),
        Precio DECIMAL(18,2) NOT NULL,
        FechaUltimaModificacion DATETIME NOT NULL CONSTRAINT DF_Precios_FechaUltimaModificacion DEFAULT(GETDATE()),
        Activo BIT NOT NULL CONSTRAINT DF_Precios_Activo DEFAULT(1)
    );

    CREATE INDEX IX_Precios_Articulo_Lista
    ON dbo.Precios(ArticuloId, ListaPrecioId, CantidadMinima);
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Precios', 'ArticuloId') IS NULL
        ALTER TABLE dbo.Precios ADD ArticuloId INT NULL;

    IF COL_LENGTH('dbo.Precios', 'ListaPrecioId') IS NULL
        ALTER TABLE dbo.Precios ADD ListaPrecioId INT NULL;

    IF COL_LENGTH('dbo.Precios', 'CantidadMinima') IS NULL
        ALTER TABLE dbo.Precios ADD CantidadMinima DECIMAL(18,4) NOT NULL CONSTRAINT DF_Precios_CantidadMinima_2 DEFAULT(1);

    IF COL_LENGTH('dbo.Precios', 'Precio') IS NULL
        ALTER TABLE dbo.Precios ADD Precio DECIMAL(18,2) NOT NULL CONSTRAINT DF_Precios_Precio DEFAULT(0);

    IF COL_LENGTH('dbo.Precios', 'FechaUltimaModificacion') IS NULL
        ALTER TABLE dbo.Precios ADD FechaUltimaModificacion DATETIME NOT NULL CONSTRAINT DF_Precios_FechaUltimaModificacion_2 DEFAULT(GETDATE());

    IF COL_LENGTH('dbo.Precios', 'Activo') IS NULL
        ALTER TABLE dbo.Precios ADD Activo BIT NOT NULL CONSTRAINT DF_Precios_Activo_2 DEFAULT(1);
END

IF OBJECT_ID('dbo.AsignacionListaCaja', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AsignacionListaCaja(
        IdAsignacionListaCaja INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCaja INT NOT NULL,
        IdListaPrecio INT NOT NULL,
        Activo BIT NOT NULL CONSTRAINT DF_AsignacionListaCaja_Activo DEFAULT(1),
        FechaAsignacion DATETIME NOT NULL CONSTRAINT DF_AsignacionListaCaja_FechaAsignacion DEFAULT(GETDATE())
    );

    CREATE INDEX IX_AsignacionListaCaja_CajaActiva
    ON dbo.AsignacionListaCaja(IdCaja, Activo);
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.AsignacionListaCaja', 'IdCaja') IS NULL
        ALTER TABLE dbo.AsignacionListaCaja ADD IdCaja INT NULL;

    IF COL_LENGTH('dbo.AsignacionListaCaja', 'IdListaPrecio') IS NULL
        ALTER TABLE dbo.AsignacionListaCaja ADD IdListaPrecio INT NULL;

    IF COL_LENGTH('dbo.AsignacionListaCaja', 'Activo') IS NULL
        ALTER TABLE dbo.AsignacionListaCaja ADD Activo BIT NOT NULL CONSTRAINT DF_AsignacionListaCaja_Activo_2 DEFAULT(1);

    IF COL_LENGTH('dbo.AsignacionListaCaja', 'FechaAsignacion') IS NULL
        ALTER TABLE dbo.AsignacionListaCaja ADD FechaAsignacion DATETIME NOT NULL CONSTRAINT DF_AsignacionListaCaja_FechaAsignacion_2 DEFAULT(GETDATE());
END

IF OBJECT_ID('dbo.AsignacionListaCliente', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AsignacionListaCliente(
        IdAsignacionListaCliente INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCliente INT NOT NULL,
        IdListaPrecio INT NOT NULL,
        Activo BIT NOT NULL CONSTRAINT DF_AsignacionListaCliente_Activo DEFAULT(1),
        FechaAsignacion DATETIME NOT NULL CONSTRAINT DF_AsignacionListaCliente_FechaAsignacion DEFAULT(GETDATE())
    );

    CREATE INDEX IX_AsignacionListaCliente_ClienteActiva
    ON dbo.AsignacionListaCliente(IdCliente, Activo);
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.AsignacionListaCliente', 'IdCliente') IS NULL
        ALTER TABLE dbo.AsignacionListaCliente ADD IdCliente INT NULL;

    IF COL_LENGTH('dbo.AsignacionListaCliente', 'IdListaPrecio') IS NULL
        ALTER TABLE dbo.AsignacionListaCliente ADD IdListaPrecio INT NULL;

    IF COL_LENGTH('dbo.AsignacionListaCliente', 'Activo') IS NULL
        ALTER TABLE dbo.AsignacionListaCliente ADD Activo BIT NOT NULL CONSTRAINT DF_AsignacionListaCliente_Activo_2 DEFAULT(1);

    IF COL_LENGTH('dbo.AsignacionListaCliente', 'FechaAsignacion') IS NULL
        ALTER TABLE dbo.AsignacionListaCliente ADD FechaAsignacion DATETIME NOT NULL CONSTRAINT DF_AsignacionListaCliente_FechaAsignacion_2 DEFAULT(GETDATE());
END

IF OBJECT_ID('dbo.RecetasVenta', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.RecetasVenta(
        IdRecetaVenta INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdVenta INT NOT NULL,
        Linea INT NOT NULL,
        IdArticulo INT NOT NULL,
        NumeroReceta NVARCHAR(100) NOT NULL,
        NombreMedico NVARCHAR(200) NOT NULL,
        CedulaProfesional NVARCHAR(100) NOT NULL,
        Institucion NVARCHAR(200) NULL,
        FechaCaptura DATETIME NOT NULL CONSTRAINT DF_RecetasVenta_FechaCaptura DEFAULT(GETDATE())
    );
END

IF OBJECT_ID('dbo.PreciosVolumen', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PreciosVolumen(
        IdPrecioVolumen INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdArticulo INT NOT NULL,
        CantidadMinima DECIMAL(18,4) NOT NULL,
        CantidadMaxima DECIMAL(18,4) NULL,
        Precio DECIMAL(18,2) NOT NULL,
        Activo BIT NOT NULL CONSTRAINT DF_PreciosVolumen_Activo DEFAULT(1),
        FechaActualizacion DATETIME NOT NULL CONSTRAINT DF_PreciosVolumen_FechaActualizacion DEFAULT(GETDATE())
    );

    CREATE INDEX IX_PreciosVolumen_ArticuloCantidad
    ON dbo.PreciosVolumen(IdArticulo, CantidadMinima DESC);
END", cn))
                {
                    // No CommandTimeout is set here, so this larger batch runs under the 30-second
                    // default, unlike the image batches.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Handled the same way as in the image method: any failure, including a timeout,
                // is logged and swallowed, and earlier statements of the batch stay applied.
                Helpers.AppLogger.Debug("[ArticulosSchemaHelper] " + ex.Message);
            }
        }
    }
}

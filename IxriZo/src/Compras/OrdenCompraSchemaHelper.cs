/*
 * Brings the purchase-order tables up to the shape the rest of the code expects, whatever schema
 * the database already has. One connection runs four SQL batches in a set order: create or widen
 * the order header, then do the same for its detail, then give a DEFAULT to every leftover NOT
 * NULL column of both tables. Each batch first checks the catalog (OBJECT_ID, COL_LENGTH,
 * sys.columns, sys.indexes), so running it again on an up-to-date database changes nothing. SQL
 * errors raised outside the T-SQL TRY/CATCH propagate to the caller.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    // Idempotente: crea OrdenesCompra / OrdenesCompraDetalle si faltan, y AGREGA columnas
    // si la tabla ya existe con un esquema de una versión previa (evita errores de
    // columna inválida del tipo "Nombre de columna 'FechaCreacion' no válido").
    internal static class OrdenCompraSchemaHelper
    {
        public static void AsegurarEsquema()
        {
            // This runs before any table work. The defaults pass later writes DEFAULT constraints
            // that call dbo.fn_HoraLocal(). If such an ALTER fails, it is swallowed and that
            // column keeps no default.
            HorarioSqlHelper.AsegurarFuncionSiFalta();

            // A single connection serves all four batches and is disposed when the method returns.
            using var cnn = SqlConnectionFactory.OpenNew();
            // The header must exist first, because the detail table's FK_OCD_Orden references
            // dbo.OrdenesCompra(IdOrdenCompra).
            AsegurarTablaOrdenesCompra(cnn);
            AsegurarTablaOrdenesCompraDetalle(cnn);
            // The defaults pass runs after the column additions, so it sees the final set of
            // columns. It also runs on freshly created tables, where Fecha, IdAlmacen, IdArticulo
            // and the detail's IdOrdenCompra are NOT NULL with no default.
            RelajarColumnasHeredadas(cnn, "OrdenesCompra");
            RelajarColumnasHeredadas(cnn, "OrdenesCompraDetalle");
        }

        // Columnas NOT NULL sin DEFAULT heredadas de versiones previas: un INSERT que no las
        // mande fallaría con "no permite valores NULL". Se les pone un DEFAULT por tipo.
        // Best-effort: si un ALTER falla se sigue con la siguiente columna.
        private static void RelajarColumnasHeredadas(SqlConnection cnn, string tabla)
        {
            // A cursor walks the NOT NULL columns that have no default and are neither identity
            // nor computed. It adds a constraint named DF_Legacy_<tabla>_<column>: (0) for numeric
            // and bit types, (dbo.fn_HoraLocal()) for date and time types, and ('') for anything
            // else. For example, on a new OrdenesCompra, Fecha gets DF_Legacy_OrdenesCompra_Fecha
            // DEFAULT (dbo.fn_HoraLocal()) and IdAlmacen gets DEFAULT (0). Each ALTER sits in an
            // empty TRY/CATCH, so one failure skips only that column. Once a column has a default
            // it no longer matches the filter, so a second run adds nothing.
            using var cmd = new SqlCommand($@"
IF OBJECT_ID('dbo.{tabla}','U') IS NOT NULL
BEGIN
    DECLARE @col SYSNAME, @tipo SYSNAME, @def NVARCHAR(20), @sql NVARCHAR(500);
    DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
        SELECT c.name, t.name
        FROM sys.columns c
        JOIN sys.types t ON t.user_type_id = c.user_type_id
        WHERE c.object_id = OBJECT_ID('dbo.{tabla}')
          AND c.is_nullable = 0
          AND c.default_object_id = 0
          AND c.is_identity = 0
          AND c.is_computed = 0;
    OPEN cur;
    FETCH NEXT FROM cur INTO @col, @tipo;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        SET @def = CASE
            WHEN @tipo IN ('int','bigint','smallint','tinyint','decimal','numeric','money','smallmoney','float','real','bit') THEN '(0)'
            WHEN @tipo IN ('date','datetime','datetime2','smalldatetime','datetimeoffset') THEN '(dbo.fn_HoraLocal())'
            ELSE '('''')'
        END;
        SET @sql = 'ALTER TABLE dbo.{tabla} ADD CONSTRAINT DF_Legacy_{tabla}_' + @col + ' DEFAULT ' + @def + ' FOR [' + @col + ']';
        BEGIN TRY EXEC sp_executesql @sql; END TRY BEGIN CATCH END CATCH;
        FETCH NEXT FROM cur INTO @col, @tipo;
    END
    CLOSE cur; DEALLOCATE cur;
END", cnn);
            // If the table does not exist, the whole batch is a no-op.
            cmd.ExecuteNonQuery();
        }

        private static void AsegurarTablaOrdenesCompra(SqlConnection cnn)
        {
            // A fresh table is created with IdProveedor NOT NULL, but the next statement in the
            // same batch turns it into NULL. Either way, IdProveedor ends up nullable after every
            // run. NOT NULL columns added to an existing table carry named DF_OC_ defaults so that
            // existing rows get a value. Fecha there defaults to server GETDATE(), not
            // fn_HoraLocal. The unique index on Folio is filtered to Folio <> '', so any number of
            // blank folios is allowed. It is created only when no non-blank folio repeats. For
            // example, two rows with the same non-blank Folio mean no index; the check is simply
            // repeated on the next run.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.OrdenesCompra', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.OrdenesCompra (
        IdOrdenCompra     INT            IDENTITY(1,1) NOT NULL,
        Folio             NVARCHAR(20)   NOT NULL DEFAULT '',
        Fecha             DATE           NOT NULL,
        IdProveedor       INT            NOT NULL,
        IdAlmacen         INT            NOT NULL,
        IdUsuario         INT            NOT NULL DEFAULT 1,
        Estatus           NVARCHAR(20)   NOT NULL DEFAULT 'Borrador',
        Observaciones     NVARCHAR(500)  NULL,
        Subtotal          DECIMAL(18,2)  NOT NULL DEFAULT 0,
        Total             DECIMAL(18,2)  NOT NULL DEFAULT 0,
        FechaEnvio        DATETIME       NULL,
        FechaRecepcion    DATETIME       NULL,
        FechaCreacion     DATETIME       NOT NULL DEFAULT GETDATE(),
        FechaModificacion DATETIME       NULL,
        CONSTRAINT PK_OrdenesCompra PRIMARY KEY CLUSTERED (IdOrdenCompra ASC)
    );
END;

-- OC sin proveedor (configurable): permitir IdProveedor NULL en BDs ya creadas.
IF OBJECT_ID('dbo.OrdenesCompra','U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.columns
               WHERE object_id = OBJECT_ID('dbo.OrdenesCompra')
                 AND name = 'IdProveedor' AND is_nullable = 0)
    ALTER TABLE dbo.OrdenesCompra ALTER COLUMN IdProveedor INT NULL;

-- Tablas creadas por una versión PREVIA (esquema distinto): agregar columnas faltantes
-- para que el alta/edición de órdenes funcione (p.ej. IdAlmacen, Estatus, FechaCreacion).
IF OBJECT_ID('dbo.OrdenesCompra','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.OrdenesCompra','Folio') IS NULL             ALTER TABLE dbo.OrdenesCompra ADD Folio NVARCHAR(20) NOT NULL CONSTRAINT DF_OC_Folio DEFAULT('');
    IF COL_LENGTH('dbo.OrdenesCompra','Fecha') IS NULL             ALTER TABLE dbo.OrdenesCompra ADD Fecha DATE NOT NULL CONSTRAINT DF_OC_Fecha DEFAULT(GETDATE());
    IF COL_LENGTH('dbo.OrdenesCompra','IdProveedor') IS NULL       ALTER TABLE dbo.OrdenesCompra ADD IdProveedor INT NULL;
    IF COL_LENGTH('dbo.OrdenesCompra','IdAlmacen') IS NULL         ALTER TABLE dbo.OrdenesCompra ADD IdAlmacen INT NOT NULL CONSTRAINT DF_OC_IdAlmacen DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompra','IdUsuario') IS NULL         ALTER TABLE dbo.OrdenesCompra ADD IdUsuario INT NOT NULL CONSTRAINT DF_OC_IdUsuario DEFAULT(1);
    IF COL_LENGTH('dbo.OrdenesCompra','Estatus') IS NULL           ALTER TABLE dbo.OrdenesCompra ADD Estatus NVARCHAR(20) NOT NULL CONSTRAINT DF_OC_Estatus DEFAULT('Borrador');
    IF COL_LENGTH('dbo.OrdenesCompra','Observaciones') IS NULL     ALTER TABLE dbo.OrdenesCompra ADD Observaciones NVARCHAR(500) NULL;
    IF COL_LENGTH('dbo.OrdenesCompra','Subtotal') IS NULL          ALTER TABLE dbo.OrdenesCompra ADD Subtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_OC_Subtotal DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompra','Total') IS NULL             ALTER TABLE dbo.OrdenesCompra ADD Total DECIMAL(18,2) NOT NULL CONSTRAINT DF_OC_Total DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompra','FechaEnvio') IS NULL        ALTER TABLE dbo.OrdenesCompra ADD FechaEnvio DATETIME NULL;
    IF COL_LENGTH('dbo.OrdenesCompra','FechaRecepcion') IS NULL    ALTER TABLE dbo.OrdenesCompra ADD FechaRecepcion DATETIME NULL;
    IF COL_LENGTH('dbo.OrdenesCompra','FechaCreacion') IS NULL     ALTER TABLE dbo.OrdenesCompra ADD FechaCreacion DATETIME NOT NULL CONSTRAINT DF_OC_FechaCreacion DEFAULT(GETDATE());
    IF COL_LENGTH('dbo.OrdenesCompra','FechaModificacion') IS NULL ALTER TABLE dbo.OrdenesCompra ADD FechaModificacion DATETIME NULL;
END;

-- Ultima linea de defensa contra folios de OC duplicados por concurrencia (multi-caja/tienda):
-- indice UNICO filtrado sobre Folio (filtrado para tolerar filas heredadas con Folio='').
IF OBJECT_ID('dbo.OrdenesCompra','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_OrdenesCompra_Folio'
                     AND object_id = OBJECT_ID('dbo.OrdenesCompra'))
BEGIN
    -- Solo crear si NO hay duplicados previos (si los hubiera, no romper el arranque).
    EXEC(N'IF NOT EXISTS (SELECT Folio FROM dbo.OrdenesCompra WHERE Folio <> '''' GROUP BY Folio HAVING COUNT(*) > 1)
        CREATE UNIQUE INDEX UX_OrdenesCompra_Folio ON dbo.OrdenesCompra(Folio) WHERE Folio <> '''';');
END", cnn);
            // The header batch runs as one command, so an error in an unguarded ALTER stops the
            // rest of the batch and reaches the caller.
            cmd.ExecuteNonQuery();
        }

        private static void AsegurarTablaOrdenesCompraDetalle(SqlConnection cnn)
        {
            // For an existing detail table this only adds missing columns: Linea defaults to 1,
            // quantities and prices to 0, Nombre to ''. It never adds FK_OCD_Orden or touches
            // IdArticulo or IdOrdenCompra, which exist only when the table is created here.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.OrdenesCompraDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.OrdenesCompraDetalle (
        IdOrdenCompraDetalle INT           IDENTITY(1,1) NOT NULL,
        IdOrdenCompra        INT           NOT NULL,
        Linea                INT           NOT NULL DEFAULT 1,
        IdArticulo           INT           NOT NULL,
        Clave                NVARCHAR(50)  NULL,
        Nombre               NVARCHAR(200) NOT NULL DEFAULT '',
        CantidadSolicitada   DECIMAL(18,4) NOT NULL DEFAULT 0,
        CantidadRecibida     DECIMAL(18,4) NOT NULL DEFAULT 0,
        PrecioUnitario       DECIMAL(18,2) NOT NULL DEFAULT 0,
        Subtotal             DECIMAL(18,2) NOT NULL DEFAULT 0,
        CONSTRAINT PK_OrdenesCompraDetalle PRIMARY KEY CLUSTERED (IdOrdenCompraDetalle ASC),
        CONSTRAINT FK_OCD_Orden FOREIGN KEY (IdOrdenCompra)
            REFERENCES dbo.OrdenesCompra (IdOrdenCompra)
    );
END;

-- Columnas faltantes en tablas de detalle de versión previa.
IF OBJECT_ID('dbo.OrdenesCompraDetalle','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','Linea') IS NULL              ALTER TABLE dbo.OrdenesCompraDetalle ADD Linea INT NOT NULL CONSTRAINT DF_OCD_Linea DEFAULT(1);
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','Clave') IS NULL             ALTER TABLE dbo.OrdenesCompraDetalle ADD Clave NVARCHAR(50) NULL;
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','Nombre') IS NULL            ALTER TABLE dbo.OrdenesCompraDetalle ADD Nombre NVARCHAR(200) NOT NULL CONSTRAINT DF_OCD_Nombre DEFAULT('');
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','CantidadSolicitada') IS NULL ALTER TABLE dbo.OrdenesCompraDetalle ADD CantidadSolicitada DECIMAL(18,4) NOT NULL CONSTRAINT DF_OCD_CantSol DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','CantidadRecibida') IS NULL   ALTER TABLE dbo.OrdenesCompraDetalle ADD CantidadRecibida DECIMAL(18,4) NOT NULL CONSTRAINT DF_OCD_CantRec DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','PrecioUnitario') IS NULL     ALTER TABLE dbo.OrdenesCompraDetalle ADD PrecioUnitario DECIMAL(18,2) NOT NULL CONSTRAINT DF_OCD_Precio DEFAULT(0);
    IF COL_LENGTH('dbo.OrdenesCompraDetalle','Subtotal') IS NULL           ALTER TABLE dbo.OrdenesCompraDetalle ADD Subtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_OCD_Subtotal DEFAULT(0);
END;", cnn);
            cmd.ExecuteNonQuery();
        }
    }
}

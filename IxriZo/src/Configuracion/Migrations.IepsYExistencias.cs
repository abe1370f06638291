using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // v1.76 — Fila REC "recarga de tiempo aire" en Articulos (artículo sin inventario).
    internal static void V176_ArticuloRecarga(SqlConnection c, SqlTransaction tx)
    {
        // The REC row is inserted with price and cost 0 and ManejaInventario 0, and only when
        // Clave REC is absent, so reruns add nothing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Articulos WHERE Clave = N'REC')
BEGIN
    INSERT INTO dbo.Articulos (Clave, Nombre, PrecioVenta, Costo, ManejaInventario, Activo)
    VALUES (N'REC', N'Recarga de tiempo aire', 0, 0, 0, 1);
END");
    }

    // v1.77 — Password de correo a NVARCHAR(1024).
    internal static void V177_AmpliarPasswordCorreo(SqlConnection c, SqlTransaction tx)
    {
        // COL_LENGTH returns bytes, and NVARCHAR uses 2 bytes per character, so 2048 means 1024
        // characters. The ALTER runs only when the column is shorter. It keeps NOT NULL, so any
        // existing NULL password would make it fail.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfigCorreo', 'Password') IS NOT NULL
   AND COL_LENGTH('dbo.ConfigCorreo', 'Password') < 2048   -- 1024 chars * 2 bytes
    ALTER TABLE dbo.ConfigCorreo ALTER COLUMN Password NVARCHAR(1024) NOT NULL;");
    }

    // v1.82 — Columnas de costo en Existencias: CostoUltimo, CostoPromedio,
    // FechaUltimoCosto y NumCostos (cuántos costos forman el promedio).
    internal static void V182_ExistenciasNumCostos(SqlConnection c, SqlTransaction tx)
    {
        // Columns are added through EXEC strings because this batch is compiled as a whole, and a
        // direct UPDATE naming NumCostos would fail to compile where the column does not yet
        // exist. Rows that already have an average but a count of 0 are set to 1, so the next cost
        // is averaged with the old one instead of replacing it. For example, an average of 20 with
        // NumCostos 1 and a new cost of 30 gives 25.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Existencias','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Existencias','CostoUltimo')      IS NULL
        EXEC('ALTER TABLE dbo.Existencias ADD CostoUltimo DECIMAL(18,4) NOT NULL CONSTRAINT DF_Exist_CostoUltimo DEFAULT(0)');
    IF COL_LENGTH('dbo.Existencias','CostoPromedio')    IS NULL
        EXEC('ALTER TABLE dbo.Existencias ADD CostoPromedio DECIMAL(18,4) NOT NULL CONSTRAINT DF_Exist_CostoPromedio DEFAULT(0)');
    IF COL_LENGTH('dbo.Existencias','FechaUltimoCosto') IS NULL
        EXEC('ALTER TABLE dbo.Existencias ADD FechaUltimoCosto DATETIME NULL');
    IF COL_LENGTH('dbo.Existencias','NumCostos')        IS NULL
        EXEC('ALTER TABLE dbo.Existencias ADD NumCostos INT NOT NULL CONSTRAINT DF_Exist_NumCostos DEFAULT(0)');

    -- El promedio existente cuenta como 1 dato para que el promedio simple continúe.
    EXEC('UPDATE dbo.Existencias SET NumCostos = 1 WHERE ISNULL(NumCostos,0) = 0 AND ISNULL(CostoPromedio,0) > 0');
END");
    }

    // v1.83 — Serie alfabética de sucursal para la clave del cliente
    // (p.ej. A1002). IdTienda 1..26 recibe la letra A..Z.
    // Idempotente: solo rellena las que aún no traen serie.
    internal static void V183_TiendasSerie(SqlConnection c, SqlTransaction tx)
    {
        // CHAR(64 + IdTienda) maps 1 to A and 26 to Z. Stores outside 1..26 keep a null or blank
        // Serie and must be filled by other means. Blank or whitespace-only series are treated as
        // missing, and any Serie already set is left as it is.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Tiendas', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Tiendas','Serie') IS NULL
        EXEC('ALTER TABLE dbo.Tiendas ADD Serie NVARCHAR(10) NULL');

    EXEC('UPDATE dbo.Tiendas SET Serie = CHAR(64 + IdTienda) WHERE (Serie IS NULL OR LTRIM(RTRIM(Serie)) = '''') AND IdTienda BETWEEN 1 AND 26');
END");
    }

    // v1.84 — Serie de los complementos de pago; los existentes quedan con 'P'.
    internal static void V184_PagosCfdiSerie(SqlConnection c, SqlTransaction tx)
    {
        // Payment complements with no series, or only whitespace, receive 'P'; series that are
        // already set are not changed.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDI', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosCFDI','Serie') IS NULL
        EXEC('ALTER TABLE dbo.PagosCFDI ADD Serie NVARCHAR(10) NULL');

    EXEC('UPDATE dbo.PagosCFDI SET Serie = ''P'' WHERE Serie IS NULL OR LTRIM(RTRIM(Serie)) = ''''');
END");
    }

    // v1.85 — Vistas de precio neto.
    internal static void V185_VistasPrecioNeto(SqlConnection c, SqlTransaction tx)
    {
        // This step works through the shared helper and makes no use of the given connection and
        // transaction.
        IxriZo.Consultas.VistasPrecioNetoHelper.AplicarATodas();
    }

    // v1.86 — Perfil fiscal IEPS (tipo de factor y cuota) y catálogos c_TipoFactor / c_ObjetoImp.
    internal static void V186_PerfilFiscalIeps(SqlConnection c, SqlTransaction tx)
    {
        // Articles and tax schemes that already have an IEPS rate above 0 and no factor type get
        // 'Tasa', so existing taxed items keep a valid factor. The catalog tables are created and
        // seeded only when they are absent, so rows added later are never re-inserted.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos','IepsTipoFactor') IS NULL
        EXEC('ALTER TABLE dbo.Articulos ADD IepsTipoFactor NVARCHAR(10) NULL');
    IF COL_LENGTH('dbo.Articulos','IepsCuota') IS NULL
        EXEC('ALTER TABLE dbo.Articulos ADD IepsCuota DECIMAL(18,6) NULL');
    EXEC('UPDATE dbo.Articulos SET IepsTipoFactor = ''Tasa''
          WHERE (IepsTipoFactor IS NULL OR LTRIM(RTRIM(IepsTipoFactor)) = '''')
            AND ISNULL(TasaIEPS,0) > 0');
END;

IF OBJECT_ID('dbo.EsquemasImpuesto','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.EsquemasImpuesto','IepsTipoFactor') IS NULL
        EXEC('ALTER TABLE dbo.EsquemasImpuesto ADD IepsTipoFactor NVARCHAR(10) NULL');
    IF COL_LENGTH('dbo.EsquemasImpuesto','IepsCuota') IS NULL
        EXEC('ALTER TABLE dbo.EsquemasImpuesto ADD IepsCuota DECIMAL(18,6) NULL');
    EXEC('UPDATE dbo.EsquemasImpuesto SET IepsTipoFactor = ''Tasa''
          WHERE (IepsTipoFactor IS NULL OR LTRIM(RTRIM(IepsTipoFactor)) = '''')
            AND ISNULL(TasaIEPS,0) > 0');
END;

IF OBJECT_ID('dbo.c_TipoFactor','U') IS NULL
BEGIN
    CREATE TABLE dbo.c_TipoFactor (Clave NVARCHAR(10) NOT NULL CONSTRAINT PK_c_TipoFactor PRIMARY KEY);
    INSERT INTO dbo.c_TipoFactor (Clave) VALUES ('Tasa'),('Cuota'),('Exento');
END;

IF OBJECT_ID('dbo.c_ObjetoImp','U') IS NULL
BEGIN
    CREATE TABLE dbo.c_ObjetoImp (Clave NVARCHAR(2) NOT NULL CONSTRAINT PK_c_ObjetoImp PRIMARY KEY, Descripcion NVARCHAR(200) NULL);
    INSERT INTO dbo.c_ObjetoImp (Clave, Descripcion) VALUES
        ('01','No objeto de impuesto'),
        ('02','Sí objeto de impuesto'),
        ('03','Sí objeto del impuesto y no obligado al desglose'),
        ('04','Sí objeto del impuesto y no causa impuesto');
END;");
    }

    // v1.87 — IEPS en Ventas, Cotizaciones y Pedidos.
    internal static void V187_DocumentosIeps(SqlConnection c, SqlTransaction tx)
    {
        // A NOT NULL column added with a DEFAULT fills existing rows with 0, so the ALTER succeeds
        // on tables that already hold data.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL AND COL_LENGTH('dbo.Ventas','IEPS') IS NULL
    ALTER TABLE dbo.Ventas ADD IEPS DECIMAL(18,2) NOT NULL CONSTRAINT DF_Ventas_IEPS DEFAULT(0);

IF OBJECT_ID('dbo.Cotizaciones','U') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones','IEPS') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD IEPS DECIMAL(18,2) NOT NULL CONSTRAINT DF_Cotizaciones_IEPS DEFAULT(0);

IF OBJECT_ID('dbo.Pedidos','U') IS NOT NULL AND COL_LENGTH('dbo.Pedidos','IEPS') IS NULL
    ALTER TABLE dbo.Pedidos ADD IEPS DECIMAL(18,2) NOT NULL CONSTRAINT DF_Pedidos_IEPS DEFAULT(0);");
    }

    // v1.88 — IEPS en DetalleVentas y DetalleComandas.
    internal static void V188_DetalleIeps(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','IEPS') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD IEPS DECIMAL(18,2) NOT NULL CONSTRAINT DF_DetalleVentas_IEPS DEFAULT(0);

IF OBJECT_ID('dbo.DetalleComandas','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','IEPS') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IEPS DECIMAL(18,2) NOT NULL CONSTRAINT DF_DetalleComandas_IEPS DEFAULT(0);");
    }

    // v1.89 — Existencia auxiliar en Existencias y en movimientos_inventario.
    internal static void V189_ExistenciasDual(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Existencias','U') IS NOT NULL AND COL_LENGTH('dbo.Existencias','ExistenciaAuxiliar') IS NULL
    ALTER TABLE dbo.Existencias ADD ExistenciaAuxiliar DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_Existencias_ExistenciaAuxiliar DEFAULT(0);

IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','cantidad_auxiliar') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD cantidad_auxiliar DECIMAL(18,4) NULL;

IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','existencia_aux_anterior') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD existencia_aux_anterior DECIMAL(18,4) NULL;

IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','existencia_aux_nueva') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD existencia_aux_nueva DECIMAL(18,4) NULL;");
    }

    // v1.90 — Procedimientos de movimiento de inventario con cantidad auxiliar.
    internal static void V190_SpMovimientoAuxiliar(SqlConnection c, SqlTransaction tx)
    {
        // The procedure is dropped first because CREATE PROCEDURE must be the only statement in
        // its batch and fails if the procedure already exists. Keeping the drop and the create as
        // two separate Exec calls preserves that rule.
        Exec(c, tx, "IF OBJECT_ID(N'dbo.spInventarioRegistrarMovimiento','P') IS NOT NULL DROP PROCEDURE dbo.spInventarioRegistrarMovimiento;");
        Exec(c, tx, @"
CREATE PROCEDURE dbo.spInventarioRegistrarMovimiento
    @tipo_movimiento CHAR(1),
    @id_articulo INT,
    @id_almacen INT,
    @cantidad DECIMAL(18,4),
    @id_almacen_destino INT = NULL,
    @id_documento INT = NULL,
    @origen_documento NVARCHAR(30) = NULL,
    @usuario_id INT = NULL,
    @observaciones NVARCHAR(500) = NULL,
    @cantidad_auxiliar DECIMAL(18,4) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @cantidad <= 0 THROW 51000, 'La cantidad debe ser mayor que cero.', 1;

    DECLARE @es_entrada BIT = CASE WHEN @tipo_movimiento IN ('C','D','P','E','I') THEN 1 ELSE 0 END;
    DECLARE @es_salida  BIT = CASE WHEN @tipo_movimiento IN ('T','F','S','M','W','X') THEN 1 ELSE 0 END;
    IF @es_entrada = 0 AND @es_salida = 0 THROW 51001, 'Tipo de movimiento no válido.', 1;

    DECLARE @delta DECIMAL(18,4) = CASE WHEN @es_entrada = 1 THEN @cantidad ELSE -@cantidad END;
    DECLARE @delta_aux DECIMAL(18,4) = CASE WHEN @cantidad_auxiliar IS NULL THEN NULL
                                            WHEN @es_entrada = 1 THEN @cantidad_auxiliar ELSE -@cantidad_auxiliar END;

    DECLARE @tran_local BIT = 0;
    IF @@TRANCOUNT = 0
    BEGIN
        BEGIN TRANSACTION;
        SET @tran_local = 1;
    END
    BEGIN TRY
    DECLARE @ex_ant DECIMAL(18,4) = 0, @aux_ant DECIMAL(18,4) = 0;
    SELECT @ex_ant = ISNULL(Existencia,0), @aux_ant = ISNULL(ExistenciaAuxiliar,0)
    FROM dbo.Existencias WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
    WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen;
    SET @ex_ant = ISNULL(@ex_ant,0); SET @aux_ant = ISNULL(@aux_ant,0);
    DECLARE @ex_nueva DECIMAL(18,4) = @ex_ant + @delta;
    DECLARE @aux_nueva DECIMAL(18,4) = CASE WHEN @delta_aux IS NULL THEN NULL ELSE @aux_ant + @delta_aux END;

    IF @ex_nueva < 0 THROW 51002, 'Existencia insuficiente para salida de inventario.', 1;

    IF EXISTS (SELECT 1 FROM dbo.Existencias WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen)
        UPDATE dbo.Existencias
        SET Existencia = Existencia + @delta,
            ExistenciaAuxiliar = ISNULL(ExistenciaAuxiliar,0) + ISNULL(@delta_aux,0),
            FechaUltimoMovimiento = GETDATE()
        WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen;
    ELSE
        INSERT INTO dbo.Existencias (IdArticulo,IdAlmacen,Existencia,ExistenciaAuxiliar,ExistenciaMinima,ExistenciaMaxima,FechaUltimoMovimiento)
        VALUES (@id_articulo,@id_almacen,@ex_nueva,ISNULL(@aux_nueva,0),0,0,GETDATE());

    INSERT INTO dbo.movimientos_inventario(fecha,tipo_movimiento,id_articulo,id_almacen,id_almacen_destino,cantidad,existencia_anterior,existencia_nueva,id_documento,origen_documento,usuario_id,observaciones,cantidad_auxiliar,existencia_aux_anterior,existencia_aux_nueva)
    VALUES(GETDATE(),@tipo_movimiento,@id_articulo,@id_almacen,@id_almacen_destino,@cantidad,@ex_ant,@ex_nueva,@id_documento,@origen_documento,@usuario_id,@observaciones,@cantidad_auxiliar,@aux_ant,@aux_nueva);

    IF @tipo_movimiento = 'X' AND @id_almacen_destino IS NOT NULL
    BEGIN
        DECLARE @exd_ant DECIMAL(18,4) = 0, @auxd_ant DECIMAL(18,4) = 0;
        SELECT @exd_ant = ISNULL(Existencia,0), @auxd_ant = ISNULL(ExistenciaAuxiliar,0)
        FROM dbo.Existencias WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
        WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen_destino;
        SET @exd_ant = ISNULL(@exd_ant,0); SET @auxd_ant = ISNULL(@auxd_ant,0);
        DECLARE @exd_nueva DECIMAL(18,4) = @exd_ant + @cantidad;
        DECLARE @auxd_nueva DECIMAL(18,4) = CASE WHEN @cantidad_auxiliar IS NULL THEN NULL ELSE @auxd_ant + @cantidad_auxiliar END;

        IF EXISTS (SELECT 1 FROM dbo.Existencias WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen_destino)
            UPDATE dbo.Existencias
            SET Existencia = Existencia + @cantidad,
                ExistenciaAuxiliar = ISNULL(ExistenciaAuxiliar,0) + ISNULL(@cantidad_auxiliar,0),
                FechaUltimoMovimiento = GETDATE()
            WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen_destino;
        ELSE
            INSERT INTO dbo.Existencias (IdArticulo,IdAlmacen,Existencia,ExistenciaAuxiliar,ExistenciaMinima,ExistenciaMaxima,FechaUltimoMovimiento)
            VALUES (@id_articulo,@id_almacen_destino,@exd_nueva,ISNULL(@auxd_nueva,0),0,0,GETDATE());

        INSERT INTO dbo.movimientos_inventario(fecha,tipo_movimiento,id_articulo,id_almacen,id_almacen_destino,cantidad,existencia_anterior,existencia_nueva,id_documento,origen_documento,usuario_id,observaciones,cantidad_auxiliar,existencia_aux_anterior,existencia_aux_nueva)
        VALUES(GETDATE(),@tipo_movimiento,@id_articulo,@id_almacen_destino,@id_almacen,@cantidad,@exd_ant,@exd_nueva,@id_documento,@origen_documento,@usuario_id,@observaciones,@cantidad_auxiliar,@auxd_ant,@auxd_nueva);
    END

    IF @tran_local = 1
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @tran_local = 1 AND @@TRANCOUNT > 0
            ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        Exec(c, tx, "IF OBJECT_ID(N'dbo.spRegistrarMovimientoInventario','P') IS NOT NULL DROP PROCEDURE dbo.spRegistrarMovimientoInventario;");
        // This maps the text movement names to the one-letter codes of
        // spInventarioRegistrarMovimiento and passes the text as origen_documento. It must be
        // created after that procedure, so the drop and create order here matters. Only seven
        // names are accepted; any other text, including different casing under a case-sensitive
        // collation, throws 51003. Only 'Transferencia' maps to X, so it is the only name that
        // also credits the destination warehouse.
        Exec(c, tx, @"
CREATE PROCEDURE dbo.spRegistrarMovimientoInventario
    @TipoMovimiento NVARCHAR(30),
    @IdArticulo INT,
    @IdAlmacen INT,
    @IdAlmacenDestino INT = NULL,
    @Cantidad DECIMAL(18,4),
    @IdUsuario INT,
    @Observaciones NVARCHAR(500) = NULL,
    @CantidadAuxiliar DECIMAL(18,4) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @tipo CHAR(1) = CASE
        WHEN @TipoMovimiento = 'Compra' THEN 'C'
        WHEN @TipoMovimiento = 'Devolucion' THEN 'D'
        WHEN @TipoMovimiento = 'Ajuste Entrada' THEN 'E'
        WHEN @TipoMovimiento = 'Ajuste Salida' THEN 'S'
        WHEN @TipoMovimiento = 'Merma' THEN 'M'
        WHEN @TipoMovimiento = 'Desperdicio' THEN 'W'
        WHEN @TipoMovimiento = 'Transferencia' THEN 'X'
        ELSE NULL END;
    IF @tipo IS NULL THROW 51003, 'Tipo de movimiento no reconocido.', 1;

    EXEC dbo.spInventarioRegistrarMovimiento
        @tipo_movimiento = @tipo,
        @id_articulo = @IdArticulo,
        @id_almacen = @IdAlmacen,
        @cantidad = @Cantidad,
        @id_almacen_destino = @IdAlmacenDestino,
        @id_documento = NULL,
        @origen_documento = @TipoMovimiento,
        @usuario_id = @IdUsuario,
        @observaciones = @Observaciones,
        @cantidad_auxiliar = @CantidadAuxiliar;
END");
    }

    // v1.91 — Elimina el procedimiento spActualizarInventarioVenta.
    internal static void V191_DepuracionSpHuerfano(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, "IF OBJECT_ID(N'dbo.spActualizarInventarioVenta','P') IS NOT NULL DROP PROCEDURE dbo.spActualizarInventarioVenta;");
    }

    // v1.93 — Columna Tipo en Articulos.
    internal static void V193_ArticulosTipo(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','Tipo') IS NULL
    ALTER TABLE dbo.Articulos ADD Tipo NVARCHAR(30) NULL;");
    }

    // v1.94 — Alcance por tienda/almacén de ofertas y promociones AxB.
    internal static void V194_OfertasPromosAlcance(SqlConnection c, SqlTransaction tx)
    {
        // IdTienda and IdAlmacen are nullable, so each scope row can name a store, a warehouse,
        // both, or neither. Existing tables are left unchanged.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OfertasAlcance', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OfertasAlcance (
        IdOfertaAlcance INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_OfertasAlcance PRIMARY KEY,
        IdOferta  INT NOT NULL,
        IdTienda  INT NULL,
        IdAlmacen INT NULL
    );
    CREATE INDEX IX_OfertasAlcance_Oferta ON dbo.OfertasAlcance(IdOferta);
END;

IF OBJECT_ID(N'dbo.PromocionesAxBAlcance', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PromocionesAxBAlcance (
        IdPromocionAlcance INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PromocionesAxBAlcance PRIMARY KEY,
        IdPromocion INT NOT NULL,
        IdTienda    INT NULL,
        IdAlmacen   INT NULL
    );
    CREATE INDEX IX_PromocionesAxBAlcance_Promo ON dbo.PromocionesAxBAlcance(IdPromocion);
END;");
    }

    // v1.92 — En Facturas, los UNIQUE de una sola columna nullable sin filtro se
    // sustituyen por índices únicos filtrados (WHERE col IS NOT NULL).
    internal static void V192_FacturasUniqueNullableFiltrado(SqlConnection c, SqlTransaction tx)
    {
        // Each single-column, nullable, unfiltered UNIQUE index or constraint on Facturas is
        // dropped and recreated as a unique index filtered to non-null values. Without the filter,
        // SQL Server admits only one NULL per unique column, so a second invoice with that column
        // empty would fail. A UNIQUE constraint must be removed with DROP CONSTRAINT, and a plain
        // index with DROP INDEX, which is why @esConstraint picks the statement. The new name is
        // checked before creation, so a rerun after a partial run does not fail on a duplicate
        // name. Once converted, the filtered indexes no longer match has_filter = 0, so later runs
        // find nothing to change.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
BEGIN
    DECLARE @objid INT = OBJECT_ID(N'dbo.Facturas','U');
    DECLARE @nombre SYSNAME, @col SYSNAME, @esConstraint BIT, @idxName SYSNAME, @sql NVARCHAR(MAX);

    DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
        SELECT i.name, c.name,
               CASE WHEN kc.name IS NOT NULL THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END
        FROM sys.indexes i
        JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
        JOIN sys.columns c        ON c.object_id  = ic.object_id AND c.column_id = ic.column_id
        LEFT JOIN sys.key_constraints kc
               ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
        WHERE i.object_id      = @objid
          AND i.is_unique      = 1
          AND i.is_primary_key = 0
          AND i.has_filter     = 0          -- sólo los UNIQUE SIN filtro (los problemáticos)
          AND c.is_nullable    = 1          -- sólo columnas que pueden ser NULL
          AND (SELECT COUNT(*) FROM sys.index_columns ic2
               WHERE ic2.object_id = i.object_id AND ic2.index_id = i.index_id) = 1;  -- una sola columna

    OPEN cur;
    FETCH NEXT FROM cur INTO @nombre, @col, @esConstraint;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        IF @esConstraint = 1
            SET @sql = N'ALTER TABLE dbo.Facturas DROP CONSTRAINT ' + QUOTENAME(@nombre) + N';';
        ELSE
            SET @sql = N'DROP INDEX ' + QUOTENAME(@nombre) + N' ON dbo.Facturas;';
        EXEC sp_executesql @sql;

        SET @idxName = N'UX_Facturas_' + @col + N'_NotNull';
        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = @objid AND name = @idxName)
        BEGIN
            SET @sql = N'CREATE UNIQUE INDEX ' + QUOTENAME(@idxName) +
                       N' ON dbo.Facturas(' + QUOTENAME(@col) + N')' +
                       N' WHERE ' + QUOTENAME(@col) + N' IS NOT NULL;';
            EXEC sp_executesql @sql;
        END

        FETCH NEXT FROM cur INTO @nombre, @col, @esConstraint;
    END
    CLOSE cur;
    DEALLOCATE cur;
END");
    }

    // v1.81 — Puntos de clientes: saldo en Clientes, libro de movimientos y forma de pago 'Puntos'.
    internal static void V181_PuntosClientes(SqlConnection c, SqlTransaction tx)
    {
        // The Puntos payment method is inserted only with the flag columns that exist in
        // FormasPago, each set to 0 except Activo. This lets the insert work on tables that lack
        // some of those columns. Because of the NOT EXISTS check on the name, a rerun adds no
        // duplicate row.
        Exec(c, tx, @"
-- 1. Saldo de puntos corriente en Clientes.
IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Clientes','PuntosAcumulados') IS NULL
    ALTER TABLE dbo.Clientes ADD PuntosAcumulados DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Clientes_PuntosAcumulados DEFAULT(0);

-- 2. Libro de movimientos de puntos.
IF OBJECT_ID(N'dbo.PuntosClientes', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PuntosClientes (
        IdPuntoCliente  INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_PuntosClientes PRIMARY KEY,
        IdCliente       INT           NOT NULL,
        Fecha           DATETIME      NOT NULL CONSTRAINT DF_PuntosCli_Fecha DEFAULT(GETDATE()),
        Concepto        NVARCHAR(20)  NOT NULL,   -- Acumulacion / Canje / Reversa / Ajuste / Expiracion
        Puntos          DECIMAL(18,2) NOT NULL,   -- (+) gana, (-) usa
        PuntosAnterior  DECIMAL(18,2) NOT NULL CONSTRAINT DF_PuntosCli_Ant DEFAULT(0),
        PuntosNuevo     DECIMAL(18,2) NOT NULL CONSTRAINT DF_PuntosCli_Nue DEFAULT(0),
        IdVenta         INT           NULL,
        Referencia      NVARCHAR(60)  NULL,
        Observaciones   NVARCHAR(255) NULL,
        IdUsuario       INT           NULL,
        FechaExpiracion DATETIME      NULL,
        Activo          BIT           NOT NULL CONSTRAINT DF_PuntosCli_Activo DEFAULT(1)
    );
    CREATE INDEX IX_PuntosClientes_Cliente ON dbo.PuntosClientes (IdCliente);
    CREATE INDEX IX_PuntosClientes_Venta   ON dbo.PuntosClientes (IdVenta);
END

-- 3. Forma de pago 'Puntos' (no es efectivo/tarjeta/transferencia → no entra a caja).
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE Nombre = N'Puntos')
BEGIN
    DECLARE @cols NVARCHAR(MAX) = N'Nombre', @vals NVARCHAR(MAX) = N'N''Puntos''';
    IF COL_LENGTH('dbo.FormasPago','Activo')          IS NOT NULL BEGIN SET @cols += N',Activo';          SET @vals += N',1'; END
    IF COL_LENGTH('dbo.FormasPago','EsEfectivo')       IS NOT NULL BEGIN SET @cols += N',EsEfectivo';       SET @vals += N',0'; END
    IF COL_LENGTH('dbo.FormasPago','EsTarjeta')         IS NOT NULL BEGIN SET @cols += N',EsTarjeta';         SET @vals += N',0'; END
    IF COL_LENGTH('dbo.FormasPago','EsTransferencia')   IS NOT NULL BEGIN SET @cols += N',EsTransferencia';   SET @vals += N',0'; END
    DECLARE @ins NVARCHAR(MAX) = N'INSERT INTO dbo.FormasPago (' + @cols + N') VALUES (' + @vals + N')';
    EXEC sp_executesql @ins;
END");
    }
}

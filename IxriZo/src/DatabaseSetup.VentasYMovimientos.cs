/*
 * Builds the point-of-sale schema at startup by sending T-SQL batches through ExecuteNonQuery.
 * Each batch creates a table only when it is missing, and for FormasPago, Ventas and DetalleVentas
 * it also adds columns that older databases lack. The inventory procedures are dropped and created
 * again each time, so the bodies written here replace whatever the database holds.
 * spActualizarInventarioVenta and spRegistrarMovimientoInventario both post through
 * spInventarioRegistrarMovimiento, so that procedure must exist when they run. Each public method
 * catches its own exceptions and only prints them, so a failure stops the rest of that method but
 * not the other methods.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    /// <summary>
    /// Crea tablas y objetos faltantes en la BD al arrancar (compatibles con versiones anteriores).
    /// </summary>
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Crea todas las tablas necesarias para el punto de venta si no existen
        /// </summary>
        public static void CrearTablasVentas()
        {
            // A single try covers all six batches, so one failing batch skips every later one in
            // this run. For example, if the FormasPago batch throws, Ventas, DetalleVentas, Pagos
            // and the sale-inventory procedure are not touched until the next startup.
            try
            {
                // Crear tabla FormasPago si no existe
                string sqlFormasPago = @"
IF OBJECT_ID(N'[dbo].[FormasPago]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[FormasPago](
        [IdFormaPago] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Nombre] NVARCHAR(100) NOT NULL,
        [Descripcion] NVARCHAR(200) NULL,
        [PideReferencia] BIT NOT NULL DEFAULT 0,
        [EsTarjetaCredito] BIT NOT NULL DEFAULT 0,
        [CreditoClientes] BIT NOT NULL DEFAULT 0,
        [PermiteDarCambio] BIT NOT NULL DEFAULT 0,
        [PermiteRepetirForma] BIT NOT NULL DEFAULT 0,
        [RecibeValesInternos] BIT NOT NULL DEFAULT 0,
        [MonedaExtranjera] BIT NOT NULL DEFAULT 0,
        [ComisionFormaPago] BIT NOT NULL DEFAULT 0,
        [PagaCambioTodasFormas] BIT NOT NULL DEFAULT 0,
        [PorPuntos] BIT NOT NULL DEFAULT 0,
        [Porcentaje] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [EsCupon] BIT NOT NULL DEFAULT 0,
        [DeshabilitarPuntoVenta] BIT NOT NULL DEFAULT 0,
        [EsBono] BIT NOT NULL DEFAULT 0,
        [PorBonos] BIT NOT NULL DEFAULT 0,
        [GeneraCargoExtraArticulo] BIT NOT NULL DEFAULT 0,
        [PideBanco] BIT NOT NULL DEFAULT 0,
        [SeAplicaDescuentoWinMenu] BIT NOT NULL DEFAULT 0,
        [AplicaRetirosIncrementos] BIT NOT NULL DEFAULT 0,
        [AplicaMovimientoClientes] BIT NOT NULL DEFAULT 0,
        [AplicaMovimientoProveedores] BIT NOT NULL DEFAULT 0,
        [c_FormaPago] NVARCHAR(3) NULL,
        [FormaPagoSATDescripcion] NVARCHAR(200) NULL,
        [Activo] BIT NOT NULL DEFAULT 1
    )
    INSERT INTO FormasPago (Nombre) VALUES ('Efectivo'),('Tarjeta de Crédito'),('Tarjeta de Débito'),('Transferencia'),('Cheque')
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.FormasPago','Descripcion') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [Descripcion] NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.FormasPago','PideReferencia') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PideReferencia] BIT NOT NULL CONSTRAINT [DF_FormasPago_PideReferencia] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','EsTarjetaCredito') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [EsTarjetaCredito] BIT NOT NULL CONSTRAINT [DF_FormasPago_EsTarjetaCredito] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','CreditoClientes') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [CreditoClientes] BIT NOT NULL CONSTRAINT [DF_FormasPago_CreditoClientes] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PermiteDarCambio') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PermiteDarCambio] BIT NOT NULL CONSTRAINT [DF_FormasPago_PermiteDarCambio] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PermiteRepetirForma') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PermiteRepetirForma] BIT NOT NULL CONSTRAINT [DF_FormasPago_PermiteRepetirForma] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','RecibeValesInternos') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [RecibeValesInternos] BIT NOT NULL CONSTRAINT [DF_FormasPago_RecibeValesInternos] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','MonedaExtranjera') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [MonedaExtranjera] BIT NOT NULL CONSTRAINT [DF_FormasPago_MonedaExtranjera] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','ComisionFormaPago') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [ComisionFormaPago] BIT NOT NULL CONSTRAINT [DF_FormasPago_ComisionFormaPago] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PagaCambioTodasFormas') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PagaCambioTodasFormas] BIT NOT NULL CONSTRAINT [DF_FormasPago_PagaCambioTodasFormas] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PorPuntos') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PorPuntos] BIT NOT NULL CONSTRAINT [DF_FormasPago_PorPuntos] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','Porcentaje') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [Porcentaje] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_FormasPago_Porcentaje] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','EsCupon') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [EsCupon] BIT NOT NULL CONSTRAINT [DF_FormasPago_EsCupon] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','DeshabilitarPuntoVenta') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [DeshabilitarPuntoVenta] BIT NOT NULL CONSTRAINT [DF_FormasPago_DeshabilitarPuntoVenta] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','EsBono') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [EsBono] BIT NOT NULL CONSTRAINT [DF_FormasPago_EsBono] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PorBonos') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PorBonos] BIT NOT NULL CONSTRAINT [DF_FormasPago_PorBonos] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','GeneraCargoExtraArticulo') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [GeneraCargoExtraArticulo] BIT NOT NULL CONSTRAINT [DF_FormasPago_GeneraCargoExtraArticulo] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','PideBanco') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [PideBanco] BIT NOT NULL CONSTRAINT [DF_FormasPago_PideBanco] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','SeAplicaDescuentoWinMenu') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [SeAplicaDescuentoWinMenu] BIT NOT NULL CONSTRAINT [DF_FormasPago_SeAplicaDescuentoWinMenu] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','AplicaRetirosIncrementos') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [AplicaRetirosIncrementos] BIT NOT NULL CONSTRAINT [DF_FormasPago_AplicaRetirosIncrementos] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','AplicaMovimientoClientes') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [AplicaMovimientoClientes] BIT NOT NULL CONSTRAINT [DF_FormasPago_AplicaMovimientoClientes] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','AplicaMovimientoProveedores') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [AplicaMovimientoProveedores] BIT NOT NULL CONSTRAINT [DF_FormasPago_AplicaMovimientoProveedores] DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','c_FormaPago') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [c_FormaPago] NVARCHAR(3) NULL;
    IF COL_LENGTH('dbo.FormasPago','FormaPagoSATDescripcion') IS NULL
        ALTER TABLE [dbo].[FormasPago] ADD [FormaPagoSATDescripcion] NVARCHAR(200) NULL;

    IF COL_LENGTH('dbo.FormasPago','Descripcion') IS NOT NULL
        EXEC(N'UPDATE dbo.FormasPago
              SET Descripcion = ISNULL(Descripcion, Nombre)
              WHERE ISNULL(Descripcion, '''') = '''';');
END";
                // On a fresh table the five seed rows set only Nombre, so every flag starts at 0,
                // Porcentaje at 0 and Activo at 1. Their Descripcion stays NULL until a later
                // startup takes the ELSE branch and backfills it. On an existing table, each NOT
                // NULL column is added with a named default, which fills the rows already present
                // with 0. The backfill runs through EXEC because the batch is compiled before any
                // ALTER runs, and a column added in the same batch is unknown at compile time.
                // Example: Nombre 'Cheque' with a NULL Descripcion becomes 'Cheque'.
                ExecuteNonQuery(sqlFormasPago);

                // Crear tabla Ventas si no existe
                string sqlVentas = @"
IF OBJECT_ID(N'[dbo].[Ventas]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Ventas](
        [IdVenta] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio] NVARCHAR(50) NOT NULL UNIQUE,
        [Fecha] DATE NOT NULL DEFAULT GETDATE(),
        [Hora] TIME NOT NULL DEFAULT CAST(GETDATE() AS TIME),
        [IdTienda] INT NULL,
        [IdCliente] INT NULL,
        [IdFormaPago] INT NULL,
        [IdUsuario] INT NULL,
        [Subtotal] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [IVA] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Total] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [SaldoPendiente] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Cancelada] BIT NOT NULL DEFAULT 0
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Ventas','IdUsuario') IS NULL
        ALTER TABLE [dbo].[Ventas] ADD [IdUsuario] INT NULL
END";
                // Folio is UNIQUE, so inserting a repeated folio fails. Fecha and Hora each take
                // their part of GETDATE() when not supplied. On an older table only IdUsuario is
                // added, the column that spActualizarInventarioVenta reads to attribute stock
                // outflows.
                ExecuteNonQuery(sqlVentas);

                // Crear tabla DetalleVentas si no existe
                string sqlDetalleVentas = @"
IF OBJECT_ID(N'[dbo].[DetalleVentas]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[DetalleVentas](
        [IdDetailVenta] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdVenta] INT NOT NULL,
        [Linea] INT NOT NULL,
        [IdArticulo] INT NOT NULL,
        [Descripcion] NVARCHAR(500) NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL,
        [PrecioUnitario] DECIMAL(18,2) NOT NULL,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Subtotal] DECIMAL(18,2) NOT NULL,
        [IVA] DECIMAL(18,2) NOT NULL,
        [Total] DECIMAL(18,2) NOT NULL,
        [CantidadAuxiliar] DECIMAL(18,4) NULL
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NULL
        ALTER TABLE [dbo].[DetalleVentas] ADD [Descripcion] NVARCHAR(500) NULL
    IF COL_LENGTH('dbo.DetalleVentas','CantidadAuxiliar') IS NULL
        ALTER TABLE [dbo].[DetalleVentas] ADD [CantidadAuxiliar] DECIMAL(18,4) NULL
END";
                // Cantidad keeps four decimals and the money columns keep two. No foreign key ties
                // IdVenta to Ventas, so the database does not reject orphan lines. Older tables
                // only gain Descripcion and CantidadAuxiliar.
                ExecuteNonQuery(sqlDetalleVentas);

                // Crear tabla Pagos si no existe
                string sqlPagos = @"
IF OBJECT_ID(N'[dbo].[Pagos]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Pagos](
        [IdPago] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdVenta] INT NOT NULL,
        [IdFormaPago] INT NOT NULL,
        [IdUsuario] INT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [Moneda] NVARCHAR(3) NOT NULL DEFAULT 'MXN',
        [Referencia] NVARCHAR(100) NULL,
        [Tipo] NVARCHAR(20) NOT NULL DEFAULT 'Pago',
        [Fecha] DATETIME NOT NULL DEFAULT GETDATE()
    )
END";
                // Pagos is only created, never upgraded, so a change to its column list here does
                // not reach existing databases. Rows that omit Moneda, Tipo or Fecha get 'MXN',
                // 'Pago' and the current server time.
                ExecuteNonQuery(sqlPagos);

                // Actualizar procedimiento de inventario por venta
                string sqlProcInventario = @"
IF OBJECT_ID(N'[dbo].[spActualizarInventarioVenta]', N'P') IS NOT NULL
    DROP PROCEDURE [dbo].[spActualizarInventarioVenta]
";
                // The drop runs as its own batch because CREATE PROCEDURE must be the first
                // statement of a batch. Dropping first lets every startup install the body below.
                ExecuteNonQuery(sqlProcInventario);

                // The user for the movements comes from the sale. It falls back to 1 when the sale
                // row is missing or its IdUsuario is NULL. The cursor posts one 'T' outflow per
                // sale line, using the sale as the document. Example: lines (article 7, 2.5) and
                // (article 9, 1) lower stock in @IdAlmacen by 2.5 and 1. There is no transaction
                // here. Each inner call opens its own unless the caller already holds one, so a
                // caller needing all lines or none must begin a transaction first. A zero-quantity
                // line makes the inner procedure throw 51000.
                string sqlProcInventario2 = @"
CREATE PROCEDURE [dbo].[spActualizarInventarioVenta]
    @IdVenta INT,
    @IdAlmacen INT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @IdUsuario INT = ISNULL((SELECT TOP 1 IdUsuario FROM Ventas WHERE IdVenta = @IdVenta), 1);

    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
    SELECT dv.IdArticulo, dv.Cantidad
    FROM DetalleVentas dv
    WHERE dv.IdVenta = @IdVenta;

    DECLARE @IdArticulo INT;
    DECLARE @Cantidad DECIMAL(18,4);

    OPEN c;
    FETCH NEXT FROM c INTO @IdArticulo, @Cantidad;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        EXEC dbo.spInventarioRegistrarMovimiento
            @tipo_movimiento = 'T',
            @id_articulo = @IdArticulo,
            @id_almacen = @IdAlmacen,
            @cantidad = @Cantidad,
            @id_documento = @IdVenta,
            @origen_documento = 'NotaVenta',
            @usuario_id = @IdUsuario,
            @observaciones = 'Salida por nota de venta';

        FETCH NEXT FROM c INTO @IdArticulo, @Cantidad;
    END
    CLOSE c;
    DEALLOCATE c;
END";
                ExecuteNonQuery(sqlProcInventario2);
            }
            catch (Exception ex)
            {
                // The error is only printed, and the method returns normally, so callers cannot
                // tell that setup stopped partway.
                Console.WriteLine("Error al crear tablas de ventas: " + ex.Message);
            }
        }

        /// <summary>
        /// Crea la tabla ArqueoCaja si no existe
        /// </summary>
        public static void CrearTablasArqueoCaja()
        {
            try
            {
                // Holds one cash count per row, with its till close, store, cashier, opening and
                // closing funds, and difference. It is created only when missing, and no columns
                // are added to existing tables.
                string sqlArqueoCaja = @"
IF OBJECT_ID(N'[dbo].[ArqueoCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ArqueoCaja](
        [IdArqueo] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCorteCaja] INT NOT NULL,
        [Fecha] DATE NOT NULL DEFAULT GETDATE(),
        [Hora] TIME NOT NULL DEFAULT CAST(GETDATE() AS TIME),
        [IdTienda] INT NOT NULL,
        [IdCajero] INT NOT NULL,
        [FondoInicial] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [FondoFinal] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Diferencia] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Observaciones] NVARCHAR(500) NULL
    )
END";
                ExecuteNonQuery(sqlArqueoCaja);

                // Breaks a cash count down by payment method through IdArqueo and IdFormaPago. No
                // foreign keys are declared, so matching rows rely on the code that writes them.
                string sqlArqueoCajaDetalle = @"
IF OBJECT_ID(N'[dbo].[ArqueoCajaDetalle]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ArqueoCajaDetalle](
        [IdDetalleArqueo] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdArqueo] INT NOT NULL,
        [IdFormaPago] INT NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL
    )
END";
                ExecuteNonQuery(sqlArqueoCajaDetalle);
            }
            catch (Exception ex)
            {
                // Same handling as the sales setup: the message goes to the console and the
                // exception is swallowed.
                Console.WriteLine("Error al crear tablas de arqueo: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes sure the movimientos_caja table exists, as a single create-if-missing batch with
        /// no column upgrades.
        /// </summary>
        public static void CrearTablaMovimientosCaja()
        {
            try
            {
                // tipo_movimiento is free text of up to 20 characters with no check constraint,
                // and apertura_id may be NULL, so a movement need not belong to an opening.
                string sql = @"
IF OBJECT_ID(N'[dbo].[movimientos_caja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[movimientos_caja](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [apertura_id] INT NULL,
        [tipo_movimiento] NVARCHAR(20) NOT NULL,
        [monto] DECIMAL(18,2) NOT NULL,
        [motivo] NVARCHAR(500) NULL,
        [usuario_id] INT NULL,
        [fecha] DATETIME NOT NULL DEFAULT GETDATE()
    )
END";
                ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al crear movimientos_caja: " + ex.Message);
            }
        }

        /// <summary>
        /// Despite the name, no table is created here. The method replaces the two inventory
        /// procedures. Existencias, movimientos_inventario and dbo.fn_HoraLocal are referenced but
        /// not created, so they must exist before either procedure is executed.
        /// </summary>
        public static void CrearTablaMovimientosAlmacen()
        {
            try
            {
                // The core procedure is replaced first, so the wrapper below always calls the
                // current body. Its drop is a separate batch for the same CREATE-first rule.
                string sqlProcInventarioMov = @"
IF OBJECT_ID(N'[dbo].[spInventarioRegistrarMovimiento]', N'P') IS NOT NULL
    DROP PROCEDURE [dbo].[spInventarioRegistrarMovimiento]
";
                ExecuteNonQuery(sqlProcInventarioMov);

                // Validation comes before any read. A quantity of zero or less throws 51000. C, D,
                // P and E add stock, T, F, S, M, W and X subtract it, and any other code throws
                // 51001. A missing stock row counts as 0, so any outflow against it fails with
                // 51002 and nothing is written. Example: stock 10 with 'S' 3 gives a delta of -3
                // and new stock 7, while 'S' 12 would give -2 and is rejected.
                string sqlProcInventarioMov2 = @"
CREATE PROCEDURE [dbo].[spInventarioRegistrarMovimiento]
    @tipo_movimiento CHAR(1),
    @id_articulo INT,
    @id_almacen INT,
    @cantidad DECIMAL(18,4),
    @id_almacen_destino INT = NULL,
    @id_documento INT = NULL,
    @origen_documento NVARCHAR(30) = NULL,
    @usuario_id INT = NULL,
    @observaciones NVARCHAR(500) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF @cantidad <= 0
        THROW 51000, 'La cantidad debe ser mayor que cero.', 1;

    DECLARE @es_entrada BIT = CASE WHEN @tipo_movimiento IN ('C','D','P','E') THEN 1 ELSE 0 END;
    DECLARE @es_salida BIT = CASE WHEN @tipo_movimiento IN ('T','F','S','M','W','X') THEN 1 ELSE 0 END;

    IF @es_entrada = 0 AND @es_salida = 0
        THROW 51001, 'Tipo de movimiento no válido.', 1;

    DECLARE @existencia_anterior DECIMAL(18,4);
    DECLARE @delta DECIMAL(18,4) = CASE WHEN @es_entrada = 1 THEN @cantidad ELSE -@cantidad END;
    DECLARE @existencia_nueva DECIMAL(18,4);

    DECLARE @tran_local BIT = 0;
    IF @@TRANCOUNT = 0
    BEGIN
        BEGIN TRANSACTION;
        SET @tran_local = 1;
    END
    BEGIN TRY
    -- Leer con bloqueo para evitar race condition
    SELECT @existencia_anterior = ISNULL(Existencia, 0)
    FROM Existencias WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
    WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen;
    SET @existencia_anterior = ISNULL(@existencia_anterior, 0);
    SET @existencia_nueva = @existencia_anterior + @delta;

    IF @existencia_nueva < 0
        THROW 51002, 'Existencia insuficiente para salida de inventario.', 1;

    IF EXISTS (SELECT 1 FROM Existencias WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen)
        UPDATE Existencias
        SET Existencia = Existencia + @delta,
            FechaUltimoMovimiento = dbo.fn_HoraLocal()
        WHERE IdArticulo=@id_articulo AND IdAlmacen=@id_almacen;
    ELSE
        INSERT INTO Existencias (IdArticulo,IdAlmacen,Existencia,ExistenciaMinima,ExistenciaMaxima,FechaUltimoMovimiento)
        VALUES (@id_articulo,@id_almacen,@existencia_nueva,0,0,dbo.fn_HoraLocal());

    INSERT INTO movimientos_inventario(fecha,tipo_movimiento,id_articulo,id_almacen,id_almacen_destino,cantidad,existencia_anterior,existencia_nueva,id_documento,origen_documento,usuario_id,observaciones)
    VALUES(dbo.fn_HoraLocal(),@tipo_movimiento,@id_articulo,@id_almacen,@id_almacen_destino,@cantidad,@existencia_anterior,@existencia_nueva,@id_documento,@origen_documento,@usuario_id,@observaciones);

    IF @tipo_movimiento = 'X' AND @id_almacen_destino IS NOT NULL
    BEGIN
        DECLARE @ex_destino_anterior DECIMAL(18,4);
        SELECT @ex_destino_anterior = ISNULL(Existencia, 0)
        FROM Existencias WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
        WHERE IdArticulo = @id_articulo AND IdAlmacen = @id_almacen_destino;
        SET @ex_destino_anterior = ISNULL(@ex_destino_anterior, 0);
        DECLARE @ex_destino_nueva DECIMAL(18,4) = @ex_destino_anterior + @cantidad;

        IF EXISTS (SELECT 1 FROM Existencias WHERE IdArticulo = @id_articulo AND IdAlmacen = @id_almacen_destino)
            UPDATE Existencias
            SET Existencia = Existencia + @cantidad,
                FechaUltimoMovimiento = dbo.fn_HoraLocal()
            WHERE IdArticulo = @id_articulo AND IdAlmacen = @id_almacen_destino;
        ELSE
            INSERT INTO Existencias (IdArticulo,IdAlmacen,Existencia,ExistenciaMinima,ExistenciaMaxima,FechaUltimoMovimiento)
            VALUES (@id_articulo,@id_almacen_destino,@ex_destino_nueva,0,0,dbo.fn_HoraLocal());

        INSERT INTO movimientos_inventario(fecha,tipo_movimiento,id_articulo,id_almacen,id_almacen_destino,cantidad,existencia_anterior,existencia_nueva,id_documento,origen_documento,usuario_id,observaciones)
        VALUES(dbo.fn_HoraLocal(),@tipo_movimiento,@id_articulo,@id_almacen_destino,@id_almacen,@cantidad,@ex_destino_anterior,@ex_destino_nueva,@id_documento,@origen_documento,@usuario_id,@observaciones);
    END

    IF @tran_local = 1
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @tran_local = 1 AND @@TRANCOUNT > 0
            ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END";
                // The procedure opens a transaction only when none is active, and commits or rolls
                // back only that one, so inside a caller's transaction the caller decides. UPDLOCK
                // with HOLDLOCK keeps the row, or the key range if the row is absent, locked from
                // the read to the write, which serializes concurrent moves of one article in one
                // warehouse. An 'X' with a destination also credits the destination and logs a
                // second row with the warehouses swapped. Example: 4 units from A(10) to an empty
                // B leave A at 6 and create B with 4.
                ExecuteNonQuery(sqlProcInventarioMov2);

                string sqlProcInventarioMov3 = @"
IF OBJECT_ID(N'[dbo].[spRegistrarMovimientoInventario]', N'P') IS NOT NULL
    DROP PROCEDURE [dbo].[spRegistrarMovimientoInventario]
";
                ExecuteNonQuery(sqlProcInventarioMov3);

                // Maps readable type names onto the core codes and throws 51003 for anything else.
                // Only C, D, E, S, M, W and X can be reached this way; P, T and F cannot. The
                // original name is stored as origen_documento, and there is no document id.
                // Example: 'Merma' with 2 posts an 'M' outflow of 2 units. 'Transferencia' without
                // a destination behaves as a plain outflow from the source.
                string sqlProcInventarioMov4 = @"
CREATE PROCEDURE [dbo].[spRegistrarMovimientoInventario]
    @TipoMovimiento NVARCHAR(30),
    @IdArticulo INT,
    @IdAlmacen INT,
    @IdAlmacenDestino INT = NULL,
    @Cantidad DECIMAL(18,4),
    @IdUsuario INT,
    @Observaciones NVARCHAR(500) = NULL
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
        ELSE NULL
    END;

    IF @tipo IS NULL
        THROW 51003, 'Tipo de movimiento no reconocido.', 1;

    EXEC dbo.spInventarioRegistrarMovimiento
        @tipo_movimiento = @tipo,
        @id_articulo = @IdArticulo,
        @id_almacen = @IdAlmacen,
        @cantidad = @Cantidad,
        @id_almacen_destino = @IdAlmacenDestino,
        @id_documento = NULL,
        @origen_documento = @TipoMovimiento,
        @usuario_id = @IdUsuario,
        @observaciones = @Observaciones;
END";
                ExecuteNonQuery(sqlProcInventarioMov4);
            }
            catch (Exception ex)
            {
                // Errors are only printed, so a failed drop can leave a procedure missing until
                // the next successful startup.
                Console.WriteLine("Error al crear procedimientos de inventario: " + ex.Message);
            }
        }
    }
}

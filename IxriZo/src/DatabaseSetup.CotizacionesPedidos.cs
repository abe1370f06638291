using System;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        // Migración: crea las tablas/procedimientos nuevos si no existen.
        public static void CrearTablasCotizacionesPedidos()
        {
            // Every step checks for existence first, so the whole run can repeat on each startup
            // without error. A detail table is skipped when it exists under any of its three
            // accepted names, but new ones are always created with the Detail prefix. The Vendida
            // column is added last because it needs Cotizaciones to exist. New quotes expire 30
            // days after insertion by default.
            try
            {
                // Cabecera de cotizaciones
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Cotizaciones]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Cotizaciones](
        [IdCotizacion] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio] NVARCHAR(50) NOT NULL UNIQUE,
        [Fecha] DATE NOT NULL DEFAULT GETDATE(),
        [Hora] TIME NOT NULL DEFAULT (CAST(GETDATE() AS TIME)),
        [IdTienda] INT NULL,
        [IdCliente] INT NULL,
        [IdUsuario] INT NULL,
        [Subtotal] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [IVA] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Total] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Observaciones] NVARCHAR(500) NULL,
        [Estado] NVARCHAR(20) NOT NULL DEFAULT 'Vigente',
        [FechaExpiracion] DATETIME NOT NULL DEFAULT (DATEADD(DAY, 30, GETDATE()))
    )
END");

                // Detalle de cotizaciones
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[DetalleCotizaciones]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[DetailCotizaciones]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[CotizacionesDetalle]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[DetailCotizaciones](
        [IdDetailCotizacion] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCotizacion] INT NOT NULL,
        [Linea] INT NOT NULL,
        [IdArticulo] INT NOT NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL,
        [PrecioUnitario] DECIMAL(18,2) NOT NULL,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        -- Parte PROPIA del descuento de la línea (sin el general prorrateado). NULL = cotización
        -- anterior a la columna: su Descuento ya viene fundido y no se puede separar (V371).
        [DescuentoPropio] DECIMAL(18,2) NULL,
        [Subtotal] DECIMAL(18,2) NOT NULL,
        [IVA] DECIMAL(18,2) NOT NULL,
        [Total] DECIMAL(18,2) NOT NULL
    )
END");

                // Cabecera de pedidos
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Pedidos]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Pedidos](
        [IdPedido] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio] NVARCHAR(50) NOT NULL UNIQUE,
        [Fecha] DATE NOT NULL DEFAULT GETDATE(),
        [Hora] TIME NOT NULL DEFAULT (CAST(GETDATE() AS TIME)),
        [IdTienda] INT NULL,
        [IdCliente] INT NULL,
        [IdUsuario] INT NULL,
        [Subtotal] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [IVA] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Total] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Observaciones] NVARCHAR(500) NULL,
        [Estado] NVARCHAR(20) NOT NULL DEFAULT 'Pendiente'
    )
END");

                // Detalle de pedidos
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[DetallePedidos]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[DetailPedidos]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[PedidosDetalle]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[DetailPedidos](
        [IdDetailPedido] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdPedido] INT NOT NULL,
        [Linea] INT NOT NULL,
        [IdArticulo] INT NOT NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL,
        [PrecioUnitario] DECIMAL(18,2) NOT NULL,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Subtotal] DECIMAL(18,2) NOT NULL,
        [IVA] DECIMAL(18,2) NOT NULL,
        [Total] DECIMAL(18,2) NOT NULL
    )
END");

                // Procedimiento SP que registra la salida de inventario de un pedido.
                // Se recrea siempre.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[spActualizarInventarioPedido]', N'P') IS NOT NULL
    DROP PROCEDURE [dbo].[spActualizarInventarioPedido]
");
                // CREATE PROCEDURE must be the only statement in its batch, so it runs as its own
                // call after the drop. The procedure is recreated on every startup, so a changed
                // body takes effect next launch. It reads lines from the first accepted detail table
                // that exists (DetailPedidos, DetallePedidos, PedidosDetalle). If the order is
                // missing or has a NULL IdUsuario, user 1 is used. The warehouse is the
                // lowest IdAlmacen, or 1 when Almacenes has no rows. Each line registers one 'T'
                // movement with the order id as document. An order without lines registers
                // nothing.
                ExecuteNonQuery(@"
CREATE PROCEDURE [dbo].[spActualizarInventarioPedido]
    @IdPedido INT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @IdUsuario INT = ISNULL((SELECT TOP 1 IdUsuario FROM Pedidos WHERE IdPedido = @IdPedido), 1);
    DECLARE @IdAlmacen INT = ISNULL((SELECT TOP 1 IdAlmacen FROM Almacenes ORDER BY IdAlmacen), 1);

    DECLARE @Lineas TABLE (IdArticulo INT, Cantidad DECIMAL(18,4));
    IF OBJECT_ID(N'[dbo].[DetailPedidos]', N'U') IS NOT NULL
        INSERT INTO @Lineas (IdArticulo, Cantidad)
        SELECT dp.IdArticulo, dp.Cantidad FROM DetailPedidos dp WHERE dp.IdPedido = @IdPedido;
    ELSE IF OBJECT_ID(N'[dbo].[DetallePedidos]', N'U') IS NOT NULL
        INSERT INTO @Lineas (IdArticulo, Cantidad)
        SELECT dp.IdArticulo, dp.Cantidad FROM DetallePedidos dp WHERE dp.IdPedido = @IdPedido;
    ELSE IF OBJECT_ID(N'[dbo].[PedidosDetalle]', N'U') IS NOT NULL
        INSERT INTO @Lineas (IdArticulo, Cantidad)
        SELECT dp.IdArticulo, dp.Cantidad FROM PedidosDetalle dp WHERE dp.IdPedido = @IdPedido;

    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
    SELECT l.IdArticulo, l.Cantidad
    FROM @Lineas l;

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
            @id_documento = @IdPedido,
            @origen_documento = 'Pedido',
            @usuario_id = @IdUsuario,
            @observaciones = 'Salida por pedido';

        FETCH NEXT FROM c INTO @IdArticulo, @Cantidad;
    END
    CLOSE c;
    DEALLOCATE c;
END");

                // Columna Vendida en cotizaciones
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Cotizaciones]', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones', 'Vendida') IS NULL
    ALTER TABLE [dbo].[Cotizaciones] ADD [Vendida] BIT NOT NULL DEFAULT 0;");
            }
            catch (Exception ex)
            {
                // The first failing step stops the remaining ones, while earlier steps stay
                // applied. Because the error is only written to the console, startup goes on
                // without the missing objects.
                Console.WriteLine(
                    "Error al crear tablas de cotizaciones y pedidos: " + ex.Message);
            }
        }
    }
}

-- MainScript.sql: esquema base de IxriZo. Lo aplican «Crear Base de Datos»
-- (DatabaseInstallerService.ApplyMainScriptIfAvailable) y la fase 1 de
-- DatabaseSetup.CrearTodasLasTablas, lote por lote (los separa cada línea GO).
-- Cada lote crea su tabla o su vista sólo si falta; los creadores de cada módulo y las
-- migraciones que corren después le agregan columnas, índices y datos.

-- ===================================================================================
-- Catálogos y movimientos base
-- ===================================================================================

IF OBJECT_ID(N'dbo.Almacenes', N'U') IS NULL
CREATE TABLE dbo.Almacenes (
    IdAlmacen INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave     NVARCHAR(50)  NOT NULL,
    Nombre    NVARCHAR(200) NOT NULL,
    IdTienda  INT           NULL,
    Activo    BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.Cajas', N'U') IS NULL
CREATE TABLE dbo.Cajas (
    IdCaja      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NumeroCaja  INT           NOT NULL,
    Descripcion NVARCHAR(200) NULL,
    IdTienda    INT           NULL,
    IdAlmacen   INT           NULL,
    Activo      BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.Clientes', N'U') IS NULL
CREATE TABLE dbo.Clientes (
    IdCliente     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre        NVARCHAR(200) NOT NULL,
    RazonSocial   NVARCHAR(250) NULL,
    Telefono      NVARCHAR(50)  NULL,
    Email         NVARCHAR(100) NULL,
    Correo        NVARCHAR(100) NULL,
    CodigoPostal  NVARCHAR(10)  NULL,
    Domicilio     NVARCHAR(500) NULL,
    IdListaPrecio INT           NULL,
    Activo        BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.Proveedores', N'U') IS NULL
CREATE TABLE dbo.Proveedores (
    IdProveedor INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre      NVARCHAR(200) NOT NULL,
    Telefono    NVARCHAR(50)  NULL,
    Email       NVARCHAR(100) NULL,
    Activo      BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.FormasPago (
        IdFormaPago                 INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre                      NVARCHAR(100) NOT NULL,
        Descripcion                 NVARCHAR(200) NULL,
        PideReferencia              BIT NOT NULL DEFAULT 0,
        EsTarjetaCredito            BIT NOT NULL DEFAULT 0,
        CreditoClientes             BIT NOT NULL DEFAULT 0,
        PermiteDarCambio            BIT NOT NULL DEFAULT 0,
        PermiteRepetirForma         BIT NOT NULL DEFAULT 0,
        RecibeValesInternos         BIT NOT NULL DEFAULT 0,
        MonedaExtranjera            BIT NOT NULL DEFAULT 0,
        ComisionFormaPago           BIT NOT NULL DEFAULT 0,
        PagaCambioTodasFormas       BIT NOT NULL DEFAULT 0,
        PorPuntos                   BIT NOT NULL DEFAULT 0,
        Porcentaje                  DECIMAL(18,2) NOT NULL DEFAULT 0,
        EsCupon                     BIT NOT NULL DEFAULT 0,
        DeshabilitarPuntoVenta      BIT NOT NULL DEFAULT 0,
        EsBono                      BIT NOT NULL DEFAULT 0,
        PorBonos                    BIT NOT NULL DEFAULT 0,
        GeneraCargoExtraArticulo    BIT NOT NULL DEFAULT 0,
        PideBanco                   BIT NOT NULL DEFAULT 0,
        SeAplicaDescuentoWinMenu    BIT NOT NULL DEFAULT 0,
        AplicaRetirosIncrementos    BIT NOT NULL DEFAULT 0,
        AplicaMovimientoClientes    BIT NOT NULL DEFAULT 0,
        AplicaMovimientoProveedores BIT NOT NULL DEFAULT 0,
        c_FormaPago                 NVARCHAR(3)   NULL,
        FormaPagoSATDescripcion     NVARCHAR(200) NULL,
        Activo                      BIT NOT NULL DEFAULT 1
    );
    INSERT INTO dbo.FormasPago (Nombre) VALUES (N'Efectivo'), (N'Tarjeta de Crédito'), (N'Tarjeta de Débito'), (N'Transferencia'), (N'Cheque');
END
GO

IF OBJECT_ID(N'dbo.Vendedores', N'U') IS NULL
CREATE TABLE dbo.Vendedores (
    IdVendedor         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre             NVARCHAR(200) NOT NULL,
    IdUsuario          INT           NULL,
    PorcentajeComision DECIMAL(5,2)  NOT NULL DEFAULT 0,
    Activo             BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NULL
CREATE TABLE dbo.MovimientosClientes (
    IdMovimientoCliente BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCliente           INT           NOT NULL,
    Fecha               DATETIME      NOT NULL CONSTRAINT DF_MovimientosClientes_Fecha DEFAULT (GETDATE()),
    TipoMovimiento      NVARCHAR(10)  NOT NULL,
    Monto               DECIMAL(18,2) NOT NULL,
    SaldoAnterior       DECIMAL(18,2) NULL,
    SaldoNuevo          DECIMAL(18,2) NULL,
    IdVenta             INT           NULL,
    IdPago              INT           NULL,
    IdFormaPago         INT           NULL,
    Referencia          NVARCHAR(120) NULL,
    Observaciones       NVARCHAR(500) NULL,
    Estatus             NVARCHAR(20)  NOT NULL CONSTRAINT DF_MovimientosClientes_Estatus DEFAULT ('Aplicado'),
    Activo              BIT           NOT NULL CONSTRAINT DF_MovimientosClientes_Activo DEFAULT (1)
);
GO

IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NULL
CREATE TABLE dbo.MovimientosProveedores (
    IdMovimientoProveedor BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdProveedor           INT           NOT NULL,
    Fecha                 DATETIME      NOT NULL CONSTRAINT DF_MovimientosProveedores_Fecha DEFAULT (GETDATE()),
    TipoMovimiento        NVARCHAR(10)  NOT NULL,
    Monto                 DECIMAL(18,2) NOT NULL,
    SaldoAnterior         DECIMAL(18,2) NULL,
    SaldoNuevo            DECIMAL(18,2) NULL,
    IdCompra              INT           NULL,
    IdPagoProveedor       INT           NULL,
    IdFormaPago           INT           NULL,
    Referencia            NVARCHAR(120) NULL,
    Observaciones         NVARCHAR(500) NULL,
    Estatus               NVARCHAR(20)  NOT NULL CONSTRAINT DF_MovimientosProveedores_Estatus DEFAULT ('Aplicado'),
    Activo                BIT           NOT NULL CONSTRAINT DF_MovimientosProveedores_Activo DEFAULT (1)
);
GO

-- Las tablas que siguen van con las columnas de su creador en el código, no con las mínimas
-- del catálogo de SincronizarEsquemaBD, que corre antes que esos creadores y los dejaría
-- sin efecto: cotizaciones, pedidos y las partidas de pedido DetailPedidos
-- (CrearTablasCotizacionesPedidos), artículos, existencias y movimientos de inventario
-- (CrearTablasArticulos; más IdFamilia, IdSubfamilia y CodigoBarras, que el código lee y nadie
-- agrega), ventas (CrearTablasVentas; más Serie e IdRazonSocial, que la contabilidad lee) y
-- facturas con sus partidas (AsegurarCamposCFDI40).
IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NULL
CREATE TABLE dbo.Cotizaciones (
    IdCotizacion    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio           NVARCHAR(50)  NOT NULL UNIQUE,
    Fecha           DATE          NOT NULL DEFAULT GETDATE(),
    Hora            TIME          NOT NULL DEFAULT (CAST(GETDATE() AS TIME)),
    IdTienda        INT           NULL,
    IdCliente       INT           NULL,
    IdUsuario       INT           NULL,
    Subtotal        DECIMAL(18,2) NOT NULL DEFAULT 0,
    Descuento       DECIMAL(18,2) NOT NULL DEFAULT 0,
    IVA             DECIMAL(18,2) NOT NULL DEFAULT 0,
    Total           DECIMAL(18,2) NOT NULL DEFAULT 0,
    Observaciones   NVARCHAR(500) NULL,
    Estado          NVARCHAR(20)  NOT NULL DEFAULT 'Vigente',
    FechaExpiracion DATETIME      NOT NULL DEFAULT (DATEADD(DAY, 30, GETDATE()))
);
GO

IF OBJECT_ID(N'dbo.Pedidos', N'U') IS NULL
CREATE TABLE dbo.Pedidos (
    IdPedido      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio         NVARCHAR(50)  NOT NULL UNIQUE,
    Fecha         DATE          NOT NULL DEFAULT GETDATE(),
    Hora          TIME          NOT NULL DEFAULT (CAST(GETDATE() AS TIME)),
    IdTienda      INT           NULL,
    IdCliente     INT           NULL,
    IdUsuario     INT           NULL,
    Subtotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
    Descuento     DECIMAL(18,2) NOT NULL DEFAULT 0,
    IVA           DECIMAL(18,2) NOT NULL DEFAULT 0,
    Total         DECIMAL(18,2) NOT NULL DEFAULT 0,
    Observaciones NVARCHAR(500) NULL,
    Estado        NVARCHAR(20)  NOT NULL DEFAULT 'Pendiente'
);
GO

IF OBJECT_ID(N'dbo.DetailPedidos', N'U') IS NULL
   AND OBJECT_ID(N'dbo.DetallePedidos', N'U') IS NULL
   AND OBJECT_ID(N'dbo.PedidosDetalle', N'U') IS NULL
CREATE TABLE dbo.DetailPedidos (
    IdDetailPedido INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPedido       INT           NOT NULL,
    Linea          INT           NOT NULL,
    IdArticulo     INT           NOT NULL,
    Cantidad       DECIMAL(18,4) NOT NULL,
    PrecioUnitario DECIMAL(18,2) NOT NULL,
    Descuento      DECIMAL(18,2) NOT NULL DEFAULT 0,
    Subtotal       DECIMAL(18,2) NOT NULL,
    IVA            DECIMAL(18,2) NOT NULL,
    Total          DECIMAL(18,2) NOT NULL
);
GO

IF OBJECT_ID(N'dbo.Articulos', N'U') IS NULL
CREATE TABLE dbo.Articulos (
    IdArticulo       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave            NVARCHAR(50)  NOT NULL UNIQUE,
    Nombre           NVARCHAR(200) NOT NULL,
    Descripcion      NVARCHAR(500) NULL,
    IdUnidad         INT           NULL,
    IdFamilia        INT           NULL,
    IdSubfamilia     INT           NULL,
    CodigoBarras     NVARCHAR(50)  NULL,
    PrecioVenta      DECIMAL(18,2) NOT NULL DEFAULT 0,
    Costo            DECIMAL(18,2) NOT NULL DEFAULT 0,
    ManejaInventario BIT           NOT NULL DEFAULT 1,
    EsCompuesto      BIT           NOT NULL DEFAULT 0,
    EsPesable        BIT           NOT NULL DEFAULT 0,
    RequiereReceta   BIT           NOT NULL DEFAULT 0,
    Activo           BIT           NOT NULL DEFAULT 1,
    FechaCreacion    DATETIME      NOT NULL DEFAULT GETDATE()
);
GO

IF OBJECT_ID(N'dbo.Existencias', N'U') IS NULL
CREATE TABLE dbo.Existencias (
    IdExistencia          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticulo            INT           NOT NULL,
    IdAlmacen             INT           NOT NULL,
    Existencia            DECIMAL(18,4) NOT NULL DEFAULT 0,
    ExistenciaMinima      DECIMAL(18,4) NOT NULL DEFAULT 0,
    ExistenciaMaxima      DECIMAL(18,4) NOT NULL DEFAULT 0,
    FechaUltimoMovimiento DATETIME      NULL,
    CONSTRAINT UK_Existencias_Articulo_Almacen UNIQUE (IdArticulo, IdAlmacen)
);
GO

-- El catálogo la nombra Movimientos_Inventario; el programa la usa con este nombre y columnas.
IF OBJECT_ID(N'dbo.movimientos_inventario', N'U') IS NULL
CREATE TABLE dbo.movimientos_inventario (
    id                  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fecha               DATETIME      NOT NULL DEFAULT GETDATE(),
    tipo_movimiento     CHAR(1)       NOT NULL,
    id_articulo         INT           NOT NULL,
    id_almacen          INT           NOT NULL,
    id_almacen_destino  INT           NULL,
    cantidad            DECIMAL(18,4) NOT NULL,
    existencia_anterior DECIMAL(18,4) NOT NULL,
    existencia_nueva    DECIMAL(18,4) NOT NULL,
    id_documento        INT           NULL,
    origen_documento    NVARCHAR(30)  NULL,
    usuario_id          INT           NULL,
    observaciones       NVARCHAR(500) NULL
);
GO

IF OBJECT_ID(N'dbo.Ventas', N'U') IS NULL
CREATE TABLE dbo.Ventas (
    IdVenta        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio          NVARCHAR(50)  NOT NULL UNIQUE,
    Fecha          DATE          NOT NULL DEFAULT GETDATE(),
    Hora           TIME          NOT NULL DEFAULT CAST(GETDATE() AS TIME),
    IdTienda       INT           NULL,
    IdCliente      INT           NULL,
    IdFormaPago    INT           NULL,
    IdUsuario      INT           NULL,
    Subtotal       DECIMAL(18,2) NOT NULL DEFAULT 0,
    Descuento      DECIMAL(18,2) NOT NULL DEFAULT 0,
    IVA            DECIMAL(18,2) NOT NULL DEFAULT 0,
    Total          DECIMAL(18,2) NOT NULL DEFAULT 0,
    SaldoPendiente DECIMAL(18,2) NOT NULL DEFAULT 0,
    Cancelada      BIT           NOT NULL DEFAULT 0,
    Serie          NVARCHAR(10)  NULL,
    IdRazonSocial  INT           NULL
);
GO

IF OBJECT_ID(N'dbo.Facturas', N'U') IS NULL
CREATE TABLE dbo.Facturas (
    IdFactura          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Serie              NVARCHAR(10)  NOT NULL,
    Folio              INT           NOT NULL,
    UUID               NVARCHAR(100) NULL,
    Fecha              DATETIME      NOT NULL DEFAULT GETDATE(),
    IdCliente          INT           NOT NULL,
    Subtotal           DECIMAL(18,2) NOT NULL,
    IVA                DECIMAL(18,2) NOT NULL,
    Total              DECIMAL(18,2) NOT NULL,
    Estatus            NVARCHAR(30)  NOT NULL DEFAULT 'Pendiente Timbrado',
    EstatusSAT         NVARCHAR(30)  NOT NULL DEFAULT 'Pendiente',
    MetodoPago         NVARCHAR(3)   NULL,
    FormaPago          NVARCHAR(3)   NULL,
    UsoCFDI            NVARCHAR(10)  NULL,
    RegimenFiscal      NVARCHAR(10)  NULL,
    EsFacturaGlobal    BIT           NOT NULL DEFAULT 0,
    GlobalPeriodicidad NVARCHAR(2)   NULL,
    GlobalMeses        NVARCHAR(2)   NULL,
    GlobalAnio         NVARCHAR(4)   NULL,
    IdVenta            INT           NULL
);
GO

IF OBJECT_ID(N'dbo.FacturasDetalle', N'U') IS NULL
CREATE TABLE dbo.FacturasDetalle (
    IdFacturaDetalle INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdFactura        INT            NOT NULL,
    ClaveProdServ    NVARCHAR(10)   NOT NULL,
    ClaveUnidad      NVARCHAR(10)   NOT NULL,
    Descripcion      NVARCHAR(1000) NOT NULL,
    Cantidad         DECIMAL(18,4)  NOT NULL,
    ValorUnitario    DECIMAL(18,6)  NOT NULL,
    Descuento        DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Importe          DECIMAL(18,2)  NOT NULL,
    IVA              DECIMAL(18,2)  NOT NULL,
    Total            DECIMAL(18,2)  NOT NULL
);
GO

-- ===================================================================================
-- Tablas que el programa lee y escribe y que ningún creador ni migración arma
-- ===================================================================================

-- Ubicaciones dentro del almacén y su asignación por artículo (UbicacionesService).
IF OBJECT_ID(N'dbo.UbicacionesAlmacen', N'U') IS NULL
CREATE TABLE dbo.UbicacionesAlmacen (
    IdUbicacion INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdAlmacen   INT           NOT NULL,
    Codigo      NVARCHAR(20)  NOT NULL,
    Nombre      NVARCHAR(100) NOT NULL,
    Orden       INT           NOT NULL DEFAULT 0,
    Activo      BIT           NOT NULL DEFAULT 1,
    CONSTRAINT UX_UbicacionesAlmacen_Codigo UNIQUE (IdAlmacen, Codigo)
);
GO

IF OBJECT_ID(N'dbo.ArticuloUbicacion', N'U') IS NULL
CREATE TABLE dbo.ArticuloUbicacion (
    IdArticuloUbicacion INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticulo          INT NOT NULL,
    IdAlmacen           INT NOT NULL,
    IdUbicacion         INT NOT NULL,
    EsPrincipal         BIT NOT NULL DEFAULT 0
);
GO

-- Categorías de tienda y sus cuentas contables por rol (CategoriaTiendaRepo).
IF OBJECT_ID(N'dbo.CategoriaTienda', N'U') IS NULL
CREATE TABLE dbo.CategoriaTienda (
    IdCategoriaTienda INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre            NVARCHAR(80)  NOT NULL,
    Descripcion       NVARCHAR(300) NULL,
    Orden             INT           NOT NULL DEFAULT 0,
    Activo            BIT           NOT NULL DEFAULT 1
);
GO

IF OBJECT_ID(N'dbo.CategoriaTiendaCuenta', N'U') IS NULL
CREATE TABLE dbo.CategoriaTiendaCuenta (
    IdCategoriaTiendaCuenta INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCategoriaTienda       INT          NOT NULL,
    Rol                     NVARCHAR(40) NOT NULL,
    Codigo                  NVARCHAR(30) NOT NULL
);
GO

-- Tasas de comisión bancaria por forma de pago y plazo (ComisionBancariaService).
IF OBJECT_ID(N'dbo.ComisionBancariaTasas', N'U') IS NULL
CREATE TABLE dbo.ComisionBancariaTasas (
    IdComisionBancariaTasa INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdFormaPago            INT           NOT NULL,
    PlazoMeses             INT           NOT NULL DEFAULT 0,
    TasaPct                DECIMAL(18,4) NOT NULL DEFAULT 0,
    VigenteDesde           DATE          NULL,
    VigenteHasta           DATE          NULL,
    Nota                   NVARCHAR(200) NULL,
    Orden                  INT           NOT NULL DEFAULT 0,
    Activo                 BIT           NOT NULL DEFAULT 1
);
GO

-- Órdenes de resurtido entre almacenes y sus renglones (OrdenResurtidoService).
IF OBJECT_ID(N'dbo.OrdenesResurtido', N'U') IS NULL
CREATE TABLE dbo.OrdenesResurtido (
    IdOrdenResurtido  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio             NVARCHAR(30)  NOT NULL,
    Fecha             DATETIME      NOT NULL DEFAULT GETDATE(),
    IdAlmacenSolicita INT           NOT NULL,
    IdAlmacenSurte    INT           NULL,
    IdUsuario         INT           NULL,
    Observaciones     NVARCHAR(500) NULL,
    Estatus           NVARCHAR(20)  NOT NULL DEFAULT 'Pendiente',
    FechaCierre       DATETIME      NULL,
    MotivoCierre      NVARCHAR(500) NULL
);
GO

IF OBJECT_ID(N'dbo.DetalleOrdenResurtido', N'U') IS NULL
CREATE TABLE dbo.DetalleOrdenResurtido (
    IdDetalleOrdenResurtido INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrdenResurtido        INT           NOT NULL,
    IdArticulo              INT           NOT NULL,
    CantidadPedida          DECIMAL(18,4) NOT NULL DEFAULT 0,
    CantidadSurtida         DECIMAL(18,4) NOT NULL DEFAULT 0
);
GO

-- Formas de pago que ofrece cada tienda (FormasPagoTiendaRepo); un renglón por pareja.
IF OBJECT_ID(N'dbo.FormaPagoTienda', N'U') IS NULL
CREATE TABLE dbo.FormaPagoTienda (
    IdFormaPago INT NOT NULL,
    IdTienda    INT NOT NULL,
    Activo      BIT NOT NULL DEFAULT 1,
    PRIMARY KEY (IdFormaPago, IdTienda)
);
GO

-- Grupos de control sanitario de medicamentos (GruposControlRepo).
IF OBJECT_ID(N'dbo.GruposControlSanitario', N'U') IS NULL
CREATE TABLE dbo.GruposControlSanitario (
    IdGrupo     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave       VARCHAR(20)   NOT NULL,
    Nombre      NVARCHAR(100) NOT NULL,
    Regimen     VARCHAR(20)   NOT NULL,
    Fundamento  NVARCHAR(150) NULL,
    Descripcion NVARCHAR(300) NULL,
    Orden       INT           NOT NULL DEFAULT 0,
    Activo      BIT           NOT NULL DEFAULT 1
);
GO

-- Reglas de agrupación de una oferta: familia, subfamilia o categoría (OfertasService).
IF OBJECT_ID(N'dbo.OfertasAgrupacion', N'U') IS NULL
CREATE TABLE dbo.OfertasAgrupacion (
    IdOfertaAgrupacion INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOferta           INT          NOT NULL,
    Ambito             NVARCHAR(20) NOT NULL,
    IdAmbito           INT          NOT NULL
);
GO

-- ===================================================================================
-- Vistas que el programa consulta. Cada una se crea cuando ya existen sus tablas; en una
-- base nueva, la de artículos queda para una pasada posterior
-- (Administración → Verificar / Reparar tablas), porque Unidades y Familias las arman
-- pasos posteriores a este script.
-- ===================================================================================

IF OBJECT_ID(N'dbo.vwAlmacenes', N'V') IS NULL AND OBJECT_ID(N'dbo.Almacenes', N'U') IS NOT NULL
    EXEC(N'CREATE VIEW dbo.vwAlmacenes AS SELECT * FROM dbo.Almacenes');
GO

IF OBJECT_ID(N'dbo.vwVentas', N'V') IS NULL AND OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
    EXEC(N'CREATE VIEW dbo.vwVentas AS SELECT * FROM dbo.Ventas');
GO

-- Artículos con el nombre de su unidad y de su familia.
IF OBJECT_ID(N'dbo.vwArticulos', N'V') IS NULL
   AND OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Unidades', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Familias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'IdUnidad') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'IdFamilia') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'UnidadNombre') IS NULL
   AND COL_LENGTH('dbo.Articulos', 'FamiliaNombre') IS NULL
    EXEC(N'CREATE VIEW dbo.vwArticulos AS
SELECT a.*, u.Nombre AS UnidadNombre, f.Nombre AS FamiliaNombre
FROM dbo.Articulos a
LEFT JOIN dbo.Unidades u ON u.IdUnidad = a.IdUnidad
LEFT JOIN dbo.Familias f ON f.IdFamilia = a.IdFamilia');
GO

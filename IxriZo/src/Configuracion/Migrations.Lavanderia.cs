/*
 * Database migration steps that create the laundry module's schema, fill in a tax key and index
 * for loyalty points, and add document columns to cash movements. Each method sends its T-SQL
 * batches through Exec with the same connection and transaction. Every batch first checks
 * OBJECT_ID, COL_LENGTH, sys.indexes, sys.foreign_keys or sys.extended_properties, so running a
 * step again changes nothing already in place. Inside V379 the order matters: tables come before
 * the foreign keys, indexes and RowGuid columns that depend on them. Screen registration comes
 * last and is skipped when the screen table is absent.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // =====================================================================
        // V379 — MÓDULO DE LAVANDERÍA. Recepción, lavado, listo, entrega y cobro.
        //
        // Idempotente: condicionado a OBJECT_ID. Corre bajo SqlTransaction (Exec lleva tx=).
        // =====================================================================

        internal static void V379_ModuloLavanderia(SqlConnection c, SqlTransaction tx)
        {
            // ---------- catálogo de estatus (configurable desde pantalla, NO hardcodeado) ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavEstatusOrden', N'U') IS NULL
CREATE TABLE dbo.LavEstatusOrden (
    IdEstatus     INT IDENTITY(1,1) NOT NULL,
    Nombre        NVARCHAR(60)      NOT NULL,
    Orden         INT               NOT NULL CONSTRAINT DF_LavEst_Orden   DEFAULT(0),
    -- Con el que NACE la orden al recibir la ropa. Debe haber exactamente uno marcado.
    EsInicial     BIT               NOT NULL CONSTRAINT DF_LavEst_Inicial DEFAULT(0),
    -- 'Ya se puede entregar'. Es el que dispara el aviso al cliente.
    EsListo       BIT               NOT NULL CONSTRAINT DF_LavEst_Listo   DEFAULT(0),
    -- FINAL y el que COBRA. Sin uno marcado, la entrega no encuentra a dónde ir.
    EsEntregado   BIT               NOT NULL CONSTRAINT DF_LavEst_Entreg  DEFAULT(0),
    -- FINAL y NO cobra.
    EsCancelado   BIT               NOT NULL CONSTRAINT DF_LavEst_Canc    DEFAULT(0),
    -- #RRGGBB de la columna del tablero. Vacío = el tablero elige.
    Color         NVARCHAR(9)       NULL,
    Activo        BIT               NOT NULL CONSTRAINT DF_LavEst_Activo  DEFAULT(1),
    CONSTRAINT PK_LavEstatusOrden PRIMARY KEY (IdEstatus)
);");
            // Seeds five default statuses only when the table has no rows at all. A catalog the
            // user has already edited, even one where a default was deleted, is never refilled on
            // a rerun. The seed marks exactly one row for each of EsInicial, EsListo, EsEntregado
            // and EsCancelado, which meets the column comments' rule of one initial status and one
            // delivering status. Orden runs 10, 20, 30, 40, 50, so a new status can take a value
            // between two others, such as 25 between 'En proceso' and 'Listo', without
            // renumbering.
            Exec(c, tx,
                @"
IF OBJECT_ID(N'dbo.LavEstatusOrden', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.LavEstatusOrden)
BEGIN
    INSERT INTO dbo.LavEstatusOrden (Nombre, Orden, EsInicial, EsListo, EsEntregado, EsCancelado, Color)
    VALUES (N'Recibido',   10, 1, 0, 0, 0, N'#5B8FF9'),
           (N'En proceso', 20, 0, 0, 0, 0, N'#F6BD16'),
           (N'Listo',      30, 0, 1, 0, 0, N'#5AD8A6'),
           (N'Entregado',  40, 0, 0, 1, 0, N'#8C8C8C'),
           (N'Cancelado',  50, 0, 0, 0, 1, N'#E8684A');
END");

            // ---------- catálogo de servicios + SUS TARIFAS POR VOLUMEN ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavTiposServicio', N'U') IS NULL
CREATE TABLE dbo.LavTiposServicio (
    IdTipoServicio    INT IDENTITY(1,1) NOT NULL,
    Nombre            NVARCHAR(80)      NOT NULL,
    -- 1=PorPeso (báscula)  2=PorPieza  3=PorArea (m2). Es ESTRUCTURAL: cambia la aritmética.
    ModoCobro         TINYINT           NOT NULL CONSTRAINT DF_LavSrv_Modo     DEFAULT(1),
    -- Artículo con el que se asienta el renglón. Es un artículo de VERDAD (con ManejaInventario=0)
    -- para que el cobro, el ticket, el corte y el CFDI lo traten como cualquier otro renglón: un
    -- importe que viviera aparte habría que sumarlo a mano en esos cuatro lugares.
    IdArticulo        INT               NULL,
    -- Mínimo facturable EN CANTIDAD (3 kg), jamás en dinero: expresarlo inflando el precio deja un
    -- renglón que declara un precio unitario que no es el de la lista.
    CantidadMinima    DECIMAL(18,3)     NOT NULL CONSTRAINT DF_LavSrv_Minimo   DEFAULT(0),
    -- Escalón de cantidad (0.5 kg). 0 = se cobra lo capturado.
    EscalonCantidad   DECIMAL(18,3)     NOT NULL CONSTRAINT DF_LavSrv_Escalon  DEFAULT(0),
    -- 1=EscalonIniciado  2=Exacto  3=Cercano
    ModoRedondeo      TINYINT           NOT NULL CONSTRAINT DF_LavSrv_Redondeo DEFAULT(1),
    -- Recargo por urgencia. Sale en su PROPIO renglón, nunca inflando el precio del servicio.
    RecargoExpressPct  DECIMAL(18,2)    NOT NULL CONSTRAINT DF_LavSrv_ExpPct   DEFAULT(0),
    RecargoExpressFijo DECIMAL(18,2)    NOT NULL CONSTRAINT DF_LavSrv_ExpFijo  DEFAULT(0),
    ConceptoExpress   NVARCHAR(80)      NOT NULL CONSTRAINT DF_LavSrv_ExpTxt   DEFAULT(N''),
    -- Días que se suman a hoy para proponer la fecha prometida. 0 = mismo día.
    DiasPromesa       INT               NOT NULL CONSTRAINT DF_LavSrv_Dias     DEFAULT(0),
    Activo            BIT               NOT NULL CONSTRAINT DF_LavSrv_Activo   DEFAULT(1),
    CONSTRAINT PK_LavTiposServicio PRIMARY KEY (IdTipoServicio)
);");
            // Volume tiers per service. Each row gives a unit price starting at DesdeCantidad, and
            // the row stores no upper bound. The foreign key to LavTiposServicio is declared in
            // the next batch rather than here, so it is also added when this table already existed
            // from an earlier run without it. Several tiers with the same DesdeCantidad for one
            // service are not rejected by any constraint in this migration.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavServicioRangos', N'U') IS NULL
CREATE TABLE dbo.LavServicioRangos (
    IdRango           INT IDENTITY(1,1) NOT NULL,
    IdTipoServicio    INT               NOT NULL,
    DesdeCantidad     DECIMAL(18,3)     NOT NULL CONSTRAINT DF_LavRng_Desde   DEFAULT(0),
    PrecioUnitario    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavRng_Precio  DEFAULT(0),
    CONSTRAINT PK_LavServicioRangos PRIMARY KEY (IdRango)
);");
            // Looks the constraint up by name only, so a foreign key on the same column under
            // another name would not stop this one from being added. SQL Server checks existing
            // rows when a constraint is added this way. A tier pointing at a service that does not
            // exist therefore makes this ALTER fail.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavServicioRangos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavTiposServicio', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavRango_Servicio')
    ALTER TABLE dbo.LavServicioRangos
        ADD CONSTRAINT FK_LavRango_Servicio FOREIGN KEY (IdTipoServicio)
            REFERENCES dbo.LavTiposServicio(IdTipoServicio);");

            // ---------- catálogos auxiliares ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavTiposPrenda', N'U') IS NULL
CREATE TABLE dbo.LavTiposPrenda (
    IdTipoPrenda  INT IDENTITY(1,1) NOT NULL,
    Nombre        NVARCHAR(80)      NOT NULL,
    Activo        BIT               NOT NULL CONSTRAINT DF_LavPrn_Activo DEFAULT(1),
    CONSTRAINT PK_LavTiposPrenda PRIMARY KEY (IdTipoPrenda)
);");
            // Defects catalog holding only a name and an Activo flag. No table created by this
            // migration has a column that refers to it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavDefectos', N'U') IS NULL
CREATE TABLE dbo.LavDefectos (
    IdDefecto     INT IDENTITY(1,1) NOT NULL,
    Nombre        NVARCHAR(80)      NOT NULL,
    Activo        BIT               NOT NULL CONSTRAINT DF_LavDef_Activo DEFAULT(1),
    CONSTRAINT PK_LavDefectos PRIMARY KEY (IdDefecto)
);");
            // Storage locations catalog. LavOrdenes.IdUbicacion holds its id, but no foreign key
            // between the two is created here. The database therefore does not reject an order
            // that points at a missing or retired location.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavUbicaciones', N'U') IS NULL
CREATE TABLE dbo.LavUbicaciones (
    IdUbicacion   INT IDENTITY(1,1) NOT NULL,
    Nombre        NVARCHAR(80)      NOT NULL,
    Activo        BIT               NOT NULL CONSTRAINT DF_LavUbi_Activo DEFAULT(1),
    CONSTRAINT PK_LavUbicaciones PRIMARY KEY (IdUbicacion)
);");

            // ---------- la orden ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NULL
CREATE TABLE dbo.LavOrdenes (
    IdOrden           INT IDENTITY(1,1) NOT NULL,
    Folio             NVARCHAR(30)      NOT NULL,
    IdTienda          INT               NULL,
    IdCaja            INT               NULL,
    -- El cliente con ficha (para crédito y estado de cuenta) O el de mostrador, que no la tiene y
    -- al que no se le va a dar de alta una ficha por tres camisas. Los dos caminos son legítimos y
    -- por eso conviven: sin el nombre suelto, el mostrador teclearía clientes basura en el padrón.
    IdCliente         INT               NULL,
    NombreCliente     NVARCHAR(150)     NOT NULL CONSTRAINT DF_LavOrd_Nombre  DEFAULT(N''),
    TelefonoCliente   NVARCHAR(30)      NULL,
    FechaRecepcion    DATETIME          NOT NULL,
    -- Lo que se le prometió al cliente. Es el campo más consultado del módulo.
    FechaPrometida    DATETIME          NULL,
    FechaEntrega      DATETIME          NULL,
    IdEstatus         INT               NULL,
    EsExpress         BIT               NOT NULL CONSTRAINT DF_LavOrd_Express  DEFAULT(0),
    IdUbicacion       INT               NULL,
    Observaciones     NVARCHAR(300)     NULL,
    Subtotal          DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavOrd_Subtotal DEFAULT(0),
    Descuento         DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavOrd_Desc     DEFAULT(0),
    IVA               DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavOrd_Iva      DEFAULT(0),
    Total             DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavOrd_Total    DEFAULT(0),
    -- Lo que ya pagó al recibir. El ASIENTO del anticipo NO vive aquí: va como abono en
    -- dbo.MovimientosClientes, que es el único libro de cuentas por cobrar. Esta columna es el
    -- espejo para la pantalla, igual que Clientes.SaldoActual.
    Anticipo          DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavOrd_Anticipo DEFAULT(0),
    -- NULL hasta que se cobra. CANDADO contra el doble cobro (ver encabezado), no una bandera.
    IdVenta           INT               NULL,
    IdUsuarioRecibe   INT               NULL,
    IdUsuarioEntrega  INT               NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_LavOrd_Activo   DEFAULT(1),
    CONSTRAINT PK_LavOrdenes PRIMARY KEY (IdOrden)
);");

            // ---------- renglones de servicio ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDetalle', N'U') IS NULL
CREATE TABLE dbo.LavOrdenDetalle (
    IdDetalle         INT IDENTITY(1,1) NOT NULL,
    IdOrden           INT               NOT NULL,
    Linea             INT               NOT NULL CONSTRAINT DF_LavDet_Linea    DEFAULT(1),
    IdTipoServicio    INT               NULL,
    IdArticulo        INT               NOT NULL,
    Descripcion       NVARCHAR(200)     NOT NULL CONSTRAINT DF_LavDet_Desc     DEFAULT(N''),
    -- Lo que marcó la báscula o contó el mostrador. Se guarda APARTE de la cobrable para poder
    -- explicarle al cliente por qué su bolsa de 2.4 kg dice 3: sin las dos, el renglón parece
    -- un error de captura y no la aplicación del mínimo.
    CantidadCapturada DECIMAL(18,3)     NOT NULL CONSTRAINT DF_LavDet_CantCap  DEFAULT(0),
    -- La que se cobra y la que viaja a DetalleVentas: ya escalonada, elevada al mínimo y
    -- redondeada a los 3 decimales que caben allá.
    Cantidad          DECIMAL(18,3)     NOT NULL CONSTRAINT DF_LavDet_Cant     DEFAULT(0),
    -- SNAPSHOT del precio al RECIBIR. Sin él, subirle el precio al kilo el jueves recalcularía la
    -- ropa que entró el lunes y el cliente pagaría un precio que no existía cuando dejó su bolsa.
    PrecioUnitario    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavDet_Precio   DEFAULT(0),
    Importe           DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavDet_Importe  DEFAULT(0),
    EsRecargoExpress  BIT               NOT NULL CONSTRAINT DF_LavDet_Express  DEFAULT(0),
    Notas             NVARCHAR(200)     NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_LavDet_Activo   DEFAULT(1),
    CONSTRAINT PK_LavOrdenDetalle PRIMARY KEY (IdDetalle)
);");
            // Ties each detail line to its order. Under the default NO ACTION rule, deleting an
            // order that still has lines is rejected. Both tables carry an Activo flag for
            // retiring rows instead of deleting them. As with the tiers, orphan lines already
            // present would make this ALTER fail.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDetalle', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavDetalle_Orden')
    ALTER TABLE dbo.LavOrdenDetalle
        ADD CONSTRAINT FK_LavDetalle_Orden FOREIGN KEY (IdOrden)
            REFERENCES dbo.LavOrdenes(IdOrden);");

            // ---------- bitácora de estatus ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenHistorial', N'U') IS NULL
CREATE TABLE dbo.LavOrdenHistorial (
    IdHistorial   INT IDENTITY(1,1) NOT NULL,
    IdOrden       INT               NOT NULL,
    IdEstatus     INT               NULL,
    Fecha         DATETIME          NOT NULL CONSTRAINT DF_LavHis_Fecha DEFAULT(GETDATE()),
    IdUsuario     INT               NULL,
    Nota          NVARCHAR(200)     NULL,
    CONSTRAINT PK_LavOrdenHistorial PRIMARY KEY (IdHistorial)
);");
            // Same link for the status log. History rows cannot point at an order that does not
            // exist, and an order with history cannot be deleted while its rows remain. Fecha
            // defaults to GETDATE(), so an insert that omits it records the server's clock, not
            // the client's.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenHistorial', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavHistorial_Orden')
    ALTER TABLE dbo.LavOrdenHistorial
        ADD CONSTRAINT FK_LavHistorial_Orden FOREIGN KEY (IdOrden)
            REFERENCES dbo.LavOrdenes(IdOrden);");

            // El folio le sale al cliente en el ticket y lo dicta para localizar su ropa: dos
            // órdenes con el mismo es que acaban de llamar a un perfecto desconocido. UQ con filtro
            // para no obligarlo a NULL/vacío en las filas que no lo usan.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UQ_LavOrdenes_Folio' AND object_id = OBJECT_ID('dbo.LavOrdenes'))
    CREATE UNIQUE INDEX UQ_LavOrdenes_Folio ON dbo.LavOrdenes(Folio) WHERE Folio <> '';");
            // Filtered index over the promised dates of orders that are neither delivered nor
            // retired. An order drops out of it as soon as FechaEntrega gets a value or Activo
            // goes to 0. For SQL Server to use it, a query's predicate must fall within
            // FechaEntrega IS NULL AND Activo = 1. Pending orders with no FechaPrometida are still
            // indexed, under a NULL key.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavOrdenes_Pendientes' AND object_id = OBJECT_ID('dbo.LavOrdenes'))
    CREATE INDEX IX_LavOrdenes_Pendientes ON dbo.LavOrdenes(FechaPrometida)
        WHERE FechaEntrega IS NULL AND Activo = 1;");
            // Reception date comes first and store second. A date range seeks on the leading
            // column and the store is filtered within that range. A search by store alone cannot
            // seek on this index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavOrdenes_FechaTienda' AND object_id = OBJECT_ID('dbo.LavOrdenes'))
    CREATE INDEX IX_LavOrdenes_FechaTienda ON dbo.LavOrdenes(FechaRecepcion, IdTienda);");
            // Lookup by customer phone. The column is nullable and the index is not filtered, so
            // orders without a phone are indexed too, all under NULL.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavOrdenes_Telefono' AND object_id = OBJECT_ID('dbo.LavOrdenes'))
    CREATE INDEX IX_LavOrdenes_Telefono ON dbo.LavOrdenes(TelefonoCliente);");
            // SQL Server does not index a foreign key column on its own. Without this index,
            // reading the lines of one order, or the FK check when an order is deleted, would scan
            // the whole detail table.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDetalle', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavDetalle_Orden' AND object_id = OBJECT_ID('dbo.LavOrdenDetalle'))
    CREATE INDEX IX_LavDetalle_Orden ON dbo.LavOrdenDetalle(IdOrden);");
            // IdOrden followed by Fecha lets one order's status trail be read already in date
            // order. It also serves the FK check against LavOrdenes, as the previous index does
            // for detail lines.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenHistorial', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavHistorial_Orden' AND object_id = OBJECT_ID('dbo.LavOrdenHistorial'))
    CREATE INDEX IX_LavHistorial_Orden ON dbo.LavOrdenHistorial(IdOrden, Fecha);");
            // Keeps the tiers of one service ordered by their starting quantity. For example, for
            // service 1 the rows starting at 0, 5 and 10 come back in that order without a sort.
            // This index is not unique, so it does not block duplicate starting quantities.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavServicioRangos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavRangos_Servicio' AND object_id = OBJECT_ID('dbo.LavServicioRangos'))
    CREATE INDEX IX_LavRangos_Servicio ON dbo.LavServicioRangos(IdTipoServicio, DesdeCantidad);");

            // ---------- sync: RowGuid en todas las tablas del módulo ----------
            foreach (string t in new[]
            {
                "LavEstatusOrden", "LavTiposPrenda", "LavDefectos", "LavUbicaciones",
                "LavTiposServicio", "LavServicioRangos",
                "LavOrdenes", "LavOrdenDetalle", "LavOrdenHistorial"
            })
            {
                // Adds a nullable RowGuid column with NEWID() as its default to each module table.
                // SQL Server applies a new default to existing rows only for NOT NULL columns or
                // with WITH VALUES. Rows already present therefore keep NULL, and only rows
                // inserted later receive a GUID. The default constraint's name is built from the
                // table name, so each of the nine tables gets its own name and none collide.
                Exec(c, tx, $"\r\nIF OBJECT_ID(N'dbo.{t}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{t}','RowGuid') IS NULL\r\n    ALTER TABLE dbo.{t} ADD RowGuid UNIQUEIDENTIFIER NULL CONSTRAINT DF_{t}_RowGuid DEFAULT NEWID();");
                // Unique index on RowGuid, filtered to non-NULL values so that the rows left NULL
                // by the previous batch do not clash with each other. The batch checks that the
                // column exists first, so when a table is missing both batches skip it without
                // error. Two rows already sharing a GUID would make the index creation fail.
                Exec(c, tx, $"\r\nIF OBJECT_ID(N'dbo.{t}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{t}','RowGuid') IS NOT NULL\r\n   AND NOT EXISTS (SELECT 1 FROM sys.indexes\r\n                   WHERE name = N'UX_{t}_RowGuid' AND object_id = OBJECT_ID(N'dbo.{t}'))\r\n    CREATE UNIQUE NONCLUSTERED INDEX UX_{t}_RowGuid ON dbo.{t} (RowGuid) WHERE RowGuid IS NOT NULL;");
            }

            // ---------- pantallas ----------
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Reached only when TablaExisteMig found VistasPersonalizadas. Each screen is inserted
            // once, keyed on nombre_vista. If a row with that name already exists it is left
            // alone, so changes to its label, order or forms survive reruns. The four screens
            // share orden_modulo 60 and take orden_item 10, 20, 30 and 40. Both form columns name
            // the same form.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavRecepcion')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Recepción de ropa',N'LavRecepcion',N'LavOrdenes',N'EDICION',1,60,10,N'FrmRecepcionLavanderia',N'FrmRecepcionLavanderia');");
            // Delivery and charge screen, item 20, built over LavOrdenes like reception. The
            // permission batch below gives it FUNC_LAV_ENTREGA, but only when the permiso column
            // exists and this row has no permission yet.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavEntrega')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Entrega y cobro',N'LavEntrega',N'LavOrdenes',N'EDICION',1,60,20,N'FrmEntregaLavanderia',N'FrmEntregaLavanderia');");
            // Services and tariffs screen, item 30, with LavTiposServicio as its source table.
            // When assigned below, its permission is FUNC_LAV_TARIFAS.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavServicios')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Servicios y tarifas',N'LavServicios',N'LavTiposServicio',N'EDICION',1,60,30,N'FrmServiciosLavanderia',N'FrmServiciosLavanderia');");
            // Catalogs screen, item 40, with LavEstatusOrden as its tabla_origen. This is the last
            // insert before the permission batch. That batch fills permiso only where it is NULL
            // or empty, so a permission set by hand is kept.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavCatalogos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Catálogos',N'LavCatalogos',N'LavEstatusOrden',N'EDICION',1,60,40,N'FrmCatalogosLavanderia',N'FrmCatalogosLavanderia');");

            // Columna `permiso`: puede no existir todavía, así que su presencia se revisa aquí.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
BEGIN
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_RECEPCION'
     WHERE nombre_vista = N'LavRecepcion' AND ISNULL(permiso, N'') = N'';

    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_ENTREGA'
     WHERE nombre_vista = N'LavEntrega'   AND ISNULL(permiso, N'') = N'';

    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_TARIFAS'
     WHERE nombre_vista = N'LavServicios' AND ISNULL(permiso, N'') = N'';

    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_CATALOGOS'
     WHERE nombre_vista = N'LavCatalogos' AND ISNULL(permiso, N'') = N'';
END");
        }

        // =====================================================================
        // V380 — Puntos de lealtad y remate: CIMIENTOS.
        //
        // 1) La forma de pago 'Puntos' puede no tener clave SAT. Se le da '05' (Monedero
        //    electrónico) SOLO donde la clave está vacía: jamás se sobreescribe una clave que ya
        //    existía.
        // 2) Índice por (IdCliente, Fecha) para consultar el saldo de puntos del cliente.
        // 3) Se documenta que PuntosClientes.FechaExpiracion NO se usa: el vencimiento se deriva
        //    por FIFO y guardarlo lo congelaría.
        //
        // Idempotente: todo condicionado (existe columna / existe índice / existe propiedad).
        // Corre bajo SqlTransaction: Exec recibe tx.
        // =====================================================================
        internal static void V380_PuntosLealtadRemate(SqlConnection c, SqlTransaction tx)
        {
            // --- 1. Clave SAT de la forma de pago 'Puntos' → '05' Monedero electrónico ---
            // Se busca la columna real (ClaveSAT / ClaveSat / Clave) porque difiere entre BDs; si
            // hubiera varias candidatas se usa la primera y, acotado a Clave vacía, no pisa nada.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
BEGIN
    DECLARE @colClave SYSNAME = NULL;
    IF COL_LENGTH('dbo.FormasPago','ClaveSAT')     IS NOT NULL SET @colClave = N'ClaveSAT';
    ELSE IF COL_LENGTH('dbo.FormasPago','ClaveSat') IS NOT NULL SET @colClave = N'ClaveSat';
    ELSE IF COL_LENGTH('dbo.FormasPago','Clave')    IS NOT NULL SET @colClave = N'Clave';

    IF @colClave IS NOT NULL
    BEGIN
        DECLARE @sql NVARCHAR(MAX) =
            N'UPDATE dbo.FormasPago SET ' + QUOTENAME(@colClave) + N' = N''05''
               WHERE Nombre = N''Puntos'' AND ISNULL(' + QUOTENAME(@colClave) + N', N'''') = N'''';';
        EXEC sp_executesql @sql;
    END
END");

            // --- 2. Índice de consulta del saldo por cliente ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PuntosClientes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_PuntosClientes_Cliente_Fecha'
                     AND object_id = OBJECT_ID(N'dbo.PuntosClientes'))
    CREATE INDEX IX_PuntosClientes_Cliente_Fecha
        ON dbo.PuntosClientes (IdCliente, Fecha) INCLUDE (Puntos, Concepto, Activo);");

            // --- 3. Documentar FechaExpiracion (inerte, NO borrar) ---
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosClientes','FechaExpiracion') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.extended_properties
                   WHERE major_id = OBJECT_ID(N'dbo.PuntosClientes')
                     AND minor_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.PuntosClientes'),'FechaExpiracion','ColumnId')
                     AND name = N'MS_Description')
    EXEC sys.sp_addextendedproperty
        @name = N'MS_Description',
        @value = N'NO SE USA: siempre NULL. El vencimiento se DERIVA por FIFO con la vigencia vigente (PUNTOS_DIAS_VIGENCIA); guardarlo aquí lo congelaría con la vigencia del día de la acumulación y dejaría de coincidir con lo que vence el job.',
        @level0type = N'SCHEMA', @level0name = N'dbo',
        @level1type = N'TABLE',  @level1name = N'PuntosClientes',
        @level2type = N'COLUMN', @level2name = N'FechaExpiracion';");
        }

        // =====================================================================
        // V381 — Documento del movimiento de caja.
        //
        // EL CAMBIO
        //   Columnas aditivas en dbo.movimientos_caja, NULL por defecto (id_documento y
        //   origen_documento), y un índice que NO es único sobre ambas.
        //
        // SIN RELLENO RETROACTIVO
        //   Las filas históricas se quedan en NULL y eso significa "no reintegrado", que es la
        //   dirección segura.
        //
        // Corre bajo SqlTransaction: Exec recibe tx.
        // =====================================================================
        internal static void V381_MovimientoCajaDocumento(SqlConnection c, SqlTransaction tx)
        {
            // ---------- columnas ----------
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
        ALTER TABLE dbo.movimientos_caja ADD id_documento INT NULL;

    IF COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NULL
        ALTER TABLE dbo.movimientos_caja ADD origen_documento NVARCHAR(30) NULL;
END");

            // ---------- índice por documento ----------
            // Filtrado a las filas con documento para que las anteriores a V381 (todas en NULL) no
            // inflen el índice sin aportar nada: ninguna de ellas podrá coincidir con un documento.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_movimientos_caja_documento'
                     AND object_id = OBJECT_ID(N'dbo.movimientos_caja'))
    CREATE INDEX IX_movimientos_caja_documento
        ON dbo.movimientos_caja (id_documento, origen_documento)
        INCLUDE (id_forma_pago, tipo_movimiento, monto)
        WHERE id_documento IS NOT NULL;");

            // ---------- documentación de la columna ----------
            Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.extended_properties
                   WHERE major_id = OBJECT_ID(N'dbo.movimientos_caja')
                     AND minor_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.movimientos_caja'),'id_documento','ColumnId')
                     AND name = N'MS_Description')
    EXEC sys.sp_addextendedproperty
        @name = N'MS_Description',
        @value = N'Documento contra el que se hizo el movimiento (con origen_documento). NULL en las filas anteriores a V381 y en los retiros/incrementos capturados a mano: NO se rellenó hacia atrás porque amarrarlas adivinando por el texto del motivo podría dar un ticket por reintegrado y dejar al cliente sin su dinero. Sin documento = no reintegrado, que es la dirección segura.',
        @level0type = N'SCHEMA', @level0name = N'dbo',
        @level1type = N'TABLE',  @level1name = N'movimientos_caja',
        @level2type = N'COLUMN', @level2name = N'id_documento';");
        }
    }
}

/*
 * Schema migrations 220 to 233 for a SQL Server database, each taking an open SqlConnection and
 * SqlTransaction and passing T-SQL batches to Exec. Table, column and index changes are guarded
 * inside the SQL by OBJECT_ID, COL_LENGTH or sys.indexes checks, so running a step again leaves
 * the schema unchanged. V231, V232 and V233 also check from C# and return early. Steps 220 to 230
 * build the production tables: work centers, recipes, orders with their inputs, outputs, costs and
 * operations, accounting entries and scrap causes. ALTERs on tables created by V220 are skipped if
 * those tables are absent. V232 and V233 regroup and reorder menu rows, and both skip once
 * MenuYaConsolidado finds the final groups.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Catálogo de migraciones de esquema a aplicar en la BD remota.
    /// IMPORTANTE: cada migración debe ser IDEMPOTENTE (IF NOT EXISTS / COL_LENGTH).
    /// </summary>
    internal static partial class Migrations
    {
        // -------------------------------- 220 -----------------------------
        // Modulo Produccion: tablas nuevas.
        internal static void V220_ModuloProduccion(SqlConnection c, SqlTransaction tx)
        {
            // CentrosTrabajo is created first because OrdenProduccionCostos, created at the end of
            // this method, declares a foreign key to it. Each CREATE is guarded by OBJECT_ID(...,
            // 'U'), so on a rerun it is skipped and existing data stays. A table that already
            // exists with other columns is left as it is. An insert that gives only Nombre yields
            // an active center whose CostoHora is 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CentrosTrabajo', N'U') IS NULL
CREATE TABLE dbo.CentrosTrabajo (
    IdCentroTrabajo INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave           NVARCHAR(30)      NULL,
    Nombre          NVARCHAR(120)     NOT NULL,
    CostoHora       DECIMAL(18,4)     NOT NULL CONSTRAINT DF_CentrosTrabajo_CostoHora DEFAULT(0),
    IdTienda        INT               NULL,
    Activo          BIT               NOT NULL CONSTRAINT DF_CentrosTrabajo_Activo DEFAULT(1)
);");
            // Recipes reference dbo.Articulos through FK_RecetasProduccion_Articulo, so this batch
            // fails if Articulos does not exist. Version and RendimientoBase start at 1, and
            // FechaAlta takes GETDATE() when it is not given. The unique index sent next counts
            // only rows with Activa = 1. Product 10 may hold version 1 inactive and version 2
            // active, but activating version 1 while version 2 is active raises a duplicate-key
            // error. That index batch checks sys.indexes by name and object_id, so the index is
            // created only once, after this CREATE has completed.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetasProduccion', N'U') IS NULL
CREATE TABLE dbo.RecetasProduccion (
    IdReceta        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticuloPT    INT               NOT NULL,
    Version         INT               NOT NULL CONSTRAINT DF_RecetasProduccion_Version DEFAULT(1),
    Nombre          NVARCHAR(150)     NULL,
    RendimientoBase DECIMAL(18,4)     NOT NULL CONSTRAINT DF_RecetasProduccion_Rend DEFAULT(1),
    IdUnidadRend    INT               NULL,
    Activa          BIT               NOT NULL CONSTRAINT DF_RecetasProduccion_Activa DEFAULT(1),
    FechaAlta       DATETIME          NOT NULL CONSTRAINT DF_RecetasProduccion_Fecha DEFAULT(GETDATE()),
    Notas           NVARCHAR(500)     NULL,
    CONSTRAINT FK_RecetasProduccion_Articulo FOREIGN KEY (IdArticuloPT) REFERENCES dbo.Articulos(IdArticulo)
);");
            // Solo una receta ACTIVA por PT (índice filtrado).
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetasProduccion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_RecetasProduccion_PT_Activa'
                   AND object_id = OBJECT_ID('dbo.RecetasProduccion'))
    CREATE UNIQUE INDEX UX_RecetasProduccion_PT_Activa
        ON dbo.RecetasProduccion(IdArticuloPT) WHERE Activa = 1;");
            // Each detail row belongs to one recipe through FK_RecetaDet_Receta, so this table
            // must come after RecetasProduccion. A line can point to an article through
            // IdArticuloInsumo or to another recipe through IdRecetaSub. Both columns are
            // nullable, and only IdArticuloInsumo is tied to Articulos by a foreign key. MermaPct
            // is DECIMAL(9,4), so values up to 99999.9999 fit.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetaProduccionDetalle', N'U') IS NULL
CREATE TABLE dbo.RecetaProduccionDetalle (
    IdDetalle        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdReceta         INT               NOT NULL,
    IdArticuloInsumo INT               NULL,
    IdRecetaSub      INT               NULL,
    Cantidad         DECIMAL(18,4)     NOT NULL CONSTRAINT DF_RecetaProduccionDetalle_Cant DEFAULT(0),
    IdUnidad         INT               NULL,
    MermaPct         DECIMAL(9,4)      NOT NULL CONSTRAINT DF_RecetaProduccionDetalle_Merma DEFAULT(0),
    Orden            INT               NOT NULL CONSTRAINT DF_RecetaProduccionDetalle_Orden DEFAULT(0),
    CONSTRAINT FK_RecetaDet_Receta   FOREIGN KEY (IdReceta)         REFERENCES dbo.RecetasProduccion(IdReceta),
    CONSTRAINT FK_RecetaDet_Articulo FOREIGN KEY (IdArticuloInsumo) REFERENCES dbo.Articulos(IdArticulo)
);");
            // A new order starts in Estado 'Planeada', with both quantities and all four real
            // costs at 0. Both warehouse ids are required, while IdReceta and the dates are
            // optional. The unique index sent next covers (IdTienda, Folio) only where IdTienda IS
            // NOT NULL. Two orders of store 3 cannot share folio 'OP-1', but orders without a
            // store may repeat it. The three tables that follow reference IdOrden, so this one
            // must be created before them.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NULL
CREATE TABLE dbo.OrdenesProduccion (
    IdOrden            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio              NVARCHAR(30)      NOT NULL,
    IdArticuloPT       INT               NOT NULL,
    IdReceta           INT               NULL,
    CantidadPlaneada   DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CantPlan DEFAULT(0),
    CantidadProducida  DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CantProd DEFAULT(0),
    IdAlmacenInsumos   INT               NOT NULL,
    IdAlmacenPT        INT               NOT NULL,
    IdTienda           INT               NULL,
    Estado             NVARCHAR(20)      NOT NULL CONSTRAINT DF_OrdProd_Estado DEFAULT(N'Planeada'),
    FechaPlan          DATETIME          NULL,
    FechaInicio        DATETIME          NULL,
    FechaFin           DATETIME          NULL,
    IdUsuario          INT               NULL,
    CostoMaterialReal  DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CostoMat DEFAULT(0),
    CostoMOReal        DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CostoMO DEFAULT(0),
    CostoIndirectoReal DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CostoInd DEFAULT(0),
    CostoTotalReal     DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OrdProd_CostoTot DEFAULT(0),
    Observaciones      NVARCHAR(500)     NULL,
    CONSTRAINT FK_OrdenesProduccion_Articulo FOREIGN KEY (IdArticuloPT) REFERENCES dbo.Articulos(IdArticulo)
);");
            // Folio único por tienda.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_OrdenesProduccion_Tienda_Folio'
                   AND object_id = OBJECT_ID('dbo.OrdenesProduccion'))
    CREATE UNIQUE INDEX UX_OrdenesProduccion_Tienda_Folio
        ON dbo.OrdenesProduccion(IdTienda, Folio) WHERE IdTienda IS NOT NULL;");
            // Each input line needs an existing order and article, enforced by its two foreign
            // keys. Quantities and costs default to 0, and the table itself does not derive
            // CostoTotal from quantity and unit cost. IdLoteConsumido is nullable and has no
            // foreign key.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionInsumos', N'U') IS NULL
CREATE TABLE dbo.OrdenProduccionInsumos (
    IdDetalle         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrden           INT               NOT NULL,
    IdArticuloInsumo  INT               NOT NULL,
    CantidadPlaneada  DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPInsumos_CantPlan DEFAULT(0),
    CantidadConsumida DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPInsumos_CantCons DEFAULT(0),
    CostoUnitario     DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPInsumos_CostoU DEFAULT(0),
    CostoTotal        DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPInsumos_CostoT DEFAULT(0),
    IdLoteConsumido   INT               NULL,
    CONSTRAINT FK_OPInsumos_Orden    FOREIGN KEY (IdOrden)          REFERENCES dbo.OrdenesProduccion(IdOrden),
    CONSTRAINT FK_OPInsumos_Articulo FOREIGN KEY (IdArticuloInsumo) REFERENCES dbo.Articulos(IdArticulo)
);");
            // This is a non-unique index on IdOrden for reading an order's inputs. The sys.indexes
            // check by name and object_id keeps a rerun from creating it twice.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionInsumos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_OPInsumos_Orden'
                   AND object_id = OBJECT_ID('dbo.OrdenProduccionInsumos'))
    CREATE INDEX IX_OPInsumos_Orden ON dbo.OrdenProduccionInsumos(IdOrden);");
            // Tipo defaults to 'PT', so an output row inserted without Tipo is recorded as
            // finished product. IdOrden and IdArticulo both carry foreign keys, while
            // IdLoteGenerado is a nullable id without one.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionResultados', N'U') IS NULL
CREATE TABLE dbo.OrdenProduccionResultados (
    IdResultado    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrden        INT               NOT NULL,
    IdArticulo     INT               NOT NULL,
    Tipo           NVARCHAR(20)      NOT NULL CONSTRAINT DF_OPResultados_Tipo DEFAULT(N'PT'),
    Cantidad       DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPResultados_Cant DEFAULT(0),
    CostoUnitario  DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPResultados_CostoU DEFAULT(0),
    IdLoteGenerado INT               NULL,
    CONSTRAINT FK_OPResultados_Orden    FOREIGN KEY (IdOrden)    REFERENCES dbo.OrdenesProduccion(IdOrden),
    CONSTRAINT FK_OPResultados_Articulo FOREIGN KEY (IdArticulo) REFERENCES dbo.Articulos(IdArticulo)
);");
            // This index uses the same guarded pattern as the inputs index, here on
            // OrdenProduccionResultados.IdOrden.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionResultados', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_OPResultados_Orden'
                   AND object_id = OBJECT_ID('dbo.OrdenProduccionResultados'))
    CREATE INDEX IX_OPResultados_Orden ON dbo.OrdenProduccionResultados(IdOrden);");
            // Cost lines default to Tipo 'MO'. IdCentroTrabajo and Horas are nullable, so a line
            // may carry only a Monto. FK_OPCostos_Centro needs CentrosTrabajo, which this method
            // creates first.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionCostos', N'U') IS NULL
CREATE TABLE dbo.OrdenProduccionCostos (
    IdCosto         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrden         INT               NOT NULL,
    Tipo            NVARCHAR(20)      NOT NULL CONSTRAINT DF_OPCostos_Tipo DEFAULT(N'MO'),
    Concepto        NVARCHAR(150)     NULL,
    IdCentroTrabajo INT               NULL,
    Horas           DECIMAL(18,4)     NULL,
    Monto           DECIMAL(18,4)     NOT NULL CONSTRAINT DF_OPCostos_Monto DEFAULT(0),
    CONSTRAINT FK_OPCostos_Orden  FOREIGN KEY (IdOrden)         REFERENCES dbo.OrdenesProduccion(IdOrden),
    CONSTRAINT FK_OPCostos_Centro FOREIGN KEY (IdCentroTrabajo) REFERENCES dbo.CentrosTrabajo(IdCentroTrabajo)
);");
            // This is the last step of V220: an index on OrdenProduccionCostos.IdOrden, guarded
            // like the other two order-child indexes.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionCostos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_OPCostos_Orden'
                   AND object_id = OBJECT_ID('dbo.OrdenProduccionCostos'))
    CREATE INDEX IX_OPCostos_Orden ON dbo.OrdenProduccionCostos(IdOrden);");
        }

        // -------------------------------- 221 -----------------------------
        // Costo estándar unitario de la orden.
        internal static void V221_OrdenCostoEstandar(SqlConnection c, SqlTransaction tx)
        {
            // OBJECT_ID skips the change when OrdenesProduccion is missing. A NULL from COL_LENGTH
            // means the column is absent. The new column has no default, so existing orders get
            // NULL for CostoEstandar.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenesProduccion', 'CostoEstandar') IS NULL
    ALTER TABLE dbo.OrdenesProduccion ADD CostoEstandar DECIMAL(18,4) NULL;");
        }

        // -------------------------------- 222 -----------------------------
        // Ordenes de producción asignadas a una caja (IdCaja).
        internal static void V222_OrdenCaja(SqlConnection c, SqlTransaction tx)
        {
            // This uses the same guard as V221. IdCaja is a plain nullable INT with no foreign
            // key, so existing orders stay without a caja.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenesProduccion', 'IdCaja') IS NULL
    ALTER TABLE dbo.OrdenesProduccion ADD IdCaja INT NULL;");
        }

        // -------------------------------- 223 -----------------------------
        // Articulos.EsInsumo: marca artículos registrados como insumo (BIT NOT NULL DEFAULT 0).
        internal static void V223_ArticuloEsInsumo(SqlConnection c, SqlTransaction tx)
        {
            // EsInsumo is NOT NULL with the named default DF_Articulos_EsInsumo, so SQL Server
            // fills every existing article with 0 when the column is added.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'EsInsumo') IS NULL
    ALTER TABLE dbo.Articulos ADD EsInsumo BIT NOT NULL CONSTRAINT DF_Articulos_EsInsumo DEFAULT(0);");
        }

        // -------------------------------- 224 -----------------------------
        // VistasPersonalizadas.usuario_asignado (INT NULL).
        internal static void V224_VistaUsuarioAsignado(SqlConnection c, SqlTransaction tx)
        {
            // The column is added only if VistasPersonalizadas exists and lacks it, and existing
            // rows get NULL.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas', 'usuario_asignado') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD usuario_asignado INT NULL;");
        }

        // -------------------------------- 225 -----------------------------
        // Polizas contables de produccion (cabecera + partidas). IdOrden = orden de produccion que
        // origina la poliza; las partidas se borran en cascada con su poliza.
        internal static void V225_PolizasProduccion(SqlConnection c, SqlTransaction tx)
        {
            // One batch creates the header, its IdOrden index and the lines table. The header has
            // no foreign key to OrdenesProduccion; IdOrden is only indexed. The lines reference
            // the header with ON DELETE CASCADE, so deleting poliza 5 also deletes every partida
            // whose IdPoliza is 5. Amounts here use two decimals, while the production tables use
            // four. Estatus starts as 'Registrada', and both dates take GETDATE().
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizasProduccion', N'U') IS NULL
CREATE TABLE dbo.PolizasProduccion (
    IdPoliza      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrden       INT            NOT NULL,
    Folio         NVARCHAR(40)   NOT NULL DEFAULT '',
    Fecha         DATETIME       NOT NULL DEFAULT GETDATE(),
    Concepto      NVARCHAR(200)  NOT NULL DEFAULT '',
    TotalCargos   DECIMAL(18,2)  NOT NULL DEFAULT 0,
    TotalAbonos   DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Estatus       NVARCHAR(20)   NOT NULL DEFAULT 'Registrada',
    IdUsuario     INT            NULL,
    FechaCreacion DATETIME       NOT NULL DEFAULT GETDATE()
);
IF OBJECT_ID(N'dbo.PolizasProduccion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PolizasProduccion_Orden' AND object_id = OBJECT_ID('dbo.PolizasProduccion'))
    CREATE INDEX IX_PolizasProduccion_Orden ON dbo.PolizasProduccion(IdOrden);

IF OBJECT_ID(N'dbo.PolizaProduccionPartidas', N'U') IS NULL
CREATE TABLE dbo.PolizaProduccionPartidas (
    IdPartida INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPoliza  INT            NOT NULL,
    Cuenta    NVARCHAR(40)   NOT NULL DEFAULT '',
    Concepto  NVARCHAR(200)  NOT NULL DEFAULT '',
    Cargo     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Abono     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    CONSTRAINT FK_PolizaPartidas_Poliza FOREIGN KEY (IdPoliza)
        REFERENCES dbo.PolizasProduccion(IdPoliza) ON DELETE CASCADE
);");
        }

        // -------------------------------- 226 -----------------------------
        // Consumo real de insumo. Columna NULLABLE.
        internal static void V226_ConsumoRealInsumo(SqlConnection c, SqlTransaction tx)
        {
            // CantidadReal is nullable and separate from CantidadConsumida, so existing input
            // lines get NULL here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionInsumos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenProduccionInsumos', 'CantidadReal') IS NULL
    ALTER TABLE dbo.OrdenProduccionInsumos ADD CantidadReal DECIMAL(18,4) NULL;");
        }

        // -------------------------------- 227 -----------------------------
        // Bandera: el material de la orden ya fue trasladado como WIP (BIT NOT NULL DEFAULT 0).
        internal static void V227_OrdenMaterialEnWip(SqlConnection c, SqlTransaction tx)
        {
            // Adding a NOT NULL column with default DF_OrdProd_Wip makes every existing order
            // start with MaterialEnWip = 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenesProduccion', 'MaterialEnWip') IS NULL
    ALTER TABLE dbo.OrdenesProduccion ADD MaterialEnWip BIT NOT NULL CONSTRAINT DF_OrdProd_Wip DEFAULT(0);");
        }

        // -------------------------------- 228 -----------------------------
        // Catalogo de causas de merma (IdCausa auto-generado, con valores iniciales) + columnas de
        // la orden que registran por que se mermo la producción.
        internal static void V228_CausasMerma(SqlConnection c, SqlTransaction tx)
        {
            // The table, its seed rows and the two order columns go in one batch. The INSERT runs
            // only when CausasMerma has no rows at all, so a fresh table gets the six causes with
            // IdCausa 1 to 6. A table holding even one row, active or not, receives nothing.
            // IdCausaMerma is a nullable INT with no foreign key to CausasMerma.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CausasMerma', N'U') IS NULL
CREATE TABLE dbo.CausasMerma (
    IdCausa INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre  NVARCHAR(120)  NOT NULL,
    Activo  BIT            NOT NULL DEFAULT 1
);

IF OBJECT_ID(N'dbo.CausasMerma', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.CausasMerma)
INSERT INTO dbo.CausasMerma (Nombre) VALUES
    (N'Merma normal de proceso'), (N'Desperdicio'), (N'Defecto de calidad'),
    (N'Daño / manejo'), (N'Caducidad / vencimiento'), (N'Error de operación');

IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenesProduccion', 'IdCausaMerma') IS NULL
    ALTER TABLE dbo.OrdenesProduccion ADD IdCausaMerma INT NULL;
IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenesProduccion', 'MermaObservaciones') IS NULL
    ALTER TABLE dbo.OrdenesProduccion ADD MermaObservaciones NVARCHAR(300) NULL;");
        }

        // -------------------------------- 229 -----------------------------
        // Operaciones de ruta asociadas a una receta (IdOperacion auto-generado).
        internal static void V229_RecetaOperaciones(SqlConnection c, SqlTransaction tx)
        {
            // Operations link to a recipe through IdReceta, which is indexed but has no foreign
            // key. Secuencia defaults to 1, TiempoEstandarMin to 0 and Activo to 1. The index
            // check by name and object_id means a rerun adds nothing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetaOperaciones', N'U') IS NULL
CREATE TABLE dbo.RecetaOperaciones (
    IdOperacion       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdReceta          INT            NOT NULL,
    Secuencia         INT            NOT NULL DEFAULT 1,
    Nombre            NVARCHAR(150)  NOT NULL DEFAULT '',
    IdCentroTrabajo   INT            NULL,
    TiempoEstandarMin DECIMAL(18,4)  NOT NULL DEFAULT 0,
    Activo            BIT            NOT NULL DEFAULT 1
);
IF OBJECT_ID(N'dbo.RecetaOperaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_RecetaOperaciones_Receta' AND object_id=OBJECT_ID('dbo.RecetaOperaciones'))
    CREATE INDEX IX_RecetaOperaciones_Receta ON dbo.RecetaOperaciones(IdReceta);");
        }

        // -------------------------------- 230 -----------------------------
        // Operaciones de ruta de la orden (IdOrdenOperacion auto-generado), con su
        // tiempo real, estado (por defecto Pendiente) y fechas.
        internal static void V230_OrdenOperaciones(SqlConnection c, SqlTransaction tx)
        {
            // This table shares Secuencia, Nombre, IdCentroTrabajo and TiempoEstandarMin with
            // RecetaOperaciones, but is keyed by IdOrden, again indexed without a foreign key.
            // Estado defaults to 'Pendiente', and TiempoRealMin and both dates are nullable.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenProduccionOperaciones', N'U') IS NULL
CREATE TABLE dbo.OrdenProduccionOperaciones (
    IdOrdenOperacion  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrden           INT            NOT NULL,
    Secuencia         INT            NOT NULL DEFAULT 1,
    Nombre            NVARCHAR(150)  NOT NULL DEFAULT '',
    IdCentroTrabajo   INT            NULL,
    TiempoEstandarMin DECIMAL(18,4)  NOT NULL DEFAULT 0,
    TiempoRealMin     DECIMAL(18,4)  NULL,
    Estado            NVARCHAR(20)   NOT NULL DEFAULT 'Pendiente',
    FechaInicio       DATETIME       NULL,
    FechaFin          DATETIME       NULL
);
IF OBJECT_ID(N'dbo.OrdenProduccionOperaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OrdenOperaciones_Orden' AND object_id=OBJECT_ID('dbo.OrdenProduccionOperaciones'))
    CREATE INDEX IX_OrdenOperaciones_Orden ON dbo.OrdenProduccionOperaciones(IdOrden);");
        }

        // ----------------------------- 231 ------------------------------
        // Datos bancarios del Complemento de Pago Version 2.0 (Pago20). Todas NULLABLE.
        internal static void V231_PagosCfdiDatosBancarios(SqlConnection c, SqlTransaction tx)
        {
            // Here the table check runs in C#. When TablaExisteMig reports PagosCFDI absent, the
            // method returns and the batch is never sent, so the ALTERs below carry no OBJECT_ID
            // guard.
            if (!TablaExisteMig(c, tx, "PagosCFDI"))
                return;
            // Each of the seven columns has its own COL_LENGTH check, so a database that already
            // has some of them gets only the missing ones. All of them are nullable, so existing
            // payments keep NULL. TipoCambioP keeps six decimals.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PagosCFDI','NumOperacion')    IS NULL ALTER TABLE dbo.PagosCFDI ADD NumOperacion    NVARCHAR(100) NULL;
IF COL_LENGTH('dbo.PagosCFDI','TipoCambioP')     IS NULL ALTER TABLE dbo.PagosCFDI ADD TipoCambioP     DECIMAL(18,6) NULL;
IF COL_LENGTH('dbo.PagosCFDI','RfcEmisorCtaOrd') IS NULL ALTER TABLE dbo.PagosCFDI ADD RfcEmisorCtaOrd NVARCHAR(20)  NULL;
IF COL_LENGTH('dbo.PagosCFDI','NomBancoOrdExt')  IS NULL ALTER TABLE dbo.PagosCFDI ADD NomBancoOrdExt  NVARCHAR(300) NULL;
IF COL_LENGTH('dbo.PagosCFDI','CtaOrdenante')    IS NULL ALTER TABLE dbo.PagosCFDI ADD CtaOrdenante    NVARCHAR(50)  NULL;
IF COL_LENGTH('dbo.PagosCFDI','RfcEmisorCtaBen') IS NULL ALTER TABLE dbo.PagosCFDI ADD RfcEmisorCtaBen NVARCHAR(20)  NULL;
IF COL_LENGTH('dbo.PagosCFDI','CtaBeneficiario') IS NULL ALTER TABLE dbo.PagosCFDI ADD CtaBeneficiario NVARCHAR(50)  NULL;");
        }

        // El menú ya está en su forma consolidada si existe alguno de los grupos finales.
        static bool MenuYaConsolidado(SqlConnection c, SqlTransaction tx)
        {
            // This returns true when any row, active or not, has one of the three group names. The
            // CI_AI collation ignores case and accents, so 'Catálogos' or 'CATALOGOS' also counts.
            // The CASE turns EXISTS into 1 or 0 for EscalarBool.
            return EscalarBool(c, tx, @"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                          WHERE modulo COLLATE Latin1_General_CI_AI
                                IN (N'Catalogos', N'Compras y Proveedores', N'Analisis y Estadisticas'))
            THEN 1 ELSE 0 END;");
        }

        // -------------------------------- 232 -----------------------------
        // Ordena el menú lateral. Idempotente: las UPDATE son absolutas y el renombre/fusión de
        // grupos son no-ops si ya está aplicado. No aplica si el menú ya está consolidado.
        //   1) Renombrar el GRUPO 'Cobranza' -> 'Cuentas por Cobrar',
        //      NO el ítem que vive dentro de Clientes.
        //   2) Fusionar variantes casi homónimas de movimientos de inventario en un solo grupo.
        //   3) Mover a INACTIVO (reversible; no se borran datos) los grupos no deseados.
        //   4) Empujar TODOS los grupos a >=100 (idempotente) para que el orden explícito mande:
        //      los grupos no listados quedan después de los listados, conservando su orden relativo.
        //   5) Orden exacto solicitado (insensible a acentos/mayúsculas; sin tildes en el SQL).
        internal static void V232_OrdenGruposMenu(SqlConnection c, SqlTransaction tx)
        {
            // Without VistasPersonalizadas there is nothing to reorder, so the method returns
            // before any SQL runs.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Once the consolidated groups exist the whole step is skipped, so its renames and
            // numbering never touch that layout.
            if (MenuYaConsolidado(c, tx)) return;

            // The steps must run in this order. Steps 1 and 2 first delete rows whose nombre_item
            // already sits in the target group, then rename the rest, so no item appears twice.
            // Step 1 filters on modulo, so rows of the Clientes group stay as they are. Step 3
            // only sets activo = 0. Step 4 moves values under 100: 3 becomes 103, NULL becomes
            // 100, and 120 stays. Unlisted groups therefore sort after the positions 1 to 18 that
            // step 5 sets on the final names. On a rerun, listed groups go to 101..118 and then
            // back to 1..18.
            Exec(c, tx, @"
-- 1) Renombrar el GRUPO 'Cobranza' -> 'Cuentas por Cobrar' (no el ítem dentro de Clientes).
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Cobranza'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Cuentas por Cobrar' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Cuentas por Cobrar'
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Cobranza';

-- 2) Fusionar variantes casi homónimas de movimientos de inventario en un solo grupo canónico.
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI LIKE N'Movimiento% Inventario%'
   AND s.modulo COLLATE Latin1_General_CI_AI <> N'Movimientos de Inventarios'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Movimientos de Inventarios' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Movimientos de Inventarios'
 WHERE modulo COLLATE Latin1_General_CI_AI LIKE N'Movimiento% Inventario%'
   AND modulo COLLATE Latin1_General_CI_AI <> N'Movimientos de Inventarios';

-- 3) Quitar del menú los grupos no deseados (activo = 0; reversible, no se borran datos).
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE modulo COLLATE Latin1_General_CI_AI IN (N'Servicios de Venta', N'Impuestos');

-- 4) Empujar TODOS los grupos a >=100 (idempotente) para que el orden explícito mande; los
--    grupos NO listados quedan después de los listados, conservando su orden relativo.
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 100 + ISNULL(orden_modulo,0)
 WHERE ISNULL(orden_modulo,0) < 100;

-- 5) Orden EXACTO solicitado (insensible a acentos/mayúsculas).
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 1  WHERE modulo COLLATE Latin1_General_CI_AI = N'Agrupadores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 2  WHERE modulo COLLATE Latin1_General_CI_AI = N'Cajas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 3  WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 4  WHERE modulo COLLATE Latin1_General_CI_AI = N'Precios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 5  WHERE modulo COLLATE Latin1_General_CI_AI = N'Ventas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 6  WHERE modulo COLLATE Latin1_General_CI_AI = N'Estadisticas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 7  WHERE modulo COLLATE Latin1_General_CI_AI = N'Clientes';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 8  WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 9  WHERE modulo COLLATE Latin1_General_CI_AI = N'Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10 WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 11 WHERE modulo COLLATE Latin1_General_CI_AI = N'Proveedores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 12 WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Pagar';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 13 WHERE modulo COLLATE Latin1_General_CI_AI = N'Personal';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 14 WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 15 WHERE modulo COLLATE Latin1_General_CI_AI = N'Trazabilidad';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 16 WHERE modulo COLLATE Latin1_General_CI_AI = N'Farmacia';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 17 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 18 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas Libres';
");
        }

        // ---------------------------------- 233 ---------------------------------
        // Cobranza en Cuentas por Cobrar en vez de en Clientes.
        //   Mueve las entradas CobranzaClientesFrm y CobranzaDetalladaFrm del grupo 'Clientes'
        //   a 'Cuentas por Cobrar' (orden_modulo 8), quitando antes las que ya existan en destino.
        //   No aplica si el menú ya está consolidado.
        internal static void V233_CobranzaEnCuentasPorCobrar(SqlConnection c, SqlTransaction tx)
        {
            // This has the same precondition as V232: without VistasPersonalizadas the method
            // returns with nothing sent.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
                return;
            // A consolidated menu also skips this move, so the two entries are left untouched.
            if (MenuYaConsolidado(c, tx))
                return;

            // The DELETE selects rows by formulario_consulta in Clientes but checks duplicates by
            // nombre_item in 'Cuentas por Cobrar'. An entry already present in the destination is
            // therefore dropped instead of moved. The UPDATE moves the remaining entries with
            // orden_modulo 8, the position V232 gives that group, so they sort with it. A rerun
            // finds no matching Clientes rows and changes nothing.
            Exec(c, tx, @"
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Clientes'
   AND s.formulario_consulta IN (N'CobranzaClientesFrm', N'CobranzaDetalladaFrm')
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Cuentas por Cobrar' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas
   SET modulo = N'Cuentas por Cobrar', orden_modulo = 8
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Clientes'
   AND formulario_consulta IN (N'CobranzaClientesFrm', N'CobranzaDetalladaFrm');");
        }
    }
}

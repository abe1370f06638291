using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // ── #V287: Etapas de producción ────────────────────────────────
    // Catálogo EtapasProduccion (área de trabajo / WIP, separada de Centros de Trabajo) + columna
    // IdEtapa en RecetaOperaciones y OrdenProduccionOperaciones. Idempotente y nulable.
    internal static void V287_ProduccionEtapas(SqlConnection c, SqlTransaction tx)
    {
        // Every step in this method checks for existence first, so running it again on an updated
        // database does nothing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EtapasProduccion', N'U') IS NULL
CREATE TABLE dbo.EtapasProduccion (
    IdEtapa         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave           NVARCHAR(30)      NULL,
    Nombre          NVARCHAR(120)     NOT NULL,
    Orden           INT               NOT NULL CONSTRAINT DF_EtapasProduccion_Orden  DEFAULT(0),
    Color           NVARCHAR(9)       NULL,
    IdCentroTrabajo INT               NULL,
    Activo          BIT               NOT NULL CONSTRAINT DF_EtapasProduccion_Activo DEFAULT(1),
    FechaAlta       DATETIME          NOT NULL CONSTRAINT DF_EtapasProduccion_Fecha  DEFAULT(GETDATE())
);");

        // Datos semilla solo cuando la tabla está vacía.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EtapasProduccion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.EtapasProduccion)
INSERT INTO dbo.EtapasProduccion (Clave, Nombre, Orden, Color, Activo) VALUES
    (N'CORTE',    N'Corte',    10, N'#42A5F5', 1),
    (N'ENSAMBLE', N'Ensamble', 20, N'#66BB6A', 1),
    (N'ACABADO',  N'Acabado',  30, N'#FFA726', 1),
    (N'EMPAQUE',  N'Empaque',  40, N'#AB47BC', 1);");

        // The column is nullable, so existing recipe operations keep no stage. Code that reads
        // IdEtapa has to accept NULL. No foreign key to EtapasProduccion is declared, so the value
        // is not checked against the catalog.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.RecetaOperaciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecetaOperaciones','IdEtapa') IS NULL
    ALTER TABLE dbo.RecetaOperaciones ADD IdEtapa INT NULL;");

        // This follows the same rule as recipe operations: it is nullable, has no foreign key, and
        // is skipped when the table does not exist.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.OrdenProduccionOperaciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenProduccionOperaciones','IdEtapa') IS NULL
    ALTER TABLE dbo.OrdenProduccionOperaciones ADD IdEtapa INT NULL;");
    }

    // ── #V288: etapa en insumos de receta/orden ──
    internal static void V288_ProduccionInsumosEtapa(SqlConnection c, SqlTransaction tx)
    {
        // Recipe inputs get the same nullable stage column as operations. Inputs that already
        // exist stay without a stage.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.RecetaProduccionDetalle', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecetaProduccionDetalle','IdEtapa') IS NULL
    ALTER TABLE dbo.RecetaProduccionDetalle ADD IdEtapa INT NULL;");

        // Order inputs are handled the same way. If the table is missing, this is skipped without
        // error.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.OrdenProduccionInsumos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.OrdenProduccionInsumos','IdEtapa') IS NULL
    ALTER TABLE dbo.OrdenProduccionInsumos ADD IdEtapa INT NULL;");
    }

    // ── V289: Franquicias — almacén/franquiciatario unificados y CxC por franquiciatario ────
    // Cada Almacen con Tipo=FRANQUICIA referencia un Franquiciatario (Almacenes.IdFranquiciatario)
    // y la cobranza se concentra en el cliente espejo (Franquiciatarios.IdClienteEspejo).
    //
    // Cambios:
    //  1. CuentasContables             — plan mínimo para pólizas (inventarios, CxC, CxP, IVA, ventas, costo, reserva consignación).
    //  2. Almacenes                    — Tipo (TIENDA_PROPIA/FRANQUICIA/...) + IdFranquiciatario.
    //  3. Franquiciatarios             — alta de tabla con margen, modo de venta default,
    //                                    cuenta CxC y cliente espejo (FK lógica).
    //  4. TraspasosFranquicia          — cabecera del movimiento inter-sucursal/consignación.
    //  5. TraspasoFranquiciaDetalle    — líneas con CostoReal, PrecioTransferencia e IVA.
    //  6. SaldoConsignacion            — saldo vivo por (traspaso, artículo)
    //                                    con cantidades embarcadas/vendidas/devueltas.
    //  7. LiquidacionConsignacion + Detalle — corte del ciclo de consignación.
    //  8. PolizasTraspaso + PolizaTraspasoPartidas — póliza contable del traspaso.
    //
    // Idempotencia: todo usa "IF OBJECT_ID/COL_LENGTH IS NULL".
    internal static void V289_Franquicias(SqlConnection c, SqlTransaction tx)
    {
        // 1) Plan mínimo de cuentas contables para el motor de pólizas.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NULL
CREATE TABLE dbo.CuentasContables (
    IdCuenta  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo    NVARCHAR(30)      NOT NULL,
    Nombre    NVARCHAR(150)     NOT NULL,
    Tipo      NVARCHAR(20)      NULL,   -- Activo/Pasivo/Capital/Ingreso/Egreso/Orden
    Rol       NVARCHAR(40)      NULL,   -- rol funcional (para el motor de pólizas de franquicia)
    Activo    BIT               NOT NULL CONSTRAINT DF_CuentasContables_Activo DEFAULT(1)
);");
        // The seed is all-or-nothing. If the table already holds any account, none of these rows
        // are inserted, even if some roles are missing. Rol is how each account is looked up, so
        // each role value appears once in the seed.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.CuentasContables)
INSERT INTO dbo.CuentasContables (Codigo, Nombre, Tipo, Rol) VALUES
    (N'1160-INVFAB', N'Inventario fábrica',        N'Activo',  N'INV_FABRICA'),
    (N'1161-INVTDA', N'Inventario tienda',         N'Activo',  N'INV_TIENDA'),
    (N'1120-CXCFRA', N'CxC franquiciatarios',      N'Activo',  N'CXC_FRANQ'),
    (N'2110-CXPFAB', N'CxP fábrica',               N'Pasivo',  N'CXP_FABRICA'),
    (N'2170-IVATRA', N'IVA trasladado',            N'Pasivo',  N'IVA_TRASLADADO'),
    (N'4100-VENTAS', N'Ventas',                    N'Ingreso', N'VENTAS'),
    (N'5100-COSTOV', N'Costo de ventas',           N'Egreso',  N'COSTO_VENTAS'),
    (N'4190-VTARES', N'Ventas - reserva consigna', N'Ingreso', N'VENTAS_RESERVA'),
    (N'2190-UTIDIF', N'Utilidad diferida consigna', N'Pasivo', N'UTILIDAD_DIFERIDA');");

        // 2) Almacenes: tipo + vínculo a franquiciatario.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.Almacenes', N'U') IS NOT NULL AND COL_LENGTH('dbo.Almacenes','Tipo') IS NULL
    ALTER TABLE dbo.Almacenes ADD Tipo NVARCHAR(20) NOT NULL CONSTRAINT DF_Almacenes_Tipo DEFAULT(N'TIENDA_PROPIA');");
        // The link to Franquiciatarios is a plain INT with no foreign key. It stays NULL for own
        // stores, which get Tipo TIENDA_PROPIA by default.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.Almacenes', N'U') IS NOT NULL AND COL_LENGTH('dbo.Almacenes','IdFranquiciatario') IS NULL
    ALTER TABLE dbo.Almacenes ADD IdFranquiciatario INT NULL;");

        // 3) Franquiciatarios (puente entre el almacén FRANQUICIA y el cliente para CxC).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Franquiciatarios', N'U') IS NULL
CREATE TABLE dbo.Franquiciatarios (
    IdFranquiciatario INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre            NVARCHAR(200)     NOT NULL,
    Rfc               NVARCHAR(20)      NULL,
    RegimenFiscal     NVARCHAR(10)      NULL,
    CodigoPostal      NVARCHAR(10)      NULL,
    Margen            DECIMAL(18,6)     NOT NULL CONSTRAINT DF_Franq_Margen DEFAULT(0),
    MargenEsPorcentaje BIT              NOT NULL CONSTRAINT DF_Franq_MargenPct DEFAULT(1),
    ModoVentaDefault  NVARCHAR(15)      NOT NULL CONSTRAINT DF_Franq_Modo DEFAULT(N'FIRME'),  -- FIRME|CONSIGNACION
    IdCuentaCxC       INT               NULL,
    IdClienteEspejo   INT               NULL,   -- cliente que representa al franquiciatario (CxC)
    Activo            BIT               NOT NULL CONSTRAINT DF_Franq_Activo DEFAULT(1),
    FechaAlta         DATETIME          NOT NULL CONSTRAINT DF_Franq_Fecha DEFAULT(GETDATE())
);");

        // 4) Traspasos de franquicia (cabecera).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TraspasosFranquicia', N'U') IS NULL
CREATE TABLE dbo.TraspasosFranquicia (
    IdTraspaso        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio             NVARCHAR(30)      NULL,
    Fecha             DATETIME          NOT NULL CONSTRAINT DF_TrF_Fecha DEFAULT(GETDATE()),
    IdAlmacenOrigen   INT               NOT NULL,
    IdAlmacenDestino  INT               NOT NULL,
    IdFranquiciatario INT               NULL,
    TipoMovimiento    NVARCHAR(25)      NOT NULL CONSTRAINT DF_TrF_Tipo DEFAULT(N'TRASPASO_INTERNO'),
    Estatus           NVARCHAR(20)      NOT NULL CONSTRAINT DF_TrF_Estatus DEFAULT(N'Embarcado'),
    IdUsuario         INT               NULL,
    TotalCostoReal    DECIMAL(18,4)     NOT NULL CONSTRAINT DF_TrF_Costo DEFAULT(0),
    TotalTransferencia DECIMAL(18,4)    NOT NULL CONSTRAINT DF_TrF_Transf DEFAULT(0),
    TotalIva          DECIMAL(18,4)     NOT NULL CONSTRAINT DF_TrF_Iva DEFAULT(0),
    TotalConIva       DECIMAL(18,4)     NOT NULL CONSTRAINT DF_TrF_ConIva DEFAULT(0),
    UtilidadFabrica   DECIMAL(18,4)     NOT NULL CONSTRAINT DF_TrF_Util DEFAULT(0),
    IdVentaGenerada   INT               NULL,
    IdFacturaGenerada INT               NULL,
    Observaciones     NVARCHAR(500)     NULL
);");

        // This table has to be created after TraspasosFranquicia, because the foreign key
        // references it. The key has no cascade, so a transfer header cannot be deleted while its
        // detail lines exist.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TraspasoFranquiciaDetalle', N'U') IS NULL
CREATE TABLE dbo.TraspasoFranquiciaDetalle (
    IdDetalle              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTraspaso             INT           NOT NULL,
    IdArticulo             INT           NOT NULL,
    Cantidad               DECIMAL(18,4) NOT NULL,
    CostoRealUnitario      DECIMAL(18,4) NOT NULL CONSTRAINT DF_TrFD_Costo DEFAULT(0),
    PrecioTransferenciaUnit DECIMAL(18,4) NOT NULL CONSTRAINT DF_TrFD_Precio DEFAULT(0),
    Subtotal               DECIMAL(18,4) NOT NULL CONSTRAINT DF_TrFD_Sub DEFAULT(0),
    Iva                    DECIMAL(18,4) NOT NULL CONSTRAINT DF_TrFD_Iva DEFAULT(0),
    Total                  DECIMAL(18,4) NOT NULL CONSTRAINT DF_TrFD_Tot DEFAULT(0),
    CONSTRAINT FK_TrFD_Traspaso FOREIGN KEY (IdTraspaso) REFERENCES dbo.TraspasosFranquicia(IdTraspaso)
);");

        // 5) Saldo vivo de consignación.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SaldoConsignacion', N'U') IS NULL
CREATE TABLE dbo.SaldoConsignacion (
    IdSaldo     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTraspaso  INT           NOT NULL,
    IdArticulo  INT           NOT NULL,
    Embarcada   DECIMAL(18,4) NOT NULL CONSTRAINT DF_SC_Emb DEFAULT(0),
    Vendida     DECIMAL(18,4) NOT NULL CONSTRAINT DF_SC_Ven DEFAULT(0),
    Devuelta    DECIMAL(18,4) NOT NULL CONSTRAINT DF_SC_Dev DEFAULT(0),
    CONSTRAINT UX_SaldoConsignacion UNIQUE (IdTraspaso, IdArticulo)
);");

        // 6) Liquidación de consignación.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LiquidacionConsignacion', N'U') IS NULL
CREATE TABLE dbo.LiquidacionConsignacion (
    IdLiquidacion INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTraspaso    INT           NOT NULL,
    Folio         NVARCHAR(30)  NULL,
    Fecha         DATETIME      NOT NULL CONSTRAINT DF_LC_Fecha DEFAULT(GETDATE()),
    IdUsuario     INT           NULL,
    TotalVendido  DECIMAL(18,4) NOT NULL CONSTRAINT DF_LC_Vend DEFAULT(0),
    UtilidadLiberada DECIMAL(18,4) NOT NULL CONSTRAINT DF_LC_Util DEFAULT(0)
);");

        // The foreign key requires LiquidacionConsignacion to exist first. Without cascade, a
        // settlement with detail lines cannot be deleted.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LiquidacionConsignacionDetalle', N'U') IS NULL
CREATE TABLE dbo.LiquidacionConsignacionDetalle (
    IdDetalle       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdLiquidacion   INT           NOT NULL,
    IdArticulo      INT           NOT NULL,
    CantidadVendida DECIMAL(18,4) NOT NULL CONSTRAINT DF_LCD_Ven DEFAULT(0),
    CantidadDevuelta DECIMAL(18,4) NOT NULL CONSTRAINT DF_LCD_Dev DEFAULT(0),
    CONSTRAINT FK_LCD_Liq FOREIGN KEY (IdLiquidacion) REFERENCES dbo.LiquidacionConsignacion(IdLiquidacion)
);");

        // 7) Pólizas de traspaso (cabecera + partidas).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizasTraspaso', N'U') IS NULL
CREATE TABLE dbo.PolizasTraspaso (
    IdPoliza     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTraspaso   INT           NULL,
    IdLiquidacion INT          NULL,
    Folio        NVARCHAR(30)  NULL,
    Fecha        DATETIME      NOT NULL CONSTRAINT DF_PT_Fecha DEFAULT(GETDATE()),
    Concepto     NVARCHAR(200) NULL,
    TotalCargos  DECIMAL(18,4) NOT NULL CONSTRAINT DF_PT_Cargos DEFAULT(0),
    TotalAbonos  DECIMAL(18,4) NOT NULL CONSTRAINT DF_PT_Abonos DEFAULT(0),
    IdUsuario    INT           NULL,
    FechaCreacion DATETIME     NOT NULL CONSTRAINT DF_PT_FCrea DEFAULT(GETDATE())
);");

        // ON DELETE CASCADE means that deleting a journal entry also deletes its lines. Cuenta
        // stores account text up to 150 characters, not an IdCuenta.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaTraspasoPartidas', N'U') IS NULL
CREATE TABLE dbo.PolizaTraspasoPartidas (
    IdPartida INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPoliza  INT           NOT NULL,
    Cuenta    NVARCHAR(150) NOT NULL,
    Concepto  NVARCHAR(200) NULL,
    Cargo     DECIMAL(18,4) NOT NULL CONSTRAINT DF_PTP_Cargo DEFAULT(0),
    Abono     DECIMAL(18,4) NOT NULL CONSTRAINT DF_PTP_Abono DEFAULT(0),
    CONSTRAINT FK_PTP_Poliza FOREIGN KEY (IdPoliza) REFERENCES dbo.PolizasTraspaso(IdPoliza) ON DELETE CASCADE
);");
    }

    // ── #V290: PrecioVenta del momento en movimientos_inventario ───────────
    // Foto del PrecioVenta del artículo capturada al momento del movimiento. La columna
    // nace NULL para las filas ya existentes.
    internal static void V290_MovInvPrecioVenta(SqlConnection c, SqlTransaction tx)
    {
        // If the table is absent, nothing is added and no error is raised. The backfills that
        // follow check for the column again before using it.
        if (!TablaExisteMig(c, tx, "movimientos_inventario")) return;
        // Existing movements get NULL here. Only the backfill steps and new writes fill the
        // column, and the backfills treat NULL as "not yet captured".
        Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD precio_venta DECIMAL(18,4) NULL;");
    }

    // ── #V291: Backfill de precio_venta — devoluciones LIBRES (sin ticket) ──────
    // Las devoluciones sin id_documento toman el PrecioVenta de lista del artículo.
    // Solo actúa sobre filas con precio_venta IS NULL; las ya resueltas no se tocan.
    internal static void V291_BackfillPrecioVentaDevolucionesLibres(SqlConnection c, SqlTransaction tx)
    {
        // Both tables must exist, because the UPDATE joins them. The SQL then also checks both
        // price columns. This step touches only returns with no id_documento, and the one below
        // touches only those that have one, so the two never write the same row. Articles with a
        // list price of NULL or 0 leave the return at NULL.
        if (!TablaExisteMig(c, tx, "movimientos_inventario") || !TablaExisteMig(c, tx, "Articulos")) return;
        Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','PrecioVenta') IS NOT NULL
    UPDATE mi
       SET mi.precio_venta = a.PrecioVenta
    FROM dbo.movimientos_inventario mi
    JOIN dbo.Articulos a ON a.IdArticulo = mi.id_articulo
    WHERE mi.tipo_movimiento = 'D'
      AND ISNULL(mi.origen_documento,'') = 'Devolucion'
      AND mi.precio_venta IS NULL      -- aún sin snapshot
      AND mi.id_documento IS NULL      -- LIBRE (sin ticket relacionado)
      AND ISNULL(a.PrecioVenta,0) > 0;");
    }

    // ── #V292: Backfill — devoluciones CON ticket ─────────────
    // Para las que SÍ tienen id_documento: 1) precio del renglón del ticket relacionado
    // (con impuestos: Total/cantidad, o PrecioUnitario si no hay cantidad); 2) si el
    // ticket no trae el artículo, el PrecioVenta actual de lista. Solo actúa sobre filas
    // con precio_venta IS NULL; las ya tocadas (NOT NULL) nunca se recalculan.
    internal static void V292_BackfillPrecioVentaDevolucionesConTicket(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "movimientos_inventario") || !TablaExisteMig(c, tx, "Articulos")) return;
        // Step 1 must run before step 2. Step 2 overwrites any returned row whose precio_venta is
        // still NULL with the list price, so running it first would leave nothing for the ticket
        // price to fill. CROSS APPLY drops returns whose sale has no line for that article, and
        // those stay NULL for step 2. A line with Total 348 and Cantidad 3 gives 116. If Total is
        // NULL, Subtotal plus IVA is divided instead. A Cantidad of 0 or NULL falls back to
        // PrecioUnitario. Prices of 0 or less are not written in either step, so such rows stay
        // NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','PrecioVenta') IS NOT NULL
BEGIN
    -- 1) Con ticket: precio del renglón del ticket (con impuestos) para ese artículo+venta.
    IF OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL
        UPDATE mi
           SET mi.precio_venta = px.PrecioTicket
        FROM dbo.movimientos_inventario mi
        CROSS APPLY (
            SELECT TOP 1 CASE WHEN ISNULL(dv.Cantidad,0) <> 0
                              THEN ISNULL(dv.Total, ISNULL(dv.Subtotal,0) + ISNULL(dv.IVA,0)) / dv.Cantidad
                              ELSE ISNULL(dv.PrecioUnitario,0) END AS PrecioTicket
            FROM dbo.DetalleVentas dv
            WHERE dv.IdVenta = mi.id_documento AND dv.IdArticulo = mi.id_articulo
        ) px
        WHERE mi.tipo_movimiento = 'D'
          AND ISNULL(mi.origen_documento,'') = 'Devolucion'
          AND mi.precio_venta IS NULL
          AND mi.id_documento IS NOT NULL
          AND px.PrecioTicket > 0;

    -- 2) Último recurso (ticket sin renglón que empate): precio de lista actual.
    UPDATE mi
       SET mi.precio_venta = a.PrecioVenta
    FROM dbo.movimientos_inventario mi
    JOIN dbo.Articulos a ON a.IdArticulo = mi.id_articulo
    WHERE mi.tipo_movimiento = 'D'
      AND ISNULL(mi.origen_documento,'') = 'Devolucion'
      AND mi.precio_venta IS NULL
      AND mi.id_documento IS NOT NULL
      AND ISNULL(a.PrecioVenta,0) > 0;
END");
    }
    // ── V293: Franquicias — sucursal-franquicia = tienda comercial ──────
    // Las sucursales franquicia se marcan en el catálogo Tiendas con el flag EsFranquicia
    // (DEFAULT 0); TiendaReportesPermitidos guarda los reportes permitidos por tienda.
    internal static void V293_TiendaFranquiciaReportes(SqlConnection c, SqlTransaction tx)
    {
        // The flag is added NOT NULL with default 0, so every existing store starts as not a
        // franchise.
        if (TablaExisteMig(c, tx, "Tiendas"))
            Exec(c, tx, @"IF COL_LENGTH('dbo.Tiendas','EsFranquicia') IS NULL
    ALTER TABLE dbo.Tiendas ADD EsFranquicia BIT NOT NULL CONSTRAINT DF_Tiendas_EsFranquicia DEFAULT(0);");

        // The composite key allows each report key only once per store. Inserting the same pair
        // again fails. The table is created even when Tiendas does not exist, because IdTienda has
        // no foreign key.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiendaReportesPermitidos', N'U') IS NULL
CREATE TABLE dbo.TiendaReportesPermitidos (
    IdTienda INT           NOT NULL,
    Clave    NVARCHAR(150) NOT NULL,
    CONSTRAINT PK_TiendaReportesPermitidos PRIMARY KEY (IdTienda, Clave)
);");
    }

    // ── V294: Tiendas comerciales → Franquiciatarios / Sucursales ───────────
    // Agrega el vínculo tienda→franquiciatario y el permiso de ver los reportes
    // consolidados del franquiciatario (DEFAULT 0).
    internal static void V294_TiendaFranquiciatarioAgrupado(SqlConnection c, SqlTransaction tx)
    {
        // The store-to-franchisee link starts NULL for every store. No foreign key is declared.
        if (TablaExisteMig(c, tx, "Tiendas"))
            Exec(c, tx, @"IF COL_LENGTH('dbo.Tiendas','IdFranquiciatario') IS NULL
    ALTER TABLE dbo.Tiendas ADD IdFranquiciatario INT NULL;");
        // This is skipped when V289 has not created Franquiciatarios. Existing franchisees get 0,
        // so consolidated reports are off until they are enabled.
        if (TablaExisteMig(c, tx, "Franquiciatarios"))
            Exec(c, tx, @"IF COL_LENGTH('dbo.Franquiciatarios','PermiteReportesAgrupados') IS NULL
    ALTER TABLE dbo.Franquiciatarios ADD PermiteReportesAgrupados BIT NOT NULL CONSTRAINT DF_Franq_RepAgrup DEFAULT(0);");
    }

    // ── #V295: Identidad de franquiciatario por usuario ──────
    // Usuarios.IdFranquiciatario liga al usuario con su franquiciatario. Nace NULL para
    // NO cambiar el comportamiento de los usuarios actuales. Idempotente (COL_LENGTH NULL).
    internal static void V295_UsuarioFranquiciatario(SqlConnection c, SqlTransaction tx)
    {
        // Existing users start with NULL, so no current user is tied to a franchisee by this step.
        if (TablaExisteMig(c, tx, "Usuarios"))
            Exec(c, tx, @"IF COL_LENGTH('dbo.Usuarios','IdFranquiciatario') IS NULL
    ALTER TABLE dbo.Usuarios ADD IdFranquiciatario INT NULL;");
    }

    // ── #V296: Índices de rendimiento en lecturas calientes ─────────────────────────────
    // Delegado al helper IndicesRendimiento. Corre en Task.Run: CREATE INDEX sobre tablas
    // grandes puede tardar más de lo que conviene bloquear el arranque. Los errores solo
    // se registran.
    internal static void V296_IndicesRendimiento(SqlConnection c, SqlTransaction tx)
    {
        // This is fire-and-forget. The method returns before any index exists, and the index work
        // never uses c or tx, so it runs outside this migration's transaction. A rollback here
        // does not undo created indexes, and an index failure does not fail the migration.
        // Exceptions are caught inside the task so that none is left unobserved, and only the
        // message is logged.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { IndicesRendimiento.ConstruirTodosBestEffort(); }
            catch (Exception ex) { Helpers.AppLogger.Debug($"[V296] índices rendimiento: {ex.Message}"); }
        });
    }
    // ── V297: Columnas del núcleo POS. ──
    // Instalaciones con base legada pueden no tenerlas. Agregado aditivo: nullable,
    // idempotente.
    internal static void V297_ColumnasNucleo(SqlConnection c, SqlTransaction tx)
    {
        // Table and column names are placed into the SQL text, not passed as parameters, so only
        // literal names belong here. Every added column is nullable and has no default, so
        // existing rows read NULL, not 0 or false. Callers must treat NULL as "unknown". A missing
        // table is skipped without error.
        void AddCol(string tabla, string col, string tipo) => Exec(c, tx, $@"IF OBJECT_ID('dbo.{tabla}','U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','{col}') IS NULL
    ALTER TABLE dbo.{tabla} ADD {col} {tipo} NULL;");
        // Ventas
        AddCol("Ventas", "SaldoPendiente", "DECIMAL(18,2)");
        // Like every column added here, this is nullable with no default. Sales saved before this
        // change read NULL.
        AddCol("Ventas", "IdTienda", "INT");
        // Nullable. Older sales have no register assigned.
        AddCol("Ventas", "IdCaja", "INT");
        // Nullable. Older sales have no salesperson assigned.
        AddCol("Ventas", "IdVendedor", "INT");
        // Nullable. Older sales have no warehouse assigned.
        AddCol("Ventas", "IdAlmacen", "INT");
        // Nullable with no default, so existing sales read NULL, not 0. Queries that filter on
        // this flag need ISNULL or an equivalent.
        AddCol("Ventas", "Cancelada", "BIT");
        // Compras
        AddCol("Compras", "SaldoPendiente", "DECIMAL(18,2)");
        // FormasPago
        AddCol("FormasPago", "EsEfectivo", "BIT");
        // This is added without a default, so existing payment methods read NULL.
        AddCol("FormasPago", "EsTarjeta", "BIT");
        // This is added without a default, so existing payment methods read NULL.
        AddCol("FormasPago", "EsTransferencia", "BIT");
        // Pagos / CorteCaja / Cajas
        AddCol("Pagos", "IdCaja", "INT");
        // The cash register link is nullable, so earlier cash counts have none.
        AddCol("CorteCaja", "IdCaja", "INT");
        // The register's warehouse is nullable, so existing registers have none.
        AddCol("Cajas", "IdAlmacen", "INT");
    }

    // ── V298: Carta Porte — sin cambios de esquema en esta versión. ──
    internal static void V298_CartaPorteModelo(SqlConnection c, SqlTransaction tx)
    {
    }

    // ── V299: Tabla CartaPorteUbicacion. ──
    // El identificador SAT 'IDUbicacion' colisiona (sin distinguir mayúsculas) con la PK
    // 'IdUbicacion', así que se guarda como IdUbicacionSat. Idempotente: cada paso
    // revisa existencia antes de actuar.
    internal static void V299_CartaPorteUbicacionFix(SqlConnection c, SqlTransaction tx)
    {
        // 1) Crear la tabla completa si no existe.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.CartaPorteUbicacion','U') IS NULL
CREATE TABLE dbo.CartaPorteUbicacion (
    IdUbicacion       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCartaPorte      INT           NOT NULL,
    TipoUbicacion     NVARCHAR(10)  NOT NULL,
    IdUbicacionSat    NVARCHAR(10)  NULL,   -- SAT 'IDUbicacion' (renombrado por colisión CI con la PK)
    RFC               NVARCHAR(13)  NULL,
    NombreRemitenteDestinatario NVARCHAR(200) NULL,
    NumRegIdTrib      NVARCHAR(40)  NULL,
    ResidenciaFiscal  NVARCHAR(3)   NULL,
    FechaHoraSalidaLlegada DATETIME NULL,
    DistanciaRecorrida DECIMAL(10,3) NULL,
    Calle             NVARCHAR(200) NULL,
    NumeroExterior    NVARCHAR(50)  NULL,
    NumeroInterior    NVARCHAR(50)  NULL,
    Colonia           NVARCHAR(10)  NULL,
    Localidad         NVARCHAR(5)   NULL,
    Referencia        NVARCHAR(200) NULL,
    Municipio         NVARCHAR(5)   NULL,
    Estado            NVARCHAR(5)   NOT NULL DEFAULT 'JAL',
    Pais              NVARCHAR(3)   NOT NULL DEFAULT 'MEX',
    CodigoPostal      NVARCHAR(5)   NOT NULL DEFAULT ''
);");
        // 2) Índice por IdCartaPorte.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.CartaPorteUbicacion','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_CartaPorteUbicacion_IdCP')
    CREATE INDEX IX_CartaPorteUbicacion_IdCP ON dbo.CartaPorteUbicacion(IdCartaPorte);");
    }

    // V300: Retiros e Ingresos que alteran el efectivo esperado.
    // Se agrega el flag plano por forma de pago:
    // el motivo del movimiento NO identifica efectivo; la forma de pago sí.
    internal static void V300_FormasPagoAplicaRetiros(SqlConnection c, SqlTransaction tx)
    {
        // The column is added NOT NULL with a default, so existing payment methods get 0. The seed
        // below runs in its own batch after this one. Its UPDATE is wrapped in EXEC so it is
        // compiled only at run time, when both columns are known to exist. The seed runs only when
        // no method has the flag set to 1. Once any method is flagged, later runs leave the
        // choices as they are.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','AplicaRetirosIncrementos') IS NULL
    ALTER TABLE dbo.FormasPago ADD AplicaRetirosIncrementos BIT NOT NULL
        CONSTRAINT DF_FormasPago_AplicaRetirosIncrementos DEFAULT(0);");

        // Semilla: si no hay ningún flag activo, las formas de pago en
        // efectivo (EsEfectivo=1) quedan activas.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','AplicaRetirosIncrementos') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsEfectivo') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE ISNULL(AplicaRetirosIncrementos,0) = 1)
    EXEC('UPDATE dbo.FormasPago SET AplicaRetirosIncrementos = 1 WHERE ISNULL(EsEfectivo,0) = 1');");
    }

    /// <summary>
    /// V301: estado comercial de Articulos — Descontinuado y EnBaja.
    /// Idempotente: solo agrega las columnas si no existen.
    /// </summary>
    internal static void V301_ArticulosEstadoComercial(SqlConnection c, SqlTransaction tx)
    {
        // Both columns are added in one batch inside a single existence check. Each column has its
        // own COL_LENGTH guard, so a database that already has one of them gets only the other.
        // NOT NULL with DEFAULT(0) fills every existing article with 0. This means current
        // articles are neither discontinued nor being phased out after the change.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos','Descontinuado') IS NULL
        ALTER TABLE dbo.Articulos ADD Descontinuado BIT NOT NULL
            CONSTRAINT DF_Articulos_Descontinuado DEFAULT(0);
    IF COL_LENGTH('dbo.Articulos','EnBaja') IS NULL
        ALTER TABLE dbo.Articulos ADD EnBaja BIT NOT NULL
            CONSTRAINT DF_Articulos_EnBaja DEFAULT(0);
END");
    }
}

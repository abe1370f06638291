/*
 * Holds three schema upgrade steps of the partial Migrations class; each takes an open connection
 * and its transaction and passes both to every Exec and TablaExisteMig call, so a step's
 * statements commit or roll back together. Every CREATE, ALTER, index, seed row and screen row is
 * guarded by an existence check (OBJECT_ID, COL_LENGTH, sys.indexes, sys.foreign_keys or NOT
 * EXISTS), so running a step on a database that already has its objects skips the work already
 * done. The first step adds time billing for comandas and runs only when Mesas exists. The second
 * adds an online payment flag to whichever payment-form catalog exists, plus a log of the charges
 * sent. The third builds the expense book and, when VistasPersonalizadas exists, registers its
 * screens. Within each step a table is created before the keys and indexes that point at it.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// 3.7.4: "cobro por tiempo de mesa" (billar, cabinas) — un minutero que corre sobre la COMANDA.
    ///
    /// El mismo reloj cubre una mesa de billar, una cabina de internet o un VIP. El minutero corre
    /// sobre la COMANDA, no sobre la mesa: cada periodo queda en ComandaTiempos ligado a su comanda.
    ///
    /// TiposMesa guarda TARIFA + FRACCIÓN + mínimo, tolerancia, máximo y modo de redondeo, NO
    /// "precio por hora": así se puede decir "$35 la media hora" con la tarifa de UNA fracción en
    /// un campo y la fracción en minutos en otro.
    internal static void V374_CobroPorTiempoDeMesa(SqlConnection c, SqlTransaction tx)
    {
        // The early return skips every object of this step, TiposMesa and ComandaTiempos included.
        // Because each statement below is guarded, a run made once Mesas exists creates whatever
        // is still missing.
        if (!TablaExisteMig(c, tx, "Mesas")) return;   // módulo de mesas apagado: no hay nada que medir

        // The CREATE runs only when TiposMesa is absent. An existing TiposMesa is left as it is,
        // because this step has no column-by-column completion for it. With the defaults, a row
        // inserted with only Nombre is a type that does not bill time: tariff 0, 60-minute
        // fraction, no minimum, tolerance or cap, and rounding mode 1. UQ_TiposMesa_Nombre rejects
        // a second type with the same name, including a second 'Mesa normal'.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiposMesa', N'U') IS NULL
CREATE TABLE dbo.TiposMesa (
    IdTipoMesa        INT IDENTITY(1,1) NOT NULL,
    Nombre            NVARCHAR(60)      NOT NULL,
    -- Interruptor por tipo: una mesa de comedor y una de billar conviven en el mismo salón.
    CobraTiempo       BIT               NOT NULL CONSTRAINT DF_TiposMesa_Cobra   DEFAULT(0),
    -- $60/hora = (60, 60).  $35 la media hora = (35, 30).
    TarifaFraccion    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_TiposMesa_Tarifa  DEFAULT(0),
    MinutosFraccion   INT               NOT NULL CONSTRAINT DF_TiposMesa_Fraccion DEFAULT(60),
    -- Cobro mínimo en minutos (0 = sin mínimo).
    MinutosMinimo     INT               NOT NULL CONSTRAINT DF_TiposMesa_Minimo  DEFAULT(0),
    -- Gracia sobre el EXCEDENTE de una fracción completa (0 = sin gracia).
    ToleranciaMinutos INT               NOT NULL CONSTRAINT DF_TiposMesa_Toler   DEFAULT(0),
    -- Tope de minutos cobrables del periodo (0 = sin tope). La red contra la mesa que nadie detuvo.
    MinutosMaximo     INT               NOT NULL CONSTRAINT DF_TiposMesa_Maximo  DEFAULT(0),
    -- 1=FracciónIniciada  2=Exacto (prorrateo)  3=Cercano
    ModoRedondeo      TINYINT           NOT NULL CONSTRAINT DF_TiposMesa_Modo    DEFAULT(1),
    -- Artículo con el que se asienta el renglón de tiempo. Es un artículo de verdad para que el
    -- cobro, el ticket, el corte y el CFDI lo traten como cualquier otro renglón: un importe que
    -- viviera aparte habría que sumarlo a mano en cada uno de esos cuatro lugares.
    IdArticuloServicio INT              NULL,
    Color             NVARCHAR(20)      NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_TiposMesa_Activo  DEFAULT(1),
    CONSTRAINT PK_TiposMesa        PRIMARY KEY (IdTipoMesa),
    CONSTRAINT UQ_TiposMesa_Nombre UNIQUE (Nombre)
);");

        // Adding the column as NULL needs no default. Every existing table row is left without a
        // type until one is assigned. The COL_LENGTH check keeps a second run from failing on a
        // duplicate column.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Mesas','IdTipoMesa') IS NULL
    ALTER TABLE dbo.Mesas ADD IdTipoMesa INT NULL;");

        // Each row is one timing period of a comanda; FechaFin NULL means the clock is still
        // running. The tariff columns have the same names and types as in TiposMesa, so starting a
        // period can copy the type's values one for one. IdMesa and IdTipoMesa are nullable, so a
        // period can exist without either. The result columns stay at 0 until the period is
        // stopped.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NULL
CREATE TABLE dbo.ComandaTiempos (
    IdComandaTiempo   INT IDENTITY(1,1) NOT NULL,
    IdComanda         INT               NOT NULL,
    IdMesa            INT               NULL,
    IdTipoMesa        INT               NULL,
    FechaInicio       DATETIME          NOT NULL,
    FechaFin          DATETIME          NULL,
    -- SNAPSHOT de la tarifa al arrancar: subir el precio hoy no reescribe lo que se está jugando.
    NombreTipo        NVARCHAR(60)      NOT NULL CONSTRAINT DF_CTiempos_NomTipo DEFAULT(''),
    TarifaFraccion    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_CTiempos_Tarifa  DEFAULT(0),
    MinutosFraccion   INT               NOT NULL CONSTRAINT DF_CTiempos_Fraccion DEFAULT(60),
    MinutosMinimo     INT               NOT NULL CONSTRAINT DF_CTiempos_Minimo  DEFAULT(0),
    ToleranciaMinutos INT               NOT NULL CONSTRAINT DF_CTiempos_Toler   DEFAULT(0),
    MinutosMaximo     INT               NOT NULL CONSTRAINT DF_CTiempos_Maximo  DEFAULT(0),
    ModoRedondeo      TINYINT           NOT NULL CONSTRAINT DF_CTiempos_Modo    DEFAULT(1),
    IdArticuloServicio INT              NULL,
    -- Resultado, escrito al detener. Derivable de las dos fechas: se guarda para que el reporte no
    -- tenga que recalcular el histórico y para que quede constancia de lo que se cobró ESE día.
    MinutosTranscurridos INT            NOT NULL CONSTRAINT DF_CTiempos_MinTrans DEFAULT(0),
    MinutosCobrados   INT               NOT NULL CONSTRAINT DF_CTiempos_MinCobr DEFAULT(0),
    Fracciones        DECIMAL(18,3)     NOT NULL CONSTRAINT DF_CTiempos_Frac    DEFAULT(0),
    Importe           DECIMAL(18,2)     NOT NULL CONSTRAINT DF_CTiempos_Importe DEFAULT(0),
    -- El renglón que este periodo generó. Es la idempotencia: con renglón, ya se cobró.
    IdDetalleComanda  INT               NULL,
    IdUsuarioInicio   INT               NULL,
    IdUsuarioFin      INT               NULL,
    -- Un periodo mal arrancado se DESACTIVA (con su motivo), no se borra: el reloj es un libro.
    Activo            BIT               NOT NULL CONSTRAINT DF_CTiempos_Activo  DEFAULT(1),
    Observaciones     NVARCHAR(300)     NOT NULL CONSTRAINT DF_CTiempos_Obs     DEFAULT(''),
    CONSTRAINT PK_ComandaTiempos PRIMARY KEY (IdComandaTiempo)
);");

        // The foreign key is added only when MaestroComandas exists; without it, IdComanda is not
        // checked against any table. This statement must follow the CREATE above, which is why it
        // also tests that ComandaTiempos exists.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MaestroComandas', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_CTiempos_Comanda')
    ALTER TABLE dbo.ComandaTiempos
        ADD CONSTRAINT FK_CTiempos_Comanda FOREIGN KEY (IdComanda)
            REFERENCES dbo.MaestroComandas(IdComanda);");

        // Una mesa no puede tener dos periodos abiertos a la vez: el índice único filtrado lo
        // garantiza en la base (la regla deja de ser cortesía de la pantalla).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UQ_CTiempos_MesaAbierta' AND object_id = OBJECT_ID('dbo.ComandaTiempos'))
    CREATE UNIQUE INDEX UQ_CTiempos_MesaAbierta
        ON dbo.ComandaTiempos(IdMesa)
        WHERE FechaFin IS NULL AND Activo = 1 AND IdMesa IS NOT NULL;");

        // Serves lookups of all periods of one comanda. IdComanda is also the column of the
        // foreign key, so when SQL Server checks for referencing periods on a change to
        // MaestroComandas, it can seek here instead of scanning.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_CTiempos_Comanda' AND object_id = OBJECT_ID('dbo.ComandaTiempos'))
    CREATE INDEX IX_CTiempos_Comanda ON dbo.ComandaTiempos(IdComanda);");

        // The filter keeps only periods whose FechaFin is NULL. A period leaves this index as soon
        // as it is stopped, so it stays the size of the clocks currently running. Unlike
        // UQ_CTiempos_MesaAbierta, it does not filter on Activo or IdMesa. Deactivated open
        // periods and periods with no mesa are therefore still included, ordered by FechaInicio.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_CTiempos_Abiertos' AND object_id = OBJECT_ID('dbo.ComandaTiempos'))
    CREATE INDEX IX_CTiempos_Abiertos ON dbo.ComandaTiempos(FechaInicio) WHERE FechaFin IS NULL;");

        // Solo como PUNTO DE PARTIDA: NO todas las mesas cobran tiempo. Trae un tipo "Mesa normal"
        // con el interruptor APAGADO; el administrador añade los de cobro.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.TiposMesa)
    INSERT INTO dbo.TiposMesa (Nombre, CobraTiempo, TarifaFraccion, MinutosFraccion, ModoRedondeo)
        VALUES (N'Mesa normal', 0, 0, 60, 1);");
    }
    /// 3.7.6: LANVEVIK INTERNACIONAL — forma de pago con cobro en línea.
    ///
    /// Añade la bandera EsLanvevikEjad al catálogo de formas de pago (FormasPago o FormasDePago,
    /// la que exista) y la bitácora TransaccionesLanvevik, donde queda cada cargo enviado con su
    /// referencia, su chargeId, el estado y la respuesta. El PIN no se almacena.
    internal static void V375_LanvevikEjadFormaPago(SqlConnection c, SqlTransaction tx)
    {
        // FormasPago is tested first. If both catalogs exist, only FormasPago gets the column; if
        // neither exists, tabla is empty, the ALTER is skipped, and the log table is still
        // created. The name interpolated into the SQL below can only be one of these two literals.
        string tabla = TablaExisteMig(c, tx, "FormasPago") ? "FormasPago"
                     : TablaExisteMig(c, tx, "FormasDePago") ? "FormasDePago" : "";
        // The default constraint name follows the table name, for example
        // DF_FormasPago_EsLanvevikEjad, so the two catalog variants never share one constraint name.
        // NOT NULL with DEFAULT(0) fills existing payment forms with 0, so none becomes an online
        // payment by the upgrade alone.
        if (tabla.Length > 0)
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tabla}', 'EsLanvevikEjad') IS NULL
    ALTER TABLE dbo.{tabla} ADD EsLanvevikEjad BIT NOT NULL
        CONSTRAINT DF_{tabla}_EsLanvevikEjad DEFAULT(0);");

        // One row per charge sent. Estado defaults to ENVIADO and FechaEnvio defaults to
        // SYSUTCDATETIME(), so a row written before the answer arrives already reads as sent with
        // its send time. ChargeId, FechaRespuesta, CodigoError, Mensaje and RespuestaRaw are
        // filled in afterward. Times here are UTC DATETIME2, while ComandaTiempos and Gastos use
        // DATETIME, and Gastos fills Fecha with local GETDATE(). Joining them by time needs a
        // conversion. MontoDevuelto keeps the returned amount apart from Monto, so the original
        // charge is not overwritten. There is no foreign key to the sale: IdVenta is a plain
        // nullable column.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik', N'U') IS NULL
CREATE TABLE dbo.TransaccionesLanvevik (
    IdTransaccionLanvevik INT IDENTITY(1,1) NOT NULL,
    -- ZALTANEX-{tienda}-{caja}-{folio}: la única liga entre el cargo de allá y la venta de acá.
    Referencia         NVARCHAR(40)      NOT NULL,
    -- NULL mientras la venta no se ha guardado: el cargo ocurre ANTES del commit.
    IdVenta            INT               NULL,
    Folio              NVARCHAR(50)      NULL,
    IdTienda           INT               NULL,
    IdCaja             INT               NULL,
    IdUsuario          INT               NULL,
    Socio              NVARCHAR(20)      NULL,
    -- Lo que devuelve Lanvevik. El PIN NO se guarda aquí ni en ninguna otra columna.
    CardNumber         NVARCHAR(40)      NULL,
    ChargeId           NVARCHAR(64)      NULL,
    Monto              DECIMAL(18,2)     NOT NULL CONSTRAINT DF_TransLanvevik_Monto    DEFAULT(0),
    MontoDevuelto      DECIMAL(18,2)     NOT NULL CONSTRAINT DF_TransLanvevik_Devuelto DEFAULT(0),
    Estado             NVARCHAR(20)      NOT NULL CONSTRAINT DF_TransLanvevik_Estado   DEFAULT(N'ENVIADO'),
    CodigoError        NVARCHAR(60)      NULL,
    Mensaje            NVARCHAR(400)     NULL,
    -- LIVE o TEST, tomado del prefijo de la API key. Pruebas y producción comparten Base URL en
    -- Lanvevik, así que sin esto no habría forma de saber si un cargo movió dinero de verdad.
    Ambiente           NVARCHAR(10)      NULL,
    RespuestaRaw       NVARCHAR(MAX)     NULL,
    FechaEnvio         DATETIME2         NOT NULL CONSTRAINT DF_TransLanvevik_FEnvio   DEFAULT(SYSUTCDATETIME()),
    FechaRespuesta     DATETIME2         NULL,
    FechaDevolucion    DATETIME2         NULL,
    CONSTRAINT PK_TransaccionesLanvevik PRIMARY KEY (IdTransaccionLanvevik)
);");

        // The index on Referencia is not unique. The table accepts several rows with the same
        // reference, so a lookup by reference can return more than one charge.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_TransLanvevik_Referencia' AND object_id = OBJECT_ID('dbo.TransaccionesLanvevik'))
    CREATE INDEX IX_TransLanvevik_Referencia ON dbo.TransaccionesLanvevik(Referencia);");
        // Filtered to rows that already have IdVenta. Charges still waiting for their sale to be
        // saved, with IdVenta NULL, stay out of this index; they can only be reached through
        // Referencia or the register and date index.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_TransLanvevik_IdVenta' AND object_id = OBJECT_ID('dbo.TransaccionesLanvevik'))
    CREATE INDEX IX_TransLanvevik_IdVenta ON dbo.TransaccionesLanvevik(IdVenta) WHERE IdVenta IS NOT NULL;");
        // IdCaja leads and FechaEnvio follows. A query for one register over a date range can seek
        // directly. A query filtered by date alone cannot seek on this index, because the date is
        // not the leading column.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_TransLanvevik_CajaFecha' AND object_id = OBJECT_ID('dbo.TransaccionesLanvevik'))
    CREATE INDEX IX_TransLanvevik_CajaFecha ON dbo.TransaccionesLanvevik(IdCaja, FechaEnvio);");
    }

    /// 3.7.7: LIBRO DE GASTOS.
    ///
    /// Catálogo de categorías (fijo/variable, si afecta la utilidad), la tabla de gastos con su
    /// liga opcional al asiento de caja y al libro del proveedor, sus índices y las dos pantallas
    /// (reporte y categorías) con su permiso por omisión.
    internal static void V376_LibroDeGastos(SqlConnection c, SqlTransaction tx)
    {
        // ── Categorías ────────────────────────────────────────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NULL
CREATE TABLE dbo.CategoriasGastos (
    IdCategoriaGasto INT IDENTITY(1,1) NOT NULL,
    Nombre           NVARCHAR(80)      NOT NULL,
    -- Fijo = se paga venda o no venda (renta, sueldos). Variable = sigue a la venta (fletes,
    -- comisiones de terminal). No cambia ningún cálculo; separa el gasto que se puede recortar
    -- del que no, que es la primera pregunta que hace quien ve el reporte en un mes malo.
    EsFijo           BIT               NOT NULL CONSTRAINT DF_CatGasto_EsFijo    DEFAULT(0),
    -- ¿Se resta en el reporte de utilidades? En 0 para lo que NO es gasto: traspaso a bóveda,
    -- préstamo al dueño, pago de mercancía (ya está en el costo de venta).
    AfectaUtilidad   BIT               NOT NULL CONSTRAINT DF_CatGasto_Afecta    DEFAULT(1),
    Orden            INT               NOT NULL CONSTRAINT DF_CatGasto_Orden     DEFAULT(0),
    Activo           BIT               NOT NULL CONSTRAINT DF_CatGasto_Activo    DEFAULT(1),
    CONSTRAINT PK_CategoriasGastos PRIMARY KEY (IdCategoriaGasto)
);");
        // En dos pasos: un CREATE condicional no añade columnas a una tabla que ya existía, así
        // que las que falten se suman con IF..ADD.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.CategoriasGastos','EsFijo')         IS NULL ALTER TABLE dbo.CategoriasGastos ADD EsFijo         BIT NOT NULL CONSTRAINT DF_CatGasto_EsFijo  DEFAULT(0);
    IF COL_LENGTH('dbo.CategoriasGastos','AfectaUtilidad') IS NULL ALTER TABLE dbo.CategoriasGastos ADD AfectaUtilidad BIT NOT NULL CONSTRAINT DF_CatGasto_Afecta DEFAULT(1);
    IF COL_LENGTH('dbo.CategoriasGastos','Orden')          IS NULL ALTER TABLE dbo.CategoriasGastos ADD Orden          INT NOT NULL CONSTRAINT DF_CatGasto_Orden  DEFAULT(0);
    IF COL_LENGTH('dbo.CategoriasGastos','Activo')         IS NULL ALTER TABLE dbo.CategoriasGastos ADD Activo         BIT NOT NULL CONSTRAINT DF_CatGasto_Activo DEFAULT(1);
END");
        // The seed runs only while CategoriasGastos has no rows at all. A database that already
        // has one category gets none of these, and a table emptied later is reseeded on the next
        // run. Orden advances in steps of 10, which leaves room to add categories in between; for
        // example, a new one with Orden 25 sorts between Luz (20) and Agua (30). The three rows
        // with AfectaUtilidad 0 start at 200, so they sort after every category that is subtracted
        // in the profit report.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.CategoriasGastos)
INSERT INTO dbo.CategoriasGastos (Nombre, EsFijo, AfectaUtilidad, Orden, Activo) VALUES
    (N'Renta',                          1, 1, 10, 1),
    (N'Luz',                            0, 1, 20, 1),
    (N'Agua',                           0, 1, 30, 1),
    (N'Teléfono e internet',            1, 1, 40, 1),
    (N'Sueldos y honorarios',           1, 1, 50, 1),
    (N'Comisiones bancarias y terminal',0, 1, 60, 1),
    (N'Mantenimiento',                  0, 1, 70, 1),
    (N'Papelería y limpieza',           0, 1, 80, 1),
    (N'Publicidad',                     0, 1, 90, 1),
    (N'Fletes y mensajería',            0, 1,100, 1),
    (N'Impuestos y derechos',           0, 1,110, 1),
    (N'Otros gastos',                   0, 1,120, 1),
    (N'Traspaso a bóveda',              0, 0,200, 1),
    (N'Préstamo / retiro del dueño',    0, 0,210, 1),
    (N'Pago a proveedor de mercancía',  0, 0,220, 1);");

        // ── Cabecera ──────────────────────────────────────────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NULL
CREATE TABLE dbo.Gastos (
    IdGasto           INT IDENTITY(1,1) NOT NULL,
    Folio             NVARCHAR(30)      NULL,
    Fecha             DATETIME          NOT NULL CONSTRAINT DF_Gastos_Fecha     DEFAULT(GETDATE()),
    IdTienda          INT               NULL,
    IdCaja            INT               NULL,
    IdUsuario         INT               NULL,
    IdCategoriaGasto  INT               NOT NULL,
    -- A quién se le pagó (o a quién se le debe, si es a crédito). NULL = no aplica.
    IdProveedor       INT               NULL,
    -- Concepto repetible capturado como artículo que NO maneja inventario. NULL = concepto libre.
    IdArticulo        INT               NULL,
    Concepto          NVARCHAR(300)     NULL,
    -- Folio del recibo/nota que respalda el gasto. Es lo que se busca cuando alguien reclama.
    Referencia        NVARCHAR(60)      NULL,
    Subtotal          DECIMAL(18,2)     NOT NULL CONSTRAINT DF_Gastos_Subtotal  DEFAULT(0),
    Iva               DECIMAL(18,2)     NOT NULL CONSTRAINT DF_Gastos_Iva       DEFAULT(0),
    -- Lo que de verdad salió. Es el importe del asiento de caja y el que resta en el reporte.
    Total             DECIMAL(18,2)     NOT NULL CONSTRAINT DF_Gastos_Total     DEFAULT(0),
    IdFormaPago       INT               NULL,
    EsCredito         BIT               NOT NULL CONSTRAINT DF_Gastos_Credito   DEFAULT(0),
    -- El asiento que de VERDAD se escribió en movimientos_caja. NULL = no salió del cajón
    -- (transferencia, tarjeta de la empresa, crédito del proveedor). Cancelar lee esta columna:
    -- un gasto sin asiento no puede devolver al cajón dinero que nunca salió de ahí.
    IdMovimientoCaja  INT               NULL,
    -- Asiento en el libro del proveedor cuando el gasto quedó a deber.
    IdMovProveedor    INT               NULL,
    -- CFDI del gasto, para el día que se importe el XML del recibo de luz. Hoy va NULL.
    Uuid              NVARCHAR(50)      NULL,
    Deducible         BIT               NOT NULL CONSTRAINT DF_Gastos_Deducible DEFAULT(0),
    Activo            BIT               NOT NULL CONSTRAINT DF_Gastos_Activo    DEFAULT(1),
    FechaCancelacion  DATETIME          NULL,
    UsuarioCancela    INT               NULL,
    MotivoCancelacion NVARCHAR(200)     NULL,
    CONSTRAINT PK_Gastos PRIMARY KEY (IdGasto)
);");

        // ── Tabla que ya existía: se completa columna por columna ──────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Gastos','Folio')             IS NULL ALTER TABLE dbo.Gastos ADD Folio             NVARCHAR(30)  NULL;
    IF COL_LENGTH('dbo.Gastos','IdTienda')          IS NULL ALTER TABLE dbo.Gastos ADD IdTienda          INT           NULL;
    IF COL_LENGTH('dbo.Gastos','IdCaja')            IS NULL ALTER TABLE dbo.Gastos ADD IdCaja            INT           NULL;
    IF COL_LENGTH('dbo.Gastos','IdUsuario')         IS NULL ALTER TABLE dbo.Gastos ADD IdUsuario         INT           NULL;
    IF COL_LENGTH('dbo.Gastos','IdProveedor')       IS NULL ALTER TABLE dbo.Gastos ADD IdProveedor       INT           NULL;
    IF COL_LENGTH('dbo.Gastos','IdArticulo')        IS NULL ALTER TABLE dbo.Gastos ADD IdArticulo        INT           NULL;
    IF COL_LENGTH('dbo.Gastos','Concepto')          IS NULL ALTER TABLE dbo.Gastos ADD Concepto          NVARCHAR(300) NULL;
    IF COL_LENGTH('dbo.Gastos','Referencia')        IS NULL ALTER TABLE dbo.Gastos ADD Referencia        NVARCHAR(60)  NULL;
    IF COL_LENGTH('dbo.Gastos','Subtotal')          IS NULL ALTER TABLE dbo.Gastos ADD Subtotal          DECIMAL(18,2) NOT NULL CONSTRAINT DF_Gastos_Subtotal  DEFAULT(0);
    IF COL_LENGTH('dbo.Gastos','Iva')               IS NULL ALTER TABLE dbo.Gastos ADD Iva               DECIMAL(18,2) NOT NULL CONSTRAINT DF_Gastos_Iva       DEFAULT(0);
    IF COL_LENGTH('dbo.Gastos','IdFormaPago')       IS NULL ALTER TABLE dbo.Gastos ADD IdFormaPago       INT           NULL;
    IF COL_LENGTH('dbo.Gastos','EsCredito')         IS NULL ALTER TABLE dbo.Gastos ADD EsCredito         BIT           NOT NULL CONSTRAINT DF_Gastos_Credito   DEFAULT(0);
    IF COL_LENGTH('dbo.Gastos','IdMovimientoCaja')  IS NULL ALTER TABLE dbo.Gastos ADD IdMovimientoCaja  INT           NULL;
    IF COL_LENGTH('dbo.Gastos','IdMovProveedor')    IS NULL ALTER TABLE dbo.Gastos ADD IdMovProveedor    INT           NULL;
    IF COL_LENGTH('dbo.Gastos','Uuid')              IS NULL ALTER TABLE dbo.Gastos ADD Uuid              NVARCHAR(50)  NULL;
    IF COL_LENGTH('dbo.Gastos','Deducible')         IS NULL ALTER TABLE dbo.Gastos ADD Deducible         BIT           NOT NULL CONSTRAINT DF_Gastos_Deducible DEFAULT(0);
    IF COL_LENGTH('dbo.Gastos','Activo')            IS NULL ALTER TABLE dbo.Gastos ADD Activo            BIT           NOT NULL CONSTRAINT DF_Gastos_Activo    DEFAULT(1);
    IF COL_LENGTH('dbo.Gastos','FechaCancelacion')  IS NULL ALTER TABLE dbo.Gastos ADD FechaCancelacion  DATETIME      NULL;
    IF COL_LENGTH('dbo.Gastos','UsuarioCancela')    IS NULL ALTER TABLE dbo.Gastos ADD UsuarioCancela    INT           NULL;
    IF COL_LENGTH('dbo.Gastos','MotivoCancelacion') IS NULL ALTER TABLE dbo.Gastos ADD MotivoCancelacion NVARCHAR(200) NULL;
END");

        // Fecha leads, so date-range reports can seek on it, and IdTienda narrows the result to
        // one store within those dates. A query by store with no date cannot seek here.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Gastos_FechaTienda' AND object_id=OBJECT_ID(N'dbo.Gastos'))
    CREATE INDEX IX_Gastos_FechaTienda ON dbo.Gastos (Fecha, IdTienda);");
        // Serves fetching and totaling the expenses of one category. IdCategoriaGasto is NOT NULL
        // in the CREATE, so every expense row is in this index.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Gastos_Categoria' AND object_id=OBJECT_ID(N'dbo.Gastos'))
    CREATE INDEX IX_Gastos_Categoria ON dbo.Gastos (IdCategoriaGasto);");
        // Filtered to rows with a supplier. Expenses with IdProveedor NULL, recorded as not
        // applicable, are left out, which keeps the index to the rows a supplier lookup can
        // return.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Gastos_Proveedor' AND object_id=OBJECT_ID(N'dbo.Gastos'))
    CREATE INDEX IX_Gastos_Proveedor ON dbo.Gastos (IdProveedor) WHERE IdProveedor IS NOT NULL;");

        // ── Pantallas ─────────────────────────────────────────────────────────────────
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // This code is reached only when VistasPersonalizadas exists. Without that table, the
        // early return above leaves the expense tables and indexes in place and writes no screen
        // rows. Each screen is identified by nombre_vista, so a row that already exists is never
        // inserted again. The report is CONSULTA with no edit form. The categories screen is
        // EDICION and uses the same form for viewing and editing. Both sit in module Cajas at
        // orden_item 80 and 81, so they appear next to each other. The INSERT does not set
        // permiso; the next statement fills it. That statement runs its UPDATEs through EXEC
        // because SQL Server compiles a whole batch before running it. A direct reference to a
        // permiso column that does not exist would make the batch fail even behind the COL_LENGTH
        // check. Deferring the text to EXEC compiles it only after the check passes.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'GastosReporte')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Cajas',N'Gastos',N'GastosReporte',N'Gastos',N'CONSULTA',1,2,80,N'FrmReporteGastos',NULL);

IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'GastosCategorias')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Cajas',N'Categorías de gastos',N'GastosCategorias',N'CategoriasGastos',N'EDICION',1,2,81,N'FrmCategoriasGastos',N'FrmCategoriasGastos');");

        // Permiso por omisión solo donde está vacío: no toca las filas que el admin ya llenó.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
BEGIN
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_CAJA''
     WHERE nombre_vista = N''GastosReporte''   AND (permiso IS NULL OR LTRIM(RTRIM(permiso))='''');');
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CFG_FORMAS_PAGO''
     WHERE nombre_vista = N''GastosCategorias'' AND (permiso IS NULL OR LTRIM(RTRIM(permiso))='''');');
END");
    }
}

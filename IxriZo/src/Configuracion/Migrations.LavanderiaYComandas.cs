using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones de esquema v3.82 a v3.90 (lote Lavandería + Comandas + Producción + Nómina + KDS).
/// Todas son idempotentes: cada paso comprueba si el objeto ya existe antes de crearlo.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// v3.82 — Anticipos nominativos de Lavandería.
    ///
    /// Guarda el dinero a cuenta de cada orden con su forma de pago y el movimiento de caja
    /// que lo registró. `FechaCancelacion/MotivoCancelacion/IdMovimientoCajaCancel` dejan
    /// rastro de la cancelación de un anticipo.
    /// </summary>
    internal static void V382_LavanderiaAnticipos(SqlConnection c, SqlTransaction tx)
    {
        // Without LavOrdenes the whole version is skipped, including the table and the indexes. A
        // later run after that table exists will create everything, because each step checks for
        // existence first.
        if (!TablaExisteMig(c, tx, "LavOrdenes")) return;

        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenAnticipos', N'U') IS NULL
CREATE TABLE dbo.LavOrdenAnticipos (
    IdAnticipo        INT IDENTITY(1,1) NOT NULL,
    IdOrden           INT               NOT NULL,
    -- La forma con la que el cliente PAGÓ el anticipo. No es lo mismo efectivo que tarjeta ni para
    -- el corte por forma ni para la conciliación bancaria, así que se guarda.
    IdFormaPago       INT               NOT NULL,
    Monto             DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavAnt_Monto  DEFAULT(0),
    Fecha             DATETIME          NOT NULL CONSTRAINT DF_LavAnt_Fecha  DEFAULT(GETDATE()),
    IdUsuario         INT               NULL,
    IdTienda          INT               NULL,
    IdCaja            INT               NULL,
    -- El 'Incremento' que metió este dinero al cajón. Se guarda para poder cancelarlo con su
    -- contra-asiento EXACTO: sin esto habría que adivinar por importe y fecha, y dos anticipos del
    -- mismo monto el mismo día serían indistinguibles.
    IdMovimientoCaja  INT               NULL,
    Referencia        NVARCHAR(100)     NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_LavAnt_Activo DEFAULT(1),
    FechaCancelacion  DATETIME          NULL,
    MotivoCancelacion NVARCHAR(200)     NULL,
    IdMovimientoCajaCancel INT          NULL,
    RowGuid           UNIQUEIDENTIFIER  NULL CONSTRAINT DF_LavOrdenAnticipos_RowGuid DEFAULT NEWID(),
    CONSTRAINT PK_LavOrdenAnticipos PRIMARY KEY (IdAnticipo)
);");

        // The foreign key is a separate step so that a table created in an earlier run without it
        // still receives it. Once it exists, every IdOrden must match a row in LavOrdenes, and an
        // order that has anticipos cannot be deleted.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenAnticipos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavAnticipo_Orden')
    ALTER TABLE dbo.LavOrdenAnticipos
        ADD CONSTRAINT FK_LavAnticipo_Orden FOREIGN KEY (IdOrden)
            REFERENCES dbo.LavOrdenes(IdOrden);");

        // This is a filtered index, so it only serves queries that also filter on Activo = 1.
        // Cancelled anticipos (Activo = 0) are not in it.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenAnticipos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavAnticipos_Orden' AND object_id = OBJECT_ID('dbo.LavOrdenAnticipos'))
    CREATE INDEX IX_LavAnticipos_Orden ON dbo.LavOrdenAnticipos(IdOrden) WHERE Activo = 1;");

        // Filtering out NULLs allows any number of rows with RowGuid NULL. Non-NULL guids must be
        // unique, so a row that arrives with a repeated guid fails to insert.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenAnticipos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_LavOrdenAnticipos_RowGuid' AND object_id = OBJECT_ID('dbo.LavOrdenAnticipos'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_LavOrdenAnticipos_RowGuid
        ON dbo.LavOrdenAnticipos(RowGuid) WHERE RowGuid IS NOT NULL;");
    }

    /// <summary>
    /// v3.83 — Cortesías y descuentos de comanda con motivo obligatorio.
    ///
    /// Crea el catálogo de motivos de ajuste y marca en el detalle de la comanda si la línea es
    /// cortesía, con qué motivo y por qué importe.
    /// </summary>
    internal static void V383_CortesiasMotivosComanda(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "DetalleComandas")) return;

        // UQ_MotivosAjusteComanda_Nombre means two reasons can never share a name, even if one of
        // them is inactive. Tipo values outside 1–3 are not blocked by any constraint.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MotivosAjusteComanda', N'U') IS NULL
CREATE TABLE dbo.MotivosAjusteComanda (
    IdMotivoAjuste INT IDENTITY(1,1) NOT NULL,
    Nombre         NVARCHAR(80)      NOT NULL,
    -- 1=Cortesía (no se cobra, SÍ se preparó)  2=Descuento (se cobra menos)  3=Cancelación (no se preparó)
    Tipo           TINYINT           NOT NULL CONSTRAINT DF_MotAjComanda_Tipo   DEFAULT(1),
    -- Descuento sugerido al elegir el motivo; 0 = lo teclea quien lo aplica.
    PorcentajeSugerido DECIMAL(9,4)  NOT NULL CONSTRAINT DF_MotAjComanda_Pct    DEFAULT(0),
    -- Exige autorización de supervisor aunque quien lo aplica tenga el permiso.
    RequiereAutorizacion BIT         NOT NULL CONSTRAINT DF_MotAjComanda_Aut    DEFAULT(0),
    Orden          INT               NOT NULL CONSTRAINT DF_MotAjComanda_Orden  DEFAULT(0),
    Activo         BIT               NOT NULL CONSTRAINT DF_MotAjComanda_Activo DEFAULT(1),
    CONSTRAINT PK_MotivosAjusteComanda        PRIMARY KEY (IdMotivoAjuste),
    CONSTRAINT UQ_MotivosAjusteComanda_Nombre UNIQUE (Nombre)
);");

        // NOT NULL with a default makes every existing detail line read as EsCortesia = 0, so
        // older comandas count as not courtesy.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleComandas','EsCortesia') IS NULL
    ALTER TABLE dbo.DetalleComandas
        ADD EsCortesia BIT NOT NULL CONSTRAINT DF_DetComandas_EsCortesia DEFAULT(0);");

        // This column is nullable and has no foreign key to MotivosAjusteComanda, so the schema
        // accepts any value or none.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleComandas','IdMotivoAjuste') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IdMotivoAjuste INT NULL;");

        // Lo que la cortesía NO cobró — se congela al aplicar para que sea evidencia de cuánto
        // se regaló sin reconstruirlo del precio del artículo (que el día de mañana cambia).
        Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleComandas','ImporteCortesia') IS NULL
    ALTER TABLE dbo.DetalleComandas
        ADD ImporteCortesia DECIMAL(18,2) NOT NULL CONSTRAINT DF_DetComandas_ImpCortesia DEFAULT(0);");

        // The filter keeps only courtesy lines, so the index stays small compared with the full
        // detail table.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleComandas','EsCortesia') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_DetComandas_Cortesia' AND object_id = OBJECT_ID('dbo.DetalleComandas'))
    CREATE INDEX IX_DetComandas_Cortesia ON dbo.DetalleComandas(EsCortesia) WHERE EsCortesia = 1;");

        // Catálogo base, solo si la tabla está vacía.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.MotivosAjusteComanda)
BEGIN
    INSERT INTO dbo.MotivosAjusteComanda (Nombre, Tipo, PorcentajeSugerido, RequiereAutorizacion, Orden) VALUES
        (N'Error de cocina',        1, 100, 0, 10),
        (N'Reclamo del cliente',    1, 100, 1, 20),
        (N'Cumpleaños',             1, 100, 0, 30),
        (N'Cliente frecuente',      2,  10, 1, 40),
        (N'Personal de la casa',    1, 100, 1, 50),
        (N'Producto agotado',       3,   0, 0, 60),
        (N'Error de captura',       3,   0, 0, 70);
END");
    }

    /// <summary>
    /// v3.84 — Tablero de Estatus y Consulta de Órdenes de Lavandería, CATALOGADOS.
    ///
    /// Se registran en el menú como un ítem cualquiera, así que se pueden desactivar, reordenar
    /// y dar permiso propio. El script solo inserta lo que falte.
    /// </summary>
    internal static void V384_LavanderiaTableroYConsulta(SqlConnection c, SqlTransaction tx)
    {
        // Both menu items and their permissions depend on VistasPersonalizadas. If it is missing,
        // nothing in this version runs.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavTablero')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Tablero',N'LavTablero',N'LavOrdenes',N'EDICION',1,60,15,N'FrmTableroLavanderia',N'FrmTableroLavanderia');");

        // A CONSULTA screen is registered with an empty edit form, whereas LavTablero uses the
        // same form for both columns.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'LavConsultaOrdenes')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Lavandería',N'Consulta de órdenes',N'LavConsultaOrdenes',N'LavOrdenes',N'CONSULTA',1,60,35,N'FrmConsultaOrdenesLavanderia',N'');");

        // Permisos, independientes del de Órdenes.
        //
        // ⚠ SOLO cuando el permiso llega VACÍO. Así jamás pisa lo que se haya asignado a mano.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
BEGIN
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_ESTATUS'
     WHERE nombre_vista = N'LavTablero' AND ISNULL(permiso, N'') = N'';

    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_ENTREGA'
     WHERE nombre_vista = N'LavConsultaOrdenes' AND ISNULL(permiso, N'') = N'';
END");
    }

    /// <summary>
    /// v3.85 — Escaneo para tomar inventario por CÓDIGO DE BARRAS.
    ///
    /// Esta tabla guarda <b>cada escaneo por separado</b>, con lo leído tal cual, la cantidad que
    /// sumó, quién y cuándo. Cada captura nace con Activo = 1; desactivarla descuenta su cantidad
    /// sin destruir el rastro.
    /// </summary>
    internal static void V385_ConteoCapturaEscaneo(SqlConnection c, SqlTransaction tx)
    {
        // Unlike the other versions, this has no guard table, and it declares no foreign keys.
        // IdConteo, IdDetalle and IdArticulo are not checked against their tables.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NULL
BEGIN
    CREATE TABLE dbo.ConteoInventarioCaptura (
        IdCaptura   BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConteoInvCaptura PRIMARY KEY,
        IdConteo    INT            NOT NULL,
        IdDetalle   INT            NOT NULL,   -- renglón de ConteoInventarioDetalle al que sumó
        IdArticulo  INT            NOT NULL,
        CodigoLeido NVARCHAR(100)  NULL,       -- lo escaneado TAL CUAL (equivalente, peso, clave)
        Cantidad    DECIMAL(18,4)  NOT NULL,   -- lo que sumó ESTE escaneo, con factor ya aplicado
        Fecha       DATETIME       NOT NULL CONSTRAINT DF_ConteoInvCaptura_Fecha DEFAULT (GETDATE()),
        IdUsuario   INT            NULL,
        IdCaja      INT            NULL,
        Activo      BIT            NOT NULL CONSTRAINT DF_ConteoInvCaptura_Activo DEFAULT (1)
    );
END");

        // Para el total de cada renglón: la pesada puede llevar miles de escaneos y hay que poder
        // recalcularle a un renglón sin barrer todo el conteo.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ConteoInvCaptura_Detalle'
                     AND object_id = OBJECT_ID('dbo.ConteoInventarioCaptura'))
    CREATE INDEX IX_ConteoInvCaptura_Detalle
        ON dbo.ConteoInventarioCaptura(IdDetalle, Activo) INCLUDE (Cantidad);");

        // Fecha DESC supports listing a count's scans newest first without a sort step.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ConteoInvCaptura_Conteo'
                     AND object_id = OBJECT_ID('dbo.ConteoInventarioCaptura'))
    CREATE INDEX IX_ConteoInvCaptura_Conteo
        ON dbo.ConteoInventarioCaptura(IdConteo, Fecha DESC);");
    }

    /// <summary>
    /// v3.86 — Observaciones de la venta.
    ///
    /// La nota del ticket vive en `Ventas`, junto con el resto de los datos de la venta.
    /// </summary>
    internal static void V386_VentasObservaciones(SqlConnection c, SqlTransaction tx)
    {
        // If Ventas is missing, the column is not added. A later run adds it once the table
        // exists.
        if (!TablaExisteMig(c, tx, "Ventas")) return;

        // The column is nullable with no default, so existing sales read as NULL rather than an
        // empty note.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','Observaciones') IS NULL
    ALTER TABLE dbo.Ventas ADD Observaciones NVARCHAR(1000) NULL;");
    }

    /// <summary>
    /// v3.87 — Menú de Producción catalogado (cero hardcodeo).
    ///
    /// Registra las diez ventanas del módulo en <c>VistasPersonalizadas</c> para que respondan al
    /// Configurador de Menús. El permiso se siembra <b>solo si llega vacío</b>, para no pisar nada
    /// que se haya capturado a mano; la migración es idempotente.
    /// </summary>
    internal static void V387_ProduccionMenuShell(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Tuple order is (nombre_vista, nombre_item, tabla_origen, tipo_consulta, orden_item,
        // form, permiso), and both loops below rely on it. Several views share one permission, for
        // example ProdMrp and ProdDemanda both use FUNC_PROD_MRP.
        var items = new[]
        {
            ("ProdOrdenes",     "Órdenes de producción",          "OrdenesProduccion",  "EDICION",  10, "FrmOrdenesProduccion",   "FUNC_PROD_ORDEN_CREAR"),
            ("ProdTracker",     "Tracker (kanban)",               "OrdenesProduccion",  "EDICION",  20, "FrmTrackerProduccion",   "FUNC_PROD_ORDEN_ESTADO"),
            ("ProdRecetas",     "Recetas / escandallos",          "RecetasProduccion",  "EDICION",  30, "FrmRecetasProduccion",   "FUNC_PROD_RECETAS"),
            ("ProdCentros",     "Centros de trabajo",             "CentrosTrabajo",     "EDICION",  40, "FrmCentrosTrabajo",      "FUNC_PROD_CENTROS"),
            ("ProdEtapas",      "Etapas de producción",           "EtapasProduccion",   "EDICION",  50, "FrmEtapasProduccion",    "FUNC_PROD_ETAPAS"),
            ("ProdMrp",         "Planeación (MRP / compras)",     "OrdenesProduccion",  "CONSULTA", 60, "FrmSugerenciaProduccion","FUNC_PROD_MRP"),
            ("ProdDemanda",     "Asistente por demanda",          "OrdenesProduccion",  "CONSULTA", 70, "FrmSugerenciaDemanda",   "FUNC_PROD_MRP"),
            ("ProdReportes",    "Reportes de producción",         "OrdenesProduccion",  "CONSULTA", 80, "FrmReporteProduccion",   "FUNC_PROD_REPORTE"),
            ("ProdDashboard",   "Dashboard ejecutivo",            "OrdenesProduccion",  "CONSULTA", 90, "FrmDashboardProduccion", "FUNC_PROD_REPORTE"),
            ("ProdContabilidad","Contabilidad (cuentas / pólizas)","PolizasProduccion", "EDICION",  100, "FrmCuentasProduccion",   "FUNC_CONT_VER_POLIZAS")
        };

        // Every value is spliced straight into the SQL text. An apostrophe in any tuple string
        // would end the N'...' literal, so such a value would need to be written doubled.
        // formulario_edicion gets the form only for EDICION rows; CONSULTA rows get an empty
        // string.
        foreach (var (vista, item, tabla, tipo, orden, form, _) in items)
            Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'{vista}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Producción',N'{item}',N'{vista}',N'{tabla}',N'{tipo}',1,70,{orden},N'{form}',N'{(tipo == "EDICION" ? form : "")}');");

        // This runs after the inserts, so rows inserted in this run also get their permission.
        // Rows that already existed with a NULL or empty permiso are filled too. Rows that already
        // have a non-empty permiso are never changed.
        foreach (var (vista, _, _, _, _, _, permiso) in items)
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'{permiso}'
     WHERE nombre_vista = N'{vista}' AND ISNULL(permiso, N'') = N'';");
    }

    /// <summary>
    /// v3.88 — Descuento total de cuenta con motivo catalogado.
    ///
    /// La cabecera <c>MaestroComandas</c> guarda el motivo del catálogo, quién autorizó y el %
    /// aplicado del descuento total de la cuenta.
    /// </summary>
    internal static void V388_DescuentoCuentaComanda(SqlConnection c, SqlTransaction tx)
    {
        // All three columns and the index depend on MaestroComandas existing.
        if (!TablaExisteMig(c, tx, "MaestroComandas")) return;

        // There is no foreign key to MotivosAjusteComanda, so a deleted reason leaves the ID in
        // place here.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.MaestroComandas','IdMotivoAjuste') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdMotivoAjuste INT NULL;");

        // El agregado del descuento total, en la cabecera de la comanda.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.MaestroComandas','PorcentajeDescuento') IS NULL
    ALTER TABLE dbo.MaestroComandas
        ADD PorcentajeDescuento DECIMAL(9,4) NOT NULL
            CONSTRAINT DF_MaestroComandas_PctDcto DEFAULT(0);");

        // This is nullable with no foreign key. It holds an INT ID of whoever authorised.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.MaestroComandas','AutorizoDescuento') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD AutorizoDescuento INT NULL;");

        // The filter skips comandas without a discount reason, and those are the ones the default
        // NULL produces.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.MaestroComandas','IdMotivoAjuste') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_MaestroComandas_MotivoDcto'
                     AND object_id = OBJECT_ID('dbo.MaestroComandas'))
    CREATE INDEX IX_MaestroComandas_MotivoDcto
        ON dbo.MaestroComandas(IdMotivoAjuste) WHERE IdMotivoAjuste IS NOT NULL;");
    }

    /// <summary>
    /// v3.89 — Menú de Nómina catalogado (cero hardcodeo).
    ///
    /// Registra las 8 ventanas del módulo en <c>VistasPersonalizadas</c> para que se puedan
    /// desactivar y tengan permiso. El permiso se siembra <b>solo si llega vacío</b>, para no pisar
    /// nada que se haya capturado a mano; la migración es idempotente.
    /// </summary>
    internal static void V389_NominaMenuShell(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Same tuple layout as the Producción list. FUNC_NOM_CAPTURAR covers three screens and
        // FUNC_NOM_REPORTES covers two.
        var items = new[]
        {
            ("NomEmpleados",   "Empleados",                       "Empleados",        "EDICION",  10, "FrmEmpleados",                 "FUNC_NOM_EMPLEADOS"),
            ("NomPeriodos",    "Periodos y recibos",              "NominaPeriodos",   "EDICION",  20, "FrmNominaPeriodo",             "FUNC_NOM_CAPTURAR"),
            ("NomConceptos",   "Conceptos de nómina",             "NominaConceptos",  "EDICION",  30, "FrmNominaConceptos",           "FUNC_NOM_CONCEPTO_CONFIGURAR"),
            ("NomTablasFisc",  "Tablas fiscales (ISR/IMSS)",      "NominaConceptos",  "EDICION",  40, "FrmNominaTablasFiscales",      "FUNC_NOM_CONCEPTO_CONFIGURAR"),
            ("NomPtu",         "Reparto de PTU",                  "NominaPeriodos",   "EDICION",  50, "FrmNominaPtu",                 "FUNC_NOM_CAPTURAR"),
            ("NomAjusteAnual", "Ajuste anual de ISR",             "NominaPeriodos",   "EDICION",  60, "FrmNominaAjusteAnual",         "FUNC_NOM_CAPTURAR"),
            ("NomReportes",    "Reportes de nómina",              "NominaPeriodos",   "CONSULTA", 70, "FrmReporteNomina",             "FUNC_NOM_REPORTES"),
            ("NomDispersion",  "Dispersión bancaria",             "NominaPeriodos",   "CONSULTA", 80, "FrmNominaDispersion",          "FUNC_NOM_REPORTES")
        };

        // orden_modulo 71 places Nómina next to Producción (70). An existing nombre_vista is
        // skipped completely, so later edits to the tuple text never reach rows that are already
        // there.
        foreach (var (vista, item, tabla, tipo, orden, form, _) in items)
            Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'{vista}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Nómina',N'{item}',N'{vista}',N'{tabla}',N'{tipo}',1,71,{orden},N'{form}',N'{(tipo == "EDICION" ? form : "")}');");

        // Same rule as the insert loop above: only a NULL or empty permiso is filled, so a
        // permission assigned by hand survives every rerun.
        foreach (var (vista, _, _, _, _, _, permiso) in items)
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'{permiso}'
     WHERE nombre_vista = N'{vista}' AND ISNULL(permiso, N'') = N'';");
    }

    /// <summary>
    /// v3.90 — Restaurante: despacho a la cocina y carta digital.
    ///
    /// Cinco piezas, cada una condicionada a que exista su tabla ancla: ruteo de impresión por
    /// caja, tiempos de preparación, modificadores por categoría, cambios de guarnición en kits y
    /// la pantalla de disponibilidad de platillos en el menú. Idempotente.
    /// </summary>
    internal static void V390_RestauranteCocinaYCarta(SqlConnection c, SqlTransaction tx)
    {
        // 1) IdCaja en PuntosImpresionCategorias.
        if (TablaExisteMig(c, tx, "PuntosImpresionCategorias"))
        {
            // Existing rows get IdCaja = NULL because there is no default. The unique index
            // created below treats NULLs as equal. So two rows with the same IdPuntoImpresion and
            // IdCategoria and a NULL IdCaja will stop that index from being created.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NULL
    ALTER TABLE dbo.PuntosImpresionCategorias ADD IdCaja INT NULL;");

            // ⚠ La PK se suelta SOLO si la tabla NO está dentro de Change Tracking.
            Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM sys.key_constraints
           WHERE name = 'PK_PuntosImpresionCategorias'
             AND parent_object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
   AND NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables
                   WHERE object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
    ALTER TABLE dbo.PuntosImpresionCategorias DROP CONSTRAINT PK_PuntosImpresionCategorias;");

            // Unicidad por punto, categoría y caja, una vez que IdCaja existe.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_PIC_Punto_Categoria_Caja'
                     AND object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
    CREATE UNIQUE INDEX UX_PIC_Punto_Categoria_Caja
        ON dbo.PuntosImpresionCategorias(IdPuntoImpresion, IdCategoria, IdCaja);");

            // Ruteo por categoría y caja.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_PIC_Categoria_Caja'
                     AND object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
    CREATE INDEX IX_PIC_Categoria_Caja
        ON dbo.PuntosImpresionCategorias(IdCategoria, IdCaja) INCLUDE (IdPuntoImpresion);");
        }

        // 2) Tiempos de preparación en el platillo.
        if (TablaExisteMig(c, tx, "Articulos"))
        {
            // Existing articles get 0 here, and so does every new article that omits the value.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','MinutosPrepAmbar') IS NULL
    ALTER TABLE dbo.Articulos
        ADD MinutosPrepAmbar INT NOT NULL
            CONSTRAINT DF_Articulos_MinPrepAmbar DEFAULT(0);");

            // Like the amber threshold, this defaults to 0 for all existing and new rows. No
            // constraint orders it against MinutosPrepAmbar.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','MinutosPrepRojo') IS NULL
    ALTER TABLE dbo.Articulos
        ADD MinutosPrepRojo INT NOT NULL
            CONSTRAINT DF_Articulos_MinPrepRojo DEFAULT(0);");
        }

        // 3) Modificadores por categoría y quita de ingrediente del platillo.
        if (TablaExisteMig(c, tx, "Modificadores"))
        {
            // Deleting a modifier cascades to its category links. IdCategoria has no foreign key,
            // so removing a category leaves its rows here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasModificadores', N'U') IS NULL
CREATE TABLE dbo.CategoriasModificadores (
    IdCategoria    INT NOT NULL,
    IdModificador  INT NOT NULL,
    CONSTRAINT PK_CategoriasModificadores PRIMARY KEY (IdCategoria, IdModificador),
    CONSTRAINT FK_CatMod_Modificador FOREIGN KEY (IdModificador)
        REFERENCES dbo.Modificadores(IdModificador) ON DELETE CASCADE
);");

            // Deleting a modifier cascades here. IdArticulo has no foreign key, so a deleted
            // article leaves its exclusions behind.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosModificadoresExcluidos', N'U') IS NULL
CREATE TABLE dbo.ArticulosModificadoresExcluidos (
    IdArticulo     INT NOT NULL,
    IdModificador  INT NOT NULL,
    CONSTRAINT PK_ArtModExcluidos PRIMARY KEY (IdArticulo, IdModificador),
    CONSTRAINT FK_ArtModExc_Modificador FOREIGN KEY (IdModificador)
        REFERENCES dbo.Modificadores(IdModificador) ON DELETE CASCADE
);");
        }

        // 4) Carta digital — cambio de guarnición en kits. Depende de KitSlots.
        if (TablaExisteMig(c, tx, "KitSlots"))
        {
            // Each slot may have at most one swap per destination category. Deleting a KitSlot
            // removes its swaps through the cascade. ImporteExtra applies per unit; for example,
            // 15.00 on a kit sold twice adds 30.00.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.KitSlotCambios', N'U') IS NULL
CREATE TABLE dbo.KitSlotCambios (
    IdKitSlotCambio    INT IDENTITY(1,1) NOT NULL,
    IdKitSlot          INT               NOT NULL,
    IdCategoriaDestino INT               NOT NULL,
    -- Lo que se cobra de más por UNA unidad. 0 = el cambio se permite y no cuesta.
    ImporteExtra       DECIMAL(18,2)     NOT NULL CONSTRAINT DF_KitSlotCambios_Extra  DEFAULT(0),
    Activo             BIT               NOT NULL CONSTRAINT DF_KitSlotCambios_Activo DEFAULT(1),
    CONSTRAINT PK_KitSlotCambios PRIMARY KEY (IdKitSlotCambio),
    CONSTRAINT UQ_KitSlotCambios UNIQUE (IdKitSlot, IdCategoriaDestino),
    CONSTRAINT FK_KitSlotCambios_Slot FOREIGN KEY (IdKitSlot)
        REFERENCES dbo.KitSlots(IdKitSlot) ON DELETE CASCADE
);");
        }

        // 5) Menú catalogado (cero hardcodeo). El permiso se siembra solo si llega vacío.
        if (TablaExisteMig(c, tx, "VistasPersonalizadas") && TablaExisteMig(c, tx, "MaestroComandas"))
        {
            // This requires MaestroComandas as well as VistasPersonalizadas, so the screen appears
            // only in databases that have the restaurant module. It uses orden_modulo 60, the same
            // value Lavandería uses.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'RestDisponibilidad')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
         orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES (N'Restaurante', N'Disponibilidad de platillos', N'RestDisponibilidad',
            N'ArticulosCompuestos', N'CONSULTA', 1, 60, 90, N'FrmDisponibilidadPlatillos', N'');");

            // Only a NULL or empty permiso is filled, so a permission assigned by hand is never
            // overwritten.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_REST_DISPONIBILIDAD'
     WHERE nombre_vista = N'RestDisponibilidad' AND ISNULL(permiso, N'') = N'';");
        }
    }
}

using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones de estructura. Todo es idempotente y va bajo IF EXISTS /
/// IF COL_LENGTH(... ) IS NULL, así que cada una se puede volver a ejecutar entera.
/// </summary>
internal static partial class Migrations
{
    // ================================================================
    //  V391 — Comisiones del vendedor
    //
    //  Reglas de comisión y registro de lo devengado.
    //  BASE: lo cobrado, nunca el precio de lista.
    //  Devoluciones y cancelaciones se registran como filas negativas
    //  (contra-asientos) que cuelgan del documento original.
    //  ESPECIFICIDAD: gana la regla MÁS específica; NO se suman.
    //  Global 1, familia 2, categoría 3, artículo 4.
    // ================================================================
    internal static void V391_ComisionesVendedor(SqlConnection c, SqlTransaction tx)
    {
        // --- Reglas de comisión -------------------------------------------
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComisionReglas', N'U') IS NULL
CREATE TABLE dbo.ComisionReglas (
    IdReglaComision INT IDENTITY(1,1) NOT NULL,
    Nombre          NVARCHAR(80)      NOT NULL,
    -- Especificidad: 1=Global 2=Familia 3=Categoría 4=Artículo. Gana la MÁS específica y las
    -- reglas NO se suman; sumarlas haría que un artículo con tarifa propia dentro de una
    -- categoría con tarifa comisionara dos veces.
    Ambito          TINYINT           NOT NULL CONSTRAINT DF_ComReglas_Ambito DEFAULT(1),
    IdReferencia    INT               NOT NULL CONSTRAINT DF_ComReglas_Ref    DEFAULT(0),
    -- 1=% del importe COBRADO  2=% de la utilidad  3=monto fijo por unidad
    BaseCalculo     TINYINT           NOT NULL CONSTRAINT DF_ComReglas_Base   DEFAULT(1),
    Valor           DECIMAL(18,4)     NOT NULL CONSTRAINT DF_ComReglas_Valor  DEFAULT(0),
    -- NULL = aplica a todos. Una regla con mesero le gana a la general del mismo ámbito.
    IdMesero        INT               NULL,
    Desde           DATE              NULL,
    Hasta           DATE              NULL,
    Activo          BIT               NOT NULL CONSTRAINT DF_ComReglas_Activo DEFAULT(1),
    Orden           INT               NOT NULL CONSTRAINT DF_ComReglas_Orden  DEFAULT(0),
    FechaRegistro   DATETIME          NOT NULL CONSTRAINT DF_ComReglas_Fecha  DEFAULT(GETDATE()),
    CONSTRAINT PK_ComisionReglas PRIMARY KEY (IdReglaComision)
);");
        // The index follows the lookup order: active rules first, then by scope and referenced id.
        // IdMesero, BaseCalculo and Valor are included, so picking the most specific rule never
        // has to read the base table.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ComisionReglas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ComReglas_Busqueda' AND object_id = OBJECT_ID('dbo.ComisionReglas'))
    CREATE INDEX IX_ComReglas_Busqueda
        ON dbo.ComisionReglas(Activo, Ambito, IdReferencia) INCLUDE (IdMesero, BaseCalculo, Valor);");

        // --- Registro del devengado ----------------------------------------
        // Las líneas negativas son contra-asientos de devoluciones o cancelaciones.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ComisionesDevengadas', N'U') IS NULL
CREATE TABLE dbo.ComisionesDevengadas (
    IdComisionDevengada INT IDENTITY(1,1) NOT NULL,
    IdMesero        INT           NOT NULL,
    Fecha           DATETIME      NOT NULL CONSTRAINT DF_ComDev_Fecha DEFAULT(GETDATE()),
    -- El documento que la generó, para poder reconstruirla frente a quien reclama.
    IdDocumento     INT           NULL,
    OrigenDocumento NVARCHAR(30)  NULL,
    IdDetalle       INT           NULL,
    IdArticulo      INT           NULL,
    -- Sobre qué se calculó: lo que el cliente PAGÓ, no el precio de lista.
    ImporteBase     DECIMAL(18,2) NOT NULL CONSTRAINT DF_ComDev_Base  DEFAULT(0),
    -- La comisión. NEGATIVA en un contra-asiento (devolución o cancelación).
    Importe         DECIMAL(18,2) NOT NULL CONSTRAINT DF_ComDev_Imp   DEFAULT(0),
    -- SNAPSHOT de la regla: con qué se calculó. Sin esto, subir la tarifa mañana recalcularía
    -- el reporte del mes pasado y daría otro número cada vez que se abre.
    IdReglaAplicada INT           NULL,
    AmbitoAplicado  TINYINT       NULL,
    BaseAplicada    TINYINT       NULL,
    ValorAplicado   DECIMAL(18,4) NULL,
    EsReversa       BIT           NOT NULL CONSTRAINT DF_ComDev_Rev    DEFAULT(0),
    Motivo          NVARCHAR(200) NULL,
    IdUsuario       INT           NULL,
    Activo          BIT           NOT NULL CONSTRAINT DF_ComDev_Activo DEFAULT(1),
    CONSTRAINT PK_ComisionesDevengadas PRIMARY KEY (IdComisionDevengada)
);");
        // The per-seller report reads by seller and date range and adds up Importe. Offset rows
        // (negative) fall in the same range, so they subtract from the total without any special
        // handling.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ComisionesDevengadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ComDev_Mesero_Fecha' AND object_id = OBJECT_ID('dbo.ComisionesDevengadas'))
    CREATE INDEX IX_ComDev_Mesero_Fecha
        ON dbo.ComisionesDevengadas(IdMesero, Fecha) INCLUDE (Importe, ImporteBase);");
        // This is how the offset rows of one document are found: look up the rows by source and
        // id, then check Importe and Activo before reversing them, so a document is not cancelled
        // twice.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ComisionesDevengadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ComDev_Documento' AND object_id = OBJECT_ID('dbo.ComisionesDevengadas'))
    CREATE INDEX IX_ComDev_Documento
        ON dbo.ComisionesDevengadas(OrigenDocumento, IdDocumento) INCLUDE (Importe, Activo);");

        // --- Las dos opciones de mantenimiento ------------------------------
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            // The match is on nombre_vista, not on the visible name. A user who renames the menu
            // option does not trigger a second insert when this migration runs again.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'ComisionReglas')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
         orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES (N'Restaurante', N'Comisiones (reglas)', N'ComisionReglas',
            N'ComisionReglas', N'EDICION', 1, 60, 95, N'FrmComisionReglas', N'FrmComisionReglas');");
            // formulario_edicion is an empty string, not NULL, because this option is read-only
            // (CONSULTA) and has no edit form.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'ComisionReporte')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
         orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES (N'Restaurante', N'Comisiones devengadas', N'ComisionReporte',
            N'ComisionesDevengadas', N'CONSULTA', 1, 60, 96, N'FrmComisionReporte', N'');");
            // Sólo donde la columna 'permiso' ya existe y la fila aún no lo tiene.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_REST_COMISIONES'
     WHERE nombre_vista IN (N'ComisionReglas', N'ComisionReporte')
       AND ISNULL(permiso, N'') = N'';");
        }
    }

    // ================================================================
    //  V392 — Rollos / telas
    //
    //  Campos propios de una pieza de tela en Lotes, almacén por id junto al
    //  texto (el texto se conserva), búsqueda de rollos vigentes, reglas de
    //  corte de la empresa, autorizador en la bitácora de movimientos y la
    //  opción de consulta en el menú. Todo es NUEVO y aditivo.
    // ================================================================
    internal static void V392_RollosDeTela(SqlConnection c, SqlTransaction tx)
    {
        // Without Lotes there is nothing to extend here. The other tables in this migration are
        // checked one by one, because any of them may be missing independently.
        if (!TablaExisteMig(c, tx, "Lotes")) return; // BD legacy: no hay nada que tocar

        // --- Campos propios de una pieza de tela ---------------------------
        Exec(c, tx, "\r\nIF COL_LENGTH('dbo.Lotes','Tono') IS NULL\r\n    ALTER TABLE dbo.Lotes ADD Tono NVARCHAR(60) NULL;");
        // Ancho has three decimals, while the cutting thresholds in TrazabilidadConfig have four.
        // Both are NULL when no value is given, and NULL means "not set", not zero.
        Exec(c, tx, "\r\nIF COL_LENGTH('dbo.Lotes','Ancho') IS NULL\r\n    ALTER TABLE dbo.Lotes ADD Ancho DECIMAL(18,3) NULL;");

        // --- Almacén por id ------------------------------------------------
        // Se llena desde el nombre sólo donde aún no hay id: lo que ya tiene id no se sobrescribe.
        Exec(c, tx, "\r\nIF COL_LENGTH('dbo.Lotes','IdAlmacen') IS NULL\r\n    ALTER TABLE dbo.Lotes ADD IdAlmacen INT NULL;");
        // Names are matched after trimming spaces at both ends, so " Centro" and "Centro " count
        // as the same warehouse. If two warehouses share a trimmed name, which row's id ends up
        // written is not defined. Lotes.Almacen is not cleared and stays the source text.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Lotes','IdAlmacen') IS NOT NULL
   AND OBJECT_ID('dbo.Almacenes','U') IS NOT NULL
    UPDATE l SET l.IdAlmacen = a.IdAlmacen
      FROM dbo.Lotes l
      JOIN dbo.Almacenes a ON LTRIM(RTRIM(a.Nombre)) = LTRIM(RTRIM(l.Almacen))
     WHERE l.IdAlmacen IS NULL;");

        // --- Rollos vigentes de un artículo --------------------------------
        Exec(c, tx, "\r\nIF NOT EXISTS (SELECT 1 FROM sys.indexes\r\n               WHERE name = 'IX_Lotes_Art_Estado_Saldo' AND object_id = OBJECT_ID('dbo.Lotes'))\r\n    CREATE INDEX IX_Lotes_Art_Estado_Saldo\r\n        ON dbo.Lotes(IdArticulo, Estado, CantidadActual)\r\n        INCLUDE (NumeroLote, CantidadInicial, Almacen, FechaEntrada);");

        // --- Reglas de corte de la empresa ---------------------------------
        // Son reglas de la EMPRESA, no del artículo. NULL = no fijado.
        if (TablaExisteMig(c, tx, "TrazabilidadConfig"))
        {
            // All of these are nullable with no default, so an existing company keeps "not set"
            // and does not pick up a rule nobody chose.
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.TrazabilidadConfig','UmbralRetazo') IS NULL\r\n    ALTER TABLE dbo.TrazabilidadConfig ADD UmbralRetazo DECIMAL(18,4) NULL;");
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.TrazabilidadConfig','RemanenteMinimoUtil') IS NULL\r\n    ALTER TABLE dbo.TrazabilidadConfig ADD RemanenteMinimoUtil DECIMAL(18,4) NULL;");
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.TrazabilidadConfig','ExigeMismoTono') IS NULL\r\n    ALTER TABLE dbo.TrazabilidadConfig ADD ExigeMismoTono BIT NULL;");

            // Permitir cortar varios rollos en una sola venta es política de la EMPRESA.
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.TrazabilidadConfig','PermiteCorteMultiRollo') IS NULL\r\n    ALTER TABLE dbo.TrazabilidadConfig ADD PermiteCorteMultiRollo BIT NULL;");
        }

        // --- Autorizador del movimiento fuera de tolerancia ----------------
        if (TablaExisteMig(c, tx, "MovimientosLote"))
        {
            // This is NULL on ordinary movements. It only records who authorised a movement
            // outside tolerance.
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.MovimientosLote','IdUsuarioAutoriza') IS NULL\r\n    ALTER TABLE dbo.MovimientosLote ADD IdUsuarioAutoriza INT NULL;");

            // El historial de un rollo se lee por rollo y por fecha.
            Exec(c, tx, "\r\nIF NOT EXISTS (SELECT 1 FROM sys.indexes\r\n               WHERE name = 'IX_MovLote_Lote_Fecha' AND object_id = OBJECT_ID('dbo.MovimientosLote'))\r\n    CREATE INDEX IX_MovLote_Lote_Fecha\r\n        ON dbo.MovimientosLote(IdLote, Fecha)\r\n        INCLUDE (TipoMovimiento, Cantidad, SaldoAnterior, SaldoActual, TipoDocumento, IdDocumento);");
        }

        // --- Opción de mantenimiento ---------------------------------------
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            // The new option takes the existing lot permission, not a new one, so whoever can
            // already see lots sees rolls without anyone handing out new permissions.
            Exec(c, tx, "\r\nIF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'RollosTela')\r\n    INSERT INTO dbo.VistasPersonalizadas\r\n        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,\r\n         orden_modulo, orden_item, formulario_consulta, formulario_edicion)\r\n    VALUES (N'Inventario', N'Rollos / Telas', N'RollosTela',\r\n            N'Lotes', N'CONSULTA', 1, 30, 70, N'FrmRollos', N'');");
            // An empty permission counts the same as NULL. A permission someone already set by
            // hand is left alone.
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL\r\n    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_TRZ_VER_LOTES'\r\n     WHERE nombre_vista = N'RollosTela'\r\n       AND ISNULL(permiso, N'') = N'';");
        }
    }

    // ================================================================
    //  V393 — Alcance por rollo: una LISTA configurable, no el tipo de artículo.
    //
    //  Por familia o categoría, y la EXCLUSIÓN pesa igual que la inclusión:
    //  sirve para sacar una categoría entera de un negocio que por lo demás
    //  es todo telas.
    // ================================================================
    internal static void V393_RolloAlcance(SqlConnection c, SqlTransaction tx)
    {
        // ControlPorRollo is added as nullable, so existing companies stay in the "not set" state.
        if (TablaExisteMig(c, tx, "TrazabilidadConfig"))
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.TrazabilidadConfig','ControlPorRollo') IS NULL\r\n    ALTER TABLE dbo.TrazabilidadConfig ADD ControlPorRollo BIT NULL;");

        // Ámbitos: 2=Familia, 3=Categoría. IdReferencia guarda el id de la familia o categoría.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RolloAlcance', N'U') IS NULL
CREATE TABLE dbo.RolloAlcance (
    IdRolloAlcance INT IDENTITY(1,1) NOT NULL,
    -- 2 = Familia, 3 = Categoría. El 4 (artículo) vive en TrazabilidadConfig, que es donde ya
    -- están sus otros parámetros; duplicarlo aquí daría dos lugares donde decir lo mismo.
    Ambito         TINYINT       NOT NULL CONSTRAINT DF_RollAlc_Ambito DEFAULT(3),
    IdReferencia   INT           NOT NULL,
    -- 1 = va por rollo; 0 = NO va por rollo. La exclusión importa tanto como la inclusión: sirve
    -- para sacar una categoría entera de un negocio que por lo demás es todo telas.
    Aplica         BIT           NOT NULL CONSTRAINT DF_RollAlc_Aplica DEFAULT(1),
    Activo         BIT           NOT NULL CONSTRAINT DF_RollAlc_Activo DEFAULT(1),
    FechaRegistro  DATETIME      NOT NULL CONSTRAINT DF_RollAlc_Fecha  DEFAULT(GETDATE()),
    CONSTRAINT PK_RolloAlcance PRIMARY KEY (IdRolloAlcance)
);");
        // Una sola regla por referencia: aplicar-y-no-aplicar a la vez no se decide.
        Exec(c, tx, "\r\nIF OBJECT_ID('dbo.RolloAlcance','U') IS NOT NULL\r\n   AND NOT EXISTS (SELECT 1 FROM sys.indexes\r\n                   WHERE name = 'UX_RolloAlcance_Ambito' AND object_id = OBJECT_ID('dbo.RolloAlcance'))\r\n    CREATE UNIQUE INDEX UX_RolloAlcance_Ambito ON dbo.RolloAlcance(Ambito, IdReferencia);");
    }

    // ================================================================
    //  V394 — PK sustituta de PuntosImpresionCategorias.
    //
    //  QUÉ CAMBIA: la PK. Antes era la doble (IdPuntoImpresion, IdCategoria):
    //  imposible una fila por (punto, categoría, caja). IdPIC IDENTITY pasa a
    //  ser la llave y el trío queda protegido por un índice único.
    //
    //  Si la tabla tenía Change Tracking se desactiva antes del cambio de llave
    //  y se re-activa al final, sólo si quedó una PK.
    // ================================================================
    internal static void V394_RuteoImpresionPkSustituta(SqlConnection c, SqlTransaction tx)
    {
        // Change tracking is switched off before the primary key is dropped and switched back on
        // at the end, because SQL Server will not drop the key of a change-tracked table. teniaCt
        // is read before anything changes, so the finally block only turns tracking back on for
        // tables that already had it.
        if (!TablaExisteMig(c, tx, "PuntosImpresionCategorias")) return;

        // ¿La tabla tenía Change Tracking? Sólo se conserva lo que ya había.
        bool teniaCt = EscalarBool(c, tx, @"
SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.change_tracking_tables
                         WHERE object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
            THEN 1 ELSE 0 END;");
        if (teniaCt)
            Exec(c, tx, "ALTER TABLE dbo.PuntosImpresionCategorias DISABLE CHANGE_TRACKING;");

        // The finally block runs even when a step throws. That way a half-done key change never
        // leaves tracking switched off without an attempt to restore it. Its own query checks
        // first that a primary key exists, because tracking cannot be enabled on a table without
        // one.
        try
        {
            // Columna de identidad para la llave nueva.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdPIC') IS NULL
    ALTER TABLE dbo.PuntosImpresionCategorias ADD IdPIC INT IDENTITY(1,1) NOT NULL;");

            // Only the old two-column key with this name is dropped; the COUNT(*) = 2 test covers
            // that. A rerun after the migration finds a key with one column (IdPIC), so it is kept
            // and the step does nothing.
            Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM sys.key_constraints
           WHERE name = 'PK_PuntosImpresionCategorias'
             AND parent_object_id = OBJECT_ID('dbo.PuntosImpresionCategorias')
             AND (SELECT COUNT(*) FROM sys.index_columns ic
                   JOIN sys.key_constraints kc ON kc.unique_index_id = ic.index_id
                                              AND kc.parent_object_id = ic.object_id
                  WHERE kc.name = 'PK_PuntosImpresionCategorias'
                    AND ic.object_id = OBJECT_ID('dbo.PuntosImpresionCategorias')) = 2)
    ALTER TABLE dbo.PuntosImpresionCategorias DROP CONSTRAINT PK_PuntosImpresionCategorias;");

            // This is wrapped in EXEC because the statement is only valid once IdPIC exists. It
            // runs only when the table has no primary key at all, so a key added by some other
            // means is never replaced.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdPIC') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.key_constraints
                   WHERE parent_object_id = OBJECT_ID('dbo.PuntosImpresionCategorias')
                     AND type = 'PK')
    EXEC('ALTER TABLE dbo.PuntosImpresionCategorias
             ADD CONSTRAINT PK_PuntosImpresionCategorias PRIMARY KEY (IdPIC)');");

            // Ya no puede ser la PK, pero impedir que se siembren dos filas con
            // el mismo trío sigue siendo lo correcto.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_PIC_Punto_Categoria_Caja'
                     AND object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
    CREATE UNIQUE INDEX UX_PIC_Punto_Categoria_Caja
        ON dbo.PuntosImpresionCategorias(IdPuntoImpresion, IdCategoria, IdCaja);");
        }
        finally
        {
            // Se re-activa SÓLO si la tabla tiene PK.
            if (teniaCt)
                Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables
               WHERE object_id = OBJECT_ID('dbo.PuntosImpresionCategorias'))
   AND EXISTS (SELECT 1 FROM sys.key_constraints
               WHERE parent_object_id = OBJECT_ID('dbo.PuntosImpresionCategorias') AND type = 'PK')
    ALTER TABLE dbo.PuntosImpresionCategorias
        ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = OFF);");
        }
    }

    // ================================================================
    //  V395 — El permiso del grupo del menú manda sobre sus opciones.
    //
    //  Cada pareja (permiso de la opción, permiso del grupo) acarrea las
    //  opciones al grupo que las gobierna; después se consolida el menú.
    // ================================================================
    internal static void V395_MenuAcordeonSemantico(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The same option permission can hang under more than one group.
        // MOVIMIENTOS_DE_INVENTARIOS appears with both Compras y Proveedores and Inventarios. Both
        // pairs are kept on purpose.
        AcarrearPermisosDeGrupoMenu(c, tx,
            ("FUNC_VISTA_ESTADISTICAS",                "FUNC_VISTA_ANALISIS_Y_ESTADISTICAS"),
            ("FUNC_VISTA_ANALISIS_BI",                 "FUNC_VISTA_ANALISIS_Y_ESTADISTICAS"),
            ("FUNC_VISTA_PROVEEDORES",                 "FUNC_VISTA_COMPRAS_Y_PROVEEDORES"),
            ("FUNC_VISTA_CUENTAS_POR_PAGAR",           "FUNC_VISTA_COMPRAS_Y_PROVEEDORES"),
            ("FUNC_VISTA_MOVIMIENTOS_DE_INVENTARIOS",  "FUNC_VISTA_COMPRAS_Y_PROVEEDORES"),
            ("FUNC_VISTA_MOVIMIENTOS_DE_INVENTARIOS",  "FUNC_VISTA_INVENTARIOS"),
            ("FUNC_VISTA_MOVIMIENTOS_DE_INVENTARIO",   "FUNC_VISTA_INVENTARIOS"),
            ("FUNC_VISTA_INVENTARIO",                  "FUNC_VISTA_INVENTARIOS"),
            ("FUNC_VISTA_CORTES",                      "FUNC_VISTA_CAJAS"),
            ("FUNC_VISTA_SERVICIOS_DE_VENTA",          "FUNC_VISTA_VENTAS"),
            ("FUNC_VISTA_CUENTAS_POR_COBRAR",          "FUNC_VISTA_CLIENTES"));

        // Consolidation runs after the carry-over, so the menu is rebuilt with each option already
        // under its group's permission.
        ConsolidarMenuAcordeon(c, tx);
    }

    // ================================================================
    //  V396 — El mismo criterio en Agrupadores y Personal.
    // ================================================================
    internal static void V396_MenuAgrupadoresYPersonal(SqlConnection c, SqlTransaction tx)
    {
        // Every menu migration checks for VistasPersonalizadas first and returns early on
        // databases that do not have it.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        AcarrearPermisosDeGrupoMenu(c, tx,
            ("FUNC_VISTA_AGRUPADORES", "FUNC_VISTA_ARTICULOS"),
            ("FUNC_VISTA_PERSONAL",    "FUNC_VISTA_ADMINISTRACION"));
        ConsolidarMenuAcordeon(c, tx);
    }

    // ================================================================
    //  V397 — Catálogos fuera de Artículos.
    //
    //  Las opciones activas de Artículos que tienen su gemela apagada en
    //  Agrupadores pasan a Catálogos. La collation va en las columnas del
    //  filtro para que la comparación no dependa de la del servidor.
    // ================================================================
    internal static void V397_CatalogosFueraDeArticulos(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // Without creada_por, user-created options cannot be told apart from system ones. So the
        // move is skipped entirely, rather than risking moving a user's own option.
        if (!EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;"))
            return;

        // Dos filas son la misma opción si el nombre, el formulario y la vista coinciden.
        // Sólo se mueve la fila activa y no creada por un usuario.
        Exec(c, tx, @"
UPDATE v SET modulo = N'Catálogos'
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.activo, 1) = 1
   AND v.creada_por IS NULL
   AND v.modulo COLLATE Latin1_General_CI_AI = N'Articulos'
   AND EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas t
         WHERE ISNULL(t.activo, 1) = 0
           AND t.id <> v.id
           AND t.modulo      COLLATE Latin1_General_CI_AI = N'Agrupadores'
           AND t.nombre_item COLLATE Latin1_General_CI_AI = v.nombre_item COLLATE Latin1_General_CI_AI
           AND ISNULL(t.formulario_consulta, N'') COLLATE Latin1_General_CI_AI
             = ISNULL(v.formulario_consulta, N'') COLLATE Latin1_General_CI_AI
           AND ISNULL(t.nombre_vista, N'') COLLATE Latin1_General_CI_AI
             = ISNULL(v.nombre_vista, N'') COLLATE Latin1_General_CI_AI)
   -- Si en Catálogos ya hubiera uno con ese nombre, no se mueve: chocaría con el índice único.
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas w
                    WHERE w.modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
                      AND w.nombre_item COLLATE Latin1_General_CI_AI = v.nombre_item COLLATE Latin1_General_CI_AI);");

        // The carry-over runs after the move, so the options that were moved fall under the
        // Catálogos permission.
        AcarrearPermisosDeGrupoMenu(c, tx, ("FUNC_VISTA_AGRUPADORES", "FUNC_VISTA_CATALOGOS"));
        ConsolidarMenuAcordeon(c, tx);
    }

    // ================================================================
    //  V398 — Nombres claros en el menú.
    //
    //  Las opciones se buscan por su formulario y reciben un nombre que dice
    //  lo que muestran. Se renombra la primera fila activa de cada módulo, y
    //  nunca si en ese módulo ya hay otra con el nombre nuevo (índice único).
    // ================================================================
    internal static void V398_NombresClaros(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Las opciones creadas por un usuario conservan el nombre que él les dio.
        string filtroCreadaPor = EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
            ? " AND v.creada_por IS NULL"
            : string.Empty;

        (string Formulario, string Nombre)[] renombres =
        {
            ("Consultas.Articulos.FrmTabExistencias", "Existencias"),
            ("FrmReporteSinRotacion",                 "Productos que no se venden"),
            ("FrmReporteCaducidades",                 "Productos por caducar"),
            ("FrmReporteSugeridoCompra",              "Qué conviene comprar"),
            ("FrmReporteValorizacionInventario",      "Cuánto vale mi inventario"),
            ("FrmReporteABC",                         "Productos que más dejan (ABC)"),
            ("FrmReporteHeatmap",                     "Horas y días de más venta"),
            ("Estadisticas.FrmBiCanasta",             "Qué se vende junto"),
            ("FrmReporteClientesInactivos",           "Clientes que ya no compran"),
            ("FrmReporteAgingCxC",                    "Lo que me deben, por antigüedad"),
            ("FrmReporteAgingCxP",                    "Lo que debo, por antigüedad"),
            ("FrmReporteFacturado",                   "Ventas con y sin factura"),
            ("ProductividadVendedoresFrm",            "Ventas por vendedor"),
            ("FrmReporteDiferenciasCaja",             "Sobrantes y faltantes de caja"),
            ("FrmReporteRFM",                         "Clientes por frecuencia y monto (clásico)"),
            ("FrmBiRentabilidadClientes",             "Clientes que más dejan (BI)"),
            ("FrmReporteDashboardKPIs",               "Indicadores del negocio (clásico)"),
            ("FrmBiKpis",                             "Indicadores del negocio (BI)"),
            ("FrmReporteVentasHorario",               "Ventas por hora y día (clásico)"),
            ("FrmBiVentasDiaHora",                    "Ventas por hora y día (BI)"),
            ("TableroEjecutivoFrm",                   "Resumen del negocio (BI)"),
        };

        // Each option gets its own command so both names go in as parameters. filtroCreadaPor is
        // fixed text, chosen once before the loop.
        foreach (var (formulario, nombre) in renombres)
        {
            // El formulario puede venir con su espacio de nombres delante: se acepta '%.' + formulario.
            using var cmd = new SqlCommand(@"
WITH candidatos AS (
    SELECT v.id,
           rn = ROW_NUMBER() OVER (
                    PARTITION BY LTRIM(RTRIM(v.modulo)) COLLATE Latin1_General_CI_AI
                    ORDER BY v.id)
    FROM dbo.VistasPersonalizadas v
    WHERE (v.formulario_consulta COLLATE Latin1_General_CI_AI = @f COLLATE Latin1_General_CI_AI
        OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @f COLLATE Latin1_General_CI_AI)
      AND v.nombre_item COLLATE Latin1_General_CI_AI <> @n COLLATE Latin1_General_CI_AI
      AND ISNULL(v.activo, 1) = 1" + filtroCreadaPor + @"
)
UPDATE t
   SET nombre_item = @n
  FROM dbo.VistasPersonalizadas t
  JOIN candidatos ca ON ca.id = t.id
 WHERE ca.rn = 1
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas w
                    WHERE w.id <> t.id
                      AND w.modulo      COLLATE Latin1_General_CI_AI = t.modulo COLLATE Latin1_General_CI_AI
                      AND w.nombre_item COLLATE Latin1_General_CI_AI = @n       COLLATE Latin1_General_CI_AI);", c, tx);
            // Any accents and punctuation in the names go in through the parameter, never pasted
            // into the SQL text.
            cmd.Parameters.AddWithValue("@n", nombre);
            cmd.Parameters.AddWithValue("@f", formulario);
            cmd.ExecuteNonQuery();
        }

        // Consolidation runs once, after all the renames, not once per option.
        ConsolidarMenuAcordeon(c, tx);
    }

    // ================================================================
    //  V399 — Íconos del menú.
    // ================================================================
    internal static void V399_IconosDelMenu(SqlConnection c, SqlTransaction tx)
    {
        // The icon column is added nullable. Existing options are left with no icon until
        // consolidation or the user assigns one.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD icono NVARCHAR(200) NULL;");
        // Consolidation runs again so the menu picks up the new column.
        ConsolidarMenuAcordeon(c, tx);
    }
}

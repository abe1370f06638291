/*
 * Holds schema and menu migrations V234 to V244, each a static method that gets the caller's
 * connection and transaction and passes both to Exec, and for the menu steps to TablaExisteMig and
 * MenuYaConsolidado. V234, V236 and V238 reshape the rows of VistasPersonalizadas in a fixed
 * order: merge groups, hide foreign groups, then renumber orden_modulo. V238 turns back on the
 * listed groups that the final hide in V234 and V236 switched off. The other methods add tables,
 * columns, indexes and seed rows, and each statement checks first so a second run neither fails
 * nor duplicates.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // V234: fusiona los grupos Cuentas por Cobrar/Cuentas por Pagar dentro de
        // Clientes/Proveedores; saca del menú Servicios de Venta e Impuestos, fija el orden
        // de los 16 grupos y oculta los no listados (salvo vistas libres).
        internal static void V234_GruposMenuClientesProveedores(SqlConnection c, SqlTransaction tx)
        {
            // Returns with no change when TablaExisteMig reports that VistasPersonalizadas is
            // absent, so a database without the menu table passes through this version untouched.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // A second early exit: when MenuYaConsolidado returns true, none of the statements
            // below run. V236 and V238 use the same check.
            if (MenuYaConsolidado(c, tx)) return;

            // The steps have to run in this order. The merges come first so that the merged rows
            // take the Clientes or Proveedores position. The bump to 100 or more comes before the
            // exact numbering, and the final hide treats any orden_modulo still at 100 or more as
            // an unlisted group. Within each merge, the DELETE runs before the UPDATE. If item X
            // exists in both Cuentas por Cobrar and Clientes, the Cuentas por Cobrar copy is
            // deleted, so renaming the rest cannot produce two Clientes rows named X. The bump is
            // idempotent: NULL becomes 100, 5 becomes 105, and 150 is left alone.
            Exec(c, tx, @"
-- 1) Fusionar grupos: Cuentas por Cobrar -> Clientes; Cuentas por Pagar -> Proveedores.
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Clientes' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Clientes'
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar';
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Pagar'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Proveedores' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Proveedores'
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Pagar';

-- 2) Grupos que pertenecen a otros módulos (no a estas vistas): fuera del menú.
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE modulo COLLATE Latin1_General_CI_AI IN (N'Servicios de Venta', N'Impuestos');

-- 3) Empujar TODO a >=100 (idempotente) para que el orden explícito mande.
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 100 + ISNULL(orden_modulo,0)
 WHERE ISNULL(orden_modulo,0) < 100;

-- 4) Orden EXACTO de los 16 grupos solicitados.
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 1  WHERE modulo COLLATE Latin1_General_CI_AI = N'Agrupadores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 2  WHERE modulo COLLATE Latin1_General_CI_AI = N'Cajas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 3  WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 4  WHERE modulo COLLATE Latin1_General_CI_AI = N'Precios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 5  WHERE modulo COLLATE Latin1_General_CI_AI = N'Ventas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 6  WHERE modulo COLLATE Latin1_General_CI_AI = N'Estadisticas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 7  WHERE modulo COLLATE Latin1_General_CI_AI = N'Clientes';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 8  WHERE modulo COLLATE Latin1_General_CI_AI = N'Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 9  WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10 WHERE modulo COLLATE Latin1_General_CI_AI = N'Proveedores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 11 WHERE modulo COLLATE Latin1_General_CI_AI = N'Personal';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 12 WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 13 WHERE modulo COLLATE Latin1_General_CI_AI = N'Trazabilidad';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 14 WHERE modulo COLLATE Latin1_General_CI_AI = N'Farmacia';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 15 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 16 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas Libres';

-- 5) ""Solo dejar esos grupos"": ocultar cualquier grupo no listado (reversible, activo=0),
--    preservando las vistas libres del usuario (es_libre=1).
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE orden_modulo >= 100 AND ISNULL(es_libre,0) = 0;");
        }

        // V235: columna CostoUnitario DECIMAL(18,4) NULL en DetalleVentas (idempotente).
        // Las filas existentes quedan en NULL.
        internal static void V235_DetalleVentasCostoUnitario(SqlConnection c, SqlTransaction tx)
        {
            // Returns early when TablaExisteMig reports that DetalleVentas is absent. Without this
            // check, the ALTER below would fail on a database that lacks the table.
            if (!TablaExisteMig(c, tx, "DetalleVentas")) return;
            // COL_LENGTH returns NULL only when the column is missing, so the ALTER runs once.
            // Because the column is nullable, it is added without a default, and rows already in
            // the table read CostoUnitario as NULL, not 0.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','CostoUnitario') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD CostoUnitario DECIMAL(18,4) NULL;");
        }

        // V236: mueve el ítem "Tablero Ejecutivo" al nuevo grupo "Análisis BI", situado entre
        // Estadísticas y Clientes. Reafirma las fusiones (Cuentas por Cobrar->Clientes,
        // Cuentas por Pagar->Proveedores), oculta Servicios de Venta e Impuestos, fija el orden
        // de los 17 grupos y oculta los no listados. Solo mueve filas, no agrega columnas.
        internal static void V236_GrupoAnalisisBi(SqlConnection c, SqlTransaction tx)
        {
            // Returns without change when TablaExisteMig reports that VistasPersonalizadas is
            // absent.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Skips the whole batch when MenuYaConsolidado returns true, the same check that V234
            // and V238 apply.
            if (MenuYaConsolidado(c, tx)) return;

            // Repeats V234's merges, so a database that skipped V234 still ends with the same
            // groups. Foreign groups are matched with LIKE here, so 'Servicio% Venta%' hides
            // 'Servicios de Venta' and other spellings with the same prefix. The Tablero Ejecutivo
            // move follows the same rule of deleting collisions before moving. Ordering uses
            // N'Analisis BI' without the accent, and the accent-insensitive CI_AI collation still
            // matches the stored N'Análisis BI'. After the move, that group takes position 7 and
            // Clientes shifts to 8. Unlisted rows that are not free views end at 100 or more and
            // are hidden.
            Exec(c, tx, @"
-- Fusiones (reafirmar idempotente) y baja de grupos ajenos. DELETE-colisión antes de cada move
-- para respetar el índice único (modulo, nombre_item).
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Clientes' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Clientes'    WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar';
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Pagar'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Proveedores' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Proveedores' WHERE modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Pagar';
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE modulo COLLATE Latin1_General_CI_AI LIKE N'Servicio% Venta%' OR modulo COLLATE Latin1_General_CI_AI LIKE N'Impuesto%';

-- Mover el Tablero Ejecutivo (BI) al nuevo grupo 'Análisis BI'.
DELETE s FROM dbo.VistasPersonalizadas s
 WHERE s.formulario_consulta = N'TableroEjecutivoFrm' AND s.modulo COLLATE Latin1_General_CI_AI <> N'Análisis BI'
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Análisis BI' AND t.nombre_item = s.nombre_item);
UPDATE dbo.VistasPersonalizadas SET modulo = N'Análisis BI'
 WHERE formulario_consulta = N'TableroEjecutivoFrm';

-- Empujar todo a >=100 y fijar el orden EXACTO de los 17 grupos (Análisis BI = 7, tras Estadísticas).
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 100 + ISNULL(orden_modulo,0) WHERE ISNULL(orden_modulo,0) < 100;
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 1  WHERE modulo COLLATE Latin1_General_CI_AI = N'Agrupadores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 2  WHERE modulo COLLATE Latin1_General_CI_AI = N'Cajas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 3  WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 4  WHERE modulo COLLATE Latin1_General_CI_AI = N'Precios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 5  WHERE modulo COLLATE Latin1_General_CI_AI = N'Ventas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 6  WHERE modulo COLLATE Latin1_General_CI_AI = N'Estadisticas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 7  WHERE modulo COLLATE Latin1_General_CI_AI = N'Analisis BI';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 8  WHERE modulo COLLATE Latin1_General_CI_AI = N'Clientes';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 9  WHERE modulo COLLATE Latin1_General_CI_AI = N'Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10 WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 11 WHERE modulo COLLATE Latin1_General_CI_AI = N'Proveedores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 12 WHERE modulo COLLATE Latin1_General_CI_AI = N'Personal';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 13 WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 14 WHERE modulo COLLATE Latin1_General_CI_AI = N'Trazabilidad';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 15 WHERE modulo COLLATE Latin1_General_CI_AI = N'Farmacia';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 16 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 17 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas Libres';

-- Solo dejar esos grupos: ocultar los no listados (reversible), preservando vistas libres.
UPDATE dbo.VistasPersonalizadas SET activo = 0 WHERE orden_modulo >= 100 AND ISNULL(es_libre,0) = 0;");
        }

        // V237: tabla de retiros parciales programados (hora + tienda/caja + monto sugerido
        // + día de semana). Idempotente (CREATE TABLE IF OBJECT_ID IS NULL).
        internal static void V237_RetirosProgramados(SqlConnection c, SqlTransaction tx)
        {
            // The table is created only when OBJECT_ID finds no user table named
            // RetirosProgramados. No TablaExisteMig check is needed because nothing existing is
            // altered. A NULL IdTienda or DiaSemana stands for all stores or all days, as the
            // column comments say. Activo defaults to 1, so new schedules start enabled.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.RetirosProgramados','U') IS NULL
CREATE TABLE dbo.RetirosProgramados (
    IdRetiroProgramado INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Descripcion   NVARCHAR(200) NOT NULL,
    Hora          TIME          NOT NULL,
    IdTienda      INT           NULL,   -- NULL = todas las tiendas
    IdCaja        INT           NULL,
    DiaSemana     INT           NULL,   -- 1..7 (NULL = todos los días)
    MontoSugerido DECIMAL(18,2) NULL,
    Activo        BIT           NOT NULL DEFAULT 1
);");
        }

        // V238: re-activa los grupos válidos del menú que un ocultamiento general previo dejó
        // con activo=0 (preservando vistas libres), mantiene fuera Servicios de Venta e Impuestos
        // y fija el orden de los 17 grupos sin ocultar los no listados (quedan después, >=100).
        internal static void V238_ReactivarGruposMenu(SqlConnection c, SqlTransaction tx)
        {
            // Returns without change when TablaExisteMig reports that VistasPersonalizadas is
            // absent.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Skips the batch when MenuYaConsolidado returns true, like V234 and V236.
            if (MenuYaConsolidado(c, tx)) return;

            // Step 1 sets activo to 1 only for rows whose value is exactly 0. ISNULL(activo,1)
            // leaves NULL rows alone, and free views (es_libre=1) are never touched. The list
            // includes Análisis BI, and CI_AI also matches the unaccented spelling. Step 2 runs
            // after step 1 and hides the foreign groups again. The numbering repeats V236's 17
            // positions. No final hide follows, so an unlisted group keeps its activo value and
            // sorts after the listed ones. An unlisted group that had orden_modulo 3, for example,
            // becomes 103.
            Exec(c, tx, @"
-- (1) Re-activar los grupos válidos que un blanket-hide previo pudo apagar (preserva vistas libres).
UPDATE dbo.VistasPersonalizadas SET activo = 1
 WHERE ISNULL(activo,1) = 0 AND ISNULL(es_libre,0) = 0
   AND modulo COLLATE Latin1_General_CI_AI IN (
       N'Agrupadores', N'Cajas', N'Articulos', N'Precios', N'Ventas', N'Estadisticas', N'Análisis BI',
       N'Clientes', N'Inventarios', N'Movimientos de Inventarios', N'Proveedores', N'Personal',
       N'Administracion', N'Trazabilidad', N'Farmacia', N'Vistas', N'Vistas Libres');

-- (2) Mantener fuera del menú SOLO los grupos ajenos.
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE modulo COLLATE Latin1_General_CI_AI LIKE N'Servicio% Venta%' OR modulo COLLATE Latin1_General_CI_AI LIKE N'Impuesto%';

-- (3) Orden de los 17 grupos (bump + set; SIN blanket-hide, los no listados quedan después).
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 100 + ISNULL(orden_modulo,0) WHERE ISNULL(orden_modulo,0) < 100;
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 1  WHERE modulo COLLATE Latin1_General_CI_AI = N'Agrupadores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 2  WHERE modulo COLLATE Latin1_General_CI_AI = N'Cajas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 3  WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 4  WHERE modulo COLLATE Latin1_General_CI_AI = N'Precios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 5  WHERE modulo COLLATE Latin1_General_CI_AI = N'Ventas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 6  WHERE modulo COLLATE Latin1_General_CI_AI = N'Estadisticas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 7  WHERE modulo COLLATE Latin1_General_CI_AI = N'Análisis BI';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 8  WHERE modulo COLLATE Latin1_General_CI_AI = N'Clientes';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 9  WHERE modulo COLLATE Latin1_General_CI_AI = N'Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10 WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventarios';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 11 WHERE modulo COLLATE Latin1_General_CI_AI = N'Proveedores';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 12 WHERE modulo COLLATE Latin1_General_CI_AI = N'Personal';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 13 WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 14 WHERE modulo COLLATE Latin1_General_CI_AI = N'Trazabilidad';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 15 WHERE modulo COLLATE Latin1_General_CI_AI = N'Farmacia';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 16 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas';
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 17 WHERE modulo COLLATE Latin1_General_CI_AI = N'Vistas Libres';");
        }

        // V239: Restaurante + Domicilio.
        //  - IdMesa NULLABLE en MaestroComandas (comandas sin mesa: para llevar / domicilio).
        //  - Columnas de servicio/domicilio en MaestroComandas.
        //  - Catálogos RepartidoresRest y ZonasReparto.
        //  - Artículo de servicio 'ENV' (sin inventario) para cobrar el envío como línea normal.
        // Idempotente (guards).
        internal static void V239_RestauranteDomicilio(SqlConnection c, SqlTransaction tx)
        {
            // Runs as one batch, and every statement checks its own table or column first, so the
            // method can be run again. The IdMesa change runs only while COLUMNPROPERTY reports
            // AllowsNull = 0. If the column is missing, the property is NULL and the ALTER is
            // skipped. TipoServicio, CargoEntrega and StatusEntrega are added as NOT NULL with
            // named defaults (1, 0 and 0), so rows already in MaestroComandas take those values.
            // Nothing in this batch reads the new columns, so they need no deferred execution. The
            // ENV insert checks for Clave = 'ENV' so it is not added twice. Because it names only
            // six columns, every other column in Articulos must accept NULL or have a default.
            Exec(c, tx, @"
-- (1) IdMesa NULLABLE (comandas sin mesa: para llevar / domicilio). La FK a Mesas admite NULL.
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL
   AND COLUMNPROPERTY(OBJECT_ID('dbo.MaestroComandas'),'IdMesa','AllowsNull') = 0
    ALTER TABLE dbo.MaestroComandas ALTER COLUMN IdMesa INT NULL;

-- (2) Tipo de servicio + datos de domicilio en la comanda.
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','TipoServicio') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD TipoServicio TINYINT NOT NULL
        CONSTRAINT DF_MaestroComandas_TipoServicio DEFAULT(1);
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','NombreCliente') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD NombreCliente NVARCHAR(150) NULL;
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','TelefonoCliente') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD TelefonoCliente NVARCHAR(40) NULL;
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','DireccionEntrega') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD DireccionEntrega NVARCHAR(400) NULL;
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','IdRepartidor') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdRepartidor INT NULL;
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','IdZonaReparto') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdZonaReparto INT NULL;
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','CargoEntrega') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD CargoEntrega DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_MaestroComandas_CargoEntrega DEFAULT(0);
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','StatusEntrega') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD StatusEntrega TINYINT NOT NULL
        CONSTRAINT DF_MaestroComandas_StatusEntrega DEFAULT(0);

-- (3) Catálogo de repartidores.
IF OBJECT_ID('dbo.RepartidoresRest','U') IS NULL
CREATE TABLE dbo.RepartidoresRest (
    IdRepartidor INT IDENTITY(1,1) NOT NULL,
    Nombre       NVARCHAR(150)     NOT NULL,
    Telefono     NVARCHAR(40)      NULL,
    Activo       BIT               NOT NULL CONSTRAINT DF_RepartidoresRest_Activo DEFAULT(1),
    CONSTRAINT PK_RepartidoresRest PRIMARY KEY (IdRepartidor)
);

-- (4) Catálogo de zonas de reparto (con cargo de envío).
IF OBJECT_ID('dbo.ZonasReparto','U') IS NULL
CREATE TABLE dbo.ZonasReparto (
    IdZonaReparto INT IDENTITY(1,1) NOT NULL,
    Nombre        NVARCHAR(150)     NOT NULL,
    Cargo         DECIMAL(18,2)     NOT NULL CONSTRAINT DF_ZonasReparto_Cargo DEFAULT(0),
    Activo        BIT               NOT NULL CONSTRAINT DF_ZonasReparto_Activo DEFAULT(1),
    CONSTRAINT PK_ZonasReparto PRIMARY KEY (IdZonaReparto)
);

-- (5) Artículo de servicio 'ENV' (sin inventario): el cargo de envío se cobra como una línea
--     normal de la comanda (fluye por totales/cobro/Venta/ticket, encabezado = líneas).
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Articulos WHERE Clave = N'ENV')
    INSERT INTO dbo.Articulos (Clave, Nombre, PrecioVenta, Costo, ManejaInventario, Activo)
    VALUES (N'ENV', N'Envío a domicilio', 0, 0, 0, 1);");
        }

        // V240: color de fondo e imagen de los botones de venta.
        // Categorias: ColorBoton INT NULL + Imagen VARBINARY(MAX) NULL.
        // Articulos: ColorBoton INT NULL. Cada una idempotente (guard COL_LENGTH).
        internal static void V240_BotonesColorFoto(SqlConnection c, SqlTransaction tx)
        {
            // Three independent steps, each guarded by OBJECT_ID and COL_LENGTH. If Articulos is
            // absent, its column is skipped while the two Categorias columns are still added. All
            // three columns are nullable, so existing categories and items read NULL until a value
            // is set.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Categorias','U') IS NOT NULL AND COL_LENGTH('dbo.Categorias','ColorBoton') IS NULL
    ALTER TABLE dbo.Categorias ADD ColorBoton INT NULL;

IF OBJECT_ID('dbo.Categorias','U') IS NOT NULL AND COL_LENGTH('dbo.Categorias','Imagen') IS NULL
    ALTER TABLE dbo.Categorias ADD Imagen VARBINARY(MAX) NULL;

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','ColorBoton') IS NULL
    ALTER TABLE dbo.Articulos ADD ColorBoton INT NULL;");
        }

        // V241: integración con terminales de tarjeta Spin.
        // Crea la tabla dbo.TransaccionesTerminal (una fila por operación de terminal:
        // ventas, devoluciones, cancelaciones) y sus índices. Idempotente.
        internal static void V241_TransaccionesTerminal(SqlConnection c, SqlTransaction tx)
        {
            // The table is created only when it is absent. Its DEFAULT clauses are unnamed, so SQL
            // Server generates the constraint names. A new row without explicit values gets
            // IdTienda 1, Tipo 'VENTA', Monto 0, Aprobado 0, Conciliada 0 and the server's
            // GETDATE() as Fecha. Each index is looked up in sys.indexes by name and object_id
            // before it is created. IX_TransTerminal_CajaFecha puts IdCaja before Fecha, so it
            // serves lookups for one cash register over a date range.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.TransaccionesTerminal','U') IS NULL
CREATE TABLE dbo.TransaccionesTerminal (
    IdTransaccionTerminal INT IDENTITY(1,1) NOT NULL,
    IdVenta            INT            NULL,          -- venta asociada (NULL en cancelaciones/preauth)
    IdPago             INT            NULL,          -- pago (dbo.Pagos) asociado
    IdTienda           INT            NOT NULL DEFAULT 1,
    IdCaja             INT            NULL,
    IdUsuario          INT            NULL,
    -- VENTA | DEVOLUCION | CANCELACION
    Tipo               NVARCHAR(20)   NOT NULL DEFAULT 'VENTA',
    Monto              DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Aprobado           BIT            NOT NULL DEFAULT 0,
    CodigoRespuesta    NVARCHAR(20)   NULL,          -- código del adquirente
    MensajeRespuesta   NVARCHAR(200)  NULL,
    Autorizacion       NVARCHAR(20)   NULL,          -- número de autorización
    Ultimos4           NVARCHAR(4)    NULL,
    Marca              NVARCHAR(20)   NULL,          -- VISA/MC/AMEX...
    TipoTarjeta        NVARCHAR(20)   NULL,          -- credito/debito
    ReferenciaTerminal NVARCHAR(60)   NULL,          -- referencia/recibo de la terminal
    IdTransaccionSpin  NVARCHAR(80)   NULL,          -- id de la transacción en Spin
    TerminalId         NVARCHAR(40)   NULL,
    RespuestaRaw       NVARCHAR(MAX)  NULL,          -- JSON crudo de Spin (auditoría)
    VoucherTexto       NVARCHAR(MAX)  NULL,          -- voucher para imprimir
    Fecha              DATETIME       NOT NULL DEFAULT GETDATE(),
    FechaCierreLote    DATETIME       NULL,
    Conciliada         BIT            NOT NULL DEFAULT 0,
    CONSTRAINT PK_TransaccionesTerminal PRIMARY KEY (IdTransaccionTerminal)
);

IF OBJECT_ID('dbo.TransaccionesTerminal','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_TransTerminal_Venta'
                   AND object_id=OBJECT_ID('dbo.TransaccionesTerminal'))
    CREATE INDEX IX_TransTerminal_Venta ON dbo.TransaccionesTerminal(IdVenta);

IF OBJECT_ID('dbo.TransaccionesTerminal','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_TransTerminal_CajaFecha'
                   AND object_id=OBJECT_ID('dbo.TransaccionesTerminal'))
    CREATE INDEX IX_TransTerminal_CajaFecha ON dbo.TransaccionesTerminal(IdCaja, Fecha);");
        }

        // V242: banderita "UsaTerminal" por forma de pago. Agrega la columna bit
        // UsaTerminal (con default 0) en dbo.FormasPago y, cuando existe, en dbo.FormasDePago.
        // Idempotente: cada agregada de columna va guardada por COL_LENGTH; el UPDATE de
        // backfill es seguro de re-correr. Además, las formas marcadas EsTarjeta=1 quedan
        // con UsaTerminal=1, protegido en ambas tablas con su propio guard de existencia.
        internal static void V242_FormasPagoUsaTerminal(SqlConnection c, SqlTransaction tx)
        {
            // Adds the columns in their own call, separate from the backfill below. Each column is
            // NOT NULL with a named default of 0, so existing payment methods start with
            // UsaTerminal = 0. Either table can be absent, and its pair of statements is then
            // skipped.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','UsaTerminal') IS NULL
    ALTER TABLE dbo.FormasPago
        ADD UsaTerminal BIT NOT NULL CONSTRAINT DF_FormasPago_UsaTerminal DEFAULT(0);

IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasDePago','UsaTerminal') IS NULL
    ALTER TABLE dbo.FormasDePago
        ADD UsaTerminal BIT NOT NULL CONSTRAINT DF_FormasDePago_UsaTerminal DEFAULT(0);");

            // The UPDATE runs through sp_executesql so that it is compiled only after the guard
            // has confirmed that both UsaTerminal and EsTarjeta exist. Written directly in the
            // batch, it could fail to compile wherever EsTarjeta is absent. Every run sets
            // UsaTerminal to 1 on any row with EsTarjeta = 1 that still has 0. A NULL EsTarjeta
            // counts as 0.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','UsaTerminal') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsTarjeta')   IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.FormasPago SET UsaTerminal = 1 WHERE ISNULL(EsTarjeta,0) = 1 AND UsaTerminal = 0;';");

            // Applies the same backfill to FormasDePago, in its own call and with its own
            // existence and column checks, so a missing FormasPago does not block it.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasDePago','UsaTerminal') IS NOT NULL
   AND COL_LENGTH('dbo.FormasDePago','EsTarjeta')   IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.FormasDePago SET UsaTerminal = 1 WHERE ISNULL(EsTarjeta,0) = 1 AND UsaTerminal = 0;';");
        }

        // V243: Recargas Emida — enlazar cada recarga a su venta POS y guardar la comisión.
        // Agrega RecargasEmida.IdVenta INT NULL y RecargasEmida.Comision DECIMAL(18,2) NULL
        // (idempotente, cada una guardada por COL_LENGTH), un índice filtrado por venta
        // (solo cuando IdVenta IS NOT NULL) y el ítem de menú 'Reporte de Recargas' en Ventas
        // apuntando a FrmReportRecargas, guardado por (modulo, nombre_item).
        internal static void V243_RecargasEmidaVentaComision(SqlConnection c, SqlTransaction tx)
        {
            // Both columns sit inside one BEGIN/END that runs only when RecargasEmida exists, and
            // each is added only when missing. Both are nullable, so earlier top-ups keep IdVenta
            // and Comision as NULL.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.RecargasEmida','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.RecargasEmida','IdVenta') IS NULL
        ALTER TABLE dbo.RecargasEmida ADD IdVenta INT NULL;
    IF COL_LENGTH('dbo.RecargasEmida','Comision') IS NULL
        ALTER TABLE dbo.RecargasEmida ADD Comision DECIMAL(18,2) NULL;
END;");

            // Runs in a separate call after the column additions, so IdVenta is in place when the
            // index is built. The WHERE clause makes it a filtered index: only rows with a
            // non-NULL IdVenta are stored in it, which leaves out the earlier top-ups with no
            // linked sale. The sys.indexes lookup stops a second creation.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.RecargasEmida','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE object_id = OBJECT_ID('dbo.RecargasEmida')
                     AND name = 'IX_RecargasEmida_IdVenta')
    CREATE INDEX IX_RecargasEmida_IdVenta ON dbo.RecargasEmida (IdVenta)
        WHERE IdVenta IS NOT NULL;");

            // Inserts the menu item only when no row already has exactly this modulo and
            // nombre_item. orden_modulo 5 is the Ventas position set by V234, V236 and V238.
            // activo = 1 and es_libre = 0 make it a visible, fixed menu item. The insert depends
            // only on OBJECT_ID, not on the TablaExisteMig or MenuYaConsolidado checks.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas'
                     AND nombre_item = N'Reporte de Recargas')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tipo_consulta, formulario_consulta, activo, orden_modulo, es_libre)
    VALUES
        (N'Ventas', N'Reporte de Recargas', N'Reporte de Recargas', N'CONSULTA', N'FrmReportRecargas', 1, 5, 0);");
        }

        // V244: receptor extranjero en CFDI 4.0 (ResidenciaFiscal, NumRegIdTrib en Clientes).
        // Columnas NULL, idempotentes.
        internal static void V244_ClientesReceptorExtranjero(SqlConnection c, SqlTransaction tx)
        {
            // Both columns are added inside one check on the Clientes table, each only when
            // COL_LENGTH finds it missing. They are nullable with no default, so existing clients
            // read NULL. ResidenciaFiscal holds at most three characters and NumRegIdTrib at most
            // forty.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','ResidenciaFiscal') IS NULL
        ALTER TABLE dbo.Clientes ADD ResidenciaFiscal NVARCHAR(3) NULL;
    IF COL_LENGTH('dbo.Clientes','NumRegIdTrib') IS NULL
        ALTER TABLE dbo.Clientes ADD NumRegIdTrib NVARCHAR(40) NULL;
END;");
        }
    }
}

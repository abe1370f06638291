using System;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // Copia repetida: SqlImportacionPolizas ya está en Migrations.cs (mismo valor).
#if COPIA_REPETIDA
    // SQL de la migración V695.
    internal const string SqlImportacionPolizas = @"
IF OBJECT_ID(N'dbo.ImportacionesPolizas', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionesPolizas (
        IdImportacion  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportacionesPolizas PRIMARY KEY,
        IdRazonSocial  INT            NULL,
        Formato        TINYINT        NOT NULL,
        Archivo        NVARCHAR(260)  NOT NULL,
        Huella         CHAR(64)       NOT NULL,
        Modo           NVARCHAR(12)   NOT NULL,
        Polizas        INT            NOT NULL,
        Omitidas       INT            NOT NULL CONSTRAINT DF_ImportacionesPolizas_Omitidas DEFAULT (0),
        Cargos         DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ImportacionesPolizas_Cargos DEFAULT (0),
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_ImportacionesPolizas_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT CK_ImportacionesPolizas_Formato CHECK (Formato BETWEEN 1 AND 3),
        CONSTRAINT CK_ImportacionesPolizas_Modo CHECK (Modo IN (N'Preliminar', N'Registrada')),
        CONSTRAINT CK_ImportacionesPolizas_Conteos CHECK (Polizas >= 0 AND Omitidas >= 0)
    );
    CREATE INDEX IX_ImportacionesPolizas_Huella ON dbo.ImportacionesPolizas (Huella);
END
IF OBJECT_ID(N'dbo.ImportacionPolizasDetalle', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionPolizasDetalle (
        IdImportacion  INT            NOT NULL CONSTRAINT FK_ImportacionPolizasDetalle_Importacion
                                               REFERENCES dbo.ImportacionesPolizas (IdImportacion),
        IdPoliza       INT            NOT NULL,
        ClaveOrigen    NVARCHAR(120)  NOT NULL,
        NumeroOrigen   NVARCHAR(60)   NOT NULL,
        CONSTRAINT PK_ImportacionPolizasDetalle PRIMARY KEY (IdImportacion, IdPoliza)
    );
    CREATE INDEX IX_ImportacionPolizasDetalle_Clave ON dbo.ImportacionPolizasDetalle (ClaveOrigen) INCLUDE (IdPoliza);
END
IF OBJECT_ID(N'dbo.ImportacionCuentasAsignadas', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionCuentasAsignadas (
        IdAsignacion   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportacionCuentasAsignadas PRIMARY KEY,
        IdRazonSocial  INT            NOT NULL CONSTRAINT DF_ImportacionCuentasAsignadas_Razon DEFAULT (0),
        CuentaOrigen   NVARCHAR(60)   NOT NULL,
        IdCuenta       INT            NOT NULL,
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_ImportacionCuentasAsignadas_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_ImportacionCuentasAsignadas UNIQUE (IdRazonSocial, CuentaOrigen)
    );
END
IF OBJECT_ID(N'dbo.PolizaComprobantesImportados', N'U') IS NULL AND OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.PolizaComprobantesImportados (
        IdPoliza       INT            NOT NULL CONSTRAINT FK_PolizaComprobantesImportados_Poliza
                                               REFERENCES dbo.Polizas (IdPoliza) ON DELETE CASCADE,
        Uuid           CHAR(36)       NOT NULL,
        Rfc            NVARCHAR(13)   NULL,
        MontoTotal     DECIMAL(18,2)  NULL,
        CONSTRAINT PK_PolizaComprobantesImportados PRIMARY KEY (IdPoliza, Uuid)
    );
END
";
#endif

    /// <summary>
    /// V464 — íconos de menú que el catálogo SVG no tenía: en <c>dbo.VistasPersonalizadas</c>
    /// se cambian por los que sí existen.
    /// </summary>
        internal static void V464_IconosDeMenuQueNoExistian(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table there is nothing to repair, and the step ends without error.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Cada pareja: (ícono que NO hallaba el catálogo, el que quedó en su lugar).
        var parejas = new (string Roto, string Bueno)[]
        {
            ("business_moneybag.svg", "business_money.svg"),
            ("people_people.svg",     "actions_user.svg"),
            ("electronics_box.svg",   "shopping_box.svg"),
            ("business_building.svg", "shopping_store.svg"),
        };

        // El nombre de la colección puede venir con el espacio literal o como "%20".
        // Hay que actualizar AMBAS formas como están sembradas.
        foreach (var (roto, bueno) in parejas)
        {
            // The two spellings produce different stored strings. Matching only one would leave
            // the rows written with the other still pointing at a missing icon.
            foreach (var sep in new[] { "icon builder", "icon%20builder" })
            {
                // The COL_LENGTH guard runs for every pair and both spellings, so this is up to
                // eight UPDATEs. Each one only changes rows that still hold the exact broken path,
                // so running it again changes nothing.
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas
       SET icono = @bueno
     WHERE icono = @roto;', N'@bueno NVARCHAR(4000), @roto NVARCHAR(4000)', @bueno, @roto;", c, tx);
                cmd.Parameters.AddWithValue("@roto",  "dx:svgimages/" + sep + "/" + roto);
                cmd.Parameters.AddWithValue("@bueno", "dx:svgimages/" + sep + "/" + bueno);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// V527 — columna <c>Ieps</c> en la cabecera de la compra
    /// (<c>dbo.Compras</c>). Es columna normal, no calculada.
    ///
    /// <para>Idempotente con guarda de existencia.</para>
    /// </summary>
        internal static void V527_IepsDeLaCompra(SqlConnection c, SqlTransaction tx)
    {
        // The guard checks both the table and the column, so the step can run again and does
        // nothing on a database without Compras.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'Ieps') IS NULL
    ALTER TABLE dbo.Compras ADD Ieps DECIMAL(18,2) NULL;");
    }

    /// <summary>
    /// V528 — columna <c>Ieps</c> en el RENGLÓN de la compra
    /// (<c>dbo.DetalleCompras</c>). No calculada: la aplicación decide el
    /// importe y lo persiste.
    /// </summary>
        internal static void V528_IepsDelRenglonDeCompra(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleCompras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleCompras', 'Ieps') IS NULL
    ALTER TABLE dbo.DetalleCompras ADD Ieps DECIMAL(18,2) NULL;");
    }

    /// <summary>
    /// V494 — opción de menú <c>IEPS por tasa (bebidas)</c> en Ventas, que lee la vista
    /// <c>vw_totvtas_ieps</c>.
    ///
    /// Sembrado idempotente; permiso, subgrupo e ícono se ponen solo si la columna existe
    /// y el valor está vacío.
    /// </summary>
        internal static void V494_MenuIepsPorTasa(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // orden_module uses the lowest orden_modulo of Ventas, or 2 when Ventas has no rows.
        // Inserting is keyed on module plus item name, so the later updates find the same row.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Ventas' AND nombre_item = N'IEPS por tasa (bebidas)')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Ventas', N'IEPS por tasa (bebidas)', N'vw_totvtas_ieps', N'DetalleVentas', N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Ventas'), 2),
           530, N'', NULL;");

        // Columnas de control solo si existen en esta BD.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_VENTAS''
           WHERE modulo = N''Ventas'' AND nombre_item = N''IEPS por tasa (bebidas)''
             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Facturas''
           WHERE modulo = N''Ventas'' AND nombre_item = N''IEPS por tasa (bebidas)''
             AND subgrupo IS NULL');");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_calculator.svg''
           WHERE modulo = N''Ventas'' AND nombre_item = N''IEPS por tasa (bebidas)''
             AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'''')');");
    }

    /// <summary>
    /// V695 — Importación de pólizas (contabilidad electrónica).
    ///
    /// 1. Cuatro tablas nuevas: la bitácora de cada carga, el detalle de qué pólizas tocó con su clave de
    ///    origen, las asignaciones de cuenta y los comprobantes importados de cada póliza.
    /// 2. El reporte "Importar pólizas" en el menú de Contabilidad.
    /// </summary>
        internal static void V695_ImportacionPolizas(SqlConnection c, SqlTransaction tx)
    {
        // The script checks each table separately, so it can be run again and will only create the
        // tables still missing.
        using (var cmd = new SqlCommand(SqlImportacionPolizas, c, tx)) cmd.ExecuteNonQuery();

        // 125 is the item order passed to SembrarReporteContable, under subgroup Pólizas with
        // permission FUNC_CONT_CAPTURA.
        SembrarReporteContable(
            c, tx,
            "Importar pólizas",
            "Contabilidad.FrmImportarPolizas",
            125,
            "Pólizas",
            "FUNC_CONT_CAPTURA");
    }

    /// <summary>
    /// V708 — menú de importación de recetas de producto terminado.
    /// </summary>
        internal static void V708_MenuImportarRecetasPT(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Any earlier form of this entry counts as already present, whether matched by view name,
        // by bare or namespaced form, or by item name. This keeps a second copy from being
        // inserted.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'ProdImportarRecetas'
                   OR formulario_consulta IN (N'FrmImportarRecetasPT', N'Produccion.FrmImportarRecetasPT')
                   OR formulario_consulta LIKE N'%.FrmImportarRecetasPT'
                   OR (modulo = N'Producción' AND nombre_item = N'Importar recetas de productos terminados'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Producción', N'Importar recetas de productos terminados', N'ProdImportarRecetas', N'RecetasProduccion',
           N'EDICION', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Producción' AND activo = 1), 70),
           35, N'FrmImportarRecetasPT', N'FrmImportarRecetasPT';");

        // ISNULL(permiso, '') = '' fills both NULL and empty values, but never replaces a
        // permission someone has set.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_PROD_RECETAS''
                          WHERE nombre_vista = N''ProdImportarRecetas'' AND ISNULL(permiso, N'''') = N''''';");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Recetas y centros''
                          WHERE nombre_vista = N''ProdImportarRecetas'' AND subgrupo IS NULL';");
    }

    /// <summary>
    /// V608 — Índice de Artículos por código de barras (<c>IX_Articulos_CodigoBarras</c>),
    /// construido vía <c>IndicesRendimiento</c> dentro de la ventana de mantenimiento.
    /// </summary>
        internal static void V608_IndiceArticulosCodigoBarras(SqlConnection c, SqlTransaction tx)
    {
        var definicion = IndicesRendimiento.Buscar("IX_Articulos_CodigoBarras");

        // The lock timeout is read from the migration session before c2 opens. That value is
        // handed to Construir.
        var lockTimeoutSesion = IndicesRendimiento.LeerLockTimeout(c, tx);

        // The index is read and built over c2, a second connection created from c and tx.
        // LeerHechos and the later re-read pass a null transaction, so this work does not go
        // through tx.
        using var c2 = IndicesRendimiento.AbrirGemela(c, tx);
        var hechos = IndicesRendimiento.LeerHechos(c2, null, definicion);

        var plan = IndicesRendimiento.Planear(definicion, hechos);
        // If the index is already in place, or the plan says it should not be touched, the step
        // ends here. It does not check the maintenance window at all.
        if (!plan.HayQueConstruir)
        {
            AppLogger.Info($"[V608] {hechos.Base}: {definicion.Nombre} no se toca — {plan.Motivo}.");
            return;
        }

        var veredicto = VentanaMantenimiento.Decidir(
            RelojVentanaMantenimiento(), hechos.Filas, hechos.Base,
            MigrationRunner.ElTecnicoEligioElMomento);

        // Outside the maintenance window, this exception postpones the step instead of failing it.
        // The step does not count as applied, and ProximaOportunidad goes with the exception.
        if (!veredicto.Construir)
            // Fuera de la ventana: la migración se pospone hasta la siguiente oportunidad.
            throw new MigracionPospuestaException(
                definicion.Nombre + ": " + veredicto.Motivo, veredicto.ProximaOportunidad);

        AppLogger.Info($"[V608] {hechos.Base}: {definicion.Nombre} {plan.Motivo}; se construye ({veredicto.Motivo}).");

        IndicesRendimiento.Construir(c2, definicion, plan, hechos, lockTimeoutSesion);

        // Se relee el estado para confirmar que el índice quedó completo.
        var despues = IndicesRendimiento.Planear(definicion, IndicesRendimiento.LeerHechos(c2, null, definicion));
        // Construir returning does not prove the index is usable. The state is planned again from
        // freshly read facts, and anything other than YaExiste throws. The step is then not
        // recorded, so it runs again.
        if (despues.Estado != EstadoIndice.Completo)
            throw new InvalidOperationException(
                $"{definicion.Nombre} se construyó pero no quedó completo " +
                $"({despues.Estado}: {despues.Motivo}); se reintentará.");

        AppLogger.Info($"[V608] {hechos.Base}: {definicion.Nombre} completo.");
    }
    /// <summary>
    /// V565 — Índice de <c>dbo.AuditLog</c> por entidad (<c>IX_AuditLog_Entidad</c>),
    /// construido vía <c>IndicesRendimiento</c> dentro de la ventana de mantenimiento.
    /// </summary>
        internal static void V565_IndiceAuditLogPorEntidad(SqlConnection c, SqlTransaction tx)
    {
        var definicion = IndicesRendimiento.Buscar("IX_AuditLog_Entidad");

        var lockTimeoutSesion = IndicesRendimiento.LeerLockTimeout(c, tx);

        using var c2 = IndicesRendimiento.AbrirGemela(c, tx);
        var hechos = IndicesRendimiento.LeerHechos(c2, null, definicion);

        var plan = IndicesRendimiento.Planear(definicion, hechos);
        // Same flow as V608: plan, then window, then build, then verify. Only the index name and
        // the log tag change.
        if (!plan.HayQueConstruir)
        {
            AppLogger.Info($"[V565] {hechos.Base}: {definicion.Nombre} no se toca — {plan.Motivo}.");
            return;
        }

        var veredicto = VentanaMantenimiento.Decidir(
            RelojVentanaMantenimiento(), hechos.Filas, hechos.Base,
            MigrationRunner.ElTecnicoEligioElMomento);

        if (!veredicto.Construir)
            throw new MigracionPospuestaException(
                definicion.Nombre + ": " + veredicto.Motivo, veredicto.ProximaOportunidad);

        AppLogger.Info($"[V565] {hechos.Base}: {definicion.Nombre} {plan.Motivo}; se construye ({veredicto.Motivo}).");

        IndicesRendimiento.Construir(c2, definicion, plan, hechos, lockTimeoutSesion);

        var despues = IndicesRendimiento.Planear(definicion, IndicesRendimiento.LeerHechos(c2, null, definicion));
        if (despues.Estado != EstadoIndice.Completo)
            throw new InvalidOperationException(
                $"{definicion.Nombre} se construyó pero no quedó completo " +
                $"({despues.Estado}: {despues.Motivo}); se reintentará.");

        AppLogger.Info($"[V565] {hechos.Base}: {definicion.Nombre} completo.");
    }
    /// <summary>
    /// V557 — Índice <c>IX_Ventas_Fecha</c> que cubre la búsqueda de ventas por rango,
    /// construido vía <c>IndicesRendimiento</c> dentro de la ventana de mantenimiento.
    /// </summary>
        internal static void V557_IndiceVentasFechaCubreBusqueda(SqlConnection c, SqlTransaction tx)
    {
        var definicion = IndicesRendimiento.Buscar("IX_Ventas_Fecha");

        var lockTimeoutSesion = IndicesRendimiento.LeerLockTimeout(c, tx);

        using var c2 = IndicesRendimiento.AbrirGemela(c, tx);
        var hechos = IndicesRendimiento.LeerHechos(c2, null, definicion);

        var plan = IndicesRendimiento.Planear(definicion, hechos);
        // Same flow as V608. The final log line also lists the INCLUDE columns read back after the
        // build.
        if (!plan.HayQueConstruir)
        {
            AppLogger.Info($"[V557] {hechos.Base}: {definicion.Nombre} no se toca — {plan.Motivo}.");
            return;
        }

        var veredicto = VentanaMantenimiento.Decidir(
            RelojVentanaMantenimiento(), hechos.Filas, hechos.Base,
            MigrationRunner.ElTecnicoEligioElMomento);

        if (!veredicto.Construir)
            throw new MigracionPospuestaException(
                definicion.Nombre + ": " + veredicto.Motivo, veredicto.ProximaOportunidad);

        AppLogger.Info($"[V557] {hechos.Base}: {definicion.Nombre} {plan.Motivo}; se construye ({veredicto.Motivo}).");

        IndicesRendimiento.Construir(c2, definicion, plan, hechos, lockTimeoutSesion);

        var despues = IndicesRendimiento.Planear(definicion, IndicesRendimiento.LeerHechos(c2, null, definicion));
        if (despues.Estado != EstadoIndice.Completo)
            throw new InvalidOperationException(
                $"{definicion.Nombre} se construyó pero no quedó completo " +
                $"({despues.Estado}: {despues.Motivo}); se reintentará.");

        AppLogger.Info($"[V557] {hechos.Base}: {definicion.Nombre} completo — INCLUDE ({string.Join(", ", despues.Incluidas)}).");
    }
    /// <summary>
    /// V560 — Índices de soporte para las consultas de precio del POS:
    /// <c>AsignacionListaCliente</c> y <c>AsignacionListaTienda</c> por su columna de
    /// filtrado (<c>IdCliente</c> / <c>IdTienda</c>) y <c>Activo</c>, solo si no hay ya
    /// un índice que encabece por esa columna.
    /// </summary>
        internal static void V560_IndicesAsignacionListas(SqlConnection c, SqlTransaction tx)
    {
        // The index is skipped if any enabled, non-hypothetical index already has IdCliente as its
        // first key column, whatever its name or other columns. Such an index can already serve
        // the IdCliente filter. Disabled and hypothetical indexes are ignored because they cannot.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.AsignacionListaCliente','U') IS NOT NULL
   AND COL_LENGTH('dbo.AsignacionListaCliente','IdCliente') IS NOT NULL
   AND COL_LENGTH('dbo.AsignacionListaCliente','Activo') IS NOT NULL
   AND NOT EXISTS (SELECT 1
                     FROM sys.indexes i
                     JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1
                     JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                    WHERE i.object_id = OBJECT_ID('dbo.AsignacionListaCliente')
                      AND i.is_disabled = 0 AND i.is_hypothetical = 0
                      AND col.name = 'IdCliente')
    EXEC('CREATE INDEX IX_AsignacionListaCliente_Cliente_Activo ON dbo.AsignacionListaCliente (IdCliente, Activo)');");
        // Same rule as the block above, applied to IdTienda in AsignacionListaTienda.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.AsignacionListaTienda','U') IS NOT NULL
   AND COL_LENGTH('dbo.AsignacionListaTienda','IdTienda') IS NOT NULL
   AND COL_LENGTH('dbo.AsignacionListaTienda','Activo') IS NOT NULL
   AND NOT EXISTS (SELECT 1
                     FROM sys.indexes i
                     JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1
                     JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                    WHERE i.object_id = OBJECT_ID('dbo.AsignacionListaTienda')
                      AND i.is_disabled = 0 AND i.is_hypothetical = 0
                      AND col.name = 'IdTienda')
    EXEC('CREATE INDEX IX_AsignacionListaTienda_Tienda_Activo ON dbo.AsignacionListaTienda (IdTienda, Activo)');");
    }

    /// <summary>
    /// V733 — importe extra por hueco del kit (<c>DetalleComandaKitItems.ImporteExtra</c>)
    /// y huecos desactivables (<c>KitSlots.Activo</c>).
    /// </summary>
        internal static void V733_KitCargoHuecoActivo(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleComandaKitItems', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandaKitItems','ImporteExtra') IS NULL
    ALTER TABLE dbo.DetalleComandaKitItems ADD ImporteExtra DECIMAL(18,2) NULL;");

        // Adding a NOT NULL column with DEFAULT (1) marks every existing slot as active.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.KitSlots', N'U') IS NOT NULL AND COL_LENGTH('dbo.KitSlots','Activo') IS NULL
    ALTER TABLE dbo.KitSlots ADD Activo BIT NOT NULL CONSTRAINT DF_KitSlots_Activo DEFAULT (1);");
    }

    /// <summary>
    /// V731 — componente FIJO del paquete (<c>KitSlots.IdArticuloFijo</c>) y renglones en
    /// blanco del punto de impresión (<c>PuntosImpresion.RenglonesEnBlanco</c>, de 0 a 10).
    /// Idempotente, sin backfill.
    /// </summary>
        internal static void V731_KitComponenteFijo(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.KitSlots', N'U') IS NOT NULL AND COL_LENGTH('dbo.KitSlots','IdArticuloFijo') IS NULL
    ALTER TABLE dbo.KitSlots ADD IdArticuloFijo INT NULL;");

        // The column is NOT NULL with DEFAULT 0, so existing rows get 0 and already fall within
        // the 0 to 10 check added next.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PuntosImpresion', N'U') IS NOT NULL AND COL_LENGTH('dbo.PuntosImpresion','RenglonesEnBlanco') IS NULL
    ALTER TABLE dbo.PuntosImpresion ADD RenglonesEnBlanco INT NOT NULL CONSTRAINT DF_PuntosImpresion_RenglonesEnBlanco DEFAULT (0);");

        // The CHECK is added in its own guarded statement, apart from the column. It is then added
        // even when the column was already there, and it is never added twice. sp_executesql
        // defers compiling the column reference.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.PuntosImpresion','RenglonesEnBlanco') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_PuntosImpresion_RenglonesEnBlanco')
    EXEC sp_executesql N'ALTER TABLE dbo.PuntosImpresion ADD CONSTRAINT CK_PuntosImpresion_RenglonesEnBlanco CHECK (RenglonesEnBlanco BETWEEN 0 AND 10);';");
    }

    /// <summary>
    /// V530 — Kit/paquete en el punto de venta: los componentes de cada paquete vendido
    /// (<c>dbo.DetalleVentasKitItems</c>, ligada por <c>IdVenta</c> y <c>Linea</c>).
    ///
    /// La FK a <c>dbo.Ventas</c> solo se crea si la PK de esa tabla es <c>IdVenta</c>.
    /// Siembra además la vista <c>KitsPaquetes</c> en Catálogos, con el ícono de Categorías.
    /// </summary>
        internal static void V530_KitEnPuntoDeVenta(SqlConnection c, SqlTransaction tx)
    {
        // The table is created only if it is missing. An existing table with other columns is left
        // unchanged.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleVentasKitItems', N'U') IS NULL
CREATE TABLE dbo.DetalleVentasKitItems (
    IdDetalleVentaKitItem INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_DetalleVentasKitItems PRIMARY KEY,
    -- (IdVenta, Linea) y no la PK de DetalleVentas: esa PK se llama distinto en cada base.
    IdVenta          INT           NOT NULL,
    Linea            INT           NOT NULL,
    IdKitSlot        INT           NULL,
    IdArticulo       INT           NOT NULL,
    Cantidad         DECIMAL(18,4) NOT NULL CONSTRAINT DF_DetalleVentasKitItems_Cantidad DEFAULT (1),
    EtiquetaSlot     NVARCHAR(80)  NOT NULL CONSTRAINT DF_DetalleVentasKitItems_Etiqueta DEFAULT (''),
    NombreSnapshot   NVARCHAR(200) NOT NULL CONSTRAINT DF_DetalleVentasKitItems_Nombre   DEFAULT (''),
    -- El precio de ANAQUEL del componente el día de la venta (neto). Informativo: el kit se cobra al
    -- precio del kit. NULL = no se supo.
    PrecioReferencia DECIMAL(18,2) NULL
);");

        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleVentasKitItems', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_DetalleVentasKitItems_Venta'
                     AND object_id = OBJECT_ID(N'dbo.DetalleVentasKitItems'))
    CREATE INDEX IX_DetalleVentasKitItems_Venta ON dbo.DetalleVentasKitItems (IdVenta, Linea);");

        // The FK is added only when some primary-key column of dbo.Ventas is named IdVenta. If it
        // is missing, the IdVenta values here are not checked against Ventas. When the FK exists,
        // deleting a sale also deletes its kit rows.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleVentasKitItems', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND EXISTS (SELECT 1
               FROM sys.indexes i
               INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
               WHERE i.object_id = OBJECT_ID(N'dbo.Ventas') AND i.is_primary_key = 1
                 AND COL_NAME(ic.object_id, ic.column_id) = N'IdVenta')
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DetalleVentasKitItems_Venta')
    ALTER TABLE dbo.DetalleVentasKitItems WITH CHECK
        ADD CONSTRAINT FK_DetalleVentasKitItems_Venta
        FOREIGN KEY (IdVenta) REFERENCES dbo.Ventas (IdVenta) ON DELETE CASCADE;");

        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // orden_modulo copies the highest value already used in Catálogos, so the entry joins that
        // module's group. 13 is used only when the module has no rows yet.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'KitsPaquetes')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Paquetes y kits (qué lleva cada paquete)',N'KitsPaquetes',
            N'KitSlots',N'EDICION',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Catálogos'), 13),
            245,N'KitsFrm',N'KitsFrm');");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_REST_KITS''
           WHERE nombre_vista = N''KitsPaquetes'' AND ISNULL(permiso, N'''') = N''''');");

        // The subgroup is set only when Catálogos already has an active item in 'Del artículo'.
        // Otherwise the new entry would sit alone in a subgroup of its own.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Del artículo''
           WHERE nombre_vista = N''KitsPaquetes'' AND subgrupo IS NULL
             AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                         WHERE modulo = N''Catálogos'' AND subgrupo = N''Del artículo'' AND activo = 1)');");

        // The icon is copied from the Categorías entry, taking the lowest id that has a non-empty
        // icon. If there is no such entry, the subquery returns NULL and the icon stays empty. An
        // icon that is already set is never overwritten.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                           WHERE modulo = N''Catálogos''
                             AND (nombre_vista = N''Categorias'' OR nombre_item = N''Categorías'')
                             AND ISNULL(icono, N'''') <> N''''
                           ORDER BY id)
           WHERE nombre_vista = N''KitsPaquetes'' AND ISNULL(icono, N'''') = N''''');");
    }

    /// <summary>
    /// V610 — libera las órdenes de lavandería cuya venta quedó cancelada (<c>IdVenta</c> a NULL)
    /// y deja constancia en <c>dbo.LavOrdenHistorial</c>.
    ///
    /// Idempotente: al re-aplicar este paso no encuentra nada que liberar.
    /// </summary>
        internal static void V610_LavanderiaVentaCancelada(SqlConnection c, SqlTransaction tx)
    {
        // The UPDATE writes each released IdOrden into @lib through OUTPUT, and the history insert
        // reads from @lib. This way only the orders freed by this run get a history row. Once
        // released, an order has IdVenta NULL, so a second run matches nothing and writes no
        // history.
        using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.LavOrdenes','U') IS NULL OR OBJECT_ID('dbo.LavOrdenHistorial','U') IS NULL
   OR COL_LENGTH('dbo.Ventas','Cancelada') IS NULL
BEGIN
    SELECT 0;
    RETURN;
END
EXEC sp_executesql N'
DECLARE @lib TABLE (IdOrden INT);
UPDATE o SET o.IdVenta = NULL
OUTPUT inserted.IdOrden INTO @lib
  FROM dbo.LavOrdenes o
 WHERE (@ven > 0 AND o.IdVenta = @ven)
    OR (@ven <= 0 AND EXISTS (SELECT 1 FROM dbo.Ventas v
                               WHERE v.IdVenta = o.IdVenta AND ISNULL(v.Cancelada, 0) = 1));
INSERT INTO dbo.LavOrdenHistorial (IdOrden, IdEstatus, IdUsuario, Nota)
SELECT IdOrden, NULL, @usu, @nota FROM @lib;
SELECT COUNT(*) FROM @lib;',
N'@ven INT, @usu INT, @nota NVARCHAR(200)', @ven, @usu, @nota;", c, tx);
        // When @ven is greater than 0, only the orders of that one sale are released, whether or
        // not it is cancelled. When it is 0 or negative, every order whose sale has Cancelada = 1
        // is released. A NULL Cancelada counts as not cancelled.
        cmd.Parameters.AddWithValue("@ven", 0);   // 0 = sin venta concreta: barrido de toda la base
        cmd.Parameters.AddWithValue("@usu", DBNull.Value);
        cmd.Parameters.AddWithValue("@nota", "V610: su venta estaba cancelada; la orden vuelve a deber su saldo (los anticipos siguen aplicables)");
        // The released count is returned but not used here. Only the side effects matter.
        cmd.ExecuteScalar();
    }
}

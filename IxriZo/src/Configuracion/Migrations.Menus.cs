/*
 * Schema and menu-data migration steps, each taking an open connection and its transaction and
 * running T-SQL on them, most against the menu table VistasPersonalizadas. Each step can be run
 * again without harm: inserts sit behind IF NOT EXISTS, tables and indexes behind OBJECT_ID or
 * sys.indexes checks, and optional columns behind COL_LENGTH. Steps that add menu rows insert the
 * base columns first and then fill permiso, subgrupo and icono only where they are empty, so
 * values an installation already set are kept. V612 can leave inactive rows under an old name, and
 * name-based IF NOT EXISTS checks such as V459's see those rows, so the old name is not seeded
 * again. The last method tells whether a form name appears in any of three lists of retired names.
 */
using Microsoft.Data.SqlClient;
using System;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Administración: el renglón «Autorizaciones por Usuario» pasa a llamarse «Permisos por Persona (usuario)».
        /// Esto solo ocurre si ese nombre no está tomado ya en el mismo grupo.
        /// </summary>
        internal static void V551_MenuPermisosPorPersona(SqlConnection c, SqlTransaction tx)
        {
            // Without the menu table there is nothing to rename, so the step returns before
            // running any SQL.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // The NOT EXISTS keeps the module-plus-item pair unique. If «Permisos por Persona
            // (usuario)» is already present in Administración, the old-named row is left as it is.
            // A second run finds no row with the old name, so it changes nothing.
            using (var cmd = new SqlCommand(@"
UPDATE v SET nombre_item = N'Permisos por Persona (usuario)'
FROM   dbo.VistasPersonalizadas v
WHERE  v.modulo = N'Administración'
  AND  v.nombre_item = N'Autorizaciones por Usuario'
  AND  NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas x
                   WHERE x.modulo = v.modulo AND x.nombre_item = N'Permisos por Persona (usuario)');", c, tx))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Contabilidad: agrega el renglón de menú «Pólizas de compras y pagos a proveedores».
        /// Si ya existe un renglón con ese nombre o ese formulario, la fila queda tal como está.
        /// El permiso y el cajón «Pólizas» solo se rellenan donde falten.
        /// </summary>
        internal static void V634_MenuPolizasComprasPagos(SqlConnection c, SqlTransaction tx)
        {
            // The table check is inside the batch, so this step makes no separate existence call.
            // The insert is skipped if Contabilidad already has either the item name or the form,
            // each checked on its own. orden_modulo copies the group's smallest value so the new
            // row sorts with its group, and falls back to 5 when Contabilidad has no rows.
            // orden_item is fixed at 150.
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           150, @form, NULL;", c, tx))
            { cmd.Parameters.AddWithValue("@item", "Pólizas de compras y pagos a proveedores");
              cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmPolizasComprasPagos");
              cmd.ExecuteNonQuery(); }
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmPolizasComprasPagos''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
            // The same pattern fills the subgroup, so a drawer an installation already chose stays
            // in place.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Pólizas''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmPolizasComprasPagos''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
        }

        /// <summary>
        /// Reportes de ventas en el menú: agrega un renglón por reporte en VistasPersonalizadas, por nombre único.
        /// El permiso, el cajón y el icono se rellenan solo donde falten.
        /// </summary>
        internal static void V459_MenuReportesVentasPorCorte(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Each tuple is drawer, item name, view suffix, item order, profit flag and icon. The
            // array holds 18 reports in four drawers, and each report runs four statements. Orders
            // advance by 5 inside a drawer, with a gap between drawers, for example 525 to 540.
            foreach (var (sg, item, hoja, orden, utilidad, icono) in new[]
            {
                ("Totales",      "Totales de venta",                       "total",         500, false, "dx:svgimages/icon builder/business_money.svg"),
                ("Totales",      "Ventas por período",                     "periodo",       505, false, "dx:svgimages/icon builder/actions_calendar.svg"),
                ("Totales",      "Ventas diarias",                         "diarias",       510, false, "dx:svgimages/icon builder/actions_calendar.svg"),
                ("Totales",      "Gráfica de ventas",                      "grafica",       515, false, "dx:svgimages/icon builder/business_barchart.svg"),
                ("Totales",      "Utilidad por período",                   "utilidad",      525, true,  "dx:svgimages/icon builder/business_money.svg"),
                ("Por artículo", "Ventas por artículo",                    "articulo",      540, false, "dx:svgimages/icon builder/shopping_box.svg"),
                ("Por artículo", "Promedio de ventas por artículo",        "articuloprom",  545, false, "dx:svgimages/icon builder/shopping_box.svg"),
                ("Por artículo", "Utilidad de ventas por artículo",        "articuloutil",  550, true,  "dx:svgimages/icon builder/business_money.svg"),
                ("Por artículo", "Ventas por artículo y por cliente",      "articulocliente",555, false,"dx:svgimages/icon builder/actions_user.svg"),
                ("Por tienda",   "Totales de venta por tienda",            "tienda",        570, false, "dx:svgimages/icon builder/shopping_store.svg"),
                ("Por tienda",   "Totales de venta por caja",              "caja",          575, false, "dx:svgimages/icon builder/shopping_store.svg"),
                ("Por tienda",   "Totales de venta por almacén",           "almacen",       580, false, "dx:svgimages/icon builder/shopping_store.svg"),
                ("Por tienda",   "Totales de venta por cajero / vendedor", "cajerovendedor",585, false, "dx:svgimages/icon builder/actions_user.svg"),
                ("Por tienda",   "Promedios de venta por período",         "promedios",     590, false, "dx:svgimages/icon builder/actions_clock.svg"),
                ("Por agrupador","Ventas por familia",                     "familia",       610, false, "dx:svgimages/icon builder/business_piechart.svg"),
                ("Por agrupador","Ventas por subfamilia",                  "subfamilia",    615, false, "dx:svgimages/icon builder/business_piechart.svg"),
                ("Por agrupador","Ventas por categoría",                   "categoria",     620, false, "dx:svgimages/icon builder/business_piechart.svg"),
                ("Por agrupador","Ventas por tipo",                        "tipo",          625, false, "dx:svgimages/icon builder/business_piechart.svg"),
            })
            {
                // The flag is true for only two rows, «Utilidad por período» and «Utilidad de
                // ventas por artículo». Those two get FUNC_RPT_UTILIDAD and every other report
                // gets FUNC_RPT_VENTAS.
                var perm = utilidad ? "FUNC_RPT_UTILIDAD" : "FUNC_RPT_VENTAS";
                // The existence check is by name in Ventas only, whether the row is active or not,
                // so a renamed-away row that is still there blocks a new insert. The view name is
                // built from the suffix, for example "periodo" gives vw_totvtas_periodo.
                // orden_modulo copies the smallest Ventas value, or 2 when the group has no rows.
                Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Ventas' AND nombre_item = N'{item}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Ventas', N'{item}', N'vw_totvtas_{hoja}', N'DetalleVentas', N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Ventas'), 2),
           {orden}, N'', NULL;");
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'{perm}'
     WHERE modulo = N'Ventas' AND nombre_item = N'{item}'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
                // Unlike the permission and icon fills, this one only replaces NULL, so a subgroup
                // already set to an empty string stays empty.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'{sg}'
     WHERE modulo = N'Ventas' AND nombre_item = N'{item}'
       AND subgrupo IS NULL;");
                // The icon is written only where it is NULL or blank, so an icon chosen by the
                // user survives reruns.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'{icono}'
     WHERE modulo = N'Ventas' AND nombre_item = N'{item}'
       AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'');");
            }
        }

        /// <summary>
        /// Bases ya sembradas: mueve a su cajón los renglones sueltos (sin subgrupo).
        /// Solo rellena lo vacío y no mueve lápidas inactivas ni vistas creadas por usuarios.
        /// Después renombra los renglones del plan de renombres. Si la fila no existe, no hace nada.
        /// </summary>
        internal static void V612_MenuSueltosACajon(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Without a subgroup column nothing can be placed in a drawer, so the whole step,
            // renames included, is skipped.
            if (!EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL THEN 0 ELSE 1 END;")) return;
            // When the creada_por column exists, this extra filter is appended to every UPDATE and
            // lookup below, so only rows with no creator are touched. When the column is missing
            // the filter is empty and the rows are not limited by creator.
            string cv = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
                ? " AND v.creada_por IS NULL" : string.Empty;
            foreach (var plan in PlanSueltosACajon)
            {
                var grp = plan.Item1; var sg = plan.Item2; var frm = plan.Item3; var o = plan.Item4;
                // The module and form are compared case- and accent-insensitively. The form may
                // match exactly or as a dotted suffix: @k = 'FrmX' matches both 'FrmX' and
                // 'Catalogos.FrmX'. Only rows whose subgroup is NULL or blank are moved, so a
                // drawer already assigned is never changed.
                using (var cmd = new SqlCommand(
                    @"
UPDATE v
   SET subgrupo = @s, orden_item = ISNULL(@o, v.orden_item)
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI
   AND (v.subgrupo IS NULL OR LTRIM(RTRIM(v.subgrupo)) = N'')
   AND ISNULL(v.activo, 1) = 1   -- una LÁPIDA no se mueve: moverla la liberaría (ConsolidarMenuAcordeon)
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @k COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @k COLLATE Latin1_General_CI_AI)" + cv + ";", c, tx))
                {
                    cmd.Parameters.AddWithValue("@g", grp);
                    cmd.Parameters.AddWithValue("@s", sg);
                    cmd.Parameters.AddWithValue("@k", frm);
                    cmd.Parameters.Add("@o", System.Data.SqlDbType.Int).Value = (object)o ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
            }

            // Catálogos: los renglones de FrmConsultaCategorias del cajón «Del artículo» con orden 2 pasan a orden 3.
            // Los renglones del cajón «Artículos» pasan a «Del artículo».
            Exec(c, tx, $@"
UPDATE v SET orden_item = 3
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = N'Catalogos' COLLATE Latin1_General_CI_AI
   AND v.subgrupo = N'Del artículo' AND v.orden_item = 2
   AND v.formulario_consulta = N'FrmConsultaCategorias' AND ISNULL(v.activo, 1) = 1{cv};

-- «Tallas» vivía en un cajón «Artículos» de Catálogos que dice lo mismo que «Del artículo».
UPDATE v SET subgrupo = N'Del artículo', orden_item = CASE WHEN v.orden_item = 130 THEN 9 ELSE v.orden_item END
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = N'Catalogos' COLLATE Latin1_General_CI_AI
   AND v.subgrupo = N'Artículos' AND ISNULL(v.activo, 1) = 1{cv};");

            // Renombra el renglón hallado por nombre viejo y formulario.
            // Deja una lápida inactiva con el nombre viejo.
            foreach (var pl in PlanRenombresMenu)
            {
                var grp = pl.Item1; var frm = pl.Item2; var viejo = pl.Item3; var nuevo = pl.Item4;
                // The old name is compared case- and accent-sensitively, so only the exact
                // spelling is renamed. When several active rows match, TOP 1 ORDER BY id picks the
                // lowest id. The module is then read back from that row and used in the checks
                // below, because @g matched it insensitively and may differ in case or accents.
                using (var cmd = new SqlCommand(@"
DECLARE @id INT = (SELECT TOP 1 v.id FROM dbo.VistasPersonalizadas v
                    WHERE v.modulo COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI
                      AND v.nombre_item COLLATE Latin1_General_CS_AS = @viejo COLLATE Latin1_General_CS_AS
                      AND ISNULL(v.activo, 1) = 1
                      AND (v.formulario_consulta = @f OR v.formulario_consulta LIKE N'%.' + @f)" + cv + @"
                    ORDER BY v.id);
IF @id IS NOT NULL
BEGIN
    DECLARE @modulo NVARCHAR(200) = (SELECT modulo FROM dbo.VistasPersonalizadas WHERE id = @id);
    -- El nombre nuevo no puede estar tomado por OTRO renglón del grupo (índice único modulo+item).
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = @modulo AND nombre_item = @nuevo AND id <> @id)
    BEGIN
        UPDATE dbo.VistasPersonalizadas SET nombre_item = @nuevo WHERE id = @id;
        -- LÁPIDA: solo si la intercalación distingue los dos nombres; si no, el renglón renombrado
        -- ya ocupa la clave vieja para cualquier IF NOT EXISTS.
        IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = @viejo)
            INSERT INTO dbo.VistasPersonalizadas
                (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
                 orden_modulo, orden_item, formulario_consulta, formulario_edicion)
            SELECT modulo, @viejo, nombre_vista, tabla_origen, tipo_consulta, 0,
                   orden_modulo, orden_item, formulario_consulta, formulario_edicion
              FROM dbo.VistasPersonalizadas WHERE id = @id;
    END
END", c, tx))
                {
                    // Plan tuples are group, form, old name and new name. A pair whose old row is
                    // missing, or whose new name is held by another row, leaves the table
                    // unchanged.
                    cmd.Parameters.AddWithValue("@g", grp);
                    cmd.Parameters.AddWithValue("@f", frm);
                    cmd.Parameters.AddWithValue("@viejo", viejo);
                    cmd.Parameters.AddWithValue("@nuevo", nuevo);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Menú táctil por familia y subfamilia: agrega la columna VisibleTouch.
        /// Crea las tablas de visibilidad y orden por caja, con su índice por caja.
        /// </summary>
        internal static void V542_MenuTouchPorFamiliaYSubfamilia(SqlConnection c, SqlTransaction tx)
        {
            // Each ALTER is guarded by both the table and the column check, so a missing Familias
            // or Subfamilias table is skipped instead of causing an error.
            foreach (var tabla in new[] { "Familias", "Subfamilias" })
            {
                // The column is NOT NULL with a default of 1, so every existing family or
                // subfamily starts out visible on the touch menu.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.{tabla}','VisibleTouch') IS NULL
    ALTER TABLE dbo.{tabla}
    ADD VisibleTouch BIT NOT NULL CONSTRAINT DF_{tabla}_VisibleTouch DEFAULT(1);");
            }
            // The unique constraint allows at most one row per family and caja, which holds that
            // pair's visibility, order and optional button color. Visible defaults to 1 and Orden
            // to 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FamiliasCaja', N'U') IS NULL
CREATE TABLE dbo.FamiliasCaja (
    IdFamiliaCaja INT IDENTITY(1,1) NOT NULL,
    IdFamilia     INT               NOT NULL,
    IdCaja        INT               NOT NULL,
    Visible       BIT               NOT NULL CONSTRAINT DF_FamiliasCaja_Visible DEFAULT(1),
    Orden         INT               NOT NULL CONSTRAINT DF_FamiliasCaja_Orden   DEFAULT(0),
    ColorBoton    NVARCHAR(20)      NULL,
    CONSTRAINT PK_FamiliasCaja PRIMARY KEY (IdFamiliaCaja),
    CONSTRAINT UX_FamiliasCaja_Familia_Caja UNIQUE (IdFamilia, IdCaja)
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SubfamiliasCaja', N'U') IS NULL
CREATE TABLE dbo.SubfamiliasCaja (
    IdSubfamiliaCaja INT IDENTITY(1,1) NOT NULL,
    IdSubfamilia     INT               NOT NULL,
    IdCaja           INT               NOT NULL,
    Visible          BIT               NOT NULL CONSTRAINT DF_SubfamiliasCaja_Visible DEFAULT(1),
    Orden            INT               NOT NULL CONSTRAINT DF_SubfamiliasCaja_Orden   DEFAULT(0),
    ColorBoton       NVARCHAR(20)      NULL,
    CONSTRAINT PK_SubfamiliasCaja PRIMARY KEY (IdSubfamiliaCaja),
    CONSTRAINT UX_SubfamiliasCaja_Subfamilia_Caja UNIQUE (IdSubfamilia, IdCaja)
);");
            // The indexes are built after both tables exist. They are keyed on IdCaja and include
            // the id, Visible and Orden, so a query for one caja's rows can be answered from the
            // index alone.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FamiliasCaja', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_FamiliasCaja_Caja'
                     AND object_id = OBJECT_ID(N'dbo.FamiliasCaja'))
CREATE INDEX IX_FamiliasCaja_Caja
    ON dbo.FamiliasCaja (IdCaja) INCLUDE (IdFamilia, Visible, Orden);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SubfamiliasCaja', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_SubfamiliasCaja_Caja'
                     AND object_id = OBJECT_ID(N'dbo.SubfamiliasCaja'))
CREATE INDEX IX_SubfamiliasCaja_Caja
    ON dbo.SubfamiliasCaja (IdCaja) INCLUDE (IdSubfamilia, Visible, Orden);");
        }

        /// <summary>
        /// Menú táctil por caja: crea las tablas de visibilidad y orden de categorías y artículos por caja.
        /// Agrega el renglón «Menú táctil por caja» en Restaurante, con su permiso e icono.
        /// </summary>
        internal static void V446_MenuTouchPorCaja(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasCaja', N'U') IS NULL
CREATE TABLE dbo.CategoriasCaja (
    IdCategoriaCaja INT IDENTITY(1,1) NOT NULL,
    IdCategoria     INT               NOT NULL,
    IdCaja          INT               NOT NULL,
    Visible         BIT               NOT NULL CONSTRAINT DF_CategoriasCaja_Visible DEFAULT(1),
    Orden           INT               NOT NULL CONSTRAINT DF_CategoriasCaja_Orden   DEFAULT(0),
    ColorBoton      NVARCHAR(20)      NULL,
    CONSTRAINT PK_CategoriasCaja PRIMARY KEY (IdCategoriaCaja),
    CONSTRAINT UX_CategoriasCaja_Categoria_Caja UNIQUE (IdCategoria, IdCaja)
);");
            // Unlike the other per-caja tables, ArticulosCaja has no ColorBoton column.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosCaja', N'U') IS NULL
CREATE TABLE dbo.ArticulosCaja (
    IdArticuloCaja INT IDENTITY(1,1) NOT NULL,
    IdArticulo     INT               NOT NULL,
    IdCaja         INT               NOT NULL,
    Visible        BIT               NOT NULL CONSTRAINT DF_ArticulosCaja_Visible DEFAULT(1),
    Orden          INT               NOT NULL CONSTRAINT DF_ArticulosCaja_Orden   DEFAULT(0),
    CONSTRAINT PK_ArticulosCaja PRIMARY KEY (IdArticuloCaja),
    CONSTRAINT UX_ArticulosCaja_Articulo_Caja UNIQUE (IdArticulo, IdCaja)
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasCaja', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_CategoriasCaja_Caja' AND object_id = OBJECT_ID(N'dbo.CategoriasCaja'))
    CREATE NONCLUSTERED INDEX IX_CategoriasCaja_Caja
        ON dbo.CategoriasCaja (IdCaja) INCLUDE (IdCategoria, Visible, Orden, ColorBoton);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosCaja', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_ArticulosCaja_Caja' AND object_id = OBJECT_ID(N'dbo.ArticulosCaja'))
    CREATE NONCLUSTERED INDEX IX_ArticulosCaja_Caja
        ON dbo.ArticulosCaja (IdCaja) INCLUDE (IdArticulo, Visible, Orden);");
            // The menu row's orden_modulo is taken from some active Restaurante row (TOP 1 without
            // ORDER BY), or 9 when there is none. Its item order is fixed at 200 and it opens
            // FrmMenuTouchCaja.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Restaurante' AND nombre_item = N'Menú táctil por caja')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Restaurante',N'Menú táctil por caja',N'MenuTouchCaja',N'CategoriasCaja',N'CONSULTA',1,
            ISNULL((SELECT TOP 1 orden_modulo FROM dbo.VistasPersonalizadas
                     WHERE modulo = N'Restaurante' AND activo = 1), 9),
            200, N'FrmMenuTouchCaja', NULL);");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_REST_MESAS'
     WHERE modulo = N'Restaurante' AND nombre_item = N'Menú táctil por caja'
       AND ISNULL(permiso, N'') = N'';");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/actions_table.svg'
     WHERE modulo = N'Restaurante' AND nombre_item = N'Menú táctil por caja'
       AND ISNULL(icono, N'') = N'';");
        }

        /// <summary>
        /// Precios: agrega el renglón de menú «Paquetes» si no existe.
        /// El permiso y el cajón se rellenan donde falten; el icono se toma del renglón de combos.
        /// </summary>
        internal static void V726_MenuPaquetes(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // The duplicate check is broad. A row counts as already present if, in any module, it
            // has view name Paquetes, a form named FrmPaquetes with or without a prefix, or it is
            // Precios/Paquetes. The item order is one step of 5 past the highest active combos
            // order. With no combos rows it is 140 + 5 = 145.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'Paquetes'
                   OR formulario_consulta IN (N'Precios.FrmPaquetes', N'FrmPaquetes')
                   OR formulario_consulta LIKE N'%.FrmPaquetes'
                   OR (modulo = N'Precios' AND nombre_item = N'Paquetes'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Precios', N'Paquetes', N'Paquetes', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Precios' AND activo = 1), 4),
           ISNULL((SELECT MAX(orden_item) FROM dbo.VistasPersonalizadas
                    WHERE formulario_consulta LIKE N'%FrmCombos' AND activo = 1), 140) + 5,
           N'Precios.FrmPaquetes', NULL;");
            // The UPDATE is run through sp_executesql so it is compiled only after the COL_LENGTH
            // check has found the column. Placed directly in the batch, a reference to a missing
            // column fails the whole batch when it compiles. These fills match on nombre_vista
            // alone, so they reach any row with that view name in any module.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CFG_PRECIOS''
                          WHERE nombre_vista = N''Paquetes'' AND ISNULL(permiso, N'''') = N''''';");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Ofertas y promociones''
                          WHERE nombre_vista = N''Paquetes'' AND subgrupo IS NULL';");
            // The icon is copied from the first combos row that has one. If no such row has an
            // icon, CROSS APPLY returns no row and Paquetes keeps its empty icon.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE p SET icono = c.icono
                          FROM dbo.VistasPersonalizadas p
                          CROSS APPLY (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                                       WHERE formulario_consulta LIKE N''%FrmCombos'' AND ISNULL(icono, N'''') <> N'''') c
                          WHERE p.nombre_vista = N''Paquetes'' AND ISNULL(p.icono, N'''') = N''''';");
        }

        /// <summary>
        /// Trims the form name and returns false for null, empty or whitespace-only input. A name
        /// that matches a retired action counts only on an exact, case-insensitive match. A name
        /// checked against the two form lists also counts when it ends with a dot followed by an
        /// entry, so "Admin.FrmX" counts for the entry "FrmX". Matching ignores case throughout.
        /// </summary>
        internal static bool NombraFormularioRetiradoPorUsuariosPermisos(string formulario)
        {
            var f = formulario?.Trim();
            if (string.IsNullOrEmpty(f)) return false;
            if (System.Linq.Enumerable.Any(AccionesRetiradasPorUsuariosPermisos,
                    t => string.Equals(t, f, StringComparison.OrdinalIgnoreCase))) return true;
            // The two form lists are joined lazily, so both are checked by a single Any pass that
            // stops at the first match.
            var retirados = System.Linq.Enumerable.Concat(
                FormulariosRetiradosPorUsuariosPermisos, FormulariosCajerosHaciaUsuariosPermisos);
            return System.Linq.Enumerable.Any(retirados,
                n => string.Equals(f, n, StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith("." + n, StringComparison.OrdinalIgnoreCase));
        }
    }
}

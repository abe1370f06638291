/*
 * Migration steps for the pharmacy prescription catalog, the menu table, role permissions and
 * sales credit. Each step receives the caller's SqlConnection and SqlTransaction, so its
 * statements join that transaction. The prescription-catalog path creates TiposReceta and
 * ClasificacionControlados and seeds them from CatalogoRecetasLey only when they are empty. It
 * then rewrites rows to the law's values only where they still match the factory row field by
 * field. Types are written before classifications because a classification resolves
 * IdTipoRecetaRequerida by the type's Clave. Shared helpers build typed parameters so one command
 * can carry both the factory ('@a') and law ('@n') versions of a row.
 */
using System;
using System.Data;
using System.Linq;
using IxriZo.Core.Farmacia;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // Migracion: v568 — catálogo de recetas y controlados: crea TiposReceta y ClasificacionControlados,
    // siembra el catálogo de ley y corrige las filas que siguen siendo de fábrica.
    internal static void V568_CatalogoRecetasControlados(SqlConnection c, SqlTransaction tx)
    {
        // OBJECT_ID guards the CREATE, so a rerun leaves an existing table untouched. The defaults
        // here (0, 0, 1, 1) for PermiteControlados, RequiereSello, RequiereFirma and MaxSurtidos
        // are the values the correction queries substitute when those columns are NULL.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.TiposReceta','U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposReceta (
        IdTipo              INT IDENTITY PRIMARY KEY,
        Clave               VARCHAR(20)  NOT NULL,
        Nombre              VARCHAR(100) NOT NULL,
        DiasVigencia        INT NOT NULL,
        PermiteControlados  BIT DEFAULT 0,
        RequiereSello       BIT DEFAULT 0,
        RequiereFirma       BIT DEFAULT 1,
        MaxSurtidos         INT DEFAULT 1,
        ColorReceta         VARCHAR(30),
        NormaNOM            VARCHAR(100),
        Activo              BIT DEFAULT 1,
        UNIQUE (Clave)
    );
END");
        // DiasVigenciaReceta defaults to 30, which is also what ISNULL substitutes in the
        // factory-row comparisons. CREATE is skipped when the table already exists, so an existing
        // table may lack IdTipoRecetaRequerida; the next statement adds it.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ClasificacionControlados','U') IS NULL
BEGIN
    CREATE TABLE dbo.ClasificacionControlados (
        IdClasificacion         INT IDENTITY PRIMARY KEY,
        Clave                   VARCHAR(20)  NOT NULL,
        Nombre                  VARCHAR(100) NOT NULL,
        Grupo                   VARCHAR(50),
        RequiereTipoReceta      VARCHAR(20),
        MaxUnidadesPorReceta    INT,
        DiasVigenciaReceta      INT DEFAULT 30,
        NormaAplicable          VARCHAR(100),
        Descripcion             VARCHAR(300),
        Activo                  BIT DEFAULT 1,
        IdTipoRecetaRequerida   INT NULL,
        UNIQUE (Clave)
    );
END");
        // La columna que enlaza cada clasificación con su tipo de receta, y su llave foránea.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.ClasificacionControlados','IdTipoRecetaRequerida') IS NULL
    ALTER TABLE dbo.ClasificacionControlados ADD IdTipoRecetaRequerida INT NULL;");
        // The check looks for any foreign key on that column rather than for the constraint's
        // name, so a key already present under another name keeps a second one from being added.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.foreign_key_columns k
                WHERE k.parent_object_id = OBJECT_ID(N'dbo.ClasificacionControlados')
                  AND COL_NAME(k.parent_object_id, k.parent_column_id) = N'IdTipoRecetaRequerida')
    ALTER TABLE dbo.ClasificacionControlados ADD CONSTRAINT FK_ClasificacionControlados_TipoReceta
        FOREIGN KEY (IdTipoRecetaRequerida) REFERENCES dbo.TiposReceta (IdTipo);");
        // Seeding goes only into an empty table: a single existing row, even one a user added,
        // skips the whole catalog, and the correction steps below deal with what is already there.
        if (ContarFarmacia(c, tx, "SELECT COUNT(*) FROM dbo.TiposReceta") == 0)
        {
            // Types are seeded first so InsertarClasificacionDeLey can resolve each
            // classification's IdTipo from the type's Clave.
            foreach (var t in CatalogoRecetasLey.Tipos)
                InsertarTipoRecetaDeLey(c, tx, t);
        }
        if (ContarFarmacia(c, tx, "SELECT COUNT(*) FROM dbo.ClasificacionControlados") == 0)
        {
            foreach (var k in CatalogoRecetasLey.Clasificaciones)
                InsertarClasificacionDeLey(c, tx, k);
        }
        // Tipos nuevos de la ley: solo se insertan si falta la clave y alguna clasificación de fábrica
        // que se va a corregir los necesita.
        foreach (var nuevo in CatalogoRecetasLey.TiposQueNacen())
        {
            // A type whose Clave already exists is not inserted again, which keeps the UNIQUE
            // (Clave) constraint from failing on a rerun.
            if (ContarFarmacia(c, tx, "SELECT COUNT(*) FROM dbo.TiposReceta WHERE Clave = @clave",
                ("@clave", nuevo.Clave)) > 0)
                continue;
            // Item1 of each pair is the factory row and Item2 the law row. The new type is
            // inserted only if some classification still identical to its factory row is about to
            // move to this type's Clave. Databases where users edited those rows therefore get no
            // unneeded type.
            if (!CatalogoRecetasLey.ClasificacionesACorregir()
                .Any(p => string.Equals(p.Item2.ClaveTipo, nuevo.Clave, StringComparison.Ordinal)
                       && ContarClasificacionDeFabrica(c, tx, p.Item1) > 0))
                continue;
            InsertarTipoRecetaDeLey(c, tx, nuevo);
        }
        // Las correcciones, fila por fila y solo donde siguen siendo de fábrica. Los tipos van antes
        // que las clasificaciones, que los referencian por clave.
        foreach (var (antes, ley) in CatalogoRecetasLey.TiposACorregir())
            CorregirTipoRecetaDeFabrica(c, tx, antes, ley);
        // Each correction is an UPDATE whose WHERE clause matches the whole factory row, so rows
        // already corrected or edited by hand match nothing and a rerun changes nothing.
        foreach (var (antes, ley) in CatalogoRecetasLey.ClasificacionesACorregir())
            CorregirClasificacionDeFabrica(c, tx, antes, ley);
        // Enlaza al tipo las clasificaciones que aún no lo tienen, por la clave que traen.
        Exec(c, tx, @"
UPDATE cl SET IdTipoRecetaRequerida = t.IdTipo
  FROM dbo.ClasificacionControlados cl
  JOIN dbo.TiposReceta t ON t.Clave = cl.RequiereTipoReceta
 WHERE cl.IdTipoRecetaRequerida IS NULL AND ISNULL(cl.RequiereTipoReceta, '') <> '';");
    }

    // Migracion: v569 — el catálogo de recetas se ve en el menú de Farmacia.
    internal static void V569_MenuCatalogoRecetas(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table there is nothing to seed, so the migration returns instead of
        // failing.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // Both catalog entries go through the same duplicate-form check before any row is seeded.
        SembrarCatalogoFarmacia(c, tx, "Tipos de receta", "TiposReceta", FormularioTiposReceta,
            "Recetas", 15, "dx:svgimages/icon builder/business_report.svg");
        SembrarCatalogoFarmacia(c, tx, NombreMenuClasificacionesAntes, "ClasificacionControlados", FormularioClasificacionesControlados,
            "Control sanitario", 22, "dx:svgimages/icon builder/security_warning.svg");
    }

    // No siembra el renglón si la forma ya está registrada en otro ítem del menú.
    private static void SembrarCatalogoFarmacia(SqlConnection c, SqlTransaction tx, string item, string tabla,
        string formulario, string subgrupo, int orden, string icono)
    {
        // Keeps only the text after the last dot, e.g. 'Farmacia.FrmTiposReceta' gives
        // 'FrmTiposReceta'. For a name without a dot, LastIndexOf returns -1, so Substring(0)
        // keeps the name whole.
        string clase = formulario.Substring(formulario.LastIndexOf('.') + 1);
        bool yaRegistrada;
        // The column test runs first and the lookup goes through sp_executesql, so the batch still
        // compiles when formulario_consulta is missing; in that case it returns 1 and seeding is
        // skipped. A form matches by its trimmed bare class, its given name or the name with the
        // 'IxriZo.' prefix. The Farmacia row with this same item name is excluded so it does not
        // count against itself.
        using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
    SELECT 1;
ELSE
    EXEC sp_executesql
        N'SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN (@clase, @formulario, N''IxriZo.'' + @formulario)
                                      AND NOT (modulo = N''Farmacia'' AND nombre_item = @item))
                      THEN 1 ELSE 0 END',
        N'@clase NVARCHAR(200), @formulario NVARCHAR(200), @item NVARCHAR(200)',
        @clase = @pClase, @formulario = @pFormulario, @item = @pItem;", c, tx))
        {
            cmd.Parameters.AddWithValue("@pClase", clase);
            cmd.Parameters.AddWithValue("@pFormulario", formulario);
            cmd.Parameters.AddWithValue("@pItem", item);
            // A NULL result is read as 1, so an empty answer skips seeding rather than inserting.
            yaRegistrada = Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 1;
        }
        if (yaRegistrada)
            return;
        // Entries seeded here go under the Farmacia module with the FUNC_FARM_CONTROLADOS
        // permission.
        SembrarRenglon(c, tx, "Farmacia", item, "", tabla, formulario, subgrupo, orden, icono, "FUNC_FARM_CONTROLADOS");
    }

    /// <summary>
    /// Runs a scalar query and returns the result as an int. Null parameter values become DBNull so
    /// they bind as SQL NULL, and a null scalar reads as 0.
    /// </summary>
    private static int ContarFarmacia(SqlConnection c, SqlTransaction tx, string sql, params (string, object)[] ps)
    {
        using var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = 120 };
        foreach (var (nombre, valor) in ps)
            cmd.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static void ParamFarmacia(SqlCommand cmd, string nombre, SqlDbType tipo, object valor, int largo = 0)
    {
        // An explicit SqlDbType keeps a NULL value typed, which the NULL-safe comparisons in the
        // correction queries rely on. A length is passed only for text, matching the column width,
        // e.g. 20 for Clave.
        var p = largo > 0 ? cmd.Parameters.Add(nombre, tipo, largo) : cmd.Parameters.Add(nombre, tipo);
        p.Value = valor ?? DBNull.Value;
    }

    private static void ParamsTipoRecetaFila(SqlCommand cmd, string pre, CatalogoRecetasLey.TipoRecetaFila t)
    {
        ParamFarmacia(cmd, pre + "Clave", SqlDbType.NVarChar, t.Clave, 20);
        ParamFarmacia(cmd, pre + "Nombre", SqlDbType.NVarChar, t.Nombre, 100);
        ParamFarmacia(cmd, pre + "Dias", SqlDbType.Int, t.DiasVigencia);
        ParamFarmacia(cmd, pre + "Ctrl", SqlDbType.Bit, t.PermiteControlados);
        ParamFarmacia(cmd, pre + "Sello", SqlDbType.Bit, t.RequiereSello);
        ParamFarmacia(cmd, pre + "Firma", SqlDbType.Bit, t.RequiereFirma);
        ParamFarmacia(cmd, pre + "Surt", SqlDbType.Int, t.MaxSurtidos);
        ParamFarmacia(cmd, pre + "Color", SqlDbType.NVarChar, t.Color, 30);
        ParamFarmacia(cmd, pre + "Norma", SqlDbType.NVarChar, t.Fundamento, 100);
    }

    /// <summary>
    /// Same scheme for classifications; ClaveTipo fills the Tipo parameter, which the SQL matches
    /// against TiposReceta.Clave to find IdTipo.
    /// </summary>
    private static void ParamsClasificacionFila(SqlCommand cmd, string pre, CatalogoRecetasLey.ClasificacionFila k)
    {
        ParamFarmacia(cmd, pre + "Clave", SqlDbType.NVarChar, k.Clave, 20);
        ParamFarmacia(cmd, pre + "Nombre", SqlDbType.NVarChar, k.Nombre, 100);
        ParamFarmacia(cmd, pre + "Grupo", SqlDbType.NVarChar, k.Grupo, 50);
        ParamFarmacia(cmd, pre + "Tipo", SqlDbType.NVarChar, k.ClaveTipo, 20);
        ParamFarmacia(cmd, pre + "Max", SqlDbType.Int, k.MaxUnidades);
        ParamFarmacia(cmd, pre + "Dias", SqlDbType.Int, k.DiasVigencia);
        ParamFarmacia(cmd, pre + "Norma", SqlDbType.NVarChar, k.Fundamento, 100);
        ParamFarmacia(cmd, pre + "Desc", SqlDbType.NVarChar, k.Descripcion, 300);
    }

    private static void InsertarTipoRecetaDeLey(SqlConnection c, SqlTransaction tx, CatalogoRecetasLey.TipoRecetaFila t)
    {
        // Activo is written as 1 for every seeded type, whatever the catalog row holds.
        using var cmd = new SqlCommand(@"
INSERT INTO dbo.TiposReceta (Clave, Nombre, DiasVigencia, PermiteControlados, RequiereSello, RequiereFirma, MaxSurtidos, ColorReceta, NormaNOM, Activo)
VALUES (@nClave, @nNombre, @nDias, @nCtrl, @nSello, @nFirma, @nSurt, @nColor, @nNorma, 1);", c, tx) { CommandTimeout = 120 };
        ParamsTipoRecetaFila(cmd, "@n", t);
        cmd.ExecuteNonQuery();
    }

    private static void InsertarClasificacionDeLey(SqlConnection c, SqlTransaction tx, CatalogoRecetasLey.ClasificacionFila k)
    {
        // The subquery resolves IdTipoRecetaRequerida from @nTipo. When no type has that Clave it
        // yields NULL and the row is still inserted, left for V568's final linking UPDATE to fill
        // if a matching type exists by then.
        using var cmd = new SqlCommand(@"
INSERT INTO dbo.ClasificacionControlados
    (Clave, Nombre, Grupo, RequiereTipoReceta, MaxUnidadesPorReceta, DiasVigenciaReceta, NormaAplicable, Descripcion, Activo, IdTipoRecetaRequerida)
VALUES (@nClave, @nNombre, @nGrupo, @nTipo, @nMax, @nDias, @nNorma, @nDesc, 1,
        (SELECT IdTipo FROM dbo.TiposReceta WHERE Clave = @nTipo));", c, tx) { CommandTimeout = 120 };
        ParamsClasificacionFila(cmd, "@n", k);
        cmd.ExecuteNonQuery();
    }

    // Corrige el tipo solo si la fila sigue idéntica a la de fábrica.
    private static void CorregirTipoRecetaDeFabrica(SqlConnection c, SqlTransaction tx,
        CatalogoRecetasLey.TipoRecetaFila antes, CatalogoRecetasLey.TipoRecetaFila ley)
    {
        // Every column is compared with its factory value. Text uses Latin1_General_BIN2, so a
        // change of case or accent counts as an edit. Nullable text needs an explicit both-NULL
        // test, because NULL = NULL is not true. Bit and count columns go through ISNULL with
        // their table defaults: a factory row with MaxSurtidos NULL matches @aSurt = 1, but if a
        // user set it to 3 the row is left alone.
        using var cmd = new SqlCommand(@"
UPDATE dbo.TiposReceta
   SET Nombre = @nNombre, DiasVigencia = @nDias, PermiteControlados = @nCtrl, RequiereSello = @nSello,
       RequiereFirma = @nFirma, MaxSurtidos = @nSurt, ColorReceta = @nColor, NormaNOM = @nNorma
 WHERE Clave = @aClave AND 
    Nombre COLLATE Latin1_General_BIN2 = @aNombre
AND DiasVigencia = @aDias
AND ISNULL(PermiteControlados, 0) = @aCtrl
AND ISNULL(RequiereSello, 0) = @aSello
AND ISNULL(RequiereFirma, 1) = @aFirma
AND ISNULL(MaxSurtidos, 1) = @aSurt
AND ((ColorReceta IS NULL AND @aColor IS NULL) OR ColorReceta COLLATE Latin1_General_BIN2 = @aColor)
AND ((NormaNOM IS NULL AND @aNorma IS NULL) OR NormaNOM COLLATE Latin1_General_BIN2 = @aNorma);", c, tx) { CommandTimeout = 120 };
        // Both rows share one command through different prefixes; the affected-row count is not
        // checked, so zero matches simply means no change.
        ParamsTipoRecetaFila(cmd, "@a", antes);
        ParamsTipoRecetaFila(cmd, "@n", ley);
        cmd.ExecuteNonQuery();
    }

    private static int ContarClasificacionDeFabrica(SqlConnection c, SqlTransaction tx, CatalogoRecetasLey.ClasificacionFila antes)
    {
        // Applies the same matching rules as CorregirClasificacionDeFabrica, without its link and
        // target-type conditions. A result above 0 tells V568 that a factory row is still waiting
        // for correction.
        using var cmd = new SqlCommand(@"SELECT COUNT(*) FROM dbo.ClasificacionControlados WHERE Clave = @aClave AND 
    Nombre COLLATE Latin1_General_BIN2 = @aNombre
AND ((Grupo IS NULL AND @aGrupo IS NULL) OR Grupo COLLATE Latin1_General_BIN2 = @aGrupo)
AND ((RequiereTipoReceta IS NULL AND @aTipo IS NULL) OR RequiereTipoReceta COLLATE Latin1_General_BIN2 = @aTipo)
AND ((MaxUnidadesPorReceta IS NULL AND @aMax IS NULL) OR MaxUnidadesPorReceta = @aMax)
AND ISNULL(DiasVigenciaReceta, 30) = @aDias
AND ((NormaAplicable IS NULL AND @aNorma IS NULL) OR NormaAplicable COLLATE Latin1_General_BIN2 = @aNorma)
AND ((Descripcion IS NULL AND @aDesc IS NULL) OR Descripcion COLLATE Latin1_General_BIN2 = @aDesc);", c, tx) { CommandTimeout = 120 };
        ParamsClasificacionFila(cmd, "@a", antes);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    // Corrige la clasificación solo si sigue idéntica a la de fábrica y el tipo de la ley existe.
    private static void CorregirClasificacionDeFabrica(SqlConnection c, SqlTransaction tx,
        CatalogoRecetasLey.ClasificacionFila antes, CatalogoRecetasLey.ClasificacionFila ley)
    {
        // Besides the full factory-row match, two conditions guard the update. The law type @nTipo
        // must exist, so the new link is never NULL. The current link must be NULL or still point
        // to the factory type @aTipo, so a classification linked by hand to another type stays as
        // it is.
        using var cmd = new SqlCommand(@"
UPDATE dbo.ClasificacionControlados
   SET Nombre = @nNombre, Grupo = @nGrupo, RequiereTipoReceta = @nTipo, MaxUnidadesPorReceta = @nMax,
       DiasVigenciaReceta = @nDias, NormaAplicable = @nNorma, Descripcion = @nDesc,
       IdTipoRecetaRequerida = (SELECT IdTipo FROM dbo.TiposReceta WHERE Clave = @nTipo)
 WHERE Clave = @aClave
   AND EXISTS (SELECT 1 FROM dbo.TiposReceta WHERE Clave = @nTipo)
   AND (IdTipoRecetaRequerida IS NULL OR IdTipoRecetaRequerida = (SELECT IdTipo FROM dbo.TiposReceta WHERE Clave = @aTipo))
   AND 
    Nombre COLLATE Latin1_General_BIN2 = @aNombre
AND ((Grupo IS NULL AND @aGrupo IS NULL) OR Grupo COLLATE Latin1_General_BIN2 = @aGrupo)
AND ((RequiereTipoReceta IS NULL AND @aTipo IS NULL) OR RequiereTipoReceta COLLATE Latin1_General_BIN2 = @aTipo)
AND ((MaxUnidadesPorReceta IS NULL AND @aMax IS NULL) OR MaxUnidadesPorReceta = @aMax)
AND ISNULL(DiasVigenciaReceta, 30) = @aDias
AND ((NormaAplicable IS NULL AND @aNorma IS NULL) OR NormaAplicable COLLATE Latin1_General_BIN2 = @aNorma)
AND ((Descripcion IS NULL AND @aDesc IS NULL) OR Descripcion COLLATE Latin1_General_BIN2 = @aDesc);", c, tx) { CommandTimeout = 120 };
        ParamsClasificacionFila(cmd, "@a", antes);
        ParamsClasificacionFila(cmd, "@n", ley);
        cmd.ExecuteNonQuery();
    }

    // Migracion: v570 — 2ª pasada del catálogo de recetas. Primero tipos y luego clasificaciones, por la referencia por clave.
    internal static void V570_CatalogoRecetasSegundaCorreccion(SqlConnection c, SqlTransaction tx)
    {
        // Solo donde las dos tablas ya existen; sin ellas no hay nada que corregir.
        if (!TablaExisteMig(c, tx, "TiposReceta") || !TablaExisteMig(c, tx, "ClasificacionControlados"))
            return;
        // The second-pass pairs reuse the same guarded updates, so a row changes only where it
        // still equals that pass's factory values.
        foreach (var (antes, ley) in CatalogoRecetasLey.TiposACorregirSegundaPasada())
            CorregirTipoRecetaDeFabrica(c, tx, antes, ley);
        // Runs after the types so every law type it references can already be found by Clave.
        foreach (var (antes, ley) in CatalogoRecetasLey.ClasificacionesACorregirSegundaPasada())
            CorregirClasificacionDeFabrica(c, tx, antes, ley);
    }

    // Migracion: v571 — la exención de receta va al subgrupo 'Control sanitario' cuando no tiene ninguno.
    internal static void V571_ExencionRecetaASuCajon(SqlConnection c, SqlTransaction tx)
    {
        // Returns early when the menu table is absent.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // Both column tests come first, and the UPDATE runs through EXEC so the batch compiles
        // even without those columns. The item is found by its name or by any of three spellings
        // of its form. Only a NULL subgroup is replaced, so a subgroup already chosen is kept.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Control sanitario''
            WHERE modulo = N''Farmacia''
              AND subgrupo IS NULL
              AND (nombre_item = N''Exención de receta''
                   OR LTRIM(RTRIM(formulario_consulta)) IN (N''FrmExencionReceta'', N''Farmacia.FrmExencionReceta'',
                                                           N''IxriZo.Farmacia.FrmExencionReceta''))');");
    }

    // Migracion: v462 — menú 'Cortes en vivo' en Cajas, con su permiso y subgrupo.
    internal static void V462_MenuCortesEnVivo(SqlConnection c, SqlTransaction tx)
    {
        // The insert happens only when no Cajas row named 'Cortes en vivo' exists, so a rerun adds
        // nothing.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Cajas'
                     AND nombre_item = N'Cortes en vivo')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Cajas',N'Cortes en vivo',N'vw_cortes_en_vivo',
            N'CorteCaja',N'CONSULTA',1,2,15,N'FrmCortesEnVivo',NULL);");
        // The permission is filled only when it is missing or blank, keeping any value already set
        // on the row.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_CORTE_Z'
     WHERE modulo = N'Cajas' AND nombre_item = N'Cortes en vivo'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
        // The subgroup is likewise set only when it is NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Movimientos y cortes'
     WHERE modulo = N'Cajas' AND nombre_item = N'Cortes en vivo'
       AND subgrupo IS NULL;");
    }

    // Migracion: v498 — los roles con permisos de inventario reciben FUNC_INV_COSTOS.
    internal static void V498_CostosDeAlmacenPorPermiso(SqlConnection c, SqlTransaction tx)
    {
        // DISTINCT gives one new row per role even when it holds several of the listed inventory
        // permissions. NOT EXISTS skips roles that already have FUNC_INV_COSTOS, so reruns insert
        // nothing. E.g. a role with FUNC_INV_ENTRADA and FUNC_INV_KARDEX gets a single
        // FUNC_INV_COSTOS row.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
BEGIN
    INSERT INTO dbo.RolPermisos (IdRol, Permiso)
    SELECT DISTINCT rp.IdRol, N'FUNC_INV_COSTOS'
    FROM dbo.RolPermisos rp
    WHERE rp.Permiso IN (N'FUNC_INV_ENTRADA', N'FUNC_INV_SALIDA',
                         N'FUNC_INV_TRANSFERENCIA', N'FUNC_INV_AJUSTE',
                         N'FUNC_INV_CONTEO_FISICO', N'FUNC_INV_KARDEX')
      AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                      WHERE x.IdRol = rp.IdRol AND x.Permiso = N'FUNC_INV_COSTOS');
END");
    }

    // Migracion: v465 — la venta recuerda la forma de pago del crédito.
    internal static void V465_FormaDelCreditoEnLaVenta(SqlConnection c, SqlTransaction tx)
    {
        // Skips databases without Ventas; the column check below makes the ALTER run at most once.
        if (!TablaExisteMig(c, tx, "Ventas"))
            return;
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','IdFormaPagoCredito') IS NULL
    ALTER TABLE dbo.Ventas ADD IdFormaPagoCredito INT NULL;");
    }

    // Migracion: v470 — rellena la forma del crédito en ventas históricas sin ningún pago cobrado.
    internal static void V470_BackfillFormaDelCreditoHistorico(SqlConnection c, SqlTransaction tx)
    {
        // The backfill reads all three tables, so a missing one ends the migration without any
        // change.
        if (!TablaExisteMig(c, tx, "Ventas"))
            return;
        if (!TablaExisteMig(c, tx, "Pagos"))
            return;
        if (!TablaExisteMig(c, tx, "FormasPago"))
            return;
        // The UPDATE is dynamic so it compiles only after both Ventas columns are confirmed. A
        // NULL Tipo in Pagos counts as 'Pago'. E.g. a sale with IdFormaPago 3, Total 500 and only
        // rows of another Tipo gets IdFormaPagoCredito 3; a single 'Pago' row leaves it NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','IdFormaPagoCredito') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','IdFormaPago') IS NOT NULL
BEGIN
    EXEC sp_executesql N'
        UPDATE v
        SET    v.IdFormaPagoCredito = v.IdFormaPago
        FROM   dbo.Ventas v
        WHERE  v.IdFormaPagoCredito IS NULL
          AND  v.IdFormaPago IS NOT NULL
          AND  ISNULL(v.Total, 0) > 0
          -- La forma tiene que seguir existiendo: una borrada del catálogo dejaría el rubro
          -- apuntando a un nombre que nadie puede resolver, que es el rubro «SIN FORMA» otra vez.
          AND  EXISTS (SELECT 1 FROM dbo.FormasPago f WHERE f.IdFormaPago = v.IdFormaPago)
          -- LA FRONTERA: ni un solo renglón cobrado. Con uno que haya, la venta es MIXTA y el
          -- encabezado ya no dice con qué se fió, sino con qué se cobró la primera línea.
          AND  NOT EXISTS (SELECT 1 FROM dbo.Pagos p
                           WHERE p.IdVenta = v.IdVenta
                             AND ISNULL(p.Tipo, ''Pago'') = ''Pago'');';
END");
    }

    // Migracion: v664 — desglose del crédito de proveedor.
    internal static void V664_CreditoProveedorDesglose(SqlConnection c, SqlTransaction tx)
    {
        // The whole step is the SqlCreditoProveedorDesglose script, run as one batch in the
        // caller's transaction.
        Exec(c, tx, SqlCreditoProveedorDesglose);
    }

    // Migracion: v456 — permiso de venta a crédito sobre el límite, anclado al de precio bajo el mínimo.
    internal static void V456_PermisoCreditoSobreLimite(SqlConnection c, SqlTransaction tx)
    {
        SembrarPermisoAnclado(c, tx,
            "FUNC_VENTA_CREDITO_SOBRE_LIMITE",
            "FUNC_VENTA_PRECIO_BAJO_MINIMO",
            "Ventas");
    }

    // Migracion: v613 — módulo CRM: esquema, menú y permisos.
    internal static void V613_ModuloCrm(SqlConnection c, SqlTransaction tx)
    {
        // Schema batches run one by one in list order before the menu and permission-group steps,
        // all on the same connection and transaction.
        foreach (var sql in LotesV613Esquema)
            Exec(c, tx, sql);
        V613_MenuCrm(c, tx);
        V613_PermisoGrupo(c, tx);
    }
}

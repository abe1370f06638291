/*
 * Startup schema migrations for an accounting menu helper, a user view, quick order notes and
 * their scopes, ledger audit columns, local-time rewriting of SQL objects, economic-proposal seed
 * texts and the laundry claims module. Every method receives the same connection and transaction
 * and issues guarded statements, checking for the table, column, constraint, index or row before
 * acting, so a rerun changes nothing already in place. DDL that names columns which may not exist
 * yet goes through EXEC or sp_executesql, so the surrounding batch still compiles. V547 uses
 * dbo.fn_HoraLocal, which V544 creates, as a column default, so V544 must have run first.
 */
using Dapper;
using Microsoft.Data.SqlClient;
namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones SQL — se aplican al iniciar la app.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Adds one menu row under the Contabilidad module and then fills its permiso and subgrupo
    /// columns. The insert comes first so the two updates have a row to touch. Both updates change
    /// a value only while it is NULL or blank, so a permission or subgroup already set on that item
    /// is never overwritten.
    /// </summary>
    private static void SembrarMenuContable(SqlConnection c, SqlTransaction tx,
        string item, string formulario, string subgrupo, int orden, string permiso)
    {
        // Runs only when VistasPersonalizadas exists and no Contabilidad row has this nombre_item,
        // so a second call with the same item inserts nothing. The row gets module order 5, an
        // empty nombre_vista, no edit form, and CONSULTA as its query type.
        using (var ins = new SqlCommand(
            @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad' AND nombre_item = @item)
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Contabilidad',@item,N'',NULL,N'CONSULTA',1,5,@orden,@form,NULL);", c, tx))
        {
            // The item, order and form values travel as parameters, so quotes in them need no
            // escaping here.
            ins.Parameters.AddWithValue("@item", item);
            ins.Parameters.AddWithValue("@orden", orden);
            ins.Parameters.AddWithValue("@form", formulario);
            ins.ExecuteNonQuery();
        }
        // The item name is embedded as text rather than passed as a parameter in the two updates
        // below, so its single quotes are doubled once and the result is reused by both.
        string ei = item.Replace("'", "''");
        // The SQL text is written with every literal quote doubled, and the permission value is
        // doubled as well before it is spliced in.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso",
            $@"
UPDATE dbo.VistasPersonalizadas SET permiso = N''{permiso.Replace("'", "''")}''
 WHERE modulo = N''Contabilidad'' AND nombre_item = N''{ei}''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        // Same pattern as the permission update, for subgrupo, which is the only place the
        // subgrupo argument is used.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo",
            $@"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{subgrupo.Replace("'", "''")}''
 WHERE modulo = N''Contabilidad'' AND nombre_item = N''{ei}''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
    }

    // V490 — Vista pública de usuarios SIN PIN de mesero.
    // La vista dbo.vw_usuarios omite las columnas de la lista única
    // ColumnasCredenciales.
    // La lista de columnas se materializa desde sys.columns en tiempo de
    // ejecución, así que el DDL es inherentemente dinámico y va por EXEC().
    internal static void V490_VistaUsuariosSinPinMesero(SqlConnection c, SqlTransaction tx)
    {
        // The exclusion list is concatenated directly inside NOT IN (...), so it must already be
        // valid SQL list syntax.
        string excluir = IxriZo.Core.Seguridad.ColumnasCredenciales.ListaSql();
        // STRING_AGG with QUOTENAME builds a bracketed column list in column_id order. If every
        // column is excluded, @cols stays NULL and no view is created or altered. CREATE VIEW must
        // be the only statement in its batch, and the column list exists only at run time, so it
        // goes through EXEC. CREATE OR ALTER rebuilds the view on every run, so columns added to
        // Usuarios later are picked up automatically unless they are on the exclusion list.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
BEGIN
    DECLARE @cols NVARCHAR(MAX);
    SELECT @cols = STRING_AGG(QUOTENAME(name), ', ') WITHIN GROUP (ORDER BY column_id)
    FROM sys.columns
    WHERE object_id = OBJECT_ID('dbo.Usuarios')
      AND name NOT IN (" + excluir + @");
    IF @cols IS NOT NULL
        EXEC('CREATE OR ALTER VIEW dbo.vw_usuarios AS SELECT ' + @cols + ' FROM dbo.Usuarios');
END");
    }

    // ─────────────────────────────────────────────────────────────
    // V491 — Catálogo de observaciones rápidas.
    // Conjunto cerrado de opciones que el cajero agrega a la línea de la
    // comanda. UQ sobre Texto: el nombre es la identidad humana de la observación.
    // ─────────────────────────────────────────────────────────────
    internal static void V491_ObservacionesRapidas(SqlConnection c, SqlTransaction tx)
    {
        // The table is created only if it is missing. The seed below inserts its four rows only
        // while the table is completely empty. Rows deleted after that stay deleted unless every
        // row is removed. Orden values of 10 to 40 leave gaps between entries. The unique
        // constraint on Texto makes a duplicate text fail on insert.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ObservacionesRapidas', N'U') IS NULL
CREATE TABLE dbo.ObservacionesRapidas (
    IdObservacion INT IDENTITY(1,1) NOT NULL,
    Texto         NVARCHAR(80)      NOT NULL,
    Orden         INT               NOT NULL CONSTRAINT DF_ObservacionesRapidas_Orden  DEFAULT(0),
    Activo        BIT               NOT NULL CONSTRAINT DF_ObservacionesRapidas_Activo DEFAULT(1),
    CONSTRAINT PK_ObservacionesRapidas PRIMARY KEY (IdObservacion),
    CONSTRAINT UQ_ObservacionesRapidas_Texto UNIQUE (Texto)
);");

        // Siembra estándar de resto (idempotente: sólo si la tabla está vacía).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ObservacionesRapidas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ObservacionesRapidas)
    INSERT INTO dbo.ObservacionesRapidas (Texto, Orden) VALUES
        (N'Muy caliente', 10), (N'Tibio', 20), (N'Sin pimienta', 30), (N'Poca sal', 40);");
    }

    // ─────────────────────────────────────────────────────────────
    // V492 — Alcance del catálogo de observaciones rápidas.
    // Cada observación aplica donde se colgó (categoría, familia,
    // subfamilia o artículo) salvo las que llevan Excluir=1 (lista negra).
    // ─────────────────────────────────────────────────────────────
    internal static void V492_ObservacionesAlcance(SqlConnection c, SqlTransaction tx)
    {
        // IdReferencia has no foreign key because, depending on Ambito, it points at a category,
        // family, subfamily or article. The unique key allows the same observation to be attached
        // only once per (Ambito, IdReferencia) pair. Excluir=1 marks that pair as an exception
        // rather than a grant.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ObservacionesRapidasAlcance', N'U') IS NULL
CREATE TABLE dbo.ObservacionesRapidasAlcance (
    IdAlcance     INT IDENTITY(1,1) NOT NULL,
    IdObservacion INT               NOT NULL,
    -- 1=Categoria, 2=Familia, 3=Subfamilia, 4=Articulo (AmbitoObservacion del Core)
    Ambito        TINYINT           NOT NULL,
    IdReferencia  INT               NOT NULL,
    Excluir       BIT               NOT NULL CONSTRAINT DF_ObsRapAlcance_Excluir DEFAULT(0),
    CONSTRAINT PK_ObservacionesRapidasAlcance PRIMARY KEY (IdAlcance),
    CONSTRAINT UQ_ObsRapAlcance UNIQUE (IdObservacion, Ambito, IdReferencia),
    CONSTRAINT FK_ObsRapAlcance_Observacion
        FOREIGN KEY (IdObservacion) REFERENCES dbo.ObservacionesRapidas(IdObservacion)
);");
        // A separate index on IdObservacion, checked by name in sys.indexes, so repeated runs do
        // not try to create it twice.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ObservacionesRapidasAlcance', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ObsRapAlcance_Observacion'
                     AND object_id = OBJECT_ID('dbo.ObservacionesRapidasAlcance'))
    CREATE INDEX IX_ObsRapAlcance_Observacion ON dbo.ObservacionesRapidasAlcance(IdObservacion);");
    }

    // ─────────────────────────────────────────────────────────────
    // V493 — Observaciones obligatorias.
    // Bandera por alcance que obliga al cajero a elegir una
    // observación al agregar la línea a la comanda. Excluir=1 = salvedad.
    // ─────────────────────────────────────────────────────────────
    internal static void V493_ObservacionesObligatorias(SqlConnection c, SqlTransaction tx)
    {
        // The rule is keyed only by (Ambito, IdReferencia), with no link to a specific
        // observation, so each scope has at most one rule.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ObservacionesObligatorias', N'U') IS NULL
CREATE TABLE dbo.ObservacionesObligatorias (
    IdRegla      INT IDENTITY(1,1) NOT NULL,
    -- 1=Categoria, 2=Familia, 3=Subfamilia, 4=Articulo (AmbitoObservacion del Core)
    Ambito       TINYINT           NOT NULL,
    IdReferencia INT               NOT NULL,
    Excluir      BIT               NOT NULL CONSTRAINT DF_ObsObligatorias_Excluir DEFAULT(0),
    CONSTRAINT PK_ObservacionesObligatorias PRIMARY KEY (IdRegla),
    CONSTRAINT UQ_ObsObligatorias UNIQUE (Ambito, IdReferencia)
);");
    }

    // ─────────────────────────────────────────────────────────────
    // V496 — Identidad de operación en los libros de cuentas.
    // MovimientosClientes y MovimientosProveedores registraban el CUÁNDO
    // (Fecha) pero no el QUIÉN ni el DÓNDE.
    // Solo se AGREGA: no se hace backfill. Columnas anulables y objetos
    // guardados por existencia → idempotente.
    // FechaRegistro recibe un DEFAULT con constraint nombrada.
    // ─────────────────────────────────────────────────────────────
    internal static void V496_LibrosConIdentidadDeOperacion(SqlConnection c, SqlTransaction tx)
    {
        // Two tables times four columns gives up to eight ALTERs. Each is guarded by COL_LENGTH,
        // so a column that already exists is skipped. A missing table skips all of its steps.
        foreach (string tabla in new[] { "MovimientosClientes", "MovimientosProveedores" })
        {
            // All four columns are nullable and added without WITH VALUES, so existing ledger rows
            // keep NULL in each of them.
            foreach (var (col, tipo) in new[] { ("IdUsuario", "INT NULL"),
                                                ("IdCaja", "INT NULL"),
                                                ("IdTienda", "INT NULL"),
                                                ("FechaRegistro", "DATETIME2(3) NULL") })
            {
                // The table and column names are concatenated into the text. For
                // MovimientosClientes and IdCaja, the result is ALTER TABLE
                // dbo.MovimientosClientes ADD IdCaja INT NULL.
                Exec(c, tx,
                    "IF OBJECT_ID(N'dbo." + tabla + @"', N'U') IS NOT NULL
                        AND COL_LENGTH(N'dbo." + tabla + @"', N'" + col + @"') IS NULL
                        ALTER TABLE dbo." + tabla + " ADD " + col + " " + tipo + ";");
            }
            // The constraint name is built from the table name, giving for example
            // DF_MovimientosProveedores_FechaRegistro. A default constraint fills only rows
            // inserted afterward, so older rows keep NULL.
            Exec(c, tx,
                "IF OBJECT_ID(N'dbo." + tabla + @"', N'U') IS NOT NULL
                    AND COL_LENGTH(N'dbo." + tabla + @"', N'FechaRegistro') IS NOT NULL
                    AND NOT EXISTS (SELECT 1 FROM sys.default_constraints
                                    WHERE parent_object_id = OBJECT_ID(N'dbo." + tabla + @"')
                                      AND name = N'DF_" + tabla + @"_FechaRegistro')
                    ALTER TABLE dbo." + tabla + @"
                        ADD CONSTRAINT DF_" + tabla + @"_FechaRegistro DEFAULT (SYSUTCDATETIME()) FOR FechaRegistro;");
        }

        // Índices por usuario+fecha del libro.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.MovimientosClientes', N'IdUsuario') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MovClientes_Usuario_Fecha'
                     AND object_id = OBJECT_ID(N'dbo.MovimientosClientes'))
    EXEC('CREATE INDEX IX_MovClientes_Usuario_Fecha
              ON dbo.MovimientosClientes (IdUsuario, Fecha) INCLUDE (IdCliente, Monto)');");
        // Requires the IdUsuario column added above. The CREATE INDEX goes through EXEC so the
        // batch compiles even on a database where that column is still missing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.MovimientosProveedores', N'IdUsuario') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MovProveedores_Usuario_Fecha'
                     AND object_id = OBJECT_ID(N'dbo.MovimientosProveedores'))
    EXEC('CREATE INDEX IX_MovProveedores_Usuario_Fecha
              ON dbo.MovimientosProveedores (IdUsuario, Fecha) INCLUDE (IdProveedor, Monto)');");
    }

    // V544 — Hora local en los objetos SQL. Vistas, SP, funciones y triggers que llaman
    // a GETDATE() se recompilan con GETDATE() → dbo.fn_HoraLocal().
    // El CREATE va por EXEC para no escribir GETDATE() literal dentro del propio SP de
    // migración.
    // fn_HoraLocal() no puede contenerse a sí misma, así que se excluye.
    public static void V544_HoraLocalEnObjetosSql(SqlConnection c, SqlTransaction tx)
    {
        // Creates fn_HoraLocal only if it is missing, returning GETDATE() shifted by zero minutes,
        // and never overwrites an existing version. The cursor pass then finds each CREATE that is
        // followed by whitespace, an optional OR ALTER, and the object's keyword. For example, in
        // "CREATE   PROCEDURE dbo.x", the match runs from CREATE up to P, and STUFF turns it into
        // "CREATE OR ALTER PROCEDURE". A CREATE inside a comment, or one glued to other text,
        // fails the keyword check, and the search resumes six characters later. Rewritten objects
        // no longer contain GETDATE(), so later runs skip them. An object that fails to rebuild
        // keeps its old definition.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
    EXEC('CREATE FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, 0, GETDATE()) END');");

        // La definición original se lee de sys.sql_modules, su CREATE se vuelve
        // CREATE OR ALTER, la llamada a GETDATE() se vuelve dbo.fn_HoraLocal() y se
        // reconstruye con sp_executesql.
        Exec(c, tx, @"
SET NOCOUNT ON;
DECLARE @tipo CHAR(2), @nombre NVARCHAR(400), @def NVARCHAR(MAX), @kw NVARCHAR(10),
        @pos INT, @p2 INT, @desde INT, @ok BIT;
DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
    SELECT o.type, QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(o.name), m.definition
    FROM sys.sql_modules m
    JOIN sys.objects o ON o.object_id = m.object_id
    WHERE o.is_ms_shipped = 0
      AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
      AND o.name <> N'fn_HoraLocal'
      AND m.definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%';
OPEN cur;
FETCH NEXT FROM cur INTO @tipo, @nombre, @def;
WHILE @@FETCH_STATUS = 0
BEGIN
    BEGIN TRY
        -- La palabra clave del objeto, para volver su CREATE un CREATE OR ALTER (PROC cubre PROCEDURE).
        SET @kw = CASE @tipo WHEN 'V' THEN N'VIEW' WHEN 'P' THEN N'PROC' WHEN 'TR' THEN N'TRIGGER' ELSE N'FUNCTION' END;
        SET @ok = 0; SET @desde = 1;
        WHILE @ok = 0
        BEGIN
            SET @pos = CHARINDEX(N'CREATE', @def COLLATE Latin1_General_CI_AS, @desde);
            IF @pos = 0 BREAK;
            SET @p2 = @pos + 6;
            WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                SET @p2 = @p2 + 1;
            IF @p2 > @pos + 6 AND UPPER(SUBSTRING(@def, @p2, 2)) = N'OR'
               AND SUBSTRING(@def, @p2 + 2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
            BEGIN
                SET @p2 = @p2 + 2;
                WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                    SET @p2 = @p2 + 1;
                IF UPPER(SUBSTRING(@def, @p2, 5)) = N'ALTER'
                   AND SUBSTRING(@def, @p2 + 5, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                BEGIN
                    SET @p2 = @p2 + 5;
                    WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                        SET @p2 = @p2 + 1;
                END
            END
            IF @p2 > @pos + 6 AND UPPER(SUBSTRING(@def, @p2, LEN(@kw))) = @kw SET @ok = 1;
            ELSE SET @desde = @pos + 6;
        END
        IF @ok = 1
        BEGIN
            SET @def = STUFF(@def, @pos, @p2 - @pos, N'CREATE OR ALTER ');
            SET @def = REPLACE(@def COLLATE Latin1_General_CI_AS, N'GETDATE()', N'dbo.fn_HoraLocal()');
            EXEC sp_executesql @def;
        END
    END TRY
    BEGIN CATCH
        -- Se omite sin frenar el resto: el siguiente arranque lo vuelve a intentar.
    END CATCH;
    FETCH NEXT FROM cur INTO @tipo, @nombre, @def;
END
CLOSE cur; DEALLOCATE cur;");
    }

    // V545 — Semilla de los bloques estándar de la Propuesta Económica.
    // INSERT ... WHERE NOT EXISTS en vez de INSERT OR IGNORE: SQL Server no tiene esa sintaxis.
    // Solo siembra lo que falta; nunca borra ni reemplaza nada.
    public static void V545_SembrarTextosPropuestaEconomica(SqlConnection c, SqlTransaction tx)
    {
        // Walks every proposal block and inserts its factory text under its key. A key that
        // already exists in ConfiguracionSistema is left alone, so text that has been edited
        // survives reruns.
        foreach (IxriZo.Core.Impresion.BloquePropuesta b in IxriZo.Core.Impresion.PropuestaEconomica.Bloques)
        {
            // The factory text is read once here and reused both for the empty check and as the
            // inserted value.
            string valor = IxriZo.Core.Impresion.PropuestaEconomica.DeFabrica(b);
            // Blocks whose factory text is empty are skipped, so no row is inserted for them.
            if (valor.Length == 0)
            {
                continue;
            }
            // Nothing happens when ConfiguracionSistema is absent. Key and value go in as
            // parameters.
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @k)
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@k, @v);", c, tx))
            {
                cmd.Parameters.AddWithValue("@k", IxriZo.Core.Impresion.PropuestaEconomica.ClaveDe(b));
                cmd.Parameters.AddWithValue("@v", valor);
                cmd.ExecuteNonQuery();
            }
        }
    }

    // V546 — Acuse de aviso para la ropa sin recoger.
    // Cuenta de avisos y fecha del último en la orden, más el menú de consulta.
    internal static void V546_LavanderiaAcuseDeAviso(SqlConnection c, SqlTransaction tx)
    {
        // Both notice columns are added only if LavOrdenes exists. The menu steps below run either
        // way.
        if (TablaExisteMig(c, tx, "LavOrdenes"))
        {
            // Because the column is NOT NULL with a default, existing orders start with 0 notices
            // sent.
            Exec(c, tx, @"
IF COL_LENGTH(N'dbo.LavOrdenes', N'AvisosEnviados') IS NULL
    ALTER TABLE dbo.LavOrdenes
        ADD AvisosEnviados INT NOT NULL CONSTRAINT DF_LavOrd_Avisos DEFAULT(0);");
            // Nullable, so orders that have never received a notice show no date.
            Exec(c, tx, @"
IF COL_LENGTH(N'dbo.LavOrdenes', N'FechaUltimoAviso') IS NULL
    ALTER TABLE dbo.LavOrdenes ADD FechaUltimoAviso DATETIME NULL;");
        }
        // Without the menu table, there is nothing left to do.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }
        // Existence is checked by nombre_vista rather than by item name. The row goes under module
        // order 60 at item position 37, as a read-only CONSULTA entry with an empty edit form.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'LavRopaSinRecoger')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
         orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES (N'Lavandería', N'Ropa sin recoger', N'LavRopaSinRecoger', N'LavOrdenes',
            N'CONSULTA', 1, 60, 37, N'FrmRopaSinRecogerLavanderia', N'');");
        // Assigns FUNC_LAV_ENTREGA only where permiso is NULL or empty, so a permission chosen
        // later is kept.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_ENTREGA'
     WHERE nombre_vista = N'LavRopaSinRecoger' AND ISNULL(permiso, N'') = N'';");
    }

    // V547 — Reclamos y tipificación de defectos.
    //   LavOrdenDefectos  Los defectos elegidos por orden; N filas porque una prenda puede
    //                     fallar por más de un defecto.
    //   LavTiposReclamo   Catálogo de tipos de reclamo, sembrado si está vacío.
    //   LavReclamos       El reclamo con su resolución, el monto autorizado y el asiento de dinero.
    // Identidad = RowGuid + UX_*_RowGuid. PK = IDENTITY(1,1).
    internal static void V547_LavanderiaReclamos(SqlConnection c, SqlTransaction tx)
    {
        // Without LavOrdenes, none of the claim tables, indexes, seeds or menu rows are created.
        if (!TablaExisteMig(c, tx, "LavOrdenes"))
        {
            return;
        }
        // One row per defect per order. IdTipoPrenda is nullable, so a defect does not have to
        // name a garment type.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDefectos', N'U') IS NULL
CREATE TABLE dbo.LavOrdenDefectos (
    IdOrdenDefecto INT IDENTITY(1,1) NOT NULL,
    IdOrden        INT               NOT NULL,
    IdTipoPrenda   INT               NULL,
    IdDefecto      INT               NOT NULL,
    Nota           NVARCHAR(200)     NULL,
    Activo         BIT               NOT NULL CONSTRAINT DF_LavOrdDef_Activo DEFAULT(1),
    RowGuid        UNIQUEIDENTIFIER  NULL CONSTRAINT DF_LavOrdDef_RowGuid DEFAULT NEWID(),
    CONSTRAINT PK_LavOrdenDefectos PRIMARY KEY (IdOrdenDefecto)
);");
        // Foreign keys are found by name in sys.foreign_keys, so an existing constraint with a
        // different name would not prevent this one from being added.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDefectos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavOrdDefecto_Orden')
    ALTER TABLE dbo.LavOrdenDefectos
        ADD CONSTRAINT FK_LavOrdDefecto_Orden FOREIGN KEY (IdOrden)
            REFERENCES dbo.LavOrdenes(IdOrden);");
        // A filtered index that covers only rows with Activo = 1, which are the active defects.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavOrdenDefectos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavOrdDefectos_Orden' AND object_id = OBJECT_ID('dbo.LavOrdenDefectos'))
    CREATE INDEX IX_LavOrdDefectos_Orden ON dbo.LavOrdenDefectos(IdOrden) WHERE Activo = 1;");
        // RequiereAutorizacion flags the claim types that need approval.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavTiposReclamo', N'U') IS NULL
CREATE TABLE dbo.LavTiposReclamo (
    IdTipoReclamo       INT IDENTITY(1,1) NOT NULL,
    Nombre              NVARCHAR(80)      NOT NULL,
    RequiereAutorizacion BIT              NOT NULL CONSTRAINT DF_LavTipRec_Aut DEFAULT(0),
    Orden               INT               NOT NULL CONSTRAINT DF_LavTipRec_Ord DEFAULT(0),
    Activo              BIT               NOT NULL CONSTRAINT DF_LavTipRec_Act DEFAULT(1),
    RowGuid             UNIQUEIDENTIFIER  NULL CONSTRAINT DF_LavTipRec_RowGuid DEFAULT NEWID(),
    CONSTRAINT PK_LavTiposReclamo PRIMARY KEY (IdTipoReclamo)
);");
        // Seeds nine types only while the table is empty. Five of them require authorization:
        // damaged, lost, missing piece, shrunk or deformed, and faded. The other four do not.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavTiposReclamo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.LavTiposReclamo)
INSERT INTO dbo.LavTiposReclamo (Nombre, RequiereAutorizacion, Orden) VALUES
    (N'Prenda manchada',            0,  10),
    (N'Prenda dañada o rota',       1,  20),
    (N'Prenda extraviada',          1,  30),
    (N'Falta una pieza',            1,  40),
    (N'Encogió o se deformó',       1,  50),
    (N'Destiñó',                    1,  60),
    (N'Mal lavado o mal planchado', 0,  70),
    (N'Entrega fuera de tiempo',    0,  80),
    (N'Prenda equivocada',          0,  90);");
        // The Fecha default calls dbo.fn_HoraLocal, so this CREATE TABLE fails if that function is
        // absent.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavReclamos', N'U') IS NULL
CREATE TABLE dbo.LavReclamos (
    IdReclamo         INT IDENTITY(1,1) NOT NULL,
    Folio             NVARCHAR(30)      NOT NULL CONSTRAINT DF_LavRec_Folio  DEFAULT(N''),
    IdOrden           INT               NOT NULL,
    IdTipoReclamo     INT               NULL,
    Fecha             DATETIME          NOT NULL CONSTRAINT DF_LavRec_Fecha  DEFAULT(dbo.fn_HoraLocal()),
    Descripcion       NVARCHAR(500)     NOT NULL CONSTRAINT DF_LavRec_Desc   DEFAULT(N''),
    -- Lo que el cliente dice que vale la prenda. Es SU dicho y por eso se guarda aparte de lo que
    -- el negocio acabe autorizando: sin los dos números no se puede explicar una negociación.
    ValorReclamado    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavRec_ValRec  DEFAULT(0),
    Resolucion        TINYINT           NOT NULL CONSTRAINT DF_LavRec_Resol   DEFAULT(0),
    MontoAutorizado   DECIMAL(18,2)     NOT NULL CONSTRAINT DF_LavRec_Monto   DEFAULT(0),
    FechaResolucion   DATETIME          NULL,
    NotaResolucion    NVARCHAR(500)     NULL,
    -- El asiento de dinero, si lo hubo. La indemnización se registra como GASTO (categoría
    -- 'Reclamos e indemnizaciones'), que es lo que la hace RESTAR en el reporte de utilidad; un
    -- retiro de caja suelto cuadraría el corte y dejaría la utilidad inflada para siempre.
    IdGasto           INT               NULL,
    IdMovimientoCaja  INT               NULL,
    IdUsuarioLevanta  INT               NULL,
    IdUsuarioResuelve INT               NULL,
    IdUsuarioAutoriza INT               NULL,
    IdTienda          INT               NULL,
    IdCaja            INT               NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_LavRec_Activo  DEFAULT(1),
    FechaCancelacion  DATETIME          NULL,
    MotivoCancelacion NVARCHAR(200)     NULL,
    RowGuid           UNIQUEIDENTIFIER  NULL CONSTRAINT DF_LavRec_RowGuid DEFAULT NEWID(),
    CONSTRAINT PK_LavReclamos PRIMARY KEY (IdReclamo)
);");
        // Links each claim to its order. The link is added only when both tables exist and the
        // named constraint is missing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavReclamos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_LavReclamo_Orden')
    ALTER TABLE dbo.LavReclamos
        ADD CONSTRAINT FK_LavReclamo_Orden FOREIGN KEY (IdOrden)
            REFERENCES dbo.LavOrdenes(IdOrden);");
        // Active claims by order.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavReclamos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavReclamos_Orden' AND object_id = OBJECT_ID('dbo.LavReclamos'))
    CREATE INDEX IX_LavReclamos_Orden ON dbo.LavReclamos(IdOrden) WHERE Activo = 1;");
        // Active claims by resolution state and date, suited to listing claims that are still
        // pending.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LavReclamos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_LavReclamos_Pendientes' AND object_id = OBJECT_ID('dbo.LavReclamos'))
    CREATE INDEX IX_LavReclamos_Pendientes ON dbo.LavReclamos(Resolucion, Fecha) WHERE Activo = 1;");

        // Adds one unique index per table, for example UX_LavReclamos_RowGuid.
        foreach (string tabla in new[] { "LavOrdenDefectos", "LavTiposReclamo", "LavReclamos" })
        {
            // RowGuid is nullable, and the filter WHERE RowGuid IS NOT NULL lets any number of
            // NULL rows coexist while non-NULL guids stay unique.
            Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.{tabla}', N'RowGuid') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_{tabla}_RowGuid' AND object_id = OBJECT_ID('dbo.{tabla}'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_{tabla}_RowGuid
        ON dbo.{tabla}(RowGuid) WHERE RowGuid IS NOT NULL;");
        }

        // Categoría de gasto para las indemnizaciones, salvo que ya exista por clave de sistema.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.CategoriasGastos WHERE Nombre = N'Reclamos e indemnizaciones')
BEGIN
    DECLARE @conClave BIT = 0;
    IF COL_LENGTH('dbo.CategoriasGastos', 'ClaveSistema') IS NOT NULL
        EXEC sp_executesql N'SELECT @x = CASE WHEN EXISTS (SELECT 1 FROM dbo.CategoriasGastos
                                                            WHERE ClaveSistema = N''LAV_INDEMNIZACION'') THEN 1 ELSE 0 END',
                           N'@x BIT OUTPUT', @x = @conClave OUTPUT;
    IF @conClave = 0
        INSERT INTO dbo.CategoriasGastos (Nombre, EsFijo, AfectaUtilidad, Orden, Activo)
        VALUES (N'Reclamos e indemnizaciones', 0, 1, 130, 1);
END");

        // The menu rows below need VistasPersonalizadas. All the tables above are already in place
        // by this point.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }
        // Claims appear as an EDICION entry at item position 25. The same form serves both viewing
        // and editing.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'LavReclamos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo,
         orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES (N'Lavandería', N'Reclamos', N'LavReclamos', N'LavReclamos',
            N'EDICION', 1, 60, 25, N'FrmReclamosLavanderia', N'FrmReclamosLavanderia');");
        // Fills permiso only if it is blank, as in V546.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_LAV_ENTREGA'
     WHERE nombre_vista = N'LavReclamos' AND ISNULL(permiso, N'') = N'';");
    }

    // V548 — Origen de lavandería en las ventas: las ventas ligadas a una orden y sin
    // documento de origen apuntan a esa orden.
    internal static void V548_LavanderiaOrigenEnVentas(SqlConnection c, SqlTransaction tx)
    {
        // Both tables are required for the join below.
        if (!TablaExisteMig(c, tx, "LavOrdenes") || !TablaExisteMig(c, tx, "Ventas"))
        {
            return;
        }
        // Points a sale at its laundry order when the order's IdVenta matches the sale and the
        // sale has no origin yet. Sales that already have a DocumentoOrigenId or a non-blank
        // TipoDocumentoOrigen are left alone, so a rerun updates only rows that still lack an
        // origin. The UPDATE goes through sp_executesql so the batch compiles when those columns
        // are missing.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','DocumentoOrigenId') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','TipoDocumentoOrigen') IS NOT NULL
EXEC sp_executesql N'
UPDATE v
   SET v.DocumentoOrigenId   = lo.IdOrden,
       v.TipoDocumentoOrigen = N''LAVANDERIA''
  FROM dbo.Ventas v
  INNER JOIN dbo.LavOrdenes lo ON lo.IdVenta = v.IdVenta
 WHERE v.DocumentoOrigenId IS NULL
   AND ISNULL(v.TipoDocumentoOrigen, N'''') = N'''';';");
    }
}

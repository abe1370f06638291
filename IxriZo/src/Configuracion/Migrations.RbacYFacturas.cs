/*
 * Applies schema migrations to SQL Server, with every helper and step sharing one connection and
 * transaction. The sentinel helpers read, upsert, insert-once or delete keys in
 * dbo.ConfiguracionSistema. The writers create that table first, while the readers return false or
 * do nothing when it is missing. V311_Preservar builds the session temp table #Arq, which maps
 * roles to archetypes, and then grants archetype permissions from it. V311_BackfillRolMinimo reads
 * #Arq, so it has to run after Preservar on the same connection. Steps V312 to V320 add invoice,
 * image, article, family, offer, tax and sync schema, guarding most statements with OBJECT_ID,
 * COL_LENGTH or sys.indexes checks so that a rerun adds nothing twice.
 */
using System;
using IxriZo.Helpers;
using IxriZo.Security;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        #region RBAC v3.11/v3.29 — helpers de migración

        // Indica si la clave ya quedó anotada en dbo.ConfiguracionSistema (falso si la tabla no existe).
        private static bool CentinelaEscrito(SqlConnection c, SqlTransaction? tx, string clave)
        {
			// The OBJECT_ID branch makes the query return 0 instead of failing when the table does
			// not exist yet. The transaction may be null, so this check also works outside a
			// migration transaction.
			using (var ky = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NULL
    SELECT 0;
ELSE
    SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema
                              WHERE Clave = @k)
                THEN 1 ELSE 0 END;", c, tx))
			{
				ky.Parameters.AddWithValue("@k", clave);
				// The query always yields 0 or 1, and a null scalar is coalesced to 0, so only an
				// existing key gives true.
				return Convert.ToInt32(ky.ExecuteScalar() ?? 0) == 1;
			}
        }

        /// <summary>
        /// La tabla existe en la base de la transacción y tiene al menos una fila.
        /// </summary>
        private static bool HayFilas(SqlConnection c, SqlTransaction tx, string tabla)
        {
            // A SELECT against a missing table fails at compile time, so existence is checked
            // first and a missing table counts as having no rows.
            if (!TablaExisteMig(c, tx, tabla)) return false;
			// Closing brackets in the name are doubled, so a name like a]b becomes [a]]b], which
			// keeps it a single quoted identifier under dbo.
			using (var cmd = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.[" + tabla?.Replace("]", "]]") + "]) THEN 1 ELSE 0 END", c, tx))
				return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // Anota la migración v3.11 como DIFERIDA en ConfiguracionSistema, con el motivo y la hora.
        // La clave es RBAC_V311_DIFERIDA.
        private static void V311_AnotarDiferida(SqlConnection c, SqlTransaction tx, string motivo)
        {
            // The table is created first because the upsert below needs it. On a database that has
            // never stored configuration, the upsert would otherwise fail.
            V311_AsegurarConfiguracionSistema(c, tx);
            AppLogger.Warn($"[V311] RBAC estricto DIFERIDO: {motivo}. Se completará al terminar la semilla o en el próximo arranque.");
            // This is an upsert, so repeated deferrals overwrite the earlier reason instead of
            // adding rows. The value is the reason followed by an ISO 8601 timestamp (style 126),
            // and the whole string is held in an NVARCHAR(400) variable, so text beyond 400
            // characters is cut.
            using (var x = new SqlCommand(@"
DECLARE @v NVARCHAR(400) = @m + N' (' + CONVERT(NVARCHAR(30), SYSDATETIME(), 126) + N')';
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @k)
    UPDATE dbo.ConfiguracionSistema SET Valor = @v WHERE Clave = @k;
ELSE
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@k, @v);", c, tx))
            {
                // The key comes from ClaveCentinelaDiferida, so every deferral writes to the same
                // row.
                x.Parameters.AddWithValue("@k", ClaveCentinelaDiferida);
                x.Parameters.AddWithValue("@m", motivo);
                x.ExecuteNonQuery();
            }
        }

        // Borra una clave de ConfiguracionSistema si existe (ej: limpiar el centinela DIFERIDA cuando la
        // migración v3.11 ya se completó).
        private static void V311_BorrarClaveConfig(SqlConnection c, SqlTransaction tx, string clave)
        {
            // With no table there is nothing to delete, and returning early avoids a compile error
            // on the DELETE. Deleting an absent key affects zero rows and is harmless.
            if (!TablaExisteMig(c, tx, "ConfiguracionSistema")) return;
			using (var d = new SqlCommand("DELETE FROM dbo.ConfiguracionSistema WHERE Clave = @k", c, tx))
			{
				d.Parameters.AddWithValue("@k", clave);
				d.ExecuteNonQuery();
			}
        }

        /// <summary>
        /// Idempotent: the CREATE runs only when the table is missing. Clave is the primary key, so
        /// each key can appear in at most one row, which the upserts and insert-once writers depend
        /// on.
        /// </summary>
        private static void V311_AsegurarConfiguracionSistema(SqlConnection c, SqlTransaction tx)
        {
			// CREATE IF NOT EXISTS en texto plano, sin procedimiento dinámico.
			Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NULL
    CREATE TABLE dbo.ConfiguracionSistema (
        Clave NVARCHAR(150) NOT NULL PRIMARY KEY,
        Valor NVARCHAR(MAX) NULL
    );");
        }

        /// <summary>
        /// Writes a done-marker holding the current ISO timestamp, and CentinelaEscrito can later
        /// test for it.
        /// </summary>
        private static void V311_MarcarCentinela(SqlConnection c, SqlTransaction tx, string clave)
        {
            V311_AsegurarConfiguracionSistema(c, tx);
            // The insert happens only if the key is absent, so the first completion time is kept
            // on reruns. This differs from V311_AnotarDiferida, which overwrites its value.
            using (var fix = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @k)
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
    VALUES (@k, CONVERT(NVARCHAR(30), SYSDATETIME(), 126));", c, tx))
			{
				fix.Parameters.AddWithValue("@k", clave);
				fix.ExecuteNonQuery();
			}
        }

        // Los usuarios activos sin ningún rol reciben el rol mínimo: el de arquetipo CAJERO y, si no hay,
        // el de VENDEDOR (primero los no inferidos). Usa la temporal #Arq de V311_Preservar.
        private static void V311_BackfillRolMinimo(SqlConnection c, SqlTransaction tx)
        {
            // The minimum role is the CAJERO archetype, with Inferido 0 before 1 and then the
            // lowest IdRol. VENDEDOR is the fallback, and if neither exists no rows are inserted.
            // For example, rows (7, CAJERO, 1) and (3, CAJERO, 0) pick 3. A NULL Activo counts as
            // active. Users holding any role at all are skipped, so rerunning inserts nothing new.
            Exec(c, tx, $@"
DECLARE @rMin INT = (SELECT TOP 1 a.IdRol FROM #Arq a
                     WHERE a.Arquetipo = N'{LitSql("CAJERO")}'
                     ORDER BY a.Inferido, a.IdRol);

IF @rMin IS NULL
    SET @rMin = (SELECT TOP 1 a.IdRol FROM #Arq a
                 WHERE a.Arquetipo = N'{LitSql("VENDEDOR")}'
                 ORDER BY a.Inferido, a.IdRol);

IF @rMin IS NOT NULL
    INSERT INTO dbo.UsuariosRoles (IdUsuario, IdRol)
    SELECT u.IdUsuario, @rMin
    FROM dbo.Usuarios u
    WHERE ISNULL(u.Activo, 1) = 1
      AND NOT EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur WHERE ur.IdUsuario = u.IdUsuario);");
        }

        // Preserva los permisos de los roles existentes: a cada rol se le asigna un arquetipo (por su clave,
        // o inferido por el nombre) y se le conceden los permisos de ese arquetipo que aún no tenga.
        private static void V311_Preservar(SqlConnection c, SqlTransaction tx)
        {
            // The SQL produced by PermisosSeeder.SqlConcederGruposVista runs before #Arq is built.
            Exec(c, tx, PermisosSeeder.SqlConcederGruposVista());

            // Temp tables live for the whole session across batches. Dropping a leftover #Arq lets
            // the CREATE below succeed when this step runs twice on the same connection.
            Exec(c, tx, "IF OBJECT_ID('tempdb..#Arq') IS NOT NULL DROP TABLE #Arq;");

            // The first insert takes the trimmed Clave and falls back to the uppercased trimmed
            // Nombre when Clave is null or blank. For example, Clave NULL with Nombre ' cajero '
            // yields 'CAJERO'. Only keys in V311_ListaClavesDirectas are kept, with Inferido 0.
            // The second insert takes every role still unmapped, gives it the archetype from
            // V311_CaseInferenciaPorNombre, and marks it Inferido 1. The IdRol primary key keeps
            // one archetype per role.
            Exec(c, tx, @"
-- COLLATE DATABASE_DEFAULT: una columna de #temp SIN collation explícita hereda la de TEMPDB (=la del
-- SERVIDOR), no la de la base. En una BD migrada de Azure SQL a on-prem la base conserva su collation
-- de origen y tempdb usa la del servidor, así que el JOIN de C.3 (p.Arquetipo = a.Arquetipo, contra un
-- VALUES con la collation de la BASE) reventaba con Cannot resolve the collation conflict... y tumbaba
-- la migración entera. Con DATABASE_DEFAULT la temporal adopta la collation de LA BASE.
CREATE TABLE #Arq (IdRol INT PRIMARY KEY, Arquetipo NVARCHAR(20) COLLATE DATABASE_DEFAULT NOT NULL, Inferido BIT NOT NULL);

-- Roles semilla: emparejados por la CLAVE estable con respaldo en el nombre (la misma expresión
-- que usa la carga de roles en sesión). Nunca por Nombre a secas: el cliente pudo renombrarlos.
INSERT INTO #Arq (IdRol, Arquetipo, Inferido)
SELECT r.IdRol, k.Clave, 0
FROM dbo.Roles r
CROSS APPLY (SELECT ISNULL(NULLIF(LTRIM(RTRIM(r.Clave)), N''),
                          UPPER(LTRIM(RTRIM(r.Nombre)))) AS Clave) k
WHERE k.Clave IN (" + V311_ListaClavesDirectas() + @");

-- Roles PERSONALIZADOS del cliente: hoy no tienen permisos propios y funcionan solo por el bypass;
-- al quitarlo quedarían en cero y sus usuarios no podrían ni abrir el POS. Se les deduce un
-- arquetipo por el nombre. ES UNA HEURÍSTICA, NO UNA VERDAD: quedan marcados como inferidos y la
-- pantalla de permisos los reporta al administrador para que los revise.
-- La intercalación CI_AI hace la comparación ciega a mayúsculas y acentos, igual que
-- RbacPreservacionCatalogo.Normalizar (que quita los diacríticos antes de comparar).
INSERT INTO #Arq (IdRol, Arquetipo, Inferido)
SELECT r.IdRol, " + V311_CaseInferenciaPorNombre("r.n") + @", 1
FROM (SELECT IdRol,
             UPPER(LTRIM(RTRIM(Nombre))) COLLATE Latin1_General_CI_AI AS n
      FROM dbo.Roles) r
WHERE NOT EXISTS (SELECT 1 FROM #Arq a WHERE a.IdRol = r.IdRol);");

            // Concesiones por arquetipo. A los roles inferidos no se les conceden los permisos que solo
            // corresponden a roles semilla.
            string soloDirecto = V311_ListaPermisosSoloDirecto();
            // An empty or whitespace list adds no clause. Otherwise it appends AND NOT (a.Inferido
            // = 1 AND p.Permiso IN (list)), so inferred roles never receive those permissions
            // while seed roles still do.
            string filtroInferidos = string.IsNullOrWhiteSpace(soloDirecto) ? string.Empty : "\n  AND NOT (a.Inferido = 1 AND p.Permiso IN (" + soloDirecto + "))";
            // Each archetype row is joined to its permission pairs. A permission is granted only
            // if it exists in dbo.FuncionesPermiso and the role does not already hold it, with
            // case ignored through UPPER on both sides. Rerunning therefore inserts nothing
            // already present, and unknown permission keys are skipped.
            Exec(c, tx, @"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT a.IdRol, p.Permiso
FROM #Arq a
INNER JOIN (VALUES
" + V311_ValuesConcesiones() + @"
) p(Arquetipo, Permiso) ON p.Arquetipo = a.Arquetipo
WHERE EXISTS (SELECT 1 FROM dbo.FuncionesPermiso f WHERE f.Clave = p.Permiso)
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos rp
                  WHERE rp.IdRol = a.IdRol AND UPPER(rp.Permiso) = UPPER(p.Permiso))" + filtroInferidos + ";");

            // Deja anotada la lista de roles inferidos para que la pantalla de permisos la reporte.
            if (TablaExisteMig(c, tx, "ConfiguracionSistema"))
            {
                // FOR XML PATH concatenates ', Nombre' for each inferred role, and TYPE with
                // .value returns it as plain text, so characters such as & are not entity-encoded.
                // STUFF then removes the leading two characters, turning ', Caja, Bodega' into
                // 'Caja, Bodega'. The list is upserted under RBAC_ROLES_INFERIDOS, and nothing is
                // written when no role was inferred.
                Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM #Arq WHERE Inferido = 1)
BEGIN
    DECLARE @lista NVARCHAR(MAX) =
        ISNULL(STUFF((SELECT N', ' + r.Nombre
                      FROM #Arq a
                      INNER JOIN dbo.Roles r ON r.IdRol = a.IdRol
                      WHERE a.Inferido = 1
                      FOR XML PATH(N''), TYPE).value(N'.', N'NVARCHAR(MAX)'), 1, 2, N''), N'');

    IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = N'RBAC_ROLES_INFERIDOS')
        UPDATE dbo.ConfiguracionSistema SET Valor = @lista WHERE Clave = N'RBAC_ROLES_INFERIDOS';
    ELSE
        INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (N'RBAC_ROLES_INFERIDOS', @lista);
END;");
            }
        }

        #endregion

        // Renglones de ticket ya facturados: cada línea de venta solo puede quedar en una factura.
        internal static void V312_FacturasVentasDetalle(SqlConnection c, SqlTransaction tx)
        {
            // The unique (IdVenta, LineaVenta) constraint makes any second insert of the same
            // ticket line fail, whatever the invoice. IdFactura gets its own index for lookups by
            // invoice. Both the table and the index are created only if missing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FacturasVentasDetalle', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.FacturasVentasDetalle (
        IdFacturaVentaDetalle INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_FacturasVentasDetalle PRIMARY KEY,
        IdFactura         INT           NOT NULL,
        IdVenta           INT           NOT NULL,
        LineaVenta        INT           NOT NULL,
        IdArticulo        INT           NULL,
        CantidadFacturada DECIMAL(18,4) NOT NULL
            CONSTRAINT DF_FacturasVentasDetalle_Cant DEFAULT(0),
        ImporteFacturado  DECIMAL(18,2) NOT NULL
            CONSTRAINT DF_FacturasVentasDetalle_Imp DEFAULT(0),
        Fecha             DATETIME      NOT NULL
            CONSTRAINT DF_FacturasVentasDetalle_Fecha DEFAULT(GETDATE()),
        -- Un renglon del ticket solo puede estar en UNA factura: la BD hace IMPOSIBLE la doble
        -- facturacion de la misma linea (Fase 1 = linea completa).
        CONSTRAINT UQ_FacturasVentasDetalle_Linea UNIQUE (IdVenta, LineaVenta)
    );
END;

IF OBJECT_ID(N'dbo.FacturasVentasDetalle', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_FacturasVentasDetalle_Factura'
                     AND object_id = OBJECT_ID(N'dbo.FacturasVentasDetalle'))
    CREATE INDEX IX_FacturasVentasDetalle_Factura
        ON dbo.FacturasVentasDetalle (IdFactura);");
        }

        // Columnas para el seguimiento de la cancelación de facturas.
        internal static void V313_FacturasEstatusCancelacion(SqlConnection c, SqlTransaction tx)
        {
            // The three column checks are independent, so a partly migrated table only gains the
            // columns it lacks. If dbo.Facturas is missing, nothing is done.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL
    ALTER TABLE dbo.Facturas ADD EstatusCancelacion NVARCHAR(30) NULL;

IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','FechaSolicitudCancelacion') IS NULL
    ALTER TABLE dbo.Facturas ADD FechaSolicitudCancelacion DATETIME NULL;

IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','AcuseCancelacion') IS NULL
    ALTER TABLE dbo.Facturas ADD AcuseCancelacion NVARCHAR(MAX) NULL;");
        }

        // Varias fotos por artículo, con orden y exactamente una principal.
        internal static void V314_ArticulosImagenesMultiFoto(SqlConnection c, SqlTransaction tx)
        {
            // A new table gets the full layout. An existing one gains Orden (default 1), Principal
            // (default 0) and Miniatura when they are missing. If IdImagen is absent, whatever
            // primary key exists is dropped through dynamic EXEC, because its name is only known
            // at run time. IdImagen is then added as an IDENTITY primary key, which numbers the
            // existing rows.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosImagenes', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ArticulosImagenes (
        IdImagen    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ArticulosImagenes PRIMARY KEY,
        IdArticulo  INT            NOT NULL,
        Orden       INT            NOT NULL CONSTRAINT DF_ArtImg_Orden     DEFAULT (1),
        Principal   BIT            NOT NULL CONSTRAINT DF_ArtImg_Principal DEFAULT (0),
        Imagen      VARBINARY(MAX) NOT NULL,
        Miniatura   VARBINARY(MAX) NULL,
        FechaUpdate DATETIME       NOT NULL CONSTRAINT DF_ArtImg_FechaUpdate DEFAULT (GETDATE())
    );
END
ELSE
BEGIN
    -- Columnas nuevas (defensivo: el esquema varía entre clientes).
    IF COL_LENGTH('dbo.ArticulosImagenes','Orden') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Orden INT NOT NULL CONSTRAINT DF_ArtImg_Orden DEFAULT (1);
    IF COL_LENGTH('dbo.ArticulosImagenes','Principal') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Principal BIT NOT NULL CONSTRAINT DF_ArtImg_Principal DEFAULT (0);
    IF COL_LENGTH('dbo.ArticulosImagenes','Miniatura') IS NULL
        ALTER TABLE dbo.ArticulosImagenes ADD Miniatura VARBINARY(MAX) NULL;

    -- Retira la PK vieja (sobre IdArticulo) y agrega IdImagen IDENTITY como nueva PK.
    IF COL_LENGTH('dbo.ArticulosImagenes','IdImagen') IS NULL
    BEGIN
        DECLARE @pk sysname;
        SELECT @pk = kc.name FROM sys.key_constraints kc
        WHERE kc.parent_object_id = OBJECT_ID('dbo.ArticulosImagenes') AND kc.type = 'PK';
        IF @pk IS NOT NULL EXEC('ALTER TABLE dbo.ArticulosImagenes DROP CONSTRAINT ' + @pk);
        ALTER TABLE dbo.ArticulosImagenes ADD IdImagen INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_ArticulosImagenes PRIMARY KEY;
    END
END");

            // This runs as a separate batch so the statements that name Orden, Principal and
            // IdImagen compile after the batch above has added them. The unique index then keeps
            // each (IdArticulo, Orden) pair distinct.
            Exec(c, tx, @"
-- BACKFILL: la foto existente pasa a Orden=1 (el ADD NOT NULL DEFAULT ya la deja en 1; refuerzo).
UPDATE dbo.ArticulosImagenes SET Orden = 1 WHERE Orden IS NULL OR Orden = 0;

-- Índices (idempotentes).
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_ArtImg_Articulo_Orden' AND object_id=OBJECT_ID('dbo.ArticulosImagenes'))
    CREATE UNIQUE INDEX UX_ArtImg_Articulo_Orden ON dbo.ArticulosImagenes(IdArticulo, Orden);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_ArtImg_Articulo' AND object_id=OBJECT_ID('dbo.ArticulosImagenes'))
    CREATE INDEX IX_ArtImg_Articulo ON dbo.ArticulosImagenes(IdArticulo);

-- Garantiza EXACTAMENTE UNA principal por artículo (la de menor Orden si ninguna lo es).
;WITH x AS (
    SELECT IdImagen, Principal,
           ROW_NUMBER() OVER (PARTITION BY IdArticulo ORDER BY Orden, IdImagen) AS rn,
           SUM(CAST(Principal AS INT)) OVER (PARTITION BY IdArticulo)           AS nPrin
    FROM dbo.ArticulosImagenes
)
UPDATE x SET Principal = 1 WHERE rn = 1 AND nPrin = 0;");
        }

        // Nombre corto y descripción larga separados en Articulos; el nombre vacío se llena con la descripción.
        internal static void V315_ArticuloNombreDescripcionSeparados(SqlConnection c, SqlTransaction tx)
        {
            // COL_LENGTH returns bytes, and NVARCHAR(1000) takes 2000 bytes. A Descripcion of
            // NVARCHAR(300), which is 600 bytes, is therefore widened. One already at 2000 bytes
            // is left alone, and so is NVARCHAR(MAX), which reports -1 and fails the
            // greater-than-zero test. Adding Nombre as NOT NULL with default '' fills the existing
            // rows with an empty string.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','Nombre') IS NULL
    ALTER TABLE dbo.Articulos ADD Nombre NVARCHAR(200) NOT NULL CONSTRAINT DF_Articulos_Nombre DEFAULT('');

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','Descripcion') IS NULL
    ALTER TABLE dbo.Articulos ADD Descripcion NVARCHAR(1000) NULL;

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','Descripcion') > 0
   AND COL_LENGTH('dbo.Articulos','Descripcion') < 2000
    ALTER TABLE dbo.Articulos ALTER COLUMN Descripcion NVARCHAR(1000) NULL;");

            // This is a separate batch so the UPDATE compiles against the newly added Nombre. Only
            // blank names are filled, so a name already set is never replaced. For example, a
            // Descripcion of '  Tornillo 1/4  ' gives the Nombre 'Tornillo 1/4', and the result is
            // cut to 200 characters to fit the column.
            Exec(c, tx, @"
UPDATE dbo.Articulos
SET Nombre = LEFT(LTRIM(RTRIM(Descripcion)), 200)
WHERE (Nombre IS NULL OR LTRIM(RTRIM(Nombre)) = '')
  AND Descripcion IS NOT NULL AND LTRIM(RTRIM(Descripcion)) <> '';");
        }

        // Color de botón e imagen para familias y subfamilias.
        internal static void V316_FamiliaSubfamiliaColorFoto(SqlConnection c, SqlTransaction tx)
        {
            // The four checks are independent, so a missing table or an existing column just skips
            // that one ALTER. The new columns are nullable, so existing rows keep NULL.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Familias','U') IS NOT NULL AND COL_LENGTH('dbo.Familias','ColorBoton') IS NULL
    ALTER TABLE dbo.Familias ADD ColorBoton INT NULL;

IF OBJECT_ID('dbo.Familias','U') IS NOT NULL AND COL_LENGTH('dbo.Familias','Imagen') IS NULL
    ALTER TABLE dbo.Familias ADD Imagen VARBINARY(MAX) NULL;

IF OBJECT_ID('dbo.Subfamilias','U') IS NOT NULL AND COL_LENGTH('dbo.Subfamilias','ColorBoton') IS NULL
    ALTER TABLE dbo.Subfamilias ADD ColorBoton INT NULL;

IF OBJECT_ID('dbo.Subfamilias','U') IS NOT NULL AND COL_LENGTH('dbo.Subfamilias','Imagen') IS NULL
    ALTER TABLE dbo.Subfamilias ADD Imagen VARBINARY(MAX) NULL;");
        }

        // Ofertas y promociones AxB restringidas por nivel de precio.
        internal static void V317_OfertasPromosNivel(SqlConnection c, SqlTransaction tx)
        {
            // Each table keeps one row per (offer or promotion, price level) pair through its
            // unique constraint. Each lookup index is created only together with its table, inside
            // the same BEGIN block.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OfertasNivel', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OfertasNivel (
        IdOfertaNivel INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_OfertasNivel PRIMARY KEY,
        IdOferta      INT NOT NULL,
        NivelPrecio   INT NOT NULL,
        CONSTRAINT UQ_OfertasNivel UNIQUE (IdOferta, NivelPrecio)
    );
    CREATE INDEX IX_OfertasNivel_Oferta ON dbo.OfertasNivel(IdOferta);
END;

IF OBJECT_ID(N'dbo.PromocionesAxBNivel', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PromocionesAxBNivel (
        IdPromocionNivel INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PromocionesAxBNivel PRIMARY KEY,
        IdPromocion      INT NOT NULL,
        NivelPrecio      INT NOT NULL,
        CONSTRAINT UQ_PromocionesAxBNivel UNIQUE (IdPromocion, NivelPrecio)
    );
    CREATE INDEX IX_PromocionesAxBNivel_Promo ON dbo.PromocionesAxBNivel(IdPromocion);
END;");
        }

        // Agrega la clave 05 al catálogo de objeto de impuesto cuando el catálogo ya está cargado.
        internal static void V318_SatObjetoImp05(SqlConnection c, SqlTransaction tx)
        {
            // The row is added only when the catalog exists, already has rows and lacks key '05'.
            // A missing or empty catalog is left untouched, and a rerun inserts nothing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.sat_objeto_imp', N'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.sat_objeto_imp)
   AND NOT EXISTS (SELECT 1 FROM dbo.sat_objeto_imp WHERE clave = '05')
INSERT INTO dbo.sat_objeto_imp (clave, descripcion)
VALUES ('05', N'Sí objeto del impuesto, IVA crédito PODEBI');");
        }

        // Tasas e identificadores de impuesto persistidos por renglón de factura.
        internal static void V319_FacturasDetalleTasasPersistidas(SqlConnection c, SqlTransaction tx)
        {
            // All the added columns are nullable, so existing invoice lines keep NULL in them, and
            // each column is added only when COL_LENGTH shows it missing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FacturasDetalle', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.FacturasDetalle','IdArticulo') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD IdArticulo INT NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','NoIdentificacion') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD NoIdentificacion NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','ObjetoImp') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD ObjetoImp NVARCHAR(2) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','TasaTrasladoIva') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD TasaTrasladoIva DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','TasaTrasladoIeps') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD TasaTrasladoIeps DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','IepsTipoFactor') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD IepsTipoFactor NVARCHAR(10) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','IepsCuota') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD IepsCuota DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','TasaRetencionIsr') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD TasaRetencionIsr DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','TasaRetencionIva') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD TasaRetencionIva DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.FacturasDetalle','Exento') IS NULL
        ALTER TABLE dbo.FacturasDetalle ADD Exento BIT NULL;
END");
        }

        // Identidad global para la sincronización: RowGuid único en las tablas transaccionales, RowVer en los
        // catálogos que barre el delta y la tabla de bloques de folios por tienda.
        internal static void V320_SyncIdentidadGlobal(SqlConnection c, SqlTransaction tx)
        {
            // The table names are interpolated straight into identifiers and constraint names, so
            // the constraint for dbo.X is DF_X_RowGuid and its index is UX_X_RowGuid.
            foreach (string tabla in TablasSyncTransaccionales)
            {
                // In SQL Server, adding a nullable column with a DEFAULT and no WITH VALUES leaves
                // existing rows NULL, so NEWID fills only rows inserted afterwards.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','RowGuid') IS NULL
    ALTER TABLE dbo.{tabla} ADD RowGuid UNIQUEIDENTIFIER NULL CONSTRAINT DF_{tabla}_RowGuid DEFAULT NEWID();");
                // The unique index is filtered to non-NULL values, so the many NULL RowGuid values
                // on older rows do not clash, while every assigned GUID must be distinct.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','RowGuid') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_{tabla}_RowGuid' AND object_id = OBJECT_ID(N'dbo.{tabla}'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_{tabla}_RowGuid ON dbo.{tabla} (RowGuid) WHERE RowGuid IS NOT NULL;");
            }

            // A rowversion column is filled for existing rows as soon as it is added, and it
            // changes on every later update to the row.
            foreach (string catalogo in CatalogosSyncRowVer)
            {
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{catalogo}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{catalogo}','RowVer') IS NULL
    ALTER TABLE dbo.{catalogo} ADD RowVer rowversion;");
            }

            // Each row records a folio range from RangoInicio to RangoFin for one store, scope and
            // mode, with Consumido starting at 0. The table is created only if it does not exist.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncFolioBloques', N'U') IS NULL
CREATE TABLE dbo.SyncFolioBloques (
    IdBloque    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTienda    INT            NOT NULL,
    Ambito      NVARCHAR(30)   NOT NULL,          -- 'Ventas' | 'Facturas' | 'MovInv' | 'Comandas'…
    ModoLocal   BIT            NOT NULL,          -- 1 = rango reservado al servidor LOCAL de la tienda
    RangoInicio BIGINT         NOT NULL,
    RangoFin    BIGINT         NOT NULL,
    Consumido   BIGINT         NOT NULL CONSTRAINT DF_SyncFolioBloques_Consumido DEFAULT(0),
    Fecha       DATETIME       NOT NULL CONSTRAINT DF_SyncFolioBloques_Fecha DEFAULT(GETDATE())
);");

            // The index key is (IdTienda, Ambito, ModoLocal), and it is added only when the table
            // exists and the index does not.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncFolioBloques', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_SyncFolioBloques_Tienda' AND object_id = OBJECT_ID(N'dbo.SyncFolioBloques'))
    CREATE INDEX IX_SyncFolioBloques_Tienda ON dbo.SyncFolioBloques (IdTienda, Ambito, ModoLocal);");
        }
    }
}

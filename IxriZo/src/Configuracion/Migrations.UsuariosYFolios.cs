using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // ---------------------------------------------------------------
    // Migración 204: Pagos a proveedor → idCompra nullable.
    //   Permite registrar pagos que aún no tienen compra asociada.
    //   Solo cambia la nulabilidad y conserva el tipo real de la columna.
    //   No actúa si la columna no existe, ya acepta NULL o es calculada.
    // ---------------------------------------------------------------
    internal static void V204_PagosProveedoresIdCompraNullable(SqlConnection c, SqlTransaction tx)
    {
        // The definition is read from sys.columns because ALTER COLUMN must restate the full type.
        // For nvarchar and nchar, max_length is in bytes, so 100 becomes nvarchar(50), and -1
        // becomes MAX. Any type not listed is used by name alone, so it gets no length or
        // precision. The statement is built dynamically because a column name and type cannot be
        // parameters of ALTER COLUMN. Only nullability changes here; defaults and data stay as
        // they were.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosProveedores', N'U') IS NOT NULL
BEGIN
    DECLARE @col SYSNAME, @tipo SYSNAME, @nullable BIT,
            @maxlen SMALLINT, @prec TINYINT, @scale TINYINT, @computed BIT;

    -- Leer la definición real de la columna (no asumir INT): nombre, tipo y nulabilidad.
    SELECT @col      = col.name,
           @tipo     = ty.name,
           @nullable = col.is_nullable,
           @maxlen   = col.max_length,
           @prec     = col.precision,
           @scale    = col.scale,
           @computed = col.is_computed
    FROM sys.columns col
    INNER JOIN sys.types ty ON ty.user_type_id = col.user_type_id
    WHERE col.object_id = OBJECT_ID(N'dbo.PagosProveedores')
      AND col.name = N'idCompra';

    -- Sólo actuar si la columna existe, hoy es NOT NULL y no es calculada.
    IF @col IS NOT NULL AND @nullable = 0 AND @computed = 0
    BEGIN
        -- Reconstruir la definición de tipo a partir del tipo real para preservarlo.
        DECLARE @typedef NVARCHAR(128) = @tipo;
        IF @tipo IN (N'decimal', N'numeric')
            SET @typedef = @tipo + N'(' + CAST(@prec AS NVARCHAR(10)) + N',' + CAST(@scale AS NVARCHAR(10)) + N')';
        ELSE IF @tipo IN (N'varchar', N'char', N'varbinary', N'binary')
            SET @typedef = @tipo + N'(' + CASE WHEN @maxlen = -1 THEN N'MAX' ELSE CAST(@maxlen AS NVARCHAR(10)) END + N')';
        ELSE IF @tipo IN (N'nvarchar', N'nchar')
            SET @typedef = @tipo + N'(' + CASE WHEN @maxlen = -1 THEN N'MAX' ELSE CAST(@maxlen / 2 AS NVARCHAR(10)) END + N')';
        -- Tipos sin parámetro (int, bigint, smallint, tinyint, bit, money, date, …) usan @tipo tal cual.

        DECLARE @sql NVARCHAR(MAX) =
            N'ALTER TABLE dbo.PagosProveedores ALTER COLUMN ' + QUOTENAME(@col) + N' ' + @typedef + N' NULL';
        EXEC sys.sp_executesql @sql;
    END
END");
    }

    // ---------------------------------------------------------------
    // Migración 205: índice UNIQUE (IdTienda, Folio) en Compras.
    //   Evita folios de compra repetidos dentro de la misma tienda.
    //   Solo se crea si no existen duplicados previos.
    //   Idempotente (sys.indexes check).
    // ---------------------------------------------------------------
    internal static void V205_ComprasFolioUnico(SqlConnection c, SqlTransaction tx)
    {
        // The unique index is created only when the data already satisfies it, because creating it
        // over duplicate (IdTienda, Folio) pairs would fail and abort the transaction. While
        // duplicates remain, this step does nothing, and it will try again on the next run. Rows
        // with a NULL Folio are outside the filter, so any number of them may share a store.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras','Folio')    IS NOT NULL
   AND COL_LENGTH('dbo.Compras','IdTienda') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_Compras_Tienda_Folio' AND object_id = OBJECT_ID('dbo.Compras'))
   AND NOT EXISTS (SELECT 1 FROM dbo.Compras
                   WHERE Folio IS NOT NULL
                   GROUP BY IdTienda, Folio HAVING COUNT(*) > 1)
    CREATE UNIQUE INDEX UX_Compras_Tienda_Folio
        ON dbo.Compras(IdTienda, Folio)
        WHERE Folio IS NOT NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 206: movimientos_inventario.folio.
    //   Columna de folio en el movimiento más un índice filtrado para buscarlo.
    // ---------------------------------------------------------------
    internal static void V206_MovimientosFolio(SqlConnection c, SqlTransaction tx)
    {
        // The column is added in a separate Exec from the index. A column added by ALTER cannot be
        // referenced by a later statement in the same batch, because the batch is compiled before
        // the column exists.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD folio NVARCHAR(50) NULL;");
        // The filtered index leaves out NULL folios, so movements without a folio do not take up
        // index space.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario','folio') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_movinv_folio' AND object_id = OBJECT_ID('dbo.movimientos_inventario'))
    CREATE INDEX IX_movinv_folio ON dbo.movimientos_inventario(folio) WHERE folio IS NOT NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 207: movimientos_inventario.id_tienda + id_caja.
    //   Atribución por tienda y caja del movimiento. Sin índice.
    // ---------------------------------------------------------------
    internal static void V207_MovimientosTiendaCaja(SqlConnection c, SqlTransaction tx)
    {
        // Both columns are nullable, so rows written before this step stay valid.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','id_tienda') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD id_tienda INT NULL;");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','id_caja') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD id_caja INT NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 208: dbo.ArticulosCodigosEquivalentes.
    //   Cada artículo puede tener N códigos equivalentes, cada uno con su
    //   factor de conversión. Índice único (artículo, código) e índice por código.
    // ---------------------------------------------------------------
    internal static void V208_CodigosEquivalentes(SqlConnection c, SqlTransaction tx)
    {
        // The default FactorConversion of 1 treats an alternate code as one base unit.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosCodigosEquivalentes','U') IS NULL
CREATE TABLE dbo.ArticulosCodigosEquivalentes (
    Id                INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ArticulosCodigosEquivalentes PRIMARY KEY,
    IdArticulo        INT            NOT NULL,
    CodigoEquivalente NVARCHAR(100)  NOT NULL,
    FactorConversion  DECIMAL(18,4)  NOT NULL CONSTRAINT DF_ArtCodEq_Factor DEFAULT (1),
    Activo            BIT            NOT NULL CONSTRAINT DF_ArtCodEq_Activo DEFAULT (1)
);");
        // The unique key is (IdArticulo, CodigoEquivalente). The same code may therefore belong to
        // different articles, but an article cannot repeat a code.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosCodigosEquivalentes','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_ArtCodEq_Articulo_Codigo'
                     AND object_id = OBJECT_ID('dbo.ArticulosCodigosEquivalentes'))
    CREATE UNIQUE INDEX UX_ArtCodEq_Articulo_Codigo
        ON dbo.ArticulosCodigosEquivalentes(IdArticulo, CodigoEquivalente);");
        // This index supports lookups by code alone. It is not unique, because one code may map to
        // several articles.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosCodigosEquivalentes','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ArtCodEq_Codigo'
                     AND object_id = OBJECT_ID('dbo.ArticulosCodigosEquivalentes'))
    CREATE INDEX IX_ArtCodEq_Codigo
        ON dbo.ArticulosCodigosEquivalentes(CodigoEquivalente);");
    }

    // ---------------------------------------------------------------
    // Migración 209: dbo.UsuariosHuella.
    //   Templates de huella por usuario y dedo (VARBINARY(MAX)), un template
    //   por dedo. Activo permite dar de baja la huella sin borrarla.
    // ---------------------------------------------------------------
    internal static void V209_UsuariosHuella(SqlConnection c, SqlTransaction tx)
    {
        // Dedo defaults to 0, so rows inserted without a finger share that value and are limited
        // by the unique index that follows.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.UsuariosHuella','U') IS NULL
CREATE TABLE dbo.UsuariosHuella (
    IdHuella  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_UsuariosHuella PRIMARY KEY,
    IdUsuario INT            NOT NULL,
    Dedo      INT            NOT NULL CONSTRAINT DF_UsuariosHuella_Dedo   DEFAULT (0),
    Template  VARBINARY(MAX) NOT NULL,
    Calidad   INT            NULL,
    FechaAlta DATETIME       NOT NULL CONSTRAINT DF_UsuariosHuella_Fecha  DEFAULT (GETDATE()),
    Activo    BIT            NOT NULL CONSTRAINT DF_UsuariosHuella_Activo DEFAULT (1)
);");
        // The unique index on (IdUsuario, Dedo) allows one template per finger per user. It also
        // counts inactive rows, so a replacement must update the existing row rather than insert a
        // new one.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.UsuariosHuella','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name='UX_UsuariosHuella_Usuario_Dedo'
                     AND object_id=OBJECT_ID('dbo.UsuariosHuella'))
    CREATE UNIQUE INDEX UX_UsuariosHuella_Usuario_Dedo
        ON dbo.UsuariosHuella(IdUsuario, Dedo);");
    }

    // ---------------------------------------------------------------
    // Migración 210: descuentos por cliente y por artículo.
    //   - dbo.Clientes.DescuentoFijo       DECIMAL(5,2) NULL
    //   - dbo.Articulos.DescuentoMaximo    DECIMAL(5,2) NULL
    // ---------------------------------------------------------------
    internal static void V210_DescuentosClienteArticulo(SqlConnection c, SqlTransaction tx)
    {
        // DECIMAL(5,2) holds values up to 999.99 with two decimals.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL AND COL_LENGTH('dbo.Clientes','DescuentoFijo') IS NULL
    ALTER TABLE dbo.Clientes ADD DescuentoFijo DECIMAL(5,2) NULL;");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','DescuentoMaximo') IS NULL
    ALTER TABLE dbo.Articulos ADD DescuentoMaximo DECIMAL(5,2) NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 211: dbo.UsuariosHuella.Formato.
    //   Formato del template de huella. Es NULLable para convivir con filas
    //   previas.
    // ---------------------------------------------------------------
    internal static void V211_UsuariosHuellaFormato(SqlConnection c, SqlTransaction tx)
    {
        // Existing templates keep a NULL Formato.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.UsuariosHuella','U') IS NOT NULL AND COL_LENGTH('dbo.UsuariosHuella','Formato') IS NULL
    ALTER TABLE dbo.UsuariosHuella ADD Formato NVARCHAR(40) NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 212: dbo.DetalleVentas.CantidadAuxiliar (decimal NULL).
    //   Cantidad capturada en la unidad auxiliar del artículo. NULL = línea
    //   sin unidad auxiliar.
    // ---------------------------------------------------------------
    internal static void V212_DetalleVentasCantidadAuxiliar(SqlConnection c, SqlTransaction tx)
    {
        // DECIMAL(18,4) keeps four decimals for fractional auxiliary quantities.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','CantidadAuxiliar') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD CantidadAuxiliar DECIMAL(18,4) NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 213: Backfill dbo.Articulos.UnidadAuxiliar (string).
    //   Llena el nombre de la unidad auxiliar (Unidades.Nombre) en los
    //   artículos que lo tienen vacío pero cuya FK apunta a una unidad válida.
    //   Detecta los nombres reales de las columnas. Idempotente vía UPDATE WHERE.
    // ---------------------------------------------------------------
    internal static void V213_BackfillUnidadAuxiliarNombre(SqlConnection c, SqlTransaction tx)
    {
        // COL_LENGTH probes each candidate column name in turn, and COALESCE keeps the first one
        // that exists. If any of the three is missing, nothing is updated. Only articles whose
        // name is NULL, empty or all spaces are filled, so existing names are never overwritten.
        // The dynamic SQL is required because the column names are known only at run time, and
        // QUOTENAME wraps them.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','UnidadAuxiliar') IS NOT NULL
BEGIN
    DECLARE @pk sysname = COALESCE(
        CASE WHEN COL_LENGTH('dbo.Unidades','IdUnidad')  IS NOT NULL THEN 'IdUnidad'  END,
        CASE WHEN COL_LENGTH('dbo.Unidades','id_unidad') IS NOT NULL THEN 'id_unidad' END,
        CASE WHEN COL_LENGTH('dbo.Unidades','id')        IS NOT NULL THEN 'id'        END);
    DECLARE @fk sysname = COALESCE(
        CASE WHEN COL_LENGTH('dbo.Articulos','IdUnidadAuxiliar')     IS NOT NULL THEN 'IdUnidadAuxiliar'     END,
        CASE WHEN COL_LENGTH('dbo.Articulos','id_unidad_auxiliar')   IS NOT NULL THEN 'id_unidad_auxiliar'   END,
        CASE WHEN COL_LENGTH('dbo.Articulos','unidad_auxiliar_id')   IS NOT NULL THEN 'unidad_auxiliar_id'   END);
    DECLARE @nom sysname = COALESCE(
        CASE WHEN COL_LENGTH('dbo.Unidades','Nombre') IS NOT NULL THEN 'Nombre' END,
        CASE WHEN COL_LENGTH('dbo.Unidades','nombre') IS NOT NULL THEN 'nombre' END);
    IF @pk IS NOT NULL AND @fk IS NOT NULL AND @nom IS NOT NULL
    BEGIN
        DECLARE @sql nvarchar(max) = N'
            UPDATE a SET a.UnidadAuxiliar = u.' + QUOTENAME(@nom) + N'
            FROM dbo.Articulos a
            JOIN dbo.Unidades u ON u.' + QUOTENAME(@pk) + N' = a.' + QUOTENAME(@fk) + N'
            WHERE (a.UnidadAuxiliar IS NULL OR LTRIM(RTRIM(a.UnidadAuxiliar)) = '''')
              AND a.' + QUOTENAME(@fk) + N' IS NOT NULL';
        EXEC sp_executesql @sql;
    END
END");
    }

    // ---------------------------------------------------------------
    // Migración 214: limpiar el módulo Estadísticas de VistasPersonalizadas.
    //   Borra las vistas predefinidas (creada_por=0) del módulo Estadísticas.
    //   Tolera esquemas sin creada_por (en ese caso borra todo el módulo).
    // ---------------------------------------------------------------
    internal static void V214_LimpiarVistasEstadisticas(SqlConnection c, SqlTransaction tx)
    {
        // Si el menú ya está consolidado, las vistas de Estadísticas se conservan.
        if (TablaExisteMig(c, tx, "VistasPersonalizadas") && MenuYaConsolidado(c, tx)) return;
        // The predefined views are those with creada_por equal to 0 or NULL, and those are the
        // only rows deleted when the column exists. Without that column, every row of the module
        // is deleted. The CI_AI collation lets 'estadistica%' match both the accented and the
        // unaccented spelling. The guard above skips all of this once the menu is consolidated.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NOT NULL
        DELETE FROM dbo.VistasPersonalizadas
        WHERE modulo COLLATE Latin1_General_CI_AI LIKE 'estadistica%'
          AND ISNULL(creada_por, 0) = 0;
    ELSE
        DELETE FROM dbo.VistasPersonalizadas
        WHERE modulo COLLATE Latin1_General_CI_AI LIKE 'estadistica%';
END");
    }

    // ---------------------------------------------------------------
    // Migración 215: el módulo "Inventario Físico" pasa a "Inventarios".
    //   Mueve las filas existentes (orden_modulo = 3) y antes borra las que
    //   ya tengan equivalente en "Inventarios" para no duplicar.
    // ---------------------------------------------------------------
    internal static void V215_MoverInventarioFisicoAInventarios(SqlConnection c, SqlTransaction tx)
    {
        // The delete must come before the update. Moving a row whose nombre_item already exists
        // under Inventarios would collide on the unique (modulo, nombre_item) index. The source
        // module is matched case- and accent-insensitively, so "Inventario Físico" and "inventario
        // fisico" are treated alike.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
BEGIN
    -- Evitar choque con el índice único (modulo,nombre_item): borrar el origen que ya tenga equivalente.
    DELETE s FROM dbo.VistasPersonalizadas s
     WHERE s.modulo COLLATE Latin1_General_CI_AI = 'inventario fisico'
       AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas t WHERE t.modulo = N'Inventarios' AND t.nombre_item = s.nombre_item);
    UPDATE dbo.VistasPersonalizadas
       SET modulo = N'Inventarios', orden_modulo = 3
     WHERE modulo COLLATE Latin1_General_CI_AI = 'inventario fisico';
END");
    }

    // ---------------------------------------------------------------
    // Migración 216: CAPAS DE COSTO (FIFO).
    //   Cada capa guarda su costo unitario, cantidad inicial y restante. El
    //   inventario existente recibe una capa de APERTURA por el stock presente
    //   y su costo actual.
    //   Idempotente: crea la tabla si no existe y solo siembra la apertura de
    //   lo que aún no tiene capas (re-ejecutar no duplica).
    // ---------------------------------------------------------------
    internal static void V216_CapasCosto(SqlConnection c, SqlTransaction tx)
    {
        // The table and its index are created in one batch, so the index exists only when this
        // step created the table. The index order (article, warehouse, date, IdCapa) matches FIFO
        // consumption, oldest layer first, with IdCapa breaking ties on equal dates.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.CapasCosto','U') IS NULL
BEGIN
    CREATE TABLE dbo.CapasCosto (
        IdCapa           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CapasCosto PRIMARY KEY,
        IdArticulo       INT           NOT NULL,
        IdAlmacen        INT           NOT NULL,
        Fecha            DATETIME      NOT NULL CONSTRAINT DF_CapasCosto_Fecha   DEFAULT(GETDATE()),
        CostoUnitario    DECIMAL(18,4) NOT NULL CONSTRAINT DF_CapasCosto_Costo   DEFAULT(0),
        CantidadInicial  DECIMAL(18,4) NOT NULL CONSTRAINT DF_CapasCosto_CantIni DEFAULT(0),
        CantidadRestante DECIMAL(18,4) NOT NULL CONSTRAINT DF_CapasCosto_CantRes DEFAULT(0),
        Origen           NVARCHAR(20)  NULL
    );
    CREATE INDEX IX_CapasCosto_ArtAlmFecha ON dbo.CapasCosto (IdArticulo, IdAlmacen, Fecha, IdCapa);
END");
        // This seeds one opening layer per article and warehouse that has positive stock and no
        // layers yet. A pair that already has any layer is skipped, so running this again inserts
        // nothing new. The unit cost falls back in order when a value is NULL or zero: average,
        // then last, then Articulos.Costo, then 0. For example, with CostoPromedio 0, CostoUltimo
        // 12.5 and Costo 10, the layer cost is 12.5. Stock rows whose article is not in Articulos
        // get no layer because of the inner join.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.CapasCosto','U') IS NOT NULL
   AND OBJECT_ID('dbo.Existencias','U') IS NOT NULL
   AND COL_LENGTH('dbo.Existencias','Existencia')    IS NOT NULL
   AND COL_LENGTH('dbo.Existencias','CostoPromedio') IS NOT NULL
   AND COL_LENGTH('dbo.Existencias','CostoUltimo')   IS NOT NULL
BEGIN
    INSERT INTO dbo.CapasCosto (IdArticulo, IdAlmacen, Fecha, CostoUnitario, CantidadInicial, CantidadRestante, Origen)
    SELECT e.IdArticulo, e.IdAlmacen, GETDATE(),
           ISNULL(NULLIF(e.CostoPromedio,0), ISNULL(NULLIF(e.CostoUltimo,0), ISNULL(a.Costo,0))),
           e.Existencia, e.Existencia, N'Apertura'
    FROM dbo.Existencias e
    INNER JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
    WHERE ISNULL(e.Existencia,0) > 0
      AND NOT EXISTS (SELECT 1 FROM dbo.CapasCosto cc
                      WHERE cc.IdArticulo = e.IdArticulo AND cc.IdAlmacen = e.IdAlmacen);
END");
    }

    // ---------------------------------------------------------------
    // Migración 217: Vendedores.IdTienda + Usuarios.IdCaja +
    //   Usuarios.IdVendedor + Ventas.IdVendedor.
    // ---------------------------------------------------------------
    internal static void V217_VendedorUsuario(SqlConnection c, SqlTransaction tx)
    {
        // Each column is checked and added on its own, so a partly applied earlier run can finish
        // safely.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Vendedores','U') IS NOT NULL AND COL_LENGTH('dbo.Vendedores','IdTienda') IS NULL
    ALTER TABLE dbo.Vendedores ADD IdTienda INT NULL;");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL AND COL_LENGTH('dbo.Usuarios','IdCaja') IS NULL
    ALTER TABLE dbo.Usuarios ADD IdCaja INT NULL;");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL AND COL_LENGTH('dbo.Usuarios','IdVendedor') IS NULL
    ALTER TABLE dbo.Usuarios ADD IdVendedor INT NULL;");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL AND COL_LENGTH('dbo.Ventas','IdVendedor') IS NULL
    ALTER TABLE dbo.Ventas ADD IdVendedor INT NULL;");
    }

    // ---------------------------------------------------------------
    // Migración 218: vaciar Usuarios.Password en filas que ya traen
    //   PasswordHash. Filas que tienen SOLO Password (sin hash) no se tocan.
    //   No borra la columna; si el esquema ya no la tiene, COL_LENGTH lo
    //   detecta y nada pasa. Idempotente.
    // ---------------------------------------------------------------
    internal static void V218_BorrarPasswordPlano(SqlConnection c, SqlTransaction tx)
    {
        // Rows that have only Password, with no hash, keep it so that those users can still sign
        // in. The Password <> N'' condition limits the update to rows that still hold a value, so
        // a repeat run touches nothing.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
   AND COL_LENGTH('dbo.Usuarios','Password') IS NOT NULL
   AND COL_LENGTH('dbo.Usuarios','PasswordHash') IS NOT NULL
    UPDATE dbo.Usuarios
       SET Password = N''
     WHERE PasswordHash IS NOT NULL
       AND Password IS NOT NULL
       AND Password <> N'';");
    }

    // ---------------------------------------------------------------
    // Migración 219: vista dbo.vw_usuarios sobre dbo.Usuarios sin columnas de
    //   credencial (password, hash, salt, algoritmo). Las columnas se toman
    //   del esquema actual, así que las sensibles quedan fuera por diseño.
    // ---------------------------------------------------------------
    internal static void V219_VistaUsuariosSinCredenciales(SqlConnection c, SqlTransaction tx)
    {
        // The view's column list is rebuilt from sys.columns on every run, in column order,
        // leaving out the names listed. A column added to Usuarios later appears in the view on
        // the next run, unless it is named in this list. CREATE OR ALTER keeps the step
        // repeatable. If no column is left, the view is not touched.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
BEGIN
    DECLARE @cols NVARCHAR(MAX);
    SELECT @cols = STRING_AGG(QUOTENAME(name), ', ') WITHIN GROUP (ORDER BY column_id)
    FROM sys.columns
    WHERE object_id = OBJECT_ID('dbo.Usuarios')
      AND name NOT IN ('Password','PasswordHash','PasswordSalt','PasswordAlgo','Contrasena',N'Contraseña');
    IF @cols IS NOT NULL
        EXEC('CREATE OR ALTER VIEW dbo.vw_usuarios AS SELECT ' + @cols + ' FROM dbo.Usuarios');
END");
    }
}

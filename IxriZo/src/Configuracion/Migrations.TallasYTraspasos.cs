/*
 * Brings an existing SQL Server database up to date with new columns, tables, indexes,
 * configuration values and menu rows in the VistasPersonalizadas table. Each method takes the
 * caller's open connection and transaction and passes both to every batch, through the shared
 * Exec, TablaExisteMig and EscalarBool helpers or a SqlCommand bound to them, so all of its work
 * commits or rolls back with the caller. Every step first checks with OBJECT_ID, COL_LENGTH,
 * sys.indexes or NOT EXISTS, so a step whose target already exists does nothing. Within a method
 * the order matters: a menu row is seeded before the statements that fill its permiso, subgrupo
 * and icono.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Ajustes de estructura que una BD ya existente necesita. Son idempotentes: comprueban la tabla,
/// la columna o la fila antes de tocarla, así que pueden correr más de una vez.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Agrega la talla al detalle del traspaso y el Activo del catálogo de tallas. Deja Tallas en
    /// Catálogos con el formulario <c>Inventario.TallasFrm</c>; la de Artículos queda inactiva como
    /// lápida, no se borra. También siembra la vista para repartir existencia por talla.
    /// </summary>
    internal static void V438_TallasTraspasoBajaYCatalogo(SqlConnection c, SqlTransaction tx)
    {
        // The new column is nullable, so the ALTER succeeds on a table that already holds rows and
        // leaves the size of old transfer lines as NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleTransferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleTransferencias','IdArticuloTalla') IS NULL
    ALTER TABLE dbo.DetalleTransferencias ADD IdArticuloTalla INT NULL;");
        // Because the column is NOT NULL with a default, SQL Server fills 1 into every existing
        // row, so sizes already in the catalog stay active.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Tallas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Tallas','Activo') IS NULL
    ALTER TABLE dbo.Tallas ADD Activo BIT NOT NULL CONSTRAINT DF_Tallas_Activo DEFAULT(1);");

        // Everything after this point edits menu rows, so a database without the menu table keeps
        // only the two column changes above.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The accent- and case-insensitive collation lets N'Articulos' also match a stored
        // N'Artículos'. Only an empty or NULL permiso is set, so a permission chosen by an
        // administrator stays.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_ART_TALLAS'
     WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos'
       AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas'
       AND ISNULL(permiso, N'') = N'';");
        // Runs only when a Tallas row already exists under Catálogos. If the Artículos row is
        // still active (activo 1 or NULL), the Catálogos row is switched on first, so the active
        // state moves across before the Artículos row is set to 0 below.
        Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
            WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
              AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas')
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos'
                  AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas'
                  AND ISNULL(activo, 1) = 1)
        UPDATE dbo.VistasPersonalizadas
           SET activo = 1
         WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
           AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas';

    UPDATE dbo.VistasPersonalizadas
       SET formulario_consulta = N'Inventario.TallasFrm'
     WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
       AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas';

    -- La de Artículos se queda como LÁPIDA: no se borra, porque es justo lo que el sembrador de
    -- DatabaseSetup encuentra para no recrearla en su grupo viejo en cada arranque.
    UPDATE dbo.VistasPersonalizadas
       SET activo = 0
     WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos'
       AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas';
END");
        // COL_LENGTH returns NULL when the column is missing, giving 0 here and an empty filter.
        // The creada_por condition is added only when the column exists, because naming a missing
        // column would make the next batch fail to compile.
        string filtroCreadaPor = EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
            ? "\r\n   AND v.creada_por IS NULL" : "";
        // Moves the active Artículos row to Catálogos only when Catálogos has none yet. When
        // creada_por exists, only rows with a NULL creada_por are moved. Inactive rows are left
        // where they are.
        Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
                  AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas')
UPDATE v SET modulo = N'Catálogos'
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.activo, 1) = 1
   AND v.modulo COLLATE Latin1_General_CI_AI = N'Articulos'
   AND v.nombre_item COLLATE Latin1_General_CI_AI = N'Tallas'{filtroCreadaPor};");
        // After the move above, Articulos has no Tallas row, so an inactive tombstone is inserted
        // there. On later runs the Articulos row already exists and nothing is inserted.
        Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
            WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
              AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas')
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo COLLATE Latin1_General_CI_AI = N'Articulos'
                      AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item,
         formulario_consulta, formulario_edicion)
    VALUES (N'Artículos', N'Tallas', N'', N'', N'CONSULTA', 0, 2, 130, N'Inventario.TallasFrm', NULL);");
        // Sets the icon only when it is NULL or empty, and only on the Catálogos row, not on the
        // tombstone.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/actions_table.svg'
     WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos'
       AND nombre_item COLLATE Latin1_General_CI_AI = N'Tallas'
       AND ISNULL(icono, N'') = N'';");

        // El reparto de existencia por talla, con su permiso, subgrupo e icono.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Inventarios' AND nombre_item = N'Repartir existencia por talla')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Inventarios',N'Repartir existencia por talla',N'RepartoTallas',N'Existencias',N'CONSULTA',1,
            ISNULL((SELECT TOP 1 orden_modulo FROM dbo.VistasPersonalizadas
                     WHERE modulo = N'Inventarios' AND activo = 1), 3),
            150, N'FrmRepartoTallas', NULL);");
        // From here on the matches use plain equality without COLLATE, so they match only the
        // exact N'Inventarios' row inserted above. Only an empty permiso is filled.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_INV_AJUSTE'
     WHERE modulo = N'Inventarios' AND nombre_item = N'Repartir existencia por talla'
       AND ISNULL(permiso, N'') = N'';");
        // Tests subgrupo IS NULL, unlike permiso and icono, so an empty-string subgrupo is kept as
        // it is.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Existencias'
     WHERE modulo = N'Inventarios' AND nombre_item = N'Repartir existencia por talla'
       AND subgrupo IS NULL;");
        // Fills the icon only when none is set, so an icon changed later by hand survives a rerun.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/shopping_package.svg'
     WHERE modulo = N'Inventarios' AND nombre_item = N'Repartir existencia por talla'
       AND ISNULL(icono, N'') = N'';");
    }

    /// <summary>
    /// Agrega <c>Articulos.EsTelaPorRollo</c> y lo enciende en los artículos que ya tenían control
    /// por rollo en <c>TrazabilidadConfig</c>.
    /// </summary>
    internal static void V543_TelaPorRollo(SqlConnection c, SqlTransaction tx)
    {
        // NOT NULL with a default of 0 gives every existing article 0, which the following
        // conditional update then raises to 1 where roll control was on.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'EsTelaPorRollo') IS NULL
    ALTER TABLE dbo.Articulos ADD EsTelaPorRollo BIT NOT NULL CONSTRAINT DF_Articulos_EsTelaPorRollo DEFAULT(0);");

        // sp_executesql con el UPDATE adentro: así las columnas se resuelven al ejecutarlo y no al
        // compilar el lote, cuando pueden no existir todavía.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TrazabilidadConfig', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.TrazabilidadConfig', 'ControlPorRollo') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'EsTelaPorRollo') IS NOT NULL
    EXEC sp_executesql N'UPDATE a SET a.EsTelaPorRollo = 1
                           FROM dbo.Articulos a
                           JOIN dbo.TrazabilidadConfig t ON t.IdArticulo = a.IdArticulo
                          WHERE t.ControlPorRollo = 1 AND a.EsTelaPorRollo = 0;';");
    }

    /// <summary>
    /// Tesorería: su estructura en la base y los renglones del menú de Bancos para los depósitos
    /// al banco y las compras de saldo de recargas.
    /// </summary>
    internal static void V665_Tesoreria(SqlConnection c, SqlTransaction tx)
    {
        // SqlTesoreria runs before the menu check, so the treasury structure is created even on a
        // database without VistasPersonalizadas.
        Exec(c, tx, SqlTesoreria);
        // Without the menu table only the structure is added and no Bancos rows are seeded.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // The two rows share the module Bancos and differ in item, form, permission and the order
        // values 110 and 120.
        SembrarRenglonBancos(c, tx, "Bancos", "Depósitos al banco",
            "Bancos.FrmDepositosBanco", "CONSULTA", 110, null, "FUNC_BANCOS_DEPOSITO", null);
        SembrarRenglonBancos(c, tx, "Bancos", "Compras de saldo de recargas",
            "Bancos.FrmComprasSaldoRecargas", "CONSULTA", 120, null, "FUNC_BANCOS_COMPRA_SALDO", null);
    }

    /// <summary>
    /// Ejecuta los lotes que llevan la configuración del ticket al alcance global.
    /// </summary>
    internal static void V714_TicketEnGlobal(SqlConnection c, SqlTransaction tx)
    {
        // The batches run one by one in array order inside the same transaction. An exception in
        // any batch stops the loop and leaves the rest unrun.
        foreach (string lote in LotesTicketEnGlobal) Exec(c, tx, lote);
    }

    /// <summary>
    /// Sube a 40 s la espera de las recargas (<c>EmidaTimeoutSeconds</c>) donde quedó entre 1 y 39 s.
    /// Cada cambio se registra en AuditLog cuando la tabla existe.
    /// </summary>
    internal static void V721_TiemposEmida(SqlConnection c, SqlTransaction tx)
    {
        // Si la BD ya registra la versión 1.9.320.217, no se aplica.
        if (TablaExisteMig(c, tx, "DbVersion")
            && EscalarBool(c, tx, "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.DbVersion WHERE Version = N'1.9.320.217') THEN 1 ELSE 0 END;"))
            return;

        // Checked once before the loop, so both configuration tables either get audit rows or
        // neither does.
        bool conBitacora = TablaExisteMig(c, tx, "AuditLog");
        // La clave puede estar en cualquiera de las dos tablas de configuración.
        foreach (var (tabla, conAlcance) in new[] { ("ConfiguracionSistemaScope", true), ("ConfiguracionSistema", false) })
        {
            // Either table may be missing, and the loop skips only that one and goes on to the
            // other.
            if (!TablaExisteMig(c, tx, tabla)) continue;
            // This is SQL text, not a value: it is concatenated into the audit message. For a
            // scoped row with IdTienda 5 and IdCaja NULL it gives " (tienda 5, caja todas)"; the
            // unscoped table always gives " (todas las cajas)".
            string alcance = conAlcance
                ? "N' (tienda ' + ISNULL(CAST(t.IdTienda AS NVARCHAR(20)), N'todas') + N', caja ' "
                  + "+ ISNULL(CAST(t.IdCaja AS NVARCHAR(20)), N'todas') + N')'"
                : "N' (todas las cajas)'";
            // The OUTPUT list must fill all three columns of @subidas. The unscoped table has no
            // store or register columns, so typed NULLs take their place.
            string aliasAlcance = conAlcance ? "deleted.IdTienda, deleted.IdCaja" : "CAST(NULL AS INT), CAST(NULL AS INT)";
            // Adds one AuditLog insert per row captured in @subidas. When nothing was raised, the
            // table variable is empty and no audit row is written.
            string bitacora = conBitacora
                ? "\r\nINSERT INTO dbo.AuditLog (Fecha, Categoria, Accion, EntidadTipo, EntidadId, Severidad, Detalle, Origen)\r\n"
                  + "SELECT dbo.fn_HoraLocal(), N'Configuracion', N'EmidaEsperaRecargasSubida', N'Configuracion', "
                  + "N'EmidaTimeoutSeconds', N'Info',\r\n"
                  + "       N'La espera de las recargas pasó de ' + t.Antes + N' s a 40 s, la que pide la "
                  + "especificación de Emida (pág. 9)' + " + alcance + " + N'. (V721)',\r\n"
                  + "       N'V721'\r\n"
                  + "  FROM @subidas t;"
                : "";
            // The table name comes only from the fixed array above. Trimmed values that cast to an
            // integer from 1 to 39 become 40. For example ' 25 ' is raised and logged as "25",
            // while '0', '45' or 'abc' (TRY_CAST gives NULL) are left alone. deleted.Valor holds
            // the value before the update.
            Exec(c, tx, $@"
DECLARE @subidas TABLE (IdTienda INT NULL, IdCaja INT NULL, Antes NVARCHAR(50) NULL);
UPDATE dbo.{tabla} SET Valor = N'40'
OUTPUT {aliasAlcance}, LEFT(LTRIM(RTRIM(deleted.Valor)), 50) INTO @subidas
 WHERE Clave = N'EmidaTimeoutSeconds'
   AND TRY_CAST(LTRIM(RTRIM(Valor)) AS INT) BETWEEN 1 AND 39;{bitacora}");
        }
    }

    /// <summary>
    /// Tiempo de orden por artículo y por línea de comanda, y tiempo de llamado por comanda.
    /// </summary>
    internal static void V593_TiemposOrdenado(SqlConnection c, SqlTransaction tx)
    {
        // A single batch with three independent guards: each table that exists and lacks its
        // column gets a nullable TINYINT, and missing tables are skipped.
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','TiempoOrden') IS NULL
    ALTER TABLE dbo.Articulos ADD TiempoOrden TINYINT NULL;
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','TiempoOrden') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD TiempoOrden TINYINT NULL;
IF OBJECT_ID(N'dbo.MaestroComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','TiempoLlamado') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD TiempoLlamado TINYINT NULL;", c, tx);
        // Runs in the caller's transaction through the command's bound connection and transaction.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Agrega la tienda a Facturas.
    /// </summary>
    internal static void V590_FacturasIdTienda(SqlConnection c, SqlTransaction tx)
    {
        // The column is nullable, so existing invoices keep a NULL store.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','IdTienda') IS NULL
    ALTER TABLE dbo.Facturas ADD IdTienda INT NULL;");
    }

    /// <summary>Cola del timbrado pendiente de nómina.</summary>
    internal static void V681_TimbradoNominaPendiente(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, DdlTimbradoNominaPendiente);

    /// <summary>
    /// La vista de traspasos en camino en el menú de Inventarios, con su permiso, subgrupo e icono.
    /// </summary>
    internal static void V502_MenuTraspasosEnCamino(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table nothing is seeded and the method ends quietly.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // The row is looked up only by nombre_vista, so a row renamed in module or item but
        // keeping TraspasosEnCamino is not inserted again.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'TraspasosEnCamino')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Inventarios',N'Traspasos en camino',N'TraspasosEnCamino',N'Transferencias',
            N'EDICION',1,9,118,N'FrmTraspasosEnCamino',N'FrmTraspasosEnCamino');");
        // The three follow-up updates fill only empty values, so settings changed by an
        // administrator survive every rerun.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_INV_TRANSFERENCIA'
     WHERE nombre_vista = N'TraspasosEnCamino' AND ISNULL(permiso, N'') = N'';");
        // Puts the item under the Existencias subgroup, the same one used above for the size stock
        // split.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Existencias'
     WHERE nombre_vista = N'TraspasosEnCamino' AND subgrupo IS NULL;");
        // Fills the icon only when it is NULL or empty.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/shopping_delivery.svg'
     WHERE nombre_vista = N'TraspasosEnCamino' AND ISNULL(icono, N'') = N'';");
    }

    /// <summary>
    /// Cantidades recibida y de merma en el detalle del traspaso, fechas de envío y de recepción
    /// en el traspaso, y el índice de los traspasos enviados.
    /// </summary>
    internal static void V501_TransitoDelTraspaso(SqlConnection c, SqlTransaction tx)
    {
        // Nullable, so transfers received before this column existed read as NULL and not as zero
        // received.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleTransferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleTransferencias','CantidadRecibida') IS NULL
    ALTER TABLE dbo.DetalleTransferencias ADD CantidadRecibida DECIMAL(18,4) NULL;");
        // Shrinkage is a separate nullable quantity next to the received quantity, with the same
        // DECIMAL(18,4) precision.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleTransferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma') IS NULL
    ALTER TABLE dbo.DetalleTransferencias ADD CantidadMerma DECIMAL(18,4) NULL;");
        // Both dates are nullable DATETIME, so older transfers have no send or receive time.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Transferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Transferencias','FechaEnvio') IS NULL
    ALTER TABLE dbo.Transferencias ADD FechaEnvio DATETIME NULL;");
        // Stays NULL until a transfer is received.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Transferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Transferencias','FechaRecepcion') IS NULL
    ALTER TABLE dbo.Transferencias ADD FechaRecepcion DATETIME NULL;");
        // The filtered index holds only rows whose Estatus is 'Enviada', keyed by destination
        // warehouse and date. Its filter names Estatus, so creation is skipped when that column is
        // missing, and also when an index with this name exists.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Transferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Transferencias','Estatus') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_Transferencias_EnCamino'
                     AND object_id = OBJECT_ID(N'dbo.Transferencias'))
    CREATE NONCLUSTERED INDEX IX_Transferencias_EnCamino
        ON dbo.Transferencias (IdAlmacenDestino, Fecha) WHERE Estatus = 'Enviada';");
    }

    /// <summary>
    /// Tablas del traspaso por artículo genérico: los genéricos por categoría y las capas de su
    /// composición, con sus índices.
    /// </summary>
    internal static void V466_TraspasoPorArticuloGenerico(SqlConnection c, SqlTransaction tx)
    {
        // The composite key allows one generic article in many categories but only one row per
        // pair. IdAlmacenOrigen NULL means any warehouse, as the inline comment states.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosGenericos','U') IS NULL
CREATE TABLE dbo.ArticulosGenericos (
    IdArticuloGenerico  INT NOT NULL,
    -- La categoría de la que puede salir mercancía. Es el CANDADO del módulo: sin ella cualquier
    -- artículo del catálogo podría disolverse en el genérico de un escaneo.
    IdCategoria         INT NOT NULL,
    -- El almacén desde el que se permite convertir. NULL = cualquiera. Existe porque la conversión
    -- tiene sentido saliendo de la BODEGA y no al revés: convertir en el piso volvería a mezclar
    -- lo que ya está mezclado.
    IdAlmacenOrigen     INT NULL,
    Activo              BIT NOT NULL CONSTRAINT DF_ArtGen_Activo DEFAULT(1),
    FechaAlta           DATETIME NOT NULL CONSTRAINT DF_ArtGen_Fecha DEFAULT(GETDATE()),
    CONSTRAINT PK_ArticulosGenericos PRIMARY KEY (IdArticuloGenerico, IdCategoria)
);");
        // Created only after the table exists. It covers lookups by category and includes the
        // generic id and Activo, so they are read without touching the table.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosGenericos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_ArticulosGenericos_Categoria'
                     AND object_id = OBJECT_ID(N'dbo.ArticulosGenericos'))
    CREATE INDEX IX_ArticulosGenericos_Categoria
        ON dbo.ArticulosGenericos (IdCategoria) INCLUDE (IdArticuloGenerico, Activo);");

        // Each row is one layer: a real article placed into a generic in one warehouse, with its
        // starting quantity, remaining quantity and frozen unit cost.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.GenericoComposicion','U') IS NULL
CREATE TABLE dbo.GenericoComposicion (
    IdComposicion       INT IDENTITY(1,1) NOT NULL,
    IdArticuloGenerico  INT NOT NULL,
    IdAlmacen           INT NOT NULL,
    -- El artículo REAL que se disolvió aquí. Es lo único que permite deshacer la conversión.
    IdArticuloReal      INT NOT NULL,
    -- Lo que ENTRÓ con esta capa. No se toca nunca: es el histórico del traspaso.
    CantidadInicial     DECIMAL(18,4) NOT NULL,
    -- Lo que QUEDA hoy. Baja al vender el genérico y al regresarlo a la bodega.
    CantidadRestante    DECIMAL(18,4) NOT NULL,
    -- Costo unitario CONGELADO, igual que ComisionesDevengadas congela su tarifa: si se recalculara
    -- al leer, el costo de un traspaso viejo cambiaría solo cada vez que entra una compra nueva.
    CostoUnitario       DECIMAL(18,4) NOT NULL CONSTRAINT DF_GenComp_Costo DEFAULT(0),
    FechaEntrada        DATETIME NOT NULL CONSTRAINT DF_GenComp_Fecha DEFAULT(GETDATE()),
    -- Contra qué documento entró. Sin esto la reversa del traspaso tendría que adivinar por el
    -- texto del motivo, que es libre y editable (misma lección que la V381 en caja).
    IdDocumento         INT NULL,
    OrigenDocumento     NVARCHAR(30) NULL,
    IdUsuario           INT NULL,
    CONSTRAINT PK_GenericoComposicion PRIMARY KEY (IdComposicion)
);");
        // Filtered to layers with CantidadRestante > 0, so spent layers drop out. The key orders
        // layers per generic and warehouse by FechaEntrada, with IdComposicion breaking ties
        // between layers that entered at the same time.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.GenericoComposicion','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_GenericoComposicion_Vivas'
                     AND object_id = OBJECT_ID(N'dbo.GenericoComposicion'))
    CREATE INDEX IX_GenericoComposicion_Vivas
        ON dbo.GenericoComposicion (IdArticuloGenerico, IdAlmacen, FechaEntrada, IdComposicion)
        INCLUDE (IdArticuloReal, CantidadRestante, CostoUnitario)
        WHERE CantidadRestante > 0;");
        // Finds the layers that came from one source document by OrigenDocumento and IdDocumento.
        // Layers with NULL values are indexed as well.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.GenericoComposicion','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_GenericoComposicion_Documento'
                     AND object_id = OBJECT_ID(N'dbo.GenericoComposicion'))
    CREATE INDEX IX_GenericoComposicion_Documento
        ON dbo.GenericoComposicion (OrigenDocumento, IdDocumento);");
    }

    /// <summary>
    /// Las DOS pantallas del módulo de genéricos en el menú, con su permiso, subgrupo e icono.
    /// Las filas se siembran solo si la vista no existe.
    /// </summary>
    internal static void V467_MenuTraspasoGenerico(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table neither screen is seeded.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // The transfer screen goes under Inventarios with order values 9 and 135. It is inserted
        // only if no row has this nombre_vista.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'TraspasoGenerico')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Inventarios',N'Traspaso genérico',N'TraspasoGenerico',N'GenericoComposicion',
            N'EDICION',1,9,135,N'FrmTraspasoGenerico',N'FrmTraspasoGenerico');");
        // The catalog screen goes under Catálogos with order values 145 and 240, and its own
        // nombre_vista guard.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'ArticulosGenericos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Artículos genéricos',N'ArticulosGenericos',N'ArticulosGenericos',
            N'EDICION',1,145,240,N'FrmArticulosGenericos',N'FrmArticulosGenericos');");
        // Both screens share the transfer permission, set only where permiso is empty.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_INV_TRANSFERENCIA'
     WHERE nombre_vista IN (N'TraspasoGenerico', N'ArticulosGenericos')
       AND ISNULL(permiso, N'') = N'';");
        // The two screens get different subgroups, so each subgrupo update names one view.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Compuestos y rollos'
     WHERE nombre_vista = N'TraspasoGenerico' AND subgrupo IS NULL;");
        // Like the others, it fills the subgroup only while it is NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Del negocio'
     WHERE nombre_vista = N'ArticulosGenericos' AND subgrupo IS NULL;");
        // These icon paths use %20 where the other methods use a space, and are stored exactly as
        // written.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon%20builder/shopping_delivery.svg'
     WHERE nombre_vista = N'TraspasoGenerico' AND ISNULL(icono, N'') = N'';");
        // Sets the icon only when none is set yet.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon%20builder/shopping_box.svg'
     WHERE nombre_vista = N'ArticulosGenericos' AND ISNULL(icono, N'') = N'';");
    }

    /// <summary>Los traspasos entre cajas y sus tablas.</summary>
    internal static void V701_TraspasosCaja(SqlConnection c, SqlTransaction tx)
    {
        // SqlTraspasosCaja runs before the permissions are seeded, inside the same transaction.
        Exec(c, tx, SqlTraspasosCaja);
        // Los DOS permisos, anclados al del movimiento que ya tenía cada lado
        SembrarPermisoAnclado(c, tx, "FUNC_CAJA_TRASPASO_ENVIAR",  "FUNC_RETIRO_CAJA", "Caja");
        // The receiving side is anchored to FUNC_MOV_CAJA, while the sending side above uses
        // FUNC_RETIRO_CAJA.
        SembrarPermisoAnclado(c, tx, "FUNC_CAJA_TRASPASO_RECIBIR", "FUNC_MOV_CAJA",    "Caja");
    }

    /// <summary>
    /// Las llaves de las tablas de traspasos entre cajas.
    /// </summary>
    internal static void V702_TraspasosCajaLlaves(SqlConnection c, SqlTransaction tx)
    {
        // Runs the keys batch on its own, apart from the tables created earlier by
        // SqlTraspasosCaja.
        Exec(c, tx, SqlTraspasosCajaLlaves);
    }

    /// <summary>
    /// La vista de traspasos entre cajas en el menú de Cajas, con su permiso, subgrupo e icono.
    /// La fila se siembra solo si no existe ya por nombre de vista, formulario o renglón.
    /// </summary>
    internal static void V705_MenuTraspasosCaja(SqlConnection c, SqlTransaction tx)
    {
        // Stops when the menu table is missing, before any of the dynamic updates below.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Any of four matches blocks the insert: the view name, the form name bare or with any
        // namespace (through LIKE), or the Cajas module and item. orden_modulo copies the largest
        // value among active Cajas rows, or 2 if there are none.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'TraspasosCaja'
                   OR formulario_consulta IN (N'Cajas.FrmTraspasosCaja', N'FrmTraspasosCaja')
                   OR formulario_consulta LIKE N'%.FrmTraspasosCaja'
                   OR (modulo = N'Cajas' AND nombre_item = N'Traspasos entre cajas'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Cajas', N'Traspasos entre cajas', N'TraspasosCaja', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Cajas' AND activo = 1), 2),
           115, N'Cajas.FrmTraspasosCaja', NULL;");

        // sp_executesql: la columna opcional se resuelve al ejecutar y no al compilar el lote.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_MOV_CAJA''
                          WHERE nombre_vista = N''TraspasosCaja'' AND ISNULL(permiso, N'''') = N''''';");
        // Inside sp_executesql each quote is doubled, so N''Movimientos y cortes'' arrives as a
        // normal string literal. The subgroup is filled only while NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Movimientos y cortes''
                          WHERE nombre_vista = N''TraspasosCaja'' AND subgrupo IS NULL';");
        // Fills the icon only when it is empty, resolving the column at run time like the two
        // updates above.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_money.svg''
                          WHERE nombre_vista = N''TraspasosCaja'' AND ISNULL(icono, N'''') = N''''';");
    }

    /// <summary>
    /// El CORTE delimitado por FOLIO: la venta al abrir y la venta al cerrar el turno en CorteCaja.
    /// </summary>
    internal static void V453_TurnoDelimitadoPorFolio(SqlConnection c, SqlTransaction tx)
    {
        // Both columns are added inside one block guarded by the table's existence. Each column is
        // checked on its own, so a database that has only one of them gets the other.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.CorteCaja','IdVentaAlAbrir') IS NULL
        ALTER TABLE dbo.CorteCaja ADD IdVentaAlAbrir INT NULL;
    IF COL_LENGTH('dbo.CorteCaja','IdVentaAlCerrar') IS NULL
        ALTER TABLE dbo.CorteCaja ADD IdVentaAlCerrar INT NULL;
END");
    }
}

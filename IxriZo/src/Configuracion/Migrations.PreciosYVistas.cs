using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones incrementales de la base.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Fecha is stored in UTC through SYSUTCDATETIME, while BitacoraPrecios uses local GETDATE, so
    /// reports that cross both logs have to convert one of them.
    /// </summary>
    internal static void V264_BitacoraComandaAcciones(SqlConnection c, SqlTransaction tx)
    {
        // Tabla nueva: guarda cada eliminación, cancelación de renglón, devolución y
        // cancelación de comanda en cocina.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BitacoraComandaAcciones','U') IS NULL
CREATE TABLE dbo.BitacoraComandaAcciones (
    IdAccion    INT IDENTITY(1,1) PRIMARY KEY,
    Fecha       DATETIME2      NOT NULL CONSTRAINT DF_BitComAcc_Fecha DEFAULT (SYSUTCDATETIME()),
    Accion      NVARCHAR(24)   NOT NULL,   -- Eliminada / Cancelada / Devuelta / ComandaCancelada
    IdComanda   INT            NULL,
    IdDetalle   INT            NULL,
    IdArticulo  INT            NULL,
    Articulo    NVARCHAR(200)  NULL,
    Cantidad    DECIMAL(18,3)  NULL,
    Importe     DECIMAL(18,2)  NULL,
    Motivo      NVARCHAR(400)  NULL,
    Referencia  NVARCHAR(120)  NULL,       -- mesa / tipo de servicio
    IdMesero    INT            NULL,
    IdUsuario   INT            NULL,        -- quién ejecutó la acción
    IdAutoriza  INT            NULL,        -- supervisor que autorizó (si se pidió)
    IdTienda    INT            NULL,
    IdCaja      INT            NULL
);");
        // This is a separate batch, guarded both by the table existing and by the index name, so
        // it can run again on a base that already has the table or the index.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BitacoraComandaAcciones','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_BitComAcc_Fecha_Accion'
                     AND object_id = OBJECT_ID('dbo.BitacoraComandaAcciones'))
CREATE INDEX IX_BitComAcc_Fecha_Accion
    ON dbo.BitacoraComandaAcciones (Fecha DESC, Accion);");
    }

    /// <summary>
    /// Precio por mesa y por comanda.
    ///
    /// Se guarda la lista de precios en la mesa y en la comanda. Es compatible:
    /// NULL = comportamiento de siempre.
    /// </summary>
    internal static void V265_PrecioPorMesa(SqlConnection c, SqlTransaction tx)
    {
        // Each column is added only if its table exists and the column is missing. Existing rows
        // get NULL, which keeps the previous behaviour.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Mesas','U') IS NOT NULL AND COL_LENGTH('dbo.Mesas','IdListaPrecio') IS NULL
    ALTER TABLE dbo.Mesas ADD IdListaPrecio INT NULL;");

        Exec(c, tx, @"
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','IdListaPrecio') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdListaPrecio INT NULL;");
    }

    /// <summary>
    /// Plataformas de delivery (Rappi, Uber Eats, DiDi Food…).
    ///
    /// Una plataforma es UNA lista de precios + su comisión; la comanda guarda la plataforma
    /// elegida.
    /// </summary>
    internal static void V266_PlataformasDelivery(SqlConnection c, SqlTransaction tx)
    {
        // ComisionPct defaults to 0 and new platforms start active.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PlataformasDelivery','U') IS NULL
CREATE TABLE dbo.PlataformasDelivery (
    IdPlataforma  INT IDENTITY(1,1) PRIMARY KEY,
    Nombre        NVARCHAR(80)  NOT NULL,
    IdListaPrecio INT           NULL,
    ComisionPct   DECIMAL(9,4)  NOT NULL CONSTRAINT DF_PlatDel_Comision DEFAULT (0),
    Activo        BIT           NOT NULL CONSTRAINT DF_PlatDel_Activo    DEFAULT (1)
);");

        // This is NULL for orders not placed through a platform.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','IdPlataformaDelivery') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdPlataformaDelivery INT NULL;");
    }

    /// <summary>
    /// Foto del cliente, guardada junto al cliente.
    /// </summary>
    internal static void V267_ClientesFoto(SqlConnection c, SqlTransaction tx)
    {
        // The photo is stored in the Clientes row itself, as VARBINARY(MAX).
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL AND COL_LENGTH('dbo.Clientes','Foto') IS NULL
    ALTER TABLE dbo.Clientes ADD Foto VARBINARY(MAX) NULL;");
    }

    /// <summary>
    /// HISTORIAL DE PRECIOS — bitácora de cada cambio de precio: quién lo hizo, desde dónde
    /// y de cuánto a cuánto.
    /// </summary>
    internal static void V268_BitacoraPrecios(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraPrecios', N'U') IS NULL
CREATE TABLE dbo.BitacoraPrecios (
    Id              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BitacoraPrecios PRIMARY KEY,
    Fecha           DATETIME          NOT NULL CONSTRAINT DF_BitacoraPrecios_Fecha DEFAULT (GETDATE()),
    Lote            NVARCHAR(40)      NOT NULL,
    IdArticulo      INT               NOT NULL,
    Clave           NVARCHAR(50)      NULL,
    IdListaPrecio   INT               NULL,
    NivelPrecio     INT               NULL,
    PrecioAnterior  DECIMAL(18,4)     NULL,
    PrecioNuevo     DECIMAL(18,4)     NULL,
    Origen          NVARCHAR(20)      NULL,
    IdUsuario       INT               NULL,
    Usuario         NVARCHAR(50)      NULL,
    IdCaja          INT               NULL,
    IdTienda        INT               NULL,
    Equipo          NVARCHAR(120)     NULL
);");

        // Lote junta los renglones de un mismo guardado.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraPrecios', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BitacoraPrecios_Lote' AND object_id=OBJECT_ID(N'dbo.BitacoraPrecios'))
    CREATE INDEX IX_BitacoraPrecios_Lote ON dbo.BitacoraPrecios (Lote);");

        // Descending on Fecha matches reading the newest changes first.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraPrecios', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BitacoraPrecios_Fecha' AND object_id=OBJECT_ID(N'dbo.BitacoraPrecios'))
    CREATE INDEX IX_BitacoraPrecios_Fecha ON dbo.BitacoraPrecios (Fecha DESC);");
    }

    /// <summary>
    /// Agrega el módulo "Actualizar precios" al menú de Artículos, protegido con el permiso
    /// FUNC_ART_EDITAR_PRECIO.
    /// </summary>
    internal static void V269_MenuModuloPrecios(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table, this migration does nothing.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        // The insert is keyed on module and item name, so running it again does not add a second
        // row.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Actualizar precios')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Artículos',N'Actualizar precios',N'ModuloPrecios',N'Precios',N'EDICION',1,2,60,N'FrmModuloPrecios',N'FrmModuloPrecios');");

        // A permission that is already set is kept; only a NULL or blank one is filled in.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_ART_EDITAR_PRECIO'
     WHERE modulo=N'Artículos' AND nombre_item=N'Actualizar precios'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso))='');");
    }

    /// <summary>
    /// Historial de precio + precio neto, y reporte de cambios.
    ///
    /// Agrega PrecioNetoAnterior / PrecioNetoNuevo a la bitácora y el renglón de menú
    /// "Cambios de precio", con el mismo permiso FUNC_ART_EDITAR_PRECIO.
    /// </summary>
    internal static void V270_HistorialPrecioNeto(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraPrecios',N'U') IS NOT NULL AND COL_LENGTH('dbo.BitacoraPrecios','PrecioNetoAnterior') IS NULL
    ALTER TABLE dbo.BitacoraPrecios ADD PrecioNetoAnterior DECIMAL(18,4) NULL;");

        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraPrecios',N'U') IS NOT NULL AND COL_LENGTH('dbo.BitacoraPrecios','PrecioNetoNuevo') IS NULL
    ALTER TABLE dbo.BitacoraPrecios ADD PrecioNetoNuevo DECIMAL(18,4) NULL;");

        // The two columns are added before this check, so the log gains them even on a base
        // without the menu table.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Artículos' AND nombre_item=N'Cambios de precio')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Artículos',N'Cambios de precio',N'CambiosPrecio',N'BitacoraPrecios',N'CONSULTA',1,2,61,N'FrmReporteCambiosPrecio',NULL);");

        // This follows the same rule as V269: an existing non-blank permission is not overwritten.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_ART_EDITAR_PRECIO'
     WHERE modulo=N'Artículos' AND nombre_item=N'Cambios de precio'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso))='');");
    }

    /// <summary>
    /// Mueve los dos renglones de precios al módulo Precios (orden 4, renglones 5 y 6).
    ///
    /// Si en Precios ya existe otro renglón con el mismo nombre_item, el renglón que se iba a
    /// mover se desactiva en lugar de moverse, para no chocar con la llave única.
    /// </summary>
    internal static void V271_MoverMenuPrecios(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        // If the menu is already consolidated, nothing is changed.
        if (MenuYaConsolidado(c, tx))
        {
            return;
        }

        // This must run before the two moves. A row whose nombre_item already exists under Precios
        // with another id is deactivated and left in its old module. The moves below skip that
        // same case, so the unique key is never hit.
        Exec(c, tx, @"
UPDATE v
   SET v.activo = 0
  FROM dbo.VistasPersonalizadas v
 WHERE v.nombre_vista IN (N'ModuloPrecios', N'CambiosPrecio')
   AND v.modulo <> N'Precios'
   -- Las filas se distinguen por ID y NO por nombre_vista: las dos que colisionan pueden
   -- llamarse IGUAL en modulos distintos (es justo el caso de 'ModuloPrecios'), y comparando
   -- por nombre el guard no encontraba a su homonimo, dejaba pasar el UPDATE y la migracion
   -- reventaba igual. El id es lo unico que separa dos renglones de esta tabla.
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas d
                WHERE d.modulo = N'Precios'
                  AND d.nombre_item = v.nombre_item
                  AND d.id <> v.id);");

        // This only moves rows with no namesake under Precios. The check compares ids, so the row
        // being moved does not block itself.
        Exec(c, tx, @"
UPDATE v
   SET v.modulo = N'Precios', v.orden_modulo = 4, v.orden_item = 5
  FROM dbo.VistasPersonalizadas v
 WHERE v.nombre_vista = N'ModuloPrecios'
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas d
                    WHERE d.modulo = N'Precios'
                      AND d.nombre_item = v.nombre_item
                      AND d.id <> v.id);");

        Exec(c, tx, @"
UPDATE v
   SET v.modulo = N'Precios', v.orden_modulo = 4, v.orden_item = 6
  FROM dbo.VistasPersonalizadas v
 WHERE v.nombre_vista = N'CambiosPrecio'
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas d
                    WHERE d.modulo = N'Precios'
                      AND d.nombre_item = v.nombre_item
                      AND d.id <> v.id);");
    }

    /// <summary>
    /// Unificar los módulos "Movimientos de Inventario" en una sola entrada de menú.
    ///
    /// Las comparaciones llevan collation explícita (Latin1_General_CI_AI) y los duplicados se
    /// distinguen por %%physloc%%: de cada nombre_item repetido sobrevive la primera fila.
    /// </summary>
    internal static void V272_UnificarMovimientosInventario(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        if (MenuYaConsolidado(c, tx))
        {
            return;
        }

        // Duplicates are deleted before the rename. Otherwise renaming several variants to the
        // same module name would leave repeated nombre_item values. The row kept is the one with
        // the lowest %%physloc%%.
        Exec(c, tx, @"
DELETE v
  FROM dbo.VistasPersonalizadas v
 WHERE ( (v.modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
          AND v.modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%')
         OR v.modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario' )
   AND EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas v2
         WHERE ( (v2.modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
                  AND v2.modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%')
                 OR v2.modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario' )
           AND v2.nombre_item COLLATE Latin1_General_CI_AI = v.nombre_item COLLATE Latin1_General_CI_AI
           AND v2.%%physloc%% < v.%%physloc%%);");

        // The accent- and case-insensitive match catches spellings such as "movimientos de
        // inventario" or "Movimientos de Inventário", but leaves the exact name alone.
        Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas
   SET modulo = N'Movimientos de Inventario'
 WHERE modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
   AND modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%'
   AND modulo COLLATE Latin1_General_CI_AI <> N'Movimientos de Inventario';");

        // This runs after the rename, so every row of the unified module gets orden_modulo 10.
        Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario';");
    }

    /// <summary>
    /// Vuelve a aplicar la unificación de "Movimientos de Inventario" en las bases donde la
    /// versión anterior no se completó.
    /// </summary>
    internal static void V273_UnificarMovInventarioBulletproof(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        // This is the same early exit as in V271 and V272.
        if (MenuYaConsolidado(c, tx))
        {
            return;
        }

        // Quita los duplicados: conserva la primera fila física de cada nombre_item.
        Exec(c, tx, @"
DELETE v
  FROM dbo.VistasPersonalizadas v
 WHERE ( (v.modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
          AND v.modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%')
         OR v.modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario' )
   AND EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas v2
         WHERE ( (v2.modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
                  AND v2.modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%')
                 OR v2.modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario' )
           AND v2.nombre_item COLLATE Latin1_General_CI_AI = v.nombre_item COLLATE Latin1_General_CI_AI
           AND v2.%%physloc%% < v.%%physloc%%);");

        // Normaliza el nombre del módulo.
        Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas
   SET modulo = N'Movimientos de Inventario'
 WHERE modulo COLLATE Latin1_General_CI_AI LIKE N'%movimiento%'
   AND modulo COLLATE Latin1_General_CI_AI LIKE N'%inventario%'
   AND modulo COLLATE Latin1_General_CI_AI <> N'Movimientos de Inventario';");

        // Y su posición en el menú.
        Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas SET orden_modulo = 10
 WHERE modulo COLLATE Latin1_General_CI_AI = N'Movimientos de Inventario';");
    }

    /// <summary>
    /// Nivel de precio y lista de precios con que se vendió cada renglón.
    /// </summary>
    internal static void V274_DetalleVentasNivelLista(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "DetalleVentas"))
        {
            return;
        }

        // Each column is checked on its own, so a base that has only one of them gets the other.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','NivelPrecio') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD NivelPrecio INT NULL;
IF COL_LENGTH('dbo.DetalleVentas','IdListaPrecio') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD IdListaPrecio INT NULL;");
    }

    /// <summary>
    /// Filtros que la base IMPONE a cada vista del menú (JSON).
    /// </summary>
    internal static void V275_VistasFiltrosFijos(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        // The column is nullable, so existing views get no imposed filters.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','filtros_fijos') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD filtros_fijos NVARCHAR(MAX) NULL;");
    }

    /// <summary>
    /// Control de QUÉ VE cada renglón del menú (JSON), para que varias vistas compartan la misma
    /// ventana con controles distintos.
    ///
    /// filtros_fijos (275) sigue siendo lo que la base IMPONE; esto es lo que la ventana MUESTRA.
    /// </summary>
    internal static void V276_VistasControlesUi(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','controles_ui') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD controles_ui NVARCHAR(MAX) NULL;");
    }

    /// <summary>
    /// El nombre_vista del corte de caja estaba mal: la vista es "vwCorteCaja", no "CortesCaja".
    /// </summary>
    internal static void V277_FixNombreVistaCorteCaja(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        // Only the exact old value is matched, so running this again changes nothing.
        Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas
   SET nombre_vista = N'vwCorteCaja'
 WHERE modulo = N'Cortes' AND nombre_item = N'Corte de Caja' AND nombre_vista = N'CortesCaja';");
    }

    /// <summary>
    /// CLAVE ESTABLE de la opción del menú.
    ///
    /// El nombre_item se REPITE entre módulos, así que no sirve de ancla. La clave se deriva de
    /// (módulo, opción) y es única.
    /// </summary>
    internal static void V278_VistasClaveEstable(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            return;
        }

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','clave') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD clave NVARCHAR(60) NULL;");

        // Claves que ya existen: se respetan y no se recalculan.
        System.Collections.Generic.HashSet<string> usadas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Blank or whitespace-only keys are not counted as used; those rows are picked up below as
        // pending.
        using (var s1 = new SqlCommand(
            "SELECT clave FROM dbo.VistasPersonalizadas WHERE clave IS NOT NULL AND LTRIM(RTRIM(clave)) <> ''",
            c, tx))
        using (var r1 = s1.ExecuteReader())
        {
            while (r1.Read()) usadas.Add(r1.GetString(0));
        }

        // Se derivan en la app, con VistasClaveHelper.GenerarClave, las claves que faltan.
        var pend = new List<(int Id, string Mod, string Itm)>();
        // This uses the same blank test as above, so each row is either used or pending, never
        // both.
        using (var s2 = new SqlCommand(
            "SELECT id, modulo, nombre_item FROM dbo.VistasPersonalizadas " +
            "WHERE clave IS NULL OR LTRIM(RTRIM(clave)) = ''", c, tx))
        using (var r2 = s2.ExecuteReader())
        {
            while (r2.Read())
                pend.Add((r2.GetInt32(0),
                          r2.IsDBNull(1) ? "" : r2.GetString(1),
                          r2.IsDBNull(2) ? "" : r2.GetString(2)));
        }
        // The pending rows are collected into a list before any UPDATE runs, because the reader
        // must be closed before another command can run on the same connection.
        foreach (var (id, mod, itm) in pend)
        {
            string k = VistasClaveHelper.GenerarClave(mod, itm);
            // Si la clave ya está usada, se hace única agregándole el id (sin pasar de 60).
            string final = k;
            // The set compares case-insensitively, so a key that differs from a used one only in
            // letter case is also treated as taken.
            if (usadas.Contains(final))
            {
                string suf = "_" + id;
                int max = 60 - suf.Length;
                // The id suffix keeps the key within the 60-character column by trimming the
                // derived key first. For example, with a 58-character key and id 123, the suffix
                // "_123" leaves room for 56 characters, giving 56 + 4 = 60.
                final = (k.Length > max ? k.Substring(0, max) : k) + suf;
            }
            // The final key is added to the set so that a later pending row with the same derived
            // key gets the suffix.
            usadas.Add(final);
            using (var p = new SqlCommand("UPDATE dbo.VistasPersonalizadas SET clave=@k WHERE id=@id", c, tx))
            {
                p.Parameters.AddWithValue("@k", final);
                p.Parameters.AddWithValue("@id", id);
                p.ExecuteNonQuery();
            }
        }

        // UNIQUE sobre las filas ya con clave.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_VistasPersonalizadas_clave'
               AND object_id = OBJECT_ID('dbo.VistasPersonalizadas'))
    CREATE UNIQUE INDEX UX_VistasPersonalizadas_clave
        ON dbo.VistasPersonalizadas(clave) WHERE clave IS NOT NULL;");
    }

    /// <summary>
    /// Vistas de reportes de inventario: pedido sugerido, estado de almacén, costo de
    /// existencias (promedio y último), existencias en cero y negativas, y precios de artículos.
    /// </summary>
    internal static void V279_VistasReportesInventario(SqlConnection c, SqlTransaction tx)
    {
        // If either table is missing, none of the inventory views are created.
        if (!TablaExisteMig(c, tx, "Articulos") || !TablaExisteMig(c, tx, "Existencias")) return;

        // The WHERE filters individual Existencias rows before grouping, so only the rows at or
        // below their minimum are summed. For example, with a minimum of 5, a maximum of 20 and a
        // stock of 3, Sugerido is 20 - 3 = 17.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_pedido_sugerido AS
SELECT a.Clave, a.Nombre, SUM(e.Existencia) AS Existencia,
       MIN(e.ExistenciaMinima) AS Minimo, MIN(e.ExistenciaMaxima) AS Maximo,
       (MIN(e.ExistenciaMaxima) - SUM(e.Existencia)) AS Sugerido
FROM dbo.Articulos a
JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
WHERE e.Existencia <= e.ExistenciaMinima
GROUP BY a.Clave, a.Nombre;");

        // Fisico is always 0 here. Articles with no Existencias rows still appear through the LEFT
        // JOIN, with a NULL Existencia.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_estado_almacen AS
SELECT a.Clave, a.Nombre, SUM(e.Existencia) AS Existencia, 0 AS Fisico
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre;");

        // The cost is a weighted average across rows, falling back from promedio to último to the
        // article cost. For example, 10 at 5 plus 30 at 7 gives (50 + 210) / 40 = 6.5. When the
        // stock totals 0, the division is avoided and the highest cost is shown instead.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_costo_existencias_promedio AS
SELECT a.Clave, a.Nombre, SUM(ISNULL(e.Existencia,0)) AS Existencia,
       CASE WHEN SUM(ISNULL(e.Existencia,0)) <> 0
            THEN SUM(ISNULL(e.Existencia,0) * ISNULL(e.CostoPromedio, ISNULL(e.CostoUltimo, a.Costo)))
                 / SUM(ISNULL(e.Existencia,0))
            ELSE MAX(ISNULL(e.CostoPromedio, ISNULL(e.CostoUltimo, a.Costo))) END AS CostoPromedio,
       SUM(ISNULL(e.Existencia,0) * ISNULL(e.CostoPromedio, ISNULL(e.CostoUltimo, a.Costo))) AS ValorTotal
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre;");

        // This is the same weighting as the view above, but the fallback order starts with
        // CostoUltimo.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_costo_existencias_ultimo AS
SELECT a.Clave, a.Nombre, SUM(ISNULL(e.Existencia,0)) AS Existencia,
       CASE WHEN SUM(ISNULL(e.Existencia,0)) <> 0
            THEN SUM(ISNULL(e.Existencia,0) * ISNULL(e.CostoUltimo, ISNULL(e.CostoPromedio, a.Costo)))
                 / SUM(ISNULL(e.Existencia,0))
            ELSE MAX(ISNULL(e.CostoUltimo, ISNULL(e.CostoPromedio, a.Costo))) END AS UltimoCosto,
       SUM(ISNULL(e.Existencia,0) * ISNULL(e.CostoUltimo, ISNULL(e.CostoPromedio, a.Costo))) AS ValorTotal
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre;");

        // An article with no Existencias rows sums to NULL, not 0, so the HAVING leaves it out of
        // this view.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_existencias_cero AS
SELECT a.Clave, a.Nombre, SUM(e.Existencia) AS Existencia
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre
HAVING SUM(e.Existencia) = 0;");

        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_existencias_negativas AS
SELECT a.Clave, a.Nombre, SUM(e.Existencia) AS Existencia
FROM dbo.Articulos a
LEFT JOIN dbo.Existencias e ON a.IdArticulo = e.IdArticulo
GROUP BY a.Clave, a.Nombre
HAVING SUM(e.Existencia) < 0;");

        // vw_precios_articulos solo se crea si no existe; una definición ya presente se respeta.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.vw_precios_articulos', N'V') IS NULL
    EXEC(N'CREATE VIEW dbo.vw_precios_articulos AS
SELECT Clave, Nombre, PrecioVenta, Costo
FROM dbo.Articulos
WHERE Activo = 1;');");
    }

    /// <summary>
    /// Funciones y vistas de reporte de ventas: ventas y utilidad por periodo, y ventas anuales.
    /// Excluyen las ventas canceladas; la utilidad usa el CostoUnitario del renglón.
    /// </summary>
    internal static void V280_TvfReportesVentas(SqlConnection c, SqlTransaction tx)
    {
        // If any of the three tables is missing, no function or view is created.
        if (!TablaExisteMig(c, tx, "DetalleVentas") || !TablaExisteMig(c, tx, "Ventas") || !TablaExisteMig(c, tx, "Articulos")) return;

        // BETWEEN includes both ends. A @FechaFin at midnight leaves out later sales on that day.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_ventas_periodo(@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE
AS RETURN
(
    SELECT a.Clave, a.Nombre, SUM(dv.Cantidad) AS Cantidad, SUM(dv.Total) AS Total
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND v.Cancelada = 0
    GROUP BY a.Clave, a.Nombre
);");

        // A NULL CostoUnitario counts as 0, so that row's whole Total counts as utilidad.
        Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_utilidad_periodo(@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE
AS RETURN
(
    SELECT a.Clave, a.Nombre, SUM(dv.Total) AS Venta,
           SUM(ISNULL(dv.CostoUnitario,0) * dv.Cantidad) AS Costo,
           SUM(dv.Total - (ISNULL(dv.CostoUnitario,0) * dv.Cantidad)) AS Utilidad
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND v.Cancelada = 0
    GROUP BY a.Clave, a.Nombre
);");

        // Cancelled sales are left out here as well, matching both functions.
        Exec(c, tx, @"CREATE OR ALTER VIEW dbo.vw_ventas_anuales AS
SELECT a.Clave, a.Nombre, YEAR(v.Fecha) AS Anio, SUM(dv.Cantidad) AS Cantidad, SUM(dv.Total) AS Total
FROM dbo.DetalleVentas dv
JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
WHERE v.Cancelada = 0
GROUP BY a.Clave, a.Nombre, YEAR(v.Fecha);");
    }
}

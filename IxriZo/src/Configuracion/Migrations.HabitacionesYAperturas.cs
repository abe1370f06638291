/*
 * Schema migration steps for a SQL Server database, each taking an open connection and its
 * transaction and passing SQL batches to Exec. Most steps probe the catalog first (OBJECT_ID,
 * COL_LENGTH, sys.indexes, NOT EXISTS), so running a step again skips work already done.
 * TablaExisteMig and DetectarCol are the shared probes; they run parameterized queries against the
 * dbo schema on the same connection and transaction. The V474 backfill does nothing unless
 * Pagos.AperturaId exists, and V472 is the step that adds that column. V471 likewise returns early
 * unless Habitaciones exists, and V443 creates that table.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Fiscal;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>
    /// Clave de Unidad del SAT en la tabla de unidades, con la clave sugerida para las
    /// unidades del sistema, y la bitácora de cambios de clave.
    /// </summary>
    internal static void V370_UnidadClaveSatYBitacora(SqlConnection c, SqlTransaction tx)
    {
        // Both spellings of the table name are tried in turn. When neither exists, tabla stays
        // null, which skips the new column and the key backfill, but the log table and menu entry
        // below are still handled.
        string? tabla = TablaExisteMig(c, tx, "Unidades") ? "Unidades"
                      : TablaExisteMig(c, tx, "unidades") ? "unidades"
                      : null;

        if (tabla != null)
        {
            // The new column is nullable, so existing unit rows keep no key until the update below
            // fills them.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tabla}','ClaveUnidadSAT') IS NULL
    ALTER TABLE dbo.[{tabla}] ADD ClaveUnidadSAT NVARCHAR(10) NULL;");

            // Only a name column is needed to match units to suggested keys; without one, the
            // column is added but left empty.
            string? colNombre = DetectarCol(c, tx, tabla, "Nombre", "nombre");
            if (colNombre != null)
            {
                // Each system unit becomes an (N'name', N'key') row in a VALUES list; single
                // quotes are doubled because the values are embedded as literals in the SQL text.
                string valores = string.Join(",\n    ",
                    ClaveUnidadSat.UnidadesDelSistema.Select(u =>
                        $"(N'{u.Item1?.Replace("'", "''")}', N'{u.Item2?.Replace("'", "''")}')"));

                // Only rows whose key is NULL or blank are filled, so keys already set are kept.
                // The stored name is trimmed before it is compared with the suggested names.
                Exec(c, tx, $@"
UPDATE t
   SET t.ClaveUnidadSAT = s.Clave
  FROM dbo.[{tabla}] t
  JOIN (VALUES
    {valores}
  ) AS s(Nombre, Clave)
    ON LTRIM(RTRIM(t.[{colNombre}])) = s.Nombre
 WHERE t.ClaveUnidadSAT IS NULL OR LTRIM(RTRIM(t.ClaveUnidadSAT)) = '';");
            }
        }

        // The log table is created even when no unit table was found; Fecha defaults to the server
        // time at insert.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraClaveUnidadSAT', N'U') IS NULL
CREATE TABLE dbo.BitacoraClaveUnidadSAT (
    Id             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BitacoraClaveUnidadSAT PRIMARY KEY,
    Fecha          DATETIME          NOT NULL CONSTRAINT DF_BitacoraClaveUnidadSAT_Fecha DEFAULT (GETDATE()),
    Lote           NVARCHAR(40)      NOT NULL,
    IdArticulo     INT               NOT NULL,
    Clave          NVARCHAR(50)      NULL,
    ClaveAnterior  NVARCHAR(10)      NULL,
    ClaveNueva     NVARCHAR(10)      NULL,
    Caso           NVARCHAR(20)      NULL,
    Origen         NVARCHAR(20)      NULL,
    IdUsuario      INT               NULL,
    Usuario        NVARCHAR(50)      NULL,
    IdCaja         INT               NULL,
    IdTienda       INT               NULL,
    Equipo         NVARCHAR(120)     NULL
);");

        // Index creation is guarded on the table existing and on the index name being absent for
        // that table.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraClaveUnidadSAT', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BitacoraClaveUnidadSAT_Lote' AND object_id=OBJECT_ID(N'dbo.BitacoraClaveUnidadSAT'))
    CREATE INDEX IX_BitacoraClaveUnidadSAT_Lote ON dbo.BitacoraClaveUnidadSAT (Lote);");

        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraClaveUnidadSAT', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BitacoraClaveUnidadSAT_Fecha' AND object_id=OBJECT_ID(N'dbo.BitacoraClaveUnidadSAT'))
    CREATE INDEX IX_BitacoraClaveUnidadSAT_Fecha ON dbo.BitacoraClaveUnidadSAT (Fecha DESC);");

        // The remaining steps register a menu/view entry, so they need the VistasPersonalizadas
        // table.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;

        // The entry is inserted only once, keyed by nombre_vista.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'ClavesUnidadSAT')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Artículos',N'Claves SAT por unidad',N'ClavesUnidadSAT',N'Articulos',N'EDICION',1,2,62,N'FrmClaveUnidadSat',N'FrmClaveUnidadSat');");

        // The permission is set only when the column exists and the entry has none, so a
        // permission already assigned is not overwritten.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_ART_EDITAR'
     WHERE nombre_vista=N'ClavesUnidadSAT'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso))='');");
    }

    /// <summary>Descuento general en cotizaciones y descuento/importes por renglón.</summary>
    internal static void V371_CotizacionDescuentos(SqlConnection c, SqlTransaction tx)
    {
        // Both header percentage columns are nullable, so existing quotes keep no general
        // discount.
        if (TablaExisteMig(c, tx, "Cotizaciones"))
        {
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Cotizaciones','DescuentoGeneralPct') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD DescuentoGeneralPct DECIMAL(7,4) NULL;");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Cotizaciones','DescuentoGeneralPctOtorgado') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD DescuentoGeneralPctOtorgado DECIMAL(7,4) NULL;");
        }

        // Three candidate names for the quote detail table are tried, and every one that exists
        // gets the same columns.
        foreach (string detalle in new[] { "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones" })
        {
            if (!TablaExisteMig(c, tx, detalle))
                continue;

            // A NOT NULL column added with DEFAULT(0) fills existing rows with 0. The constraint
            // name includes the table name, so it stays unique when more than one detail table
            // gets the column.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{detalle}','Descuento') IS NULL
    ALTER TABLE dbo.[{detalle}] ADD Descuento DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_{detalle}_Descuento DEFAULT(0);");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{detalle}','DescuentoPropio') IS NULL
    ALTER TABLE dbo.[{detalle}] ADD DescuentoPropio DECIMAL(18,2) NULL;");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{detalle}','Subtotal') IS NULL
    ALTER TABLE dbo.[{detalle}] ADD Subtotal DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_{detalle}_Subtotal DEFAULT(0);");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{detalle}','IVA') IS NULL
    ALTER TABLE dbo.[{detalle}] ADD IVA DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_{detalle}_IVA DEFAULT(0);");
        }
    }

    /// <summary>Habitaciones, estancias de huéspedes y la forma de pago "Cargo a habitación".</summary>
    internal static void V443_CargoHabitacion(SqlConnection c, SqlTransaction tx)
    {
        // Room numbers are unique through UX_Habitaciones_Numero; the index is created only if it
        // is not already there.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Habitaciones', N'U') IS NULL
CREATE TABLE dbo.Habitaciones (
    IdHabitacion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Habitaciones PRIMARY KEY,
    Numero       NVARCHAR(20)  NOT NULL,
    Descripcion  NVARCHAR(200) NULL,
    Activo       BIT           NOT NULL DEFAULT 1
);

IF OBJECT_ID(N'dbo.Habitaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_Habitaciones_Numero' AND object_id = OBJECT_ID('dbo.Habitaciones'))
    CREATE UNIQUE INDEX UX_Habitaciones_Numero ON dbo.Habitaciones(Numero);");

        // The stays table has a foreign key to Clientes, so it is created only when that table
        // exists.
        if (TablaExisteMig(c, tx, "Clientes"))
        {
            // The filtered unique index on IdHabitacion WHERE Status = 'Abierta' allows at most
            // one open stay per room, while any number of closed stays may exist.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstanciasHabitacion', N'U') IS NULL
CREATE TABLE dbo.EstanciasHabitacion (
    IdEstancia          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EstanciasHabitacion PRIMARY KEY,
    IdHabitacion        INT           NOT NULL,
    IdCliente           INT           NOT NULL,
    NombreHuesped       NVARCHAR(200) NOT NULL,
    FechaEntrada        DATETIME      NOT NULL DEFAULT GETDATE(),
    FechaSalidaEstimada DATE          NULL,
    FechaSalida         DATETIME      NULL,
    Status              NVARCHAR(10)  NOT NULL DEFAULT 'Abierta',
    IdUsuario           INT           NULL,
    FechaAlta           DATETIME      NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_EstanciasHabitacion_Habitacion FOREIGN KEY (IdHabitacion) REFERENCES dbo.Habitaciones(IdHabitacion),
    CONSTRAINT FK_EstanciasHabitacion_Cliente FOREIGN KEY (IdCliente) REFERENCES dbo.Clientes(IdCliente)
);

IF OBJECT_ID(N'dbo.EstanciasHabitacion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_EstanciasHabitacion_Abierta' AND object_id = OBJECT_ID('dbo.EstanciasHabitacion'))
    CREATE UNIQUE INDEX UX_EstanciasHabitacion_Abierta ON dbo.EstanciasHabitacion(IdHabitacion) WHERE Status = 'Abierta';

IF OBJECT_ID(N'dbo.EstanciasHabitacion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_EstanciasHabitacion_IdCliente' AND object_id = OBJECT_ID('dbo.EstanciasHabitacion'))
    CREATE INDEX IX_EstanciasHabitacion_IdCliente ON dbo.EstanciasHabitacion(IdCliente);");
        }

        // An empty string means neither payment-method table exists, and the block below is
        // skipped.
        string formasPago = TablaExisteMig(c, tx, "FormasPago") ? "FormasPago"
                          : TablaExisteMig(c, tx, "FormasDePago") ? "FormasDePago"
                          : "";

        if (formasPago.Length > 0)
        {
            // Existing payment methods get EsHabitacion = 0 through the default.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{formasPago}', 'EsHabitacion') IS NULL
    ALTER TABLE dbo.{formasPago} ADD EsHabitacion BIT NOT NULL CONSTRAINT DF_{formasPago}_EsHabitacion DEFAULT(0);");
            // The room-charge method is inserted only when no row is already flagged EsHabitacion
            // = 1 and no row has that name. A row with that name but not flagged is left as it is.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.{formasPago}', 'EsHabitacion') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.{formasPago} WHERE EsHabitacion = 1)
INSERT INTO dbo.{formasPago} (Nombre, EsHabitacion)
SELECT N'Cargo a habitación', 1
WHERE NOT EXISTS (SELECT 1 FROM dbo.{formasPago} WHERE Nombre = N'Cargo a habitación');");
        }
    }

    /// <summary>
    /// Asigna la apertura de caja a los pagos que no la tienen: por fecha dentro del
    /// periodo de la apertura, por el corte de la venta, o por el rango de ventas del corte.
    /// </summary>
    internal static void V474_BackfillAperturaEnPagos(SqlConnection c, SqlTransaction tx)
    {
        // Payments are matched to cash openings in CorteCaja, so both tables are needed. Each pass
        // below touches only rows where AperturaId is still NULL, so a later pass fills only what
        // earlier passes left.
        if (!TablaExisteMig(c, tx, "Pagos") || !TablaExisteMig(c, tx, "CorteCaja"))
            return;

        // Matches a payment by date to the most recently opened caja of the sale's tienda whose open
        // period covers it; an open caja with no FechaCierreReal takes every later payment of that
        // tienda. Wrapped in EXEC so the
        // batch still compiles when the columns are absent, since the IF alone does not stop name
        // resolution.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','AperturaId') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos','Fecha') IS NOT NULL
   AND COL_LENGTH('dbo.CorteCaja','FechaAperturaReal') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','IdTienda') IS NOT NULL
EXEC(N'
UPDATE p SET p.AperturaId = x.IdCorteCaja
  FROM dbo.Pagos p
  CROSS APPLY (
        SELECT TOP 1 cc.IdCorteCaja
          FROM dbo.CorteCaja cc
         WHERE cc.FechaAperturaReal IS NOT NULL
           AND p.Fecha >= cc.FechaAperturaReal
           AND (cc.FechaCierreReal IS NULL OR p.Fecha <= cc.FechaCierreReal)
           AND EXISTS (SELECT 1 FROM dbo.Ventas v WHERE v.IdVenta = p.IdVenta AND v.IdTienda = cc.IdTienda)
         ORDER BY cc.FechaAperturaReal DESC) x
 WHERE p.AperturaId IS NULL AND p.Fecha IS NOT NULL');");

        // Second pass, for payments with no Fecha: the payment takes the IdCorteCaja stored on its
        // sale. When Pagos.EsCobranza exists, rows with EsCobranza = 1 are excluded, and a NULL
        // counts as 0. The SQL text is built dynamically so that EsCobranza is referenced only
        // when it exists.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','AperturaId') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','IdCorteCaja') IS NOT NULL
BEGIN
    DECLARE @sqlV1 nvarchar(max) = N'
UPDATE p SET p.AperturaId = v.IdCorteCaja
  FROM dbo.Pagos p
  INNER JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
 WHERE p.AperturaId IS NULL
   AND p.Fecha IS NULL
   AND v.IdCorteCaja IS NOT NULL
   AND ' + CASE WHEN COL_LENGTH('dbo.Pagos','EsCobranza') IS NULL
                THEN N'1 = 1' ELSE N'ISNULL(p.EsCobranza,0) = 0' END;
    EXEC(@sqlV1);
END;");

        // Third pass, for payments with no Fecha still unassigned: the sale id must fall in the
        // cut's range for the same tienda. For example, a cut opened at sale 100 and closed at 150
        // takes sales 101 through 150. An open cut with no IdVentaAlCerrar takes every later sale
        // of that tienda.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','AperturaId') IS NOT NULL
   AND COL_LENGTH('dbo.CorteCaja','IdVentaAlAbrir') IS NOT NULL
BEGIN
    DECLARE @sqlV2 nvarchar(max) = N'
UPDATE p SET p.AperturaId = cc.IdCorteCaja
  FROM dbo.Pagos p
  INNER JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
  INNER JOIN dbo.CorteCaja cc
          ON cc.IdTienda = v.IdTienda
         AND v.IdVenta > cc.IdVentaAlAbrir
         AND (cc.IdVentaAlCerrar IS NULL OR v.IdVenta <= cc.IdVentaAlCerrar)
 WHERE p.AperturaId IS NULL
   AND p.Fecha IS NULL
   AND cc.IdVentaAlAbrir IS NOT NULL
   AND ' + CASE WHEN COL_LENGTH('dbo.Pagos','EsCobranza') IS NULL
                THEN N'1 = 1' ELSE N'ISNULL(p.EsCobranza,0) = 0' END;
    EXEC(@sqlV2);
END;");
    }

    /// <summary>
    /// Adds a nullable per-line VAT rate column, DECIMAL(5,2), to the sale detail table when that
    /// table exists.
    /// </summary>
    internal static void V473_DetalleVentasTasaIva(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "DetalleVentas"))
            return;

        Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas', 'TasaIvaLinea') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD TasaIvaLinea DECIMAL(5,2) NULL;");
    }

    internal static void V472_PagosAperturaIdEnCobros(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "Pagos"))
            return;

        // The column is nullable, so existing payments stay unassigned until the V474 backfill
        // fills them.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos', 'AperturaId') IS NULL
    ALTER TABLE dbo.Pagos ADD AperturaId INT NULL;");
        // The filtered index leaves out NULL rows and runs as dynamic SQL, compiled only when the
        // guard passes.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos', 'AperturaId') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Pagos_AperturaId')
    EXEC(N'CREATE NONCLUSTERED INDEX IX_Pagos_AperturaId ON dbo.Pagos (AperturaId) WHERE AperturaId IS NOT NULL');");
    }

    internal static void V471_HabitacionesIdTienda(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "Habitaciones"))
            return;

        // IdTienda is nullable, so existing rooms keep no store.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Habitaciones', 'IdTienda') IS NULL
    ALTER TABLE dbo.Habitaciones ADD IdTienda INT NULL;");

        // The foreign key to Tiendas is added only when that table exists; the index below is
        // created either way.
        if (TablaExisteMig(c, tx, "Tiendas"))
        {
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Habitaciones', 'IdTienda') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Habitaciones_Tienda')
    ALTER TABLE dbo.Habitaciones ADD CONSTRAINT FK_Habitaciones_Tienda
        FOREIGN KEY (IdTienda) REFERENCES dbo.Tiendas(IdTienda);");
        }

        Exec(c, tx, @"
IF COL_LENGTH('dbo.Habitaciones', 'IdTienda') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Habitaciones_IdTienda' AND object_id = OBJECT_ID('dbo.Habitaciones'))
    CREATE INDEX IX_Habitaciones_IdTienda ON dbo.Habitaciones(IdTienda);");
    }

    /// <summary>
    /// Returns true only for a user table (type 'U') under dbo; a NULL scalar is read as 0, that
    /// is, false.
    /// </summary>
    private static bool TablaExisteMig(SqlConnection c, SqlTransaction tx, string tabla)
    {
        // The table name is passed as a parameter, not concatenated into the SQL text, and is
        // prefixed with "dbo." before the lookup.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", c, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Devuelve el primer nombre de columna que exista en la tabla, o null.</summary>
    private static string? DetectarCol(SqlConnection c, SqlTransaction tx, string tabla, params string[] candidatos)
    {
        // Candidates are checked in the order given with one query each, and the first that exists
        // wins. With no candidates, or none present, the result is null.
        foreach (string columna in candidatos)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", c, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                return columna;
        }
        return null;
    }

    /// <summary>
    /// Costos congelados por movimiento y reconstrucción de la cantidad restante de las
    /// capas de costo a partir de las existencias (las capas más nuevas se consumen al final).
    /// </summary>
    internal static void V372_CostosPorMovimiento(SqlConnection c, SqlTransaction tx)
    {
        // Snapshot cost columns are added to each of the four movement tables that exist; missing
        // tables are skipped.
        foreach (string tabla in new[] { "DetalleVentas", "movimientos_inventario", "MovimientosAlmacen", "DetalleTransferencias" })
        {
            if (!TablaExisteMig(c, tx, tabla))
                continue;

            foreach (string columna in new[] { "CostoUltimoSnap", "CostoPromedioSnap", "CostoPepsSnap" })
            {
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tabla}','{columna}') IS NULL
    ALTER TABLE dbo.[{tabla}] ADD {columna} DECIMAL(18,4) NULL;");
            }
        }

        // The layer index and the quantity rebuild both need CapasCosto.
        if (!TablaExisteMig(c, tx, "CapasCosto"))
            return;

        // The index orders layers by article, warehouse, date and id, and includes cost and
        // remaining quantity for the rebuild query.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CapasCosto_Art_Alm_Fecha' AND object_id = OBJECT_ID('dbo.CapasCosto'))
    CREATE INDEX IX_CapasCosto_Art_Alm_Fecha ON dbo.CapasCosto (IdArticulo, IdAlmacen, Fecha, IdCapa)
        INCLUDE (CostoUnitario, CantidadRestante);");

        if (TablaExisteMig(c, tx, "Existencias"))
        {
            // CantidadRestante is recomputed on every run. Stock per article and warehouse sums
            // only positive rows; layers are accumulated from newest to oldest. Example: stock 10
            // and layers, newest first, of 4, 5 and 6 give running totals 4, 9 and 15, so the
            // layers keep 4, 5 and 10 − 9 = 1. Layers with no stock row get 0.
            Exec(c, tx, @"
;WITH Ex AS (
    SELECT IdArticulo, IdAlmacen,
           SUM(CASE WHEN Existencia > 0 THEN Existencia ELSE 0 END) AS Existencia
    FROM dbo.Existencias
    GROUP BY IdArticulo, IdAlmacen
),
Cap AS (
    SELECT c.IdCapa, c.IdArticulo, c.IdAlmacen, ISNULL(c.CantidadInicial,0) AS CantidadInicial,
           SUM(ISNULL(c.CantidadInicial,0)) OVER (
               PARTITION BY c.IdArticulo, c.IdAlmacen
               ORDER BY c.Fecha DESC, c.IdCapa DESC
               ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS AcumDesdeLaNueva
    FROM dbo.CapasCosto c
)
UPDATE cc
SET CantidadRestante =
        CASE
            WHEN ex.Existencia IS NULL                                        THEN 0
            WHEN cap.AcumDesdeLaNueva <= ex.Existencia                        THEN cap.CantidadInicial
            WHEN cap.AcumDesdeLaNueva - cap.CantidadInicial >= ex.Existencia  THEN 0
            ELSE ex.Existencia - (cap.AcumDesdeLaNueva - cap.CantidadInicial)
        END
FROM dbo.CapasCosto cc
JOIN Cap cap ON cap.IdCapa = cc.IdCapa
LEFT JOIN Ex ex ON ex.IdArticulo = cc.IdArticulo AND ex.IdAlmacen = cc.IdAlmacen;");
        }
    }

    /// <summary>Unidades de entrada y salida por artículo; la de salida parte de la unidad actual.</summary>
    internal static void V373_ArticulosUnidadEntradaSalida(SqlConnection c, SqlTransaction tx)
    {
        // The unit columns are added to Articulos only when that table exists.
        if (!TablaExisteMig(c, tx, "Articulos"))
            return;

        Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','IdUnidadSalida') IS NULL
    ALTER TABLE dbo.Articulos ADD IdUnidadSalida INT NULL;");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','IdUnidadEntrada') IS NULL
    ALTER TABLE dbo.Articulos ADD IdUnidadEntrada INT NULL;");
        // The output unit is copied from IdUnidad only where it is still NULL, so values already
        // set are kept. IdUnidadEntrada is left NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','IdUnidad') IS NOT NULL AND COL_LENGTH('dbo.Articulos','IdUnidadSalida') IS NOT NULL
    UPDATE dbo.Articulos SET IdUnidadSalida = IdUnidad
    WHERE IdUnidadSalida IS NULL AND IdUnidad IS NOT NULL;");
    }
}

using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Versiones de base de datos. Cada entrada corre UNA sola vez en el
/// equipo gracias a la tabla dbo.DbVersion: si la versión ya figura
/// registrada, se salta. Todos los scripts DEBEN ser idempotentes
/// (IF OBJECT_ID / IF COL_LENGTH) como seguro extra.
///
/// Para un cambio nuevo, agrega la versión AL FINAL de la lista; los
/// equipos ya al día sólo ejecutan la nueva y los equipos viejos corren
/// las pendientes en orden.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Tamaño de fracción del costo unitario en las tablas vivas de compras,
    /// leído del catálogo. El valor null significa que la columna
    /// no existe (módulo Compras no instalado) o no es decimal.
    /// </summary>
    private static int? EscalaPrecioUnitarioCompra(SqlConnection c, SqlTransaction tx)
    {
        // Reads the scale straight from sys.columns so callers adapt to whatever the live table
        // has; TOP 1 guards against a duplicate match, and filtering on the decimal type makes a
        // float or money column return null instead of a misleading scale.
        using var cmd = new SqlCommand(
            @"
SELECT TOP 1 CAST(c.scale AS INT) FROM sys.columns c
 WHERE c.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND c.name = N'PrecioUnitario' AND c.system_type_id = TYPE_ID(N'decimal')", c, tx);
        var e = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches and DBNull when the value is SQL NULL;
        // both mean there is no usable scale, so neither must reach Convert.ToInt32.
        return e is null or DBNull ? null : Convert.ToInt32(e);
    }

    // V582: "Preguntar al imprimir" abandona la semántica de herencia para las
    // claves que nacieron con ella. Todo lo que antes se heredaba se copia a una
    // fila propia en cada alcance, para no cambiarle el comportamiento a nadie.
    internal static void V582_PreguntaAlImprimirSinHerencia(SqlConnection c, SqlTransaction tx)
    {
        // If this exact version string is already recorded in DbVersion, the copy is skipped
        // entirely, so it runs at most once even when the entry is re-executed under a different
        // version number.
        if (TablaExisteMig(c, tx, "DbVersion")
            && EscalarBool(c, tx,
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.DbVersion WHERE Version = N'1.9.320.77') THEN 1 ELSE 0 END;"))
            return;

        // Each table is checked separately because a database may have only one of the two
        // configuration stores, and the INSERTs below would fail against a missing table.
        bool hayPorAlcance = TablaExisteMig(c, tx, "ConfiguracionSistemaScope");
        bool hayGlobal     = TablaExisteMig(c, tx, "ConfiguracionSistema");
        foreach (var (vieja, nueva) in Impresion.FormatoImpresion.PreguntaDeAntes)
            CopiarClaveAlMismoAlcance(c, tx, vieja, nueva, hayPorAlcance, hayGlobal);
    }

    // Sólo copia claves que NO existan en el alcance al que hereda, así que
    // correr esto dos veces no duplica ni pisa decisiones ya tomadas hoy.
    private static void CopiarClaveAlMismoAlcance(SqlConnection c, SqlTransaction tx,
        string vieja, string nueva, bool hayPorAlcance, bool hayGlobal)
    {
        // Key names are spliced into the SQL text, so single quotes are doubled to keep a key
        // containing an apostrophe from ending the N'...' literal early.
        string v = vieja.Replace("'", "''"), n = nueva.Replace("'", "''");
        // Only the newest row per scope is copied: ROW_NUMBER partitions by level (1 = register, 2
        // = store, 3 = global) and by that level's id, and the highest IdConfiguracionScope wins.
        // For example, two rows for register 7 with ids 40 and 55 copy only the value from 55.
        if (hayPorAlcance)
            Exec(c, tx, $@"
INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
SELECT N'{n}', v.Valor, v.IdTienda, v.IdCaja
  FROM (SELECT s.IdConfiguracionScope, s.Valor, s.IdTienda, s.IdCaja,
               ROW_NUMBER() OVER (
                   PARTITION BY CASE WHEN s.IdCaja IS NOT NULL THEN 1 WHEN s.IdTienda IS NOT NULL THEN 2 ELSE 3 END,
                                CASE WHEN s.IdCaja IS NOT NULL THEN s.IdCaja ELSE ISNULL(s.IdTienda, 0) END
                   ORDER BY s.IdConfiguracionScope DESC) AS Orden
          FROM dbo.ConfiguracionSistemaScope s
         WHERE s.Clave = N'{v}') AS v
 WHERE v.Orden = 1
   AND NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope x
                    WHERE x.Clave = N'{n}'
                      AND (   (v.IdCaja IS NOT NULL AND x.IdCaja = v.IdCaja)
                           OR (v.IdCaja IS NULL AND v.IdTienda IS NOT NULL AND x.IdCaja IS NULL AND x.IdTienda = v.IdTienda)
                           OR (v.IdCaja IS NULL AND v.IdTienda IS NULL AND x.IdCaja IS NULL AND x.IdTienda IS NULL)))
 ORDER BY v.IdConfiguracionScope;");
        // The global table holds one value per key, so TOP (1) copies a single row, and NOT EXISTS
        // leaves an existing new key untouched even when it was set after this ran.
        if (hayGlobal)
            Exec(c, tx, $@"
INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
SELECT TOP (1) N'{n}', b.Valor
  FROM dbo.ConfiguracionSistema b
 WHERE b.Clave = N'{v}'
   AND NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema x WHERE x.Clave = N'{n}');");
    }

    // V577: por impresora, se decide si preguntar al usuario cuando el proceso inicia
    // una impresión (ver Impresion/FormatoImpresion.PreguntarAlImprimir).
    internal static void V577_ConfigImpresorasPreguntarAlImprimir(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConfigImpresoras','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfigImpresoras','PreguntarAlImprimir') IS NULL
    ALTER TABLE dbo.ConfigImpresoras ADD PreguntarAlImprimir BIT NOT NULL
        CONSTRAINT DF_ConfigImpresoras_PreguntarAlImprimir DEFAULT (0);");

    // V584: mismo cambio que V285 para las funciones del inventario a fecha.
    internal static void V584_ProduccionEnInventarioAFecha(SqlConnection c, SqlTransaction tx) =>
        V285_TvfInventarioAFecha(c, tx);

    // V458: menú del reporte de promedio de ventas por artículo, con su permiso y subgrupo.
    internal static void V458_MenuPromedioVentasArticulo(SqlConnection c, SqlTransaction tx)
    {
        // The menu row is matched by module plus item name, so renaming the item text here would
        // insert a second entry on databases that already have the old name.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas'
                     AND nombre_item = N'Promedio de ventas por artículo')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Promedio de ventas por artículo',N'vw_promedio_ventas_articulo',
            N'DetalleVentas',N'CONSULTA',1,2,325,N'FrmReportePromedioVentasArticulo',NULL);");
        // The permission and subgroup updates only fill empty values, so choices an administrator
        // has already made survive reruns; the COL_LENGTH checks skip them on schemas without
        // those columns.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_VENTAS''
     WHERE modulo = N''Ventas'' AND nombre_item = N''Promedio de ventas por artículo''
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Notas de venta''
     WHERE modulo = N''Ventas'' AND nombre_item = N''Promedio de ventas por artículo''
       AND subgrupo IS NULL');");
    }

    // V602: promociones de consumo.
    internal static void V602_PromocionesConsumo(SqlConnection c, SqlTransaction tx)
    {
        // Each script runs as its own command because CREATE TABLE and the index creation that
        // depends on it must be in separate batches; joining them with GO would fail through
        // SqlClient.
        foreach (var raw in new[] { SqlV602Tabla, SqlV602Indices })
        {
            using var cmd = new SqlCommand(raw, c, tx);
            cmd.ExecuteNonQuery();
        }
    }

    // V643: la propina se cobra por cada forma de pago.
    // Marca nullable: las filas anteriores se quedan en NULL, que es la conducta
    // de siempre.
    internal static void V643_PropinaPorForma(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'PropinaPorForma') IS NULL
    ALTER TABLE dbo.Pagos ADD PropinaPorForma BIT NULL;");

    // V692: proporción por documento.
    internal static void V692_ProporcionDocumento(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, SqlProporcionDocumento);

    // V676: proveedor con país y NIF extranjero.
    internal static void V676_ProveedorExtranjero(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, DdlProveedorExtranjeroPais);
        Exec(c, tx, DdlProveedorExtranjeroNif);
    }

    // V698: tasa PTU propia.
    internal static void V698_PtuReglas(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, SqlPtuReglas);

    internal static void V621_PuestosEsquema(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "Roles"))
            return;

        // The NOT NULL column needs the DEFAULT so existing roles get 1 when it is added; without
        // it, ALTER fails on a non-empty table.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Roles','Activo') IS NULL
    ALTER TABLE dbo.Roles ADD Activo BIT NOT NULL CONSTRAINT DF_Roles_Activo DEFAULT (1);");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Roles','Descripcion') IS NULL
    ALTER TABLE dbo.Roles ADD Descripcion NVARCHAR(300) NULL;");
    }

    internal static void V522_MenuPuntosPorAgrupacion(SqlConnection c, SqlTransaction tx)
    {
        // Unlike other migrations this checks the table in C#, so the later updates that reference
        // VistasPersonalizadas are never compiled against a missing table.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // orden_modulo takes the highest existing value for Clientes so the entry joins the
        // module's current group; the fallback of 3 applies only when the module has no rows yet.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'PuntosPorAgrupacion')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Clientes',N'Puntos por familia, categoría o tipo de cliente',N'PuntosPorAgrupacion',
            N'PuntosVentaDetalle',N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Clientes'), 3),
            356,N'FrmReportePuntosAgrupacion',NULL);");
        // The statement is wrapped in EXEC so it is compiled only after the column check passes; a
        // direct UPDATE naming a missing column fails when the whole batch is compiled, even
        // inside a false IF.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_COBRANZA''
           WHERE nombre_vista = N''PuntosPorAgrupacion'' AND ISNULL(permiso, N'''') = N''''');");
        // The subgroup and icon are copied from the PuntosPorArticulo entry, so this migration
        // must run after V507 creates that row; otherwise the subquery yields NULL and nothing
        // changes.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET subgrupo = (SELECT TOP 1 subgrupo FROM dbo.VistasPersonalizadas
                              WHERE nombre_vista = N''PuntosPorArticulo'')
           WHERE nombre_vista = N''PuntosPorAgrupacion'' AND subgrupo IS NULL');");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                           WHERE nombre_vista = N''PuntosPorArticulo'')
           WHERE nombre_vista = N''PuntosPorAgrupacion'' AND ISNULL(icono, N'''') = N''''');");
    }

    internal static void V507_PuntosPorArticulo(SqlConnection c, SqlTransaction tx)
    {
        // Configuración de cada artículo (factor de puntos y "no da puntos") y por
        // forma de pago (si cobra en puntos y el valor de canje de cada punto).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos','FactorPuntos') IS NULL
        ALTER TABLE dbo.Articulos ADD FactorPuntos DECIMAL(9,4) NULL;
    IF COL_LENGTH('dbo.Articulos','NoDaPuntos') IS NULL
        ALTER TABLE dbo.Articulos ADD NoDaPuntos BIT NOT NULL CONSTRAINT DF_Articulos_NoDaPuntos DEFAULT(0);
END");
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.FormasPago','PorPuntos') IS NULL
        ALTER TABLE dbo.FormasPago ADD PorPuntos BIT NOT NULL CONSTRAINT DF_FormasPago_PorPuntos DEFAULT(0);
    IF COL_LENGTH('dbo.FormasPago','ValorPuntoCanje') IS NULL
        ALTER TABLE dbo.FormasPago ADD ValorPuntoCanje DECIMAL(18,4) NULL;
END");
        // Una base sin valor de canje en ninguna forma de pago marca la forma "Puntos"
        // y toma su valor de PUNTOS_VALOR_CANJE (global > scope > 1).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','PorPuntos') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','ValorPuntoCanje') IS NOT NULL
BEGIN
    DECLARE @sql NVARCHAR(MAX) = N'
IF NOT EXISTS (SELECT 1 FROM dbo.FormasPago WHERE ValorPuntoCanje IS NOT NULL)
BEGIN
    UPDATE dbo.FormasPago SET PorPuntos = CASE WHEN Nombre = N''Puntos'' THEN 1 ELSE 0 END;

    DECLARE @valor DECIMAL(18,4) = NULL;
    IF OBJECT_ID(N''dbo.ConfiguracionSistema'', N''U'') IS NOT NULL
        SELECT @valor = TRY_CONVERT(DECIMAL(18,4), REPLACE(LTRIM(RTRIM(Valor)), N'','', N''.''))
          FROM dbo.ConfiguracionSistema WHERE Clave = N''PUNTOS_VALOR_CANJE'';
    IF (@valor IS NULL OR @valor <= 0) AND OBJECT_ID(N''dbo.ConfiguracionSistemaScope'', N''U'') IS NOT NULL
        SELECT TOP 1 @valor = TRY_CONVERT(DECIMAL(18,4), REPLACE(LTRIM(RTRIM(Valor)), N'','', N''.''))
          FROM dbo.ConfiguracionSistemaScope WHERE Clave = N''PUNTOS_VALOR_CANJE''
         ORDER BY IdConfiguracionScope DESC;
    IF @valor IS NULL OR @valor <= 0 SET @valor = 1;

    UPDATE dbo.FormasPago SET ValorPuntoCanje = @valor WHERE PorPuntos = 1 AND ValorPuntoCanje IS NULL;
END';
    EXEC sp_executesql @sql;
END");
        // Historial de puntos por línea de venta. PuntosClientes sigue siendo el estado:
        // una fila por cada cambio de saldo (venta/devolución/ajuste), este detalle por
        // cada artículo válido de la venta.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PuntosVentaDetalle', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PuntosVentaDetalle (
        IdPuntoVentaDetalle INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_PuntosVentaDetalle PRIMARY KEY,
        IdPuntoCliente      INT           NOT NULL,
        IdVenta             INT           NOT NULL,
        IdCliente           INT           NOT NULL,
        Renglon             INT           NOT NULL,
        IdArticulo          INT           NULL,
        Cantidad            DECIMAL(18,4) NOT NULL CONSTRAINT DF_PuntosVentaDet_Cant DEFAULT(0),
        Importe             DECIMAL(18,2) NOT NULL CONSTRAINT DF_PuntosVentaDet_Imp DEFAULT(0),
        FactorPuntos        DECIMAL(9,4)  NOT NULL CONSTRAINT DF_PuntosVentaDet_Factor DEFAULT(1),
        Puntos              DECIMAL(18,2) NOT NULL,   -- (+) otorgados, (-) revertidos
        Activo              BIT           NOT NULL CONSTRAINT DF_PuntosVentaDet_Activo DEFAULT(1)
    );
    CREATE INDEX IX_PuntosVentaDetalle_Venta   ON dbo.PuntosVentaDetalle (IdVenta) INCLUDE (IdArticulo, Cantidad, Puntos, Activo);
    CREATE INDEX IX_PuntosVentaDetalle_Cliente ON dbo.PuntosVentaDetalle (IdCliente, IdVenta);
    CREATE INDEX IX_PuntosVentaDetalle_Mov     ON dbo.PuntosVentaDetalle (IdPuntoCliente);
END");
        // The foreign key is added in a separate step and by name, so a rerun, or a database where
        // PuntosClientes appears later, can still add it without recreating the table.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PuntosVentaDetalle', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.PuntosClientes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_PuntosVentaDetalle_Mov')
    ALTER TABLE dbo.PuntosVentaDetalle WITH CHECK
        ADD CONSTRAINT FK_PuntosVentaDetalle_Mov
        FOREIGN KEY (IdPuntoCliente) REFERENCES dbo.PuntosClientes (IdPuntoCliente);");
        // From here on only menu rows are touched; a database without VistasPersonalizadas still
        // keeps the schema changes made above.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'PuntosPorArticulo')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Clientes',N'Puntos por compra y artículo',N'PuntosPorArticulo',N'PuntosVentaDetalle',
            N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Clientes'), 3),
            355,N'FrmReportePuntosDetalle',NULL);

IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'AsignarPuntosArticulos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Artículos',N'Asignar puntos a artículos',N'AsignarPuntosArticulos',N'Articulos',
            N'EDICION',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Artículos'), 5),
            135,N'FrmAsignarPuntosArticulos',N'FrmAsignarPuntosArticulos');");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_COBRANZA''
 WHERE nombre_vista = N''PuntosPorArticulo'' AND ISNULL(permiso, N'''') = N'''';
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_ART_EDITAR''
 WHERE nombre_vista = N''AsignarPuntosArticulos'' AND ISNULL(permiso, N'''') = N'''';';");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Puntos de lealtad''
 WHERE nombre_vista = N''PuntosPorArticulo'' AND subgrupo IS NULL;
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Artículos''
 WHERE nombre_vista = N''AsignarPuntosArticulos'' AND subgrupo IS NULL;';");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'
UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_report.svg''
 WHERE nombre_vista = N''PuntosPorArticulo'' AND ISNULL(icono, N'''') = N'''';
UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/actions_table.svg''
 WHERE nombre_vista = N''AsignarPuntosArticulos'' AND ISNULL(icono, N'''') = N'''';';");
    }

    internal static void V516_PuntosPorUnidad(SqlConnection c, SqlTransaction tx)
    {
        // Configuración por artículo: cantidad de puntos por unidad vendida.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','PuntosPorUnidad') IS NULL
    ALTER TABLE dbo.Articulos ADD PuntosPorUnidad DECIMAL(9,4) NULL;");

        // Marca en el historial por venta de los renglones calculados por unidad.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PuntosVentaDetalle','U') IS NOT NULL
   AND COL_LENGTH('dbo.PuntosVentaDetalle','PorUnidad') IS NULL
    ALTER TABLE dbo.PuntosVentaDetalle
        ADD PorUnidad BIT NOT NULL CONSTRAINT DF_PuntosVentaDet_PorUnidad DEFAULT(0);");
    }

    // V601 — reparación: reversa de puntos que reactiva los originales.
    // Sin límite de tiempo porque puede recorrer todo el historial.
    internal static void V601_PuntosReversaReactivarOriginales(SqlConnection c, SqlTransaction tx)
    {
        // CommandTimeout 0 means no limit, so the repair is not cut off partway through a large
        // history and rolled back along with the rest of the transaction.
        using var cmd = new SqlCommand(SqlV601, c, tx);
        cmd.CommandTimeout = 0;
        cmd.ExecuteNonQuery();
    }

    // V658: Razones sociales, con su entrada de menú en Contabilidad.
    internal static void V658_RazonesSociales(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, SqlRazonesSociales);
        // The menu item is matched by name or by form, so an entry that was renamed or re-pointed
        // still counts and is not inserted twice; orden_modulo uses the lowest existing value for
        // Contabilidad.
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
           205, @form, NULL;", c, tx))
        {
            cmd.Parameters.AddWithValue("@item", "Razones sociales (RFC)");
            cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmRazonesSociales");
            cmd.ExecuteNonQuery();
        }
        // The SQL is written with doubled quotes, so EjecutarSiColumna must embed it inside a
        // quoted string.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_CONFIG_CUENTAS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmRazonesSociales''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Catálogos''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmRazonesSociales''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
    }

    // V720: rebajas de facturación por cliente.
    internal static void V720_RebajasCliente(SqlConnection c, SqlTransaction tx)
    {
        foreach (var raw in LotesRebajasCliente) Exec(c, tx, raw);
    }

    // V740: aclaración de recargas. El permiso nuevo se siembra anclado al de
    // "Configurar" de recargas, en el mismo grupo.
    internal static void V740_RecargaAclaracion(SqlConnection c, SqlTransaction tx)
    {
        foreach (var raw in LotesRecargaAclaracion) Exec(c, tx, raw);
        // The permission is only seeded when the table exists and the key is not already there, so
        // running this again does not duplicate the permission or move it to another group.
        if (!TablaExisteMig(c, tx, "FuncionesPermiso")) return;
        if (EscalarBool(c, tx,
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = N'FUNC_RECARGA_ACLARAR') THEN 1 ELSE 0 END;"))
            return;
        SembrarPermisoAnclado(c, tx, "FUNC_RECARGA_ACLARAR",
            "FUNC_RECARGA_CONFIGURAR", "Recargas");
    }

    internal static void V523_RecargoFijoCliente(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL AND COL_LENGTH('dbo.Clientes','RecargoFijo') IS NULL
    ALTER TABLE dbo.Clientes ADD RecargoFijo DECIMAL(5,2) NULL;");

    // V609: partida de recargo por servicio a domicilio.
    internal static void V609_RecargoDomicilioPartida(SqlConnection c, SqlTransaction tx)
    {
        using var cmd = new SqlCommand(SqlV609, c, tx);
        cmd.ExecuteNonQuery();
    }

    // V567: órdenes de compra — recepciones parciales de mercancía. La llave foránea
    // a OrdenesCompra sólo se crea si IdOrdenCompra tiene un índice único propio.
    internal static void V567_RecepcionesOrdenCompra(SqlConnection c, SqlTransaction tx) =>
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesCompraRecepciones', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OrdenesCompraRecepciones (
        IdRecepcion     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_OrdenesCompraRecepciones PRIMARY KEY CLUSTERED,
        IdOrdenCompra   INT            NOT NULL,
        IdArticulo      INT            NULL,
        IdCompra        INT            NULL,
        Tipo            NVARCHAR(12)   NOT NULL
            CONSTRAINT CK_OrdenesCompraRecepciones_Tipo CHECK (Tipo IN (N'Recepcion', N'Reversa', N'Cierre', N'Reapertura')),
        Cantidad        DECIMAL(18,4)  NOT NULL CONSTRAINT DF_OrdenesCompraRecepciones_Cantidad DEFAULT (0),
        EstatusAnterior NVARCHAR(20)   NULL,
        EstatusNuevo    NVARCHAR(20)   NULL,
        Fecha           DATETIME       NOT NULL CONSTRAINT DF_OrdenesCompraRecepciones_Fecha DEFAULT (dbo.fn_HoraLocal()),
        IdUsuario       INT            NULL,
        IdTienda        INT            NULL,
        IdCaja          INT            NULL,
        Observaciones   NVARCHAR(300)  NULL
    );
    EXEC(N'CREATE NONCLUSTERED INDEX IX_OrdenesCompraRecepciones_Orden ON dbo.OrdenesCompraRecepciones (IdOrdenCompra, IdArticulo) INCLUDE (Tipo, Cantidad, IdCompra)');
    EXEC(N'CREATE NONCLUSTERED INDEX IX_OrdenesCompraRecepciones_Compra ON dbo.OrdenesCompraRecepciones (IdCompra) WHERE IdCompra IS NOT NULL');
    IF OBJECT_ID(N'dbo.OrdenesCompra', N'U') IS NOT NULL
       AND EXISTS (SELECT 1
                     FROM sys.indexes i
                     JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1
                     JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                    WHERE i.object_id = OBJECT_ID(N'dbo.OrdenesCompra') AND i.is_unique = 1 AND col.name = N'IdOrdenCompra'
                      AND (SELECT COUNT(*) FROM sys.index_columns k
                            WHERE k.object_id = i.object_id AND k.index_id = i.index_id AND k.key_ordinal > 0) = 1)
        EXEC(N'ALTER TABLE dbo.OrdenesCompraRecepciones ADD CONSTRAINT FK_OrdenesCompraRecepciones_OrdenesCompra FOREIGN KEY (IdOrdenCompra) REFERENCES dbo.OrdenesCompra (IdOrdenCompra)');
END");
}

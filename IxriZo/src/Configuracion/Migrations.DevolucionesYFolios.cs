using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones versionadas. Aditivas y verificables en Exec/Ddl.
///
/// Pueden agregar columnas, tablas e índices; NO pueden borrar ni cambiar tipo de una columna existente
/// (una migración incorrecta debe obligar a restaurar, no a dejar la base a medio alterar).
/// </summary>
internal static partial class Migrations
{
    /// <summary>v738: devolución a proveedor sin factura/CFDI.</summary>
    internal static void V738_DevolucionProveedorCredito(SqlConnection c, SqlTransaction tx)
    {
        foreach (var lote in LotesDevolucionProveedorCredito) Exec(c, tx, lote);
    }

    /// <summary>V737: neto de devoluciones en Vista de Margen.</summary>
    internal static void V737_DevolucionRenglones(SqlConnection c, SqlTransaction tx)
        => V476_UtilidadPeriodoNetaDevoluciones(c, tx);

    /// <summary>V736: devolución de venta sin ticket.</summary>
    internal static void V736_DevolucionSinTicket(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, SqlDevolucionSinTicket);

    /// <summary>v524: lo que sale de origen de un traspaso que vuelve vive en DetalleTransferencias.</summary>
    internal static void V524_DevolucionAlOrigenEnTraspaso(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.DetalleTransferencias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleTransferencias','CantidadDevuelta') IS NULL
    ALTER TABLE dbo.DetalleTransferencias ADD CantidadDevuelta DECIMAL(18,4) NULL;
""");
    }
    internal static void V689_Diot54(SqlConnection c, SqlTransaction tx)
    {
        // The column script runs before the proportions script, in case the latter relies on those
        // columns.
        Exec(c, tx, SqlDiot54Columnas);
        Exec(c, tx, SqlDiotProporciones);
    }


    internal static void V672_DiotCategoriaGasto(SqlConnection c, SqlTransaction tx)
    {
        // The table DDL runs before its CHECK constraint, which needs the table in place.
        Exec(c, tx, DdlDiotCategoriaGasto);
        Exec(c, tx, DdlDiotCategoriaGastoCheck);
    }


    /// <summary>
    /// v513: columnas de la segunda pasada en el inventario físico.
    /// Cada columna se agrega solo si la tabla existe y la columna aún no.
    /// </summary>
    internal static void V513_SegundaCapturaConteo(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContada2') IS NULL
    ALTER TABLE dbo.ConteoInventarioDetalle ADD CantidadContada2 DECIMAL(18,4) NULL;
""");
        Exec(c, tx, """
IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContada2Auxiliar') IS NULL
    ALTER TABLE dbo.ConteoInventarioDetalle ADD CantidadContada2Auxiliar DECIMAL(18,4) NULL;
""");
        Exec(c, tx, """
IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConteoInventarioDetalle','IdUsuarioConteo1') IS NULL
    ALTER TABLE dbo.ConteoInventarioDetalle ADD IdUsuarioConteo1 INT NULL;
""");
        Exec(c, tx, """
IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConteoInventarioDetalle','IdUsuarioConteo2') IS NULL
    ALTER TABLE dbo.ConteoInventarioDetalle ADD IdUsuarioConteo2 INT NULL;
""");
        Exec(c, tx, """
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
   AND COL_LENGTH('dbo.ConteoInventarioCaptura','Pasada') IS NULL
    ALTER TABLE dbo.ConteoInventarioCaptura ADD Pasada TINYINT NULL;
""");
    }

    /// <summary>V710: orden de producción + consumo de insumos (receta).</summary>
    internal static void V710_DocumentosProduccion(SqlConnection c, SqlTransaction tx)
    {
        foreach (var lote in LotesDocumentosProduccion) Exec(c, tx, lote);
    }

    /// <summary>V711: renglones de menú para Órdenes/Consumos de producción.</summary>
    internal static void V711_MenuDocumentosProduccion(SqlConnection c, SqlTransaction tx)
    {
        // Without VistasPersonalizadas there is no menu to seed, so the whole step is skipped
        // rather than failing.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        foreach (var (vista, item, formulario, tipo, orden, permiso, icono) in RenglonesDocumentosProduccion)
            SembrarRenglonDocumentosProduccion(c, tx, vista, item, formulario, tipo, orden, permiso, icono);
    }

    /// <summary>
    /// Siembra un renglón de producción en INVENTARIOS. Se busca por la vista, por el formulario
    /// (con o sin prefijo de namespace) o por (módulo, item), para no duplicar un renglón que ya exista.
    ///
    /// Los tres UPDATE solo llenan permiso/subgrupo/icono cuando están vacíos: una columna que el
    /// admin ya pobló no se pisa.
    /// </summary>
    private static void SembrarRenglonDocumentosProduccion(
        SqlConnection c, SqlTransaction tx, string vista, string item, string formulario,
        string tipo, int orden, string permiso, string icono)
    {
        // The match is textual and built by interpolation, so vista, item and formulario must not
        // contain a single quote; the values passed in come from the fixed
        // RenglonesDocumentosProduccion list. The LIKE branch catches a form stored with any
        // namespace prefix, e.g. "X.FrmOrden" matches formulario "FrmOrden".
        var donde =
            $@"(nombre_vista = N'{vista}'
                   OR formulario_consulta IN (N'{formulario}', N'Produccion.{formulario}')
                   OR formulario_consulta LIKE N'%.{formulario}'
                   OR (modulo = N'Inventarios' AND nombre_item = N'{item}'))";
        // Una edición nace con su formulario de edición; una consulta, sin él.
        var formEd = tipo == "EDICION" ? "N'" + formulario + "'" : "NULL";

        // orden_modulo follows the highest active Inventarios value, so the new row lands in the
        // existing Inventarios group; 120 is used only when Inventarios has no active rows.
        // orden_item is the fixed order given by the caller.
        Exec(c, tx,
            $"""
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE {donde})
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Inventarios', N'{item}', N'{vista}', N'DocumentosProduccion', N'{tipo}', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Inventarios' AND activo = 1), 120),
           {orden}, N'{formulario}', {formEd};
""");

        // .Replace("'","''") NO es adorno: van como literal DENTRO de un string de SQL.
        var donde2 = donde.Replace("'", "''");

        // The UPDATE runs through sp_executesql so it compiles only after the permiso column check
        // passes; a direct UPDATE would fail to compile on a table without that column. That is
        // why every quote in donde2 and the literals is doubled once more.
        Exec(c, tx, $"""
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''{permiso}''
                          WHERE modulo = N''Inventarios'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(permiso, N''''))) = N''''';
""");
        Exec(c, tx, $"""
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Producción''
                          WHERE modulo = N''Inventarios'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(subgrupo, N''''))) = N''''';
""");
        Exec(c, tx, $"""
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''{icono}''
                          WHERE modulo = N''Inventarios'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(icono, N''''))) = N''''';
""");
    }

    /// <summary>
    /// V580: el emisor de la factura (EmisorRfc), para poder reimprimir una vieja con los datos
    /// FISCALES con que se timbró.
    /// </summary>
    internal static void V580_FacturasEmisorRfc(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','EmisorRfc') IS NULL
    ALTER TABLE dbo.Facturas ADD EmisorRfc NVARCHAR(13) NULL;
""");
    }
    /// <summary>
    /// v671: envíos de contabilidad electrónica y su renglón de menú en Contabilidad.
    /// </summary>
    internal static void V671_EnviosContabilidad(SqlConnection c, SqlTransaction tx)
    {
        // The table is created before its index and the menu row.
        Exec(c, tx, DdlEnviosContabilidad);
        Exec(c, tx, DdlEnviosContabilidadIndice);

        using (var cmdItem = new SqlCommand(
            """
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           425, @form, NULL;
""", c, tx))
        {
            cmdItem.Parameters.AddWithValue("@item", "Envíos de contabilidad electrónica");
            cmdItem.Parameters.AddWithValue("@form", "Contabilidad.FrmEnviosContabilidad");
            cmdItem.ExecuteNonQuery();
        }

        // EjecutarSiColumna receives text already written with doubled quotes, so the helper
        // evidently wraps it inside another string literal; writing single quotes here would break
        // that literal. The UPDATE fills permiso only when it is null or blank, so a value an
        // admin set survives reruns.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso",
"""
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_SAT''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmEnviosContabilidad''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');
""");
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo",
"""
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Cierre''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmEnviosContabilidad''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');
""");
    }

    /// <summary>V511: es_anticipo en movimientos_caja (por si v304 no se pudo aplicar).</summary>
    internal static void V511_EsAnticipoEnMovimientosCaja(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "movimientos_caja")) return;
        // The NOT NULL column needs its DEFAULT in the same ALTER; without it, adding the column
        // fails on a table that already has rows. Existing rows get 0.
        Exec(c, tx, """
IF COL_LENGTH('dbo.movimientos_caja','es_anticipo') IS NULL
    ALTER TABLE dbo.movimientos_caja ADD es_anticipo BIT NOT NULL
        CONSTRAINT DF_movimientos_caja_es_anticipo DEFAULT(0);
""");
    }
    /// <summary>
    /// v461: los esquemas que cada módulo asegura al abrirse (cobranza, recetas, promociones AxB,
    /// CFDI XML, artículos, migración y asistente) también los corre el runner de migraciones,
    /// para que existan aunque el dueño no haya entrado al módulo.
    ///
    /// Cada helper es idempotente. Si alguno falla, se registra y las migraciones siguen: el
    /// «asegurar» original sigue siendo la red al abrir el módulo.
    /// </summary>
    internal static void V461_EsquemaHelpersAlRunner(SqlConnection c, SqlTransaction tx)
    {
        EjecutarHelperDeEsquema("CobranzaSchemaHelper", IxriZo.Cobranza.CobranzaSchemaHelper.AsegurarEsquema);
        EjecutarHelperDeEsquema("RecetasSchemaHelper", IxriZo.Farmacia.RecetasSchemaHelper.AsegurarEsquema);
        EjecutarHelperDeEsquema("PromocionesAxBSchemaHelper", IxriZo.Precios.PromocionesAxBSchemaHelper.AsegurarTablas);
        EjecutarHelperDeEsquema("CfdiXmlSchemaHelper", IxriZo.Compras.CfdiXml.CfdiXmlSchemaHelper.AsegurarEsquema);
        EjecutarHelperDeEsquema("ArticulosSchemaHelper", IxriZo.Articulos.ArticulosSchemaHelper.AsegurarEsquemaAvanzado);
        EjecutarHelperDeEsquema("MigracionSchemaHelper", IxriZo.Migracion.MigracionSchemaHelper.AsegurarEsquema);
        EjecutarHelperDeEsquema("AsistenteSchemaHelper", IxriZo.Asistente.AsistenteSchemaHelper.AsegurarEsquema);
    }

    private static void EjecutarHelperDeEsquema(string nombre, System.Action asegurar)
    {
        // A helper failure is only logged, never rethrown, so one broken module schema does not
        // stop the remaining helpers or later migrations.
        try { asegurar(); }
        catch (System.Exception ex)
        {
            // The helpers receive no connection or transaction, so their work is outside tx and is
            // not rolled back if a later migration fails.
            AppLogger.Warn($"[V459] {nombre} no pudo completar su esquema: {ex.Message}. " +
                "Sus tablas se seguirán creando por el camino de siempre (DatabaseSetup / apertura del módulo); la migración continúa.");
        }
    }
    /// <summary>V607: renglones de menú para la operación diaria del estacionamiento.</summary>
    internal static void V607_EstacionamientoMenuShell(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // Runs once per menu row; each call checks and inserts independently, so a failure after
        // the first rows leaves only the already sown ones, and a rerun adds the rest.
        void Sembrar(string item, string vista, string tabla, string formulario,
                     string cajon, int orden, string icono, string permiso)
        {
            // Enlace por vista o por formulario, no por (modulo, item): si ya existe, no se duplica.
            using (var cmdExiste = new SqlCommand("""
SELECT TOP 1 1 FROM dbo.VistasPersonalizadas
 WHERE nombre_vista = @vista
    OR (modulo = N'Estacionamiento' AND formulario_consulta = @formulario)
""", c, tx))
            {
                cmdExiste.Parameters.AddWithValue("@vista", (object?)vista ?? System.DBNull.Value);
                cmdExiste.Parameters.AddWithValue("@formulario", (object?)formulario ?? System.DBNull.Value);
                var ex = cmdExiste.ExecuteScalar();
                // ExecuteScalar returns null when no row matches; any other value means the view
                // or the form is already present and the row is skipped.
                if (ex != null && ex != System.DBNull.Value) return;
                SembrarRenglon(c, tx, "Estacionamiento", item, vista, tabla, formulario, cajon, orden, icono, permiso);
            }
        }
        Sembrar("Entrada de vehículo", "EstEntradaVehiculo", "EstBoletos", "FrmEntradaVehiculo",
            "Boletos", 100, "", "FUNC_EST_ENTRADA");
        Sembrar("Salida y cobro", "EstSalidaVehiculo", "EstBoletos", "FrmSalidaVehiculo",
            "Boletos", 110, "", "FUNC_EST_SALIDA");
        Sembrar("Tarifas", "EstTarifas", "EstTarifas", "FrmTarifasEstacionamiento",
            "Tarifas e ingresos", 200, "", "FUNC_EST_TARIFAS");

        Sembrar("Boletos: quién entró y quién salió", "EstBoletosConsulta", "EstBoletos",
            FormularioEstBoletos, "Boletos", 300, "dx:svgimages/icon builder/business_report.svg", "FUNC_EST_REPORTE");
        Sembrar("Lo que cobró el estacionamiento", "EstCobro", "EstBoletos", FormularioEstCobro,
            "Tarifas e ingresos", 310, "dx:svgimages/icon builder/business_money.svg", "FUNC_EST_REPORTE");
    }
    /// <summary>Estados financieros de flujos de efectivo y variaciones en el capital contable.</summary>
    internal static void V673_EstadosFinancierosNif(SqlConnection c, SqlTransaction tx)
    {
        SembrarReporteContable(c, tx, "Estado de flujos de efectivo",
            "Contabilidad.FrmFlujoEfectivo", 332);
        SembrarReporteContable(c, tx, "Estado de variaciones en el capital contable",
            "Contabilidad.FrmVariacionesCapital", 334);
    }

    /// <summary>Renglón de menú del reporte «IVA del mes».</summary>
    internal static void V674_IvaDelMes(SqlConnection c, SqlTransaction tx)
    {
        SembrarReporteContable(c, tx, "IVA del mes", "Contabilidad.FrmIvaDelMes", 428,
            "Cierre", "FUNC_CONT_SAT");
    }

    /// <summary>
    /// Renglón de reporte de Contabilidad: se inserta si no existe ya por nombre o por formulario;
    /// permiso y subgrupo solo se llenan cuando están vacíos.
    /// </summary>
    private static void SembrarReporteContable(SqlConnection c, SqlTransaction tx,
        string item, string form, int orden,
        string subgrupo = "Reportes", string permiso = "FUNC_CONT_REPORTES")
    {
        // The existence check matches by name or by form, so renaming either one alone does not
        // make a second row. orden_modulo takes the smallest Contabilidad value, keeping the
        // report in the group's first position; 5 is used only when Contabilidad has no rows yet.
        using (var cmdExiste = new SqlCommand("""
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           @orden, @form, NULL;
""", c, tx))
        {
            cmdExiste.Parameters.AddWithValue("@item", item);
            cmdExiste.Parameters.AddWithValue("@form", form);
            cmdExiste.Parameters.AddWithValue("@orden", orden);
            cmdExiste.ExecuteNonQuery();
        }

        // Same doubled-quote rule as in V671: form, permiso and subgrupo are interpolated into a
        // literal nested in another literal, so none of them may contain a quote. The WHERE ties
        // the row by formulario, not by name, so a renamed item still gets its permiso.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso",
            $"""
UPDATE dbo.VistasPersonalizadas SET permiso = N''{permiso}''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''{form}''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');
""");
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo",
            $"""
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{subgrupo}''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''{form}''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');
""");
    }
    /// <summary>v525: exención de receta por tipo de cliente: catálogo, bitácora y renglón de menú en Farmacia.</summary>
    internal static void V525_ExencionRecetaPorTipoCliente(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.RecetaExencionTipoCliente', N'U') IS NULL
CREATE TABLE dbo.RecetaExencionTipoCliente (
    IdExencion   INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_RecetaExencionTipoCliente PRIMARY KEY,
    -- El tipo NORMALIZADO (mayusculas, sin acentos, sin espacios de sobra). Se guarda ya normalizado
    -- para que el indice unico impida capturar «Hospital» y «HOSPITAL» como dos exenciones distintas.
    TipoCliente  NVARCHAR(100) NOT NULL,
    -- Como se capturo, para poder ensenarselo al dueno tal cual lo escribio.
    TipoMostrar  NVARCHAR(100) NULL,
    -- POR QUE se exenta. No es adorno: es lo primero que hay que poder contestar en una visita.
    Motivo       NVARCHAR(300) NULL,
    Activo       BIT           NOT NULL CONSTRAINT DF_RecetaExencionTipo_Activo DEFAULT (1),
    FechaAlta    DATETIME      NOT NULL CONSTRAINT DF_RecetaExencionTipo_Fecha  DEFAULT (GETDATE()),
    UsuarioAlta  NVARCHAR(100) NULL
);
""");
        // The unique index is filtered by Activo = 1, so a type can be deactivated and captured
        // again later: many inactive rows may share TipoCliente, but only one live row can.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetaExencionTipoCliente', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_RecetaExencionTipo_Vivo'
                     AND object_id = OBJECT_ID(N'dbo.RecetaExencionTipoCliente'))
    CREATE UNIQUE INDEX UX_RecetaExencionTipo_Vivo
        ON dbo.RecetaExencionTipoCliente (TipoCliente)
        WHERE Activo = 1;
");
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.RecetaExencionBitacora', N'U') IS NULL
CREATE TABLE dbo.RecetaExencionBitacora (
    IdExencionBitacora INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_RecetaExencionBitacora PRIMARY KEY,
    Fecha        DATETIME      NOT NULL CONSTRAINT DF_RecetaExencionBit_Fecha DEFAULT (GETDATE()),
    IdVenta      INT           NULL,
    FolioVenta   NVARCHAR(50)  NULL,
    IdCliente    INT           NULL,
    NombreCliente NVARCHAR(200) NULL,
    TipoCliente  NVARCHAR(100) NULL,
    IdArticulo   INT           NULL,
    ClaveArticulo NVARCHAR(50) NULL,
    Descripcion  NVARCHAR(300) NULL,
    Cantidad     DECIMAL(18,4) NULL,
    Usuario      NVARCHAR(100) NULL,
    IdTienda     INT           NULL,
    IdCaja       INT           NULL,
    Motivo       NVARCHAR(300) NULL
);
""");
        // The index on Fecha with IdCliente and IdArticulo included serves date-range queries over
        // the log without reading the base rows for those two columns.
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.RecetaExencionBitacora', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_RecetaExencionBitacora_Fecha'
                     AND object_id = OBJECT_ID(N'dbo.RecetaExencionBitacora'))
    CREATE INDEX IX_RecetaExencionBitacora_Fecha
        ON dbo.RecetaExencionBitacora (Fecha) INCLUDE (IdCliente, IdArticulo);
""");
        // This match uses only the item name, so renaming the item in the menu would make a rerun
        // insert a second row.
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Farmacia' AND nombre_item = N'Exención de receta')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta)
    VALUES (N'Farmacia', N'Exención de receta', N'', N'CONSULTA', 1, 52, 25,
            N'Farmacia.FrmExencionReceta');
""");
        // nombre_vista '' a propósito: es una consulta que se abre con su propio formulario.
        Exec(c, tx, """
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_FARM_EXENCION_RECETA'
    WHERE modulo = N'Farmacia' AND nombre_item = N'Exención de receta'
      AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = '');
""");
        Exec(c, tx, """
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'svgimages/icon builder/security_warning.svg'
    WHERE modulo = N'Farmacia' AND nombre_item = N'Exención de receta'
      AND (icono IS NULL OR LTRIM(RTRIM(icono)) = '');
""");
    }

    /// <summary>
    /// v519: <c>Cotizaciones.FechaCreacion</c>, y backfill <c>FechaCreacion = Fecha</c> para las
    /// cotizaciones ya guardadas (la fecha sí la conocemos; la hora vieja no se puede recuperar).
    /// </summary>
    public static void V519_FechaCreacionCotizacion(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones','FechaCreacion') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD FechaCreacion DATETIME NULL;
""");
        // The UPDATE is in EXEC so it is compiled only after the checks; in the same batch as the
        // ALTER, a plain UPDATE would fail to find FechaCreacion. The IS NULL filter makes reruns
        // leave already filled dates untouched, e.g. a quote created after v519 keeps its real
        // time.
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones','FechaCreacion') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones','Fecha') IS NOT NULL
    EXEC(N'UPDATE dbo.Cotizaciones SET FechaCreacion = Fecha WHERE FechaCreacion IS NULL');
""");
    }
    /// <summary>v678: marca persistente de finiquitos para archivo/restauración fiscal.</summary>
    internal static void V678_FiniquitoMarca(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, DdlFiniquitoMarca);
    }

    /// <summary>
    /// v655: la llave entre un gasto y su categoría. Si tras aplicarla no quedó llave foránea,
    /// se deja aviso en el log.
    /// </summary>
    internal static void V655_FkCategoriaGasto(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, SqlFkCategoriaGasto);

        // The query returns -1 when either table or column is missing, 1 when the FK exists and 0
        // otherwise. Only 0 is logged, so a database without Gastos or CategoriasGastos stays
        // silent.
        using (var cmd = new SqlCommand($"""
SELECT CASE WHEN OBJECT_ID(N'dbo.Gastos', N'U') IS NULL OR OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NULL
              OR COL_LENGTH('dbo.Gastos', 'IdCategoriaGasto') IS NULL OR COL_LENGTH('dbo.CategoriasGastos', 'IdCategoriaGasto') IS NULL THEN -1
            WHEN {SqlHayFkCategoriaGasto.Trim()} THEN 1
            ELSE 0 END;
""", c, tx))
        {
            // Convert.ToInt32 handles the int the CASE returns; the FK is not forced here because
            // existing gastos may point to categories that do not exist.
            if (System.Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                AppLogger.Warn("[V655] Gastos.IdCategoriaGasto quedó sin llave foránea (se retiró la que apuntaba a otra tabla): " +
                    "hay gastos con una categoría que no existe en CategoriasGastos u otro motivo; ver dbo.EsquemaFkOmitida.");
        }
    }

    /// <summary>
    /// v484: el cobro de una factura abre una fila de MovimientosClientes por cada documento
    /// que cubre, todas con el mismo IdPago; una llave foránea sobre esa columna impide borrar
    /// un pago que cubrió más de un documento. Se suelta cualquier FK de la columna sin importar
    /// su nombre.
    /// </summary>
    internal static void V484_SoltarFkPagoComplemento(SqlConnection c, SqlTransaction tx)
    {
        // The FK names are read from the catalog, so a constraint created under any name is
        // dropped. The cursor is LOCAL so it disappears with the batch even if an error interrupts
        // it, and QUOTENAME keeps a name with odd characters valid in the dynamic ALTER.
        using (var cmd = new SqlCommand("""
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes','IdPago') IS NOT NULL
BEGIN
    DECLARE @fk SYSNAME, @sql NVARCHAR(MAX);

    DECLARE curFk CURSOR LOCAL FAST_FORWARD FOR
        SELECT fk.name
        FROM sys.foreign_keys fk
        JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
        JOIN sys.columns co ON co.object_id = fkc.parent_object_id AND co.column_id = fkc.parent_column_id
        WHERE fk.parent_object_id = OBJECT_ID(N'dbo.MovimientosClientes')
          AND co.name = 'IdPago';

    OPEN curFk;
    FETCH NEXT FROM curFk INTO @fk;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        SET @sql = N'ALTER TABLE dbo.MovimientosClientes DROP CONSTRAINT ' + QUOTENAME(@fk) + N';';
        EXEC sp_executesql @sql;
        FETCH NEXT FROM curFk INTO @fk;
    END
    CLOSE curFk;
    DEALLOCATE curFk;
END
""", c, tx))
        {
            // The EsquemaFkOmitida row is deleted only after the drops succeed, inside the same
            // transaction, so the record and the schema change together.
            cmd.ExecuteNonQuery();

            // La marca de FK omitida para esta columna deja de ser cierta: se borra por su llave
            // (Hijo, Columna).
            using (var delFK = new SqlCommand("""
IF OBJECT_ID(N'dbo.EsquemaFkOmitida', N'U') IS NOT NULL
    EXEC sp_executesql N'DELETE FROM dbo.EsquemaFkOmitida WHERE Hijo = ''MovimientosClientes'' AND Columna = ''IdPago''';
""", c, tx))
                delFK.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// v512: columnas del prorrateo del flete en la compra. Aditivas, sin tocar nada existente.
    /// </summary>
    internal static void V512_FleteCompra(SqlConnection c, SqlTransaction tx)
    {
        // One existence check covers both ALTERs below, since both touch Compras.
        if (!TablaExisteMig(c, tx, "Compras")) return;

        Exec(c, tx, """
IF COL_LENGTH('dbo.Compras','Flete') IS NULL
    ALTER TABLE dbo.Compras ADD Flete DECIMAL(18,2) NULL;
""");
        Exec(c, tx, """
IF COL_LENGTH('dbo.Compras','CriterioProrrateo') IS NULL
    ALTER TABLE dbo.Compras ADD CriterioProrrateo NVARCHAR(10) NULL;
""");
    }
    /// <summary>
    /// v538: folio por almacén destino: la columna <c>folio_destino</c> en movimientos_inventario
    /// y la tabla de contadores por almacén.
    /// </summary>
    internal static void V538_FolioPorAlmacenDestino(SqlConnection c, SqlTransaction tx)
    {
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.movimientos_inventario', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario', 'folio_destino') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD folio_destino NVARCHAR(30) NULL;
""");
        // One row per almacén; Consecutivo starts at 0 when a row is created.
        Exec(c, tx, """
IF OBJECT_ID(N'dbo.FolioAlmacenDestino', N'U') IS NULL
CREATE TABLE dbo.FolioAlmacenDestino (
    IdAlmacen   INT NOT NULL CONSTRAINT PK_FolioAlmacenDestino PRIMARY KEY,
    Consecutivo INT NOT NULL CONSTRAINT DF_FolioAlmacenDestino_Consecutivo DEFAULT(0)
);
""");
    }
    /// <summary>
    /// v595: <c>MaestroComandas.FolioMesero</c> como columna declarada mediante la migración
    /// versionada estándar.
    /// </summary>
    internal static void V595_FolioMesero(SqlConnection c, SqlTransaction tx)
    {
        using var cmd = new SqlCommand("""
IF OBJECT_ID(N'dbo.MaestroComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','FolioMesero') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD FolioMesero INT NULL;
""", c, tx);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// v553: declara <c>dbo.Folios</c> como migración estándar versionada. Antes vivía solo
    /// en <c>FolioService.AsegurarTabla()</c> y nacía con el primer folio.
    /// </summary>
    internal static void V553_FoliosDeclarada(SqlConnection c, SqlTransaction tx)
    {
        // Dueño de la tabla: el servicio del folio.
        try { IxriZo.Servicios.FolioService.AsegurarTabla(c, tx); }
        catch (SqlException ex)
        {
            AppLogger.Warn($"[V553] no se pudo declarar dbo.Folios: {ex.Message}. La tabla se seguirá " +
                           "creando con el primer folio que se emita; la migración continúa.");
        }
    }
    /// <summary>
    /// v743: separación operativa de Forma de pago y Caja antes de la preventa.
    /// </summary>
    internal static void V743_FormaPagoCaja(SqlConnection c, SqlTransaction tx)
    {
        foreach (var lote in LotesFormaPagoCaja) Exec(c, tx, lote);
    }
}

/*
 * Holds SQL Server migrations. Each is a static method that takes an open connection and
 * transaction, so every statement it runs joins the caller's transaction. Most steps first check
 * whether a table or column exists (TablaExisteMig, ColMig, OBJECT_ID, COL_LENGTH) and insert only
 * when a row is absent or fill only empty values, so a repeated run skips work already done. V441
 * reads cash movements and payment complements, asks ReselladoComplementoPlan.Planear for a plan,
 * applies its corrections and logs what it leaves alone. The other steps add menu rows, remove
 * retired permission keys, create transfer tables, add size columns or run shared script
 * constants.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Linq;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>
    /// Re-points complement cash movements to the document and origin label that the plan picks.
    /// Nothing is written unless the schema, the complements and the movements are all present.
    /// </summary>
    internal static void V441_ReselladoMovimientosComplemento(SqlConnection c, SqlTransaction tx)
    {
        // Each guard returns quietly because the SELECTs below read these tables and columns.
        // Without the guards they would throw and abort the transaction.
        if (!TablaExisteMig(c, tx, "movimientos_caja")) return;
        if (!TablaExisteMig(c, tx, "PagosCFDI")) return;
        if (!ColMig(c, tx, "movimientos_caja", "id_documento")) return;
        if (!ColMig(c, tx, "movimientos_caja", "origen_documento")) return;
        if (!ColMig(c, tx, "movimientos_caja", "motivo")) return;

        // The complements and their payment ids are gathered first because the plan compares each
        // movement against this whole set.
        var complementos = new System.Collections.Generic.List<IxriZo.Core.Cobranza.ReselladoComplementoPlan.Complemento>();
        // Maps IdPagoCFDI to all of its IdPagoCFDIPago ids. When PagosCFDIPago is absent the map
        // stays empty and every complement gets an empty list.
        var idVigente = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
        if (TablaExisteMig(c, tx, "PagosCFDIPago"))
            using (var cPv = new SqlCommand("SELECT IdPagoCFDI, IdPagoCFDIPago FROM dbo.PagosCFDIPago", c, tx))
            using (var lPv = cPv.ExecuteReader())
                while (lPv.Read())
                {
                    int idCfdi = Convert.ToInt32(lPv[0]);
                    // The first id seen for a CFDI creates its list, and later ids append to it.
                    // For example, rows (7,20) and (7,21) give 7 → [20, 21].
                    if (!idVigente.TryGetValue(idCfdi, out var lista)) idVigente[idCfdi] = lista = new();
                    lista.Add(Convert.ToInt32(lPv[1]));
                }

        bool pcSerie = ColMig(c, tx, "PagosCFDI", "Serie");
        bool pcFolio = ColMig(c, tx, "PagosCFDI", "Folio");
        // Builds the folio expression from whichever columns exist. Serie 'A' with Folio 15 gives
        // "A15", Folio alone gives "15", and Serie without Folio gives an empty folio.
        string exFolio = pcSerie && pcFolio
            ? "ISNULL(p.Serie,'') + ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')"
            : pcFolio ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')" : "''";

        using (var cC = new SqlCommand("SELECT p.IdPagoCFDI, " + exFolio + " AS Folio, " +
                                       "CONVERT(DECIMAL(18,2), ISNULL(p.Monto,0)) FROM dbo.PagosCFDI p", c, tx))
        using (var lC = cC.ExecuteReader())
            while (lC.Read())
            {
                int idPago = Convert.ToInt32(lC[0]);
                // A complement with no PagosCFDIPago rows receives a fresh empty list, never null.
                complementos.Add(new IxriZo.Core.Cobranza.ReselladoComplementoPlan.Complemento(
                    idPago,
                    lC[1]?.ToString()?.Trim() ?? string.Empty,
                    Convert.ToDecimal(lC[2]),
                    idVigente.TryGetValue(idPago, out var vig) ? vig : new System.Collections.Generic.List<int>()));
            }
        // With no complements there is nothing to compare against, so the movement query is
        // skipped.
        if (complementos.Count == 0) return;

        var movimientos = new System.Collections.Generic.List<IxriZo.Core.Cobranza.ReselladoComplementoPlan.MovimientoSellado>();
        // Only rows whose origin is one of the two complement labels are read. NULLs become 0, ''
        // or 0.00, so the Convert calls below never see DBNull.
        using (var cMv = new SqlCommand(@"
SELECT mc.id, ISNULL(mc.id_documento, 0), ISNULL(mc.origen_documento,''),
       CONVERT(DECIMAL(18,2), ISNULL(mc.monto, 0)), ISNULL(mc.motivo,'')
FROM dbo.movimientos_caja mc
WHERE ISNULL(mc.origen_documento,'') IN (@det, @hdr)", c, tx))
        {
            cMv.Parameters.AddWithValue("@det", "ComplementoPago");
            cMv.Parameters.AddWithValue("@hdr", "ComplementoPagoHdr");
            using var lMv = cMv.ExecuteReader();
            while (lMv.Read())
                movimientos.Add(new IxriZo.Core.Cobranza.ReselladoComplementoPlan.MovimientoSellado(
                    Convert.ToInt32(lMv[0]), Convert.ToInt32(lMv[1]),
                    lMv[2]?.ToString() ?? string.Empty,
                    Convert.ToDecimal(lMv[3]), lMv[4]?.ToString() ?? string.Empty));
        }
        // With no movements of either label there is nothing to plan.
        if (movimientos.Count == 0) return;

        // The plan decides everything. This method only reads the data, applies plan.Correcciones
        // and reports plan.Omitidos.
        var plan = IxriZo.Core.Cobranza.ReselladoComplementoPlan.Planear(movimientos, complementos);

        foreach (var corr in plan.Correcciones)
        {
            // Each correction runs its own UPDATE by movement id inside the same transaction, so a
            // failure rolls back every correction already applied.
            using var cUp = new SqlCommand(
                "UPDATE dbo.movimientos_caja SET id_documento = @doc, origen_documento = @sello WHERE id = @id", c, tx);
            cUp.Parameters.AddWithValue("@doc", corr.IdDocumentoNuevo);
            cUp.Parameters.AddWithValue("@sello", corr.SelloNuevo);
            cUp.Parameters.AddWithValue("@id", corr.Movimiento.IdMovimiento);
            cUp.ExecuteNonQuery();
            // Logs the old and new (document, label) pairs together with the complement folio, so
            // each change can be traced afterward.
            AppLogger.Info($"[V441] Movimiento {corr.Movimiento.IdMovimiento} (${corr.Movimiento.Importe:N2}): " +
                           $"de ({corr.Movimiento.IdDocumento}, {corr.Movimiento.Sello}) " +
                           $"a ({corr.IdDocumentoNuevo}, {corr.SelloNuevo}) — complemento {corr.Folio}.", null);
        }

        // Counts omissions other than YaCorrecto. Those rows needed a decision the plan did not
        // make, and each one gets a warning.
        int sinDecidir = 0;
        foreach (var o in plan.Omitidos)
        {
            if (o.MotivoOmision == IxriZo.Core.Cobranza.ReselladoComplementoPlan.Motivo.YaCorrecto) continue;
            sinDecidir++;
            AppLogger.Warn($"[V441] Movimiento {o.Movimiento.IdMovimiento} (${o.Movimiento.Importe:N2}) se deja como " +
                           $"está: {IxriZo.Core.Cobranza.ReselladoComplementoPlan.DescribirMotivo(o.MotivoOmision)}.", null);
        }

        // A summary is logged only when something changed or was left undecided. A run where every
        // movement was already correct stays silent.
        if (plan.Correcciones.Count > 0 || sinDecidir > 0)
            AppLogger.Info($"[V441] Resellado de movimientos de complemento: " +
                           $"{plan.Correcciones.Count} corregido(s), {sinDecidir} sin decidir de {movimientos.Count} revisado(s).", null);
    }

        /// <summary>
        /// Reports whether dbo.&lt;tabla&gt; has the column. COL_LENGTH returns NULL when either
        /// the table or the column is missing. Any exception also yields false, so callers treat an
        /// unreadable schema as a missing column.
        /// </summary>
        private static bool ColMig(SqlConnection c, SqlTransaction tx, string tabla, string columna)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", c, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs SqlRetencionesGasto through Exec on the same connection and transaction.
    /// </summary>
    internal static void V690_RetencionesGasto(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, SqlRetencionesGasto);
    /// <summary>
    /// Runs SqlRetencionesNotaGasto through Exec on the same connection and transaction.
    /// </summary>
    internal static void V696_RetencionesNotaGasto(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, SqlRetencionesNotaGasto);

    /// <summary>
    /// Runs DdlRetencionIvaGasto through Exec on the same connection and transaction.
    /// </summary>
    internal static void V675_RetencionIvaGasto(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, DdlRetencionIvaGasto);

    /// <summary>
    /// Runs SqlRetencionLocalGasto through Exec on the same connection and transaction.
    /// </summary>
    internal static void V691_RetencionLocalGasto(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, SqlRetencionLocalGasto);

    // Retira de la matriz de roles las claves sin compuerta. Si el permiso ya está tomado por un item del menú, se respeta.
    internal static void V619_RetiroClavesSinCompuerta(SqlConnection c, SqlTransaction tx)
    {
        // The quotes are doubled because the list is placed inside the EXEC('...') literals below.
        // A key K is written as N''K'', which EXEC reads as N'K'.
        string claves = string.Join(", ",
            Security.Permisos.ClavesRetiradas.Select(k => "N''" + k + "''"));

        // Checks once whether the menu has a permiso column, because the filter below refers to
        // that column.
        bool hayPermisoEnMenu;
        using (var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NULL THEN 0 ELSE 1 END", c, tx))
            hayPermisoEnMenu = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

        // Adds the correlated NOT EXISTS only when the column exists. Otherwise the dynamic DELETE
        // would refer to v.permiso and fail. The argument names the outer table's column so each
        // row is checked against the menu.
        string SinUsoEnMenu(string columna) => hayPermisoEnMenu
            ? " AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas v WHERE v.permiso = " + columna + ")"
            : string.Empty;

        // Each DELETE is wrapped in EXEC so it is compiled only after the IF has confirmed that
        // the table and column exist. Written inline, it would fail to compile on a schema without
        // them.
        Exec(c, tx, $@"
IF OBJECT_ID('dbo.RolPermisos','U') IS NOT NULL AND COL_LENGTH('dbo.RolPermisos','Permiso') IS NOT NULL
    EXEC('DELETE FROM dbo.RolPermisos WHERE Permiso IN ({claves}){SinUsoEnMenu("dbo.RolPermisos.Permiso")}');");

        Exec(c, tx, $@"
IF OBJECT_ID('dbo.Autorizaciones','U') IS NOT NULL AND COL_LENGTH('dbo.Autorizaciones','Permiso') IS NOT NULL
    EXEC('DELETE FROM dbo.Autorizaciones WHERE Permiso IN ({claves}){SinUsoEnMenu("dbo.Autorizaciones.Permiso")}');");

        Exec(c, tx, $@"
IF OBJECT_ID('dbo.FuncionesPermiso','U') IS NOT NULL AND COL_LENGTH('dbo.FuncionesPermiso','Clave') IS NOT NULL
    EXEC('DELETE FROM dbo.FuncionesPermiso WHERE Clave IN ({claves}){SinUsoEnMenu("dbo.FuncionesPermiso.Clave")}');");
    }

    /// <summary>
    /// Adds the generic-return menu entry, then fills its permission, subgroup and icon only where
    /// they are still empty.
    /// </summary>
    internal static void V469_MenuRetornoGenerico(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table there is nothing to add.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // The insert is keyed on nombre_vista, so a second run adds no duplicate row.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'RetornoGenerico')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Inventarios',N'Regresar genérico a bodega',N'RetornoGenerico',N'GenericoComposicion',
            N'EDICION',1,9,136,N'FrmRetornoGenerico',N'FrmRetornoGenerico');");
        // La compuerta le cuelga de la transferencia.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_INV_TRANSFERENCIA'
     WHERE nombre_vista = N'RetornoGenerico' AND ISNULL(permiso, N'') = N'';");
        // Here only NULL counts as empty. An empty-string subgroup is kept, unlike permiso and
        // icono, which also treat '' as unset.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Compuestos y rollos'
     WHERE nombre_vista = N'RetornoGenerico' AND subgrupo IS NULL;");
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon%20builder/shopping_package.svg'
     WHERE nombre_vista = N'RetornoGenerico' AND ISNULL(icono, N'') = N'';");
    }

    /// <summary>
    /// Inserts the ledger-review entry into the Contabilidad menu, then gives it a permission and
    /// subgroup if none is set yet.
    /// </summary>
    internal static void V670_RevisionLibro(SqlConnection c, SqlTransaction tx)
    {
        // The entry counts as present if either its item name or its form already appears in
        // Contabilidad. orden_modulo takes the smallest value already in that module, or 5 when
        // the module has no rows.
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
           166, @form, NULL;", c, tx))
        {
            cmd.Parameters.AddWithValue("@item", "Revisión de lo contabilizado con reglas anteriores");
            cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmRevisionLibro");
            cmd.ExecuteNonQuery();
        }
        // Misma compuerta que el formulario de pólizas: quien consulta pólizas revisa el libro.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmRevisionLibro''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        // Uses doubled quotes, as the permission update above does. Only a NULL or blank subgroup
        // is replaced, so an entry already placed elsewhere keeps its subgroup.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Pólizas''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmRevisionLibro''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
    }

    /// <summary>
    /// The whole step is delegated to RestauranteMigration.CrearTablasRuteoPorClave on the same
    /// transaction.
    /// </summary>
    internal static void V555_RuteoImpresionPorClave(SqlConnection c, SqlTransaction tx)
    {
        IxriZo.Restaurante.RestauranteMigration.CrearTablasRuteoPorClave(c, tx);
    }

    /// <summary>
    /// Runs SqlSerieAjustePoliza only when Polizas exists, and otherwise does nothing.
    /// </summary>
    internal static void V656_SerieAjustePoliza(SqlConnection c, SqlTransaction tx)
    {
        if (!TablaExisteMig(c, tx, "Polizas")) return;
        Exec(c, tx, SqlSerieAjustePoliza);
    }

    /// <summary>
    /// Adds the menu entry for filling restock orders, grants its permission to roles that can
    /// already transfer, and then runs V285.
    /// </summary>
    internal static void V506_SurtirOrdenesAparte(SqlConnection c, SqlTransaction tx)
    {
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            // The insert is keyed on nombre_vista. The three updates that follow each fill a
            // column only if that column exists and is still empty.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'SurtirOrdenesResurtido')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Inventarios',N'Surtir órdenes de resurtido',N'SurtirOrdenesResurtido',N'OrdenesResurtido',
            N'EDICION',1,9,120,N'FrmSurtirOrdenes',N'FrmSurtirOrdenes');");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_INV_RESURTIDO_SURTIR'
     WHERE nombre_vista = N'SurtirOrdenesResurtido' AND ISNULL(permiso, N'') = N'';");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Existencias'
     WHERE nombre_vista = N'SurtirOrdenesResurtido' AND subgrupo IS NULL;");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET icono = N'dx:svgimages/icon builder/shopping_delivery.svg'
     WHERE nombre_vista = N'SurtirOrdenesResurtido' AND ISNULL(icono, N'') = N'';");
        }

        if (TablaExisteMig(c, tx, "RolPermisos"))
        {
            // Copies the grant. For example, role 3 holding FUNC_INV_TRANSFERENCIA gets one
            // FUNC_INV_RESURTIDO_SURTIR row. DISTINCT and NOT EXISTS keep a second run, or several
            // matching rows, from adding duplicates.
            Exec(c, tx, @"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, N'FUNC_INV_RESURTIDO_SURTIR'
FROM   dbo.RolPermisos rp
WHERE  rp.Permiso = N'FUNC_INV_TRANSFERENCIA'
  AND  NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                   WHERE x.IdRol = rp.IdRol AND x.Permiso = N'FUNC_INV_RESURTIDO_SURTIR');");
        }

        // The inventory-at-date function migration is run again as the last step of this
        // migration.
        V285_TvfInventarioAFecha(c, tx);
    }

    /// <summary>
    /// Creates the transfer header and detail tables when they are absent. A table that already
    /// exists is left untouched, including its indexes and keys.
    /// </summary>
    internal static void V561_TablasDelTraspaso(SqlConnection c, SqlTransaction tx)
    {
        // The header defaults Fecha to dbo.fn_HoraLocal(), so that function must already exist.
        // Each index is created through its own EXEC, which runs after CREATE TABLE. The filtered
        // indexes cover only shipments with Estatus 'Enviada' and transfers linked to a restock
        // order.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Transferencias', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Transferencias (
        IdTransferencia  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Transferencias PRIMARY KEY CLUSTERED,
        Folio            NVARCHAR(50)  NOT NULL CONSTRAINT UQ_Transferencias_Folio UNIQUE,
        Fecha            DATETIME      NOT NULL CONSTRAINT DF_Transferencias_Fecha DEFAULT (dbo.fn_HoraLocal()),
        IdAlmacenOrigen  INT           NOT NULL,
        IdAlmacenDestino INT           NOT NULL,
        IdUsuario        INT           NULL,
        Observaciones    NVARCHAR(500) NULL,
        Estatus          NVARCHAR(20)  NOT NULL,
        FechaEnvio       DATETIME      NULL,
        FechaRecepcion   DATETIME      NULL,
        IdOrdenResurtido INT           NULL
    );
    EXEC(N'CREATE NONCLUSTERED INDEX IX_Transferencias_Fecha ON dbo.Transferencias (Fecha DESC)');
    EXEC(N'CREATE NONCLUSTERED INDEX IX_Transferencias_EnCamino ON dbo.Transferencias (IdAlmacenDestino, Fecha) WHERE Estatus = ''Enviada''');
    EXEC(N'CREATE NONCLUSTERED INDEX IX_Transferencias_OrdenResurtido ON dbo.Transferencias (IdOrdenResurtido) WHERE IdOrdenResurtido IS NOT NULL');
END");

        // Both index and key are created only together with a new table. For example, if
        // Transferencias is keyed by a unique index on (IdTransferencia, Folio), the count is 2,
        // no foreign key is added, and the lookup index is still created.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleTransferencias', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DetalleTransferencias (
        IdDetalleTransferencia INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DetalleTransferencias PRIMARY KEY CLUSTERED,
        IdTransferencia        INT           NOT NULL,
        Linea                  INT           NOT NULL,
        IdArticulo             INT           NOT NULL,
        Cantidad               DECIMAL(18,4) NOT NULL,
        ExistenciaOrigenAntes  DECIMAL(18,4) NOT NULL CONSTRAINT DF_DetalleTransferencias_ExistenciaOrigenAntes DEFAULT (0),
        ExistenciaDestinoAntes DECIMAL(18,4) NOT NULL CONSTRAINT DF_DetalleTransferencias_ExistenciaDestinoAntes DEFAULT (0),
        CostoUltimoSnap        DECIMAL(18,4) NULL,
        CostoPromedioSnap      DECIMAL(18,4) NULL,
        CostoPepsSnap          DECIMAL(18,4) NULL,
        IdArticuloTalla        INT           NULL,
        CantidadRecibida       DECIMAL(18,4) NULL,
        CantidadMerma          DECIMAL(18,4) NULL,
        CantidadDevuelta       DECIMAL(18,4) NULL
    );
    -- La llave al encabezado, solo si el encabezado tiene IdTransferencia como llave de UNA columna: sobre otra forma el
    -- ALTER truena y con él la migración entera.
    IF EXISTS (SELECT 1
                 FROM sys.indexes i
                 JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1
                 JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                WHERE i.object_id = OBJECT_ID(N'dbo.Transferencias') AND i.is_unique = 1 AND col.name = N'IdTransferencia'
                  AND (SELECT COUNT(*) FROM sys.index_columns k
                        WHERE k.object_id = i.object_id AND k.index_id = i.index_id AND k.key_ordinal > 0) = 1)
        EXEC(N'ALTER TABLE dbo.DetalleTransferencias ADD CONSTRAINT FK_DetalleTransferencias_Transferencias FOREIGN KEY (IdTransferencia) REFERENCES dbo.Transferencias (IdTransferencia)');
    EXEC(N'CREATE NONCLUSTERED INDEX IX_DetalleTransferencias_IdTransferencia ON dbo.DetalleTransferencias (IdTransferencia)');
END");
    }

    /// <summary>
    /// Adds an optional size key to sale lines and inventory counts, then publishes a sales-by-size
    /// report in the menu.
    /// </summary>
    internal static void V437_VentaYEntradaPorTalla(SqlConnection c, SqlTransaction tx)
    {
        // The sale-line steps are skipped when DetalleVentas does not exist.
        if (TablaExisteMig(c, tx, "DetalleVentas"))
        {
            // The column is added only if absent. The later statements check it again, because
            // each Exec runs as its own batch.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','IdArticuloTalla') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD IdArticuloTalla INT NULL;");
            // The foreign key is added only when ArticulosTalla exists and no key with this name
            // exists yet, so a repeated run does not fail on a duplicate constraint.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','IdArticuloTalla') IS NOT NULL
   AND OBJECT_ID(N'dbo.ArticulosTalla', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_DetalleVentas_ArticuloTalla')
    ALTER TABLE dbo.DetalleVentas ADD CONSTRAINT FK_DetalleVentas_ArticuloTalla
        FOREIGN KEY (IdArticuloTalla) REFERENCES dbo.ArticulosTalla(IdArticuloTalla);");
            // Índice cubriente filtrado a los renglones que traen clave.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','IdArticuloTalla') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_DetalleVentas_ArticuloTalla'
                     AND object_id = OBJECT_ID(N'dbo.DetalleVentas'))
    CREATE INDEX IX_DetalleVentas_ArticuloTalla
        ON dbo.DetalleVentas (IdArticuloTalla)
        INCLUDE (IdVenta, IdArticulo, Cantidad, Total)
        WHERE IdArticuloTalla IS NOT NULL;");
        }

        // Both count-detail columns are added independently, so a table that already has one of
        // them gets only the other.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.ConteoInventarioDetalle','IdArticuloTalla') IS NULL
        ALTER TABLE dbo.ConteoInventarioDetalle ADD IdArticuloTalla INT NULL;
    IF COL_LENGTH('dbo.ConteoInventarioDetalle','Talla') IS NULL
        ALTER TABLE dbo.ConteoInventarioDetalle ADD Talla NVARCHAR(30) NULL;
END");

        // Without the menu table the report entry and its settings are skipped, though the column
        // changes above have already run.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // orden_modulo is copied from an active Ventas row, or set to 10 when there is none. The
        // entry is matched by module and item name.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Ventas' AND nombre_item = N'Qué tallas se vendieron')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Qué tallas se vendieron',N'VentasPorTalla',N'DetalleVentas',N'CONSULTA',1,
            ISNULL((SELECT TOP 1 orden_modulo FROM dbo.VistasPersonalizadas
                     WHERE modulo = N'Ventas' AND activo = 1), 10),
            340, N'FrmReporteVentasPorTalla', NULL);");
        // La compuerta se le cuelga solo si todavía no trae una, para no pisar una que ya tengan configurada.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_VENTAS'
     WHERE modulo = N'Ventas' AND nombre_item = N'Qué tallas se vendieron'
       AND ISNULL(permiso, N'') = N'';");
        // Only a NULL subgroup is replaced. An empty string is kept as configured.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Notas de venta'
     WHERE modulo = N'Ventas' AND nombre_item = N'Qué tallas se vendieron'
       AND subgrupo IS NULL;");
        // The icon is set only when it is NULL or empty, so a configured icon is never
        // overwritten.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/actions_table.svg'
     WHERE modulo = N'Ventas' AND nombre_item = N'Qué tallas se vendieron'
       AND ISNULL(icono, N'') = N'';");
    }
}

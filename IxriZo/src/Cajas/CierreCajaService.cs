/*
 * Records a cash-register closing into the history tables cierres_caja and
 * cierres_caja_denominaciones, lists those records by store and date range, and prints or previews
 * one of them as a ticket. RegistrarCierre reads the closing's figures from CorteCaja and joins
 * the cashbox number and user name. It then adds the document folio ranges and denomination counts
 * and writes everything in one transaction. ImprimirCierre reads a stored row, widens its time
 * window in memory with AjustarVentanaReal, loads its denominations and hands both to
 * CierreCajaReport. Writing and listing first run AsegurarTablas, so the history schema is created
 * or extended on demand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Holds no state: each public method opens its own connection from SqlConnectionFactory, and
    /// AsegurarTablas opens yet another one, so schema changes are never part of a caller's
    /// transaction.
    /// </summary>
    public static class CierreCajaService
    {
        /// <summary>
        /// Registra el cierre en cierres_caja y cierres_caja_denominaciones.
        /// Retorna el Id (valor de cierres_caja.id) del registro creado.
        /// </summary>
        public static int RegistrarCierre(
            CajaService.CorteZResultado resultado,
            List<DenominacionEfectivo> denominaciones)
        {
            // Runs first so the INSERT below finds every column it names, including those that
            // exist only through the guarded ALTER TABLE statements.
            AsegurarTablas();

            using SqlConnection cnn = SqlConnectionFactory.OpenNew();

            // Fallback when neither cashbox-number column exists or the lookup fails: the literal
            // 0 goes straight into the SELECT, so numero_caja is stored as 0.
            string nombreColumnaCaja = "0";
            try
            {
                // Finds which of the two column names dbo.Cajas actually has, preferring Numero
                // when both exist; only a name returned by this query is ever interpolated into
                // the SQL text.
                using var cmdCaja = new SqlCommand(@"
                    SELECT TOP 1 name
                    FROM sys.columns
                    WHERE object_id = OBJECT_ID('dbo.Cajas')
                      AND name IN ('Numero', 'NumeroCaja')
                    ORDER BY CASE WHEN name = 'Numero' THEN 0 ELSE 1 END", cnn);

                // With no matching row ExecuteScalar returns null, the null-conditional keeps it
                // null, and the check below leaves the fallback in place.
                var columnaCaja = cmdCaja.ExecuteScalar()?.ToString();
                if (!string.IsNullOrWhiteSpace(columnaCaja))
                {
                    // With column Numero this becomes ISNULL(c.[Numero], 0), so a closing without
                    // a matching Cajas row from the LEFT JOIN still gets 0, which the NOT NULL
                    // numero_caja column accepts.
                    nombreColumnaCaja = $"ISNULL(c.[{columnaCaja}], 0)";
                }
            }
            catch { }

            // A positive IdCorteCaja identifies the closing exactly; zero or negative falls back
            // to the folio, and when several rows share that folio, TOP 1 with the ORDER BY picks
            // the one with the highest IdCorteCaja.
            bool idValido = resultado.IdCorteCaja > 0;
            string whereCorte = idValido
                ? "WHERE cc.IdCorteCaja = @IdCorteCaja"
                : "WHERE cc.Folio = @Folio ORDER BY cc.IdCorteCaja DESC";

            // Both helpers return SQL expressions written against the alias cc, so the FROM clause
            // must keep that alias.
            string exprApertura = CajaService.ExprAperturaTurno("cc");
            string exprCierre   = CajaService.ExprCierreTurno("cc");

            // IdFormaPagoFondo is probed before being named and becomes a typed NULL when
            // CorteCaja lacks it, so the same query runs on older and newer schemas. Diferencia is
            // counted minus expected, e.g. 950 counted against 1000 expected gives -50; if either
            // side is NULL it becomes 0.
            string sqlCorte = $@"
                SELECT TOP 1
                    cc.IdCorteCaja,
                    {nombreColumnaCaja} AS NumeroCaja,
                    ISNULL(u.Nombre, @UsuarioActual) AS Usuario,
                    {exprApertura} AS FechaApertura,
                    {exprCierre} AS FechaCierre,
                    cc.FondoInicial,
                    cc.VentasEfectivo,
                    cc.VentasTarjeta,
                    cc.VentasTransferencia,
                    cc.VentasOtros,
                    cc.TotalVentas,
                    cc.EfectivoEsperado,
                    cc.EfectivoReal,
                    ISNULL(cc.EfectivoReal - cc.EfectivoEsperado, 0) AS Diferencia,
                    cc.IdCaja   AS IdCaja,
                    cc.IdTienda AS IdTienda,
                    {(ColumnaExisteCierre(cnn, "CorteCaja", "IdFormaPagoFondo") ? "cc.IdFormaPagoFondo" : "CAST(NULL AS INT)")} AS IdFormaPagoFondo
                FROM CorteCaja cc
                LEFT JOIN Cajas c ON c.IdCaja = cc.IdCaja
                LEFT JOIN Usuarios u ON u.IdUsuario = cc.IdCajero
                {whereCorte}";

            DataTable dtCorte;

            using (SqlCommand cmdCorte = new SqlCommand(sqlCorte, cnn))
            {
                if (idValido)
                    cmdCorte.Parameters.AddWithValue("@IdCorteCaja", resultado.IdCorteCaja);
                else
                    cmdCorte.Parameters.AddWithValue("@Folio", resultado.Folio);

                // Used only when the cashier has no row in Usuarios; the chain is full name, then
                // login, then the fixed text Usuario.
                cmdCorte.Parameters.AddWithValue("@UsuarioActual",
                    Program.UsuarioActual?.NombreCompleto
                    ?? Program.UsuarioActual?.Usuario
                    ?? "Usuario");

                dtCorte = new DataTable();
                // The adapter uses the already open connection and leaves it open for the
                // statements that follow.
                new SqlDataAdapter(cmdCorte).Fill(dtCorte);
            }

            // Fails before the transaction starts, so nothing is written when the closing cannot
            // be found.
            if (dtCorte.Rows.Count == 0)
                throw new InvalidOperationException("No se encontró información del cierre para registrar historial.");

            // Every value inserted below is copied from this row as read, without conversion, so
            // its types are those CorteCaja returns.
            DataRow cierre = dtCorte.Rows[0];

            int nuevoId;

            // La inserción y la lectura de los folios de documentos van en una sola
            // transacción para que ambas vean el mismo estado.
            SqlTransaction trx = cnn.BeginTransaction();
            // Any exception from here on, including one from GuardarDenominaciones, rolls back
            // both the history row and its denominations.
            try
            {

            // The INSERT and SCOPE_IDENTITY run in one batch, so the returned id is the identity
            // produced by this statement and not by an insert from another session.
            using (SqlCommand cmd = new SqlCommand(@"
                INSERT INTO cierres_caja
                (
                    numero_caja, usuario, fecha_apertura, fecha_cierre,
                    monto_inicial, ventas_efectivo, ventas_tarjeta, ventas_transferencia,
                    ventas_otros, total_ventas,
                    efectivo_esperado, efectivo_contado, diferencia,
                    folio_venta_ini, folio_venta_fin, folio_factura_ini, folio_factura_fin, folio_mov_ini, folio_mov_fin,
                    folio_alm_ini, folio_alm_fin, folio_pedido_ini, folio_pedido_fin, folio_cotiz_ini, folio_cotiz_fin,
                    id_caja, id_tienda, retiros, incrementos, id_forma_pago_fondo, apertura_id
                )
                VALUES
                (
                    @numero_caja, @usuario, @fecha_apertura, @fecha_cierre,
                    @monto_inicial, @ventas_efectivo, @ventas_tarjeta, @ventas_transferencia,
                    @ventas_otros, @total_ventas,
                    @efectivo_esperado, @efectivo_contado, @diferencia,
                    @folio_venta_ini, @folio_venta_fin, @folio_factura_ini, @folio_factura_fin, @folio_mov_ini, @folio_mov_fin,
                    @folio_alm_ini, @folio_alm_fin, @folio_pedido_ini, @folio_pedido_fin, @folio_cotiz_ini, @folio_cotiz_fin,
                    @id_caja, @id_tienda, @retiros, @incrementos, @id_forma_pago_fondo, @apertura_id
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@numero_caja", cierre["NumeroCaja"]);
                cmd.Parameters.AddWithValue("@usuario", cierre["Usuario"]);
                cmd.Parameters.AddWithValue("@fecha_apertura", cierre["FechaApertura"]);
                cmd.Parameters.AddWithValue("@fecha_cierre", cierre["FechaCierre"]);
                cmd.Parameters.AddWithValue("@monto_inicial", cierre["FondoInicial"]);
                cmd.Parameters.AddWithValue("@ventas_efectivo", cierre["VentasEfectivo"]);
                cmd.Parameters.AddWithValue("@ventas_tarjeta", cierre["VentasTarjeta"]);
                cmd.Parameters.AddWithValue("@ventas_transferencia", cierre["VentasTransferencia"]);
                cmd.Parameters.AddWithValue("@ventas_otros", cierre["VentasOtros"]);
                cmd.Parameters.AddWithValue("@total_ventas", cierre["TotalVentas"]);
                cmd.Parameters.AddWithValue("@efectivo_esperado", cierre["EfectivoEsperado"]);
                cmd.Parameters.AddWithValue("@efectivo_contado", cierre["EfectivoReal"]);
                cmd.Parameters.AddWithValue("@diferencia", cierre["Diferencia"]);
                // Rango de folios de TICKET del corte (igual que factura/movimiento): se persiste
                // para auditoría y para reimpresión. NULL si el turno no tuvo ventas/facturas/mov.
                cmd.Parameters.AddWithValue("@folio_venta_ini",   ipf(resultado.FolioVentaInicial));
                cmd.Parameters.AddWithValue("@folio_venta_fin",   ipf(resultado.FolioVentaFinal));
                cmd.Parameters.AddWithValue("@folio_factura_ini", ipf(resultado.FolioFacturaInicial));
                cmd.Parameters.AddWithValue("@folio_factura_fin", ipf(resultado.FolioFacturaFinal));
                cmd.Parameters.AddWithValue("@folio_mov_ini",     ipf(resultado.FolioMovInicial));
                cmd.Parameters.AddWithValue("@folio_mov_fin",     ipf(resultado.FolioMovFinal));
                // V454: el corte tiene que decir QUE amparó. Almacén, pedidos y cotizaciones
                // se cortan por el mismo turno y hasta hoy no quedaban en el histórico, así
                // que dos cortes del mismo día no se podían separar.
                var foliosDoc = new CajaService.FoliosDelTurno();
                // Failures here are logged and swallowed: the closing is still registered, with
                // the warehouse, order and quote folios taken from a freshly constructed
                // foliosDoc.
                try
                {
                    // The store falls back to Program.IdTienda when the closing row has none,
                    // while a missing cashbox is passed as null.
                    object oApertura = dtCorte.Columns.Contains("IdCorteCaja") ? dtCorte.Rows[0]["IdCorteCaja"] : DBNull.Value;
                    if (oApertura != DBNull.Value)
                        foliosDoc = CajaService.FoliosDelTurnoPorFrontera(cnn, trx,
                            dtCorte.Columns.Contains("IdTienda") && dtCorte.Rows[0]["IdTienda"] != DBNull.Value
                                ? Convert.ToInt32(dtCorte.Rows[0]["IdTienda"]) : Program.IdTienda,
                            dtCorte.Columns.Contains("IdCaja") && dtCorte.Rows[0]["IdCaja"] != DBNull.Value
                                ? Convert.ToInt32(dtCorte.Rows[0]["IdCaja"]) : (int?)null,
                            Convert.ToInt32(oApertura));
                }
                catch (Exception exc) { AppLogger.Debug("[CierreCajaService] folios de documentos: " + exc.Message); }
                // ipf turns null, empty or whitespace-only folios into DBNull, so the NVARCHAR
                // columns hold NULL rather than blank text.
                cmd.Parameters.AddWithValue("@folio_alm_ini",    ipf(foliosDoc.AlmIni));
                cmd.Parameters.AddWithValue("@folio_alm_fin",    ipf(foliosDoc.AlmFin));
                cmd.Parameters.AddWithValue("@folio_pedido_ini", ipf(foliosDoc.PedIni));
                cmd.Parameters.AddWithValue("@folio_pedido_fin", ipf(foliosDoc.PedFin));
                cmd.Parameters.AddWithValue("@folio_cotiz_ini",  ipf(foliosDoc.CotIni));
                cmd.Parameters.AddWithValue("@folio_cotiz_fin",  ipf(foliosDoc.CotFin));
                // The SELECT above always names IdCaja and IdTienda, so the Contains checks pass
                // and a NULL in CorteCaja is copied through as DBNull.
                cmd.Parameters.AddWithValue("@id_caja",   dtCorte.Columns.Contains("IdCaja")   ? dtCorte.Rows[0]["IdCaja"]   : DBNull.Value);
                cmd.Parameters.AddWithValue("@id_tienda", dtCorte.Columns.Contains("IdTienda") ? dtCorte.Rows[0]["IdTienda"] : DBNull.Value);
                // Retiros/Incrementos del turno: necesarios para que el TICKET reimpreso
                // muestre el mismo desglose que la pantalla.
                cmd.Parameters.AddWithValue("@retiros",     (object)resultado.Retiros);
                // Retiros and Incrementos come from the caller's in-memory result, not from the
                // CorteCaja row read above.
                cmd.Parameters.AddWithValue("@incrementos", (object)resultado.Incrementos);
                // Forma de pago del fondo inicial (puede ser NULL en turnos viejos)
                cmd.Parameters.AddWithValue("@id_forma_pago_fondo",
                    dtCorte.Columns.Contains("IdFormaPagoFondo") && dtCorte.Rows[0]["IdFormaPagoFondo"] != DBNull.Value
                        ? dtCorte.Rows[0]["IdFormaPagoFondo"]
                        : (object)DBNull.Value);
                // Apertura de origen: vínculo exacto cierre->movimientos (V378 ticket reimpreso).
                cmd.Parameters.AddWithValue("@apertura_id",
                    dtCorte.Columns.Contains("IdCorteCaja") && dtCorte.Rows[0]["IdCorteCaja"] != DBNull.Value
                        ? dtCorte.Rows[0]["IdCorteCaja"]
                        : (object)DBNull.Value);

                // This identity becomes the cierre_id foreign key for the denominations and is the
                // method's return value.
                nuevoId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Must follow the insert: the foreign key on cierre_id needs the parent row, which is
            // visible here because both statements share trx.
            GuardarDenominaciones(nuevoId, denominaciones, cnn, trx);
            // Commits only after every denomination is written, so the history never holds a
            // closing without its counted cash.
            trx.Commit();
            return nuevoId;
            }
            catch
            {
                // Rollback errors are ignored so that the throw below rethrows the original
                // exception with its stack trace intact.
                try { trx.Rollback(); } catch { }
                throw;
            }
            finally
            {
                // Disposes the transaction on every path; after Commit or Rollback this only
                // releases resources.
                trx?.Dispose();
            }
        }

        /// <summary>
        /// Ajusta la ventana de un cierre del historial a la apertura y el cierre reales que
        /// CorteCaja guarda (FechaAperturaReal / FechaCierreReal). El cierre se extiende cuando
        /// el real difiere del fin declarado, o al día siguiente en un turno nocturno; la
        /// apertura solo se adelanta.
        /// </summary>
        public static void AjustarVentanaReal(SqlConnection cnn, DataRow cierre)
        {
            // Best effort throughout: any exception is logged, and the row keeps whatever was
            // already changed before it.
            try
            {
                // Returns silently for a null row, a table without apertura_id or fecha_cierre, or
                // a closing saved without apertura_id, leaving the row untouched.
                if (cierre == null) return;
                var cols = cierre.Table.Columns;
                if (!cols.Contains("apertura_id") || !cols.Contains("fecha_cierre")) return;
                if (cierre["apertura_id"] == DBNull.Value) return;

                int apertura = Convert.ToInt32(cierre["apertura_id"]);
                // Las columnas reales pueden no existir en bases anteriores.
                bool hayApReal = ColumnaExisteCierre(cnn, "CorteCaja", "FechaAperturaReal");
                // Each probe is a separate query on cnn; when neither column exists there is
                // nothing to compare, so the method stops before reading CorteCaja.
                bool hayCiReal = ColumnaExisteCierre(cnn, "CorteCaja", "FechaCierreReal");
                if (!hayApReal && !hayCiReal) return;
                // An absent column is replaced by a typed NULL, so the reader code below stays the
                // same and that value stays null.
                string exprAp = hayApReal ? "FechaAperturaReal" : "CAST(NULL AS datetime)";
                string exprCi = hayCiReal ? "FechaCierreReal" : "CAST(NULL AS datetime)";

                DateTime? apReal = null, ciReal = null, fecha = null;
                TimeSpan? hInicio = null, hFin = null;

                using (var cmd = new SqlCommand(
                    $"SELECT TOP 1 {exprAp} AS ApReal, {exprCi} AS CiReal, Fecha, HoraInicio, HoraFin " +
                    "FROM dbo.CorteCaja WHERE IdCorteCaja = @ap", cnn))
                {
                    // Caps the read at 15 seconds; a timeout throws and is caught below, leaving
                    // the window unchanged.
                    cmd.CommandTimeout = 15;
                    cmd.Parameters.AddWithValue("@ap", apertura);
                    using var r = cmd.ExecuteReader();
                    if (!r.Read()) return;
                    if (r["ApReal"]     != DBNull.Value) apReal  = Convert.ToDateTime(r["ApReal"]);
                    if (r["CiReal"]     != DBNull.Value) ciReal  = Convert.ToDateTime(r["CiReal"]);
                    if (r["Fecha"]      != DBNull.Value) fecha   = Convert.ToDateTime(r["Fecha"]);
                    // These casts expect SQL time values; any other type throws and is handled by
                    // the outer catch.
                    if (r["HoraInicio"] != DBNull.Value) hInicio = (TimeSpan)r["HoraInicio"];
                    if (r["HoraFin"]    != DBNull.Value) hFin    = (TimeSpan)r["HoraFin"];
                }

                // The declared end is the date part of Fecha plus HoraFin, e.g. HoraFin 18:00
                // gives 18:00 on Fecha's day; without either value there is no declared end.
                DateTime? finDeclarado = fecha.HasValue && hFin.HasValue ? fecha.Value.Date.Add(hFin.Value) : null;
                DateTime cierreActual = Convert.ToDateTime(cierre["fecha_cierre"]);

                // El cierre real cuenta solo si difiere del fin declarado (más de un segundo).
                bool extender = ciReal.HasValue
                    && (!finDeclarado.HasValue || Math.Abs((ciReal.Value - finDeclarado.Value).TotalSeconds) > 1);

                // Turno nocturno (HoraFin < HoraInicio): cierra al día siguiente.
                if (!extender && finDeclarado.HasValue && hInicio.HasValue && hFin.HasValue
                    && hFin.Value < hInicio.Value)
                {
                    ciReal = finDeclarado.Value.AddDays(1);
                    extender = true;
                }

                // The close only moves later: a candidate earlier than or equal to the stored
                // fecha_cierre is ignored.
                if (extender && ciReal.Value > cierreActual)
                    cierre["fecha_cierre"] = ciReal.Value;

                // The opening only moves earlier; both changes touch this DataRow alone and are
                // never written back to cierres_caja.
                if (apReal.HasValue && cols.Contains("fecha_apertura"))
                {
                    DateTime aperturaActual = Convert.ToDateTime(cierre["fecha_apertura"]);
                    if (apReal.Value < aperturaActual)
                        cierre["fecha_apertura"] = apReal.Value;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at debug level, so callers such as ImprimirCierre
                // cannot tell whether the adjustment ran.
                AppLogger.Debug("[CierreCajaService.AjustarVentanaReal] " + ex.Message);
            }
        }

        /// <summary>
        /// Obtiene la lista de cierres filtrable por tienda y rango de fechas.
        /// </summary>
        public static DataTable ObtenerConsultaCierres(int? idTienda, DateTime desde, DateTime hasta)
        {
            // Creates the tables on first use, so an empty database returns an empty table instead
            // of an error.
            AsegurarTablas();

            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(@"
                SELECT
                    id,
                    numero_caja,
                    usuario,
                    fecha_apertura,
                    fecha_cierre,
                    total_ventas,
                    efectivo_esperado,
                    efectivo_contado,
                    diferencia
                FROM cierres_caja
                WHERE (@IdTienda IS NULL OR id_tienda = @IdTienda)
                  AND fecha_cierre >= @Desde
                  AND fecha_cierre <  DATEADD(DAY, 1, @Hasta)
                ORDER BY id DESC", cnn);

            // NULL selects all stores; with a store given, rows whose id_tienda is NULL never
            // match, because SQL comparisons with NULL are not true.
            cmd.Parameters.AddWithValue("@IdTienda", (object)idTienda ?? DBNull.Value);
            // Time of day is dropped from both ends: Desde starts at midnight, and the WHERE adds
            // one day to Hasta with a strict less-than, so a closing at 23:59 on the Hasta day is
            // included and one at the following midnight is not.
            cmd.Parameters.AddWithValue("@Desde", desde.Date);
            // V374: rango inclusivo hasta el FIN del día Hasta (no medianoche), para que
            // los turnos del último día del rango no queden fuera del historial.
            cmd.Parameters.AddWithValue("@Hasta", hasta.Date);

            DataTable dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            // Rows come newest id first; the DataTable is disconnected, so it stays usable after
            // the connection is disposed.
            return dt;
        }

        /// <summary>
        /// Reimprime el ticket resumen de un cierre a partir del historial.
        /// </summary>
        public static void ReimprimirCierre(int cierreId)
            => ImprimirCierre(cierreId, mostrarPreview: false);

        /// <summary>
        /// V342: Imprime (o previsualiza) el ticket de un cierre del historial usando el
        /// "formato para impresión" configurado para Cortes (FORMATO_IMPRESION_CORTE).
        /// Respeta el formato configurado, resuelve la impresora y soporta
        /// previsualización antes de imprimir.
        /// </summary>
        public static void ImprimirCierre(int cierreId, bool mostrarPreview)
        {
            // El corte tiene formato PROPIO; nunca se toma el de la venta.
            var formato = FormatoImpresion.Para("FORMATO_IMPRESION_CORTE");
            // Output is resolved before the database is touched, so cancelling opens no
            // connection; preview is requested when the caller asks for it or when
            // PrintCopiesHelper.SeraPrevia reports it for CORTE.
            var salida = SalidaImpresionUi.Resolver(null, "CORTE", formato, null,
                mostrarPreview || PrintCopiesHelper.SeraPrevia("CORTE"));
            if (salida == null) return; // usuario canceló la previsualización
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();

            DataTable dtResumen = new DataTable();
            // SELECT * keeps every history column available to the report and to
            // AjustarVentanaReal, including those added through AsegurarTablas.
            using (SqlCommand cmd = new SqlCommand("SELECT * FROM cierres_caja WHERE id = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", cierreId);
                new SqlDataAdapter(cmd).Fill(dtResumen);
            }

            // An unknown id throws before anything has been printed.
            if (dtResumen.Rows.Count == 0)
                throw new InvalidOperationException("Cierre no encontrado.");

            // Must run before the report is built, because it edits fecha_apertura and
            // fecha_cierre in this row in place.
            AjustarVentanaReal(cnn, dtResumen.Rows[0]);

            DataTable dtDenominaciones = new DataTable();
            // Ordered by id, which is the insertion order used by GuardarDenominaciones;
            // denominations with a zero count were never stored, so they never appear.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT denominacion, cantidad, importe FROM cierres_caja_denominaciones WHERE cierre_id = @id ORDER BY id",
                cnn))
            {
                cmd.Parameters.AddWithValue("@id", cierreId);
                new SqlDataAdapter(cmd).Fill(dtDenominaciones);
            }

            // The report receives the adjusted summary row and the denomination table directly;
            // nothing here writes back to the database.
            var report = new CierreCajaReport(
                dtResumen.Rows[0],
                dtDenominaciones,
                false,
                // Solo se pasa el formato cuando la salida eligió uno distinto del configurado.
                ReferenceEquals(salida.Formato, formato) ? null : salida.Formato);
            var pt = new ReportPrintTool(report);
            // The closing id, as text, identifies this output in the CORTE print record.
            var registro = new IxriZo.Impresion.RegistroImpresion("CORTE", cierreId.ToString());
            // V378: si el operador eligió preview, se muestra SIEMPRE, sin importar las
            // reglas por tipo.
            if (mostrarPreview)
            {
                // The explicit preview path does not use salida and passes true where the print
                // path passes false.
                PrintCopiesHelper.Previa(pt, "CORTE", registro, true);
            }
            else
            {
                // Printing goes through salida, so the printer and format resolved above are the
                // ones used.
                PrintCopiesHelper.Imprimir(pt, salida, "CORTE", registro, false);
            }
        }

        /// <summary>
        /// Writes one row per denomination with a positive count, using the caller's connection and
        /// transaction so that a failure undoes the whole closing; a null list throws at the
        /// foreach and is rolled back by RegistrarCierre.
        /// </summary>
        private static void GuardarDenominaciones(
            int cierreId,
            List<DenominacionEfectivo> denominaciones,
            SqlConnection cnn,
            SqlTransaction trx)
        {
            foreach (var d in denominaciones)
            {
                // Zero and negative counts are skipped, so a denomination counted as 0 leaves no
                // row.
                if (d.Cantidad <= 0) continue;

                using SqlCommand cmd = new SqlCommand(@"
                    INSERT INTO cierres_caja_denominaciones (cierre_id, denominacion, cantidad, importe)
                    VALUES (@cierre_id, @denominacion, @cantidad, @importe)", cnn, trx);

                cmd.Parameters.AddWithValue("@cierre_id", cierreId);
                cmd.Parameters.AddWithValue("@denominacion", d.Denominacion);
                cmd.Parameters.AddWithValue("@cantidad", d.Cantidad);
                // Importe is stored as supplied, not recomputed from denomination and count.
                cmd.Parameters.AddWithValue("@importe", d.Importe);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is absent, so both cases
        /// yield false; the dbo schema prefix is always added to the table name.
        /// </summary>
        private static bool ColumnaExisteCierre(SqlConnection cnn, string tabla, string columna)
        {
            using SqlCommand cmd = new SqlCommand(@"
                SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            // A NULL scalar maps to 0 and therefore to false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // Asegura el esquema del histórico de cierres: crea las tablas y las columnas
        // que falten.
        internal static void AsegurarEsquema()
        {
            // Internal entry point that lets other classes run the same idempotent schema setup.
            AsegurarTablas();
        }

        /// <summary>
        /// Idempotent: every CREATE is guarded by OBJECT_ID and every ALTER by COL_LENGTH, so once
        /// the schema is complete a run changes nothing. A new database gets the base tables first
        /// and then the added columns through the same ALTERs as an older one.
        /// </summary>
        private static void AsegurarTablas()
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.cierres_caja', 'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.cierres_caja(
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        numero_caja INT NOT NULL,
                        usuario NVARCHAR(120) NOT NULL,
                        fecha_apertura DATETIME NOT NULL,
                        fecha_cierre DATETIME NOT NULL,
                        monto_inicial DECIMAL(18,2) NOT NULL,
                        ventas_efectivo DECIMAL(18,2) NOT NULL DEFAULT 0,
                        ventas_tarjeta DECIMAL(18,2) NOT NULL DEFAULT 0,
                        ventas_transferencia DECIMAL(18,2) NOT NULL DEFAULT 0,
                        ventas_otros DECIMAL(18,2) NOT NULL DEFAULT 0,
                        total_ventas DECIMAL(18,2) NOT NULL DEFAULT 0,
                        efectivo_esperado DECIMAL(18,2) NOT NULL,
                        efectivo_contado DECIMAL(18,2) NOT NULL,
                        diferencia DECIMAL(18,2) NOT NULL
                    )
                END

                IF OBJECT_ID('dbo.cierres_caja_denominaciones', 'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.cierres_caja_denominaciones(
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        cierre_id INT NOT NULL,
                        denominacion NVARCHAR(40) NOT NULL,
                        cantidad INT NOT NULL,
                        importe DECIMAL(18,2) NOT NULL,
                        CONSTRAINT FK_cierres_caja_denominaciones_cierre
                            FOREIGN KEY (cierre_id) REFERENCES dbo.cierres_caja(id)
                    )
                END

                -- Rango de folios del corte (auditoría) en el histórico del ticket.
                IF COL_LENGTH('dbo.cierres_caja','folio_venta_ini')   IS NULL ALTER TABLE dbo.cierres_caja ADD folio_venta_ini   NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_venta_fin')   IS NULL ALTER TABLE dbo.cierres_caja ADD folio_venta_fin   NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_factura_ini') IS NULL ALTER TABLE dbo.cierres_caja ADD folio_factura_ini NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_factura_fin') IS NULL ALTER TABLE dbo.cierres_caja ADD folio_factura_fin NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_mov_ini')     IS NULL ALTER TABLE dbo.cierres_caja ADD folio_mov_ini     NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_mov_fin')     IS NULL ALTER TABLE dbo.cierres_caja ADD folio_mov_fin     NVARCHAR(50) NULL;

                -- V454: los tres documentos que faltaban. El corte tiene que decir QUE ampara, y sin
                -- estos rangos el almacen, los pedidos y las cotizaciones de dos cortes del mismo dia
                -- no se podian separar.
                IF COL_LENGTH('dbo.cierres_caja','folio_alm_ini')     IS NULL ALTER TABLE dbo.cierres_caja ADD folio_alm_ini     NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_alm_fin')     IS NULL ALTER TABLE dbo.cierres_caja ADD folio_alm_fin     NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_pedido_ini')  IS NULL ALTER TABLE dbo.cierres_caja ADD folio_pedido_ini  NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_pedido_fin')  IS NULL ALTER TABLE dbo.cierres_caja ADD folio_pedido_fin  NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_cotiz_ini')   IS NULL ALTER TABLE dbo.cierres_caja ADD folio_cotiz_ini   NVARCHAR(50) NULL;
                IF COL_LENGTH('dbo.cierres_caja','folio_cotiz_fin')   IS NULL ALTER TABLE dbo.cierres_caja ADD folio_cotiz_fin   NVARCHAR(50) NULL;

                -- Multi-caja: caja/tienda del corte, para que el ticket impreso desglose SOLO
                -- esta caja (antes mezclaba todas las cajas/tiendas del rango de fecha).
                IF COL_LENGTH('dbo.cierres_caja','id_caja')           IS NULL ALTER TABLE dbo.cierres_caja ADD id_caja           INT NULL;
                IF COL_LENGTH('dbo.cierres_caja','id_tienda')         IS NULL ALTER TABLE dbo.cierres_caja ADD id_tienda         INT NULL;

                -- Retiros/Incrementos del turno: el TICKET reimpreso los leía de columnas inexistentes
                -- (quedaban en 0), descuadrando el desglose de efectivo respecto a la pantalla/BD.
                IF COL_LENGTH('dbo.cierres_caja','retiros')     IS NULL ALTER TABLE dbo.cierres_caja ADD retiros     DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_retiros     DEFAULT 0;
                IF COL_LENGTH('dbo.cierres_caja','incrementos') IS NULL ALTER TABLE dbo.cierres_caja ADD incrementos DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_incrementos DEFAULT 0;

                -- Forma de pago del fondo inicial (V347): el ticket reimpreso necesita saber a qué
                -- forma atribuir monto_inicial — NULL en cierres viejos, tratado como Efectivo.
                IF COL_LENGTH('dbo.cierres_caja','id_forma_pago_fondo') IS NULL ALTER TABLE dbo.cierres_caja ADD id_forma_pago_fondo INT NULL;

                -- Apertura de origen (CorteCaja.IdCorteCaja = movimientos_caja.apertura_id): el ticket
                -- reimpreso filtraba retiros/incrementos por id_caja/id_tienda, columnas que
                -- movimientos_caja NUNCA llena (RegistrarMovimientoCaja solo escribe apertura_id), así
                -- que siempre encontraba 0 filas. Con esta columna el ticket filtra por apertura_id,
                -- igual que la pantalla en vivo (CajaService.ObtenerMovimientosPorForma). NULL en
                -- cierres viejos: cae al filtro anterior por fecha/id_caja/id_tienda.
                IF COL_LENGTH('dbo.cierres_caja','apertura_id') IS NULL ALTER TABLE dbo.cierres_caja ADD apertura_id INT NULL;", cnn);
            // Runs the whole script as one batch on its own connection; a failure propagates
            // before RegistrarCierre or ObtenerConsultaCierres do any work. Adding retiros and
            // incrementos as NOT NULL with a default fills existing rows with 0.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps null, empty or whitespace-only strings to DBNull and returns any other string
        /// unchanged, e.g. "  " becomes NULL while "A15" stays "A15".
        /// </summary>
        internal static object ipf(string s)
            => string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s;
    }
}

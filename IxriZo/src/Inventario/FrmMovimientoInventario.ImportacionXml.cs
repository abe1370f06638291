/*
 * Prints inventory movements and imports CFDI invoice XML into the movement's detail grid for an
 * inventory movement form. ImprimirMovimiento copies the rows of _dtDetalle into a print table and
 * passes them to the print service. ImportarDesdeXmlCfdi merges the mapped XML concepts into the
 * same _dtDetalle and stores _cfdiImportado and _mapeosImportados. It then checks the result with
 * CalcularTotalesImportacionPorEsquema and DiferenciasEsquemaVsXml, which both read those stored
 * fields, so they must be set first. ActualizarImpuestosArticulosDesdeXml writes the XML tax rates
 * back to the Articulos table and invalidates ArticuloCache so later lookups see them. The schema
 * probes run on the caller's transaction, and the flags are read through ConfigBool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Servicios;
using IxriZo.Helpers;
using IxriZo.Articulos;
using WinControls = System.Windows.Forms.Control;
using WinDialogResult = System.Windows.Forms.DialogResult;
using WinMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        /// <summary>
        /// Builds a print table from the current detail and sends it to
        /// MovimientoInventarioPrintService. The user is asked first unless impresionObligatoria is
        /// set. Payment data is only loaded for a CxP purchase id greater than zero, and a blank
        /// folio is generated here before printing.
        /// </summary>
        private void ImprimirMovimiento(string tipoMovimiento, string folio, string almacenOrigen,
            string almacenDestino, string observaciones, string proveedor, string? uuidCfdi = null,
            int idOrdenCompra = 0, decimal subtotal = 0m, decimal impuestos = 0m, decimal total = 0m,
            bool impresionObligatoria = false, decimal iva = 0m, decimal ieps = 0m, string? referencia = null,
            int idCompraPagos = 0)
        {
            // impresionObligatoria: ya se pidió confirmación ANTES de grabar. Se imprime directo.
            if (!impresionObligatoria && !PreguntarSiImprime(tipoMovimiento, folio)) return;

            // Forma de pago + no. de factura de CxP, para el cuadro de forma de pago del impreso.
            // Solo aplica a compras con CxP; el resto imprime el cuadro sin esos datos.
            DataTable? datosPago = idCompraPagos > 0 ? FormaPagoDeLaCompra(idCompraPagos) : null;

            // Any failure while building or printing is written to the debug log. Only
            // CajaNoUsableException is shown to the user, so every other printing error ends
            // silently and the caller cannot tell the print failed.
            try
            {
                // Crear DataTable con datos completos
                var dtPrint = new DataTable();
                // Nombre and ArticuloNombre are both filled from the detail's Nombre column. The
                // print layout can bind to either name.
                dtPrint.Columns.Add("Clave", typeof(string));
                dtPrint.Columns.Add("Nombre", typeof(string));
                dtPrint.Columns.Add("ArticuloNombre", typeof(string));
                dtPrint.Columns.Add("Cantidad", typeof(decimal));
                dtPrint.Columns.Add("Unidad", typeof(string));
                dtPrint.Columns.Add("PrecioUnitario", typeof(decimal));
                dtPrint.Columns.Add("Total", typeof(decimal));
                dtPrint.Columns.Add("Disponible", typeof(decimal));
                dtPrint.Columns.Add("IdArticulo", typeof(int));

                // The Unidad column is optional in the detail table. When it is absent, every
                // printed row gets an empty unit instead of throwing on a missing column.
                var tieneColUnidad = _dtDetalle.Columns.Contains("Unidad");
                // DEVOLUCIÓN: se imprime el precio cobrado al público (PrecioVendido), no el costo.
                // Las demás salidas conservan el costo.
                var usarPrecioVenta = EsDevolucion(tipoMovimiento) &&
                                      _dtDetalle.Columns.Contains("PrecioVendido");
                foreach (DataRow row in _dtDetalle.Rows)
                {
                    // Cantidad goes through Convert.ToDecimal directly, so a DBNull quantity
                    // throws and aborts the whole print via the outer catch. Costo and
                    // ExistenciaActual go through the form's ToDecimal helper instead.
                    var cantidad = Convert.ToDecimal(row["Cantidad"]);
                    var precio = ToDecimal(row["Costo"]);
                    if (usarPrecioVenta)
                    {
                        // The sold price only replaces the cost when it is positive. A return line
                        // with PrecioVendido 0 still prints at cost.
                        decimal pvtaDev = ToDecimal(row["PrecioVendido"]);
                        if (pvtaDev > 0) precio = pvtaDev;
                    }
                    // Rounds half away from zero to two decimals. For example, quantity 2.5 at
                    // 1.01 gives 2.525, which prints as 2.53, where banker's rounding would give
                    // 2.52.
                    decimal importe = Math.Round(cantidad * precio, 2, MidpointRounding.AwayFromZero);
                    decimal disponible = ToDecimal(row["ExistenciaActual"]);

                    var newRow = dtPrint.NewRow();
                    newRow["Clave"] = row["Clave"]?.ToString() ?? string.Empty;
                    newRow["Nombre"] = row["Nombre"]?.ToString() ?? string.Empty;
                    newRow["ArticuloNombre"] = row["Nombre"]?.ToString() ?? string.Empty;
                    newRow["Cantidad"] = cantidad;
                    newRow["Unidad"] = tieneColUnidad ? row["Unidad"]?.ToString() ?? string.Empty : string.Empty;
                    newRow["PrecioUnitario"] = precio;
                    newRow["Total"] = importe;
                    newRow["Disponible"] = disponible;
                    // A missing article id is printed as 0 rather than failing the conversion.
                    newRow["IdArticulo"] = row["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdArticulo"]);
                    dtPrint.Rows.Add(newRow);
                }

                // Si no hay folio, generarlo con la tienda de la CAJA del PC (no 0).
                if (string.IsNullOrWhiteSpace(folio))
                {
                    // The IdCaja and IdTienda of the PC's register are read with .Value. A null in
                    // either throws and the print ends in the catch below.
                    var tienda = IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
                    var folioService = new FolioService();
                    // "I" is the folio series passed to FolioService. The generated folio is used
                    // only for this print call, because the folio parameter is local.
                    folio = folioService.GenerarFolio("I", tienda.IdCaja!.Value, tienda.IdTienda!.Value);
                }

                // Usuario actual
                var usuario = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty;

                // Base del documento para el impreso, calculada ANTES de imprimir.
                decimal baseGravable = 0m;
                // The tax base is optional for the printout. If the breakdown throws, baseGravable
                // stays 0 and printing continues.
                try
                {
                    // Of the five breakdown outputs, only the fourth (the taxable base) is kept.
                    CalcularDesgloseCompra(out _, out _, out _, out baseGravable, out _);
                }
                catch
                {
                    /* Si no se puede calcular, se imprime sin base. */
                }

                // The print date is taken from HorarioSistema.Ahora() at print time, not from when
                // the movement was recorded.
                var service = new IxriZo.Impresion.MovimientoInventarioPrintService();
                service.Imprimir(
                    folio,
                    tipoMovimiento,
                    HorarioSistema.Ahora(),
                    almacenOrigen,
                    almacenDestino,
                    usuario,
                    proveedor,
                    observaciones,
                    dtPrint,
                    uuidCfdi,
                    idOrdenCompra,
                    subtotal,
                    impuestos,
                    total,
                    _entidadMovimientoId,
                    baseGravable, datosPago,
                    iva, ieps,
                    ObtenerIdAlmacenOrigenSeguro(), referencia);
            }
            catch (Exception ex)
            {
                // The message is logged before deciding whether to show it, so silent failures
                // still leave a trace.
                AppLogger.Debug($"[FrmMovimientoInventario] {ex.Message}");
                if (ex is IxriZo.Configuracion.CajaNoUsableException)
                    DevExpress.XtraEditors.XtraMessageBox.Show(this, "No se pudo imprimir el movimiento. " + ex.Message,
                        "Imprimir movimiento", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns the purchase folio, or an empty string when the id is 0 or negative, no row
        /// exists, Folio is NULL, or the query throws. Callers cannot tell these cases apart.
        /// </summary>
        private static string ObtenerFolioCompra(int idCompra)
        {
            if (idCompra <= 0) return string.Empty;

            try
            {
                // Opens its own connection, so the lookup runs outside any transaction the caller
                // may hold.
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT TOP 1 Folio FROM Compras WHERE IdCompra = @IdCompra", cn);
                cmd.Parameters.AddWithValue("@IdCompra", idCompra);
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value ? result.ToString() ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on the given transaction's connection and inside that transaction, so the
        /// transaction must be open. OBJECT_ID with type 'U' only matches user tables in the dbo
        /// schema.
        /// </summary>
        private static bool TablaExiste(string tabla, SqlTransaction trx)
        {
            using var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            // A NULL scalar is treated as 0, meaning the table does not exist.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// COL_LENGTH returns NULL both when the column is missing and when the table itself is
        /// missing, so either case yields false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx)
        {
            using var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Returns the dbo table's column names with case-insensitive lookup. A table that does not
        /// exist yields an empty set rather than an error.
        /// </summary>
        private static HashSet<string> ObtenerColumnasTabla(string tabla, SqlTransaction trx)
        {
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(@"SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) columnas.Add(rd.GetString(0));
            return columnas;
        }

        /// <summary>
        /// Resets the stored entity id and clears its text box together, so the id and the visible
        /// name never disagree. The text box is skipped when it was not created.
        /// </summary>
        private void LimpiarEntidadMovimiento()
        {
            _entidadMovimientoId = 0;
            if (_txtEntidadMovimiento != null) _txtEntidadMovimiento.Text = string.Empty;
        }

        /// <summary>
        /// Stores the selected entity id that ImprimirMovimiento later passes to the print service,
        /// and mirrors its name in the text box.
        /// </summary>
        private void AsignarEntidadMovimiento(int id, string nombre)
        {
            _entidadMovimientoId = id;
            if (_txtEntidadMovimiento != null) _txtEntidadMovimiento.Text = nombre;
        }

        /// <summary>
        /// The current entity is only replaced when the search dialog returns a selection.
        /// Cancelling leaves the previous one.
        /// </summary>
        private void MostrarBuscadorProveedores()
        {
            if (IxriZo.Proveedores.FrmBuscarProveedor.Elegir(this, out int id, out string nombre))
                AsignarEntidadMovimiento(id, nombre);
        }

        /// <summary>
        /// Abre el cargador de XML CFDI en modo captura de desglose, y al confirmar
        /// agrega los artículos del XML al grid de detalle.
        /// </summary>
        private void ImportarDesdeXmlCfdi()
        {
            // The loader is opened in return mode, and the import stops when the user cancels or
            // no CFDI was produced.
            using var frm = new IxriZo.Compras.CfdiXml.FrmCargaXML(modoRetorno: true);
            if (frm.ShowDialog(this) != WinDialogResult.OK || frm.CfdiResultado == null) return;

            var cfdi = frm.CfdiResultado;
            // A null mapping list becomes an empty list. No rows are added, but the UUID, currency
            // and reference below are still applied.
            var mapeos = frm.MapeosResultado ?? new List<IxriZo.Compras.CfdiXml.ConceptoMapeado>();

            // Aplicar almacén del form si se capturó
            if (frm.AlmacenResultado > 0)
                lueAlmacenOrigen.EditValue = frm.AlmacenResultado;

            // With no source warehouse selected, idAlmXml is 0, existence lookups are skipped, and
            // ExistenciaActual is stored as 0.
            int idAlmXml = lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value
                ? 0 : Convert.ToInt32(lueAlmacenOrigen.EditValue);

            // Aplicar proveedor del form
            if (frm.ProveedorResultado != null)
                AsignarEntidadMovimiento(frm.ProveedorResultado.IdProveedor, frm.ProveedorResultado.Nombre);

            // Confirmación si ya hay detalle
            if (_dtDetalle.Rows.Count > 0)
            {
                // El detalle ya está en otra moneda y el XML trae sus propios importes: mezclarlos
                // descuadra el documento, así que lo correcto es reemplazar el detalle.
                if (_cfdiImportado == null && _monedaCompra is { EsPesos: false })
                {
                    // This stricter prompt only applies when no CFDI has been imported yet and the
                    // purchase currency is not pesos. Declining cancels the whole import, while
                    // accepting empties the detail.
                    var r3 = XtraMessageBox.Show(
                        $"El detalle está capturado en {_monedaCompra.MonedaElegida} y la factura del XML " +
                        "trae sus propios importes. Para importarla hay que reemplazar el detalle.\n\n" +
                        "¿Reemplazarlo?",
                        "Importar XML", WinMessageBoxButtons.YesNo, WinMessageBoxIcon.Question);
                    if (r3 != WinDialogResult.Yes) return;
                    // Clearing happens after the warehouse and provider were already applied from
                    // the dialog, so those stay even if the grid was replaced.
                    _dtDetalle.Clear();
                }
                else
                {
                    var r2 = XtraMessageBox.Show("¿Desea reemplazar el detalle actual con los artículos del XML?",
                        "Importar XML", WinMessageBoxButtons.YesNo, WinMessageBoxIcon.Question);
                    // Answering No keeps the current rows. The XML lines are then merged into them
                    // by article and size below.
                    if (r2 == WinDialogResult.Yes) _dtDetalle.Clear();
                }
            }

            // The movement type text decides how ExistenciaNueva is projected for each imported
            // line.
            string tipoMov = (cmbTipoMovimiento.Text ?? "");
            foreach (var m in mapeos)
            {
                if (m.IdArticulo <= 0) continue; // sin mapear, el usuario lo buscará manualmente
                int idArt = m.IdArticulo;
                decimal cantXml = m.ConceptoXml.Cantidad;
                // The unit cost comes from the CxP line calculation, using quantity, unit value,
                // amount and discount. The article's stored cost is used only when both that
                // result and the XML unit value are zero or less.
                decimal costoXml = IxriZo.Core.Compras.CxpImporteCalculo.Renglon(
                    cantXml,
                    m.ConceptoXml.ValorUnitario,
                    m.ConceptoXml.Importe,
                    m.ConceptoXml.Descuento).CostoUnitario;
                // Si el CFDI no trae valorUnitario/importe, usamos el costo del artículo.
                if (costoXml <= 0m && m.ConceptoXml.ValorUnitario <= 0m)
                    costoXml = ObtenerCostoArticulo(idArt);
                // Quantity and cost are converted to the article's base unit before merging. This
                // keeps lines for the same article in matching units when they are added together.
                ConvertirCompraImportadaAUnidadBase(idArt, m.ConceptoXml.Unidad, ref cantXml, ref costoXml);

                // Existence is read once per mapped concept from the selected warehouse, not once
                // per grid row.
                decimal existNow = idAlmXml > 0 ? InventarioService.ObtenerExistencia(idArt, idAlmXml) : 0m;
                // Talla calculada por el mapeo.
                int? idTalla = (m.IdArticuloTalla ?? 0) > 0 ? m.IdArticuloTalla : null;

                // A row matches on both article id and size. Two XML concepts for the same article
                // and size end up in one grid row.
                var existing = _dtDetalle.Rows
                    .Cast<DataRow>()
                    .FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == idArt && MismaTallaLinea(r, idTalla));

                if (existing != null)
                {
                    decimal cantActual = Convert.ToDecimal(existing["Cantidad"]);
                    decimal costoActual = existing["Costo"] == DBNull.Value ? 0m : Convert.ToDecimal(existing["Costo"]);
                    decimal cantNueva = cantActual + cantXml;
                    existing["Cantidad"] = cantNueva;
                    // Merged cost is the quantity-weighted average rounded to six decimals. For
                    // example, 4 at 10 plus 6 at 15 gives (40 + 90) / 10 = 13. When the summed
                    // quantity is 0, the XML cost is used.
                    existing["Costo"] = cantNueva != 0 ? Math.Round((cantActual * costoActual + cantXml * costoXml) / cantNueva, 6) : costoXml;
                    existing["ExistenciaActual"] = existNow;
                    // Existence is refreshed to the value just read, and the projection is
                    // recomputed with the merged quantity.
                    existing["ExistenciaNueva"] = CalcularExistenciaNueva(tipoMov, existNow, cantNueva);
                }
                else
                {
                    var row = _dtDetalle.NewRow();
                    row["IdArticulo"] = idArt;
                    row["Clave"] = m.ClaveArticulo;
                    row["Nombre"] = m.NombreArticulo;
                    row["Cantidad"] = cantXml;
                    row["Costo"] = costoXml;
                    row["ExistenciaActual"] = existNow;
                    row["ExistenciaNueva"] = CalcularExistenciaNueva(tipoMov, existNow, cantXml);
                    // Size columns are only written when the mapping resolved a size id above
                    // zero. Other rows keep those columns empty.
                    if (idTalla.HasValue)
                    {
                        row["IdArticuloTalla"] = idTalla.Value;
                        row["Talla"] = m.Talla;
                    }
                    _dtDetalle.Rows.Add(row);
                }
            }

            // Conservar referencia
            _cfdiImportado = cfdi;
            // These references must be stored before the totals check below, because
            // CalcularTotalesImportacionPorEsquema and DiferenciasEsquemaVsXml read them.
            _mapeosImportados = mapeos;

            // Marcar el UUID del CFDI en el panel de Timbrado, como proveniente del XML.
            FijarUuidCfdi(cfdi.UUID, bloqueado: true);

            // Moneda de la operación (la del XML) + referencia documental si el form
            // no la capturó.
            _monedaCompra?.FijarDelDocumento(
                cfdi.ConvertidoAPesos ? cfdi.Moneda : null,
                cfdi.TipoCambioAplicado);
            // An existing reference typed by the user is kept. Only a blank one is built from the
            // CFDI serie, folio and UUID.
            if (string.IsNullOrWhiteSpace(txtReferencia.Text))
                txtReferencia.Text = IxriZo.Core.Compras.ReferenciaCompra.DelCfdi(
                    cfdi.Serie, cfdi.Folio, cfdi.UUID);

            // Refrescar grid
            gridControlDetalle.RefreshDataSource();
            // Totals are refreshed after the grid data source, so they reflect the merged rows.
            ActualizarTotales();

            // Resumen
            int mapeados = mapeos.Count(x => x.IdArticulo > 0);

            // ── Validación de totales ──────────────────────────────────────────────
            // Si el total calculado NO cuadra con el CFDI, se le MUESTRA al usuario qué
            // artículo tiene el impuesto distinto al XML, para que lo corrija.
            var tot = CalcularTotalesImportacionPorEsquema();
            // The value named ivaCalc holds IVA plus IEPS, because the tuple's iva field sums
            // both. The summary's "Imp." label therefore covers both taxes.
            decimal subtotalCalc = tot.subtotal, ivaCalc = tot.iva, totalCalc = tot.total;
            // A positive difference means the grid's total is above the CFDI total.
            decimal diferencia = totalCalc - cfdi.Total;
            var diferenciasImp = DiferenciasEsquemaVsXml();

            string resumen =
                $"Se importaron {mapeados} artículo(s) del CFDI.\n" +
                $"UUID: {cfdi.UUID}\n\n" +
                $"Total CFDI:                 {cfdi.Total:C2}\n" +
                $"Total calculado (esquema):  {totalCalc:C2}  (Subtotal {subtotalCalc:C2} + Imp. {ivaCalc:C2})\n" +
                $"Diferencia:                 {diferencia:C2}\n\n" +
                $"Los impuestos se toman del ESQUEMA FISCAL de cada artículo. El costo por línea es\n" +
                $"NETO; el UUID queda registrado para evitar doble importación.";

            // The import is reported as matching only when the totals are within 1.00 and no
            // article has a tax mismatch. A 0.80 difference with no mismatches shows information,
            // while 1.20 shows the warning.
            if (Math.Abs(diferencia) <= 1.00m && diferenciasImp.Count == 0)
            {
                XtraMessageBox.Show(
                    resumen + "\n\n✓ El total por esquema coincide con el CFDI.",
                    "Importar XML", WinMessageBoxButtons.OK, WinMessageBoxIcon.Information);
            }
            else
            {
                // At most the first 15 mismatches are listed, to keep the message box readable.
                string extra = diferenciasImp.Count > 0
                    ? "\n\nArtículos cuyo impuesto NO coincide con el XML:\n" + string.Join("\n", diferenciasImp.Take(15))
                    : string.Empty;
                XtraMessageBox.Show(
                    resumen + "\n\n⚠ El total por esquema NO coincide con el CFDI. " +
                    "Revise el esquema de impuestos (IVA/IEPS) de los artículos marcados; " +
                    "al corregirlo, los totales cuadrarán." + extra,
                    "Importar XML — revisar impuestos",
                    WinMessageBoxButtons.OK, WinMessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Totales de la importación del XML calculados con el MISMO motor que la venta.
        /// </summary>
        /// <remarks>
        /// <paramref name="costoIncluyeImpuesto"/>: indica que el Costo del grid trae el impuesto
        /// embebido, para que el cálculo lo descuente de la base antes de calcular los impuestos.
        /// </remarks>
        private (decimal subtotal, decimal iva, decimal total) CalcularTotalesImportacionPorEsquema(
            bool costoIncluyeImpuesto = false)
        {
            // Si predominan los impuestos del XML, la tasa sale del concepto del XML;
            // si no (o el artículo no viene en el XML), del esquema del artículo.
            bool porXml = _cfdiImportado != null && _mapeosImportados != null && PredominaImpuestosXml();
            // When XML taxes prevail, the first XML concept mapped to each article supplies its
            // rates. Later concepts for the same article are ignored.
            var mapPorArt = new Dictionary<int, IxriZo.Compras.CfdiXml.CfdiConcepto>();
            if (porXml)
                foreach (var m in _mapeosImportados!)
                    if (m.IdArticulo > 0 && !mapPorArt.ContainsKey(m.IdArticulo))
                        mapPorArt[m.IdArticulo] = m.ConceptoXml;

            // One calculation line is built per grid row, so merged rows are calculated once with
            // their combined quantity and averaged cost.
            var lineas = new List<IxriZo.Core.Ventas.VentaCalculo.LineaInput>();
            foreach (DataRow row in _dtDetalle.Rows)
            {
                int idArt = Convert.ToInt32(row["IdArticulo"]);
                decimal cantidad = Convert.ToDecimal(row["Cantidad"]);
                decimal precio = ToDecimal(row["Costo"]);

                decimal ivaTasa;
                string iepsTipo;
                decimal iepsValor;
                if (porXml && mapPorArt.TryGetValue(idArt, out var cxml))
                {
                    // XML IEPS is used only when the concept has IEPS with a positive rate or
                    // quota. Otherwise the line has no IEPS at all.
                    ivaTasa = cxml.IvaTasa;
                    (iepsTipo, iepsValor) = cxml.TieneIeps && cxml.IepsTasaOCuota > 0m
                        ? (cxml.IepsEsCuota ? "Cuota" : "Tasa", cxml.IepsTasaOCuota)
                        : (string.Empty, 0m);
                }
                else
                {
                    // Rows whose article is not in the XML, or all rows when XML taxes do not
                    // prevail, take their rates from the cached article schema.
                    var snap = ArticuloCache.Obtener(idArt);
                    ivaTasa = ResolverTasaIvaImportacion(snap);
                    (iepsTipo, iepsValor) = ResolverIepsImportacion(snap);
                }

                lineas.Add(new IxriZo.Core.Ventas.VentaCalculo.LineaInput(
                    Cantidad: cantidad,
                    PrecioUnitario: precio,
                    DescuentoLinea: 0m,
                    TasaIva: ivaTasa,
                    IepsTipoFactor: iepsTipo,
                    IepsValor: iepsValor,
                    PrecioIncluyeImpuesto: costoIncluyeImpuesto));
            }

            // The sales calculation runs with zero general discount and no extra options, and line
            // discounts are already 0, so the result is purely price times quantity plus taxes.
            var calc = IxriZo.Core.Ventas.VentaCalculo.Calcular(
                lineas,
                0m,
                0m,
                null);

            // The subtotal is clamped at 0, so negative lines can never make it negative.
            decimal subtotal = Math.Max(0m, calc.SubtotalBruto - calc.DescuentoPartidas - calc.DescuentoGeneral);
            return (subtotal, calc.Iva + calc.Ieps, calc.Total);
        }

        /// <summary>Indica si el costo de compra se captura con impuesto incluido.</summary>
        private static bool CostoCompraIncluyeImpuesto()
            => IxriZo.Compras.CostoCompraConfig.CapturadoConImpuesto();

        /// <summary>
        /// Interruptor COMPRAS_PREDOMINA_IMPUESTOS_XML: las tasas de impuesto se toman del XML
        /// en lugar del esquema del artículo.
        /// </summary>
        private static bool PredominaImpuestosXml()
            => ConfigBool("COMPRAS_PREDOMINA_IMPUESTOS_XML");

        /// <summary>Interruptor MOV_SALIDA_CADUCIDAD_PEPS (PEPS forzado en salidas de inventario).</summary>
        private static bool SalidaCaducidadPepsMov()
            => ConfigBool("MOV_SALIDA_CADUCIDAD_PEPS");

        /// <summary>Interruptor MOV_SOLICITAR_MOTIVO: motivo obligatorio en movimientos con
        /// importe (ajustes/salidas/bajas), para dejar la razón en la póliza COI.</summary>
        private static bool SolicitarMotivoMov()
            => ConfigBool("MOV_SOLICITAR_MOTIVO");

        /// <summary>Lee una bandera booleana de la configuración por su clave exacta
        /// (se aceptan TRUE, 1 y SI).</summary>
        private static bool ConfigBool(string clave)
        {
            // Only TRUE, 1 and SI are accepted, ignoring case and surrounding spaces. Any other
            // value, including "SÍ" with an accent, reads as false.
            string s = new IxriZo.Configuracion.ConfigService().Get(clave).Trim();
            return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || s.Equals("1", StringComparison.OrdinalIgnoreCase)
                || s.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Quita del costo bruto capturado los impuestos del esquema del artículo
        /// y devuelve el costo NETO.
        /// </summary>
        private decimal ExtraerCostoNeto(int idArticulo, decimal costoBruto)
        {
            // The net cost uses the article's own schema and the IEPS-as-cost setting, not the
            // rates from the XML.
            var snap = ArticuloCache.Obtener(idArticulo);
            var (iepsTipo, iepsVal) = ResolverIepsImportacion(snap);
            return IxriZo.Core.Compras.CostoCompraNeto.Neto(
                costoBruto, true,
                ResolverTasaIvaImportacion(snap), iepsTipo, iepsVal,
                IxriZo.Compras.IepsCostoConfig.EsCosto);
        }

        /// <summary>
        /// Detalle legible de los artículos cuyo esquema de impuestos (del artículo) NO
        /// coincide con el impuesto del XML. Sirve para que el usuario corrija el artículo
        /// antes de grabar y tener IVA consistente con el CFDI.
        /// </summary>
        private List<string> DiferenciasEsquemaVsXml()
        {
            // Returns an empty list when nothing has been imported, which the import treats as no
            // mismatches.
            var diffs = new List<string>();
            if (_mapeosImportados == null) return diffs;
            foreach (var m in _mapeosImportados)
            {
                if (m.IdArticulo <= 0) continue;
                var snap = ArticuloCache.Obtener(m.IdArticulo);
                // The article is expected to carry IVA when it is not exempt and its ObjetoImp is
                // blank or "02".
                bool conIvaXml = !snap.Exento
                    && (string.IsNullOrWhiteSpace(snap.ObjetoImp) || string.Equals(snap.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase));
                decimal ivaXml = m.ConceptoXml.IvaTasa;

                // An article that should carry IVA but has no schema rate is reported separately
                // when the XML charges IVA, instead of showing a 0% comparison.
                if (conIvaXml && snap.TasaIvaEsquema == null && ivaXml > 0m)
                    diffs.Add($"• {m.ClaveArticulo} {m.NombreArticulo}: el artículo NO tiene tasa de IVA y el XML factura {ivaXml:P0}");
                else
                {
                    decimal ivaArt = ResolverTasaIvaImportacion(snap);
                    // Rates are compared as fractions with a 0.0001 tolerance. For example, an
                    // article at 0.08 against an XML rate of 0.16 is listed.
                    if (Math.Abs(ivaArt - ivaXml) > 0.0001m)
                        diffs.Add($"• {m.ClaveArticulo} {m.NombreArticulo}: IVA artículo {ivaArt:P0} ≠ XML {ivaXml:P0}");
                }

                // IEPS is compared only by presence. A different IEPS rate on both sides is not
                // reported.
                bool iepsArt = snap.TieneIeps && snap.IepsTasaOCuota > 0m;
                if (m.ConceptoXml.TieneIeps && !iepsArt)
                    diffs.Add($"• {m.ClaveArticulo} {m.NombreArticulo}: el XML trae IEPS y el artículo no lo tiene configurado");
                else if (!m.ConceptoXml.TieneIeps && iepsArt)
                    diffs.Add($"• {m.ClaveArticulo} {m.NombreArticulo}: el artículo tiene IEPS y el XML no lo trae");
            }
            return diffs;
        }

        /// <summary>
        /// Returns 0 for exempt articles and for any ObjetoImp other than blank or "02", for
        /// example "01". Otherwise it returns the schema rate, with a missing rate treated as 0.
        /// </summary>
        private static decimal ResolverTasaIvaImportacion(IxriZo.Articulos.ArticuloSnapshot snap)
        {
            if (snap.Exento) return 0m;
            if (!string.IsNullOrWhiteSpace(snap.ObjetoImp)
                && !string.Equals(snap.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase))
                return 0m;
            return snap.TasaIvaEsquema ?? 0m;
        }

        /// <summary>
        /// A quota is reported as "Cuota" and a rate as "Tasa". An article without positive IEPS
        /// returns an empty type and 0.
        /// </summary>
        private static (string iepsTipo, decimal iepsValor) ResolverIepsImportacion(IxriZo.Articulos.ArticuloSnapshot snap)
        {
            if (snap.TieneIeps && snap.IepsTasaOCuota > 0m)
                return (snap.IepsEsCuota ? "Cuota" : "Tasa", snap.IepsTasaOCuota);
            return (string.Empty, 0m);
        }

        /// <summary>
        /// Actualiza el esquema de impuestos de los artículos con lo que trae el XML
        /// del proveedor (IVA, objeto de impuesto, exento e IEPS).
        /// </summary>
        private static void ActualizarImpuestosArticulosDesdeXml(
            List<IxriZo.Compras.CfdiXml.ConceptoMapeado> mapeos)
        {
            // Each article is updated by its own command without a transaction. An error stops the
            // loop, keeps the earlier updates, and is only written to the debug log.
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // Each lookup tries the candidate column names in turn. A null result means the
                // column is absent, and S then skips it.
                string? colIva    = ListaPrecioService.ResolverColumna(cnn, "IVA", "TasaIVA", "tasa_iva");
                string? colObj    = ListaPrecioService.ResolverColumna(cnn, "ObjetoImpCFDI", "ObjetoImp", "ObjetoImpuesto", "ClaveObjetoImpuesto");
                string? colIep    = ListaPrecioService.ResolverColumna(cnn, "TasaIEPS", "TasaIeps", "tasa_ieps");
                string? colTF     = ListaPrecioService.ResolverColumna(cnn, "IepsTipoFactor");
                string? colCuo    = ListaPrecioService.ResolverColumna(cnn, "IepsCuota");
                bool tieneEsquema = ListaPrecioService.TieneColumna(cnn, "IdEsquemaImpuesto");
                bool tieneExento  = ListaPrecioService.TieneColumna(cnn, "Exento");

                foreach (var m in mapeos)
                {
                    if (m.IdArticulo <= 0) continue;
                    var cxml = m.ConceptoXml;
                    // The article is treated as taxed when the XML has IVA above 0 or a positive
                    // IEPS. That decides the ObjetoImp and Exento values written below.
                    bool conIva = cxml.IvaTasa > 0m || (cxml.TieneIeps && cxml.IepsTasaOCuota > 0m);

                    var sets = new List<string>();
                    var ps   = new List<(string n, object? v)>();
                    // The local helper only adds a SET clause and its parameter when the column
                    // was resolved, so missing columns are skipped silently.
                    void S(string? col, string pn, object? v) { if (col != null){ sets.Add($"[{col}] = @{pn}"); ps.Add((pn, v)); } }

                    // The IVA rate is stored as a percentage. For example, 0.16 in the XML becomes
                    // 16.0000.
                    S(colIva, "iva", Math.Round(cxml.IvaTasa * 100m, 4));
                    // ObjetoImp is only set to "02" for taxed concepts. An untaxed concept leaves
                    // the existing value.
                    if (colObj != null && conIva) S(colObj, "obj", "02");
                    if (tieneExento) S("Exento", "ex", conIva ? 0 : 1);
                    if (cxml.TieneIeps && cxml.IepsTasaOCuota > 0m)
                    {
                        S(colTF,  "ieptf", cxml.IepsEsCuota ? "Cuota" : "Tasa");
                        // A quota fills IepsCuota and zeroes TasaIEPS, while a rate does the
                        // opposite, so only one of the two holds a value.
                        S(colIep, "iep",  cxml.IepsEsCuota ? 0m : cxml.IepsTasaOCuota);
                        S(colCuo, "iepc", cxml.IepsEsCuota ? cxml.IepsTasaOCuota : 0m);
                    }
                    else
                    {
                        // Without IEPS in the XML, the IEPS type is cleared to NULL and both
                        // amounts are set to 0.
                        S(colTF,  "ieptf", DBNull.Value);
                        S(colIep, "iep",  0m);
                        S(colCuo, "iepc", 0m);
                    }
                    // El XML manda: se suelta el esquema para que la tasa no se sobreponga.
                    if (tieneEsquema) sets.Add("[IdEsquemaImpuesto] = NULL");
                    // The update is skipped only when none of the tax columns exist.
                    if (sets.Count == 0) continue;

                    // Column names come from the resolved schema lookups and values are passed as
                    // parameters. The WHERE clause limits each statement to one article.
                    using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "UPDATE dbo.Articulos SET " + string.Join(", ", sets) +
                        " WHERE IdArticulo = @id", cnn);
                    cmd.Parameters.AddWithValue("@id", m.IdArticulo);
                    foreach (var (n, v) in ps) cmd.Parameters.AddWithValue("@" + n, v ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                    // The cache entry is dropped right after each update, so later
                    // ArticuloCache.Obtener calls read the new tax schema.
                    ArticuloCache.Invalidar(m.IdArticulo);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug(
                    $"[FrmMovimientoInventario] ActualizarImpuestosArticulosDesdeXml: {ex.Message}");
            }
        }
    }
}

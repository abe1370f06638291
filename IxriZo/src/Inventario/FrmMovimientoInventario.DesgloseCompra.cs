using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Ventas;




namespace IxriZo.Inventario
{
   public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
   {
      private List<(int IdArticulo, string Clave, string Nombre, decimal Cantidad)> CostosPorArticuloDelDetalle(bool costoIncluyeImpuesto)
      {
         var acum = new Dictionary<int, (string Clave, string Nombre, decimal Cant, decimal Total)>();
         var orden = new List<int>();
         foreach (DataRow r in _dtDetalle.Rows)
         {
            // Deleted rows still sit in Rows, but reading their fields would throw, so they are
            // skipped.
            if (r.RowState == DataRowState.Deleted) continue;
            int id = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
            decimal costo = ToDecimal(r["Costo"]);
            // Rows without an article or with no positive cost are left out of the averages
            // entirely.
            if (id <= 0 || costo <= 0) continue;
            decimal unit = CostoNetoCompra(id, costo, costoIncluyeImpuesto);
            decimal cant = ToDecimal(r["Cantidad"]);
            // A zero or negative quantity counts as one unit, so a row with a cost still weighs in
            // the average and the divisor stays positive.
            if (cant <= 0) cant = 1;
            if (acum.TryGetValue(id, out var v))
               acum[id] = (v.Clave, v.Nombre, v.Cant + cant, v.Total + unit * cant);
            else
            {
               acum[id] = (r["Clave"]?.ToString() ?? "", r["Nombre"]?.ToString() ?? "", cant, unit * cant);
               // The order of first appearance is kept separately, so the result lists articles in
               // the order they were first captured.
               orden.Add(id);
            }
         }
         return orden.Select(id =>
         {
            var (clave, nombre, cant, total) = acum[id];
            // Weighted average unit cost per article: total over summed quantity. For example, 2
            // at 10 plus 3 at 12 gives 56 / 5 = 11.2. The divisor is never zero because each row
            // adds at least 1.
            return (id, clave, nombre, Math.Round(total / cant, 4, MidpointRounding.AwayFromZero));
         }).ToList();
      }
      private void ConfigurarColumnasCompra()
      {
         var g = gridViewDetalle;
         // Columnas calculadas (sin columna física).
         if (g.Columns["CostoTotal"] == null)
         {
            var cTotal = g.Columns.AddField("CostoTotal");
            cTotal.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
            cTotal.UnboundExpression = "[Cantidad] * [Costo]";
            cTotal.Caption = "Costo Total";
            cTotal.OptionsColumn.AllowEdit = false;
            cTotal.OptionsColumn.ReadOnly = true;
            cTotal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            cTotal.DisplayFormat.FormatString = "N2";
            cTotal.Visible = false;
         }
         // IVA e IEPS: UNBOUND (calculadas), no expresiones — el IEPS puede
         // ser cuota fija y los porcentajes vienen del artículo, no de la row.
         foreach (var (fn, capt) in new[] { ("IvaLinea", "IVA"), ("IepsLinea", "IEPS") })
         {
            if (g.Columns[fn] != null) continue;
            var c = g.Columns.AddField(fn);
            c.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
            c.Caption = capt;
            c.OptionsColumn.AllowEdit = false;
            c.OptionsColumn.ReadOnly = true;
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "N2";
            c.Visible = false;
         }
         if (g.Columns["TotalNeto"] == null)
         {
            var c = g.Columns.AddField("TotalNeto");
            c.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
            c.Caption = "Total con impuestos";
            c.OptionsColumn.AllowEdit = false;
            c.OptionsColumn.ReadOnly = true;
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "N2";
            c.Visible = false;
         }
         if (g.Columns["CantAux"] == null)
         {
            var c = g.Columns.AddField("CantAux");
            c.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
            c.Caption = "Cant. Auxiliar";
            c.OptionsColumn.AllowEdit = false;
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "N4";
            c.Visible = false;
         }
         if (g.Columns["UniAux"] == null)
         {
            var c = g.Columns.AddField("UniAux");
            c.UnboundType = DevExpress.Data.UnboundColumnType.String;
            c.Caption = "Unidad Aux.";
            c.OptionsColumn.AllowEdit = false;
            c.Visible = false;
         }
         // Removing before adding keeps a single subscription when this method runs more than
         // once.
         g.CustomUnboundColumnData -= GridDet_CustomUnbound;
         g.CustomUnboundColumnData += GridDet_CustomUnbound;
      }

      private void GridDet_CustomUnbound(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDataEventArgs e)
      {
         // These columns are read-only, so only requests for values are answered.
         if (!e.IsGetData) return;
         // Columnas calculadas por renglón. IVA/IEPS y TotalNeto vienen de
         // las listas precalculadas por renglón.
         string fn = e.Column.FieldName;
         if (fn == "IvaLinea" || fn == "IepsLinea")
         {
            // The lists are indexed by data source row. Before they are computed, or for a row
            // outside them, the cell shows empty.
            if (_impuestoPorRenglon != null && e.ListSourceRowIndex >= 0 && e.ListSourceRowIndex < _impuestoPorRenglon.Count)
            {
               var tvis = _impuestoPorRenglon[e.ListSourceRowIndex];
               e.Value = tvis.HasValue ? (object)(fn == "IvaLinea" ? tvis.Value.Item1 : tvis.Value.Item2) : DBNull.Value;
               return;
            }
            e.Value = DBNull.Value;
            return;
         }
         if (fn == "TotalNeto")
         {
            if (_netoPorRenglon != null && e.ListSourceRowIndex >= 0 && e.ListSourceRowIndex < _netoPorRenglon.Count)
            {
               var neto = _netoPorRenglon[e.ListSourceRowIndex];
               e.Value = neto.HasValue ? (object)neto.Value : DBNull.Value;
               return;
            }
            e.Value = DBNull.Value;
            return;
         }
         if (fn != "CantAux" && fn != "UniAux") return;
         // Other fields are left alone. An out-of-range row gets no value.
         if (e.ListSourceRowIndex < 0 || e.ListSourceRowIndex >= _dtDetalle.Rows.Count) return;
         var r = _dtDetalle.Rows[e.ListSourceRowIndex];
         int idArt = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
         // Rows without an article, or articles without an auxiliary unit, show an empty text or
         // an empty number.
         if (idArt <= 0) { e.Value = fn == "UniAux" ? "" : (object)DBNull.Value; return; }
         var snap = ArticuloCache.Obtener(idArt);
         if (!snap.ManejaUnidadAuxiliar) { e.Value = fn == "UniAux" ? "" : (object)DBNull.Value; return; }
         if (fn == "UniAux") { e.Value = snap.UnidadAuxiliar ?? ""; return; }
         decimal cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
         // A factor of zero or less is treated as 1, so the auxiliary quantity equals the
         // quantity.
         decimal fac = snap.FactorConversion > 0 ? snap.FactorConversion : 1m;
         e.Value = Math.Round(cant * fac, 4);
      }

      /// <summary>
      /// Panel "Desglose" de la captura de compra: moneda y tipo de cambio,
      /// descuento del proveedor y estilo de los rótulos.
      /// </summary>
      private void ConfigurarDesgloseCompra()
      {
         // The currency helper gets the system clock as its time source, and its events drive the
         // caption and the totals.
         _monedaCompra = new Compras.MonedaCompraUi(
            () => Configuracion.HorarioSistema.Ahora(), null,
            _cmbcMoneda, lblcTipoCambio, _txtcTipoCambio);
         _monedaCompra.Cambio += (_, __) =>
         {
            // El costo del renglón se captura en la moneda elegida — el
            // rótulo lo dice.
            var colC = gridViewDetalle?.Columns["Costo"];
            // The caption is touched only in purchases. Other movement types keep "Costo".
            if (colC != null && EsTipoCompra())
               colC.Caption = _monedaCompra.EsPesos
                  ? "Costo Unitario" : $"Costo Unitario ({_monedaCompra.MonedaElegida})";
            ActualizarTotales();
         };
         // Any change to the amount or the percentage recalculates the totals immediately.
         _txtcDescMonto.EditValueChanged += (_, __) => ActualizarTotales();
         _txtcDescPct.EditValueChanged += (_, __) => ActualizarTotales();
         // La ayuda expresa la regla real del descuento.
         var ayudaDesc = Compras.DescuentoCompraConfig.AyudaPanel();
         _txtcDescMonto.ToolTip = ayudaDesc;
         _txtcDescPct.ToolTip = "Descuento del proveedor en %: se aplica a cada renglón antes de " +
            "impuestos y baja su costo.";
         _lblcDesc.ToolTip = "El descuento del proveedor SIN impuestos. " +
            "Subtotal − Descuento + IVA + IEPS = Total.";
         // El "Desglose" y la Moneda van en el tono de los demás rótulos del
         // panel.
         foreach (var lbl in new[] { lblcSubCap, lblcIvaCap, lblcIepsCap,
                                     lblcDescCap, lblcTotalCap, lblcDescProvCap, lblcMonedaCap })
         { lbl.Appearance.ForeColor = TemaTouch.TextoTenue;
           lbl.Appearance.Options.UseForeColor = true; }
      }

      /// <summary>
      /// Oculta los campos de costo si el usuario no tiene permiso: columnas
      /// de costo, spinner de captura y su rótulo. Sin rejilla es no-op.
      /// </summary>
      private void AplicarPermisoCostos(bool esCompra)
      {
         try
         {
            var g = gridViewDetalle;
            // This method also runs before the grid exists, so a missing view ends here without
            // changes.
            if (g == null) return;   // se llama también antes de crear la rejilla
            // In a purchase the cost fields are always shown, whatever the permission.
            bool verLincaja = esCompra || CostosVisibles.Permitido();
            string[] costoCols = { "Costo", "CostoTotal", "TotalNeto", "IvaLinea", "IepsLinea" };
            foreach (var nc in costoCols)
            {
               var c = g.Columns[nc]; if (c == null) continue;
               // Recordar el orden ORIGINAL visible (antes de ocultarlo con el
               // permiso) para poder restaurarlo en la columna correcta.
               if (!_indiceColumnaCosto.ContainsKey(nc) && c.VisibleIndex >= 0)
                  _indiceColumnaCosto[nc] = c.VisibleIndex;
               c.OptionsColumn.ShowInCustomizationForm = verLincaja;
               // Without permission the columns are hidden and also removed from the customization
               // form, so the user cannot show them again.
               if (!verLincaja) c.Visible = false;
            }
            // "Costo" se RESTAURA cuando verLincaja (captura oculta a veces
            // SOLO ESTA columna, desfasando toda la tabla).
            if (verLincaja)
            {
               var cCosto = g.Columns["Costo"];
               if (cCosto != null && !cCosto.Visible)
                  cCosto.VisibleIndex = _indiceColumnaCosto.TryGetValue("Costo", out var viC)
                     ? viC : g.VisibleColumns.Count;
            }
            if (_spnCosto != null) _spnCosto.Visible = verLincaja;
            if (_lblCosto != null) _lblCosto.Visible = verLincaja;
         }
         catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario] costos: " + ex.Message); }
      }

      private void AplicarVistaCompra()
      {
         bool esCompra = EsTipoCompra();
         var g = gridViewDetalle;
         var colCosto = g.Columns["Costo"];
         if (colCosto != null)
            colCosto.Caption = !esCompra ? "Costo"
               : (_cfdiImportado == null && _monedaCompra?.EsPesos == false)
                  ? $"Costo Unitario ({_monedaCompra.MonedaElegida})"
                  : "Costo Unitario";
         var colCostoTotal = g.Columns["CostoTotal"];
         if (colCostoTotal != null) colCostoTotal.Visible = esCompra;   // las columnas calculadas viven SOLO en compra
         var colIva = g.Columns["IvaLinea"];
         if (colIva != null) colIva.Visible = esCompra;
         var colIeps = g.Columns["IepsLinea"];
         if (colIeps != null) colIeps.Visible = esCompra;
         var colTotNeto = g.Columns["TotalNeto"];
         if (colTotNeto != null) colTotNeto.Visible = esCompra;
         // This runs after the purchase columns have been made visible, so the permission can hide
         // them again.
         AplicarPermisoCostos(esCompra);

         var colCantAux = g.Columns["CantAux"];
         if (colCantAux != null) colCantAux.Visible = esCompra;
         var colUniAux = g.Columns["UniAux"];
         if (colUniAux != null) colUniAux.Visible = esCompra;

         if (_panelCompra != null)
         {
            _panelCompra.Visible = esCompra;   // el desglose solo en compras
            // The panel is brought to the front so it is not covered by other controls.
            if (esCompra) _panelCompra.BringToFront();
         }
      }
      private void ConfigurarCampoArticuloTexto()
      {
         var col = ColorSemantico.Suave(ColorSemantico.Neutro);
         var ap = _txtArticuloTexto.Properties.AppearanceReadOnly;
         ap.BackColor = col.Item1; ap.ForeColor = col.Item2;
         ap.Options.UseBackColor = true; ap.Options.UseForeColor = true;
         // El aviso sigue la preferencia compartida (descripción o nombre).
         bool prefDescripcion = false;
         try { prefDescripcion = TextoArticuloConfig.PrefiereDescripcion; }
         catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario] texto del artículo: " + ex.Message); }
         _txtArticuloTexto.Properties.NullValuePrompt = prefDescripcion
            ? "Descripción del artículo" : "Nombre del artículo";
      }

      /// <summary>
      /// Consecutivo que mostraría el próximo guardado del tipo elegido. La
      /// consulta corre en un hilo para no detener la pantalla.
      /// Generación por versión: solo vale el último (cambios rápidos).
      /// </summary>
      private async void RefrescarFolioPrevio()
      {
         // A loaded query, or one being loaded, owns the folio field, so no preview is requested.
         if (_consultaCargada || _cargandoConsulta || IsDisposed) return;
         string tipo = cmbTipoMovimiento.Text ?? string.Empty;
         // Each call takes a new version number. A slower, older query that finishes later sees a
         // different version and drops its result.
         int version = ++_versionFolioPrevio;
         string folio;
         try
         {
            folio = await System.Threading.Tasks.Task.Run(
               () => InventarioService.FolioPrevioMovimiento(tipo));
         }
         catch (Exception ex)
         {
            AppLogger.Debug("[FrmMovimientoInventario] folio previo: " + ex.Message);
            // A failed query leaves the preview empty instead of aborting the screen.
            folio = null;
         }
         // All of this is checked again after the await, because the form may have closed or
         // switched to a loaded query while the thread ran.
         if (IsDisposed || version != _versionFolioPrevio || _consultaCargada || _cargandoConsulta) return;
         // Respeta una escritura manual: solo actualiza el campo si está
         // vacío o mostraba el propio previo.
         bool estaPrevio = string.IsNullOrWhiteSpace(_txtFolioConsulta.Text)
                           || EsFolioPrevioEnPantalla();
         _folioPrevio = folio;
         if (estaPrevio) _txtFolioConsulta.Text = folio ?? string.Empty;
         ActualizarRotuloFolio();
      }

      private bool EsFolioPrevioEnPantalla()
         => !_consultaCargada && !string.IsNullOrEmpty(_folioPrevio)
            && string.Equals((_txtFolioConsulta.Text ?? string.Empty).Trim(), _folioPrevio,
                             StringComparison.OrdinalIgnoreCase);

      private void ActualizarRotuloFolio()
         => _lblFolioConsulta.Text = EsFolioPrevioEnPantalla()
            ? "Folio al guardar:" : "Consultar folio:";
      /// <summary>
      /// Marca el costo como tecleado cuando cambia por interacción real
      /// (el aviso de unidad mira esta bandera).
      /// </summary>
      private void ConfigurarCampoCosto()
      {
         // Values set by code raise the suppression flag first, so only user edits mark the cost
         // as typed.
         _spnCosto.EditValueChanged += (s, ev) =>
         { if (!_suprimirEventoCosto) _costoTecleado = true; };
         // Enter en el costo = agregar, igual que en Cantidad.
         _spnCosto.KeyDown += (s, ev) =>
         {
            if (ev.KeyCode == Keys.Return || ev.KeyCode == Keys.Return)
            { btnAgregar_Click(btnAgregar, EventArgs.Empty); ev.Handled = true; ev.SuppressKeyPress = true; }
         };
      }

      /// <summary>True si el combo Unidad está en la entrada opcional.</summary>
      private bool UnidadEntradaSeleccionada
         => _cboUnidad != null && _idxEntradaCombo >= 0 && _cboUnidad.SelectedIndex == _idxEntradaCombo;

      private void UnidadCombo_SelectedIndexChanged(object sender, EventArgs e)
      {
         bool ahoraEntrada = UnidadEntradaSeleccionada;
         // With a factor of 1 or less there is nothing to convert, but the current selection is
         // still stored so the next change compares against it.
         if (_suprimirEventoUnidad || _cboUnidad == null || _spnCosto == null || _factorUnidadLinea <= 1m)
         { _unidadPrevEntrada = ahoraEntrada; return; }   // sin factor: nada que convertir
         bool eraEntrada = _unidadPrevEntrada;
         decimal cost = 0m;
         // An unreadable cost is treated as 0, and a cost of 0 is left unconverted.
         try { cost = Convert.ToDecimal(_spnCosto.EditValue); } catch { }
         if (cost > 0)
         {
            // The cost is scaled by the unit factor. With factor 12, a cost of 5 per exit unit
            // becomes 60 per entry unit, and going back 60 / 12 = 5. Each step rounds to 2
            // decimals, so repeated switching can drift by cents.
            if (!eraEntrada && ahoraEntrada)        // Salida → Entrada: el costo pasa a la unidad de entrada → ×F
               EstablecerCostoCampo(Math.Round(cost * _factorUnidadLinea, 2), _costoTecleado);
            else if (eraEntrada && !ahoraEntrada)   // Entrada → Salida: el costo pasa a la unidad de salida → /F
               EstablecerCostoCampo(Math.Round(cost / _factorUnidadLinea, 2), _costoTecleado);
         }
         _unidadPrevEntrada = ahoraEntrada;
      }

      private void CargarUnidadesArticuloCombo(int idArticulo)
      {
         if (_cboUnidad == null) return;
         ResolverUnidadesArticulo(idArticulo, out _factorUnidadLinea, out _uniSalidaLinea, out _uniEntradaLinea);
         var items = new List<string>();
         if (!string.IsNullOrWhiteSpace(_uniSalidaLinea)) items.Add(_uniSalidaLinea);
         // Without an exit unit name a generic entry is used, so index 0 always exists.
         if (items.Count == 0) items.Add("Unidad");   // nunca queda vacío
         _idxEntradaCombo = -1;
         // Estado one-shot del aviso.
         bool codigoConvirtio = _codigoYaConvirtioUnidad;
         _codigoYaConvirtioUnidad = false;
         // The entry unit is offered only when the shared rule allows it and its name differs from
         // the exit unit. An identical name would give two equal options.
         if (Articulos.UnidadEntradaConfig.Ofrecer(
                Core.Articulos.AmbitoUnidadEntrada.MovimientosAlmacen, _factorUnidadLinea, _uniEntradaLinea,
                codigoConvirtio)
             && !string.Equals(_uniEntradaLinea, _uniSalidaLinea, StringComparison.OrdinalIgnoreCase))
         {
            _idxEntradaCombo = items.Count;
            items.Add(Core.Articulos.UnidadEntradaCalculo.Etiqueta(_uniEntradaLinea, _factorUnidadLinea));
         }
         // While the combo is refilled, the handler must not run. Otherwise setting index 0 would
         // be taken as a unit change and would convert the cost.
         _suprimirEventoUnidad = true;
         _cboUnidad.Properties.Items.Clear();
         _cboUnidad.Properties.Items.AddRange(items.ToArray());
         _cboUnidad.SelectedIndex = 0;
         _suprimirEventoUnidad = false;
         // A new line always starts on the exit unit, which matches index 0.
         _unidadPrevEntrada = false;   // también al renglón nuevo (el costo se captura por salida)
         _cboUnidad.ToolTip = _idxEntradaCombo >= 0
            ? $"1 {_uniEntradaLinea} = {_factorUnidadLinea:0.####} {(string.IsNullOrWhiteSpace(_uniSalidaLinea) ? "de salida" : _uniSalidaLinea)}"
            : string.Empty;
      }

      /// <summary>
      /// Resuelve la pareja de unidades de un artículo (factor, salida y
      /// entrada).
      /// </summary>
      private void ResolverUnidadesArticulo(int idArticulo, out decimal factor,
                                            out string nombreSalida, out string nombreEntrada)
      {
         var u = Articulos.UnidadesArticulo.Obtener(idArticulo);
         factor = u.Factor;
         nombreSalida = u.Salida;
         nombreEntrada = u.Entrada;
      }

      /// <summary>
      /// Convierte (cantidad, costo) de la UNIDAD DEL COMPROBANTE a la de
      /// almacén antes de agregar la línea. Solo convierte cuando la unidad
      /// del comprobante coincide con la de entrada del artículo.
      /// </summary>
      private bool ConvertirCompraImportadaAUnidadBase(int idArticulo, string unidadComprobante,
                                                       ref decimal cantidad, ref decimal costo)
      {
         if (idArticulo <= 0 || string.IsNullOrWhiteSpace(unidadComprobante)) return false;
         ResolverUnidadesArticulo(idArticulo, out decimal factor, out _, out string uniEntrada);
         // A factor of 1 or less, or an article without an entry unit, means the receipt unit is
         // already the stock unit.
         if (factor <= 1m || string.IsNullOrWhiteSpace(uniEntrada)) return false;
         // The comparison uses normalized names, so differences in case, accents or spaces do not
         // block the conversion.
         if (!NormalizarUnidad(unidadComprobante).Equals(NormalizarUnidad(uniEntrada),
                                                         StringComparison.OrdinalIgnoreCase))
            return false;
         // Quantity goes to the stock unit. For example, 3 entry units with factor 12 become 36.
         cantidad = cantidad * factor;
         costo = Core.Articulos.UnidadEntradaCalculo.CostoABase(costo, factor, true);
         return true;
      }

      /// <summary>Minúsculas sin acentos y sin espacios.</summary>
      private static string NormalizarUnidad(string s)
      {
         if (string.IsNullOrWhiteSpace(s)) return string.Empty;
         // FormD splits accented letters into a base letter plus a non-spacing mark. The marks and
         // whitespace are then dropped and the rest is lowercased, for example " Pieza " becomes
         // "pieza".
         string n = s.Trim().Normalize(System.Text.NormalizationForm.FormD);
         var sb = new System.Text.StringBuilder(n.Length);
         foreach (var ch in n)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark
                && !char.IsWhiteSpace(ch))
               sb.Append(char.ToLowerInvariant(ch));
         return sb.ToString();
      }

      /// <summary>
      /// Recalcula el desglose del panel de compra; en moneda extranjera el
      /// total muestra además su equivalente en pesos.
      /// </summary>
      private void ActualizarDesgloseCompra()
      {
         CalcularDesgloseCompra(out decimal sub, out decimal iva, out decimal ieps,
                                out decimal desc, out decimal total);
         // The per-row totals are recalculated along with the panel, so the grid column and the
         // labels match.
         RecalcularTotalNetoPorRenglon();
         _lblcSub.Text = sub.ToString("N2");
         _lblcIva.Text = iva.ToString("N2");
         _lblcIeps.Text = ieps.ToString("N2");
         _lblcDesc.Text = desc.ToString("N2");
         // The equivalent in pesos is shown only for manual capture in a foreign currency. Without
         // an exchange rate the total is still shown, with a notice instead of the equivalent.
         if (_cfdiImportado == null && _monedaCompra != null && !_monedaCompra.EsPesos)
         {
            var mon = _monedaCompra;
            string equiv = mon.Factor.HasValue
               ? "  (= $" + Core.Compras.MonedaProveedor.APesos(total, mon.Factor.Value).ToString("N2") + ")"
               : "  (falta el tipo de cambio)";
            _lblcTotal.Text = total.ToString("N2") + " " + mon.MonedaElegida + equiv;
            return;
         }
         _lblcTotal.Text = "$" + total.ToString("N2");
      }

      /// <summary>
      /// Líneas fiscales del detalle de compra: cantidad, costo y tasas de
      /// IVA e IEPS por renglón.
      /// </summary>
      private List<Core.Ventas.VentaCalculo.LineaInput> LineasFiscalesDelDetalle()
      {
         // Con impuestos del XML: tasas del primer concepto de cada artículo.
         // Sin ellos: las del catálogo.
         bool incluyeImp = _cfdiImportado == null && CostoCompraIncluyeImpuesto();
         // Rates come from the XML only when a receipt was imported, mappings exist and its taxes
         // predominate. Otherwise they come from the catalog.
         bool xmlConImpuestos = _cfdiImportado != null && _mapeosImportados != null && PredominaImpuestosXml();
         var xmlPorArt = new Dictionary<int, Compras.CfdiXml.CfdiConcepto>();   // 1er concepto del artículo
         if (xmlConImpuestos)
            foreach (var m in _mapeosImportados)
               if (m.IdArticulo > 0 && !xmlPorArt.ContainsKey(m.IdArticulo))
                  xmlPorArt[m.IdArticulo] = m.ConceptoXml;
         var lineas = new List<Core.Ventas.VentaCalculo.LineaInput>();
         foreach (System.Data.DataRow r in _dtDetalle.Rows)
         {
            if (r.RowState == DataRowState.Deleted) continue;
            int idArt = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
            decimal cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
            decimal costo = r["Costo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Costo"]);
            decimal tasa = 0m, iepsTasa = 0m;
            string iepsMod = string.Empty;
            // Every row produces a line, even one with no article, quantity or cost, which gets
            // zero rates. This keeps one line per row.
            if (idArt > 0 && cant > 0 && costo > 0)
            {
               try
               {
                  if (xmlConImpuestos && xmlPorArt.TryGetValue(idArt, out var cx))
                  {
                     tasa = cx.IvaTasa;
                     // IEPS is applied only with a positive rate or fixed amount. Its mode is
                     // "Cuota" for a fixed amount and "Tasa" for a percentage.
                     if (cx.TieneIeps && cx.IepsTasaOCuota > 0)
                     {
                        iepsMod = cx.IepsEsCuota ? "Cuota" : "Tasa";
                        iepsTasa = cx.IepsTasaOCuota;
                     }
                  }
                  else
                  {
                     var snap = ArticuloCache.Obtener(idArt);
                     tasa = ResolverTasaIvaImportacion(snap);
                     var ieps = ResolverIepsImportacion(snap);
                     iepsMod = ieps.Item1;
                     iepsTasa = ieps.Item2;
                  }
               }
               catch (Exception ex) { AppLogger.Debug("[FrmMovInv.Desglose] " + ex.Message); }
            }
            lineas.Add(new Core.Ventas.VentaCalculo.LineaInput(cant, costo, 0m, tasa, iepsMod, iepsTasa,
                                                               incluyeImp, null, null, 0m, false));
         }
         return lineas;
      }

      /// <summary>
      /// Reparto del descuento del proveedor (monto y porcentaje) sobre las
      /// líneas fiscales del detalle.
      /// </summary>
      private Core.Compras.DescuentoProveedor.Reparto RepartoDescuentoProveedor()
      {
         decimal descSinImp = 0m;
         // Con captura en moneda extranjera, el monto del descuento se
         // convierte a pesos.
         if (_txtcDescMonto != null && decimal.TryParse(_txtcDescMonto.Text, out var dm) && dm > 0m)
         {
            descSinImp = dm;
            // With capture in a foreign currency, the amount is converted to pesos at the captured
            // exchange rate before it is spread over the lines.
            if (_capturaEnMoneda is { } cm)
               descSinImp = Core.Compras.MonedaProveedor.APesos(descSinImp, cm.Tc.TipoCambio);
         }
         // An empty, unreadable or non-positive percentage counts as zero.
         decimal descPct = _txtcDescPct != null && decimal.TryParse(_txtcDescPct.Text, out var dp) && dp > 0m
            ? dp : 0m;
         return Core.Compras.DescuentoProveedor.Repartir(
            LineasFiscalesDelDetalle(), descPct, descSinImp,
            Compras.DescuentoCompraConfig.IncluyeImpuesto);
      }

      private void CalcularDesgloseCompra(out decimal subtotal, out decimal iva,
                                          out decimal ieps, out decimal descuento, out decimal total)
      {
         var rep = RepartoDescuentoProveedor();
         // With no lines, every figure is zero and the calculation is skipped.
         if (rep.Lineas.Count == 0) { subtotal = iva = ieps = descuento = total = 0m; return; }
         // LA MISMA presentación del desglose del ticket (un solo lugar).
         var des = Core.Ventas.VentaCalculo.Desglose(
            Core.Ventas.VentaCalculo.Calcular(rep.Lineas, 0m, 0m, null));
         subtotal = des.Subtotal; descuento = des.Descuento; iva = des.Iva; ieps = des.Ieps; total = des.Total;   // total con descuento
      }
   }
}

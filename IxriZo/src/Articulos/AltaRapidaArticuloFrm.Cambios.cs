using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Core;
using IxriZo.Helpers;
using IxriZo.Compras;
using IxriZo.Consultas;
using IxriZo.Edicion;
using System.Collections.Generic;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Fiscal;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : XtraForm
    {
        // — Captura del esquema de impuestos —

        /// <summary>
        /// Lo que se le da al esquema al guardar. No es la captura a secas.
        /// </summary>
        private object EsquemaImpuestoParaGuardar(decimal ivaPorcentaje)
        {
            object eligio = _lkpEsquemaImpuesto?.EditValue;
            // Nothing chosen, or a database null, is saved as DBNull so the column stays empty.
            if (eligio == null || eligio == DBNull.Value) return DBNull.Value;

            (bool objetoConocido, string objetoAplica, decimal? ieposTeorico) = LeerEsquemaElegido();
            // If the chosen scheme cannot be read, the choice is kept as it stands; only a known
            // scheme can be found not to fit.
            if (!objetoConocido) return eligio;

            string motivo = EsquemaImpuestoArticulo.Motivo(
                objetoAplica, ieposTeorico,
                ObtenerObjetoImpuestoNormalizado(lkpObjetoImpuesto.EditValue),
                ivaPorcentaje / 100);
            if (motivo is null) return eligio;

            // Past this point the chosen scheme no longer matches the tax object or the VAT rate,
            // so the link is dropped and the reason is logged with the SKU before the editor is
            // cleared.
            AppLogger.Info($"[AltaRapida] Artículo {txtSKU.Text.Trim()}: se desliga del esquema de impuestos {eligio} porque {motivo}.");
            // Clearing the lookup makes the screen show what will be saved; the null-conditional
            // covers a form where the lookup was never created.
            if (_lkpEsquemaImpuesto is not null) _lkpEsquemaImpuesto.EditValue = null;
            return DBNull.Value;
        }

        internal bool HayCambiosSinGuardar()
        {
            if (_modo == ModoCapturaConsulta.Consultar || !_huellaTomada) return false;
            CerrarEdicionDeRejillas();
            return HuellaCaptura.HayDiferencias(_huella, LeerHuellaCaptura());
        }
        private void TomarHuellaCaptura()
        {
            CerrarEdicionDeRejillas();
            _huella = LeerHuellaCaptura();
            _huellaPrecios = RenglonesDePrecio();
            _huellaTomada = true;
        }

        // — Precios —

        /// <summary>
        /// Los renglones de la rejilla de precios en una sola cadena: nivel, cantidad mínima y precio de cada uno.
        /// </summary>
        private string RenglonesDePrecio()
        {
            return Renglones(_dtPrecios, "NivelPrecio", "CantidadMinima", "Precio");
        }
        /// <summary>
        /// ¿La ventana tiene algo en la rejilla de precios de lo que ya salió de la base?
        /// </summary>
        private bool HayCambiosEnPrecios()
        {
            // With no snapshot taken yet, everything counts as changed so the prices are always
            // saved.
            if (!_huellaTomada) return true;
            CerrarEdicionDeRejillas();
            // Ordinal comparison of the serialized rows, so any change in level, minimum quantity
            // or price counts, even one that differs only in formatting.
            return !string.Equals(_huellaPrecios, RenglonesDePrecio(), StringComparison.Ordinal);
        }
        /// <summary>
        /// ¿Cambió el costo? Sin huella tomada se da por cambiado.
        /// </summary>
        private bool HayCambiosEnCosto()
        {
            return !_huellaTomada || HayCambiosEn(txtCosto);
        }
        private void TomarHuellaDePrecios()
        {
            // The prices snapshot is refreshed only once the full snapshot exists; before that,
            // HayCambiosEnPrecios already answers true.
            if (!_huellaTomada) return;
            _huellaPrecios = RenglonesDePrecio();
        }
        private Dictionary<object, string> LeerHuellaCaptura()
        {
            // Keys compare by reference, so each editor instance and each grid key object get
            // their own slot even if two of them compare equal by value.
            Dictionary<object, string> huella = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);

            foreach (Control control in ObtenerControles(tabControl))
            {
                if (control is not BaseEdit editor) continue;
                if (NoEsCaptura(editor)) continue;
                huella[editor] = HuellaCaptura.Normalizar(editor.EditValue);
            }

            // This key takes price, margin and net price as well as the columns in
            // RenglonesDePrecio, so the unsaved-changes check sees a margin edit that the
            // price-save check ignores.
            huella[ClavePrecios] = Renglones(_dtPrecios, "NivelPrecio", "Precio", "CantidadMinima", "Margen", "PrecioNeto");
            huella[ClaveEquivalencias] = Renglones(_dtEquivalencias);
            huella[ClaveComponentes] = Renglones(_dtComponentesCompuestos);
            huella[ClaveProveedores] = Renglones(_dtArticulosProveedor);
            huella[ClaveTallas] = Renglones(_dtTallasArt);
            // Photos have no value to compare; only the modified flag goes into the snapshot.
            huella[ClaveFotos] = _imagenesModificadas ? "1" : "0";
            return huella;
        }
        /// <summary>
        /// Lo que no es captura se queda fuera de la huella: el almacén y la existencia, el grupo de control, los campos de
        /// precio y margen de arriba (su dato vive en la rejilla de precios), las imágenes y los editores dentro de rejillas.
        /// </summary>
        private bool NoEsCaptura(BaseEdit editor)
        {
            if (editor == lueAlmacenInv || editor == txtExistenciaActual)
            {
                return true;
            }
            if (editor == lkpGrupoControl)
            {
                return true;
            }
            if (editor == txtPrecioVenta || editor == txtMargenVenta)
            {
                return true;
            }
            if (editor is PictureEdit)
            {
                return true;
            }
            // The walk stops at the tab control, so only grids inside the captured area exclude an
            // editor; an editor hosted in a grid cell is covered by the grid table snapshots
            // instead.
            for (Control c = editor.Parent; c is not null && c != tabControl; c = c.Parent)
            {
                if (c is GridControl)
                {
                    return true;
                }
            }
            return false;
        }
        private static string Renglones(DataTable tabla, params string[] columnas)
        {
            if (tabla is null)
            {
                return HuellaCaptura.DeRenglones(null);
            }
            List<DataColumn> usadas = new List<DataColumn>();
            // With no columns given, every column in the table is used; named columns that the
            // table lacks are skipped silently instead of throwing.
            if (columnas.Length == 0)
            {
                foreach (DataColumn c in tabla.Columns)
                {
                    usadas.Add(c);
                }
            }
            else
            {
                foreach (string nombre in columnas)
                {
                    if (tabla.Columns.Contains(nombre))
                    {
                        usadas.Add(tabla.Columns[nombre]);
                    }
                }
            }
            List<IReadOnlyList<object>> renglones = new List<IReadOnlyList<object>>();
            foreach (DataRow fila in tabla.Rows)
            {
                // Deleted rows are left out, so deleting a row changes the snapshot just as
                // removing it would; reading a deleted row would throw anyway.
                if (fila.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                object[] valores = new object[usadas.Count];
                for (int i = 0; i < usadas.Count; i++)
                {
                    valores[i] = fila[usadas[i]];
                }
                renglones.Add(valores);
            }
            return HuellaCaptura.DeRenglones(renglones);
        }
        /// <summary>
        /// Confirma cualquier edición en curso en las rejillas de abajo antes de tomar foto o leerlas. Sin esto, si el usuario
        /// dejó una celda a medio editar al darle Guardar, se guarda la versión sin confirmar y el cambio se pierde.
        /// </summary>
        private void CerrarEdicionDeRejillas()
        {
            foreach (GridView vista in new GridView[] { viewPreciosVolumen, viewPreciosLista, viewEquivalencias,
                viewArticulosProveedor, viewComponentesCompuestos, _viewTallasArt })
            {
                if (vista is not null && vista.IsEditing)
                {
                    try
                    {
                        // A value that fails to post is only logged; the cell keeps its previous
                        // value and the check goes on with the next grid.
                        vista.PostEditor();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[AltaRapida] confirmar celda: " + ex.Message);
                    }
                }
            }
        }

        // — Cambio de almacén —

        /// <summary>
        /// ¿Elegir otro almacén recarga el costo y los topes de existencia? Sólo al editar un artículo que no maneja tallas
        /// (o cuando las tallas no están disponibles).
        /// </summary>
        private bool ElAlmacenRecargaCostoYTopes => _idArticuloEdicionActivo.HasValue
            && (!_tallasDisponibles || !(_chkManejaTallas?.Checked ?? false));
        private void EngancharVigilanciaDelAlmacen()
        {
            lueAlmacenInv.EditValueChanging += (_, e) =>
            {
                // Loading an article, having no snapshot yet, or being in view-only mode means
                // there are no edits of the user's to protect.
                if (_cargandoArticulo || !_huellaTomada || _modo == ModoCapturaConsulta.Consultar)
                {
                    return;
                }
                // For a composite article the cost is not captured by hand, so only the stock
                // limits are checked; null editors are skipped by HayCambiosEn.
                if (!ElAlmacenRecargaCostoYTopes || !HayCambiosEn(chkEsCompuesto.Checked ? null : txtCosto, txtStockMinimo, txtStockMaximo))
                {
                    return;
                }
                string antes = string.IsNullOrWhiteSpace(lueAlmacenInv.Text) ? "anterior" : lueAlmacenInv.Text.Trim();
                if (CatalogoCrudBar.Preguntar(this, "Cambió el costo o los topes de existencia del almacén «" + antes + "» y no los ha guardado.\r\n\r\nAl elegir otro almacén se cargan los de ése y lo capturado se descarta. ¿Cambiar de almacén de todas formas?", "Cambios sin guardar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    // Cancelling the change keeps the old warehouse and leaves what was typed in
                    // place.
                    e.Cancel = true;
                }
            };
            lueAlmacenInv.EditValueChanged += (_, e) =>
            {
                if (_cargandoArticulo || !_huellaTomada || !ElAlmacenRecargaCostoYTopes)
                {
                    return;
                }
                // After the switch, cost and limits hold the new warehouse's values, so they
                // become the baseline and do not count as user edits.
                ActualizarHuellaDe(txtCosto, txtStockMinimo, txtStockMaximo);
                _barra?.Refrescar();
            };
        }
        private void ActualizarHuellaDe(params BaseEdit[] editores)
        {
            if (!_huellaTomada)
            {
                return;
            }
            foreach (BaseEdit editor in editores)
            {
                if (editor is not null)
                {
                    _huella[editor] = HuellaCaptura.Normalizar(editor.EditValue);
                }
            }
        }
        private bool HayCambiosEn(params BaseEdit[] editores)
        {
            foreach (BaseEdit editor in editores)
            {
                if (editor is null)
                {
                    continue;
                }
                // An editor missing from the snapshot is compared against an empty string, so any
                // value it now holds counts as a change.
                string antes = _huella.TryGetValue(editor, out string valor) ? valor : string.Empty;
                if (!string.Equals(antes, HuellaCaptura.Normalizar(editor.EditValue), StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal IxriZo.Edicion.CatalogoCrudBar BarraCatalogo
        {
            get { return _barra; }
        }
        internal int? IdArticuloEnPantalla
        {
            get { return _idArticuloEdicionActivo; }
        }
        /// <summary>
        /// Rotula el campo Margen con la base que lo gobierna. Mark Down pide teclear el margen sobre el precio; con
        /// Mark Up se teclea la utilidad sobre el costo.
        /// </summary>
        private void AplicarMetodoUtilidadEnPantalla()
        {
            BaseMargen metodo = _metodoUtilidad;
            // Any method other than Mark Down is treated as Mark Up for the labels.
            bool mup = metodo != BaseMargen.SobreVenta;
            lblMargenVenta.Text = MargenBase.RotuloCorto(metodo);
            ((BaseControl)txtMargenVenta).ToolTip = mup
                ? "Utilidad sobre el último costo (Mark Up). Tecléela para calcular el precio de venta: costo × (1 + %)."
                : "Margen sobre el precio de venta (Mark Down): qué parte de lo que se cobra es utilidad, medido contra el último costo. Tecléelo para calcular el precio: costo ÷ (1 − %). Tiene que ser menor a 100 %.";
            GridColumn columnaMargen = viewPreciosVolumen.Columns.ColumnByFieldName("Margen");
            if (columnaMargen is not null)
            {
                columnaMargen.Caption = mup ? "Calcular con utilidad %" : "Calcular con margen %";
                columnaMargen.ToolTip = mup
                    ? "Teclee la utilidad sobre el último costo y el precio se calcula solo."
                    : "Teclee el margen sobre el precio de venta (menor a 100 %) y el precio se calcula solo.";
            }
            GridColumn columnaReal = viewPreciosVolumen.Columns.ColumnByFieldName("MargenReal");
            if (columnaReal is not null)
            {
                columnaReal.Caption = mup ? "Utilidad real %" : "Margen real %";
                columnaReal.ToolTip = MargenBase.NombreLargo(metodo) + " que deja este precio con el último costo.";
            }
        }
        /// <summary>
        /// Bloquea en la rejilla un margen que no se puede capturar antes de que llegue al cálculo. Sólo bajo Mark Down.
        /// </summary>
        private void viewPreciosVolumen_ValidatingEditor(object sender, BaseContainerValidateEditorEventArgs e)
        {
            // Only Mark Down has margins that cannot be entered (under 100 %); empty values and
            // other columns pass through.
            if (_metodoUtilidad != BaseMargen.SobreVenta || viewPreciosVolumen.FocusedColumn is not { FieldName: "Margen" } || e.Value is null || e.Value == DBNull.Value)
            {
                return;
            }
            decimal capturado;
            try
            {
                capturado = Convert.ToDecimal(e.Value, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                // Dato no numérico: lo rechaza el editor de la rejilla por su cuenta; aquí no hay nada que validar.
                return;
            }
            string motivo = MargenBase.MotivoNoCapturable(capturado, _metodoUtilidad);
            if (motivo is not null)
            {
                e.Valid = false;
                e.ErrorText = motivo;
            }
        }
        /// <summary>
        /// El renglón base de la rejilla de precios: el de menor nivel de precio (un nivel vacío cuenta como 1).
        /// </summary>
        private DataRow FilaBasePrecios()
        {
            DataTable tabla = _dtPrecios;
            if (tabla is null)
            {
                return null;
            }
            return tabla.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
                .OrderBy(r => r["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(r["NivelPrecio"]))
                .FirstOrDefault();
        }
        /// <summary>
        /// ¿La cantidad mínima del renglón es la de la base (0.001)?
        /// </summary>
        private static bool EsCantidadBase(DataRow fila)
        {
            // Rounding to 3 places keeps a stored 0.0010 or a float-derived value equal to the
            // base quantity of 0.001.
            return fila["CantidadMinima"] != DBNull.Value && Math.Round(Convert.ToDecimal(fila["CantidadMinima"]), 3) == 0.001m;
        }
        /// <summary>
        /// Marca cuál renglón de precio por volumen es la base y cuál es un volumen de verdad, para que la rejilla los
        /// pinte distinto.
        /// </summary>
        private void MarcarFilaBasePrecios()
        {
            if (_dtPrecios is null || !_dtPrecios.Columns.Contains(COL_ES_BASE)) return;
            DataRow fila = FilaBasePrecios();
            foreach (DataRow r in _dtPrecios.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // A row is marked as base only if it has the lowest level and also the 0.001
                // minimum; a lowest-level row with a real minimum quantity is painted as a volume
                // row.
                bool esBase = ReferenceEquals(r, fila) && EsCantidadBase(r);
                // Writing only when the value differs avoids needless row changes and the events
                // they raise.
                if (r[COL_ES_BASE] is bool actual && actual == esBase) continue;
                r[COL_ES_BASE] = esBase;
            }
            try { viewPreciosVolumen.RefreshData(); }
            catch (Exception ex) { AppLogger.Debug("[AltaRapida] refresco de la rejilla de niveles: " + ex.Message); }
        }
        private void RecalcularPrecio(Func<string, decimal> get, Action<string, decimal> set, string colEditada)
        {
            (decimal costo, decimal iva, decimal ieps) = ParamsMargen();
            // Whether the captured price includes tax decides which of the two figures goes into
            // the Precio column.
            bool alta = CapturaIncluyeImpuesto();
            decimal sinImpuestos;
            if (colEditada == "Margen")
            {
                // El margen se aplica sobre el costo y da la base sin impuestos.
                sinImpuestos = CalculosPrecio.PrecioConMargen(costo, get("Margen"), _metodoUtilidad);
                decimal conImpuestos = CalculosPrecio.AplicarImpuestos(sinImpuestos, iva, ieps);
                set("PrecioNeto", conImpuestos);
                set("Precio", alta ? conImpuestos : sinImpuestos);
            }
            else
            {
                // Del precio capturado sale la base sin impuestos y, con costo, el margen.
                decimal capturado = get("Precio");
                // The captured price is turned back into its pre-tax base when the price is
                // entered with tax included.
                sinImpuestos = BaseDeFila(capturado, iva, ieps);

                set("PrecioNeto", alta ? capturado : CalculosPrecio.AplicarImpuestos(sinImpuestos, iva, ieps));
                // With no cost, the entered margin is kept instead of being overwritten by a
                // margin computed against zero.
                if (costo > 0)
                {
                    set("Margen", CalculosPrecio.MargenReal(sinImpuestos, costo, _metodoUtilidad));
                }
            }
            set("MargenReal", CalculosPrecio.MargenReal(sinImpuestos, costo, _metodoUtilidad));
            set("CostoConImpuestos", CostoConImpuestosDelArticulo(costo, iva, ieps));
        }
        private static decimal ValorDe(DataRow fila, string col)
        {
            // An empty cell reads as zero so the calculations never get DBNull.
            return fila[col] == DBNull.Value ? 0m : Convert.ToDecimal(fila[col]);
        }
        /// <summary>
        /// Crea el renglón base (nivel 1, precio 0 y cantidad mínima 0.001) cuando la rejilla no tiene ninguno.
        /// </summary>
        private DataRow CrearFilaBasePrecios()
        {
            DataRow fila = _dtPrecios.NewRow();
            fila["NivelPrecio"] = 1;
            fila["Precio"] = 0m;
            fila["CantidadMinima"] = 0.001m;
            fila[COL_ES_BASE] = true;
            _dtPrecios.Rows.Add(fila);
            return fila;
        }
        /// <summary>
        /// El precio tecleado arriba va al renglón base de la rejilla de precios. Vacío lo deja en cero para no tronar
        /// el cálculo.
        /// </summary>
        private void txtPrecioVenta_EditValueChanged(object sender, EventArgs e)
        {
            if (_sincronizandoPrecioVenta || _cargandoArticulo || _dtPrecios is null) return;
            // An empty field is taken as price 0 instead of aborting, so the base row still gets
            // recalculated.
            decimal precio = DecimalDe(txtPrecioVenta) ?? 0m;
            DataRow fila = FilaBasePrecios() ?? CrearFilaBasePrecios();
            fila["Precio"] = precio;
            RecalcularPrecio(c => ValorDe(fila, c), (c, v) => fila[c] = v, "Precio");
            // Marking this field as the source keeps the refresh from writing over the text being
            // typed; finally clears the mark even if the update throws.
            _origenCampoPrecio = txtPrecioVenta;
            try { ActualizarPrecioBaseDesdeGrid(); }
            finally { _origenCampoPrecio = null; }
        }
        /// <summary>
        /// El margen también define el precio del renglón base. Sin costo no hay cálculo, y bajo Mark Down un margen que
        /// no se puede capturar se avisa en lugar de calcularse.
        /// </summary>
        private void txtMargenVenta_EditValueChanged(object sender, EventArgs e)
        {
            if (_sincronizandoPrecioVenta || _cargandoArticulo || _dtPrecios is null) return;
            decimal? margen = DecimalDe(txtMargenVenta);
            // A cleared margin field does nothing; the row keeps its last price.
            if (!margen.HasValue) return;
            // Item1 is the cost; with a cost of zero or less, a price cannot be worked out from a
            // margin.
            if (ParamsMargen().Item1 <= 0m)
            {
                PintarResumenPrecio("Capture el último costo para calcular el precio con un margen.", malo: true);
                return;
            }
            string motivo = _metodoUtilidad == BaseMargen.SobreVenta
                ? MargenBase.MotivoNoCapturable(margen.Value, _metodoUtilidad)
                : null;
            if (motivo is not null)
            {
                PintarResumenPrecio(motivo, malo: true);
                return;
            }
            DataRow fila = FilaBasePrecios() ?? CrearFilaBasePrecios();
            fila["Margen"] = margen.Value;
            RecalcularPrecio(c => ValorDe(fila, c), (c, v) => fila[c] = v, "Margen");
            _origenCampoPrecio = txtMargenVenta;
            try { ActualizarPrecioBaseDesdeGrid(); }
            finally { _origenCampoPrecio = null; }
        }
        /// <summary>
        /// Refresca los campos de precio y margen desde el renglón base de la rejilla, cada vez que se recalcula. Sin
        /// reentrar por sus eventos, respeta el origen (no reescribe el campo que se está editando), y actualiza el resumen
        /// del precio.
        /// </summary>
        private void RefrescarCampoPrecioVenta()
        {
            if (txtPrecioVenta is null || _dtPrecios is null) return;
            PintarConvencionDePrecio();

            DataRow fila = FilaBasePrecios();
            decimal precio = fila is null ? 0m : ValorDe(fila, "Precio");
            decimal neto = fila is null ? 0m : ValorDe(fila, "PrecioNeto");
            decimal costo = ParamsMargen().Item1;
            // The margin field is left empty when there is no cost, since a margin against zero
            // means nothing.
            decimal? margenReal = fila is not null && costo > 0m ? ValorDe(fila, "MargenReal") : null;

            // The flag stops the EditValueChanged handlers from recalculating while the fields are
            // written here.
            _sincronizandoPrecioVenta = true;
            try
            {
                if (!ReferenceEquals(_origenCampoPrecio, txtPrecioVenta)
                    && DecimalDe(txtPrecioVenta) != precio)
                {
                    txtPrecioVenta.EditValue = precio;
                }
                if (!ReferenceEquals(_origenCampoPrecio, txtMargenVenta)
                    && DecimalDe(txtMargenVenta) != margenReal)
                {
                    txtMargenVenta.EditValue = margenReal;
                }
            }
            finally
            {
                _sincronizandoPrecioVenta = false;
            }

            ActualizarResumenPrecio(fila, neto, costo, margenReal);
        }
        /// <summary>
        /// El resumen que le dice a la persona, en palabras, lo que cobra por el precio que tecleó. Un precio abajo del
        /// costo se pinta de rojo.
        /// </summary>
        private void ActualizarResumenPrecio(DataRow fila, decimal neto, decimal costo, decimal? margenReal)
        {
            // Si hay una lista de precios elegida con nombre, se nombra en el resumen.
            string lista = NombreListaSeleccionada();
            string conQue = lista.Length == 0 ? string.Empty : " · lista «" + lista + "»";

            bool alta = CapturaIncluyeImpuesto();
            // With no net price there is nothing to state, so the label explains what kind of
            // price is expected instead.
            if (neto <= 0m)
            {
                PintarResumenPrecio(alta
                    ? "Lo que paga el cliente por una unidad, con impuestos" + conQue + "."
                    : "Precio por unidad SIN impuestos: la caja le suma el IVA y el IEPS" + conQue + ".", malo: false);
                return;
            }
            (decimal _, decimal iva, decimal ieps) = ParamsMargen();
            // With no base row the pre-tax amount is taken out of the net price; with a row it
            // comes from the stored price.
            decimal sinImpuestos = fila is null ? CalculosPrecio.ExtraerBase(neto, iva, ieps) : BaseDeFila(ValorDe(fila, "Precio"), iva, ieps);
            string txt = alta
                ? "Sin impuestos $" + sinImpuestos.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + conQue
                : "Con impuestos $" + neto.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                    + ": lo que paga el cliente" + conQue;
            // The warning needs a cost above zero; it compares the pre-tax price with the cost, so
            // 90 against a cost of 100 is shown in red.
            bool abajoDelCosto = costo > 0m && sinImpuestos < costo;
            if (abajoDelCosto)
            {
                txt = $"Se vende abajo del costo: sin impuestos ${sinImpuestos.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} "
                    + $"contra un costo de ${costo.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)}{conQue}.";
            }
            else if (costo <= 0m)
            {
                txt += " · sin costo capturado, no hay margen que calcular";
            }
            PintarResumenPrecio(txt, abajoDelCosto);
        }
        /// <summary>
        /// Nombre de la lista de precios seleccionada en el combo, o "" cuando nadie eligió o no se encuentra. Busca en
        /// la tabla de listas de precios cargada.
        /// </summary>
        private string NombreListaSeleccionada()
        {
            object eligio = lkpListaPrecios?.EditValue;
            if (eligio == null || eligio == DBNull.Value || _dtListasPrecios == null
                || !_dtListasPrecios.Columns.Contains("IdListaPrecio") || !_dtListasPrecios.Columns.Contains("Nombre"))
            {
                return string.Empty;
            }
            // IDs are compared as invariant-culture strings, so a numeric key and its string form
            // match.
            string id = Convert.ToString(eligio, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            foreach (DataRow fila in _dtListasPrecios.Rows)
            {
                if (string.Equals(Convert.ToString(fila["IdListaPrecio"], System.Globalization.CultureInfo.InvariantCulture), id, StringComparison.Ordinal))
                {
                    return Convert.ToString(fila["Nombre"], System.Globalization.CultureInfo.CurrentCulture)?.Trim() ?? string.Empty;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// El color del aviso sale del tema por nombre (ColorSemantico), que es como lo pinta el editor.
        /// </summary>
        private void PintarResumenPrecio(string texto, bool malo)
        {
            if (lblResumenPrecio is null) return;
            lblResumenPrecio.Text = texto;
            // Color.Empty together with UseForeColor false brings back the theme's default color.
            lblResumenPrecio.Appearance.ForeColor = malo ? ColorSemantico.Malo : Color.Empty;
            lblResumenPrecio.Appearance.Options.UseForeColor = malo;
        }
        /// <summary>
        /// Número del campo por su editor y no por el texto: un decimal con separador de miles (1,500.00) se lee completo y
        /// no se atora en la coma, que es lo que pasaba con Text.
        /// </summary>
        private static decimal? DecimalDe(BaseEdit editor)
        {
            object valor = editor?.EditValue;
            if (valor is null || valor == DBNull.Value)
            {
                return null;
            }
            if (valor is decimal d)
            {
                return d;
            }
            // Strings skip Convert, so they are parsed with Number style, which accepts thousands
            // separators.
            if (valor is IConvertible && valor is not string)
            {
                try { return Convert.ToDecimal(valor, System.Globalization.CultureInfo.CurrentCulture); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
            }
            // A failed conversion ends up here and parses the display text; text that cannot be
            // parsed gives null.
            return decimal.TryParse(valor as string ?? editor.Text ?? string.Empty, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal porTexto) ? porTexto : null;
        }
        private void ActualizarTitulo()
        {
            string sku = txtSKU.Text?.Trim() ?? string.Empty;
            string nombre = txtNombre.Text?.Trim() ?? string.Empty;
            string identificador = (sku + " " + nombre).Trim();

            if (!_idArticuloEdicionActivo.HasValue)
            {
                Text = "Nuevo artículo";
                return;
            }

            string verbo = _modo == ModoCapturaConsulta.Consultar ? "Consultar artículo" : "Editar artículo";
            Text = string.IsNullOrEmpty(identificador) ? verbo : verbo + ": " + identificador;
        }
        private void TraducirTextosDeControles()
        {
            foreach (Control control in Todos(this))
            {
                // Null texts that are empty or carry the bound property's name are blanked, so an
                // empty lookup shows nothing.
                if (control is LookUpEditBase lookUp && (string.IsNullOrEmpty(lookUp.Properties.NullText) || lookUp.Properties.NullText.Contains("EditValue", StringComparison.OrdinalIgnoreCase)))
                {
                    lookUp.Properties.NullText = string.Empty;
                }
            }

            picImagen.Properties.NullText = "Sin foto";
        }
        private static IEnumerable<Control> Todos(Control raiz)
        {
            foreach (Control hijo in raiz.Controls)
            {
                yield return hijo;
                // Depth-first recursion reaches controls nested at any level inside containers.
                foreach (Control nieto in Todos(hijo))
                {
                    yield return nieto;
                }
            }
        }

        /// <summary>
        /// Acomoda las casillas de la pestaña en grupos, en dos columnas, para que quede presentable sin moverla a mano.
        /// </summary>
        private void AcomodarPestanaConfiguracion()
        {
            // Layout is suspended while the controls are moved and resumed in finally, so an
            // exception cannot leave the tab frozen.
            tabConfiguracion.SuspendLayout();
            try
            {
                const int margen = 16;
                int y = margen;
                y = Grupo(20, y, "Cómo se vende", new[] {
                    Casilla(chkEsPesable),
                    Casilla(chkManejaUnidadAuxiliar), Campo(lblUnidadAuxiliar, lkpUnidadAuxiliar, 280),
                    Casilla(chkManejaTara), Campo(lblTaraDefault, txtTaraDefault, 110),
                    Casilla(_chkManejaTallas),
                    Casilla(chkEsTelaPorRollo),
                    Casilla(chkEsPlatillo), Campo(lblTiempoOrden, lkpTiempoOrden, 220),
                    Casilla(chkEsCompuesto),
                    Casilla(chkEsInsumo),
                    Casilla(chkRequiereReceta)});
                // Each Grupo call returns the bottom edge it reached; 12 pixels keep the groups
                // apart.
                y = Grupo(20, y + 12, "Inventario", new[] {
                    Casilla(chkManejeLote),
                    Casilla(chkManejeCaducidad),
                    Casilla(chkPermiteVentaSinExistencia) });

                // The right-hand column starts again at the top margin, at x 490, and stacks its
                // groups independently.
                int altura = Grupo(490, margen, "Precio y descuento", new[] {
                    Casilla(_chkPrecioSiempreLibre),
                    Casilla(_chkManejaPrecioMinimo), Campo(_lblPrecioMinimo, _txtPrecioMinimo, 110),
                    Casilla(_chkNoPermiteDescuento)});
                altura = Grupo(490, altura + 12, "Catálogo", new[] {
                    Casilla(_chkDescontinuado),
                    Casilla(_chkEnBaja),
                    Casilla(_chkVendeEnLinea) });
                Grupo(490, altura + 12, "Puntos de lealtad", new[] {
                    Casilla(_chkNoDaPuntos), Campo(_lblFactorPuntos, _spnFactorPuntos, 150),
                    Campo(_lblPuntosPorUnidad, _spnPuntosPorUnidad, 150) });
            }
            finally
            {
                tabConfiguracion.ResumeLayout(true);
            }
        }
        /// <summary>
        /// A plain checkbox has no label and no width, so the row only places the checkbox.
        /// </summary>
        private static RenglonConfig Casilla(Control casilla) => new RenglonConfig(casilla, null, 0);
        private static RenglonConfig Campo(LabelControl etiqueta, Control editor, int ancho) => new RenglonConfig(editor, etiqueta, ancho);
    }
}

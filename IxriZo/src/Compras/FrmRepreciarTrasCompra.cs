/*
 * Shows, after a purchase has moved costs, an editable grid of the sale prices involved. Each grid
 * row is built from one RenglonRepreciar and points back to it through the Idx column.
 * OfrecerSiHayQue is the entry point. It checks configuration, then either only shows a notice or
 * asks RepreciarService.Planear for rows and opens the form modally. On Load the margin floor and
 * base are read once, then Cargar builds the table and columns. Edits to Propuesto or Utilidad are
 * validated by RevisarManual under the _sincronizando guard. Aplicar collects marked rows that
 * change, warns about low prices, checks permission and passes them to RepreciarService.Aplicar.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid;
using IxriZo.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Compras
{
    /// <summary>
    /// Cuadro editable de los precios que se mueven con una compra. El sistema muestra un precio
    /// SUGERIDO (conserva el margen que ya tiene, sobre el costo nuevo) pero el cajero teclea el
    /// que quiera —soberanía del usuario—; si el teclado va bajo costo o por debajo del piso, el
    /// propio cuadro lo avisa. Nada se aplica hasta que el
    /// cajero marca las filas y presiona «Aplicar».
    /// </summary>
    internal sealed class FrmRepreciarTrasCompra : XtraForm
    {
        /// <summary>
        /// Business rows behind the grid; every DataRow finds its row here by the index stored in
        /// Idx, so this list must keep its order and size while the form is open.
        /// </summary>
        private readonly List<RenglonRepreciar> _renglones;
        /// <summary>
        /// Backing table for the grid; its columns are added by name in Cargar, and the grid only
        /// shows the columns that Cargar creates.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        /// <summary>
        /// Minimum margin percent read once in Load and passed to every RevisarManual call
        /// (painting, editing and applying), so the three always judge against the same floor.
        /// </summary>
        private decimal _piso;
        /// <summary>Evita el bucle al recalcular una fila a causa de otra.</summary>
        private bool _sincronizando;
        // base en la que se muestran los márgenes y el sugerido.
        private IxriZo.Core.Compras.BaseMargen _base;
        // marca el arranque de la forma: sembrar la base no debe recalcular nada.
        private bool _cambiandoBase;

        private System.ComponentModel.IContainer? components = null;
        private GridControl _grid;
        private BandedGridView _view;
        private PanelControl pie;
        private SimpleButton btnTodos;
        private SimpleButton btnNinguno;
        private SimpleButton btnAplicar;
        private SimpleButton btnCerrar;
        private LabelControl lblAviso;
        private FlowLayoutPanel barraBase;
        private LabelControl lblBaseMargen;
        private RadioGroup rgBaseMargen;

        /// <summary>
        /// Receives the planned rows plus optional store and warehouse text; revisionCompleta only
        /// changes the title.
        /// </summary>
        public FrmRepreciarTrasCompra(List<RenglonRepreciar> renglones,
                                      string contexto = "", bool revisionCompleta = false)
        {
            InitializeComponent();
            // A null list becomes an empty one, so the loops in Cargar and AplicarSeleccion simply
            // see no rows.
            _renglones = renglones ?? new List<RenglonRepreciar>();
            // Replaces the title set in InitializeComponent; OfrecerSiHayQue passes its forzar
            // flag here.
            if (revisionCompleta)
                Text = "Precios de lo que acaba de comprar — ¿los cambiamos?";
            // The context text is inserted after the first sentence; ContextoTexto returns an
            // empty string when there is no store or warehouse.
            lblAviso.Text =
                "El precio SUGERIDO conserva el MISMO margen que ese precio ya tenía, ahora sobre el costo nuevo. "
                + contexto + Environment.NewLine +
                "Puede teclear el PRECIO nuevo o el MARGEN nuevo de cualquier renglón. "
                + "AZUL: el costo bajó; ÁMBAR: se vende a costo o por debajo." + Environment.NewLine +
                "Solo se aplica lo MARCADO y que cambie de precio. Nada se aplica hasta que presione Aplicar.";
            // Setting SelectedIndex raises SelectedIndexChanged; the flag makes the handler return
            // before it reaches the grid and the table, which have no columns yet. Load later
            // replaces this index with the configured base.
            _cambiandoBase = true;
            try { rgBaseMargen.SelectedIndex = 0; } finally { _cambiandoBase = false; }
            Load += FrmRepreciarTrasCompra_Load;
        }

        /// <summary>
        /// Toma la elección de base; recalcula todos los márgenes mostrados sin
        /// tocar el precio de ningún renglón, vayan o no marcados.
        /// </summary>
        private void RgBaseMargen_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_cambiandoBase)
                return;
            // Commits any cell still being typed, so a pending price is already in Propuesto
            // before Utilidad is recomputed from it.
            _view.CloseEditor();
            _view.UpdateCurrentRow();
            // Index 1 means on cost (markup) and any other index means on sale, matching the item
            // values 0 and 1 given to the radio group in InitializeComponent.
            _base = rgBaseMargen.SelectedIndex == 1
                ? IxriZo.Core.Compras.BaseMargen.SobreCosto
                : IxriZo.Core.Compras.BaseMargen.SobreVenta;
            // PintarMargenes writes Utilidad and other cells; the flag makes View_CellValueChanged
            // ignore those writes instead of treating them as typed prices.
            _sincronizando = true;
            try
            {
                foreach (DataRow row in _dt.Rows)
                    PintarMargenes(row, _renglones[Convert.ToInt32(row["Idx"])]);
            }
            finally { _sincronizando = false; }
        }

        /// <summary>
        /// Muestra los márgenes del renglón en la base elegida y su motivo. Si el renglón tiene
        /// un margen que el sistema no puede guardar, la columna «Motivo» lo avisa junto al
        /// motivo técnico.
        /// </summary>
        private void PintarMargenes(DataRow row, RenglonRepreciar r)
        {
            // MargenAlta is held as markup on the business row and converted to the chosen base
            // for display; a row that never had one stays blank.
            row["MargenAlta"] = r.MargenAlta.HasValue
                ? (object)MargenBase.DesdeMarkup(r.MargenAlta.Value, _base) : DBNull.Value;
            // Left blank when the previous cost is zero or below, so there is no "margin before"
            // for an item with no prior cost.
            row["UtilAntes"] = r.CostoAnterior > 0
                ? (object)MargenBase.De(r.PrecioVigente, r.CostoAnterior, _base) : DBNull.Value;
            row["UtilAhora"] = MargenBase.De(r.PrecioVigente, r.CostoNuevo, _base);
            // Depends on Sugerido already being filled, so Cargar must set Sugerido and Propuesto
            // before calling this method; rows without a suggestion show no real margin.
            row["MargenReal"] = row["Sugerido"] != DBNull.Value
                ? (object)MargenBase.DesdeMarkup(r.Propuesta.MargenPropuestoPct, _base) : DBNull.Value;
            // A blank Propuesto counts as a price of 0 when its margin is computed.
            decimal propuesto = row["Propuesto"] == DBNull.Value
                ? 0m : Convert.ToDecimal(row["Propuesto"]);
            row["Utilidad"] = MargenBase.De(propuesto, r.CostoNuevo, _base);
            // Once the cashier has typed a price, the motive is re-derived from that price with
            // the current floor and base; otherwise the planned proposal's motive is shown. Both
            // paths get the margin-overflow note.
            row["Motivo"] = ConAvisoMargen(r, r.PrecioManual.HasValue
                ? RepreciarPorCompra.RevisarManual(r.CostoNuevo, r.PrecioVigente, r.PrecioManual.Value, _piso)
                    .MotivoEn(_base)
                : r.Propuesta.MotivoEn(_base));
        }

        /// <summary>
        /// Agrega la explicación del aviso de margen a un motivo técnico cuando el precio sugerido
        /// o el manual requiere un margen más alto que el tope del campo, así el cajero entiende
        /// por qué el precio se guardó sin margen de alta.
        /// </summary>
        private static string ConAvisoMargen(RenglonRepreciar r, string motivo)
        {
            // Rows whose margin fits get the motive unchanged.
            if (!r.MargenNoCabe) return motivo;
            return motivo +
                   " Su margen pasa de lo que el sistema puede guardar (99,999.99 % sobre costo, 99.90 % " +
                   "sobre venta): el precio se guarda SIN margen de alta. Casi siempre es un costo mal " +
                   "capturado; revíselo.";
        }

        /// <summary>
        /// The order matters: _base must hold the configured value before Cargar, because
        /// PintarMargenes converts every margin with it.
        /// </summary>
        private void FrmRepreciarTrasCompra_Load(object? sender, EventArgs e)
        {
            // Se congela el piso una sola vez al abrir la forma, para que las utilidades
            // mostradas en el grid coincidan con la validación usada al aplicar.
            _piso = MargenMinimoConfig.MargenMinimoPct;
            // The configured base overrides the index 0 seeded in the constructor.
            _base = RepreciarConfig.BaseMargen;
            _cambiandoBase = true;
            try
            {
                // Seeded under the flag so the handler does not repaint a table that Cargar has
                // not filled yet.
                rgBaseMargen.SelectedIndex =
                    _base == IxriZo.Core.Compras.BaseMargen.SobreCosto ? 1 : 0;
            }
            finally { _cambiandoBase = false; }
            Cargar();
        }

        private void BtnTodos_Click(object? sender, EventArgs e)  => MarcarTodos(true);
        private void BtnNinguno_Click(object? sender, EventArgs e) => MarcarTodos(false);
        private void BtnCerrar_Click(object? sender, EventArgs e)
        {
            // No se aplica nada; la compra ya quedó guardada con sus costos.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void BtnAplicar_Click(object? sender, EventArgs e) => AplicarSeleccion();

        /// <summary>
        /// Must run only once, because it adds the columns by name and a second Add of the same
        /// name would throw.
        /// </summary>
        private void Cargar()
        {
            _dt.Columns.Add("Aplicar", typeof(bool));
            _dt.Columns.Add("Clave", typeof(string));
            _dt.Columns.Add("Articulo", typeof(string));
            _dt.Columns.Add("Lista", typeof(string));
            _dt.Columns.Add("Nivel", typeof(int));
            _dt.Columns.Add("Existencia", typeof(decimal));
            _dt.Columns.Add("CostoAnt", typeof(decimal));
            _dt.Columns.Add("CostoNue", typeof(decimal));
            // Margen de alta: el que el artículo declaró en su ficha, en Actualizar precios o en
            // una compra anterior; en blanco cuando nunca se capturó. Es la base para sugerir y se
            // muestra en la base de márgen vigente.
            _dt.Columns.Add("MargenAlta", typeof(decimal));
            _dt.Columns.Add("Precio", typeof(decimal));
            _dt.Columns.Add("PrecioNeto", typeof(decimal));
            // Las dos utilidades se calculan con la MISMA fórmula, en la base elegida.
            _dt.Columns.Add("UtilAntes", typeof(decimal));
            _dt.Columns.Add("UtilAhora", typeof(decimal));
            _dt.Columns.Add("Sugerido", typeof(decimal));
            _dt.Columns.Add("SugeridoNeto", typeof(decimal));
            _dt.Columns.Add("MargenReal", typeof(decimal));
            _dt.Columns.Add("Propuesto", typeof(decimal));
            _dt.Columns.Add("Utilidad", typeof(decimal));
            _dt.Columns.Add("PropuestoNeto", typeof(decimal));
            _dt.Columns.Add("Origen", typeof(string));
            _dt.Columns.Add("Motivo", typeof(string));
            // Posición del renglón de negocio en la lista recibida.
            _dt.Columns.Add("Idx", typeof(int));

            for (int i = 0; i < _renglones.Count; i++)
            {
                var r = _renglones[i];
                var row = _dt.NewRow();
                // The checkbox starts from the business row's own Aplicar value.
                row["Aplicar"] = r.Aplicar;
                row["Clave"] = r.Clave;
                row["Articulo"] = r.Descripcion;
                // La lista viaja junto a la clave y el nivel.
                row["Lista"] = r.Lista;
                row["Nivel"] = r.Nivel;
                // An unknown stock quantity is shown blank rather than 0.
                row["Existencia"] = r.Existencia.HasValue ? (object)r.Existencia.Value : DBNull.Value;
                row["CostoAnt"] = r.CostoAnterior;
                row["CostoNue"] = r.CostoNuevo;
                row["Precio"] = r.PrecioVigente;
                // Netos: base más impuesto, para que el número que el cajero ve y teclea coincida con lo que el cliente paga.
                row["PrecioNeto"] = r.Neto(r.PrecioVigente);
                // A suggestion is shown only when it is positive and the plan either proposes a
                // change or reports the floor. Example: a row with verdict PisoReportado and
                // HayQueProponer false still shows its Sugerido, but its Propuesto starts at the
                // current price.
                bool hay = r.Propuesta.PrecioPropuesto > 0m &&
                           (r.Propuesta.HayQueProponer || r.Propuesta.Veredicto == VeredictoRepreciar.PisoReportado);
                row["Sugerido"] = hay ? (object)r.Propuesta.PrecioPropuesto : DBNull.Value;
                row["SugeridoNeto"] = hay ? (object)r.Neto(r.Propuesta.PrecioPropuesto) : DBNull.Value;
                // The editable price starts at the suggestion only when the plan proposes one;
                // otherwise it starts at the current price.
                decimal sugOpropuesto = r.Propuesta.HayQueProponer ? r.Propuesta.PrecioPropuesto : r.PrecioVigente;
                row["Propuesto"] = sugOpropuesto;
                row["PropuestoNeto"] = r.Neto(sugOpropuesto);
                row["Origen"] = r.PorReceta ? "Por su receta" : "Comprado";
                row["Idx"] = i;
                // Called after Sugerido and Propuesto are set, because MargenReal and Utilidad are
                // computed from those two cells.
                PintarMargenes(row, r);
                _dt.Rows.Add(row);
            }

            // The table is bound before the columns are built; the view has AutoPopulateColumns
            // off, so only the columns created below appear.
            _grid.DataSource = _dt;
            // Bandas y columnas del grid; solo el precio nuevo y su margen se pueden editar.
            _view.Bands.Clear();
            _view.Columns.Clear();
            var articulo = IGBanda("Artículo");
            // The only editable cells are this checkbox, Propuesto and Utilidad;
            // View_CellValueChanged reacts only to the last two.
            IGColumna(articulo, "Aplicar", "Aplicar", 60, "", editable: true);
            IGColumna(articulo, "Clave", "Clave", 90);
            IGColumna(articulo, "Articulo", "Artículo", 240);
            IGColumna(articulo, "Lista", "Lista", 120);
            IGColumna(articulo, "Nivel", "Nivel", 50, "n0");
            IGColumna(articulo, "Existencia", "Existencia", 80, "n2");
            var costo = IGBanda("Costo");
            IGColumna(costo, "CostoAnt", "Antes", 90, "n4");
            IGColumna(costo, "CostoNue", "Ahora", 90, "n4");
            var actual = IGBanda("Precio actual");
            IGColumna(actual, "Precio", "Sin imp.", 90, "n2");
            IGColumna(actual, "PrecioNeto", "Con imp.", 90, "n2");
            IGColumna(actual, "UtilAntes", "Margen antes %", 95, "n2",
                ayuda: "Margen que el precio ACTUAL tenía con el costo de antes.");
            IGColumna(actual, "UtilAhora", "Margen ahora %", 95, "n2",
                ayuda: "Margen REAL del precio ACTUAL con el costo de ESTA compra.");
            IGColumna(actual, "MargenAlta", "Margen de alta %", 105, "n2",
                ayuda: "Margen dado de alta en este precio del artículo (ficha del artículo, Actualizar precios o una compra anterior). Vacío: nunca se capturó.");
            var sugerido = IGBanda("Precio sugerido");
            IGColumna(sugerido, "Sugerido", "Sin imp.", 90, "n2",
                ayuda: "Precio BASE (sin impuestos) que conserva el margen que tenía, con el costo nuevo. No cambia al teclear.");
            IGColumna(sugerido, "SugeridoNeto", "Con imp.", 90, "n2");
            IGColumna(sugerido, "MargenReal", "Margen real %", 95, "n2",
                ayuda: "Margen REAL del precio sugerido, ya redondeado, con el costo nuevo.");
            var nuevo = IGBanda("Precio nuevo — se puede teclear", resaltada: true);
            IGColumna(nuevo, "Propuesto", "Sin imp.", 90, "n2", editable: true,
                ayuda: "Precio BASE (sin impuestos) que se aplicará. Arranca en el sugerido y se puede teclear.");
            IGColumna(nuevo, "Utilidad", "Margen %", 85, "n2", editable: true,
                ayuda: "Margen del precio nuevo con el costo nuevo, en la base elegida arriba. Si lo teclea, el precio se calcula con el redondeo configurado.");
            IGColumna(nuevo, "PropuestoNeto", "Con imp.", 90, "n2");
            var por = IGBanda("Por qué");
            IGColumna(por, "Origen", "Origen", 100);
            IGColumna(por, "Motivo", "Motivo", 320);

            // Kept only for typed price and margin edits; checkbox changes are read later by
            // AplicarSeleccion.
            _view.CellValueChanged += View_CellValueChanged;
            // Colorea la fila: ÁMBAR = se vende a COSTO o por debajo; AZUL = el costo bajó;
            // tono suave = el precio se subió al piso.
            _view.RowStyle += (_, e) =>
            {
                // Negative handles are not data rows and have no DataRow to map.
                if (e.RowHandle < 0) return;
                var row = _view.GetDataRow(e.RowHandle);
                if (row == null || row["Idx"] == DBNull.Value) return;
                var r = _renglones[Convert.ToInt32(row["Idx"])];
                // The colour comes from the planned proposal, not from a typed price, so typing
                // does not recolour a row. The checks run in priority order: a non-positive margin
                // shows amber even when the cost also went down.
                if (r.Propuesta.Veredicto == VeredictoRepreciar.MargenNoPositivo)
                {
                    (Color fondo, Color texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
                    e.Appearance.BackColor = fondo;
                    e.Appearance.ForeColor = texto;
                }
                else if (r.Propuesta.EsBaja)
                {
                    (Color fondo, Color texto) = ColorSemantico.Suave(ColorSemantico.Neutro);
                    e.Appearance.BackColor = fondo;
                    e.Appearance.ForeColor = texto;
                }
                else if (r.Propuesta.SubidoAlPiso)
                    e.Appearance.BackColor = ColorSemantico.NeutroSuave;
            };
            // Todas las mejoras a la vez (regla de GridViewHelper). Después se quitan los
            // resúmenes que no sean de conteo: los precios no se pueden sumar.
            GridViewHelper.AplicarTodasMejoras(_view);
            // Set after the helper call, so this value is the one that stands.
            _view.OptionsView.ShowGroupPanel = false;
            // Summaries are walked backwards so RemoveAt does not shift the next item out of the
            // loop; only count summaries survive.
            foreach (DevExpress.XtraGrid.Columns.GridColumn c in _view.Columns)
                for (int s = c.Summary.Count - 1; s >= 0; s--)
                {
                    if (c.Summary[s].SummaryType != DevExpress.Data.SummaryItemType.Count)
                        c.Summary.RemoveAt(s);
                }
        }

        private void MarcarTodos(bool valor)
        {
            // Commits a pending cell first so the bulk change does not clash with an open editor.
            _view.CloseEditor();
            foreach (DataRow row in _dt.Rows)
            {
                var r = _renglones[Convert.ToInt32(row["Idx"])];
                // "Mark all" marks only rows whose price would change, and "unmark all" clears
                // every row. The business rows' Aplicar is not touched here; AplicarSeleccion
                // copies it from the grid.
                row["Aplicar"] = valor && r.HayCambio;
            }
        }

        private void AplicarSeleccion()
        {
            // Commits the cell being edited so a price typed just before clicking Aplicar is
            // included.
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            var seleccionados = new List<RenglonRepreciar>();
            foreach (DataRow row in _dt.Rows)
            {
                var r = _renglones[Convert.ToInt32(row["Idx"])];
                // Copies the checkbox back to the business row; a blank cell counts as unmarked.
                r.Aplicar = row["Aplicar"] != DBNull.Value && Convert.ToBoolean(row["Aplicar"]);
                // A marked row whose price would not change is never sent.
                if (r.Aplicar && r.HayCambio) seleccionados.Add(r);
            }

            // With nothing to apply the form stays open so the cashier can mark rows.
            if (seleccionados.Count == 0)
            {
                XtraMessageBox.Show("No hay ningún precio marcado que cambie.", "Actualizar precios",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Precio base que quedaría por debajo del costo NUEVO, o del margen mínimo, al
            // que el cajero escribió a mano. Se avisa y se deja elegir.
            var bajos = new List<string>();
            foreach (var r in seleccionados)
            {
                // Only typed prices are checked again here; rows that keep the suggested or
                // current price skip this check.
                if (r.PrecioManual is not decimal manual) continue;
                var rev = RepreciarPorCompra.RevisarManual(r.CostoNuevo, r.PrecioVigente, manual, _piso);
                if (rev.BajoCosto || rev.BajoPiso)
                    bajos.Add($"• {r.Clave} {r.Descripcion} (nivel {r.Nivel}): {rev.MotivoEn(_base)}");
            }

            if (bajos.Count > 0)
            {
                // At most 12 rows are listed. Example: 15 low prices list the first 12 and add "…
                // y 3 más."
                string lista = string.Join(Environment.NewLine, bajos.Count > 12 ? bajos.GetRange(0, 12) : bajos)
                             + (bajos.Count > 12 ? Environment.NewLine + "… y " + (bajos.Count - 12) + " más." : string.Empty);
                var resp = XtraMessageBox.Show(
                    "Estos precios quedan por debajo del costo o de la utilidad mínima:" + Environment.NewLine + Environment.NewLine +
                    lista + Environment.NewLine + Environment.NewLine + "¿Aplicarlos de todas formas?",
                    "Precios bajo costo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Any answer other than Yes leaves the form open with nothing written.
                if (resp != DialogResult.Yes) return;
            }

            // El mismo permiso que valida el servicio, para dar el aviso antes de intentarlo.
            if (!RoleGuard.RequirePermission(this, "FUNC_ART_EDITAR_PRECIO", $"Actualizar {seleccionados.Count} precio(s) tras la compra"))
                return;

            try
            {
                // Returns the number of prices updated, which the optional summary shows.
                int n = RepreciarService.Aplicar(seleccionados);
                if (RepreciarConfig.MostrarResumen)
                    XtraMessageBox.Show($"Se actualizaron {n} precio(s).", "Actualizar precios",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes with OK only after the service call returns normally.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // El servicio dejó todo como estaba. La compra ya se había guardado: no se revierte.
                ErroresUi.Registrar("FrmRepreciarTrasCompra.Aplicar", ex);
                // On failure the form stays open, so the cashier can retry or close it with Ahora
                // no.
                XtraMessageBox.Show("No se pudieron actualizar los precios: " + ex.Message + Environment.NewLine + Environment.NewLine +
                    "La compra SÍ quedó registrada. Los precios se quedaron como estaban.",
                    "Actualizar precios", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void View_CellValueChanged(object? sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            // Skips writes made by this form under the guard and events from non-data rows.
            if (_sincronizando || e.RowHandle < 0) return;
            string col = e.Column?.FieldName ?? string.Empty;
            if (col != "Propuesto" && col != "Utilidad") return;

            var row = _view.GetDataRow(e.RowHandle);
            if (row == null) return;
            var r = _renglones[Convert.ToInt32(row["Idx"])];
            // A blank or cleared cell is treated as 0 and left to RevisarManual to judge.
            decimal capturado = e.Value == null || e.Value == DBNull.Value ? 0m : Convert.ToDecimal(e.Value);
            // El margen capturado viene en la base vigente; se guarda en markup para reusar
            // PrecioConMargen (único escritor de la fórmula) sin reescribirla por base.
            decimal? markupCapturado = col == "Utilidad"
                ? MargenBase.AMarkup(capturado, _base) : null;
            // A typed price is used as is. A typed margin is turned into markup, applied to the
            // new cost and rounded with the configured rounding. By the tooltip's formulas, 20 %
            // on sale equals 25 % markup. When no markup can be derived, the price becomes 0 so
            // the check below rejects it.
            decimal precio = col == "Propuesto"
                ? capturado
                : (markupCapturado is decimal markup
                    ? PreciosRepo.RedondearSegunConfig(RepreciarPorCompra.PrecioConMargen(r.CostoNuevo, markup))
                    : 0m);
            // The verdict decides validity and the final price, and gives the motive in the
            // current base.
            var rev = RepreciarPorCompra.RevisarManual(r.CostoNuevo, r.PrecioVigente, precio, _piso);

            _sincronizando = true;
            try
            {
                // On an invalid entry the row returns to the price already chosen (PrecioAAplicar
                // if positive, else the current price), PrecioManual is left as it was, and the
                // margin is repainted from that price.
                if (!rev.Valido)
                {
                    decimal previo = r.PrecioAAplicar > 0 ? r.PrecioAAplicar : r.PrecioVigente;
                    row["Propuesto"] = previo;
                    row["Utilidad"] = MargenBase.De(previo, r.CostoNuevo, _base);
                    // A margin column entry that gave no markup gets its own explanation; every
                    // other rejection shows RevisarManual's motive.
                    XtraMessageBox.Show(col == "Utilidad" && markupCapturado is null
                        ? "Sobre el precio de venta, un margen de 100 % o más no tiene precio que lo dé: el costo tendría que ser cero."
                        : rev.MotivoEn(_base), "Precio nuevo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The business row and the grid keep rev.Precio, the price the check returned, and
                // the margin and net cells are rebuilt from it.
                r.PrecioManual = rev.Precio;
                row["Propuesto"] = rev.Precio;
                row["Utilidad"] = MargenBase.De(rev.Precio, r.CostoNuevo, _base);
                row["PropuestoNeto"] = r.Neto(rev.Precio);
                row["Motivo"] = ConAvisoMargen(r, rev.MotivoEn(_base));
                // Al teclear un precio el precio ya no es el del artículo: se cree que el cajero quiere aplicarlo.
                row["Aplicar"] = r.HayCambio;
            }
            finally { _sincronizando = false; }
        }

        /// <summary>
        /// Ofrece revisar el precio de lo recién comprado, si la política del usuario lo pide y hay
        /// algo vigente que cambió. No se marca ningún artículo y no se toca un precio sin un «Aplicar» explícito.
        /// </summary>
        public static void OfrecerSiHayQue(System.Windows.Forms.Form owner,
                                           IEnumerable<(int IdArticulo, decimal CostoAntes, decimal CostoNuevo)> movidos,
                                           int? idTienda = null, int? idAlmacen = null,
                                           System.Collections.Generic.ISet<int>? porReceta = null)
        {
            // Any exception here is only logged as a warning, so the purchase that called this
            // method carries on.
            try
            {
                // When the setting is off, nothing is shown.
                if (!RepreciarConfig.Ofrecer) return;

                // In this mode no rows are planned and no form opens; at most one informational
                // message is shown.
                if (RepreciarConfig.LoDecideLaCentral)
                {
                    // FUENTE DE LOS PRECIOS: el sistema central. Esta caja NO calcula, NO sugiere y
                    // NO aplica precios de venta ni impuestos. Solo avisa de un cambio de costo
                    // significativo para que el cajero lo comente con quien administra los precios.
                    bool huboCambio = RepreciarConfig.Siempre;
                    // With Siempre set, the notice always shows. Otherwise one item whose cost
                    // moved by at least 0.005 is enough. Example: 10.000 to 10.004 does not count;
                    // 10.000 to 10.005 does.
                    foreach (var m in movidos)
                    {
                        if (Math.Abs(m.CostoNuevo - m.CostoAntes) >= 0.005m)
                        {
                            huboCambio = true;
                            break;
                        }
                    }
                    if (huboCambio)
                        XtraMessageBox.Show(owner,
                            "El precio y los impuestos los administra la oficina central. La compra quedó registrada con su costo; el precio de venta y los impuestos del artículo se cambian en la oficina y llegan a esta caja con la siguiente sincronización.",
                            "Precios de venta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool forzar = RepreciarConfig.Siempre;

                // Planear reports failure through fallo rather than by throwing, and the caller
                // gets a warning instead of the form.
                var renglones = RepreciarService.Planear(movidos, out bool fallo,
                                                         forzar, idTienda, idAlmacen, porReceta);
                if (fallo)
                {
                    // No se pudieron revisar los precios: la compra YA se registró y no se toca nada.
                    XtraMessageBox.Show(
                        "La compra quedó guardada, pero no se pudieron revisar los precios de venta." + Environment.NewLine +
                        "Nada se cambió. Revise los precios desde Artículos → Actualizar precios.",
                        "No se pudieron revisar los precios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // An empty plan means no form is opened.
                if (renglones.Count == 0) return;

                // The form is disposed when the method ends; its dialog result is not used here.
                using var frm = new FrmRepreciarTrasCompra(
                    renglones, ContextoTexto(idTienda, idAlmacen), revisionCompleta: forzar);
                frm.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmRepreciarTrasCompra] " + ex.Message);
            }
        }

        private static string ContextoTexto(int? idTienda, int? idAlmacen)
        {
            // Example: store 3 and warehouse 0 give "(tienda <name>)"; null or non-positive ids
            // are left out.
            var partes = new List<string>();
            if (idTienda is > 0) partes.Add("tienda " + Nombre("Tiendas", "IdTienda", "Nombre", idTienda.Value));
            if (idAlmacen is > 0) partes.Add("almacén " + Nombre("Almacenes", "IdAlmacen", "Nombre", idAlmacen.Value));
            return partes.Count > 0 ? "(" + string.Join(", ", partes) + ")" : string.Empty;
        }

        /// <summary>
        /// Looks up one display name by id on a fresh connection and returns the id as text when
        /// the name is empty, no row is found, or any error occurs.
        /// </summary>
        private static string Nombre(string tabla, string colId, string colNombre, int id)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"SELECT TOP 1 ISNULL([{colNombre}],'') FROM dbo.[{tabla}] WHERE [{colId}] = @id", cn);
                cmd.Parameters.AddWithValue("@id", id);
                // A missing row gives null from ExecuteScalar, which becomes an empty string and
                // then falls back to the id.
                string nombre = (cmd.ExecuteScalar() ?? string.Empty).ToString() ?? string.Empty;
                return nombre.Length > 0 ? nombre : id.ToString();
            }
            catch { return id.ToString(); }
        }

        // ============================================================ Diseñador

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container only when it was created.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the notice and the base bar dock at the top, the button panel at the
        /// bottom, and the grid fills the rest. The radio items have values 0 and 1, matching the
        /// index mapping in Load and RgBaseMargen_SelectedIndexChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.BandedGrid.BandedGridView();
            this.pie = new DevExpress.XtraEditors.PanelControl();
            this.btnTodos = new DevExpress.XtraEditors.SimpleButton();
            this.btnNinguno = new DevExpress.XtraEditors.SimpleButton();
            this.btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.lblAviso = new DevExpress.XtraEditors.LabelControl();
            this.barraBase = new System.Windows.Forms.FlowLayoutPanel();
            this.lblBaseMargen = new DevExpress.XtraEditors.LabelControl();
            this.rgBaseMargen = new DevExpress.XtraEditors.RadioGroup();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pie)).BeginInit();
            this.pie.SuspendLayout();
            this.barraBase.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.rgBaseMargen.Properties)).BeginInit();
            this.SuspendLayout();

            // 
            // _grid
            // 
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 94);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(1000, 380);
            this._grid.TabIndex = 0;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._view});
            // 
            // _view
            // 
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.AutoPopulateColumns = false;
            this._view.OptionsBehavior.Editable = true;
            this._view.OptionsView.ColumnAutoWidth = false;
            this._view.OptionsView.ShowGroupPanel = false;
            // 
            // pie
            // 
            this.pie.Controls.Add(this.btnTodos);
            this.pie.Controls.Add(this.btnNinguno);
            this.pie.Controls.Add(this.btnAplicar);
            this.pie.Controls.Add(this.btnCerrar);
            this.pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pie.Location = new System.Drawing.Point(0, 474);
            this.pie.Name = "pie";
            this.pie.Size = new System.Drawing.Size(1000, 46);
            this.pie.TabIndex = 1;
            // 
            // btnTodos
            // 
            this.btnTodos.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnTodos.Location = new System.Drawing.Point(10, 8);
            this.btnTodos.Name = "btnTodos";
            this.btnTodos.Size = new System.Drawing.Size(120, 30);
            this.btnTodos.TabIndex = 0;
            this.btnTodos.Text = "Marcar todos";
            this.btnTodos.Click += new System.EventHandler(this.BtnTodos_Click);
            // 
            // btnNinguno
            // 
            this.btnNinguno.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnNinguno.Location = new System.Drawing.Point(136, 8);
            this.btnNinguno.Name = "btnNinguno";
            this.btnNinguno.Size = new System.Drawing.Size(130, 30);
            this.btnNinguno.TabIndex = 1;
            this.btnNinguno.Text = "Desmarcar todos";
            this.btnNinguno.Click += new System.EventHandler(this.BtnNinguno_Click);
            // 
            // btnAplicar
            // 
            this.btnAplicar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnAplicar.Location = new System.Drawing.Point(760, 8);
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(110, 30);
            this.btnAplicar.TabIndex = 2;
            this.btnAplicar.Text = "Aplicar";
            this.btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCerrar.Location = new System.Drawing.Point(876, 8);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 30);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Ahora no";
            this.btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);
            // 
            // lblAviso
            // 
            this.lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAviso.Location = new System.Drawing.Point(0, 0);
            this.lblAviso.Name = "lblAviso";
            this.lblAviso.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
            this.lblAviso.Size = new System.Drawing.Size(1000, 60);
            this.lblAviso.TabIndex = 2;
            // 
            // barraBase
            // 
            this.barraBase.AutoSize = true;
            this.barraBase.Controls.Add(this.lblBaseMargen);
            this.barraBase.Controls.Add(this.rgBaseMargen);
            this.barraBase.Dock = System.Windows.Forms.DockStyle.Top;
            this.barraBase.Location = new System.Drawing.Point(0, 60);
            this.barraBase.Name = "barraBase";
            this.barraBase.Padding = new System.Windows.Forms.Padding(6, 0, 6, 2);
            this.barraBase.Size = new System.Drawing.Size(1000, 34);
            this.barraBase.TabIndex = 3;
            this.barraBase.WrapContents = false;
            // 
            // lblBaseMargen
            // 
            this.lblBaseMargen.Margin = new System.Windows.Forms.Padding(4, 9, 6, 3);
            this.lblBaseMargen.Name = "lblBaseMargen";
            this.lblBaseMargen.TabIndex = 0;
            this.lblBaseMargen.Text = "Márgenes sobre:";
            // 
            // rgBaseMargen
            // 
            this.rgBaseMargen.Name = "rgBaseMargen";
            this.rgBaseMargen.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.rgBaseMargen.Properties.Appearance.Options.UseBackColor = true;
            this.rgBaseMargen.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.rgBaseMargen.Properties.Columns = 2;
            this.rgBaseMargen.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Precio de venta"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Costo (markup)")});
            this.rgBaseMargen.Size = new System.Drawing.Size(280, 28);
            this.rgBaseMargen.TabIndex = 1;
            this.rgBaseMargen.ToolTip = "Sobre venta: (precio − costo) ÷ precio, nunca pasa de 100 %. Sobre costo (markup): (precio − costo) ÷ costo, sin techo. Solo cambia cómo se ven y se teclean los márgenes.";
            this.rgBaseMargen.SelectedIndexChanged += new System.EventHandler(this.RgBaseMargen_SelectedIndexChanged);
            // 
            // FrmRepreciarTrasCompra
            // 
            this.ClientSize = new System.Drawing.Size(1000, 520);
            this.Controls.Add(this._grid);
            this.Controls.Add(this.barraBase);
            this.Controls.Add(this.pie);
            this.Controls.Add(this.lblAviso);
            this.MinimumSize = new System.Drawing.Size(760, 380);
            this.Name = "FrmRepreciarTrasCompra";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Esta compra movió el costo — ¿actualizamos los precios?";
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pie)).EndInit();
            this.pie.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.rgBaseMargen.Properties)).EndInit();
            this.barraBase.ResumeLayout(false);
            this.barraBase.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>Banda del grid con el encabezado centrado y, si se pide, en negritas.</summary>
        private GridBand IGBanda(string titulo, bool resaltada = false)
        {
            var b = new GridBand { Caption = titulo };
            b.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            b.AppearanceHeader.Options.UseTextOptions = true;
            if (resaltada)
            {
                b.AppearanceHeader.FontStyleDelta = System.Drawing.FontStyle.Bold;
                b.AppearanceHeader.Options.UseFont = true;
            }
            // Bands are added in call order, so the order of calls in Cargar is the order of bands
            // on screen.
            _view.Bands.Add(b);
            return b;
        }

        /// <summary>Columna de la banda; con formato, numérica y alineada a la derecha.</summary>
        internal static void IGColumna(GridBand banda, string campo, string titulo, int ancho,
                                       string formato = "", bool editable = false, string ayuda = "")
        {
            // Visible is set because the view does not populate columns on its own.
            var col = new BandedGridColumn { FieldName = campo, Caption = titulo, Width = ancho, Visible = true };
            col.OptionsColumn.AllowEdit = editable;
            // A format string makes the column numeric and right-aligned; "n4" on the costs shows
            // four decimals and "n2" shows two. An empty format leaves a text column as it is.
            if (formato.Length > 0)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                col.AppearanceCell.Options.UseTextOptions = true;
            }
            if (ayuda.Length > 0) col.ToolTip = ayuda;
            banda.Columns.Add(col);
        }
    }
}

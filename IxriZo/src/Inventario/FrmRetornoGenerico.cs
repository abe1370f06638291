/*
 * Returns stock of a generic article from the warehouse holding it to a chosen bodega, split among
 * the real articles it was made from, using DevExpress editors and TraspasoGenericoService for
 * every query and posting. The same editors serve two modes. In a manual return, Recalcular asks
 * PlanearRetorno for a plan built from the generic, the source warehouse and the quantity. In a
 * reversal, BuscarTraspaso loads a plan by folio into _reversa, fills the editors from it and
 * locks them. _reversa is the shared switch: while it is set, Recalcular and quantity changes do
 * nothing and Aplicar posts AsentarReversa, and changing the generic or the source calls
 * SalirDeReversa to clear it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Regreso de mercancía genérica a la bodega.
    ///
    /// Sale del almacén que la recibió y vuelve a la bodega, repartida entre los
    /// artículos de los que salió.
    ///
    /// Quedan dos formas de capturarlo:
    ///   • regreso parcial: se captura cuánto regresa del genérico (uso normal); y
    ///   • deshacer un traspaso: se escribe su folio y se devuelve lo que quede de él.
    /// </summary>
    public sealed class FrmRetornoGenerico : XtraForm
    {
        // Cuando el formulario deshace un traspaso, aquí viaja lo de ese traspaso
        // (qué genérico, cuánto, qué se consumió desde entonces).
        private TraspasoGenericoService.PlanReversaTraspaso _reversa;

        /// <summary>
        /// Generics offered for return, filled by CargarGenericos; the rows of lueGenerico are
        /// built from this list.
        /// </summary>
        private List<TraspasoGenericoService.LigaGenerico> _ligas =
            new List<TraspasoGenericoService.LigaGenerico>();

        /// <summary>
        /// Set once in Load and read by PintarEntradas to decide whether the cost and amount
        /// columns exist.
        /// </summary>
        private bool _verCostos;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tablaEncabezado;
        private LabelControl lblGenerico;
        private LookUpEdit lueGenerico;
        private LabelControl lblDesde;
        private LookUpEdit lueDesde;
        private LabelControl lblCantidad;
        private SpinEdit spnCantidad;
        private LabelControl lblHacia;
        private LookUpEdit lueHacia;
        private LabelControl lblDisponible;
        private LabelControl lblFolio;
        private TextEdit txtFolio;
        private SimpleButton btnBuscar;
        private LabelControl lblNotaDeshacer;
        private GridControl gridEntradas;
        private GridView vistaEntradas;
        private TableLayoutPanel tablaPie;
        private LabelControl lblTotal;
        private MemoEdit memoAvisos;
        private FlowLayoutPanel flujoBotones;
        private SimpleButton btnCerrar;
        private SimpleButton btnAplicar;

        public FrmRetornoGenerico()
        {
            InitializeComponent();
            // Must run after InitializeComponent because it reads the font of lblTotal, which
            // exists only once the designer code has created it.
            ConfigurarUi();
        }

        // ===== Diseño adaptable =====

        private void ConfigurarUi()
        {
            // Keeps the label's current font family and changes only the size (13) and weight
            // (bold).
            lblTotal.Font = new System.Drawing.Font(lblTotal.Font.FontFamily, 13F, System.Drawing.FontStyle.Bold);
        }

        private void FrmRetornoGenerico_Load(object sender, EventArgs e)
        {
            // The schema is probed before any catalog or plan query, since all of them read the
            // generic-transfer tables.
            var esquema = TraspasoGenericoService.SondearEsquema();
            if (!esquema.Disponible)
            {
                SondaEsquema.Avisar(
                    this, esquema,
                    "FrmRetornoGenerico.Esquema",
                    "Esta base de datos todavía no tiene las tablas del traspaso por artículo genérico.\n\n" +
                    "Vaya a Administración → Verificar / Reparar tablas y vuelva a intentarlo.",
                    "Regresar a bodega");
                // Se cierra con BeginInvoke, no con Close directo: el Load todavía está corriendo.
                BeginInvoke(new Action(Close));
                return;
            }

            // Must be set before Recalcular, because PintarEntradas builds its columns from it.
            _verCostos = CostosVisibles.Permitido();
            // CargarGenericos can set lueGenerico.EditValue, which fires its handler before the
            // warehouses are loaded; IdDe(lueDesde) is then 0, so ActualizarDisponible and
            // Recalcular return early, and the Recalcular below paints the real initial state.
            CargarGenericos();
            CargarAlmacenes();
            Recalcular();
        }

        // ===== Eventos =====

        private void LueGenerico_EditValueChanged(object sender, EventArgs e)
        {
            // Any change to the generic leaves reversal mode, because the loaded plan belongs to
            // one specific transfer.
            SalirDeReversa();
            ActualizarDisponible();
            Recalcular();
        }

        private void LueDesde_EditValueChanged(object sender, EventArgs e)
        {
            SalirDeReversa();
            ActualizarDisponible();
            Recalcular();
        }

        private void LueHacia_EditValueChanged(object sender, EventArgs e)
        {
            // In reversal mode only the destination is open, so just enable Aplicar once one is
            // chosen; otherwise Recalcular reruns because its warnings and enablement depend on
            // the destination.
            if (_reversa != null)
                btnAplicar.Enabled = IdDe(lueHacia) > 0;
            else
                Recalcular();
        }

        private void SpnCantidad_EditValueChanged(object sender, EventArgs e)
        {
            // In reversal mode the quantity is written from the plan in BuscarTraspaso, which also
            // fires this handler, so no manual plan is computed.
            if (_reversa == null)
                Recalcular();
        }

        private void TxtFolio_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // SuppressKeyPress keeps Enter from being passed on as a KeyPress to the editor; the
            // search runs instead.
            e.Handled = e.SuppressKeyPress = true;
            BuscarTraspaso();
        }

        private void BtnBuscar_Click(object sender, EventArgs e) => BuscarTraspaso();

        private void BtnAplicar_Click(object sender, EventArgs e) => Aplicar();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        // ===== Catálogos =====

        private void CargarGenericos()
        {
            _ligas = TraspasoGenericoService.ObtenerGenericosParaRegreso();

            DataTable dt = new DataTable();
            // The lookup needs a bindable source, so the list is copied into an Id/Texto table.
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Texto", typeof(string));
            foreach (var l in _ligas)
                dt.Rows.Add(l.IdArticuloGenerico, l.Descripcion);

            lueGenerico.Properties.DataSource = dt;
            lueGenerico.Properties.DisplayMember = "Texto";
            lueGenerico.Properties.ValueMember = "Id";
            // PopulateColumns creates one column per table column; the Id column is then hidden so
            // only the description shows.
            lueGenerico.Properties.PopulateColumns();
            if (lueGenerico.Properties.Columns["Id"] != null)
                lueGenerico.Properties.Columns["Id"].Visible = false;
            lueGenerico.Properties.ShowHeader = false;

            // With exactly one generic it is preselected, which fires
            // LueGenerico_EditValueChanged.
            if (_ligas.Count == 1)
                lueGenerico.EditValue = _ligas[0].IdArticuloGenerico;
        }

        private void CargarAlmacenes()
        {
            DataTable dt;
            try
            {
                // On failure the error is logged and an empty table is used, so the form still
                // opens with empty warehouse lookups.
                dt = FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmRetornoGenerico] CargarAlmacenes: " + ex.Message, ex);
                dt = new DataTable();
            }

            // The franchise guard receives the table and its "id" column before binding; lueHacia
            // then gets a copy, so the two lookups do not share one DataTable.
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "id");
            ConfigurarLue(lueDesde, dt);
            ConfigurarLue(lueHacia, dt.Copy());
        }

        private static void ConfigurarLue(LookUpEdit lue, DataTable dt)
        {
            // Display column: DESCRIPCION if present, else Nombre, else the second column, else
            // id; for columns (id, Clave) it picks "Clave". The value member is always "id".
            string display = dt.Columns.Contains("DESCRIPCION") ? "DESCRIPCION"
                            : dt.Columns.Contains("Nombre") ? "Nombre"
                            : dt.Columns.Count > 1 ? dt.Columns[1].ColumnName : "id";

            lue.Properties.DataSource = dt;
            lue.Properties.DisplayMember = display;
            lue.Properties.ValueMember = "id";
            lue.Properties.PopulateColumns();
            if (lue.Properties.Columns["id"] != null)
                lue.Properties.Columns["id"].Visible = false;
        }

        /// <summary>
        /// Null or DBNull gives 0, so 0 means "nothing chosen" throughout and callers test for &gt;
        /// 0.
        /// </summary>
        private static int IdDe(LookUpEdit lue)
            => lue.EditValue != null && lue.EditValue != DBNull.Value ? Convert.ToInt32(lue.EditValue) : 0;

        // ===== Deshacer un traspaso =====

        private void BuscarTraspaso()
        {
            string folio = (txtFolio.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folio))
            {
                memoAvisos.Text = "Escriba el folio del traspaso (serie TG, por ejemplo TG0100000123).";
                return;
            }

            // HayQueAsentar false means the transfer has nothing left to post; the grid is
            // emptied, the plan's warnings are shown and Aplicar is disabled.
            var plan = TraspasoGenericoService.PlanearReversa(folio);

            if (!plan.HayQueAsentar)
            {
                _reversa = null;
                PintarEntradas(new List<ConsumoGenerico>());
                lblTotal.Text = "Nada que deshacer";
                memoAvisos.Text = plan.Avisos.Count > 0
                    ? string.Join(Environment.NewLine, plan.Avisos)
                    : "De ese traspaso ya no queda nada.";
                btnAplicar.Enabled = false;
                return;
            }

            // El genérico, el almacén y el destino los pone el traspaso, no quien busca.
            lueGenerico.EditValue = plan.IdArticuloGenerico;
            lueDesde.EditValue = plan.IdAlmacenDestino;
            // The destination is filled in only when the plan knows the origin warehouse;
            // otherwise the user must choose it.
            if (plan.IdAlmacenOrigen > 0)
                lueHacia.EditValue = plan.IdAlmacenOrigen;

            // Assigned only after the editors are set: their change handlers call SalirDeReversa,
            // which would otherwise clear this new plan.
            _reversa = plan;

            // Los originales se bloquean: de aquí solo sale la lectura del traspaso.
            bool porRecibir = plan.IdAlmacenOrigen > 0;
            lueGenerico.Enabled = lueDesde.Enabled = spnCantidad.Enabled = false;
            // When the plan supplies the origin, the destination is locked too; without one it
            // stays editable so the user can choose it.
            lueHacia.Enabled = !porRecibir;

            // Setting the spin fires SpnCantidad_EditValueChanged, which skips recalculation
            // because _reversa is already set.
            spnCantidad.Value = plan.SaleDelGenerico;
            PintarEntradas(plan.Entradas);
            lblTotal.Text = $"Se deshacen {plan.SaleDelGenerico:N4} del traspaso {plan.Folio}";
            memoAvisos.Text = plan.Avisos.Count > 0
                ? string.Join(Environment.NewLine, plan.Avisos)
                : "Se devuelve completo: de este traspaso no se ha vendido nada.";
            btnAplicar.Enabled = IdDe(lueHacia) > 0;
        }

        private void SalirDeReversa()
        {
            // Returns at once outside reversal mode, so the change handlers can call it on every
            // edit.
            if (_reversa == null)
                return;

            _reversa = null;
            txtFolio.Text = string.Empty;
            // Re-enables the editors that BuscarTraspaso disabled, including lueHacia.
            lueGenerico.Enabled = lueDesde.Enabled = lueHacia.Enabled = spnCantidad.Enabled = true;
        }

        // ===== Consulta de existencia sobre el genérico elegido =====

        private void ActualizarDisponible()
        {
            int idLiga = IdDe(lueGenerico);
            int idAlmacen = IdDe(lueDesde);

            // Without both a generic and a source warehouse, the availability line is cleared and
            // no query runs.
            if (idLiga <= 0 || idAlmacen <= 0)
            {
                lblDisponible.Text = string.Empty;
                return;
            }

            var disp = TraspasoGenericoService.ObtenerComposicion(idLiga, idAlmacen, null);
            // Sums the quantities of the returned composition layers; for layers of 3.5 and 1.5
            // the label reads 5.0000 spread over 2 layers.
            decimal total = disp.Sum(c => c.Cantidad);

            lblDisponible.Text = total > 0
                ? $"Ahí hay {total:N4} con composición registrada, repartidos en {disp.Count} capa(s)."
                : "Ahí no hay composición registrada de ese genérico.";

            // Bodega sugerida: la que originó el genérico.
            // Se rellena SOLO si el usuario no ha escogido nada todavía.
            if (IdDe(lueHacia) == 0)
            {
                int sugerida = TraspasoGenericoService.OrigenSugerido(idLiga, idAlmacen);
                // Writing lueHacia fires LueHacia_EditValueChanged, which recalculates (or, in
                // reversal mode, only updates Aplicar).
                if (sugerida > 0)
                    lueHacia.EditValue = sugerida;
            }
        }

        // ===== Cálculo y grilla =====

        private void Recalcular()
        {
            if (_reversa != null)
                return; // en modo reversa manda el plan, no los editores

            int idLiga = IdDe(lueGenerico);
            int idDesde = IdDe(lueDesde);
            int idHacia = IdDe(lueHacia);
            decimal cantidad = spnCantidad.Value;

            // The destination is not required here: it only adds warnings and controls whether
            // Aplicar is enabled.
            if (idLiga <= 0 || idDesde <= 0 || cantidad <= 0)
            {
                PintarEntradas(new List<ConsumoGenerico>());
                lblTotal.Text = $"Regresa: 0.0000";
                memoAvisos.Text = "Elija el genérico, el almacén y cuánto regresa.";
                btnAplicar.Enabled = false;
                return;
            }

            var plan = TraspasoGenericoService.PlanearRetorno(idLiga, idDesde, cantidad);
            PintarEntradas(plan.Entradas);

            lblTotal.Text = $"Regresan {plan.SaleDelGenerico:N4} a la bodega";

            // Copied so the form's own warnings are added without altering plan.Avisos.
            var avisos = new List<string>(plan.Avisos);
            if (idHacia > 0 && idHacia == idDesde)
                avisos.Add("El almacén que la devuelve y la bodega a la que regresa son el mismo.");
            if (idHacia <= 0)
                avisos.Add("Falta elegir la bodega a la que regresa.");
            memoAvisos.Text = avisos.Count > 0
                ? string.Join(Environment.NewLine, avisos)
                : "Todo lo que se regresa tiene de qué artículo salió.";

            // Aplicar needs a plan with something to post and a destination that differs from the
            // source; with source 3 and destination 3 a warning appears and the button stays
            // disabled.
            btnAplicar.Enabled = plan.HayQueAsentar && idHacia > 0 && idHacia != idDesde;
        }

        /// <summary>
        /// The table is rebuilt on every call, and the cost columns exist only when _verCostos is
        /// true, so the grid's column set follows that flag.
        /// </summary>
        private void PintarEntradas(List<ConsumoGenerico> entradas)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            if (_verCostos)
            {
                dt.Columns.Add("CostoUnitario", typeof(decimal));
                dt.Columns.Add("Importe", typeof(decimal));
            }

            foreach (var e in entradas)
            {
                var row = dt.NewRow();
                row["IdArticulo"] = e.IdArticuloReal;
                row["Articulo"] = e.Descripcion;
                row["Cantidad"] = e.Cantidad;
                if (_verCostos)
                {
                    row["CostoUnitario"] = e.CostoUnitario;
                    row["Importe"] = e.Importe;
                }
                dt.Rows.Add(row);
            }

            gridEntradas.DataSource = dt;

            if (vistaEntradas.Columns["IdArticulo"] != null)
                vistaEntradas.Columns["IdArticulo"].Visible = false;
            if (vistaEntradas.Columns["Articulo"] != null)
                vistaEntradas.Columns["Articulo"].Caption = "Regresa a";

            // A failure in the grid helper is ignored so that BestFitColumns still runs.
            try { GridViewHelper.AplicarTodasMejoras(vistaEntradas); } catch { }
            vistaEntradas.BestFitColumns();
        }

        private void Aplicar()
        {
            // The permission check comes first; if it fails, nothing is posted and no state
            // changes.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Traspaso entre almacenes"))
                return;

            int idHacia = IdDe(lueHacia);
            if (idHacia <= 0)
            {
                XtraMessageBox.Show(this, "Elija la bodega a la que regresa la mercancía.", "Regresar a bodega",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueHacia.Focus();
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                btnAplicar.Enabled = false;

                string folio;
                string mensajeHecho;

                // _reversa decides which operation is posted.
                if (_reversa != null)
                {
                    // ===== Deshacer un traspaso =====

                    var conf = XtraMessageBox.Show(
                        $"¿Deshacer el traspaso {_reversa.Folio}?\n\n" +
                        $"Regresan {_reversa.SaleDelGenerico:N4} repartidos entre {_reversa.Entradas.Count} artículo(s), a las piezas de las que salieron." +
                        (_reversa.YaConsumido > 0 ? $"\n\n{_reversa.YaConsumido:N4} ya se vendieron y NO se pueden devolver." : ""),
                        "Deshacer traspaso", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    // No is the default button; any answer other than Yes returns, and the finally
                    // block still restores the cursor and Aplicar.
                    if (conf != DialogResult.Yes)
                        return;

                    // Posts the reversal for the loaded folio toward the chosen destination and
                    // returns the new folio.
                    folio = TraspasoGenericoService.AsentarReversa(_reversa.Folio, idHacia);
                    mensajeHecho = $"Traspaso {_reversa.Folio} deshecho.\n\nFolio de la reversa: {folio}";
                }
                else
                {
                    // ===== Un regreso manual =====

                    int idLiga = IdDe(lueGenerico);
                    int idDesde = IdDe(lueDesde);
                    decimal cantidad = spnCantidad.Value;

                    // The plan is recomputed from the current editor values at apply time, not
                    // taken from the grid.
                    var plan = TraspasoGenericoService.PlanearRetorno(idLiga, idDesde, cantidad);
                    if (!plan.HayQueAsentar)
                    {
                        XtraMessageBox.Show(this, "No hay nada que regresar: capture cuánto regresa del genérico.",
                            "Regresar a bodega", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        spnCantidad.Focus();
                        return;
                    }

                    // The confirmation lists each entry; when the plan is Incompleto it also shows
                    // the quantity with no backing composition.
                    var conf = XtraMessageBox.Show(
                        $"Van a REGRESAR a «{lueHacia.Text}»:\n" +
                        string.Join("\n", plan.Entradas.Select(e => $"   • {e.Descripcion}: {e.Cantidad:N4}")) +
                        $"\n\nY bajan {plan.SaleDelGenerico:N4} de «{lueGenerico.Text}» en {lueDesde.Text}." +
                        (plan.Incompleto ? $"\n\nATENCIÓN: {plan.SinRespaldo:N4} no tienen composición registrada y NO se regresan." : "") +
                        "\n\n¿Aplicar?",
                        "Confirmar regreso", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (conf != DialogResult.Yes)
                        return;

                    // The note stored with the movement is built from the display text of the
                    // source and destination lookups.
                    folio = TraspasoGenericoService.AsentarRetorno(
                        cantidad, idLiga, idDesde, idHacia,
                        "Regreso genérico " + lueDesde.Text + " → " + lueHacia.Text);
                    mensajeHecho = "Regreso aplicado.\n\nFolio: " + folio;
                }

                XtraMessageBox.Show(mensajeHecho, "Regresar a bodega",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Se limpia el formulario para un siguiente regreso.
                SalirDeReversa();
                spnCantidad.Value = 0;
                ActualizarDisponible();
                Recalcular();
            }
            catch (Exception ex)
            {
                // _reversa and the editors are left untouched, so the same operation can be
                // retried.
                ErroresUi.Mostrar(this, "FrmRetornoGenerico.Aplicar",
                    "No se pudo aplicar. No se movió nada del inventario ni de los lotes.",
                    ex);
            }
            finally
            {
                Cursor = Cursors.Default;
                // On success or in manual mode, _reversa is null and Recalcular sets the button
                // state; after a failed or cancelled reversal, Aplicar is re-enabled for another
                // try.
                if (_reversa == null)
                    Recalcular();
                else
                    btnAplicar.Enabled = true;
            }
        }

        // ===== Diseño =====

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 4-column, 5-row header docked at the top, the buttons and footer
        /// docked at the bottom, and the grid filling the rest. Docking runs from the last-added
        /// control backward, so the header and bottom panels are placed before the grid fills the
        /// remaining space. Every event handler, including Load, is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            tablaEncabezado = new TableLayoutPanel();
            lblGenerico = new LabelControl();
            lueGenerico = new LookUpEdit();
            lblDesde = new LabelControl();
            lueDesde = new LookUpEdit();
            lblCantidad = new LabelControl();
            spnCantidad = new SpinEdit();
            lblHacia = new LabelControl();
            lueHacia = new LookUpEdit();
            lblDisponible = new LabelControl();
            lblFolio = new LabelControl();
            txtFolio = new TextEdit();
            btnBuscar = new SimpleButton();
            lblNotaDeshacer = new LabelControl();
            gridEntradas = new GridControl();
            vistaEntradas = new GridView();
            tablaPie = new TableLayoutPanel();
            lblTotal = new LabelControl();
            memoAvisos = new MemoEdit();
            flujoBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnAplicar = new SimpleButton();
            tablaEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueGenerico.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueHacia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridEntradas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaEntradas).BeginInit();
            tablaPie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)memoAvisos.Properties).BeginInit();
            flujoBotones.SuspendLayout();
            SuspendLayout();
            //
            // tablaEncabezado
            //
            tablaEncabezado.ColumnCount = 4;
            tablaEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            tablaEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            tablaEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            tablaEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            tablaEncabezado.Controls.Add(lblGenerico, 0, 0);
            tablaEncabezado.Controls.Add(lueGenerico, 1, 0);
            tablaEncabezado.Controls.Add(lblDesde, 2, 0);
            tablaEncabezado.Controls.Add(lueDesde, 3, 0);
            tablaEncabezado.Controls.Add(lblCantidad, 0, 1);
            tablaEncabezado.Controls.Add(spnCantidad, 1, 1);
            tablaEncabezado.Controls.Add(lblHacia, 2, 1);
            tablaEncabezado.Controls.Add(lueHacia, 3, 1);
            tablaEncabezado.Controls.Add(lblDisponible, 0, 2);
            tablaEncabezado.Controls.Add(lblFolio, 0, 3);
            tablaEncabezado.Controls.Add(txtFolio, 1, 3);
            tablaEncabezado.Controls.Add(btnBuscar, 2, 3);
            tablaEncabezado.Controls.Add(lblNotaDeshacer, 0, 4);
            tablaEncabezado.Dock = DockStyle.Top;
            tablaEncabezado.Location = new Point(10, 10);
            tablaEncabezado.Name = "tablaEncabezado";
            tablaEncabezado.RowCount = 5;
            tablaEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tablaEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tablaEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            tablaEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tablaEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            tablaEncabezado.Size = new Size(960, 148);
            tablaEncabezado.TabIndex = 0;
            //
            // lblGenerico
            //
            lblGenerico.Anchor = AnchorStyles.Left;
            lblGenerico.Location = new Point(3, 9);
            lblGenerico.Name = "lblGenerico";
            lblGenerico.Size = new Size(46, 13);
            lblGenerico.TabIndex = 0;
            lblGenerico.Text = "Genérico:";
            //
            // lueGenerico
            //
            lueGenerico.Dock = DockStyle.Fill;
            lueGenerico.Location = new Point(99, 3);
            lueGenerico.Name = "lueGenerico";
            lueGenerico.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueGenerico.Properties.NullText = "[Artículo genérico que regresa]";
            lueGenerico.Size = new Size(417, 20);
            lueGenerico.TabIndex = 1;
            lueGenerico.EditValueChanged += LueGenerico_EditValueChanged;
            //
            // lblDesde
            //
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Location = new Point(522, 9);
            lblDesde.Name = "lblDesde";
            lblDesde.Size = new Size(41, 13);
            lblDesde.TabIndex = 2;
            lblDesde.Text = "Sale de:";
            //
            // lueDesde
            //
            lueDesde.Dock = DockStyle.Fill;
            lueDesde.Location = new Point(606, 3);
            lueDesde.Name = "lueDesde";
            lueDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueDesde.Properties.NullText = "[Almacén que la devuelve]";
            lueDesde.Size = new Size(351, 20);
            lueDesde.TabIndex = 3;
            lueDesde.EditValueChanged += LueDesde_EditValueChanged;
            //
            // lblCantidad
            //
            lblCantidad.Anchor = AnchorStyles.Left;
            lblCantidad.Location = new Point(3, 41);
            lblCantidad.Name = "lblCantidad";
            lblCantidad.Size = new Size(47, 13);
            lblCantidad.TabIndex = 4;
            lblCantidad.Text = "Cantidad:";
            //
            // spnCantidad
            //
            spnCantidad.Anchor = AnchorStyles.Left;
            spnCantidad.EditValue = 0m;
            spnCantidad.Location = new Point(99, 38);
            spnCantidad.Name = "spnCantidad";
            spnCantidad.Properties.IsFloatValue = true;
            spnCantidad.Properties.Mask.EditMask = "n4";
            spnCantidad.Properties.Mask.UseMaskAsDisplayFormat = true;
            spnCantidad.Properties.MaxValue = 9999999m;
            spnCantidad.Size = new Size(120, 20);
            spnCantidad.TabIndex = 5;
            spnCantidad.EditValueChanged += SpnCantidad_EditValueChanged;
            spnCantidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblHacia
            //
            lblHacia.Anchor = AnchorStyles.Left;
            lblHacia.Location = new Point(522, 41);
            lblHacia.Name = "lblHacia";
            lblHacia.Size = new Size(51, 13);
            lblHacia.TabIndex = 6;
            lblHacia.Text = "Regresa a:";
            //
            // lueHacia
            //
            lueHacia.Dock = DockStyle.Fill;
            lueHacia.Location = new Point(606, 35);
            lueHacia.Name = "lueHacia";
            lueHacia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueHacia.Properties.NullText = "[Bodega a la que regresa]";
            lueHacia.Size = new Size(351, 20);
            lueHacia.TabIndex = 7;
            lueHacia.EditValueChanged += LueHacia_EditValueChanged;
            //
            // lblDisponible
            //
            tablaEncabezado.SetColumnSpan(lblDisponible, 4);
            lblDisponible.Appearance.Options.UseTextOptions = true;
            lblDisponible.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            lblDisponible.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblDisponible.Dock = DockStyle.Fill;
            lblDisponible.Location = new Point(3, 67);
            lblDisponible.Name = "lblDisponible";
            lblDisponible.Size = new Size(954, 20);
            lblDisponible.TabIndex = 8;
            //
            // lblFolio
            //
            lblFolio.Anchor = AnchorStyles.Left;
            lblFolio.Location = new Point(3, 100);
            lblFolio.Name = "lblFolio";
            lblFolio.Size = new Size(75, 13);
            lblFolio.TabIndex = 9;
            lblFolio.Text = "Deshacer folio:";
            //
            // txtFolio
            //
            txtFolio.Dock = DockStyle.Fill;
            txtFolio.Location = new Point(99, 93);
            txtFolio.Name = "txtFolio";
            txtFolio.Properties.NullValuePrompt = "Folio del traspaso a deshacer (serie TG: TG0100000123)";
            txtFolio.Properties.NullValuePromptShowForEmptyValue = true;
            txtFolio.Size = new Size(417, 20);
            txtFolio.TabIndex = 10;
            txtFolio.KeyDown += TxtFolio_KeyDown;
            //
            // btnBuscar
            //
            tablaEncabezado.SetColumnSpan(btnBuscar, 2);
            btnBuscar.Anchor = AnchorStyles.Left;
            btnBuscar.Location = new Point(522, 94);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(140, 26);
            btnBuscar.TabIndex = 11;
            btnBuscar.Text = "Buscar traspaso";
            btnBuscar.Click += BtnBuscar_Click;
            //
            // lblNotaDeshacer
            //
            tablaEncabezado.SetColumnSpan(lblNotaDeshacer, 4);
            lblNotaDeshacer.Appearance.Options.UseTextOptions = true;
            lblNotaDeshacer.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            lblNotaDeshacer.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblNotaDeshacer.Dock = DockStyle.Fill;
            lblNotaDeshacer.Location = new Point(3, 127);
            lblNotaDeshacer.Name = "lblNotaDeshacer";
            lblNotaDeshacer.Size = new Size(954, 18);
            lblNotaDeshacer.TabIndex = 12;
            lblNotaDeshacer.Text = "Deshacer un traspaso devuelve sólo lo que quede de él: lo que ya se vendió en el piso no se puede regresar.";
            //
            // gridEntradas
            //
            gridEntradas.Dock = DockStyle.Fill;
            gridEntradas.Location = new Point(10, 158);
            gridEntradas.MainView = vistaEntradas;
            gridEntradas.Name = "gridEntradas";
            gridEntradas.Size = new Size(960, 354);
            gridEntradas.TabIndex = 1;
            gridEntradas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vistaEntradas });
            //
            // vistaEntradas
            //
            vistaEntradas.GridControl = gridEntradas;
            vistaEntradas.Name = "vistaEntradas";
            vistaEntradas.OptionsBehavior.Editable = false;
            vistaEntradas.OptionsView.ShowFooter = true;
            vistaEntradas.OptionsView.ShowGroupPanel = false;
            //
            // tablaPie
            //
            tablaPie.ColumnCount = 2;
            tablaPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            tablaPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            tablaPie.Controls.Add(lblTotal, 0, 0);
            tablaPie.Controls.Add(memoAvisos, 1, 0);
            tablaPie.Dock = DockStyle.Bottom;
            tablaPie.Location = new Point(10, 512);
            tablaPie.Name = "tablaPie";
            tablaPie.Padding = new Padding(0, 4, 0, 0);
            tablaPie.RowCount = 1;
            tablaPie.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tablaPie.Size = new Size(960, 76);
            tablaPie.TabIndex = 2;
            //
            // lblTotal
            //
            lblTotal.Appearance.Options.UseTextOptions = true;
            lblTotal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblTotal.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblTotal.Dock = DockStyle.Fill;
            lblTotal.Location = new Point(3, 7);
            lblTotal.Name = "lblTotal";
            lblTotal.Size = new Size(426, 66);
            lblTotal.TabIndex = 0;
            lblTotal.Text = "Regresa: 0.0000";
            //
            // memoAvisos
            //
            memoAvisos.Dock = DockStyle.Fill;
            memoAvisos.Location = new Point(435, 7);
            memoAvisos.Name = "memoAvisos";
            memoAvisos.Properties.ReadOnly = true;
            memoAvisos.Properties.ScrollBars = ScrollBars.Vertical;
            memoAvisos.Size = new Size(522, 66);
            memoAvisos.TabIndex = 1;
            //
            // flujoBotones
            //
            flujoBotones.AutoSize = true;
            flujoBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoBotones.Controls.Add(btnCerrar);
            flujoBotones.Controls.Add(btnAplicar);
            flujoBotones.Dock = DockStyle.Bottom;
            flujoBotones.FlowDirection = FlowDirection.RightToLeft;
            flujoBotones.Location = new Point(10, 588);
            flujoBotones.Name = "flujoBotones";
            flujoBotones.Padding = new Padding(0, 6, 0, 0);
            flujoBotones.Size = new Size(960, 42);
            flujoBotones.TabIndex = 3;
            //
            // btnCerrar
            //
            btnCerrar.Location = new Point(857, 9);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 30);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;
            //
            // btnAplicar
            //
            btnAplicar.Location = new Point(721, 9);
            btnAplicar.Name = "btnAplicar";
            btnAplicar.Size = new Size(130, 30);
            btnAplicar.TabIndex = 0;
            btnAplicar.Text = "Aplicar";
            btnAplicar.Click += BtnAplicar_Click;
            //
            // FrmRetornoGenerico
            //
            AutoScroll = true;
            AutoScrollMinSize = new Size(0, 400);
            ClientSize = new Size(980, 640);
            Controls.Add(gridEntradas);
            Controls.Add(tablaPie);
            Controls.Add(flujoBotones);
            Controls.Add(tablaEncabezado);
            MinimumSize = new Size(640, 420);
            Name = "FrmRetornoGenerico";
            Padding = new Padding(10);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Regresar mercancía genérica a la bodega";
            Load += FrmRetornoGenerico_Load;
            tablaEncabezado.ResumeLayout(false);
            tablaEncabezado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueGenerico.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueHacia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridEntradas).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaEntradas).EndInit();
            tablaPie.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)memoAvisos.Properties).EndInit();
            flujoBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

/*
 * Shows the routing operations of one production order, with standard and real times, labor cost
 * and cumulative WIP, and lets the user start or finish the selected operation. On load, Cargar
 * reads the operations and the material base from OrdenOperacionesService. It passes name, cost
 * and completion tuples to ProduccionCalculo.WipPorEtapa and binds the result to the grid as a
 * DataTable. Grid_DataBindingComplete then hides the Id column and sets number formats. Iniciar
 * and Terminar read the hidden Id of the selected row, call the service and reload with Cargar
 * only if the call succeeds. Failures go through ErroresUi.Mostrar along with order context.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Avance de operaciones (WIP por operación) de una orden de producción.
    /// Muestra la ruta de la orden: operaciones en orden con centro de trabajo,
    /// estado de avance y el costo de mano de obra estándar por operación
    /// (ProduccionCalculo.WipPorEtapa, donde "etapa" = operación).
    /// </summary>
    public sealed class FrmAvanceOperaciones : XtraForm
    {
        /// <summary>
        /// Caption used by the informational messages that Aviso shows.
        /// </summary>
        private const string Titulo = "Avance de operaciones";

        private readonly int _idOrden;
        private readonly string _folio;

        private System.ComponentModel.IContainer? components = null;
        private DataGridView _grid;
        private LabelControl _lblTotal;
        private FlowLayoutPanel _flpBotones;
        private SimpleButton _btnCerrar;
        private SimpleButton _btnTerminar;
        private SimpleButton _btnIniciar;

        public FrmAvanceOperaciones(int idOrden, string folio)
        {
            InitializeComponent();
            _idOrden = idOrden;
            // A null folio becomes empty so that the title and the error context still read
            // cleanly.
            _folio = folio ?? "";
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Runs after InitializeComponent, so this title replaces the generic one set there.
            Text = "Avance y WIP por operación — orden " + _folio;
        }

        private void FrmAvanceOperaciones_Load(object sender, EventArgs e)
        {
            Cargar();
        }

        private void BtnIniciar_Click(object sender, EventArgs e)
        {
            Iniciar();
        }

        private void BtnTerminar_Click(object sender, EventArgs e)
        {
            Terminar();
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>Oculta el Id técnico y da formato a las columnas de la ruta.</summary>
        private void Grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // These columns are found by the names that Cargar gives them. A name that doesn't
            // match returns null and is skipped with no error.
            var colId = _grid.Columns["Id"];
            if (colId != null) colId.Visible = false;
            foreach (string col in new[] { "MO($)", "WIP acum($)" })
            {
                var c = _grid.Columns[col];
                if (c != null) c.DefaultCellStyle.Format = "$#,##0.00";
            }
            foreach (string col in new[] { "Estándar(min)", "Real(min)" })
            {
                var c = _grid.Columns[col];
                if (c != null) c.DefaultCellStyle.Format = "#,##0.####";
            }
            var cc = _grid.Columns["Eficiencia%"];
            if (cc != null) cc.DefaultCellStyle.Format = "#,##0.0";
        }

        private void Cargar()
        {
            try
            {
                var ops = OrdenOperacionesService.Obtener(_idOrden);
                decimal material = OrdenOperacionesService.MaterialBase(_idOrden);
                var tuplas = ops.Select(o => (o.Nombre, o.CostoMO, o.Completada)).ToList();
                // wip is read by position next to ops in the loop below (wip[i] with ops[i]), so
                // both lists are matched by index.
                var wip = ProduccionCalculo.WipPorEtapa(material, tuplas);

                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("#", typeof(int));
                dt.Columns.Add("Operación", typeof(string));
                dt.Columns.Add("Centro", typeof(string));
                dt.Columns.Add("Estándar(min)", typeof(decimal));
                dt.Columns.Add("Real(min)", typeof(decimal));
                dt.Columns.Add("Eficiencia%", typeof(decimal));
                dt.Columns.Add("MO($)", typeof(decimal));
                dt.Columns.Add("WIP acum($)", typeof(decimal));
                dt.Columns.Add("Estado", typeof(string));
                decimal totalEst = 0m, totalReal = 0m;
                for (int i = 0; i < ops.Count; i++)
                {
                    var o = ops[i];
                    // A missing real time and a zero efficiency are both stored as DBNull, so
                    // those cells show blank instead of 0.
                    dt.Rows.Add(o.IdOrdenOperacion, o.Secuencia, o.Nombre, o.CentroNombre,
                        o.TiempoEstandarMin, (object?)o.TiempoRealMin ?? DBNull.Value,
                        o.Eficiencia == 0 ? (object)DBNull.Value : o.Eficiencia,
                        o.CostoMO, wip[i].WipAcumulado, o.Estado);
                    // Only operations with recorded real time add to totalEst and totalReal.
                    if (o.TiempoRealMin.HasValue)
                    {
                        totalEst += o.TiempoEstandarMin;
                        totalReal += o.TiempoRealMin.Value;
                    }
                }
                _grid.DataSource = dt;

                // Compares standard time with real time over operations already timed. For
                // example, 90 standard minutes against 100 real minutes gives 90.0. If no real
                // time is recorded yet the result is 0, and the label shows "—".
                decimal eficGlobal = totalReal > 0 ? Math.Round(totalEst / totalReal * 100m, 1) : 0m;
                // "WIP real" adds labor cost only for completed operations. "Al completar" adds
                // the labor cost of every operation.
                decimal moAvance = ops.Where(o => o.Completada).Sum(o => o.CostoMO);
                decimal moTotal = ops.Sum(o => o.CostoMO);
                _lblTotal.Text = ops.Count == 0
                    ? "Esta orden no tiene ruta de operaciones (defina la ruta en la receta antes de crear la orden)."
                    : $"Material: {material:$#,##0.00}   " +
                      $"WIP real: {(material + moAvance):$#,##0.00}   " +
                      $"(al completar: {(material + moTotal):$#,##0.00})   " +
                      $"Eficiencia global: {(eficGlobal > 0 ? eficGlobal + " %" : "—")}";
            }
            catch (Exception ex)
            {
                // The grid is cleared so that old rows are not left on screen next to the error
                // message.
                _grid.DataSource = null;
                // Mostrar returns an incident folio, which is placed in the label so the user can
                // report it.
                string folioIncidente = IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                    "FrmAvanceOperaciones.Cargar",
                    "No se pudo consultar la ruta de operaciones de la orden.",
                    ex, $"IdOrden={_idOrden} Folio={_folio}");
                _lblTotal.Text = "No se pudo consultar el avance de la orden (folio "
                    + folioIncidente + "). Cierre y vuelva a abrir esta ventana.";
            }
        }

        // ── Acciones sobre la operación seleccionada ────────────────────

        private bool SelId(out int id)
        {
            id = 0;
            // Null when there is no current row or the grid is unbound, for example after a failed
            // Cargar.
            var fila = _grid.CurrentRow?.DataBoundItem as DataRowView;
            if (fila == null)
            {
                Aviso("Seleccione una operación de la lista.");
                return false;
            }
            // Id is the hidden column that holds IdOrdenOperacion, the key the service calls
            // expect.
            id = Convert.ToInt32(fila.Row["Id"]);
            return true;
        }

        private void Iniciar()
        {
            if (!SelId(out int id)) return;
            try
            {
                OrdenOperacionesService.Iniciar(id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmAvanceOperaciones.Iniciar",
                    "No se pudo marcar el inicio de la operación.",
                    ex, $"IdOrdenOperacion={id} IdOrden={_idOrden}");
                return;
            }
            // Reloads only after a successful call, so the WIP totals reflect the new status.
            Cargar();
        }

        private void Terminar()
        {
            if (!SelId(out int id)) return;
            string entrada = XtraInputBox.Show(
                "Tiempo REAL de la operación (minutos):", "Terminar operación", "");
            if (string.IsNullOrWhiteSpace(entrada)) return;   // Esc/vacío → cancelar
            // Parsing uses the current culture. Negative values are rejected, zero is accepted,
            // and "45" gives 45 minutes.
            if (!decimal.TryParse(entrada, out decimal min) || min < 0)
            {
                Aviso("El tiempo capturado no es válido. Escriba los minutos con número, por ejemplo 45.");
                return;
            }
            try
            {
                OrdenOperacionesService.Terminar(id, min);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmAvanceOperaciones.Terminar",
                    "No se pudo terminar la operación ni guardar su tiempo real.",
                    ex, $"IdOrdenOperacion={id} IdOrden={_idOrden} Minutos={min}");
                return;
            }
            Cargar();
        }

        private void Aviso(string m) =>
            XtraMessageBox.Show(this, m, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The controls are docked in reverse order of addition: the button panel goes to the
        /// bottom first, the label sits above it and the grid fills the rest. Because the panel
        /// flows right to left, Cerrar, added first, appears rightmost. Setting CancelButton lets
        /// Esc close the form.
        /// </summary>
        private void InitializeComponent()
        {
            _grid = new DataGridView();
            _lblTotal = new LabelControl();
            _flpBotones = new FlowLayoutPanel();
            _btnCerrar = new SimpleButton();
            _btnTerminar = new SimpleButton();
            _btnIniciar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            _flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // _grid
            //
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Dock = DockStyle.Fill;
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new Size(696, 340);
            _grid.TabIndex = 0;
            _grid.DataBindingComplete += Grid_DataBindingComplete;
            //
            // _lblTotal
            //
            _lblTotal.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblTotal.Appearance.Options.UseFont = true;
            _lblTotal.Appearance.Options.UseTextOptions = true;
            _lblTotal.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblTotal.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTotal.Dock = DockStyle.Bottom;
            _lblTotal.Name = "_lblTotal";
            _lblTotal.Padding = new Padding(2, 6, 2, 4);
            _lblTotal.Size = new Size(696, 26);
            _lblTotal.TabIndex = 1;
            _lblTotal.Text = "—";
            //
            // _flpBotones
            //
            _flpBotones.AutoSize = true;
            _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpBotones.Controls.Add(_btnCerrar);
            _flpBotones.Controls.Add(_btnTerminar);
            _flpBotones.Controls.Add(_btnIniciar);
            _flpBotones.Dock = DockStyle.Bottom;
            _flpBotones.FlowDirection = FlowDirection.RightToLeft;
            _flpBotones.Name = "_flpBotones";
            _flpBotones.Padding = new Padding(0, 4, 0, 0);
            _flpBotones.TabIndex = 2;
            //
            // _btnCerrar
            //
            _btnCerrar.DialogResult = DialogResult.Cancel;
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new Size(100, 30);
            _btnCerrar.TabIndex = 2;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            //
            // _btnTerminar
            //
            _btnTerminar.Name = "_btnTerminar";
            _btnTerminar.Size = new Size(230, 30);
            _btnTerminar.TabIndex = 1;
            _btnTerminar.Text = "Terminar (capturar tiempo real)";
            _btnTerminar.Click += BtnTerminar_Click;
            //
            // _btnIniciar
            //
            _btnIniciar.Name = "_btnIniciar";
            _btnIniciar.Size = new Size(110, 30);
            _btnIniciar.TabIndex = 0;
            _btnIniciar.Text = "Iniciar";
            _btnIniciar.Click += BtnIniciar_Click;
            //
            // FrmAvanceOperaciones
            //
            CancelButton = _btnCerrar;
            ClientSize = new Size(720, 460);
            Controls.Add(_grid);
            Controls.Add(_lblTotal);
            Controls.Add(_flpBotones);
            Name = "FrmAvanceOperaciones";
            Padding = new Padding(12, 12, 12, 10);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Avance y WIP por operación";
            Load += FrmAvanceOperaciones_Load;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            _flpBotones.ResumeLayout(false);
            _flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

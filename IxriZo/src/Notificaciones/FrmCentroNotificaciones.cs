/*
 * Loads the current notifications on a worker thread, shows them in a read-only grid colored by
 * level, and opens the module tied to the chosen row. Load and the Actualizar button both call
 * Consultar, which blocks overlapping runs and hands the worker's Resultado to Pintar back on the
 * UI thread. Pintar binds a DataTable with a hidden "Modulo" column, which AbrirSeleccion later
 * reads to ask the open AccordionShellForm to open that module. Row coloring compares the grid's
 * displayed level text with NivelTexto, so both must keep producing the same strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Notificaciones
{
    /// <summary>
    /// Centro de notificaciones: muestra el listado completo de las notificaciones
    /// vigentes que evalúa <see cref="NotificacionesService"/>, resalta su nivel
    /// y permite abrir el módulo correspondiente.
    /// </summary>
    public sealed class FrmCentroNotificaciones : XtraForm
    {
        private const string Titulo = "Centro de Notificaciones";
        /// <summary>
        /// The finally block in Consultar restores the button to this caption after showing
        /// "Consultando…" during the query.
        /// </summary>
        private const string TextoActualizar = "Actualizar";

        private System.ComponentModel.IContainer? components;
        private FlowLayoutPanel flpBarra = null!;
        private SimpleButton btnAbrir = null!;
        private SimpleButton btnActualizar = null!;
        private SimpleButton btnConfigurar = null!;
        private LabelControl lblResumen = null!;
        private DevExpress.XtraGrid.GridControl grid = null!;
        private GridView view = null!;
        private DevExpress.XtraGrid.Columns.GridColumn colNivel = null!;
        private DevExpress.XtraGrid.Columns.GridColumn colTipo = null!;
        private DevExpress.XtraGrid.Columns.GridColumn colNotificacion = null!;
        private DevExpress.XtraGrid.Columns.GridColumn colDetalle = null!;

        public FrmCentroNotificaciones()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnAbrir);
        }

        private void FrmCentroNotificaciones_Load(object? sender, EventArgs e) => Consultar();

        private void btnAbrir_Click(object? sender, EventArgs e) => AbrirSeleccion();

        private void btnActualizar_Click(object? sender, EventArgs e) => Consultar();

        private void btnConfigurar_Click(object? sender, EventArgs e)
        {
            // The list is queried again only when the settings dialog returns OK, so a change such
            // as turning NOTIF_ENABLED off shows up at once.
            using var frm = new FrmConfigNotificaciones();
            if (frm.ShowDialog(this) == DialogResult.OK)
                Consultar();
        }

        private void view_DoubleClick(object? sender, EventArgs e)
        {
            // The mouse position is converted to grid client coordinates, so a double click on a
            // header or on empty space opens nothing.
            var hit = view.CalcHitInfo(grid.PointToClient(Control.MousePosition));
            if (hit.InRow)
                AbrirSeleccion();
        }

        private void view_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they keep the default look.
            if (e.RowHandle < 0) return;
            string nivel = view.GetRowCellDisplayText(e.RowHandle, colNivel);
            // Crítico maps to Malo, Advertencia to Alerta, and Info gets no color because the
            // result stays null.
            Color? color = nivel == NivelTexto(NivelNotificacion.Critico) ? ColorSemantico.Malo
                : nivel == NivelTexto(NivelNotificacion.Advertencia) ? ColorSemantico.Alerta
                : null;
            if (color.HasValue)
            {
                var (fondo, texto) = ColorSemantico.Suave(color.Value);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
            }
        }

        //                      ACCIONES

        /// <summary>
        /// La bandera <c>_consultando</c> impide una recarga encima de otra.
        /// El cursor de espera y el botón se liberan siempre en el finally, así
        /// ninguna excepción deja la pantalla bloqueada.
        /// </summary>
        private bool _consultando;

        private async void Consultar()
        {
            // A second call while a query is running returns at once without queuing another one.
            if (_consultando) return;
            _consultando = true;
            btnActualizar.Enabled = false;
            btnActualizar.Text = "Consultando…";
            lblResumen.Text = "Consultando las notificaciones vigentes…";
            UseWaitCursor = true;
            try
            {
                // When no default store is configured, 0 is passed as the store id.
                int idTienda = AppConfig.IdTiendaDefault ?? 0;
                // Evaluación fuera del hilo de UI para no congelar la pantalla.
                CandadoCampana candado = CandadoCampana.Armar();
                // The candado is built on the UI thread before Task.Run and only passed into the
                // worker.
                Resultado res = await Task.Run(() => Leer(idTienda, candado));
                // The form may have closed during the await, so its controls are not touched after
                // disposal.
                if (IsDisposed) return;
                Pintar(res);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // The grid is cleared so old rows do not stay beside the error message.
                grid.DataSource = null;
                string folio = Diagnostico.ErroresUi.Mostrar(
                    this, "FrmCentroNotificaciones.Consultar",
                    "No se pudieron consultar las notificaciones vigentes.", ex);
                lblResumen.Text = $"No se pudo consultar (folio {folio}). " +
                                  "Presione Actualizar para volver a intentarlo.";
            }
            finally
            {
                // The flag is reset even after disposal, so the guard never stays set.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnActualizar.Text = TextoActualizar;
                    btnActualizar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// This runs on the thread pool and must not touch any control.
        /// </summary>
        private static Resultado Leer(int idTienda, CandadoCampana candado)
        {
            // Verifica que la base de datos responda antes de evaluar las reglas.
            using (SqlConnectionFactory.OpenNew())
            {
            }
            // A missing key defaults to "1", so only an explicit "0" disables checking, and the
            // result is flagged so Pintar can explain this instead of reporting that there is
            // nothing pending.
            if (ConfigCaja.Get("NOTIF_ENABLED", "1") == "0")
                return new Resultado(true, new List<Notificacion>());
            return new Resultado(false,
                NotificacionesService.Evaluar(idTienda, candado, false));
        }

        /// <summary>
        /// Pinta el resultado de la consulta. La tabla se arma completa y se
        /// asigna al grid de una vez.
        /// </summary>
        private void Pintar(Resultado res)
        {
            var dt = new DataTable();
            dt.Columns.Add("Nivel");
            dt.Columns.Add("Tipo");
            dt.Columns.Add("Notificación");
            dt.Columns.Add("Detalle");
            // "Modulo" has no GridColumn, so it is not displayed but stays available through
            // GetFocusedDataRow.
            dt.Columns.Add("Modulo");
            if (res.Desactivado)
            {
                // The empty table has the same columns as a normal load, so the grid keeps its
                // layout.
                grid.DataSource = dt;
                lblResumen.Text = "El centro de notificaciones está desactivado en esta caja: no se revisa ningún aviso. " +
                                  "Para activarlo, presione «Configurar…» y marque «Activar el centro de notificaciones».";
                return;
            }
            // Example: 3 critical, 1 warning and 2 info items produce "6 notificación(es) · 3
            // crítica(s) · 1 advertencia(s)", and info items count only in the total.
            int criticas = 0, advertencias = 0;
            foreach (var n in res.Lista)
            {
                // A null Modulo is stored as "" so that AbrirSeleccion treats it as having no
                // module.
                dt.Rows.Add(NivelTexto(n.Nivel), n.Tipo, n.Titulo, n.Mensaje, n.Modulo ?? "");
                if (n.Nivel == NivelNotificacion.Critico) criticas++;
                else if (n.Nivel == NivelNotificacion.Advertencia) advertencias++;
            }
            grid.DataSource = dt;
            view.BestFitColumns();
            lblResumen.Text = dt.Rows.Count == 0
                ? "No hay notificaciones vigentes."
                : $"{dt.Rows.Count} notificación(es)   ·   {criticas} crítica(s)   ·   {advertencias} advertencia(s)   ·   " +
                  "Haga doble clic en una para abrir su módulo.";
        }

        private void AbrirSeleccion()
        {
            DataRow? row = view.GetFocusedDataRow();
            if (row == null)
            {
                XtraMessageBox.Show(this, "Elija una notificación de la lista.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string modulo = row["Modulo"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(modulo))
            {
                XtraMessageBox.Show(this, "Esta notificación no tiene un módulo asociado.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If no shell form is open, the method returns and this form stays open.
            var shell = Application.OpenForms.OfType<AccordionShellForm>().FirstOrDefault();
            if (shell == null) return;
            // BeginInvoke queues the open on the shell, so it runs after Close below has run.
            shell.BeginInvoke(new Action(() => shell.AbrirModuloPorNombre(modulo)));
            Close();
        }

        /// <summary>
        /// Any level other than Crítico or Advertencia is shown as "Info".
        /// </summary>
        private static string NivelTexto(NivelNotificacion n) => n switch
        {
            NivelNotificacion.Critico => "Crítico",
            NivelNotificacion.Advertencia => "Advertencia",
            _ => "Info"
        };

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added before lblResumen and flpBarra so that the Top-docked bar and label
        /// take their space first and the grid fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            flpBarra = new FlowLayoutPanel();
            btnAbrir = new SimpleButton();
            btnActualizar = new SimpleButton();
            btnConfigurar = new SimpleButton();
            lblResumen = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new GridView();
            colNivel = new DevExpress.XtraGrid.Columns.GridColumn();
            colTipo = new DevExpress.XtraGrid.Columns.GridColumn();
            colNotificacion = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetalle = new DevExpress.XtraGrid.Columns.GridColumn();
            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpBarra
            //
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnAbrir);
            flpBarra.Controls.Add(btnActualizar);
            flpBarra.Controls.Add(btnConfigurar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;
            //
            // btnAbrir
            //
            btnAbrir.Name = "btnAbrir";
            btnAbrir.Size = new Size(100, 30);
            btnAbrir.TabIndex = 0;
            btnAbrir.Text = "Abrir";
            btnAbrir.Click += btnAbrir_Click;
            //
            // btnActualizar
            //
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(110, 30);
            btnActualizar.TabIndex = 1;
            btnActualizar.Text = TextoActualizar;
            btnActualizar.Click += btnActualizar_Click;
            //
            // btnConfigurar
            //
            btnConfigurar.Name = "btnConfigurar";
            btnConfigurar.Size = new Size(120, 30);
            btnConfigurar.TabIndex = 2;
            btnConfigurar.Text = "Configurar…";
            btnConfigurar.Click += btnConfigurar_Click;
            //
            // lblResumen
            //
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 4, 8, 6);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Revisando las notificaciones vigentes…";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNivel, colTipo, colNotificacion, colDetalle });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.RowStyle += view_RowStyle;
            view.DoubleClick += view_DoubleClick;
            //
            // colNivel
            //
            colNivel.Caption = "Nivel";
            colNivel.FieldName = "Nivel";
            colNivel.Name = "colNivel";
            colNivel.Visible = true;
            colNivel.VisibleIndex = 0;
            colNivel.Width = 90;
            //
            // colTipo
            //
            colTipo.Caption = "Tipo";
            colTipo.FieldName = "Tipo";
            colTipo.Name = "colTipo";
            colTipo.Visible = true;
            colTipo.VisibleIndex = 1;
            colTipo.Width = 110;
            //
            // colNotificacion
            //
            colNotificacion.Caption = "Notificación";
            colNotificacion.FieldName = "Notificación";
            colNotificacion.Name = "colNotificacion";
            colNotificacion.Visible = true;
            colNotificacion.VisibleIndex = 2;
            colNotificacion.Width = 220;
            //
            // colDetalle
            //
            colDetalle.Caption = "Detalle";
            colDetalle.FieldName = "Detalle";
            colDetalle.Name = "colDetalle";
            colDetalle.Visible = true;
            colDetalle.VisibleIndex = 3;
            colDetalle.Width = 360;
            //
            // FrmCentroNotificaciones
            //
            ClientSize = new Size(804, 441);
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpBarra);
            MinimumSize = new Size(620, 360);
            Name = "FrmCentroNotificaciones";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;
            Load += FrmCentroNotificaciones_Load;
            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Desactivado is true only when checking is switched off, and Lista is then empty.
        /// </summary>
        private sealed record Resultado(bool Desactivado, List<Notificacion> Lista);
    }
}

/*
 * Manages the client types that are not asked for a prescription and shows the log of sale lines
 * that went out without one. On load, CargarCatalogo probes the schema through
 * ExencionRecetaService and, if the module exists, builds a DataTable from Listar and binds it to
 * the catalog grid. Adding, editing and deactivating go through the service, and each success
 * reloads the catalog. The log is queried only when the user presses Consultar: ConsultarBitacora
 * validates the period, runs LeerBitacora on a worker thread and binds the result back on the UI
 * thread. The _consultando flag and the IsDisposed checks hold the state shared across that await.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Reportes;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Exención de receta por tipo de cliente. Dos pestañas:
    ///
    ///   Catálogo → Los tipos de cliente a los que no se les pide receta al vender un
    ///              artículo marcado «Requiere receta».
    ///   Bitácora → Cada renglón que salió sin receta porque el cliente era de un tipo
    ///              exento (tabla <c>RecetaExencionBitacora</c>), con el usuario y el motivo.
    ///
    /// Y deja sentado, porque es lo que más se presta a un mal entendimiento, estas dos
    /// cosas que la exención NO hace:
    ///
    ///   • No levanta la regla de los controlados. Un estupefaciente o un psicotrópico
    ///     sigue pidiendo receta siempre: la exige el artículo 226 de la Ley General de
    ///     Salud y esa receta ampara el Libro de Control que se revisa en la visita sanitaria.
    ///   • No cubre la venta al público en general. Sin un cliente identificado no hay
    ///     exención; por eso aquí no existe la casilla de "público en general".
    /// </summary>
    public class FrmExencionReceta : XtraForm
    {
        /// <summary>
        /// Caption for every message box and the form's own Text, so all dialogs from this screen
        /// carry the same title.
        /// </summary>
        private const string Titulo = "Exención de receta";
        /// <summary>
        /// Shared by InitializeComponent and the finally block in ConsultarBitacora, which restores
        /// the caption after the temporary "Consultando…".
        /// </summary>
        private const string TextoConsultar = "Consultar";

        /// <summary>
        /// Evita lanzar dos consultas a la vez si el usuario presiona Consultar de nuevo
        /// mientras la primera sigue corriendo.
        /// </summary>
        private bool _consultando;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraTab.XtraTabControl _tabs;
        private DevExpress.XtraTab.XtraTabPage _tabCatalogo;
        private DevExpress.XtraGrid.GridControl _gridCat;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewCat;
        private System.Windows.Forms.FlowLayoutPanel flpBarraCatalogo;
        private DevExpress.XtraEditors.SimpleButton btnAgregar;
        private DevExpress.XtraEditors.SimpleButton btnEditar;
        private DevExpress.XtraEditors.SimpleButton btnBaja;
        private DevExpress.XtraEditors.CheckEdit _verInactivos;
        private DevExpress.XtraEditors.LabelControl lblAvisoCatalogo;
        private DevExpress.XtraTab.XtraTabPage _tabBitacora;
        private DevExpress.XtraGrid.GridControl _gridBit;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewBit;
        private DevExpress.XtraEditors.LabelControl lblEstadoBitacora;
        private System.Windows.Forms.FlowLayoutPanel flpBarraBitacora;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit _desde;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit _hasta;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.LabelControl lblAvisoBitacora;

        public FrmExencionReceta()
        {
            // InitializeComponent must run first because ConfigurarUi writes to _desde, _hasta and
            // lblEstadoBitacora, which do not exist until it creates them.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // El periodo de la bitácora arranca en los últimos 30 días, que es lo más
            // habitual al revisar por qué salieron renglones sin receta.
            var hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            // The designer leaves both editors null. Here they get date-only values: the day
            // thirty days before today, and today. ConsultarBitacora truncates them again in case
            // the user typed a time.
            _desde.EditValue = hoy.AddDays(-30);
            _hasta.EditValue = hoy;
            // El texto de estado arranca con el color neutro.
            lblEstadoBitacora.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Neutro;
            lblEstadoBitacora.Appearance.Options.UseForeColor = true;
        }

        private void FrmExencionReceta_Load(object sender, EventArgs e)
        {
            // Only the catalog loads on open. The log tab stays empty until Consultar is pressed.
            CargarCatalogo();
        }

        // -------------------------------------------------------- eventos --

        private void BtnAgregar_Click(object sender, EventArgs e)
        {
            // A null record means a new exemption, so Editar sends Id 0 to Guardar.
            Editar(null);
        }

        private void BtnEditar_Click(object sender, EventArgs e)
        {
            // Seleccionada returns the stored record, not the grid cells, so the dialog opens with
            // what the service currently holds.
            var fila = Seleccionada();
            if (fila == null)
            {
                XtraMessageBox.Show(this, "Elija en la lista la exención que quiere editar.", Titulo,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Editar(fila);
        }

        private void BtnBaja_Click(object sender, EventArgs e)
        {
            DarDeBaja();
        }

        private void VerInactivos_CheckedChanged(object sender, EventArgs e)
        {
            // Each toggle re-reads from the service instead of filtering the bound table. The
            // argument to Listar is the negation of this checkbox.
            CargarCatalogo();
        }

        private void BtnConsultar_Click(object sender, EventArgs e)
        {
            ConsultarBitacora();
        }

        // ------------------------------------------------------- catálogo --

        private void CargarCatalogo()
        {
            try
            {
                // Si la base todavía no tiene el módulo, se avisa y no se consulta nada.
                var sonda = ExencionRecetaService.SondearEsquema();
                // When the module is missing, the user is warned and the grid keeps whatever it
                // showed before.
                if (!sonda.Disponible)
                {
                    IxriZo.Helpers.SondaEsquema.Avisar(this, sonda, "FrmExencionReceta.Esquema",
                        "Esta base todavía no tiene el módulo de exenciones. " +
                        "Ejecute Verificar/Reparar tablas desde Administración y vuelva a abrir esta pantalla.",
                        Titulo, MessageBoxIcon.Information);
                    return;
                }

                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Tipo de cliente", typeof(string));
                dt.Columns.Add("Motivo", typeof(string));
                dt.Columns.Add("Activo", typeof(bool));
                dt.Columns.Add("Capturó", typeof(string));
                dt.Columns.Add("Fecha", typeof(DateTime));

                // The display name falls back to Tipo when TipoMostrar is blank. A FechaAlta of
                // DateTime.MinValue becomes DBNull, so the Fecha cell shows empty instead of year
                // 1.
                foreach (var x in ExencionRecetaService.Listar(!_verInactivos.Checked))
                    dt.Rows.Add(x.Id,
                                string.IsNullOrWhiteSpace(x.TipoMostrar) ? x.Tipo : x.TipoMostrar,
                                x.Motivo, x.Activo, x.UsuarioAlta,
                                x.FechaAlta == DateTime.MinValue ? (object)DBNull.Value : x.FechaAlta);

                // Binding replaces the previous table completely, and the grid columns are
                // generated from it. That is why the view tweaks and the Id hiding come
                // afterwards.
                _gridCat.DataSource = dt;
                GridViewHelper.AplicarTodasMejoras(_viewCat);
                // Id is hidden but stays in the table because Seleccionada reads it from the
                // focused row. The null check covers a view that did not generate the column.
                if (_viewCat.Columns["Id"] != null) _viewCat.Columns["Id"].Visible = false;
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmExencionReceta.Catalogo",
                    "No se pudo leer el catálogo de exenciones de receta.", ex);
            }
        }

        private ExencionTipoCliente Seleccionada()
        {
            var fh = _viewCat.FocusedRowHandle;
            // A negative handle means no data row is focused, as with an empty grid, so there is
            // nothing to edit or deactivate.
            if (fh < 0) return null;
            var v = _viewCat.GetRowCellValue(fh, "Id");
            if (v == null || v == DBNull.Value) return null;
            int id = Convert.ToInt32(v);
            // Searches with Listar(false), the same argument the catalog uses when the checkbox
            // for deactivated entries is checked. This way a focused inactive row can still be
            // found. If the record no longer exists, the result is null and callers show the
            // "choose a row" message.
            foreach (var x in ExencionRecetaService.Listar(false))
                if (x.Id == id) return x;
            return null;
        }

        private void Editar(ExencionTipoCliente actual)
        {
            string tipoMostrar;
            string motivo;
            bool activa;
            // The dialog's values are copied out before it is disposed. On Cancel, nothing is
            // saved and the grid is not reloaded.
            using (var f = new FrmExencionRecetaEditar(actual))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                tipoMostrar = f.TipoMostrar;
                motivo = f.Motivo;
                activa = f.Activa;
            }

            // 2601 and 2627 are SQL Server's duplicate-key errors for a unique index and a unique
            // or primary-key constraint. Only those get the friendly message; every other failure
            // goes to ErroresUi with the exemption's Id.
            try
            {
                // The record sent carries only Id, TipoMostrar, Motivo and Activo. The user name
                // becomes an empty string when there is no current user.
                ExencionRecetaService.Guardar(
                    new ExencionTipoCliente { Id = actual?.Id ?? 0, TipoMostrar = tipoMostrar,
                                              Motivo = motivo, Activo = activa },
                    Program.UsuarioActual?.Usuario ?? string.Empty);
                // The catalog is reloaded only after a successful save, so after an error the grid
                // still shows the previous state.
                CargarCatalogo();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // Mensaje propio en vez del crudo de SQL Server, que habla de una clave
                // duplicada y no de lo que el usuario hizo.
                XtraMessageBox.Show(this,
                    "Ese tipo de cliente ya está dado de alta como exento. " +
                    "Edite el que ya existe en vez de capturarlo dos veces.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmExencionReceta.Guardar",
                    "No se pudo guardar la exención del tipo de cliente «" + tipoMostrar + "».", ex,
                    "IdExencion=" + (actual?.Id ?? 0));
            }
        }

        private void DarDeBaja()
        {
            var fila = Seleccionada();
            if (fila == null)
            {
                XtraMessageBox.Show(this, "Elija en la lista la exención que quiere dar de baja.", Titulo,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // An exemption that is already inactive is rejected before the confirmation dialog, so
            // Desactivar never runs on it.
            if (!fila.Activo)
            {
                XtraMessageBox.Show(this, "Esa exención ya está dada de baja.", Titulo,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var tipo = string.IsNullOrWhiteSpace(fila.TipoMostrar) ? fila.Tipo : fila.TipoMostrar;
            var pregunta = "A partir de ahora, a los clientes de tipo «" + tipo + "» " +
                           "se les volverá a pedir la receta.\r\n\r\n" +
                           "La exención no se borra: se conserva dada de baja, porque es lo que explica " +
                           "la bitácora de los meses en que sí estuvo vigente.\r\n\r\n" +
                           "¿Continuar?";
            // Button2 (No) is the default, so pressing Enter on the dialog does not deactivate
            // anything.
            if (XtraMessageBox.Show(this, pregunta, "Dar de baja la exención",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                ExencionRecetaService.Desactivar(fila.Id);
                CargarCatalogo();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmExencionReceta.Baja",
                    "No se pudo dar de baja la exención.", ex, "IdExencion=" + fila.Id);
            }
        }

        // ------------------------------------------------------- bitácora --

        /// <summary>
        /// La consulta va contra el servidor, y un <c>SqlCommand</c> que no termina ahí
        /// bloquearía el hilo de la interfaz entero. Por eso se corre en una tarea aparte y
        /// solo al presionar Consultar: abrir el formulario y dejarlo abierto no consulta nada.
        /// </summary>
        private sealed record ResultadoBitacora(
            IxriZo.Helpers.ResultadoSonda Sonda, DataTable Tabla);

        /// <summary>
        /// async void because it is called from the click handler. Every exception is caught
        /// inside, since one that escaped could not be observed by the caller. _consultando stops a
        /// second click from starting a parallel query.
        /// </summary>
        private async void ConsultarBitacora()
        {
            if (_consultando) return;

            // A cleared editor holds null, which fails the pattern match and leads to the message
            // instead of a query with a missing date.
            if (!(_desde.EditValue is DateTime desde) || !(_hasta.EditValue is DateTime hasta))
            {
                XtraMessageBox.Show(this, "Elija las fechas «Del» y «al» y vuelva a presionar Consultar.", Titulo,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the date parts are compared, so a period of a single day is valid even if the
            // two values carry different times.
            if (hasta.Date < desde.Date)
            {
                XtraMessageBox.Show(this,
                    "La fecha «al» es anterior a la fecha «Del». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Both bounds are truncated to midnight before being sent to LeerBitacora and used in
            // the status text.
            desde = desde.Date; hasta = hasta.Date;

            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblEstadoBitacora.Text = "Consultando…";
            UseWaitCursor = true;
            try
            {
                // LeerBitacora runs on the thread pool. The continuation comes back on the UI
                // thread through the WinForms synchronization context, which is why the grid and
                // labels can be touched below.
                var resultado = await Task.Run(() => LeerBitacora(desde, hasta));

                if (IsDisposed) return; // lo cerraron mientras tanto: no hay a quién avisar

                // In LeerBitacora, Tabla is null only when the schema probe failed. The grid is
                // cleared so rows from an earlier period are not taken as the current answer.
                if (!resultado.Sonda.Disponible || resultado.Tabla == null)
                {
                    _gridBit.DataSource = null;
                    // Only when the server did not answer is Avisar shown, with an empty message.
                    // When the module is missing, the status label alone explains it.
                    if (resultado.Sonda.Estado == IxriZo.Helpers.EstadoEsquema.SinRespuesta)
                    {
                        IxriZo.Helpers.SondaEsquema.Avisar(this, resultado.Sonda,
                            "FrmExencionReceta.Bitacora", string.Empty, Titulo, MessageBoxIcon.Information);
                        lblEstadoBitacora.Text =
                            "No se pudo consultar la base de datos. Revise la red de la tienda o que " +
                            "el servidor esté encendido, y vuelva a intentarlo.";
                    }
                    else
                    {
                        lblEstadoBitacora.Text =
                            "No se pudo consultar: esta base todavía no tiene el módulo de exenciones. " +
                            "Ejecute Verificar/Reparar tablas desde Administración.";
                    }
                    return;
                }

                _gridBit.DataSource = resultado.Tabla;
                GridViewHelper.AplicarTodasMejoras(_viewBit);
                // The n0 format groups thousands according to the current culture, so a count of
                // 1234 appears with a thousands separator and no decimals.
                lblEstadoBitacora.Text = resultado.Tabla.Rows.Count == 0
                    ? "En el periodo elegido no se dejó de pedir ninguna receta por tipo de cliente."
                    : $"{resultado.Tabla.Rows.Count:n0} renglón(es) salieron sin receta por exención " +
                      $"entre el {desde:dd/MM/yyyy} y el {hasta:dd/MM/yyyy}.";
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                _gridBit.DataSource = null;
                // Mostrar returns a folio, which is repeated in the status label so the user can
                // quote it after the dialog closes.
                string folio = Diagnostico.ErroresUi.Mostrar(this, "FrmExencionReceta.Bitacora",
                    "No se pudo consultar la bitácora de exenciones.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                lblEstadoBitacora.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // The flag is cleared even if the form was closed. The controls are restored only
                // while the form still exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Corre fuera del hilo de la interfaz. Primero interroga el esquema; si el módulo no
        /// está disponible, devuelve la sonda sin tabla.
        /// </summary>
        private static ResultadoBitacora LeerBitacora(DateTime desde, DateTime hasta)
        {
            // Probes again here instead of reusing the catalog's result, because the schema may
            // have changed since the form opened and this runs on its own thread.
            var sonda = ExencionRecetaService.SondearEsquema();
            if (!sonda.Disponible)
                return new ResultadoBitacora(sonda, null);

            var dt = new DataTable();
            // The filter is half-open: Fecha >= @d and < @h plus one day. For a period from day 1
            // to day 3, it returns rows from day 1 at 00:00 up to, but not including, day 4 at
            // 00:00, so all of the last day is covered. Results come newest first, and
            // CommandTimeout is 120 seconds.
            using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("LeerBitacora"))
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT Fecha, FolioVenta AS Folio, NombreCliente AS Cliente, TipoCliente AS [Tipo], " +
                      "ClaveArticulo AS Clave, Descripcion AS [Artículo], Cantidad, Usuario, Motivo " +
                "FROM dbo.RecetaExencionBitacora " +
                "WHERE Fecha >= @d AND Fecha < DATEADD(DAY, 1, @h) " +
                "ORDER BY Fecha DESC", cn) { CommandTimeout = 120 })
            {
                // AddWithValue infers the parameter type from the DateTime value passed in.
                cmd.Parameters.AddWithValue("@d", desde);
                cmd.Parameters.AddWithValue("@h", hasta);
                // The connection is already open, so Fill uses it as is. Closing is left to the
                // enclosing using block.
                using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd))
                    da.Fill(dt);
            }
            return new ResultadoBitacora(sonda, dt);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking is resolved from the last control added to the first. On the Catalogo tab,
        /// lblAvisoCatalogo takes the top, then flpBarraCatalogo sits under it, and the grid fills
        /// the rest. On the Bitacora tab, the notice goes on top, then the bar, the status label
        /// goes at the bottom, and the grid fills the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            this._tabs = new DevExpress.XtraTab.XtraTabControl();
            this._tabCatalogo = new DevExpress.XtraTab.XtraTabPage();
            this._gridCat = new DevExpress.XtraGrid.GridControl();
            this._viewCat = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBarraCatalogo = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEditar = new DevExpress.XtraEditors.SimpleButton();
            this.btnBaja = new DevExpress.XtraEditors.SimpleButton();
            this._verInactivos = new DevExpress.XtraEditors.CheckEdit();
            this.lblAvisoCatalogo = new DevExpress.XtraEditors.LabelControl();
            this._tabBitacora = new DevExpress.XtraTab.XtraTabPage();
            this._gridBit = new DevExpress.XtraGrid.GridControl();
            this._viewBit = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblEstadoBitacora = new DevExpress.XtraEditors.LabelControl();
            this.flpBarraBitacora = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this._desde = new DevExpress.XtraEditors.DateEdit();
            this.tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this._hasta = new DevExpress.XtraEditors.DateEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.lblAvisoBitacora = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this._tabs)).BeginInit();
            this._tabs.SuspendLayout();
            this._tabCatalogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridCat)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewCat)).BeginInit();
            this.flpBarraCatalogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._verInactivos.Properties)).BeginInit();
            this._tabBitacora.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridBit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewBit)).BeginInit();
            this.flpBarraBitacora.SuspendLayout();
            this.tlpCeldaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._desde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._desde.Properties)).BeginInit();
            this.tlpCeldaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._hasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._hasta.Properties)).BeginInit();
            this.SuspendLayout();
            //
            // _tabs
            //
            this._tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabs.Name = "_tabs";
            this._tabs.SelectedTabPage = this._tabCatalogo;
            this._tabs.TabIndex = 0;
            this._tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this._tabCatalogo,
            this._tabBitacora});
            //
            // _tabCatalogo
            //
            this._tabCatalogo.Controls.Add(this._gridCat);
            this._tabCatalogo.Controls.Add(this.flpBarraCatalogo);
            this._tabCatalogo.Controls.Add(this.lblAvisoCatalogo);
            this._tabCatalogo.Name = "_tabCatalogo";
            this._tabCatalogo.Text = "Tipos exentos";
            //
            // _gridCat
            //
            this._gridCat.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridCat.MainView = this._viewCat;
            this._gridCat.Name = "_gridCat";
            this._gridCat.TabIndex = 2;
            this._gridCat.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._viewCat});
            //
            // _viewCat
            //
            this._viewCat.GridControl = this._gridCat;
            this._viewCat.Name = "_viewCat";
            //
            // flpBarraCatalogo
            //
            this.flpBarraCatalogo.AutoSize = true;
            this.flpBarraCatalogo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarraCatalogo.Controls.Add(this.btnAgregar);
            this.flpBarraCatalogo.Controls.Add(this.btnEditar);
            this.flpBarraCatalogo.Controls.Add(this.btnBaja);
            this.flpBarraCatalogo.Controls.Add(this._verInactivos);
            this.flpBarraCatalogo.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarraCatalogo.Name = "flpBarraCatalogo";
            this.flpBarraCatalogo.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            this.flpBarraCatalogo.TabIndex = 1;
            //
            // btnAgregar
            //
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(130, 30);
            this.btnAgregar.TabIndex = 0;
            this.btnAgregar.Text = "Agregar tipo…";
            this.btnAgregar.Click += new System.EventHandler(this.BtnAgregar_Click);
            //
            // btnEditar
            //
            this.btnEditar.Name = "btnEditar";
            this.btnEditar.Size = new System.Drawing.Size(90, 30);
            this.btnEditar.TabIndex = 1;
            this.btnEditar.Text = "Editar";
            this.btnEditar.Click += new System.EventHandler(this.BtnEditar_Click);
            //
            // btnBaja
            //
            this.btnBaja.Name = "btnBaja";
            this.btnBaja.Size = new System.Drawing.Size(120, 30);
            this.btnBaja.TabIndex = 2;
            this.btnBaja.Text = "Dar de baja";
            this.btnBaja.Click += new System.EventHandler(this.BtnBaja_Click);
            //
            // _verInactivos
            //
            this._verInactivos.Margin = new System.Windows.Forms.Padding(16, 8, 3, 3);
            this._verInactivos.Name = "_verInactivos";
            this._verInactivos.Properties.Caption = "Ver también las dadas de baja";
            this._verInactivos.Size = new System.Drawing.Size(220, 20);
            this._verInactivos.TabIndex = 3;
            this._verInactivos.CheckedChanged += new System.EventHandler(this.VerInactivos_CheckedChanged);
            //
            // lblAvisoCatalogo
            //
            this.lblAvisoCatalogo.Appearance.Options.UseTextOptions = true;
            this.lblAvisoCatalogo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAvisoCatalogo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAvisoCatalogo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAvisoCatalogo.Name = "lblAvisoCatalogo";
            this.lblAvisoCatalogo.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            this.lblAvisoCatalogo.TabIndex = 0;
            this.lblAvisoCatalogo.Text = "A los clientes de estos tipos NO se les pide receta al vender un artículo marcado «Requiere receta».\r\n\r\n" +
                "Lo que esto NO levanta, y no puede levantarse:\r\n" +
                "  •  Un artículo CONTROLADO (estupefaciente o psicotrópico) sigue pidiendo receta SIEMPRE. La exige el artículo 226 de la Ley General de Salud y esa receta ampara el Libro de Control que se revisa en la visita sanitaria.\r\n" +
                "  •  La venta al PÚBLICO EN GENERAL. Sin un cliente identificado no hay exención.\r\n\r\n" +
                "Cada renglón que salga sin receta por esta exención queda registrado en la pestaña «Bitácora».";
            //
            // _tabBitacora
            //
            this._tabBitacora.Controls.Add(this._gridBit);
            this._tabBitacora.Controls.Add(this.lblEstadoBitacora);
            this._tabBitacora.Controls.Add(this.flpBarraBitacora);
            this._tabBitacora.Controls.Add(this.lblAvisoBitacora);
            this._tabBitacora.Name = "_tabBitacora";
            this._tabBitacora.Text = "Bitácora";
            //
            // _gridBit
            //
            this._gridBit.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridBit.MainView = this._viewBit;
            this._gridBit.Name = "_gridBit";
            this._gridBit.TabIndex = 3;
            this._gridBit.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._viewBit});
            //
            // _viewBit
            //
            this._viewBit.GridControl = this._gridBit;
            this._viewBit.Name = "_viewBit";
            //
            // lblEstadoBitacora
            //
            this.lblEstadoBitacora.Appearance.Options.UseTextOptions = true;
            this.lblEstadoBitacora.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstadoBitacora.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstadoBitacora.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstadoBitacora.Name = "lblEstadoBitacora";
            this.lblEstadoBitacora.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
            this.lblEstadoBitacora.TabIndex = 2;
            this.lblEstadoBitacora.Text = "Elija el periodo y presione Consultar.";
            //
            // flpBarraBitacora
            //
            this.flpBarraBitacora.AutoSize = true;
            this.flpBarraBitacora.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarraBitacora.Controls.Add(this.tlpCeldaDesde);
            this.flpBarraBitacora.Controls.Add(this.tlpCeldaHasta);
            this.flpBarraBitacora.Controls.Add(this.btnConsultar);
            this.flpBarraBitacora.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarraBitacora.Name = "flpBarraBitacora";
            this.flpBarraBitacora.Padding = new System.Windows.Forms.Padding(6, 4, 6, 2);
            this.flpBarraBitacora.TabIndex = 1;
            //
            // tlpCeldaDesde
            //
            this.tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaDesde.AutoSize = true;
            this.tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaDesde.ColumnCount = 2;
            this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.Controls.Add(this.lblDesde, 0, 0);
            this.tlpCeldaDesde.Controls.Add(this._desde, 1, 0);
            this.tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaDesde.Name = "tlpCeldaDesde";
            this.tlpCeldaDesde.RowCount = 1;
            this.tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.TabIndex = 0;
            //
            // lblDesde
            //
            this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.TabIndex = 0;
            this.lblDesde.Text = "Del";
            //
            // _desde
            //
            this._desde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._desde.EditValue = null;
            this._desde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this._desde.Name = "_desde";
            this._desde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._desde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._desde.Size = new System.Drawing.Size(110, 20);
            this._desde.TabIndex = 1;
            //
            // tlpCeldaHasta
            //
            this.tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaHasta.AutoSize = true;
            this.tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaHasta.ColumnCount = 2;
            this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.Controls.Add(this.lblHasta, 0, 0);
            this.tlpCeldaHasta.Controls.Add(this._hasta, 1, 0);
            this.tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaHasta.Name = "tlpCeldaHasta";
            this.tlpCeldaHasta.RowCount = 1;
            this.tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.TabIndex = 1;
            //
            // lblHasta
            //
            this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.TabIndex = 0;
            this.lblHasta.Text = "al";
            //
            // _hasta
            //
            this._hasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._hasta.EditValue = null;
            this._hasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this._hasta.Name = "_hasta";
            this._hasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._hasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._hasta.Size = new System.Drawing.Size(110, 20);
            this._hasta.TabIndex = 1;
            //
            // btnConsultar
            //
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 30);
            this.btnConsultar.TabIndex = 2;
            this.btnConsultar.Text = TextoConsultar;
            this.btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            //
            // lblAvisoBitacora
            //
            this.lblAvisoBitacora.Appearance.Options.UseTextOptions = true;
            this.lblAvisoBitacora.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAvisoBitacora.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAvisoBitacora.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAvisoBitacora.Name = "lblAvisoBitacora";
            this.lblAvisoBitacora.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            this.lblAvisoBitacora.TabIndex = 0;
            this.lblAvisoBitacora.Text = "Cada renglón que salió SIN receta porque el cliente es de un tipo exento. Elija el rango y presione Consultar.";
            //
            // FrmExencionReceta
            //
            this.ClientSize = new System.Drawing.Size(1000, 560);
            this.Controls.Add(this._tabs);
            this.MinimumSize = new System.Drawing.Size(760, 460);
            this.Name = "FrmExencionReceta";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmExencionReceta_Load);
            ((System.ComponentModel.ISupportInitialize)(this._tabs)).EndInit();
            this._tabs.ResumeLayout(false);
            this._tabs.PerformLayout();
            this._tabCatalogo.ResumeLayout(false);
            this._tabCatalogo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridCat)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewCat)).EndInit();
            this.flpBarraCatalogo.ResumeLayout(false);
            this.flpBarraCatalogo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._verInactivos.Properties)).EndInit();
            this._tabBitacora.ResumeLayout(false);
            this._tabBitacora.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridBit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._viewBit)).EndInit();
            this.flpBarraBitacora.ResumeLayout(false);
            this.flpBarraBitacora.PerformLayout();
            this.tlpCeldaDesde.ResumeLayout(false);
            this.tlpCeldaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._desde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._desde.Properties)).EndInit();
            this.tlpCeldaHasta.ResumeLayout(false);
            this.tlpCeldaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._hasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._hasta.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

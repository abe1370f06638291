/*
 * Shows one day's table reservations in a grid, optionally limited to one store, and lets the user
 * add, edit or change the status of a reservation. Load sets the date, finds out whether tables
 * carry a store, fills the store selector and then calls Cargar once. Cargar runs the query,
 * rebuilds the grid and the footer text, and turns the buttons on or off. The editor and the
 * status buttons write to the database and then call Cargar again with the affected id so that row
 * stays focused. The change handlers for the selector and the date also call Cargar, except while
 * the _cargando flag is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Reservaciones del día de las mesas de una tienda.
    ///
    /// Cuando las mesas tienen tienda, se consulta y se reserva solo en la tienda
    /// elegida; sin una tienda elegida no se enseña ninguna reservación y el pie
    /// explica el motivo.
    /// </summary>
    public sealed class ReservacionesFrm : XtraForm
    {
        /// <summary>
        /// True when tables carry a store. It shows or hides the selector, decides whether a store
        /// is required before querying or creating, and picks the footer wording.
        /// </summary>
        bool _conTienda;
        /// <summary>
        /// Set only at the end of a LlenarSelector run that did not throw. Pie checks it so a
        /// failed read gets its own message instead of a missing-store reason.
        /// </summary>
        bool _selectorLeido;
        /// <summary>
        /// Set during Load so the change events raised by setting the date and the selector index
        /// do not each trigger a reload.
        /// </summary>
        bool _cargando;
        /// <summary>
        /// Alcance de tiendas del usuario, leído al llenar el selector.
        /// </summary>
        private TiendaRestaurante.Alcance? _alcanceTienda;
        /// <summary>
        /// Store options shown in the selector, in the same order as its items. Entries with no
        /// store are never added.
        /// </summary>
        private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new List<MesasTiendaService.OpcionTienda>();

        private System.ComponentModel.IContainer components = null;
        private FlowLayoutPanel pnlFiltros;
        private LabelControl lblTienda;
        private ComboBoxEdit cboTienda;
        private LabelControl lblFecha;
        private DateEdit dteFiltro;
        private FlowLayoutPanel pnlBarra;
        private SimpleButton btnNueva;
        private SimpleButton btnEditar;
        private SimpleButton btnConfirmar;
        private SimpleButton btnNoShow;
        private SimpleButton btnCancelarRes;
        private SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl gridReservaciones;
        private DevExpress.XtraGrid.Views.Grid.GridView viewReservaciones;
        private LabelControl lblPie;

        public ReservacionesFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        void ConfigurarUi()
        {
            Diseno.Boton(btnNueva, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnEditar, EstiloBoton.Neutro);
            Diseno.Boton(btnConfirmar, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnNoShow, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
            Diseno.Boton(btnCancelarRes, EstiloBoton.Destructivo);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        }

        private void ReservacionesFrm_Load(object sender, EventArgs e)
        {
            _cargando = true;
            try
            {
                // Setting EditValue raises dteFiltro_EditValueChanged. The handler returns early
                // because _cargando is true.
                dteFiltro.EditValue = HorarioSistema.Ahora().Date;
                _conTienda = MesasTiendaService.ColumnasDisponibles();
                LlenarSelector();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _cargando = false;
            }

            // Se carga al abrir, con la tienda y el día ya puestos.
            Cargar();
        }

        /// <summary>
        /// Tiendas que se pueden elegir. Si el alcance del usuario no permite elegir,
        /// solo queda la suya y el selector se deshabilita.
        /// </summary>
        private void LlenarSelector()
        {
            // When tables have no store the selector is hidden and left empty. TiendaElegida then
            // returns null and _selectorLeido stays false.
            lblTienda.Visible = _conTienda;
            cboTienda.Visible = _conTienda;
            if (!_conTienda) return;
            var todas = MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Mesas);
            _alcanceTienda = TiendaRestauranteUi.Alcance();
            _tiendas.Clear();
            foreach (var t in todas)
            {
                if (t.EsSinTienda) continue;
                // Sin permiso de elegir solo entra la tienda del alcance.
                if (!_alcanceTienda.Value.PermiteElegir
                    && t.IdTienda != _alcanceTienda.Value.IdTienda) continue;
                _tiendas.Add(t);
            }

            cboTienda.Properties.Items.Clear();
            foreach (var t in _tiendas) cboTienda.Properties.Items.Add(t);
            // Setting SelectedIndex raises SelectedIndexChanged. During Load that event is ignored
            // because _cargando is set.
            cboTienda.SelectedIndex = MesasTiendaService.IndiceInicial(_tiendas);
            // A user who may not choose a store still sees their own store, but cannot change it.
            cboTienda.Enabled = _alcanceTienda.Value.PermiteElegir;
            _selectorLeido = true;
        }

        private MesasTiendaService.OpcionTienda TiendaElegida()
        {
            return cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;
        }

        private void cboTienda_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            Cargar();
        }

        private void dteFiltro_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            Cargar();
        }

        private DateTime FechaFiltro()
        {
            // If the editor is cleared, the filter falls back to today's date. The time part is
            // always dropped.
            return dteFiltro.EditValue is DateTime d ? d.Date : HorarioSistema.Ahora().Date;
        }

        /// <summary>
        /// enfocar is the reservation id to focus after reloading. A null value leaves focus to the
        /// grid.
        /// </summary>
        private void Cargar(int? enfocar = null)
        {
            var tienda = TiendaElegida();
            DataTable dt = new DataTable();
            try
            {
                // Sin tienda elegida no se consulta: enseñar «todas» sería justo lo
                // que este módulo dejó de hacer.
                if (!_conTienda || (tienda != null && tienda.IdTienda.HasValue))
                {
                    using (SqlConnection conn = new SqlConnection(ConexionRouter.CadenaActiva()))
                    {
                        conn.Open();

                        // El índice no es un atributo de la mesa: dos sucursales cuentan
                        // las suyas desde 1, y listar por número trae las del mismo índice.
                        string filtroTienda = MesasTiendaService.FiltroTienda(conn, null, "m");

                        using (SqlCommand cmd = new SqlCommand(@"
                    SELECT r.IdReservacion, m.Numero AS Mesa, r.NombreCliente,
                           r.Telefono, r.FechaHora, r.Personas,
                           CASE r.Status
                               WHEN 1 THEN 'Pendiente'
                               WHEN 2 THEN 'Confirmada'
                               WHEN 3 THEN 'Cumplida'
                               WHEN 4 THEN 'No-Show'
                               WHEN 5 THEN 'Cancelada'
                           END AS Estado,
                           r.Observaciones
                    FROM   dbo.Reservaciones r
                    INNER JOIN dbo.Mesas m ON m.IdMesa = r.IdMesa
                    WHERE  CAST(r.FechaHora AS DATE) = @f" + filtroTienda + @"
                    ORDER  BY r.FechaHora", conn))
                        {
                            // The parameter is sent as a DATE, and the query casts FechaHora to
                            // DATE, so every reservation at any time on that day matches.
                            cmd.Parameters.Add("@f", SqlDbType.Date).Value = FechaFiltro();
                            // The store id is bound only when FiltroTienda returned a non-empty
                            // fragment, since only then does the SQL use @idTiendaMesas.
                            if (filtroTienda.Length > 0)
                                cmd.Parameters.Add("@idTiendaMesas", SqlDbType.Int).Value = tienda.IdTienda.Value;
                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                                da.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las reservaciones: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After any failure the grid is bound to an empty table, so rows from an earlier
                // load are not left on screen.
                dt = new DataTable();
            }

            gridReservaciones.DataSource = dt;

            // Las columnas se generan una sola vez, con la primera tabla que las trae.
            if (dt.Columns.Contains("IdReservacion") && viewReservaciones.Columns["IdReservacion"] == null)
                viewReservaciones.PopulateColumns();

            var colId = viewReservaciones.Columns["IdReservacion"];
            if (colId != null) colId.Visible = false;
            var colCli = viewReservaciones.Columns["NombreCliente"];
            if (colCli != null) colCli.Caption = "Cliente";
            var colFh = viewReservaciones.Columns["FechaHora"];
            if (colFh != null)
            {
                colFh.Caption = "Fecha y hora";
                // "g" shows a short date and short time in the current culture.
                colFh.DisplayFormat.FormatString = "g";
            }

            // Tras guardar, la fila editada se resalta.
            if (enfocar.HasValue) Enfocar(enfocar.Value);

            // «Nueva» necesita una tienda elegida cuando las mesas tienen tienda.
            bool tiendaFija = !_conTienda || (tienda?.IdTienda != null);
            btnNueva.Enabled = tiendaFija;

            bool hayFilas = dt.Rows.Count > 0;
            // The edit and status buttons need at least one row. Which row is focused is checked
            // later in ReservacionSeleccionada.
            btnEditar.Enabled = btnConfirmar.Enabled = btnNoShow.Enabled = btnCancelarRes.Enabled = hayFilas;
            lblPie.Text = Pie(tienda, dt.Rows.Count);
        }

        private void Enfocar(int idReservacion)
        {
            // This is a linear scan over the visible row handles. If the id is not found, for
            // example because it is now on another day, focus is left as it was.
            for (int i = 0; i < viewReservaciones.RowCount; i++)
            {
                object v = viewReservaciones.GetRowCellValue(i, "IdReservacion");
                if (v == null || v == DBNull.Value) continue;
                if (Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) != idReservacion) continue;
                viewReservaciones.FocusedRowHandle = i;
                return;
            }
        }

        private string Pie(MesasTiendaService.OpcionTienda tienda, int filas)
        {
            string cuando = FechaFiltro().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string cuantas = filas == 1
                ? "1 reservación"
                : filas.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " reservaciones";
            if (!_conTienda)
                return filas == 0
                    ? "No hay reservaciones el " + cuando + ". «Nueva» captura la primera."
                    : cuantas + " el " + cuando + ".";
            if (!_selectorLeido)
                return "No se pudieron leer las tiendas, así que no se enseña ninguna reservación: " +
                    "cierre la ventana y vuelva a abrirla.";
            // This point is reached only after the selector was read, so _alcanceTienda already
            // holds a value. The message shown explains why no store is selected.
            if (tienda == null || tienda.IdTienda == null)
            {
                var alcance = _alcanceTienda;
                // A property pattern on the nullable struct matches only when it has a value and
                // that property is false.
                if (alcance is { PuedeConsultar: false }) return alcance.Value.Motivo;
                if (alcance is { PermiteElegir: false })
                    return "La tienda de esta caja no está entre las que su usuario puede ver, así que no " +
                        "se enseña ninguna reservación.";
                // Reached when the user may both consult and choose, but the filtered store list
                // left nothing to select.
                return "El candado de franquicia de su usuario no deja ver ninguna tienda.";
            }
            if (filas == 0)
                return "«" + tienda.Nombre + "» no tiene reservaciones el " + cuando + ". " +
                    "«Nueva» reserva una mesa de esta tienda.";
            return "«" + tienda.Nombre + "»: " + cuantas + " el " + cuando + ". " +
                "Solo se reservan mesas de esta tienda.";
        }

        private int? ReservacionSeleccionada()
        {
            int row = viewReservaciones.FocusedRowHandle;
            // A negative handle means no data row is focused, so edit and status changes do
            // nothing.
            if (row < 0) return null;

            object val = viewReservaciones.GetRowCellValue(row, "IdReservacion");
            if (val == null || val == DBNull.Value) return null;

            return Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture);
        }

        private void btnNueva_Click(object sender, EventArgs e)
        {
            Editar(null);
        }

        private void btnEditar_Click(object sender, EventArgs e)
        {
            var id = ReservacionSeleccionada();
            if (id != null) Editar(id.Value);
        }

        private void viewReservaciones_DoubleClick(object sender, EventArgs e)
        {
            // Hit testing at the mouse position makes double-clicks on headers or empty space do
            // nothing, instead of editing the focused row.
            var hit = viewReservaciones.CalcHitInfo(gridReservaciones.PointToClient(Control.MousePosition));
            if (!hit.InRow) return;
            var id = ReservacionSeleccionada();
            if (id != null) Editar(id.Value);
        }

        /// <summary>
        /// These status codes match the CASE in Cargar: 2 Confirmada, 4 No-Show, 5 Cancelada.
        /// </summary>
        private void btnConfirmar_Click(object sender, EventArgs e) { CambiarStatus(2); }
        private void btnNoShow_Click(object sender, EventArgs e) { CambiarStatus(4); }
        private void btnCancelarRes_Click(object sender, EventArgs e) { CambiarStatus(5); }
        private void btnCerrar_Click(object sender, EventArgs e) { Close(); }

        private void Editar(int? id)
        {
            // Sin tienda elegida no se abre el formulario.
            if (_conTienda)
            {
                var tienda = TiendaElegida();
                if (tienda == null || tienda.IdTienda == null) return;
            }

            // A new reservation gets the selected store. When tables carry no store, null is
            // passed.
            int? nueva = _conTienda ? TiendaElegida()?.IdTienda : null;
            using (FrmEditarReservacion frm = new FrmEditarReservacion(id, nueva))
                if (frm.ShowDialog(this) == DialogResult.OK)
                    // Tras guardar, se recarga y se resalta la reservación.
                    Cargar(frm.IdReservacionGuardada ?? id);
        }

        /// <summary>
        /// The new status is written whatever the current status is. After a success or a reported
        /// failure the grid is reloaded with the same row focused.
        /// </summary>
        private void CambiarStatus(int newStatus)
        {
            int? id = ReservacionSeleccionada();
            if (id == null) return;

            try
            {
                using (SqlConnection conn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(
                        "UPDATE dbo.Reservaciones SET Status=@s WHERE IdReservacion=@id", conn))
                    {
                        cmd.Parameters.Add("@s", SqlDbType.Int).Value = newStatus;
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id.Value;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // This reload runs even when the update failed, so the grid always shows what is
            // stored.
            Cargar(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Fill grid is added to Controls before the docked panels and the footer, so it is
        /// laid out last and takes only the space they leave.
        /// </summary>
        private void InitializeComponent()
        {
            pnlFiltros = new FlowLayoutPanel();
            lblTienda = new LabelControl();
            cboTienda = new ComboBoxEdit();
            lblFecha = new LabelControl();
            dteFiltro = new DateEdit();
            pnlBarra = new FlowLayoutPanel();
            btnNueva = new SimpleButton();
            btnEditar = new SimpleButton();
            btnConfirmar = new SimpleButton();
            btnNoShow = new SimpleButton();
            btnCancelarRes = new SimpleButton();
            btnCerrar = new SimpleButton();
            gridReservaciones = new DevExpress.XtraGrid.GridControl();
            viewReservaciones = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblPie = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteFiltro.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteFiltro.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridReservaciones).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewReservaciones).BeginInit();
            pnlFiltros.SuspendLayout();
            pnlBarra.SuspendLayout();
            SuspendLayout();
            //
            // pnlFiltros
            //
            pnlFiltros.AutoSize = true;
            pnlFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlFiltros.Controls.Add(lblTienda);
            pnlFiltros.Controls.Add(cboTienda);
            pnlFiltros.Controls.Add(lblFecha);
            pnlFiltros.Controls.Add(dteFiltro);
            pnlFiltros.Dock = DockStyle.Top;
            pnlFiltros.Location = new Point(0, 0);
            pnlFiltros.Name = "pnlFiltros";
            pnlFiltros.Padding = new Padding(6, 6, 6, 0);
            pnlFiltros.Size = new Size(900, 35);
            pnlFiltros.TabIndex = 0;
            //
            // lblTienda
            //
            lblTienda.Location = new Point(9, 14);
            lblTienda.Margin = new Padding(3, 8, 3, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.Size = new Size(38, 13);
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            //
            // cboTienda
            //
            cboTienda.Location = new Point(53, 11);
            cboTienda.Margin = new Padding(3, 5, 12, 4);
            cboTienda.Name = "cboTienda";
            cboTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTienda.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            cboTienda.Size = new Size(280, 20);
            cboTienda.TabIndex = 1;
            cboTienda.SelectedIndexChanged += new EventHandler(cboTienda_SelectedIndexChanged);
            //
            // lblFecha
            //
            lblFecha.Location = new Point(348, 14);
            lblFecha.Margin = new Padding(3, 8, 3, 3);
            lblFecha.Name = "lblFecha";
            lblFecha.Size = new Size(33, 13);
            lblFecha.TabIndex = 2;
            lblFecha.Text = "Fecha:";
            //
            // dteFiltro
            //
            dteFiltro.EditValue = null;
            dteFiltro.Location = new Point(387, 11);
            dteFiltro.Margin = new Padding(3, 5, 3, 4);
            dteFiltro.Name = "dteFiltro";
            dteFiltro.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteFiltro.Properties.CalendarTimeEditing = DefaultBoolean.False;
            dteFiltro.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteFiltro.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteFiltro.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dteFiltro.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteFiltro.Properties.EditFormat.FormatType = FormatType.DateTime;
            dteFiltro.Size = new Size(140, 20);
            dteFiltro.TabIndex = 3;
            dteFiltro.EditValueChanged += new EventHandler(dteFiltro_EditValueChanged);
            //
            // pnlBarra
            //
            pnlBarra.AutoSize = true;
            pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBarra.Controls.Add(btnNueva);
            pnlBarra.Controls.Add(btnEditar);
            pnlBarra.Controls.Add(btnConfirmar);
            pnlBarra.Controls.Add(btnNoShow);
            pnlBarra.Controls.Add(btnCancelarRes);
            pnlBarra.Controls.Add(btnCerrar);
            pnlBarra.Dock = DockStyle.Top;
            pnlBarra.Location = new Point(0, 35);
            pnlBarra.Name = "pnlBarra";
            pnlBarra.Padding = new Padding(6, 2, 6, 2);
            pnlBarra.Size = new Size(900, 42);
            pnlBarra.TabIndex = 1;
            //
            // btnNueva
            //
            btnNueva.Location = new Point(9, 5);
            btnNueva.Name = "btnNueva";
            btnNueva.Size = new Size(90, 32);
            btnNueva.TabIndex = 0;
            btnNueva.Text = "Nueva";
            btnNueva.Click += new EventHandler(btnNueva_Click);
            //
            // btnEditar
            //
            btnEditar.Location = new Point(105, 5);
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(90, 32);
            btnEditar.TabIndex = 1;
            btnEditar.Text = "Editar";
            btnEditar.Click += new EventHandler(btnEditar_Click);
            //
            // btnConfirmar
            //
            btnConfirmar.Location = new Point(201, 5);
            btnConfirmar.Name = "btnConfirmar";
            btnConfirmar.Size = new Size(90, 32);
            btnConfirmar.TabIndex = 2;
            btnConfirmar.Text = "Confirmar";
            btnConfirmar.Click += new EventHandler(btnConfirmar_Click);
            //
            // btnNoShow
            //
            btnNoShow.Location = new Point(297, 5);
            btnNoShow.Name = "btnNoShow";
            btnNoShow.Size = new Size(90, 32);
            btnNoShow.TabIndex = 3;
            btnNoShow.Text = "No-Show";
            btnNoShow.Click += new EventHandler(btnNoShow_Click);
            //
            // btnCancelarRes
            //
            btnCancelarRes.Location = new Point(393, 5);
            btnCancelarRes.Name = "btnCancelarRes";
            btnCancelarRes.Size = new Size(110, 32);
            btnCancelarRes.TabIndex = 4;
            btnCancelarRes.Text = "Cancelar res.";
            btnCancelarRes.Click += new EventHandler(btnCancelarRes_Click);
            //
            // btnCerrar
            //
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Location = new Point(509, 5);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(90, 32);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += new EventHandler(btnCerrar_Click);
            //
            // gridReservaciones
            //
            gridReservaciones.Dock = DockStyle.Fill;
            gridReservaciones.Location = new Point(0, 77);
            gridReservaciones.MainView = viewReservaciones;
            gridReservaciones.Name = "gridReservaciones";
            gridReservaciones.Size = new Size(900, 421);
            gridReservaciones.TabIndex = 2;
            gridReservaciones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewReservaciones });
            //
            // viewReservaciones
            //
            viewReservaciones.GridControl = gridReservaciones;
            viewReservaciones.Name = "viewReservaciones";
            viewReservaciones.OptionsBehavior.Editable = false;
            viewReservaciones.OptionsSelection.MultiSelect = false;
            viewReservaciones.OptionsView.ShowGroupPanel = false;
            viewReservaciones.DoubleClick += new EventHandler(viewReservaciones_DoubleClick);
            //
            // lblPie
            //
            lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Location = new Point(0, 498);
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(12, 6, 12, 8);
            lblPie.Size = new Size(900, 42);
            lblPie.TabIndex = 3;
            lblPie.Text = "Las reservaciones del día de la tienda elegida.";
            //
            // ReservacionesFrm
            //
            CancelButton = btnCerrar;
            ClientSize = new Size(900, 540);
            Controls.Add(gridReservaciones);
            Controls.Add(lblPie);
            Controls.Add(pnlBarra);
            Controls.Add(pnlFiltros);
            MinimumSize = new Size(520, 360);
            Name = "ReservacionesFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reservaciones";
            Load += new EventHandler(ReservacionesFrm_Load);
            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteFiltro.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteFiltro.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridReservaciones).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewReservaciones).EndInit();
            pnlFiltros.ResumeLayout(false);
            pnlFiltros.PerformLayout();
            pnlBarra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

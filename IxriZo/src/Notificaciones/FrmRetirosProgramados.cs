/*
 * Maintains the dbo.RetirosProgramados table from one window, with capture fields on top, a
 * read-only grid below and a status label at the bottom. On load it reads the store list first,
 * then the schedule list, and clears the capture fields. If either read fails, Save and Delete
 * stay disabled. Double-clicking a row copies its raw columns into the editors and sets
 * _idEdicion, which decides whether Guardar runs an UPDATE or an INSERT and which row Eliminar
 * deletes. Each successful write reloads the grid and clears the editors, which sets _idEdicion
 * back to 0.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Notificaciones
{
    /// <summary>
    /// Retiros de efectivo programados por hora, día de la semana y tienda.  El centro de
    /// notificaciones avisa cuando llega la hora.  Doble clic en la lista para editar uno.
    /// </summary>
    public sealed class FrmRetirosProgramados : XtraForm
    {
        /// <summary>
        /// Used both as the window caption and as the title of every message box this form shows.
        /// </summary>
        private const string Titulo = "Retiros Programados";

        // >0 editando un retiro existente; 0 capturando uno nuevo.
        private int _idEdicion;
        /// <summary>
        /// Becomes true only after Cargar fills the grid, and false again whenever a read fails.
        /// Guardar and Eliminar check it themselves, in addition to the button state set by
        /// HabilitarAcciones.
        /// </summary>
        private bool _listaLeida;

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpCaptura;
        private TableLayoutPanel tlpCeldaDescripcion;
        private LabelControl lblDescripcion;
        private TextEdit txtDescripcion;
        private TableLayoutPanel tlpCeldaHora;
        private LabelControl lblHora;
        private TextEdit txtHora;
        private TableLayoutPanel tlpCeldaDia;
        private LabelControl lblDia;
        private LookUpEdit lkpDia;
        private TableLayoutPanel tlpCeldaMonto;
        private LabelControl lblMonto;
        private SpinEdit spnMonto;
        private TableLayoutPanel tlpCeldaTienda;
        private LabelControl lblTienda;
        private LookUpEdit lkpTienda;
        private CheckEdit chkActivo;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnEliminar;
        private LabelControl lblAyuda;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colDescripcion;
        private DevExpress.XtraGrid.Columns.GridColumn colHora;
        private DevExpress.XtraGrid.Columns.GridColumn colDia;
        private DevExpress.XtraGrid.Columns.GridColumn colMonto;
        private DevExpress.XtraGrid.Columns.GridColumn colTienda;
        private DevExpress.XtraGrid.Columns.GridColumn colActivo;
        private LabelControl lblEstado;

        public FrmRetirosProgramados()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            TemaTouch.AccionPeligrosa(btnEliminar);
            lblAyuda.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblAyuda.Appearance.Options.UseForeColor = true;

            // This is a custom numeric format, so a monto of 1500 shows as $1,500.00, with the
            // separators taken from the current culture.
            colMonto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colMonto.DisplayFormat.FormatString = "$#,##0.00";

            lkpDia.Properties.DataSource = TablaDias();
            lkpDia.EditValue = 0;

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// Row Ids run 1 to 7 from Sunday to Saturday, which matches the DiaSemana CASE in Cargar.
        /// Id 0 means every day and is saved as NULL by Guardar.
        /// </summary>
        private static DataTable TablaDias()
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Nombre");
            tabla.Rows.Add(0, "Todos los días");
            string[] nombres = { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };
            for (int i = 0; i < 7; i++)
                tabla.Rows.Add(i + 1, nombres[i]);
            return tabla;
        }

        private void FrmRetirosProgramados_Load(object sender, EventArgs e)
        {
            // The stores must load before the schedule list. If they fail, Cargar is skipped, so
            // _listaLeida stays false and the buttons stay disabled.
            if (!CargarTiendas())
                return;
            Cargar();
            LimpiarForm();
        }

        private void btnNuevo_Click(object sender, EventArgs e)
        {
            LimpiarForm();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            Eliminar();
        }

        private void view_DoubleClick(object sender, EventArgs e)
        {
            CargarSeleccion();
        }

        /// <summary>
        /// Los botones de operación se prenden únicamente luego de una carga real de la base.
        /// </summary>
        private void HabilitarAcciones()
        {
            // Save and Delete share the one flag, so a failed read turns both off together.
            btnGuardar.Enabled = _listaLeida;
            btnEliminar.Enabled = _listaLeida;
        }

        private bool CargarTiendas()
        {
            try
            {
                using (SqlConnection conexion = SqlConnectionFactory.OpenNew())
                {
                    var tabla = new DataTable();
                    // This lookup data is also what lets CargarSeleccion show a store name from
                    // the row's raw IdTienda.
                    new SqlDataAdapter("SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre", conexion).Fill(tabla);
                    lkpTienda.Properties.DataSource = tabla;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // This mirrors the failure branch of Cargar. The grid is emptied and writes are
                // blocked so nothing can be saved against a list that was never read.
                _listaLeida = false;
                grid.DataSource = null;
                // ErroresUi.Mostrar returns a folio string, which the status label repeats so the
                // user can quote it.
                string folio = ErroresUi.Mostrar(this, "FrmRetirosProgramados.Tiendas", "No se pudo cargar la lista de tiendas.", ex, null);
                lblEstado.Text = "No se pudo consultar (folio " + folio + "). Mientras no se pueda leer, no se puede guardar ni eliminar: cierre la ventana y vuelva a abrirla.";
                HabilitarAcciones();
                return false;
            }
        }

        private void Cargar()
        {
            try
            {
                using (SqlConnection conexion = SqlConnectionFactory.OpenNew())
                {
                    var tabla = new DataTable();
                    new SqlDataAdapter(@"
SELECT r.IdRetiroProgramado, r.Descripcion,
       CONVERT(varchar(5), r.Hora, 108) AS Hora,
       CASE ISNULL(r.DiaSemana,0)
            WHEN 0 THEN N'Todos' WHEN 1 THEN N'Domingo' WHEN 2 THEN N'Lunes' WHEN 3 THEN N'Martes'
            WHEN 4 THEN N'Miércoles' WHEN 5 THEN N'Jueves' WHEN 6 THEN N'Viernes' WHEN 7 THEN N'Sábado' END AS Día,
       r.MontoSugerido AS Monto,
       ISNULL(t.Nombre, N'(Todas)') AS Tienda,
       CASE WHEN ISNULL(r.Activo,1)=1 THEN N'Sí' ELSE N'No' END AS Activo,
       r.DiaSemana, r.IdTienda, r.Activo AS ActivoBit
FROM dbo.RetirosProgramados r
LEFT JOIN dbo.Tiendas t ON t.IdTienda = r.IdTienda
ORDER BY r.Hora", conexion).Fill(tabla);
                    grid.DataSource = tabla;
                    view.BestFitColumns();
                    _listaLeida = true;
                    lblEstado.Text = tabla.Rows.Count == 0
                        ? "No hay retiros programados. Capture el primero arriba y presione Guardar."
                        : $"{tabla.Rows.Count} retiro(s) programado(s).";
                }
            }
            catch (Exception ex)
            {
                _listaLeida = false;
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmRetirosProgramados.Cargar", "No se pudieron consultar los retiros programados.", ex, null);
                lblEstado.Text = "No se pudo consultar (folio " + folio + "). Mientras no se pueda leer, no se puede guardar ni eliminar: cierre la ventana y vuelva a abrirla.";
            }
            finally
            {
                // This runs on success and on failure alike, so the button state always follows
                // the latest _listaLeida.
                HabilitarAcciones();
            }
        }

        private void LimpiarForm()
        {
            // Clearing _idEdicion makes the next Guardar insert a new row instead of updating the
            // one edited before.
            _idEdicion = 0;
            txtDescripcion.Text = "";
            txtHora.Text = "";
            lkpDia.EditValue = 0;
            spnMonto.Value = 0m;
            // A null value shows the lookup's NullText "(Todas)". Guardar then stores it as a NULL
            // IdTienda, which applies to every store.
            lkpTienda.EditValue = null;
            chkActivo.Checked = true;
            txtDescripcion.Focus();
        }

        private void CargarSeleccion()
        {
            // This returns null when no data row has focus, for example when the grid is empty,
            // and the editors are then left as they were.
            DataRow fila = view.GetFocusedDataRow();
            if (fila == null)
                return;

            _idEdicion = Convert.ToInt32(fila["IdRetiroProgramado"]);
            txtDescripcion.Text = fila["Descripcion"]?.ToString() ?? "";
            txtHora.Text = fila["Hora"]?.ToString() ?? "";
            lkpDia.EditValue = fila["DiaSemana"] == DBNull.Value ? 0 : Convert.ToInt32(fila["DiaSemana"]);
            spnMonto.Value = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
            lkpTienda.EditValue = fila["IdTienda"] == DBNull.Value ? null : (object)Convert.ToInt32(fila["IdTienda"]);
            // A NULL ActivoBit shows as checked, which matches the "Sí" text Cargar shows for the
            // same row.
            chkActivo.Checked = fila["ActivoBit"] == DBNull.Value || Convert.ToBoolean(fila["ActivoBit"]);
        }

        private void Guardar()
        {
            if (!_listaLeida)
                return;

            string descripcion = txtDescripcion.Text.Trim();
            if (string.IsNullOrWhiteSpace(descripcion))
            {
                XtraMessageBox.Show(this, "Capture la descripción del retiro.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtDescripcion.Focus();
                return;
            }

            // The mask limits input to HH:mm, so "14:30" parses to 14 h 30 min. Any other text,
            // empty included, stops the save here.
            if (!TimeSpan.TryParse(txtHora.Text.Trim(), out TimeSpan hora))
            {
                XtraMessageBox.Show(this, "La hora no es válida. Captúrela con el formato HH:mm (por ejemplo, 14:30).", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtHora.Focus();
                return;
            }

            int dia = lkpDia.EditValue == null ? 0 : Convert.ToInt32(lkpDia.EditValue);
            object diaSemana = dia == 0 ? DBNull.Value : (object)dia;
            object tienda = lkpTienda.EditValue == null || lkpTienda.EditValue == DBNull.Value
                ? DBNull.Value
                : (object)Convert.ToInt32(lkpTienda.EditValue);

            try
            {
                // _idEdicion > 0 chooses UPDATE, and only that branch adds @id. With 0, an INSERT
                // creates a new row.
                using (SqlConnection conexion = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(_idEdicion > 0
                    ? "UPDATE dbo.RetirosProgramados SET Descripcion=@d, Hora=@h, DiaSemana=@dia, MontoSugerido=@m, IdTienda=@t, Activo=@a WHERE IdRetiroProgramado=@id"
                    : "INSERT INTO dbo.RetirosProgramados (Descripcion, Hora, DiaSemana, MontoSugerido, IdTienda, Activo) VALUES (@d,@h,@dia,@m,@t,@a)", conexion))
                {
                    cmd.Parameters.AddWithValue("@d", descripcion);
                    // The time parameter is typed explicitly as SqlDbType.Time, so the TimeSpan is
                    // sent as a time of day.
                    cmd.Parameters.Add("@h", SqlDbType.Time).Value = hora;
                    cmd.Parameters.AddWithValue("@dia", diaSemana);
                    cmd.Parameters.AddWithValue("@m", spnMonto.Value);
                    cmd.Parameters.AddWithValue("@t", tienda);
                    cmd.Parameters.AddWithValue("@a", chkActivo.Checked ? 1 : 0);
                    if (_idEdicion > 0)
                        cmd.Parameters.AddWithValue("@id", _idEdicion);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRetirosProgramados.Guardar", "No se pudo guardar el retiro programado.", ex, null);
                // After a failure the method returns without reloading or clearing, so the
                // captured values stay on screen for another try.
                return;
            }

            Cargar();
            LimpiarForm();
        }

        private void Eliminar()
        {
            if (!_listaLeida)
                return;

            // The only way to set _idEdicion is a double-click on the list, so Delete needs an
            // explicit selection first.
            if (_idEdicion <= 0)
            {
                XtraMessageBox.Show(this, "Elija con doble clic, en la lista, el retiro que desea eliminar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (XtraMessageBox.Show(this, "¿Desea eliminar el retiro programado seleccionado?", Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                using (SqlConnection conexion = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("DELETE FROM dbo.RetirosProgramados WHERE IdRetiroProgramado=@id", conexion))
                {
                    cmd.Parameters.AddWithValue("@id", _idEdicion);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRetirosProgramados.Eliminar", "No se pudo eliminar el retiro programado.", ex, null);
                return;
            }

            // Reloading after the delete removes the row from the grid. LimpiarForm then resets
            // _idEdicion so the deleted Id cannot be reused.
            Cargar();
            LimpiarForm();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls that share a Dock edge are laid out last-added first. flpCaptura therefore sits
        /// at the very top with flpAcciones and lblAyuda below it, lblEstado sits at the bottom,
        /// and the grid fills what is left. Grid columns bind to the aliases in Cargar's SELECT,
        /// such as Día, Monto and Activo, so renaming an alias in the query means changing the
        /// matching FieldName.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpCaptura = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaDescripcion = new System.Windows.Forms.TableLayoutPanel();
            this.lblDescripcion = new DevExpress.XtraEditors.LabelControl();
            this.txtDescripcion = new DevExpress.XtraEditors.TextEdit();
            this.tlpCeldaHora = new System.Windows.Forms.TableLayoutPanel();
            this.lblHora = new DevExpress.XtraEditors.LabelControl();
            this.txtHora = new DevExpress.XtraEditors.TextEdit();
            this.tlpCeldaDia = new System.Windows.Forms.TableLayoutPanel();
            this.lblDia = new DevExpress.XtraEditors.LabelControl();
            this.lkpDia = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCeldaMonto = new System.Windows.Forms.TableLayoutPanel();
            this.lblMonto = new DevExpress.XtraEditors.LabelControl();
            this.spnMonto = new DevExpress.XtraEditors.SpinEdit();
            this.tlpCeldaTienda = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
            this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colHora = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDia = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colMonto = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colTienda = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colActivo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.flpCaptura.SuspendLayout();
            this.tlpCeldaDescripcion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDescripcion.Properties)).BeginInit();
            this.tlpCeldaHora.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtHora.Properties)).BeginInit();
            this.tlpCeldaDia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpDia.Properties)).BeginInit();
            this.tlpCeldaMonto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnMonto.Properties)).BeginInit();
            this.tlpCeldaTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
            this.flpAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            //
            // flpCaptura
            //
            this.flpCaptura.AutoSize = true;
            this.flpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCaptura.Controls.Add(this.tlpCeldaDescripcion);
            this.flpCaptura.Controls.Add(this.tlpCeldaHora);
            this.flpCaptura.Controls.Add(this.tlpCeldaDia);
            this.flpCaptura.Controls.Add(this.tlpCeldaMonto);
            this.flpCaptura.Controls.Add(this.tlpCeldaTienda);
            this.flpCaptura.Controls.Add(this.chkActivo);
            this.flpCaptura.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpCaptura.Name = "flpCaptura";
            this.flpCaptura.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            this.flpCaptura.TabIndex = 0;
            //
            // tlpCeldaDescripcion
            //
            this.tlpCeldaDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaDescripcion.AutoSize = true;
            this.tlpCeldaDescripcion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaDescripcion.ColumnCount = 2;
            this.tlpCeldaDescripcion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDescripcion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDescripcion.Controls.Add(this.lblDescripcion, 0, 0);
            this.tlpCeldaDescripcion.Controls.Add(this.txtDescripcion, 1, 0);
            this.tlpCeldaDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaDescripcion.Name = "tlpCeldaDescripcion";
            this.tlpCeldaDescripcion.RowCount = 1;
            this.tlpCeldaDescripcion.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDescripcion.TabIndex = 0;
            //
            // lblDescripcion
            //
            this.lblDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblDescripcion.Name = "lblDescripcion";
            this.lblDescripcion.TabIndex = 0;
            this.lblDescripcion.Text = "Descripción:";
            //
            // txtDescripcion
            //
            this.txtDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtDescripcion.Name = "txtDescripcion";
            this.txtDescripcion.Properties.MaxLength = 200;
            this.txtDescripcion.Properties.NullValuePrompt = "Por ejemplo: retiro de seguridad";
            this.txtDescripcion.Size = new System.Drawing.Size(300, 24);
            this.txtDescripcion.TabIndex = 1;
            //
            // tlpCeldaHora
            //
            this.tlpCeldaHora.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaHora.AutoSize = true;
            this.tlpCeldaHora.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaHora.ColumnCount = 2;
            this.tlpCeldaHora.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHora.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHora.Controls.Add(this.lblHora, 0, 0);
            this.tlpCeldaHora.Controls.Add(this.txtHora, 1, 0);
            this.tlpCeldaHora.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaHora.Name = "tlpCeldaHora";
            this.tlpCeldaHora.RowCount = 1;
            this.tlpCeldaHora.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHora.TabIndex = 1;
            //
            // lblHora
            //
            this.lblHora.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHora.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblHora.Name = "lblHora";
            this.lblHora.TabIndex = 0;
            this.lblHora.Text = "Hora:";
            //
            // txtHora
            //
            this.txtHora.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtHora.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtHora.Name = "txtHora";
            this.txtHora.Properties.Mask.EditMask = "([01]\\d|2[0-3]):[0-5]\\d";
            this.txtHora.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.RegEx;
            this.txtHora.Properties.NullValuePrompt = "HH:mm";
            this.txtHora.Size = new System.Drawing.Size(80, 24);
            this.txtHora.TabIndex = 1;
            //
            // tlpCeldaDia
            //
            this.tlpCeldaDia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaDia.AutoSize = true;
            this.tlpCeldaDia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaDia.ColumnCount = 2;
            this.tlpCeldaDia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDia.Controls.Add(this.lblDia, 0, 0);
            this.tlpCeldaDia.Controls.Add(this.lkpDia, 1, 0);
            this.tlpCeldaDia.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaDia.Name = "tlpCeldaDia";
            this.tlpCeldaDia.RowCount = 1;
            this.tlpCeldaDia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDia.TabIndex = 2;
            //
            // lblDia
            //
            this.lblDia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDia.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblDia.Name = "lblDia";
            this.lblDia.TabIndex = 0;
            this.lblDia.Text = "Día:";
            //
            // lkpDia
            //
            this.lkpDia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpDia.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpDia.Name = "lkpDia";
            this.lkpDia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpDia.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Día")});
            this.lkpDia.Properties.DisplayMember = "Nombre";
            this.lkpDia.Properties.NullText = "Todos los días";
            this.lkpDia.Properties.ShowHeader = false;
            this.lkpDia.Properties.ValueMember = "Id";
            this.lkpDia.Size = new System.Drawing.Size(150, 24);
            this.lkpDia.TabIndex = 1;
            //
            // tlpCeldaMonto
            //
            this.tlpCeldaMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaMonto.AutoSize = true;
            this.tlpCeldaMonto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaMonto.ColumnCount = 2;
            this.tlpCeldaMonto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaMonto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaMonto.Controls.Add(this.lblMonto, 0, 0);
            this.tlpCeldaMonto.Controls.Add(this.spnMonto, 1, 0);
            this.tlpCeldaMonto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaMonto.Name = "tlpCeldaMonto";
            this.tlpCeldaMonto.RowCount = 1;
            this.tlpCeldaMonto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaMonto.TabIndex = 3;
            //
            // lblMonto
            //
            this.lblMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblMonto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblMonto.Name = "lblMonto";
            this.lblMonto.TabIndex = 0;
            this.lblMonto.Text = "Monto sugerido:";
            //
            // spnMonto
            //
            this.spnMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnMonto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnMonto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnMonto.Name = "spnMonto";
            this.spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnMonto.Properties.DisplayFormat.FormatString = "n2";
            this.spnMonto.Properties.EditFormat.FormatString = "n2";
            this.spnMonto.Properties.IsFloatValue = true;
            this.spnMonto.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
            this.spnMonto.Size = new System.Drawing.Size(120, 24);
            this.spnMonto.TabIndex = 1;
            //
            // tlpCeldaTienda
            //
            this.tlpCeldaTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTienda.AutoSize = true;
            this.tlpCeldaTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTienda.ColumnCount = 2;
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.Controls.Add(this.lblTienda, 0, 0);
            this.tlpCeldaTienda.Controls.Add(this.lkpTienda, 1, 0);
            this.tlpCeldaTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTienda.Name = "tlpCeldaTienda";
            this.tlpCeldaTienda.RowCount = 1;
            this.tlpCeldaTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.TabIndex = 4;
            //
            // lblTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            //
            // lkpTienda
            //
            this.lkpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpTienda.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda")});
            this.lkpTienda.Properties.DisplayMember = "Nombre";
            this.lkpTienda.Properties.NullText = "(Todas)";
            this.lkpTienda.Properties.ShowHeader = false;
            this.lkpTienda.Properties.ValueMember = "Id";
            this.lkpTienda.Size = new System.Drawing.Size(180, 24);
            this.lkpTienda.TabIndex = 1;
            //
            // chkActivo
            //
            this.chkActivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkActivo.EditValue = true;
            this.chkActivo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.chkActivo.Name = "chkActivo";
            this.chkActivo.Properties.Caption = "Activo";
            this.chkActivo.Size = new System.Drawing.Size(80, 24);
            this.chkActivo.TabIndex = 5;
            //
            // flpAcciones
            //
            this.flpAcciones.AutoSize = true;
            this.flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpAcciones.Controls.Add(this.btnNuevo);
            this.flpAcciones.Controls.Add(this.btnGuardar);
            this.flpAcciones.Controls.Add(this.btnEliminar);
            this.flpAcciones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpAcciones.Name = "flpAcciones";
            this.flpAcciones.Padding = new System.Windows.Forms.Padding(6, 0, 6, 2);
            this.flpAcciones.TabIndex = 1;
            //
            // btnNuevo
            //
            this.btnNuevo.Name = "btnNuevo";
            this.btnNuevo.Size = new System.Drawing.Size(100, 30);
            this.btnNuevo.TabIndex = 0;
            this.btnNuevo.Text = "Nuevo";
            this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);
            //
            // btnGuardar
            //
            this.btnGuardar.Enabled = false;
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(110, 30);
            this.btnGuardar.TabIndex = 1;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            //
            // btnEliminar
            //
            this.btnEliminar.Enabled = false;
            this.btnEliminar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(100, 30);
            this.btnEliminar.TabIndex = 2;
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            //
            // lblAyuda
            //
            this.lblAyuda.Appearance.FontSizeDelta = -1;
            this.lblAyuda.Appearance.Options.UseFont = true;
            this.lblAyuda.Appearance.Options.UseTextOptions = true;
            this.lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAyuda.Name = "lblAyuda";
            this.lblAyuda.Padding = new System.Windows.Forms.Padding(10, 2, 10, 6);
            this.lblAyuda.TabIndex = 2;
            this.lblAyuda.Text = "Haga doble clic en un retiro de la lista para editarlo. «Día» es el día de la semana en que se avisa («Todos los días» avisa a diario) y la tienda vacía aplica a todas. El centro de notificaciones avisa cuando llega la hora.";
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 3;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.view });
            //
            // view
            //
            this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.colDescripcion,
                this.colHora,
                this.colDia,
                this.colMonto,
                this.colTienda,
                this.colActivo});
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowGroupPanel = false;
            this.view.DoubleClick += new System.EventHandler(this.view_DoubleClick);
            //
            // colDescripcion
            //
            this.colDescripcion.Caption = "Descripción";
            this.colDescripcion.FieldName = "Descripcion";
            this.colDescripcion.Name = "colDescripcion";
            this.colDescripcion.Visible = true;
            this.colDescripcion.VisibleIndex = 0;
            this.colDescripcion.Width = 240;
            //
            // colHora
            //
            this.colHora.Caption = "Hora";
            this.colHora.FieldName = "Hora";
            this.colHora.Name = "colHora";
            this.colHora.Visible = true;
            this.colHora.VisibleIndex = 1;
            this.colHora.Width = 70;
            //
            // colDia
            //
            this.colDia.Caption = "Día";
            this.colDia.FieldName = "Día";
            this.colDia.Name = "colDia";
            this.colDia.Visible = true;
            this.colDia.VisibleIndex = 2;
            this.colDia.Width = 100;
            //
            // colMonto
            //
            this.colMonto.Caption = "Monto sugerido";
            this.colMonto.FieldName = "Monto";
            this.colMonto.Name = "colMonto";
            this.colMonto.Visible = true;
            this.colMonto.VisibleIndex = 3;
            this.colMonto.Width = 110;
            //
            // colTienda
            //
            this.colTienda.Caption = "Tienda";
            this.colTienda.FieldName = "Tienda";
            this.colTienda.Name = "colTienda";
            this.colTienda.Visible = true;
            this.colTienda.VisibleIndex = 4;
            this.colTienda.Width = 150;
            //
            // colActivo
            //
            this.colActivo.Caption = "Activo";
            this.colActivo.FieldName = "Activo";
            this.colActivo.Name = "colActivo";
            this.colActivo.Visible = true;
            this.colActivo.VisibleIndex = 5;
            this.colActivo.Width = 60;
            //
            // lblEstado
            //
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblEstado.TabIndex = 4;
            this.lblEstado.Text = "Consultando los retiros programados…";
            //
            // FrmRetirosProgramados
            //
            this.ClientSize = new System.Drawing.Size(804, 481);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.lblAyuda);
            this.Controls.Add(this.flpAcciones);
            this.Controls.Add(this.flpCaptura);
            this.MinimumSize = new System.Drawing.Size(640, 420);
            this.Name = "FrmRetirosProgramados";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmRetirosProgramados_Load);
            this.flpCaptura.ResumeLayout(false);
            this.flpCaptura.PerformLayout();
            this.tlpCeldaDescripcion.ResumeLayout(false);
            this.tlpCeldaDescripcion.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDescripcion.Properties)).EndInit();
            this.tlpCeldaHora.ResumeLayout(false);
            this.tlpCeldaHora.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtHora.Properties)).EndInit();
            this.tlpCeldaDia.ResumeLayout(false);
            this.tlpCeldaDia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpDia.Properties)).EndInit();
            this.tlpCeldaMonto.ResumeLayout(false);
            this.tlpCeldaMonto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnMonto.Properties)).EndInit();
            this.tlpCeldaTienda.ResumeLayout(false);
            this.tlpCeldaTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
            this.flpAcciones.ResumeLayout(false);
            this.flpAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

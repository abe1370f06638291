/*
 * Loads, edits and saves the production accounting setup, and browses the journal entries
 * ("pólizas") it generated along with their lines ("partidas"). The setup covers an on/off flag,
 * five account codes, a WIP flag and a WIP warehouse. On load the form reads the stored setup;
 * only a clean read sets _configLeida, which enables saving and lets the warehouse list load.
 * Guardar saves the flag and accounts first, then the WIP part. Buscar runs the entry query on a
 * worker thread behind the _consultando flag. Each selection in the entry grid loads that entry's
 * lines synchronously, and DataBindingComplete formats the columns after every bind.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Catálogo «Contabilidad (cuentas / pólizas)»: mapeo de cuentas contables de producción + consulta de pólizas generadas.
    /// Guardar exige el permiso FUNC_CONT_CONFIG_CUENTAS. El botón de guardar queda deshabilitado hasta cargar,
    /// y si la configuración no se pudo leer, no se guarda: se escribiría en blanco.
    /// </summary>
    public sealed class FrmCuentasProduccion : XtraForm
    {
        /// <summary>
        /// Becomes true only when CargarConfiguracion finishes without throwing. Both the Guardar
        /// button and Guardar itself check it, so a failed read can never lead to saving the empty
        /// text boxes over the stored accounts.
        /// </summary>
        private bool _configLeida;

        /// <summary>
        /// Stays true from the start of a CargarPolizas query until its finally block, so a second
        /// Buscar click cannot start an overlapping query.
        /// </summary>
        private bool _consultando;

        private const string Titulo = "Contabilidad (cuentas / pólizas)";
        /// <summary>
        /// Restored on btnBuscar after a query, because the button shows "Consultando…" while the
        /// query runs.
        /// </summary>
        private const string TextoBuscar = "Buscar";
        /// <summary>
        /// Shared by the initial partidas label, the clearing step before a new query and the
        /// empty-selection path of CargarPartidas, so all three read the same.
        /// </summary>
        private const string TextoSinPartidas = "Elija una póliza para ver sus partidas.";

        private IContainer components;
        private GroupControl grpCuentas;
        private TableLayoutPanel tlpCuentas;
        private CheckEdit chkHabilitado;
        private LabelControl lblPT;
        private TextEdit txtPT;
        private LabelControl lblLadoPT;
        private LabelControl lblMP;
        private TextEdit txtMP;
        private LabelControl lblLadoMP;
        private LabelControl lblMO;
        private TextEdit txtMO;
        private LabelControl lblLadoMO;
        private LabelControl lblGIF;
        private TextEdit txtGIF;
        private LabelControl lblLadoGIF;
        private LabelControl lblSub;
        private TextEdit txtSub;
        private LabelControl lblLadoSub;
        private CheckEdit chkWip;
        private LabelControl lblWipAlmacen;
        private LookUpEdit luWipAlmacen;
        private SimpleButton btnGuardar;
        private TableLayoutPanel tlpCuerpo;
        private GroupControl grpPolizas;
        private DataGridView gridPolizas;
        private LabelControl lblEstadoPolizas;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaDesde;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private TableLayoutPanel tlpCeldaHasta;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private SimpleButton btnBuscar;
        private GroupControl grpPartidas;
        private DataGridView gridPartidas;
        private LabelControl lblEstadoPartidas;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCerrar;

        public FrmCuentasProduccion()
        {
            // The controls must exist before ConfigurarUi sets their values and appearance.
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The default period runs from one month back to today. For example, on 15/03 it is
            // 15/02 to 15/03. AddMonths clamps to the end of the month, so 31/03 gives 28/02 or
            // 29/02.
            DateTime hoy = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = hoy.AddMonths(-1);
            dtHasta.EditValue = hoy;
            // Only the side labels showing "cargo" or "abono" are dimmed; the account captions
            // keep the normal color.
            foreach (LabelControl ladoCuenta in new[] { lblLadoPT, lblLadoMP, lblLadoMO, lblLadoGIF, lblLadoSub })
            {
                ladoCuenta.Appearance.ForeColor = TemaTouch.TextoTenue;
                ladoCuenta.Appearance.Options.UseForeColor = true;
            }

            TemaTouch.AccionPrincipal(btnGuardar);
            UiReflujo.ScrollCuandoNoCabe(this, 300);
        }

        private void FrmCuentasProduccion_Load(object sender, EventArgs e)
        {
            try
            {
                CargarConfiguracion();
                _configLeida = true;
            }
            catch (Exception ex)
            {
                _configLeida = false;
                ErroresUi.Mostrar(
                    this,
                    "FrmCuentasProduccion.Load",
                    "No se pudo leer la configuración contable de producción. Mientras no se pueda leer, no se puede guardar: se escribiría en blanco sobre las cuentas que ya existen.",
                    ex,
                    null
                );
            }
            finally
            {
                // This runs on success and on failure, so the button ends up matching _configLeida
                // either way.
                btnGuardar.Enabled = _configLeida;
            }

            // Warehouses are loaded only after a clean read. A warehouse failure is only reported
            // and leaves saving enabled, with the WIP selector empty.
            if (!_configLeida)
                return;
            try
            {
                CargarAlmacenes();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(
                    this,
                    "FrmCuentasProduccion.Almacenes",
                    "No se pudo cargar la lista de almacenes para el inventario en proceso.",
                    ex,
                    null
                );
            }
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private void btnBuscar_Click(object sender, EventArgs e)
        {
            CargarPolizas();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>Al cambiar la selección se recargan las partidas; <see cref="CargarPartidas"/> limpia el grid si no hay póliza seleccionada.</summary>
        private void gridPolizas_SelectionChanged(object sender, EventArgs e)
        {
            CargarPartidas();
        }

        /// <summary>Se oculta IdPoliza y los totales se muestran como dinero con encabezados legibles.</summary>
        private void gridPolizas_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // The name indexer returns null when the bound table has no such column, hence the
            // check.
            DataGridViewColumn idCol = gridPolizas.Columns["IdPoliza"];
            if (idCol != null)
                idCol.Visible = false;
            Dinero(gridPolizas, "TotalCargos", "Cargos");
            Dinero(gridPolizas, "TotalAbonos", "Abonos");
        }

        /// <summary>Se oculta IdPartida y Cargo / Abono se muestran como dinero.</summary>
        private void gridPartidas_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            DataGridViewColumn idCol = gridPartidas.Columns["IdPartida"];
            if (idCol != null)
                idCol.Visible = false;
            Dinero(gridPartidas, "Cargo", null);
            Dinero(gridPartidas, "Abono", null);
        }

        /// <summary>Formatea una columna numérica del grid como dinero (siempre, no solo positivos) y la alinea a la derecha.</summary>
        private static void Dinero(DataGridView g, string campo, string encabezado)
        {
            DataGridViewColumn col = g.Columns[campo];
            if (col == null)
                return;
            // This single-section format also covers negatives. With comma grouping and a dot
            // decimal, 1234.5 shows as "$1,234.50" and -1234.5 as "-$1,234.50".
            col.DefaultCellStyle.Format = "$#,##0.00";
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // A null header leaves the column's own name as its caption, which is how the partidas
            // grid uses it.
            if (encabezado != null)
                col.HeaderText = encabezado;
        }

        /// <summary>Llena el selector del almacén de proceso (WIP) con los almacenes activos.</summary>
        private void CargarAlmacenes()
        {
            DataTable almacenes = new DataTable();
            // Connection, command and adapter are all disposed before the table is handed to the
            // lookup.
            using (SqlConnection cn = SqlConnectionFactory.OpenNew("CargarAlmacenes", "C:\\ixrizo-inst\\IxriZo\\Produccion\\FrmCuentasProduccion.cs"))
            using (
                SqlCommand cmd = new SqlCommand(
                    "SELECT IdAlmacen, ISNULL(NULLIF(Nombre,''), ISNULL(Descripcion,CAST(IdAlmacen AS NVARCHAR))) AS Nombre FROM dbo.Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                    cn
                )
            )
            using (SqlDataAdapter ad = new SqlDataAdapter(cmd))
                ad.Fill(almacenes);
            luWipAlmacen.Properties.DataSource = almacenes;
        }

        /// <summary>
        /// Any exception here propagates to the Load handler, which then keeps saving disabled.
        /// </summary>
        private void CargarConfiguracion()
        {
            // The flag and the five accounts come from ProduccionContabilidadService. The WIP
            // settings come as plain text from ConfigService globals.
            chkHabilitado.Checked = ProduccionContabilidadService.Habilitada();
            var c = ProduccionContabilidadService.LeerCuentas();
            txtPT.Text = c.ProductoTerminado;
            txtMP.Text = c.MateriaPrima;
            txtMO.Text = c.ManoObra;
            txtGIF.Text = c.Indirectos;
            txtSub.Text = c.Subproductos;

            // Estos globales son texto: si no se cargan aqui, guardar resetearia USAR_WIP a false.
            var cfg = new Configuracion.ConfigService();
            string usarWip = cfg.GetGlobal("PROD_USAR_WIP").Trim();
            // Only "TRUE" (in any case) or "1" checks the box, after trimming. "yes", "0" or empty
            // text leave it unchecked.
            chkWip.Checked = string.Equals(usarWip, "TRUE", StringComparison.OrdinalIgnoreCase) || usarWip == "1";
            int idAlmMp;
            // Only a positive integer selects a warehouse. "0", "-3" or "abc" give null, so the
            // lookup shows "(Seleccione)".
            luWipAlmacen.EditValue =
                int.TryParse(cfg.GetGlobal("PROD_ALMACEN_WIP").Trim(), out idAlmMp) && idAlmMp > 0 ? idAlmMp : (object)null;
        }

        /// <summary>Guard por permiso propio. El RBAC es el control real, no este guard UI.</summary>
        private void Guardar()
        {
            // This check still applies even though the button is disabled, in case Guardar is
            // reached some other way.
            if (!_configLeida)
                return;
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "Configurar cuentas de producción"))
                return;
            try
            {
                // Texts are trimmed, so a code typed with surrounding spaces is saved without
                // them, and an all-space field is saved as empty.
                var cuentas = new Core.Produccion.CuentasProduccion(
                    txtPT.Text.Trim(),
                    txtMP.Text.Trim(),
                    txtMO.Text.Trim(),
                    txtGIF.Text.Trim(),
                    txtSub.Text.Trim()
                );
                // The flag and accounts are written before the WIP check below. If that check
                // fails, they stay saved and only the WIP settings keep their previous values.
                ProduccionContabilidadService.GuardarConfiguracion(chkHabilitado.Checked, cuentas);

                // A cleared lookup (null or DBNull) becomes 0, which the check below treats as "no
                // warehouse".
                int idAlmWip = luWipAlmacen.EditValue == null || luWipAlmacen.EditValue == DBNull.Value ? 0 : Convert.ToInt32(luWipAlmacen.EditValue);
                // El WIP sin almacén de proceso no puede operar: se avisa y no se guarda la parte del WIP.
                if (chkWip.Checked && idAlmWip <= 0)
                {
                    XtraMessageBox.Show(
                        this,
                        "Para usar el inventario en proceso (WIP) debe seleccionar el almacén de proceso.",
                        Titulo,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    return;
                }
                // If this throws, the catch reports it, but the accounts saved above are not
                // rolled back.
                ProduccionOrdenService.GuardarConfigWip(chkWip.Checked, idAlmWip);

                // The wording of the message depends on CuentasMinimasOk, evaluated on the same
                // trimmed values that were just saved.
                XtraMessageBox.Show(
                    this,
                    ProduccionContabilidadService.CuentasMinimasOk(cuentas)
                        ? "Configuración guardada. Las próximas órdenes aplicadas generarán póliza."
                        : "Configuración guardada. Faltan cuentas mínimas (producto terminado y materia prima): no se generará póliza hasta capturarlas.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCuentasProduccion.Guardar", "No se pudo guardar la configuración contable de producción.", ex, null);
            }
        }

        /// <summary>Lista pólizas del periodo (dtDesde..dtHasta inclusive). Consulta off-UI-thread, guard _consultando, cursor de espera.</summary>
        private async void CargarPolizas()
        {
            if (_consultando)
                return;
            // A cleared DateEdit does not hold a DateTime, so either empty date stops the search
            // with a message.
            if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Buscar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (hasta.Date < desde.Date)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Buscar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The times are stripped and the values copied into locals, so the worker lambda never
            // reads the editors off the UI thread.
            DateTime inicio = desde.Date;
            DateTime fin = hasta.Date;
            _consultando = true;
            btnBuscar.Enabled = false;
            btnBuscar.Text = "Consultando…";
            lblEstadoPolizas.Text = "Consultando…";
            // Un estado viejo en el grid de partidas se leería como si correspondiera a una consulta nueva en curso.
            gridPartidas.DataSource = null;
            lblEstadoPartidas.Text = TextoSinPartidas;
            UseWaitCursor = true;
            try
            {
                // The await resumes on the form's UI context, so the grid and labels below are set
                // from the UI thread.
                DataTable dt = await Task.Run(() => ProduccionContabilidadService.ObtenerPolizas(inicio, fin));
                // If the form was closed while the query ran, the result is dropped rather than
                // bound to disposed controls.
                if (IsDisposed)
                    return;
                // Any SelectionChanged raised by this bind goes through CargarPartidas, which
                // loads lines for whatever row becomes current.
                gridPolizas.DataSource = dt;
                lblEstadoPolizas.Text =
                    dt.Rows.Count == 0
                        ? "No hay pólizas de producción en el periodo elegido."
                        : $"{dt.Rows.Count:n0} póliza(s) del {inicio:dd/MM/yyyy} al {fin:dd/MM/yyyy}. Elija una para ver sus partidas.";
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;
                // On failure the grid is cleared, and the folio returned by ErroresUi goes into
                // the label so the user can cite it.
                gridPolizas.DataSource = null;
                string folio = ErroresUi.Mostrar(
                    this,
                    "FrmCuentasProduccion.Polizas",
                    "No se pudieron consultar las pólizas de producción del periodo.",
                    ex,
                    $"desde {inicio:yyyy-MM-dd} hasta {fin:yyyy-MM-dd}"
                );
                lblEstadoPolizas.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Buscar.";
            }
            finally
            {
                // The flag is reset even when the form is disposed. The controls are touched only
                // while they still exist.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnBuscar.Text = TextoBuscar;
                    btnBuscar.Enabled = true;
                }
            }
        }

        private void CargarPartidas()
        {
            // This covers no current row and an unbound grid (for example, after a failed query).
            // In both cases the lines grid is cleared.
            if (gridPolizas.CurrentRow?.DataBoundItem is not DataRowView vista)
            {
                gridPartidas.DataSource = null;
                lblEstadoPartidas.Text = TextoSinPartidas;
                return;
            }
            // The id comes from the IdPoliza column of the bound row, so the table from
            // ObtenerPolizas must include it, even though the grid hides it.
            int idPoliza = Convert.ToInt32(vista.Row["IdPoliza"]);
            try
            {
                // This runs on the UI thread, so each selection change waits for this query to
                // finish.
                DataTable dt = ProduccionContabilidadService.ObtenerPartidas(idPoliza);
                gridPartidas.DataSource = dt;
                lblEstadoPartidas.Text = dt.Rows.Count == 0 ? "La póliza elegida no tiene partidas." : $"{dt.Rows.Count:n0} partida(s) de la póliza elegida.";
            }
            catch (Exception ex)
            {
                gridPartidas.DataSource = null;
                string folio = ErroresUi.Mostrar(
                    this,
                    "FrmCuentasProduccion.Partidas",
                    "No se pudieron consultar las partidas de la póliza.",
                    ex,
                    $"IdPoliza={idPoliza}"
                );
                lblEstadoPartidas.Text = "No se pudo consultar (folio " + folio + ").";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking follows reverse order of addition. flpBotones (bottom) and grpCuentas (top) are
        /// placed first, and tlpCuerpo fills the rest, split 55/45 between entries and lines.
        /// Inside grpPolizas, the grid fills what the filter bar and status label leave. The entry
        /// grid allows one full-row selection, so one entry is current at a time. btnGuardar starts
        /// disabled and is enabled only by Load.
        /// </summary>
        private void InitializeComponent()
        {
            grpCuentas = new GroupControl();
            tlpCuentas = new TableLayoutPanel();
            chkHabilitado = new CheckEdit();
            lblPT = new LabelControl();
            txtPT = new TextEdit();
            lblLadoPT = new LabelControl();
            lblMP = new LabelControl();
            txtMP = new TextEdit();
            lblLadoMP = new LabelControl();
            lblMO = new LabelControl();
            txtMO = new TextEdit();
            lblLadoMO = new LabelControl();
            lblGIF = new LabelControl();
            txtGIF = new TextEdit();
            lblLadoGIF = new LabelControl();
            lblSub = new LabelControl();
            txtSub = new TextEdit();
            lblLadoSub = new LabelControl();
            chkWip = new CheckEdit();
            lblWipAlmacen = new LabelControl();
            luWipAlmacen = new LookUpEdit();
            btnGuardar = new SimpleButton();
            tlpCuerpo = new TableLayoutPanel();
            grpPolizas = new GroupControl();
            gridPolizas = new DataGridView();
            lblEstadoPolizas = new LabelControl();
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            tlpCeldaHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            btnBuscar = new SimpleButton();
            grpPartidas = new GroupControl();
            gridPartidas = new DataGridView();
            lblEstadoPartidas = new LabelControl();
            flpBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            ((ISupportInitialize)grpCuentas).BeginInit();
            grpCuentas.SuspendLayout();
            tlpCuentas.SuspendLayout();
            ((ISupportInitialize)chkHabilitado.Properties).BeginInit();
            ((ISupportInitialize)txtPT.Properties).BeginInit();
            ((ISupportInitialize)txtMP.Properties).BeginInit();
            ((ISupportInitialize)txtMO.Properties).BeginInit();
            ((ISupportInitialize)txtGIF.Properties).BeginInit();
            ((ISupportInitialize)txtSub.Properties).BeginInit();
            ((ISupportInitialize)chkWip.Properties).BeginInit();
            ((ISupportInitialize)luWipAlmacen.Properties).BeginInit();
            tlpCuerpo.SuspendLayout();
            ((ISupportInitialize)grpPolizas).BeginInit();
            grpPolizas.SuspendLayout();
            ((ISupportInitialize)gridPolizas).BeginInit();
            flpFiltros.SuspendLayout();
            tlpCeldaDesde.SuspendLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpCeldaHasta.SuspendLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtHasta.Properties).BeginInit();
            ((ISupportInitialize)grpPartidas).BeginInit();
            grpPartidas.SuspendLayout();
            ((ISupportInitialize)gridPartidas).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // grpCuentas
            //
            grpCuentas.Controls.Add(tlpCuentas);
            grpCuentas.Dock = DockStyle.Top;
            grpCuentas.Name = "grpCuentas";
            grpCuentas.Size = new Size(900, 300);
            grpCuentas.TabIndex = 1;
            grpCuentas.Text = "Mapeo de cuentas contables";
            //
            // tlpCuentas
            //
            tlpCuentas.ColumnCount = 3;
            tlpCuentas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCuentas.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            tlpCuentas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCuentas.Controls.Add(chkHabilitado, 0, 0);
            tlpCuentas.Controls.Add(lblPT, 0, 1);
            tlpCuentas.Controls.Add(txtPT, 1, 1);
            tlpCuentas.Controls.Add(lblLadoPT, 2, 1);
            tlpCuentas.Controls.Add(lblMP, 0, 2);
            tlpCuentas.Controls.Add(txtMP, 1, 2);
            tlpCuentas.Controls.Add(lblLadoMP, 2, 2);
            tlpCuentas.Controls.Add(lblMO, 0, 3);
            tlpCuentas.Controls.Add(txtMO, 1, 3);
            tlpCuentas.Controls.Add(lblLadoMO, 2, 3);
            tlpCuentas.Controls.Add(lblGIF, 0, 4);
            tlpCuentas.Controls.Add(txtGIF, 1, 4);
            tlpCuentas.Controls.Add(lblLadoGIF, 2, 4);
            tlpCuentas.Controls.Add(lblSub, 0, 5);
            tlpCuentas.Controls.Add(txtSub, 1, 5);
            tlpCuentas.Controls.Add(lblLadoSub, 2, 5);
            tlpCuentas.Controls.Add(chkWip, 0, 6);
            tlpCuentas.Controls.Add(lblWipAlmacen, 0, 7);
            tlpCuentas.Controls.Add(luWipAlmacen, 1, 7);
            tlpCuentas.Controls.Add(btnGuardar, 1, 8);
            tlpCuentas.Dock = DockStyle.Fill;
            tlpCuentas.Name = "tlpCuentas";
            tlpCuentas.Padding = new Padding(6, 2, 6, 2);
            tlpCuentas.RowCount = 9;
            for (int i = 0; i < 9; i++)
                tlpCuentas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuentas.TabIndex = 0;
            //
            // chkHabilitado
            //
            tlpCuentas.SetColumnSpan(chkHabilitado, 3);
            chkHabilitado.Dock = DockStyle.Fill;
            chkHabilitado.Name = "chkHabilitado";
            chkHabilitado.Properties.Caption = "Generar póliza al aplicar órdenes";
            chkHabilitado.TabIndex = 0;
            //
            // lblPT
            //
            lblPT.Anchor = AnchorStyles.Left;
            lblPT.Margin = new Padding(3, 3, 8, 3);
            lblPT.Name = "lblPT";
            lblPT.TabIndex = 1;
            lblPT.Text = "Producto terminado:";
            //
            // txtPT
            //
            txtPT.Dock = DockStyle.Fill;
            txtPT.Name = "txtPT";
            txtPT.TabIndex = 2;
            //
            // lblLadoPT
            //
            lblLadoPT.Anchor = AnchorStyles.Left;
            lblLadoPT.Margin = new Padding(8, 3, 3, 3);
            lblLadoPT.Name = "lblLadoPT";
            lblLadoPT.TabIndex = 3;
            lblLadoPT.Text = "cargo";
            //
            // lblMP
            //
            lblMP.Anchor = AnchorStyles.Left;
            lblMP.Margin = new Padding(3, 3, 8, 3);
            lblMP.Name = "lblMP";
            lblMP.TabIndex = 4;
            lblMP.Text = "Materia prima:";
            //
            // txtMP
            //
            txtMP.Dock = DockStyle.Fill;
            txtMP.Name = "txtMP";
            txtMP.TabIndex = 5;
            //
            // lblLadoMP
            //
            lblLadoMP.Anchor = AnchorStyles.Left;
            lblLadoMP.Margin = new Padding(8, 3, 3, 3);
            lblLadoMP.Name = "lblLadoMP";
            lblLadoMP.TabIndex = 6;
            lblLadoMP.Text = "abono";
            //
            // lblMO
            //
            lblMO.Anchor = AnchorStyles.Left;
            lblMO.Margin = new Padding(3, 3, 8, 3);
            lblMO.Name = "lblMO";
            lblMO.TabIndex = 7;
            lblMO.Text = "Mano de obra:";
            //
            // txtMO
            //
            txtMO.Dock = DockStyle.Fill;
            txtMO.Name = "txtMO";
            txtMO.TabIndex = 8;
            //
            // lblLadoMO
            //
            lblLadoMO.Anchor = AnchorStyles.Left;
            lblLadoMO.Margin = new Padding(8, 3, 3, 3);
            lblLadoMO.Name = "lblLadoMO";
            lblLadoMO.TabIndex = 9;
            lblLadoMO.Text = "abono";
            //
            // lblGIF
            //
            lblGIF.Anchor = AnchorStyles.Left;
            lblGIF.Margin = new Padding(3, 3, 8, 3);
            lblGIF.Name = "lblGIF";
            lblGIF.TabIndex = 10;
            lblGIF.Text = "Gastos indirectos:";
            //
            // txtGIF
            //
            txtGIF.Dock = DockStyle.Fill;
            txtGIF.Name = "txtGIF";
            txtGIF.TabIndex = 11;
            //
            // lblLadoGIF
            //
            lblLadoGIF.Anchor = AnchorStyles.Left;
            lblLadoGIF.Margin = new Padding(8, 3, 3, 3);
            lblLadoGIF.Name = "lblLadoGIF";
            lblLadoGIF.TabIndex = 12;
            lblLadoGIF.Text = "abono";
            //
            // lblSub
            //
            lblSub.Anchor = AnchorStyles.Left;
            lblSub.Margin = new Padding(3, 3, 8, 3);
            lblSub.Name = "lblSub";
            lblSub.TabIndex = 13;
            lblSub.Text = "Subproductos:";
            //
            // txtSub
            //
            txtSub.Dock = DockStyle.Fill;
            txtSub.Name = "txtSub";
            txtSub.TabIndex = 14;
            //
            // lblLadoSub
            //
            lblLadoSub.Anchor = AnchorStyles.Left;
            lblLadoSub.Margin = new Padding(8, 3, 3, 3);
            lblLadoSub.Name = "lblLadoSub";
            lblLadoSub.TabIndex = 15;
            lblLadoSub.Text = "cargo (opcional)";
            //
            // chkWip
            //
            tlpCuentas.SetColumnSpan(chkWip, 3);
            chkWip.Dock = DockStyle.Fill;
            chkWip.Name = "chkWip";
            chkWip.Properties.Caption = "Usar inventario en proceso (WIP)";
            chkWip.TabIndex = 16;
            //
            // lblWipAlmacen
            //
            lblWipAlmacen.Anchor = AnchorStyles.Left;
            lblWipAlmacen.Margin = new Padding(3, 3, 8, 3);
            lblWipAlmacen.Name = "lblWipAlmacen";
            lblWipAlmacen.TabIndex = 17;
            lblWipAlmacen.Text = "Almacén de proceso:";
            //
            // luWipAlmacen
            //
            tlpCuentas.SetColumnSpan(luWipAlmacen, 2);
            luWipAlmacen.Dock = DockStyle.Fill;
            luWipAlmacen.Name = "luWipAlmacen";
            luWipAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            luWipAlmacen.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Almacén") });
            luWipAlmacen.Properties.DisplayMember = "Nombre";
            luWipAlmacen.Properties.NullText = "(Seleccione)";
            luWipAlmacen.Properties.ValueMember = "IdAlmacen";
            luWipAlmacen.TabIndex = 18;
            //
            // btnGuardar
            //
            tlpCuentas.SetColumnSpan(btnGuardar, 2);
            btnGuardar.Enabled = false;
            btnGuardar.Margin = new Padding(3, 6, 3, 3);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(180, 30);
            btnGuardar.TabIndex = 19;
            btnGuardar.Text = "Guardar configuración";
            btnGuardar.Click += btnGuardar_Click;
            //
            // tlpCuerpo
            //
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCuerpo.Controls.Add(grpPolizas, 0, 0);
            tlpCuerpo.Controls.Add(grpPartidas, 0, 1);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.RowCount = 2;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            tlpCuerpo.TabIndex = 0;
            //
            // grpPolizas
            //
            grpPolizas.Controls.Add(gridPolizas);
            grpPolizas.Controls.Add(lblEstadoPolizas);
            grpPolizas.Controls.Add(flpFiltros);
            grpPolizas.Dock = DockStyle.Fill;
            grpPolizas.Name = "grpPolizas";
            grpPolizas.TabIndex = 0;
            grpPolizas.Text = "Pólizas generadas";
            //
            // gridPolizas
            //
            gridPolizas.AllowUserToAddRows = false;
            gridPolizas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridPolizas.Dock = DockStyle.Fill;
            gridPolizas.MultiSelect = false;
            gridPolizas.Name = "gridPolizas";
            gridPolizas.ReadOnly = true;
            gridPolizas.RowHeadersVisible = false;
            gridPolizas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridPolizas.TabIndex = 2;
            gridPolizas.DataBindingComplete += gridPolizas_DataBindingComplete;
            gridPolizas.SelectionChanged += gridPolizas_SelectionChanged;
            //
            // lblEstadoPolizas
            //
            lblEstadoPolizas.Appearance.Options.UseTextOptions = true;
            lblEstadoPolizas.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstadoPolizas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstadoPolizas.Dock = DockStyle.Bottom;
            lblEstadoPolizas.Name = "lblEstadoPolizas";
            lblEstadoPolizas.Padding = new Padding(6, 3, 6, 3);
            lblEstadoPolizas.TabIndex = 1;
            lblEstadoPolizas.Text = "Elija el periodo y presione Buscar.";
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDesde);
            flpFiltros.Controls.Add(tlpCeldaHasta);
            flpFiltros.Controls.Add(btnBuscar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(4, 2, 4, 2);
            flpFiltros.TabIndex = 0;
            //
            // tlpCeldaDesde
            //
            tlpCeldaDesde.Anchor = AnchorStyles.Left;
            tlpCeldaDesde.AutoSize = true;
            tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDesde.ColumnCount = 2;
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
            tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
            tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaDesde.Name = "tlpCeldaDesde";
            tlpCeldaDesde.RowCount = 1;
            tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaDesde.TabIndex = 0;
            //
            // lblDesde
            //
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            //
            // dtDesde
            //
            dtDesde.Anchor = AnchorStyles.Left;
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 3, 0, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Size = new Size(115, 20);
            dtDesde.TabIndex = 1;
            //
            // tlpCeldaHasta
            //
            tlpCeldaHasta.Anchor = AnchorStyles.Left;
            tlpCeldaHasta.AutoSize = true;
            tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaHasta.ColumnCount = 2;
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
            tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
            tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaHasta.Name = "tlpCeldaHasta";
            tlpCeldaHasta.RowCount = 1;
            tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaHasta.TabIndex = 1;
            //
            // lblHasta
            //
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";
            //
            // dtHasta
            //
            dtHasta.Anchor = AnchorStyles.Left;
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 3, 0, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Size = new Size(115, 20);
            dtHasta.TabIndex = 1;
            //
            // btnBuscar
            //
            btnBuscar.Anchor = AnchorStyles.Left;
            btnBuscar.Margin = new Padding(0, 3, 3, 3);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(110, 26);
            btnBuscar.TabIndex = 2;
            btnBuscar.Text = TextoBuscar;
            btnBuscar.Click += btnBuscar_Click;
            //
            // grpPartidas
            //
            grpPartidas.Controls.Add(gridPartidas);
            grpPartidas.Controls.Add(lblEstadoPartidas);
            grpPartidas.Dock = DockStyle.Fill;
            grpPartidas.Name = "grpPartidas";
            grpPartidas.TabIndex = 1;
            grpPartidas.Text = "Partidas (cargo / abono)";
            //
            // gridPartidas
            //
            gridPartidas.AllowUserToAddRows = false;
            gridPartidas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridPartidas.Dock = DockStyle.Fill;
            gridPartidas.Name = "gridPartidas";
            gridPartidas.ReadOnly = true;
            gridPartidas.RowHeadersVisible = false;
            gridPartidas.TabIndex = 1;
            gridPartidas.DataBindingComplete += gridPartidas_DataBindingComplete;
            //
            // lblEstadoPartidas
            //
            lblEstadoPartidas.Appearance.Options.UseTextOptions = true;
            lblEstadoPartidas.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstadoPartidas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstadoPartidas.Dock = DockStyle.Bottom;
            lblEstadoPartidas.Name = "lblEstadoPartidas";
            lblEstadoPartidas.Padding = new Padding(6, 3, 6, 3);
            lblEstadoPartidas.TabIndex = 0;
            lblEstadoPartidas.Text = TextoSinPartidas;
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 2, 6, 4);
            flpBotones.TabIndex = 2;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 30);
            btnCerrar.TabIndex = 0;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // FrmCuentasProduccion
            //
            ClientSize = new Size(900, 660);
            Controls.Add(tlpCuerpo);
            Controls.Add(grpCuentas);
            Controls.Add(flpBotones);
            Name = "FrmCuentasProduccion";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmCuentasProduccion_Load;
            ((ISupportInitialize)chkHabilitado.Properties).EndInit();
            ((ISupportInitialize)txtPT.Properties).EndInit();
            ((ISupportInitialize)txtMP.Properties).EndInit();
            ((ISupportInitialize)txtMO.Properties).EndInit();
            ((ISupportInitialize)txtGIF.Properties).EndInit();
            ((ISupportInitialize)txtSub.Properties).EndInit();
            ((ISupportInitialize)chkWip.Properties).EndInit();
            ((ISupportInitialize)luWipAlmacen.Properties).EndInit();
            tlpCuentas.ResumeLayout(false);
            tlpCuentas.PerformLayout();
            ((ISupportInitialize)grpCuentas).EndInit();
            grpCuentas.ResumeLayout(false);
            grpCuentas.PerformLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtDesde.Properties).EndInit();
            tlpCeldaDesde.ResumeLayout(false);
            tlpCeldaDesde.PerformLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtHasta.Properties).EndInit();
            tlpCeldaHasta.ResumeLayout(false);
            tlpCeldaHasta.PerformLayout();
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            ((ISupportInitialize)gridPolizas).EndInit();
            ((ISupportInitialize)grpPolizas).EndInit();
            grpPolizas.ResumeLayout(false);
            grpPolizas.PerformLayout();
            ((ISupportInitialize)gridPartidas).EndInit();
            ((ISupportInitialize)grpPartidas).EndInit();
            grpPartidas.ResumeLayout(false);
            grpPartidas.PerformLayout();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

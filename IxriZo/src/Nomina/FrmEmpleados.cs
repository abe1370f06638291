/*
 * Keeps the payroll employee records in a WinForms window built with DevExpress editors: a
 * read-only grid lists every employee, active or not, and the capture panel below edits one
 * employee at a time. On Load the SAT catalogs and the active registros patronales are read first,
 * then the list. Picking a grid row re-reads that employee through EmpleadosService and fills
 * every editor. The field _idSel ties the panel to a record, and Guardar, Dar de baja and the
 * three dialog buttons all act on it. Saving or discharging clears the panel and reloads the grid,
 * and failures go to ErroresUi with a context tag.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Nomina
{
    /// <summary>
    /// The form keeps only two pieces of state of its own, _idSel and _catalogosLeidos. Everything
    /// else is read back from the editors when a button is pressed, so what is on screen, including
    /// unsaved edits, is what gets saved or passed to the dialogs.
    /// </summary>
    public class FrmEmpleados : XtraForm
    {
        // =====================================================================
        // Alta y consulta de empleados.
        //
        //   Arriba: el listado de empleados.
        //   Abajo: el formulario de captura — identificación (RFC, CURP, NSS),
        //     contratación (fecha de ingreso, puesto, salario), y los catálogos
        //     SAT del CFDI de nómina (tipo de contrato, jornada, régimen,
        //     periodicidad de pago), más los botones de acción.
        //
        // Este archivo construye el formulario entero en código, dentro de sus
        // propios TableLayoutPanel/FlowLayoutPanel anidados. Al final se llama a
        // UiReflujo.ScrollCuandoNoCabe para que nada quede cortado en
        // resoluciones o escalados chicos.
        // =====================================================================

        private const string Titulo = "Nóminas";

        /// <summary>
        /// Id of the employee whose data fills the panel. It is 0 after construction, after
        /// LimpiarForm, and after each successful save or discharge. Every action except Nuevo and
        /// Cerrar treats a value of 0 or less as no employee chosen.
        /// </summary>
        private int _idSel;
        /// <summary>
        /// True only after all five SAT catalogs and the registros patronales were read without an
        /// exception. Both the Guardar button's Enabled state and the guard at the top of Guardar
        /// depend on it.
        /// </summary>
        private bool _catalogosLeidos;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Bound to a DataTable built in Cargar. It is read-only, allows single full-row selection,
        /// and has no add or delete rows.
        /// </summary>
        private System.Windows.Forms.DataGridView _grid;
        private System.Windows.Forms.FlowLayoutPanel _flpCampos;
        private System.Windows.Forms.TableLayoutPanel _tlpNombre;
        private DevExpress.XtraEditors.LabelControl _lblNombre;
        private DevExpress.XtraEditors.TextEdit _txtNombre;
        private System.Windows.Forms.TableLayoutPanel _tlpApellidos;
        private DevExpress.XtraEditors.LabelControl _lblApellidos;
        private DevExpress.XtraEditors.TextEdit _txtApellidos;
        private System.Windows.Forms.TableLayoutPanel _tlpRfc;
        private DevExpress.XtraEditors.LabelControl _lblRfc;
        private DevExpress.XtraEditors.TextEdit _txtRfc;
        private System.Windows.Forms.TableLayoutPanel _tlpCurp;
        private DevExpress.XtraEditors.LabelControl _lblCurp;
        private DevExpress.XtraEditors.TextEdit _txtCurp;
        private System.Windows.Forms.TableLayoutPanel _tlpNss;
        private DevExpress.XtraEditors.LabelControl _lblNss;
        private DevExpress.XtraEditors.TextEdit _txtNss;
        private System.Windows.Forms.TableLayoutPanel _tlpIngreso;
        private DevExpress.XtraEditors.LabelControl _lblIngreso;
        private DevExpress.XtraEditors.DateEdit _dtIngreso;
        private System.Windows.Forms.TableLayoutPanel _tlpPuesto;
        private DevExpress.XtraEditors.LabelControl _lblPuesto;
        private DevExpress.XtraEditors.TextEdit _txtPuesto;
        private System.Windows.Forms.TableLayoutPanel _tlpSbc;
        private DevExpress.XtraEditors.LabelControl _lblSbc;
        private DevExpress.XtraEditors.SpinEdit _spnSbc;
        private System.Windows.Forms.TableLayoutPanel _tlpSdi;
        private DevExpress.XtraEditors.LabelControl _lblSdi;
        private DevExpress.XtraEditors.SpinEdit _spnSdi;
        private DevExpress.XtraEditors.CheckEdit _chkActivo;
        private DevExpress.XtraEditors.CheckEdit _chkNoParticipaPtu;
        private DevExpress.XtraEditors.CheckEdit _chkConfianza;
        private System.Windows.Forms.TableLayoutPanel _tlpContrato;
        private DevExpress.XtraEditors.LabelControl _lblContrato;
        /// <summary>
        /// The five SAT lookups use the Clave column as their value, so EditValue holds a catalog
        /// key and not a display text.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit _luContrato;
        private System.Windows.Forms.TableLayoutPanel _tlpJornada;
        private DevExpress.XtraEditors.LabelControl _lblJornada;
        private DevExpress.XtraEditors.LookUpEdit _luJornada;
        private System.Windows.Forms.TableLayoutPanel _tlpRegimen;
        private DevExpress.XtraEditors.LabelControl _lblRegimen;
        private DevExpress.XtraEditors.LookUpEdit _luRegimen;
        private System.Windows.Forms.TableLayoutPanel _tlpPeriodicidad;
        private DevExpress.XtraEditors.LabelControl _lblPeriodicidad;
        private DevExpress.XtraEditors.LookUpEdit _luPeriodicidad;
        private System.Windows.Forms.TableLayoutPanel _tlpRiesgo;
        private DevExpress.XtraEditors.LabelControl _lblRiesgo;
        private DevExpress.XtraEditors.LookUpEdit _luRiesgo;
        private System.Windows.Forms.TableLayoutPanel _tlpRegistroPatronal;
        private DevExpress.XtraEditors.LabelControl _lblRegistroPatronal;
        /// <summary>
        /// Unlike the SAT lookups, this value is the numeric IdRegistroPatronal. An empty selection
        /// shows the NullText set in InitializeComponent.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit _luRegistroPatronal;
        private DevExpress.XtraEditors.SimpleButton _btnRegistrosPatronales;
        private System.Windows.Forms.TableLayoutPanel _tlpClabe;
        private DevExpress.XtraEditors.LabelControl _lblClabe;
        private DevExpress.XtraEditors.TextEdit _txtClabe;
        private System.Windows.Forms.FlowLayoutPanel _flpAcciones;
        private DevExpress.XtraEditors.SimpleButton _btnNuevo;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton _btnBaja;
        private DevExpress.XtraEditors.SimpleButton _btnConceptos;
        private DevExpress.XtraEditors.SimpleButton _btnFiniquito;
        private DevExpress.XtraEditors.SimpleButton _btnPrestamos;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        public FrmEmpleados()
        {
            // InitializeComponent must run first, because ConfigurarUi touches _dtIngreso and both
            // buttons, and those are only created there.
            InitializeComponent();
            ConfigurarUi();
        }

        // ---------------------------------------------------------------------
        private void ConfigurarUi()
        {
            // Only the date part of the system clock is used. For example, 14:35 on a given day
            // becomes midnight of that day, the same default that LimpiarForm restores.
            _dtIngreso.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            TemaTouch.AccionPrincipal(_btnGuardar);
            TemaTouch.AccionPeligrosa(_btnBaja);
            // The scroll setup runs last, after every control has been created and added.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmEmpleados_Load(object sender, EventArgs e)
        {
            // The catalogs go in before the list. Binding the grid can select a row and fill the
            // lookups, and those need their data sources to match the stored keys.
            CargarCatalogos();
            Cargar();
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            // This runs on every selection change, including the ones caused by rebinding the grid
            // in Cargar. Each one triggers a fresh read from the service.
            CargarSeleccion();
        }

        private void BtnRegistrosPatronales_Click(object sender, EventArgs e)
        {
            try
            {
                // The catalog dialog is modal and is disposed on return, whether it was closed or
                // cancelled.
                using (var f = new FrmNominaRegistrosPatronales())
                {
                    f.ShowDialog(this);
                }

                // Se dieron de alta/baja registros patronales en el catálogo: el
                // selector de la ficha del empleado hay que releerlo para que lo
                // refleje antes de guardar.
                CargarRegistrosPatronales();
            }
            catch (Exception ex)
            {
                // If the re-read throws, the assignment in CargarRegistrosPatronales never
                // happens, so the selector keeps its previous list.
                ErroresUi.Mostrar(this, "FrmEmpleados.RegistrosPatronales", "No se pudo abrir o volver a leer el catálogo de registros patronales.", ex);
            }
        }

        private void BtnNuevo_Click(object sender, EventArgs e)
        {
            // Nothing is written here. The cleared panel with _idSel at 0 only becomes a record
            // when Guardar succeeds.
            LimpiarForm();
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private void BtnBaja_Click(object sender, EventArgs e)
        {
            DarDeBaja();
        }

        private void BtnConceptos_Click(object sender, EventArgs e)
        {
            AbrirConceptosRecurrentes();
        }

        private void BtnFiniquito_Click(object sender, EventArgs e)
        {
            AbrirFiniquito();
        }

        private void BtnPrestamos_Click(object sender, EventArgs e)
        {
            AbrirPrestamos();
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ---------------------------------------------------------------------
        private void CargarCatalogos()
        {
            try
            {
                // Each catalog list is used as-is as a lookup data source. Its items must expose
                // Clave and Descripcion, the members named in InitializeComponent.
                _luContrato.Properties.DataSource = EmpleadosService.ListarTipoContrato();
                _luJornada.Properties.DataSource = EmpleadosService.ListarTipoJornada();
                _luRegimen.Properties.DataSource = EmpleadosService.ListarTipoRegimen();
                _luPeriodicidad.Properties.DataSource = EmpleadosService.ListarPeriodicidadPago();
                _luRiesgo.Properties.DataSource = EmpleadosService.ListarRiesgoPuesto();
                // The registros patronales are read inside the same try block. A failure here also
                // marks the catalogs as unread and disables Guardar.
                CargarRegistrosPatronales();
                _catalogosLeidos = true;
            }
            catch (Exception ex)
            {
                // Sin estos catálogos la ficha no se puede capturar completa: se
                // avisa con el detalle técnico y «Guardar» queda deshabilitado.
                _catalogosLeidos = false;
                ErroresUi.Mostrar(this, "FrmEmpleados.CargarCatalogos",
                    "No se pudieron cargar los catálogos del SAT (contrato, jornada, régimen, periodicidad y riesgo) ni los registros patronales. Sin ellos la ficha no se puede capturar completa, así que «Guardar» queda deshabilitado; cierre y vuelva a abrir esta ventana cuando haya conexión.",
                    ex);
            }
            finally
            {
                // The finally block keeps the button in step with the flag on both the success
                // path and the failure path.
                _btnGuardar.Enabled = _catalogosLeidos;
            }
        }

        private void CargarRegistrosPatronales()
        {
            // Only active registros are listed, both here and after the catalog dialog closes.
            _luRegistroPatronal.Properties.DataSource = NominaRegistrosPatronalesService.Listar(soloActivos: true);
        }

        private void Cargar()
        {
            try
            {
                // A fresh table is built on every call, so the grid always shows a full snapshot
                // instead of merging into old rows.
                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Nombre", typeof(string));
                dt.Columns.Add("Apellidos", typeof(string));
                dt.Columns.Add("RFC", typeof(string));
                dt.Columns.Add("Puesto", typeof(string));
                dt.Columns.Add("SBC", typeof(decimal));
                dt.Columns.Add("Activo", typeof(bool));

                // Inactive employees are included on purpose. The Activo column tells them apart,
                // and they can still be selected to open their finiquito.
                foreach (var emp in EmpleadosService.Listar(soloActivos: false))
                    dt.Rows.Add(emp.IdEmpleado, emp.Nombre, emp.Apellidos, emp.RFC ?? "", emp.Puesto ?? "",
                                emp.SalarioBaseCotiz, emp.Activo);

                _grid.DataSource = dt;
                // The Id column stays in the table and is only hidden. CargarSeleccion reads it
                // from the bound row.
                if (_grid.Columns["Id"] != null) _grid.Columns["Id"].Visible = false;
                var colSbc = _grid.Columns["SBC"];
                if (colSbc != null)
                {
                    colSbc.HeaderText = "Salario base de cotización (SBC)";
                    // With this pattern, a value of 12345.5 shows as $12,345.50.
                    colSbc.DefaultCellStyle.Format = "$#,##0.00";
                    colSbc.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
            catch (Exception ex)
            {
                // Clearing the source avoids showing rows from an earlier successful load next to
                // an error message.
                _grid.DataSource = null;
                ErroresUi.Mostrar(this, "FrmEmpleados.Cargar", "No se pudo consultar la lista de empleados.", ex);
            }
        }

        private void CargarSeleccion()
        {
            // This exits quietly when there is no current row or the row is not a DataRowView, for
            // example after Cargar failed and unbound the grid.
            if (!(_grid.CurrentRow?.DataBoundItem is DataRowView dr)) return;
            int id = Convert.ToInt32(dr.Row["Id"]);
            try
            {
                // The full list is fetched again and searched by Id, so the panel shows current
                // stored data and not the grid's snapshot.
                var emp = EmpleadosService.Listar(soloActivos: false).Find(x => x.IdEmpleado == id);
                // If the employee is no longer returned, nothing changes, including _idSel, so the
                // panel keeps whatever it showed before.
                if (emp == null) return;

                _idSel = emp.IdEmpleado;
                _txtNombre.Text = emp.Nombre;
                _txtApellidos.Text = emp.Apellidos;
                _txtRfc.Text = emp.RFC ?? "";
                _txtCurp.Text = emp.CURP ?? "";
                _txtNss.Text = emp.NSS ?? "";
                _dtIngreso.DateTime = emp.FechaIngreso;
                _txtPuesto.Text = emp.Puesto ?? "";
                _spnSbc.Value = emp.SalarioBaseCotiz;
                _spnSdi.Value = emp.SalarioDiarioIntegrado;
                // These store the catalog keys as they are. A key missing from a catalog's list
                // leaves that lookup without a matching row.
                _luContrato.EditValue = emp.IdTipoContrato;
                _luJornada.EditValue = emp.IdTipoJornada;
                _luRegimen.EditValue = emp.IdTipoRegimen;
                _luPeriodicidad.EditValue = emp.IdPeriodicidadPago;
                _luRiesgo.EditValue = emp.IdRiesgoPuesto;
                _luRegistroPatronal.EditValue = emp.IdRegistroPatronal;
                _txtClabe.Text = emp.CLABE ?? "";
                _chkActivo.Checked = emp.Activo;
                _chkNoParticipaPtu.Checked = emp.NoParticipaPtu;
                _chkConfianza.Checked = emp.TrabajadorConfianza;
            }
            catch (Exception ex)
            {
                // On failure the panel is cleared before the error is shown. A half-filled panel
                // is never left tied to the selected Id.
                LimpiarForm();
                ErroresUi.Mostrar(this, "FrmEmpleados.CargarSeleccion", "No se pudieron leer los datos del empleado elegido.", ex, $"IdEmpleado={id}");
            }
        }

        private void LimpiarForm()
        {
            // Resetting _idSel to 0 is what turns the next Guardar into a save with IdEmpleado 0.
            _idSel = 0;
            _txtNombre.Text = "";
            _txtApellidos.Text = "";
            _txtRfc.Text = "";
            _txtCurp.Text = "";
            _txtNss.Text = "";
            _dtIngreso.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            _txtPuesto.Text = "";
            _spnSbc.Value = 0m;
            _spnSdi.Value = 0m;
            _luContrato.EditValue = null;
            _luJornada.EditValue = null;
            _luRegimen.EditValue = null;
            _luPeriodicidad.EditValue = null;
            _luRiesgo.EditValue = null;
            _luRegistroPatronal.EditValue = null;
            _txtClabe.Text = "";
            _chkActivo.Checked = true; // un empleado nuevo se crea activo.
            _chkNoParticipaPtu.Checked = false;
            _chkConfianza.Checked = false;
            // Focus goes to the first field so the user can start typing right after pressing
            // Nuevo.
            _txtNombre.Focus();
        }

        private void Guardar()
        {
            // This second guard matters if Guardar is reached with the button enabled by any other
            // path.
            if (!_catalogosLeidos) return;
            // The name is checked after trimming, so a value of only spaces, such as "   ", counts
            // as empty and is rejected.
            if (_txtNombre.Text.Trim().Length == 0)
            {
                XtraMessageBox.Show(this, "Capture el nombre del empleado y vuelva a presionar Guardar.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtNombre.Focus();
                return;
            }

            // Una CLABE capturada se valida (18 dígitos y dígito verificador)
            // antes de guardarse.
            var clabeCaptura = _txtClabe.Text.Trim();
            // An empty CLABE skips validation and is saved as null. The editor already limits
            // input to 18 characters.
            if (clabeCaptura.Length > 0
                && !IxriZo.Core.Bancario.ClabeValidador.EsValida(clabeCaptura))
            {
                XtraMessageBox.Show(this, "La CLABE capturada no es válida: debe tener 18 dígitos y su dígito verificador correcto. Corríjala o déjela vacía y vuelva a presionar Guardar.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtClabe.Focus();
                return;
            }

            try
            {
                // The text fields are trimmed, and empty ones are kept as empty strings. An empty
                // lookup yields a null key, and an empty registro patronal yields a null int.
                var emp = new EmpleadosService.Empleado
                {
                    IdEmpleado = _idSel,
                    Nombre = _txtNombre.Text.Trim(),
                    Apellidos = _txtApellidos.Text.Trim(),
                    RFC = _txtRfc.Text.Trim(),
                    CURP = _txtCurp.Text.Trim(),
                    NSS = _txtNss.Text.Trim(),
                    FechaIngreso = _dtIngreso.DateTime,
                    Puesto = _txtPuesto.Text.Trim(),
                    SalarioBaseCotiz = _spnSbc.Value,
                    SalarioDiarioIntegrado = _spnSdi.Value,
                    IdTipoContrato = _luContrato.EditValue?.ToString(),
                    IdTipoJornada = _luJornada.EditValue?.ToString(),
                    IdTipoRegimen = _luRegimen.EditValue?.ToString(),
                    IdPeriodicidadPago = _luPeriodicidad.EditValue?.ToString(),
                    IdRiesgoPuesto = _luRiesgo.EditValue?.ToString(),
                    IdRegistroPatronal = _luRegistroPatronal.EditValue != null
                                         ? Convert.ToInt32(_luRegistroPatronal.EditValue)
                                         : (int?)null,
                    CLABE = string.IsNullOrWhiteSpace(_txtClabe.Text) ? null : _txtClabe.Text.Trim(),
                    Activo = _chkActivo.Checked,
                    NoParticipaPtu = _chkNoParticipaPtu.Checked,
                    TrabajadorConfianza = _chkConfianza.Checked
                };
                // Only after a save without errors is the panel cleared and the grid reloaded. If
                // the save throws, the captured values stay on screen for another try.
                EmpleadosService.Guardar(emp);
                LimpiarForm();
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpleados.Guardar", "No se pudo guardar el empleado.", ex, $"IdEmpleado={_idSel}");
            }
        }

        // Abre la pantalla de conceptos recurrentes del empleado seleccionado. Sin
        // empleado en pantalla (recién presionado «Nuevo» y todavía sin guardar)
        // avisa que primero debe guardarse el empleado: los conceptos cuelgan de su
        // Id y no tiene sentido capturarlos hasta que exista.
        private void AbrirConceptosRecurrentes()
        {
            // The recurring concepts are keyed by the employee Id, so a panel with _idSel at 0
            // cannot open them.
            if (_idSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un empleado de la lista (o guarde el nuevo) antes de abrir sus conceptos recurrentes.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Trimming drops the separator when a part is missing. For example, "Ana" with empty
            // surnames becomes "Ana" and not "Ana ".
            string nombreCompleto = (_txtNombre.Text + " " + _txtApellidos.Text).Trim();
            try
            {
                // Unlike finiquito and préstamos, this dialog opens without a permission check.
                using (var f = new FrmEmpleadoConceptos(_idSel, nombreCompleto))
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpleados.ConceptosRecurrentes", "No se pudieron abrir los conceptos recurrentes del empleado.", ex, $"IdEmpleado={_idSel}");
            }
        }

        // Abre el diálogo del finiquito del empleado seleccionado, pasándole su
        // fecha de baja si ya la tiene. Requiere el permiso de captura de nómina.
        private void AbrirFiniquito()
        {
            // The selection is checked before the permission. A user with no employee chosen gets
            // the selection message and no permission prompt.
            if (_idSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un empleado de la lista antes de calcular su finiquito.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The finiquito needs the FUNC_NOM_CAPTURAR permission. When RequirePermission returns
            // false, nothing more happens.
            if (!RoleGuard.RequirePermission(this, "FUNC_NOM_CAPTURAR", "Calcular y generar el finiquito de un empleado"))
                return;

            string nombreCompleto = (_txtNombre.Text + " " + _txtApellidos.Text).Trim();

            try
            {
                // The discharge date is not on the panel, so it is read from a fresh list. If the
                // employee is not found, null is passed as the date.
                var emp = EmpleadosService.Listar(soloActivos: false).Find(x => x.IdEmpleado == _idSel);
                using (var frm = new FrmNominaFiniquito(_idSel, nombreCompleto, emp?.FechaBaja))
                {
                    frm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpleados.Finiquito", "No se pudo abrir el finiquito del empleado.", ex, $"IdEmpleado={_idSel}");
            }
        }

        // Abre la pantalla de préstamos a cuenta de nómina del empleado, donde se
        // otorgan o cancelan. Sin empleado en pantalla (recién presionado «Nuevo»
        // y todavía sin guardar) avisa que primero debe elegirse uno: los
        // préstamos cuelgan de su Id.
        private void AbrirPrestamos()
        {
            if (_idSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un empleado de la lista antes de abrir sus préstamos.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // This uses the same FUNC_NOM_CAPTURAR permission as the finiquito, and it is checked
            // only after an employee is chosen.
            if (!RoleGuard.RequirePermission(this, "FUNC_NOM_CAPTURAR", "Otorgar y cancelar préstamos a un empleado"))
                return;

            string nombreCompleto = (_txtNombre.Text + " " + _txtApellidos.Text).Trim();
            try
            {
                // The dialog receives the Id and the name shown on the panel, including any
                // unsaved edits to the name.
                using (var f = new FrmNominaPrestamos(_idSel, nombreCompleto))
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpleados.Prestamos", "No se pudieron abrir los préstamos del empleado.", ex, $"IdEmpleado={_idSel}");
            }
        }

        private void DarDeBaja()
        {
            if (_idSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija en la lista el empleado que desea dar de baja.",
                                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any answer other than Yes, including closing the message box, cancels the discharge.
            if (XtraMessageBox.Show(this, $"¿Dar de baja a {_txtNombre.Text} {_txtApellidos.Text}?",
                                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // The discharge date is always today's date from the system clock, and the user
                // cannot pick it. The panel's Activo checkbox is not consulted.
                EmpleadosService.DarDeBaja(_idSel, IxriZo.Configuracion.HorarioSistema.Ahora().Date);
                // On success, the panel is cleared and the list reloaded, where the employee stays
                // listed with its new status.
                LimpiarForm();
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpleados.DarDeBaja", "No se pudo dar de baja al empleado.", ex, $"IdEmpleado={_idSel}");
            }
        }

        // ---------------------------------------------------------------------
        // Diseñador (construye el formulario entero en código).
        // ---------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, never from the
            // finalizer path, and then the base class releases the form's controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All controls are created, configured and wired to their handlers here, between
        /// BeginInit/SuspendLayout and EndInit/ResumeLayout pairs. The grid is added first with
        /// Fill, and the two panels after it with Bottom. Since later-added controls dock first,
        /// the buttons end up at the very bottom, the fields sit above them, and the grid takes the
        /// remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            _grid = new System.Windows.Forms.DataGridView();
            _flpCampos = new System.Windows.Forms.FlowLayoutPanel();

            _tlpNombre = new System.Windows.Forms.TableLayoutPanel();
            _lblNombre = new DevExpress.XtraEditors.LabelControl();
            _txtNombre = new DevExpress.XtraEditors.TextEdit();

            _tlpApellidos = new System.Windows.Forms.TableLayoutPanel();
            _lblApellidos = new DevExpress.XtraEditors.LabelControl();
            _txtApellidos = new DevExpress.XtraEditors.TextEdit();

            _tlpRfc = new System.Windows.Forms.TableLayoutPanel();
            _lblRfc = new DevExpress.XtraEditors.LabelControl();
            _txtRfc = new DevExpress.XtraEditors.TextEdit();

            _tlpCurp = new System.Windows.Forms.TableLayoutPanel();
            _lblCurp = new DevExpress.XtraEditors.LabelControl();
            _txtCurp = new DevExpress.XtraEditors.TextEdit();

            _tlpNss = new System.Windows.Forms.TableLayoutPanel();
            _lblNss = new DevExpress.XtraEditors.LabelControl();
            _txtNss = new DevExpress.XtraEditors.TextEdit();

            _tlpIngreso = new System.Windows.Forms.TableLayoutPanel();
            _lblIngreso = new DevExpress.XtraEditors.LabelControl();
            _dtIngreso = new DevExpress.XtraEditors.DateEdit();

            _tlpPuesto = new System.Windows.Forms.TableLayoutPanel();
            _lblPuesto = new DevExpress.XtraEditors.LabelControl();
            _txtPuesto = new DevExpress.XtraEditors.TextEdit();

            _tlpSbc = new System.Windows.Forms.TableLayoutPanel();
            _lblSbc = new DevExpress.XtraEditors.LabelControl();
            _spnSbc = new DevExpress.XtraEditors.SpinEdit();

            _tlpSdi = new System.Windows.Forms.TableLayoutPanel();
            _lblSdi = new DevExpress.XtraEditors.LabelControl();
            _spnSdi = new DevExpress.XtraEditors.SpinEdit();

            _chkActivo = new DevExpress.XtraEditors.CheckEdit();
            _chkNoParticipaPtu = new DevExpress.XtraEditors.CheckEdit();
            _chkConfianza = new DevExpress.XtraEditors.CheckEdit();

            _tlpContrato = new System.Windows.Forms.TableLayoutPanel();
            _lblContrato = new DevExpress.XtraEditors.LabelControl();
            _luContrato = new DevExpress.XtraEditors.LookUpEdit();

            _tlpJornada = new System.Windows.Forms.TableLayoutPanel();
            _lblJornada = new DevExpress.XtraEditors.LabelControl();
            _luJornada = new DevExpress.XtraEditors.LookUpEdit();

            _tlpRegimen = new System.Windows.Forms.TableLayoutPanel();
            _lblRegimen = new DevExpress.XtraEditors.LabelControl();
            _luRegimen = new DevExpress.XtraEditors.LookUpEdit();

            _tlpPeriodicidad = new System.Windows.Forms.TableLayoutPanel();
            _lblPeriodicidad = new DevExpress.XtraEditors.LabelControl();
            _luPeriodicidad = new DevExpress.XtraEditors.LookUpEdit();

            _tlpRiesgo = new System.Windows.Forms.TableLayoutPanel();
            _lblRiesgo = new DevExpress.XtraEditors.LabelControl();
            _luRiesgo = new DevExpress.XtraEditors.LookUpEdit();

            _tlpRegistroPatronal = new System.Windows.Forms.TableLayoutPanel();
            _lblRegistroPatronal = new DevExpress.XtraEditors.LabelControl();
            _luRegistroPatronal = new DevExpress.XtraEditors.LookUpEdit();
            _btnRegistrosPatronales = new DevExpress.XtraEditors.SimpleButton();

            _tlpClabe = new System.Windows.Forms.TableLayoutPanel();
            _lblClabe = new DevExpress.XtraEditors.LabelControl();
            _txtClabe = new DevExpress.XtraEditors.TextEdit();

            _flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            _btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _btnBaja = new DevExpress.XtraEditors.SimpleButton();
            _btnConceptos = new DevExpress.XtraEditors.SimpleButton();
            _btnFiniquito = new DevExpress.XtraEditors.SimpleButton();
            _btnPrestamos = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            _flpCampos.SuspendLayout();
            _tlpNombre.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            _tlpApellidos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtApellidos.Properties).BeginInit();
            _tlpRfc.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtRfc.Properties).BeginInit();
            _tlpCurp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtCurp.Properties).BeginInit();
            _tlpNss.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNss.Properties).BeginInit();
            _tlpIngreso.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_dtIngreso.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtIngreso.Properties).BeginInit();
            _tlpPuesto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtPuesto.Properties).BeginInit();
            _tlpSbc.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnSbc.Properties).BeginInit();
            _tlpSdi.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnSdi.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkNoParticipaPtu.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkConfianza.Properties).BeginInit();
            _tlpContrato.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luContrato.Properties).BeginInit();
            _tlpJornada.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luJornada.Properties).BeginInit();
            _tlpRegimen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luRegimen.Properties).BeginInit();
            _tlpPeriodicidad.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luPeriodicidad.Properties).BeginInit();
            _tlpRiesgo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luRiesgo.Properties).BeginInit();
            _tlpRegistroPatronal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_luRegistroPatronal.Properties).BeginInit();
            _tlpClabe.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtClabe.Properties).BeginInit();
            _flpAcciones.SuspendLayout();
            SuspendLayout();

            // =================================================================
            // _grid — listado de empleados.
            // =================================================================
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _grid.Dock = DockStyle.Fill;
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            _grid.TabIndex = 0;
            _grid.SelectionChanged += Grid_SelectionChanged;

            // =================================================================
            // _flpCampos — panel del formulario de captura, en flujo de
            // TableLayoutPanel anidados (etiqueta encima del editor).
            // =================================================================
            _flpCampos.AutoSize = true;
            _flpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpCampos.Controls.Add(_tlpNombre);
            _flpCampos.Controls.Add(_tlpApellidos);
            _flpCampos.Controls.Add(_tlpRfc);
            _flpCampos.Controls.Add(_tlpCurp);
            _flpCampos.Controls.Add(_tlpNss);
            _flpCampos.Controls.Add(_tlpIngreso);
            _flpCampos.Controls.Add(_tlpPuesto);
            _flpCampos.Controls.Add(_tlpSbc);
            _flpCampos.Controls.Add(_tlpSdi);
            _flpCampos.Controls.Add(_chkActivo);
            _flpCampos.Controls.Add(_tlpContrato);
            _flpCampos.Controls.Add(_tlpJornada);
            _flpCampos.Controls.Add(_tlpRegimen);
            _flpCampos.Controls.Add(_tlpPeriodicidad);
            _flpCampos.Controls.Add(_tlpRiesgo);
            _flpCampos.Controls.Add(_tlpRegistroPatronal);
            _flpCampos.Controls.Add(_tlpClabe);
            _flpCampos.Controls.Add(_chkNoParticipaPtu);
            _flpCampos.Controls.Add(_chkConfianza);
            _flpCampos.Dock = DockStyle.Bottom;
            _flpCampos.Name = "_flpCampos";
            _flpCampos.Padding = new Padding(6, 8, 6, 2);
            _flpCampos.TabIndex = 1;

            // ----- Nombre
            _tlpNombre.AutoSize = true;
            _tlpNombre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpNombre.ColumnCount = 1;
            _tlpNombre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNombre.Controls.Add(_lblNombre, 0, 0);
            _tlpNombre.Controls.Add(_txtNombre, 0, 1);
            _tlpNombre.Margin = new Padding(0, 0, 14, 4);
            _tlpNombre.Name = "_tlpNombre";
            _tlpNombre.RowCount = 2;
            _tlpNombre.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNombre.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNombre.TabIndex = 0;

            _lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblNombre.Margin = new Padding(0, 3, 0, 1);
            _lblNombre.Name = "_lblNombre";
            _lblNombre.TabIndex = 0;
            _lblNombre.Text = "Nombre:";

            _txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtNombre.Margin = new Padding(0, 0, 0, 0);
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Size = new System.Drawing.Size(200, 20);
            _txtNombre.TabIndex = 1;

            // ----- Apellidos
            _tlpApellidos.AutoSize = true;
            _tlpApellidos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpApellidos.ColumnCount = 1;
            _tlpApellidos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpApellidos.Controls.Add(_lblApellidos, 0, 0);
            _tlpApellidos.Controls.Add(_txtApellidos, 0, 1);
            _tlpApellidos.Margin = new Padding(0, 0, 14, 4);
            _tlpApellidos.Name = "_tlpApellidos";
            _tlpApellidos.RowCount = 2;
            _tlpApellidos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpApellidos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpApellidos.TabIndex = 1;

            _lblApellidos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblApellidos.Margin = new Padding(0, 3, 0, 1);
            _lblApellidos.Name = "_lblApellidos";
            _lblApellidos.TabIndex = 0;
            _lblApellidos.Text = "Apellidos:";

            _txtApellidos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtApellidos.Margin = new Padding(0, 0, 0, 0);
            _txtApellidos.Name = "_txtApellidos";
            _txtApellidos.Size = new System.Drawing.Size(200, 20);
            _txtApellidos.TabIndex = 1;

            // ----- RFC
            _tlpRfc.AutoSize = true;
            _tlpRfc.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpRfc.ColumnCount = 1;
            _tlpRfc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRfc.Controls.Add(_lblRfc, 0, 0);
            _tlpRfc.Controls.Add(_txtRfc, 0, 1);
            _tlpRfc.Margin = new Padding(0, 0, 14, 4);
            _tlpRfc.Name = "_tlpRfc";
            _tlpRfc.RowCount = 2;
            _tlpRfc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRfc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRfc.TabIndex = 2;

            _lblRfc.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblRfc.Margin = new Padding(0, 3, 0, 1);
            _lblRfc.Name = "_lblRfc";
            _lblRfc.TabIndex = 0;
            _lblRfc.Text = "RFC:";

            _txtRfc.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtRfc.Margin = new Padding(0, 0, 0, 0);
            _txtRfc.Name = "_txtRfc";
            _txtRfc.Size = new System.Drawing.Size(140, 20);
            _txtRfc.TabIndex = 1;

            // ----- CURP
            _tlpCurp.AutoSize = true;
            _tlpCurp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpCurp.ColumnCount = 1;
            _tlpCurp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpCurp.Controls.Add(_lblCurp, 0, 0);
            _tlpCurp.Controls.Add(_txtCurp, 0, 1);
            _tlpCurp.Margin = new Padding(0, 0, 14, 4);
            _tlpCurp.Name = "_tlpCurp";
            _tlpCurp.RowCount = 2;
            _tlpCurp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpCurp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpCurp.TabIndex = 3;

            _lblCurp.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblCurp.Margin = new Padding(0, 3, 0, 1);
            _lblCurp.Name = "_lblCurp";
            _lblCurp.TabIndex = 0;
            _lblCurp.Text = "CURP:";

            _txtCurp.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtCurp.Margin = new Padding(0, 0, 0, 0);
            _txtCurp.Name = "_txtCurp";
            _txtCurp.Size = new System.Drawing.Size(160, 20);
            _txtCurp.TabIndex = 1;

            // ----- NSS
            _tlpNss.AutoSize = true;
            _tlpNss.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpNss.ColumnCount = 1;
            _tlpNss.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNss.Controls.Add(_lblNss, 0, 0);
            _tlpNss.Controls.Add(_txtNss, 0, 1);
            _tlpNss.Margin = new Padding(0, 0, 14, 4);
            _tlpNss.Name = "_tlpNss";
            _tlpNss.RowCount = 2;
            _tlpNss.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNss.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpNss.TabIndex = 4;

            _lblNss.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblNss.Margin = new Padding(0, 3, 0, 1);
            _lblNss.Name = "_lblNss";
            _lblNss.TabIndex = 0;
            _lblNss.Text = "NSS (IMSS):";

            _txtNss.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtNss.Margin = new Padding(0, 0, 0, 0);
            _txtNss.Name = "_txtNss";
            _txtNss.Size = new System.Drawing.Size(140, 20);
            _txtNss.TabIndex = 1;

            // ----- Fecha de ingreso
            _tlpIngreso.AutoSize = true;
            _tlpIngreso.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpIngreso.ColumnCount = 1;
            _tlpIngreso.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpIngreso.Controls.Add(_lblIngreso, 0, 0);
            _tlpIngreso.Controls.Add(_dtIngreso, 0, 1);
            _tlpIngreso.Margin = new Padding(0, 0, 14, 4);
            _tlpIngreso.Name = "_tlpIngreso";
            _tlpIngreso.RowCount = 2;
            _tlpIngreso.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpIngreso.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpIngreso.TabIndex = 5;

            _lblIngreso.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblIngreso.Margin = new Padding(0, 3, 0, 1);
            _lblIngreso.Name = "_lblIngreso";
            _lblIngreso.TabIndex = 0;
            _lblIngreso.Text = "Fecha de ingreso:";

            _dtIngreso.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _dtIngreso.EditValue = null;
            _dtIngreso.Margin = new Padding(0, 0, 0, 0);
            _dtIngreso.Name = "_dtIngreso";
            _dtIngreso.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _dtIngreso.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] {
            new EditorButton()});
            _dtIngreso.Size = new System.Drawing.Size(140, 20);
            _dtIngreso.TabIndex = 1;

            // ----- Puesto
            _tlpPuesto.AutoSize = true;
            _tlpPuesto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpPuesto.ColumnCount = 1;
            _tlpPuesto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPuesto.Controls.Add(_lblPuesto, 0, 0);
            _tlpPuesto.Controls.Add(_txtPuesto, 0, 1);
            _tlpPuesto.Margin = new Padding(0, 0, 14, 4);
            _tlpPuesto.Name = "_tlpPuesto";
            _tlpPuesto.RowCount = 2;
            _tlpPuesto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPuesto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPuesto.TabIndex = 6;

            _lblPuesto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblPuesto.Margin = new Padding(0, 3, 0, 1);
            _lblPuesto.Name = "_lblPuesto";
            _lblPuesto.TabIndex = 0;
            _lblPuesto.Text = "Puesto:";

            _txtPuesto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtPuesto.Margin = new Padding(0, 0, 0, 0);
            _txtPuesto.Name = "_txtPuesto";
            _txtPuesto.Size = new System.Drawing.Size(372, 20);
            _txtPuesto.TabIndex = 1;

            // ----- SBC
            _tlpSbc.AutoSize = true;
            _tlpSbc.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpSbc.ColumnCount = 1;
            _tlpSbc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSbc.Controls.Add(_lblSbc, 0, 0);
            _tlpSbc.Controls.Add(_spnSbc, 0, 1);
            _tlpSbc.Margin = new Padding(0, 0, 14, 4);
            _tlpSbc.Name = "_tlpSbc";
            _tlpSbc.RowCount = 2;
            _tlpSbc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSbc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSbc.TabIndex = 7;

            _lblSbc.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblSbc.Margin = new Padding(0, 3, 0, 1);
            _lblSbc.Name = "_lblSbc";
            _lblSbc.TabIndex = 0;
            _lblSbc.Text = "Salario base de cotización (SBC):";

            _spnSbc.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnSbc.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnSbc.Margin = new Padding(0, 0, 0, 0);
            _spnSbc.Name = "_spnSbc";
            _spnSbc.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _spnSbc.Properties.Mask.EditMask = "n4";
            _spnSbc.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
            _spnSbc.Size = new System.Drawing.Size(120, 20);
            _spnSbc.TabIndex = 1;

            // ----- SDI
            _tlpSdi.AutoSize = true;
            _tlpSdi.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpSdi.ColumnCount = 1;
            _tlpSdi.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSdi.Controls.Add(_lblSdi, 0, 0);
            _tlpSdi.Controls.Add(_spnSdi, 0, 1);
            _tlpSdi.Margin = new Padding(0, 0, 14, 4);
            _tlpSdi.Name = "_tlpSdi";
            _tlpSdi.RowCount = 2;
            _tlpSdi.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSdi.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpSdi.TabIndex = 8;

            _lblSdi.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblSdi.Margin = new Padding(0, 3, 0, 1);
            _lblSdi.Name = "_lblSdi";
            _lblSdi.TabIndex = 0;
            _lblSdi.Text = "Salario diario integrado:";

            _spnSdi.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnSdi.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnSdi.Margin = new Padding(0, 0, 0, 0);
            _spnSdi.Name = "_spnSdi";
            _spnSdi.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _spnSdi.Properties.Mask.EditMask = "n4";
            _spnSdi.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
            _spnSdi.Size = new System.Drawing.Size(140, 20);
            _spnSdi.TabIndex = 1;

            // ----- Activo
            _chkActivo.EditValue = true;
            _chkActivo.Margin = new Padding(0, 20, 14, 4);
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activo";
            _chkActivo.Size = new System.Drawing.Size(100, 20);
            _chkActivo.TabIndex = 9;

            // ----- No participa en la PTU (casilla manual).
            _chkNoParticipaPtu.Margin = new Padding(0, 20, 14, 4);
            _chkNoParticipaPtu.Name = "_chkNoParticipaPtu";
            _chkNoParticipaPtu.Properties.Caption = "No participa en la PTU (director o administrador general)";
            _chkNoParticipaPtu.Size = new System.Drawing.Size(320, 20);
            _chkNoParticipaPtu.TabIndex = 17;

            // ----- Trabajador de confianza (PTU con salario topado).
            _chkConfianza.Margin = new Padding(0, 20, 14, 4);
            _chkConfianza.Name = "_chkConfianza";
            _chkConfianza.Properties.Caption = "Trabajador de confianza (PTU con salario topado)";
            _chkConfianza.Size = new System.Drawing.Size(290, 20);
            _chkConfianza.TabIndex = 18;

            // ----- Tipo de contrato
            _tlpContrato.AutoSize = true;
            _tlpContrato.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpContrato.ColumnCount = 1;
            _tlpContrato.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpContrato.Controls.Add(_lblContrato, 0, 0);
            _tlpContrato.Controls.Add(_luContrato, 0, 1);
            _tlpContrato.Margin = new Padding(0, 0, 14, 4);
            _tlpContrato.Name = "_tlpContrato";
            _tlpContrato.RowCount = 2;
            _tlpContrato.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpContrato.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpContrato.TabIndex = 10;

            _lblContrato.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblContrato.Margin = new Padding(0, 3, 0, 1);
            _lblContrato.Name = "_lblContrato";
            _lblContrato.TabIndex = 0;
            _lblContrato.Text = "Tipo de contrato:";

            _luContrato.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luContrato.Margin = new Padding(0, 0, 0, 0);
            _luContrato.Name = "_luContrato";
            _luContrato.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luContrato.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Clave", "Clave", 40),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luContrato.Properties.DisplayMember = "Descripcion";
            _luContrato.Properties.NullText = "";
            _luContrato.Properties.ValueMember = "Clave";
            _luContrato.Size = new System.Drawing.Size(200, 20);
            _luContrato.TabIndex = 1;

            // ----- Tipo de jornada
            _tlpJornada.AutoSize = true;
            _tlpJornada.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpJornada.ColumnCount = 1;
            _tlpJornada.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpJornada.Controls.Add(_lblJornada, 0, 0);
            _tlpJornada.Controls.Add(_luJornada, 0, 1);
            _tlpJornada.Margin = new Padding(0, 0, 14, 4);
            _tlpJornada.Name = "_tlpJornada";
            _tlpJornada.RowCount = 2;
            _tlpJornada.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpJornada.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpJornada.TabIndex = 11;

            _lblJornada.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblJornada.Margin = new Padding(0, 3, 0, 1);
            _lblJornada.Name = "_lblJornada";
            _lblJornada.TabIndex = 0;
            _lblJornada.Text = "Tipo de jornada:";

            _luJornada.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luJornada.Margin = new Padding(0, 0, 0, 0);
            _luJornada.Name = "_luJornada";
            _luJornada.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luJornada.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Clave", "Clave", 40),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luJornada.Properties.DisplayMember = "Descripcion";
            _luJornada.Properties.NullText = "";
            _luJornada.Properties.ValueMember = "Clave";
            _luJornada.Size = new System.Drawing.Size(200, 20);
            _luJornada.TabIndex = 1;

            // ----- Régimen
            _tlpRegimen.AutoSize = true;
            _tlpRegimen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpRegimen.ColumnCount = 1;
            _tlpRegimen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegimen.Controls.Add(_lblRegimen, 0, 0);
            _tlpRegimen.Controls.Add(_luRegimen, 0, 1);
            _tlpRegimen.Margin = new Padding(0, 0, 14, 4);
            _tlpRegimen.Name = "_tlpRegimen";
            _tlpRegimen.RowCount = 2;
            _tlpRegimen.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegimen.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegimen.TabIndex = 12;

            _lblRegimen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblRegimen.Margin = new Padding(0, 3, 0, 1);
            _lblRegimen.Name = "_lblRegimen";
            _lblRegimen.TabIndex = 0;
            _lblRegimen.Text = "Régimen:";

            _luRegimen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luRegimen.Margin = new Padding(0, 0, 0, 0);
            _luRegimen.Name = "_luRegimen";
            _luRegimen.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luRegimen.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Clave", "Clave", 40),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luRegimen.Properties.DisplayMember = "Descripcion";
            _luRegimen.Properties.NullText = "";
            _luRegimen.Properties.ValueMember = "Clave";
            _luRegimen.Size = new System.Drawing.Size(200, 20);
            _luRegimen.TabIndex = 1;

            // ----- Periodicidad de pago
            _tlpPeriodicidad.AutoSize = true;
            _tlpPeriodicidad.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpPeriodicidad.ColumnCount = 1;
            _tlpPeriodicidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPeriodicidad.Controls.Add(_lblPeriodicidad, 0, 0);
            _tlpPeriodicidad.Controls.Add(_luPeriodicidad, 0, 1);
            _tlpPeriodicidad.Margin = new Padding(0, 0, 14, 4);
            _tlpPeriodicidad.Name = "_tlpPeriodicidad";
            _tlpPeriodicidad.RowCount = 2;
            _tlpPeriodicidad.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPeriodicidad.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpPeriodicidad.TabIndex = 13;

            _lblPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblPeriodicidad.Margin = new Padding(0, 3, 0, 1);
            _lblPeriodicidad.Name = "_lblPeriodicidad";
            _lblPeriodicidad.TabIndex = 0;
            _lblPeriodicidad.Text = "Periodicidad de pago:";

            _luPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luPeriodicidad.Margin = new Padding(0, 0, 0, 0);
            _luPeriodicidad.Name = "_luPeriodicidad";
            _luPeriodicidad.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luPeriodicidad.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Clave", "Clave", 40),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luPeriodicidad.Properties.DisplayMember = "Descripcion";
            _luPeriodicidad.Properties.NullText = "";
            _luPeriodicidad.Properties.ValueMember = "Clave";
            _luPeriodicidad.Size = new System.Drawing.Size(200, 20);
            _luPeriodicidad.TabIndex = 1;

            // ----- Riesgo de puesto
            _tlpRiesgo.AutoSize = true;
            _tlpRiesgo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpRiesgo.ColumnCount = 1;
            _tlpRiesgo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRiesgo.Controls.Add(_lblRiesgo, 0, 0);
            _tlpRiesgo.Controls.Add(_luRiesgo, 0, 1);
            _tlpRiesgo.Margin = new Padding(0, 0, 14, 4);
            _tlpRiesgo.Name = "_tlpRiesgo";
            _tlpRiesgo.RowCount = 2;
            _tlpRiesgo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRiesgo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRiesgo.TabIndex = 14;

            _lblRiesgo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblRiesgo.Margin = new Padding(0, 3, 0, 1);
            _lblRiesgo.Name = "_lblRiesgo";
            _lblRiesgo.TabIndex = 0;
            _lblRiesgo.Text = "Riesgo de puesto (IMSS):";

            _luRiesgo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luRiesgo.Margin = new Padding(0, 0, 0, 0);
            _luRiesgo.Name = "_luRiesgo";
            _luRiesgo.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luRiesgo.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Clave", "Clave", 40),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luRiesgo.Properties.DisplayMember = "Descripcion";
            _luRiesgo.Properties.NullText = "";
            _luRiesgo.Properties.ValueMember = "Clave";
            _luRiesgo.Size = new System.Drawing.Size(220, 20);
            _luRiesgo.TabIndex = 1;

            // ----- Registro patronal
            _tlpRegistroPatronal.AutoSize = true;
            _tlpRegistroPatronal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpRegistroPatronal.ColumnCount = 2;
            _tlpRegistroPatronal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegistroPatronal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegistroPatronal.Controls.Add(_lblRegistroPatronal, 0, 0);
            _tlpRegistroPatronal.Controls.Add(_luRegistroPatronal, 0, 1);
            _tlpRegistroPatronal.Controls.Add(_btnRegistrosPatronales, 1, 1);
            _tlpRegistroPatronal.Margin = new Padding(0, 0, 14, 4);
            _tlpRegistroPatronal.Name = "_tlpRegistroPatronal";
            _tlpRegistroPatronal.RowCount = 2;
            _tlpRegistroPatronal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegistroPatronal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpRegistroPatronal.SetColumnSpan(_lblRegistroPatronal, 2);
            _tlpRegistroPatronal.TabIndex = 15;

            _lblRegistroPatronal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblRegistroPatronal.Margin = new Padding(0, 3, 0, 1);
            _lblRegistroPatronal.Name = "_lblRegistroPatronal";
            _lblRegistroPatronal.TabIndex = 0;
            _lblRegistroPatronal.Text = "Registro patronal (opcional):";

            _luRegistroPatronal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _luRegistroPatronal.Margin = new Padding(0, 0, 6, 0);
            _luRegistroPatronal.Name = "_luRegistroPatronal";
            _luRegistroPatronal.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            _luRegistroPatronal.Properties.Columns.AddRange(new LookUpColumnInfo[] {
            new LookUpColumnInfo("Registro", "Registro"),
            new LookUpColumnInfo("Descripcion", "Descripción")});
            _luRegistroPatronal.Properties.DisplayMember = "Registro";
            _luRegistroPatronal.Properties.NullText = "(el de la empresa)";
            _luRegistroPatronal.Properties.ValueMember = "IdRegistroPatronal";
            _luRegistroPatronal.Size = new System.Drawing.Size(200, 20);
            _luRegistroPatronal.TabIndex = 1;

            _btnRegistrosPatronales.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _btnRegistrosPatronales.Margin = new Padding(0);
            _btnRegistrosPatronales.Name = "_btnRegistrosPatronales";
            _btnRegistrosPatronales.Size = new System.Drawing.Size(90, 22);
            _btnRegistrosPatronales.TabIndex = 2;
            _btnRegistrosPatronales.Text = "Catálogo...";
            _btnRegistrosPatronales.Click += BtnRegistrosPatronales_Click;

            // ----- CLABE (dispersión bancaria)
            _tlpClabe.AutoSize = true;
            _tlpClabe.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tlpClabe.ColumnCount = 1;
            _tlpClabe.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpClabe.Controls.Add(_lblClabe, 0, 0);
            _tlpClabe.Controls.Add(_txtClabe, 0, 1);
            _tlpClabe.Margin = new Padding(0, 0, 14, 4);
            _tlpClabe.Name = "_tlpClabe";
            _tlpClabe.RowCount = 2;
            _tlpClabe.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpClabe.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _tlpClabe.TabIndex = 16;

            _lblClabe.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblClabe.Margin = new Padding(0, 3, 0, 1);
            _lblClabe.Name = "_lblClabe";
            _lblClabe.TabIndex = 0;
            _lblClabe.Text = "CLABE (dispersión bancaria, opcional):";

            _txtClabe.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _txtClabe.Margin = new Padding(0, 0, 0, 0);
            _txtClabe.Name = "_txtClabe";
            _txtClabe.Properties.MaxLength = 18;
            _txtClabe.Size = new System.Drawing.Size(220, 20);
            _txtClabe.TabIndex = 1;

            // =================================================================
            // _flpAcciones — botones del formulario.
            // =================================================================
            _flpAcciones.AutoSize = true;
            _flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpAcciones.Controls.Add(_btnNuevo);
            _flpAcciones.Controls.Add(_btnGuardar);
            _flpAcciones.Controls.Add(_btnBaja);
            _flpAcciones.Controls.Add(_btnConceptos);
            _flpAcciones.Controls.Add(_btnFiniquito);
            _flpAcciones.Controls.Add(_btnPrestamos);
            _flpAcciones.Controls.Add(_btnCerrar);
            _flpAcciones.Dock = DockStyle.Bottom;
            _flpAcciones.Name = "_flpAcciones";
            _flpAcciones.Padding = new Padding(6, 4, 6, 6);
            _flpAcciones.TabIndex = 2;

            _btnNuevo.Name = "_btnNuevo";
            _btnNuevo.Size = new System.Drawing.Size(90, 28);
            _btnNuevo.TabIndex = 0;
            _btnNuevo.Text = "Nuevo";
            _btnNuevo.Click += BtnNuevo_Click;

            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(94, 28);
            _btnGuardar.TabIndex = 1;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;

            _btnBaja.Name = "_btnBaja";
            _btnBaja.Size = new System.Drawing.Size(110, 28);
            _btnBaja.TabIndex = 2;
            _btnBaja.Text = "Dar de baja";
            _btnBaja.Click += BtnBaja_Click;

            _btnConceptos.Name = "_btnConceptos";
            _btnConceptos.Size = new System.Drawing.Size(180, 28);
            _btnConceptos.TabIndex = 3;
            _btnConceptos.Text = "Conceptos recurrentes...";
            _btnConceptos.Click += BtnConceptos_Click;

            _btnFiniquito.Name = "_btnFiniquito";
            _btnFiniquito.Size = new System.Drawing.Size(110, 28);
            _btnFiniquito.TabIndex = 4;
            _btnFiniquito.Text = "Finiquito...";
            _btnFiniquito.Click += BtnFiniquito_Click;

            _btnPrestamos.Name = "_btnPrestamos";
            _btnPrestamos.Size = new System.Drawing.Size(110, 28);
            _btnPrestamos.TabIndex = 5;
            _btnPrestamos.Text = "Préstamos...";
            _btnPrestamos.Click += BtnPrestamos_Click;

            _btnCerrar.Margin = new Padding(18, 3, 3, 3);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(90, 28);
            _btnCerrar.TabIndex = 6;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;

            // =================================================================
            // FrmEmpleados
            // =================================================================
            ClientSize = new System.Drawing.Size(1140, 620);
            Controls.Add(_grid);
            Controls.Add(_flpCampos);
            Controls.Add(_flpAcciones);
            Name = "FrmEmpleados";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Empleados";
            Load += FrmEmpleados_Load;

            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            _flpCampos.ResumeLayout(false);
            _flpCampos.PerformLayout();
            _tlpNombre.ResumeLayout(false);
            _tlpNombre.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            _tlpApellidos.ResumeLayout(false);
            _tlpApellidos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtApellidos.Properties).EndInit();
            _tlpRfc.ResumeLayout(false);
            _tlpRfc.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtRfc.Properties).EndInit();
            _tlpCurp.ResumeLayout(false);
            _tlpCurp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtCurp.Properties).EndInit();
            _tlpNss.ResumeLayout(false);
            _tlpNss.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNss.Properties).EndInit();
            _tlpIngreso.ResumeLayout(false);
            _tlpIngreso.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_dtIngreso.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtIngreso.Properties).EndInit();
            _tlpPuesto.ResumeLayout(false);
            _tlpPuesto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtPuesto.Properties).EndInit();
            _tlpSbc.ResumeLayout(false);
            _tlpSbc.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnSbc.Properties).EndInit();
            _tlpSdi.ResumeLayout(false);
            _tlpSdi.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnSdi.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkNoParticipaPtu.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkConfianza.Properties).EndInit();
            _tlpContrato.ResumeLayout(false);
            _tlpContrato.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luContrato.Properties).EndInit();
            _tlpJornada.ResumeLayout(false);
            _tlpJornada.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luJornada.Properties).EndInit();
            _tlpRegimen.ResumeLayout(false);
            _tlpRegimen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luRegimen.Properties).EndInit();
            _tlpPeriodicidad.ResumeLayout(false);
            _tlpPeriodicidad.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luPeriodicidad.Properties).EndInit();
            _tlpRiesgo.ResumeLayout(false);
            _tlpRiesgo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luRiesgo.Properties).EndInit();
            _tlpRegistroPatronal.ResumeLayout(false);
            _tlpRegistroPatronal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_luRegistroPatronal.Properties).EndInit();
            _tlpClabe.ResumeLayout(false);
            _tlpClabe.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtClabe.Properties).EndInit();
            _flpAcciones.ResumeLayout(false);
            _flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

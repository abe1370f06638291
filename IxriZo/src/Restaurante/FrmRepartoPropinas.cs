/*
 * Splits the tip of one cash close among the employees marked present and saves the result. On
 * Load, CargarDatos fills two editable tables: per-position percentages and the employee list with
 * a Presente flag. Any change to the mode radio group or either grid calls ActualizarPreview,
 * which reads the current inputs through LeerEntradas, runs RepartoPropinaCalculo.Calcular and
 * rebuilds the preview grid and the unassigned-amount label. GuardarReglas saves the percentages
 * on its own and does not affect the split. Confirmar repeats the same calculation, validates the
 * result, saves the split against the close and closes with OK, while the Omitir button closes
 * with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Modal post-corte: reparte la propina de un cierre de caja entre los
    /// empleados presentes según el modo (por puesto o igualitario).
    /// </summary>
    public sealed partial class FrmRepartoPropinas : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The close id is used only when the split is saved in Confirmar.
        /// </summary>
        private readonly int _idCierreCaja;
        private readonly decimal _totalPropina;

        /// <summary>
        /// These three tables are bound to the grids. Columns for the rules and employee tables are
        /// added in CargarDatos, and the preview columns are added the first time ActualizarPreview
        /// runs.
        /// </summary>
        private readonly DataTable _dtReglas = new DataTable();
        private readonly DataTable _dtEmp = new DataTable();
        private readonly DataTable _dtPreview = new DataTable();

        public FrmRepartoPropinas(int idCierreCaja, decimal totalPropina)
        {
            _idCierreCaja = idCierreCaja;
            _totalPropina = totalPropina;

            // ConfigurarUi uses controls created by InitializeComponent, so it must run after it.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _lblTotal.Text = $"Propina del corte a repartir: {_totalPropina:C2}";

            _rgModo.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
                "PorPuesto", "Por puesto (%)"));
            _rgModo.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
                "Igualitario", "Igualitario entre presentes"));
            // If this raises SelectedIndexChanged, ActualizarPreview returns at once, because
            // _dtEmp has no columns until Load.
            _rgModo.EditValue = "PorPuesto";

            Diseno.Rotulo(_lblTotal, Diseno.Tipo.Titulo3);
            Diseno.Rotulo(lblReglas, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblEmp, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblPreview, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(_lblSinRepartir, Diseno.Tipo.Cuerpo, Diseno.Paleta.Rojo);

            Diseno.Boton(btnConfirmar, EstiloBoton.Relleno, Diseno.Paleta.Verde, Diseno.Tipo.Realce);
            Diseno.Boton(btnGuardarReglas, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnOmitir, EstiloBoton.Neutro);
        }

        private void FrmRepartoPropinas_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        private void _rgModo_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarPreview();
        }

        private void _viewReglas_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            ActualizarPreview();
        }

        private void _viewEmp_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            ActualizarPreview();
        }

        private void btnGuardarReglas_Click(object sender, EventArgs e)
        {
            GuardarReglas();
        }

        private void btnConfirmar_Click(object sender, EventArgs e)
        {
            Confirmar();
        }

        // ---------------- Carga ----------------

        private void CargarDatos()
        {
            List<EmpleadoPuesto> empleados = RepartoPropinaService.ObtenerEmpleados();
            List<ReglaPuestoRow> reglas = RepartoPropinaService.ObtenerReglas();

            // Tabla de reglas: las reglas guardadas, completadas con los puestos
            // de los empleados que aún no tienen regla guardada.
            _dtReglas.Columns.Add("IdPuesto", typeof(int));
            _dtReglas.Columns.Add("Puesto", typeof(string));
            _dtReglas.Columns.Add("Porcentaje", typeof(decimal));

            // HashSet.Add returns false for a position already listed, so each position appears
            // once. For example, saved rules for positions 1 and 2 plus employees in positions 2,
            // 3 and 3 add only position 3, at 0%. Employees with no position add no rule row.
            var yaEnRegla = new HashSet<int>();
            foreach (var r in reglas)
            {
                _dtReglas.Rows.Add(r.IdPuesto, r.Nombre, r.Porcentaje);
                yaEnRegla.Add(r.IdPuesto);
            }

            foreach (var p in empleados)
            {
                if (p.IdPuesto != null && yaEnRegla.Add(p.IdPuesto.Value))
                {
                    _dtReglas.Rows.Add(p.IdPuesto.Value, p.PuestoNombre, 0m);
                }
            }

            _gridReglas.DataSource = _dtReglas;
            // Grid columns are generated from the DataTable when it is bound, so each one is
            // checked for null before it is changed.
            if (_viewReglas.Columns["IdPuesto"] != null) _viewReglas.Columns["IdPuesto"].Visible = false;
            if (_viewReglas.Columns["Puesto"] != null) _viewReglas.Columns["Puesto"].OptionsColumn.AllowEdit = false;

            // Tabla de presentes
            _dtEmp.Columns.Add("IdUsuario", typeof(int));
            _dtEmp.Columns.Add("Nombre", typeof(string));
            _dtEmp.Columns.Add("Puesto", typeof(string));
            _dtEmp.Columns.Add("IdPuesto", typeof(int)); // oculto, conserva el puesto real
            _dtEmp.Columns.Add("Presente", typeof(bool));

            foreach (var p in empleados)
            {
                // The "(sin puesto)" text is for display only; the hidden IdPuesto stays DBNull.
                // Presente starts false, so nobody is counted until checked and the first preview
                // is empty.
                _dtEmp.Rows.Add(p.IdUsuario, p.Nombre,
                    string.IsNullOrEmpty(p.PuestoNombre) ? "(sin puesto)" : p.PuestoNombre,
                    p.IdPuesto ?? (object)DBNull.Value, false);
            }

            _gridEmp.DataSource = _dtEmp;
            if (_viewEmp.Columns["IdUsuario"] != null) _viewEmp.Columns["IdUsuario"].Visible = false;
            if (_viewEmp.Columns["IdPuesto"] != null) _viewEmp.Columns["IdPuesto"].Visible = false;
            if (_viewEmp.Columns["Puesto"] != null) _viewEmp.Columns["Puesto"].OptionsColumn.AllowEdit = false;
            if (_viewEmp.Columns["Nombre"] != null) _viewEmp.Columns["Nombre"].OptionsColumn.AllowEdit = false;

            ActualizarPreview();
        }

        private void GuardarReglas()
        {
            // These calls commit a cell still being edited into _dtReglas, so the value being
            // typed is saved too.
            _viewReglas.CloseEditor();
            _viewReglas.UpdateCurrentRow();

            try
            {
                foreach (DataRow row in _dtReglas.Rows)
                {
                    int idPuesto = Convert.ToInt32(row["IdPuesto"]);
                    // An empty percentage is saved as 0. Every row is sent, including 0% ones. An
                    // exception stops the loop, so rows after the failing one are not sent.
                    decimal pct = row["Porcentaje"] == DBNull.Value ? 0m
                        : Convert.ToDecimal(row["Porcentaje"]);
                    RepartoPropinaService.GuardarRegla(idPuesto, pct);
                }
                XtraMessageBox.Show("Reglas guardadas.", "Reparto de propinas",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                ActualizarPreview();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- Cálculo ----------------

        private (List<RepartoPropinaCalculo.Presente> Presentes,
                 List<RepartoPropinaCalculo.ReglaPuesto> Reglas,
                 string Modo) LeerEntradas()
        {
            // Pending edits in both grids are committed before reading, because this runs from
            // CellValueChanged and from the buttons.
            _viewEmp.CloseEditor();
            _viewEmp.UpdateCurrentRow();
            _viewReglas.CloseEditor();
            _viewReglas.UpdateCurrentRow();

            // If EditValue is not a string, the mode falls back to "Igualitario".
            string modo = _rgModo.EditValue as string ?? "Igualitario";

            var presentes = new List<RepartoPropinaCalculo.Presente>();
            foreach (DataRow row in _dtEmp.Rows)
            {
                // Rows whose Presente is null or false are skipped.
                if (row["Presente"] == DBNull.Value || !Convert.ToBoolean(row["Presente"])) continue;
                int idUsuario = Convert.ToInt32(row["IdUsuario"]);
                int? idPuesto = row["IdPuesto"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["IdPuesto"]);
                presentes.Add(new RepartoPropinaCalculo.Presente(idUsuario, idPuesto));
            }

            var reglas = new List<RepartoPropinaCalculo.ReglaPuesto>();
            foreach (DataRow row in _dtReglas.Rows)
            {
                decimal pct = row["Porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Porcentaje"]);
                // Rules at zero or below are dropped, so Calcular only receives positive
                // percentages.
                if (pct <= 0m) continue;
                reglas.Add(new RepartoPropinaCalculo.ReglaPuesto(
                    Convert.ToInt32(row["IdPuesto"]), pct));
            }

            return (presentes, reglas, modo);
        }

        private void ActualizarPreview()
        {
            // Before CargarDatos has built the employee table there is nothing to read.
            if (_dtEmp.Columns.Count == 0) return;

            var (presentes, reglas, modo) = LeerEntradas();
            var resultado = RepartoPropinaCalculo.Calcular(_totalPropina, modo, presentes, reglas);

            // Mapa IdUsuario -> Nombre
            var nombres = new Dictionary<int, string>();
            // The name map covers all employees, not only those present. Any id missing from it is
            // shown as "Usuario {id}".
            foreach (DataRow row in _dtEmp.Rows)
                nombres[Convert.ToInt32(row["IdUsuario"])] = row["Nombre"]?.ToString() ?? "";

            // Clear removes rows but keeps columns, so the columns are added only on the first
            // call.
            _dtPreview.Clear();
            if (_dtPreview.Columns.Count == 0)
            {
                _dtPreview.Columns.Add("Empleado", typeof(string));
                _dtPreview.Columns.Add("Importe", typeof(decimal));
            }
            foreach (var imp in resultado.Importes)
            {
                string nombre = nombres.TryGetValue(imp.IdUsuario, out var n) ? n : $"Usuario {imp.IdUsuario}";
                _dtPreview.Rows.Add(nombre, imp.Importe);
            }

            _gridPreview.DataSource = _dtPreview;
            if (_viewPreview.Columns["Importe"] != null)
                _viewPreview.Columns["Importe"].DisplayFormat.FormatString = "C2";

            // The label shows the leftover only when it is positive and is emptied otherwise.
            _lblSinRepartir.Text = resultado.SinRepartir > 0m
                ? $"Sin repartir: {resultado.SinRepartir:C2}\n(puesto sin presentes o % sin configurar)"
                : "";
        }

        private void Confirmar()
        {
            // Inputs are read again instead of reusing the preview, so edits made since the last
            // refresh are included.
            var (presentes, reglas, modo) = LeerEntradas();

            if (presentes.Count == 0)
            {
                XtraMessageBox.Show("Marque al menos un empleado presente en el corte.",
                    "Reparto de propinas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var resultado = RepartoPropinaCalculo.Calcular(_totalPropina, modo, presentes, reglas);
            // A calculation that yields no amounts is rejected before anything is saved.
            if (resultado.Importes.Count == 0)
            {
                XtraMessageBox.Show("No hay nada que repartir con la configuración actual.",
                    "Reparto de propinas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A leftover amount requires an explicit Yes; any other answer returns without saving.
            if (resultado.SinRepartir > 0m)
            {
                var resp = XtraMessageBox.Show(
                    $"Quedan {resultado.SinRepartir:C2} sin repartir (puesto sin presentes o % sin configurar).\n" +
                    "¿Confirmar de todas formas?",
                    "Reparto de propinas", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes) return;
            }

            try
            {
                // With no current user, the split is recorded under user id 1.
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                RepartoPropinaService.GuardarReparto(_idCierreCaja, _totalPropina, modo,
                    idUsuario, resultado.Importes);

                XtraMessageBox.Show("Reparto de propinas registrado.", "Reparto de propinas",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // DialogResult OK lets the caller tell a saved split from Omitir's Cancel. On an
                // exception the form stays open so the user can try again.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

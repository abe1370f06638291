using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Restaurante;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// El ajuste del reparto de propinas de un corte ya con reparto
    /// registrado: a favor del empleado que se queda corto, en contra del
    /// que lleva de más. No se "re-reparte" el corte: el reparto histórico
    /// queda donde está y la diferencia entra como un renglón aparte del
    /// corte, con su motivo.
    ///
    /// La misma forma que la resolución de una desviación de corte: capturas
    /// el ajuste por línea y la pantalla muestra en vivo cómo queda cada
    /// empleado y cuánto entra o sale de la caja.
    /// </summary>
    public sealed partial class FrmAjusteRepartoPropinas : XtraForm
    {
        private readonly int _idCierreCaja;
        private RepartoPropinaService.RepartoDelCorte _reparto;

        // Lo que le tocó a cada empleado en el reparto original: lo que se
        // captura es el AJUSTE, y la grilla los suma.
        private readonly DataTable _dt = new DataTable();

        public FrmAjusteRepartoPropinas(int idCierreCaja)
        {
            _idCierreCaja = idCierreCaja;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Rotulo(_lblResumen, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblEmpleados, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblMotivo, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(_lblEstado, Diseno.Tipo.Cuerpo);
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde, Diseno.Tipo.Realce);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);

            _lblResumen.Text = "Cargando el reparto del corte…";
        }

        private void FrmAjusteRepartoPropinas_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        private static string Pesos(decimal v)
            => v.ToString("C2", CultureInfo.CurrentCulture);

        private void CargarDatos()
        {
            try
            {
                _reparto = RepartoPropinaService.LeerRepartoDelCorte(_idCierreCaja);
                if (_reparto == null)
                {
                    _lblResumen.Text = "Este corte no tiene un reparto de propinas: no hay "
                        + "nada que ajustar. Primero se reparte.";
                    btnGuardar.Enabled = false;
                    return;
                }

                // Columns are added on every call, so CargarDatos must run only once per form; a
                // second call would throw because the columns already exist.
                _dt.Columns.Add("IdUsuario", typeof(int));
                _dt.Columns.Add("Empleado", typeof(string));
                _dt.Columns.Add("Recibido", typeof(decimal));
                _dt.Columns.Add("Ajuste", typeof(decimal));
                _dt.Columns.Add("Quedaría", typeof(decimal));

                // Primero los que ya recibieron algo (mayor a menor), y luego
                // la plantilla completa sin reparte. Cualquier empleado
                // repartido que ya no esté en la plantilla conserva su renglón.
                var ids = new HashSet<int>();
                // Highest amount first. An employee who received a share keeps a row even if
                // ObtenerEmpleados no longer returns them, and their name falls back to "Empleado
                // {id}" when it is missing or empty.
                foreach (var (idEmp, recibido) in _reparto.RecibidoPorEmpleado
                             .OrderByDescending(x => x.Value))
                {
                    var nombre = _reparto.Nombres.TryGetValue(idEmp, out var n) && n.Length > 0
                        ? n : $"Empleado {idEmp}";
                    _dt.Rows.Add(idEmp, nombre, recibido, 0m, recibido);
                    ids.Add(idEmp);
                }
                foreach (var emp in RepartoPropinaService.ObtenerEmpleados())
                {
                    // HashSet.Add returns false for an id that already has a row, so each employee
                    // appears once and the row from the original split wins.
                    if (ids.Add(emp.IdUsuario))
                        _dt.Rows.Add(emp.IdUsuario, emp.Nombre, 0m, 0m, 0m);
                }

                _grid.DataSource = _dt;
                var cIdU = _vista.Columns["IdUsuario"];
                if (cIdU != null) cIdU.Visible = false;
                // Only Ajuste stays editable: Recibido comes from the original split and Quedaría
                // is always recalculated.
                foreach (var c in new[] { "Empleado", "Recibido", "Quedaría" })
                {
                    var col = _vista.Columns[c];
                    if (col != null) col.OptionsColumn.AllowEdit = false;
                }
                foreach (var c in new[] { "Recibido", "Ajuste", "Quedaría" })
                {
                    var col = _vista.Columns[c];
                    if (col == null) continue;
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    col.DisplayFormat.FormatString = "C2";
                    col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, c, "{0:C2}");
                }
                Recalcular();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmAjusteRepartoPropinas] cargar: " + ex.Message, ex);
                _lblResumen.Text = "No se pudo leer el reparto de este corte: " + ex.Message;
                btnGuardar.Enabled = false;
            }
        }

        /// <summary>Líneas capturadas (la columna Ajuste, no 0).</summary>
        private List<AjusteRepartoPropina.Linea> Lineas()
            => _dt.Rows.Cast<DataRow>()
                .Select(r => new AjusteRepartoPropina.Linea(
                    Convert.ToInt32(r["IdUsuario"]),
                    r["Ajuste"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Ajuste"])))
                .Where(l => l.Importe != 0m)
                .ToList();

        private void _vista_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
            => Recalcular();

        /// <summary>
        /// El resumen del efecto: cuánto entra y sale de la caja, el estado
        /// del corte, y el "quedaría" de cada empleado (lo que ya le tocó más
        /// su ajuste), que se actualiza con cada cambio.
        /// </summary>
        private void Recalcular()
        {
            // Nothing to show when there is no split; this also covers cell edits made after a
            // failed load.
            if (_reparto == null) return;

            foreach (DataRow r in _dt.Rows)
            {
                var recibido = r["Recibido"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Recibido"]);
                var ajuste = r["Ajuste"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Ajuste"]);
                // Example: received 150.00 with an adjustment of -20.00 gives 130.00. A blank cell
                // counts as 0.
                r["Quedaría"] = recibido + ajuste;
            }

            var yaRepartida = _reparto.RecibidoPorEmpleado.Values.Sum();
            var lineas = Lineas();
            // Net is positive when more is paid out than taken back. For example, +50 and -30 give
            // net 20, so 20 leave the drawer; -40 alone means 40 come back into it.
            var neto = lineas.Sum(l => l.Importe);
            _lblResumen.Text =
                $"Propina del corte: {Pesos(_reparto.PropinaDelCorte)} · ya repartida: {Pesos(yaRepartida)} · "
                + $"sin repartir: {Pesos(_reparto.PropinaDelCorte - yaRepartida)}. El reparto original no se cambia: "
                + "el ajuste queda como otro renglón del corte, con su motivo y su póliza.";

            // The motive passed here is a fixed 10-character placeholder so the live check reports
            // only problems with the lines; the real motive is checked in Guardar, so a motive
            // rule that is not about length may only show up when saving.
            var v = AjusteRepartoPropina.Validar(lineas, new string('x', 10),
                _reparto.PropinaDelCorte, _reparto.RecibidoPorEmpleado, NombreDe);
            _lblEstado.Text = lineas.Count == 0
                ? "Capture el importe a favor (positivo) o en contra (negativo) de cada empleado que se corrige."
                : v.Procede
                    ? $"A favor {Pesos(v.AFavor)}, en contra {Pesos(v.EnContra)}: "
                      + (neto >= 0 ? "salen " + Pesos(neto) + " de la caja."
                                   : "regresan " + Pesos(-neto) + " a la caja.")
                      + $" Quedarán sin repartir {Pesos(_reparto.PropinaDelCorte - yaRepartida - neto)}."
                    : v.Motivo;
        }

        private string NombreDe(int id)
        {
            var fila = _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdUsuario"]) == id);
            // Returns an empty string when the id has no row in the grid.
            return fila?["Empleado"]?.ToString() ?? "";
        }

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Guardar()
        {
            if (_reparto == null) return;
            // Commits the cell still being edited and its row to the DataTable; without this, an
            // amount typed but not yet confirmed would be left out of Lineas() and the save would
            // disagree with what is on screen.
            _vista.CloseEditor();
            _vista.UpdateCurrentRow();

            var lineas = Lineas();
            var motivo = (_txtMotivo.Text ?? "").Trim();
            var v = AjusteRepartoPropina.Validar(lineas, motivo, _reparto.PropinaDelCorte,
                _reparto.RecibidoPorEmpleado, NombreDe);
            if (!v.Procede)
            {
                _lblEstado.Text = v.Motivo;
                XtraMessageBox.Show(this, v.Motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var desglose = string.Join("\n", v.Lineas.Select(l =>
                $"  {NombreDe(l.IdUsuario)}: {(l.Importe > 0 ? "+" : "")}{Pesos(l.Importe)}"));
            if (XtraMessageBox.Show(this,
                "¿Registrar el ajuste del reparto?\n\n" + desglose + "\n\n"
                + (v.Neto >= 0 ? "Salen " + Pesos(v.Neto) + " de la caja." : "Regresan " + Pesos(-v.Neto) + " a la caja.")
                + "\nMotivo: " + motivo,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // With no current user, the adjustment is recorded under user id 1.
                var idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                // The lines saved are the ones just validated above, with zero amounts already
                // removed; the original split is not touched here.
                var id = RepartoPropinaService.GuardarAjuste(_idCierreCaja, lineas, motivo, idUsuario);
                XtraMessageBox.Show(this, $"Ajuste #{id} registrado. Su póliza la escribe la contabilización automática.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                // La base lo rechazó: se muestra el motivo y se puede reintentar.
                _lblEstado.Text = ex.Message;
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other error also leaves the form open, and its message states that nothing
                // changed.
                ErroresUi.Mostrar(this, "FrmAjusteRepartoPropinas.Guardar",
                    "No se registró el ajuste del reparto: nada cambió.", ex);
            }
        }
    }
}

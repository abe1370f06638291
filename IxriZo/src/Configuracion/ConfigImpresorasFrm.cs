using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Impresion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Impresora de cada documento para la caja de esta computadora (tabla <c>ConfigImpresoras</c>):
    /// impresora, copias y si se pregunta al imprimir. Lee y guarda con <see cref="DestinoImpresoraRepo"/>.
    /// </summary>
    public class ConfigImpresorasFrm : XtraForm
    {
        private readonly DataGridView _grid = new DataGridView();
        private readonly SimpleButton _btnGuardar = new SimpleButton();
        /// <summary>
        /// Read once, when the form is built. Cargar filters by it and Guardar stamps it on every
        /// change. Because it is nullable, a null id matches only stored rows whose IdCaja is also
        /// null, since lifted equality treats null == null as true.
        /// </summary>
        private readonly int? _idCaja = ContextoCaja.IdCajaDelIni;

        public ConfigImpresorasFrm()
        {
            Text = "Configurar impresoras";
            Size = new Size(760, 520);
            StartPosition = FormStartPosition.CenterParent;

            var colImpresora = new DataGridViewComboBoxColumn { Name = "Impresora", HeaderText = "Impresora", Width = 280 };
            // The blank first entry lets a document with no assigned printer show an empty cell. A
            // combo cell whose value is missing from Items makes the grid raise its DataError.
            colImpresora.Items.Add("");
            foreach (string p in PrinterSettings.InstalledPrinters) colImpresora.Items.Add(p);
            // The Clave column is hidden but holds doc.Id. Guardar reads it back as the key of
            // each change.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Clave", Visible = false });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Documento", HeaderText = "Documento", ReadOnly = true, Width = 240 });
            _grid.Columns.Add(colImpresora);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copias", HeaderText = "Copias", Width = 70 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Preguntar", HeaderText = "Preguntar al imprimir", Width = 120 });
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.Dock = DockStyle.Fill;

            _btnGuardar.Text = "Guardar";
            _btnGuardar.Dock = DockStyle.Bottom;
            _btnGuardar.Click += (s, e) => Guardar();

            Controls.Add(_grid);
            Controls.Add(_btnGuardar);
            Load += (s, e) => Cargar();
        }

        /// <summary>Un renglón por documento imprimible, con lo que la caja ya tiene asignado.</summary>
        private void Cargar()
        {
            List<IxriZo.Core.Impresion.FilaImpresora> filas = DestinoImpresoraRepo.LeerFilas();
            if (filas == null)
            {
                XtraMessageBox.Show(this, "No fue posible leer las impresoras configuradas.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                filas = new List<IxriZo.Core.Impresion.FilaImpresora>();
            }

            var combo = (DataGridViewComboBoxColumn)_grid.Columns["Impresora"];
            _grid.Rows.Clear();
            foreach (var doc in DocumentosImpresion.Todos)
            {
                // FirstOrDefault keeps the first row that matches both this register and the key,
                // ignoring case, so a stored "ticket" matches a document id "TICKET".
                var fila = filas.FirstOrDefault(f => f.IdCaja == _idCaja && string.Equals(f.Clave, doc.Id, StringComparison.OrdinalIgnoreCase));
                string impresora = fila?.Impresora ?? "";
                // A printer no longer installed still shows, so saving does not lose it.
                if (!combo.Items.Contains(impresora)) combo.Items.Add(impresora);
                // Values go in column order: Clave, Documento, Impresora, Copias, Preguntar. A
                // document with no stored row starts at 1 copy and no prompt.
                _grid.Rows.Add(doc.Id, doc.Nombre, impresora, fila?.Copias ?? 1, fila?.Preguntar ?? false);
            }
        }

        private void Guardar()
        {
            // EndEdit commits the cell still being edited, so its value is the one read below.
            _grid.EndEdit();
            var cambios = new List<DestinoImpresoraRepo.CambioImpresora>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                // A value such as "0", "2.5", "abc" or an empty cell stops the save before
                // anything is sent, so one bad row blocks every row.
                if (!int.TryParse(Convert.ToString(r.Cells["Copias"].Value), out int copias) || copias < 1)
                {
                    XtraMessageBox.Show(this, $"Las copias de «{r.Cells["Documento"].Value}» deben ser un número de 1 en adelante.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The `is true` test turns a checkbox cell that was never set, whose value is
                // null, into false.
                cambios.Add(new DestinoImpresoraRepo.CambioImpresora(
                    Convert.ToString(r.Cells["Clave"].Value), _idCaja,
                    Convert.ToString(r.Cells["Impresora"].Value) ?? "", copias,
                    r.Cells["Preguntar"].Value is true));
            }

            try
            {
                // n is whatever count the repository returns. It is shown as the number of
                // changes.
                int n = DestinoImpresoraRepo.Guardar(cambios);
                XtraMessageBox.Show(this, $"Impresoras guardadas ({n} cambio(s)).", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its edits, so the user can correct them and press
                // Guardar again.
                XtraMessageBox.Show(this, "No fue posible guardar las impresoras: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

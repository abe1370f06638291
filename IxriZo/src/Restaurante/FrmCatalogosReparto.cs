/*
 * Edits two delivery catalogs, couriers and delivery zones, each held in a DataTable bound to the
 * grid on its own tab. On load, both tables are fetched from ComandaService and their column
 * captions, widths and editors are set. Add appends a blank row to the bound table. Save commits
 * pending grid edits, sends each non-deleted row with a nonblank name to the service, then reloads
 * that table. Load and every button handler run through Ejecutar, which shows any exception in a
 * message box instead of letting it leave the event.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using IxriZo.Helpers;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmCatalogosReparto : XtraForm
    {
        private readonly ComandaService _service = new ComandaService();
        /// <summary>
        /// Starts with no columns, so Rows.Add throws (and Ejecutar reports it) until CargarRep has
        /// replaced this table with one from the service.
        /// </summary>
        private DataTable _dtRep = new DataTable();
        private DataTable _dtZon = new DataTable();

        public FrmCatalogosReparto()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnAgregarRep, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnGuardarRep, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnAgregarZon, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnGuardarZon, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        }

        private void FrmCatalogosReparto_Load(object sender, EventArgs e)
        {
            Ejecutar(CargarRep);
            Ejecutar(CargarZon);
        }

        // ---------------- Repartidores ----------------
        private void btnAgregarRep_Click(object sender, EventArgs e)
        {
            Ejecutar(() =>
            {
                // Values fill columns by position, so they follow the column order of the table
                // from ObtenerRepartidores; an id of 0 is the same id GuardarRep sends when the id
                // is null.
                _dtRep.Rows.Add(0, "", "", true);
            });
        }

        private void btnGuardarRep_Click(object sender, EventArgs e)
        {
            Ejecutar(GuardarRep);
        }

        private void CargarRep()
        {
            // Rebinding to the new table lets the grid build its columns from that table's schema;
            // each tweak below checks for null first, so a column the table lacks is skipped
            // instead of throwing.
            _dtRep = _service.ObtenerRepartidores(false);
            _gridRep.DataSource = _dtRep;
            if (_viewRep.Columns["IdRepartidor"] != null) _viewRep.Columns["IdRepartidor"].Visible = false;
            if (_viewRep.Columns["Nombre"] != null)
            {
                _viewRep.Columns["Nombre"].Caption = "Nombre";
                _viewRep.Columns["Nombre"].Width = 280;
            }
            if (_viewRep.Columns["Telefono"] != null)
            {
                _viewRep.Columns["Telefono"].Caption = "Teléfono";
                _viewRep.Columns["Telefono"].Width = 160;
            }
            if (_viewRep.Columns["Activo"] != null) _viewRep.Columns["Activo"].Caption = "Activo";
        }

        private void GuardarRep()
        {
            try
            {
                // Pushes an open cell edit and the focused row into _dtRep; without these two
                // calls, the value being typed would not be in the table yet when the loop reads
                // it.
                _viewRep.CloseEditor();
                _viewRep.UpdateCurrentRow();
                foreach (DataRow row in _dtRep.Rows)
                {
                    // Reading fields of a deleted row throws, so those rows are skipped; a row
                    // whose trimmed name is empty, such as an added row left blank, is not sent at
                    // all.
                    if (row.RowState == DataRowState.Deleted) continue;
                    string nombre = row["Nombre"]?.ToString()?.Trim() ?? "";
                    if (nombre == "") continue;
                    int id = row["IdRepartidor"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdRepartidor"]);
                    // A null Activo is saved as false.
                    bool activo = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
                    _service.GuardarRepartidor(id, nombre, row["Telefono"]?.ToString() ?? "", activo);
                }
                // Runs only if every row was sent; an exception stops the loop partway, leaving
                // earlier rows already sent and the grid not reloaded.
                CargarRep();
                XtraMessageBox.Show("Repartidores guardados.", "Catálogos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- Zonas ----------------
        private void btnAgregarZon_Click(object sender, EventArgs e)
        {
            Ejecutar(() =>
            {
                _dtZon.Rows.Add(0, "", 0m, true);
            });
        }

        private void btnGuardarZon_Click(object sender, EventArgs e)
        {
            Ejecutar(GuardarZon);
        }

        private void CargarZon()
        {
            _dtZon = _service.ObtenerZonasReparto(false);
            _gridZon.DataSource = _dtZon;
            if (_viewZon.Columns["IdZonaReparto"] != null) _viewZon.Columns["IdZonaReparto"].Visible = false;
            if (_viewZon.Columns["Nombre"] != null)
            {
                _viewZon.Columns["Nombre"].Caption = "Zona";
                _viewZon.Columns["Nombre"].Width = 280;
            }
            if (_viewZon.Columns["Cargo"] != null)
            {
                _viewZon.Columns["Cargo"].Caption = "Cargo de envío";
                _viewZon.Columns["Cargo"].DisplayFormat.FormatString = "C2";
                _viewZon.Columns["Cargo"].Width = 140;
                // Each CargarZon run adds a new spin editor that limits the charge to 0 through
                // 99999, entered with two decimals, while "C2" shows it as currency in the current
                // culture.
                var rep = new RepositoryItemSpinEdit { IsFloatValue = true, MinValue = 0m, MaxValue = 99999m };
                rep.Mask.EditMask = "n2";
                _gridZon.RepositoryItems.Add(rep);
                _viewZon.Columns["Cargo"].ColumnEdit = rep;
            }
            if (_viewZon.Columns["Activo"] != null) _viewZon.Columns["Activo"].Caption = "Activo";
        }

        private void GuardarZon()
        {
            try
            {
                _viewZon.CloseEditor();
                _viewZon.UpdateCurrentRow();
                foreach (DataRow row in _dtZon.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    string nombre = row["Nombre"]?.ToString()?.Trim() ?? "";
                    if (nombre == "") continue;
                    int id = row["IdZonaReparto"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdZonaReparto"]);
                    // A null charge is saved as 0, and a null id as 0, matching a row added by
                    // btnAgregarZon_Click.
                    decimal cargo = row["Cargo"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cargo"]);
                    bool activo = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
                    _service.GuardarZonaReparto(id, nombre, cargo, activo);
                }
                CargarZon();
                XtraMessageBox.Show("Zonas de reparto guardadas.", "Catálogos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Catches any exception from the action and shows its message, so a failing load or add
        /// leaves the form open and usable.
        /// </summary>
        private void Ejecutar(Action accion)
        {
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Catálogos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

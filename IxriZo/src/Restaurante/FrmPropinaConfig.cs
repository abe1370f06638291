/*
 * Reads the tip settings from ConfigService keys into the dialog's controls and into a
 * per-category grid, and writes them back on save. FrmPropinaConfig_Load calls Cargar, which
 * parses each stored string with a fallback and then fills the category table from the database.
 * btnGuardar calls Guardar, which gathers every value into one key/value list. It then hands that
 * list to AlcanceConfigUi.Guardar together with the scope the user chose. Numbers go out as
 * invariant-culture strings so that ParseDec can read them back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmPropinaConfig : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Backs the category grid. Its columns are only added in Cargar, so Cargar must run once
        /// per form instance, because adding a column name that already exists makes DataTable
        /// throw.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        /// <summary>
        /// Created in ConfigurarUi rather than in the designer, and read again in Guardar to get
        /// the chosen scope.
        /// </summary>
        private RadioGroup _rgAlcance = null!;

        public FrmPropinaConfig()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it adds to pnlAlcance and styles buttons that
            // only exist from that point.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _rgAlcance = AlcanceConfigUi.CrearSelector();
            _rgAlcance.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlAlcance.Controls.Add(_rgAlcance);
            _spnGlobal.Properties.EditMask = "n2";
            _spnComensal.Properties.EditMask = "n2";
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmPropinaConfig_Load(object? sender, EventArgs e) => Cargar();

        private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

        private void Cargar()
        {
            var cs = new ConfigService();

            string modo = (cs.Get("REST_PROPINA_MODO") ?? "").Trim().ToUpperInvariant();
            // A missing or unknown mode falls back to GLOBAL; for example a stored " grupo "
            // becomes GRUPO.
            _rgModo.EditValue = (modo is "GRUPO" or "COMENSAL") ? modo : "GLOBAL";
            _spnGlobal.EditValue = ParseDec(cs.Get("REST_PROPINA_GLOBAL"), 0);
            _rgBase.EditValue = string.Equals((cs.Get("REST_PROPINA_BASE") ?? "").Trim(), "SUBTOTAL",
                StringComparison.OrdinalIgnoreCase) ? "SUBTOTAL" : "TOTAL";
            _spnComensal.EditValue = ParseDec(cs.Get("REST_PROPINA_COMENSAL"), 0);
            // Preloading starts checked unless the key is explicitly FALSE, while the next option
            // starts unchecked unless the key is explicitly TRUE.
            _chkPrecarga.Checked = !string.Equals((cs.Get("REST_PROPINA_PRECARGA") ?? "").Trim(), "FALSE",
                StringComparison.OrdinalIgnoreCase);
            _chkEnCuenta.Checked = string.Equals((cs.Get("REST_PROPINA_EN_CUENTA") ?? "").Trim(), "TRUE",
                StringComparison.OrdinalIgnoreCase);

            _dt.Columns.Add("IdCategoria", typeof(int));
            _dt.Columns.Add("Categoria", typeof(string));
            _dt.Columns.Add("Porcentaje", typeof(decimal));
            // If the connection or the query fails, the error is only logged and the grid keeps
            // the rows it had read so far, which may be none.
            try
            {
                using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                using var cmd = new SqlCommand(
                    "SELECT IdCategoria, Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int id = Convert.ToInt32(rd["IdCategoria"]);
                    // Each category's percentage is read from its own key; for example id 7 reads
                    // REST_PROPINA_CAT_7, and a missing value becomes 0.
                    _dt.Rows.Add(id, rd["Nombre"]?.ToString() ?? "",
                        ParseDec(cs.Get($"REST_PROPINA_CAT_{id}"), 0));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmPropinaConfig] " + ex.Message, null);
            }

            _grid.DataSource = _dt;

            try { _lblAlcance.Text = AlcanceConfigUi.TextoDeEstaComputadora(); }
            catch (Exception ex) { AppLogger.Debug("[FrmPropinaConfig] alcance: " + ex.Message, null); }

            // The grid creates its columns from the DataSource assigned above, and the null checks
            // skip a column that was not generated.
            if (_view.Columns["IdCategoria"] != null) _view.Columns["IdCategoria"].Visible = false;
            if (_view.Columns["Categoria"] != null)
            {
                _view.Columns["Categoria"].OptionsColumn.AllowEdit = false;
                _view.Columns["Categoria"].Width = 320;
            }
            if (_view.Columns["Porcentaje"] != null)
            {
                _view.Columns["Porcentaje"].Caption = "% propina";
                _view.Columns["Porcentaje"].DisplayFormat.FormatString = "n2";
            }
        }

        private void Guardar()
        {
            try
            {
                // Commits any cell still being edited into _dt, so the loop below reads the typed
                // value.
                _view.CloseEditor();
                _view.UpdateCurrentRow();

                var inv = CultureInfo.InvariantCulture;
                // The invariant culture keeps 12.5 stored as "12.5" whatever the machine's locale
                // is.
                var kv = new List<KeyValuePair<string, string>>
                {
                    new("REST_PROPINA_MODO", _rgModo.EditValue?.ToString() ?? "GLOBAL"),
                    new("REST_PROPINA_GLOBAL", Convert.ToDecimal(_spnGlobal.EditValue ?? 0m).ToString(inv)),
                    new("REST_PROPINA_BASE", _rgBase.EditValue?.ToString() ?? "TOTAL"),
                    new("REST_PROPINA_COMENSAL", Convert.ToDecimal(_spnComensal.EditValue ?? 0m).ToString(inv)),
                    new("REST_PROPINA_PRECARGA", _chkPrecarga.Checked ? "TRUE" : "FALSE"),
                    new("REST_PROPINA_EN_CUENTA", _chkEnCuenta.Checked ? "TRUE" : "FALSE"),
                };
                foreach (DataRow r in _dt.Rows)
                {
                    int id = Convert.ToInt32(r["IdCategoria"]);
                    // An emptied cell is saved as 0.
                    decimal pct = r["Porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Porcentaje"]);
                    kv.Add(new($"REST_PROPINA_CAT_{id}", pct.ToString(inv)));
                }

                // When this returns false the dialog stays open and no message is shown.
                if (!AlcanceConfigUi.Guardar(this, kv, AlcanceConfigUi.Leer(_rgAlcance),
                         "Restaurante → Propinas", null, out _))
                    return;
                XtraMessageBox.Show("Configuración de propinas guardada.", "Propinas",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                // Setting DialogResult closes the dialog when it is shown modally.
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts "1,000.5" as 1000.5, while null,
        /// blank or unparseable text yields def.
        /// </summary>
        private static decimal ParseDec(string? s, decimal def) =>
            decimal.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : def;
    }
}

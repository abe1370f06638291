/*
 * Lets the user edit the sheet-layout fields of an EtiquetaPlantilla and see a live preview. The
 * constructor loads the template values into the controls under the _cargando flag, then enables
 * the editors and computes the summary once. Each control change rebuilds the summary from a
 * temporary copy. The passed template changes only when Aceptar writes the values back and closes
 * with OK.
 */
using IxriZo.Core.Etiquetas;
using IxriZo.Ventas;

namespace IxriZo.Etiquetas
{
    /// <summary>
    /// Diálogo para configurar la disposición de varias etiquetas por hoja.
    /// </summary>
    public sealed partial class FrmConfigHojaEtiquetas : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Template edited in place on Aceptar, so the caller sees the changes through the same
        /// reference.
        /// </summary>
        private readonly EtiquetaPlantilla _cfg;
        /// <summary>
        /// True while CargarValores fills the controls, so the change events raised by each
        /// assignment don't recompute a summary from half-loaded values.
        /// </summary>
        private bool _cargando;

        public FrmConfigHojaEtiquetas(EtiquetaPlantilla cfg)
        {
            InitializeComponent();
            // A null template is replaced by a new one, so later reads never need a null check.
            _cfg = cfg ?? new EtiquetaPlantilla();
            ConfigurarUi();
            CargarValores();
        }

        private void ConfigurarUi()
        {
            _lblResumen.Appearance.ForeColor = TemaTouch.AzulFuerte;
            _lblResumen.Appearance.Options.UseForeColor = true;
            TemaTouch.AccionPrincipal(_btnAceptar);
        }

        private void ChkModoHoja_CheckedChanged(object? sender, System.EventArgs e)
        {
            ActualizarHabilitado();
            Recalcular();
        }

        private void CmbHoja_SelectedIndexChanged(object? sender, System.EventArgs e) => Recalcular();

        private void Medida_EditValueChanged(object? sender, System.EventArgs e) => Recalcular();

        private void CargarValores()
        {
            _cargando = true;
            _chkModoHoja.Checked = _cfg.ModoHoja;
            // If the stored sheet size isn't one of the combo items, IndexOf returns -1 and the
            // first item is selected instead.
            int idx = _cmbHoja.Properties.Items.IndexOf(_cfg.TamanoHoja);
            _cmbHoja.SelectedIndex = idx >= 0 ? idx : 0;
            _spMargenSup.Value = (decimal)_cfg.MargenSupMm;
            _spMargenIzq.Value = (decimal)_cfg.MargenIzqMm;
            _spEspH.Value = (decimal)_cfg.EspacioHMm;
            _spEspV.Value = (decimal)_cfg.EspacioVMm;
            _spCols.Value = _cfg.Columnas;
            _spFilas.Value = _cfg.Filas;
            _cargando = false;
            // Run explicitly after clearing the flag, because the guarded recalculation was
            // skipped while loading.
            ActualizarHabilitado();
            Recalcular();
        }

        private void ActualizarHabilitado()
        {
            bool on = _chkModoHoja.Checked;
            // Every editor except the checkbox follows its state, so in roll mode they are all
            // disabled.
            foreach (DevExpress.XtraEditors.BaseEdit c in new DevExpress.XtraEditors.BaseEdit[]
            {
                _cmbHoja, _spMargenSup, _spMargenIzq, _spEspH, _spEspV, _spCols, _spFilas
            })
            {
                c.Enabled = on;
            }
        }

        private void Recalcular()
        {
            if (_cargando) return;

            if (!_chkModoHoja.Checked)
            {
                _lblResumen.Text = "Modo rollo/continuo: 1 etiqueta por página.";
                return;
            }

            // Layout comes from a temporary template that copies the label size from _cfg and
            // takes the sheet fields from the controls, so previewing never alters _cfg.
            var tmp = new EtiquetaPlantilla
            {
                AnchoMm = _cfg.AnchoMm,
                AltoMm = _cfg.AltoMm,
                TamanoHoja = _cmbHoja.EditValue?.ToString() ?? "Carta",
                MargenSupMm = (float)_spMargenSup.Value,
                MargenIzqMm = (float)_spMargenIzq.Value,
                EspacioHMm = (float)_spEspH.Value,
                EspacioVMm = (float)_spEspV.Value,
                Columnas = (int)_spCols.Value,
                Filas = (int)_spFilas.Value,
            };

            var (col, fil) = tmp.CalcularColumnasFilas();
            var (anchoHoja, altoHoja) = tmp.TamanoHojaMm();
            // For example, 3 columns and 8 rows give "≈ 24 por hoja".
            _lblResumen.Text =
                $"≈ {col * fil} por hoja  ({col} col × {fil} fil)  ·  etiqueta {_cfg.AnchoMm:0.#}×{_cfg.AltoMm:0.#} mm en {anchoHoja:0.#}×{altoHoja:0.#} mm";
        }

        private void BtnAceptar_Click(object? sender, System.EventArgs e)
        {
            // Copies back the same fields that Recalcular reads, casting the spinners' decimal
            // values to float and int.
            _cfg.ModoHoja = _chkModoHoja.Checked;
            _cfg.TamanoHoja = _cmbHoja.EditValue?.ToString() ?? "Carta";
            _cfg.MargenSupMm = (float)_spMargenSup.Value;
            _cfg.MargenIzqMm = (float)_spMargenIzq.Value;
            _cfg.EspacioHMm = (float)_spEspH.Value;
            _cfg.EspacioVMm = (float)_spEspV.Value;
            _cfg.Columnas = (int)_spCols.Value;
            _cfg.Filas = (int)_spFilas.Value;
            // OK must be set here because Aceptar has no DialogResult of its own, unlike Cancelar.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

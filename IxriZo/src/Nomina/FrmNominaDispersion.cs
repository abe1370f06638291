/*
 * Runs the bank payout screen. On load it fills the period and layout lookups. "Generar" sends the
 * two selected IDs to NominaDispersionService.GenerarArchivo and shows the returned fixed-width
 * text in the read-only preview. The preview memo is the only state carrying the generated file
 * between steps, because saving writes exactly its text. So every path that could leave it stale
 * empties it: changing either lookup, returning from the layouts editor, or a failed generation.
 * An empty preview then blocks saving. Load, generate and save errors go to ErroresUi.Mostrar with
 * a context tag instead of propagating.
 */
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Dispersión bancaria: selecciona el período y el layout, muestra la vista previa del
    /// texto plano (ancho fijo) y lo guarda en archivo para subirlo al portal de banca
    /// empresarial.
    /// </summary>
    public partial class FrmNominaDispersion : XtraForm
    {
        private const string Titulo = "Dispersión bancaria";

        private System.Windows.Forms.FlowLayoutPanel _flpParametros;
        private System.Windows.Forms.TableLayoutPanel _tlpCeldaPeriodo;
        private LabelControl _lblPeriodo;
        private LookUpEdit _luPeriodo;
        private System.Windows.Forms.TableLayoutPanel _tlpCeldaLayout;
        private LabelControl _lblLayout;
        private LookUpEdit _luLayout;
        private SimpleButton _btnLayouts;
        private SimpleButton _btnGenerar;
        private LabelControl _lblVistaPrevia;
        private MemoEdit _txtPreview;
        private System.Windows.Forms.TableLayoutPanel _tlpBotones;
        private SimpleButton _btnGuardarArchivo;
        private SimpleButton _btnCerrar;

        public FrmNominaDispersion()
        {
            // ConfigurarUi must run after InitializeComponent, since it styles _btnGenerar and
            // _txtPreview, which that method creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(_btnGenerar);
            // El archivo de texto se alinea en columnas de ancho fijo: se muestra en una
            // fuente mono para que las columnas no se vean corridas.
            _txtPreview.Properties.Appearance.Font = new Font("Consolas", 9F);
            _txtPreview.Properties.Appearance.Options.UseFont = true;
        }

        private void FrmNominaDispersion_Load(object sender, EventArgs e)
        {
            try
            {
                // Both loads share one try, so if CargarPeriodos throws, CargarLayouts is never
                // attempted and the layout lookup stays without data.
                CargarPeriodos();
                CargarLayouts();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaDispersion.Load", "No se pudieron cargar los períodos de nómina y los layouts de dispersión.", ex);
            }
        }

        private void BtnLayouts_Click(object sender, EventArgs e)
        {
            try
            {
                // The layouts editor is modal and is disposed once closed. Afterwards the preview
                // is cleared and the list reread, because layouts may have changed while it was
                // open.
                using (FrmNominaDispersionLayouts frm = new FrmNominaDispersionLayouts())
                {
                    frm.ShowDialog(this);
                }
                _txtPreview.Text = string.Empty;
                CargarLayouts();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaDispersion.Layouts", "No se pudieron abrir o volver a leer los layouts de dispersión.", ex);
            }
        }

        private void BtnGenerar_Click(object sender, EventArgs e)
        {
            GenerarPreview();
        }

        private void BtnGuardarArchivo_Click(object sender, EventArgs e)
        {
            GuardarArchivo();
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cambiar período o layout vuelve a pedir una vista previa: si no, el usuario podría
        /// guardar un archivo generado con la selección anterior.
        /// </summary>
        private void Seleccion_EditValueChanged(object sender, EventArgs e)
        {
            _txtPreview.Text = string.Empty;
        }

        // ---------- Carga de combos ---------- //

        private void CargarPeriodos()
        {
            // Replaces the whole data source. The lookup displays FechaInicio but stores IdPeriodo
            // as EditValue, which GenerarPreview converts to int.
            _luPeriodo.Properties.DataSource = NominaPeriodoService.ListarPeriodos();
        }

        private void CargarLayouts()
        {
            // The soloActivos: true argument limits the lookup to what the service returns for
            // that flag, so the layouts editor may show entries this list omits.
            _luLayout.Properties.DataSource = NominaDispersionService.ListarLayouts(soloActivos: true);
        }

        // ---------- Generar la vista previa ---------- //

        private void GenerarPreview()
        {
            // With NullText placeholders, EditValue stays null until the user picks a row, and
            // both IDs are required before calling the service.
            if (_luPeriodo.EditValue == null || _luLayout.EditValue == null)
            {
                XtraMessageBox.Show(
                    this,
                    "Elija el período y el layout, y vuelva a presionar «Generar (vista previa)».",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                int idPeriodo = Convert.ToInt32(_luPeriodo.EditValue);
                int idLayout = Convert.ToInt32(_luLayout.EditValue);

                // The service returns the entire file text and fills sinCuenta with the employees
                // it left out. The text is shown even when some were excluded, so a partial file
                // can still be saved after the warning.
                string archivo = NominaDispersionService.GenerarArchivo(idPeriodo, idLayout, out List<string> sinCuenta);
                _txtPreview.Text = archivo;

                // The exclusion warning takes precedence. When sinCuenta has entries and the text
                // is also empty, only this warning appears, not the "nothing to disperse" message.
                if (sinCuenta.Count > 0)
                {
                    XtraMessageBox.Show(
                        this,
                        "Estos empleados NO tienen CLABE capturada y se excluyeron del archivo. "
                        + "Captúrela en Empleados antes de dispersar:\n\n" + string.Join("\n", sinCuenta),
                        Titulo,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else if (string.IsNullOrEmpty(archivo))
                {
                    XtraMessageBox.Show(
                        this,
                        "El período elegido no tiene recibos calculados ni timbrados: no hay nada que dispersar.",
                        Titulo,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Clearing here stops an earlier successful preview from being saved after a
                // failed regeneration. The raw EditValues are passed along as extra context for
                // the error report.
                _txtPreview.Text = string.Empty;
                ErroresUi.Mostrar(
                    this,
                    "FrmNominaDispersion.Generar",
                    "No se pudo generar el archivo de dispersión.",
                    ex,
                    $"IdPeriodo={_luPeriodo.EditValue}, IdLayout={_luLayout.EditValue}");
            }
        }

        private void GuardarArchivo()
        {
            // An empty preview means none was generated or it was invalidated. This check is what
            // forces a fresh generation before every save.
            if (string.IsNullOrEmpty(_txtPreview.Text))
            {
                XtraMessageBox.Show(
                    this,
                    "Genere primero la vista previa del archivo.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Guardar archivo de dispersión",
                Filter = "Texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*",
                FileName = $"Dispersion_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.txt"
            };

            // Cancelling leaves the preview intact, so the user can save it later without
            // regenerating.
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                // Texto plano con codificación fija (UTF-8 sin BOM): el banco parsea el archivo
                // con los mismos anchos fijos que aquí se generaron, y un BOM al inicio podría
                // desalinear la primera columna.
                File.WriteAllText(dlg.FileName, _txtPreview.Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                XtraMessageBox.Show(
                    this,
                    "Archivo guardado. Súbalo al portal de banca empresarial de su banco.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // dlg is still in scope because the using declaration disposes it only at the end
                // of the method, so the chosen path goes into the error report.
                ErroresUi.Mostrar(this, "FrmNominaDispersion.GuardarArchivo", "No se pudo guardar el archivo de dispersión.", ex, dlg.FileName);
            }
        }
    }
}

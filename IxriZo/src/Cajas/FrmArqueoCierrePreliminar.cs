/*
 * Forces a blind cash count for a preliminary Z cut that was closed without one, before the
 * register may open. On load, and again on the first click if that read failed, the expected cash
 * is read from dbo.CorteCaja into _efectivoEsperado, with _esperadoLeido recording whether the
 * read succeeded. The click handler then validates the counted amount, computes and colours the
 * difference, blocks critical differences for users who are not admin or manager, and asks for
 * confirmation. After that it saves through CajaCierreAutomaticoService, writes an audit entry and
 * closes with DialogResult.OK; the cancel button closes with Cancel.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Arqueo obligatorio del corte Z preliminar que quedó cerrado sin arqueo.
    /// Con un preliminar pendiente NO se puede abrir caja.
    /// El cajero concilia ciego (no ve el esperado hasta capturar).
    /// </summary>
    public partial class FrmArqueoCierrePreliminar : XtraForm
    {
        /// <summary>
        /// Same text the designer puts on the label; it is re-applied after each successful read so
        /// the expected amount stays hidden until the count is entered.
        /// </summary>
        private const string TextoEsperadoCiego = "Efectivo esperado: se mostrará al conciliar, junto con la diferencia.";

        private readonly int _idCorteCaja;
        private readonly string _folio;
        private decimal _efectivoEsperado;
        /// <summary>
        /// True only after a successful query; while false, the click handler queries again before
        /// doing anything else.
        /// </summary>
        private bool _esperadoLeido;

        public FrmArqueoCierrePreliminar(int idCorteCaja, string folio)
        {
            InitializeComponent();
            _idCorteCaja = idCorteCaja;
            _folio = folio;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The folio in the title tells the user which pending cut is being counted.
            Text = "Arqueo pendiente — Folio " + _folio;
            _lblTitulo.Appearance.ForeColor = ColorSemantico.Malo;
            _lblTitulo.Appearance.Options.UseForeColor = true;
        }

        private void FrmArqueoCierrePreliminar_Load(object sender, EventArgs e)
        {
            CargarEsperado();
        }

        /// <summary>
        /// Returns true on success. A missing row makes ExecuteScalar return null and a null column
        /// becomes 0 through ISNULL, so both read as an expected amount of 0. On failure it shows
        /// the error, clears the flag and returns false.
        /// </summary>
        private bool CargarEsperado()
        {
            try
            {
                using (var cn = Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(
                    "SELECT ISNULL(EfectivoEsperado, 0) FROM dbo.CorteCaja WHERE IdCorteCaja = @Id", cn))
                {
                    cmd.Parameters.AddWithValue("@Id", _idCorteCaja);
                    object v = cmd.ExecuteScalar();
                    _efectivoEsperado = (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);
                    _esperadoLeido = true;
                    // Conteo ciego: el esperado NO se muestra al cajero antes de capturar.
                    _lblEfectivoEsperado.Text = TextoEsperadoCiego;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _esperadoLeido = false;
                _lblEfectivoEsperado.Text = "No se pudo consultar el efectivo esperado de este corte, y sin él no se puede conciliar. Presione «Conciliar y abrir caja» para intentarlo de nuevo.";
                ErroresUi.Mostrar(this, "FrmArqueoCierrePreliminar.CargarEsperado",
                    "No se pudo consultar el efectivo esperado del corte pendiente. No se concilió ni se guardó nada.",
                    ex, "IdCorteCaja=" + _idCorteCaja + " Folio=" + _folio);
                return false;
            }
        }

        private void BtnConciliar_Click(object sender, EventArgs e)
        {
            // Short-circuits, so the query only repeats when the earlier read failed. If it fails
            // again the handler stops, so no difference is ever computed against an expected
            // amount that was never read.
            if (!_esperadoLeido && !CargarEsperado()) return;

            if (string.IsNullOrWhiteSpace(_txtEfectivoReal.Text))
            {
                XtraMessageBox.Show(this, "Ingrese el efectivo real contado.", "Arqueo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Uses the numeric mask's decimal EditValue when there is one and only parses the text
            // otherwise.
            decimal real = _txtEfectivoReal.EditValue is decimal d
                ? d
                : ParseMonto(_txtEfectivoReal.Text);
            // Negative means a shortage: expected 1,500.00 and counted 1,480.00 give -20.00.
            decimal diff = real - _efectivoEsperado;

            var alerta = CajaInsights.EvaluarDiferencia(_efectivoEsperado, real);
            _lblDiferencia.Text = $"Esperado {_efectivoEsperado:C}   ·   Contado {real:C}   ·   Diferencia {diff:C} — {alerta.Mensaje}";
            // Maps the alert level to a tone; any level not listed is shown as neutral.
            PintarDiferencia(alerta.Nivel switch
            {
                CajaInsights.NivelAlerta.Ok => ColorSemantico.Bueno,
                CajaInsights.NivelAlerta.Aviso => ColorSemantico.Alerta,
                CajaInsights.NivelAlerta.Critico => ColorSemantico.Malo,
                _ => ColorSemantico.Neutro,
            });

            // Runs before any save, so a non-admin user with a critical difference sees the
            // figures on the label but cannot conciliate.
            if (alerta.Nivel == CajaInsights.NivelAlerta.Critico && !CajaService.EsAdminOGerente)
            {
                XtraMessageBox.Show(this,
                    "Diferencia crítica detectada. Se requiere autorización de Admin o Gerente.",
                    "Arqueo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string resumen =
                $"Efectivo esperado: {_efectivoEsperado:C}\n" +
                $"Efectivo contado:  {real:C}\n" +
                $"Diferencia:        {diff:C}\n\n" +
                $"{alerta.Mensaje}\n\n" +
                "¿Confirmar la conciliación con estas cifras?";
            // Any answer other than Yes leaves the form open with nothing saved.
            if (XtraMessageBox.Show(this, resumen,
                    alerta.Nivel == CajaInsights.NivelAlerta.Critico ? "Arqueo crítico" : "Confirmar arqueo",
                    MessageBoxButtons.YesNo,
                    alerta.Nivel == CajaInsights.NivelAlerta.Critico ? MessageBoxIcon.Warning : MessageBoxIcon.Question)
                != DialogResult.Yes)
            {
                return;
            }

            // The audit entry is written only after the save succeeds; on failure the form stays
            // open for another attempt.
            if (!ConfirmarYActualizar(real, diff))
                return;

            // Severity is Critical for a critical difference and Warning for every other level,
            // including Ok.
            AuditLogService.Log(
                "Caja",
                "ConciliarCortePreliminar",
                $"Folio {_folio} · Esperado {_efectivoEsperado:C} · Real {real:C} · Dif {diff:C} · Nivel {alerta.Nivel}",
                "CorteCaja",
                _folio,
                alerta.Nivel == CajaInsights.NivelAlerta.Critico ? "Critical" : "Warning",
                nameof(FrmArqueoCierrePreliminar));

            // OK tells the caller that the conciliation was saved, as opposed to the Cancel result
            // of the cancel button.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void PintarDiferencia(System.Drawing.Color tono)
        {
            // Suave turns the single tone into a matching background and text colour pair.
            var (fondo, letra) = ColorSemantico.Suave(tono);
            _lblDiferencia.Appearance.BackColor = fondo;
            _lblDiferencia.Appearance.ForeColor = letra;
            _lblDiferencia.Appearance.Options.UseBackColor = true;
            _lblDiferencia.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Catches any exception from the save, shows it with the cut's identifiers and returns
        /// false instead of rethrowing.
        /// </summary>
        private bool ConfirmarYActualizar(decimal real, decimal diff)
        {
            try
            {
                CajaCierreAutomaticoService.ConciliarArqueoPendiente(
                    _idCorteCaja, real, diff, _txtObservaciones.Text);
                return true;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmArqueoCierrePreliminar.ConfirmarYActualizar",
                    "No se pudo guardar la conciliación del arqueo. El corte sigue pendiente y la caja no se abrió; puede volver a intentarlo.",
                    ex, $"IdCorteCaja={_idCorteCaja} Folio={_folio} Real={real} Dif={diff}");
                return false;
            }
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture, so "1,234.50" gives
        /// 1234.50. Text that neither culture parses returns 0, which is then used as the counted
        /// amount.
        /// </summary>
        private static decimal ParseMonto(string s)
        {
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal a))
                return a;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out decimal b))
                return b;
            return 0m;
        }
    }
}

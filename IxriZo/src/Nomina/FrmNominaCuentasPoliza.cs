using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Nomina;

/// <summary>
/// Cuentas contables de la póliza automática del período de nómina: el cargo de sueldos y los
/// cuatro abonos (ISR retenido, IMSS del trabajador, otras deducciones y el neto a pagar), más los
/// parámetros patronales (prima de riesgo, impuesto sobre nóminas y prestaciones).
/// </summary>
public partial class FrmNominaCuentasPoliza : XtraForm
{
    private const string Titulo = "Nóminas";

    /// <summary>Huella de las cuentas tal como se leyeron: al cerrar, sin cambios, no se pregunta.</summary>
    private string _huella = string.Empty;

    /// <summary>
    /// Huella de los parámetros patronales numéricos: si no cambian, «Guardar» no crea una fila nueva
    /// que sólo anotaría el mismo valor en la bitácora (igual que en <c>FrmNominaIsn</c>).
    /// </summary>
    private string _huellaParametros = string.Empty;

    /// <summary>
    /// <c>true</c> sólo cuando la configuración se leyó de la base (o cuando, siendo la primera vez,
    /// el servidor confirmó que aún no existe). Si la lectura falló, «Guardar» queda deshabilitado:
    /// guardar con los campos en blanco habría BORRADO una configuración que existía y que el fallo
    /// de lectura no permitió ver — error irreversible en contabilidad.
    /// </summary>
    private bool _configuracionLeida;

    public FrmNominaCuentasPoliza()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Ventas.TemaTouch.AccionPrincipal(_btnGuardar);
    }

    private void FrmNominaCuentasPoliza_Load(object? sender, EventArgs e) => Cargar();

    private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private void FrmNominaCuentasPoliza_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close or an explicit Close() asks; a Windows shutdown or an application exit
        // closes without the prompt.
        if (e.Cancel || (e.CloseReason != CloseReason.UserClosing
                         && e.CloseReason != CloseReason.None)) return;
        // Si la configuración se leyó y no cambió nada, se cierra sin preguntar; si la lectura falló,
        // la huella vale string.Empty y habría siempre cambios que no lo son — el bloque de arriba
        // ya impide guardar en ese caso.
        if (!_configuracionLeida || string.Equals(Huella(), _huella, StringComparison.Ordinal)) return;
        // The default button is No, so pressing Enter keeps the form open.
        if (XtraMessageBox.Show(this,
                "Las cuentas de la póliza de nómina tienen cambios sin guardar.\n\n¿Cerrar sin guardarlos?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            e.Cancel = true;
    }

    private void Cargar()
    {
        try
        {
            _chkHabilitada.Checked = NominaContabilidadService.Habilitada();
            var c = NominaContabilidadService.LeerCuentas();
            _txtSueldos.Text   = c.SueldosSalarios;
            _txtIsr.Text       = c.IsrPorPagar;
            _txtImss.Text      = c.ImssPorPagar;
            _txtOtras.Text     = c.OtrasDeduccionesPorPagar;
            _txtAcreedores.Text = c.AcreedoresDiversos;

            var pa = NominaContabilidadService.LeerParametros();
            _txtPrima.Text       = Pct(pa.PrimaRiesgoPct);
            _txtIsn.Text         = Pct(pa.TasaIsnPct);
            _txtIsnExcluir.Text  = pa.IsnExcluir;
            // Invariant culture matches the invariant parse in Guardar, so the text read back
            // compares equal to what was written.
            _txtDiasAguinaldo.Text = pa.DiasAguinaldo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _txtPrimaVacacional.Text = Pct(pa.PctPrimaVacacional);

            _configuracionLeida = true;
            // Fingerprints are taken only after every field is filled, so the text as loaded (for
            // example "0.54355") is the reference and closing without edits does not ask.
            _huella = Huella();
            _huellaParametros = HuellaParametros();
        }
        catch (Exception ex)
        {
            _configuracionLeida = false;
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmNominaCuentasPoliza.Cargar",
                "No se pudo leer la configuración de la póliza de nómina. Para no reemplazar las " +
                "cuentas capturadas con campos vacíos, «Guardar» queda deshabilitado; cierre y vuelva " +
                "a abrir esta ventana cuando haya conexión.",
                ex);
        }
        finally
        {
            // Runs on both paths, so the button (disabled in the designer) turns on only after a
            // full read; a failure in any step, including reading parameters after the accounts,
            // keeps it off.
            _btnGuardar.Enabled = _configuracionLeida;
        }
    }

    private void Guardar()
    {
        // Si la configuración no se leyó, guardar mandaría todo en blanco y reemplazaría lo que
        // había (las cuentas y los parámetros patronales): el botón debe seguir deshabilitado.
        if (!_configuracionLeida) return;

        // Validación ANTES de guardar: un "%" o un número inválido aborta sin tocar la configuración.
        decimal? prima = null, tasa = null, primaVac = null;
        // Default used when the bonus-days box is left blank; it is the same 15 the range check
        // below accepts as the minimum, so a blank field saves 15.
        int dias = 15;
        if (!Leer(_txtPrima, "La prima de riesgo de trabajo es un porcentaje con punto decimal, por ejemplo 0.54355.", out prima))
            return;
        if (!Leer(_txtIsn, "La tasa del impuesto sobre nóminas es un porcentaje con punto decimal, por ejemplo 3 o 2.5.", out tasa))
            return;
        if (!Leer(_txtPrimaVacacional, "La prima vacacional es un porcentaje, por ejemplo 25.", out primaVac))
            return;
        if (!string.IsNullOrWhiteSpace(_txtDiasAguinaldo.Text))
        {
            // The upper limit 365 and MaxLength 3 in the designer both keep the value at three
            // digits or fewer.
            if (!int.TryParse(_txtDiasAguinaldo.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out dias)
                || dias < 15 || dias > 365)
            {
                XtraMessageBox.Show(this,
                    "Los días de aguinaldo son un número entero de 15 (el mínimo de ley) en adelante.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtDiasAguinaldo.Focus();
                return;
            }
        }
        if (primaVac.HasValue && primaVac.Value < 25m)
        {
            // El motor la sube ya al mínimo de ley; guardar menos confundiría con lo que aplica.
            XtraMessageBox.Show(this,
                "La prima vacacional no puede ser menor que el 25 % de ley (art. 80 LFT).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtPrimaVacacional.Focus();
            return;
        }

        // ISN y prestaciones en uso real sólo con el gate (igual que FrmNominaIsn): el rol Contador
        // no lo conserva y su cambio altera las cuotas/IMPAC y las provisiones de las pólizas
        // patronales siguientes.
        if (!string.Equals(HuellaParametros(), _huellaParametros, StringComparison.Ordinal) &&
            !IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                "Cambiar la prima de riesgo, el impuesto sobre nóminas o las prestaciones de la póliza patronal de nómina"))
            return;

        try
        {
            var cuentas = new IxriZo.Core.Nomina.CuentasNomina(
                _txtSueldos.Text.Trim(), _txtIsr.Text.Trim(), _txtImss.Text.Trim(), _txtOtras.Text.Trim(),
                _txtAcreedores.Text.Trim());
            NominaContabilidadService.GuardarConfiguracion(_chkHabilitada.Checked, cuentas);

            // Same fingerprint test as the permission gate above, so parameters are written only
            // when they changed and only after the gate passed; accounts are always saved, even
            // when only the checkbox or an account changed.
            if (!string.Equals(HuellaParametros(), _huellaParametros, StringComparison.Ordinal))
            {
                NominaContabilidadService.GuardarParametros(
                    new NominaContabilidadService.ParametrosPatronales(
                        prima, tasa, _txtIsnExcluir.Text.Trim(), dias,
                        primaVac ?? 25m));
                // Refresh the parameter fingerprint only after a successful write, so a failed
                // write still counts as a pending change on the next save.
                _huellaParametros = HuellaParametros();
            }

            // Taken after both writes, so an exception in either leaves the old fingerprint and
            // closing will still warn about unsaved changes.
            _huella = Huella();
            XtraMessageBox.Show(this, "Las cuentas de la póliza de nómina se guardaron.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmNominaCuentasPoliza.Guardar",
                "No se pudieron guardar las cuentas de la póliza de nómina.", ex);
        }
    }

    private string Huella()
    {
        // The unit separator character is unlikely to be typed into a field, so two different
        // field sets cannot join into the same string.
        const string Sep = "\u001F";
        return string.Join(Sep,
            _chkHabilitada.Checked ? "1" : "0", _txtSueldos.Text, _txtIsr.Text, _txtImss.Text,
            _txtOtras.Text, _txtAcreedores.Text, HuellaParametros());
    }

    /// <summary>Huella de los campos de parámetros patronales (prima, ISN, exclusiones y prestaciones).</summary>
    private string HuellaParametros()
    {
        const string Sep = "\u001F";
        // Trimmed text, so only added spaces do not count as a parameter change and do not ask for
        // permission; Huella uses the account texts untrimmed.
        return string.Join(Sep, _txtPrima.Text.Trim(), _txtIsn.Text.Trim(), _txtIsnExcluir.Text.Trim(),
            _txtDiasAguinaldo.Text.Trim(), _txtPrimaVacacional.Text.Trim());
    }

    /// <summary>
    /// Formats without trailing zeros and with a point in any culture, for example 0.543550 shows
    /// as "0.54355" and 25.00 as "25"; null gives an empty box.
    /// </summary>
    private static string Pct(decimal? v) => v?.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Lee un porcentaje como <c>NominaIsnPage.Porcentaje</c>: campo vacío = parámetro sin fijar;
    /// «%», letras o un número mayor que 100 abortan y devuelven <c>false</c> con un mensaje de
    /// formato.
    /// </summary>
    private bool Leer(DevExpress.XtraEditors.TextEdit campo, string ayuda, out decimal? valor)
    {
        valor = null;
        // Blank is accepted and returns null, meaning the parameter is not set.
        if (string.IsNullOrWhiteSpace(campo.Text)) return true;
        valor = IxriZo.Core.Nomina.PolizaNominaPatronalPlan.Porcentaje(campo.Text);
        // A value over 100 and an unparseable text (null) both fail here, for example "101" or
        // "3%".
        if (valor.HasValue && valor.Value <= 100m) return true;
        XtraMessageBox.Show(this, ayuda, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        campo.Focus();
        return false;
    }
}

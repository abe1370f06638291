/*
 * Shows which of this caja's conexion.ini options would be copied into the database, and copies
 * them when asked. On load, Cargar reads the caja id and asks MigracionIniService.Previsualizar
 * for a plan. It keeps that plan in _plan, binds masked rows built by Convertir, and sets the
 * status text and button states. Each of the three action buttons ends in AplicarCon with a NetPay
 * decision. AplicarCon checks the permission, hands the stored _plan to
 * MigracionIniService.Aplicar, reports the result and then calls Cargar again. Applying therefore
 * uses the plan that was on screen, not a fresh read.
 */
using System.Globalization;
using System.Windows.Forms;
using IxriZo.Core.Configuracion;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Configuracion;

/// <summary>
/// Ventana para importar del conexion.ini de esta caja a la base de datos: las
/// opciones que la base todavía no tiene para esta caja se copian como valores
/// de esta caja.
/// </summary>
public partial class FrmImportarIni : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Checked in AplicarCon through RoleGuard.RequirePermissionEstricto together with the
    /// description below; opening the window does not check it.
    /// </summary>
    internal const string Permiso = "FUNC_CFG_SISTEMA";
    internal const string DescripcionPermiso = "Copiar el conexion.ini de esta caja a la base de datos";

    // Lo que esta ventana enseña en lugar de un secreto.
    private const string TextoSecreto = "(secreto)";

    // El plan tal como lo deja MigracionIniService.Previsualizar().
    private IReadOnlyList<EscrituraIni> _plan = [];

    /// <summary>Una fila del grid.</summary>
    public sealed class Renglon
    {
        /// <summary>
        /// Set by Convertir only for rows left unwritten because they could not be decrypted. The
        /// RowStyle handler reads it, and no grid column shows it.
        /// </summary>
        internal bool NoMigrada { get; init; }

        /// <summary>
        /// These four property names must match the FieldName values of the grid columns, because
        /// automatic column population is off; renaming one unbinds its column.
        /// </summary>
        public string Clave { get; init; } = string.Empty;
        public string ValorEnBase { get; init; } = string.Empty;
        public string ValorDelIni { get; init; } = string.Empty;
        public string QueSeHara { get; init; } = string.Empty;
    }

    /// <inheritdoc />
    public FrmImportarIni()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it subscribes to gvPlan, which does not exist
        // before then.
        ConfigurarUi();
    }

    // Los renglones que no se pudieron migrar se pintan con el color de alerta.
    private void ConfigurarUi()
    {
        gvPlan.RowStyle += (_, e) =>
        {
            // Negative handles are not data rows, so they and any row that is not a flagged
            // Renglon keep the default style.
            if (e.RowHandle < 0 || gvPlan.GetRow(e.RowHandle) is not Renglon renglon || !renglon.NoMigrada)
                return;

            var (fondo, letra) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = letra;
            // HighPriority lets the alert colours win over other row appearances, such as the
            // focused row.
            e.HighPriority = true;
        };
    }

    private void FrmImportarIni_Load(object? sender, EventArgs e) => Cargar();

    // ---------------------------------------------------------------
    // La vista previa, contra la base y contra la caja. Sin caja en
    // conexion.ini no hay a qué caja copiar su configuración.
    // ---------------------------------------------------------------
    private void Cargar()
    {
        // Only the caja id matters here. If it is null or not positive there is no target, so the
        // method returns before any database read, with an empty grid and Aplicar disabled.
        var (_, idCaja) = ConfigService.ContextoScope();
        if (!idCaja.HasValue || idCaja.Value <= 0)
        {
            _plan = [];
            gridPlan.DataSource = new List<Renglon>();
            lblEstado.Text = "Esta computadora no tiene caja en su conexion.ini " +
                             "([General] IdCaja): no hay a qué caja copiar su configuración. " +
                             "Configure la caja de esta computadora y vuelva a abrir esta ventana.";
            btnAplicar.Enabled = false;
            return;
        }

        bool yaMigrada;
        try
        {
            // Both reads share one catch, so either failure leaves the same empty, non-applicable
            // state as having no caja.
            _plan = MigracionIniService.Previsualizar();
            yaMigrada = new ConfigService().EstaCajaMigrada(idCaja);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmImportarIni] no se pudo leer la vista previa", ex);
            _plan = [];
            gridPlan.DataSource = new List<Renglon>();
            lblEstado.Text = "No se pudo leer la configuración de la base: " + ex.Message +
                             " Revise la conexión y vuelva a abrir esta ventana.";
            btnAplicar.Enabled = false;
            return;
        }

        // The grid gets converted, masked copies; _plan keeps the raw entries that AplicarCon
        // passes on.
        gridPlan.DataSource = _plan.Select(Convertir).ToList();

        // Both NetPay choice buttons start hidden and appear only when the plan reports a
        // conflict.
        var hayConflictoNetPay = MigracionIni.HayConflictoNetPay(_plan);
        btnUsarIniNetPay.Visible = hayConflictoNetPay;
        btnConservarBaseNetPay.Visible = hayConflictoNetPay;

        var aEscribir = _plan.Count(p => p.Escribir);
        // Kept entries are recognised by their exact Motivo text, so this string must match the
        // one the plan produces.
        var conservadas = _plan.Count(p => !p.Escribir && p.Motivo == "La base ya tiene un valor para esta caja.");
        var noMigradas = MigracionIni.NoMigradas(_plan).Count;

        var caja = idCaja.Value.ToString(CultureInfo.InvariantCulture);
        // For example, caja 5 not yet migrated, with 2 entries to write and 1 kept, reads "La caja
        // 5 todavía no copia... Por copiar: 2. Se conservan las de la base: 1."
        var estado = yaMigrada
            ? $"La caja {caja} ya copió su conexion.ini a la base: lee estas opciones de la base y su conexion.ini ya no cuenta."
            : $"La caja {caja} todavía no copia su conexion.ini a la base: mientras tanto, lo que la base no tenga se lee del conexion.ini.";
        estado += _plan.Count == 0
            ? " El conexion.ini de esta caja no trae ninguna de estas opciones con valor."
            : $" Por copiar: {aEscribir}. Se conservan las de la base: {conservadas}." +
              (noMigradas > 0
                  ? $" No se pudieron descifrar en esta computadora: {noMigradas}; vuelva a capturarlas en su pantalla de configuración."
                  : string.Empty);
        if (hayConflictoNetPay)
        {
            estado += " NetPay: la base ya tiene otra configuración para esta caja y no se copió nada; " +
                      "la caja sigue cobrando con su conexion.ini hasta que se elija " +
                      "«Usar la del conexion.ini» (se copia encima de la de la base) o " +
                      "«Conservar la de la base» (la del conexion.ini deja de contar).";
        }
        lblEstado.Text = estado;

        // A caja that is not yet migrated can still apply with nothing to write. For aEscribir 0
        // and yaMigrada false the button is enabled and reads "Aplicar (0 opciones)"; only a count
        // of exactly 1 uses the singular.
        btnAplicar.Enabled = aEscribir > 0 || !yaMigrada;
        btnAplicar.Text = aEscribir == 1
            ? "Aplicar (1 opción)"
            : "Aplicar (" + aEscribir.ToString(CultureInfo.InvariantCulture) + " opciones)";
    }

    // Los valores de las claves secretas se enseñan enmascarados.
    private static Renglon Convertir(EscrituraIni e)
    {
        // A key that ClavesMovidas does not know counts as not secret, so its values are shown
        // unmasked.
        var secreto = ClavesMovidas.Buscar(e.Clave)?.EsSecreto ?? false;

        return new Renglon
        {
            Clave = e.Clave,
            ValorEnBase = Censura(e.ValorBase),
            ValorDelIni = Censura(e.ValorIni),
            QueSeHara = e.Motivo,
            NoMigrada = !e.Escribir && e.Motivo == "No se pudo descifrar en esta computadora.",
        };

        // For a secret key: null gives "(sin valor)", "" stays empty, and "abc" gives "(secreto)".
        // For a non-secret key, only null is replaced.
        string Censura(string? valor)
        {
            if (valor is null)
                return "(sin valor)";
            return secreto && valor.Length > 0 ? TextoSecreto : valor;
        }
    }

    /// <summary>
    /// The automatic decision applies without a confirmation dialog, unlike the two NetPay choices.
    /// </summary>
    private void btnAplicar_Click(object? sender, EventArgs e)
        => AplicarCon(DecisionNetPay.Automatica);

    private void btnUsarIniNetPay_Click(object? sender, EventArgs e)
    {
        // Any answer other than Yes returns without applying anything.
        if (XtraMessageBox.Show(this,
                "La configuración de NetPay del conexion.ini se copiará como valores de esta caja " +
                "ENCIMA de la que la base tiene para ella: desde ahí la caja cobra con el comercio, " +
                "el host y las credenciales de su conexion.ini, ahora guardados en la base." +
                $"{Environment.NewLine}{Environment.NewLine}¿Continuar?",
                "Importar del conexion.ini",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        AplicarCon(DecisionNetPay.UsarIni);
    }

    private void btnConservarBaseNetPay_Click(object? sender, EventArgs e)
    {
        if (XtraMessageBox.Show(this,
                "Se conservará la configuración de NetPay de la base y la del conexion.ini dejará de contar: " +
                "desde ahí la caja cobra con el comercio, el host y las credenciales capturados en " +
                "Configuración → Integración de terminales." +
                $"{Environment.NewLine}{Environment.NewLine}¿Continuar?",
                "Importar del conexion.ini",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        AplicarCon(DecisionNetPay.ConservarLaDeLaBase);
    }

    private void AplicarCon(DecisionNetPay decisionNetPay)
    {
        // A denied permission returns before anything is written and skips the reload.
        if (!RoleGuard.RequirePermissionEstricto(this, Permiso, DescripcionPermiso))
            return;

        MigracionIniService.Resultado resultado;
        try
        {
            // The finally block clears the wait cursor whether Aplicar returns or throws.
            UseWaitCursor = true;
            resultado = MigracionIniService.Aplicar(_plan, decisionNetPay);
        }
        catch (Exception ex)
        {
            // An exception is logged and shown, then the method returns without calling Cargar, so
            // the grid keeps showing the plan as it was.
            AppLogger.Error("[FrmImportarIni] no se pudo aplicar", ex);
            XtraMessageBox.Show(this,
                "No se copió nada: " + ex.Message +
                $"{Environment.NewLine}{Environment.NewLine}La copia se hace completa o no se hace, así que no quedó nada a medias.",
                "Importar del conexion.ini", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            UseWaitCursor = false;
        }

        if (!resultado.Aplicado)
        {
            // A plan that was not applied only shows its Motivo as a warning; execution still
            // reaches Cargar below.
            XtraMessageBox.Show(this, resultado.Motivo, "Importar del conexion.ini",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            // Called only after a successful apply, before the summary is shown.
            HoraCajaInstantanea.Recargar();

            // The summary counts come from resultado.Plan rather than _plan. Each optional
            // paragraph is added only when its case holds: decryption failures, a pending Motivo,
            // or a NetPay conflict or kept database configuration.
            var noMigradas = MigracionIni.NoMigradas(resultado.Plan).Count;
            XtraMessageBox.Show(this,
                $"Se copiaron {resultado.Escritas.ToString(CultureInfo.InvariantCulture)} opción(es) a la base como valores de esta caja, con su rastro en la bitácora. " +
                "Desde ahora esta caja lee estas opciones de la base." +
                (noMigradas > 0
                    ? $"{Environment.NewLine}{Environment.NewLine}{noMigradas.ToString(CultureInfo.InvariantCulture)} secreto(s) no se pudieron descifrar en " +
                      "esta computadora y no se copiaron: vuelva a capturarlos en su pantalla de configuración."
                    : string.Empty) +
                (MigracionIni.QuedaPendiente(resultado.Plan)
                    ? $"{Environment.NewLine}{Environment.NewLine}{resultado.Motivo}"
                    : string.Empty) +
                (resultado.NetPay == EstadoNetPay.Conflicto
                    ? $"{Environment.NewLine}{Environment.NewLine}NetPay no se copió: la base ya tiene otra " +
                      "configuración para esta caja. Elija «Usar la del conexion.ini» o «Conservar la de la base»; " +
                      "mientras tanto la caja sigue cobrando con su conexion.ini."
                    : resultado.NetPay == EstadoNetPay.ConservarBase
                        ? $"{Environment.NewLine}{Environment.NewLine}NetPay: se conservó la configuración de la base."
                        : string.Empty),
                "Importar del conexion.ini", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // Re-reads the plan after both a warning and a success, so the counts, NetPay buttons and
        // Aplicar state reflect the database as it is now.
        Cargar();
    }
}

/*
 * Plugs the payroll module into the shared shell base by overriding its title, menu group, form
 * namespace, migration version and schema probe. It treats one permission as strict. It also
 * builds a warning naming each entry that lacks an ISR tariff for the current year, or returns
 * null when none is missing.
 */
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Nomina;

/// Cascarón del módulo NÓMINA: expone el árbol del módulo (sección "Nómina")
/// vía la capa común de <see cref="ModuloShellForm"/>.
public sealed class FrmNominaShell : ModuloShellForm
{
    private System.ComponentModel.IContainer components;

    public FrmNominaShell()
    {
        InitializeComponent();
    }

    protected override string TituloModulo  => "Nóminas";
    protected override string GrupoMenu     => "Nómina";
    protected override string NamespaceFormularios => "IxriZo.Nomina";
    protected override string VersionMigracion     => "1.9.215";

    private protected override ResultadoSonda SondearEsquema() => NominaPeriodoService.SondearEsquema();

    /// La configuración de los conceptos de nómina es un permiso estricto.
    protected override bool GateEstricto(string permiso)
        => string.Equals(permiso, "FUNC_NOM_CONCEPTO_CONFIGURAR", StringComparison.Ordinal);

    protected override string? AvisoDelModulo()
    {
        // The year comes from HorarioSistema rather than DateTime directly, so 2025 becomes "2025"
        // for both the diagnostic query and the message.
        var vigente = HorarioSistema.Ahora().Date.Year.ToString();
        var sinTarifa = NominaTablasFiscalesService.DiagnosticoVigencia(vigente)
            .Where(d => !d.TieneTarifaIsr)
            .ToList();
        if (sinTarifa.Count == 0) return null;
        return $"⚠ Falta la tarifa ISR {vigente} para: " +
               $"{string.Join(", ", sinTarifa.Select(f => f.Descripcion))} — Tablas fiscales.";
    }

    protected override void Dispose(bool disposing)
    {
        // Nothing shown assigns components, so this null check lets disposal proceed without it.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        Name = "FrmNominaShell";
        Text = "Nóminas";
        ResumeLayout(false);
    }
}

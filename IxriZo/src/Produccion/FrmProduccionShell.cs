/*
 * Supplies the Production module's title, menu group, form namespace and migration version to the
 * ModuloShellForm base through overrides, and hands the schema probe to ProduccionOrdenService.
 */
using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Produccion;

/// <summary>
/// Shell del módulo "Producción". Indica la versión de migración del
/// esquema y lo sondea mediante ProduccionOrdenService.
/// </summary>
public sealed class FrmProduccionShell : ModuloShellForm
{
    private System.ComponentModel.IContainer components;

    public FrmProduccionShell()
    {
        InitializeComponent();
    }

    protected override string TituloModulo => "Producción";
    protected override string GrupoMenu => "Producción";
    protected override string NamespaceFormularios => "IxriZo.Produccion";
    protected override string VersionMigracion => "1.9.213";
    /// <summary>
    /// Returns the service's probe result unchanged, with no checks of its own.
    /// </summary>
    private protected override ResultadoSonda SondearEsquema()
        => ProduccionOrdenService.SondearEsquema();

    protected override void Dispose(bool disposing)
    {
        // The container is disposed only on explicit disposal, not from a finalizer; base.Dispose
        // runs in both cases.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        Name = "FrmProduccionShell";
        Text = "Producción";
        ResumeLayout(false);
    }
}

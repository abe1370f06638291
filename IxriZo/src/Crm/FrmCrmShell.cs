/*
 * Configures the CRM module window on top of ModuloShellForm by supplying its title, menu group,
 * form namespace, migration version and schema probe (delegated to CrmService), plus a warning
 * shown when the current user cannot see any prospect.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Crm;

public sealed class FrmCrmShell : ModuloShellForm
{
    private IContainer components;

    public FrmCrmShell()
    {
        InitializeComponent();
    }

    protected override string TituloModulo => "CRM - Prospectos y oportunidades";

    protected override string GrupoMenu => "Prospectos";

    protected override string NamespaceFormularios => "IxriZo.Crm";

    protected override string VersionMigracion => "1.9.320.109";

    private protected override ResultadoSonda SondearEsquema() => CrmService.SondearEsquema();

    protected override string AvisoDelModulo()
    {
        try
        {
            CrmContexto contexto = CrmContexto.Actual();
            // A user without permission to see everything and with no seller id (null counts as 0)
            // would get an empty prospect list, so the message explains how to assign one;
            // returning null means no warning.
            if (!contexto.VerTodos && (contexto.IdVendedor ?? 0) <= 0)
                return "Su usuario no tiene un vendedor asignado, así que no verá ningún prospecto. Asígnele uno en Catálogos → Personal → Cajeros (o Administración → Usuarios).";
            return null;
        }
        catch
        {
            // Any failure while reading the current context yields no warning instead of stopping
            // the module from opening.
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        Name = "FrmCrmShell";
        Text = "CRM";
        ResumeLayout(false);
    }
}

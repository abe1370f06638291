using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Estacionamiento;

/// <summary>
/// Shell del módulo de Estacionamiento. Fija los datos descriptivos del
/// módulo, sondea su esquema y deja el aviso operativo de que no hay tarifa
/// vigente capturada para la tienda actual.
/// </summary>
public sealed class FrmEstacionamientoShell : ModuloShellForm
{
    private System.ComponentModel.IContainer components;

    /// <summary>Constructor por defecto.</summary>
    public FrmEstacionamientoShell()
    {
        InitializeComponent();
    }

    /// <summary>Título que muestran el título de ventana y el encabezado.</summary>
    protected override string TituloModulo => "Estacionamiento";

    /// <summary>Carpeta de módulo en el árbol del menú.</summary>
    protected override string GrupoMenu => "Estacionamiento";

    /// <summary>Espacio de nombres donde buscar el formulario del menú.</summary>
    protected override string NamespaceFormularios => "IxriZo.Estacionamiento";

    /// <summary>Versión del script de esquema que documenta este shell.</summary>
    protected override string VersionMigracion => "1.9.320.102";

    /// <summary>Sondea el esquema del módulo de estacionamiento.</summary>
    private protected override ResultadoSonda SondearEsquema() => EstacionamientoService.SondearEsquema();

    /// <summary>
    /// El aviso operativo del módulo: si la tienda no tiene tarifa capturada no
    /// se puede cobrar ningún boleto. Si la consulta de tarifa falla, el aviso
    /// se omite en silencio.
    /// </summary>
    protected override string? AvisoDelModulo()
    {
        try
        {
            // Without the schema the tariff query cannot run, so the check returns no notice
            // rather than querying tables that may not exist yet; the schema probe reports that
            // case on its own.
            if (!EstacionamientoService.EsquemaDisponible()) return null;
            var service = new EstacionamientoService();
            // The notice depends only on whether a current tariff exists for Program.IdTienda; its
            // contents are not checked.
            return service.ObtenerTarifaVigente(Program.IdTienda) is null
                ? "No hay tarifa vigente capturada para esta tienda: sin ella no se puede cobrar ningún boleto. Captúrela en «Tarifas»."
                : null;
        }
        catch
        {
            // Any failure in the tariff query drops the notice, so opening the shell never depends
            // on it. A null return means the same as "tariff present", so a failing query cannot
            // be told apart from a configured store here.
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // components may stay null when the designer adds no components, hence the check before
        // disposing.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Name = "FrmEstacionamientoShell";
        Text = "Estacionamiento";
        ResumeLayout(false);
    }
}

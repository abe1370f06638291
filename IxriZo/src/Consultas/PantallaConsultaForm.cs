using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraLayout;
using IxriZo.Consultas;
using IxriZo.Core.Reportes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Base de las consultas: barra de filtros, etiquetas, aviso de vacío y presentación de errores comunes.
/// </summary>
public class PantallaConsultaForm : XtraForm
{
    /// <summary>Formato de dinero de TODAS las consultas: "$ 120.00" (no "120 $"). Se centraliza aquí para usarlo en cualquier consulta.</summary>
    protected internal const string FormatoDinero = "$ #,##0.00";

    private System.ComponentModel.IContainer? components;

    public PantallaConsultaForm()
    {
        InitializeComponent();
    }

    /// <summary>Barra de filtros/acción arriba, con un grosor estándar de 44px; alturas distintas se pasan como parámetro.</summary>
    protected static PanelControl NuevaBarraFiltros(int alto = 44) => new() { Dock = DockStyle.Top, Height = alto };

    /// <summary>Etiqueta de texto tamaño natural, al lado del control sin Dock propio.</summary>
    protected static LabelControl Etiqueta(string texto, int x, int y)
        => new() { Text = texto, Location = new Point(x, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(TextRenderer.MeasureText(texto, Control.DefaultFont).Width + 6, 20) };

    /// <summary>Aviso centrado cuando no hay datos para los filtros.</summary>
    protected static LabelControl AvisoVacio(string texto)
    {
        LabelControl aviso = new() { Text = texto, Dock = DockStyle.Top, Height = 26 };
        aviso.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
        return aviso;
    }

    /// <summary>
    /// The context shown is prefixed with the concrete form type, e.g. "VentasForm: cargar", while
    /// the user message is the same for every screen.
    /// </summary>
    protected void Error(string donde, Exception ex)
        => ErroresUi.Mostrar(this, GetType().Name + ": " + donde, "No se pudo completar la operación.", ex);

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        Name = "PantallaConsultaForm";
        ResumeLayout(false);
    }
}

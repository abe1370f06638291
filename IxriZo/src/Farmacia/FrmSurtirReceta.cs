using System.Globalization;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Farmacia;

/// <summary>
/// Pantalla de CONSULTA: el cajero ve los medicamentos recetados y su avance de surtido.
/// NO es una pantalla de facturación: el medicamento se surte y se cobra en la ventana de
/// Punto de Venta normal, igual que cualquier otra venta, y ahí mismo se registra el libro
/// de control. Aquí no se toca nada: solo se informa, sin ambigüedad.
/// </summary>
public sealed partial class FrmSurtirReceta : XtraForm
{
    private readonly Receta _receta;

    public FrmSurtirReceta(Receta receta)
    {
        _receta = receta;
        // Must run before ConfigurarUi, which fills controls that are created here.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Solo se muestran los renglones que todavía quedan por surtir.
        _grid.DataSource = _receta.Detalle.Where(d => d.CantidadPendiente > 0).ToList();

        var (bgAviso, fgAviso) = IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Alerta);
        _lblAviso.Appearance.BackColor = bgAviso;
        _lblAviso.Appearance.ForeColor = fgAviso;
        _lblAviso.Appearance.Options.UseBackColor = true;
        _lblAviso.Appearance.Options.UseForeColor = true;

        PintarCabecera();
    }

    /// <summary>Llena la cabecera y pinta el semáforo de vigencia con las constantes centralizadas.</summary>
    private void PintarCabecera()
    {
        // FolioInterno must not be null here because its Length is read. When it is empty, only
        // FolioReceta is shown.
        _lblFolioVal.Text = Dato(_receta.FolioInterno.Length > 0
            ? $"{_receta.FolioInterno}  ({_receta.FolioReceta})"
            : _receta.FolioReceta);
        _lblMedicoVal.Text = $"{_receta.NombreMedico}  |  Cédula: {_receta.CedulaMedico}";
        _lblPacienteVal.Text = Dato(_receta.NombrePaciente);
        // Shows the refill about to be dispensed, not the ones already done. For example, 0 done
        // with a limit of 3 reads "Surtido 1 de 3".
        _lblSurtidoVal.Text = $"Surtido {_receta.SurtidosRealizados + 1} de {_receta.MaxSurtidos}";

        Color baseBg;
        string txt;
        if (_receta.FechaVencimiento.HasValue)
        {
            int dias = _receta.DiasParaVencer;
            _lblVigVal.Text = $"{_receta.FechaVencimiento.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}  ({dias} días)";
            // The order of the checks matters because each one assumes the earlier ones failed.
            // Zero or fewer days means expired, 1–3 means very close, 4–7 means close, and 8 or
            // more means valid.
            if (dias <= 0) { baseBg = IxriZo.Helpers.ColorSemantico.Malo; txt = "⛔ VENCIDA"; }
            else if (dias <= 3) { baseBg = IxriZo.Helpers.ColorSemantico.Alerta; txt = "⚠ MUY PRÓXIMA"; }
            else if (dias <= 7) { baseBg = IxriZo.Helpers.ColorSemantico.Alerta; txt = "⚠ PRÓXIMA"; }
            else { baseBg = IxriZo.Helpers.ColorSemantico.Bueno; txt = "✔ VIGENTE"; }
        }
        else
        {
            _lblVigVal.Text = "Sin fecha de vencimiento";
            baseBg = IxriZo.Helpers.ColorSemantico.Neutro; txt = "SIN VENCIMIENTO";
        }

        var (semBg, semFg) = IxriZo.Helpers.ColorSemantico.Suave(baseBg);
        _pnlSemaforo.Appearance.BackColor = semBg;
        _pnlSemaforo.Appearance.Options.UseBackColor = true;
        _lblSemaforo.Appearance.ForeColor = semFg;
        _lblSemaforo.Appearance.Options.UseForeColor = true;
        _lblSemaforo.Text = txt;
    }

    /// <summary>
    /// Blank or null values become a single space, the same text the designer gives these labels,
    /// so an empty field never shows an empty string.
    /// </summary>
    private static string Dato(string? s) => string.IsNullOrWhiteSpace(s) ? " " : s;

    /// <summary>Resalta con el color de alerta los renglones marcados como controlados.</summary>
    private void View_RowStyle(object? sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
    {
        // RowStyle can fire for handles that hold no RecetaDetalle, and those rows are left
        // unstyled.
        if (_view.GetRow(e.RowHandle) is not RecetaDetalle det) return;
        if (!det.EsControlado) return;

        var (bg, fg) = IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Alerta);
        e.Appearance.BackColor = bg;
        e.Appearance.ForeColor = fg;
        // Lets the controlled-drug colour win over the grid's own row appearances.
        e.HighPriority = true;
    }
}

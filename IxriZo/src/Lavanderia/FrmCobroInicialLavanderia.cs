/*
 * Modal dialog shown when an order is received, letting the user charge the full total now, charge
 * nothing, or take a partial advance. The constructor stores the total and styles the controls.
 * Each button handler sets Decision, and Anticipo for a partial advance, before setting
 * DialogResult to OK, which ends a ShowDialog call, so callers should read these properties only
 * after an OK result.
 */
using System;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia;

public sealed partial class FrmCobroInicialLavanderia : XtraForm
{
    /// <summary>
    /// Kept so the advance handler can compare the entered amount with the order total.
    /// </summary>
    private readonly decimal _total;
    public CobroInicial Decision { get; private set; }
    public decimal Anticipo { get; private set; }
    public FrmCobroInicialLavanderia(string folio, decimal total)
    {
        InitializeComponent();
        _total = total;
        ConfigurarUi(folio, total);
    }

    private void ConfigurarUi(string folio, decimal total)
    {
        _lblFolio.Text = "Orden " + folio;
        _lblFolio.Appearance.Font = TemaTouch.Fuente(13f, bold: true);
        _lblFolio.Appearance.ForeColor = TemaTouch.AzulFuerte;
        _lblFolio.Appearance.Options.UseFont = true;
        _lblFolio.Appearance.Options.UseForeColor = true;

        _lblTotal.Text = $"Total: {total:C2}";
        _lblTotal.Appearance.Font = TemaTouch.Fuente(11f);
        _lblTotal.Appearance.Options.UseFont = true;

        foreach (var btn in new[] { _btnCobrarTodo, _btnNoCobrar, _btnDejarAnticipo })
        {
            btn.Appearance.Font = TemaTouch.Fuente(10f, bold: true);
            btn.Appearance.Options.UseFont = true;
        }

        // Caps the spinner at the order total; the designer already sets the minimum to 0, so for
        // a 350 total the range is 0 to 350.
        _spnAnticipo.Properties.MaxValue = total;
        _spnAnticipo.EditValue = 0m;
        _lblAyuda.Appearance.ForeColor = TemaTouch.TextoTenue;
        _lblAyuda.Appearance.Options.UseForeColor = true;
    }

    private void BtnCobrarTodo_Click(object sender, EventArgs e)
    {
        Decision = CobroInicial.Todo;
        DialogResult = DialogResult.OK;
    }

    private void BtnNoCobrar_Click(object sender, EventArgs e)
    {
        Decision = CobroInicial.Nada;
        DialogResult = DialogResult.OK;
    }

    private void BtnDejarAnticipo_Click(object sender, EventArgs e)
    {
        // A null EditValue counts as zero, so it falls into the prompt below.
        decimal importe = _spnAnticipo.EditValue is null
            ? 0m
            : Convert.ToDecimal(_spnAnticipo.EditValue);

        if (importe <= 0m)
        {
            XtraMessageBox.Show("Capture el importe del anticipo.", "Anticipo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _spnAnticipo.Focus();
            return;
        }
        // Si el anticipo cubre el total, se ofrece cobrar la orden completa.
        if (importe >= _total)
        {
            // Declining keeps the dialog open so a smaller amount can be entered.
            var r = XtraMessageBox.Show(
                "El anticipo cubre el total.\n\n¿Cobrar la orden completa?",
                "Anticipo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes)
                return;
            // Anticipo is left at 0 here, since the whole order is charged instead.
            Decision = CobroInicial.Todo;
            DialogResult = DialogResult.OK;
            return;
        }

        Decision = CobroInicial.Anticipo;
        Anticipo = importe;
        DialogResult = DialogResult.OK;
    }
}

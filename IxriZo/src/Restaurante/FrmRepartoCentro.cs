/*
 * Shows a dialog where the cashier chooses how a table's shared lines (seat 0 or less) are split
 * among diners and which seats pay them. Preguntar returns early when there is nothing to split,
 * otherwise ConfigurarUi loads the lines and fills the seat checklist. Refrescar recomputes a live
 * preview through ComensalesComanda.Repartir on every mode or check change. Accepting stores a
 * Decision, which Preguntar returns only when the dialog ends with OK.
 */
using System.Globalization;
using System.Text;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Reparte lo pedido al <b>centro</b> de una mesa entre los comensales que
/// lo pagan. Puede hacerlo en partes iguales o en proporción a lo que
/// consumió cada uno.
///
/// <para>
/// Cada línea propia lleva un número de lugar. Las líneas sin lugar
/// (0 o menos) son del centro; ver <see cref="ComensalesComanda"/>.
/// </para>
/// </summary>
public class FrmRepartoCentro : XtraForm
{
    public FrmRepartoCentro()
    {
        InitializeComponent();
    }

    /// <param name="lineas">
    /// Las líneas de la mesa como <c>(lugar, cantidad, subtotal)</c>;
    /// lugar 0 o menor es lo del centro.
    /// </param>
    public static Decision? Preguntar(
        IWin32Window? owner,
        IEnumerable<(int Lugar, int Cantidad, decimal Subtotal)> lineas,
        int comensales,
        out bool sinCentro)
    {
        // Materialized once because the lines are walked several times here and again in
        // ConfigurarUi.
        var todas = lineas.ToList();
        // Seats 0, 1 and 2 give false and open the dialog; only seat 0, or only seats 1 and 2,
        // give true.
        sinCentro = !todas.Any(l => l.Lugar <= 0) || todas.All(l => l.Lugar <= 0);
        if (sinCentro)
        {
            // Sin centro, o sin ningún propio: no hay nada que repartir.
            // Lo distinguimos de una cancelación del cajero.
            return null;
        }

        using var form = new FrmRepartoCentro();
        form.ConfigurarUi(todas, comensales);
        // Cancel or closing the window also yields null, but with sinCentro false, so the caller
        // can tell it apart from nothing to split.
        return form.ShowDialog(owner) == DialogResult.OK ? form._decision : null;
    }

    // ---------------------------------------------------------------------
    // Estado y UI

    private List<(int Lugar, int Cantidad, decimal Subtotal)> _lineas = new();
    /// <summary>
    /// Stays null until Aceptar is clicked with at least one seat checked.
    /// </summary>
    private Decision? _decision;

    /// <summary>
    /// Must run before the dialog is shown, since Refrescar and the live preview read _lineas.
    /// </summary>
    internal void ConfigurarUi(
        List<(int Lugar, int Cantidad, decimal Subtotal)> lineas,
        int comensales)
    {
        _lineas = lineas;
        var centro = lineas.Where(l => l.Lugar <= 0).Sum(l => l.Subtotal);

        lblCentro.Text = $"Al centro: {Pesos(centro)}";
        Diseno.Rotulo(lblCentro, Diseno.Tipo.Realce, Diseno.Paleta.Texto);
        Diseno.Boton(btnAceptar, EstiloBoton.Relleno, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
        Diseno.Boton(btnCancelar, EstiloBoton.Tinte, Diseno.Paleta.Gris, Diseno.Tipo.Realce);

        // Se listan tantos lugares como el mayor entre la cantidad de
        // comensales y el mayor lugar cargado en las líneas.
        int mayor = Math.Max(
            ComensalesComanda.Comensales(comensales),
            lineas.Where(l => l.Lugar > 0).Select(l => l.Lugar).DefaultIfEmpty(0).Max());

        chkComensales.Items.Clear();
        for (int lugar = 1; lugar <= mayor; lugar++)
        {
            // Seat 2 with subtotals 100 and 50 gives 150 and starts checked; a seat with no lines
            // gives 0 and starts unchecked.
            var propio = lineas.Where(l => l.Lugar == lugar).Sum(l => l.Subtotal);
            // The item value is the seat number, which Marcados reads back.
            chkComensales.Items.Add(
                lugar,
                $"{ComensalesComanda.Rotulo(lugar)} — consumió {Pesos(propio)}",
                propio > 0 ? CheckState.Checked : CheckState.Unchecked,
                true);   // siempre habilitado
        }

        rgModo.SelectedIndex = 0;  // partes iguales
        Refrescar();
    }

    /// <summary>
    /// Index 1 means proportional; any other index, including none selected, means equal parts.
    /// </summary>
    private RepartoCentro Modo => rgModo.SelectedIndex == 1
        ? RepartoCentro.ProporcionalAlConsumo
        : RepartoCentro.PartesIguales;

    private List<int> Marcados()
    {
        var lista = new List<int>();
        for (int i = 0; i < chkComensales.Items.Count; i++)
            if (chkComensales.Items[i].CheckState == CheckState.Checked)
                lista.Add(Convert.ToInt32(((ListBoxItem)chkComensales.Items[i]).Value));
        return lista;
    }

    /// <summary>Lo que paga cada comensal, en vivo.</summary>
    private void Refrescar()
    {
        var pagan = Marcados();
        // With no payer the centre total would have no one to land on, so accepting is blocked.
        btnAceptar.Enabled = pagan.Count > 0;

        if (pagan.Count == 0)
        {
            lblVista.Text = "Marque al menos a un comensal: lo del centro tiene que pagarlo alguien.";
            return;
        }

        // Gets every line, own and shared, plus the checked seats in list order.
        var partes = ComensalesComanda.Repartir(_lineas, Modo, pagan);
        var sb = new StringBuilder();
        foreach (var p in partes)
            sb.AppendLine($"{ComensalesComanda.Rotulo(p.Lugar)}: " +
                          $"{Pesos(p.Propio)} + {Pesos(p.Compartido)} del centro = {Pesos(p.Total)}");
        lblVista.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Invariant culture keeps the format fixed: 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    private void rgModo_SelectedIndexChanged(object? sender, EventArgs e) => Refrescar();

    private void chkComensales_ItemCheck(object? sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
    {
        // Al marcar/desmarcar refrescamos diferido.
        BeginInvokeSiSePuede(Refrescar);
    }

    private void BeginInvokeSiSePuede(Action a)
    {
        // BeginInvoke needs a window handle, so before one exists the refresh runs at once
        // instead.
        if (IsHandleCreated) BeginInvoke(a);
        else a();
    }

    private void btnAceptar_Click(object? sender, EventArgs e)
    {
        var pagan = Marcados();
        // Keeps a Decision from ever holding an empty payer list.
        if (pagan.Count == 0) return;   // misma guarda que el botón deshabilitado
        _decision = new Decision(Modo, pagan);
        // Setting DialogResult on a modal form ends ShowDialog with OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Lo que el wizard devolvió.</summary>
    public readonly record struct Decision(
        RepartoCentro Modo,
        IReadOnlyList<int> QuienesPagan);

    // ---------------------------------------------------------------------
    // Diseño

    private System.ComponentModel.IContainer? components = null;
    private LabelControl lblCentro;
    private RadioGroup rgModo;
    private LabelControl lblQuienes;
    private CheckedListBoxControl chkComensales;
    private LabelControl lblVista;
    private FlowLayoutPanel pnlPie;
    private SimpleButton btnAceptar;
    private SimpleButton btnCancelar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls added later are docked first, so pnlPie sits lowest, lblVista above it, and
    /// chkComensales fills what the top labels and radio group leave.
    /// </summary>
    private void InitializeComponent()
    {
        lblCentro = new LabelControl();
        rgModo = new RadioGroup();
        lblQuienes = new LabelControl();
        chkComensales = new CheckedListBoxControl();
        lblVista = new LabelControl();
        pnlPie = new FlowLayoutPanel();
        btnAceptar = new SimpleButton();
        btnCancelar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkComensales).BeginInit();
        pnlPie.SuspendLayout();
        SuspendLayout();
        //
        // lblCentro
        //
        lblCentro.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblCentro.Dock = DockStyle.Top;
        lblCentro.Name = "lblCentro";
        lblCentro.Padding = new Padding(12, 12, 12, 6);
        lblCentro.TabIndex = 0;
        lblCentro.Text = "Al centro:";
        //
        // rgModo
        //
        rgModo.Dock = DockStyle.Top;
        rgModo.Name = "rgModo";
        rgModo.Properties.Items.AddRange(new RadioGroupItem[]
        {
            new RadioGroupItem(0, "Partes iguales"),
            new RadioGroupItem(1, "Proporcional a lo que consumió cada quien")
        });
        rgModo.Size = new Size(480, 64);
        rgModo.TabIndex = 1;
        rgModo.SelectedIndexChanged += rgModo_SelectedIndexChanged;
        //
        // lblQuienes
        //
        lblQuienes.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblQuienes.Dock = DockStyle.Top;
        lblQuienes.Name = "lblQuienes";
        lblQuienes.Padding = new Padding(12, 8, 12, 4);
        lblQuienes.TabIndex = 2;
        lblQuienes.Text = "¿Quiénes lo pagan? (marque uno solo para cargárselo a él)";
        //
        // chkComensales
        //
        chkComensales.CheckOnClick = true;
        chkComensales.Dock = DockStyle.Fill;
        chkComensales.Name = "chkComensales";
        chkComensales.TabIndex = 3;
        chkComensales.ItemCheck += chkComensales_ItemCheck;
        //
        // lblVista
        //
        lblVista.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblVista.Dock = DockStyle.Bottom;
        lblVista.Name = "lblVista";
        lblVista.Padding = new Padding(12, 6, 12, 6);
        lblVista.TabIndex = 4;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(130, 48);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        //
        // btnAceptar
        //
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new Size(130, 48);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Aceptar";
        btnAceptar.Click += btnAceptar_Click;
        //
        // pnlPie
        //
        pnlPie.Controls.Add(btnCancelar);
        pnlPie.Controls.Add(btnAceptar);
        pnlPie.Dock = DockStyle.Bottom;
        pnlPie.FlowDirection = FlowDirection.RightToLeft;
        pnlPie.Name = "pnlPie";
        pnlPie.Padding = new Padding(8);
        pnlPie.Size = new Size(480, 68);
        pnlPie.TabIndex = 5;
        //
        // FrmRepartoCentro
        //
        AcceptButton = btnAceptar;
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new Size(480, 440);
        Controls.Add(chkComensales);
        Controls.Add(lblQuienes);
        Controls.Add(rgModo);
        Controls.Add(lblCentro);
        Controls.Add(lblVista);
        Controls.Add(pnlPie);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(360, 360);
        Name = "FrmRepartoCentro";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "¿Cómo se reparte lo del centro?";
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkComensales).EndInit();
        pnlPie.ResumeLayout(false);
        ResumeLayout(false);
    }
}

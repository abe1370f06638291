/*
 * Gathers a name, an optional description and the source of initial permissions for a new puesto
 * in a modal dialog. The caller runs Preparar with the existing puestos and the template names,
 * then shows the form. Preparar fills both combos and picks a default origin. Aceptar checks the
 * name against the stored list and then the chosen origin, and writes the first problem found in
 * lblError. Only when nothing is wrong does it set DialogResult to OK, after which the caller
 * reads NombrePuesto, DescripcionPuesto and Origen.
 */
using DevExpress.XtraEditors;
using IxriZo.Core.Security;
using IxriZo.Helpers;

namespace IxriZo.Security;

// ════════════════════════════════════════════════════════════════════════════
// Nuevo puesto.
// ════════════════════════════════════════════════════════════════════════════
public class FrmNuevoPuesto : XtraForm
{
    /// <summary>
    /// Stays empty until Preparar runs; until then the name check in BtnAceptar_Click compares
    /// against no existing puestos.
    /// </summary>
    private IReadOnlyList<PuestosService.PuestoResumen> _puestos = Array.Empty<PuestosService.PuestoResumen>();

    public FrmNuevoPuesto()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // UseForeColor must be true, or DevExpress ignores the colour set on the line above.
        lblError.Appearance.ForeColor = ColorSemantico.Suave(ColorSemantico.Malo).Letra;
        lblError.Appearance.Options.UseForeColor = true;
    }

    // ── lectura del resultado ───────────────────────────────────────────────
    internal string NombrePuesto => string.IsNullOrWhiteSpace(txtNombre.Text) ? string.Empty : txtNombre.Text.Trim();

    /// <summary>
    /// A blank or whitespace-only description yields null rather than an empty string, and other
    /// text is trimmed, so "  Caja " becomes "Caja".
    /// </summary>
    internal string? DescripcionPuesto
        => string.IsNullOrWhiteSpace(memoDescripcion.Text) ? null : memoDescripcion.Text.Trim();

    internal PuestosService.OrigenPuesto Origen
    {
        get
        {
            // Index 0 carries the chosen puesto id, or null when EditValue is not an int. Index 1
            // carries the template text. Index 2, or no selection at all, gives EnBlanco.
            return radioBase.SelectedIndex switch
            {
                0 => new PuestosService.OrigenPuesto(
                    PuestosService.TipoOrigen.Puesto,
                    cboPuestoBase.EditValue is int id ? id : null,
                    null),
                1 => new PuestosService.OrigenPuesto(
                    PuestosService.TipoOrigen.Plantilla,
                    null,
                    cboPlantilla.Text),
                _ => new PuestosService.OrigenPuesto(PuestosService.TipoOrigen.EnBlanco, null, null),
            };
        }
    }

    internal void Preparar(
        IReadOnlyList<PuestosService.PuestoResumen> puestos,
        IReadOnlyList<string> plantillas)
    {
        _puestos = puestos;

        // "Administrador" no aparece entre los puestos que se pueden copiar.
        var copiables = puestos.Where(p => p.Activo && !ReglasPuestos.EsAdministrador(p.Clave)).ToList();
        // The anonymous projection exposes only IdRol and Nombre. PopulateColumns builds the
        // lookup columns from it, and the IdRol column is then hidden so that only names show.
        cboPuestoBase.Properties.DataSource = copiables.Select(p => new { p.IdRol, p.Nombre }).ToList();
        cboPuestoBase.Properties.ValueMember = "IdRol";
        cboPuestoBase.Properties.DisplayMember = "Nombre";
        cboPuestoBase.Properties.ShowHeader = false;
        cboPuestoBase.Properties.PopulateColumns();
        var colId = cboPuestoBase.Properties.Columns["IdRol"];
        if (colId != null) colId.Visible = false;
        // Preselects the first copiable puesto, or leaves the value null when the list is empty.
        cboPuestoBase.EditValue = copiables.FirstOrDefault()?.IdRol;

        cboPlantilla.Properties.Items.Clear();
        cboPlantilla.Properties.Items.AddRange(plantillas.ToArray());
        // With no templates nothing is selected, and choosing option 1 then fails validation.
        if (plantillas.Count > 0)
            cboPlantilla.SelectedIndex = 0;

        // Si no hay puesto que copiar, se propone la plantilla.
        radioBase.SelectedIndex = copiables.Count > 0 ? 0 : 1;
        // Called here as well as from the event, so the enabled state of both combos matches the
        // starting selection.
        AjustarOrigen();
    }

    private void AjustarOrigen()
    {
        cboPuestoBase.Enabled = radioBase.SelectedIndex == 0;
        cboPlantilla.Enabled = radioBase.SelectedIndex == 1;
    }

    // ── eventos ─────────────────────────────────────────────────────────────
    private void RadioBase_SelectedIndexChanged(object? sender, EventArgs e) => AjustarOrigen();

    private void BtnAceptar_Click(object? sender, EventArgs e)
    {
        string? falta = ReglasPuestos.ProblemaNombre(
            NombrePuesto,
            _puestos.Select(p => new ReglasPuestos.Otro(p.Nombre, p.Clave)));
        // The checks run in order, and only the first problem found is reported.
        if (falta == null && radioBase.SelectedIndex == 0 && cboPuestoBase.EditValue is not int)
            falta = "Elija el puesto del que se copiarán los permisos.";
        if (falta == null && radioBase.SelectedIndex == 1 && string.IsNullOrWhiteSpace(cboPlantilla.Text))
            falta = "Elija la plantilla de fábrica.";

        lblError.Text = falta ?? string.Empty;
        if (falta != null)
        {
            txtNombre.Focus();
            return;
        }
        // Setting DialogResult closes the modal dialog; every failed path returns before this
        // line, so the dialog stays open.
        DialogResult = DialogResult.OK;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        // ── controles ──────────────────────────────────────────────────────
        tlp = new System.Windows.Forms.TableLayoutPanel();
        lblNombre = new DevExpress.XtraEditors.LabelControl();
        txtNombre = new DevExpress.XtraEditors.TextEdit();
        lblDescripcion = new DevExpress.XtraEditors.LabelControl();
        memoDescripcion = new DevExpress.XtraEditors.MemoEdit();
        lblBase = new DevExpress.XtraEditors.LabelControl();
        radioBase = new DevExpress.XtraEditors.RadioGroup();
        lblPuestoBase = new DevExpress.XtraEditors.LabelControl();
        cboPuestoBase = new DevExpress.XtraEditors.LookUpEdit();
        lblPlantilla = new DevExpress.XtraEditors.LabelControl();
        cboPlantilla = new DevExpress.XtraEditors.ComboBoxEdit();
        lblError = new DevExpress.XtraEditors.LabelControl();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        btnAceptar = new DevExpress.XtraEditors.SimpleButton();
        tlp.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(txtNombre.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(memoDescripcion.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(radioBase.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(cboPuestoBase.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(cboPlantilla.Properties)).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // ── rejilla ────────────────────────────────────────────────────────
        tlp.ColumnCount = 2;
        tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlp.Controls.Add(lblNombre, 0, 0);
        tlp.Controls.Add(txtNombre, 1, 0);
        tlp.Controls.Add(lblDescripcion, 0, 1);
        tlp.Controls.Add(memoDescripcion, 1, 1);
        tlp.Controls.Add(lblBase, 0, 2);
        tlp.Controls.Add(radioBase, 1, 2);
        tlp.Controls.Add(lblPuestoBase, 0, 3);
        tlp.Controls.Add(cboPuestoBase, 1, 3);
        tlp.Controls.Add(lblPlantilla, 0, 4);
        tlp.Controls.Add(cboPlantilla, 1, 4);
        tlp.Controls.Add(lblError, 0, 5);
        tlp.SetColumnSpan(lblError, 2);
        tlp.Dock = System.Windows.Forms.DockStyle.Fill;
        tlp.Name = "tlp";
        tlp.Padding = new System.Windows.Forms.Padding(12);
        tlp.RowCount = 6;
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 66F));
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92F));
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));

        // ── etiquetas ──────────────────────────────────────────────────────
        lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblNombre.Name = "lblNombre";
        lblNombre.Text = "Nombre del puesto";

        lblDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblDescripcion.Name = "lblDescripcion";
        lblDescripcion.Text = "Descripción";

        lblBase.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblBase.Name = "lblBase";
        lblBase.Text = "Permisos iniciales";

        lblPuestoBase.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblPuestoBase.Name = "lblPuestoBase";
        lblPuestoBase.Text = "Puesto de origen";

        lblPlantilla.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblPlantilla.Name = "lblPlantilla";
        lblPlantilla.Text = "Plantilla de fábrica";

        // ── campos ─────────────────────────────────────────────────────────
        txtNombre.Dock = System.Windows.Forms.DockStyle.Fill;
        txtNombre.Name = "txtNombre";
        txtNombre.Properties.MaxLength = 50;

        memoDescripcion.Dock = System.Windows.Forms.DockStyle.Fill;
        memoDescripcion.Name = "memoDescripcion";
        memoDescripcion.Properties.MaxLength = 300;

        radioBase.Dock = System.Windows.Forms.DockStyle.Fill;
        radioBase.Name = "radioBase";
        radioBase.Properties.Columns = 1;
        radioBase.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
        {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Copiar los permisos de un puesto existente"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Usar una plantilla de fábrica"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(2, "Sin permisos (en blanco)"),
        });
        radioBase.SelectedIndexChanged += RadioBase_SelectedIndexChanged;

        cboPuestoBase.Dock = System.Windows.Forms.DockStyle.Fill;
        cboPuestoBase.Name = "cboPuestoBase";
        cboPuestoBase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
        });

        cboPlantilla.Dock = System.Windows.Forms.DockStyle.Fill;
        cboPlantilla.Name = "cboPlantilla";
        cboPlantilla.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
        });
        cboPlantilla.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

        lblError.Appearance.Options.UseTextOptions = true;
        lblError.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblError.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblError.Dock = System.Windows.Forms.DockStyle.Fill;
        lblError.Name = "lblError";

        // ── pie ────────────────────────────────────────────────────────────
        flpBotones.AutoSize = true;
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Controls.Add(btnAceptar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(8);

        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(110, 32);
        btnCancelar.Text = "Cancelar";

        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new System.Drawing.Size(130, 32);
        btnAceptar.Text = "Crear puesto";
        btnAceptar.Click += BtnAceptar_Click;

        // ── formulario ─────────────────────────────────────────────────────
        AcceptButton = btnAceptar;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(560, 380);
        Controls.Add(tlp);
        Controls.Add(flpBotones);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmNuevoPuesto";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Nuevo puesto";

        tlp.ResumeLayout(false);
        tlp.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(txtNombre.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(memoDescripcion.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(radioBase.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(cboPuestoBase.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(cboPlantilla.Properties)).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel tlp;
    private DevExpress.XtraEditors.LabelControl lblNombre;
    private DevExpress.XtraEditors.TextEdit txtNombre;
    private DevExpress.XtraEditors.LabelControl lblDescripcion;
    private DevExpress.XtraEditors.MemoEdit memoDescripcion;
    private DevExpress.XtraEditors.LabelControl lblBase;
    private DevExpress.XtraEditors.RadioGroup radioBase;
    private DevExpress.XtraEditors.LabelControl lblPuestoBase;
    private DevExpress.XtraEditors.LookUpEdit cboPuestoBase;
    private DevExpress.XtraEditors.LabelControl lblPlantilla;
    private DevExpress.XtraEditors.ComboBoxEdit cboPlantilla;
    private DevExpress.XtraEditors.LabelControl lblError;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnAceptar;
}

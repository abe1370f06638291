/*
 * A modal dialog that creates or edits one sales opportunity. The caller hands in the record and
 * the prospect name through Preparar before showing the form. Load fills the seller list and the
 * stage chip inside CrmUi.Intentar, then copies the record into the editors. Guardar builds a
 * fresh record from the editors and the kept ids, saves it, and sets IdOportunidad and
 * DialogResult.OK only when the save succeeds. The _o field carries the record from Preparar
 * through Load to Guardar.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core;
using IxriZo.Core.Crm;
using IxriZo.Helpers;

namespace IxriZo.Crm;

/// <summary>Alta y edición de una oportunidad.</summary>
public sealed class FrmCrmOportunidad : XtraForm
{
    private System.ComponentModel.IContainer components;
    private TableLayoutPanel tlp;
    private LabelControl lblProspecto;
    private LabelControl lblDescripcion;
    private TextEdit txtDescripcion;
    private LabelControl lblMonto;
    private SpinEdit spnMonto;
    private LabelControl lblProbabilidad;
    private SpinEdit spnProbabilidad;
    private LabelControl lblCierre;
    private DateEdit dteCierre;
    private LabelControl lblVendedor;
    private LookUpEdit lueVendedor;
    private LabelControl lblEtapaTitulo;
    private LabelControl lblEtapa;
    private LabelControl lblCotizacionTitulo;
    private LabelControl lblCotizacion;
    private FlowLayoutPanel flowBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnGuardar;

    /// <summary>Id de la oportunidad guardada; 0 si se canceló el modal.</summary>
    public int IdOportunidad { get; private set; }

    public FrmCrmOportunidad()
    {
        InitializeComponent();
        // This runs after InitializeComponent so that the table and editors it adjusts already
        // exist.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblProspecto, Diseno.Tipo.Titulo3);
        CrmUi.Ayuda(lblCotizacion);
        CrmUi.Principal(btnGuardar);
    }

    /// <summary>
    /// The field starts as an empty record so that Load has something to read even if Preparar was
    /// never called.
    /// </summary>
    OportunidadRegistro _o = new OportunidadRegistro();

    /// <summary>Precarga el prospecto y, si es edición, la oportunidad existente.</summary>
    public void Preparar(OportunidadRegistro o, string nombreProspecto)
    {
        _o = o;
        lblProspecto.Text = nombreProspecto;
        // An id above zero marks an edit, and only the window title depends on it here.
        Text = o.IdOportunidad > 0 ? "Corregir oportunidad" : "Nueva oportunidad";
    }

    private void FrmCrmOportunidad_Load(object sender, EventArgs e)
    {
        if (!CrmUi.Intentar(this, "Oportunidad", () =>
        {
            CrmUi.Llenar(lueVendedor, CrmService.Vendedores(_o.IdVendedor), "(elija el vendedor)");
            var embudo = CrmService.Etapas();
            // An existing opportunity whose stage is in the funnel shows that stage. A new one, or
            // one whose stage is missing, shows the first open stage. If PrimeraAbierta yields
            // nothing, the chip keeps its designer text.
            if (_o.IdOportunidad > 0 && embudo.TryGetValue(_o.IdEtapa, out var actual))
            {
                var (fondo, letra) = CrmUi.ColorEtapa(actual);
                CrmUi.Chip(lblEtapa, actual.Nombre, fondo, letra);
            }
            else if (CrmService.PrimeraAbierta(embudo) is { } primera)
            {
                var (fondo, letra) = CrmUi.ColorEtapa(primera);
                CrmUi.Chip(lblEtapa, primera.Nombre + " (donde nace)", fondo, letra);
                // Only new opportunities take the stage's default probability, and spnProbabilidad
                // picks it up below.
                if (_o.IdOportunidad <= 0) _o.Probabilidad = primera.ProbabilidadDefault;
            }
        }))
        {
            // Close is queued to run after this handler returns, and the editors below stay
            // unfilled.
            BeginInvoke(new Action(Close));
            return;
        }

        txtDescripcion.EditValue = _o.Descripcion;
        spnMonto.Value = _o.MontoEstimado;
        spnProbabilidad.Value = _o.Probabilidad;
        dteCierre.EditValue = _o.FechaCierreEsperada;
        lueVendedor.EditValue = _o.IdVendedor;

        // When TotalCotizacion has a value, the label shows the folio and the total and says that
        // amount counts in the funnel.
        lblCotizacion.Text = _o.TotalCotizacion is { } total
            ? _o.FolioCotizacion + " por " + CrmService.Pesos(total) + ": es el monto que cuenta en el embudo"
            : "Todavía no tiene. Al cotizarle, el total de la cotización sustituye al monto estimado.";
    }

    private void btnGuardar_Click(object sender, EventArgs e)
    {
        // A new record is built instead of changing _o, so a failed save leaves the loaded data
        // intact. The stage is carried over unchanged, and the date keeps only its day part, or
        // null if the field is empty.
        var o = new OportunidadRegistro
        {
            IdOportunidad = _o.IdOportunidad,
            IdProspecto = _o.IdProspecto,
            IdEtapa = _o.IdEtapa,
            Descripcion = txtDescripcion.Text,
            MontoEstimado = spnMonto.Value,
            Probabilidad = spnProbabilidad.Value,
            FechaCierreEsperada = dteCierre.EditValue is DateTime f ? f.Date : null,
            IdVendedor = CrmUi.Valor(lueVendedor),
        };

        // If Intentar returns false, the dialog stays open so the user can correct the input.
        if (!CrmUi.Intentar(this, "Guardar oportunidad", () =>
            IdOportunidad = CrmService.GuardarOportunidad(o, CrmContexto.Actual())))
            return;

        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out nine auto-sized rows plus a final percent row that absorbs leftover height. It caps
    /// the amount at 999,999,999 and the probability at 100, and wires Cancelar as CancelButton so
    /// it closes without saving.
    /// </summary>
    private void InitializeComponent()
    {
        tlp = new TableLayoutPanel();
        lblProspecto = new LabelControl();
        lblDescripcion = new LabelControl();
        txtDescripcion = new TextEdit();
        lblMonto = new LabelControl();
        spnMonto = new SpinEdit();
        lblProbabilidad = new LabelControl();
        spnProbabilidad = new SpinEdit();
        lblCierre = new LabelControl();
        dteCierre = new DateEdit();
        lblVendedor = new LabelControl();
        lueVendedor = new LookUpEdit();
        lblEtapaTitulo = new LabelControl();
        lblEtapa = new LabelControl();
        lblCotizacionTitulo = new LabelControl();
        lblCotizacion = new LabelControl();
        flowBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnGuardar = new SimpleButton();
        tlp.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnProbabilidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteCierre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteCierre.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueVendedor.Properties).BeginInit();
        flowBotones.SuspendLayout();
        SuspendLayout();

        // tlp
        tlp.ColumnCount = 2;
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlp.Controls.Add(lblProspecto, 0, 0);
        tlp.Controls.Add(lblDescripcion, 0, 1);
        tlp.Controls.Add(txtDescripcion, 1, 1);
        tlp.Controls.Add(lblMonto, 0, 2);
        tlp.Controls.Add(spnMonto, 1, 2);
        tlp.Controls.Add(lblProbabilidad, 0, 3);
        tlp.Controls.Add(spnProbabilidad, 1, 3);
        tlp.Controls.Add(lblCierre, 0, 4);
        tlp.Controls.Add(dteCierre, 1, 4);
        tlp.Controls.Add(lblVendedor, 0, 5);
        tlp.Controls.Add(lueVendedor, 1, 5);
        tlp.Controls.Add(lblEtapaTitulo, 0, 6);
        tlp.Controls.Add(lblEtapa, 1, 6);
        tlp.Controls.Add(lblCotizacionTitulo, 0, 7);
        tlp.Controls.Add(lblCotizacion, 1, 7);
        tlp.Controls.Add(flowBotones, 0, 8);
        tlp.SetColumnSpan(lblProspecto, 2);
        tlp.SetColumnSpan(flowBotones, 2);
        tlp.Dock = DockStyle.Fill;
        tlp.Name = "tlp";
        tlp.Padding = new Padding(8);
        tlp.RowCount = 10;
        for (int r = 0; r < 9; r++)
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlp.TabIndex = 0;

        // lblProspecto
        lblProspecto.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblProspecto.Dock = DockStyle.Fill;
        lblProspecto.Name = "lblProspecto";
        lblProspecto.Padding = new Padding(0, 0, 0, 6);
        lblProspecto.Text = "Oportunidad";

        // lblDescripcion
        lblDescripcion.Anchor = AnchorStyles.Left;
        lblDescripcion.Name = "lblDescripcion";
        lblDescripcion.Text = "Qué se le quiere vender *";

        // txtDescripcion
        txtDescripcion.Dock = DockStyle.Fill;
        txtDescripcion.Name = "txtDescripcion";
        txtDescripcion.Properties.MaxLength = 200;
        txtDescripcion.Properties.NullValuePrompt = "Ej. 3 cajas con báscula y lector";
        txtDescripcion.TabIndex = 1;

        // lblMonto
        lblMonto.Anchor = AnchorStyles.Left;
        lblMonto.Name = "lblMonto";
        lblMonto.Text = "Monto estimado";

        // spnMonto
        spnMonto.Dock = DockStyle.Fill;
        spnMonto.Name = "spnMonto";
        spnMonto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnMonto.Properties.DisplayFormat.FormatString = "$#,##0.00";
        spnMonto.Properties.EditFormat.FormatString = "#,##0.00";
        spnMonto.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        spnMonto.Properties.MaxValue = 999999999m;
        spnMonto.Size = new Size(160, 22);
        spnMonto.TabIndex = 2;

        // lblProbabilidad
        lblProbabilidad.Anchor = AnchorStyles.Left;
        lblProbabilidad.Name = "lblProbabilidad";
        lblProbabilidad.Text = "Probabilidad de cierre";

        // spnProbabilidad
        spnProbabilidad.Dock = DockStyle.Fill;
        spnProbabilidad.Name = "spnProbabilidad";
        spnProbabilidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnProbabilidad.Properties.DisplayFormat.FormatString = "0' %'";
        spnProbabilidad.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        spnProbabilidad.Properties.MaxValue = 100m;
        spnProbabilidad.Size = new Size(90, 22);
        spnProbabilidad.TabIndex = 3;

        // lblCierre
        lblCierre.Anchor = AnchorStyles.Left;
        lblCierre.Name = "lblCierre";
        lblCierre.Text = "Cierre esperado";

        // dteCierre
        dteCierre.Dock = DockStyle.Fill;
        dteCierre.EditValue = null;
        dteCierre.Name = "dteCierre";
        dteCierre.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
        dteCierre.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteCierre.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteCierre.Properties.NullText = "(sin fecha)";
        dteCierre.Size = new Size(160, 22);
        dteCierre.TabIndex = 4;

        // lblVendedor
        lblVendedor.Anchor = AnchorStyles.Left;
        lblVendedor.Name = "lblVendedor";
        lblVendedor.Text = "Vendedor *";

        // lueVendedor
        lueVendedor.Dock = DockStyle.Fill;
        lueVendedor.Name = "lueVendedor";
        lueVendedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lueVendedor.TabIndex = 5;

        // lblEtapaTitulo
        lblEtapaTitulo.Anchor = AnchorStyles.Left;
        lblEtapaTitulo.Name = "lblEtapaTitulo";
        lblEtapaTitulo.Text = "Etapa";

        // lblEtapa
        lblEtapa.Anchor = AnchorStyles.Left;
        lblEtapa.Padding = new Padding(8, 3, 8, 3);
        lblEtapa.Name = "lblEtapa";
        lblEtapa.Text = "(nace en la primera etapa)";

        // lblCotizacionTitulo
        lblCotizacionTitulo.Anchor = AnchorStyles.Left;
        lblCotizacionTitulo.Name = "lblCotizacionTitulo";
        lblCotizacionTitulo.Text = "Última cotización";

        // lblCotizacion
        lblCotizacion.Appearance.Options.UseTextOptions = true;
        lblCotizacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblCotizacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblCotizacion.Dock = DockStyle.Fill;
        lblCotizacion.Name = "lblCotizacion";
        lblCotizacion.Text = "Todavía no tiene. Al cotizarle, el total de la cotización sustituye al monto estimado.";

        // flowBotones
        flowBotones.AutoSize = true;
        flowBotones.Controls.Add(btnCancelar);
        flowBotones.Controls.Add(btnGuardar);
        flowBotones.Dock = DockStyle.Fill;
        flowBotones.FlowDirection = FlowDirection.RightToLeft;
        flowBotones.Name = "flowBotones";
        flowBotones.TabIndex = 6;

        // btnCancelar
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(100, 30);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";

        // btnGuardar
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(100, 30);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // FrmCrmOportunidad
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new Size(540, 350);
        Controls.Add(tlp);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCrmOportunidad";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Oportunidad";
        Load += FrmCrmOportunidad_Load;

        tlp.ResumeLayout(false);
        tlp.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnProbabilidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteCierre.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteCierre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueVendedor.Properties).EndInit();
        flowBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}

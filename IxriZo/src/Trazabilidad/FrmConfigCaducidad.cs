/*
 * Modal dialog that reads the expiry-alert day thresholds from TrazabilidadService, lets the user
 * edit them in three spinners and a global checkbox, previews them as three colored bands, and
 * writes them back. Load runs CargarAsync, which fills the controls and then sets _leida. Until
 * that happens, the designer leaves the spinners, checkbox and Save button disabled, and the
 * preview paints a neutral placeholder showing lblEstado's text. Saving requires _leida, checks
 * that red is below yellow, copies the control values into _config and closes on success.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Ventana modal para configurar los umbrales de días de caducidad.
/// </summary>
public sealed class FrmConfigCaducidad : XtraForm
{
    // ── Datos ────────────────────────────────────────────────────────────────
    private readonly TrazabilidadService _servicio = new();
    /// <summary>
    /// Null until a read succeeds, and reset to null when the read fails; BtnGuardar_Click writes
    /// the edited values into this same instance before handing it to the service.
    /// </summary>
    private ConfiguracionCaducidad? _config;

    /// <summary>True solo cuando la configuración ya se leyó con éxito: hasta entonces no hay
    /// valores reales que guardar (los del Designer —60/30/7— no representan nada del cliente).</summary>
    private bool _leida;

    /// <summary>Evita que un doble clic lance dos guardados en paralelo sobre el mismo registro.</summary>
    private bool _guardando;

    // ── Controles ────────────────────────────────────────────────────────────
    private IContainer? components;
    private TableLayoutPanel tabla = null!;
    private LabelControl lblInstruccion = null!;
    private LabelControl lblVerde = null!;
    private SpinEdit spnVerde = null!;
    private LabelControl lblVerdeDescripcion = null!;
    private LabelControl lblAmarillo = null!;
    private SpinEdit spnAmarillo = null!;
    private LabelControl lblAmarilloDescripcion = null!;
    private LabelControl lblRojo = null!;
    private SpinEdit spnRojo = null!;
    private LabelControl lblRojoDescripcion = null!;
    private CheckEdit chkGlobal = null!;
    private LabelControl lblVistaPrevia = null!;
    private PanelControl pnlPreview = null!;
    private LabelControl lblEstado = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCancelar = null!;
    private SimpleButton btnGuardar = null!;

    #region Constructor

    public FrmConfigCaducidad()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi() =>
        TemaTouch.AccionPrincipal(btnGuardar);

    #endregion

    #region Carga inicial

    /// <summary>
    /// async void because it is an event handler; CargarAsync catches every exception itself, so
    /// nothing escapes to the message loop.
    /// </summary>
    private async void FrmConfigCaducidad_Load(object? sender, EventArgs e)
    {
        await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            _config = await _servicio.ObtenerConfigCaducidadAsync();
            if (IsDisposed) return; // el usuario cerró la ventana mientras se leía

            spnVerde.Value    = _config.DiasAlertaVerde;
            spnAmarillo.Value = _config.DiasAlertaAmarillo;
            spnRojo.Value     = _config.DiasAlertaRojo;
            chkGlobal.Checked = _config.AplicaGlobal;

            // _leida is set only after all four controls hold the read values, so a repaint
            // triggered by Spin_EditValueChanged during the assignments above still draws the
            // placeholder rather than a half-loaded preview.
            _leida      = true;
            lblEstado.Visible               = false;
            spnVerde.Enabled                = true;
            spnAmarillo.Enabled             = true;
            spnRojo.Enabled                 = true;
            chkGlobal.Enabled               = true;
            btnGuardar.Enabled              = true;
            // Forces the panel out of placeholder mode now that _leida is true.
            pnlPreview.Refresh();
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // Sin configuración leída no hay nada válido que guardar: los spinners guardan 60/30/7,
            // que pisarían silenciosamente lo que ya tenía el cliente.
            _config = null;
            _leida  = false;
            // lblEstado stays visible on failure, and the placeholder paint reuses its text, so
            // the refresh below makes the preview show this message too.
            lblEstado.Text                         = "No se pudo leer la configuración guardada.";
            lblEstado.Appearance.ForeColor          = ColorSemantico.Neutro;
            lblEstado.Appearance.Options.UseForeColor = true;
            pnlPreview.Refresh();
            Diagnostico.ErroresUi.Mostrar(this, "FrmConfigCaducidad.Cargar",
                "No se pudo leer la configuración de las alertas de caducidad. Mientras no se lea " +
                "no se puede guardar: cierre esta ventana y vuelva a abrirla.", ex);
        }
    }

    #endregion

    #region Eventos de controles

    private void Spin_EditValueChanged(object? sender, EventArgs e)
    {
        pnlPreview.Refresh();
    }

    private void BtnCancelar_Click(object? sender, EventArgs e) => Close();

    #endregion

    #region Dibujo de vista previa

    /// <summary>
    /// Dibuja tres franjas de color que reflejan los umbrales configurados. El juicio de
    /// cada franja usa el estándar global (CulturaColor): Verde → Bueno, Amarillo → Alerta,
    /// Rojo → Malo.
    /// </summary>
    private void PnlPreview_Paint(object? sender, PaintEventArgs e)
    {
        var g     = e.Graphics;
        var fuente = pnlPreview.Font;
        var alto  = pnlPreview.ClientSize.Height;

        // Modo placeholder: valores aún sin leer. Las franjas de abajo pintarían 60/30/7 como si
        // fueran los valores del cliente, dando la impresión de que la configuración se perdió.
        if (!_leida)
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Neutro);
            using var pincelFondo = new SolidBrush(fondo);
            using var pincelTexto = new SolidBrush(texto);
            g.FillRectangle(pincelFondo, 0, 0, pnlPreview.ClientSize.Width, alto);
            g.DrawString(lblEstado.Text, fuente, pincelTexto, 10, 8);
            return;
        }

        // Only the green and red values appear in the bands; yellow is drawn as the span between
        // them. With 60/30/7 the labels read "> 60 días", "7–60 días" and "< 7 días", and a
        // 438-pixel panel gives bands of 146 pixels each.
        var dVerde    = (int)spnVerde.Value;
        var dRojo     = (int)spnRojo.Value;
        var anchoFranja = pnlPreview.Width / 3;

        Franja(g, ColorSemantico.Bueno,   0,             anchoFranja, alto,
            $"> {dVerde} días\nOK",           fuente, sangria: 10);
        Franja(g, ColorSemantico.Alerta,  anchoFranja,   anchoFranja, alto,
            $"{dRojo}–{dVerde} días\nPróximo", fuente, sangria: 5);
        Franja(g, ColorSemantico.Malo,    anchoFranja*2, anchoFranja, alto,
            $"< {dRojo} días\nCrítico",        fuente, sangria: 5);
    }

    /// <summary>
    /// Pinta una franja de la vista previa. El fondo y el texto salen de la paleta suave de
    /// <c>ColorSemantico</c> — el mismo juicio visual que aparece en el resto del sistema.
    /// </summary>
    private static void Franja(Graphics g, Color juicio, int x, int ancho, int alto,
                               string texto, Font fuente, int sangria)
    {
        // Each call creates its own brushes and disposes them through using. The text starts 8
        // pixels down and sangria pixels in from the band's left edge.
        var (fondo, textoColor) = ColorSemantico.Suave(juicio);
        using var pincelFondo    = new SolidBrush(fondo);
        using var pincelTexto    = new SolidBrush(textoColor);
        g.FillRectangle(pincelFondo, x, 0, ancho, alto);
        g.DrawString(texto, fuente, pincelTexto, x + sangria, 8);
    }

    #endregion

    #region Guardar

    /// <summary>
    /// The guard also covers Enter, because btnGuardar is the form's AcceptButton.
    /// </summary>
    private async void BtnGuardar_Click(object? sender, EventArgs e)
    {
        // Sin configuración leída los spinners tienen 60/30/7 de diseño: guardarlos borraría
        // silenciosamente los umbrales que ya tenía el cliente.
        if (!_leida || _guardando) return;

        // Validar que rojo < amarillo antes de guardar
        if (spnRojo.Value >= spnAmarillo.Value)
        {
            XtraMessageBox.Show(this,
                "Los días críticos (rojo) deben ser menores que los próximos (amarillo).",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Both flags are set before the await, so a second click during the save hits the
            // guard and returns.
            _guardando           = true;
            btnGuardar.Enabled   = false;

            if (_config == null)
                _config = new ConfiguracionCaducidad();

            // The casts cannot drop fractions in practice, because the spinners have IsFloatValue
            // off and are limited to 1–365.
            _config.DiasAlertaVerde    = (int)spnVerde.Value;
            _config.DiasAlertaAmarillo = (int)spnAmarillo.Value;
            _config.DiasAlertaRojo     = (int)spnRojo.Value;
            _config.AplicaGlobal       = chkGlobal.Checked;

            await _servicio.GuardarConfigCaducidadAsync(_config);

            XtraMessageBox.Show(this,
                "Configuración guardada correctamente.",
                "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Close runs only after a successful save and its message. On failure the form stays
            // open with the user's values intact, so they can retry.
            Close();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmConfigCaducidad.Guardar",
                "No se guardó la configuración de las alertas de caducidad.", ex);
        }
        finally
        {
            _guardando = false;
            // The IsDisposed check avoids touching a torn-down button. Enabled follows _leida
            // rather than true, so a form whose read failed stays locked.
            if (!IsDisposed) btnGuardar.Enabled = _leida;
        }
    }

    #endregion

    #region Designer

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The designer defaults (60/30/7, spinners and checkbox disabled, Save disabled) are the
    /// placeholder state that CargarAsync unlocks. lblEstado starts with the "reading" text that
    /// the placeholder paint shows.
    /// </summary>
    private void InitializeComponent()
    {
        tabla = new TableLayoutPanel();
        lblInstruccion = new LabelControl();
        lblVerde = new LabelControl();
        spnVerde = new SpinEdit();
        lblVerdeDescripcion = new LabelControl();
        lblAmarillo = new LabelControl();
        spnAmarillo = new SpinEdit();
        lblAmarilloDescripcion = new LabelControl();
        lblRojo = new LabelControl();
        spnRojo = new SpinEdit();
        lblRojoDescripcion = new LabelControl();
        chkGlobal = new CheckEdit();
        lblVistaPrevia = new LabelControl();
        pnlPreview = new PanelControl();
        lblEstado = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnGuardar = new SimpleButton();
        tabla.SuspendLayout();
        ((ISupportInitialize)spnVerde.Properties).BeginInit();
        ((ISupportInitialize)spnAmarillo.Properties).BeginInit();
        ((ISupportInitialize)spnRojo.Properties).BeginInit();
        ((ISupportInitialize)chkGlobal.Properties).BeginInit();
        ((ISupportInitialize)pnlPreview).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // tabla
        tabla.ColumnCount = 3;
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tabla.Controls.Add(lblInstruccion, 0, 0);
        tabla.Controls.Add(lblVerde, 0, 1);
        tabla.Controls.Add(spnVerde, 1, 1);
        tabla.Controls.Add(lblVerdeDescripcion, 2, 1);
        tabla.Controls.Add(lblAmarillo, 0, 2);
        tabla.Controls.Add(spnAmarillo, 1, 2);
        tabla.Controls.Add(lblAmarilloDescripcion, 2, 2);
        tabla.Controls.Add(lblRojo, 0, 3);
        tabla.Controls.Add(spnRojo, 1, 3);
        tabla.Controls.Add(lblRojoDescripcion, 2, 3);
        tabla.Controls.Add(chkGlobal, 0, 4);
        tabla.Controls.Add(lblVistaPrevia, 0, 5);
        tabla.Controls.Add(pnlPreview, 0, 6);
        tabla.Controls.Add(lblEstado, 0, 7);
        tabla.Controls.Add(flpBotones, 0, 8);
        tabla.Dock = DockStyle.Fill;
        tabla.Name = "tabla";
        tabla.Padding = new Padding(12, 12, 12, 8);
        tabla.RowCount = 9;
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tabla.TabIndex = 0;

        // lblInstruccion
        tabla.SetColumnSpan(lblInstruccion, 3);
        lblInstruccion.Anchor = AnchorStyles.Left;
        lblInstruccion.Appearance.FontStyleDelta = FontStyle.Bold;
        lblInstruccion.Appearance.Options.UseFont = true;
        lblInstruccion.Margin = new Padding(3, 3, 3, 12);
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.TabIndex = 0;
        lblInstruccion.Text = "Configure los rangos de días para el semáforo de caducidad:";

        // lblVerde
        lblVerde.Anchor = AnchorStyles.Left;
        lblVerde.Name = "lblVerde";
        lblVerde.TabIndex = 1;
        lblVerde.Text = "🟢  Verde: más de";

        // spnVerde
        spnVerde.Anchor = AnchorStyles.Left;
        spnVerde.EditValue = 60m;
        spnVerde.Enabled = false;
        spnVerde.Margin = new Padding(12, 5, 6, 5);
        spnVerde.Name = "spnVerde";
        spnVerde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnVerde.Properties.IsFloatValue = false;
        spnVerde.Properties.MaxValue = 365m;
        spnVerde.Properties.MinValue = 1m;
        spnVerde.Size = new Size(70, 20);
        spnVerde.TabIndex = 2;
        spnVerde.EditValueChanged += Spin_EditValueChanged;

        // lblVerdeDescripcion
        lblVerdeDescripcion.Anchor = AnchorStyles.Left;
        lblVerdeDescripcion.Name = "lblVerdeDescripcion";
        lblVerdeDescripcion.TabIndex = 3;
        lblVerdeDescripcion.Text = "días — Producto OK";

        // lblAmarillo
        lblAmarillo.Anchor = AnchorStyles.Left;
        lblAmarillo.Name = "lblAmarillo";
        lblAmarillo.TabIndex = 4;
        lblAmarillo.Text = "🟡  Amarillo: entre";

        // spnAmarillo
        spnAmarillo.Anchor = AnchorStyles.Left;
        spnAmarillo.EditValue = 30m;
        spnAmarillo.Enabled = false;
        spnAmarillo.Margin = new Padding(12, 5, 6, 5);
        spnAmarillo.Name = "spnAmarillo";
        spnAmarillo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnAmarillo.Properties.IsFloatValue = false;
        spnAmarillo.Properties.MaxValue = 365m;
        spnAmarillo.Properties.MinValue = 1m;
        spnAmarillo.Size = new Size(70, 20);
        spnAmarillo.TabIndex = 5;
        spnAmarillo.EditValueChanged += Spin_EditValueChanged;

        // lblAmarilloDescripcion
        lblAmarilloDescripcion.Anchor = AnchorStyles.Left;
        lblAmarilloDescripcion.Name = "lblAmarilloDescripcion";
        lblAmarilloDescripcion.TabIndex = 6;
        lblAmarilloDescripcion.Text = "días — Próximo a vencer";

        // lblRojo
        lblRojo.Anchor = AnchorStyles.Left;
        lblRojo.Name = "lblRojo";
        lblRojo.TabIndex = 7;
        lblRojo.Text = "🔴  Rojo: menos de";

        // spnRojo
        spnRojo.Anchor = AnchorStyles.Left;
        spnRojo.EditValue = 7m;
        spnRojo.Enabled = false;
        spnRojo.Margin = new Padding(12, 5, 6, 5);
        spnRojo.Name = "spnRojo";
        spnRojo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnRojo.Properties.IsFloatValue = false;
        spnRojo.Properties.MaxValue = 365m;
        spnRojo.Properties.MinValue = 1m;
        spnRojo.Size = new Size(70, 20);
        spnRojo.TabIndex = 8;
        spnRojo.EditValueChanged += Spin_EditValueChanged;

        // lblRojoDescripcion
        lblRojoDescripcion.Anchor = AnchorStyles.Left;
        lblRojoDescripcion.Name = "lblRojoDescripcion";
        lblRojoDescripcion.TabIndex = 9;
        lblRojoDescripcion.Text = "días — Crítico / Caducado";

        // chkGlobal
        tabla.SetColumnSpan(chkGlobal, 3);
        chkGlobal.Anchor = AnchorStyles.Left;
        chkGlobal.EditValue = true;
        chkGlobal.Enabled = false;
        chkGlobal.Margin = new Padding(3, 10, 3, 10);
        chkGlobal.Name = "chkGlobal";
        chkGlobal.Properties.Caption = "Aplicar configuración globalmente a todos los artículos";
        chkGlobal.Size = new Size(400, 20);
        chkGlobal.TabIndex = 10;

        // lblVistaPrevia
        tabla.SetColumnSpan(lblVistaPrevia, 3);
        lblVistaPrevia.Anchor = AnchorStyles.Left;
        lblVistaPrevia.Appearance.FontStyleDelta = FontStyle.Bold;
        lblVistaPrevia.Appearance.Options.UseFont = true;
        lblVistaPrevia.Name = "lblVistaPrevia";
        lblVistaPrevia.TabIndex = 11;
        lblVistaPrevia.Text = "Vista previa:";

        // pnlPreview
        tabla.SetColumnSpan(pnlPreview, 3);
        pnlPreview.BorderStyle = BorderStyles.Simple;
        pnlPreview.Dock = DockStyle.Fill;
        pnlPreview.Name = "pnlPreview";
        pnlPreview.Size = new Size(438, 60);
        pnlPreview.TabIndex = 12;
        pnlPreview.Paint += PnlPreview_Paint;

        // lblEstado
        tabla.SetColumnSpan(lblEstado, 3);
        lblEstado.Anchor = AnchorStyles.Left;
        lblEstado.Margin = new Padding(3, 6, 3, 3);
        lblEstado.Name = "lblEstado";
        lblEstado.TabIndex = 13;
        lblEstado.Text = "Leyendo la configuración guardada…";

        // flpBotones
        tabla.SetColumnSpan(flpBotones, 3);
        flpBotones.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 14;

        // btnCancelar
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(90, 28);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        btnCancelar.Click += BtnCancelar_Click;

        // btnGuardar
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(90, 28);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += BtnGuardar_Click;

        // FrmConfigCaducidad
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
        ClientSize = new Size(470, 370);
        Controls.Add(tabla);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmConfigCaducidad";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Configuración de Alertas de Caducidad";
        Load += FrmConfigCaducidad_Load;
        tabla.ResumeLayout(false);
        tabla.PerformLayout();
        ((ISupportInitialize)spnVerde.Properties).EndInit();
        ((ISupportInitialize)spnAmarillo.Properties).EndInit();
        ((ISupportInitialize)spnRojo.Properties).EndInit();
        ((ISupportInitialize)chkGlobal.Properties).EndInit();
        ((ISupportInitialize)pnlPreview).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
    }

    #endregion
}

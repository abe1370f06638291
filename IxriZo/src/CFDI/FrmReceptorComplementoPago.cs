/*
 * A modal dialog that collects the name, fiscal postal code and tax regime of the receiver of a
 * payment complement. The form is built first, then Mostrar is called with the client record, an
 * optional review and an optional SAT rejection. Mostrar fills the editors, marks the faulty
 * fields and picks where focus starts. It also saves the record's values, the invoice postal code
 * and the rejection in fields that the button handlers read later, so Mostrar must run before the
 * form is shown. BtnAceptar_Click re-checks the input through
 * ReceptorComplementoPago.RevisarCaptura and sets DialogResult to OK only after every warning has
 * been accepted; the values are then read through the three public properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;

namespace IxriZo.CFDI;

/// <summary>
/// Pide al capturista los datos fiscales del receptor del complemento de pago cuando faltan en la
/// ficha del cliente o cuando el SAT rechazó alguno de ellos (por ejemplo, CFDI40151). Lo capturado
/// se guarda en la ficha y el complemento se vuelve a timbrar.
/// </summary>
public sealed class FrmReceptorComplementoPago : XtraForm
{
    /// <summary>
    /// The postal code the SAT accepted on a stamped invoice of this client, or null when there is
    /// no such invoice; it drives the postal code suggestion and both postal code buttons.
    /// </summary>
    private string _cpFactura;
    /// <summary>
    /// Null when there was no rejection; when set, accepting asks for confirmation if the rejected
    /// field was not changed.
    /// </summary>
    private ReceptorFactura.Diagnostico _rechazo;

    /// <summary>
    /// Trimmed input; a null Text is read as empty.
    /// </summary>
    public string NombreCapturado => (txtNombre.Text ?? string.Empty).Trim();
    public string CodigoPostalCapturado => (txtCp.Text ?? string.Empty).Trim();
    /// <summary>
    /// The combo text is passed through ReceptorFactura.Clave, which is also applied to the
    /// record's regime and to each list item, so all regime comparisons use the same form.
    /// </summary>
    public string RegimenCapturado => ReceptorFactura.Clave(cmbRegimen.Text);

    /// <summary>
    /// Record values taken when Mostrar runs, before any editing; CambioElCampoRechazado and the
    /// "keep the record's" button compare against them, and they start empty so those comparisons
    /// never see null.
    /// </summary>
    private string _rfc = string.Empty;
    private string _cpFicha = string.Empty;
    private string _nombreFicha = string.Empty;
    private string _regimenFicha = string.Empty;

    public FrmReceptorComplementoPago()
    {
        InitializeComponent();
        // Must come after InitializeComponent, because it fills cmbRegimen.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // El régimen se escoge entre las claves del catálogo del SAT y no se escribe.
        cmbRegimen.Properties.Items.BeginUpdate();
        try
        {
            // Ordinal sorting gives an order that does not depend on culture; EndUpdate sits in
            // finally so the list is not left locked if adding an item throws.
            foreach (string clave in RegimenFiscalSat.Claves.OrderBy(c => c, StringComparer.Ordinal))
                cmbRegimen.Properties.Items.Add($"{clave} - {RegimenFiscalSat.Descripcion(clave)}");
        }
        finally
        {
            cmbRegimen.Properties.Items.EndUpdate();
        }
        // Both buttons stay hidden until Mostrar finds an invoice postal code to offer.
        btnUsarFactura.Visible = false;
        btnUsarFicha.Visible = false;
    }

    /// <summary>
    /// Estado del formulario.
    /// </summary>
    /// <param name="ficha">
    /// Datos del cliente tal como están en su ficha.
    /// </param>
    internal void Mostrar(
        ReceptorComplementoPago.Ficha ficha,
        ReceptorComplementoPago.Revision revision,
        ReceptorFactura.Diagnostico rechazo)
    {
        // The RFC is shown only and is also passed, uppercased, to RevisarCaptura; it cannot be
        // edited here.
        _rechazo = rechazo;
        _rfc = (ficha.Rfc ?? string.Empty).Trim().ToUpperInvariant();
        _cpFicha = (ficha.CodigoPostal ?? string.Empty).Trim();
        _nombreFicha = (ficha.Nombre ?? string.Empty).Trim();
        _regimenFicha = ReceptorFactura.Clave(ficha.Regimen);

        ReceptorComplementoPago.ReceptorAceptado referencia = revision?.Referencia;
        _cpFactura = referencia?.CodigoPostal;

        lblRfc.Text = _rfc.Length > 0
            ? _rfc + "   (el de las facturas que se pagan; no se cambia aquí)"
            : "(la ficha del cliente no tiene RFC)";

        // With no review, none of the three fields counts as missing.
        bool cpMalo = revision != null && revision.Faltan.Contains(ReceptorFactura.Campo.CodigoPostal);
        bool nombreMalo = revision != null && revision.Faltan.Contains(ReceptorFactura.Campo.Nombre);
        bool regimenMalo = revision != null && revision.Faltan.Contains(ReceptorFactura.Campo.Regimen);

        // A proposed value replaces the record's value only when the review lists that field as
        // missing and a proposal exists.
        txtNombre.Text = nombreMalo && revision?.NombrePropuesto != null
            ? revision.NombrePropuesto
            : _nombreFicha;
        // Order of choice: the review's proposal if the postal code is missing, else the invoice
        // code if the SAT rejected the postal code and that code differs, else the record's code.
        // Example: record 01000, invoice 06600, postal code rejected and not listed as missing, so
        // the box shows 06600.
        string cpSugerido = _cpFicha;
        if (cpMalo && revision?.CpPropuesto != null)
            cpSugerido = revision.CpPropuesto;
        else if (rechazo?.Campo == ReceptorFactura.Campo.CodigoPostal &&
                 _cpFactura != null &&
                 !string.Equals(_cpFactura, _cpFicha, StringComparison.Ordinal))
            cpSugerido = _cpFactura;
        txtCp.Text = cpSugerido;
        SeleccionarRegimen(regimenMalo && revision?.RegimenPropuesto != null
            ? revision.RegimenPropuesto
            : _regimenFicha);

        lblMotivo.Text = rechazo != null
            ? $"El SAT rechazó el complemento de pago: {PrimeraMinuscula(rechazo.Titulo)}.\n" +
              $"{rechazo.QuePaso}\n" +
              $"Qué hacer: {rechazo.QueHacer}\n" +
              "Lo que corrija aquí se guarda en la ficha del cliente y el complemento se vuelve a " +
              "timbrar con el MISMO folio."
            : revision?.Motivo ?? string.Empty;

        lblReferencia.Text = TextoReferencia(referencia, rechazo);
        btnUsarFactura.Visible = _cpFactura != null;
        if (_cpFactura != null)
            btnUsarFactura.Text = $"Usar {_cpFactura} (de la factura)";
        // Offered only when the record holds a valid postal code that differs from the invoice
        // code; otherwise there is nothing to choose between.
        btnUsarFicha.Visible = ReceptorComplementoPago.EsCodigoPostal(_cpFicha) &&
                               _cpFactura != null &&
                               !string.Equals(_cpFicha, _cpFactura, StringComparison.Ordinal);
        if (btnUsarFicha.Visible)
            btnUsarFicha.Text = $"Dejar {_cpFicha} (de la ficha)";

        // The shorter text is used only when data is missing and there was no rejection.
        btnAceptar.Text = revision is { Veredicto: ReceptorComplementoPago.Veredicto.FaltanDatos }
                          && rechazo == null
            ? "Aceptar y timbrar"
            : "Guardar en la ficha y timbrar";

        // Clears marks left by an earlier call or by a failed accept.
        LimpiarMarcas();
        BaseEdit primerEditor = null;

        // The rejected field is marked first, so it takes focus ahead of any missing field.
        if (rechazo != null)
        {
            BaseEdit rechazado = EditorDe(rechazo.Campo);
            if (rechazado != null)
            {
                rechazado.ErrorText = $"{rechazo.Titulo}. {rechazo.QueHacer}";
                primerEditor = rechazado;
            }
        }

        foreach (ReceptorFactura.Campo falta in revision?.Faltan ?? Array.Empty<ReceptorFactura.Campo>())
        {
            BaseEdit editor = EditorDe(falta);
            if (editor == null) continue;
            // If the rejected field is also missing, its rejection text is overwritten by the
            // missing text here, but focus stays on it because of ??=.
            editor.ErrorText = falta switch
            {
                ReceptorFactura.Campo.CodigoPostal => "Falta el código postal del domicilio fiscal del cliente (5 dígitos).",
                ReceptorFactura.Campo.Nombre => "Falta el nombre o razón social del cliente.",
                ReceptorFactura.Campo.Regimen => "Falta el régimen fiscal del cliente.",
                _ => editor.ErrorText
            };
            primerEditor ??= editor;
        }

        if (primerEditor == null && revision is { Veredicto: ReceptorComplementoPago.Veredicto.FaltanDatos })
            primerEditor = txtCp;

        // When no field is marked, focus goes to the postal code box.
        ActiveControl = primerEditor ?? txtCp;
    }

    /// <summary>
    /// Pone el código postal de la ficha al lado del que el SAT aceptó en una factura timbrada
    /// del cliente, si la hay.
    /// </summary>
    private string TextoReferencia(ReceptorComplementoPago.ReceptorAceptado referencia,
                                   ReceptorFactura.Diagnostico rechazo)
    {
        // Always begins with the record's postal code, or "(vacío)" when it is empty.
        string enFicha = "En la ficha: " + (_cpFicha.Length > 0 ? _cpFicha : "(vacío)") + ".";
        if (referencia == null)
            return enFicha + "  No hay una factura timbrada de este cliente con la cual compararlo.";

        // Name and regime lines are added only when there is a rejection of that field and the
        // invoice has a non-empty value for it.
        string aceptado = $"{enFicha}  Aceptado por el SAT en {ReceptorComplementoPago.DescribirFactura(referencia)}: {referencia.CodigoPostal}.";
        // El nombre o el régimen de la factura se muestran solo si el dato rechazado es ese.
        if (rechazo?.Campo == ReceptorFactura.Campo.Nombre && referencia.Nombre.Length > 0)
            aceptado += "\nNombre con el que el SAT aceptó esa factura: «" + referencia.Nombre + "».";
        else if (rechazo?.Campo == ReceptorFactura.Campo.Regimen && referencia.Regimen.Length > 0)
            aceptado += "\nRégimen con el que el SAT aceptó esa factura: " + referencia.Regimen + ".";
        return aceptado;
    }

    /// <summary>
    /// Selecciona la clave en la lista; si no está en el catálogo, se agrega tal cual.
    /// </summary>
    private void SeleccionarRegimen(string clave)
    {
        // Both the argument and each item are normalized with Clave and compared ignoring case; an
        // empty key leaves nothing selected.
        string buscado = ReceptorFactura.Clave(clave);
        if (buscado.Length == 0) { cmbRegimen.SelectedIndex = -1; return; }

        for (int i = 0; i < cmbRegimen.Properties.Items.Count; i++)
        {
            if (string.Equals(ReceptorFactura.Clave(cmbRegimen.Properties.Items[i]?.ToString()), buscado,
                              StringComparison.OrdinalIgnoreCase))
            {
                cmbRegimen.SelectedIndex = i;
                return;
            }
        }
        // A key missing from the catalogue is appended as is and selected, so the record's value
        // is still shown.
        cmbRegimen.Properties.Items.Add(buscado);
        cmbRegimen.SelectedIndex = cmbRegimen.Properties.Items.Count - 1;
    }

    /// <summary>
    /// Returns null for any other field, and every caller skips null.
    /// </summary>
    private BaseEdit EditorDe(ReceptorFactura.Campo campo) => campo switch
    {
        ReceptorFactura.Campo.Nombre => txtNombre,
        ReceptorFactura.Campo.CodigoPostal => txtCp,
        ReceptorFactura.Campo.Regimen => cmbRegimen,
        _ => null
    };

    private void LimpiarMarcas()
    {
        txtNombre.ErrorText = string.Empty;
        txtCp.ErrorText = string.Empty;
        cmbRegimen.ErrorText = string.Empty;
    }

    /// <summary>El motivo se lee como una frase a la mitad de otra.</summary>
    private static string PrimeraMinuscula(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s[1..];

    private void BtnUsarFactura_Click(object sender, EventArgs e)
    {
        // Guards against a click when no invoice code was loaded.
        if (_cpFactura == null) return;
        txtCp.Text = _cpFactura;
        txtCp.ErrorText = string.Empty;
        txtCp.Focus();
    }

    private void BtnUsarFicha_Click(object sender, EventArgs e)
    {
        // Restores the snapshot taken in Mostrar, not the current text.
        txtCp.Text = _cpFicha;
        txtCp.ErrorText = string.Empty;
        txtCp.Focus();
    }

    private void BtnAceptar_Click(object sender, EventArgs e)
    {
        // Checks run in order: blocking findings keep the dialog open; non-blocking ones and an
        // unchanged rejected field each ask Yes or No with No as the default; only after all of
        // them does the dialog return OK.
        LimpiarMarcas();
        IReadOnlyList<ReceptorFactura.Hallazgo> hallazgos = ReceptorComplementoPago.RevisarCaptura(
            _rfc, NombreCapturado, CodigoPostalCapturado, RegimenCapturado);

        // Se pintan todos y no solo el primero. Lo que no es bloqueante se le avisa, pero no le
        // impide timbrar.
        foreach (ReceptorFactura.Hallazgo h in hallazgos)
        {
            BaseEdit editor = EditorDe(h.Campo);
            if (editor != null) editor.ErrorText = h.Mensaje;
        }

        if (hallazgos.Any(h => h.Bloquea))
        {
            XtraMessageBox.Show(this,
                ReceptorFactura.Redactar(hallazgos),
                "Revise los datos del cliente",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Focus goes to the first blocking finding in list order, even though every finding is
            // painted.
            ReceptorFactura.Hallazgo primero = hallazgos.First(h => h.Bloquea);
            BaseEdit editor = EditorDe(primero.Campo);
            if (editor != null) editor.Focus();
            return;
        }

        if (hallazgos.Count > 0)
        {
            DialogResult quiere = XtraMessageBox.Show(this,
                ReceptorFactura.Redactar(hallazgos) + "\n\n¿Desea timbrar de todos modos?",
                "Revise los datos del cliente",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (quiere != DialogResult.Yes) return;
        }

        // Si el SAT rechazó un dato y no se cambió, el reintento lo más probable es que falle otra vez.
        if (_rechazo != null && !CambioElCampoRechazado())
        {
            DialogResult siguele = XtraMessageBox.Show(this,
                "No cambió el dato que el SAT rechazó, así que lo más probable es que lo vuelva a rechazar.\n\n" +
                "¿Desea reintentar el timbrado de todos modos?",
                "El dato sigue igual",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (siguele != DialogResult.Yes) return;
        }

        // Setting DialogResult on a modal form closes it; Enter also lands here through
        // AcceptButton.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// El candado. El dato rechazado se compara contra lo que había en la ficha antes de abrir
    /// la ventana, no contra el de la factura.
    /// </summary>
    private bool CambioElCampoRechazado()
    {
        // Postal code and name are compared case-sensitively and regime ignoring case. Any other
        // field, or no rejection, counts as changed. Example: postal code rejected, record 01000,
        // typed " 01000 " is trimmed to 01000, so it counts as unchanged and the warning appears.
        return _rechazo?.Campo switch
        {
            ReceptorFactura.Campo.CodigoPostal => !string.Equals(CodigoPostalCapturado, _cpFicha, StringComparison.Ordinal),
            ReceptorFactura.Campo.Nombre => !string.Equals(NombreCapturado, _nombreFicha, StringComparison.Ordinal),
            ReceptorFactura.Campo.Regimen => !string.Equals(RegimenCapturado, _regimenFicha, StringComparison.OrdinalIgnoreCase),
            _ => true
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the designer container along with the form.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel tlpCampos;
    private LabelControl lblMotivo;
    private LabelControl lblRfcTit;
    private LabelControl lblRfc;
    private LabelControl lblNombreTit;
    private TextEdit txtNombre;
    private LabelControl lblCpTit;
    private TextEdit txtCp;
    private LabelControl lblReferencia;
    private System.Windows.Forms.FlowLayoutPanel flpCp;
    private SimpleButton btnUsarFactura;
    private SimpleButton btnUsarFicha;
    private LabelControl lblRegimenTit;
    private ComboBoxEdit cmbRegimen;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnAceptar;

    /// <summary>
    /// Two-column table with a fixed 170-pixel label column. The reason text spans row 0, and rows
    /// 4 and 5 use only the right column for the reference text and the postal code buttons. The
    /// last row is sized by percent and takes the remaining height. The postal code box holds at
    /// most 5 characters, and the regime combo cannot be typed into. Cancel closes with
    /// DialogResult.Cancel, while Accept closes only through its handler.
    /// </summary>
    private void InitializeComponent()
    {
        tlpCampos = new System.Windows.Forms.TableLayoutPanel();
        lblMotivo = new LabelControl();
        lblRfcTit = new LabelControl();
        lblRfc = new LabelControl();
        lblNombreTit = new LabelControl();
        txtNombre = new TextEdit();
        lblCpTit = new LabelControl();
        txtCp = new TextEdit();
        lblReferencia = new LabelControl();
        flpCp = new System.Windows.Forms.FlowLayoutPanel();
        btnUsarFactura = new SimpleButton();
        btnUsarFicha = new SimpleButton();
        lblRegimenTit = new LabelControl();
        cmbRegimen = new ComboBoxEdit();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnAceptar = new SimpleButton();

        tlpCampos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtCp.Properties).BeginInit();
        flpCp.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbRegimen.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // tlpCampos
        tlpCampos.ColumnCount = 2;
        tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170));
        tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        tlpCampos.Controls.Add(lblMotivo, 0, 0);
        tlpCampos.Controls.Add(lblRfcTit, 0, 1);
        tlpCampos.Controls.Add(lblRfc, 1, 1);
        tlpCampos.Controls.Add(lblNombreTit, 0, 2);
        tlpCampos.Controls.Add(txtNombre, 1, 2);
        tlpCampos.Controls.Add(lblCpTit, 0, 3);
        tlpCampos.Controls.Add(txtCp, 1, 3);
        tlpCampos.Controls.Add(lblReferencia, 1, 4);
        tlpCampos.Controls.Add(flpCp, 1, 5);
        tlpCampos.Controls.Add(lblRegimenTit, 0, 6);
        tlpCampos.Controls.Add(cmbRegimen, 1, 6);
        tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCampos.Location = new System.Drawing.Point(0, 0);
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new System.Windows.Forms.Padding(10);
        tlpCampos.RowCount = 8;
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        tlpCampos.Size = new System.Drawing.Size(600, 336);
        tlpCampos.TabIndex = 0;

        // lblMotivo
        tlpCampos.SetColumnSpan(lblMotivo, 2);
        lblMotivo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblMotivo.Appearance.Options.UseTextOptions = true;
        lblMotivo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblMotivo.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblMotivo.Name = "lblMotivo";
        lblMotivo.Size = new System.Drawing.Size(574, 86);
        lblMotivo.Text = "";

        // lblRfcTit
        lblRfcTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRfcTit.Name = "lblRfcTit";
        lblRfcTit.Text = "RFC:";

        // lblRfc
        lblRfc.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblRfc.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblRfc.Name = "lblRfc";
        lblRfc.Size = new System.Drawing.Size(404, 18);
        lblRfc.Text = "—";

        // lblNombreTit
        lblNombreTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblNombreTit.Name = "lblNombreTit";
        lblNombreTit.Text = "Nombre o razón social:";

        // txtNombre
        txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtNombre.Name = "txtNombre";
        txtNombre.Properties.MaxLength = 254;
        txtNombre.Size = new System.Drawing.Size(404, 22);
        txtNombre.TabIndex = 0;

        // lblCpTit
        lblCpTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCpTit.Name = "lblCpTit";
        lblCpTit.Text = "Código postal fiscal:";

        // txtCp
        txtCp.Anchor = System.Windows.Forms.AnchorStyles.Left;
        txtCp.Name = "txtCp";
        txtCp.Properties.MaxLength = 5;
        txtCp.Size = new System.Drawing.Size(90, 22);
        txtCp.TabIndex = 1;

        // lblReferencia
        lblReferencia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblReferencia.Appearance.Options.UseTextOptions = true;
        lblReferencia.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblReferencia.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblReferencia.Dock = System.Windows.Forms.DockStyle.Fill;
        lblReferencia.Name = "lblReferencia";
        lblReferencia.Size = new System.Drawing.Size(404, 34);
        lblReferencia.Text = "";

        // flpCp
        flpCp.Controls.Add(btnUsarFactura);
        flpCp.Controls.Add(btnUsarFicha);
        flpCp.Dock = System.Windows.Forms.DockStyle.Fill;
        flpCp.Margin = new System.Windows.Forms.Padding(0);
        flpCp.Name = "flpCp";
        flpCp.Size = new System.Drawing.Size(410, 36);
        flpCp.TabIndex = 2;

        // btnUsarFactura
        btnUsarFactura.Name = "btnUsarFactura";
        btnUsarFactura.Size = new System.Drawing.Size(190, 28);
        btnUsarFactura.TabIndex = 0;
        btnUsarFactura.Text = "Usar el de la factura";
        btnUsarFactura.Click += BtnUsarFactura_Click;

        // btnUsarFicha
        btnUsarFicha.Name = "btnUsarFicha";
        btnUsarFicha.Size = new System.Drawing.Size(190, 28);
        btnUsarFicha.TabIndex = 1;
        btnUsarFicha.Text = "Dejar el de la ficha";
        btnUsarFicha.Click += BtnUsarFicha_Click;

        // lblRegimenTit
        lblRegimenTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRegimenTit.Name = "lblRegimenTit";
        lblRegimenTit.Text = "Régimen fiscal:";

        // cmbRegimen
        cmbRegimen.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        cmbRegimen.Name = "cmbRegimen";
        cmbRegimen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        cmbRegimen.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbRegimen.Size = new System.Drawing.Size(404, 22);
        cmbRegimen.TabIndex = 3;

        // flpBotones
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Controls.Add(btnAceptar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Location = new System.Drawing.Point(0, 336);
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(8);
        flpBotones.Size = new System.Drawing.Size(600, 50);
        flpBotones.TabIndex = 1;

        // btnCancelar
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(110, 30);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";

        // btnAceptar
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new System.Drawing.Size(210, 30);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Guardar en la ficha y timbrar";
        btnAceptar.Click += BtnAceptar_Click;

        // FrmReceptorComplementoPago
        AcceptButton = btnAceptar;
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(600, 386);
        Controls.Add(tlpCampos);
        Controls.Add(flpBotones);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmReceptorComplementoPago";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Datos fiscales del cliente para el complemento de pago";

        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtCp.Properties).EndInit();
        flpCp.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)cmbRegimen.Properties).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
    #endregion
}

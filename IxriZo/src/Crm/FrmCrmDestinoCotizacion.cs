/*
 * A modal dialog that asks whether a quote with no customer belongs to a prospect or is saved on
 * its own, and hands the answer back through Destino. On load it fetches the prospects the current
 * context may quote. Choosing a prospect loads that prospect's open opportunities. Every change to
 * a selection runs Habilitar, which enables the controls as a cascade. Continuar either leaves
 * Destino null or fills it with the chosen prospect, opportunity and text. The cancel button
 * closes the dialog without setting Destino.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;

namespace IxriZo.Crm
{
    /// <summary>
    /// La pregunta de la cotización: <b>¿para quién es esta cotización?</b>
    ///
    /// Una cotización sin cliente (la del público en general) sale directo; una que se le da a un
    /// <b>prospecto</b> se liga a su oportunidad, y su etapa avanza sola (ya se cotizó). Aquí se
    /// elige a cuál y, si es un brinco (todavía no llega), se anota <b>qué se le cotiza</b> para la
    /// oportunidad que nace.
    /// </summary>
    public sealed class FrmCrmDestinoCotizacion : XtraForm
    {
        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tlp = null!;
        private LabelControl lblPregunta = null!;
        private RadioGroup rgDestino = null!;
        private LabelControl lblProspecto = null!;
        private LookUpEdit lueProspecto = null!;
        private SimpleButton btnNuevoProspecto = null!;
        private LabelControl lblOportunidad = null!;
        private LookUpEdit lueOportunidad = null!;
        private LabelControl lblQue = null!;
        private TextEdit txtQue = null!;
        private FlowLayoutPanel flowBotones = null!;
        private SimpleButton btnCancelar = null!;
        private SimpleButton btnAceptar = null!;

        /// <summary>El resultado. <c>null</c> = <b>sin prospecto</b> (se guarda la cotización sola).</summary>
        public DestinoCotizacionCrm? Destino { get; private set; }

        /// <summary>
        /// Starts empty, so the load check still works if the service call in CargarProspectos
        /// never assigns it; btnAceptar_Click also reads prospect names from it.
        /// </summary>
        private List<CrmOpcion> _prospectos = new();

        public FrmCrmDestinoCotizacion()
        {
            // Must run first, because the following lines style lblPregunta and btnAceptar, which
            // InitializeComponent creates.
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            CrmUi.Subtitulo(lblPregunta);
            lblPregunta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPregunta.Appearance.Options.UseTextOptions = true;
            CrmUi.Principal(btnAceptar);
        }

        private void FrmCrmDestinoCotizacion_Load(object sender, EventArgs e)
        {
            CargarProspectos();
            if (_prospectos.Count == 0)
            {
                // no hay a quién cotizarle: la única opción es guardarla sola (el público en general)
                lblPregunta.Text = "Esta cotización no tiene cliente. No hay prospectos que usted pueda cotizar: dé de alta uno con «Nuevo…» o guárdela sin prospecto.";
                // The designer default is 1 (for a prospect); switching to 0 disables the prospect
                // controls through Habilitar.
                rgDestino.EditValue = 0;
            }
            Habilitar();
        }

        /// <summary>
        /// elegir preselects an id only if the reloaded list contains it. For example, a new
        /// prospect 42 returned by FrmCrmProspecto is selected only when the service lists it.
        /// </summary>
        private void CargarProspectos(int? elegir = null)
        {
            CrmUi.Intentar(this, Text, () => _prospectos = CrmService.ProspectosParaCotizar(CrmContexto.Actual()));
            CrmUi.Llenar(lueProspecto, _prospectos, "(elija el prospecto)");
            if (elegir.HasValue && _prospectos.Any(p => p.Id == elegir.Value)) lueProspecto.EditValue = elegir.Value;
        }

        /// <summary>
        /// True only when the radio holds the int 1. Null or 0 both count as saving without a
        /// prospect.
        /// </summary>
        private bool ParaProspecto => rgDestino.EditValue is int v && v == 1;

        /// <summary>
        /// Example: in prospect mode with a prospect chosen and no opportunity, the opportunity
        /// picker and txtQue are both enabled. Once an opportunity is chosen, txtQue turns off.
        /// </summary>
        private void Habilitar()
        {
            var ok = ParaProspecto;
            lueProspecto.Enabled = btnNuevoProspecto.Enabled = ok;
            lueOportunidad.Enabled = ok && CrmUi.Valor(lueProspecto) != null;   // vacía: se crea una nueva
            txtQue.Enabled = ok && CrmUi.Valor(lueOportunidad) == null;          // solo si se va a crear (ahí se anota)
        }

        private void rgDestino_EditValueChanged(object sender, EventArgs e) => Habilitar();

        private void lueProspecto_EditValueChanged(object sender, EventArgs e)
        {
            // cambia el prospecto → se recargan SUS oportunidades abiertas
            var ops = new List<CrmOpcion>();
            // With no prospect chosen, ops stays empty, so the opportunity list is cleared and
            // shows the "new opportunity" placeholder.
            if (CrmUi.Valor(lueProspecto) is int prospecto)
                CrmUi.Intentar(this, Text, () => ops = CrmService.OportunidadesAbiertasDe(prospecto, CrmContexto.Actual()));
            CrmUi.Llenar(lueOportunidad, ops, ops.Count == 0 ? "(nace una oportunidad nueva)" : "(una oportunidad nueva)");
            lueOportunidad.EditValue = ops.Count == 1 ? ops[0].Id : null;   // una sola suele ser la buena
            Habilitar();
        }

        private void lueOportunidad_EditValueChanged(object sender, EventArgs e) => Habilitar();

        // «quitar» la oportunidad → volver a <b>nueva</b>
        private void lueOportunidad_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            // Null means no existing opportunity, so a new one is created and txtQue is enabled
            // again.
            if (e.Button.Kind == ButtonPredefines.Delete) lueOportunidad.EditValue = null;
        }

        private void btnNuevoProspecto_Click(object sender, EventArgs e)
        {
            using var frm = new FrmCrmProspecto(0);
            frm.ShowDialog(this);
            // Preselecting the new prospect changes lueProspecto, which loads its opportunities. A
            // result of 0 or less means nothing was created, and the list is left alone.
            if (frm.IdProspecto > 0) CargarProspectos(frm.IdProspecto);
            Habilitar();
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            if (!ParaProspecto)                 // sin cliente: se guarda la cotización y ya
            {
                Destino = null;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Prospect mode needs a chosen prospect. Without one, the dialog stays open.
            if (CrmUi.Valor(lueProspecto) is not int idProspecto)
            {
                XtraMessageBox.Show(this, "Elija el prospecto, o marque «Guardarla sin prospecto».",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the id is missing from _prospectos, the editor's displayed text is used as the
            // name.
            var nombre = _prospectos.FirstOrDefault(p => p.Id == idProspecto)?.Nombre ?? lueProspecto.Text;
            // The opportunity is null when a new one should be created. Blank text becomes null,
            // which the txtQue prompt describes as falling back to «Cotización» and its folio.
            Destino = new DestinoCotizacionCrm(
                idProspecto,
                CrmUi.Valor(lueOportunidad),
                nombre,
                string.IsNullOrWhiteSpace(txtQue.Text) ? null : txtQue.Text.Trim());
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Three columns: label, stretching editor and an optional button. The last row takes the
        /// spare height. Radio value 1 means prospect and 0 means none. btnCancelar is also the
        /// form's CancelButton, so Esc closes with Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            tlp = new TableLayoutPanel();
            lblPregunta = new LabelControl();
            rgDestino = new RadioGroup();
            lblProspecto = new LabelControl();
            lueProspecto = new LookUpEdit();
            btnNuevoProspecto = new SimpleButton();
            lblOportunidad = new LabelControl();
            lueOportunidad = new LookUpEdit();
            lblQue = new LabelControl();
            txtQue = new TextEdit();
            flowBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)rgDestino.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueProspecto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueOportunidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtQue.Properties).BeginInit();
            flowBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlp
            //
            tlp.ColumnCount = 3;
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.Controls.Add(lblPregunta, 0, 0);
            tlp.Controls.Add(rgDestino, 0, 1);
            tlp.Controls.Add(lblProspecto, 0, 2);
            tlp.Controls.Add(lueProspecto, 1, 2);
            tlp.Controls.Add(btnNuevoProspecto, 2, 2);
            tlp.Controls.Add(lblOportunidad, 0, 3);
            tlp.Controls.Add(lueOportunidad, 1, 3);
            tlp.Controls.Add(lblQue, 0, 4);
            tlp.Controls.Add(txtQue, 1, 4);
            tlp.Controls.Add(flowBotones, 0, 5);
            tlp.SetColumnSpan(lblPregunta, 3);
            tlp.SetColumnSpan(rgDestino, 3);
            tlp.SetColumnSpan(lueOportunidad, 2);
            tlp.SetColumnSpan(txtQue, 2);
            tlp.SetColumnSpan(flowBotones, 3);
            tlp.Dock = DockStyle.Fill;
            tlp.Name = "tlp";
            tlp.Padding = new Padding(8);
            tlp.RowCount = 7;
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlp.TabIndex = 0;
            //
            // lblPregunta
            //
            lblPregunta.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPregunta.Dock = DockStyle.Fill;
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Padding = new Padding(0, 0, 0, 6);
            lblPregunta.Text = "Esta cotización no tiene cliente. Si es para un prospecto, elíjalo: la cotización queda ligada a su oportunidad y su etapa avanza sola.";
            //
            // rgDestino
            //
            rgDestino.Dock = DockStyle.Fill;
            rgDestino.EditValue = 1;
            rgDestino.Name = "rgDestino";
            rgDestino.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem(1, "Es para un prospecto"),
                new RadioGroupItem(0, "Guardarla sin prospecto (público en general)")
            });
            rgDestino.Size = new Size(480, 52);
            rgDestino.TabIndex = 1;
            rgDestino.EditValueChanged += rgDestino_EditValueChanged;
            //
            // lblProspecto
            //
            lblProspecto.Anchor = AnchorStyles.Left;
            lblProspecto.Name = "lblProspecto";
            lblProspecto.Text = "Prospecto";
            //
            // lueProspecto
            //
            lueProspecto.Dock = DockStyle.Fill;
            lueProspecto.Name = "lueProspecto";
            lueProspecto.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo)
            });
            lueProspecto.TabIndex = 2;
            lueProspecto.EditValueChanged += lueProspecto_EditValueChanged;
            //
            // btnNuevoProspecto
            //
            btnNuevoProspecto.Name = "btnNuevoProspecto";
            btnNuevoProspecto.Size = new Size(90, 24);
            btnNuevoProspecto.TabIndex = 3;
            btnNuevoProspecto.Text = "Nuevo…";
            btnNuevoProspecto.Click += btnNuevoProspecto_Click;
            //
            // lblOportunidad
            //
            lblOportunidad.Anchor = AnchorStyles.Left;
            lblOportunidad.Name = "lblOportunidad";
            lblOportunidad.Text = "Oportunidad";
            //
            // lueOportunidad
            //
            lueOportunidad.Dock = DockStyle.Fill;
            lueOportunidad.Name = "lueOportunidad";
            lueOportunidad.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo),
                new EditorButton(ButtonPredefines.Delete)
            });
            lueOportunidad.TabIndex = 4;
            lueOportunidad.ButtonClick += lueOportunidad_ButtonClick;
            lueOportunidad.EditValueChanged += lueOportunidad_EditValueChanged;
            //
            // lblQue
            //
            lblQue.Anchor = AnchorStyles.Left;
            lblQue.Name = "lblQue";
            lblQue.Text = "Qué se le cotiza";
            //
            // txtQue
            //
            txtQue.Dock = DockStyle.Fill;
            txtQue.Name = "txtQue";
            txtQue.Properties.MaxLength = 200;
            txtQue.Properties.NullValuePrompt = "(para la oportunidad nueva; si lo deja vacío: «Cotización» y su folio)";
            txtQue.TabIndex = 5;
            //
            // flowBotones
            //
            flowBotones.AutoSize = true;
            flowBotones.Controls.Add(btnCancelar);
            flowBotones.Controls.Add(btnAceptar);
            flowBotones.Dock = DockStyle.Fill;
            flowBotones.FlowDirection = FlowDirection.RightToLeft;
            flowBotones.Name = "flowBotones";
            flowBotones.TabIndex = 6;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(120, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "No guardar aún";
            //
            // btnAceptar
            //
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(120, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Continuar";
            btnAceptar.Click += btnAceptar_Click;
            //
            // FrmCrmDestinoCotizacion
            //
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(560, 300);
            Controls.Add(tlp);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCrmDestinoCotizacion";
            StartPosition = FormStartPosition.CenterParent;
            Text = "¿Para quién es la cotización?";
            Load += FrmCrmDestinoCotizacion_Load;
            tlp.ResumeLayout(false);
            tlp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)rgDestino.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueProspecto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueOportunidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtQue.Properties).EndInit();
            flowBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

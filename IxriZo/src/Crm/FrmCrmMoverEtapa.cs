/*
 * Modal dialog that moves a CRM record to another stage and, when asked to, requires a reason for
 * a lost sale. The caller runs Preparar to load the stages and reasons, shows the form, and reads
 * IdEtapa, IdMotivo and Nota once DialogResult is OK. Changing the stage combo turns the reason
 * combo on or off and updates the hint text. The accept handler checks the choices before it fills
 * the result properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Crm;
using IxriZo.Helpers;

namespace IxriZo.Crm
{
    /// <summary>Cambiar de etapa. Si la etapa es perdida, pregunta el motivo.</summary>
    public sealed class FrmCrmMoverEtapa : XtraForm
    {
        /// <summary>
        /// Every stage passed to Preparar, keyed by Id, including ones left out of the combo, so
        /// the change handler can look up EsPerdida and EsGanada. ToDictionary throws if two stages
        /// share an Id.
        /// </summary>
        private Dictionary<int, EtapaDef> _etapas = new Dictionary<int, EtapaDef>();
        /// <summary>
        /// False hides the reason controls and keeps the reason combo disabled whatever stage is
        /// chosen.
        /// </summary>
        private bool _conMotivo;

        private IContainer components;
        private TableLayoutPanel tlp;
        private LabelControl lblTitulo;
        private LabelControl lblEtapa;
        private LookUpEdit lueEtapa;
        private LabelControl lblMotivo;
        private LookUpEdit lueMotivo;
        private LabelControl lblNota;
        private MemoEdit memoNota;
        private LabelControl lblAviso;
        private FlowLayoutPanel flowBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// These are set only in btnAceptar_Click, just before the form closes with OK.
        /// </summary>
        public int? IdEtapa { get; private set; }
        public int? IdMotivo { get; private set; }
        public string Nota { get; private set; }

        public FrmCrmMoverEtapa()
        {
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo3);
            CrmUi.Ayuda(lblAviso);
            CrmUi.Principal(btnAceptar);
        }

        public void Preparar(string titulo, IEnumerable<EtapaDef> etapas, int? actual,
                             IEnumerable<CrmOpcion> motivos, bool conMotivo, bool soloAbiertas)
        {
            _conMotivo = conMotivo;
            lblTitulo.Text = titulo;

            // A stage is offered if it is active or is the current one, and it is dropped when
            // soloAbiertas is set and EsCerrada is true. Example: inactive stage 4 stays only when
            // actual is 4, and it is listed as "… (la de hoy)".
            _etapas = etapas.ToDictionary(e => e.Id);
            var opciones = _etapas.Values
                .Where(e => (e.Activo || e.Id == actual) && (!soloAbiertas || !EtapaCrm.EsCerrada(e)))
                .OrderBy(e => e.Orden).ThenBy(e => e.Id)
                .Select(e => new CrmOpcion(e.Id, e.Id == actual ? e.Nombre + " (la de hoy)" : e.Nombre));

            CrmUi.Llenar(lueEtapa, opciones, "(elija la etapa)");
            CrmUi.Llenar(lueMotivo, motivos, "(elija por qué se perdió)");
            lblMotivo.Visible = lueMotivo.Visible = conMotivo;
            lblAviso.Text = soloAbiertas
                ? "Un prospecto sin oportunidades solo se mueve entre etapas abiertas: ganar o perder es de una venta concreta."
                : "";

            // Runs last so that _etapas and _conMotivo are already set when the change handler
            // reads them.
            lueEtapa.EditValue = actual;
        }

        private void lueEtapa_EditValueChanged(object sender, EventArgs e)
        {
            var id = CrmUi.Valor(lueEtapa);
            var etapa = id != null && _etapas.TryGetValue(id.Value, out var d) ? d : null;

            // El motivo de la pérdida solo se pide en una etapa perdida.
            lueMotivo.Enabled = _conMotivo && etapa != null && etapa.EsPerdida;
            // Clearing the value keeps a reason chosen for a lost stage from being returned after
            // the user switches to another stage.
            if (!lueMotivo.Enabled) lueMotivo.EditValue = null;
            if (_conMotivo)
                lblAviso.Text = etapa == null ? ""
                    : etapa.EsGanada ? "Ganar exige que el prospecto ya sea cliente; si todavía no lo es, se le ofrecerá convertirlo."
                    : etapa.EsPerdida ? "Perder exige decir por qué: es lo único que permite saber qué corregir."
                    : "";
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            var id = CrmUi.Valor(lueEtapa);
            if (id == null) { XtraMessageBox.Show(this, "Elija la etapa.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // A reason is required only when the combo is enabled, which means a lost stage was
            // chosen with conMotivo set.
            if (lueMotivo.Enabled && CrmUi.Valor(lueMotivo) == null)
            { XtraMessageBox.Show(this, "Elija por qué se perdió la venta.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); lueMotivo.Focus(); return; }

            IdEtapa = id.Value;
            IdMotivo = lueMotivo.Enabled ? CrmUi.Valor(lueMotivo) : null;
            // A blank or whitespace-only note becomes null, and any other note is trimmed.
            Nota = string.IsNullOrWhiteSpace(memoNota.Text) ? null : memoNota.Text.Trim();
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
        /// The reason combo starts disabled until the change handler enables it for a lost stage.
        /// </summary>
        private void InitializeComponent()
        {
            tlp = new TableLayoutPanel();
            lblTitulo = new LabelControl();
            lblEtapa = new LabelControl();
            lueEtapa = new LookUpEdit();
            lblMotivo = new LabelControl();
            lueMotivo = new LookUpEdit();
            lblNota = new LabelControl();
            memoNota = new MemoEdit();
            lblAviso = new LabelControl();
            flowBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlp.SuspendLayout();
            ((ISupportInitialize)lueEtapa.Properties).BeginInit();
            ((ISupportInitialize)lueMotivo.Properties).BeginInit();
            ((ISupportInitialize)memoNota.Properties).BeginInit();
            flowBotones.SuspendLayout();
            SuspendLayout();

            // tlp
            tlp.ColumnCount = 2;
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlp.Controls.Add(lblTitulo, 0, 0);
            tlp.Controls.Add(lblEtapa, 0, 1);
            tlp.Controls.Add(lueEtapa, 1, 1);
            tlp.Controls.Add(lblMotivo, 0, 2);
            tlp.Controls.Add(lueMotivo, 1, 2);
            tlp.Controls.Add(lblNota, 0, 3);
            tlp.Controls.Add(memoNota, 1, 3);
            tlp.Controls.Add(lblAviso, 0, 4);
            tlp.Controls.Add(flowBotones, 0, 5);
            tlp.SetColumnSpan(lblTitulo, 2);
            tlp.SetColumnSpan(lblAviso, 2);
            tlp.SetColumnSpan(flowBotones, 2);
            tlp.Dock = DockStyle.Fill;
            tlp.Name = "tlp";
            tlp.Padding = new Padding(8);
            tlp.RowCount = 6;
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.TabIndex = 0;

            // lblTitulo
            lblTitulo.Appearance.Options.UseTextOptions = true;
            lblTitulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = DockStyle.Fill;
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new Padding(0, 0, 0, 6);
            lblTitulo.Text = "Pasar a otra etapa";

            // lblEtapa
            lblEtapa.Anchor = AnchorStyles.Left;
            lblEtapa.Name = "lblEtapa";
            lblEtapa.Text = "Nueva etapa *";

            // lueEtapa
            lueEtapa.Dock = DockStyle.Fill;
            lueEtapa.Name = "lueEtapa";
            lueEtapa.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueEtapa.TabIndex = 1;
            lueEtapa.EditValueChanged += lueEtapa_EditValueChanged;

            // lblMotivo
            lblMotivo.Anchor = AnchorStyles.Left;
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Text = "Por qué se perdió";

            // lueMotivo
            lueMotivo.Dock = DockStyle.Fill;
            lueMotivo.Enabled = false;
            lueMotivo.Name = "lueMotivo";
            lueMotivo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueMotivo.TabIndex = 2;

            // lblNota
            lblNota.Anchor = AnchorStyles.Left;
            lblNota.Name = "lblNota";
            lblNota.Text = "Nota (opcional)";

            // memoNota
            memoNota.Dock = DockStyle.Fill;
            memoNota.Name = "memoNota";
            memoNota.Properties.MaxLength = 300;
            memoNota.Size = new Size(300, 60);
            memoNota.TabIndex = 3;

            // lblAviso
            lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAviso.Dock = DockStyle.Fill;
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new Padding(0, 4, 0, 0);
            lblAviso.Text = "";

            // flowBotones
            flowBotones.AutoSize = true;
            flowBotones.Controls.Add(btnCancelar);
            flowBotones.Controls.Add(btnAceptar);
            flowBotones.Dock = DockStyle.Fill;
            flowBotones.FlowDirection = FlowDirection.RightToLeft;
            flowBotones.Name = "flowBotones";
            flowBotones.TabIndex = 4;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            // btnAceptar
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(100, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Mover";
            btnAceptar.Click += btnAceptar_Click;

            // FrmCrmMoverEtapa
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(460, 270);
            Controls.Add(tlp);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCrmMoverEtapa";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Cambiar de etapa";
            tlp.ResumeLayout(false);
            tlp.PerformLayout();
            ((ISupportInitialize)lueEtapa.Properties).EndInit();
            ((ISupportInitialize)lueMotivo.Properties).EndInit();
            ((ISupportInitialize)memoNota.Properties).EndInit();
            flowBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

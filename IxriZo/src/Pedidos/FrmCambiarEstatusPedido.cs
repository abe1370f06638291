/*
 * A modal dialog for picking a new order status, a reason when the chosen status is flagged as
 * rejected, and a free-text note. On Load, both lookups are filled from PedidosService and the
 * current status is preselected. Every status change re-runs RefrescarMotivo, which toggles
 * whether a reason is required. Accept checks both choices, then sets IdEstatus and IdMotivo and
 * closes with OK, so the caller should read them, and Nota, only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;

namespace IxriZo.Pedidos
{
    /// <summary>
    /// Cambiar el estatus de un pedido.
    ///
    /// El estatus y el motivo SON CATÁLOGOS DE LA EMPRESA (los administra cada una
    /// en Catálogos).
    /// </summary>
    public sealed class FrmCambiarEstatusPedido : XtraForm
    {
        /// <summary>
        /// Used only on Load to preselect a status; it is never sent back through IdEstatus.
        /// </summary>
        private readonly int _idEstatusActual;

        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tabla = null!;
        private LabelControl lblEstatus = null!;
        private LookUpEdit _cboEstatus = null!;
        private LabelControl _lblMotivo = null!;
        private LookUpEdit _cboMotivo = null!;
        private LabelControl lblNota = null!;
        private MemoEdit _txtNota = null!;
        private FlowLayoutPanel barra = null!;
        private SimpleButton btnAceptar = null!;
        private SimpleButton btnCancelar = null!;

        /// <summary>
        /// Kept so EsRechazado can be looked up by id; the lookup editor itself holds only the id.
        /// </summary>
        private List<EstatusPedidoInfo> _estatus = new();

        /// <summary>Estatus elegido, o 0 si se cerró sin elegir.</summary>
        public int IdEstatus { get; private set; }

        /// <summary>Motivo elegido, o null si no aplica / no se eligió.</summary>
        public int? IdMotivo { get; private set; }

        /// <summary>Nota capturada por el usuario.</summary>
        public string Nota => _txtNota.Text.Trim();

        public FrmCambiarEstatusPedido(string folio, int idEstatusActual)
        {
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);

            _idEstatusActual = idEstatusActual;
            Text = "Pedido " + folio + " — cambiar estatus";
        }

        private void FrmCambiarEstatusPedido_Load(object? sender, EventArgs e)
        {
            _estatus = PedidosService.ObtenerEstatus(true);
            _cboEstatus.Properties.DataSource = _estatus;
            _cboEstatus.Properties.DisplayMember = "Nombre";
            _cboEstatus.Properties.ValueMember = "Id";

            // A value of 0 or less leaves the editor empty, so its NullText prompt shows.
            if (_idEstatusActual > 0)
                _cboEstatus.EditValue = _idEstatusActual;

            _cboMotivo.Properties.DataSource = PedidosService.ObtenerMotivos();
            _cboMotivo.Properties.DisplayMember = "Nombre";
            _cboMotivo.Properties.ValueMember = "Id";

            // Needed when no status was preselected, because then EditValueChanged never fired
            // during Load.
            RefrescarMotivo();
        }

        private void CboEstatus_EditValueChanged(object? sender, EventArgs e) => RefrescarMotivo();

        // El motivo solo tiene sentido cuando el pedido NO se entregó: acompaña al
        // estatus evento "Rechazado" de la empresa.
        private void RefrescarMotivo()
        {
            // An empty editor, or an id missing from _estatus (Find returns null), counts as not
            // rejected.
            bool rechazado = _cboEstatus.EditValue is int id
                && _estatus.Find(x => x.Id == id) is { EsRechazado: true };

            _cboMotivo.Enabled = rechazado;
            _lblMotivo.Text = rechazado ? "Motivo: *" : "Motivo:";

            // Clearing the reason when leaving a rejected status keeps a stale reason from being
            // returned in IdMotivo.
            if (!rechazado)
                _cboMotivo.EditValue = null;
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            // Returning without setting DialogResult keeps the dialog open so the user can correct
            // the choice.
            if (_cboEstatus.EditValue is not int id || id <= 0)
            {
                XtraMessageBox.Show(this, "Elija el estatus.", "Pedido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var seleccionado = _estatus.Find(x => x.Id == id);
            // A reason is required only when the selected status has EsRechazado set.
            if (seleccionado is { EsRechazado: true } && _cboMotivo.EditValue is not int)
            {
                XtraMessageBox.Show(this,
                    "Falta el motivo.\n\nUn pedido que no se entregó y no dice por qué no se puede accionar: " +
                    "no se sabe si fue el domicilio, el horario o el cliente.",
                    "Pedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cboMotivo.Focus();
                return;
            }

            IdEstatus = id;
            // Any non-int edit value, including null, gives null.
            IdMotivo = _cboMotivo.EditValue as int? ?? null;
            // Cancel closes through btnCancelar's own DialogResult, which leaves IdEstatus at 0.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tabla = new TableLayoutPanel();
            lblEstatus = new LabelControl();
            _cboEstatus = new LookUpEdit();
            _lblMotivo = new LabelControl();
            _cboMotivo = new LookUpEdit();
            lblNota = new LabelControl();
            _txtNota = new MemoEdit();
            barra = new FlowLayoutPanel();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();
            tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cboEstatus.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboMotivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtNota.Properties).BeginInit();
            barra.SuspendLayout();
            SuspendLayout();

            // tabla
            tabla.AutoSize = true;
            tabla.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabla.ColumnCount = 2;
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tabla.Controls.Add(lblEstatus, 0, 0);
            tabla.Controls.Add(_cboEstatus, 1, 0);
            tabla.Controls.Add(_lblMotivo, 0, 1);
            tabla.Controls.Add(_cboMotivo, 1, 1);
            tabla.Controls.Add(lblNota, 0, 2);
            tabla.Controls.Add(_txtNota, 1, 2);
            tabla.Dock = DockStyle.Fill;
            tabla.Location = new Point(0, 0);
            tabla.Name = "tabla";
            tabla.Padding = new Padding(14);
            tabla.RowCount = 3;
            tabla.RowStyles.Add(new RowStyle());
            tabla.RowStyles.Add(new RowStyle());
            tabla.RowStyles.Add(new RowStyle());
            tabla.Size = new Size(470, 254);
            tabla.TabIndex = 0;

            // lblEstatus
            lblEstatus.Dock = DockStyle.Fill;
            lblEstatus.Location = new Point(17, 17);
            lblEstatus.Name = "lblEstatus";
            lblEstatus.Size = new Size(84, 26);
            lblEstatus.TabIndex = 0;
            lblEstatus.Text = "Estatus:";

            // _cboEstatus
            _cboEstatus.Dock = DockStyle.Fill;
            _cboEstatus.Location = new Point(104, 17);
            _cboEstatus.Margin = new Padding(0, 3, 0, 3);
            _cboEstatus.Name = "_cboEstatus";
            _cboEstatus.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboEstatus.Properties.NullText = "(elija el estatus)";
            _cboEstatus.Size = new Size(352, 20);
            _cboEstatus.TabIndex = 1;
            _cboEstatus.EditValueChanged += CboEstatus_EditValueChanged;

            // _lblMotivo
            _lblMotivo.Dock = DockStyle.Fill;
            _lblMotivo.Location = new Point(17, 43);
            _lblMotivo.Name = "_lblMotivo";
            _lblMotivo.Size = new Size(84, 26);
            _lblMotivo.TabIndex = 2;
            _lblMotivo.Text = "Motivo:";

            // _cboMotivo
            _cboMotivo.Dock = DockStyle.Fill;
            _cboMotivo.Location = new Point(104, 43);
            _cboMotivo.Margin = new Padding(0, 3, 0, 3);
            _cboMotivo.Name = "_cboMotivo";
            _cboMotivo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboMotivo.Properties.NullText = "(elija el motivo)";
            _cboMotivo.Size = new Size(352, 20);
            _cboMotivo.TabIndex = 3;

            // lblNota
            lblNota.Dock = DockStyle.Fill;
            lblNota.Location = new Point(17, 69);
            lblNota.Name = "lblNota";
            lblNota.Size = new Size(84, 66);
            lblNota.TabIndex = 4;
            lblNota.Text = "Nota:";

            // _txtNota
            _txtNota.Dock = DockStyle.Fill;
            _txtNota.Location = new Point(104, 69);
            _txtNota.Margin = new Padding(0, 3, 0, 3);
            _txtNota.Name = "_txtNota";
            _txtNota.Properties.ScrollBars = ScrollBars.Vertical;
            _txtNota.Size = new Size(352, 60);
            _txtNota.TabIndex = 5;

            // barra
            barra.AutoSize = true;
            barra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            barra.Controls.Add(btnAceptar);
            barra.Controls.Add(btnCancelar);
            barra.Dock = DockStyle.Bottom;
            barra.FlowDirection = FlowDirection.RightToLeft;
            barra.Location = new Point(0, 254);
            barra.Name = "barra";
            barra.Padding = new Padding(10, 8, 10, 8);
            barra.Size = new Size(470, 46);
            barra.TabIndex = 1;

            // btnAceptar
            btnAceptar.Location = new Point(347, 11);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(110, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += BtnAceptar_Click;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(231, 11);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(110, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            // FrmCambiarEstatusPedido
            AcceptButton = btnAceptar;
            AutoScroll = true;
            CancelButton = btnCancelar;
            ClientSize = new Size(470, 300);
            Controls.Add(tabla);
            Controls.Add(barra);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(440, 280);
            Name = "FrmCambiarEstatusPedido";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Cambiar estatus del pedido";
            Load += FrmCambiarEstatusPedido_Load;

            tabla.ResumeLayout(false);
            tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_cboEstatus.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboMotivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtNota.Properties).EndInit();
            barra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

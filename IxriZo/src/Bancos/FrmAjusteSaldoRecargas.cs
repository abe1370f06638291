/*
 * Turns a reconciliation difference into one preliminary accounting entry. The constructor rounds
 * the adjustment and caps the amount editor at its absolute value. The explanation text is chosen
 * by the adjustment's sign. On load, the active legal entities (razones sociales) are read, and
 * the picker is shown only when there is more than one. Accept checks that a reason was typed,
 * then hands the amount, reason and entity to ConciliacionSaldoRecargasService.GenerarPreliminar;
 * only a returned id closes the dialog with OK and fills Resultado.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Generar el ajuste de saldo que la conciliación de recargas calculó: pide el
    /// importe (prellenado con la diferencia), el motivo y la razón social, y
    /// registra UNA póliza PRELIMINAR.
    /// </summary>
    public class FrmAjusteSaldoRecargas : XtraForm
    {
        private readonly int _idConciliacion;
        /// <summary>
        /// Kept rounded to cents; its sign selects the explanation branch, and its absolute value
        /// is the largest amount the user can enter.
        /// </summary>
        private readonly decimal _ajuste; // + el proveedor tiene de más · − de menos

        private System.ComponentModel.IContainer? components;
        private LabelControl _lblExplicacion = null!;
        private TableLayoutPanel _tabla = null!;
        private LabelControl _lblImporte = null!;
        private SpinEdit _spnImporte = null!;
        private LabelControl _lblRazon = null!;
        private LookUpEdit _lkpRazon = null!;
        private LabelControl _lblMotivo = null!;
        private MemoEdit _memMotivo = null!;
        private FlowLayoutPanel _botones = null!;
        private SimpleButton _btnCancelar = null!;
        private SimpleButton _btnAceptar = null!;

        public FrmAjusteSaldoRecargas(int idConciliacion, decimal ajuste)
        {
            _idConciliacion = idConciliacion;
            // Rounds away from zero, so -12.345 becomes -12.35 and the editor limit and
            // explanation show the same cents.
            _ajuste = Math.Round(ajuste, 2, MidpointRounding.AwayFromZero);
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            ConfigurarUi();
        }

        /// <summary>El mensaje que se mostró al generar, para que la pantalla que
        /// llamó lo repita en su estado («Guardado: ...»).</summary>
        public string Resultado { get; private set; } = "";

        private void ConfigurarUi()
        {
            // With _ajuste = -150.50, importe is 150.50, the editor allows 0 to 150.50, and the
            // text takes the MENOS branch; an adjustment of zero also falls into that branch,
            // since only positive values take the MÁS text.
            decimal importe = Math.Abs(_ajuste);

            _spnImporte.Properties.IsFloatValue = true;
            _spnImporte.Properties.Mask.EditMask = "n2";
            _spnImporte.Properties.MinValue = 0m;
            // The user may lower the prefilled amount but never exceed the computed difference.
            _spnImporte.Properties.MaxValue = importe;
            _spnImporte.Value = importe; // prellenado con la diferencia completa

            _lkpRazon.Properties.DisplayMember = "Nombre";
            _lkpRazon.Properties.ValueMember = "IdRazonSocial";
            _lkpRazon.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Razón social"));

            _lblExplicacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblExplicacion.Text = _ajuste > 0m
                ? "El proveedor tiene " + ConciliacionSaldoRecargas.Pesos(importe)
                  + " MÁS de lo que dice el libro. La póliza carga el saldo con el proveedor "
                  + "de recargas y abona «Bonificaciones del proveedor de recargas»"
                  + " (otros ingresos). Queda PRELIMINAR: no entra a los libros hasta que el contador la aprueba."
                : "El proveedor tiene " + ConciliacionSaldoRecargas.Pesos(importe)
                  + " MENOS de lo que dice el libro. La póliza carga «Diferencias con el proveedor de recargas»"
                  + " (otros gastos) y abona el saldo con el proveedor. Queda PRELIMINAR: "
                  + "no entra a los libros hasta que el contador la aprueba.";
        }

        private void FrmAjusteSaldoRecargas_Load(object? sender, EventArgs e)
        {
            List<RazonSocial> razones;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("FrmAjusteSaldoRecargas_Load");
                razones = RazonesSocialesService.Leer(cn).Where(r => r.Activa).ToList();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[AjusteSaldoRecargas] razones sociales: " + ex.Message);
                // An empty list makes the picker hidden below, so the entry is generated with no
                // entity and the null text names the fallback.
                razones = new List<RazonSocial>();
                _lkpRazon.Properties.NullText = "(no se pudieron leer: la principal)";
            }

            // With zero or one active entity the picker stays hidden, and BtnAceptar_Click then
            // sends null instead of an id.
            bool varias = razones.Count > 1; // una sola → ni se muestra: queda la principal NULL
            _lblRazon.Visible = varias;
            _lkpRazon.Visible = varias;
            if (varias)
            {
                _lkpRazon.Properties.DataSource = razones;
                // Preselects the principal entity if one is flagged; otherwise EditValue stays
                // empty and the picker shows its null text.
                int? principal = razones.Where(r => r.EsPrincipal).Select(r => (int?)r.IdRazonSocial).FirstOrDefault();
                if (principal is int pid) _lkpRazon.EditValue = pid;
            }

            _memMotivo.Focus();
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            // A blank or whitespace-only reason is rejected before any call to the service.
            string motivo = (_memMotivo.Text ?? "").Trim();
            if (motivo.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Escriba el motivo del ajuste: es lo que el contador lee al aprobarlo "
                    + "(por ejemplo, «Bonificación de octubre según el estado de cuenta del proveedor»).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _memMotivo.Focus();
                return;
            }

            // Rounded again with the same rule so the service always receives an amount in whole
            // cents.
            decimal importe = Math.Round(_spnImporte.Value, 2, MidpointRounding.AwayFromZero);
            // Only a visible picker holding an int contributes an id; a hidden or empty picker
            // yields null.
            int? razon = _lkpRazon.Visible && _lkpRazon.EditValue is int rid ? rid : (int?)null;

            int? idGenerado;
            string mensaje;
            try
            {
                // Returns the new id, or null with mensaje explaining a rejection; an exception
                // here means the write to the database failed.
                idGenerado = ConciliacionSaldoRecargasService.GenerarPreliminar(
                    _idConciliacion, importe, motivo, razon, out mensaje);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[AjusteSaldoRecargas] " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudo guardar la póliza preliminar (falla al escribir en la base). "
                    + "No se guardó nada; vuelva a intentarlo.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A null id means the service validated and rejected the request, so the dialog stays
            // open for the user to correct it.
            if (idGenerado is null)
            {
                // Validación que no escribió nada: el motivo es accionable.
                XtraMessageBox.Show(this, mensaje + "\n\nNo se guardó nada.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set only on success, so a caller reading Resultado after a cancel gets the empty
            // string.
            Resultado = mensaje;
            XtraMessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller an entry was saved; the Cancel button closes with Cancel.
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
        /// _tabla is added first with Fill docking, so it receives the space left after the bottom
        /// buttons and the top explanation are docked.
        /// </summary>
        private void InitializeComponent()
        {
            _lblExplicacion = new LabelControl();
            _tabla = new TableLayoutPanel();
            _lblImporte = new LabelControl();
            _spnImporte = new SpinEdit();
            _lblRazon = new LabelControl();
            _lkpRazon = new LookUpEdit();
            _lblMotivo = new LabelControl();
            _memMotivo = new MemoEdit();
            _botones = new FlowLayoutPanel();
            _btnCancelar = new SimpleButton();
            _btnAceptar = new SimpleButton();
            _tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnImporte.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lkpRazon.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_memMotivo.Properties).BeginInit();
            _botones.SuspendLayout();
            SuspendLayout();
            //
            // _lblExplicacion
            //
            _lblExplicacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblExplicacion.Dock = DockStyle.Top;
            _lblExplicacion.Location = new System.Drawing.Point(0, 0);
            _lblExplicacion.Name = "_lblExplicacion";
            _lblExplicacion.Padding = new Padding(12, 12, 12, 8);
            _lblExplicacion.Size = new System.Drawing.Size(520, 50);
            _lblExplicacion.TabIndex = 0;
            _lblExplicacion.Text = "La póliza queda PRELIMINAR: no entra a los libros hasta que el contador la aprueba.";
            //
            // _tabla
            //
            _tabla.ColumnCount = 2;
            _tabla.ColumnStyles.Add(new ColumnStyle());
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _tabla.Controls.Add(_lblImporte, 0, 0);
            _tabla.Controls.Add(_spnImporte, 1, 0);
            _tabla.Controls.Add(_lblRazon, 0, 1);
            _tabla.Controls.Add(_lkpRazon, 1, 1);
            _tabla.Controls.Add(_lblMotivo, 0, 2);
            _tabla.Controls.Add(_memMotivo, 1, 2);
            _tabla.Dock = DockStyle.Fill;
            _tabla.Location = new System.Drawing.Point(0, 50);
            _tabla.Name = "_tabla";
            _tabla.Padding = new Padding(12, 4, 12, 4);
            _tabla.RowCount = 3;
            _tabla.RowStyles.Add(new RowStyle());
            _tabla.RowStyles.Add(new RowStyle());
            _tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _tabla.Size = new System.Drawing.Size(520, 186);
            _tabla.TabIndex = 1;
            //
            // _lblImporte
            //
            _lblImporte.Anchor = AnchorStyles.Left;
            _lblImporte.Location = new System.Drawing.Point(15, 9);
            _lblImporte.Name = "_lblImporte";
            _lblImporte.Size = new System.Drawing.Size(45, 15);
            _lblImporte.TabIndex = 0;
            _lblImporte.Text = "Importe:";
            //
            // _spnImporte
            //
            _spnImporte.EditValue = 0m;
            _spnImporte.Location = new System.Drawing.Point(97, 7);
            _spnImporte.Name = "_spnImporte";
            _spnImporte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _spnImporte.Size = new System.Drawing.Size(150, 20);
            _spnImporte.TabIndex = 1;
            //
            // _lblRazon
            //
            _lblRazon.Anchor = AnchorStyles.Left;
            _lblRazon.Location = new System.Drawing.Point(15, 35);
            _lblRazon.Name = "_lblRazon";
            _lblRazon.Size = new System.Drawing.Size(76, 15);
            _lblRazon.TabIndex = 2;
            _lblRazon.Text = "Razón social:";
            //
            // _lkpRazon
            //
            _lkpRazon.Dock = DockStyle.Fill;
            _lkpRazon.Location = new System.Drawing.Point(97, 33);
            _lkpRazon.Name = "_lkpRazon";
            _lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _lkpRazon.Properties.NullText = "(la principal)";
            _lkpRazon.Properties.ShowHeader = false;
            _lkpRazon.Size = new System.Drawing.Size(408, 20);
            _lkpRazon.TabIndex = 3;
            //
            // _lblMotivo
            //
            _lblMotivo.Location = new System.Drawing.Point(15, 62);
            _lblMotivo.Margin = new Padding(3, 6, 3, 3);
            _lblMotivo.Name = "_lblMotivo";
            _lblMotivo.Size = new System.Drawing.Size(40, 15);
            _lblMotivo.TabIndex = 4;
            _lblMotivo.Text = "Motivo:";
            //
            // _memMotivo
            //
            _memMotivo.Dock = DockStyle.Fill;
            _memMotivo.Location = new System.Drawing.Point(97, 59);
            _memMotivo.Name = "_memMotivo";
            _memMotivo.Properties.MaxLength = 200;
            _memMotivo.Size = new System.Drawing.Size(408, 120);
            _memMotivo.TabIndex = 5;
            //
            // _botones
            //
            _botones.AutoSize = true;
            _botones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _botones.Controls.Add(_btnCancelar);
            _botones.Controls.Add(_btnAceptar);
            _botones.Dock = DockStyle.Bottom;
            _botones.FlowDirection = FlowDirection.RightToLeft;
            _botones.Location = new System.Drawing.Point(0, 236);
            _botones.Name = "_botones";
            _botones.Padding = new Padding(8, 6, 8, 8);
            _botones.Size = new System.Drawing.Size(520, 44);
            _botones.TabIndex = 2;
            //
            // _btnCancelar
            //
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Location = new System.Drawing.Point(418, 9);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(86, 26);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            //
            // _btnAceptar
            //
            _btnAceptar.Location = new System.Drawing.Point(206, 9);
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.Size = new System.Drawing.Size(206, 26);
            _btnAceptar.TabIndex = 0;
            _btnAceptar.Text = "Guardar póliza preliminar";
            _btnAceptar.Click += BtnAceptar_Click;
            //
            // FrmAjusteSaldoRecargas
            //
            AcceptButton = _btnAceptar;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(520, 280);
            Controls.Add(_tabla);
            Controls.Add(_botones);
            Controls.Add(_lblExplicacion);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(440, 300);
            Name = "FrmAjusteSaldoRecargas";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Póliza preliminar del ajuste";
            Load += FrmAjusteSaldoRecargas_Load;
            _tabla.ResumeLayout(false);
            _tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnImporte.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lkpRazon.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_memMotivo.Properties).EndInit();
            _botones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

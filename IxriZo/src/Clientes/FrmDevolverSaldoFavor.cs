/*
 * Shows a dialog for paying back a customer's credit balance. When built through ParaCancelar, the
 * same dialog instead cancels a payback that was already made. The constructor fills the labels
 * from the book balance and keeps the payment-method table until Load. Load binds that table to
 * the lookup, picks a default method and calls Refrescar. Every edit to the amount, cash choice or
 * method reruns Plan, which turns the inputs into a go/no-go verdict plus a message. After an OK
 * result the caller reads Monto, SaleDeCaja, IdFormaPago, Observaciones and ImprimirComprobante.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Core.Cajas;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Devolución de saldo a favor del cliente.
    /// Devuelve el monto y la forma de pago elegida.
    /// </summary>
    public class FrmDevolverSaldoFavor : XtraForm
    {
        /// <summary>
        /// Null means the balance could not be read; the dialog shows "no se pudo leer" and still
        /// hands the null to Planear.
        /// </summary>
        private readonly decimal? _saldo;
        /// <summary>
        /// Set only by ParaCancelar's object initializer, which runs after the constructor, so
        /// ConfigurarUi always runs in normal mode first.
        /// </summary>
        private DevolucionSaldoFavorService.RenglonDevolucion _cancela;
        /// <summary>
        /// Held until Load, where the lookup is bound.
        /// </summary>
        private DataTable _formasPago;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private LabelControl lblClienteTit;
        private LabelControl lblCliente;
        private LabelControl lblAFavorTit;
        private LabelControl lblAFavor;
        private LabelControl lblMontoTit;
        private SpinEdit spnMonto;
        private LabelControl lblCajaTit;
        private RadioGroup rgCaja;
        private LabelControl lblFormaTit;
        private LookUpEdit lueForma;
        private LabelControl lblObsTit;
        private MemoEdit memoObs;
        private CheckEdit chkImprimir;
        private LabelControl lblResumen;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// True cuando se abrió para CANCELAR una devolución ya hecha.
        /// </summary>
        public bool EsCancelacion => _cancela != null;

        /// <summary>
        /// Calls the normal constructor with a null balance, then relabels and overrides the fields
        /// for cancel mode.
        /// </summary>
        internal static FrmDevolverSaldoFavor ParaCancelar(string cliente, DevolucionSaldoFavorService.RenglonDevolucion renglon, DataTable formasPago)
        {
            var frm = new FrmDevolverSaldoFavor(cliente, null, formasPago) { _cancela = renglon };
            // Precargado pero NO editable: solo se cancela lo que la devolución NO
            // usó todavía.
            decimal cancelable = Math.Max(0, Math.Round(renglon.Monto - Math.Max(0, renglon.YaCancelado), 2));
            frm.Text = "Cancelar devolución de saldo a favor";
            frm.lblAFavorTit.Text = "Devolución:";
            frm.lblAFavor.Text = renglon.Monto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
            frm.lblMontoTit.Text = "Importe a cancelar:";
            // Tope = lo que la devolución todavía dejó abierto.
            frm.spnMonto.EditValue = cancelable;
            frm.spnMonto.Properties.ReadOnly = true;
            frm.lblCajaTit.Text = "¿El dinero regresa a la caja?";
            frm.rgCaja.Properties.Items[0].Description = "Sí: el cliente regresa el dinero a la caja";
            frm.rgCaja.Properties.Items[1].Description = "No: solo revertir el cargo de su estado de cuenta";
            // Se precarga según si la devolución salió de caja.
            frm.rgCaja.EditValue = DevolucionSaldoFavorPlan.SalioDeCaja(renglon.Referencia);
            frm.chkImprimir.Checked = false;
            frm.chkImprimir.Visible = false;   // cancelar no reimprime comprobante
            frm.btnAceptar.Text = "Cancelar devolución";
            frm.btnCancelar.Text = "Cerrar";
            return frm;
        }

        /// <summary>
        /// A null spinner value reads as 0.
        /// </summary>
        public decimal Monto
            => Convert.ToDecimal(spnMonto.EditValue ?? (object)0m, CultureInfo.InvariantCulture);
        /// <summary>
        /// Anything other than a boxed true, including null, reads as false.
        /// </summary>
        public bool SaleDeCaja
            => rgCaja.EditValue is bool b && b;
        /// <summary>
        /// Both null and DBNull mean no method chosen.
        /// </summary>
        public int? IdFormaPago
            => lueForma.EditValue == null || lueForma.EditValue == DBNull.Value
                ? null
                : Convert.ToInt32(lueForma.EditValue, CultureInfo.InvariantCulture);
        public string Observaciones
            => memoObs.Text ?? string.Empty;
        public bool ImprimirComprobante => chkImprimir.Checked;

        // Para el designer de VS.
        public FrmDevolverSaldoFavor()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// InitializeComponent must run before ConfigurarUi, which writes to the controls it
        /// creates.
        /// </summary>
        public FrmDevolverSaldoFavor(string cliente, decimal? saldoLibro, DataTable formasPago)
        {
            InitializeComponent();
            _saldo = saldoLibro;
            ConfigurarUi(cliente, formasPago);
        }

        private void ConfigurarUi(string cliente, DataTable formasPago)
        {
            lblCliente.Text = string.IsNullOrWhiteSpace(cliente) ? "—" : cliente;
            // The spinner starts at this amount with a floor of 0. Its 999999999 ceiling is set in
            // InitializeComponent.
            decimal favor = DevolucionSaldoFavorPlan.AFavor(_saldo);
            lblAFavor.Text = _saldo.HasValue
                ? favor.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
                : "no se pudo leer";
            lblAFavor.Appearance.Font = TemaTouch.Fuente(10F, true);
            lblAFavor.Appearance.ForeColor = ColorSemantico.Bueno;

            spnMonto.Properties.MinValue = 0;
            spnMonto.EditValue = favor;
            lblResumen.Appearance.ForeColor = TemaTouch.TextoTenue;

            _formasPago = formasPago;
            // Binding is deferred to Load so that ParaCancelar's _cancela is already set when the
            // default method is chosen.
            Load += FrmDevolverSaldoFavor_Load;
        }

        private void FrmDevolverSaldoFavor_Load(object sender, EventArgs e)
        {
            DataTable fp = _formasPago;
            if (fp != null)
            {
                lueForma.Properties.DataSource = fp;
                lueForma.Properties.ValueMember = "IdFormaPago";
                lueForma.Properties.DisplayMember = "Nombre";

                // Al cancelar, por omisión la forma con la que se hizo la
                // devolución original. Si no, la primera forma de efectivo.
                var enOrigen = _cancela?.IdFormaPago;
                // The original method is reused only if it is positive and present in the table.
                // Otherwise the first cash method in row order is taken. If neither exists, the
                // lookup stays empty and Plan reports it.
                if (enOrigen is > 0 && fp.AsEnumerable().Any(r =>
                        r["IdFormaPago"] != DBNull.Value
                        && Convert.ToInt32(r["IdFormaPago"], CultureInfo.InvariantCulture) == enOrigen.Value))
                {
                    lueForma.EditValue = enOrigen.Value;
                }
                else
                {
                    foreach (DataRow row in fp.Rows)
                    {
                        if (row["IdFormaPago"] == DBNull.Value) continue;
                        int idFp = Convert.ToInt32(row["IdFormaPago"], CultureInfo.InvariantCulture);
                        if (FormasPagoFlags.EsEfectivo(idFp))
                        {
                            lueForma.EditValue = idFp;
                            break;
                        }
                    }
                }
            }
            // Runs even without a table, so the summary and button state are always initialised.
            Refrescar();
        }

        private (bool Procede, string Motivo) Plan()
        {
            var idFormaPago = IdFormaPago;
            // The credit-wallet flag applies only when money leaves the cash drawer and a positive
            // method id is flagged as customer credit.
            bool monedero = SaleDeCaja && idFormaPago.HasValue && idFormaPago.Value > 0
                            && FormasPagoFlags.EsCreditoClientes(idFormaPago.Value);
            // Tells the planner whether any payment methods were loaded at all.
            bool comprobante = lueForma.Properties.DataSource is DataTable t && t.Rows.Count > 0;

            // Cancel mode plans from the stored row's Monto and YaCancelado, not from the spinner.
            if (_cancela != null)
            {
                var pc = DevolucionSaldoFavorPlan.PlanearCancelacion(
                    _cancela.Concepto, _cancela.Referencia, _cancela.Activo, _cancela.Monto,
                    _cancela.YaCancelado, SaleDeCaja, idFormaPago, monedero, comprobante);
                return (pc.Procede, pc.Motivo);
            }

            var p = DevolucionSaldoFavorPlan.Planear(_saldo, Monto, SaleDeCaja, idFormaPago, monedero, comprobante);
            // The no-points rule is checked only in normal mode, only for cash-drawer paybacks and
            // only after the planner has approved. Any message it returns blocks the operation.
            if (p.Procede && SaleDeCaja)
            {
                string sinPuntos = FormasPagoFlags.MotivoSinPuntos(OperacionSinPuntos.DevolucionSaldoFavor, idFormaPago);
                if (sinPuntos != null) return (false, sinPuntos);
            }
            return (p.Procede, p.Motivo);
        }

        private void Refrescar()
        {
            // Disabling the lookup keeps its value, and IdFormaPago still passes that value to the
            // planner.
            lueForma.Enabled = SaleDeCaja;
            lblFormaTit.Enabled = SaleDeCaja;
            var plan = Plan();
            lblResumen.Text = plan.Motivo;
            btnAceptar.Enabled = plan.Procede;
        }

        /// <summary>
        /// Shared handler for the spinner, radio group and lookup. The notes and print box are not
        /// wired to it.
        /// </summary>
        private void Captura_Changed(object sender, EventArgs e) => Refrescar();

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // The plan is recomputed here instead of trusting the button state, so a stale enabled
            // button cannot close with invalid input.
            var plan = Plan();
            if (!plan.Procede)
            {
                XtraMessageBox.Show(this, plan.Motivo, Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Releases the designer container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds an eight-row, two-column layout. The summary label spans both columns and takes
        /// the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblClienteTit = new LabelControl();
            lblCliente = new LabelControl();
            lblAFavorTit = new LabelControl();
            lblAFavor = new LabelControl();
            lblMontoTit = new LabelControl();
            spnMonto = new SpinEdit();
            lblCajaTit = new LabelControl();
            rgCaja = new RadioGroup();
            lblFormaTit = new LabelControl();
            lueForma = new LookUpEdit();
            lblObsTit = new LabelControl();
            memoObs = new MemoEdit();
            chkImprimir = new CheckEdit();
            lblResumen = new LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueForma.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memoObs.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkImprimir.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblClienteTit, 0, 0);
            tlpCampos.Controls.Add(lblCliente, 1, 0);
            tlpCampos.Controls.Add(lblAFavorTit, 0, 1);
            tlpCampos.Controls.Add(lblAFavor, 1, 1);
            tlpCampos.Controls.Add(lblMontoTit, 0, 2);
            tlpCampos.Controls.Add(spnMonto, 1, 2);
            tlpCampos.Controls.Add(lblCajaTit, 0, 3);
            tlpCampos.Controls.Add(rgCaja, 1, 3);
            tlpCampos.Controls.Add(lblFormaTit, 0, 4);
            tlpCampos.Controls.Add(lueForma, 1, 4);
            tlpCampos.Controls.Add(lblObsTit, 0, 5);
            tlpCampos.Controls.Add(memoObs, 1, 5);
            tlpCampos.Controls.Add(chkImprimir, 1, 6);
            tlpCampos.Controls.Add(lblResumen, 0, 7);
            tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new System.Windows.Forms.Padding(10);
            tlpCampos.RowCount = 8;
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 58F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Size = new System.Drawing.Size(560, 384);
            tlpCampos.TabIndex = 0;
            //
            // lblClienteTit
            //
            lblClienteTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblClienteTit.Name = "lblClienteTit";
            lblClienteTit.Text = "Cliente:";
            //
            // lblCliente
            //
            lblCliente.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblCliente.AutoSizeMode = LabelAutoSizeMode.None;
            lblCliente.Name = "lblCliente";
            lblCliente.Size = new System.Drawing.Size(380, 18);
            lblCliente.Text = "—";
            //
            // lblAFavorTit
            //
            lblAFavorTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblAFavorTit.Name = "lblAFavorTit";
            lblAFavorTit.Text = "Tiene a favor:";
            //
            // lblAFavor
            //
            lblAFavor.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblAFavor.AutoSizeMode = LabelAutoSizeMode.None;
            lblAFavor.Name = "lblAFavor";
            lblAFavor.Size = new System.Drawing.Size(380, 18);
            lblAFavor.Text = "$0.00";
            //
            // lblMontoTit
            //
            lblMontoTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMontoTit.Name = "lblMontoTit";
            lblMontoTit.Text = "Importe a devolver:";
            //
            // spnMonto
            //
            spnMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            spnMonto.EditValue = 0m;
            spnMonto.Name = "spnMonto";
            spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton()
            });
            spnMonto.Properties.DisplayFormat.FormatString = "N2";
            spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnMonto.Properties.EditFormat.FormatString = "N2";
            spnMonto.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnMonto.Properties.MaxValue = 999999999m;
            spnMonto.Size = new System.Drawing.Size(160, 22);
            spnMonto.TabIndex = 0;
            spnMonto.EditValueChanged += Captura_Changed;
            //
            // lblCajaTit
            //
            lblCajaTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCajaTit.Name = "lblCajaTit";
            lblCajaTit.Text = "¿Sale de la caja?";
            //
            // rgCaja
            //
            rgCaja.Dock = System.Windows.Forms.DockStyle.Fill;
            rgCaja.EditValue = true;
            rgCaja.Name = "rgCaja";
            rgCaja.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(true, "Sí: se le entrega el dinero de la caja"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(false, "No: se le entregó por otro medio; solo cuadrar su estado de cuenta")
            });
            rgCaja.Size = new System.Drawing.Size(380, 52);
            rgCaja.TabIndex = 1;
            rgCaja.EditValueChanged += Captura_Changed;
            //
            // lblFormaTit
            //
            lblFormaTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFormaTit.Name = "lblFormaTit";
            lblFormaTit.Text = "Forma de pago:";
            //
            // lueForma
            //
            lueForma.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lueForma.Name = "lueForma";
            lueForma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lueForma.Properties.NullText = "-- Seleccionar --";
            lueForma.Properties.ShowHeader = false;
            lueForma.Size = new System.Drawing.Size(380, 22);
            lueForma.TabIndex = 2;
            lueForma.EditValueChanged += Captura_Changed;
            //
            // lblObsTit
            //
            lblObsTit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblObsTit.Name = "lblObsTit";
            lblObsTit.Text = "Observaciones:";
            //
            // memoObs
            //
            memoObs.Dock = System.Windows.Forms.DockStyle.Fill;
            memoObs.Name = "memoObs";
            memoObs.Size = new System.Drawing.Size(380, 54);
            memoObs.TabIndex = 3;
            //
            // chkImprimir
            //
            chkImprimir.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkImprimir.EditValue = true;
            chkImprimir.Name = "chkImprimir";
            chkImprimir.Properties.Caption = "Imprimir el comprobante para que lo firme el cliente";
            chkImprimir.Size = new System.Drawing.Size(380, 20);
            chkImprimir.TabIndex = 4;
            //
            // lblResumen
            //
            tlpCampos.SetColumnSpan(lblResumen, 2);
            lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            lblResumen.Name = "lblResumen";
            lblResumen.Size = new System.Drawing.Size(534, 80);
            lblResumen.Text = "";
            //
            // flpBotones
            //
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(0, 384);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(8);
            flpBotones.Size = new System.Drawing.Size(560, 50);
            flpBotones.TabIndex = 1;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnAceptar
            //
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(150, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Devolver";
            btnAceptar.Click += BtnAceptar_Click;
            //
            // FrmDevolverSaldoFavor
            //
            AcceptButton = btnAceptar;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(560, 434);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmDevolverSaldoFavor";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Devolver saldo a favor";
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueForma.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memoObs.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkImprimir.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

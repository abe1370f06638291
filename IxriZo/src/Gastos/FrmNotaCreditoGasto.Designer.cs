using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Gastos
{
	partial class FrmNotaCreditoGasto
	{
		private IContainer components = null;
		private TableLayoutPanel tlpPrincipal;
		private LabelControl lblGasto;
		private GridControl grid;
		private GridView view;
		private TableLayoutPanel tlpCaptura;
		private LabelControl lblImporte;
		private SpinEdit spnImporte;
		private LabelControl lblIva;
		private LabelControl lblUuid;
		private TextEdit txtUuid;
		private LabelControl lblMotivo;
		private MemoEdit memoMotivo;
		private LabelControl lblDestino;
		private FlowLayoutPanel flpBotones;
		private SimpleButton btnCerrar;
		private SimpleButton btnRegistrar;
		private SimpleButton btnCancelarNota;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			tlpPrincipal = new TableLayoutPanel();
			lblGasto = new LabelControl();
			grid = new GridControl();
			view = new GridView();
			tlpCaptura = new TableLayoutPanel();
			lblImporte = new LabelControl();
			spnImporte = new SpinEdit();
			lblIva = new LabelControl();
			lblUuid = new LabelControl();
			txtUuid = new TextEdit();
			lblMotivo = new LabelControl();
			memoMotivo = new MemoEdit();
			lblDestino = new LabelControl();
			flpBotones = new FlowLayoutPanel();
			btnCerrar = new SimpleButton();
			btnRegistrar = new SimpleButton();
			btnCancelarNota = new SimpleButton();

			tlpPrincipal.SuspendLayout();
			((ISupportInitialize)grid).BeginInit();
			((ISupportInitialize)view).BeginInit();
			tlpCaptura.SuspendLayout();
			((ISupportInitialize)spnImporte.Properties).BeginInit();
			((ISupportInitialize)txtUuid.Properties).BeginInit();
			((ISupportInitialize)memoMotivo.Properties).BeginInit();
			flpBotones.SuspendLayout();
			SuspendLayout();

			// tlpPrincipal
			tlpPrincipal.ColumnCount = 1;
			tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			tlpPrincipal.Controls.Add(lblGasto, 0, 0);
			tlpPrincipal.Controls.Add(grid, 0, 1);
			tlpPrincipal.Controls.Add(tlpCaptura, 0, 2);
			tlpPrincipal.Controls.Add(flpBotones, 0, 3);
			tlpPrincipal.Dock = DockStyle.Fill;
			tlpPrincipal.Name = "tlpPrincipal";
			tlpPrincipal.Padding = new Padding(8);
			tlpPrincipal.RowCount = 4;
			tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpPrincipal.Size = new System.Drawing.Size(704, 481);
			tlpPrincipal.TabIndex = 0;

			// lblGasto
			lblGasto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			lblGasto.Dock = DockStyle.Fill;
			lblGasto.Margin = new Padding(3, 3, 3, 8);
			lblGasto.Name = "lblGasto";
			lblGasto.Size = new System.Drawing.Size(682, 13);
			lblGasto.TabIndex = 0;
			lblGasto.Text = "Gasto";

			// grid + view
			grid.Dock = DockStyle.Fill;
			grid.MainView = view;
			grid.MinimumSize = new System.Drawing.Size(0, 120);
			grid.Name = "grid";
			grid.Size = new System.Drawing.Size(682, 216);
			grid.TabIndex = 1;
			grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
			view.GridControl = grid;
			view.Name = "view";
			view.OptionsBehavior.Editable = false;
			view.OptionsView.ShowGroupPanel = false;
			view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(view_FocusedRowChanged);

			// tlpCaptura
			tlpCaptura.AutoSize = true;
			tlpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			tlpCaptura.ColumnCount = 2;
			tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			tlpCaptura.Controls.Add(lblImporte, 0, 0);
			tlpCaptura.Controls.Add(spnImporte, 1, 0);
			tlpCaptura.Controls.Add(lblIva, 1, 1);
			tlpCaptura.Controls.Add(lblUuid, 0, 2);
			tlpCaptura.Controls.Add(txtUuid, 1, 2);
			tlpCaptura.Controls.Add(lblMotivo, 0, 3);
			tlpCaptura.Controls.Add(memoMotivo, 1, 3);
			tlpCaptura.Controls.Add(lblDestino, 1, 4);
			tlpCaptura.Dock = DockStyle.Fill;
			tlpCaptura.Margin = new Padding(3, 8, 3, 3);
			tlpCaptura.Name = "tlpCaptura";
			tlpCaptura.RowCount = 5;
			tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tlpCaptura.Size = new System.Drawing.Size(682, 150);
			tlpCaptura.TabIndex = 2;

			// lblImporte
			lblImporte.Anchor = AnchorStyles.Left;
			lblImporte.Name = "lblImporte";
			lblImporte.Size = new System.Drawing.Size(150, 13);
			lblImporte.TabIndex = 0;
			lblImporte.Text = "Importe bonificado (con IVA): $";

			// spnImporte
			spnImporte.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
			spnImporte.Name = "spnImporte";
			spnImporte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
				new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
			spnImporte.Properties.IsFloatValue = true;
			spnImporte.Properties.Mask.EditMask = "n2";
			spnImporte.Properties.MaxValue = new decimal(new int[] { 99999999, 0, 0, 0 });
			spnImporte.Size = new System.Drawing.Size(140, 20);
			spnImporte.TabIndex = 1;
			spnImporte.EditValueChanged += new System.EventHandler(spnImporte_EditValueChanged);

			// lblIva
			lblIva.Name = "lblIva";
			lblIva.Size = new System.Drawing.Size(150, 13);
			lblIva.TabIndex = 2;
			lblIva.Text = "IVA de la nota: $0.00";

			// lblUuid
			lblUuid.Anchor = AnchorStyles.Left;
			lblUuid.Name = "lblUuid";
			lblUuid.Size = new System.Drawing.Size(150, 13);
			lblUuid.TabIndex = 3;
			lblUuid.Text = "Folio fiscal (UUID) de la nota:";

			// txtUuid
			txtUuid.Dock = DockStyle.Fill;
			txtUuid.Name = "txtUuid";
			txtUuid.Properties.MaxLength = 40;
			txtUuid.Properties.NullValuePrompt = "Opcional: el de la nota de crédito del proveedor";
			txtUuid.Size = new System.Drawing.Size(520, 20);
			txtUuid.TabIndex = 4;

			// lblMotivo
			lblMotivo.Anchor = AnchorStyles.Left;
			lblMotivo.Name = "lblMotivo";
			lblMotivo.Size = new System.Drawing.Size(150, 13);
			lblMotivo.TabIndex = 5;
			lblMotivo.Text = "Motivo:";

			// memoMotivo
			memoMotivo.Dock = DockStyle.Fill;
			memoMotivo.Name = "memoMotivo";
			memoMotivo.Properties.MaxLength = 300;
			memoMotivo.Size = new System.Drawing.Size(520, 48);
			memoMotivo.TabIndex = 6;

			// lblDestino
			lblDestino.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
			lblDestino.Dock = DockStyle.Fill;
			lblDestino.Name = "lblDestino";
			lblDestino.Size = new System.Drawing.Size(520, 13);
			lblDestino.TabIndex = 7;
			lblDestino.Text = " ";

			// flpBotones
			flpBotones.AutoSize = true;
			flpBotones.Controls.Add(btnCerrar);
			flpBotones.Controls.Add(btnRegistrar);
			flpBotones.Controls.Add(btnCancelarNota);
			flpBotones.Dock = DockStyle.Fill;
			flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
			flpBotones.Name = "flpBotones";
			flpBotones.Size = new System.Drawing.Size(682, 36);
			flpBotones.TabIndex = 3;
			flpBotones.WrapContents = true;

			// btnCerrar
			btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnCerrar.Name = "btnCerrar";
			btnCerrar.Size = new System.Drawing.Size(110, 30);
			btnCerrar.TabIndex = 2;
			btnCerrar.Text = "Cerrar";

			// btnRegistrar
			btnRegistrar.Name = "btnRegistrar";
			btnRegistrar.Size = new System.Drawing.Size(150, 30);
			btnRegistrar.TabIndex = 0;
			btnRegistrar.Text = "Registrar nota";
			btnRegistrar.Click += new System.EventHandler(btnRegistrar_Click);

			// btnCancelarNota
			btnCancelarNota.Enabled = false;
			btnCancelarNota.Name = "btnCancelarNota";
			btnCancelarNota.Size = new System.Drawing.Size(150, 30);
			btnCancelarNota.TabIndex = 1;
			btnCancelarNota.Text = "Cancelar nota…";
			btnCancelarNota.Click += new System.EventHandler(btnCancelarNota_Click);

			// Form
			ClientSize = new System.Drawing.Size(720, 520);
			Controls.Add(tlpPrincipal);
			MinimumSize = new System.Drawing.Size(560, 460);
			Name = "FrmNotaCreditoGasto";
			StartPosition = FormStartPosition.CenterParent;
			Text = Titulo;
			CancelButton = btnCerrar;
			Load += new System.EventHandler(FrmNotaCreditoGasto_Load);

			tlpPrincipal.ResumeLayout(false);
			tlpPrincipal.PerformLayout();
			((ISupportInitialize)grid).EndInit();
			((ISupportInitialize)view).EndInit();
			tlpCaptura.ResumeLayout(false);
			tlpCaptura.PerformLayout();
			((ISupportInitialize)spnImporte.Properties).EndInit();
			((ISupportInitialize)txtUuid.Properties).EndInit();
			((ISupportInitialize)memoMotivo.Properties).EndInit();
			flpBotones.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}

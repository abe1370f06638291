using System.ComponentModel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using System.Windows.Forms;

namespace IxriZo.Restaurante;

internal sealed partial class FrmKitSlotCambios
{
    private System.ComponentModel.IContainer components = null;

	private global::System.Windows.Forms.FlowLayoutPanel flpBarra;
	private global::DevExpress.XtraEditors.SimpleButton btnPermitir;
	private global::DevExpress.XtraEditors.SimpleButton btnEditarCargo;
	private global::DevExpress.XtraEditors.SimpleButton btnQuitar;
	private global::DevExpress.XtraEditors.SimpleButton btnCerrar;
	private global::DevExpress.XtraEditors.LabelControl lblNota;
	private global::DevExpress.XtraGrid.GridControl _grid;
	private global::DevExpress.XtraGrid.Views.Grid.GridView _view;

	protected override void Dispose(bool disposing)
	{
	    if (disposing && components != null)
			components.Dispose();
	    base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
	        this.flpBarra = new System.Windows.Forms.FlowLayoutPanel();
	        this.btnPermitir = new DevExpress.XtraEditors.SimpleButton();
	        this.btnEditarCargo = new DevExpress.XtraEditors.SimpleButton();
	        this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
	        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
	        this.lblNota = new DevExpress.XtraEditors.LabelControl();
	        this._grid = new DevExpress.XtraGrid.GridControl();
	        this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
	        this.flpBarra.SuspendLayout();
	        ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
	        ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
	        this.SuspendLayout();
	        this.flpBarra.AutoSize = true;
	        this.flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
	        this.flpBarra.Controls.Add(this.btnPermitir);
	        this.flpBarra.Controls.Add(this.btnEditarCargo);
	        this.flpBarra.Controls.Add(this.btnQuitar);
	        this.flpBarra.Controls.Add(this.btnCerrar);
	        this.flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
	        this.flpBarra.Location = new System.Drawing.Point(0, 0);
	        this.flpBarra.Name = "flpBarra";
	        this.flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
	        this.flpBarra.Size = new System.Drawing.Size(620, 58);
	        this.flpBarra.TabIndex = 0;
	        this.btnPermitir.Margin = new System.Windows.Forms.Padding(4);
	        this.btnPermitir.Name = "btnPermitir";
	        this.btnPermitir.Size = new System.Drawing.Size(170, 44);
	        this.btnPermitir.TabIndex = 0;
	        this.btnPermitir.Text = "Permitir categoría…";
	        this.btnPermitir.Click += new System.EventHandler(this.btnPermitir_Click);
	        this.btnEditarCargo.Margin = new System.Windows.Forms.Padding(4);
	        this.btnEditarCargo.Name = "btnEditarCargo";
	        this.btnEditarCargo.Size = new System.Drawing.Size(130, 44);
	        this.btnEditarCargo.TabIndex = 1;
	        this.btnEditarCargo.Text = "Editar cargo";
	        this.btnEditarCargo.Click += new System.EventHandler(this.btnEditarCargo_Click);
	        this.btnQuitar.Margin = new System.Windows.Forms.Padding(4);
	        this.btnQuitar.Name = "btnQuitar";
	        this.btnQuitar.Size = new System.Drawing.Size(110, 44);
	        this.btnQuitar.TabIndex = 2;
	        this.btnQuitar.Text = "Quitar";
	        this.btnQuitar.Click += new System.EventHandler(this.btnQuitar_Click);
	        this.btnCerrar.Margin = new System.Windows.Forms.Padding(4);
	        this.btnCerrar.Name = "btnCerrar";
	        this.btnCerrar.Size = new System.Drawing.Size(110, 44);
	        this.btnCerrar.TabIndex = 3;
	        this.btnCerrar.Text = "Cerrar";
	        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
	        this.lblNota.Appearance.Options.UseTextOptions = true;
	        this.lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
	        this.lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
	        this.lblNota.Dock = System.Windows.Forms.DockStyle.Bottom;
	        this.lblNota.Name = "lblNota";
	        this.lblNota.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
	        this.lblNota.Size = new System.Drawing.Size(620, 48);
	        this.lblNota.TabIndex = 2;
	        this.lblNota.Text = "Lo que NO esté en esta lista no se puede elegir: el silencio significa \'no autoriz" +
    "ado\', nunca \'va gratis\'.\nCargo 0 = el cambio se permite y no cuesta.";
	        this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
	        this._grid.Location = new System.Drawing.Point(0, 58);
	        this._grid.MainView = this._view;
	        this._grid.Name = "_grid";
	        this._grid.Size = new System.Drawing.Size(620, 402);
	        this._grid.TabIndex = 1;
	        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
	        this._view.GridControl = this._grid;
	        this._view.Name = "_view";
	        this._view.OptionsBehavior.Editable = false;
	        this._view.OptionsSelection.MultiSelect = false;
	        this._view.OptionsView.ShowGroupPanel = false;
	        this._view.DoubleClick += new System.EventHandler(this._view_DoubleClick);
	        this.ClientSize = new System.Drawing.Size(620, 460);
	        this.Controls.Add(this._grid);
	        this.Controls.Add(this.lblNota);
	        this.Controls.Add(this.flpBarra);
	        this.Name = "FrmKitSlotCambios";
	        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
	        this.MinimumSize = new System.Drawing.Size(480, 320);
	        this.Text = "Cambios permitidos";
	        this.Load += new System.EventHandler(this.FrmKitSlotCambios_Load);
	        this.flpBarra.ResumeLayout(false);
	        ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
	        ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
	        this.ResumeLayout(false);
	        this.PerformLayout();
	}
}

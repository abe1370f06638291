using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Contabilidad
{
    partial class FrmFechasInicioContables
    {
        private System.ComponentModel.IContainer components = null;

        private LabelControl _lblExplicacion = null!;
        private GridControl _grid = null!;
        private GridView _vista = null!;
        private GridColumn _colTipo = null!;
        private GridColumn _colDesde = null!;
        private GridColumn _colAsienta = null!;
        private DevExpress.XtraEditors.Repository.RepositoryItemDateEdit _repoFecha = null!;
        private DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit _repoTexto = null!;
        private FlowLayoutPanel _botones = null!;
        private SimpleButton _btnCerrar = null!;
        private SimpleButton _btnGuardar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this._lblExplicacion = new LabelControl();
            this._grid = new GridControl();
            this._vista = new GridView();
            this._colTipo = new GridColumn();
            this._colDesde = new GridColumn();
            this._colAsienta = new GridColumn();
            this._repoFecha = new DevExpress.XtraEditors.Repository.RepositoryItemDateEdit();
            this._repoTexto = new DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit();
            this._botones = new FlowLayoutPanel();
            this._btnCerrar = new SimpleButton();
            this._btnGuardar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoFecha)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoFecha.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoTexto)).BeginInit();
            this._botones.SuspendLayout();
            this.SuspendLayout();
            // _lblExplicacion
            this._lblExplicacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this._lblExplicacion.Dock = DockStyle.Top;
            this._lblExplicacion.Name = "_lblExplicacion";
            this._lblExplicacion.Padding = new Padding(12, 10, 12, 8);
            this._lblExplicacion.Text =
                "Desde qué día el sistema contabiliza solo cada tipo de operación. Un tipo SIN fecha " +
                "no se contabiliza: lo anterior a su fecha se da por capturado a mano. Elija la fecha " +
                "en la columna «Contabiliza desde» (vacía = no contabilizar) y presione Guardar.";
            // _grid
            this._grid.Dock = DockStyle.Fill;
            this._grid.MainView = this._vista;
            this._grid.Name = "_grid";
            this._grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this._repoFecha,
            this._repoTexto});
            this._grid.TabIndex = 0;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._vista });
            // _vista
            this._vista.Columns.AddRange(new GridColumn[] { this._colTipo, this._colDesde, this._colAsienta });
            this._vista.GridControl = this._grid;
            this._vista.Name = "_vista";
            this._vista.OptionsView.RowAutoHeight = true;
            this._vista.OptionsView.ShowGroupPanel = false;
            // _colTipo
            this._colTipo.Caption = "Tipo de operación";
            this._colTipo.FieldName = "Tipo";
            this._colTipo.Name = "_colTipo";
            this._colTipo.OptionsColumn.AllowEdit = false;
            this._colTipo.Visible = true;
            this._colTipo.VisibleIndex = 0;
            this._colTipo.Width = 200;
            // _colDesde
            this._colDesde.Caption = "Contabiliza desde";
            this._colDesde.ColumnEdit = this._repoFecha;
            this._colDesde.FieldName = "Desde";
            this._colDesde.Name = "_colDesde";
            this._colDesde.Visible = true;
            this._colDesde.VisibleIndex = 1;
            this._colDesde.Width = 120;
            // _colAsienta
            this._colAsienta.Caption = "Qué asienta";
            this._colAsienta.ColumnEdit = this._repoTexto;
            this._colAsienta.FieldName = "Asienta";
            this._colAsienta.Name = "_colAsienta";
            this._colAsienta.OptionsColumn.AllowEdit = false;
            this._colAsienta.Visible = true;
            this._colAsienta.VisibleIndex = 2;
            this._colAsienta.Width = 420;
            // _repoFecha
            this._repoFecha.AutoHeight = false;
            this._repoFecha.Buttons.AddRange(new EditorButton[] {
            new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Right)});
            this._repoFecha.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._repoFecha.Name = "_repoFecha";
            this._repoFecha.NullText = "(no contabiliza)";
            // _repoTexto
            this._repoTexto.Name = "_repoTexto";
            this._repoTexto.ReadOnly = true;
            // _botones
            this._botones.AutoSize = true;
            this._botones.Controls.Add(this._btnCerrar);
            this._botones.Controls.Add(this._btnGuardar);
            this._botones.Dock = DockStyle.Bottom;
            this._botones.FlowDirection = FlowDirection.RightToLeft;
            this._botones.Name = "_botones";
            this._botones.Padding = new Padding(8);
            this._botones.TabIndex = 1;
            // _btnCerrar
            this._btnCerrar.DialogResult = DialogResult.Cancel;
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new Size(110, 32);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";
            // _btnGuardar
            this._btnGuardar.Name = "_btnGuardar";
            this._btnGuardar.Size = new Size(110, 32);
            this._btnGuardar.TabIndex = 0;
            this._btnGuardar.Text = "Guardar";
            this._btnGuardar.Click += new System.EventHandler(this.BtnGuardar_Click);
            // FrmFechasInicioContables
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new Size(780, 420);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._botones);
            this.Controls.Add(this._lblExplicacion);
            this.MinimizeBox = false;
            this.MinimumSize = new Size(560, 360);
            this.Name = "FrmFechasInicioContables";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Fechas de inicio por tipo de póliza";
            this.Load += new System.EventHandler(this.FrmFechasInicioContables_Load);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoFecha.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoFecha)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._repoTexto)).EndInit();
            this._botones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}

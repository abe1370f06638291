using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Contabilidad;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Bancos
{
    partial class FrmConciliacionSaldoRecargas
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _banda = new IxriZo.Contabilidad.BandaContable();
            _btnConciliar = new DevExpress.XtraEditors.SimpleButton();
            _btnPoliza = new DevExpress.XtraEditors.SimpleButton();

            _tabs = new DevExpress.XtraTab.XtraTabControl();

            _tabConciliacion = new DevExpress.XtraTab.XtraTabPage();
            _gridDetalle = new DevExpress.XtraGrid.GridControl();
            _vistaDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblConclusion = new DevExpress.XtraEditors.LabelControl();

            _tabHistorial = new DevExpress.XtraTab.XtraTabPage();
            _gridHistorial = new DevExpress.XtraGrid.GridControl();
            _vistaHistorial = new DevExpress.XtraGrid.Views.Grid.GridView();

            _bandaHistorial = new IxriZo.Contabilidad.BandaContable();
            _piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
            _lblDesde = new DevExpress.XtraEditors.LabelControl();
            _dtDesde = new DevExpress.XtraEditors.DateEdit();
            _piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
            _lblHasta = new DevExpress.XtraEditors.LabelControl();
            _dtHasta = new DevExpress.XtraEditors.DateEdit();
            _btnHistorial = new DevExpress.XtraEditors.SimpleButton();

            _lblEstado = new DevExpress.XtraEditors.LabelControl();

            _banda.SuspendLayout();

            ((System.ComponentModel.ISupportInitialize)(_tabs)).BeginInit();
            _tabs.SuspendLayout();
            _tabConciliacion.SuspendLayout();

            ((System.ComponentModel.ISupportInitialize)(_gridDetalle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_vistaDetalle)).BeginInit();

            _tabHistorial.SuspendLayout();

            ((System.ComponentModel.ISupportInitialize)(_gridHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_vistaHistorial)).BeginInit();

            _bandaHistorial.SuspendLayout();
            _piezaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            _piezaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            SuspendLayout();

            // --- _banda de la pestaña Conciliación
            _banda.Controls.Add(_btnConciliar);
            _banda.Controls.Add(_btnPoliza);
            _banda.Location = new System.Drawing.Point(0, 0);
            _banda.Name = "_banda";
            _banda.Size = new System.Drawing.Size(1000, 41);
            _banda.TabIndex = 0;

            _btnConciliar.Location = new System.Drawing.Point(8, 8);
            _btnConciliar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnConciliar.Name = "_btnConciliar";
            _btnConciliar.Size = new System.Drawing.Size(130, 23);
            _btnConciliar.TabIndex = 0;
            _btnConciliar.Text = "Conciliar ahora";
            _btnConciliar.Click += BtnConciliar_Click;

            _btnPoliza.Enabled = false;
            _btnPoliza.Location = new System.Drawing.Point(146, 8);
            _btnPoliza.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnPoliza.Name = "_btnPoliza";
            _btnPoliza.Size = new System.Drawing.Size(210, 23);
            _btnPoliza.TabIndex = 1;
            _btnPoliza.Text = "Póliza preliminar del ajuste…";
            _btnPoliza.Click += BtnPoliza_Click;

            // --- _tabs
            _tabs.Dock = DockStyle.Fill;
            _tabs.Location = new System.Drawing.Point(0, 41);
            _tabs.Name = "_tabs";
            _tabs.SelectedTabPage = _tabConciliacion;
            _tabs.Size = new System.Drawing.Size(1000, 527);
            _tabs.TabIndex = 1;
            _tabs.TabPages.AddRange(new XtraTabPage[] { _tabConciliacion, _tabHistorial });

            // --- _tabConciliacion
            _tabConciliacion.Controls.Add(_gridDetalle);
            _tabConciliacion.Controls.Add(_lblConclusion);
            _tabConciliacion.Name = "_tabConciliacion";
            _tabConciliacion.Size = new System.Drawing.Size(998, 502);
            _tabConciliacion.Text = "Conciliación";

            _gridDetalle.Dock = DockStyle.Fill;
            _gridDetalle.Location = new System.Drawing.Point(0, 60);
            _gridDetalle.MainView = _vistaDetalle;
            _gridDetalle.Name = "_gridDetalle";
            _gridDetalle.Size = new System.Drawing.Size(998, 442);
            _gridDetalle.TabIndex = 1;
            _gridDetalle.ViewCollection.AddRange(new BaseView[] { _vistaDetalle });

            _vistaDetalle.GridControl = _gridDetalle;
            _vistaDetalle.Name = "_vistaDetalle";
            _vistaDetalle.OptionsBehavior.Editable = false;
            _vistaDetalle.RowStyle += VistaDetalle_RowStyle;

            _lblConclusion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblConclusion.Dock = DockStyle.Top;
            _lblConclusion.Location = new System.Drawing.Point(0, 0);
            _lblConclusion.Name = "_lblConclusion";
            _lblConclusion.Padding = new System.Windows.Forms.Padding(10, 10, 10, 10);
            _lblConclusion.Size = new System.Drawing.Size(998, 60);
            _lblConclusion.TabIndex = 0;
            _lblConclusion.Text = "Presione «Conciliar ahora»: se consulta el saldo al proveedor y se compara contra el libro. Conviene hacerlo cuando ninguna caja esté vendiendo recargas.";

            // --- _tabHistorial
            _tabHistorial.Controls.Add(_gridHistorial);
            _tabHistorial.Controls.Add(_bandaHistorial);
            _tabHistorial.Name = "_tabHistorial";
            _tabHistorial.Size = new System.Drawing.Size(998, 502);
            _tabHistorial.Text = "Conciliaciones anteriores";

            _gridHistorial.Dock = DockStyle.Fill;
            _gridHistorial.Location = new System.Drawing.Point(0, 41);
            _gridHistorial.MainView = _vistaHistorial;
            _gridHistorial.Name = "_gridHistorial";
            _gridHistorial.Size = new System.Drawing.Size(998, 461);
            _gridHistorial.TabIndex = 1;
            _gridHistorial.ViewCollection.AddRange(new BaseView[] { _vistaHistorial });

            _vistaHistorial.GridControl = _gridHistorial;
            _vistaHistorial.Name = "_vistaHistorial";
            _vistaHistorial.OptionsBehavior.Editable = false;
            _vistaHistorial.DoubleClick += VistaHistorial_DoubleClick;

            // --- _bandaHistorial: Desde [fecha] Hasta [fecha] Consultar
            _bandaHistorial.Controls.Add(_piezaDesde);
            _bandaHistorial.Controls.Add(_piezaHasta);
            _bandaHistorial.Controls.Add(_btnHistorial);
            _bandaHistorial.Location = new System.Drawing.Point(0, 0);
            _bandaHistorial.Name = "_bandaHistorial";
            _bandaHistorial.Size = new System.Drawing.Size(998, 41);
            _bandaHistorial.TabIndex = 0;

            _piezaDesde.AutoSize = true;
            _piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaDesde.Controls.Add(_lblDesde);
            _piezaDesde.Controls.Add(_dtDesde);
            _piezaDesde.Location = new System.Drawing.Point(8, 6);
            _piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _piezaDesde.Name = "_piezaDesde";
            _piezaDesde.Size = new System.Drawing.Size(162, 25);
            _piezaDesde.TabIndex = 0;
            _piezaDesde.WrapContents = false;

            _lblDesde.Location = new System.Drawing.Point(0, 5);
            _lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblDesde.Name = "_lblDesde";
            _lblDesde.Size = new System.Drawing.Size(36, 15);
            _lblDesde.TabIndex = 0;
            _lblDesde.Text = "Desde:";

            _dtDesde.EditValue = null;
            _dtDesde.Location = new System.Drawing.Point(42, 2);
            _dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtDesde.Size = new System.Drawing.Size(116, 20);
            _dtDesde.TabIndex = 1;

            _piezaHasta.AutoSize = true;
            _piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaHasta.Controls.Add(_lblHasta);
            _piezaHasta.Controls.Add(_dtHasta);
            _piezaHasta.Location = new System.Drawing.Point(180, 6);
            _piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _piezaHasta.Name = "_piezaHasta";
            _piezaHasta.Size = new System.Drawing.Size(158, 25);
            _piezaHasta.TabIndex = 1;
            _piezaHasta.WrapContents = false;

            _lblHasta.Location = new System.Drawing.Point(0, 5);
            _lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblHasta.Name = "_lblHasta";
            _lblHasta.Size = new System.Drawing.Size(32, 15);
            _lblHasta.TabIndex = 0;
            _lblHasta.Text = "Hasta:";

            _dtHasta.EditValue = null;
            _dtHasta.Location = new System.Drawing.Point(38, 2);
            _dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtHasta.Size = new System.Drawing.Size(116, 20);
            _dtHasta.TabIndex = 1;

            _btnHistorial.Location = new System.Drawing.Point(348, 8);
            _btnHistorial.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnHistorial.Name = "_btnHistorial";
            _btnHistorial.Size = new System.Drawing.Size(90, 23);
            _btnHistorial.TabIndex = 2;
            _btnHistorial.Text = "Consultar";
            _btnHistorial.Click += BtnHistorial_Click;

            // --- Forma
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = DockStyle.Bottom;
            _lblEstado.Location = new System.Drawing.Point(0, 568);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            _lblEstado.Size = new System.Drawing.Size(1000, 32);
            _lblEstado.TabIndex = 2;
            _lblEstado.Text = "La conciliación consulta el saldo al proveedor con las credenciales de esta caja.";

            ClientSize = new System.Drawing.Size(1000, 600);
            Controls.Add(_tabs);
            Controls.Add(_lblEstado);
            Controls.Add(_banda);
            MinimumSize = new System.Drawing.Size(560, 400);
            Name = "FrmConciliacionSaldoRecargas";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Conciliación del saldo de recargas";
            Load += FrmConciliacionSaldoRecargas_Load;

            _banda.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_tabs)).EndInit();
            _tabs.ResumeLayout(false);
            _tabConciliacion.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_gridDetalle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_vistaDetalle)).EndInit();
            _tabHistorial.ResumeLayout(false);
            _tabHistorial.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_gridHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_vistaHistorial)).EndInit();
            _bandaHistorial.ResumeLayout(false);
            _bandaHistorial.PerformLayout();
            _piezaDesde.ResumeLayout(false);
            _piezaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_dtDesde.Properties)).EndInit();
            _piezaHasta.ResumeLayout(false);
            _piezaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_dtHasta.Properties)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraRichEdit;

namespace IxriZo.Asistente;

partial class FrmAsistente
{
    private System.ComponentModel.IContainer components = null;

    private SplitContainerControl _split = null!;
    private RichEditControl _chat = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private LabelControl _lblDetalle = null!;
    private PanelControl _pnlInput = null!;
    private TextEdit _input = null!;
    private SimpleButton _btnResumen = null!;
    private SimpleButton _btnNueva = null!;
    private SimpleButton _btnSend = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) { components.Dispose(); }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this._split         = new SplitContainerControl();
        this._chat          = new RichEditControl();
        this._grid          = new GridControl();
        this._view          = new GridView();
        this._lblDetalle    = new LabelControl();
        this._pnlInput      = new PanelControl();
        this._input         = new TextEdit();
        this._btnResumen    = new SimpleButton();
        this._btnNueva      = new SimpleButton();
        this._btnSend       = new SimpleButton();

        ((System.ComponentModel.ISupportInitialize)this._split).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this._split.Panel1).BeginInit();
        this._split.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this._split.Panel2).BeginInit();
        this._split.Panel2.SuspendLayout();
        this._split.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this._grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this._view).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this._pnlInput).BeginInit();
        this._pnlInput.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this._input.Properties).BeginInit();
        this.SuspendLayout();

        // _split
        this._split.Dock = DockStyle.Fill;
        this._split.FixedPanel = SplitFixedPanel.None;
        this._split.Location = new System.Drawing.Point(0, 0);
        this._split.Name = "_split";
        this._split.Panel1.Controls.Add(this._chat);
        this._split.Panel1.Text = "Panel1";
        this._split.Panel2.Controls.Add(this._grid);
        this._split.Panel2.Controls.Add(this._lblDetalle);
        this._split.Panel2.Text = "Panel2";
        this._split.Size = new System.Drawing.Size(1024, 593);
        this._split.SplitterPosition = 600;
        this._split.TabIndex = 0;

        // _chat
        this._chat.ActiveViewType = RichEditViewType.Simple;
        this._chat.Dock = DockStyle.Fill;
        this._chat.Location = new System.Drawing.Point(0, 0);
        this._chat.Name = "_chat";
        this._chat.Options.HorizontalRuler.Visibility = RichEditRulerVisibility.Hidden;
        this._chat.Options.Hyperlinks.EnableUriCorrection = false;
        this._chat.Options.Hyperlinks.ModifierKeys = DevExpress.Portable.Input.PortableKeys.None;
        this._chat.Options.VerticalRuler.Visibility = RichEditRulerVisibility.Hidden;
        this._chat.ReadOnly = true;
        this._chat.ShowCaretInReadOnly = false;
        this._chat.Size = new System.Drawing.Size(600, 593);
        this._chat.TabIndex = 0;
        this._chat.HyperlinkClick += new DevExpress.XtraRichEdit.HyperlinkClickEventHandler(this.Chat_HyperlinkClick);

        // _grid
        this._grid.Dock = DockStyle.Fill;
        this._grid.Location = new System.Drawing.Point(0, 22);
        this._grid.MainView = this._view;
        this._grid.Name = "_grid";
        this._grid.Size = new System.Drawing.Size(414, 571);
        this._grid.TabIndex = 1;
        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });

        // _view
        this._view.GridControl = this._grid;
        this._view.Name = "_view";
        this._view.OptionsBehavior.Editable = false;
        this._view.OptionsView.ShowGroupPanel = false;

        // _lblDetalle
        this._lblDetalle.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        this._lblDetalle.Appearance.Options.UseFont = true;
        this._lblDetalle.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        this._lblDetalle.Dock = DockStyle.Top;
        this._lblDetalle.Location = new System.Drawing.Point(0, 0);
        this._lblDetalle.Name = "_lblDetalle";
        this._lblDetalle.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
        this._lblDetalle.Size = new System.Drawing.Size(414, 22);
        this._lblDetalle.TabIndex = 0;
        this._lblDetalle.Text = "Detalle (fuente de la respuesta)";

        // _pnlInput
        this._pnlInput.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        this._pnlInput.Controls.Add(this._input);
        this._pnlInput.Controls.Add(this._btnResumen);
        this._pnlInput.Controls.Add(this._btnNueva);
        this._pnlInput.Controls.Add(this._btnSend);
        this._pnlInput.Dock = DockStyle.Bottom;
        this._pnlInput.Location = new System.Drawing.Point(0, 593);
        this._pnlInput.Name = "_pnlInput";
        this._pnlInput.Padding = new System.Windows.Forms.Padding(8);
        this._pnlInput.Size = new System.Drawing.Size(1024, 48);
        this._pnlInput.TabIndex = 1;

        // _input
        this._input.Dock = DockStyle.Fill;
        this._input.Location = new System.Drawing.Point(303, 8);
        this._input.Name = "_input";
        this._input.Properties.NullValuePrompt = "Pregunte a Zaltanex… ej.: «¿cuánto me debe Tienda La Esquina?»  «¿quién me debe?»  «¿cuánto vendí ayer?»";
        this._input.Size = new System.Drawing.Size(603, 20);
        this._input.TabIndex = 0;
        this._input.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Input_KeyDown);

        // _btnResumen
        this._btnResumen.Dock = DockStyle.Left;
        this._btnResumen.Location = new System.Drawing.Point(158, 8);
        this._btnResumen.Name = "_btnResumen";
        this._btnResumen.Size = new System.Drawing.Size(145, 32);
        this._btnResumen.TabIndex = 2;
        this._btnResumen.Text = "☀️ Resumen del día";
        this._btnResumen.ToolTip = "Zaltanex presenta un resumen del día: ventas, cobranza, inventario bajo y caducidades.";
        this._btnResumen.Click += new System.EventHandler(this.BtnResumen_Click);

        // _btnNueva
        this._btnNueva.Dock = DockStyle.Left;
        this._btnNueva.Location = new System.Drawing.Point(8, 8);
        this._btnNueva.Name = "_btnNueva";
        this._btnNueva.Size = new System.Drawing.Size(150, 32);
        this._btnNueva.TabIndex = 3;
        this._btnNueva.Text = "Nueva conversación";
        this._btnNueva.ToolTip = "Olvida el contexto y empieza una conversación nueva.";
        this._btnNueva.Click += new System.EventHandler(this.BtnNueva_Click);

        // _btnSend
        this._btnSend.Dock = DockStyle.Right;
        this._btnSend.Location = new System.Drawing.Point(906, 8);
        this._btnSend.Name = "_btnSend";
        this._btnSend.Size = new System.Drawing.Size(110, 32);
        this._btnSend.TabIndex = 1;
        this._btnSend.Text = "Enviar";
        this._btnSend.Click += new System.EventHandler(this.BtnSend_Click);

        // FrmAsistente
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1024, 641);
        this.Controls.Add(this._split);
        this.Controls.Add(this._pnlInput);
        this.Name = "FrmAsistente";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Zaltanex — asistente del negocio  💬";

        ((System.ComponentModel.ISupportInitialize)this._split.Panel1).EndInit();
        this._split.Panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this._split.Panel2).EndInit();
        this._split.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this._split).EndInit();
        this._split.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this._grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this._view).EndInit();
        ((System.ComponentModel.ISupportInitialize)this._pnlInput).EndInit();
        this._pnlInput.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this._input.Properties).EndInit();
        this.ResumeLayout(false);
    }
}

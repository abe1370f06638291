namespace IxriZo.Contabilidad
{
    partial class FrmTiposBienActivo
    {
        private System.ComponentModel.IContainer components = null;
        private BandaContable _banda;
        private DevExpress.XtraEditors.SimpleButton _btnNuevo;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton _btnBorrar;
        private DevExpress.XtraEditors.SimpleButton _btnActualizar;
        private DevExpress.XtraEditors.SplitContainerControl _split;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _vista;
        private System.Windows.Forms.FlowLayoutPanel _captura;
        private System.Windows.Forms.FlowLayoutPanel _pzNombre;
        private DevExpress.XtraEditors.LabelControl _lblNombre;
        private DevExpress.XtraEditors.TextEdit _txtNombre;
        private System.Windows.Forms.FlowLayoutPanel _pzTasa;
        private DevExpress.XtraEditors.LabelControl _lblTasa;
        private DevExpress.XtraEditors.SpinEdit _spnTasa;
        private System.Windows.Forms.FlowLayoutPanel _pzVida;
        private DevExpress.XtraEditors.LabelControl _lblVida;
        private DevExpress.XtraEditors.SpinEdit _spnVida;
        private System.Windows.Forms.FlowLayoutPanel _pzOrden;
        private DevExpress.XtraEditors.LabelControl _lblOrden;
        private DevExpress.XtraEditors.SpinEdit _spnOrden;
        private System.Windows.Forms.FlowLayoutPanel _pzCtaActivo;
        private DevExpress.XtraEditors.LabelControl _lblCtaActivo;
        private DevExpress.XtraEditors.TextEdit _txtCtaActivo;
        private System.Windows.Forms.FlowLayoutPanel _pzCtaDep;
        private DevExpress.XtraEditors.LabelControl _lblCtaDep;
        private DevExpress.XtraEditors.TextEdit _txtCtaDep;
        private System.Windows.Forms.FlowLayoutPanel _pzCtaGasto;
        private DevExpress.XtraEditors.LabelControl _lblCtaGasto;
        private DevExpress.XtraEditors.TextEdit _txtCtaGasto;
        private DevExpress.XtraEditors.CheckEdit _chkDeprecia;
        private DevExpress.XtraEditors.CheckEdit _chkActivo;
        private DevExpress.XtraEditors.PanelControl _pie;
        private DevExpress.XtraEditors.LabelControl _lblEstado;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _banda = new BandaContable();
            _btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _btnBorrar = new DevExpress.XtraEditors.SimpleButton();
            _btnActualizar = new DevExpress.XtraEditors.SimpleButton();
            _split = new DevExpress.XtraEditors.SplitContainerControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            _captura = new System.Windows.Forms.FlowLayoutPanel();
            _pzNombre = new System.Windows.Forms.FlowLayoutPanel();
            _lblNombre = new DevExpress.XtraEditors.LabelControl();
            _txtNombre = new DevExpress.XtraEditors.TextEdit();
            _pzTasa = new System.Windows.Forms.FlowLayoutPanel();
            _lblTasa = new DevExpress.XtraEditors.LabelControl();
            _spnTasa = new DevExpress.XtraEditors.SpinEdit();
            _pzVida = new System.Windows.Forms.FlowLayoutPanel();
            _lblVida = new DevExpress.XtraEditors.LabelControl();
            _spnVida = new DevExpress.XtraEditors.SpinEdit();
            _pzOrden = new System.Windows.Forms.FlowLayoutPanel();
            _lblOrden = new DevExpress.XtraEditors.LabelControl();
            _spnOrden = new DevExpress.XtraEditors.SpinEdit();
            _pzCtaActivo = new System.Windows.Forms.FlowLayoutPanel();
            _lblCtaActivo = new DevExpress.XtraEditors.LabelControl();
            _txtCtaActivo = new DevExpress.XtraEditors.TextEdit();
            _pzCtaDep = new System.Windows.Forms.FlowLayoutPanel();
            _lblCtaDep = new DevExpress.XtraEditors.LabelControl();
            _txtCtaDep = new DevExpress.XtraEditors.TextEdit();
            _pzCtaGasto = new System.Windows.Forms.FlowLayoutPanel();
            _lblCtaGasto = new DevExpress.XtraEditors.LabelControl();
            _txtCtaGasto = new DevExpress.XtraEditors.TextEdit();
            _chkDeprecia = new DevExpress.XtraEditors.CheckEdit();
            _chkActivo = new DevExpress.XtraEditors.CheckEdit();
            _pie = new DevExpress.XtraEditors.PanelControl();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();
            _pzNombre.SuspendLayout();
            _pzTasa.SuspendLayout();
            _pzVida.SuspendLayout();
            _pzOrden.SuspendLayout();
            _pzCtaActivo.SuspendLayout();
            _pzCtaDep.SuspendLayout();
            _pzCtaGasto.SuspendLayout();
            _captura.SuspendLayout();
            _banda.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();
            // 
            // _btnNuevo
            // 
            _btnNuevo.Name = "_btnNuevo";
            _btnNuevo.Size = new System.Drawing.Size(90, 26);
            _btnNuevo.TabIndex = 0;
            _btnNuevo.Text = "Nuevo";
            _btnNuevo.Click += BtnNuevo_Click;
            // 
            // _btnGuardar
            // 
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(90, 26);
            _btnGuardar.TabIndex = 1;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;
            // 
            // _btnBorrar
            // 
            _btnBorrar.Name = "_btnBorrar";
            _btnBorrar.Size = new System.Drawing.Size(90, 26);
            _btnBorrar.TabIndex = 2;
            _btnBorrar.Text = "Borrar";
            _btnBorrar.Click += BtnBorrar_Click;
            // 
            // _btnActualizar
            // 
            _btnActualizar.Name = "_btnActualizar";
            _btnActualizar.Size = new System.Drawing.Size(90, 26);
            _btnActualizar.TabIndex = 3;
            _btnActualizar.Text = "Actualizar";
            _btnActualizar.Click += BtnActualizar_Click;
            // 
            // _banda
            // 
            _banda.Controls.Add(_btnNuevo);
            _banda.Controls.Add(_btnGuardar);
            _banda.Controls.Add(_btnBorrar);
            _banda.Controls.Add(_btnActualizar);
            _banda.Name = "_banda";
            _banda.TabIndex = 0;
            // 
            // _split
            // 
            _split.Dock = System.Windows.Forms.DockStyle.Fill;
            _split.Horizontal = false;
            _split.Name = "_split";
            _split.SplitterPosition = 250;
            _split.TabIndex = 1;
            _split.Panel1.Controls.Add(_grid);
            _split.Panel1.Text = "Tipos de bien";
            _split.Panel2.Controls.Add(_captura);
            _split.Panel2.Text = "Captura del tipo seleccionado";
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
            // 
            // _vista
            // 
            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsBehavior.Editable = false;
            _vista.OptionsView.ShowGroupPanel = false;
            _vista.FocusedRowChanged += Vista_FocusedRowChanged;
            // 
            // _captura
            // 
            _captura.AutoScroll = true;
            _captura.Controls.Add(_pzNombre);
            _captura.Controls.Add(_pzTasa);
            _captura.Controls.Add(_pzVida);
            _captura.Controls.Add(_pzOrden);
            _captura.Controls.Add(_pzCtaActivo);
            _captura.Controls.Add(_pzCtaDep);
            _captura.Controls.Add(_pzCtaGasto);
            _captura.Controls.Add(_chkDeprecia);
            _captura.Controls.Add(_chkActivo);
            _captura.Dock = System.Windows.Forms.DockStyle.Fill;
            _captura.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _captura.Name = "_captura";
            _captura.Padding = new System.Windows.Forms.Padding(8);
            _captura.TabIndex = 0;
            _captura.WrapContents = true;
            // 
            // _pzNombre
            // 
            _pzNombre.AutoSize = true;
            _pzNombre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzNombre.Controls.Add(_lblNombre);
            _pzNombre.Controls.Add(_txtNombre);
            _pzNombre.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzNombre.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzNombre.Name = "_pzNombre";
            _pzNombre.WrapContents = false;
            // 
            // _lblNombre
            // 
            _lblNombre.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblNombre.Name = "_lblNombre";
            _lblNombre.Text = "Tipo de bien:";
            // 
            // _txtNombre
            // 
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Size = new System.Drawing.Size(260, 20);
            _txtNombre.TabIndex = 0;
            // 
            // _pzTasa
            // 
            _pzTasa.AutoSize = true;
            _pzTasa.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzTasa.Controls.Add(_lblTasa);
            _pzTasa.Controls.Add(_spnTasa);
            _pzTasa.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzTasa.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzTasa.Name = "_pzTasa";
            _pzTasa.WrapContents = false;
            // 
            // _lblTasa
            // 
            _lblTasa.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblTasa.Name = "_lblTasa";
            _lblTasa.Text = "Tasa fiscal anual (%):";
            // 
            // _spnTasa
            // 
            _spnTasa.Name = "_spnTasa";
            _spnTasa.Properties.IsFloatValue = true;
            _spnTasa.Properties.Mask.EditMask = "n2";
            _spnTasa.Properties.Mask.UseMaskAsDisplayFormat = true;
            _spnTasa.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            _spnTasa.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnTasa.Size = new System.Drawing.Size(80, 20);
            _spnTasa.TabIndex = 1;
            // 
            // _pzVida
            // 
            _pzVida.AutoSize = true;
            _pzVida.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzVida.Controls.Add(_lblVida);
            _pzVida.Controls.Add(_spnVida);
            _pzVida.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzVida.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzVida.Name = "_pzVida";
            _pzVida.WrapContents = false;
            // 
            // _lblVida
            // 
            _lblVida.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblVida.Name = "_lblVida";
            _lblVida.Text = "Vida útil (meses):";
            // 
            // _spnVida
            // 
            _spnVida.Name = "_spnVida";
            _spnVida.Properties.IsFloatValue = false;
            _spnVida.Properties.Mask.EditMask = "n0";
            _spnVida.Properties.Mask.UseMaskAsDisplayFormat = true;
            _spnVida.Properties.MaxValue = new decimal(new int[] { 1200, 0, 0, 0 });
            _spnVida.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnVida.Size = new System.Drawing.Size(70, 20);
            _spnVida.TabIndex = 2;
            // 
            // _pzOrden
            // 
            _pzOrden.AutoSize = true;
            _pzOrden.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzOrden.Controls.Add(_lblOrden);
            _pzOrden.Controls.Add(_spnOrden);
            _pzOrden.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzOrden.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzOrden.Name = "_pzOrden";
            _pzOrden.WrapContents = false;
            // 
            // _lblOrden
            // 
            _lblOrden.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblOrden.Name = "_lblOrden";
            _lblOrden.Text = "Orden:";
            // 
            // _spnOrden
            // 
            _spnOrden.Name = "_spnOrden";
            _spnOrden.Properties.IsFloatValue = false;
            _spnOrden.Properties.Mask.EditMask = "n0";
            _spnOrden.Properties.Mask.UseMaskAsDisplayFormat = true;
            _spnOrden.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
            _spnOrden.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnOrden.Size = new System.Drawing.Size(60, 20);
            _spnOrden.TabIndex = 3;
            // 
            // _pzCtaActivo
            // 
            _pzCtaActivo.AutoSize = true;
            _pzCtaActivo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzCtaActivo.Controls.Add(_lblCtaActivo);
            _pzCtaActivo.Controls.Add(_txtCtaActivo);
            _pzCtaActivo.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzCtaActivo.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzCtaActivo.Name = "_pzCtaActivo";
            _pzCtaActivo.WrapContents = false;
            // 
            // _lblCtaActivo
            // 
            _lblCtaActivo.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblCtaActivo.Name = "_lblCtaActivo";
            _lblCtaActivo.Text = "Cuenta del activo:";
            // 
            // _txtCtaActivo
            // 
            _txtCtaActivo.Name = "_txtCtaActivo";
            _txtCtaActivo.Size = new System.Drawing.Size(130, 20);
            _txtCtaActivo.TabIndex = 4;
            // 
            // _pzCtaDep
            // 
            _pzCtaDep.AutoSize = true;
            _pzCtaDep.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzCtaDep.Controls.Add(_lblCtaDep);
            _pzCtaDep.Controls.Add(_txtCtaDep);
            _pzCtaDep.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzCtaDep.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzCtaDep.Name = "_pzCtaDep";
            _pzCtaDep.WrapContents = false;
            // 
            // _lblCtaDep
            // 
            _lblCtaDep.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblCtaDep.Name = "_lblCtaDep";
            _lblCtaDep.Text = "Depreciación acumulada:";
            // 
            // _txtCtaDep
            // 
            _txtCtaDep.Name = "_txtCtaDep";
            _txtCtaDep.Size = new System.Drawing.Size(130, 20);
            _txtCtaDep.TabIndex = 5;
            // 
            // _pzCtaGasto
            // 
            _pzCtaGasto.AutoSize = true;
            _pzCtaGasto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pzCtaGasto.Controls.Add(_lblCtaGasto);
            _pzCtaGasto.Controls.Add(_txtCtaGasto);
            _pzCtaGasto.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _pzCtaGasto.Margin = new System.Windows.Forms.Padding(0, 0, 12, 6);
            _pzCtaGasto.Name = "_pzCtaGasto";
            _pzCtaGasto.WrapContents = false;
            // 
            // _lblCtaGasto
            // 
            _lblCtaGasto.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblCtaGasto.Name = "_lblCtaGasto";
            _lblCtaGasto.Text = "Gasto por depreciación:";
            // 
            // _txtCtaGasto
            // 
            _txtCtaGasto.Name = "_txtCtaGasto";
            _txtCtaGasto.Size = new System.Drawing.Size(130, 20);
            _txtCtaGasto.TabIndex = 6;
            // 
            // _chkDeprecia
            // 
            _chkDeprecia.Margin = new System.Windows.Forms.Padding(0, 2, 12, 6);
            _chkDeprecia.Name = "_chkDeprecia";
            _chkDeprecia.Size = new System.Drawing.Size(100, 20);
            _chkDeprecia.TabIndex = 7;
            _chkDeprecia.Properties.Caption = "Se deprecia";
            // 
            // _chkActivo
            // 
            _chkActivo.Margin = new System.Windows.Forms.Padding(0, 2, 12, 6);
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Size = new System.Drawing.Size(190, 20);
            _chkActivo.TabIndex = 8;
            _chkActivo.Properties.Caption = "Activo (se ofrece al capturar)";
            // 
            // _pie
            // 
            _pie.Controls.Add(_lblEstado);
            _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pie.Name = "_pie";
            _pie.Size = new System.Drawing.Size(1000, 62);
            _pie.TabIndex = 2;
            // 
            // _lblEstado
            // 
            _lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            _lblEstado.Text = "";
            // 
            // FrmTiposBienActivo
            // 
            ClientSize = new System.Drawing.Size(1000, 560);
            Controls.Add(_split);
            Controls.Add(_pie);
            Controls.Add(_banda);
            MinimumSize = new System.Drawing.Size(640, 400);
            Name = "FrmTiposBienActivo";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Tipos de bien (activos fijos)";
            Load += FrmTiposBienActivo_Load;
            _pzNombre.ResumeLayout(false);
            _pzTasa.ResumeLayout(false);
            _pzVida.ResumeLayout(false);
            _pzOrden.ResumeLayout(false);
            _pzCtaActivo.ResumeLayout(false);
            _pzCtaDep.ResumeLayout(false);
            _pzCtaGasto.ResumeLayout(false);
            _captura.ResumeLayout(false);
            _banda.ResumeLayout(false);
            _pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;

namespace IxriZo.Security;

partial class PermisosPorAreaControl
{
    /// <summary>Se dispara cuando cambia la selección y cuando se da por
    /// guardada.</summary>
    public event EventHandler? CambiosRealizados;

    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel tlpBarra;
    private TextEdit txtBuscar;
    private CheckEdit chkDetalle;
    private CheckEdit chkApagados;
    private FlowLayoutPanel flpAccionesArea;
    private SimpleButton btnRestablecerPuesto;
    private SimpleButton btnConcederTodo;
    private SimpleButton btnDenegarTodo;
    private LabelControl lblDestinoArea;
    private LabelControl lblLeyenda;
    private TreeList tree;
    private TreeListColumn colTexto;
    private TreeListColumn colPermiso;
    private RepositoryItemImageComboBox repoPermiso;
    private RepositoryItemMemoEdit repoTexto;
    private TreeListColumn colOrigen;
    private TreeListColumn colConteo;
    private TreeListColumn colSensible;
    private TreeListColumn colClave;
    private TreeListColumn colModulo;
    private TreeListColumn colSinSupervisor;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpBarra = new TableLayoutPanel();
        txtBuscar = new TextEdit();
        chkDetalle = new CheckEdit();
        chkApagados = new CheckEdit();
        flpAccionesArea = new FlowLayoutPanel();
        btnRestablecerPuesto = new SimpleButton();
        btnConcederTodo = new SimpleButton();
        btnDenegarTodo = new SimpleButton();
        lblDestinoArea = new LabelControl();
        lblLeyenda = new LabelControl();
        tree = new TreeList();
        colTexto = new TreeListColumn();
        colPermiso = new TreeListColumn();
        repoPermiso = new RepositoryItemImageComboBox();
        repoTexto = new RepositoryItemMemoEdit();
        colOrigen = new TreeListColumn();
        colConteo = new TreeListColumn();
        colSensible = new TreeListColumn();
        colClave = new TreeListColumn();
        colModulo = new TreeListColumn();
        colSinSupervisor = new TreeListColumn();
        tlpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkDetalle.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkApagados.Properties).BeginInit();
        flpAccionesArea.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)repoPermiso).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repoTexto).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tree).BeginInit();
        SuspendLayout();

        // --- barra de búsqueda y filtros ---
        tlpBarra.AutoSize = true;
        tlpBarra.ColumnCount = 3;
        // El campo de búsqueda ocupa el ancho que dejan las dos casillas.
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBarra.Controls.Add(txtBuscar, 0, 0);
        tlpBarra.Controls.Add(chkDetalle, 1, 0);
        tlpBarra.Controls.Add(chkApagados, 2, 0);
        tlpBarra.Controls.Add(flpAccionesArea, 0, 1);
        tlpBarra.Dock = DockStyle.Top;
        tlpBarra.Name = "tlpBarra";
        tlpBarra.Padding = new Padding(0, 0, 0, 4);
        tlpBarra.RowCount = 2;
        tlpBarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBarra.SetColumnSpan(flpAccionesArea, 3);

        // --- campo de búsqueda ---
        txtBuscar.Dock = DockStyle.Fill;
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Properties.NullValuePrompt = "Buscar por palabra: cancelar, descuento, corte…";
        txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
        txtBuscar.EditValueChanged += TxtBuscar_EditValueChanged;

        // --- casilla de detalle técnico ---
        chkDetalle.AutoSizeInLayoutControl = true;
        chkDetalle.Name = "chkDetalle";
        chkDetalle.Properties.AutoWidth = true;
        chkDetalle.Properties.Caption = "Detalle técnico";
        chkDetalle.CheckedChanged += ChkDetalle_CheckedChanged;

        // --- casilla de módulos apagados ---
        chkApagados.AutoSizeInLayoutControl = true;
        chkApagados.Name = "chkApagados";
        chkApagados.Properties.AutoWidth = true;
        chkApagados.Properties.Caption = "Mostrar módulos que este negocio no utiliza";
        chkApagados.CheckedChanged += ChkApagados_CheckedChanged;

        // --- barra de acción masiva por área, debajo de los filtros ---
        flpAccionesArea.AutoSize = true;
        flpAccionesArea.Controls.Add(btnRestablecerPuesto);
        flpAccionesArea.Controls.Add(btnConcederTodo);
        flpAccionesArea.Controls.Add(btnDenegarTodo);
        flpAccionesArea.Controls.Add(lblDestinoArea);
        flpAccionesArea.Dock = DockStyle.Fill;
        flpAccionesArea.Name = "flpAccionesArea";
        flpAccionesArea.Padding = new Padding(0, 4, 0, 0);
        flpAccionesArea.Visible = false;

        btnRestablecerPuesto.AutoSize = true;
        btnRestablecerPuesto.MinimumSize = new Size(130, 30);
        btnRestablecerPuesto.Name = "btnRestablecerPuesto";
        btnRestablecerPuesto.Text = "Restablecer al puesto";
        btnRestablecerPuesto.Click += BtnRestablecerPuesto_Click;

        btnConcederTodo.AutoSize = true;
        btnConcederTodo.MinimumSize = new Size(130, 30);
        btnConcederTodo.Name = "btnConcederTodo";
        btnConcederTodo.Text = "Conceder todo";
        btnConcederTodo.Click += BtnConcederTodo_Click;

        btnDenegarTodo.AutoSize = true;
        btnDenegarTodo.MinimumSize = new Size(130, 30);
        btnDenegarTodo.Name = "btnDenegarTodo";
        btnDenegarTodo.Text = "Denegar todo";
        btnDenegarTodo.Click += BtnDenegarTodo_Click;

        lblDestinoArea.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        lblDestinoArea.Margin = new Padding(12, 9, 3, 3);
        lblDestinoArea.Name = "lblDestinoArea";
        lblDestinoArea.Text = "Seleccione un área o una función.";

        // --- leyenda: la pone quien aloja el control ---
        lblLeyenda.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblLeyenda.Dock = DockStyle.Top;
        lblLeyenda.Name = "lblLeyenda";
        lblLeyenda.Padding = new Padding(2, 0, 2, 6);
        lblLeyenda.Visible = false;

        // --- columnas ---
        colTexto.AppearanceCell.Options.UseTextOptions = true;
        colTexto.AppearanceCell.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        colTexto.Caption = "Función";
        colTexto.ColumnEdit = repoTexto;
        colTexto.FieldName = "Texto";
        colTexto.MinWidth = 150;
        colTexto.Name = "colTexto";
        colTexto.OptionsColumn.AllowEdit = false;
        colTexto.Visible = true;
        colTexto.VisibleIndex = 0;
        colTexto.Width = 150;

        colPermiso.Caption = "Permiso";
        colPermiso.ColumnEdit = repoPermiso;
        colPermiso.FieldName = "Permiso";
        colPermiso.MinWidth = 130;
        colPermiso.Name = "colPermiso";
        colPermiso.OptionsColumn.FixedWidth = true;
        colPermiso.Width = 130;

        colOrigen.Caption = "Origen";
        colOrigen.FieldName = "Origen";
        colOrigen.MinWidth = 220;
        colOrigen.Name = "colOrigen";
        colOrigen.OptionsColumn.AllowEdit = false;
        colOrigen.Width = 220;

        colConteo.Caption = "Concedidas";
        colConteo.FieldName = "Conteo";
        colConteo.MinWidth = 78;
        colConteo.Name = "colConteo";
        colConteo.OptionsColumn.AllowEdit = false;
        colConteo.OptionsColumn.FixedWidth = true;
        colConteo.Visible = true;
        colConteo.VisibleIndex = 1;
        colConteo.Width = 78;

        colSensible.Caption = "Sensible";
        colSensible.FieldName = "Sensible";
        colSensible.MinWidth = 60;
        colSensible.Name = "colSensible";
        colSensible.OptionsColumn.AllowEdit = false;
        colSensible.OptionsColumn.FixedWidth = true;
        colSensible.Visible = true;
        colSensible.VisibleIndex = 2;
        colSensible.Width = 60;

        // Columnas técnicas: ocultas salvo con «Detalle técnico» marcado.
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.OptionsColumn.AllowEdit = false;
        colClave.Width = 220;

        colModulo.Caption = "Módulo de origen";
        colModulo.FieldName = "Modulo";
        colModulo.Name = "colModulo";
        colModulo.OptionsColumn.AllowEdit = false;
        colModulo.Width = 130;

        colSinSupervisor.Caption = "No admite autorización de supervisor";
        colSinSupervisor.FieldName = "SinSupervisor";
        colSinSupervisor.Name = "colSinSupervisor";
        colSinSupervisor.OptionsColumn.AllowEdit = false;
        colSinSupervisor.Width = 230;

        // --- repositorios ---
        repoPermiso.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo));
        repoPermiso.Items.AddRange(new DevExpress.XtraEditors.Controls.ImageComboBoxItem[] {
        new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Según su puesto", "SegunPuesto", -1),
        new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Concedido", "Concedido", -1),
        new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Denegado", "Denegado", -1)});
        repoPermiso.Name = "repoPermiso";
        repoPermiso.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        repoPermiso.EditValueChanged += RepoPermiso_EditValueChanged;

        repoTexto.Name = "repoTexto";
        repoTexto.ScrollBars = ScrollBars.None;
        repoTexto.WordWrap = true;

        // --- árbol ---
        tree.Columns.AddRange(new TreeListColumn[] {
            colTexto, colPermiso, colOrigen, colConteo, colSensible, colClave, colModulo,
            colSinSupervisor});
        tree.Dock = DockStyle.Fill;
        tree.KeyFieldName = "Id";
        tree.Name = "tree";
        tree.OptionsBehavior.AllowIndeterminateCheckState = true;
        tree.OptionsBehavior.AllowRecursiveNodeChecking = false;
        tree.OptionsBehavior.AutoNodeHeight = true;
        tree.OptionsBehavior.Editable = false;
        tree.OptionsBehavior.EditorShowMode = TreeListEditorShowMode.MouseDown;
        tree.OptionsCustomization.AllowSort = false;
        tree.OptionsView.CheckBoxStyle = DefaultNodeCheckBoxStyle.Check;
        tree.OptionsView.ShowHorzLines = false;
        tree.OptionsView.ShowIndicator = false;
        tree.OptionsView.ShowVertLines = false;
        tree.ParentFieldName = "IdPadre";
        tree.RepositoryItems.AddRange(new RepositoryItem[] { repoPermiso, repoTexto });
        tree.RootValue = 0;
        tree.BeforeCheckNode += Tree_BeforeCheckNode;
        tree.AfterCheckNode += Tree_AfterCheckNode;
        tree.CellValueChanged += Tree_CellValueChanged;
        tree.FocusedNodeChanged += Tree_FocusedNodeChanged;
        tree.NodeCellStyle += Tree_NodeCellStyle;
        tree.ShowingEditor += Tree_ShowingEditor;

        // --- el propio control ---
        Controls.Add(tree);
        Controls.Add(lblLeyenda);
        Controls.Add(tlpBarra);
        Name = "PermisosPorAreaControl";
        Size = new Size(640, 420);

        tlpBarra.ResumeLayout(false);
        tlpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkDetalle.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkApagados.Properties).EndInit();
        flpAccionesArea.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)repoPermiso).EndInit();
        ((System.ComponentModel.ISupportInitialize)repoTexto).EndInit();
        ((System.ComponentModel.ISupportInitialize)tree).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

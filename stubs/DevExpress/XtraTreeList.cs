// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;
using System.Data;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
    /// <summary>Árbol con columnas: arma sus nodos del DataSource (KeyFieldName/ParentFieldName) y los muestra en un TreeView.</summary>
    public partial class TreeList : Control, ISupportInitialize
    {
        private readonly TreeView _arbol = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private object? _dataSource;
        private TreeListNode? _focusedNode;
        private int _actualizando;

        public TreeList()
        {
            Columns = new TreeListColumnCollection(this);
            Nodes = new TreeListNodes(this, null);
            Controls.Add(_arbol);
            _arbol.AfterSelect += (s, e) => FocusedNode = e.Node?.Tag as TreeListNode;
            _arbol.AfterCheck += (s, e) => { if (e.Action != TreeViewAction.Unknown && e.Node.Tag is TreeListNode n) MarcarDesdeVista(n, e.Node.Checked); };
            _arbol.DoubleClick += (s, e) => OnDoubleClick(e);
            _arbol.MouseDown += (s, e) => OnMouseDown(e);
            _arbol.KeyDown += (s, e) => OnKeyDown(e);
        }

        [DefaultValue(null)]
        public object? DataSource
        {
            get => _dataSource;
            set { _dataSource = value; RecargarNodos(); DataSourceChanged?.Invoke(this, EventArgs.Empty); }
        }

        public string KeyFieldName { get; set; } = "ID";
        public string ParentFieldName { get; set; } = "ParentID";
        public object? RootValue { get; set; } = 0;
        public TreeListColumnCollection Columns { get; }
        public TreeListNodes Nodes { get; }
        public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();
        public TreeListOptionsView OptionsView { get; } = new TreeListOptionsView();
        public TreeListOptionsBehavior OptionsBehavior { get; } = new TreeListOptionsBehavior();
        public TreeListOptionsSelection OptionsSelection { get; } = new TreeListOptionsSelection();
        public TreeListOptionsFind OptionsFind { get; } = new TreeListOptionsFind();
        public TreeListOptionsLayout OptionsLayout { get; } = new TreeListOptionsLayout();
        public TreeListOptionsCustomization OptionsCustomization { get; } = new TreeListOptionsCustomization();
        public TreeListOptionsPrint OptionsPrint { get; } = new TreeListOptionsPrint();
        public TreeListAppearanceCollection Appearance { get; } = new TreeListAppearanceCollection();
        public ScrollVisibility HorzScrollVisibility { get; set; }
        public ScrollVisibility VertScrollVisibility { get; set; }
        public int TreeLevelWidth { get; set; } = 18;
        public object? MenuManager { get; set; }
        public TreeListColumn? FocusedColumn { get; set; }
        public int TopVisibleNodeIndex { get; set; }
        public void ForceInitialize() { }
        /// <summary>
        /// PostEditor always returns true and posts nothing in this stub. In DevExpress it writes
        /// the value of the open in-place editor to the data source.
        /// </summary>
        public bool PostEditor() => true;
        /// <summary>
        /// This stub counts every node in tree order, including hidden nodes and nodes under
        /// collapsed parents. DevExpress counts only nodes that are shown, and returns -1 for a
        /// node hidden inside a collapsed parent.
        /// </summary>
        public int GetVisibleIndexByNode(TreeListNode? node) => node == null ? -1 : Todos(Nodes).ToList().IndexOf(node);

        public List<TreeListColumn> VisibleColumns => Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();

        /// <summary>Nodo enfocado; avisa con FocusedNodeChanged.</summary>
        public TreeListNode? FocusedNode
        {
            get => _focusedNode;
            set
            {
                if (value == _focusedNode) return;
                var previo = _focusedNode;
                _focusedNode = value;
                if (value?.Vista != null && _arbol.SelectedNode != value.Vista) _arbol.SelectedNode = value.Vista;
                FocusedNodeChanged?.Invoke(this, new FocusedNodeChangedEventArgs(previo, value));
            }
        }

        public event FocusedNodeChangedEventHandler? FocusedNodeChanged;
        public event GetCustomNodeCellStyleEventHandler? NodeCellStyle;
        public event CustomDrawNodeCellEventHandler? CustomDrawNodeCell;
        public event CustomDrawEmptyAreaEventHandler? CustomDrawEmptyArea;
        public event CheckNodeEventHandler? BeforeCheckNode;
        public event NodeEventHandler? AfterCheckNode;
        public event CellValueChangedEventHandler? CellValueChanged;
        public event CancelEventHandler? ShowingEditor;
        public event EventHandler? DataSourceChanged;
        public event EventHandler? NodesReloaded;
        public event ColumnChangedEventHandler? ColumnChanged;
        public event EventHandler? ColumnPositionChanged;

        public void BeginInit() { }
        public void EndInit() { }
        public void BeginUpdate() { _actualizando++; _arbol.BeginUpdate(); }
        public void EndUpdate() { if (_actualizando > 0) _actualizando--; _arbol.EndUpdate(); }
        public void BeginUnboundLoad() => BeginUpdate();
        public void EndUnboundLoad() => EndUpdate();
        public void BeginSort() { }
        public void EndSort() { }
        /// <summary>
        /// BestFitColumns does nothing in this stub. In DevExpress it resizes the columns to fit
        /// their content.
        /// </summary>
        public void BestFitColumns() { }
        /// <summary>Lista de las columnas para mostrar u ocultar cada una.</summary>
        public void ColumnsCustomization() => ElegirColumnas.Abrir(this, "Columnas", Columns.Where(c => c.OptionsColumn.ShowInCustomizationForm), c => c.GetCaption(), c => c.Visible, (c, v) => c.Visible = v);
        public void ExpandAll() => Recorrer(Nodes, n => n.Expanded = true);
        public void CollapseAll() => Recorrer(Nodes, n => n.Expanded = false);
        public void ExpandToLevel(int level) => Recorrer(Nodes, n => n.Expanded = n.Level < level);
        public void MakeNodeVisible(TreeListNode node) => node.Vista?.EnsureVisible();
        public void RefreshDataSource() => RecargarNodos();

        /// <summary>Guarda el orden, el ancho y la visibilidad de cada columna.</summary>
        public void SaveLayoutToStream(Stream stream)
            => DisposicionColumnas.Guardar(stream, Columns.Select(c => (c.Name, c.FieldName, c.VisibleIndex, c.Width)));

        /// <summary>Devuelve a cada columna del layout su orden, ancho y visibilidad.</summary>
        public void RestoreLayoutFromStream(Stream stream)
            => DisposicionColumnas.Restaurar(stream, Columns.ColumnByName, Columns.ColumnByFieldName, (c, indice, ancho) => { c.Width = ancho; c.VisibleIndex = indice; });

        /// <summary>Libro de Excel con las columnas visibles y un renglón por nodo visible, en el orden del árbol.</summary>
        public void ExportToXlsx(string filePath)
        {
            var columnas = VisibleColumns;
            var nodos = Todos(Nodes).Where(n => n.Visible).ToList();
            XtraGrid.Views.Base.ColumnView.EscribirXlsx(filePath, null, true, columnas.Select(c => (c.GetCaption(), c.Format.FormatString)).ToList(), nodos.Count,
                (h, c) => nodos[h].GetValue(columnas[c]), (h, c) => nodos[h].GetDisplayText(columnas[c]));
        }

        /// <summary>
        /// ExportToPdf writes no file in this stub. DevExpress writes the tree as a PDF document to
        /// the given path.
        /// </summary>
        public void ExportToPdf(string filePath) { }
        /// <summary>
        /// ShowRibbonPrintPreview, ShowPrintPreview and Print do nothing in this stub. In
        /// DevExpress they open a print preview window or send the tree to the printer.
        /// </summary>
        public void ShowRibbonPrintPreview() { }
        public void ShowPrintPreview() { }
        public void Print() { }

        /// <summary>Crea una columna visible por cada campo del origen.</summary>
        public void PopulateColumns()
        {
            Columns.Clear();
            foreach (PropertyDescriptor p in Campos())
                if (p.Name != KeyFieldName && p.Name != ParentFieldName)
                    Columns.Add(new TreeListColumn { FieldName = p.Name, Caption = p.DisplayName, Name = "col" + p.Name, Visible = true });
        }

        public TreeListNode AppendNode(object? nodeData, TreeListNode? parentNode)
        {
            var n = new TreeListNode(this, nodeData is object[] v ? v : null, null);
            (parentNode?.Nodes ?? Nodes).Add(n);
            return n;
        }

        public TreeListNode AppendNode(object? nodeData, int parentNodeId) => AppendNode(nodeData, FindNodeByID(parentNodeId));

        /// <summary>Nodo cuyo campo clave vale lo dado.</summary>
        public TreeListNode? FindNodeByKeyID(object? keyID)
            => Todos(Nodes).FirstOrDefault(n => Equals(n.GetValue(KeyFieldName)?.ToString(), keyID?.ToString()));

        public TreeListNode? FindNodeByID(int nodeID) => Todos(Nodes).FirstOrDefault(n => n.Id == nodeID);

        public TreeListNode? FindNodeByFieldValue(string fieldName, object? cellValue)
            => Todos(Nodes).FirstOrDefault(n => Equals(n.GetValue(fieldName), cellValue));

        public object? GetDataRecordByNode(TreeListNode? node) => node?.Registro;

        public TreeListHitInfo CalcHitInfo(Point pt)
        {
            var tn = _arbol.GetNodeAt(pt);
            // Column is never set here, and HitInfoType is only Cell or Empty. DevExpress also
            // tells which column was hit and whether the point lies on a header, an expand button,
            // the indicator and other parts.
            return new TreeListHitInfo { Node = tn?.Tag as TreeListNode, HitInfoType = tn != null ? HitInfoType.Cell : HitInfoType.Empty, MousePoint = pt };
        }

        public List<TreeListNode> GetNodeList() => Todos(Nodes).ToList();

        internal void AvisarValor(TreeListNode n, TreeListColumn? c, object? valor)
        {
            if (n.Vista != null) n.Vista.Text = TextoDeNodo(n);
            if (c != null) CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(c, n, valor));
        }

        internal void AvisarColumna(TreeListColumn c) => ColumnChanged?.Invoke(this, new ColumnChangedEventArgs(c));
        internal void AvisarPosicion() => ColumnPositionChanged?.Invoke(this, EventArgs.Empty);

        internal void MarcarDesdeVista(TreeListNode n, bool marcado)
        {
            var previo = marcado ? CheckState.Unchecked : CheckState.Checked;
            var e = new CheckNodeEventArgs(n, previo, marcado ? CheckState.Checked : CheckState.Unchecked);
            BeforeCheckNode?.Invoke(this, e);
            if (!e.CanCheck) { n.Vista!.Checked = previo == CheckState.Checked; return; }
            n.CheckState = e.State;
            AfterCheckNode?.Invoke(this, new NodeEventArgs(n));
        }

        /// <summary>
        /// Each node shows only one text, the value of the first visible column, in a plain
        /// TreeView. The DevExpress TreeList draws every visible column as a separate cell under
        /// column headers.
        /// </summary>
        internal string TextoDeNodo(TreeListNode n)
        {
            var c = VisibleColumns.FirstOrDefault();
            return c == null ? string.Empty : Convert.ToString(n.GetValue(c)) ?? string.Empty;
        }

        /// <summary>Arma los nodos: cada fila cuelga de la fila cuya clave es su ParentFieldName; las que no tienen padre van a la raíz.</summary>
        private void RecargarNodos()
        {
            Nodes.Clear();
            _focusedNode = null;
            var lista = Lista();
            if (lista != null)
            {
                var filas = lista.Cast<object>().ToList();
                var porClave = new Dictionary<string, TreeListNode>();
                var nodos = filas.Select(f => new TreeListNode(this, null, f)).ToList();
                foreach (var n in nodos)
                {
                    var k = Convert.ToString(n.GetValue(KeyFieldName));
                    if (k != null && !porClave.ContainsKey(k)) porClave[k] = n;
                }
                foreach (var n in nodos)
                {
                    var p = Convert.ToString(n.GetValue(ParentFieldName));
                    if (p != null && porClave.TryGetValue(p, out var padre) && padre != n) padre.Nodes.Add(n);
                    else Nodes.Add(n);
                }
            }
            NodesReloaded?.Invoke(this, EventArgs.Empty);
            FocusedNode = Nodes.FirstOrDefault();
        }

        internal IList? Lista() => XtraGrid.GridControl.ListaDe(_dataSource, string.Empty);

        private PropertyDescriptorCollection Campos()
        {
            var lista = Lista();
            if (lista is ITypedList tl) return tl.GetItemProperties(null);
            return lista != null && lista.Count > 0 && lista[0] != null ? TypeDescriptor.GetProperties(lista[0]!) : new PropertyDescriptorCollection(null);
        }

        internal TreeNodeCollection VistaRaiz => _arbol.Nodes;
        internal bool ConCasillas => OptionsView.ShowCheckBoxes;

        private static IEnumerable<TreeListNode> Todos(TreeListNodes nodos) => nodos.SelectMany(n => new[] { n }.Concat(Todos(n.Nodes)));
        private static void Recorrer(TreeListNodes nodos, Action<TreeListNode> a) { foreach (var n in Todos(nodos).ToList()) a(n); }
    }

    public partial class TreeListOptionsView
    {
        public bool ShowIndicator { get; set; } = true;
        public bool ShowHorzLines { get; set; } = true;
        public bool ShowVertLines { get; set; } = true;
        public bool ShowColumns { get; set; } = true;
        public bool ShowSummaryFooter { get; set; }
        public bool ShowCheckBoxes { get; set; }
        public bool ShowRoot { get; set; } = true;
        public bool ShowButtons { get; set; } = true;
        public bool AutoWidth { get; set; } = true;
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
        public bool ShowAutoFilterRow { get; set; }
        public DefaultNodeCheckBoxStyle CheckBoxStyle { get; set; }
    }

    public partial class TreeListOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool PopulateServiceColumns { get; set; }
        public bool AllowIndeterminateCheckState { get; set; }
        public bool AllowRecursiveNodeChecking { get; set; }
        public bool AutoNodeHeight { get; set; } = true;
        public bool EnableFiltering { get; set; }
        public bool ExpandNodesOnIncrementalSearch { get; set; }
        public TreeListEditorShowMode EditorShowMode { get; set; }
    }

    public partial class TreeListOptionsSelection
    {
        public bool MultiSelect { get; set; }
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool EnableAppearanceFocusedRow { get; set; } = true;
        public bool InvertSelection { get; set; }
    }

    public partial class TreeListOptionsFind
    {
        public bool AllowFindPanel { get; set; } = true;
        public bool AlwaysVisible { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public XtraEditors.FindMode FindMode { get; set; }
    }

    public partial class TreeListOptionsLayout
    {
        public bool AddNewColumns { get; set; } = true;
        public bool RemoveOldColumns { get; set; } = true;
        public bool StoreAppearance { get; set; }
    }

    public partial class TreeListOptionsCustomization
    {
        public bool AllowSort { get; set; } = true;
        public bool AllowFilter { get; set; } = true;
        public bool AllowColumnMoving { get; set; } = true;
        public bool AllowColumnResizing { get; set; } = true;
    }

    public partial class TreeListOptionsPrint
    {
        public bool PrintAllNodes { get; set; }
        public bool PrintTree { get; set; } = true;
    }

    public partial class TreeListAppearanceCollection
    {
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject EvenRow { get; } = new AppearanceObject();
        public AppearanceObject OddRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedCell { get; } = new AppearanceObject();
        public AppearanceObject SelectedRow { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject FooterPanel { get; } = new AppearanceObject();
        public AppearanceObject Empty { get; } = new AppearanceObject();
    }

    /// <summary>Qué hay bajo un punto del árbol.</summary>
    public partial class TreeListHitInfo
    {
        public TreeListNode? Node { get; set; }
        public TreeListColumn? Column { get; set; }
        public HitInfoType HitInfoType { get; set; }
        public Point MousePoint { get; set; }
        public bool InRow => Node != null;
        public bool InRowCell => Node != null && HitInfoType == HitInfoType.Cell;
    }

    public enum HitInfoType { None, Empty, Cell, Column, ColumnPanel, Button, RowIndicator, SummaryFooter, Row, BehindColumn, ColumnEdge, Caption, FilterPanel }
    public enum ScrollVisibility { Never, Always, Auto }
    public enum TreeListEditorShowMode { Default, MouseDown, MouseUp, Click, MouseDownFocused, DoubleClick }
    public enum DefaultNodeCheckBoxStyle { Default, Check, Radio }
    public enum SummaryItemType { Sum, Min, Max, Count, Average, Custom, None }

    public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);
    public delegate void GetCustomNodeCellStyleEventHandler(object sender, GetCustomNodeCellStyleEventArgs e);
    public delegate void CustomDrawNodeCellEventHandler(object sender, CustomDrawNodeCellEventArgs e);
    public delegate void CustomDrawEmptyAreaEventHandler(object sender, CustomDrawEmptyAreaEventArgs e);
    public delegate void CheckNodeEventHandler(object sender, CheckNodeEventArgs e);
    public delegate void NodeEventHandler(object sender, NodeEventArgs e);
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
    public delegate void ColumnChangedEventHandler(object sender, ColumnChangedEventArgs e);

    public partial class NodeEventArgs : EventArgs
    {
        public NodeEventArgs(TreeListNode? node) { Node = node!; }
        public TreeListNode Node { get; }
    }

    /// <summary>El nodo enfocado cambió de OldNode a Node.</summary>
    public partial class FocusedNodeChangedEventArgs : NodeEventArgs
    {
        public FocusedNodeChangedEventArgs(TreeListNode? oldNode, TreeListNode? node) : base(node) { OldNode = oldNode; }
        public TreeListNode? OldNode { get; }
    }

    /// <summary>Antes de marcar un nodo: se puede cambiar el estado o impedirlo.</summary>
    public partial class CheckNodeEventArgs : NodeEventArgs
    {
        public CheckNodeEventArgs(TreeListNode node, CheckState prevState, CheckState state) : base(node)
        {
            PrevState = prevState;
            State = state;
        }

        public CheckState PrevState { get; }
        public CheckState State { get; set; }
        public bool CanCheck { get; set; } = true;
    }

    public partial class GetCustomNodeCellStyleEventArgs : NodeEventArgs
    {
        public GetCustomNodeCellStyleEventArgs(TreeListColumn column, TreeListNode node, AppearanceObject appearance) : base(node)
        {
            Column = column;
            Appearance = appearance;
        }

        public TreeListColumn Column { get; }
        public AppearanceObject Appearance { get; }
    }

    public partial class CustomDrawNodeCellEventArgs : EventArgs
    {
        public CustomDrawNodeCellEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, TreeListColumn column, TreeListNode node, string cellText)
        {
            Cache = cache;
            Bounds = bounds;
            Appearance = appearance;
            Column = column;
            Node = node;
            CellText = cellText;
        }

        public GraphicsCache Cache { get; }
        public Graphics Graphics => Cache.Graphics;
        public Rectangle Bounds { get; }
        public AppearanceObject Appearance { get; }
        public TreeListColumn Column { get; }
        public TreeListNode Node { get; }
        public string CellText { get; set; }
        public object? CellValue => Node.GetValue(Column);
        public bool Handled { get; set; }
        /// <summary>
        /// DefaultDraw draws nothing in this stub. In DevExpress it paints the cell the default
        /// way.
        /// </summary>
        public void DefaultDraw() { }
    }

    public partial class CustomDrawEmptyAreaEventArgs : EventArgs
    {
        public CustomDrawEmptyAreaEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance)
        {
            Cache = cache;
            Bounds = bounds;
            Appearance = appearance;
        }

        public GraphicsCache Cache { get; }
        public Graphics Graphics => Cache.Graphics;
        public Rectangle Bounds { get; }
        public AppearanceObject Appearance { get; }
        public bool Handled { get; set; }
    }

    public partial class CellValueChangedEventArgs : NodeEventArgs
    {
        public CellValueChangedEventArgs(TreeListColumn column, TreeListNode node, object? value) : base(node)
        {
            Column = column;
            Value = value;
        }

        public TreeListColumn Column { get; }
        public object? Value { get; }
    }

    public partial class ColumnChangedEventArgs : EventArgs
    {
        public ColumnChangedEventArgs(TreeListColumn column) { Column = column; }
        public TreeListColumn Column { get; }
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    /// <summary>Columna de un árbol.</summary>
    public partial class TreeListColumn : Component
    {
        private bool _visible;
        private int _visibleIndex = -1;

        public string Name { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public string ToolTip { get; set; } = string.Empty;
        public int Width { get; set; } = 50;
        public int MinWidth { get; set; } = 20;
        public FormatInfo Format { get; } = new FormatInfo();
        public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public RepositoryItem? ColumnEdit { get; set; }
        public SummaryItemType SummaryFooter { get; set; } = SummaryItemType.None;
        public string SummaryFooterStrFormat { get; set; } = string.Empty;
        public System.Windows.Forms.SortOrder SortOrder { get; set; }
        public int SortIndex { get; set; } = -1;
        /// <summary>
        /// GetHeaderBestWidth returns the current Width. DevExpress computes the width that the
        /// header caption needs.
        /// </summary>
        public int GetHeaderBestWidth() => Width;
        public TreeList? TreeList { get; internal set; }
        public int AbsoluteIndex => TreeList?.Columns.IndexOf(this) ?? -1;

        public bool Visible
        {
            get => _visible;
            set { _visible = value; if (value && _visibleIndex < 0) _visibleIndex = TreeList?.VisibleColumns.Count ?? 0; if (!value) _visibleIndex = -1; TreeList?.AvisarPosicion(); }
        }

        public int VisibleIndex
        {
            get => _visibleIndex;
            set { _visibleIndex = value < 0 ? -1 : value; _visible = value >= 0; TreeList?.AvisarPosicion(); }
        }

        public string GetCaption() => string.IsNullOrEmpty(Caption) ? FieldName : Caption;
        /// <summary>
        /// BestFit does nothing in this stub. In DevExpress it resizes the column to fit its
        /// content.
        /// </summary>
        public void BestFit() { }
    }

    public partial class TreeListOptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool AllowFocus { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool FixedWidth { get; set; }
        public bool ShowInCustomizationForm { get; set; } = true;
    }

    /// <summary>Columnas del árbol, por posición o por nombre de campo.</summary>
    public partial class TreeListColumnCollection : System.Collections.ObjectModel.Collection<TreeListColumn>
    {
        private readonly TreeList _tree;
        public TreeListColumnCollection(TreeList tree) { _tree = tree; }
        public TreeListColumn? this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
        public TreeListColumn? ColumnByFieldName(string fieldName) => this[fieldName];
        public TreeListColumn? ColumnByName(string name) => this.FirstOrDefault(c => c.Name == name);
        public void AddRange(TreeListColumn[] columns) { foreach (var c in columns) Add(c); }

        public TreeListColumn Add() { var c = new TreeListColumn(); Add(c); return c; }

        public TreeListColumn AddField(string fieldName)
        {
            var c = new TreeListColumn { FieldName = fieldName, Caption = fieldName };
            Add(c);
            return c;
        }

        public TreeListColumn AddVisible(string fieldName, string caption)
        {
            var c = AddField(fieldName);
            c.Caption = caption;
            c.Visible = true;
            return c;
        }

        protected override void InsertItem(int index, TreeListColumn item)
        {
            base.InsertItem(index, item);
            item.TreeList = _tree;
            _tree.AvisarColumna(item);
        }
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    /// <summary>Nodo del árbol: una fila del origen (o valores propios) con sus nodos hijos.</summary>
    public partial class TreeListNode
    {
        private static int _siguienteId;
        private readonly Dictionary<string, object?> _valores = new Dictionary<string, object?>();
        private readonly object?[]? _datos;
        private CheckState _checkState;
        private bool _expanded;

        internal TreeListNode(TreeList tree, object?[]? datos, object? registro)
        {
            TreeList = tree;
            _datos = datos;
            Registro = registro;
            Id = _siguienteId++;
            Nodes = new TreeListNodes(tree, this);
        }

        public TreeList TreeList { get; }
        internal object? Registro { get; }
        internal TreeNode? Vista { get; set; }
        public int Id { get; }
        public object? Tag { get; set; }
        public TreeListNodes Nodes { get; }
        public TreeListNode? ParentNode { get; internal set; }
        public int Level => ParentNode == null ? 0 : ParentNode.Level + 1;
        public bool HasChildren => Nodes.Count > 0;
        /// <summary>
        /// Setting Visible only stores the flag here, so the node's TreeView item stays on screen.
        /// In DevExpress a node whose Visible is false is not displayed.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool Selected { get; set; }
        public bool Focused => TreeList.FocusedNode == this;
        public object? this[object columnID] { get => GetValue(columnID); set => SetValue(columnID, value); }

        public bool Expanded
        {
            get => _expanded;
            set { _expanded = value; if (Vista != null) { if (value) Vista.Expand(); else Vista.Collapse(); } }
        }

        public CheckState CheckState
        {
            get => _checkState;
            set { _checkState = value; if (Vista != null) Vista.Checked = value == CheckState.Checked; }
        }

        public bool Checked { get => CheckState == CheckState.Checked; set => CheckState = value ? CheckState.Checked : CheckState.Unchecked; }

        /// <summary>Valor de una columna (TreeListColumn, nombre de campo o posición).</summary>
        public object? GetValue(object? columnID)
        {
            string campo = Campo(columnID);
            if (_valores.TryGetValue(campo, out var v)) return v;
            if (Registro is DataRowView drv) return drv.Row.Table.Columns.Contains(campo) ? drv[campo] : null;
            if (Registro != null) return TypeDescriptor.GetProperties(Registro).Find(campo, true)?.GetValue(Registro);
            if (_datos != null && columnID is TreeListColumn c && c.AbsoluteIndex >= 0 && c.AbsoluteIndex < _datos.Length) return _datos[c.AbsoluteIndex];
            if (_datos != null && columnID is int i && i >= 0 && i < _datos.Length) return _datos[i];
            return null;
        }

        public string GetDisplayText(object? columnID) => Convert.ToString(GetValue(columnID)) ?? string.Empty;

        /// <summary>Escribe el valor en el registro (o lo guarda en el nodo) y avisa con CellValueChanged.</summary>
        public void SetValue(object? columnID, object? value)
        {
            string campo = Campo(columnID);
            if (Registro is DataRowView drv && drv.Row.Table.Columns.Contains(campo)) drv[campo] = value ?? DBNull.Value;
            else if (Registro != null && TypeDescriptor.GetProperties(Registro).Find(campo, true) is PropertyDescriptor p) p.SetValue(Registro, value);
            else _valores[campo] = value;
            TreeList.AvisarValor(this, columnID as TreeListColumn ?? TreeList.Columns[campo], value);
        }

        public void ExpandAll() { Expanded = true; foreach (var n in Nodes) n.ExpandAll(); }
        public void CollapseAll() { Expanded = false; foreach (var n in Nodes) n.CollapseAll(); }

        private string Campo(object? columnID) => columnID switch
        {
            TreeListColumn c => c.FieldName,
            int i when i >= 0 && i < TreeList.Columns.Count => TreeList.Columns[i].FieldName,
            _ => Convert.ToString(columnID) ?? string.Empty,
        };
    }

    /// <summary>Nodos hijos de un nodo (o raíz del árbol); los refleja en el TreeView.</summary>
    public partial class TreeListNodes : IEnumerable<TreeListNode>
    {
        private readonly List<TreeListNode> _nodos = new List<TreeListNode>();
        private readonly TreeList _tree;
        private readonly TreeListNode? _padre;

        internal TreeListNodes(TreeList tree, TreeListNode? padre)
        {
            _tree = tree;
            _padre = padre;
        }

        public int Count => _nodos.Count;
        public TreeListNode this[int index] => _nodos[index];
        public TreeListNode? FirstNode => _nodos.FirstOrDefault();
        public TreeListNode? LastNode => _nodos.LastOrDefault();
        public TreeListNode? ParentNode => _padre;
        public TreeList TreeList => _tree;
        public int IndexOf(TreeListNode node) => _nodos.IndexOf(node);

        internal void Add(TreeListNode n)
        {
            n.ParentNode = _padre;
            _nodos.Add(n);
            var vista = new TreeNode(_tree.TextoDeNodo(n)) { Tag = n };
            n.Vista = vista;
            if (_padre == null) _tree.VistaRaiz.Add(vista);
            else _padre.Vista?.Nodes.Add(vista);
            foreach (var h in n.Nodes) if (h.Vista != null && h.Vista.Parent == null && h.Vista.TreeView == null) vista.Nodes.Add(h.Vista);
        }

        public void Remove(TreeListNode n)
        {
            _nodos.Remove(n);
            n.Vista?.Remove();
        }

        public void Clear()
        {
            _nodos.Clear();
            if (_padre?.Vista != null) _padre.Vista.Nodes.Clear();
            else if (_padre == null) _tree.VistaRaiz.Clear();
        }

        public IEnumerator<TreeListNode> GetEnumerator() => _nodos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _nodos.GetEnumerator();
    }
}

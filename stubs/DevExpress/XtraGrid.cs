// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid
{
    /// <summary>Rejilla: muestra las filas de su DataSource a través de las columnas visibles de su vista principal.
    /// Las dibuja una DataGridView interna en modo virtual.</summary>
    public partial class GridControl : Control, ISupportInitialize
    {
        public const int InvalidRowHandle = int.MinValue;
        public const int NewItemRowHandle = int.MinValue + 1;
        public const int AutoFilterRowHandle = int.MinValue + 2;

        internal readonly DataGridView Rejilla;
        /// <summary>Caja de búsqueda sobre la rejilla; se ve con OptionsFind.AlwaysVisible de la vista principal.</summary>
        internal readonly TextBox Buscador = new TextBox { Dock = DockStyle.Top, Visible = false };
        /// <summary>Línea bajo la rejilla con los resúmenes al pie; se ve con OptionsView.ShowFooter de la vista principal.</summary>
        internal readonly Label Pie = new Label { Dock = DockStyle.Bottom, Visible = false };
        private object? _dataSource;
        private string _dataMember = string.Empty;
        private BaseView? _mainView;

        public GridControl()
        {
            Rejilla = new DataGridView
            {
                Dock = DockStyle.Fill,
                VirtualMode = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            };
            Controls.Add(Rejilla);
            Controls.Add(Buscador);
            Controls.Add(Pie);
            Buscador.TextChanged += (s, e) => (MainView as ColumnView)?.ApplyFindFilter(Buscador.Text);
            Rejilla.Paint += (s, e) => (MainView as ColumnView)?.ActualizarPie();
            Rejilla.ColumnWidthChanged += (s, e) => (MainView as ColumnView)?.AnchoCambiado(e);
            Rejilla.CellValueNeeded += (s, e) => (MainView as ColumnView)?.ValorParaCelda(e);
            Rejilla.CellValuePushed += (s, e) => (MainView as ColumnView)?.ValorDesdeCelda(e);
            Rejilla.CellBeginEdit += (s, e) => (MainView as ColumnView)?.AntesDeEditar(e);
            Rejilla.CurrentCellChanged += (s, e) => (MainView as ColumnView)?.CeldaActualCambiada();
            Rejilla.SelectionChanged += (s, e) => (MainView as ColumnView)?.SeleccionDeRejillaCambiada();
            Rejilla.CellMouseClick += (s, e) => (MainView as ColumnView)?.ClicEnCelda(e);
            Rejilla.KeyDown += (s, e) => { OnKeyDown(e); (MainView as ColumnView)?.AlPresionarTecla(e); };
            Rejilla.KeyPress += (s, e) => { OnKeyPress(e); (MainView as ColumnView)?.AlTeclear(e); };
            Rejilla.MouseDown += (s, e) => { OnMouseDown(e); MainView?.AlRaton(e, 0); };
            Rejilla.MouseUp += (s, e) => { OnMouseUp(e); MainView?.AlRaton(e, 1); };
            Rejilla.Click += (s, e) => { OnClick(e); MainView?.AlRaton(e, 2); };
            Rejilla.DoubleClick += (s, e) => { OnDoubleClick(e); MainView?.AlRaton(e, 3); };
        }

        /// <summary>Origen de las filas: DataTable, DataView, DataSet (con DataMember), BindingSource o listas.</summary>
        [DefaultValue(null)]
        public object? DataSource
        {
            get => _dataSource;
            set
            {
                if (ReferenceEquals(_dataSource, value)) { RefreshDataSource(); return; }
                _dataSource = value;
                foreach (var v in Vistas()) v.OrigenCambiado();
                DataSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string DataMember
        {
            get => _dataMember;
            set { _dataMember = value ?? string.Empty; foreach (var v in Vistas()) v.OrigenCambiado(); }
        }

        /// <summary>Vista que muestra los datos; al asignarla queda ligada a esta rejilla.</summary>
        public BaseView? MainView
        {
            get => _mainView;
            set
            {
                _mainView = value;
                if (value == null) return;
                if (!ViewCollection.Contains(value)) ViewCollection.Add(value);
                if (value.GridControl != this) value.GridControl = this;
                else value.OrigenCambiado();
            }
        }

        public BaseView? FocusedView { get => MainView; set => MainView = value; }
        public BaseView? DefaultView => MainView;
        public ViewCollection ViewCollection { get; } = new ViewCollection();
        public ViewCollection Views => ViewCollection;
        public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();
        public object? MenuManager { get; set; }
        public bool UseEmbeddedNavigator { get; set; }
        public GridControlNavigator EmbeddedNavigator { get; } = new GridControlNavigator();
        public GridLevelTree LevelTree { get; } = new GridLevelTree();
        public bool ShowOnlyPredefinedDetails { get; set; }
        public DevExpress.Utils.ToolTipController? ToolTipController { get; set; }

        public event EventHandler? DataSourceChanged;
        public event ViewOperationEventHandler? ViewRegistered;

        public void BeginInit() { }
        public void EndInit() { MainView?.OrigenCambiado(); }
        public void ForceInitialize() { MainView?.OrigenCambiado(); }
        public void BeginUpdate() { }
        public void EndUpdate() { RefreshDataSource(); }

        /// <summary>Vuelve a leer las filas del origen en todas las vistas.</summary>
        public void RefreshDataSource()
        {
            foreach (var v in Vistas()) v.OrigenCambiado();
        }

        public BaseView? GetViewAt(Point pt) => MainView;

        public void ExportToXlsx(string filePath) => (MainView as ColumnView)?.ExportToXlsx(filePath);
        public void ExportToPdf(string filePath) => (MainView as ColumnView)?.ExportToPdf(filePath);
        public void ExportToXlsx(string filePath, DevExpress.XtraPrinting.XlsxExportOptions options)
            => (MainView as ColumnView)?.ExportarXlsx(filePath, options.SheetName, options.ShowGridLines);
        public void ExportToCsv(string filePath, DevExpress.XtraPrinting.CsvExportOptions options)
            => (MainView as ColumnView)?.ExportarCsv(filePath, options.Separator, options.Encoding, options.TextExportMode == DevExpress.XtraPrinting.TextExportMode.Value);
        public void ShowPrintPreview() { }
        public void ShowRibbonPrintPreview() { }
        public void Print() { }

        internal void AvisarVistaRegistrada(BaseView v) => ViewRegistered?.Invoke(this, new ViewOperationEventArgs(v));

        private IEnumerable<BaseView> Vistas() => ViewCollection.Where(v => v.GridControl == this);

        internal IList? ListaDeDatos() => ListaDe(_dataSource, _dataMember);

        /// <summary>Lista de filas de un origen (la vista por defecto de una tabla, la lista de un BindingSource...); también la
        /// de la tabla dinámica.</summary>
        internal static IList? ListaDe(object? ds, string dataMember)
        {
            if (ds is DataSet set)
                ds = !string.IsNullOrEmpty(dataMember) && set.Tables.Contains(dataMember) ? set.Tables[dataMember]
                    : set.Tables.Count > 0 ? set.Tables[0] : null;
            if (ds is DataTable t) return t.DefaultView;
            if (ds is IList l) return l;
            if (ds is IListSource ls) return ls.GetList();
            if (ds is IEnumerable e && ds is not string) return e.Cast<object>().ToList();
            return null;
        }
    }

    /// <summary>Vistas registradas en una rejilla.</summary>
    public partial class ViewCollection : List<BaseView>
    {
    }

    /// <summary>Navegador incrustado de la rejilla (no dibuja nada).</summary>
    public enum ColumnGroupInterval { Default = 0, Date = 2 }

    public partial class GridControlNavigator
    {
        public bool Visible { get; set; }
        public bool Enabled { get; set; } = true;
        public string TextStringFormat { get; set; } = string.Empty;
    }

    /// <summary>Árbol de niveles de detalle de la rejilla.</summary>
    public partial class GridLevelTree
    {
        public GridLevelNodeCollection Nodes { get; } = new GridLevelNodeCollection();
    }

    public partial class GridLevelNodeCollection : List<GridLevelNode>
    {
        /// <summary>Agrega el nivel de detalle de una relación con la vista que lo muestra.</summary>
        public GridLevelNode Add(string relationName, BaseView template)
        {
            var n = new GridLevelNode { RelationName = relationName, LevelTemplate = template };
            Add(n);
            return n;
        }
    }

    public partial class GridLevelNode
    {
        public string RelationName { get; set; } = string.Empty;
        public BaseView? LevelTemplate { get; set; }
        public GridLevelNodeCollection Nodes { get; } = new GridLevelNodeCollection();
    }

    /// <summary>Orden de una columna: por valor o por texto mostrado.</summary>
    public enum ColumnSortMode { Default, Value, DisplayText, Custom }
}

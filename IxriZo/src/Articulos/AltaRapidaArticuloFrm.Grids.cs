/*
 * Builds the in-memory tables behind the article form's four editing grids: volume price tiers,
 * equivalent barcodes, composite components and suppliers. It sets each grid's column captions,
 * order, formats and read-only states, and wires the events that recompute margins and composite
 * cost. InicializarGrids also creates the discount cap spin editor and a hidden kitchen note memo
 * at runtime. Before each lookup editor is attached, InicializarGrids calls
 * CargarCatalogoArticulosComponentes or CargarCatalogoProveedores, and the editor uses the table
 * that call fills as its DataSource. Both loaders query the database using column names resolved
 * through Col, and they return an empty catalog when the key columns can't be resolved.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Articulos;

public partial class AltaRapidaArticuloFrm : XtraForm
{
    // Los grids principales de la ficha se configuran aquí: columnas, formatos y ayudas.
    private void InicializarGrids()
    {
        // PopulateColumns below creates one grid column per DataColumn, so these field names must
        // match the ColumnByFieldName lookups that follow.
        _dtPrecios = new DataTable("Precios");
        _dtPrecios.Columns.Add("NivelPrecio", typeof(int));
        _dtPrecios.Columns.Add("Precio", typeof(decimal));
        _dtPrecios.Columns.Add("CantidadMinima", typeof(decimal));
        _dtPrecios.Columns.Add("Margen", typeof(decimal));
        _dtPrecios.Columns.Add("PrecioNeto", typeof(decimal));
        _dtPrecios.Columns.Add("MargenReal", typeof(decimal));
        _dtPrecios.Columns.Add("CostoConImpuestos", typeof(decimal));
        // Fila de base del volumen: no se muestra en la grilla.
        _dtPrecios.Columns.Add(COL_ES_BASE, typeof(bool)).DefaultValue = false;
        // With a default of false and nulls disallowed, every row holds a definite true or false,
        // so the "= False" view filter set further down decides visibility for all rows.
        _dtPrecios.Columns[COL_ES_BASE]!.AllowDBNull = false;

        // The table is bound before PopulateColumns so the view builds its columns from it,
        // including the base flag column that is hidden later.
        gridPreciosVolumen.DataSource = _dtPrecios;
        viewPreciosVolumen.OptionsView.ShowGroupPanel = false;
        viewPreciosVolumen.OptionsBehavior.Editable = true;
        // The new item row at the bottom lets the user append tiers, and each one goes through
        // viewPreciosVolumen_InitNewRow, attached below.
        viewPreciosVolumen.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        viewPreciosVolumen.PopulateColumns();

        // Ordenado por nivel de precio
        viewPreciosVolumen.SortInfo.Clear();
        // Columns["NivelPrecio"] exists only after PopulateColumns has run, so the sort must be
        // added after that call.
        viewPreciosVolumen.SortInfo.Add(viewPreciosVolumen.Columns["NivelPrecio"],
            DevExpress.Data.ColumnSortOrder.Ascending);

        // Every column block below checks for null because ColumnByFieldName returns null when no
        // column has that field name.
        var columna = viewPreciosVolumen.Columns.ColumnByFieldName("NivelPrecio");
        if (columna is not null)
        {
            columna.Caption = "Nivel";
            columna.Width = 64;
            // The blocks below set this visible order: Nivel 0, Desde cantidad 1, Precio de venta
            // 2, Con impuestos 3, Margen real 4, Calcular con margen 5, Costo con imp. 6. The base
            // flag column gets no index.
            columna.VisibleIndex = 0;
            // El nivel no se escribe a mano: es sólo lectura.
            columna.OptionsColumn.AllowEdit = false;
            // Setting both AllowEdit false and ReadOnly true keeps the in-place editor from
            // opening and the value from changing through the view.
            columna.OptionsColumn.ReadOnly = true;
            // Each appearance value takes effect only together with its matching Use flag, which
            // is why every color or font line is paired with one.
            columna.AppearanceCell.BackColor = Color.FromArgb(235, 245, 255);
            columna.AppearanceCell.Options.UseBackColor = true;
            columna.AppearanceCell.ForeColor = Color.DarkBlue;
            columna.AppearanceCell.Options.UseForeColor = true;
            columna.AppearanceCell.FontStyleDelta = FontStyle.Bold;
            columna.AppearanceCell.Options.UseFont = true;
        }

        var colPrecio = viewPreciosVolumen.Columns.ColumnByFieldName("Precio");
        if (colPrecio is not null)
        {
            colPrecio.Caption = "Precio de venta";
            colPrecio.Width = 105;
            // Precio stays editable, and N2 only rounds what is shown: the decimal column keeps
            // its full precision.
            colPrecio.VisibleIndex = 2;
            colPrecio.ToolTip = "Precio por unidad SIN impuestos: la caja le suma el IVA y el IEPS.";
            colPrecio.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPrecio.DisplayFormat.FormatString = "N2";
        }

        var colMargen = viewPreciosVolumen.Columns.ColumnByFieldName("Margen");
        if (colMargen is not null)
        {
            // Margen is an editable input. Like any edited cell, its changes raise
            // viewPreciosVolumen_CellValueChanged, which is attached further down.
            colMargen.Caption = "Calcular con margen %";
            colMargen.Width = 130;
            colMargen.VisibleIndex = 5;
            colMargen.ToolTip = "Teclee la utilidad sobre el último costo y el precio se calcula solo.";
            colMargen.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colMargen.DisplayFormat.FormatString = "N2";
        }

        var colNeto = viewPreciosVolumen.Columns.ColumnByFieldName("PrecioNeto");
        if (colNeto is not null)
        {
            colNeto.Caption = "Con impuestos";
            colNeto.Width = 90;
            colNeto.VisibleIndex = 3; // al lado del Precio de venta, no hasta el final
            colNeto.ToolTip = "Lo que paga el cliente por unidad: el precio de venta con su IVA y su IEPS.";
            // PrecioNeto is derived rather than typed, so it is locked the same way as Nivel.
            colNeto.OptionsColumn.AllowEdit = false;
            colNeto.OptionsColumn.ReadOnly = true;
            colNeto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colNeto.DisplayFormat.FormatString = "N2";
        }

        var colCostoImp = viewPreciosVolumen.Columns.ColumnByFieldName("CostoConImpuestos");
        if (colCostoImp is not null)
        {
            colCostoImp.Caption = "Costo con imp.";
            colCostoImp.Width = 100;
            colCostoImp.VisibleIndex = 6;
            colCostoImp.OptionsColumn.AllowEdit = false;
            colCostoImp.OptionsColumn.ReadOnly = true;
            colCostoImp.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // Cost is shown to four decimals (N4), while prices and margins use two.
            colCostoImp.DisplayFormat.FormatString = "N4";
            colCostoImp.ToolTip =
                "Lo que el proveedor cobra por unidad: el costo con su IVA encima." + Environment.NewLine
                + Environment.NewLine
                + "Es para conciliar contra su factura, NO para sacar el margen: el margen se mide contra el "
                + "costo SIN IVA -columna Margen Real %-, porque el IVA que se traslada al vender no es ingreso y "
                + "el que se paga al comprar se acredita. Restar este numero del precio neto daria un margen que "
                + "no existe." + Environment.NewLine + Environment.NewLine
                + "El IEPS SI esta dentro del costo: no se acredita, es costo.";
        }

        var colMargenReal = viewPreciosVolumen.Columns.ColumnByFieldName("MargenReal");
        if (colMargenReal is not null)
        {
            colMargenReal.Caption = "Margen real %";
            colMargenReal.Width = 95;
            colMargenReal.VisibleIndex = 4;
            // MargenReal is also derived and locked; its dark green text sets it apart from the
            // editable Margen column.
            colMargenReal.OptionsColumn.AllowEdit = false;
            colMargenReal.OptionsColumn.ReadOnly = true;
            colMargenReal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colMargenReal.DisplayFormat.FormatString = "N2";
            colMargenReal.AppearanceCell.ForeColor = Color.DarkGreen;
            colMargenReal.AppearanceCell.Options.UseForeColor = true;
        }

        var colCantidad = viewPreciosVolumen.Columns.ColumnByFieldName("CantidadMinima");
        if (colCantidad is not null)
        {
            colCantidad.Caption = "Desde cantidad";
            colCantidad.Width = 100;
            colCantidad.VisibleIndex = 1;
            colCantidad.ToolTip = "A partir de cuántas unidades aplica este precio.";
            colCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // The N4 format lets a minimum quantity show fractional amounts, for example 2.5000.
            colCantidad.DisplayFormat.FormatString = "N4";
        }

        var colBase = viewPreciosVolumen.Columns.ColumnByFieldName(COL_ES_BASE);
        if (colBase is not null)
        {
            // Besides hiding the flag column, it is left out of the customization form, so the
            // user can't bring it back into view.
            colBase.Visible = false;
            colBase.OptionsColumn.ShowInCustomizationForm = false;
        }

        // Rows whose COL_ES_BASE flag is true stay in _dtPrecios but are not displayed. With the
        // filter panel set to Never, the filter can't be seen or cleared.
        viewPreciosVolumen.ActiveFilterString = $"[{COL_ES_BASE}] = False";
        viewPreciosVolumen.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
        // El filtro es interno: se prohíbe también por el panel y la búsqueda rápida.
        viewPreciosVolumen.OptionsCustomization.AllowFilter = false;
        viewPreciosVolumen.OptionsFind.AllowFindPanel = false;
        viewPreciosVolumen.NewItemRowText = "Clic aquí para agregar un precio por cantidad";
        viewPreciosVolumen.OptionsView.ColumnHeaderAutoHeight = DevExpress.Utils.DefaultBoolean.True;
        // Combined with the header auto height option above, NoWrap keeps long captions such as
        // "Calcular con margen %" on a single line.
        viewPreciosVolumen.Appearance.HeaderPanel.TextOptions.WordWrap =
            DevExpress.Utils.WordWrap.NoWrap;
        viewPreciosVolumen.Appearance.HeaderPanel.Options.UseTextOptions = true;
        viewPreciosVolumen.OptionsView.ShowIndicator = false;

        // Removing each handler before adding it keeps a single subscription if InicializarGrids
        // runs more than once. Without the -=, a second call would fire every handler twice.
        viewPreciosVolumen.InitNewRow -= viewPreciosVolumen_InitNewRow;
        viewPreciosVolumen.InitNewRow += viewPreciosVolumen_InitNewRow;
        viewPreciosVolumen.CellValueChanged -= viewPreciosVolumen_CellValueChanged;
        viewPreciosVolumen.CellValueChanged += viewPreciosVolumen_CellValueChanged;

        // El margen depende del costo, del IVA y del IEPS: al cambiar cualquiera se recalcula.
        txtCosto.EditValueChanged -= ControlMargen_Changed;
        txtCosto.EditValueChanged += ControlMargen_Changed;
        txtIVA.EditValueChanged -= ControlMargen_Changed;
        txtIVA.EditValueChanged += ControlMargen_Changed;
        chkExento.CheckedChanged -= ControlMargen_Changed;
        chkExento.CheckedChanged += ControlMargen_Changed;
        // _txtIeps may be null. In that case only cost, IVA and the exempt check trigger
        // ControlMargen_Changed.
        if (_txtIeps is not null)
        {
            _txtIeps.EditValueChanged -= ControlMargen_Changed;
            _txtIeps.EditValueChanged += ControlMargen_Changed;
        }

        // Se oculta el grid de la lista de precios.
        gridPreciosLista.Visible = false;
        // Only the label texts change here. The list price grid is hidden, and the volume grid is
        // presented as the place for extra levels.
        lblListasPrecios.Text = "Lista de precios";
        lblPreciosVolumen.Text = "Más niveles de precio (por cantidad)";

        // Tope de descuento por artículo: el LabelControl y el SpinEdit se crean aquí.
        _lblDescuentoMaximo = new LabelControl
        {
            Text = "Descuento máximo (%):",
            Location = new Point(300, 20),
            AutoSizeMode = LabelAutoSizeMode.None,
            Size = new Size(150, 20),
        };
        // The spin editor sits at x 455, just right of the label, which starts at x 300 and is 150
        // wide.
        _spnDescuentoMaximo = new SpinEdit
        {
            Location = new Point(455, 17),
            Width = 100,
        };
        _spnDescuentoMaximo.Properties.MinValue = 0.00m;
        _spnDescuentoMaximo.Properties.MaxValue = 100.00m;
        // The range is 0 to 100 with decimals allowed, so a value such as 12.5 is valid.
        _spnDescuentoMaximo.Properties.IsFloatValue = true;
        _spnDescuentoMaximo.Properties.NullText = "Sin límite";
        _spnDescuentoMaximo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnDescuentoMaximo.Properties.DisplayFormat.FormatString = "N2";
        // A null EditValue shows "Sin límite", so the empty state stays distinct from an explicit
        // 0.
        _spnDescuentoMaximo.EditValue = null;
        // Both controls are added to tabPrecios at the fixed positions set above.
        tabPrecios.Controls.Add(_lblDescuentoMaximo);
        tabPrecios.Controls.Add(_spnDescuentoMaximo);

        // Nota de cocina del artículo: arranca oculta.
        _lblNotaPreparacion = new LabelControl
        {
            Text = "Nota para la cocina",
            AutoSizeMode = LabelAutoSizeMode.None,
            Size = new Size(150, 20),
            Visible = false
        };
        // MaxLength 500 caps the typed note. The memo and its label start hidden, and this method
        // gives them no location.
        _txtNotaPreparacion = new MemoEdit
        {
            Size = new Size(300, 44),
            Visible = false
        };
        _txtNotaPreparacion.Properties.MaxLength = 500;
        _txtNotaPreparacion.Properties.NullValuePrompt = "Solo la ve quien prepara el platillo";
        tabGeneral.Controls.Add(_lblNotaPreparacion);
        tabGeneral.Controls.Add(_txtNotaPreparacion);

        // Grid de códigos equivalentes
        _dtEquivalencias = new DataTable("Equivalencias");
        // IdArticuloEquivalente can stay DBNull, as in the seeded row below, while only the code
        // has been typed.
        _dtEquivalencias.Columns.Add("IdArticuloEquivalente", typeof(int));
        _dtEquivalencias.Columns.Add("CodigoEquivalente", typeof(string));
        _dtEquivalencias.Columns.Add("FactorConversion", typeof(decimal));
        _dtEquivalencias.Columns.Add("Activo", typeof(bool));

        gridEquivalencias.DataSource = _dtEquivalencias;
        viewEquivalencias.OptionsView.ShowGroupPanel = false;
        viewEquivalencias.OptionsView.ShowIndicator = false;
        viewEquivalencias.OptionsBehavior.Editable = true;
        viewEquivalencias.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        viewEquivalencias.PopulateColumns();

        // El Id no se muestra
        var colEquivalenciaIdEquivalente = viewEquivalencias.Columns.ColumnByFieldName("IdArticuloEquivalente");
        // The Id column is created by PopulateColumns but hidden, so it stays in the data without
        // being shown.
        if (colEquivalenciaIdEquivalente is not null)
        {
            colEquivalenciaIdEquivalente.Visible = false;
        }

        var colCodigoEquivalente = viewEquivalencias.Columns.ColumnByFieldName("CodigoEquivalente");
        if (colCodigoEquivalente is not null)
        {
            colCodigoEquivalente.Caption = "Código de barras";
            // The barcode column is set explicitly to visible, editable and first, so the code is
            // typed directly in the grid.
            colCodigoEquivalente.OptionsColumn.ReadOnly = false;
            colCodigoEquivalente.OptionsColumn.AllowEdit = true;
            colCodigoEquivalente.Visible = true;
            colCodigoEquivalente.VisibleIndex = 0;
            colCodigoEquivalente.Width = 180;
        }

        var colFactor = viewEquivalencias.Columns.ColumnByFieldName("FactorConversion");
        if (colFactor is not null)
        {
            colFactor.Caption = "Equivalencia";
            colFactor.VisibleIndex = 1;
            colFactor.Width = 90;
            colFactor.MinWidth = 84;
            colFactor.ToolTip = "Cuántas unidades de venta representa este código: 1 = una pieza; 24 = la caja de 24.";
            colFactor.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colFactor.DisplayFormat.FormatString = "N4";
        }

        var colActivo = viewEquivalencias.Columns.ColumnByFieldName("Activo");
        if (colActivo is not null)
        {
            colActivo.Caption = "Activo";
            colActivo.VisibleIndex = 2;
            colActivo.Width = 60;
            colActivo.MinWidth = 56;
        }

        // Values follow the column order id, code, factor, active. The seeded row is null, empty,
        // 1.0000 and true, so the grid opens with one row ready to fill in.
        _dtEquivalencias.Rows.Add(DBNull.Value, string.Empty, 1.0000m, true);

        // =====================
        // GRID DE ARTÍCULOS COMPUESTOS
        // =====================
        _dtComponentesCompuestos = new DataTable("ArticulosCompuestos");
        // The ColComponente column stores an article id: the lookup below uses IdArticulo as its
        // ValueMember.
        _dtComponentesCompuestos.Columns.Add(ColComponente, typeof(int));
        _dtComponentesCompuestos.Columns.Add("Cantidad", typeof(decimal));

        gridComponentesCompuestos.DataSource = _dtComponentesCompuestos;
        viewComponentesCompuestos.OptionsView.ShowGroupPanel = false;
        viewComponentesCompuestos.OptionsView.ShowIndicator = false;
        viewComponentesCompuestos.OptionsBehavior.Editable = true;
        viewComponentesCompuestos.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        viewComponentesCompuestos.PopulateColumns();

        // Catálogo de artículos candidatos a componente.
        CargarCatalogoArticulosComponentes();

        // picker stays null when the component column isn't found. ConfigurarCostoComponentes is
        // called with it either way.
        RepositoryItemSearchLookUpEdit? picker = null;

        var colComp = viewComponentesCompuestos.Columns.ColumnByFieldName(ColComponente);
        if (colComp is not null)
        {
            // El componente se elige y se muestra por su clave.
            colComp.Caption = "Clave";
            // The editor stores IdArticulo and shows Clave, searching the catalog that
            // CargarCatalogoArticulosComponentes has just filled.
            var pickerComponentes = new RepositoryItemSearchLookUpEdit
            {
                DataSource = _dtArticulosComponentes,
                ValueMember = "IdArticulo",
                DisplayMember = "Clave",
                NullText = "Seleccione...",
            };
            // The Descripción column is added only if at least one catalog row has a non-empty
            // description. The loader blanks descriptions that repeat the name, so a catalog where
            // every description equals its name gets only Clave and Nombre.
            var masDescripcion = _dtArticulosComponentes.AsEnumerable()
                .Any(r => !string.IsNullOrEmpty(r.Field<string?>("Descripcion")));
            var columnas = new List<DesplegableColumnasBusqueda.Columna>
            {
                new("Clave", "Clave", 140),
                new("Nombre", "Nombre", 320),
            };
            if (masDescripcion)
            {
                columnas.Add(new("Descripcion", "Descripción", 300));
            }

            // The search prompt matches the columns offered, and [.. columnas] spreads the list
            // into the array that Configurar takes.
            DesplegableColumnasBusqueda.Configurar(pickerComponentes,
                masDescripcion ? "Buscar por clave, nombre o descripción"
                               : "Buscar por clave o nombre",
                [.. columnas]);
            // The editor is registered in the grid's RepositoryItems and then assigned as the
            // column's in-place editor.
            gridComponentesCompuestos.RepositoryItems.Add(pickerComponentes);
            colComp.ColumnEdit = pickerComponentes;
            colComp.Width = 150;
            colComp.MinWidth = 110;
            picker = pickerComponentes;
        }

        var colCantidadComponente = viewComponentesCompuestos.Columns.ColumnByFieldName("Cantidad");
        if (colCantidadComponente is not null)
        {
            colCantidadComponente.Caption = "Cantidad";
            colCantidadComponente.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCantidadComponente.DisplayFormat.FormatString = "N4";
            colCantidadComponente.Width = 110;
        }

        // El costo del compuesto se recalcula al editar o quitar componentes.
        ConfigurarCostoComponentes(picker);
        // Cell edits and rows deleted from the table both call RecalcularCostoCompuestoUI, so the
        // shown cost follows additions, changes and removals.
        viewComponentesCompuestos.CellValueChanged += (_, _) => RecalcularCostoCompuestoUI();
        _dtComponentesCompuestos.RowDeleted += (_, _) => RecalcularCostoCompuestoUI();
        ConfigurarQuitarComponentes();

        // Fila vacía lista para captura, igual que en el grid de equivalencias.
        _dtComponentesCompuestos.Rows.Add(DBNull.Value, 1.0000m);

        // Grid de proveedores del artículo.
        _dtArticulosProveedor = new DataTable("ArticulosProveedor");
        _dtArticulosProveedor.Columns.Add("IdProveedor", typeof(int));
        _dtArticulosProveedor.Columns.Add("UltCosto", typeof(decimal));
        _dtArticulosProveedor.Columns.Add("TiemEntrega", typeof(int));

        gridArticulosProveedor.DataSource = _dtArticulosProveedor;
        viewArticulosProveedor.OptionsView.ShowGroupPanel = false;
        viewArticulosProveedor.OptionsView.ShowIndicator = false;
        viewArticulosProveedor.OptionsBehavior.Editable = true;
        viewArticulosProveedor.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        viewArticulosProveedor.PopulateColumns();

        // Catálogo de proveedores para el combo.
        CargarCatalogoProveedores();

        var colProveedor = viewArticulosProveedor.Columns.ColumnByFieldName("IdProveedor");
        if (colProveedor is not null)
        {
            colProveedor.Caption = "Proveedor";
            // The lookup stores IdProveedor and shows Display, which the loader builds as clave
            // plus nombre. TextEditStyle Standard allows typing in the box.
            var pickerProveedor = new RepositoryItemLookUpEdit
            {
                DataSource = _dtProveedores,
                ValueMember = "IdProveedor",
                DisplayMember = "Display",
                NullText = "Seleccione...",
                TextEditStyle = TextEditStyles.Standard,
            };
            DeclararColumnaUnica(pickerProveedor, "Display", 420);
            gridArticulosProveedor.RepositoryItems.Add(pickerProveedor);
            colProveedor.ColumnEdit = pickerProveedor;
            // The column is 520 wide, wider than the 420 passed to DeclararColumnaUnica.
            colProveedor.Width = 520;
        }

        var colUltCosto = viewArticulosProveedor.Columns.ColumnByFieldName("UltCosto");
        if (colUltCosto is not null)
        {
            colUltCosto.Caption = "Costo";
            // UltCosto is kept per supplier, so the same article can carry a different cost in
            // each row.
            colUltCosto.ToolTip = "Lo que cuesta el artículo con ESE proveedor. Es el costo con el que arranca la línea "
                + "al comprarle a él, y cada compra lo actualiza con lo que de verdad se pagó.";
            colUltCosto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colUltCosto.DisplayFormat.FormatString = "N2";
        }

        var colTiempo = viewArticulosProveedor.Columns.ColumnByFieldName("TiemEntrega");
        if (colTiempo is not null)
        {
            // TiemEntrega is an int column, and its tooltip describes it as days.
            colTiempo.Caption = "Tiempo entrega";
            colTiempo.ToolTip = "Días que tarda ESE proveedor en surtir, para el sugerido de compra.";
        }

        // Fila vacía lista para captura, igual que en los grids de equivalentes y compuestos.
        _dtArticulosProveedor.Rows.Add(DBNull.Value, 0m, 0);
    }

    // Candidatos a componente de un compuesto. Si el catálogo no trae las columnas de Id y
    // clave, el combo queda vacío.
    private void CargarCatalogoArticulosComponentes()
    {
        // The id-to-name map is cleared before reloading, so ids from an earlier load don't
        // remain.
        _nombreComponente.Clear();
        _dtArticulosComponentes = new DataTable();
        _dtArticulosComponentes.Columns.Add("IdArticulo", typeof(int));
        _dtArticulosComponentes.Columns.Add("Clave", typeof(string));
        _dtArticulosComponentes.Columns.Add("Nombre", typeof(string));
        _dtArticulosComponentes.Columns.Add("Descripcion", typeof(string));
        // TextoBuscable receives the combined text that DesplegableColumnasBusqueda.TextoBuscable
        // builds from clave, nombre and descripcion.
        _dtArticulosComponentes.Columns.Add("TextoBuscable", typeof(string));

        // Col is given the known column set and a list of candidate spellings for each field. A
        // blank result is treated as that column being absent.
        var idColumn = Col(_colsArticulos, "IdArticulo", "id_articulo", "id");
        var claveColumn = Col(_colsArticulos, "Clave", "clave", "Codigo", "codigo");
        var nombreColumn = Col(_colsArticulos, "Nombre", "nombre");
        var descripcionColumn = Col(_colsArticulos, "Descripcion", "descripcion");
        // Without an id or clave column, the method returns and leaves the five-column table and
        // the name map empty.
        if (string.IsNullOrWhiteSpace(idColumn) || string.IsNullOrWhiteSpace(claveColumn))
        {
            return;
        }

        // Nombre es opcional en el esquema de esta instalación: a falta de la columna
        // cae a la Descripción, y si tampoco hay, a vacío.
        var nombreExpr = string.IsNullOrWhiteSpace(nombreColumn) ? "CAST('' AS NVARCHAR(300))" : $"ISNULL(CONVERT(NVARCHAR(300), [{nombreColumn}]), '')";
        // ISNULL turns null names and descriptions into empty strings in SQL, so the C# side only
        // has to trim them.
        var descripcionExpr = string.IsNullOrWhiteSpace(descripcionColumn) ? "CAST('' AS NVARCHAR(1000))" : $"ISNULL(CONVERT(NVARCHAR(1000), [{descripcionColumn}]), '')";

        // The using declarations dispose the command and connection when the method ends,
        // including after an early exit through an exception.
        using var connection = SqlConnectionFactory.OpenNew(nameof(CargarCatalogoArticulosComponentes));
        using var selectCommand = new SqlCommand(
            $"""

            SELECT [{idColumn}] AS IdArticulo,
                   CONVERT(NVARCHAR(100), [{claveColumn}]) AS Clave,
                   {nombreExpr} AS Nombre,
                   {descripcionExpr} AS Descripcion
            FROM Articulos
            """,
            connection);
        var data = new DataTable();
        // The whole Articulos table is read with no filter. Ordering happens in the DataView that
        // follows.
        new SqlDataAdapter(selectCommand).Fill(data);

        // Ordenado por clave.
        foreach (DataRowView vista in new DataView(data, string.Empty, "Clave", DataViewRowState.CurrentRows))
        {
            var row = vista.Row;
            // Rows with a null id are skipped, because Convert.ToInt32 throws on DBNull.
            if (row["IdArticulo"] == DBNull.Value)
            {
                continue;
            }

            var id = Convert.ToInt32(row["IdArticulo"]);
            // A DBNull clave turns into an empty string through ToString, then Trim removes
            // padding.
            var clave = row["Clave"]?.ToString()?.Trim() ?? string.Empty;
            var descripcion = row["Descripcion"]?.ToString()?.Trim() ?? string.Empty;
            var nombre = row["Nombre"]?.ToString()?.Trim() ?? string.Empty;
            // Sin nombre manda la descripción.
            if (nombre.Length == 0) { nombre = descripcion; }
            // Example: with nombre empty and descripcion "Caja", nombre becomes "Caja" and
            // descripcion is blanked. Likewise, "Tornillo" against "TORNILLO" blanks the
            // description, so it doesn't appear twice.
            if (string.Equals(descripcion, nombre, StringComparison.OrdinalIgnoreCase))
            {
                descripcion = string.Empty;
            }

            _dtArticulosComponentes.Rows.Add(id, clave, nombre, descripcion, DesplegableColumnasBusqueda.TextoBuscable(clave, nombre, descripcion));
            // The indexer overwrites, so when ids repeat, the last row in clave order sets the
            // name.
            _nombreComponente[id] = nombre;
        }
    }

    // Si la tabla no existe o no trae las columnas asumidas, el grid de proveedores queda
    // con un combo vacío.
    private void CargarCatalogoProveedores()
    {
        // A new table is built on each call. On an early return, the supplier combo gets an empty
        // table with these four columns.
        _dtProveedores = new DataTable();
        _dtProveedores.Columns.Add("IdProveedor", typeof(int));
        _dtProveedores.Columns.Add("Clave", typeof(string));
        _dtProveedores.Columns.Add("Nombre", typeof(string));
        _dtProveedores.Columns.Add("Display", typeof(string));

        var idColumn = Col(_colsProveedores, "IdProveedor", "id_proveedor", "id");
        var claveColumn = Col(_colsProveedores, "Clave", "clave", "Codigo", "codigo");
        var nombreColumn = Col(_colsProveedores, "Nombre", "nombre", "RazonSocial", "razon_social");
        var activoColumn = Col(_colsProveedores, "Activo", "activo");
        // Id and name columns are required, and so is a Proveedores table according to
        // TablaExiste. Clave and Activo are optional.
        if (string.IsNullOrWhiteSpace(idColumn) || string.IsNullOrWhiteSpace(nombreColumn) || !TablaExiste("Proveedores", null))
        {
            return;
        }

        // Solo proveedores activos, ordenados por nombre.
        var claveExpr = string.IsNullOrWhiteSpace(claveColumn) ? "CAST('' AS NVARCHAR(100))" : $"ISNULL(CONVERT(NVARCHAR(100), [{claveColumn}]), '')";
        // ISNULL(..., 1) treats a null active flag as active. Without an Activo column, no rows
        // are filtered out.
        var whereActivo = string.IsNullOrWhiteSpace(activoColumn) ? string.Empty : $"WHERE ISNULL([{activoColumn}], 1) = 1";
        using var connection = SqlConnectionFactory.OpenNew(nameof(CargarCatalogoProveedores));
        using var selectCommand = new SqlCommand(
            $"""

            SELECT [{idColumn}] AS IdProveedor,
                   {claveExpr} AS Clave,
                   CONVERT(NVARCHAR(250), [{nombreColumn}]) AS Nombre
            FROM Proveedores
            {whereActivo}
            ORDER BY [{nombreColumn}]
            """,
            connection);
        // The rows arrive already in name order from the query's ORDER BY and are appended in that
        // order.
        var data = new DataTable();
        new SqlDataAdapter(selectCommand).Fill(data);

        foreach (DataRow row in data.Rows)
        {
            // Null ids are skipped here as well, for the same reason as in the article loader.
            if (row["IdProveedor"] == DBNull.Value)
            {
                continue;
            }

            var id = Convert.ToInt32(row["IdProveedor"]);
            var clave = row["Clave"]?.ToString()?.Trim() ?? string.Empty;
            var nombre = row["Nombre"]?.ToString()?.Trim() ?? string.Empty;
            // Example: clave "P01" and nombre "Ferretería" give "P01 - Ferretería". A blank clave
            // gives just "Ferretería".
            var display = string.IsNullOrWhiteSpace(clave) ? nombre : $"{clave} - {nombre}";

            _dtProveedores.Rows.Add(id, clave, nombre, display);
        }
    }
}

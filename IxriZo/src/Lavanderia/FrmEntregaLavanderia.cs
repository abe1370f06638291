/*
 * Lists a store's pending laundry orders in an upper grid and shows the focused order's lines and
 * balance in a lower grid and a label. From there the user can move the order to a catalog status,
 * deliver it, collect payment, reprint its receipt or open its advances. On load the status lookup
 * is filled from active statuses, then Refrescar binds the orders and calls CargarDetalle. Focus
 * changes on the main view also run CargarDetalle. Each action reads the focused row through
 * IdEnFoco and SaldoEnFoco, does nothing on an id of 0, and ends by refreshing the list.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia;

/// <summary>
/// Entrega y seguimiento de las órdenes de lavandería.
/// </summary>
/// <remarks>
/// Los estatus a los que se mueve una orden salen del catálogo: basta con
/// que el estatus exista y esté activo para que aparezca aquí.
/// </remarks>
public class FrmEntregaLavanderia : XtraForm
{
    private IContainer? components = null;

    private SplitContainerControl _split = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private GridControl _gridDet = null!;
    private GridView _viewDet = null!;
    private FlowLayoutPanel _flpBarra = null!;
    private LabelControl _lblBuscar = null!;
    private TextEdit _txtBuscar = null!;
    private SimpleButton _btnBuscar = null!;
    private SimpleButton _btnVerPendientes = null!;
    private SimpleButton _btnRecibo = null!;
    private SimpleButton _btnAnticipos = null!;
    private FlowLayoutPanel _flpPie = null!;
    private LabelControl _lblCambiarA = null!;
    private LookUpEdit _lkpEstatus = null!;
    private SimpleButton _btnAplicar = null!;
    private SimpleButton _btnEntregar = null!;
    private SimpleButton _btnCobrar = null!;
    private LabelControl _lblResumen = null!;

    /// <summary>
    /// Table last returned by ObtenerPendientes. It starts empty so it is never null, and Refrescar
    /// replaces it on each call.
    /// </summary>
    private DataTable _ordenes = new DataTable();

    public FrmEntregaLavanderia()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it uses _view and _lblResumen, which exist only
        // once that method has created them.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Hands CargarDetalle to the helper together with the main view, in addition to the
        // FocusedRowChanged handler wired in InitializeComponent.
        GridViewHelper.ReforzarSeleccion(_view, CargarDetalle);
        _lblResumen.Appearance.Font      = TemaTouch.Fuente(10f, true);
        _lblResumen.Appearance.ForeColor = TemaTouch.AzulFuerte;
        _lblResumen.Appearance.Options.UseFont      = true;
        _lblResumen.Appearance.Options.UseForeColor = true;
    }

    private void FrmEntregaLavanderia_Load(object? sender, EventArgs e)
    {
        // The status lookup is filled before the first refresh, so Entregar and Aplicar have its
        // table by the time any order can be focused.
        CargarEstatus();
        Refrescar();
    }

    private void FrmEntregaLavanderia_KeyDown(object? sender, KeyEventArgs e)
    {
        // Works while any child control has focus because KeyPreview is set. SuppressKeyPress
        // keeps F10 from also reaching the focused control.
        if (e.KeyCode == Keys.F10)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            Entregar();
        }
    }

    #region BÚSQUEDA

    private void View_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
    {
        CargarDetalle();
    }

    private void TxtBuscar_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter starts a search; every other key is left for the text box.
        if (e.KeyCode != Keys.Enter) return;
        Refrescar();
        e.Handled = true;
    }

    private void BtnBuscar_Click(object? sender, EventArgs e) => Refrescar();

    private void BtnVerPendientes_Click(object? sender, EventArgs e)
    {
        // Clears the filter before refreshing, so the service receives an empty search string.
        _txtBuscar.Text = string.Empty;
        Refrescar();
    }

    private void BtnRecibo_Click(object? sender, EventArgs e) => ReimprimirRecibo();

    private void BtnAnticipos_Click(object? sender, EventArgs e) => VerAnticipos();

    private void BtnAplicar_Click(object? sender, EventArgs e) => Aplicar();

    private void BtnEntregar_Click(object? sender, EventArgs e) => Entregar();

    private void BtnCobrar_Click(object? sender, EventArgs e) => Cobrar();

    private void CargarEstatus()
    {
        // Only active statuses are requested, so an inactive one cannot be picked in the lookup or
        // found by Entregar.
        DataTable t = LavanderiaService.ObtenerEstatus(soloActivos: true);

        _lkpEstatus.Properties.DataSource    = t;
        _lkpEstatus.Properties.DisplayMember = "Nombre";
        _lkpEstatus.Properties.ValueMember   = "IdEstatus";
        // PopulateColumns followed by Clear leaves the drop-down with just the name column
        // captioned «Estatus», while IdEstatus stays the value member.
        _lkpEstatus.Properties.PopulateColumns();
        _lkpEstatus.Properties.Columns.Clear();
        _lkpEstatus.Properties.Columns.Add(
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Estatus"));
    }

    private void Refrescar()
    {
        try
        {
            // Re-queries with the current store and search text. Rebinding regenerates the view's
            // columns, so captions, widths and hidden fields are reapplied after every bind.
            _ordenes = LavanderiaService.ObtenerPendientes(Program.IdTienda,
                                                           _txtBuscar.Text);
            _grid.DataSource = _ordenes;

            Col("Folio",           "Folio",       110);
            Col("NombreCliente",   "Cliente",     190);
            Col("TelefonoCliente", "Teléfono",    110);
            Col("FechaRecepcion",  "Recibida",    110);
            Col("FechaPrometida",  "Prometida",   110);
            Col("Estatus",         "Estatus",     120);
            Col("Ubicacion",       "Ubicación",   110);
            Col("Total",           "Total",        90);
            Col("Anticipo",        "Anticipo",     90);
            Col("Saldo",           "Saldo",        90);

            // These fields stay in the table because the code still reads them: IdOrden in
            // IdEnFoco and EnfocarOrden, Vencida in PintarRenglon, FechaEntrega in CargarDetalle.
            foreach (string oculta in new[] { "IdOrden", "IdEstatus", "ColorEstatus",
                                              "EsExpress", "Vencida", "FechaEntrega" })
            {
                GridColumn? c = _view.Columns[oculta];
                if (c is not null) c.Visible = false;
            }

            // Reloads the detail so the lower grid and the label match whichever row is focused
            // after rebinding.
            CargarDetalle();
        }
        catch (Exception ex)
        {
            // On failure _ordenes and the grid keep their previous contents, because the
            // assignment is never reached.
            XtraMessageBox.Show("No se pudieron cargar las órdenes: " + ex.Message,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Col(string campo, string caption, int ancho)
    {
        GridColumn? c = _view.Columns[campo];
        // A field missing from the returned table is skipped rather than failing, so the column
        // list can include more fields than the query returns.
        if (c is null) return;

        c.Caption = caption;
        c.Width   = ancho;
        c.Visible = true;

        // Money columns get two decimals; 1234.5 shows as 1,234.50 under a culture that groups
        // with commas.
        if (campo is "Total" or "Anticipo" or "Saldo")
        {
            c.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "n2";
        }
    }

    private void PintarRenglon(object? sender, RowStyleEventArgs e)
    {
        // Negative handles are not data rows, so there is no Vencida value to read.
        if (e.RowHandle < 0) return;

        try
        {
            object? venc = _view.GetRowCellValue(e.RowHandle, "Vencida");
            // Convert.ToInt32 turns both 1 and true into 1, so either an integer or a boolean flag
            // marks the row. Any conversion error falls into the empty catch and only leaves the
            // row unpainted.
            if (venc is not null && venc != DBNull.Value && Convert.ToInt32(venc) == 1)
            {
                var (fondo, letra) = ColorSemantico.Suave(ColorSemantico.Malo);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = letra;
            }
        }
        catch { }
    }

    #endregion

    #region DETALLE Y MOVIMIENTOS

    private void CargarDetalle()
    {
        int idOrden = IdEnFoco();
        // With no order focused, the lower grid and the balance label are cleared instead of
        // showing a stale order.
        if (idOrden <= 0)
        {
            _gridDet.DataSource = null;
            _lblResumen.Text = string.Empty;
            return;
        }

        _gridDet.DataSource = LavanderiaService.ObtenerDetalle(idOrden);

        // «Capturado» es lo que se registró y «Se cobra» lo que se cobra;
        // se muestran en columnas distintas.
        var cols = new[]
        {
            ("Descripcion",       "Concepto",  260),
            ("CantidadCapturada", "Capturado", 100),
            ("Cantidad",          "Se cobra",  100),
            ("PrecioUnitario",    "Precio",     90),
            ("Importe",           "Importe",   100),
            ("Notas",             "Notas",     200),
        };
        foreach ((string campo, string caption, int ancho) in cols)
        {
            GridColumn? c = _viewDet.Columns[campo];
            // Captions are applied after binding; fields the detail query does not return are
            // skipped.
            if (c is null) continue;
            c.Caption = caption;
            c.Width   = ancho;
            c.Visible = true;
        }

        foreach (string oculta in new[] { "Linea", "EsRecargoExpress" })
        {
            GridColumn? c = _viewDet.Columns[oculta];
            if (c is not null) c.Visible = false;
        }

        // The label uses the grid row as loaded at the last refresh, and a null Saldo counts as 0.
        DataRow? orden = _view.GetDataRow(_view.FocusedRowHandle);
        if (orden is not null)
        {
            decimal saldo = orden["Saldo"] == DBNull.Value ? 0m
                          : Convert.ToDecimal(orden["Saldo"]);

            // Una orden ya entregada y con saldo se muestra como entregada sin cobrar.
            bool yaEntregada = orden.Table.Columns.Contains("FechaEntrega")
                            && orden["FechaEntrega"] != DBNull.Value;

            // A balance of 0 or less reads «Sin saldo pendiente». With a balance of 150, a row
            // whose FechaEntrega is set reads «Entregada sin cobrar» followed by 150 formatted as
            // currency with two decimals. Without a FechaEntrega it reads «Saldo por cobrar».
            _lblResumen.Text = saldo <= 0m
                ? "Sin saldo pendiente"
                : yaEntregada ? $"Entregada sin cobrar: {saldo:C2}"
                              : $"Saldo por cobrar: {saldo:C2}";
        }
    }

    /// <summary>
    /// Imprime el recibo de la orden elegida.
    /// </summary>
    private void ReimprimirRecibo()
    {
        int idOrden = IdEnFoco();
        if (idOrden <= 0)
        {
            XtraMessageBox.Show("Elija primero una orden de la lista.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Printing errors are caught and shown, so a printer failure does not close the form.
            new ReciboLavanderiaPrintService().Imprimir(idOrden, esReimpresion: true);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudo imprimir el recibo: " + ex.Message,
                                "Recibo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Saldo por cobrar de la orden elegida.</summary>
    private decimal SaldoEnFoco()
    {
        // Gives 0 when nothing is focused or Saldo is null. The movement calls receive that value
        // as the amount owed.
        if (_view.FocusedRowHandle < 0) return 0m;

        DataRow? f = _view.GetDataRow(_view.FocusedRowHandle);
        if (f is null || f["Saldo"] == DBNull.Value) return 0m;

        return Convert.ToDecimal(f["Saldo"]);
    }

    /// <summary>Id de la orden elegida, o 0 si no hay ninguna.</summary>
    private int IdEnFoco()
    {
        // Gives 0 when nothing is focused, the handle has no data row or IdOrden is null; callers
        // treat any value of 0 or less as no selection.
        if (_view.FocusedRowHandle < 0) return 0;

        DataRow? f = _view.GetDataRow(_view.FocusedRowHandle);
        if (f is null || f["IdOrden"] == DBNull.Value) return 0;

        return Convert.ToInt32(f["IdOrden"]);
    }

    /// <summary>
    /// Abre los anticipos de la orden elegida.
    /// </summary>
    private void VerAnticipos()
    {
        int idOrden = IdEnFoco();
        if (idOrden <= 0)
        {
            XtraMessageBox.Show("Elija primero una orden de la lista.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Modal dialog, disposed by the using declaration once it closes. The list is refreshed
        // whatever happened inside it.
        using var frm = new FrmAnticiposLavanderia(idOrden);
        frm.ShowDialog(this);

        // Se recarga la lista para reflejar los cambios hechos en los anticipos.
        Refrescar();
    }

    /// <summary>
    /// Cobra la orden en foco sin moverla de estatus.
    /// </summary>
    private void Cobrar()
    {
        int idOrden = IdEnFoco();
        if (idOrden <= 0)
        {
            XtraMessageBox.Show("Elija primero una orden de la lista.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The balance passed is the one loaded at the last refresh, not re-queried.
        MovimientoEstatusLavanderia.CobrarSinMover(this, idOrden, SaldoEnFoco());
        Refrescar();
    }

    /// <summary>
    /// Mueve la orden en foco al estatus elegido.
    /// </summary>
    private void Aplicar()
    {
        int idOrden = IdEnFoco();
        if (idOrden <= 0)
        {
            XtraMessageBox.Show("Elija primero una orden de la lista.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A null or DBNull EditValue means no status has been picked from the lookup.
        if (_lkpEstatus.EditValue is null || _lkpEstatus.EditValue == DBNull.Value)
        {
            XtraMessageBox.Show("Elija a qué estatus se mueve la orden.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        MovimientoEstatusLavanderia.Aplicar(this, idOrden,
                                            Convert.ToInt32(_lkpEstatus.EditValue),
                                            SaldoEnFoco());

        // Clearing the lookup means the next move needs an explicit new pick.
        _lkpEstatus.EditValue = null;
        Refrescar();
        // Rebinding can move the order to another row index, so focus is found again by id.
        EnfocarOrden(idOrden);
    }

    /// <summary>
    /// Entrega la orden en foco (F10).
    /// El estatus que la representa lo marca el Entregado del flujo, no el nombre.
    /// </summary>
    private void Entregar()
    {
        int idOrden = IdEnFoco();
        if (idOrden <= 0)
        {
            XtraMessageBox.Show("Busque la orden por folio, nombre o teléfono y "
                              + "selecciónela en la lista.", "Lavandería",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int idEntregado = 0;
        // Searches the status table loaded at form load rather than re-querying; the first active
        // row flagged EsEntregado wins. A missing or null Activo counts as active, and a missing
        // EsEntregado column means no match.
        if (_lkpEstatus.Properties.DataSource is DataTable st)
        {
            foreach (DataRow r in st.Rows)
            {
                if (r.Table.Columns.Contains("EsEntregado")
                    && r["EsEntregado"] != DBNull.Value
                    && Convert.ToBoolean(r["EsEntregado"])
                    // Un estatus inactivo ya no aparece en el Cambiar a; «Entregar»
                    // no debe seguir aplicándolo a pesar de estar marcado.
                    && (!r.Table.Columns.Contains("Activo")
                        || r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"])))
                {
                    idEntregado = Convert.ToInt32(r["IdEstatus"]);
                    break;
                }
            }
        }

        // Without a flagged status nothing is applied and the user is told where to set the flag.
        if (idEntregado <= 0)
        {
            XtraMessageBox.Show("No hay un estatus marcado como «Entregado». "
                              + "Márquelo en Lavandería → Catálogos → Estatus del flujo.",
                                "Lavandería", MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
            return;
        }

        // Asks for confirmation only when the grid shows more than one order. After a search that
        // leaves a single row, F10 delivers it at once. Folio and client fall back to blank text
        // if their columns are missing.
        if (_view.RowCount > 1)
        {
            DataRow? orden = _view.GetDataRow(_view.FocusedRowHandle);
            string folio   = orden?.Table.Columns.Contains("Folio") == true
                           ? orden["Folio"]?.ToString() ?? "" : "";
            string cliente = orden?.Table.Columns.Contains("NombreCliente") == true
                           ? orden["NombreCliente"]?.ToString() ?? "" : "";

            if (XtraMessageBox.Show($"¿Entregar la orden {folio} de {cliente}?",
                                    "Entregar",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;
        }

        // Delivery goes through the same movement call as a manual status change, only with the
        // flagged status id.
        MovimientoEstatusLavanderia.Aplicar(this, idOrden, idEntregado, SaldoEnFoco());

        _lkpEstatus.EditValue = null;
        Refrescar();
        EnfocarOrden(idOrden);
    }

    private void EnfocarOrden(int idOrden)
    {
        // Linear scan over the visible rows comparing IdOrden; the match is both focused and
        // selected so the two states agree.
        for (int i = 0; i < _view.RowCount; i++)
        {
            DataRow? f = _view.GetDataRow(i);
            if (f is not null && f["IdOrden"] != DBNull.Value
                && Convert.ToInt32(f["IdOrden"]) == idOrden)
            {
                _view.FocusedRowHandle = i;
                _view.ClearSelection();
                _view.SelectRow(i);
                return;
            }
        }

        // Si ya no está (se entregó y el filtro no la trae), se suelta la
        // selección. Forzar la fila 0 mostraría el detalle de otra orden
        // dando a entender que es la recién modificada.
        _view.FocusedRowHandle = GridControl.InvalidRowHandle;
        _view.ClearSelection();
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
        // Disposes the container when one exists, then lets the base form dispose its controls.
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each BeginInit and SuspendLayout at the top is paired with an EndInit and ResumeLayout at
    /// the end. Event handlers are wired here, and KeyPreview is set so F10 reaches the form. The
    /// fill-docked split is added before the top and bottom panels, so it is laid out last and
    /// takes only the space they leave.
    /// </summary>
    private void InitializeComponent()
    {
        _split = new SplitContainerControl();
        _grid = new GridControl();
        _view = new GridView();
        _gridDet = new GridControl();
        _viewDet = new GridView();
        _flpBarra = new FlowLayoutPanel();
        _lblBuscar = new LabelControl();
        _txtBuscar = new TextEdit();
        _btnBuscar = new SimpleButton();
        _btnVerPendientes = new SimpleButton();
        _btnRecibo = new SimpleButton();
        _btnAnticipos = new SimpleButton();
        _flpPie = new FlowLayoutPanel();
        _lblCambiarA = new LabelControl();
        _lkpEstatus = new LookUpEdit();
        _btnAplicar = new SimpleButton();
        _btnEntregar = new SimpleButton();
        _btnCobrar = new SimpleButton();
        _lblResumen = new LabelControl();
        ((ISupportInitialize)_split).BeginInit();
        ((ISupportInitialize)_split.Panel1).BeginInit();
        _split.Panel1.SuspendLayout();
        ((ISupportInitialize)_split.Panel2).BeginInit();
        _split.Panel2.SuspendLayout();
        _split.SuspendLayout();
        ((ISupportInitialize)_grid).BeginInit();
        ((ISupportInitialize)_view).BeginInit();
        ((ISupportInitialize)_gridDet).BeginInit();
        ((ISupportInitialize)_viewDet).BeginInit();
        _flpBarra.SuspendLayout();
        ((ISupportInitialize)_txtBuscar.Properties).BeginInit();
        _flpPie.SuspendLayout();
        ((ISupportInitialize)_lkpEstatus.Properties).BeginInit();
        SuspendLayout();
        //
        // _split
        //
        _split.Dock = DockStyle.Fill;
        _split.Horizontal = false;
        _split.Location = new Point(0, 40);
        _split.Name = "_split";
        _split.Panel1.Controls.Add(_grid);
        _split.Panel1.Text = "Panel1";
        _split.Panel2.Controls.Add(_gridDet);
        _split.Panel2.Text = "Panel2";
        _split.Size = new Size(1040, 552);
        _split.SplitterPosition = 340;
        _split.TabIndex = 1;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(0, 0);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(1040, 340);
        _grid.TabIndex = 0;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.RowStyle += PintarRenglon;
        _view.FocusedRowChanged += View_FocusedRowChanged;
        //
        // _gridDet
        //
        _gridDet.Dock = DockStyle.Fill;
        _gridDet.Location = new Point(0, 0);
        _gridDet.MainView = _viewDet;
        _gridDet.Name = "_gridDet";
        _gridDet.Size = new Size(1040, 202);
        _gridDet.TabIndex = 0;
        _gridDet.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewDet });
        //
        // _viewDet
        //
        _viewDet.GridControl = _gridDet;
        _viewDet.Name = "_viewDet";
        _viewDet.OptionsBehavior.Editable = false;
        _viewDet.OptionsView.ShowGroupPanel = false;
        //
        // _flpBarra
        //
        _flpBarra.AutoSize = true;
        _flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpBarra.Controls.Add(_lblBuscar);
        _flpBarra.Controls.Add(_txtBuscar);
        _flpBarra.Controls.Add(_btnBuscar);
        _flpBarra.Controls.Add(_btnVerPendientes);
        _flpBarra.Controls.Add(_btnRecibo);
        _flpBarra.Controls.Add(_btnAnticipos);
        _flpBarra.Dock = DockStyle.Top;
        _flpBarra.Location = new Point(0, 0);
        _flpBarra.Name = "_flpBarra";
        _flpBarra.Padding = new Padding(9, 6, 9, 3);
        _flpBarra.Size = new Size(1040, 40);
        _flpBarra.TabIndex = 0;
        //
        // _lblBuscar
        //
        _lblBuscar.AutoSizeMode = LabelAutoSizeMode.None;
        _lblBuscar.Margin = new Padding(3, 8, 3, 3);
        _lblBuscar.Name = "_lblBuscar";
        _lblBuscar.Size = new Size(150, 18);
        _lblBuscar.TabIndex = 10;
        _lblBuscar.Text = "Folio, nombre o teléfono";
        //
        // _txtBuscar
        //
        _txtBuscar.Margin = new Padding(3, 5, 5, 3);
        _txtBuscar.Name = "_txtBuscar";
        _txtBuscar.Size = new Size(240, 22);
        _txtBuscar.TabIndex = 0;
        _txtBuscar.KeyDown += TxtBuscar_KeyDown;
        //
        // _btnBuscar
        //
        _btnBuscar.Margin = new Padding(3, 4, 3, 3);
        _btnBuscar.Name = "_btnBuscar";
        _btnBuscar.Size = new Size(90, 25);
        _btnBuscar.TabIndex = 1;
        _btnBuscar.Text = "Buscar";
        _btnBuscar.Click += BtnBuscar_Click;
        //
        // _btnVerPendientes
        //
        _btnVerPendientes.Margin = new Padding(3, 4, 3, 3);
        _btnVerPendientes.Name = "_btnVerPendientes";
        _btnVerPendientes.Size = new Size(120, 25);
        _btnVerPendientes.TabIndex = 2;
        _btnVerPendientes.Text = "Ver pendientes";
        _btnVerPendientes.Click += BtnVerPendientes_Click;
        //
        // _btnRecibo
        //
        _btnRecibo.Margin = new Padding(3, 4, 3, 3);
        _btnRecibo.Name = "_btnRecibo";
        _btnRecibo.Size = new Size(140, 25);
        _btnRecibo.TabIndex = 3;
        _btnRecibo.Text = "Reimprimir recibo";
        _btnRecibo.Click += BtnRecibo_Click;
        //
        // _btnAnticipos
        //
        _btnAnticipos.Margin = new Padding(3, 4, 3, 3);
        _btnAnticipos.Name = "_btnAnticipos";
        _btnAnticipos.Size = new Size(100, 25);
        _btnAnticipos.TabIndex = 4;
        _btnAnticipos.Text = "Anticipos";
        _btnAnticipos.Click += BtnAnticipos_Click;
        //
        // _flpPie
        //
        _flpPie.AutoSize = true;
        _flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpPie.Controls.Add(_lblCambiarA);
        _flpPie.Controls.Add(_lkpEstatus);
        _flpPie.Controls.Add(_btnAplicar);
        _flpPie.Controls.Add(_btnEntregar);
        _flpPie.Controls.Add(_btnCobrar);
        _flpPie.Controls.Add(_lblResumen);
        _flpPie.Dock = DockStyle.Bottom;
        _flpPie.Location = new Point(0, 592);
        _flpPie.Name = "_flpPie";
        _flpPie.Padding = new Padding(9, 8, 9, 6);
        _flpPie.Size = new Size(1040, 48);
        _flpPie.TabIndex = 2;
        //
        // _lblCambiarA
        //
        _lblCambiarA.AutoSizeMode = LabelAutoSizeMode.None;
        _lblCambiarA.Margin = new Padding(3, 7, 3, 3);
        _lblCambiarA.Name = "_lblCambiarA";
        _lblCambiarA.Size = new Size(80, 18);
        _lblCambiarA.TabIndex = 10;
        _lblCambiarA.Text = "Cambiar a";
        //
        // _lkpEstatus
        //
        _lkpEstatus.Margin = new Padding(3, 5, 5, 3);
        _lkpEstatus.Name = "_lkpEstatus";
        _lkpEstatus.Properties.Buttons.AddRange(new EditorButton[]
        {
            new EditorButton(ButtonPredefines.Combo)
        });
        _lkpEstatus.Properties.NullText = "(elija el estatus)";
        _lkpEstatus.Size = new Size(200, 22);
        _lkpEstatus.TabIndex = 0;
        //
        // _btnAplicar
        //
        _btnAplicar.Margin = new Padding(3, 3, 3, 3);
        _btnAplicar.Name = "_btnAplicar";
        _btnAplicar.Size = new Size(100, 26);
        _btnAplicar.TabIndex = 1;
        _btnAplicar.Text = "Aplicar";
        _btnAplicar.Click += BtnAplicar_Click;
        //
        // _btnEntregar
        //
        _btnEntregar.Margin = new Padding(3, 3, 3, 3);
        _btnEntregar.Name = "_btnEntregar";
        _btnEntregar.Size = new Size(120, 26);
        _btnEntregar.TabIndex = 2;
        _btnEntregar.Text = "Entregar (F10)";
        _btnEntregar.Click += BtnEntregar_Click;
        //
        // _btnCobrar
        //
        _btnCobrar.Margin = new Padding(3, 3, 3, 3);
        _btnCobrar.Name = "_btnCobrar";
        _btnCobrar.Size = new Size(100, 26);
        _btnCobrar.TabIndex = 3;
        _btnCobrar.Text = "Cobrar";
        _btnCobrar.Click += BtnCobrar_Click;
        //
        // _lblResumen
        //
        _lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
        _lblResumen.Margin = new Padding(11, 7, 3, 3);
        _lblResumen.Name = "_lblResumen";
        _lblResumen.Size = new Size(460, 20);
        _lblResumen.TabIndex = 11;
        //
        // FrmEntregaLavanderia
        //
        ClientSize = new Size(1040, 640);
        Controls.Add(_split);
        Controls.Add(_flpPie);
        Controls.Add(_flpBarra);
        KeyPreview = true;
        Name = "FrmEntregaLavanderia";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Entrega y seguimiento";
        Load += FrmEntregaLavanderia_Load;
        KeyDown += FrmEntregaLavanderia_KeyDown;
        ((ISupportInitialize)_split.Panel1).EndInit();
        _split.Panel1.ResumeLayout(false);
        ((ISupportInitialize)_split.Panel2).EndInit();
        _split.Panel2.ResumeLayout(false);
        ((ISupportInitialize)_split).EndInit();
        _split.ResumeLayout(false);
        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        ((ISupportInitialize)_gridDet).EndInit();
        ((ISupportInitialize)_viewDet).EndInit();
        _flpBarra.ResumeLayout(false);
        ((ISupportInitialize)_txtBuscar.Properties).EndInit();
        _flpPie.ResumeLayout(false);
        ((ISupportInitialize)_lkpEstatus.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Shows one supplier's account statement in a window: a header with name and RFC, two cards with
 * current and overdue balance, a date range filter and a grid of movements. The Load handler sets
 * the range and calls CargarAsync, which the refresh button and a confirmed manual movement also
 * call. CargarAsync asks CuentasPorPagarService for the statement, keeps it in _edo, fills header
 * and cards, computes a running balance per row and binds the grid. Export and the manual-movement
 * dialog both read _edo, so export stays disabled until a load succeeds.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Estado de cuenta del proveedor: encabezado, saldo y movimientos con datos fiscales
/// y exportación a CSV.
/// </summary>
public sealed class FrmEstadoCuentaProveedor : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Estado de cuenta del proveedor";
    /// <summary>
    /// Supplier id fixed at construction; it goes to the service, to the manual-movement dialog and
    /// into every error context string.
    /// </summary>
    private readonly int _idProveedor;
    private readonly CuentasPorPagarService _svc;
    /// <summary>
    /// Last statement loaded. It is null before the first load, when the supplier was not found,
    /// and after a failed query.
    /// </summary>
    private EstadoCuentaProveedor? _edo;

    private System.ComponentModel.IContainer? components;
    private TableLayoutPanel tlpEncabezado = null!;
    private LabelControl lblNombre = null!;
    private LabelControl lblRfc = null!;
    private TableLayoutPanel tlpTarjetas = null!;
    private Panel pnlTarjetaSaldo = null!;
    private LabelControl lblSaldo = null!;
    private LabelControl lblSaldoTitulo = null!;
    private Panel pnlTarjetaVencido = null!;
    private LabelControl lblVencido = null!;
    private LabelControl lblVencidoTitulo = null!;
    private TableLayoutPanel tlpFiltros = null!;
    private LabelControl lblDesde = null!;
    private DateEdit dteDesde = null!;
    private LabelControl lblHasta = null!;
    private DateEdit dteHasta = null!;
    private SimpleButton btnActualizar = null!;
    private DevExpress.XtraGrid.GridControl grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView view = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colFecha = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colTipoDoc = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colFolio = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colCargo = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colAbono = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colSaldoAcumulado = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colMoneda = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colImporteMoneda = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colReferencia = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colUuid = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnExportar = null!;
    private SimpleButton btnMovimiento = null!;
    private SimpleButton btnCerrar = null!;

    /// <summary>
    /// InitializeComponent must run first because ConfigurarUi styles the controls it creates; no
    /// data is fetched here, loading starts in the Load handler.
    /// </summary>
    public FrmEstadoCuentaProveedor(int idProveedor, CuentasPorPagarService svc)
    {
        InitializeComponent();
        _idProveedor = idProveedor;
        _svc = svc;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // El encabezado lleva el azul fuerte de la marca con texto claro; las tarjetas
        // van sobre el color de panel. Los colores semánticos quedan para saldos y filas.
        tlpEncabezado.BackColor = TemaTouch.AzulFuerte;
        lblNombre.Appearance.ForeColor = Color.White;
        lblNombre.Appearance.Options.UseForeColor = true;
        lblRfc.Appearance.ForeColor = TemaTouch.TextoSobreAcento;
        lblRfc.Appearance.Options.UseForeColor = true;

        tlpTarjetas.BackColor = TemaTouch.Fondo;
        pnlTarjetaSaldo.BackColor = TemaTouch.Panel;
        pnlTarjetaVencido.BackColor = TemaTouch.Panel;
        foreach (var titulo in new[] { lblSaldoTitulo, lblVencidoTitulo })
        {
            titulo.Appearance.ForeColor = TemaTouch.TextoTenue;
            titulo.Appearance.Options.UseForeColor = true;
        }
        // Both cards show a dash in the neutral colour until the first query ends.
        Tarjetas("—", "—", ColorSemantico.Neutro);

        flpBotones.BackColor = TemaTouch.Fondo;
        // The alternate row colour takes effect only because EnableAppearanceEvenRow is turned on
        // for the view in InitializeComponent.
        view.Appearance.EvenRow.BackColor = TemaTouch.FilaAlterna;
        view.Appearance.EvenRow.Options.UseBackColor = true;
    }

    private async void FrmEstadoCuentaProveedor_Load(object? sender, EventArgs e)
    {
        // Rango inicial: del 1 de enero del año en curso hasta hoy, según la hora del sistema.
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        // The start is the first of January of the year read from the system clock; CargarAsync
        // later drops the time part of both ends.
        dteDesde.DateTime = new DateTime(hoy.Year, 1, 1);
        dteHasta.DateTime = hoy;
        await CargarAsync();
    }

    /// <summary>
    /// CargarAsync catches its own query errors and disables this button while it runs, so clicks
    /// during a query start nothing.
    /// </summary>
    private async void BtnActualizar_Click(object? sender, EventArgs e) => await CargarAsync();

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private async void BtnExportar_Click(object? sender, EventArgs e)
    {
        // A local copy is exported, so a reload that replaces _edo during the save does not change
        // the statement being written.
        var edo = _edo;
        if (edo is null)
        {
            XtraMessageBox.Show(this, "Primero consulte el estado de cuenta: todavía no hay nada que exportar.", "Exportar CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new FolderBrowserDialog
        {
            Description = "Elija la carpeta donde se guardará el archivo CSV",
            ShowNewFolderButton = true,
        };
        // Cancelling the folder dialog ends the export with no message.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var ruta = await _svc.ExportarEstadoCuentaExcelAsync(edo, dlg.SelectedPath);
            // The form may have been closed while the file was written; then nothing is shown.
            if (IsDisposed) return;
            XtraMessageBox.Show(this, "Archivo exportado:\n" + ruta, "Exportar CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) // exportar no puede tumbar la pantalla.
        {
            if (IsDisposed) return;
            Diagnostico.ErroresUi.Mostrar(this, "CuentasPorPagar.FrmEstadoCuentaProveedor.Exportar",
                "No se pudo exportar el estado de cuenta del proveedor a CSV.", ex,
                $"IdProveedor={_idProveedor}; carpeta={dlg.SelectedPath}");
        }
    }

    /// <summary>Registra bonificación, descuento, otros cargos/abonos, nota de débito o saldo inicial
    /// del proveedor.</summary>
    private async void BtnMovimiento_Click(object? sender, EventArgs e)
    {
        try
        {
            // The supplier name falls back to an empty string when _edo is null, so the dialog can
            // still open before any successful load.
            using var frm = new Cobranza.FrmMovimientoManual(true, _idProveedor, _edo?.NombreProveedor ?? string.Empty);
            // Only an OK result reloads, so the new movement shows up in the grid and in the
            // balances.
            if (frm.ShowDialog(this) == DialogResult.OK) await CargarAsync();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "CuentasPorPagar.FrmEstadoCuentaProveedor.Movimiento",
                "No se pudo abrir el registro del movimiento manual del proveedor.", ex, $"IdProveedor={_idProveedor}");
        }
    }

    /// <summary>Marco de 1 px en el color Separador: sobre el fondo las tarjetas se leen como paneles.</summary>
    private void Tarjeta_Paint(object? sender, PaintEventArgs e)
    {
        if (sender is not Control tarjeta) return;
        using var borde = new Pen(TemaTouch.Separador);
        // Width and height minus one keep the right and bottom edges inside the panel, since
        // DrawRectangle paints one pixel past the given size.
        e.Graphics.DrawRectangle(borde, 0, 0, tarjeta.Width - 1, tarjeta.Height - 1);
    }

    private void view_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // Rows that are not MovimientoProveedor keep the default drawing.
        if (view.GetRow(e.RowHandle) is not MovimientoProveedor mov) return;
        // Toda la fila de un documento vencido se resalta:
        // es lo primero que el usuario debe atender.
        if (mov.EsVencido)
        {
            e.Appearance.BackColor = ColorSemantico.AlertaSuave;
            e.Appearance.ForeColor = ColorSemantico.SobreAlerta;
        }
        // These run after the overdue colours, so on an overdue row a nonzero Cargo or Abono cell
        // keeps its own text colour while the alert background stays.
        if (e.Column.FieldName == "Cargo" && mov.Cargo > 0) e.Appearance.ForeColor = ColorSemantico.SobreMalo;
        if (e.Column.FieldName == "Abono" && mov.Abono > 0) e.Appearance.ForeColor = ColorSemantico.SobreBueno;
    }

    /// <summary>
    /// Genera y muestra el estado de cuenta del proveedor. Si el proveedor ya no existe
    /// se informa y se limpia la vista.
    /// </summary>
    private async Task CargarAsync()
    {
        // The lock is passed to the service, and its Restringido flag later adds a note to the RFC
        // line.
        var candado = CandadoCxP.Armar();
        // Refresh and export stay disabled while loading so no second query or export of a
        // half-loaded statement starts; the finally block turns them back on.
        btnActualizar.Enabled = false;
        btnExportar.Enabled = false;
        // Cursor de espera en todo el formulario mientras la consulta corre.
        UseWaitCursor = true;
        Tarjetas("Consultando…", "Consultando…", ColorSemantico.Neutro);
        try
        {
            _edo = await _svc.GenerarEstadoCuentaAsync(_idProveedor, candado,
                dteDesde.DateTime.Date, dteHasta.DateTime.Date);
            // El usuario pudo cerrar la ventana mientras la consulta corría: salir silencioso.
            if (IsDisposed) return;
            // Null means the supplier was not found; everything supplier-specific is cleared so
            // data from an earlier load does not linger on screen.
            if (_edo is null)
            {
                grid.DataSource = null;
                lblNombre.Text = string.Empty;
                lblRfc.Text = string.Empty;
                Tarjetas("—", "—", ColorSemantico.Neutro);
                Text = Titulo;
                XtraMessageBox.Show(this,
                    "No se encontró el proveedor en la base de datos; pudo haberse eliminado desde otra caja.\n\n" +
                    "Cierre esta ventana y vuelva a consultar la lista de proveedores.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            lblNombre.Text = _edo.NombreProveedor;
            lblRfc.Text = "RFC: " + _edo.RFC + (candado.Restringido ? "  ·  Solo los movimientos de sus tiendas" : "");
            // Both amounts use two-decimal currency format and the bad colour, even when they are
            // zero.
            Tarjetas(_edo.SaldoActual.ToString("C2"), _edo.SaldoVencido.ToString("C2"), ColorSemantico.Malo);
            Text = "Estado de cuenta — " + _edo.NombreProveedor;
            // Los saldos en otra moneda no se suman al saldo en pesos: se listan aparte,
            // en una sola línea junto al título de la tarjeta.
            var monedas = IxriZo.Proveedores.MonedaLibroProveedor.Texto(_edo.SaldosEnMoneda);
            // When there are no balances in other currencies the title stays plain and the tooltip
            // is emptied.
            lblSaldoTitulo.Text = monedas.Length > 0 ? "Saldo actual · " + monedas : "Saldo actual";
            lblSaldoTitulo.ToolTip = monedas.Length > 0 ? "Lo que se debe en otra moneda: " + monedas : string.Empty;

            // Solo si algún movimiento tiene monto en su moneda original.
            colImporteMoneda.Visible = _edo.Movimientos.Any(m => m.ImporteMoneda is not null);
            // The column starts hidden with no position, so it is placed right after Moneda each
            // time it is shown.
            if (colImporteMoneda.Visible) colImporteMoneda.VisibleIndex = colMoneda.VisibleIndex + 1;

            // Columna "Saldo acumulado" por fila: saldo anterior + cargos – abonos acumulados.
            decimal acum = _edo.SaldoAnterior;
            foreach (var m in _edo.Movimientos)
            {
                acum += m.Cargo - m.Abono;
                m.SaldoAcumulado = acum;
            }
            // Bound only after SaldoAcumulado is filled in, so the column never shows values from
            // an earlier pass.
            grid.DataSource = _edo.Movimientos;
            view.BestFitColumns();
        }
        catch (Exception ex) // la consulta no puede tumbar la pantalla.
        {
            if (IsDisposed) return;
            // Clearing _edo keeps export disabled and gives the movement dialog an empty name.
            _edo = null;
            grid.DataSource = null;
            Tarjetas("No se pudo consultar", "No se pudo consultar", ColorSemantico.Neutro);
            Diagnostico.ErroresUi.Mostrar(this, "CuentasPorPagar.FrmEstadoCuentaProveedor.Cargar",
                "No se pudo consultar el estado de cuenta del proveedor.", ex, $"IdProveedor={_idProveedor}");
        }
        finally
        {
            // Si el usuario ya cerró el formulario, sus controles no se tocan.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnActualizar.Enabled = true;
                btnExportar.Enabled = _edo is not null;
            }
        }
    }

    /// <summary>
    /// Writes both card values and gives them one shared colour; used for the placeholder, the
    /// loading state, errors and results.
    /// </summary>
    private void Tarjetas(string saldo, string vencido, Color color)
    {
        lblSaldo.Text = saldo;
        lblVencido.Text = vencido;
        foreach (var lbl in new[] { lblSaldo, lblVencido })
        {
            lbl.Appearance.ForeColor = color;
            lbl.Appearance.Options.UseForeColor = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The container is released only on a managed dispose; base.Dispose then handles the child
        // controls.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout. Docked controls are laid out from the last one added to the first, so the
    /// header ends up at the very top, then the cards, then the filters, with the buttons at the
    /// bottom and the grid, added first, filling the rest. Enter triggers Actualizar and Escape
    /// closes the form.
    /// </summary>
    private void InitializeComponent()
    {
        tlpEncabezado = new TableLayoutPanel();
        lblNombre = new LabelControl();
        lblRfc = new LabelControl();
        tlpTarjetas = new TableLayoutPanel();
        pnlTarjetaSaldo = new Panel();
        lblSaldo = new LabelControl();
        lblSaldoTitulo = new LabelControl();
        pnlTarjetaVencido = new Panel();
        lblVencido = new LabelControl();
        lblVencidoTitulo = new LabelControl();
        tlpFiltros = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dteDesde = new DateEdit();
        lblHasta = new LabelControl();
        dteHasta = new DateEdit();
        btnActualizar = new SimpleButton();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        colFecha = new DevExpress.XtraGrid.Columns.GridColumn();
        colTipoDoc = new DevExpress.XtraGrid.Columns.GridColumn();
        colFolio = new DevExpress.XtraGrid.Columns.GridColumn();
        colCargo = new DevExpress.XtraGrid.Columns.GridColumn();
        colAbono = new DevExpress.XtraGrid.Columns.GridColumn();
        colSaldoAcumulado = new DevExpress.XtraGrid.Columns.GridColumn();
        colMoneda = new DevExpress.XtraGrid.Columns.GridColumn();
        colImporteMoneda = new DevExpress.XtraGrid.Columns.GridColumn();
        colReferencia = new DevExpress.XtraGrid.Columns.GridColumn();
        colUuid = new DevExpress.XtraGrid.Columns.GridColumn();
        flpBotones = new FlowLayoutPanel();
        btnExportar = new SimpleButton();
        btnMovimiento = new SimpleButton();
        btnCerrar = new SimpleButton();
        tlpEncabezado.SuspendLayout();
        tlpTarjetas.SuspendLayout();
        pnlTarjetaSaldo.SuspendLayout();
        pnlTarjetaVencido.SuspendLayout();
        tlpFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpEncabezado
        //
        tlpEncabezado.ColumnCount = 1;
        tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpEncabezado.Controls.Add(lblNombre, 0, 0);
        tlpEncabezado.Controls.Add(lblRfc, 0, 1);
        tlpEncabezado.Dock = DockStyle.Top;
        tlpEncabezado.Name = "tlpEncabezado";
        tlpEncabezado.Padding = new Padding(10, 4, 10, 4);
        tlpEncabezado.RowCount = 2;
        tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        tlpEncabezado.Size = new Size(984, 60);
        tlpEncabezado.TabIndex = 4;
        //
        // lblNombre
        //
        lblNombre.Appearance.FontSizeDelta = 4;
        lblNombre.Appearance.FontStyleDelta = FontStyle.Bold;
        lblNombre.Appearance.Options.UseFont = true;
        lblNombre.Appearance.Options.UseTextOptions = true;
        lblNombre.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblNombre.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
        lblNombre.Dock = DockStyle.Fill;
        lblNombre.Margin = new Padding(3, 0, 3, 0);
        lblNombre.Name = "lblNombre";
        lblNombre.TabIndex = 0;
        //
        // lblRfc
        //
        lblRfc.Appearance.Options.UseTextOptions = true;
        lblRfc.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblRfc.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblRfc.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblRfc.AutoSizeMode = LabelAutoSizeMode.None;
        lblRfc.Dock = DockStyle.Fill;
        lblRfc.Margin = new Padding(3, 0, 3, 0);
        lblRfc.Name = "lblRfc";
        lblRfc.TabIndex = 1;
        //
        // tlpTarjetas
        //
        tlpTarjetas.ColumnCount = 3;
        tlpTarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 196F));
        tlpTarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 196F));
        tlpTarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpTarjetas.Controls.Add(pnlTarjetaSaldo, 0, 0);
        tlpTarjetas.Controls.Add(pnlTarjetaVencido, 1, 0);
        tlpTarjetas.Dock = DockStyle.Top;
        tlpTarjetas.Name = "tlpTarjetas";
        tlpTarjetas.Padding = new Padding(8, 5, 8, 5);
        tlpTarjetas.RowCount = 1;
        tlpTarjetas.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpTarjetas.Size = new Size(984, 62);
        tlpTarjetas.TabIndex = 3;
        //
        // pnlTarjetaSaldo
        //
        pnlTarjetaSaldo.Controls.Add(lblSaldo);
        pnlTarjetaSaldo.Controls.Add(lblSaldoTitulo);
        pnlTarjetaSaldo.Dock = DockStyle.Fill;
        pnlTarjetaSaldo.Margin = new Padding(2, 0, 10, 0);
        pnlTarjetaSaldo.Name = "pnlTarjetaSaldo";
        pnlTarjetaSaldo.Padding = new Padding(6, 3, 6, 3);
        pnlTarjetaSaldo.Size = new Size(184, 52);
        pnlTarjetaSaldo.TabIndex = 0;
        pnlTarjetaSaldo.Paint += Tarjeta_Paint;
        //
        // lblSaldo
        //
        lblSaldo.Appearance.FontSizeDelta = 2;
        lblSaldo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblSaldo.Appearance.Options.UseFont = true;
        lblSaldo.Appearance.Options.UseTextOptions = true;
        lblSaldo.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblSaldo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblSaldo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblSaldo.AutoSizeMode = LabelAutoSizeMode.None;
        lblSaldo.Dock = DockStyle.Fill;
        lblSaldo.Name = "lblSaldo";
        lblSaldo.Size = new Size(172, 28);
        lblSaldo.TabIndex = 1;
        lblSaldo.Text = "—";
        //
        // lblSaldoTitulo
        //
        lblSaldoTitulo.Appearance.FontSizeDelta = -1;
        lblSaldoTitulo.Appearance.Options.UseFont = true;
        lblSaldoTitulo.AutoSizeMode = LabelAutoSizeMode.None;
        lblSaldoTitulo.Dock = DockStyle.Top;
        lblSaldoTitulo.Name = "lblSaldoTitulo";
        lblSaldoTitulo.Size = new Size(172, 18);
        lblSaldoTitulo.TabIndex = 0;
        lblSaldoTitulo.Text = "Saldo actual";
        //
        // pnlTarjetaVencido
        //
        pnlTarjetaVencido.Controls.Add(lblVencido);
        pnlTarjetaVencido.Controls.Add(lblVencidoTitulo);
        pnlTarjetaVencido.Dock = DockStyle.Fill;
        pnlTarjetaVencido.Margin = new Padding(2, 0, 10, 0);
        pnlTarjetaVencido.Name = "pnlTarjetaVencido";
        pnlTarjetaVencido.Padding = new Padding(6, 3, 6, 3);
        pnlTarjetaVencido.Size = new Size(184, 52);
        pnlTarjetaVencido.TabIndex = 1;
        pnlTarjetaVencido.Paint += Tarjeta_Paint;
        //
        // lblVencido
        //
        lblVencido.Appearance.FontSizeDelta = 2;
        lblVencido.Appearance.FontStyleDelta = FontStyle.Bold;
        lblVencido.Appearance.Options.UseFont = true;
        lblVencido.Appearance.Options.UseTextOptions = true;
        lblVencido.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblVencido.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblVencido.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblVencido.AutoSizeMode = LabelAutoSizeMode.None;
        lblVencido.Dock = DockStyle.Fill;
        lblVencido.Name = "lblVencido";
        lblVencido.Size = new Size(172, 28);
        lblVencido.TabIndex = 1;
        lblVencido.Text = "—";
        //
        // lblVencidoTitulo
        //
        lblVencidoTitulo.Appearance.FontSizeDelta = -1;
        lblVencidoTitulo.Appearance.Options.UseFont = true;
        lblVencidoTitulo.AutoSizeMode = LabelAutoSizeMode.None;
        lblVencidoTitulo.Dock = DockStyle.Top;
        lblVencidoTitulo.Name = "lblVencidoTitulo";
        lblVencidoTitulo.Size = new Size(172, 18);
        lblVencidoTitulo.TabIndex = 0;
        lblVencidoTitulo.Text = "Saldo vencido";
        //
        // tlpFiltros
        //
        tlpFiltros.ColumnCount = 6;
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
        tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpFiltros.Controls.Add(lblDesde, 0, 0);
        tlpFiltros.Controls.Add(dteDesde, 1, 0);
        tlpFiltros.Controls.Add(lblHasta, 2, 0);
        tlpFiltros.Controls.Add(dteHasta, 3, 0);
        tlpFiltros.Controls.Add(btnActualizar, 4, 0);
        tlpFiltros.Dock = DockStyle.Top;
        tlpFiltros.Name = "tlpFiltros";
        tlpFiltros.Padding = new Padding(6, 3, 6, 3);
        tlpFiltros.RowCount = 1;
        tlpFiltros.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpFiltros.Size = new Size(984, 40);
        tlpFiltros.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Anchor = AnchorStyles.Left;
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        //
        // dteDesde
        //
        dteDesde.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        dteDesde.EditValue = null;
        dteDesde.Name = "dteDesde";
        dteDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        dteDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        dteDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dteDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dteDesde.Size = new Size(120, 20);
        dteDesde.TabIndex = 1;
        //
        // lblHasta
        //
        lblHasta.Anchor = AnchorStyles.Left;
        lblHasta.Margin = new Padding(12, 3, 3, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 2;
        lblHasta.Text = "Hasta:";
        //
        // dteHasta
        //
        dteHasta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        dteHasta.EditValue = null;
        dteHasta.Name = "dteHasta";
        dteHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        dteHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        dteHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dteHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dteHasta.Size = new Size(120, 20);
        dteHasta.TabIndex = 3;
        //
        // btnActualizar
        //
        btnActualizar.Anchor = AnchorStyles.Left;
        btnActualizar.Margin = new Padding(12, 3, 3, 3);
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new Size(100, 28);
        btnActualizar.TabIndex = 4;
        btnActualizar.Text = "Actualizar";
        btnActualizar.Click += BtnActualizar_Click;
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            colFecha, colTipoDoc, colFolio, colCargo, colAbono, colSaldoAcumulado,
            colMoneda, colImporteMoneda, colReferencia, colUuid});
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ColumnAutoWidth = false;
        view.OptionsView.EnableAppearanceEvenRow = true;
        view.OptionsView.ShowGroupPanel = false;
        view.RowHeight = 22;
        view.CustomDrawCell += view_CustomDrawCell;
        //
        // colFecha
        //
        colFecha.Caption = "Fecha";
        colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
        colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        colFecha.FieldName = "Fecha";
        colFecha.Name = "colFecha";
        colFecha.Visible = true;
        colFecha.VisibleIndex = 0;
        colFecha.Width = 80;
        //
        // colTipoDoc
        //
        colTipoDoc.Caption = "Tipo";
        colTipoDoc.FieldName = "TipoDoc";
        colTipoDoc.Name = "colTipoDoc";
        colTipoDoc.Visible = true;
        colTipoDoc.VisibleIndex = 1;
        colTipoDoc.Width = 70;
        //
        // colFolio
        //
        colFolio.Caption = "Folio";
        colFolio.FieldName = "Folio";
        colFolio.Name = "colFolio";
        colFolio.Visible = true;
        colFolio.VisibleIndex = 2;
        colFolio.Width = 100;
        //
        // colCargo
        //
        colCargo.Caption = "Cargo";
        colCargo.DisplayFormat.FormatString = "N2";
        colCargo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCargo.FieldName = "Cargo";
        colCargo.Name = "colCargo";
        colCargo.Visible = true;
        colCargo.VisibleIndex = 3;
        colCargo.Width = 90;
        //
        // colAbono
        //
        colAbono.Caption = "Abono";
        colAbono.DisplayFormat.FormatString = "N2";
        colAbono.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAbono.FieldName = "Abono";
        colAbono.Name = "colAbono";
        colAbono.Visible = true;
        colAbono.VisibleIndex = 4;
        colAbono.Width = 90;
        //
        // colSaldoAcumulado
        //
        colSaldoAcumulado.Caption = "Saldo acumulado";
        colSaldoAcumulado.DisplayFormat.FormatString = "N2";
        colSaldoAcumulado.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colSaldoAcumulado.FieldName = "SaldoAcumulado";
        colSaldoAcumulado.Name = "colSaldoAcumulado";
        colSaldoAcumulado.Visible = true;
        colSaldoAcumulado.VisibleIndex = 5;
        colSaldoAcumulado.Width = 110;
        //
        // colMoneda
        //
        colMoneda.Caption = "Moneda";
        colMoneda.FieldName = "Moneda";
        colMoneda.Name = "colMoneda";
        colMoneda.Visible = true;
        colMoneda.VisibleIndex = 6;
        colMoneda.Width = 60;
        //
        // colImporteMoneda
        //
        colImporteMoneda.Caption = "En su moneda";
        colImporteMoneda.FieldName = "ImporteMonedaTexto";
        colImporteMoneda.Name = "colImporteMoneda";
        colImporteMoneda.OptionsColumn.AllowEdit = false;
        colImporteMoneda.Width = 110;
        //
        // colReferencia
        //
        colReferencia.Caption = "Referencia";
        colReferencia.FieldName = "Referencia";
        colReferencia.Name = "colReferencia";
        colReferencia.Visible = true;
        colReferencia.VisibleIndex = 7;
        colReferencia.Width = 100;
        //
        // colUuid
        //
        colUuid.Caption = "Folio fiscal (UUID)";
        colUuid.FieldName = "UUID";
        colUuid.Name = "colUuid";
        colUuid.OptionsColumn.AllowEdit = false;
        colUuid.Visible = true;
        colUuid.VisibleIndex = 8;
        colUuid.Width = 260;
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnExportar);
        flpBotones.Controls.Add(btnMovimiento);
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(6, 5, 6, 5);
        flpBotones.TabIndex = 2;
        //
        // btnExportar
        //
        btnExportar.Enabled = false;
        btnExportar.Name = "btnExportar";
        btnExportar.Size = new Size(120, 30);
        btnExportar.TabIndex = 0;
        btnExportar.Text = "Exportar CSV";
        btnExportar.ToolTip = "Guarda el estado de cuenta consultado en un archivo CSV";
        btnExportar.Click += BtnExportar_Click;
        //
        // btnMovimiento
        //
        btnMovimiento.Name = "btnMovimiento";
        btnMovimiento.Size = new Size(130, 30);
        btnMovimiento.TabIndex = 1;
        btnMovimiento.Text = "+ Movimiento";
        btnMovimiento.ToolTip = "Registrar bonificación, descuento, otros cargos/abonos, nota de débito o saldo inicial";
        btnMovimiento.Click += BtnMovimiento_Click;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 30);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        //
        // FrmEstadoCuentaProveedor
        //
        AcceptButton = btnActualizar;
        CancelButton = btnCerrar;
        ClientSize = new Size(984, 601);
        Controls.Add(grid);
        Controls.Add(flpBotones);
        Controls.Add(tlpFiltros);
        Controls.Add(tlpTarjetas);
        Controls.Add(tlpEncabezado);
        MinimumSize = new Size(640, 420);
        Name = "FrmEstadoCuentaProveedor";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmEstadoCuentaProveedor_Load;
        tlpEncabezado.ResumeLayout(false);
        tlpTarjetas.ResumeLayout(false);
        pnlTarjetaSaldo.ResumeLayout(false);
        pnlTarjetaSaldo.PerformLayout();
        pnlTarjetaVencido.ResumeLayout(false);
        pnlTarjetaVencido.PerformLayout();
        tlpFiltros.ResumeLayout(false);
        tlpFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

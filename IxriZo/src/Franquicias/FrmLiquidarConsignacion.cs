/*
 * Loads one transfer's consignment balance into an in-memory table, lets the operator type sold
 * and returned quantities per article, and sends the lines that have a positive quantity to
 * TraspasoFranquiciaService.LiquidarConsignacion. CargarSaldo fills _dt from SaldoConsignacion and
 * records the loaded id in _idCargado. Liquidar reads the captured quantities back from _dt only
 * while that id still matches the spinner, then reloads the balance after success. The grid is
 * bound to _dt, so edits in the Vendida and Devuelta cells land directly in its rows. The order is
 * load, then settle; settling without a successful load is refused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Franquicias;

/// <summary>
/// Liquidación de consignación: por cada artículo de un traspaso a consignación se captura lo
/// VENDIDO y lo DEVUELTO. Al confirmar, lo vendido libera su utilidad y lo devuelto se reversa.
/// </summary>
public sealed class FrmLiquidarConsignacion : XtraForm
{
    private const string Titulo = "Liquidar consignación";

    /// <summary>
    /// Backing table for the grid; its column order is fixed in ConfigurarUi and must match the
    /// positional values CargarSaldo passes to Rows.Add.
    /// </summary>
    private readonly DataTable _dt = new();
    // Traspaso del que está cargado el saldo en pantalla. Se captura al cargar y se usa al liquidar
    // (no en vivo desde el spinner): si el operador cambia el número y no recarga, se niega, en
    // vez de liquidar un traspaso distinto del que se ve en pantalla.
    private int _idCargado;

    /// <summary>
    /// Designer-owned container; it is only disposed, never assigned in InitializeComponent.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private FlowLayoutPanel flpTraspaso;
    private TableLayoutPanel tlpCeldaTraspaso;
    private LabelControl lblTraspaso;
    private SpinEdit spnTraspaso;
    private SimpleButton btnCargar;
    private LabelControl lblInstruccion;
    private GridControl grid;
    private GridView view;
    private GridColumn colNombre;
    private GridColumn colEmbarcada;
    private GridColumn colYaVendida;
    private GridColumn colYaDevuelta;
    private GridColumn colPendiente;
    private GridColumn colVendida;
    private RepositoryItemSpinEdit repCantidad;
    private GridColumn colDevuelta;
    private FlowLayoutPanel flpPie;
    private SimpleButton btnCerrar;
    private SimpleButton btnLiquidar;

    public FrmLiquidarConsignacion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The column names must equal the FieldName values of the grid columns set in
        // InitializeComponent, or the cells stay blank; the order must follow Rows.Add in
        // CargarSaldo.
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Embarcada", typeof(decimal));
        _dt.Columns.Add("YaVendida", typeof(decimal));
        _dt.Columns.Add("YaDevuelta", typeof(decimal));
        _dt.Columns.Add("Pendiente", typeof(decimal));
        _dt.Columns.Add("Vendida", typeof(decimal));
        _dt.Columns.Add("Devuelta", typeof(decimal));

        grid.DataSource = _dt;
        // Only the quantity columns get the numeric format, so Nombre keeps its default text
        // display; "#,##0.###" shows up to three decimals with grouping, e.g. 1234.5 as 1,234.5
        // under an English culture.
        foreach (var c in new[] { colEmbarcada, colYaVendida, colYaDevuelta, colPendiente, colVendida, colDevuelta })
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "#,##0.###";
        }

        TemaTouch.AccionPrincipal(btnLiquidar);
    }

    private void btnCargar_Click(object sender, EventArgs e) => CargarSaldo();

    private void spnTraspaso_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is consumed here, so the key press is not passed on, and it behaves like pressing
        // «Cargar saldo».
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        CargarSaldo();
    }

    private void CargarSaldo()
    {
        // Closes any open cell editor before the rows it is editing are cleared.
        view.CloseEditor();
        _dt.Rows.Clear();
        // Reset first, so a failed or empty load leaves Liquidar refusing with "load first" rather
        // than acting on an earlier transfer.
        _idCargado = 0;

        // The spinner is integer-only and capped at 9999999, so the cast fits an int; zero means
        // nothing entered yet.
        int idTraspaso = (int)spnTraspaso.Value;
        if (idTraspaso <= 0)
        {
            lblInstruccion.Text = "Escriba el número (Id) del traspaso a consignación y presione «Cargar saldo».";
            return;
        }

        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(CargarSaldo));
            // Nombre falls back to Descripcion when it is null or empty; the LEFT JOIN keeps
            // balance rows whose article is missing, giving them an empty name, and ISNULL turns
            // null quantities into 0.
            using var da = new SqlCommand(@"
                    SELECT s.IdArticulo, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                           ISNULL(s.Embarcada,0) AS Emb, ISNULL(s.Vendida,0) AS Ven, ISNULL(s.Devuelta,0) AS Dev
                    FROM dbo.SaldoConsignacion s LEFT JOIN dbo.Articulos a ON a.IdArticulo = s.IdArticulo
                    WHERE s.IdTraspaso=@t", cn);
                da.Parameters.AddWithValue("@t", idTraspaso);
            using var rd = da.ExecuteReader();
            while (rd.Read())
            {
                decimal emb = Convert.ToDecimal(rd["Emb"]);
                decimal ven = Convert.ToDecimal(rd["Ven"]);
                decimal dev = Convert.ToDecimal(rd["Dev"]);
                // Pendiente is derived as embarked minus sold minus returned, e.g. 10 − 3 − 2 = 5;
                // the two capture columns start at 0.
                _dt.Rows.Add(Convert.ToInt32(rd["IdArticulo"]), rd["Nombre"]?.ToString() ?? "",
                    emb, ven, dev, emb - ven - dev, 0m, 0m);
            }
        }
        catch (Exception ex)
        {
            // Drops any rows read before the failure, so the grid never shows a partial balance.
            _dt.Rows.Clear();
            lblInstruccion.Text = $"No se pudo consultar el saldo del traspaso {idTraspaso}. Vuelva a presionar «Cargar saldo».";
            Diagnostico.ErroresUi.Mostrar(this, nameof(FrmLiquidarConsignacion) + ".CargarSaldo",
                $"No se pudo consultar el saldo de consignación del traspaso {idTraspaso}.", ex, $"IdTraspaso={idTraspaso}");
            return;
        }

        if (_dt.Rows.Count == 0)
        {
            // Número que no es traspaso, o traspaso sin consignación: se nombra y se avisa.
            lblInstruccion.Text = $"El traspaso {idTraspaso} no tiene saldo de consignación.";
            XtraMessageBox.Show(this,
                $"El traspaso {idTraspaso} no tiene saldo de consignación. Revise que sea un traspaso a CONSIGNACIÓN y que el número sea el correcto.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Set only after at least one row loaded without error; this is the value Liquidar will
        // act on.
        _idCargado = idTraspaso;
        lblInstruccion.Text = $"Saldo del traspaso {idTraspaso}: capture, por artículo, lo VENDIDO y lo DEVUELTO, y presione «Liquidar».";
    }

    private void btnLiquidar_Click(object sender, EventArgs e) => Liquidar();

    private void Liquidar()
    {
        // La liquidación regresa mercancía: requiere función explícita.
        if (!RoleGuard.RequirePermission(this, "FUNC_FRANQUICIAS", Titulo)) return;

        // Posts the value still in the editor and the current row into _dt; without this the last
        // number typed would be missed.
        view.CloseEditor();
        view.UpdateCurrentRow();

        // Se usa el traspaso con el que se cargó el saldo en pantalla (_idCargado). Si el número del
        // spinner cambió sin volver a cargar, se niega: el saldo en pantalla es de otro traspaso y
        // liquidar "el del spinner" actuaría sobre un traspaso que el operador nunca vio.
        int idTraspaso = _idCargado;
        if (idTraspaso <= 0)
        {
            XtraMessageBox.Show(this, "Cargue primero el saldo del traspaso que va a liquidar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if ((int)spnTraspaso.Value != idTraspaso)
        {
            // Example: balance loaded for 15, spinner now showing 16, so the settlement is refused
            // until 16 is loaded.
            XtraMessageBox.Show(this,
                $"El saldo en pantalla es del traspaso {idTraspaso}. Para liquidar el traspaso {(int)spnTraspaso.Value}, presione «Cargar saldo» primero.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var lineas = new List<TraspasoFranquiciaService.LineaLiquidacion>();
        foreach (DataRow r in _dt.Rows)
        {
            // A cell the operator emptied holds DBNull and counts as 0.
            decimal vendida = r["Vendida"] is DBNull ? 0 : Convert.ToDecimal(r["Vendida"]);
            decimal devuelta = r["Devuelta"] is DBNull ? 0 : Convert.ToDecimal(r["Devuelta"]);
            // Rows are skipped only when both quantities are zero or less, e.g. Vendida 0 and
            // Devuelta 2 is still sent.
            if (vendida <= 0 && devuelta <= 0) continue;
            lineas.Add(new TraspasoFranquiciaService.LineaLiquidacion
            {
                IdArticulo = Convert.ToInt32(r["IdArticulo"]),
                Vendida = vendida,
                Devuelta = devuelta
            });
        }

        // Every row was skipped, so nothing would be settled; the service is not called.
        if (lineas.Count == 0)
        {
            XtraMessageBox.Show(this, "Capture lo vendido o lo devuelto de al menos un artículo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int idLiq;
        try
        {
            // The id the service returns is shown only in the confirmation message.
            idLiq = TraspasoFranquiciaService.LiquidarConsignacion(idTraspaso, lineas);
        }
        catch (Exception ex)
        {
            // The count of lines sent is logged with the transfer id for the error detail.
            Diagnostico.ErroresUi.Mostrar(this, nameof(FrmLiquidarConsignacion) + ".Liquidar",
                "No se pudo liquidar la consignación. No se guardó nada: corrija lo que indica el detalle y vuelva a intentarlo.",
                ex, $"IdTraspaso={idTraspaso} Renglones={lineas.Count}");
            return;
        }
        XtraMessageBox.Show(this, $"Consignación liquidada (Id {idLiq}). Se liberó la utilidad de lo vendido y se reversó lo devuelto.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloading refreshes the Ya vendida, Ya devuelta and Pendiente figures, resets the
        // captures to 0 and sets _idCargado again.
        CargarSaldo();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: the grid is added first and docked Fill, so it takes the space left by the
    /// top and bottom panels; the footer flows right to left, placing Cerrar at the far right;
    /// Cerrar is the form's CancelButton, so Esc closes the window.
    /// </summary>
    private void InitializeComponent()
    {
        flpTraspaso = new FlowLayoutPanel();
        tlpCeldaTraspaso = new TableLayoutPanel();
        lblTraspaso = new LabelControl();
        spnTraspaso = new SpinEdit();
        btnCargar = new SimpleButton();
        lblInstruccion = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        colNombre = new GridColumn();
        colEmbarcada = new GridColumn();
        colYaVendida = new GridColumn();
        colYaDevuelta = new GridColumn();
        colPendiente = new GridColumn();
        colVendida = new GridColumn();
        repCantidad = new RepositoryItemSpinEdit();
        colDevuelta = new GridColumn();
        flpPie = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnLiquidar = new SimpleButton();
        flpTraspaso.SuspendLayout();
        tlpCeldaTraspaso.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spnTraspaso.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repCantidad).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        //
        // flpTraspaso
        //
        flpTraspaso.AutoSize = true;
        flpTraspaso.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTraspaso.Controls.Add(tlpCeldaTraspaso);
        flpTraspaso.Controls.Add(btnCargar);
        flpTraspaso.Dock = DockStyle.Top;
        flpTraspaso.Name = "flpTraspaso";
        flpTraspaso.Padding = new Padding(6, 6, 6, 2);
        flpTraspaso.TabIndex = 0;
        //
        // tlpCeldaTraspaso
        //
        tlpCeldaTraspaso.Anchor = AnchorStyles.Left;
        tlpCeldaTraspaso.AutoSize = true;
        tlpCeldaTraspaso.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaTraspaso.ColumnCount = 2;
        tlpCeldaTraspaso.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTraspaso.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTraspaso.Controls.Add(lblTraspaso, 0, 0);
        tlpCeldaTraspaso.Controls.Add(spnTraspaso, 1, 0);
        tlpCeldaTraspaso.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTraspaso.Name = "tlpCeldaTraspaso";
        tlpCeldaTraspaso.RowCount = 1;
        tlpCeldaTraspaso.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTraspaso.TabIndex = 0;
        //
        // lblTraspaso
        //
        lblTraspaso.Anchor = AnchorStyles.Left;
        lblTraspaso.Margin = new Padding(3, 3, 6, 3);
        lblTraspaso.Name = "lblTraspaso";
        lblTraspaso.TabIndex = 0;
        lblTraspaso.Text = "Traspaso (Id):";
        //
        // spnTraspaso
        //
        spnTraspaso.Anchor = AnchorStyles.Left;
        spnTraspaso.EditValue = 0m;
        spnTraspaso.Margin = new Padding(0, 3, 0, 3);
        spnTraspaso.Name = "spnTraspaso";
        spnTraspaso.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnTraspaso.Properties.IsFloatValue = false;
        spnTraspaso.Properties.MaxValue = 9999999m;
        spnTraspaso.Size = new Size(100, 20);
        spnTraspaso.TabIndex = 1;
        spnTraspaso.KeyDown += spnTraspaso_KeyDown;
        //
        // btnCargar
        //
        btnCargar.Anchor = AnchorStyles.Left;
        btnCargar.Margin = new Padding(0, 3, 12, 3);
        btnCargar.Name = "btnCargar";
        btnCargar.Size = new Size(120, 28);
        btnCargar.TabIndex = 1;
        btnCargar.Text = "Cargar saldo";
        btnCargar.Click += btnCargar_Click;
        //
        // lblInstruccion
        //
        lblInstruccion.Appearance.Options.UseTextOptions = true;
        lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblInstruccion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblInstruccion.Dock = DockStyle.Top;
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.Padding = new Padding(10, 2, 10, 6);
        lblInstruccion.TabIndex = 1;
        lblInstruccion.Text = "Escriba el número (Id) del traspaso a consignación, presione «Cargar saldo» y capture, por artículo, lo vendido y lo devuelto.";
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.RepositoryItems.AddRange(new RepositoryItem[] { repCantidad });
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.Columns.AddRange(new GridColumn[] { colNombre, colEmbarcada, colYaVendida, colYaDevuelta, colPendiente, colVendida, colDevuelta });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsView.ShowGroupPanel = false;
        //
        // colNombre
        //
        colNombre.Caption = "Artículo";
        colNombre.FieldName = "Nombre";
        colNombre.Name = "colNombre";
        colNombre.OptionsColumn.AllowEdit = false;
        colNombre.Visible = true;
        colNombre.VisibleIndex = 0;
        colNombre.Width = 220;
        //
        // colEmbarcada
        //
        colEmbarcada.Caption = "Embarcada";
        colEmbarcada.FieldName = "Embarcada";
        colEmbarcada.Name = "colEmbarcada";
        colEmbarcada.OptionsColumn.AllowEdit = false;
        colEmbarcada.Visible = true;
        colEmbarcada.VisibleIndex = 1;
        colEmbarcada.Width = 80;
        //
        // colYaVendida
        //
        colYaVendida.Caption = "Ya vendida";
        colYaVendida.FieldName = "YaVendida";
        colYaVendida.Name = "colYaVendida";
        colYaVendida.OptionsColumn.AllowEdit = false;
        colYaVendida.Visible = true;
        colYaVendida.VisibleIndex = 2;
        colYaVendida.Width = 80;
        //
        // colYaDevuelta
        //
        colYaDevuelta.Caption = "Ya devuelta";
        colYaDevuelta.FieldName = "YaDevuelta";
        colYaDevuelta.Name = "colYaDevuelta";
        colYaDevuelta.OptionsColumn.AllowEdit = false;
        colYaDevuelta.Visible = true;
        colYaDevuelta.VisibleIndex = 3;
        colYaDevuelta.Width = 80;
        //
        // colPendiente
        //
        colPendiente.Caption = "Pendiente";
        colPendiente.FieldName = "Pendiente";
        colPendiente.Name = "colPendiente";
        colPendiente.OptionsColumn.AllowEdit = false;
        colPendiente.Visible = true;
        colPendiente.VisibleIndex = 4;
        colPendiente.Width = 80;
        //
        // colVendida
        //
        colVendida.Caption = "Vendida";
        colVendida.ColumnEdit = repCantidad;
        colVendida.FieldName = "Vendida";
        colVendida.Name = "colVendida";
        colVendida.Visible = true;
        colVendida.VisibleIndex = 5;
        colVendida.Width = 80;
        //
        // repCantidad
        //
        repCantidad.AutoHeight = false;
        repCantidad.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        repCantidad.IsFloatValue = true;
        repCantidad.MaxValue = 9999999m;
        repCantidad.Name = "repCantidad";
        //
        // colDevuelta
        //
        colDevuelta.Caption = "Devuelta";
        colDevuelta.ColumnEdit = repCantidad;
        colDevuelta.FieldName = "Devuelta";
        colDevuelta.Name = "colDevuelta";
        colDevuelta.Visible = true;
        colDevuelta.VisibleIndex = 6;
        colDevuelta.Width = 80;
        //
        // flpPie
        //
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnLiquidar);
        flpPie.Dock = DockStyle.Bottom;
        flpPie.FlowDirection = FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new Padding(6);
        flpPie.TabIndex = 3;
        //
        // btnCerrar
        //
        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(90, 32);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        //
        // btnLiquidar
        //
        btnLiquidar.Name = "btnLiquidar";
        btnLiquidar.Size = new Size(120, 32);
        btnLiquidar.TabIndex = 0;
        btnLiquidar.Text = "Liquidar";
        btnLiquidar.Click += btnLiquidar_Click;
        //
        // FrmLiquidarConsignacion
        //
        CancelButton = btnCerrar;
        ClientSize = new Size(700, 440);
        Controls.Add(grid);
        Controls.Add(lblInstruccion);
        Controls.Add(flpTraspaso);
        Controls.Add(flpPie);
        Name = "FrmLiquidarConsignacion";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        flpTraspaso.ResumeLayout(false);
        flpTraspaso.PerformLayout();
        tlpCeldaTraspaso.ResumeLayout(false);
        tlpCeldaTraspaso.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spnTraspaso.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ((System.ComponentModel.ISupportInitialize)repCantidad).EndInit();
        flpPie.ResumeLayout(false);
        flpPie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

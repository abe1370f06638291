/*
 * Shows, read-only, the rows removed from one order, fetched through PartidasQuitadasService when
 * the form loads. The constructor stores the order id and table label, builds the controls, then
 * sets the title and the formats of the time, quantity and amount columns. On Load, a positive id
 * fills the grid from the result's Rows and writes a summary with their count; an exception only
 * changes the summary text. The parameterless constructor passes id 0, so nothing is read and the
 * label keeps "Leyendo…".
 */
namespace IxriZo.Restaurante;

/// <summary>
/// Lo que se quitó de la cuenta: la hora, qué pasó, el platillo, el motivo,
/// quién lo hizo y quién lo autorizó. Solo lectura.
/// </summary>
public class FrmPartidasQuitadas : DevExpress.XtraEditors.XtraForm
{
    private readonly int _idComanda;
    private readonly string _mesa;

    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraEditors.LabelControl lblResumen = null!;
    private DevExpress.XtraGrid.GridControl grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colFecha = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colAccion = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colArticulo = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colCantidad = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colImporte = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colMotivo = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colUsuario = null!;
    private DevExpress.XtraGrid.Columns.GridColumn colAutorizo = null!;
    private System.Windows.Forms.Panel pnlPie = null!;
    private DevExpress.XtraEditors.SimpleButton btnCerrar = null!;

    public FrmPartidasQuitadas()
        : this(0, "")
    {
    }

    public FrmPartidasQuitadas(int idComanda, string mesa)
    {
        InitializeComponent();
        _idComanda = idComanda;
        // A null table label becomes empty, so ConfigurarUi falls back to the plain title.
        _mesa = mesa ?? "";

        // Must run after InitializeComponent, because the columns it formats are created there.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Text = string.IsNullOrWhiteSpace(_mesa)
            ? "Quitado de la cuenta"
            : "Quitado de la cuenta — " + _mesa;
        colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        // 12-hour clock with the culture's AM/PM designator: a time of 14:05 shows as 02:05 plus
        // the PM marker.
        colFecha.DisplayFormat.FormatString = "hh:mm tt";
        colCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        // Up to three decimals with trailing zeros dropped: 1.5 shows as 1.5, 2 as 2, 1234.25 as
        // 1,234.25.
        colCantidad.DisplayFormat.FormatString = "#,##0.###";
        colImporte.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colImporte.DisplayFormat.FormatString = "$#,##0.00";
    }

    private void FrmPartidasQuitadas_Load(object? sender, System.EventArgs e)
    {
        // An id of zero or less leaves the grid empty and the summary at its initial text.
        if (_idComanda <= 0) return;
        try
        {
            var filas = PartidasQuitadasService.Leer(_idComanda);
            grid.DataSource = filas;
            // The summary states that these rows do not add to the order's total.
            lblResumen.Text = filas.Rows.Count == 0
                ? "De esta cuenta no se ha eliminado, cancelado ni devuelto nada."
                : $"{filas.Rows.Count} renglón(es) quitados de esta cuenta. No suman al total: es la constancia.";
        }
        catch (System.Exception ex)
        {
            // The grid stays unbound; only the exception message is shown.
            lblResumen.Text = "No se pudo leer la bitácora de la cuenta: " + ex.Message;
        }
    }

    private void btnCerrar_Click(object? sender, System.EventArgs e) => Close();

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
        lblResumen = new DevExpress.XtraEditors.LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
        colFecha = new DevExpress.XtraGrid.Columns.GridColumn();
        colAccion = new DevExpress.XtraGrid.Columns.GridColumn();
        colArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
        colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colImporte = new DevExpress.XtraGrid.Columns.GridColumn();
        colMotivo = new DevExpress.XtraGrid.Columns.GridColumn();
        colUsuario = new DevExpress.XtraGrid.Columns.GridColumn();
        colAutorizo = new DevExpress.XtraGrid.Columns.GridColumn();
        pnlPie = new System.Windows.Forms.Panel();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView).BeginInit();
        pnlPie.SuspendLayout();
        SuspendLayout();
        //
        // lblResumen
        //
        lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new System.Windows.Forms.Padding(10, 10, 10, 6);
        lblResumen.Size = new System.Drawing.Size(760, 29);
        lblResumen.TabIndex = 0;
        lblResumen.Text = "Leyendo…";
        //
        // colFecha
        //
        colFecha.Caption = "Hora";
        colFecha.FieldName = "Fecha";
        colFecha.Name = "colFecha";
        colFecha.Visible = true;
        colFecha.VisibleIndex = 0;
        colFecha.Width = 70;
        //
        // colAccion
        //
        colAccion.Caption = "Qué pasó";
        colAccion.FieldName = "Accion";
        colAccion.Name = "colAccion";
        colAccion.Visible = true;
        colAccion.VisibleIndex = 1;
        colAccion.Width = 80;
        //
        // colArticulo
        //
        colArticulo.Caption = "Platillo";
        colArticulo.FieldName = "Articulo";
        colArticulo.Name = "colArticulo";
        colArticulo.Visible = true;
        colArticulo.VisibleIndex = 2;
        colArticulo.Width = 170;
        //
        // colCantidad
        //
        colCantidad.Caption = "Cant.";
        colCantidad.FieldName = "Cantidad";
        colCantidad.Name = "colCantidad";
        colCantidad.Visible = true;
        colCantidad.VisibleIndex = 3;
        colCantidad.Width = 50;
        //
        // colImporte
        //
        colImporte.Caption = "Importe";
        colImporte.FieldName = "Importe";
        colImporte.Name = "colImporte";
        colImporte.Visible = true;
        colImporte.VisibleIndex = 4;
        colImporte.Width = 75;
        //
        // colMotivo
        //
        colMotivo.Caption = "Motivo";
        colMotivo.FieldName = "Motivo";
        colMotivo.Name = "colMotivo";
        colMotivo.Visible = true;
        colMotivo.VisibleIndex = 5;
        colMotivo.Width = 160;
        //
        // colUsuario
        //
        colUsuario.Caption = "Quién";
        colUsuario.FieldName = "Usuario";
        colUsuario.Name = "colUsuario";
        colUsuario.Visible = true;
        colUsuario.VisibleIndex = 6;
        colUsuario.Width = 80;
        //
        // colAutorizo
        //
        colAutorizo.Caption = "Autorizó";
        colAutorizo.FieldName = "Autorizo";
        colAutorizo.Name = "colAutorizo";
        colAutorizo.Visible = true;
        colAutorizo.VisibleIndex = 7;
        colAutorizo.Width = 80;
        //
        // gridView
        //
        gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
        {
            colFecha, colAccion, colArticulo, colCantidad, colImporte, colMotivo, colUsuario, colAutorizo
        });
        gridView.GridControl = grid;
        gridView.Name = "gridView";
        gridView.OptionsBehavior.Editable = false;
        gridView.OptionsView.ShowGroupPanel = false;
        gridView.OptionsView.ColumnAutoWidth = true;
        //
        // grid
        //
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = gridView;
        grid.Name = "grid";
        grid.Size = new System.Drawing.Size(760, 331);
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView });
        //
        // btnCerrar
        //
        btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnCerrar.Location = new System.Drawing.Point(648, 8);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 32);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // pnlPie
        //
        pnlPie.Controls.Add(btnCerrar);
        pnlPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlPie.Name = "pnlPie";
        pnlPie.Size = new System.Drawing.Size(760, 48);
        pnlPie.TabIndex = 2;
        //
        // FrmPartidasQuitadas
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(760, 408);
        Controls.Add(grid);
        Controls.Add(pnlPie);
        Controls.Add(lblResumen);
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(480, 300);
        Name = "FrmPartidasQuitadas";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Quitado de la cuenta";
        Load += FrmPartidasQuitadas_Load;
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView).EndInit();
        pnlPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

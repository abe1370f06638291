/*
 * Shows a list of already-created purchase orders in a read-only grid and runs per-order actions
 * on the focused row: print, save as PDF or Excel, and email to a destination address. The
 * constructor stores the list, the Load handler copies it into a DataTable bound to the grid, and
 * every action button first goes through TryOrden to read the focused row's Id and Folio. Export
 * and email errors are caught and reported through Err.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Compras;
using IxriZo.Compras;
using IxriZo.Impresion;
using IxriZo.Reportes;

namespace IxriZo.Produccion;

/// <summary>
/// Resultado de la generación: lista de OCs creadas (Folio, proveedor e insumos).
/// Desde aquí se puede imprimir, exportar PDF/Excel o mandar por correo
/// cualquiera de ellas.
/// </summary>
public class FrmOrdenesCompraGeneradas : XtraForm
{
    /// <summary>
    /// Each tuple is Id, Folio, supplier name and item count. The Id is used by every action but
    /// has no visible grid column.
    /// </summary>
    private readonly List<(int Id, string Folio, string Proveedor, int Insumos)> _ordenes;

    private System.ComponentModel.IContainer? components = null;
    private LabelControl lblInstruccion = null!;
    private GridControl gridOrdenes = null!;
    private GridView viewOrdenes = null!;
    private GridColumn colFolio = null!;
    private GridColumn colProveedor = null!;
    private GridColumn colInsumos = null!;
    private FlowLayoutPanel panelAcciones = null!;
    private SimpleButton btnImprimir = null!;
    private SimpleButton btnPdf = null!;
    private SimpleButton btnExcel = null!;
    private SimpleButton btnEnviar = null!;
    private SimpleButton btnCerrar = null!;

    public FrmOrdenesCompraGeneradas(List<(int, string, string, int)> ordenes)
    {
        InitializeComponent();
        // A null argument becomes an empty list, so Load shows an empty grid instead of throwing.
        _ordenes = ordenes ?? [];
    }

    private void FrmOrdenesCompraGeneradas_Load(object? sender, EventArgs e)
    {
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Folio", typeof(string));
        dt.Columns.Add("Proveedor", typeof(string));
        dt.Columns.Add("Insumos", typeof(int));
        // The Id goes into the table even though only Folio, Proveedor and Insumos have grid
        // columns, so GetFocusedDataRow can still return it.
        foreach (var o in _ordenes)
            dt.Rows.Add(o.Id, o.Folio, o.Proveedor, o.Insumos);
        gridOrdenes.DataSource = dt;
    }

    /// <summary>Obtiene la OC seleccionada en el grid; false si no hay.</summary>
    private bool TryOrden(out int idOC, out string folio)
    {
        idOC = 0; folio = "";
        var row = viewOrdenes.GetFocusedDataRow();
        if (row is null)
        {
            XtraMessageBox.Show(this, "Seleccione una orden de compra.", "Compras",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        idOC = Convert.ToInt32(row["Id"]);
        folio = row["Folio"]?.ToString() ?? "";
        // A row with Id 0 or negative returns false without a message, so the caller silently does
        // nothing.
        return idOC > 0;
    }

    private void BtnImprimir_Click(object? sender, EventArgs e)
    {
        if (!TryOrden(out var idOC, out _)) return;
        OrdenCompraPrintService.Imprimir(this, idOC);
    }

    private void BtnPdf_Click(object? sender, EventArgs e)
    {
        if (!TryOrden(out var idOC, out var folio)) return;
        try
        {
            // The PDF asks for the paper size, while the Excel export uses the stored preference
            // without asking.
            var papel = OrdenCompraPrintService.ElegirPapel(this, "PDF de la orden");
            // The document is generated before the save path is requested, so a save path that
            // comes back null still costs one export.
            var bytes = OrdenCompraService.ExportarPdf(idOC, papel);
            // The suggested file name is built from the folio, the paper and the extension.
            var ruta = PdfExportHelper.ResolverRutaExport("PDF (*.pdf)|*.pdf",
                ImportesOrdenCompra.NombreArchivo(folio, papel, "pdf"));
            // When no path comes back, nothing is written and no file is opened.
            if (ruta is null) return;
            File.WriteAllBytes(ruta, bytes);
            AbrirArchivo(ruta);
        }
        catch (Exception ex) { Err(ex); }
    }

    private void BtnExcel_Click(object? sender, EventArgs e)
    {
        if (!TryOrden(out var idOC, out var folio)) return;
        try
        {
            var papel = OrdenCompraPrintService.PapelSinPreguntar(); // Excel sigue a la preferencia
            var bytes = OrdenCompraService.ExportarExcel(idOC, papel);
            var ruta = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx",
                ImportesOrdenCompra.NombreArchivo(folio, papel, "xlsx"));
            if (ruta is null) return;
            File.WriteAllBytes(ruta, bytes);
            AbrirArchivo(ruta);
        }
        catch (Exception ex) { Err(ex); }
    }

    private void BtnEnviar_Click(object? sender, EventArgs e)
    {
        if (!TryOrden(out var idOC, out var folio)) return;
        // Pide el correo destino (se precarga con el del proveedor).
        string destino;
        // The address box is prefilled with the supplier's email, or left empty when there is no
        // header or no email.
        var email = OrdenCompraService.ObtenerEncabezado(idOC)?.EmailProveedor ?? "";
        using var f = new XtraForm
        {
            Text = "Enviar Orden de Compra por Email",
            Width = 500, Height = 150, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false
        };
        var lblEmail = new LabelControl
        {
            Text = "Correo destino:",
            Location = new Point(10, 20),
            AutoSizeMode = LabelAutoSizeMode.Horizontal,
            Width = 120
        };
        var txtEmail = new TextEdit { Text = email, Location = new Point(140, 16), Width = 340 };
        var btnOk = new SimpleButton
        {
            Text = "Enviar",
            Location = new Point(280, 55),
            Width = 100,
            DialogResult = DialogResult.OK
        };
        var btnNo = new SimpleButton
        {
            Text = "Cancelar",
            Location = new Point(390, 55),
            Width = 90,
            DialogResult = DialogResult.Cancel
        };
        f.Controls.AddRange([lblEmail, txtEmail, btnOk, btnNo]);
        // With AcceptButton and CancelButton set, Enter sends and Esc cancels, each closing the
        // dialog with the matching DialogResult.
        f.AcceptButton = btnOk;
        f.CancelButton = btnNo;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The address is trimmed, so an entry of only spaces is rejected below.
        destino = txtEmail.Text.Trim();
        if (string.IsNullOrWhiteSpace(destino))
        {
            XtraMessageBox.Show(this, "Ingrese el correo destino.", "Email",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            OrdenCompraService.EnviarEmail(idOC, destino);
            XtraMessageBox.Show(this, $"Email enviado correctamente a {destino}.",
                "Email enviado", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Err(ex); }
        finally { Cursor = Cursors.Default; }
    }

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private static void AbrirArchivo(string ruta)
    {
        // UseShellExecute set to true lets the operating system open the file with its associated
        // application instead of trying to run it as a program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch { /* sin app asociada: el archivo queda en la ruta elegida */ }
    }

    /// <summary>
    /// Only the exception message is shown, after a fixed prefix.
    /// </summary>
    private void Err(Exception ex)
        => XtraMessageBox.Show(this, "No fue posible completar la operación: " + ex.Message, "Compras",
            MessageBoxButtons.OK, MessageBoxIcon.Error);

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docking follows the reverse order of Controls.Add: the label takes the top, the action panel
    /// the bottom, and the grid fills the space left between them. CancelButton is btnCerrar, so
    /// Esc closes the form.
    /// </summary>
    private void InitializeComponent()
    {
        lblInstruccion = new LabelControl();
        gridOrdenes = new GridControl();
        viewOrdenes = new GridView();
        colFolio = new GridColumn();
        colProveedor = new GridColumn();
        colInsumos = new GridColumn();
        panelAcciones = new FlowLayoutPanel();
        btnImprimir = new SimpleButton();
        btnPdf = new SimpleButton();
        btnExcel = new SimpleButton();
        btnEnviar = new SimpleButton();
        btnCerrar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gridOrdenes).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewOrdenes).BeginInit();
        panelAcciones.SuspendLayout();
        SuspendLayout();
        //
        // lblInstruccion
        //
        lblInstruccion.Appearance.Options.UseTextOptions = true;
        lblInstruccion.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
        lblInstruccion.AutoSizeMode = LabelAutoSizeMode.None;
        lblInstruccion.Dock = DockStyle.Top;
        lblInstruccion.Location = new Point(0, 0);
        lblInstruccion.MinimumSize = new Size(0, 26);
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.Padding = new Padding(12, 8, 12, 4);
        lblInstruccion.Size = new Size(640, 26);
        lblInstruccion.TabIndex = 0;
        lblInstruccion.Text = "Seleccione una orden y use las acciones (imprimir, PDF, Excel, correo al proveedor):";
        //
        // gridOrdenes
        //
        gridOrdenes.Dock = DockStyle.Fill;
        gridOrdenes.Location = new Point(0, 26);
        gridOrdenes.MainView = viewOrdenes;
        gridOrdenes.Name = "gridOrdenes";
        gridOrdenes.Size = new Size(640, 294);
        gridOrdenes.TabIndex = 1;
        gridOrdenes.ViewCollection.AddRange([viewOrdenes]);
        //
        // viewOrdenes
        //
        viewOrdenes.Columns.AddRange([colFolio, colProveedor, colInsumos]);
        viewOrdenes.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
        viewOrdenes.GridControl = gridOrdenes;
        viewOrdenes.Name = "viewOrdenes";
        viewOrdenes.OptionsBehavior.Editable = false;
        viewOrdenes.OptionsBehavior.ReadOnly = true;
        viewOrdenes.OptionsSelection.EnableAppearanceFocusedCell = false;
        viewOrdenes.OptionsView.ShowGroupPanel = false;
        viewOrdenes.OptionsView.ShowIndicator = false;
        //
        // colFolio
        //
        colFolio.Caption = "Folio";
        colFolio.FieldName = "Folio";
        colFolio.Name = "colFolio";
        colFolio.Visible = true;
        colFolio.VisibleIndex = 0;
        colFolio.Width = 150;
        //
        // colProveedor
        //
        colProveedor.Caption = "Proveedor";
        colProveedor.FieldName = "Proveedor";
        colProveedor.Name = "colProveedor";
        colProveedor.Visible = true;
        colProveedor.VisibleIndex = 1;
        colProveedor.Width = 330;
        //
        // colInsumos
        //
        colInsumos.Caption = "Insumos";
        colInsumos.FieldName = "Insumos";
        colInsumos.Name = "colInsumos";
        colInsumos.Visible = true;
        colInsumos.VisibleIndex = 2;
        colInsumos.Width = 90;
        //
        // panelAcciones
        //
        panelAcciones.AutoSize = true;
        panelAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelAcciones.Controls.Add(btnImprimir);
        panelAcciones.Controls.Add(btnPdf);
        panelAcciones.Controls.Add(btnExcel);
        panelAcciones.Controls.Add(btnEnviar);
        panelAcciones.Controls.Add(btnCerrar);
        panelAcciones.Dock = DockStyle.Bottom;
        panelAcciones.Location = new Point(0, 320);
        panelAcciones.Name = "panelAcciones";
        panelAcciones.Padding = new Padding(6, 4, 6, 4);
        panelAcciones.Size = new Size(640, 44);
        panelAcciones.TabIndex = 2;
        //
        // btnImprimir
        //
        btnImprimir.Name = "btnImprimir";
        btnImprimir.Size = new Size(100, 30);
        btnImprimir.TabIndex = 0;
        btnImprimir.Text = "Imprimir";
        btnImprimir.Click += BtnImprimir_Click;
        //
        // btnPdf
        //
        btnPdf.Name = "btnPdf";
        btnPdf.Size = new Size(110, 30);
        btnPdf.TabIndex = 1;
        btnPdf.Text = "Exportar PDF";
        btnPdf.Click += BtnPdf_Click;
        //
        // btnExcel
        //
        btnExcel.Name = "btnExcel";
        btnExcel.Size = new Size(110, 30);
        btnExcel.TabIndex = 2;
        btnExcel.Text = "Exportar Excel";
        btnExcel.Click += BtnExcel_Click;
        //
        // btnEnviar
        //
        btnEnviar.Name = "btnEnviar";
        btnEnviar.Size = new Size(150, 30);
        btnEnviar.TabIndex = 3;
        btnEnviar.Text = "Enviar al proveedor";
        btnEnviar.Click += BtnEnviar_Click;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(90, 30);
        btnCerrar.TabIndex = 4;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        //
        // FrmOrdenesCompraGeneradas
        //
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCerrar;
        ClientSize = new Size(640, 360);
        Controls.Add(gridOrdenes);
        Controls.Add(panelAcciones);
        Controls.Add(lblInstruccion);
        Name = "FrmOrdenesCompraGeneradas";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Órdenes de compra generadas";
        Load += FrmOrdenesCompraGeneradas_Load;
        ((System.ComponentModel.ISupportInitialize)gridOrdenes).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewOrdenes).EndInit();
        panelAcciones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Lists lots that still hold stock and expire within a chosen number of days, optionally including
 * expired ones, in a read-only grid. The button runs Consultar, which builds the lock with
 * CandadoLotes.Armar and passes it to Leer. Leer checks that dbo.Lotes and FechaCaducidad exist,
 * probes optional columns and fills the shared DataTable using the text from Sql. Consultar then
 * reports a missing table, shows the notice and unbinds the grid, or binds and formats the
 * columns, while RowCellStyle colours each Días cell as it paints.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using IxriZo.Trazabilidad;

namespace IxriZo.Consultas;

/// <summary>
/// Lotes con caducidad próxima o vencida (con stock), por lote y almacén,
/// para prevenir mermas por caducidad. Un solo SELECT contra dbo.Lotes.
/// Solo aplica a esquemas con control de caducidad; se adapta a la columna
/// Estado si existe (lotes activos).
/// </summary>
public sealed class FrmReporteCaducidades : XtraForm
{
    private IContainer components;
    private SpinEdit _spDias;
    private CheckEdit _chkVencidos;
    private GridControl _grid;
    private GridView _view;
    private FlowLayoutPanel barra;
    private LabelControl labelControl1;
    private SimpleButton btn;
    private LabelControl lblAvisoFranquicia;

    /// <summary>
    /// Filled in place by Leer on each query and bound to the grid; Leer clears it first, so rows
    /// from an earlier query never remain.
    /// </summary>
    private readonly DataTable _dt = new();

    public FrmReporteCaducidades()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        btn.Click += (_, _) => Consultar();
        // Colouring is decided per painted cell, so it follows sorting and filtering; only the
        // Días column is styled.
        _view.RowCellStyle += (_, e) =>
        {
            if (e.Column.FieldName != "Días") return;
            var v = _view.GetRowCellValue(e.RowHandle, e.Column);
            // Días comes from DATEDIFF as an int; a null or differently typed value keeps the
            // default look.
            if (v is not int dias) return;
            // Negative means already expired, so -3 paints red with white text; 0 to 7 paints
            // yellow; 8 and above stay unstyled.
            if (dias < 0)
            {
                e.Appearance.BackColor = Color.FromArgb(231, 76, 60);
                e.Appearance.ForeColor = Color.White;
            }
            else if (dias <= 7)
            {
                e.Appearance.BackColor = Color.FromArgb(241, 196, 15);
            }
        };
    }

    private void Consultar()
    {
        try
        {
            // The lock is rebuilt on every click, so each query uses the state at that moment.
            var candado = CandadoLotes.Armar();
            var leido = Leer(_dt, (int)_spDias.Value, _chkVencidos.Checked, candado);
            if (!leido.tieneTabla)
            {
                XtraMessageBox.Show(
                    "Este esquema no maneja lotes con caducidad (dbo.Lotes.FechaCaducidad).",
                    "Sin lotes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Updated before the early return, so the notice is hidden again when a later query
            // has no reason.
            AvisoFranquicia(leido.motivo);
            if (leido.motivo != MotivoSinCifras.Ninguno)
            {
                // Leer has already emptied the table on this path, so no partial figures are
                // shown.
                _grid.DataSource = null;
                return;
            }

            _grid.DataSource = _dt;
            // Columns are regenerated from the table schema; formats and summaries below are
            // looked up by alias, and a missing column is skipped.
            _view.PopulateColumns();

            var colF = _view.Columns["Caducidad"];
            if (colF != null) { colF.DisplayFormat.FormatType = FormatType.DateTime; colF.DisplayFormat.FormatString = "dd/MM/yyyy"; }
            var colCant = _view.Columns["Cantidad"];
            if (colCant != null)
            {
                colCant.DisplayFormat.FormatType = FormatType.Numeric;
                colCant.DisplayFormat.FormatString = "n2";
                colCant.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Cantidad", "{0:n2}");
            }
            var colD = _view.Columns["Días"];
            if (colD != null) { colD.DisplayFormat.FormatType = FormatType.Numeric; colD.DisplayFormat.FormatString = "n0"; }
            var colArt = _view.Columns["Artículo"];
            if (colArt != null) colArt.Width = 240;
            var colLote = _view.Columns["Lote"];
            // Counts lot rows in the footer, which ShowFooter enables.
            if (colLote != null) colLote.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Lote", "Lotes: {0}");
            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            // Any exception from the lock, the connection or the query ends here as a message
            // instead of propagating.
            XtraMessageBox.Show("Error al generar el reporte:\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Un SELECT contra dbo.Lotes con stock y caducidad en el rango.
    /// La columna Estado se filtra solo si existe.
    /// </summary>
    /// <returns>
    /// (tieneTabla, motivo). Sin tabla, false. Con tabla, el motivo explica
    /// por qué un candado Restringido no totaliza.
    /// </returns>
    private static (bool tieneTabla, MotivoSinCifras motivo) Leer(
        DataTable destino, int dias, bool incluirVencidos, CandadoLotes candado)
    {
        // One connection serves the existence checks and the query, and is disposed on return.
        using var cnn = SqlConnectionFactory.OpenNew();
        // The reason returned here is never used, because Consultar stops when tieneTabla is
        // false.
        if (!TablaExiste(cnn, "Lotes")
            || !ReporteFiltros.ColExiste(cnn, "Lotes", "FechaCaducidad"))
            return (false, MotivoSinCifras.Ninguno);

        var tieneEstado = ReporteFiltros.ColExiste(cnn, "Lotes", "Estado");
        var tieneAlmacen = ReporteFiltros.ColExiste(cnn, "Lotes", "Almacen");

        // Candado restringido: filtro por almacén del lote. Sin cifras exactas
        // ⇒ sin filas y el motivo para el aviso.
        var filtroAlmacen = string.Empty;
        if (candado.Restringido)
        {
            // Receives whether the lot carries an Almacen column; any reason other than Ninguno
            // means no rows are returned.
            var motivo = candado.Motivo(tieneAlmacen);
            if (motivo != MotivoSinCifras.Ninguno)
            {
                // Emptied on this path too, so the table never keeps rows from an earlier query.
                destino.Clear();
                return (true, motivo);
            }
            // Told whether IdAlmacen exists; the returned fragment is appended as is to the WHERE
            // clause by Sql.
            filtroAlmacen = candado.AlmacenDelLote(
                ReporteFiltros.ColExiste(cnn, "Lotes", "IdAlmacen"));
        }

        destino.Clear();
        using var cmd = new SqlCommand(
            Sql(tieneEstado, tieneAlmacen, incluirVencidos, filtroAlmacen), cnn);
        // With 0, only lots expiring today or earlier match.
        cmd.Parameters.AddWithValue("@dias", dias);
        new SqlDataAdapter(cmd).Fill(destino);
        return (true, MotivoSinCifras.Ninguno);
    }

    private static string Sql(bool tieneEstado, bool tieneAlmacen,
        bool incluirVencidos, string candado)
    {
        // A lot with null Estado counts as active.
        var siEstado = tieneEstado
            ? " AND ISNULL(l.Estado,'ACTIVO')='ACTIVO'" : "";
        // The lower bound is today, so a lot expiring today still appears with Días 0.
        var siVencido = incluirVencidos
            ? "" : " AND l.FechaCaducidad >= CAST(" + HorarioSistema.SqlAhora() + " AS date)";
        var selAlmacen = tieneAlmacen ? "ISNULL(l.Almacen,'')" : "''";
        // Both bounds use the date part of SqlAhora: with 30 days, a lot expiring 30 days from
        // today is included and one at 31 is not. The LEFT JOIN keeps lots without a matching
        // article, with empty Clave and Artículo, and rows come earliest expiry first.
        return $@"
                    SELECT ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Artículo,
                           ISNULL(l.NumeroLote,'') AS Lote, {selAlmacen} AS Almacén,
                           l.FechaCaducidad AS Caducidad,
                           DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS date), l.FechaCaducidad) AS [Días],
                           CAST(ISNULL(l.CantidadActual,0) AS decimal(18,2)) AS Cantidad
                    FROM dbo.Lotes l
                    LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = l.IdArticulo
                    WHERE ISNULL(l.CantidadActual,0) > 0 AND l.FechaCaducidad IS NOT NULL
                          AND l.FechaCaducidad <= DATEADD(DAY, @dias, CAST({HorarioSistema.SqlAhora()} AS date)){siEstado}{siVencido}{candado}
                    ORDER BY l.FechaCaducidad ASC";
    }

    /// <summary>
    /// Banda de aviso, no modal, en <see cref="lblAvisoFranquicia"/>. Con
    /// <paramref name="motivo"/> Cifras se oculta; si no, se pinta en tono
    /// neutro fijado en código.
    /// </summary>
    private void AvisoFranquicia(MotivoSinCifras motivo)
    {
        if (motivo == MotivoSinCifras.Ninguno)
        {
            lblAvisoFranquicia.Text = string.Empty;
            lblAvisoFranquicia.Visible = false;
            return;
        }
        var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Neutro);
        lblAvisoFranquicia.Appearance.BackColor = fondo;
        lblAvisoFranquicia.Appearance.ForeColor = texto;
        // The Use flags make the control apply the colours just set.
        lblAvisoFranquicia.Appearance.Options.UseBackColor = true;
        lblAvisoFranquicia.Appearance.Options.UseForeColor = true;
        lblAvisoFranquicia.Text = FranquiciaAlcance.Aviso(motivo);
        lblAvisoFranquicia.Visible = true;
    }

    private static bool TablaExiste(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        // Type 'U' limits the match to user tables, so a view with that name counts as absent.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The spinner accepts whole days from 0 to 3650, defaulting to 30, and expired lots start
    /// included. BringToFront makes the notice dock below the bar and the grid fill the remaining
    /// space.
    /// </summary>
    private void InitializeComponent()
    {
        _spDias = new SpinEdit();
        _chkVencidos = new CheckEdit();
        _grid = new GridControl();
        _view = new GridView();
        lblAvisoFranquicia = new LabelControl();

        Text = "Caducidades Próximas";
        ClientSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;

        barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(10, 8, 10, 8)
        };

        labelControl1 = new LabelControl
        {
            Text = "Vencen en los próximos (días):",
            AutoSizeMode = LabelAutoSizeMode.None,
            Size = new Size(160, 20),
            Margin = new Padding(0, 5, 5, 5)
        };
        barra.Controls.Add(labelControl1);

        _spDias.Size = new Size(70, 24);
        _spDias.Margin = new Padding(0, 3, 12, 3);
        _spDias.Properties.IsFloatValue = false;
        _spDias.Properties.MinValue = 0m;
        _spDias.Properties.MaxValue = 3650m;
        _spDias.Value = 30m;

        _chkVencidos.Size = new Size(150, 22);
        _chkVencidos.Margin = new Padding(0, 4, 12, 4);
        _chkVencidos.Properties.Caption = "Incluir vencidos";
        _chkVencidos.EditValue = true;

        btn = new SimpleButton
        {
            Text = "Consultar",
            Size = new Size(110, 26),
            Margin = new Padding(0, 2, 0, 2)
        };
        btn.Appearance.BackColor = Color.FromArgb(41, 128, 185);
        btn.Appearance.ForeColor = Color.White;
        btn.Appearance.Options.UseBackColor = true;
        btn.Appearance.Options.UseForeColor = true;

        barra.Controls.Add(_spDias);
        barra.Controls.Add(_chkVencidos);
        barra.Controls.Add(btn);
        Controls.Add(barra);

        lblAvisoFranquicia.Dock = DockStyle.Top;
        lblAvisoFranquicia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAvisoFranquicia.Appearance.Options.UseTextOptions = true;
        lblAvisoFranquicia.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblAvisoFranquicia.Padding = new Padding(10, 8, 10, 8);
        lblAvisoFranquicia.Visible = false;
        Controls.Add(lblAvisoFranquicia);
        lblAvisoFranquicia.BringToFront();

        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.ViewCollection.Add(_view);
        _view.GridControl = _grid;
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ShowFooter = true;
        Controls.Add(_grid);
        _grid.BringToFront();
    }
}

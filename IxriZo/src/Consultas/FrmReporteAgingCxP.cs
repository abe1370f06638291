/*
 * Builds an aging report of what is owed to suppliers as of a cut-off date. Consultar arms the CxP
 * lock and passes it with the date to AntiguedadProveedores.Leer, which returns null when the
 * supplier ledger is missing. Otherwise the result is copied into the form's DataTable and shown
 * in the grid. The internal id is hidden, and each money column listed by ColumnasDinero gets
 * currency format and a footer sum. Unlike the receivables report, there is no type filter.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Antigüedad de Cuentas por Pagar (CxP) a una fecha de corte.
/// </summary>
public sealed partial class FrmReporteAgingCxP : XtraForm
{
    private DateEdit _dtCorte = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private PanelControl barra = null!;
    private LabelControl labelControl1 = null!;
    private SimpleButton btn = null!;

    private readonly DataTable _dt = new();

    public FrmReporteAgingCxP()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _dtCorte.EditValue = HorarioSistema.Ahora().Date;
        btn.Click += (_, _) => Consultar();
    }

    private void Consultar()
    {
        try
        {
            // The lock is built before the connection opens and goes to Leer together with the
            // date.
            var candado = CandadoCxP.Armar();
            var corte = _dtCorte.EditValue is DateTime d ? d.Date : HorarioSistema.Ahora().Date;

            using var cn = SqlConnectionFactory.OpenNew(
                nameof(Consultar), @"C:\ixrizo-inst\IxriZo\Consultas\FrmReporteAgingCxP.cs");
            var dt = AntiguedadProveedores.Leer(cn, corte, candado);
            // Null means the supplier ledger is missing, so a message is shown and nothing is
            // loaded.
            if (dt == null)
            {
                XtraMessageBox.Show(
                    "Esta base todavía no tiene el libro de movimientos de proveedores " +
                    "(dbo.MovimientosProveedores), que es de donde sale lo que se le " +
                    "debe a cada uno.",
                    "Sin cartera", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _dt.Clear();
            // Columns are cleared as well as rows, so each run shows exactly the column set of the
            // new result.
            _dt.Columns.Clear();

            _dt.Merge(dt);
            _grid.DataSource = _dt;
            _view.PopulateColumns();

            // El id de proveedor es dato interno: al centro nomás el nombre.
            var colId = _view.Columns["IdProveedor"];
            if (colId != null) colId.Visible = false;

            foreach (var nombre in AntiguedadProveedores.ColumnasDinero)
            {
                var col = _view.Columns[nombre];
                if (col == null) continue;
                if (nombre == "Mas de 90") col.Caption = "> 90";
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = "c2";
                // Clearing first keeps a single sum in the footer of each column.
                col.Summary.Clear();
                col.Summary.Add(SummaryItemType.Sum, nombre, "{0:c2}");
            }

            var colProv = _view.Columns["Proveedor"];
            if (colProv != null) colProv.Width = 240;

            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("Error al generar el reporte:\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }
}

/*
 * Builds an aging report of what customers owe as of a cut-off date. The Consultar button checks
 * that the customer ledger exists, then runs SQL from LibroClientesSql with the date and the
 * optional customer-type filter taken from the combo. AntiguedadSaldoUi.Envejecer turns the raw
 * rows into aging buckets. The result is merged into the form's one DataTable, which is bound to
 * the grid. The type combo and the grouping checkbox are not in the designer; they are added to
 * the top bar when the form loads.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Aging de Cuentas por Cobrar (CxC) a una fecha de corte.
/// </summary>
public sealed partial class FrmReporteAgingCxC : XtraForm
{
    private PanelControl barra = null!;
    private LabelControl labelControl1 = null!;
    private DateEdit _dtCorte = null!;
    private SimpleButton btn = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    /// <summary>
    /// These two editors are built here, not in InitializeComponent, and only join the bar in the
    /// Load handler.
    /// </summary>
    private readonly ComboBoxEdit _cboTipo = new();
    private readonly CheckEdit _chkAgrupar = new();

    /// <summary>
    /// The same table instance is reused on every query, so the grid always stays bound to one
    /// object.
    /// </summary>
    private readonly DataTable _dt = new();

    public FrmReporteAgingCxC()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _dtCorte.EditValue = HorarioSistema.Ahora().Date;
        btn.Click += (_, _) => Consultar();
        // Turning grouping on or off reshapes the grid straight away, without querying again.
        _chkAgrupar.CheckedChanged += (_, _) =>
            TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");
        Load += (_, _) =>
        {
            TipoClienteReporte.AgregarABarra(barra, _cboTipo, _chkAgrupar, 365, 11, null);
            // The combo gets its items only on Load, after it has been placed on the bar.
            TipoClienteReporte.CargarCombo(_cboTipo);
        };
    }

    private void Consultar()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(
                nameof(Consultar), @"C:\ixrizo-inst\IxriZo\Consultas\FrmReporteAgingCxC.cs");

            var esquema = LibroClientesSql.Detectar(cn, null);
            // Without the ledger the method stops here: no query runs and the grid keeps its
            // earlier contents.
            if (!esquema.Existe)
            {
                XtraMessageBox.Show(
                    "Esta base todavía no tiene el libro de movimientos de clientes " +
                    "(dbo.MovimientosClientes), que es de donde sale lo que cada quien debe.",
                    "Sin cartera", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty or non-date editor falls back to today. .Date drops the time part, so only
            // the day goes to @corte.
            var corte = _dtCorte.EditValue is DateTime d ? d.Date : HorarioSistema.Ahora().Date;

            // The type column and the WHERE clause come from the combo, and AgregarParametro adds
            // the parameter that clause needs.
            var sql = LibroClientesSql.AsientosConCliente(esquema, TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente"), TipoClienteReporte.Where("cl.TipoCliente", _cboTipo));
            using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 180 };
            cmd.Parameters.AddWithValue("@corte", corte);
            TipoClienteReporte.AgregarParametro(cmd, _cboTipo);
            var raw = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteAgingCxC));

            // Clear removes rows but keeps the columns. Merge then adds the new rows and any
            // columns not seen before.
            _dt.Clear();
            _dt.Merge(AntiguedadSaldoUi.Envejecer(
                raw, corte, "IdCliente", "Cliente", "Cliente", "IdMovimiento",
                AntiguedadSaldoUi.Libro.Clientes, false, new[] { "Tipo de cliente" }));
            TipoClienteReporte.Canonizar(_dt, "Tipo de cliente");

            _grid.DataSource = _dt;
            _view.PopulateColumns();

            foreach (var nombre in new[] { "Saldo", "0-30", "31-60", "61-90", "Mas de 90", "A favor" })
            {
                var col = _view.Columns[nombre];
                if (col == null) continue;
                if (nombre == "Mas de 90") col.Caption = "> 90";
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = "c2";
                col.Summary.Add(SummaryItemType.Sum, nombre, "{0:c2}");
            }

            _view.BestFitColumns();
            // Grouping is applied again after the columns are rebuilt, using the checkbox's
            // current state.
            TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");
        }
        catch (Exception ex)
        {
            // Any failure, including a failed connection or query, ends up in this message box.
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

/*
 * Holds the request and result shapes for a sales-totals report form, plus small helpers for grid
 * columns, saved settings and sums. A request carries the dates, filters, costing choice,
 * comparison period, goal options and an optional SqlCommand; a result pairs the returned
 * DataTable with how it was calculated. Small structs wrap a table, a row index or a string map so
 * the static helpers can take them by ref. The column helpers work through _view and do nothing
 * when the grid lacks the named column.
 */
#nullable enable
#pragma warning disable
using System.Data;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraRichEdit;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Ventas;

public sealed partial class FrmReporteTotalesVentas : XtraForm
{
    /// <summary>
    /// Names of difference and percentage columns, matched by exact, case-sensitive name.
    /// </summary>
    private static readonly HashSet<string> _columnasSemaforo = new(StringComparer.Ordinal)
    {
        "DifTotal", "VarTotalPct",
        "DifCantidad", "VarCantidadPct",
        "DifUtilidad", "VarUtilidadPct",
        "DifTickets", "VarTicketsPct",
        "DifClientes", "VarClientesPct",
        "DifTicketPromedio", "VarTicketPromedioPct",
        "DifUtVentaPctPP", "DifUtCostoPctPP",
    };

    /// <summary>
    /// Strings and lists start out non-null so readers need no null checks; only TipoMeta and
    /// Comando may be null.
    /// </summary>
    private sealed class Peticion
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }

        public List<string> Eje { get; set; } = new();

        public MetodoCosteo Metodo { get; set; }

        public string CosteoTexto { get; set; } = "";

        public bool PuedeVerCosto { get; set; }

        public List<int> Almacenes { get; set; } = new();

        public string FiltroVentas { get; set; } = "";

        public string FiltroDevoluciones { get; set; } = "";

        public string CandadoNotasCredito { get; set; } = "";

        public bool Comparar { get; set; }

        public DateTime AntDesde { get; set; }

        public DateTime AntHasta { get; set; }

        public TotalesVentasSql.AlineacionAnterior Alineacion { get; set; }

        public int DiasDelPeriodo { get; set; }

        public int MinutosCorte { get; set; }

        public bool RestarDevoluciones { get; set; }

        public bool ExcluirNotasCredito { get; set; }

        public string FiltroArticulo { get; set; } = "";

        public MotivoSinCifras SinVentas { get; set; }

        public MotivoSinCifras SinNotasCredito { get; set; }

        public string MotivoComp { get; set; } = "";

        public bool CompEnConsulta { get; set; }

        public string RamaComprometido { get; set; } = "";

        public string JoinPedidoOrigen { get; set; } = "";

        public string ExprFechaVenta { get; set; } = "";

        public string? TipoMeta { get; set; }

        public List<int> TiendasMeta { get; set; } = new();

        public bool TodasMeta { get; set; }

        public string AvisoMeta { get; set; } = "";

        public SqlCommand? Comando { get; set; }
    }

    /// <summary>
    /// El resultado entero: la tabla y con qué se calculó.
    /// </summary>
    private sealed record Resultado(DataTable Tabla, CostoVentaSql.Plan? Plan, bool ConNotasCredito, bool HayMeta, string MetaTipo, string AvisoMeta);

    /// <summary>
    /// Single-field wrappers passed by ref to the static helpers below.
    /// </summary>
    private struct CapturaTabla
    {
        public DataTable dt;
    }

    private struct CapturaFila
    {
        public int fila;
    }

    private struct CapturaMapa
    {
        public Dictionary<string, string> mapa;
    }

    /// <summary>
    /// A disabled box keeps its current state.
    /// </summary>
    internal static void MarcarSiHabilitado(CheckEdit chk)
    {
        if (chk.Enabled) { chk.Checked = true; }
    }

    /// <summary>
    /// A missing key yields "" instead of throwing, so callers test Length.
    /// </summary>
    private static string LeerValor(string k, ref CapturaMapa a)
    {
        if (!a.mapa.TryGetValue(k, out string? v)) { return ""; }
        return v;
    }

    /// <summary>
    /// An empty or absent value, or a disabled combo, leaves the current selection untouched.
    /// </summary>
    private static void AplicarCombo(CheckedComboBoxEdit combo, string clave, ref CapturaMapa a)
    {
        string v = LeerValor(clave, ref a);
        if (v.Length > 0 && combo.Enabled) { combo.EditValue = v; }
    }

    /// <summary>
    /// Display format is set only when fmt is given; the sum format is currency when fmt equals
    /// FormatoDinero and N2 otherwise, even with no fmt.
    /// </summary>
    private void ConfigurarColumna(string campo, string titulo, string? fmt = null, bool suma = false, string? tip = null, FormatType tipo = FormatType.Numeric)
    {
        GridColumn? c = _view.Columns[campo];
        if (c == null) { return; }
        c.Caption = titulo;
        if (tip != null) { c.ToolTip = tip; }
        if (fmt != null)
        {
            c.DisplayFormat.FormatType = tipo;
            c.DisplayFormat.FormatString = fmt;
        }
        if (suma)
        {
            c.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            c.SummaryItem.DisplayFormat = fmt == FormatoDinero ? "{0:$#,##0.00}" : "{0:N2}";
        }
    }

    /// <summary>
    /// A missing column sums to 0 and DBNull cells count as zero, so 10.5, null and 4 give 14.5.
    /// </summary>
    private static decimal SumarDecimal(string col, ref CapturaTabla a) =>
        a.dt.Columns.Contains(col) ? a.dt.AsEnumerable().Sum(r => r.IsNull(col) ? 0m : Convert.ToDecimal(r[col])) : 0m;

    /// <summary>
    /// Same rules as SumarDecimal, summing as long.
    /// </summary>
    private static long SumarEntero(string col, ref CapturaTabla a) =>
        a.dt.Columns.Contains(col) ? a.dt.AsEnumerable().Sum(r => r.IsNull(col) ? 0L : Convert.ToInt64(r[col])) : 0L;

    /// <summary>
    /// Dividing by the absolute previous value keeps the sign of the change: 120 against 100 gives
    /// "+20.00 (20.00 %)", and 80 against -100 gives "+180.00 (180.00 %)". A zero previous value
    /// returns text instead of dividing by zero.
    /// </summary>
    internal static string TextoVariacion(decimal hoy, decimal ant)
    {
        if (ant == 0m) { return "sin comparativo"; }
        return $"{hoy - ant:+#,##0.00;-#,##0.00;0.00} ({Math.Round((hoy - ant) * 100m / Math.Abs(ant), 2):N2} %)";
    }

    /// <summary>
    /// Returns null when the grid has no such column instead of reading the cell.
    /// </summary>
    private object? ValorCelda(string col, ref CapturaFila a) =>
        _view.Columns[col] != null ? _view.GetRowCellValue(a.fila, col) : null;
}

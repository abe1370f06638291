/*
 * Records a supplier credit note in one of two modes, chosen by the subtype combo. With DEVOLUCION
 * the grid lists registered merchandise returns (_dtDev) and the note is linked to the focused
 * one. With the other subtypes it lists purchases that still have a balance (_dt), proposes a
 * distribution through NotaCreditoProveedorPlan, and lets each row be edited in pesos or in the
 * invoice currency. Load fills both tables, then AplicarModo swaps the grid source, and every edit
 * ends in Resumir, which rewrites the footer summary. Aplicar validates the note, asks for
 * confirmation, calls CuentasPorPagarService and, on success, closes with OK and sets
 * IdNotaGenerada.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Aplica una <b>nota de crédito del proveedor</b>: un documento suyo que
/// baja lo que le debemos.
///
/// <para>Con el tipo <b>DEVOLUCION</b> la nota documenta una devolución de
/// mercancía ya registrada, que ya bajó la cuenta. Con los demás tipos el importe
/// se reparte entre las compras con saldo, y lo que no se case con ninguna queda a
/// favor y baja igual el saldo del proveedor.</para>
///
/// <para>El importe se puede capturar en <b>pesos</b> o en la <b>moneda del
/// proveedor</b> (USD si se le compró en dólares). Las facturas con TC se muestran
/// en los dos importes al mismo tipo de cambio, y lo que se capture en su moneda se
/// traduce a pesos.</para>
/// </summary>
public sealed class FrmNotaCreditoProveedor : XtraForm
{
    private readonly int _idProveedor;
    private readonly string _nombreProveedor;
    /// <summary>
    /// Re-entrancy flag: it is true only while View_CellValueChanged raises the note amount itself,
    /// so that TxtImporte_EditValueChanged refreshes the summary instead of re-running Proponer and
    /// wiping the rows just typed.
    /// </summary>
    private bool _importeDeLaMoneda;

    /// <summary>Id del movimiento generado; 0 si se canceló.</summary>
    public int IdNotaGenerada { get; private set; }

    /// <summary>
    /// One row per open purchase. Aplicar is always in pesos. Moneda, TC and EnSuMoneda stay DBNull
    /// for peso purchases, and that DBNull in TC is the marker the editor guard and Proponer test.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// IdMovimiento must stay typed long, because RegistrarDevolucion and AplicarDevolucion unbox
    /// it with (long).
    /// </summary>
    private readonly DataTable _dtDev = new(); // devoluciones registradas

    /// <summary>
    /// <param name="idProveedor">El acreedor.</param>
    /// <param name="nombreProveedor">Para mostrarlo en encabezado.</param>
    /// </summary>
    public FrmNotaCreditoProveedor(int idProveedor, string nombreProveedor)
    {
        // Inside InitializeComponent the combo index and the amount are set before their handlers
        // are attached, so no handler runs before the tables below have their columns.
        InitializeComponent();

        Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
        Helpers.TablaAcomodo.RodarEnVezDeEncimar(this);

        _idProveedor = idProveedor;
        // Stored as empty rather than null because the name is interpolated into the confirmation
        // messages.
        _nombreProveedor = nombreProveedor ?? string.Empty;
        lblProv.Text = "Proveedor: " + _nombreProveedor;

        // PopulateColumns builds the grid columns from these names, and the rest of the form looks
        // them up by the same strings, so renaming one means changing every lookup.
        _dt.Columns.Add("IdCompra", typeof(int));
        _dt.Columns.Add("Folio", typeof(string));
        _dt.Columns.Add("Fecha", typeof(DateTime));
        _dt.Columns.Add("Saldo", typeof(decimal));
        _dt.Columns.Add("Aplicar", typeof(decimal));
        _dt.Columns.Add("Moneda", typeof(string));
        _dt.Columns.Add("TC", typeof(decimal));
        _dt.Columns.Add("EnSuMoneda", typeof(decimal));

        _dtDev.Columns.Add("IdMovimiento", typeof(long));
        _dtDev.Columns.Add("Fecha", typeof(DateTime));
        _dtDev.Columns.Add("Compra", typeof(string));
        _dtDev.Columns.Add("Referencia", typeof(string));
        _dtDev.Columns.Add("Importe", typeof(decimal));
        _dtDev.Columns.Add("Base", typeof(decimal));
        _dtDev.Columns.Add("IVA", typeof(decimal));
        _dtDev.Columns.Add("IEPS", typeof(decimal));

        // This is only the initial binding. Load's AplicarModo rebinds according to the subtype,
        // and the combo starts on DEVOLUCION (index 0).
        _grid.DataSource = _dt;
        _btnRegistrarDevolucion.Visible = false; // solo aplica con la nota de DEVOLUCION marcada
    }

    private void FrmNotaCreditoProveedor_Load(object sender, EventArgs e)
    {
        // Both tables must be filled before AplicarModo, because ConfigurarColumnasCompras decides
        // whether the currency columns are visible by looking at the rows already in _dt.
        CargarCompras();
        CargarDevoluciones();
        AplicarModo();
    }

    private void CboSubTipo_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Switching the subtype rebinds the grid and, in purchase mode, re-proposes the plan, so
        // manual edits to Aplicar are lost.
        AplicarModo();
    }
    private void TxtDesglose_EditValueChanged(object sender, EventArgs e) => Resumir();

    /// <summary>
    /// Outside return mode DevolucionElegida yields null, so a focus change there only refreshes
    /// the summary.
    /// </summary>
    private void View_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => TomarDevolucion();

    private void BtnRegistrarDevolucion_Click(object sender, EventArgs e) => RegistrarDevolucion();

    /// <summary>El subtipo que se está aplicando: con DEVOLUCION la cuenta sale de las devoluciones, no de las facturas.</summary>
    private bool EsDevolucion =>
        string.Equals(_cboSubTipo.Text?.Trim(), "DEVOLUCION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cambia lo que se muestra según el subtipo: una nota de DEVOLUCION documenta
    /// una devolución que ya bajó la cuenta —así que lo que se lista son las
    /// devoluciones registradas—; las demás rebajan facturas y ahí se aplican.
    /// </summary>
    private void AplicarModo()
    {
        // PopulateColumns rebuilds the columns from the new source on every switch, so captions,
        // formats and widths have to be applied again each time.
        if (EsDevolucion)
        {
            _grid.DataSource = _dtDev;
            _view.PopulateColumns();
            var idCol = _view.Columns["IdMovimiento"]; if (idCol != null) idCol.Visible = false;
            // Return rows are reference data only: the amount comes from the movement, not from
            // editing the grid.
            foreach (GridColumn col in _view.Columns) col.OptionsColumn.AllowEdit = false;
            var fe = _view.Columns["Fecha"]; if (fe != null) fe.Width = 110;
            foreach (var num in new[] { "Importe", "Base", "IVA", "IEPS" })
            {
                var c = _view.Columns[num];
                if (c == null) continue;
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = "n2";
                c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }
            _btnRegistrarDevolucion.Visible = true;
            // Copies the focused return into the amount boxes right away, so the note starts out
            // equal to the return.
            TomarDevolucion();
        }
        else
        {
            _grid.DataSource = _dt;
            _view.PopulateColumns();
            // Re-applies captions, editability and currency-column visibility that PopulateColumns
            // just reset.
            ConfigurarColumnasCompras();
            _btnRegistrarDevolucion.Visible = false;
            // Redistributes the current amount across the purchases, overwriting any Aplicar
            // values.
            Proponer();
        }
    }

    /// <summary>
    /// Las <b>devoluciones registradas</b> de este proveedor que aún no tienen
    /// nota de crédito. Es de donde sale una nota DEVOLUCION: la mercancía ya fue
    /// retirada y la cuenta ya bajó, solo falta el documento.
    /// </summary>
    private void CargarDevoluciones()
    {
        // Cleared first so the reload after RegistrarDevolucion does not duplicate rows; if the
        // query fails the list stays empty.
        _dtDev.Rows.Clear();
        try
        {
            // The filter returned by Resolver supplies the w.Compras fragment, which is appended
            // right after the last WHERE condition.
            var candado = CandadoCxP.Armar();
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            var w = candado.Resolver(cnn);

            // Con la columna de vínculo se dejan fuera las devoluciones que ya
            // tienen una nota vigente; donde el despliegue aún no la lleva, se
            // listan todas.
            bool conVinculo = Col(cnn, "NotasCreditoProveedor", "IdMovimientoDevolucion");
            // Without the breakdown columns the query selects three typed NULLs, so the reader
            // always gets eight columns in the same order.
            bool conDesglose = Col(cnn, "MovimientosProveedores", "ImporteBase");
            string cancelada = Compras.CreditoProveedorRepo.CanceladaSql("m", cnn, null);
            // An empty fragment from CanceladaSql adds no filter; a non-empty one is negated, so
            // cancelled movements are excluded.
            string movCancelada = cancelada.Length > 0 ? "AND NOT " + cancelada : "";
            // Returns the 300 most recent returns, by date and then id. When there is no folio or
            // no joined purchase, Compra falls back to IdCompra as text, and a NULL Activo counts
            // as active.
            using var cmd = new SqlCommand($@"
SELECT TOP 300 m.IdMovimientoProveedor, m.Fecha, ISNULL(c.Folio, CAST(m.IdCompra AS NVARCHAR(20))) AS Compra,
       ISNULL(m.Referencia, N'') AS Referencia, ISNULL(m.Monto, 0) AS Importe,
       {(conDesglose ? "m.ImporteBase, m.ImporteIva, m.ImporteIeps" : "CAST(NULL AS DECIMAL(18,2)), CAST(NULL AS DECIMAL(18,2)), CAST(NULL AS DECIMAL(18,2))")}
FROM dbo.MovimientosProveedores m
LEFT JOIN dbo.Compras c ON c.IdCompra = m.IdCompra
WHERE m.IdProveedor = @p
  AND m.Concepto = N'DevolucionMercancia'
  AND ISNULL(m.Activo, 1) = 1
  {movCancelada}
  {(conVinculo ? "AND NOT EXISTS (SELECT 1 FROM dbo.NotasCreditoProveedor n WHERE n.IdMovimientoDevolucion = m.IdMovimientoProveedor AND ISNULL(n.Cancelado, 0) = 0)" : "")}{w.Compras}
ORDER BY m.Fecha DESC, m.IdMovimientoProveedor DESC", cnn)
            { CommandTimeout = 30 };
            // The supplier id is the only value passed as a parameter; the interpolated pieces are
            // fragments chosen above or returned by the helpers.
            cmd.Parameters.AddWithValue("@p", _idProveedor);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                var row = _dtDev.NewRow();
                // Convert.ToInt64 accepts either an int or a bigint id column into the long
                // column.
                row["IdMovimiento"] = Convert.ToInt64(dr.GetValue(0));
                row["Fecha"] = dr.GetDateTime(1);
                row["Compra"] = dr.GetValue(2)?.ToString() ?? "";
                // GetString cannot meet a NULL here, because the query wraps Referencia in ISNULL.
                row["Referencia"] = dr.GetString(3);
                row["Importe"] = Convert.ToDecimal(dr.GetValue(4));
                // DBNull is kept rather than zero so that TomarDevolucion can tell a return
                // without a breakdown from one with a zero base.
                row["Base"] = dr.IsDBNull(5) ? DBNull.Value : dr.GetValue(5);
                row["IVA"] = dr.IsDBNull(6) ? DBNull.Value : dr.GetValue(6);
                row["IEPS"] = dr.IsDBNull(7) ? DBNull.Value : dr.GetValue(7);
                _dtDev.Rows.Add(row);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and shown as a warning; the form stays usable with an empty
            // return list.
            ErroresUi.Registrar("FrmNotaCreditoProveedor.CargarDevoluciones", ex);
            XtraMessageBox.Show(
                "No se pudieron leer las devoluciones registradas de este proveedor." +
                Environment.NewLine + Environment.NewLine + ex.Message,
                "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// COL_LENGTH yields NULL when either the table or the column is missing, so any non-null
    /// result means the column exists. The table name is always qualified with dbo.
    /// </summary>
    private static bool Col(SqlConnection cnn, string tabla, string col)
    {
        using var cmd = new SqlCommand(
            "SELECT COL_LENGTH(@t, @c)", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", col);
        var v = cmd.ExecuteScalar();
        return v is not null && v is not DBNull;
    }

    /// <summary>Devolución elegida (la fila enfocada de la lista).</summary>
    private DataRow? DevolucionElegida()
    {
        // In purchase mode there is never a chosen return, even if a row is focused.
        if (!EsDevolucion) return null;
        var r = _view.GetFocusedDataRow();
        // The table check rejects a focused row that belongs to _dt, for example just after a mode
        // switch.
        return r is not null && r.Table == _dtDev ? r : null;
    }

    /// <summary>
    /// Al cambiar la devolución elegida el importe de la nota se toma del movimiento
    /// —el cliente no inventa la cifra— y, si trae su desglose, se llenan las tres
    /// cajas; si no, las cajas del desglose se quedan como estaban.
    /// </summary>
    private void TomarDevolucion()
    {
        var d = DevolucionElegida();
        // With nothing chosen the boxes keep their values and only the summary is refreshed.
        if (d == null) { Resumir(); return; }
        // Setting the amount raises TxtImporte_EditValueChanged, which goes to Proponer; in return
        // mode Proponer only calls Resumir.
        _txtImporte.EditValue = Convert.ToDecimal(d["Importe"]);
        // The breakdown boxes are overwritten only when the movement has a base, and a NULL IVA or
        // IEPS becomes 0. For example, base 1000, IVA 160 and IEPS NULL fill the boxes with 1000,
        // 160 and 0.
        if (d["Base"] != DBNull.Value)
        {
            _txtSubtotal.EditValue = Convert.ToDecimal(d["Base"]);
            _txtIva.EditValue = d["IVA"] == DBNull.Value ? 0m : Convert.ToDecimal(d["IVA"]);
            _txtIeps.EditValue = d["IEPS"] == DBNull.Value ? 0m : Convert.ToDecimal(d["IEPS"]);
        }
        Resumir();
    }

    /// <summary>
    /// Abre el flujo de devolución para una compra del proveedor y, al terminar,
    /// recarga la lista y enfoca la devolución recién registrada.
    /// </summary>
    private void RegistrarDevolucion()
    {
        var compras = new List<(int, string)>();
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            // DisableTextEditor forces a pick among the listed items, so SelectedIndex always maps
            // into compras.
            var combo = new ComboBoxEdit { Properties = { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor } };
            foreach (var c in Compras.DevolucionProveedorService.ComprasDelProveedor(_idProveedor, cnn))
            {
                compras.Add((c.IdCompra, c.Folio));
                combo.Properties.Items.Add(c.Renglon);
            }
            // With no purchases to return from, the flow stops after an information message.
            if (compras.Count == 0)
            {
                XtraMessageBox.Show(
                    "Este proveedor no tiene compras vigentes de las cuales devolver mercancía.",
                    "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            combo.SelectedIndex = 0;

            // XtraInputBox returns null when cancelled; a missing selection also aborts.
            if (XtraInputBox.Show(new XtraInputBoxArgs
            {
                Caption = "Registrar la devolución",
                Prompt = "¿De qué compra es la mercancía que se le devolvió al proveedor?",
                Editor = combo,
                DefaultResponse = combo.EditValue,
                Owner = this,
            }) == null || combo.SelectedIndex < 0)
                return;

            var (idCompra, folio) = compras[combo.SelectedIndex];

            // El mayor id ya listado: después de recargar, la primera fila con uno
            // mayor es la devolución recién registrada.
            long antes = _dtDev.Rows.Cast<DataRow>()
                .Select(x => (long)x["IdMovimiento"]).DefaultIfEmpty(0).Max();

            // Runs modally. The list is reloaded whatever the dialog's result, and if nothing new
            // was recorded the loop below finds no row and the focus is left as it is.
            using (var frm = new FrmDevolucionProveedor(idCompra, _idProveedor, folio))
                frm.ShowDialog(this);

            // _dtDev is the grid's source in this mode, so the reload shows up in the grid
            // directly.
            CargarDevoluciones();
            for (int i = 0; i < _view.DataRowCount; i++)
            {
                var row = _view.GetDataRow(i);
                if (row is not null && (long)row["IdMovimiento"] > antes)
                { _view.FocusedRowHandle = i; break; }
            }
            // Copies the amount and breakdown of whatever row ends up focused.
            TomarDevolucion();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNotaCreditoProveedor.RegistrarDevolucion",
                "No se pudo abrir la devolución de la compra.", ex);
        }
    }

    /// <summary>
    /// A null box reads as 0, and a value that does not convert also gives 0, so the breakdown
    /// validation always receives numbers.
    /// </summary>
    private decimal Num(TextEdit t)
    { try { return Convert.ToDecimal(t.EditValue ?? 0m); } catch { return 0m; } }

    private void TxtImporte_EditValueChanged(object sender, EventArgs e)
    {
        // Si el cambio lo trajo la edición en la moneda del proveedor, no se
        // vuelve a proponer el plan: se perdería lo que se acaba de capturar.
        // Solo se movió el total.
        if (_importeDeLaMoneda) { Resumir(); return; }
        // Any typed change to the amount discards the current distribution and plans it again.
        Proponer();
    }

    /// <summary>El importe en pesos; <b>0</b> si no se ha capturado.</summary>
    private decimal Importe()
    {
        // Same fallback as Num: null or an unconvertible value gives 0, which the callers treat as
        // "not captured".
        try { return Convert.ToDecimal(_txtImporte.EditValue ?? 0m); }
        catch { return 0m; }
    }

    /// <summary>
    /// Dos columnas del mismo monto en <b>dos monedas distintas</b>: editar una
    /// recalcula la otra con el TC de la factura. Sin esto se podían capturar
    /// 200 USD y 200 MXN como si fuera lo mismo.
    /// </summary>
    private void View_CellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        var row = _view.GetDataRow(e.RowHandle);
        // A handle that maps to no data row is ignored.
        if (row == null) return;

        // Conversion applies only to rows with a positive TC; peso rows go straight to the
        // summary.
        if (row["TC"] is decimal tc && tc > 0)
        {
            // A cleared cell counts as 0, so the other column is reset to 0 as well.
            decimal v = e.Value == null || e.Value == DBNull.Value
                ? 0m : Convert.ToDecimal(e.Value);
            // Editing the currency column writes pesos into Aplicar through APesos, and editing
            // Aplicar writes the currency column back through AMoneda, both at this row's TC.
            if (e.Column.FieldName == "EnSuMoneda") row["Aplicar"] = MonedaProveedor.APesos(v, tc);
            else if (e.Column.FieldName == "Aplicar") row["EnSuMoneda"] = MonedaProveedor.AMoneda(v, tc);

            // Si lo aplicado supera el importe capturado, el importe de la nota
            // sube hasta lo aplicado.
            if (e.Column.FieldName == "EnSuMoneda")
            {
                // Skips deleted rows and DBNull cells, the same rule Resumir uses for its sum.
                decimal aplicado = System.Linq.Enumerable.Sum(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Cast<DataRow>(_dt.Rows),
                        x => x.RowState != DataRowState.Deleted && x["Aplicar"] != DBNull.Value),
                    x => Convert.ToDecimal(x["Aplicar"]));
                if (Importe() < aplicado)
                {
                    // The flag makes the amount's change handler skip Proponer, and the finally
                    // clears it even if the assignment throws.
                    _importeDeLaMoneda = true;
                    try { _txtImporte.EditValue = aplicado; }
                    finally { _importeDeLaMoneda = false; }
                }
            }
        }
        Resumir();
    }

    /// <summary>La columna en su moneda solo se edita en las compras que traen tipo de cambio.</summary>
    private void View_ShowingEditor(object sender, CancelEventArgs e)
    {
        // Only the currency column is guarded. In return mode no such column exists, so the
        // handler returns here.
        if (_view.FocusedColumn?.FieldName != "EnSuMoneda") return;
        var fila = _view.GetFocusedDataRow();
        // Peso purchases have DBNull in TC, so their currency cell cannot be edited.
        if (fila != null && fila["TC"] == DBNull.Value) e.Cancel = true;
    }

    private void BtnAplicar_Click(object sender, EventArgs e) => Aplicar();

    /// <summary>
    /// Compras del proveedor con saldo. Se traen <b>todas</b> (no solo las de una
    /// moneda) y se marca la que viene con TC.
    /// </summary>
    private void CargarCompras()
    {
        // On failure the table stays empty and the note can still be registered, entirely as a
        // credit in favor.
        _dt.Rows.Clear();
        try
        {
            var candado = CandadoCxP.Armar();
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            var w = candado.Resolver(cnn);
            // Moneda y TC existen recién con el despliegue de dólares: donde aún no
            // se ha agregado la columna, la nota se registra en pesos como antes.
            bool conMoneda = IxriZo.Consultas.ReporteFiltros.ColExiste(cnn, "Compras", "Moneda")
                          && IxriZo.Consultas.ReporteFiltros.ColExiste(cnn, "Compras", "TipoCambio");
            // Saldo falls back to Total when SaldoPendiente is NULL, and only positive balances
            // are listed, oldest first. Moneda is NULL for MXN, for a blank code or for a
            // non-positive TC; otherwise it holds the trimmed code.
            using var cmd = new SqlCommand($@"
SELECT c.IdCompra, ISNULL(c.Folio,'') AS Folio, c.Fecha,
       ISNULL(c.SaldoPendiente, c.Total) AS Saldo,
       {(conMoneda ? "CASE WHEN c.Moneda IS NULL OR RTRIM(c.Moneda) IN (N'', N'MXN') OR ISNULL(c.TipoCambio, 0) <= 0 THEN NULL ELSE RTRIM(c.Moneda) END" : "CAST(NULL AS NVARCHAR(3))")} AS Moneda,
       {(conMoneda ? "CAST(c.TipoCambio AS DECIMAL(18,6))" : "CAST(NULL AS DECIMAL(18,6))")} AS TC
FROM dbo.Compras c
WHERE c.IdProveedor = @p
  AND ISNULL(c.Cancelada,0) = 0
  AND ISNULL(c.SaldoPendiente, c.Total) > 0{w.Compras}
ORDER BY c.Fecha, c.IdCompra", cnn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@p", _idProveedor);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                var row = _dt.NewRow();
                // GetInt32 requires IdCompra to be an int column.
                row["IdCompra"] = dr.GetInt32(0);
                row["Folio"] = dr.GetString(1);
                row["Fecha"] = dr.GetDateTime(2);
                row["Saldo"] = dr.GetDecimal(3);
                row["Aplicar"] = 0m;
                // Under the CASE above, a non-null Moneda implies a positive TC, so TC can be read
                // without a null check here.
                if (!dr.IsDBNull(4))
                {
                    row["Moneda"] = dr.GetString(4);
                    row["TC"] = dr.GetDecimal(5);
                    row["EnSuMoneda"] = 0m;
                }
                _dt.Rows.Add(row);
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("FrmNotaCreditoProveedor.CargarCompras", ex);
            XtraMessageBox.Show(
                "No se pudieron leer las compras con saldo de este proveedor." +
                Environment.NewLine + Environment.NewLine +
                "La nota se puede registrar igual: quedará a favor y bajará su saldo, " +
                "solo que sin casarse con ninguna factura." +
                Environment.NewLine + Environment.NewLine + ex.Message,
                "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ConfigurarColumnasCompras()
    {
        // The id stays in the table for matching plan lines but is hidden from the user.
        var c = _view.Columns["IdCompra"]; if (c != null) c.Visible = false;
        var fo = _view.Columns["Folio"];
        if (fo != null) { fo.Caption = "Folio"; fo.Width = 140; fo.OptionsColumn.AllowEdit = false; }
        var fe = _view.Columns["Fecha"];
        if (fe != null) { fe.Caption = "Fecha"; fe.Width = 110; fe.OptionsColumn.AllowEdit = false; }
        // Of these two columns only Aplicar accepts edits; Saldo is reference only.
        foreach (var campo in new[] { "Saldo", "Aplicar" })
        {
            var col = _view.Columns[campo];
            if (col == null) continue;
            col.Caption = campo == "Saldo" ? "Saldo pendiente" : "Aplicar";
            col.Width = 130;
            col.OptionsColumn.AllowEdit = campo == "Aplicar";
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = "n2";
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }

        // Las columnas de dólares solo aparecen si alguna factura trae TC: mostrar
        // un USD en una nota toda en pesos sería peor que no mostrarlo.
        bool conMonedaExtranjera = System.Linq.Enumerable.Any(
            System.Linq.Enumerable.Cast<DataRow>(_dt.Rows),
            r => r.RowState != DataRowState.Deleted && r["TC"] != DBNull.Value);

        var mn = _view.Columns["Moneda"];
        // Moneda, TC and EnSuMoneda share the same visibility, so either all three show or none
        // does.
        if (mn != null) { mn.Caption = "Moneda"; mn.Width = 60; mn.OptionsColumn.AllowEdit = false; mn.Visible = conMonedaExtranjera; }

        var tc = _view.Columns["TC"];
        if (tc != null)
        {
            tc.Caption = "Tipo de cambio de la factura";
            tc.Width = 110; tc.OptionsColumn.AllowEdit = false; tc.Visible = conMonedaExtranjera;
            tc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // Four decimals so the rate shows with more precision than the two-decimal amounts.
            tc.DisplayFormat.FormatString = "n4";
        }

        var enMoneda = _view.Columns["EnSuMoneda"];
        if (enMoneda != null)
        {
            enMoneda.Caption = "Aplicar en su moneda";
            enMoneda.Width = 130;
            enMoneda.OptionsColumn.AllowEdit = true;
            enMoneda.Visible = conMonedaExtranjera;
            enMoneda.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            enMoneda.DisplayFormat.FormatString = "n2";
            enMoneda.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }
        // AplicarModo calls this method on every switch to purchase mode; the flag keeps
        // ShowingEditor from being subscribed more than once.
        if (!_mejorada)
        {
            Reportes.GridViewHelper.AplicarTodasMejoras(_view);
            _view.ShowingEditor += View_ShowingEditor;
            _mejorada = true;
        }
    }

    // Una vez puesto el gancho es suficiente; repetirlo cada vez que se recarga
    // la tabla no hace nada útil.
    private bool _mejorada;

    /// <summary>El aviso de la validación del desglose de la nota; vacío si cuadra.</summary>
    private string AvisoDesglose() =>
        Core.Compras.DesgloseCreditoProveedor.ValidarNota(
            Importe(), Num(_txtSubtotal), Num(_txtIva), Num(_txtIeps));

    /// <summary>Plan sugerido para repartir el importe entre las compras abiertas.</summary>
    private void Proponer()
    {
        if (EsDevolucion) { Resumir(); return; }   // una devolución se casa con su propia compra
        // Passes only non-deleted rows, each with its id, date and balance;
        // NotaCreditoProveedorPlan.Planear decides the split for the amount in pesos.
        var abiertas = new List<NotaCreditoProveedorPlan.CompraAbierta>();
        foreach (DataRow r in _dt.Rows)
            if (r.RowState != DataRowState.Deleted)
                abiertas.Add(new NotaCreditoProveedorPlan.CompraAbierta(
                    Convert.ToInt32(r["IdCompra"]), Convert.ToDateTime(r["Fecha"]),
                    Convert.ToDecimal(r["Saldo"])));
        var plan = NotaCreditoProveedorPlan.Planear(Importe(), abiertas);
        // Every row is reset to 0 first, so purchases left out of the plan show 0; EnSuMoneda is
        // reset only where a TC exists.
        foreach (DataRow r in _dt.Rows)
        {
            r["Aplicar"] = 0m;
            if (r["TC"] != DBNull.Value) r["EnSuMoneda"] = 0m;
        }
        // Each plan line is matched to its row by IdCompra, and the search stops at the first
        // match; a line with no matching row changes nothing.
        foreach (var ap in plan.Aplicaciones)
            foreach (DataRow r in _dt.Rows)
                if (Convert.ToInt32(r["IdCompra"]) == ap.IdCompra)
                {
                    r["Aplicar"] = ap.Importe;
                    // Lo aplicado está aquí en pesos: en su moneda se convierte al TC de la factura.
                    if (r["TC"] is decimal tc && tc > 0) r["EnSuMoneda"] = MonedaProveedor.AMoneda(ap.Importe, tc);
                    break;
                }
        Resumir();
    }

    /// <summary>Resumen al pie mientras se captura.</summary>
    private void Resumir()
    {
        // Commits the cell being edited into its DataRow before the sums below read it.
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        // The breakdown is checked only once an amount exists, so an empty note never shows a
        // breakdown warning.
        var aviso = Importe() > 0 ? AvisoDesglose() : "";
        if (EsDevolucion)
        {
            // Three messages: the return that is focused, a note that there are no returns without
            // a note, or a prompt to pick one.
            var d = DevolucionElegida();
            _lblResumen.Text = d != null
                ? $"Documenta la devolución del {Convert.ToDateTime(d["Fecha"]):dd/MM/yyyy} (compra {d["Compra"]}) " +
                  $"por {Convert.ToDecimal(d["Importe"]):N2}, que YA bajó lo que se le debe al proveedor: " +
                  "la nota no lo vuelve a bajar." + (aviso.Length > 0 ? " " + aviso : "")
                : _dtDev.Rows.Count == 0
                    ? "Este proveedor no tiene devoluciones registradas sin nota. Si la mercancía todavía " +
                      "no se registró como devuelta, presione «Registrar la devolución de la mercancía…»."
                    : "Elija la devolución que documenta esta nota, o registre la de la mercancía que todavía no se registró.";
            // In return mode only a breakdown warning turns the text red; the amount is never
            // compared with the applied total.
            _lblResumen.Appearance.ForeColor = aviso.Length > 0
                ? ColorSemantico.Malo : System.Drawing.Color.Black;
            return;
        }
        decimal aplicado = 0m;
        foreach (DataRow r in _dt.Rows)
            if (r.RowState != DataRowState.Deleted && r["Aplicar"] != DBNull.Value)
                aplicado += Convert.ToDecimal(r["Aplicar"]);
        // The remainder is rounded to cents. For example, total 1000 with 600 and 250 applied
        // gives 150 in favor; 1100 applied gives -100 and a red warning; exactly 1000 reads as
        // fully applied.
        decimal total = Importe(), resto = Math.Round(total - aplicado, 2, MidpointRounding.AwayFromZero);
        _lblResumen.Text = total <= 0
            ? "Capture el importe de la nota."
            : resto > 0
                ? $"Nota por {total:N2} · se aplican {aplicado:N2} a las compras marcadas · " +
                  $"quedan {resto:N2} a favor, que bajan el saldo del proveedor aunque no " +
                  "se casen con ninguna factura."
                : resto < 0
                    ? $"Se están aplicando {aplicado:N2}, MÁS que los {total:N2} de la nota. " +
                      "Ajuste las cantidades: acreditar de más le baja al proveedor una deuda que él no acreditó."
                    : $"Nota por {total:N2} · aplicada por completo a las compras marcadas.";
        if (aviso.Length > 0) _lblResumen.Text += " " + aviso;
        // Red on over-application or a breakdown warning, black otherwise.
        _lblResumen.Appearance.ForeColor = resto < 0 || aviso.Length > 0
            ? ColorSemantico.Malo : System.Drawing.Color.Black;
    }

    /// <summary>Registra una nota de DEVOLUCIÓN ligada a la devolución elegida.</summary>
    private void AplicarDevolucion(decimal nota)
    {
        var d = DevolucionElegida();
        // Without a chosen return nothing is sent; the message points to the button that records
        // one.
        if (d == null)
        {
            XtraMessageBox.Show(
                "Una nota de DEVOLUCIÓN documenta una devolución ya registrada: " +
                "elíjala de la lista." + Environment.NewLine + Environment.NewLine +
                "Si la mercancía todavía no se registró como devuelta, presione " +
                "«Registrar la devolución de la mercancía…»: la saca del almacén y " +
                "le abona al proveedor, y la nota se liga a ella.",
                "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The default button is No, and any answer other than Yes cancels.
        if (XtraMessageBox.Show(
                $"La nota de {_nombreProveedor} por {nota:N2} va a documentar la devolución del " +
                $"{Convert.ToDateTime(d["Fecha"]):dd/MM/yyyy} (compra {d["Compra"]})." +
                Environment.NewLine + Environment.NewLine +
                "Esa devolución ya bajó lo que se le debe al proveedor: la nota NO lo vuelve a bajar." +
                Environment.NewLine + Environment.NewLine + "¿Registrarla?",
            "Nota de crédito", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            // This DTO has no Aplicaciones: the subtype is fixed to DEVOLUCION, the breakdown
            // comes from the boxes, and IdMovimientoDevolucion carries the link.
            var dto = new AplicarNotaCreditoProveedorDto
            {
                IdProveedor = _idProveedor,
                SubTipo = "DEVOLUCION",
                Concepto = _txtConcepto.Text?.Trim() ?? string.Empty,
                Importe = nota,
                UUID = _txtUuid.Text?.Trim() ?? string.Empty,
                Usuario = Program.UsuarioActual?.Usuario ?? string.Empty,
                Subtotal = Num(_txtSubtotal),
                Iva = Num(_txtIva),
                Ieps = Num(_txtIeps),
                // Liga la nota con la devolución que documenta.
                IdMovimientoDevolucion = (long)d["IdMovimiento"],
            };
            var svc = new CuentasPorPagarService();
            // Waits synchronously on the UI thread, and exceptions from the call reach the catch
            // below.
            var res = svc.AplicarNotaCreditoAsync(dto).GetAwaiter().GetResult();
            // A failed result leaves the form open with the service's message.
            if (!res.Exitoso)
            {
                XtraMessageBox.Show(res.Mensaje, "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Set only on success, just before closing with OK.
            IdNotaGenerada = res.IdGenerado;
            XtraMessageBox.Show(
                "Nota " + res.FolioGenerado + " registrada." + Environment.NewLine + res.Mensaje,
                "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNotaCreditoProveedor.AplicarDevolucion",
                "No se registró la nota de crédito: la cuenta del proveedor quedó como estaba.", ex);
        }
    }

    /// <summary>Registra la nota y sus aplicaciones (multi-documento).</summary>
    private void Aplicar()
    {
        // Commits any open cell edit so the loop reads the final values.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        decimal nota = Importe();
        // Zero, negative or unconvertible amounts stop here, and the focus goes back to the amount
        // box.
        if (nota <= 0)
        {
            XtraMessageBox.Show("Capture el importe de la nota.", "Nota de crédito",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtImporte.Focus();
            return;
        }

        // El desglose se valida antes de preguntar: una respuesta afirmativa que
        // después se rechaza por el desglose es ruido para el usuario.
        string aviso = AvisoDesglose();
        if (aviso.Length > 0)
        {
            XtraMessageBox.Show(aviso, "Nota de crédito",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtSubtotal.Focus();
            return;
        }

        // Return notes leave before the per-row checks, since _dt plays no part in them.
        if (EsDevolucion)
        {
            AplicarDevolucion(nota);
            return;
        }

        // Only rows with a positive Aplicar become applications; zero or negative rows are skipped
        // without notice.
        var aplicaciones = new List<AplicacionDocumentoProveedor>();
        decimal sumaAplicar = 0m;
        foreach (DataRow r in _dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            decimal aplicar = r["Aplicar"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Aplicar"]);
            if (aplicar <= 0) continue;
            decimal saldo = Convert.ToDecimal(r["Saldo"]);
            // The first row over its balance aborts the whole operation, and nothing is sent.
            if (aplicar > saldo)
            {
                XtraMessageBox.Show(
                    $"A la compra {r["Folio"]} se le están aplicando {aplicar:N2} y solo se le deben {saldo:N2}."
                    + Environment.NewLine + Environment.NewLine
                    + "Aplicar de más deja el saldo de ese documento en negativo: un saldo a "
                    + "favor por factura que no existe en el estado de cuenta del proveedor y "
                    + "que quien concilia no puede casar con nada.",
                    "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            aplicaciones.Add(new AplicacionDocumentoProveedor
            {
                IdDocumento = Convert.ToInt32(r["IdCompra"]),
                TipoDocumento = "COMPRA",
                ImporteAplicado = aplicar,
            });
            sumaAplicar += aplicar;
        }

        // Aplicar MÁS de lo capturado reduce la deuda de más: acreditar de más a un proveedor.
        if (sumaAplicar > nota)
        {
            XtraMessageBox.Show(
                $"Se están aplicando {sumaAplicar:N2} y la nota es de {nota:N2}." + Environment.NewLine + Environment.NewLine +
                "Acreditar de más le baja al proveedor una deuda que él no acreditó, y eso no se descubre hasta conciliar su estado de cuenta.",
                "Nota de crédito",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // For example, a note of 1000 with 850 applied leaves 150 to mention; with nothing left
        // the extra paragraph is empty.
        decimal quedaAFavor = Math.Round(nota - sumaAplicar, 2, MidpointRounding.AwayFromZero);
        string remanente = quedaAFavor > 0
            ? Environment.NewLine + Environment.NewLine +
              $"Quedan {quedaAFavor:N2} SIN casar con ninguna factura. El saldo del proveedor baja " +
              $"por el importe completo de la nota; ese remanente queda registrado en ella."
            : string.Empty;
        // The count shown is the number of applications collected, that is, purchases with a
        // positive amount.
        if (XtraMessageBox.Show(
                $"Se va a registrar una nota de crédito de {_nombreProveedor} por {nota:N2}, " +
                $"aplicada a {aplicaciones.Count} compra(s)." + remanente +
                Environment.NewLine + Environment.NewLine + "¿Aplicarla?",
                "Nota de crédito",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            // SubTipo is the combo text, DESCUENTO or AJUSTE by the time this line runs, and the
            // DTO carries the full list of applications.
            var dto = new AplicarNotaCreditoProveedorDto
            {
                IdProveedor = _idProveedor,
                SubTipo = _cboSubTipo.Text?.Trim() ?? "DEVOLUCION",
                Concepto = _txtConcepto.Text?.Trim() ?? string.Empty,
                Importe = nota,
                UUID = _txtUuid.Text?.Trim() ?? string.Empty,
                Usuario = Program.UsuarioActual?.Usuario ?? string.Empty,
                Aplicaciones = aplicaciones,
                Subtotal = Num(_txtSubtotal),
                Iva = Num(_txtIva),
                Ieps = Num(_txtIeps),
            };
            var svc = new CuentasPorPagarService();
            // Same synchronous wait as in AplicarDevolucion.
            var res = svc.AplicarNotaCreditoAsync(dto).GetAwaiter().GetResult();
            if (!res.Exitoso)
            {
                // A rejection is shown with an error icon here, and the form stays open so the
                // user can correct and retry.
                XtraMessageBox.Show(res.Mensaje, "Nota de crédito",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The caller reads this id after the dialog returns OK.
            IdNotaGenerada = res.IdGenerado;
            XtraMessageBox.Show(
                "Nota " + res.FolioGenerado + " aplicada." + Environment.NewLine +
                "El saldo del proveedor bajó y el movimiento quedó en su estado de cuenta.",
                "Nota de crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNotaCreditoProveedor.Aplicar",
                "No se aplicó la nota de crédito: la cuenta del proveedor quedó como estaba.", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private IContainer components;
    private TableLayoutPanel raiz;
    private LabelControl lblProv;
    private LabelControl lblTipo;
    private ComboBoxEdit _cboSubTipo;
    private LabelControl lblImporte;
    private TextEdit _txtImporte;
    private LabelControl lblDesglose;
    private FlowLayoutPanel desglose;
    private LabelControl lblSubtotal;
    private TextEdit _txtSubtotal;
    private LabelControl lblIva;
    private TextEdit _txtIva;
    private LabelControl lblIeps;
    private TextEdit _txtIeps;
    private LabelControl lblConcepto;
    private TextEdit _txtConcepto;
    private LabelControl lblUuid;
    private TextEdit _txtUuid;
    private LabelControl _lblResumen;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;
    private FlowLayoutPanel pie;
    private SimpleButton btnAplicar;
    private SimpleButton btnCancelar;
    private SimpleButton _btnRegistrarDevolucion;

    /// <summary>
    /// Builds a nine-row, two-column table in which row 7, the grid, takes the remaining height.
    /// The footer flows right to left, so Cancel sits rightmost, then Aplicar, then the return
    /// button. Each handler is attached only after its control's initial value is set.
    /// </summary>
    private void InitializeComponent()
    {
        raiz = new TableLayoutPanel();
        lblProv = new LabelControl();
        lblTipo = new LabelControl();
        _cboSubTipo = new ComboBoxEdit();
        lblImporte = new LabelControl();
        _txtImporte = new TextEdit();
        lblDesglose = new LabelControl();
        desglose = new FlowLayoutPanel();
        lblSubtotal = new LabelControl();
        _txtSubtotal = new TextEdit();
        lblIva = new LabelControl();
        _txtIva = new TextEdit();
        lblIeps = new LabelControl();
        _txtIeps = new TextEdit();
        lblConcepto = new LabelControl();
        _txtConcepto = new TextEdit();
        lblUuid = new LabelControl();
        _txtUuid = new TextEdit();
        _lblResumen = new LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        pie = new FlowLayoutPanel();
        btnAplicar = new SimpleButton();
        btnCancelar = new SimpleButton();
        _btnRegistrarDevolucion = new SimpleButton();
        ((ISupportInitialize)_cboSubTipo.Properties).BeginInit();
        ((ISupportInitialize)_txtImporte.Properties).BeginInit();
        ((ISupportInitialize)_txtSubtotal.Properties).BeginInit();
        ((ISupportInitialize)_txtIva.Properties).BeginInit();
        ((ISupportInitialize)_txtIeps.Properties).BeginInit();
        ((ISupportInitialize)_txtConcepto.Properties).BeginInit();
        ((ISupportInitialize)_txtUuid.Properties).BeginInit();
        ((ISupportInitialize)_grid).BeginInit();
        ((ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        //
        // raiz
        //
        raiz.Dock = DockStyle.Fill;
        raiz.AutoScroll = true;
        raiz.ColumnCount = 2;
        raiz.RowCount = 9;
        raiz.Padding = new Padding(12, 10, 12, 8);
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        //
        // lblProv
        //
        lblProv.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
        lblProv.Appearance.Options.UseFont = true;
        lblProv.AutoSizeMode = LabelAutoSizeMode.None;
        lblProv.Dock = DockStyle.Fill;
        lblProv.Margin = new Padding(0, 0, 0, 8);
        lblProv.MinimumSize = new System.Drawing.Size(0, 20);
        lblProv.Name = "lblProv";
        lblProv.TabIndex = 0;
        lblProv.Text = "Proveedor:";
        //
        // lblTipo
        //
        lblTipo.AutoSizeMode = LabelAutoSizeMode.None;
        lblTipo.Anchor = AnchorStyles.Left;
        lblTipo.Margin = new Padding(0, 0, 8, 6);
        lblTipo.Size = new System.Drawing.Size(120, 18);
        lblTipo.Name = "lblTipo";
        lblTipo.TabIndex = 1;
        lblTipo.Text = "Tipo de nota:";
        //
        // _cboSubTipo
        //
        _cboSubTipo.Anchor = AnchorStyles.Left;
        _cboSubTipo.Margin = new Padding(0, 0, 0, 6);
        _cboSubTipo.Name = "_cboSubTipo";
        _cboSubTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboSubTipo.Properties.Items.AddRange(new object[] { "DEVOLUCION", "DESCUENTO", "AJUSTE" });
        _cboSubTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cboSubTipo.SelectedIndex = 0;
        _cboSubTipo.Size = new System.Drawing.Size(160, 22);
        _cboSubTipo.TabIndex = 2;
        _cboSubTipo.SelectedIndexChanged += CboSubTipo_SelectedIndexChanged;
        //
        // lblImporte
        //
        lblImporte.AutoSizeMode = LabelAutoSizeMode.None;
        lblImporte.Anchor = AnchorStyles.Left;
        lblImporte.Margin = new Padding(0, 0, 8, 6);
        lblImporte.Size = new System.Drawing.Size(120, 18);
        lblImporte.Name = "lblImporte";
        lblImporte.TabIndex = 3;
        lblImporte.Text = "Importe:";
        //
        // _txtImporte
        //
        _txtImporte.EditValue = 0m;
        _txtImporte.Anchor = AnchorStyles.Left;
        _txtImporte.Margin = new Padding(0, 0, 0, 6);
        _txtImporte.Name = "_txtImporte";
        _txtImporte.Properties.Mask.EditMask = "n2";
        _txtImporte.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
        _txtImporte.Size = new System.Drawing.Size(160, 22);
        _txtImporte.TabIndex = 4;
        _txtImporte.EditValueChanged += TxtImporte_EditValueChanged;
        //
        // lblDesglose
        //
        lblDesglose.AutoSizeMode = LabelAutoSizeMode.None;
        lblDesglose.Anchor = AnchorStyles.Left;
        lblDesglose.Margin = new Padding(0, 0, 8, 6);
        lblDesglose.Size = new System.Drawing.Size(120, 18);
        lblDesglose.Name = "lblDesglose";
        lblDesglose.Text = "Desglose del CFDI:";
        //
        // desglose
        //
        desglose.AutoSize = true;
        desglose.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        desglose.Dock = DockStyle.Fill;
        desglose.Margin = new Padding(0, 0, 0, 6);
        desglose.WrapContents = true;
        desglose.Name = "desglose";
        //
        // lblSubtotal
        //
        lblSubtotal.AutoSizeMode = LabelAutoSizeMode.None;
        lblSubtotal.Margin = new Padding(0, 4, 4, 0);
        lblSubtotal.Size = new System.Drawing.Size(56, 18);
        lblSubtotal.Name = "lblSubtotal";
        lblSubtotal.Text = "Subtotal:";
        //
        // _txtSubtotal
        //
        _txtSubtotal.Margin = new Padding(0, 0, 12, 0);
        _txtSubtotal.Name = "_txtSubtotal";
        _txtSubtotal.Properties.Mask.EditMask = "n2";
        _txtSubtotal.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
        _txtSubtotal.Size = new System.Drawing.Size(110, 22);
        _txtSubtotal.EditValueChanged += TxtDesglose_EditValueChanged;
        //
        // lblIva
        //
        lblIva.AutoSizeMode = LabelAutoSizeMode.None;
        lblIva.Margin = new Padding(0, 4, 4, 0);
        lblIva.Size = new System.Drawing.Size(30, 18);
        lblIva.Name = "lblIva";
        lblIva.Text = "IVA:";
        //
        // _txtIva
        //
        _txtIva.Margin = new Padding(0, 0, 12, 0);
        _txtIva.Name = "_txtIva";
        _txtIva.Properties.Mask.EditMask = "n2";
        _txtIva.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
        _txtIva.Size = new System.Drawing.Size(100, 22);
        _txtIva.EditValueChanged += TxtDesglose_EditValueChanged;
        //
        // lblIeps
        //
        lblIeps.AutoSizeMode = LabelAutoSizeMode.None;
        lblIeps.Margin = new Padding(0, 4, 4, 0);
        lblIeps.Size = new System.Drawing.Size(34, 18);
        lblIeps.Name = "lblIeps";
        lblIeps.Text = "IEPS:";
        //
        // _txtIeps
        //
        _txtIeps.Margin = new Padding(0, 0, 0, 0);
        _txtIeps.Name = "_txtIeps";
        _txtIeps.Properties.Mask.EditMask = "n2";
        _txtIeps.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
        _txtIeps.Size = new System.Drawing.Size(100, 22);
        _txtIeps.EditValueChanged += TxtDesglose_EditValueChanged;
        desglose.Controls.Add(lblSubtotal);
        desglose.Controls.Add(_txtSubtotal);
        desglose.Controls.Add(lblIva);
        desglose.Controls.Add(_txtIva);
        desglose.Controls.Add(lblIeps);
        desglose.Controls.Add(_txtIeps);
        //
        // lblConcepto
        //
        lblConcepto.AutoSizeMode = LabelAutoSizeMode.None;
        lblConcepto.Anchor = AnchorStyles.Left;
        lblConcepto.Margin = new Padding(0, 0, 8, 6);
        lblConcepto.Size = new System.Drawing.Size(120, 18);
        lblConcepto.Name = "lblConcepto";
        lblConcepto.TabIndex = 5;
        lblConcepto.Text = "Concepto:";
        //
        // _txtConcepto
        //
        _txtConcepto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtConcepto.Margin = new Padding(0, 0, 0, 6);
        _txtConcepto.Name = "_txtConcepto";
        _txtConcepto.Size = new System.Drawing.Size(200, 22);
        _txtConcepto.TabIndex = 6;
        //
        // lblUuid
        //
        lblUuid.AutoSizeMode = LabelAutoSizeMode.None;
        lblUuid.Anchor = AnchorStyles.Left;
        lblUuid.Margin = new Padding(0, 0, 8, 6);
        lblUuid.Size = new System.Drawing.Size(120, 18);
        lblUuid.Name = "lblUuid";
        lblUuid.TabIndex = 7;
        lblUuid.Text = "UUID (opcional):";
        //
        // _txtUuid
        //
        _txtUuid.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtUuid.Margin = new Padding(0, 0, 0, 6);
        _txtUuid.MaximumSize = new System.Drawing.Size(320, 0);
        _txtUuid.Name = "_txtUuid";
        _txtUuid.Size = new System.Drawing.Size(200, 22);
        _txtUuid.TabIndex = 8;
        //
        // _lblResumen
        //
        _lblResumen.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F);
        _lblResumen.Appearance.Options.UseFont = true;
        _lblResumen.Appearance.Options.UseTextOptions = true;
        _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
        _lblResumen.Dock = DockStyle.Fill;
        _lblResumen.Margin = new Padding(0, 2, 0, 6);
        _lblResumen.MinimumSize = new System.Drawing.Size(0, 34);
        _lblResumen.Name = "_lblResumen";
        _lblResumen.TabIndex = 9;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Margin = new Padding(0, 0, 0, 8);
        _grid.MinimumSize = new System.Drawing.Size(0, 120);
        _grid.Name = "_grid";
        _grid.TabIndex = 10;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsView.ShowGroupPanel = false;
        _view.CellValueChanged += View_CellValueChanged;
        _view.FocusedRowChanged += View_FocusedRowChanged;
        //
        // pie
        //
        pie.Dock = DockStyle.Fill;
        pie.FlowDirection = FlowDirection.RightToLeft;
        pie.Margin = new Padding(0, 0, 0, 0);
        pie.MinimumSize = new System.Drawing.Size(0, 36);
        pie.WrapContents = false;
        //
        // btnAplicar
        //
        btnAplicar.Margin = new Padding(0, 2, 0, 0);
        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new System.Drawing.Size(110, 30);
        btnAplicar.TabIndex = 11;
        btnAplicar.Text = "Aplicar nota";
        btnAplicar.Click += BtnAplicar_Click;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Margin = new Padding(8, 2, 0, 0);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(100, 30);
        btnCancelar.TabIndex = 12;
        btnCancelar.Text = "Cancelar";
        //
        // _btnRegistrarDevolucion
        //
        _btnRegistrarDevolucion.Margin = new Padding(8, 2, 0, 0);
        _btnRegistrarDevolucion.Name = "_btnRegistrarDevolucion";
        _btnRegistrarDevolucion.Size = new System.Drawing.Size(250, 30);
        _btnRegistrarDevolucion.Text = "Registrar la devolución de la mercancía…";
        _btnRegistrarDevolucion.Click += BtnRegistrarDevolucion_Click;
        pie.Controls.Add(btnCancelar);
        pie.Controls.Add(btnAplicar);
        pie.Controls.Add(_btnRegistrarDevolucion);
        raiz.Controls.Add(lblProv, 0, 0);
        raiz.SetColumnSpan(lblProv, 2);
        raiz.Controls.Add(lblTipo, 0, 1);
        raiz.Controls.Add(_cboSubTipo, 1, 1);
        raiz.Controls.Add(lblImporte, 0, 2);
        raiz.Controls.Add(_txtImporte, 1, 2);
        raiz.Controls.Add(lblDesglose, 0, 3);
        raiz.Controls.Add(desglose, 1, 3);
        raiz.Controls.Add(lblConcepto, 0, 4);
        raiz.Controls.Add(_txtConcepto, 1, 4);
        raiz.Controls.Add(lblUuid, 0, 5);
        raiz.Controls.Add(_txtUuid, 1, 5);
        raiz.Controls.Add(_lblResumen, 0, 6);
        raiz.SetColumnSpan(_lblResumen, 2);
        raiz.Controls.Add(_grid, 0, 7);
        raiz.SetColumnSpan(_grid, 2);
        raiz.Controls.Add(pie, 0, 8);
        raiz.SetColumnSpan(pie, 2);
        //
        // FrmNotaCreditoProveedor
        //
        AutoScroll = true;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(880, 560);
        MinimumSize = new System.Drawing.Size(520, 380);
        Controls.Add(raiz);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmNotaCreditoProveedor";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Nota de crédito del proveedor";
        Load += FrmNotaCreditoProveedor_Load;
        ((ISupportInitialize)_cboSubTipo.Properties).EndInit();
        ((ISupportInitialize)_txtImporte.Properties).EndInit();
        ((ISupportInitialize)_txtSubtotal.Properties).EndInit();
        ((ISupportInitialize)_txtIva.Properties).EndInit();
        ((ISupportInitialize)_txtIeps.Properties).EndInit();
        ((ISupportInitialize)_txtConcepto.Properties).EndInit();
        ((ISupportInitialize)_txtUuid.Properties).EndInit();
        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
    }
}

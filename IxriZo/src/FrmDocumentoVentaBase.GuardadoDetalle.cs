/*
 * Sale-saving helpers for the sales form, plus checks that run before payment.
 * DescontarLotesVentaEnTrx runs inside the caller's SqlTransaction and walks dtDetalle to take
 * stock out of roll pieces, chosen lots and PEPS lines, collecting non-fatal problems in the
 * avisos list. The Guardar* methods patch optional columns of Ventas and DetalleVentas rows,
 * matched by sale id and line. Each first confirms the column exists, either directly or through
 * static caches, and logs errors instead of throwing them. The Asegurar* checks and the gift
 * toggle work on grid rows before saving, showing messages and asking for role permission where
 * the register configuration requires it.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Menu;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Recargas;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo;

public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, Actualizacion.IDocumentoEnCurso
{
    /// <summary>
    /// Runs within the caller's transaction, using idVenta as the movement reference. Roll pieces
    /// go first, and any InvalidOperationException they raise is rethrown to the caller with a
    /// user-facing message. Failures on chosen lots or PEPS lines are instead added to avisos and
    /// logged, and processing continues with the next line.
    /// </summary>
    void DescontarLotesVentaEnTrx(
    SqlTransaction  trx,
    int             idVenta,
    List<string>    avisos)
{
    // Without an IdLote column the detail carries no lot data, so no stock movement is made at
    // all, not even for rolls or hard FEFO.
    if (!dtDetalle.Columns.Contains("IdLote"))
    {
        return;
    }

    // Both columns are optional; when a column is absent, every row is treated as not PEPS or not
    // a roll.
    bool tienePeps = dtDetalle.Columns.Contains("LotePeps");
    bool tieneRollo = dtDetalle.Columns.Contains("EsRollo");

    // Roll lines need EsRollo true, IdLote above 0 and quantity above 0. A null quantity becomes
    // 0, so that row is dropped.
    var rollos = tieneRollo
        ? dtDetalle.Rows.Cast<DataRow>()
            .Where(r => r["EsRollo"] != DBNull.Value && Convert.ToBoolean(r["EsRollo"])
                        && r["IdLote"] != DBNull.Value && Convert.ToInt32(r["IdLote"]) > 0)
            .Select(r => (idLote: Convert.ToInt32(r["IdLote"]),
                          cant: r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"])))
            .Where(p => p.cant > 0).ToList()
        : new List<(int idLote, decimal cant)>();

    // Venta normal (no rollo): siempre IdLote.
    var lotes = dtDetalle.Rows.Cast<DataRow>()
        .Where(r => r["IdLote"] != DBNull.Value && Convert.ToInt32(r["IdLote"]) > 0
                    && (!tieneRollo || r["EsRollo"] == DBNull.Value || !Convert.ToBoolean(r["EsRollo"])))
        .Select(r => (idLote: Convert.ToInt32(r["IdLote"]),
                      cant: r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                      caducado: AutorizacionCaducadoDeFila(r).IdAutoriza))
        .Where(p => p.cant > 0)
        .ToList();

    // Rollos: corte de la pieza.
    if (rollos.Count > 0)
    {
        // Rolls are handled before the early return further down, so a ticket with only roll lines
        // still cuts its pieces.
        string usuarioVta = Program.UsuarioActual?.Usuario ?? string.Empty;
        foreach (var p in rollos)
        {
            try
            {
                IxriZo.Trazabilidad.RolloService.DescontarRollo(
                    trx.Connection, trx, p.idLote, p.cant, "VENTA", idVenta, usuarioVta);
            }
            catch (InvalidOperationException inv)
            {
                // The wrapper keeps the original as inner exception and tells the user to remove
                // and rescan the piece. Other exception types from DescontarRollo are not caught
                // here.
                throw new InvalidOperationException(
                    "No se guardó la venta: " + inv.Message +
                    Environment.NewLine + Environment.NewLine +
                    "Quite la partida y vuelva a escanear o elegir la pieza.", inv);
            }
        }
    }

    // PEPS lines are keyed by article rather than lot, and they carry the expiry authorization id
    // and its quantity from AutorizacionCaducadoDeFila. A row with LotePeps true but quantity 0 is
    // left out.
    var peps = tienePeps
        ? dtDetalle.Rows.Cast<DataRow>()
            .Where(r => r["LotePeps"] != DBNull.Value && Convert.ToBoolean(r["LotePeps"]))
            .Select(r => (art: Convert.ToInt32(r["ArticuloId"]),
                          cant: r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                          caducado: AutorizacionCaducadoDeFila(r).IdAutoriza,
                          comp: AutorizacionCaducadoDeFila(r).Cantidad))
            .Where(p => p.cant > 0)
            .ToList()
        : new List<(int art, decimal cant, int caducado, decimal comp)>();

    // FEFO duro: rellena articulos con lote que no traen lote elegido
    if (FefoDuroCfg())
    {
        // With hard FEFO on, a line can have an article and quantity above 0 but neither a chosen
        // lot nor the PEPS flag. It is still sent to the PEPS path when ArticuloCache says the
        // article handles lots, with authorization 0 and quantity 0. Roll lines have IdLote set,
        // so they are skipped here.
        foreach (DataRow rr in dtDetalle.Rows)
        {
            int art = rr["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(rr["ArticuloId"]);
            decimal c0 = rr["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(rr["Cantidad"]);
            if (art <= 0 || c0 <= 0) continue;
            bool conLote = rr["IdLote"] != DBNull.Value && Convert.ToInt32(rr["IdLote"]) > 0;
            bool conPeps = tienePeps && rr["LotePeps"] != DBNull.Value && Convert.ToBoolean(rr["LotePeps"]);
            if (conLote || conPeps) continue;
            if (IxriZo.Articulos.ArticuloCache.Obtener(art).ManejeLote)
                peps.Add((art, c0, 0, 0m));
        }
    }

    // Nothing lot-related is left to do, since the service and connection below are only used for
    // lotes and peps.
    if (lotes.Count == 0 && peps.Count == 0)
        return;

    string usuario = Program.UsuarioActual?.Usuario ?? string.Empty;
    SqlConnection conn = trx.Connection;

    var svc = new IxriZo.Trazabilidad.TrazabilidadService();

    // Each lot line is independent: an exception becomes a message such as "Lote 15: ..." in
    // avisos plus a warning log, and the next line is still processed.
    foreach (var p in lotes)
    {
        try { SalidaLoteElegidoDeVenta(svc, conn, trx, p.idLote, p.cant, p.caducado, idVenta, usuario, avisos); }
        catch (Exception ex)
        {
            avisos.Add($"Lote {p.idLote}: {ex.Message}");
            IxriZo.Helpers.AppLogger.Warn($"[VentasFrm] SalidaLote {p.idLote}: {ex.Message}");
        }
    }

    // The same isolation applies to PEPS lines: a failing article is reported in avisos and the
    // log, and the remaining articles still go out.
    foreach (var p in peps)
    {
        try { SalidaPepsDeVenta(svc, conn, trx, p.art, p.cant, p.caducado, p.comp, idVenta, usuario, avisos); }
        catch (Exception ex)
        {
            avisos.Add($"PEPS artículo {p.art}: {ex.Message}");
            IxriZo.Helpers.AppLogger.Warn($"[VentasFrm] SalidaPeps art {p.art}: {ex.Message}");
        }
    }
}

    /// <summary>Modo duro FEFO.</summary>
    private bool FefoDuroCfg()
    {
        // Reads INV_FEFO_DURO and trims it; only TRUE or SI in any case, or exactly 1, turn it on.
        // A missing key or any exception while reading the configuration means off.
        try
        {
            string v = (_configService.Get("INV_FEFO_DURO") ?? string.Empty).Trim();
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v == "1" || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
/// <summary>
/// Returns the IEPS kind and rate for one article line. The result is an empty kind with rate 0
/// when taxes are off, the global IEPS switch is off or the id is not positive. IEPS is reported
/// only when ObjetoImp is empty or equals "02" and the article has IEPS with a rate above 0.
/// Example: IepsEsCuota false and rate 0.08 give ("Tasa", 0.08), while the same article with
/// ObjetoImp "01" gives ("", 0).
/// </summary>
private (string tipo, decimal tasa) ObtenerIepsLinea(int idArticulo)
{
    if (!ImpuestosPrendidos())
    {
        return (string.Empty, 0m);
    }
    if (!_usarIepsGlobal)
    {
        return (string.Empty, 0m);
    }
    if (idArticulo <= 0)
    {
        return (string.Empty, 0m);
    }
    // snapshot desde cache
    var snap = Articulos.ArticuloCache.Obtener(idArticulo);
    bool tasaCero = string.IsNullOrEmpty(snap.ObjetoImp) || string.Equals(snap.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase);
    if (tasaCero && snap.TieneIeps && snap.IepsTasaOCuota > 0m)
        return (snap.IepsEsCuota ? "Cuota" : "Tasa", snap.IepsTasaOCuota);

    return (string.Empty, 0m);
}

    /// <summary>
    /// Selects the first combo item whose text starts with the id followed by " - ". Including the
    /// separator keeps id 12 from matching an item beginning "123 - ". With no match, the current
    /// selection is left as it was.
    /// </summary>
    private void SeleccionarVendedorPorId(int idVendedor)
{
    if (txtVendedor == null || idVendedor <= 0)
    {
        return;
    }

    string prefix = idVendedor + " - ";
    for (int i = 0; i < txtVendedor.Properties.Items.Count; i++)
    {
        string? item = txtVendedor.Properties.Items[i]?.ToString();
        if ((item ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
        {
            txtVendedor.SelectedIndex = i;
            return;
        }
    }
}

    /// <summary>
    /// Gate before payment: purchases and registers whose VendedorPosConfig does not require a
    /// seller pass straight through. Otherwise a seller id above 0 must be parsed from the combo.
    /// If it is missing, the user is warned, focus moves to the seller box and false tells the
    /// caller to stop.
    /// </summary>
    private bool AsegurarVendedorAntesDePagos()
    {
        if (EsCompra || !IxriZo.Ventas.VendedorPosConfig.Exige)
            return true;

        if (ObtenerIdVendedorSeleccionado() > 0)
            return true;

        XtraMessageBox.Show(
            "Elija el VENDEDOR de esta venta antes de cobrar.\n\n" +
            "Esta caja tiene configurado exigirlo porque de ahí sale la comisión: " +
            "sin elegirlo, la venta no se le atribuiría a nadie.",
            "Falta el vendedor",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        // A failure to focus is ignored, and the result is false either way.
        try { txtVendedor?.Focus(); } catch { }
        return false;
    }

    /// <summary>
    /// Returns true unless this is a sale, POS_PROHIBE_PRECIO_CERO is on and some line would be
    /// charged 0. A line counts when its Total is 0 or less, its Cantidad is above 0 and it is not
    /// already marked EsRegalo. In that case the list is shown, and the result is whatever the
    /// FUNC_VENTA_PRECIO_BAJO_MINIMO permission check returns, so an authorized user can still go
    /// ahead.
    /// </summary>
    private bool AsegurarSinRenglonesEnCero()
{
    if (EsCompra || !ProhibePrecioCero())
        return true;

    // Sólo lo que de verdad SALE: cantidad positiva y no es regalo ya marcado.
    // Un regalo ya está a 0 a propósito, así que se deja pasar.
    var ceros = new List<string>();
    foreach (System.Data.DataRow r in dtDetalle.Rows)
    {
        decimal total    = r["Total"]    == DBNull.Value ? 0 : Convert.ToDecimal(r["Total"]);
        decimal cantidad = r["Cantidad"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Cantidad"]);
        if (total > 0 || cantidad <= 0) continue;
        if (r.Table.Columns.Contains("EsRegalo") && r["EsRegalo"] != DBNull.Value
            && Convert.ToBoolean(r["EsRegalo"])) continue;
        // Description is optional; a missing or blank one is listed as (sin descripción).
        string desc = r.Table.Columns.Contains("Descripcion") && r["Descripcion"] != DBNull.Value
            ? (Convert.ToString(r["Descripcion"]) ?? "")
            : "";
        ceros.Add(string.IsNullOrWhiteSpace(desc) ? "(sin descripción)" : desc.Trim());
    }

    if (ceros.Count == 0) return true;

    // Se enseña QUÉ artículos, no un número: si no, igual nadie los puede ver.
    var msg = new System.Text.StringBuilder();
    // At most 8 descriptions are listed. For example, 11 zero lines print 8 bullets and then a
    // line saying 3 more.
    msg.AppendLine(ceros.Count == 1
        ? "Hay un renglón que se cobraría en $0.00:"
        : $"Hay {ceros.Count} renglones que se cobrarían en $0.00:");
    msg.AppendLine();
    foreach (var d in ceros.Take(8))
        msg.AppendLine("   • " + d);
    if (ceros.Count > 8)
        msg.AppendLine($"   … y {ceros.Count - 8} más.");
    msg.AppendLine();
    msg.Append("Esta caja tiene configurado no permitirlo.");
    msg.AppendLine();
    msg.AppendLine();
    msg.Append("Si es una cortesía o un regalo, se puede autorizar.");

    XtraMessageBox.Show(msg.ToString(), "Renglones en cero",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // The permission prompt names the article when there is only one, and otherwise gives just the
    // count.
    return IxriZo.Security.RoleGuard.RequirePermission(this,
        "FUNC_VENTA_PRECIO_BAJO_MINIMO",
        ceros.Count == 1 ? "Entregar sin cobro: " + ceros[0] : $"Entregar sin cobro {ceros.Count} renglones");
}

    /// <summary>
    /// Sobre la partida marcada: la alterna como regalo (entra/sale).
    /// El regalo es la misma partida con su descuento del 100%.
    /// Pide permiso del rol para este renglon y los regalos
    /// que ya dio una promocion A x B NO se tocan: estan amarrados a su promocion.
    /// </summary>
    private void AlternarRegaloEnPartidaEnfocada()
    {
        // Runs before the focused row is even checked, so it happens on every path, including
        // those that only show a message and return.
        SalirDelCobroPorCambioDelTicket();
        try
        {
            DataRow? fila = ((DevExpress.XtraGrid.Views.Base.ColumnView)gridViewDetalle).GetDataRow(((DevExpress.XtraGrid.Views.Base.ColumnView)gridViewDetalle).FocusedRowHandle);
            if (fila == null)
            {
                XtraMessageBox.Show("Elija primero la partida que quiere regalar.", "Regalo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A missing or null EsRegalo counts as not a gift.
            bool esRegalo = fila.Table.Columns.Contains("EsRegalo")
                            && fila["EsRegalo"] != DBNull.Value
                            && Convert.ToBoolean(fila["EsRegalo"]);

            // De una promocion A x B no se suelta a mano (ver comentario del metodo).
            if (RegaloAxBDeFila(fila) > 0)
            {
                XtraMessageBox.Show(
                    "Esta pieza la regala una promoción A×B. Se ajusta sola si cambian " +
                    "las piezas del ticket; no se quita a mano.",
                    "Regalo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (esRegalo)
            {
                // Unmarking: RegaloLinea.Desmarcar receives the discount saved when the gift was
                // set (0 if none) and returns the discount to restore plus a message. Descuento
                // gets the DescuentoMostradoDe form of that value, DescPropioLinea keeps the raw
                // one, and DescRegaloPrevio is cleared so the next toggle starts fresh.
                var plan = Core.Ventas.RegaloLinea.Desmarcar(
                    fila.Table.Columns.Contains("DescRegaloPrevio") && fila["DescRegaloPrevio"] != DBNull.Value
                        ? Convert.ToDecimal(fila["DescRegaloPrevio"])
                        : 0m);

                fila["EsRegalo"] = false;
                fila["Descuento"] = DescuentoMostradoDe(fila, plan.Descuento);
                fila["DescPropioLinea"] = plan.Descuento;
                fila["DescRegaloPrevio"] = 0m;

                // Both branches make these three calls in the same order: combos reconciled, line
                // amounts recomputed with the rate, then totals refreshed.
                ReconciliarCombos();
                RecalcularDetalleConTasa();
                ActualizarTotales();
                XtraMessageBox.Show(plan.Motivo, "Regalo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Entrando: lo pondera el motor y exige permiso.
            decimal precio = fila["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["PrecioUnitario"]);
            decimal cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
            // Marking: RegaloLinea.Marcar decides from price and quantity whether the line can be
            // a gift and which discount to apply. If it cannot, its Motivo is shown and the row is
            // left untouched.
            var plan2 = Core.Ventas.RegaloLinea.Marcar(precio, cantidad);
            if (!plan2.Aplicable)
            {
                XtraMessageBox.Show(plan2.Motivo, "No se puede regalar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Permission is asked only after the plan is known to apply, and a refusal leaves the
            // row unchanged.
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_VENTA_PRECIO_BAJO_MINIMO", plan2.Motivo))
            {
                return;
            }

            decimal descActual = fila["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Descuento"]);
            // The discount in force before the gift is saved in its DescuentoDeListaDe form so
            // that unmarking can pass it back to Desmarcar. Descuento then takes the plan's value
            // as is, while DescPropioLinea stores its DescuentoDeListaDe form.
            fila["DescRegaloPrevio"] = DescuentoDeListaDe(fila, descActual);
            fila["EsRegalo"] = true;
            fila["Descuento"] = plan2.Descuento;
            fila["DescPropioLinea"] = DescuentoDeListaDe(fila, plan2.Descuento);

            ReconciliarCombos();
            RecalcularDetalleConTasa();
            ActualizarTotales();
        }
        catch (Exception ex)
        {
            // Any error is logged under VentasFrm.AlternarRegalo and also shown to the user.
            Diagnostico.ErroresUi.Registrar("VentasFrm.AlternarRegalo", ex);
            XtraMessageBox.Show("No se pudo marcar el regalo: " + ex.Message, "Regalo",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Static, and creates its own ConfigService on every call. It parses like FefoDuroCfg: TRUE or
    /// SI in any case, or exactly 1. Anything else, or any error, means zero prices are allowed.
    /// </summary>
    private static bool ProhibePrecioCero()
    {
        try
        {
            string v = (new ConfigService().Get("POS_PROHIBE_PRECIO_CERO") ?? "").Trim();
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v == "1" || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Parses the id before the first " - " in the seller combo text, so "12 - Name" gives 12. Text
    /// without the separator is parsed whole, and empty, non-numeric or non-positive values give 0.
    /// </summary>
    private int ObtenerIdVendedorSeleccionado()
{
    string txt = txtVendedor?.Text ?? string.Empty;
    int guion = txt.IndexOf(" - ", StringComparison.Ordinal);
    string ids = guion >= 0 ? txt.Substring(0, guion).Trim() : txt.Trim();
    return int.TryParse(ids, out int v) && v > 0 ? v : 0;
}

    /// <summary>
    /// Writes the seller on the sale header inside the caller's transaction. Nothing happens
    /// without a positive sale id, a positive seller id and a connection. The IdVendedor column is
    /// probed with COL_LENGTH on every call, with no cache, and databases without it are skipped
    /// silently.
    /// </summary>
    private static void GuardarIdVendedor(SqlTransaction trx, int idVenta, int idVendedor)
{
    if (idVenta <= 0 || idVendedor <= 0 || trx?.Connection == null)
        return;
    try
    {
        using var cmdExiste = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdVendedor') IS NULL THEN 0 ELSE 1 END",
            trx.Connection, trx);
        if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) == 0)
            return;

        using var cmd = new SqlCommand(
            "UPDATE dbo.Ventas SET IdVendedor=@v WHERE IdVenta=@id", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@v", idVendedor);
        cmd.Parameters.AddWithValue("@id", idVenta);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        // Errors are only logged at debug level and not rethrown, so the caller carries on without
        // the seller stored.
        IxriZo.Helpers.AppLogger.Debug("[VentasFrm] IdVendedor venta: " + ex.Message);
    }
}

    /// <summary>
    /// Stores on the sale header the credit payment method the ticket used. Deleted payment rows,
    /// forms that EsFormaPagoCreditoClientes rejects, and amounts of 0 or less are ignored.
    /// </summary>
    private void GuardarFormaPagoCredito(SqlTransaction trx, int idVenta)
{
    if (idVenta <= 0 || trx?.Connection == null || dtPagos == null)
        return;
    try
    {
        // Con mas de una linea de credito en el mismo ticket (raro) gana la de mayor monto.
        int    idForma   = 0;
        decimal mejorMonto = 0m;
        int    lineas    = 0;
        foreach (DataRow row in dtPagos.Rows)
        {
            if (row.RowState == DataRowState.Deleted) continue;
            int f = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
            if (!EsFormaPagoCreditoClientes(f)) continue;
            decimal m = row.Table.Columns.Contains("Monto") && row["Monto"] != DBNull.Value
                ? Convert.ToDecimal(row["Monto"]) : 0m;
            if (m <= 0m) continue;
            lineas++;
            // Strict greater-than keeps the earlier row on ties. Example: credit lines of 300 and
            // 500 set idForma to the 500 one and lineas to 2, which triggers the debug note below.
            if (m > mejorMonto) { mejorMonto = m; idForma = f; }
        }
        // With no credit line of positive amount, the header is left as it is.
        if (idForma <= 0) return;
        if (lineas > 1)
            IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] La venta {idVenta} lleva {lineas} líneas de crédito; el corte la " +
                $"atribuye a la mayor (forma {idForma}).");

        using var cmdExiste = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdFormaPagoCredito') IS NULL THEN 0 ELSE 1 END",
            trx.Connection, trx);
        if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) == 0) return;

        using var cmd = new SqlCommand(
            "UPDATE dbo.Ventas SET IdFormaPagoCredito = @f WHERE IdVenta = @id", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@f", idForma);
        cmd.Parameters.AddWithValue("@id", idVenta);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug("[VentasFrm] Forma del crédito: " + ex.Message);
    }
}

    /// <summary>Guarda IEPS de encabezado solo si la columna existe.</summary>
    private static void GuardarIepsEncabezado(SqlTransaction trx, string tabla, string columnaId, int id, decimal ieps)
{
    // Returns quietly when the id is not positive or there is no connection. The IEPS column is
    // probed on every call, with no cache, and a missing column also returns quietly.
    if (id <= 0 || trx?.Connection == null)
        return;
    try
    {
        using var cmdExiste = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,'IEPS') IS NULL THEN 0 ELSE 1 END",
            trx.Connection, trx);
        cmdExiste.Parameters.AddWithValue("@t", "dbo." + tabla);
        if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) != 1)
            return;

        // Identifiers cannot be parameters, so table and id column go in brackets with every ]
        // doubled, while the values stay parameterized.
        using var cmd = new SqlCommand(
            $"UPDATE dbo.[{tabla.Replace("]", "]]")}] SET IEPS = @ieps WHERE [{columnaId.Replace("]", "]]")}] = @id", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@ieps", ieps);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] IEPS encabezado {tabla}: {ex.Message}");
    }
}

    /// <summary>Guarda IEPS por línea si la tabla y columna existen.</summary>
    private static void GuardarIepsDetalle(
    SqlTransaction trx,
    string tabla,
    string colDocId,
    int idDoc,
    int linea,
    decimal ieps)
{
    // Line-level variant: the row is matched by document id and Linea, and the column check goes
    // through ColumnaIepsExisteCache. Errors are logged and swallowed.
    if (idDoc <= 0 || trx?.Connection == null)
        return;
    try
    {
        if (!ColumnaIepsExisteCache(trx, tabla))
            return;

        using var cmd = new SqlCommand(
            $"UPDATE dbo.[{tabla.Replace("]", "]]")}] SET IEPS = @ieps WHERE [{colDocId.Replace("]", "]]")}] = @id AND Linea = @linea",
            trx.Connection, trx);
        cmd.Parameters.AddWithValue("@ieps", ieps);
        cmd.Parameters.AddWithValue("@id", idDoc);
        cmd.Parameters.AddWithValue("@linea", linea);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] IEPS detalle {tabla}: {ex.Message}");
    }
}

    private static void GuardarCantidadAuxiliarDetalle(
    SqlTransaction trx,
    int idVenta,
    int linea,
    decimal cantidadAuxiliar)
{
    // Only a positive auxiliary quantity is written. The UPDATE needs an existing IdVenta and
    // Linea row; if none matches, nothing changes.
    if (idVenta <= 0 || cantidadAuxiliar <= 0 || trx?.Connection == null)
        return;
    try
    {
        if (!ColumnaCantAuxExisteCache(trx, "DetalleVentas"))
            return;

        using var cmd = new SqlCommand(
            "UPDATE dbo.DetalleVentas SET CantidadAuxiliar = @aux WHERE IdVenta = @id AND Linea = @linea",
            trx.Connection, trx);
        cmd.Parameters.AddWithValue("@aux", cantidadAuxiliar);
        cmd.Parameters.AddWithValue("@id", idVenta);
        cmd.Parameters.AddWithValue("@linea", linea);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] CantidadAuxiliar detalle: {ex.Message}");
    }
}

    /// <summary>Guarda la talla por linea de venta si la columna existe.</summary>
    private static void GuardarTallaDetalle(
    SqlTransaction trx,
    int idVenta,
    int linea,
    int? idArticuloTalla)
{
    // A null size id means the line has no size, so nothing is written.
    if (idVenta <= 0 || !idArticuloTalla.HasValue || trx?.Connection == null)
        return;
    try
    {
        if (!ColumnaTallaDetalleExisteCache(trx, "DetalleVentas"))
            return;

        using var cmd = new SqlCommand(
            "UPDATE dbo.DetalleVentas SET IdArticuloTalla = @iat WHERE IdVenta = @id AND Linea = @linea",
            trx.Connection, trx);
        cmd.Parameters.AddWithValue("@iat", idArticuloTalla.Value);
        cmd.Parameters.AddWithValue("@id", idVenta);
        cmd.Parameters.AddWithValue("@linea", linea);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] Talla detalle: {ex.Message}");
    }
}

    private static bool ColumnaTallaDetalleExisteCache(SqlTransaction trx, string tabla)
{
    // The answer for each table is kept in a static cache after the first probe. A probe that
    // throws is stored as false too, so later calls skip the column without asking the database
    // again.
    if (_cacheColTallaDet.TryGetValue(tabla, out bool cached))
        return cached;

    bool ok = false;
    try
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,'IdArticuloTalla') IS NULL THEN 0 ELSE 1 END",
            trx.Connection, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] COL_LENGTH IdArticuloTalla {tabla}: {ex.Message}");
    }

    _cacheColTallaDet[tabla] = ok;
    return ok;
}

    private static bool ColumnaCantAuxExisteCache(SqlTransaction trx, string tabla)
{
    // Same pattern as the size cache, applied to CantidadAuxiliar with its own cache, including
    // caching false after a failed probe.
    if (_cacheColCantAux.TryGetValue(tabla, out bool cached))
        return cached;

    bool ok = false;
    try
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,'CantidadAuxiliar') IS NULL THEN 0 ELSE 1 END",
            trx.Connection, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] COL_LENGTH CantidadAuxiliar {tabla}: {ex.Message}");
    }

    _cacheColCantAux[tabla] = ok;
    return ok;
}

    private static void GuardarNivelListaDetalle(
    SqlTransaction trx,
    int idVenta,
    int linea,
    int? nivelPrecio,
    int? idListaPrecio)
{
    if (idVenta <= 0 || trx?.Connection == null)
        return;
    // If both values are null there is nothing to store. If only one is null and its column
    // exists, that column is written as NULL.
    if (nivelPrecio is null && idListaPrecio is null)
        return;

    try
    {
        bool tieneNivel = ColumnaDetVtaExisteCache(trx, "NivelPrecio");
        bool tieneLista = ColumnaDetVtaExisteCache(trx, "IdListaPrecio");
        if (!tieneNivel && !tieneLista)
            return;

        // The SET list holds only columns that exist. With both present, nivel 2 and lista null,
        // the statement sets NivelPrecio to 2 and IdListaPrecio to NULL.
        var sets = new List<string>();
        if (tieneNivel)
            sets.Add("NivelPrecio = @nivel");
        if (tieneLista)
            sets.Add("IdListaPrecio = @lista");

        using var cmd = new SqlCommand(
            $"UPDATE dbo.DetalleVentas SET {string.Join(", ", sets)} WHERE IdVenta = @id AND Linea = @linea",
            trx.Connection, trx);
        if (tieneNivel)
            cmd.Parameters.AddWithValue("@nivel", (object?)nivelPrecio ?? DBNull.Value);
        if (tieneLista)
            cmd.Parameters.AddWithValue("@lista", (object?)idListaPrecio ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", idVenta);
        cmd.Parameters.AddWithValue("@linea", linea);
        cmd.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
        IxriZo.Helpers.AppLogger.Debug($"[VentasFrm] nivel/lista detalle: {ex.Message}");
    }
}

    /// <summary>
    /// Caches ColumnaExisteTrx results under keys like DetalleVentas.NivelPrecio, so the database
    /// is only asked until an answer is stored.
    /// </summary>
    private static bool ColumnaDetVtaExisteCache(SqlTransaction trx, string columna)
{
    string key = "DetalleVentas." + columna;
    if (_cacheColNivelLista.TryGetValue(key, out bool cached))
        return cached;

    bool ok = ColumnaExisteTrx(trx, "DetalleVentas", columna);
    _cacheColNivelLista[key] = ok;
    return ok;
}

}

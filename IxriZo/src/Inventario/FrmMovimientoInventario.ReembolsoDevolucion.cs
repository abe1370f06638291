/*
 * Handles the money side of returning goods from a sales ticket: a per-ticket lock with a recheck
 * of what can still be returned, the header client picker and modal client search, and the refund
 * once the return is saved. PrepararReembolso runs before saving and stores the cashier's refund
 * plan in form fields. FinalizarReembolso runs after saving and uses that plan to post "Devuelto"
 * register entries, show the voucher notice and give back any Lanvevik balance.
 * ValidarRemanenteDevolucionEnTrx must run inside the caller's write transaction, because both its
 * lock and its reads belong to that transaction.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Devoluciones;
using IxriZo.Helpers;
using IxriZo.Lanvevik;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Inventario;

/// Devolución de mercancía: cerrojo por ticket, cliente de la cabecera y
/// reembolso (Devuelto en corte, crédito en la cuenta, vale y saldo Lanvevik).
partial class FrmMovimientoInventario
{
    /// Defensa contra dos cajas devolviendo el mismo ticket a la vez.
    /// La solución tiene 2 capas:
    /// 1) applock por ticket ('IxriZo:DevolucionTicket:<idVenta>', Exclusive,
    /// Transaction) tomado al inicio de la transacción. SQL Server lo libera con
    /// el commit/rollback. Si otra caja ya está procesando el mismo ticket, la
    /// transacción de esta caja falla limpio con un mensaje claro.
    /// 2) Revalidación del remanente DENTRO del lock: se recalcula "cuánto le queda
    /// de devolver" de cada artículo justo antes de escribir. Si alguien ya
    /// devolvió lo que esta caja cree disponible, se cancela TODO antes de tocar
    /// inventario o abonos. El vendido también se vuelve a leer adentro: si el
    /// ticket se editó entre pantalla y Guardar, se decide con las cifras vivas.
    private static void ValidarRemanenteDevolucionEnTrx(SqlConnection cnn, SqlTransaction trx,
        int idVenta, List<InventarioService.LineaMovimiento> lineas)
    {
        // With no ticket or no lines there is nothing to check, so no lock is taken and nothing is
        // read.
        if (idVenta <= 0 || lineas == null || lineas.Count == 0) return;

        // --- CAPA 1: applock por ticket. ---
        using (var cmdLock = new SqlCommand(
            @"
DECLARE @rc INT;
EXEC @rc = sp_getapplock @Resource = @res, @LockMode = 'Exclusive',
                         @LockOwner = 'Transaction', @LockTimeout = @to;
SELECT @rc;", cnn, trx))
        {
            // The resource name includes the sale id, so only returns of the same ticket block
            // each other; other tickets go through in parallel.
            cmdLock.Parameters.AddWithValue("@res", "IxriZo:DevolucionTicket:" + idVenta);
            // Wait time is in milliseconds: a second register waits up to 15 seconds for the first
            // transaction to finish before giving up.
            cmdLock.Parameters.AddWithValue("@to", 15000);
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, deadlock or error. A null result is mapped to -999 so it also counts as a
            // failure.
            var resLock = Convert.ToInt32(cmdLock.ExecuteScalar() ?? -999);
            if (resLock < 0)
                throw new InvalidOperationException(
                    "Otra caja está devolviendo este mismo ticket en este momento.\n\n"
                    + "NO se registró nada. Espere unos segundos y vuelva a intentar.");
        }

        // --- CAPA 2: revalidar remanente adentro del lock. ---
        var vendido = new Dictionary<int, decimal>();
        // Sold quantity per article is read from the live ticket detail inside the lock, not from
        // what the screen loaded. Rows with a null article are ignored and a null sum counts as
        // zero.
        using (var cmdVend = new SqlCommand(@"
SELECT IdArticulo, SUM(ISNULL(Cantidad,0)) AS vend
FROM dbo.DetalleVentas
WHERE IdVenta = @id
GROUP BY IdArticulo", cnn, trx))
        {
            // The same 60-second timeout applies to both reads so a slow query fails rather than
            // holding the applock indefinitely.
            cmdVend.CommandTimeout = 60;
            cmdVend.Parameters.AddWithValue("@id", idVenta);
            using (var rd = cmdVend.ExecuteReader())
                while (rd.Read())
                    if (rd["IdArticulo"] != DBNull.Value)
                        vendido[Convert.ToInt32(rd["IdArticulo"])] =
                            rd["vend"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["vend"]);
        }

        // Quantity already recorded as returned per article, taken only from 'D' movements whose
        // origin is 'Devolucion' for this ticket. Other movement types on the same document id are
        // not counted.
        var devuelto = new Dictionary<int, decimal>();
        using (var cmdDev = new SqlCommand(@"
SELECT id_articulo, SUM(cantidad) AS dev
FROM movimientos_inventario
WHERE id_documento = @id
  AND tipo_movimiento = 'D'
  AND origen_documento = 'Devolucion'
GROUP BY id_articulo", cnn, trx))
        {
            cmdDev.CommandTimeout = 60;
            cmdDev.Parameters.AddWithValue("@id", idVenta);
            using (var rd = cmdDev.ExecuteReader())
                while (rd.Read())
                    if (rd["id_articulo"] != DBNull.Value)
                        devuelto[Convert.ToInt32(rd["id_articulo"])] =
                            rd["dev"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["dev"]);
        }

        // Shortage lines are collected for every article first, so the cashier sees all conflicts
        // in one message instead of one at a time.
        var avisos = new List<string>();
        // Grouping by article adds up several screen lines of the same article before comparing,
        // so two lines of 2 pieces are checked as 4.
        foreach (var porConteo in lineas.GroupBy(l => l.IdArticulo))
        {
            var aSolicitar = porConteo.Sum(l => l.Cantidad);
            // An article whose requested total is zero or negative has nothing to check.
            if (aSolicitar <= 0m) continue;
            var vend = vendido.TryGetValue(porConteo.Key, out var vv) ? vv : 0m;
            // Earlier returns are the recorded returned sum minus this request, floored at zero.
            // For example, with 5 sold, 3 recorded and 2 requested, earlier returns are 1, so 4
            // remain and 2 passes; with 5 sold, 7 recorded and 2 requested, earlier returns are 5,
            // 0 remain and the article is rejected.
            var devPrevio = (devuelto.TryGetValue(porConteo.Key, out var dd) ? dd : 0m) - aSolicitar;
            if (devPrevio < 0m) devPrevio = 0m;
            var remDev = vend - devPrevio;
            // The remaining amount never goes below zero, so an over-returned article shows
            // "disponible 0" rather than a negative figure.
            if (remDev < 0m) remDev = 0m;
            if (aSolicitar <= remDev) continue;
            // Code and name for the message come from the first screen line of the group, since
            // every line in the group has the same article.
            var l = porConteo.First();
            avisos.Add($"• {l.Clave} - {l.Nombre}: solicitado {aSolicitar:N4}, disponible {remDev:N4}");
        }
        // Throwing here stops the save before anything is written. The applock, owned by the
        // transaction, is released when the caller commits or rolls back.
        if (avisos.Count > 0)
            throw new InvalidOperationException(
                "Este ticket ya fue devuelto (total o parcialmente) desde otra caja "
                + "mientras esta pantalla estaba abierta.\n\n"
                + "NO se registró NADA: ni el movimiento de inventario ni el abono al cliente.\n\n"
                + "Lo que todavía se puede devolver del ticket:\n"
                + string.Join("\n", avisos)
                + "\n\nVuelva a cargar el ticket para ver las cantidades reales.");
    }

    /// Catálogo de clientes activos para el combo del cliente de la cabecera.
    private void CargarCatalogoClientes()
    {
        // Does nothing when the client lookup editor has not been created.
        if (_lueClienteDev == null) return;
        try
        {
            // Uses its own short-lived connection, independent of any save transaction.
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                "CargarCatalogoClientes");
            // Blank names are shown as "(Sin nombre)" and a null RFC as empty text. A null Activo
            // counts as active, so such clients are listed.
            using var cmd = new SqlCommand(@"
SELECT IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''), '(Sin nombre)') AS Nombre,
       ISNULL(RFC,'')                                          AS RFC
FROM dbo.Clientes
WHERE ISNULL(Activo,1) = 1
ORDER BY Nombre", cnn);
            cmd.CommandTimeout = 30;
            var dt = new DataTable();
            // The whole active catalog is loaded into memory; the editor's AutoFilter search then
            // filters it locally.
            new SqlDataAdapter(cmd).Fill(dt);

            _lueClienteDev.Properties.DataSource = dt;
            _lueClienteDev.Properties.ValueMember   = "IdCliente";
            _lueClienteDev.Properties.DisplayMember = "Nombre";
            // Columns are cleared before adding, so calling this again does not duplicate the
            // Cliente and RFC columns.
            _lueClienteDev.Properties.Columns.Clear();
            _lueClienteDev.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Cliente", 230));
            _lueClienteDev.Properties.Columns.Add(new LookUpColumnInfo("RFC",    "RFC",     120));
            _lueClienteDev.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            _lueClienteDev.Properties.ShowHeader = true;
            // When no client is chosen the editor shows this text, which matches the "no client"
            // case where callers get an id of 0.
            _lueClienteDev.Properties.NullText   = "(Público en General)";
        }
        catch (Exception ex)
        {
            // A load failure is only logged; the combo keeps whatever data source it had before
            // and the form stays usable.
            AppLogger.Debug("[FrmMovimientoInventario.CargarCatalogoClientes] " + ex.Message);
        }
    }

    /// Buscador modal de clientes por nombre o RFC.
    private void MostrarBuscadorClientes()
    {
        // These are declared null before the local functions so Filtrar and Confirmar can capture
        // them. They are assigned later, before any event can call those functions.
        DevExpress.XtraEditors.XtraForm frm = null;
        DataGridView grid = null;
        DevExpress.XtraEditors.TextEdit txtQ = null;
        void Filtrar()
        {
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                    "SelOpenNew_IxriZo_Inventario_FrmMovimientoInventario_Filtrar_1");
                // Returns at most 200 matches, ordered by name. Both sides are lowercased so the
                // match ignores case whatever the column collation is.
                using var cmd = new SqlCommand(@"SELECT TOP 200 IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''),'(Sin nombre)') AS Nombre,
       ISNULL(RFC,'') AS RFC
FROM dbo.Clientes
WHERE ISNULL(Activo,1)=1 AND (LOWER(ISNULL(Nombre,'')) LIKE LOWER(@q)
   OR LOWER(ISNULL(RFC,'')) LIKE LOWER(@q))
ORDER BY Nombre", cnn);
                cmd.CommandTimeout = 30;
                // The typed text is trimmed and wrapped in %, so it matches anywhere in the name
                // or RFC. Any % or _ the user types also acts as a LIKE wildcard, and an empty box
                // lists the first 200 active clients.
                cmd.Parameters.AddWithValue("@q", "%" + (txtQ.Text ?? "").Trim() + "%");
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                // Each search replaces the grid's data source; column settings are applied again
                // because the grid regenerates its columns on rebinding.
                var bs = new BindingSource { DataSource = dt };
                grid.DataSource = bs;
                if (grid.Columns["IdCliente"] != null) grid.Columns["IdCliente"].Visible = false;
                if (grid.Columns["Nombre"] != null) grid.Columns["Nombre"].HeaderText = "Cliente";
                if (grid.Columns["RFC"] != null) grid.Columns["RFC"].Width = 140;
            }
            catch (Exception exLoc) { AppLogger.Debug(exLoc.Message); }
        }

        void Confirmar()
        {
            // Enter or double-click with no row selected does nothing and the dialog stays open.
            if (grid.CurrentRow == null) return;
            // A null id cell becomes 0.
            var idc = Convert.ToInt32(
                grid.Rows[grid.CurrentRow.Index].Cells["IdCliente"].Value ?? 0);
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                    "SelOpenNew_IxriZo_Inventario_FrmMovimientoInventario_Confirmar_1");
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''),'(Sin nombre)') FROM dbo.Clientes WHERE IdCliente=@id", cnn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddWithValue("@id", idc);
                // The id is set as the editor value and the name is fetched separately for the
                // displayed text. If that lookup fails the value may already be set while the text
                // is not.
                _lueClienteDev.EditValue = idc;
                _lueClienteDev.Text = Convert.ToString(cmd.ExecuteScalar() ?? "");
            }
            catch { }
            // The dialog closes with OK even if the name lookup threw, since that exception is
            // swallowed above.
            frm.DialogResult = DialogResult.OK;
            frm.Close();
        }

        // The dialog is built in code with a fixed size; the search box, button and grid are
        // placed by absolute coordinates.
        frm = new DevExpress.XtraEditors.XtraForm
        {
            Text = "Buscar cliente",
            Size = new System.Drawing.Size(860, 480),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        try
        {
            txtQ = new DevExpress.XtraEditors.TextEdit
            {
                Location = new System.Drawing.Point(70, 12),
                Width = 480
            };
            var lblQ = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Buscar:",
                Location = new System.Drawing.Point(12, 15)
            };
            var btnBuscar = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Buscar",
                Location = new System.Drawing.Point(560, 10),
                Width = 90
            };
            grid = new DataGridView
            {
                Location = new System.Drawing.Point(12, 45),
                Size = new System.Drawing.Size(820, 380),
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            frm.Controls.AddRange(new System.Windows.Forms.Control[] { lblQ, txtQ, btnBuscar, grid });

            // Enter in the search box runs the search, and Enter or double-click in the grid
            // confirms. e.Handled keeps Enter from also reaching the default key handling.
            btnBuscar.Click   += (_, _) => Filtrar();
            txtQ.KeyDown  += (_, e) => { if (e.KeyCode == Keys.Enter) { Filtrar(); e.Handled = true; } };
            grid.DoubleClick += (_, _) => Confirmar();
            grid.KeyDown     += (_, e) => { if (e.KeyCode == Keys.Enter) { Confirmar(); e.Handled = true; } };

            // The first search runs before the dialog opens, so it starts with the list already
            // filled.
            Filtrar();
            frm.ShowDialog(this);
        }
        finally
        {
            // The dialog and the controls it owns are disposed even if building or showing it
            // throws.
            if (frm != null) frm.Dispose();
        }
    }

    /// Lee Ventas.IdCliente del idVenta indicado.
    private static int ObtenerIdClienteDeVenta(int idVenta)
    {
        // Returns 0 for an invalid id, a missing sale, a null client or any error, so callers
        // treat all of these as "no client".
        if (idVenta <= 0) return 0;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                "ObtenerIdClienteDeVenta");
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(IdCliente,0) FROM dbo.Ventas WHERE IdVenta = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idVenta);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch
        {
            return 0;
        }
    }

    /// Si el ticket original tuvo cargos al saldo Lanvevik, regresa al socio lo
    /// que le toca y después ajusta el rubro del corte.
    private void DevolverSaldoLanvevikSiAplica(string tipo)
    {
        // Only a return that is tied to a ticket can have Lanvevik charges to give back.
        if (!EsDevolucion(tipo) || _idVentaDevolucion <= 0) return;

        bool tieneCargos;
        try
        {
            tieneCargos = LanvevikDevolucionService.VentaTieneCargosLanvevik(_idVentaDevolucion);
        }
        catch (Exception exCar)
        {
            // If the charge check fails, the balance is not returned and the register step is
            // skipped too, because this return is outside the try/finally below.
            AppLogger.Debug($"[Lanvevik] cargos del ticket {_idVentaDevolucion}: {exCar.Message}");
            return;
        }
        if (!tieneCargos) return;

        try
        {
            // The cashier's plan amount wins. The stored Lanvevik value is used only when there is
            // no plan.
            var monto = _planReembolso?.ALanvevik ?? _valorDevolucionLanvevik;
            // Returning here still runs the finally block, so entries for amounts returned earlier
            // are still posted even when nothing is returned now.
            if (monto <= 0m) return;

            var res = LanvevikDevolucionService.DevolverPorVenta(_idVentaDevolucion, monto);
            // With a clean return only an info message is shown. If nothing was returned and
            // nothing needs attention, no message appears.
            if (res.Devueltos > 0 && !res.RequiereAtencion)
            {
                XtraMessageBox.Show(
                    $"Se regresaron {res.MontoDevuelto:C2} al saldo Lanvevik Mivimex del socio.",
                    "Saldo devuelto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (res.RequiereAtencion)
            {
                // The amount returned is shown only if some was actually returned; the pending
                // notices from the service are always listed.
                XtraMessageBox.Show(
                    (res.Devueltos > 0 ? $"Se regresaron {res.MontoDevuelto:C2} al saldo del socio.\n\n" : "")
                    + "Pendiente con Lanvevik Mivimex:\n\n  • " + string.Join("\n  • ", res.Avisos),
                    "Saldo Lanvevik Mivimex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception exLanvevik)
        {
            AppLogger.Error($"[Lanvevik] falló la devolución de saldo del ticket {_idVentaDevolucion}", exLanvevik);
            XtraMessageBox.Show(
                "La devolución se registró, pero no se pudo regresar el saldo Lanvevik Mivimex al socio.\n"
                + "Revíselo en el portal de Lanvevik Mivimex.\n\nDetalle: " + exLanvevik.Message,
                "Saldo Lanvevik Mivimex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The register adjustment runs whether the return succeeded, failed or was skipped. It
            // works from the accumulated amount returned to the balance, not from this call's
            // result.
            AsentarDevueltoLanvevikEnCorte();
        }
    }

    /// Retira del corte, por cada forma de pago Lanvevik del ticket, lo que ya se
    /// regresó al saldo del socio y aún no se había asentado.
    private void AsentarDevueltoLanvevikEnCorte()
    {
        // The accumulated amount returned to the member's balance for this ticket drives the
        // adjustment; with nothing returned there is nothing to post.
        if (_idVentaDevolucion <= 0) return;

        var devueltoSaldo = LanvevikDevolucionService.DevueltoAcumuladoPorVenta(_idVentaDevolucion);
        if (devueltoSaldo <= 0m) return;

        var faltantes = new List<string>();
        try
        {
            // Only the ticket's Lanvevik payments, marked as external, are kept. Copies of them
            // are relabelled with the Caja destination before they go to the plan, and the
            // original payment records are not changed.
            var cobrosLanvevik = VentasPagosHelper.ObtenerCobrosPorForma(_idVentaDevolucion, null, null)
                .Where(c => c.Destino == DestinoReintegro.Externo)
                .Select(c => c with { Destino = DestinoReintegro.Caja })
                .ToList();
            // If no payment method is flagged as Lanvevik there is no category to take the amount
            // from, so this is only logged.
            if (cobrosLanvevik.Count == 0)
            {
                AppLogger.Debug(
                    $"[Lanvevik] el ticket {_folioVentaDevolucion} regresó {devueltoSaldo:C2} al saldo, pero "
                    + "ninguna de sus formas de pago está marcada como Lanvevik Mivimex: el rubro del corte no se puede ajustar.");
                return;
            }

            var yaReintegrado = CajaService.ObtenerReintegradoPorDocumento(
                _idVentaDevolucion, OrigenDevolucion, null, null);
            // What has already been posted for this document is passed in, so repeated calls post
            // only what has not been recorded yet.
            var plan = DevolucionReintegroPlan.Calcular(devueltoSaldo, 0m, cobrosLanvevik, 0m, yaReintegrado);
            foreach (var r in plan.Retiros)
            {
                // Each withdrawal is posted on its own; one failure does not stop the others, and
                // failed ones are collected to show the cashier.
                try
                {
                    CajaService.RegistrarMovimientoCaja(
                        "Devuelto", r.Monto,
                        $"Dev:{r.Nombre} Devolución del ticket {_folioVentaDevolucion} (saldo)",
                        idFormaPago:     r.IdFormaPago,
                        idDocumento:     _idVentaDevolucion,
                        origenDocumento: OrigenDevolucion);
                }
                catch (Exception exRen)
                {
                    faltantes.Add($"{r.Nombre}: {r.Monto:C2}");
                    AppLogger.Error(
                        $"[Lanvevik] no se registró el Devuelto de {r.Nombre} ({r.Monto:C2}) del ticket {_folioVentaDevolucion}",
                        exRen);
                }
            }
        }
        catch (Exception exCorte)
        {
            // A failure before any posting, such as reading payments or building the plan, is only
            // logged, and no message is shown.
            AppLogger.Error("[Lanvevik] no se pudo ajustar el rubro del corte del ticket " + _folioVentaDevolucion, exCorte);
        }

        if (faltantes.Count > 0)
        {
            XtraMessageBox.Show(
                "El saldo SÍ se le regresó al socio, pero el rubro del corte quedó sin ajustar:\n\n• "
                + string.Join("\n• ", faltantes)
                + "\n\nEse importe va a seguir apareciendo como cobrado en el corte. Regístrelo a mano como "
                + "movimiento de caja tipo 'Devuelto' con esa forma de pago.",
                "Rubro del corte sin actualizar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// Antes de escribir nada se calcula el importe de las piezas que se van y se
    /// muestra el <see cref="FrmDevolucionReembolso"/>: el cajero elige si el dinero
    /// vuelve al cliente o queda a su favor. Devuelve false si el cajero cancela.
    private bool PrepararReembolso(string tipo, int idClienteDev, List<InventarioService.LineaMovimiento> lineas)
    {
        // Every call clears the refund state first, so a plan, voucher or pending refund from an
        // earlier save cannot carry over into this one.
        _planReembolso = null;
        _valeGenerado = null;
        _valeImporte = 0m;
        _reintegroPendiente = null;
        _idDevolucionKardex = 0L;
        // Movements that are not returns need no refund and go ahead.
        if (!EsDevolucion(tipo)) return true;

        decimal importe;
        var cobros = new List<CobroForma>();
        decimal creditoVivo = 0m;
        var yaReintegrado = new List<ReintegroForma>();
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("PrepararReembolso");
            // The refund amount is computed from the lines on a connection with no transaction,
            // before anything is written.
            importe = ValorDevueltoEnTrx(cnn, null, lineas, false);
            if (_idVentaDevolucion > 0)
            {
                cobros.AddRange(VentasPagosHelper.ObtenerCobrosPorForma(_idVentaDevolucion, cnn, null));
                // Outstanding credit on the ticket is only read when a client is selected; with
                // "Público en General" it stays 0.
                creditoVivo = idClienteDev > 0
                    ? VentasPagosHelper.ObtenerCreditoVivo(_idVentaDevolucion, cnn, null)
                    : 0m;
                yaReintegrado.AddRange(
                    CajaService.ObtenerReintegradoPorDocumento(_idVentaDevolucion, OrigenDevolucion, cnn, null));
            }
        }
        catch (Exception exImp)
        {
            AppLogger.Warn("[Devolución] no se pudo calcular el importe para el reembolso", exImp);
            // If the amount cannot be computed, the save still goes ahead with no plan, so no
            // register entries are posted later.
            return true;
        }

        // Lines worth zero, such as gifts or fully discounted items, still return stock, but the
        // dialog is skipped. The notice only appears when there is a ticket and at least one line.
        if (importe <= 0m)
        {
            if (_idVentaDevolucion > 0 && lineas.Count > 0)
                XtraMessageBox.Show(
                    "Lo que se devuelve no tiene dinero que regresar: en el ticket esas piezas se entregaron "
                    + "sin cobrar (regalo o descuento completo).\n\nLa mercancía regresa al almacén; no sale "
                    + "dinero del cajón ni se abona nada a la cuenta del cliente.",
                    "Devolución sin reembolso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        decimal devolvibleLanvevik = 0m;
        try
        {
            // If the Lanvevik query fails, the refundable Lanvevik amount is 0 and the dialog
            // still opens.
            devolvibleLanvevik = LanvevikDevolucionService.ImporteDevolvible(_idVentaDevolucion);
        }
        catch (Exception exDev)
        {
            AppLogger.Debug("[Lanvevik] devolvible: " + exDev.Message);
        }

        using var frm = new FrmDevolucionReembolso(
            new ReembolsoDatos(importe, devolvibleLanvevik, idClienteDev > 0),
            _lueClienteDev?.Text, cobros, creditoVivo, yaReintegrado);
        // Cancelling the dialog returns false so the caller does not save the return.
        if (frm.ShowDialog(this) != DialogResult.OK) return false;
        // The plan is used later by the Lanvevik step, and the refund split by
        // EmitirDevueltosDeLaDevolucion.
        _planReembolso = frm.Plan;
        _reintegroPendiente = frm.Reintegro;
        return true;
    }

    /// Tras guardar la devolución: asienta los Devuelto del corte, avisa del
    /// vale generado y regresa el saldo Lanvevik si aplica.
    private void FinalizarReembolso(string tipo, string folioMovimiento = null)
    {
        // Only return movements have refund work to finish.
        if (!EsDevolucion(tipo)) return;

        // Register entries are posted before the voucher notice and the Lanvevik step.
        EmitirDevueltosDeLaDevolucion(folioMovimiento);

        // The voucher fields are cleared after the notice so it is shown only once.
        if (!string.IsNullOrEmpty(_valeGenerado))
        {
            XtraMessageBox.Show(
                "VALE INTERNO   " + $"{_valeGenerado}"
                + "\n\nSaldo: " + $"{_valeImporte:C2}" + "\n\n"
                + "Ese es el FOLIO de esta devolución, y va impreso en su ticket: "
                + "entrégueselo al cliente. En su próxima compra se cobra con la "
                + "forma de pago de monedero, tecleando ese mismo folio.",
                "Vale generado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _valeGenerado = null;
            _valeImporte = 0m;
        }

        // The Lanvevik balance step runs last and handles its own errors with its own messages.
        DevolverSaldoLanvevikSiAplica(tipo);
    }

    /// Asienta en corte los Devuelto del plan de reintegro: el abono a la
    /// cuenta del cliente y un retiro por cada forma de pago original.
    /// Si algún renglón no se pudo emitir, se le avisa al cajero.
    private void EmitirDevueltosDeLaDevolucion(string folioMovimiento = null)
    {
        // The pending plan is taken and cleared right away, so a second call cannot post the same
        // entries twice.
        var plan = _reintegroPendiente;
        _reintegroPendiente = null;
        if (plan == null) return;

        // The unapplied amount is only reported; the other entries are still posted below.
        if (plan.NoAplicado > 0m)
            XtraMessageBox.Show(
                "La devolución se registró, pero " + $"{plan.NoAplicado:C2}" + " no se pudieron reintegrar: "
                + "el ticket no tiene formas de pago que los cubran.\n\n" + plan.Motivo
                + "\n\nRegístrelo a mano como movimiento de caja tipo 'Devuelto' con la forma que "
                + "corresponda, o el corte va a reportar un faltante por ese monto.",
                "Reintegro sin forma de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // With no ticket, entry descriptions use a generic label instead of the ticket folio.
        var refDoc = _idVentaDevolucion > 0
            ? "Devolución del ticket " + _folioVentaDevolucion
            : "Devolución de mercancía";

        // --- Abono a la cuenta (crédito) ---
        RetirarCreditoDelCorte(plan.AbonoCuentaCliente, refDoc);

        // When the plan has no withdrawals, only the credit entry above may have been posted.
        if (plan.Retiros.Count == 0) return;

        var faltantes = new List<string>();
        // The ticket's delivery person is looked up once and attached to every withdrawal entry.
        // Without a ticket it is null.
        var repartidorVenta = _idVentaDevolucion > 0
            ? IxriZo.Pedidos.DesgloseRepartidorService.RepartidorDeLaVenta(_idVentaDevolucion)
            : (int?)null;
        // Withdrawals pass through DevolverTarjetasNetPay first, and only the rows it returns are
        // posted as "Devuelto" entries.
        foreach (var r in DevolverTarjetasNetPay(plan.Retiros, folioMovimiento, repartidorVenta))
        {
            try
            {
                CajaService.RegistrarMovimientoCaja(
                    "Devuelto", r.Monto,
                    "Dev:" + r.Nombre + " " + refDoc,
                    idFormaPago: r.IdFormaPago,
                    idDocumento: DocumentoDeCaja(),
                    origenDocumento: OrigenDeCaja(),
                    idRepartidor: repartidorVenta);
            }
            catch (Exception exRen)
            {
                faltantes.Add($"{r.Nombre}: {r.Monto:C2}");
                AppLogger.Error(
                    $"[Devolución] no se registró el Devuelto de {r.Nombre} ({r.Monto:C2}) "
                    + $"de la devolución del ticket {_folioVentaDevolucion}", exRen);
            }
        }

        // Failed rows are listed together so the cashier can enter each one by hand.
        if (faltantes.Count > 0)
        {
            XtraMessageBox.Show(
                "La devolución SÍ se registró, pero el reintegro a caja quedó INCOMPLETO:\n\n• "
                + string.Join("\n• ", faltantes)
                + "\n\nRegístrelo a mano como movimiento de caja tipo 'Devuelto' con esa forma de "
                + "pago, o el corte va a reportar un faltante por ese monto.",
                "Reintegro incompleto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Posts a "Devuelto" entry for the part of the refund credited to the client's account, under
    /// the payment method chosen by FormasPagoFlags.IdCreditoPreferido. A zero or negative amount
    /// posts nothing. A failure leaves the customer credit as it is and only warns the cashier.
    /// </summary>
    private void RetirarCreditoDelCorte(decimal abonoACuenta, string refDoc)
    {
        if (abonoACuenta <= 0m) return;

        var idFp = IxriZo.Cajas.FormasPagoFlags.IdCreditoPreferido();
        // With no payment method flagged as customer credit, the entry cannot be posted, so this
        // is only logged and no message is shown.
        if (idFp == null)
        {
            AppLogger.Debug(
                "[Devolución] " + $"{abonoACuenta:C2}" + " bajaron la deuda del cliente, pero ninguna forma de "
                + "pago está marcada como crédito de clientes: el corte no puede retirarlo de su rubro.");
            return;
        }

        // If the method's details cannot be found, the generic name "Crédito" is used in the
        // description and in the warning.
        var nombreCred = IxriZo.Cajas.FormasPagoFlags.De(idFp.Value)?.Nombre ?? "Crédito";
        try
        {
            CajaService.RegistrarMovimientoCaja(
                "Devuelto", abonoACuenta,
                $"Dev:{nombreCred} {refDoc} (crédito)",
                idFormaPago:     idFp.Value,
                idDocumento:     DocumentoDeCaja(),
                origenDocumento: OrigenDeCaja());
        }
        catch (Exception exRen)
        {
            AppLogger.Error(
                $"[Devolución] no se registró el Devuelto del crédito ({abonoACuenta:C2}) de la "
                + $"devolución del ticket {_folioVentaDevolucion}", exRen);
            XtraMessageBox.Show(
                "La devolución SÍ se registró y al cliente ya se le abonó "
                + $"{abonoACuenta:C2}" + " a su cuenta.\n\nLo que no quedó asentado es el renglón del corte: "
                + "el rubro «" + nombreCred + "» va a seguir mostrando ese importe como fiado.\n\n"
                + "Regístrelo a mano como movimiento de caja tipo 'Devuelto' con esa forma de pago.",
                "Rubro de crédito sin actualizar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

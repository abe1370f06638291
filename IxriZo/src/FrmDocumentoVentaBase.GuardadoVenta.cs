/*
 * Saves the sale on the form in stages. First a chain of checks runs: the lines, the general
 * discount, sizes, prescriptions, stock, invoice taxes and the client. Any failed check returns
 * before anything is written. Payment, credit and limit rules come next, then card and Lanvevik
 * charges, and only after that are the connection and one SqlTransaction opened. Inside that
 * transaction, either VentaGuardadoService or the direct path writes the header, the lines, the
 * stock moves, the payments, the prescription records and the lots, then commits. The
 * cobroConfirmado flag splits error handling: before the commit the transaction is rolled back and
 * terminal charges are reversed; after it, the cashier is told the sale was saved and the form is
 * cleared. The file also has the stock-movement helper used by each plain line and the serial
 * scanner setup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using IxriZo.Actualizacion;
using DevExpress.XtraEditors;
using IxriZo.Security;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Clientes;
using IxriZo.Precios;
using IxriZo.Servicios;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using Microsoft.Data.SqlClient;
using IxriZo.Inventario;

namespace IxriZo
{
    /// <summary>
    /// Formulario template de Venta/Compra.
    /// </summary>
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Guarda toda la venta en UNA transacción:
        /// Ventas + DetalleVentas + movimientos de inventario +
        /// descuento de lotes (traza) + cuentas por cobrar si hay saldo a crédito.
        /// Si algo falla, se regresa todo (rollback) y no queda nada a medias.
        /// </summary>
        private void GuardarVentaCore()
        {
            // With no detail rows the method returns silently, with no message and no database
            // work.
            if (dtDetalle.Rows.Count == 0)
                return;

            // Partidas con problema (existencia insuficiente, precio de 0 o datos incompletos):
            // avisar antes de cobrar en vez de dejar que el SP truene a media operación.
            if (!ValidarPartidas(out var motivoPartidas))
            {
                // Shows the reason ValidarPartidas produced and stops before any charge, so
                // nothing has to be undone.
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    motivoPartidas, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // El descuento general se vuelve a exigir autorizado antes de registrar el cobro.
            if (!AsegurarDescuentoGlobalAutorizado())
            {
                // A false result means the discount was taken off and the total changed, so the
                // cashier must review it and start the charge again rather than continue with a
                // different amount.
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "El descuento general se retiró porque no se autorizó.\n\nRevise el total y vuelva a cobrar.",
                    "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Artículos con talla: exigir registrarla antes de que el SP falle a media venta.
            if (!ResolverTallasPendientes())
                return;

            // Medicamentos: receta, médico y paciente.
            if (!AsegurarRecetasDelTicket())
                return;

            // Each check up to here returns false to abort, with nothing written and nothing
            // charged. They run in a fixed order: lines, discount, sizes, prescriptions, then
            // stock.
            if (!AsegurarExistenciasDelTicket())
                return;

            // Runs before the totals are recomputed inside the try, so whatever it changes on the
            // form is read by CalcularTotalesDocumento. The advances are only marked as applied
            // later, inside the transaction, by MarcarAnticiposAplicadosEnTrx.
            AplicarAnticiposDelPedido();

            if (!AsegurarFacturaConImpuestos())
                return;

            // An invoice needs a client. The search dialog is opened, and the save continues only
            // if a client was actually chosen there.
            if (FacturarTrasGuardarActivo && _clienteIdSeleccionado <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Para emitir factura debe seleccionar un cliente.",
                    "Factura",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                MostrarBuscadorClientes();
                if (_clienteIdSeleccionado <= 0) return;
            }

            // Declared outside the try so catch and finally can reach them. trx and cn are needed
            // for rollback and disposal, cobroConfirmado picks the error branch, and the id, folio
            // and total feed the error logs.
            SqlTransaction? trx = null;
            SqlConnection? cn = null;
            bool cobroConfirmado = false;
            int idRegistrado = 0;
            string folioRegistrado = "";
            decimal totalCobrado = 0;
            bool esperaVisible = false;

            // Local helper that closes the wait form at most once. The flag makes the calls on the
            // success path, in catch and in finally harmless when the form is already closed or
            // never opened.
            void CerrarEspera()
            {
                if (!esperaVisible) return;
                esperaVisible = false;
                DevExpress.XtraSplashScreen.SplashScreenManager.CloseForm();
            }

            try
            {
                // Recupera totales por si se modificó algo antes de guardar
                var (subtotal, descuento, baseImponible, impuesto, total) = CalcularTotalesDocumento();
                // Kept before any other step, so the error log shows the total even when the
                // failure happens before the transaction.
                totalCobrado = total;
                // Used only by InsertarVentaDirecta in the direct path; the service path receives
                // the separate amounts instead.
                decimal iepsTotal = baseImponible + impuesto;

                // A return inside the try still runs finally, which closes the wait form and
                // disposes a connection and transaction that are still null at this point.
                if (!AsegurarValesCapturados())
                    return;

                // Adds only the rows that EsLineaCobroFactura accepts, counting a null Monto as 0.
                // For example, accepted rows of 300 and DBNull give 300.
                decimal pagosTotal = dtPagos.Rows
                    .Cast<DataRow>()
                    .Where(r => EsLineaCobroFactura(r))
                    .Sum(r => r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]));

                // The payment form comes from the first payment row. It falls back to 1 when there
                // are no rows or that row has no IdFormaPago.
                int idFormaPago = dtPagos.Rows.Count > 0 && dtPagos.Rows[0]["IdFormaPago"] != DBNull.Value
                    ? Convert.ToInt32(dtPagos.Rows[0]["IdFormaPago"])
                    : 1;

                int idClienteVenta = ClienteDelDocumento();
                // Never negative. A total of 500 with 600 paid gives 0, and the excess is handled
                // by ConfirmarExcedenteQueNoEsCambio. A total of 500 with 350 paid gives 150.
                decimal saldoCredito = Math.Max(0m, total - pagosTotal);
                bool creditoAutorizadoSobreLimite = false;
                // True when any payment row is a client-credit row. This decides whether a
                // shortfall may become receivable credit.
                bool ventaAcreditada = dtPagos.Rows
                    .Cast<DataRow>()
                    .Any(r => EsFilaPagoCreditoClientes(r));

                // A shortfall with no credit row is rejected, showing the total, the amount paid
                // and the missing amount.
                if (saldoCredito > 0 && !ventaAcreditada)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        $"El pago no cubre el total de la venta.\n\nTotal:    {total:C2}\nPagado:   {pagosTotal:C2}\nFaltante: {saldoCredito:C2}\n\n"
                        + "Complete el pago o seleccione una forma de pago a crédito.",
                        "Pago insuficiente",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Receives the total and the first payment form; a false result cancels the save
                // before any charge.
                if (!ConfirmarExcedenteQueNoEsCambio(total, idFormaPago))
                    return;

                // Mostrador = Público en General no puede quedar con saldo a crédito.
                if (saldoCredito > 0 && IxriZo.Clientes.ClienteMostrador.EsAnonimo(idClienteVenta))
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "No se puede dejar saldo a crédito a “Público en General”.\n\n"
                        + "Seleccione un cliente con crédito o complete el pago de contado.",
                        "Crédito no permitido",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Credit rules apply only to a positive balance, with a credit row and a client
                // who is not the anonymous counter client. They run in order: credit enabled in
                // config, then overdue balances if blocking is on, then the credit limit.
                if (saldoCredito > 0 && ventaAcreditada && !IxriZo.Clientes.ClienteMostrador.EsAnonimo(idClienteVenta))
                {
                    if (!PermitirCreditoClientesCfg())
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            "Las ventas a crédito están deshabilitadas en la configuración.\n\n"
                            + "Complete el pago de contado.",
                            "Crédito deshabilitado",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    if (BloquearMorososCfg())
                    {
                        // The overdue balance is computed with the configured credit days. Any
                        // amount above zero blocks a new credit sale.
                        var saldoVencido = ObtenerSaldoVencidoCliente(idClienteVenta, DiasCreditoCfg());
                        if (saldoVencido > 0)
                        {
                            DevExpress.XtraEditors.XtraMessageBox.Show(
                                $"El cliente tiene saldo VENCIDO de {saldoVencido:C2}.\n\n"
                                + $"No se permite otra venta a crédito hasta regularizar el adeudo.",
                                "Cliente moroso",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            return;
                        }
                    }

                    // Revisión previa del límite de crédito: si lo excede, pide autorización
                    // de supervisor antes de abrir la transacción. Dentro de la transacción
                    // del cobro se vuelve a revisar.
                    var veredicto = IxriZo.Clientes.LimiteCreditoCliente.Revisar(
                        idClienteVenta, saldoCredito);
                    // Over the limit, the permission FUNC_VENTA_CREDITO_SOBRE_LIMITE is required.
                    // A denial aborts. A grant sets creditoAutorizadoSobreLimite, which lets the
                    // repeated check inside the transaction pass.
                    if (veredicto.RequiereAutorizacion)
                    {
                        if (!IxriZo.Security.RoleGuard.RequirePermission(
                                this,
                                "FUNC_VENTA_CREDITO_SOBRE_LIMITE",
                                veredicto.Motivo))
                            return;

                        creditoAutorizadoSobreLimite = true;
                    }
                }

                // Tarjetas en terminal ANTES de abrir la transacción de BD:
                // si el banco rechaza, se cancela la venta sin tocar la base.
                if (!CobrarTarjetasEnTerminal()) return;

                // Runs after the terminal card charges and still before the transaction; a false
                // result ends the save here.
                if (!CobrarSaldoLanvevik())
                    return;

                try
                {
                    // If the wait form cannot be shown, the error is swallowed and the flag stays
                    // false, so CerrarEspera never tries to close a form that is not open.
                    DevExpress.XtraSplashScreen.SplashScreenManager.ShowDefaultWaitForm(
                        "Guardando venta", "Registrando la venta, espere…");
                    esperaVisible = true;
                }
                catch { esperaVisible = false; }

                // Nivel y lista por LINEA: resolver UNA vez, antes de la transacción,
                // cada partida con `PrecioService` y conservar el par por fila.
                var precioDeLineaPorFila =
                    new Dictionary<DataRow, (int? NivelPrecio, int? IdListaPrecio)>();
                // Sales only. Each row is resolved outside the transaction with the client (null
                // when none is selected), the till, the store, the quantity and the manual level.
                // The dictionary is keyed by the DataRow object itself, so the later lookup must
                // use the same rows of dtDetalle. A row that throws is only logged and is missing
                // from the dictionary.
                if (!EsCompra)
                {
                    foreach (DataRow fila in dtDetalle.Rows)
                    {
                        try
                        {
                            var di = _precioService.ObtenerPrecioDetallado(
                                Convert.ToInt32(fila["ArticuloId"]),
                                _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : (int?)null,
                                Program.IdCaja,
                                Program.IdTienda,
                                Convert.ToDecimal(fila["Cantidad"]),
                                _nivelPrecioManual);
                            precioDeLineaPorFila[fila] = (di.NivelPrecio, di.IdListaPrecio);
                        }
                        catch (Exception exPre)
                        {
                            IxriZo.Helpers.AppLogger.Debug(
                                "[VentasFrm] nivel/lista pre-línea: " + exPre.Message);
                        }
                    }
                }

                string tipoClienteVenta = TipoClienteDelDocumento;

                // The service payload is built before the connection opens. In the direct path it
                // stays null and servicioVenta is not created.
                var ventaPorGuardar = _guardarPorServicio
                    ? ConstruirVentaPorGuardar(
                          subtotal, descuento, baseImponible, impuesto, total,
                          saldoCredito, ventaAcreditada, creditoAutorizadoSobreLimite,
                          idFormaPago, idClienteVenta, tipoClienteVenta, precioDeLineaPorFila)
                    : (ValueTuple<IxriZo.Ventas.VentaPorGuardar,
                                  IxriZo.Ventas.ContextoCaja>?)null;
                var servicioVenta = _guardarPorServicio
                    ? new IxriZo.Ventas.VentaGuardadoService(_configService)
                    : null;

                // The connection and transaction open only after every dialog and external charge,
                // so the transaction is not held open while the cashier answers prompts.
                cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                trx = cn.BeginTransaction();
                int idVenta = 0;
                string folio = string.Empty;
                var avisosLote = new List<string>();
                if (_guardarPorServicio)
                {
                    // Service path: the service writes the whole sale inside the given
                    // transaction. It returns the id, the folio, the lot warnings and the points
                    // notice, and the code then links the trace and commits here.
                    var venta = servicioVenta!.GuardarEnTx(
                        cn, trx!,
                        ventaPorGuardar!.Value.Item1,
                        ventaPorGuardar!.Value.Item2);
                    idVenta = venta.IdVenta;
                    folio = venta.Folio;
                    // Stored before the commit, so a failure in LigarRastroEnTx or Commit is
                    // logged with the real folio.
                    idRegistrado = idVenta;
                    folioRegistrado = folio;
                    avisosLote.AddRange(venta.AvisosLote);
                    _avisoPuntosVenta = venta.AvisoPuntos;
                    LigarRastroEnTx(trx!, idVenta, folio);
                    trx!.Commit();
                }
                else
                {
                    // Control de crédito en la MISMA transacción del cobro.
                    if (saldoCredito > 0 && ventaAcreditada
                        && !IxriZo.Clientes.ClienteMostrador.EsAnonimo(idClienteVenta, trx!))
                    {
                        // Repeats the limit check on the transaction. If it is still over the
                        // limit and no supervisor authorized it earlier, it throws, and the catch
                        // rolls everything back.
                        var veredictoCaja = IxriZo.Clientes.LimiteCreditoCliente.RevisarEnTransaccion(
                            idClienteVenta, saldoCredito, trx!);
                        if (veredictoCaja.RequiereAutorizacion && !creditoAutorizadoSobreLimite)
                            throw new InvalidOperationException(veredictoCaja.Motivo);
                    }

                    // The header is inserted first because every later write in the transaction is
                    // keyed by the idVenta it returns.
                    idVenta = InsertarVentaDirecta(
                        trx!,
                        subtotal,
                        descuento,
                        iepsTotal,
                        total,
                        idFormaPago,
                        saldoCredito,
                        idClienteVenta);

                    GuardarIepsEncabezado(trx!, "Ventas", "IdVenta", idVenta, impuesto);
                    GuardarIdVendedor(trx!, idVenta, ObtenerIdVendedorSeleccionado());
                    GuardarFormaPagoCredito(trx!, idVenta);
                    AplicarOrigenDocumento(trx!, "Ventas", "IdVenta", idVenta);
                    ActualizarObservacionesDocumento(trx!, "Ventas", "IdVenta", idVenta);

                    // Line numbers start at 1 and rise by one per row. The detail, IEPS, auxiliary
                    // quantity, size, level/list and kit records all share the key (idVenta,
                    // idLinea).
                    int idLinea = 1;

                    foreach (DataRow r in dtDetalle.Rows)
                    {
                        // Cantidad vendida (p. ej. 2.500 kg); el stock se mueve en unidad base con Factor_Eq (SP).
                        decimal cantidadEquivalente = Convert.ToDecimal(r["Cantidad"]);
                        decimal precioUnitario = Convert.ToDecimal(r["PrecioUnitario"]);

                        decimal totalLinea = Convert.ToDecimal(r["Total"]);
                        decimal impLinea = Convert.ToDecimal(r["Impuesto"]);

                        // El Subtotal de cada fila se congela en la línea: total − impuesto.
                        decimal subLinea = totalLinea - impLinea;

                        int iart = Convert.ToInt32(r["ArticuloId"]);
                        // Optional columns are checked with Columns.Contains, so a table without
                        // them yields null, 0 or false instead of throwing.
                        int? idTalla = (r.Table.Columns.Contains("IdArticuloTalla")
                            && r["IdArticuloTalla"] != DBNull.Value)
                            ? Convert.ToInt32(r["IdArticuloTalla"])
                            : (int?)null;

                        decimal descVolumenLinea = r.Table.Columns.Contains("DescVolumenLinea") && r["DescVolumenLinea"] != DBNull.Value
                            ? Convert.ToDecimal(r["DescVolumenLinea"]) : 0m;
                        bool esRegaloLinea = r.Table.Columns.Contains("EsRegalo")
                            && r["EsRegalo"] != DBNull.Value
                            && Convert.ToBoolean(r["EsRegalo"]);

                        InsertarDetalleVentaDirecto(
                            trx!,
                            idVenta,
                            idLinea,
                            iart,
                            cantidadEquivalente,
                            precioUnitario,
                            Convert.ToDecimal(r["Descuento"]),
                            subLinea,              // congela el subtotal de la fila
                            impLinea,
                            totalLinea,
                            DescuentoMostradoDe(r, descVolumenLinea),
                            tasaIvaLinea: ObtenerTasaIvaLinea(r),
                            esRegalo: esRegaloLinea,
                            observacionLinea: r.Table.Columns.Contains("ObservacionLinea") && r["ObservacionLinea"] != DBNull.Value
                                ? Convert.ToString(r["ObservacionLinea"]) : null,
                            idPromocionRegalo: RegaloAxBDeFila(r));

                        // IEPS por línea (ImpuestosxRenglon).
                        decimal iepsLinea = r.Table.Columns.Contains("IEPS") && r["IEPS"] != DBNull.Value
                            ? Convert.ToDecimal(r["IEPS"]) : 0m;
                        decimal auxLinea = r.Table.Columns.Contains("CantidadAuxiliar") && r["CantidadAuxiliar"] != DBNull.Value
                            ? Convert.ToDecimal(r["CantidadAuxiliar"]) : 0m;
                        GuardarIepsDetalle(trx!, "DetalleVentas", "IdVenta", idVenta, idLinea, iepsLinea);
                        GuardarCantidadAuxiliarDetalle(trx!, idVenta, idLinea, auxLinea);
                        GuardarTallaDetalle(trx!, idVenta, idLinea, idTalla);
                        // El par nivel/lista de la línea se resolvió antes de la transacción.
                        if (!EsCompra)
                        {
                            int? nivel, lista;
                            // A row that resolved before the transaction stores its pair; a row
                            // whose lookup failed stores null level and list.
                            if (precioDeLineaPorFila.TryGetValue(r, out var p))
                                (nivel, lista) = (p.NivelPrecio, p.IdListaPrecio);
                            else
                                (nivel, lista) = (null, null);
                            GuardarNivelListaDetalle(trx!, idVenta, idLinea, nivel, lista);
                        }
                        // A null result means the row is not a kit.
                        var componentesKit = IxriZo.Ventas.KitVentaService.ComponentesDeFila(r);
                        if (componentesKit != null)
                            IxriZo.Ventas.KitVentaService.GuardarComponentes(trx!, idVenta, idLinea, componentesKit);

                        // Each line makes exactly one stock movement: a size movement when it has
                        // a size, the component outflows when it is a kit, and otherwise the plain
                        // movement. The auxiliary quantity is passed only when it is above 0.
                        if (idTalla.HasValue)
                            IxriZo.Inventario.MovimientoTallaService.RegistrarMovimiento(
                                tipoMovimiento: 'T',
                                idArticulo: iart,
                                idAlmacen: ObtenerIdAlmacenSeleccionado(),
                                idArticuloTalla: idTalla,
                                cantidad: cantidadEquivalente,
                                idDocumento: idVenta,
                                origenDocumento: "NotaVenta",
                                idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                                observaciones: "Salida por nota de venta",
                                trx: trx!);
                        else if (componentesKit != null)
                            // Kit: la salida de existencia es la de los componentes, no la del
                            // artículo-kit.
                            IxriZo.Ventas.KitVentaService.DescontarComponentes(
                                trx!, ObtenerIdAlmacenSeleccionado(),
                                componentesKit, cantidadEquivalente,
                                idVenta, Program.UsuarioActual?.IdUsuario ?? 1, iart);
                        else
                            RegistrarMovimientoInventarioDocumento(
                                trx!,
                                iart,
                                cantidadEquivalente,
                                idVenta,
                                cantidadAuxiliar: auxLinea > 0m ? auxLinea : null);

                        idLinea++;
                    }

                    // Folio formateado: leer el consecutivo propio del registro.
                    folio = ObtenerFolioVenta(idVenta, trx);
                    idRegistrado = idVenta;
                    folioRegistrado = folio;

                    RegistrarArticulosLibres(trx!, idVenta, folio);
                    PersistirDescripcionesPersonalizadas(trx!, idVenta);
                    // El vínculo de las recargas del ticket va en la MISMA transacción del cobro.
                    IxriZo.Recargas.RecargaRepository.VincularRecargasEnTx(
                        trx!, idVenta, RecargasPorLigar());
                    // Topes de las promociones: el contador suma dentro de esta misma transacción.
                    ConsumirTopesEnTx(trx!, idVenta, folio);
                    // Loyalty points are recorded with the client, the total and the folio, and
                    // they roll back along with the sale.
                    RegistrarPuntosVenta(trx!, idVenta, idClienteVenta, total, folio);
                    //registrar historial en Movimientos Cliente
                    if (total > 0)
                    {
                        // Si el pago cubrió todo, es venta de contado; si no, es venta a crédito.
                        int idClienteMov = idClienteVenta;
                        // A balance of 0 or less gives "VentaContado" and any credit balance gives
                        // "Venta". The movement amount is the full total in both cases, and a sale
                        // with a total of 0 writes no movement.
                        string artConcepto = saldoCredito <= 0
                            ? "VentaContado"
                            : "Venta";
                        decimal montoMov = total;
                        int? idVentaAux = (int?)idVenta;
                        var idUsu1 = Program.UsuarioActual?.IdUsuario;

                        IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                            idCliente: idClienteMov,
                            concepto: artConcepto,
                            monto: montoMov,
                            idVenta: idVentaAux,
                            idPago: null,
                            referencia: folio,
                            observaciones: "Cargo por venta",
                            idUsuario: idUsu1,
                            trx: trx);
                    }

                    // Un renglon por forma de pago.
                    RegistrarPagosVenta(trx!, idVenta, total, idFormaPago);

                    // Receives saldoCredito so the client's payment movements reflect what was
                    // paid and what stays owed.
                    RegistrarMovimientosClienteAbonosVenta(trx!, idClienteVenta, idVenta, folio, saldoCredito);
                    AsegurarDatosVenta(trx!, idVenta);

                    // Receta y libro de control COFEPRIS en la misma transacción del cobro.
                    // Si no se puede registrar, la venta se revierte entera.
                    try
                    {
                        // Any failure is rethrown as InvalidOperationException with the original
                        // as its inner exception. The outer catch then rolls back the whole sale.
                        IxriZo.Ventas.RecetasPosPersistence.PersistirEnTrx(
                            trx!, idVenta, idClienteVenta, dtDetalle,
                            Program.UsuarioActual?.Usuario ?? string.Empty);
                    }
                    catch (Exception exReceta)
                    {
                        IxriZo.Helpers.AppLogger.Error(
                            $"[VentasFrm.GuardarVenta] no se pudo asentar la receta/libro COFEPRIS de la venta {folio}: la venta se revierte",
                            exReceta);
                        throw new InvalidOperationException(
                            "No se pudo registrar la RECETA ni el libro de control (COFEPRIS) de esta venta, así que no se guardó nada."
                            + Environment.NewLine + Environment.NewLine
                            + "Un medicamento que requiere receta no puede entregarse sin su asiento en el libro: es la obligación que se revisa en la verificación sanitaria."
                            + Environment.NewLine + Environment.NewLine
                            + "Detalle: " + exReceta.Message, exReceta);
                    }

                    // Bitácora de la exención de receta, en la MISMA transacción del cobro:
                    // si no se puede registrar, la venta se revierte.
                    try
                    {
                        // Runs only when some rows are prescription-exempt. The store and till
                        // come from ContextoCaja.EfectivoRequerido.
                        if (IxriZo.Farmacia.ExencionRecetaService.HayRenglonesExentos(dtDetalle))
                        {
                            var contextoCaja = IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
                            IxriZo.Farmacia.ExencionRecetaService.RegistrarEnTrx(
                                trx!, idVenta, folio, idClienteVenta,
                                txtClienteNombre?.Text ?? string.Empty,
                                tipoClienteVenta, dtDetalle,
                                Program.UsuarioActual?.Usuario ?? string.Empty,
                                contextoCaja.IdTienda.Value, contextoCaja.IdCaja.Value);
                        }
                    }
                    catch (Exception exExencion)
                    {
                        IxriZo.Helpers.AppLogger.Error(
                            $"[VentasFrm.GuardarVenta] no se pudo asentar la bitacora de exencion de receta de la venta {folio}: la venta se revierte",
                            exExencion);
                        throw new InvalidOperationException(
                            "No se pudo registrar en la bitácora que este medicamento salió SIN receta por el tipo de cliente, así que no se guardó nada."
                            + Environment.NewLine + Environment.NewLine
                            + "La exención solo se puede sostener si queda el registro de quién, cuándo y a qué cliente se le dejó de pedir."
                            + Environment.NewLine + Environment.NewLine
                            + "Detalle: " + exExencion.Message, exExencion);
                    }

                    // A fresh list is filled by the lot discount. Lot problems come back as
                    // warnings shown after the commit, not as exceptions, so they do not cancel
                    // the sale.
                    avisosLote = new List<string>();
                    DescontarLotesVentaEnTrx(trx!, idVenta, avisosLote);

                    ConsumirMonederosEnTrx(trx!, idVenta);

                    // When the sale came from a loaded order, that order is marked as sold inside
                    // the same transaction.
                    if (EsOrigenPedidoCargado(out int idPedidoOrigen))
                        MarcarPedidoVendidoEnTrx(trx!, idPedidoOrigen, idVenta);

                    // Anticipos aplicados: aquí solo se MARCA cada anticipo como aplicado en la transacción del cobro.
                    MarcarAnticiposAplicadosEnTrx(trx!, idVenta);
                    // Both paths link the trace right before Commit; RastroLigado is then called
                    // after the commit.
                    LigarRastroEnTx(trx!, idVenta, folio);
                    trx.Commit();
                }

                // From here on, any exception is a post-commit failure. The flag switches the
                // catch to the sale-saved branch, which does not roll back or reverse card
                // charges.
                cobroConfirmado = true;
                _ventaConCobrosComprometidos = true;
                RastroLigado(idVenta, folio);

                // Lanvevik charges are linked to the sale after the commit, outside the
                // transaction.
                VincularCargosLanvevikAVenta(idVenta, folio);

                // The wait form is closed before any notification, dialog or print so it does not
                // cover them.
                CerrarEspera();

                IxriZo.Servicios.ToGoNotifier.NotificarVenta(Program.IdTienda);

                try
                {
                    // Alert queueing sits in its own try with an empty catch, so an alert failure
                    // never reaches the post-commit error branch.
                    IxriZo.Notificaciones.AlertasService.Encolar(
                        evento: "VENTA_ALTA",
                        titulo: $"Venta {folio} por {total:C2}",
                        mensaje: $"Cajero: {Program.UsuarioActual?.Usuario}\n" +
                                     $"Caja {Program.IdCaja} · {IxriZo.Configuracion.HorarioSistema.AhoraDelServidorOLocal():dd/MM HH:mm}\n" +
                                     $"Descuento aplicado: {descuento:C2}",
                        monto: total,
                        idTienda: Program.IdTienda);

                    if (descuento > 0)
                    {
                        IxriZo.Notificaciones.AlertasService.Encolar(
                            evento: "DESCUENTO_ALTO",
                            titulo: $"Descuento de {descuento:C2} en la venta {folio}",
                            mensaje: $"Total cobrado: {total:C2}\n" +
                                         $"Cajero: {Program.UsuarioActual?.Usuario}\n" +
                                         $"Caja {Program.IdCaja}",
                            monto: descuento,
                            idTienda: Program.IdTienda);
                    }
                }
                catch { /* no bloquear cobro por alerta */ }

                // Marks the ticket's recharges as charged only when a sale id exists and the
                // ticket had recharges.
                if (idVenta > 0 && _recargasDelTicket.Count > 0)
                    _recargaCobrada = true;

                // Read now because the form is cleared further down, before invoicing is opened.
                bool facturarTrasVenta = FacturarTrasGuardarActivo;

                // Called before the AvisarDespuesDelCobro and OfrecerDespuesDelCobro calls below,
                // and before MostrarDespuesDelCobro near the end.
                IniciarDespuesDelCobro();

                // Lot warnings do not undo the sale; the message states that the stock was still
                // discounted.
                if (avisosLote.Count > 0)
                {
                    AvisarDespuesDelCobro(
                        "La venta se guardó, pero hubo observaciones en la trazabilidad de lotes:\n• "
                        + string.Join("\n• ", avisosLote)
                        + "\nRevise los lotes del artículo (la existencia sí se descontó).");
                }

                // Cleared once shown, so the same points notice is not repeated on the next sale.
                if (!string.IsNullOrEmpty(_avisoPuntosVenta))
                {
                    AvisarDespuesDelCobro(_avisoPuntosVenta);
                    _avisoPuntosVenta = null;
                }

                // Presupuesto cargado → al terminar la venta se marca Vendido.
                if (EsOrigenCotizacionCargada(out int idCotizacion))
                {
                    // The direct path marks the quote as sold here. The service path only notifies
                    // CRM, and only when CrmEncendido is true.
                    if (!_guardarPorServicio)
                    {
                        MarcarCotizacionVendida(idCotizacion, idVenta);
                    }
                    else if (CrmEncendido())
                    {
                        IxriZo.Crm.CrmService.TrasVenderCotizacion(idCotizacion, idVenta);
                    }
                }

                // Con envio automatico activo el ticket sale solo por WhatsApp.
                bool whatsappYaResuelto = false;
                // Automatic WhatsApp sending needs both the configured service and
                // WA_AUTO_ENVIAR_TICKET equal to TRUE, case-insensitive; its result is ORed into
                // whatsappYaResuelto.
                if (IxriZo.Ventas.WhatsAppCloudService.IsConfigurado
                    && string.Equals(_configService.Get("WA_AUTO_ENVIAR_TICKET"), "TRUE",
                                     StringComparison.OrdinalIgnoreCase))
                {
                    whatsappYaResuelto |=
                        IxriZo.Ventas.WhatsAppTicketService.EnviarAutoEnSegundoPlano(idVenta);
                }

                // When POS_PREGUNTAR_IMPRESION_TRAS_ENVIO is TRUE, printing waits until the send
                // options have run; otherwise the ticket prints right away.
                bool imprimirEnvioYaConImpresion =
                    string.Equals(_configService.Get("POS_PREGUNTAR_IMPRESION_TRAS_ENVIO"), "TRUE",
                                  StringComparison.OrdinalIgnoreCase);

                bool ticketYaImpreso = false;
                if (!imprimirEnvioYaConImpresion)
                {
                    ImprimirTicketVentaGuardada(
                        idVenta,
                        subtotal,
                        descuento,
                        baseImponible,
                        impuesto,
                        total,
                        (saldoCredito > 0));
                    ticketYaImpreso = true;
                }

                // Preguntar si el ticket va por WhatsApp y enviarlo.
                if (string.Equals(_configService.Get("POS_PREGUNTAR_ENVIO_WHATSAPP"), "TRUE",
                                  StringComparison.OrdinalIgnoreCase))
                {
                    // Once printed, WhatsApp is offered as a deferred action. If not printed yet,
                    // it is asked now and its result counts toward whatsappYaResuelto.
                    if (ticketYaImpreso)
                    {
                        // Ya impreso: la opción se ofrece pasado el asistente de cobro.
                        OfrecerDespuesDelCobro(
                            IxriZo.Core.Ventas.DespuesDelCobro.Accion.WhatsApp,
                            "Enviar el ticket por WhatsApp",
                            () => IxriZo.Ventas.WhatsAppTicketService.OfrecerEnvio(this, idVenta));
                    }
                    else
                        whatsappYaResuelto |=
                            IxriZo.Ventas.WhatsAppTicketService.OfrecerEnvio(this, idVenta);
                }

                // Ticket por correo.
                whatsappYaResuelto |=
                    OfrecerCorreoDelTicket(idVenta, ticketYaImpreso);

                // Si el ticket se envió, solo se imprime bajo aprobación.
                if (!ticketYaImpreso)
                {
                    // This branch is reached only when printing was deferred, so the setting is
                    // already TRUE and the question depends only on whether the ticket was sent.
                    // If it was sent, the user is asked; if not, the ticket prints. Declining
                    // opens the cash drawer directly, because no print will open it.
                    bool reimprimir = true;
                    if (whatsappYaResuelto && imprimirEnvioYaConImpresion)
                    {
                        reimprimir = DevExpress.XtraEditors.XtraMessageBox.Show(
                            "El ticket fue enviado. ¿Desea imprimirlo también?",
                            "Impresión", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    }

                    if (reimprimir)
                        ImprimirTicketVentaGuardada(
                            idVenta,
                            subtotal,
                            descuento,
                            baseImponible,
                            impuesto,
                            total,
                            (saldoCredito > 0));
                    else
                        // Sin impreso, el cajon se abre aqui.
                        AbrirCajonSerial();
                }

                // Ofrecer factura, ya con el cobro confirmado e impreso.
                OfrecerFacturarVenta(idVenta);

                // Orden de surtimiento, ya con la venta guardada y su folio real.
                var folioImpreso = ObtenerFolioVenta(idVenta);
                OfrecerOrdenDeSurtimiento(folioImpreso);
                MostrarDespuesDelCobro(folioImpreso);

                // Pagaré impreso del ticket a crédito.
                EmitirEImprimirPagaresVenta(idVenta, idClienteVenta, saldoCredito, folio);

                // A la nueva venta que hay que poner
                LimpiarFormularioVenta();
                // Tras la venta se reintenta en segundo plano el timbrado de las facturas pendientes.
                IxriZo.Fiscal.CfdiPendientesService.ReintentarEnSegundoPlano(Program.IdTienda);

                if (facturarTrasVenta)
                {
                    AbrirFacturacionDeVenta(idVenta, folio);
                }
                return;
            }
            catch (Exception ex)
            {
                // The wait form is closed first so the error dialogs are visible. Rollback errors
                // are ignored, which covers a rollback attempted on a transaction that has already
                // been committed.
                CerrarEspera();

                try { trx?.Rollback(); } catch { }

                // Venta no confirmada: al rollback lo acompaña la liberación del terminal.
                if (!cobroConfirmado)
                {
                    // The save failed before the commit, so card charges already made at the
                    // terminal are reversed to match the rollback.
                    ReversarCobrosTerminalTrasFallo();

                    IxriZo.Helpers.AppLogger.Error(
                        $"[VentasFrm] la venta NO se guardó (folio={(folioRegistrado.Length > 0 ? folioRegistrado : "sin folio")} total={totalCobrado:0.00})", ex);

                    // Messages are chosen in order: promotion limit reached, recharge already
                    // charged, not enough stock, and otherwise the general error screen with the
                    // folio and total.
                    string? mensajeSinExistencia = MensajeCobroSinExistencia(ex);

                    IxriZo.Precios.PromocionesConsumoService.TopeAgotadoException? topeAgotado =
                        ex as IxriZo.Precios.PromocionesConsumoService.TopeAgotadoException;

                    if (topeAgotado is not null)
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            topeAgotado.Message,
                            "Tope de la promoción",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else if (ex is IxriZo.Recargas.RecargaYaCobradaException recargaDup)
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            recargaDup.Message,
                            "La recarga ya se cobró",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else if (mensajeSinExistencia != null)
                    {
                        // Ya no alcanza el inventario: se olvida la revisión previa para que
                        // el siguiente intento consulte de nuevo.
                        _huellaExistenciaRevisada = string.Empty;
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            mensajeSinExistencia,
                            "Sin inventario suficiente",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else
                    {
                        IxriZo.Diagnostico.ErroresUi.Mostrar(
                            this, "VentasFrm.GuardarVenta", "No se guardó la venta.", ex,
                            $"folio={(folioRegistrado.Length > 0 ? folioRegistrado : "sin folio")} "
                            + $"total={totalCobrado:0.00}");
                    }
                }
                else
                {
                    // El commit YA se hizo: la venta está guardada y cobrada, y lo que
                    // falló aquí son pasos posteriores (impresión, WhatsApp, facturación).
                    // Se avisa con el folio REAL y se limpia el formulario igual.
                    IxriZo.Helpers.AppLogger.Error(
                        $"[VentasFrm] fallo POSTERIOR al commit; la venta SÍ se guardó " +
                        $"(folio={folioRegistrado} idVenta={idRegistrado} total={totalCobrado:0.00})", ex);

                    // After the commit the sale exists, so the message gives the saved folio and
                    // tells the cashier not to charge it again.
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        $"La venta {folioRegistrado} SÍ se guardó y se cobró correctamente.\n\n" +
                        $"Lo que falló fue un paso posterior: {ex.Message}\n\n" +
                        "NO la vuelva a cobrar. Si no salió el ticket, reimprímalo desde la consulta de ventas.",
                        "La venta se guardó",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // El formulario aún muestra la venta ya cobrada: si se dejara así, volver a
                    // guardar crearía otra venta.
                    try { LimpiarFormularioVenta(); }
                    catch (Exception exLimpieza)
                    {
                        IxriZo.Helpers.AppLogger.Error(
                            "[VentasFrm] no se pudo limpiar el formulario tras el fallo post-commit", exLimpieza);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns. It disposes the transaction and
                // then the connection; either may be null.
                CerrarEspera();
                trx?.Dispose();
                cn?.Dispose();
            }
        }

        /// <summary>
        /// Registra la salida de inventario del artículo vendido en el almacén seleccionado.
        /// </summary>
        protected virtual void RegistrarMovimientoInventarioDocumento(
            SqlTransaction trx,
            int idArticulo,
            decimal cantidad,
            int idDocumento,
            decimal? cantidadAuxiliar = null)
        {
            // Outflow of type 'T' from the selected warehouse, with origin "NotaVenta". User 1 is
            // recorded when no user is logged in. The method is virtual, so derived forms can
            // replace it.
            int idAlmacen = ObtenerIdAlmacenSeleccionado();
            IxriZo.Inventario.InventarioService.RegistrarMovimiento(
                tipoMovimiento: 'T',
                idArticulo: idArticulo,
                idAlmacen: idAlmacen,
                cantidad: cantidad,
                idDocumento: idDocumento,
                origenDocumento: "NotaVenta",
                idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                observaciones: "Salida por nota de venta",
                trx: trx,
                cantidadAuxiliar: cantidadAuxiliar);
        }

        #region Serial Escaner 
        /// <summary>
        /// An OPOS scanner takes precedence. A serial scanner is opened only when
        /// DEV_ESCANER_HABILITADO is TRUE and a COM port is set; otherwise the method returns with
        /// no scanner.
        /// </summary>
        private void InicializarEscanerSerial()
        {
            try
            {
                var config = new ConfigService(); 
                if (IxriZo.Dispositivos.Opos.OposDispositivos.EscanerEsOpos(config))
                {
                    InicializarEscanerOpos(config);
                    return;
                }
                if (!string.Equals(config.Get("DEV_ESCANER_HABILITADO"), "TRUE", StringComparison.OrdinalIgnoreCase))
                    return;

                string puerto = config.Get("DEV_ESCANER_PUERTO_COM").Trim();
                if (string.IsNullOrWhiteSpace(puerto))
                    return;

                // Defaults apply when a value is missing or does not parse: 9600 baud (also when
                // the baud rate is 0 or less), no parity, 8 data bits, one stop bit and no
                // handshake. Enum values are parsed case-insensitive.
                int baudios = int.TryParse(config.Get("DEV_ESCANER_BAUD"), out var b) && b > 0 ? b : 9600;
                var paridad = Enum.TryParse<Parity>(config.Get("DEV_ESCANER_PARIDAD"), true, out var p) ? p : Parity.None;
                int bitsDatos = int.TryParse(config.Get("DEV_ESCANER_BITS_DATOS"), out var bd) ? bd : 8;
                var bitsParo = Enum.TryParse<StopBits>(config.Get("DEV_ESCANER_BITS_PARO"), true, out var bp) ? bp : StopBits.One;
                var handshake = Enum.TryParse<Handshake>(config.Get("DEV_ESCANER_HANDSHAKE"), true, out var hs) ? hs : Handshake.None;

                // Reads never time out, because data arrives through the DataReceived event;
                // writes give up after 1000 ms.
                _serialEscaner = new SerialPort(puerto, baudios, paridad, bitsDatos, bitsParo)
                {
                    Handshake = handshake,
                    ReadTimeout = SerialPort.InfiniteTimeout,
                    WriteTimeout = 1000
                };

                // The handler is attached before Open, so data arriving right after the port opens
                // is not missed.
                _serialEscaner.DataReceived += EscanerSerial_DataReceived;
                _serialEscaner.Open();
            }
            catch
            {
                // Any error, such as a missing or busy port or an invalid setting, disposes the
                // port and leaves _serialEscaner null, so the form keeps working without the
                // scanner.
                _serialEscaner?.Dispose();
                _serialEscaner = null;
            }
        }

        #endregion
    }
}

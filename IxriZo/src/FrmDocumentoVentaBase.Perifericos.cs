/*
 * Connects the sales form to its peripherals and to what happens after a sale. Barcode reads come
 * from a serial port or from an OPOS scanner. Serial reads are buffered and split into lines under
 * a lock. Both sources are passed to the UI thread and sent to the article lookup, and
 * CerrarEscanerSerial shuts both down. Opening the cash drawer tries OPOS first, then a raw send
 * to the ticket printer, then a direct COM write, and reads configuration fresh on each call.
 * After a sale is saved, its row is stamped inside the transaction and the ticket is printed.
 * Credit sales also get promissory notes prepared, validated, persisted and printed, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Data.SqlClient;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;

using IxriZo.Actualizacion;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using ExcelDataReader;
using IxriZo.Restaurante.Models;
using FontFamily = System.Drawing.FontFamily;  // para WYSIWYG exacto
using IxriZo.Recargas;
using IxriZo.Configuracion;  // ConfigService, ConfigKeys

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Handles serial scanner input, which SerialPort raises on a worker thread rather than the
        /// UI thread. Complete codes are pulled out of the shared buffer while holding
        /// _escanerLock, and are dispatched only after the lock is released.
        /// </summary>
        private void EscanerSerial_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // The port may have been closed or released by CerrarEscanerSerial while this event
            // was already queued, so such late events are dropped.
            if (_serialEscaner is null || !_serialEscaner.IsOpen) return;
            try
            {
                string chunk = _serialEscaner.ReadExisting();
                if (string.IsNullOrEmpty(chunk)) return;

                // Codes are collected inside the lock and processed outside it, so the UI work
                // never runs while the buffer is locked.
                var codigos = new List<string>();
                lock (_escanerLock)
                {
                    _escanerBuffer.Append(chunk);
                    string b = _escanerBuffer.ToString();
                    // A read may hold part of a code or several codes. Every complete line is
                    // taken per event, and anything after the last terminator stays buffered
                    // for the next event.
                    int eol = b.IndexOfAny(new[] { '\r', '\n' });
                    // With no terminator yet, the partial code stays buffered for the next event.
                    if (eol < 0)
                    {
                        // Guards against a device that never sends a terminator: once more than
                        // 256 characters pile up without one, the buffer is discarded so it cannot
                        // grow without limit.
                        if (_escanerBuffer.Length > 256) _escanerBuffer.Clear();
                        return;
                    }
                    // For example, a buffer "ABC\r\nDE" yields the code "ABC" and leaves "DE" for
                    // the next event.
                    while (eol >= 0)
                    {
                        codigos.Add(b.Substring(0, eol).Trim());
                        // Skips the whole run of consecutive CR/LF characters, so "\r\n" or blank
                        // lines count as a single separator.
                        int finBloque = eol;
                        while (finBloque < b.Length && (b[finBloque] == '\r' || b[finBloque] == '\n')) finBloque++;
                        _escanerBuffer.Remove(0, finBloque);
                        // The string is rebuilt after each Remove because the indices in the old
                        // copy no longer match the buffer.
                        b = _escanerBuffer.ToString();
                        eol = b.IndexOfAny(new[] { '\r', '\n' });
                    }
                }

                foreach (string codigo in codigos)
                {
                    // A separator split across two reads, or a line holding only spaces, produces
                    // an empty code, which is skipped here.
                    if (string.IsNullOrWhiteSpace(codigo)) continue;

                    // Any control access must happen on the UI thread, so from the serial thread
                    // the call is posted with BeginInvoke and does not wait.
                    if (InvokeRequired)
                        BeginInvoke(new System.Action(() => ProcesarCodigoEscaner(codigo)));
                    else
                        ProcesarCodigoEscaner(codigo);
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
        }

        /// <summary>
        /// Feeds a scanned code into the same path as typing it in the article field: set the text,
        /// run BuscarArticulo, then clear the field and return focus to it for the next scan.
        /// </summary>
        private void ProcesarCodigoEscaner(string codigo)
        {
            try
            {
                // A posted call can arrive after the form has closed, and touching controls then
                // would throw.
                if (IsDisposed || !IsHandleCreated) return;
                // In the simplified charge window, a scan first leaves the charge screen.
                // Otherwise, scans are ignored unless the point-of-sale tab is showing, so they
                // cannot land in other tabs.
                if (_ventanaSimplificada)
                    SalirDelCobroSimplificado();
                else if (xtraTabControl1.SelectedTabPage != xtraTabPagePuntoDeVenta)
                    return;

                txtArticuloCodigo.Text = codigo;
                BuscarArticulo();
                txtArticuloCodigo.Clear();
                txtArticuloCodigo.Focus();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
        }

        // ==================== ESCÁNER — OPOS ====================

        private void InicializarEscanerOpos(ConfigService cfg)
        {
            // Any failure leaves the form without an OPOS scanner and only logs it; opening the
            // form is not blocked.
            try
            {
                string nombre  = Dispositivos.Opos.OposDispositivos.EscanerNombre(cfg);
                string progId  = Dispositivos.Opos.OposDispositivos.EscanerProgId(cfg);
                _oposScanner   = new Dispositivos.Opos.OposScannerDevice(progId);
                // The device event may arrive off the UI thread, so it is routed through the same
                // checks and BeginInvoke path as the serial handler.
                _oposScanner.CodigoLeido += codigo =>
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    if (InvokeRequired)
                        BeginInvoke(new System.Action(() => ProcesarCodigoEscaner(codigo)));
                    else
                        ProcesarCodigoEscaner(codigo);
                };
                _oposScanner.Iniciar(nombre);
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[OPOS] Escáner no disponible: " + ex.Message);
                // Releases a device that was created but failed in Iniciar, and sets the field to
                // null so later CerrarEscanerSerial calls do nothing.
                _oposScanner?.Dispose();
                _oposScanner = null;
            }
        }

        /// <summary>
        /// Releases both scanner kinds. Each one is in its own try block, so a failure closing the
        /// serial port still lets the OPOS device be released.
        /// </summary>
        private void CerrarEscanerSerial()
        {
            try
            {
                if (_serialEscaner is not null)
                {
                    // Unsubscribes before closing so no DataReceived event reaches the handler for
                    // a port that is being released.
                    _serialEscaner.DataReceived -= EscanerSerial_DataReceived;
                    if (_serialEscaner.IsOpen) _serialEscaner.Close();
                    _serialEscaner.Dispose();
                    _serialEscaner = null;
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
            try
            {
                _oposScanner?.Dispose();
            }
            catch (System.Exception ex2) { IxriZo.Helpers.AppLogger.Debug("[OPOS] cierre escáner: " + ex2.Message); }
            finally { _oposScanner = null; }
        }

        // ==================== CÓDIGO DE BARRAS CON PESO (balanza) ====================

        /// <summary>Configura el código de barras con peso desde la configuración.</summary>
        private static void InicializarCodigoBarrasPeso()
            => Ventas.CodigoBarrasPeso.ConfigurarDesdeConfig();

        // ==================== CAJÓN DE DINERO SERIAL (RJ11 / ESC/POS por COM) ====================

        /// <summary>Indica si el cajón se abre después de la venta (por omisión, sí).</summary>
        private static bool DebeAbrirCajonPostVenta()
        {
            try
            {
                var raw = IxriZo.Helpers.ConfigCache.Get("CAJA_ABRIR_CAJON_POSTVENTA");
                if (string.IsNullOrWhiteSpace(raw))
                    return true;
                // Upper-casing with the invariant culture lets "sí" match "SÍ".
                raw = raw.Trim().ToUpperInvariant();
                return raw is "TRUE" or "1" or "SI" or "SÍ" or "YES";
            }
            catch { return true; }
        }

        /// <summary>Punto común: abre el cajón tras la venta. Jamás falla el flujo del cobro.</summary>
        internal static void AbrirCajonPostVentaSiCorresponde()
        {
            // Two settings must agree: CAJA_ABRIR_CAJON_POSTVENTA decides whether to open after a
            // sale, and AbrirCajonSerial also requires DEV_CAJON_HABILITADO to be TRUE.
            if (DebeAbrirCajonPostVenta())
                AbrirCajonSerial();
        }

        /// <summary>
        /// Envía el comando de apertura del cajón.
        /// Prioridad: OPOS → impresora del ticket por spooler Windows → respaldo puerto COM directo.
        /// </summary>
        private static void AbrirCajonSerial()
        {
            // Every failure is caught and logged at debug level, so a drawer problem never
            // interrupts the sale or the ticket.
            try
            {
                // Leer config SIEMPRE al momento (no usar flag estático cacheado)
                var cfg = new IxriZo.Configuracion.ConfigService();
                // Only the exact text TRUE, in any case, enables the drawer; an empty or other
                // value returns without sending anything.
                if (!string.Equals(cfg.Get("DEV_CAJON_HABILITADO"), "TRUE", StringComparison.OrdinalIgnoreCase))
                    return;

                // Cajón OPOS: se abre por el dispositivo OPOS configurado.
                if (Dispositivos.Opos.OposDispositivos.CajonEsOpos(cfg))
                {
                    string cNombre = Dispositivos.Opos.OposDispositivos.CajonNombre(cfg);
                    string cProg   = Dispositivos.Opos.OposDispositivos.CajonProgId(cfg);
                    IxriZo.Dispositivos.Opos.OposCashDrawerDevice.AbrirUnaVez(cNombre, cProg);
                    // An OPOS drawer never falls through to the printer or COM paths.
                    return;
                }

                string comandoTexto = cfg.Get("DEV_CAJON_COMANDO_APERTURA").Trim();
                // An empty configured command falls back to the built-in default sequence.
                if (string.IsNullOrWhiteSpace(comandoTexto))
                    comandoTexto = "27,112,0,25,250"; // fábrica: apertura de cajón ESC/POS

                // The command text is parsed by SecuenciaEscape. A parse error is logged as a
                // warning, and nothing is sent.
                var s = IxriZo.Core.Dispositivos.SecuenciaEscape.Leer(comandoTexto);
                if (s.Invalida)
                {
                    IxriZo.Helpers.AppLogger.Warn("[Cajon] comando de apertura invalido: " + s.Motivo);
                    return;
                }
                byte[] bytes = s.Bytes.ToArray();
                // A sequence that parses to zero bytes sends nothing.
                if (bytes.Length == 0) return;

                // Any method other than COM, including an empty setting, tries the ticket printer
                // first. This needs a ticket printer to be configured and the raw send to succeed.
                if (cfg.Get("DEV_CAJON_METODO").Trim().ToUpperInvariant() != "COM")
                {
                    var impresoraWin = IxriZo.Impresion.ImpresoraPorDocumento.DelTicketEnRollo();
                    if (!string.IsNullOrWhiteSpace(impresoraWin))
                    {
                        if (IxriZo.Restaurante.RawPrinterHelper.SendBytesToPrinter(
                                impresoraWin, bytes, "Apertura de cajón", out var errWin))
                            return; // abierto por spooler — sin conflicto COM
                        // A failed raw send does not stop the process; it falls through to the COM
                        // path below.
                        IxriZo.Helpers.AppLogger.Debug($"[Cajon] RAW a impresora falló: {errWin}. Intentando COM…");
                        // Continúa con COM como respaldo
                    }
                }

                // Método COM: envío directo por el puerto serial configurado
                string portName = cfg.Get("DEV_CAJON_PUERTO_COM").Trim();
                // Without a configured COM port there is no further fallback, and the method ends
                // silently.
                if (string.IsNullOrWhiteSpace(portName)) return;
                // Each serial setting falls back when missing or unparsable: 9600 baud, no parity,
                // 8 data bits, one stop bit, no handshake and a 1000 ms write timeout. Baud rate
                // and timeout must also be greater than zero.
                int baud = int.TryParse(cfg.Get("DEV_CAJON_BAUD"), out int b) && b > 0 ? b : 9600;
                var parity   = Enum.TryParse<System.IO.Ports.Parity>(cfg.Get("DEV_CAJON_PARIDAD"),      true, out var par) ? par : System.IO.Ports.Parity.None;
                int dataBits = int.TryParse(cfg.Get("DEV_CAJON_BITS_DATOS"), out int db) ? db : 8;
                var stopBits = Enum.TryParse<System.IO.Ports.StopBits>(cfg.Get("DEV_CAJON_BITS_PARO"), true, out var sb) ? sb : System.IO.Ports.StopBits.One;
                var handshake = Enum.TryParse<System.IO.Ports.Handshake>(cfg.Get("DEV_CAJON_HANDSHAKE"), true, out var hs) ? hs : System.IO.Ports.Handshake.None;
                int writeTimeoutMs = int.TryParse(cfg.Get("DEV_CAJON_TIMEOUT_ESCRITURA"), out int wt) && wt > 0 ? wt : 1000;

                // The port is opened only for this one write, and the using declaration closes it
                // when the method returns.
                using var sp = new System.IO.Ports.SerialPort(portName, baud, parity, dataBits, stopBits)
                {
                    Handshake    = handshake,
                    WriteTimeout = writeTimeoutMs
                };
                sp.Open();
                sp.Write(bytes, 0, bytes.Length);
                // Dispose cierra el puerto correctamente; el hardware envía el pulso y el cajón se abre.
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
        }

        // ==================== IMPRESIÓN ====================

        private void ImprimirTicketVentaGuardada(int idVenta, decimal subtotal, decimal descuento, decimal iva, decimal ieps, decimal total, bool esVentaCredito)
        {
            // The drawer is opened before printing, under the same post-sale setting used by
            // AbrirCajonPostVentaSiCorresponde.
            if (DebeAbrirCajonPostVenta())
                AbrirCajonSerial(); // abre el cajón antes de imprimir si está habilitado
            try
            {
                // For credit sales, zero is passed as the tendered amount. Otherwise it is the sum
                // of the Monto column across payment rows, with DBNull counted as 0. CobroImpreso
                // turns that into the printed paid amount and change.
                decimal pagado = Core.Impresion.CobroImpreso.Pagado(esVentaCredito
                    ? 0m
                    : dtPagos.Rows.Cast<DataRow>().Sum(r =>
                        r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"])),
                    total,
                    esVentaCredito);
                decimal cambio = Core.Impresion.CobroImpreso.Cambio(pagado, total);

                // Lists each payment method with a positive amount once, in row order. For
                // example, two cash rows and one card row print as "Efectivo, Tarjeta".
                string formaPago = string.Join(
                    ", ",
                    dtPagos.Rows
                        .Cast<DataRow>()
                        .Where(r => r["Monto"] != DBNull.Value && Convert.ToDecimal(r["Monto"]) > 0)
                        .Select(r => r["FormaPago"]?.ToString() ?? string.Empty)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct());

                // Without any positive payment, the label becomes "Crédito" for a credit sale and
                // "N/A" otherwise.
                if (string.IsNullOrWhiteSpace(formaPago))
                    formaPago = esVentaCredito ? "Crédito" : "N/A";

                // A copy of the detail table is passed to the printer, so printing works on a
                // snapshot rather than the live grid data.
                DataTable detalle = dtDetalle.Copy();

                string observacionesTicket = _observacionesDocumento;

                // Comprobante de recarga en el ticket (Emida).
                if (!string.IsNullOrWhiteSpace(_recargaTelefono) || !string.IsNullOrWhiteSpace(_recargaInvoiceNo)
                    || !string.IsNullOrWhiteSpace(_recargaTransactionId) || !string.IsNullOrWhiteSpace(_recargaProductName)
                    || !string.IsNullOrWhiteSpace(_recargaAutorizacion))
                {
                    var sbRecarga = new System.Text.StringBuilder();
                    if (!string.IsNullOrWhiteSpace(observacionesTicket))
                        sbRecarga.AppendLine(observacionesTicket);
                    if (!string.IsNullOrWhiteSpace(_recargaProductName))
                        sbRecarga.AppendLine($"Servicio: {_recargaProductName}");
                    if (!string.IsNullOrWhiteSpace(_recargaTelefono))
                        sbRecarga.AppendLine($"{Core.Recargas.CapturaRecarga.EtiquetaReferencia(_recargaCategoria)}: {_recargaTelefono}");
                    // The amount, commission and total lines appear only when there is a
                    // commission. For example, an amount of 100 with a commission of 10 prints
                    // Total 110.
                    if (_recargaComision > 0m)
                    {
                        sbRecarga.AppendLine($"{Core.Recargas.CapturaRecarga.EtiquetaMonto(_recargaCategoria)}:  {_recargaMonto:C2}");
                        sbRecarga.AppendLine($"Comisión: {_recargaComision:C2}");
                        sbRecarga.AppendLine($"Total:    {_recargaMonto + _recargaComision:C2}");
                    }
                    if (!string.IsNullOrWhiteSpace(_recargaAutorizacion))
                        sbRecarga.AppendLine($"Autorización: {_recargaAutorizacion}");
                    if (!string.IsNullOrWhiteSpace(_recargaInvoiceNo))
                        sbRecarga.AppendLine($"Folio Emida: {_recargaInvoiceNo}");
                    if (!string.IsNullOrWhiteSpace(_recargaTransactionId))
                        sbRecarga.AppendLine($"Tx: {_recargaTransactionId}");
                    observacionesTicket = sbRecarga.ToString().TrimEnd();
                }

                // A recharge with an invoice number and a saved sale also gets its printable code
                // appended. Any warning from CodigosRecargaImpresion is shown to the user, and
                // printing continues.
                if (!string.IsNullOrWhiteSpace(_recargaInvoiceNo) && idVenta > 0)
                {
                    var codRecarga = CodigosRecargaImpresion.ParaTicket(idVenta);
                    observacionesTicket = CodigosRecargaImpresion.Unir(observacionesTicket, codRecarga.Texto);
                    if (codRecarga.Aviso.Length > 0)
                        DevExpress.XtraEditors.XtraMessageBox.Show(this, codRecarga.Aviso,
                            "Código de la recarga", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Keeps only the text after the first " - " in the seller field. For example, "5 -
                // Turno A" becomes "Turno A"; text without the separator is used as is.
                string cajero    = txtVendedor.Text ?? string.Empty;
                int    dashIdx   = cajero.IndexOf(" - ", System.StringComparison.Ordinal);
                if (dashIdx >= 0) cajero = cajero.Substring(dashIdx + 3).Trim();

                // Folio visible real; si no lo hay, el del documento en pantalla.
                string folioTicket = ObtenerFolioVenta(idVenta);
                if (string.IsNullOrWhiteSpace(folioTicket))
                    folioTicket = txtDocumento.Text;

                // Vincular con la venta guardada los cobros aprobados en terminal.
                foreach (var ord in _ordenesTerminalAprobadas)
                    IxriZo.Bancario.TransaccionTerminalRepo.VincularVentaPorReferencia(idVenta, ord);
                _ordenesTerminalAprobadas.Clear();

                // The same link-and-clear rule applies to the second list of approved card
                // transactions.
                foreach (var ord in _txnNetPayAprobados)
                    IxriZo.Pagos.NetPay.NetPayPagoService.VincularVenta(ord, idVenta);
                _txnNetPayAprobados.Clear();

                IxriZo.Impresion.TicketPrintService ticketSvc = new();
                bool imprimioTicket = ticketSvc.ImprimirNotaVenta(
                    folioTicket,
                    IxriZo.Impresion.TicketPrintService.FechaHoraTicket(
                        IxriZo.Configuracion.HorarioSistema.AhoraDelServidorOLocal()),
                    txtCaja.Text,
                    txtCajero.Text,
                    subtotal,
                    descuento,
                    iva,
                    total,
                    pagado,
                    cambio,
                    detalle,
                    formaPago,
                    observacionesTicket,
                    idVenta,
                    cajero,
                    ieps);
                // Si la impresora no está disponible, abrir cajón igualmente
                if (!imprimioTicket)
                    AbrirCajonSerial();
            }
            catch (Exception ex)
            {
                // The sale is already stored, so a printing error is only logged and reported as a
                // warning.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.ImprimirTicketVentaGuardada", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "La venta se guardó, pero no fue posible imprimir el ticket: " + ex.Message,
                    "Impresión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        // La impresión la ejecuta TicketPrintService.

        private void AsegurarDatosVenta(SqlTransaction trx, int idVenta)
        {
            int? idCaja = Program.IdCaja;
            bool tieneIdCaja = ColumnaExiste("Ventas", "IdCaja", trx);
            bool tieneCajaId = ColumnaExiste("Ventas", "CajaId", trx);
            bool tieneEstatus = ColumnaExiste("Ventas", "Estatus", trx);
            bool tieneFecha = ColumnaExiste("Ventas", "Fecha", trx);
            var sets = new List<string>();

            // Parameters are added as each SET clause is chosen, so the command always holds
            // exactly the parameters its text uses.
            using var upd = new SqlCommand { Connection = trx.Connection, Transaction = trx };

            // Fecha: hora del servidor SQL de la sucursal.
            if (tieneFecha)
            {
                sets.Add("Fecha = @Fecha");
                upd.Parameters.AddWithValue(
                    "@Fecha",
                    Configuracion.HorarioSistema.AhoraServidor(trx.Connection!, trx));
            }
            if (tieneEstatus)
            {
                sets.Add("Estatus = @Estatus");
                upd.Parameters.AddWithValue("@Estatus", "CERRADA");
            }
            // The register is written only when Program.IdCaja has a value. If both IdCaja and
            // CajaId exist, only IdCaja is written.
            if (idCaja.HasValue)
            {
                if (tieneIdCaja)
                {
                    sets.Add("IdCaja = @IdCaja");
                    upd.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                }
                else if (tieneCajaId)
                {
                    sets.Add("CajaId = @IdCaja");
                    upd.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                }
            }

            // When Ventas has none of these columns and no register is known, no UPDATE is issued.
            if (sets.Count == 0)
                return;

            upd.CommandText = "UPDATE Ventas SET " + string.Join(", ", sets) + " WHERE IdVenta = @IdVenta";
            upd.Parameters.AddWithValue("@IdVenta", idVenta);
            upd.ExecuteNonQuery();
        }

        /// <summary>
        /// True only when at least one payment row uses a customer-credit method and no other
        /// method carries a positive amount. For example, credit 500 plus cash 0 gives true, while
        /// credit 500 plus cash 100 gives false. No rows gives false.
        /// </summary>
        private bool EsVentaACredito()
        {
            if (dtPagos.Rows.Count == 0)
                return false;

            bool tieneCredito = false;

            // Returns false at the first positive non-credit row; a credit row only sets the flag.
            foreach (DataRow row in dtPagos.Rows)
            {
                int idFormaPago = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                bool esFormaCredito = EsFormaPagoCreditoClientes(idFormaPago);
                decimal monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);

                if (esFormaCredito)
                    tieneCredito = true;
                else if (monto > 0m)
                    return false;
            }

            return tieneCredito;
        }

        /// <summary>
        /// Indica si la forma de pago es crédito a clientes.
        /// </summary>
        private bool EsFormaPagoCreditoClientes(int idFormaPago)
            => idFormaPago > 0 && Cajas.FormasPagoFlags.EsCreditoClientes(idFormaPago);

        /// <summary>Interpreta una bandera booleana de una fila (bool, 0/1 o texto; DBNull = false).
        /// Devuelve null si la columna no existe.</summary>
        private static bool? ObtenerBoolDataRow(DataRow row, string columnName)
        {
            // Examples: 1 or "1" gives true, "0" gives false, "True" gives true, "abc" gives
            // false, and DBNull gives false. Only a missing column gives null.
            if (!row.Table.Columns.Contains(columnName)) return null;
            object? v = row[columnName];
            if (v is null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            // Numeric text is tried before "true"/"false" text, so any non-zero number counts as
            // true.
            if (int.TryParse(v.ToString(), out int n)) return n != 0;
            if (bool.TryParse(v.ToString(), out bool parsed)) return parsed;
            return false;
        }

        /// <summary>
        /// Indica si la forma de pago imprime pagaré: primero la bandera <c>ImprimePagare</c>
        /// de dtFormasPago y, si no está, la regla de PagareService.
        /// </summary>
        private bool EsFormaPagoImprimePagare(int idFormaPago)
        {
            // When the payment method is in dtFormasPago and the table has the column, the row's
            // flag decides, even when it is false. PagareService is consulted only when the row or
            // the column is missing.
            if (idFormaPago <= 0) return false;
            var row = dtFormasPago.AsEnumerable().FirstOrDefault(r =>
                r["IdFormaPago"] != DBNull.Value && Convert.ToInt32(r["IdFormaPago"]) == idFormaPago);
            if (row != null)
            {
                bool? f = ObtenerBoolDataRow(row, "ImprimePagare");
                if (f.HasValue) return f.Value;
            }
            // Fallback: regla del servicio de pagarés.
            return Pagares.PagareService.FormaPagoImprimePagare(idFormaPago);
        }

        // ── Venta A CRÉDITO: pagaré al CLIENTE ──────────────────────
        // La venta YA está guardada cuando se llama: un fallo aquí no debe afectar la venta.
        private void EmitirEImprimirPagaresVenta(int idVenta, int idCliente, decimal saldoCredito, string referenciaVenta)
        {
            // Compras: nunca pagaré de cliente.
            if (EsCompra || saldoCredito <= 0m || idCliente <= 1) return;
            // Notes are produced only when the sale is not a purchase, there is a credit balance,
            // the customer id is greater than 1, and at least one payment row uses a method that
            // prints notes.
            if (!dtPagos.Rows.Cast<DataRow>().Any(r => EsFormaPagoImprimePagare(
                    r["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdFormaPago"]))))
                return;

            // ── PREPARAR los pagarés ANTES de emitir: si falta algo, la venta queda
            //    SIN pagarés y se avisa.
            var validacion = new List<string>();
            // Preparation builds every note and gathers configuration and per-note validation
            // errors before anything is stored, so a partial set is never issued.
            IReadOnlyList<IxriZo.Core.Pagares.PagareDocumento> pagares;
            try
            {
                var pagCfg = IxriZo.Pagares.PagareConfig.Cargar();
                validacion.AddRange(pagCfg.Validar());
                var (suscNom, suscRfc, suscDom, suscTel) = ObtenerSuscriptorPagare(idCliente);
                int dias = DiasCreditoPagare(idCliente);
                var hoy = IxriZo.Configuracion.HorarioSistema.AhoraDelServidorOLocal();
                // The credit balance is split according to the configured number of instalments
                // and spacing. The first due date is the sale date plus the credit days; for
                // example, 30 days from the first of a month falls on the 31st. Negative days are
                // clamped to 0.
                pagares = IxriZo.Core.Pagares.PagareCalculo.Generar(
                    new IxriZo.Core.Pagares.PagareSolicitud
                    {
                        ImporteTotal = saldoCredito,
                        NumeroParcialidades = pagCfg.NumeroParcialidades,
                        DiasEntreParcialidades = pagCfg.DiasEntreParcialidades,
                        FechaSuscripcion = hoy,
                        PrimerVencimiento = hoy.Date.AddDays(Math.Max(0, dias)),
                        LugarSuscripcion = pagCfg.LugarSuscripcion,
                        LugarPago = pagCfg.LugarPago,
                        Moneda = pagCfg.Moneda,
                        InteresMoratorioPct = pagCfg.InteresMoratorioPct,
                        NoNegociable = pagCfg.NoNegociable,
                        BeneficiarioNombre = pagCfg.BeneficiarioNombre,
                        BeneficiarioRFC = pagCfg.BeneficiarioRFC,
                        BeneficiarioDomicilio = pagCfg.BeneficiarioDomicilio,
                        SuscriptorNombre = suscNom,
                        SuscriptorRFC = suscRfc,
                        SuscriptorDomicilio = suscDom,
                        SuscriptorTelefono = suscTel,
                    },
                    m => IxriZo.Helpers.NumerosALetras.Convertir(m, "pesos"));
                // Errors are merged without repeats, so the same missing value reported by several
                // instalments is listed once.
                foreach (var p in pagares)
                    foreach (var e in IxriZo.Core.Pagares.PagareCalculo.Validar(p))
                        if (!validacion.Contains(e)) validacion.Add(e);
            }
            catch (Exception exPrep)
            {
                AppLogger.Error($"[VentasFrm] no se pudo PREPARAR el pagaré de la venta {referenciaVenta} (idVenta={idVenta})", exPrep);
                // porRequisitos false changes the message to say that the process failed, rather
                // than that legal requirements were missing.
                AvisarPagareNoEmitido(referenciaVenta, new[] { exPrep.Message }, porRequisitos: false);
                return;
            }
            // Any validation error, or an empty result, stops the process before Emitir, so
            // nothing is stored.
            if (validacion.Count > 0 || pagares.Count == 0)
            {
                AppLogger.Error($"[VentasFrm] pagaré NO emitido en la venta {referenciaVenta} (idVenta={idVenta}): " + string.Join(" | ", validacion));
                AvisarPagareNoEmitido(referenciaVenta, validacion.Count > 0 ? validacion : new List<string> { "No se generó ningún pagaré." });
                return;
            }

            // ── EMITIR (persistencia) ────────────────
            try
            {
                // Store and tenant ids are passed as null when they are not positive or not known.
                IxriZo.Pagares.PagareService.Emitir(
                    pagares, idCliente, idVenta,
                    idTienda: Program.IdTienda > 0 ? (int?)Program.IdTienda : null,
                    idCaja: Program.IdCaja,
                    idUsuario: Program.UsuarioActual?.IdUsuario);
            }
            catch (Exception exPag)
            {
                AppLogger.Error($"[VentasFrm] la venta {referenciaVenta} (idVenta={idVenta}) quedó A CRÉDITO SIN PAGARÉ", exPag);
                XtraMessageBox.Show(
                    $"La venta {referenciaVenta} SÍ se cobró y quedó a crédito, pero NO se pudo emitir el pagaré.\n\n{exPag.Message}\n\n" +
                    "Ese adeudo quedó SIN título de crédito que lo respalde. Avise al encargado antes de que el cliente se retire.",
                    "Pagaré no emitido", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // If storing fails, printing is skipped, because there are no stored notes to
                // print.
                return;
            }

            // ── IMPRIMIR ────────────────
            try
            {
                // Saldo informativo de la cartera del cliente (best-effort, no bloquea).
                decimal? saldoCliente = null;
                // The customer balance shown on the printout is optional; if it fails to load, the
                // notes still print without it.
                try { saldoCliente = IxriZo.Clientes.MovimientosClientesService.ObtenerSaldoActual(idCliente); }
                catch (Exception exSaldo) { AppLogger.Debug("[VentasFrm.Pagare] saldo informativo: " + exSaldo.Message); }

                var pagSvc = new IxriZo.Impresion.PagarePrintService();
                pagSvc.ImprimirLote(pagares, saldoCliente, referenciaVenta);
            }
            catch (Exception exImp)
            {
                // By this point the notes are stored, so the message lists their folios and says
                // to reprint rather than issue them again.
                string folios = string.Join(", ", pagares.Select(d => d.Folio));
                AppLogger.Error($"[VentasFrm] pagaré(s) {folios} emitidos pero NO impresos (venta {referenciaVenta})", exImp);
                XtraMessageBox.Show(
                    $"El pagaré SÍ se emitió (folio(s): {folios}), pero no se pudo imprimir:\n\n{exImp.Message}\n\n" +
                    "NO lo emita de nuevo: reimprímalo desde la consulta de pagarés y hágalo firmar antes de que el cliente se retire.",
                    "Pagaré sin imprimir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Aviso de venta a crédito SIN pagaré: nunca en silencio.</summary>
        private static void AvisarPagareNoEmitido(string referenciaVenta, IEnumerable<string> motivos, bool porRequisitos = true)
        {
            // Lists each reason as a bullet. The closing advice depends on whether requirements
            // were missing or the process failed.
            XtraMessageBox.Show(
                $"La venta {referenciaVenta} SÍ se cobró y quedó a crédito, pero NO se imprimió el pagaré porque " + (porRequisitos ? "le faltan requisitos de ley:" : "falló el proceso:") + "\n\n  • " +
                string.Join("\n  • ", motivos) +
                "\n\nUn pagaré incompleto no se puede cobrar, así que no se emitió ninguno. " +
                (porRequisitos ? "Avise al encargado para completar la configuración o los datos del cliente." : "Avise al encargado: ese adeudo quedó SIN título de crédito que lo respalde."),
                "Pagaré no emitido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Días de crédito para el vencimiento: de la ficha del cliente
        /// (ControlCredito.DiasCredito) y, si no hay, el valor configurado (default 30).</summary>
        private int DiasCreditoPagare(int idCliente)
        {
            // "No se pudo leer" NO es "0 días": 0 pondría el plazo vencido desde
            // la propia venta. Un fallo de lectura se trata como fallo → sigue el respaldo.
            try
            {
                // Customer ids of 1 or less, a missing DiasCredito column, no row, or a negative
                // value all use the configured fallback.
                if (idCliente > 1 && ColumnaExiste("ControlCredito", "DiasCredito"))
                {
                    using var cn = Helpers.SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 ISNULL(DiasCredito, 30) FROM dbo.ControlCredito WHERE IdCliente = @id", cn);
                    cmd.Parameters.AddWithValue("@id", idCliente);
                    var v = cmd.ExecuteScalar();
                    if (v != null && v != DBNull.Value)
                    {
                        int dias = Convert.ToInt32(v);
                        if (dias >= 0) return dias;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[VentasFrm] no se pudo leer ControlCredito.DiasCredito del cliente {idCliente}; " +
                                $"el pagaré usará el plazo de respaldo.", ex);
            }

            // The configured fallback is used when it is positive; otherwise the plazo is 30 days.
            int respaldo = DiasCreditoCfg();
            return respaldo > 0 ? respaldo : 30;
        }

        /// <summary>Datos del suscriptor (el deudor) desde Clientes: Nombre de suscriptor
        /// = RazonSocial/Nombre, RFC, Domicilio y Teléfono. Sin columnas →
        /// vacío (la validación del PagareCalculo lo reportará en vez de imprimir en blanco).</summary>
        private (string Nombre, string Rfc, string Domicilio, string Telefono) ObtenerSuscriptorPagare(int idCliente)
        {
            // The SQL is built only from fixed expressions chosen by which columns exist, and the
            // customer id goes in as a parameter. A missing column reads as an empty string.
            string nombreExpr = ColumnaExiste("Clientes", "RazonSocial")
                ? "ISNULL(NULLIF(LTRIM(RTRIM(RazonSocial)), ''), ISNULL(Nombre, ''))"
                : "ISNULL(Nombre, '')";
            string rfcExpr   = ColumnaExiste("Clientes", "RFC")       ? "ISNULL(RFC, '')"       : "''";
            string domExpr   = ColumnaExiste("Clientes", "Direccion") ? "ISNULL(Direccion, '')" : "''";
            string telExpr   = ColumnaExiste("Clientes", "Telefono")  ? "ISNULL(Telefono, '')"  : "''";

            string sql = $"SELECT TOP 1 {nombreExpr} AS Nombre, {rfcExpr} AS Rfc, " +
                         $"{domExpr} AS Domicilio, {telExpr} AS Telefono FROM dbo.Clientes WHERE IdCliente = @id";
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                using SqlDataReader dr = cmd.ExecuteReader();
                // An unknown customer returns four empty strings, which the note validation then
                // reports as missing.
                if (!dr.Read()) return (string.Empty, string.Empty, string.Empty, string.Empty);
                // Each value is trimmed, and NULL becomes an empty string.
                string Texto(string col) => dr[col] == DBNull.Value ? string.Empty : (Convert.ToString(dr[col]) ?? string.Empty).Trim();
                return (Texto("Nombre"), Texto("Rfc"), Texto("Domicilio"), Texto("Telefono"));
        }
    }
}

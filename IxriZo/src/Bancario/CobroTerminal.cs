using System;
using System.Windows.Forms;
using IxriZo.Cajas;
using IxriZo.Core.Bancario;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Pagos.NetPay;

namespace IxriZo.Bancario
{
    /// <summary>
    /// Cobro, cancelación y reimpresión con tarjeta por la ruta que le
    /// corresponde a la caja: NetPay o la terminal configurada. Cada operación
    /// se anota en la bitácora de la terminal.
    /// </summary>
    public static class CobroTerminal
    {
        /// <summary>
        /// Shared by every order id in the process; Interlocked keeps two calls from taking the
        /// same number.
        /// </summary>
        static int _seq;

        /// <summary>
        /// ¿Hay una terminal con la que cobrar? Sí, cuando la fábrica de
        /// terminales la puede crear.
        /// </summary>
        public static bool TerminalHabilitada
        {
            get
            {
                // Any failure building the terminal counts as not enabled, so the check never
                // throws.
                try { return TerminalFactory.Crear() != null; }
                catch { return false; }
            }
        }

        /// <summary>
        /// ¿Por dónde se cobraría con tarjeta ESTA caja?
        /// La DECISIÓN es DecidirRuta (sin estado ni archivos); aquí solo se
        /// reúnen sus entradas: la marca de NetPay, si el INI está completo, si la
        /// base tiene NetPay configurado y si hay una terminal habilitada.
        /// </summary>
        public static RutaCobroTerminal RutaActiva()
        {
            bool? marcada = null;
            var iniCompleto = false;
            try
            {
                // The INI is read only when the mark is not ON, because with the mark ON the route
                // depends on the database instead.
                marcada = NetPayOptions.EstadoMarcaNetPay();
                if (marcada != true) iniCompleto = NetPayOptions.IniCompleto();
            }
            catch (Exception ex) { AppLogger.Debug("[CobroTerminal] ruta de NetPay: " + ex.Message); }

            var netPayBase = false;
            // The database NetPay settings are read only when the mark is ON; otherwise netPayBase
            // stays false.
            if (marcada == true)
            {
                try { netPayBase = TerminalConfig.Cargar().EstaConfigurada; }
                catch (Exception ex) { AppLogger.Debug("[CobroTerminal] NetPay de la base: " + ex.Message); }
            }

            // The terminal is probed only when NetPay will not be chosen, which spares the factory
            // call when it is not needed.
            var terminalBase = !iniCompleto && !(marcada == true && netPayBase) && TerminalHabilitada;
            return DecidirRuta(iniCompleto, marcada, netPayBase, terminalBase);
        }

        /// <summary>
        ///   Marca ON  → NetPay si la base lo tiene configurado; si no, la terminal.
        ///   Marca OFF → NetPay si el INI está completo; si no, la terminal.
        /// Sin terminal habilitada, ninguna ruta.
        /// </summary>
        public static RutaCobroTerminal DecidirRuta(bool iniCompleta, bool? marcada,
            bool netPayBaseCompleta, bool terminalBase)
        {
            // A mark that is null (unreadable) behaves like OFF.
            if (marcada == true)
            {
                if (netPayBaseCompleta) return RutaCobroTerminal.NetPayDelIni;
                return terminalBase ? RutaCobroTerminal.Terminal : RutaCobroTerminal.Ninguna;
            }

            if (iniCompleta) return RutaCobroTerminal.NetPayDelIni;
            return terminalBase ? RutaCobroTerminal.Terminal : RutaCobroTerminal.Ninguna;
        }

        /// <summary>
        /// Folio de orden de la terminal: el prefijo de folios de la caja, la
        /// fecha y hora al milisegundo y un consecutivo.
        /// </summary>
        public static string GenerarOrderId(int? idCaja)
        {
            var prefijo = CobroKiosko.PrefijoFolioDeCaja(idCaja);
            // The sequence is masked to 16 bits in 4 hex digits; for example, the 65537th call
            // gives "0001". This separates ids from the same millisecond.
            return $"{prefijo}{DateTime.Now:yyMMddHHmmssfff}{(System.Threading.Interlocked.Increment(ref _seq) & 0xFFFF):X4}";
        }

        public static ResultadoPago Cobrar(IWin32Window owner, decimal monto,
            string orderId, int? idVenta = null, string referencia = null, decimal propina = 0m,
            ICollection<string> tomados = null)
        {
            // The provider comes from the factory, not from RutaActiva.
            var esNetPay = TerminalFactory.ProveedorActivo() == TerminalProveedor.NetPay;

            // Con una referencia, en NetPay, primero se resuelven los cobros
            // anteriores de esa venta: uno sin confirmar detiene el cobro y uno
            // ya aprobado por ese monto, que no haya tomado otra línea, se devuelve como resultado.
            if (!string.IsNullOrWhiteSpace(referencia) && esNetPay)
            {
                if (!FrmCobroNetPay.ResolverCobrosAnteriores(owner, monto, referencia, out var aprobado, tomados))
                    return ResultadoPago.Rechazo(
                        "No se cobró: esta venta tiene un cobro con tarjeta sin confirmar.",
                        "CANCELADA");
                // An approved earlier charge is logged and returned without opening the terminal
                // again, so the customer is not charged twice.
                if (aprobado != null)              // ya aprobado: se anota y se devuelve
                {
                    var rb = NetPaySmartService.AResultadoPago(aprobado, monto, orderId);
                    RegistrarOperacion(rb, TipoOperacionTerminal.Venta, idVenta, TerminalProveedor.NetPay);
                    return rb;
                }
            }

            int? mesesSinIntereses = null;
            // Backing out of the interest-free months choice ends as desisted, without opening the
            // terminal.
            if (esNetPay && !FrmNetPayMeses.Elegir(owner, monto, out mesesSinIntereses))
                return ResultadoPago.Desistido();

            // La propina SOLO existe para NetPay; en los demás proveedores va en cero.
            using var f = new FrmTerminalProcesando(monto, orderId, OperacionTerminalModal.Venta,
                idVenta, referencia, mesesSinIntereses, esNetPay ? propina : 0m);
            f.ShowDialog(owner);
            return f.Resultado;
        }

        /// <summary>
        /// Anota en la bitácora de la terminal la operación recién obtenida.
        ///
        /// Una falla de la bitácora: se registra y NO se reclasifica el cobro
        /// (la tarjeta sí se cobró).
        /// </summary>
        internal static void RegistrarOperacion(ResultadoPago resultado,
            TipoOperacionTerminal tipo, int? idVenta, TerminalProveedor proveedor)
        {
            try
            {
                var idCaja = Program.UsuarioActual?.IdCaja ?? CajaService.CajaActual;
                TransaccionTerminalRepo.Registrar(resultado, tipo, idVenta, null,
                    Program.IdTienda, idCaja, Program.UsuarioActual?.IdUsuario,
                    proveedor.ToString());
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug only and never go back to the caller, so the
                // payment result does not change.
                AppLogger.Debug("[CobroTerminal] registrar operación: " + ex.Message);
            }
        }

        /// <summary>
        /// Folio a anotar cuando se cancela un cobro de NetPay: el primero de los
        /// candidatos que no venga vacío, sin espacios alrededor.
        /// </summary>
        internal static string ReferenciaNetPay(params string?[] candidatas)
        {
            foreach (var c in candidatas)
                if (!string.IsNullOrWhiteSpace(c)) return c.Trim();
            // Returns an empty string when every candidate is null or blank.
            return string.Empty;
        }

        /// <summary>
        /// Resultado de una cancelación de NetPay como <see cref="ResultadoPago"/>,
        /// para la bitácora. Al revés de un cobro, la cancelación fallida SÍ se
        /// anota, para poder encontrar las que no se lograron.
        /// </summary>
        internal static ResultadoPago AResultadoPago(NetPayCancelacionResult r, string pedida)
            => new()
            {
                Aprobado = r.Confirmada,
                CodigoRespuesta = r.Confirmada ? "00"
                    : r.Estado == EstadoCancelacionNetPay.SinRespuesta ? "TIMEOUT"
                    : string.IsNullOrEmpty(r.ResponseCode) ? "ERR" : r.ResponseCode,
                Mensaje = r.Mensaje,
                Monto = 0m,                        // una cancelación no cobra nada
                OrderId = ReferenciaNetPay(r.Folio, pedida, r.OrderId),
                IdTransaccion = r.OrderId
            };

        /// <summary>
        /// Bitácora de una cancelación de NetPay. Una cancelación que no se llegó
        /// a enviar no se anota: anotarla sería afirmar algo que no pasó.
        /// </summary>
        internal static void RegistrarCancelacionNetPay(NetPayCancelacionResult r, string pedida)
        {
            // NoEnviada is the only state left out; SinRespuesta is logged as "TIMEOUT".
            if (r.Estado == EstadoCancelacionNetPay.NoEnviada) return;
            RegistrarOperacion(AResultadoPago(r, pedida),
                TipoOperacionTerminal.Cancelacion, null, TerminalProveedor.NetPay);
        }

        public static ResultadoPago Cancelar(IWin32Window owner, string orderId)
        {
            using var f = new FrmTerminalProcesando(0m, orderId, OperacionTerminalModal.Cancelacion);
            f.ShowDialog(owner);
            return f.Resultado;
        }

        public static ResultadoPago Reimprimir(IWin32Window owner, string orderId)
        {
            using var f = new FrmTerminalProcesando(0m, orderId, OperacionTerminalModal.Reimpresion);
            f.ShowDialog(owner);
            return f.Resultado;
        }
    }
}

/*
 * Drives a card payment through a bank terminal on a serial port and records it in SQL Server.
 * ProcesarPagoAsync first inserts a pending TransaccionesTerminal row. On a worker thread it then
 * sends an STX/ETX framed amount command, waits for the acknowledgement and the framed reply, and
 * parses fixed positions into a TerminalResult. It writes the outcome back to that row over a new
 * connection. The sale code later calls RegistrarPagoTerminal inside its own transaction to insert
 * the payment and link it to the terminal row by IdTransaccion, while progress text reaches
 * subscribers through OnMensaje.
 */
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text;

namespace IxriZo.Pagos
{
    /// <summary>
    /// Immutable outcome of one terminal attempt; IdTransaccion is 0 until ProcesarPagoAsync copies
    /// in the pending row's id with a with-expression, and stays 0 if that insert failed.
    /// </summary>
    public sealed record TerminalResult
    {
        public bool Aprobada { get; init; }
        public string Estatus { get; init; } = "Pendiente";
        public string NumeroAutorizacion { get; init; } = "";
        public string NumeroReferencia { get; init; } = "";
        public string UltimosDigitos { get; init; } = "";
        public string MarcaTarjeta { get; init; } = "";
        public string TipoTarjeta { get; init; } = "";
        public string MensajeTerminal { get; init; } = "";
        public decimal MontoAutorizado { get; init; }
        public int IdTransaccion { get; init; }
    }

    public sealed class TerminalBancariaService
    {
        /// <summary>
        /// Fixed at construction; the same value is also stored on the pending row.
        /// </summary>
        private string _puerto;
        private int _baudRate;
        private const string PUERTO_DEFAULT = "COM3";
        private const int BAUDRATE_DEFAULT = 9600;
        /// <summary>
        /// Used both as the serial read timeout (converted to milliseconds) and as the wall-clock
        /// limit of the reply loop.
        /// </summary>
        private const int TIMEOUT_SEGUNDOS = 120;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        /// <summary>
        /// Raised on the calling thread before the worker starts and on a thread-pool thread
        /// afterwards, so a UI handler receives calls from both.
        /// </summary>
        public event Action<string>? OnMensaje;

        public TerminalBancariaService(string? puerto = null, int baudRate = 9600)
        {
            // An explicit port wins, then the Configuracion value, then COM3; the lookup queries
            // the database inside the constructor, and any failure falls through to the default.
            _puerto = puerto ?? ObtenerPuertoConfigurado() ?? PUERTO_DEFAULT;
            _baudRate = baudRate;
        }

        public async Task<TerminalResult> ProcesarPagoAsync(decimal monto, string tipoTarjeta, CancellationToken cancellation = default)
        {
            // Validation failures return before any row is written, so they carry IdTransaccion 0.
            if (monto <= 0)
                return Fallo("El monto debe ser mayor a cero.");
            // Only these two exact strings are accepted; the same text later picks the command
            // code and is matched against FormasPago.Nombre.
            if (tipoTarjeta != "Tarjeta de Crédito" && tipoTarjeta != "Tarjeta de Débito")
                return Fallo("Tipo de tarjeta no válido.");

            Notificar("Iniciando pago con terminal – " + tipoTarjeta);
            Notificar("Monto: $" + monto.ToString("N2"));
            Notificar("Puerto: " + _puerto);

            // Registrar pendiente (genera IdTransaccion)
            int idTransPendiente = RegistrarTransaccionPendiente(monto, tipoTarjeta);

            try
            {
                // Serial I/O blocks for up to two minutes, so it runs on the thread pool; the
                // token also prevents the task from starting if it is already cancelled.
                var resultado = await Task.Run(() =>
                    EnviarYEsperarRespuesta(monto, tipoTarjeta, cancellation), cancellation);

                // Actualizar transacción con resultado — nueva conexión
                ActualizarTransaccion(idTransPendiente, resultado);
                // The returned record carries the pending id so the caller can pass it to
                // RegistrarPagoTerminal for linking; failures returned by the worker (no port,
                // NAK, timeout) are stored with Estatus Error.
                return resultado with { IdTransaccion = idTransPendiente };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is stored as Cancelada instead of the Error status that Fallo sets.
                ActualizarTransaccion(idTransPendiente, Fallo("Operación cancelada por el usuario.") with { Estatus = "Cancelada" });
                return Fallo("Operación cancelada por el usuario.") with { IdTransaccion = idTransPendiente, Estatus = "Cancelada" };
            }
            catch (Exception ex)
            {
                // Other exceptions, including a serial read timeout, are stored and returned with
                // the exception text as the terminal message and Estatus Error.
                ActualizarTransaccion(idTransPendiente, Fallo(ex.Message) with { Estatus = "Error" });
                return Fallo(ex.Message) with { IdTransaccion = idTransPendiente };
            }
        }

        private TerminalResult EnviarYEsperarRespuesta(decimal monto, string tipoTarjeta, CancellationToken ct)
        {
            // Checks that the port exists before opening, so a missing device yields a readable
            // message instead of an exception from Open.
            var puertosDisponibles = System.IO.Ports.SerialPort.GetPortNames();
            if (puertosDisponibles.Length == 0)
            {
                Notificar("No se detectaron puertos seriales.");
                return Fallo("No se detectaron puertos seriales. Verifique la conexión de la terminal.");
            }

            if (!Array.Exists(puertosDisponibles, p => p.Equals(_puerto, StringComparison.OrdinalIgnoreCase)))
            {
                Notificar("Puerto " + _puerto + " no disponible.");
                return Fallo("Puerto " + _puerto + " no disponible. Verifique la conexión de la terminal.");
            }

            // 8 data bits, no parity, one stop bit, no handshake; DTR and RTS are raised when the
            // port opens.
            using var serialPort = new System.IO.Ports.SerialPort(_puerto, _baudRate,
                System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
            {
                ReadTimeout = TIMEOUT_SEGUNDOS * 1000,
                WriteTimeout = 5000,
                Handshake = System.IO.Ports.Handshake.None,
                DtrEnable = true,
                RtsEnable = true
            };

            try
            {
                Notificar("Abriendo conexión con terminal...");
                serialPort.Open();

                // The amount becomes twelve-digit zero-padded cents, with any fraction below a
                // cent dropped: 125.50 becomes 000000012550, so a credit payment sends
                // 01000000012550 and a debit payment 02000000012550.
                string montoCentavos = ((int)(monto * 100)).ToString("D12");
                string tipoComando = tipoTarjeta == "Tarjeta de Crédito" ? "01" : "02";
                string comando = tipoComando + montoCentavos;

                byte[] trama = ConstruirTrama(comando);
                Notificar("Enviando monto a terminal...");
                serialPort.Write(trama, 0, trama.Length);

                Notificar("Esperando confirmación de recepción...");
                // Blocks up to the read timeout for a single byte; any byte other than NAK is
                // taken as acceptance.
                int ack = serialPort.ReadByte();
                if (ack == NAK)
                    return Fallo("Terminal rechazó el comando (NAK).");

                Notificar("Esperando autorización del banco...");
                Notificar("Presente o inserte la tarjeta en la terminal.");

                var respuestaCompleta = new StringBuilder();
                DateTime inicio = DateTime.Now;
                bool tramaCompleta = false;

                // Reads one byte at a time and sleeps 100 ms when nothing is waiting; STX clears
                // the buffer so earlier bytes are discarded, and ETX ends the frame and is
                // answered with ACK.
                while (!tramaCompleta && !ct.IsCancellationRequested)
                {
                    if ((DateTime.Now - inicio).TotalSeconds > TIMEOUT_SEGUNDOS)
                        return Fallo("Tiempo de espera agotado. La terminal no respondió.");

                    if (serialPort.BytesToRead > 0)
                    {
                        int b = serialPort.ReadByte();
                        if (b == STX) { respuestaCompleta.Clear(); continue; }
                        if (b == ETX) { tramaCompleta = true; serialPort.Write(new byte[] { ACK }, 0, 1); continue; }
                        respuestaCompleta.Append((char)b);
                    }
                    else Thread.Sleep(100);
                }

                // If the loop ended through cancellation, this throws, and ProcesarPagoAsync
                // records the attempt as Cancelada.
                ct.ThrowIfCancellationRequested();
                return ParsearRespuestaTerminal(respuestaCompleta.ToString(), monto, tipoTarjeta);
            }
            finally
            {
                if (serialPort.IsOpen) serialPort.Close();
            }
        }

        /// <summary>
        /// The frame is STX, the ASCII data, ETX, then an LRC that XORs every data byte and the ETX
        /// but not the STX; for data "01" the LRC is 0x30 ^ 0x31 ^ 0x03 = 0x02.
        /// </summary>
        private static byte[] ConstruirTrama(string datos)
        {
            var d = Encoding.ASCII.GetBytes(datos);
            var trama = new byte[d.Length + 3];
            trama[0] = STX;
            Array.Copy(d, 0, trama, 1, d.Length);
            trama[d.Length + 1] = ETX;
            byte lrc = 0;
            for (int i = 1; i <= d.Length + 1; i++) lrc ^= trama[i];
            trama[d.Length + 2] = lrc;
            return trama;
        }

        private TerminalResult ParsearRespuestaTerminal(string respuesta, decimal monto, string tipoTarjeta)
        {
            // Reply positions are 0-1 response code, 2-7 authorization, 8-19 reference, 20-23 last
            // digits and 24-25 brand code; each later field is read only when the reply is long
            // enough, otherwise it is left empty.
            if (string.IsNullOrEmpty(respuesta) || respuesta.Length < 2)
                return Fallo("Respuesta de terminal vacía o incompleta.");

            string codigoRespuesta = respuesta.Length >= 2 ? respuesta.Substring(0, 2) : "99";
            // Only code 00 counts as approved; a reply starting with 05, for example, becomes
            // Declinada with MontoAutorizado 0.
            bool aprobada = codigoRespuesta == "00";
            string noAutorizacion = respuesta.Length >= 8 ? respuesta.Substring(2, 6).Trim() : "";
            string noReferencia = respuesta.Length >= 20 ? respuesta.Substring(8, 12).Trim() : "";
            string ultimos4 = respuesta.Length >= 24 ? respuesta.Substring(20, 4).Trim() : "";
            string marcaCodigo = respuesta.Length >= 26 ? respuesta.Substring(24, 2).Trim() : "";
            // Unknown brand codes are kept as the raw two characters.
            string marcaTarjeta = marcaCodigo switch { "VI" => "Visa", "MC" => "MasterCard", "AX" => "American Express", "DC" => "Diners Club", _ => marcaCodigo };

            string mensaje = aprobada ? "APROBADA – Auth: " + noAutorizacion : "DECLINADA – Código: " + codigoRespuesta;
            Notificar(mensaje);

            return new TerminalResult
            {
                Aprobada = aprobada,
                Estatus = aprobada ? "Aprobada" : "Declinada",
                NumeroAutorizacion = noAutorizacion,
                NumeroReferencia = noReferencia,
                UltimosDigitos = ultimos4,
                MarcaTarjeta = marcaTarjeta,
                TipoTarjeta = tipoTarjeta,
                MensajeTerminal = mensaje,
                MontoAutorizado = aprobada ? monto : 0
            };
        }

        private TerminalResult SimularRespuestaTerminal(decimal monto, string tipoTarjeta)
        {
            Notificar("?? MODO SIMULACIÓN ??");
            Notificar("Simulando lectura de tarjeta...");
            Thread.Sleep(1500);
            Notificar("Simulando autorización bancaria...");
            Thread.Sleep(2000);

            string noAuth = HorarioSistema.Ahora().ToString("HHmmss");
            string noRef = HorarioSistema.Ahora().ToString("yyyyMMddHHmmss");

            Notificar("APROBADA – Auth: " + noAuth);
            return new TerminalResult
            {
                Aprobada = true,
                Estatus = "Aprobada",
                NumeroAutorizacion = noAuth,
                NumeroReferencia = noRef,
                UltimosDigitos = "0000",
                MarcaTarjeta = "Visa",
                TipoTarjeta = tipoTarjeta,
                MensajeTerminal = "APROBADA (Simulación) – Auth: " + noAuth,
                MontoAutorizado = monto
            };
        }

        // ---------------------------------------------------------------
        // Registrar en tabla Pagos — usa conexión externa (transacción activa)
        // ---------------------------------------------------------------
        public static void RegistrarPagoTerminal(
            int idVenta, decimal monto, string tipoTarjeta,
            TerminalResult resultado, int idUsuario, SqlTransaction trx)
        {
            // Runs on the caller's connection and transaction, so the lookup, the payment insert
            // and the link update commit or roll back together with the sale.
            int idFormaPago = ObtenerIdFormaPago(tipoTarjeta, trx);
            // The reference is empty when there is no authorization number, which is the case for
            // every result built by Fallo.
            string referencia = string.IsNullOrEmpty(resultado.NumeroAutorizacion) ? "" :
                $"Auth:{resultado.NumeroAutorizacion} Ref:{resultado.NumeroReferencia} " +
                $"****{resultado.UltimosDigitos} {resultado.MarcaTarjeta}";

            using var cmd = new SqlCommand("spPagoRegistrar", trx.Connection, trx);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
            cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.Parameters.AddWithValue("@Moneda", "MXN");
            cmd.Parameters.AddWithValue("@Referencia", referencia);
            cmd.Parameters.AddWithValue("@Tipo", "Pago");
            cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.Ahora());
            var result = cmd.ExecuteScalar();
            // A null scalar from the procedure gives 0 as the payment id.
            int newIdPago = result != null ? Convert.ToInt32(result) : 0;

            // The terminal row is linked only when the pending insert produced an id.
            if (resultado.IdTransaccion > 0)
            {
                using var linkCmd = new SqlCommand(
                    "UPDATE TransaccionesTerminal SET IdVenta = @IdVenta, IdPago = @IdPago WHERE IdTransaccion = @IdTrans",
                    trx.Connection, trx);
                linkCmd.Parameters.AddWithValue("@IdVenta", idVenta);
                linkCmd.Parameters.AddWithValue("@IdPago", newIdPago);
                linkCmd.Parameters.AddWithValue("@IdTrans", resultado.IdTransaccion);
                linkCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes through its own connection outside any sale transaction, so the row persists even
        /// if the sale is later rolled back; any database error yields 0, and ActualizarTransaccion
        /// then does nothing.
        /// </summary>
        private int RegistrarTransaccionPendiente(decimal monto, string tipoTarjeta)
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    @"INSERT INTO TransaccionesTerminal 
                      (TipoTarjeta, Monto, Estatus, PuertoTerminal, IdUsuario)
                      VALUES (@Tipo, @Monto, 'Pendiente', @Puerto, @IdUsuario);
                      SELECT SCOPE_IDENTITY()", conn);
                cmd.Parameters.AddWithValue("@Tipo", tipoTarjeta);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@Puerto", _puerto);
                cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                var result = cmd.ExecuteScalar();
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// An id of 0 or less means the pending insert failed; errors here are only logged, so a
        /// database problem does not change the result returned to the caller.
        /// </summary>
        private static void ActualizarTransaccion(int idTransaccion, TerminalResult resultado)
        {
            if (idTransaccion <= 0) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    @"UPDATE TransaccionesTerminal SET 
                       NumeroAutorizacion = @Auth, NumeroReferencia = @Ref, 
                       UltimosDigitos = @Digitos, MarcaTarjeta = @Marca,
                       Estatus = @Estatus, MensajeTerminal = @Mensaje
                      WHERE IdTransaccion = @Id", conn);
                cmd.Parameters.AddWithValue("@Auth", resultado.NumeroAutorizacion);
                cmd.Parameters.AddWithValue("@Ref", resultado.NumeroReferencia);
                cmd.Parameters.AddWithValue("@Digitos", resultado.UltimosDigitos);
                cmd.Parameters.AddWithValue("@Marca", resultado.MarcaTarjeta);
                cmd.Parameters.AddWithValue("@Estatus", resultado.Estatus);
                cmd.Parameters.AddWithValue("@Mensaje", resultado.MensajeTerminal);
                cmd.Parameters.AddWithValue("@Id", idTransaccion);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[TerminalBancariaService] " + ex.Message); }
        }

        // Helpers con conexión opcional
        private static int ObtenerIdFormaPago(string tipoTarjeta, SqlTransaction? trx = null)
        {
            try
            {
                // With a transaction, the command must use that transaction's connection and be
                // enlisted in it, because SqlClient rejects commands on a connection with a
                // pending transaction otherwise.
                if (trx != null)
                {
                    using var cmd0 = new SqlCommand("SELECT IdFormaPago FROM FormasPago WHERE Nombre = @Nombre AND Activo = 1", trx.Connection, trx);
                    cmd0.Parameters.AddWithValue("@Nombre", tipoTarjeta);
                    var r0 = cmd0.ExecuteScalar();
                    // No active matching row yields 1, while a query failure instead yields 2 for
                    // credit and 3 for any other name.
                    return r0 != null ? Convert.ToInt32(r0) : 1;
                }
                using var conn = SqlConnectionFactory.OpenNew();
                using var cmd1 = new SqlCommand("SELECT IdFormaPago FROM FormasPago WHERE Nombre = @Nombre AND Activo = 1", conn);
                cmd1.Parameters.AddWithValue("@Nombre", tipoTarjeta);
                var r = cmd1.ExecuteScalar();
                return r != null ? Convert.ToInt32(r) : 1;
            }
            catch { return tipoTarjeta == "Tarjeta de Crédito" ? 2 : 3; }
        }

        /// <summary>
        /// Returns null for a missing, blank or unreadable setting, which lets the constructor fall
        /// back to COM3.
        /// </summary>
        private static string? ObtenerPuertoConfigurado()
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT Valor FROM Configuracion WHERE Clave = 'TerminalPuerto'", conn);
                var r = cmd.ExecuteScalar()?.ToString();
                return string.IsNullOrWhiteSpace(r) ? null : r;
            }
            catch { return null; }
        }

        public static string[] ObtenerPuertosDisponibles() => System.IO.Ports.SerialPort.GetPortNames();

        /// <summary>
        /// Without an argument this checks COM3, not the port stored in Configuracion.
        /// </summary>
        public static bool TerminalDisponible(string? puerto = null)
        {
            string p = puerto ?? PUERTO_DEFAULT;
            return Array.Exists(System.IO.Ports.SerialPort.GetPortNames(), x => x.Equals(p, StringComparison.OrdinalIgnoreCase));
        }

        private void Notificar(string mensaje) => OnMensaje?.Invoke(mensaje);
        /// <summary>
        /// Failure records carry Estatus Error and empty card fields; callers replace Estatus with
        /// a with-expression where needed.
        /// </summary>
        private static TerminalResult Fallo(string mensaje) => new()
        {
            Aprobada = false,
            Estatus = "Error",
            MensajeTerminal = mensaje
        };
    }
}

using System;
using System.IO.Ports;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos
{
    /// <summary>
    /// Serial-based scale reader. Reads weight from a scale connected via RS-232
    /// using a configurable request command (ASCII char or raw bytes) to trigger
    /// a reading, then parses the number in the response. If the scale is set up
    /// as an OPOS device, the reading goes through the OPOS driver instead.
    ///
    /// Config keys:
    ///   DEV_BASCULA_HABILITADO        — "TRUE"/"FALSE" enable/disable
    ///   DEV_BASCULA_PUERTO_COM        — COM port name (default "COM3")
    ///   DEV_BASCULA_BAUD              — Baud rate (int, default 9600)
    ///   DEV_BASCULA_PARIDAD           — Parity ("None","Odd","Even","Mark","Space")
    ///   DEV_BASCULA_BITS_DATOS        — Data bits (int, default 8)
    ///   DEV_BASCULA_BITS_PARO         — Stop bits ("One","Two","OnePointFive")
    ///   DEV_BASCULA_HANDSHAKE         — Handshake ("None","RequestToSend","...")
    ///   POS_BASCULA_TIEMPO_LECTURA_MS / DEV_BASCULA_TIMEOUT_LECTURA — Read timeout in ms
    ///   DEV_BASCULA_COMANDO_LECTURA   — Request command: "W"/"087", "P"/"080",
    ///                                   comma-separated decimal bytes (e.g. "87,51,48"),
    ///                                   or "NINGUNO"/"NONE"/empty to just listen without sending.
    /// </summary>
    public static class BasculaService
    {
        /// <summary>TRUE si la báscula está configurada — importa el modo OPOS o el serial.</summary>
        public static bool Configurada()
        {
            // Any failure while reading the configuration is reported as "not configured" rather
            // than thrown, so callers can probe this freely.
            try
            {
                var cfg = new ConfigService();
                // Con OPOS configurado, la báscula se habilita sola (no hay checkbox).
                return Opos.OposDispositivos.BasculaEsOpos(cfg)
                    || string.Equals(cfg.Get("DEV_BASCULA_HABILITADO"), "TRUE",
                        StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lee el peso actual de la báscula.
        /// Devuelve null si no hay lectura válida, el peso no es mayor que cero
        /// o la báscula no responde.
        /// </summary>
        public static decimal? LeerPeso()
        {
            // Every failure path, from bad config to a port that won't open, a timeout or a parse
            // error, ends in null, never an exception.
            try
            {
                var cfg = new ConfigService();

            // Modo OPOS: lectura única a través del driver de la báscula.
            if (Opos.OposDispositivos.BasculaEsOpos(cfg))
            {
                string nom = Opos.OposDispositivos.BasculaNombre(cfg);
                string prog = Opos.OposDispositivos.BasculaProgId(cfg);
                // POS_BASCULA_TIEMPO_LECTURA_MS wins over DEV_BASCULA_TIMEOUT_LECTURA; zero,
                // negative or non-numeric values fall through, ending at 2000 ms for OPOS (the
                // serial path defaults to 1500).
                int tiempo = int.TryParse(cfg.Get("POS_BASCULA_TIEMPO_LECTURA_MS"), out int tt) && tt > 0 ? tt
                    : int.TryParse(cfg.Get("DEV_BASCULA_TIMEOUT_LECTURA"), out int to0) && to0 > 0 ? to0 : 2000;
                return IxriZo.Dispositivos.Opos.OposScaleDevice.LeerPesoUnaVez(nom, prog, tiempo);
            }

            // In serial mode the explicit enable flag is required; OPOS mode above skips this
            // check.
            if (!string.Equals(cfg.Get("DEV_BASCULA_HABILITADO"), "TRUE",
                    StringComparison.OrdinalIgnoreCase))
                return null;

                // Trim() runs before the empty check, so a whitespace-only port name also falls
                // back to COM3.
                var port = cfg.Get("DEV_BASCULA_PUERTO_COM").Trim();
                if (string.IsNullOrWhiteSpace(port)) port = "COM3";

                int baud = int.TryParse(cfg.Get("DEV_BASCULA_BAUD"), out int b) && b > 0 ? b : 9600;
                var parity = Enum.TryParse<Parity>(cfg.Get("DEV_BASCULA_PARIDAD"), true, out var par) ? par : Parity.None;
                // Unlike baud, data bits are not range-checked here; an out-of-range value makes
                // the SerialPort constructor throw, which ends in null.
                int dataBits = int.TryParse(cfg.Get("DEV_BASCULA_BITS_DATOS"), out int db) ? db : 8;
                var stopBits = Enum.TryParse<StopBits>(cfg.Get("DEV_BASCULA_BITS_PARO"), true, out var sb) ? sb : StopBits.One;
                var handshake = Enum.TryParse<Handshake>(cfg.Get("DEV_BASCULA_HANDSHAKE"), true, out var hs) ? hs : Handshake.None;
                int timeoutMs = int.TryParse(cfg.Get("POS_BASCULA_TIEMPO_LECTURA_MS"), out int tm) && tm > 0 ? tm
                    : int.TryParse(cfg.Get("DEV_BASCULA_TIMEOUT_LECTURA"), out int to) && to > 0 ? to : 1500;

                // Read command = the byte(s) the POS SENDS to ask the scale for a reading.
                // 'W' is 0x57 / 087 decimal.
                var readCmdRaw = cfg.Get("DEV_BASCULA_COMANDO_LECTURA").Trim().ToUpperInvariant();
                // An unparseable CSV yields null from ParsearBytesCSV, so the port is then only
                // listened to, exactly like "NONE".
                byte[] readCmdBytes = readCmdRaw switch
                {
                    "087" or "W" => new byte[] { 0x57 },   // 'W' = 87 decimal = 0x57
                    "080" or "P" => new byte[] { 0x50 },   // 'P' = 80 decimal = 0x50
                    "NINGUNO" or "NONE" or "" => null,      // just listen, don't send anything
                    _ => ParsearBytesCSV(readCmdRaw)         // comma-separated decimal bytes
                };

                using var sp = new SerialPort(port, baud, parity, dataBits, stopBits)
                {
                    Handshake = handshake,
                    ReadTimeout = timeoutMs,
                    WriteTimeout = 500
                };

                sp.Open();
                // Drop any stale bytes already buffered so an old reading is not parsed as the
                // current one.
                sp.DiscardInBuffer();

                // Send the trigger command so the scale sends its current weight.
                if (readCmdBytes != null && readCmdBytes.Length > 0)
                    sp.Write(readCmdBytes, 0, readCmdBytes.Length);

                // Leer la respuesta. Hay dos estilos de báscula:
                //
                //  A) Registro completo con terminador: espera a ver CR o LF.
                //  B) Solo dígitos sin terminador. BytesToRead cae a 0 entre
                //     lecturas, así que en vez de salirse de un tirón hay que
                //     confirmar varias veces seguidas que el valor ya no crece.
                var sb2 = new System.Text.StringBuilder();
                var cron = System.Diagnostics.Stopwatch.StartNew();
                int sinCrecer = 0;
                // The whole loop is bounded by the same read timeout, so a silent scale returns
                // null after about timeoutMs.
                while (cron.ElapsedMilliseconds < timeoutMs)
                {
                    int disp = sp.BytesToRead;
                    if (disp > 0)
                    {
                        var buf = new byte[disp];
                        int leidos = sp.Read(buf, 0, disp);
                        sb2.Append(System.Text.Encoding.ASCII.GetString(buf, 0, leidos));
                        // Any new byte resets the stability count; stopping needs four idle passes
                        // in a row.
                        sinCrecer = 0;
                        var acum = sb2.ToString();
                        // registro completo terminado en \r o \n
                        if ((acum.IndexOf('\r') >= 0 || acum.IndexOf('\n') >= 0)
                            && System.Text.RegularExpressions.Regex.IsMatch(acum, @"\d"))
                            break;
                        continue;
                    }
                    // No llegaron bytes nuevos. Si ya hay algo que parece un número
                    // decimal, confirma con varias vueltas seguidas antes de parar.
                    if (sb2.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(
                            sb2.ToString(), @"\d[.,]\d|\d{2,}"))
                    {
                        // Four idle passes of about 15 ms each means roughly 60 ms of silence
                        // before accepting an unterminated value.
                        if (++sinCrecer >= 4)
                            break;
                    }
                    System.Threading.Thread.Sleep(15);
                }

                var response = sb2.ToString();
                    if (string.IsNullOrWhiteSpace(response))
                        return null;

                // Primero un número con decimales; si no hay, solo dígitos.
                var match = System.Text.RegularExpressions.Regex.Match(response, @"-?\d+[.,]\d+");
                if (!match.Success)
                    match = System.Text.RegularExpressions.Regex.Match(response, @"-?\d+");
                if (!match.Success)
                    return null;

                // A comma separator is normalised to '.' and parsed with InvariantCulture, so the
                // result does not depend on the machine's regional settings.
                if (!decimal.TryParse(match.Value.Replace(',', '.'),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var peso))
                    return null;

                // No hay peso si vino en ceros.
                return peso > 0 ? peso : (decimal?)null;
            }
            catch
            {
                return null;
            }
        }

        private static byte[] ParsearBytesCSV(string csv)
        {
            // Parses a list of decimal bytes separated by commas, e.g. "87,51,48".
            try
            {
                // Empty entries are dropped, so "87,,51" sends two bytes; any value outside 0..255
                // or non-numeric makes the whole list null.
                var parts = csv.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var result = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                    result[i] = byte.Parse(parts[i].Trim());
                return result;
            }
            catch { return null; }
        }
    }
}

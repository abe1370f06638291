/*
 * Builds a plain-text sale ticket from the database and sends it by WhatsApp, either after the
 * operator confirms in a dialog or automatically in the background. Both paths share one pipeline:
 * LeerDatos reads the sale header and lines into a private TicketWa, ConstruirMensaje turns that
 * into message text, and then either FrmEnviarTicketWhatsApp is shown modally or
 * WhatsAppCloudService sends it from a pool task. LeerDatos first probes for optional columns on
 * its open connection and builds the header SQL from the result. Failures are logged and reported
 * as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Ventas;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Arma y envía el ticket de venta por WhatsApp (oferta de envío tras el ticket).
    ///
    /// Pasos:
    ///   1. cabecera de la venta (folio, fecha, cliente y su teléfono);
    ///   2. detalle: artículo, cantidad, precio, total por línea;
    ///   3. textos de componentes de KIT EXPLOSIONADO — un texto por
    ///      línea, una sola llamada;
    ///   4. armado del mensaje por línea (artículo, precio, componentes) y pie;
    ///   5. envío (FrmEnviarTicketWhatsApp).
    /// </summary>
    public static class WhatsAppTicketService
    {
        /// <summary>
        /// Tras emitir la venta, ofrece mandar el ticket por WhatsApp al cliente
        /// (con su celular ya guardado). Devuelve true si se envió.
        /// </summary>
        public static bool OfrecerEnvio(IWin32Window owner, int idVenta)
        {
            // Any exception that escapes here is only logged at Debug level and the method returns
            // false, so offering the send cannot break the sale flow that called it.
            try
            {
                // A zero or negative id returns false before the question is shown.
                if (idVenta <= 0) return false;
                var r = XtraMessageBox.Show(
                    "¿Enviar el ticket al cliente por WhatsApp?",
                    "WhatsApp", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Any answer other than Yes returns false without reading the sale.
                if (r != DialogResult.Yes) return false;
                return EnviarTicket(owner, idVenta);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[WhatsAppTicketService.OfrecerEnvio] " + ex.Message);
            }
            return false;
        }

        /// <summary>Envía el ticket de una venta: lee datos, arma el mensaje y abre el diálogo.</summary>
        public static bool EnviarTicket(IWin32Window owner, int idVenta)
        {
            try
            {
                // LeerDatos returns null only when the header query finds no row; a failure while
                // reading the detail still yields a ticket, just without lines.
                var d = LeerDatos(idVenta);
                if (d == null)
                {
                    XtraMessageBox.Show("No se encontró la venta para enviar.", "WhatsApp",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var mensaje = ConstruirMensaje(d);
                // The phone is passed as read and may be empty; the result is true only when the
                // dialog closes with OK, and the using block disposes the form afterwards.
                using (var f = new FrmEnviarTicketWhatsApp(d.Telefono, mensaje))
                    return f.ShowDialog(owner) == DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Unlike OfrecerEnvio, failures here are logged as errors and also shown to the
                // operator with the exception text.
                Helpers.AppLogger.Error("[WhatsAppTicketService.EnviarTicket]", ex);
                XtraMessageBox.Show("No fue posible preparar el envío por WhatsApp: " + ex.Message,
                    "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Envío automático por WhatsApp al cliente tras emitir la venta.
        /// - Lee datos + arma mensaje (mismo que el flujo manual).
        /// - Si el cliente no tiene teléfono: no hace nada y lo registra en bitácora (no falla).
        /// - Manda por API en hilo de fondo (no bloquea el POS).
        /// Devuelve true si se disparó el envío (el resultado se registra en bitácora).
        /// </summary>
        public static bool EnviarAutoEnSegundoPlano(int idVenta)
        {
            if (idVenta <= 0) return false;
            try
            {
                var d = LeerDatos(idVenta);
                if (d == null)
                {
                    Helpers.AppLogger.Debug($"[WhatsApp auto] venta {idVenta} no encontrada.");
                    return false;
                }
                // Without a phone there is no recipient for the API call, so this returns false
                // and only logs at Debug level; the operator is not warned.
                if (string.IsNullOrWhiteSpace(d.Telefono))
                {
                    Helpers.AppLogger.Debug($"[WhatsApp auto] venta {idVenta}: cliente sin teléfono, no se envía.");
                    return false;
                }

                var mensaje = ConstruirMensaje(d);
                // The lambda captures only these locals and idVenta; nothing inside the task
                // touches the database or the UI.
                var telefono = d.Telefono;
                // The task is discarded: the caller gets true as soon as it is queued, and the
                // outcome reaches only the log.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // ConfigureAwait(false) keeps the continuation off any UI context; the
                        // returned id is used only in the log line.
                        var wamid = await WhatsAppCloudService
                            .EnviarTextoAsync(telefono, mensaje)
                            .ConfigureAwait(false);
                        Helpers.AppLogger.Debug($"[WhatsApp auto] venta {idVenta} → {telefono} wamid={wamid}");
                    }
                    catch (WhatsAppCloudException wex)
                    {
                        // API-specific failures are logged as warnings and anything else as
                        // errors; both are caught, so no exception leaves the task.
                        Helpers.AppLogger.Warn($"[WhatsApp auto] venta {idVenta}: no se envió — {wex.Message}");
                    }
                    catch (Exception ex)
                    {
                        Helpers.AppLogger.Error($"[WhatsApp auto] venta {idVenta}: no se envió", ex);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error("[WhatsApp auto] EnviarAutoEnSegundoPlano", ex);
                return false;
            }
        }

        private static TicketWa LeerDatos(int idVenta)
        {
            // This connection stays open for the whole method and is shared by the column probes,
            // the kit lookup and both readers.
            using var cnn = Helpers.SqlConnectionFactory.OpenNew("LeerDatos", @"C:\ixrizo-inst\IxriZo\Ventas\WhatsAppTicketService.cs");

            // Celular del cliente: preferimos Celular, caemos a Telefono si no existe.
            var colCel = ColExiste(cnn, "Clientes", "Celular") ? "ISNULL(c.Celular,'')"
                        : ColExiste(cnn, "Clientes", "Telefono") ? "ISNULL(c.Telefono,'')"
                        : "''";
            // When Ventas has a Folio column, a null folio falls back to the sale id; both sides
            // are converted to NVARCHAR(40) so ISNULL yields text, e.g. a null folio on sale 1532
            // gives "1532".
            var colFolio = ColExiste(cnn, "Ventas", "Folio")
                ? "ISNULL(CONVERT(NVARCHAR(40), v.Folio), CONVERT(NVARCHAR(40), v.IdVenta))"
                : "CONVERT(NVARCHAR(40), v.IdVenta)";

            TicketWa d;
            // Only the two column fragments built above are spliced into the SQL; the sale id goes
            // in as the @id parameter.
            using (var cmd = new SqlCommand($@"
SELECT TOP 1
    {colFolio}                AS Folio,
    v.Fecha                   AS Fecha,
    ISNULL(v.Total,0)         AS Total,
    ISNULL(c.Nombre,'Cliente') AS Cliente,
    {colCel}                  AS Telefono
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE v.IdVenta = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                // This reader belongs to the using block, so it is closed before the kit lookup
                // and the detail reader run on the same connection; SqlClient does not allow a
                // second open reader on one connection unless MARS is enabled.
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return null;
                // A null Fecha is replaced by the current system time and a null Total by zero, so
                // the message always has a date and an amount.
                d = new TicketWa
                {
                    Folio    = r["Folio"]?.ToString() ?? idVenta.ToString(),
                    Fecha    = r["Fecha"] == DBNull.Value ? HorarioSistema.Ahora() : Convert.ToDateTime(r["Fecha"]),
                    Total    = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]),
                    Cliente  = r["Cliente"]?.ToString() ?? "Cliente",
                    Telefono = r["Telefono"]?.ToString() ?? "",
                };
            }

            // Detalle + componentes de kit (en una sola llamada a la función).
            try
            {
                // The kit texts are fetched in one call for the whole sale and looked up below by
                // line number.
                var componentes = KitVentaService
                    .TextosPorLinea(cnn, null, idVenta);
                using var cmd2 = new SqlCommand(@"
SELECT dv.Linea,
       ISNULL(a.Clave,'')                 AS Clave,
       ISNULL(a.Nombre, dv.Descripcion)   AS Nombre,
       dv.Cantidad, dv.PrecioUnitario, dv.Total
FROM dbo.DetalleVentas dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
WHERE dv.IdVenta = @id
ORDER BY dv.Linea", cnn);
                cmd2.Parameters.AddWithValue("@id", idVenta);
                using var r2 = cmd2.ExecuteReader();
                while (r2.Read())
                {
                    // A null Linea becomes 0 and is looked up under key 0; a line with no entry
                    // gets an empty Componentes.
                    var linea = r2["Linea"] == DBNull.Value ? 0 : Convert.ToInt32(r2["Linea"]);
                    d.Lineas.Add(new LineaWa
                    {
                        Clave          = r2["Clave"]?.ToString() ?? "",
                        Nombre         = r2["Nombre"]?.ToString() ?? "",
                        Cantidad       = r2["Cantidad"]        == DBNull.Value ? 0m : Convert.ToDecimal(r2["Cantidad"]),
                        PrecioUnitario = r2["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r2["PrecioUnitario"]),
                        Total          = r2["Total"]           == DBNull.Value ? 0m : Convert.ToDecimal(r2["Total"]),
                        Componentes    = componentes.TryGetValue(linea, out var txt) ? txt : "",
                    });
                }
            }
            catch (Exception ex)
            {
                // If the kit lookup or the detail query fails, the lines read so far are kept and
                // the ticket is still returned, so the message may list fewer lines than the sale
                // has.
                Helpers.AppLogger.Debug("[WhatsAppTicketService] detalle: " + ex.Message);
            }
            return d;
        }

        private static string ConstruirMensaje(TicketWa t)
        {
            string emp = "";
            // A failure loading the report configuration leaves the company name empty, which only
            // shortens the closing sentence.
            try { emp = ReporteConfig.Cargar().NombreEmpresa ?? ""; } catch { }

            // The placeholder "Cliente" produced by the query's ISNULL counts as no name, so a
            // sale without a customer name is greeted with just "Hola".
            var saludo = string.IsNullOrWhiteSpace(t.Cliente) || t.Cliente == "Cliente"
                ? "Hola"
                : "Hola " + t.Cliente;
            var cierre = string.IsNullOrWhiteSpace(emp)
                ? "Gracias por su compra."
                : "Gracias por su compra en " + emp + ".";

            var sb = new StringBuilder();
            sb.Append($"{saludo} 👋\n");
            sb.Append($"{cierre}\n\n");
            sb.Append($"🧾 Ticket: {t.Folio}\n");
            sb.Append($"📅 Fecha: {FormatoFechaDocumento.FechaHora(t.Fecha)}\n");

            // The detail block is left out when no lines were read; the total still comes from the
            // header.
            if (t.Lineas.Count > 0)
            {
                // Single asterisks and underscores are WhatsApp markup for bold and italic.
                sb.Append("\n*Detalle:*\n");
                foreach (var l in t.Lineas)
                {
                    var pre = string.IsNullOrWhiteSpace(l.Clave) ? "" : $"[{l.Clave}] ";
                    sb.Append($"• {pre}{l.Nombre}\n");
                    // Example: quantity 2, unit price 15.5 and total 31 print as "2.00 x $15.50 =
                    // $31.00".
                    sb.Append($"   {Num(l.Cantidad)} x ${Num(l.PrecioUnitario)} = ${Num(l.Total)}\n");
                    // Each text returned for the line's kit components becomes an indented
                    // sub-bullet; ordinary items carry an empty Componentes.
                    foreach (var comp in KitVenta.LineasDeTexto(l.Componentes))
                        sb.Append($"     ◦ {comp}\n");
                }
            }

            sb.Append($"\n💲 *Total: ${Num(t.Total)}*\n\n");
            sb.Append("¡Gracias por su preferencia!");

            // Mismo texto al final del ticket impreso.
            var pie = ObtenerPieTicketConfigurado();
            // The footer is trimmed and appended only when it is not blank.
            if (!string.IsNullOrWhiteSpace(pie))
                sb.Append("\n\n" + pie.Trim());

            sb.Append("\n\n_Sistema IxriZo by Zenlabex.mx_");
            return sb.ToString();
        }

        /// <summary>
        /// Pie del ticket: el valor de Configuración TICKET_FOOTER, el mismo
        /// que usa el ticket impreso. Vacío si no se puede leer.
        /// </summary>
        internal static string ObtenerPieTicketConfigurado()
        {
            try
            {
                // A new service is created and loaded on every call, so each message reads the
                // current TICKET_FOOTER value.
                var cfg = new SystemConfigService();
                cfg.Load();
                return cfg.Get("TICKET_FOOTER") ?? "";
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[WhatsAppTicketService] pie ticket: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Invariant culture fixes a dot as the decimal mark and a comma for thousands whatever the
        /// PC's regional settings, so 1234.5 becomes "1,234.50".
        /// </summary>
        private static string Num(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH returns NULL when the table or column does not exist, which maps to
                // 0; any error is also treated as absent, so the query falls back to the simpler
                // expression.
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                c.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mutable holder filled by LeerDatos and read by ConstruirMensaje; Lineas starts empty so
        /// the message code can test Count without a null check.
        /// </summary>
        private sealed class TicketWa
        {
            public string Folio = "";
            public DateTime Fecha;
            public decimal Total;
            public string Cliente = "";
            public string Telefono = "";
            public List<LineaWa> Lineas = new List<LineaWa>();
        }

        /// <summary>
        /// Componentes holds the kit text found for this line, or an empty string.
        /// </summary>
        private sealed class LineaWa
        {
            public string Clave = "";
            public string Nombre = "";
            public decimal Cantidad;
            public decimal PrecioUnitario;
            public decimal Total;
            public string Componentes = "";
        }
    }
}

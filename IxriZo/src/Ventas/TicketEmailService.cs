using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Ventas;

/// <summary>
/// Servicio para el envío de tickets de venta por correo electrónico
/// desde el POS. El usuario elige el destinatario (por defecto el email
/// del cliente capturado en la venta) y se genera el PDF del ticket para
/// adjuntarlo a través de ConfigCorreoFrm.EnviarCorreoAsync.
///
/// Los datos de cabecera, detalle y pagos se leen directamente de la BD
/// (dbo.Ventas, dbo.DetalleVentas, dbo.Pagos, dbo.Clientes).
/// </summary>
public static class TicketEmailService
{
    /// <summary>
    /// Pie del correo con ticket.
    /// </summary>
    private const string PieCorreo = "Ticket generado por sistema Punto de venta IxriZo by Zenlabex.mx";

    /// <summary>
    /// Pregunta al usuario si desea enviar el ticket por email.
    /// Se invoca al cobrar la venta, antes de imprimir.
    /// </summary>
    public static bool OfrecerEnvio(IWin32Window owner, int idVenta)
    {
        try
        {
            // A non-positive id means there is no saved sale, so the question is never shown.
            if (idVenta <= 0) return false;
            var dr = XtraMessageBox.Show(
                "¿Enviar el ticket al cliente por correo electrónico?",
                "Correo",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);
            if (dr != System.Windows.Forms.DialogResult.Yes) return false;
            return EnviarTicket(owner, idVenta);
        }
        catch (Exception ex)
        {
            // Any failure is only logged at debug level and reported as "not sent", so checkout
            // carries on to printing.
            AppLogger.Debug($"[TicketEmailService.OfrecerEnvio] {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// ¿El cliente de esta venta ya tiene correo registrado? Devuelve true si
    /// hay al menos un destinatario; ante venta inválida o error también
    /// devuelve true.
    /// </summary>
    public static bool TieneDestinatario(int idVenta)
    {
        // Returns true on an invalid id or an error, so callers do not treat the customer as
        // lacking an email and block or skip sending on that basis.
        if (idVenta <= 0) return true;
        try
        {
            // Separar may split a field that holds several addresses; one usable address is
            // enough.
            return IxriZo.Core.Correo.CorreoDestinatarios.Separar(ResolverEmailCliente(idVenta)).Count > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[TicketEmailService.TieneDestinatario] {ex.Message}");
            return true; // ante error, dejar que el envío decida
        }
    }

    /// <summary>
    /// Abre el diálogo de envío con el correo del cliente de la venta.
    /// Devuelve true si el usuario lo confirmó.
    /// </summary>
    public static bool EnviarTicket(IWin32Window owner, int idVenta)
    {
        // An empty email still opens the dialog, so the user can type a recipient by hand.
        string email = ResolverEmailCliente(idVenta);
        using var dlg = new FrmEnviarTicketEmail(idVenta, email);
        return dlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK;
    }

    /// <summary>
    /// Genera el PDF y lo envía al destinatario. Devuelve (ok, mensaje).
    /// </summary>
    public static async Task<(bool ok, string mensaje)> GenerarYEnviarAsync(
        int idVenta, string destinatario, string asunto)
    {
        // Declared outside the try so the finally block can delete the temporary PDF on every
        // path, including errors.
        string? rutaPdf = null;
        try
        {
            // ---- Datos de la venta (mismos que usa ticket) ----
            var cab = LeerCabecera(idVenta);
            if (cab is null) return (false, "No se encontró la venta.");
            var detalle = LeerDetalle(idVenta);
            // Kit components are added to the detail table before the PDF is built, so the emailed
            // ticket lists them as the printed one would.
            KitVentaService.AgregarComponentesAlDetalle(idVenta, detalle);
            // If reading payments fails, pagado falls back to the total, so the ticket shows the
            // sale as fully paid with 0 change.
            decimal pagado = LeerPagado(idVenta, cab.Total);
            // Change is never negative: a sale that is only partly paid shows 0 change rather than
            // a negative amount.
            decimal cambio = Math.Max(0, pagado - cab.Total);

            // ---- Generar el PDF en carpeta temporal ----
            rutaPdf = Path.Combine(Path.GetTempPath(),
                $"ticket_{idVenta}_{Guid.NewGuid():N}.pdf");
            var svc = new TicketPrintService();
            svc.ExportarNotaVentaPdf(
                rutaPdf,
                folio: cab.Folio,
                fecha: IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(cab.Fecha),
                caja: "00",
                cajero: cab.Cajero,
                subtotal: cab.Subtotal,
                descuento: cab.Descuento,
                impuesto: cab.Iva,
                total: cab.Total,
                pagado: pagado,
                cambio: cambio,
                detalle: detalle,
                observaciones: "",
                idVenta: idVenta
            );

            // The exporter's return value is not checked; the file's existence is the only signal
            // that the PDF was produced.
            if (!File.Exists(rutaPdf))
                return (false, "No fue posible generar el PDF del ticket.");

            string cuerpo = ConstruirCuerpoHtml(cab);
            bool ok = await ConfigCorreoFrm.EnviarCorreoAsync(
                destinatario, asunto, cuerpo,
                tipoDocumento: "TicketVenta",
                idDocumento: idVenta,
                folio: cab.Folio,
                rutaAdjunto: rutaPdf);
            return ok
                ? (true, "Ticket enviado a " + destinatario + ".")
                : (false, "No se pudo enviar el correo. Revise la configuración de correo (SMTP).");
        }
        catch (Exception ex)
        {
            AppLogger.Error("[TicketEmailService.GenerarYEnviarAsync]", ex);
            return (false, "Error al enviar: " + ex.Message);
        }
        finally
        {
            // Errors while deleting are swallowed so cleanup cannot replace the send result; a
            // file still locked by the mail client stays in the temp folder.
            try { if (rutaPdf != null && File.Exists(rutaPdf)) File.Delete(rutaPdf); }
            catch { }
        }
    }

    /// <summary>
    /// Lee la cabecera de la venta (folio, fecha, subtotal, descuento, IVA, total,
    /// cajero, cliente). Maneja valores NULL con ISNULL en el SQL.
    /// </summary>
    private static Cabecera? LeerCabecera(int idVenta)
    {
        using var cn = SqlConnectionFactory.OpenNew("LeerCabecera");
        // The SELECT is built from existing columns only; a missing Folio, IVA, Subtotal or
        // Descuento column becomes a constant instead of failing the query.
        string colFolio = ColExiste(cn, "Ventas", "Folio")
            ? "ISNULL(CONVERT(NVARCHAR(40), v.Folio), CONVERT(NVARCHAR(40), v.IdVenta))"
            : "CONVERT(NVARCHAR(40), v.IdVenta)";
        string colIva = ColExiste(cn, "Ventas", "IVA") ? "ISNULL(v.IVA,0)" : "0";
        string colSubT = ColExiste(cn, "Ventas", "Subtotal") ? "ISNULL(v.Subtotal,0)" : "0";
        string colDesc = ColExiste(cn, "Ventas", "Descuento") ? "ISNULL(v.Descuento,0)" : "0";
        // The Usuarios join is added only when Ventas.IdUsuario exists; otherwise Cajero is just
        // an empty string.
        string joinUser = ColExiste(cn, "Ventas", "IdUsuario")
            ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario" : "";
        // It checks both columns because u.Nombre can only be referenced when the join above was
        // added.
        string colUsu = (ColExiste(cn, "Ventas", "IdUsuario") && ColExiste(cn, "Usuarios", "Nombre"))
            ? "ISNULL(u.Nombre,'')" : "''";

        string sql = $@"
SELECT TOP 1
    {colFolio}          AS Folio,
    v.Fecha             AS Fecha,
    {colSubT}            AS Subtotal,
    {colDesc}           AS Descuento,
    {colIva}            AS Iva,
    ISNULL(v.Total,0)   AS Total,
    {colUsu}         AS Cajero,
    ISNULL(c.Nombre,'') AS Cliente
FROM dbo.Ventas v
{joinUser}
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE v.IdVenta = @id";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@id", idVenta);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Cabecera
        {
            Folio = r["Folio"]?.ToString() ?? idVenta.ToString(),
            Fecha = r["Fecha"] == DBNull.Value ? HorarioSistema.Ahora() : Convert.ToDateTime(r["Fecha"]),
            Subtotal = ToDec(r["Subtotal"]),
            Descuento = ToDec(r["Descuento"]),
            Iva = ToDec(r["Iva"]),
            Total = ToDec(r["Total"]),
            Cajero = r["Cajero"]?.ToString() ?? "",
            Cliente = r["Cliente"]?.ToString() ?? ""
        };
    }

    /// <summary>
    /// Lee el detalle de artículos de la venta en formato DataTable compatible
    /// con TicketPrintService.ExportarNotaVentaPdf.
    /// </summary>
    private static DataTable LeerDetalle(int idVenta)
    {
        using var cn = SqlConnectionFactory.OpenNew("LeerDetalle");
        // Missing optional columns are returned as typed constants, so the table's column set
        // stays the same for the PDF exporter whatever the schema.
        string colDescVol = ColumnaExisteEmail(cn, "DetalleVentas", "DescuentoVolumen")
            ? "ISNULL(dv.DescuentoVolumen, 0)"
            : "CAST(0 AS DECIMAL(18,4))";
        string colObs = ColumnaExisteEmail(cn, "DetalleVentas", "Observacion")
            ? "ISNULL(dv.Observacion, '')"
            : "CAST('' AS NVARCHAR(300))";
        string sql = $@"
SELECT dv.IdVenta, dv.Linea, dv.IdArticulo,
       ISNULL(a.Nombre, dv.Descripcion) AS ArticuloNombre,
       dv.Cantidad, dv.PrecioUnitario, dv.Descuento,
       dv.Subtotal, dv.IVA, dv.Total,
       {colDescVol} AS DescuentoVolumen,
       {colObs} AS Observacion
FROM dbo.DetalleVentas dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
WHERE dv.IdVenta = @id
ORDER BY dv.Linea";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@id", idVenta);
        var dt = new DataTable();
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Verifica que la columna exista antes de seleccionarla, evitando
    /// "Invalid column name" en bases de datos con esquemas reducidos.
    /// </summary>
    private static bool ColumnaExisteEmail(SqlConnection cnn, string tabla, string columna)
    {
        try
        {
            using var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", columna);
            // COL_LENGTH returns NULL for a missing table or column; the query turns that into 0,
            // and errors are also treated as "not present".
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    private static decimal LeerPagado(int idVenta, decimal totalFallback)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("LeerPagado");
            using var cmd = new SqlCommand(
                "SELECT ISNULL(SUM(Monto),0) FROM dbo.Pagos WHERE IdVenta = @id", cn);
            cmd.Parameters.AddWithValue("@id", idVenta);
            var o = cmd.ExecuteScalar();
            // SUM with ISNULL already gives 0 when there are no payments, so the fallback is used
            // only on a null scalar or an error.
            return o == null || o == DBNull.Value ? totalFallback : Convert.ToDecimal(o);
        }
        catch { return totalFallback; }
    }

    /// <summary>
    /// Resuelve el email oficial del cliente de la venta. Devuelve "" si
    /// el cliente no existe o no tiene email registrado. Tolera ausencia
    /// de la tabla o columna para que la ventana no falle en bases de
    /// datos sin esa tabla.
    /// </summary>
    public static string ResolverEmailCliente(int idVenta)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("ResolverEmailCliente");
            // Probar varias columnas comunes por si la tabla cambia entre bases.
            string colSel =
                ColExiste(cn, "Clientes", "Email") ? "ISNULL(c.Email,'')" :
                ColExiste(cn, "Clientes", "Correo") ? "ISNULL(c.Correo,'')" :
                ColExiste(cn, "Clientes", "CorreoElectronico") ? "ISNULL(c.CorreoElectronico,'')" :
                "''";
            // If none of those columns exists, the method returns early with no query, since a
            // constant would not say anything about the customer.
            if (colSel == "''") return "";
            string sql =
                "SELECT TOP 1 " + colSel +
                " FROM dbo.Ventas v LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente" +
                " WHERE v.IdVenta = @id";
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", idVenta);
            // The LEFT JOIN yields a row even for a sale with no customer, so this returns ""
            // then, and also when the sale id does not exist.
            return cmd.ExecuteScalar()?.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static string ConstruirCuerpoHtml(Cabecera cab)
    {
        string saludo = string.IsNullOrWhiteSpace(cab.Cliente)
            ? "Estimado(a) cliente"
            : "Estimado(a) " + System.Net.WebUtility.HtmlEncode(cab.Cliente);
        string pieComport = WhatsAppTicketService.ObtenerPieTicketConfigurado();
        // The footer is HTML-encoded before newlines are turned into <br>, so its text cannot
        // inject markup while line breaks are still kept.
        string bloquePie = string.IsNullOrWhiteSpace(pieComport)
            ? ""
            : $"<p style='color:#555;font-size:13px;white-space:pre-line'>{System.Net.WebUtility.HtmlEncode(pieComport.Trim()).Replace("\n", "<br>")}</p>";
        // The total is formatted with the invariant culture, e.g. 1234.5 becomes "1,234.50",
        // whatever the machine's regional settings.
        return $@"<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222'><p>{saludo},</p><p>Adjunto encontrará su ticket de compra <b>{System.Net.WebUtility.HtmlEncode(cab.Folio)}</b> del {IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(cab.Fecha)} por un total de <b>${cab.Total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}</b>.</p><p>¡Gracias por su preferencia!</p>{bloquePie}<hr style='border:none;border-top:1px solid #ddd;margin:18px 0'><p style='color:#888;font-size:12px;margin:0'>Ticket generado por sistema Punto de venta IxriZo by Zenlabex.mx</p></div>";
    }

    /// <summary>
    /// Treats both null and DBNull as 0, so optional columns never throw.
    /// </summary>
    private static decimal ToDec(object? v)
        => v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);

    private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
    {
        try
        {
            using var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Datos de cabecera de la venta usados en el ticket y el correo.
    /// </summary>
    private sealed class Cabecera
    {
        public DateTime Fecha;
        public decimal Subtotal;
        public decimal Descuento;
        public decimal Iva;
        public decimal Total;
        public string Folio = "";
        public string Cajero = "";
        public string Cliente = "";
    }
}

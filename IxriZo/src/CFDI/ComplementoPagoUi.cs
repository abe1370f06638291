using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.CFDI;

/// <summary>
/// Punto único para llevar a TIMBRAR el complemento de pago (REP) de un ticket
/// que se paga como PPD.
///
/// Un ticket ya facturado NO se vuelve a cobrar directamente: lo que se cobra es
/// su factura, y el pago queda registrado en el CFDI de pagos (complemento).
///
/// Este helper consulta el ticket y, si está facturado, ofrece llevar a la persona
/// al formulario de timbrado del complemento, ya ligado a la factura.
/// </summary>
internal static class ComplementoPagoUi
{
    /// <summary>Datos de la factura que cubre un ticket.</summary>
    internal sealed class FacturaDeVenta
    {
        public int IdFactura { get; init; }
        public int IdCliente { get; init; }
        public string Serie { get; init; } = string.Empty;
        public string Folio { get; init; } = string.Empty;
        public string MetodoPago { get; init; } = string.Empty;

        /// <summary>El SAT condiciona el complemento de pago a que la factura sea PPD.</summary>
        public bool EsPpd => string.Equals(MetodoPago, "PPD", StringComparison.OrdinalIgnoreCase);

        public string Comprobante => (Serie + Folio).Trim();
    }

    /// <summary>
    /// Factura timbrada y no cancelada que cubre un ticket, o null si el ticket aún no se factura.
    ///
    /// La liga ticket-factura puede estar en varias vías (columna IdVenta, documento
    /// de origen o tabla puente); se consultan todas las que existan. La factura más
    /// reciente gana.
    /// </summary>
    public static FacturaDeVenta? ResolverFacturaDeVenta(int idVenta)
    {
        // Ticket ids start at 1, so zero or a negative id answers "not invoiced" without opening a
        // connection.
        if (idVenta <= 0) return null;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Each link path is probed in the schema first, so the query names only columns and
            // tables that exist in this database.
            bool hayColumna    = Columna(cnn, "Facturas", "IdVenta");
            bool hayDocumento  = Columna(cnn, "Facturas", "DocumentoOrigenId")
                              && Columna(cnn, "Facturas", "TipoDocumentoOrigen");
            bool hayPuente     = Tabla(cnn, "FacturasVentas");
            bool hayCancelada  = Columna(cnn, "Facturas", "Cancelada");

            var condiciones = new System.Collections.Generic.List<string>();
            if (hayColumna)   condiciones.Add("f.IdVenta = @IdVenta");
            if (hayDocumento) condiciones.Add("(UPPER(ISNULL(f.TipoDocumentoOrigen,'')) = 'VENTA' AND ISNULL(f.DocumentoOrigenId,0) = @IdVenta)");
            if (hayPuente)    condiciones.Add("EXISTS (SELECT 1 FROM dbo.FacturasVentas fv WHERE fv.IdFactura = f.IdFactura AND fv.IdVenta = @IdVenta)");
            // With no link path at all, no invoice can be matched to a ticket, and the ticket is
            // treated as not invoiced.
            if (condiciones.Count == 0) return null;

            // MetodoPago comes back upper-cased and with nulls turned into empty strings, so EsPpd
            // and the string properties never see null.
            const string columnas = "\r\nSELECT TOP 1\r\n    f.IdFactura,\r\n    ISNULL(f.IdCliente,0) AS IdCliente,\r\n    ISNULL(f.Serie,'') AS Serie,\r\n    ISNULL(CONVERT(NVARCHAR(30), f.Folio),'') AS Folio,\r\n    UPPER(ISNULL(f.MetodoPago,'')) AS MetodoPago\r\nFROM dbo.Facturas f\r\nWHERE (";
            // The link paths are ORed, so a ticket linked by any one of them matches. Only stamped
            // invoices count: an empty UUID or one starting with PEND- is excluded. With IdFactura
            // DESC, TOP 1 returns the newest invoice.
            string sql = columnas
                       + string.Join(" OR ", condiciones)
                       + @")
  AND ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%'
  " + (hayCancelada ? "AND ISNULL(f.Cancelada,0) = 0" : string.Empty) + @"
ORDER BY f.IdFactura DESC";

            using var cmd = new SqlCommand(sql, cnn);
            // The ticket id goes in as a parameter. Only fixed fragments chosen above are joined
            // into the query text.
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            return new FacturaDeVenta
            {
                IdFactura  = Convert.ToInt32(rd["IdFactura"]),
                IdCliente  = Convert.ToInt32(rd["IdCliente"]),
                Serie      = rd["Serie"]?.ToString()      ?? string.Empty,
                Folio      = rd["Folio"]?.ToString()      ?? string.Empty,
                MetodoPago = rd["MetodoPago"]?.ToString() ?? string.Empty
            };
        }
        catch (Exception ex)
        {
            // Any database failure is logged and treated as "no invoice", so the caller shows the
            // generic invoiced-ticket warning instead of crashing.
            AppLogger.Debug($"[ComplementoPagoUi.ResolverFacturaDeVenta] {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Cobro de un ticket YA facturado: en lugar de meterlo al cobro,
    /// ofrece llevar al timbrado del complemento de pago.
    /// Devuelve true cuando se abrió el timbrado; false en cualquier otro caso.
    /// </summary>
    public static bool OfrecerTimbrarComplemento(Form? owner, int idVenta,
                                                 decimal montoCapturado, int idFormaPago = 0)
    {
        var factura = ResolverFacturaDeVenta(idVenta);
        // Only callers that already know the ticket is invoiced reach here. A null at this point
        // means the invoice is unstamped, cancelled, unreachable or unlinked, so the charge is
        // still refused.
        if (factura is null)
        {
            XtraMessageBox.Show(
                "El ticket seleccionado ya está facturado.\n" +
                "No puede cobrarse desde aquí: el pago de una factura se registra con su complemento de pago (CFDI).",
                "Documento facturado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The comparison ignores case, so "ppd" also qualifies. Every other method, including an
        // empty one, is refused.
        if (!factura.EsPpd)
        {
            // Una PUE ya cumplió su pago con la factura: no admite complemento.
            XtraMessageBox.Show(
                $"El ticket está facturado con el comprobante {factura.Comprobante}, método {factura.MetodoPago} (pago en una sola exhibición).\n\n" +
                "Ese método NO admite complemento de pago. Si la factura quedó con saldo pendiente, revísela antes de cobrar.",
                "Documento facturado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The amount line is shown only when a positive amount was captured. Zero or a negative
        // amount leaves it out but still opens the form with that value.
        string importe = montoCapturado > 0 ? $"\n\nImporte: {montoCapturado:N2}" : string.Empty;
        var r = XtraMessageBox.Show(
            $"El ticket está facturado con el comprobante {factura.Comprobante} (PPD).\n" +
            "El pago de una factura PPD se registra timbrando su COMPLEMENTO DE PAGO: " +
            "así se abona al saldo del cliente y queda reportado ante el SAT." +
            importe + "\n\n" +
            "¿Abrir ahora el timbrado del complemento?",
            "Complemento de pago", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (r != DialogResult.Yes) return false;

        // Returns true only when the stamping form was actually shown.
        return Abrir(owner, factura.IdCliente, factura.IdFactura, montoCapturado, idFormaPago);
    }

    /// <summary>
    /// Abre el formulario de timbrado del complemento de pago, ligado a una factura.
    /// Respeta el permiso FUNC_CFDI_COMPLEMENTO_PAGO.
    /// </summary>
    public static bool Abrir(Form? owner, int idCliente, int idFactura,
                             decimal monto, int idFormaPago = 0)
    {
        // A missing permission returns false before any form is built.
        if (!RoleGuard.RequirePermission(owner, "FUNC_CFDI_COMPLEMENTO_PAGO", "Generar complemento de pago"))
            return false;

        try
        {
            using var frm = new FrmPagosCFDI(idCliente, idFactura, monto, idFormaPago);
            // The form is modal. Its result is not inspected, so true means only "opened", not
            // "stamped".
            frm.ShowDialog(owner);
            return true;
        }
        catch (Exception ex)
        {
            // The error is recorded first and then shown, so the user sees the message and the log
            // keeps the detail.
            ErroresUi.Registrar("ComplementoPagoUi.Abrir", ex);
            XtraMessageBox.Show(
                "No se pudo abrir el timbrado del complemento:\n" + ex.Message,
                "Complemento de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    // ── Estructura ───────────────────────────────────────
    private static bool Tabla(SqlConnection cnn, string tabla)
    {
        // The 'U' type limits the match to user tables, so a view with the same name reads as
        // absent.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool Columna(SqlConnection cnn, string tabla, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}

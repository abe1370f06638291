using Microsoft.Data.SqlClient;
using static IxriZo.Core.Fiscal.TicketEnGlobal;

namespace IxriZo.CFDI;

internal static partial class TicketEnGlobalService
{
    internal sealed record Situacion(
        Global Global,
        Ticket Ticket,
        IReadOnlyList<int> OtrosTickets,
        IReadOnlyList<CfdiService.NotaCreditoDetalleInput> RenglonesNotaCredito,
        NotaExistente? Nota,
        DateTime? FechaPrimerTicket);

    /// <summary>Una nota de crédito que la global ya tiene por este ticket;
    /// Timbrada dice si ya trae un UUID válido.</summary>
    internal sealed record NotaExistente(int IdFactura, string Documento, bool Timbrada);

    /// <summary>
    /// IdNota is also set on failures after the note exists, so the caller can refer to that same
    /// note.
    /// </summary>
    internal sealed record ResultadoNota(bool Exitoso, string Mensaje, int? IdNota);

    /// <summary>
    /// Al cancelarse una nota de crédito, da de baja (dentro de la transacción del llamador) los tickets
    /// que esa nota había sacado de su global. No hace nada si la base no trae la tabla.
    /// </summary>
    internal static void DesactivarPorNotaCanceladaEnTx(SqlConnection cnn, SqlTransaction trx, int idNota,
        string? motivo)
    {
        // Only active rows of the cancelled note are deactivated, and the reason is cut to 500
        // characters; a missing table turns this into a no-op inside the caller's transaction.
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.TicketsFueraDeGlobal', N'U') IS NOT NULL
    UPDATE dbo.TicketsFueraDeGlobal
       SET Activo = 0, FechaBaja = " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @",
           MotivoBaja = LEFT(N'Se canceló la nota de crédito. ' + ISNULL(@m, N''), 500)
     WHERE IdNotaCredito = @n AND Activo = 1;", cnn, trx);
        cmd.Parameters.AddWithValue("@n", idNota);
        // A null reason is sent as DBNull and becomes an empty suffix in SQL.
        cmd.Parameters.AddWithValue("@m", (object?)motivo ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Aviso al cancelar una nota de crédito que sacó tickets de su factura global: al cancelarla, esos
    /// tickets vuelven a quedar amparados por la global. Devuelve el aviso, o null si la nota no sacó a
    /// nadie (o la base no trae la tabla). Solo consulta — no cambia nada.
    /// </summary>
    internal static string? AvisoAlCancelarNota(int idNota)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using (var cmd = new SqlCommand(
                   "SELECT CASE WHEN OBJECT_ID(N'dbo.TicketsFueraDeGlobal', N'U') IS NULL THEN 0 ELSE 1 END",
                   cnn))
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return null;    // base vieja: nada que avisar
        var folios = new List<string>();
        using (var cmd = new SqlCommand(@"
SELECT ISNULL(CONVERT(NVARCHAR(40), v.Folio), CONVERT(NVARCHAR(20), x.IdVenta))
  FROM dbo.TicketsFueraDeGlobal x LEFT JOIN dbo.Ventas v ON v.IdVenta = x.IdVenta
 WHERE x.IdNotaCredito = @n AND x.Activo = 1", cnn))
        {
            cmd.Parameters.AddWithValue("@n", idNota);
            using var r = cmd.ExecuteReader();
            while (r.Read()) folios.Add(Convert.ToString(r[0]) ?? "");
        }
        // With no active rows the note removed nobody, so there is nothing to warn about.
        if (folios.Count == 0) return null;
        return "Esta nota de crédito sacó de su factura global el ticket " + string.Join(", ", folios) +
               ". Al cancelarla, el ticket vuelve a quedar amparado por la global; si ya se le facturó " +
               "al cliente, ese ingreso quedaría declarado DOS veces. Cancele primero la factura del " +
               "cliente, o no cancele esta nota.";
    }

    /// <summary>
    /// DBNull maps to null, and any other value is converted to text and trimmed.
    /// </summary>
    internal static string? ine(object o) => o == DBNull.Value ? null : Convert.ToString(o)?.Trim();
}

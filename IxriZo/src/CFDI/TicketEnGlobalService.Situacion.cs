using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using static IxriZo.Core.Fiscal.TicketEnGlobal;

namespace IxriZo.CFDI;

/// <summary>
/// Ticket ya amparado por una factura global viva que el cliente quiere facturar a su nombre: se saca de
/// la global con una nota de crédito contra los renglones que la global declaró por ese ticket. La nota se
/// genera, se timbra y el ticket queda registrado fuera de la global.
/// </summary>
internal static partial class TicketEnGlobalService
{
    // Uso CFDI del público en general.
    private const string CfdiPublicoGeneralUso = "S01";

    // ─── Lectura de la situación de una venta ───────────────────────────────

    /// <summary>
    /// Cuántos tickets de facturas globales canceladas con motivo 04 siguen sin volver a facturarse
    /// (sin contar ventas canceladas cuando la base trae esa marca). 0 si el esquema no trae lo necesario.
    /// Se usa para AVISAR, no para decidir nada.
    /// </summary>
    internal static int ContarSinReexpedir(SqlConnection cnn, string candadoTienda)
    {
        var esquema = VentaFacturadaService.Detectar(cnn, null);
        if (!esquema.TablaPuente || !esquema.FacturaCancelada)
        {
            // Sin tabla puente o sin FacturaCancelada no hay manera de atar una global a sus ventas:
            // no se cuenta nada.
            return 0;
        }
        bool conceptoGlobal, conMotivo, conCancelada;
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','MotivoCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','Cancelada') IS NULL THEN 0 ELSE 1 END", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            rd.Read();
            conceptoGlobal = rd.GetInt32(0) == 1;
            conMotivo = rd.GetInt32(1) == 1;
            conCancelada = rd.GetInt32(2) == 1;
        }
        // Without the global flag or the cancellation reason there is no way to recognize a global
        // cancelled with reason 04, so the count stays at 0.
        if (!conceptoGlobal || !conMotivo) return 0;
        // Sales that are already covered again by another invoice are left out through the shared
        // invoiced-sale condition; candadoTienda is appended as is after it.
        string exclusion = VentaFacturada.Condicion(esquema, "v", false);
        using (var q = new SqlCommand($@"
SELECT COUNT(DISTINCT v.IdVenta)
  FROM dbo.Facturas f
  JOIN dbo.FacturasVentas fv ON fv.IdFactura = f.IdFactura
  JOIN dbo.Ventas v ON v.IdVenta = fv.IdVenta
 WHERE ISNULL(f.EsFacturaGlobal, 0) = 1
   AND ISNULL(f.Cancelada, 0) = 1
   AND LTRIM(ISNULL(f.MotivoCancelacion, N'')) LIKE N'04%'
   {(conCancelada ? "AND ISNULL(v.Cancelada, 0) = 0" : "")}
   AND NOT {exclusion}{candadoTienda}", cnn) { CommandTimeout = 60 })
            return Convert.ToInt32(q.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Situación de la venta si está amparada por una factura global viva; null si no. Solo lee.
    /// </summary>
    internal static Situacion? Leer(int idVenta)
    {
        if (idVenta <= 0) return null;
        using var cnn = Helpers.SqlConnectionFactory.OpenNew();
        return Leer(cnn, null, idVenta);
    }

    internal static Situacion? Leer(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        var factura = VentaFacturadaService.Evaluar(cnn, trx, idVenta).FacturaViva;
        if (factura is null || !factura.EsGlobal) return null;              // ticket facturado a cliente
                                                                            // → no cruza aquí

        var (periodicidad, meses, anio) = LeerPeriodo(cnn, trx, factura.IdFactura);
        var ventasGlobal = VentaFacturadaService.VentasDeFactura(cnn, trx, factura.IdFactura);
        var folio = LeerFolio(cnn, trx, idVenta);
        var renglones = LeerRenglonesDelTicket(cnn, trx, factura.IdFactura, folio);
        // The ticket total is rebuilt from the per-unit totals times quantity and rounded to cents
        // away from zero, e.g. a unit total of 38.333333 with quantity 3 gives 114.999999, which
        // rounds to 115.00.
        decimal total = Math.Round(renglones.Sum(r => r.TotalUnitario * r.CantidadDevolver),
            2, MidpointRounding.AwayFromZero);
        // The other tickets exclude this sale; their earliest date is null when no other ticket
        // remains.
        var otros = ventasGlobal.Where(t => t != idVenta).ToList();
        return new Situacion(
            new Global(factura.IdFactura, factura.Documento, factura.Uuid, factura.CancelacionEnProceso,
                Math.Max(1, ventasGlobal.Count), periodicidad, meses, anio),
            new Ticket(idVenta, folio, total),
            otros, renglones, LeerNotaExistente(cnn, trx, factura.IdFactura, folio),
            PrimeraFecha(cnn, trx, otros));
    }

    private static (string? Periodicidad, string? Meses, string? Anio) LeerPeriodo(
        SqlConnection cnn, SqlTransaction? trx, int idFactura)
    {
        // tolerante a la base anterior a estas columnas
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','GlobalPeriodicidad') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','GlobalMeses') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','GlobalAnio') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx))
        {
            // Databases without all three period columns yield an empty period instead of failing.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return (null, null, null);
        }
        // Running through sp_executesql keeps the column names out of compilation of this batch,
        // so older schemas that lack them only reach this point after the check above has passed.
        using var factura = new SqlCommand(@"EXEC sp_executesql N'
SELECT CONVERT(NVARCHAR(10), GlobalPeriodicidad), CONVERT(NVARCHAR(10), GlobalMeses), CONVERT(NVARCHAR(10), GlobalAnio)
  FROM dbo.Facturas WHERE IdFactura = @f', N'@f INT', @f = @f", cnn, trx);
        factura.Parameters.AddWithValue("@f", idFactura);
        using var rd = factura.ExecuteReader();
        if (!rd.Read()) return (null, null, null);
        return (ine(rd[0]), ine(rd[1]), ine(rd[2]));
    }

    /// <summary>El folio propio del ticket; vacío si no trae.</summary>
    private static string LeerFolio(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(CONVERT(NVARCHAR(40), Folio), N'') FROM dbo.Ventas WHERE IdVenta = @v",
            cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        return (Convert.ToString(cmd.ExecuteScalar()) ?? "").Trim();
    }

    /// <summary>
    /// Los renglones que la global DECLARÓ por este ticket, por su descripción propia. Los importes se
    /// copian de la factura — nunca se recalculan — y se regresan POR UNIDAD:
    /// CfdiService.NotaCreditoDetalleInput trabaja por unidad.
    /// </summary>
    private static List<CfdiService.NotaCreditoDetalleInput> LeerRenglonesDelTicket(SqlConnection cnn,
        SqlTransaction? trx, int idGlobal, string folio)
    {
        var lista = new List<CfdiService.NotaCreditoDetalleInput>();
        // Rows are matched only by the concept description built from the folio, so an empty folio
        // can match nothing.
        if (string.IsNullOrWhiteSpace(folio)) return lista;      // sin folio no hay concepto propio → sin nota
        using var cmd = new SqlCommand(@"
SELECT ISNULL(ClaveProdServ, N'01010101') AS ClaveProdServ, ISNULL(ClaveUnidad, N'ACT') AS ClaveUnidad, Descripcion,
       ISNULL(Cantidad, 0) AS Cantidad, ISNULL(ValorUnitario, 0) AS ValorUnitario, ISNULL(Descuento, 0) AS Descuento,
       ISNULL(Importe, 0) AS Importe, ISNULL(IVA, 0) AS IVA, ISNULL(Total, 0) AS Total
  FROM dbo.FacturasDetalle
 WHERE IdFactura = @g AND Descripcion = @d", cnn, trx);
        cmd.Parameters.AddWithValue("@g", idGlobal);
        cmd.Parameters.AddWithValue("@d", DescripcionConcepto(folio));
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Quantities are taken in absolute value, and zero-quantity rows are skipped because
            // every per-unit amount below divides by this value.
            decimal cant = Math.Abs(Convert.ToDecimal(rd["Cantidad"]));
            if (cant <= 0) continue;
            lista.Add(new CfdiService.NotaCreditoDetalleInput
            {
                IdArticulo = 0,               // no es un artículo del catálogo
                ClaveProdServ = Convert.ToString(rd["ClaveProdServ"]) ?? "01010101",
                ClaveUnidad = Convert.ToString(rd["ClaveUnidad"]) ?? "ACT",
                Descripcion = Convert.ToString(rd["Descripcion"]) ?? DescripcionConcepto(folio),
                CantidadDevolver = cant,
                // importes en positivo, como en la devolución por renglón
                ValorUnitario = Math.Abs(Convert.ToDecimal(rd["Importe"])) / cant,
                DescuentoUnitario = Math.Abs(Convert.ToDecimal(rd["Descuento"])) / cant,
                IvaUnitario = Math.Abs(Convert.ToDecimal(rd["IVA"])) / cant,
                TotalUnitario = Math.Abs(Convert.ToDecimal(rd["Total"])) / cant
            });
        }
        return lista;
    }

    /// <summary>
    /// La nota de crédito más reciente, no cancelada, que esta global ya tiene por el concepto de este
    /// ticket, para no hacer otra encima. Null si no hay, si el ticket no trae folio o si la base no trae
    /// las tablas y columnas necesarias.
    /// </summary>
    private static NotaExistente? LeerNotaExistente(SqlConnection cnn, SqlTransaction? trx,
        int idGlobal, string folio)
    {
        if (string.IsNullOrWhiteSpace(folio)) return null;   // sin folio no hay concepto propio → sin nota
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL AND COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Cancelada') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx))
        {
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return null;
        }
        // Only the newest non-cancelled note related to this global that carries this ticket's
        // concept counts, so a cancelled note lets a new one be generated.
        using (var cmd = new SqlCommand(@"
SELECT TOP 1 n.IdFactura,
       LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), n.Serie), N'') + ISNULL(CONVERT(NVARCHAR(30), n.Folio), N''))) AS Documento,
       ISNULL(CONVERT(NVARCHAR(100), n.UUID), N'') AS UUID
  FROM dbo.RelacionCFDI r
  JOIN dbo.Facturas n ON n.IdFactura = r.IdFacturaRelacionada
 WHERE r.IdFacturaOrigen = @g
   AND ISNULL(n.Cancelada, 0) = 0
   AND EXISTS (SELECT 1 FROM dbo.FacturasDetalle d WHERE d.IdFactura = n.IdFactura AND d.Descripcion = @d)
 ORDER BY n.IdFactura DESC", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@g", idGlobal);
            cmd.Parameters.AddWithValue("@d", DescripcionConcepto(folio));
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            string uuidTxt = (Convert.ToString(rd["UUID"]) ?? "").Trim();
            return new NotaExistente(Convert.ToInt32(rd["IdFactura"]),
                Convert.ToString(rd["Documento"]) ?? "", Guid.TryParse(uuidTxt, out _));
        }
    }

    private static DateTime? PrimeraFecha(SqlConnection cnn, SqlTransaction? trx, IReadOnlyList<int> ventas)
    {
        if (ventas.Count == 0) return null;
        // The IN list is built from integers formatted with the invariant culture, so no
        // separators or signs from the current culture get into the SQL.
        using var cmd = new SqlCommand(
            "SELECT MIN(Fecha) FROM dbo.Ventas WHERE IdVenta IN ("
            + string.Join(",", ventas.Select(v => v.ToString(CultureInfo.InvariantCulture))) + ")", cnn, trx);
        object r = cmd.ExecuteScalar();
        return r is null || r == DBNull.Value ? null : Convert.ToDateTime(r);
    }

    // ─── Generación y timbrado de la nota de crédito contra la global ───────

    /// <summary>
    /// «Sacar» una venta de su factura global: nota de crédito contra la FACTURA GLOBAL con los renglones
    /// del ticket, timbrado con PAC y registro del ticket fuera de la global. Si la nota ya existe no se
    /// hace otra: se reintenta su timbrado si falta y después el registro.
    /// </summary>
    internal static async Task<ResultadoNota> SacarConNotaCreditoAsync(Situacion s)
    {
        bool yaTimbrada = false;
        int idNota;
        string doc;
        // An existing note is reused instead of generating another, so retries never stack a
        // second credit note on the same global.
        if (s.Nota is not null)
        {
            idNota = s.Nota.IdFactura; doc = s.Nota.Documento;
            yaTimbrada = s.Nota.Timbrada;
        }
        else
        {
            // Without the rows the global declared for this ticket there is nothing to credit, and
            // nothing is created.
            if (s.RenglonesNotaCredito.Count == 0)
                return new ResultadoNota(false, "No se encontró lo que la global declaró por este ticket: no " +
                                                "se hizo la nota.", null);
            string motivo = $"Ticket {s.Ticket.Folio} facturado al cliente: sale de la factura global " +
                            s.Global.Documento;
            var res = await new CfdiService().GenerarNotaCredito(s.Global.IdFactura, motivo, 0m, false,
                s.RenglonesNotaCredito, null, "15", "PUE", CfdiPublicoGeneralUso, false);
            if (!res.Exitoso || res.IdGenerado is null)
                return new ResultadoNota(false, "No se pudo generar la nota de crédito: " +
                                               (res.Error ?? res.Mensaje ?? "sin detalle") + ". No se hizo nada.", null);
            // The document is read on a fresh connection; if the query returns no value the
            // numeric id is shown instead.
            idNota = res.IdGenerado.Value; doc = LeerDocumento(idNota);
        }

        // Stamping happens before the exit is recorded, so a ticket is recorded as out of the
        // global only after its note has been stamped.
        if (!yaTimbrada)
        {
            var t = await new CfdiService().TimbrarFactura(idNota);
            if (!t.Exitoso)
                return new ResultadoNota(false,
                    $"La nota de crédito {doc} se guardó pero no se timbró: {t.Error}\n\n" +
                    "El ticket sigue en la global. Al volver a " +
                    "presionar «Facturar» se reintenta la MISMA nota (no se hace otra).", idNota);
        }
        try
        {
            RegistrarFueraDeGlobal(s.Global.IdFactura, s.Ticket.IdVenta, idNota);
        }
        catch (Exception ex)
        {
            // la nota YA está timbrada; solo falta el registro del ticket: se anota el fallo y se
            // avisa — el próximo «Sacar» repite SOLO el registro, no crea otra nota
            Helpers.AppLogger.Error(
                $"[TicketEnGlobal] nota {idNota} timbrada sin registrar la salida del ticket {s.Ticket.IdVenta}", ex);
            return new ResultadoNota(false, $"La nota de crédito {doc} quedó timbrada, pero no se pudo registrar que el " +
                $"ticket salió de la global: {ex.Message}\n\nAl " +
                "volver a presionar «Facturar» " +
                "solo se registra (no se hace otra nota).", idNota);
        }
        return new ResultadoNota(true,
            $"Se timbró la nota de crédito {doc} contra la global {s.Global.Documento}: el ticket ya no está en ella.",
            idNota);
    }

    private static string LeerDocumento(int idFactura)
    {
        using var cnn = Helpers.SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            @"SELECT LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), Serie), N'') + ISNULL(CONVERT(NVARCHAR(30), Folio), N'')))
  FROM dbo.Facturas WHERE IdFactura = @f", cnn);
        cmd.Parameters.AddWithValue("@f", idFactura);
        return Convert.ToString(cmd.ExecuteScalar()) ?? idFactura.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Registra que el ticket SALIÓ de su factura global (una sola vez por global y ticket), le quita la
    /// marca «Facturado» si ningún otro CFDI lo ampara y deja evidencia en la bitácora
    /// (CFDI + «TicketFueraDeGlobal»).
    /// </summary>
    internal static void RegistrarFueraDeGlobal(int idGlobal, int idVenta, int idNota)
    {
        using var cnn = Helpers.SqlConnectionFactory.OpenNew();
        // The insert and the clearing of the flag commit or roll back together; the audit entry is
        // written only after the commit.
        using var trx = cnn.BeginTransaction();
        try
        {
            RegistrarFueraDeGlobalEnTx(cnn, trx, idGlobal, idVenta, idNota);
            trx.Commit();
        }
        catch
        {
            // A failed rollback is ignored so the original exception is the one that propagates.
            try { trx.Rollback(); } catch { /* silencioso: solo saneamiento de la transacción */ }
            throw;
        }
        IxriZo.Helpers.AuditLogService.Log("CFDI", "TicketFueraDeGlobal",
            $"El ticket (Id={idVenta}) salió de la factura global (Id={idGlobal}) por la nota de crédito (Id={idNota}).",
            "Venta", idVenta.ToString(CultureInfo.InvariantCulture), "Warning", "TicketEnGlobal");
    }

    /// <summary>Mismo registro, dentro de la transacción del llamador y con su conexión.</summary>
    internal static void RegistrarFueraDeGlobalEnTx(SqlConnection cnn, SqlTransaction trx,
        int idGlobal, int idVenta, int idNota)
    {
        using (var cmd = new SqlCommand(
            @"
IF NOT EXISTS (SELECT 1 FROM dbo.TicketsFueraDeGlobal WITH (UPDLOCK, HOLDLOCK)
                WHERE IdFacturaGlobal = @g AND IdVenta = @v AND Activo = 1)
    INSERT INTO dbo.TicketsFueraDeGlobal (IdFacturaGlobal, IdVenta, IdNotaCredito, Fecha, IdUsuario, IdCaja)
    VALUES (@g, @v, @n, " + Configuracion.HorarioSistema.SqlAhora() + ", @u, @c);", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@g", idGlobal);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.Parameters.AddWithValue("@n", idNota);
            cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@c", (object?)Program.IdCaja ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        // Bases without the Facturado flag on sales end here, after the exit has been recorded.
        if (!VentaFacturadaService.Detectar(cnn, trx).BanderaVenta) return;
        // Reabre la marca «Facturado» del ticket solo si estaba en 1, para que pueda volver a facturarse.
        if (VentaFacturadaService.Evaluar(cnn, trx, idVenta).Facturado) return;   // hay otro CFDI del ticket
        // Evaluation runs after the insert, inside the same transaction, so this global no longer
        // counts as covering the ticket; the flag is cleared only if no other CFDI covers it.
        using var upd = new SqlCommand(
            "UPDATE dbo.Ventas SET Facturado = 0 WHERE IdVenta = @v AND ISNULL(Facturado, 0) = 1", cnn, trx);
        upd.Parameters.AddWithValue("@v", idVenta);
        upd.ExecuteNonQuery();
    }
}

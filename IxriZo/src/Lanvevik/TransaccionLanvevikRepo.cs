using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Lanvevik;

/// <summary>
/// Un cargo <c>SALE</c> con tarjeta Lanvevik capturado en esta caja. Rehidratado
/// por <see cref="TransaccionLanvevikRepo.ObtenerPorVenta"/> para ofrecer la
/// devolución al reimprimir el recibo de una venta.
/// </summary>
/// <remarks>
/// Es un <see langword="record"/> inmutable: el valor se carga de golpe al
/// reimprimir y no se le muta nada después.
/// </remarks>
public sealed record LanvevikCargoLocal(
    int Id,
    string Referencia,
    int? IdVenta,
    string ChargeId,
    decimal Monto,
    decimal MontoDevuelto,
    string Estado,
    string Socio,
    string Ambiente,
    DateTime FechaEnvio)
{
    /// <summary>True sólo cuando LanvevikAPI confirmó el cargo.</summary>
    public bool EstaAplicado =>
        string.Equals(Estado, TransaccionLanvevikRepo.EstadoAplicado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True cuando el cargo quedó a medias (timeout / error de red). El caso
    /// peligroso a nivel operativo: puede haberse cobrado sin que lo sepamos.
    /// </summary>
    public bool EstaIncierto =>
        string.Equals(Estado, TransaccionLanvevikRepo.EstadoIncierto, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Tabla local <c>TransaccionesLanvevik</c> — bitácora del ciclo de vida del
/// cargo/devolución vía API.
/// </summary>
/// <remarks>
/// Todo aquí es <b>best effort</b>: si la tabla no existe (esquema viejo) o
/// el INSERT falla, el flujo del cobro sigue igual.
/// </remarks>
public static class TransaccionLanvevikRepo
{
    /// <summary>Estados del cargo.</summary>
    public const string EstadoAplicado  = "APLICADO";
    /// <summary>
    /// Terminal states written by the Marcar methods; TotalAplicado counts only APLICADO rows, so a
    /// refunded charge leaves the shift total once it becomes DEVUELTO.
    /// </summary>
    public const string EstadoDenegado  = "DENEGADO";
    public const string EstadoIncierto  = "INCIERTO";
    public const string EstadoDevuelto  = "DEVUELTO";
    /// <summary>
    /// Private because only RegistrarIntento writes it; a row still in this state means no response
    /// was ever recorded, and ContarInciertos and ObtenerInciertos treat it like INCIERTO.
    /// </summary>
    private const string EstadoEnvio    = "ENVIADO";

    /// <summary>True si existe la tabla (esquema actualizado).</summary>
    public static bool TablaDisponible()
    {
        // Any failure, including a connection error, reads as "table missing", so callers skip the
        // log instead of failing the sale.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("TablaDisponible");
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NULL THEN 0 ELSE 1 END", cn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Asienta el intento antes de tocar la API: aunque el programa se muera
    /// o se pierda la red enseguida, el registro queda. Devuelve el Id local
    /// (0 si no se pudo).
    /// </summary>
    public static int RegistrarIntento(string referencia, string? socio, string? cardNumber,
                                       decimal monto, int? idTienda, int? idCaja,
                                       int? idUsuario, string? folio, string? ambiente)
    {
        // Returns 0 on failure; every later call with id 0 returns early, so the rest of the
        // charge flow runs without logging.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("RegistrarIntento");
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.TransaccionesLanvevik
    (Referencia, Socio, CardNumber, Monto, IdTienda, IdCaja, IdUsuario, Folio, Ambiente, Estado)
OUTPUT INSERTED.IdTransaccionLanvevik
VALUES (@ref, @soc, @card, @monto, @tie, @caja, @usr, @folio, @amb, @est)", cn);
            // Each text field is trimmed and cut to its length limit, and blank values become
            // NULL, so an overlong reference or folio never makes the INSERT fail.
            cmd.Parameters.AddWithValue("@ref",   (object?)Corta(referencia, 40) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@soc",   (object?)Corta(socio, 20) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@card",  (object?)Corta(cardNumber, 40) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@monto", monto);
            cmd.Parameters.AddWithValue("@tie",   (object?)idTienda  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@caja",  (object?)idCaja    ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@usr",   (object?)idUsuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@folio", (object?)Corta(folio, 50) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@amb",   (object?)Corta(ambiente, 10) ?? DBNull.Value);
            // The row starts as ENVIADO and stays that way if the process dies before
            // MarcarAplicado, MarcarDenegado or MarcarIncierto runs.
            cmd.Parameters.AddWithValue("@est",   EstadoEnvio);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[Lanvevik] no se pudo asentar el intento de cargo", ex);
            return 0;
        }
    }

    /// <summary>Marca el cargo como autorizado con su ChargeId y monto.</summary>
    public static void MarcarAplicado(int id, string? chargeId, decimal total, string? raw)
        => Actualizar(id, EstadoAplicado, chargeId, total, codigo: null, mensaje: null, raw);

    public static void MarcarDenegado(int id, string? codigo, string? mensaje, string? raw)
        => Actualizar(id, EstadoDenegado, null, null, codigo, mensaje, raw);

    public static void MarcarIncierto(int id, string? mensaje, string? raw)
        => Actualizar(id, EstadoIncierto, null, null, codigo: null, mensaje, raw);

    /// <summary>
    /// Shared by the three Marcar methods. A null chargeId or total keeps the stored value through
    /// COALESCE, while code, message and raw response are always overwritten, even with NULL.
    /// </summary>
    private static void Actualizar(int id, string estado, string? chargeId, decimal? total,
                                   string? codigo, string? mensaje, string? raw)
    {
        // An id of 0 means RegistrarIntento could not log the attempt, so there is no row to
        // update.
        if (id <= 0) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Actualizar");
            using var cmd = new SqlCommand(@"
UPDATE dbo.TransaccionesLanvevik
   SET Estado         = @est,
       ChargeId       = COALESCE(@chg, ChargeId),
       Monto          = COALESCE(@tot, Monto),
       CodigoError    = @cod,
       Mensaje        = @msg,
       RespuestaRaw   = @raw,
       FechaRespuesta = SYSUTCDATETIME()
 WHERE IdTransaccionLanvevik = @id", cn);
            cmd.Parameters.AddWithValue("@est", estado);
            // ChargeId is only set when a value is passed; denial and uncertain outcomes pass null
            // and keep whatever was there.
            cmd.Parameters.AddWithValue("@chg", (object?)Corta(chargeId, 64) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tot", (object?)total ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cod", (object?)Corta(codigo, 60) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@msg", (object?)Corta(mensaje, 400) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@raw", (object?)raw ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Lanvevik] no se pudo actualizar el cargo #{id} a {estado}", ex);
        }
    }

    /// <summary>
    /// Liga el cargo a la venta recién guardada; el cargo nació antes que el
    /// folio de la venta, así que no podía cruzarse de otra forma.
    /// </summary>
    public static void VincularVenta(int id, int idVenta, string? folio)
    {
        // Both ids must be valid; a sale not yet saved (id 0) must not overwrite IdVenta.
        if (id <= 0 || idVenta <= 0) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("VincularVenta");
            using var cmd = new SqlCommand(@"
UPDATE dbo.TransaccionesLanvevik
   SET IdVenta = @v, Folio = COALESCE(@f, Folio)
 WHERE IdTransaccionLanvevik = @id", cn);
            cmd.Parameters.AddWithValue("@v", idVenta);
            // A null or blank folio keeps the one recorded at the attempt.
            cmd.Parameters.AddWithValue("@f", (object?)Corta(folio, 50) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Lanvevik] no se pudo ligar el cargo #{id} a la venta {idVenta}", ex);
        }
    }

    /// <summary>
    /// Registra una devolución: marca el cargo como devuelto con el monto
    /// devuelto y la fecha de la devolución.
    /// </summary>
    public static void MarcarDevuelto(int id, decimal montoDevuelto, string? raw = null)
    {
        // Only Estado, MontoDevuelto and the refund date change; Monto stays as charged, so
        // TotalAplicado would subtract MontoDevuelto if the state were still APLICADO.
        if (id <= 0) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("MarcarDevuelto");
            using var cmd = new SqlCommand(@"
UPDATE dbo.TransaccionesLanvevik
   SET Estado = @est, MontoDevuelto = @m, FechaDevolucion = SYSUTCDATETIME(),
       RespuestaRaw = COALESCE(@raw, RespuestaRaw)
 WHERE IdTransaccionLanvevik = @id", cn);
            cmd.Parameters.AddWithValue("@est", EstadoDevuelto);
            cmd.Parameters.AddWithValue("@m",   montoDevuelto);
            // Unlike Actualizar, a null raw response here keeps the earlier one instead of
            // clearing it.
            cmd.Parameters.AddWithValue("@raw", (object?)raw ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id",  id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Lanvevik] no se pudo marcar como devuelto el cargo #{id}", ex);
        }
    }

    /// <summary>
    /// Cargos ligados a una venta — o, para una venta vieja que no guardó el
    /// vínculo, los del mismo folio. Es lo que rehidrata el diálogo de
    /// devolución al reimprimir el recibo.
    /// </summary>
    public static List<LanvevikCargoLocal> ObtenerPorVenta(int idVenta)
    {
        var lista = new List<LanvevikCargoLocal>();
        // Returns an empty list, never null, for an invalid id or on any error, so the caller can
        // just check Count.
        if (idVenta <= 0) return lista;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("ObtenerPorVenta");
            // The folio fallback covers only rows with no IdVenta and a non-empty folio, so a
            // blank folio never matches unrelated charges.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
    SELECT IdTransaccionLanvevik, Referencia, IdVenta, ISNULL(ChargeId,'') AS ChargeId, Monto,
           MontoDevuelto, Estado, ISNULL(Socio,'') AS Socio, ISNULL(Ambiente,'') AS Ambiente, FechaEnvio
      FROM dbo.TransaccionesLanvevik
     WHERE IdVenta = @v
        OR (IdVenta IS NULL AND Folio IS NOT NULL AND Folio <> ''
            AND Folio = (SELECT TOP 1 Folio FROM dbo.Ventas WHERE IdVenta = @v))
     ORDER BY IdTransaccionLanvevik", cn);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // ChargeId, Socio and Ambiente come back as '' rather than NULL from the SQL; the
                // ?? "" covers Referencia and Estado.
                lista.Add(new LanvevikCargoLocal(
                    Id:            Convert.ToInt32(rd["IdTransaccionLanvevik"]),
                    Referencia:    Convert.ToString(rd["Referencia"]) ?? "",
                    IdVenta:       rd["IdVenta"] == DBNull.Value ? null : Convert.ToInt32(rd["IdVenta"]),
                    ChargeId:      Convert.ToString(rd["ChargeId"]) ?? "",
                    Monto:         Convert.ToDecimal(rd["Monto"]),
                    MontoDevuelto: Convert.ToDecimal(rd["MontoDevuelto"]),
                    Estado:        Convert.ToString(rd["Estado"]) ?? "",
                    Socio:         Convert.ToString(rd["Socio"]) ?? "",
                    Ambiente:      Convert.ToString(rd["Ambiente"]) ?? "",
                    FechaEnvio:    Convert.ToDateTime(rd["FechaEnvio"])));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Lanvevik] no se pudieron leer los cargos de la venta {idVenta}", ex);
        }
        return lista;
    }

    /// <summary>Lanvevik aplicado en la caja/rango, neto de devoluciones.</summary>
    public static decimal TotalAplicado(int? idCaja, DateTime desde, DateTime hasta)
    {
        try
        {
            // La tabla guarda las fechas en UTC: el rango se convierte antes de filtrar.
            desde = desde.ToUniversalTime();
            hasta = hasta.ToUniversalTime();

            using var cn = SqlConnectionFactory.OpenNew("TotalAplicado");
            // The upper bound is exclusive, so back-to-back shifts that share an edge never count
            // the same charge twice.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
    SELECT ISNULL(SUM(Monto - MontoDevuelto), 0)
      FROM dbo.TransaccionesLanvevik
     WHERE Estado = @est AND (@c IS NULL OR IdCaja = @c)
       AND FechaEnvio >= @d AND FechaEnvio < @h
ELSE SELECT CAST(0 AS DECIMAL(18,2))", cn);
            cmd.Parameters.AddWithValue("@est", EstadoAplicado);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            var v = cmd.ExecuteScalar();
            // SUM of no rows gives NULL and ISNULL turns it into 0; any error also returns 0, so a
            // zero total does not prove there were no charges.
            return v is null or DBNull ? 0m : Convert.ToDecimal(v);
        }
        catch { return 0m; }
    }

    /// <summary>
    /// Cuántos cargos quedaron sin confirmación en el rango — incluye
    /// INCIERTO y los que nunca se actualizaron (caída del programa a media
    /// transacción).
    /// </summary>
    public static int ContarInciertos(int? idCaja, DateTime desde, DateTime hasta)
    {
        try
        {
            // Same UTC conversion and half-open range as TotalAplicado, so both totals cover the
            // same charges.
            desde = desde.ToUniversalTime();
            hasta = hasta.ToUniversalTime();

            using var cn = SqlConnectionFactory.OpenNew("ContarInciertos");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
    SELECT COUNT(*)
      FROM dbo.TransaccionesLanvevik
     WHERE Estado IN (@inc, @env) AND (@c IS NULL OR IdCaja = @c)
       AND FechaEnvio >= @d AND FechaEnvio < @h
ELSE SELECT 0", cn);
            cmd.Parameters.AddWithValue("@inc", EstadoIncierto);
            cmd.Parameters.AddWithValue("@env", EstadoEnvio);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            // Returns 0 on error or when the table is missing, just like an empty count.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Cargos que no se pudieron confirmar en los últimos días (mínimo uno),
    /// del más reciente al más antiguo.
    /// </summary>
    public static DataTable ObtenerInciertos(int ultimosDias = 30)
    {
        var dt = new DataTable();
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("ObtenerInciertos");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.TransaccionesLanvevik','U') IS NOT NULL
    SELECT IdTransaccionLanvevik AS Id, FechaEnvio, Referencia, Socio, Monto, Folio,
           ISNULL(Ambiente,'') AS Ambiente, ISNULL(Mensaje,'') AS Mensaje
      FROM dbo.TransaccionesLanvevik
     WHERE Estado IN (@inc, @env)
       AND FechaEnvio >= DATEADD(DAY, -@d, SYSUTCDATETIME())
     ORDER BY FechaEnvio DESC", cn);
            cmd.Parameters.AddWithValue("@inc", EstadoIncierto);
            cmd.Parameters.AddWithValue("@env", EstadoEnvio);
            // At least one day; 0 or a negative value would produce an empty or reversed window.
            cmd.Parameters.AddWithValue("@d", Math.Max(1, ultimosDias));
            new SqlDataAdapter(cmd).Fill(dt);
        }
        catch (Exception ex) { AppLogger.Debug("[Lanvevik] inciertos: " + ex.Message); }
        return dt;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace text, which callers turn into DBNull; otherwise
    /// the text is trimmed and cut, e.g. a 45-character reference with max 40 keeps the first 40.
    /// </summary>
    private static string? Corta(string? t, int max)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        t = t.Trim();
        return t.Length <= max ? t : t[..max];
    }
}

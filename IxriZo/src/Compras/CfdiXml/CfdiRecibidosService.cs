/*
 * Keeps a register of received invoices in dbo.CfdiRecibidos, with one row per UUID, and attaches
 * a fiscal UUID to a purchase (dbo.Compras) or an expense (dbo.Gastos) that is already saved. An
 * assignment first reads the document's state under an update lock and passes it through
 * UuidCfdi's review. It then registers the UUID in the register, checks that no other live
 * document holds it, updates the document and writes an audit entry. All of these steps run in one
 * transaction, which is committed only when the caller asks. Queries first probe the schema with
 * OBJECT_ID and COL_LENGTH, so databases without the table or some columns still work with fewer
 * checks. Insertar and Completar both fill their columns through Parametros.
 */
using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using SystemRegex = System.Text.RegularExpressions.Regex;
using IxriZo.Core.Compras;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// El expediente de los CFDI RECIBIDOS: las facturas que llegan de los proveedores, una fila por UUID en
/// <c>dbo.CfdiRecibidos</c>, y la asignación de su folio fiscal a una compra o a un gasto ya guardados.
///
/// El UUID es <b>el primer candado</b>: una compra viva o un gasto activo que ya lo tienen impiden que se
/// asigne a otro documento.
/// </summary>
internal static class CfdiRecibidosService
{
    /// <summary>
    /// ¿La base YA tiene el expediente? Una base anterior sin la tabla sigue operando, solo sin el expediente.
    /// </summary>
    internal static bool TablaDisponible(SqlConnection cnn, SqlTransaction? trx)
    {
        // OBJECT_ID with 'U' matches only a user table. The CASE always yields 0 or 1, so
        // ExecuteScalar never returns DBNull here. The optional transaction is passed because
        // SqlClient requires a command to carry the connection's pending transaction.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.CfdiRecibidos','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Registra el UUID en el expediente dentro de la transacción: lo inserta si no estaba, o completa la
    /// fila con los datos del XML si la que había no venía de uno. Devuelve el documento vivo que ya tiene
    /// ese UUID, sin contar la compra o el gasto propios; null si ninguno.
    /// </summary>
    internal static UuidCfdi.UuidOcupado? RegistrarEnTx(SqlTransaction trx, string uuid, CfdiRecibido? datos, int idUsuario, int? idCompraPropia, int? idGastoPropio = null)
    {
        // The UUID is normalized once here, and the same text n is used for the register lookup,
        // the insert and the occupancy check. A UUID that normalizes to null throws before
        // anything is written.
        string n = UuidCfdi.Normalizar(uuid) ?? throw new ArgumentException("UUID vacío.", nameof(uuid));
        SqlConnection cnn = trx.Connection;

        // If the database has no register table, the register step is skipped, but the occupancy
        // check below still runs.
        if (TablaDisponible(cnn, trx))
        {
            string? origenExistente;
            // UPDLOCK with HOLDLOCK keeps this key locked until the transaction ends, even when no
            // row exists yet. Two concurrent assignments of the same UUID therefore cannot both
            // see it as missing and both insert it.
            using (var lee = new SqlCommand("SELECT Origen FROM dbo.CfdiRecibidos WITH (UPDLOCK, HOLDLOCK) WHERE Uuid = @u", cnn, trx))
            {
                lee.Parameters.AddWithValue("@u", n);
                // ExecuteScalar returns null when no row matches, and that null selects the insert
                // branch below.
                origenExistente = lee.ExecuteScalar() as string;
            }
            var conXml = UuidCfdi.Texto(UuidCfdi.Origen.Xml);

            // If there is no row, one is inserted with origin Manual or Xml depending on datos. If
            // a row exists and XML data arrive while its stored origin is not the Xml text, the
            // row is overwritten with those data. Otherwise the row is left as it is, so a row
            // that came from XML is never replaced, and a typed assignment never overwrites one.
            if (origenExistente is null) Insertar(trx, n, datos, idUsuario);
            else if (datos is not null && !string.Equals(origenExistente.Trim(), conXml, StringComparison.OrdinalIgnoreCase))
                Completar(trx, n, datos);
        }

        // The occupancy check excludes the caller's own purchase or expense, so assigning the UUID
        // again to the same document is not reported as taken.
        return DocumentoVivoConUuid(cnn, trx, n, idCompraPropia, idGastoPropio);
    }

    /// <summary>
    /// ¿Otra compra viva u otro gasto activo ya tiene este UUID? <paramref name="exceptoCompra"/> y
    /// <paramref name="exceptoGasto"/> dejan fuera al documento propio. Primero se pregunta por las compras.
    /// </summary>
    internal static UuidCfdi.UuidOcupado? DocumentoVivoConUuid(SqlConnection cnn, SqlTransaction? trx, string uuid, int? exceptoCompra, int? exceptoGasto)
    {
        // Purchases are checked before expenses, so when both a purchase and an expense hold the
        // UUID, the purchase is the one reported.
        if (CompraVivaConUuid(cnn, trx, uuid, exceptoCompra) is string c) return new UuidCfdi.UuidOcupado(UuidCfdi.DocumentoUuid.Compra, c);
        if (GastoVivoConUuid(cnn, trx, uuid, exceptoGasto) is string g) return new UuidCfdi.UuidOcupado(UuidCfdi.DocumentoUuid.Gasto, g);
        return null;
    }

    /// <summary>
    /// Overload for callers without a transaction: it opens its own connection and excludes no
    /// document.
    /// </summary>
    internal static UuidCfdi.UuidOcupado? DocumentoVivoConUuid(string uuid)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return DocumentoVivoConUuid(cnn, null, uuid, null, null);
    }

    /// <summary>
    /// Returns the expense's folio, or "G-" plus its id when the folio is empty (id 57 with a blank
    /// folio gives "G-57"). A NULL Activo counts as active. When several expenses match, the lowest
    /// IdGasto is returned.
    /// </summary>
    private static string? GastoVivoConUuid(SqlConnection cnn, SqlTransaction? trx, string uuid, int? excepto)
    {
        string? n = UuidCfdi.Normalizar(uuid);
        // Returns null without querying the expenses when the UUID normalizes to null or the
        // database has no Gastos.Uuid column.
        if (n is null || !ColumnaUuidGasto(cnn, trx)) return null;
        using var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(NULLIF(g.Folio, N''), N'G-' + CAST(g.IdGasto AS NVARCHAR(20)))
  FROM dbo.Gastos g
 WHERE g.Uuid = @u AND ISNULL(g.Activo, 1) = 1
   AND (@excepto IS NULL OR g.IdGasto <> @excepto)
 ORDER BY g.IdGasto", cnn, trx);
        cmd.Parameters.AddWithValue("@u", n);
        // A null excepto is sent as DBNull, which makes "@excepto IS NULL" true in SQL and turns
        // the exclusion off.
        cmd.Parameters.AddWithValue("@excepto", (object?)excepto ?? DBNull.Value);
        return cmd.ExecuteScalar() as string;
    }

    internal static bool ColumnaUuidGasto(SqlConnection cnn, SqlTransaction? trx)
    {
        // Yields 1 only when both dbo.Gastos and its Uuid column exist. LeerGasto and
        // AsignarAGasto use the same probe.
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL AND COL_LENGTH('dbo.Gastos','Uuid') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    private static string? CompraVivaConUuid(SqlConnection cnn, SqlTransaction? trx, string uuid, int? excepto)
    {
        string? n = UuidCfdi.Normalizar(uuid);
        if (n is null) return null;
        bool hayUuid, hayCancelada, hayFolio;
        // The three optional Compras columns are probed in a single round trip.
        using (var cols = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Compras','UUID_CFDI') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Compras','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Compras','Folio') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        using (var r = cols.ExecuteReader())
        {
            // A SELECT without FROM always returns exactly one row, so the result of Read is not
            // checked.
            r.Read();
            hayUuid = r.GetInt32(0) == 1; hayCancelada = r.GetInt32(1) == 1; hayFolio = r.GetInt32(2) == 1;
        }
        // Without a UUID_CFDI column, no purchase can hold a UUID, so there is nothing to find.
        if (!hayUuid) return null;
        // Only fixed SQL fragments are interpolated; the UUID and the excluded id travel as
        // parameters. Without Cancelada, every matching purchase counts as live. Without Folio,
        // the id is used as the label.
        using var cmd = new SqlCommand($@"
SELECT TOP 1 {(hayFolio ? "ISNULL(NULLIF(c.Folio, N''), CAST(c.IdCompra AS NVARCHAR(20)))" : "CAST(c.IdCompra AS NVARCHAR(20))")}
  FROM dbo.Compras c
 WHERE c.UUID_CFDI = @u
   {(hayCancelada ? "AND ISNULL(c.Cancelada, 0) = 0" : "")}
   AND (@excepto IS NULL OR c.IdCompra <> @excepto)
 ORDER BY c.IdCompra", cnn, trx);
        cmd.Parameters.AddWithValue("@u", n);
        cmd.Parameters.AddWithValue("@excepto", (object?)excepto ?? DBNull.Value);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>El XML y el origen guardados de un UUID en el expediente; vacío si no está o si la base
    /// no tiene la tabla.</summary>
    internal static (string? Xml, string Origen) LeerXml(string uuid)
    {
        string? n = UuidCfdi.Normalizar(uuid);
        // An unusable UUID, a missing table and a missing row all give the same (null, "") result.
        if (n is null) return (null, "");
        using var cnn = SqlConnectionFactory.OpenNew();
        if (!TablaDisponible(cnn, null)) return (null, "");
        using var cmd = new SqlCommand("SELECT Xml, Origen FROM dbo.CfdiRecibidos WHERE Uuid = @u", cnn);
        cmd.Parameters.AddWithValue("@u", n);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (null, "");
        // A NULL Xml comes back as null and a NULL Origen comes back as an empty string.
        return (r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1));
    }

    /// <summary>El estado de una compra antes de asignarle el UUID, con el origen de su UUID actual en el
    /// expediente. <paramref name="bloquear"/> toma la fila con UPDLOCK.</summary>
    internal static EstadoUuidCompra? LeerCompra(SqlConnection cnn, SqlTransaction? trx, int idCompra, bool bloquear)
    {
        // This local probe checks one Compras column per round trip and passes the column name as
        // a parameter.
        bool Col(string col) { using var q = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Compras', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx); q.Parameters.AddWithValue("@c", col); return Convert.ToInt32(q.ExecuteScalar()) == 1; }
        bool hayUuid = Col("UUID_CFDI"), hayCancelada = Col("Cancelada");
        // The foreign-currency total is used only when both Moneda and TotalMoneda exist.
        bool hayMoneda = Col("Moneda") && Col("TotalMoneda");

        // TotalEnSuMoneda takes TotalMoneda when Moneda is non-blank and not 'MXN' and TotalMoneda
        // is not null; otherwise it takes Total. For example, Moneda 'USD', Total 17000 and
        // TotalMoneda 1000 give 1000. When bloquear is true, UPDLOCK with ROWLOCK holds the
        // purchase row until the transaction ends. The stored UUID is trimmed, and a blank one
        // becomes NULL.
        using var cmd = new SqlCommand($@"
SELECT ISNULL(NULLIF(c.Folio, N''), CAST(c.IdCompra AS NVARCHAR(20))) AS Folio,
       {(hayCancelada ? "CAST(ISNULL(c.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)")} AS Cancelada,
       ISNULL(c.IdProveedor, 0) AS IdProveedor, p.RFC AS Rfc,
       {(hayUuid ? "NULLIF(LTRIM(RTRIM(c.UUID_CFDI)), N'')" : "CAST(NULL AS NVARCHAR(36))")} AS Uuid,
       {(hayMoneda ? "CASE WHEN NULLIF(RTRIM(c.Moneda), N'') IS NOT NULL AND RTRIM(c.Moneda) <> N'MXN' AND c.TotalMoneda IS NOT NULL THEN c.TotalMoneda ELSE ISNULL(c.Total, 0) END" : "ISNULL(c.Total, 0)")} AS TotalEnSuMoneda
  FROM dbo.Compras c {(bloquear ? "WITH (UPDLOCK, ROWLOCK)" : "")}
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
 WHERE c.IdCompra = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idCompra);
        string folio; bool cancelada; int idProv; string? rfc; string? uuidActual; decimal total;
        using (var r = cmd.ExecuteReader())
        {
            // Returns null when the purchase does not exist; AsignarACompra turns that into its
            // "no longer exists" error.
            if (!r.Read()) return null;
            // A purchase without a supplier yields IdProveedor 0 because of the ISNULL in the
            // query.
            folio = r.GetString(0); cancelada = r.GetBoolean(1); idProv = Convert.ToInt32(r.GetValue(2));
            rfc = r.IsDBNull(3) ? null : r.GetString(3); uuidActual = r.IsDBNull(4) ? null : r.GetString(4);
            total = Convert.ToDecimal(r.GetValue(5));
        }
        string origen = ""; bool conXml = false;
        // The register is consulted only when the purchase already has a UUID and the table
        // exists. Otherwise the origin stays "" and TieneXml stays false.
        if (uuidActual is not null && TablaDisponible(cnn, trx))
        {
            using var q = new SqlCommand("SELECT Origen, CASE WHEN Xml IS NULL THEN 0 ELSE 1 END FROM dbo.CfdiRecibidos WHERE Uuid = @u", cnn, trx);
            // The query only trims the stored UUID, so it is normalized here to match the
            // register's key.
            q.Parameters.AddWithValue("@u", UuidCfdi.Normalizar(uuidActual));
            using var r = q.ExecuteReader();
            if (r.Read()) { origen = r.IsDBNull(0) ? "" : r.GetString(0); conXml = r.GetInt32(1) == 1; }
        }
        return new EstadoUuidCompra(idCompra, folio, cancelada, idProv, rfc, uuidActual, origen, conXml, total);
    }

    /// <summary>La revisión de una compra, armada a partir de su estado y del XML que cargó la persona.</summary>
    internal static UuidCfdi.RevisionAsignacion Revisar(EstadoUuidCompra e, string uuid, CfdiRecibido? datos)
        => UuidCfdi.RevisarAsignacion(e.Cancelada, e.Uuid, e.Origen, uuid, datos is not null, datos?.RfcEmisor, e.RfcProveedor, datos?.Total, e.TotalEnSuMoneda);

    /// <summary>
    /// Asigna un UUID (y el XML, si se cargó) a una compra de esta base, en su propia conexión y en una sola
    /// transacción: la revisión, el expediente de CFDI recibidos, la compra y su bitácora. Si algo falla, no
    /// se guarda NADA.
    /// </summary>
    internal static UuidCfdi.RevisionAsignacion AsignarACompra(int idCompra, string uuid, CfdiRecibido? datos, string? motivo, int idUsuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Disposing an uncommitted SqlTransaction rolls it back, so any exception thrown inside
        // leaves nothing saved.
        using var trx = cnn.BeginTransaction();
        return AsignarACompra(cnn, trx, idCompra, uuid, datos, motivo, idUsuario, true);
    }

    /// <summary>
    /// La versión para quien ya trae su conexión y su transacción abiertas.
    /// </summary>
    /// <param name="confirmar"><b>true</b> hace aquí el Commit; <b>false</b> lo deja a quien abrió la
    /// transacción.</param>
    internal static UuidCfdi.RevisionAsignacion AsignarACompra(
            SqlConnection cnn, SqlTransaction trx, int idCompra, string uuid, CfdiRecibido? datos, string? motivo, int idUsuario,
            bool confirmar)
    {
        // Calling with bloquear true keeps the purchase row locked for the rest of the
        // transaction.
        var e = LeerCompra(cnn, trx, idCompra, true) ?? throw new InvalidOperationException("La compra ya no existe.");
        var rev = Revisar(e, uuid, datos);
        // The review's own Motivo becomes the exception message shown to the caller.
        if (!rev.Procede) throw new InvalidOperationException(rev.Motivo);
        // Replacing an existing UUID requires a reason, and that reason goes into the audit text.
        if (rev.EsCambio && string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Cambiar el folio fiscal de una compra pide el motivo: queda en la bitácora.");
        string n = UuidCfdi.Normalizar(uuid)!;

        // Registers the UUID and checks occupancy, with this purchase excluded. Throwing here
        // leaves the transaction uncommitted, so the register row is not kept either.
        if (RegistrarEnTx(trx, n, datos, idUsuario, idCompra) is { } ocupado)
            throw new InvalidOperationException(ocupado.Motivo(n));

        // The UUID is stored in its normalized form, the same form used as the register key.
        using (var cmd = new SqlCommand("UPDATE dbo.Compras SET UUID_CFDI = @u WHERE IdCompra = @id", cnn, trx))
        { cmd.Parameters.AddWithValue("@u", n); cmd.Parameters.AddWithValue("@id", idCompra); cmd.ExecuteNonQuery(); }

        // El registro en ImportacionesCFDI, solo si la base tiene esa tabla y el UUID no está ya en ella:
        // el INSERT va por sp_executesql para que no se compile cuando la tabla no existe.
        if (datos is not null)
        {
            using var ext = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ImportacionesCFDI','U') IS NOT NULL
    EXEC sys.sp_executesql N'IF NOT EXISTS (SELECT 1 FROM dbo.ImportacionesCFDI WHERE UUID = @u)
                             INSERT INTO dbo.ImportacionesCFDI (UUID, Fecha, IdProveedor, IdCompra, RfcEmisor, NombreEmisor, TotalCFDI, IdUsuario, Observaciones)
                             VALUES (@u, @f, @prov, @id, @rfc, @nom, @tot, @usr, @obs)',
        N'@u NVARCHAR(36), @f DATETIME, @prov INT, @id INT, @rfc NVARCHAR(13), @nom NVARCHAR(200), @tot DECIMAL(18,2), @usr INT, @obs NVARCHAR(500)',
        @u = @u, @f = @f, @prov = @prov, @id = @id, @rfc = @rfc, @nom = @nom, @tot = @tot, @usr = @usr, @obs = @obs;", cnn, trx);
            ext.Parameters.AddWithValue("@u", n);
            ext.Parameters.AddWithValue("@f", HorarioSistema.Ahora());
            // A supplier id of 0, meaning the purchase has none, is sent as NULL.
            ext.Parameters.AddWithValue("@prov", e.IdProveedor > 0 ? e.IdProveedor : DBNull.Value);
            ext.Parameters.AddWithValue("@id", idCompra);
            // Corte trims the text and cuts it to the column width; blank text becomes null and is
            // then sent as DBNull.
            ext.Parameters.AddWithValue("@rfc", (object?)Corte(datos.RfcEmisor, 13) ?? DBNull.Value);
            ext.Parameters.AddWithValue("@nom", (object?)Corte(datos.NombreEmisor, 200) ?? DBNull.Value);
            ext.Parameters.AddWithValue("@tot", datos.Total);
            ext.Parameters.AddWithValue("@usr", idUsuario);
            ext.Parameters.AddWithValue("@obs", "XML asignado a la compra ya guardada " + e.Folio);
            ext.ExecuteNonQuery();
        }

        // A change takes precedence in the label, then a plain XML completion, then a first
        // assignment.
        var accion = rev.EsCambio ? "Folio fiscal cambiado" : rev.SoloCompleta ? "XML de la factura agregado" : "Folio fiscal asignado";
        // For example, folio A15 with no previous UUID, no XML and no reason gives "Compra A15:
        // (sin folio fiscal) → " followed by the new UUID and ". Tecleado."
        var txt = $"Compra {e.Folio}: {e.Uuid ?? "(sin folio fiscal)"} → {n}" +
                  (datos is not null ? $". Con su XML ({datos.Serie}{datos.Folio}, {datos.RfcEmisor}, total {datos.Total:N2} {datos.Moneda})" : ". Tecleado") +
                  (string.IsNullOrWhiteSpace(motivo) ? "." : ". Motivo: " + motivo.Trim());
        // The audit entry is cut to 1000 characters and written inside the same transaction, so it
        // rolls back together with the assignment. A change is logged as Warning; anything else is
        // logged as Info.
        AuditLogService.LogEnTrx(cnn, trx, "Compras", accion,
            txt.Length > 1000 ? txt[..1000] : txt, "Compra", idCompra.ToString(CultureInfo.InvariantCulture), rev.EsCambio ? "Warning" : "Info",
            nameof(CfdiRecibidosService));
        // When confirmar is false, the caller decides whether to commit or roll back. The returned
        // review lets the caller tell a first assignment, a change and a completion apart.
        if (confirmar) trx.Commit();
        return rev;
    }

    /// <summary>
    /// El estado de un gasto antes de asignarle el UUID, con el origen de su UUID actual en el expediente.
    /// Devuelve null si la base no guarda el UUID del gasto o si el gasto no existe.
    /// </summary>
    internal static EstadoUuidGasto? LeerGasto(SqlConnection cnn, SqlTransaction? trx, int idGasto, bool bloquear)
    {
        // A missing Gastos.Uuid column and a missing expense both return null; AsignarAGasto
        // probes the column again to tell the two cases apart.
        if (!ColumnaUuidGasto(cnn, trx)) return null;
        // Cancelado is the inverse of Activo, and a NULL Activo counts as not cancelled.
        // IdProveedor is read without ISNULL so that "no supplier" stays null.
        using var cmd = new SqlCommand($@"
SELECT ISNULL(NULLIF(g.Folio, N''), N'G-' + CAST(g.IdGasto AS NVARCHAR(20))) AS Folio,
       CAST(CASE WHEN ISNULL(g.Activo, 1) = 1 THEN 0 ELSE 1 END AS BIT) AS Cancelado,
       g.IdProveedor, p.RFC AS Rfc, NULLIF(LTRIM(RTRIM(g.Uuid)), N'') AS Uuid, ISNULL(g.Total, 0) AS Importe
  FROM dbo.Gastos g {(bloquear ? "WITH (UPDLOCK, ROWLOCK)" : "")}
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
 WHERE g.IdGasto = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idGasto);
        string folio; bool cancelado; int? idProv; string? rfc; string? uuidActual; decimal importe;
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) return null;
            folio = r.GetString(0); cancelado = r.GetBoolean(1);
            idProv = r.IsDBNull(2) ? null : (int?)Convert.ToInt32(r.GetValue(2));
            rfc = r.IsDBNull(3) ? null : r.GetString(3);
            // Unlike LeerCompra, the expense's current UUID is normalized when it is read, so
            // EstadoUuidGasto.Uuid already has the register's key form.
            uuidActual = r.IsDBNull(4) ? null : UuidCfdi.Normalizar(r.GetString(4));
            importe = Convert.ToDecimal(r.GetValue(5));
        }
        string origen = ""; bool conXml = false;
        if (uuidActual is not null && TablaDisponible(cnn, trx))
        {
            using var q = new SqlCommand("SELECT Origen, CASE WHEN Xml IS NULL THEN 0 ELSE 1 END FROM dbo.CfdiRecibidos WHERE Uuid = @u", cnn, trx);
            q.Parameters.AddWithValue("@u", uuidActual);
            using var r = q.ExecuteReader();
            if (r.Read()) { origen = r.IsDBNull(0) ? "" : r.GetString(0); conXml = r.GetInt32(1) == 1; }
        }
        return new EstadoUuidGasto(idGasto, folio, cancelado, idProv, rfc, uuidActual, origen, conXml, importe);
    }

    /// <summary>La revisión de un gasto. Del XML se toma subtotal menos descuento más trasladados, y se
    /// compara con el importe capturado del gasto.</summary>
    internal static UuidCfdi.RevisionAsignacion RevisarGasto(EstadoUuidGasto e, string uuid, CfdiRecibido? datos)
        => UuidCfdi.RevisarAsignacion(
            UuidCfdi.DocumentoUuid.Gasto, e.Cancelado, e.Uuid, e.Origen, uuid, datos is not null, datos?.RfcEmisor, e.RfcProveedor,
            datos is null ? null : datos.SubTotal - datos.Descuento + datos.TotalTrasladados, e.Importe);

    /// <summary>Asigna un UUID (y el XML) a un gasto, igual que a una compra. Si el gasto no tiene proveedor
    /// pero la factura es de uno que SÍ está activo en el catálogo, se lo adjudica de una vez.</summary>
    internal static UuidCfdi.RevisionAsignacion AsignarAGasto(int idGasto, string uuid, CfdiRecibido? datos, string? motivo, int idUsuario, string? origen = null)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // As with purchases, disposing the uncommitted transaction on an exception rolls back
        // every step.
        using var trx = cnn.BeginTransaction();
        return AsignarAGasto(cnn, trx, idGasto, uuid, datos, motivo, idUsuario, true, origen);
    }

    /// <summary>
    /// The optional origen text is appended to the audit entry. When origen is given and there is
    /// no XML, it replaces the "Tecleado" tag.
    /// </summary>
    internal static UuidCfdi.RevisionAsignacion AsignarAGasto(
            SqlConnection cnn, SqlTransaction trx, int idGasto, string uuid, CfdiRecibido? datos, string? motivo, int idUsuario, bool confirmar, string? origen = null)
    {
        // The column is probed again only to choose between the "no longer exists" message and the
        // "database lacks the column" message.
        var e = LeerGasto(cnn, trx, idGasto, true)
                    ?? throw new InvalidOperationException(ColumnaUuidGasto(cnn, trx)
                        ? "El gasto ya no existe."
                        : "Esta base todavía no guarda el folio fiscal del gasto: corra Verificar/Reparar tablas.");
        var rev = RevisarGasto(e, uuid, datos);
        if (!rev.Procede) throw new InvalidOperationException(rev.Motivo);
        if (rev.EsCambio && string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Cambiar el folio fiscal de un gasto pide el motivo: queda en la bitácora.");
        string n = UuidCfdi.Normalizar(uuid)!;

        int? idProveedorNuevo = null;
        // A supplier is adopted only when XML data arrived and the expense has no supplier; an
        // existing supplier is never replaced.
        if (datos is not null && e.IdProveedor is null)
        {
            string rfcFactura = (datos.RfcEmisor ?? "").Trim().ToUpperInvariant();
            // TOP 2 is enough to tell zero, one or more than one match. Both sides are compared
            // trimmed and in upper case, and inactive suppliers are skipped.
            using var prov = new SqlCommand(@"
SELECT TOP 2 IdProveedor FROM dbo.Proveedores
 WHERE UPPER(LTRIM(RTRIM(RFC))) = @rfc AND ISNULL(Activo, 1) = 1
 ORDER BY IdProveedor", cnn, trx);
            prov.Parameters.AddWithValue("@rfc", rfcFactura);
            var candidatos = new System.Collections.Generic.List<int>();
            using (var r = prov.ExecuteReader()) { while (r.Read()) candidatos.Add(r.GetInt32(0)); }
            // Both ambiguous outcomes throw before any write, so the expense never gets a UUID
            // from an XML whose supplier cannot be resolved.
            if (candidatos.Count == 0)
                throw new InvalidOperationException(
                    $"El gasto {e.Folio} no tiene proveedor y la factura es del RFC {rfcFactura} ({datos.NombreEmisor}), que no está en el " +
                    "catálogo: dé de alta al proveedor en Proveedores y vuelva a cargar el XML.");
            if (candidatos.Count > 1)
                throw new InvalidOperationException(
                    $"El gasto {e.Folio} no tiene proveedor y hay más de un proveedor activo con el RFC {rfcFactura}: deje uno solo activo " +
                    "y vuelva a cargar el XML.");
            idProveedorNuevo = candidatos[0];
        }

        // The own expense is excluded through the last argument, and no purchase is excluded.
        if (RegistrarEnTx(trx, n, datos, idUsuario, null, idGasto) is { } ocupado)
            throw new InvalidOperationException(ocupado.Motivo(n));

        // IdProveedor is added to the SET clause only when a supplier was adopted above.
        using (var cmd = new SqlCommand(
                   "UPDATE dbo.Gastos SET Uuid = @u" + (idProveedorNuevo is null ? "" : ", IdProveedor = @prov") + " WHERE IdGasto = @id", cnn, trx))
        { cmd.Parameters.AddWithValue("@u", n); cmd.Parameters.AddWithValue("@id", idGasto);
          if (idProveedorNuevo is int prov) cmd.Parameters.AddWithValue("@prov", prov);
          cmd.ExecuteNonQuery(); }

        var accion = rev.EsCambio ? "Folio fiscal cambiado" : rev.SoloCompleta ? "XML de la factura agregado" : "Folio fiscal asignado";
        // For example, with no XML and origen "X", the text reads "Gasto " followed by the folio,
        // the old UUID "→" the new one, ". X" and a final period or the reason.
        var txt = $"Gasto {e.Folio}: {e.Uuid ?? "(sin folio fiscal)"} → {n}" +
                  (datos is not null ? $". Con su XML ({datos.Serie}{datos.Folio}, {datos.RfcEmisor}, total {datos.Total:N2} {datos.Moneda})" : origen is null ? ". Tecleado" : "") +
                  (string.IsNullOrWhiteSpace(origen) ? "" : ". " + origen.Trim()) +
                  (idProveedorNuevo is int p ? $". Proveedor tomado del RFC del XML (Id {p})" : "") +
                  (string.IsNullOrWhiteSpace(motivo) ? "." : ". Motivo: " + motivo.Trim());
        // Expense assignments are logged under the same "Compras" area as purchases, with "Gasto"
        // as the entity type.
        AuditLogService.LogEnTrx(cnn, trx, "Compras", accion,
            txt.Length > 1000 ? txt[..1000] : txt, "Gasto", idGasto.ToString(CultureInfo.InvariantCulture), rev.EsCambio ? "Warning" : "Info",
            nameof(CfdiRecibidosService));
        if (confirmar) trx.Commit();
        return rev;
    }

    /// <summary>
    /// El estado de una compra antes de asignarle el UUID.
    /// </summary>
    internal sealed record EstadoUuidCompra(
        int IdCompra, string Folio, bool Cancelada, int IdProveedor, string? RfcProveedor,
        string? Uuid, string Origen, bool TieneXml, decimal TotalEnSuMoneda);

    /// <summary>El estado de un gasto antes de asignarle el UUID.</summary>
    internal sealed record EstadoUuidGasto(
        int IdGasto, string Folio, bool Cancelado, int? IdProveedor, string? RfcProveedor,
        string? Uuid, string Origen, bool TieneXml, decimal Importe);

    /// <summary>
    /// Corte returns null for blank text, otherwise the trimmed text cut to n characters; for
    /// example, "  ABC  " with n 2 gives "AB".
    /// </summary>
    private static string? Corte(string? s, int n) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= n ? s.Trim() : s.Trim()[..n];

    /// <summary>
    /// Without XML data the origin is Manual, and Parametros sends every invoice field as DBNull.
    /// FechaRegistro comes from the SQL expression HorarioSistema.SqlAhora() rather than from a
    /// parameter. An idUsuario of 0 or less is stored as NULL.
    /// </summary>
    private static void Insertar(SqlTransaction trx, string uuid, CfdiRecibido? d, int idUsuario)
    {
        using var cmd = new SqlCommand($@"
INSERT INTO dbo.CfdiRecibidos
    (Uuid, Origen, Version, TipoComprobante, RfcEmisor, NombreEmisor, RegimenEmisor, RfcReceptor, NombreReceptor, UsoCfdi,
     Serie, Folio, FechaEmision, FechaTimbrado, NoCertificadoSat, SubTotal, Descuento, TotalTrasladados, TotalRetenidos, Total,
     Moneda, TipoCambio, MetodoPago, FormaPago, Xml, IdUsuario, FechaRegistro)
VALUES
    (@Uuid, @Origen, @Version, @TipoComprobante, @RfcEmisor, @NombreEmisor, @RegimenEmisor, @RfcReceptor, @NombreReceptor, @UsoCfdi,
     @Serie, @Folio, @FechaEmision, @FechaTimbrado, @NoCertificadoSat, @SubTotal, @Descuento, @TotalTrasladados, @TotalRetenidos, @Total,
     @Moneda, @TipoCambio, @MetodoPago, @FormaPago, @Xml, @IdUsuario, {HorarioSistema.SqlAhora()})", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@Uuid", uuid);
        cmd.Parameters.AddWithValue("@Origen", UuidCfdi.Texto(d is null ? UuidCfdi.Origen.Manual : UuidCfdi.Origen.Xml));
        Parametros(cmd, d);
        cmd.Parameters.AddWithValue("@IdUsuario", idUsuario > 0 ? idUsuario : (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Called only for an existing row whose origin is not Xml. It overwrites every invoice field
    /// and sets the origin to Xml, while IdUsuario and FechaRegistro keep their original values.
    /// </summary>
    private static void Completar(SqlTransaction trx, string uuid, CfdiRecibido d)
    {
        using var cmd = new SqlCommand(@"
UPDATE dbo.CfdiRecibidos
   SET Origen = @Origen, Version = @Version, TipoComprobante = @TipoComprobante, RfcEmisor = @RfcEmisor,
       NombreEmisor = @NombreEmisor, RegimenEmisor = @RegimenEmisor, RfcReceptor = @RfcReceptor, NombreReceptor = @NombreReceptor,
       UsoCfdi = @UsoCfdi, Serie = @Serie, Folio = @Folio, FechaEmision = @FechaEmision, FechaTimbrado = @FechaTimbrado,
       NoCertificadoSat = @NoCertificadoSat, SubTotal = @SubTotal, Descuento = @Descuento, TotalTrasladados = @TotalTrasladados,
       TotalRetenidos = @TotalRetenidos, Total = @Total, Moneda = @Moneda, TipoCambio = @TipoCambio, MetodoPago = @MetodoPago,
       FormaPago = @FormaPago, Xml = @Xml
 WHERE Uuid = @Uuid", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@Uuid", uuid);
        cmd.Parameters.AddWithValue("@Origen", UuidCfdi.Texto(UuidCfdi.Origen.Xml));
        Parametros(cmd, d);
        cmd.ExecuteNonQuery();
    }

    /// <summary>El texto recortado a <paramref name="n"/> caracteres, o DBNull si viene vacío.</summary>
    internal static object Recorte(string? s, int n) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s!.Trim().Length <= n ? s.Trim() : s.Trim()[..n];

    /// <summary>
    /// Insertar and Completar share this helper, so both write the same columns with the same
    /// widths and the same NULL rules.
    /// </summary>
    private static void Parametros(SqlCommand cmd, CfdiRecibido? d)
    {
        // SQL Server's DATETIME cannot hold dates before 1753, so those, including
        // default(DateTime), are sent as NULL.
        static object F(DateTime? f) => f is null || f.Value.Year < 1753 ? DBNull.Value : f.Value;
        // Money values become DBNull when there is no XML data or the value itself is null.
        object M(decimal? v) => v is null || d is null ? DBNull.Value : v.Value;

        cmd.Parameters.AddWithValue("@Version", Recorte(d?.Version, 5));
        cmd.Parameters.AddWithValue("@TipoComprobante", Recorte(d?.TipoComprobante, 1));
        cmd.Parameters.AddWithValue("@RfcEmisor", Recorte(d?.RfcEmisor, 13));
        cmd.Parameters.AddWithValue("@NombreEmisor", Recorte(d?.NombreEmisor, 300));
        cmd.Parameters.AddWithValue("@RegimenEmisor", Recorte(d?.RegimenEmisor, 3));
        cmd.Parameters.AddWithValue("@RfcReceptor", Recorte(d?.RfcReceptor, 13));
        cmd.Parameters.AddWithValue("@NombreReceptor", Recorte(d?.NombreReceptor, 300));
        cmd.Parameters.AddWithValue("@UsoCfdi", Recorte(d?.UsoCfdi, 4));
        cmd.Parameters.AddWithValue("@Serie", Recorte(d?.Serie, 25));
        cmd.Parameters.AddWithValue("@Folio", Recorte(d?.Folio, 40));
        cmd.Parameters.AddWithValue("@FechaEmision", F(d?.FechaEmision));
        cmd.Parameters.AddWithValue("@FechaTimbrado", F(d?.FechaTimbrado));
        cmd.Parameters.AddWithValue("@NoCertificadoSat", Recorte(d?.NoCertificadoSat, 20));
        cmd.Parameters.AddWithValue("@SubTotal", M(d?.SubTotal));
        cmd.Parameters.AddWithValue("@Descuento", M(d?.Descuento));
        cmd.Parameters.AddWithValue("@TotalTrasladados", M(d?.TotalTrasladados));
        cmd.Parameters.AddWithValue("@TotalRetenidos", M(d?.TotalRetenidos));
        cmd.Parameters.AddWithValue("@Total", M(d?.Total));
        cmd.Parameters.AddWithValue("@Moneda", Recorte(d?.Moneda, 3));
        cmd.Parameters.AddWithValue("@TipoCambio", M(d?.TipoCambio));
        cmd.Parameters.AddWithValue("@MetodoPago", Recorte(d?.MetodoPago, 3));
        cmd.Parameters.AddWithValue("@FormaPago", Recorte(d?.FormaPago, 2));
        // The size -1 declares NVARCHAR(MAX) explicitly, so the parameter type does not depend on
        // the document's length. A null or empty Xml is stored as NULL.
        cmd.Parameters.Add("@Xml", SqlDbType.NVarChar, -1).Value = string.IsNullOrEmpty(d?.Xml) ? DBNull.Value : d!.Xml;
    }
}

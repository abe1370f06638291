/*
 * Gathers, for one invoice, every document chained to it: payment complements, related invoices
 * from the relation table, and Carta Porte records. The optional tables and columns are detected
 * first, and each query is built from that result, so a missing column becomes a typed NULL or
 * empty text in the SQL instead of an error. Each of the three reads appends rows to one shared
 * list inside its own try block, so one failing read leaves the others in place and adds a
 * warning. The list is then re-sorted.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Documentos;
using IxriZo.Core.Fiscal;
using IxriZo.Diagnostico;

namespace IxriZo.CFDI;

/// <summary>
/// Lee, de una factura existente, todo lo que se encadena a ella: los
/// complementos de pago que la amparan, las notas de crédito relacionadas y
/// la Carta Porte. Solo LECTURA.
///
/// Una parte que falle no detiene a las demás: el panel dice por separado
/// cuál no se pudo leer, y se registra el motivo.
/// </summary>
internal static class DocumentosRelacionadosFactura
{
    /// <summary>
    /// Tablas y columnas opcionales presentes en la base. El SQL se arma con
    /// cada columna opcional en SU lugar.
    /// </summary>
    private readonly record struct Esquema(
        bool Relacion, bool TipoRelacion, bool Uuid, bool Cancelada,
        bool EstatusCancelacion, bool Estatus, bool TipoComprobante,
        bool Serie, bool Folio, bool Fecha, bool Total,
        bool CartaPorte, bool CpFolio, bool CpEstatus, bool CpUuid,
        bool CpFechaTimbrado, bool CpFechaCreacion);

    /// <summary>
    /// Result of one call to Leer: the rows read, plus one warning line per part that threw.
    /// </summary>
    internal sealed class Lectura
    {
        /// <summary>Ya ordenados por clase, fecha e id.</summary>
        public List<DocumentoRelacionado> Documentos { get; } = new();

        /// <summary>Lo que NO se pudo leer, con el motivo. Va en el panel.</summary>
        public List<string> Avisos { get; } = new();
    }

    /// <summary>
    /// Detecta las columnas una sola vez y lee las tres partes con ellas.
    /// </summary>
    internal static Lectura Leer(SqlConnection cnn, SqlTransaction? trx,
        int idFactura)
    {
        Lectura salida = new();
        // A single detection serves both the related-invoice and Carta Porte queries; the
        // complements part runs its own detection through ComplementoAmparoSql.
        Esquema esquema = Detectar(cnn, trx);

        // The three parts append directly to salida.Documentos, so rows added before a part threw
        // stay in the list alongside its warning.
        Parte(salida, "los complementos de pago",
            () => Complementos(cnn, trx, idFactura, salida.Documentos));
        Parte(salida, "las notas de crédito",
            () => Relacionadas(cnn, trx, esquema, idFactura, salida.Documentos));
        Parte(salida, "la Carta Porte",
            () => CartasPorte(cnn, trx, esquema, idFactura, salida.Documentos));

        // Sort by class order, then by date with undated rows last (null becomes
        // DateTime.MaxValue), then by id. For example, two complements dated the same day with ids
        // 9 and 4 come out 4 then 9.
        List<DocumentoRelacionado> ordenados = salida.Documentos
            .OrderBy(d => LigasFactura.Orden(d.Clase))
            .ThenBy(d => d.Fecha ?? DateTime.MaxValue)
            .ThenBy(d => d.Id)
            .ToList();
        // Documentos has only a getter, so the sorted order is copied back into the same list
        // instead of replacing it.
        salida.Documentos.Clear();
        salida.Documentos.AddRange(ordenados);
        return salida;
    }

    /// <summary>
    /// Aísla el fallo de una parte. Si la lista de complementos truena, las
    /// notas y la carta porte se siguen mostrando, y el panel dice cuál no
    /// cargó.
    /// </summary>
    private static void Parte(Lectura l, string que, Action leer)
    {
        try
        {
            leer();
        }
        catch (Exception ex)
        {
            // Registrar logs the exception and returns the support folio that the warning text
            // shows to the user.
            string folio = ErroresUi.Registrar("DocumentosRelacionadosFactura", ex, que);
            l.Avisos.Add($"No se pudieron leer {que}: {ErroresUi.MotivoLegible(ex)} " +
                $"Folio para soporte: {folio}.");
        }
    }

    /// <summary>
    /// Returns one flag per optional object, in the same positions as the Esquema parameters.
    /// COL_LENGTH gives NULL when either the table or the column is absent. Relacion and CartaPorte
    /// are true only when the table and both of its key columns exist.
    /// </summary>
    private static Esquema Detectar(SqlConnection cnn, SqlTransaction? trx)
    {
        using SqlCommand c = new(@"
SELECT CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL
             AND COL_LENGTH('dbo.RelacionCFDI','IdFacturaOrigen') IS NOT NULL
             AND COL_LENGTH('dbo.RelacionCFDI','IdFacturaRelacionada') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.RelacionCFDI','TipoRelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','UUID') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Estatus') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Serie') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Folio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Fecha') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Total') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.CartaPorte','U') IS NOT NULL
             AND COL_LENGTH('dbo.CartaPorte','IdCartaPorte') IS NOT NULL
             AND COL_LENGTH('dbo.CartaPorte','IdFactura') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','Folio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','Estatus') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','UUID') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','FechaTimbrado') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','FechaCreacion') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        using SqlDataReader dr = c.ExecuteReader();
        // Each CASE yields the integer 1 or 0, so a flag is true only for 1.
        bool Si(int i) => dr.GetInt32(i) == 1;
        // A SELECT without FROM returns exactly one row, so the return value of Read is not
        // checked.
        dr.Read();
        // The ordinals 0 to 16 must stay in step with the order of the CASE columns above and the
        // record's parameters.
        return new Esquema(Si(0), Si(1), Si(2), Si(3), Si(4), Si(5), Si(6), Si(7),
            Si(8), Si(9), Si(10), Si(11), Si(12), Si(13), Si(14), Si(15), Si(16));
    }

    private static void Complementos(SqlConnection cnn, SqlTransaction? trx,
        int idFactura, List<DocumentoRelacionado> salida)
    {
        ComplementoAmparoSql.Esquema esquema = ComplementoAmparoSql.Detectar(cnn, trx);
        string sql = ComplementoAmparoSql.TodosDeUnaFactura(esquema);
        // An empty SQL string means the schema cannot support the query, so nothing is added and
        // no warning is raised.
        if (sql.Length == 0)
            return;

        using SqlCommand c = new(sql, cnn, trx) { CommandTimeout = 60 };
        c.Parameters.Add(new SqlParameter("@IdFactura", SqlDbType.Int) { Value = idFactura });
        using SqlDataReader dr = c.ExecuteReader();
        while (dr.Read())
        {
            string uuid = Texto(dr["Uuid"]);
            // Null means the column does not exist, which is kept distinct from false. When the
            // column exists, a DBNull value reads as false.
            bool? cancelada = esquema.Cancelada
                ? dr["Cancelada"] is bool cv && cv : null;
            bool enProceso = dr["EnProceso"] is bool pv && pv;
            // Parcialidad stays null for DBNull and is passed on to Detalle for the row's detail
            // text.
            int? parcialidad = dr["Parcialidad"] is DBNull ? null : Convert.ToInt32(dr["Parcialidad"]);

            salida.Add(new DocumentoRelacionado(
                ClaseRelacionado.ComplementoPago,
                Convert.ToInt32(dr["IdPagoCFDI"]),
                Texto(dr["Documento"]),
                dr["FechaPago"] as DateTime?,
                dr["Importe"] is DBNull ? null : Convert.ToDecimal(dr["Importe"]),
                LigasFactura.EstadoCfdi(ClaseRelacionado.ComplementoPago, uuid,
                    cancelada, enProceso, Texto(dr["Estatus"])),
                LigasFactura.Detalle(ClaseRelacionado.ComplementoPago, parcialidad, null),
                Uuid(uuid)));
        }
    }

    private static void Relacionadas(SqlConnection cnn, SqlTransaction? trx,
        Esquema e, int idFactura, List<DocumentoRelacionado> salida)
    {
        // Without the relation table or its two key columns, there is nothing to read.
        if (!e.Relacion)
            return;

        // Builds the folio through FacturasClienteSql.DocumentoSql, passing only the Serie flag.
        // When the folio is NULL, empty, or the column is missing, the invoice id is shown as
        // text; an invoice 57 with an empty folio shows "57".
        static string Documento(string a, Esquema m) => $"ISNULL(NULLIF({(m.Folio
            ? IxriZo.Consultas.FacturasClienteSql.DocumentoSql(new IxriZo.Consultas.FacturasClienteSql.Esquema
            {
                Serie = m.Serie
            }, a)
            : "CAST(NULL AS NVARCHAR(40))")}, N''), CONVERT(NVARCHAR(20), {a}.IdFactura))";

        // Both halves of the UNION use this same column list, so names and types line up. Importe
        // takes the absolute value with NULL as 0, so a total of -150.00 shows as 150.00.
        // EnProceso is 1 only when the trimmed EstatusCancelacion equals 'EnProceso'.
        static string Columnas(string a, Esquema m) => $@"{a}.IdFactura AS Id,
       {Documento(a, m)} AS Documento,
       {(m.Fecha ? $"{a}.Fecha" : "CAST(NULL AS DATETIME)")} AS Fecha,
       {(m.Total ? $"CONVERT(DECIMAL(18,2), ABS(ISNULL({a}.Total, 0)))" : "CAST(NULL AS DECIMAL(18,2))")} AS Importe,
       {(m.Uuid ? $"ISNULL(CONVERT(NVARCHAR(100), {a}.UUID), N'')" : "N''")} AS Uuid,
       {(m.Cancelada ? $"CONVERT(BIT, ISNULL({a}.Cancelada, 0))" : "CAST(NULL AS BIT)")} AS Cancelada,
       {(m.EstatusCancelacion ? $"CONVERT(BIT, CASE WHEN LTRIM(RTRIM(ISNULL({a}.EstatusCancelacion, N''))) = N'EnProceso' THEN 1 ELSE 0 END)" : "CONVERT(BIT, 0)")} AS EnProceso,
       {(m.Estatus ? $"LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(60), {a}.Estatus), N'')))" : "N''")} AS Estatus,
       {(m.TipoRelacion ? "LTRIM(RTRIM(ISNULL(r.TipoRelacion, N'')))" : "N''")} AS TipoRelacion,
       CONVERT(BIT, CASE WHEN {NotaCreditoAmparoSql.EsEgreso(m.TipoComprobante, m.Serie, a)} THEN 1 ELSE 0 END) AS OtroEsEgreso";

        using SqlCommand c = new($@"
SELECT x.*, CONVERT(BIT, CASE WHEN EXISTS (SELECT 1 FROM dbo.Facturas s WHERE s.IdFactura = @IdFactura
                                              AND {NotaCreditoAmparoSql.EsEgreso(e.TipoComprobante, e.Serie, "s")}) THEN 1 ELSE 0 END) AS EstaEsEgreso
  FROM (
    SELECT {Columnas("n", e)}, CONVERT(BIT, 1) AS EstaEsOrigen
      FROM dbo.RelacionCFDI r
     INNER JOIN dbo.Facturas n ON n.IdFactura = r.IdFacturaRelacionada
     WHERE r.IdFacturaOrigen = @IdFactura AND n.IdFactura <> @IdFactura
    UNION
    SELECT {Columnas("o", e)}, CONVERT(BIT, 0) AS EstaEsOrigen
      FROM dbo.RelacionCFDI r
     INNER JOIN dbo.Facturas o ON o.IdFactura = r.IdFacturaOrigen
     WHERE r.IdFacturaRelacionada = @IdFactura AND o.IdFactura <> @IdFactura
  ) AS x", cnn, trx) { CommandTimeout = 60 };
        // The query reads the links in both directions: rows where this invoice is the origin
        // (EstaEsOrigen 1) and rows where it is the related one (0). It skips self-links, and
        // UNION drops duplicate rows. EstaEsEgreso, which is the same on every row, tells whether
        // this invoice itself counts as an egreso.
        c.Parameters.Add(new SqlParameter("@IdFactura", SqlDbType.Int) { Value = idFactura });
        using SqlDataReader dr = c.ExecuteReader();
        while (dr.Read())
        {
            // The class comes from three flags: which side of the link this invoice is on, and
            // whether each of the two invoices is an egreso.
            ClaseRelacionado clase = LigasFactura.ClaseRelacion(
                (bool)dr["EstaEsOrigen"], (bool)dr["OtroEsEgreso"], (bool)dr["EstaEsEgreso"]);
            string uuid = Texto(dr["Uuid"]);
            // Here Cancelada arrives as a typed NULL when the column is missing, so DBNull maps to
            // null rather than false.
            bool? cancelada = dr["Cancelada"] is DBNull ? null : (bool)dr["Cancelada"];
            bool enProceso = dr["EnProceso"] is bool ep && ep;

            salida.Add(new DocumentoRelacionado(
                clase,
                Convert.ToInt32(dr["Id"]),
                Texto(dr["Documento"]),
                dr["Fecha"] as DateTime?,
                dr["Importe"] is DBNull ? null : Convert.ToDecimal(dr["Importe"]),
                LigasFactura.EstadoCfdi(clase, uuid, cancelada, enProceso, Texto(dr["Estatus"])),
                LigasFactura.Detalle(clase, null, Texto(dr["TipoRelacion"])),
                Uuid(uuid)));
        }
    }

    private static void CartasPorte(SqlConnection cnn, SqlTransaction? trx,
        Esquema e, int idFactura, List<DocumentoRelacionado> salida)
    {
        // Without the CartaPorte table or its IdCartaPorte and IdFactura columns, this part adds
        // nothing.
        if (!e.CartaPorte)
            return;

        // Prefers the stamping date and falls back to the creation date. Only the columns that
        // exist are referenced, and NULL is used when neither exists.
        string fecha = e.CpFechaTimbrado && e.CpFechaCreacion
            ? "COALESCE(cp.FechaTimbrado, cp.FechaCreacion)"
            : e.CpFechaTimbrado ? "cp.FechaTimbrado"
            : e.CpFechaCreacion ? "cp.FechaCreacion"
            : "CAST(NULL AS DATETIME)";

        using SqlCommand c = new($@"
SELECT cp.IdCartaPorte AS Id,
       {(e.CpFolio ? "ISNULL(NULLIF(LTRIM(RTRIM(cp.Folio)), N''), CONVERT(NVARCHAR(20), cp.IdCartaPorte))" : "CONVERT(NVARCHAR(20), cp.IdCartaPorte)")} AS Documento,
       {fecha} AS Fecha,
       {(e.CpEstatus ? "LTRIM(RTRIM(ISNULL(cp.Estatus, N'')))" : "N''")} AS Estatus,
       {(e.CpUuid ? "ISNULL(cp.UUID, N'')" : "N''")} AS Uuid
  FROM dbo.CartaPorte cp
 WHERE cp.IdFactura = @IdFactura", cnn, trx) { CommandTimeout = 60 };
        // A blank or missing Folio falls back to the Carta Porte id as text, in the same way as
        // for invoices.
        c.Parameters.Add(new SqlParameter("@IdFactura", SqlDbType.Int) { Value = idFactura });
        using SqlDataReader dr = c.ExecuteReader();
        while (dr.Read())
        {
            string uuid = Texto(dr["Uuid"]);
            // Carta Porte rows carry no amount, so Importe is null, and their state comes from
            // EstadoCartaPorte instead of EstadoCfdi.
            salida.Add(new DocumentoRelacionado(
                ClaseRelacionado.CartaPorte,
                Convert.ToInt32(dr["Id"]),
                Texto(dr["Documento"]),
                dr["Fecha"] as DateTime?,
                null,
                LigasFactura.EstadoCartaPorte(Texto(dr["Estatus"]), uuid),
                LigasFactura.Detalle(ClaseRelacionado.CartaPorte, null, null),
                Uuid(uuid)));
        }
    }

    /// <summary>
    /// Maps null and DBNull to "" and trims any other value after converting it to a string, so the
    /// callers never receive null.
    /// </summary>
    private static string Texto(object? v)
        => v is null or DBNull ? "" : (Convert.ToString(v) ?? "").Trim();

    /// <summary>
    /// Keeps the UUID, in uppercase, only when ComplementoVigente.Timbrado accepts it; otherwise
    /// returns an empty string.
    /// </summary>
    private static string Uuid(string uuid)
        => ComplementoVigente.Timbrado(uuid) ? uuid.ToUpperInvariant() : string.Empty;
}

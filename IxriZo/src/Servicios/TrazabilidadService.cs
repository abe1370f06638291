/*
 * Returns, as a DataTable named Trazabilidad, every document linked to a given one in
 * dbo.vw_trazabilidad. It follows origin links both backward and forward with one recursive query
 * on a new connection. Rows come ordered by date, type and ID, without the internal path column.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Servicios
{
    public sealed class TrazabilidadService
    {
        public DataTable ObtenerCadena(string tipoDocumento, int idDocumento)
        {
            using var cn = SqlConnectionFactory.OpenNew();

            // The anchor is the requested document. The second branch steps to the row's origin,
            // and the third steps to documents whose origin is the current row. Ruta builds tokens
            // such as |TIPO:5|TIPO:9|, and CHARINDEX rejects a document already on that path, so a
            // cycle ends. Because Ruta is not selected, DISTINCT merges a document reached by
            // several paths.
            using var cmd = new SqlCommand(@"
WITH Cadena AS
(
    SELECT
        TipoDocumento,
        IdDocumento,
        Folio,
        Fecha,
        Total,
        DocumentoOrigenId,
        TipoDocumentoOrigen,
        CAST(CONCAT('|', UPPER(TipoDocumento), ':', IdDocumento, '|') AS NVARCHAR(MAX)) AS Ruta
    FROM dbo.vw_trazabilidad
    WHERE UPPER(TipoDocumento) = UPPER(@TipoDocumento)
      AND IdDocumento = @IdDocumento

    UNION ALL

    SELECT
        v.TipoDocumento,
        v.IdDocumento,
        v.Folio,
        v.Fecha,
        v.Total,
        v.DocumentoOrigenId,
        v.TipoDocumentoOrigen,
        c.Ruta + CONCAT(UPPER(v.TipoDocumento), ':', v.IdDocumento, '|')
    FROM dbo.vw_trazabilidad v
    INNER JOIN Cadena c
        ON v.IdDocumento = c.DocumentoOrigenId
       AND UPPER(v.TipoDocumento) = UPPER(c.TipoDocumentoOrigen)
    WHERE CHARINDEX(CONCAT('|', UPPER(v.TipoDocumento), ':', v.IdDocumento, '|'), c.Ruta) = 0

    UNION ALL

    SELECT
        v.TipoDocumento,
        v.IdDocumento,
        v.Folio,
        v.Fecha,
        v.Total,
        v.DocumentoOrigenId,
        v.TipoDocumentoOrigen,
        c.Ruta + CONCAT(UPPER(v.TipoDocumento), ':', v.IdDocumento, '|')
    FROM dbo.vw_trazabilidad v
    INNER JOIN Cadena c
        ON v.DocumentoOrigenId = c.IdDocumento
       AND UPPER(v.TipoDocumentoOrigen) = UPPER(c.TipoDocumento)
    WHERE CHARINDEX(CONCAT('|', UPPER(v.TipoDocumento), ':', v.IdDocumento, '|'), c.Ruta) = 0
)
SELECT DISTINCT
    TipoDocumento,
    IdDocumento,
    Folio,
    Fecha,
    Total,
    DocumentoOrigenId,
    TipoDocumentoOrigen
FROM Cadena
ORDER BY Fecha, TipoDocumento, IdDocumento
OPTION (MAXRECURSION 32767);", cn);

            cmd.Parameters.AddWithValue("@TipoDocumento", tipoDocumento);
            cmd.Parameters.AddWithValue("@IdDocumento", idDocumento);

            var dt = new DataTable("Trazabilidad");
            // If the document is not in the view, the table comes back with columns but no rows.
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Fiscal
{
    internal static class EmisorFacturaRepo
    {
        /// <summary>
        /// Emisor de la factura, completando <c>EmisorRfc</c> desde su XML timbrado si
        /// era nulo. "" si no se puede leer.
        /// </summary>
        internal static string RfcDeFactura(int idFactura)
        {
            if (idFactura <= 0) return string.Empty;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                    return RfcDeFactura(cnn, null, idFactura, true);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[EmisorFacturaRepo] no se pudo leer el emisor de la factura {idFactura}: {ex.Message}");
                return string.Empty;
            }
        }

        internal static string RfcDeFactura(SqlConnection cnn, SqlTransaction trx, int idFactura, bool escribir)
        {
            // <c>EmisorRfc</c>, <c>XMLTimbrado</c> y <c>FacturasXML</c> pueden faltar en una
            // BD todavía no actualizada, así que se consultan como opcionales.
            bool tieneCol, tieneXml, tieneTabla;
            using (var cmd = new SqlCommand(
                @"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','EmisorRfc')   IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','XMLTimbrado') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.FacturasXML','U')         IS NULL THEN 0 ELSE 1 END", cnn, trx))
            using (var rd = cmd.ExecuteReader())
            {
                rd.Read();
                tieneCol   = rd.GetInt32(0) == 1;
                tieneXml   = rd.GetInt32(1) == 1;
                tieneTabla = rd.GetInt32(2) == 1;
            }

            string sql =
$@"
SELECT {(tieneCol ? "f.EmisorRfc" : "CAST(NULL AS NVARCHAR(13))")} AS EmisorRfc,
       {(tieneXml ? "CONVERT(NVARCHAR(MAX), f.XMLTimbrado)" : "CAST(NULL AS NVARCHAR(MAX))")} AS Xml1,
       {(tieneTabla ? "(SELECT TOP 1 CONVERT(NVARCHAR(MAX), fx.XMLTimbrado) FROM dbo.FacturasXML fx WHERE fx.IdFactura = f.IdFactura)"
                    : "CAST(NULL AS NVARCHAR(MAX))")} AS Xml2
FROM dbo.Facturas f
WHERE f.IdFactura = @id";

            string columna = string.Empty, xml1 = string.Empty, xml2 = string.Empty;
            using (var cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idFactura);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return string.Empty;   // no existe la factura
                    columna = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                    xml1    = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
                    xml2    = rd.IsDBNull(2) ? string.Empty : rd.GetString(2);
                }
            }

            string rfc = IxriZo.Core.Fiscal.EmisorFactura.Normalizar(columna);
            if (IxriZo.Core.Fiscal.EmisorFactura.EsRfc(rfc)) return rfc;

            // Sin columna válida: el XML timbrado.
            rfc = IxriZo.Core.Fiscal.EmisorFactura.RfcDelXml(xml1);
            if (rfc.Length == 0) rfc = IxriZo.Core.Fiscal.EmisorFactura.RfcDelXml(xml2);
            if (rfc.Length == 0) return string.Empty;

            if (escribir && tieneCol)
            {
                try
                {
                    using (var up = new SqlCommand(
                        "UPDATE dbo.Facturas SET EmisorRfc = @r WHERE IdFactura = @id AND ISNULL(EmisorRfc,'') = ''",
                        cnn, trx))
                    {
                        up.Parameters.AddWithValue("@r", rfc);
                        up.Parameters.AddWithValue("@id", idFactura);
                        up.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[EmisorFacturaRepo] no se completó EmisorRfc de {idFactura}: {ex.Message}");
                }
            }
            return rfc;
        }

        /// <summary>
        /// El XML timbrado de una factura: de la columna de <c>Facturas</c> o, si está
        /// vacía, de <c>FacturasXML</c>. "" si no hay dato o ninguna de las estructuras
        /// existe en la BD. Solo lee, nunca corrige.
        /// </summary>
        internal static string LeerXmlTimbrado(SqlConnection cnn, SqlTransaction trx, int idFactura)
        {
            if (idFactura <= 0) return string.Empty;

            bool tieneCol, tieneTabla;
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Facturas','XMLTimbrado') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.FacturasXML','U')         IS NULL THEN 0 ELSE 1 END", cnn, trx))
            using (var rd = cmd.ExecuteReader())
            {
                rd.Read();
                tieneCol   = rd.GetInt32(0) == 1;
                tieneTabla = rd.GetInt32(1) == 1;
            }
            if (!tieneCol && !tieneTabla) return string.Empty;

            using (var cmd = new SqlCommand(
$@"
SELECT {(tieneCol ? "CONVERT(NVARCHAR(MAX), f.XMLTimbrado)" : "CAST(NULL AS NVARCHAR(MAX))")} AS Xml1,
       {(tieneTabla ? "(SELECT TOP 1 CONVERT(NVARCHAR(MAX), fx.XMLTimbrado) FROM dbo.FacturasXML fx WHERE fx.IdFactura = f.IdFactura)"
                    : "CAST(NULL AS NVARCHAR(MAX))")} AS Xml2
FROM dbo.Facturas f
WHERE f.IdFactura = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idFactura);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return string.Empty;
                    string xml1 = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                    string xml2 = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
                    return !string.IsNullOrWhiteSpace(xml1) ? xml1 : xml2;
                }
            }
        }

        /// <summary>
        /// Emisores de los documentos relacionados por UUID.
        ///
        /// Devuelve la identificación interna (Serie+Folio, o el UUID) y el RFC de su
        /// emisor. Un UUID que no está en la BD sale con RFC vacío. Si la BD no responde
        /// se registra un aviso y los UUIDs restantes salen con RFC vacío.
        /// </summary>
        internal static List<IxriZo.Core.Fiscal.EmisorOrigen> OrigenesPorUuid(IEnumerable<string> uuids)
        {
            var salida = new List<IxriZo.Core.Fiscal.EmisorOrigen>();
            var pedidos = (uuids ?? Enumerable.Empty<string>())
                .Where(u => !string.IsNullOrWhiteSpace(u) && !u.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase))
                .Select(u => u.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (pedidos.Count == 0) return salida;

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    foreach (string uuid in pedidos)
                    {
                        // Un UUID puede existir más de una vez; se toma el de menor IdFactura.
                        int idFactura = 0;
                        string origen = uuid;
                        using (var cmd = new SqlCommand(
                            @"
SELECT TOP 1 IdFactura, ISNULL(Serie,'') AS Serie, ISNULL(TRY_CONVERT(NVARCHAR(20), Folio),'') AS Folio
FROM dbo.Facturas WHERE UUID = @u ORDER BY IdFactura", cnn))
                        {
                            cmd.Parameters.AddWithValue("@u", uuid);
                            using (var rd = cmd.ExecuteReader())
                            {
                                if (rd.Read())
                                {
                                    idFactura = Convert.ToInt32(rd["IdFactura"]);
                                    string serieFolio = $"{rd["Serie"]}{rd["Folio"]}".Trim();
                                    if (serieFolio.Length > 0) origen = serieFolio;
                                }
                            }
                        }

                        string rfc = idFactura > 0
                            ? RfcDeFactura(cnn, null, idFactura, true)
                            : string.Empty;

                        salida.Add(new IxriZo.Core.Fiscal.EmisorOrigen(origen, rfc));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[EmisorFacturaRepo] no se pudo leer el emisor de los documentos relacionados: " + ex.Message);
                foreach (string uuid in pedidos.Skip(salida.Count))
                    salida.Add(new IxriZo.Core.Fiscal.EmisorOrigen(uuid, string.Empty));
            }
            return salida;
        }

        /// <summary>Conveniencia: arma el origen en el mismo orden en que se relacionan los
        /// UUIDs, para que si el emisor está mal la incidencia sepa QUÉ documento lo provocó.</summary>
        internal static IxriZo.Core.Fiscal.RevisionEmisor RevisarRelacionados(
            IxriZo.Core.Fiscal.DocumentoConEmisor documento, string rfcQueEmite, IEnumerable<string> uuids)
            => IxriZo.Core.Fiscal.EmisorFactura.Revisar(documento, rfcQueEmite, OrigenesPorUuid(uuids));

        /// <summary>
        /// Cancelación de una factura concreta: su emisor es el de esa misma factura.
        /// </summary>
        internal static IxriZo.Core.Fiscal.RevisionEmisor RevisarCancelacionFactura(
            string rfcQueEmite, int idFactura, string documento)
            => IxriZo.Core.Fiscal.EmisorFactura.Revisar(
                IxriZo.Core.Fiscal.DocumentoConEmisor.CancelacionFactura,
                rfcQueEmite,
                new[] { new IxriZo.Core.Fiscal.EmisorOrigen(documento, RfcDeFactura(idFactura)) });

        /// <summary>Emisor de un complemento de pago: el de su XML timbrado o, si falta,
        /// el de la factura que cubre. "" si no se puede identificar.</summary>
        internal static string RfcDeComplemento(int idPagoCfdi)
        {
            if (idPagoCfdi <= 0) return string.Empty;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    bool tieneXml;
                    using (var cmd = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.PagosCFDI','XMLTimbrado') IS NULL THEN 0 ELSE 1 END", cnn))
                        tieneXml = Convert.ToInt32(cmd.ExecuteScalar()) == 1;

                    string xml = string.Empty;
                    int idFactura = 0;
                    using (var cmd = new SqlCommand(
$@"
SELECT {(tieneXml ? "CONVERT(NVARCHAR(MAX), p.XMLTimbrado)" : "CAST(NULL AS NVARCHAR(MAX))")} AS Xml, ISNULL(p.IdFactura, 0) AS IdFactura
FROM dbo.PagosCFDI p WHERE p.IdPagoCFDI = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                        using (var rd = cmd.ExecuteReader())
                        {
                            if (!rd.Read()) return string.Empty;
                            xml = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                            idFactura = Convert.ToInt32(rd["IdFactura"]);
                        }
                    }
                    string rfc = IxriZo.Core.Fiscal.EmisorFactura.RfcDelXml(xml);
                    if (rfc.Length == 0 && idFactura > 0) rfc = RfcDeFactura(cnn, null, idFactura, true);
                    return rfc;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[EmisorFacturaRepo] no se pudo leer el emisor del complemento {idPagoCfdi}: {ex.Message}");
                return string.Empty;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    internal sealed partial class CfdiService
    {
        /// <summary>
        /// Toma en esta misma conexión los <c>sp_getapplock</c> de las facturas del complemento,
        /// en orden fijo por factura. Si el complemento todavía no está timbrado, revisa los
        /// saldos de los renglones congelados contra la BD.
        ///
        /// El candado es de sesión: dura mientras la conexión devuelta siga abierta. Si otra
        /// caja tiene el candado o la revisión encuentra un problema, devuelve <c>null</c> y el
        /// motivo en <paramref name="error"/>.
        /// </summary>
        private static Microsoft.Data.SqlClient.SqlConnection CandadoYRevisionComplemento(
            int idPagoCfdi, out string error)
        {
            // Null means there was no problem; on failure the caller receives null and must not
            // dispose anything, because every failure path below disposes the connection itself.
            error = null;
            var cnn = SqlConnectionFactory.OpenNew(
                "CandadoYRevisionComplemento");
            try
            {
                // Without both frozen columns the query selects typed NULLs, so the reader code
                // stays the same and the balance review is skipped entirely.
                bool conCong = ExisteColumna("PagosCFDIDetalle", "NumParcialidad")
                               && ExisteColumna("PagosCFDIDetalle", "ImpSaldoAnt");

                var renglones = new List<ComplementoSaldoCongelado.Renglon>();
                // Several detail rows for the same invoice collapse into one lock, and every
                // caller takes the locks in ascending id order, so two tills can never wait on
                // each other in a cycle.
                var ids = new SortedSet<int>(); // orden fijo: nunca dos candados del mismo par al revés

                if (TablaExiste("PagosCFDIDetalle"))
                {
                    using (var cmd = new SqlCommand(
                        $@"
SELECT d.IdFactura,
       LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), f.Serie),'') + ISNULL(CONVERT(NVARCHAR(30), f.Folio),''))) AS Documento,
       {(conCong ? "d.NumParcialidad" : "CAST(NULL AS INT)")} AS NumParcialidad,
       {(conCong ? "d.ImpSaldoAnt" : "CAST(NULL AS DECIMAL(18,2))")} AS ImpSaldoAnt
  FROM dbo.PagosCFDIDetalle d
  LEFT JOIN dbo.Facturas f ON f.IdFactura = d.IdFactura
 WHERE d.IdPagoCFDI = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                int idf = Convert.ToInt32(r["IdFactura"]);
                                ids.Add(idf);
                                renglones.Add(new ComplementoSaldoCongelado.Renglon(
                                    idf,
                                    Convert.ToString(r["Documento"]) ?? string.Empty,
                                    r["NumParcialidad"] is DBNull ? (int?)null
                                        : Convert.ToInt32(r["NumParcialidad"]),
                                    r["ImpSaldoAnt"] is DBNull ? (decimal?)null
                                        : Convert.ToDecimal(r["ImpSaldoAnt"])));
                            }
                        }
                    }
                }

                // Locks are session-owned, not transaction-owned, so they survive autocommit
                // commands and are released only when this connection closes or returns to the
                // pool.
                foreach (var idf in ids)
                {
                    using (var cmd = new SqlCommand(@"
DECLARE @r INT;
EXEC @r = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 5000;
SELECT @r;", cnn))
                    {
                        // The resource name must match exactly in every session that competes for
                        // the same invoice; if the prefix changes, an old and a new till would
                        // stop excluding each other.
                        cmd.Parameters.AddWithValue("@res", "IxriZo-REP-Factura-" + idf);
                        int r = Convert.ToInt32(cmd.ExecuteScalar());
                        // sp_getapplock returns 0 or 1 on success and a negative value on timeout
                        // (5 s here), deadlock or error. Any negative value aborts, and disposing
                        // the connection releases the locks already taken.
                        if (r < 0)
                        {
                            error = "Otra caja está timbrando en este momento un complemento de la misma "
                                  + "factura. Espere unos segundos y vuelva a intentarlo: timbrar los dos "
                                  + "a la vez le daría al SAT la misma parcialidad dos veces.";
                            cnn.Dispose();
                            return null;
                        }
                    }
                }

                // Un complemento que ya tiene UUID real no se revisa: sus saldos ya quedaron timbrados.
                bool yaTimbrado = false;
                if (ExisteColumna("PagosCFDI", "UUID"))
                {
                    using (var cmd = new SqlCommand(
                        "SELECT ISNULL(UUID,'') FROM dbo.PagosCFDI WHERE IdPagoCFDI = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                        yaTimbrado = EsUuidReal(Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty);
                    }
                }

                // The review runs only after every lock is held, so no other till can stamp an
                // overlapping partial payment between reading the balance and stamping.
                if (conCong && renglones.Count > 0 && !yaTimbrado)
                {
                    // De cada factura se leen en esta misma conexión el total, lo amparado por
                    // complementos anteriores y lo acreditado por notas de crédito.
                    ComplementoAmparoSql.Esquema amparo = ComplementoAmparoSql.Detectar(cnn);
                    NotaCreditoAmparoSql.Esquema notas = NotaCreditoAmparoSql.Detectar(cnn);

                    // The callback runs on the locked connection itself; a second connection could
                    // be blocked by its own locks or read state that no longer holds.
                    error = ComplementoSaldoCongelado.Revisar(renglones, idf =>
                    {
                        try
                        {
                            decimal total;
                            using (var cmd = new SqlCommand(
                                "SELECT ISNULL(Total,0) FROM dbo.Facturas WHERE IdFactura = @f", cnn))
                            {
                                cmd.Parameters.AddWithValue("@f", idf);
                                object o = cmd.ExecuteScalar();
                                // Null tells Revisar that the invoice state is unknown, for a
                                // missing invoice or a null total; how that null affects the
                                // result is decided inside Revisar.
                                if (o == null || o is DBNull) return null;
                                // The absolute value makes a total stored with a negative sign
                                // compare the same as a positive one.
                                total = Math.Abs(Convert.ToDecimal(o));
                            }
                            var (amparado, parciDelAnterior) =
                                LeerAmparadoPrevio(cnn, null, amparo, idf);
                            decimal acreditado = LeerAcreditadoPorNotas(cnn, null, notas, idf);
                            return new ComplementoSaldoCongelado.EstadoFactura(
                                total, amparado, acreditado, parciDelAnterior);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Warn(
                                $"[CfdiService] Complemento {idPagoCfdi}: no se pudo leer el estado de la "
                                + $"factura {idf}: {ex.Message}");
                            return null;
                        }
                    });

                    if (error != null)
                    {
                        cnn.Dispose();
                        return null;
                    }
                }

                // Ownership passes to the caller, who must keep the connection open until stamping
                // finishes and then dispose it to release the locks.
                return cnn;
            }
            catch
            {
                cnn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// ¿El campo guardado como UUID es el folio fiscal real de un comprobante timbrado?
        /// Un UUID vacío o que empieza por «PEND-» no lo es.
        /// </summary>
        internal static bool EsUuidReal(string? uuid)
        {
            string u = (uuid ?? string.Empty).Trim();
            // Only a non-blank value that does not start with PEND- (in any case) counts, so "
            // pend-123 " is not real and " ABC " is.
            return u.Length > 0 && !u.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase);
        }
    }
}

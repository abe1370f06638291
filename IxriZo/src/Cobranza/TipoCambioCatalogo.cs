using Microsoft.Data.SqlClient;
using System;
using System.Data;
using IxriZo.Core.Compras;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Tipo de cambio VIGENTE A LA FECHA DEL DOCUMENTO, leído de
    /// dbo.TiposCambio.
    ///
    /// FUNCIÓN PURA SOBRE UNA TRANSACCIÓN:
    ///   - Cero red: solo lee la base.
    ///   - Cero estado (no escribe en ninguna variable).
    ///
    /// Un catálogo ausente o sin factor vigente devuelve null.
    ///
    /// "VIGENTE" = el registro más reciente, la Fecha más alta que no sea
    /// posterior al documento, con ValorCambio mayor a cero.
    /// </summary>
    internal static class TipoCambioCatalogo
    {
        /// <summary>
        /// Factor Moneda‑&gt;MXN del documento, o null cuando no se puede
        /// determinar. Para MXN el factor es 1.
        ///
        /// null SIGNIFICA «NO CONVIERTO», NUNCA "USA UN DEFAULT".
        /// </summary>
        internal static Vigente A(SqlConnection cnn, SqlTransaction trx,
                                  string moneda, DateTime fecha)
        {
            // The MXN check runs on the normalized code, so any spelling that normalizes to MXN
            // returns factor 1 without touching the database, even when dbo.TiposCambio is absent.
            string code = MonedaProveedor.Normalizar(moneda);
            if (code == "MXN") return new Vigente(1m, fecha.Date, "PESOS");
            bool existe;
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TiposCambio','U') IS NULL " +
                "THEN 0 ELSE 1 END", cnn, trx))
            { existe = Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0; }
            // A missing catalog table yields null rather than an error, so callers treat it as "do
            // not convert".
            if (!existe) return null;

            const string sql = @"
SELECT TOP 1 ValorCambio, Fecha, ISNULL(Fuente, N'')
  FROM dbo.TiposCambio
 WHERE Moneda = @m AND Fecha <= @f AND ValorCambio > 0
 ORDER BY Fecha DESC";
            using (var cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.Add("@m", SqlDbType.NChar, 3).Value = code;
                // Only the date part is compared, so a rate dated the same day as the document
                // counts as in force regardless of the document's time.
                cmd.Parameters.Add("@f", SqlDbType.Date).Value = fecha.Date;
                using (var rd = cmd.ExecuteReader())
                {
                    // No positive rate on or before the date gives null; a later rate is never
                    // used to fill the gap.
                    if (!rd.Read()) return null;
                    return new Vigente(
                        rd.GetDecimal(0),
                        rd.GetDateTime(1),
                        rd.GetString(2));
                }
            }
        }

        /// <summary>Factor vigente con la fecha de la que salió.</summary>
        internal sealed record Vigente(decimal Valor, DateTime Fecha,
                                       string Fuente);
    }
}

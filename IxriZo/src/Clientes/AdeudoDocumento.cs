using Microsoft.Data.SqlClient;
using System;
using System.Globalization;
using IxriZo.Core.Cobranza;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Lectura del adeudo de UNA venta directo de su libro de
    /// movimientos, con la misma expresión de saldo que usa la cobranza
    /// (CobranzaSaldoCalculo.ExpresionSaldoSql).
    /// </summary>
    internal static class AdeudoDocumento
    {
        /// <summary>
        /// Adeudo vivo de la venta, o null cuando no se puede leer; en
        /// <paramref name="motivo"/> queda la razón.
        ///
        /// NULL «NO SE PUDO SABER», NO «NO DEBE NADA»: el llamador decide
        /// qué hacer en ese caso.
        /// </summary>
        public static decimal? DeLaVenta(SqlConnection cnn,
                                         SqlTransaction trx,
                                         string tablaMovimientos,
                                         int idVenta,
                                         out string motivo)
        {
            motivo = string.Empty;
            if (cnn == null)
            {
                motivo = "sin conexión";
                return null;
            }
            if (string.IsNullOrWhiteSpace(tablaMovimientos))
            {
                motivo = "esta base no tiene el libro de movimientos";
                return null;
            }
            if (idVenta <= 0)
            {
                motivo = "la factura no tiene venta ligada";
                return null;
            }
            string tabla = tablaMovimientos.Trim();
            bool tieneIdVenta;
            bool tieneMonto;
            try
            {
                // Both IdVenta and Monto are required; without either there is no way to tie
                // entries to the sale, so the result is null, not zero.
                tieneIdVenta = Columna(cnn, trx, tabla, "IdVenta");
                tieneMonto = Columna(cnn, trx, tabla, "Monto");
                if (!tieneIdVenta || !tieneMonto)
                {
                    motivo = "el libro de esta base no liga sus asientos " +
                             "con la venta";
                    return null;
                }
                // Concepto, TipoMovimiento y Activo son opcionales: si
                // faltan, la expresión de saldo recibe NULL y no se filtra
                // por Activo.
                bool tieneConcepto = Columna(cnn, trx, tabla, "Concepto");
                bool tieneTipo = Columna(cnn, trx, tabla, "TipoMovimiento");
                bool tieneActivo = Columna(cnn, trx, tabla, "Activo");
                string concepto = tieneConcepto ? "m.Concepto" : "NULL";
                string tipo = tieneTipo ? "m.TipoMovimiento" : "NULL";
                // Rows with a NULL Activo count as active; if the column is missing, every row for
                // the sale is summed.
                string filtroActivo = tieneActivo
                    ? " AND ISNULL(m.Activo, 1) = 1"
                    : string.Empty;
                // The balance expression is shared with collections, so this figure matches
                // theirs; absent Concepto or TipoMovimiento columns reach it as literal NULL.
                string expSaldo = CobranzaSaldoCalculo.ExpresionSaldoSql(
                    concepto, tipo, "m.Monto");
                // UPDLOCK + HOLDLOCK: los renglones leídos quedan bloqueados
                // hasta el fin de la transacción, así dos cobros no leen el
                // mismo adeudo a la vez.
                using (var cmd = new SqlCommand(
                    "SELECT COUNT(*) AS Renglones, ISNULL(SUM(" + expSaldo + "), 0) AS Adeudo " +
                    "FROM dbo.[" + tabla.Replace("]", "]]") + "] m WITH (UPDLOCK, HOLDLOCK) " +
                    "WHERE m.IdVenta = @IdVenta" + filtroActivo,
                    cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (!rd.Read())
                        {
                            motivo = "el libro no contestó";
                            return null;
                        }
                        int renglones = rd.IsDBNull(0)
                            ? 0
                            : Convert.ToInt32(rd.GetValue(0),
                                              CultureInfo.InvariantCulture);
                        // Zero rows is reported as null, not as a zero balance, so a sale with no
                        // ledger entries is never mistaken for one that is paid off.
                        if (renglones == 0)
                        {
                            motivo = "esa venta no dejó asientos en el libro";
                            return null;
                        }
                        // Rounded to two decimals with halves away from zero, for example 10.005
                        // becomes 10.01 and -10.005 becomes -10.01.
                        return Math.Round(rd.IsDBNull(1)
                                ? 0m
                                : Convert.ToDecimal(rd.GetValue(1),
                                                    CultureInfo.InvariantCulture),
                            2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any database failure, including a lock timeout, becomes null with the message in
                // motivo; callers must not read null as "owes nothing".
                motivo = "no se pudo leer el libro (" + ex.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// Indica con COL_LENGTH si la columna existe en la tabla del
        /// esquema dbo.
        /// </summary>
        private static bool Columna(SqlConnection cnn, SqlTransaction trx,
                                    string tabla, string columna)
        {
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL " +
                "THEN 0 ELSE 1 END", cnn, trx))
            {
                // The table name gets the dbo prefix here, so the column check and the query both
                // look in the same schema.
                chk.Parameters.AddWithValue("@t", "dbo." + tabla);
                chk.Parameters.AddWithValue("@c", columna);
                object resultado = chk.ExecuteScalar();
                return resultado != null && Convert.ToInt32(resultado,
                    CultureInfo.InvariantCulture) == 1;
            }
        }
    }
}

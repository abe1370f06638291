/*
 * Consolidates financial statements across several razones by building one trial balance per razón
 * with ContabilidadService.ArmarBalanza and passing them, with the related-party account codes, to
 * C.Consolidar. The public overload opens its own connection with no transaction. The internal
 * overload reuses a caller's connection and optional transaction, so every query runs in that same
 * context. The related-party lookup checks the schema first, so it works whether or not the Rol
 * column and the CategoriaTiendaCuenta table exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using C = IxriZo.Core.Contabilidad.ConsolidacionContable;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Consolidación de estados financieros por razón social. La base
    /// <see cref="C"/> hace la consolidación; aquí reunimos las balanzas por-razón
    /// y las cuentas de partes relacionadas.
    /// </summary>
    public static class ConsolidacionService
    {
        public static Consolidacion Consolidar(
            IReadOnlyList<(int RazonId, string Nombre)> razones, int ejercicio,
            DateTime desde, DateTime hasta, CierreEnBalanza cierre = CierreEnBalanza.Excluir)
        {
            // The connection is disposed when this method returns, and a null transaction is
            // passed on to the internal overload.
            using var cnn = SqlConnectionFactory.OpenNew(archivo: @"C:\ixrizo-inst\IxriZo\Contabilidad\PresupuestosService.cs");
            return Consolidar(cnn, null, razones, ejercicio, desde, hasta, cierre);
        }

        // --- interna (con transacción) ---------------- //

        internal static Consolidacion Consolidar(SqlConnection cnn, SqlTransaction? trx,
            IReadOnlyList<(int RazonId, string Nombre)> razones, int ejercicio,
            DateTime desde, DateTime hasta, CierreEnBalanza cierre)
        {
            // Each balanza uses the same ejercicio, period and cierre and differs only by RazonId.
            // ToList builds them all now, in the order of razones, before the account lookup runs.
            var bz = razones.Select(r => new BalanzaDeRazon(r.RazonId, r.Nombre,
                ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, desde, hasta, cierre, r.RazonId))).ToList();
            var (dpr, apr) = CuentasPartesRelacionadas(cnn, trx);
            return C.Consolidar(bz, dpr, apr);
        }

        /// <summary>Códigos de cuenta con rol DEUDORES/ACREEDORES_PARTES_RELACIONADAS:
        /// •<c>CuentasContables.Rol</c>, •<c>CategoriaTiendaCuenta.Rol</c>.</summary>
        internal static (List<string> Deudoras, List<string> Acreedoras) CuentasPartesRelacionadas(
            SqlConnection cnn, SqlTransaction? trx)
        {
            var deu = new List<string>(); var acr = new List<string>();
            bool haProde = Col(cnn, trx, "CuentasContables", "Rol");
            bool haCat = Tabla(cnn, trx, "CategoriaTiendaCuenta");
            // If the Rol column is missing, this typed empty SELECT still yields two columns, so
            // the optional UNION stays valid and the result is simply empty.
            string sql =
                (haProde ? "SELECT Rol, Codigo FROM dbo.CuentasContables WHERE Rol IN (@d, @a)" : "SELECT CAST(NULL AS NVARCHAR(60)), CAST(NULL AS NVARCHAR(60)) WHERE 1 = 0") +
                (haCat ? " UNION SELECT Rol, Codigo FROM dbo.CategoriaTiendaCuenta WHERE Rol IN (@d, @a)" : "");
            using (var cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.Add("@d", SqlDbType.NVarChar, 60).Value = "DEUDORES_PARTES_RELACIONADAS";
                cmd.Parameters.Add("@a", SqlDbType.NVarChar, 60).Value = "ACREEDORES_PARTES_RELACIONADAS";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Rows with a null code are skipped, and blank codes are skipped after
                    // trimming.
                    if (rd.IsDBNull(1)) continue;
                    string cod = rd.GetString(1).Trim();
                    if (cod.Length == 0) continue;
                    // The WHERE clause admits only the two roles, so any row that is not the
                    // debtor role belongs to the creditor list.
                    if (rd.GetString(0) == "DEUDORES_PARTES_RELACIONADAS") deu.Add(cod); else acr.Add(cod);
                }
                // UNION removes only exact duplicates, so codes are merged again after trimming
                // and ignoring case; for example, "1105 " and "1105" become a single entry.
                return (deu.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        acr.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            }
        }

        private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            using var cmd = new SqlCommand($"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // COL_LENGTH is null when the column or table is missing, which gives 0 and therefore
            // false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            // OBJECT_ID with type 'U' matches only user tables, so a view with this name gives
            // false.
            using var cmd = new SqlCommand($"SELECT CASE WHEN OBJECT_ID('dbo.{tabla}','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}

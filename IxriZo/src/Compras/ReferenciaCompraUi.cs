using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>La pantallita semáforo y la opción de la central.</summary>
    internal static class ReferenciaCompraUi
    {
        /// <summary>Opción que exige el número de factura del proveedor.</summary>
        public const string ClaveExigeReferencia = "COMPRAS_EXIGE_REFERENCIA";

        public static bool ExigeReferencia()
        {
            try
            {
                // A null setting and surrounding spaces both count as empty, which means the
                // option is off.
                string v = (new ConfigService().Get(ClaveExigeReferencia) ?? string.Empty).Trim();
                // Only "1" or "true" in any case turns the option on; values like "si" do not.
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Solo detiene si la opción está puesta y la referencia no se acepta.
        /// </summary>
        public static bool RevisarExigencia(IWin32Window owner, string referencia)
        {
            try
            {
                // With the option off, any reference passes, even an empty one.
                if (!ExigeReferencia()) return true;

                var dictamen = ReferenciaCompra.Revisar(referencia);
                if (dictamen.Acepta) return true;

                XtraMessageBox.Show(owner,
                    dictamen.Motivo,
                    "Número de factura del proveedor",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                // False stops the save; the user has already seen the reason from the check.
                return false;
            }
            catch (Exception ex) { AppLogger.Warn("[ReferenciaCompra] " + ex.Message); return true; }
        }

        /// <summary>
        /// Antes de meter la compra a inventario, por si la misma factura ya se había
        /// capturado. Devuelve si se sigue con el registro.
        /// </summary>
        public static bool ConfirmarSiNoEstaCapturada(IWin32Window owner, int idProveedor, string referencia, DateTime fecha, decimal total)
        {
            try
            {
                var dictamen = Dictaminar(idProveedor, referencia, fecha, total);
                // A null verdict (no supplier, or no Referencia column) lets the purchase through
                // without asking.
                if (dictamen is null || !dictamen.Value.Preguntar) return true;   // no se ve ninguna: vas

                // Only an exact duplicate gets the stronger title; any other verdict that asks is
                // shown as similar.
                bool yaEsta = dictamen.Value.Veredicto == VeredictoCompra.Duplicada;
                var resp = XtraMessageBox.Show(owner,
                    dictamen.Value.Motivo + Environment.NewLine + Environment.NewLine +
                    "¿Registrarla de todos modos?",
                    yaEsta ? "Esta factura ya está capturada" : "Compra parecida a otra",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);  // por defecto, No
                // Closing the box or pressing Enter leaves No, so the purchase is recorded only on
                // an explicit Yes.
                return resp == System.Windows.Forms.DialogResult.Yes;
            }
            catch (Exception ex)
            {
                // Si esto falla, que registren: el guardado no debe enredarse por
                // una pantallita auxiliar.
                AppLogger.Warn("[CompraDuplicada] " + ex.Message);
                // Any failure while checking lets the save go on; the problem only reaches the
                // log.
                return true;
            }
        }

        /// <summary>
        /// Lo que dice el dictamen, sin hablar de pantallas. Null si no hay con qué revisar.
        /// </summary>
        internal static DictamenCompra? Dictaminar(int idProveedor, string referencia,
                                                   DateTime fecha, decimal total)
        {
            // Without a supplier there is nothing to compare against, so no verdict is returned.
            if (idProveedor <= 0) return null;

            var previas = new System.Collections.Generic.List<CompraRegistrada>();
            using (var cnn = SqlConnectionFactory.OpenNew("Dictaminar"))
            {
                bool hayRef     = ColumnaExisteCompras(cnn, "Referencia");
                bool hayCancel  = ColumnaExisteCompras(cnn, "Cancelada");
                bool hayEstatus = ColumnaExisteCompras(cnn, "Estatus");
                // The column checks let this run on databases whose Compras table lacks these
                // columns.
                if (!hayRef) return null;   // sin la columna no hay con qué comparar

                // Cancellation comes from the Cancelada flag if present, otherwise from Estatus =
                // 'Cancelada', otherwise every row counts as not cancelled.
                string colCancel = hayCancel ? "ISNULL(c.Cancelada, 0)"
                                  : hayEstatus ? "CASE WHEN ISNULL(c.Estatus,'') = N'Cancelada' THEN 1 ELSE 0 END" : "0";

                // Only the supplier's 200 most recent purchases are compared; older ones cannot be
                // flagged.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 200 c.IdCompra, ISNULL(c.Folio,''), ISNULL(c.Referencia,''), c.Fecha, ISNULL(c.Total,0), "
                    + colCancel + " FROM dbo.Compras c WHERE c.IdProveedor = @p ORDER BY c.Fecha DESC", cnn))
                {
                    cmd.Parameters.AddWithValue("@p", idProveedor);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // The reference to compare is built from both the folio and the stored
                        // reference by DeLaCompra.
                        string folio = r.GetString(1);
                        previas.Add(new CompraRegistrada(
                            r.GetInt32(0),
                            folio,
                            ReferenciaCompra.DeLaCompra(folio, r.GetString(2)),
                            r.IsDBNull(3) ? default : r.GetDateTime(3),
                            r.IsDBNull(4) ? 0m : r.GetDecimal(4),
                            Convert.ToInt32(r.GetValue(5)) == 1));
                    }
                }
            }

            return CompraDuplicada.Revisar(referencia, fecha, total, previas);
        }

        private static bool ColumnaExisteCompras(SqlConnection cnn, string col)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Compras', @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@c", col);
                // A failed lookup reports the column as missing, so callers fall back instead of
                // failing.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}

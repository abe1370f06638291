using System;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Diagnóstico de consultas parametrizadas: imprime el DECLARE con los valores REALES y el SQL,
    /// para reproducirlo tal cual en SSMS cuando falla con "falta escalar de la variable".
    /// </summary>
    internal static class ConsultaSqlDiag
    {
        /// <summary>Rellena un DataTable; si falla, registra qué se ejecutó y con qué parámetros.</summary>
        public static DataTable Llenar(this SqlCommand cmd, string origen)
        {
            var dt = new DataTable();
            try
            {
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
            catch (Exception ex)
            {
                Registrar(origen, cmd, ex);
                // Rethrowing with a bare throw keeps the original stack trace, so callers still
                // see the failure after it has been logged.
                throw;
            }
        }

        public static void Registrar(string origen, SqlCommand cmd, Exception ex)
        {
            // Logging must never throw, or it would replace the query exception that Llenar
            // rethrows and that Mostrar reports.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"[{origen}] La consulta falló: {ex.Message}");

                // With a null command, only the origin and the exception message are logged.
                if (cmd != null)
                {
                    if (cmd.Parameters.Count > 0)
                    {
                        sb.AppendLine("── Parámetros ──");
                        foreach (SqlParameter p in cmd.Parameters)
                        {
                            // A parameter with a null Value is written as NULL, the same as
                            // DBNull.
                            var v = p.Value ?? DBNull.Value;
                            // Numbers use the invariant culture, so 12.5 prints as 12.5 rather
                            // than 12,5 and the DECLARE parses in SQL.
                            string lit = v == DBNull.Value ? "NULL"
                                : (v is string || v is DateTime ? $"'{v}'" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "NULL");
                            sb.AppendLine($"DECLARE {p.ParameterName} {p.SqlDbType} = {lit};");
                        }
                    }
                    sb.AppendLine("── SQL generado ──");
                    sb.AppendLine(cmd.CommandText);
                }

                AppLogger.Error(sb.ToString(), null);
            }
            catch { }
        }

        /// <summary>Registra y muestra el error al usuario indicándole dónde quedó el detalle.</summary>
        public static void Mostrar(System.Windows.Forms.IWin32Window owner, string origen, SqlCommand cmd, Exception ex, string titulo = "Error")
        {
            // The entry is logged before the dialog opens, so it is already there when the user
            // looks for it.
            Registrar(origen, cmd, ex);

            string ruta;
            // If the log folder cannot be read, a fixed path is shown so the message still
            // appears.
            try { ruta = AppLogger.Carpeta; } catch { ruta = @"%AppData%\IxriZo\logs"; }

            DevExpress.XtraEditors.XtraMessageBox.Show(owner,
                $"Error al consultar: {ex.Message}\n\n" +
                $"El detalle de la consulta quedó en la bitácora:\n{ruta}",
                titulo, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}

/*
 * Lets the cashier attach a note to the focused detail row and prepares that note for reading and
 * saving. The note lives in the ObservacionLinea column of dtDetalle and is cut to 300 characters
 * both when captured and when saved, and an empty note becomes DBNull.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using DevExpress.Skins;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        private void CapturarObservacionPartida()
        {
            try
            {
                // If the detail table has no ObservacionLinea column, capture returns silently
                // without prompting.
                if (dtDetalle == null || !dtDetalle.Columns.Contains("ObservacionLinea")) return;
                int fila = gridViewDetalle?.FocusedRowHandle ?? -1;
                if (fila < 0)
                {
                    XtraMessageBox.Show("Elija primero la partida a la que le quiere poner la observación.",
                        "Observación de la partida", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var row = gridViewDetalle.GetDataRow(fila);
                if (row == null) return;

                string articulo = row.Table.Columns.Contains("Descripcion") && row["Descripcion"] != DBNull.Value
                    ? Convert.ToString(row["Descripcion"]) : "";
                string actual = row["ObservacionLinea"] == DBNull.Value ? "" : Convert.ToString(row["ObservacionLinea"]);

                string nueva = PedirObservacion(articulo, actual);
                // A null result leaves the row untouched, while an empty string clears the note.
                if (nueva == null) return;
                // Capture does not trim, so a 350-character entry keeps its first 300 characters,
                // surrounding spaces included.
                row["ObservacionLinea"] = nueva.Length == 0 ? (object)DBNull.Value
                    : (nueva.Length > 300 ? nueva.Substring(0, 300) : nueva);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level, and the row keeps whatever value it
                // already had.
                AppLogger.Debug("[VentasFrm.ObservacionPartida] " + ex.Message);
            }
        }

        /// <summary>
        /// La observación de la partida tal como quedó en la fila (null si no hay).
        /// </summary>
        private static string ObservacionDe(DataRow row)
        {
            if (!row.Table.Columns.Contains("ObservacionLinea") || row["ObservacionLinea"] == DBNull.Value) return null;
            return Convert.ToString(row["ObservacionLinea"]);
        }

        /// <summary>
        /// Lo que entra a la transacción como observación de partida (recortado al ancho
        /// de la columna). DBNull cuando viene vacía.
        /// </summary>
        private static object ObservacionParaGuardar(string observacion)
        {
            // Trimming comes before the empty check, so a note of only spaces is saved as DBNull
            // rather than as blanks.
            string o = (observacion ?? string.Empty).Trim();
            if (o.Length == 0) return DBNull.Value;
            return o.Length > 300 ? o.Substring(0, 300) : o;
        }
    }
}

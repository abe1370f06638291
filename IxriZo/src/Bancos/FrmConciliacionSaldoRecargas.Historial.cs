/*
 * Shows a saved recharge-balance reconciliation in full when a row of the history grid is
 * double-clicked. The saved record is read by its number and rebuilt into a ResultadoConciliacion,
 * which Mostrar displays. Any failure is logged and reported with a warning instead of being
 * thrown.
 */
using System;
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    public partial class FrmConciliacionSaldoRecargas
    {
        /// <summary>Doble clic en el historial: muestra completa la conciliación guardada.</summary>
        private void VistaHistorial_DoubleClick(object? sender, EventArgs e)
        {
            // Does nothing when no row is focused or the row has no number, so a blank or
            // half-filled row cannot reach the service.
            if (_vistaHistorial.GetFocusedDataRow() is not DataRow fila || fila["Numero"] is DBNull) return;
            try
            {
                var g = ConciliacionSaldoRecargasService.LeerGuardada(Convert.ToInt32(fila["Numero"]));
                // A null from LeerGuardada means nothing is found, and the form stays as it is
                // with no message.
                if (g is null) return;
                // The expected balance comes from the grid row, not from the saved record, and
                // DBNull becomes null.
                decimal? esperado = fila["SaldoEsperado"] is DBNull ? null : Convert.ToDecimal(fila["SaldoEsperado"]);
                Mostrar(new ResultadoConciliacion(g.Renglones, esperado, g.Diferencia, g.Concluyente, g.Conclusion, g.AjusteSugerido),
                    g.IdConciliacion, g.EsLaUltima, g.IdPolizaPreliminar.HasValue);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[ConciliacionSaldoRecargas] ver guardada: " + ex.Message, ex);
                XtraMessageBox.Show(this, "No se pudo leer la conciliación guardada.", Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}

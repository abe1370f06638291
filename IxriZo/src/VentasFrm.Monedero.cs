using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Skins;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Helpers;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        private void MostrarSaldoMonederoCliente(int idCliente)
        {
            if (_lblSaldoMonederoCliente == null) return;

            try
            {
                // Anonymous or non-existent customers have no voucher to show, so the label is
                // hidden.
                if (idCliente <= 0 || IxriZo.Clientes.ClienteMostrador.EsAnonimo(idCliente))
                {
                    _lblSaldoMonederoCliente.Visible = false;
                    return;
                }

                string aviso = IxriZo.Core.Clientes.SaldoMonederoCliente.Aviso(PlanSaldoMonedero(idCliente));
                _lblSaldoMonederoCliente.Text = aviso;
                // An empty notice hides the label instead of showing it blank.
                _lblSaldoMonederoCliente.Visible = aviso.Length > 0;
            }
            catch (Exception ex)
            {
                // A query error only hides the balance. It never blocks the sale.
                _lblSaldoMonederoCliente.Visible = false;
                AppLogger.Debug("[VentasFrm.MostrarSaldoMonederoCliente] " + ex.Message);
            }
        }

        /// <summary>
        /// Los monederos del cliente, en la forma de lo que decide el corte.
        /// </summary>
        private static IxriZo.Core.Clientes.SaldoMonederoPlan PlanSaldoMonedero(
            int idCliente, decimal porCobrar = -1)
        {
            // When the service is unavailable, the plan receives null instead of an empty list, so
            // it can tell "not available" apart from "has no vouchers".
            var lista = IxriZo.Clientes.MonederoService.BuscarPorCliente(idCliente, out bool noDisponible);
            if (noDisponible)
                return IxriZo.Core.Clientes.SaldoMonederoCliente.Planear(null, porCobrar);

            return IxriZo.Core.Clientes.SaldoMonederoCliente.Planear(lista.Select(m =>
                new IxriZo.Core.Clientes.MonederoDelCliente(m.IdMonedero, m.Codigo, m.Saldo, m.Activo)), porCobrar);
        }

        /// <summary>
        /// Cuando se captura una forma de pago que es MONEDERO, hay que pedir el
        /// código del vale y dejar asentado el saldo que se va a usar.
        /// </summary>
        private void ProcesarMonederoPorSeleccion(int rowHandle)
        {
            // This flag prevents reentry. Writing Monto and the hidden columns can trigger grid
            // events that call this method again.
            if (_procesandoMonedero) return;
            if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count) return;

            try
            {
                var row = dtPagos.Rows[rowHandle];
                if (row.RowState == DataRowState.Deleted) return;

                var idsMonedero = ObtenerFormasMonedero();
                int idForma = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                // The columns are created before any of them is read, so the reads and clears
                // never fail because a column is missing.
                AsegurarColumnasMonedero();

                // Esta forma NO es monedero: se limpia la marca.
                if (!idsMonedero.Contains(idForma))
                {
                    LimpiarMarcasMonedero(row);
                    return;
                }

                decimal monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                if (monto <= 0m) return;

                // Ya tiene el vale y el importe no se pasó de su saldo: ni se toca.
                int idMonederoActual = LeerEnteroColumna(row, ColMonederoId);
                decimal topeActual = LeerDecimalColumna(row, ColMonederoTope);
                // When the row already has a voucher and the amount, plus what other rows set aside
                // from the same voucher, fits within the recorded cap, it is not asked for again. If
                // it goes over the cap, the voucher is validated again.
                if (idMonederoActual > 0 && monto + ApartadoEnOtrosPagos(row, idMonederoActual) <= topeActual) return;

                _procesandoMonedero = true;
                try
                {
                    // El vale se busca POR CLIENTE para que no se cuelen los de otras cuentas
                    // desde la consulta; en un ticket anónimo se busca en todos.
                    int idClienteVale = _clienteIdSeleccionado > 0 && !ClienteMostrador.EsAnonimo(_clienteIdSeleccionado)
                        ? _clienteIdSeleccionado : 0;
                    decimal faltante = FaltantePago(rowHandle);
                    string codigoActual = LeerTextoColumna(row, ColMonederoCodigo);

                    // Se lee el vale con lo que falta por cobrar y el importe capturado.
                    using var frm = new FrmPagoConVale(idClienteVale, faltante, "Por cobrar del ticket:",
                        string.IsNullOrWhiteSpace(codigoActual) ? null : codigoActual, monto);
                    // On cancelling, the amount is set to 0 so an uncaptured voucher payment is
                    // not left behind.
                    if (frm.ShowDialog(this) != DialogResult.OK || frm.Vale is not { } vale)
                    {
                        LimpiarMarcasMonedero(row);
                        row["Monto"] = 0m;
                        return;
                    }

                    // El vale se puede repetir en varios pagos; lo ya apartado para otros se resta de su saldo.
                    decimal apartadoEnOtros = 0m;
                    // The same voucher can appear in several payment rows. For example, with a
                    // balance of 100 and 70 already set aside in another row, this row accepts at
                    // most 30.
                    foreach (DataRow r in dtPagos.Rows)
                    {
                        if (ReferenceEquals(r, row)) continue;
                        if (r.RowState == DataRowState.Deleted) continue;
                        if (LeerEnteroColumna(r, ColMonederoId) != vale.IdMonedero) continue;
                        apartadoEnOtros += r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]);
                    }

                    if (frm.Monto + apartadoEnOtros > vale.Saldo)
                    {
                        // El vale no alcanza para este renglón más lo ya apartado: se deshace la captura.
                        XtraMessageBox.Show(
                            $"El vale {vale.Codigo} tiene {vale.Saldo:C2} y este ticket ya aplicó {apartadoEnOtros:C2} de él en otro pago: " +
                            $"quedan {Math.Max(0m, vale.Saldo - apartadoEnOtros):C2}. Capture ese importe como máximo o cobre el resto con " +
                            "otra forma de pago.",
                            "Pago con vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        LimpiarMarcasMonedero(row);
                        row["Monto"] = 0m;
                        return;
                    }

                    row["Monto"] = frm.Monto;
                    row[ColMonederoId] = vale.IdMonedero;
                    row[ColMonederoCodigo] = vale.Codigo;
                    // The balance is saved as the cap, so later edits that keep this voucher's
                    // rows within that amount do not reopen the dialog.
                    row[ColMonederoTope] = vale.Saldo;
                }
                finally
                {
                    // The flag is released before ActualizarTotales, so the recalculation can
                    // process payments again.
                    _procesandoMonedero = false;
                }

                ActualizarTotales();
            }
            catch (Exception ex)
            {
                // This repeats the release in case the failure happened outside the inner try.
                _procesandoMonedero = false;
                AppLogger.Error("[Monedero] error al capturar el pago con vale", ex);
                XtraMessageBox.Show("No se pudo capturar el pago con vale.\n\n" + ex.Message,
                    "Monedero", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Antes de cobrar: cada pago con forma de monedero debe traer su vale. Si falta, se pide;
        /// si aun así no se captura, la venta no sigue.
        /// </summary>
        private bool AsegurarValesCapturados()
        {
            var idsMonedero = ObtenerFormasMonedero();
            // With no voucher payment methods in the catalog, or if the catalog lookup failed,
            // there is nothing to require.
            if (idsMonedero.Count == 0) return true;

            AsegurarColumnasMonedero();
            for (int i = 0; i < dtPagos.Rows.Count; i++)
            {
                DataRow row = dtPagos.Rows[i];
                if (row.RowState == DataRowState.Deleted) continue;

                int idForma = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                if (!idsMonedero.Contains(idForma)) continue;

                decimal monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                if (monto <= 0m || LeerEnteroColumna(row, ColMonederoId) > 0) continue;

                ProcesarMonederoPorSeleccion(i);

                // The amount is read again because the dialog may have set it to 0 or changed it.
                monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                if (monto > 0m && LeerEnteroColumna(row, ColMonederoId) <= 0)
                {
                    XtraMessageBox.Show(
                        $"El pago de {monto:C2} con «{LeerTextoColumna(row, "FormaPago")}» no tiene vale capturado.\n\n" +
                        "Sin el código no hay saldo que descontar: la venta quedaría cobrada con un vale que nadie usó, y ese mismo vale se podría volver a gastar.\n\nCapture el código en ese renglón, o cámbielo por otra forma de pago.",
                        "Falta el vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Descuenta de cada vale lo que se cobró con él, dentro de la transacción de la venta.
        /// Un pago con forma de monedero que no trae vale detiene la venta.
        /// </summary>
        private void ConsumirMonederosEnTrx(SqlTransaction trx, int idVenta)
        {
            if (!dtPagos.Columns.Contains(ColMonederoId)) return;

            var idsMonedero = ObtenerFormasMonedero();
            foreach (DataRow row in dtPagos.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                int idMonedero = LeerEnteroColumna(row, ColMonederoId);
                decimal monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);

                // A row without a voucher is allowed only if its payment method is not a voucher
                // method, or if its amount is 0.
                if (idMonedero <= 0)
                {
                    // Se cobró con una forma de MONEDERO y NO se ligó el vale: ningún saldo se puede
                    // descontar de una tarjeta que no se sabe cuál es. Sin validar aquí, el cobro salía con
                    // el vale intacto y el mismo saldo se podía gastar en la siguiente venta.
                    int formaSinVale = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                    // The exception aborts the caller's transaction, so the sale is not recorded
                    // without debiting the voucher.
                    if (monto > 0m && idsMonedero.Contains(formaSinVale))
                        throw new InvalidOperationException(
                            $"El pago de {monto:C2} con «{LeerTextoColumna(row, "FormaPago")}» no trae el " +
                            "código del vale, así que no hay saldo que descontar. Captúrelo en el renglón del pago o use otra forma de pago.");
                    continue;
                }
                if (monto <= 0m) continue;

                string codigo = LeerTextoColumna(row, ColMonederoCodigo);
                // The debit uses the same transaction as the sale, so if the sale fails, the
                // balance is not affected either.
                IxriZo.Clientes.MonederoService.Consumir(
                    idMonedero, monto, idVenta, Program.UsuarioActual?.IdUsuario, codigo,
                    $"Pago de la venta {idVenta}", trx);
            }
        }

        /// <summary>
        /// Los IdFormaPago que están marcados como monedero en el catálogo de formas de pago.
        /// Si la columna no existe en la base todavía, no hay nada que descontar y se regresa vacío.
        /// </summary>
        private static HashSet<int> ObtenerFormasMonedero()
        {
            var set = new HashSet<int>();
            // Any error returns an empty set. Callers then treat every payment as a non-voucher
            // payment.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerFormasMonedero), @"C:\ixrizo-inst\IxriZo\VentasFrm.Monedero.cs");
                // The query checks both catalog table names and the EsMonedero column. If neither
                // exists, it returns no rows.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','EsMonedero') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasPago WHERE ISNULL(EsMonedero,0)=1
ELSE IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasDePago','EsMonedero') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasDePago WHERE ISNULL(EsMonedero,0)=1", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) set.Add(Convert.ToInt32(rd[0]));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Monedero] formas: " + ex.Message);
            }
            return set;
        }

        /// <summary>
        /// Agrega a los pagos las columnas ocultas del vale (MonederoId/Codigo/Tope).
        /// </summary>
        private void AsegurarColumnasMonedero()
        {
            void Asegurar(string nombre, Type tipo)
            {
                if (!dtPagos.Columns.Contains(nombre))
                    dtPagos.Columns.Add(nombre, tipo);
                try
                {
                    // The grid column is hidden only if it exists. If the grid has not generated
                    // it yet, the failure is ignored.
                    if (gridViewPagos.Columns[nombre] != null)
                        gridViewPagos.Columns[nombre].Visible = false;
                }
                catch { /* todavía no existe la columna en la grid: no estorba */ }
            }

            Asegurar(ColMonederoId, typeof(int));
            Asegurar(ColMonederoCodigo, typeof(string));
            Asegurar(ColMonederoTope, typeof(decimal));
        }

        private decimal ApartadoEnOtrosPagos(DataRow row, int idMonedero)
        {
            decimal total = 0m;
            foreach (DataRow r in dtPagos.Rows)
            {
                if (ReferenceEquals(r, row)) continue;
                if (r.RowState == DataRowState.Deleted) continue;
                if (LeerEnteroColumna(r, ColMonederoId) != idMonedero) continue;
                total += r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]);
            }
            return total;
        }

        private static void LimpiarMarcasMonedero(DataRow row)
        {
            foreach (string col in new[] { ColMonederoId, ColMonederoCodigo, ColMonederoTope })
            {
                try
                {
                    if (row.Table.Columns.Contains(col)) row[col] = DBNull.Value;
                }
                catch { }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using Microsoft.Data.SqlClient;

using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Security;
using IxriZo.Trazabilidad;

namespace IxriZo
{
    /// <summary>
    /// El lote caducado en la nota de venta: el cajero acepta venderlo y la
    /// venta queda firmada como hecha con producto caducado.
    /// </summary>
    /// <remarks>
    /// Un artículo puede venir en varias partidas PEPS del mismo documento: lo que
    /// ya reservaron esas otras partidas no se puede contar como vigente para ésta.
    /// </remarks>
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// La normal de las ventas: pide la autorización ANTES de tocar el
        /// documento y actualiza la partida. Devuelve si la partida queda
        /// (íntegra o recortada a lo vigente).
        /// </summary>
        private bool RevisarLoteCaducadoPeps(int idArticulo, string descripcion, ref decimal cantidad)
        {
            // The capture state is reset on every call, so an earlier article's authorization is
            // never carried into this line, even when the quantity is zero and the method returns
            // early.
            IniciarCapturaLoteCaducado(idArticulo);
            if (cantidad <= 0m) return true;

            try
            {
                var svc = new TrazabilidadService();
                // La consulta corre en otro hilo y aquí se espera su resultado.
                List<Lote> lotesLibres = Task.Run(() => svc.ObtenerLotesActivosAsync(idArticulo)).GetAwaiter().GetResult()
                                         ?? new List<Lote>();
                // With no active lots there is nothing to check, and the line goes through
                // unchanged.
                if (lotesLibres.Count == 0) return true;

                // Lo que YA va al cliente de ese artículo por otras partidas: cuenta como
                // demanda que NO está disponible.
                decimal yaEnDocumento = 0m;
                decimal yaCaducadoAutorizado = 0m;
                // Only PEPS lines of the same article count here, and deleted rows are skipped.
                // Their quantity is stock already promised, and their recorded expired quantity is
                // authorization already granted, so both are passed to the plan.
                foreach (DataRow r in dtDetalle.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (r["ArticuloId"] == DBNull.Value || Convert.ToInt32(r["ArticuloId"]) != idArticulo) continue;
                    if (!dtDetalle.Columns.Contains("LotePeps") || r["LotePeps"] == DBNull.Value
                        || !Convert.ToBoolean(r["LotePeps"])) continue;

                    yaEnDocumento += r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    yaCaducadoAutorizado += AutorizacionCaducadoDeFila(r).Cantidad;
                }

                DateTime hoy = HorarioSistema.Ahora();

                var lotes = lotesLibres
                    .Select(l => new LoteParaSalida(l.IdLote, l.NumeroLote, l.FechaCaducidad, l.Estado, l.CantidadActual))
                    .ToList();

                // El plan con lo ya documentado más esta partida, y el de lo ya documentado solo.
                var planVigentes = LoteCaducado.Planear(
                    lotes, yaEnDocumento + cantidad, hoy, TipoSalidaLote.Venta, yaCaducadoAutorizado);
                // Planning with and without this line lets the difference isolate the expired
                // stock this line adds. For example, if 10 of the total 15 comes up as expired and
                // 4 came up expired before, then this line contributes 6, capped at its own
                // quantity.
                var planPrevio = LoteCaducado.Planear(
                    lotes, yaEnDocumento, hoy, TipoSalidaLote.Venta, yaCaducadoAutorizado);

                decimal caducado = Math.Min(cantidad, Math.Max(0m, planVigentes.CaducadoSinTomar - planPrevio.CaducadoSinTomar));
                // The tolerance of 0.00005 absorbs decimal rounding left over from the plan
                // subtraction, so a remainder that small is treated as zero.
                if (caducado <= 0.00005m) return true;

                // Para el aviso, "lo vigente" es lo que el cajero está vendiendo AHORA, no
                // lo que además cubre lo que ya había en la mano.
                var planAviso = planVigentes with
                {
                    Requerido = cantidad,
                    DeVigentes = Math.Max(0m, planVigentes.DeVigentes - planPrevio.DeVigentes),
                    CaducadoSinTomar = caducado
                };

                // Only the lots that are actually expired today are listed in the question and in
                // the authorization text.
                var vencidos = lotes
                    .Where(l => LoteCaducado.EstaCaducado(l.FechaCaducidad, l.Estado, hoy)).ToList();

                // The default button is No, so pressing Enter without thinking does not sell
                // expired stock.
                bool vender = System.Windows.Forms.DialogResult.Yes == XtraMessageBox.Show(this,
                    LoteCaducado.PreguntaCaducado(descripcion, planAviso, vencidos, hoy),
                    "Lote vencido",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);

                if (vender)
                {
                    string detalle = LoteCaducado.DescripcionAutorizacion(
                        descripcion, caducado, vencidos, TipoSalidaLote.Venta, hoy);

                    var (permitido, idAutoriza) =
                        RoleGuard.RequirePermissionConAutorizante(this, "FUNC_TRZ_LOTE_CADUCADO", detalle);
                    if (permitido)
                    {
                        // The authorizer falls back to the current user, then to 0. The tuple
                        // stays pending until MarcarLoteCaducadoEnFila copies it into the row.
                        _caducadoCapturaPeps = (idAutoriza ?? Program.UsuarioActual?.IdUsuario ?? 0, caducado);
                        return true;
                    }
                }

                // Negó la autorización, o no la puede pedir. Lo que hay son sólo vencidos:
                // no hay nada que vender.
                decimal vigente = cantidad - caducado;
                if (vigente <= 0.00005m)
                {
                    XtraMessageBox.Show(this,
                        "«" + descripcion + "» no se agregó: lo que hay es de lotes vencidos y su venta no se autorizó.\r\n\r\n" +
                        "Dé de baja el vencido con una merma y capture la entrada de un lote vigente, o corrija la fecha del lote si se capturó mal.",
                        "Lote vencido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // The quantity is passed by ref, so the caller receives the trimmed quantity.
                cantidad = vigente;
                XtraMessageBox.Show(this,
                    $"La partida de «{descripcion}» queda en {vigente:#,##0.####}: lo que cubren los lotes vigentes.",
                    "Lote vencido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed lot query, lets the line pass with no
                // authorization recorded.
                AppLogger.Warn($"[VentasFrm] revisión de lote vencido del artículo {idArticulo}: {ex.Message}", ex);
                // La revisión de caducidad es un extra: si no pudo correr, la venta no
                // se detiene por eso.
                return true;
            }
        }

        /// <summary>
        /// Marca en la fila la autorización de venta de lote vencido que se capturó
        /// para el artículo (la de la salida PEPS o la del lote elegido).
        /// </summary>
        private void MarcarLoteCaducadoEnFila(DataRow fila, int idArticulo, int idLote, bool peps)
        {
            // In tables without these columns nothing is recorded, and the reads later return 0/0.
            if (!fila.Table.Columns.Contains(ColLoteCaducadoAut) || !fila.Table.Columns.Contains(ColLoteCaducadoCant))
                return;

            int idAutoriza = 0;
            decimal cantidadVendida = 0m;

            // The capture applies only if it belongs to this same article. Otherwise the row is
            // marked as 0/0, which also clears any earlier mark.
            if (idArticulo > 0 && idArticulo == _caducadoCapturaArticulo)
            {
                if (peps)
                {
                    var (us, qty) = _caducadoCapturaPeps;
                    idAutoriza = us;
                    cantidadVendida = qty;
                }
                else if (idLote > 0 && _caducadoCapturaPorLote.TryGetValue(idLote, out int quien))
                {
                    idAutoriza = quien;
                    // For a chosen lot, the authorization covers the row's whole quantity, not a
                    // computed expired portion.
                    cantidadVendida = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                }
            }

            fila[ColLoteCaducadoAut] = idAutoriza;
            fila[ColLoteCaducadoCant] = cantidadVendida;
        }

        /// <summary>
        /// Lee de la fila la autorización para vender los lotes vencidos (id y
        /// cantidad). Si las columnas no están o no hay nada, devuelve 0/0.
        /// </summary>
        private static (int IdAutoriza, decimal Cantidad) AutorizacionCaducadoDeFila(DataRow r)
        {
            int idAut = r.Table.Columns.Contains(ColLoteCaducadoAut) && r[ColLoteCaducadoAut] != DBNull.Value
                ? Convert.ToInt32(r[ColLoteCaducadoAut]) : 0;
            decimal cant = r.Table.Columns.Contains(ColLoteCaducadoCant) && r[ColLoteCaducadoCant] != DBNull.Value
                ? Convert.ToDecimal(r[ColLoteCaducadoCant]) : 0m;
            return (idAut, cant);
        }

        /// <summary>
        /// El lote que se está capturando ya está vencido: la entrada se autoriza
        /// o NO se agrega. Devuelve FALSE cuando la
        /// partida se tiene que cancelar. <paramref name="idAutoriza"/> se queda
        /// en 0 cuando no hubo vencido.
        /// </summary>
        private bool AutorizarLoteCapturadoVencido(string descripcion, decimal cantidad,
            string numeroLote, DateTime? fechaCaducidad, out int idAutoriza)
        {
            idAutoriza = 0;

            DateTime hoy = HorarioSistema.Ahora();
            // A null state is passed here, so only the entered expiry date decides whether the lot
            // is expired.
            if (!LoteCaducado.EstaCaducado(fechaCaducidad, null, hoy))
                return true;

            string detalle = LoteCaducado.DescripcionAutorizacion(
                descripcion, cantidad, numeroLote, fechaCaducidad, null, TipoSalidaLote.Venta, hoy);

            var ventana = XtraMessageBox.Show(this,
                "La caducidad capturada ya pasó: " + detalle + ".\r\n\r\n" +
                "Sí: se pide la autorización de un supervisor (FUNC_TRZ_LOTE_CADUCADO).\r\n" +
                "No: la partida no se agrega; vuelva a capturar el lote con su fecha correcta.",
                "Lote vencido",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

            // Any answer other than Yes cancels the line, and idAutoriza stays 0.
            if (ventana != DialogResult.Yes) return false;

            var (permitido, autoriza) =
                RoleGuard.RequirePermissionConAutorizante(this, "FUNC_TRZ_LOTE_CADUCADO", detalle);
            if (!permitido) return false;

            idAutoriza = autoriza ?? Program.UsuarioActual?.IdUsuario ?? 0;
            return true;
        }

        /// <summary>
        /// Registra la salida del lote que el cajero eligió, en lugar de la salida PEPS.
        /// (<paramref name="idAutoriza"/> en 0 cuando no hubo autorización de vencido:
        /// si el lote resulta vencido, se deja un aviso.)
        /// </summary>
        private static void SalidaLoteElegidoDeVenta(TrazabilidadService svc, SqlConnection cnn, SqlTransaction? trx,
            int idLote, decimal cantidad, int idAutoriza, int idVenta, string usuario, List<string> avisos)
        {
            // Caducidad y número de lote ANTES de la baja.
            var anterior = idAutoriza > 0 ? null : svc.LeerLoteBasico(cnn, trx, idLote);

            // When there is an authorization the prior read is skipped, because the exit is
            // already approved and there is nothing to warn about.
            svc.RegistrarSalidaLote(cnn, trx, new SalidaLoteDto
            {
                IdLote = idLote,
                Cantidad = cantidad,
                TipoDocumento = "VENTA",
                IdDocumento = idVenta,
                Observaciones = "Salida por nota de venta",
                Usuario = usuario,
                IdUsuarioAutoriza = idAutoriza > 0 ? idAutoriza : null
            });

            // La baja se asentó; lo que se avisa es
            // que salió con la fecha vencida, para que la venta se pueda identificar.
            var hoy = HorarioSistema.Ahora();
            // The lot is read before the exit, because its data after the exit might not reflect
            // its state at the moment of the sale.
            if (anterior is { } a && LoteCaducado.EstaCaducado(a.FechaCaducidad, a.Estado, hoy))
                avisos.Add(LoteCaducado.AvisoCaducadoSinAutorizacion(a.NombreArticulo, a.NumeroLote, cantidad, a.FechaCaducidad, a.Estado, hoy));
        }

        /// <summary>
        /// La salida PEPS de una partida. Avisa cuando quedó vencido sin tomar o cuando
        /// los lotes no cubrieron la cantidad.
        /// </summary>
        private static void SalidaPepsDeVenta(TrazabilidadService svc, SqlConnection cnn, SqlTransaction? trx,
            int idArticulo, decimal cantidad, int idAutoriza, decimal cantidadAutorizada, int idVenta, string usuario,
            List<string> avisos)
        {
            var r = svc.RegistrarSalidaPeps(cnn, trx, idArticulo, cantidad, "VENTA", idVenta, usuario,
                null, TipoSalidaLote.Venta, cantidadAutorizada,
                idAutoriza > 0 ? idAutoriza : null);

            // The expired-stock warning takes precedence. The not-covered warning is added only
            // when there is no expired stock left untaken.
            if (r.CaducadoSinTomar > 0.00005m)
                avisos.Add(LoteCaducado.AvisoCaducadoSinTomar(idArticulo,
                    ExistenciaSalidaService.Nombre(cnn, trx, idArticulo, null), cantidad, r.Cubierto, r.CaducadoSinTomar,
                    TipoSalidaLote.Venta));
            else if (ExistenciaSalida.LoteNoCubre(cantidad, r.Cubierto))
                avisos.Add(ExistenciaSalida.AvisoLoteNoCubre(idArticulo,
                    ExistenciaSalidaService.Nombre(cnn, trx, idArticulo, null), cantidad, r.Cubierto));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Actualizacion;
using IxriZo.Helpers;
using IxriZo.Recargas;

namespace IxriZo
{
    /// <summary>
    /// Ventana base reutilizable para todos los documentos de venta (Venta, Factura, Cotización,
    /// Remisión, Apartado y Pedido Web).
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        #region Tipos anidados

        /// <summary>
        /// Totales calculados del documento de venta.
        /// </summary>
        private readonly partial record struct SaleTotals(
            decimal Subtotal,
            decimal Iva,
            decimal Ieps,
            decimal Total,
            decimal MontoRecibido,
            decimal TotalPagado,
            decimal Cambio,
            decimal SubtotalBruto = 0m,
            decimal Descuento = 0m);

        /// <summary>
        /// Suspende el refresco de la grilla de detalle mientras dura el bloque; al cerrar el
        /// último bloque anidado reanuda la vista, recalcula totales y muestra la última fila
        /// si se agregaron partidas durante la pausa.
        /// </summary>
        internal readonly struct RefrescoDetallePausa : IDisposable
        {
            private readonly FrmDocumentoVentaBase _frm;
            private readonly GridView? _view;

            public RefrescoDetallePausa(FrmDocumentoVentaBase frm)
            {
                _frm = frm;
                // Only the outermost pause keeps the view, so BeginUpdate and EndUpdate run once
                // however deep the blocks nest; inner pauses hold null and only move the counter.
                _view = frm._refrescoDetalleSuspendido == 0 ? frm.gridViewDetalle : null;
                frm._refrescoDetalleSuspendido++;
                _view?.BeginUpdate();
            }

            public void Dispose()
            {
                // A default instance has no form, so disposing it does nothing and leaves the
                // counter alone.
                if (_frm is null)
                {
                    return;
                }

                // Inner blocks only decrement and return; the view resumes and totals are
                // recalculated only when the last open block closes.
                int pendientes = --_frm._refrescoDetalleSuspendido;
                if (pendientes > 0)
                {
                    return;
                }

                // Forced back to zero so an extra Dispose cannot leave the counter negative and
                // throw off the next pause.
                _frm._refrescoDetalleSuspendido = 0;
                // A failure in EndUpdate is only logged, so totals are still recalculated and the
                // pending last row is still shown.
                try
                {
                    _view?.EndUpdate();
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[FrmDocumentoVentaBase.RefrescoDetalle] " + ex.Message, null);
                }

                _frm.ActualizarTotales();
                if (_frm._altaDetalleDurantePausa)
                {
                    // Cleared before scrolling, so one batch of additions moves to the last row
                    // only once.
                    _frm._altaDetalleDurantePausa = false;
                    _frm.MostrarUltimaFilaVenta();
                }
            }
        }

        /// <summary>
        /// Resultado de un cobro con terminal en línea.
        /// </summary>
        private sealed class CobroLineaResultado
        {
            public bool Aprobada;
            public bool Cancelada;
            public bool Ambigua;
            public string OrderId = "";
            public string Txn = "";
            public string AuthCode = "";
            public string Detalle = "";
            public string Mensaje = "";
        }

        /// <summary>
        /// Copia de las filas del detalle con sus valores.
        /// </summary>
        internal sealed class FotoDetalleTouch
        {
            /// <summary>
            /// Each row is kept with its own array of values, so the detail can be compared or
            /// restored row by row.
            /// </summary>
            internal readonly List<(DataRow Fila, object[] Valores)> Filas = new List<(DataRow Fila, object[] Valores)>();
        }

        private sealed class MiembroCelda
        {
            public Control Control;
            public int Gap;
            public int OffsetY;
            public int AnchoOriginal;
            public int AnchoCompacto;
            public bool SoloCompacto;
        }

        private sealed class CeldaUi
        {
            public int Alto;
            public bool Anclada;

            /// <summary>
            /// Members marked compact-only do not count; a cell with no members is never visible.
            /// </summary>
            public bool Visible => Miembros.Any(m => !m.SoloCompacto && m.Control.Visible);

            public string Nombre = string.Empty;
            public readonly List<MiembroCelda> Miembros = new List<MiembroCelda>();
        }

        private sealed record FotoPartidaRastro(
            int? IdArticulo,
            string Clave,
            string Descripcion,
            decimal Cantidad,
            decimal Total);

        /// <summary>
        /// Holds the article, quantity, cost and optional size and tax rates of a line while it is
        /// entered again.
        /// </summary>
        private sealed class RecapturaEnCurso
        {
            public int IdArticulo;
            public decimal Cantidad;
            public decimal Costo;
            public int? IdArticuloTalla;
            public decimal? IvaPct;
            public decimal? IepsPct;
        }

        /// <summary>
        /// Datos de la receta médica asociada a una partida.
        /// </summary>
        private sealed record RecetaDePartida(
            string Folio,
            string Medico,
            string Cedula,
            string Institucion,
            int IdMedico,
            int IdTipoReceta,
            string Paciente,
            string Domicilio,
            int? Edad,
            string Sexo,
            string Indicaciones,
            string Observaciones,
            DateTime FechaEmision,
            decimal? CantidadRecetada,
            int? DiasTratamiento);

        #endregion
    }
}

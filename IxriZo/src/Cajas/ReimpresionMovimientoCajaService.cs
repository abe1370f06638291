/*
 * Reprints a recorded cash-register movement: it rebuilds the balances as of that movement,
 * formats the type, reason, store and register labels, and sends them to the movement print
 * service marked as a reprint. The reconstruction result is then returned to the caller.
 */
using System;
using IxriZo.Core.Cajas;
using IxriZo.Impresion;
using static IxriZo.Cajas.CajaService;

namespace IxriZo.Cajas
{
    public static class ReimpresionMovimientoCajaService
    {
        public static SaldoMomentoCaja.Resultado Reimprimir(MovimientoReimprimible mov)
        {
            if (mov == null) throw new ArgumentNullException(nameof(mov));

            SaldoMomentoCaja.Resultado r = CajaService.ReconstruirSaldoAlMomento(mov);
            new MovimientoCajaPrintService().Imprimir(
                idMovimiento: mov.IdMovimiento,
                tipoMovimiento: TipoImpreso(mov),
                monto: mov.Monto,
                motivo: MotivoImpreso(mov),
                totalRetirosDia: r.Retiros,
                totalIncrementosDia: r.Incrementos,
                saldoEsperado: r.SaldoFinal,
                usuario: mov.Usuario,
                tienda: NombreTienda(mov),
                caja: NombreCaja(mov),
                fecha: mov.Fecha,
                saldoAnterior: r.SaldoAnterior,
                saldoFinal: r.SaldoFinal,
                esReimpresion: true,
                saldosDisponibles: r.Reconstruido,
                avisoPie: r.Reconstruido ? "" : "SALDOS NO DISPONIBLES");
            return r;
        }

        private static string TipoImpreso(MovimientoReimprimible mov) => (mov.Tipo ?? string.Empty).Trim();

        private static string MotivoImpreso(MovimientoReimprimible mov)
        {
            string motivo = (mov.Motivo ?? string.Empty).Trim();
            // An expense is prefixed with its folio and category unless the reason already
            // mentions GASTO in any case, e.g. folio 12, no category, "Luz" gives "GASTO 12: Luz".
            if (mov.EsGasto && motivo.IndexOf("GASTO", StringComparison.OrdinalIgnoreCase) < 0)
            {
                string cat = mov.CategoriaGasto.Length > 0 ? " — " + mov.CategoriaGasto : "";
                motivo = $"GASTO {mov.FolioGasto}{cat}: {motivo}";
            }
            string fp = (mov.FormaPago ?? string.Empty).Trim();
            // A leading bracket means a payment-method tag is already present, so the tag is not
            // added twice.
            if (fp.Length > 0 && !motivo.StartsWith("[", StringComparison.Ordinal))
                motivo = "[" + fp + "] " + motivo;
            return motivo;
        }

        private static string NombreTienda(MovimientoReimprimible mov)
            => mov.Tienda.Length > 0 ? mov.Tienda : (Program.UsuarioActual?.NombreTienda ?? "Tienda");

        private static string NombreCaja(MovimientoReimprimible mov)
        {
            // Falls back from the stored name, to the register id, to the current user's register,
            // then to "Caja".
            if (mov.Caja.Length > 0) return mov.Caja;
            if (mov.IdCaja.HasValue) return "Caja " + mov.IdCaja.Value;
            return string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja) ? "Caja" : Program.UsuarioActual.NombreCaja;
        }
    }
}

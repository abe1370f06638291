using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Security;

namespace IxriZo.Lavanderia
{
    // Mover una orden de un estatus a otro, con los mismos avisos desde cualquier pantalla que lo use.
    //
    // Si el estatus siguiente entrega la prenda, el dinero va primero: la orden no se marca entregada
    // mientras no se haya cobrado lo que se puede cobrar.
    //
    // Orden de las decisiones:
    //   1) Falta cobrar            → se ofrece cobrar y se vuelve a intentar el cambio.
    //   2) No se puede             → se informa y se para.
    //   3) Se puede, con pero      → se pregunta y se vuelve a pedir el permiso con el motivo.
    //   4) Se puede                → se mueve tal cual.
    public static class MovimientoEstatusLavanderia
    {
        /// <summary>
        /// Returns true when the order ends in the target status or was already there; false on any
        /// refusal, cancelled prompt or failed charge. The saldo passed in is what the charge
        /// dialog offers, and it is shown as is, never re-read here.
        /// </summary>
        public static bool Aplicar(IWin32Window owner, int idOrden, int idEstatusDestino, decimal saldo)
        {
            var destino = LavanderiaService.ObtenerEstado(idEstatusDestino);
            if (!destino.HasValue)
            {
                XtraMessageBox.Show("Ese estatus ya no existe en el catálogo.", "Lavandería",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Entregar y mover de estatus son permisos distintos.
            var func = destino.Value.EsEntregado ? "FUNC_LAV_ENTREGA" : "FUNC_LAV_ESTATUS";
            // With no owner form, the active form hosts the permission prompt.
            if (!RoleGuard.RequirePermission(owner as Form ?? Form.ActiveForm, func)) return false;

            // With no user signed in, the change is recorded under user 0.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;

            if (destino.Value.EsEntregado)
            {
                // Only orders without a linked sale are settled from advances; if the order's
                // balance can't be read (null) this step is skipped and the status plan decides.
                if (!LavanderiaService.VentaDeOrden(idOrden).HasValue)
                {
                    var saldoDeOrden = LavanderiaService.SaldoDeOrden(idOrden);
                    // Sin venta y sin saldo, pero con totales pendientes: se liquida con los anticipos
                    // antes de entregar.
                    if (saldoDeOrden != null && saldoDeOrden.Value == 0
                        && LavanderiaService.CalcularTotalesDeOrden(idOrden).Total > 0
                        && CobroLavanderia.LiquidarConAnticipos(owner, idOrden,
                               LavanderiaService.ObtenerDetalle(idOrden)) <= 0)
                        // Se cancelaron los pagos: no se entrega sin liquidar.
                        return false;
                }
            }

            // The first call only plans: it may refuse, ask for payment or ask for authorization
            // without moving anything.
            var plan = LavanderiaService.CambiarEstatus(idOrden, idEstatusDestino, idUsuario);
            // Already in the target status counts as success, with no prompts.
            if (plan.SinCambio) return true;

            if (plan.RequiereCobro)
            {
                var ans = XtraMessageBox.Show(
                    $"{plan.Motivo}.\n\nSaldo: {saldo:C2}\n\n¿Cobrar ahora y entregar?",
                    "Falta cobrar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ans != DialogResult.Yes) return false;

                int idVenta = CobroLavanderia.Cobrar(owner, idOrden, saldo,
                                                     LavanderiaService.ObtenerDetalle(idOrden));
                // Zero or negative means the charge was cancelled or failed; the order stays where
                // it was.
                if (idVenta <= 0) return false;

                // Asked again after charging, with the sale folio as the reason, so the history
                // links the delivery to the payment.
                plan = LavanderiaService.CambiarEstatus(idOrden, idEstatusDestino, idUsuario,
                    "Entrega — venta " + LavanderiaService.FolioDeVenta(idVenta));
                if (plan.SinCambio) return true;

                // Si tras cobrar no se entrega, el dinero YA quedó registrado: se avisa explicando
                // por qué, en vez de cerrar en silencio.
                if (!plan.Permitida && !plan.RequiereAutorizacion)
                {
                    var razon = plan.Motivo +
                        "\n\nEl cobro SÍ quedó registrado (venta " + LavanderiaService.FolioDeVenta(idVenta) + ").";
                    XtraMessageBox.Show(razon, "Revise la orden",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            if (!plan.Permitida)
            {
                XtraMessageBox.Show(plan.Motivo, "No se puede",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (plan.RequiereAutorizacion)
            {
                var ans = XtraMessageBox.Show(
                    plan.Motivo + ".\n\n¿Continuar? Queda anotado en el historial de la orden.",
                    "Requiere autorización", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (ans != DialogResult.Yes) return false;

                // The permission is asked a second time with the reason attached, so the grant
                // records why the rule was overridden.
                if (!RoleGuard.RequirePermission(owner as Form ?? Form.ActiveForm, func, plan.Motivo)) return false;
                // permitirSalto lets the service take the step it flagged; it is only passed after
                // the user confirmed and the permission check succeeded.
                plan = LavanderiaService.CambiarEstatus(idOrden, idEstatusDestino, idUsuario,
                    plan.Motivo, autorizado: true);
                if (!plan.Permitida && !plan.SinCambio)
                {
                    XtraMessageBox.Show(plan.Motivo, "No se pudo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // The ready notice runs only once the change went through, and quietly, so it adds no
            // dialog of its own.
            if (destino.Value.EsListo)
                LavanderiaAvisoService.AvisarListo(owner, idOrden, preguntar: false);
            return true;
        }

        /// <summary>
        /// Cobrar sin mover de estatus. Pide el permiso de entrega.
        /// </summary>
        public static bool CobrarSinMover(IWin32Window owner, int idOrden, decimal saldo)
        {
            // Charging uses the delivery permission even though the status doesn't change.
            if (!RoleGuard.RequirePermission(owner as Form ?? Form.ActiveForm, "FUNC_LAV_ENTREGA")) return false;
            // Manda el saldo vigente de la orden; si no se puede leer, se conserva el que se recibió.
            var fresco = LavanderiaService.SaldoDeOrden(idOrden);
            if (fresco != null) saldo = fresco.Value;
            // Zero or a negative balance both count as nothing left to charge.
            if (saldo <= 0)
            {
                // Sin saldo, pero sin venta y con totales pendientes: se liquida con los anticipos.
                if (!LavanderiaService.VentaDeOrden(idOrden).HasValue && LavanderiaService.CalcularTotalesDeOrden(idOrden).Total > 0)
                    return CobroLavanderia.LiquidarConAnticipos(owner, idOrden,
                               LavanderiaService.ObtenerDetalle(idOrden)) > 0;
                XtraMessageBox.Show("Esta orden no tiene saldo por cobrar.", "Lavandería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return CobroLavanderia.Cobrar(owner, idOrden, saldo,
                                          LavanderiaService.ObtenerDetalle(idOrden)) > 0;
        }
    }
}

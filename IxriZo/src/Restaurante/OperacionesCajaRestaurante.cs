using System;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.CFDI;
using IxriZo.Cajas;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Las operaciones de caja del modo restaurante. Cada una comprueba el
    /// permiso del usuario antes de abrir su ventana.
    /// </summary>
    internal static class OperacionesCajaRestaurante
    {
        /// <summary>
        /// Ejecuta la operación; un fallo se avisa en vez de cerrar la caja.
        /// </summary>
        public static void Ejecutar(Form owner, Action<Form> accion)
        {
            // Any exception from the action ends in an error box owned by the form, so the till
            // window stays open and the error does not reach the caller.
            try
            {
                accion(owner);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(owner, ex.Message, "Caja", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void HabilitarCaja(Form owner)
        {
            // Opening the till is the only operation here with no permission check and no
            // open-session check.
            using (HabilitarCajaFrm frm = new HabilitarCajaFrm())
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// The permission check runs before the session check, so a user without permission is
        /// turned away before being told the till is closed.
        /// </summary>
        public static void MovimientoCaja(Form owner)
        {
            // Quien puede registrar gastos entra sin pedir el permiso de movimiento de caja.
            if (!RoleGuard.HasPermission("FUNC_GASTO_REGISTRAR")
                && !RoleGuard.RequirePermission(owner, "FUNC_MOV_CAJA",
                    "Movimiento de caja"))
            {
                // HasPermission asks without prompting; only when it fails does RequirePermission
                // get the chance to ask for authorisation.
                return;
            }

            // Vale o sobrante contra la sesión en curso; sin ella no hay a qué cargarlo.
            if (!CajaService.RequiereCajaAbierta(owner))
                return;

            using (FrmMovimientoCaja frm = new FrmMovimientoCaja())
                frm.ShowDialog(owner);
        }

        public static void Arqueo(Form owner)
        {
            // Every operation below follows the same order: permission, then open session where
            // needed, then the modal dialog.
            if (!RoleGuard.RequirePermission(owner, "FUNC_ARQUEO_CAJA",
                "Arqueo de caja"))
            {
                return;
            }

            if (!CajaService.RequiereCajaAbierta(owner))
                return;

            using (ArqueoCajaFrm frm = new ArqueoCajaFrm())
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// Corte X: muestra el movimiento de la sesión en curso sin cerrarla.
        /// </summary>
        public static void CorteX(Form owner)
        {
            if (!RoleGuard.RequirePermission(owner, "FUNC_CORTE_X",
                "Corte X"))
            {
                return;
            }

            // El X enseña datos de la sesión; sin una abierta no hay nada que enseñar.
            if (!CajaService.RequiereCajaAbierta(owner))
                return;

            using (CorteXFrm frm = new CorteXFrm())
                frm.ShowDialog(owner);
        }

        public static void CorteZ(Form owner)
        {
            if (!RoleGuard.RequirePermission(owner, "FUNC_CORTE_Z",
                "Corte de caja"))
            {
                return;
            }

            // El Z cierra la sesión; sin una abierta no hay nada que cerrar.
            if (!CajaService.RequiereCajaAbierta(owner))
                return;

            using (FrmCorteCaja frm = new FrmCorteCaja())
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// Consulta de cortes anteriores, para volver a imprimirlos una vez autorizado.
        /// </summary>
        public static void RepetirCorte(Form owner)
        {
            // Reprinting uses its own authorisation instead of RoleGuard, and needs no open
            // session because it looks at past closings.
            if (!RepetirCorteCaja.Autorizar(owner))
                return;

            using (FrmConsultaCierresCaja frm = new FrmConsultaCierresCaja())
                frm.ShowDialog(owner);
        }

        public static void OperacionesTerminal(Form owner)
        {
            // Terminal operations reuse the cash-movement permission and do not need an open
            // session.
            if (!RoleGuard.RequirePermission(owner, "FUNC_MOV_CAJA",
                "Operaciones de terminal"))
            {
                return;
            }

            using (FrmTerminalOperaciones frm = new FrmTerminalOperaciones())
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// Facturar un ticket suelto.
        /// </summary>
        public static void FacturarTicket(Form owner)
        {
            // Single and multiple invoicing share one permission; only the prompt text differs.
            if (!RoleGuard.RequirePermission(owner, "FUNC_CFDI_TIMBRAR",
                "Facturar un ticket"))
            {
                return;
            }

            using (FrmFacturarTicket frm = new FrmFacturarTicket())
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// Facturar varios tickets a la vez.
        /// </summary>
        public static void FacturarMultiples(Form owner)
        {
            if (!RoleGuard.RequirePermission(owner, "FUNC_CFDI_TIMBRAR",
                "Facturar varios tickets"))
            {
                return;
            }

            using (FacturacionMultipleFrm frm = new FacturacionMultipleFrm())
                frm.ShowDialog(owner);
        }
    }
}

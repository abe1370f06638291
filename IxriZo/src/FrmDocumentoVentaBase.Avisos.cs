using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Trazabilidad;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>Dónde está una pieza, para el aviso: su almacén por nombre, o por número si no lo trae.</summary>
        private static string DondeEsta(Lote pieza)
        {
            if (!string.IsNullOrWhiteSpace(pieza.Almacen)) return "en " + pieza.Almacen.Trim();
            return pieza.IdAlmacen is int id && id > 0 ? $"en el almacén #{id}" : "sin almacén registrado";
        }

        /// <summary>
        /// Enseña las partidas cuyo precio se movió y pregunta si se cobra como está. Con «No» el
        /// carrito se pasa a los precios vigentes y el documento no se cierra, para revisar el total.
        /// </summary>
        private bool PreguntarPorPreciosMovidos(PlanAvisoPrecio plan)
        {
            var lista = string.Join("\r\n", plan.Cambios.Take(10).Select(c =>
                $"  • {c.Descripcion}: {AvisoCambioPrecio.Money(c.Antes)} → {AvisoCambioPrecio.Money(c.Ahora)}"));
            if (plan.Cambios.Count > 10) lista += $"\r\n  • … y {plan.Cambios.Count - 10} más";
            var respuesta = XtraMessageBox.Show(this,
                plan.Motivo + "\r\n\r\n" + lista + "\r\n\r\n¿Cobrar con los precios capturados?\r\n\r\n" +
                "Sí: se cobra como está.\r\nNo: se pasan las partidas al precio vigente para revisar el total.",
                "Cambió el precio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (respuesta == DialogResult.Yes) return true;
            RepreciarCarrito();
            return false;
        }

        /// <summary>Un cambio fuera de las partidas (p. ej. las observaciones) también deja el borrador por guardar.</summary>
        private void MarcarVentaSinGuardar(string motivo)
        {
            AppLogger.Debug("[VentasFrm] " + motivo);
            MarcarBorradorSucio();
        }

        /// <summary>Las teclas del punto de venta, una por renglón (la misma lista de <see cref="AtajosPos"/>).</summary>
        private static string ResumenTeclasPuntoDeVenta()
            => string.Join(Environment.NewLine, AtajosPos.Todos.Select(a => a.Tecla + ": " + a.Accion));
    }
}

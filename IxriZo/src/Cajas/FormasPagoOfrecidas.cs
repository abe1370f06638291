using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas {
    // Recorta las formas de pago a las que se ofrecen en la tienda y la caja de esta computadora.
    public static class FormasPagoOfrecidas {
        // El puesto: la tienda y la caja de ESTA computadora. Se inyecta para probar sin Program.IdTienda/IdCaja.
        internal static Func<(int IdTienda, int IdCaja)> CajaDeEstaComputadora { get; set; }
            = () => (Program.IdTienda, Program.IdCaja ?? 0);
        /// <summary>
        /// Replaceable so tests can capture the message instead of showing a dialog.
        /// </summary>
        internal static Action<IWin32Window, string> Avisar { get; set; } = (dueno, texto) =>
            XtraMessageBox.Show(dueno, texto, "Forma de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);

        private const string Origen = "FormasPagoOfrecidas";

        // El mismo recorte sobre una tabla que ya vino del catálogo: quita las filas de las formas que no se ofrecen. Si la tabla no lleva la columna, no recorta.
        public static PlanFormasTienda Acotar(DataTable formas, string columnaId = "IdFormaPago") {
            // The result used when nothing is cut: no visible forms, no cut, no missing cash,
            // empty reason.
            var sinRecorte = new PlanFormasTienda(Array.Empty<int>(), false, false, string.Empty);
            try {
                if (formas == null || formas.Rows.Count == 0 || !formas.Columns.Contains(columnaId))
                    return sinRecorte;
                var ids = new List<int>(formas.Rows.Count);
                foreach (DataRow fila in formas.Rows)
                    if (fila[columnaId] != DBNull.Value) ids.Add(Convert.ToInt32(fila[columnaId]));
                var plan = PlanDe(ids);
                // When the plan makes no cut the table is returned untouched, keeping its pending
                // changes.
                if (!plan.SeRecorto) return plan;
                var visibles = new HashSet<int>(plan.Visibles);
                // Rows are walked from the last index down so RemoveAt does not shift the rows
                // still to be checked.
                for (int i = formas.Rows.Count - 1; i >= 0; i--) {
                    var id = formas.Rows[i][columnaId];
                    if (id != DBNull.Value && !visibles.Contains(Convert.ToInt32(id))) formas.Rows.RemoveAt(i);
                }
                // AcceptChanges after the removals leaves no row in the Deleted state, so later
                // reads of the table see only the kept forms.
                formas.AcceptChanges();
                return plan;
            } catch (Exception ex) { AppLogger.Debug($"[{Origen}] tabla: {ex.Message}"); return sinRecorte; }
        }

        public static IReadOnlyList<T> Acotar<T>(IEnumerable<T> formas, Func<T, int> idDe) {
            // A null sequence becomes an empty list, so callers always get a list back, never
            // null.
            var lista = (formas ?? Enumerable.Empty<T>()).ToList();
            try {
                if (lista.Count == 0 || idDe == null) return lista;
                var plan = PlanDe(lista.Select(idDe).ToList());
                if (!plan.SeRecorto) return lista;
                var visibles = new HashSet<int>(plan.Visibles);
                // idDe runs a second time per item here; it must return the same id as in the call
                // that built the plan.
                return lista.Where(f => visibles.Contains(idDe(f))).ToList();
            } catch (Exception ex) { AppLogger.Debug($"[{Origen}] lista: {ex.Message}"); return lista; }
        }

        // Las formas desde las que se puede COBRAR AHORA, releídas del repositorio en el momento.
        //
        // En modo local, sin catálogo, sin plan o ante un error se devuelve null y la ventana no recorta nada.
        public static IReadOnlyList<int> VisiblesHoy(IReadOnlyCollection<int> catalogo) {
            try {
                if (catalogo == null || catalogo.Count == 0 || FormasPagoTiendaRepo.EnModoLocal()) return null;
                var (tienda, caja) = CajaDeEstaComputadora();
                var plan = FormasPagoTiendaRepo.PlanSiSeLee(catalogo, tienda, caja);
                return plan?.Visibles;
            } catch (Exception ex) { AppLogger.Debug($"[{Origen}] al volver a acotar: {ex.Message}"); return null; }
        }

        // ¿Se ofrece esta forma en esta caja?
        // idFormaPago <= 0, o una forma fuera del catálogo activo, se deja pasar; ante un error también.
        public static bool SeOfrece(int idFormaPago) {
            try {
                if (idFormaPago <= 0) return true;
                var catalogo = FormasPagoFlags.Catalogo()
                    .Where(f => f.Activo).Select(f => f.Id).ToList();
                // A form outside the active catalog is let through, as is idFormaPago <= 0 above;
                // only forms known to the catalog can be refused.
                if (!catalogo.Contains(idFormaPago)) return true;
                return PlanDe(catalogo).Visibles.Contains(idFormaPago);
            } catch (Exception ex) { AppLogger.Debug($"[{Origen}] una forma: {ex.Message}"); return true; }
        }

        // Si la forma no se ofrece, avisa y devuelve false.
        public static bool SeOfreceOAvisar(IWin32Window dueno, int idFormaPago, string nombre = null) {
            // SeOfrece answers true on any error, so a failure never makes this method warn or
            // return false.
            if (SeOfrece(idFormaPago)) return true;
            try {
                var n = string.IsNullOrWhiteSpace(nombre)
                    ? FormasPagoFlags.Catalogo().FirstOrDefault(f => f.Id == idFormaPago)?.Nombre ?? string.Empty
                    : nombre;
                Avisar(dueno, (n.Length > 0 ? $"Esta caja no ofrece la forma de pago «{n}»." : "Esta caja no ofrece esa forma de pago.") + " Dónde se ofrece cada forma se decide en Catálogos → Formas de Pago → «Tiendas donde se ofrece…».");
            } catch (Exception ex) { AppLogger.Debug($"[{Origen}] aviso: {ex.Message}"); }
            return false;
        }

        // El plan de esta caja; se deja aviso en el log cuando queda sin efectivo.
        private static PlanFormasTienda PlanDe(IReadOnlyCollection<int> ids) {
            var (tienda, caja) = CajaDeEstaComputadora();
            var plan = FormasPagoTiendaRepo.Plan(ids, tienda, caja);
            // Sin efectivo, o un plan sin recorte que no deja una sola forma.
            if (plan.SinEfectivo || (!plan.SeRecorto && plan.Motivo.Contains("SIN una sola forma", StringComparison.Ordinal))) AppLogger.Warn($"[FormasPago] {plan.Motivo}");
            return plan;
        }
    }
}

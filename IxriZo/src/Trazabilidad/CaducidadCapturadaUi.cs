using System;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Revisión + diálogo de la caducidad escrita por **persona**:
    /// en el POS por lote (doble clic) y en producción del PT.
    /// La regla y los mensajes viven en Core.Inventario.CaducidadCapturada;
    /// aquí solo el cableado a XtraMessageBox. El operador siempre tiene la
    /// última palabra: confirmar, corregir o aceptar.
    /// </summary>
    internal static class CaducidadCapturadaUi
    {
        /// <summary>
        /// Dialogo segun la revision: fecha valida -> aceptada; vencida ->
        /// aceptar o cambiar; rara o ilegible -> aviso para corregir.
        /// true = usar la fecha capturada; false = corregir / descartar.
        /// Solo muestra mensajes (sin IO de datos).
        /// </summary>
        public static bool Aceptar(IWin32Window owner, DateTime caducidad)
        {
            var rev = CaducidadCapturada.Revisar(caducidad, HorarioSistema.Ahora());
            switch (rev.Veredicto)
            {
                case VeredictoCaducidad.Vencida:
                    // Button2 (No) is the default, so pressing Enter does not accept an expired
                    // lot.
                    return XtraMessageBox.Show(owner, rev.Mensaje, "Lote vencido",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes;

                case VeredictoCaducidad.Imposible:
                    XtraMessageBox.Show(owner, rev.Mensaje, "Fecha de caducidad",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Odd or unreadable dates cannot be accepted from here; the operator must
                    // re-enter them.
                    return false;

                default:
                    // Any other verdict, including valid or no date, accepts the captured value.
                    return true; // ok o sin fecha → usar tal cual
            }
        }

        /// <summary>
        /// Pregunta la caducidad REAL del producto terminado al producir:
        /// dd/MM/yyyy o vacío = automática (días de vida configurados). Una
        /// fecha vencida se pide confirmar.
        /// Retorna false si el operador cancela/corrige (no se produce).
        /// </summary>
        public static bool PedirCaducidadProductoTerminado(
            IWin32Window owner, out DateTime? caducidad)
        {
            caducidad = null;
            var txt = XtraInputBox.Show(
                "Fecha de caducidad del producto terminado (dd/MM/yyyy).\n" +
                "Vacío = automática (días de vida configurados):",
                "Caducidad del PT", "");
            // Blank input succeeds with caducidad left null, which means the automatic expiry from
            // the configured shelf life.
            if (string.IsNullOrWhiteSpace(txt)) return true; // automática

            // Only day/month/year, with or without leading zeros, is accepted. "12/31/2026" fails
            // because 31 is not a valid month.
            if (!DateTime.TryParseExact(txt.Trim(),
                    new[] { "dd/MM/yyyy", "d/M/yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                XtraMessageBox.Show(owner,
                    $"«{txt.Trim()}» no es una fecha válida: escríbala como " +
                    "día/mes/año, por ejemplo 31/12/2026.",
                    "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!Aceptar(owner, fecha)) return false;
            // The time part is dropped so only the day is stored.
            caducidad = fecha.Date;
            return true;
        }
    }
}

using System;
using DevExpress.XtraEditors;

namespace IxriZo.Helpers
{
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;

    /// <summary>
    /// Propone el importe de un cobro con el total pendiente del documento que se eligio,
    /// para que el cajero no lo capture a mano.
    ///
    /// Se lo pone al campo una unica vez por documento (por su clave), y no cada vez que
    /// se recalcula el pendiente: si la pantalla lo repropusiera, volveria a sobreescribir
    /// lo que el cajero acaba de teclear.
    /// </summary>
    public sealed class ImportePropuesto
    {
        /// <summary>Clave del documento con el que se propuso por ultima vez.</summary>
        private string? _documento;

        /// <summary>
        /// After Olvidar, the next Proponer overwrites the field even for the same document.
        /// </summary>
        public void Olvidar() => _documento = null;

        public void Proponer(TextEdit campo, string? claveDocumento, decimal saldo)
        {
            if (campo == null) return;
            try
            {
                // Mismo documento: no tocar nada. Es lo que deja respetar un cobro de
                // monto menor (parcial) sin que este codigo lo borre.
                if (string.Equals(claveDocumento, _documento, StringComparison.Ordinal)) return;

                // The key is recorded before the field is written, so even if the assignment
                // throws, the same document is not proposed again.
                _documento = claveDocumento;

                // When the balance is zero or negative, a numeric editor is set to zero and a
                // text field is emptied.
                if (saldo <= 0m)
                {
                    // Documento ya liquidado o saldo ilegible: se limpia; a un numerico se le
                    // pone cero.
                    campo.EditValue = EsNumerico(campo) ? (object)0m : null;
                    return;
                }

                // Numeric editors get a decimal value and text editors get the "N2" formatted
                // string.
                campo.EditValue = EsNumerico(campo)
                    ? Redondear(saldo)
                    : Formatear(saldo);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ImportePropuesto] {ex.Message}");
            }
        }

        /// <summary>Presentacion del importe propuesto, "N2".</summary>
        public static string Formatear(decimal saldo) => Redondear(saldo).ToString("N2");

        /// <summary>
        /// Truncado a centavos, no redondeado.
        /// </summary>
        public static decimal Redondear(decimal saldo) => Math.Floor(saldo * 100m) / 100m;

        private static bool EsNumerico(TextEdit campo) => campo is BaseSpinEdit || campo is CalcEdit;
    }
}

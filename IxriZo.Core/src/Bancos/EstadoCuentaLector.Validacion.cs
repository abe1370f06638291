/*
 * Checks a bank-statement format before it is read and returns the first problem found as a
 * message for the user, or null when every check passes; the checks run in order, so a later one
 * never reports while an earlier one fails.
 */
namespace IxriZo.Core.Bancos
{
    public static partial class EstadoCuentaLector
    {
        /// <summary>
        /// Revisa el formato antes de leer: null si vale, o lo que está mal dicho para el usuario.
        /// </summary>
        public static string? ValidarFormato(FormatoEstadoCuenta f)
        {
            if (f is null) return "Falta el formato del estado de cuenta.";
            if (f.FilasEncabezado < 0) return "Las filas de encabezado no pueden ser negativas.";
            if (f.ColFecha < 1 || f.ColDescripcion < 1) return "Indique la columna de la fecha y la de la descripción (la primera columna es la 1).";
            // A single amount column is enough; without it, both the charge column and the credit
            // column are required.
            if (f.ColImporte is null && (f.ColCargo is null || f.ColAbono is null))
                return "Indique la columna del importe, o la del cargo y la del abono.";
            // These columns are nullable, and a comparison with null is false, so columns left out
            // pass; only the ones given must be at least 1.
            if (f.ColReferencia < 1 || f.ColCargo < 1 || f.ColAbono < 1 || f.ColImporte < 1)
                return "Las columnas se cuentan desde 1.";
            if (string.IsNullOrWhiteSpace(f.FormatoFecha)) return "Indique el formato de la fecha.";
            if (f.SeparadorDecimal != '.' && f.SeparadorDecimal != ',') return "El separador decimal es punto o coma.";
            return null;
        }
    }
}

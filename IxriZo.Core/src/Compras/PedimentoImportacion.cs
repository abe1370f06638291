using System.Linq;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Formats and checks the import entry number, and the rule that import VAT or taxes require
    /// one.
    /// </summary>
    public static class PedimentoImportacion
    {
        /// <summary>
        /// Largo del número ya agrupado: 15 dígitos más los dos espacios entre cada uno de sus cuatro campos.
        /// </summary>
        public const int Largo = 21;

        /// <summary>
        /// Normaliza el número tecleado a <c>AA  AD  PPPP  NNNNNNN</c> (año · aduana · patente · consecutivo, con
        /// <b>dos espacios</b> entre cada campo). Solo cambia el FORMATO: el número sigue siendo el mismo.
        /// </summary>
        /// <remarks>
        /// Una captura vacía es válida y deja el valor vacío. Se rechaza un texto con caracteres distintos de
        /// dígitos, espacios y guiones, o que no tenga exactamente 15 dígitos.
        /// </remarks>
        public static bool Normalizar(string tecleado, out string valor, out string motivo)
        {
            valor = "";
            motivo = "";
            var crudo = (tecleado ?? "").Trim();
            if (crudo.Length == 0)
                return true;

            // Any character besides digits, spaces or hyphens rejects the whole entry, so letters
            // are never dropped silently.
            if (crudo.Any(ch => !char.IsDigit(ch) && ch != ' ' && ch != '-'))
            {
                motivo = "«" + crudo + "» no es un número de pedimento: lleva solo dígitos (15), separados o no con espacios o guiones.";
                return false;
            }

            // Separators are discarded, so "24-47-3000-1234567" and "24 47 3000 1234567" give the
            // same 15 digits.
            var digitos = new string(crudo.Where(char.IsDigit).ToArray());
            if (digitos.Length != 15)
            {
                motivo = "El número de pedimento tiene 15 dígitos (año, aduana, patente y consecutivo) y se tecleó con " + digitos.Length + ".";
                return false;
            }

            // Grouped as 2+2+4+7 digits with two spaces between fields, giving the 21 characters
            // of Largo.
            valor = digitos.Substring(0, 2) + "  " + digitos.Substring(2, 2) + "  " + digitos.Substring(4, 4) + "  " + digitos.Substring(8, 7);
            return true;
        }

        /// <summary>
        /// Null si la captura es válida; si no, el motivo para bloquear.
        /// </summary>
        public static string Validar(string pedimento, decimal ivaImportacion, decimal impuestosAlCosto, bool proveedorExtranjero)
        {
            if (ivaImportacion < 0m)
                return "El IVA de importación no puede ser negativo.";
            if (impuestosAlCosto < 0m)
                return "Los impuestos de importación no pueden ser negativos.";
            // With no taxes and no entry number there is nothing to check; an entry number typed
            // without taxes is still validated.
            if (ivaImportacion <= 0m && impuestosAlCosto <= 0m && string.IsNullOrWhiteSpace(pedimento))
                return null;

            if (!Normalizar(pedimento, out var agrupado, out var motivo))
                return motivo;
            // Normalizar succeeds with an empty value on blank input, so this catches taxes
            // captured without an entry number.
            if (agrupado.Length == 0)
                return "El IVA y los impuestos de importación se pagan con un pedimento: capture su número (15 dígitos).";
            // The foreign-supplier rule is checked only after the number itself is valid.
            if (!proveedorExtranjero)
                return "El pedimento es de una IMPORTACIÓN, y el proveedor de esta compra es nacional. "
                     + "Si es extranjero, capture su residencia fiscal en su ficha; si la mercancía la importó otro, la compra no lleva pedimento.";
            return null;
        }

        /// <summary>
        /// La base del IVA de importación: el IVA entre 0.16, redondeado a centavos; cero si no hay IVA.
        /// </summary>
        public static decimal BaseDelIva(decimal ivaImportacion)
            => ivaImportacion > 0m ? decimal.Round(ivaImportacion / 0.16m, 2, System.MidpointRounding.AwayFromZero) : 0m;

        /// <summary>
        /// Texto con el pedimento para añadir al concepto de un apunte; vacío si no hay pedimento.
        /// </summary>
        public static string EnConcepto(string pedimento)
            => string.IsNullOrWhiteSpace(pedimento) ? "" : " — pedimento " + pedimento.Trim();
    }
}

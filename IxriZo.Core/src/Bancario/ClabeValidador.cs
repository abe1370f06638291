namespace IxriZo.Core.Bancario
{
    /// <summary>
    /// Validador de la CLABE interbancaria (estándar mexicano): 18 dígitos y dígito verificador.
    /// El algoritmo: multiplicar cada uno de los primeros 17 dígitos, en ciclo, por 3-7-1, usar solo el
    /// dígito de las unidades de cada producto, sumarlos y el verificador es el complemento a 10 de esa suma.
    /// </summary>
    public static class ClabeValidador
    {
        /// <summary>
        /// Weights repeat every three digits: position i uses Pesos[i % 3], so positions 0, 3, 6
        /// and so on weigh 3.
        /// </summary>
        private static readonly int[] Pesos = { 3, 7, 1 };

        /// <summary>La CLABE en su formato: 18 dígitos numéricos, sin separadores.</summary>
        public static bool EsFormatoValido(string? clabe)
            => !string.IsNullOrEmpty(clabe)
               && clabe.Length == 18
               && clabe.All(char.IsDigit);

        /// <summary>El dígito verificador (el 18.º) tiene que ser el que tocaría según los 17 anteriores: error de dedo, falso.</summary>
        public static bool TieneDigitoVerificadorValido(string? clabe)
        {
            if (!EsFormatoValido(clabe))
            {
                return false;
            }

            int suma = 0;

            for (int i = 0; i < 17; i++)
            {
                int digito = clabe![i] - '0';
                // Only the units digit of each product is added; for example, 7 × 7 = 49 adds 9.
                suma += (digito * Pesos[i % 3]) % 10;
            }

            // The outer % 10 turns a complement of 10 into 0; for example, a sum of 40 expects 0
            // and a sum of 43 expects 7.
            int esperado = (10 - (suma % 10)) % 10;

            return esperado == clabe![17] - '0';
        }

        /// <summary>Las dos revisiones juntas: el formato y el dígito verificador.</summary>
        public static bool EsValida(string? clabe)
            => EsFormatoValido(clabe) && TieneDigitoVerificadorValido(clabe);

        /// <summary>Los 3 dígitos del banco; nulo si la CLABE no trae el formato.</summary>
        public static string? Banco(string? clabe)
        {
            if (!EsFormatoValido(clabe))
            {
                return null;
            }

            // The bank code is taken only from the format, so a CLABE with a wrong check digit
            // still returns its first three digits.
            return clabe!.Substring(0, 3);
        }
    }
}

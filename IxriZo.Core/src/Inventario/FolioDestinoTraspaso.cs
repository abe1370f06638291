using System.Globalization;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// Los huecos de la serie de folios que recibió un almacén de destino.
    /// </summary>
    public readonly struct HuecosDestino
    {
        internal HuecosDestino(IReadOnlyList<int> faltantes, int primero, int ultimo, string resumen)
        {
            Faltantes = faltantes;
            Primero = primero;
            Ultimo = ultimo;
            Resumen = resumen;
        }

        /// <summary>Los consecutivos que faltan entre el primero y el último recibidos.</summary>
        public IReadOnlyList<int> Faltantes { get; }

        public int Primero { get; }

        public int Ultimo { get; }

        /// <summary>El texto para el operador.</summary>
        public string Resumen { get; }

        public bool HayHuecos => Faltantes.Count > 0;
    }

    /// <summary>
    /// Folio de destino de los traspasos y la cuenta de los huecos sobre él.
    ///
    /// <para>
    /// Cada almacén de destino tiene su consecutivo, y la cuenta de huecos se
    /// hace solo sobre los traspasos que recibió.
    /// </para>
    /// </summary>
    public static class FolioDestinoTraspaso
    {
        /// <summary>
        /// TD = Transferencia Distribución. Va sola, sin año ni unidad: el
        /// consecutivo es por almacén de destino, así que la unidad ya está
        /// en la agrupación.
        /// </summary>
        public const string Prefijo = "TD";

        /// <summary>
        /// Hasta este número se enumeran los faltantes; arriba se resumen y se
        /// enumeran solo los primeros: una lista de 60 folios no la lee nadie,
        /// y el dato útil es el tamaño del hueco y dónde está.
        /// </summary>
        public const int MaximoQueSeEnumeran = 12;

        /// <summary>
        /// Ancho del consecutivo en el folio.
        /// </summary>
        public const int DigitosConsecutivo = 6;

        /// <summary>
        /// <c>TD-09-000014</c> para el consecutivo 14 hacia el área 9.
        /// Vacío si no hay consecutivo: preferimos un folio en blanco a uno
        /// inventado, porque un folio inventado se imprime, se firma y se
        /// busca después.
        /// </summary>
        public static string Componer(int idAlmacenDestino, int consecutivo)
        {
            // Zero or negative inputs return an empty folio rather than one built from a bad
            // number.
            if (idAlmacenDestino <= 0 || consecutivo <= 0)
            {
                return string.Empty;
            }

            // The area is padded to two digits and the consecutive to six: area 9 with consecutive
            // 14 gives TD-09-000014. Larger numbers widen the field instead of being cut.
            return $"{Prefijo}-{idAlmacenDestino:D2}-{consecutivo.ToString("D" + DigitosConsecutivo, CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// El consecutivo de un folio, o 0 si no es folio (imagen suelta, "1",
        /// o un TD de otro área).
        /// </summary>
        public static int ConsecutivoDe(string folio, int idAlmacenDestino)
        {
            // Trimming and uppercasing make " td-09-000014 " match the same way as the canonical
            // form.
            string documento = (folio ?? string.Empty).Trim().ToUpperInvariant();

            if (documento.Length == 0 || idAlmacenDestino <= 0)
            {
                return 0;
            }

            string area = idAlmacenDestino.ToString("D2", CultureInfo.InvariantCulture);
            string prefijo = $"{Prefijo}-{area}-";

            // The prefix includes the area, so a TD folio from another area fails this check and
            // returns 0.
            if (documento.StartsWith(prefijo, StringComparison.Ordinal))
            {
                string resto = documento[prefijo.Length..];

                // A non-numeric tail, or one that is zero or negative, also returns 0, so 0 always
                // means "not a folio of this area".
                return int.TryParse(resto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
                    ? n
                    : 0;
            }

            return 0;
        }

        /// <summary>
        /// Los huecos de una serie dada: los consecutivos que faltan entre el
        /// primero y el último que llegaron.
        ///
        /// <para>
        /// Los traspasos anteriores a que existiera la serie no traen folio de
        /// destino. Se dicen aparte.
        /// </para>
        /// </summary>
        public static HuecosDestino Revisar(
            IEnumerable<int> consecutivosRecibidos,
            int traspasosSinFolio = 0)
        {
            // Zeros, negatives and duplicates are dropped and the rest sorted, so repeated or
            // out-of-order receipts do not create false gaps.
            List<int> recibidos = (consecutivosRecibidos ?? Enumerable.Empty<int>())
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            string sinFolio = traspasosSinFolio > 0
                ? $"  ({traspasosSinFolio} traspaso(s) anteriores no traen folio de destino y no se "
                  + "revisan: son de antes de que la serie existiera.)"
                : string.Empty;

            if (recibidos.Count == 0)
            {
                return new HuecosDestino([], 0, 0, "Este almacén todavía no ha recibido ningún traspaso con folio de destino." + sinFolio);
            }

            int primero = recibidos[0];
            int ultimo = recibidos[^1];

            List<int> faltantes = [];
            System.Collections.Generic.HashSet<int> dentro = [.. recibidos];

            // Only numbers strictly between the first and last count as gaps; folios before the
            // first or after the last received cannot be detected. For example, receiving 3, 4 and
            // 7 leaves 5 and 6 missing.
            for (int n = primero + 1; n < ultimo; n++)
            {
                if (!dentro.Contains(n))
                {
                    faltantes.Add(n);
                }
            }

            string resumen;

            if (faltantes.Count == 0)
            {
                resumen = $"Serie completa: del {primero} al {ultimo}, sin huecos." + sinFolio;
            }
            else if (faltantes.Count <= MaximoQueSeEnumeran)
            {
                resumen = (faltantes.Count == 1
                        ? $"Falta por llegar el traspaso {faltantes[0]}"
                        : $"Faltan por llegar {faltantes.Count} traspasos: {string.Join(", ", faltantes)}")
                    + $" (la serie va del {primero} al {ultimo})." + sinFolio;
            }
            else
            {
                // Above 12 missing folios, the total and range are given and only the first 12 are
                // listed, followed by an ellipsis.
                resumen = $"Faltan por llegar {faltantes.Count} traspasos entre el {primero} y el {ultimo}; los primeros son "
                    + string.Join(", ", faltantes.Take(MaximoQueSeEnumeran)) + "…" + sinFolio;
            }

            return new HuecosDestino(faltantes, primero, ultimo, resumen);
        }

        /// <summary>
        /// Los folios en claro, los que el operador le pasa a la brigada de la
        /// bodega: cada número del hueco compuesto con el área.
        /// </summary>
        public static IReadOnlyList<string> FoliosFaltantes(HuecosDestino huecos, int idAlmacenDestino)
        {
            // Each missing number is formatted with the same area, so the folio list matches what
            // Componer prints.
            return huecos.Faltantes.Select(n => Componer(idAlmacenDestino, n)).ToList();
        }
    }
}

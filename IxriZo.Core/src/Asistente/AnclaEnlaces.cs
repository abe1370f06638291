namespace IxriZo.Core.Asistente
{
    /// <summary>
    /// Une cada enlace al texto de su ancla dentro de la respuesta. Solo liga donde encuentra el ancla
    /// como frase entera, de preferencia al inicio de renglón.
    /// </summary>
    public static class AnclaEnlaces
    {
        /// <summary>Un trozo del texto ya partido: texto llano o ligado a un enlace.</summary>
        public readonly record struct Tramo(string Texto, EnlaceSugerido Enlace);

        /// <summary>Lo que se logró anclar más lo que se quedó aparte.</summary>
        public sealed class Plan
        {
            public List<Tramo> Tramos { get; } = new List<Tramo>();
            /// <summary>Enlaces cuya ancla no se encontró en la respuesta después de la anterior.</summary>
            public List<EnlaceSugerido> Aparte { get; } = new List<EnlaceSugerido>();
        }

        /// <summary>
        /// Busca cada ancla en orden y parte el texto por las que alcanza. Una ancla que no aparece
        /// después de la anterior se deja aparte, no se pierde.
        /// </summary>
        public static Plan Planear(string texto, IReadOnlyList<EnlaceSugerido> enlaces)
        {
            string t = texto ?? string.Empty;
            Plan plan = new Plan();

            // Spans are recorded in increasing order and never overlap, because each search starts
            // after the end of the previous anchor.
            var acotadas = new List<(int Inicio, int Longitud, EnlaceSugerido Enlace)>();
            int desde = 0;
            if (enlaces != null)
            {
                foreach (EnlaceSugerido e in enlaces)
                {
                    if (e == null) { continue; }
                    string ancla = e.Ancla ?? string.Empty;
                    // A blank anchor is always set aside, so it can never produce an empty linked
                    // span.
                    int i = ancla.Trim().Length == 0 ? -1 : Buscar(t, ancla, desde);
                    if (i < 0)
                    {
                        // Anchors are matched in list order. An anchor that appears only before
                        // the previous one goes to Aparte even though the text contains it.
                        plan.Aparte.Add(e);   // no estaba o quedó por detrás de la anterior
                        continue;
                    }
                    acotadas.Add((i, ancla.Length, e));
                    desde = i + ancla.Length;
                }
            }

            int cursor = 0;
            foreach (var a in acotadas)
            {
                // The plain gaps plus the linked spans rebuild t exactly, with nothing left out
                // and nothing repeated.
                if (a.Inicio > cursor) { plan.Tramos.Add(new Tramo(t.Substring(cursor, a.Inicio - cursor), null)); }
                plan.Tramos.Add(new Tramo(t.Substring(a.Inicio, a.Longitud), a.Enlace));
                cursor = a.Inicio + a.Longitud;
            }
            if (cursor < t.Length) { plan.Tramos.Add(new Tramo(t.Substring(cursor), null)); }
            return plan;
        }

        /// <summary>
        /// Primera aparición del ancla como frase entera y, preferentemente, al inicio de renglón.
        /// Recurre a la primera frase entera de cualquier sitio solo si ninguna abre renglón.
        /// <c>-1</c> cuando el ancla no está como frase entera.
        /// </summary>
        public static int Buscar(string texto, string ancla, int desde)
        {
            if (string.IsNullOrEmpty(texto) || string.IsNullOrEmpty(ancla)) { return -1; }

            int primeraFraseEntera = -1;
            // This limit also ends the loop before an anchor longer than the text would make
            // IndexOf search past the end.
            int limite = texto.Length - ancla.Length;
            int d = Math.Max(0, desde);
            while (d <= limite)
            {
                int i = texto.IndexOf(ancla, d, StringComparison.Ordinal);
                if (i < 0) { break; }
                int fin = i + ancla.Length;
                bool izquierda = i == 0 || !char.IsLetterOrDigit(texto[i - 1]);
                bool derecha = fin >= texto.Length || !char.IsLetterOrDigit(texto[fin]);
                if (izquierda && derecha)
                {
                    // The first whole-phrase match that opens a line wins at once. Otherwise the
                    // first whole-phrase match found anywhere is returned.
                    if (AbreRenglon(texto, i)) { return i; }
                    if (primeraFraseEntera < 0) { primeraFraseEntera = i; }
                }
                d = i + 1;
            }
            return primeraFraseEntera;
        }

        /// <summary>True si, antes de <paramref name="i"/>, solo hay sangría o la viñeta de lista.</summary>
        private static bool AbreRenglon(string t, int i)
        {
            int j = i;
            // Leading spaces, tabs, "•" bullets and "-" bullets are skipped. Any other character
            // before the match means it does not open a line.
            while (j > 0 && (t[j - 1] == ' ' || t[j - 1] == '\t' || t[j - 1] == '•' || t[j - 1] == '-')) { j--; }
            return j == 0 || t[j - 1] == '\n' || t[j - 1] == '\r';
        }
    }
}

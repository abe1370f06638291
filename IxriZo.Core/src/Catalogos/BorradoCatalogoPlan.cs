using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Catalogos
{
    /// <summary>
    /// Decide si un registro de un catálogo se puede borrar o hay que dejarlo (y
    /// desactivarlo) porque ya lo usan movimientos.
    /// </summary>
    public static class BorradoCatalogoPlan
    {
        /// <summary>Tope del conteo de referencias: un <c>COUNT(*)</c> sin tope puede
        /// tardar mucho en tablas grandes. <see cref="Referencia.Truncado"/> avisa de que
        /// el número real es mayor, para que el mensaje no jure una cardinalidad falsa.</summary>
        public const int TopeConteo = 1000;

        /// <summary>El nombre legible de una tabla, para una referencia sin etiqueta:
        /// convierte <c>formadepago_saldo</c> en «formadepago saldo» y separa las
        /// palabras de un nombre con mayúsculas intermedias.</summary>
        public static string Legible(string tabla)
        {
            // Null or blank gives an empty string, so the title is empty too.
            if (string.IsNullOrWhiteSpace(tabla)) return string.Empty;
            string t = tabla.Trim();
            // Names with underscores only get their underscores replaced; the case split below
            // does not run for them.
            if (t.Contains('_')) return t.Replace('_', ' ');
            // «ventapago» -> «ventapago», «plAutorizacionPago» -> «pl Autorizacion
            // Pago».
            var sb = new System.Text.StringBuilder(t.Length + 8);
            for (int i = 0; i < t.Length; i++)
            {
                // A space goes only where a lowercase letter is followed by an uppercase one, so a
                // run of capitals such as "ID" stays together.
                if (i > 0 && char.IsUpper(t[i]) && !char.IsUpper(t[i - 1])) sb.Append(' ');
                sb.Append(t[i]);
            }
            return sb.ToString();
        }
        public static Resultado Decidir(IEnumerable<Referencia> referencias, bool busquedaCompleta, bool puedeDesactivar,
            string nombreFila = null)
        {
            // Null entries are dropped. A null list with a complete search ends in Puede.
            var refs = (referencias ?? Enumerable.Empty<Referencia>()).Where(r => r != null).ToList();

            // The row name is trimmed and put in quotes.
            string quien = string.IsNullOrWhiteSpace(nombreFila) ? "Este registro" : "«" + nombreFila.Trim() + "»";
            string alt = puedeDesactivar
                ? "Desactívelo (casilla «Activo») en lugar de borrarlo: deja de aparecer para capturar y los movimientos "
                  + "que ya lo usaron siguen diciendo de qué se trataba."
                : "Este catálogo no tiene casilla «Activo», así que la fila tiene que quedarse: cámbiele el nombre si ya no se usa, pero no la borre.";

            // Primero lo que SÍ se sabe.
            var usados = refs.Where(r => r.Verificada && r.Filas > 0).OrderByDescending(r => r.Filas)
                             .ThenBy(r => r.Titulo, StringComparer.OrdinalIgnoreCase).ToList();
            // Known uses win even when other tables could not be checked, because one proven use
            // is enough to refuse. The most-used tables are listed first.
            if (usados.Count > 0)
            {
                return new Resultado
                {
                    Veredicto   = Veredicto.EnUso,
                    Motivo      = quien + " ya se usó y no se puede borrar: " + Enumerar(usados) + ". "
                                + "Borrarlo dejaría esos movimientos sin decir a qué pertenecen, y los reportes de meses "
                                + "pasados cambiarían solos.",
                    Alternativa = alt,
                    EnUsoPor    = usados,
                };
            }

            // Después lo que NO se pudo revisar: si la búsqueda no fue completa o alguna
            // tabla no respondió, no se puede probar que nadie lo usó y no se borra.
            var sinVerificar = refs.Where(r => !r.Verificada).ToList();
            // Either an incomplete search or a single unchecked table blocks deletion. Neither one
            // is treated as zero uses.
            if (!busquedaCompleta || sinVerificar.Count > 0)
            {
                // If the search was incomplete but every listed table answered, no table is named.
                string pendientes = sinVerificar.Count > 0
                    ? " No se pudo revisar " + Enumerar(sinVerificar, conConteo: false) + "."
                    : string.Empty;
                return new Resultado
                {
                    Veredicto   = Veredicto.NoVerificable,
                    Motivo      = "No se pudo comprobar si " + quien.ToLowerInvariant() + " ya se usó, así que no se "
                                + "borra." + pendientes + " Que el sistema no lo vea no significa que no exista: "
                                + "borrarlo a ciegas es justo lo que deja movimientos huérfanos.",
                    Alternativa = alt,
                };
            }

            // This is reached only when every table was checked and none uses the row. An empty
            // list counts as nothing referencing it.
            return new Resultado
            {
                Veredicto = Veredicto.Puede,
                Motivo    = refs.Count == 0
                    ? quien + " no está referenciado en ninguna parte."
                    : $"{quien} no se ha usado en ninguno de los {refs.Count} lugares que lo pueden referenciar.",
            };
        }

        private static string Enumerar(List<Referencia> refs, bool conConteo = true)
        {
            // At most three places are named. Five give "a, b y c (y 2 lugares más)".
            var partes = refs.Take(3).Select(r =>
            {
                // Sin conteo para las referencias no verificadas: no hay ningún número
                // honesto que decir, así que se nombran los lugares.
                if (!conConteo) return r.Titulo;
                // When the count was cut off, Filas holds the cap, hence "más de".
                return r.Truncado ? $"más de {r.Filas:N0} en {r.Titulo}"
                     : r.Filas == 1 ? $"1 movimiento en {r.Titulo}" : $"{r.Filas:N0} en {r.Titulo}";
            }).ToList();
            // With no references, "partes" is empty and the list reads "(nada)".
            int otros = refs.Count - partes.Count;
            string lista = partes.Count switch
            {
                0 => "(nada)",
                1 => partes[0],
                _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1],
            };
            return otros > 0 ? $"{lista} (y {otros} lugar{(otros == 1 ? "" : "es")} más)" : lista;
        }

        /// <summary>El veredicto como un solo valor.</summary>
        public enum Veredicto
        {
            Puede,
            EnUso,
            /// <summary>No hay cómo <em>probar</em> que nadie lo usó: la búsqueda no fue
            /// completa o alguna tabla que debía responder no lo hizo.</summary>
            NoVerificable,
        }

        /// <summary>Una tabla del sistema donde podría estar guardado el registro y
        /// cuántas filas lo usan. El conteo solo se asigna si la consulta <b>se pudo
        /// ejecutar</b>; una tabla que no existe o no responde queda sin verificar
        /// para decirlo, en vez de contarse como "no se usó".</summary>
        public sealed class Referencia
        {
            /// <summary>
            /// When Truncado is set, this is the cap and not the real count.
            /// </summary>
            public long   Filas;
            public bool   Truncado;
            /// <summary>Cómo la llama la pantalla (el título de la tabla del reporte),
            /// para no mostrarle al operario nombres de tablas ni de columnas.</summary>
            public string Etiqueta;

            /// <summary>El nombre de la pantalla.</summary>
            public string Titulo
            {
                get
                {
                    // An empty or blank label falls back to the table name.
                    if (!string.IsNullOrWhiteSpace(Etiqueta)) return Etiqueta;
                    // Sin etiqueta, el nombre legible de la tabla.
                    return Legible(Tabla);
                }
            }

            public string Tabla = "";  // udtblcobrar, SalidaInventario, cfdi, ...
            public string Columna = "";  // serie, descripcion, idformadepago, ...

            /// <summary>Si la consulta se ejecutó. Una referencia sin verificar no cuenta,
            /// pero impide decir "no está en uso" y lo deja constar.</summary>
            public bool Verificada = true;
        }

        /// <summary>El resultado de una decisión. Los peros y el por-qué van en este
        /// objeto para que la UI y los tests lean lo mismo y no haya una capa que
        /// arme el mensaje distinto de la otra.</summary>
        public sealed class Resultado
        {
            public Veredicto Veredicto;

            /// <summary>Solo con <see cref="Veredicto.Puede"/>.
            /// <em>No se puede probar que nadie lo usó</em> no es <c>EnUso</c> ni
            /// <c>Puede</c> y no puede colarse por la rama en que se deja borrar.</summary>
            public bool PuedeBorrar => this.Veredicto == Veredicto.Puede;
            /// <summary>
            /// The alternative is filled in only for EnUso and NoVerificable; with Puede it stays
            /// empty.
            /// </summary>
            public string Motivo             = "";
            /// <summary>Qué hacer en lugar de borrar.</summary>
            public string Alternativa        = "";
            /// <summary>
            /// Filled only for EnUso, with the tables sorted by count; otherwise it is an empty
            /// list, never null.
            /// </summary>
            public List<Referencia> EnUsoPor = new();
        }
    }
}

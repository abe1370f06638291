using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// El orden de salida de los tiempos: el lugar de cada uno en el recorrido, y lo que una partida puede
    /// heredar de la última que se capturó. El orden es un dato de cada tiempo en el catálogo, no su id.
    /// </summary>
    public static class TiemposOrdenado
    {
        /// <summary>Prendido, los tiempos salen en orden.</summary>
        public const string ClaveActivo = "REST_TIEMPOS_ORDENADO";

        /// <summary>Prendido, una partida sin tiempo elegido hereda el de la última que se capturó.</summary>
        public const string ClaveAsignaUltimo = "REST_TIEMPO_ASIGNA_ULTIMO";

        /// <summary>El respaldo cuando una partida no hereda: preguntar el tiempo, o mandar el de siempre.</summary>
        public const string ClavePreguntar = "REST_TIEMPO_PREGUNTAR";

        /// <summary>Y por cancelar: <c>true</c> vuelve a preguntar bajo el selector; <c>false</c> lo quita.</summary>
        public const string ClaveCancelarAgrega = "REST_TIEMPO_CANCELAR_AGREGA";

        /// <summary>
        /// Con qué tiempo se captura una partida, en el orden en que se decide: el del artículo si es
        /// elegible; si no, el de la última capturada cuando se asigna a la última; si no, el primero del
        /// catálogo.
        /// </summary>
        public static int AlCapturar(CatalogoTiempos cat, int? delArticulo, int? ultimoCapturado,
                                     bool asignaUltimo)
        {
            // The item's own course wins first; an ineligible or null one falls through to
            // inheriting, then to the catalogue's first course.
            if (cat.EsElegible(delArticulo))
                return delArticulo!.Value;

            // Inheriting needs both the setting on and an eligible last course; otherwise the
            // first course is used even when a last one exists.
            if (asignaUltimo && cat.EsElegible(ultimoCapturado))
                return ultimoCapturado!.Value;

            return cat.Primero.Id;
        }

        /// <summary>
        /// El tiempo con el que se agrega al cancelar el selector, si el restaurante lo agrega con el sugerido.
        /// </summary>
        public static int? TrasCancelarSelector(bool agregaConSugerido, int sugerido)
            => agregaConSugerido ? sugerido : (int?)null;

        /// <summary>
        /// ¿Esta partida sale con los demás? El que está más atrás se espera; los que salen de inmediato, no.
        /// </summary>
        public static bool SeEnvia(CatalogoTiempos cat, bool activo, int? tiempoPartida, int? tiempoLlamado)
            => !activo
               || cat.SaleDeInmediato(tiempoPartida)
               || cat.Rango(tiempoPartida) <= cat.Rango(tiempoLlamado);

        /// <summary>
        /// El siguiente tiempo a mandar: el de menor rango entre los pendientes que están después del
        /// que se está mandando.
        /// 
        /// «Mandar espera» debe ofrecer uno y solo uno, el que le toca al cocinero; «Mandar todo» usa
        /// <see cref="MasTardio"/>. Son nombres distintos porque no son la misma operación.
        /// </summary>
        public static int? Siguiente(CatalogoTiempos cat, IEnumerable<int?> tiemposPendientes, int? tiempoLlamado)
        {
            // Ranks come from the catalogue's order, not from ids, so courses with ids 7 and 3 may
            // go out in either order.
            var llamado = cat.Rango(tiempoLlamado);
            int? mejor = null;

            foreach (var t in tiemposPendientes)
            {
                // Una partida que sale de inmediato no le toca a nadie «después».
                if (cat.SaleDeInmediato(t)) continue;

                var rango = cat.Rango(t);
                // Anything at or before the called rank has already gone out, so only later
                // courses are candidates.
                if (rango <= llamado) continue;          // ya se mandó
                // The lowest rank above the called one wins; on equal ranks the first pending
                // course seen is kept.
                if (mejor is null || rango < cat.Rango(mejor)) mejor = cat.Normalizar(t);
            }

            // Null when nothing pending is both later and not immediate, which hides the send-next
            // button.
            return mejor;
        }

        /// <summary>
        /// El que más se tarda entre varios tiempos, por su posición en el catálogo. Normaliza lo que
        /// recibe antes de devolverlo.
        /// </summary>
        public static int? MasTardio(CatalogoTiempos cat, IEnumerable<int?> tiempos)
        {
            // Null for an empty input; on equal ranks the first one seen is kept.
            int? mayor = null;

            foreach (var t in tiempos)
                if (mayor is null || cat.Rango(t) > cat.Rango(mayor))
                    mayor = cat.Normalizar(t);

            return mayor;
        }

        /// <summary>Si un tiempo, una vez enviado, toca avanzar la marca de «lo que se ha llamado».</summary>
        public static bool Avanza(CatalogoTiempos cat, int tiempo, int? tiempoLlamado)
            => cat.Rango(tiempo) > cat.Rango(tiempoLlamado);

        /// <summary>El nombre de un tiempo, para el botón y para el «mensaje» de la lista.</summary>
        public static string Nombre(CatalogoTiempos cat, int? tiempo) => cat.Nombre(tiempo);

        /// <summary>
        /// El rótulo del botón «mandar el siguiente», o <c>null</c> si ya no hay nada más.
        /// </summary>
        public static string? RotuloMandar(CatalogoTiempos cat, int? siguiente)
            => siguiente is { } s ? "▶  Mandar " + cat.Nombre(s) : null;

        /// <summary>
        /// La tabla <c>VALUES</c> del catálogo para SQL: id, <strong>orden</strong> y si sale de inmediato.
        /// </summary>
        public static string TablaSql(CatalogoTiempos cat)
        {
            // Each row is (id, rank, immediate flag), with the rank taken from the catalogue, so
            // SQL orders the same way the C# rule does.
            var sb = new StringBuilder("(VALUES ");
            for (int i = 0; i < cat.Todos.Count; i++)
            {
                var t = cat.Todos[i];
                // Rows are joined with commas; with an empty catalogue this yields "(VALUES )".
                if (i > 0) sb.Append(", ");
                sb.Append('(')
                  .Append(t.Id.ToString(CultureInfo.InvariantCulture)).Append(", ")
                  .Append(cat.Rango(t.Id).ToString(CultureInfo.InvariantCulture)).Append(", ")
                  .Append(t.SaleDeInmediato ? '1' : '0')
                  .Append(')');
            }
            return sb.Append(')').ToString();
        }

        /// <summary>
        /// El orden de un tiempo dentro del SQL —el <em>rango</em> con el que la regla de C# decide—.
        /// <c>columna</c> es el tiempo guardado y <c>siNoSeConoce</c> el orden cuando no está en el
        /// catálogo; por omisión, el rango de un tiempo sin elegir.
        /// </summary>
        public static string RangoSql(CatalogoTiempos cat, string columna, int? siNoSeConoce = null)
        {
            ValidarColumna(columna);
            // An id missing from the catalogue gets the rank of an unchosen course unless the
            // caller names another, matching what Rango does in C#.
            var noSeConoce = siNoSeConoce ?? cat.Rango(null);
            return $"ISNULL((SELECT tv.Rango FROM {TablaSql(cat)} tv(Id, Rango, Inmediato) " +
                   $"WHERE tv.Id = {columna}), {noSeConoce.ToString(CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Predicado SQL de «¿sale esta partida con los demás?», la misma decisión que
        /// <see cref="SeEnvia"/>. <c>columnaTiempo</c> es el tiempo guardado en la comanda y
        /// <c>columnaLlamado</c> lo que ya se mandó en la cuenta.
        /// </summary>
        public static string FiltroEnvioSql(CatalogoTiempos cat, string columnaTiempo, string columnaLlamado)
        {
            ValidarColumna(columnaTiempo);
            ValidarColumna(columnaLlamado);

            // A stored course that is not in the catalogue counts as immediate exactly when an
            // unchosen course does, as SaleDeInmediato(null) decides in C#.
            var inmediata = cat.SaleDeInmediato(null) ? 1 : 0;
            var inmediato = $"ISNULL((SELECT tv.Inmediato FROM {TablaSql(cat)} tv(Id, Rango, Inmediato) " +
                            $"WHERE tv.Id = {columnaTiempo}), {inmediata})";

            // This mirrors SeEnvia minus the "not active" case, so callers add this filter only
            // when ordered courses are switched on.
            return $"({inmediato} = 1 OR {RangoSql(cat, columnaTiempo)} <= {RangoSql(cat, columnaLlamado)})";
        }

        private static void ValidarColumna(string columna)
        {
            // Column text is pasted into SQL as it stands, so only column-like characters get
            // through.
            if (string.IsNullOrWhiteSpace(columna))
                throw new ArgumentException("columna vacía", nameof(columna));

            // Solo letras, dígitos y la puntuación de una columna: rechaza un `;` o un comentario.
            foreach (var c in columna)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '(' && c != ')' && c != ' ' && c != '@' && c != '=')
                    throw new ArgumentException($"«{columna}» no es una columna.", nameof(columna));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Sincronizacion
{
    /// <summary>
    /// Qué le falta a una tienda para poder usar el modo «siempre local» y la opción de
    /// borrar su espejo. Cada motivo describe algo que rompería datos o movería inventario
    /// por duplicado si se activara así.
    /// </summary>
    public static class ValidacionActivacion
    {
        /// <summary>Las versiones distintas se avisa hasta de cuántas se va a nombrar.</summary>
        public const int VersionesQueSeNombran = 5;

        /// <summary>
        /// Los motivos por los que esta tienda todavía no puede usar el modo o borrar su
        /// espejo. Lista vacía significa que no hay impedimento conocido.
        ///
        /// Es la misma para «siempre local» y para borrar el espejo porque los dos se
        /// apoyan en lo mismo: que el respaldo en seco recree el espejo de esta tienda
        /// idéntico, y que la base desde la que se considera terminada ya lleve todo lo
        /// que subieron las cajas.
        /// </summary>
        public static IReadOnlyList<string> Motivos(DatosActivacion d)
        {
            // A null input is rejected up front, so every later step can read the lists without
            // checking the container itself.
            if (d == null) throw new ArgumentNullException(nameof(d));
            var pend = new List<string>();

            // When this is true, the result is this single reason and nothing else. Any other
            // finding would have been measured against the central itself.
            if (d.MismaBase)
            {
                pend.Add("La cadena registrada de la tienda apunta a la misma base que la central: en «siempre local» " +
                         "cada tienda trabaja contra su propia base. Registre la cadena de la base de la tienda.");
                // La comparación de versiones, de almacenes y de serie fiscal se haría
                // contra la propia central y saldría «en orden»: solo sirve para avisar
                // que se está mirando la base equivocada.
                return pend;
            }

            // ── 1. Lo que hay que migrar ────────────────────────────────────────
            if (d.Cajas.Count == 0)
                pend.Add($"La tienda {d.IdTienda} no tiene ninguna caja activa en la central: no hay qué activar. " +
                         "Dé de alta sus cajas en Catálogos → Cajas.");

            // ── 2. Los folios de caja se nombran T{caja} ────────────────────────
            // Con bases separadas, dos tiendas con una caja del mismo número emitirían
            // los mismos folios.
            foreach (var c in d.Cajas.OrderBy(c => c.Numero))
            {
                // A till here is compared by its number against the till ids of every other store.
                // Each store is named once, in ascending order, so the message reads the same on
                // every run.
                var base2 = d.CajasDeOtrasTiendas
                    .Where(o => o.IdCaja == c.Numero)
                    .Select(o => o.IdTienda)
                    .Distinct()
                    .OrderBy(t => t)
                    .ToList();
                // There is one reason per clashing till. Two tills that both clash produce two
                // separate entries.
                if (base2.Count > 0)
                    pend.Add($"La caja {c.Numero} de esta tienda tiene el mismo número que una caja de la tienda {string.Join(", ", base2)}: " +
                             $"con bases separadas, las dos emitirían el mismo folio (T{c.Numero:D2}00000001). " +
                             $"Cambie el número en Catálogos → Cajas.");
            }

            // ── 3. Las series fiscales identifican la tienda ────────────────────
            var serie = SerieFiscalTienda.Resolver(d.IdTienda,
                d.Tiendas.FirstOrDefault(t => t.IdTienda == d.IdTienda).Serie);
            // Both sides go through Resolver, so a store whose series is blank or defaulted is
            // compared by the series it would actually use. Our own store is excluded so it never
            // matches itself.
            var otras = d.Tiendas
                .Where(t => t.IdTienda != d.IdTienda && SerieFiscalTienda.Resolver(t.IdTienda, t.Serie) == serie)
                .Select(t => t.IdTienda)
                .Distinct()
                .OrderBy(t => t)
                .ToList();
            if (otras.Count > 0)
                pend.Add($"La serie fiscal «{serie}» de esta tienda es también la de la tienda {string.Join(", ", otras)}: " +
                         $"con bases separadas, las dos numerarían las mismas facturas. " +
                         $"Capture una serie propia en Catálogos → Tiendas.");

            // ── 4. Cada caja mueve las existencias de un almacén propio ─────────
            var enEstas = new HashSet<int>(d.AlmacenesDeOtrasTiendas);
            foreach (var c in d.Cajas.OrderBy(c => c.Numero))
            {
                // The order of these checks matters. A till with no warehouse is reported first. A
                // warehouse owned by this store ends the check. A warehouse owned by another store
                // is a clash. Only an unowned warehouse is then looked up among the other stores'
                // warehouses.
                if (!c.IdAlmacen.HasValue)
                    pend.Add($"La caja {c.Numero} no tiene almacén en su ficha: sin él no se sabe qué existencias mueve. " +
                             $"Asígnele un almacén de esta tienda en Catálogos → Cajas.");
                else if (c.TiendaDelAlmacen == d.IdTienda)
                    continue;
                else if (c.TiendaDelAlmacen != null)
                    pend.Add($"La caja {c.Numero} usa el almacén {c.IdAlmacen}, que es de la tienda {c.TiendaDelAlmacen}: " +
                             $"dos bases moverían las mismas existencias. Asígnele un almacén de esta tienda en Catálogos → Cajas.");
                else if (enEstas.Contains(c.IdAlmacen.Value))
                    pend.Add($"La caja {c.Numero} usa el almacén {c.IdAlmacen}, que no es de ninguna tienda y también lo " +
                             $"usa una caja de otra tienda: dos bases moverían las mismas existencias. " +
                             $"Asígnele un almacén propio en Catálogos → Cajas.");
            }

            // ── 5. El modelo tiene que ser el mismo ─────────────────────────────
            // Por *versión* y no por total: con la misma cantidad a cada lado puede
            // faltar un Add-Migration y sobrar otro de la máquina en la que se generó
            // el instalador.
            var enCentral = new HashSet<string>(d.VersionesCentral.Select(Normalizar), StringComparer.OrdinalIgnoreCase);
            // Versions are trimmed, and null becomes empty before comparing. Case is ignored, so
            // "Init" and "init " count as the same migration.
            var enTienda = new HashSet<string>(d.VersionesTienda.Select(Normalizar), StringComparer.OrdinalIgnoreCase);

            // Each direction is sorted ordinally so the names listed are stable. The two
            // directions get separate reasons because the remedy differs: update the store or
            // update the central.
            var sinEnTienda = enCentral.Except(enTienda, StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(v => v, StringComparer.Ordinal)
                                       .ToList();
            var sinEnCentral = enTienda.Except(enCentral, StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(v => v, StringComparer.Ordinal)
                                       .ToList();

            if (sinEnTienda.Count > 0)
                pend.Add($"La central tiene {sinEnTienda.Count} migración(es) que la base de la tienda no ({Algunas(sinEnTienda)}): " +
                         $"actualice la tienda (Administración → Verificar/Reparar tablas) antes de activarla.");
            if (sinEnCentral.Count > 0)
                pend.Add($"La base de la tienda tiene {sinEnCentral.Count} migración(es) que la central no ({Algunas(sinEnCentral)}): " +
                         $"actualice la central antes de activar la tienda.");

            // ── 6. Un modo forzado con alcance se quedaría atrás ────────────────
            // Una fila de SYNC_MODO con alcance de tienda o de caja manda sobre la de la
            // base: cualquier valor que no sea «local siempre» haría que ahí se siguiera
            // sincronizando como antes.
            foreach (var t in d.ModoConAlcance)
            {
                // A scoped row that already reads as always-local needs no action and adds no
                // reason.
                if (SyncModo.Leer(t.Valor) == ModoSync.LocalSiempre) continue;     // 🟢 ya está de acuerdo

                // When a row carries a till, it is named by that till rather than by the store.
                var quien = t.IdCaja is { } caja ? $"la caja {caja}" : $"la tienda {t.IdTienda}";
                // A blank value is shown as "vacío", so the message never shows an empty gap.
                var valor = string.IsNullOrWhiteSpace(t.Valor) ? "vacío" : t.Valor.Trim();

                pend.Add($"La base de la tienda tiene SYNC_MODO={valor} para {quien}: esa fila tapa a la de la base y " +
                         $"ahí se seguiría sincronizando como antes. Quítela o cámbiela en Configuración → Generales con el alcance de esa caja antes de activar.");
            }

            // ── 7. Los ids fuera de la banda no subirían nunca ──────────────────
            foreach (var (tabla, filas, ejemplo) in d.FueraDeBanda.OrderBy(f => f.Item1, StringComparer.OrdinalIgnoreCase))
            {
                // Tables are reported in name order, ignoring case. The row count uses group
                // separators from the current culture, for example 12345 shown as "12,345".
                pend.Add($"La tabla {tabla} de la tienda tiene {filas:N0} renglón(es) con ids fuera de su banda que la " +
                         $"central no tiene (por ejemplo {ejemplo}): no subirían nunca. Esta tienda necesita incorporación " +
                         "manual de su historial antes de activarse.");
            }

            // ── 8. Los mismos ids con otro documento reemplazarían la central ───
            foreach (var (tabla, filas, ejemplo) in d.HistoriaDistinta.OrderBy(f => f.Item1, StringComparer.OrdinalIgnoreCase))
            {
                // This is kept separate from the out-of-band case. Here the ids match the central
                // but the document differs, so an upload would overwrite central rows instead of
                // skipping them.
                pend.Add($"La tabla {tabla} de la tienda tiene {filas:N0} renglón(es) con los mismos ids que la central " +
                         $"pero con otro folio o con otra fecha (por ejemplo {ejemplo}): son documentos distintos y la " +
                         "subida reemplazaría los de la central. Esta tienda necesita incorporación manual de su historial antes de activarse.");
            }

            // An empty list means no known blocker. The same list gates both always-local mode and
            // deleting the mirror.
            return pend;
        }

        private static string Normalizar(string v) => (v ?? string.Empty).Trim();

        /// <summary>
        /// For example, 7 versions show the first 5 followed by ", …". Exactly 5 show all five with
        /// no ellipsis.
        /// </summary>
        private static string Algunas(IReadOnlyList<string> versiones) =>
            string.Join(", ", versiones.Take(VersionesQueSeNombran)) +
            (versiones.Count > VersionesQueSeNombran ? ", …" : "");
    }
}

namespace IxriZo.Core.Restaurante
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    // =================================================================================
    //  Mesas, color y zonas POR TIENDA
    // -------------------------------------------------------------------------------
    //  Reglas puras, sin conexión a la base: qué mesas ve y ocupa cada tienda, a qué
    //  tienda se asigna una mesa sin tienda, cómo se reparten las zonas compartidas
    //  entre tiendas y los mensajes que permiten o impiden cambiar, desactivar o
    //  borrar mesas y zonas.
    // =================================================================================
    public static class MesasPorTienda
    {
        public const int VentanaComandas = 50000;

        // Largo máximo del nombre de zona.
        public const int LargoNombreZona = 50;

        // -------------------------------------------------- visibilidad por tienda
        // Si la base todavía no tiene la columna, todas las mesas son visibles.
        public static Visibilidad Resolver(int? idTiendaMesa, int idTiendaCaja, bool baseTieneColumna)
        {
            // Without the column there is no ownership to check, so every table is shown,
            // including those that do carry a store id.
            if (!baseTieneColumna)
            {
                return new Visibilidad(true, MotivoVisibilidad.BaseSinColumna);
            }

            // A store id of zero or less is treated like a missing one. Such tables are hidden in
            // every store, not shown in all of them.
            if (!idTiendaMesa.HasValue || idTiendaMesa.Value <= 0)
            {
                return new Visibilidad(false, MotivoVisibilidad.SinTienda);
            }

            return idTiendaMesa.Value == idTiendaCaja
                ? new Visibilidad(true, MotivoVisibilidad.DeEstaTienda)
                : new Visibilidad(false, MotivoVisibilidad.DeOtraTienda);
        }

        // El mismo criterio como predicado SQL, para filtrar en el SELECT:
        //
        //     WHERE <alias>IdTienda = @idTienda
        //
        // El alias puede ir con punto, sin punto o vacío. Alias y parámetro se
        // comprueban contra un identificador simple antes de armar el texto.
        public static string PredicadoSql(string alias, string parametroTienda = "@idTienda")
        {
            // The result always compares against the column, so a table with a null IdTienda never
            // matches. This agrees with Resolver returning SinTienda.
            return Prefijo(alias) + "IdTienda = " + Parametro(parametroTienda);
        }

        // ----------------------------------------------------- tienda de una mesa
        // A qué tienda pertenece una mesa que no tiene IdTienda todavía.
        //
        // El orden de evidencia, de duro a blando:
        //   1. CUENTA ABIERTA: la tienda de la cuenta abierta, si sigue existiendo.
        //   2. HISTORIAL: las tiendas existentes de sus comandas recientes. Con una sola,
        //      la respuesta; con varias, la única de ellas que siga activa.
        //   3. ÚNICA TIENDA ACTIVA: sin historial y con una sola tienda activa, esa.
        //   4. SIN EVIDENCIA: se deja en null y se dice cuál era la duda.
        public static Asignacion DecidirTienda(
            int? tiendaCuentaAbierta,
            IEnumerable<int> tiendasHistorial,
            IEnumerable<int> tiendasExistentes,
            IEnumerable<int> tiendasActivas)
        {
            HashSet<int> vivas = new HashSet<int>((tiendasExistentes ?? Enumerable.Empty<int>()).Where(t => t > 0));
            // Only active stores that also exist are counted. An active id missing from
            // tiendasExistentes is ignored by every later rule.
            HashSet<int> activas = new HashSet<int>((tiendasActivas ?? Enumerable.Empty<int>()).Where(vivas.Contains));

            // An open bill's store wins over any history, but only while that store still exists.
            // A deleted store falls through to the history check.
            if (tiendaCuentaAbierta.HasValue && vivas.Contains(tiendaCuentaAbierta.Value))
            {
                return new Asignacion(tiendaCuentaAbierta.Value,
                    MotivoAsignacion.CuentaAbierta,
                    "tiene una cuenta abierta de la tienda " + Num(tiendaCuentaAbierta.Value));
            }

            // Sorting makes Lista print the stores in a fixed order, for example "la usaron las
            // tiendas 2, 5".
            List<int> enHistorial = (tiendasHistorial ?? Enumerable.Empty<int>()).Where(vivas.Contains).Distinct().OrderBy(t => t).ToList();

            if (enHistorial.Count == 1)
            {
                return new Asignacion(enHistorial[0],
                    MotivoAsignacion.HistorialDeUnaTienda,
                    "sus comandas recientes son todas de la tienda " + Num(enHistorial[0]));
            }

            if (enHistorial.Count > 1)
            {
                // If stores 2 and 5 used the table and only 5 is still active, 5 is chosen. If
                // both or neither are active, the result stays null.
                List<int> siguenActivas = enHistorial.Where(activas.Contains).ToList();
                if (siguenActivas.Count == 1)
                {
                    return new Asignacion(siguenActivas[0],
                        MotivoAsignacion.UnicaActivaDeSuHistorial,
                        "la usaron las tiendas " + Lista(enHistorial) + " y de ellas solo la " + Num(siguenActivas[0]) + " sigue activa");
                }

                return new Asignacion(null,
                    MotivoAsignacion.VariasTiendas,
                    "la usaron las tiendas " + Lista(enHistorial) + " y no se puede decidir de cuál es sin adivinar");
            }

            // This is reached only with no usable history at all. A history that was ambiguous has
            // already returned at the earlier check.
            if (activas.Count == 1)
            {
                int unica = activas.First();
                return new Asignacion(unica,
                    MotivoAsignacion.UnicaTiendaActiva,
                    "no tiene comandas recientes y la base tiene una sola tienda activa (" + Num(unica) + ")");
            }

            return new Asignacion(null,
                MotivoAsignacion.SinEvidencia,
                activas.Count == 0
                    ? "no tiene comandas recientes y la base no tiene tiendas activas"
                    : "no tiene comandas recientes y la base tiene " + activas.Count + " tiendas activas");
        }

        // ------------------------------------------------------------- la zona
        // Se quitan los espacios de los extremos y se corta a LargoNombreZona.
        public static string NormalizarNombre(string nombre)
        {
            string limpio = (nombre ?? string.Empty).Trim();
            // TrimEnd after cutting makes sure a cut never leaves a trailing space. The result can
            // therefore be shorter than LargoNombreZona.
            return limpio.Length <= LargoNombreZona ? limpio : limpio.Substring(0, LargoNombreZona).TrimEnd();
        }

        // "Bar Central" y "bar central" son la misma zona.
        public static bool MismoNombre(string a, string b)
        {
            return string.Equals(NormalizarNombre(a), NormalizarNombre(b), StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------- plan de regularización
        // Por cada par (tienda, zona) en uso:
        //   - Si la tienda ya tiene una zona con ese nombre → se usa.
        //   - Si hay una compartida (tienda null) con ese nombre y solo un par usa ese
        //     nombre → la tienda la reclama.
        //   - En otro caso → se crea una zona propia, heredando el Orden de la
        //     compartida del mismo nombre si la hay.
        public static IReadOnlyList<PasoZona> PlanZonas(IEnumerable<(int IdTienda, string Zona)> usos, IEnumerable<ZonaExistente> zonas)
        {
            // The catalog is sorted by IdZona so that FirstOrDefault picks the lowest id when
            // several zones share a name in one store.
            List<ZonaExistente> catalogo = (zonas ?? Enumerable.Empty<ZonaExistente>()).OrderBy(z => z.IdZona).ToList();

            List<(int IdTienda, string Zona)> pares = new List<(int IdTienda, string Zona)>();
            foreach ((int IdTienda, string Zona) uso in usos ?? Enumerable.Empty<(int IdTienda, string Zona)>())
            {
                string nombre = NormalizarNombre(uso.Zona);
                // Pairs are deduplicated per store with the same case-insensitive rule as
                // MismoNombre, so "Bar" and "bar" in one store become a single pair and the first
                // spelling seen is the one kept. Store ids of zero or less and names that are
                // blank after trimming are dropped.
                if (uso.IdTienda > 0 && nombre.Length > 0 && !pares.Any(p => p.IdTienda == uso.IdTienda && MismoNombre(p.Zona, nombre)))
                {
                    pares.Add((uso.IdTienda, nombre));
                }
            }
            // Sorting by store, then case-insensitively, then ordinally makes the plan the same
            // whatever order the input arrives in. When two stores ask for the same shared zone,
            // the lower store id is handled first.
            pares = pares.OrderBy(p => p.IdTienda).ThenBy(p => p.Zona, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Zona, StringComparer.Ordinal).ToList();

            List<PasoZona> plan = new List<PasoZona>();
            HashSet<int> reclamadas = new HashSet<int>();
            foreach ((int IdTienda, string Zona) par in pares)
            {
                ZonaExistente mia = catalogo.FirstOrDefault(z => z.IdTienda == par.IdTienda && MismoNombre(z.Nombre, par.Zona));
                if (mia != null)
                {
                    // The zone's stored spelling is used instead of the pair's, so a difference
                    // only in case never renames an existing zone.
                    plan.Add(new PasoZona(AccionZona.Usar, par.IdTienda, mia.Nombre, mia.IdZona, mia.Orden));
                    continue;
                }

                ZonaExistente compartida = catalogo.FirstOrDefault(z => z.IdTienda == null && MismoNombre(z.Nombre, par.Zona));

                // Reclamar exige que un solo par use ese nombre y que la compartida no
                // haya sido reclamada ya.
                bool soloUnPar = pares.Count(p => MismoNombre(p.Zona, par.Zona)) == 1;
                // Add is called last so that a zone is only recorded as claimed when it really is
                // claimed. Because of this, a second claim on the same IdZona falls through to
                // Crear.
                if (compartida != null && soloUnPar && reclamadas.Add(compartida.IdZona))
                {
                    plan.Add(new PasoZona(AccionZona.Reclamar, par.IdTienda, compartida.Nombre, compartida.IdZona, compartida.Orden));
                }
                else
                {
                    // A created zone keeps the pair's normalized spelling and takes Orden 0 when
                    // there is no shared zone with the same name.
                    plan.Add(new PasoZona(AccionZona.Crear, par.IdTienda, par.Zona, null, compartida?.Orden ?? 0));
                }
            }

            return plan;
        }

        // ------------------------------------------- zonas compartidas sobrantes
        // Solo con EXACTAMENTE una tienda activa: las zonas compartidas (IdTienda null)
        // cuyo nombre no usa ninguna mesa y que no coinciden en nombre con una zona
        // propia de esa tienda. Se devuelven ordenadas por IdZona.
        public static IReadOnlyList<int> ZonasSinUsoParaUnicaTienda(IEnumerable<ZonaExistente> zonas, IEnumerable<(int IdTienda, string Zona)> usos, IEnumerable<int> tiendasActivas)
        {
            // Ids of zero or less and duplicates are dropped before counting, so [3, 3, 0] counts
            // as the single store 3.
            List<int> activas = (tiendasActivas ?? Enumerable.Empty<int>()).Where(t => t > 0).Distinct().ToList();
            if (activas.Count != 1)
            {
                return Array.Empty<int>();
            }

            int unica = activas[0];
            List<ZonaExistente> catalogo = new List<ZonaExistente>(zonas ?? Enumerable.Empty<ZonaExistente>());

            IEnumerable<(int IdTienda, string Zona)> mesas = usos ?? Enumerable.Empty<(int IdTienda, string Zona)>();
            // Names used by tables of any store count, not only the single active one, so a shared
            // zone that a table from an inactive store still names is never listed.
            List<string> nombresUsados = mesas.Select(u => NormalizarNombre(u.Zona)).Where(n => n.Length > 0).ToList();

            return catalogo
                .Where(z => !z.IdTienda.HasValue && z.Nombre.Length > 0)
                .Where(z => !nombresUsados.Any(n => MismoNombre(n, z.Nombre)))
                .Where(z => !catalogo.Any(o => o.IdTienda == unica && MismoNombre(o.Nombre, z.Nombre)))
                .OrderBy(z => z.IdZona)
                .Select(z => z.IdZona)
                .ToList();
        }

        // ---------------------------------------- zona de destino de una mesa movida
        // Nombre vacío → null. Si la tienda de destino ya tiene una zona con ese
        // nombre, se usa; si no, hay que crearla.
        public static (AccionZona Accion, int? IdZona, string Nombre)? ZonaDestino(string nombreZona, IEnumerable<ZonaExistente> zonasDeLaTiendaDestino)
        {
            string nombre = NormalizarNombre(nombreZona);
            if (nombre.Length == 0)
            {
                return null;
            }

            // When the destination store has more than one zone with the same name, the lowest
            // IdZona is used.
            ZonaExistente existente = (zonasDeLaTiendaDestino ?? Enumerable.Empty<ZonaExistente>())
                .OrderBy(z => z.IdZona)
                .FirstOrDefault(z => MismoNombre(z.Nombre, nombre));
            if (existente == null)
            {
                return (AccionZona.Crear, (int?)null, nombre);
            }

            return (AccionZona.Usar, existente.IdZona, existente.Nombre);
        }

        // -------------------------------------------- cambiar, desactivar y borrar mesas
        public static Veredicto PuedeCambiarDeTienda(string numero, bool tieneCuentaAbierta, int reservacionesPendientes)
        {
            string etiqueta = Etiqueta(numero);
            if (tieneCuentaAbierta)
            {
                return Veredicto.No("La mesa " + etiqueta + " tiene una cuenta abierta: se cobra o se pasa a otra mesa antes de cambiarla de tienda.");
            }

            if (reservacionesPendientes > 0)
            {
                return Veredicto.No("La mesa " + etiqueta + " tiene " + Plural(reservacionesPendientes, "reservación pendiente", "reservaciones pendientes") + ": cámbielas de mesa o cancélelas antes de pasarla a otra tienda.");
            }

            return Veredicto.Si;
        }

        public static Veredicto PuedeDesactivar(string numero, bool tieneCuentaAbierta, int reservacionesPendientes)
        {
            string etiqueta = Etiqueta(numero);
            if (tieneCuentaAbierta)
            {
                return Veredicto.No("La mesa " + etiqueta + " tiene una cuenta abierta: desactivarla la sacaría del plano con la cuenta adentro. Cóbrela o pásela a otra mesa primero.");
            }

            if (reservacionesPendientes > 0)
            {
                return Veredicto.No("La mesa " + etiqueta + " tiene " + Plural(reservacionesPendientes, "reservación pendiente", "reservaciones pendientes") + ": cámbielas de mesa o cancélelas antes de desactivarla.");
            }

            return Veredicto.Si;
        }

        public static Veredicto PuedeBorrar(string numero, int comandas, int reservaciones, int periodosDeTiempo, int gruposQueEncabeza)
        {
            List<string> quien = new List<string>();
            // Every kind of usage found is listed together, so staff see all the reasons at once.
            // For example: "2 comandas, 1 reservación".
            if (comandas > 0) quien.Add(Plural(comandas, "comanda", "comandas"));
            if (reservaciones > 0) quien.Add(Plural(reservaciones, "reservación", "reservaciones"));
            if (periodosDeTiempo > 0) quien.Add(Plural(periodosDeTiempo, "periodo de tiempo cobrado", "periodos de tiempo cobrados"));
            if (gruposQueEncabeza > 0) quien.Add(Plural(gruposQueEncabeza, "grupo de mesas unidas", "grupos de mesas unidas"));

            if (quien.Count == 0)
            {
                return Veredicto.Si;
            }

            return Veredicto.No("La mesa " + Etiqueta(numero) + " ya se usó (" + string.Join(", ", quien) + "): no se borra, se desactiva.");
        }

        // ============================== la zona también se desactiva, no se borra
        public static Veredicto PuedeDesactivarZona(string nombre, int mesasActivas)
        {
            // Only active tables block deactivating a zone, while PuedeBorrarZona counts every
            // table, inactive ones included.
            if (mesasActivas <= 0)
            {
                return Veredicto.Si;
            }

            return Veredicto.No("La zona «" + NormalizarNombre(nombre) + "» tiene " + Plural(mesasActivas, "mesa activa", "mesas activas") + ": páselas a otra zona o desactívelas antes.");
        }

        public static Veredicto PuedeBorrarZona(string nombre, int mesas)
        {
            if (mesas <= 0)
            {
                return Veredicto.Si;
            }

            return Veredicto.No("La zona «" + NormalizarNombre(nombre) + "» tiene " + Plural(mesas, "mesa", "mesas") + ": no se borra, se desactiva.");
        }

        // -------------------------------------- con qué mesas se ocupa una cuenta
        // Una cuenta solo ocupa mesas de su propia tienda. Con la columna ausente el
        // criterio no existe: toda mesa es sentable.
        public static Veredicto MesaParaCuenta(string numero, int? idTiendaMesa, int idTiendaCuenta, string nombreTiendaMesa, bool baseTieneColumna)
        {
            if (!baseTieneColumna)
            {
                return Veredicto.Si;
            }

            string etiqueta = Etiqueta(numero);
            // With the column present, a table without a store can't be seated by any register,
            // which matches Resolver's SinTienda.
            if (!idTiendaMesa.HasValue || idTiendaMesa.Value <= 0)
            {
                return Veredicto.No("La mesa " + etiqueta + " no tiene tienda asignada, así que no se puede ocupar. Se asigna en ⚙ Configuración → Mesas…");
            }

            if (idTiendaMesa.Value != idTiendaCuenta)
            {
                // When no store name is given, the message falls back to showing the numeric id.
                string la = string.IsNullOrWhiteSpace(nombreTiendaMesa) ? "la tienda " + Num(idTiendaMesa.Value) : "«" + nombreTiendaMesa.Trim() + "»";
                return Veredicto.No("La mesa " + etiqueta + " es de " + la + ", no de esta tienda: se ocupa desde una caja de esa sucursal.");
            }

            return Veredicto.Si;
        }

        // ------------------------------------------------- textos de mensaje común

        // nombreTienda "" → "Esta tienda".
        public static string NumeroRepetido(string numero, string nombreTienda)
        {
            string quien = string.IsNullOrWhiteSpace(nombreTienda) ? "Esta tienda" : "«" + nombreTienda.Trim() + "»";
            return quien + " ya tiene una mesa «" + (numero ?? string.Empty).Trim() + "». Puede estar desactivada: búsquela en el catálogo y reactívela, o use otro número.";
        }

        // El aviso del plano con lo que NO se ve.
        //   visibles==0 → la sala está vacía: se dice si no hay mesas o cuántas son
        //                  sin tienda o de otras tiendas.
        //   visibles>0  → se avisa de las mesas sin tienda que no salen en ningún
        //                  plano; sin ellas, no hay aviso.
        public static string AvisoPlano(string nombreTienda, int visibles, int sinTienda, int deOtrasTiendas)
        {
            string quien = string.IsNullOrWhiteSpace(nombreTienda) ? "Esta tienda" : "«" + nombreTienda.Trim() + "»";
            // Negative counts are clamped to zero so they never show up in the text. A visibles
            // value of zero or less is treated as an empty floor.
            sinTienda = Math.Max(0, sinTienda);
            deOtrasTiendas = Math.Max(0, deOtrasTiendas);

            if (visibles <= 0)
            {
                if (sinTienda == 0 && deOtrasTiendas == 0)
                {
                    return quien + " no tiene mesas. Se dan de alta en ⚙ Configuración → Mesas…";
                }

                List<string> cuales = new List<string>();
                if (sinTienda > 0) cuales.Add(Plural(sinTienda, "mesa sin tienda asignada", "mesas sin tienda asignada"));
                if (deOtrasTiendas > 0) cuales.Add(Plural(deOtrasTiendas, "mesa de otra tienda", "mesas de otras tiendas"));
                return quien + " no tiene mesas asignadas. Hay " + string.Join(" y ", cuales) + ": se asignan en ⚙ Configuración → Mesas…";
            }

            if (sinTienda > 0)
            {
                return Mayuscula(Plural(sinTienda, "mesa sin tienda asignada no se ve", "mesas sin tienda asignada no se ven")) + " en ningún plano: se asignan en ⚙ Configuración → Mesas…";
            }

            // With tables visible, tables from other stores produce no warning, because seeing
            // only its own tables is normal for a store.
            return string.Empty;
        }

        // ----------------------------------------------------------------- helpers
        private static readonly Regex Identificador = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

        internal static string Prefijo(string alias)
        {
            // The alias is trimmed and any trailing dots removed, so "m", "m." and " m.. " all
            // give "m.". A blank alias gives no prefix.
            string limpio = (alias ?? string.Empty).Trim().TrimEnd('.');
            if (limpio.Length == 0)
            {
                return string.Empty;
            }

            // The alias is checked against the identifier pattern before it goes into the SQL
            // text, so any other character throws instead of reaching the query.
            if (!Identificador.IsMatch(limpio))
            {
                throw new ArgumentException("«" + alias + "» no es un alias de SQL válido.", nameof(alias));
            }

            return limpio + ".";
        }

        internal static string Parametro(string parametro)
        {
            string limpio = (parametro ?? string.Empty).Trim();
            // The parameter must be "@" followed by a simple identifier. A lone "@", a missing "@"
            // or any other character throws ArgumentException.
            if (limpio.Length < 2 || limpio[0] != '@' || !Identificador.IsMatch(limpio.Substring(1)))
            {
                throw new ArgumentException("«" + parametro + "» no es un parámetro de SQL válido.", nameof(parametro));
            }

            return limpio;
        }

        private static string Etiqueta(string numero)
        {
            string limpio = (numero ?? string.Empty).Trim();
            return limpio.Length == 0 ? "(sin número)" : limpio;
        }

        private static string Num(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        private static string Lista(IEnumerable<int> tiendas)
        {
            return string.Join(", ", tiendas.Select(Num));
        }

        internal static string Plural(int n, string singular, string plural)
        {
            // Only exactly 1 takes the singular form, so 0 and negative counts use the plural.
            // Invariant "N0" groups with commas, so 1500 gives "1,500 mesas".
            return n == 1 ? "1 " + singular : n.ToString("N0", CultureInfo.InvariantCulture) + " " + plural;
        }

        internal static string Mayuscula(string s)
        {
            // A null string throws here. Every call in this file passes the result of Plural,
            // which is never empty.
            if (s.Length == 0)
            {
                return s;
            }

            char primera = char.ToUpperInvariant(s[0]);
            return primera + s.Substring(1);
        }

        public readonly struct Visibilidad
        {
            public Visibilidad(bool visible, MotivoVisibilidad motivo)
            {
                Visible = visible;
                Motivo = motivo;
            }

            public bool Visible { get; }

            public MotivoVisibilidad Motivo { get; }
        }

        public readonly struct Asignacion
        {
            public Asignacion(int? idTienda, MotivoAsignacion motivo, string explicacion)
            {
                IdTienda = idTienda;
                Motivo = motivo;
                // Explicacion is never null, so callers can show it without a null check.
                Explicacion = explicacion ?? string.Empty;
            }

            // null = sin evidencia suficiente: esa mesa NO se adivina ni se le da una tienda.
            public int? IdTienda { get; }

            public MotivoAsignacion Motivo { get; }

            public string Explicacion { get; }
        }

        public sealed class ZonaExistente
        {
            public ZonaExistente(int idZona, int? idTienda, string nombre, int orden)
            {
                IdZona = idZona;
                // Store ids of zero or less are stored as null, which makes the zone shared. This
                // matches how Resolver treats them.
                IdTienda = idTienda.HasValue && idTienda.Value > 0 ? idTienda : null;
                // The name is normalized here, so every comparison against Nombre in PlanZonas and
                // ZonaDestino uses the trimmed, cut-down form.
                Nombre = NormalizarNombre(nombre);
                Orden = orden;
            }

            public int IdZona { get; }

            // null → COMPARTIDA entre tiendas.
            public int? IdTienda { get; }

            public string Nombre { get; }

            public int Orden { get; }
        }

        // Una acción del plan de regularización de zonas (PlanZonas).
        public enum AccionZona
        {
            // La zona de la tienda ya existe con el mismo nombre: se usa tal cual.
            Usar,

            // Existe una compartida con ese nombre y solo un par la usa: pasa a ser de
            // la tienda, con su Orden.
            Reclamar,

            // Falta la zona: se crea, HEREDANDO el Orden de la compartida del mismo nombre.
            Crear,
        }

        public sealed class PasoZona
        {
            public PasoZona(AccionZona accion, int idTienda, string nombre, int? idZona, int orden)
            {
                Accion = accion;
                IdTienda = idTienda;
                Nombre = nombre;
                IdZona = idZona;
                Orden = orden;
            }

            public AccionZona Accion { get; }

            public int IdTienda { get; }

            public string Nombre { get; }

            // Solo en Usar y en Reclamar: la zona que ya existe.
            public int? IdZona { get; }

            public int Orden { get; }
        }

        public readonly struct Veredicto
        {
            private Veredicto(bool permitido, string explicacion)
            {
                Permitido = permitido;
                Explicacion = explicacion ?? string.Empty;
            }

            public bool Permitido { get; }

            public string Explicacion { get; }

            /// <summary>
            /// A new value is returned on each access, with an empty Explicacion.
            /// </summary>
            public static Veredicto Si
            {
                get { return new Veredicto(true, string.Empty); }
            }

            public static Veredicto No(string explicacion)
            {
                return new Veredicto(false, explicacion);
            }
        }

        public enum MotivoVisibilidad
        {
            // Le pertenece a esta tienda y por eso se ve y se ocupa.
            DeEstaTienda,

            // Le pertenece a otra tienda: en esta no se ve ni se ocupa.
            DeOtraTienda,

            // La base tiene la columna y la mesa no tiene tienda: no se ve en ninguna.
            SinTienda,

            // La base todavía no trae la columna: todas las mesas se ven.
            BaseSinColumna,
        }

        public enum MotivoAsignacion
        {
            CuentaAbierta,
            HistorialDeUnaTienda,
            UnicaActivaDeSuHistorial,
            UnicaTiendaActiva,
            VariasTiendas,
            SinEvidencia,
        }
    }
}

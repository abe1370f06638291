using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxriZo.Core.Configuracion
{
    /// <summary>
    /// La regla del contexto de caja: valida la caja de esta computadora junto con su tienda
    /// y su almacén. La ficha dice dos tiendas posibles: <c>IdTienda</c> es la tienda de la
    /// que es la caja, y el almacén de la ficha puede ser de otra. Se validan juntas: almacén
    /// de la propia tienda o sin tienda asignada, salvo la casilla de opción; con la casilla
    /// encendida se permite y se explica al configurador.
    ///
    /// Estados que distingue la regla (cada uno con su texto):
    ///  - Sin caja número o no positivo en el <c>.ini</c>. → SinCajaEnIni.
    ///  - No hay conexión con la base. → SinBase.
    ///  - El catálogo respondió y no hay la fila. → NoExiste.
    ///  - La caja está desactivada. → Inactiva.
    ///  - Sin tienda asignada. → SinTienda.
    ///  - Sin almacén asignado. → SinAlmacen.
    ///  - Con tienda y almacén propios pero el almacén es de otra tienda, sin la casilla de
    ///    opción. → AlmacenDeOtraTienda.
    /// </summary>
    public static class ContextoCajaRegla
    {
        /// <summary>La casilla por caja del catálogo.</summary>
        public const string ClaveAlmacenOtraTienda = "CAJA_ALMACEN_OTRA_TIENDA";

        /// <summary>El texto de la casilla (Configuración → Generales), uno solo para que no se copie.</summary>
        public const string TextoCasilla = "Una caja puede usar el almacén de otra tienda";

        /// <summary>
        /// Resuelve la caja de esta computadora contra la ficha ya leída. <paramref name="ficha"/>
        /// es <c>null</c> cuando la caja no se encontró; el caso de la ficha que no se pudo
        /// leer entra por <see cref="FichaIlegible"/>.
        /// </summary>
        public static ResultadoContextoCaja Resolver(string idCajaIni, bool hayBase,
            FichaCaja? ficha)
        {
            var caja = LeerEntero(idCajaIni);
            // The parse accepts only plain digits. "+5", "-1", "1,000" and blank all give null and
            // land here, and so does an explicit 0.
            if (caja is null or <= 0)
                return No(EstadoCaja.SinCajaEnIni, null,
                    "Esta computadora no tiene una caja asignada. Elija la caja al iniciar o " +
                    "en Configuración → Generales → Caja de esta computadora.");

            if (!hayBase)
                return No(EstadoCaja.SinBase, caja,
                    "No fue posible leer la ficha de la caja porque no hay conexión con la base " +
                    "de datos. Verifique la conexión e intente de nuevo.");

            // A sheet that belongs to another register counts as not found. It does not fall
            // through to the later checks with the wrong register's store and warehouse.
            if (ficha is null || ficha.IdCaja != caja)
                return No(EstadoCaja.NoExiste, caja,
                    $"La caja {caja} que tiene asignada esta computadora no existe en el " +
                    "catálogo. Elija la caja al iniciar o en Configuración → Generales → " +
                    "Caja de esta computadora.");

            if (!ficha.Activa)
                return No(EstadoCaja.Inactiva, caja,
                    $"La caja {caja} está desactivada. Elija otra caja para esta computadora o " +
                    "reactívela en Catálogos → Cajas.");

            if (ficha.IdTienda is null or <= 0)
                return No(EstadoCaja.SinTienda, caja,
                    $"La caja {caja} no tiene tienda asignada. Complete la tienda y el almacén " +
                    "en Catálogos → Cajas.");
            if (ficha.IdAlmacen is null or <= 0)
                return No(EstadoCaja.SinAlmacen, caja,
                    $"La caja {caja} no tiene almacén asignado. Complete la tienda y el almacén " +
                    "en Catálogos → Cajas.");

            // A warehouse whose store is null or not positive counts as shared. It skips this
            // block and reaches Usable with no warning.
            if (ficha.TiendaDelAlmacen is int tiendaDelAlmacen && tiendaDelAlmacen > 0
                && tiendaDelAlmacen != ficha.IdTienda)
            {
                // The checkbox only turns the rejection into a warning. The state is still Usable,
                // with Motivo empty and the explanation in Aviso.
                if (!ficha.PermiteAlmacenOtraTienda)
                    return No(EstadoCaja.AlmacenDeOtraTienda, caja,
                        $"El almacén {ficha.IdAlmacen} de la caja {caja} es de la tienda " +
                        $"{tiendaDelAlmacen}, no de la tienda {ficha.IdTienda} de la caja. " +
                        $"Asigne en Catálogos → Cajas un almacén de la tienda {ficha.IdTienda} o " +
                        $"uno compartido, o habilite «{TextoCasilla}» " +
                        "en Configuración → Generales.");

                // Permitido: se avisa al configurar, no se esconde.
                return new ResultadoContextoCaja(EstadoCaja.Usable, caja,
                    ficha.IdTienda, ficha.IdAlmacen, "")
                {
                    Aviso = $"La caja {caja} es de la tienda {ficha.IdTienda} y usa el almacén " +
                        $"{ficha.IdAlmacen}, que es de la tienda {tiendaDelAlmacen}: lo que " +
                        "venda esta caja se descuenta de las existencias de esa otra tienda. " +
                        $"Está permitido por la casilla «{TextoCasilla}» de Configuración → " +
                        "Generales; si no es lo que se pretende, corrija el almacén en Catálogos " +
                        "→ Cajas."
                };
            }

            // Reached when the warehouse belongs to the register's own store or to no store, so
            // there is nothing to warn about.
            return new ResultadoContextoCaja(EstadoCaja.Usable, caja,
                ficha.IdTienda, ficha.IdAlmacen, "");
        }

        /// <summary>
        /// El contexto cuando la caja, o la tienda de la caja, cambió durante la sesión: hay que
        /// reiniciar antes de registrar cualquier operación.
        /// </summary>
        public static ResultadoContextoCaja ReinicioPendiente(int? idCajaNueva) => No(
            EstadoCaja.ReinicioPendiente, idCajaNueva,
            "La caja de esta computadora, o la tienda de esa caja, cambió durante la sesión. " +
            "Antes de registrar cualquier operación es necesario reiniciar IxriZo: la sesión " +
            "abierta conserva la tienda y la caja con que se inició. Cierre IxriZo y vuelva a " +
            "abrirlo.");

        /// <summary>
        /// Si la ficha guardada exige reiniciar: solo con sesión abierta y la ficha activa,
        /// cuando la ficha es la de la caja de la sesión y tiene una tienda distinta de la
        /// tienda de la sesión.
        /// </summary>
        public static bool FichaGuardadaExigeReinicio(bool haySesion, int? cajaDeLaSesion,
            int? tiendaDeLaSesion, int idCajaGuardada, int? tiendaGuardada, bool activa) =>
            haySesion && activa && cajaDeLaSesion == idCajaGuardada && tiendaGuardada is > 0
                && tiendaGuardada != tiendaDeLaSesion;

        /// <summary>
        /// La caja del .ini cuando la base respondió pero no se pudo leer su ficha. Sin caja
        /// válida en el .ini se resuelve igual que <see cref="Resolver"/>; si no, el texto dice
        /// «no se pudo leer», no «no existe».
        /// </summary>
        public static ResultadoContextoCaja FichaIlegible(string idCajaIni)
        {
            // Passing no database reuses Resolver's .ini parsing. Only SinBase proves the .ini
            // held a valid register, so any other state (SinCajaEnIni) goes back unchanged.
            var r = Resolver(idCajaIni, false, null);
            if (r.Estado != EstadoCaja.SinBase) return r;
            // Keeps the state and IdCaja from Resolver, and replaces only the wording and the
            // read-failure flag.
            return r with
            {
                LecturaFallida = true,
                Motivo = $"La base de datos respondió, pero no fue posible leer la ficha de la caja " +
                    $"{r.IdCaja} en el catálogo de cajas; el detalle quedó en la bitácora. Intente de " +
                    $"nuevo; si se repite, ejecute Verificar/Reparar tablas o comuníquese a soporte."
            };
        }


        /// <summary>
        /// Qué se llena en el formulario con una ficha ya leída y los datos del .ini. Con una
        /// ficha nula o caja desactivada, ambos vienen nulos. Pura: el llamador entrega la
        /// tienda y el almacén como literales y las consultas al catálogo como funciones.
        /// </summary>
        public static AutocompletadoFicha DecidirAutocompletado(FichaCaja? ficha,
            string? tiendaIni, string? almacenIni,
            Func<int, bool> tiendaExiste, Func<int, AlmacenDeLaFicha?> almacen,
            Func<int, bool> permiteOtraTienda)
        {
            if (ficha is null || !ficha.Activa)
                return new AutocompletadoFicha(null, null);

            int? tienda = null;
            // The store from the .ini is used only when the sheet has none, the value parses as
            // positive, and the catalog confirms it exists. Otherwise it stays null, so the form
            // never overwrites a store already on the sheet.
            if (ficha.IdTienda is null or <= 0 && LeerEntero(tiendaIni) is { } t1
                && t1 > 0 && tiendaExiste(t1))
                tienda = t1;
            // The warehouse check needs the store the register will actually have: the sheet's own
            // store, or else the one just filled from the .ini.
            int? idTienda = ficha.IdTienda is > 0 ? ficha.IdTienda : tienda;

            int? almacenLlena = null;
            if (ficha.IdAlmacen is null or <= 0 && LeerEntero(almacenIni) is { } a1 && a1 > 0)
            {
                // Mismo reglamento que el guardado: almacén sin tienda, de la tienda de la caja
                // o con la casilla de esa tienda encendida.
                var aLleno = almacen(a1);
                // The warehouse must come back with the same id that was asked for. With no store
                // known, only a warehouse without a store can be filled in. The checkbox lookup
                // takes the register's store id, not the warehouse's.
                if (aLleno is not null && aLleno.IdAlmacen == a1
                    && (aLleno.IdTienda is not > 0
                        || idTienda is not null
                            && (aLleno.IdTienda == idTienda || permiteOtraTienda(idTienda.Value))))
                    almacenLlena = a1;
            }
            return new AutocompletadoFicha(tienda, almacenLlena);
        }

        /// <summary>
        /// Si el valor guardado de la casilla la enciende: «TRUE» o «SI» sin distinguir
        /// mayúsculas, o «1». Cualquier otro valor la deja apagada.
        /// </summary>
        public static bool CasillaEncendida(string? valor)
        {
            var v = (valor ?? string.Empty).Trim();
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "1", StringComparison.Ordinal)
                || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null means unchanged, so there is nothing to save. Otherwise it gives the literal
        /// CasillaEncendida recognizes, or "FALSE".
        /// </summary>
        public static string? CapturaCasilla(bool cargada, bool marcada) =>
            cargada == marcada ? null : marcada ? "TRUE" : "FALSE";

        /// <summary>
        /// Lo que le falta a la ficha antes de guardarse, leídos el formulario y el catálogo.
        /// Con la caja desactivada no pide nada.
        /// </summary>
        public static ValidacionFichaCaja ValidarFicha(int? idTienda, int? idAlmacen,
            AlmacenDeLaFicha? almacen, bool permiteOtraTienda = false, bool activa = true)
        {
            if (!activa)
                return new ValidacionFichaCaja(FaltaFichaCaja.Ninguna, "");

            // Zero or negative ids count as missing, the same as null.
            bool sinTienda = idTienda is null or <= 0;
            bool sinAlmacen = idAlmacen is null or <= 0;
            if (sinTienda && sinAlmacen)
                return new ValidacionFichaCaja(FaltaFichaCaja.TiendaYAlmacen,
                    "Faltan la tienda y el almacén de la caja. Una caja sin ellos no puede " +
                    "vender: indique la tienda a la que pertenece y el almacén del que " +
                    "descuenta la mercancía.");
            if (sinTienda)
                return new ValidacionFichaCaja(FaltaFichaCaja.Tienda,
                    "Falta la tienda de la caja. Una caja sin tienda no puede vender: indique " +
                    "la tienda a la que pertenece.");
            if (sinAlmacen)
                return new ValidacionFichaCaja(FaltaFichaCaja.Almacen,
                    "Falta el almacén de la caja. Una caja sin almacén no puede vender: " +
                    "indique el almacén del que descuenta la mercancía.");

            // A lookup that returns nothing, or a different warehouse, means the chosen id is no
            // longer in the catalog.
            if (almacen is null || almacen.IdAlmacen != idAlmacen)
                return new ValidacionFichaCaja(FaltaFichaCaja.AlmacenNoExiste,
                    $"El almacén {idAlmacen} ya no existe en el catálogo. Indique otro almacén " +
                    "para la caja.");
            // idAlmacen!.Value cannot fail here because sinAlmacen already returned. A warehouse
            // without a store (t null or not positive) is always accepted.
            if (!permiteOtraTienda && almacen.IdTienda is int t && t > 0 && t != idTienda)
                return new ValidacionFichaCaja(FaltaFichaCaja.AlmacenDeOtraTienda,
                    $"El almacén {Etiqueta(almacen.Nombre, idAlmacen!.Value, "almacén")} " +
                    $"pertenece a otra tienda: {Etiqueta(almacen.NombreTienda, t, "tienda")}. " +
                    $"Indique un almacén de la tienda de la caja o uno sin tienda asignada, o " +
                    $"habilite «{TextoCasilla}» en Configuración → Generales.");

            return new ValidacionFichaCaja(FaltaFichaCaja.Ninguna, "");
        }

        /// <summary>
        /// Compara la tienda y el almacén del <c>.ini</c> con lo resuelto. Pura, y con el mismo
        /// parseo que <see cref="Resolver"/>.
        /// </summary>
        public static DiferenciaIni CompararIniViejo(string? tiendaIni, string? almacenIni,
            ResultadoContextoCaja r)
        {
            // Whitespace-only values count as empty, so a .ini with both keys blank reports
            // nothing to compare.
            bool llenas = !string.IsNullOrWhiteSpace(tiendaIni)
                || !string.IsNullOrWhiteSpace(almacenIni);
            // Fuera de Usable no se compara: no hay una caja válida contra la cual hacerlo.
            if (r.Estado != EstadoCaja.Usable || !llenas)
                return new DiferenciaIni(llenas, false, null, null);

            var tienda = LeerEntero(tiendaIni);
            var almacen = LeerEntero(almacenIni);
            // A value that is blank or does not parse never counts as a mismatch. Example: tienda
            // "3" against IdTienda 3 with almacen "x" still matches.
            bool coincide =
                (tienda is null || tienda == r.IdTienda)
                && (almacen is null || almacen == r.IdAlmacen);
            return new DiferenciaIni(true, !coincide, tienda, almacen);
        }

        /// <summary>
        /// El mensaje del contexto para el cajero: mismo estado y misma caja, solo cambia el
        /// tono. En usable, sin caja en el .ini y sin base se devuelve intacto.
        /// </summary>
        public static ResultadoContextoCaja DeCajero(ResultadoContextoCaja r, string? usuario)
        {
            // These states are not the cashier's register assignment, so the configurer's text is
            // kept as it is.
            if (r.Estado is EstadoCaja.Usable or EstadoCaja.SinCajaEnIni or EstadoCaja.SinBase)
                return r;
            // Sin usuario se nombra al cajero «de la sesión».
            var quien = string.IsNullOrWhiteSpace(usuario) ? "de la sesión" : usuario.Trim();
            var suya = $"La caja {r.IdCaja} asignada al cajero {quien}";
            // Only Motivo changes. Estado and IdCaja stay as they were, so callers branching on
            // the state behave the same.
            return r with { Motivo = r.Estado switch
            {
                EstadoCaja.NoExiste =>
                    $"{suya} no existe en el catálogo. Corrija la caja del cajero en " +
                    "Administración → Usuarios y permisos.",
                EstadoCaja.Inactiva =>
                    $"{suya} está desactivada. Corrija la caja del cajero en Administración → " +
                    "Usuarios y permisos o reactívela en Catálogos → Cajas.",
                EstadoCaja.SinTienda =>
                    $"{suya} no tiene tienda asignada. Complete la tienda y el almacén en " +
                    "Catálogos → Cajas.",
                EstadoCaja.AlmacenDeOtraTienda => $"{suya} usa un almacén de otra tienda. {r.Motivo}",
                EstadoCaja.ReinicioPendiente => r.Motivo,
                _ =>
                    $"{suya} no tiene almacén asignado. Complete la tienda y el almacén en " +
                    "Catálogos → Cajas.",
            } };
        }

        /// <summary>
        /// With a blank name it falls back to the kind plus the id, for example "almacén 7".
        /// Otherwise it gives "«Centro» (7)".
        /// </summary>
        private static string Etiqueta(string? nombre, int id, string que) =>
            string.IsNullOrWhiteSpace(nombre) ? $"{que} {id}" : $"«{nombre.Trim()}» ({id})";

        /// <summary>
        /// Failure results never carry a store or a warehouse.
        /// </summary>
        private static ResultadoContextoCaja No(EstadoCaja e, int? idCaja, string motivo) =>
            new(e, idCaja, null, null, motivo);

        private static int? LeerEntero(string? s)
        {
            // Solo enteros sin signo ni separadores, con cultura invariante.
            return int.TryParse(s?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out var v) ? v : null;
        }
    }

    /// <summary>Un origen de secretos que no se pudo revisar.</summary>
    /// <param name="Donde">Como se menciona en el mensaje («conexion.ini»).</param>
    /// <param name="Motivo">La causa tal como llegó.</param>
    public readonly record struct FallaInventarioSecretos(string Donde, string Motivo)
    {
        /// <summary>Una línea: «ORIGEN: no se pudo leer (motivo)».</summary>
        public string Texto => Donde + ": no se pudo leer (" + Motivo + ")";
    }

    /// <summary>La descripción del estado de los secretos.</summary>
    /// <param name="Texto">La línea informativa: el conteo y qué convendría.</param>
    /// <param name="Juicio">Bueno / Alerta / Malo.</param>
    /// <param name="Detalle">El tooltip con la causa de cada origen que no se pudo revisar, uno por línea; vacío cuando no hay ninguno.</param>
    public readonly record struct DescripcionSecretos(
        string Texto, JuicioSecretos Juicio, string Detalle);

    /// <summary>
    /// El conteo del estado de los secretos de la caja: cuántos usan la llave compartida y
    /// cuántos siguen amarrados a esta computadora. Un conteo incompleto se informa como tal,
    /// no se cuenta como ausente.
    /// </summary>
    public static class EstadoSecretos
    {
        /// <summary>Cuántos orígenes se nombran en la línea; los demás se cuentan.</summary>
        public const int LugaresEnRenglon = 2;

        /// <summary>Tope del motivo que se cita.</summary>
        public const int LargoMaximoMotivo = 240;

        /// <summary>
        /// La línea del conteo, pura sobre lo que ya se computó: la llave, los dos números y
        /// los orígenes que no se pudieron leer.
        /// </summary>
        public static DescripcionSecretos Describir(bool hayLlave, int portables, int porMaquina,
            IReadOnlyList<FallaInventarioSecretos> fallas)
        {
            // The total shown in the lines is the portable secrets plus the machine-bound ones.
            int l = portables + porMaquina;
            var reales = Reales(fallas);
            // Unreadable origins take priority over the key state. The count cannot be trusted, so
            // the verdict is Malo even with a key, and the missing key is only added to the
            // detail.
            if (reales.Count > 0)
            {
                string t = $"CONTEO INCOMPLETO: no se pudo leer {Lugares(reales)}. De lo demás, " +
                    $"{portables} con la llave compartida y {porMaquina} amarrados a esta computadora. " +
                    "El motivo aparece al pasar el cursor.";
                var det = new StringBuilder("No se pudieron revisar todos los secretos, así que el conteo está incompleto:");
                foreach (var f in reales) det.Append("\n  • ").Append(f.Donde.Trim()).Append(": ")
                    .Append(MotivoCorto(f.Motivo));
                if (!hayLlave) det.Append("\n\nAdemás, esta caja NO tiene llave compartida.");
                det.Append("\n\nMientras no se corrija, no se puede afirmar que las demás cajas lean " +
                    "los secretos. ").Append("El detalle queda también en la bitácora.");
                return new DescripcionSecretos(t, JuicioSecretos.Malo, det.ToString());
            }
            // With no key, every counted secret is treated as readable only by this machine,
            // whatever the split between the two numbers.
            if (!hayLlave)
                return new DescripcionSecretos(
                    $"Esta caja NO tiene llave compartida: sus {l} secretos cifrados solo los puede leer " +
                    "esta computadora. En las demás cajas el sistema dirá que faltan credenciales.",
                    JuicioSecretos.Malo, string.Empty);
            // Any secret still bound to this machine gives an Alerta, even if only 1 of 10.
            if (porMaquina > 0)
                return new DescripcionSecretos(
                    $"Llave configurada, pero {porMaquina} de {l} secretos siguen amarrados a esta " +
                    "computadora. Use «Aplicar y migrar» para pasarlos a la llave compartida.",
                    JuicioSecretos.Alerta, string.Empty);
            return new DescripcionSecretos(
                $"Llave configurada y los {l} secretos son legibles por cualquier caja que tenga " +
                "esta misma llave en su conexion.ini.",
                JuicioSecretos.Bueno, string.Empty);
        }

        /// <summary>
        /// El aviso antes de aplicar la llave con los orígenes que no se pudieron leer; vacío
        /// cuando no hay ninguno.
        /// </summary>
        public static string AvisoAntesDeAplicar(IReadOnlyList<FallaInventarioSecretos> fallas)
        {
            // Only failures with a named origin are listed. If all of them lack one, no warning is
            // shown.
            var reales = Reales(fallas);
            if (reales.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            sb.Append("ATENCIÓN: en este momento no se pudieron leer todos los secretos. Los de estos orígenes " +
                "no se van a migrar:");
            foreach (var f in reales) sb.Append("\n  • ").Append(f.Donde.Trim()).Append(": ")
                .Append(MotivoCorto(f.Motivo));
            // Origins that could not be read are not migrated, so after they recover the migration
            // must be run again.
            sb.Append("\n\nConviene corregirlo antes de aplicar la llave. Si se continúa, habrá que repetir " +
                "«Aplicar y migrar» ").Append("cuando esos orígenes se puedan leer.");
            return sb.ToString();
        }

        /// <summary>
        /// Las fallas con origen, una por origen (sin distinguir mayúsculas); las que no tienen
        /// origen no se pueden citar y quedan fuera.
        /// </summary>
        private static List<FallaInventarioSecretos> Reales(IReadOnlyList<FallaInventarioSecretos> fallas)
        {
            var lista = new List<FallaInventarioSecretos>();
            // A null list counts as no failures.
            if (fallas is null) return lista;
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fallas)
            {
                // Record struct fields can be null even though declared non-null, hence the
                // fallback.
                var donde = (f.Donde ?? string.Empty).Trim();
                // A failure with a blank origin cannot be named in the message, so it is dropped.
                if (donde.Length == 0) continue;
                // Duplicates are compared trimmed and case-insensitively. The first failure for
                // each origin is kept, so its reason is the one shown.
                if (vistos.Add(donde)) lista.Add(f);
            }
            return lista;
        }

        /// <summary>
        /// Hasta <see cref="LugaresEnRenglon"/> nombres separados por «; » y, de haber más, «y
        /// N más».
        /// </summary>
        private static string Lugares(IReadOnlyList<FallaInventarioSecretos> reales)
        {
            var t = new StringBuilder();
            int m = Math.Min(reales.Count, LugaresEnRenglon);
            for (int i = 0; i < m; i++)
            {
                if (i > 0) t.Append("; ");
                t.Append(reales[i].Donde.Trim());
            }
            // Example with four origins a, b, c, d: "a; b y 2 más".
            if (reales.Count > m) t.Append(" y ").Append(reales.Count - m).Append(" más");
            return t.ToString();
        }

        /// <summary>Una línea y corta; un motivo vacío se sustituye por una leyenda.</summary>
        private static string MotivoCorto(string motivo)
        {
            // Line breaks are flattened so each reason stays on its own bullet line.
            var m = (motivo ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (m.Length == 0) return "sin motivo registrado";
            // Over 240 characters it is cut to 240, trailing space is removed and "…" is appended.
            return m.Length > LargoMaximoMotivo ? m[..LargoMaximoMotivo].TrimEnd() + "…" : m;
        }
    }
}

using IxriZo.Core.Datos;
using IxriZo.Core.Ayuda;

namespace IxriZo.Core.Security;

/// <summary>
/// Presenta la tabla de funciones del puesto como un árbol de tres niveles — área, subárea, acción — para
/// poder decir "a esta área le doy N de M".
///
/// <para>El segundo nivel es la agrupación interna de <see cref="PermisosMesero.DelPiso"/>. Un área sin
/// subáreas queda pegada a sus acciones, sin el renglón extra.</para>
/// </summary>
public static class PermisosPorArea
{
    // ── Los que NO deben concederse a un supervisor ───────────────────────────────────────────

    /// <summary>Texto de la columna para una acción que sólo es estricta en algunas acciones.</summary>
    public const string TextoSinSupervisorEnParte = "En algunas acciones";

    /// <summary>Si la acción no debe concederse a un supervisor.</summary>
    public static bool NoAdmiteSupervisor(string clave) => AyudaPermiso.EsEstrictaConocida(clave);

    /// <summary>Lo que muestra la columna de supervisor: "Sí", <see cref="TextoSinSupervisorEnParte"/> o nada.</summary>
    public static string TextoSinSupervisor(string clave) =>
        NoAdmiteSupervisor(clave) ? "Sí"
        : AyudaPermiso.EsEstrictaEnAlgunasAcciones(clave) ? TextoSinSupervisorEnParte
        : string.Empty;

    // ── El árbol que el editor pinta ──────────────────────────────────────────────────────────

    /// <summary>El área de la tabla si existe; si no, <c>SIN_CLASIFICAR</c>.</summary>
    public static string AreaEfectiva(string area) =>
        area is not null && AreasPermiso.Existe(area) ? area : "SIN_CLASIFICAR";

    /// <summary>
    /// La subárea de una acción; <c>null</c> para las que no tienen una propia.
    ///
    /// <para>Sólo el restaurante tiene subáreas: los grupos de <c>PermisosMesero.DelPiso</c>.</para>
    /// </summary>
    public static string? SubareaDe(string clave, string? area)
    {
        // The comparison is ordinal and case-sensitive, so only the exact area "RESTAURANTE" gets
        // subareas.
        if (!string.Equals(area, "RESTAURANTE", StringComparison.Ordinal)) return null;

        // Las del restaurante que no están en `DelPiso` caen en la administración del restaurante.
        return PermisosMesero.DelPiso.FirstOrDefault(f => string.Equals(f.Clave, clave, StringComparison.OrdinalIgnoreCase))?.Grupo
               ?? SubareaAdministracionRestaurante;
    }

    /// <summary>Sin subárea primero, luego los grupos del piso en su orden, y lo demás al final.</summary>
    private static int OrdenSubarea(string? subarea)
    {
        if (subarea is null) return 0;

        // Groups not in GruposDelPiso, including SubareaAdministracionRestaurante, get 100 and
        // sort after all floor groups. Example: "Las partidas" gives 2, no subarea gives 0.
        var indice = Array.IndexOf(GruposDelPiso, subarea);
        return indice < 0 ? 100 : indice + 1;
    }

    /// <summary>
    /// Subárea de las acciones del restaurante que no están en ningún grupo del piso.
    /// </summary>
    public const string SubareaAdministracionRestaurante = "Administración del restaurante";

    // Los grupos del piso, en el orden en que se muestran.
    private static readonly string[] GruposDelPiso =
    [
        "La cuenta",
        "Las partidas",
        "Dinero: rebajas y precio",
        "Mesas y meseros",
        "Consultas y tableros"
    ];

    /// <summary>
    /// Una función del catálogo, con su área, su texto y su módulo.
    /// </summary>
    public sealed record Funcion(string Clave, string Area, string Texto, string? Modulo, bool Sensible);

    /// <summary>Un renglón del árbol — área, subárea o acción (sólo las acciones traen <c>Clave</c>); las áreas llevan <c>IdPadre == 0</c>.</summary>
    public sealed record Nodo(int Id, int IdPadre, string Texto, string? Clave, string? Area, string? Subarea);

    /// <summary>
    /// El árbol Área → Subárea → Acción, numerado en orden y con el padre de cada renglón en <c>IdPadre</c>.
    /// </summary>
    public static IReadOnlyList<Nodo> Arbol(IEnumerable<Funcion> funciones)
    {
        // Created once per call and reused for every group, so all action rows are sorted with the
        // same es-MX case-insensitive comparison.
        var porTexto = StringComparer.Create(new System.Globalization.CultureInfo("es-MX"), true);

        // Una clave repetida se queda con su primera fila, con el área ya corregida.
        var limpias = funciones
            .GroupBy(f => f.Clave, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First() with { Area = AreaEfectiva(g.First().Area) })
            .ToList();

        var nodos = new List<Nodo>();
        var siguiente = 1;

        // Areas come out in the order of AreasPermiso.Todas, and an area with no functions gets no
        // row. A function whose area is not in the table ends up under SIN_CLASIFICAR, which
        // appears only if Todas contains that key.
        foreach (var area in AreasPermiso.Todas)
        {
            var delArea = limpias.Where(f => string.Equals(f.Area, area.Clave, StringComparison.Ordinal)).ToList();
            if (delArea.Count == 0) continue;

            // Ids are assigned in the order rows are added, so every parent has a smaller id than
            // its children, and 0 is never used as an Id, which keeps IdPadre == 0 meaning an
            // area.
            var idArea = siguiente++;
            nodos.Add(new Nodo(idArea, 0, area.Nombre, null, area.Clave, null));

            foreach (var grupo in delArea.GroupBy(f => SubareaDe(f.Clave, f.Area)).OrderBy(g => OrdenSubarea(g.Key)))
            {
                var idPadre = idArea;
                // Actions without a subarea hang directly from the area row; no intermediate row
                // is made for them.
                if (grupo.Key is not null)
                {
                    idPadre = siguiente++;
                    nodos.Add(new Nodo(idPadre, idArea, grupo.Key, null, area.Clave, grupo.Key));
                }

                // Orden por texto, con la cultura es-MX y sin distinguir mayúsculas.
                foreach (var f in grupo.OrderBy(x => x.Texto, porTexto))
                    nodos.Add(new Nodo(siguiente++, idPadre, f.Texto, f.Clave, area.Clave, grupo.Key));
            }
        }

        return nodos;
    }

    /// <summary>Las claves de acción que caen bajo un renglón de área o de subárea.</summary>
    public static IEnumerable<string> ClavesDe(Nodo grupo, IEnumerable<Funcion> funciones) =>
        funciones
            .Where(f => string.Equals(AreaEfectiva(f.Area), grupo.Area, StringComparison.Ordinal)
                     && (grupo.Subarea is null || string.Equals(SubareaDe(f.Clave, AreaEfectiva(f.Area)), grupo.Subarea, StringComparison.Ordinal)))
            .Select(f => f.Clave)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    public enum EstadoConjunto { Nada, Parte, Todo }

    /// <summary>
    /// Cuántas de <paramref name="claves"/> están en <paramref name="concedidas"/>, y con eso el estado de la casilla.
    ///
    /// <para>Las mismas claves que decidieron el total son las que se cuentan.</para>
    /// </summary>
    public static (int Concedidas, int Total, EstadoConjunto Estado) EstadoDe(
        IEnumerable<string> claves, IReadOnlySet<string> concedidas)
    {
        int total = 0, dentro = 0;
        // The keys are enumerated only once, so a lazy sequence such as the one from ClavesDe is
        // counted and checked in the same pass.
        foreach (var c in claves)
        {
            total++;
            if (concedidas.Contains(c)) dentro++;
        }
        var estado = dentro == 0 ? EstadoConjunto.Nada : dentro == total ? EstadoConjunto.Todo : EstadoConjunto.Parte;
        return (dentro, total, estado);
    }

    /// <summary><c>"2 de 7"</c>.</summary>
    public static string Conteo(int concedidas, int total) => $"{concedidas} de {total}";

    /// <summary>
    /// Al presionar un área se concede si alguna de las visibles aún no está concedida; si ya están todas, no.
    /// </summary>
    public static bool AlPresionarAreaConcede(IEnumerable<string> visibles, IReadOnlySet<string> concedidas) =>
        visibles.Any(c => !concedidas.Contains(c));

    /// <summary>
    /// Toda palabra del filtro tiene que <b>empezar</b> alguna de las del texto, del nombre del área y, con
    /// <paramref name="detalleTecnico"/>, de la clave y el módulo de la función.
    ///
    /// <para>Una palabra del filtro de seis letras o más coincide también con el inicio recortado de ella:
    /// sus primeras <c>máx(5, largo − 3)</c> letras.</para>
    /// </summary>
    public static bool Coincide(Funcion f, string? consulta, bool detalleTecnico)
    {
        // Filter and text go through the same normalisation before splitting, so the ordinal
        // comparisons below see both sides in one form.
        var busqueda = DividirEnPalabras(TextoBusqueda.Normalizar(consulta));
        // An empty or all-punctuation query matches every function.
        if (busqueda.Length == 0) return true;

        // Without detalleTecnico the key and module are left out, so searching by a key code only
        // works with technical detail on. A null Modulo adds no extra word.
        var haystack = DividirEnPalabras(TextoBusqueda.Normalizar(
            f.Texto + " " + AreasPermiso.Buscar(AreaEfectiva(f.Area)).Nombre
            + (detalleTecnico ? " " + f.Clave + " " + f.Modulo : "")));
        return busqueda.All(p => PalabracaInicioDe(p, haystack));
    }

    private static string[] DividirEnPalabras(string texto) =>
        [.. System.Text.RegularExpressions.Regex.Split(texto, @"[^a-zA-Z0-9]+").Where(p => !string.IsNullOrEmpty(p))];

    private static bool PalabracaInicioDe(string palabra, string[] haystack)
    {
        foreach (var w in haystack)
        {
            // La forma directa: la palabra del texto empieza con la del filtro.
            if (w.StartsWith(palabra, StringComparison.Ordinal)) return true;

            // Una palabra larga del filtro coincide también con su inicio recortado.
            if (palabra.Length >= 6)
            {
                // Example: a 9-letter filter word also matches on its first 6 letters, and a 6- or
                // 7-letter word on its first 5; words under 6 letters only match whole.
                var prefijo = Math.Max(5, palabra.Length - 3);
                if (w.StartsWith(palabra[..prefijo], StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    // ── Visibilidad de los módulos ────────────────────────────────────────────────────────────

    /// <summary>El módulo al que pertenece cada área.</summary>
    public static readonly IReadOnlyDictionary<string, string> ModuloDeArea =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["RESTAURANTE"]     = "RESTAURANTE",
            ["PRODUCCION"]      = "PRODUCCION",
            ["NOMINAS"]         = "NOMINA",
            ["LAVANDERIA"]      = "LAVANDERIA",
            ["ESTACIONAMIENTO"] = "ESTACIONAMIENTO",
            ["FARMACIA"]        = "FARMACIA",
            ["FRANQUICIAS"]     = "FRANQUICIAS",
            ["CONTABILIDAD"]    = "CONTABILIDAD",
        };

    /// <summary>
    /// Las claves que <b>sí se muestran aun con su módulo apagado</b>, por área.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> ClavesConModuloApagado =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["PRODUCCION"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "FUNC_PROD_ORDEN_CREAR",
                "FUNC_PROD_ORDEN_APLICAR",
                "FUNC_PROD_ORDEN_CANCELAR",
                "FUNC_PROD_REPORTE",
            },
        };

    /// <summary>
    /// Si un área se muestra: siempre con <paramref name="mostrarApagados"/> o sin módulo propio; si no, cuando su
    /// módulo no está apagado o cuando tiene claves que se muestran aun así.
    /// </summary>
    public static bool AreaVisible(string? area, Func<string, bool?> moduloHabilitado, bool mostrarApagados)
    {
        if (mostrarApagados) return true;

        var efectiva = AreaEfectiva(area);
        // Un área sin módulo propio siempre se muestra.
        if (!ModuloDeArea.TryGetValue(efectiva, out var codigo)) return true;

        // A module reported as null (unknown) counts as enabled; only an explicit false hides the
        // area. An area with keys that are shown anyway stays visible so those keys keep a parent
        // row.
        return moduloHabilitado(codigo) is not false || ClavesConModuloApagado.ContainsKey(efectiva);
    }

    /// <summary>
    /// Si una función se muestra: con su módulo apagado sólo las de <see cref="ClavesConModuloApagado"/>.
    /// </summary>
    public static bool FuncionVisible(Funcion f, Func<string, bool?> moduloHabilitado, bool mostrarApagados)
    {
        if (mostrarApagados) return true;

        var efectiva = AreaEfectiva(f.Area);
        // Se pregunta por el área corregida, la misma con la que el árbol agrupa.
        if (!ModuloDeArea.TryGetValue(efectiva, out var codigo)) return true;

        // With the module off, only keys listed for this same corrected area stay visible; the set
        // compares case-insensitively.
        return moduloHabilitado(codigo) is not false
            || (ClavesConModuloApagado.TryGetValue(efectiva, out var claves) && claves.Contains(f.Clave));
    }

    /// <summary>
    /// Lo que hay que conceder y retirar al puesto.
    /// </summary>
    public sealed record Plan(IReadOnlyList<string> Conceder, IReadOnlyList<string> Retirar)
    {
        public bool Vacio => Conceder.Count == 0 && Retirar.Count == 0;
    }

    /// <summary>
    /// Compara lo marcado ahora con lo que había al cargar, sólo entre las casillas presentadas; ambas listas
    /// salen ordenadas.
    /// </summary>
    public static Plan PlanPuesto(IReadOnlySet<string> alCargar, IReadOnlySet<string> ahora, IReadOnlySet<string> presentadas)
    {
        // Only presented keys are compared, so a key granted at load but hidden by a filter or a
        // switched-off module is never withdrawn by accident.
        var conceder = presentadas.Where(c => ahora.Contains(c) && !alCargar.Contains(c)).OrderBy(c => c, StringComparer.Ordinal).ToList();
        var retirar = presentadas.Where(c => !ahora.Contains(c) && alCargar.Contains(c)).OrderBy(c => c, StringComparer.Ordinal).ToList();
        return new Plan(conceder, retirar);
    }

    /// <summary>Una función presentable al usuario, con lo que el puesto le da de inicio y su valor explícito al cargar.</summary>
    public sealed record FuncionUsuario(string Clave, bool PorPuesto, bool? ExplicitoAlCargar);

    /// <summary>Las claves explícitas del usuario que hay que borrar y las que hay que insertar con su valor.</summary>
    public sealed record PlanUsuario(
        IReadOnlyList<string> Borrar,
        IReadOnlyList<(string Clave, bool Valor)> Insertar)
    {
        public bool Vacio => Borrar.Count == 0 && Insertar.Count == 0;
    }

    public enum EstadoUsuario { SegunPuesto, Concedido, Denegado }

    /// <summary>El estado inicial según el valor explícito al cargar.</summary>
    public static EstadoUsuario EstadoInicial(bool? explicito) =>
        explicito == true ? EstadoUsuario.Concedido
        : explicito == false ? EstadoUsuario.Denegado
        : EstadoUsuario.SegunPuesto;

    /// <summary>Si el usuario tendrá la función: lo explícito manda y, si no hay, lo del puesto.</summary>
    public static bool EfectivoUsuario(bool porPuesto, EstadoUsuario estado) => estado switch
    {
        EstadoUsuario.Concedido => true,
        EstadoUsuario.Denegado  => false,
        _ => porPuesto,
    };

    /// <summary>De dónde le viene una función al usuario, como se la muestra cada cajita.</summary>
    public static string OrigenUsuario(bool porPuesto, bool? explicito) => (explicito, porPuesto) switch
    {
        (false, _)    => "Denegado al usuario",
        (true, true)  => "Concedido (ya incluido en el puesto)",
        (true, false) => "Concedido al usuario",
        _             => porPuesto ? "Heredado del puesto" : "No incluida en el puesto",
    };

    /// <summary>
    /// Sólo entran las claves presentadas cuyo estado elegido difiere del inicial: cada una se borra y, si lo
    /// elegido no coincide con lo del puesto, se inserta con su valor. Ambas listas salen ordenadas.
    /// </summary>
    public static PlanUsuario PlanUsuarioDe(
        IEnumerable<FuncionUsuario> alCargar,
        IReadOnlyDictionary<string, EstadoUsuario> elegidos,
        IReadOnlySet<string> presentadas)
    {
        // Choices are copied into a case-insensitive dictionary so a key chosen as "func_x"
        // matches a loaded "FUNC_X"; if two choices differ only by case, the later one enumerated
        // wins.
        var vigentes = new Dictionary<string, EstadoUsuario>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in elegidos) vigentes[kv.Key] = kv.Value;

        var presentes = new HashSet<string>(presentadas, StringComparer.OrdinalIgnoreCase);

        var borrar = new List<string>();
        var insertar = new List<(string Clave, bool Valor)>();
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in alCargar)
        {
            // A key repeated in alCargar is handled only at its first occurrence; later rows with
            // the same key (any case) are ignored, even if they carry different values.
            if (!vistas.Add(f.Clave) || !presentes.Contains(f.Clave)) continue;
            // A loaded function with no choice recorded is left untouched.
            if (!vigentes.TryGetValue(f.Clave, out var estado)) continue;
            // A choice equal to the initial state produces nothing, so reselecting the same box
            // after toggling it leaves no pending change.
            if (estado == EstadoInicial(f.ExplicitoAlCargar)) continue;

            // Every changed key is deleted first, so an insert never collides with an explicit
            // value loaded earlier.
            borrar.Add(f.Clave);
            // The override is written only when it differs from the role: choosing Concedido on a
            // function the role already grants just deletes the explicit row, and choosing
            // Denegado on one the role lacks does the same. Example: PorPuesto true, chosen
            // Denegado, gives Borrar [clave] and Insertar [(clave, false)].
            var valor = estado switch
            {
                EstadoUsuario.Concedido => f.PorPuesto ? null : (bool?)true,
                EstadoUsuario.Denegado  => f.PorPuesto ? (bool?)false : null,
                _ => null,                                             // SegunPuesto: sólo se borra
            };
            if (valor is { } v) insertar.Add((f.Clave, v));
        }

        // Ordinal order gives the same output for the same input regardless of culture.
        borrar.Sort(StringComparer.Ordinal);
        insertar.Sort((x, y) => string.CompareOrdinal(x.Clave, y.Clave));
        return new PlanUsuario(borrar, insertar);
    }

    /// <summary>
    /// El conjunto que quedará del lado del servidor: <c>concedidasActuales ∪ Conceder ∖ Retirar</c>.
    ///
    /// <para>Las claves que ninguno de los dos toca quedan intactas. Si una clave aparece de los dos lados,
    /// retirarla manda.</para>
    /// </summary>
    public static HashSet<string> Resultado(IReadOnlySet<string> actuales, Plan plan)
    {
        // The copy uses a case-insensitive comparer regardless of the comparer of actuales, so "A"
        // and "a" collapse into one entry.
        var resultado = new HashSet<string>(actuales, StringComparer.OrdinalIgnoreCase);
        resultado.UnionWith(plan.Conceder);
        // Removal runs after the union, so a key in both Conceder and Retirar ends up absent.
        resultado.ExceptWith(plan.Retirar);
        return resultado;
    }
}

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Una fila de la tabla de ruteo: en este punto de impresión se preparan
/// los artículos de esta categoría.
/// </summary>
public readonly struct ReglaRuteo
{
    public int IdPuntoImpresion { get; }
    public int IdCategoria { get; }

    /// <summary>Caja donde rige la regla. <c>null</c> = en cualquier caja.</summary>
    public int? IdCaja { get; }

    public bool Activo { get; }

    public ReglaRuteo(int idPuntoImpresion, int idCategoria, int? idCaja = null, bool activo = true)
    {
        IdPuntoImpresion = idPuntoImpresion;
        IdCategoria = idCategoria;
        IdCaja = idCaja;
        Activo = activo;
    }
}

/// <summary>
/// Caja → punto donde se imprime el combinado de una cuenta.
/// Con <see cref="IdCaja"/> en <c>null</c> la asignación es general.
/// </summary>
public readonly struct AsignacionCuenta
{
    public int? IdCaja { get; }
    public int IdPuntoImpresion { get; }
    public AsignacionCuenta(int? idCaja, int idPuntoImpresion)
    {
        IdCaja = idCaja;
        IdPuntoImpresion = idPuntoImpresion;
    }
}

/// <summary>
/// Destino de impresión de una partida: en qué punto(s) tiene que
/// salir la comanda. Puede ser VARIOS y lleva el motivo cuando no hay
/// a dónde mandarla.
/// </summary>
public readonly struct DestinoImpresion
{
    /// <summary>
    /// Puntos donde DEBE salir la comanda. Vacío = no hay a dónde
    /// mandarla y <see cref="Motivo"/> lo explica.
    /// </summary>
    public IReadOnlyList<int> Puntos { get; }

    /// <summary>True cuando el destino vino de una regla DE CAJA.</summary>
    public bool PorCaja { get; }

    /// <summary>Por qué no se puede resolver. Vacío si se resolvió.</summary>
    public string Motivo { get; }

    public DestinoImpresion(IReadOnlyList<int> puntos, bool porCaja, string motivo)
    {
        Puntos = puntos ?? Array.Empty<int>();
        PorCaja = porCaja;
        Motivo = motivo ?? string.Empty;
    }

    /// <summary>True si hay a dónde mandar la comanda.</summary>
    public bool Resuelto => Puntos.Count > 0;
}

/// <summary>
/// Cuál punto de impresión le toca a cada partida. Dos niveles:
///
///   1. <b>Reglas de caja</b> de esa caja en especial.
///   2. <b>Reglas generales</b> (caja <c>null</c>) cuando la caja no
///      tiene regla propia para la categoría.
///
/// Puramente lógico: lee una lista de reglas ya cargada.
/// </summary>
public static class RuteoImpresion
{
    /// <summary>
    /// Qué punto(s) de impresión atienden los artículos de una
    /// categoría, en la caja dada. Uno por regla: a veces una
    /// categoría se prepara en dos estaciones y la comanda sale en las
    /// dos.
    /// </summary>
    /// <param name="idCategoria">Categoría del artículo.</param>
    /// <param name="idCaja">Caja dueña de la mesa; <c>null</c> = sin caja conocida.</param>
    /// <param name="reglas">Tabla completa (de caja y generales).</param>
    public static DestinoImpresion Resolver(int idCategoria, int? idCaja,
        IReadOnlyList<ReglaRuteo> reglas)
        => Resolver(idCategoria, idCaja, reglas, null);

    /// <summary>
    /// Private overload shared by the public Resolver (no live-point filter) and by Destinos, which
    /// passes puntosVivos so inactive points drop out before the two levels are compared.
    /// </summary>
    private static DestinoImpresion Resolver(int idCategoria, int? idCaja,
        IReadOnlyList<ReglaRuteo> reglas,
        IReadOnlyCollection<int>? puntosVivos)
    {
        if (reglas is null || reglas.Count == 0)
            return new DestinoImpresion(Array.Empty<int>(), false,
                "No hay puntos de impresión configurados: la comanda no llegaría a ninguna estación.");

        // SortedSet removes duplicate points and keeps the returned list in ascending order, so
        // output does not depend on rule order.
        var porCaja = new SortedSet<int>();
        var generales = new SortedSet<int>();
        foreach (var r in reglas)
        {
            // Inactive rules, other categories and non-positive point ids never count, at either
            // level.
            if (!r.Activo || r.IdCategoria != idCategoria || r.IdPuntoImpresion <= 0)
                continue;
            // Un punto desactivado NO puede recibir la copia.
            if (puntosVivos is not null && !Contiene(puntosVivos, r.IdPuntoImpresion))
                continue;

            // A rule for a different cash register is skipped entirely; it never falls into the
            // general set.
            if (r.IdCaja.HasValue)
            {
                // With idCaja null, register-specific rules can never match, so only general rules
                // apply.
                if (idCaja.HasValue && r.IdCaja.Value == idCaja.Value)
                    porCaja.Add(r.IdPuntoImpresion);
            }
            else
            {
                generales.Add(r.IdPuntoImpresion);
            }
        }

        // Con reglas propias de la caja, SOLO mandan esas.
        if (porCaja.Count > 0)
            return new DestinoImpresion(new List<int>(porCaja), true, string.Empty);

        // General rules are used only when the register has no live rule of its own for this
        // category.
        if (generales.Count > 0)
            return new DestinoImpresion(new List<int>(generales), false, string.Empty);

        return new DestinoImpresion(Array.Empty<int>(), false,
            $"La categoría {idCategoria} no tiene punto de impresión"
            + (idCaja.HasValue ? $" para la caja {idCaja.Value}" : string.Empty)
            + ": nadie va a preparar esta partida.");
    }

    /// <summary>
    /// Qué puntos le tocan a una partida. Primero el forzado de la caja
    /// (<paramref name="forzadoPorCaja"/>), luego el forzado general
    /// (<paramref name="puntoForzado"/>) y al final el catálogo de su
    /// categoría. <paramref name="puntosVivos"/>, cuando se pasa, deja
    /// fuera los puntos inactivos: un forzado que apunta a uno apagado
    /// cae al catálogo, y si tampoco hay, el motivo dice qué forzado
    /// está desactivado.
    /// </summary>
    public static DestinoImpresion Destinos(int idCategoria, int? puntoForzado, int? idCaja,
        IReadOnlyList<ReglaRuteo> reglas, IReadOnlyCollection<int>? puntosVivos = null,
        IReadOnlyDictionary<int, int>? forzadoPorCaja = null)
    {
        // Collects forced points that were skipped for being inactive, so the final message can
        // name them; stays null when no forced point was tried.
        List<string>? forzadosMuertos = null;
        // Register-level forcing wins over global forcing; a value of 0 or less in the map means
        // not forced.
        if (idCaja is int cajaF && forzadoPorCaja is not null
            && forzadoPorCaja.TryGetValue(cajaF, out var enCaja) && enCaja > 0)
        {
            if (puntosVivos is null || Contiene(puntosVivos, enCaja))
                return new DestinoImpresion(new[] { enCaja }, true, string.Empty);
            (forzadosMuertos ??= new List<string>()).Add(
                $"al punto {enCaja} en la caja {cajaF}");
        }

        // Global forcing is only reached if the register-level forcing was absent or pointed to an
        // inactive point.
        if (puntoForzado is int fijo && fijo > 0)
        {
            if (puntosVivos is null || Contiene(puntosVivos, fijo))
                return new DestinoImpresion(new[] { fijo }, false, string.Empty);
            (forzadosMuertos ??= new List<string>()).Add($"al punto {fijo} en todas las cajas");
        }

        // The catalogue result is returned as is when it resolves, or when no forced point was
        // dropped, so its own reason is kept.
        var catalogo = Resolver(idCategoria, idCaja, reglas, puntosVivos);
        if (catalogo.Resuelto || forzadosMuertos is null)
            return catalogo;

        // Example: register 3 forced to point 5 and global forced to point 7, both inactive, gives
        // "al punto 5 en la caja 3 y al punto 7 en todas las cajas, los dos desactivados, ...".
        return new DestinoImpresion(Array.Empty<int>(), false,
            "El artículo está forzado " + string.Join(" y ", forzadosMuertos)
            + (forzadosMuertos.Count > 1 ? ", los dos desactivados, " : ", que está desactivado, ")
            + $"y su categoría {idCategoria} no tiene otro"
            + (idCaja.HasValue ? $" para la caja {idCaja.Value}" : string.Empty)
            + ": nadie va a preparar esta partida.");
    }

    /// <summary>
    /// ¿Le toca a ESTE punto de impresión el artículo?
    /// Reusa <see cref="Destinos(int, int?, int?, IReadOnlyList{ReglaRuteo}, IReadOnlyCollection{int}?, IReadOnlyDictionary{int, int}?)"/>:
    /// un único criterio para encender el aviso Y para mandar la comanda.
    /// </summary>
    public static bool VaAlPunto(int idPunto, int idCategoria, int? puntoForzado, int? idCaja,
        IReadOnlyList<ReglaRuteo> reglas, IReadOnlyCollection<int>? puntosVivos = null,
        IReadOnlyDictionary<int, int>? forzadoPorCaja = null)
    {
        // Reusing Destinos keeps the per-point check in step with the actual routing, including
        // forcing and inactive points.
        var destinos = Destinos(idCategoria, puntoForzado, idCaja, reglas, puntosVivos, forzadoPorCaja);
        for (int i = 0; i < destinos.Puntos.Count; i++)
            if (destinos.Puntos[i] == idPunto)
                return true;
        return false;
    }

    /// <summary>
    /// Punto donde se imprime el combinado de una cuenta. Manda la
    /// asignación de la caja dada; si no hay, la general. <c>null</c> si
    /// no hay ninguna.
    /// </summary>
    /// <param name="idCaja">Caja que DEBE imprimir el combinado.</param>
    /// <param name="asignaciones">Qué caja tiene asignado cada punto.</param>
    /// <param name="puntosVivos">
    /// Puntos activos, para no asignar el combinado a uno desactivado.
    /// </param>
    public static int? PuntoCuenta(int? idCaja, IReadOnlyList<AsignacionCuenta> asignaciones,
        IReadOnlyCollection<int>? puntosVivos = null)
    {
        if (asignaciones is null || asignaciones.Count == 0)
            return null;

        // Con asignaciones repetidas gana el punto más bajo, así el
        // resultado no depende del orden de las filas.
        int? deCaja = null, global = null;
        foreach (var a in asignaciones)
        {
            // Inactive points and non-positive ids are ignored before comparing, so a lower but
            // inactive point never wins.
            if (a.IdPuntoImpresion <= 0 || (puntosVivos is not null && !Contiene(puntosVivos, a.IdPuntoImpresion)))
                continue;
            if (a.IdCaja.HasValue)
            {
                if (idCaja.HasValue && a.IdCaja.Value == idCaja.Value
                    && (deCaja is null || a.IdPuntoImpresion < deCaja.Value))
                    deCaja = a.IdPuntoImpresion;
            }
            else if (global is null || a.IdPuntoImpresion < global.Value)
            {
                global = a.IdPuntoImpresion;
            }
        }
        // A register assignment always beats a general one, even when the general point number is
        // lower.
        return deCaja ?? global;
    }

    private static bool Contiene(IReadOnlyCollection<int> puntos, int id)
    {
        // Uses the collection's own Contains when it has one (a HashSet gives a fast lookup);
        // otherwise scans linearly.
        if (puntos is ICollection<int> c)
            return c.Contains(id);
        foreach (var x in puntos)
            if (x == id)
                return true;
        return false;
    }

    /// <summary>
    /// Combinaciones categoría/caja que tenían estación con la tabla
    /// <paramref name="antes"/> y se quedan SIN estación con la tabla
    /// <paramref name="despues"/>.
    /// </summary>
    /// <param name="categorias">Las distintas del catálogo de artículos.</param>
    /// <param name="ambitos">Las cajas a verificar, <c>null</c> = general.</param>
    public static IReadOnlyList<(int IdCategoria, int? IdCaja)> QuedanSinEstacion(
        IEnumerable<int> categorias,
        IEnumerable<int?> ambitos,
        IReadOnlyList<ReglaRuteo> antes,
        IReadOnlyList<ReglaRuteo> despues,
        IReadOnlyCollection<int>? puntosVivos = null)
    {
        // Returns an empty list when categories or scopes are null.
        var resultado = new List<(int, int?)>();
        if (categorias is null || ambitos is null)
            return resultado;

        // Cada ámbito entra UNA vez aunque la lista lo traiga repetido.
        var ambitosUnicos = new List<int?>();
        // List.Contains is used because the scopes are nullable ints; null (general) counts as one
        // scope.
        foreach (var a in ambitos)
            if (!ambitosUnicos.Contains(a))
                ambitosUnicos.Add(a);

        // Repeated categories are checked once, so each pair shows up in the result at most once.
        var vistos = new HashSet<int>();
        foreach (var idCat in categorias)
        {
            if (!vistos.Add(idCat))
                continue;
            foreach (var ambito in ambitosUnicos)
            {
                // Only pairs that resolved under the old table count; pairs that never had a
                // station are not reported.
                if (!Destinos(idCat, null, ambito, antes, puntosVivos).Resuelto)
                    continue;
                if (!Destinos(idCat, null, ambito, despues, puntosVivos).Resuelto)
                    resultado.Add((idCat, ambito));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Agrupa partidas <c>(rengJob, idCategoria)</c> por el punto que
    /// las atiende: queda un bloque por punto con los renglones que le
    /// tocan. Las partidas sin regla que las cubra van aparte (con su
    /// motivo) para que nunca se pierdan en silencio. Una partida con
    /// varios destinos cae en un bloque de cada uno.
    /// </summary>
    public static (IReadOnlyDictionary<int, IReadOnlyList<int>> PorPunto,
                   IReadOnlyList<int> Sin,
                   IReadOnlyList<string> Motivos)
        Agrupar(
            IReadOnlyList<(int RengJob, int IdCategoria)> partidas,
            int? idCaja,
            IReadOnlyList<ReglaRuteo> reglas)
    {
        var porPunto = new Dictionary<int, List<int>>();
        var sin = new List<int>();
        var motivos = new List<string>();
        if (partidas is null)
            return (new Dictionary<int, IReadOnlyList<int>>(), sin, motivos);

        foreach (var (rengJob, idCategoria) in partidas)
        {
            // Uses the plain overload: no forcing and no live-point filter apply when grouping.
            var destino = Resolver(idCategoria, idCaja, reglas);
            if (!destino.Resuelto)
            {
                sin.Add(rengJob);
                // Reason is added once per unresolved row, so the same text can repeat for rows
                // that share a category.
                if (destino.Motivo.Length > 0) motivos.Add(destino.Motivo);
                continue;
            }
            foreach (var punto in destino.Puntos)
            {
                if (!porPunto.TryGetValue(punto, out var lista))
                    porPunto[punto] = lista = new List<int>();
                // A repeated rengJob in the input is listed only once per point.
                if (!lista.Contains(rengJob))
                    lista.Add(rengJob);
            }
        }

        // Copied into a new dictionary typed as IReadOnlyList values to fit the return signature.
        var salida = new Dictionary<int, IReadOnlyList<int>>();
        foreach (var kv in porPunto)
            salida[kv.Key] = kv.Value;
        return (salida, sin, motivos);
    }
}

namespace IxriZo.Core.Franquicias;

/// <summary>
/// El alcance de una promoción y lo que a este USUARIO se le permite.
///
/// <para>
/// Una promoción se aplica en TODAS las tiendas de la cadena salvo que diga lo
/// contrario. Un usuario limitado a las tiendas de su franquicia solo puede
/// crear o cambiar promociones que apliquen en sus propias tiendas o almacenes;
/// esta regla decide qué se le permite y qué mensaje se le muestra.
/// </para>
/// </summary>
public static class AlcancePromocion
{
    /// <summary>
    /// Lo que se le muestra a quien NO tiene ninguna limitación de alcance.
    /// </summary>
    public const string LeyendaSinRestriccion =
        "Marque dónde aplica. Si NO marca nada en una columna, aplica en TODAS de esa dimensión.";

    /// <summary>
    /// Lo que se le muestra a quien SÍ está limitado: aquí SÍ pesa lo que marque,
    /// porque un alcance vacío le aplicaría a toda la cadena y lo rechaza el guardado.
    /// </summary>
    public const string LeyendaRestringido =
        "Marque al menos una de sus tiendas o almacenes; sin marcar aplicaría en toda la cadena. Niveles sin marcar: todos.";

    /// <summary>
    /// Si el registro se enseña en la administración de promociones: no se
    /// enseñan las promociones ajenas.
    /// </summary>
    public static bool SeEnsena(PropiedadPromocion p) => p != PropiedadPromocion.Ajena;

    /// <summary>
    /// Por qué este usuario NO puede crear o cambiar una promoción, o null si sí
    /// puede.
    /// </summary>
    /// <remarks>
    /// Un usuario limitado sin ninguna tienda ni almacén asignado no tiene dónde
    /// aplicar una promoción, y uno cuyas tiendas no se pudieron leer todavía no
    /// se puede comprobar.
    /// </remarks>
    public static string? MotivoParaCrear(UsuarioPromociones? usuario, TextoPromocion texto)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return null;
        }

        // Checked before the empty-lists test: when the read failed the lists can be empty without
        // the user really having no stores, and the message must say it could not be checked.
        if (usuario.SinLectura)
        {
            return NoSeComprobo(texto);
        }

        // Only a restricted user whose stores were read gets here; with neither stores nor
        // warehouses assigned there is nowhere a promotion could apply, so creating and changing
        // are both refused.
        if (usuario.Tiendas.Count == 0 && usuario.Almacenes.Count == 0)
        {
            return "Su usuario está limitado a las tiendas de su franquicia y " +
                "no tiene ninguna tienda ni almacén asignado, así que no puede " +
                "crear ni cambiar ofertas y promociones. El administrador lo " +
                "corrige en Usuarios y permisos.";
        }

        return null;
    }

    /// <summary>
    /// Por qué no se puede guardar una promoción con este alcance, o null si sí
    /// se puede.
    /// </summary>
    public static string? MotivoParaGuardar(UsuarioPromociones? usuario,
        TextoPromocion texto,
        IEnumerable<int> tiendasNuevas,
        IEnumerable<int>? almacenesNuevos = null)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return null;
        }

        // A failed read or a user with no assignments is rejected before the ids are looked at, so
        // those messages take precedence over any scope message.
        string? crear = MotivoParaCrear(usuario, texto);
        if (crear != null)
        {
            return crear;
        }

        HashSet<int> tiendas = Limpios(tiendasNuevas);
        HashSet<int> almacenes = Limpios(almacenesNuevos);

        // Empty scope means the whole chain; this check runs after non-positive ids are dropped,
        // so a list holding only 0 or negative ids is refused the same way.
        if (tiendas.Count == 0 && almacenes.Count == 0)
        {
            return $"{texto.ConArticulo} no dice en qué tiendas aplica, " +
                $"así que aplicaría en toda la cadena, y su usuario solo " +
                $"puede crear o cambiar promociones para sus propias " +
                $"tiendas. Marque sus tiendas o sus almacenes {texto.ComoSeMarca}.";
        }

        // Counts distinct cleaned ids: an id repeated in the input counts once, and stores and
        // warehouses are checked against their own lists, so a store id that matches a warehouse
        // id still counts as foreign.
        int ajenos = tiendas.Count(i => !usuario.Tiendas.Contains(i)) +
            almacenes.Count(i => !usuario.Almacenes.Contains(i));

        if (ajenos > 0)
        {
            return $"El alcance incluye {ajenos} " +
                $"{(ajenos == 1 ? "tienda o almacén que no es" : "tiendas o almacenes que no son")} " +
                $"de su franquicia, y su usuario solo puede crear o cambiar " +
                $"promociones para sus propias tiendas. Quítelos {texto.ComoSeMarca}.";
        }

        return null;
    }

    /// <summary>
    /// Por qué este usuario no puede cambiar una promoción que ya existe, o null
    /// si sí puede.
    /// </summary>
    /// <remarks>
    /// Solo las propias se pueden cambiar; las que aplican también fuera de sus
    /// tiendas se pueden consultar, y las ajenas ni eso.
    /// </remarks>
    public static string? MotivoParaCambiar(UsuarioPromociones? usuario,
        TextoPromocion texto, PropiedadPromocion actual)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return null;
        }

        // Un usuario sin tiendas no cambia ni las suyas.
        string? crear = MotivoParaCrear(usuario, texto);
        if (crear != null)
        {
            return crear;
        }

        switch (actual)
        {
            case PropiedadPromocion.Propia:
                return null;

            case PropiedadPromocion.LeAplica:
                return $"{texto.ConArticulo} aplica también fuera de sus tiendas " +
                    $"(o en toda la cadena), así que su usuario {texto.Pronombre} " +
                    $"puede consultar pero no cambiar ni eliminar; solo quien " +
                    $"administra la cadena {texto.Pronombre} puede cambiar.";

            // Every value other than Propia and LeAplica lands here and gets the foreign-promotion
            // message.
            default: // Ajena
                return $"{texto.ConArticulo} es de otras tiendas, así que su " +
                    $"usuario no {texto.Pronombre} puede consultar, cambiar ni " +
                    $"eliminar.";
        }
    }

    /// <summary>
    /// El alcance con el que abre la pantalla: las tiendas del usuario limitado,
    /// o sus almacenes si no tiene tiendas.
    /// <para>
    /// Por TIPO, no se mezclan los dos.
    /// </para>
    /// </summary>
    public static (List<int> Tiendas, List<int> Almacenes) AlcanceInicial(UsuarioPromociones? usuario)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return (new List<int>(), new List<int>());
        }

        // Stores take priority: a user with both gets only the stores, and warehouses are used
        // only when there are no stores. Sorted so the screen opens in a stable order.
        if (usuario.Tiendas.Count > 0)
        {
            return (usuario.Tiendas.OrderBy(i => i).ToList(), new List<int>());
        }

        return (new List<int>(), usuario.Almacenes.OrderBy(i => i).ToList());
    }

    /// <summary>
    /// La leyenda según el usuario que es.
    /// </summary>
    public static string Leyenda(UsuarioPromociones? usuario)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return LeyendaSinRestriccion;
        }

        return LeyendaRestringido;
    }

    private static string NoSeComprobo(TextoPromocion texto)
    {
        return "No se pudo comprobar a qué tiendas tiene acceso su usuario, " +
            $"así que por ahora no se puede crear, cambiar ni eliminar {Minuscula(texto.ConArticulo)}. " +
            "Inténtelo de nuevo en un momento; si persiste, " +
            "revise la conexión.";
    }

    private static string Minuscula(string s)
    {
        // Lowers only the first character so the phrase fits mid-sentence, e.g. "El combo" becomes
        // "el combo"; null or empty is returned unchanged.
        return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s[1..];
    }

    private static HashSet<int> Limpios(IEnumerable<int> ids)
    {
        // A null sequence is treated as empty; ids of zero or less are discarded and duplicates
        // collapse, e.g. {3, 3, 0, -1} becomes {3}.
        return new HashSet<int>((ids ?? Enumerable.Empty<int>()).Where(i => i > 0));
    }

    /// <summary>
    /// De quién es una promoción para este usuario según su alcance: sin limitación, todas son
    /// propias; para el limitado, propia si sólo aplica en sus tiendas o almacenes, le aplica si
    /// alcanza alguno de ellos (un alcance vacío es toda la cadena) y ajena si ninguno.
    /// </summary>
    public static PropiedadPromocion Clasificar(UsuarioPromociones? usuario,
        IEnumerable<int>? tiendas, IEnumerable<int>? almacenes)
    {
        if (usuario == null || !usuario.Restringido)
        {
            return PropiedadPromocion.Propia;
        }

        // Without the user's stores there is nothing to compare against.
        if (usuario.SinLectura)
        {
            return PropiedadPromocion.Incompleta;
        }

        HashSet<int> t = Limpios(tiendas ?? Enumerable.Empty<int>());
        HashSet<int> a = Limpios(almacenes ?? Enumerable.Empty<int>());
        if (t.Count == 0 && a.Count == 0)
        {
            return PropiedadPromocion.LeAplica;
        }

        int propios = t.Count(usuario.Tiendas.Contains) + a.Count(usuario.Almacenes.Contains);
        return propios == t.Count + a.Count ? PropiedadPromocion.Propia
            : propios > 0 ? PropiedadPromocion.LeAplica
            : PropiedadPromocion.Ajena;
    }
}

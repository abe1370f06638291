namespace IxriZo.Core.Datos;

using System.Text.RegularExpressions;

/// <summary>
/// El cálculo de los índices cubrientes: qué columnas anclan el índice, cuáles se le incluyen, y el DDL
/// que lo crea o lo completa.
///
/// Todo es puro: el plan del índice es una función de (clave, incluidas pedidas, columnas que tiene la
/// tabla HOY, estado actual del índice).
///
/// Lo único que esta clase no sabe es la versión del servidor, así que la edición llega por
/// <see cref="Opciones"/> ya resuelta y la construcción en línea nunca se activa a ciegas.
/// </summary>
public static class IndiceCubriente
{
    /// <summary>
    /// Identifiers start with a letter or underscore and run 1 to 128 chars, ASCII only: anything
    /// with brackets, spaces, dots or quotes fails, so an accepted name can be wrapped in [ ]
    /// without escaping.
    /// </summary>
    private static readonly Regex Identificador = new("^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant);

    // El cierre de la construcción en línea pide un candado exclusivo, pero la sesión lo espera a BAJA
    // PRIORIDAD y se retira sola tras este plazo.
    public const int MinutosBajaPrioridad = 1;

    // Tipos que no se declaran en INCLUDE: los primeros el motor no los admite en un índice, los demás lo
    // inflarían con datos que ninguna búsqueda lee.
    private static readonly string[] TiposQueNoSeIncluyen =
        { "text", "ntext", "image", "xml", "geography", "geometry" };

    /// <summary>True si <paramref name="nombre"/> es un identificador que se puede interpolar en un DDL.</summary>
    public static bool EsIdentificadorSeguro(string? nombre) =>
        !string.IsNullOrEmpty(nombre) && Identificador.IsMatch(nombre);

    /// <summary>
    /// El plan para <paramref name="clave"/>: crear el índice, completarlo con lo que le falta, o dejarlo
    /// como está. <paramref name="claveAgrupada"/> son las columnas del índice agrupado de la tabla:
    /// SQL Server ya las lleva en cualquier índice no agrupado, así que pedirlas en
    /// <paramref name="opcionales"/> no aporta nada. Esas columnas, y las que no se pueden incluir, se
    /// ANOTAN con el motivo (<see cref="ColumnaOmitida"/>) en vez de descartarse en silencio.
    /// </summary>
    public static PlanIndice Planear(
        IReadOnlyList<string> clave,
        IReadOnlyList<string> requeridas,
        IReadOnlyList<string> opcionales,
        bool conFiltro,
        IReadOnlyList<ColumnaTabla> columnas,
        IReadOnlyList<string> claveAgrupada,
        IndiceActual? actual)
    {
        // A null or empty key throws instead of returning Inaplicable, because a keyless index is
        // a caller error, not a property of the database.
        if (clave is null || clave.Count == 0)
        {
            throw new ArgumentException("El índice necesita al menos una columna clave.", nameof(clave));
        }

        // Null include lists count as empty so the loops below need no null checks.
        requeridas ??= Array.Empty<string>();
        opcionales ??= Array.Empty<string>();

        // Missing catalog columns is read as "the table is not in this database"; the plan says so
        // instead of guessing column names.
        if (columnas is null || columnas.Count == 0)
        {
            // La tabla no está en esta base: un plan con columnas inventadas sería peor que ninguno.
            return Inaplicable(clave, "la tabla no existe en esta base");
        }

        // Case-insensitive lookup so the definition can name columns in any case; the catalog
        // spelling is what ends up in the plan and the DDL.
        var indiceEnBase = new Dictionary<string, ColumnaTabla>(StringComparer.OrdinalIgnoreCase);
        foreach (ColumnaTabla c in columnas)
        {
            // Nameless catalog rows are skipped; with duplicate names the last one wins.
            if (!string.IsNullOrEmpty(c.Nombre))
            {
                indiceEnBase[c.Nombre] = c;
            }
        }

        var enBase = new List<string>();
        foreach (string nombre in clave)
        {
            if (!indiceEnBase.TryGetValue(nombre, out ColumnaTabla? c))
            {
                // A missing key column makes the whole index inapplicable, reported with the
                // requested key since no catalog names are resolved yet.
                return Inaplicable(clave, $"no tiene la columna {nombre}, que es la clave del índice");
            }

            // The catalog spelling replaces the requested one, so the key compares and prints as
            // the server has it.
            enBase.Add(c.Nombre);
        }

        // presentes starts with the key so a required or optional column that is already a key
        // column is not added again to INCLUDE.
        var presentes = new HashSet<string>(enBase, StringComparer.OrdinalIgnoreCase);
        var jalar = new List<string>();

        foreach (string nombre in requeridas)
        {
            if (!indiceEnBase.TryGetValue(nombre, out ColumnaTabla? c))
            {
                // Una columna requerida que esta base no tiene: el índice no puede servir y no se crea a medias.
                return Inaplicable(enBase, $"no tiene la columna {nombre}");
            }

            // Duplicate required names are added only once; order of first appearance is kept.
            if (presentes.Add(c.Nombre))
            {
                jalar.Add(c.Nombre);
            }
        }

        var agrupada = new HashSet<string>(claveAgrupada ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var omitidas = new List<ColumnaOmitida>();

        foreach (string nombre in opcionales)
        {
            // Already placed by key or required: skipped silently, since nothing is lost.
            if (presentes.Contains(nombre))
            {
                continue;
            }

            if (!indiceEnBase.TryGetValue(nombre, out ColumnaTabla? c))
            {
                omitidas.Add(new ColumnaOmitida(nombre, "no existe en esta base", false));
                continue;
            }

            // Marked present before the checks below, so a repeated optional column is reported
            // once rather than once per mention.
            presentes.Add(c.Nombre);

            // The third argument is true only here: the column is covered by the clustered key,
            // unlike the other omissions where it is simply unavailable.
            if (agrupada.Contains(c.Nombre))
            {
                omitidas.Add(new ColumnaOmitida(
                    c.Nombre, "ya viaja en el índice sin pedirla: es la clave agrupada de la tabla",
                    true));
                continue;
            }

            string? motivo = MotivoNoIncluible(c);
            if (motivo is not null)
            {
                omitidas.Add(new ColumnaOmitida(c.Nombre, motivo, false));
                continue;
            }

            if (!EsIdentificadorSeguro(c.Nombre))
            {
                // Una columna cuyo nombre no es un identificador no tiene sitio dentro de un DDL que se
                // arma por interpolación: se anota y no se inventa el nombre.
                omitidas.Add(new ColumnaOmitida(
                    c.Nombre, "su nombre trae caracteres que no se interpolan en un DDL", false));
                continue;
            }

            jalar.Add(c.Nombre);
        }

        // No index yet: create it with what this database can supply.
        if (actual is null)
        {
            return new PlanIndice
            {
                Estado = EstadoIndice.Ausente,
                Clave = enBase,
                Incluidas = jalar,
                Omitidas = omitidas,
                Motivo = "no existe",
            };
        }

        // An existing index with this name that is not a plain nonclustered one is never rebuilt
        // or replaced.
        if (!actual.NoAgrupado)
        {
            return new PlanIndice
            {
                Estado = EstadoIndice.Inaplicable,
                Clave = enBase,
                Incluidas = jalar,
                Omitidas = omitidas,
                Motivo = "ya hay un índice con ese nombre y no es un índice no agrupado común: no se toca",
            };
        }

        var incluidasActuales = new HashSet<string>(
            actual.Incluidas ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        // Lo que el índice actual todavía no incluye de lo que esta base puede darle.
        var faltanEnActual = jalar.Where(c => !incluidasActuales.Contains(c)).ToList();

        // Lo pedido primero y después lo que el índice ya incluía y sigue siendo válido, para que
        // completarlo no le quite nada.
        var queria = new List<string>(jalar);
        var visto = new HashSet<string>(jalar, StringComparer.OrdinalIgnoreCase);
        // Existing includes are kept only if they still exist, are not key or clustered-key
        // columns, are includable and interpolate safely; otherwise DROP_EXISTING would carry a
        // column the DDL could not name or the engine would reject.
        foreach (string nombre in actual.Incluidas ?? Array.Empty<string>())
        {
            if (visto.Contains(nombre) || enBase.Contains(nombre, StringComparer.OrdinalIgnoreCase)
                || !indiceEnBase.TryGetValue(nombre, out ColumnaTabla? c)
                || agrupada.Contains(c.Nombre) || MotivoNoIncluible(c) is not null || !EsIdentificadorSeguro(c.Nombre))
            {
                continue;
            }

            if (visto.Add(c.Nombre))
            {
                queria.Add(c.Nombre);
            }
        }

        // Un índice cuya forma no coincide con la definición se reporta como distinto antes de mirar
        // sus columnas incluidas.
        string? rareza = null;
        // Key order matters in an index, so the comparison is positional; e.g. (A, B) against (B,
        // A) is a mismatch.
        if (!MismaSecuencia(actual.Clave, enBase))
        {
            rareza = $"su clave es ({string.Join(", ", actual.Clave ?? Array.Empty<string>())}) "
                + $"y debe ser ({string.Join(", ", enBase)})";
        }
        else if (actual.ClaveDescendente)
        {
            rareza = "su clave es descendente";
        }
        else if (actual.EsUnico)
        {
            rareza = "es ÚNICO y la definición no lo es";
        }
        else if (actual.TieneFiltro != conFiltro)
        {
            rareza = actual.TieneFiltro ? "es filtrado y la definición no lo es" : "le falta el filtro de la definición";
        }
        else if (actual.Deshabilitado)
        {
            rareza = "está deshabilitado";
        }

        if (rareza is not null)
        {
            return new PlanIndice
            {
                Estado = EstadoIndice.Distinto,
                Clave = enBase,
                Incluidas = queria,
                FaltanEnElActual = faltanEnActual,
                Omitidas = omitidas,
                Motivo = rareza,
            };
        }

        // Complete reports only the planned includes, not the extra ones the index already had.
        if (faltanEnActual.Count == 0)
        {
            return new PlanIndice
            {
                Estado = EstadoIndice.Completo,
                Clave = enBase,
                Incluidas = jalar,
                Omitidas = omitidas,
                Motivo = "trae todo lo que esta base puede darle",
            };
        }

        // Incompleto carries queria, the planned set plus what the index kept, so rebuilding with
        // it loses no existing include.
        return new PlanIndice
        {
            Estado = EstadoIndice.Incompleto,
            Clave = enBase,
            Incluidas = queria,
            FaltanEnElActual = faltanEnActual,
            Omitidas = omitidas,
            Motivo = faltanEnActual.Count == 1
                ? $"le falta 1 columna: {faltanEnActual[0]}"
                : $"le faltan {faltanEnActual.Count} columnas: {string.Join(", ", faltanEnActual)}",
        };
    }

    /// <summary>
    /// El motivo por el que una columna del catálogo no debe incluirse en un índice, o <c>null</c> si
    /// sí se puede. Lo usan tanto lo pedido como la revisión de lo que el índice actual ya trae.
    /// </summary>
    public static string? MotivoNoIncluible(ColumnaTabla c)
    {
        // Computed columns are refused without checking their type.
        if (c.EsCalculada)
        {
            return "es una columna calculada";
        }

        // A null type becomes "" and passes the type checks; only LargoMaximo can still exclude
        // it.
        string tipo = (c.Tipo ?? string.Empty).Trim().ToLowerInvariant();
        // These three come first so their message says the engine rejects them, not just that they
        // are large.
        if (tipo == "text" || tipo == "ntext" || tipo == "image")
        {
            return $"es {tipo}: SQL Server no la admite en un índice";
        }

        if (TiposQueNoSeIncluyen.Contains(tipo))
        {
            return $"es {tipo}: inflaría el índice con datos que ninguna búsqueda lee";
        }

        // LargoMaximo = -1 es el caso `nvarchar(max)`: inflaría el índice con el texto completo de cada fila.
        if (c.LargoMaximo == -1)
        {
            return $"es {tipo}(max): inflaría el índice con texto que ninguna búsqueda lee";
        }

        return null;
    }

    /// <summary>
    /// Las opciones del DDL según la edición del motor. Sólo las ediciones que admiten
    /// <c>ONLINE = ON</c> construyen en línea; en las demás la tabla no acepta escrituras mientras dura.
    /// </summary>
    public static OpcionesServidor Opciones(int engineEdition) => engineEdition switch
    {
        5 => new OpcionesServidor(
            true, true, "Azure SQL Database: se construye EN LÍNEA (la tabla sigue vendiendo) y el candado final se espera con baja prioridad"),
        3 => new OpcionesServidor(true, false, "Enterprise/Developer: se construye EN LÍNEA (la tabla sigue vendiendo)"),
        8 => new OpcionesServidor(true, false, "Managed Instance: se construye EN LÍNEA (la tabla sigue vendiendo)"),
        _ => new OpcionesServidor(
            false, false, $"edición {engineEdition} (Express o Standard): no hay construcción en línea; mientras dura, la tabla no acepta escrituras"),
    };

    /// <summary>
    /// El DDL a ejecutar. El nombre, la tabla y cada columna pasan por <see cref="EsIdentificadorSeguro"/>
    /// antes de interpolarse.
    /// </summary>
    public static string Ddl(
        string tabla, string nombre, IReadOnlyList<string> clave, IReadOnlyList<string> incluidas,
        string? filtro, bool reemplaza, OpcionesServidor opciones)
    {
        // "esquema.tabla" splits into both parts, a bare name defaults to dbo, and any other dot
        // count leaves partes[0], which fails Exigir if it is empty.
        string[] partes = (tabla ?? string.Empty).Split('.');
        string esquema = partes.Length == 2 ? partes[0] : "dbo";
        string nombreTabla = partes.Length == 2 ? partes[1] : partes[0];
        // Every interpolated identifier is checked before any text is built, so a bad name throws
        // and no partial DDL is returned.
        Exigir(esquema, "tabla");
        Exigir(nombreTabla, "tabla");
        Exigir(nombre, "nombre");

        if (clave is null || clave.Count == 0)
        {
            throw new ArgumentException("Sin columnas clave.", nameof(clave));
        }

        foreach (string c in clave)
        {
            Exigir(c, "clave");
        }

        foreach (string i in incluidas ?? Array.Empty<string>())
        {
            Exigir(i, "incluidas");
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE NONCLUSTERED INDEX [").Append(nombre).Append("] ON [")
          .Append(esquema).Append("].[").Append(nombreTabla).Append("] (")
          .Append(string.Join(", ", clave.Select(k => "[" + k + "]"))).Append(')');

        if (incluidas is not null && incluidas.Count > 0)
        {
            sb.Append(" INCLUDE (").Append(string.Join(", ", incluidas.Select(i => "[" + i + "]"))).Append(')');
        }

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The filter goes in as written, without checking; only the identifiers are checked.
            sb.Append(" WHERE ").Append(filtro.Trim());
        }

        var withs = new List<string>();
        if (reemplaza)
        {
            // DROP_EXISTING rebuilds in place over the same name, so the index never disappears
            // between a drop and a create.
            withs.Add("DROP_EXISTING = ON");
        }

        if (opciones.Online)
        {
            // ABORT_AFTER_WAIT = SELF: after MinutosBajaPrioridad minutes waiting for the lock,
            // the index build gives up rather than killing the sessions that hold it.
            withs.Add(opciones.BajaPrioridad
                ? $"ONLINE = ON (WAIT_AT_LOW_PRIORITY (MAX_DURATION = {MinutosBajaPrioridad} MINUTES, ABORT_AFTER_WAIT = SELF))"
                : "ONLINE = ON");
        }

        if (withs.Count > 0)
        {
            sb.Append(" WITH (").Append(string.Join(", ", withs)).Append(')');
        }

        return sb.ToString();
    }

    /// <summary>Divide una lista de columnas separada por comas, sin espacios ni elementos vacíos.</summary>
    public static IReadOnlyList<string> Lista(string? csv) =>
        (csv ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    private static void Exigir(string nombre, string parametro)
    {
        if (!EsIdentificadorSeguro(nombre))
        {
            throw new ArgumentException($"'{nombre}' no es un identificador que se pueda interpolar en un DDL.", parametro);
        }
    }

    private static bool MismaSecuencia(IReadOnlyList<string>? a, IReadOnlyList<string>? b)
    {
        // A null a is never equal; b must not be null because only its Count is read.
        if (a is null || a.Count != b!.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An inapplicable plan carries no includes or omissions, only the key and the reason.
    /// </summary>
    private static PlanIndice Inaplicable(IReadOnlyList<string> clave, string motivo) =>
        new() { Estado = EstadoIndice.Inaplicable, Clave = clave, Motivo = motivo };
}

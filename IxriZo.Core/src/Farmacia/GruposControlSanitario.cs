using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Farmacia;

/// <summary>
/// Grupos sanitarios del padrón de medicamentos controlados: la agrupación de los subgrupos de
/// <c>ClasificacionControlados</c> que dice <em>qué</em> grupo controla cada
/// subgrupo. El catálogo son las tablas <c>dbo.GruposControlSanitario</c> (el grupo) y
/// <c>dbo.ClasificacionControlados.IdGrupo</c> (a cuál grupo pertenece cada subgrupo); la UI son las
/// pestañas «Grupos de control de medicamentos» y «Subgrupos de control de medicamentos», y el nombre
/// del grupo se muestra junto al de su subgrupo —p. ej. «Antimicrobianos / ANTIBACTERIANOS
/// (ANTIBIOTICOS)»— en «Artículos Controlados», en la ficha del artículo y en la receta de LGS.
/// </summary>
/// <remarks>
/// <para>
/// <b>El régimen es propiedad del grupo.</b>
/// Cada grupo lleva un código de régimen: «<c>CONTROLADO_LEY</c>» (la venta pide la receta que exige el
/// subgrupo y se asienta en el libro sanitario), «<c>ANTIMICROBIANO</c>» (Acuerdo de 2010: pide receta,
/// se surte por partes y se asienta en el libro, pero se puede exentar) o «<c>SOLO_CLASIFICA</c>» (solo
/// estadística: ni pide receta ni entra al libro). El código se toma del grupo de fábrica
/// (<see cref="GrupoDeFabrica"/>) o de la lista LGS (<see cref="ClaveGrupoDeListaLgs"/>).
/// <see cref="RegimenEfectivo"/> es el respaldo: un grupo sin código o con uno raro se comporta como
/// controlado de ley, que es el régimen seguro (más receta y más trazabilidad). La venta y el costeo
/// filtran con <see cref="CondicionControladoDeLeySql"/>, <see cref="CondicionSeOfreceSql"/> y
/// <see cref="CondicionVaAlLibroSql"/>; «qué subgrupos ofrece la pantalla» lo deciden
/// <see cref="SeOfreceEnArticulosControlados"/>, <see cref="PideReceta"/> y <see cref="LlevaListaLgs"/>.
/// </para>
/// <para>
/// <b>Fracciones I a VI.</b> Los subgrupos que siguen en los grupos clásicos (o sin grupo) pasan a la
/// fracción que les toca con <see cref="FraccionDestino"/>, solo si el régimen no cambia.
/// </para>
/// </remarks>
public static class GruposControlSanitario
{
    /// <summary>Régimen de un grupo: qué hace la venta con los artículos de sus subgrupos.</summary>
    public enum Regimen
    {
        /// <summary>Controlado de ley (estupefacientes y psicotrópicos): se pide receta, se asienta en
        /// el libro sanitario y <b>no</b> se exenta por tipo de cliente.</summary>
        ControladoDeLey,

        /// <summary>Antimicrobiano (Acuerdo del DOF del 27-may-2010): se pide receta, se surte por partes
        /// hasta lo recetado y se asienta en el libro sanitario, pero se <b>puede exentar</b> por
        /// tipo de cliente desde la ficha del artículo.</summary>
        Antimicrobiano,

        /// <summary>El grupo solo <b>agrupa estadísticamente</b>: no pide receta y no entra al libro.</summary>
        SoloClasifica
    }

    /// <summary>Códigos de régimen del grupo en las tablas.</summary>
    public const string CodigoControladoDeLey = "CONTROLADO_LEY";
    public const string CodigoAntimicrobiano = "ANTIMICROBIANO";
    public const string CodigoSoloClasifica = "SOLO_CLASIFICA";

    /// <summary>Longitud de la columna <c>Regimen</c> de <c>GruposControlSanitario</c>.</summary>
    public const int LargoCodigo = 20;

    /// <summary>Sonda de los dos objetos que la UI usa directo (la tabla de grupos y la columna con el grupo
    /// del subgrupo): 1 si ambos existen, 0 si no.</summary>
    public const string SqlSondaGrupos =
        "SELECT CASE WHEN OBJECT_ID(N'dbo.GruposControlSanitario', N'U') IS NOT NULL"
        + " AND COL_LENGTH('dbo.ClasificacionControlados', 'IdGrupo') IS NOT NULL THEN 1 ELSE 0 END";

    /// <summary>Clave sembrada de las sustancias controladas de la LGS art. 245-I (estupefacientes).</summary>
    public const string ClaveEstupefacientes = "ESTUPEFACIENTES";

    /// <summary>Clave sembrada de los psicotrópicos, LGS art. 245, grupos I a IV.</summary>
    public const string ClavePsicotropicos = "PSICOTROPICOS";

    /// <summary>Clave sembrada de los antimicrobianos, trazabilidad del Acuerdo del DOF del 27-may-2010.</summary>
    public const string ClaveAntimicrobianos = "ANTIMICROBIANOS";

    /// <summary>Clave sembrada de la fracción I (receta o permiso especial, LGS arts. 226-I, 234 a 243, 245-I y 250).</summary>
    public const string ClaveFraccionI = "FRACCION_I";

    /// <summary>Clave sembrada de la fracción II (receta retenida, LGS arts. 226-II y 251).</summary>
    public const string ClaveFraccionII = "FRACCION_II";

    /// <summary>Clave sembrada de la fracción III (surtible hasta tres veces, LGS arts. 226-III y 252).</summary>
    public const string ClaveFraccionIII = "FRACCION_III";

    /// <summary>Clave sembrada de la fracción IV (receta resurtible y antimicrobianos).</summary>
    public const string ClaveFraccionIV = "FRACCION_IV";

    /// <summary>Clave sembrada de la fracción V (sin receta, solo en farmacia, LGS art. 226-V).</summary>
    public const string ClaveFraccionV = "FRACCION_V";

    /// <summary>Clave sembrada de la fracción VI (libre venta, LGS art. 226-VI).</summary>
    public const string ClaveFraccionVI = "FRACCION_VI";

    /// <summary>Código de <c>Regimen</c> del grupo.</summary>
    public static string Codigo(Regimen regimen) => regimen switch
    {
        Regimen.ControladoDeLey => CodigoControladoDeLey,
        Regimen.Antimicrobiano => CodigoAntimicrobiano,
        Regimen.SoloClasifica => CodigoSoloClasifica,
        _ => throw new ArgumentOutOfRangeException(nameof(regimen), regimen, "Régimen desconocido.")
    };

    /// <summary>El régimen del grupo según su código, o <c>null</c> si el código está vacío o no se
    /// reconoce.</summary>
    public static Regimen? DeCodigo(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        // The code is trimmed and compared without regard to case, so " antimicrobiano " is
        // recognized; an empty or blank code gives null, which RegimenEfectivo turns into
        // ControladoDeLey.
        var c = codigo.Trim();
        foreach (var r in Regimenes)
        {
            if (string.Equals(Codigo(r), c, StringComparison.OrdinalIgnoreCase))
            {
                return r;
            }
        }

        return null;
    }

    /// <summary>El régimen efectivo del grupo: el del código si se reconoce y, si no
    /// (<c>null</c>, vacío o desconocido), <see cref="Regimen.ControladoDeLey"/> —el régimen seguro
    /// (más receta y más trazabilidad).</summary>
    public static Regimen RegimenEfectivo(string? codigoDelGrupo)
        => DeCodigo(codigoDelGrupo) ?? Regimen.ControladoDeLey;

    /// <summary>Nombre que se muestra para un régimen.</summary>
    public static string Nombre(Regimen regimen) => regimen switch
    {
        Regimen.ControladoDeLey => "Controlados de ley",
        Regimen.Antimicrobiano => "Antimicrobianos (Acuerdo de 2010)",
        Regimen.SoloClasifica => "Solo clasifica",
        _ => throw new ArgumentOutOfRangeException(nameof(regimen), regimen, "Régimen desconocido.")
    };

    /// <summary>Párrafo explicativo del régimen para el panel de la pestaña Grupos: qué hace en el
    /// punto de venta y si se puede exentar por tipo de cliente, en español claro.</summary>
    public static string QueHace(Regimen regimen) => regimen switch
    {
        Regimen.ControladoDeLey =>
            "La venta pide la receta que exige el subgrupo, lo asienta en el libro COFEPRIS y no se exenta "
            + "por tipo de cliente. Sus subgrupos se asignan en «Artículos Controlados».",
        Regimen.Antimicrobiano =>
            "Acuerdo del DOF del 27-may-2010: pide receta, se surte por partes hasta lo recetado y "
            + "sus movimientos se asientan en el libro COFEPRIS con su grupo. Sí se puede exentar por tipo "
            + "de cliente. Sus subgrupos se asignan en la ficha del artículo (con «Requiere receta») o en «Artículos Controlados».",
        Regimen.SoloClasifica =>
            "Agrupa sin cambiar la venta ni el libro: no pide receta. Sus subgrupos se asignan en la ficha del "
            + "artículo, sin «Requiere receta».",
        _ => throw new ArgumentOutOfRangeException(nameof(regimen), regimen, "Régimen desconocido."),
    };

    /// <summary>
    /// Si los grupos de este régimen se ofrecen en la pestaña «Artículos Controlados». Hoy se ofrecen
    /// todos los regímenes.
    /// </summary>
    /// <remarks>
    /// Al agregar un régimen, extender también <see cref="PideReceta"/>, <see cref="VaAlLibro"/>,
    /// <see cref="LlevaListaLgs"/> y <see cref="QueHace"/>.
    /// </remarks>
    public static bool SeOfreceEnArticulosControlados(Regimen regimen) => true;

    /// <summary>
    /// Si la venta pide la receta que exige el subgrupo. Todos los grupos lo hacen menos
    /// <see cref="Regimen.SoloClasifica"/>.
    /// </summary>
    public static bool PideReceta(Regimen regimen) => regimen != Regimen.SoloClasifica;

    /// <summary>
    /// Si el movimiento se asienta en el libro sanitario (COFEPRIS) con el grupo. Todos los grupos lo
    /// hacen menos <see cref="Regimen.SoloClasifica"/>.
    /// </summary>
    public static bool VaAlLibro(Regimen regimen) => regimen != Regimen.SoloClasifica;

    /// <summary>Si un subgrupo de este grupo se ofrece en «Artículos Controlados» y en la ficha del
    /// artículo, en la forma con receta (<paramref name="conReceta"/> true) o sin ella (false). Sin grupo
    /// se ofrece solo con receta. Con grupo, el grupo tiene que estar activo, tener un régimen reconocido
    /// que se ofrezca y cuyo <see cref="PideReceta"/> coincida con <paramref name="conReceta"/>.</summary>
    public static bool SeOfrece(bool tieneGrupo, string? codigoRegimenDelGrupo, bool grupoActivo, bool conReceta = true)
    {
        if (!tieneGrupo)
        {
            // A subgroup without a group is offered only in the prescription form, because without
            // a group it counts as controlled by law.
            return conReceta;
        }

        if (!grupoActivo)
        {
            return false;
        }

        var regimen = DeCodigo(codigoRegimenDelGrupo);
        // An unknown or empty code is never offered here, even though RegimenEfectivo would treat
        // it as controlled by law; a bad code blocks assignment instead of being guessed.
        return regimen is { } r && SeOfreceEnArticulosControlados(r) && PideReceta(r) == conReceta;
    }

    /// <summary>True si el régimen es de controlado de ley, el único que lleva lista LGS.</summary>
    public static bool LlevaListaLgs(Regimen regimen) => regimen == Regimen.ControladoDeLey;

    /// <summary>
    /// Por qué no se puede pasar un grupo del régimen <paramref name="antes"/> al
    /// <paramref name="despues"/> mientras tenga <paramref name="articulosClasificados"/> artículos
    /// clasificados en sus subgrupos, o <c>null</c> si el régimen no cambia o no hay artículos.
    /// </summary>
    /// <remarks>
    /// El motivo sale en la pestaña Grupos —no en la de Subgrupos— porque la causa es el grupo.
    /// </remarks>
    public static string? MotivoNoCambiarRegimen(string? nombreGrupo, Regimen antes, Regimen despues, int articulosClasificados)
    {
        // A count of zero or less means there is nothing to protect, so no message is returned.
        if (antes == despues || articulosClasificados <= 0)
        {
            return null;
        }

        // The message quotes the group name or falls back to "este grupo"; Articulos uses the
        // singular only for exactly 1.
        return $"El grupo {Nombrado(nombreGrupo, "este grupo")} tiene {Articulos(articulosClasificados)} en sus subgrupos, así que "
            + $"su régimen no pasa de «{Nombre(antes)}» a «{Nombre(despues)}»: cambiaría lo que el sistema hace con esos artículos "
            + "(el libro en que se asientan, si se exentan y cómo se surte su receta). Quite primero esos artículos en «Artículos Controlados», o dé de alta otro grupo con el régimen nuevo.";
    }

    /// <summary>
    /// Por qué no se puede mover un subgrupo de un grupo de régimen <paramref name="origen"/> a uno de
    /// régimen <paramref name="destino"/> mientras tenga <paramref name="articulosClasificados"/>
    /// artículos clasificados, o <c>null</c> si el régimen no cambia o no hay artículos.
    /// </summary>
    public static string? MotivoNoMoverSubgrupo(string? nombreSubgrupo, Regimen origen, Regimen destino, int articulosClasificados)
    {
        if (origen == destino || articulosClasificados <= 0)
        {
            return null;
        }

        return $"El subgrupo {Nombrado(nombreSubgrupo, "este subgrupo")} tiene {Articulos(articulosClasificados)}, así que no pasa "
            + $"de un grupo «{Nombre(origen)}» a uno «{Nombre(destino)}»: cambiaría lo que el sistema hace con esos artículos. "
            + "Quite primero esos artículos en «Artículos Controlados», o dé de alta otro subgrupo en el grupo nuevo.";
    }

    /// <summary>
    /// Mensaje de por qué no se va a poder asignar <paramref name="nombreSubgrupo"/> a un artículo
    /// que pide esta forma de la receta (<paramref name="conReceta"/> true) o la otra (false): el
    /// subgrupo no tiene grupo, su grupo está inactivo, el régimen de su grupo no se reconoce o es del
    /// otro tipo; null si sí se puede asignar.
    /// </summary>
    public static string? MotivoNoAsignar(
        string? nombreSubgrupo,
        bool tieneGrupo,
        string? nombreGrupo,
        string? codigoRegimenDelGrupo,
        bool grupoActivo,
        bool conReceta = true)
    {
        if (SeOfrece(tieneGrupo, codigoRegimenDelGrupo, grupoActivo, conReceta))
        {
            return null;
        }

        var subgrupo = "El subgrupo " + Nombrado(nombreSubgrupo, "elegido");
        var grupo = Nombrado(nombreGrupo, "sin nombre");
        if (!tieneGrupo)
        {
            // This branch matches SeOfrece: without a group the subgroup is rejected only when
            // conReceta is false.
            return subgrupo + " no tiene grupo, y sin grupo se trata como controlado de ley, que pide receta: marque «Requiere receta» o elija un subgrupo de un grupo sin receta (V o VI).";
        }

        if (!grupoActivo)
        {
            return subgrupo + " es del grupo " + grupo + ", que está inactivo: sus subgrupos no se asignan a un artículo. Reactive el grupo en «Grupos de control de medicamentos» o elija un subgrupo de otro grupo.";
        }

        var regimen = DeCodigo(codigoRegimenDelGrupo);
        if (regimen is not { } r)
        {
            // A null code shows as «» here; DeCodigo returned null, so the code was empty or
            // unknown.
            return subgrupo + " es del grupo " + grupo + ", cuyo régimen «" + (codigoRegimenDelGrupo ?? string.Empty).Trim()
                + "» no se reconoce: no se asigna a un artículo hasta corregir el régimen del grupo.";
        }

        if (!PideReceta(r))
        {
            return subgrupo + " es del grupo " + grupo + " («" + Nombre(r) + "»), que no pide receta: quite «Requiere receta» en la ficha o "
                + "elija un subgrupo de un grupo con receta (I a IV).";
        }

        // Reached only when the regime asks for a prescription but conReceta is false.
        return subgrupo + " es del grupo " + grupo + " («" + Nombre(r) + "»), que pide receta: marque «Requiere receta» en la ficha o "
            + "elija un subgrupo de un grupo sin receta (V o VI).";
    }

    private static string Nombrado(string? nombre, string siFalta)
        => string.IsNullOrWhiteSpace(nombre) ? siFalta : "«" + nombre.Trim() + "»";

    private static string Articulos(int n)
        => n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " artículo clasificado" : " artículos clasificados");

    /// <summary>
    /// Fragmento de WHERE que deja solo los controlados de ley de una consulta sobre
    /// <c>ClasificacionControlados</c> (la columna del grupo se llama <c>IdGrupo</c>).
    /// </summary>
    /// <remarks>
    /// Una clasificación es de controlados de ley si su grupo —cuando tiene uno— no es de otro régimen;
    /// sin grupo cuenta como controlado de ley.
    /// </remarks>
    public static string CondicionControladoDeLeySql(string aliasClasificacion)
    {
        var a = Alias(aliasClasificacion);
        // The list comes from Regimenes, so a new regime joins the exclusion with no change here;
        // this list must never be empty or IN () fails.
        var sinReceta = ListaSql(Regimenes.Where(r => r != Regimen.ControladoDeLey));
        // This is written as NOT EXISTS over the other regimes so that rows without a group, and
        // groups whose code is empty or unknown, stay in as controlled by law, matching
        // RegimenEfectivo. Changing it to EXISTS ... = 'CONTROLADO_LEY' would drop them.
        return $"NOT EXISTS (SELECT 1 FROM dbo.GruposControlSanitario gcs WHERE gcs.IdGrupo = {a}.IdGrupo AND gcs.Regimen IN ({sinReceta}))";
    }

    /// <summary>
    /// Fragmento de WHERE que deja solo las clasificaciones que se ofrecen en la forma pedida
    /// (<paramref name="conReceta"/>): las de un grupo activo cuyo régimen se ofrece y cuyo
    /// <see cref="PideReceta"/> coincide. Una clasificación sin grupo pasa solo con receta.
    /// </summary>
    public static string CondicionSeOfreceSql(string aliasClasificacion, bool conReceta = true)
    {
        var a = Alias(aliasClasificacion);
        var regimenesConEsaReceta = Regimenes
            .Where(r => SeOfreceEnArticulosControlados(r) && PideReceta(r) == conReceta)
            .ToList();
        // When no regime matches the requested form the IN list would be empty, which is invalid
        // SQL, so the branch becomes the always-false "1 = 0".
        var enGrupo = regimenesConEsaReceta.Count == 0
            ? "1 = 0"
            : $"EXISTS (SELECT 1 FROM dbo.GruposControlSanitario gcs WHERE gcs.IdGrupo = {a}.IdGrupo AND ISNULL(gcs.Activo, 1) = 1 "
                + $"AND gcs.Regimen IN ({ListaSql(regimenesConEsaReceta)}))";
        // Without a group a row passes only in the prescription form (IdGrupo IS NULL OR ...), and
        // in the no-prescription form it needs a group, the same rule SeOfrece applies in memory.
        return conReceta ? $"({a}.IdGrupo IS NULL OR {enGrupo})" : $"({a}.IdGrupo IS NOT NULL AND {enGrupo})";
    }

    /// <summary>
    /// Fragmento de WHERE que deja fuera las clasificaciones de grupos que no se asientan en el libro
    /// sanitario (<see cref="VaAlLibro"/> false). Una clasificación sin grupo entra.
    /// </summary>
    public static string CondicionVaAlLibroSql(string aliasClasificacion)
    {
        var a = Alias(aliasClasificacion);
        // Same fallback as above: a group with an unknown code still goes to the register. If
        // every regime went to the register, this list would be empty and the SQL would be
        // invalid.
        var sinLibro = ListaSql(Regimenes.Where(r => !VaAlLibro(r)));
        return $"NOT EXISTS (SELECT 1 FROM dbo.GruposControlSanitario gcl WHERE gcl.IdGrupo = {a}.IdGrupo AND gcl.Regimen IN ({sinLibro}))";
    }

    /// <summary>
    /// Fragmento de WHERE que deja solo los artículos controlados cuya clasificación es de controlados
    /// de ley: la misma regla que <see cref="CondicionControladoDeLeySql"/>, buscada por
    /// <c>IdClasificacion</c>.
    /// </summary>
    public static string CondicionArticuloControladoDeLeySql(string aliasArticuloControlado)
    {
        var a = Alias(aliasArticuloControlado);
        // The inner alias cxl is fixed, so the caller's alias must not be cxl or the inner
        // condition would bind to the wrong table.
        return $"EXISTS (SELECT 1 FROM dbo.ClasificacionControlados cxl WHERE cxl.IdClasificacion = {a}.IdClasificacion "
               + $"AND {CondicionControladoDeLeySql("cxl")})";
    }

    /// <summary>
    /// Lista SQL delimitada por comas con los códigos de los regímenes dados, para usarla dentro de
    /// un <c>IN (...)</c>.
    /// </summary>
    private static string ListaSql(IEnumerable<Regimen> regimenes)
        => string.Join(", ", regimenes.Select(r => "'" + Codigo(r) + "'"));

    /// <summary>
    /// Aliases are pasted into SQL text, so only plain identifiers of 1 to 64 characters pass, for
    /// example "cc" or "c_1". Anything with a space, dot, bracket or quote throws.
    /// </summary>
    private static readonly Regex Identificador = new("^[A-Za-z_][A-Za-z0-9_]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null alias throws ArgumentException, not ArgumentNullException.
    /// </summary>
    private static string Alias(string alias)
        => alias is not null && Identificador.IsMatch(alias)
            ? alias
            : throw new ArgumentException("El alias tiene que ser un identificador de SQL (letras, dígitos y guion bajo).", nameof(alias));

    /// <summary>El grupo de fábrica (clásico o fracción) con esa clave, sin distinguir mayúsculas,
    /// o <c>null</c> si la clave está vacía o no es de fábrica.</summary>
    public static GrupoFila? GrupoDeFabrica(string? clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
        {
            return null;
        }

        // Classic groups are searched before fractions; the keys of the two lists differ, so the
        // order only matters if a duplicate key is added.
        return Grupos.Concat(Fracciones)
            .FirstOrDefault(g => string.Equals(g.Clave, clave.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// La fracción a la que pasa un subgrupo que está sin grupo o en uno de los grupos clásicos
    /// (<see cref="ClavesGruposAnteriores"/>): la que toca a su lista LGS o, sin lista, la fracción IV
    /// si es del grupo de antimicrobianos. <c>null</c> si no se mueve o si el régimen de la fracción no
    /// es el régimen efectivo del grupo actual.
    /// </summary>
    public static string? FraccionDestino(string? claveGrupoActual, string? codigoRegimenActual, string? listaLgs)
    {
        var sinGrupo = string.IsNullOrWhiteSpace(claveGrupoActual);
        // Any group outside the three classic keys, including the fractions themselves, is left
        // alone, so running the move twice does nothing the second time.
        if (!sinGrupo && !ClavesGruposAnteriores.Any(k => string.Equals(k, claveGrupoActual!.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        string? destino = null;
        // The LGS list wins over the current group: a subgroup in the antimicrobial group that
        // still has a list goes to fraction I, II or III, and the regime check below then rejects
        // it because those fractions are ControladoDeLey.
        var grupoLegal = CatalogoRecetasLey.Grupo(listaLgs);
        if (grupoLegal is not null)
        {
            // List keys that map to none of the three fractions leave destino null, so the
            // subgroup stays where it is.
            destino = grupoLegal.Clave switch
            {
                "ESTUPEFACIENTE" or "PSICOTROPICO_I" or "PSICOTROPICO_II" => ClaveFraccionI,
                "PSICOTROPICO_III" => ClaveFraccionII,
                "PSICOTROPICO_IV" => ClaveFraccionIII,
                _ => null
            };
        }
        else if (!sinGrupo && string.Equals(claveGrupoActual!.Trim(), ClaveAntimicrobianos, StringComparison.OrdinalIgnoreCase))
        {
            destino = ClaveFraccionIV;
        }

        if (destino is null)
        {
            return null;
        }

        // Without a group the regime is taken as null, which RegimenEfectivo turns into
        // ControladoDeLey; a regime code stored with no group is ignored here.
        var regimenActual = RegimenEfectivo(sinGrupo ? null : codigoRegimenActual);
        // First is safe because destino can only be one of the four fraction keys set above, all
        // present in Fracciones; the move happens only when that fraction's regime equals the
        // current effective regime, so a moved subgroup never changes what the sale does with its
        // articles.
        var regimenDestino = Fracciones.First(f => f.Clave == destino).Regimen;
        return regimenActual == regimenDestino ? destino : null;
    }

    /// <summary>La clave del grupo clásico que toca a una lista LGS: estupefacientes o psicotrópicos;
    /// <c>null</c> si la lista no se reconoce o no es de ninguno de los dos.</summary>
    public static string? ClaveGrupoDeListaLgs(string? listaLgs)
    {
        var grupoLegal = CatalogoRecetasLey.Grupo(listaLgs);
        if (grupoLegal is null)
        {
            return null;
        }

        if (string.Equals(grupoLegal.Clave, "ESTUPEFACIENTE", StringComparison.Ordinal))
        {
            return ClaveEstupefacientes;
        }

        if (grupoLegal.Clave.StartsWith("PSICOTROPICO_", StringComparison.Ordinal))
        {
            return ClavePsicotropicos;
        }

        return null;
    }

    /// <summary>Expresión <c>CASE</c> de SQL que da la clave del grupo clásico de la columna
    /// <c>Grupo</c> (lista LGS) de la clasificación, con la misma regla que
    /// <see cref="ClaveGrupoDeListaLgs"/>.</summary>
    public static string ExpresionClaveGrupoDeListaLgsSql(string aliasClasificacion)
    {
        var a = Alias(aliasClasificacion);
        var casos = CatalogoRecetasLey.Grupos
            .Select(g => (Lista: g.Clave, Grupo: ClaveGrupoDeListaLgs(g.Clave)))
            .Where(x => x.Grupo is not null)
            .GroupBy(x => x.Grupo!, StringComparer.Ordinal)
            .Select(grupo => $"WHEN UPPER(LTRIM(RTRIM({a}.Grupo))) IN ({string.Join(", ", grupo.Select(x => "'" + x.Lista + "'"))}) "
                + $"THEN '{grupo.Key}'");
        // If no list mapped to a group, casos would be empty and "CASE  END" is invalid SQL. This
        // relies on the LGS catalog having at least one list for estupefacientes or psicotrópicos.
        return "CASE " + string.Join(" ", casos) + " END";
    }

    /// <summary>Todos los regímenes, en orden.</summary>
    public static IReadOnlyList<Regimen> Regimenes { get; } =
        [Regimen.ControladoDeLey, Regimen.Antimicrobiano, Regimen.SoloClasifica];

    /// <summary>
    /// Grupos clásicos que se siembran al crear la base, con su régimen de arranque.
    /// </summary>
    public static readonly IReadOnlyList<GrupoFila> Grupos =
    [
        new("ESTUPEFACIENTES", "Estupefacientes", Regimen.ControladoDeLey,
            "LGS arts. 226-I y 234 a 243", "Las sustancias de la lista del art. 234.", 10),
        new("PSICOTROPICOS", "Psicotrópicos", Regimen.ControladoDeLey,
            "LGS arts. 226 y 244 a 256", "Los grupos I a IV del art. 245.", 20),
        new("ANTIMICROBIANOS", "Antimicrobianos", Regimen.Antimicrobiano,
            "Acuerdo DOF 27-may-2010; Estrategia Nacional RAM, DOF 5-jun-2018",
            "Antibióticos, antivirales, antimicóticos y antiparasitarios.", 30),
    ];

    /// <summary>
    /// Subgrupos que se siembran bajo el grupo de antimicrobianos.
    /// </summary>
    public static readonly IReadOnlyList<SubgrupoFila> SubgruposAntimicrobianos =
    [
        new("ANTIBACTERIANOS", "Antibacterianos (antibióticos)", "ANTIMICROBIANOS",
            "Acuerdo DOF 27-may-2010", "Los antibióticos del Acuerdo de 2010; COFEPRIS publica su lista."),
        new("ANTIVIRALES", "Antivirales (antivíricos)", "ANTIMICROBIANOS",
            "Estrategia Nacional RAM, DOF 5-jun-2018", "Los medicamentos contra virus."),
        new("ANTIMICOTICOS", "Antimicóticos (antifúngicos)", "ANTIMICROBIANOS",
            "Estrategia Nacional RAM, DOF 5-jun-2018", "Los medicamentos contra hongos."),
        new("ANTIPALUDICOS", "Antipalúdicos", "ANTIMICROBIANOS",
            "Estrategia Nacional RAM, DOF 5-jun-2018", "Los medicamentos contra el paludismo."),
        new("ANTIHELMINTICOS", "Antihelmínticos", "ANTIMICROBIANOS",
            "Estrategia Nacional RAM, DOF 5-jun-2018", "Los medicamentos contra los gusanos parásitos."),
        new("ANTIPARASITARIOS", "Antiparasitarios (los demás)", "ANTIMICROBIANOS",
            "Estrategia Nacional RAM, DOF 5-jun-2018",
            "Los antiparasitarios que no son antipalúdicos ni antihelmínticos, como los antiprotozoarios."),
    ];

    /// <summary>
    /// Las seis fracciones de la LGS art. 226 como grupos, con su régimen.
    /// </summary>
    public static readonly IReadOnlyList<GrupoFila> Fracciones =
    [
        new(ClaveFraccionI, "I. Receta o permiso especial", Regimen.ControladoDeLey,
            "LGS arts. 226-I, 234 a 243, 245-I y 250",
            "Estupefacientes y psicotrópicos del grupo II, con la receta especial; los psicotrópicos del grupo I tienen la venta prohibida.", 10),
        new(ClaveFraccionII, "II. Receta retenida", Regimen.ControladoDeLey,
            "LGS arts. 226-II y 251",
            "Psicotrópicos del grupo III: la receta se retiene y se registra en el libro de control; hasta dos presentaciones y 30 días de vigencia.", 20),
        new(ClaveFraccionIII, "III. Receta surtible hasta tres veces", Regimen.ControladoDeLey,
            "LGS arts. 226-III y 252",
            "Psicotrópicos del grupo IV: la receta se sella y registra en cada surtido y se retiene en el tercero.", 30),
        new(ClaveFraccionIV, "IV. Receta resurtible", Regimen.Antimicrobiano,
            "LGS art. 226-IV; Acuerdo DOF 27-may-2010",
            "Con receta, resurtible como indique el médico. Aquí van los antimicrobianos, que siguen el Acuerdo de 2010.", 40),
        new(ClaveFraccionV, "V. Sin receta, solo en farmacia", Regimen.SoloClasifica,
            "LGS art. 226-V", "No piden receta, pero solo se venden en farmacias.", 50),
        new(ClaveFraccionVI, "VI. Libre venta", Regimen.SoloClasifica,
            "LGS art. 226-VI", "No piden receta y se venden también fuera de farmacias.", 60),
    ];

    /// <summary>
    /// Subgrupos que se siembran bajo las fracciones V y VI.
    /// </summary>
    public static readonly IReadOnlyList<SubgrupoFila> SubgruposFraccionesSinReceta =
    [
        new("VENTA_FARMACIA", "Sin receta, venta en farmacia", ClaveFraccionV,
            "LGS art. 226-V", "Medicamentos de venta sin receta autorizados solo para farmacias."),
        new("LIBRE_VENTA", "Libre venta", ClaveFraccionVI,
            "LGS art. 226-VI", "Medicamentos sin receta que pueden venderse en otros establecimientos."),
    ];

    /// <summary>Claves de los grupos clásicos anteriores a las fracciones: <see cref="FraccionDestino"/>
    /// solo mueve subgrupos de estos grupos o sin grupo.</summary>
    public static IReadOnlyList<string> ClavesGruposAnteriores { get; } =
        ["ESTUPEFACIENTES", "PSICOTROPICOS", "ANTIMICROBIANOS"];

    /// <summary>Fila de un grupo sembrado.</summary>
    public sealed record GrupoFila(string Clave, string Nombre, Regimen Regimen, string Fundamento, string Descripcion, int Orden);

    /// <summary>Fila de un subgrupo sembrado, con la clave de su grupo.</summary>
    public sealed record SubgrupoFila(string Clave, string Nombre, string ClaveGrupo, string Fundamento, string Descripcion);
}

namespace IxriZo.Core.Farmacia;

/// <summary>
/// Catálogo de recetas médicas de la RIS v5.68.
///
/// v5.68 corrigió la normativa sobre la que se había construido este catálogo
/// en v5.52. Cambian los tipos de receta y las clasificaciones de controlados,
/// y aparece un tercer surtido, con cédula, que v5.52 no representaba.
///
/// La diferencia más grave: v5.52 trataba la receta de estupefaciente como
/// receta retenida. La v5.68 la trata como receta especial con código de
/// barras, igual que a un psicotrópico grupo II.
/// </summary>
public static class CatalogoRecetasLey
{
    /// <summary>Grupo legal al que pertenece cada clasificación terapéutica.</summary>
    public sealed record GrupoLegal(string Clave, string Nombre, string Fundamento);

    /// <summary>
    /// Grupos legales de la v5.68 con el fundamento de la normativa que rige
    /// el manejo de cada grupo.
    /// </summary>
    public static readonly IReadOnlyList<GrupoLegal> Grupos =
    [
        new("ESTUPEFACIENTE", "Estupefacientes", "LGS arts. 234 y 240 a 242"),
        new("PSICOTROPICO_I", "Psicotrópicos, Grupo I",
            "LGS arts. 245-I y 248: su venta está prohibida"),
        new("PSICOTROPICO_II", "Psicotrópicos, Grupo II",
            "LGS arts. 245-II y 250: régimen de estupefacientes"),
        new("PSICOTROPICO_III", "Psicotrópicos, Grupo III", "LGS arts. 245-III y 251"),
        new("PSICOTROPICO_IV", "Psicotrópicos, Grupo IV", "LGS arts. 245-IV y 252"),
    ];

    /// <summary>
    /// Clave is the join key between catalogue versions, and ParesTipos relies on record value
    /// equality across every positional field. Any field added here automatically becomes part of
    /// the "did this row change" check. Color is nullable because the seeded catalogue Tipos leaves
    /// it null in every row, while the factory and corrected forms carry a colour name.
    /// </summary>
    public sealed record TipoRecetaFila(
        string Clave,
        string Nombre,
        int DiasVigencia,
        bool PermiteControlados,
        bool RequiereSello,
        bool RequiereFirma,
        int MaxSurtidos,
        string? Color,
        string? Fundamento);

    /// <summary>
    /// Grupo holds a GrupoLegal.Clave, for example PSICOTROPICO_II. ClaveTipo holds a
    /// TipoRecetaFila.Clave, including ClaveTresSurtidos for PSICO_IV in v5.68. These are plain
    /// strings, so a row whose ClaveTipo is missing from the matching tipo list still compiles and
    /// compares normally. Value equality over all fields drives ParesClasificaciones, so a change
    /// in MaxUnidades or Fundamento alone is enough to produce a correction pair.
    /// </summary>
    public sealed record ClasificacionFila(
        string Clave,
        string Nombre,
        string Grupo,
        string ClaveTipo,
        int? MaxUnidades,
        int DiasVigencia,
        string? Fundamento,
        string? Descripcion);

    // ---------------------------------------------------------------
    // Los dos conjuntos de la corrección: el de fábrica exacto que tenía
    // v5.52 y el de objetivo v5.68.
    // ---------------------------------------------------------------

    /// <summary>Los cinco tipos del catálogo v5.52, tal como la fábrica los sembró.</summary>
    public static readonly IReadOnlyList<TipoRecetaFila> TiposDeFabricaAnterior =
    [
        new("ORDINARIA", "Receta Ordinaria", 30, false, false, true, 1, "Blanca",
            "NOM-072-SSA1-2012"),
        new("ESPECIAL", "Receta Especial (Psicotrópicos)", 30, true, true, true, 3,
            "Amarilla", "NOM-177-SSA1-2013"),
        new("RETENCION", "Receta de Retención (Estupefacientes)", 30, true, true, true, 1,
            "Azul", "NOM-177-SSA1-2013"),
        new("MAGISTRAL", "Fórmula Magistral", 15, false, false, true, 1, "Blanca",
            "NOM-072-SSA1-2012"),
        new("INSTITUCIONAL", "Receta Institucional IMSS/ISSSTE", 60, false, false, true, 3,
            "Blanca", null),
    ];

    // Tercer surtido, con cédula, que v5.52 no tenía.
    public const string ClaveTresSurtidos = "CEDULA_3_SURTIDOS";

    /// <summary>Los cinco tipos ya corregidos a la v5.68 y, además, el CEDULA_3_SURTIDOS.</summary>
    public static readonly IReadOnlyList<TipoRecetaFila> TiposCorregidosEnV568 =
    [
        // La receta de un psicotrópico grupo II y la de un estupefaciente son la
        // misma receta especial.
        new("ORDINARIA", "Receta Ordinaria", 30, false, false, true, 1, "Blanca", "RIS arts. 28 a 31"),
        new("ESPECIAL", "Receta especial con código de barras", 30, true, true, true, 1, "Amarilla",
            "LGS arts. 226-I, 241, 242 y 250"),
        new("RETENCION", "Receta retenida con cédula (1 surtido)", 30, true, true, true, 1, "Azul",
            "LGS arts. 226-II y 251"),
        new("MAGISTRAL", "Fórmula Magistral", 15, false, false, true, 1, "Blanca", "RIS arts. 28 a 31"),
        new("INSTITUCIONAL", "Receta Institucional IMSS/ISSSTE", 60, false, false, true, 3, "Blanca", null),
        new(ClaveTresSurtidos, "Receta con cédula (hasta 3 surtidos en 6 meses)", 180, true, true, true, 3,
            null, "LGS arts. 226-III y 252"),
    ];

    /// <summary>Las cinco clasificaciones terapéuticas de la v5.52 tal como la fábrica
    /// las sembró.</summary>
    public static readonly IReadOnlyList<ClasificacionFila> ClasificacionesDeFabricaAnterior =
    [
        new("ESTUPEFACIENTE", "Estupefaciente", "ESTUPEFACIENTE", "RETENCION", 30, 30,
            "Art.226 LGS / NOM-177", "Morfina, Codeína, Metilfenidato y similares"),
        new("PSICO_I", "Psicotrópico Grupo I", "PSICOTROPICO_I", "RETENCION", 30, 30,
            "Art.226 LGS", "Mayor potencial de abuso. Uso restringido."),
        new("PSICO_II", "Psicotrópico Grupo II", "PSICOTROPICO_II", "ESPECIAL", 60, 30,
            "Art.226 LGS", "Potencial moderado de abuso. Receta especial."),
        new("PSICO_III", "Psicotrópico Grupo III", "PSICOTROPICO_III", "ESPECIAL", 90, 30,
            "Art.226 LGS", "Menor potencial de abuso."),
        new("PSICO_IV", "Psicotrópico Grupo IV", "PSICOTROPICO_IV", "ORDINARIA", 0, 30,
            "Art.226 LGS", "Uso terapéutico reconocido. Receta ordinaria."),
    ];

    /// <summary>Las cinco clasificaciones v5.68, que sustituyen a las cinco de arriba.</summary>
    public static readonly IReadOnlyList<ClasificacionFila> ClasificacionesCorregidasEnV568 =
    [
        new("ESTUPEFACIENTE", "Estupefaciente", "ESTUPEFACIENTE", "ESPECIAL", 30, 30,
            "LGS arts. 226-I, 234, 241 y 242", "Morfina, Codeína, Metilfenidato y similares"),
        new("PSICO_I", "Psicotrópico Grupo I", "PSICOTROPICO_I", "RETENCION", 30, 30,
            "Art.226 LGS", "Mayor potencial de abuso. Uso restringido."),
        new("PSICO_II", "Psicotrópico Grupo II", "PSICOTROPICO_II", "ESPECIAL", 60, 30,
            "LGS arts. 226-I, 245-II y 250", "Potencial moderado de abuso. Receta especial."),
        new("PSICO_III", "Psicotrópico Grupo III", "PSICOTROPICO_III", "RETENCION", 90, 30,
            "LGS arts. 226-II, 245-III y 251", "Menor potencial de abuso."),
        new("PSICO_IV", "Psicotrópico Grupo IV", "PSICOTROPICO_IV", "CEDULA_3_SURTIDOS", 0, 30,
            "LGS arts. 226-III, 245-IV y 252",
            "Uso terapéutico reconocido. Receta con cédula, hasta 3 surtidos en 6 meses."),
    ];

    // ---------------------------------------------------------------
    // Los semilleros de la v5.68: el catálogo con el que nace toda BD nueva.
    // ---------------------------------------------------------------

    /// <summary>El catálogo v5.68 como hay que sembrarlo, sin color de caja e incluida
    /// la fila nueva CEDULA_3_SURTIDOS.</summary>
    public static readonly IReadOnlyList<TipoRecetaFila> Tipos =
    [
        new("ORDINARIA", "Receta Ordinaria", 30, false, false, true, 1, null, "RIS arts. 28 a 31"),
        new("ESPECIAL", "Receta especial con código de barras", 30, true, true, true, 1, null,
            "LGS arts. 226-I, 241, 242 y 250"),
        new("RETENCION", "Receta retenida con cédula (1 surtido)", 30, true, true, true, 1, null,
            "LGS arts. 226-II y 251"),
        new("MAGISTRAL", "Fórmula Magistral", 15, false, false, true, 1, null, "RIS arts. 28 a 31"),
        new("INSTITUCIONAL", "Receta Institucional IMSS/ISSSTE", 60, false, false, true, 3, null, null),
        new(ClaveTresSurtidos, "Receta con cédula (hasta 3 surtidos en 6 meses)", 180, true, true, true, 3,
            null, "LGS arts. 226-III y 252"),
    ];

    /// <summary>Las cinco clasificaciones v5.68 como hay que sembrarlas.</summary>
    public static readonly IReadOnlyList<ClasificacionFila> Clasificaciones =
    [
        new("ESTUPEFACIENTE", "Estupefaciente", "ESTUPEFACIENTE", "ESPECIAL", 30, 30,
            "LGS arts. 226-I, 234, 241 y 242", "Morfina, Codeína, Metilfenidato y similares"),
        new("PSICO_I", "Psicotrópico Grupo I", "PSICOTROPICO_I", "RETENCION", 30, 30,
            "Art.226 LGS", "Mayor potencial de abuso. Uso restringido."),
        new("PSICO_II", "Psicotrópico Grupo II", "PSICOTROPICO_II", "ESPECIAL", 60, 30,
            "LGS arts. 226-I, 245-II y 250", "Potencial moderado de abuso. Receta especial."),
        new("PSICO_III", "Psicotrópico Grupo III", "PSICOTROPICO_III", "RETENCION", 2, 30,
            "LGS arts. 226-II, 245-III y 251", "Menor potencial de abuso."),
        new("PSICO_IV", "Psicotrópico Grupo IV", "PSICOTROPICO_IV", "CEDULA_3_SURTIDOS", 0, 30,
            "LGS arts. 226-III, 245-IV y 252",
            "Uso terapéutico reconocido. Receta con cédula, hasta 3 surtidos en 6 meses."),
    ];

    /// <summary>Los tipos de fábrica v5.52 que cambian, con su destino.</summary>
    public static IEnumerable<(TipoRecetaFila Antes, TipoRecetaFila Despues)> TiposACorregir() =>
        ParesTipos(TiposDeFabricaAnterior, TiposCorregidosEnV568);

    /// <summary>Las clasificaciones de fábrica v5.52 que cambian, con su destino.</summary>
    public static IEnumerable<(ClasificacionFila Antes, ClasificacionFila Despues)> ClasificacionesACorregir() =>
        ParesClasificaciones(ClasificacionesDeFabricaAnterior, ClasificacionesCorregidasEnV568);

    /// <summary>Los tipos ya corregidos a v5.68 que aún difieren del catálogo a
    /// sembrar, con su destino completo. Es la segunda pasada.</summary>
    public static IEnumerable<(TipoRecetaFila Antes, TipoRecetaFila Despues)> TiposACorregirSegundaPasada() =>
        ParesTipos(TiposCorregidosEnV568, Tipos);

    /// <summary>Las clasificaciones ya corregidas a v5.68 que aún difieren del
    /// catálogo a sembrar, con su destino completo. La segunda pasada corrige PSICO_III.</summary>
    public static IEnumerable<(ClasificacionFila Antes, ClasificacionFila Despues)> ClasificacionesACorregirSegundaPasada() =>
        ParesClasificaciones(ClasificacionesCorregidasEnV568, Clasificaciones);

    /// <summary>Las filas del objetivo que ninguna forma de fábrica contiene
    /// todavía. Hoy es CEDULA_3_SURTIDOS.</summary>
    public static IEnumerable<TipoRecetaFila> TiposQueNacen() =>
        TiposCorregidosEnV568.Where(t => TiposDeFabricaAnterior.All(a => !string.Equals(a.Clave, t.Clave, StringComparison.Ordinal)));

    /// <summary>
    /// Rows are matched by Clave with an inner join, using the default case-sensitive string
    /// equality. A key present on only one side yields no pair, so CEDULA_3_SURTIDOS never shows up
    /// here in the first pass; TiposQueNacen covers it. Record value equality then drops pairs
    /// whose fields are all equal. First pass: ORDINARIA, ESPECIAL, RETENCION and MAGISTRAL change,
    /// and INSTITUCIONAL is identical and drops out, leaving 4 pairs. Second pass: all six keys
    /// match, but only the five rows whose Color goes from a colour to null differ, so
    /// CEDULA_3_SURTIDOS drops out, leaving 5 pairs. A duplicated Clave on either side would
    /// produce one pair per combination. The result is lazy, so it is rebuilt on every enumeration.
    /// </summary>
    private static IEnumerable<(TipoRecetaFila Antes, TipoRecetaFila Despues)> ParesTipos(
        IEnumerable<TipoRecetaFila> antes, IEnumerable<TipoRecetaFila> despues) =>
        antes.Join(despues, a => a.Clave, d => d.Clave, (a, d) => (a, d)).Where(p => p.a != p.d);

    /// <summary>
    /// Works like ParesTipos: an inner join on Clave, then value equality drops rows that do not
    /// change. First pass against ClasificacionesDeFabricaAnterior: PSICO_I is identical and drops
    /// out. ESTUPEFACIENTE moves from RETENCION to ESPECIAL, and PSICO_II, PSICO_III and PSICO_IV
    /// change as well, giving 4 pairs. Second pass: the only difference is PSICO_III's MaxUnidades
    /// going from 90 to 2, giving 1 pair. The join and the comparison only work while both lists
    /// use the same Clave spelling and casing.
    /// </summary>
    private static IEnumerable<(ClasificacionFila Antes, ClasificacionFila Despues)> ParesClasificaciones(
        IEnumerable<ClasificacionFila> antes, IEnumerable<ClasificacionFila> despues) =>
        antes.Join(despues, a => a.Clave, d => d.Clave, (a, d) => (a, d)).Where(p => p.a != p.d);

    /// <summary>Grupo legal por su clave, sin distinguir mayúsculas; null si la
    /// clave viene vacía o no existe.</summary>
    public static GrupoLegal? Grupo(string? clave) => string.IsNullOrWhiteSpace(clave)
        ? null
        : Grupos.FirstOrDefault(g => string.Equals(g.Clave, clave.Trim(), StringComparison.OrdinalIgnoreCase));
}

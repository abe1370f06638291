using System;
using System.Collections.Generic;

namespace IxriZo.Core.Clientes;

/// <summary>
/// Una fila del corte de puntos por la agrupación elegida, ya sea por <b>familia, subfamilia o categoría del artículo</b>
/// o por <b>tipo de cliente</b> (decisión 2026-05-18: «se puede plantear que sea sobre artículos o sobre el tipo de
/// cliente»). Cada programa (bonificación o campaña) se parte en estos renglones.
/// </summary>
/// <remarks>
/// <para>
/// <b>Artículo sin la agrupación capturada no se pierde.</b> Si el eje es por un catálogo (familia, subfamilia o
/// categoría) y el artículo no tiene esa marca, su venta y sus puntos siguen entrando, en el renglón
/// «<see cref="PuntosPorAgrupacion.TextoSinAgrupar"/>». El llamador decide si mostrar ese renglón o avisar de él en
/// lenguaje claro.
/// </para>
/// <para>
/// <b>Cliente sin tipo no se pierde.</b> El renglón «<see cref="PuntosPorAgrupacion.TextoSinAgrupar"/>». <c>(Sin tipo)</c>
/// del catálogo es marcador interno, no un nombre real, y nunca se muestra tal cual.
/// </para>
/// <para>
/// <b>La identidad del grupo</b> es su Id, NO su nombre. Por qué: dos renglones con el mismo nombre único (dos
/// departamentos llamados «Abarrotes», texto libre con espacios o mayúsculas distintas) se harían uno al acumular a un
/// <c>Dictionary&lt;string, …&gt;</c> — y el corte les sumaría el dinero como si fuera el mismo.
/// </para>
/// </remarks>
public readonly record struct GrupoPuntos(
    /// <summary>Id del catálogo; <c>0</c> cuando la venta no dejó la agrupación capturada (o es un tipo de cliente).</summary>
    int IdGrupo,
    /// <summary>Nombre a mostrar: el del catálogo, o el sin-agrupar; NUNCA un marcador interno.</summary>
    string Nombre,
    decimal Importe,
    decimal Puntos,
    /// <summary>Verdadero cuando falta el Id o el nombre del grupo, o el tipo de cliente.</summary>
    bool SinAgrupar);

/// <summary>Totales del corte de puntos por agrupación, con el desglose del dinero que no se pudo atribuir.</summary>
public readonly record struct TotalesPuntos(
    int Grupos,
    /// <summary>Renglones del sin-agrupar. Los errores de captura NO se mezclan con lo legítimo: el llamador decide.</summary>
    int GruposSinAgrupar,
    decimal Importe,
    decimal Puntos,
    decimal PuntosSinAgrupar);

/// <summary>
/// Pliega los puntos de cada venta en la agrupación que pida el programa, y arma el resumen en lenguaje de dueño.
/// </summary>
public static class PuntosPorAgrupacion
{
    /// <summary>Texto del renglón de lo que no se pudo agrupar.</summary>
    public const string TextoSinAgrupar = "(sin capturar)";

    /// <summary>
    /// Builds the SQL expression for the item's grouping id. An empty column name gives the literal
    /// 0, so every row falls into the unassigned group instead of the query failing.
    /// </summary>
    public static string ExpresionEjeSql(EjePuntos eje, string colFamilia, string colSubfamilia, string colCategoria, string alias = "a")
    {
        // Any axis other than Familia or Subfamilia, TipoCliente included, takes the category
        // column.
        var col = eje switch { EjePuntos.Familia => colFamilia, EjePuntos.Subfamilia => colSubfamilia, _ => colCategoria };
        // Doubling "]" keeps the column name inside its brackets. ISNULL turns a missing mark into
        // 0, which Renglon then treats as unassigned.
        return string.IsNullOrWhiteSpace(col) ? "0" : "ISNULL(" + alias + ".[" + col.Replace("]", "]]") + "], 0)";
    }

    /// <summary>
    /// Catálogo necesario para resolver el eje, o <c>null</c> si <b>no se necesita</b> (tipo de cliente: el texto viene de
    /// la venta). El llamador se lo salta sin fallar.
    /// </summary>
    public static (string Tabla, string ColId, string ColNombre)? Catalogo(EjePuntos eje) => eje switch
    {
        EjePuntos.Familia => ("dbo.Familias", "IdFamilia", "Nombre"),
        EjePuntos.Subfamilia => ("dbo.Subfamilias", "IdSubFamilia", "Nombre"),
        EjePuntos.Categoria => ("dbo.Categorias", "IdCategoria", "Nombre"),
        _ => null,
    };

    /// <summary>
    /// Only the customer-type axis is keyed by text; the other axes are keyed by catalog id.
    /// </summary>
    public static bool EsTexto(EjePuntos eje) => eje == EjePuntos.TipoCliente;

    /// <summary>
    /// Label for the axis. Resumen lowercases it, so "Categoría" becomes "categoría(s)".
    /// </summary>
    public static string Texto(EjePuntos eje) => eje switch
    {
        EjePuntos.Familia => "Familia",
        EjePuntos.Subfamilia => "Subfamilia",
        EjePuntos.Categoria => "Categoría",
        _ => "Tipo de cliente",
    };

    /// <summary>
    /// Renglón ya resuelto contra el catálogo. Id o nombre en blanco son equivalentes a «sin agrupar»: un corte no le
    /// puede atribuir lo que no se capturó.
    /// </summary>
    public static GrupoPuntos Renglon(int idGrupo, string? nombre, decimal importe, decimal puntos)
    {
        // Trimming first means a name made only of spaces counts as blank.
        var nom = (nombre ?? string.Empty).Trim();
        // A zero or negative id, or a blank name, sends the row to unassigned; both must be
        // present for the row to count as grouped.
        var obvio = idGrupo <= 0 || nom.Length == 0;
        // Unassigned rows always get id 0 and the TextoSinAgrupar label, so they all look alike
        // however they arrived.
        return new GrupoPuntos(obvio ? 0 : idGrupo, obvio ? TextoSinAgrupar : nom, importe, puntos, obvio);
    }

    /// <summary>
    /// Renglón de un eje de TEXTO: la identidad ES el nombre (no hay Id), pero se normaliza igual — sino «Rojo», «rojo»
    /// y « ROJO » saldrían como tres tipos de cliente distintos, y dos clientes que el catálogo da por el mismo quedarían
    /// partidos en dos renglones. Un tipo vacío o el marcador <c>(Sin tipo)</c> ya normalizado es «sin agrupar».
    /// </summary>
    public static GrupoPuntos RenglonTexto(string? nombre, decimal importe, decimal puntos)
    {
        // The marker check is ordinal on the trimmed raw text, so "(sin tipo)" in other casing is
        // shown as an ordinary type name.
        var sinTipo = TipoClienteNormalizador.Normalizar(nombre).Length == 0
                      || string.Equals((nombre ?? string.Empty).Trim(), "(Sin tipo)", StringComparison.Ordinal);
        // The id is always 0 on this axis, so callers must group these rows by Nombre.
        return new GrupoPuntos(0, sinTipo ? TextoSinAgrupar : TipoClienteNormalizador.ParaMostrar(nombre),
            importe, puntos, sinTipo);
    }

    /// <summary>
    /// A null sequence gives all-zero totals. Unassigned points stay inside Puntos as well as in
    /// PuntosSinAgrupar; they are not subtracted from it.
    /// </summary>
    public static TotalesPuntos Sumar(IEnumerable<GrupoPuntos> grupos)
    {
        var grupos0 = grupos ?? Array.Empty<GrupoPuntos>();
        int n = 0, sinAgrupar = 0;
        decimal importe = 0, puntos = 0, puntosSinAgrupar = 0;
        foreach (var g in grupos0)
        {
            n++; importe += g.Importe; puntos += g.Puntos;
            if (g.SinAgrupar) { sinAgrupar++; puntosSinAgrupar += g.Puntos; }
        }
        return new TotalesPuntos(n, sinAgrupar, importe, puntos, puntosSinAgrupar);
    }

    /// <summary>
    /// Resumen del corte para el dueño, con el dinero que no se pudo atribuir dicho en claro.
    /// </summary>
    public static string Resumen(TotalesPuntos t, EjePuntos eje)
    {
        var por = Texto(eje).ToLowerInvariant();
        // Points drop trailing zeros ("12.5") while the sale amount always shows two decimals
        // ("1200.00").
        var resumen = $"{t.Grupos} {por}(s), {t.Puntos:0.##} punto(s) sobre {t.Importe:0.00} de venta.";
        // The unassigned sentence is added only when at least one unassigned row exists.
        if (t.GruposSinAgrupar > 0)
            resumen += $" {t.PuntosSinAgrupar:0.##} punto(s) los dejaron "
                       + (EsTexto(eje) ? "clientes" : "artículos") + " SIN " + por
                       + " capturado: siguen contando en el total, pero no se pueden atribuir a nada.";
        return resumen;
    }
}

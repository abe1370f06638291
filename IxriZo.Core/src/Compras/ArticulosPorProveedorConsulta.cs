/*
 * Builds the read-only articles-by-supplier sheet over the ArticulosProveedor link table, and
 * supports removing links and keeping each supplier's own article code. Evaluar turns the sets of
 * existing tables and "Tabla.Columna" names into an Esquema. Columnas and Consulta both read that
 * Esquema and the verCostos flag, so they need the same values for the column list to match the
 * SELECT aliases. Removal starts with Distintas over the chosen links, then TextoQuitar for
 * confirmation, SqlQuitar for one (@a, @p) pair, and TextoQuitadas and DetalleBitacoraQuitar for
 * reporting. The three code SQL texts find, list or clear another article of the same supplier
 * that has the same code, ignoring case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxriZo.Core.Compras;

/// <summary>
/// La planilla «Artículos por proveedor»: qué artículo surte cada proveedor, a
/// cuánto se le compró la última vez y en cuántos días surte. Solo lectura y
/// ningún importe se calcula aquí.
///
/// La tabla base es ArticulosProveedor, la liga de compra artículo↔proveedor,
/// con sus datos propios: el último costo, los días de entrega, si ese
/// proveedor es el principal y el código con que el proveedor identifica el
/// artículo.
///
/// El SQL de la planilla solo lee; quitar la liga es un DELETE sobre
/// ArticulosProveedor.
/// </summary>
public static class ArticulosPorProveedorConsulta
{
    /// <summary>
    /// The four tables the sheet's SQL reads; Evaluar requires the first three, and Unidades only
    /// adds the unit column when it and its columns exist.
    /// </summary>
    public static readonly string[] Tablas =
    {
        "ArticulosProveedor", "Articulos", "Proveedores", "Unidades"
    };

    /// <summary>
    /// Evaluar checks these tables and columns in this order and reports only the first one
    /// missing, so the order decides which item Faltante names.
    /// </summary>
    public static readonly (string Tabla, string[] Columnas)[] Obligatorias =
    {
        ("ArticulosProveedor", new[] { "IdArticulo", "IdProveedor" }),
        ("Articulos",          new[] { "IdArticulo", "Clave", "Nombre" }),
        ("Proveedores",        new[] { "IdProveedor", "Nombre" })
    };

    /// <summary>
    /// Column names are looked up as "Tabla.Columna", for example "Articulos.Clave", and matching
    /// follows the sets' own comparers. If Proveedores exists but Proveedores.Nombre does not, the
    /// result carries Faltante "la columna Proveedores.Nombre" and every flag false.
    /// </summary>
    public static Esquema Evaluar(
        ISet<string> tablas,
        ISet<string> columnas)
    {
        if (tablas == null) throw new ArgumentNullException(nameof(tablas));
        if (columnas == null) throw new ArgumentNullException(nameof(columnas));

        // Checks only the column set, not the table set; the optional flags rely on the column
        // name alone.
        bool Hay(string tablaColumna) => columnas.Contains(tablaColumna);

        foreach (var (tabla, cols) in Obligatorias)
        {
            if (!tablas.Contains(tabla)) return SinEsquema("la tabla " + tabla);
            foreach (var c in cols)
            {
                if (!columnas.Contains(tabla + "." + c))
                    return SinEsquema("la columna " + tabla + "." + c);
            }
        }

        // The unit needs the table, both join keys and the name, because Consulta joins u on
        // a.IdUnidad and reads u.Nombre. HayAbreviatura depends on this flag, so it is never true
        // without the join.
        bool unidades = tablas.Contains("Unidades")
            && Hay("Articulos.IdUnidad") && Hay("Unidades.IdUnidad")
            && Hay("Unidades.Nombre");

        return new Esquema(
            Faltante: null,
            HayClaveProveedor:    Hay("Proveedores.Clave"),
            HayTelefonoProveedor: Hay("Proveedores.Telefono"),
            HayProveedorActivo:   Hay("Proveedores.Activo"),
            HayCodigoBarras:      Hay("Articulos.CodigoBarras"),
            HayArticuloActivo:    Hay("Articulos.Activo"),
            HayUnidad:       unidades,
            HayAbreviatura:  unidades && Hay("Unidades.Abreviatura"),
            HayCodigoProveedor: Hay("ArticulosProveedor.CodigoProveedor"),
            HayUltCosto:   Hay("ArticulosProveedor.UltCosto"),
            HayTiemEntrega: Hay("ArticulosProveedor.TiemEntrega"),
            HayEsPrincipal: Hay("ArticulosProveedor.EsPrincipal"));
    }

    /// <summary>
    /// With Faltante set, Disponible is false: Columnas then returns an empty list and Consulta
    /// throws with the Faltante text.
    /// </summary>
    private static Esquema SinEsquema(string faltante) => new(
        Faltante: faltante, HayClaveProveedor: false, HayTelefonoProveedor: false,
        HayProveedorActivo: false, HayCodigoBarras: false, HayArticuloActivo: false,
        HayUnidad: false, HayAbreviatura: false, HayCodigoProveedor: false,
        HayUltCosto: false, HayTiemEntrega: false, HayEsPrincipal: false);

    /// <summary>
    /// Las columnas de la planilla en su orden. El código con el que el
    /// proveedor identifica el artículo en sus facturas es otra cosa que la
    /// clave del proveedor y va aparte, con su propio nombre.
    /// </summary>
    public static IReadOnlyList<Columna> Columnas(Esquema e, bool verCostos)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));

        var r = new List<Columna>();
        // An unavailable schema gives no columns rather than an error, unlike Consulta.
        if (!e.Disponible) return r;

        // The Campo values must equal the aliases in Consulta; the two key aliases are selected
        // there but never listed here.
        if (e.HayClaveProveedor)
            r.Add(new Columna("ProveedorClave", "Clave de proveedor"));
        r.Add(new Columna("ProveedorNombre", "Proveedor"));
        r.Add(new Columna("ArticuloClave", "Clave de artículo"));
        r.Add(new Columna("ArticuloNombre", "Artículo"));
        if (e.HayCodigoBarras)
            r.Add(new Columna("CodigoBarras", "Código de barras"));
        if (e.HayCodigoProveedor)
            r.Add(new Columna("CodigoProveedor", "Código con el proveedor",
                "La clave con la que ese proveedor identifica el artículo en sus facturas. El sistema la aprende al importar el XML de una factura suya."));
        if (e.HayUnidad)
            r.Add(new Columna("Unidad", "Unidad",
                "La unidad base del artículo: el último costo es por esta unidad."));
        // Uses the same condition as Consulta, so when costs are hidden the cost is not read from
        // the database at all.
        if (verCostos && e.HayUltCosto)
            r.Add(new Columna("UltimoCosto", "Último costo",
                "Lo que se le pagó a ese proveedor por unidad base en la última compra. Cada compra lo actualiza y con él se propone el costo de la siguiente."));
        if (e.HayTiemEntrega)
            r.Add(new Columna("DiasEntrega", "Días de entrega",
                "Los días que tarda ese proveedor en surtir el artículo."));
        if (e.HayEsPrincipal)
            r.Add(new Columna("EsPrincipal", "Proveedor principal"));
        if (e.HayTelefonoProveedor)
            r.Add(new Columna("ProveedorTelefono", "Teléfono del proveedor"));
        if (e.HayArticuloActivo)
            r.Add(new Columna("ArticuloActivo", "Artículo activo"));
        if (e.HayProveedorActivo)
            r.Add(new Columna("ProveedorActivo", "Proveedor activo"));

        return r;
    }

    /// <summary>
    /// Aliases of the first two fields of every row; they identify the link for removal and are not
    /// shown as columns.
    /// </summary>
    public const string LlaveArticulo  = "IdArticulo";
    public const string LlaveProveedor = "IdProveedor";

    public static string Consulta(Esquema e, bool verCostos)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        // The message builds on Faltante, e.g. "La base no tiene la tabla Articulos.".
        if (!e.Disponible)
            throw new InvalidOperationException("La base no tiene " + e.Faltante + ".");

        var sel = new StringBuilder();
        // The first call writes "SELECT  " and every later call a comma, newline and indent, so
        // the first field needs no special case.
        void Campo(string expr, string alias)
        {
            sel.Append(sel.Length == 0 ? "SELECT  " : ",\n        ")
               .Append(expr).Append(" AS ").Append(alias);
        }

        Campo("ap.IdArticulo",  LlaveArticulo);
        Campo("ap.IdProveedor", LlaveProveedor);
        // ProveedorClave is always in the result, as an empty NVARCHAR(50) when the column is
        // missing, even though Columnas lists it only when present.
        Campo(e.HayClaveProveedor
                ? "ISNULL(p.Clave, N'')" : "CAST(N'' AS NVARCHAR(50))", "ProveedorClave");
        Campo("ISNULL(p.Nombre, N'')", "ProveedorNombre");
        Campo("ISNULL(a.Clave, N'')",  "ArticuloClave");
        Campo("ISNULL(a.Nombre, N'')", "ArticuloNombre");
        if (e.HayCodigoBarras)
            Campo("ISNULL(RTRIM(a.CodigoBarras), N'')", "CodigoBarras");
        if (e.HayCodigoProveedor)
            Campo("ISNULL(ap.CodigoProveedor, N'')", "CodigoProveedor");
        if (e.HayUnidad)
            Campo(e.HayAbreviatura
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(u.Abreviatura)), N''), ISNULL(u.Nombre, N''))"
                    : "ISNULL(u.Nombre, N'')", "Unidad");
        if (verCostos && e.HayUltCosto)
            Campo("ap.UltCosto", "UltimoCosto");
        if (e.HayTiemEntrega)
            Campo("ap.TiemEntrega", "DiasEntrega");
        // A NULL principal flag counts as false, while NULL active flags below count as true.
        if (e.HayEsPrincipal)
            Campo("CAST(ISNULL(ap.EsPrincipal, 0) AS BIT)", "EsPrincipal");
        if (e.HayTelefonoProveedor)
            Campo("ISNULL(p.Telefono, N'')", "ProveedorTelefono");
        if (e.HayArticuloActivo)
            Campo("CAST(ISNULL(a.Activo, 1) AS BIT)", "ArticuloActivo");
        if (e.HayProveedorActivo)
            Campo("CAST(ISNULL(p.Activo, 1) AS BIT)", "ProveedorActivo");

        // LEFT JOIN keeps articles that have no unit, with an empty Unidad.
        string unidad = e.HayUnidad
            ? "\nLEFT  JOIN dbo.Unidades u   ON u.IdUnidad   = a.IdUnidad" : string.Empty;

        // The INNER JOINs drop links whose article or supplier row does not exist; rows sort by
        // supplier name, then article name.
        return sel
             + "\r\nFROM        dbo.ArticulosProveedor ap"
             + "\r\nINNER JOIN  dbo.Articulos a    ON a.IdArticulo  = ap.IdArticulo"
             + "\r\nINNER JOIN  dbo.Proveedores p  ON p.IdProveedor = ap.IdProveedor"
             + unidad
             + "\r\nORDER BY    p.Nombre, a.Nombre;";
    }

    // ──────────────────── quitar la liga artículo↔proveedor ────────────────────
    //
    // Se borra la fila de ArticulosProveedor y nada más: el artículo y el
    // proveedor se quedan.

    public const string SqlQuitar =
        "DELETE FROM dbo.ArticulosProveedor WHERE IdArticulo = @a AND IdProveedor = @p;";

    /// <summary>
    /// Each list in the confirmation text names at most this many links and counts the rest.
    /// </summary>
    public const int NombradosEnConfirmacion = 10;

    /// <summary>
    /// Las ligas elegidas sin repetir el mismo (IdArticulo, IdProveedor), en el
    /// orden en que llegaron. Las nulas o sin Id válido se descartan.
    /// </summary>
    public static IReadOnlyList<LigaElegida> Distintas(IEnumerable<LigaElegida> elegidas)
    {
        // A null input counts as empty, and the first occurrence of each pair wins: (5,2), (5,2),
        // (5,3) yields two links.
        var r = new List<LigaElegida>();
        var vistas = new HashSet<(int, int)>();
        foreach (var l in elegidas ?? Array.Empty<LigaElegida>())
        {
            if (l == null || l.IdArticulo <= 0 || l.IdProveedor <= 0) continue;
            if (vistas.Add((l.IdArticulo, l.IdProveedor))) r.Add(l);
        }
        return r;
    }

    /// <summary>
    /// El texto para confirmar que se quitan las ligas; avisa también de los
    /// códigos del proveedor que se pierden con ellas.
    /// </summary>
    public static string TextoQuitar(IReadOnlyList<LigaElegida> ligas)
    {
        // At least one link is required; an empty selection is an error, not an empty text.
        if (ligas == null || ligas.Count == 0)
            throw new ArgumentException("No hay ligas que quitar.", nameof(ligas));

        string n = Environment.NewLine;
        var sb = new StringBuilder();

        // One link is named inline; several get a count and a bullet list limited by Lista.
        if (ligas.Count == 1)
        {
            sb.Append("¿Quitar la liga del artículo ")
              .Append(Texto(ligas[0].Articulo)).Append(" con el proveedor ")
              .Append(Texto(ligas[0].Proveedor)).Append('?');
        }
        else
        {
            sb.Append("¿Quitar estas ").Append(ligas.Count)
              .Append(" ligas de artículo con proveedor?").Append(n);
            Lista(sb, ligas, l => Texto(l.Proveedor) + ": " + Texto(l.Articulo));
        }

        sb.Append(n).Append(n)
          .Append("El artículo y el proveedor no se borran: solo deja de registrarse que ese proveedor lo surte, con su ")
          .Append("último costo y sus días de entrega, y el artículo deja de aparecer entre los de ese proveedor en la orden ")
          .Append("de compra y en el sugerido de compra. La siguiente compra a ese proveedor vuelve a ligarlo.");

        // Only links with a non-blank supplier code get the second warning, and its count picks
        // the singular or plural wording.
        var conCodigo = ligas.Where(l => !string.IsNullOrWhiteSpace(l.CodigoProveedor)).ToList();
        if (conCodigo.Count > 0)
        {
            sb.Append(n).Append(n)
              .Append(conCodigo.Count == 1
                  ? "Se pierde también el código con el que el proveedor identifica el artículo en sus facturas:"
                  : "Se pierden también los códigos con los que los proveedores identifican esos artículos en sus facturas:")
              .Append(n);
            // The code is non-blank here because of the filter above; it is trimmed for display.
            Lista(sb, conCodigo, l => Texto(l.Proveedor)
                + ": " + l.CodigoProveedor!.Trim() + " (" + Texto(l.Articulo) + ")");
            sb.Append(n)
              .Append("La siguiente factura XML de ese proveedor ya no ligará ese concepto por su código, y la orden de ")
              .Append("compra ya no encontrará el artículo por él.");
        }

        return sb.ToString();
    }

    /// <summary>Los primeros nombrados; el resto se cuenta.</summary>
    private static void Lista(StringBuilder sb, IReadOnlyList<LigaElegida> ligas,
        Func<LigaElegida, string> renglon)
    {
        // With 13 links, 10 bullets are written, then "… y 3 más.".
        int n = Math.Min(ligas.Count, NombradosEnConfirmacion);
        for (int i = 0; i < n; i++)
            sb.Append(Environment.NewLine).Append("   • ").Append(renglon(ligas[i]));
        if (ligas.Count > n)
            sb.Append(Environment.NewLine).Append("   … y ").Append(ligas.Count - n).Append(" más.");
    }

    /// <summary>
    /// Zero removed reads "Se quitaron 0 ligas."; the already-missing sentence is added only when
    /// yaNoEstaban is positive.
    /// </summary>
    public static string TextoQuitadas(int quitadas, int yaNoEstaban)
    {
        string r = quitadas == 1 ? "Se quitó 1 liga." : $"Se quitaron {quitadas} ligas.";
        if (yaNoEstaban > 0)
            r += yaNoEstaban == 1
                ? " Una ya no estaba: alguien la quitó antes desde otra pantalla o caja."
                : $" {yaNoEstaban} ya no estaban: alguien las quitó antes desde otra pantalla o caja.";
        return r;
    }

    /// <summary>
    /// Log line with both names and Ids; the supplier code is appended, trimmed, only when it is
    /// not blank.
    /// </summary>
    public static string DetalleBitacoraQuitar(LigaElegida l)
    {
        if (l == null) throw new ArgumentNullException(nameof(l));
        string d = $"Liga quitada: artículo {Texto(l.Articulo)} (Id {l.IdArticulo})"
                 + $" con el proveedor {Texto(l.Proveedor)} (Id {l.IdProveedor})";
        if (!string.IsNullOrWhiteSpace(l.CodigoProveedor))
            return d + "; código del proveedor «" + l.CodigoProveedor!.Trim() + "».";
        return d + ".";
    }

    /// <summary>
    /// Distintas keeps a link only when both Ids are positive; blank names are shown as "(sin
    /// nombre)".
    /// </summary>
    public sealed record LigaElegida(
        int IdArticulo, int IdProveedor, string Articulo, string Proveedor, string? CodigoProveedor);

    // ──────────── el código con que cada proveedor identifica cada artículo ────────────
    //
    // Un mismo proveedor no puede tener el mismo código en dos artículos: la
    // factura XML no sabría a cuál ligar el concepto.

    public const int LargoCodigoProveedor = 100;

    public const string SqlCodigoDeOtroArticulo =
        "\r\nSELECT TOP 1 a.IdArticulo, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre"
      + "\r\nFROM   dbo.ArticulosProveedor ap WITH (UPDLOCK, HOLDLOCK)"
      + "\r\nINNER  JOIN dbo.Articulos a ON a.IdArticulo = ap.IdArticulo"
      + "\r\nWHERE  ap.IdProveedor = @p"
      + "\r\n  AND  ap.IdArticulo <> @a"
      + "\r\n  AND  UPPER(LTRIM(RTRIM(ap.CodigoProveedor))) = UPPER(@c)"
      + "\r\nORDER  BY a.IdArticulo;";

    /// <summary>
    /// Lists every such other link with its stored code as NVARCHAR(100); the LEFT JOIN keeps links
    /// whose article row is gone, with empty clave and nombre.
    /// </summary>
    public const string SqlOtrosConElCodigo =
        "\r\nSELECT ap.IdArticulo, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre,"
      + "\r\n       CONVERT(NVARCHAR(100), ap.CodigoProveedor) AS Codigo"
      + "\r\nFROM   dbo.ArticulosProveedor ap WITH (UPDLOCK, HOLDLOCK)"
      + "\r\nLEFT   JOIN dbo.Articulos a ON a.IdArticulo = ap.IdArticulo"
      + "\r\nWHERE  ap.IdProveedor = @p"
      + "\r\n  AND  ap.IdArticulo <> @a"
      + "\r\n  AND  UPPER(LTRIM(RTRIM(ap.CodigoProveedor))) = UPPER(@c)"
      + "\r\nORDER  BY ap.IdArticulo;";

    public const string SqlLiberarCodigo =
        "\r\nUPDATE dbo.ArticulosProveedor SET CodigoProveedor = NULL"
      + "\r\nWHERE  IdProveedor = @p AND IdArticulo <> @a AND UPPER(LTRIM(RTRIM(CodigoProveedor))) = UPPER(@c);";

    /// <summary>El código sin espacios alrededor; vacío es sin código (null).</summary>
    public static string? NormalizarCodigo(string? codigo)
    {
        // Null, empty and whitespace all become null; "  AB-1 " becomes "AB-1".
        string c = (codigo ?? "").Trim();
        return c.Length != 0 ? c : null;
    }

    /// <summary>El motivo por el que el código no se acepta, o null si está bien.</summary>
    public static string? ValidarCodigo(string? codigo)
    {
        // A blank code is valid and means no code; the length limit counts after trimming, so 101
        // characters are rejected with both numbers in the message.
        string? c = NormalizarCodigo(codigo);
        if (c == null) return null;
        if (c.Length > LargoCodigoProveedor)
            return $"El código del proveedor admite hasta {LargoCodigoProveedor} caracteres y tiene {c.Length}.";
        return null;
    }

    public static string TextoCodigoRepetido(string? codigo, string? claveOtro, string? nombreOtro)
    {
        // The code is trimmed for the message and null shows as empty quotes.
        return $"El código «{(codigo ?? "").Trim()}» ya lo tiene este proveedor en el artículo "
             + $"{IxriZo.Core.Articulos.CodigoEquivalente.Describir(claveOtro, nombreOtro)}. Con el mismo código en dos "
             + "artículos, la factura XML no sabría a cuál ligar el concepto. Corrija el código en el otro artículo o capture uno distinto.";
    }

    /// <summary>El renglón de bitácora del cambio de código, o null si no cambió.</summary>
    public static string? DetalleBitacoraCodigo(string? articulo, string? proveedor, string? antes, string? despues)
    {
        string? a = NormalizarCodigo(antes);
        string? d = NormalizarCodigo(despues);
        // Comparison ignores case and surrounding spaces, so "ab1" to "AB1 " gives null, and so
        // does null to blank.
        if (string.Equals(a, d, StringComparison.OrdinalIgnoreCase)) return null;
        return $"Código del proveedor {Texto(proveedor)} para el artículo {Texto(articulo)}: {Entrecomillado(a)} → {Entrecomillado(d)}.";
    }

    public static string DetalleBitacoraLiberado(string? articuloQueLoTenia, string? proveedor,
        string? codigoQueTenia, string? articuloQueLoRecibe)
    {
        // The old code goes to null; if it was already blank DetalleBitacoraCodigo returns null
        // and the fallback line is used, then where the code went is appended.
        return (DetalleBitacoraCodigo(articuloQueLoTenia, proveedor, codigoQueTenia, null)
                ?? $"Código del proveedor {Texto(proveedor)} para el artículo {Texto(articuloQueLoTenia)}: (sin código).")
             + " Pasó a " + Texto(articuloQueLoRecibe) + " al importar una factura XML.";
    }

    /// <summary>
    /// Trims names and turns blank ones into "(sin nombre)".
    /// </summary>
    private static string Texto(string? s) =>
        !string.IsNullOrWhiteSpace(s) ? s.Trim() : "(sin nombre)";

    /// <summary>
    /// Expects a normalized code; null shows as "(sin código)", any other value in guillemets.
    /// </summary>
    internal static string Entrecomillado(string? codigo) =>
        codigo != null ? "«" + codigo + "»" : "(sin código)";

    /// <summary>
    /// Campo equals a Consulta alias, Titulo is the header and Ayuda optional help text.
    /// </summary>
    public sealed record Columna(string Campo, string Titulo, string? Ayuda = null);

    /// <summary>
    /// A non-null Faltante names the first missing required item; otherwise each flag tells whether
    /// an optional column can be used.
    /// </summary>
    public sealed record Esquema(
        string? Faltante,
        bool HayClaveProveedor,
        bool HayTelefonoProveedor,
        bool HayProveedorActivo,
        bool HayCodigoBarras,
        bool HayArticuloActivo,
        bool HayUnidad,
        bool HayAbreviatura,
        bool HayCodigoProveedor,
        bool HayUltCosto,
        bool HayTiemEntrega,
        bool HayEsPrincipal)
    {
        public bool Disponible => Faltante == null;
    }
}

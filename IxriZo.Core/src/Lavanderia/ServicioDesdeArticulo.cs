using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxriZo.Core.Lavanderia;

/// <summary>
/// Servicio de lavandería sembrado a partir de un artículo que se vende tal cual. Lo que sale
/// en el ticket debe ser la prenda que pidió el cliente —un elemento «VESTIDO» o un cobertor
/// «SEDOSO»— y no el nombre genérico de la venta atada a cada ticket («LAVADO Y PLANCHADO»,
/// «LIMPIEZA DE ROPA», «TRATAMIENTO»), que se mira igual en todos los servicios y obliga a
/// leer el renglón completo para saber qué se le cobró.
/// </summary>
/// <remarks>
/// El servicio se siembra con el artículo unido —<c>TablaTipoServicio.IdArticulo</c>— y conserva
/// si el artículo maneja inventario, para que quien lo dé de alta sepa que esa prenda mueve stock.
/// </remarks>
public static class ServicioDesdeArticulo
{
    /// <summary>
    /// Ancho de <c>TablaTipoServicio.Nombre</c>. El nombre de un artículo puede ser más largo
    /// y nada lo trae en otra cosa que el nombre. Se acorta solo a este ancho, sin marcador:
    /// así el encabezado del ticket sigue siendo la prenda, con todas las letras que caben.
    /// </summary>
    public const int LargoNombre = 80;

    /// <summary>
    /// Manera de cobrarse que se propone para el servicio: si el artículo se pesa, por
    /// kilogramo; si no, por pieza.
    /// <para>
    /// El alta manual lo pregunta —«¿Se cobra por pieza o por kilo?»—, porque puede no pesarse y
    /// medirse por metro o por área, que nada en un artículo determina. Siembra el más frecuente,
    /// por pieza, y el dueño confirma el suyo en una sola lista.
    /// </para>
    /// </summary>
    public static ModoCobro ModoPropuesto(bool esPesable) => esPesable ? ModoCobro.PorPeso : ModoCobro.PorPieza;

    /// <summary>
    /// Decide qué servicios se siembran a partir de los artículos elegidos y conserva, por
    /// separado, qué no: el dueño necesita saber por qué un artículo de la selección no se
    /// agregó. Es la única decisión del alta por artículos que no involucra datos de SQL, así
    /// que va aquí y no en la pantalla.
    /// </summary>
    /// <param name="elegidos">Artículos tildados en la pantalla, en el orden en que se muestran.</param>
    /// <param name="yaLigados">
    /// Ids que ya tienen servicio. Si vienen, el artículo se omite: sembrarlo de nuevo crearía
    /// dos servicios con la misma unión.
    /// </param>
    public static Plan Planear(IEnumerable<Articulo>? elegidos, IEnumerable<int>? yaLigados)
    {
        // A null list of linked ids or a null selection counts as empty, so the plan then has no
        // entries in either list.
        var ligados = new HashSet<int>(yaLigados ?? Array.Empty<int>());
        var vistos = new HashSet<int>();

        var nuevos = new List<Propuesto>();
        var omitidos = new List<Omitido>();

        foreach (var elegido in elegidos ?? Array.Empty<Articulo>())
        {
            // Null entries and ids of 0 or less are dropped silently. They show up neither in
            // Nuevos nor in Omitidos, so the summary counts will not add up to the selection size.
            if (elegido is null || elegido.IdArticulo <= 0) continue;

            var nombre = Limpio(elegido.Nombre);

            // The repeat check runs before the linked check. When an already-linked id is picked
            // twice, the first copy is reported as YaEsServicio and the second as Repetido.
            // Reordering these checks changes which reason the owner sees.
            if (!vistos.Add(elegido.IdArticulo))
            {
                omitidos.Add(new Omitido(elegido.IdArticulo, nombre, MotivoOmision.Repetido,
                    "venía dos veces en la selección"));
                continue;
            }
            if (ligados.Contains(elegido.IdArticulo))
            {
                omitidos.Add(new Omitido(elegido.IdArticulo, nombre, MotivoOmision.YaEsServicio,
                    "ya es un servicio; su tarifa se cambia en la rejilla"));
                continue;
            }
            if (!elegido.Activo)
            {
                omitidos.Add(new Omitido(elegido.IdArticulo, nombre, MotivoOmision.Inactivo,
                    "está dado de baja; actívelo en su ficha si se va a vender"));
                continue;
            }
            if (nombre.Length == 0)
            {
                // The name is empty here, so the cleaned key is stored instead, giving the owner
                // something to find the article by. It may also be empty.
                omitidos.Add(new Omitido(elegido.IdArticulo, Limpio(elegido.Clave), MotivoOmision.SinNombre,
                    "no tiene nombre ni descripción; captúrelo en su ficha"));
                continue;
            }

            // The name is trimmed to the column width only after cleaning, so collapsed spaces do
            // not use up characters.
            nuevos.Add(new Propuesto(elegido.IdArticulo, Recortar(nombre, LargoNombre),
                ModoPropuesto(elegido.EsPesable), elegido.ManejaInventario));
        }

        return new Plan { Nuevos = nuevos, Omitidos = omitidos };
    }

    /// <summary>
    /// Contesta en una sola lectura qué es un texto capturado, para que la misma cadena no
    /// reciba respuestas que se contradigan. Puro y sin SQL: la prueba no necesita base.
    /// </summary>
    /// <remarks>
    /// Las etapas van en este orden: clave exacta de un artículo → nombre exacto de un servicio →
    /// nombre exacto de un artículo → texto contenido en el nombre de un servicio.
    /// </remarks>
    public static Busqueda Resolver(string? texto, IReadOnlyList<Servicio>? servicios, IReadOnlyList<Articulo>? articulos)
    {
        // Text that is null, blank or only control characters normalizes to empty and returns
        // Vacio before any list is scanned.
        var t = Normal(texto);
        var svs = servicios ?? Array.Empty<Servicio>();
        var arts = articulos ?? Array.Empty<Articulo>();
        if (t.Length == 0)
        {
            return new Busqueda(Resultado.Vacio, 0, null, Array.Empty<Servicio>(),
                "Teclee o escanee la clave o el nombre del servicio.");
        }

        // 1) Un código de barras escaneado es exacto: antes que cualquier nombre, porque la clave
        //    es la identidad del artículo y lo que se escanea.
        var porClave = arts.Where(a => a.Activo && Normal(a.Clave) == t).ToList();
        // Only a single active match by key counts. When two or more active articles share a key,
        // this stage is skipped and the search falls through to name matching.
        if (porClave.Count == 1)
        {
            var a = porClave[0];
            // Candidates are ordered by id so the same text always lists them in the same order.
            var deEse = svs.Where(s => s.IdArticulo == a.IdArticulo).OrderBy(s => s.IdTipoServicio).ToList();
            if (deEse.Count == 1)
            {
                return new Busqueda(Resultado.Servicio, deEse[0].IdTipoServicio, a, deEse, "");
            }
            if (deEse.Count > 1)
            {
                return new Busqueda(Resultado.Varios, 0, a, deEse,
                    $"«{Limpio(a.Nombre)}» se cobra con {deEse.Count} servicios: elija cuál.");
            }
            // El artículo existe, pero todavía no es servicio, y usar su nombre cobraría un
            // renglón de catálogo como si fuera lavandería.
            return new Busqueda(Resultado.ArticuloSinServicio, 0, a, Array.Empty<Servicio>(),
                $"«{Limpio(a.Nombre)}» existe en el catálogo pero todavía no es servicio de lavandería.");
        }

        // 2) El nombre exacto de un servicio. Si varios servicios se llaman igual, no se elige
        //    ninguno: se devuelven ordenados por id para que el operador decida.
        var exacto = svs.Where(s => Normal(s.Nombre) == t).OrderBy(s => s.IdTipoServicio).ToList();
        if (exacto.Count == 1)
        {
            return new Busqueda(Resultado.Servicio, exacto[0].IdTipoServicio, null, exacto, "");
        }
        if (exacto.Count > 1)
        {
            return new Busqueda(Resultado.Varios, 0, null, exacto,
                "Hay varios servicios con ese nombre: elija cuál.");
        }

        // 3) El nombre exacto de un artículo activo. Un artículo sin ningún servicio unido no se
        //    entrega a la etapa 4, donde podría «cobrar» un servicio sin relación.
        var porNombre = arts.Where(a => a.Activo && Normal(a.Nombre) == t).ToList();
        // Two or more active articles with this exact name are not resolved here; the search falls
        // through to the substring stage.
        if (porNombre.Count == 1)
        {
            var a = porNombre[0];
            var unidos = svs.Where(s => s.IdArticulo == a.IdArticulo).OrderBy(s => s.IdTipoServicio).ToList();
            if (unidos.Count == 1)
            {
                return new Busqueda(Resultado.Servicio, unidos[0].IdTipoServicio, a, unidos, "");
            }
            if (unidos.Count == 0)
            {
                return new Busqueda(Resultado.ArticuloSinServicio, 0, a, Array.Empty<Servicio>(),
                    $"«{Limpio(a.Nombre)}» existe en el catálogo pero todavía no es servicio de lavandería.");
            }
            return new Busqueda(Resultado.Varios, 0, a, unidos,
                $"«{Limpio(a.Nombre)}» se cobra con {unidos.Count} servicios: elija cuál.");
        }

        // 4) Texto contenido en el nombre de los servicios, ordenados por nombre y luego por id.
        //    Al único se le da el servicio.
        var contiene = svs.Where(s => Normal(s.Nombre).Contains(t, StringComparison.Ordinal))
                          .OrderBy(s => Normal(s.Nombre), StringComparer.Ordinal)
                          .ThenBy(s => s.IdTipoServicio)
                          .ToList();
        if (contiene.Count == 1)
        {
            return new Busqueda(Resultado.Servicio, contiene[0].IdTipoServicio, null, contiene, "");
        }
        if (contiene.Count > 1)
        {
            // The message echoes the cleaned text as typed, keeping its accents, rather than the
            // normalized form.
            return new Busqueda(Resultado.Varios, 0, null, contiene,
                $"{contiene.Count} servicios contienen «{Limpio(texto)}»: elija cuál.");
        }

        return new Busqueda(Resultado.Ninguno, 0, null, Array.Empty<Servicio>(),
            $"No hay servicio ni artículo con «{Limpio(texto)}». Revise la clave o agréguelo en Servicios y tarifas.");
    }

    /// <summary>
    /// La cantidad con que nace el renglón de un servicio.
    /// </summary>
    /// <remarks>
    /// Si ya se capturó una cantidad mayor que 0, se conserva. Si no, por pieza arranca en
    /// <b>1</b> y no en 0, para que el renglón se vea y no se repita el escaneo; en los demás
    /// modos se deja lo capturado.
    /// </remarks>
    public static decimal CantidadInicial(ModoCobro modo, decimal capturada)
    {
        // A positive captured quantity is kept in every mode, including by weight and by area.
        if (capturada > 0)
        {
            return capturada;
        }
        // In modes other than by piece, a zero or negative captured value is returned unchanged;
        // only by piece is raised to 1.
        return modo == ModoCobro.PorPieza
            ? 1m
            : capturada;
    }

    /// <summary>
    /// Cómo caerá el cobro en esta prenda, tal como se le explica al operador: el precio del
    /// primer escalón de la tarifa y su unidad, si la tarifa baja por volumen y el mínimo. Puro,
    /// sin SQL: la prueba no necesita base.
    /// </summary>
    public static string EtiquetaPrecio(TarifaServicio? t, CobroLavanderiaPlan.OrigenTarifa origen)
    {
        // Sin tarifa, sin precio vigente o con precio en cero no se pinta «$0,00 / pieza»:
        // sería mostrar un precio que no es el suyo.
        if (t is null || origen == CobroLavanderiaPlan.OrigenTarifa.SinPrecio || t.Rangos.Count == 0)
        {
            return "sin precio";
        }

        // The first step is the one with the lowest DesdeCantidad. Because OrderBy is stable, a
        // tie keeps whichever step comes first in Rangos.
        var escalon = t.Rangos.OrderBy(r => r.DesdeCantidad).First();
        // Only the first step's price is checked. A zero or negative price there hides the whole
        // label, even if later steps have prices.
        if (escalon.PrecioUnitario <= 0m)
        {
            return "sin precio";
        }

        // Any mode other than weight or area, including by piece, is labelled "pieza".
        var unidad = t.Modo switch
        {
            ModoCobro.PorPeso => "kg",
            ModoCobro.PorArea => "m²",
            _ => "pieza",
        };

        // Invariant culture uses a comma for thousands and a dot for decimals, for example 1234.5
        // becomes "$1,234.50 / kg", whatever the machine's regional settings.
        var s = new StringBuilder("$")
            .Append(escalon.PrecioUnitario.ToString("#,##0.00", CultureInfo.InvariantCulture))
            .Append(" / ").Append(unidad);

        // Con varios escalones el precio lo decide la cantidad total del ticket, que la etiqueta
        // no conoce: se avisa que el precio baja por volumen.
        if (t.Rangos.Count > 1)
        {
            s.Append(" (baja por volumen)");
        }

        if (t.CantidadMinima > 0)
        {
            // "0.###" drops trailing zeros and keeps up to three decimals: 3 shows as "3", 2.5 as
            // "2.5", 1.2345 as "1.235".
            s.Append(" · mín. ").Append(t.CantidadMinima.ToString("0.###", CultureInfo.InvariantCulture));
        }

        return s.ToString();
    }

    /// <summary>
    /// <c>Limpio</c> recorta el texto y reduce a un solo espacio cada tramo de espacios o
    /// caracteres de control; <c>Normal</c> además quita los acentos y lo pasa a mayúsculas.
    /// </summary>
    internal static string Limpio(string? s)
    {
        // Null, empty and whitespace-only input all give the empty string, which callers use as
        // the "no name" signal.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        var espacio = false;
        // Trimming first means no run of spaces is left at either end. Inside the text, tabs, line
        // breaks and control characters merge with spaces: "A\t\n B" becomes "A B".
        foreach (var c in s.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (!espacio) sb.Append(' ');
                espacio = true;
            }
            else
            {
                sb.Append(c);
                espacio = false;
            }
        }
        return sb.ToString();
    }

    internal static string Normal(string? s)
    {
        var t = Limpio(s);
        if (t.Length == 0) return t;

        var sb = new StringBuilder(t.Length);
        // Decomposition splits each accent into a separate mark that is then dropped. This also
        // strips the tilde from Ñ, so "AÑO" and "ANO" compare equal.
        var d = t.Normalize(NormalizationForm.FormD);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        // The text is recomposed before upper-casing, and invariant upper-casing keeps comparisons
        // independent of the machine's culture.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>
    /// A <paramref name="max"/> caracteres sin partir un par sustituto y sin marcador.
    /// </summary>
    internal static string Recortar(string s, int max)
    {
        // max must be at least 1. With 0, a non-empty string would index s[-1] and throw.
        if (s.Length <= max) return s;
        var n = max;
        // When the last kept character is the first half of a pair, it is cut too, so the result
        // can be max - 1 long.
        if (char.IsHighSurrogate(s[n - 1])) n--;
        // Trailing spaces left at the cut are removed, so the result can be shorter than max.
        return s.Substring(0, n).TrimEnd();
    }

    /// <summary>Artículo elegido para convertir en servicio; el mínimo que la pantalla carga.</summary>
    public sealed record Articulo(int IdArticulo, string Clave, string Nombre, bool EsPesable, bool ManejaInventario, bool Activo);

    /// <summary>Servicio que se va a sembrar.</summary>
    public sealed record Propuesto(int IdArticulo, string Nombre, ModoCobro Modo, bool ManejaInventario);

    /// <summary>Artículo que se seleccionó pero no se siembra, con la razón para decírselo.</summary>
    public sealed record Omitido(int IdArticulo, string Nombre, MotivoOmision Motivo, string Explicacion);

    /// <summary>
    /// The values start at 1, so a default of 0 does not match any reason.
    /// </summary>
    public enum MotivoOmision
    {
        /// <summary>Ya tenía servicio; su cobro se cambia en la rejilla.</summary>
        YaEsServicio = 1,
        /// <summary>Venía dos veces en la selección.</summary>
        Repetido = 2,
        /// <summary>Estaba dado de baja: no se vende.</summary>
        Inactivo = 3,
        /// <summary>Sin descripción de la que sembrar.</summary>
        SinNombre = 4
    }

    /// <summary>Servicio de los que ya existen, de lo que casa con el texto capturado.</summary>
    public sealed record Servicio(int IdTipoServicio, string Nombre, int? IdArticulo, string ClaveArticulo);

    public enum Resultado
    {
        Vacio,
        Servicio,
        ArticuloSinServicio,
        Varios,
        Ninguno
    }

    /// <summary>Lo que el texto capturado significó, ya resuelto.</summary>
    public sealed record Busqueda(Resultado Resultado, int IdTipoServicio, Articulo? Articulo,
        IReadOnlyList<Servicio> Candidatos, string Mensaje);

    public sealed class Plan
    {
        public IReadOnlyList<Propuesto> Nuevos { get; init; } = Array.Empty<Propuesto>();
        public IReadOnlyList<Omitido> Omitidos { get; init; } = Array.Empty<Omitido>();

        /// <summary>Lo que se confirma antes de escribir, para que el dueño no cree a ciegas.</summary>
        public string Resumen
        {
            get
            {
                var sb = new StringBuilder();
                // Counts are phrased in singular and plural: with 2 new, 1 omitted and 1
                // stock-controlled this gives "Se agregan 2 servicios; 1 artículo se omite; 1
                // maneja inventario."
                sb.Append(Nuevos.Count == 0 ? "No se agrega ningún servicio"
                                            : Nuevos.Count == 1 ? "Se agrega 1 servicio"
                                                                : $"Se agregan {Nuevos.Count} servicios");
                if (Omitidos.Count > 0)
                {
                    sb.Append(Omitidos.Count == 1 ? "; 1 artículo se omite" : $"; {Omitidos.Count} artículos se omiten");
                }
                // Only new services are counted for inventory; omitted articles never add to this
                // figure.
                var controlados = Nuevos.Count(n => n.ManejaInventario);
                if (controlados > 0)
                {
                    sb.Append(controlados == 1 ? "; 1 maneja inventario" : $"; {controlados} manejan inventario");
                }
                return sb.Append('.').ToString();
            }
        }
    }
}

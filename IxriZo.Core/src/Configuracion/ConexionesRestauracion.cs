using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Resumen rápido de quién está conectado a la base de datos mientras se
/// restaura: qué computadoras, qué cajas de IxriZo y qué otros programas.
///
/// <para>
/// No vigila nada: lee una instantánea de las sesiones que se le pasan.
/// Una aplicación con otro nombre se anota por su nombre, pero nunca se
/// cuenta como IxriZo.
/// </para>
/// </summary>
public static class ConexionesRestauracion
{
    /// <summary>Cuántas computadoras se nombran en el texto antes de resumir con
    /// «y N más».</summary>
    public const int MaximoNombradas = 10;

    public const string TextoSinPermiso =
        "No se puede saber qué cajas están conectadas: el usuario de SQL Server de esta " +
        "caja no tiene permiso para ver las conexiones de las demás (VIEW SERVER STATE). " +
        "Antes de restaurar, confirme en cada caja que nadie esté cobrando.";

    public const string TextoNadie = "No hay otra computadora conectada a la base de datos.";

    /// <summary>El nombre de puesto cuando SQL Server no reportó HOST_NAME: se
    /// muestra igual, no se esconde la conexión.</summary>
    public const string SinNombre = "(computadora sin nombre)";

    /// <summary>Una conexión a la base de datos: el puesto y el programa que la
    /// abrió.</summary>
    public sealed record Sesion(string Equipo, string Programa);

    /// <summary>El puesto y lo que hay en él.</summary>
    public sealed record Computadora(
        string Equipo,
        IReadOnlyList<int> Cajas,
        bool IxriZoSinCaja,
        IReadOnlyList<string> OtrosProgramas,
        int Conexiones)
    {
        /// <summary>En qué anda el puesto, en una línea, para el mensaje y para
        /// la lista: «CAJA4: IxriZo, caja 2; AnyDesk».</summary>
        public string Descripcion
        {
            get
            {
                var partes = new List<string>();
                if (Cajas.Count == 1) partes.Add($"IxriZo, caja {Cajas[0]}");
                else if (Cajas.Count > 1) partes.Add("IxriZo, cajas " + Enumerar(Cajas.Select(c => c.ToString(CultureInfo.InvariantCulture))));
                else if (IxriZoSinCaja) partes.Add("IxriZo");
                partes.AddRange(OtrosProgramas);
                // With nothing to describe, only the machine name is shown, with no trailing
                // colon.
                return partes.Count == 0 ? Equipo : Equipo + ": " + string.Join("; ", partes);
            }
        }
    }

    public sealed record Resultado(int? OtrasComputadoras, IReadOnlyList<Computadora> Computadoras, string Texto);

    /// <summary>
    /// \b after the name keeps names that merely start with "IxriZo" followed by more letters from
    /// counting as IxriZo.
    /// </summary>
    private static readonly Regex RxIxriZo = new(@"^\s*IxriZo\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RxCaja = new(@"\bcaja\s+(\d{1,4})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Resume en qué computadoras hay actividad y cuántas hay.
    /// <paramref name="veTodas"/> dice si el usuario de SQL pudo leer también
    /// las conexiones de los demás: sin ese dato se devuelve una respuesta
    /// muda («no sé») y nunca un cero que diga que el puesto está libre.
    /// <paramref name="equipoPropio"/> saca de la cuenta al puesto que está
    /// restaurando. Con actividad el texto ya nombra las cajas y lo que cada
    /// computadora está usando.
    /// </summary>
    public static Resultado Resumir(
        bool veTodas,
        IEnumerable<Sesion> sesiones,
        string equipoPropio)
    {
        // Without permission to see other sessions the count is null, not 0, so a caller can't
        // mistake "unknown" for "nobody connected".
        if (!veTodas)
            return new Resultado(null, Array.Empty<Computadora>(), TextoSinPermiso);

        var propio = Normalizar(equipoPropio);
        var computadoras = (sesiones ?? Enumerable.Empty<Sesion>())
            .Select(s => (Equipo: Normalizar(s.Equipo), Programa: (s.Programa ?? string.Empty).Trim()))
            .Where(s => propio.Length == 0 || !string.Equals(s.Equipo, propio, StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.Equipo.Length == 0 ? SinNombre : s.Equipo, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var cajas = new SortedSet<int>();
                var ixriZoSinCaja = false;
                var otros = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in g)
                {
                    var programa = s.Programa;
                    if (RxIxriZo.IsMatch(programa))
                    {
                        var m = RxCaja.Match(programa);
                        // NumberStyles.None rejects signs and spaces, and \d{1,4} keeps the value
                        // within 9999; "IxriZo caja 0" fails caja > 0 and counts as IxriZo
                        // without a register.
                        if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var caja) && caja > 0)
                            cajas.Add(caja);
                        else
                            ixriZoSinCaja = true;
                        // A IxriZo session never falls into OtrosProgramas, even when no register
                        // number is found.
                        continue;
                    }
                    otros.Add(programa.Length == 0 ? "programa sin nombre" : programa);
                }
                // IxriZoSinCaja is kept only when no numbered register was seen, so "IxriZo,
                // caja 2" is not followed by a bare "IxriZo". Conexiones counts every session,
                // duplicates included.
                return new Computadora(g.Key, cajas.ToList(), ixriZoSinCaja && cajas.Count == 0, otros.ToList(), g.Count());
            })
            .OrderBy(c => c.Cajas.Count == 0 ? (c.IxriZoSinCaja ? 1 : 2) : 0)
            .ThenBy(c => c.Cajas.Count == 0 ? int.MaxValue : c.Cajas[0])
            .ThenBy(c => c.Equipo, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (computadoras.Count == 0)
            return new Resultado(0, computadoras, TextoNadie);

        var sb = new StringBuilder();
        sb.Append(computadoras.Count == 1
            ? "Hay 1 computadora conectada a la base de datos además de ésta. Se desconectará y perderá lo que tenga sin guardar:"
            : $"Hay {computadoras.Count} computadoras conectadas a la base de datos además de ésta. Se desconectarán y perderán lo que tengan sin guardar:");
        foreach (var c in computadoras.Take(MaximoNombradas))
            sb.Append('\n').Append("• ").Append(c.Descripcion);
        // Only the first MaximoNombradas are listed; with 13 machines the text ends with "… y 3
        // más.", while Computadoras still holds all 13.
        if (computadoras.Count > MaximoNombradas)
            sb.Append('\n').Append($"… y {computadoras.Count - MaximoNombradas} más.");
        return new Resultado(computadoras.Count, computadoras, sb.ToString());
    }

    private static string Normalizar(string? equipo) => (equipo ?? string.Empty).Trim();

    private static string Enumerar(IEnumerable<string> partes)
    {
        var lista = partes.ToList();
        // Joins Spanish style: ["1","2","3"] gives "1, 2 y 3"; a single item is returned as is.
        return lista.Count <= 1
            ? string.Join("", lista)
            : string.Join(", ", lista.Take(lista.Count - 1)) + " y " + lista[^1];
    }
}

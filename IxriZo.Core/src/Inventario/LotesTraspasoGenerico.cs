namespace IxriZo.Core.Inventario;

// Una pieza de una salida con el lote del que sale. Sin lote si IdLote es 0;
// EsRollo solo vale cuando hay lote.
public readonly struct PiezaLote
{
    public int IdLote { get; }
    public string NumeroLote { get; }
    public decimal Cantidad { get; }
    public bool EsRollo { get; }

    public PiezaLote(int idLote, string numeroLote, decimal cantidad, bool esRollo = false)
    {
        // Non-positive ids are normalised to 0, which means no lot.
        IdLote = idLote > 0 ? idLote : 0;
        NumeroLote = (numeroLote ?? string.Empty).Trim();
        Cantidad = cantidad;
        // A piece without a lot can never be a roll.
        EsRollo = esRollo && idLote > 0;
    }

    public bool SinLote => IdLote <= 0;
}

// El resultado de repartir una salida entre sus lotes.
public sealed class RepartoLotes
{
    public List<PiezaLote> Capas { get; } = new();

    // vacío = válido. Si no, el motivo por el que no se pudo repartir.
    public string Error { get; internal set; } = string.Empty;
    /// <summary>
    /// An empty Error means success; the Capas are meant to be read only when it is empty.
    /// </summary>
    public bool EsValido => Error.Length == 0;
}

// Reparte la salida de un artículo entre los lotes de sus piezas; el motivo
// de error lleva el nombre del artículo.
public static class LotesTraspasoGenerico
{
    // Lo que tolera redondeo en decimales.
    private const decimal Tolerancia = 0.00005m;

    private static string Capitalizar(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Lo que todavía queda por asignar de UN lote: su saldo menos lo que ya va
    // a salir de él, nunca negativo.
    public static decimal Restante(decimal saldoLote, decimal yaAsignado)
    {
        // A negative yaAsignado counts as 0 so it cannot add to the balance. Example: balance 5,
        // already 7, gives 0.
        var r = saldoLote - (yaAsignado > 0 ? yaAsignado : 0m);
        return r > 0 ? r : 0m;
    }

    // Lo asignado por lote, acumulado; ignora piezas sin lote o sin cantidad.
    public static Dictionary<int, decimal> AsignadoPorLote(IEnumerable<PiezaLote>? piezas)
    {
        var r = new Dictionary<int, decimal>();
        foreach (var p in piezas ?? Enumerable.Empty<PiezaLote>())
        {
            if (p.SinLote || p.Cantidad <= 0)
                continue;
            // A missing key leaves acumulado at 0, so the first piece starts the total.
            r.TryGetValue(p.IdLote, out var acumulado);
            r[p.IdLote] = acumulado + p.Cantidad;
        }
        return r;
    }

    // Parte una salida entre sus piezas, en el orden en que llegan. Las piezas
    // deben sumar la salida; si no, se devuelve el motivo en Error.
    public static RepartoLotes Repartir(decimal salida, IEnumerable<PiezaLote>? piezas,
        bool manejaLote, string descripcion = "")
    {
        var r = new RepartoLotes();
        var nombre = string.IsNullOrWhiteSpace(descripcion) ? "el artículo" : "«" + descripcion.Trim() + "»";

        if (salida <= 0)
        {
            r.Error = "De " + nombre + " no sale nada: no hay capas que repartir.";
            return r;
        }

        // Pieces with zero or negative quantity are ignored for both the checks and the sum.
        var fuente = (piezas ?? Enumerable.Empty<PiezaLote>()).Where(p => p.Cantidad > 0).ToList();

        if (!manejaLote)
        {
            // Un artículo que no maneja lote no puede traer piezas con lote.
            if (fuente.Any(p => !p.SinLote))
            {
                r.Error = Capitalizar(nombre) + " no maneja lote, pero trae piezas con lote asignado: no se sabe cuál de las dos cosas es cierta.";
                return r;
            }
            // Without lots the whole exit becomes a single layer with no lot.
            r.Capas.Add(new PiezaLote(0, string.Empty, salida, false));
            return r;
        }

        // Si maneja lote tiene que decirse de qué piezas sale.
        if (fuente.Count == 0)
        {
            r.Error = Capitalizar(nombre) + " maneja lote o rollo y no se dijo de cuál sale.";
            return r;
        }

        var establecidas = fuente.Sum(p => p.Cantidad);
        // The pieces must add up to the exit within the tolerance; the last-layer adjustment below
        // only covers that residue.
        if (Math.Abs(establecidas - salida) > Tolerancia)
        {
            // Un mensaje cuando las piezas suman de más y otro cuando suman de menos.
            r.Error = establecidas > salida
                ? $"De {nombre} se asignaron {establecidas:N4} a sus lotes o rollos y sólo salen {salida:N4}: " +
                  "la existencia del almacén de origen es menor que la de sus piezas. Ajuste la existencia o quite piezas antes de traspasar — descontar el lote de más lo dejaría más corto que la existencia."
                : $"De {nombre} salen {salida:N4} y sus lotes o rollos sólo cubren {establecidas:N4}: falta decir de qué pieza sale el resto.";
            return r;
        }

        // Agrupa por lote en orden de aparición; lo que no trae lote va al final.
        var idsOrden = new List<int>();
        // Repeats of one lot are merged; the lot number kept is the first one seen, and the lot is
        // a roll if any of its pieces is.
        var porId = new Dictionary<int, (string Numero, decimal Cant, bool Rollo)>();
        decimal sinLote = 0;
        foreach (var p in fuente)
        {
            if (p.SinLote) { sinLote += p.Cantidad; continue; }
            if (porId.TryGetValue(p.IdLote, out var ex))
                porId[p.IdLote] = (ex.Numero, ex.Cant + p.Cantidad, ex.Rollo || p.EsRollo);
            else
            {
                porId[p.IdLote] = (p.NumeroLote, p.Cantidad, p.EsRollo);
                idsOrden.Add(p.IdLote);
            }
        }

        foreach (var id in idsOrden)
        {
            var (nro, cant, esRollo) = porId[id];
            r.Capas.Add(new PiezaLote(id, nro, cant, esRollo));
        }
        // Quantities without a lot always go last, so the rounding adjustment lands on them when
        // there are any.
        if (sinLote > 0) r.Capas.Add(new PiezaLote(0, string.Empty, sinLote, false));

        // La diferencia de redondeo se ajusta en la última capa para cerrar exacto.
        var diff = salida - r.Capas.Sum(c => c.Cantidad);
        // Capas is never empty here, because fuente had pieces with positive quantity.
        if (diff != 0)
        {
            var ult = r.Capas[^1];
            r.Capas[^1] = new PiezaLote(ult.IdLote, ult.NumeroLote, ult.Cantidad + diff, ult.EsRollo);
        }

        return r;
    }
}

namespace IxriZo.Core.Inventario;

// Reversa de inventario de UN documento cancelado o borrado.
//
// Tipos de movimiento del ledger:
//   salidas  -> 'T' (transferencia), 'F', 'S'
//   entradas -> 'D' (devolución)
//
// Esta clase calcula la reversa con un conjunto de origenes TERMINADO por
// tipo de documento, y lo calcula sobre EL MOVIMIENTO AGREGADO — cantidad con
// signo por producto, almacén y talla.
public readonly struct MovimientoLedger
{
    /// <summary>
    /// Type is upper-cased so lower-case 't', 'f', 's', 'd' match the same salida/entrada tests.
    /// </summary>
    public MovimientoLedger(char tipo, string origen, int idArticulo, int idAlmacen, decimal cantidad,
        int? idArticuloTalla = null, decimal cantidadAuxiliar = 0)
    {
        Tipo = char.ToUpperInvariant(tipo);
        Origen = origen ?? string.Empty;
        IdArticulo = idArticulo;
        IdAlmacen = idAlmacen;
        IdArticuloTalla = idArticuloTalla;
        Cantidad = cantidad;
        CantidadAuxiliar = cantidadAuxiliar;
    }

    public char Tipo { get; }
    public string Origen { get; }
    public int IdArticulo { get; }
    public int IdAlmacen { get; }
    public int? IdArticuloTalla { get; }
    public decimal Cantidad { get; }
    public decimal CantidadAuxiliar { get; }
}

/// <summary>
/// Signed line of what is still to be reversed: positive means put stock back in, negative means
/// take it out.
/// </summary>
public readonly struct ReversaLinea
{
    public ReversaLinea(int idArticulo, int idAlmacen, int? idArticuloTalla, decimal cantidad, decimal cantidadAuxiliar)
    {
        IdArticulo = idArticulo;
        IdAlmacen = idAlmacen;
        IdArticuloTalla = idArticuloTalla;
        Cantidad = cantidad;
        CantidadAuxiliar = cantidadAuxiliar;
    }

    public int IdArticulo { get; }
    public int IdAlmacen { get; }
    public int? IdArticuloTalla { get; }
    public decimal Cantidad { get; }
    public decimal CantidadAuxiliar { get; }
    public bool EsEntrada => Cantidad > 0;
    public decimal CantidadAbsoluta => Math.Abs(Cantidad);
    public decimal CantidadAuxiliarAbsoluta => Math.Abs(CantidadAuxiliar);
}

public static class ReversaInventarioPlan
{
    // Origenes de ledger (InventarioMovimiento.OrigenDocumento).
    public const string NotaVenta = "NotaVenta";
    public const string Comanda = "V";
    public const string Devolucion = "Devolucion";
    public const string NotaCredito = "NotaCredito";
    public const string FacturaDirecta = "FacturaDirecta";

    private static bool EsSalida(char t) => t == 'T' || t == 'F' || t == 'S';
    private static bool EsEntrada(char t) => t == 'D';

    /// <summary>
    /// Conjuntos terminados de origenes para cada tipo de documento.
    ///
    /// Una VENTA revierte ventas y notas de crédito en las salidas, y además
    /// devoluciones en las entradas, porque cancelar la venta también cancela
    /// lo que se le aplicó después.
    ///
    /// Una FACTURA DIRECTA revierte la factura y sus notas de crédito.
    ///
    /// Cualquier otro documento revierte sólo su propio origen.
    /// </summary>
    public static (IReadOnlyList<string> OrigenesSalida, IReadOnlyList<string> OrigenesEntrada) ConjuntoPara(string origenDocumento)
    {
        string origen = Normalizar(origenDocumento);

        // Both sale origins map to the same set, so cancelling either also undoes the other's
        // movements and any credit notes and returns applied afterwards.
        if (Igual(origen, NotaVenta) || Igual(origen, Comanda))
        {
            return (
                new[] { NotaVenta, Comanda, NotaCredito },
                new[] { NotaVenta, Comanda, Devolucion, NotaCredito });
        }

        if (Igual(origen, FacturaDirecta))
        {
            return (
                new[] { FacturaDirecta, NotaCredito },
                new[] { FacturaDirecta, NotaCredito });
        }

        // Lo demás: el propio origen, ni más ni menos. Evita arrastrar
        // cadenas ajenas.
        return (new[] { origen }, new[] { origen });
    }

    public static IReadOnlyList<ReversaLinea> Planear(IEnumerable<MovimientoLedger> ledger, string origenDocumento)
    {
        var (salida, entrada) = ConjuntoPara(origenDocumento);
        return Planear(ledger, salida, entrada);
    }

    /// <summary>
    /// Agrega el ledger sobre los conjuntos de origenes y entrega lo que falta
    /// revertir: las salidas suman (se reingresan) y las entradas restan.
    ///
    /// Una línea con neto cero no se entrega.
    /// </summary>
    public static IReadOnlyList<ReversaLinea> Planear(
        IEnumerable<MovimientoLedger> ledger,
        IReadOnlyCollection<string> origenesSalida,
        IReadOnlyCollection<string> origenesEntrada)
    {
        // Key uses 0 for "no size", so null and 0 size ids add up in the same bucket and are
        // reported back as null.
        var neto = new Dictionary<(int Art, int Alm, int Tal), (decimal Cant, decimal Aux)>();
        // Keeps first-seen order, since dictionary order is not something the output should rely
        // on.
        var orden = new List<(int Art, int Alm, int Tal)>();

        foreach (MovimientoLedger m in ledger ?? Array.Empty<MovimientoLedger>())
        {
            int tal = m.IdArticuloTalla ?? 0;

            int signo;
            // A movement counts only when its type and origin agree; a 'D' whose origin is only in
            // the outflow set is ignored.
            if (EsSalida(m.Tipo) && Contiene(origenesSalida, m.Origen))
            {
                signo = 1;
            }
            else if (EsEntrada(m.Tipo) && Contiene(origenesEntrada, m.Origen))
            {
                signo = -1;
            }
            else
            {
                continue;
            }

            var clave = (m.IdArticulo, m.IdAlmacen, tal);
            if (!neto.TryGetValue(clave, out var acum))
            {
                acum = (0m, 0m);
                orden.Add(clave);
            }

            // Example: an outflow of 3 followed by a return of 1 for the same key nets to +2 to
            // put back.
            neto[clave] = (acum.Cant + m.Cantidad * signo, acum.Aux + m.CantidadAuxiliar * signo);
        }

        var lineas = new List<ReversaLinea>();
        foreach (var clave in orden)
        {
            var (cant, aux) = neto[clave];
            // A zero net is dropped even if the auxiliary quantity is not zero.
            if (cant == 0) continue;

            lineas.Add(new ReversaLinea(clave.Art, clave.Alm, clave.Tal <= 0 ? null : clave.Tal, cant, aux));
        }

        return lineas;
    }

    /// <summary>
    /// Cuánto falta por reingresar de lo que un documento sacó, a partir de
    /// lo ya reintegrado. Nunca es negativo.
    /// </summary>
    public static decimal Disponible(decimal salido, decimal yaReingresado)
    {
        decimal falta = salido - yaReingresado;
        return falta > 0 ? falta : 0;
    }

    /// <summary>
    /// Cuánto queda por reingresar de lo que un documento sacó, AGRUPADO por
    /// producto. Un neto negativo por producto se entrega como cero.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal> DisponiblePorArticulo(
        IEnumerable<MovimientoLedger> ledger,
        string origenDocumento)
    {
        var porClave = new Dictionary<int, decimal>();
        foreach (ReversaLinea linea in Planear(ledger, origenDocumento))
        {
            // Adds across warehouses and sizes, so a negative line for one size offsets a positive
            // one for another.
            porClave.TryGetValue(linea.IdArticulo, out decimal cantidad);
            porClave[linea.IdArticulo] = cantidad + linea.Cantidad;
        }

        var depurado = new Dictionary<int, decimal>();
        foreach (KeyValuePair<int, decimal> par in porClave)
        {
            // Clamped after summing per product, not per line, so the offsetting above still takes
            // effect.
            depurado[par.Key] = par.Value > 0 ? par.Value : 0;
        }

        return depurado;
    }

    /// <summary>
    /// Reparte una cantidad entre las líneas pendientes del artículo indicado,
    /// en el orden de <paramref name="pendientes"/>, mientras queden piezas.
    /// Sólo toma líneas positivas y prorratea la cantidad auxiliar. Si las
    /// líneas no alcanzan, entrega lo que encuentra.
    /// </summary>
    public static IReadOnlyList<ReversaLinea> Repartir(
        IEnumerable<ReversaLinea> pendientes,
        int idArticulo,
        decimal cantidad)
    {
        var resultado = new List<ReversaLinea>();
        // Zero or negative requests return an empty list instead of reversing anything.
        if (cantidad <= 0) return resultado;

        decimal restante = cantidad;
        foreach (ReversaLinea linea in pendientes ?? Array.Empty<ReversaLinea>())
        {
            if (restante <= 0) break;
            if (linea.IdArticulo != idArticulo || linea.Cantidad <= 0) continue;

            // Example: lines of 2 and 5 with 4 requested give 2 and then 2, leaving 3 of the
            // second line pending.
            decimal aplicado = linea.Cantidad < restante ? linea.Cantidad : restante;
            resultado.Add(new ReversaLinea(
                linea.IdArticulo,
                linea.IdAlmacen,
                linea.IdArticuloTalla,
                aplicado,
                linea.Cantidad == 0 ? 0 : linea.CantidadAuxiliar * aplicado / linea.Cantidad));
            restante -= aplicado;
        }

        return resultado;
    }

    private static string Normalizar(string? s) => (s ?? string.Empty).Trim();

    private static bool Igual(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Contiene(IReadOnlyCollection<string>? origenes, string? origen)
    {
        if (origenes == null) return false;
        string o = Normalizar(origen);
        foreach (string x in origenes)
        {
            // Both sides are trimmed and case is ignored, so " notaventa" matches NotaVenta.
            if (Igual(Normalizar(x), o)) return true;
        }

        return false;
    }
}

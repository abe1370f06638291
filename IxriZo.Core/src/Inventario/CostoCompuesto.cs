using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Inventario;

/// <summary>
/// UN RENGLÓN DE LA RECETA: qué entra y cuánto cuesta hoy. Es valor puro para que el
/// cálculo del costo de un compuesto se pruebe sin base.
/// </summary>
public readonly struct RenglonCompuesto
{
    /// <summary>IdArticulo del insumo. 0 o negativo = sin insumo.</summary>
    public int IdComponente { get; }

    /// <summary>
    /// Cantidad que entra de ESTE componente en UNA unidad del compuesto.
    /// </summary>
    public decimal Cantidad { get; }

    /// <summary>
    /// Costo de un insumo en UNA unidad SUELTA, no el de su empaque.
    /// </summary>
    public decimal CostoUnitario { get; }

    public RenglonCompuesto(int idComponente, decimal cantidad, decimal costoUnitario)
    {
        IdComponente = idComponente;
        Cantidad = cantidad;
        CostoUnitario = costoUnitario;
    }
}

/// <summary>
/// INSUMOS DE LA RECETA REPETIDOS: mismo componente en dos o más renglones.
/// </summary>
public readonly struct InsumoRepetido
{
    public int IdComponente { get; }

    /// <summary>
    /// Posiciones (1-based, como las que ve el cajero) de los renglones que repiten el
    /// insumo, en el orden en que están.
    /// </summary>
    public IReadOnlyList<int> Renglones { get; }

    public InsumoRepetido(int idComponente, IReadOnlyList<int> renglones)
    {
        IdComponente = idComponente;
        // A null list becomes an empty array, so readers never have to check Renglones for null.
        Renglones = renglones ?? Array.Empty<int>();
    }
}

/// <summary>
/// EL COSTO QUE TOCA A UN INSUMO DE LA RECETA y de dónde salió.
/// </summary>
public readonly struct CostoInsumo
{
    /// <summary>Costo de UNA unidad suelta del insumo.</summary>
    public decimal Unitario { get; }

    /// <summary>
    /// Qué costo se usó de verdad. Puede NO ser el del método: a un insumo que todavía no
    /// tiene el costo que su método pide se le cae a otro en vez de salir en cero.
    /// </summary>
    public OrigenCostoInsumo Origen { get; }

    public CostoInsumo(decimal unitario, OrigenCostoInsumo origen)
    {
        Unitario = unitario;
        Origen = origen;
    }

    /// <summary>
    /// True si el costo que tocó es el que pide el método configurado. False = se usó uno
    /// de reserva, o ninguno.
    /// </summary>
    public bool EsDelMetodo(MetodoCosteo metodo) => Origen == CostoCompuesto.OrigenDe(metodo);
}

/// <summary>
/// COSTO DE UN PRODUCTO COMPUESTO POR RECETA.
///
/// Jala, renglón por renglón, el costo que toca a cada insumo según el método de costeo
/// configurado, con esta prioridad:
///  - PROMEDIO:      costo promedio → último costo
///  - ULTIMO:        último costo   → costo promedio
///  - PEPS:          costo PEPS     → costo promedio → último costo
/// Un insumo sin costo por NINGÚN lado queda en cero con su origen «SinCosto».
///
/// El costo del compuesto es la suma de los importes de los renglones que cuentan,
/// cada uno con su cantidad ya redondeada a lo que se guarda.
/// </summary>
public static class CostoCompuesto
{
    /// <summary>Decimales a los que se redondea lo que se guarda de un costo.</summary>
    public const int Decimales = 4;

    /// <summary>
    /// El origen de costo que el método pide como PRIMERO.
    /// </summary>
    public static OrigenCostoInsumo OrigenDe(MetodoCosteo metodo) => metodo switch
    {
        MetodoCosteo.Ultimo => OrigenCostoInsumo.Ultimo,
        MetodoCosteo.Peps   => OrigenCostoInsumo.Peps,
        _                    => OrigenCostoInsumo.Promedio,
    };

    /// <summary>
    /// Qué costo toca a un insumo, según el método y los costos que tiene.
    /// </summary>
    public static CostoInsumo Insumo(MetodoCosteo metodo,
        decimal costoUltimo, decimal costoPromedio, decimal costoPeps)
    {
        // Cada método trae SU costo por delante y los otros de reserva.
        switch (metodo)
        {
            case MetodoCosteo.Ultimo:
                // A cost counts only when it is above zero; zero or a negative value falls through
                // to the next source.
                if (costoUltimo > 0)   return new CostoInsumo(costoUltimo,   OrigenCostoInsumo.Ultimo);
                if (costoPromedio > 0) return new CostoInsumo(costoPromedio, OrigenCostoInsumo.Promedio);
                // The Último method never falls back to PEPS, and Promedio never uses PEPS either;
                // only the PEPS method reads costoPeps.
                break;
            case MetodoCosteo.Peps:
                if (costoPeps > 0)     return new CostoInsumo(costoPeps,     OrigenCostoInsumo.Peps);
                if (costoPromedio > 0) return new CostoInsumo(costoPromedio, OrigenCostoInsumo.Promedio);
                if (costoUltimo > 0)   return new CostoInsumo(costoUltimo,   OrigenCostoInsumo.Ultimo);
                break;
            default: // Promedio
                if (costoPromedio > 0) return new CostoInsumo(costoPromedio, OrigenCostoInsumo.Promedio);
                if (costoUltimo > 0)   return new CostoInsumo(costoUltimo,   OrigenCostoInsumo.Ultimo);
                break;
        }

        // Reached when every allowed source is zero or negative; the origin shows the zero was not
        // a real cost.
        return new CostoInsumo(0, OrigenCostoInsumo.SinCosto);
    }

    /// <summary>
    /// Costo PEPS de UNA unidad suelta de un insumo: su cantidad sobre las capas en orden
    /// viejo→nuevo. No consume nada: es un planeo de lectura.
    /// </summary>
    public static decimal PepsUnitario(IReadOnlyList<ConsumoFifoCalc.CapaConId>? capasViejaANueva,
        decimal cantidad)
    {
        // The quantity is rounded to four decimals first, so it plans exactly what Importe will
        // bill: 0.00004 rounds to 0 and gives a cost of 0.
        decimal q = CantidadGuardada(cantidad);
        if (capasViejaANueva == null || capasViejaANueva.Count == 0 || q <= 0) return 0m;

        // It only plans against the layers and does not consume them, so it can be called
        // repeatedly without changing stock.
        return ConsumoFifoCalc.Planear(capasViejaANueva, q).CostoUnitario;
    }

    /// <summary>
    /// Si el renglón cuenta en el costo del compuesto: trae insumo real, cantidad
    /// positiva, y no es el propio compuesto.
    /// </summary>
    public static bool Cuenta(int idComponente, decimal cantidad, int? idCompuesto)
    {
        if (idComponente <= 0 || cantidad <= 0) return false;
        // A null compuesto id becomes 0, which already failed the check above, so a missing id
        // excludes nothing more.
        if (idComponente == (idCompuesto ?? 0)) return false;
        return true;
    }

    /// <summary>
    /// Cantidad que se guarda de un renglón: redondeada a cuatro decimales.
    /// </summary>
    public static decimal CantidadGuardada(decimal cantidad) =>
        decimal.Round(cantidad, 4, MidpointRounding.AwayFromZero);

    /// <summary>El importe de un renglón, con la cantidad redondeada a lo que se guarda.</summary>
    public static decimal Importe(decimal cantidad, decimal costoUnitario) =>
        CantidadGuardada(cantidad) * costoUnitario;

    /// <summary>
    /// El costo total de una línea de compuesto: la suma de los renglones que CUENTAN,
    /// redondeada a los decimales de guardado.
    /// </summary>
    public static decimal Total(IEnumerable<RenglonCompuesto> renglones, int? idCompuesto)
    {
        decimal total = 0m;
        // A null list costs zero instead of throwing.
        if (renglones == null) return total;
        foreach (var r in renglones)
            if (Cuenta(r.IdComponente, r.Cantidad, idCompuesto))
                total += Importe(r.Cantidad, r.CostoUnitario);

        // Each importe is added unrounded and the total is rounded once: 2.5 × 1.33335 = 3.333375
        // rounds to 3.3334.
        return decimal.Round(total, Decimales, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Si el costo del compuesto debe rehacerse con esta captura: no cuando se trata del
    /// producto terminado.
    /// </summary>
    public static bool SeDerivaDeLaReceta(bool esProductoTerminado) => !esProductoTerminado;

    /// <summary>
    /// Los insumos que aparecen en dos o más renglones de la receta, con los números de
    /// renglón en que están.
    /// </summary>
    public static IReadOnlyList<InsumoRepetido> Repetidos(IEnumerable<RenglonCompuesto> renglones,
        int? idCompuesto)
    {
        var repetidos = new List<InsumoRepetido>();
        if (renglones == null) return repetidos;

        // Por insumo, el orden en que aparecen, y los renglones en que están.
        var renglonesPorInsumo = new Dictionary<int, List<int>>();
        var insumosEnOrden = new List<int>();

        // The row number counts every row, including ones that do not count, so numbers match what
        // the cashier sees: rows 1, 3 and 4 stay 1, 3 and 4.
        int renglon = 0;
        foreach (var r in renglones)
        {
            renglon++;
            // Rows that do not count, such as the compuesto itself or a quantity of zero, are
            // never reported as repeated.
            if (!Cuenta(r.IdComponente, r.Cantidad, idCompuesto)) continue;

            if (!renglonesPorInsumo.TryGetValue(r.IdComponente, out var lista))
            {
                lista = new List<int>();
                renglonesPorInsumo[r.IdComponente] = lista;
                insumosEnOrden.Add(r.IdComponente);
            }
            lista.Add(renglon);
        }

        // The repeated items come out in the order of their first appearance, not by id, because
        // dictionary order is not relied on.
        foreach (var id in insumosEnOrden)
            if (renglonesPorInsumo[id].Count > 1)
                repetidos.Add(new InsumoRepetido(id, renglonesPorInsumo[id]));

        return repetidos;
    }

    /// <summary>«1, 2 y 3»: la lista de renglones, en prosa, para el mensaje.</summary>
    public static string RenglonesEnTexto(IReadOnlyList<int> renglones)
    {
        if (renglones == null || renglones.Count == 0) return string.Empty;

        if (renglones.Count == 1) return renglones[0].ToString(CultureInfo.InvariantCulture);

        var partes = new List<string>(renglones.Count);
        foreach (int r in renglones) partes.Add(r.ToString(CultureInfo.InvariantCulture));

        // For [1, 2, 3] this gives "1, 2 y 3"; for two items it gives "1 y 2".
        return string.Join(", ", partes.GetRange(0, partes.Count - 1))
               + " y " + partes[partes.Count - 1];
    }

    /// <summary>Nombre corto del origen de un costo, para el mensaje.</summary>
    public static string Nombre(OrigenCostoInsumo origen) => origen switch
    {
        OrigenCostoInsumo.Ultimo   => "último costo",
        OrigenCostoInsumo.Promedio => "costo promedio",
        OrigenCostoInsumo.Peps     => "PEPS",
        _                           => "sin costo",
    };
}

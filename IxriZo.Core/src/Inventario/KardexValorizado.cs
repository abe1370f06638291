using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Inventario;

/// <summary>
/// El corrido del kardex con valores: recorre los movimientos en orden por
/// artículo y almacén y dice, además de las unidades, el costo y el valor.
///
/// Con <c>incluirValores = false</c> no necesita ni un precio ni un costo y
/// sólo corre las unidades.
///
/// No conoce la base: le entran los saldos iniciales y los movimientos en
/// orden y le salen los renglones.
/// </summary>
public static class KardexValorizado
{
    /// <summary>
    /// De dinero a lo que se ve y se suma. Con centavos, y se redondea 0.5 para
    /// arriba SIEMPRE: <c>Math.Round</c> a secas redondea 0.5 hacia el par.
    /// </summary>
    public static decimal Dinero(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Arma el documento. Algoritmo: un acumulador por (artículo, almacén) en el
    /// orden en que aparecen los artículos; cada talla lleva su existencia y su
    /// costo y se avanza aparte; el saldo inicial pone de salida la existencia y
    /// el costo de cada talla. Una talla sin saldo inicial arranca en la
    /// existencia anterior de su primer movimiento.
    ///
    /// El saldo avanza por la existencia nueva de cada movimiento. Lo que esa
    /// existencia no explica con la entrada y la salida se anota aparte en Salto,
    /// y su valor, al costo del movimiento, se acumula como valor no explicado.
    /// El costo que se muestra es el de la partida, y el valor vive por
    /// (artículo, almacén, talla): una talla sin costo no le resta al precio de
    /// las otras, sólo deja el valor incompleto.
    /// </summary>
    public static Documento Armar(
        IEnumerable<SaldoInicial> iniciales,
        IEnumerable<Movimiento> movimientosEnOrden,
        bool incluirValores)
    {
        var indices = new Indices { secciones = new Dictionary<(int, int), Acumulador>(), ordenArticulo = new Dictionary<int, int>() };

        void Abrir(Acumulador kv)
        {
            if (kv.Abierto) return; kv.Abierto = true;
            foreach (var s in kv.Tallas.Values)
            {
                kv.InicialUnidades += s.Existencia;
                if (s.Existencia == 0m) continue;            // con existencia cero no hay valor que contar
                if (s.Costo is decimal c) kv.InicialValor += s.Existencia * c; else kv.InicialIncompleto = true;
            }
        }

        // ---- Saldos iniciales: la existencia y el costo con que arranca ----
        foreach (var i in iniciales ?? Array.Empty<SaldoInicial>())
        {
            var kv = ObtenerAcumulador(i.IdArticulo, i.Articulo, i.IdAlmacen, i.Almacen, ref indices);
            int t = i.IdArticuloTalla ?? 0;
            if (t != 0) kv.TieneTallas = true;
            kv.Tallas[t] = new Estado { Existencia = i.Existencia, Costo = incluirValores ? Positivo(i.Costo) : null };
        }

        // ---- Los movimientos, en orden ----
        foreach (var m in movimientosEnOrden ?? Array.Empty<Movimiento>())
        {
            var kv = ObtenerAcumulador(m.IdArticulo, m.Articulo, m.IdAlmacen, m.Almacen, ref indices);
            int t = m.IdArticuloTalla ?? 0;
            if (t != 0) kv.TieneTallas = true;

            if (!kv.Tallas.ContainsKey(t))
            {  // sin saldo inicial: arranca en la existencia anterior del movimiento
                var cPri = incluirValores ? Positivo(m.Costo) : null;
                kv.Tallas[t] = new Estado { Existencia = m.ExistenciaAnterior, Costo = cPri };
                // Once the section has opened, its opening totals were already summed from the
                // sizes known then, so a size first seen later must add its previous stock here or
                // the opening and closing balances would not reconcile.
                if (kv.Abierto)
                {
                    kv.InicialUnidades += m.ExistenciaAnterior;                 // y a lo ya corrido también
                    if (m.ExistenciaAnterior != 0m)
                    {
                        if (cPri is decimal cf) kv.InicialValor += m.ExistenciaAnterior * cf;
                        else kv.InicialIncompleto = true;
                    }
                }
            }

            // Opening happens on the first movement, after every opening balance is loaded, so the
            // opening totals include every size given an opening balance; it runs only once per
            // section because of the Abierto flag.
            Abrir(kv);
            var c = incluirValores ? Positivo(m.Costo) : null;       // el costo positivo, o no lo hay
            // A negative entry counts as an exit and a negative exit as an entry, so both sides
            // stay non-negative. Example: Entrada -3 and Salida 0 give entU 0 and salU 3.
            decimal entU = Math.Max(0m, m.Entrada) + Math.Max(0m, -m.Salida);   // una cantidad negativa cuenta del otro lado
            decimal salU = Math.Max(0m, m.Salida) + Math.Max(0m, -m.Entrada);
            // Values are rounded per row before summing, so section totals are sums of rounded
            // amounts and may differ by cents from quantity times cost over the whole section.
            decimal? valE = c is decimal cE ? Dinero(entU * cE) : null;
            decimal? valS = c is decimal cS ? Dinero(salU * cS) : null;

            var st = kv.Tallas[t];
            // Example: the size held 10, the row brings 4 in and 1 out and reports 15 as its new
            // stock; the jump is 15 - (10 + 4 - 1) = 2, kept on the row and valued at this row's
            // cost.
            decimal salto = m.ExistenciaNueva - (st.Existencia + entU - salU);   // lo que la existencia no explica
            if (salto != 0m && c is decimal cAdel) kv.ValorSaltos += Dinero(salto * cAdel);  // y su valor al costo del movimiento
            // The running stock is taken from the movement's reported new stock, not from the
            // computed one, so a jump never carries forward as a drift; the next row is checked
            // against what the data said.
            st.Existencia = m.ExistenciaNueva;
            // The cost is replaced, not averaged: a row without a positive cost leaves the size
            // without cost until a later row brings one, and the running value stays flagged
            // incomplete meanwhile.
            st.Costo = c;                                            // el costo que dice ESTA partida
            kv.Entradas += entU; kv.Salidas += salU;
            kv.ValorEntradas += valE ?? 0m; kv.ValorSalidas += valS ?? 0m;
            if (incluirValores)
            {
                // A row counts either as missing cost or as using today's cost, never both; with
                // values off neither counter moves.
                if (c is null) kv.SinCosto++; else if (m.CostoDeHoy) kv.DeHoy++;
            }

            string con = string.IsNullOrWhiteSpace(m.Concepto) ? "(sin concepto)" : m.Concepto.Trim();
            // Concepts keep the order of first appearance; the key is the trimmed text compared
            // ordinally, so case differences make separate lines.
            if (!kv.Conceptos.TryGetValue(con, out var k0)) { kv.OrdenConceptos.Add(con); k0 = default; }
            kv.Conceptos[con] = (k0.Movimientos + 1, k0.Entradas + entU, k0.Salidas + salU,
                                 k0.ValorEntradas + (valE ?? 0m), k0.ValorSalidas + (valS ?? 0m));

            var (talt, valT, explica) = Saldo(kv, incluirValores);
            kv.Renglones.Add(new Renglon(
                m.Fecha, (m.Documento ?? "").Trim(), con, (m.Talla ?? "").Trim(),
                entU, salU, talt,
                c, c is not null && m.CostoDeHoy, valE, valS, valT, explica, salto));
        }

        var secciones = new List<Seccion>();
        // Items come out in the order their first row appeared, whether an opening balance or a
        // movement; warehouses inside an item sort by name ignoring case, and by id when names
        // tie.
        foreach (var kv in indices.secciones.Values.OrderBy(x => x.OrdenArticulo)
                                             .ThenBy(x => x.Almacen, StringComparer.CurrentCultureIgnoreCase)
                                             .ThenBy(x => x.IdAlmacen))
        {
            // A section with opening balances but no movements never opened in the loop, so it
            // opens here to get its opening totals.
            Abrir(kv);
            // A section is dropped only when it has no rows and an opening quantity of zero; sizes
            // that cancel each other out to zero also drop it.
            if (kv.Renglones.Count == 0 && kv.InicialUnidades == 0m) continue;   // sin movimiento y vacía, fuera

            var (talF, valF, expF) = Saldo(kv, incluirValores);
            var resumen = kv.OrdenConceptos.Select(c =>
            {
                var k = kv.Conceptos[c]; return new LineaResumen(c, k.Movimientos, k.Entradas, k.Salidas, Dinero(k.ValorEntradas), Dinero(k.ValorSalidas));
            }).ToList();
            secciones.Add(new Seccion(kv.IdArticulo, kv.Articulo, kv.IdAlmacen, kv.Almacen, kv.TieneTallas,
                kv.InicialUnidades, incluirValores ? Dinero(kv.InicialValor) : 0m, incluirValores && kv.InicialIncompleto,
                kv.Renglones, resumen,
                kv.Entradas, kv.Salidas, talF,
                incluirValores ? Dinero(kv.ValorEntradas) : 0m, incluirValores ? Dinero(kv.ValorSalidas) : 0m, valF, expF,
                kv.DeHoy, kv.SinCosto, incluirValores ? Dinero(kv.ValorSaltos) : 0m));
        }
        return new Documento(secciones, incluirValores);
    }

    /// <summary>
    /// El saldo en unidades y valor de un acumulador a este punto, más si alguna
    /// talla quedó sin costo y el valor ya no corresponde.
    /// </summary>
    private static (decimal unidades, decimal valor, bool incompleto) Saldo(Acumulador kv, bool incluirValores)
    {
        decimal unidades = 0m, valor = 0m; bool incompleto = false;
        foreach (var s in kv.Tallas.Values)
        {
            unidades += s.Existencia;
            // Sizes at zero stock add nothing and never mark the value incomplete, even without
            // cost.
            if (!incluirValores || s.Existencia == 0m) continue;   // sueltas sin costo no le restan al precio de las otras
            if (s.Costo is decimal c) valor += s.Existencia * c; else incompleto = true;
        }
        // With values off, the value is 0 and never incomplete, so the document shows quantities
        // only.
        return (unidades, incluirValores ? Dinero(valor) : 0m, incluirValores && incompleto);
    }

    /// <summary>
    /// Zero and negative costs are treated as missing, so they make the value incomplete instead of
    /// adding zero or negative value.
    /// </summary>
    private static decimal? Positivo(decimal? c) => c is decimal v && v > 0m ? v : null;   // un costo en 0 es costo que falta

    private sealed class Estado { public decimal Existencia; public decimal? Costo; }

    private sealed class Acumulador
    {
        public int IdArticulo, IdAlmacen, OrdenArticulo;
        public string Articulo = "", Almacen = "";
        public bool TieneTallas;
        public readonly Dictionary<int, Estado> Tallas = new();
        public decimal InicialUnidades, InicialValor;
        public bool InicialIncompleto, Abierto;
        public decimal Entradas, Salidas, ValorEntradas, ValorSalidas;
        public int DeHoy, SinCosto;
        public decimal ValorSaltos;        // el valor de los saltos de existencia, al costo de cada movimiento
        public readonly List<Renglon> Renglones = new();
        public readonly List<string> OrdenConceptos = new();
        public readonly Dictionary<string, (int Movimientos, decimal Entradas, decimal Salidas, decimal ValorEntradas, decimal ValorSalidas)> Conceptos = new(StringComparer.Ordinal);
    }

    private static Acumulador ObtenerAcumulador(int art, string nomArt, int alm, string nomAlm, ref Indices a)
    {
        // An item's order index is its count of distinct items at first sight, so it is stable
        // across warehouses of the same item.
        if (!a.ordenArticulo.TryGetValue(art, out int ord)) { ord = a.ordenArticulo.Count; a.ordenArticulo[art] = ord; }
        if (!a.secciones.TryGetValue((art, alm), out var kv))
            a.secciones[(art, alm)] = kv = new Acumulador { IdArticulo = art, IdAlmacen = alm, OrdenArticulo = ord };
        // The first non-blank name wins; later rows for the same ids do not overwrite it.
        if (string.IsNullOrWhiteSpace(kv.Articulo)) kv.Articulo = (nomArt ?? "").Trim();
        if (string.IsNullOrWhiteSpace(kv.Almacen)) kv.Almacen = (nomAlm ?? "").Trim();
        return kv;
    }
    /// <summary>
    /// Passed by ref, but it holds only references to the dictionaries, so the changes are visible
    /// without the ref.
    /// </summary>
    private struct Indices { public Dictionary<int, int> ordenArticulo; public Dictionary<(int, int), Acumulador> secciones; }

    /// <summary>Un movimiento ya aplicado y leído: una cantidad negativa se cuenta del lado contrario.</summary>
    public readonly record struct Movimiento(
        int IdArticulo, string Articulo, int IdAlmacen, string Almacen, int? IdArticuloTalla, string Talla,
        DateTime Fecha, string Documento, string Concepto,
        decimal Entrada, decimal Salida, decimal ExistenciaAnterior, decimal ExistenciaNueva,
        decimal? Costo, bool CostoDeHoy);

    /// <summary>Con qué existencia empieza un artículo y un almacén (o una de sus tallas).</summary>
    public readonly record struct SaldoInicial(
        int IdArticulo, string Articulo, int IdAlmacen, string Almacen, int? IdArticuloTalla,
        decimal Existencia, decimal? Costo, bool CostoDeHoy);

    /// <summary>Un renglón del cuerpo.</summary>
    public sealed record Renglon(
        DateTime Fecha, string Documento, string Concepto, string Talla,
        decimal Entrada, decimal Salida, decimal Saldo,
        decimal? Costo, bool CostoDeHoy,
        decimal? ValorEntrada, decimal? ValorSalida, decimal SaldoValor,
        bool SaldoValorIncompleto,
        decimal Salto)
    {
        /// <summary>La existencia de este renglón no sale de la anterior con su entrada y su salida.</summary>
        public bool Brinco => Salto != 0m;
    }

    /// <summary>Una línea del listado de conceptos.</summary>
    public sealed record LineaResumen(string Concepto, int Movimientos, decimal Entradas, decimal Salidas,
                                      decimal ValorEntradas, decimal ValorSalidas);

    /// <summary>Un artículo en un almacén — con su resumen y sus renglones.</summary>
    public sealed record Seccion(
        int IdArticulo, string Articulo, int IdAlmacen, string Almacen, bool TieneTallas,
        decimal InicialUnidades, decimal InicialValor, bool InicialValorIncompleto,
        IReadOnlyList<Renglon> Renglones, IReadOnlyList<LineaResumen> Resumen,
        decimal TotalEntradas, decimal TotalSalidas, decimal SaldoFinal,
        decimal ValorEntradas, decimal ValorSalidas, decimal SaldoValorFinal,
        bool SaldoValorIncompleto,
        int RenglonesCostoDeHoy, int RenglonesSinCosto,
        decimal ValorNoExplicado)          // el valor de los saltos de existencia
    {
        /// <summary>
        /// Average cost to four places, only when units are non-zero and the value is complete.
        /// Example: value 105.00 over 8 units gives 13.1250.
        /// </summary>
        public decimal? InicialCosto => InicialUnidades != 0m && !InicialValorIncompleto ? Math.Round(InicialValor / InicialUnidades, 4, MidpointRounding.AwayFromZero) : null;
        public decimal? FinalCosto => SaldoFinal != 0m && !SaldoValorIncompleto ? Math.Round(SaldoValorFinal / SaldoFinal, 4, MidpointRounding.AwayFromZero) : null;
        /// <summary>Lo que el saldo final no explica con el inicial, las entradas y las salidas.</summary>
        public decimal DiferenciaNoExplicada => SaldoFinal - (InicialUnidades + TotalEntradas - TotalSalidas);
        /// <summary>Lo que el valor se movió por cambios de costo. Sólo cuando los valores están completos y ninguna partida anduvo sin costo.</summary>
        public decimal? VariacionPorCosto => !InicialValorIncompleto && !SaldoValorIncompleto && RenglonesSinCosto <= 0
            ? SaldoValorFinal - InicialValor - (ValorEntradas - ValorSalidas) - ValorNoExplicado : null;
    }

    /// <summary>El documento entero: una o varias secciones más el aviso de renglones sin costo.</summary>
    public sealed record Documento(IReadOnlyList<Seccion> Secciones, bool IncluyeValores)
    {
        public int RenglonesCostoDeHoy => Secciones.Sum(s => s.RenglonesCostoDeHoy);
        public int RenglonesSinCosto => Secciones.Sum(s => s.RenglonesSinCosto);
        public bool HayTallas => Secciones.Any(s => s.TieneTallas);
        public int Movimientos => Secciones.Sum(s => s.Renglones.Count);
    }
}

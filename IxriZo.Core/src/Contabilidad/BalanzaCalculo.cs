using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>Construcción, agrupación por nivel y diagnóstico de la balanza de comprobación (SAT).
/// Todo es pura función sobre los importes: no consulta BD, así que la matemática es la misma sea
/// real o de muestra.</summary>
public static class BalanzaCalculo
{
    /// <summary>Receta, por cuenta (regla del técnico contador):
    /// <c>saldo_final = saldo_inicial + (debe − haber)</c> si la cuenta es de naturaleza Deudora;
    /// <c>saldo_final = saldo_inicial + (haber − debe)</c> si es Acreedora.</summary>
    public static Balanza Construir(IEnumerable<CuentaBalanza> catalogo,
        IEnumerable<MovimientoBalanza> movimientos)
        => Construir(catalogo, movimientosPrevios: null, movimientos);

    /// <summary>El <c>saldo_inicial</c> del catálogo no incluye los movimientos anteriores al primer
    /// día del periodo.
    ///
    /// Con los movimientos previos al periodo (del 1 de enero del ejercicio al día anterior),
    /// el saldo inicial del periodo en curso se calcula igual que el final:
    /// <c>saldo_inicial_periodo = saldo_inicial_catálogo + (debe_prev − haber_prev)</c> si la cuenta
    /// es Deudora, <c>saldo_inicial_catálogo + (haber_prev − debe_prev)</c> si es Acreedora.
    /// Un movimiento anterior cuya cuenta no está en el catálogo se DESCARTA y se informa — el saldo
    /// inicial no se puede arrastrar sin ella.</summary>
    public static Balanza Construir(IEnumerable<CuentaBalanza> catalogo,
        IEnumerable<MovimientoBalanza>? movimientosPrevios,
        IEnumerable<MovimientoBalanza> movimientos)
    {
        var descartes = new List<DescarteBalanza>();
        var cuentas = (catalogo ?? Enumerable.Empty<CuentaBalanza>())
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Codigo))
            .ToList();

        // Carrying forward runs before the duplicate check on purpose: Arrastrar keeps duplicates
        // in the list, so the check below still catches them. With an empty catalog there is
        // nothing to carry onto.
        if (movimientosPrevios is not null && cuentas.Count > 0)
            cuentas = Arrastrar(cuentas, movimientosPrevios, descartes);

        if (cuentas.Count == 0)
            return Vacia(descartes, "No hay cuentas en el catálogo: no se puede armar la balanza.");

        var porCuenta = new Dictionary<string, CuentaBalanza>(StringComparer.OrdinalIgnoreCase);
        var dup = new List<string>();
        foreach (var c in cuentas)
        {
            var clave = c.Codigo.Trim();
            // Codes are compared trimmed and without regard to case, so "1101" and " 1101 " count
            // as duplicates. A movement could not be assigned between them, so the whole balance
            // is refused.
            if (porCuenta.ContainsKey(clave)) dup.Add(clave);
            else porCuenta[clave] = c;
        }
        if (dup.Count > 0)
            return Vacia(descartes,
                "El catálogo tiene cuentas con el mismo código: " + string.Join(", ", dup.Distinct()) +
                ". No se arma la balanza: el movimiento sumaría a una u otra sin criterio.");

        // 1) sumar movimientos clasificados; los no clasificables se descartan y se informan
        var sum = new Dictionary<string, (decimal Debe, decimal Haber)>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in movimientos ?? Enumerable.Empty<MovimientoBalanza>())
        {
            // A null or blank account cannot be classified. The amount goes to the discards
            // instead of being lost without a trace.
            var cuenta = (m.Cuenta ?? "").Trim();
            if (cuenta.Length == 0)
            {
                descartes.Add(new DescarteBalanza("", "Movimiento sin cuenta contable.", m.Debe, m.Haber)); continue;
            }
            if (!porCuenta.ContainsKey(cuenta))
            {
                descartes.Add(new DescarteBalanza(cuenta,
                    "La cuenta no está en el catálogo. No se crea al vuelo: sin ella el importe no tiene " +
                    "código agrupador y el contador no puede clasificarlo.", m.Debe, m.Haber)); continue;
            }
            // When the account is missing, TryGetValue leaves acc as (0, 0), so the first movement
            // simply starts the sum.
            sum.TryGetValue(cuenta, out var acc);
            sum[cuenta] = (acc.Debe + m.Debe, acc.Haber + m.Haber);
        }

        // 2) construir las filas
        var renglones = new List<RenglonBalanza>();
        // Rows are ordered by raw code with ordinal comparison, so the order does not depend on
        // culture.
        foreach (var c in cuentas.OrderBy(x => x.Codigo, StringComparer.Ordinal))
        {
            // Accounts with no movements get (0, 0) and keep only their opening balance.
            sum.TryGetValue(c.Codigo.Trim(), out var mov);
            var debe = R(mov.Debe);
            var haber = R(mov.Haber);
            var si = R(c.SaldoInicial);

            // Rounding happens before this test, so amounts below half a cent count as zero and
            // produce no row.
            if (si == 0 && debe == 0 && haber == 0) continue; // cuenta sin actividad: no hace renglón

            // Any nature other than Deudora is treated as Acreedora.
            var saldoFinal = c.Naturaleza == NaturalezaCuenta.Deudora
                ? R(si + debe - haber)
                : R(si + haber - debe);
            renglones.Add(new RenglonBalanza(c.Codigo.Trim(), c.Nombre ?? "", c.Naturaleza,
                c.CodigoAgrupador, si, debe, haber, saldoFinal, 0, false));
        }

        if (renglones.Count == 0)
            return Vacia(descartes, "Ninguna cuenta tiene saldo ni movimiento en el periodo.");

        // 3) totales de movimientos y de saldos
        var totalDebe = R(renglones.Sum(r => r.Debe));
        var totalHaber = R(renglones.Sum(r => r.Haber));
        // Final balances are summed separately by nature; the balance squares on saldos when the
        // Deudora total equals the Acreedora total.
        var totalSd = R(renglones.Where(r => r.Naturaleza == NaturalezaCuenta.Deudora).Sum(r => r.SaldoFinal));
        var totalSa = R(renglones.Where(r => r.Naturaleza == NaturalezaCuenta.Acreedora).Sum(r => r.SaldoFinal));

        // An empty reason marks a balance that was built; Vacia always carries the reason for the
        // empty balance.
        return new Balanza(renglones, totalDebe, totalHaber, totalSd, totalSa, descartes, "");
    }

    /// <summary>El saldo inicial del periodo en curso, calculado con los movimientos de los días
    /// anteriores al primer día del periodo.</summary>
    private static List<CuentaBalanza> Arrastrar(List<CuentaBalanza> ctas,
        IEnumerable<MovimientoBalanza> previos, List<DescarteBalanza> descartes)
    {
        var prev = new Dictionary<string, (decimal Debe, decimal Haber)>(StringComparer.OrdinalIgnoreCase);
        var delCatalogo = new HashSet<string>(ctas.Select(c => c.Codigo.Trim()), StringComparer.OrdinalIgnoreCase);
        foreach (var m in previos)
        {
            var cuenta = (m.Cuenta ?? "").Trim();
            if (cuenta.Length == 0)
            { descartes.Add(new DescarteBalanza("", "Movimiento anterior al periodo sin cuenta contable.", m.Debe, m.Haber)); continue; }
            if (!delCatalogo.Contains(cuenta))
            {
                descartes.Add(new DescarteBalanza(cuenta,
                    "La cuenta no está en el catálogo (movimiento anterior al periodo). No se crea al vuelo: sin ella el importe no tiene código agrupador y el saldo inicial no se puede arrastrar.", m.Debe, m.Haber));
                continue;
            }
            prev.TryGetValue(cuenta, out var acc);
            prev[cuenta] = (acc.Debe + m.Debe, acc.Haber + m.Haber);
        }

        var arrastradas = new List<CuentaBalanza>(ctas.Count);
        var arrastradasPorCodigo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in ctas)
        {
            var clave = c.Codigo.Trim();
            // Only the first catalog entry with a given trimmed code gets the carried balance;
            // later duplicates pass through unchanged, so Construir still sees them and rejects
            // the catalog as duplicated instead of doubling the prior movements.
            if (!arrastradasPorCodigo.Add(clave) || !prev.TryGetValue(clave, out var mp))
            { arrastradas.Add(c); continue; }
            // Example: a Deudora account with 1,000 in the catalog, and 300 debe / 100 haber
            // before the period, opens the period at 1,200.
            var nuevoSi = c.Naturaleza == NaturalezaCuenta.Deudora
                ? c.SaldoInicial + mp.Debe - mp.Haber
                : c.SaldoInicial + mp.Haber - mp.Debe;
            arrastradas.Add(c with { SaldoInicial = R(nuevoSi) });
        }
        return arrastradas;
    }

    /// <summary>Agrupa la balanza a un nivel de árbol: cada renglón mueve sus saldos a su ancestro en
    /// ese nivel. Los Debe y Haber se suman; el saldo final de cada cubo se recalcula con la receta
    /// de su naturaleza.</summary>
    public static Balanza ANivel(Balanza balanza, ArbolCuentas arbol, int nivel)
    {
        // For any input it cannot group, the same balance comes back unchanged, including null.
        if (balanza is null || !balanza.Emite || arbol is null || arbol.Cuentas.Count == 0 || nivel <= 0)
            return balanza!;

        var indice = Indice(arbol);
        var cubos = new Dictionary<string, Cubo>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in balanza.Renglones)
        {
            var destino = DestinoANivel(r.Cuenta, indice, nivel);
            Acumular(cubos, destino, r, indice);
        }
        // The saldo final of each bucket is recomputed from its summed amounts with the bucket's
        // own nature, never by adding the children's final balances.
        var agrupados = Renglones(cubos, indice);

        var sd = R(agrupados.Where(r => r.Naturaleza == NaturalezaCuenta.Deudora).Sum(r => r.SaldoFinal));
        var sa = R(agrupados.Where(r => r.Naturaleza == NaturalezaCuenta.Acreedora).Sum(r => r.SaldoFinal));
        return new Balanza(agrupados, R(agrupados.Sum(r => r.Debe)), R(agrupados.Sum(r => r.Haber)),
            sd, sa, balanza.Descartes, balanza.Motivo);
    }

    /// <summary>Agrega una fila acumulada por cada cuenta superior de las cuentas con movimiento. Las
    /// hojas quedan intactas; cada renglón se suma a todos sus ancestros, y un ciclo en el árbol no
    /// hace sumar dos veces a la misma cuenta. Los totales quedan los de la balanza original.</summary>
    public static Balanza ConMayores(Balanza balanza, ArbolCuentas arbol)
    {
        if (balanza is null || !balanza.Emite || arbol is null || arbol.Cuentas.Count == 0)
            return balanza!;

        var indice = Indice(arbol);
        var cubos = new Dictionary<string, Cubo>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in balanza.Renglones)
        {
            Acumular(cubos, r.Cuenta, r, indice);

            // Starting the visited set with the row's own account stops a cycle in the tree from
            // leading back to it and counting the row twice.
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { r.Cuenta };
            var padre = indice.TryGetValue(r.Cuenta, out var cuenta) ? cuenta.Padre : null;
            while (padre is not null && vistas.Add(padre))
            {
                Acumular(cubos, padre, r, indice);
                padre = indice.TryGetValue(padre, out var superior) ? superior.Padre : null;
            }
        }

        var conMayores = Renglones(cubos, indice);
        // Totals come from the original balance because the added parent rows repeat amounts
        // already in their leaves; summing the new rows would count each amount once per ancestor.
        return new Balanza(conMayores, balanza.TotalDebe, balanza.TotalHaber,
            balanza.TotalSaldosDeudores, balanza.TotalSaldosAcreedores, balanza.Descartes, balanza.Motivo);
    }

    /// <summary>Cuenta del nivel pedido en la que cae <paramref name="cuenta"/>, subiéndola por la
    /// ruta del árbol. Una cuenta más alta queda sola. Una que no está en el árbol queda sola.</summary>
    public static string DestinoANivel(string? cuenta, ArbolCuentas arbol, int nivel)
        => DestinoANivel(cuenta, Indice(arbol), nivel);

    private static string DestinoANivel(string? cuenta, Dictionary<string, CuentaEnArbol> indice, int nivel)
    {
        var clave = (cuenta ?? "").Trim();
        // Codes not in the tree keep their trimmed code and become their own bucket.
        if (!indice.TryGetValue(clave, out var nodo)) return clave;

        // sube mientras no llegue al nivel pedido y exista el padre; un ciclo en el árbol lo detiene
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { nodo.Codigo };
        // Climbing stops at the requested level, at a root, at a parent code missing from the
        // index, or when a code repeats. In those last cases the account lands in the highest node
        // reached, which may sit deeper than the requested level.
        while (nodo.Nivel > nivel && nodo.Padre is not null
            && indice.TryGetValue(nodo.Padre, out var sube) && vistos.Add(sube.Codigo))
            nodo = sube;

        return nodo.Codigo;
    }

    private static Dictionary<string, CuentaEnArbol> Indice(ArbolCuentas arbol)
    {
        var indice = new Dictionary<string, CuentaEnArbol>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in arbol.Cuentas)
            if (c is not null && !string.IsNullOrWhiteSpace(c.Codigo)) indice.TryAdd(c.Codigo.Trim(), c);
        return indice;
    }

    /// <summary>Un renglón entra a su cubo: si la naturaleza del cubo y la del hijo son la misma su
    /// saldo inicial se suma, si no se resta; Debe y Haber siempre se suman. El cubo se queda con la
    /// naturaleza contable de su nodo; si la cuenta no está en el árbol, la del propio renglón.</summary>
    private static void Acumular(Dictionary<string, Cubo> cubos, string destino, RenglonBalanza r,
        Dictionary<string, CuentaEnArbol> indice)
    {
        if (!cubos.TryGetValue(destino, out var cubo))
        {
            var enArbol = indice.TryGetValue(destino, out var nodo);
            cubo = new Cubo
            {
                Codigo = enArbol ? nodo!.Codigo : destino,
                Nombre = enArbol ? nodo!.Nombre : r.Nombre,
                Naturaleza = enArbol ? nodo!.Naturaleza : r.Naturaleza,
                Agrupador = enArbol ? nodo!.CodigoAgrupador : r.CodigoAgrupador,
                Nivel = enArbol ? nodo!.Nivel : CuentaJerarquia.NivelDe(destino),
            };
            cubos[destino] = cubo;
        }

        // A child of the opposite nature subtracts its opening balance. Example: a Deudora bucket
        // with a Deudora child at 500 and an Acreedora child at 200 opens at 300. Debe and Haber
        // ignore nature and always add.
        var signo = r.Naturaleza == cubo.Naturaleza ? 1m : -1m;
        cubo.Inicial += signo * r.SaldoInicial;
        cubo.Debe += r.Debe;
        cubo.Haber += r.Haber;
        // Marks the bucket as a rolled-up total as soon as any row from a different account lands
        // in it; a bucket holding only its own row stays unmarked.
        if (!string.Equals(destino, r.Cuenta, StringComparison.OrdinalIgnoreCase)) cubo.Acumulada = true;
    }

    private static List<RenglonBalanza> Renglones(Dictionary<string, Cubo> cubos, Dictionary<string, CuentaEnArbol> indice)
    {
        var renglones = new List<RenglonBalanza>(cubos.Count);
        foreach (var c in cubos.Values.OrderBy(x => x.Codigo, StringComparer.Ordinal))
        {
            var si = R(c.Inicial);
            var debe = R(c.Debe);
            var haber = R(c.Haber);
            // A bucket whose amounts cancel to zero produces no row.
            if (si == 0 && debe == 0 && haber == 0) continue;
            var saldoFinal = c.Naturaleza == NaturalezaCuenta.Deudora ? R(si + debe - haber) : R(si + haber - debe);
            renglones.Add(new RenglonBalanza(c.Codigo, c.Nombre, c.Naturaleza, c.Agrupador,
                si, debe, haber, saldoFinal, c.Nivel, c.Acumulada));
        }
        return renglones;
    }

    /// <summary>Redondeo a dos decimales, con el punto medio lejos de cero.</summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static Balanza Vacia(List<DescarteBalanza> d, string motivo)
        => new(Array.Empty<RenglonBalanza>(), 0m, 0m, 0m, 0m, d, motivo);

    /// <summary>El diagnóstico de una balanza que no cuadra, en palabras para el usuario, con la
    /// diferencia y dónde mirar.</summary>
    public static string Diagnostico(Balanza b)
    {
        if (b is null) return "Sin balanza.";
        // A balance that was not built explains itself through its own reason.
        if (!b.Emite) return b.Motivo;
        if (b.Cuadra) return "La balanza cuadra.";

        var partes = new List<string>();
        // Both checks can fail at once; each one adds its own sentence.
        if (!b.CuadranMovimientos)
            partes.Add($"Los movimientos del periodo no cuadran: Debe {M(b.TotalDebe)} contra " +
                $"Haber {M(b.TotalHaber)} (diferencia {M(b.TotalDebe - b.TotalHaber)}). " +
                "Falta o sobra una partida en alguna póliza.");
        if (!b.CuadranSaldos)
            partes.Add($"Los saldos no cuadran: deudores {M(b.TotalSaldosDeudores)} contra " +
                $"acreedores {M(b.TotalSaldosAcreedores)} " +
                $"(diferencia {M(b.TotalSaldosDeudores - b.TotalSaldosAcreedores)}). " +
                "Revise los saldos iniciales y la naturaleza capturada de cada cuenta.");
        return string.Join(" ", partes);
    }

    /// <summary>
    /// The invariant culture with N2 always gives thousands separated by commas and two decimals,
    /// for example 1,234.50, whatever the machine's culture.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    private sealed class Cubo
    {
        public string Codigo = "";
        public string Nombre = "";
        public NaturalezaCuenta Naturaleza;
        public string? Agrupador;
        public int Nivel;
        public decimal Inicial, Debe, Haber;
        public bool Acumulada;
    }
}

using System.Globalization;

namespace IxriZo.Core.Contabilidad;

// Operación de CIERRE del ejercicio en el catálogo contable. Aquí están SOLO las reglas
// puras —las que se prueban sin SQLite ni UI—; la escritura a los archivos vive en otra
// parte y esta clase no la conoce.
//
// <para><b>Efectos colaterales:</b> ninguno. Es código puro sobre datos ya leídos; las
// pruebas lo usan sin tocar disco.</para>
public static class CierreEjercicioPlan
{
    // Arma el asiento de cierre del ejercicio recién terminado.
    //
    // <para>Cada cuenta de resultados se cancela por su saldo final, del lado que indica
    // su naturaleza, y la diferencia entre cargos y abonos va a la cuenta de Resultado
    // del ejercicio.</para>
    public static PlanCierre Construir(Balanza balanza, ArbolCuentas arbol, CuentasCierre cuentas)
    {
        var problemas = new List<ProblemaCatalogo>();
        if (cuentas == null || string.IsNullOrWhiteSpace(cuentas.ResultadoDelEjercicio))
            return Vacio(problemas, "Falta la cuenta de «Resultado del ejercicio». Captúrela en el catálogo.");
        if (balanza == null || !balanza.Emite)
            return Vacio(problemas, "La balanza del ejercicio está vacía: no hay nada que cerrar.");
        if (arbol == null || arbol.Cuentas.Count == 0)
            return Vacio(problemas, "No se recibió el catálogo de cuentas.");

        // The configured code is trimmed before comparing, but catalog codes are compared as
        // stored.
        var mayor = arbol.Cuentas.FirstOrDefault(c => string.Equals(
            c.Codigo, cuentas.ResultadoDelEjercicio.Trim(), StringComparison.OrdinalIgnoreCase));
        if (mayor == null)
            return Vacio(problemas, "La cuenta de resultado del ejercicio «" + cuentas.ResultadoDelEjercicio +
                "» no está en el catálogo.");
        if (!mayor.Afectable)
            return Vacio(problemas, "«" + cuentas.ResultadoDelEjercicio + "» es cuenta de mayor y no recibe " +
                "movimientos. Elija la subcuenta donde debe aterrizar el resultado.");

        var partidas = new List<PartidaIngreso>();
        int canceladas = 0;

        foreach (var r in balanza.Renglones)
        {
            var cuentaArbol = arbol.Cuentas.FirstOrDefault(c =>
                string.Equals(c.Codigo, r.Cuenta, StringComparison.OrdinalIgnoreCase));

            // La cuenta no está entre las ACTIVAS. Si trae saldo o movimientos, NO se cierra
            // ni se deja pasar en silencio: se anota como problema.
            if (cuentaArbol == null)
            {
                // Debe and Haber are checked as well as SaldoFinal, so an inactive account whose
                // movements net to zero is still reported.
                if (r.SaldoFinal != 0m || r.Debe != 0m || r.Haber != 0m)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        $"Tiene saldo ({r.SaldoFinal:N2}) y no está entre las cuentas ACTIVAS: se desactivó sin " +
                        "dejarla en cero. NO se cierra ni se arrastra al año siguiente. Reactívela y pase su " +
                        "saldo a otra cuenta con una póliza, que sí deja rastro."));
                continue;
            }
            // Mayor accounts take no lines; their balances are expected to come from their
            // afectable subaccounts.
            if (!cuentaArbol.Afectable) continue;
            // The result account itself is skipped even when it has a row, so its own balance is
            // never cancelled against itself.
            if (string.Equals(cuentaArbol.Codigo, mayor.Codigo, StringComparison.OrdinalIgnoreCase)) continue;

            var rubro = EstadosFinancieros.RubroDe(cuentaArbol.CodigoAgrupador);
            if (rubro == RubroFinanciero.Desconocido)
            {
                // No se adivina: sin rubro no se sabe si la cuenta es de resultados o de balance.
                problemas.Add(new ProblemaCatalogo(r.Cuenta,
                    "Sin código agrupador reconocible: no se sabe si es de resultados o de balance, " +
                    "así que NO se cierra. Captúrelo antes del cierre."));
                continue;
            }
            if (!EstadosFinancieros.EsDeResultados(rubro)) continue;

            // El saldo FINAL de la cuenta de resultados, redondeado a centavos, es el importe
            // que se cancela.
            var neto = Math.Round(r.SaldoFinal, 2, MidpointRounding.AwayFromZero);
            // An account whose final balance rounds to 0.00 gets no line and is not counted, so a
            // catalog with only such accounts ends in the "nothing to close" plan.
            if (neto == 0m) continue;
            canceladas++;

            // El lado de la partida lo decide la NATURALEZA de la cuenta: acreedora va al
            // cargo, las demás al abono.
            if (cuentaArbol.Naturaleza == NaturalezaCuenta.Acreedora)
                partidas.Add(new PartidaIngreso(cuentaArbol.Codigo,
                    "Cierre del ejercicio — " + cuentaArbol.Nombre, neto, 0m));
            else
                partidas.Add(new PartidaIngreso(cuentaArbol.Codigo,
                    "Cierre del ejercicio — " + cuentaArbol.Nombre, 0m, neto));
        }

        if (canceladas == 0)
            return Vacio(problemas, "Ninguna cuenta de resultados tiene saldo en el ejercicio: no hay " +
                "póliza de cierre que hacer.");

        // El contrapeso lleva el importe EXACTO y redondeado a centavos, sin excepción.
        var sumaCargos = Math.Round(partidas.Sum(p => p.Cargo), 2);
        var sumaAbonos = Math.Round(partidas.Sum(p => p.Abono), 2);
        // Cargos minus abonos: positive means the credit-nature accounts outweighed the rest, so
        // the balancing line goes to the abono side as utilidad; negative goes to the cargo side
        // as pérdida. Example: cargos 1,500.00 and abonos 1,200.00 give 300.00 abonado to the
        // result account.
        var diferencia = Math.Round(sumaCargos - sumaAbonos, 2);
        if (diferencia > 0m)
            partidas.Add(new PartidaIngreso(mayor.Codigo, "Resultado del ejercicio (utilidad)", 0m, diferencia));
        else if (diferencia < 0m)
            partidas.Add(new PartidaIngreso(mayor.Codigo, "Resultado del ejercicio (pérdida)", -diferencia, 0m));

        // El asiento cuadra por construcción y este es el ÚLTIMO vigilante: si algo lo
        // descuadrara no se registra.
        var cuadre = Math.Round(partidas.Sum(p => p.Cargo), 2);
        var cuadreA = Math.Round(partidas.Sum(p => p.Abono), 2);
        // The threshold is half a centavo, the same one that PlanCierre.Cuadra uses, so a plan
        // returned here always reports Cuadra as true.
        if (Math.Abs(cuadre - cuadreA) >= 0.005m)
            return Vacio(problemas, "La póliza de cierre no cuadra por " + M(cuadre - cuadreA) +
                ". No se registra.");

        // Utilidad carries the signed difference, so a loss is stored as a negative number.
        return new PlanCierre(partidas, cuadre, cuadreA, diferencia, canceladas, problemas, "");
    }

    // Saldos que el ejercicio SIGUIENTE debe arrancar para que su balance inicie donde
    // cerró éste.
    //
    // <para>Sólo entran cuentas de balance afectables, con la póliza de cierre aplicada
    // encima de su saldo final. Las cuentas que no están entre las ACTIVAS pero traen
    // saldo no se arrastran y se devuelven como hallazgos en una lista aparte.</para>
    public static IReadOnlyList<(string Cuenta, decimal Importe)> SaldosDeApertura(
        Balanza balanza, ArbolCuentas arbol, PlanCierre plan = null)
        => SaldosDeApertura(balanza, arbol, plan, out _);

    public static IReadOnlyList<(string Cuenta, decimal Importe)> SaldosDeApertura(
        Balanza balanza, ArbolCuentas arbol, PlanCierre plan, out IReadOnlyList<ProblemaCatalogo> fuera)
    {
        var problemas = new List<ProblemaCatalogo>();
        // The caller's list and the one filled below are the same instance, so problems added
        // later are visible through fuera.
        fuera = problemas;
        var salida = new List<(string, decimal)>();
        if (balanza == null || !balanza.Emite || arbol == null) return salida;

        // Efecto de la póliza de cierre por cuenta: cargos y abonos agrupados por código.
        var efecto = new Dictionary<string, (decimal Cargo, decimal Abono)>(StringComparer.OrdinalIgnoreCase);
        if (plan != null && plan.Emite)
        {
            foreach (var p in plan.Partidas)
            {
                // Null codes become empty and are trimmed, so they group together with
                // case-insensitive matching.
                var c = (p.Cuenta ?? "").Trim();
                // A missing key leaves acc at (0, 0), so the first line for an account starts its
                // totals.
                efecto.TryGetValue(c, out var acc);
                efecto[c] = (acc.Cargo + p.Cargo, acc.Abono + p.Abono);
            }
        }

        var tocadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in balanza.Renglones)
        {
            var cuentaArbol = arbol.Cuentas.FirstOrDefault(c =>
                string.Equals(c.Codigo, r.Cuenta, StringComparison.OrdinalIgnoreCase));
            if (cuentaArbol == null)
            {
                // Ya no está entre las ACTIVAS pero trae saldo: NO se arrastra y se avisa.
                if (r.SaldoFinal != 0m)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        $"Tiene saldo ({r.SaldoFinal:N2}) y no está entre las cuentas ACTIVAS: NO se arrastra al " +
                        "ejercicio siguiente, que arrancará sin ese importe."));
                continue;
            }
            if (!cuentaArbol.Afectable) continue;
            // Every afectable account with a row is marked here, before the results filter, so the
            // second pass never adds it a second time.
            tocadas.Add(cuentaArbol.Codigo);

            // Las cuentas de RESULTADOS no pasan al ejercicio siguiente; sólo las de BALANCE.
            var rubro = EstadosFinancieros.RubroDe(cuentaArbol.CodigoAgrupador);
            // An account with an unknown rubro is not treated as a results account here, so it is
            // carried forward unless EsDeResultados says otherwise.
            if (EstadosFinancieros.EsDeResultados(rubro)) continue;

            // The closing entry is applied over the final balance, so the result account opens
            // with its final balance plus the year's utilidad or pérdida.
            var arrastre = ConEfecto(r.SaldoFinal, cuentaArbol.Naturaleza, efecto, cuentaArbol.Codigo);
            var enCentavos = Math.Round(arrastre, 2);
            if (enCentavos == 0m) continue;
            // The zero test uses the default banker's rounding while the stored amount rounds away
            // from zero; both agree on whether the amount is 0.00.
            salida.Add((cuentaArbol.Codigo, Math.Round(arrastre, 2, MidpointRounding.AwayFromZero)));
        }

        // Una cuenta de balance SIN renglón en la balanza que el cierre sí toca (p.ej. la de
        // Resultado del ejercicio) sale del catálogo. Sólo entran importes que redondean
        // distinto de cero.
        foreach (var (cta, d) in efecto)
        {
            // This second pass covers accounts that have no row in the balanza but receive a
            // closing line, usually the result account; their carried amount is the closing effect
            // alone.
            if (tocadas.Contains(cta)) continue;
            var cuentaArbol = arbol.Cuentas.FirstOrDefault(c =>
                string.Equals(c.Codigo, cta, StringComparison.OrdinalIgnoreCase));
            if (cuentaArbol == null || !cuentaArbol.Afectable) continue;
            var rubro = EstadosFinancieros.RubroDe(cuentaArbol.CodigoAgrupador);
            if (EstadosFinancieros.EsDeResultados(rubro)) continue;
            var arrastre = ConEfecto(0m, cuentaArbol.Naturaleza, efecto, cuentaArbol.Codigo);
            if (Math.Round(arrastre, 2) == 0m) continue;
            salida.Add((cuentaArbol.Codigo, Math.Round(arrastre, 2, MidpointRounding.AwayFromZero)));
        }

        // Ordinal ordering keeps the output stable, so comparisons and the RevisarApertura check
        // are deterministic.
        return salida.OrderBy(x => x.Item1, StringComparer.Ordinal).ToList();
    }

    // Saldo que arrastra una cuenta DESPUÉS de aplicar la póliza de cierre sobre su propio
    // saldo. Sin partidas de cierre para la cuenta es el saldo crudo.
    private static decimal ConEfecto(decimal saldo, NaturalezaCuenta nat,
        Dictionary<string, (decimal Cargo, decimal Abono)> efecto, string cuenta)
    {
        if (!efecto.TryGetValue(cuenta, out var e)) return saldo;
        // Cuenta deudora: el cargo suma y el abono resta. Acreedora al revés.
        return nat == NaturalezaCuenta.Deudora ? saldo + e.Cargo - e.Abono : saldo + e.Abono - e.Cargo;
    }

    // Compara los saldos iniciales guardados del nuevo ejercicio contra los calculados al
    // cierre, cuenta por cuenta.
    public static RevisionApertura RevisarApertura(
        IReadOnlyDictionary<string, decimal> guardados,
        IReadOnlyList<(string Cuenta, decimal Importe)> calculados)
    {
        var diferencias = new List<DiferenciaApertura>();
        var calc = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cta, imp) in calculados ?? Array.Empty<(string, decimal)>())
            calc[(cta ?? "").Trim()] = Math.Round(imp, 2, MidpointRounding.AwayFromZero);

        // Unión de las cuentas de los dos lados: una cuenta puede faltar de uno.
        var todas = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var c in calc.Keys) todas.Add(c);
        if (guardados != null) foreach (var c in guardados.Keys) todas.Add((c ?? "").Trim());

        foreach (var cta in todas)
        {
            // A blank account code, on either side, is never reported.
            if (cta.Length == 0) continue;
            decimal guardado = 0m;
            // Stored keys are matched after trimming and ignoring case; when several keys differ
            // only by case or spaces, the first one found wins.
            foreach (var kv in guardados ?? new Dictionary<string, decimal>())
                if (string.Equals((kv.Key ?? "").Trim(), cta, StringComparison.OrdinalIgnoreCase))
                { guardado = Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero); break; }
            // A missing calculated account is read as zero, so a stored nonzero balance with
            // nothing calculated is a difference.
            calc.TryGetValue(cta, out var calculado);
            // Diferencia es lo que hay que SUMARLE al saldo guardado para que quede igual
            // que el calculado.
            var dif = Math.Round(calculado - guardado, 2);
            // Differences under half a centavo are ignored. Example: stored 100.00 and calculated
            // 98.50 give Diferencia -1.50.
            if (Math.Abs(guardado - calculado) >= 0.005m)
                diferencias.Add(new DiferenciaApertura(cta, guardado, calculado, dif));
        }

        var motivo = diferencias.Count == 0
            ? "Los saldos iniciales guardados coinciden con el ejercicio cerrado."
            : diferencias.Count + " cuenta(s) del año siguiente no arrancan con el saldo con que cerró el ejercicio.";
        return new RevisionApertura(diferencias, motivo);
    }

    private static PlanCierre Vacio(List<ProblemaCatalogo> p, string motivo)
        => new(Array.Empty<PartidaIngreso>(), 0m, 0m, 0m, 0, p, motivo);

    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}

// Qué cree el cierre del ejercicio y por qué.
public sealed record PlanCierre(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos,
    decimal Utilidad,
    int CuentasCanceladas,
    IReadOnlyList<ProblemaCatalogo> Problemas,
    string Motivo
)
{
    public bool Emite => Partidas.Count > 0;
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 2);
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;

    // FIRMA de la póliza: cuenta, cargo y abono de cada partida.
    public string Firma => string.Join("|", Partidas.Select(p =>
        $"{(p.Cuenta ?? "").Trim()};{p.Cargo.ToString("F2", CultureInfo.InvariantCulture)};{p.Abono.ToString("F2", CultureInfo.InvariantCulture)}"));
}

// Una cuenta cuyo saldo al cerrar NO coincide con lo que el siguiente ejercicio arranca.
public readonly record struct DiferenciaApertura(
    string Cuenta, decimal Guardado, decimal Calculado, decimal Diferencia);

// Resultado de cruzar los saldos iniciales guardados contra los calculados.
public sealed record RevisionApertura(
    IReadOnlyList<DiferenciaApertura> Diferencias,
    string Motivo
)
{
    public bool HayDiferencias => Diferencias.Count > 0;
}

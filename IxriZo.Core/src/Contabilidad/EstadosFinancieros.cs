
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Estado de resultados (P&amp;G).
///
/// Sirve para el socio y para quien da la cuenta: dice, sin más, si se gana o se
/// pierde, y en qué se va.
///
/// De dónde sale, que es lo importante: de la BALANZA. No se recorren asientos para volver
/// a sumarlos aparte — eso sería sumar a dos manos y que discrepara. Cada cuenta trae su
/// clasificación por el código agrupador del SAT (1 Activo, 2 Pasivo, 3 Capital,
/// 4 Ingresos, 5 Costos, 6 Gastos, 7 Otros, 8 Orden), y cada renglón del balance y del
/// P&amp;G se arma juntando los suyos.
///
/// La clasificación es POR CUENTA. Y una cuenta de mayor nunca se incluye: caería doble
/// contra sus hijas.
///
/// El signo sale de la naturaleza de la cuenta, no se supone. Un ingreso es acreedor y
/// su devolución es deudora — restar sin ver la naturaleza sumaría la devolución.
/// </summary>
public sealed record EstadoResultados(
    IReadOnlyList<RenglonEstado> Renglones,
    decimal Ingresos,
    decimal Costos,
    decimal Gastos,
    IReadOnlyList<ProblemaCatalogo> Problemas)
{
    /// <summary>Ventas menos lo que costó venderlas.</summary>
    public decimal UtilidadBruta => Math.Round(Ingresos - Costos, 2);

    /// <summary>Utilidad bruta menos gastos generales.</summary>
    public decimal UtilidadNeta => Math.Round(Ingresos - Costos - Gastos, 2);

    /// <summary>Hay cuentas de resultados en el periodo.</summary>
    public bool Emite => Renglones.Count > 0;
}

/// <summary>
/// Balance general: lo que se TIENE contra lo que se DEBE, y lo que queda en medio.
///
/// Las cuentas de resultados no entran al balance, y las de orden (8xx) tampoco: se
/// reportan aparte.
///
/// Lo que SÍ hay que sumar es la UTILIDAD DEL EJERCICIO. El cierre del año la lleva a
/// utilidad de ejercicios anteriores, pero cada mes de antes de diciembre no hay
/// cierre que valga, y un balance sin la utilidad del ejercicio NO
/// cuadra — sale descuadrado exactamente por la utilidad. La cifra sale de los mismos
/// saldos de la balanza.
/// </summary>
public sealed record BalanceGeneral(
    IReadOnlyList<RenglonEstado> Renglones,
    decimal Activo,
    decimal Pasivo,
    decimal Capital,
    decimal UtilidadDelEjercicio,
    IReadOnlyList<ProblemaCatalogo> Problemas)
{
    /// <summary>Pasivo + capital, incluida la utilidad del ejercicio.</summary>
    public decimal PasivoMasCapital =>
        Math.Round(Pasivo + Capital + UtilidadDelEjercicio, 2);

    /// <summary>Activo menos (pasivo + capital + utilidad). Cuadra si es 0.</summary>
    public decimal Diferencia => Math.Round(Activo - PasivoMasCapital, 2);

    /// <summary>El balance cuadra. Tolerancia de 0.005.</summary>
    public bool Cuadra => Math.Abs(Diferencia) < 0.005m;

    /// <summary>
    /// Emite being false does not mean the accounts had no amounts; Diagnostico still lists the
    /// reasons accounts were left out.
    /// </summary>
    public bool Emite => Renglones.Count > 0;
}

public static class EstadosFinancieros
{
    /// <summary>
    /// Clasifica por código agrupador, y SOLO por él. El nombre de la cuenta NUNCA
    /// determina el rubro.
    ///
    /// El RUBRO sale solo del primer dígito del agrupador.
    /// </summary>
    public static RubroFinanciero RubroDe(string codigoAgrupador)
    {
        // A null code is handled like an empty one: Unknown, never an exception.
        var c = (codigoAgrupador ?? "").Trim();
        // Only the first character is checked after trimming, so "4-01" and "401.01" both count as
        // Ingreso.
        if (c.Length == 0 || !char.IsDigit(c[0])) return RubroFinanciero.Desconocido;
        return c[0] switch
        {
            '1' => RubroFinanciero.Activo,
            '2' => RubroFinanciero.Pasivo,
            '3' => RubroFinanciero.Capital,
            '4' => RubroFinanciero.Ingreso,
            '5' => RubroFinanciero.Costo,
            '6' => RubroFinanciero.Gasto,
            '7' => RubroFinanciero.Otros,
            // 8xx son cuentas de orden: ni activo ni pasivo. Un garante a favor es un
            // derecho que todavía no lo es y no debe inflar el capital.
            '8' => RubroFinanciero.Orden,
            _ => RubroFinanciero.Desconocido
        };
    }

    public static bool EsDeResultados(RubroFinanciero r) =>
        r is RubroFinanciero.Ingreso or RubroFinanciero.Costo or RubroFinanciero.Gasto or RubroFinanciero.Otros;

    /// <summary>
    /// Efecto en la utilidad según la naturaleza: una cuenta acreedora conserva el signo
    /// del saldo, cualquier otra lo invierte.
    /// </summary>
    public static decimal EfectoEnUtilidad(NaturalezaCuenta naturaleza, decimal saldo) =>
        naturaleza == NaturalezaCuenta.Acreedora ? saldo : -saldo;

    /// <summary>Un ingreso suma a la utilidad, un gasto le resta. `Otros` (7xx) depende de
    /// la naturaleza: un producto financiero es acreedor y suma; un gasto financiero es
    /// deudor y resta.</summary>
    public static bool SumaAIngresos(RubroFinanciero rubro, NaturalezaCuenta naturaleza) =>
        rubro == RubroFinanciero.Ingreso ||
        (rubro == RubroFinanciero.Otros && naturaleza == NaturalezaCuenta.Acreedora);

    // ---------- Las dos construcciones ----------

    /// <summary>
    /// Estado de resultados del periodo que cubre <paramref name="balanza"/>.
    /// Con varias cuentas del mismo rubro se emiten varios renglones.
    /// </summary>
    public static EstadoResultados Resultados(Balanza balanza, ArbolCuentas arbol)
    {
        var problemas = new List<ProblemaCatalogo>();
        var renglones = new List<RenglonEstado>();
        decimal ingresos = 0, costos = 0, gastos = 0;

        // SOLO las movidas en el periodo. Incluir tambien las sin movimiento con solo
        // saldo inicial hacia que un periodo no afectado reportara utilidad copiada.
        foreach (var r in Afectables(balanza, arbol, problemas, soloMovidasEnElPeriodo: true))
        {
            var cuenta = Buscar(arbol, r.Cuenta);
            var rubro = RubroDe(cuenta.CodigoAgrupador);
            if (rubro == RubroFinanciero.Desconocido)
            {
                // An unknown grouping code with no period movement is skipped silently, so only
                // accounts that actually changed this period are reported.
                if (r.Debe != 0 || r.Haber != 0)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        "Sin código agrupador reconocible: no se coloca en ningún rubro. " +
                        "Captúrelo en el catálogo — mandarla a «Otros» la escondería."));
                continue;
            }
            // Las cuentas de orden son registros de control, no de resultados: leer su
            // saldo aquí hace aparecer "INVENTARIO EN CONSIGNACIÓN" como costo o ingreso.
            if (rubro == RubroFinanciero.Orden)
            {
                if (r.Debe != 0 || r.Haber != 0)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        "Es cuenta de ORDEN (agrupador 8xx): no entra al estado de resultados ni al balance. " +
                        "Se registra por pares que se cancelan entre sí."));
                continue;
            }
            if (!EsDeResultados(rubro)) continue;

            // Solo lo movido en el periodo. El saldo trae, además de lo movido en el
            // mes, el saldo inicial.
            if (r.Debe == 0 && r.Haber == 0) continue;

            // Period movement is final minus opening balance, so a carried opening balance never
            // counts as this period's result. Example: opening 1,000.00 and final 1,250.00 give a
            // movement of 250.00.
            var movimientoDelPeriodo = r.SaldoFinal - r.SaldoInicial;
            var efectoEnUtilidad = EfectoEnUtilidad(cuenta.Naturaleza, movimientoDelPeriodo);
            var sumaAIngresos = SumaAIngresos(rubro, cuenta.Naturaleza);
            // Income lines keep the profit effect as is; cost and expense lines flip it so they
            // show positive and are subtracted later. Example: a debit expense account that moved
            // 300.00 has effect −300.00 and contributes 300.00 to expenses.
            var aportacion = sumaAIngresos ? efectoEnUtilidad : -efectoEnUtilidad;

            renglones.Add(new RenglonEstado(r.Cuenta, r.Nombre, rubro, aportacion));

            // A 7xx account with credit nature goes to income; a 7xx account with debit nature
            // falls through to expenses, so the same rubro can land on either side.
            if (sumaAIngresos) ingresos += aportacion;
            else if (rubro == RubroFinanciero.Costo) costos += aportacion;
            else gastos += aportacion;   // Gasto y Otros (7xx) adversos restan
        }

        // Ordinal sort by account code makes line order stable and independent of culture.
        return new EstadoResultados(
            renglones.OrderBy(x => x.Cuenta, StringComparer.Ordinal).ToList(),
            R(ingresos), R(costos), R(gastos), problemas);
    }

    /// <summary>
    /// Balance general al corte de <paramref name="balanza"/>. Sus renglones son las
    /// cuentas de balance y se agrupan por RUBRO (el código agrupador), no por la cuenta
    /// madre mayor.
    /// </summary>
    public static BalanceGeneral Balance(Balanza balanza, ArbolCuentas arbol)
    {
        var problemas = new List<ProblemaCatalogo>();
        var renglones = new List<RenglonEstado>();
        decimal activo = 0, pasivo = 0, capital = 0;
        foreach (var r in Afectables(balanza, arbol, problemas))
        {
            var cuenta = Buscar(arbol, r.Cuenta);
            var rubro = RubroDe(cuenta.CodigoAgrupador);
            // SOLO cuentas de balance: las de resultados (4xx ingreso, 5xx costo, 6xx
            // gasto, 7xx otros) entran por la utilidad del ejercicio.
            if (EsDeResultados(rubro)) continue;
            if (rubro == RubroFinanciero.Orden)
            {
                // Order accounts are reported only when their final balance is nonzero, because
                // the balance sheet looks at the cutoff position rather than the period's
                // movement.
                if (r.SaldoFinal != 0)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        "Es cuenta de ORDEN (agrupador 8xx): no entra al balance ni al estado de resultados. " +
                        "Se presenta aparte, por pares que se cancelan entre sí."));
                continue;
            }
            if (rubro == RubroFinanciero.Desconocido)
            {
                // Unlike in the income statement, an unknown code is reported here even with zero
                // movement, since any account that reaches this point is already counted as moved
                // or carrying a balance.
                problemas.Add(new ProblemaCatalogo(r.Cuenta,
                    "Sin código agrupador reconocible: no se coloca en ningún rubro. Captúrelo en el catálogo."));
                continue;
            }

            // El signo lo da la RELACIÓN DE NATURALEZA entre la cuenta y su rubro.
            var aporte = AportaASuRubro(rubro, cuenta.Naturaleza, r.SaldoFinal);
            renglones.Add(new RenglonEstado(r.Cuenta, r.Nombre, rubro, aporte));
            switch (rubro)
            {
                case RubroFinanciero.Activo: activo += aporte; break;
                case RubroFinanciero.Pasivo: pasivo += aporte; break;
                case RubroFinanciero.Capital: capital += aporte; break;
            }
        }

        // Utilidad acumulada (ganada o perdida) que los saldos del corte aún no incorporan
        // porque el asiento de cierre anual no corre a mitad de ejercicio. Se deriva de los
        // saldos finales de las cuentas de resultados de la misma balanza, con el mismo
        // efecto en utilidad de arriba.
        var utilidad = UtilidadAcumulada(balanza, arbol);

        // The profit is added only through PasivoMasCapital, not into Capital, so Capital shows
        // only the booked capital accounts.
        return new BalanceGeneral(
            renglones.OrderBy(x => x.Cuenta, StringComparer.Ordinal).ToList(),
            R(activo), R(pasivo), R(capital), utilidad, problemas);
    }

    /// <summary>
    /// Cuánto aporta una cuenta de balance al rubro que reporta, por la RELACIÓN DE
    /// NATURALEZA entre ambos: el activo es deudor, el pasivo y el capital acreedores. Una
    /// cuenta de la misma naturaleza que su rubro suma, una de la naturaleza opuesta resta
    /// (la depreciación acumulada contra el activo fijo, por ejemplo).
    /// </summary>
    public static decimal AportaASuRubro(
        RubroFinanciero rubro, NaturalezaCuenta naturaleza, decimal saldo)
    {
        // Any rubro other than Activo is treated as credit nature; callers only reach this with
        // Activo, Pasivo or Capital.
        var naturalezaDelRubro = rubro == RubroFinanciero.Activo
            ? NaturalezaCuenta.Deudora
            : NaturalezaCuenta.Acreedora;
        // Example: accumulated depreciation with credit nature and a balance of 500.00 under
        // Activo contributes −500.00.
        return naturaleza == naturalezaDelRubro ? saldo : -saldo;
    }

    /// <summary>
    /// Ganancia o pérdida acumulada a la fecha de la balanza: el saldo final de las cuentas
    /// de resultados, sumado por naturaleza con los mismos criterios que en
    /// <see cref="Resultados"/>.
    /// </summary>
    private static decimal UtilidadAcumulada(Balanza balanza, ArbolCuentas arbol)
    {
        var ingresos = 0m; var costos = 0m; var gastos = 0m;
        // Problems found here go to a throwaway list, so the balance sheet's own pass over the
        // same accounts does not report them twice.
        foreach (var r in Afectables(balanza, arbol,
            new List<ProblemaCatalogo>(), soloMovidasEnElPeriodo: false))
        {
            var cuenta = Buscar(arbol, r.Cuenta);
            var rubro = RubroDe(cuenta.CodigoAgrupador);
            if (!EsDeResultados(rubro)) continue;
            // The final balance is used, not the period movement, so the profit covers the whole
            // year up to the cutoff and matches the balance sheet accounts, which also use final
            // balances.
            var efecto = EfectoEnUtilidad(cuenta.Naturaleza, r.SaldoFinal);
            var sumaAIngresos = SumaAIngresos(rubro, cuenta.Naturaleza);
            if (sumaAIngresos) ingresos += efecto;
            else if (rubro == RubroFinanciero.Costo) costos += -efecto;
            else gastos += -efecto;
        }
        // Mismo signo que SE PRESENTA en el P&G: utilidad = Ingresos − Costos − Gastos.
        return Math.Round(ingresos - costos - gastos, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cuentas que entran al estado: las del catálogo, excluidas las cuentas de
    /// MAYOR (caerían doble contra sus hijas y el estado inflaría sus cifras al doble).
    ///
    /// Una cuenta de mayor con saldo propio es un FALTANTE DE CLASIFICACIÓN: la solución no
    /// es sumarla, sino reclasificar sus movimientos a una subcuenta. Se excluye y se
    /// reporta, para que se arregle.
    ///
    /// Si <paramref name="arbol"/> viene nulo no se puede saber cuáles son de mayor, y no
    /// entra ninguna cuenta.
    /// </summary>
    static IEnumerable<RenglonBalanza> Afectables(
        Balanza? b,
        ArbolCuentas? arbol,
        List<ProblemaCatalogo> problemas,
        bool soloMovidasEnElPeriodo = false)
    {
        // A null or empty trial balance gives no rows, so both statements come out empty and Emite
        // is false.
        if (b is null || !b.Emite) yield break;
        // Sin catálogo no se puede saber cuáles son cuentas de mayor. Incluirlas doblaba
        // todo un departamento contra sus hijas — el mismo doble conteo que este método
        // evita en las cuentas propias.
        if (arbol is null) yield break;
        foreach (var r in b.Renglones)
        {
            // With soloMovidasEnElPeriodo false, an opening balance alone counts as "moved", so a
            // summary account or missing account that only carries a balance is still reported.
            var movido = r.Debe != 0 || r.Haber != 0 ||
                         (!soloMovidasEnElPeriodo && r.SaldoInicial != 0);
            var cuenta = Buscar(arbol, r.Cuenta);
            if (cuenta is null)
            {
                // Una cuenta inactiva o ausente del catálogo con movimiento no entra al
                // estado, y se reporta.
                if (movido)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        "No está entre las cuentas ACTIVAS del catálogo (casi siempre, se desactivó " +
                        "con saldo): su importe no entra al estado. Reactívela o pase su saldo a otra cuenta."));
                continue;
            }
            // A summary account is always dropped, even with no movement; it is reported only when
            // it has its own amounts.
            if (!cuenta.Afectable)
            {
                if (movido)
                    problemas.Add(new ProblemaCatalogo(r.Cuenta,
                        $"Es cuenta de mayor ({cuenta.Hijas} subcuentas) y TIENE movimientos propios. " +
                        "No entra al estado financiero: reclasifíquelos a una subcuenta."));
                continue;
            }
            yield return r;
        }
    }

    /// <summary>
    /// Resumen de las cuentas que quedaron fuera, para mostrar en el texto de pie y en el
    /// diagnóstico del asistente: sin esto el balance se veía bien con una cuenta entera
    /// oculta y nadie podía saber por qué no cuadraba. Devuelve "" si no hay problemas.
    /// </summary>
    public static string ListaDeFuera(
        IReadOnlyList<ProblemaCatalogo> problemas, int max = 5)
    {
        // A null list is treated as empty.
        if (problemas is null || problemas.Count == 0) return "";
        var top = string.Join("; ", problemas.Take(max)
            .Select(p => p.Cuenta + " — " + p.Motivo));
        // Example: with 7 problems and max 5, the first five are joined and "; …y 2 más." is
        // appended.
        return problemas.Count <= max
            ? top
            : $"{top}; …y {problemas.Count - max} más.";
    }

    /// <summary>
    /// Localiza la cuenta en el árbol y, con ella, su naturaleza. Comparación ordinal sin
    /// distinguir mayúsculas: un "001" no debe casar con un "001a".
    /// </summary>
    static CuentaEnArbol Buscar(ArbolCuentas? a, string cuenta) =>
        a?.Cuentas.FirstOrDefault(x => string.Equals(
            x.Codigo, (cuenta ?? "").Trim(),
            System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rounding happens once on each total, not on each line, so per-line cents are not lost along
    /// the way. Midpoint is away from zero, so 0.125 becomes 0.13.
    /// </summary>
    static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static string NombreRubro(RubroFinanciero r) => r switch
    {
        RubroFinanciero.Activo => "Activo",
        RubroFinanciero.Pasivo => "Pasivo",
        RubroFinanciero.Capital => "Capital contable",
        RubroFinanciero.Ingreso => "Ingresos",
        RubroFinanciero.Costo => "Costo de ventas",
        RubroFinanciero.Gasto => "Gastos",
        RubroFinanciero.Otros => "Otros resultados",
        RubroFinanciero.Orden => "Cuentas de orden",
        _ => "Sin clasificar"
    };

    /// <summary>
    /// Texto pie para el asistente: lo que permite saber POR QUÉ un balance no
    /// cuadra. Casi siempre es una cuenta con el agrupador que no es o un MAYOR con saldo
    /// propio, que se arregla llevándolo a una subcuenta.
    /// </summary>
    public static string Diagnostico(BalanceGeneral? b)
    {
        if (b is null) return "Sin balance.";
        if (!b.Emite)
        {
            // Ninguna cuenta entró al balance: si hubo cuentas fuera, se dicen los
            // motivos en vez de decir que no hubo saldo.
            if (b.Problemas.Count != 0)
                return "Ninguna cuenta entró al balance. Motivos:\n    " +
                    string.Join("\n    ", b.Problemas.Take(10)
                        .Select(p => $"{p.Cuenta}: {p.Motivo}"))
                    + (b.Problemas.Count > 10 ? $"\n    …y {b.Problemas.Count - 10} más." : "");
            return "No hay cuentas de balance con saldo en el periodo.";
        }
        var text = b.Cuadra
            ? "El balance cuadra: Activo = Pasivo + Capital."
            : $"El balance NO cuadra: activo {M(b.Activo)} contra pasivo + capital + " +
              $"utilidad {M(b.PasivoMasCapital)} (diferencia {M(b.Diferencia)}). " +
              "Casi siempre es una cuenta con el código agrupador equivocado o una de mayor con saldo propio.";
        // Lo más accionable es qué cuentas quedaron fuera: con esto se señala el saldo
        // de una sola cuenta antes de sospechar de las demás.
        if (b.Problemas.Count > 0)
            text += $" Además, {b.Problemas.Count} cuenta(s) quedaron FUERA del estado: " +
                    string.Join("; ", b.Problemas.Take(5)
                        .Select(p => $"{p.Cuenta} — {p.Motivo}"));
        return text;
    }

    /// <summary>
    /// Invariant culture keeps the separators fixed: 1234.5 shows as "1,234.50" whatever the
    /// server's locale.
    /// </summary>
    static string M(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}

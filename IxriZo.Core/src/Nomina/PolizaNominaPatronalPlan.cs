namespace IxriZo.Core.Nomina;

/// <summary>
/// Póliza contable del devengo patronal de la nómina (IMSS, SAR, INFONAVIT, ISN, provisión de
/// aguinaldo / vacaciones / prima). Se asienta <b>una sola vez por periodo</b>: los recibos
/// se capturan de uno en uno, pero el devengo es del periodo.
/// </summary>
public static class PolizaNominaPatronalPlan
{
    public const string RolImssGasto = "NOMINA_IMSS_PATRONAL";
    public const string RolImssPorPagar = "NOMINA_IMSS_POR_PAGAR";
    public const string RolSarGasto = "NOMINA_SAR";
    public const string RolSarPorPagar = "NOMINA_SAR_POR_PAGAR";
    public const string RolInfonavitGasto = "NOMINA_INFONAVIT";
    public const string RolInfonavitPorPagar = "NOMINA_INFONAVIT_POR_PAGAR";
    public const string RolIsnGasto = "NOMINA_ISN";
    public const string RolIsnPorPagar = "NOMINA_ISN_POR_PAGAR";
    public const string RolAguinaldoGasto = "NOMINA_AGUINALDO";
    public const string RolAguinaldoProvision = "NOMINA_PROVISION_AGUINALDO";
    public const string RolVacacionesGasto = "NOMINA_VACACIONES";
    public const string RolVacacionesProvision = "NOMINA_PROVISION_VACACIONES";
    public const string RolPrimaGasto = "NOMINA_PRIMA_VACACIONAL";
    public const string RolPrimaProvision = "NOMINA_PROVISION_PRIMA_VACACIONAL";

    /// <summary>
    /// Order mirrors the account pairs (expense, then payable or provision) used by the entry
    /// builder; callers can list every role an account catalog must cover.
    /// </summary>
    public static IReadOnlyList<string> Roles { get; } =
    [
        RolImssGasto, RolImssPorPagar, RolSarGasto, RolSarPorPagar, RolInfonavitGasto,
        RolInfonavitPorPagar, RolIsnGasto, RolIsnPorPagar, RolAguinaldoGasto,
        RolAguinaldoProvision, RolVacacionesGasto, RolVacacionesProvision,
        RolPrimaGasto, RolPrimaProvision,
    ];

    public const string ConceptoImss = "Cuotas patronales al IMSS";
    public const string ConceptoSar = "Aportaciones patronales al SAR (retiro, cesantía y vejez)";
    public const string ConceptoInfonavit = "Aportación patronal al INFONAVIT";
    public const string ConceptoIsn = "Impuesto estatal sobre nóminas";
    public const string ConceptoAguinaldo = "Provisión de aguinaldo";
    public const string ConceptoVacaciones = "Provisión de vacaciones";
    public const string ConceptoPrima = "Provisión de prima vacacional";
    public const string ConceptoAplicaAguinaldo = "Aguinaldo pagado contra su provisión";
    public const string ConceptoAplicaVacaciones = "Vacaciones gozadas contra su provisión";
    public const string ConceptoAplicaPrima = "Prima vacacional pagada contra su provisión";

    /// <summary>
    /// Días de vacaciones que el trabajador <b>tiene derecho a gozar</b> por su antigüedad
    /// cumplida al cierre del periodo.
    /// </summary>
    public static int DiasVacacionesDelAnio(DateTime fechaIngreso, DateTime fechaFin)
    {
        // Completed years at period end plus one picks the row for the year now being worked, so a
        // hire of eight months gets the first-year entitlement (12 days), not zero.
        int antigüedad = FiniquitoCalculo.CalcularAntiguedad(fechaIngreso, fechaFin).AniosCompletos;
        return PrimaVacacionalCalculo.DiasVacaciones(antigüedad + 1); // tabla: el año EN CURSO
    }

    /// <summary>
    /// Provisiones de un periodo a partir del salario <b>diario</b>:
    /// días devengados × salario ÷ 365 × días de prestación del año. Aguinaldo es prestación
    /// continua (365 días); vacaciones y prima se devengan en proporción a la antigüedad.
    /// </summary>
    public static ProvisionesNomina Provisiones(
        decimal salarioDiario, int diasDevengados, int diasVacacionesAnio,
        int diasAguinaldo, decimal pctPrimaVacacional)
    {
        // Zero or negative salary or days yields an all-zero provision, which later produces no
        // entry lines rather than an error.
        if (salarioDiario <= 0m || diasDevengados <= 0)
            return default;

        decimal baseDevengo = salarioDiario * diasDevengados;
        // Example: daily salary 500, 15 days accrued, 12 vacation days: 7,500 × 12 ÷ 365 = 246.58.
        decimal vacaciones = R(baseDevengo * Math.Max(0, diasVacacionesAnio) / 365m);
        // Premium reuses the unrounded vacation base before applying the percentage, so it is not
        // a percentage of the rounded vacation figure: 7,500 × 12 ÷ 365 × 25 ÷ 100 = 61.64.
        return new ProvisionesNomina(
            R(baseDevengo * Math.Max(0, diasAguinaldo) / 365m),
            vacaciones,
            R(baseDevengo * Math.Max(0, diasVacacionesAnio) / 365m * Math.Max(0m, pctPrimaVacacional) / 100m));
    }

    /// <summary>Lo pagado se cobra contra la provisión, <b>sin exceder el saldo</b>.</summary>
    public static ProvisionesNomina Aplicar(ProvisionesNomina pagado, ProvisionesNomina saldo)
    {
        // Negative payments and negative balances both count as zero, so the applied amount is
        // never negative and never exceeds what was provisioned.
        static decimal M(decimal p, decimal s) => R(Math.Min(Math.Max(0m, p), Math.Max(0m, s)));
        return new ProvisionesNomina(
            M(pagado.Aguinaldo, saldo.Aguinaldo),
            M(pagado.Vacaciones, saldo.Vacaciones),
            M(pagado.PrimaVacacional, saldo.PrimaVacacional));
    }

    /// <summary>Lo pagado de aguinaldo, vacaciones y prima a partir de los recibos.</summary>
    public static ProvisionesNomina Pagado(IEnumerable<ReciboPatronal> recibos)
    {
        // Null receipts give an all-zero total; vacations paid combine days taken at the daily
        // salary with any separately paid amount.
        var p = default(ProvisionesNomina);
        foreach (var r in recibos ?? Enumerable.Empty<ReciboPatronal>())
            p += new ProvisionesNomina(
                r.AguinaldoPagado,
                R(Math.Max(0, r.DiasVacacionesGozadas) * Math.Max(0m, r.SalarioDiario) + Math.Max(0m, r.VacacionesPagadas)),
                r.PrimaVacacionalPagada);
        return p;
    }

    /// <summary>
    /// Construye el plan de la póliza del periodo a partir de los recibos ya capturados.
    /// Si falta algo, devuelve el motivo y una póliza vacía: <b>nunca</b> una póliza a medias.
    /// </summary>
    public static PlanNominaPatronal Construir(
        IEnumerable<ReciboPatronal> recibos, ParametrosNominaPatronal p, CuentasNominaPatronal c)
    {
        // Every failure goes through Falla so the caller always gets an empty, balanced entry with
        // the reason, never a partial one.
        if (p == null)
            return Falla("No se recibieron los parámetros del periodo.");
        if (c == null)
            return Falla("No se recibieron las cuentas.");

        var lista = (recibos ?? Enumerable.Empty<ReciboPatronal>()).ToList();
        if (lista.Count == 0)
            return Falla("El periodo no tiene recibos.");

        // ── Lo que se devenga, recibo por recibo (aquí corre la validación) ──
        var cuotas = default(CuotasPatronales);
        var provisiones = default(ProvisionesNomina);
        // Rounding each receipt's tax before summing makes the total match the per-receipt
        // figures, which can differ by cents from rounding the grand total.
        decimal isn = 0m; // ISN redondeado recibo por recibo
        // UMA y salario mínimo general: los TOPES de las cuotas. Solo se exigen si entra el IMSS:
        // en el extraordinario un recibo sin cotización (gratificación) no necesita ni una ni otra.
        if (!p.Extraordinario
            || lista.Any(r => r.PagaSueldo && r.DiasCotizados > 0))
        {
            // These checks come before the loop because every contribution calculation uses both
            // caps.
            if (p.Uma <= 0m)
                return Falla("Falta la UMA vigente: captúrela en Nóminas → Tablas fiscales.");
            if (p.SalarioMinimo <= 0m)
                return Falla("Falta el salario mínimo general: captúrelo en Nóminas → Tablas fiscales.");
        }

        foreach (var r in lista)
        {
            // A receipt with no tax base needs no rate; the rate is demanded only where it would
            // be used.
            if (r.BaseIsn > 0)
            {
                if (r.TasaIsnPct is not { } ts)
                    return Falla($"Falta la tasa del impuesto sobre nóminas de {r.Empleado}: captúrela en Nóminas → Reportes de nómina → «Cuentas...» (la de la empresa) o en su registro patronal.");
                isn += R(r.BaseIsn * ts / 100m);
            }

            // Contribution days depend on whether the run is extraordinary, whether salary is
            // paid, and unpaid and sick days; zero skips social security entirely for the receipt.
            int dias = ImssCalculo.DiasCotizadosRecibo(p.Extraordinario, r.PagaSueldo, r.DiasPeriodo, r.DiasNoPagados, r.DiasIncapacidad);
            if (dias > 0)
            {
                if (r.SbcDiario <= 0m)
                    return Falla($"{r.Empleado} no tiene salario base de cotización: captúrelo en su ficha de empleado.");
                if (r.PrimaRiesgoPct is not { } prima)
                    return Falla($"Falta la prima de riesgo de trabajo de {r.Empleado}: captúrela en Nóminas → Reportes de nómina → «Cuentas...» (la de la empresa) o en su registro patronal.");
                cuotas += CuotasPatronalesCalculo.Calcular(r.SbcDiario, p.Uma, dias, prima, p.FechaFin.Year,
                    p.SalarioMinimo);
            }

            // Extraordinary runs accrue no bonus, vacation or premium provisions; only regular pay
            // with accrued days and salary does.
            if (!p.Extraordinario && r.DiasDevengados > 0 && r.SalarioDiario > 0m)
            {
                if (r.FechaIngreso is not { } ingreso)
                    return Falla($"{r.Empleado} no tiene fecha de ingreso: sin ella no se sabe cuántos días de vacaciones devenga. Captúrela en su ficha de empleado.");
                provisiones += Provisiones(
                    r.SalarioDiario, r.DiasDevengados,
                    DiasVacacionesDelAnio(ingreso, p.FechaFin),
                    p.DiasAguinaldo, p.PctPrimaVacacional);
            }
        }

        // ── Del devengo a las cuentas (cargo al gasto, abono al pasivo) ──
        var partidas = new List<PartidaPolizaNomina>();
        var faltan = new List<string>();
        // Each nonzero amount becomes a debit to expense and an equal credit to the liability, so
        // the entry stays balanced by construction.
        void Agregar(decimal monto, string gasto, string rolGasto, string pasivo, string rolPasivo, string concepto)
        {
            monto = R(monto);
            // Zero amounts add no lines and no missing-account complaints, so an unused role needs
            // no account.
            if (monto == 0m)
                return;
            // Missing accounts are collected rather than returned at once, so one message lists
            // every role still lacking an account.
            if (string.IsNullOrWhiteSpace(gasto)) faltan.Add(rolGasto);
            if (string.IsNullOrWhiteSpace(pasivo)) faltan.Add(rolPasivo);
            partidas.Add(new PartidaPolizaNomina((gasto ?? "").Trim(), concepto, monto, 0m));
            partidas.Add(new PartidaPolizaNomina((pasivo ?? "").Trim(), concepto, 0m, monto));
        }

        Agregar(cuotas.Imss, c.ImssGasto, RolImssGasto, c.ImssPorPagar, RolImssPorPagar, ConceptoImss);
        Agregar(cuotas.Sar, c.SarGasto, RolSarGasto, c.SarPorPagar, RolSarPorPagar, ConceptoSar);
        Agregar(cuotas.Infonavit, c.InfonavitGasto, RolInfonavitGasto, c.InfonavitPorPagar, RolInfonavitPorPagar, ConceptoInfonavit);
        Agregar(isn, c.IsnGasto, RolIsnGasto, c.IsnPorPagar, RolIsnPorPagar, ConceptoIsn);
        Agregar(provisiones.Aguinaldo, c.AguinaldoGasto, RolAguinaldoGasto, c.AguinaldoProvision, RolAguinaldoProvision, ConceptoAguinaldo);
        Agregar(provisiones.Vacaciones, c.VacacionesGasto, RolVacacionesGasto, c.VacacionesProvision, RolVacacionesProvision, ConceptoVacaciones);
        Agregar(provisiones.PrimaVacacional, c.PrimaVacacionalGasto, RolPrimaGasto, c.PrimaVacacionalProvision, RolPrimaProvision, ConceptoPrima);

        // Checked only after all lines are built so the message names every missing role; Distinct
        // drops repeats when one role is needed twice.
        if (faltan.Count > 0)
            return Falla("Faltan cuentas en el catálogo para los roles "
                         + string.Join(", ", faltan.Distinct())
                         + ": captúrelas (Sembrar catálogo base… las crea) y vuelva a generar la póliza.");
        // Reached when every amount rounded to zero; no empty entry is posted.
        if (partidas.Count == 0)
            return Falla("El periodo no devenga cuotas, impuesto ni provisiones: no hay nada que asentar.");

        decimal cargo = R(partidas.Sum(x => x.Cargo));
        decimal abono = R(partidas.Sum(x => x.Abono));
        return new PlanNominaPatronal(
            new PolizaNomina(partidas, cargo, abono),
            "",
            cuotas,
            R(isn),
            provisiones);
    }

    // ────────────────────────────── parseo de la UI ──────────────────────────────

    /// <summary>
    /// Las claves de los empleados marcados en la grilla, en <b>3 posiciones con ceros a la
    /// izquierda</b> (el «001» con el que aparecen en pantalla).
    /// </summary>
    public static IReadOnlyList<string> ClavesExcluidas(string texto) =>
        (texto ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0 && x.All(char.IsDigit))
            .Select(x => x.PadLeft(3, '0'))
            .Distinct()
            .ToList();

    /// <summary>Un porcentaje <b>ya tecleado</b> por el usuario; <c>null</c> si no es válido.</summary>
    public static decimal? Porcentaje(string texto) =>
        decimal.TryParse((texto ?? "").Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal v) && v >= 0
            ? v : null;

    static PlanNominaPatronal Falla(string mensaje) =>
        new(new PolizaNomina([], 0m, 0m), mensaje, default(CuotasPatronales), 0m, default);

    /// <summary>
    /// All amounts in this plan round to cents with halves away from zero, e.g. 0.005 becomes 0.01.
    /// </summary>
    static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

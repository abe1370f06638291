namespace IxriZo.Core.Nomina;

/// <summary>
/// Cuentas contables a las que se traduce el recibo de nómina ordinaria.
/// </summary>
/// <param name="SueldosSalarios">Gasto de sueldos y salarios.</param>
/// <param name="IsrPorPagar">Pasivo de ISR retenido.</param>
/// <param name="ImssPorPagar">Pasivo de la cuota obrera del IMSS.</param>
/// <param name="OtrasDeduccionesPorPagar">Pasivo de préstamos, incapacidades y demás deducciones.</param>
/// <param name="AcreedoresDiversos">Cuenta puente del neto a pagar.</param>
public sealed record CuentasNomina(
    string SueldosSalarios,
    string IsrPorPagar,
    string ImssPorPagar,
    string OtrasDeduccionesPorPagar,
    string AcreedoresDiversos);

/// <summary>
/// Una línea de la póliza de nómina: una cuenta con su cargo o su abono.
/// </summary>
public readonly record struct PartidaPolizaNomina(string Cuenta, string Concepto, decimal Cargo, decimal Abono);

/// <summary>
/// Póliza de nómina: sus partidas y los totales de cargos y abonos.
/// </summary>
public sealed record PolizaNomina(
    IReadOnlyList<PartidaPolizaNomina> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos)
{
    /// <summary>Diferencia entre cargos y abonos; en una póliza sana es cero.</summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 2);

    /// <summary>True cuando cargos y abonos coinciden.</summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.01m;
}

/// <summary>
/// Traduce el recibo de nómina ordinaria a su póliza contable.
/// <para>
/// Es deliberadamente puro: recibe los totales ya calculados y las cuentas, y devuelve las partidas;
/// no toca base de datos ni decide nada fiscal.
/// </para>
/// </summary>
public static class NominaPoliza
{
    /// <summary>
    /// Totales del recibo, reducidos a los cinco montos que van a cuentas contables. No se recalculan aquí.
    /// </summary>
    /// <param name="TotalPercepciones">Percepciones brutas del recibo, incluidas las exentas: el devengado.</param>
    /// <param name="Isr">ISR retenido; abona <see cref="CuentasNomina.IsrPorPagar"/>.</param>
    /// <param name="Imss">Cuota obrera del IMSS; abona <see cref="CuentasNomina.ImssPorPagar"/>.</param>
    /// <param name="OtrasDeducciones">Deducciones distintas de ISR e IMSS.</param>
    /// <param name="Neto">Neto a pagar; abona la cuenta puente de acreedores diversos.</param>
    public readonly record struct TotalesRecibo(
        decimal TotalPercepciones,
        decimal Isr,
        decimal Imss,
        decimal OtrasDeducciones,
        decimal Neto);

    /// <summary>
    /// Suma los renglones en los <see cref="TotalesRecibo"/> que pide la póliza. Cada renglón aporta sus
    /// cinco montos, campo por campo; lo que reciba se asume ya filtrado.
    /// </summary>
    /// <param name="renglones">
    /// Un renglón por ítem: (percepciones, isr, imss, otras deducciones, neto).
    /// </param>
    /// <returns>La suma de cada uno de los cinco montos.</returns>
    public static TotalesRecibo Acumular(
        IEnumerable<(decimal percepciones, decimal isr, decimal imss, decimal otras, decimal neto)> renglones)
    {
        decimal percepciones = 0m, isr = 0m, imss = 0m, otras = 0m, neto = 0m;
        // Null or missing rows are not filtered out. Each field is added as it comes, negatives
        // included, so an empty sequence gives all five totals as zero.
        foreach (var r in renglones)
        {
            percepciones += r.percepciones;
            isr += r.isr;
            imss += r.imss;
            otras += r.otras;
            neto += r.neto;
        }
        return new TotalesRecibo(percepciones, isr, imss, otras, neto);
    }

    /// <summary>
    /// Construye la póliza de nómina: devengado del período, retenciones y neto.
    /// </summary>
    /// <param name="aplicado">
    /// Parte del devengado que se paga o goza contra provisiones ya acumuladas: aguinaldo, vacaciones
    /// y prima vacacional. Se aplica contra sus cuentas de provisión de <paramref name="patronal"/> y el
    /// remanente contra <see cref="CuentasNomina.SueldosSalarios"/>.
    /// </param>
    /// <param name="patronal">
    /// Cuentas de provisión del patrón (<see cref="CuentasNominaPatronal"/>). Con
    /// <see langword="null"/> no se aplica nada contra provisiones y todo el devengado va a sueldos.
    /// </param>
    public static PolizaNomina Construir(TotalesRecibo totales, CuentasNomina cuentas, ProvisionesNomina aplicado = default, CuentasNominaPatronal? patronal = null)
    {
        // A null accounts record fails here, before any line is built.
        if (cuentas == null) throw new ArgumentNullException(nameof(cuentas));

        // Each amount is rounded before it is posted. If the totals came from an unrounded
        // receipt, the separately rounded parts can differ from the rounded net by a cent, and
        // Descuadre reports that difference.
        decimal percepciones = Math.Round(totales.TotalPercepciones, 2);
        decimal isr = Math.Round(totales.Isr, 2);
        decimal imss = Math.Round(totales.Imss, 2);
        decimal otras = Math.Round(totales.OtrasDeducciones, 2);
        decimal neto = Math.Round(totales.Neto, 2);

        var partidas = new List<PartidaPolizaNomina>();
        var aplicaciones = new List<PartidaPolizaNomina>();

        // El devengado del período parte en dos: lo que se paga o goza contra su provisión
        // (aguinaldo, vacaciones, prima vacacional) y el remanente, que sí es gasto del período.
        // La aplicación se topa contra el devengado total: el remanente no puede ser negativo.
        if (patronal is not null && percepciones > 0m)
        {
            Aplica(aplicado.Aguinaldo, patronal.AguinaldoProvision, "Aguinaldo pagado contra su provisión", aplicaciones);
            Aplica(aplicado.Vacaciones, patronal.VacacionesProvision, "Vacaciones gozadas contra su provisión", aplicaciones);
            Aplica(aplicado.PrimaVacacional, patronal.PrimaVacacionalProvision, "Prima vacacional pagada contra su provisión", aplicaciones);

            // Ninguna aplicación puede exceder el devengado: el sobrante se recorta de la última
            // hacia la primera.
            decimal sobrante = aplicaciones.Sum(a => a.Cargo) - percepciones;
            // Trimming runs from the last application to the first, so prima vacacional gives way
            // before vacaciones and vacaciones before aguinaldo. For example, with 1000 accrued
            // and applications of 600, 300 and 200, the surplus is 100 and only prima drops, to
            // 100.
            for (int i = aplicaciones.Count - 1; i >= 0 && sobrante > 0m; i--)
            {
                decimal recorta = Math.Min(sobrante, aplicaciones[i].Cargo);
                aplicaciones[i] = aplicaciones[i] with { Cargo = aplicaciones[i].Cargo - recorta };
                sobrante -= recorta;
            }
            // An application trimmed to zero is removed so that no empty line reaches the entry.
            aplicaciones.RemoveAll(a => a.Cargo == 0m);
        }

        // Without provisions the remainder equals the accrued amount. After the trimming above it
        // is never negative when provisions apply.
        decimal remanente = percepciones - aplicaciones.Sum(a => a.Cargo);
        // Zero lines are left out. The balance check still holds because every amount that is
        // added has already been rounded to two decimals.
        if (remanente != 0m)
            partidas.Add(new PartidaPolizaNomina(cuentas.SueldosSalarios, "Nómina del período (devengado)", remanente, 0m));
        // The salary expense line goes first, then the provision applications, then the credits.
        // Together they make up the whole debit side, which equals the rounded accrued amount.
        partidas.AddRange(aplicaciones);
        if (isr != 0m)
            partidas.Add(new PartidaPolizaNomina(cuentas.IsrPorPagar, "ISR retenido", 0m, isr));
        if (imss != 0m)
            partidas.Add(new PartidaPolizaNomina(cuentas.ImssPorPagar, "IMSS cuota obrera", 0m, imss));
        if (otras != 0m)
            partidas.Add(new PartidaPolizaNomina(cuentas.OtrasDeduccionesPorPagar, "Otras deducciones", 0m, otras));
        if (neto != 0m)
            partidas.Add(new PartidaPolizaNomina(cuentas.AcreedoresDiversos, "Neto a pagar", 0m, neto));

        decimal sumaCargos = Math.Round(partidas.Sum(p => p.Cargo), 2);
        decimal sumaAbonos = Math.Round(partidas.Sum(p => p.Abono), 2);

        return new PolizaNomina(partidas, sumaCargos, sumaAbonos);
    }

    /// <summary>
    /// Acumula una aplicación contra una provisión. Valor cero o negativo se ignora.
    /// </summary>
    /// <param name="cuenta">Cuenta de la provisión correspondiente. Cadena vacía omite la partida.</param>
    /// <param name="concepto">Concepto con el que queda la partida generada.</param>
    /// <param name="aplicados">Lista donde se acumulan las aplicaciones.</param>
    private static void Aplica(decimal monto, string cuenta, string concepto, List<PartidaPolizaNomina> aplicados)
    {
        // A negative amount becomes zero and is then skipped. The amount is rounded to two
        // decimals so that it matches the rounded accrued amount it is trimmed against.
        monto = Math.Round(Math.Max(0m, monto), 2);
        // A blank provision account leaves that concept out entirely, and its amount then falls
        // into the salaries remainder.
        if (monto == 0m || string.IsNullOrWhiteSpace(cuenta)) return;

        aplicados.Add(new PartidaPolizaNomina(cuenta.Trim(), concepto, monto, 0m));
    }
}

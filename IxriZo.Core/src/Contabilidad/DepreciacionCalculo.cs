using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

public static class DepreciacionCalculo
{
    public const decimal Tolerancia = 0.005m;

    /// <summary>
    /// Meses COMPLETOS de uso al cierre del mes (<paramref name="ejercicio"/>,
    /// <paramref name="mes"/>). Si se adquirió en ese mismo mes, es CERO:
    /// LISR art. 35 último párrafo cuenta el mes entero, así que la
    /// depreciación arranca al mes SIGUIENTE.
    /// </summary>
    public static int MesesDeUso(DateTime adquisicion, int ejercicio, int mes)
    {
        int adq = adquisicion.Year * 12 + adquisicion.Month;
        int fin = ejercicio * 12 + mes;
        return fin - adq;
    }

    /// <summary>
    /// Mes de corte por baja/venta: a partir de él ya no se deprecia. null si el
    /// activo sigue en uso o no tiene fecha de baja (sin fecha, no deja de depreciar — no se adivina).
    /// </summary>
    private static int? MesDeCorte(ActivoFijo a) =>
        a.Estado == EstadoActivo.EnUso || a.FechaBaja == null ? null
        : a.FechaBaja.Value.Year * 12 + a.FechaBaja.Value.Month;

    /// <summary>
    /// La depreciación contable de un mes — el asiento de gasto contra
    /// depreciación acumulada.
    ///
    /// Cuota mensual CONSTANTE: MOI / meses de vida útil, redondeada al
    /// centavo.
    ///
    /// Última mensualidad: se AJUSTA a lo que falta para llegar al MOI — porque
    /// la cuota redondeada no suma el MOI al centavo. El acumulado nunca pasa el MOI.
    ///
    /// Deja de depreciar desde el mes de la VENTA o BAJA.
    /// </summary>
    public static DepreciacionMensual Contable(ActivoFijo a, TipoBien t, int ejercicio, int mes)
    {
        if (a == null || t == null)
            return new DepreciacionMensual(a?.IdActivo ?? 0, 0m, 0, 0m,
                "No se indicó el activo o su tipo de bien.");

        // The prior accumulation is rounded to cents first so that the remainder and the closing
        // total are computed from the same cent value.
        decimal previa = Math.Round(a.DepreciacionAcumuladaPrevia, 2, MidpointRounding.AwayFromZero);

        if (!t.Deprecia)
            return new DepreciacionMensual(a.IdActivo, 0m, 0, previa,
                $"«{t.Nombre}» NO se deprecia. El caso típico es el TERRENO: no es activo fijo depreciable, " +
                "así que depreciarlo generaría un gasto que la autoridad no reconoce — y el asiento estaría bien formado, " +
                "así que la balanza cuadraría igual.");

        if (a.Moi <= 0m)
            return new DepreciacionMensual(a.IdActivo, 0m, 0, previa,
                "El Monto Original de la Inversión es cero o negativo: no hay nada que depreciar. " +
                "Captúrelo sin IVA (el IVA es acreditable y no es parte del costo del bien).");

        if (t.MesesVidaUtil <= 0)
            return new DepreciacionMensual(a.IdActivo, 0m, 0, previa,
                $"El tipo de bien «{t.Nombre}» no tiene vida útil capturada, así que no se puede repartir el costo en el tiempo. " +
                "La vida útil CONTABLE es la que la empresa le reconoce al bien, y no tiene que coincidir con el porcentaje de la ley.");

        // Months are counted as year*12+month differences, so the day of the month is ignored.
        // Example: bought 31/01/2024, then 02/2024 gives 1 month of use.
        int completos = MesesDeUso(a.FechaAdquisicion, ejercicio, mes);
        if (completos <= 0)
            return new DepreciacionMensual(a.IdActivo, 0m, completos, previa,
                $"Todavía no deprecia: se adquirió el {a.FechaAdquisicion:dd/MM/yyyy} y la " +
                "depreciación empieza al mes SIGUIENTE, porque la ley cuenta meses COMPLETOS de uso — " +
                "el bien comprado a media semana no estuvo en uso todo ese mes.");

        int? corte = MesDeCorte(a);
        // The cutoff month itself is excluded. A sale in March means March and later depreciate
        // nothing.
        if (corte.HasValue && ejercicio * 12 + mes >= corte.Value)
            return new DepreciacionMensual(a.IdActivo, 0m, completos, previa,
                $"{(a.Estado == EstadoActivo.Vendido ? "VENDIDO" : "Dado de BAJA")} el {a.FechaBaja:dd/MM/yyyy}: " +
                $"deja de depreciar desde ese mes. Lo que ya no está no " +
                $"se gasta — seguir depreciándolo dejaría un gasto mensual de algo que no existe.");

        decimal cuota = Math.Round(a.Moi / t.MesesVidaUtil, 2, MidpointRounding.AwayFromZero);
        // The remainder is measured from the prior accumulation, not from months elapsed, so an
        // asset brought in partly depreciated still stops exactly at cost.
        decimal porDepreciar = Math.Round(a.Moi - previa, 2, MidpointRounding.AwayFromZero);
        if (porDepreciar <= 0m)
            return new DepreciacionMensual(a.IdActivo, 0m, completos, previa,
                $"Ya está totalmente depreciado: el acumulado ({previa:N2}) llegó a su MOI " +
                $"({a.Moi:N2}) y el acumulado NUNCA lo pasa. Sin ese tope, el activo quedaría con " +
                "valor neto NEGATIVO en el balance — un bien que vale menos que nada— y cada " +
                "asiento mensual seguiría estando bien formado.");

        // The last month is either the end of useful life or the first month the remaining balance
        // is below the quota. Example: cost 1,000.00 over 3 months gives a quota of 333.33; in
        // month 3 the remainder is 333.34 and that full remainder is charged, so the accumulated
        // total lands exactly on cost.
        bool ultimo = completos >= t.MesesVidaUtil || porDepreciar < cuota;
        decimal importe = ultimo ? porDepreciar : cuota;
        decimal acumulada = Math.Round(previa + importe, 2, MidpointRounding.AwayFromZero);

        string motivo =
            $"{importe:N2} del mes {mes:00}/{ejercicio} ({completos} mes(es) de uso " +
            $"de {t.MesesVidaUtil}). Acumulado {acumulada:N2} de {a.Moi:N2}.";
        if (ultimo)
            motivo += " ÚLTIMO mes: se ajusta a lo que faltaba para llegar al MOI exacto, " +
                      "porque la cuota mensual redondeada no suma el MOI al centavo.";

        return new DepreciacionMensual(a.IdActivo, importe, completos, acumulada, motivo);
    }

    /// <summary>
    /// La depreciación FISCAL: la deducción del CÁLCULO ANUAL del ISR
    /// (LISR arts. 33 a 35). NO es un asiento: asentarla además de la
    /// depreciación contable duplicaría el gasto del ejercicio.
    ///
    /// Cuenta los meses COMPLETOS de uso del ejercicio: ni el de la adquisición
    /// ni el de la baja o venta. Tasa = porcentaje máximo de deducción por año.
    ///
    /// En toda la vida del bien no se deduce más que el MOI: se descuenta lo que
    /// correspondió a los meses de uso de ejercicios anteriores.
    ///
    /// INPC OPCIONAL. Sin los INPC de los dos meses, la deducción es HISTÓRICA y
    /// el factor queda en cero.
    /// </summary>
    public static (decimal Ejercicio, decimal Actualizada, decimal Factor, string Motivo)
        Fiscal(ActivoFijo a, TipoBien t, int ejercicio,
                   IReadOnlyDictionary<(int A, int M), decimal>? inpc = null)
    {
        if (a == null || t == null)
            return (0m, 0m, 0m, "No se indicó el activo o su tipo de bien.");

        if (!t.Deprecia)
            return (0m, 0m, 0m,
                $"«{t.Nombre}» no es activo fijo depreciable. ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");

        if (a.Moi <= 0m)
            return (0m, 0m, 0m,
                $"El MOI es cero o negativo. ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");

        if (t.TasaFiscalAnual <= 0m)
            return (0m, 0m, 0m,
                $"El tipo de bien «{t.Nombre}» no tiene tasa fiscal capturada. Es el por ciento MÁXIMO que la Ley del ISR permite deducir al año (arts. 33 a 35); " +
                "sin él no hay deducción que calcular. ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");

        // El mes de la adquisición no cuenta: deprecia desde el SIGUIENTE.
        int primer = a.FechaAdquisicion.Year == ejercicio ? a.FechaAdquisicion.Month + 1 : 1;

        // Tampoco cuenta el mes de la venta o la baja.
        int? corte = MesDeCorte(a);
        int final = 12;
        if (corte.HasValue)
        {
            int fin = corte.Value - ejercicio * 12;
            // The cutoff is counted from the start of the year. For example, fin=1 means a cutoff
            // in January, leaving final=0 and no months in the year. A cutoff after December
            // (fin>12) keeps all 12 months.
            if (fin <= 0) final = 0;                       // baja en un ejercicio anterior
            else if (fin <= 12) final = fin - 1;
        }
        if (a.FechaAdquisicion.Year > ejercicio) final = 0; // adquirido en uno posterior

        // Example: bought in March of the year and still in use gives primer=4 and final=12, so 9
        // months.
        int meses = Math.Max(0, final - primer + 1);
        if (meses == 0)
            return (0m, 0m, 0m,
                $"No tuvo meses completos de uso en {ejercicio}. ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");

        // The annual amount is rounded before being prorated. Example: cost 10,000.00 at 25 %
        // gives an annual 2,500.00; 9 months gives 1,875.00.
        decimal anual = Math.Round(a.Moi * t.TasaFiscalAnual / 100m, 2, MidpointRounding.AwayFromZero);
        decimal ejercicioFiscal = Math.Round(anual * meses / 12m, 2, MidpointRounding.AwayFromZero);

        // En toda la vida del bien la deducción histórica NO supera el MOI: se
        // descuenta lo que correspondió a los meses de uso de ejercicios anteriores.
        int meses_antes = 0;
        if (a.FechaAdquisicion.Year < ejercicio)
        {
            // Counts months of use before this year, ending at December of the prior year or the
            // month before the cutoff, whichever comes first. Like the current year, the
            // acquisition month is excluded by the subtraction.
            int hasta = (ejercicio - 1) * 12 + 12;
            if (corte.HasValue && corte.Value - 1 < hasta) hasta = corte.Value - 1;
            meses_antes = Math.Max(0, hasta - (a.FechaAdquisicion.Year * 12 + a.FechaAdquisicion.Month));
        }
        decimal previo = Math.Round(anual * meses_antes / 12m, 2, MidpointRounding.AwayFromZero);
        // Caps the prior deduction at cost, so a long history cannot make the remainder negative.
        decimal deducible = Math.Min(a.Moi, previo);
        decimal restante = Math.Round(a.Moi - deducible, 2, MidpointRounding.AwayFromZero);

        decimal parcial = ejercicioFiscal;
        string tope = "";
        if (restante <= 0m)
            return (0m, 0m, 0m,
                $"El MOI de «{a.Descripcion}» ya se dedujo completo en ejercicios anteriores " +
                $"({deducible:N2} de {a.Moi:N2} al {t.TasaFiscalAnual:N2} % anual en {meses_antes} " +
                "mes(es) de uso), así que en este ejercicio ya no hay deducción. ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");
        // Only the historical amount is capped; the inflation adjustment below applies after the
        // cap, so the adjusted figure can exceed the remainder.
        if (parcial > restante)
        {
            tope = $" TOPADA: al {t.TasaFiscalAnual:N2} % anual le tocaban {parcial:N2}, pero del " +
                   $"MOI solo quedaban {restante:N2} por deducir ({deducible:N2} ya deducidos en " +
                   $"{meses_antes} mes(es) de uso previos). En toda la vida del bien no se deduce " +
                   "más que su MOI.";
            parcial = restante;
        }

        // Actualización: factor = INPC del mes medio de los meses de uso del
        // ejercicio entre el INPC del mes de adquisición.
        int medio = meses % 2 == 0 ? primer + meses / 2 - 1 : primer + (meses + 1) / 2 - 2;
        // This is a guard for meses=1 with an odd count, where the formula gives primer-1.
        if (medio < primer) medio = primer;
        decimal factor = 0m;
        string factorTxt;
        if (inpc != null
            && inpc.TryGetValue((ejercicio, medio), out var inpcMedio)
            && inpc.TryGetValue((a.FechaAdquisicion.Year, a.FechaAdquisicion.Month), out var inpcAdq)
            && inpcAdq > 0m)
        {
            // The factor is rounded to 4 decimals before it multiplies the deduction. Example:
            // 110.5/100.0 gives 1.1050.
            factor = Math.Round(inpcMedio / inpcAdq, 4, MidpointRounding.AwayFromZero);
            factorTxt = $"Factor de actualización {factor:N4} (INPC del mes {medio:00}/{ejercicio} entre " +
                        $"el de {a.FechaAdquisicion:MM/yyyy}).";
        }
        else
        {
            factorTxt = "SIN ACTUALIZAR: falta el INPC de alguno de los dos meses. No se inventa un factor — " +
                        "inventarlo sería inventar la deducción. Capture el INPC o presente la deducción histórica y actualícela a mano.";
        }

        // A factor of zero marks that no index was available, so the adjusted amount equals the
        // historical one.
        decimal actualizada = factor > 0m
            ? Math.Round(parcial * factor, 2, MidpointRounding.AwayFromZero)
            : parcial;

        return (parcial, actualizada, factor,
            $"Deducción de {ejercicio}: {parcial:N2} histórica por {meses} mes(es) de uso al " +
            $"{t.TasaFiscalAnual:N2} % anual; actualizada {actualizada:N2}.{tope} {factorTxt}" +
            " ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR. Asentarla además de la depreciación contable duplicaría el gasto del ejercicio, con el asiento bien formado y la balanza cuadrando.");
    }

    /// <summary>
    /// La PÓLIZA del mes: por cada TIPO de bien, un cargo a su cuenta de gasto y
    /// un abono a su depreciación acumulada, con la depreciación contable del mes.
    /// <paramref name="activos"/> lleva cada activo con su tipo. Devuelve el plan
    /// como datos — la escritura real la hace quien lo usa.
    /// </summary>
    // Las cuentas son del catálogo: cada tipo lleva SU depreciación acumulada
    // y su gasto. No hay cuenta por defecto.
    public static PlanPolizaDepreciacion PolizaDelMes(
        IReadOnlyList<(ActivoFijo Activo, TipoBien Tipo)> activos, int ejercicio, int mes)
    {
        var vacias = Array.Empty<PartidaIngreso>();
        if (activos == null || activos.Count == 0)
            return new PlanPolizaDepreciacion(vacias, 0m, 0m,
                Array.Empty<DepreciacionMensual>(),
                "No hay activos fijos capturados, así que no hay depreciación que asentar. Se capturan en Contabilidad → Activos fijos.");

        var renglones = new List<DepreciacionMensual>();
        // Amounts are summed per IdTipo. The first TipoBien instance seen for an id supplies the
        // accounts and name for every later asset of that id.
        var porTipo = new Dictionary<int, (TipoBien Tipo, decimal Importe)>();
        foreach (var (activo, tipo) in activos)
        {
            // Every asset yields a row, including null pairs and those that don't depreciate, so
            // the caller sees a reason for each one.
            var d = Contable(activo, tipo, ejercicio, mes);
            renglones.Add(d);
            if (!d.Deprecia) continue;
            // This dereferences tipo; it is reached only when Deprecia is true, which requires a
            // non-null type.
            porTipo[tipo.IdTipo] = porTipo.TryGetValue(tipo.IdTipo, out var v)
                ? (v.Tipo, v.Importe + d.Importe)
                : (tipo, d.Importe);
        }

        // Un tipo que deprecia SIN sus cuentas: no se asienta a medias y no
        // se inventa una cuenta por defecto.
        var sinCuentas = porTipo.Values
            .Where(v => string.IsNullOrWhiteSpace(v.Tipo.CuentaGasto)
                     || string.IsNullOrWhiteSpace(v.Tipo.CuentaDepreciacionAcumulada))
            .Select(v => v.Tipo.Nombre).ToList();
        // If any depreciating type lacks an account, the whole entry is refused, not just that
        // type, so the books never get a partial month.
        if (sinCuentas.Count > 0)
            return new PlanPolizaDepreciacion(vacias, 0m, 0m, renglones,
                $"No se asienta: falta la cuenta de GASTO o la de DEPRECIACIÓN ACUMULADA de " +
                $"{string.Join(", ", sinCuentas)}. Se capturan en el catálogo de tipos de bien, y cada tipo lleva SU trío de cuentas —activo, " +
                $"depreciación acumulada y gasto— porque con una sola cuenta para todos el balance pierde el desglose.");

        var partidas = new List<PartidaIngreso>();
        // Ordering by IdTipo makes the line order stable between runs for the same data.
        foreach (var (tipo, importe) in porTipo.Values.OrderBy(x => x.Tipo.IdTipo))
        {
            decimal monto = Math.Round(importe, 2, MidpointRounding.AwayFromZero);
            // An amount that rounds to zero gets no lines, since a 0.00 charge/credit pair adds
            // nothing.
            if (monto == 0m) continue;
            partidas.Add(new PartidaIngreso(tipo.CuentaGasto,
                "Depreciación del mes — " + tipo.Nombre, monto, 0m));
            partidas.Add(new PartidaIngreso(tipo.CuentaDepreciacionAcumulada,
                "Depreciación acumulada — " + tipo.Nombre, 0m, monto));
        }

        decimal cargos = Math.Round(partidas.Sum(p => p.Cargo), 2, MidpointRounding.AwayFromZero);
        decimal abonos = Math.Round(partidas.Sum(p => p.Abono), 2, MidpointRounding.AwayFromZero);

        if (partidas.Count == 0)
        {
            // Los porqués concretos ya vienen renglón por renglón; el resumen solo cuenta.
            int totalmenteDepreciados = renglones.Count(d =>
                d.Motivo.Contains("totalmente depreciado"));
            int sinMesesDeUso = renglones.Count(d => d.MesesTranscurridos <= 0);
            // The "all fully depreciated" branch needs at least one such row, so an empty list
            // cannot select it.
            string por = totalmenteDepreciados > 0 && totalmenteDepreciados == renglones.Count
                ? "todos los activos están ya totalmente depreciados"
                : sinMesesDeUso == renglones.Count
                    ? "ningún activo tiene meses completos de uso todavía"
                    : "ningún activo deprecia este mes (dados de baja, sin vida útil capturada o de un tipo que no se deprecia)";
            return new PlanPolizaDepreciacion(vacias, 0m, 0m, renglones,
                $"No hay depreciación en {mes:00}/{ejercicio}: {por}. El detalle de cada activo " +
                "dice por qué, uno por uno.");
        }

        // Última verificación: una póliza descuadrada no se emite.
        if (Math.Abs(cargos - abonos) >= 0.01m)
            return new PlanPolizaDepreciacion(vacias, cargos, abonos, renglones,
                $"El asiento NO cuadra: cargos {cargos:N2} contra abonos {abonos:N2}. No se emite.");

        return new PlanPolizaDepreciacion(partidas, cargos, abonos, renglones,
            $"{partidas.Count} renglón(es) por {cargos:N2}, agrupados por TIPO de bien. Es la " +
            "depreciación CONTABLE del mes; la FISCAL es otro cálculo y no se asienta.");
    }
}

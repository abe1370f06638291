using System;
using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Una captura del corte, vista sólo por lo que afecta al motor: el id (para borrarla),
/// la cantidad ya convertida a la unidad base y si está activa (las deshechas no cuentan).
/// </summary>
public readonly record struct CapturaEscaneo(long IdCaptura, decimal Cantidad, bool Activo, int? IdUbicacion = null);

/// <summary>
/// Lo que <see cref="ConteoEscaneoCalculo.Aplicar"/> decide hacer con un escaneo:
/// la fila de captura a sumar al acumulado del renglón y los indicadores de la operación.
/// Es un valor: el motor no toca la BD ni la red, así que se prueba sin levantar nada.
/// </summary>
public readonly record struct PlanEscaneo(
    EscaneoEstado Estado,
    string? Motivo,
    decimal CantidadEscaneo,
    decimal? AcumuladoAnterior,
    decimal? AcumuladoNuevo,
    bool Sospechoso = false,
    bool Recortado = false,
    bool AnulaCapturas = false)
{
    public bool Aceptado => Estado == EscaneoEstado.Aceptado;
}

/// <summary>
/// Resultado de convertir a unidad base las cantidades que el operador captura
/// en AMBOS campos (entrada y salida) a la vez. La salida siempre va en su unidad;
/// la entrada se multiplica por el factor equivalente del artículo
/// (<c>total = entrada * factor + salida</c>). El motor no toca la BD.
/// </summary>
public readonly record struct PlanCantidadUnidad(
    EscaneoEstado Estado,
    string? Motivo,
    decimal? Total,
    decimal FactorAplicado,
    bool UsoEntrada)
{
    public bool Aceptado => Estado == EscaneoEstado.Aceptado;
}

/// <summary>
/// El MOTOR del conteo por escaneo.
///
/// Un escaneo es un PULSO que suma al acumulado del renglón: por eso este motor habla
/// de DELTA y no de cantidad absoluta. El «acumulado» es lo que ya se contó de ese
/// artículo en el corte, y cada escaneo lo mueve.
///
/// Estas operaciones son PURAS sobre decimales y listas ya leídas: el motor no toca la BD
/// ni la red.
/// </summary>
public static class ConteoEscaneoCalculo
{
    /// <summary>
    /// Escala en que se guardan las cantidades. El acumulado se redondea a ella.
    /// </summary>
    public const int Decimales = 4;

    /// <summary>
    /// Techo por escaneo. Una cantidad por encima de este valor se trata como un error
    /// de teclado y no se suma al acumulado.
    /// </summary>
    public const decimal CantidadMaxima = 1000000m;

    /// <summary>
    /// Cantidad que aporta una captura en unidad base. Si el artículo declara una
    /// <paramref name="cantidadEmbebida"/> positiva, manda ella; si no, la cantidad
    /// capturada se multiplica por <paramref name="factorEquivalente"/> (1 si no es positivo).
    /// </summary>
    public static decimal CantidadEfectiva(decimal cantidadCapturada, decimal factorEquivalente,
        decimal cantidadEmbebida)
    {
        // A positive embedded quantity replaces the captured quantity entirely. For example,
        // captured 3 with factor 6 gives 18, but an embedded 24 gives 24 regardless of what was
        // captured.
        if (cantidadEmbebida > 0m)
            return Redondear(cantidadEmbebida);

        // A zero or negative factor falls back to 1, so the captured quantity passes through
        // unchanged.
        var factor = factorEquivalente > 0m ? factorEquivalente : 1m;
        return Redondear(cantidadCapturada * factor);
    }

    /// <summary>
    /// Aplica un escaneo a un renglón pendiente (<paramref name="acumuladoActual"/> es
    /// <c>null</c> si el renglón aún no tiene captura).
    /// Devuelve el plan de la fila a capturar, o un motivo para no escribir nada.
    /// </summary>
    public static PlanEscaneo Aplicar(decimal? acumuladoActual, decimal cantidadEscaneo,
        decimal existenciaSistema, bool conteoEditable = true)
    {
        // Closed counts return before validation, so the plan carries a zero delta and both
        // accumulated values equal to the input.
        if (!conteoEditable)
            return new PlanEscaneo(EscaneoEstado.ConteoNoEditable,
                "El conteo no está abierto: no admite captura.", 0m, acumuladoActual, acumuladoActual);

        // Negative scans are rejected instead of subtracted. Lowering a count goes through
        // Deshacer or AjustarATotal.
        if (cantidadEscaneo < 0m)
            return new PlanEscaneo(EscaneoEstado.CantidadNegativa,
                "La cantidad contada no puede ser negativa. Para corregir un escaneo use «Deshacer último».",
                cantidadEscaneo, acumuladoActual, acumuladoActual);

        // El tope se comprueba ANTES de redondear, y la aceptada se guarda redondeada.
        if (cantidadEscaneo > CantidadMaxima)
            return new PlanEscaneo(EscaneoEstado.CantidadFueraDeRango,
                $"La cantidad {cantidadEscaneo:N0} excede el máximo por escaneo ({CantidadMaxima:N0}). Verifique el teclado.",
                cantidadEscaneo, acumuladoActual, acumuladoActual);

        // Only the rounded delta is added, so the accumulated value stays on the four-decimal
        // scale. For example, 2.00005 becomes 2.0001.
        var delta = Redondear(cantidadEscaneo);
        var nuevoAcumulado = Redondear((acumuladoActual ?? 0m) + delta);

        // The suspicion check looks at this scan's delta, not the new accumulated value. Several
        // small scans never trigger it.
        return new PlanEscaneo(
            EscaneoEstado.Aceptado, "",
            delta, acumuladoActual, nuevoAcumulado,
            Sospechoso: EsSospechoso(delta, existenciaSistema));
    }

    /// <summary>
    /// Deshace un escaneo concreto: recorre las capturas del renglón, localiza la pedida
    /// y calcula el acumulado que queda sin ella. Si la captura no existe o ya no es
    /// activa, no hace nada.
    /// </summary>
    public static PlanEscaneo Deshacer(decimal? acumuladoActual, IEnumerable<CapturaEscaneo> capturas,
        long idCaptura)
    {
        var suma = 0m;
        // Counts the active captures other than the one being undone. Zero means no other capture
        // remains.
        var idxActiva = 0;
        var encontrada = false;
        var cantidadOriginal = 0m;
        var yaInactiva = false;
        foreach (var c in capturas ?? Array.Empty<CapturaEscaneo>())
        {
            if (c.IdCaptura == idCaptura)
            {
                encontrada = true;
                cantidadOriginal = c.Cantidad;
                yaInactiva = !c.Activo;
                // The target's quantity enters the sum only while it is active. Inactive targets
                // return SinCambio below.
                if (c.Activo)
                    suma += c.Cantidad;
            }
            else if (c.Activo)
            {
                suma += c.Cantidad;
                idxActiva++;
            }
        }

        // A missing id and an already undone capture both leave the accumulated value untouched.
        if (!encontrada)
            return new PlanEscaneo(EscaneoEstado.SinCambio,
                "Ese escaneo ya no existe en la bitácora.", 0m, acumuladoActual, acumuladoActual);
        if (yaInactiva)
            return new PlanEscaneo(EscaneoEstado.SinCambio,
                "Ese escaneo ya se había deshecho.", 0m, acumuladoActual, acumuladoActual);

        // Ninguna de las dos partes puede quedar negativa: si alguna se pasa, se deja en cero
        // y el plan lo marca como recortado.
        var acumuladoNuevo = Redondear((acumuladoActual ?? 0m) - suma);
        var recortado = false;
        if (acumuladoNuevo < 0m)
        {
            acumuladoNuevo = 0m;
            recortado = true;
        }

        // This is the sum of the other active captures. The target's quantity is subtracted back
        // out of the sum.
        var abatir = Redondear(suma - cantidadOriginal);
        if (abatir < 0m)
        {
            abatir = 0m;
            recortado = true;
        }

        // Sin otra captura activa y sin nada restante, el renglón queda sin capturar.
        decimal? resultado = idxActiva != 0 || acumuladoNuevo != 0m
            ? Redondear(acumuladoNuevo + abatir)
            : null;

        // The plan reports the undone capture's original quantity as a positive amount, not as a
        // negative delta.
        return new PlanEscaneo(
            EscaneoEstado.Aceptado, "",
            cantidadOriginal, acumuladoActual, resultado,
            Recortado: recortado);
    }

    /// <summary>
    /// La suma ACTIVA de las capturas del renglón, sin importar la ubicación.
    /// </summary>
    public static decimal TotalActivo(IEnumerable<CapturaEscaneo> capturas)
    {
        var total = 0m;
        foreach (var c in capturas ?? Array.Empty<CapturaEscaneo>())
            if (c.Activo)
                total += c.Cantidad;
        return Redondear(total);
    }

    /// <summary>
    /// ¿Escaneo a ciegas? Por encima de 1000 y más de DIEZ VECES lo que el sistema sabía del
    /// artículo (si el sistema no sabía nada, basta con superar 1000).
    /// </summary>
    public static bool EsSospechoso(decimal cantidad, decimal existenciaSistema)
    {
        // At or below 1000 a scan is never suspicious, whatever the system stock.
        if (cantidad <= 1000m)
            return false;

        // With no positive stock, the threshold is 0, so any scan above 1000 is flagged. With
        // stock 50 the threshold is 500, and 1200 is flagged. With stock 200 it is 2000, and 1200
        // is not.
        var existencia = existenciaSistema > 0m ? existenciaSistema * 10m : 0m;
        return cantidad > existencia;
    }

    /// <summary>
    /// Resuelve la cantidad capturada en AMBOS campos a unidad base. La salida va tal
    /// cual se captura (la salida es la unidad del artículo); la entrada se multiplica
    /// por el factor equivalente que el administrador declaró en la ficha del artículo.
    /// El total es la suma de las dos cantidades ya normalizadas.
    ///
    /// Estados: SinCantidad (ambos en blanco), CantidadNegativa (alguno negativo),
    /// FactorNoDisponible (hay cantidad de entrada pero el artículo no trae el factor, o
    /// la dimensión es la auxiliar), CantidadFueraDeRango (supera el techo), Aceptado.
    /// </summary>
    public static PlanCantidadUnidad ResolverUnidades(
        decimal? cantidadEntrada,
        decimal? cantidadSalida,
        decimal factorEntrada,
        DimensionConteo dimension = DimensionConteo.Base)
    {
        // Both fields being null is the only way to get SinCantidad. Two explicit zeros continue
        // and produce a total of 0.
        if (cantidadEntrada is null && cantidadSalida is null)
            return new PlanCantidadUnidad(
                EscaneoEstado.SinCantidad, "No se capturó ninguna cantidad.",
                null, 1m, false);

        var entrada = cantidadEntrada ?? 0m;
        var salida = cantidadSalida ?? 0m;

        if (entrada < 0m || salida < 0m)
            return new PlanCantidadUnidad(
                EscaneoEstado.CantidadNegativa,
                "La cantidad contada no puede ser negativa. Para corregir use «Deshacer último» o edite el total.",
                null, 1m, false);

        // An entry of zero counts as absent, so the auxiliary and factor checks only apply when
        // something was entered.
        var hayEntrada = entrada != 0m;
        // En la existencia auxiliar la unidad de entrada no aplica: su factor relaciona
        // compra con venta, no con la presentación auxiliar.
        if (hayEntrada && dimension == DimensionConteo.Auxiliar)
            return new PlanCantidadUnidad(
                EscaneoEstado.FactorNoDisponible,
                "La unidad de entrada no aplica a la existencia auxiliar: el factor del artículo relaciona la unidad de compra con la de venta, no con la auxiliar. Capture la cantidad auxiliar tal cual se contó.",
                null, 1m, false);

        // A factor of exactly 1 or less is treated as undeclared. With an entry present it is
        // rejected below rather than used.
        var factor = factorEntrada > 1m ? factorEntrada : 1m;

        if (hayEntrada && factorEntrada <= 1m)
            return new PlanCantidadUnidad(
                EscaneoEstado.FactorNoDisponible,
                "Este artículo no declara cuántas piezas trae su unidad de entrada, así que no se puede convertir. Capture la cantidad en la unidad de salida, o declare el factor en la ficha del artículo.",
                null, 1m, false);

        // Example: entry 2, factor 12, exit 3 gives 2 × 12 + 3 = 27 base units. The ceiling is
        // checked on this combined total, not on each field.
        var total = Redondear(entrada * factor + salida);
        if (total > CantidadMaxima)
            return new PlanCantidadUnidad(
                EscaneoEstado.CantidadFueraDeRango,
                $"La cantidad {total:N0} excede el máximo por captura ({CantidadMaxima:N0}). Verifique el teclado.",
                null, factor, hayEntrada);

        // FactorAplicado is 1 when no entry was used, even if the item declares a larger factor.
        return new PlanCantidadUnidad(
            EscaneoEstado.Aceptado, "",
            total, hayEntrada ? factor : 1m, hayEntrada);
    }

    /// <summary>
    /// Ajusta el TOTAL del renglón a <paramref name="totalDeseado"/> (la vía de la pantalla
    /// del operador cuando lo contado difiere de lo que se acumuló): calcula el delta
    /// contra el acumulado ACTUAL. Un total <c>null</c> deja el renglón sin capturar y anula
    /// sus capturas. El total no puede ser negativo ni superar el máximo.
    /// </summary>
    public static PlanEscaneo AjustarATotal(decimal? acumuladoActual, decimal? totalDeseado,
        decimal existenciaSistema, bool conteoEditable = true)
    {
        if (!conteoEditable)
            return new PlanEscaneo(EscaneoEstado.ConteoNoEditable,
                "El conteo no está abierto: no admite captura.", 0m, acumuladoActual, acumuladoActual);

        // With a null total these lifted comparisons are false, so null passes through to the
        // clearing path.
        if (totalDeseado < 0m)
            return new PlanEscaneo(EscaneoEstado.CantidadNegativa,
                "La cantidad contada no puede ser negativa: no existe una existencia por debajo de cero.",
                0m, acumuladoActual, acumuladoActual);

        if (totalDeseado > CantidadMaxima)
            return new PlanEscaneo(EscaneoEstado.CantidadFueraDeRango,
                $"La cantidad {totalDeseado.Value:N0} excede el máximo ({CantidadMaxima:N0}). Verifique el teclado.",
                0m, acumuladoActual, acumuladoActual);

        // Both sides are compared after rounding, so values that differ only beyond four decimals
        // count as no change.
        var deseado = totalDeseado is null ? null : (decimal?)Redondear(totalDeseado.Value);
        if (deseado is null && acumuladoActual is null)
            return new PlanEscaneo(EscaneoEstado.SinCambio,
                "El renglón ya estaba sin capturar.", 0m, acumuladoActual, acumuladoActual);
        if (deseado is not null && acumuladoActual is not null
            && deseado.Value == Redondear(acumuladoActual.Value))
            return new PlanEscaneo(EscaneoEstado.SinCambio,
                "El renglón ya tenía esa cantidad.", 0m, acumuladoActual, acumuladoActual);

        // Clearing produces a delta equal to minus the current accumulated value and flags all
        // captures for annulment. acumuladoActual is non-null here because the both-null case
        // returned earlier.
        if (deseado is null)
            return new PlanEscaneo(EscaneoEstado.Aceptado, "",
                Redondear(-acumuladoActual!.Value), acumuladoActual, null,
                AnulaCapturas: true);

        // The delta is measured against the current accumulated value. For example, 8 set to 5
        // gives −3.
        var delta = Redondear(deseado.Value - (acumuladoActual ?? 0m));

        // Here suspicion is judged on the desired total, not on the delta.
        return new PlanEscaneo(
            EscaneoEstado.Aceptado, "",
            delta, acumuladoActual, deseado,
            Sospechoso: EsSospechoso(deseado.Value, existenciaSistema));
    }

    /// <summary>
    /// Resumen del renglón por ubicación: total ACTIVO por <c>idUbicacion</c>. Las capturas
    /// SIN ubicación van a un total propio bajo el id <c>null</c>.
    /// Orden: ubicaciones ascendente y, al final, el total sin ubicación.
    /// </summary>
    public static List<(int? IdUbicacion, decimal Total)> ResumenPorUbicacion(
        IEnumerable<CapturaEscaneo> capturas)
    {
        var porUbicacion = new Dictionary<int, decimal>();
        var sinUbicacion = 0m;
        var hayNull = false;

        foreach (var c in capturas ?? Array.Empty<CapturaEscaneo>())
        {
            if (!c.Activo)
                continue;

            if (c.IdUbicacion is int ub)
            {
                // TryGetValue leaves acumulado at 0 for a new location, so the first capture
                // starts the sum.
                porUbicacion.TryGetValue(ub, out var acumulado);
                porUbicacion[ub] = acumulado + c.Cantidad;
            }
            else
            {
                sinUbicacion += c.Cantidad;
                hayNull = true;
            }
        }

        var resumen = new List<(int? IdUbicacion, decimal Total)>(porUbicacion.Count + 1);
        foreach (var ub in new List<int>(porUbicacion.Keys) { })
            resumen.Add((ub, Redondear(porUbicacion[ub])));
        // The forced .Value is only valid because the null location entry is appended after
        // sorting.
        resumen.Sort((a, b) => a.IdUbicacion!.Value.CompareTo(b.IdUbicacion!.Value));
        // The no-location total is added only if some active capture lacked a location, even when
        // its sum is zero.
        if (hayNull)
            resumen.Add((null, Redondear(sinUbicacion)));
        return resumen;
    }

    /// <summary>Total activo SÓLO de las capturas de una ubicación (<c>null</c> =
    /// las sin ubicación).</summary>
    public static decimal TotalDeUbicacion(IEnumerable<CapturaEscaneo> capturas, int? idUbicacion)
    {
        var total = 0m;
        foreach (var c in capturas ?? Array.Empty<CapturaEscaneo>())
            if (c.Activo && c.IdUbicacion == idUbicacion)
                total += c.Cantidad;
        return Redondear(total);
    }

    /// <summary>
    /// Midpoints round away from zero. For example, 0.00005 becomes 0.0001 and −0.00005 becomes
    /// −0.0001.
    /// </summary>
    public static decimal Redondear(decimal valor)
        => Math.Round(valor, Decimales, MidpointRounding.AwayFromZero);
}

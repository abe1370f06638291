using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>Fecha de un asiento al pasarlo a un día (Cierre del periodo).</summary>
public readonly record struct FechaAsientoLibro(
    DateTime Fecha, bool Movida, bool SinDonde, bool EnAjuste, PeriodoContable? Periodo);

/// <summary>
/// La fecha del asiento es la del hecho, no la del día de pasarlo.
/// </summary>
public static class FechaAsientoContable
{
    /// <summary>
    /// Resuelve la fecha de un asiento nuevo.
    /// </summary>
    /// <param name="fechaDelHecho">Fecha del hecho; <c>null</c> si hoy.</param>
    /// <param name="periodos">Los periodos del libro.</param>
    /// <param name="ahora">El reloj.</param>
    public static FechaAsiento Resolver(DateTime? fechaDelHecho, IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        // With no date of the fact, the entry takes the clock's time and is never moved, because
        // today is the fact's date.
        var fecha = fechaDelHecho ?? ahora;
        var lista = (periodos ?? []).ToList();

        var natural = Natural(lista, fecha);

        // Only a given date whose own monthly period exists and is closed is moved; an unknown
        // period leaves the date untouched.
        if (fechaDelHecho is null || natural is null || natural.Estado != EstadoPeriodo.Cerrado)
            return new FechaAsiento(fecha, false, false, natural, null);

        var naturalHoy = Natural(lista, ahora);
        // When today's period is closed too there is nowhere to move it, so the original date
        // stays and SinDonde flags it.
        if (naturalHoy is { Estado: EstadoPeriodo.Cerrado })
            return new FechaAsiento(fecha, false, true, natural, naturalHoy);

        // Moved to the clock's time, not the start of today's period; Movida marks that the
        // concept needs MarcaMovida.
        return new FechaAsiento(ahora, true, false, natural, naturalHoy);
    }

    /// <summary>
    /// El periodo mensual que contiene la fecha, sin el periodo de ajuste.
    /// </summary>
    private static PeriodoContable? Natural(List<PeriodoContable> lista, DateTime fecha) =>
        lista.FirstOrDefault(p => p.Mes <= 12 && p.Contiene(fecha));

    /// <summary>
    /// El periodo de Ajuste de un ejercicio.
    /// </summary>
    public static PeriodoContable? Ajuste(IEnumerable<PeriodoContable> periodos, int ejercicio) =>
        (periodos ?? []).FirstOrDefault(p => p.Ejercicio == ejercicio && p.Mes >= 13);

    /// <summary>
    /// Resuelve la fecha de un asiento nuevo en el Libro diario.
    /// </summary>
    /// <param name="fecha">Fecha capturada en el formulario.</param>
    /// <param name="periodoDeAjuste">El asiento es de ajuste, y su fecha es del cierre.</param>
    /// <param name="periodos">Los periodos del libro.</param>
    /// <param name="ahora">El reloj.</param>
    public static FechaAsientoLibro ResolverLibro(
        DateTime fecha, bool periodoDeAjuste,
        IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        var lista = (periodos ?? []).ToList();

        // The adjustment period is looked up by the year of the captured date; if that year has
        // none, the entry falls back to the normal monthly rule.
        if (periodoDeAjuste && Ajuste(lista, fecha.Year) is { } ajuste)
            return new FechaAsientoLibro(
                fecha, false, ajuste.Estado == EstadoPeriodo.Cerrado, true, ajuste);

        var decidida = Resolver(fecha, lista, ahora);
        return new FechaAsientoLibro(decidida.Fecha, decidida.Movida, decidida.SinDonde, false, decidida.PeriodoDelHecho);
    }

    /// <summary>
    /// La marca del concepto cuando la fecha del asiento no es la del hecho.
    /// </summary>
    public static string MarcaMovida(DateTime fechaDelHecho)
    {
        return " (del " + fechaDelHecho.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ", su periodo estaba cerrado)";
    }

    /// <summary>
    /// El concepto con la marca de una retroactiva, sin pasar del largo.
    /// </summary>
    /// <param name="concepto">Concepto capturado por el usuario.</param>
    /// <param name="fechaDelHecho">Fecha del hecho registrada.</param>
    /// <param name="maximo">Largo máximo del concepto.</param>
    public static string ConceptoConMarca(string? concepto, DateTime fechaDelHecho, int maximo = 200)
    {
        var marca = MarcaMovida(fechaDelHecho);
        var texto = (concepto ?? "").Trim();

        // A zero or negative maximum means no limit.
        if (maximo <= 0)
            return texto + marca;
        // When the mark alone fills the limit, only its last maximo characters are kept and the
        // user's concept is dropped.
        if (marca.Length >= maximo)
            return marca[^maximo..];

        var libre = maximo - marca.Length;
        // Example: maximo 200 with a 45-character mark leaves 155 characters for the trimmed
        // concept.
        if (texto.Length <= libre)
            return texto + marca;

        // no se corta un par sustituto por la mitad
        if (libre > 0 && char.IsHighSurrogate(texto[libre - 1]))
            libre--;

        return texto[..libre] + marca;
    }
}

/*
 * Builds the series of promissory notes for a credit and lists what each note lacks to be valid.
 * Generar rounds the total to cents, splits it into equal parts cut down to the cent, and gives
 * the leftover cents to the last note; each due date steps forward from the first one. Validar
 * works on any single note, and Generar leaves Folio empty.
 */
namespace IxriZo.Core.Pagares;

/// <summary>
/// La serie de pagarés de un crédito (el saldo en parcialidades iguales, los centavos que sobran
/// en la última) y la revisión de los requisitos del art. 170 LGTOC de cada título.
/// </summary>
public static class PagareCalculo
{
    /// <summary>
    /// Un pagaré por parcialidad, sin folio; <paramref name="importeEnLetra"/> escribe cada
    /// importe con letra. Sin saldo no hay pagarés.
    /// </summary>
    public static IReadOnlyList<PagareDocumento> Generar(PagareSolicitud s, Func<decimal, string> importeEnLetra)
    {
        var total = Math.Round(s.ImporteTotal, 2, MidpointRounding.AwayFromZero);
        // A zero or negative total, after rounding, yields an empty list rather than an error.
        if (total <= 0m) return Array.Empty<PagareDocumento>();
        // A count below one is treated as a single note carrying the whole total.
        var n = Math.Max(1, s.NumeroParcialidades);
        // Truncates rather than rounds: for 100.00 in 3 notes, 100/3×100 = 3333.33…, floored to
        // 3333, giving 33.33.
        var parte = Math.Floor(total / n * 100m) / 100m;
        var lista = new List<PagareDocumento>(n);
        for (var i = 1; i <= n; i++)
        {
            // The last note takes total minus the others, so the parts always add up to the total:
            // 100.00 − 2×33.33 = 33.34.
            var importe = i < n ? parte : total - parte * (n - 1);
            // Negative spacing counts as zero, so every note then falls due on the first date;
            // null texts become empty and are trimmed, and a blank currency becomes MXN.
            lista.Add(new PagareDocumento
            {
                Parcialidad = i,
                TotalParcialidades = n,
                FechaSuscripcion = s.FechaSuscripcion,
                LugarSuscripcion = (s.LugarSuscripcion ?? "").Trim(),
                FechaVencimiento = s.PrimerVencimiento.Date.AddDays((i - 1) * (double)Math.Max(0, s.DiasEntreParcialidades)),
                LugarPago = (s.LugarPago ?? "").Trim(),
                Importe = importe,
                ImporteLetra = importeEnLetra(importe) ?? "",
                Moneda = string.IsNullOrWhiteSpace(s.Moneda) ? "MXN" : s.Moneda.Trim().ToUpperInvariant(),
                BeneficiarioNombre = (s.BeneficiarioNombre ?? "").Trim(),
                BeneficiarioRFC = (s.BeneficiarioRFC ?? "").Trim(),
                BeneficiarioDomicilio = (s.BeneficiarioDomicilio ?? "").Trim(),
                SuscriptorNombre = (s.SuscriptorNombre ?? "").Trim(),
                SuscriptorRFC = (s.SuscriptorRFC ?? "").Trim(),
                SuscriptorDomicilio = (s.SuscriptorDomicilio ?? "").Trim(),
                SuscriptorTelefono = (s.SuscriptorTelefono ?? "").Trim(),
                InteresMoratorioPct = s.InteresMoratorioPct,
                NoNegociable = s.NoNegociable,
            });
        }
        return lista;
    }

    /// <summary>Lo que le falta al título para ser pagaré en regla; vacía si está completo.</summary>
    public static IReadOnlyList<string> Validar(PagareDocumento d)
    {
        // Every problem is collected instead of stopping at the first one.
        var faltan = new List<string>();
        if (d.Importe <= 0m) faltan.Add("El importe debe ser mayor que cero.");
        if (string.IsNullOrWhiteSpace(d.ImporteLetra)) faltan.Add("Falta el importe con letra.");
        if (string.IsNullOrWhiteSpace(d.BeneficiarioNombre)) faltan.Add("Falta el nombre del beneficiario.");
        if (string.IsNullOrWhiteSpace(d.SuscriptorNombre)) faltan.Add("Falta el nombre del suscriptor (el cliente que firma).");
        if (string.IsNullOrWhiteSpace(d.LugarSuscripcion)) faltan.Add("Falta el lugar de suscripción.");
        if (string.IsNullOrWhiteSpace(d.LugarPago)) faltan.Add("Falta el lugar de pago.");
        if (d.FechaSuscripcion == default) faltan.Add("Falta la fecha de suscripción.");
        // Dates are compared without their time, so a note due on its signing day passes; the
        // order check is skipped when the due date is unset.
        if (d.FechaVencimiento == default) faltan.Add("Falta la fecha de vencimiento.");
        else if (d.FechaVencimiento.Date < d.FechaSuscripcion.Date) faltan.Add("El vencimiento es anterior a la fecha de suscripción.");
        if (d.TotalParcialidades < 1 || d.Parcialidad < 1 || d.Parcialidad > d.TotalParcialidades)
            faltan.Add("El número de la parcialidad no cuadra con el total de parcialidades.");
        // A null rate passes, because the pattern only matches a value that is present and
        // negative.
        if (d.InteresMoratorioPct is < 0m) faltan.Add("El interés moratorio no puede ser negativo.");
        return faltan;
    }
}

namespace IxriZo.Core.Impresion;

/// <summary>
/// Un pago como se guarda en BD: la forma de pago, el importe, la autorización y la propina.
/// </summary>
public readonly record struct PagoGuardado(
    int IdFormaPago,
    string Forma,
    decimal Monto,
    string Autorizacion,
    bool EsEfectivo,
    decimal Propina = 0m,
    bool PropinaPorForma = false);

/// <summary>
/// Un renglón del bloque de cobro del ticket, ya en orden y listo para imprimirse.
/// </summary>
public readonly record struct RenglonCobro(string Etiqueta, decimal Importe, string Autorizacion, bool EsPropina);

/// <summary>
/// Desglose del bloque de cobro del ticket a partir de los pagos de <c>FormasPago</c>.
/// </summary>
public static class DesglosePagosTicket
{
    /// <summary>
    /// Etiqueta del renglón de propina cuando solo hay una.
    /// </summary>
    public const string EtiquetaPropina = "Propina";

    /// <summary>
    /// Prefijo de los renglones de propina cuando hay varias; va seguido del nombre de la forma.
    /// </summary>
    public const string PrefijoPropinaForma = "Propina · ";

    /// <summary>
    /// Igual que la sobrecarga con función, pero con el nombre del Efectivo ya conocido.
    /// </summary>
    public static IReadOnlyList<RenglonCobro> Armar(
        IReadOnlyList<PagoGuardado> pagos,
        decimal pagado,
        decimal cambio,
        string? nombreEfectivo)
    {
        // The closure captures the name, so the lazy overload reads it only if a cash row is
        // added.
        return Armar(pagos, pagado, cambio, () => nombreEfectivo);
    }

    /// <summary>
    /// Arma los renglones del bloque de cobro a partir de los pagos guardados. El nombre del
    /// renglón de Efectivo se consulta con <paramref name="nombreEfectivo"/> solo si hace falta
    /// agregar ese renglón.
    /// </summary>
    /// <param name="pagos">Pagos en el orden en que se insertaron en <c>FormasPago</c>.</param>
    /// <param name="pagado">Suma de los <c>Pagado</c> (cobro bruto).</param>
    /// <param name="cambio">Cambio devuelto.</param>
    public static IReadOnlyList<RenglonCobro> Armar(
        IReadOnlyList<PagoGuardado> pagos,
        decimal pagado,
        decimal cambio,
        Func<string?> nombreEfectivo)
    {
        var renglones = new List<(string Etiqueta, decimal Importe, string Autorizacion, bool EsEfectivo)>();
        var ordenPropinaForma = new List<int>();
        var nombresPropinaForma = new Dictionary<int, string>();
        var propinasPorForma = new Dictionary<int, decimal>();
        var propinaSinForma = 0m;

        string? efectivoLeido = null;
        // Reads the cash name at most once and caches it. A blank or null name becomes "Efectivo".
        string EtiquetaEfectivo()
        {
            if (efectivoLeido is not null) return efectivoLeido;
            var n = nombreEfectivo?.Invoke();
            return efectivoLeido = string.IsNullOrWhiteSpace(n) ? "Efectivo" : n.Trim();
        }
        void AgregarPropinaForma(int id, string nombre, decimal importe)
        {
            // Zero or negative tips are dropped. The first tip per id fixes its position and name,
            // and later ones only add to the amount.
            if (importe <= 0m) return;
            if (!propinasPorForma.ContainsKey(id))
            {
                ordenPropinaForma.Add(id);
                nombresPropinaForma[id] = nombre;
                propinasPorForma[id] = 0m;
            }
            propinasPorForma[id] += importe;
        }

        foreach (var p in pagos ?? Array.Empty<PagoGuardado>())
        {
            var etiqueta = (p.Forma ?? "").Trim();
            // Payments with a blank form are skipped entirely, including their tip.
            if (etiqueta.Length == 0) continue;

            // La propina con forma se suma al importe del pago y se registra aparte por forma;
            // la propina sin forma se acumula para el efectivo.
            var monto = Math.Max(0m, p.Monto);
            // Negative amounts and tips are clamped to zero before anything is added.
            var propina = Math.Max(0m, p.Propina);
            var importe = monto;
            if (p.PropinaPorForma)
            {
                importe += propina;
                AgregarPropinaForma(p.IdFormaPago, etiqueta, propina);
            }
            else
            {
                propinaSinForma += propina;
            }
            // A payment whose amount plus folded-in tip is zero prints no row, though a tip with
            // form was already recorded.
            if (importe <= 0m) continue;

            var auth = (p.Autorizacion ?? "").Trim();
            renglones.Add((etiqueta, importe, auth, p.EsEfectivo));
        }

        // La propina sin forma se suma al renglón de efectivo (o a uno nuevo) y se registra
        // como propina del efectivo.
        var propinaDesborde = propinaSinForma;
        if (propinaDesborde > 0m)
        {
            // Only the first cash row receives the overflow tip.
            var iEfectivo = renglones.FindIndex(r => r.EsEfectivo);
            if (iEfectivo >= 0)
            {
                renglones[iEfectivo] = (
                    renglones[iEfectivo].Etiqueta,
                    renglones[iEfectivo].Importe + propinaDesborde,
                    renglones[iEfectivo].Autorizacion,
                    renglones[iEfectivo].EsEfectivo);
                // The id is looked up by trimmed label, ordinal. With no matching cash payment it
                // is int.MinValue, so such tips share one id and the first label seen.
                AgregarPropinaForma(IdEfectivoDe(pagos, renglones[iEfectivo].Etiqueta),
                    renglones[iEfectivo].Etiqueta, propinaDesborde);
            }
            else
            {
                var etiq = EtiquetaEfectivo();
                renglones.Add((etiq, propinaDesborde, string.Empty, true));
                AgregarPropinaForma(IdEfectivoDe(pagos, etiq), etiq, propinaDesborde);
            }
        }

        // Si lo pagado cuadra con los renglones más el cambio, el cambio se suma al renglón de
        // efectivo (o a uno nuevo).
        if (renglones.Count > 0 && cambio > 0m)
        {
            var suma = renglones.Sum(r => r.Importe);
            // Change is added only when the gross paid equals the rows plus change within half a
            // cent. For example, paid 500, rows 420 and change 80 match. Otherwise the rows stand
            // as paid.
            if (Math.Abs(pagado - (suma + cambio)) < 0.005m)
            {
                var iEfectivo = renglones.FindIndex(r => r.EsEfectivo);
                if (iEfectivo >= 0)
                    renglones[iEfectivo] = (renglones[iEfectivo].Etiqueta,
                        renglones[iEfectivo].Importe + cambio,
                        renglones[iEfectivo].Autorizacion,
                        renglones[iEfectivo].EsEfectivo);
                else
                    renglones.Add((EtiquetaEfectivo(), cambio, string.Empty, true));
            }
        }

        // Payment rows come first and are never marked as tips. Tip rows follow in first-seen
        // order.
        var resultado = new List<RenglonCobro>(renglones.Count + ordenPropinaForma.Count);
        foreach (var r in renglones)
            resultado.Add(new RenglonCobro(r.Etiqueta, r.Importe, r.Autorizacion, false));

        // Una sola propina se etiqueta sin forma; varias llevan el nombre de su forma.
        if (ordenPropinaForma.Count == 1)
        {
            var id = ordenPropinaForma[0];
            // A single tip id is labelled plain "Propina", even if it came from a named form.
            resultado.Add(new RenglonCobro(EtiquetaPropina, propinasPorForma[id], string.Empty, true));
        }
        else
        {
            foreach (var id in ordenPropinaForma)
                resultado.Add(new RenglonCobro(
                    PrefijoPropinaForma + nombresPropinaForma[id],
                    propinasPorForma[id],
                    string.Empty,
                    true));
        }

        return resultado;
    }

    /// <summary>
    /// Id de pago del efectivo con la etiqueta dada.
    /// </summary>
    private static int IdEfectivoDe(IReadOnlyList<PagoGuardado> pagos, string? forma)
    {
        foreach (var p in pagos ?? Array.Empty<PagoGuardado>())
        {
            if (!p.EsEfectivo) continue;
            if (string.Equals((p.Forma ?? string.Empty).Trim(), forma, StringComparison.Ordinal))
                return p.IdFormaPago;
        }
        // Sentinel for no cash payment with that label.
        return int.MinValue;
    }

    /// <summary>Suma de la propina (renglones marcados), para mostrarla aparte.</summary>
    public static decimal Propina(IReadOnlyList<RenglonCobro> renglones)
    {
        // Only rows flagged as tips are counted. A null list gives 0.
        var suma = 0m;
        foreach (var r in renglones ?? Array.Empty<RenglonCobro>())
            if (r.EsPropina) suma += r.Importe;
        return suma;
    }
}

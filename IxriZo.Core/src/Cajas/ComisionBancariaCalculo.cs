using System.Globalization;

namespace IxriZo.Core.Cajas;

/// <summary>
/// Estimación de las comisiones que cada banco carga al cobro con TARJETA.
///
/// <para><b>Lo que decide.</b> Por cada cobro hecho con una forma que es de
/// tarjeta, cuánto descuenta el banco y cuánto queda limpio:</para>
/// <code>
///   comisión = importe cobrado × tasa(forma, MSI) ÷ 100
///   a recibir del banco = importe cobrado − comisión
/// </code>
///
/// <para><b>Es pura</b>: no toca BD ni UI.</para>
/// </summary>
public static class ComisionBancariaCalculo
{
    /// <summary>Casilla de configuración (sí/no).</summary>
    public const string ClaveConfig = "CORTE_MUESTRA_COMISION_BANCARIA";

    /// <summary>Tope creíble de una tasa de comisión. Un valor mayor casi siempre es un error de captura (`290` en vez de `2.90`).</summary>
    public const decimal TasaMaximaCreible = 100m;

    /// <summary>
    /// Calcula la estimación.
    ///
    /// <para><paramref name="catalogo"/> puede ser NULL o vacío. Cuando no hay
    /// tasa para una forma, la fila aparece en el desglose con su cobrado y un
    /// aviso, y nunca se omite.</para>
    /// </summary>
    public static ComisionBancariaResultado Calcular(
        bool habilitada,
        IEnumerable<CobroConTarjeta> cobros,
        IEnumerable<TasaComisionBancaria>? catalogo,
        DateTime dia)
    {
        if (!habilitada)
        {
            // Disabled gives Habilitada=false and empty lists, so HayQueImprimir is false.
            return Inerte();
        }

        List<CobroConTarjeta> tarjeta = (cobros ?? Enumerable.Empty<CobroConTarjeta>())
            .Where(c => c is not null && c.EsTarjeta)
            .ToList();
        if (tarjeta.Count == 0)
        {
            // Nada que estimar.
            return Inerte(habilitada: true);
        }

        List<TasaComisionBancaria> tabla = (catalogo ?? Enumerable.Empty<TasaComisionBancaria>())
            .Where(t => t is not null)
            .ToList();

        List<string> avisos = new();
        List<ComisionPorForma> porForma = new();
        // Grouping is by trimmed name, ignoring case, not by IdFormaPago; two payment methods with
        // the same name are added together.
        foreach (var lado in tarjeta
            .GroupBy(c => (c.NombreForma ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            decimal importeBruto = 0m;
            decimal devuelto = 0m;
            decimal comision = 0m;
            decimal importeSinTasa = 0m;
            List<string> notas = new();
            string nombre = lado.Select(c => (c.NombreForma ?? string.Empty).Trim()).FirstOrDefault(n => n.Length > 0)
                            ?? "(sin nombre)";
            int idForma = lado.Select(c => c.IdFormaPago).FirstOrDefault(id => id > 0);

            foreach (CobroConTarjeta cobro in lado)
            {
                importeBruto += cobro.Importe;
                devuelto += cobro.Devuelto;
                // A negative plazo is treated as cash (0).
                int plazo = cobro.PlazoMeses < 0 ? 0 : cobro.PlazoMeses;

                var (tasa, aviso) = ResolverTasa(cobro.TasaSnapshot, tabla, cobro.IdFormaPago, plazo, dia, nombre);
                if (aviso is not null && !notas.Contains(aviso)) notas.Add(aviso);

                // A 0% rate also adds to importeSinTasa, so it produces the "left unestimated"
                // note as well as the 0% note.
                if (tasa is null || tasa <= 0m)
                {
                    importeSinTasa += cobro.Importe;
                    continue;
                }
                // Example: 1000 at 2.90 gives 29.00; the sum is only rounded per payment method,
                // at the end.
                comision += cobro.Importe * tasa.Value / 100m;
            }

            // Rounding happens once per payment method, not per payment, so many tiny commissions
            // can add up to a cent.
            comision = Redondear(comision);
            if (comision < 0m) comision = 0m;
            // A group whose charged amounts add up to zero (for example +100 and −100) is left out
            // of the breakdown, along with its notes.
            if (importeBruto == 0m)
            {
                continue;
            }

            if (importeSinTasa > 0m)
            {
                notas.Add($"${importeSinTasa:N2} de esta forma quedaron sin estimar (sin tasa aplicable): " +
                          "la comisión real es MAYOR que la que aparece aquí.");
            }
            // This only applies if some amount did get a rate; if everything was without a rate,
            // only the note above is shown.
            if (comision == 0m && importeSinTasa < importeBruto)
            {
                notas.Add("La comisión de esta forma no llega a un centavo, así que se imprime en cero. " +
                          "Sí hay tasa aplicada.");
            }
            if (devuelto > 0m)
            {
                notas.Add($"Esta forma tuvo ${devuelto:N2} en devoluciones. La estimación NO las descuenta: " +
                          "si el banco reversa la comisión, el depósito será mayor.");
            }

            ComisionPorForma fila = new()
            {
                IdFormaPago = idForma,
                NombreForma = nombre,
                Cobrado = importeBruto,
                Comision = comision,
                NetoEstimado = importeBruto - comision,
                TasaEfectivaPct = importeBruto == 0m ? 0m : Redondear(comision * 100m / importeBruto, 4),
                Notas = notas
            };
            porForma.Add(fila);
            foreach (string n in notas) avisos.Add($"{nombre}: {n}");
        }

        return new ComisionBancariaResultado
        {
            Habilitada = true,
            PorForma = porForma,
            TotalCobrado = porForma.Sum(f => f.Cobrado),
            TotalComision = porForma.Sum(f => f.Comision),
            TotalNetoEstimado = porForma.Sum(f => f.NetoEstimado),
            Avisos = avisos
        };
    }

    /// <summary>
    /// Resuelve la tasa de un cobro: la congelada en el cobro si existe; si no,
    /// la vigente del catálogo para el día. Las tasas negativas o mayores que
    /// <see cref="TasaMaximaCreible"/> se descartan con un aviso.
    /// </summary>
    public static (decimal? Tasa, string? Aviso) ResolverTasa(
        decimal? snapshot, IEnumerable<TasaComisionBancaria>? catalogo,
        int idFormaPago, int plazoMeses, DateTime dia, string nombreForma = "")
    {
        string forma = string.IsNullOrWhiteSpace(nombreForma) ? "esta forma" : nombreForma.Trim();
        int plazo = plazoMeses < 0 ? 0 : plazoMeses;

        // A snapshot rate, even 0 or an invalid one, takes priority over the catalog; the catalog
        // is not consulted.
        if (snapshot.HasValue)
        {
            return Juzgar(snapshot.Value, forma, plazo, "congelada en el cobro");
        }

        TasaComisionBancaria? t = Vigente(catalogo, idFormaPago, plazo, dia);
        if (t is null)
        {
            return (null, $"No hay tasa de comisión capturada para {forma} {DescripcionPlazo(plazo)}, " +
                          "así que no se estimó nada. Captúrela en Catálogos → Comisiones de terminal bancaria.");
        }
        return Juzgar(t.TasaPct, forma, plazo, "del catálogo");
    }

    /// <summary>Sirve para los dos orígenes (snapshot y catálogo): ambos llegan aquí.</summary>
    private static (decimal? Tasa, string? Aviso) Juzgar(decimal tasa, string forma, int plazo, string origen)
    {
        // Each bad rate returns null, so the caller treats it as having no rate; 0% returns 0 with
        // a note.
        if (tasa < 0m)
        {
            return (null, $"La tasa {origen} para {forma} {DescripcionPlazo(plazo)} es negativa " +
                          $"({tasa:N4}%): una comisión no puede DEVOLVER dinero, así que se dejó en cero. " +
                          "Corríjala en el catálogo.");
        }
        if (tasa > TasaMaximaCreible)
        {
            return (null, $"La tasa {origen} para {forma} {DescripcionPlazo(plazo)} es de {tasa:N2}%, " +
                          "mayor que 100%: parece un error de captura (¿se tecleó 290 en vez de 2.90?). " +
                          "Se dejó en cero para no imprimir un depósito negativo. Corríjala en el catálogo.");
        }
        if (tasa == 0m)
        {
            return (0m, $"La tasa {origen} para {forma} {DescripcionPlazo(plazo)} es 0%: no se estimó comisión. " +
                        "Si su banco sí le cobra, capture la tasa del contrato.");
        }
        return (tasa, null);
    }

    /// <summary>
    /// La tasa VIGENTE para una forma+plazo en el día dado.
    ///
    /// <para>Solo cuentan los renglones activos cuyo <paramref name="dia"/> cae
    /// dentro de [VigenteDesde, VigenteHasta]; entre ellos gana el de
    /// VigenteDesde más reciente y, a igualdad, el de mayor
    /// <see cref="TasaComisionBancaria.Id"/>.</para>
    /// </summary>
    public static TasaComisionBancaria? Vigente(
        IEnumerable<TasaComisionBancaria>? catalogo, int idFormaPago, int plazoMeses, DateTime dia)
    {
        // Payment methods without an id (0 or less) never get a rate from the catalog.
        if (catalogo is null || idFormaPago <= 0)
        {
            return null;
        }
        // Only the date part is compared, so a VigenteHasta at any time of a day still covers that
        // whole day.
        DateTime d = dia.Date;
        int plazo = plazoMeses < 0 ? 0 : plazoMeses;

        return catalogo
            .Where(t => t is not null
                     && t.Activo
                     && t.IdFormaPago == idFormaPago
                     && t.PlazoMeses == plazo
                     && (t.VigenteDesde is null || t.VigenteDesde.Value.Date <= d)
                     && (t.VigenteHasta is null || d <= t.VigenteHasta.Value.Date))
            .OrderByDescending(t => t.VigenteDesde ?? DateTime.MinValue)
            .ThenByDescending(t => t.Id)
            .FirstOrDefault();
    }

    /// <summary>Cómo se nombra el plazo en el desglose: sin intereses o de contado.</summary>
    public static string DescripcionPlazo(int plazoMeses)
        => plazoMeses > 0
            ? "a " + plazoMeses.ToString(CultureInfo.InvariantCulture) + " meses sin intereses"
            : "de contado";

    /// <summary>Etiqueta corta para la columna del desglose.</summary>
    public static string EtiquetaPlazo(int plazoMeses)
        => plazoMeses > 0 ? plazoMeses.ToString(CultureInfo.InvariantCulture) + " MSI" : "Contado";

    private static decimal Redondear(decimal v, int decimales = 2)
        => Math.Round(v, decimales, MidpointRounding.AwayFromZero);

    private static ComisionBancariaResultado Inerte(bool habilitada = false) => new()
    {
        Habilitada = habilitada,
        PorForma = Array.Empty<ComisionPorForma>(),
        TotalCobrado = 0m,
        TotalComision = 0m,
        TotalNetoEstimado = 0m,
        Avisos = Array.Empty<string>()
    };
}

using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>
/// El pago de contado que le falta a una compra importada del XML: la compra
/// quedó guardada como pagada pero sin su renglón de pago
/// (<see cref="PagoCompraCfdi"/>).
///
/// Para cada compra decide si se le registra el pago, con la fecha de la
/// compra y su forma de pago, o por qué no se repara desde aquí. También dice
/// qué meses habrá que volver a contabilizar para que salgan las pólizas de
/// esos pagos.
/// </summary>
public static class PagoFaltanteCfdi
{
    /// <summary>
    /// Decide, compra por compra, si su pago hace falta.
    ///
    /// No escribe: devuelve el plan para que la pantalla lo enseñe y la
    /// operadora lo confirme antes de registrar nada.
    /// </summary>
    /// <param name="compras">
    /// Las compras con su forma de pago. Se ordenan por fecha y por número de
    /// compra.
    /// </param>
    /// <param name="fechaInicio">
    /// La fecha de inicio de las pólizas de compras y pagos: sin ella no se
    /// repara ninguna, y las compras anteriores a ella no se tocan.
    /// </param>
    public static Plan Planear(IReadOnlyList<Compra> compras, DateTime? fechaInicio, DateTime ahora)
    {
        // A null list is treated as empty, and the plan then reports that there is nothing to
        // register. Sorting by date first and then by purchase id keeps the order stable when two
        // purchases share the same timestamp.
        var renglones = (compras ?? Array.Empty<Compra>())
            .OrderBy(c => c.Fecha)
            .ThenBy(c => c.IdCompra)
            .Select(c => Decidir(c, fechaInicio, ahora))
            .ToList();

        // Los meses a contabilizar salen de los pagos que sí sacará el plan: si
        // no hay que registrar ninguno, no hay meses que tocar.
        var meses = renglones
            .Where(r => r.Repara && r.FechaPago.HasValue)
            .Select(r => new DateTime(r.FechaPago!.Value.Year, r.FechaPago.Value.Month, 1))
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        // Repara, sinForma and the summary total are all counted over the same rows. The amount
        // shown to the operator therefore matches Plan.Importe.
        var repara   = renglones.Count(r => r.Repara);
        // This only counts the rows that repair, so a refused row never adds to the "sin forma"
        // warning.
        var sinForma = renglones.Count(r => r.Repara && r.SinForma);
        // Compras skipped for lack of a start date or for predating it are left out of this count,
        // because nothing needs reviewing for them. Only the other refusals get the extra sentence
        // in the summary.
        var noVan    = renglones.Count(r => !r.Repara && r.Decision is not (Decision.AnteriorAlInicio or Decision.SinFechaInicio));

        // The summary joins the months as MM/yyyy with invariant culture. For example, payments
        // dated 15/03/2024 and 02/04/2024 give "03/2024, 04/2024".
        var resumen = repara == 0
            ? fechaInicio == null
                ? "No hay pagos que registrar: sin fecha de inicio de las pólizas de compras y pagos, las compras no se contabilizan por documento y estas no dejan Proveedores abierto en la balanza."
                : "No hay pagos que registrar."
            : $"Se registraría el pago de contado de {repara} compra(s) por {N(renglones.Where(r => r.Repara).Sum(r => r.MontoPago))}, " +
              $"cada uno con la fecha de su compra. No mueve el saldo de ningún proveedor ni el estado de cuenta. " +
              $"Después vuelva a correr la contabilización de {string.Join(", ", meses.Select(m => m.ToString("MM/yyyy", CultureInfo.InvariantCulture)))} " +
              "(Contabilización automática o Pólizas de compras y pagos): ahí sale la póliza de cada pago; " +
              "lo ya contabilizado sale como «Ya estaba». Si el contador ya capturó a mano la póliza de alguno " +
              "de estos pagos, anule la que capturó a mano después de que el sistema asiente la suya, o el pago quedará dos veces."
              + (sinForma > 0 ? $" {sinForma} van SIN forma de pago: su póliza la captura el contador." : "");

        if (noVan > 0) resumen += $" {noVan} compra(s) no se reparan desde aquí: cada renglón dice por qué.";

        return new Plan(renglones, meses, resumen);
    }

    private static Renglon Decidir(Compra c, DateTime? fechaInicio, DateTime ahora)
    {
        // Every refused row carries an amount of 0, no payment date and an empty concept. As a
        // result it adds nothing to the totals or to the months, which only read rows that repair.
        Renglon No(Decision d, string motivo) => new(
            c.IdCompra, c.Folio, c.Fecha, c.Total, d, 0m, null, false, string.Empty,
            c.IdFormaPago, c.IdTienda, c.IdProveedor, motivo);

        // The checks run in a fixed order and the first one that matches wins. A purchase that did
        // not come from the XML is reported that way even when there is no start date, or when it
        // predates the start date.
        if (!c.DelXml)
            return No(Decision.NoVinoDelXml,
                "No vino de la importación del XML: otra pantalla la guardó de contado sin su pago. " +
                "No se repara desde aquí: el contador captura a mano la póliza de su pago.");

        // Without a start date, every purchase from the XML stops here. The summary then uses its
        // longer "no start date" wording, because repara is 0.
        if (fechaInicio == null)
            return No(Decision.SinFechaInicio,
                "Sin fecha de inicio de las pólizas de compras y pagos no se contabiliza por documento: " +
                "esta compra no deja Proveedores abierto en la balanza. No se toca.");

        // Anterior al inicio: no tiene póliza por documento, la reporta la DIOT
        // con su pago el día de la compra.
        if (c.Fecha.Date < fechaInicio.Value.Date)
            return No(Decision.AnteriorAlInicio,
                "Es anterior a la fecha de inicio (" +
                fechaInicio.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) +
                "): no tiene póliza por documento y la DIOT ya la da por pagada el día de la compra. No se toca.");

        // El pago se planea con la fecha de la compra.
        var plan = PagoCompraCfdi.PlanearConFecha("PUE", c.Total, c.Fecha, ahora, false, c.Forma);

        // The name is only used to build the messages. A blank or whitespace-only name shows as
        // "sin nombre" so the reason never reads as empty quotes.
        var forma = string.IsNullOrWhiteSpace(c.Forma.Nombre) ? "sin nombre" : c.Forma.Nombre.Trim();
        // The order of these checks matters. A rejected form is reported before the credit and
        // zero-amount checks, so a form that is not money never reaches the question of whether it
        // is cash.
        if (plan.Rechazada)
            return No(Decision.FormaNoEsDinero,
                $"Su forma de pago («{forma}») no es dinero, o no se pudo leer qué es: un pago con ella no paga y el sistema lo rechazaría. " +
                "Revise la forma; si se pagó de otro modo, el contador captura a mano la póliza del pago.");

        if (!plan.EsContado)
            return No(Decision.FormaDeCredito,
                $"Su forma de pago («{forma}») es de crédito a proveedores, aunque la compra se guardó pagada: " +
                "un pago con ella no paga. Revísela con el proveedor antes de registrar nada.");

        // This runs only after the form is known to be cash. A purchase with a zero total
        // therefore ends up as SinImporte and not as a form problem.
        if (!plan.RegistraPago)
            return No(Decision.SinImporte, $"Su total es {N(c.Total)}: no hay pago que registrar.");

        // FechaDelPar is assumed to have a value here, because the plan says a payment is
        // registered. The row's FechaPago takes the same value, and the months to post come from
        // it.
        var motivo = $"Se registra su pago de contado por {N(plan.MontoPago)} con fecha " +
                     $"{plan.FechaDelPar!.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}.";
        if (plan.SinForma)
            motivo += " Va SIN forma de pago —la compra no guardó la suya—: su póliza no sabe si salió de la caja o del banco y la captura el contador.";

        // When the payment goes without a form, IdFormaPago is set to null even if the purchase
        // has one. This keeps the row consistent with SinForma, because that form is what picks
        // the cash account of the voucher.
        return new Renglon(
            c.IdCompra, c.Folio, c.Fecha, c.Total, Decision.Repara,
            plan.MontoPago, plan.FechaDelPar, plan.SinForma, plan.ConceptoAbono,
            plan.SinForma ? null : c.IdFormaPago, c.IdTienda, c.IdProveedor, motivo);
    }

    /// <summary>
    /// The amount uses invariant culture with N2. For example, 1234.5 is written as "1,234.50" no
    /// matter how the machine's culture is set.
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Una compra guardada como pagada. <see cref="Forma"/> dice con qué se
    /// pagó según el XML.
    /// </summary>
    public readonly record struct Compra(
        /// <summary>La compra.</summary>
        int IdCompra,
        /// <summary>Su número, para que el plan se lea sin cruzar nada.</summary>
        string Folio,
        /// <summary>Cuándo se dio de alta: ahí se fecha su pago.</summary>
        DateTime Fecha,
        /// <summary>Su total.</summary>
        decimal Total,
        /// <summary>Si vino de la importación del XML.</summary>
        bool DelXml,
        /// <summary>Con qué se pagó; null si no constaba.</summary>
        int? IdFormaPago,
        /// <summary>Qué se leyó de su pago en el XML.</summary>
        PagoCompraCfdi.FormaDelXml Forma,
        /// <summary>De qué tienda es.</summary>
        int? IdTienda,
        /// <summary>A quién se le debe.</summary>
        int IdProveedor);

    /// <summary>
    /// The order of the values and their names are part of what other code reads. Only Repara leads
    /// to a payment being registered.
    /// </summary>
    public enum Decision
    {
        /// <summary>La falta es un pago que se registra.</summary>
        Repara,
        /// <summary>No vino del XML: su pago se captura a mano.</summary>
        NoVinoDelXml,
        /// <summary>
        /// No hay fecha de inicio de las pólizas de compras y pagos: la compra
        /// no se contabiliza por documento y no deja nada abierto en la
        /// balanza.
        /// </summary>
        SinFechaInicio,
        /// <summary>De antes de la fecha de inicio de las pólizas: no tiene Proveedores abierto y la DIOT ya la da por pagada.</summary>
        AnteriorAlInicio,
        /// <summary>El total no deja pago que registrar.</summary>
        SinImporte,
        /// <summary>La forma de pago es de crédito: un pago con ella no paga.</summary>
        FormaDeCredito,
        /// <summary>
        /// La forma de pago no es dinero, o no se pudo leer qué es: un pago con
        /// ella no paga y el sistema lo rechazaría, así que este no manda
        /// ninguno.
        /// </summary>
        FormaNoEsDinero,
    }

    public sealed record Renglon(
        /// <summary>La compra.</summary>
        int IdCompra,
        /// <summary>Su número.</summary>
        string Folio,
        /// <summary>Cuándo se dio de alta.</summary>
        DateTime Fecha,
        /// <summary>A cuánto costaba.</summary>
        decimal Total,
        /// <summary>Qué se decidió hacer con ella.</summary>
        Decision Decision,
        /// <summary>El importe del pago que se registraría.</summary>
        decimal MontoPago,
        /// <summary>Cuándo se registraría el pago.</summary>
        DateTime? FechaPago,
        /// <summary>Si el pago se manda sin forma de pago.</summary>
        bool SinForma,
        /// <summary>Qué dice el concepto del pago.</summary>
        string Concepto,
        /// <summary>Con qué se pagó: decide la cuenta de caja de su póliza.</summary>
        int? IdFormaPago,
        /// <summary>De qué tienda es.</summary>
        int? IdTienda,
        /// <summary>A quién se le debe.</summary>
        int IdProveedor,
        /// <summary>Por qué salió así, en palabras de quien audita.</summary>
        string Motivo)
    {
        /// <summary>
        /// A row repairs only when its Decision is Repara. Every other value of the enum is a
        /// refusal with an amount of 0.
        /// </summary>
        public bool Repara => Decision == Decision.Repara;
    }

    /// <summary>Lo que se va a mandar, y en qué meses correrá la contabilización.</summary>
    public sealed record Plan(
        /// <summary>Toda compra consultada, en orden: reparada, o no entró y por qué.</summary>
        IReadOnlyList<Renglon> Renglones,
        /// <summary>Los meses que la contabilización tendrá que revisar después de mandar: ahí salen las pólizas de los pagos.</summary>
        IReadOnlyList<DateTime> MesesAContabilizar,
        /// <summary>El resumen para la operadora: lo que se toca y lo que no.</summary>
        string Resumen)
    {
        /// <summary>Cuántas compras se reparan.</summary>
        public int Reparables => Renglones.Count(r => r.Repara);

        /// <summary>La suma de los pagos que se registrarían.</summary>
        public decimal Importe => Renglones.Where(r => r.Repara).Sum(r => r.MontoPago);
    }
}

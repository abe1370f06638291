using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>
/// Qué pide un comprobante de gasto importado según el método de pago de su XML.
/// PUE (Pago en una sola exhibición) es un gasto que se pagó al momento de la compra.
/// PPD (Pago en parcialidades o diferido) es una deuda que queda a crédito y se paga después.
/// </summary>
public static class PagoCompraCfdi
{
    /// <summary>Método de pago de contado (catálogo de SAT, cve_metodo_pago).</summary>
    public const string MetodoPue = "PUE";

    /// <summary>Forma de pago "Por definir", que SAT reserva para el PPD.</summary>
    public const string FormaPorDefinir = "99";

    /// <summary>¿Es un gasto de contado (PUE)?</summary>
    public static bool EsPue(string metodoPago) =>
        string.Equals((metodoPago ?? string.Empty).Trim(), MetodoPue, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fecha del comprobante tal como viene en el XML, leída con la cultura invariante.
    /// Devuelve null si no se puede leer.
    /// </summary>
    public static DateTime? LeerFecha(string? fecha)
        => DateTime.TryParse((fecha ?? string.Empty).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var parseada) ? parseada : null;

    /// <summary>
    /// Qué asientos debe generar esta compra: su par de línea y el pago de contado que pide un PUE.
    ///
    /// El crédito (un PPD, o un método en blanco) no pide el pago: nace debiéndose el total.
    /// El contado pide el pago por ese total, salvo que la forma del XML esté marcada en el
    /// catálogo como crédito a proveedores o no sea dinero.
    /// <paramref name="contadoEnEstadoCuenta"/> decide si el par de contado se ve en el estado de cuenta.
    /// </summary>
    public static Plan Planear(string? metodoPago, decimal total, string? fechaCfdi,
                               DateTime ahora, bool contadoEnEstadoCuenta, FormaDelXml forma)
        => PlanearConFecha(metodoPago, total, LeerFecha(fechaCfdi), ahora, contadoEnEstadoCuenta, forma);

    /// <summary>
    /// La misma decisión, con la fecha ya leída. Si la fecha no se leyó se usa <paramref name="ahora"/>;
    /// si la fecha del pago resulta inválida (posterior a hoy), el par se fecha hoy.
    /// </summary>
    public static Plan PlanearConFecha(string? metodoPago, decimal total, DateTime? leida,
                                       DateTime ahora, bool contadoEnEstadoCuenta, FormaDelXml forma)
    {
        var contado = EsPue(metodoPago);
        var fechaDocumento = leida ?? ahora;

        // The catalog is only consulted for a recognized PUE; for credit the forma of the XML does
        // not matter.
        VeredictoFormaProveedor? veredicto = contado && forma.Reconocida
            ? FormaPagoProveedor.AlCapturarCompra(forma.Nombre, forma.Casillas)
            : null;

        // Una forma del catálogo que no es dinero rechaza la importación de un PUE.
        var rechazo = veredicto is null
            ? null
            : FormaPagoProveedor.MotivoNoSirveParaLaCompra(forma.Nombre, forma.Casillas);

        // A rejection only exists when there was a verdict, meaning a PUE whose forma was
        // recognized in the catalog.
        var rechazada = rechazo is not null;
        // A forma the catalog marks as supplier credit turns a PUE into credit; a null verdict
        // (unrecognized forma or not PUE) leaves the method's decision standing.
        var contadoDecidido = contado && veredicto is not { EsCredito: true };
        // Only a PUE that is not rejected and whose total is above zero records a payment; a zero
        // or negative total leaves registraPago false with no error.
        var registraPago = contadoDecidido && !rechazada && total > 0m;

        // El sobre lo arma el MISMO plan que la GUI: a crédito o el par de contado con su forma.
        var libro = CargoCompraPlan.Planear(!contadoDecidido, total,
            registraPago ? [total] : null, contadoEnEstadoCuenta);

        var fechaSpKeeps = false;
        DateTime? fechaDelPar = null;
        if (contadoDecidido && !rechazada)
        {
            // Only a cash purchase that was not rejected gets a paired date; on credit or on
            // rejection fechaDelPar stays null.
            var resultado = FechaMovimientoProveedor.Resolver(fechaDocumento, ahora);
            // An invalid result makes the pair use ahora, and the notice then explains that the
            // date was moved to today.
            fechaSpKeeps = !resultado.Valida;
            fechaDelPar = resultado.Valida ? resultado.Fecha : ahora;
        }

        // Prudencia: hay un pago que registrar pero la forma del XML no está en el catálogo.
        var veredictoPrudente = registraPago && !forma.Reconocida;

        // Texto del asistente: siempre dice qué pasará, nunca guarda nada.
        var saldoInicial = contadoDecidido ? 0m : total;
        var claveSat = (forma.ClaveSat ?? string.Empty).Trim();
        var nombre = string.IsNullOrWhiteSpace(forma.Nombre) ? "sin nombre" : forma.Nombre.Trim();
        string motivo;
        // The order of the branches matters: rejection comes before credit by forma, and that
        // before the method; the last branch can rely on fechaDelPar having a value because
        // registraPago implies contadoDecidido and no rejection.
        if (rechazada)
        {
            motivo = $"No se puede importar esta factura PUE: su forma de pago es la clave «{claveSat}», que en el " +
                     $"catálogo corresponde a «{nombre}», y esa forma no es dinero.\n\n{rechazo}\n\n" +
                     "Al importar, la forma sale de la clave SAT del comprobante: corrija qué forma del catálogo lleva esa clave (Catálogos → Formas de pago) o capture la compra en Registro de compras con la forma con que se pagó. No se guardó nada.";
        }
        else if (contado && !contadoDecidido)
        {
            motivo = $"La forma de pago del XML (clave «{claveSat}») es, en el catálogo, «{nombre}», marcada como " +
                     $"crédito a proveedores: la compra queda a crédito por {N(total)} y su pago se registra cuando " +
                     "se haga, como en Registro de compras.";
        }
        else if (!contado)
        {
            // A blank method counts as credit because EsPue only accepts "PUE", ignoring case and
            // surrounding spaces.
            var metodo = string.IsNullOrWhiteSpace(metodoPago) ? "sin método de pago" : metodoPago!.Trim();
            motivo = $"A crédito ({metodo}): la compra nace debiéndose {N(total)} y su pago se registra cuando se haga.";
        }
        else if (!registraPago)
        {
            motivo = $"El comprobante es PUE pero su total es {N(total)}: no hay pago que registrar.";
        }
        else
        {
            motivo = "Pagada al emitirse (PUE): se registra el pago de contado por " + N(total) +
                     " con fecha " + fechaDelPar!.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) +
                     (contadoEnEstadoCuenta
                         ? ", con Compra y Pago reales que se netean en el estado de cuenta."
                         : ", con el par de contado que no se ve en el estado de cuenta ni mueve el saldo.");
            // It only warns when there is a payment to record and its forma is not in the catalog;
            // the payment stays without a forma.
            if (veredictoPrudente)
            {
                motivo += claveSat == PagoCompraCfdi.FormaPorDefinir
                    ? " ATENCIÓN: la forma de pago del XML es «99 Por definir», que el Anexo 20 reserva para el PPD; en un PUE no dice cómo se pagó. El pago queda SIN forma y su póliza de egresos no se puede asentar sola: no se sabe si salió de la caja o del banco."
                    : $" ATENCIÓN: la forma de pago del XML («{(claveSat.Length == 0 ? "vacía" : claveSat)}») no corresponde a ninguna del catálogo. El pago queda SIN forma y su póliza de egresos no se puede asentar sola: no se sabe si salió de la caja o del banco.";
            }
        }

        // With no payment only the purchase is dated, even on a PUE with total zero.
        var destino = registraPago ? "la compra y su pago se fechan" : "la compra se fecha";
        if (fechaSpKeeps)
            motivo += $" La fecha del XML ({fechaDocumento.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}) " +
                      $"es posterior a hoy: {destino} hoy.";
        // With rejection nothing is saved, so the unreadable date is not mentioned; without it,
        // fechaDocumento already fell back to ahora.
        if (leida is null && !rechazada)
            motivo += $" La fecha del XML no se pudo leer: {destino} hoy.";

        return new Plan(
            EsContado: contadoDecidido,
            Total: total,
            SaldoInicial: saldoInicial,
            Libro: libro,
            RegistraPago: registraPago,
            MontoPago: registraPago ? total : 0m,
            FechaDocumento: fechaDocumento,
            FechaLegible: leida is not null,
            FechaDelPar: fechaDelPar,
            FechaRecortada: fechaSpKeeps,
            SinForma: veredictoPrudente,
            Rechazada: rechazada,
            Motivo: motivo);
    }

    /// <summary>
    /// Forma de pago del XML: la clave de catálogo SAT (01 Efectivo, 03 Transferencia,
    /// 04 Tarjeta de crédito, 28 Tarjeta de débito, 99 Por definir), si corresponde a una forma
    /// del catálogo, y el nombre y las casillas de esa forma.
    /// </summary>
    public readonly record struct FormaDelXml(string? ClaveSat, bool Reconocida,
                                              string? Nombre = null, CasillasPagoProveedor? Casillas = null);

    /// <summary>
    /// El plan de asientos: la compra y, cuando el método dice que se liquidó al emitirse, su pago
    /// de contado, junto con las fechas y el aviso para el usuario.
    /// </summary>
    public sealed record Plan(bool EsContado, decimal Total, decimal SaldoInicial, CargoCompraPlan.Plan Libro,
                              bool RegistraPago, decimal MontoPago, DateTime FechaDocumento, bool FechaLegible,
                              DateTime? FechaDelPar, bool FechaRecortada, bool SinForma, bool Rechazada, string Motivo)
    {
        public string ConceptoCargo => CargoCompraPlan.ConceptoDelCargo(Libro);
        public string ConceptoAbono => CargoCompraPlan.ConceptoDelAbono(Libro);
        /// <summary>
        /// Without a payment the balance stays at the initial one; with one it is never negative.
        /// Example: a total of 1,500.00 paid in cash gives 0 - 1,500.00, which clamps to 0.
        /// </summary>
        public decimal SaldoFinal => RegistraPago ? Math.Max(0m, SaldoInicial - MontoPago) : SaldoInicial;
    }

    /// <summary>
    /// Two decimals with the invariant culture, comma for thousands and point for decimals: 1234.5
    /// turns into "1,234.50".
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}

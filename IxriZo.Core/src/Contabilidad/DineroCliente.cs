using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>Renglón del dinero de clientes —recargas de monedero y anticipos de
/// pedido— ya listo para asentar en la póliza.</summary>
/// <param name="IdMovimiento">Identificador del movimiento; da el folio <c>MOV-{id}</c>.</param>
/// <param name="Fecha">Fecha de operación del movimiento.</param>
/// <param name="IdTienda">Tienda del movimiento, si se conoce.</param>
/// <param name="IdCaja">Caja del movimiento, si se conoce.</param>
/// <param name="Importe">Importe del movimiento; se redondea a 2 decimales.</param>
/// <param name="Cobro">Medio del cobro; su importe se sustituye por el del movimiento.</param>
/// <param name="Regreso">Reverso del movimiento: invierte cargos y abonos de la póliza.</param>
public sealed record DineroCliente(
    int IdMovimiento, DateTime Fecha, int? IdTienda, int? IdCaja, decimal Importe, Cobro Cobro,
    bool Regreso = false);

/// <summary>Asienta el pasivo con el cliente: recargas de monedero y anticipos de
/// pedido.</summary>
/// <remarks>
/// <para>No crea cuentas: requiere capturada la del pasivo con el cliente. Sin ella,
/// la póliza se omite con el motivo en el propio plan.</para>
/// </remarks>
public static class PolizaPasivoClientePlan
{
    /// <summary>Concepto de las partidas de recargas de monedero.</summary>
    public const string ConceptoMonedero = "Recargas de monedero";

    /// <summary>Concepto de las partidas de anticipos de clientes.</summary>
    public const string ConceptoAnticipos = "Anticipos de clientes";

    /// <summary>Folio de la póliza de una recarga.</summary>
    /// <param name="idMovimiento">Identificador del movimiento.</param>
    /// <returns><c>REC-{id}</c>.</returns>
    public static string FolioRecarga(int idMovimiento) =>
        "REC-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>Construye la póliza de un movimiento: el pasivo en su cuenta y la
    /// contrapartida en la de su medio.</summary>
    /// <param name="d">El movimiento.</param>
    /// <param name="cuentas">Catálogo de cuentas; la de ventas se sustituye por la del
    /// pasivo.</param>
    /// <param name="cuentaPasivo">Cuenta del pasivo con el cliente, ya capturada.</param>
    /// <param name="concepto">Descripción de los abonos al pasivo y nombre que aparece
    /// en el motivo cuando falta la cuenta.</param>
    /// <returns>El plan con las partidas del movimiento, o el motivo por el que no se
    /// emite.</returns>
    public static PlanPolizaIngresos Construir(
        DineroCliente d, CuentasIngresos cuentas, string cuentaPasivo, string concepto)
    {
        PartidaIngreso[] vacio = [];
        // Every omitted plan shares one empty line array, has zero totals and carries the reason
        // as its message.
        PlanPolizaIngresos Fuera(string m) => new(vacio, 0m, 0m, [], [], m);

        if (d is null) return Fuera("No se recibió el movimiento.");
        if (cuentas is null) return Fuera("No se recibió el catálogo de cuentas.");
        // The concept is lowercased into the message, so it must not be null here. A missing
        // account omits the entry rather than creating one.
        if (string.IsNullOrWhiteSpace(cuentaPasivo))
            return Fuera(
                $"Falta la cuenta contable de {concepto.ToLowerInvariant()} "
                + "(el pasivo con el cliente). Captúrela en el catálogo.");

        // Rounds half away from zero before anything else, so 10.005 becomes 10.01, and this
        // rounded amount is both the document total and the single payment. An amount that rounds
        // to zero, such as 0.004, is rejected by the next check.
        decimal monto = decimal.Round(d.Importe, 2, MidpointRounding.AwayFromZero);
        if (monto <= 0) return Fuera("Importe en cero o negativo: no hay nada que asentar.");

        // El movimiento se presenta al plan de ingresos como un documento sin impuestos
        // con un solo cobro por el importe del movimiento.
        DocumentoIngreso doc = new(
            IdDocumento: d.IdMovimiento,
            Folio: "MOV-" + d.IdMovimiento,
            Fecha: d.Fecha,
            Cancelada: false,
            Facturada: false,
            BaseGravable: monto,
            Descuento: 0m,
            Iva: [],
            Ieps: [],
            Cobros: [d.Cobro with { Importe = monto }],
            IdTienda: d.IdTienda,
            IdCaja: d.IdCaja);

        // La cuenta de ventas se redirige al pasivo con el cliente, sin cuentas de IVA
        // no cobrado ni de descuentos.
        PlanPolizaIngresos provisional = PolizaIngresosPlan.Construir(
            [doc],
            cuentas with
            {
                Ventas = cuentaPasivo,
                IvaNoCobradoPorTasa = null,
                DescuentosSobreVentas = null,
            },
            AlcanceIngresos.TodoElPeriodo);
        // When the base income plan declines to emit, its own reason is returned unchanged, with
        // no concept relabelling or inversion.
        if (!provisional.Emite) return provisional;

        // Los abonos al pasivo llevan el concepto; un regreso invierte cargos y abonos.
        IEnumerable<PartidaIngreso> partidas = provisional.Partidas
            .Select(x => x.Cuenta == cuentaPasivo && x.Abono != 0m
                ? new PartidaIngreso(x.Cuenta, concepto, x.Cargo, x.Abono)
                : x);
        // The reversal runs after the concept is applied. Only the liability credits of the
        // forward entry carry the concept, so after inversion that line sits on the debit side.
        if (d.Regreso) partidas = ContabilizacionAutomatica.Invertir(partidas);
        // Materializes the lines once, so the two sums below read the same list instead of
        // re-running the projection and inversion.
        List<PartidaIngreso> todas = [.. partidas];

        // The totals are recomputed from the final lines because inversion swaps the sides. The
        // debit and credit totals of the provisional plan no longer match once a refund flips
        // them.
        return provisional with
        {
            Partidas = todas,
            TotalCargos = decimal.Round(todas.Sum(x => x.Cargo), 2),
            TotalAbonos = decimal.Round(todas.Sum(x => x.Abono), 2),
        };
    }
}

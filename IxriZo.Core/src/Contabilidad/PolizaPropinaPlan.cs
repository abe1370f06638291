namespace IxriZo.Core.Contabilidad;

/// <summary>Un reparto de propinas con los campos que necesita la póliza:
/// lo repartido al personal, el total de propinas y, si es un ajuste, el
/// reparto al que ajusta.</summary>
public sealed record RepartoPropinaContable(
    int Id, DateTime Fecha, int? IdCierreCaja,
    decimal Repartido, decimal Total, int? IdRepartoAjustado = null);

/// <summary>Las dos cuentas para la salida de propinas: la de propinas por
/// pagar al personal y la CAJA.</summary>
public sealed record CuentasPropinas(string PropinasPorPagar, string Caja);

/// <summary>Salida de caja por reparto de propinas: un reparto de propinas
/// mueve caja y un pasivo, así que genera una póliza de dos partidas:
///
///  1. Propinas entregadas al personal: cargo a PROPINAS POR PAGAR por lo
///     repartido.
///  2. Salida de caja del dinero físico: abono a CAJA por el mismo monto.
///
/// Si el reparto es un ajuste que resta, los lados se invierten. El folio es
/// estable por reparto.</summary>
public static class PolizaPropinaPlan
{
    public const string ConceptoEntrega = "Propinas entregadas al personal";
    public const string ConceptoCaja = "Salida de caja: reparto de propinas";
    public const string ConceptoRegreso = "Propinas regresadas por el personal (ajuste del reparto)";
    public const string ConceptoCajaRegreso = "Entrada a caja: ajuste del reparto de propinas";
    public const string ConceptoAjusteNeutro =
        "El ajuste pasó propina de unos empleados a otros sin cambiar el total " +
        "entregado: no mueve la caja ni el pasivo, así que no lleva póliza.";

    /// <summary>Folio estable por reparto: identifica la póliza.</summary>
    public static string Folio(int idReparto) =>
        "PRP-" + idReparto.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Two decimals, halves away from zero: 10.005 becomes 10.01 and -10.005 becomes -10.01.
    /// </summary>
    private static decimal R(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Lo que el reparto NO le ha entregado al personal. Cero si ya se
    /// repartió todo (o se repartió de más).</summary>
    public static decimal SinRepartir(RepartoPropinaContable? r) =>
        r is null ? 0 : Math.Max(0, R(r.Total - r.Repartido));

    /// <summary>Cambio de lo no repartido que causa este reparto. Si ajusta a
    /// otro reparto (<c>IdRepartoAjustado</c>), es el negativo de lo que movió;
    /// si no, es el total menos lo repartido.</summary>
    public static decimal CambioSinRepartir(RepartoPropinaContable? r)
    {
        if (r is null)
        {
            return 0;
        }

        // For an adjustment Total is not used; only the amount moved counts, with the sign
        // flipped.
        if (r.IdRepartoAjustado is not null)
        {
            // Example: an adjustment with Repartido -40.00 raises the undistributed amount by
            // 40.00.
            return -R(r.Repartido);
        }

        return R(r.Total - r.Repartido);
    }

    /// <param name="r">El reparto vigente. <see cref="RepartoPropinaContable.Repartido"/>
    /// es lo que salió de caja a nombre del personal: 0 si el reparto no repartió nada.</param>
    /// <param name="cuentas">El pasivo por-pagar al personal y la caja vigente.
    /// Sin cualquiera de las dos el plan vuelve fallido.</param>
    public static PlanPolizaIngresos Construir(RepartoPropinaContable? r, CuentasPropinas? cuentas)
    {
        PartidaIngreso[] vacio = Array.Empty<PartidaIngreso>();
        // A failed plan carries no lines, zero totals and no ids; only the message tells why.
        PlanPolizaIngresos Falla(string m) => new(
            vacio, 0, 0, Array.Empty<int>(), Array.Empty<DescarteIngreso>(), m);

        if (r is null) return Falla("No se recibió el reparto.");
        if (cuentas is null) return Falla("No se recibió el catálogo de cuentas.");

        decimal monto = R(r.Repartido);
        // The amount is rounded before the zero check, so a payout under half a cent is treated as
        // nothing paid.
        if (monto == 0)
        {
            // A zero adjustment only moved tips between staff, so it gets the neutral message
            // instead of the no-payout one.
            return Falla(r.IdRepartoAjustado is null
                ? "El reparto no le entregó nada al personal: no hay salida de caja que asentar."
                : ConceptoAjusteNeutro);
        }

        if (string.IsNullOrWhiteSpace(cuentas.PropinasPorPagar))
        {
            return Falla("Falta la cuenta contable de PROPINAS POR PAGAR al personal (rol PROPINAS_POR_PAGAR). Captúrela en el catálogo.");
        }

        if (string.IsNullOrWhiteSpace(cuentas.Caja))
        {
            return Falla("Falta la cuenta contable de CAJA. Captúrela en el catálogo.");
        }

        List<PartidaIngreso> partidas;

        // Un ajuste que resta (Repartido < 0) invierte los lados de las dos
        // partidas: la caja ENTRA por lo regresado y el pasivo se abona por el
        // mismo monto.
        if (monto > 0)
        {
            partidas = new List<PartidaIngreso>
            {
                new(cuentas.PropinasPorPagar, ConceptoEntrega, monto, 0),
                new(cuentas.Caja, ConceptoCaja, 0, monto),
            };
        }
        else
        {
            // Here monto is negative, so -monto makes both amounts positive; the debit goes to
            // cash and the credit to tips payable.
            partidas = new List<PartidaIngreso>
            {
                new(cuentas.Caja, ConceptoCajaRegreso, -monto, 0),
                new(cuentas.PropinasPorPagar, ConceptoRegreso, 0, -monto),
            };
        }

        // Debit and credit totals are both the absolute amount, so the two lines always balance.
        decimal abs = Math.Abs(monto);
        return new PlanPolizaIngresos(
            partidas,
            abs,
            abs,
            new[] { r.Id },
            Array.Empty<DescarteIngreso>(),
            "");
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Cobranza;

/// <summary>El veredicto sobre un saldo residual, con el importe a cancelar y el motivo.</summary>
public readonly struct PlanSaldoResidual
{
    public VeredictoResidual Veredicto { get; }
    public decimal ImporteACancelar { get; }
    public string Motivo { get; }

    internal PlanSaldoResidual(VeredictoResidual v, decimal importe, string motivo)
    {
        Veredicto = v;
        ImporteACancelar = importe;
        Motivo = motivo;
    }

    public bool HayQueOfrecer => Veredicto == VeredictoResidual.Ofrecer;
}

/// <summary>
/// El plan del <b>saldo residual dado por pagado</b>: cuando un cobro deja una deuda menor al m&iacute;nimo
/// que se cobra en la caja, el cajero cierra la cuenta en un paso y el remanente queda en una
/// p&oacute;liza contra Ajuste por redondeo.
///
/// <para>Esta clase es Core puro: decide y construye, no consulta ni escribe. C&oacute;mo sale la
/// referencia, c&oacute;mo se reconoce el asiento y a qu&eacute; p&oacute;liza corresponde viven
/// AQU&Iacute; &uacute;nicamente.</para>
/// </summary>
public static class SaldoResidualPlan
{
    /// <summary>
    /// Concepto (observaciones) del asiento. Junto con la referencia es lo que lo reconoce.
    /// </summary>
    public const string ConceptoCancelacion = "CANCELACION SALDO RESIDUAL";

    /// <summary>
    /// El plan que corresponde a este cobro. <paramref name="saldoDespuesDelAbono"/> es el saldo que
    /// deja el abono. <paramref name="maximoResidual"/> es el m&aacute;ximo de la caja activa; en 0 la
    /// pol&iacute;tica est&aacute; apagada y el resultado jam&aacute;s es
    /// <see cref="VeredictoResidual.Ofrecer"/>.
    /// </summary>
    public static PlanSaldoResidual Evaluar(decimal saldoDespuesDelAbono, decimal maximoResidual, string quien = "")
    {
        // Pol&iacute;tica apagada: no se le ofrece nada.
        if (maximoResidual <= 0m) return new PlanSaldoResidual(VeredictoResidual.SinPolitica, 0m, "");

        // Anticipo o pago de m&aacute;s: no hay deuda que cancelar.
        if (saldoDespuesDelAbono < 0m) return new PlanSaldoResidual(VeredictoResidual.NoAplica, 0m, "");

        // El cero de verdad: no hay nada que asentar.
        if (saldoDespuesDelAbono == 0m) return new PlanSaldoResidual(VeredictoResidual.NoAplica, 0m, "");

        // La deuda supera el m&aacute;ximo: no se da por pagada.
        if (saldoDespuesDelAbono > maximoResidual) return new PlanSaldoResidual(VeredictoResidual.NoAplica, 0m, "");

        // The checks above run in order, so this line is reached only when 0 < saldo <= maximo.
        // With a maximum of 5.00, a balance of exactly 5.00 is offered; 5.01 is not.
        var persona = string.IsNullOrWhiteSpace(quien) ? "" : " de " + quien.Trim();
        // The amount to write off is the remaining balance as given, not rounded here. Poliza does
        // the rounding.
        return new PlanSaldoResidual(VeredictoResidual.Ofrecer, saldoDespuesDelAbono,
            $"Queda un saldo{persona} de {Dinero(saldoDespuesDelAbono)}, por debajo del mínimo de {Dinero(maximoResidual)} que se cobra en esta caja.");
    }

    /// <summary>
    /// La <c>referencia</c> del asiento: el folio del documento, con un prefijo constante, para que
    /// ninguna referencia capturada a mano pueda colisionar con &eacute;sta.
    /// </summary>
    public static string Referencia(string? folioDocumento)
    {
        // The folio is trimmed. With no folio, the bare "RESIDUAL" is still recognised by
        // EsAsiento.
        if (!string.IsNullOrWhiteSpace(folioDocumento)) return "RESIDUAL-" + folioDocumento!.Trim();
        return "RESIDUAL";
    }

    /// <summary>
    /// &iquest;Es este movimiento un asiento de saldo residual? Sin forma de pago, con la referencia
    /// <c>RESIDUAL</c> o <c>RESIDUAL-…</c> y con el concepto <see cref="ConceptoCancelacion"/>
    /// &iacute;ntegro; ninguna de las tres cosas basta por separado.
    /// </summary>
    public static bool EsAsiento(string? referencia, string? observaciones, int? idFormaPago)
    {
        // A null or non-positive payment method passes this check; any method above zero rules the
        // entry out.
        if (idFormaPago is > 0) return false;   // si tiene forma de pago, no es un asiento nuestro
        var r = (referencia ?? string.Empty).Trim();
        // The bare form must match exactly, while the prefixed form is matched ignoring case.
        if (r != "RESIDUAL" && !r.StartsWith("RESIDUAL-", StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals((observaciones ?? string.Empty).Trim(), ConceptoCancelacion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La p&oacute;liza contable del residual: <b>DEBE Ajuste por redondeo, HABER Clientes</b>, en ese
    /// orden. Sin importe o sin alguna de las dos cuentas no hay renglones y se entrega el motivo legible.
    /// </summary>
    public static (IReadOnlyList<(string Cta, string Concepto, decimal Debe, decimal Haber)> Renglones, string MotivoSinCuenta)
        Poliza(decimal monto, string? ctaAjuste, string? ctaClientes)
    {
        var sinRenglones = Array.Empty<(string, string, decimal, decimal)>();
        // Rounded before the zero check, so 0.004 becomes 0.00 and produces no lines instead of a
        // zero entry.
        var m = Math.Round(monto, 2, MidpointRounding.AwayFromZero);
        if (m <= 0m) return (sinRenglones, "El saldo residual no tiene importe: no hay nada que asentar.");
        if (string.IsNullOrWhiteSpace(ctaAjuste))
            return (sinRenglones, "Falta capturar la cuenta de Ajuste por redondeo (rol AJUSTE_REDONDEO): el saldo residual no se asienta.");
        if (string.IsNullOrWhiteSpace(ctaClientes))
            return (sinRenglones, "Falta capturar la cuenta de Clientes: el saldo residual no se asienta.");

        // The debit and credit carry the same rounded amount, so the entry always balances: debit
        // the adjustment account, credit Clientes.
        return (new[]
        {
            (ctaAjuste.Trim(), "Saldo residual dado por pagado", m, 0m),
            (ctaClientes.Trim(), "Clientes", 0m, m)
        }, string.Empty);
    }

    /// <summary>
    /// The money format follows the current culture of the thread, so the symbol and separators
    /// depend on the machine running it.
    /// </summary>
    private static string Dinero(decimal v) => v.ToString("C2", CultureInfo.CurrentCulture);
}

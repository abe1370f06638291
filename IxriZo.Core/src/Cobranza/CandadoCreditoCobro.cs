using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Candado de crédito en el cobro de una venta.
///
/// Esta clase es la regla pura. No conoce la base, la pantalla ni el usuario: recibe el
/// crédito que se pretende otorgar y dice si hace falta la autorización de un supervisor.
///
/// Se evalúa sobre el CRÉDITO que se otorga, no sobre el total de la venta. Un cobro sin
/// crédito nuevo (importe 0) siempre pasa. Un límite en 0 o sin configurar no se rebasa.
///
/// Detecta dos cosas:
///  - CLIENTE BLOQUEADO para crédito: se marca aunque el saldo no rebase el límite, porque
///    el bloqueo es una decisión aparte en Control de Crédito.
///  - LÍMITE REBASADO: el saldo actual más el crédito nuevo supera el límite.
/// </summary>
public static class CandadoCreditoCobro
{
    /// <summary>
    /// Permiso que autoriza fiar por encima del límite de crédito del cliente.
    /// </summary>
    public const string Permiso = "FUNC_VENTA_CREDITO_SOBRE_LIMITE";

    /// <summary>
    /// Evalúa el crédito que se pretende otorgar contra el límite, el saldo actual y el bloqueo del cliente.
    /// </summary>
    public static Veredicto Evaluar(decimal importeCredito, decimal limite, decimal saldoActual, bool bloqueado, string? motivoBloqueo)
    {
        // Only new credit is evaluated. A sale with no credit, or a zero or negative amount, never
        // asks for authorization, even for a blocked customer.
        if (importeCredito <= 0) return new Veredicto(false, false, false, string.Empty);

        // A limit of 0 or less means no limit. The check is a strict "greater than", so landing
        // exactly on the limit is allowed: with limit 1000, balance 800 and credit 200 it does not
        // exceed.
        var rebasa = limite > 0 && (saldoActual + importeCredito) > limite;
        if (!rebasa && !bloqueado) return new Veredicto(false, false, false, string.Empty);

        var partes = new List<string>(2);
        if (bloqueado)
        {
            var detalle = string.IsNullOrWhiteSpace(motivoBloqueo) ? string.Empty : " (" + motivoBloqueo.Trim() + ")";
            partes.Add("El cliente está BLOQUEADO para crédito" + detalle + ": en Control de Crédito se decidió no fiarle más.");
        }
        if (rebasa)
        {
            partes.Add(
                "Esta operación rebasa el LÍMITE DE CRÉDITO del cliente " +
                $"(límite {Dinero(limite)}, saldo actual {Dinero(saldoActual)}, " +
                $"quedaría en {Dinero(saldoActual + importeCredito)}).");
        }
        // The blocked-customer part, when present, always comes before the limit part; the closing
        // lines state the amount on credit and the options the cashier has.
        var motivo = string.Join("\n\n", partes)
            + "\n\nSe iban a fiar " + Dinero(importeCredito) + "."
            + " Cobre con otra forma de pago, regularice el adeudo o pida la autorización de un supervisor.";

        return new Veredicto(true, rebasa, bloqueado, motivo);
    }

    /// <summary>
    /// The invariant culture with a manual sign gives "-$1,234.50" no matter the machine's culture.
    /// </summary>
    private static string Dinero(decimal v) => (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Resultado de la evaluación: si hace falta autorización, por qué, y el texto que se le muestra al cajero.
    /// </summary>
    public readonly record struct Veredicto(bool RequiereAutorizacion, bool RebasaLimite, bool Bloqueado, string Motivo);
}

/*
 * Decides whether a quote may be saved without a real client, under a policy read from a text
 * setting. The checks run in a fixed order: policy off, a suspended sale, a client accepted by
 * `PuntosCalculo.ClienteAcumula`, and finally the policy-specific warning. The result says whether
 * saving may go on, whether to warn, and the message to show.
 */
using System;

namespace IxriZo.Core.Ventas;

/// <summary>
/// `Avisar` is true only in the two outcomes where the quote lacks an accepted client; `Puede` is
/// false only under `Exigir`.
/// </summary>
public readonly record struct VeredictoClienteCotizacion(bool Puede, bool Avisar, string Motivo);

/// <summary>Lo que la caja hace cuando le piden guardar una cotización sin cliente.</summary>
public static class ClienteCotizacion
{
    public static VeredictoClienteCotizacion Revisar(
        ExigenciaClienteCotizacion politica,
        bool esSuspension,
        int idCliente,
        int idClientePredeterminado,
        string? nombreCliente)
    {
        if (politica == ExigenciaClienteCotizacion.No)
        {
            return new VeredictoClienteCotizacion(true, false, "Esta caja no pide cliente en la cotización.");
        }

        if (esSuspension)
        {
            return new VeredictoClienteCotizacion(
                true,
                false,
                "Es una venta SUSPENDIDA, no una cotización: se aparta para cobrarla en un momento y no necesita cliente.");
        }

        // A null name is passed as empty; when the client passes this check the quote saves with
        // no message.
        if (IxriZo.Core.Clientes.PuntosCalculo.ClienteAcumula(idCliente, idClientePredeterminado, nombreCliente ?? string.Empty, true))
        {
            return new VeredictoClienteCotizacion(true, false, string.Empty);
        }

        // An id of zero or less reads as no client, while any positive id that fails the check
        // gets the general-public wording.
        var motivo = idCliente <= 0 ? "La cotización no tiene cliente." : "La cotización está a nombre del público en general.";
        var porQueSirve = " Sin cliente no se le puede dar seguimiento ni mandarla por correo, y cuando vuelva con su papel "
            + "nadie va a poder encontrarla por su nombre.";

        // `Preguntar` lets the save go ahead after the warning, and `Exigir` blocks it until a
        // client is chosen.
        return politica == ExigenciaClienteCotizacion.Preguntar
            ? new VeredictoClienteCotizacion(true, true, motivo + porQueSirve + " Elija el cliente o dé uno de alta con F6, o guárdela así si prefiere.")
            : new VeredictoClienteCotizacion(false, true, motivo + porQueSirve + " Elija el cliente o dé uno de alta con F6 para poder guardarla.");
    }

    public static ExigenciaClienteCotizacion Leer(string? valor)
    {
        // The setting is trimmed and matched ignoring case; null, blank or any other text means
        // `No`.
        var v = (valor ?? string.Empty).Trim();
        if (v.Equals("EXIGIR", StringComparison.OrdinalIgnoreCase))
        {
            return ExigenciaClienteCotizacion.Exigir;
        }

        if (v.Equals("PREGUNTAR", StringComparison.OrdinalIgnoreCase))
        {
            return ExigenciaClienteCotizacion.Preguntar;
        }

        return ExigenciaClienteCotizacion.No;
    }

    public static string Texto(ExigenciaClienteCotizacion e)
    {
        // `Texto` mirrors `Leer`, and `No` writes an empty string, which `Leer` reads back as
        // `No`.
        return e switch
        {
            ExigenciaClienteCotizacion.Exigir => "EXIGIR",
            ExigenciaClienteCotizacion.Preguntar => "PREGUNTAR",
            _ => string.Empty,
        };
    }
}

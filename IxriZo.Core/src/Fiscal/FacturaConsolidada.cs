using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Clientes;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Decisión con la que se emite la factura consolidada: en qué método se timbra y con qué forma
/// de pago, ya consideradas los tickets que entran y sus saldos.
/// </summary>
public readonly record struct DecisionConsolidada(
    string Metodo,
    string FormaSat,
    decimal Pendiente,
    int TicketsPendientes,
    string Motivo)
{
    /// <summary>True cuando la factura sale en PUE: el SAT exige una forma de pago real en ella.</summary>
    public bool EsPue => string.Equals(Metodo, "PUE", StringComparison.OrdinalIgnoreCase);

    /// <summary>True cuando hay saldo pendiente y por tanto la factura tiene que salir en PPD.</summary>
    public bool HayPendiente => Pendiente > 0m;

    /// <summary>
    /// True cuando la factura sale en PUE pero no se pudo decir con qué se cobró. El llamador
    /// tiene que avisar para que se elija a mano.
    /// </summary>
    public bool FaltaFormaDePago => EsPue && !MetodoPagoTicket.FormaValidaParaPue(FormaSat);
}

/// <summary>
/// Lógica de facturación global/consolidada que es PURA y se prueba sin UI, base de datos ni PAC.
///
/// <para>
/// Esta clase responde a tres preguntas juntas: en qué método se timbra, con qué forma de
/// pago, y qué hallazgos hay que reportar al vendedor antes de permitirlo.
/// </para>
/// </summary>
public static class FacturaConsolidada
{
    /// <summary>
    /// Decide el método de pago (PUE/PPD) y la forma SAT de una factura consolidada a partir de
    /// los saldos de sus tickets, en vez de usar el "PUE" con el que el formulario arranca.
    ///
    /// <para>
    /// Con tickets con saldo pendiente la factura sale en PPD con la forma 99, y sus pagos se
    /// reportan con complemento de pago.
    /// </para>
    ///
    /// <para>
    /// Con el lote saldado se timbra en PUE y la forma de pago es la de mayor importe de entre
    /// <b>lo que de verdad se cobró</b>, no la que el formulario traiga.
    /// </para>
    ///
    /// <para>
    /// Cuando NO se puede decir —el ticket no trae cobros, o todos se cobraron en una forma sin
    /// clave SAT o en "99"— se usa <paramref name="formaSatPorOmision"/>; si tampoco es válida
    /// para PUE, la forma queda vacía y se señala en el motivo.
    /// </para>
    /// </summary>
    public static DecisionConsolidada DecidirMetodo(
        IEnumerable<TicketConsolidado> tickets,
        string formaSatPorOmision = "")
    {
        // A null sequence is treated as an empty lot, which ends in PUE with no pending balance.
        // Sorting by IdVenta keeps the folio list and the order of warnings the same for any input
        // order.
        List<TicketConsolidado> lote = (tickets ?? Enumerable.Empty<TicketConsolidado>())
            .OrderBy(t => t.IdVenta)
            .ToList();

        // Se suman y se cuentan en una sola pasada sobre el lote ya ordenado.
        decimal pendiente = 0m;
        int pendientes = 0;
        foreach (TicketConsolidado t in lote)
        {
            if (t.SaldoPendiente > 0m)
            {
                pendiente += t.SaldoPendiente;
                pendientes++;
            }
        }

        // Any ticket with a positive balance sends the whole invoice to PPD with form 99; zero or
        // negative balances never count as pending.
        if (pendiente > 0m)
        {
            // At most six folios are listed so the message stays short. With 8 pending tickets the
            // list shows the first six followed by "…".
            string folios = string.Join(", ", lote
                .Where(t => t.SaldoPendiente > 0m)
                .Take(6)
                .Select(t => Folio(t)));
            if (pendientes > 6) folios += ", …";

            return new DecisionConsolidada(
                "PPD",
                "99",
                pendiente,
                pendientes,
                $"{pendientes} de {lote.Count} ticket(s) tienen saldo pendiente por ${pendiente:N2} "
                    + $"({folios}): la factura sale en PPD con forma 99 y sus pagos se reportan con "
                    + "complemento de pago. Para timbrar en PUE, deje fuera del lote los tickets que aún deben.");
        }

        // Only reached when the lot is fully paid. Tickets with null Cobros add nothing, so a lot
        // without payments yields no predominant form.
        string forma = MetodoPagoTicket.FormaPredominante(
            lote.SelectMany(t => t.Cobros ?? Array.Empty<MetodoPagoTicket.Cobro>()));

        // A form taken from real payments counts as reliable. Without one, the caller's default is
        // used instead, trimmed, with null read as empty.
        bool segura = !string.IsNullOrWhiteSpace(forma);
        if (!segura) forma = (formaSatPorOmision ?? string.Empty).Trim();

        // Una forma que no vale para PUE (como el 99) se descarta para que se elija a mano.
        bool descartada = !MetodoPagoTicket.FormaValidaParaPue(forma);
        // An empty form here makes FaltaFormaDePago true, so the caller has to ask for the form by
        // hand rather than stamp PUE with an invalid one.
        if (descartada) forma = string.Empty;

        // The message depends on how the form was reached: an empty lot, a form from real
        // payments, a form discarded as invalid for PUE, or a default that was kept.
        string motivo = lote.Count == 0
            ? "Sin tickets en el lote: no hay saldo pendiente que reportar, se timbra en PUE."
            : segura
                ? $"Los {lote.Count} ticket(s) del lote están liquidados: se timbra en PUE con la "
                    + $"forma de pago {forma}, la de mayor importe entre lo que de verdad se cobró."
                : descartada
                    ? $"Los {lote.Count} ticket(s) del lote están liquidados: se timbra en PUE, pero no se "
                        + "pudo saber con qué se cobraron —sus formas de pago no tienen clave SAT o la tienen en 99, que solo va con PPD—. Hay que elegir la forma con la que se cobró."
                    : $"Los {lote.Count} ticket(s) del lote están liquidados: se timbra en PUE. No se "
                        + "pudo saber con qué se cobraron, así que se conserva la forma de pago capturada.";

        // Pending and pending-ticket count are always zero in PUE, so HayPendiente is false on
        // this path.
        return new DecisionConsolidada("PUE", forma, 0m, 0, motivo);
    }

    /// <summary>
    /// Revisa si incluir un ticket en la factura consolidada choca con haberlo amparado ya antes,
    /// y devuelve un hallazgo por cada uno que ocurra —sin forzar nada, para que el llamador los
    /// muestre antes de timbrar.
    /// </summary>
    /// <list type="bullet">
    ///   <item><description>
    ///   <b>Global</b>: un ticket de un cliente con nombre que entra a la global queda amparado
    ///   por ella y ese cliente ya no puede solicitar su propia factura; un ticket con saldo
    ///   pendiente quedaría declarado como cobrado.
    ///   </description></item>
    ///   <item><description>
    ///   <b>Individual</b>: un ticket de otro cliente con nombre quedaría amparado por la factura
    ///   de otra persona.
    ///   </description></item>
    /// </list>
    /// <para>
    /// La regla para saber si un ticket es de público general es
    /// <see cref="PuntosCalculo.ClienteAcumula"/> vuelta del revés: el mismo criterio con el que
    /// se suman puntos para el cliente, así el global, los puntos y este aviso no pueden discrepar
    /// sobre a quién consideran al público.
    /// </para>
    public static IReadOnlyList<HallazgoConsolidacion> Revisar(
        IEnumerable<TicketConsolidado> tickets,
        int idClienteReceptor,
        bool esGlobal,
        int idClientePredeterminado)
    {
        var hallazgos = new List<HallazgoConsolidacion>();

        foreach (TicketConsolidado t in (tickets ?? Enumerable.Empty<TicketConsolidado>()).OrderBy(x => x.IdVenta))
        {
            // The same public-general rule drives both the global and the per-customer checks, so
            // both read a ticket the same way.
            bool esPublicoGeneral = EsPublicoGeneral(t.IdCliente, t.NombreCliente, idClientePredeterminado);

            if (esGlobal)
            {
                // A named customer inside the global invoice is only a warning; the ticket stays
                // in the lot.
                if (!esPublicoGeneral)
                {
                    hallazgos.Add(new HallazgoConsolidacion(
                        AvisoConsolidacion.ClienteConNombreEnGlobal,
                        t.IdVenta,
                        Folio(t),
                        Nombre(t),
                        $"El ticket {Folio(t)} es de «{Nombre(t)}», un cliente con nombre. Si entra a " +
                        "la factura global quedará amparado por ella y ese cliente YA NO podrá pedir su propia factura."));
                }

                // In a global invoice a pending balance is also reported on its own, so one ticket
                // can raise two warnings.
                if (t.SaldoPendiente > 0m)
                {
                    hallazgos.Add(new HallazgoConsolidacion(
                        AvisoConsolidacion.PendienteEnGlobal,
                        t.IdVenta,
                        Folio(t),
                        Nombre(t),
                        $"El ticket {Folio(t)} tiene ${t.SaldoPendiente:N2} sin cobrar. La factura " +
                        "global se emite en PUE, así que lo declararía cobrado."));
                }
                // Global invoices skip the other-customer check, since there is no single
                // receiving customer to compare against.
                continue;
            }

            // Por cliente: una venta a nombre de otro cliente no le corresponde al receptor.
            if (!esPublicoGeneral && t.IdCliente > 0 && t.IdCliente != idClienteReceptor)
            {
                // Tickets with IdCliente of zero or below never raise this warning, even when they
                // carry a name.
                hallazgos.Add(new HallazgoConsolidacion(
                    AvisoConsolidacion.TicketDeOtroCliente,
                    t.IdVenta,
                    Folio(t),
                    Nombre(t),
                    $"El ticket {Folio(t)} es de «{Nombre(t)}», no del cliente al que se está " +
                    "emitiendo la factura. Se amparará su venta con la factura de otro."));
            }
        }

        return hallazgos;
    }

    /// <summary>
    /// Público general como lo decide el resto del sistema, para que el global no cuente a una
    /// misma persona de un modo y los puntos de otro.
    /// </summary>
    public static bool EsPublicoGeneral(int idCliente, string nombreCliente, int idClientePredeterminado)
    {
        // Null names are passed as empty. The last argument is fixed at true, so the answer
        // depends only on the id, the default id and the name.
        return !PuntosCalculo.ClienteAcumula(idCliente, idClientePredeterminado, nombreCliente ?? string.Empty, true);
    }

    // El folio es lo que el cliente y el SAT reconocen; el IdVenta solo cuando no lo hay.
    private static string Folio(TicketConsolidado t)
    {
        // The folio is trimmed so surrounding spaces don't show up in the messages.
        return !string.IsNullOrWhiteSpace(t.Folio) ? t.Folio.Trim() : t.IdVenta.ToString();
    }

    private static string Nombre(TicketConsolidado t)
    {
        // Without a name the id is shown instead, so a message always points to someone.
        return !string.IsNullOrWhiteSpace(t.NombreCliente) ? t.NombreCliente.Trim() : $"cliente {t.IdCliente}";
    }
}

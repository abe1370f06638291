using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cobranza;

// =====================================================================================
//  Plan de la cancelación de un complemento de pago: decide qué cobros se retiran de la caja
//  y qué impide cancelar.
//
//  El retiro no depende de que el corte de ese día siga abierto. Depende de una sola cosa:
//  que el cobro haya entrado a la caja y no se haya sacado ya.
//
//  Esta clase sólo PLANEA. No toca la base de datos ni el cobro activo.
// =====================================================================================
public static class CancelacionComplementoPlan
{
    /// <summary>Origen con el que se registra el asiento que regresa el dinero de la caja.</summary>
    public const string OrigenCancelacion = "CancelacionComplementoPago";

    /// <summary>Estatus de la cancelación mientras se espera la respuesta del receptor.</summary>
    public const string EstatusEnProceso = "EnProceso";

    /// <summary>Estatus cuando el receptor rechaza la cancelación.</summary>
    public const string EstatusRechazada = "Rechazada";

    /// <summary>Días hábiles que tiene el receptor para aceptar o rechazar la cancelación.</summary>
    public const int DiasHabilesAceptacion = 3;

    /// <summary>Día hábil de gracia que se suma a la ventana de aceptación antes de darla por vencida.</summary>
    public const int DiasHabilesGracia = 1;

    /// <summary>
    /// Blocks are checked before any cobro is looked at, and all that apply are collected so the
    /// caller can show every reason at once. Only one valid payment-receipt cancellation is planned
    /// per call; cobros are ignored while any block exists.
    /// </summary>
    public static Plan Planear(
        IReadOnlyList<CobroAsentado> cobros,
        bool timbrado,
        bool yaCancelado,
        IReadOnlyList<string>? complementosPosteriores = null)
    {
        var movimientos = new List<Movimiento>();
        var omitidos = new List<Omitido>();
        var bloqueos = new List<Bloqueo>();
        var posteriores = new List<string>();
        // Blank folios are dropped and the rest trimmed, so a list of only blanks does not block
        // and the folios shown to the cashier carry no stray spaces.
        if (complementosPosteriores != null)
            foreach (var folio in complementosPosteriores)
                if (!string.IsNullOrWhiteSpace(folio))
                    posteriores.Add(folio.Trim());

        // Un CFDI que nunca se timbró no existe ante el SAT: no hay comprobante que cancelar.
        if (!timbrado) bloqueos.Add(Bloqueo.SinTimbrar);

        // Cancelar dos veces el mismo complemento retiraría dos veces el mismo dinero.
        if (yaCancelado) bloqueos.Add(Bloqueo.YaCancelado);

        // Las parcialidades forman una cadena: cada complemento declara el saldo con que la
        // factura entró y el que le quedó, y el siguiente arranca de ése. Cancelar uno de en
        // medio deja a los posteriores declarando saldos que ya no se sostienen.
        if (posteriores.Count > 0) bloqueos.Add(Bloqueo.HayComplementosPosteriores);

        // With a block the plan carries no movements and no omitted cobros, even when cobros were
        // passed in.
        if (bloqueos.Count > 0) return new Plan(movimientos, omitidos, bloqueos, posteriores);

        // A null list plans nothing and is not an error; null entries inside it are skipped
        // silently, without an Omitido.
        foreach (var cobro in cobros ?? Array.Empty<CobroAsentado>())
        {
            if (cobro == null) continue;

            if (cobro.ImporteAsentado <= 0)
            {
                // Zero means the cobro was never booked into the till; a negative amount is kept
                // apart as invalid data so the cashier sees a different reason.
                omitidos.Add(new Omitido(cobro, cobro.ImporteAsentado == 0 ? Motivo.NuncaEntroACaja : Motivo.ImporteNoPositivo));
                continue;
            }

            // Only what is still in the till is withdrawn. Example: 500.00 booked and 200.00
            // already reversed plans a 300.00 withdrawal.
            var neto = cobro.ImporteAsentado - cobro.ImporteReversado;

            // Lo que ya se retiró de la caja no se vuelve a retirar.
            if (neto <= 0)
            {
                omitidos.Add(new Omitido(cobro, Motivo.YaReversado));
                continue;
            }

            // Sin forma de pago no se puede registrar un egreso: el corte quedaría descuadrado
            // sin poder saber de qué cuenta salió el dinero.
            if (cobro.IdFormaPago <= 0)
            {
                omitidos.Add(new Omitido(cobro, Motivo.SinFormaDeRegreso));
                continue;
            }

            // Each cobro becomes its own movement, keeping its IdPago and form of payment; the
            // amount is rounded to cents away from zero, so 12.345 becomes 12.35.
            movimientos.Add(new Movimiento(cobro.IdPago, cobro.IdFormaPago, Math.Round(neto, 2, MidpointRounding.AwayFromZero)));
        }

        return new Plan(movimientos, omitidos, bloqueos, posteriores);
    }

    /// <summary>
    /// A null Omitido gives an empty string rather than throwing.
    /// </summary>
    public static string DescribirMotivo(Omitido om) => om == null ? string.Empty : om.Motivo switch
    {
        Motivo.NuncaEntroACaja => "ese cobro nunca entró a la caja, así que no hay dinero que sacar",
        Motivo.YaReversado => "ese cobro ya se había retirado de la caja",
        Motivo.SinFormaDeRegreso => "el movimiento no tiene forma de pago, y retirarlo sin ella dejaría el corte descuadrado sin poder saber de qué cuenta salió",
        Motivo.ImporteNoPositivo => "el importe registrado en la caja no es válido",
        _ => "no se pudo retirar",
    };

    /// <summary>
    /// The folio list is only appended for HayComplementosPosteriores, and only when it has
    /// entries, so the text points to what must be cancelled first.
    /// </summary>
    public static string DescribirBloqueo(Bloqueo bloqueo, IReadOnlyList<string>? posteriores = null) => bloqueo switch
    {
        Bloqueo.SinTimbrar => "el complemento no está timbrado ante el SAT: no hay comprobante que cancelar.",
        Bloqueo.YaCancelado => "el complemento ya está cancelado.",
        Bloqueo.HayComplementosPosteriores =>
            "hay complementos POSTERIORES que amparan las mismas facturas. Las parcialidades son una cadena: " +
            "cada uno declara ante el SAT el saldo con que la factura entró y el que le quedó, y el " +
            "siguiente arranca de ése. Cancelar uno de en medio dejaría a los posteriores declarando " +
            "saldos que ya no se sostienen, y esos comprobantes ya están sellados. Se cancela en orden " +
            "inverso." +
            (posteriores != null && posteriores.Count > 0 ? " Cancele primero: " + string.Join(", ", posteriores) + "." : string.Empty),
        _ => "no se puede cancelar.",
    };

    /// <summary>
    /// Texto del estado de cancelación de un complemento. `cancelada` es lo que dice el SAT;
    /// `estatusCancelacion` es el estatus de la solicitud de cancelación (en proceso o rechazada).
    /// Una cancelación rechazada deja el pago vigente.
    /// </summary>
    public static string DescribirEstadoCancelacion(bool cancelada, string? estatusCancelacion)
    {
        if (cancelada) return "Cancelado";

        // Blank or null statuses count as none, so the receipt shows as Vigente; known statuses
        // match ignoring case and surrounding spaces.
        var estatus = string.IsNullOrWhiteSpace(estatusCancelacion) ? string.Empty : estatusCancelacion!.Trim();
        if (string.Equals(estatus, EstatusEnProceso, StringComparison.OrdinalIgnoreCase))
            return "En proceso (esperando al receptor)";
        if (string.Equals(estatus, EstatusRechazada, StringComparison.OrdinalIgnoreCase))
            return "Rechazada por el receptor";
        // An unknown status is shown as is, trimmed, rather than forced into one of the known
        // labels.
        return estatus.Length == 0 ? "Vigente" : estatus;
    }

    /// <summary>
    /// ¿El complemento cabe dentro del filtro pedido? Se decide sobre el mismo texto de estado que se muestra.
    /// </summary>
    public static bool CoincideConFiltro(FiltroEstado filtro, bool cancelada, string? estatusCancelacion)
    {
        // The filter is matched against the displayed label, so a change to a label in
        // DescribirEstadoCancelacion must be made here as well.
        if (filtro == FiltroEstado.Todos) return true;
        var etiqueta = DescribirEstadoCancelacion(cancelada, estatusCancelacion);
        return filtro switch
        {
            FiltroEstado.Cancelado => etiqueta == "Cancelado",
            FiltroEstado.EnProceso => etiqueta.StartsWith("En proceso", StringComparison.Ordinal),
            FiltroEstado.Rechazada => etiqueta.StartsWith(EstatusRechazada, StringComparison.Ordinal),
            FiltroEstado.Vigente => etiqueta != "Cancelado"
                && !etiqueta.StartsWith("En proceso", StringComparison.Ordinal)
                && !etiqueta.StartsWith(EstatusRechazada, StringComparison.Ordinal),
            _ => true,
        };
    }

    public static string EtiquetaFiltro(FiltroEstado filtro) => filtro switch
    {
        FiltroEstado.Todos => "Todos",
        FiltroEstado.Vigente => "Vigentes",
        FiltroEstado.EnProceso => "Cancelación en proceso",
        FiltroEstado.Rechazada => "Cancelación rechazada",
        FiltroEstado.Cancelado => "Cancelados",
        _ => filtro.ToString(),
    };

    /// <summary>
    /// ¿Ya venció la ventana que tiene el receptor para aceptar o rechazar la cancelación? Se cuentan días
    /// hábiles (sin sábado ni domingo) desde la solicitud, más el día de gracia. Sin fecha de solicitud no vence.
    /// </summary>
    public static bool VentanaAceptacionVencida(DateTime? fechaSolicitud, DateTime ahora)
    {
        // A missing or default request date never expires, and neither does a request dated after
        // "ahora", so bad dates cannot mark a request as overdue.
        if (!fechaSolicitud.HasValue) return false;
        if (fechaSolicitud.Value == default) return false;
        if (ahora < fechaSolicitud.Value) return false;

        // The window is 3 business days plus 1 grace day, counted from the request. Example: a
        // request made Friday at 10:00 expires Thursday at 10:00.
        var limite = SumarDiasHabiles(fechaSolicitud.Value, DiasHabilesAceptacion + DiasHabilesGracia);
        return ahora >= limite;
    }

    /// <summary>Suma días hábiles a una fecha, saltando sábados y domingos. La hora se conserva.</summary>
    public static DateTime SumarDiasHabiles(DateTime desde, int dias)
    {
        // Zero or negative days return the same date, without moving it to the next business day.
        if (dias <= 0) return desde;

        var fecha = desde;
        var contados = 0;
        var vueltas = 0;
        // The cap of 10000 iterations only bounds the loop; since only weekends are skipped, it is
        // never reached for realistic day counts.
        while (contados < dias && vueltas < 10000)
        {
            fecha = fecha.AddDays(1);
            vueltas++;
            if (fecha.DayOfWeek != DayOfWeek.Saturday && fecha.DayOfWeek != DayOfWeek.Sunday) contados++;
        }
        return fecha;
    }

    public enum Bloqueo { SinTimbrar, YaCancelado, HayComplementosPosteriores }

    /// <summary>
    /// Filtros de la lista de complementos por estado de cancelación.
    /// </summary>
    public enum FiltroEstado { Todos, Vigente, EnProceso, Rechazada, Cancelado }

    public enum Motivo { NuncaEntroACaja, YaReversado, SinFormaDeRegreso, ImporteNoPositivo }

    /// <summary>Un cobro del complemento tal como entró a la caja, con lo que ya se retiró de él.</summary>
    public sealed class CobroAsentado
    {
        public CobroAsentado(int idPago, int idFormaPago, decimal importeAsentado, decimal importeReversado)
        {
            IdPago = idPago;
            IdFormaPago = idFormaPago;
            ImporteAsentado = importeAsentado;
            ImporteReversado = importeReversado;
        }

        public int IdPago { get; }
        public int IdFormaPago { get; }
        public decimal ImporteAsentado { get; }
        public decimal ImporteReversado { get; }
    }

    public sealed class Movimiento
    {
        public Movimiento(int idPago, int idFormaPago, decimal importe)
        {
            IdPago = idPago;
            IdFormaPago = idFormaPago;
            Importe = importe;
        }

        public int IdPago { get; }
        public int IdFormaPago { get; }
        public decimal Importe { get; }
    }

    public sealed class Omitido
    {
        public Omitido(CobroAsentado cobro, Motivo motivo)
        {
            Cobro = cobro;
            Motivo = motivo;
        }

        public CobroAsentado Cobro { get; }
        public Motivo Motivo { get; }
    }

    public sealed class Plan
    {
        public Plan(IReadOnlyList<Movimiento> movimientos, IReadOnlyList<Omitido> omitidos, IReadOnlyList<Bloqueo> bloqueos,
                    IReadOnlyList<string> complementosPosteriores)
        {
            Movimientos = movimientos;
            Omitidos = omitidos;
            Bloqueos = bloqueos;
            ComplementosPosteriores = complementosPosteriores;
        }

        public IReadOnlyList<Movimiento> Movimientos { get; }
        public IReadOnlyList<Omitido> Omitidos { get; }
        public IReadOnlyList<Bloqueo> Bloqueos { get; }
        public IReadOnlyList<string> ComplementosPosteriores { get; }
        public bool SePuedeCancelar => Bloqueos.Count == 0;

        public decimal TotalARetirar
        {
            get
            {
                var suma = 0m;
                foreach (var m in Movimientos) suma += m.Importe;
                return suma;
            }
        }
    }

    /// <summary>
    /// El motivo del retiro, para el campo de comentarios del corte. Nombra el complemento concreto y,
    /// si se conoce, al cliente, para que se entienda fuera de contexto.
    /// </summary>
    public static string MotivoDelRetiro(string? folioComplemento, string? cliente = null)
    {
        var folio = string.IsNullOrWhiteSpace(folioComplemento) ? "(sin folio)" : folioComplemento.Trim();
        var motivo = "Cancelación de pago " + folio;
        if (!string.IsNullOrWhiteSpace(cliente)) motivo += " — " + cliente.Trim();
        return motivo;
    }
}

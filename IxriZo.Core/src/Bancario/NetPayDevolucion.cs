using IxriZo.Core.Devoluciones;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Devoluciones a tarjeta con NetPay: lo que aún se puede devolver de un cobro, el reparto de un
/// retiro entre los cobros del ticket, el estatus que ve la dueña y lo que le falta a cada
/// solicitud. Lógica pura; la bitácora (<c>dbo.NetPayDevoluciones</c>) vive en IxriZo.
/// </summary>
public static class NetPayDevolucion
{
    /// <summary>
    /// Una solicitud PENDIENTE más vieja que esto ya no está en camino (el intento espera a lo
    /// más 30 s el ticket y 60 s la devolución): NetPay no contestó y se ve "Sin confirmar".
    /// </summary>
    public static readonly TimeSpan VentanaPendiente = TimeSpan.FromMinutes(5);

    /// <summary>Centavos, redondeo comercial.</summary>
    public static decimal Redondear(decimal monto) => Math.Round(monto, 2, MidpointRounding.AwayFromZero);

    /// <summary>El motivo sin espacios sobrantes; vacío si no hay.</summary>
    public static string NormalizarMotivo(string? motivo) =>
        string.Join(" ", (motivo ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>El motivo por el que no se puede pedir la devolución; null si procede.</summary>
    public static string? Validar(decimal monto, decimal disponible, string? motivo)
    {
        if (monto <= 0m) return "El monto a devolver debe ser mayor que cero.";
        if (monto > Redondear(disponible))
            return disponible <= 0m
                ? "Ese cobro ya no tiene nada por devolver."
                : $"El monto es mayor que lo que queda por devolver de ese cobro ({disponible:C2}).";
        if (NormalizarMotivo(motivo).Length == 0) return "Escriba el motivo de la devolución.";
        return null;
    }

    /// <summary>
    /// Una solicitud cuenta contra el cobro salvo que se haya descartado o se haya pedido otra vez
    /// (la nueva solicitud es la que cuenta).
    /// </summary>
    private static bool Cuenta(SolicitudDevolucion s) => s.Resolucion is not ("DESCARTADA" or "REINTENTADA");

    /// <summary>Lo que queda por devolver de un cobro, descontadas sus solicitudes; nunca negativo.</summary>
    public static decimal Disponible(decimal montoCobro, IEnumerable<SolicitudDevolucion> solicitudes) =>
        Math.Max(0m, Redondear(montoCobro - solicitudes.Where(Cuenta).Sum(s => s.Monto)));

    /// <summary>
    /// Reparte un retiro entre los cobros del ticket, en su orden, hasta lo disponible de cada uno;
    /// lo que no cabe queda sin cubrir con su motivo.
    /// </summary>
    public static RepartoDevolucion Repartir(decimal monto, IReadOnlyList<CobroDevolvible> cobros)
    {
        var partes = new List<ParteDevolucion>();
        var resta = Redondear(monto);
        foreach (var c in cobros)
        {
            if (resta <= 0m) break;
            var parte = Math.Min(resta, Redondear(c.Disponible));
            if (parte <= 0m) continue;
            partes.Add(new ParteDevolucion(c, parte));
            resta = Redondear(resta - parte);
        }
        var sinCubrir = Math.Max(0m, resta);
        return new RepartoDevolucion(partes, sinCubrir,
            sinCubrir == 0m ? string.Empty
            : cobros.Count == 0 ? "el ticket no tiene cobros con NetPay."
            : "los cobros con NetPay del ticket ya no tienen saldo por devolver.");
    }

    /// <summary>
    /// Lo reintegrado por forma de pago de una devolución, sumando las solicitudes de NetPay que
    /// siguen vivas y aún no tienen su movimiento en el corte (las asentadas ya están en él).
    /// </summary>
    public static List<ReintegroForma> AjustarReintegrado(IEnumerable<ReintegroForma> reintegrado,
        IEnumerable<SolicitudDevolucion> solicitudes)
    {
        var r = reintegrado.ToList();
        foreach (var g in solicitudes.Where(s => Cuenta(s) && !s.Asentado && s.IdFormaPago > 0)
                     .GroupBy(s => s.IdFormaPago))
        {
            var suma = Redondear(g.Sum(s => s.Monto));
            var i = r.FindIndex(x => x.IdFormaPago == g.Key);
            if (i >= 0) r[i] = r[i] with { Monto = Redondear(r[i].Monto + suma) };
            else r.Add(new ReintegroForma(g.Key, "Forma " + g.Key, suma));
        }
        return r;
    }

    /// <summary>El estatus que se muestra: una PENDIENTE fuera de la ventana es SIN_CONFIRMAR.</summary>
    public static string EstatusVisible(string? estatus, DateTime fechaSolicitud, DateTime ahora)
    {
        var e = (estatus ?? string.Empty).Trim().ToUpperInvariant();
        return e == "PENDIENTE" && ahora - fechaSolicitud > VentanaPendiente ? "SIN_CONFIRMAR" : e;
    }

    /// <summary>Lo que todavía se puede hacer con la solicitud.</summary>
    public static AccionDevolucion Acciones(SolicitudDevolucion s, DateTime ahora)
    {
        var deTicket = s.Origen == "DEVOLUCION";
        if (s.Resolucion is not null)
            return s.Resolucion == "APLICADA" && deTicket && !s.Asentado
                ? AccionDevolucion.AsentarCorte : AccionDevolucion.Ninguna;
        switch (EstatusVisible(s.Estatus, s.FechaSolicitud ?? ahora, ahora))
        {
            case "APROBADA":
                return deTicket && !s.Asentado ? AccionDevolucion.AsentarCorte : AccionDevolucion.Ninguna;
            case "PENDIENTE":
                return AccionDevolucion.Ninguna;
            default:
                // RECHAZADA, NO_ENVIADA o SIN_CONFIRMAR: otra vez, confirmarla desde el portal,
                // regresarla de otra manera o aclararla con NetPay.
                var a = AccionDevolucion.Reintentar | AccionDevolucion.ConfirmarAplicada | AccionDevolucion.Descartar;
                if (!s.Asentado) a |= AccionDevolucion.Efectivo | AccionDevolucion.Vale;
                return a;
        }
    }

    /// <summary>Si a la solicitud le falta algo ahora mismo.</summary>
    public static bool PorResolver(SolicitudDevolucion s, DateTime ahora) => Acciones(s, ahora) != AccionDevolucion.Ninguna;

    /// <summary>El estatus visible en palabras.</summary>
    public static string Describir(string? estatusVisible) => estatusVisible switch
    {
        "PENDIENTE" => "Pendiente",
        "APROBADA" => "Aprobada",
        "RECHAZADA" => "Rechazada",
        "NO_ENVIADA" => "No enviada",
        "SIN_CONFIRMAR" => "Sin confirmar",
        _ => estatusVisible ?? string.Empty,
    };

    /// <summary>La resolución en palabras; vacío si no tiene.</summary>
    public static string DescribirResolucion(string? resolucion) => resolucion switch
    {
        null => string.Empty,
        "APLICADA" => "NetPay la aplicó",
        "EFECTIVO" => "Regresada en efectivo",
        "VALE" => "Regresada en vale",
        "DESCARTADA" => "Descartada",
        "REINTENTADA" => "Pedida otra vez",
        _ => resolucion,
    };
}

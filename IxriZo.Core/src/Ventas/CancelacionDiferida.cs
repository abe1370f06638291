using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Cancelación diferida de una venta: lo que se le puede conceder a una PERSONA,
/// lo que se puede resolver solo, y qué se le dice mientras decide.
/// </summary>
public static class CancelacionDiferida
{
    // Estados que entiende el dato.
    public const string EstadoPendiente = "Pendiente";
    public const string EstadoCancelada = "Cancelada";
    public const string EstadoOmitida = "Omitida";
    public const string EstadoDescartada = "Descartada";

    public static IReadOnlyList<string> Estados { get; } =
        [EstadoPendiente, EstadoCancelada, EstadoOmitida, EstadoDescartada];

    /// <summary>
    /// Lo que consulta el resolvedor: existencia, si ya estaba cancelada, si otra
    /// factura vigente la ampara, por qué no se puede completar y lo que habría que
    /// reintegrar, fiado o devolver.
    /// </summary>
    public sealed record Situacion(
        bool Existe,
        bool YaCancelada,
        string? Folio,
        string? FacturaViva,
        string? MotivoNoCompleta,
        IReadOnlyList<Reintegro> PorReintegrar,
        decimal CreditoVivo,
        decimal AbonadoALaVenta);

    /// <summary>Un movimiento de caja que la cancelación resolvería a contrapartida.</summary>
    public sealed record Reintegro(string Forma, decimal Monto);

    public enum Accion
    {
        /// <summary>Nada le quita ni le quedó a deber: se cancela sola.</summary>
        CancelarSola,

        /// <summary>Toca en una caja abierta: la termina una persona, con su corte.</summary>
        EsperarPersona,

        /// <summary>La venta ya está cancelada o ya no existe.</summary>
        Omitir
    }

    public sealed record Decision(Accion Accion, string Motivo, bool PersonaPuedeCancelar);

    /// <summary>
    /// Decide qué hacer con una venta pendiente.
    ///
    /// Se cancela sola SOLO si no le quita nada a una caja abierta y no le debe
    /// nada al cliente: sin reintegros, sin crédito y sin abonos. Todo lo demás lo
    /// termina una persona desde una caja abierta.
    ///
    /// Cuando el ticket lo ampara OTRA factura, o la cancelación no se puede
    /// completar, tampoco se cancela sola: se avisa, y quien revise decide.
    /// </summary>
    public static Decision Decidir(Situacion s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A blank folio shows a fixed text so the messages never carry an empty name.
        var folio = string.IsNullOrWhiteSpace(s.Folio) ? "(sin folio)" : s.Folio!.Trim();

        if (!s.Existe)
            return new Decision(Accion.Omitir,
                $"La venta {folio} ya no existe en el sistema: no hay nada que cancelar.",
                PersonaPuedeCancelar: false);

        if (s.YaCancelada)
            return new Decision(Accion.Omitir,
                $"La venta {folio} ya estaba cancelada.",
                PersonaPuedeCancelar: false);

        // A live invoice is checked before the amounts, so its message wins even when there is
        // money to return, and the person is not offered the cancel.
        if (!string.IsNullOrWhiteSpace(s.FacturaViva))
            return new Decision(Accion.EsperarPersona,
                $"El ticket {folio} tiene otra factura vigente ({s.FacturaViva!.Trim()}): cancelar la " +
                "venta la dejaría sin sustento. Cancele primero esa factura, o quite esta venta de " +
                "pendientes.",
                PersonaPuedeCancelar: false);

        // A reason it cannot complete also blocks cancelling by a person; the text tells them to
        // use a merchandise return instead.
        if (!string.IsNullOrWhiteSpace(s.MotivoNoCompleta))
            return new Decision(Accion.EsperarPersona,
                s.MotivoNoCompleta!.Trim() +
                " Lo demás se devuelve con una devolución de mercancía; quite esta venta de pendientes.",
                PersonaPuedeCancelar: false);

        // Zero or negative refunds are dropped, so a list with only such entries still lets the
        // sale cancel itself.
        var porReintegrar = (s.PorReintegrar ?? []).Where(r => r.Monto > 0).ToList();
        var aQuita = porReintegrar.Sum(r => r.Monto);

        var motivos = new List<string>();
        if (aQuita > 0)
            motivos.Add($"Cancelarla le quita {Pesos(aQuita)} a lo que espera una caja " +
                $"({string.Join(", ", porReintegrar.Select(r => $"{Nombre(r.Forma)} {Pesos(r.Monto)}"))}).");
        if (s.CreditoVivo > 0)
            motivos.Add($"Se le fiaron {Pesos(s.CreditoVivo)}: cancelarla mueve el rubro de crédito " +
                "del corte de la caja que la termine.");
        if (s.AbonadoALaVenta > 0)
            motivos.Add($"El cliente ya abonó {Pesos(s.AbonadoALaVenta)} a esta venta: hay que devolvérselo.");

        // Every reason found is joined into one message; only this path lets a person cancel from
        // an open till.
        if (motivos.Count > 0)
            return new Decision(Accion.EsperarPersona,
                string.Join(" ", motivos) + " La termina una persona desde una caja abierta.",
                PersonaPuedeCancelar: true);

        // Reached only when the sale exists, is not cancelled, has no other invoice or blocking
        // reason, and has no refund, credit or payment above zero.
        return new Decision(Accion.CancelarSola,
            $"La venta {folio} no le quita nada a ninguna caja ni le debe nada al cliente: se cancela sola.",
            PersonaPuedeCancelar: false);
    }

    /// <summary>
    /// Si la cancelación de una factura arrastra por regla a la venta: el comprobante
    /// es de ingreso (o, sin tipo, su serie no es de egreso) y queda al menos una
    /// venta viva.
    /// </summary>
    public static bool SeHeredaPorRegla(string? tipoComprobante, string? serie, int ventasVivas)
    {
        string tipo = (tipoComprobante ?? string.Empty).Trim();
        // Con tipo, decide ÉL: que el comprobante haya salido a nombre de un
        // receptor no convierte en ingreso un egreso. Sin tipo (una proyección que
        // aún no lo trae), la serie da la misma respuesta.
        var pideCancelar = tipo.Length > 0
            ? string.Equals(tipo, "I", StringComparison.OrdinalIgnoreCase)
            : !Fiscal.TimbradoUnicoTicket.EsEgreso(tipo, serie);

        // Even an income voucher is not inherited when no live sale remains.
        return pideCancelar && ventasVivas >= 1;
    }

    /// <summary>
    /// Cuándo se pidió la cancelación respecto de la frontera de la actualización:
    /// antes, después, o en la holgura alrededor de ella (dudosa).
    /// </summary>
    public static CancelacionDiferida.Epoca EpocaDeLaSolicitud(
        DateTime? fechaSolicitud, DateTime? fronteraLocal, bool mismaActualizacion)
        => EpocaDeLaSolicitud(
            fechaSolicitud,
            new Frontera(fronteraLocal, fronteraLocal, mismaActualizacion));

    public static Epoca EpocaDeLaSolicitud(DateTime? fechaSolicitud, Frontera frontera)
    {
        // A request made during the same update counts as before the boundary even without dates;
        // this check goes before the null checks on purpose.
        if (frontera.MismaActualizacion)
            return Epoca.Antes;

        // Any missing date makes the placement doubtful rather than guessing a side.
        if (!frontera.Desde.HasValue || !frontera.Hasta.HasValue || !fechaSolicitud.HasValue)
            return Epoca.Dudosa;

        // Strictly outside the margin only. Example: boundary 12:00, a request at 09:59 is before,
        // one at 10:00 is doubtful, and one at 14:01 is after.
        if (fechaSolicitud.Value < frontera.Desde.Value - MargenFrontera)
            return Epoca.Antes;
        if (fechaSolicitud.Value > frontera.Hasta.Value + MargenFrontera)
            return Epoca.Despues;
        return Epoca.Dudosa;
    }

    /// <summary>
    /// Ubica la frontera a partir de cuándo se aplicó la actualización y del desfase
    /// del reloj. Si se puede saber si el desfase ya estaba sumado, la frontera es un
    /// instante; si no, abarca las dos lecturas posibles.
    /// </summary>
    public static Frontera UbicarFrontera(DateTime? aplicada, DateTime? creada, int desfaseMinutos, DateTime ahoraServidor)
    {
        if (!aplicada.HasValue)
            return new Frontera(null, null, false);

        var vistaPorSuma = aplicada.Value.AddMinutes(desfaseMinutos);
        var vistaPorIgualdad = aplicada.Value;
        var duracionDesfase = TimeSpan.FromMinutes(desfaseMinutos);

        // true → suma; false → igualdad; null → no hay en qué apoyarse y la
        // frontera abarca las dos vistas.
        bool? porSuma = null;

        // With no offset both readings coincide, so choosing the sum loses nothing.
        if (desfaseMinutos == 0)
        {
            porSuma = true;
        }
        else if (creada.HasValue && duracionDesfase.Duration() > ToleranciaMismoMomento * 2)
        {
            if ((aplicada.Value - creada.Value).Duration() <= ToleranciaMismoMomento)
                porSuma = true;
            else if ((aplicada.Value - (creada.Value + duracionDesfase)).Duration() <= ToleranciaMismoMomento)
                porSuma = false;
        }

        // No evidence either way: the boundary spans both readings, and a request inside that span
        // plus the margin stays doubtful.
        if (porSuma is not bool suma)
        {
            var desde = vistaPorSuma < vistaPorIgualdad ? vistaPorSuma : vistaPorIgualdad;
            var hasta = vistaPorSuma < vistaPorIgualdad ? vistaPorIgualdad : vistaPorSuma;
            return new Frontera(desde, hasta, false);
        }

        var efectiva = suma ? vistaPorSuma : vistaPorIgualdad;
        // The server clock is shifted by the offset before comparing, so both sides sit on the
        // same clock as the boundary. Example: offset 60 min, now 10:00, boundary 10:50 gives a
        // distance of 10 min, inside the 15-minute window; a boundary of 11:10 gives −10 min and
        // is not the same update.
        var distancia = ahoraServidor + duracionDesfase - efectiva;

        return new Frontera(efectiva, efectiva,
            MismaActualizacion: distancia >= TimeSpan.Zero && distancia < VentanaMismaActualizacion);
    }

    /// <summary>El texto que le explica al cliente por qué lo pedido no se hizo.</summary>
    public static string ResultadoHeredadaDespues(DateTime fechaSolicitud)
        => "La cancelación de la factura se pidió el " +
           fechaSolicitud.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + ", con una versión que ya " +
           "guardaba lo elegido, sin marcar la venta: se respeta el NO. La regla anterior la había tomado por " +
           "una solicitud de antes de la versión 1.9.357.";

    /// <summary>
    /// El texto cuando el comprobante lo ampara otra factura vigente. La cancelación
    /// venía para sustituirla, y la venta sigue con su factura nueva.
    /// </summary>
    public static string ResultadoHeredadaConOtraFactura(string facturas)
        => "El ticket lo ampara otra factura vigente (" +
           (string.IsNullOrWhiteSpace(facturas) ? "sin folio" : facturas.Trim()) + "): la cancelación " +
           "de su factura era para sustituirla, y la venta sigue con su factura nueva.";

    /// <summary>Une los elementos no vacíos; pasado el tope, dice cuántos más hay.</summary>
    public static string ListaCorta(IEnumerable<string> elementos, int tope)
    {
        // A cap below one would leave nothing to list before the "y N más" tail.
        if (tope < 1) throw new ArgumentOutOfRangeException(nameof(tope));
        var todos = (elementos ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).ToList();
        if (todos.Count <= tope)
            return string.Join(", ", todos);
        // Example: five items with a cap of 2 gives "a, b y 3 más".
        return string.Join(", ", todos.Take(tope)) + $" y {todos.Count - tope} más";
    }

    public static string MotivoHeredado(string? motivoFactura)
    {
        var vivo = (motivoFactura ?? string.Empty).Trim();
        // The prefix always opens the reason so EsHeredado can recognise it; the invoice reason,
        // if any, follows after " | ".
        return vivo.Length == 0
            ? PrefijoHeredado + ", que no guardaba la venta: se cancela al confirmar el SAT, por regla."
            : PrefijoHeredado + ", que no guardaba la venta: se cancela al confirmar el SAT, por regla. | " + vivo;
    }

    /// <summary>
    /// The match is ordinal and ignores only leading spaces, so a change of case or accents in the
    /// prefix stops the recognition.
    /// </summary>
    public static bool EsHeredado(string? motivo)
        => (motivo ?? string.Empty).TrimStart().StartsWith(
            PrefijoHeredado,
            StringComparison.Ordinal);

    /// <summary>
    /// La expresión del estado de una venta, llamándose cancelación por lo que de
    /// verdad es — solicitada — en vez de mostrarse como una anulación cualquiera.
    /// Se recibe el alias de la tabla para que la misma frase sirva en varias consultas.
    /// </summary>
    public static string EstadoVentaSql(string alias, bool hayTablaPendientes)
    {
        // The alias is pasted straight into the SQL, so only letters, digits and underscore are
        // accepted.
        if (string.IsNullOrWhiteSpace(alias) || !alias.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            throw new ArgumentException("Alias inválido.", nameof(alias));

        var espera = hayTablaPendientes
            ? $" WHEN EXISTS (SELECT 1 FROM dbo.CancelacionVentaPendiente cvp WHERE cvp.IdVenta = {alias}.IdVenta AND cvp.Estado = N'{EstadoPendiente}')" +
              $" THEN N'{TextoVentaEnProceso}'"
            : string.Empty;

        // A real cancellation is checked before the pending row, so a cancelled sale never shows
        // as in process.
        return $"CASE WHEN {alias}.Cancelada = 1 THEN N'Cancelada'{espera} ELSE N'Activa' END";
    }

    public const string PrefijoHeredado = "Cancelación solicitada antes de la versión 1.9.357";
    public const string TextoVentaEnProceso = "En proceso de cancelación";

    public enum Epoca
    {
        Antes,
        Despues,
        Dudosa
    }

    public readonly record struct Frontera(DateTime? Desde, DateTime? Hasta, bool MismaActualizacion);

    // Holgura alrededor de la frontera dentro de la cual la solicitud queda dudosa.
    public static readonly TimeSpan MargenFrontera = TimeSpan.FromHours(2);

    // Distancia máxima al "ahora" del servidor para tomarla como la misma actualización.
    public static readonly TimeSpan VentanaMismaActualizacion = TimeSpan.FromMinutes(15);

    // Diferencia máxima para tomar dos eventos como nacidos juntos.
    public static readonly TimeSpan ToleranciaMismoMomento = TimeSpan.FromMinutes(10);

    public static string Pesos(decimal monto)
        => (monto < 0 ? "-$" : "$") + Math.Abs(Math.Round(monto, 2, MidpointRounding.AwayFromZero))
            .ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string Nombre(string? forma) => string.IsNullOrWhiteSpace(forma) ? "forma sin nombre" : forma!.Trim();
}

using System.Globalization;

namespace IxriZo.Core.Nomina;

/// <summary>
/// Cuando a un empleado ya se le generó un finiquito, generar otro ¿lo bloquea, le ofrece
/// reemplazarlo o le pregunta? La respuesta depende del estado del recibo existente (timbrado,
/// período cerrado, sin timbrar) y no de cómo se capturó el nuevo.
///
/// Reemplazar solo es legal mientras el finiquito vigente no tenga timbre fiscal: entonces
/// reemplazarlo es dejar el cálculo bien antes de timbrarlo.
///
/// Decidir es una función pura sobre el estado ya consultado, sin BD, sin reloj y sin ventana.
/// Por eso todo lo de abajo se puede probar sin levantar nada.
/// </summary>
public static class FiniquitoDuplicado
{
    /// <summary>
    /// Las cinco percepciones fiscales del finiquito (SAT): sueldo pendiente, aguinaldo,
    /// prima vacacional, prima de antigüedad e indemnización.
    /// </summary>
    public static readonly IReadOnlyList<string> ClavesDelFiniquito =
        ["001", "002", "021", "022", "023"];

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Un renglón del finiquito para comparar el antes y el después: la clave, el gravado y el
    /// exento de sus partidas.
    /// </summary>
    public sealed record Linea(string Clave, decimal Gravado, decimal Exento);

    /// <summary>Las acciones y la entidad con que se registra el finiquito en la bitácora.</summary>
    public const string AccionAlta = "NominaFiniquitoGenerado";
    public const string AccionReemplazo = "NominaFiniquitoReemplazado";
    public const string Entidad = "NominaRecibo";

    /// <summary>
    /// ¿Todavía está en pie? Cuenta todo lo que no está cancelado, no solo «las dos cosas malas».
    /// Un recibo que existiera sin calcular es de todos modos un finiquito generado. Generar otro
    /// encima sería pagar dos veces aunque nadie vea todavía el desglose.
    /// </summary>
    public static bool EsVigente(string? estadoRecibo)
        => !string.Equals((estadoRecibo ?? "").Trim(), "Cancelado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Ya lo timbró el SAT? Un recibo timbrado no se reemplaza: se cancela ante el SAT y se
    /// sustituye.
    /// </summary>
    /// <param name="estadoRecibo">El estado guardado del recibo.</param>
    public static bool EsTimbrado(string? estadoRecibo)
        => string.Equals((estadoRecibo ?? "").Trim(), "Timbrado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lo que el paso 1 le entrega a la pantalla; el paso 2 lo consulta otra vez justo antes de
    /// escribir. El finiquito marcado y vigente manda sobre el parecido. Un recibo de un solo día
    /// solo se decide cuando no hay un finiquito marcado vigente.
    /// </summary>
    /// <param name="marcado">El finiquito ya marcado como tal, o <c>null</c>.</param>
    /// <param name="parecido">Un recibo de un solo día que parece finiquito, o <c>null</c>.</param>
    public static DecisionFiniquito Decidir(FiniquitoExistente? marcado, FiniquitoExistente? parecido)
    {
        // A marked finiquito wins over a look-alike receipt only while it is not cancelled. A
        // cancelled marked finiquito falls through to the look-alike check below, as if there were
        // none.
        if (marcado is not null && EsVigente(marcado.EstadoRecibo))
        {
            var que = $"recibo {marcado.IdRecibo.ToString(Inv)}, con baja del {Fecha(marcado.FechaBaja)}";
            // A stamped receipt is checked before the closed period. A stamped finiquito is
            // therefore denied with the SAT message even when its period is also closed.
            if (EsTimbrado(marcado.EstadoRecibo))
                return new DecisionFiniquito(AccionFiniquito.Negar,
                    $"Este empleado ya tiene su finiquito timbrado ({que}). Un recibo timbrado no se reemplaza " +
                    "ni se genera otro de la misma relación laboral: si el cálculo estaba mal, se cancela ante el " +
                    "SAT y se sustituye.", marcado.IdRecibo);
            // Reaching this point means the receipt is unstamped, so the only remaining obstacle
            // to replacing it is the period state.
            if (PeriodoNominaCandado.EsCerrado(marcado.EstadoPeriodo))
                return new DecisionFiniquito(AccionFiniquito.Negar,
                    $"Este empleado ya tiene un finiquito ({que}) y su período está cerrado, así que no se puede " +
                    "reemplazar. Para corregirlo, reabra ese período en «Periodos y recibos» " +
                    "(lo autoriza quien tenga el permiso de cerrar períodos) y vuelva a generar el finiquito.",
                    marcado.IdRecibo);
            // A net of zero or less reads as "not yet calculated" rather than showing a $0.00
            // amount.
            var importe = marcado.Neto > 0 ? $"neto de ${Dinero(marcado.Neto)}" : "todavía sin calcular";
            return new DecisionFiniquito(AccionFiniquito.Reemplazar,
                // La confirmación dice en qué quedará el finiquito y qué se conserva:
                // reemplazar no mata el recibo, lo devuelve a Borrador y le vuelve a correr el cálculo.
                $"Este empleado ya tiene un finiquito sin timbrar ({que}, {importe}). ¿Reemplazar su cálculo por éste?"
                + Environment.NewLine + Environment.NewLine
                + "Se reemplazan las percepciones del finiquito —sueldo pendiente, aguinaldo, prima vacacional, "
                + "prima de antigüedad e indemnización— y el recibo vuelve a Borrador para calcularse otra vez. "
                + "Lo demás capturado en él (deducciones, préstamos, horas extra) se conserva, y el cálculo " +
                "anterior queda en la bitácora.", marcado.IdRecibo);
        }

        // This is reached only when there is no marked finiquito still standing. A cancelled
        // look-alike receipt does not trigger the question.
        if (parecido is not null && EsVigente(parecido.EstadoRecibo))
            return new DecisionFiniquito(AccionFiniquito.Preguntar,
                $"Este empleado ya tiene un recibo de un solo día, del {Fecha(parecido.FechaBaja)} " +
                $"(recibo {parecido.IdRecibo.ToString(Inv)}), que parece un finiquito generado antes de esta " +
                $"versión del sistema. " +
                "Otro finiquito vuelve a pagar TODO: si solo falta una diferencia, se paga con un recibo " +
                "aparte por esa diferencia." + Environment.NewLine + Environment.NewLine +
                "¿Generar otro finiquito completo de todas formas?", parecido.IdRecibo);

        // Generar always carries no message and no receipt id. The MotivoAlEscribir check relies
        // only on Accion for this case.
        return new DecisionFiniquito(AccionFiniquito.Generar, null, null);
    }

    /// <summary>
    /// Dice por qué ya no se puede guardar lo que se confirmó. Devuelve <c>null</c> si sí se puede.
    /// Con un id a reemplazar solo pasa un Reemplazar de ese mismo id. Sin id pasa Generar, o un
    /// Preguntar que el calculista confirmó. Negar devuelve su propio mensaje; lo demás pide
    /// cerrar la ventana y volver a abrirla.
    /// </summary>
    /// <param name="decision">Lo decidido sobre el estado vigente AHORA.</param>
    /// <param name="reemplazar">El id que el operador vio y confirmó, o <c>null</c> si se confirmó generar nuevo.</param>
    /// <param name="confirmoParecido">Si el calculista clicó «Sí» en el aviso de finiquitos parecidos.</param>
    public static string? MotivoAlEscribir(
        DecisionFiniquito decision, int? reemplazar, bool confirmoParecido)
    {
        if (decision is null) throw new ArgumentNullException(nameof(decision));

        // With no id confirmed, a Reemplazar decision here means a finiquito appeared after step
        // 1. It is rejected, not silently replaced.
        if (!reemplazar.HasValue)
        {
            if (decision.Accion == AccionFiniquito.Generar)
                return null;
            // Preguntar passes only with the operator's explicit confirmation. Without it, the
            // flow falls to the "close and reopen" message.
            if (decision.Accion == AccionFiniquito.Preguntar && confirmoParecido)
                return null;
            // Negar reuses the decision's own message, so the reason shown matches what step 1
            // would say now.
            return decision.Accion == AccionFiniquito.Negar
                ? decision.Mensaje
                : $"Mientras se capturaba, se generó otro finiquito de este empleado " +
                  $"(recibo {decision.IdRecibo?.ToString(Inv)}) desde otra caja. " +
                  "Cierre esta ventana y vuelva a abrirla para ver el que quedó.";
        }

        // The ids must match. A Reemplazar aimed at a different receipt than the one the operator
        // saw is rejected.
        if (decision.Accion == AccionFiniquito.Reemplazar && decision.IdRecibo == reemplazar)
            return null;
        return decision.Accion == AccionFiniquito.Negar
            ? decision.Mensaje
            : "El finiquito de este empleado cambió mientras se capturaba (se timbró, se cerró su período o se generó otro). " +
              "Cierre esta ventana y vuelva a abrirla.";
    }

    /// <summary>Lo que queda en la bitácora del reemplazo: el «cómo estaba» y el «cómo quedó».</summary>
    /// <param name="causa">La clave SAT de la causa, ya formateada.</param>
    public static string DetalleReemplazo(int idRecibo, DateTime bajaAntes,
        IEnumerable<Linea> antes, DateTime bajaDespues, string causa,
        IEnumerable<Linea> despues) =>
        $"Recibo {idRecibo.ToString(Inv)}. Antes: baja del {Fecha(bajaAntes)}; {DescribirLineas(antes)}. " +
        $"Después: baja del {Fecha(bajaDespues)}, causa {causa}; {DescribirLineas(despues)}.";

    /// <summary>El detalle del alta en la bitácora.</summary>
    public static string DetalleAlta(int idRecibo, DateTime baja, string causa, IEnumerable<Linea> lineas) =>
        $"Recibo {idRecibo.ToString(Inv)}, baja del {Fecha(baja)}, causa {causa}; {DescribirLineas(lineas)}.";

    /// <summary>
    /// Un renglón por clave, ordenado por la clave, con el importe (gravado + exento) y, si lo
    /// hay, el exento.
    /// </summary>
    public static string DescribirLineas(IEnumerable<Linea>? lineas)
    {
        // Null lists and null lines are tolerated. The ordinal sort keeps the log text identical
        // whatever order the lines arrive in.
        var ordenadas = (lineas ?? Enumerable.Empty<Linea>())
            .Where(x => x != null)
            .OrderBy(x => x.Clave, StringComparer.Ordinal)
            .ToList();
        if (ordenadas.Count == 0) return "sin percepciones del finiquito";
        // The amount is taxed plus exempt. For example, 002 with 1000 taxed and 500 exempt gives
        // "002 $1,500.00 (exento $500.00)". A zero exempt part is omitted.
        return string.Join("; ", ordenadas.Select(x =>
            $"{x.Clave} ${Dinero(x.Gravado + x.Exento)}"
            + (x.Exento != 0 ? $" (exento ${Dinero(x.Exento)})" : "")));
    }

    /// <summary>
    /// The invariant culture keeps dates and amounts in the log independent of the machine's
    /// regional settings.
    /// </summary>
    private  static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", Inv);

    private static string Dinero(decimal v) => v.ToString("#,##0.00", Inv);
}


namespace IxriZo.Core.Contabilidad;

/// Anulación de una póliza de diario.
///
/// El libro del diario no se borra: en un mes que ya se declaró, un asiento desaparecido
/// deja la balanza de comprobación sin cuadrar contra el SAT. Anular es estampar UN
/// contra-asiento espejo —mismas cuentas, cargos y abonos invertidos— en un periodo abierto.
/// Así la balanza de comprobación de cada periodo cerrado sigue siendo exactamente lo que en
/// ese periodo se manifestó.
///
/// Toda la lógica vive aquí y es pura (sin base de datos ni reloj), para probarse sin base de datos.
public static class PolizaAnulacionPlan
{
    public const string OrigenAnulacion   = "Anulacion";
    public const string EstatusCancelada  = "Cancelada";
    public const string EstatusRegistrada = "Registrada";
    public const string EstatusAnulada    = "Anulada";
    /// <summary>
    /// Equal in value to EstatusRegistrada: after cancelling, the original keeps counting in
    /// reports and its reversal is what offsets it.
    /// </summary>
    public const string EstatusTrasAnular = "Registrada";

    public const string ModuloCierre = "Cierre";

    /// El motivo se imprime en el libro y va a quedar guardado: más de 300 no entran ahí.
    public const int MinimoMotivo = 5;
    public const int MaximoMotivo = 300;

    /// ¿La póliza con esta bandera SÍ cuenta en los libros?
    ///
    /// Vacío cuenta como registrada: las pólizas captadas antes de las banderas siguen
    /// vigentes. Cualquier otro estatus que no sea «Registrada» no cuenta.
    public static bool CuentaEnReportes(string? estatus)
        => string.IsNullOrWhiteSpace(estatus)
        || string.Equals(estatus.Trim(), EstatusRegistrada, StringComparison.OrdinalIgnoreCase);

    /// ¿Anulada de verdad?
    ///
    /// Una póliza con contra-asiento está anulada aunque su encabezado no lo diga; sin él,
    /// lo está si el encabezado dice «Cancelada» o «Anulada».
    public static bool EstaAnulada(string? estatusPoliza, bool tieneContraAsiento)
        => tieneContraAsiento
        || (estatusPoliza?.Trim()?.Equals(EstatusCancelada,  StringComparison.OrdinalIgnoreCase) ?? false)
        || (estatusPoliza?.Trim()?.Equals(EstatusAnulada,    StringComparison.OrdinalIgnoreCase) ?? false);

    /// Cómo se enseña el estatus: «Anulada» si lo está; si no, el estatus tal cual, y las
    /// pólizas viejas sin estatus se muestran como Registrada.
    public static string EstatusParaMostrar(string? estatus, bool tieneContraAsiento)
        => EstaAnulada(estatus, tieneContraAsiento) ? EstatusAnulada
         : string.IsNullOrWhiteSpace(estatus) ? EstatusRegistrada
         : estatus.Trim();

    /// ¿Qué cuenta una anulación?
    ///
    /// `periodos` es la lista de periodos contables del ejercicio; sin ella, el contra-asiento
    /// se asienta en el mes de `hoy` si la póliza es de otro mes.
    ///
    /// `fechaDelHecho` es la fecha en que se descubrió la falta que motiva la anulación. Si es
    /// posterior a la póliza, el contra-asiento se fecha ahí; `null` cae a la fecha de la póliza.
    public static PlanAnulacion Calcular(
        PolizaParaAnular? poliza,
        IReadOnlyList<PeriodoContable> periodos,
        string? motivoUsuario,
        DateTime hoy,
        DateTime? fechaDelHecho = null)
    {
        // Every refusal returns an empty plan with default date and FechaAjustada false; only the
        // unbalanced case also reports the totals.
        if (poliza is null)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                "No se indicó qué póliza anular.");

        // Primero que no esté anulada ya: un segundo contra-asiento movería el saldo al revés.
        if (EstaAnulada(poliza.Estatus, poliza.YaTieneContraAsiento))
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"La póliza #{poliza.IdPoliza} ya está ANULADA: su contra-asiento ya está en el libro. " +
                "Anularla otra vez emitiría un segundo contra-asiento y el saldo quedaría movido al revés.");

        // Lo que no cuenta en los libros (borradores y otros estatus) no tiene nada que anular;
        // cada caso lleva su propio mensaje.
        if (!CuentaEnReportes(poliza.Estatus))
        {
            // Draft status is checked inside the not-counting branch, so a draft gets its own
            // guidance rather than the generic message.
            if (PolizaBorradorPlan.EsBorrador(poliza.Estatus))
                return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                    $"La póliza #{poliza.IdPoliza} es un DOCUMENTO PRELIMINAR: todavía no está en los libros, así " +
                    "que no hay nada que anular. Si está mal, se descarta en Contabilidad → Documentos preliminares.");

            string queDice = poliza.Estatus?.Trim() ?? "";
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"La póliza #{poliza.IdPoliza} está en estatus «{queDice}»: no cuenta en los " +
                "libros, así que no hay nada que anular.");
        }

        // La póliza del cierre de ejercicio no se anula con contra-asiento: el camino es volver
        // a aplicar el cierre. Se identifica por módulo, no por concepto.
        if (string.Equals(poliza.Modulo?.Trim(), ModuloCierre, StringComparison.OrdinalIgnoreCase))
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"La póliza #{poliza.IdPoliza} es del CIERRE de ejercicio y no se anula: su contra-asiento " +
                "dejaría el ejercicio contando como cerrado y los saldos de apertura del año siguiente vivos.\n\n" +
                "Si después del cierre cambió algo del ejercicio, vuelva a Contabilidad → Cierre de ejercicio " +
                "y presione Aplicar cierre: el sistema registra una póliza COMPLEMENTARIA.");

        // A reversal entry carries Registrada status after cancelling, so it passes the earlier
        // checks and is stopped only by this flag.
        if (poliza.EsContraAsiento)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"La póliza #{poliza.IdPoliza} ES un contra-asiento y no se puede anular. Anularlo " +
                "repondría el importe de la póliza original, que sigue en el libro, así que el libro lo tendría dos veces y la balanza cuadraría igual.\n\n" +
                "Si la anulación fue un error, capture de nuevo el asiento: deja rastro de las tres cosas que pasaron.");

        if (poliza.Partidas is null || poliza.Partidas.Count == 0)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"La póliza #{poliza.IdPoliza} no tiene partidas: no hay nada que deshacer.");

        // The motive is trimmed before its length checks, so whitespace alone never satisfies the
        // minimum of 5.
        var motivo = (motivoUsuario ?? "").Trim();
        if (motivo.Length < MinimoMotivo)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                "Falta el MOTIVO de la anulación. Sin él, el movimiento es indistinguible de una pérdida de datos: alguien va a preguntar por qué cambió el saldo del mes y no habrá con qué contestarle.");

        if (motivo.Length > MaximoMotivo)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"El motivo tiene {motivo.Length} caracteres y el libro guarda hasta {MaximoMotivo}. " +
                "Resúmalo; si hace falta más detalle, déjelo en el documento que origina la póliza.");

        // Fecha del hecho si es posterior a la póliza; si no, la de la póliza.
        var fechaPropuesta = fechaDelHecho is { } h && h.Date > poliza.Fecha.Date
            ? h
            : poliza.Fecha;
        var fecha = fechaPropuesta.Date;
        var ajustado = false;
        var sinPeriodos = periodos is null || periodos.Count == 0;
        if (sinPeriodos)
        {
            // Only year and month are compared, so a policy from earlier this month keeps its own
            // date without adjustment.
            if (fecha.Year != hoy.Year || fecha.Month != hoy.Month)
            {
                // Sin periodos no se sabe si el mes de la póliza ya se declaró: el contra-asiento
                // va al mes actual y no reescribe un mes anterior.
                fecha = hoy.Date;
                ajustado = true;
            }
        }
        else if (!PeriodoAbiertoEn(periodos!, fecha))
        {
            // The search starts from today, not from the policy's date, so the reversal never
            // lands in a period earlier than needed for today.
            var abierto = PrimerPeriodoAbierto(periodos!, hoy.Date);
            if (abierto is null || abierto.Value.Date < poliza.Fecha.Date)
                return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                    $"El periodo de la póliza ({fecha:MM/yyyy}) está CERRADO y no hay ningún periodo " +
                    "abierto donde asentar el contra-asiento.\n\n" +
                    "Abra el periodo en Contabilidad → Periodos contables. Meter el contra-asiento en un mes ya cerrado cambiaría la balanza de un periodo que quizá ya se declaró.");

            // A period-adjusted date replaces both the policy date and any later discovery date.
            fecha = abierto.Value;
            ajustado = true;
        }

        // Se descartan las partidas en cero: no hay nada que invertir en ellas.
        var invertidas = new List<PartidaIngreso>(poliza.Partidas.Count);
        foreach (var p in poliza.Partidas)
        {
            // Rows with both sides at zero are skipped, so the reversal can have fewer rows than
            // the original and the row count in the explanation reflects only the reversed ones.
            if (p.Cargo == 0m && p.Abono == 0m) continue;   // nada que deshacer en un renglón vacío
            invertidas.Add(new PartidaIngreso(
                p.Cuenta,
                Recortar("Anulación: " + p.Concepto, 200),
                // INTERCAMBIADOS: el abono pasa a cargo y el cargo a abono.
                p.Abono,
                p.Cargo));
        }

        // Si TODAS estaban en cero, el contra-asiento no tendría una sola partida.
        if (invertidas.Count == 0)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", 0m, 0m, false,
                $"Todas las partidas de la póliza #{poliza.IdPoliza} están en cero: " +
                "no hay nada que deshacer.");

        // Amounts are rounded to cents before the balance check, so differences under half a cent
        // from stored precision don't block the reversal.
        var cargos = Math.Round(invertidas.Sum(p => p.Cargo), 2);
        var abonos = Math.Round(invertidas.Sum(p => p.Abono), 2);

        // Una póliza descuadrada produciría un contra-asiento descuadrado.
        if (Math.Abs(cargos - abonos) >= 0.005m)
            return new PlanAnulacion(Array.Empty<PartidaIngreso>(), default, "", cargos, abonos, false,
                $"La póliza #{poliza.IdPoliza} NO CUADRA en el libro (cargos {cargos:N2} contra abonos {abonos:N2}), " +
                "así que su contra-asiento tampoco cuadraría. Eso es un defecto del asiento " +
                "original y se revisa antes de anularlo.");

        // The header concept is also capped at 200; with a long folio the motive can be cut even
        // though it passed the 300-character check.
        var concepto = Recortar(
            $"Anulación de la póliza #{poliza.IdPoliza}" +
            (string.IsNullOrWhiteSpace(poliza.Folio) ? "" : " (" + poliza.Folio + ")") +
            ": " + motivo, 200);

        var donde = !ajustado
            ? $"El contra-asiento se asienta el {fecha:dd/MM/yyyy}, en el mismo periodo de la póliza."
            : sinPeriodos
                ? $"La póliza es de {poliza.Fecha:MM/yyyy} y no hay periodos contables dados de alta, así " +
                  $"que el contra-asiento se asienta HOY, {fecha:dd/MM/yyyy}: sin periodos no se sabe si ese " +
                  $"mes ya se declaró, y anular no reescribe un mes anterior. La balanza de {poliza.Fecha:MM/yyyy} NO cambia."
                : $"El periodo de la póliza ({poliza.Fecha:MM/yyyy}) está CERRADO, así que el " +
                  $"contra-asiento se asienta el {fecha:dd/MM/yyyy}, en el periodo abierto. La balanza de {poliza.Fecha:MM/yyyy} NO cambia: si ya se declaró, sigue correspondiendo.";

        return new PlanAnulacion(
            invertidas, fecha, concepto, cargos, abonos, ajustado,
            $"{invertidas.Count} renglón(es) por {cargos:N2}, con cada importe del lado contrario. {donde}");
    }

    /// ¿Cae la fecha dentro de un periodo abierto?
    public static bool PeriodoAbiertoEn(IReadOnlyList<PeriodoContable> periodos, DateTime fecha)
    {
        if (periodos is null) return false;
        // The first period containing the date decides; if periods overlap, list order matters and
        // later matches are never consulted.
        foreach (var p in periodos)
            if (p.Contiene(fecha)) return p.Estado != EstadoPeriodo.Cerrado;
        return false;
    }

    /// El periodo abierto donde asentar un contra-asiento cuyo mes ya está cerrado: hoy si
    /// cae dentro de uno abierto; si no, el inicio del próximo abierto, o el fin del último
    /// abierto anterior.
    public static DateTime? PrimerPeriodoAbierto(IReadOnlyList<PeriodoContable> periodos, DateTime hoy)
    {
        // Returns null only when no open period is found; the caller then refuses the reversal.
        if (periodos is null || periodos.Count == 0) return null;
        // When today falls inside an open period, today is returned unchanged, even if a later
        // open period also exists.
        if (PeriodoAbiertoEn(periodos, hoy)) return hoy;

        // Only periods starting on or after today qualify as "next"; the earliest of them wins. A
        // period that started before today and is still open but doesn't contain today is never
        // chosen here.
        var proximo = periodos.Where(p => p.Estado != EstadoPeriodo.Cerrado && p.Inicio >= hoy)
                              .OrderBy(p => p.Inicio).FirstOrDefault();
        if (proximo is not null) return proximo.Inicio.Date;

        // With no later open period, the latest open period that ended before today is used, dated
        // at its last day, so the reversal lands as close to today as possible.
        var previo = periodos.Where(p => p.Estado != EstadoPeriodo.Cerrado && p.Fin < hoy)
                             .OrderByDescending(p => p.Inicio).FirstOrDefault();
        return previo?.Fin.Date;
    }

    private static string Recortar(string s, int max)
    {
        s = (s ?? "").Trim();
        // Cuts by UTF-16 length, after trimming; null becomes empty.
        return s.Length <= max ? s : s[..max];
    }
}

// Segunda copia de PlanAnulacion: la completa está en PolizaAnulacion.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
/// Resultado del cálculo. Puro: la base de datos y el reloj se resuelven afuera.
public sealed record PlanAnulacion(
    IReadOnlyList<PartidaIngreso> Partidas,
    DateTime Fecha,
    string Concepto,
    decimal Cargos,
    decimal Abonos,
    bool FechaAjustada,
    string Justificacion);
#endif

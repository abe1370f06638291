using System.Globalization;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Core.Produccion;

/// <summary>
/// Una póliza de producción ya asentada en el libro: con qué fecha se registró y
/// en qué estatus quedó.
/// </summary>
/// <param name="IdPoliza">Número de la póliza en el libro.</param>
/// <param name="Fecha">Fecha del asiento.</param>
/// <param name="Estatus">«Activa» o «Cancelada».</param>
/// <param name="Partidas">Donde se cargó y abonó el importe de la orden.</param>
public sealed record PolizaRegistrada(
    int IdPoliza,
    DateTime Fecha,
    string Estatus,
    IReadOnlyList<PartidaPoliza> Partidas);

/// <summary>
/// Veredicto completo de la regeneración, en un solo paso: qué pasa y, cuando se
/// puede, la póliza ya armada con su fecha y su concepto. Reusa exactamente lo que
/// usa el registro normal (<see cref="ProduccionPoliza.Construir"/> y
/// <see cref="FechaAsientoContable"/>).
/// </summary>
/// <param name="Motivo">Resultado de decidir.</param>
/// <param name="Mensaje">Lo que se le dice al usuario.</param>
/// <param name="Poliza">La póliza armada; <c>null</c> cuando no procede.</param>
/// <param name="CuentasFaltantes">Qué cuentas faltan, ya con nombre, cuando se sabe.</param>
/// <param name="FechaAsiento">Fecha en la que cae la póliza o habría caído.</param>
/// <param name="FechaMovida">Si se movió a hoy desde la fecha del hecho.</param>
/// <param name="Concepto">Concepto que llevará la póliza.</param>
/// <param name="EsReversa">Si se trata de la contra-póliza de una cancelación
/// (<see cref="PolizaProduccionRegeneracion.DecidirReversa"/>).</param>
public sealed record VeredictoRegeneracionPoliza(
    MotivoRegeneracionPoliza Motivo,
    string Mensaje,
    Poliza? Poliza,
    IReadOnlyList<string> CuentasFaltantes,
    DateTime FechaAsiento,
    bool FechaMovida,
    string Concepto,
    bool EsReversa = false)
{
    /// <summary>Si la pantalla puede confirmar el registro.</summary>
    public bool Procede => Motivo == MotivoRegeneracionPoliza.Procede;
}

/// <summary>
/// Regeneración de la póliza contable de una orden de producción aplicada sin ella,
/// y póliza de cancelación de una orden cancelada.
/// </summary>
/// <remarks>
/// Reusa las decisiones probadas en vez de duplicarlas: el desvío de fecha sale de
/// <see cref="FechaAsientoContable"/>, y la póliza de <see cref="ProduccionPoliza"/>,
/// a partir del costo que la orden guardó al aplicarse.
/// </remarks>
public static class PolizaProduccionRegeneracion
{
    /// <summary>Ruta de la pantalla de cuentas y pólizas de producción: donde se capturan
    /// las cuentas que falten y donde se consulta la póliza resultante.</summary>
    public const string RutaCuentas = "Producción → Contabilidad (cuentas / pólizas)";

    /// <summary>Casilla de la misma pantalla: con ella apagada no se genera (ni
    /// regenera) ninguna póliza de producción.</summary>
    public const string CasillaHabilitada = "Generar póliza al aplicar órdenes";

    /// <summary>Ruta de los periodos contables.</summary>
    public const string RutaPeriodos = "Contabilidad → Periodos contables";

    /// <summary>Largo máximo del concepto de una partida: el de la reversa le suma un
    /// prefijo al original, así que se recorta a este largo.</summary>
    public const int LargoConceptoPartida = 200;

    /// <summary>Prefijo de los conceptos de las partidas de la reversa, que las marca
    /// como cancelación.</summary>
    public const string PrefijoPartidaReversa = "Cancelación — ";

    /// <summary>
    /// Dates and amounts are formatted with the invariant culture, so concepts read dd/MM/yyyy and
    /// #,##0.00 whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Concepto con el que se asienta la orden. Si la póliza se movió de fecha,
    /// el concepto dice <b>cuándo se aplicó</b>, para no dejar el asiento sin rastro.</summary>
    public static string ConceptoDe(string folio, DateTime? fechaAplicacion, bool fechaMovida)
    {
        var concepto = "Producción orden " + folio;
        // The application date is only mentioned when the date moved. Without an application date
        // the concept stays plain even if moved.
        if (!fechaMovida || fechaAplicacion is not { } aplicada) return concepto;
        return concepto + " (aplicada el " + aplicada.ToString("dd/MM/yyyy", Inv) + ")";
    }

    /// <summary>
    /// Concepto del asiento de cancelación: el folio de la orden y la póliza a la que
    /// reversa; si la fecha se movió, también cuándo se canceló.
    /// </summary>
    public static string ConceptoReversa(string? folio, int idPolizaOriginal, DateTime fechaOriginal, DateTime? fechaCancelacion, bool fechaMovida)
    {
        // A null folio leaves an empty gap instead of failing. The original entry's number and
        // date are always cited.
        var concepto = $"Cancelación orden {folio ?? ""} (reversa la póliza {idPolizaOriginal} del {fechaOriginal.ToString("dd/MM/yyyy", Inv)})";
        // The cancellation date is appended only when the date moved and that date is known.
        if (!fechaMovida || fechaCancelacion is not { } cancelada) return concepto;
        return concepto + "; cancelada el " + cancelada.ToString("dd/MM/yyyy", Inv);
    }

    /// <summary>
    /// La contra-póliza: las mismas partidas con Cargo y Abono invertidos y el concepto
    /// marcado como cancelación, recortado al largo de la partida.
    /// </summary>
    public static Poliza Reversa(IReadOnlyList<PartidaPoliza> original)
    {
        // A null list gives an entry with no lines and zero totals, not an exception.
        var partidas = (original ?? System.Array.Empty<PartidaPoliza>())
            .Select(p => new PartidaPoliza(
                p.Cuenta,
                Acotar(PrefijoPartidaReversa + p.Concepto, LargoConceptoPartida),
                p.Abono,
                p.Cargo))
            .ToList();

        // These sums are taken after the swap, so the reversal's charges equal the original's
        // credits, and the other way round.
        var cargos = partidas.Sum(p => p.Cargo);
        var abonos = partidas.Sum(p => p.Abono);
        // Totals are rounded to cents, matching how the amount is shown in the message.
        return new Poliza(partidas, Math.Round(cargos, 2), Math.Round(abonos, 2));
    }

    /// <summary>
    /// Decide la regeneración de la póliza de una orden terminada, en un solo paso.
    /// </summary>
    public static VeredictoRegeneracionPoliza Decidir(
        string? folio,
        string? estado,
        bool yaContabilizada,
        bool contabilidadHabilitada,
        CuentasProduccion? cuentas,
        CostoProduccion? costo,
        decimal valorSubproductos,
        DateTime? fechaAplicacion,
        IEnumerable<PeriodoContable> periodos,
        DateTime ahora)
    {
        // A blank folio is shown as a fixed placeholder, so messages never read "orden  ".
        var f = string.IsNullOrWhiteSpace(folio) ? "(sin folio)" : folio.Trim();
        // A null status becomes empty and is compared trimmed and case-insensitively.
        var e = (estado ?? string.Empty).Trim();
        var vacia = System.Array.Empty<string>();
        // Refusals report the application date, or now when the order has none. They never carry a
        // moved date.
        var fechaBase = fechaAplicacion ?? ahora;
        // Every refusal has no entry and FechaMovida false. Its concept is built as if the date
        // had not moved.
        VeredictoRegeneracionPoliza No(MotivoRegeneracionPoliza m, string msg, IReadOnlyList<string>? faltan = null)
            => new(m, msg, Poliza: null, faltan ?? vacia, fechaBase, FechaMovida: false, Concepto: ConceptoDe(f, fechaAplicacion, fechaMovida: false));

        // Cancelada o no aplicada, no hay producción que contabilizar, y lo dice con
        // su propio motivo.
        if (e.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
            return No(MotivoRegeneracionPoliza.Cancelada,
                $"La orden {f} está cancelada: su movimiento se reversó y no hay producción que contabilizar.");
        // Any status other than Terminada is rejected here, including an empty one, which the
        // message shows as "sin estado".
        if (!e.Equals("Terminada", StringComparison.OrdinalIgnoreCase))
            return No(MotivoRegeneracionPoliza.NoTerminada,
                $"La orden {f} está «{(e.Length == 0 ? "sin estado" : e)}»: todavía no se aplica, así que no movió " +
                "inventario que contabilizar. Su póliza se genera al aplicarla.");

        // La póliza ya en el libro manda sobre la casilla y sobre las cuentas: una orden
        // que ya tiene su asiento no se regenera.
        if (yaContabilizada)
            return No(MotivoRegeneracionPoliza.YaContabilizada,
                $"La orden {f} ya tiene su póliza: se consulta en {RutaCuentas}. Regenerarla no la duplicaría.");

        // Con la casilla apagada no se genera ninguna póliza, así que esta pregunta va
        // antes que las cuentas.
        if (!contabilidadHabilitada)
            return No(MotivoRegeneracionPoliza.ContabilidadApagada,
                $"La contabilidad de producción está apagada (casilla «{CasillaHabilitada}» de {RutaCuentas}). " +
                "Mientras esté apagada no se genera ni se regenera ninguna póliza de producción.");

        // Sin costos guardados no hay importe: la orden se aplicó sin costo, y eso es
        // asunto de corregir costos, no de contabilizar.
        var cos = cuentas ?? new CuentasProduccion("", "", "", "", "");
        // The entry is built before the accounts are checked, using empty accounts if none were
        // given. This way a zero cost is reported as SinImporte even when accounts are also
        // missing. Moving the account check above this would change which reason the user sees.
        var poliza = ProduccionPoliza.Construir(costo ?? default, valorSubproductos, cos);
        // An entry with no lines is taken to mean no stored cost; no separate null check on costo
        // is made here.
        if (poliza.Partidas.Count == 0)
            return No(MotivoRegeneracionPoliza.SinImporte,
                $"La orden {f} no tiene costos guardados (material, mano de obra e indirectos en cero): no hay importe que contabilizar.");

        var faltan = new List<string>();
        // Finished goods and raw material are always required once there is an amount, whatever
        // the cost breakdown.
        if (Vacia(cos.ProductoTerminado)) faltan.Add("Producto terminado");
        if (Vacia(cos.MateriaPrima)) faltan.Add("Materia prima");
        // La mano de obra, los indirectos y los subproductos solo faltan si hay
        // importe que las use.
        if (Math.Round(costo!.Value.ManoObra, 2) != 0m && Vacia(cos.ManoObra)) faltan.Add("Mano de obra");
        if (Math.Round(costo!.Value.Indirectos, 2) != 0m && Vacia(cos.Indirectos)) faltan.Add("Gastos indirectos");
        // The by-products account is only required when their value rounds to something other than
        // zero.
        if (Math.Round(valorSubproductos, 2) != 0m && Vacia(cos.Subproductos)) faltan.Add("Subproductos");
        if (faltan.Count > 0)
            return No(MotivoRegeneracionPoliza.FaltanCuentas,
                $"Para la póliza de la orden {f} faltan las cuentas contables de: {string.Join(", ", faltan)}. " +
                $"Se capturan en {RutaCuentas}.", faltan);

        // The period is resolved only after every other refusal, so a closed period is reported
        // only for an order that could otherwise be posted.
        var fa = FechaAsientoContable.Resolver(fechaAplicacion, periodos, ahora);
        // SinDonde means both the period of the event and today's period are closed, so there is
        // nowhere to post.
        if (fa.SinDonde)
            return No(MotivoRegeneracionPoliza.SinPeriodoAbierto,
                $"La orden {f} se aplicó en el periodo {fa.PeriodoDelHecho}, que está CERRADO, y el de hoy " +
                $"({fa.PeriodoDeHoy}) también: no hay dónde registrar la póliza. Se abre el periodo actual en {RutaPeriodos}.");

        var movida = fa.Movida;
        var fecha = fa.Fecha;
        // The note is added only when the date was moved. It explains the date shown in the
        // message, which would otherwise differ from when the order was applied.
        var nota = movida
            ? $"\n\nLa orden se aplicó el {fechaBase.ToString("dd/MM/yyyy", Inv)}, en el periodo {fa.PeriodoDelHecho}, que está CERRADO: un mes ya declarado no cambia, así que la póliza se " +
              "registra hoy, en el periodo abierto, y su concepto dice cuándo se aplicó."
            : "";

        return new VeredictoRegeneracionPoliza(
            MotivoRegeneracionPoliza.Procede,
            $"Se registrará la póliza de la orden {f}: cargos y abonos por " +
            $"${poliza.TotalCargos.ToString("#,##0.00", Inv)} en {poliza.Partidas.Count} partida(s), con fecha " +
            $"{fecha.ToString("dd/MM/yyyy", Inv)}. Sale de los costos que la orden guardó al aplicarse." + nota,
            poliza,
            vacia,
            fecha,
            movida,
            ConceptoDe(f, fechaAplicacion, movida));
    }

    /// <summary>
    /// Decide la póliza de cancelación de una orden cancelada: reversa su póliza de
    /// producción. Cae en el periodo en que se reconoce la cancelación
    /// (<see cref="FechaAsientoContable"/>) y se mueve a hoy si aquel está cerrado.
    /// </summary>
    public static VeredictoRegeneracionPoliza DecidirReversa(
        string? folio,
        string? estado,
        PolizaRegistrada? original,
        int originalesVivas,
        bool yaReversada,
        DateTime? fechaCancelacion,
        IEnumerable<PeriodoContable> periodos,
        DateTime ahora)
    {
        var f = string.IsNullOrWhiteSpace(folio) ? "(sin folio)" : folio.Trim();
        var e = (estado ?? string.Empty).Trim();
        var vacia = System.Array.Empty<string>();
        // A missing cancellation date falls back to now, both for refusals and for the note about
        // a moved date.
        var fechaBase = fechaCancelacion ?? ahora;
        VeredictoRegeneracionPoliza No(MotivoRegeneracionPoliza m, string msg)
            => new(m, msg, Poliza: null, vacia, fechaBase, FechaMovida: false,
                Concepto: original is null ? "Cancelación orden " + f : ConceptoReversa(f, original.IdPoliza, original.Fecha, fechaCancelacion, fechaMovida: false),
                EsReversa: true);

        // Checks run in this order: status, original entry present, already reversed, original
        // cancelled in the ledger, no lines, then period. An order that is not cancelled is
        // rejected before its entry is looked at.
        if (!e.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
            return No(MotivoRegeneracionPoliza.NoCancelada,
                $"La orden {f} no está cancelada: su póliza de producción sigue vigente y no se reversa.");

        if (original is null)
            return No(MotivoRegeneracionPoliza.SinPolizaQueReversar,
                $"La orden {f} está cancelada y no tiene póliza de producción: no hay asiento que reversar.");

        // Having a reversal already takes priority over the state of the original entry.
        if (yaReversada)
            return No(MotivoRegeneracionPoliza.YaContabilizada,
                $"La cancelación de la orden {f} ya tiene su póliza: la de producción está reversada. Se consulta en {RutaCuentas}.");

        // Una póliza marcada «Cancelada» en el libro no cuenta: reversarla produciría un
        // asiento sobre un importe que ya no existe.
        if ((original.Estatus ?? "").Trim().Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
            return No(MotivoRegeneracionPoliza.SinPolizaQueReversar,
                "La póliza de producción de la orden " + f + " ya está marcada «Cancelada» en el libro: no cuenta en los reportes y no se reversa otra vez.");

        // A null line list is treated like an empty one.
        if (original.Partidas is null || original.Partidas.Count == 0)
            return No(MotivoRegeneracionPoliza.SinImporte,
                "La póliza de producción de la orden " + f + " no tiene partidas: no hay importe que reversar.");

        // The date comes from the cancellation date, not from the original entry's date.
        var fa = FechaAsientoContable.Resolver(fechaCancelacion, periodos, ahora);
        if (fa.SinDonde)
            return No(MotivoRegeneracionPoliza.SinPeriodoAbierto,
                $"La orden {f} se canceló en el periodo {fa.PeriodoDelHecho}, que está CERRADO, y el de hoy " +
                $"({fa.PeriodoDeHoy}) también: no hay dónde registrar la póliza de cancelación. Se abre el periodo " +
                $"actual en {RutaPeriodos}.");

        // The reversal is built from the first entry passed in. When originalesVivas is greater
        // than 1, the message still proceeds but adds a warning about the other entries.
        var reversa = Reversa(original.Partidas);
        return new VeredictoRegeneracionPoliza(
            MotivoRegeneracionPoliza.Procede,
            $"Se registrará la póliza de cancelación de la orden {f}: reversa la póliza de producción " +
            $"{original.IdPoliza} del {original.Fecha.ToString("dd/MM/yyyy", Inv)}, con las mismas cuentas y cargos y abonos invertidos, por " +
            $"${reversa.TotalCargos.ToString("#,##0.00", Inv)} en {reversa.Partidas.Count} partida(s), con fecha " +
            $"{fa.Fecha.ToString("dd/MM/yyyy", Inv)}." +
            (fa.Movida ? $"\n\nLa orden se canceló el {fechaBase.ToString("dd/MM/yyyy", Inv)}, en el periodo {fa.PeriodoDelHecho}, que está CERRADO: la póliza se registra hoy, en el periodo abierto, y " +
              "su concepto dice cuándo se canceló." : "") +
            (originalesVivas > 1
                ? $"\n\nAviso: la orden tiene {originalesVivas} pólizas de producción en el libro. Se reversa la primera; " +
                  $"las demás son duplicados que hay que revisar en {RutaCuentas}."
                : ""),
            reversa,
            vacia,
            fa.Fecha,
            fa.Movida,
            ConceptoReversa(f, original.IdPoliza, original.Fecha, fechaCancelacion, fa.Movida),
            EsReversa: true);
    }

    /// <summary>
    /// Whitespace-only account codes count as missing.
    /// </summary>
    private static bool Vacia(string s) => string.IsNullOrWhiteSpace(s);

    /// <summary>Acota sin partir un par sustituto: si el corte deja la mitad alta al final,
    /// se queda fuera con ella.</summary>
    private static string Acotar(string s, int largo)
    {
        if (s.Length <= largo) return s;
        // The cut must not split a surrogate pair. If the last kept character is a high surrogate,
        // it is dropped along with its low half. For example, with largo 200 and a high surrogate
        // at index 199, the result has 199 characters instead of 200.
        var corte = char.IsHighSurrogate(s[largo - 1]) ? largo - 1 : largo;
        return s[..corte];
    }
}

/// <summary>
/// Una línea de la receta de producción de un artículo: qué insumo (o recurso) se
/// consume, en qué cantidad <b>base</b> por unidad de resultado, y el porcentaje de
/// merma que se añade.
/// </summary>
/// <param name="IdArticulo">Insumo o recurso que interviene en la producción.</param>
/// <param name="CantidadBase">Cantidad base por unidad de resultado.</param>
/// <param name="MermaPct">Porcentaje de merma que se añade.</param>
public readonly record struct InsumoReceta(int IdArticulo, decimal CantidadBase, decimal MermaPct);

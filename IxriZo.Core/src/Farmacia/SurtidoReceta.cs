using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Farmacia;

public static class SurtidoReceta
{
    public const string RecetaPendiente = "PENDIENTE";
    public const string RecetaSurtidaParcial = "SURTIDA_PARCIAL";
    public const string RecetaSurtida = "SURTIDA";
    public const string RecetaVencida = "VENCIDA";
    public const string RecetaCancelada = "CANCELADA";

    public const string LineaPendiente = "PENDIENTE";
    public const string LineaParcial = "SURTIDO_PARCIAL";
    public const string LineaCompleta = "SURTIDO_COMPLETO";

    public const int Decimales = 4;

    private static readonly DateTime FechaMinima = new(1900, 1, 1);

    public sealed record RecetaGuardada(int IdReceta, DateTime FechaEmision, DateTime? FechaVencimiento, string? Estado, int MaxSurtidos, int SurtidosRealizados, bool Retenida);

    public sealed record LineaGuardada(int IdDetalle, int IdArticulo, decimal CantidadRecetada, decimal CantidadSurtida, int? DiasTratamiento, bool EsControlado);

    public sealed record Pedido(int IdArticulo, decimal Cantidad, decimal? CantidadRecetada, int? DiasTratamiento, bool EsControlado, int? TopeUnidades, string? Articulo);

    public enum OrigenLinea { Nueva, Existente, Recapturada }

    public sealed record PlanLinea(
        int IdArticulo, string Articulo, int? IdDetalle, OrigenLinea Origen,
        decimal CantidadRecetada, int DiasTratamiento, decimal SurtidaAntes, decimal Surtir, DateTime FinTratamiento)
    {
        public decimal SurtidaDespues => SurtidaAntes + Surtir;

        public decimal Pendiente => Math.Max(0m, CantidadRecetada - SurtidaDespues);

        /// <summary>
        /// Filling more than prescribed also counts as complete; Pendiente stays at zero instead of
        /// going negative.
        /// </summary>
        public string Estado => SurtidaDespues >= CantidadRecetada ? LineaCompleta : LineaParcial;
    }

    public sealed record Plan(
        bool Permitido, string Motivo, bool RecetaNueva,
        DateTime FechaEmision, DateTime? Vence, int SurtidosAntes, int MaxSurtidos,
        bool LlevaControlado, string EstadoReceta,
        IReadOnlyList<PlanLinea> Lineas)
    {
        /// <summary>Es el número de surtido que se captura ahora.</summary>
        public int NumeroSurtido => SurtidosAntes + 1;

        /// <summary>
        /// Used up only when the plan is allowed; a refused plan is never reported as used up even
        /// if its status works out to SURTIDA.
        /// </summary>
        public bool Agotada => Permitido && EstadoReceta == RecetaSurtida;
    }

    /// <summary>Fila de soporte de una venta: una línea de detalle surtida de un surtido activo.</summary>
    public sealed record FilaSurtida(
        int IdSurtidoDetalle, int IdSurtido, int IdReceta, int IdDetalle, int IdArticulo,
        decimal CantidadSurtida, decimal CantidadDevuelta, bool SurtidoCancelado);

    /// <summary>Lo que hay que revertir porque se canceló o se devolvió por completo una venta.</summary>
    public sealed record Reversa(
        IReadOnlyList<(int IdSurtidoDetalle, decimal CantidadDevueltaNueva)> Devoluciones,
        IReadOnlyList<int> SurtidosCancelados,
        IReadOnlyList<(int IdSurtido, decimal Restar)> RestarSurtido,
        IReadOnlyList<(int IdSurtido, int Restar)> RestarSurtidos,
        IReadOnlyList<int> RecetasAfectadas,
        IReadOnlyList<(int IdArticulo, decimal Restar)> SinReceta)
    {
        /// <summary>
        /// SinReceta alone does not count as a change, because it writes nothing to the fill rows.
        /// </summary>
        public bool HayCambios => Devoluciones.Count > 0 || SurtidosCancelados.Count > 0
                                  || RestarSurtido.Count > 0 || RestarSurtidos.Count > 0;
    }

    /// <summary>
    /// Decide si el medicamento se puede sacar y con qué. Es pura, sin acceso a datos: lo guardado de la
    /// receta y de sus líneas manda sobre lo que se captura ahora.
    /// </summary>
    public static Plan Planear(
        RecetaGuardada? receta,
        IReadOnlyList<LineaGuardada> lineasGuardadas,
        IReadOnlyList<Pedido> pedidos,
        DateTime fechaEmisionCapturada,
        int diasVigenciaTipo,
        int maxSurtidosTipo,
        DateTime hoy)
    {
        var motivos = new List<string>();
        var lineasGuardadasLista = lineasGuardadas ?? Array.Empty<LineaGuardada>();
        var hoyD = hoy.Date;
        var nueva = receta == null;

        // FECHA Y VIGENCIA.
        // Una receta nueva necesita fecha de emisión y no puede ser posterior a hoy.
        var fechaReceta = nueva ? fechaEmisionCapturada.Date : receta!.FechaEmision.Date;
        // Dates before 1900 count as not captured, which covers a default DateTime; with no date,
        // the expiry and treatment checks are skipped instead of reporting a false expiry.
        var fechaCaptura = fechaReceta >= FechaMinima;
        if (nueva)
        {
            if (!fechaCaptura) motivos.Add("Capture la fecha de la receta.");
            else if (fechaReceta > hoyD) motivos.Add($"La fecha de la receta ({Fecha(fechaReceta)}) es posterior a hoy ({Fecha(hoyD)}).");
        }

        // El vencimiento que manda es el que quedó guardado: si se ajusta a mano no debe volver a calcularse.
        var vence = nueva || receta!.FechaVencimiento == null
            ? Vencimiento(fechaReceta, diasVigenciaTipo)
            : receta!.FechaVencimiento.Value.Date;
        // The prescription can be filled on its expiry day itself; it is refused from the next day
        // on.
        if (fechaCaptura && vence != null && hoyD > vence.Value)
            motivos.Add($"La receta del {Fecha(fechaReceta)} se podía surtir hasta el {Fecha(vence.Value)}.");

        // La receta guardada conserva su propio máximo de surtidos, aunque después cambie el catálogo.
        var maximo = Math.Max(1, nueva ? maxSurtidosTipo : receta!.MaxSurtidos);
        var surtidosAntes = nueva ? 0 : Math.Max(0, receta!.SurtidosRealizados);

        // ESTADO.
        if (!nueva)
        {
            // The stored status is compared after trimming and uppercasing, so "cancelada " still
            // blocks the fill.
            var estado = (receta!.Estado ?? string.Empty).Trim().ToUpperInvariant();
            if (estado == RecetaCancelada) motivos.Add("La receta está cancelada: no se surte.");
            if (estado == RecetaVencida) motivos.Add("La receta está marcada como vencida: no se surte.");
            if (receta!.Retenida) motivos.Add("La receta ya se retuvo en la farmacia: no se vuelve a surtir.");
        }

        // Los renglones repetidos del mismo medicamento se juntan en uno solo.
        var medicamentos = Combinar(pedidos, motivos);
        if (medicamentos.Count == 0)
            motivos.Add("No hay ningún medicamento que surtir de esta receta.");

        // Una línea controlada guardada cuenta aunque esta tanda ya no la traiga.
        var llevaControlado = medicamentos.Any(m => m.EsControlado)
                              || lineasGuardadasLista.Any(l => l.EsControlado);
        if (!nueva)
        {
            // The fill limit applies only to prescriptions with a controlled line; others can be
            // filled again until their amounts run out.
            if (llevaControlado && surtidosAntes >= maximo)
                motivos.Add($"Esta receta ya se surtió {surtidosAntes} {Veces(surtidosAntes)} y, con un medicamento controlado, " +
                            $"su tipo permite {maximo}.");
        }

        // LÍNEAS.
        var lineas = new List<PlanLinea>();
        foreach (var m in medicamentos)
        {
            var nombre = Nombre(m.Articulo);
            if (m.Cantidad <= 0)
            {
                motivos.Add($"La cantidad de {nombre} tiene que ser mayor que cero.");
                continue;
            }

            // Lo guardado en este folio manda sobre lo que se capture ahora: el recetado y los días de
            // tratamiento.
            var previa = lineasGuardadasLista.FirstOrDefault(l => l.IdArticulo == m.IdArticulo);
            // Only a saved line that already has treatment days is treated as existing; one saved
            // without days falls through and is recaptured with the typed amount and days.
            if (previa != null && previa.DiasTratamiento is > 0)
            {
                // La línea ya tenía con qué surtirla: comprueba que la tanda no rebase lo que queda del recetado.
                var topeGuardado = Redondear(previa.CantidadRecetada - previa.CantidadSurtida);
                if (topeGuardado <= 0)
                    motivos.Add($"De {nombre} ya se surtió todo lo recetado ({Cifra(previa.CantidadRecetada)}).");
                else if (m.Cantidad > topeGuardado)
                    motivos.Add($"De {nombre} la receta ampara {Cifra(topeGuardado)} más y se piden {Cifra(m.Cantidad)}: " +
                                $"capture {Cifra(topeGuardado)} o menos.");

                // El fin del tratamiento se calcula con los días guardados.
                var fin = FinTratamiento(fechaReceta, previa.DiasTratamiento.Value);
                if (fechaCaptura) RevisarTratamiento(motivos, nombre, fechaReceta, previa.DiasTratamiento.Value, fin, hoyD);

                lineas.Add(new PlanLinea(m.IdArticulo, Texto(m.Articulo), previa.IdDetalle, OrigenLinea.Existente,
                    previa.CantidadRecetada, previa.DiasTratamiento.Value, previa.CantidadSurtida, m.Cantidad, fin));
                continue;
            }

            // Sin línea guardada completa se usa lo capturado: el recetado tiene que cubrir lo ya surtido más
            // lo que se pide, y hacen falta los días de tratamiento.
            var origen = previa == null ? OrigenLinea.Nueva : OrigenLinea.Recapturada;
            // For a recaptured line, what the saved line already filled still counts against the
            // newly typed prescribed amount.
            var surtidoPrevio = Math.Max(0m, previa?.CantidadSurtida ?? 0m);
            var recetada = Redondear(m.CantidadRecetada ?? 0m);
            var dias = m.DiasTratamiento ?? 0;
            if (recetada <= 0)
            {
                motivos.Add(origen == OrigenLinea.Nueva
                    ? $"Capture cuánto recetó el médico de {nombre}."
                    : $"Capture cuánto recetó el médico de {nombre}: la receta se registró antes sin ese dato y ya se " +
                      $"surtieron {Cifra(surtidoPrevio)}.");
            }
            else if (recetada < Redondear(surtidoPrevio + m.Cantidad))
            {
                motivos.Add(surtidoPrevio > 0
                    ? $"De {nombre} se capturó menos recetado ({Cifra(recetada)}) que lo ya surtido ({Cifra(surtidoPrevio)}) " +
                      $"más lo que se pide ({Cifra(m.Cantidad)})."
                    : $"De {nombre} se piden {Cifra(m.Cantidad)} y se capturó que el médico recetó {Cifra(recetada)}.");
            }
            if (dias <= 0)
                motivos.Add($"Capture los días de tratamiento de {nombre}.");

            // Un controlado con recetado capturado se revisa contra su tope de unidades.
            if (m.EsControlado && recetada > 0)
            {
                var topeResuelto = ReglaRecetaControlado.RevisarUnidades(recetada, m.TopeUnidades, m.Articulo);
                if (topeResuelto != null) motivos.Add(topeResuelto);
            }

            // With no days typed, the end date falls on the prescription date itself; the date
            // check below is skipped in that case, so no second message is added.
            var fecha = FinTratamiento(fechaReceta, Math.Max(0, dias));
            if (fechaCaptura && dias > 0) RevisarTratamiento(motivos, nombre, fechaReceta, dias, fecha, hoyD);

            lineas.Add(new PlanLinea(m.IdArticulo, Texto(m.Articulo), previa?.IdDetalle, origen, recetada, Math.Max(0, dias),
                                     surtidoPrevio, m.Cantidad, fecha));
        }

        // El estado final suma también lo que ya estaba guardado que esta tanda no trae (otro renglón de la
        // misma receta), para no marcarla como surtida antes de tiempo.
        var despues = new List<(decimal Recetada, decimal Surtida)>();
        // A saved line counts only if no planned line uses its IdDetalle; new lines carry a null
        // IdDetalle and so never hide a saved one.
        foreach (var g in lineasGuardadasLista)
            if (!lineas.Any(l => l.IdDetalle == g.IdDetalle)) despues.Add((g.CantidadRecetada, g.CantidadSurtida));
        foreach (var l in lineas) despues.Add((l.CantidadRecetada, l.SurtidaDespues));

        // The status is worked out as if this fill had already happened, hence the +1 on the
        // previous fills.
        var estadoReceta = Estado(despues, surtidosAntes + 1, maximo, llevaControlado);

        // Permission is granted only when no reason was collected; all reasons are returned
        // together, one per line, so the user sees them all at once.
        return new Plan(motivos.Count == 0, string.Join("\n", motivos), nueva, fechaReceta, vence, surtidosAntes, maximo,
            llevaControlado, estadoReceta, lineas);
    }

    /// <summary>
    /// El estado de la receta a partir de sus líneas. Se agota al surtir todas sus líneas; con un
    /// controlado, también al llegar a su máximo de surtidos.
    /// </summary>
    public static string Estado(IEnumerable<(decimal Recetada, decimal Surtida)>? lineas, int surtidosRealizados, int maxSurtidos, bool llevaControlado)
    {
        var todas = (lineas ?? Array.Empty<(decimal Recetada, decimal Surtida)>()).ToList();

        // With no fills and nothing filled on any line the prescription stays pending, even if it
        // has no lines.
        if (surtidosRealizados <= 0 && todas.All(x => x.Surtida <= 0))
            return RecetaPendiente;

        // An empty list never counts as fully filled; without a controlled drug the status then
        // stays partial.
        var agotada = todas.Count > 0 && todas.All(x => x.Surtida >= x.Recetada);
        // With a controlled drug the prescription is used up on reaching its maximum fills, even
        // if its lines still have amounts pending.
        var agotadaControlado = llevaControlado && surtidosRealizados >= Math.Max(1, maxSurtidos);

        return agotada || agotadaControlado ? RecetaSurtida : RecetaSurtidaParcial;
    }

    /// <summary>El estado de una línea de surtido o de receta.</summary>
    public static string EstadoLinea(decimal recetada, decimal surtida)
        => surtida <= 0 ? LineaPendiente : surtida >= recetada ? LineaCompleta : LineaParcial;

    /// <summary>La fecha de vencimiento según los días de vigencia del tipo; sin días de vigencia no vence.</summary>
    public static DateTime? Vencimiento(DateTime fechaReceta, int diasVigencia)
        => diasVigencia <= 0 || fechaReceta.Date < FechaMinima ? null : fechaReceta.Date.AddDays(diasVigencia);

    /// <summary>La receta se puede surtir hasta ese día dentro de los días de tratamiento.</summary>
    public static DateTime FinTratamiento(DateTime fechaReceta, int diasTratamiento)
        => fechaReceta.Date.AddDays(Math.Max(0, diasTratamiento));

    /// <summary>Resumen en una línea de lo que un renglón recetó, surtido y pendiente.</summary>
    public static string Describir(PlanLinea l)
    {
        if (l == null) return string.Empty;
        var fin = l.DiasTratamiento > 0 ? " · hasta el " + Fecha(l.FinTratamiento) : string.Empty;
        var previo = l.SurtidaAntes > 0 ? " · ya surtido " + Cifra(l.SurtidaAntes) : string.Empty;
        return $"Recetado {Cifra(l.CantidadRecetada)}{previo} · hoy {Cifra(l.Surtir)} · quedan {Cifra(l.Pendiente)}{fin}";
    }

    /// <summary>
    /// Qué debe revertirse a raíz de cancelar una venta (<paramref name="filasDeLaVenta"/> son todas sus
    /// filas de soporte, surtidas y devueltas). Es solo lectura.
    /// </summary>
    public static Reversa PlanearCancelacion(IReadOnlyList<FilaSurtida> filasDeLaVenta)
    {
        var antes = (filasDeLaVenta ?? Array.Empty<FilaSurtida>()).Where(f => f != null).ToList();
        // Cancelling marks every row as cancelled but leaves CantidadDevuelta as it was, so a
        // cancellation produces no Devoluciones, only cancelled fills and subtractions.
        var despues = antes.Select(f => f with { SurtidoCancelado = true }).ToList();
        return Diferencia(antes, despues, new List<(int, decimal)>());
    }

    /// <summary>
    /// Qué debe revertirse a raíz de una devolución de producto o una nota de crédito por artículos:
    /// <paramref name="devueltoAhoraPorArticulo"/> son solo las unidades que esta ocasión devuelve, sumadas
    /// por artículo. Cada unidad devuelta se abona a las filas no canceladas del artículo, empezando por la
    /// más reciente, hasta liquidar su saldo; lo que ni eso cubre queda como devuelto sin receta. Es solo lectura.
    /// </summary>
    public static Reversa PlanearDevolucion(
        IReadOnlyList<FilaSurtida> filasDeLaVenta,
        IReadOnlyDictionary<int, decimal> devueltoAhoraPorArticulo)
    {
        var antes = (filasDeLaVenta ?? Array.Empty<FilaSurtida>()).Where(f => f != null).ToList();
        var despues = antes.ToList();
        var sinReceta = new List<(int, decimal)>();

        if (devueltoAhoraPorArticulo != null)
        {
            foreach (var par in devueltoAhoraPorArticulo.OrderBy(p => p.Key))
            {
                var restante = Redondear(Math.Max(0m, par.Value));
                if (restante <= 0) continue;

                // Candidate rows are visited by descending IdSurtidoDetalle, so the most recent
                // fill absorbs the return first; cancelled rows are skipped because their net
                // already counts as zero.
                var renglones = Enumerable.Range(0, despues.Count)
                    .Where(i => despues[i].IdArticulo == par.Key && !despues[i].SurtidoCancelado)
                    .OrderByDescending(i => despues[i].IdSurtidoDetalle);

                foreach (var i in renglones)
                {
                    var f = despues[i];
                    // A row whose recorded return already meets or exceeds what it filled has no
                    // balance left to credit and is passed over.
                    var disponible = Redondear(f.CantidadSurtida - Math.Max(0m, f.CantidadDevuelta));
                    if (disponible <= 0) continue;

                    var aplicar = Math.Min(disponible, restante);
                    despues[i] = f with { CantidadDevuelta = Redondear(Math.Max(0m, f.CantidadDevuelta) + aplicar) };
                    restante = Redondear(restante - aplicar);
                    if (restante <= 0) break;
                }

                // Whatever no row can absorb is reported as returned without a prescription.
                // Example: 5 returned against rows with balances 2 and 1 leaves 2 in SinReceta.
                if (restante > 0) sinReceta.Add((par.Key, restante));
            }
        }

        return Diferencia(antes, despues, sinReceta);
    }

    /// <summary>
    /// A cancelled row always nets zero; otherwise it is filled minus returned, never below zero,
    /// with a negative return treated as zero.
    /// </summary>
    private static decimal Neto(FilaSurtida f)
        => f.SurtidoCancelado ? 0m : Math.Max(0m, Redondear(f.CantidadSurtida - Math.Max(0m, f.CantidadDevuelta)));

    /// <summary>
    /// Compara la foto de las filas de soporte tomada antes de revertir con la ya revertida y deja solo las
    /// diferencias que hay que escribir: devoluciones, surtidos cancelados, cantidades y surtidos que se
    /// restan por renglón y receta, recetas afectadas y lo devuelto sin receta.
    /// </summary>
    private static Reversa Diferencia(
        List<FilaSurtida> antes,
        List<FilaSurtida> despues,
        List<(int IdArticulo, decimal Restar)> sinReceta)
    {
        // Un surtido cuenta mientras ninguna de sus filas esté cancelada y su neto sea mayor que cero; el que
        // deja de contar se le resta a su receta.
        HashSet<int> Cuentan(List<FilaSurtida> filas)
            => filas.GroupBy(f => f.IdSurtido)
                    .Where(g => g.All(f => !f.SurtidoCancelado) && g.Sum(Neto) > 0)
                    .Select(g => g.Key)
                    .ToHashSet();

        var devoluciones = new List<(int, decimal)>();
        var cancelados = new SortedSet<int>();
        var cuantoAntesCuantoDespues = new SortedDictionary<int, decimal>();
        var receta = new Dictionary<int, int>();

        for (var i = 0; i < antes.Count; i++)
        {
            var f = antes[i];
            var d = despues[i];
            // Differences are found by position, so antes and despues must hold the same rows in
            // the same order; both callers build despues from antes without reordering.
            if (f.CantidadDevuelta != d.CantidadDevuelta)
                devoluciones.Add((d.IdSurtidoDetalle, d.CantidadDevuelta));
            if (!f.SurtidoCancelado && d.SurtidoCancelado)
                cancelados.Add(d.IdSurtido);

            // Positive when the row's net drops. Example: filled 3, returned 0 → returned 2 gives
            // 3 − 1 = 2 to subtract from that detail line.
            var diferencia = Redondear(Neto(f) - Neto(d));
            if (diferencia != 0)
            {
                cuantoAntesCuantoDespues.TryGetValue(f.IdDetalle, out var acumulado);
                cuantoAntesCuantoDespues[f.IdDetalle] = Redondear(acumulado + diferencia);
            }
            // Remembers each detail line's prescription so a line whose net changes can later be
            // mapped to the prescription to update.
            receta[f.IdDetalle] = f.IdReceta;
        }

        var antesCuentan = Cuentan(antes);
        var despuesCuentan = Cuentan(despues);

        // A fill's prescription is taken from its first row; this assumes every row of the same
        // IdSurtido carries the same IdReceta.
        var surtidoDeSurtido = antes.GroupBy(f => f.IdSurtido).ToDictionary(g => g.Key, g => g.First().IdReceta);
        var cuantosLeCancelaron = new SortedDictionary<int, int>();
        // Only fills that counted before and stop counting now are subtracted from their
        // prescription's fill count, so a fill already cancelled or fully returned is never
        // subtracted twice.
        foreach (var id in antesCuentan.Where(s => !despuesCuentan.Contains(s)))
        {
            var idReceta = surtidoDeSurtido[id];
            cuantosLeCancelaron.TryGetValue(idReceta, out var n);
            cuantosLeCancelaron[idReceta] = n + 1;
        }

        var recetas = new SortedSet<int>();
        foreach (var idDetalle in cuantoAntesCuantoDespues.Keys) recetas.Add(receta[idDetalle]);
        foreach (var idReceta in cuantosLeCancelaron.Keys) recetas.Add(idReceta);
        // A newly cancelled fill marks its prescription as affected even when its net was already
        // zero and nothing is subtracted.
        foreach (var idSurtido in cancelados) recetas.Add(surtidoDeSurtido[idSurtido]);

        return new Reversa(
            devoluciones.OrderBy(x => x.Item1).ToList(),
            cancelados.ToList(),
            cuantoAntesCuantoDespues.Where(p => p.Value != 0).Select(p => (p.Key, p.Value)).ToList(),
            cuantosLeCancelaron.Where(p => p.Value > 0).Select(p => (p.Key, p.Value)).ToList(),
            recetas.ToList(),
            sinReceta.OrderBy(x => x.Item1).ToList());
    }

    /// <summary>
    /// Junta los renglones repetidos. Sin esto el surtido queda con dos líneas del mismo artículo, el
    /// total surtido se cuenta doblado y los días de tratamiento se usan con el último de los dos —que
    /// puede ser distinto del recetado—. Si vinieran distintos se manda el mayor de cada uno y se avisa.
    /// </summary>
    private static List<Pedido> Combinar(IReadOnlyList<Pedido>? pedidos, List<string> motivos)
    {
        var resultado = new List<Pedido>();
        if (pedidos == null) return resultado;

        var orden = new List<int>();
        var grupos = new Dictionary<int, List<Pedido>>();
        foreach (var pedido in pedidos)
        {
            if (pedido == null) continue;
            if (!grupos.TryGetValue(pedido.IdArticulo, out var grupo))
            {
                grupo = new List<Pedido>();
                grupos[pedido.IdArticulo] = grupo;
                orden.Add(pedido.IdArticulo);
            }
            grupo.Add(pedido);
        }

        foreach (var idArticulo in orden)
        {
            var grupo = grupos[idArticulo];
            var articulo = grupo.Select(p => p.Articulo).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
            // Repeated rows add up their quantities; an amount of zero or less on one row lowers
            // the total.
            var cantidad = Redondear(grupo.Sum(p => p.Cantidad));

            // Solo cuentan los valores capturados (mayores que cero).
            var recetadas = grupo.Where(p => p.CantidadRecetada is > 0m)
                                 .Select(p => Redondear(p.CantidadRecetada!.Value)).Distinct().OrderBy(x => x).ToList();
            var dias = grupo.Where(p => p.DiasTratamiento is > 0)
                            .Select(p => p.DiasTratamiento!.Value).Distinct().OrderBy(x => x).ToList();

            if (recetadas.Count > 1)
                motivos.Add($"{Capital(Nombre(articulo))} viene en varios renglones de la misma receta con distinto recetado " +
                            $"({string.Join(" y ", recetadas.Select(Cifra))}).");
            if (dias.Count > 1)
                motivos.Add($"{Capital(Nombre(articulo))} viene en varios renglones de la misma receta con distintos días de " +
                            $"tratamiento ({string.Join(" y ", dias)}).");

            // When rows disagree, the largest prescribed amount and the largest number of days are
            // kept, after the warning above blocks the plan.
            resultado.Add(new Pedido(idArticulo, cantidad, recetadas.Count == 0 ? null : recetadas[^1], dias.Count == 0 ? null : dias[^1],
                grupo.Any(p => p.EsControlado), grupo.Select(p => p.TopeUnidades).FirstOrDefault(t => t is > 0), articulo));
        }

        return resultado;
    }

    private static void RevisarTratamiento(List<string> motivos, string nombre, DateTime fecha, int dias, DateTime fin, DateTime hoy)
    {
        // The last treatment day itself is still allowed; refusal begins the day after.
        if (hoy <= fin) return;
        motivos.Add($"{Capital(nombre)} se podía surtir hasta el {Fecha(fin)} ({dias} {(dias == 1 ? "día" : "días")} de tratamiento " +
                    $"desde la receta del {Fecha(fecha)}).");
    }

    /// <summary>
    /// All quantities are rounded to four decimals, away from zero at the midpoint, so that sums
    /// and comparisons on both sides agree.
    /// </summary>
    private static decimal Redondear(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);

    private static string Cifra(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    private static string Nombre(string? articulo) => string.IsNullOrWhiteSpace(articulo) ? "este medicamento" : "«" + articulo.Trim() + "»";

    private static string Capital(string s) => string.IsNullOrEmpty(s) || !char.IsLower(s[0]) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Texto(string? articulo) => articulo?.Trim() ?? string.Empty;

    private static string Veces(int n) => n == 1 ? "vez" : "veces";
}

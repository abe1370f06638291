using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Recargas;

/// <summary>
/// La conciliación del saldo de recargas con el proveedor: decide si el saldo de recargas del
/// libro cuadra con el saldo de recargas con disponibilidad inmediata que el proveedor reporta.
/// </summary>
/// <remarks>
/// <para>El saldo del proveedor descuenta lo aprobado aunque el ticket no se haya contabilizado,
/// se haya cancelado sin contabilizarse o no quede ligado a ningún ticket. La conciliación resta
/// esos montos al saldo del libro para obtener lo que el proveedor debería reportar.</para>
/// <para>La diferencia que queda se explica con sus causas posibles y se puede cerrar con una
/// póliza de ajuste que el contador revisa; no se liga a recargas concretas.</para>
/// </remarks>
public static class ConciliacionSaldoRecargas
{
    /// <summary>Origen de la póliza de ajuste, para cancelar y reintentar sin dejar sobras.</summary>
    public const string OrigenPoliza = nameof(ConciliacionSaldoRecargas);

    /// <summary>
    /// Folio legible de la póliza que cierra la conciliación <paramref name="idConciliacion"/>,
    /// para que el contador la ubique sin tener que abrir la póliza: "CSR-3", "CSR-12".
    /// </summary>
    /// <param name="idConciliacion">Consecutivo del registro de la conciliación.</param>
    public static string FolioPoliza(int idConciliacion) =>
        "CSR-" + idConciliacion.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Cifra en pesos como se lee en el resto del sistema (es-MX).</summary>
    public static string Pesos(decimal v) => v.ToString("C2", Mx);

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Cuánto ha sumado un grupo de recargas, contando por separado recargas de teléfono y pagos
    /// de servicio.
    /// </summary>
    private sealed class Acumulado
    {
        public int Recargas;
        public int Pagos;
        public decimal MontoRecargas;
        public decimal MontoPagos;

        public bool Vacio => Recargas == 0 && Pagos == 0;

        public void Sumar(RecargaLeida x)
        {
            if (x.EsPagoServicio)
            {
                Pagos++;
                MontoPagos += x.Monto;
            }
            else
            {
                Recargas++;
                MontoRecargas += x.Monto;
            }
        }

        /// <summary>Cierra el acumulado en un grupo del reporte, en un origen concreto.</summary>
        public GrupoRecargas Grupo(OrigenAsientoRecargas o, decimal asentado) =>
            new(o, Recargas, R(MontoRecargas), Pagos, R(MontoPagos), R(asentado));
    }

    /// <summary>
    /// Reparte las recargas guardadas según dónde quedó su monto en el libro en el momento
    /// <paramref name="instante"/>.
    /// </summary>
    /// <param name="recargas">Recargas y pagos de servicio guardados.</param>
    /// <param name="asentadoPorVenta">Cuánto suma en la cuenta del saldo, por venta, la póliza que
    /// la contabilizó.</param>
    /// <param name="ventas">Las ventas alcanzadas, para saber en qué fecha ocurrió cada recarga:
    /// un ticket se ubica en el periodo de su venta, no en el de su registro.</param>
    /// <param name="periodos">Cuánto lleva cada periodo asentado y qué fechas cubre la póliza
    /// que lo registró.</param>
    /// <param name="instante">El momento de la consulta: lo que se guardó o cambió desde este
    /// instante se cuenta como nuevo.</param>
    /// <remarks>
    /// Una recarga cobrada sin venta, o cuya venta no aparece entre <paramref name="ventas"/>,
    /// va a "Sin ticket".
    /// </remarks>
    public static RecargasAgrupadas Agrupar(
        IEnumerable<RecargaLeida> recargas,
        IReadOnlyDictionary<int, decimal> asentadoPorVenta,
        IReadOnlyDictionary<int, VentaLeida> ventas,
        IReadOnlyList<PeriodoAsentado> periodos,
        DateTime instante)
    {
        asentadoPorVenta ??= new Dictionary<int, decimal>();
        ventas ??= new Dictionary<int, VentaLeida>();
        periodos ??= Array.Empty<PeriodoAsentado>();

        var tickets = new Dictionary<int, Acumulado>();   // ligadas a una venta ya contabilizada
        var periodosAcum = new Dictionary<int, Acumulado>();  // ligadas a un periodo asentado
        var sinContabilizar = new Acumulado();   // ligadas a una venta vigente sin contabilizar
        var cancelados = new Acumulado();   // ligadas a una venta cancelada
        var sinTicket = new Acumulado();
        int dudaCuantas = 0, nuevas = 0;
        decimal enDuda = 0m;

        foreach (var r in recargas ?? Array.Empty<RecargaLeida>())
        {
            // A top-up counts as new when it was registered or last changed at or after the query
            // instant; it is still classified below, so it also lands in a group.
            if (r.FechaRegistro is { } f && f >= instante ||
                r.FechaActualizacion is { } cuando && cuando >= instante) nuevas++;

            // En duda manda sobre el ticket: una recarga esperando confirmación cuenta como en
            // duda sin importar a qué venta esté ligada.
            var g = TotalesRecargas.Clasificar(r.Estatus);
            // Both the unconfirmed status and any unrecognized status count as in doubt, and they
            // skip every later branch, so an in-doubt amount never reaches a ticket, period or
            // no-ticket group.
            if (g is GrupoRecarga.SinConfirmar or GrupoRecarga.Otro) { dudaCuantas++; enDuda += r.Monto; continue; }

            // Solo lo cobrado tiene efecto en el saldo.
            if (g != GrupoRecarga.Cobrada) continue;

            // Sin ticket: no hay venta a la cual imputarla.
            if (r.IdVenta is not { } v || v <= 0) { sinTicket.Sumar(r); continue; }

            // Un ticket ya contabilizado: se acumula junto a lo que su póliza asentó.
            if (asentadoPorVenta.ContainsKey(v)) { Obtener(tickets, v).Sumar(r); continue; }

            // Only a sale that is not yet posted reaches this point; one that is missing from the
            // sales map is treated like having no sale at all.
            if (!ventas.TryGetValue(v, out var venta))
            {
                // La venta no viene entre las ventas alcanzadas: se cuenta sin ticket.
                sinTicket.Sumar(r);
                continue;
            }
            Acumulado c;
            int? idPoliza = null;
            foreach (var p in periodos)
            {
                // Only the date parts are compared, and both ends are inclusive. The first period
                // whose range contains the sale date wins, so overlapping periods send the sale to
                // the earliest one in the list.
                if (venta.Fecha.Date >= p.Desde.Date && venta.Fecha.Date <= p.Hasta.Date)
                {
                    idPoliza = p.IdPoliza;
                    break;
                }
            }
            if (idPoliza is { } id) c = Obtener(periodosAcum, id);
            else c = venta.Cancelada ? cancelados : sinContabilizar;
            c.Sumar(r);
        }

        var asentados = new List<GrupoRecargas>();
        foreach (var par in asentadoPorVenta)
        {
            // Every posted ticket produces a row even when no paid top-up points to it, because
            // what its entry posted still has to be compared against zero approved.
            var c = tickets.TryGetValue(par.Key, out var acum) ? acum : new Acumulado();
            // Se omite el ticket sin recargas y sin nada asentado.
            if (c.Vacio && R(par.Value) == 0) continue;
            asentados.Add(c.Grupo(OrigenAsientoRecargas.TicketContabilizado, par.Value));
        }
        foreach (var p in periodos)
        {
            var c = periodosAcum.TryGetValue(p.IdPoliza, out var acum) ? acum : new Acumulado();
            // Se omite el periodo sin recargas y sin nada asentado.
            if (c.Vacio && R(p.Asentado) == 0) continue;
            asentados.Add(c.Grupo(OrigenAsientoRecargas.PeriodoContabilizado, p.Asentado));
        }
        // These three origins pass 0 as the posted amount because the ledger holds nothing for
        // them; their whole approved amount is missing from the book.
        if (!sinContabilizar.Vacio) asentados.Add(sinContabilizar.Grupo(OrigenAsientoRecargas.TicketSinContabilizar, 0m));
        if (!sinTicket.Vacio) asentados.Add(sinTicket.Grupo(OrigenAsientoRecargas.SinTicket, 0m));
        if (!cancelados.Vacio) asentados.Add(cancelados.Grupo(OrigenAsientoRecargas.TicketCancelado, 0m));

        return new RecargasAgrupadas(asentados, dudaCuantas, R(enDuda), nuevas);
    }

    private static Acumulado Obtener(Dictionary<int, Acumulado> d, int clave)
    {
        if (!d.TryGetValue(clave, out var a)) d[clave] = a = new Acumulado();
        return a;
    }

    /// <param name="e">Lo consultado o leído para la conciliación.</param>
    public static ResultadoConciliacion Conciliar(EntradaConciliacion e)
    {
        ArgumentNullException.ThrowIfNull(e);

        var r = new List<RenglonConciliacion>();
        var grupos = e.Grupos ?? Array.Empty<GrupoRecargas>();

        // Sin la cuenta del saldo en el catálogo no hay contra qué comparar.
        if (e.SaldoLibro is not { } saldo)
        {
            r.Add(new RenglonConciliacion("Saldo que reporta el proveedor", null, R(e.SaldoProveedor),
                TipoRenglonConciliacion.Saldo));
            AgregarInformativos(r, e);
            // With no book balance, the expected balance and the difference are left null and the
            // result is marked as not reconcilable. The provider balance row is still kept so the
            // query leaves a record.
            return new ResultadoConciliacion(r, null, null, false,
                "El catálogo de cuentas no tiene la cuenta del saldo de recargas (rol " +
                "SALDO_RECARGAS, la 120-01-000 del catálogo base), así que no hay contra qué comparar " +
                "el saldo del proveedor. Presione «Sembrar catálogo base…» en Catálogo de cuentas o " +
                "asígnele el rol a la cuenta que lleve ese saldo. Esta consulta se guarda igual, " +
                "como constancia del saldo del proveedor en este momento.");
        }
        var saldoLibro = R(saldo);
        r.Add(new RenglonConciliacion("Saldo del libro (cuenta del saldo de recargas, pólizas registradas)",
            null, saldoLibro, TipoRenglonConciliacion.Saldo));

        // Lo aprobado que el libro todavía no refleja, por origen.
        var aprobadosSinTicket =
            Sumar(grupos.Where(g => g.Origen == OrigenAsientoRecargas.TicketSinContabilizar));
        var aprobadosSinPoliza = Sumar(grupos.Where(g => g.Origen == OrigenAsientoRecargas.SinTicket));
        var aprobadosCancelados =
            Sumar(grupos.Where(g => g.Origen == OrigenAsientoRecargas.TicketCancelado));
        // For posted tickets and periods, SinAsentar is what is approved today minus what the
        // entry posted. A top-up confirmed or rejected after posting shows up here with its sign.
        var diferenciaPostPoliza = R(grupos
            .Where(g => g.Origen is OrigenAsientoRecargas.TicketContabilizado or OrigenAsientoRecargas.PeriodoContabilizado)
            .Sum(g => g.SinAsentar));
        // Because && binds tighter than `or`, the nonzero test applies only to periods. Posted
        // tickets are counted even when their difference is zero.
        var tickets = grupos.Count(g => g.Origen is OrigenAsientoRecargas.TicketContabilizado or OrigenAsientoRecargas.PeriodoContabilizado && R(g.SinAsentar) != 0);

        if (aprobadosSinTicket.Aprobado != 0)
            r.Add(new RenglonConciliacion("(−) Aprobados cuyo ticket todavía no se contabiliza" + Desglose(aprobadosSinTicket),
                aprobadosSinTicket.Cuantas, R(aprobadosSinTicket.Aprobado), TipoRenglonConciliacion.Resta));

        if (aprobadosSinPoliza.Aprobado != 0)
            r.Add(new RenglonConciliacion("(−) Aprobados que no quedaron ligados a ningún ticket" + Desglose(aprobadosSinPoliza),
                aprobadosSinPoliza.Cuantas, R(aprobadosSinPoliza.Aprobado), TipoRenglonConciliacion.Resta));

        if (aprobadosCancelados.Aprobado != 0)
            r.Add(new RenglonConciliacion("(−) Aprobados cuyo ticket se canceló sin contabilizarse (el proveedor no los reversa)" + Desglose(aprobadosCancelados),
                aprobadosCancelados.Cuantas, R(aprobadosCancelados.Aprobado), TipoRenglonConciliacion.Resta));
        if (diferenciaPostPoliza != 0)
            r.Add(new RenglonConciliacion("(−) Tickets o periodos ya contabilizados cuya póliza no asentó lo que " +
                "hoy está aprobado (se confirmó o se rechazó después de contabilizar)", tickets, diferenciaPostPoliza,
                TipoRenglonConciliacion.Resta));

        var compras = R(e.ComprasSinPoliza);
        if (compras != 0)
            r.Add(new RenglonConciliacion("(+) Compras de saldo registradas que se quedaron sin póliza",
                e.ComprasSinPolizaCuantas, compras, TipoRenglonConciliacion.Suma));

        // Each term is rounded before it is combined, so the rows shown add up to the expected
        // total. Example: book 1,000.00 − 120.00 unposted − 30.00 cancelled + 50.00 purchases =
        // 900.00.
        var esperado = R(saldoLibro - R(aprobadosSinTicket.Aprobado) - R(aprobadosSinPoliza.Aprobado)
            - R(aprobadosCancelados.Aprobado) - diferenciaPostPoliza + compras);
        var proveedor = R(e.SaldoProveedor);
        var diferencia = R(proveedor - esperado);
        r.Add(new RenglonConciliacion("(=) Saldo que el proveedor debería reportar", null, esperado,
            TipoRenglonConciliacion.Resultado));
        r.Add(new RenglonConciliacion("Saldo que reporta el proveedor", null, proveedor,
            TipoRenglonConciliacion.Saldo));
        r.Add(new RenglonConciliacion("Diferencia (lo que reporta el proveedor menos lo que debería reportar)",
            null, diferencia, TipoRenglonConciliacion.Resultado));

        AgregarInformativos(r, e);

        var preliminares = R(e.PreliminaresPendientes);
        // La parte que el proveedor no explica y que aún no tiene póliza: esa es la que el
        // contador tiene que aprobar. Las preliminares ya registradas suman a su cuenta y,
        // cuando la diferencia existía, ya la cubren.
        var porAsentar = R(diferencia - preliminares);

        // More than one provider account makes the comparison meaningless, so this check runs
        // before the in-progress check and before any "balances" message.
        if (e.CuentasProveedor > 1)
            return new ResultadoConciliacion(r, esperado, diferencia, false,
                $"Las cajas tienen capturadas {e.CuentasProveedor} cuentas distintas del proveedor " +
                "(Merchant ID). El saldo consultado es solo el de la cuenta de esta caja y el libro " +
                "suma las recargas de todas, así que la diferencia no significa nada. Revise en " +
                "Configuración del sistema → Recargas qué cajas tienen otra cuenta: si es la misma " +
                "empresa con dos cuentas, cada una se concilia por separado y esta pantalla todavía " +
                "no lo hace.");
        // Operations that changed during the provider query leave the provider balance ambiguous.
        // The rows are returned anyway, but the result is flagged as not usable.
        if (e.EnCurso > 0)
            return new ResultadoConciliacion(r, esperado, diferencia, false,
                $"{e.EnCurso} recarga(s) o pago(s) de servicio se registraron o cambiaron mientras se consultaba al " +
                "proveedor, así que no se sabe si su saldo ya los incluía. Vuelva a conciliar cuando ninguna caja esté vendiendo recargas.");

        // Aviso cuando no se pudo comprobar que todas las cajas vendan con la misma cuenta del
        // proveedor.
        var aviso = e.CuentasIlegibles > 0
            ? $" {e.CuentasIlegibles} caja(s) tienen su Merchant ID cifrado con una llave que esta computadora no tiene: no se " +
              "pudo comprobar que vendan con la misma cuenta del proveedor."
            : e.CuentasProveedor == 0
                ? " Ninguna caja tiene capturado el Merchant ID: se supone que todas venden con la misma cuenta del proveedor."
                : "";
        if (diferencia == 0)
            return new ResultadoConciliacion(r, esperado, diferencia, true,
                "Cuadra: el saldo que reporta el proveedor es el que dice el libro." + aviso, porAsentar);

        var resumen = diferencia > 0
            ? "El proveedor tiene " + Pesos(diferencia) + " MÁS de lo que dice el libro. Causas posibles: una bonificación " +
              "o comisión del proveedor a favor del negocio que no se ha registrado, un saldo inicial del proveedor que no " +
              "se capturó en el libro, o una recarga que el sistema tiene como aprobada y el proveedor no cobró."
            : "El proveedor tiene " + Pesos(-diferencia) + " MENOS de lo que dice el libro. Causas posibles: una compra de " +
              "saldo registrada que el proveedor todavía no abona, la comisión que el proveedor cobra por cada pago de " +
              "servicio, una compra de saldo registrada dos veces, o recargas vendidas con la misma cuenta desde otro sistema.";
        // In-doubt operations are mentioned only when the provider reports less, because an
        // operation that was delivered lowers the provider's balance.
        if (diferencia < 0 && e.EnDudaCuantas > 0)
            resumen += $" Hay {e.EnDudaCuantas} operación(es) en duda por {Pesos(R(e.EnDuda))}: si el proveedor las " +
                       "entregó, explican esa parte; confírmelas en el reporte de recargas antes de ajustar.";
        var ajustes = preliminares != 0
            ? " Ya hay pólizas preliminares de conciliaciones anteriores por " + Pesos(Math.Abs(preliminares)) +
              " sin aprobar" + (porAsentar == 0
                ? ", que cubren esta diferencia: falta que el contador las apruebe."
                : "; lo que propone esta conciliación es lo que falta.")
            : "";

        return new ResultadoConciliacion(r, esperado, diferencia, true, resumen + ajustes + aviso, porAsentar);
    }

    private static void AgregarInformativos(List<RenglonConciliacion> r, EntradaConciliacion e)
    {
        if (e.EnDudaCuantas > 0)
            r.Add(new RenglonConciliacion("En duda: esperan confirmación del proveedor y no se sabe si se entregaron (no se suman)", e.EnDudaCuantas, R(e.EnDuda), TipoRenglonConciliacion.Informativo));
        if (R(e.PreliminaresPendientes) != 0)
            r.Add(new RenglonConciliacion("Pólizas preliminares de conciliaciones anteriores sin aprobar (cargo menos abono al saldo)", null, R(e.PreliminaresPendientes), TipoRenglonConciliacion.Informativo));
    }

    /// <summary>Suma varios grupos en uno solo, con el origen del último.</summary>
    private static GrupoRecargas Sumar(IEnumerable<GrupoRecargas> grupos)
    {
        // Start from zero, so an empty sequence gives a group of zeros whose origin is SinTicket.
        int cu = 0, cu2 = 0; decimal m = 0, m2 = 0, asentado = 0;
        var origen = OrigenAsientoRecargas.SinTicket;
        foreach (var g in grupos)
        {
            // Only the last origin is kept. Callers pass groups that all share one origin, so the
            // result keeps that origin.
            origen = g.Origen;
            cu += g.Recargas; cu2 += g.Pagos;
            m += g.MontoRecargas; m2 += g.MontoPagos; asentado += g.Asentado;
        }
        return new GrupoRecargas(origen, cu, R(m), cu2, R(m2), R(asentado));
    }

    /// <summary>El desglose de un renglón, en voz de negocio: "3 recarga(s) por $600.00 y 1 pago(s) de servicio por $60.00".</summary>
    private static string Desglose(GrupoRecargas g)
    {
        var partes = new List<string>();
        if (g.Recargas > 0) partes.Add($"{g.Recargas} recarga(s) por {Pesos(g.MontoRecargas)}");
        if (g.Pagos > 0) partes.Add($"{g.Pagos} pago(s) de servicio por {Pesos(g.MontoPagos)}");
        return partes.Count == 0 ? "" : ": " + string.Join(" y ", partes);
    }

    /// <summary>
    /// Arma la póliza que cuadra el saldo con el proveedor, a partir de la diferencia con signo.
    /// </summary>
    /// <param name="ajuste">El signo de la diferencia: positivo cuando el proveedor reporta más
    /// de lo que dice el libro.</param>
    /// <remarks>
    /// Si el proveedor reporta más, se carga la cuenta del saldo contra la de bonificaciones del
    /// proveedor; si reporta menos, se carga la de diferencias con el proveedor contra la cuenta
    /// del saldo.
    /// </remarks>
    public static PlanAjusteSaldoRecargas PlanearAjuste(
        decimal ajuste, decimal importe, string? cuentaSaldo, string? cuentaBonificacion,
        string? cuentaDiferencia, string? motivo)
    {
        ajuste = R(ajuste);
        importe = R(importe);
        var obs = (motivo ?? "").Trim();

        if (ajuste == 0) return No("No hay diferencia por ajustar.");
        if (importe <= 0) return No("El importe del ajuste tiene que ser mayor que cero.");
        // Un ajuste mayor que la diferencia la llevaría al lado opuesto en vez de cerrarla.
        if (importe > Math.Abs(ajuste))
            return No("El importe del ajuste no puede pasar de la diferencia (" + Pesos(Math.Abs(ajuste)) +
                "): un ajuste mayor la voltearía de lado en vez de cerrarla.");
        if (obs.Length == 0) return No("Escriba el motivo del ajuste: es lo que el contador lee al aprobarlo.");
        if (string.IsNullOrWhiteSpace(cuentaSaldo))
            return No("Falta la cuenta contable del SALDO DE RECARGAS con el proveedor (rol SALDO_RECARGAS). Captúrela en el catálogo.");

        // El concepto se recorta a 250 caracteres.
        var concepto = Recortar("Ajuste del saldo con el proveedor de recargas: " + obs, 250);

        // A positive adjustment debits the balance account against bonuses; a negative one debits
        // differences against the balance account. Either way the two lines balance with the same
        // amount.
        if (ajuste > 0)
        {
            if (string.IsNullOrWhiteSpace(cuentaBonificacion))
                return No("Falta la cuenta de las BONIFICACIONES DEL PROVEEDOR DE RECARGAS (rol BONIFICACION_RECARGAS, la 403-06-000 del catálogo base). Presione «Sembrar catálogo base…» o asígnele el rol a otra cuenta.");
            var debe = new PartidaAjusteSaldo(cuentaSaldo.Trim(), concepto, importe, 0m);
            var haber = new PartidaAjusteSaldo(cuentaBonificacion.Trim(), concepto, 0m, importe);
            return new PlanAjusteSaldoRecargas(true, "", new[] { debe, haber });
        }

        if (string.IsNullOrWhiteSpace(cuentaDiferencia))
            return No("Falta la cuenta de las DIFERENCIAS CON EL PROVEEDOR DE RECARGAS (rol DIFERENCIA_RECARGAS, la 404-02-000 del catálogo base). Presione «Sembrar catálogo base…» o asígnele el rol a otra cuenta.");
        var debe2 = new PartidaAjusteSaldo(cuentaDiferencia.Trim(), concepto, importe, 0m);
        var haber2 = new PartidaAjusteSaldo(cuentaSaldo.Trim(), concepto, 0m, importe);
        return new PlanAjusteSaldoRecargas(true, "", new[] { debe2, haber2 });
    }

    private static PlanAjusteSaldoRecargas No(string motivo) =>
        new(false, motivo, System.Array.Empty<PartidaAjusteSaldo>());

    private static string Recortar(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// AwayFromZero rounds 0.005 to 0.01 and −0.005 to −0.01, so a positive amount and its negative
    /// round to the same size.
    /// </summary>
    private static decimal R(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Guarda los renglones calculados en la fila de la consulta, para mostrarlos después sin
    /// volver a descargar nada.
    /// </summary>
    public static string Serializar(IReadOnlyList<RenglonConciliacion> renglones) =>
        JsonSerializer.Serialize((renglones ?? Array.Empty<RenglonConciliacion>())
            .Select(x => new RenglonGuardado(x.Concepto, x.Cuantos, x.Importe, x.Tipo.ToString())).ToList());

    public static IReadOnlyList<RenglonConciliacion> Leer(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<RenglonConciliacion>();
        try
        {
            // A JSON null gives an empty list. A type name that no longer exists falls back to
            // Informativo, so older rows can still be shown.
            return (JsonSerializer.Deserialize<List<RenglonGuardado>>(json) ?? new())
                .Select(x => new RenglonConciliacion(x.C ?? "", x.N, x.I,
                    Enum.TryParse<TipoRenglonConciliacion>(x.T, out var tipo) ? tipo : TipoRenglonConciliacion.Informativo))
                .ToList();
        }
        catch (JsonException) { return Array.Empty<RenglonConciliacion>(); }
    }

    /// <summary>Forma guardada de un renglón: las propiedades cortas para que el JSON no pese.</summary>
    private sealed record RenglonGuardado(string C, int? N, decimal I, string T);
}

namespace IxriZo.Core.Ventas;

/// <summary>
/// Un anticipo ya registrado, con lo que las reglas necesitan.
/// <para><c>Aplicado</c> crece desde la venta; <c>Devuelto</c> crece desde una devolución y comienza en cero.</para>
/// </summary>
public readonly struct AnticipoRecibido
{
    public int Id { get; }
    public int IdFormaPago { get; }
    public decimal Monto { get; }
    public bool Activo { get; }

    /// <summary>
    /// Aplicado and Devuelto default to zero, which is a deposit that was just received.
    /// </summary>
    public AnticipoRecibido(int id, int idFormaPago, decimal monto, bool activo = true, decimal aplicado = 0m, decimal devuelto = 0m)
    {
        Id = id;
        IdFormaPago = idFormaPago;
        Monto = monto;
        Activo = activo;
        Aplicado = aplicado;
        Devuelto = devuelto;
    }

    public decimal Aplicado { get; }
    public decimal Devuelto { get; }

    /// <summary>Lo que aún queda libre de este anticipo: lo recibido menos lo aplicado a una venta menos lo devuelto al cliente.</summary>
    public decimal Disponible => System.Math.Max(0m, Monto - Aplicado - Devuelto);
}

/// <summary>
/// Qué parte de un anticipo se aplica al pago de la venta.
/// </summary>
public readonly record struct AplicacionAnticipo(int IdAnticipo, decimal Monto);

/// <summary>
/// Un renglón del plan de pago: forma de pago e importe.
/// <para><c>EsAplicacionAnticipo</c> distingue la aplicación de un anticipo del dinero nuevo que entra hoy.</para>
/// </summary>
public readonly struct RenglonPagoAnticipo
{
    public int IdFormaPago { get; }
    public decimal Monto { get; }
    public bool EsAplicacionAnticipo { get; }

    public RenglonPagoAnticipo(int idFormaPago, decimal monto, bool esAplicacionAnticipo = false)
    {
        IdFormaPago = idFormaPago;
        Monto = monto;
        EsAplicacionAnticipo = esAplicacionAnticipo;
    }
}

/// <summary>
/// Qué se le cobra a un documento cobrado sobre un anticipo, y el veredicto.
/// <para><c>Renglones</c> es lo que se guarda, aplicación de anticipo incluida; <c>Anticipado</c> y <c>Saldo</c> son la cuenta
/// del documento.</para>
/// </summary>
public readonly struct PlanCobroAnticipo
{
    public decimal Total { get; }
    public decimal Anticipado { get; }
    public decimal Saldo { get; }
    public System.Collections.Generic.IReadOnlyList<RenglonPagoAnticipo> Renglones { get; }

    /// <summary>Vacío cuando el plan es válido. El texto es lo que verá el cajero.</summary>
    public string Motivo { get; }

    public PlanCobroAnticipo(decimal total, decimal anticipado, decimal saldo,
        System.Collections.Generic.IReadOnlyList<RenglonPagoAnticipo> renglones, string motivo)
    {
        Total = total;
        Anticipado = anticipado;
        Saldo = saldo;
        Renglones = renglones ?? System.Array.Empty<RenglonPagoAnticipo>();
        Motivo = motivo ?? string.Empty;
    }

    /// <summary>
    /// An empty motive alone is not enough. A plan with no rows is not valid either.
    /// </summary>
    public bool EsValido => Motivo.Length == 0 && Renglones.Count > 0;
}

/// <summary>
/// Veredicto de <see cref="AnticipoPlan.PlanearDevolucion"/>: si procede devolverle al cliente el saldo del anticipo, y cuánto.
/// <para><c>Cancela</c> indica que el anticipo nunca se aplicó ni se devolvió en parte, y se cancela por completo.</para>
/// </summary>
public sealed record PlanDevolucionAnticipo(bool Procede, decimal Monto, bool Cancela, string Motivo);

/// <summary>
/// Reglas de los anticipos: lo anticipado, el saldo, el plan de cobro, su aplicación y su devolución.
/// </summary>
public static class AnticipoPlan
{
    public const string MotivoSinTotal = "El documento no tiene importe";
    public const string MotivoAnticipoNoPositivo = "El anticipo debe ser mayor que cero";
    public const string MotivoExcedeSaldo = "El anticipo no puede ser mayor que el saldo del documento";
    public const string MotivoSinFormaAplicacion = "No hay forma de pago configurada para aplicar anticipos";
    // El dinero del anticipo ya entró al cajón el día que se recibió: aplicarlo además en efectivo lo contaría dos veces.
    public const string MotivoFormaAplicacionEfectivo =
        "La forma para aplicar anticipos NO puede ser de efectivo: el dinero del anticipo ya entró al cajón el día que se recibió, y contarlo otra vez al cobrar dejaría la caja larga";
    public const string MotivoPagosNoCubren = "Los pagos capturados no cubren el saldo";
    public const string MotivoDevolucionCancelado = "El anticipo está cancelado: no queda nada por devolver.";
    public const string MotivoDevolucionAgotado = "Este anticipo ya se aplicó completo a la venta (o ya se devolvió): no queda nada por devolver.";
    public const string MotivoDevolucionSinMotivo = "Escriba por qué se devuelve el anticipo: el motivo es lo que explica, dentro de un año, por qué salió ese dinero de la caja.";
    public const string MotivoDevolucionForma = "Elija la forma con la que sale el dinero (efectivo, transferencia o tarjeta). El crédito, el monedero, los puntos o la forma de aplicación de anticipos no son dinero que se le entregue al cliente.";
    public const int LargoMotivoDevolucion = 200;

    public static PlanDevolucionAnticipo PlanearDevolucion(
        AnticipoRecibido anticipo, bool formaEsDinero, string motivo)
    {
        // Solo se devuelve lo que sigue disponible: lo ya aplicado o ya devuelto no sale otra vez de la caja.
        PlanDevolucionAnticipo No(string m) => new(false, 0m, false, m);

        if (!anticipo.Activo) return No(MotivoDevolucionCancelado);

        // Rounding to cents first means a remainder of fractions of a cent counts as used up. For
        // example, 0.004 rounds to 0.
        var aDevolver = Redondear(anticipo.Disponible);
        if (aDevolver <= 0) return No(MotivoDevolucionAgotado);

        // El motivo no es un trámite: es lo que en un año explica de dónde salió ese dinero.
        if (string.IsNullOrWhiteSpace(motivo)) return No(MotivoDevolucionSinMotivo);

        // Crédito, monedero, puntos y la forma de aplicación de anticipos no son dinero que se le entregue al cliente.
        if (!formaEsDinero) return No(MotivoDevolucionForma);

        // Cancela is true only when nothing was ever applied or returned. A partially used deposit
        // is refunded without being cancelled.
        return new PlanDevolucionAnticipo(true, aDevolver,
            Cancela: anticipo.Aplicado <= 0 && anticipo.Devuelto <= 0, Motivo: "");
    }

    /// <summary>
    /// Lo anticipado vigente: la suma de lo recibido en anticipos activos menos lo ya devuelto.
    /// </summary>
    public static decimal Anticipado(IEnumerable<AnticipoRecibido>? anticipos)
    {
        if (anticipos is null) return 0m;
        decimal a = 0;
        foreach (var x in anticipos)
            if (x.Activo && (x.Monto - x.Devuelto) > 0) a += x.Monto - x.Devuelto;
        return Redondear(a);
    }

    /// <summary>Lo que aún se le debe cobrar al cliente de un documento que se va a cobrar.</summary>
    public static decimal Saldo(decimal total, IEnumerable<AnticipoRecibido>? anticipos)
        => Math.Max(0m, Redondear(total - Anticipado(anticipos)));

    /// <summary>
    /// Avisa por qué un anticipo no puede capturarse ahora, o <c>null</c> si sí.
    /// </summary>
    public static string? PuedeAnticipar(decimal total, IEnumerable<AnticipoRecibido>? yaRegistrados, decimal nuevo)
    {
        if (total <= 0) return MotivoSinTotal;
        if (nuevo <= 0) return MotivoAnticipoNoPositivo;
        // Medio centavo de holgura: el total del documento y la suma de sus renglones no siempre coinciden centavo a centavo.
        if (nuevo > Saldo(total, yaRegistrados) + 0.005m) return MotivoExcedeSaldo;
        return null;
    }

    /// <summary>
    /// El plan de cobro de un documento cobrado sobre anticipos: aplicar lo que está en vigor y cubrir el resto con los pagos de hoy.
    /// <para>Los renglones de <c>pagosDeHoy</c> entran siempre como dinero real. La aplicación se deriva aquí de los anticipos
    /// vigentes, con <paramref name="idFormaAplicacion"/>.</para>
    /// </summary>
    public static PlanCobroAnticipo PlanearCobro(
        decimal total,
        IEnumerable<AnticipoRecibido>? anticipos,
        IEnumerable<RenglonPagoAnticipo>? pagosDeHoy,
        int idFormaAplicacion,
        bool formaAplicacionEsEfectivo)
    {
        var vacios = Array.Empty<RenglonPagoAnticipo>();
        // A document with no amount gives an invalid plan with zero paid in advance and zero
        // balance.
        if (total <= 0) return new PlanCobroAnticipo(total, 0, 0, vacios, MotivoSinTotal);

        // Anticipado/Saldo son la cuenta que el módulo ya expone, no se reabren acá.
        var anticipado = Anticipado(anticipos);
        // Example: with a total of 80.00 and deposits of 100.00, 80.00 is applied and the balance
        // is 0.00.
        if (anticipado > total) anticipado = total; // lo anticipado no puede pasarse del importe; si de mas, se topa.
        var saldo = Redondear(total - anticipado);

        if (anticipado > 0)
        {
            // The form checks only matter when there is a deposit to apply. A document without
            // deposits is paid with today's payments alone.
            if (idFormaAplicacion <= 0) return new PlanCobroAnticipo(total, anticipado, saldo, vacios, MotivoSinFormaAplicacion);
            if (formaAplicacionEsEfectivo) return new PlanCobroAnticipo(total, anticipado, saldo, vacios, MotivoFormaAplicacionEfectivo);
        }

        var renglones = new List<RenglonPagoAnticipo>();
        decimal tomado = 0;

        // La aplicación derivada de los anticipos es un solo renglón; los del llamador se toman como dinero real.
        if (anticipado > 0)
            renglones.Add(new RenglonPagoAnticipo(idFormaAplicacion, anticipado, true));
        if (pagosDeHoy != null)
            foreach (var r in pagosDeHoy)
            {
                // Solo dinero real. Los renglones en cero o negativos no dicen nada.
                if (r.Monto <= 0) continue;
                tomado += r.Monto;
                renglones.Add(new RenglonPagoAnticipo(r.IdFormaPago, r.Monto));
            }
        // The sum is rounded before the comparison so fractions of a cent do not decide the
        // result.
        tomado = Redondear(tomado);

        // Los pagos deben cubrir el saldo exacto: ni de menos ni de más.
        if (Math.Abs(tomado - saldo) > 0.005m)
            return new PlanCobroAnticipo(total, anticipado, saldo, vacios, MotivoPagosNoCubren);

        return new PlanCobroAnticipo(total, anticipado, saldo, renglones, "");
    }

    /// <summary>
    /// Half-cents round away from zero: 2.345 becomes 2.35, and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reparte un importe entre los anticipos vigentes.
    /// </summary>
    /// <returns>
    /// Qué anticipo se aplica con cuánto, en orden estable (menor ID primero). Reparte solo lo que queda
    /// vigente (<see cref="AnticipoRecibido.Disponible"/>), y puede no alcanzar a cubrir todo el importe.
    /// </returns>
    public static IReadOnlyList<AplicacionAnticipo> RepartirAplicacion(
        IEnumerable<AnticipoRecibido>? anticipos, decimal aAplicar)
    {
        var reparto = new List<AplicacionAnticipo>();
        if (anticipos is null || aAplicar <= 0) return reparto;

        decimal restante = aAplicar;
        // Ordering by Id makes the split repeatable. The lowest deposits are used up first, and
        // whatever is not covered stays in restante without being reported.
        foreach (var x in anticipos.Where(x => x.Activo && x.Disponible > 0).OrderBy(x => x.Id))
        {
            if (restante <= 0) break;
            // Example: with 50 and 30 available and 60 to apply, this takes 50 from the first and
            // 10 from the second.
            var tomar = Math.Min(x.Disponible, restante);
            reparto.Add(new AplicacionAnticipo(x.Id, tomar));
            restante -= tomar;
        }
        return reparto;
    }
}

/// <summary>
/// Lo que se le avisa al cajero cuando captura un anticipo sobre una cotización.
/// </summary>
public sealed record VeredictoAnticipoCotizacion(bool Permite, string Motivo)
{
    /// <summary>Un aviso sin motivo no avisa nada.</summary>
    public bool Mudo => Motivo.Length == 0;
}

/// <summary>
/// Qué se le enseña al cajero antes de capturar un anticipo sobre una cotización abierta.
///
/// Las razones duras no dejan avanzar. Las blandas dejan seguir y solo muestran el motivo.
/// </summary>
public static class AnticipoSobreCotizacion
{
    public static VeredictoAnticipoCotizacion Evaluar(
        bool? yaVendida,
        bool vencida,
        bool clienteIdentificado,
        int renglones,
        decimal total)
    {
        // Con null se trata como no vendida.
        if (yaVendida == true)
            return No("Esta cotización ya se convirtió en venta: el anticipo no tendría contra qué aplicarse. Levante un pedido nuevo.");
        // Checking for lines before the amount makes an empty quote report that it has no items,
        // even when its total is also zero.
        if (renglones <= 0)
            return No("La cotización no tiene partidas: no hay mercancía que apartar.");
        if (total <= 0)
            return No("La cotización no tiene importe: capture los precios antes de recibir el anticipo.");

        // El cliente debe quedar identificado antes de recibir el dinero.
        if (!clienteIdentificado)
            return No("El anticipo es dinero de un cliente: elija a quién se le recibe (F6). A nombre del público en general nadie podría reclamarlo después.");

        // An expired quote is a soft reason: it allows the deposit and only shows the warning.
        if (vencida)
            return Si("La cotización está VENCIDA: sus precios ya no los garantiza el sistema. Actualícelos antes de recibir el anticipo, o confirme que se respeta el precio cotizado.");

        // Allowed with no motive, so the verdict is Mudo and the cashier sees no message.
        return Si("");
    }

    /// <summary>
    /// La cotización se cierra cuando el anticipo se permite.
    /// </summary>
    public static bool DebeCerrarLaCotizacion(bool permite) => permite;

    private static VeredictoAnticipoCotizacion Si(string motivo) => new(true, motivo);

    private static VeredictoAnticipoCotizacion No(string motivo) => new(false, motivo);
}

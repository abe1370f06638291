using IxriZo.Core.Ventas;

namespace IxriZo.Core.Lavanderia
{
    /// <summary>
    /// Plan de COBRO de una orden de lavanderia con anticipos. La orden ya trae su anticipo: lo
    /// cobrado antes no se vuelve a cobrar, y la caja solo recibe lo que entra HOY.
    ///
    /// Traduce al vocabulario de Lavanderia sobre el nucleo de <c>AnticipoPlan</c>: nada de la regla
    /// cambia solo porque el documento que lo usa es una orden.
    /// Este fichero existe para no obligar a Presentacion a conocer el nucleo compartido por todos los
    /// documentos.
    /// </summary>
    public static class AnticipoLavanderiaPlan
    {
        /// <summary>La orden no tiene importe: nada que anticipar todavia.</summary>
        public const string MotivoSinTotal = "La orden no tiene importe";

        /// <summary>El anticipo no es positivo.</summary>
        public const string MotivoAnticipoNoPositivo = "El anticipo debe ser mayor que cero";

        /// <summary>El anticipo excede el saldo de la orden.</summary>
        public const string MotivoExcedeSaldo = "El anticipo no puede ser mayor que el saldo de la orden";

        /// <summary>No hay forma de pago configurada para aplicar anticipos.</summary>
        public const string MotivoSinFormaAplicacion = "No hay forma de pago configurada para aplicar anticipos";

        /// <summary>
        /// El anticipo se aplica SIEMPRE con una forma no efectivo. El dinero de un anticipo entra al cajon el
        /// dia que se recibe; aplicarlo con efectivo al cobrar lo contaria otra vez y la caja quedaria larga.
        /// </summary>
        public const string MotivoFormaAplicacionEfectivo =
            "La forma para aplicar anticipos NO puede ser de efectivo: el dinero del anticipo ya entró al cajón el día que se recibió, y contarlo otra vez al cobrar dejaría la caja larga";

        /// <summary>No concilia con el saldo (capturo de menos o de mas).</summary>
        public const string MotivoPagosNoCubren = "Los pagos capturados no cubren el saldo";

        /// <summary>
        /// Adapts lavanderia anticipos to the shared core type; the two trailing zeros are passed
        /// as 0 for every anticipo, so nothing from an order feeds those core fields.
        /// </summary>
        static AnticipoRecibido[] AlNucleo(IEnumerable<AnticipoOrden> xs)
        {
            // A null list counts as no anticipos, so Anticipado, Saldo and the plan all treat it
            // like an empty order history.
            if (xs is null) return Array.Empty<AnticipoRecibido>();
            var r = new List<AnticipoRecibido>();
            // Inactive anticipos are copied too, with their Activo flag intact; filtering them out
            // is left to the core.
            foreach (var x in xs) r.Add(new AnticipoRecibido(x.Id, x.IdFormaPago, x.Monto, x.Activo, 0m, 0m));
            return r.ToArray();
        }

        /// <summary>Lo ya recibido y vigente de la orden.</summary>
        public static decimal Anticipado(IEnumerable<AnticipoOrden> anticipos) => AnticipoPlan.Anticipado(AlNucleo(anticipos));

        /// <summary>Lo que aun falta, sin negativos.</summary>
        public static decimal Saldo(decimal total, IEnumerable<AnticipoOrden> anticipos)
            => AnticipoPlan.Saldo(total, AlNucleo(anticipos));

        /// <summary>
        /// Motivo de no poder MONTAR un anticipo nuevo sobre ESTA orden; "" si se puede.
        /// </summary>
        public static string PuedeAnticipar(decimal total, IEnumerable<AnticipoOrden> yaRegistrados, decimal nuevo)
        {
            // The core answers with document wording; only the two messages matched below are
            // renamed to order wording, and any other motive passes through unchanged.
            var motivo = AnticipoPlan.PuedeAnticipar(total, AlNucleo(yaRegistrados), nuevo);
            // These literals must match the core text exactly; if the core wording changes, the
            // generic message leaks through untranslated.
            if (motivo == "El documento no tiene importe") return MotivoSinTotal;
            if (motivo == "El anticipo no puede ser mayor que el saldo del documento") return MotivoExcedeSaldo;
            return motivo;
        }

        /// <summary>
        /// El plan de COBRO del momento sobre cifras individuales (para probar sin construir agregados).
        /// </summary>
        public static PlanCobroOrden PlanearCobro(
            decimal total,
            IEnumerable<AnticipoOrden> anticipos,
            IEnumerable<RenglonPagoOrden> pagosDeHoy,
            int idFormaAplicacion,
            bool formaAplicacionEsEfectivo)
        {
            var renglones = new List<RenglonPagoAnticipo>();
            // Today's payments keep their EsAplicacionAnticipo flag so the core can tell the
            // applied anticipo apart from new money entering the drawer.
            if (pagosDeHoy is not null) foreach (var r in pagosDeHoy) renglones.Add(new RenglonPagoAnticipo(r.IdFormaPago, r.Monto, r.EsAplicacionAnticipo));
            var p = AnticipoPlan.PlanearCobro(total, AlNucleo(anticipos), renglones, idFormaAplicacion, formaAplicacionEsEfectivo);
            var salidaRen = new List<RenglonPagoOrden>();
            // Rows are mapped back so callers only ever see order types, never the core's.
            foreach (var r in p.Renglones) salidaRen.Add(new RenglonPagoOrden(r.IdFormaPago, r.Monto, r.EsAplicacionAnticipo));
            // Only the no-amount motive is renamed here; an excess or no-coverage motive comes
            // back in the core's own words.
            var motivo = p.Motivo == "El documento no tiene importe" ? MotivoSinTotal : p.Motivo;
            return new PlanCobroOrden(p.Total, p.Anticipado, p.Saldo, salidaRen, motivo);
        }
    }

    /// <summary>Todo lo que el plan de cobro de una orden calcula.</summary>
    public readonly struct PlanCobroOrden
    {
        /// <summary>Importe total de la orden.</summary>
        public decimal Total { get; }

        /// <summary>Anticipos vigentes recibidos antes.</summary>
        public decimal Anticipado { get; }

        /// <summary>Lo que faltaba por cobrar.</summary>
        public decimal Saldo { get; }

        /// <summary>Los renglones de lo cobrado hoy.</summary>
        public IReadOnlyList<RenglonPagoOrden> Renglones { get; }

        /// <summary>"" si el plan es valido; si no, que no cuadra.</summary>
        public string Motivo { get; }

        public PlanCobroOrden(decimal total, decimal anticipado, decimal saldo, IReadOnlyList<RenglonPagoOrden>? renglones, string? motivo)
        {
            Total = total;
            Anticipado = anticipado;
            Saldo = saldo;
            // Null rows become empty, so EsValido is false rather than throwing on Count.
            Renglones = renglones ?? Array.Empty<RenglonPagoOrden>();
            Motivo = motivo ?? string.Empty;
        }

        /// <summary>Valido solo sin motivo y con al menos un renglon.</summary>
        public bool EsValido => Motivo.Length == 0 && Renglones.Count > 0;
    }
}

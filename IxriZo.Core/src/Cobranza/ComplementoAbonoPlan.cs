using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Planeación PURA del abono que se registra por cada pago de un complemento de pago recibido.
    /// Aquí no se toca SQL ni el proveedor fiscal: sólo se decide A QUÉ facturas abonar y por QUÉ
    /// monto, sobre datos que la pantalla ya trae.
    /// </summary>
    public static class ComplementoAbonoPlan
    {
        /// <summary>Margen bajo el cual un adeudo o un excedente se considera cero.</summary>
        private const decimal Tolerancia = 0.005m;

        /// <summary>
        /// Una aplicación del complemento: la factura y el importe con que el pago la liquida.
        /// </summary>
        public sealed class Aplicacion
        {
            public int IdFactura { get; }
            public decimal Monto { get; }

            /// <summary>Cliente de la factura.</summary>
            public int IdCliente { get; }

            /// <summary>
            /// Venta concreta que recibirá el abono. <c>0</c> cuando la factura no tiene cuenta.
            /// </summary>
            public int IdVenta { get; }

            /// <summary>
            /// Adeudo en libro de la factura antes de este pago. <c>null</c> cuando no se resolvió:
            /// entonces el plan no ajusta ni omite.
            /// </summary>
            public decimal? AdeudoEnLibro { get; }

            /// <summary>
            /// La aplicación de la que se derivó ésta cuando se le cambió el monto; ver
            /// <see cref="Original"/>.
            /// </summary>
            private readonly Aplicacion? _original;

            public Aplicacion(int idFactura, decimal monto, int idCliente = 0, int idVenta = 0,
                decimal? adeudoEnLibro = null)
                : this(idFactura, monto, idCliente, idVenta, adeudoEnLibro, null)
            {
            }

            private Aplicacion(int idFactura, decimal monto, int idCliente, int idVenta,
                decimal? adeudoEnLibro, Aplicacion? original)
            {
                IdFactura = idFactura;
                Monto = monto;
                IdCliente = idCliente;
                IdVenta = idVenta;
                AdeudoEnLibro = adeudoEnLibro;
                _original = original;
            }

            /// <summary>
            /// When an application was never derived, Original is itself. After ConMonto it points
            /// to the application the amount was changed from.
            /// </summary>
            public Aplicacion Original => _original ?? this;

            /// <summary>
            /// Building a new instance drops any previous Original link, so the result counts as a
            /// fresh application.
            /// </summary>
            public Aplicacion ConCliente(int idCliente, int idVenta)
                => new Aplicacion(IdFactura, Monto, idCliente, idVenta, AdeudoEnLibro);

            /// <summary>Igual que <see cref="ConCliente(int,int)"/> y además fija el adeudo vigente.</summary>
            public Aplicacion ConCliente(int idCliente, int idVenta, decimal? adeudoEnLibro)
                => new Aplicacion(IdFactura, Monto, idCliente, idVenta, adeudoEnLibro);

            /// <summary>
            /// La misma aplicación con otro importe; <see cref="Original"/> sigue apuntando a ésta.
            /// </summary>
            public Aplicacion ConMonto(decimal monto)
                => new Aplicacion(IdFactura, monto, IdCliente, IdVenta, AdeudoEnLibro, this);
        }

        /// <summary>Por qué una aplicación se omite —no se aplica—.</summary>
        public enum Omision
        {
            /// <summary>La aplicación no trae factura.</summary>
            FacturaInvalida,

            /// <summary>El pago relatado no es positivo; no hay nada que abonar.</summary>
            MontoNoPositivo,

            /// <summary>La factura no resolvió a un cliente, y un abono es siempre de un cliente.</summary>
            ClienteDesconocido,

            /// <summary>El complemento ya tenía su abono registrado.</summary>
            ComplementoYaAplicado,

            /// <summary>La factura ya no tiene adeudo al llegar el pago.</summary>
            DocumentoSinAdeudo,
        }

        /// <summary>Aplicación sacada de la tabla y el motivo por el que no se le abonó.</summary>
        public sealed class Omitida
        {
            public Omitida(Aplicacion aplicacion, Omision motivo)
            {
                Aplicacion = aplicacion;
                Motivo = motivo;
            }

            public Aplicacion Aplicacion { get; }
            public Omision Motivo { get; }
        }

        /// <summary>
        /// Aplicación a la que se le redujo el monto porque el pago rebasaba el adeudo: se abona a
        /// la cuenta lo que ella debía y la diferencia queda sin abonar.
        /// </summary>
        public sealed class Recorte
        {
            public Recorte(Aplicacion aplicacion, decimal aplicado, decimal abonado, decimal adeudo)
            {
                Aplicacion = aplicacion;
                Aplicado = aplicado;
                Abonado = abonado;
                Adeudo = adeudo;
            }

            public Aplicacion Aplicacion { get; }

            /// <summary>Lo que el CFDI relata a esta factura.</summary>
            public decimal Aplicado { get; }

            /// <summary>Lo que efectivamente va a la cuenta: su adeudo.</summary>
            public decimal Abonado { get; }

            /// <summary>Su deuda vigente antes del pago.</summary>
            public decimal Adeudo { get; }

            /// <summary>Lo que queda sin abonar.</summary>
            public decimal Diferencia => Aplicado - Abonado;
        }

        /// <summary>Qué pasará realmente, ya decidido e inspeccionable <b>antes</b> de tocar la base.</summary>
        public sealed class Plan
        {
            public Plan(IReadOnlyList<Aplicacion> abonos, IReadOnlyList<Omitida> omitidos,
                bool yaAplicado, IReadOnlyList<Recorte>? recortes = null)
            {
                Abonos = abonos ?? Array.Empty<Aplicacion>();
                Omitidos = omitidos ?? Array.Empty<Omitida>();
                YaAplicado = yaAplicado;
                Recortes = recortes ?? Array.Empty<Recorte>();
            }

            /// <summary>Aplicaciones que SÍ se abonarán, una a una.</summary>
            public IReadOnlyList<Aplicacion> Abonos { get; }

            /// <summary>Aplicaciones que no van y, sobre todo, por qué.</summary>
            public IReadOnlyList<Omitida> Omitidos { get; }

            /// <summary>Aplicaciones reducidas al adeudo de su factura; ver <see cref="Recorte"/>.</summary>
            public IReadOnlyList<Recorte> Recortes { get; }

            /// <summary>El complemento ya estaba aplicado.</summary>
            public bool YaAplicado { get; }

            /// <summary>Suma de los montos que se abonarán.</summary>
            public decimal TotalAbonado
            {
                get
                {
                    decimal total = 0m;
                    foreach (var a in Abonos) total += a.Monto;
                    return total;
                }
            }

            /// <summary>
            /// TRUE sólo cuando el complemento traía aplicaciones, ninguna llegó a abonarse y el
            /// complemento no estaba ya aplicado.
            /// </summary>
            public bool SinAbonoInesperado => Abonos.Count == 0 && !YaAplicado && Omitidos.Count > 0;
        }

        /// <summary>
        /// Fuente de aplicaciones: el detalle cuando trae filas; si no, el encabezado. No se mezclan
        /// para no abonar dos veces el mismo monto.
        /// </summary>
        public static IReadOnlyList<Aplicacion> ElegirFuente(
            IReadOnlyList<Aplicacion>? detalle, IReadOnlyList<Aplicacion>? encabezado)
            => (detalle != null && detalle.Count > 0) ? detalle : (encabezado ?? Array.Empty<Aplicacion>());

        /// <summary>Atajo de <see cref="ElegirFuente"/> + <see cref="Planear(IReadOnlyList{Aplicacion}, bool)"/> para el controlador.</summary>
        public static Plan Planear(
            IReadOnlyList<Aplicacion>? detalle, IReadOnlyList<Aplicacion>? encabezado, bool complementoYaAplicado)
            => Planear(ElegirFuente(detalle, encabezado), complementoYaAplicado);

        /// <summary>
        /// Decide a qué facturas se les registra abono, cuáles se omiten y cuáles se recortan a
        /// su adeudo vigente.
        /// </summary>
        public static Plan Planear(IReadOnlyList<Aplicacion>? fuente, bool complementoYaAplicado)
        {
            fuente ??= Array.Empty<Aplicacion>();
            var abonos = new List<Aplicacion>();
            var omitidos = new List<Omitida>();
            var recortes = new List<Recorte>();

            // Lo ya abonado por venta, mientras se recorre.
            var yaAbonado = new Dictionary<int, decimal>();

            foreach (Aplicacion? a in fuente)
            {
                if (a == null) continue;

                // This check comes first, so in an already applied complement every non-null
                // application is omitted with this reason, whatever else is wrong with it.
                if (complementoYaAplicado) { omitidos.Add(new Omitida(a, Omision.ComplementoYaAplicado)); continue; }
                if (a.IdFactura <= 0) { omitidos.Add(new Omitida(a, Omision.FacturaInvalida)); continue; }
                if (a.Monto <= 0m) { omitidos.Add(new Omitida(a, Omision.MontoNoPositivo)); continue; }
                // The checks are ordered, so each omission records only the first failing reason.
                if (a.IdCliente <= 0) { omitidos.Add(new Omitida(a, Omision.ClienteDesconocido)); continue; }

                // Adeudo vigente: se le resta lo que ESTE mismo complemento ya le abonó por una
                // aplicación anterior de la misma venta.
                if (a.AdeudoEnLibro is decimal adeudo)
                {
                    // Running totals exist only for IdVenta > 0. Without a venta, earlier
                    // applications of the same complement are not subtracted.
                    decimal abonadoAntes = a.IdVenta > 0 && yaAbonado.TryGetValue(a.IdVenta, out decimal ya) ? ya : 0m;
                    decimal adeudoVigente = adeudo - abonadoAntes;
                    // The adeudo is clamped at zero so that an over-credited venta lands in
                    // DocumentoSinAdeudo rather than producing a negative trim.
                    if (adeudoVigente < 0m) adeudoVigente = 0m;

                    // Ya no le queda nada que cobrar.
                    if (adeudoVigente <= Tolerancia) { omitidos.Add(new Omitida(a, Omision.DocumentoSinAdeudo)); continue; }

                    // Amounts only slightly above the adeudo are applied in full. For example, an
                    // adeudo of 100 and an amount of 100.004 are not trimmed, because 100 + 0.005
                    // >= 100.004.
                    if (adeudoVigente + Tolerancia < a.Monto)
                    {
                        // Sobra: se reemplaza la aplicación por una recortada al adeudo vigente.
                        var recortada = a.ConMonto(adeudoVigente);
                        // The Recorte holds the trimmed copy, and its Original is the untrimmed
                        // one. For example, with two applications of 60 to one venta owing 100,
                        // the second is trimmed to 40 with a Diferencia of 20.
                        recortes.Add(new Recorte(recortada, a.Monto, adeudoVigente, adeudoVigente));
                        abonos.Add(recortada);
                        // Only the trimmed amount is accumulated, so later applications of the
                        // same venta see what was actually credited.
                        Acumular(yaAbonado, a.IdVenta, adeudoVigente);
                        continue;
                    }
                }

                // This branch is also reached when AdeudoEnLibro is null: the full amount is
                // credited with no ceiling or omission check.
                abonos.Add(a);
                Acumular(yaAbonado, a.IdVenta, a.Monto);
            }

            // The YaAplicado flag is passed on so the plan can tell an expected empty result from
            // SinAbonoInesperado.
            return new Plan(abonos, omitidos, complementoYaAplicado, recortes);
        }

        private static void Acumular(Dictionary<int, decimal> porVenta, int idVenta, decimal monto)
        {
            // Applications without a venta are not tracked, which matches the lookup that only
            // reads IdVenta > 0.
            if (idVenta <= 0) return;
            // Amounts for the same venta add up across applications in source order, so the order
            // of the source decides which application gets trimmed.
            porVenta[idVenta] = (porVenta.TryGetValue(idVenta, out decimal ya) ? ya : 0m) + monto;
        }

        /// <summary>
        /// Lo que deja ver un recorte: de cuánto era la deuda, qué se abonó y con qué diferencia.
        /// </summary>
        public static string DescribirRecorte(Recorte r)
            => r == null
                ? string.Empty
                : "la factura " + r.Aplicacion.IdFactura + " debía " + r.Adeudo.ToString("N2")
                  + " en el estado de cuenta y el complemento le aplicó " + r.Aplicado.ToString("N2")
                  + ": se abonó " + r.Abonado.ToString("N2") + " y quedaron " + r.Diferencia.ToString("N2")
                  + " sin abonar";

        /// <summary>El motivo en prosa, para el resumen y para la bitácora.</summary>
        public static string DescribirOmision(Omision motivo) => motivo switch
        {
            Omision.FacturaInvalida => "la aplicación no trae factura",
            Omision.MontoNoPositivo => "el importe aplicado no es mayor a cero",
            Omision.ClienteDesconocido => "no se pudo resolver el cliente de la factura",
            Omision.ComplementoYaAplicado => "el complemento ya tenía su abono registrado",
            Omision.DocumentoSinAdeudo => "esa factura no dejó deuda en el estado de cuenta (su venta se cobró al momento)",
            _ => "motivo desconocido",
        };
    }
}

namespace IxriZo.Core.Inventario
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Un envío contra una línea de la orden. <paramref name="Recibido"/> null quiere decir que
    /// no se registró la recepción; entonces cuenta recibido todo lo enviado menos la merma.
    /// </summary>
    public readonly record struct EnvioResurtido(decimal Enviado, decimal? Recibido = null, decimal Merma = 0m);

    /// <summary>
    /// El resultado de mirar una línea contra todos sus envíos.
    /// </summary>
    public readonly record struct RenglonCadena(
        decimal Pedido,
        decimal Enviado,
        decimal Recibido,
        decimal EnCamino,
        decimal Perdido,
        decimal PendientePorEnviar);

    /// <summary>
    /// La cadena de un resurtido completo: por línea de la orden un renglón y muchos envíos.
    /// La fórmula entera está en <see cref="Renglon"/>.
    /// </summary>
    public static class CadenaResurtido
    {
        /// <summary>
        /// Decimales con que se redondean las cantidades de la cadena.
        /// </summary>
        public const int Decimales = 4;

        /// <summary>
        /// Midpoints round away from zero: 0.00005 becomes 0.0001.
        /// </summary>
        static decimal R(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);

        public static RenglonCadena Renglon(decimal pedido, IEnumerable<EnvioResurtido> envios)
        {
            decimal enviado = 0m, recibido = 0m, merma = 0m, camino = 0m;
            foreach (var e in envios ?? Array.Empty<EnvioResurtido>())
            {
                // Un envío sin piezas no cuenta.
                if (e.Enviado <= 0m) continue;

                // Loss is clamped to between 0 and what was sent. A loss of 12 on a shipment of 10
                // counts as 10.
                var m = Math.Max(0m, Math.Min(e.Merma, e.Enviado));
                // Received is capped at sent minus loss and never goes negative. When it is null
                // it defaults to that cap, so nothing is left in transit.
                var r = Math.Max(0m, Math.Min(e.Recibido ?? (e.Enviado - m), e.Enviado - m));

                enviado += e.Enviado;
                recibido += r;
                merma += m;
                // This is never negative, because r + m ≤ Enviado. Example: sent 10, received 6,
                // loss 1 gives 3 in transit.
                camino += e.Enviado - r - m;
            }

            // Pending is based on received plus in transit, not on sent, so loss counts as not
            // covered. Ordered 20, received 6, in transit 3 leaves 11 pending.
            var pend = Math.Max(0m, R(pedido) - R(recibido) - R(camino));
            return new RenglonCadena(R(pedido), R(enviado), R(recibido), R(camino), R(merma), pend);
        }

        /// <summary>
        /// Enviado = Recibido + EnCamino + Perdido, y Pendiente = Pedido − Recibido − EnCamino
        /// (cero si lo cubierto rebasa lo pedido).
        /// </summary>
        public static bool Cuadra(RenglonCadena r)
        {
            // 10^-4 = 0.0001, one step of the rounding applied by R.
            var tol = 1m / (decimal)Math.Pow(10, Decimales);
            if (Math.Abs(r.Enviado - (r.Recibido + r.EnCamino + r.Perdido)) > tol) return false;
            // When more is covered than was ordered, Renglon clamps pending to zero, so the exact
            // identity cannot hold.
            if (r.Recibido + r.EnCamino > r.Pedido) return r.PendientePorEnviar == 0m;
            return Math.Abs(r.Pedido - (r.Recibido + r.EnCamino + r.PendientePorEnviar)) <= tol;
        }

        /// <summary>Lo que ya salió de camino, tanto si ya llegó como si todavía no.</summary>
        public static decimal Cubierto(RenglonCadena r) => R(r.Recibido + r.EnCamino);

        /// <summary>
        /// La misma cuenta en SQL: lo enviado menos la merma.
        /// </summary>
        public static string CubiertoSql(string enviado, string merma) => $"({enviado} - {merma})";

        /// <summary>
        /// A null list adds up to 0.
        /// </summary>
        public static decimal PendienteTotal(IEnumerable<RenglonCadena> renglones)
        {
            decimal s = 0m;
            foreach (var r in renglones ?? Array.Empty<RenglonCadena>()) s += r.PendientePorEnviar;
            return R(s);
        }

        public static decimal EnCaminoTotal(IEnumerable<RenglonCadena> renglones)
        {
            decimal s = 0m;
            foreach (var r in renglones ?? Array.Empty<RenglonCadena>()) s += r.EnCamino;
            return R(s);
        }

        public static decimal PerdidoTotal(IEnumerable<RenglonCadena> renglones)
        {
            decimal s = 0m;
            foreach (var r in renglones ?? Array.Empty<RenglonCadena>()) s += r.Perdido;
            return R(s);
        }

        /// <summary>
        /// El estatus de la orden según lo pendiente y lo recibido; la regla vive en
        /// <c>OrdenResurtido</c>.
        /// </summary>
        public static string EstatusTras(decimal pendientePorEnviar, decimal recibidoTotal)
            => OrdenResurtido.EstatusTras(pendientePorEnviar, recibidoTotal);
    }
}

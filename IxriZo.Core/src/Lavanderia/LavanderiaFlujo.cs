using IxriZo.Core.Ventas;

namespace IxriZo.Core.Lavanderia
{
    /// <summary>Un estado del catálogo de la orden.</summary>
    public readonly struct EstadoOrden
    {
        public int Id { get; }

        public string Nombre { get; }

        public int Orden { get; }

        public bool EsInicial { get; }

        public bool EsListo { get; }

        public bool EsEntregado { get; }

        public bool EsCancelado { get; }

        public EstadoOrden(
            int id,
            string? nombre,
            int orden,
            bool esInicial = false,
            bool esListo = false,
            bool esEntregado = false,
            bool esCancelado = false)
        {
            Id = id;
            Nombre = nombre ?? string.Empty;
            Orden = orden;
            EsInicial = esInicial;
            EsListo = esListo;
            EsEntregado = esEntregado;
            EsCancelado = esCancelado;
        }

        /// <summary>Terminal: ya no hay nada que correr sobre la orden.</summary>
        public bool EsFinal => EsEntregado || EsCancelado;
    }

    /// <summary>
    /// Todo lo que el plan necesita de la orden y de su entorno, ya CONSULTADO por quien llama. El
    /// plan no consulta: asi se prueba sin base.
    /// </summary>
    public readonly struct ContextoOrden
    {
        public decimal SaldoPendiente { get; }

        public bool TieneVenta { get; }

        public bool PermiteEntregaConSaldo { get; }

        public ContextoOrden(decimal saldoPendiente, bool tieneVenta, bool permiteEntregaConSaldo)
        {
            SaldoPendiente = saldoPendiente;
            TieneVenta = tieneVenta;
            PermiteEntregaConSaldo = permiteEntregaConSaldo;
        }
    }

    /// <summary>
    /// El resultado del plan: si la transicion procede y por que. <c>SinCambio</c> no es un error
    /// (pasar de un estado a si mismo no hace nada) y se distingue de <c>Permitida</c> false.
    /// </summary>
    public readonly struct TransicionPlan
    {
        /// <summary>
        /// This text goes with a transition that is allowed but that first requires payment, not
        /// with a rejection.
        /// </summary>
        internal const string MotivoCobroPrimero = "La orden tiene saldo: hay que cobrar antes de entregar";

        public bool Permitida { get; }

        public bool SinCambio { get; }

        public bool RequiereAutorizacion { get; }

        public bool RequiereCobro { get; }

        public string Motivo { get; }

        public TransicionPlan(bool permitida, bool sinCambio, bool requiereAutorizacion, bool requiereCobro, string? motivo)
        {
            Permitida = permitida;
            SinCambio = sinCambio;
            RequiereAutorizacion = requiereAutorizacion;
            RequiereCobro = requiereCobro;
            Motivo = motivo ?? string.Empty;
        }

        internal static TransicionPlan Ok() => new(true, false, false, false, string.Empty);
        /// <summary>
        /// Moving to the same state is reported as not allowed but marked SinCambio, so callers can
        /// treat it as a no-op rather than an error.
        /// </summary>
        internal static TransicionPlan Nada(string motivo) => new(false, true, false, false, motivo);
        internal static TransicionPlan No(string motivo) => new(false, false, false, false, motivo);
        /// <summary>
        /// Allowed, but the motive explains why authorization is needed.
        /// </summary>
        internal static TransicionPlan ConAutorizacion(string motivo) => new(true, false, true, false, motivo);
        internal static TransicionPlan Cobrando() => new(true, false, false, true, MotivoCobroPrimero);
    }
}

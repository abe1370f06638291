using Microsoft.Data.SqlClient;

namespace IxriZo.Lavanderia
{
    // ════════════════════════════════════════════════════════════════
    //  Tipos planos de datos de la pantalla de registro.
    // ════════════════════════════════════════════════════════════════

    /// <summary>Partida capturada en la pantalla (en memoria, aún no guardada).</summary>
    public sealed class PartidaCaptura
    {
        public int IdTipoServicio { get; set; }
        public string Descripcion { get; set; } = string.Empty;
        public int IdArticulo { get; set; }
        /// <summary>
        /// Kept as decimal, so a quantity can be fractional.
        /// </summary>
        public decimal CantidadCapturada { get; set; }
        /// <summary>
        /// Notas has no initializer and may be null, unlike Descripcion, which starts empty.
        /// </summary>
        public string Notas { get; set; }
    }

    /// <summary>Un pago que se recibe al cobrar.</summary>
    public sealed class PagoLavanderia
    {
        public int IdFormaPago { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// Referencia starts empty rather than null.
        /// </summary>
        public string Referencia { get; set; } = string.Empty;
    }
}

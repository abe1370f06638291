/*
 * Data shapes for a lot-expiry analysis: a per-lot detail row, a per-lot recommendation, and a
 * result that wraps a list of recommendations with a summary text and a TuvoIA flag. The detail
 * row and the recommendation both carry IdLote, so the two can be matched lot by lot. The classes
 * hold no logic.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Trazabilidad
{
    public sealed class LoteCaducidadDetalle
    {
        public int IdLote { get; set; }
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Marca { get; set; } = "";
        public string NumeroLote { get; set; } = "";
        public DateTime? FechaCaducidad { get; set; }
        public int DiasRestantes { get; set; }
        /// <summary>
        /// A new detail starts in the SinFecha state until a value is assigned.
        /// </summary>
        public SemaforoCaducidad Semaforo { get; set; } = SemaforoCaducidad.SinFecha;
        public decimal Cantidad { get; set; }
        public decimal Costo { get; set; }
        public decimal ValorEnRiesgo { get; set; }
        public int? IdAlmacen { get; set; }
        public string Almacen { get; set; } = "";
        public int? IdProveedor { get; set; }
        public string Proveedor { get; set; } = "";
        public string AccionIA { get; set; } = "";
        public decimal DescuentoIaPct { get; set; }
        public string DetalleIA { get; set; } = "";
        public decimal PerdidaEstimada { get; set; }
    }

    public sealed class RecomendacionCaducidadIA
    {
        public int IdLote { get; set; }
        /// <summary>
        /// A recommendation defaults to the action "VENDER_YA" when no other action is set.
        /// </summary>
        public string Accion { get; set; } = "VENDER_YA";
        public decimal DescuentoSugeridoPct { get; set; }
        public string AlmacenDestino { get; set; } = "";
        public string Justificacion { get; set; } = "";
        public decimal PerdidaEstimada { get; set; }
        public double Confianza { get; set; }
    }

    public sealed class ResultadoCaducidadIA
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can iterate or add without a null
        /// check.
        /// </summary>
        public List<RecomendacionCaducidadIA> Recomendaciones { get; set; }
            = new List<RecomendacionCaducidadIA>();
        public string ResumenEjecutivo { get; set; } = "";
        public bool TuvoIA { get; set; }
    }
}

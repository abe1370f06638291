using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        /// <summary>Turno (renglón de CorteCaja) que explica el saldo de un movimiento.</summary>
        private sealed class Apertura
        {
            public int IdCorteCaja { get; set; }
            public int IdTienda { get; set; }
            public int? IdCaja { get; set; }
            /// <summary>Fecha y hora de apertura del turno.</summary>
            public DateTime Inicio { get; set; }
            public decimal FondoInicial { get; set; }
            /// <summary>Forma en que entró el fondo; null si el corte no la guarda.</summary>
            public int? IdFormaPagoFondo { get; set; }
        }

        /// <summary>True si la forma (por nombre) es la del cajón: la de efectivo del catálogo.</summary>
        private static bool EsFormaDelCajon(List<CorteCajaCalculo.FormaConfig> catalogo, string? nombreForma)
            => catalogo.Any(f => f.EsEfectivo
                && string.Equals(f.Nombre, nombreForma, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Lo cobrado en ventas de contado con la forma <paramref name="nombreForma"/> en el turno,
        /// desde su apertura hasta <paramref name="hasta"/> (cobranzas y ventas canceladas fuera).
        /// </summary>
        private static decimal CobradoEnFormaHasta(SqlConnection cnn, Apertura apertura, string? nombreForma, DateTime hasta)
        {
            bool tieneFechaPagos = ColumnaExiste("Pagos", "Fecha");
            bool filtraCaja = ColumnaExiste("Pagos", "IdCaja") && apertura.IdCaja.HasValue;
            string sql = @"
SELECT ISNULL(SUM(p.Monto), 0)
FROM Pagos p
INNER JOIN Ventas v ON p.IdVenta = v.IdVenta
INNER JOIN FormasPago fp ON p.IdFormaPago = fp.IdFormaPago
WHERE ISNULL(v.Cancelada, 0) = 0
  AND v.IdTienda = @IdTienda
  AND ISNULL(p.Tipo, 'Pago') = 'Pago'
  AND fp.Nombre = @Forma"
                + (filtraCaja ? " AND p.IdCaja = @IdCaja" : "")
                + (ColumnaExiste("Pagos", "EsCobranza") ? " AND ISNULL(p.EsCobranza, 0) = 0" : "")
                + (tieneFechaPagos
                    ? " AND COALESCE(p.Fecha, v.Fecha) >= @Desde AND COALESCE(p.Fecha, v.Fecha) <= @Hasta"
                    : " AND v.Fecha >= @DesdeDia AND v.Fecha <= @Hasta");

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@IdTienda", apertura.IdTienda);
            cmd.Parameters.AddWithValue("@Forma", nombreForma ?? "");
            if (filtraCaja) cmd.Parameters.AddWithValue("@IdCaja", apertura.IdCaja!.Value);
            cmd.Parameters.AddWithValue("@Hasta", hasta);
            if (tieneFechaPagos) cmd.Parameters.AddWithValue("@Desde", apertura.Inicio);
            else cmd.Parameters.AddWithValue("@DesdeDia", apertura.Inicio.Date);
            var res = cmd.ExecuteScalar();
            return res == null || res == DBNull.Value ? 0m : Convert.ToDecimal(res);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport
    {
        /// <summary>Desglose de IVA del turno por tasa, con los avisos de lo que no se pudo leer.</summary>
        internal sealed class DesgloseIva
        {
            public List<RenglonIva> Renglones = new();
            public List<string> Avisos = new();
            public bool HayDevoluciones;
        }

        /// <summary>Un renglón del desglose de IVA: lo vendido y lo devuelto con una tasa.</summary>
        internal sealed class RenglonIva
        {
            public decimal? Tasa;
            public decimal BaseVendida, IvaVendido, BaseDevuelta, IvaDevuelto;
            public decimal BaseNeta => BaseVendida - BaseDevuelta;
            public decimal IvaNeto => IvaVendido - IvaDevuelto;
            public string Rotulo => TasaIvaCorte.Rotulo(Tasa);
        }

        /// <summary>Las columnas que hay en la base para leer la forma de pago por documento.</summary>
        internal sealed record EsquemaFormaPagoDoc(bool PagosMonto, bool PagosImporte, bool PagosTipo,
            bool PagosFecha, bool PagosIdPago, bool PagosEsCobranza, bool VentasCancelada, bool FormasPagoClave,
            bool MovInvDocumento, bool MovCajaDocumento, bool MovCajaCaja)
        {
            /// <summary>Si Pagos trae algún importe que leer.</summary>
            public bool HayPagos => PagosMonto || PagosImporte;

            /// <summary>El importe del pago: Monto manda, Importe si Monto es nulo.</summary>
            public string ExprMonto => PagosMonto && PagosImporte ? "COALESCE(p.Monto, p.Importe, 0)"
                : PagosMonto ? "ISNULL(p.Monto, 0)" : "ISNULL(p.Importe, 0)";
        }

        /// <summary>Las claves del catálogo de formas de pago; vacío si la base no las guarda.</summary>
        internal static Dictionary<int, string> LeerClavesFormaPagoDoc(SqlConnection cnn, SqlTransaction? tx, EsquemaFormaPagoDoc e)
        {
            var claves = new Dictionary<int, string>();
            if (!e.FormasPagoClave) return claves;
            using var cmd = new SqlCommand("SELECT IdFormaPago, Clave = ISNULL(Clave, '') FROM dbo.FormasPago", cnn, tx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) claves[Convert.ToInt32(rd["IdFormaPago"])] = rd["Clave"].ToString() ?? "";
            return claves;
        }

        /// <summary>La clave con la que se imprime cada forma (la numérica si el catálogo no la trae).</summary>
        internal static Func<int, string> ClaveDesde(Dictionary<int, string> claves)
            => id => FormaPagoDocumento.ClaveDe(id, claves.TryGetValue(id, out var c) ? c : string.Empty);

        /// <summary>La forma de pago de crédito del negocio, si el catálogo la marca.</summary>
        private static int? FormaCreditoPorOmision(SqlConnection cnn, SqlTransaction? tx)
        {
            if (!ColExisteRep(cnn, "FormasPago", "CreditoClientes")) return null;
            using var cmd = new SqlCommand(
                "SELECT TOP 1 IdFormaPago FROM dbo.FormasPago WHERE ISNULL(CreditoClientes, 0) = 1 ORDER BY IdFormaPago", cnn, tx);
            object? v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
        }

        /// <summary>Los cobros (IdVenta, IdFormaPago, Monto) agrupados por documento, en el orden leído.</summary>
        internal static Dictionary<int, List<FormaPagoDocumento.Cobro>> LeerCobrosPorDocumento(SqlCommand cmd)
        {
            var cobros = new Dictionary<int, List<FormaPagoDocumento.Cobro>>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (rd["IdVenta"] == DBNull.Value || rd["IdFormaPago"] == DBNull.Value) continue;
                int id = Convert.ToInt32(rd["IdVenta"]);
                if (!cobros.TryGetValue(id, out var lista)) cobros[id] = lista = new List<FormaPagoDocumento.Cobro>();
                lista.Add(new FormaPagoDocumento.Cobro(Convert.ToInt32(rd["IdFormaPago"]),
                    rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"])));
            }
            return cobros;
        }

        /// <summary>
        /// Los reintegros de caja de las devoluciones, por documento y forma: los movimientos
        /// de caja con origen @OrigenDev dentro del periodo @d–@h.
        /// </summary>
        internal static string SqlReintegrosFormaPagoDoc(EsquemaFormaPagoDoc e, List<int> idVentas, bool porCaja)
        {
            // Los ids son enteros leídos de la base, no texto capturado.
            string ids = string.Join(",", idVentas.Distinct());
            string caja = porCaja && e.MovCajaCaja ? " AND mc.id_caja = @IdCajaF" : string.Empty;
            return $@"
SELECT IdVenta = mc.id_documento, IdFormaPago = mc.id_forma_pago, Monto = ABS(ISNULL(mc.monto, 0))
FROM dbo.movimientos_caja mc
WHERE mc.origen_documento = @OrigenDev AND mc.id_forma_pago IS NOT NULL
  AND mc.fecha BETWEEN @d AND @h AND mc.id_documento IN ({ids}){caja}
ORDER BY mc.id_documento, mc.fecha";
        }
    }
}

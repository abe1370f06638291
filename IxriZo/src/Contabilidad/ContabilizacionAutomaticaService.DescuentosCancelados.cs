/*
 * Reverses agreed customer discounts on cancelled invoices and provides helpers for direct-invoice
 * accounting. DescuentosPactadosCancelados checks that the discount table exists and that
 * SondearNotas reports its options available, then loads every candidate invoice into memory. For
 * each one it inverts the stored entry and checks that it balances, then either reports it for
 * preview or registers the reversal, adding one result row per invoice to r.
 * SondearFacturasDirectas turns a schema probe into flags, and LeerSalidasDeFacturas uses those
 * flags to group kardex outputs by invoice with a cost picked by CostoCongelado.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
	public static partial class ContabilizacionAutomaticaService
	{
		/// <summary>
		/// Revierte los descuentos pactados de facturas canceladas: invierte el asiento que se guardó al contabilizar la
		/// factura y lo registra con la fecha de cancelación (nunca antes de la fecha de la factura).
		/// Si el asiento guardado no se puede leer o no cuadra, sólo se avisa: no se revierte a ciegas.
		/// </summary>
		private static void DescuentosPactadosCancelados(bool escribir, Resultado r, RazonSocialDeDocumentos rc)
		{
			using SqlConnection cnn = SqlConnectionFactory.OpenNew("DescuentosPactadosCancelados");
			// OBJECT_ID with type 'U' is NULL when no user table has that name, so the probe
			// returns 0 and the method ends without adding any rows.
			using (SqlCommand sondeo = new("SELECT CASE WHEN OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
			{
				// A null scalar falls back to 0 and is treated the same as a missing table.
				if (Convert.ToInt32(sondeo.ExecuteScalar() ?? 0) == 0)
					return; // tabla no existente aun
			}
			// The same options are passed to the query builder below, so the SQL only uses what
			// SondearNotas detected.
			ContabilizacionAutomaticaSql.OpcionesNotasCredito op = SondearNotas(cnn);
			if (!op.Disponible)
				return;
			// All candidates are read into this list and the reader is closed before the loop,
			// which lets the loop reuse cnn for rc.DeLiga.
			List<(int IdFactura, string Folio, string Asiento, DateTime? FechaCancelacion, DateTime FechaFactura, decimal Importe, int? IdTienda)> candidatas = new();
			using (SqlCommand cmd = new(ContabilizacionAutomaticaSql.DescuentosCanceladosPorRevertir(op), cnn))
			{
				// These tags match the literals passed to RenglonLote, DeLiga and
				// PolizaLibro.Registrar below, so changing one without the others would make them
				// disagree.
				cmd.Parameters.AddWithValue("@ti", "DescuentoPactadoCliente");
				cmd.Parameters.AddWithValue("@m", "Ingresos");
				cmd.Parameters.AddWithValue("@o", "CancelacionDescuentoPactado");
				using SqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read())
					candidatas.Add((Convert.ToInt32(dr["IdFactura"]), dr["Folio"]?.ToString() ?? "", dr["Asiento"] != DBNull.Value ? dr["Asiento"].ToString() ?? "" : "", dr["FechaCancelacion"] != DBNull.Value ? Convert.ToDateTime(dr["FechaCancelacion"]) : (DateTime?)null, Convert.ToDateTime(dr["FechaFactura"]), Convert.ToDecimal(dr["Importe"]), Int(dr["IdTienda"])));
			}
			foreach ((int IdFactura, string Folio, string Asiento, DateTime? FechaCancelacion, DateTime FechaFactura, decimal Importe, int? IdTienda) c in candidatas)
			{
				// An empty inverted list, or one that fails Cuadra, counts as unusable in the
				// check below.
				IReadOnlyList<PartidaIngreso> inv = ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Deserializar(c.Asiento));
				if (inv.Count == 0 || !ContabilizacionAutomatica.Cuadra(inv))
				{ // ilegible o no cuadra -> aviso, nunca a ciegas
					// The failed row carries the invoice date because no posting date is computed
					// for it.
					r.Renglones.Add(new RenglonLote("DescuentoPactadoCliente", c.IdFactura, c.Folio, c.FechaFactura, c.Importe, ResultadoRenglon.Fallido, "La factura con descuento se canceló y no se pudo leer el asiento que se guardó al contabilizarlo: no se revierte a ciegas. Capture el contra-asiento a mano.", IdTienda: c.IdTienda));
					continue;
				}
				// The cancellation date is used, or the current system time if none was stored,
				// cut to the day. Example: an invoice dated the 15th and cancelled on the 12th of
				// the same month is posted on the 15th.
				DateTime fecha = (c.FechaCancelacion ?? HorarioSistema.Ahora()).Date;
				if (fecha < c.FechaFactura.Date)
					fecha = c.FechaFactura.Date;
				string concepto = $"Cancelación del descuento pactado {c.Folio} (factura del {c.FechaFactura:dd/MM/yyyy})";
				// In preview mode nothing is written; the row shows the date and amount that would
				// be posted.
				if (!escribir)
				{
					r.Renglones.Add(new RenglonLote("DescuentoPactadoCliente", c.IdFactura, c.Folio, fecha, c.Importe, ResultadoRenglon.PorContabilizar, concepto + ": se invierte lo que se asentó.", IdTienda: c.IdTienda));
					continue;
				}
				// The reference is "CAN-" plus the folio, and the legal entity is looked up per
				// invoice on the same connection.
				int? idPoliza = PolizaLibro.Registrar("Ingresos", "CancelacionDescuentoPactado", c.IdFactura, "CAN-" + c.Folio, concepto, inv.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(), out string detalle, c.IdTienda, fecha, TipoPoliza.Ingreso, idRazonSocial: rc.DeLiga(cnn, "DescuentoPactadoCliente", c.IdFactura));
				// A null id means failure, and detalle becomes the message. Otherwise
				// PolizaLibro.YaEstaba(detalle) tells an existing policy apart from a new one.
				r.Renglones.Add(new RenglonLote("DescuentoPactadoCliente", c.IdFactura, c.Folio, fecha, c.Importe, idPoliza == null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(detalle) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado, idPoliza == null ? detalle : concepto, idPoliza, IdTienda: c.IdTienda));
			}
		}
		/// <summary>
		/// The query returns one row of 0/1 flags. Its 19 columns must stay in the same order as
		/// the record constructor arguments built below.
		/// </summary>
		private static ContabilizacionAutomaticaSql.OpcionesFacturasDirectas SondearFacturasDirectas(SqlConnection cnn)
		{
			using SqlCommand sondeo = new(@"
SELECT CASE WHEN OBJECT_ID('dbo.Facturas','U') IS NOT NULL AND COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Folio') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Fecha') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','IdCliente') IS NOT NULL THEN 1 ELSE 0 END AS F,
       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END AS TC,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END AS IV,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdTienda') IS NULL THEN 0 ELSE 1 END AS IT,
       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END AS CA,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS FC,
       CASE WHEN COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NULL THEN 0 ELSE 1 END AS EG,
       CASE WHEN OBJECT_ID('dbo.FacturasVentas','U') IS NOT NULL AND COL_LENGTH('dbo.FacturasVentas','IdFactura') IS NOT NULL
             AND COL_LENGTH('dbo.FacturasVentas','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS FV,
       CASE WHEN COL_LENGTH('dbo.Facturas','DocumentoOrigenId') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','TipoDocumentoOrigen') IS NOT NULL THEN 1 ELSE 0 END AS DO,
       CASE WHEN COL_LENGTH('dbo.Facturas','MetodoPago') IS NULL THEN 0 ELSE 1 END AS MP,
       CASE WHEN COL_LENGTH('dbo.Facturas','FormaPago') IS NULL THEN 0 ELSE 1 END AS FP,
       CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL THEN 1 ELSE 0 END AS MC,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL THEN 0 ELSE 1 END AS MCF,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS MCT,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS MCC,
       CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL THEN 1 ELSE 0 END AS KX,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS KC,
       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS KT,
       CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL THEN 1 ELSE 0 END AS RE", cnn);
			using SqlDataReader dr = sondeo.ExecuteReader();
			// With no row the default record is returned, so every flag is false.
			if (!dr.Read())
				return default;
			bool B(int i) => dr.GetInt32(i) == 1;
			return new ContabilizacionAutomaticaSql.OpcionesFacturasDirectas(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), B(9), B(10), B(11), B(12), B(13), B(14), B(15), B(16), B(17), B(18));
		}
		/// <summary>
		/// Duplicates are dropped and numbers are written in invariant culture. Example: [3, 5, 3]
		/// gives "3,5".
		/// </summary>
		private static string Csv(IEnumerable<int> ids) => string.Join(",", ids.Distinct().Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		/// <summary>
		/// Uses a positive average cost first, then a positive last cost. If either value exists
		/// but neither is positive, the result is 0, and it is null only when both are DBNull.
		/// Example: average 0 and last 12.5 gives 12.5, and average -1 with last DBNull gives 0.
		/// </summary>
		private static decimal? CostoCongelado(object promedio, object ultimo)
		{
			decimal? a = promedio == DBNull.Value ? null : Convert.ToDecimal(promedio);
			decimal? u = ultimo == DBNull.Value ? null : Convert.ToDecimal(ultimo);
			if (a is > 0)
				return a.Value;
			if (u is > 0)
				return u.Value;
			return a != null || u != null ? 0m : (decimal?)null;
		}
		/// <summary>Salidas de inventario de las facturas directas tal y como quedaron escritas
		/// en el kardex, con el costo congelado del renglón (promedio, si no el último) y la tienda.
		/// </summary>
		private static Dictionary<int, List<(SalidaFacturaDirecta S, int? IdTienda)>> LeerSalidasDeFacturas(SqlConnection cnn, ContabilizacionAutomaticaSql.OpcionesFacturasDirectas o, IReadOnlyCollection<int> ids)
		{
			Dictionary<int, List<(SalidaFacturaDirecta S, int? IdTienda)>> res = new();
			// Without the kardex flag or with no ids, no query runs and an empty dictionary is
			// returned.
			if (!o.Kardex || ids.Count == 0)
				return res;
			// PorLotes runs the kardex query once per batch of ids and calls the row callback for
			// each row read.
			PorLotes(cnn, ids, lista => ContabilizacionAutomaticaSql.KardexDeFacturas(o, lista), dr => {
				// The list for an invoice is created on its first row, so invoices with no kardex
				// rows have no key.
				int idf = Convert.ToInt32(dr["IdFactura"]); if (!res.TryGetValue(idf, out List<(SalidaFacturaDirecta S, int? IdTienda)> l)) res[idf] = l = new();
				l.Add((new(Convert.ToInt32(dr["IdArticulo"]), Int(dr["IdAlmacen"]), Convert.ToDecimal(dr["Cantidad"]), CostoCongelado(dr["CostoPromedio"], dr["CostoUltimo"])), Int(dr["IdTienda"])));
			});
			return res;
		}
	}
}

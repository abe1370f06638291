using System.Globalization;

using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

// =====================================================================
// PÓLIZAS DE COMPRAS Y PAGOS A PROVEEDORES POR DOCUMENTO
// =====================================================================
//
//   - Cada compra y cada pago lleva su propia póliza, a partir de la
//     fecha de inicio propia de compras y pagos (independiente de la de
//     ventas).
//   - Lo anterior a esa fecha no se genera: se capturó a mano o lo
//     asienta la póliza mensual de proveedores.
//   - Un documento que ya tiene póliza vigente no se vuelve a asentar.
//   - Las pólizas de documentos cancelados se anulan en el mismo lote.
// =====================================================================

/// <summary>
/// Compras y pagos a proveedores a <b>partir</b> de su fecha de inicio.
/// </summary>
public static class ComprasPagosContables
{
	/// <summary>Clave propia: el inicio de compras es independiente del
	/// de ventas.</summary>
	public const string ClaveFechaInicio = "CONT_POLIZAS_COMPRAS_DESDE";

	public static DateTime? FechaInicio() => FechasInicioContables.Leer("COMPRAS_PAGOS");

	public static DateTime? Interpretar(string? v) => InicioContabilizacion.Interpretar(v);

	public static void GuardarFechaInicio(DateTime? fecha)
		=> FechasInicioContables.Guardar("COMPRAS_PAGOS", fecha);

	/// <summary>
	/// Para cada compra, cada pago y cada anulación pendiente decide y (si
	/// <paramref name="escribir"/> es true) asienta.
	/// <list type="bullet">
	/// <item><description>Documento con póliza vigente ⇒ «Ya contabilizada»,
	/// no se duplica.</description></item>
	/// <item><description>Compra cuyo plan no emite ⇒ omitida si está
	/// cancelada; si no, falla con el motivo del plan.</description></item>
	/// <item><description>Compra sin razón social resuelta ⇒ falla con el
	/// error de la resolución.</description></item>
	/// <item><description>Documento cancelado con póliza ⇒ se anula con
	/// <see cref="PolizaPagoProveedorService.Anular"/>.</description></item>
	/// </list>
	/// </summary>
	public static List<RenglonLote> Contabilizar(DateTime desde, DateTime hasta,
		bool escribir, List<string> avisos)
	{
		var renglones = new List<RenglonLote>();

		var inicio = FechaInicio();
		// With no start date nothing is generated, neither purchases, payments nor voids. Only a
		// notice is returned, so the batch never posts documents from an unbounded past.
		if (inicio is null)
		{
			avisos.Add("Compras y pagos a proveedores: no se "
				+ "contabilizan por documento porque falta su FECHA "
				+ "DE INICIO (Contabilidad → Pólizas de compras y pagos "
				+ "a proveedores).");
			return renglones;
		}

		// Entries start at whichever is later, the requested day or the start date. Example: desde
		// 01/03 with start 15/03 gives 15/03; desde 20/03 stays 20/03. The notice is only added
		// when the request reaches before the start date.
		var desdeEfectivo = desde.Date < inicio.Value ? inicio.Value
			: desde.Date;
		if (desde.Date < inicio.Value)
			avisos.Add($"Compras y pagos: lo anterior al "
				+ $"{inicio:dd/MM/yyyy} no se genera (se capturó a mano o lo "
				+ $"asienta la póliza mensual de proveedores).");

		// El pendiente que deja cada compra simulada en este lote: la póliza de un
		// pago en el MISMO día se lee del contexto, porque todavía no existe en la base.
		var pendientesDelLote = new Dictionary<int, PolizaPagoProveedorService.PendienteDeCompra>();

		// ----- compras -----
		if (hasta.Date >= desdeEfectivo)
		{
			var prep = PolizaCompraService.Preparar(desdeEfectivo, hasta);
			if (!string.IsNullOrWhiteSpace(prep.Aviso))
				avisos.Add($"Compras: {prep.Aviso}");

			// Compras que ya tienen póliza vigente: no se vuelven a asentar.
			var idsCompras = prep.Compras.Select(c => c.Compra.IdCompra);
			var duplicadasYa = PolizaPagoProveedorService.PolizasVigentes(
				"Compras", "Compra", idsCompras);

			var razon = RazonSocialDeDocumentos.Leer();

			foreach (var cp in prep.Compras)
			{
				var c = cp.Compra;
				var docRef = "Compra";

				// An existing entry is checked before cancellation and the plan. A cancelled
				// purchase that already has an entry reports "Ya" here, and its voiding comes from
				// the void loop below.
				if (duplicadasYa.TryGetValue(c.IdCompra, out var idPoliza))
				{
					// El documento YA tiene su póliza vigente: se ve y no se emite.
					renglones.Add(new RenglonLote(docRef, c.IdCompra, c.Folio,
						c.Fecha, c.TotalEncabezado, ResultadoRenglon.YaEstaba,
						$"Ya contabilizada (póliza #{idPoliza}).",
						idPoliza));
					continue;
				}

				if (!cp.Plan.Emite)
				{
					// No hay nada que asentar: cancelada, o el plan no emite
					// por el motivo que trae.
					renglones.Add(new RenglonLote(docRef, c.IdCompra, c.Folio,
						c.Fecha, c.TotalEncabezado,
						c.Cancelada ? ResultadoRenglon.Omitido
							: ResultadoRenglon.Fallido,
						c.Cancelada ? "Cancelada antes de contabilizarse: no hay nada que asentar."
									: cp.Plan.Motivo));
					continue;
				}

				var resolverRazon = PolizaCompraService.RazonDeCompra(c.IdCompra, c.Fecha, razon);
				var aviso = resolverRazon.Aviso;
				// The same resolution notice can repeat for many purchases, so it is added to the
				// notices only once.
				if (aviso != null && !avisos.Contains($"Compras: {aviso}"))
					avisos.Add($"Compras: {aviso}");

				if (!resolverRazon.Resuelta)
				{
					// Sin razón social resuelta no se asienta la compra.
					renglones.Add(new RenglonLote(docRef, c.IdCompra, c.Folio,
						c.Fecha, c.TotalEncabezado, ResultadoRenglon.Fallido,
						resolverRazon.Error));
					continue;
				}

				if (!escribir)
				{
					// Simulación: se planea sin escribir y, si la compra deja
					// IVA pendiente, se guarda para el pago del mismo lote.
					renglones.Add(new RenglonLote(docRef, c.IdCompra, c.Folio,
						c.Fecha, c.TotalEncabezado, ResultadoRenglon.PorContabilizar,
						"Se asienta: inventario e IVA contra Proveedores."));

					// Only a purchase with a positive "IVA pendiente de acreditar" charge leaves a
					// pending amount. The concept text must match the plan's wording exactly, or
					// same-batch payments won't see it.
					PartidaIngreso? ivaPend = cp.Plan.Partidas.FirstOrDefault(
						x => x.Concepto == "IVA pendiente de acreditar");
					if (ivaPend is { } iva && iva.Cargo > 0)
						pendientesDelLote[c.IdCompra] =
							new PolizaPagoProveedorService.PendienteDeCompra(
								iva.Cuenta, iva.Cargo);
				}
				else
				{
					var idNueva = PolizaCompraService.Registrar(cp, out var aviso2, razon);
					renglones.Add(idNueva.HasValue
						? new RenglonLote(docRef, c.IdCompra, c.Folio,
							c.Fecha, c.TotalEncabezado,
							PolizaLibro.YaEstaba(aviso2)
								? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
							PolizaLibro.YaEstaba(aviso2) ? aviso2 : "",
							idNueva)
						: new RenglonLote(docRef, c.IdCompra, c.Folio,
							c.Fecha, c.TotalEncabezado,
							ResultadoRenglon.Fallido, aviso2));
				}
			}
		}

		// ----- pagos -----
		var prepPagos = PolizaPagoProveedorService.Preparar(desde, hasta,
			inicio, escribir ? null : pendientesDelLote);
		if (!string.IsNullOrWhiteSpace(prepPagos.Aviso))
			avisos.Add($"Pagos a proveedores: {prepPagos.Aviso}");

		foreach (var pp in prepPagos.Pagos)
		{
			var p = pp.Pago;
			const string docRef = "PagoProveedor";

			if (pp.IdPolizaExistente.HasValue)
			{
				renglones.Add(new RenglonLote(docRef, p.IdPago, p.Folio,
					p.Fecha, p.ImporteMxn, ResultadoRenglon.YaEstaba,
					$"Ya contabilizado (póliza #{pp.IdPolizaExistente.Value}).",
					pp.IdPolizaExistente.Value));
				continue;
			}

			// The order matters: an existing entry first, then cancellation, then whether it can
			// be registered. A cancelled payment with an entry is reported as "Ya", not as
			// omitted.
			if (pp.Cancelado)
			{
				renglones.Add(new RenglonLote(docRef, p.IdPago, p.Folio,
					p.Fecha, p.ImporteMxn, ResultadoRenglon.Omitido,
					pp.Estado));
				continue;
			}

			if (!pp.Registrable)
			{
				renglones.Add(new RenglonLote(docRef, p.IdPago, p.Folio,
					p.Fecha, p.ImporteMxn, ResultadoRenglon.Fallido,
					pp.Estado));
				continue;
			}

			if (!escribir)
			{
				// Simulación: se plantea sin registrar.
				renglones.Add(new RenglonLote(docRef, p.IdPago, p.Folio,
					p.Fecha, p.ImporteMxn, ResultadoRenglon.PorContabilizar,
					$"Se asienta: Proveedores contra {(p.Destino == DestinoPagoProveedor.Caja ? "Caja." : "Bancos.")}"));
			}
			else
			{
				var idPoliza = PolizaPagoProveedorService.Registrar(pp,
					out var avisoReg);
				renglones.Add(idPoliza.HasValue
					? new RenglonLote(docRef, p.IdPago, p.Folio,
						p.Fecha, p.ImporteMxn,
						PolizaLibro.YaEstaba(avisoReg)
							? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
						PolizaLibro.YaEstaba(avisoReg) ? avisoReg : "",
						idPoliza)
					: new RenglonLote(docRef, p.IdPago, p.Folio,
						p.Fecha, p.ImporteMxn, ResultadoRenglon.Fallido,
						avisoReg));
			}
		}

		// ----- anulaciones de documentos cancelados -----
		foreach (var an in prepPagos.Anulaciones)
		{
			const string docRef = "DocumentoCancelado";

			if (!escribir)
			{
				// In void rows the id column carries the entry id, not the document id, and the
				// amount is always zero.
				renglones.Add(new RenglonLote(docRef, an.IdPoliza, an.Folio,
					an.FechaCancelacion, 0m, ResultadoRenglon.PorContabilizar,
					$"{an.Motivo}: se anula su póliza #{an.IdPoliza.ToString(CultureInfo.InvariantCulture)}."));
			}
			else
			{
				var idAnulacion = PolizaPagoProveedorService.Anular(an, out var avisoAnular);
				renglones.Add(new RenglonLote(docRef, an.IdPoliza, an.Folio,
					an.FechaCancelacion, 0m,
					idAnulacion.HasValue ? ResultadoRenglon.Contabilizado : ResultadoRenglon.Fallido,
					idAnulacion.HasValue ? an.Motivo : $"{an.Motivo}: {avisoAnular}",
					idAnulacion));
			}
		}

		return renglones;
	}

	/// <summary>Destino del pago según las banderas de su forma de pago,
	/// con el mismo plan de <see cref="PolizaPagoProveedorPlan"/>.</summary>
	public static DestinoPagoProveedor DestinoDe(int? idFormaPago)
	{
		// A null or non-positive id reads no flags. Missing flags fall back to the plan with the
		// first argument false and every flag false.
		var flags = idFormaPago is > 0
			? FormasPagoFlags.De(idFormaPago.Value)
			: null;
		if (flags is null)
			return PolizaPagoProveedorPlan.Destino(false, false, false, false, false);

		return PolizaPagoProveedorPlan.Destino(true,
			flags.EsEfectivo, flags.CreditoProveedores,
			flags.CreditoClientes, flags.EsAplicacionAnticipo);
	}
}

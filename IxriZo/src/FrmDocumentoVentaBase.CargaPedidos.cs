namespace IxriZo;

using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Ventas;
using IxriZo.Core.Inventario;
using IxriZo.Security;
using IxriZo.Actualizacion;

/// <summary>
///     Contiene: CargarPedidoEnVenta, ObtenerDetallePedidoParaVenta,
///               LeerDetallePedidoObjeto, ObtenerVendedorDePedido,
///               CargarEncabezadoPedidoEnVenta, EsOrigenPedidoCargado,
///               MarcarPedidoVendidoEnTrx, CargarPedidoParaCobro (bridge),
///               ProcesarPuntosPorSeleccion, DescuentoPropioPorRenglon,
///               RecalcularCanjeDesdePagos,
///               comportamiento corrección de partida (DobleClicEnPartida,
///               RecapturarPartida, RegresarFila, AcomodarRecapturada, etc.)
/// </summary>
public partial class FrmDocumentoVentaBase
{
	#region Carga de Pedidos

	/// <summary>
	///     Lee la partida de un pedido y la pone en el grid del documento en curso
	///     con el formato completo de partida de la venta.
	/// </summary>
	protected void CargarPedidoEnVenta(int idPedido)
	{
		if (TopeEfectivoImpideVender())
		{
			return;
		}

		DataTable partidas = ObtenerDetallePedidoParaVenta(idPedido);
		if (partidas.Rows.Count == 0)
		{
			XtraMessageBox.Show("Ese pedido no tiene partidas que cobrar.", "Pedido",
				MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		int? idTicketDescartado;
		if (!AutorizarDescartarTicket("Reemplazar la venta en curso por un pedido", out idTicketDescartado))
		{
			return;
		}

		// The discarded ticket is recorded only when the sale had lines; an empty sale leaves
		// nothing to log.
		if (dtDetalle.Rows.Count > 0)
		{
			AnotarTicketDescartado(idTicketDescartado);
			ReiniciarRastro();
		}
		DescartarRecargasDelTicket();

		// The origin is set before the salesperson and header are loaded, so anything they read
		// already sees the sale as coming from this order.
		dtDetalle.Clear();
		_documentoOrigenId = idPedido;
		_tipoDocumentoOrigen = "PEDIDO";

		AplicarVendedorDeOrigen(ObtenerVendedorDePedido(idPedido), "pedido");

		// Every row must carry DescuentoPropio for it to be trusted; if even one row has NULL, all
		// rows fall back to Descuento, so the lines don't mix two criteria.
		bool traeDescuentoPropio = partidas.Columns.Contains("DescuentoPropio")
			&& partidas.Rows.Count > 0
			&& partidas.Rows.Cast<DataRow>().All(r => r["DescuentoPropio"] != DBNull.Value);

		foreach (DataRow r in partidas.Rows)
		{
			DataRow nueva = dtDetalle.NewRow();
			nueva["ArticuloId"] = Convert.ToInt32(r["ArticuloId"]);
			nueva["SKU"] = r["SKU"]?.ToString() ?? string.Empty;
			nueva["Descripcion"] = r["Descripcion"]?.ToString() ?? string.Empty;
			nueva["Cantidad"] = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
			nueva["Unidad"] = r["Unidad"]?.ToString() ?? string.Empty;
			nueva["PrecioUnitario"] = r["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioUnitario"]);
			nueva["Descuento"] = r["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuento"]);
			// DescPropioLinea se restaura exacta cuando el pedido la trae en todas sus partidas.
			nueva["DescPropioLinea"] = traeDescuentoPropio && r["DescuentoPropio"] != DBNull.Value
				? Convert.ToDecimal(r["DescuentoPropio"])
				: (nueva["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(nueva["Descuento"]));
			nueva["Impuesto"] = r["Impuesto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Impuesto"]);
			nueva["Total"] = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
			nueva["PrecioManual"] = PrecioManualDe(r);
			RecuperarRenglonGuardadoSinImpuestos(nueva);

			// El pedido ya trae su IVA: la tasa por renglón es la del guardado, no la de hoy.
			decimal totalPartida = nueva["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(nueva["Total"]);
			decimal impuestoPartida = nueva["Impuesto"] == DBNull.Value ? 0m : Convert.ToDecimal(nueva["Impuesto"]);
			decimal netoPartida = totalPartida - impuestoPartida;
			// The rate is derived from stored amounts: a total of 116 with tax of 16 gives a net
			// of 100 and a rate of 0.16. A net of zero or less gives a rate of 0, avoiding
			// division by zero.
			nueva["TasaIvaLinea"] = netoPartida > 0 ? Math.Round(impuestoPartida / netoPartida, 6) : 0m;
			// El objeto de impuesto se deriva del IVA guardado (02 = grava IVA).
			nueva["ObjetoImpuesto"] = impuestoPartida > 0 ? "02" : "01";

			nueva["EsPesable"] = false;
			EscribirRecetaEnFila(nueva, RequiereRecetaAlCargar(Convert.ToInt32(r["ArticuloId"])),
				false, string.Empty, null);

			// La observación del renglón del pedido sigue al documento de venta.
			if (dtDetalle.Columns.Contains("ObservacionLinea") && r.Table.Columns.Contains("ObservacionLinea"))
			{
				nueva["ObservacionLinea"] = r["ObservacionLinea"];
			}

			dtDetalle.Rows.Add(nueva);
		}

		// The saved discount is read from the rows before the header and the recalculation change
		// them, so AsegurarDescuentoGuardado can compare against what the order carried.
		var descuentoGuardadoDePedido = DescuentoGuardadoDeLasFilas(dtDetalle);

		// Restaura cliente, folio y descuento general del pedido
		// en los controles y en las variables de estado del formulario.
		CargarEncabezadoPedidoEnVenta(idPedido, traeDescuentoPropio);

		// Restaura el nivel de precio con que se cotizó el pedido.
		RestaurarNivelPrecioDocumento(ObtenerNivelPrecioDocumento("Pedidos", "IdPedido", idPedido),
			string.IsNullOrWhiteSpace(txtDocumento.Text) ? "El pedido" : "El pedido " + txtDocumento.Text);

		// El recálculo fija los descuentos por renglón antes de asegurar el descuento guardado.
		RecalcularDetalleConTasa();
		AsegurarDescuentoGuardado(
			string.IsNullOrWhiteSpace(txtDocumento.Text) ? "El pedido" : "El pedido " + txtDocumento.Text,
			descuentoGuardadoDePedido);

	        ActualizarTotales();

		// Los precios del pedido vienen fijos; se reevalúan ofertas/combos del documento cargado.
		ReevaluarOfertasDelDocumentoCargado();

		AplicarAnticiposDelPedido();
	}

	/// <summary>
	///     Puente hacia CargarPedidoEnVenta.
	///     Conservado porque código viejo todavía llama al nombre anterior.
	/// </summary>
	public void CargarPedidoParaCobro(int idPedido)
	{
		CargarPedidoEnVenta(idPedido);
	}

	/// <summary>
	///     Devuelve las partidas del pedido, probando todas las convenciones de detalle
	///     que usa el sistema. Busca en las tres y se queda con la primera que traiga filas.
	/// </summary>
	private DataTable ObtenerDetallePedidoParaVenta(int idPedido)
	{
		// The first table that returns rows wins; a table that is missing, lacks an order column
		// or fails to read yields an empty table and the next one is tried.
		foreach (string tabla in new[] { "DetailPedidos", "DetallePedidos", "PedidosDetalle" })
		{
			DataTable partidas = LeerDetallePedidoObjeto(tabla, idPedido);
			if (partidas.Rows.Count > 0)
			{
				return NormalizarDetalleCotizacion(partidas);
			}
		}
		return new DataTable();
	}

	private DataTable LeerDetallePedidoObjeto(string objeto, int idPedido)
	{
		try
		{
			using (SqlConnection cn = SqlConnectionFactory.OpenNew("LeerDetallePedidoObjeto"))
			{
				string columnaPedido;
				using (SqlCommand cmd = new SqlCommand(
					"SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", cn))
				{
					cmd.Parameters.AddWithValue("@tb", "dbo." + objeto);
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						// Column names are compared case-insensitively, so any casing of IdPedido,
						// id_pedido or PedidoId is found.
						HashSet<string> columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						while (dr.Read())
						{
							columnas.Add(dr.GetString(0));
						}
						columnaPedido = BuscarColumna(columnas, "IdPedido", "id_pedido", "PedidoId");
					}
				}
				if (string.IsNullOrWhiteSpace(columnaPedido))
				{
					return new DataTable();
				}
				using (SqlCommand cmd = new SqlCommand(
					$"SELECT * FROM {objeto} WHERE [{columnaPedido}] = @id", cn))
				{
					cmd.Parameters.AddWithValue("@id", idPedido);
					DataTable tabla = new DataTable();
					new SqlDataAdapter(cmd).Fill(tabla);
					return tabla;
				}
			}
		}
		catch
		{
			return new DataTable();
		}
	}

	/// <summary>
	///     Devuelve el IdVendedor del pedido de origen.
	///     Es cero cuando el pedido se hizo de mostrador, o si la base todavía no
	///     tiene la columna creada, o si la lectura falla.
	/// </summary>
	private static int ObtenerVendedorDePedido(int idPedido)
	{
		try
		{
			using (SqlConnection cn = SqlConnectionFactory.OpenNew("ObtenerVendedorDePedido"))
			using (SqlCommand cmd = new SqlCommand(
				"IF COL_LENGTH('dbo.Pedidos','IdVendedor') IS NOT NULL " +
				"SELECT ISNULL(IdVendedor, 0) FROM dbo.Pedidos WHERE IdPedido = @Id", cn))
			{
				cmd.Parameters.AddWithValue("@Id", idPedido);
				object valor = cmd.ExecuteScalar();
				return valor == null || valor == DBNull.Value
					? 0
					: Convert.ToInt32(valor);
			}
		}
		catch
		{
			return 0;
		}
	}

	private void CargarEncabezadoPedidoEnVenta(int idPedido, bool traeDescuentoPropio)
	{
		try
		{
			using (SqlConnection cn = SqlConnectionFactory.OpenNew("CargarEncabezadoPedidoEnVenta"))
			using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 p.Folio, p.Observaciones, p.IdCliente, ISNULL(cl.Nombre, '') AS Cliente
FROM Pedidos p
LEFT JOIN Clientes cl ON p.IdCliente = cl.IdCliente
WHERE p.IdPedido = @IdPedido", cn))
			{
				cmd.Parameters.AddWithValue("@IdPedido", idPedido);
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					if (!dr.Read())
					{
						return;
					}
					_clienteIdSeleccionado = dr["IdCliente"] == DBNull.Value
						? 0
						: Convert.ToInt32(dr["IdCliente"]);
					// Because of the ISNULL in the query, an order with no matching customer
					// yields an empty name, not the general-public text.
					txtClienteNombre.Text = dr["Cliente"]?.ToString() ?? "PUBLICO EN GENERAL";
					string folioPedido = dr["Folio"]?.ToString() ?? string.Empty;
					if (!string.IsNullOrWhiteSpace(folioPedido))
					{
						txtDocumento.Text = folioPedido;
					}
				}
			}
		}
		catch (Exception ex)
		{
			AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
		}

		// Lee el descuento general del pedido y lo aplica a txtDescuentoGeneral.
		decimal descGral = 0m;
		// The general discount is only read when every line brought its own discount; otherwise
		// the field is set to 0.
		if (traeDescuentoPropio && ColumnaExiste("Pedidos", "DescuentoGeneralPctOtorgado"))
		{
			try
			{
				using (SqlConnection cn = SqlConnectionFactory.OpenNew("CargarEncabezadoPedidoEnVenta"))
				using (SqlCommand cmd = new SqlCommand(
					"SELECT ISNULL(DescuentoGeneralPctOtorgado, 0) FROM dbo.Pedidos WHERE IdPedido = @Id", cn))
				{
					cmd.Parameters.AddWithValue("@Id", idPedido);
					object res = cmd.ExecuteScalar();
					if (res != null && res != DBNull.Value &&
						decimal.TryParse(Convert.ToString(res, System.Globalization.CultureInfo.InvariantCulture),
							System.Globalization.NumberStyles.Any,
							System.Globalization.CultureInfo.InvariantCulture,
							out decimal v) && v > 0)
					{
						descGral = v;
					}
				}
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
			}
		}
		// The field is always rewritten, so a discount left over from the previous sale does not
		// carry into the loaded order.
		txtDescuentoGeneral.Text = descGral.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	///     Indica si el documento en curso se cargó desde un pedido de venta.
	/// </summary>
	protected bool EsOrigenPedidoCargado(out int idPedido)
	{
		idPedido = 0;
		if (!_documentoOrigenId.HasValue || string.IsNullOrWhiteSpace(_tipoDocumentoOrigen))
		{
			return false;
		}
		if (!string.Equals(_tipoDocumentoOrigen, "PEDIDO", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		idPedido = _documentoOrigenId.Value;
		// An id of zero or less counts as no loaded order, even when the type is PEDIDO.
		return idPedido > 0;
	}

	/// <summary>
	///     Marca el pedido de origen como vendido dentro de la transacción de
	///     guardado.
	/// </summary>
	private void MarcarPedidoVendidoEnTrx(SqlTransaction trx, int idPedido, int idVenta)
	{
		IxriZo.Pedidos.PedidosService.MarcarVendidoEnTrx(trx, idPedido, idVenta, null);
	}

	#endregion

	#region Pago con puntos

	/// <summary>
	///     Se dispara cuando el usuario hizo clic en una fila del grid de pagos.
	///     Si la forma seleccionada es por puntos y hay un cliente real, se fija el
	///     maximo de canje (lo minimo entre el monto cobrable y los puntos necesarios
	///     para ese importe).
	/// </summary>
	private void ProcesarPuntosPorSeleccion(int rowHandle)
	{
		// Changing Monto inside this method can fire the selection event again; the flag stops
		// that reentry.
		if (_procesandoPuntos)
		{
			return;
		}

		if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count)
		{
			return;
		}

		try
		{
			DataRow row = dtPagos.Rows[rowHandle];
			if (row.RowState == DataRowState.Deleted)
			{
				return;
			}

			int idForma = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
			if (!Clientes.PuntosClientesService.EsFormaPorPuntos(idForma))
			{
				RecalcularCanjeDesdePagos();
				return;
			}

			decimal monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
			if (monto <= 0m)
			{
				RecalcularCanjeDesdePagos();
				return;
			}

			// The flag is set only after the early exits above, and the finally block always
			// clears it, so an exception cannot leave points processing locked.
			_procesandoPuntos = true;
			try
			{
				// La capa de servicio decide cuánto se puede canjear (saldo, tope,
				// mínimo); aqui solo se reestablece el monto de la forma por puntos a lo canjeable.
				string rechazo = null;
				decimal? valorPunto = Clientes.PuntosClientesService.ValorCanjeDeForma(idForma);
				if (!Clientes.PuntosClientesService.Habilitado())
				{
					rechazo = "El sistema de puntos no está habilitado (Configuración → Puntos).";
				}
				else if (!valorPunto.HasValue)
				{
					rechazo = "Esta forma de pago está marcada «Por puntos» pero no tiene capturado "
						+ "cuánto vale un punto.\n\nCaptúrelo en Catálogos → Formas de pago → "
						+ "«Valor del punto al canjear», o use otra forma de pago.";
				}
				else if (!Clientes.PuntosClientesService.ClienteCanjea(_clienteIdSeleccionado))
				{
					rechazo = "Para pagar con puntos hay que elegir un cliente REGISTRADO (F6). "
						+ "El público en general no acumula ni canjea.";
				}
				else if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_PUNTOS_CANJE", "Canjear puntos de lealtad"))
				{
					// Canjear puntos reduce el cobro: requiere permiso o supervisor.
					rechazo = string.Empty; // Ya se mostró el aviso de permiso.
				}

				if (rechazo != null)
				{
					if (rechazo.Length > 0)
					{
						XtraMessageBox.Show(rechazo, "Pago con puntos",
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					// Every rejection clears the amount and recalculates, so a rejected points
					// payment never counts as a redemption.
					row["Monto"] = 0m;
					RecalcularCanjeDesdePagos();
					return;
				}

				decimal saldo = Clientes.PuntosClientesService.ObtenerSaldo(_clienteIdSeleccionado);
				decimal minimoCanje = Clientes.PuntosClientesService.MinimoCanje();

				// The maximum is capped by the current sale total, not by the amount typed in the
				// row.
				decimal cobrable = CalculateSaleTotals().Total;
				decimal maximo = IxriZo.Core.Clientes.PuntosCalculo.MaximoCanjeable(
					saldo, cobrable, valorPunto.Value, minimoCanje);

				if (maximo <= 0m)
				{
					XtraMessageBox.Show(
						$"El cliente no tiene puntos suficientes para canjear (mínimo {minimoCanje:N0}, disponible {saldo:N0}, " +
						$"a ${valorPunto.Value:N2} por punto).",
						"Pago con puntos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					row["Monto"] = 0m;
					RecalcularCanjeDesdePagos();
					return;
				}

				// The typed amount is converted to points and capped at the maximum; if the cap
				// cuts it, the row is reduced and the rest must be paid another way.
				decimal necesarios = Math.Min(
					IxriZo.Core.Clientes.PuntosLineaCalculo.PuntosParaImporte(monto, valorPunto.Value), maximo);
				decimal pesosUsados = IxriZo.Core.Clientes.PuntosCalculo.PuntosAPesos(necesarios, valorPunto.Value);
				// An amount above what the points cover is reduced silently; only a reduction with
				// a remainder to cover shows a notice.
				if (pesosUsados != monto)
				{
					row["Monto"] = pesosUsados;
					if (pesosUsados < monto)
					{
						XtraMessageBox.Show(
							$"Con puntos se pagan {pesosUsados:C2} ({necesarios:N0} puntos). " +
							$"Quedan {monto - pesosUsados:C2} por cobrar con otra forma de pago.",
							"Pago con puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}

				RecalcularCanjeDesdePagos();
			}
			finally
			{
				_procesandoPuntos = false;
			}
		}
		catch (Exception ex)
		{
			AppLogger.Error("[VentasFrm.Puntos] al procesar la forma por puntos", ex);
		}
	}

	// ------------------------------------------------------------
	// CORRECCION DE PARTIDA
	//
	// El cajero recaptura la partida: el articulo sale del grid y se busca de nuevo por su codigo, igual
	// que una captura nueva. Al confirmar, la partida nueva se acomoda donde estaba la original; al
	// cancelar, la fila vuelve a su sitio.
	// ------------------------------------------------------------

	/// <summary>
	///     Descuento propio de cada renglón vigente, por su lugar en el grid (empezando en 1). Solo los
	///     renglones con valor tienen entrada. Sin la columna DescPropioLinea, null.
	/// </summary>
	private IReadOnlyDictionary<int, decimal> DescuentoPropioPorRenglon()
	{
		if (!dtDetalle.Columns.Contains("DescPropioLinea"))
		{
			return null;
		}

		Dictionary<int, decimal> devuelto = new Dictionary<int, decimal>();
		// Places count only rows that are not deleted, starting at 1, so they match the visible
		// order of the grid and not the table indexes.
		int lugar = 1;
		foreach (DataRow fila in dtDetalle.Rows)
		{
			if (fila.RowState == DataRowState.Deleted)
			{
				continue;
			}
			if (fila["DescPropioLinea"] != DBNull.Value)
			{
				devuelto[lugar] = Convert.ToDecimal(fila["DescPropioLinea"]);
			}
			lugar++;
		}
		return devuelto;
	}

	/// <summary>
	///     Reconstruye el canje desde los pagos vigentes y lo publica en los dos campos de trabajo
	///     que los guardados consumen.
	/// </summary>
	private void RecalcularCanjeDesdePagos()
	{
		decimal puntos = 0;
		decimal pesos = 0;
		// Rows with no point value are skipped in both sums, so _puntosCanjeadosCantidad and
		// _puntosCanjeadosPesos always describe the same payments.
		foreach (DataRow pago in dtPagos.Rows)
		{
			if (pago.RowState == DataRowState.Deleted)
			{
				continue;
			}
			int idForma = pago["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(pago["IdFormaPago"]);
			if (!Clientes.PuntosClientesService.EsFormaPorPuntos(idForma))
			{
				continue;
			}
			decimal monto = pago["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(pago["Monto"]);
			if (monto <= 0m)
			{
				continue;
			}
			decimal? valor = Clientes.PuntosClientesService.ValorCanjeDeForma(idForma);
			if (valor.HasValue)
			{
				puntos += IxriZo.Core.Clientes.PuntosLineaCalculo.PuntosParaImporte(monto, valor.Value);
				pesos += monto;
			}
		}
		_puntosCanjeadosCantidad = puntos;
		_puntosCanjeadosPesos = pesos;
	}

	/// <summary>
	///     Doble clic sobre una partida: fuera de COMPRA se edita la fila en su sitio; en COMPRA
	///     se decide entre editar en su sitio o recapturar el renglón.
	/// </summary>
	private void DobleClicEnPartida()
	{
		if (!EsCompra)
		{
			EditarPartidaSeleccionada();
			return;
		}

		// The row is taken from the mouse position at the time of the double-click, not from the
		// focused row.
		GridHitInfo hit = gridViewDetalle.CalcHitInfo(gridControlDetalle.PointToClient(Control.MousePosition));
		if (!hit.InRow || hit.RowHandle < 0)
		{
			return;
		}
		DataRow fila = gridViewDetalle.GetDataRow(hit.RowHandle);
		if (fila == null)
		{
			return;
		}

		int idArticulo = fila["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(fila["ArticuloId"]);
		string skuLinea = LeerTextoDeFila(fila, "SKU").Trim();
		bool lineaCombo = !string.IsNullOrWhiteSpace(LeerTextoDeFila(fila, "KitComponentes"));
		bool esLibre = skuLinea.Length > 0 && EsClaveArticuloLibre(skuLinea);
		if (CorreccionPartida.DobleClicEnDocumento(EsCompra, idArticulo, skuLinea, esLibre, lineaCombo)
			== CorreccionPartida.DobleClicDocumento.EditarEnVentana)
		{
			EditarPartidaSeleccionada();
			return;
		}

		// Diferido para salir del gesto del clic y para cerrar cualquier editor activo
		// del grid antes de mover la fila.
		BeginInvoke(new System.Action(() => RecapturarPartida(fila)));
	}

	/// <summary>
	///     Recaptura la partida por su código: sale del grid y se busca de nuevo el artículo igual
	///     que en una captura nueva. Confirmar deja la partida nueva en el lugar de la original;
	///     cancelar regresa la fila a su sitio.
	/// </summary>
	private void RecapturarPartida(DataRow fila)
	{
		// Only one recapture runs at a time; the row may also have left the table between the
		// double-click and this deferred call.
		if (_recaptura != null
			|| fila.RowState == DataRowState.Detached
			|| fila.RowState == DataRowState.Deleted)
		{
			return;
		}

		// Salir de un cobro en curso antes de tocar el detalle.
		SalirDelCobroPorCambioDelTicket();

		// A pending cash limit on the capture stops the recapture before the row is taken out of
		// the grid.
		if (DetenerPorCapturaEnFranja())
		{
			return;
		}

		int idArticulo = Convert.ToInt32(fila["ArticuloId"]);
		// El código a capturar es el SKU almacenado del renglón.
		string skuACapturar = LeerTextoDeFila(fila, "SKU").Trim();
		// The row's values are copied before it is removed, because a removed row is detached and
		// cannot be reinserted; a cancel rebuilds it from this array at the same index.
		object[] valores = fila.ItemArray;
		int indice = dtDetalle.Rows.IndexOf(fila);
		string observacionPrevia = LeerTextoDeFila(fila, "ObservacionLinea");
		RecapturaEnCurso recaptura = new RecapturaEnCurso
		{
			IdArticulo = idArticulo,
			Cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]),
			Costo = PrecioEfectivoDe(fila),
			IdArticuloTalla = LeerEnteroDeFila(fila, "IdArticuloTalla"),
			IvaPct = LeerDecimalDeFila(fila, "TasaIvaLinea") is decimal tasa
				? Math.Round(tasa * 100m, 4) : null,
			IepsPct = LeerDecimalDeFila(fila, "IepsTasaLinea") is decimal tasaIeps
				? Math.Round(tasaIeps * 100m, 4) : null
		};
		string codigoPrevio = txtArticuloCodigo.Text;
		string textoCantidadPrevio = txtCantidad.Text;
		decimal previaEnCampo = cantidadPrevia;
		decimal montoEnCampo = montoPrevia;
		// Filas que existen antes de sacar esta: la partida nueva se reconoce por identidad de fila.
		HashSet<DataRow> renglonesVigentes = new HashSet<DataRow>(
			dtDetalle.Rows.Cast<DataRow>().Where(r => r != fila));
		// The quantity of this article on the other rows is taken as a baseline; if it grows while
		// no new row appears, the capture merged into an existing row and the original must not be
		// restored.
		decimal cantidadPreviaArticulo = CantidadDelArticulo(idArticulo, fila);

		dtDetalle.Rows.Remove(fila);
		ActualizarTotales();

		try
		{
			_recaptura = recaptura;
			// Clearing these fields keeps the search from adding the previous capture's quantity
			// or amount; the finally block puts the saved values back whether the capture succeeds
			// or fails.
			cantidadPrevia = 0m;
			montoPrevia = 0m;
			txtArticuloCodigo.Text = skuACapturar;
			BuscarArticulo();
		}
		catch (Exception ex)
		{
			AppLogger.Warn("[VentasFrm.RecapturaCompra] recapturar partida", ex);
		}
		finally
		{
			_recaptura = null;
			cantidadPrevia = previaEnCampo;
			montoPrevia = montoEnCampo;
			txtCantidad.Text = textoCantidadPrevio;
			// The code box is restored only if it still holds the recaptured SKU or is empty, so
			// any text the cashier typed during the search is kept.
			if (string.Equals(txtArticuloCodigo.Text.Trim(), skuACapturar, StringComparison.OrdinalIgnoreCase)
				|| txtArticuloCodigo.Text.Trim().Length == 0)
			{
				txtArticuloCodigo.Text = codigoPrevio;
			}

			List<DataRow> nuevas = dtDetalle.Rows.Cast<DataRow>()
				.Where(r => r.RowState != DataRowState.Deleted && !renglonesVigentes.Contains(r)).ToList();
			// Zero new rows with no added quantity means the capture was cancelled. Two or more
			// new rows fall through both branches and are left where the capture put them.
			if (nuevas.Count == 0
				&& CantidadDelArticulo(idArticulo) <= cantidadPreviaArticulo)
			{
				// Cancelado: la partida vuelve a su sitio.
				RegresarFila(valores, indice);
			}
			else if (nuevas.Count == 1)
			{
				// Confirmado: se acomoda donde estaba la partida y se le
				// vuelve la observación que ya tenía.
				AcomodarRecapturada(nuevas[0], indice, observacionPrevia);
			}
		}

		// Totals are recalculated after the row is restored or placed, even if the capture threw.
		ActualizarTotales();
	}

	/// <summary>
	///     Reinserta una partida en su posición, acotada al tamaño actual del detalle.
	/// </summary>
	private void RegresarFila(object[] valores, int indice)
	{
		try
		{
			DataRow nueva = NuevaFilaConValores(valores);
			// The original index is bounded by the current size, since the capture may have
			// changed the number of rows.
			dtDetalle.Rows.InsertAt(nueva, CorreccionPartida.IndiceDeRegreso(indice, dtDetalle.Rows.Count));
			if (ReconciliarCombos())
			{
				RecalcularDetalleConTasa();
			}
			EnfocarFilaDetalle(nueva);
		}
		catch (Exception ex)
		{
			AppLogger.Warn("[VentasFrm.RecapturaCompra] regresar partida", ex);
			XtraMessageBox.Show(DuenoDeDialogo(), "No se pudo regresar la partida a la compra. Vuelva a capturarla antes de guardar.\n\n" + ex.Message,
				"Corregir partida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	/// <summary>
	///     Deja la partida recapturada en el lugar de la original, con su observación.
	/// </summary>
	private void AcomodarRecapturada(DataRow nueva, int indice, string observacion)
	{
		try
		{
			if (observacion.Length > 0
				&& dtDetalle.Columns.Contains("ObservacionLinea")
				&& LeerTextoDeFila(nueva, "ObservacionLinea").Length == 0)
			{
				nueva["ObservacionLinea"] = observacion;
			}

			// The count excludes the new row itself, because it is removed before the insert; with
			// an original index of 5 in a detail that now holds 4 rows, the row goes to the bound
			// given by IndiceDeRegreso.
			int destino = CorreccionPartida.IndiceDeRegreso(indice, dtDetalle.Rows.Count - 1);
			if (dtDetalle.Rows.IndexOf(nueva) != destino)
			{
				// A row cannot be moved within a table, so it is rebuilt from its values and
				// inserted at the destination; the reference is replaced so the focus goes to the
				// row that is now in the table.
				object[] valores = nueva.ItemArray;
				dtDetalle.Rows.Remove(nueva);
				nueva = NuevaFilaConValores(valores);
				dtDetalle.Rows.InsertAt(nueva, destino);
			}
			EnfocarFilaDetalle(nueva);
		}
		catch (Exception ex)
		{
			AppLogger.Debug("[VentasFrm.RecapturaCompra] acomodar: " + ex.Message);
		}
	}

	private DataRow NuevaFilaConValores(object[] valores)
	{
		DataRow nueva = dtDetalle.NewRow();
		for (int i = 0; i < dtDetalle.Columns.Count && i < valores.Length; i++)
		{
			DataColumn columna = dtDetalle.Columns[i];
			// Computed columns are skipped because assigning to an expression column throws;
			// read-only columns are unlocked only for the copy and locked again even if the
			// assignment fails.
			if (!string.IsNullOrEmpty(columna.Expression))
			{
				continue;
			}
			bool readOnly = columna.ReadOnly;
			if (readOnly)
			{
				columna.ReadOnly = false;
			}
			try
			{
				nueva[i] = valores[i] ?? DBNull.Value;
			}
			finally
			{
				if (readOnly)
				{
					columna.ReadOnly = true;
				}
			}
		}
		return nueva;
	}

	// ---
	// Datos de la partida en recaptura que se aplican a la captura del artículo.
	// ---

	private decimal CantidadDelArticulo(int idArticulo, DataRow excepto = null)
	{
		return dtDetalle.Rows.Cast<DataRow>()
			.Where(r => r.RowState != DataRowState.Deleted && r != excepto
				&& r["ArticuloId"] != DBNull.Value && Convert.ToInt32(r["ArticuloId"]) == idArticulo)
			.Sum(r => r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]));
	}

	/// <summary>
	///     La recaptura en curso si corresponde al artículo que se está abriendo; null si no — con
	///     eso nada de esto afecta el flujo normal del popup.
	/// </summary>
	private RecapturaEnCurso RecapturaDe(int idArticulo)
	{
		return _recaptura != null && _recaptura.IdArticulo == idArticulo ? _recaptura : null;
	}

	/// <summary>
	///     Pone en la captura la cantidad y el precio de la partida original.
	/// </summary>
	private void AplicarRecapturaACaptura(
		int idArticulo, ref decimal cantidadBase, ref bool cantidadPrecapturada, ref decimal precioBase)
	{
		RecapturaEnCurso partida = RecapturaDe(idArticulo);
		if (partida == null)
		{
			return;
		}
		// A quantity or cost of zero does not replace the base values of the normal capture.
		if (partida.Cantidad > 0m)
		{
			cantidadBase = partida.Cantidad;
		}
		// La cantidad no se da por precapturada: el cajero la confirma igual que en cualquier captura.
		cantidadPrecapturada = false;
		if (partida.Costo > 0m)
		{
			precioBase = partida.Costo;
		}
	}

	/// <summary>
	///     Marca el artículo como corrección y le fija las tasas de la partida original.
	/// </summary>
	private void MarcarRecapturaEnArticulo(Articulo articulo, int idArticulo)
	{
		RecapturaEnCurso partida = RecapturaDe(idArticulo);
		if (partida == null)
		{
			return;
		}
		articulo.EsCorreccion = true;
		articulo.OmitirSolicitudCantidad = false;
		articulo.EsPesable = false;
		// El IVA se fija con la tasa de la partida de origen, sin depender del catálogo.
		if (partida.IvaPct is decimal iva)
		{
			articulo.IvaSugerido = iva;
		}
		// El IEPS de la partida se fija igual que el IVA.
		if (partida.IepsPct is decimal ieps)
		{
			articulo.IepsSugerido = ieps;
		}
	}

	/// <summary>
	///     La talla de la partida en curso si corresponde al artículo que se está abriendo; null
	///     si no.
	/// </summary>
	private int? TallaDeRecaptura(int idArticulo)
	{
		RecapturaEnCurso partida = RecapturaDe(idArticulo);
		// A size of zero or less counts as no size.
		return partida?.IdArticuloTalla is > 0 ? partida.IdArticuloTalla : null;
	}

	/// <summary>
	///     Lee una columna INT de una fila; null si la columna no existe o trae NULL.
	/// </summary>
	private static int? LeerEnteroDeFila(DataRow fila, string columna)
	{
		if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
		{
			return null;
		}
		try
		{
			return Convert.ToInt32(fila[columna]);
		}
		catch
		{
			return null;
		}
	}

	#endregion
}

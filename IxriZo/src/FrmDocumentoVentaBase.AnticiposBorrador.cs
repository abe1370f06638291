using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        // ── Anticipo recibido sobre la cotización ────────────────────────────────
        //
        // El anticipo se captura ANTES de cerrar la cotización: lo capturado se guarda
        // como pedido y el adelanto queda registrado en él.

        /// <summary>
        /// Oferta del artículo al iniciar la venta; aquí sólo se necesita el número en
        /// pantalla.
        /// </summary>
        private OfertaAplicada OfertaDelArticulo(
            int idArticulo, decimal precioBaseUnitario,
            FiscalOferta fiscal, int nivelPrecio, Func<int, decimal> precioDeNivel)
            => OfertaDelArticulo(idArticulo, precioBaseUnitario, fiscal,
                                 nivelPrecio, precioDeNivel, out _);

        /// <summary>
        /// Variante que además dice si la consulta <b>falló</b>. <c>out</c> y no tupla:
        /// las llamadas viejas no cambian ni una coma.
        /// </summary>
        private OfertaAplicada OfertaDelArticulo(
            int idArticulo, decimal precioBaseUnitario,
            FiscalOferta fiscal, int nivelPrecio, Func<int, decimal> precioDeNivel,
            out bool falloConsulta)
        {
            if (!OfertasCajaConfig.AplicaOfertas)
            {
                falloConsulta = false;
                return null;
            }

            var oferta = OfertasService.ObtenerOfertaAplicada(
                idArticulo, precioBaseUnitario, fiscal, Program.IdTienda,
                ObtenerIdAlmacenSeleccionado(), nivelPrecio, precioDeNivel,
                out falloConsulta);

            // El aviso dice QUÉ oferta se aplicó.
            if (oferta != null)
            {
                AnotarOfertaAplicada(oferta.Nombre);
            }

            return oferta;
        }

        private (int Compra, int Paga)? PromoDelArticulo(int idArticulo, int nivelPrecio)
            => PromoDelArticulo(idArticulo, nivelPrecio, out _);

        private (int Compra, int Paga)? PromoDelArticulo(
            int idArticulo, int nivelPrecio, out bool falloConsulta)
        {
            if (!OfertasCajaConfig.AplicaPromociones)
            {
                falloConsulta = false;
                return null;
            }

            (int Compra, int Paga)? promo = Precios.PromocionesAxBService.ObtenerPromocionAxB(
                idArticulo, Program.IdTienda, ObtenerIdAlmacenSeleccionado(), nivelPrecio,
                out falloConsulta);

            // «2x1» / «3x2»: se le avisa al cajero qué promoción se aplicó.
            if (promo.HasValue)
            {
                AnotarOfertaAplicada($"Promocion {promo.Value.Compra}x{promo.Value.Paga}");
            }

            return promo;
        }

        // ── Anticipo recibido sobre la cotización ────────────────────────────────

        /// <summary>
        /// Cobra un anticipo sobre la cotización cargada.
        ///
        /// El anticipo va sobre el PEDIDO, no sobre la cotización: lo capturado se
        /// guarda como pedido y ahí se registra el adelanto, que entra al corte de hoy
        /// y se descuenta solo al entregar.
        /// </summary>
        protected bool RecibirAnticipoDeCotizacion()
        {
            try
            {
                // Advances only exist on sales; on a purchase document this does nothing.
                if (EsCompra) return false;

                // «No cerrar contra luz vieja» se evalúa AQUÍ también: el documento puede
                // ya estar cargado, y entonces esta es la única barrera que queda antes
                // de consumirla entera.
                bool? puede = null;
                int idRecibir = 0;
                bool recibirVencida = false;
                // The quotation id is kept in idRecibir because it is needed again after the order
                // is saved to close the quotation. It stays 0 when the document did not come from
                // a quotation.
                if (EsOrigenCotizacionCargada(out idRecibir) && idRecibir > 0)
                {
                    puede = LeerVeredictoEdicionCotizacion(idRecibir, false).SePuede ? (bool?)null : true;
                    recibirVencida = CotizacionVencidaCargada(idRecibir);
                }

                bool clienteIdentificado = _clienteIdSeleccionado > 0
                    && !IxriZo.Clientes.ClienteMostrador.EsAnonimo(_clienteIdSeleccionado, null);
                decimal totalProvisional = 0m;
                // The total is only used to evaluate the verdict. If it cannot be computed, 0 is
                // passed on rather than cancelling the action.
                try { totalProvisional = CalcularTotalesDocumento().total; } catch { }

                var veredicto = IxriZo.Core.Ventas.AnticipoSobreCotizacion.Evaluar(
                    puede,
                    recibirVencida,
                    clienteIdentificado,
                    dtDetalle.Rows.Count,
                    totalProvisional);

                if (!veredicto.Permite)
                {
                    XtraMessageBox.Show(veredicto.Motivo, "Recibir anticipo",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // A verdict that allows the action but is not silent still asks for confirmation.
                // «No» is the default button, so an Enter press does not confirm by accident.
                if (!veredicto.Mudo && XtraMessageBox.Show(
                        veredicto.Motivo + Environment.NewLine + Environment.NewLine + "¿Continuar?",
                        "Recibir anticipo",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return false;

                // Aviso del destino del dinero: el cajero necesita saber que lo capturado
                // se guarda como pedido y que el adelanto entra al corte de hoy.
                if (XtraMessageBox.Show(
                        "El anticipo se recibe sobre un PEDIDO: lo capturado se va a guardar " +
                            "como pedido y ahí se registra el adelanto." + Environment.NewLine +
                        Environment.NewLine +
                        "Así el dinero entra al corte de hoy y se descuenta solo al entregar." +
                            Environment.NewLine + Environment.NewLine + "¿Continuar?",
                        "Recibir anticipo",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return false;

                // El anticipo se cobra AL GUARDAR el pedido: así el pedido propio ya
                // tiene Id al momento de registrarse.
                _anticipoTrasGuardarPedido = true;
                // The try/finally makes sure the flag is turned off even if saving throws.
                // Otherwise a later ordinary order save would also open the advance capture.
                try
                {
                    GuardarPedido();
                }
                finally
                {
                    _anticipoTrasGuardarPedido = false;
                }

                // Cierra la cotización como consumida: si siguiera vigente, el cliente
                // podría pagar dos veces.
                if (idRecibir > 0
                    && AnticipoSobreCotizacion.DebeCerrarLaCotizacion(true)
                    && !MarcarCotizacionConvertida(idRecibir))
                {
                    XtraMessageBox.Show(
                        "El pedido se creó con su anticipo, pero NO se pudo marcar la " +
                            "cotización como convertida." + Environment.NewLine +
                        Environment.NewLine +
                        "Ciérrela a mano: si se queda vigente, el mismo documento se puede " +
                            "cobrar dos veces.",
                        "Recibir anticipo",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                return true;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.RecibirAnticipoDeCotizacion", ex);
                XtraMessageBox.Show($"No se pudo recibir el anticipo: {ex.Message}", "Recibir anticipo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Marca la cotización como consumida: <c>Vendida = 1</c> y/o
        /// <c>Estado = 'Convertida'</c>, según las columnas que tenga la tabla.
        /// </summary>
        private bool MarcarCotizacionConvertida(int idCotizacion)
        {
            try
            {
                bool tieneVendida = ColumnaExiste("Cotizaciones", "Vendida", null);
                bool tieneEstado = ColumnaExiste("Cotizaciones", "Estado", null);
                // With neither column present there is nothing that could mark the quotation.
                // Returning false makes the caller warn that it must be closed by hand.
                if (!tieneVendida && !tieneEstado) return false;

                // Only the names of existing columns are put into the SQL text. The id still goes
                // in as a parameter.
                var asignaciones = new List<string>();
                if (tieneVendida) asignaciones.Add("Vendida = 1");
                if (tieneEstado) asignaciones.Add("Estado = N'Convertida'");

                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(MarcarCotizacionConvertida)))
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Cotizaciones SET " + string.Join(", ", asignaciones) + " WHERE IdCotizacion = @id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", idCotizacion);
                    // The result is true only if a row was actually updated, so an id with no
                    // matching row counts as a failure.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[FrmDocumentoVentaBase.MarcarCotizacionConvertida] {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// «¿Deja un anticipo?» — se pregunta al convertir la cotización, solo si la
        /// configuración lo activa.
        /// </summary>
        private bool OfrecerAnticipoTrasCotizacion()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                string raw = (cfg.Get(ClaveOfreceAnticipo) ?? string.Empty).Trim();
                // Only TRUE, 1 or SI (case is ignored for the words) turn the question on. An
                // empty or missing key leaves it off.
                bool activo = raw.Equals("TRUE",  StringComparison.OrdinalIgnoreCase)
                           || raw.Equals("1",     StringComparison.Ordinal)
                           || raw.Equals("SI",    StringComparison.OrdinalIgnoreCase);
                if (!activo) return false;

                var pregunta = XtraMessageBox.Show(
                    "¿El cliente deja un ANTICIPO sobre esta cotización?",
                    "Recibir anticipo", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                // «No» is the default button, so the advance flow only starts when the cashier
                // explicitly says yes.
                if (pregunta != DialogResult.Yes) return false;

                return RecibirAnticipoDeCotizacion();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmDocumentoVentaBase.OfrecerAnticipoTrasCotizacion] {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tras guardar el pedido dentro del flujo de anticipo, abre la captura del
        /// anticipo sobre el pedido recién creado.
        /// </summary>
        private void OfrecerAnticipoDelPedidoNuevo(int idPedido, int idCliente, decimal total)
        {
            // This only does something while the advance flow has the flag up and the save
            // produced a real Id. A normal order save passes through here and does nothing.
            if (!_anticipoTrasGuardarPedido || idPedido <= 0) return;
            try
            {
                using (var frm = new IxriZo.Ventas.FrmAnticipoPedido(idPedido, idCliente, total, false))
                    frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.OfrecerAnticipoDelPedidoNuevo", ex);
                XtraMessageBox.Show(
                    "El pedido se guardó, pero no se pudo abrir la captura del anticipo: " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    "Regístrelo desde Pedidos a domicilio → Anticipo.",
                    "Recibir anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// ¿La cotización cargada ya pasó su vigencia? La vigencia se lee de
        /// <c>COTIZACION_VIGENCIA_DIAS</c>; con 0 o sin valor nunca vence.
        /// </summary>
        private bool CotizacionVencidaCargada(int idCotizacion)
        {
            try
            {
                int dias = 0;
                int.TryParse((new IxriZo.Configuracion.ConfigService().Get("COTIZACION_VIGENCIA_DIAS") ?? "0").Trim(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out dias);
                // Zero, a negative number, or a value that does not parse means quotations never
                // expire here.
                if (dias <= 0) return false;

                // Fecha base con respaldo a `Fecha` cuando no hay `FechaCreacion`.
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(CotizacionVencidaCargada)))
                {
                    // When the table has no FechaCreacion column, only q.Fecha is passed as the
                    // base date.
                    string exprFecha = IxriZo.Core.Ventas.VigenciaCotizacion.ExpresionFechaSql(
                        ColumnaExiste("Cotizaciones", "FechaCreacion", null) ? "q.FechaCreacion" : null,
                        "q.Fecha");
                    using (var cmd = new SqlCommand(
                        $"SELECT TOP 1 {exprFecha} FROM dbo.Cotizaciones q WHERE q.IdCotizacion = @id", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCotizacion);
                        var scalar = cmd.ExecuteScalar();
                        // A missing row or a NULL date counts as not expired.
                        if (scalar == null || scalar == DBNull.Value) return false;
                        return IxriZo.Core.Ventas.VigenciaCotizacion.Evaluar(
                            Convert.ToDateTime(scalar),
                            IxriZo.Configuracion.HorarioSistema.Ahora(), dias).Vencida;
                    }
                }
            }
            catch (Exception ex)
            {
                // Consulta indeterminada → no se advierte.
                AppLogger.Debug($"[FrmDocumentoVentaBase.CotizacionVencidaCargada] {ex.Message}");
                // Any failure, whether in configuration, connection or date conversion, is treated
                // as not expired, so no warning is shown.
                return false;
            }
        }

        /// <summary>
        /// Aplica el anticipo guardado antes de cobrar el pedido: el anticipo es una
        /// línea de pago más y solo el SALDO se le cobra al cliente.
        /// </summary>
        protected void AplicarAnticiposDelPedido()
        {
            try
            {
                // Botón «Pagos» otra vez: quitar lo que se aplicó la primera.
                QuitarAnticipoPrevio();

                if (!EsOrigenPedidoCargado(out int idPedido)) return;

                int idForma = IxriZo.Cajas.FormasPagoFlags.IdFormaAplicacionAnticipo();
                decimal anticipado = IxriZo.Core.Ventas.AnticipoPlan.Anticipado(
                    IxriZo.Ventas.AnticipoPedidoService.Anticipos(idPedido));
                // A zero or negative total of advances adds no payment row. The rows removed above
                // stay removed.
                if (anticipado <= 0m) return;

                // Sin forma de pago marcada para aplicar anticipos, el cliente pagaría
                // dos veces lo mismo.
                if (idForma <= 0)
                {
                    XtraMessageBox.Show(
                        $"Este pedido tiene {anticipado:C2} de anticipo, pero ninguna forma de pago está " +
                            $"marcada «Se usa para aplicar anticipos».\n\n" +
                            $"Márquela en Catálogos → Formas de pago, o el cliente pagaría dos veces lo mismo.",
                        "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // El dinero del anticipo ya entró al cajón cuando se cobró: contarlo
                // otra vez como efectivo dejaría la caja con sobrante.
                if (IxriZo.Cajas.FormasPagoFlags.EsEfectivo(idForma))
                {
                    XtraMessageBox.Show(
                        $"La forma con la que se aplican los anticipos está marcada además como efectivo.\n\n" +
                            $"Ese dinero ya entró al cajón el día del anticipo: contarlo otra vez hoy dejaría la " +
                            $"caja con sobrante. Desmarque «Es efectivo» en Catálogos → Formas de pago.",
                        "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                decimal totalVenta = CalculateSaleTotals().Total;
                // The advance applied never exceeds the sale total. For example, an advance of
                // 500.00 on an order that ended at 420.00 applies 420.00, and the other 80.00
                // stays with the order instead of becoming change.
                decimal aAplicar = Math.Min(anticipado, totalVenta);
                // This can be zero when the sale total is zero, and then no row is added.
                if (aAplicar <= 0m) return;

                var row = dtPagos.NewRow();
                row["IdFormaPago"]       = idForma;
                row["FormaPago"]         = IxriZo.Cajas.FormasPagoFlags.De(idForma)?.Nombre ?? "Anticipo";
                row["Monto"]             = aAplicar;
                // The column is optional in the payments table; it is only filled in when it
                // exists.
                if (dtPagos.Columns.Contains("RecargaEmidaOk")) row["RecargaEmidaOk"] = false;
                dtPagos.Rows.Add(row);

                // This is only reached when the advance is larger than the total. The cashier has
                // to hear that the difference is not handed out of the drawer.
                if (aAplicar < anticipado)
                {
                    // El dinero extra NO es cambio en la gaveta: se queda a favor del cliente.
                    XtraMessageBox.Show(
                        $"El anticipo es de {anticipado:C2} y el pedido quedó en {totalVenta:C2}: " +
                            $"se aplican {aAplicar:C2}.\n\n" +
                            $"La diferencia de {(anticipado - aAplicar):C2} sigue a favor del " +
                            $"cliente en su pedido — no sale del cajón como cambio.",
                        "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // El cajero necesita saber por qué no aparece el anticipo.
                IxriZo.Diagnostico.ErroresUi.Registrar("VentasFrm.AplicarAnticiposDelPedido", ex);
                // This warns instead of failing quietly. A missing advance row would otherwise let
                // the customer be charged the full total without anyone noticing.
                XtraMessageBox.Show(
                    "No se pudieron leer los anticipos de este pedido: " + ex.Message +
                        "\n\nRevise el total antes de cobrar: si el cliente dejó anticipo, " +
                        "todavía no se está descontando.",
                    "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private decimal MontoAnticipoEnPagos()
        {
            decimal sum = 0m;
            // Without the id column there is no way to tell advance rows apart, so the sum is 0.
            if (dtPagos == null || !dtPagos.Columns.Contains("IdFormaPago")) return 0m;
            foreach (DataRow r in dtPagos.Rows)
            {
                // Deleted rows still sit in Rows until AcceptChanges; reading their fields would
                // throw.
                if (r.RowState == DataRowState.Deleted) continue;
                int id = r["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdFormaPago"]);
                if (id <= 0 || !IxriZo.Cajas.FormasPagoFlags.EsAplicacionAnticipo(id)) continue;
                sum += r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]);
            }
            return sum;
        }

        /// <summary>
        /// Quita de la tabla de pagos los renglones del anticipo para que el cobro nunca
        /// lo aplique dos veces: el botón «Pagos» se puede apretar cuantas veces se quiera.
        /// </summary>
        private void QuitarAnticipoPrevio()
        {
            if (dtPagos == null || !dtPagos.Columns.Contains("IdFormaPago")) return;
            // Walks backwards so that RemoveAt does not shift the rows still to be visited; going
            // forward would skip the row right after each removed one.
            for (int i = dtPagos.Rows.Count - 1; i >= 0; i--)
            {
                DataRow r = dtPagos.Rows[i];
                if (r.RowState == DataRowState.Deleted) continue;
                int id = r["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdFormaPago"]);
                if (id > 0 && FormasPagoFlags.EsAplicacionAnticipo(id)) dtPagos.Rows.RemoveAt(i);
            }
        }

        private void MarcarAnticiposAplicadosEnTrx(SqlTransaction trx, int idVenta)
        {
            if (!EsOrigenPedidoCargado(out int idPedido)) return;
            // Marking has to happen inside the sale's own transaction so it commits or rolls back
            // with the sale. Without a live connection on the transaction, nothing is marked.
            if (trx?.Connection == null) return;
            // The amount marked as applied is read back from the payment rows, so it is the capped
            // amount (at most the sale total), not the full advance on record.
            decimal aplicado = MontoAnticipoEnPagos();
            IxriZo.Ventas.AnticipoPedidoService.MarcarAplicados(trx.Connection, trx, idPedido, idVenta, aplicado);
        }
        private void bbAtajos_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            using var ayuda = new IxriZo.Ventas.FrmAtajosPos();
            ayuda.ShowDialog(this);
        }
        private void EngancharMenuPartida()
        {
            gridViewDetalle.PopupMenuShowing += GridViewDetalle_PopupMenuShowing;
        }

        private void GridViewDetalle_PopupMenuShowing(object sender,
            DevExpress.XtraGrid.Views.Grid.PopupMenuShowingEventArgs e)
        {
            // Solo el menú del renglón.
            var renglon = DevExpress.XtraGrid.Views.Grid.GridMenuType.Row;
            // Only a right-click on a data row is handled. Other menus (column header, footer,
            // group panel) keep their default items.
            if (e.MenuType != renglon || e.HitInfo == null || !e.HitInfo.InRow)
                return;

            int handle = e.HitInfo.RowHandle;
            // Negative handles are group or special rows with no DataRow behind them.
            if (handle < 0) return;

            // El renglón bajo el cursor pasa a ser el enfocado, así que lo que se
            // decida abajo aplica al que se ve.
            gridViewDetalle.FocusedRowHandle = handle;
            DataRow fila = gridViewDetalle.GetDataRow(handle);
            if (fila == null) return;

            // The grid's default items are replaced by the item actions only.
            e.Menu.Items.Clear();
            e.Menu.Items.Add(Opcion("Editar la partida", "Enter", EditarPartidaSeleccionada));
            // Gift and observation entries apply only to sales, not purchases.
            if (!EsCompra)
            {
                e.Menu.Items.Add(Opcion(
                    "Marcar o quitar como regalo", "Ctrl+Shift+R", AlternarRegaloEnPartidaEnfocada));
                e.Menu.Items.Add(Opcion(
                    "Observación de la partida", "Ctrl+Shift+O", CapturarObservacionPartida));
            }
            if (UnidadCompraHabilitada())
                e.Menu.Items.Add(Opcion("Cambiar unidad de venta / compra", "Ctrl+U",
                    () => AlternarUnidadCompra(fila)));

            var borrar = Opcion("Borrar la partida", "Supr",
                () => btnEliminarLinea_Click(this, EventArgs.Empty));
            borrar.BeginGroup = true;
            e.Menu.Items.Add(borrar);

            var atajos = Opcion("Ver todas las teclas", "Ctrl+F1",
                () => bbAtajos_ItemClick(this, null));
            atajos.BeginGroup = true;
            e.Menu.Items.Add(atajos);
        }

        /// <summary>
        /// La tecla va visible en el propio texto: un cajero que la aprende una
        /// vez la usa para siempre y le ahorra el viaje hasta el menú.
        /// </summary>
        private static DevExpress.Utils.Menu.DXMenuItem Opcion(
            string texto, string tecla, Action accion)
            => new DevExpress.Utils.Menu.DXMenuItem(
                texto + "  (" + tecla + ")", (_, _) => accion());

        /// <summary>
        /// Apunta qué oferta o promoción se aplicó al artículo que se está consultando;
        /// se consume al mostrar el aviso.
        /// </summary>
        private void AnotarOfertaAplicada(string nombre)
        {
            // A null name is stored as empty. The name stays pending until the notice is shown,
            // which clears it.
            _ofertaAplicadaNombre = (nombre ?? string.Empty).Trim();
        }

        /// <summary>
        /// Muestra en pantalla el aviso de la oferta de la línea y limpia el nombre
        /// apuntado.
        /// </summary>
        private void MostrarAvisoOferta(DataRow fila)
        {
            decimal Dec(string col)
            {
                // Missing columns and NULL values read as 0 or false, so the notice can be built
                // from partial tables.
                if (!fila.Table.Columns.Contains(col) || fila[col] == DBNull.Value) return 0m;
                return Convert.ToDecimal(fila[col]);
            }

            bool Bit(string col)
                => fila.Table.Columns.Contains(col) && fila[col] != DBNull.Value && Convert.ToBoolean(fila[col]);

            // The noted name is read and cleared before any early return, so a name is never
            // carried over to the next line's notice.
            string nombreOferta = _ofertaAplicadaNombre;
            _ofertaAplicadaNombre = string.Empty;
            // Without the label there is nothing to show, but the name has already been consumed.
            if (_lblAvisoOferta == null) return;

            try
            {
                if (!IxriZo.Ventas.AvisoOfertaConfig.Activo || fila == null)
                {
                    _lblAvisoOferta.Visible = false;
                    return;
                }

                int idArticulo = fila.Table.Columns.Contains("ArticuloId") && fila["ArticuloId"] != DBNull.Value
                    ? Convert.ToInt32(fila["ArticuloId"]) : 0;
                var aviso = IxriZo.Core.Ventas.AvisoOfertaLinea.Componer(
                    true, nombreOferta, Dec("Cantidad"), PrecioListaReferencia(idArticulo),
                    Dec("Total"), Bit("EsRegalo"));
                _lblAvisoOferta.Text = aviso.Texto;
                _lblAvisoOferta.Visible = aviso.Hay;
            }
            catch (Exception ex)
            {
                _lblAvisoOferta.Visible = false;
                AppLogger.Debug($"[VentasFrm.MostrarAvisoOferta] {ex.Message}");
            }
        }

        /// <summary>
        /// Antes de cerrar el documento, mira si el precio por el que está capturada
        /// cada partida ya no es el vigente y, si cambió, le pregunta al cajero.
        /// </summary>
        private bool AsegurarPreciosVigentes()
        {
            try
            {
                if (EsCompra) return true;
                if (!IxriZo.Ventas.AvisoPrecioVigenteConfig.Activo) return true;
                if (dtDetalle == null || dtDetalle.Rows.Count == 0) return true;

                var lineas = new List<LineaPrecioTicket>(dtDetalle.Rows.Count);
                int indice = 0;
                foreach (DataRow fila in dtDetalle.Rows)
                {
                    // The index advances on deleted rows too, so each line keeps its position in
                    // the table's Rows.
                    if (fila.RowState == DataRowState.Deleted)
                    {
                        indice++;
                        continue;
                    }

                    int idArticulo = fila["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(fila["ArticuloId"]);
                    string descripcion = fila["Descripcion"] != DBNull.Value
                        ? Convert.ToString(fila["Descripcion"]) ?? string.Empty
                        : string.Empty;
                    decimal cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                    // Lines with no article, or ones that cannot be repriced, are still sent along
                    // but marked so they are not compared.
                    bool sinRepreciar = idArticulo <= 0 || !EsPartidaRepreciable(fila);
                    decimal vigente = 0m;
                    bool conVigente = false;
                    if (!sinRepreciar)
                    {
                        vigente = PrecioVigenteDePartida(fila, idArticulo, out bool encontrado);
                        // A current price of zero counts as not found, so such a line is never
                        // reported as changed.
                        conVigente = encontrado && vigente > 0m;
                    }

                    lineas.Add(new LineaPrecioTicket(indice, descripcion, cantidad,
                        PrecioEfectivoDe(fila), vigente, sinRepreciar, conVigente));
                    indice++;
                }

                var plan = IxriZo.Core.Ventas.AvisoCambioPrecio.Revisar(
                    lineas, IxriZo.Ventas.AvisoPrecioVigenteConfig.Minimo, true);
                // With no moved prices nothing is asked and the document can close.
                if (!plan.Hay) return true;

                return PreguntarPorPreciosMovidos(plan);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm.AsegurarPreciosVigentes] {ex.Message}");
                // A failure here never blocks closing the document; it counts as prices confirmed.
                return true;
            }
        }

        #region Borrador de la venta en curso

        private string ClaveBorrador()
        {
            // Una clave POR CAJA: dos cajeros en paralelo no comparten nada.
            string serie = (SerieFolio ?? "TV").Trim().ToUpperInvariant();
            return $"{serie}-T{Program.IdTienda}-C{Program.IdCaja ?? 0}";
        }

        /// <summary>
        /// El interruptor es <b>POS_AUTOGUARDA_BORRADOR</b>, a cero para apagarlo.
        /// Sin valor, queda encendido.
        /// </summary>
        private bool AutoguardaBorradorHabilitado()
        {
            try
            {
                string raw = (_configService.Get("POS_AUTOGUARDA_BORRADOR") ?? string.Empty).Trim();
                // Empty or missing turns autosave on. Only FALSE, 0 or NO (case is ignored for the
                // words) turn it off, and a read error also leaves it on.
                if (raw.Length == 0) return true;
                return !raw.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                    && !raw.Equals("0", StringComparison.Ordinal)
                    && !raw.Equals("NO", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Se llama UNA vez, cuando la tabla y las columnas ya existen.
        /// </summary>
        private void InicializarBorradorVenta()
        {
            // The setting is read once; changing it later takes effect on the next start of the
            // form.
            _borradorHabilitado = AutoguardaBorradorHabilitado();
            if (!_borradorHabilitado) return;

            // Primero la pregunta y DESPUÉS el timer: si el cajero recupera, el
            // documento ya dejó de estar vacío y nada se le sobrescribiría al aire.
            OfrecerRecuperarBorrador();

            _timerBorrador = new System.Windows.Forms.Timer { Interval = IntervaloBorradorMs };
            _timerBorrador.Tick += TimerBorrador_Tick;
            _timerBorrador.Start();

            // Y al cerrarse, apagar y tirar la referencia. Sin esto el timer sigue
            // vivo y dispara contra un form ya cerrado.
            FormClosed += (_, _) =>
            {
                _timerBorrador?.Stop();
                _timerBorrador?.Dispose();
                _timerBorrador = null;
            };
        }

        /// <summary>
        /// Marca el documento como cambiado, salvo mientras se restaura un borrador.
        /// </summary>
        private void MarcarBorradorSucio()
        {
            // Changes made while a draft is being restored do not count, so the restore itself
            // does not mark the document as changed.
            if (_borradorHabilitado && !_restaurandoBorrador) _borradorSucio = true;
        }

        private void TimerBorrador_Tick(object sender, EventArgs e)
        {
            if (!_borradorSucio || !_borradorHabilitado) return;
            // The flag is cleared before saving. A change made during the save raises it again for
            // the next tick, and a failed save is not retried unless something changes.
            _borradorSucio = false;

            try
            {
                if (dtDetalle == null) return;
                // The save runs on a worker thread with a copy of the detail table and values
                // captured beforehand, so the background thread never touches the live table or
                // form state.
                var copia = dtDetalle.Copy();
                string clave = ClaveBorrador();
                int idCaja = Program.IdCaja ?? 0;
                int idTienda = Program.IdTienda;
                string cajero = Program.UsuarioActual?.NombreCompleto ?? string.Empty;
                // The task is not awaited, so errors inside it are not caught by this catch.
                System.Threading.Tasks.Task.Run(() =>
                {
                    IxriZo.Ventas.BorradorVentaService.Guardar(copia, clave, idCaja, idTienda, cajero);
                });
            }
            catch (Exception ex)
            {
                // Un timer no tiene a quién reportarle: a bitácora, y en el tick
                // siguiente se intenta otra vez sin que se muestre nada.
                AppLogger.Debug($"[VentasFrm.Borrador] {ex.Message}");
            }
        }

        /// <summary>
        /// Al terminar o cancelar el documento, el borrador de esta caja ya no sirve.
        /// </summary>
        private void DescartarBorradorVenta()
        {
            // The flag is cleared first so a pending tick does not save the finished document
            // again after the draft is erased.
            _borradorSucio = false;
            try
            {
                IxriZo.Ventas.BorradorVentaService.Borrar(ClaveBorrador());
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm.Borrador] {ex.Message}");
            }
        }

        /// <summary>
        /// Al arrancar: si esta caja dejó algo sin terminar, ofrece recuperarlo.
        /// Nunca se restaura solo.
        /// </summary>
        private void OfrecerRecuperarBorrador()
        {
            try
            {
                var borrador = IxriZo.Ventas.BorradorVentaService.Leer(ClaveBorrador());
                // A draft with no rows is ignored and left as it is.
                if (borrador == null || borrador.Renglones == 0) return;

                string doc = NombreDocumentoActual;
                string cuando = Core.Impresion.FormatoFechaDocumento.FechaHora(borrador.Guardado);
                string quien = string.IsNullOrWhiteSpace(borrador.Cajero) ? string.Empty : $" por {borrador.Cajero}";
                bool uno = borrador.Renglones == 1;

                // El mensaje avisa de lo que NO se recupera.
                string pregunta =
                    $"Quedó {NombreDocumentoConArticulo} sin terminar en esta caja: {borrador.Renglones} " +
                    (uno ? "partida capturada" : "partidas capturadas") + quien + " el " + cuando +
                    ".\n\n¿Recuperar las partidas?\n\nSe recuperan SOLO los artículos. El " +
                    NombreEntidadComercial.ToLowerInvariant() +
                    ", las formas de pago y el descuento general del documento se vuelven a capturar.";

                var respuesta = XtraMessageBox.Show(
                    pregunta,
                    $"{char.ToUpperInvariant(doc[0])}{doc.Substring(1)} sin terminar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                // Declining records what is discarded and erases the draft, so it is not offered
                // again on the next start.
                if (respuesta != DialogResult.Yes)
                {
                    AnotarBorradorDescartado(borrador.Partidas);
                    IxriZo.Ventas.BorradorVentaService.Borrar(ClaveBorrador());
                    return;
                }

                RestaurarBorrador(borrador);
            }
            catch (Exception ex)
            {
                // El aviso es un extra: si falla, la caja arranca donde siempre.
                AppLogger.Debug($"[VentasFrm.Borrador.Ofrecer] {ex.Message}");
            }
        }

        private void RestaurarBorrador(IxriZo.Ventas.BorradorVenta borrador)
        {
            // The flag goes back down in finally even if the restore throws, so later edits still
            // mark the draft as changed.
            _restaurandoBorrador = true;
            int cargados;
            try
            {
                // Screen refreshes are held back while the rows load; recalculation and totals run
                // once afterwards.
                using (SuspenderRefrescoDetalle())
                {
                    cargados = IxriZo.Ventas.BorradorVentaService.Restaurar(borrador, dtDetalle);
                }
            }
            finally { _restaurandoBorrador = false; }

            // If nothing could be loaded, the draft is thrown away instead of being offered again
            // each time.
            if (cargados == 0)
            {
                IxriZo.Ventas.BorradorVentaService.Borrar(ClaveBorrador());
                return;
            }

            RecalcularDetalleConTasa();
            ActualizarTotales();
            MostrarUltimaFilaVenta();

            // Lo recuperado se vuelve a guardar en la siguiente pasada del timer.
            _borradorSucio = true;
        }

        private static bool Vivo(DataRow r)
            => r != null && r.RowState != DataRowState.Deleted
                         && r.RowState != DataRowState.Detached;

        private static string Pesos(decimal v) => v.ToString("C2");
        #endregion
        /// <summary>
        /// ¿Hay artículo activo con esa clave? Devuelve false (sin tronar) si la
        /// consulta falla.
        /// </summary>
        private static bool ExisteArticuloActivo(string clave)
        {
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory
                    .OpenNew(nameof(ExisteArticuloActivo));
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.Articulos WHERE Clave = @c AND ISNULL(Activo, 1) = 1", cn);
                cmd.Parameters.AddWithValue("@c", clave);
                // Only articles with a count above zero and Activo set to 1 or NULL count as
                // existing; a NULL Activo counts as active.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[Recargas] no se pudo revisar el artículo «{clave}»: {ex.Message}");
                // A failed query reports the article as not existing, and the error goes to the
                // log only.
                return false;
            }
        }

    }
}

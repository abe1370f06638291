using DevExpress.XtraEditors;
using DevExpress.XtraBars;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : DevExpress.XtraEditors.XtraForm
    {
        // ===============================
        // PERSONALIZACIÓN DE COLORES Y FOTOS (Context Menu)
        // ===============================

        private void CambiarColor(System.Windows.Forms.Button btn, string tabla, string colId, int id)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = btn.BackColor })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                GuardarColorBoton(tabla, colId, id, dlg.Color.ToArgb());
                // Article buttons are rebuilt from the catalogue, so the whole grid is reloaded;
                // category buttons are recoloured in place with a border 20% darker than the
                // chosen colour.
                if (tabla == "Articulos") CargarArticulos();
                else { btn.BackColor = dlg.Color; btn.FlatAppearance.BorderColor = System.Windows.Forms.ControlPaint.Dark(dlg.Color, .2f); btn.Invalidate(); }
            }
        }

        private void CambiarFotoArticulo(int id)
        {
            var bytes = ElegirImagen(); if (bytes == null) return;
            IxriZo.Articulos.ArticulosImagenesService.Guardar(id, bytes);
            InvalidarCacheFoto(_fotoArt, id); CargarArticulos();
        }
        private void QuitarFotoArticulo(int id)
        {
            IxriZo.Articulos.ArticulosImagenesService.Eliminar(id);
            InvalidarCacheFoto(_fotoArt, id); CargarArticulos();
        }
        private void CambiarFotoCategoria(string tabla, string colId, int id, System.Windows.Forms.Button btn)
        {
            var bytes = ElegirImagen(); if (bytes == null) return;
            // Category photos are resized to 600 before saving, while article photos go to the
            // image service unchanged.
            var jpg = IxriZo.Articulos.ArticulosImagenesService.Redimensionar(bytes, 600);
            GuardarFotoCatalogo(tabla, colId, id, jpg);
            InvalidarCacheFoto(_fotoCat, id);
            var img = IxriZo.Articulos.ArticulosImagenesService.AImage(jpg);
            // The cache and the button share the same image instance, so disposing it through the
            // cache also affects the button.
            _fotoCat[id] = img; btn.BackgroundImage = img; btn.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch; btn.Invalidate();
        }
        private void QuitarFotoCategoria(string tabla, string colId, int id, System.Windows.Forms.Button btn)
        {
            GuardarFotoCatalogo(tabla, colId, id, null);
            InvalidarCacheFoto(_fotoCat, id); _fotoCat[id] = null; btn.BackgroundImage = null; btn.Invalidate();
        }
        private static byte[]? ElegirImagen()
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog { Title = "Seleccione una imagen", Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|Todos|*.*" };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
            // An unreadable file behaves the same as a cancelled dialog and returns null.
            try { return System.IO.File.ReadAllBytes(dlg.FileName); } catch { return null; }
        }
        private void InvalidarCacheFoto(Dictionary<int, Image?> cache, int id)
        {
            // The cached image is disposed before removal, so a button still showing it must be
            // given a new image or refreshed.
            if (cache.TryGetValue(id, out var img)) { img?.Dispose(); cache.Remove(id); }
        }
        private static string IdentificadorSql(string nombre)
            => "[" + (nombre ?? string.Empty).Replace("]", "]]") + "]";
        private void GuardarColorBoton(string tabla, string colId, int id, int? argb)
        {
            using var conn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
            conn.Open();
            using var cmd = new SqlCommand($"UPDATE dbo.{IdentificadorSql(tabla)} SET ColorBoton = @c WHERE {IdentificadorSql(colId)} = @id", conn);
            // A null colour is stored as database NULL.
            cmd.Parameters.AddWithValue("@c", (object)argb ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        private void GuardarFotoCatalogo(string tabla, string colId, int id, byte[]? bytes)
        {
            using var conn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
            conn.Open();
            using var cmd = new SqlCommand($"UPDATE dbo.{IdentificadorSql(tabla)} SET Imagen = @img WHERE {IdentificadorSql(colId)} = @id", conn);
            // Size -1 maps to varbinary(max); null bytes clear the photo.
            cmd.Parameters.Add("@img", System.Data.SqlDbType.VarBinary, -1).Value = bytes ?? (object)DBNull.Value;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        private void BtnArticulo_Click(object? sender, EventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not object[] t) return;
            AgregarArticuloInteractivo((int)t[0], (string)t[1], (decimal)t[2]);
        }

        /// <summary>
        /// Flujo completo para agregar un artículo al detalle de una comanda:
        /// cantidad → kit → modificadores → existencia → nota → grabar.
        /// Reutilizado por la grilla de categorías y por la barra de escaneo.
        /// </summary>
        /// <param name="codigo">Cantidad, importe y factor que trajo el código escaneado
        /// (null = captura manual).</param>
        private void AgregarArticuloInteractivo(int idArticulo, string nombre, decimal precioBase, FrmComanda.CantidadDelCodigo? codigo = null)
        {
            // Priority between embedded quantity, amount and factor is decided by CantidadPartida.
            // Without a scanned code it gets zero quantity, zero amount and a factor of one.
            var cant = IxriZo.Core.Restaurante.CantidadPartida.Decidir(
                ArticuloEsPesable(idArticulo), _pedirCantidad,
                codigo?.Cantidad ?? decimal.Zero, codigo?.Monto ?? decimal.Zero, codigo?.Factor ?? decimal.One);
            // A null result means the capture was cancelled, and nothing is added.
            decimal? capturada = CapturarCantidad(cant, nombre, decimal.One);
            if (!capturada.HasValue) { EnfocarCodigo(); return; }
            decimal cantidad = capturada.Value;

            // Precio resuelto para la caja; con kit, los cambios de componentes se suman encima.
            var precioRes = ResolverPrecioCaja(idArticulo, cantidad, precioBase);
            // Kit substitution surcharges are added to this price, and the offer is then resolved
            // on the total, so the order of these steps changes the final amount.
            decimal precio = precioRes.Precio;

            List<FrmSeleccionarComponentesKit.ComponenteElegido>? componentesKit = null;
            if (ArticuloEsKit(idArticulo))
            {
                using var dlgKit = new FrmSeleccionarComponentesKit(idArticulo, nombre);
                if (dlgKit.ShowDialog(this) != DialogResult.OK) { EnfocarCodigo(); return; }
                componentesKit = dlgKit.Seleccionados;
                // El cliente substituyó componentes de pago (ej. Soda→Agua): el precio del
                // platillo refleja su elección.
                if (dlgKit.ImporteExtraCambios > 0m) precio += dlgKit.ImporteExtraCambios;
            }

            // Modificadores aplican a cada línea (incluida la del kit padre), no solo a los
            // artículos sueltos.
            var modificadoresPartida = new List<ComandaService.ModificadorAplicado>();
            if (!_ocultaModificadores && ArticuloTieneModificadores(idArticulo))
            {
                using var dlgMods = new FrmAplicarModificadores(idArticulo, nombre);
                // Cancelling the modifiers dialog still adds the line, just without modifiers,
                // unlike the kit, notes, place and timing dialogs, which abort the capture.
                if (dlgMods.ShowDialog(this) == DialogResult.OK)
                    modificadoresPartida = dlgMods.Seleccionados;
            }

            // Stock negativo deshabilitado: mostrar disponibilidad y bloquear si no alcanza
            if (!ExistenciaAlcanzaParaAgregar(idArticulo, nombre, cantidad, modificadoresPartida, componentesKit)) { EnfocarCodigo(); return; }

            // Notas simples por partida (opcional) y/o obligatorias por artículo
            string notasPartida = string.Empty;
            bool notaObligatoria = ObservacionesRapidasCache.EsObligatoria(idArticulo);
            if (_pedirNotas || notaObligatoria)
            {
                using var dlgNotas = new FrmNotasPartida(idArticulo, nombre, null, obligatoria: notaObligatoria);
                if (dlgNotas.ShowDialog(this) == DialogResult.OK) notasPartida = dlgNotas.Notas;
                else if (notaObligatoria) { EnfocarCodigo(); return; }
            }

            // Lugar de entrega de la partida; si se cancela, no se captura.
            int? idLugarCaptura = LugarParaCaptura(nombre, out bool lugarOk);
            if (!lugarOk) { EnfocarCodigo(); return; }

            // Grupo de tiempo de la partida; si se cancela, no se captura.
            int? idGrupoTiempo = TiempoParaCaptura(idArticulo, nombre, out bool grupoOk);
            if (!grupoOk) { EnfocarCodigo(); return; }


            try
            {
                // Aplicar oferta (regla con Periodicidad) sobre el precio final
                var (precioNeto, montoDescOferta) = _service.ResolverOfertaComanda(idArticulo, precio, cantidad, _tasaIva);

                _service.AgregarArticulo(
                    _idComanda, idArticulo, cantidad, montoDescOferta, _tasaIva, precioNeto, notasPartida, modificadoresPartida, componentesKit, idGrupoTiempo, idLugarCaptura,
                    // Sin lista explícita en la comanda, el motor resuelve la del cliente.
                    !(_idListaPrecioComanda.HasValue && _idListaPrecioComanda.Value > 0),
                    IxriZo.Core.Restaurante.RecargoDomicilio.PctAGuardar(_recargoDomicilioPct, _tipoServicioComanda),
                    precioRes.IdListaPrecio,
                    precioRes.NivelPrecio,
                    precioRes.PrecioIncluyeImpuesto);

                // The detail is reloaded only after a successful save; any error is shown and
                // focus still goes back to the code box.
                CargarDetalleComanda();
                OrdenarTrasCapturar();
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            EnfocarCodigo();
        }

        /// <summary>
        /// Precio de una partida de la caja: lo resuelve el motor de precios con la lista de la
        /// comanda, la caja y la tienda; encima se aplica el recargo por domicilio. El ID y nivel
        /// de la lista ganadora viajan al guardado.
        /// </summary>
        private IxriZo.Servicios.PrecioService.PrecioResuelto ResolverPrecioCaja(int idArticulo, decimal cantidad, decimal precioFallback)
        {
            // The base price is used only as a fallback when the engine resolves none; the
            // delivery surcharge is applied to whatever the engine returns.
            var resuelto = PrecioCartaComanda.AlCapturarDetallado(
                idArticulo, cantidad, precioFallback, _idListaPrecioComanda, Program.IdCaja, Program.IdTienda);
            resuelto = resuelto with { Precio = IxriZo.Core.Restaurante.RecargoDomicilio.Aplicar(
                resuelto.Precio, _recargoDomicilioPct, _tipoServicioComanda) };
            return resuelto;
        }

        /// <summary>Barra de código sobre el detalle que ocupa todo el ancho del panel.</summary>
        private void ConfigurarBusquedaArticulo()
        {
            // Guard so the bar is built only once, even if this is called again.
            if (_txtCodigo != null) return;

            var pnl = new PanelControl
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(6, 6, 6, 4)
            };

            var lbl = new LabelControl
            {
                Text = "Código:",
                Location = new Point(8, 11),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(AltoBotonBarra, 20)
            };

            _txtCodigo = new TextEdit
            {
                Location = new Point(62, 8),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
            };
            _txtCodigo.Properties.NullValuePrompt = "Escanee el código de barras o teclee…  (Ctrl+B: buscar por nombre)";
            _txtCodigo.Properties.NullValuePromptShowForEmptyValue = true;

            // 68 covers the text box's left offset plus the panel padding, and 12 is a right
            // margin. The width never goes below 200 px, so on a narrow panel the box overflows
            // instead of collapsing.
            void AjustarAncho() => _txtCodigo.Width = Math.Max(200, pnl.Width - 68 - 12);

            pnl.Resize += (_, __) => AjustarAncho();

            _txtCodigo.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps Enter from reaching the editor or the form, so a
                    // scanner's trailing Enter only triggers the lookup.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    ProcesarCodigoEscaneado();
                }
                else if (e.Control && (e.KeyCode == Keys.B || e.KeyCode == Keys.F))
                {
                    // Ctrl+B o Ctrl+F abren el selector por nombre.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    AbrirSelectorYAgregar();
                }
            };

            pnl.Controls.Add(_txtCodigo);
            pnl.Controls.Add(lbl);
            pnlIzq.Controls.Add(pnl);

            AjustarAncho();
            // Focus is deferred with BeginInvoke so it happens after the form finishes laying out.
            // Any failure, such as the handle not existing yet, is ignored.
            try { this.BeginInvoke(new Action(EnfocarCodigo)); } catch { }
        }

        private void EnfocarCodigo()
        {
            try
            {
                _txtCodigo?.Focus();
                _txtCodigo?.SelectAll();
            }
            catch { }
        }

        /// <summary>
        /// El lector dispara el código corto o formato compuesto; se resuelve por código
        /// y se agrega con lo que el código traiga embebido.
        /// </summary>
        private void ProcesarCodigoEscaneado()
        {
            var code = (_txtCodigo?.Text ?? "").Trim();
            if (code.Length == 0) return;

            var encontrado = ResolverArticuloPorCodigo(code, out bool yaAvisado);
            if (encontrado == null)
            {
                // Messages for a deactivated code or an article outside the store catalogue have
                // already been shown, so the generic not-found message is not repeated.
                if (!yaAvisado)
                    XtraMessageBox.Show($"No se encontró un artículo con el código '{code}'.",
                        "Código no encontrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtCodigo?.SelectAll();
                return;
            }

            // The box is cleared before the interactive flow starts, so the next scan begins empty
            // whether the capture succeeds or is cancelled.
            if (_txtCodigo != null) _txtCodigo.Text = "";
            AgregarArticuloInteractivo(encontrado.Value.idArticulo, encontrado.Value.nombre, encontrado.Value.precio, encontrado.Value.codigo);
        }

        /// <summary>
        /// Ctrl+B / Ctrl+F: buscar artículo por nombre — abre el selector modal con el término
        /// pre-llenado; al elegir, agrega al detalle por el mismo flujo interactivo que el código.
        /// </summary>
        private void AbrirSelectorYAgregar()
        {
            string termino = (_txtCodigo?.Text ?? "").Trim();
            var art = IxriZo.Articulos.SelectorArticulos.Mostrar(this, termino, IxriZo.Articulos.SelectorArticulos.Ambito.SinInsumos);
            if (art == null) { EnfocarCodigo(); return; }
            if (_txtCodigo != null) _txtCodigo.Text = "";
            // The selector carries no price, so the current price for this cash register is read
            // from the database; on any error the price is 0.
            AgregarArticuloInteractivo(art.IdArticulo, art.Nombre, ObtenerPrecioVentaBase(art.IdArticulo));
        }

        private decimal ObtenerPrecioVentaBase(int idArticulo)
        {
            try
            {
                using var conn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
                conn.Open();
                using var cmd = new SqlCommand(
                    "SELECT " + IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(conn, "a") +
                    " FROM dbo.Articulos a WHERE a.IdArticulo=@id", conn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                // No row or a failed query gives 0, never an exception; a zero price is still
                // passed on to the capture.
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
            catch { return 0m; }
        }

        /// <summary>
        /// Resuelve un código (simple o compuesto con cantidad/importe embebidos) al artículo,
        /// su precio y la cantidad que trae el código.
        /// </summary>
        private (int idArticulo, string nombre, decimal precio, FrmComanda.CantidadDelCodigo codigo)? ResolverArticuloPorCodigo(string code)
            => ResolverArticuloPorCodigo(code, out _);

        private (int idArticulo, string nombre, decimal precio, FrmComanda.CantidadDelCodigo codigo)? ResolverArticuloPorCodigo(string code, out bool yaAvisado)
        {
            yaAvisado = false;
            try
            {
                // Compuesto interno (peso/importe embebidos) → artículo; la cantidad/importe
                // del código viaja a la captura de la partida.
                var r = IxriZo.Articulos.ArticuloBuscadorPos.Resolver(code);
                if (!r.Encontrado)
                {
                    if (r.EquivalenteDesactivado)
                    {
                        XtraMessageBox.Show(r.AvisoDesactivado, "Código desactivado",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _txtCodigo?.SelectAll();
                        yaAvisado = true;
                    }
                    return null;
                }
                // Catálogo de tienda: un artículo fuera del catálogo de esta tienda no se
                // captura en caja.
                var veredicto = IxriZo.Articulos.CatalogoTiendaConfig.Resolver(r.IdArticulo);
                if (!veredicto.Disponible)
                {
                    XtraMessageBox.Show(veredicto.Explicacion, "Artículo fuera del catálogo de la tienda",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtCodigo?.SelectAll();
                    yaAvisado = true;
                    return null;
                }
                // A zero or negative price from the code lookup falls back to the database price
                // for this cash register.
                var precio = r.PrecioVenta > 0m ? r.PrecioVenta : ObtenerPrecioVentaBase(r.IdArticulo);
                // La prioridad (cantidad→monto→factor) la decide CantidadPartida donde se captura.
                decimal importeEmbebido = r.EsMonto ? r.MontoEmbebido : 0m;
                return (r.IdArticulo, r.Nombre, precio,
                        new FrmComanda.CantidadDelCodigo(r.EsMonto ? 0m : r.CantidadEmbebida, importeEmbebido, r.FactorEquivalente));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmComanda] resolver código: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Cierre exitoso de la comanda: post-cierre compartido y, en comida rápida, reinicio
        /// de la ventana en lugar de cerrarla.
        /// </summary>
        private void FinalizarCobroExitoso(int idVenta, string mensajeNormal)
        {
            // Post-close work always runs first, even in fast-food mode, before the window is
            // reset.
            FlujoCobroComanda.PostCierre(_service, _idComanda);

            // Comida rápida: el cobro no cierra la ventana — reinicia la comanda vacía y deja
            // la captura lista para el siguiente cliente.
            if (_comidaRapida && !ForzarCobro)
            {
                // If the reset fails, the normal path follows: a message is shown and the window
                // closes with OK.
                if (ReiniciarComandaRapida())
                    return;
            }

            DevExpress.XtraEditors.XtraMessageBox.Show(mensajeNormal, "Cobro exitoso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Barra de lealtad en el panel de pago: elegir/cambiar el cliente que acumula puntos.
        /// Sin cliente = público en general: no acumula.
        /// </summary>
        private void ConstruirBarraLealtad()
        {
            try
            {
                // Solo configurable y habilitado: quien no usa clientes no ve el botón.
                if (!IxriZo.Clientes.PuntosClientesService.Habilitado()) return;

                // The totals panel grows by 32 px to fit the 30 px bar docked at the bottom.
                pnlTotales.Height += 32;
                var barra = new System.Windows.Forms.Panel { Dock = DockStyle.Bottom, Height = 30 };
                var btn = new DevExpress.XtraEditors.SimpleButton { Text = "★ Cliente", Size = new Size(100, 26), Location = new Point(0, 2) };
                btn.ToolTip = "Elegir el cliente que acumula los puntos de esta cuenta.";
                btn.Appearance.BackColor = IxriZo.Helpers.Diseno.Paleta.Ambar;
                btn.Appearance.ForeColor = System.Drawing.Color.White;
                btn.Appearance.Options.UseBackColor = true; btn.Appearance.Options.UseForeColor = true;
                btn.Click += (_, __) => ElegirClienteLealtad();
                _lblClienteLealtad = new DevExpress.XtraEditors.LabelControl { Location = new Point(108, 7), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 420 };
                _lblClienteLealtad.Appearance.Font = IxriZo.Helpers.Diseno.Tipo.Cuerpo;
                _lblClienteLealtad.Appearance.ForeColor = IxriZo.Helpers.Diseno.Paleta.TextoSecundario;
                barra.Controls.Add(btn);
                barra.Controls.Add(_lblClienteLealtad);
                pnlTotales.Controls.Add(barra);
                barra.BringToFront();
                RefrescarEtiquetaLealtad();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmComanda.Lealtad] " + ex.Message); }
        }

        private void ElegirClienteLealtad()
        {
            using var f = new IxriZo.Clientes.FrmSeleccionClientePuntos(_idClienteLealtad);
            if (f.ShowDialog(this) != DialogResult.OK) return;
            _idClienteLealtad = f.IdCliente;
            _nombreClienteLealtad = f.NombreCliente;
            RefrescarEtiquetaLealtad();
        }

        private void RefrescarEtiquetaLealtad()
        {
            if (_lblClienteLealtad == null) return;
            // Zero or a negative ID means no loyalty customer, and the balance is not queried.
            if (_idClienteLealtad <= 0)
            {
                _lblClienteLealtad.Text = "Público en general (no acumula puntos)";
                _lblClienteLealtad.Appearance.ForeColor = IxriZo.Helpers.Diseno.Paleta.TextoSecundario;
                return;
            }
            var saldo = IxriZo.Clientes.PuntosClientesService.ObtenerSaldo(_idClienteLealtad);
            _lblClienteLealtad.Text = $"{_nombreClienteLealtad} · {saldo:N0} pts acumulados";
            _lblClienteLealtad.Appearance.ForeColor = IxriZo.Helpers.Diseno.Paleta.Ambar;
        }

        // ===============================
        // Créditos: el límite se paga con autorización de un encargado (pagador).
        // ===============================

        /// <summary>El cliente sale igual: mesa sin identificar ⇒ mostrador; la cuenta no queda sin dueño.</summary>
        private int ClienteParaCierre()
            => _idClienteLealtad > 0 ? _idClienteLealtad : IxriZo.Clientes.ClienteMostrador.IdPredeterminado();

        /// <summary>
        /// Antes de cerrar una cuenta que dejaría al cliente por encima de su límite de crédito,
        /// pide la autorización correspondiente.
        /// </summary>
        private bool AutorizarCreditoSobreLimiteSiHaceFalta(List<ComandaService.PagoVenta> pagos)
            => FlujoCobroComanda.AutorizarCreditoSobreLimiteSiHaceFalta(
                this, ClienteParaCierre(), pagos);

        /// <summary>
        /// Comida rápida: tras cobrar, reinicia la misma ventana a una comanda vacía lista para
        /// el siguiente cliente en vez de cerrarse. Caja y mesero ya validados al abrir /
        /// autenticar, así que no se vuelven a pedir.
        /// </summary>
        private bool ReiniciarComandaRapida()
        {
            try
            {
                int idTienda = IxriZo.Configuracion.ContextoCaja.IdTiendaRequerida;
                int idCaja = IxriZo.Configuracion.ContextoCaja.IdCajaRequerida;

                // The new order has no table and reuses the current waiter; store and cash
                // register are read again from the context.
                _idComanda = _service.AbrirComandaSinMesa(
                    2, _idMesero, idTienda, idCaja,
                    "", "", "", null, null, decimal.Zero, "", false);
                _idMesa = 0;
                _numMesa = "Comida rápida";
                lblMesa.Text = _numMesa;
                Text = "Comanda – " + _numMesa;

                CargarDetalleComanda();
                gridComanda.Invalidate();

                // El siguiente cliente vuelve a "Público en general" (no acumula puntos)
                // hasta que se fije un cliente.
                _idClienteLealtad = 0;
                _nombreClienteLealtad = string.Empty;
                RefrescarEtiquetaLealtad();

                EnfocarCodigo();
                return true;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmComanda] reiniciar rápida: " + ex.Message);
                return false;
            }
        }

        // ===============================
        // LOGO AL FONDO DEL GRID
        // Dos imágenes intermitentes: logo IxriZo (por defecto) y logo personalizado
        // de la caja, cuando existe.
        // ===============================

        private void ConfigurarLogoGridComanda()
        {
            // Logo tenue centrado cuando el grid de la comanda está vacío: identifica la caja.
            try { _logoIxriZoComanda = IxriZo.Properties.Resources.LogoFondo; }
            catch { _logoIxriZoComanda = null; }
            try { _logoPersonalizadoComanda = IxriZo.Ventas.PosMiniaturasService.LogoPersonalizadoAImagen(); }
            catch { _logoPersonalizadoComanda = null; }
            _logoActivoComanda = _logoPersonalizadoComanda ?? _logoIxriZoComanda;

            gridViewComanda.CustomDrawEmptyForeground += GridComanda_DibujarLogo;
            gridViewComanda.DoubleClick += GridComanda_DoubleClick;
            // Grilla cómoda para captura a mano: filas más altas y letra más grande (POS:FUENTE_GRID).
            FuenteGridPos.Aplicar(gridViewComanda, negrita: true);

            // Click izquierdo posa el foco en la fila bajo el puntero; botón derecho abre
            // el menú de acciones de la partida.
            gridComanda.MouseDown += (s, e) =>
            {
                // Only the left button moves focus on mouse-down; the right button is handled on
                // mouse-up, where focus is set before the menu opens so the menu acts on the row
                // under the pointer.
                if (e.Button != MouseButtons.Left) return;
                try
                {
                    var hit = gridViewComanda.CalcHitInfo(e.Location);
                    if (hit.InRow && hit.RowHandle >= 0)
                        gridViewComanda.FocusedRowHandle = hit.RowHandle;
                }
                catch { }
            };
            gridComanda.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = gridViewComanda.CalcHitInfo(e.Location);
                if (!hit.InRow || hit.RowHandle < 0) return;
                gridViewComanda.FocusedRowHandle = hit.RowHandle;
                MostrarMenuPartida(gridComanda.PointToScreen(e.Location));
            };

            // Alternancia intermitente: solo si el negocio tiene logo propio.
            if (_logoPersonalizadoComanda != null && _logoIxriZoComanda != null)
            {
                // Runs only when both logos exist; the interval comes from configuration clamped
                // to 1–30 seconds, so it is always between 1000 and 30000 ms.
                _timerLogoComanda = new System.Windows.Forms.Timer { Interval = SegundosIntermitencia() * 1000 };
                _timerLogoComanda.Tick += (_, __) =>
                {
                    // Compares by reference, not by pixels, so each tick swaps to whichever logo
                    // is not currently shown.
                    _logoActivoComanda = ReferenceEquals(_logoActivoComanda, _logoIxriZoComanda)
                        ? _logoPersonalizadoComanda
                        : _logoIxriZoComanda;
                    gridComanda.Invalidate();
                };
                _timerLogoComanda.Start();
            }
        }

        /// <summary>
        /// Dibuja el logo activo centrado cuando el grid está vacío. Sin imagen (o con área
        /// demasiado pequeña) no pinta nada.
        /// </summary>
        private void GridComanda_DibujarLogo(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            var logo = _logoActivoComanda;
            if (logo == null || logo.Width <= 0 || logo.Height <= 0) return;

            var b = e.Bounds;
            // Areas under 40 px on either side are skipped, which keeps the scaled size from
            // reaching zero.
            if (b.Width < 40 || b.Height < 40) return;

            const float escala = 0.6f;
            const float opacidad = 0.3f;

            // Fits the logo in a square of 60% of the shorter side, keeping its aspect ratio. With
            // a 500×300 area and a 400×200 logo: limite = 180, factor = min(0.45, 0.9) = 0.45,
            // giving a 180×90 image centred at offsets (160, 105).
            float limite = Math.Min(b.Width, b.Height) * escala;
            float factor = Math.Min(limite / logo.Width, limite / logo.Height);
            int ancho = (int)(logo.Width * factor);
            int alto = (int)(logo.Height * factor);
            int x = b.X + (b.Width - ancho) / 2;
            int y = b.Y + (b.Height - alto) / 2;

            using var attrs = new System.Drawing.Imaging.ImageAttributes();
            // Matrix33 scales the alpha channel, so the logo is drawn at 30% opacity.
            var matrix = new System.Drawing.Imaging.ColorMatrix { Matrix33 = opacidad };
            attrs.SetColorMatrix(matrix);

            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(logo,
                new Rectangle(x, y, ancho, alto),
                0, 0, logo.Width, logo.Height,
                GraphicsUnit.Pixel, attrs);
        }

        private static int SegundosIntermitencia()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                // Values under 1 or that fail to parse use 5 seconds; larger values are capped at
                // 30.
                if (int.TryParse(cfg.Get("ART_MINIATURA_SEGUNDOS"), out int s) && s >= 1)
                    return Math.Min(s, 30);
            }
            catch { }
            return 5;
        }

        /// <summary>
        /// Atajos de la caja: F1 ayuda, F2 caja, F3 reimprimir, Ctrl+B buscar por nombre.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            switch (keyData)
            {
                case System.Windows.Forms.Keys.F1:
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Funciones del punto de venta:\n\n" +
                        "F1  Ayuda (esta ventana)\n" +
                        "F2  Operaciones de caja (retiros, corte X/Z, arqueo, facturar)\n" +
                        "F3  Reimprimir ticket",
                        "Ayuda", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                case System.Windows.Forms.Keys.F2:
                    // F2 and F3 open modal windows and consume the key so it does not reach the
                    // focused control.
                    using (var fc = new FrmCajaRestaurante()) fc.ShowDialog(this);
                    return true;
                case System.Windows.Forms.Keys.F3:
                    using (var fb = new BuscarTicketFrm()) fb.ShowDialog(this);
                    return true;
                // Ctrl+B is handled here at form level as well, so it works even when the code box
                // does not have focus.
                case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.B:
                    AbrirSelectorYAgregar();
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static bool ArticuloEsPesable(int idArticulo)
        {
            // Any lookup failure treats the article as not weighable, so quantity is captured as
            // for a counted item.
            try { return IxriZo.Articulos.ArticuloCache.Obtener(idArticulo).EsPesable; }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmComanda] ¿pesable? {idArticulo}: {ex.Message}"); return false; }
        }
    }
}

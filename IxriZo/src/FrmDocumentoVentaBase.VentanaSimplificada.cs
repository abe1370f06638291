using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>Selecciona en el combo de Vendedor al que tiene este Id (el que vino de la nota).</summary>
        private void FijarVendedorPorCodigo(int idVendedor)
        {
            int indice = IndiceVendedorEnCombo(idVendedor);
            // An id not in the combo, or no combo at all, leaves the current selection untouched.
            if (indice < 0 || txtVendedor == null) return;
            // The flag makes TxtVendedor_EditValueChanging return at once, so setting the seller
            // from code never asks for the permission; finally clears it even if the assignment
            // throws.
            _cambiandoVendedorPorCodigo = true;
            try { txtVendedor.SelectedIndex = indice; }
            finally { _cambiandoVendedorPorCodigo = false; }
        }

        /// <summary>El nombre de un vendedor; vacío si no está o si no hay base que consultar.</summary>
        private static string NombreVendedor(int idVendedor)
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew("NombreVendedor");
                using var cmd = new SqlCommand("SELECT Nombre FROM dbo.Vendedores WHERE IdVendedor = @id", conn);
                cmd.Parameters.AddWithValue("@id", idVendedor);
                // A missing row gives a null scalar, which ends up as an empty name, the same as a
                // failed query.
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Only logged at debug level: an empty name is an accepted result, not an error
                // for the user.
                AppLogger.Debug($"[VentasFrm] nombre del vendedor {idVendedor}: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Pone el candado al combo de Vendedor —solo si hay un doc origen, del
        /// tipo que sea, que traiga vendedor. Una venta nueva lo deja libre.
        /// </summary>
        private void EngancharCandadoVendedor()
        {
            // The flag keeps the handler from being attached twice; a second attachment would ask
            // for the permission twice per change.
            if (_vendedorCandadoEnganchado || txtVendedor == null) return;
            _vendedorCandadoEnganchado = true;
            txtVendedor.EditValueChanging += TxtVendedor_EditValueChanging;
        }

        private void TxtVendedor_EditValueChanging(object sender, DevExpress.XtraEditors.Controls.ChangingEventArgs e)
        {
            // With no locked seller (id zero or below) any change goes through freely, as on a new
            // sale.
            if (_cambiandoVendedorPorCodigo || _vendedorBloqueadoId <= 0) return;
            int nuevo = VendedorDocumentoOrigen.IdDeEtiqueta(e.NewValue?.ToString());

            // A change the rules don't flag for authorization passes without a prompt and without
            // moving the locked id.
            if (!VendedorDocumentoOrigen.CambioPideAutorizacion(true, _vendedorBloqueadoId, nuevo))
                return;

            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_CAMBIAR_VENDEDOR",
                    "Cambiar el vendedor que trae la " + _vendedorDocumentoDescripcion + ": la comisión de esta venta pasa a otra persona."))
            {
                // Cancelling the change keeps the combo on the seller the document brought.
                e.Cancel = true;
                return;
            }

            AppLogger.Info($"[VentasFrm] vendedor de la {_vendedorDocumentoDescripcion} cambiado con autorización: {_vendedorBloqueadoId} → {nuevo}.");
            // After an authorized change the new seller becomes the locked one, so returning to
            // the original needs authorization again.
            _vendedorBloqueadoId = nuevo;
        }

        /// <summary>Este formulario es la Nota de Venta (serie TV) con pagos.</summary>
        private bool EsNotaDeVenta =>
            MostrarPagos && !EsCompra &&
            string.Equals((SerieFolio ?? string.Empty).Trim(), "TV", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Si se está cobrando: en la ventana simplificada lo dice su bandera; en la
        /// completa, que la pestaña de pagos esté activa.
        /// </summary>
        private bool EnCobro => _ventanaSimplificada
            ? _cobrandoSimplificada
            : xtraTabControl1 != null && xtraTabPagePagos != null &&
              xtraTabControl1.SelectedTabPage == xtraTabPagePagos;

        // ────────────────────────────────────────────────────────
        //  Ventana simplificada: el POS en una sola pantalla
        // ────────────────────────────────────────────────────────
        //
        // El cobro se hace en la misma pestaña del punto de venta. No son controles
        // nuevos: se reacomodan los que ya existen en la pestaña del POS, así que los
        // flujos que los leen siguen igual. Los que necesitan saber si se está
        // cobrando leen EnCobro, no la pestaña activa.

        /// <summary>Si el formulario quedó armado como ventana simplificada.</summary>
        internal bool VentanaSimplificadaActiva => _ventanaSimplificada;

        /// <summary>Si la ventana simplificada está en cobro.</summary>
        internal bool CobrandoEnVentanaSimplificada => _cobrandoSimplificada;

        /// <summary>El panel de cobro lateral, para que el configurador lo mida.</summary>
        internal DevExpress.XtraEditors.PanelControl PanelCobroLateralParaMedir => _panelCobroLateral;

        /// <summary>El botón Cobrar, para que el configurador lo mida.</summary>
        internal DevExpress.XtraEditors.SimpleButton BotonCobrarParaMedir => btnAplicarPago;

        /// <summary>El contenedor del popup de Opciones de la venta, para el configurador.</summary>
        internal DevExpress.XtraBars.PopupControlContainer PopupOpcionesVentaParaMedir => _popupOpcionesVenta;

        /// <summary>Si la búsqueda táctil está encendida. Falla a apagado.</summary>
        private static bool LeerBusquedaTouch()
        {
            try
            {
                string clave = new ConfigService().Get("POS_BUSQUEDA_TOUCH") ?? string.Empty;
                // Only "TRUE" in any case, or "1", turns it on; any other value, a missing key or
                // an exception means off.
                return string.Equals(clave, "TRUE", StringComparison.OrdinalIgnoreCase) || clave == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// Arma la ventana simplificada si el formulario es una nota de venta y la
        /// configuración la enciende.
        /// </summary>
        private bool AplicarVentanaSimplificadaSiToca()
        {
            // Only a TV-series sales note with payments shown can switch; any other document keeps
            // the full window.
            if (!EsNotaDeVenta) return false;

            bool activa;
            bool tactil;
            try
            {
                activa = IxriZo.Ventas.VentanaSimplificadaConfig.Activa;
                tactil = IxriZo.Ventas.VentanaSimplificadaConfig.Tactil;
            }
            catch
            {
                // Falla a la ventana completa: el cobro importa más que la forma.
                return false;
            }

            if (!activa) return false;

            // Touch search needs both the touch layout and its own key turned on.
            ArmarVentanaSimplificada(tactil && LeerBusquedaTouch(), LeerDenominaciones());
            // Returns the flag rather than true, because the build can give up silently and leave
            // the full window.
            return _ventanaSimplificada;
        }

        /// <summary>
        /// La entrada del configurador: arma la ventana —completa o táctil— con las
        /// denominaciones dadas y, si vienen, con sus propias formas de pago.
        /// </summary>
        internal void PrepararVentanaSimplificadaParaMedir(bool tactil, decimal[] denominaciones,
            DataTable formasPago = null)
        {
            // Marks the build as one made for measuring by the configurator.
            _simplificadaParaMedir = true;
            // Replaces the form's payment methods only when the configurator sends its own; null
            // keeps the current ones.
            if (formasPago != null) dtFormasPago = formasPago;

            ArmarVentanaSimplificada(tactil, denominaciones);
        }

        private void ArmarVentanaSimplificada(bool tactil, decimal[] denominaciones)
        {
            // Building twice would move controls that are already moved; either flag means the
            // payment layout is already in place.
            if (_ventanaSimplificada || _pagosLayoutAplicado) return;

            // El conjunto sale completo o se queda como siempre: un reacomodo a medio
            // camino deja peor que el original.
            if (panelHeader == null || panelInput == null || panelFooter == null ||
                panelPagos == null || xtraTabControl1 == null ||
                xtraTabPagePuntoDeVenta == null || xtraTabPagePagos == null)
                return;

            // Stored before the build so the side payment panel can use it while being built.
            _denominacionesPagos = denominaciones;

            // El armado mueve y acomoda decenas de controles.
            SuspendLayout();
            // An exception leaves the flags unset, so EnCobro keeps reading the payments tab; the
            // controls already moved stay where they are.
            try
            {
                // PRIMERO el encabezado; la captura y el panel de cobro se acomodan debajo.
                ArmarEncabezadoSimplificado();

                // Goes after the header: both panels dock to the top, so the order in which they
                // are built sets their stacking.
                ArmarCapturaSimplificada();

                if (tactil) ArmarCobroLateralTactil(); else ArmarCobroLateral();

                // Sin encabezado de pestañas: todo vive en la pestaña del punto de venta.
                xtraTabControl1.ShowTabHeader = DevExpress.Utils.DefaultBoolean.False;
                // The point-of-sale tab has to be selected before the payments tab is hidden, or
                // the hidden page could stay active.
                xtraTabControl1.SelectedTabPage = xtraTabPagePuntoDeVenta;
                xtraTabPagePagos.PageVisible = false;
                panelFooter.Visible = false;

                // Both flags are set only after every move succeeded, so a failed build never
                // switches EnCobro to the simplified flag.
                _pagosLayoutAplicado = true;
                _ventanaSimplificada = true;
                _ventanaSimplificadaTactil = tactil;

                // The editor handlers are attached only after the flags are set, and only once
                // thanks to the guard at the top.
                if (gridViewPagos != null)
                    gridViewPagos.ShowingEditor += GridViewPagosSimplificada_ShowingEditor;

                if (gridViewDetalle != null)
                    gridViewDetalle.ShowingEditor += GridViewDetalleSimplificada_ShowingEditor;

                EngancharLogoDeFondoDelTicket();

                // Runs after the flags, since the button and the panel width depend on the
                // simplified mode being active.
                ActualizarBotonCobroSimplificada();
                AjustarAnchoCobroLateral();
                return;
            }
            catch (Exception ex)
            {
                // El formulario todavía no está a la vista: no se muestra un modal, solo se registra.
                AppLogger.Warn("[VentanaSimplificada] no se pudo armar: " + ex.Message);
                return;
            }
            finally
            {
                // Always paired with SuspendLayout, including on failure, so the form never stays
                // with its layout suspended.
                ResumeLayout(true);
            }
        }

        /// <summary>Una fila de la tabla de captura; sus controles fluyen de izquierda a derecha.</summary>
        private static FlowLayoutPanel Renglon() => new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0), Padding = new Padding(0),
            BackColor = Color.Transparent
        };

        /// <summary>
        /// Par rótulo→campo que no se parte: el rótulo se centra en vertical contra
        /// el campo más alto del par.
        /// </summary>
        private FlowLayoutPanel Par(Control rotulo, params Control[] campos)
        {
            // Without wrapping, a label and its fields always move to a new line together.
            var par = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), Padding = new Padding(0),
                BackColor = Color.Transparent
            };

            // El par toma el nombre de su primer campo con nombre, o el del rótulo.
            string nombreCampo = campos.FirstOrDefault(c => c != null && !string.IsNullOrEmpty(c.Name))?.Name
                                 ?? rotulo?.Name;
            // A pair with no named control, and no label name, is left without a name.
            if (!string.IsNullOrEmpty(nombreCampo)) par.Name = "par_" + nombreCampo;

            // The row height is the tallest field; a pair with no fields uses the scaled default
            // of 22.
            int altoRenglon = campos.Where(c => c != null)
                .Select(c => c.Height).DefaultIfEmpty(Esc(22)).Max();
            if (rotulo != null)
            {
                if (rotulo is LabelControl rotuloTexto)
                    rotuloTexto.AutoSizeMode = LabelAutoSizeMode.Default;
                // Worked example: a field 30 high and a label 16 high give a top margin of (30 −
                // 16) / 2 = 7; a label taller than the field gets 0.
                rotulo.Margin = new Padding(0, Math.Max(0, (altoRenglon - rotulo.GetPreferredSize(Size.Empty).Height) / 2),
                                            Esc(4), Esc(4));
                par.Controls.Add(rotulo);
            }
            foreach (Control c in campos)
            {
                if (c == null) continue;
                c.Margin = new Padding(0, 0, Esc(12), Esc(4));
                par.Controls.Add(c);
            }
            return par;
        }

        // ────────────── Panel de ventas: encabezado y captura ──────────────

        private void ArmarEncabezadoSimplificado()
        {
            // Collects every control placed on purpose, so the sweep at the end only picks up what
            // is left over.
            var conocidos = new HashSet<Control>();

            T Tomar<T>(T control) where T : Control
            {
                if (control != null) conocidos.Add(control);
                return control;
            }

            // Tienda, caja, cajero, fecha y almacén en un solo renglón de datos.

            var fila = Renglon();

            var lblTienda = new LabelControl { Text = "Tienda:", AutoSizeMode = LabelAutoSizeMode.Default };
            var campoTienda = new LabelControl
            {
                Text = string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreTienda)
                           ? "—" : Program.UsuarioActual.NombreTienda,
                AutoSizeMode = LabelAutoSizeMode.Default
            };
            campoTienda.Appearance.ForeColor = TemaTouch.Texto;
            campoTienda.Appearance.Options.UseForeColor = true;
            campoTienda.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            // Matches the height of the cash register field so the store name lines up with the
            // rest of the row.
            campoTienda.Height = txtCaja?.Height ?? Esc(22);
            campoTienda.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;

            foreach (var r in new[] { lblTienda, lblCaja, lblCajero, lblFecha, lblAlmacen })
                RotuloDeDato(r);
            foreach (var dato in new[] { txtCaja, txtCajero, txtFecha, txtHora })
                ComoDatoDeLectura(dato);

            // The store label and its field are created here and are not in the panel, so they
            // aren't recorded as known.
            fila.Controls.Add(Par(lblTienda, campoTienda));
            fila.Controls.Add(Par(Tomar(lblCaja), Tomar(txtCaja)));
            fila.Controls.Add(Par(Tomar(lblCajero), Tomar(txtCajero)));
            fila.Controls.Add(Par(Tomar(lblFecha), Tomar(txtFecha), Tomar(txtHora)));
            fila.Controls.Add(Par(Tomar(lblAlmacen), Tomar(txtAlmacen)));

            // Tipo de documento y botón de opciones: el tipo sale del grupo solo, sin rótulo.

            var filaTipo = Renglon();
            // The document type and the options button stay on a single line.
            filaTipo.WrapContents = false;
            filaTipo.Controls.Add(Par(null, Tomar(radioTicket), Tomar(radioFactura)));

            // The button records its own controls too, so Document and free price don't reappear
            // in the extra row.
            _btnOpcionesVenta = CrearBotonOpcionesVenta(Tomar<Control>);
            filaTipo.Controls.Add(Par(null, _btnOpcionesVenta));
            if (_lblModoHibridoPos != null)
                filaTipo.Controls.Add(Par(null, Tomar(_lblModoHibridoPos)));

            // Cliente (su botón se queda al lado), vendedor, precio, descuento y tasa.

            var filaCliente = Renglon();
            if (txtClienteNombre != null)
            {
                txtClienteNombre.Width = Esc(320);
                txtClienteNombre.Properties.Appearance.Font = TemaTouch.Fuente(11f, true);
                txtClienteNombre.Properties.Appearance.Options.UseFont = true;
            }
            if (btnBuscarCliente != null)
                btnBuscarCliente.ToolTip = "Buscar o dar de alta al cliente (F6)";
            filaCliente.Controls.Add(Par(Tomar(labelControl3), Tomar(txtClienteNombre), Tomar(btnBuscarCliente)));
            filaCliente.Controls.Add(Par(Tomar(lblVendedor), Tomar(txtVendedor)));
            filaCliente.Controls.Add(Par(Tomar(lblPrecio), Tomar(cmbPrecio)));
            filaCliente.Controls.Add(Par(Tomar(lblDescuentoGeneral), Tomar(txtDescuentoGeneral)));
            filaCliente.Controls.Add(Par(Tomar(lblTasa), Tomar(cmbTasa)));

            // Lo que quede en el encabezado sin acomodar arriba cae en una fila propia.

            var filaExtra = Renglon();
            // Copied with ToList because adding a control to another parent removes it from
            // panelHeader during the loop.
            foreach (Control c in panelHeader.Controls.Cast<Control>().ToList())
                if (!conocidos.Contains(c)) filaExtra.Controls.Add(Par(null, c));

            // Una tabla, no tres paneles apilados con Dock=Top: con RowStyles.AutoSize
            // cada fila toma el alto que necesita y el orden queda en el código.
            _encabezadoSimplificado = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 3,
                Padding = new Padding(Esc(8), Esc(4), Esc(8), Esc(2)),
                BackColor = Color.Transparent
            };
            // Column 0 takes the remaining width and column 1 fits the type and options, which
            // keeps them on the right edge.
            _encabezadoSimplificado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _encabezadoSimplificado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _encabezadoSimplificado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _encabezadoSimplificado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _encabezadoSimplificado.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            fila.Dock = DockStyle.Fill;
            filaCliente.Dock = DockStyle.Fill;
            filaExtra.Dock = DockStyle.Fill;
            _encabezadoSimplificado.Controls.Add(fila, 0, 0);
            _encabezadoSimplificado.Controls.Add(filaTipo, 1, 0);
            _encabezadoSimplificado.Controls.Add(filaCliente, 0, 1);
            // Customer and extra rows span both columns under the first row.
            _encabezadoSimplificado.SetColumnSpan(filaCliente, 2);
            _encabezadoSimplificado.Controls.Add(filaExtra, 0, 2);
            _encabezadoSimplificado.SetColumnSpan(filaExtra, 2);
            panelHeader.Controls.Add(_encabezadoSimplificado);

            // El alto del encabezado sigue al de la tabla, al cambiar ella o el panel.
            void AjustarAltoEncabezado()
            {
                // The frame is the difference between outer and client height, so the border is
                // added back to the table's height.
                int marco = panelHeader.Height - panelHeader.ClientSize.Height;
                int alto = _encabezadoSimplificado.GetPreferredSize(new Size(panelHeader.ClientSize.Width, 0)).Height + marco;
                // Only set when the height changes, which stops the SizeChanged handlers from
                // feeding each other without end.
                if (alto > 0 && panelHeader.Height != alto) panelHeader.Height = alto;
            }
            _encabezadoSimplificado.SizeChanged += (_, __) => AjustarAltoEncabezado();
            panelHeader.SizeChanged += (_, __) => AjustarAltoEncabezado();
            AjustarAltoEncabezado();
        }

        private static void RotuloDeDato(LabelControl rotulo)
        {
            if (rotulo == null) return;
            rotulo.Appearance.ForeColor = TemaTouch.TextoTenue;
            rotulo.Appearance.Options.UseForeColor = true;
        }

        private void ComoDatoDeLectura(DevExpress.XtraEditors.TextEdit dato)
        {
            if (dato == null) return;

            // The default border draws the read-only value like the rest of the editors.
            dato.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Default;

            // Es un dato, no un campo para llenar: fondo del panel y letra del tema en
            // los estados normal, de solo lectura y deshabilitado.
            var panel = DevExpress.LookAndFeel.LookAndFeelHelper.GetSystemColor(
                dato.LookAndFeel, SystemColors.Control);
            foreach (var estilo in new[] { dato.Properties.Appearance, dato.Properties.AppearanceReadOnly,
                                           dato.Properties.AppearanceDisabled })
            {
                estilo.BackColor = panel;
                estilo.ForeColor = TemaTouch.Texto;
                estilo.Options.UseBackColor = true;
                estilo.Options.UseForeColor = true;
            }

            // Adjusts the height only on the first text change, when the value arrives; later
            // changes keep the layout's height.
            bool primera = true;
            void AjustarAlto()
            {
                int alto = dato.GetPreferredSize(new Size(0, 0)).Height;
                if (alto > 0 && alto != dato.Height) dato.Height = alto;
            }
            dato.TextChanged += (_, __) =>
            {
                if (!primera) return;          // solo una vez: no pelear contra el diseño
                primera = false;
                AjustarAlto();
            };
            AjustarAlto();
        }

        /// <summary>
        /// Un botón desplegable que lleva dentro los controles de arriba que se sacan
        /// del renglón de datos —Documento y Precio libre— y las funciones que solo
        /// tienen tecla.
        /// </summary>
        private DevExpress.XtraEditors.DropDownButton CrearBotonOpcionesVenta(Func<Control, Control> tomar)
        {
            var cuerpo = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Esc(10)), Dock = DockStyle.Fill
            };
            cuerpo.Controls.Add(Par(tomar(lblDocumento), tomar(txtDocumento)));
            cuerpo.Controls.Add(Par(null, tomar(chkVentaPrecioLibre)));

            // The popup is also kept in a field so the configurator can measure it.
            var popup = _popupOpcionesVenta = new PopupControlContainer
            {
                Manager = barManager1, ShowCloseButton = false, ShowSizeGrip = false,
                AutoSize = true
            };
            // El popup se ajusta solo al tamaño de su cuerpo.
            popup.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Las teclas, a la mano. Son atajos: con los renglones de arriba ocultos,
            // nadie que no las conozca llega a ellas ni por accidente.
            void FilaTecla(string texto, Action accion)
            {
                var ligera = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = texto, Size = new Size(Esc(230), Esc(32))
                };
                ligera.Appearance.Options.UseTextOptions = true;
                ligera.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
                // The popup closes before the action, so a dialog opened by the action isn't
                // covered by it.
                ligera.Click += (_, __) => { popup.HidePopup(); accion(); };
                cuerpo.Controls.Add(ligera);
            }
            FilaTecla("Observaciones de la venta  (Ctrl+O)", () =>
            {
                if (AbrirModalObservacionesDocumento())
                    MarcarVentaSinGuardar("Actualización de observaciones de la venta.");
            });
            FilaTecla("Observación de la partida  (Ctrl+Shift+O)", CapturarObservacionPartida);
            FilaTecla("Canjear puntos  (Ctrl+P)", CanjearPuntosDesdeAtajo);
            FilaTecla("Verificador de precios  (Alt+V)", AbrirVerificadorPreciosDesdeAtajo);
            FilaTecla("Captura de faltantes  (Alt+F)", AbrirCapturaFaltanteDesdeAtajo);
            FilaTecla("Todas las teclas  (Ctrl+F1)", () =>
            {
                popup.HidePopup();
                MessageBox.Show(this, ResumenTeclasPuntoDeVenta(), "Funciones rápidas del punto de venta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            popup.Controls.Add(cuerpo);
            // Sized before it opens so the first drop-down already shows the whole body.
            popup.Size = cuerpo.GetPreferredSize(Size.Empty);

            return new DevExpress.XtraEditors.DropDownButton
            {
                Text = "Opciones de la venta", DropDownControl = popup,
                ActAsDropDown = true, AutoSize = true,
                MinimumSize = new Size(0, Esc(26)),
                ToolTip = "Documento, precio libre y las funciones que solo tienen tecla"
            };
        }

        // ────────────── Captura ──────────────

        private void ArmarCapturaSimplificada()
        {
            static LabelControl Rotulo(string texto) => new LabelControl
            {
                Text = texto,
                AutoSizeMode = LabelAutoSizeMode.Default
            };

            var conocidos = new HashSet<Control>();

            T Tomar<T>(T control) where T : Control
            {
                if (control != null) conocidos.Add(control);
                return control;
            }

            // Código y nombre más anchos: el cajero tiene que distinguir el nombre completo.

            if (txtArticuloCodigo != null)
            {
                // Width is set before height: CalcBestSize below measures with the 14-point font
                // already applied.
                txtArticuloCodigo.Width = Esc(280);
                txtArticuloCodigo.Properties.Appearance.Font = TemaTouch.Fuente(14f);
                txtArticuloCodigo.Properties.Appearance.Options.UseFont = true;
                // A prompt that was already set is kept.
                if (string.IsNullOrEmpty(txtArticuloCodigo.Properties.NullValuePrompt))
                    txtArticuloCodigo.Properties.NullValuePrompt = "Escanee o escriba la clave o el nombre";

                // El alto sigue a la letra.
                txtArticuloCodigo.Height = txtArticuloCodigo.CalcBestSize().Height;
            }
            if (txtNombreArticulo != null)
            {
                txtNombreArticulo.Width = Esc(280);
            }

            // Un solo renglón que fluye, igual que el encabezado.

            var flujo = Renglon();
            flujo.Dock = DockStyle.Top;
            flujo.Padding = new Padding(Esc(8), Esc(6), Esc(8), Esc(2));

            if (labelControl1 != null)
                labelControl1.Text = "Código:";
            flujo.Controls.Add(Par(Tomar(labelControl1), Tomar(txtArticuloCodigo)));

            _btnBuscarSimplificada = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Buscar  (Ctrl+B)", AutoSize = true,
                MinimumSize = new Size(0, txtArticuloCodigo?.Height ?? Esc(28))
            };
            _btnBuscarSimplificada.Click += (_, __) => AbrirBusquedaArticulos();
            flujo.Controls.Add(Par(null, _btnBuscarSimplificada));

            flujo.Controls.Add(Par(Rotulo("Cant.:"), Tomar(txtCantidad)));
            flujo.Controls.Add(Par(Rotulo("Precio:"), Tomar(txtPrecioUnitario)));
            flujo.Controls.Add(Par(Rotulo("Dcto.:"), Tomar(txtDescuento)));
            flujo.Controls.Add(Par(Rotulo("Importe:"), Tomar(txtImporteInput)));
            flujo.Controls.Add(Par(Tomar(labelControl2), Tomar(txtNombreArticulo)));
            flujo.Controls.Add(Par(Tomar(lblExist), Tomar(txtExistencia)));

            // La tecla del grid se muestra aquí mismo, con su letra: nadie que no
            // recuerde Supr la encuentra.
            if (btnEliminarLinea != null)
            {
                // Shows the shortcut next to the action, since it only had a key inside the grid.
                btnEliminarLinea.Text = "Borrar partida  (Supr)";
                btnEliminarLinea.AutoSize = true;
                btnEliminarLinea.MinimumSize = new Size(0, txtArticuloCodigo?.Height ?? Esc(28));
                flujo.Controls.Add(Par(null, Tomar(btnEliminarLinea)));
            }

            // Lo que quede en la captura sin acomodar arriba cae también en el flujo.
            foreach (Control c in panelInput.Controls.Cast<Control>().ToList())
                if (!conocidos.Contains(c)) flujo.Controls.Add(Par(null, c));
            // Leftover controls from panelInput are copied with ToList before being moved into the
            // flow, then the flow is added.
            panelInput.Controls.Add(flujo);
            // Docked to the top so it sits under the header built before it.
            panelInput.Dock = DockStyle.Top;
            _capturaSimplificada = flujo;

            // El alto de la captura sigue al del flujo, al cambiar él o el panel.
            void AjustarAltoCaptura()
            {
                // Same height rule as the header: the flow's preferred height at the panel's width
                // plus the border, set only when it changes.
                int marco = panelInput.Height - panelInput.ClientSize.Height;
                int alto = flujo.GetPreferredSize(new Size(panelInput.ClientSize.Width, 0)).Height + marco;
                if (alto > 0 && panelInput.Height != alto) panelInput.Height = alto;
            }
            flujo.SizeChanged += (_, __) => AjustarAltoCaptura();
            panelInput.SizeChanged += (_, __) => AjustarAltoCaptura();
            AjustarAltoCaptura();
        }
    }
}

/*
 * Fills the system-configuration form's controls from stored settings; the whole job is one method
 * of the partial form class. CargarConfiguracion walks the tabs in a fixed order and assigns each
 * control only when Toca approves that tab, although many settings are read before that check on
 * every run. Values come from _configService through Get, GetScoped and GetGlobal, from
 * _systemConfigService after its Load call, from ConfigCaja and AppConfig, and from static config
 * classes elsewhere in the program. Along the way it records what was loaded, through
 * RecordarCargado, the _secretoCargadoEnClaro map and several snapshot fields, so that saving can
 * compare against it. The last three sections run only while _cargaInicial is true.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Ventas;
using IxriZo.Impresion;
using IxriZo.Security;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema
    {
        /// <summary>
        /// Copies each stored setting into its control and returns nothing; a control whose tab
        /// Toca does not approve is left as it was. The sections follow the tabs loosely, so one
        /// tab's controls (Caja, PuntoVenta, Movimientos, TicketsYFormatos) are filled across
        /// several separate blocks. A blank stored value falls back in one of three ways: an
        /// explicit default passed to the helper, the "blank means on" test written as
        /// string.IsNullOrWhiteSpace(x) || EsVerdadero(x), or whatever the parsing helper or static
        /// config class returns.
        /// </summary>
        private void CargarConfiguracion()
        {
            // These four loaders run ahead of every assignment below, each gated on its own tab.
            // Whatever they put into their controls is already in place when later lines in the
            // same tabs set selected values, such as the default payment lookup's EditValue.
            if (Toca(Pestana.PuntoVenta)) CargarFormasPagoDefault();
            if (Toca(Pestana.PoliticasClientes)) CargarClientesPredeterminado();
            if (Toca(Pestana.OpcionesDocumento)) _gridOpcionesDocumento.Cargar();
            if (Toca(Pestana.DocumentosPrecios)) CargarRedondeoPrecios();
            // Load is called on every run, outside any tab gate. It comes before the first
            // _systemConfigService.Get further down (ticket header, footer, logo and ticket flags)
            // and before the logo helpers that receive the service itself.
            _systemConfigService.Load();
            // PuntoVenta
            if (Toca(Pestana.PuntoVenta))
            {
                // Only this key goes through GetScoped. The rest of the file uses Get, with
                // GetGlobal for the margin method, the two cash-transfer rules and the fingerprint
                // key.
                _chkPosCajaPorCajero.Checked = EsVerdadero(_configService.GetScoped("POS_CAJA_POR_CAJERO"));
                // The stored text passes through ValorONull before it becomes the lookup's
                // EditValue, so the lookup receives whatever that helper returns for a blank
                // setting, null included. The salesperson lookup on the next line follows the same
                // rule.
                _lkpFormaPagoDefault.EditValue = ValorONull(_configService.Get(KEY_POS_FORMA_PAGO_DEFAULT));
                _lkpPosVendedorDefault.EditValue = ValorONull(_configService.Get("POS_VENDEDOR_DEFAULT"));
                _chkPosExigeVendedor.Checked = EsVerdadero(_configService.Get("POS_EXIGE_VENDEDOR"));
                // The keep-source-salesperson flag is parsed by LeerConservar rather than
                // EsVerdadero, so its blank or unusual values follow that parser's rules, not the
                // form's.
                _chkPosConservaVendedorOrigen.Checked = Core.Ventas.VendedorDocumentoOrigen.LeerConservar(_configService.Get("POS_CONSERVA_VENDEDOR_ORIGEN"));
            }
            // PoliticasClientes (CxC / CxP)
            if (Toca(Pestana.PoliticasClientes))
            {
                // Both residual-balance spinners share DescuentoPoliticaConfig.Porcentaje with the
                // two discount spinners further down, so all four turn a stored percentage into a
                // spinner value the same way.
                _spnCxcSaldoResidual.Value = DescuentoPoliticaConfig.Porcentaje(_configService.Get("CXC_SALDO_RESIDUAL_MAXIMO"));
                _spnCxpSaldoResidual.Value = DescuentoPoliticaConfig.Porcentaje(_configService.Get("CXP_SALDO_RESIDUAL_MAXIMO"));
            }
            // Ventas / Captura
            var modoRedondeoCliente = _configService.Get(KEY_POS_SOLICITAR_CLIENTE_EN_VENTAS);
            // The newer key wins, and the legacy key is read only when the newer one is null,
            // empty or whitespace. Example: new key "" and legacy key "1" leaves "1" in the
            // variable, and that value decides the checkbox two lines down. Both reads happen on
            // every load, even when the PuntoVenta tab is not touched.
            if (string.IsNullOrWhiteSpace(modoRedondeoCliente))
                modoRedondeoCliente = _configService.Get(KEY_POS_SOLICITAR_CLIENTE_LEGACY);
            // Checked only when EsVerdadero accepts the value found above. A setting missing under
            // both keys leaves the box unchecked, unlike the IVA and IEPS flags further down.
            if (Toca(Pestana.PuntoVenta)) _chkPosSolicitarCliente.Checked = EsVerdadero(modoRedondeoCliente);
            if (Toca(Pestana.PuntoVenta))
            {
                // Capture prompts for the sale screen. Each is a plain EsVerdadero test, so a key
                // that was never stored reads as off.
                _chkPosSolicitarCantidad.Checked = EsVerdadero(_configService.Get(KEY_POS_SOLICITAR_CANTIDAD));
                _chkPosUnaFilaPorPartida.Checked = EsVerdadero(_configService.Get(KEY_POS_UNA_FILA_POR_PARTIDA));
                // Called right after the one-row-per-item box receives its stored state, so it
                // works from the loaded value rather than from the state the control had before
                // this load.
                SincronizarUnaFilaPorPartida();
                _chkPosSolicitarPrecio.Checked = EsVerdadero(_configService.Get(KEY_POS_SOLICITAR_PRECIO));
                // "Captura de partida": modo de franja apilada arriba de la tabla.
                _chkPosCapturaEnFranja.Checked = Core.Ventas.CapturaPartidaFranja.LeerModo(_configService.Get("POS_CAPTURA_EN_FRANJA"));
                // Both capture-strip options go through CapturaPartidaFranja's own readers instead
                // of EsVerdadero, so that class decides their value when the key is blank.
                _chkPosMuestraExistenciaCaptura.Checked = Core.Ventas.CapturaPartidaFranja.LeerMuestraExistencia(_configService.Get("POS_MUESTRA_EXISTENCIA_CAPTURA"));
                _chkPosKitsHabilitados.Checked  = EsVerdadero(_configService.Get("POS_KITS_HABILITADO"));
                _chkPosProhibePrecioCero.Checked = EsVerdadero(_configService.Get("POS_PROHIBE_PRECIO_CERO"));
                // Inactivity minutes and catalog polling seconds come from static members rather
                // than from a key read here, so the spinners show whatever those members compute.
                _spnSesionInactividad.Value = BloqueoInactividad.MinutosConfigurados();
                _spnCatalogoSondeo.Value = Articulos.FrescuraCatalogoConfig.SegundosVentana;
                _chkPosPrecioComoDescuento.Checked = EsVerdadero(_configService.Get(KEY_POS_PRECIO_COMO_DESCUENTO));
            }

            // ----- IVA / IEPS por venta -----
            var usarIva = _configService.Get(KEY_POS_USAR_IVA);
            // Same two-key fallback as the client prompt above: the legacy IVA key is consulted
            // only when the newer one is blank.
            if (string.IsNullOrWhiteSpace(usarIva)) usarIva = _configService.Get(KEY_POS_USAR_IVA_LEGACY);
            // Blank after both reads means checked. Example: with neither key stored the variable
            // is blank, IsNullOrWhiteSpace short-circuits to true and the box is on. Any stored
            // text is judged by EsVerdadero alone.
            if (Toca(Pestana.PuntoVenta)) _chkPosUsarIva.Checked = string.IsNullOrWhiteSpace(usarIva) || EsVerdadero(usarIva);

            // Read before the tab check like the other tax keys. Unlike IVA, IEPS has no legacy
            // key to fall back on.
            var usarIeps = _configService.Get(KEY_POS_USAR_IEPS);
            if (Toca(Pestana.PuntoVenta))
            {
                // An IEPS setting that was never stored leaves the box checked, the same rule as
                // IVA.
                _chkPosUsarIeps.Checked = string.IsNullOrWhiteSpace(usarIeps) || EsVerdadero(usarIeps);
                // Checked only when the parsed regime equals Regimen.Contribuyente. Any other
                // result of LeerRegimen, including its result for a blank key, leaves the box
                // unchecked.
                _chkIepsContribuyente.Checked = Core.Fiscal.IepsReporte.LeerRegimen(_configService.Get("IEPS_REGIMEN")) == Core.Fiscal.IepsReporte.Regimen.Contribuyente;
                // Redondeo del precio capturado.
                _chkPosRedondeoPrecio.Checked = EsVerdadero(_configService.Get(KEY_POS_REDONDEO_PRECIO));
                // The rounding step falls back to 0.10 when ParseDecimalOrDefault cannot use the
                // stored text.
                _spnPosRedondeoPaso.Value = ParseDecimalOrDefault(_configService.Get(KEY_POS_REDONDEO_PASO), 0.10m);
            }
            var usarImpuestos = _configService.Get(KEY_POS_IMPUESTOS);
            // Taxes, and editable taxes on the next lines, default to on when never stored: a
            // blank value short-circuits to true before EsVerdadero is called.
            if (Toca(Pestana.PuntoVenta)) _chkPosImpuestos.Checked = string.IsNullOrWhiteSpace(usarImpuestos) || EsVerdadero(usarImpuestos);
            var impuestosEditable = _configService.Get(KEY_POS_IMPUESTOS_EDITABLE);
            if (Toca(Pestana.PuntoVenta)) _chkPosImpuestosEditable.Checked = string.IsNullOrWhiteSpace(impuestosEditable) || EsVerdadero(impuestosEditable);
            var precioConIva = _configService.Get(KEY_POS_PRECIO_INCLUYE_IVA);
            // Falls back to DOC_PRECIOS_CON_IMPUESTO when the sale-screen key is blank. Unlike the
            // tax flags, a value missing under both keys leaves the box unchecked, because only
            // EsVerdadero decides it.
            if (string.IsNullOrWhiteSpace(precioConIva)) precioConIva = _configService.Get("DOC_PRECIOS_CON_IMPUESTO");
            if (Toca(Pestana.PuntoVenta)) _chkPosPrecioIncluyeIva.Checked = EsVerdadero(precioConIva);

            // Historial de precios: sin parámetro = encendido.
            var preciosHist = _configService.Get(KEY_PRECIOS_GUARDA_HISTORIAL);
            if (Toca(Pestana.PuntoVenta))
            {
                // Example: with no history key stored the box is checked. Once any text is stored,
                // EsVerdadero alone decides.
                _chkPreciosGuardaHistorial.Checked = string.IsNullOrWhiteSpace(preciosHist) || EsVerdadero(preciosHist);
                // Descuentos individuales por línea.
                _chkPosPermiteDescuentoIndividual.Checked = EsVerdadero(_configService.Get("POS_PERMITE_DESCUENTO_INDIVIDUAL"));
                // The no-authorization and maximum discount percentages use the same Porcentaje
                // parser as the residual-balance spinners.
                _spnPosDescuentoSinAutorizacion.Value = DescuentoPoliticaConfig.Porcentaje(_configService.Get("POS_DESCUENTO_SIN_AUTORIZACION"));
                // After this, the margin method is read with GetGlobal while the minimum margin
                // percentage uses Get, so the two may come from different lookups.
                // CargarMetodoYPisoUtilidad receives the parsed method and the raw percentage
                // text. The below-cost offer combo then maps Reducir to 1, Bloquear to 2 and any
                // other mode to 0, which ties its item order to those positions.
                _spnPosDescuentoMaximo.Value = DescuentoPoliticaConfig.Porcentaje(_configService.Get("POS_DESCUENTO_MAXIMO"));
                // Precios sugeridos: cómo se interpreta el margen.
                CargarMetodoYPisoUtilidad(Core.Compras.MargenBase.DesdeConfig(_configService.GetGlobal("PRECIOS_METODO_UTILIDAD")), _configService.Get("PRECIO_MARGEN_MINIMO_PCT"));
                // Oferta que deja el precio bajo su costo de compra.
                _cboOfertaBajoCosto.SelectedIndex = Core.Ventas.MargenMinimoRegla.ModoDesdeConfig(_configService.Get("OFERTA_BAJO_COSTO_MODO")) switch
                { Core.Ventas.ModoOfertaBajoCosto.Reducir => 1, Core.Ventas.ModoOfertaBajoCosto.Bloquear => 2, _ => 0 };
            }
            // "Pedir el descuento por partida": separado de permitirlo. Si nunca se guardó,
            // hereda la casilla anterior.
            var pedir = _configService.Get("POS_PIDE_DESCUENTO_LINEA");
            if (Toca(Pestana.PuntoVenta))
            {
                // When the ask-for-discount key was never saved, the box copies what EsVerdadero
                // says about the permit key. Once the ask key holds any text, only that text
                // counts. Example: ask key blank and permit key "1" follows the permit key; ask
                // key stored makes the permit key irrelevant here.
                _chkPosPideDescuentoLinea.Checked = string.IsNullOrWhiteSpace(pedir) ? EsVerdadero(_configService.Get("POS_PERMITE_DESCUENTO_INDIVIDUAL")) : EsVerdadero(pedir);
                _chkPosVenderPrecioLibre.Checked = EsVerdadero(_configService.Get("POS_VENDER_PRECIO_LIBRE"));
            }
            var unidadEntrada = _configService.Get("POS_HABILITA_UNIDAD_ENTRADA");
            // The entry-unit option defaults to on when never stored.
            if (Toca(Pestana.PuntoVenta)) _chkPosHabilitaUnidadEntrada.Checked = string.IsNullOrWhiteSpace(unidadEntrada) || EsVerdadero(unidadEntrada);

            // ---------- Documentos / Cotizaciones ----------
            // Grupos de la propuesta económica.
            if (Toca(Pestana.DocumentosPrecios)) foreach (var par in _edPropuesta)
                par.Value.EditValue = _configService.Get(Core.Impresion.PropuestaEconomica.ClaveDe(par.Key)) ?? string.Empty;
            // Before this, each proposal editor got the setting stored under ClaveDe of its
            // dictionary key, with a null setting shown as an empty string. The grouping itself is
            // parsed on every load; only the combo assignment waits for the tab check.
            var agrupador = Core.Impresion.PropuestaEconomica.AgrupadorDesde(_configService.Get("COTIZACION_PROPUESTA_AGRUPADOR"));
            // The combo index is the grouping's position in PropuestaEconomica.Agrupadores, so the
            // combo's items must follow that sequence. IndexOf gives -1 for a grouping that is not
            // in the list, and that -1 is passed on unchanged.
            if (Toca(Pestana.DocumentosPrecios)) _cmbPropuestaAgrupador.SelectedIndex = Core.Impresion.PropuestaEconomica.Agrupadores.ToList().IndexOf(agrupador);
            if (Toca(Pestana.DocumentosPrecios)) _chkPropuestaImporteConImpuestos.Checked = Core.Impresion.PropuestaEconomica.ImporteConImpuestosDesde(_configService.Get("COTIZACION_PROPUESTA_IMPORTE_CON_IMPUESTOS"));
            // ¿Imprimir las condiciones comerciales en las cotizaciones?
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionCondicion.Checked = EsVerdadero(_configService.Get("COTIZACION_PREGUNTA_CONDICION"));
            // These two stock flags come from static properties of ExistenciaDocumentoConfig, not
            // from a key read in this form.
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionSinExistencia.Checked = Ventas.ExistenciaDocumentoConfig.CotizacionSinExistencia;
            if (Toca(Pestana.DocumentosPrecios)) _chkPedidoSinExistencia.Checked = Ventas.ExistenciaDocumentoConfig.PedidoSinExistencia;
            // Exigencia del cliente en la cotización.
            if (Toca(Pestana.DocumentosPrecios)) _cmbCotizacionCliente.SelectedIndex = Core.Ventas.ClienteCotizacion.Leer(_configService.Get("COTIZACION_EXIGE_CLIENTE")) switch
            { Core.Ventas.ExigenciaClienteCotizacion.Preguntar => 1, Core.Ventas.ExigenciaClienteCotizacion.Exigir => 2, _ => 0 };
            // The mail, messaging and advance-payment prompts for quotations are plain EsVerdadero
            // tests, off when missing.
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionPreguntaCorreo.Checked = EsVerdadero(_configService.Get(KEY_COTIZACION_PREGUNTA_CORREO));
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionPreguntaWhatsApp.Checked = EsVerdadero(_configService.Get(KEY_COTIZACION_PREGUNTA_WHATSAPP));
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionOfreceAnticipo.Checked = EsVerdadero(_configService.Get(KEY_COTIZACION_OFRECE_ANTICIPO));
            // Read outside the tab check. The next line does not use EsVerdadero.
            var cotSoloUnaVez = _configService.Get("COTIZACIONES_VENDER_SOLO_UNA_VEZ");
            // Any non-empty value other than the exact text "0" turns the box on. Example: null or
            // "" gives off, "0" gives off, and "1" or "N" gives on.
            if (Toca(Pestana.DocumentosPrecios)) _chkCotizacionVenderSoloUnaVez.Checked = !string.IsNullOrEmpty(cotSoloUnaVez) && cotSoloUnaVez != "0";
            if (Toca(Pestana.DocumentosPrecios))
            {
                // EsVerdaderoConDefault takes the answer for a missing value as its second
                // argument. Automatic method and the other-client warning default to true; joining
                // rows defaults to false.
                _chkConsolidadaMetodoAuto.Checked = EsVerdaderoConDefault(_configService.Get("CFDI_CONSOLIDADA_METODO_AUTO"), true);
                _chkConsolidadaAvisaOtroCliente.Checked = EsVerdaderoConDefault(_configService.Get("CFDI_CONSOLIDADA_AVISA_OTRO_CLIENTE"), true);
                _chkConsolidadaJuntaRenglones.Checked = EsVerdaderoConDefault(_configService.Get("CFDI_CONSOLIDADA_JUNTA_RENGLONES"), false);
                // The maximum comes from a static config class. The two ticket-in-global combos
                // that follow take their enum values directly as SelectedIndex, so their item
                // order has to line up with those enums' numeric values.
                _spnConsolidadaMaxPartidas.Value = CFDI.ConsolidadaConfig.MaximoPartidas;
                // Tickets sin impuestos en la factura global.
                _cmbGlobalTicketSinImpuestos.SelectedIndex = (int)Core.Fiscal.TicketSinImpuestos.LeerEnLaGlobal(_configService.Get("CFDI_GLOBAL_TICKET_SIN_IMPUESTOS"));
                // Cómo entran los tickets en la global.
                _cmbTicketEnGlobal.SelectedIndex = (int)Core.Fiscal.TicketEnGlobal.Leer(_configService.Get("CFDI_TICKET_EN_GLOBAL"));
                // Offers and promotions default to on when never stored, while
                // register-warehouse-only is off when missing. These sale-screen flags are filled
                // with the DocumentosPrecios tab.
                _chkPosAplicaOfertas.Checked = EsVerdaderoConDefault(_configService.Get("POS_APLICA_OFERTAS"), true);
                _chkPosAplicaPromociones.Checked = EsVerdaderoConDefault(_configService.Get("POS_APLICA_PROMOCIONES"), true);
                _chkPosSoloAlmacenCaja.Checked = EsVerdadero(_configService.Get("POS_SOLO_ALMACEN_DE_LA_CAJA"));
            }
            if (Toca(Pestana.PuntoVenta))
            {
            // This block is a second pass over PuntoVenta. It covers tax prompts, search options,
            // the simplified window, cycle counting, remote authorization and the visible price
            // level.
            _chkPosSolicitarIva.Checked = EsVerdadero(_configService.Get("POS_SOLICITAR_IVA"));
            _chkPosSolicitarIeps.Checked = EsVerdadero(_configService.Get("POS_SOLICITAR_IEPS"));
            _chkPosSolicitarObservaciones.Checked = EsVerdadero(_configService.Get(KEY_POS_SOLICITAR_OBSERVACIONES));
            // Búsqueda de artículos: ocultar existencias.
            _chkPosOcultarExistenciasBusqueda.Checked = EsVerdadero(_configService.Get(KEY_POS_BUSQUEDA_OCULTAR_EXISTENCIAS));
            _chkPosExistenciaSoloAlmacen.Checked = EsVerdadero(_configService.Get(KEY_POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN));
            _chkPosOcultarNivelesBusqueda.Checked = EsVerdadero(_configService.Get(KEY_POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO));
            // Búsqueda de artículos: modo táctil.
            _chkPosBusquedaTouch.Checked = EsVerdadero(_configService.Get(KEY_POS_BUSQUEDA_TOUCH));
            _chkPosTextoDescripcion.Checked = EsVerdadero(_configService.Get(KEY_POS_TEXTO_DESCRIPCION));
            _chkPosAvisaOferta.Checked = Ventas.AvisoOfertaConfig.Activo;
            _chkPosTouchDeshacer.Checked = Ventas.DeshacerTouchConfig.Activo;
            // Ventana simplificada y su modo táctil.
            _chkPosVentanaSimplificada.Checked = EsVerdadero(_configService.Get("POS_VENTANA_SIMPLIFICADA"));
            _chkPosVentanaTactil.Checked = EsVerdadero(_configService.Get("POS_VENTANA_TACTIL"));
            // Computed after both inputs have their stored state: the box is enabled only when the
            // simplified window and touch search are both checked. Example: simplified on and
            // touch search off gives a disabled touch-window box that still shows its own stored
            // value.
            _chkPosVentanaTactil.Enabled = _chkPosVentanaSimplificada.Checked && _chkPosBusquedaTouch.Checked;
            // Sugerencia de factura al cobrar.
            _chkPosOfreceFacturar.Checked = Ventas.SugerenciaFacturaConfig.Activo;
            // Conteo cíclico en el POS: días, horario y qué se muestra.
            _chkConteoCiclicoPos.Checked = Ventas.ConteoCiclicoPosConfig.Habilitado;
            // DiasACsv turns the configured days into a comma-separated string for the editor's
            // EditValue.
            _cboConteoCiclicoDias.EditValue = Core.Inventario.SugerenciaConteoCiclicoPos.DiasACsv(Ventas.ConteoCiclicoPosConfig.Dias);
            // A configured TimeSpan is placed on today's date from HorarioSistema.Ahora so the
            // time editor receives a DateTime; with no hour configured the editor gets
            // DBNull.Value. Example: HoraDesde of 08:30 yields today at 08:30. The end hour on the
            // next line follows the same rule.
            _tedConteoCiclicoDesde.EditValue = Ventas.ConteoCiclicoPosConfig.HoraDesde is TimeSpan d ? (object)HorarioSistema.Ahora().Date.Add(d) : DBNull.Value;
            _tedConteoCiclicoHasta.EditValue = Ventas.ConteoCiclicoPosConfig.HoraHasta is TimeSpan h ? (object)HorarioSistema.Ahora().Date.Add(h) : DBNull.Value;
            _chkConteoCiclicoExistencia.Checked = Ventas.ConteoCiclicoPosConfig.MuestraExistencia;
            _chkConteoCiclicoCosto.Checked = Ventas.ConteoCiclicoPosConfig.MuestraCostoConfigurado;
            // Autorización remota: habilitada, motivo obligatorio y minutos de validez.
            _chkAutzRemota.Checked = Core.Security.AutorizacionRemota.LeerHabilitada(_configService.Get("AUTZ_REMOTA_HABILITADA"));
            // Each remote-authorization setting has its own reader on AutorizacionRemota, so blank
            // keys get that class's answers rather than EsVerdadero's. The volume-overlap combo
            // below likewise uses its enum's numeric value as the index.
            _chkAutzRemotaMotivo.Checked = Core.Security.AutorizacionRemota.LeerMotivoObligatorio(_configService.Get("AUTZ_REMOTA_MOTIVO_OBLIGATORIO"));
            _spnAutzRemotaMinutos.Value = Core.Security.AutorizacionRemota.LeerMinutos(_configService.Get("AUTZ_REMOTA_MINUTOS"));
            // Nivel de precios máximo visible.
            _spnPosNivelMaximo.Value = Ventas.NivelesVisiblesConfig.NivelMaximo;
            // Traslape de precios por volumen.
            _cmbPosVolumenTraslape.SelectedIndex = (int)Core.Ventas.VolumenAgrupado.LeerTraslape(_configService.Get("POS_VOLUMEN_TRASLAPE"));
            _chkPosConfirmarBorrarPartida.Checked = EsVerdadero(_configService.Get(KEY_POS_CONFIRMAR_BORRAR_PARTIDA));
            }
            if (Toca(Pestana.PuntoVenta))
            {
            // Si nunca se guardó, el borrador queda encendido.
            var autoguarda = _configService.Get(KEY_POS_AUTOGUARDA_BORRADOR);
            // Example: a key that was never written gives checked. Any stored text is judged by
            // EsVerdadero alone.
            _chkPosAutoguardaBorrador.Checked = string.IsNullOrWhiteSpace(autoguarda) || EsVerdadero(autoguarda);
            _chkPosIconosGrandes.Checked = EsVerdadero(_configService.Get("POS_ICONOS_GRANDES"));
            // Pre-entered amount and guided payments are plain tests, off when missing.
            _chkPosMontoPrevio.Checked = EsVerdadero(_configService.Get(KEY_POS_MONTO_PREVIO));
            _chkPosPagosGuiado.Checked = EsVerdadero(_configService.Get(KEY_POS_PAGOS_GUIADO));
            // Peso estable acepta solo la venta a granel.
            _chkPosBasculaAutoAceptar.Checked = EsVerdadero(_configService.Get(KEY_POS_BASCULA_AUTO_ACEPTAR));
            // Cuánto espera el peso estable antes de aceptar solo.
            _spnPosBasculaTiempoLectura.Value = LeerEnteroConfig(KEY_POS_BASCULA_TIEMPO_LECTURA_MS, 1500, 100, 60000);
            // Al cerrar con venta guardada: pregunta si se envía por WhatsApp/correo.
            _chkPosPreguntarWhatsApp.Checked = EsVerdadero(_configService.Get(KEY_POS_PREGUNTAR_ENVIO_WHATSAPP));
            // The two send prompts after closing a saved sale, and the print-after-send prompt,
            // are plain tests.
            _chkPosPreguntarEmail.Checked = EsVerdadero(_configService.Get(KEY_POS_PREGUNTAR_ENVIO_EMAIL));
            _chkPosPreguntarImpresionTrasEnvio.Checked = EsVerdadero(_configService.Get(KEY_POS_PREGUNTAR_IMPRESION_TRAS_ENVIO));
            }
            // Read before the tab check. A blank free-article setting means enabled.
            var artLibreHab = _configService.Get(KEY_POS_ARTICULO_LIBRE_HABILITADO);
            if (Toca(Pestana.PuntoVenta)) _chkPosArticuloLibre.Checked = string.IsNullOrWhiteSpace(artLibreHab) || EsVerdadero(artLibreHab);
            var artLibreClave = _configService.Get(KEY_POS_ARTICULO_LIBRE_CLAVE);
            // A blank or missing key shows "0"; anything else is shown trimmed. Example: "  123 "
            // shows "123".
            if (Toca(Pestana.PuntoVenta)) _txtPosArticuloLibreClave.Text = string.IsNullOrWhiteSpace(artLibreClave) ? "0" : artLibreClave.Trim();

            // Sistema de puntos por compra / redimir en venta.
            if (Toca(Pestana.Puntos))
            {
                // The enabled flag is a plain test. Pesos per point, minimum redemption and
                // validity days go through LeerDecimalConfig with the fallbacks 10, 50 and 0,
                // while the redemption value comes from PuntosClientesService.ValorCanje instead
                // of a key read here.
                _chkPuntosHabilitado.Checked     = EsVerdadero(_configService.Get("PUNTOS_HABILITADO"));
                _spnPuntosPesosPorPunto.EditValue = LeerDecimalConfig("PUNTOS_PESOS_POR_PUNTO", 10m);
                _spnPuntosValorCanje.EditValue    = Clientes.PuntosClientesService.ValorCanje();
                _spnPuntosMinimoCanje.EditValue   = LeerDecimalConfig("PUNTOS_MINIMO_CANJE", 50m);
                _spnPuntosDiasVigencia.EditValue  = LeerDecimalConfig("PUNTOS_DIAS_VIGENCIA", 0m);
            }
            var ptosExcEsp = _configService.Get("PUNTOS_EXCLUIR_ESPECIALES");
            if (Toca(Pestana.Puntos))
            {
                // Default = excluir promo/oferta.
                _chkPuntosExcluirEspeciales.Checked = string.IsNullOrWhiteSpace(ptosExcEsp) || EsVerdadero(ptosExcEsp);
                // A null client-type list becomes an empty string, so the text box is cleared
                // rather than left with earlier text.
                _txtPuntosTiposCliente.Text = _configService.Get("PUNTOS_TIPOS_CLIENTE") ?? string.Empty;
                // Política configurable de cálculo.
                _chkPuntosExcluirCredito.Checked = EsVerdadero(_configService.Get("PUNTOS_EXCLUIR_CREDITO"));
                _chkPuntosExcluirConDescuento.Checked = EsVerdadero(_configService.Get("PUNTOS_EXCLUIR_CON_DESCUENTO"));
                // Called after all three exclusion checkboxes have their stored state.
                CargarMetodoPuntos();
            }

            // The sale-screen IVA rate falls back to 16 when the stored text cannot be used.
            if (Toca(Pestana.PuntoVenta)) _spnPosTasaIva.Value = ParseDecimalOrDefault(_configService.Get("POS_TASA_IVA"), 16m);

            // La caja de esta computadora.
            if (Toca(Pestana.Generales))
            {
                // Runs first in the Generales block, before the other-store warehouse checkbox is
                // read.
                CargarCajaDeEstaComputadora();
                _chkCajaAlmacenOtraTienda.Checked = Core.Configuracion.ContextoCajaRegla.CasillaEncendida(_configService.Get("CAJA_ALMACEN_OTRA_TIENDA"));
                // Snapshot of the checkbox taken right after it is loaded, before the user can
                // change it.
                _cajaAlmacenOtraTiendaAlCargar = _chkCajaAlmacenOtraTienda.Checked;
                // The company data fields receive the stored text exactly as Get returns it, with
                // no parsing.
                _txtEmpresa.Text = _configService.Get("GEN_RAZON_SOCIAL");
                _txtNombreComercial.Text = _configService.Get("GEN_NOMBRE_COMERCIAL");
                _txtDomicilioExpedicion.Text = _configService.Get("GEN_DOMICILIO_EXPEDICION");
                _txtRfc.Text = _configService.Get("GEN_RFC");
                // CargarDomicilioEmpresa runs between the RFC and phone fields, and CargarPagare
                // runs after the email.
                CargarDomicilioEmpresa();
                _txtTelefono.Text = _configService.Get("GEN_TELEFONO");
                _txtCorreo.Text = _configService.Get("GEN_CORREO");
                CargarPagare();
                // Regimen fiscal y lugar de expedicion del emisor: aqui se muestran como SOLO LECTURA.
                _txtRegimenFiscalRo.Text = TextoOSinCapturar(LeerDatoFiscalEmisor(
                    "EMISOR_REGIMEN_FISCAL", "REGIMEN_FISCAL"));
                // LeerDatoFiscalEmisor receives its candidate keys in the order shown.
                // TextoOSinCapturar turns the result into the read-only text, as the regime line
                // above does.
                _txtLugarExpedicionRo.Text = TextoOSinCapturar(LeerDatoFiscalEmisor(
                    "EMISOR_LUGAR_EXPEDICION", "EMISOR_CODIGO_POSTAL",
                    "LUGAR_EXPEDICION", "CFDI_LugarExpedicion"));
            }
            // The grid font size falls back to 9.
            if (Toca(Pestana.PuntoVenta)) _spnPosGridFontSize.EditValue = ParseDecimalOrDefault(_configService.Get("POS_GRID_FONT_SIZE"), 9m);
            if (Toca(Pestana.PuntoVenta)) _chkPosRenglonesIntercalados.Checked = EsVerdadero(_configService.Get("POS_GRID_RENGLONES_INTERCALADOS"));
            if (Toca(Pestana.Generales)) _txtRutaDocumentos.Text = _configService.Get("GEN_RUTA_DOCUMENTOS");
            // These register-level settings come from ConfigCaja with string defaults. The offset
            // is trimmed, blank becomes "0", and its combo is enabled only while the server
            // checkbox is checked. The minutes snapshot is captured before CargarZonaHoraria runs,
            // and RecordarCargado(ParesHora()) comes last, after every time control in the block
            // has its value.
            if (Toca(Pestana.Generales)) { _chkAzureServidor.Checked = EsVerdadero(ConfigCaja.Get("AZURE_SERVIDOR_HABILITADO", "FALSE")); var azureOff = ConfigCaja.Get("AZURE_OFFSET_HORAS", "0").Trim(); _cmbAzureOffset.Text = string.IsNullOrWhiteSpace(azureOff) ? "0" : azureOff; _cmbAzureOffset.Enabled = _chkAzureServidor.Checked; _azureMinutosAlCargar = AzureMinutosCapturados(); CargarZonaHoraria(); RecordarCargado(ParesHora()); }

            // Clientes
            var credito = _configService.Get("CLI_PERMITIR_CREDITO");
            // Client credit defaults to allowed when never stored.
            if (Toca(Pestana.PoliticasClientes)) _chkClientePermitirCredito.Checked = string.IsNullOrWhiteSpace(credito) || EsVerdadero(credito);
            // Quotation validity days come from a static config class and are filled with the
            // documents tab.
            if (Toca(Pestana.DocumentosPrecios)) _spnCotizacionVigencia.Value = Ventas.VigenciaCotizacionConfig.Dias;
            if (Toca(Pestana.PoliticasClientes))
            {
                // This client-policies block also fills the same-day sale deletion, client card
                // and quote-only-register options. The credit, prompt-payment and late-fee text
                // boxes get the raw stored text.
                _chkCliDatosObligatorios.Checked = EsVerdadero(_configService.Get("CLI_DATOS_OBLIGATORIOS"));
            _chkVentaEliminarSoloDia.Checked = EsVerdadero(_configService.Get("VENTA_ELIMINAR_SOLO_DIA"));
            _chkClienteBloquearMorosos.Checked = EsVerdadero(_configService.Get("CLI_BLOQUEAR_MOROSOS"));
            _txtClienteDiasCredito.Text = _configService.Get("CLI_DIAS_CREDITO");
            _txtProntoPagoDias.Text = _configService.Get("CXC_PRONTO_PAGO_DIAS");
            _txtProntoPagoPct.Text = _configService.Get("CXC_PRONTO_PAGO_PCT");
            _txtMoraPct.Text = _configService.Get("CXC_MORA_PCT_MENSUAL");
            _txtMoraGracia.Text = _configService.Get("CXC_MORA_DIAS_GRACIA");
            // Tarjeta del cliente.
            _chkCliTarjeta.Checked = IxriZo.Clientes.TarjetaClienteConfig.Activa;
            // La caja sólo capta cotizaciones.
            _chkCajaSoloCotiza.Checked = Ventas.CajaSoloCotizacionesConfig.Activa;
            _txtCliTarjetaPrefijo.Text = IxriZo.Clientes.TarjetaClienteConfig.Prefijo;
            _spnCliTarjetaLongitud.Value = IxriZo.Clientes.TarjetaClienteConfig.Longitud;
            // When ValorONull gives null, the default client lookup receives the string "0"
            // instead.
            _lkpClientePredeterminado.EditValue = ValorONull(_configService.Get("CLI_CLIENTE_PREDETERMINADO")) ?? "0";
            }

            // Documentos
            if (Toca(Pestana.Movimientos)) CargarMermasNormales();
            // Most movement flags here are EsVerdadero tests. The negative-stock flag below uses
            // ExistenciaSalida.EsVerdadero instead.
            if (Toca(Pestana.Movimientos))
            {
            _chkMovSolicitarMotivo.Checked = EsVerdadero(_configService.Get("MOV_SOLICITAR_MOTIVO"));
            _chkDevExigeTicket.Checked = EsVerdadero(_configService.Get("DEV_EXIGE_TICKET"));
            _chkDevRequiereCliente.Checked = EsVerdadero(_configService.Get("DEV_REQUIERE_CLIENTE"));
            _chkMovPermitirNegativo.Checked = Core.Inventario.ExistenciaSalida.EsVerdadero(_configService.Get("MOV_PERMITIR_NEGATIVO"));
            // Salidas
            _chkMovSalidaCaducidadPeps.Checked = EsVerdadero(_configService.Get("MOV_SALIDA_CADUCIDAD_PEPS"));
            // UnidadEntradaPolitica.Clave builds one key per scope, so the movements checkbox and
            // the counting checkbox read separate keys through the same Habilitada parser.
            _chkInvHabilitaUnidadEntrada.Checked = Core.Articulos.UnidadEntradaPolitica.Habilitada(_configService.Get(Core.Articulos.UnidadEntradaPolitica.Clave(Core.Articulos.AmbitoUnidadEntrada.MovimientosAlmacen)));
            _chkConteoHabilitaUnidadEntrada.Checked = Core.Articulos.UnidadEntradaPolitica.Habilitada(_configService.Get(Core.Articulos.UnidadEntradaPolitica.Clave(Core.Articulos.AmbitoUnidadEntrada.ConteoInventario)));
            // Reconciling counts with movements has its own parser,
            // ConteoConciliacion.ParseConciliar.
            _chkMovConciliarConteo.Checked = ConteoConciliacion.ParseConciliar(_configService.Get("INV_CONCILIAR_MOVS_CONTEO"));
            // Writing the legacy inventory defaults to true when the key is missing. Every other
            // EsVerdaderoConDefault call in this block defaults to false.
            _chkMovEscribirLegacy.Checked = EsVerdaderoConDefault(_configService.Get("INVENTARIO_ESCRIBIR_LEGACY"), true);
            // The cost-method combo receives the stored text as is, without mapping it to an
            // index.
            _cmbMovMetodoCosto.Text = _configService.Get("MOV_METODO_COSTO");
            _chkInvSoloAlmacenCaja.Checked = EsVerdaderoConDefault(_configService.Get("INV_SOLO_ALMACEN_DE_LA_CAJA"), false);
            _chkInvDocUbicacion.Checked = EsVerdaderoConDefault(_configService.Get("INV_DOC_IMPRIME_UBICACION"), false);
            _chkInvDocFamilia.Checked = EsVerdaderoConDefault(_configService.Get("INV_DOC_IMPRIME_FAMILIA"), false);
            _chkInvExistenciasAux.Checked = EsVerdaderoConDefault(_configService.Get("INV_EXISTENCIAS_UNIDAD_AUXILIAR"), false);
            // Quick capture and route picking come from static config classes, not from keys read
            // here.
            _chkInvCapturaRapida.Checked = Inventario.CapturaRapidaConfig.EnMovimientos;
            _chkInvSurtidoRecorrido.Checked = Inventario.RecorridoConfig.PorRecorrido;
            _chkComprasCapturaRapida.Checked = Inventario.CapturaRapidaConfig.EnCompras;
            }

            // Conteo doble.
            var dobleConteo = Inventario.ConteoDobleConfig.Politica(false);
            // The double-count policy is computed with Politica(false) on every load, even when
            // this tab is not touched.
            if (Toca(Pestana.Movimientos))
            {
            _chkConteoDoble.Checked = dobleConteo.Exigir;
            _chkConteoDobleTodo.Checked = dobleConteo.Alcance == AlcanceDobleConteo.Todo;
            _chkConteoDobleOtro.Checked = dobleConteo.ExigeOtroContador;
            // The tolerance is written with InvariantCulture, so the decimal separator is a period
            // regardless of the machine's culture. The commission minimum and the exit limits
            // below do the same.
            _txtConteoDobleTol.Text = dobleConteo.Tolerancia.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Comisiones: que el opt-out quede guardado y vuelva a abrir DESMARCADO.
            var comPolitica = Restaurante.ComisionLiquidacionService.Politica();
            // The commission policy, read above on every load, is shown inside the documents tab
            // together with the price-change warning.
            if (Toca(Pestana.DocumentosPrecios))
            {
            // Aviso de cambio de precio y su monto mínimo.
            _chkAvisaCambioPrecio.Checked = EsVerdadero(_configService.Get("POS_AVISA_CAMBIO_PRECIO"));
            // The minimum price change for the warning falls back to 0.50.
            _spnAvisaCambioPrecioMin.Value = ParseDecimalOrDefault(_configService.Get("POS_AVISA_CAMBIO_PRECIO_MINIMO"), 0.50m);
            _chkComisionSoloCobrado.Checked = comPolitica.SoloSobreCobrado;
            _txtComisionMinimo.Text = comPolitica.MinimoAPagar.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Salida de almacén: cuánto se descuenta sin autorizar y cuánto no se permite.
            var salida = Inventario.SalidaAlmacenConfig.Politica;
            // Both exit limits are formatted with InvariantCulture, like the tolerance above.
            if (Toca(Pestana.Movimientos)) { _txtSalidaLibre.Text = salida.SinAutorizacion.ToString(System.Globalization.CultureInfo.InvariantCulture); _txtSalidaMaximo.Text = salida.Maximo.ToString(System.Globalization.CultureInfo.InvariantCulture); }

            // Conteo cíclico: piezas por día y días por clase.
            var ciclico = Inventario.ConteoCiclicoService.Politica();
            // The cycle-count numbers use the default ToString, so their format follows the
            // current culture.
            if (Toca(Pestana.Movimientos)) { _txtCicloPorDia.Text = ciclico.PorDia.ToString(); _txtCicloDiasA.Text = ciclico.DiasA.ToString(); _txtCicloDiasB.Text = ciclico.DiasB.ToString(); _txtCicloDiasC.Text = ciclico.DiasC.ToString(); }
            // Decimales de artículo (global). Vacío = usar el default del formateador.
            if (Toca(Pestana.PuntoVenta)) _txtArtDecimales.Text = _configService.Get("ART_DECIMALES");

            // Básculas y códigos de barras con peso
            if (Toca(Pestana.CodigosConPeso))
            {
            // The weight and piece barcode switches are plain tests. Their lengths and prefixes
            // are filled in the later CodigosConPeso block.
            _chkArtLeerCb25.Checked = EsVerdadero(_configService.Get("ART_CB_PESO_HABILITADO"));
            _chkArtLeerCb26.Checked = EsVerdadero(_configService.Get("ART_CB_PIEZAS_HABILITADO"));
            }

            // Miniatura de artículo en el POS
            if (Toca(Pestana.PuntoVenta)) _chkPosMostrarMiniatura.Checked = EsVerdadero(_configService.Get("ART_MINIATURA_HABILITADA"));
            // The thumbnail display seconds fall back to 5.
            if (Toca(Pestana.PuntoVenta)) _spnPosMiniaturaSeg.EditValue = ParseDecimalOrDefault(_configService.Get("ART_MINIATURA_SEGUNDOS"), 5m);
            // A missing custom logo leaves the preview untouched. Any exception from loading or
            // converting the logo is caught and written to the debug log, so a bad logo does not
            // stop the rest of the load.
            if (Toca(Pestana.PuntoVenta))
                try
                { var logoPos = Ventas.PosMiniaturasService.CargarLogoPersonalizado(); if (logoPos != null) _picLogoPOSPreview.Image = Articulos.ArticulosImagenesService.AImage(logoPos); }
                catch (Exception ex) { Helpers.AppLogger.Debug("[FrmConfigurarSistema] " + ex.Message); }

            // Cotizaciones
            if (Toca(Pestana.DocumentosPrecios)) _cmbDocFormatoTicket.Text = _configService.Get("DOC_FORMATO_TICKET");

            // A null value becomes an empty string before Trim.
            var anchoPapel = (_configService.Get("POS_ANCHO_PAPEL_MM") ?? string.Empty).Trim();
            // Only the exact text "58" keeps 58; anything else, blank included, shows "80".
            // Example: " 58 " trims to "58" and stays, while "76" shows "80".
            if (Toca(Pestana.TicketsYFormatos)) _cmbAnchoPapel.Text = anchoPapel == "58" ? "58" : "80";

            // The printer mode is parsed on every load, before the tab check.
            var modoImpresora = Core.Impresion.TicketEscPos.LeerModo(_configService.Get("DEV_IMPRESORA_MODO"));
            // A mode that is not in TicketEscPos.Modos gives IndexOf -1, which Math.Max raises to
            // 0, the first entry.
            if (Toca(Pestana.TicketsYFormatos)) _cmbModoImpresora.SelectedIndex = Math.Max(0, Core.Impresion.TicketEscPos.Modos.ToList().IndexOf(modoImpresora));

            // El formato de cada documento imprimible, a su combo.
            if (Toca(Pestana.FormatosImpresion))
            {
                // Each combo's dictionary key is itself the config key. EtiquetaFormatoImpresion
                // turns the stored text into the label the combo shows.
                foreach (var par in _cmbFormatoDocumento)
                    par.Value.Text = EtiquetaFormatoImpresion(_configService.Get(par.Key));
                // The ask-for-paper checkboxes come from FormatoImpresion.PreguntaPapel for the
                // same key, not from a value read here.
                foreach (var par in _chkPreguntaAlImprimir)
                    par.Value.Checked = Impresion.FormatoImpresion.PreguntaPapel(par.Key);
                // Tamaños de letra por documento, y los márgenes del formato carta.
                foreach (var par in _spnPuntosDocumento)
                    par.Value.Value = LeerDecimalInvariante(_configService.Get(Impresion.FormatoImpresion.ClavePuntosDe(par.Key)));
                // The margins and the per-document font sizes are parsed by LeerDecimalInvariante.
                _spnMargenIzquierdo.Value = LeerDecimalInvariante(_configService.Get("RPT_MARGEN_IZQUIERDO"));
                _spnMargenDerecho.Value = LeerDecimalInvariante(_configService.Get("RPT_MARGEN_DERECHO"));
            }

            // Caja
            if (Toca(Pestana.Caja))
            {
            // Cash-cut print options, all plain EsVerdadero tests that are off when missing.
            _chkCorteDesgloseOperaciones.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_DESGLOSE_OPERACIONES"));
            _chkCorteDesgloseFormaPago.Checked = EsVerdadero(_configService.Get("CORTE_DESGLOSE_FORMA_PAGO"));
            // The payment-method breakdown can be edited only while the operations breakdown is
            // checked. Both values are already loaded when this line runs.
            _chkCorteDesgloseFormaPago.Enabled = _chkCorteDesgloseOperaciones.Checked;
            _chkCorteArticulosVendidos.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_ARTICULOS_VENDIDOS"));
            _chkCortePorFamilia.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_POR_FAMILIA"));
            _chkCortePorSubfamilia.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_POR_SUBFAMILIA"));
            _chkCortePorCategoria.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_POR_CATEGORIA"));
            _chkCortePorTipo.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_POR_TIPO"));
            _chkCorteRetiros.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_RETIROS"));
            }
            if (Toca(Pestana.Movimientos))
            {
            // Two of these inventory cost options are stored keys; the rest come from static
            // config classes.
            _chkInvCostoPonderado.Checked = EsVerdadero(_configService.Get("INV_COSTO_PROMEDIO_PONDERADO"));
            _chkInvCostoPropaga.Checked = EsVerdadero(_configService.Get("INV_COSTO_PROPAGA_ALMACENES"));
            _chkInvCostoReceta.Checked = Inventario.CostoRecetaVentaConfig.Activo;
            _chkInvDesglosaImpuestos.Checked = Impresion.DesgloseImpuestosConfig.Activo;
            // El IEPS pagado al proveedor se capitaliza o se acredita.
            _chkIepsEsCosto.Checked = Compras.IepsCostoConfig.EsCosto;
            _chkInvEtiquetasEntrada.Checked = Etiquetas.EtiquetasEntradaConfig.Activo;
            // The label cap is parsed by LeerDecimalInvariante, like the print margins.
            _spnInvEtiquetasTope.Value = LeerDecimalInvariante(_configService.Get("INV_ETIQUETAS_TOPE"));
            _chkInvTraspasoCosto.Checked = Inventario.CostoTraspasoConfig.LlevaCosto;
            _chkInvTraspasoTransito.Checked = Inventario.TransitoTraspasoService.Activo;
            }
            if (Toca(Pestana.Compras))
            {
            // All four repricing options come from RepreciarConfig.
            _chkComprasRepreciar.Checked = Compras.RepreciarConfig.Ofrecer;
            _chkComprasRepreciarCompuestos.Checked = Compras.RepreciarConfig.IncluyeCompuestos;
            _chkComprasRepreciarSiempre.Checked = Compras.RepreciarConfig.Siempre;
            _chkComprasPrecioResumen.Checked = Compras.RepreciarConfig.MostrarResumen;
            }
            // The Caja tab continues here with the discounts flag. The register-does-not-invoice
            // flag on the next line belongs to PuntoVenta.
            if (Toca(Pestana.Caja)) _chkCorteDescuentos.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_DESCUENTOS"));
            if (Toca(Pestana.PuntoVenta)) _chkCajaNoFactura.Checked = EsVerdadero(_configService.Get("CAJA_NO_FACTURA"));
            if (Toca(Pestana.Caja))
            {
            // More cash-cut print options, off when missing.
            _chkCorteTotalesOperaciones.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_TOTALES_OPERACIONES"));
            _chkCorteTiempoAire.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_TIEMPO_AIRE"));
            _chkCorteCotizacionesPend.Checked = EsVerdadero(_configService.Get("CORTE_IMPRIME_COTIZACIONES_PENDIENTES"));
            }

            // Header and footer are read from _systemConfigService, which was loaded at the top.
            // The receipt legend two lines down uses _configService.
            if (Toca(Pestana.TicketsYFormatos)) _txtTicketHeader.Text = _systemConfigService.Get(KEY_TICKET_HEADER);
            if (Toca(Pestana.TicketsYFormatos)) _txtTicketFooter.Text = _systemConfigService.Get(KEY_TICKET_FOOTER);
            if (Toca(Pestana.TicketsYFormatos)) _txtReciboLeyenda.Text = _configService.Get("RECIBO_LEYENDA");
            if (Toca(Pestana.TicketsYFormatos))
            {
            // LogoHeredado derives its field from the stored TICKET_LOGO value. The remove flag is
            // reset on every load, so a choice from an earlier load does not carry over.
            _logoHeredado = LogoHeredado(_systemConfigService.Get("TICKET_LOGO"));
            _quitarLogoHeredado = false;

            // PonerAjusteImagen fills a treatment combo and two spinners for the header image and
            // then for the footer image, from what LogoEmpresa reads out of _systemConfigService.
            PonerAjusteImagen(LogoEmpresa.AjusteLogo(_systemConfigService), _cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto);
            PonerAjusteImagen(LogoEmpresa.AjustePie(_systemConfigService), _cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto);
            _txtTicketLogo.Text = _systemConfigService.Get("TICKET_LOGO_PATH");
            _txtTicketLogoPie.Text = _systemConfigService.Get("TICKET_LOGO_PIE_PATH");
            // The previews are refreshed only after both path text boxes hold their stored values.
            ActualizarVistaPreviaLogo();
            ActualizarVistaPreviaPie();
            // Only a positive integer is kept; anything else shows 0. Example: "30" gives 30, and
            // "-5" or "abc" gives 0.
            _spnTicketRegaloVigencia.EditValue = int.TryParse(_systemConfigService.Get(KEY_TICKET_REGALO_VIGENCIA), out int vigRegalo) && vigRegalo > 0 ? vigRegalo : 0;
            _chkTicketPreview.Checked = EsVerdadero(_systemConfigService.Get(KEY_TICKET_PREVIEW));
            }
            var tkUnidadAux = _systemConfigService.Get("POS_TICKET_IMPRIMIR_UNIDAD_AUXILIAR");
            // Auxiliary unit, auxiliary quantity, IVA breakdown, logo, client and points all
            // default to printed when never stored. The unit price on this group's third pair is
            // the exception and stays off when missing.
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketImprimirUnidadAux.Checked = string.IsNullOrWhiteSpace(tkUnidadAux) || EsVerdadero(tkUnidadAux);
            var tkCantAux = _systemConfigService.Get("POS_TICKET_IMPRIMIR_CANTIDAD_AUXILIAR");
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketImprimirCantidadAux.Checked = string.IsNullOrWhiteSpace(tkCantAux) || EsVerdadero(tkCantAux);
            var tkPrecioUni = _systemConfigService.Get("POS_TICKET_IMPRIMIR_PRECIO_UNITARIO");
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketImprimirPrecioUnitario.Checked = EsVerdadero(tkPrecioUni);
            var tkDesglosaIva = _systemConfigService.Get("POS_TICKET_DESGLOSA_IVA");
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketDesglosaIva.Checked = string.IsNullOrWhiteSpace(tkDesglosaIva) || EsVerdadero(tkDesglosaIva);
            var tkLogo = _systemConfigService.Get("POS_TICKET_IMPRIMIR_LOGO");
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketImprimirLogo.Checked = string.IsNullOrWhiteSpace(tkLogo) || EsVerdadero(tkLogo);
            var tkCli = _systemConfigService.Get("POS_TICKET_IMPRIMIR_CLIENTE");
            if (Toca(Pestana.TicketsYFormatos)) _chkTicketImprimirCliente.Checked = string.IsNullOrWhiteSpace(tkCli) || EsVerdadero(tkCli);
            var tkPuntos = _systemConfigService.Get("POS_TICKET_IMPRIMIR_PUNTOS");
            if (Toca(Pestana.TicketsYFormatos))
            {
            // Applies the points default-on rule, followed by the remaining ticket flags as plain
            // tests.
            _chkTicketImprimirPuntos.Checked = string.IsNullOrWhiteSpace(tkPuntos) || EsVerdadero(tkPuntos);
            _chkTicketPuntosSaldos.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_PUNTOS_SALDOS"));
            _chkTicketAhorro.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_AHORRO"));
            // The stored identifier is trimmed and upper-cased before matching. Example: "clave"
            // gives 1, "CODIGO" gives 2, "NINGUNO" gives 3, and blank or any other text gives 0.
            _cmbTicketIdentificador.SelectedIndex = (_systemConfigService.Get("POS_TICKET_IDENTIFICADOR") ?? string.Empty).Trim().ToUpperInvariant() switch { "CLAVE" => 1, "CODIGO" => 2, "NINGUNO" => 3, _ => 0 };
            _chkTicketObsPartida.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_OBSERVACION_PARTIDA"));
            _chkTicketSeparaRenglones.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_SEPARA_RENGLONES"));
            // A missing minimum savings shows "0"; stored text is trimmed.
            _txtTicketAhorroMin.Text = (_systemConfigService.Get("POS_TICKET_AHORRO_MINIMO") ?? "0").Trim();
            _chkTicketImprimirEntrega.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_IMPRIMIR_ENTREGA"));
            _chkTicketImprimeAlmacen.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_IMPRIME_ALMACEN"));
            _chkOrdenSurtimiento.Checked = EsVerdadero(_systemConfigService.Get("POS_ORDEN_SURTIMIENTO"));
            _chkOrdenSurtimientoAuto.Checked = EsVerdadero(_systemConfigService.Get("POS_ORDEN_SURTIMIENTO_AL_GUARDAR"));
            // The two escape sequences are copied into the text boxes as stored.
            _txtEscapeInicial.Text = _systemConfigService.Get("DEV_ESCAPE_INICIAL");
            _txtEscapeFinal.Text = _systemConfigService.Get("DEV_ESCAPE_FINAL");
            _chkTicketCompacto.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_COMPACTO"));
            _chkTicketFolioBarras.Checked = EsVerdadero(_systemConfigService.Get("POS_TICKET_FOLIO_BARRAS"));
            }
            if (Toca(Pestana.TicketsYFormatos))
            {
            // Asking for printers at startup is a plain test, off when missing.
            _chkPreguntaImpresorasInicio.Checked = EsVerdadero(_systemConfigService.Get("POS_PREGUNTA_IMPRESORAS_AL_INICIAR"));
            }

            if (Toca(Pestana.CodigosConPeso))
            {
            // The weight barcode falls back to a total length of 13, a key length of 5 and 3
            // decimals.
            _spnCbPesoLongTotal.Value = ParseDecimalOrDefault(_configService.Get("CBPESO_LONG_TOTAL"), 13m);
            _spnCbPesoLongClave.Value = ParseDecimalOrDefault(_configService.Get("CBPESO_LONG_CLAVE"), 5m);
            var pesoPrefijos = _configService.Get("CBPESO_PREFIJOS");
            // A blank prefix list is replaced by a fixed default. The piece, amount and roll
            // prefixes below do the same, each with its own default.
            _txtCbPesoPrefijos.Text = string.IsNullOrWhiteSpace(pesoPrefijos) ? "25" : pesoPrefijos;
            _spnCbPesoDecimales.Value = ParseDecimalOrDefault(_configService.Get("CBPESO_DECIMALES"), 3m);
            var piezaPrefijos = _configService.Get("CBPIEZA_PREFIJOS");
            _txtCbPiezaPrefijos.Text = string.IsNullOrWhiteSpace(piezaPrefijos) ? "26" : piezaPrefijos;
            _spnCbPiezaDecimales.Value = ParseDecimalOrDefault(_configService.Get("CBPIEZA_DECIMALES"), 0m);
            _chkCbMontoHabilitado.Checked = EsVerdadero(_configService.Get("ART_CB_MONTO_HABILITADO"));
            var montoPrefijos = _configService.Get("CBMONTO_PREFIJOS");
            _txtCbMontoPrefijos.Text = string.IsNullOrWhiteSpace(montoPrefijos) ? "26" : montoPrefijos;
            _spnCbMontoDecimales.Value = ParseDecimalOrDefault(_configService.Get("CBMONTO_DECIMALES"), 2m);
            _chkCbMontoCeroEsPieza.Checked = EsVerdadero(_configService.Get("CBMONTO_CERO_ES_PIEZA"));
            // La clave del artículo en el código de barras incluye el prefijo.
            _chkCbClaveIncluyePrefijo.Checked = EsVerdadero(_configService.Get("CBCLAVE_INCLUYE_PREFIJO"));
            // Código de barras de ROLLO: prefijo bajo sus dos formatos (EAN-13 y Code128)
            // y el formato a etiquetar.
            _chkCbRolloHabilitado.Checked = EsVerdadero(_configService.Get("CBROLLO_HABILITADO"));
            var prefRolloC128 = _configService.Get("CBROLLO_PREFIJO_C128");
            _txtCbRolloPrefC128.Text = string.IsNullOrWhiteSpace(prefRolloC128) ? "RLL" : prefRolloC128;
            var prefRolloEan = _configService.Get("CBROLLO_PREFIJO_EAN");
            _txtCbRolloPrefEan.Text = string.IsNullOrWhiteSpace(prefRolloEan) ? "27" : prefRolloEan;
            // Only "EAN13", in any letter case, selects index 1; blank or any other text selects
            // 0.
            _cboCbRolloFormato.SelectedIndex = string.Equals(_configService.Get("CBROLLO_FORMATO"), "EAN13", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            // Rollos (cuarteo por metros): control de rollo, umbrales, tono y máximo de cortes.
            if (Toca(Pestana.Rollos))
            {
                // Roll control: the thresholds and the cut limit fall back to 0, and the flags are
                // plain tests.
                _chkRolloActivo.Checked = EsVerdadero(_configService.Get("INV_CONTROL_ROLLO"));
                _spnRolloUmbralRetazo.Value = ParseDecimalOrDefault(_configService.Get("INV_ROLLO_UMBRAL_RETAZO"), 0m);
                _spnRolloRemanenteUtil.Value = ParseDecimalOrDefault(_configService.Get("INV_ROLLO_REMANENTE_MINIMO"), 0m);
                _chkRolloExigeTono.Checked = EsVerdadero(_configService.Get("INV_ROLLO_EXIGE_TONO"));
                _chkRolloMulti.Checked = EsVerdadero(_configService.Get("INV_ROLLO_MULTI"));
                _spnRolloMaxCortes.Value = ParseDecimalOrDefault(_configService.Get("INV_ROLLO_MAX_CORTES"), 0m);
            }

            // Traspaso genérico: sus políticas.
            var traspasoGen = Inventario.TraspasoGenericoService.Opciones();
            if (Toca(Pestana.Rollos))
            {
                // The generic-transfer options come from TraspasoGenericoService.Opciones, which
                // is read on every load.
                _chkGenericoActivo.Checked = traspasoGen.Activo;
                _chkGenericoExigeCat.Checked = traspasoGen.ExigeCategoria;
                _chkGenericoRecorta.Checked = traspasoGen.RecortaADisponible;
                _spnGenericoMaxRen.Value = traspasoGen.MaxRenglones;
            }

            // Catálogos extendidos: familias anidadas, líneas y códigos alternos.
            if (Toca(Pestana.Catalogos)) _chkCatalogosExtendidos.Checked = Articulos.CatalogosExtendidosConfig.Activo;

            // Corte forzado de caja.
            if (Toca(Pestana.Caja)) _chkCajaObligarCorte2359.Checked = EsVerdadero(_configService.Get(KEY_CAJA_OBLIGAR_CORTE_2359));
            // Both the stored hour and today's date are read before the tab check.
            var horaCorteForzado = _configService.Get(KEY_CAJA_HORA_CORTE_FORZADO);
            var hoyCorteForzado = HorarioSistema.Ahora().Date;
            if (Toca(Pestana.Caja))
            {
                // The hour is parsed with InvariantCulture and added to today's date. Example:
                // "22:30" gives today at 22:30, while blank or unparsable text gives today at
                // 23:59.
                if (TimeSpan.TryParse(
                    horaCorteForzado,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out TimeSpan corteForzado))
                    _tedCajaHoraCorteForzado.EditValue = hoyCorteForzado + corteForzado;
                else
                    _tedCajaHoraCorteForzado.EditValue = hoyCorteForzado.AddHours(23).AddMinutes(59);
                // The cast truncates the decimal. Example: "7.9" gives 7, and a missing value
                // gives 5.
                _spnCajaAvisoCorteMinAntes.EditValue = (int)ParseDecimalOrDefault(_configService.Get(KEY_CAJA_AVISO_CORTE_MIN), 5m);
                // Opening the drawer after a sale and asking for a count at the cut default to
                // true. Enabling the register at zero is off when missing.
                _chkCajaAbrirCajonPostVenta.Checked = EsVerdaderoConDefault(_configService.Get(KEY_CAJA_ABRIR_CAJON_POSTVENTA), true);
                _chkCajaPideConteoCorte.Checked = EsVerdaderoConDefault(_configService.Get(KEY_CAJA_PIDE_CONTEO_CORTE), true);
                _chkCajaHabilitarEnCero.Checked = EsVerdadero(_configService.Get(KEY_CAJA_HABILITAR_EN_CERO));
                // Bloqueos del corte.
                _chkCorteImpideCotizaciones.Checked = EsVerdadero(_configService.Get("CORTE_IMPIDE_COTIZACIONES_PENDIENTES"));
                _chkCorteImpideFacturas.Checked = EsVerdadero(_configService.Get("CORTE_IMPIDE_FACTURAS_PENDIENTES"));
                _chkCorteImpideComandas.Checked = EsVerdadero(_configService.Get("CORTE_IMPIDE_COMANDAS_ABIERTAS"));
                // The maximum cut amount falls back to 0.
                _spnCorteMontoMaximo.EditValue = ParseDecimalOrDefault(_configService.Get("CORTE_MONTO_MAXIMO"), 0m);
                _chkCorteNoDesglosaImpuestos.Checked = EsVerdadero(_configService.Get("CORTE_NO_DESGLOSA_IMPUESTOS"));
                _chkCorteXOcultaImportes.Checked = EsVerdadero(_configService.Get("CORTE_X_OCULTA_IMPORTES"));
                _chkCorteMuestraComisionBancaria.Checked = EsVerdadero(_configService.Get("CORTE_MUESTRA_COMISION_BANCARIA"));
                // Retiros: permitir exceder + aviso por monto.
                _chkRetiroPermiteExceder.Checked = EsVerdadero(_configService.Get("RETIRO_PERMITE_EXCEDER"));
                // The withdrawal warning amount and the no-sell amount both fall back to 0.
                _spnRetiroAvisaMonto.EditValue = ParseDecimalOrDefault(_configService.Get("RETIRO_AVISA_MONTO_MAYOR"), 0m);
                _spnNoVenderMonto.EditValue = ParseDecimalOrDefault(_configService.Get("CAJA_NO_VENDER_MONTO_MAYOR"), 0m);
                // Traspaso de caja: aceptación y acción al cerrar se leen de la configuración global.
                bool traspEfe = Core.Cajas.TraspasoCajaReglas.LeerBool(
                    _configService.GetGlobal("TRASPASO_CAJA_REQUIERE_ACEPTACION"), true);
                // Both cash-transfer rules are read with GetGlobal. The closing action is kept as
                // the string that ToString gives for LeerAccionAlCerrar's result, and that string
                // becomes the radio group's EditValue.
                string traspAl = Core.Cajas.TraspasoCajaReglas.LeerAccionAlCerrar(
                    _configService.GetGlobal("TRASPASO_CAJA_PENDIENTES_AL_CERRAR")).ToString();
                _chkTraspasoRequiereAceptacion.Checked = traspEfe;
                _rgTraspasoAlCerrar.EditValue = traspAl;
                // The loaded acceptance rule and closing action are stored in fields right after
                // their controls are set, as the values to compare against later.
                _traspasoAceptacionCargada = traspEfe;
                _traspasoAccionCargada = traspAl;
                // Unlike the two rules above, the zero-balance requirement is read with Get and
                // defaults to false.
                _chkTraspasoCierreSaldoCero.Checked = Core.Cajas.TraspasoCajaReglas.LeerBool(
                    _configService.Get("TRASPASO_CAJA_CIERRE_EXIGE_SALDO_CERO"), false);
            }

            // Compras — defaults alineados con el comportamiento real del sistema.
            if (Toca(Pestana.Compras))
            {
                // Purchase defaults: allowing no supplier and discount-includes-tax default to
                // true, and the other four default to false.
                _chkComprasSoloArtProveedor.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_SOLO_ARTICULOS_PROVEEDOR), false);
                _chkComprasExigirProveedor.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_EXIGIR_PROVEEDOR), false);
                _chkComprasPermitirSinProveedor.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_PERMITIR_SIN_PROVEEDOR), true);
                _chkComprasCostoIncluyeImpuesto.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_COSTO_INCLUYE_IMPUESTO), false);
                _chkComprasDescuentoIncluyeImpuesto.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_DESCUENTO_INCLUYE_IMPUESTO), true);
                _chkComprasPredominaImpuestosXml.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_PREDOMINA_IMPUESTOS_XML), false);
            }
            if (Toca(Pestana.Caja))
            {
                // These purchase and cash keys are filled together with the Caja tab, not the
                // Compras tab.
                _chkComprasDescuentaCaja.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_DESCUENTA_CAJA), false);
                _chkComprasExigeReferencia.Checked = EsVerdaderoConDefault(_configService.Get(KEY_COMPRAS_EXIGE_REFERENCIA), false);
                _txtOcFirmas.Text = _configService.Get("COMPRAS_OC_FIRMAS") ?? string.Empty;
                _chkComprasBonificacion.Checked = Compras.BonificacionCompraConfig.Activa;
                _chkCorteDesglosaRepartidor.Checked = EsVerdaderoConDefault(_configService.Get("CORTE_DESGLOSA_REPARTIDOR"), false);
                // Libro único de caja. Por defecto apagado.
                _chkCajaLibroUnico.Checked = EsVerdaderoConDefault(_configService.Get("CAJA_LIBRO_UNICO"), false);
                _chkCajaAlertaDiferencia.Checked = EsVerdaderoConDefault(_configService.Get(KEY_CAJA_ALERTA_DIFERENCIA), true);
                // The difference-alert threshold falls back to 2 percent.
                _spnCajaUmbralDiferenciaPct.Value = ParseDecimalOrDefault(_configService.Get(KEY_CAJA_UMBRAL_DIFERENCIA_PCT), 2m);
                _chkCajaRetiroProgramado.Checked = EsVerdadero(_configService.Get(KEY_CAJA_RETIRO_PROGRAMADO_HABILITADO));
            }
            // Hora y monto del retiro programado.
            var horaRetiroProg = _configService.Get(KEY_CAJA_RETIRO_PROGRAMADO_HORA);
            if (Toca(Pestana.Caja))
            {
                // Same pattern as the forced cut: the parsed hour is placed on today's date, and
                // the default is today at 14:00.
                if (TimeSpan.TryParse(horaRetiroProg, System.Globalization.CultureInfo.InvariantCulture, out TimeSpan retiroProg))
                    _tedCajaRetiroProgramadoHora.EditValue = HorarioSistema.Ahora().Date + retiroProg;
                else
                    _tedCajaRetiroProgramadoHora.EditValue = HorarioSistema.Ahora().Date.AddHours(14); // 2:00 p. m. default
                // The scheduled withdrawal amount falls back to 0.
                _spnCajaRetiroProgramadoMonto.Value = ParseDecimalOrDefault(_configService.Get(KEY_CAJA_RETIRO_PROGRAMADO_MONTO), 0m);
            }
            // Restaurante.
            if (Toca(Pestana.Restaurante))
            {
                // Among the restaurant flags, price on button, asking for persons, notes and line
                // functions default to true; every other flag is off when missing.
                _chkRestFiltrarPlatillos.Checked = EsVerdadero(_configService.Get(KEY_REST_FILTRAR_PLATILLOS));
                _chkRestMostrarPrecioBoton.Checked = EsVerdaderoConDefault(_configService.Get(KEY_REST_MOSTRAR_PRECIO_BOTON), true);
                _chkRestPedirPersonas.Checked = EsVerdaderoConDefault(_configService.Get(KEY_REST_PEDIR_PERSONAS), true);
                _chkRestPedirNotas.Checked = EsVerdaderoConDefault(_configService.Get(KEY_REST_PEDIR_NOTAS), true);
                _chkRestPartidaFunciones.Checked = EsVerdaderoConDefault(_configService.Get(KEY_REST_PARTIDA_FUNCIONES), true);
                _chkRestPedirCantidad.Checked = EsVerdadero(_configService.Get(KEY_REST_PEDIR_CANTIDAD));
                _chkRestComidaRapida.Checked = EsVerdadero(_configService.Get(KEY_REST_COMIDA_RAPIDA));
                _chkRestImprimirCuentaAuto.Checked = EsVerdadero(_configService.Get(KEY_REST_IMPRIMIR_CUENTA_AUTO));
                _chkRestImprimirPuntosCobro.Checked = EsVerdadero(_configService.Get(KEY_REST_IMPRIMIR_PUNTOS_COBRO));
                _chkRestPagosEnCaja.Checked = EsVerdadero(_configService.Get(KEY_REST_PAGOS_EN_CAJA));
                _chkRestPagosCobroDirecto.Checked = EsVerdadero(_configService.Get(KEY_REST_PAGOS_COBRO_DIRECTO));
                _chkRestCobroTiempo.Checked = EsVerdadero(_configService.Get(KEY_REST_COBRO_TIEMPO));
                _chkRestSurtidoAuto.Checked = EsVerdadero(_configService.Get(KEY_REST_SURTIDO_AUTO));
                _chkRestCuentaCajero.Checked = EsVerdadero(_configService.Get(KEY_REST_CUENTA_CAJERO));
                _chkRestCuentaTiempo.Checked = EsVerdadero(_configService.Get(KEY_REST_CUENTA_TIEMPO));
                _chkRestCuentaCancelados.Checked = EsVerdadero(_configService.Get(KEY_REST_CUENTA_CANCELADOS));
                _chkRestCuentaOrdenCat.Checked = EsVerdadero(_configService.Get(KEY_REST_CUENTA_ORDEN_CAT));
                _chkRestKitUnRenglon.Checked = EsVerdadero(_configService.Get(KEY_REST_KIT_UN_RENGLON));
                _chkRestOcultaModif.Checked = EsVerdadero(_configService.Get(KEY_REST_OCULTA_MODIFICADORES));
                // Key-per-account is read by ClavePorCuenta.Leer rather than EsVerdadero.
                _chkRestClavePorCuenta.Checked = Core.Restaurante.ClavePorCuenta.Leer(_configService.Get(KEY_REST_CLAVE_POR_CUENTA));
                // A null value becomes "", is trimmed and is parsed as an integer, and any failure
                // shows 0. Example: " 45 " gives 45, and null gives 0.
                _spnRestSegInactividad.EditValue = int.TryParse((_configService.Get(KEY_REST_SEGUNDOS_INACTIVIDAD) ?? "").Trim(), out int segIna) ? segIna : 0;
                // The screen-saver minutes come from ProtectorPantallaRestaurante.LeerMinutos.
                _spnRestProtectorMin.EditValue = Core.Restaurante.ProtectorPantallaRestaurante.LeerMinutos(_configService.Get("REST_PROTECTOR_MINUTOS"));
                _chkRestClaveNumerica.Checked = EsVerdadero(_configService.Get(KEY_REST_CLAVE_NUMERICA));
                // Cuadrícula de grupos: cada POS la capta a la medida de su pantalla.
                _cboRestTamanoTarjetas.SelectedIndex = (int)Core.Restaurante.RepartoPantallaComanda.LeerTamano(_configService.Get("REST_TAMANO_TARJETAS"));
                // The restaurant and kiosk grouping combos share one reader, and their indices are
                // the enum's numeric values, so both combos must list the groupings in the same
                // order.
                _cboRestAgrupadorInicial.SelectedIndex = (int)Core.Restaurante.CuadriculaGruposComanda.LeerAgrupador(_configService.Get("REST_AGRUPADOR_INICIAL"));
                _cboKioskoAgrupador.SelectedIndex = (int)Core.Restaurante.CuadriculaGruposComanda.LeerAgrupador(_configService.Get("KIOSKO_AGRUPADOR"));
                // Columns and rows go through the same LeerCantidad reader.
                _spnRestGruposColumnas.EditValue = Core.Restaurante.CuadriculaGruposComanda.LeerCantidad(_configService.Get("REST_GRUPOS_COLUMNAS"));
                _spnRestGruposFilas.EditValue = Core.Restaurante.CuadriculaGruposComanda.LeerCantidad(_configService.Get("REST_GRUPOS_FILAS"));
                _cboRestGruposAjuste.SelectedIndex = (int)Core.Restaurante.CuadriculaGruposComanda.LeerAjuste(_configService.Get("REST_GRUPOS_AJUSTE"));
            }
            // Plataformas de reparto.
            if (Toca(Pestana.PlataformasReparto))
            {
                // Platform orders are a plain test. The estimated-commission flag has its own
                // reader on VentaPlataforma.
                _chkRestRecibeOrdenesPlat.Checked = EsVerdadero(_configService.Get(KEY_REST_RECIBE_ORDENES_PLAT));
                _chkRptPlatComisionEstimada.Checked = Core.Plataformas.VentaPlataforma.MostrarComisionEstimada(_configService.Get(KEY_RPT_PLAT_COMISION_ESTIM));
            }
            if (Toca(Pestana.Restaurante))
            {
                // Runs after the inactivity spinner was set in the earlier restaurant block, so
                // the warning is computed from the loaded seconds.
                ActualizarAvisoInactividad();
                // Cover article and unattended minutes use the same null-to-empty, trim and
                // int.TryParse pattern, with 0 on failure.
                _spnRestCoverArticulo.EditValue = int.TryParse((_configService.Get(KEY_REST_COVER_ARTICULO) ?? "").Trim(), out int covArt) ? covArt : 0;
                _spnRestMinDesatendida.EditValue = int.TryParse((_configService.Get(KEY_REST_MIN_DESATENDIDA) ?? "").Trim(), out int minDes) ? minDes : 0;
                // The restaurant IVA rate falls back to 0, unlike the sale screen's fallback of
                // 16.
                _spnRestTasaIva.Value = ParseDecimalOrDefault(_configService.Get(KEY_REST_TASA_IVA), 0m);
            }
            var leyCuenta = _configService.Get(KEY_REST_LEYENDA_CUENTA);
            if (Toca(Pestana.Restaurante))
            {
                // A blank legend is replaced by a fixed default text.
                _txtRestLeyendaCuenta.Text = string.IsNullOrWhiteSpace(leyCuenta) ? "*** CUENTA — NO ES UN COMPROBANTE FISCAL ***" : leyCuenta;
                // CargarOpcionesRestaurante runs last within the restaurant tab.
                CargarOpcionesRestaurante();
            }
            // The laundry tab is filled entirely by CargarLavanderia.
            if (Toca(Pestana.Lavanderia)) CargarLavanderia();

            // Terminales bancarias — configuración de NetPay.
            Bancario.TerminalConfig ntp = Bancario.TerminalConfig.Cargar();
            // The first terminal configuration is loaded by TerminalConfig.Cargar on every run and
            // copied into its controls field by field.
            if (Toca(Pestana.Terminales))
            {
                _chkNetpayHab.Checked = ntp.Habilitada;
                _txtNetpayUrl.Text = ntp.BaseUrl;
                _txtNetpayStore.Text = ntp.StoreId;
                _txtNetpaySerial.Text = ntp.SerialNumber;
                _txtNetpayCallback.Text = ntp.CallbackUrl;
                _txtNetpayUser.Text = ntp.OauthUser;
                _txtNetpayPass.Text = ntp.OauthPass;
                _spnNetpayTimeout.Value = ntp.TimeoutSeg;
                _chkNetpaySandbox.Checked = ntp.Sandbox;
                _chkNetpayCopiaNegocio.Checked = ntp.CopiaNegocio;
                _chkNetpayComprobantePropio.Checked = ntp.ComprobanteEnImpresora;
                // Con el comprobante de NetPay apagado no hay nada que esconder: la casilla se
                // desactiva en vez de quedar prendida en silencio.
                _chkNetpayCopiaNegocio.Enabled = ntp.ComprobanteEnImpresora;
                // Meses sin intereses.
                MesesNetpayAlForm(ntp.MesesSinIntereses);
                // The tip-cap spinner is enabled only when sending tips is on, judged from the
                // loaded config rather than from the checkbox.
                _chkNetpayPropina.Checked = ntp.MandarPropina;
                _spnNetpayPropinaTope.Value = ntp.TopePropinaPct;
                _spnNetpayPropinaTope.Enabled = ntp.MandarPropina;
                _txtNetpayAuth.Text = ntp.AuthString;
                _txtNetpayCbSecret.Text = ntp.CallbackSecret;
                _txtNetpayOAuthPath.Text = ntp.OAuthPath;
                _txtNetpaySalePath.Text = ntp.SalePath;
                _txtNetpayCancelPath.Text = ntp.CancelPath;
                _txtNetpayReprintPath.Text = ntp.ReprintPath;
                // The wake delay is clamped into the range 0 to 60. Example: 90 shows 60, and -3
                // shows 0.
                _spnNetpayWake.Value = Math.Max(0, Math.Min(60, ntp.WakeDelaySeg));
                _txtNetpayDevApiKey.Text = ntp.DevolucionApiKey;
                _txtNetpayDevUrlTicket.Text = ntp.DevolucionUrlTicket;
                _txtNetpayDevUrl.Text = ntp.DevolucionUrl;
                // Lo cargado de NetPay, para comparar al guardar.
                RecordarCargado(ParesNetPay());

                // Secretos tal como se cargaron: si no cambian, Guardar no los vuelve a cifrar.
                _secretoCargadoEnClaro["NETPAY_OAUTH_PASS"] = _txtNetpayPass.Text.Trim();
                // This entry is taken from TerminalConfigDesdeForm, which is rebuilt from the
                // controls just filled, so the baseline is in the same form as a value built at
                // save time. The other two entries are the trimmed text boxes.
                _secretoCargadoEnClaro["NETPAY_AUTH_STRING"] = TerminalConfigDesdeForm().AuthString;
                _secretoCargadoEnClaro["NETPAY_CALLBACK_SECRET"] = _txtNetpayCbSecret.Text.Trim();
            }

            // ----- Mercado Pago Point -----
            Bancario.MercadoPagoPointConfig mp = Bancario.MercadoPagoPointConfig.Cargar();
            if (Toca(Pestana.Terminales))
            {
                // The second terminal configuration is copied the same way, field by field.
                _chkMpHab.Checked = mp.Habilitada;
                _txtMpToken.Text = mp.AccessToken;
                _txtMpTerminal.Text = mp.TerminalId;
                _txtMpStore.Text = mp.StoreId;
                _txtMpPos.Text = mp.PosId;
                _spnMpTimeout.Value = mp.TimeoutSeg;
                _chkMpImprimeTerminal.Checked = mp.ImprimeEnTerminal;
                // The active provider becomes the combo index: the two named providers map to 1
                // and 2 in the order of the switch, and any other value maps to 0.
                _cmbTermProveedor.SelectedIndex = Bancario.TerminalFactory.ProveedorActivo() switch
                    {
                        Bancario.TerminalProveedor.NetPay => 1,
                        Bancario.TerminalProveedor.MercadoPago => 2,
                        _ => 0
                    };
            }

            // Híbrido Local/Azure
            if (Toca(Pestana.Hibrido)) _chkHibActivo.Checked = AppConfig.GetGeneral("HIBRIDO_ACTIVO", "0") == "1";
            // La cadena local se muestra desarmada; si no se puede interpretar, se deja
            // visible tal cual.
            var locCS = IxriZo.Helpers.SecretProtector.Unprotect(AppConfig.GetGeneral("HIBRIDO_LOCAL_CS", string.Empty)).Trim();
            // The local connection string is unprotected and trimmed on every load, before the tab
            // check.
            if (Toca(Pestana.Hibrido))
            {
            // When the string is blank, the server box shows HIBRIDO_LOCAL_SERVIDOR instead, and
            // the database, user and password fields are not touched.
            if (!string.IsNullOrWhiteSpace(locCS))
            {
                try
                {
                    // SqlConnectionStringBuilder throws on malformed text. The catch then shows
                    // the raw string in the server box, and the database, user and password fields
                    // keep what they had.
                    var lb = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(locCS);
                    _txtHibServidor.Text = lb.DataSource;
                    _txtHibBd.Text = lb.InitialCatalog;
                    _chkHibWinAuth.Checked = lb.IntegratedSecurity;
                    _txtHibUsuario.Text = lb.UserID;
                    _txtHibPassword.Text = lb.Password;
                }
                catch { _txtHibServidor.Text = locCS; /* cadena rara: mostrarla para que el usuario la vea/corrija */ }
            }
            else _txtHibServidor.Text = AppConfig.GetGeneral("HIBRIDO_LOCAL_SERVIDOR", string.Empty);
            // The username and password can be edited only without integrated security. This reads
            // the checkbox whichever path set it.
            _txtHibUsuario.Enabled = !_chkHibWinAuth.Checked;
            _txtHibPassword.Enabled = !_chkHibWinAuth.Checked;
            // Sync settings come from ConfigCaja with string defaults. The remote connection is
            // unprotected and trimmed like the local one.
            _chkSyncActivo.Checked = ConfigCaja.Get("SYNC_TIENDA_ACTIVO", "0") == "1";
            _txtSyncRemoto.Text = IxriZo.Helpers.SecretProtector.Unprotect(AppConfig.GetGeneral("SYNC_REMOTO_CS", string.Empty)).Trim();
            // The interval and batch size fall back to 60 and 5000.
            _spnSyncIntervalo.Value = ParseDecimalOrDefault(ConfigCaja.Get("SYNC_INTERVALO_SEG", "60"), 60m);
            _spnSyncLote.Value = ParseDecimalOrDefault(ConfigCaja.Get("SYNC_LOTE", "5000"), 5000m);
            // RecordarCargado(ParesSync()) runs after every hybrid and sync control in this block
            // has its value.
            RecordarCargado(ParesSync());
            }

            // Dispositivos
            if (Toca(Pestana.Dispositivos))
            {
            // Each serial-device definition reads keys built as "DEV_", its DeviceCode, "_" and a
            // suffix. Example: code X reads DEV_X_HABILITADO and DEV_X_PUERTO_COM.
            foreach (var def in _serialDevices.Values)
            {
                var prefix = "DEV_" + def.DeviceCode + "_";
                // The optional controls are null-checked one by one. ToggleOpos, OposNombre and
                // OposProgId are used without a check, so every definition must supply them.
                if (def.Habilitado != null) { def.Habilitado.Checked = EsVerdadero(_configService.Get(prefix + "HABILITADO")); }
                if (def.Puerto != null) { def.Puerto.Text = _configService.Get(prefix + "PUERTO_COM"); }
                // When ValorONull gives null, each field shows its fixed text default.
                // ParametroExtra uses the definition's own ExtraKey and ExtraDefaultValue.
                if (def.BaudRate != null) { def.BaudRate.Text = ValorONull(_configService.Get(prefix + "BAUD"))?.ToString() ?? "9600"; }
                if (def.Paridad != null) { def.Paridad.Text = ValorONull(_configService.Get(prefix + "PARIDAD"))?.ToString() ?? "None"; }
                if (def.BitsDatos != null) { def.BitsDatos.Text = ValorONull(_configService.Get(prefix + "BITS_DATOS"))?.ToString() ?? "8"; }
                if (def.BitsParo != null) { def.BitsParo.Text = ValorONull(_configService.Get(prefix + "BITS_PARO"))?.ToString() ?? "One"; }
                if (def.Handshake != null) { def.Handshake.Text = ValorONull(_configService.Get(prefix + "HANDSHAKE"))?.ToString() ?? "None"; }
                // Both timeouts fall back to 1000.
                if (def.TimeoutLectura != null) { def.TimeoutLectura.Value = ParseDecimalOrDefault(_configService.Get(prefix + "TIMEOUT_LECTURA"), 1000m); }
                if (def.TimeoutEscritura != null) { def.TimeoutEscritura.Value = ParseDecimalOrDefault(_configService.Get(prefix + "TIMEOUT_ESCRITURA"), 1000m); }
                if (def.ParametroExtra != null) { def.ParametroExtra.Text = ValorONull(_configService.Get(prefix + def.ExtraKey))?.ToString() ?? def.ExtraDefaultValue; }
                // OPOS mode is on only when MODO equals "OPOS" in any letter case.
                def.ToggleOpos.IsOn = string.Equals(_configService.Get(prefix + "MODO"), "OPOS", StringComparison.OrdinalIgnoreCase);
                def.OposNombre.Text = _configService.Get(prefix + "OPOS_NOMBRE");
                def.OposProgId.Text = _configService.Get(prefix + "OPOS_PROGID");
            }

            // The display mode is index 1 only for "PANTALLA" in any letter case, and 0 otherwise.
            if (_cmbVisorTipo != null) { _cmbVisorTipo.SelectedIndex = string.Equals(_configService.Get("DEV_VISOR_MODO"), "PANTALLA", StringComparison.OrdinalIgnoreCase) ? 1 : 0; }
            if (_spnVisorMonitor != null) { _spnVisorMonitor.Value = ParseDecimalOrDefault(_configService.Get("DEV_VISOR_MONITOR"), 0); }
            if (_txtVisorImagen != null) { _txtVisorImagen.Text = _configService.Get("DEV_VISOR_IMAGEN"); }
            _spnVisorImagenSegundos.EditValue = LeerEnteroInvariante(_configService.Get("DEV_VISOR_IMAGEN_SEGUNDOS"));
            if (_txtVisorTitulo != null) { _txtVisorTitulo.Text = _configService.Get("DEV_VISOR_TITULO"); }
            if (_spnVisorColumnas != null) { _spnVisorColumnas.Value = ParseDecimalOrDefault(_configService.Get("DEV_VISOR_COLUMNAS"), 0); }
            if (_txtVisorReposo1 != null) { _txtVisorReposo1.Text = _configService.Get("DEV_VISOR_REPOSO1"); }
            if (_txtVisorReposo2 != null) { _txtVisorReposo2.Text = _configService.Get("DEV_VISOR_REPOSO2"); }
            // The drawer method "COM", in any letter case, shows "Puerto COM"; anything else shows
            // the ticket-printer text.
            if (_cmbCajonMetodo != null) { _cmbCajonMetodo.Text = string.Equals(_configService.Get("DEV_CAJON_METODO"), "COM", StringComparison.OrdinalIgnoreCase) ? "Puerto COM" : "Impresora de ticket"; }
            if (_cmbCajonTipoComando != null)
            {
                // The suppress flag is raised only while the combo text is set from storage and is
                // lowered right after, so code that checks it during that assignment can tell
                // loading from a user choice. The scale model below repeats the pattern.
                _suppressCajonPrefill = true;
                var cajonTipo = _configService.Get("DEV_CAJON_TIPO_COMANDO");
                _cmbCajonTipoComando.Text = string.IsNullOrWhiteSpace(cajonTipo) ? "ESC/POS" : cajonTipo;
                _suppressCajonPrefill = false;
            }
            if (_cmbBasculaModelo != null)
            {
                // Modelo antes que puerto/visor: elegirlo rellena esos campos y
                // no pisa el valor guardado.
                _suppressBasculaModelo = true;
                var modelo = _configService.Get("DEV_BASCULA_MODELO");
                // A blank model shows "Personalizado".
                _cmbBasculaModelo.Text = string.IsNullOrWhiteSpace(modelo) ? "Personalizado" : modelo;
                _suppressBasculaModelo = false;
            }
            // The fingerprint key is read with GetGlobal.
            if (_txtHuellaKey != null) { _txtHuellaKey.Text = _configService.GetGlobal("HUELLA_KEY"); }
            }

            // ===== Pestaña Inteligencia Artificial =====
            if (_cargaInicial && _txtIaApiKey != null)
            {
                // This section and the next two run only when _cargaInicial is true and their
                // first control is not null. The AI settings come from a static config class, and
                // the confidence is cast to decimal for the spinner.
                _txtIaApiKey.Text = Config.ZaltanexConfig.ClaudeApiKey;
                _chkIaActiva.Checked = Config.ZaltanexConfig.IAActiva;
                _txtIaModelo.Text = Config.ZaltanexConfig.ClaudeModelo;
                _spnIaConfianza.Value = (decimal)Config.ZaltanexConfig.IAConfianzaMinima;
                // RecordarCargado(ParesIA()) runs after all four controls are set. The key's
                // loaded text is then kept as its secret baseline.
                RecordarCargado(ParesIA());
                _secretoCargadoEnClaro["Claude_ApiKey"] = _txtIaApiKey.Text;
            }

            // ----- Banxico SIE: token del tipo de cambio FIX -----
            if (_cargaInicial && _txtBanxicoToken != null)
            {
                try
                {
                    // LeerToken returns a state and the token together. The token is shown and
                    // kept as the baseline even when the state is Ilegible; that state only adds a
                    // warning label in the alert color.
                    var (est, tk) = Cobranza.BanxicoTipoCambioService.LeerToken();
                    _txtBanxicoToken.Text = tk;
                    _secretoCargadoEnClaro["BANXICO_SIE_TOKEN"] = tk;
                    if (est == Cobranza.BanxicoTipoCambioService.EstadoToken.Ilegible)
                    {
                        _lblBanxicoEstado.Text = "Capturado en otra caja sin llave de despliegue: esta computadora no puede leerlo.";
                        _lblBanxicoEstado.Appearance.ForeColor = Helpers.ColorSemantico.Alerta;
                    }
                }
                catch (Exception ex) { Helpers.AppLogger.Debug("[FrmConfigurarSistema] Banxico load: " + ex.Message); }
            }

            // ----- EMIDA (recargas / servicios) -----
            if (_cargaInicial && _txtEmidaEndpoint != null)
            {
                try
                {
                    // The options are built from config inside a try, so a failure is logged at
                    // debug level and leaves any controls not yet reached unfilled.
                    var emidaOpts = Recargas.RecargaService.BuildDefaultOptionsFromConfig();
                    _txtEmidaEndpoint.Text = emidaOpts.Endpoint;
                    _txtEmidaTerminalId.Text = emidaOpts.TerminalId;
                    _txtEmidaClerkId.Text = emidaOpts.ClerkId;
                    _txtEmidaMerchantId.Text = emidaOpts.MerchantId;
                    _spnEmidaTimeout.Value = emidaOpts.TimeoutSeconds;
                    // Optional controls are null-checked, while the timeout, retry and delay
                    // spinners are assigned directly.
                    if (_spnEmidaTimeoutServicio != null) _spnEmidaTimeoutServicio.Value = emidaOpts.TimeoutServicioSeconds;
                    _spnEmidaRetry.Value = emidaOpts.RetryCount;
                    _spnEmidaRetryDelay.Value = emidaOpts.RetryDelayMs;
                    if (_chkEmidaHabilitado != null) _chkEmidaHabilitado.Checked = emidaOpts.Habilitado;
                    // Siguiente Invoice del PDV (cada terminal lleva su contador)
                    if (_spnEmidaInvoice != null)
                    {
                        // Se muestra el siguiente folio y se guarda el valor mostrado, para que
                        // Guardar sepa si el usuario tocó el campo.
                        int siguiente = 0;
                        // The next invoice is read only when a terminal ID is configured. A
                        // failure from InvoiceManager logs a warning and leaves it at 0.
                        if (!string.IsNullOrWhiteSpace(emidaOpts.TerminalId))
                        {
                            try { siguiente = new Recargas.InvoiceManager(emidaOpts.TerminalId).Siguiente(); }
                            catch (Exception exInv) { Helpers.AppLogger.Warn("[FrmConfigurarSistema] no se pudo leer el contador de folios de Emida: " + exInv.Message); }
                        }
                        // The value is clamped into 0 to 999999999 before display, and the
                        // baseline is the displayed number after clamping. Example: a counter of
                        // 1200 shows 1200 with a baseline of 1200.
                        _spnEmidaInvoice.Value = Math.Min(999999999, Math.Max(0, siguiente));
                        _emidaInvoiceBaseline = (int)_spnEmidaInvoice.Value;
                    }
                    if (_chkEmidaIgnoreSsl != null) _chkEmidaIgnoreSsl.Checked = emidaOpts.IgnoreSslErrors;
                    if (_spnEmidaComisionRecarga != null) _spnEmidaComisionRecarga.Value = emidaOpts.ComisionRecarga;
                    if (_spnEmidaComisionServicio != null) _spnEmidaComisionServicio.Value = emidaOpts.ComisionServicio;
                    if (_spnEmidaComisionOtro != null) _spnEmidaComisionOtro.Value = emidaOpts.ComisionOtro;
                    // The lookup interval is clamped to 3 through 120 and the attempts to 1
                    // through 30. Example: an interval of 0 shows 3, and 50 attempts show 30.
                    if (_spnEmidaLookupIntervalo != null) _spnEmidaLookupIntervalo.Value = Math.Min(120, Math.Max(3, emidaOpts.LookupIntervalSeconds));
                    if (_spnEmidaLookupIntentos != null) _spnEmidaLookupIntentos.Value = Math.Min(30, Math.Max(1, emidaOpts.LookupMaxAttempts));
                    if (_txtEmidaSiteId != null) _txtEmidaSiteId.Text = emidaOpts.SiteId ?? string.Empty;
                    if (_txtEmidaMarca != null) _txtEmidaMarca.Text = emidaOpts.Marca ?? string.Empty;
                    if (_txtEmidaChatWidget != null) _txtEmidaChatWidget.Text = emidaOpts.ChatWidget ?? string.Empty;
                    // The match is exact and case-sensitive: "INV" gives 1, "NINV" gives 2, and
                    // anything else, including blank or lowercase text, gives 0.
                    if (_cmbEmidaTipoFactura != null)
                        _cmbEmidaTipoFactura.SelectedIndex = emidaOpts.TipoFacturaDepositos switch { "INV" => 1, "NINV" => 2, _ => 0 };
                    if (_chkEmidaMostrarSaldo != null) _chkEmidaMostrarSaldo.Checked = emidaOpts.MostrarSaldoPOS;
                    if (_chkEmidaOmiteMensaje != null) _chkEmidaOmiteMensaje.Checked = emidaOpts.OmiteMensajeProveedor;
                    // Lo cargado de EMIDA, para comparar al guardar.
                    RecordarCargado(ParesEmida());
                    // Mismo baseline que NetPay: sin esto Guardar re-cifraba los identificadores
                    // aunque el usuario no los tocara.
                    _secretoCargadoEnClaro["EmidaTerminalId"] = emidaOpts.TerminalId ?? string.Empty;
                    // Null identifiers are stored as empty strings in the baseline, the same as
                    // the terminal ID above.
                    _secretoCargadoEnClaro["EmidaClerkId"] = emidaOpts.ClerkId ?? string.Empty;
                    _secretoCargadoEnClaro["EmidaMerchantId"] = emidaOpts.MerchantId ?? string.Empty;
                }
                catch (Exception ex) { Helpers.AppLogger.Debug("[FrmConfigurarSistema] EMIDA load: " + ex.Message); }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema
    {
        /// <summary>
        /// El inverso de <see cref="CargarConfiguracion"/>: captura, para guardarlo con «Aplicar a», lo que
        /// cada pestaña construida cargó, con los mismos textos que leen quienes usan cada clave. Solo
        /// se usa dentro de <see cref="GuardarConfiguracion"/>.
        /// </summary>
        private void CapturarPestanas()
        {
            // Checkboxes are always stored as the uppercase texts "TRUE" or "FALSE", never as 1/0,
            // except where a block writes its own text.
            void B(string clave, CheckEdit c) => Capturar(clave, c.Checked ? "TRUE" : "FALSE");
            // A null Text becomes empty and surrounding spaces are dropped, so "  ABC " is stored
            // as "ABC".
            void T(string clave, BaseEdit e) => Capturar(clave, (e.Text ?? string.Empty).Trim());
            // Invariant culture keeps the dot as the decimal mark, so 12.5 is stored as "12.5"
            // even on a machine set to use a decimal comma. A decimal keeps its scale, so 0.50m
            // gives "0.50".
            void N(string clave, decimal v) => Capturar(clave, v.ToString(CultureInfo.InvariantCulture));
            // E passes a raw EditValue through FormatoInv with 0m as its fallback, instead of
            // reading a typed Value property.
            void E(string clave, object? v) => Capturar(clave, FormatoInv(v, 0m));
            void I(string clave, object? v) => N(clave, (int)decimal.Parse(FormatoInv(v, 0m), CultureInfo.InvariantCulture));
            // Only a DateTime EditValue yields text: 18:05:30 becomes "18:05". Null or any other
            // type stores an empty string.
            string Hora(object? v) => v is DateTime d ? d.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty;

            // Keys are taken from KEY_ constants or from the Clave members of the classes that
            // read them, so reader and writer share the same text.
            if (Toca(Pestana.PuntoVenta))
            {
                B("POS_CAJA_POR_CAJERO", _chkPosCajaPorCajero);
                // Lookups store ObtenerTexto of their EditValue rather than the displayed text.
                Capturar(KEY_POS_FORMA_PAGO_DEFAULT, ObtenerTexto(_lkpFormaPagoDefault.EditValue));
                Capturar("POS_VENDEDOR_DEFAULT", ObtenerTexto(_lkpPosVendedorDefault.EditValue));
                B("POS_EXIGE_VENDEDOR", _chkPosExigeVendedor);
                B("POS_CONSERVA_VENDEDOR_ORIGEN", _chkPosConservaVendedorOrigen);
                B(KEY_POS_SOLICITAR_CLIENTE_EN_VENTAS, _chkPosSolicitarCliente);
                B(KEY_POS_SOLICITAR_CANTIDAD, _chkPosSolicitarCantidad);
                B(KEY_POS_UNA_FILA_POR_PARTIDA, _chkPosUnaFilaPorPartida);
                B(KEY_POS_SOLICITAR_PRECIO, _chkPosSolicitarPrecio);
                B(Core.Ventas.CapturaPartidaFranja.ClaveModo, _chkPosCapturaEnFranja);
                B(Core.Ventas.CapturaPartidaFranja.ClaveMuestraExistencia, _chkPosMuestraExistenciaCaptura);
                B("POS_KITS_HABILITADO", _chkPosKitsHabilitados);
                B("POS_PROHIBE_PRECIO_CERO", _chkPosProhibePrecioCero);
                // Casting to int before N drops the decimal scale: a spin value of 15.00m is
                // stored as "15" instead of "15.00".
                N(IxriZo.Security.BloqueoInactividad.Clave, (int)_spnSesionInactividad.Value);
                N(Articulos.FrescuraCatalogoConfig.Clave, (int)_spnCatalogoSondeo.Value);
                B(KEY_POS_PRECIO_COMO_DESCUENTO, _chkPosPrecioComoDescuento);
                B(KEY_POS_USAR_IVA, _chkPosUsarIva);
                B(KEY_POS_USAR_IEPS, _chkPosUsarIeps);
                // The IEPS regime is a single text key: checked stores CONTRIBUYENTE, unchecked
                // REVENDEDOR.
                Capturar(Core.Fiscal.IepsReporte.ClaveConfigRegimen, _chkIepsContribuyente.Checked ? "CONTRIBUYENTE" : "REVENDEDOR");
                B(KEY_POS_REDONDEO_PRECIO, _chkPosRedondeoPrecio);
                // No int cast here, so the rounding step keeps its fraction and scale, for example
                // "0.50".
                N(KEY_POS_REDONDEO_PASO, _spnPosRedondeoPaso.Value);
                B(KEY_POS_IMPUESTOS, _chkPosImpuestos);
                B(KEY_POS_IMPUESTOS_EDITABLE, _chkPosImpuestosEditable);
                B(KEY_POS_PRECIO_INCLUYE_IVA, _chkPosPrecioIncluyeIva);
                B(KEY_PRECIOS_GUARDA_HISTORIAL, _chkPreciosGuardaHistorial);
                B("POS_PERMITE_DESCUENTO_INDIVIDUAL", _chkPosPermiteDescuentoIndividual);
                N(Ventas.DescuentoPoliticaConfig.ClaveSinAutorizacion, _spnPosDescuentoSinAutorizacion.Value);
                N(Ventas.DescuentoPoliticaConfig.ClaveMaximo, _spnPosDescuentoMaximo.Value);
                // El método de utilidad es de toda la empresa; la utilidad mínima se guarda sobre el costo.
                if (_metodoUtilidadLeido && _rgMetodoUtilidad.SelectedIndex >= 0 && _metodoUtilidadVisto != _metodoUtilidadCargado)
                    CapturarGlobal(Core.Compras.MargenBase.ClaveConfig, _metodoUtilidadVisto == Core.Compras.BaseMargen.SobreCosto
                        ? Core.Compras.MargenBase.ValorSobreCosto : Core.Compras.MargenBase.ValorSobreVenta, ConfigAlcanceService.ModoGlobal.TablaBase);
                // The company-wide margin method above is written only when it was read, an option
                // is selected and it differs from the loaded one. This percentage also depends on
                // _metodoUtilidadLeido, so an unread method leaves both keys alone.
                if (_metodoUtilidadLeido)
                    Capturar("PRECIO_MARGEN_MINIMO_PCT", PisoUtilidadParaGuardar());
                // Index 1 maps to Reducir and 2 to Bloquear. Any other index, including -1 with
                // nothing selected, maps to Avisar before ModoAConfig turns it into text.
                Capturar("OFERTA_BAJO_COSTO_MODO", Core.Ventas.MargenMinimoRegla.ModoAConfig(_cboOfertaBajoCosto.SelectedIndex switch
                    { 1 => Core.Ventas.ModoOfertaBajoCosto.Reducir, 2 => Core.Ventas.ModoOfertaBajoCosto.Bloquear, _ => Core.Ventas.ModoOfertaBajoCosto.Avisar }));
                B("POS_PIDE_DESCUENTO_LINEA", _chkPosPideDescuentoLinea);
                B("POS_VENDER_PRECIO_LIBRE", _chkPosVenderPrecioLibre);
                B("POS_HABILITA_UNIDAD_ENTRADA", _chkPosHabilitaUnidadEntrada);
                B("POS_SOLICITAR_IVA", _chkPosSolicitarIva);
                B("POS_SOLICITAR_IEPS", _chkPosSolicitarIeps);
                B(KEY_POS_SOLICITAR_OBSERVACIONES, _chkPosSolicitarObservaciones);
                B(KEY_POS_BUSQUEDA_OCULTAR_EXISTENCIAS, _chkPosOcultarExistenciasBusqueda);
                B(KEY_POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN, _chkPosExistenciaSoloAlmacen);
                B(KEY_POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO, _chkPosOcultarNivelesBusqueda);
                B(KEY_POS_BUSQUEDA_TOUCH, _chkPosBusquedaTouch);
                B(KEY_POS_TEXTO_DESCRIPCION, _chkPosTextoDescripcion);
                B(Ventas.AvisoOfertaConfig.Clave, _chkPosAvisaOferta);
                B(Ventas.DeshacerTouchConfig.Clave, _chkPosTouchDeshacer);
                B("POS_VENTANA_SIMPLIFICADA", _chkPosVentanaSimplificada);
                B("POS_VENTANA_TACTIL", _chkPosVentanaTactil);
                B(Ventas.SugerenciaFacturaConfig.Clave, _chkPosOfreceFacturar);
                B(Ventas.ConteoCiclicoPosConfig.ClaveHabilitado, _chkConteoCiclicoPos);
                // The day list is parsed and written back through DiasACsv, so the stored text is
                // in DiasACsv's format whatever the combo held.
                Capturar(Ventas.ConteoCiclicoPosConfig.ClaveDias, Core.Inventario.SugerenciaConteoCiclicoPos.DiasACsv(
                    Core.Inventario.SugerenciaConteoCiclicoPos.ParseDias(ObtenerTexto(_cboConteoCiclicoDias.EditValue))));
                // An empty time picker stores an empty string, because Hora returns empty for
                // anything that is not a DateTime.
                Capturar(Ventas.ConteoCiclicoPosConfig.ClaveHoraDesde, Hora(_tedConteoCiclicoDesde.EditValue));
                Capturar(Ventas.ConteoCiclicoPosConfig.ClaveHoraHasta, Hora(_tedConteoCiclicoHasta.EditValue));
                B(Ventas.ConteoCiclicoPosConfig.ClaveMuestraExistencia, _chkConteoCiclicoExistencia);
                B(Ventas.ConteoCiclicoPosConfig.ClaveMuestraCosto, _chkConteoCiclicoCosto);
                B(Core.Security.AutorizacionRemota.ClaveHabilitada, _chkAutzRemota);
                B(Core.Security.AutorizacionRemota.ClaveMotivoObligatorio, _chkAutzRemotaMotivo);
                // The minutes are truncated to an integer before being stored.
                N(Core.Security.AutorizacionRemota.ClaveMinutos, (int)_spnAutzRemotaMinutos.Value);
                N(Ventas.NivelesVisiblesConfig.Clave, (int)_spnPosNivelMaximo.Value);
                // Math.Max turns an unselected combo (-1) into enum value 0 before GuardarTraslape
                // converts it.
                Capturar("POS_VOLUMEN_TRASLAPE", Core.Ventas.VolumenAgrupado.GuardarTraslape((Core.Ventas.TraslapeVolumen)Math.Max(0, _cmbPosVolumenTraslape.SelectedIndex)));
                B(KEY_POS_CONFIRMAR_BORRAR_PARTIDA, _chkPosConfirmarBorrarPartida);
                B(KEY_POS_AUTOGUARDA_BORRADOR, _chkPosAutoguardaBorrador);
                B("POS_ICONOS_GRANDES", _chkPosIconosGrandes);
                B(KEY_POS_MONTO_PREVIO, _chkPosMontoPrevio);
                B(KEY_POS_PAGOS_GUIADO, _chkPosPagosGuiado);
                B(KEY_POS_BASCULA_AUTO_ACEPTAR, _chkPosBasculaAutoAceptar);
                // The scale read time is stored as whole milliseconds.
                N(KEY_POS_BASCULA_TIEMPO_LECTURA_MS, (int)_spnPosBasculaTiempoLectura.Value);
                B(KEY_POS_PREGUNTAR_ENVIO_WHATSAPP, _chkPosPreguntarWhatsApp);
                B(KEY_POS_PREGUNTAR_ENVIO_EMAIL, _chkPosPreguntarEmail);
                B(KEY_POS_PREGUNTAR_IMPRESION_TRAS_ENVIO, _chkPosPreguntarImpresionTrasEnvio);
                B(KEY_POS_ARTICULO_LIBRE_HABILITADO, _chkPosArticuloLibre);
                T(KEY_POS_ARTICULO_LIBRE_CLAVE, _txtPosArticuloLibreClave);
                // Stored with its fraction, so a rate typed as 16 or 0.16 is written exactly as
                // the spin holds it.
                N("POS_TASA_IVA", _spnPosTasaIva.Value);
                E("POS_GRID_FONT_SIZE", _spnPosGridFontSize.EditValue);
                B("POS_GRID_RENGLONES_INTERCALADOS", _chkPosRenglonesIntercalados);
                // The decimals setting is stored as trimmed text and is not checked as a number
                // here.
                T("ART_DECIMALES", _txtArtDecimales);
                B("ART_MINIATURA_HABILITADA", _chkPosMostrarMiniatura);
                // The thumbnail seconds go through I, so a fractional EditValue is truncated.
                I("ART_MINIATURA_SEGUNDOS", _spnPosMiniaturaSeg.EditValue);
                B("CAJA_NO_FACTURA", _chkCajaNoFactura);
                // Each refresh action is handed to AlGuardar once per pass through this block.
                foreach (var refrescar in new Action[] { Ventas.AvisoOfertaConfig.Refrescar, Ventas.DeshacerTouchConfig.Refrescar,
                    Ventas.SugerenciaFacturaConfig.Refrescar, Ventas.ConteoCiclicoPosConfig.Refrescar, Ventas.NivelesVisiblesConfig.Refrescar,
                    Articulos.FrescuraCatalogoConfig.Refrescar, Ventas.DescuentoPoliticaConfig.Refrescar })
                    AlGuardar(refrescar);
            }

            if (Toca(Pestana.PoliticasClientes))
            {
                // The receivable and payable residual limits are written through N, so they keep
                // their decimal scale.
                N("CXC_SALDO_RESIDUAL_MAXIMO", _spnCxcSaldoResidual.Value);
                N("CXP_SALDO_RESIDUAL_MAXIMO", _spnCxpSaldoResidual.Value);
                B("CLI_PERMITIR_CREDITO", _chkClientePermitirCredito);
                B("CLI_DATOS_OBLIGATORIOS", _chkCliDatosObligatorios);
                B("VENTA_ELIMINAR_SOLO_DIA", _chkVentaEliminarSoloDia);
                B("CLI_BLOQUEAR_MOROSOS", _chkClienteBloquearMorosos);
                // Free-text numbers go through NumeroInvariante instead of being stored as typed,
                // unlike the T helper.
                Capturar("CLI_DIAS_CREDITO", NumeroInvariante(_txtClienteDiasCredito.Text));
                Capturar("CXC_PRONTO_PAGO_DIAS", NumeroInvariante(_txtProntoPagoDias.Text));
                Capturar("CXC_PRONTO_PAGO_PCT", NumeroInvariante(_txtProntoPagoPct.Text));
                Capturar("CXC_MORA_PCT_MENSUAL", NumeroInvariante(_txtMoraPct.Text));
                Capturar("CXC_MORA_DIAS_GRACIA", NumeroInvariante(_txtMoraGracia.Text));
                B(IxriZo.Clientes.TarjetaClienteConfig.ClaveActiva, _chkCliTarjeta);
                B(Ventas.CajaSoloCotizacionesConfig.Clave, _chkCajaSoloCotiza);
                T(IxriZo.Clientes.TarjetaClienteConfig.ClavePrefijo, _txtCliTarjetaPrefijo);
                N(IxriZo.Clientes.TarjetaClienteConfig.ClaveLongitud, (int)_spnCliTarjetaLongitud.Value);
                // The default customer stores the lookup's EditValue text, not its display text.
                Capturar("CLI_CLIENTE_PREDETERMINADO", ObtenerTexto(_lkpClientePredeterminado.EditValue));
                // Only the card config refresh is handed to AlGuardar in this block.
                AlGuardar(IxriZo.Clientes.TarjetaClienteConfig.Refrescar);
            }

            if (Toca(Pestana.DocumentosPrecios))
            {
                // Each _edPropuesta entry is stored under PropuestaEconomica.ClaveDe of its key,
                // one key per entry.
                foreach (var par in _edPropuesta)
                    Capturar(Core.Impresion.PropuestaEconomica.ClaveDe(par.Key), ObtenerTexto(par.Value.EditValue));
                // Nothing selected (-1) stores an empty string. Otherwise the index picks an entry
                // of Agrupadores, so the combo order must match that array.
                Capturar(Core.Impresion.PropuestaEconomica.ClaveAgrupador, _cmbPropuestaAgrupador.SelectedIndex < 0 ? string.Empty
                    : Core.Impresion.PropuestaEconomica.ValorConfig(Core.Impresion.PropuestaEconomica.Agrupadores[_cmbPropuestaAgrupador.SelectedIndex]));
                B(Core.Impresion.PropuestaEconomica.ClaveImporteConImpuestos, _chkPropuestaImporteConImpuestos);
                B("COTIZACION_PREGUNTA_CONDICION", _chkCotizacionCondicion);
                B(Ventas.ExistenciaDocumentoConfig.ClaveCotizacion, _chkCotizacionSinExistencia);
                B(Ventas.ExistenciaDocumentoConfig.ClavePedido, _chkPedidoSinExistencia);
                // Index 1 is Preguntar and 2 is Exigir. Anything else, including -1, is No before
                // ClienteCotizacion.Texto converts it.
                Capturar("COTIZACION_EXIGE_CLIENTE", Core.Ventas.ClienteCotizacion.Texto(_cmbCotizacionCliente.SelectedIndex switch
                    { 1 => Core.Ventas.ExigenciaClienteCotizacion.Preguntar, 2 => Core.Ventas.ExigenciaClienteCotizacion.Exigir, _ => Core.Ventas.ExigenciaClienteCotizacion.No }));
                B(KEY_COTIZACION_PREGUNTA_CORREO, _chkCotizacionPreguntaCorreo);
                B(KEY_COTIZACION_PREGUNTA_WHATSAPP, _chkCotizacionPreguntaWhatsApp);
                B(KEY_COTIZACION_OFRECE_ANTICIPO, _chkCotizacionOfreceAnticipo);
                // This key takes "1"/"0" rather than the TRUE/FALSE that B writes.
                Capturar("COTIZACIONES_VENDER_SOLO_UNA_VEZ", _chkCotizacionVenderSoloUnaVez.Checked ? "1" : "0");
                B(CFDI.ConsolidadaConfig.ClaveMetodoAuto, _chkConsolidadaMetodoAuto);
                B(CFDI.ConsolidadaConfig.ClaveAvisaOtroCliente, _chkConsolidadaAvisaOtroCliente);
                B(CFDI.ConsolidadaConfig.ClaveJuntaRenglones, _chkConsolidadaJuntaRenglones);
                // The maximum number of lines is truncated to an integer.
                N(CFDI.ConsolidadaConfig.ClaveMaxPartidas, (int)_spnConsolidadaMaxPartidas.Value);
                // Both fiscal combos clamp -1 to 0 before the cast, so an unselected combo stores
                // the first option's text.
                Capturar(Core.Fiscal.TicketSinImpuestos.ClaveGlobal, Core.Fiscal.TicketSinImpuestos.Texto((Core.Fiscal.TicketSinImpuestos.EnLaGlobal)Math.Max(0, _cmbGlobalTicketSinImpuestos.SelectedIndex)));
                Capturar(Core.Fiscal.TicketEnGlobal.Clave, Core.Fiscal.TicketEnGlobal.Texto((Core.Fiscal.TicketEnGlobal.Camino)Math.Max(0, _cmbTicketEnGlobal.SelectedIndex)));
                B("POS_APLICA_OFERTAS", _chkPosAplicaOfertas);
                B("POS_APLICA_PROMOCIONES", _chkPosAplicaPromociones);
                B("POS_SOLO_ALMACEN_DE_LA_CAJA", _chkPosSoloAlmacenCaja);
                N(Ventas.VigenciaCotizacionConfig.Clave, (int)_spnCotizacionVigencia.Value);
                B("POS_AVISA_CAMBIO_PRECIO", _chkAvisaCambioPrecio);
                N("POS_AVISA_CAMBIO_PRECIO_MINIMO", _spnAvisaCambioPrecioMin.Value);
                B("COMISION_SOLO_SOBRE_COBRADO", _chkComisionSoloCobrado);
                Capturar("COMISION_MINIMO_LIQUIDAR", NumeroInvariante(_txtComisionMinimo.Text));
                // T on a combo stores its trimmed Text, so the stored ticket format is the visible
                // caption.
                T("DOC_FORMATO_TICKET", _cmbDocFormatoTicket);
                // Both document refreshes are handed to AlGuardar only when this tab is captured.
                AlGuardar(Ventas.ExistenciaDocumentoConfig.Refrescar);
                AlGuardar(CFDI.ConsolidadaConfig.Refrescar);
            }

            if (Toca(Pestana.Generales))
            {
                // A null result means nothing is written for the checkbox. Otherwise the value is
                // captured, and after the save the loaded baseline becomes the checked state, so
                // the next comparison starts from it.
                string? almacenOtraTienda = ContextoCajaRegla.CapturaCasilla(_cajaAlmacenOtraTiendaAlCargar, _chkCajaAlmacenOtraTienda.Checked);
                if (almacenOtraTienda != null)
                {
                    Capturar(ContextoCajaRegla.ClaveAlmacenOtraTienda, almacenOtraTienda);
                    bool marcada = _chkCajaAlmacenOtraTienda.Checked;
                    // Copying Checked into a local fixes the value TrasGuardar applies, even if
                    // the box is toggled afterwards.
                    TrasGuardar("la casilla del almacén de otra tienda", () => _cajaAlmacenOtraTiendaAlCargar = marcada);
                }
                // Company identity fields go through T, so surrounding spaces never reach the
                // stored texts.
                T("GEN_RAZON_SOCIAL", _txtEmpresa);
                T("GEN_NOMBRE_COMERCIAL", _txtNombreComercial);
                T("GEN_DOMICILIO_EXPEDICION", _txtDomicilioExpedicion);
                T("GEN_RFC", _txtRfc);
                T("GEN_TELEFONO", _txtTelefono);
                T("GEN_CORREO", _txtCorreo);
                T("GEN_RUTA_DOCUMENTOS", _txtRutaDocumentos);
            }

            if (Toca(Pestana.Movimientos))
            {
                // Each pair from MermasNormalesCambiadas is written company-wide as TRUE/FALSE
                // instead of through the normal scope.
                foreach (var (clave, normal) in MermasNormalesCambiadas())
                    CapturarGlobal(clave, normal ? "TRUE" : "FALSE", ConfigAlcanceService.ModoGlobal.TablaBase);
                B("MOV_SOLICITAR_MOTIVO", _chkMovSolicitarMotivo);
                B("DEV_EXIGE_TICKET", _chkDevExigeTicket);
                B("DEV_REQUIERE_CLIENTE", _chkDevRequiereCliente);
                B(Core.Inventario.ExistenciaSalida.ClaveCajaPermiteNegativo, _chkMovPermitirNegativo);
                B("MOV_SALIDA_CADUCIDAD_PEPS", _chkMovSalidaCaducidadPeps);
                B(Core.Articulos.UnidadEntradaPolitica.Clave(Core.Articulos.AmbitoUnidadEntrada.MovimientosAlmacen), _chkInvHabilitaUnidadEntrada);
                B(Core.Articulos.UnidadEntradaPolitica.Clave(Core.Articulos.AmbitoUnidadEntrada.ConteoInventario), _chkConteoHabilitaUnidadEntrada);
                B("INV_CONCILIAR_MOVS_CONTEO", _chkMovConciliarConteo);
                B("INVENTARIO_ESCRIBIR_LEGACY", _chkMovEscribirLegacy);
                // The costing method stores the combo's trimmed caption text.
                T("MOV_METODO_COSTO", _cmbMovMetodoCosto);
                B("INV_SOLO_ALMACEN_DE_LA_CAJA", _chkInvSoloAlmacenCaja);
                B("INV_DOC_IMPRIME_UBICACION", _chkInvDocUbicacion);
                B("INV_DOC_IMPRIME_FAMILIA", _chkInvDocFamilia);
                B("INV_EXISTENCIAS_UNIDAD_AUXILIAR", _chkInvExistenciasAux);
                B(Inventario.CapturaRapidaConfig.ClaveMovimientos, _chkInvCapturaRapida);
                B(Inventario.RecorridoConfig.Clave, _chkInvSurtidoRecorrido);
                B(Inventario.CapturaRapidaConfig.ClaveCompras, _chkComprasCapturaRapida);
                B(Inventario.ConteoDobleConfig.ClaveExigir, _chkConteoDoble);
                Capturar(Inventario.ConteoDobleConfig.ClaveAlcance, _chkConteoDobleTodo.Checked ? "TODO" : "DIFERENCIAS");
                B(Inventario.ConteoDobleConfig.ClaveOtroContador, _chkConteoDobleOtro);
                // Tolerance, limits and cycle-count days all go through NumeroInvariante instead
                // of raw text.
                Capturar(Inventario.ConteoDobleConfig.ClaveTolerancia, NumeroInvariante(_txtConteoDobleTol.Text));
                Capturar(Inventario.SalidaAlmacenConfig.ClaveSinAutorizacion, NumeroInvariante(_txtSalidaLibre.Text));
                Capturar(Inventario.SalidaAlmacenConfig.ClaveMaximo, NumeroInvariante(_txtSalidaMaximo.Text));
                Capturar(Inventario.ConteoCiclicoService.ClavePorDia, NumeroInvariante(_txtCicloPorDia.Text));
                Capturar(Inventario.ConteoCiclicoService.ClaveDiasA, NumeroInvariante(_txtCicloDiasA.Text));
                Capturar(Inventario.ConteoCiclicoService.ClaveDiasB, NumeroInvariante(_txtCicloDiasB.Text));
                Capturar(Inventario.ConteoCiclicoService.ClaveDiasC, NumeroInvariante(_txtCicloDiasC.Text));
                B("INV_COSTO_PROMEDIO_PONDERADO", _chkInvCostoPonderado);
                B("INV_COSTO_PROPAGA_ALMACENES", _chkInvCostoPropaga);
                B(Inventario.CostoRecetaVentaConfig.Clave, _chkInvCostoReceta);
                B(Impresion.DesgloseImpuestosConfig.Clave, _chkInvDesglosaImpuestos);
                B(Compras.IepsCostoConfig.Clave, _chkIepsEsCosto);
                B(Etiquetas.EtiquetasEntradaConfig.Clave, _chkInvEtiquetasEntrada);
                // The label cap uses GuardarDecimalInvariante rather than N.
                Capturar(Etiquetas.EtiquetasEntradaConfig.ClaveTope, GuardarDecimalInvariante(_spnInvEtiquetasTope.Value));
                B(Inventario.CostoTraspasoConfig.Clave, _chkInvTraspasoCosto);
                B(Inventario.TransitoTraspasoService.ClaveActiva, _chkInvTraspasoTransito);
                // Each inventory refresh action is handed to AlGuardar, one per entry in the
                // array.
                foreach (var refrescar in new Action[] { Inventario.CapturaRapidaConfig.Refrescar, Inventario.RecorridoConfig.Refrescar,
                    Inventario.ConteoDobleConfig.Refrescar, Inventario.ConteoCiclicoService.Refrescar, Inventario.CostoRecetaVentaConfig.Refrescar,
                    Impresion.DesgloseImpuestosConfig.Refrescar, Compras.IepsCostoConfig.Refrescar, Inventario.CostoTraspasoConfig.Refrescar,
                    Inventario.TransitoTraspasoService.Refrescar })
                    AlGuardar(refrescar);
            }

            if (Toca(Pestana.CodigosConPeso))
            {
                B("ART_CB_PESO_HABILITADO", _chkArtLeerCb25);
                B("ART_CB_PIEZAS_HABILITADO", _chkArtLeerCb26);
                // Barcode lengths and decimals are stored as integers, while the prefix lists are
                // trimmed text.
                N("CBPESO_LONG_TOTAL", (int)_spnCbPesoLongTotal.Value);
                N("CBPESO_LONG_CLAVE", (int)_spnCbPesoLongClave.Value);
                T("CBPESO_PREFIJOS", _txtCbPesoPrefijos);
                N("CBPESO_DECIMALES", (int)_spnCbPesoDecimales.Value);
                T("CBPIEZA_PREFIJOS", _txtCbPiezaPrefijos);
                N("CBPIEZA_DECIMALES", (int)_spnCbPiezaDecimales.Value);
                B("ART_CB_MONTO_HABILITADO", _chkCbMontoHabilitado);
                T("CBMONTO_PREFIJOS", _txtCbMontoPrefijos);
                N("CBMONTO_DECIMALES", (int)_spnCbMontoDecimales.Value);
                B("CBMONTO_CERO_ES_PIEZA", _chkCbMontoCeroEsPieza);
                B("CBCLAVE_INCLUYE_PREFIJO", _chkCbClaveIncluyePrefijo);
                B("CBROLLO_HABILITADO", _chkCbRolloHabilitado);
                T("CBROLLO_PREFIJO_C128", _txtCbRolloPrefC128);
                T("CBROLLO_PREFIJO_EAN", _txtCbRolloPrefEan);
                // Index 1 stores EAN13. Any other index, including -1, stores CODE128.
                Capturar("CBROLLO_FORMATO", _cboCbRolloFormato.SelectedIndex == 1 ? "EAN13" : "CODE128");
            }

            if (Toca(Pestana.TicketsYFormatos))
            {
                // Only the exact text "58" is kept. Any other text, including empty, is stored as
                // "80".
                Capturar("POS_ANCHO_PAPEL_MM", _cmbAnchoPapel.Text == "58" ? "58" : "80");
                // -1 is clamped to 0, so an unselected mode stores the first entry of
                // TicketEscPos.Modos.
                Capturar("DEV_IMPRESORA_MODO", Core.Impresion.TicketEscPos.Modos[Math.Max(0, _cmbModoImpresora.SelectedIndex)].ToString());
                // Header, footer and receipt legend are stored untrimmed, unlike T, so leading
                // spaces used for alignment survive.
                Capturar(KEY_TICKET_HEADER, _txtTicketHeader.Text ?? string.Empty);
                Capturar(KEY_TICKET_FOOTER, _txtTicketFooter.Text ?? string.Empty);
                Capturar("RECIBO_LEYENDA", _txtReciboLeyenda.Text ?? string.Empty);
                // Clearing the inherited logo writes an empty base64 value. After the save the
                // cached logo and the flag are reset and the preview redrawn.
                if (_quitarLogoHeredado)
                {
                    Capturar(Impresion.LogoEmpresa.ClaveBase64, string.Empty);
                    TrasGuardar("el logo guardado en la base de datos", () => { _logoHeredado = null; _quitarLogoHeredado = false; ActualizarVistaPreviaLogo(); });
                }
                // The logo and the footer image each store treatment, level and height under their
                // own three keys.
                CapturarAjusteImagen(Impresion.LogoEmpresa.ClaveLogoTratamiento, Impresion.LogoEmpresa.ClaveLogoNivel, Impresion.LogoEmpresa.ClaveLogoAltoMm,
                    _cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto);
                CapturarAjusteImagen(Impresion.LogoEmpresa.ClavePieTratamiento, Impresion.LogoEmpresa.ClavePieNivel, Impresion.LogoEmpresa.ClavePieAltoMm,
                    _cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto);
                T(Impresion.LogoEmpresa.ClaveRutaTicket, _txtTicketLogo);
                T(Impresion.LogoEmpresa.ClavePieRuta, _txtTicketLogoPie);
                I(KEY_TICKET_REGALO_VIGENCIA, _spnTicketRegaloVigencia.EditValue);
                B(KEY_TICKET_PREVIEW, _chkTicketPreview);
                B("POS_TICKET_IMPRIMIR_UNIDAD_AUXILIAR", _chkTicketImprimirUnidadAux);
                B("POS_TICKET_IMPRIMIR_CANTIDAD_AUXILIAR", _chkTicketImprimirCantidadAux);
                B("POS_TICKET_IMPRIMIR_PRECIO_UNITARIO", _chkTicketImprimirPrecioUnitario);
                B("POS_TICKET_DESGLOSA_IVA", _chkTicketDesglosaIva);
                B("POS_TICKET_IMPRIMIR_LOGO", _chkTicketImprimirLogo);
                B("POS_TICKET_IMPRIMIR_CLIENTE", _chkTicketImprimirCliente);
                B("POS_TICKET_IMPRIMIR_PUNTOS", _chkTicketImprimirPuntos);
                B("POS_TICKET_PUNTOS_SALDOS", _chkTicketPuntosSaldos);
                B("POS_TICKET_AHORRO", _chkTicketAhorro);
                // Index 1 is CLAVE, 2 CODIGO and 3 NINGUNO. Anything else, including -1, is
                // AUTOMATICO.
                Capturar("POS_TICKET_IDENTIFICADOR", _cmbTicketIdentificador.SelectedIndex switch { 1 => "CLAVE", 2 => "CODIGO", 3 => "NINGUNO", _ => "AUTOMATICO" });
                B("POS_TICKET_OBSERVACION_PARTIDA", _chkTicketObsPartida);
                B("POS_TICKET_SEPARA_RENGLONES", _chkTicketSeparaRenglones);
                Capturar("POS_TICKET_AHORRO_MINIMO", NumeroInvariante(_txtTicketAhorroMin.Text));
                B("POS_TICKET_IMPRIMIR_ENTREGA", _chkTicketImprimirEntrega);
                B("POS_TICKET_IMPRIME_ALMACEN", _chkTicketImprimeAlmacen);
                B("POS_ORDEN_SURTIMIENTO", _chkOrdenSurtimiento);
                B("POS_ORDEN_SURTIMIENTO_AL_GUARDAR", _chkOrdenSurtimientoAuto);
                // The escape checks run first, but their outcome does not gate the capture: both
                // texts are stored as typed, untrimmed.
                AvisarSecuenciaInvalida(_txtEscapeInicial.Text, "inicial");
                AvisarSecuenciaInvalida(_txtEscapeFinal.Text, "final");
                Capturar("DEV_ESCAPE_INICIAL", _txtEscapeInicial.Text ?? string.Empty);
                Capturar("DEV_ESCAPE_FINAL", _txtEscapeFinal.Text ?? string.Empty);
                B("POS_TICKET_COMPACTO", _chkTicketCompacto);
                B("POS_TICKET_FOLIO_BARRAS", _chkTicketFolioBarras);
                B("POS_PREGUNTA_IMPRESORAS_AL_INICIAR", _chkPreguntaImpresorasInicio);
            }

            if (Toca(Pestana.FormatosImpresion))
            {
                // Each dictionary key is itself the config key, and the combo's Text is mapped
                // through ValorFormatoImpresion.
                foreach (var par in _cmbFormatoDocumento)
                    Capturar(par.Key, ValorFormatoImpresion(par.Value.Text));
                // Per-document keys come from ClavePreguntaDe and ClavePuntosDe, so there is one
                // key per dictionary entry.
                foreach (var par in _chkPreguntaAlImprimir)
                    B(Impresion.FormatoImpresion.ClavePreguntaDe(par.Key), par.Value);
                foreach (var par in _spnPuntosDocumento)
                    Capturar(Impresion.FormatoImpresion.ClavePuntosDe(par.Key), GuardarDecimalInvariante(par.Value.Value));
                // Margins use GuardarDecimalInvariante like the per-document point sizes.
                Capturar(Impresion.FormatoImpresion.ClaveMargenIzquierdo, GuardarDecimalInvariante(_spnMargenIzquierdo.Value));
                Capturar(Impresion.FormatoImpresion.ClaveMargenDerecho, GuardarDecimalInvariante(_spnMargenDerecho.Value));
            }

            if (Toca(Pestana.Caja))
            {
                // The cut-report options are plain per-scope TRUE/FALSE keys.
                B("CORTE_IMPRIME_DESGLOSE_OPERACIONES", _chkCorteDesgloseOperaciones);
                B("CORTE_DESGLOSE_FORMA_PAGO", _chkCorteDesgloseFormaPago);
                B("CORTE_IMPRIME_ARTICULOS_VENDIDOS", _chkCorteArticulosVendidos);
                B("CORTE_IMPRIME_POR_FAMILIA", _chkCortePorFamilia);
                B("CORTE_IMPRIME_POR_SUBFAMILIA", _chkCortePorSubfamilia);
                B("CORTE_IMPRIME_POR_CATEGORIA", _chkCortePorCategoria);
                B("CORTE_IMPRIME_POR_TIPO", _chkCortePorTipo);
                B("CORTE_IMPRIME_RETIROS", _chkCorteRetiros);
                B("CORTE_IMPRIME_DESCUENTOS", _chkCorteDescuentos);
                B("CORTE_IMPRIME_TOTALES_OPERACIONES", _chkCorteTotalesOperaciones);
                B("CORTE_IMPRIME_TIEMPO_AIRE", _chkCorteTiempoAire);
                B("CORTE_IMPRIME_COTIZACIONES_PENDIENTES", _chkCorteCotizacionesPend);
                B(KEY_CAJA_OBLIGAR_CORTE_2359, _chkCajaObligarCorte2359);
                // An empty time picker stores an empty hour.
                Capturar(KEY_CAJA_HORA_CORTE_FORZADO, Hora(_tedCajaHoraCorteForzado.EditValue));
                // The warning minutes are truncated to an integer.
                I(KEY_CAJA_AVISO_CORTE_MIN, _spnCajaAvisoCorteMinAntes.EditValue);
                B(KEY_CAJA_ABRIR_CAJON_POSTVENTA, _chkCajaAbrirCajonPostVenta);
                B(KEY_CAJA_PIDE_CONTEO_CORTE, _chkCajaPideConteoCorte);
                B(KEY_CAJA_HABILITAR_EN_CERO, _chkCajaHabilitarEnCero);
                B("CORTE_IMPIDE_COTIZACIONES_PENDIENTES", _chkCorteImpideCotizaciones);
                B("CORTE_IMPIDE_FACTURAS_PENDIENTES", _chkCorteImpideFacturas);
                B("CORTE_IMPIDE_COMANDAS_ABIERTAS", _chkCorteImpideComandas);
                // Monetary limits go through E, so an empty EditValue falls back to FormatoInv's
                // 0m.
                E("CORTE_MONTO_MAXIMO", _spnCorteMontoMaximo.EditValue);
                B("CORTE_NO_DESGLOSA_IMPUESTOS", _chkCorteNoDesglosaImpuestos);
                B("CORTE_X_OCULTA_IMPORTES", _chkCorteXOcultaImportes);
                B("CORTE_MUESTRA_COMISION_BANCARIA", _chkCorteMuestraComisionBancaria);
                B("RETIRO_PERMITE_EXCEDER", _chkRetiroPermiteExceder);
                E("RETIRO_AVISA_MONTO_MAYOR", _spnRetiroAvisaMonto.EditValue);
                E("CAJA_NO_VENDER_MONTO_MAYOR", _spnNoVenderMonto.EditValue);
                // La aceptación y la acción al cerrar son de toda la empresa: solo se escriben si cambiaron.
                bool aceptacion = _chkTraspasoRequiereAceptacion.Checked;
                string accion = TraspasoAccionElegida();
                // Each value is compared with the value read at load, so an untouched box writes
                // no company-wide key.
                if (aceptacion != _traspasoAceptacionCargada)
                    CapturarGlobal("TRASPASO_CAJA_REQUIERE_ACEPTACION", aceptacion ? "TRUE" : "FALSE", ConfigAlcanceService.ModoGlobal.TablaBase);
                // Ordinal comparison means a change only in letter case still counts as different
                // and is written.
                if (!string.Equals(accion, _traspasoAccionCargada, StringComparison.Ordinal))
                    CapturarGlobal("TRASPASO_CAJA_PENDIENTES_AL_CERRAR", accion, ConfigAlcanceService.ModoGlobal.TablaBase);
                // Registered even when nothing changed. After the save the baselines take the
                // values just captured, so saving again without edits writes nothing company-wide.
                TrasGuardar("los traspasos de caja", () => { _traspasoAceptacionCargada = aceptacion; _traspasoAccionCargada = accion; });
                B("TRASPASO_CAJA_CIERRE_EXIGE_SALDO_CERO", _chkTraspasoCierreSaldoCero);
                B(KEY_COMPRAS_DESCUENTA_CAJA, _chkComprasDescuentaCaja);
                B(KEY_COMPRAS_EXIGE_REFERENCIA, _chkComprasExigeReferencia);
                // The purchase order signatures are stored as trimmed text.
                T("COMPRAS_OC_FIRMAS", _txtOcFirmas);
                B(Compras.BonificacionCompraConfig.Clave, _chkComprasBonificacion);
                B("CORTE_DESGLOSA_REPARTIDOR", _chkCorteDesglosaRepartidor);
                B("CAJA_LIBRO_UNICO", _chkCajaLibroUnico);
                B(KEY_CAJA_ALERTA_DIFERENCIA, _chkCajaAlertaDiferencia);
                N(KEY_CAJA_UMBRAL_DIFERENCIA_PCT, _spnCajaUmbralDiferenciaPct.Value);
                B(KEY_CAJA_RETIRO_PROGRAMADO_HABILITADO, _chkCajaRetiroProgramado);
                Capturar(KEY_CAJA_RETIRO_PROGRAMADO_HORA, Hora(_tedCajaRetiroProgramadoHora.EditValue));
                N(KEY_CAJA_RETIRO_PROGRAMADO_MONTO, _spnCajaRetiroProgramadoMonto.Value);
                AlGuardar(Compras.BonificacionCompraConfig.Refrescar);
            }

            if (Toca(Pestana.Compras))
            {
                // The four repricing options share RepreciarConfig key names.
                B(Compras.RepreciarConfig.ClaveOfrecer, _chkComprasRepreciar);
                B(Compras.RepreciarConfig.ClaveCompuestos, _chkComprasRepreciarCompuestos);
                B(Compras.RepreciarConfig.ClaveSiempre, _chkComprasRepreciarSiempre);
                B(Compras.RepreciarConfig.ClaveResumen, _chkComprasPrecioResumen);
                B(KEY_COMPRAS_SOLO_ARTICULOS_PROVEEDOR, _chkComprasSoloArtProveedor);
                B(KEY_COMPRAS_EXIGIR_PROVEEDOR, _chkComprasExigirProveedor);
                B(KEY_COMPRAS_PERMITIR_SIN_PROVEEDOR, _chkComprasPermitirSinProveedor);
                B(KEY_COMPRAS_COSTO_INCLUYE_IMPUESTO, _chkComprasCostoIncluyeImpuesto);
                B(KEY_COMPRAS_DESCUENTO_INCLUYE_IMPUESTO, _chkComprasDescuentoIncluyeImpuesto);
                B(KEY_COMPRAS_PREDOMINA_IMPUESTOS_XML, _chkComprasPredominaImpuestosXml);
            }

            if (Toca(Pestana.Puntos))
            {
                // Point amounts go through E, so each stores FormatoInv's text with a 0m fallback.
                B(Clientes.PuntosClientesService.KEY_HABILITADO, _chkPuntosHabilitado);
                E(Clientes.PuntosClientesService.KEY_PESOS_POR_PUNTO, _spnPuntosPesosPorPunto.EditValue);
                E(Clientes.PuntosClientesService.KEY_VALOR_CANJE, _spnPuntosValorCanje.EditValue);
                E(Clientes.PuntosClientesService.KEY_MINIMO_CANJE, _spnPuntosMinimoCanje.EditValue);
                E(Clientes.PuntosClientesService.KEY_DIAS_VIGENCIA, _spnPuntosDiasVigencia.EditValue);
                B(Clientes.PuntosClientesService.KEY_EXCLUIR_ESPECIALES, _chkPuntosExcluirEspeciales);
                // Customer types are stored as one trimmed text.
                T("PUNTOS_TIPOS_CLIENTE", _txtPuntosTiposCliente);
                B(Clientes.PuntosClientesService.KEY_EXCLUIR_CREDITO, _chkPuntosExcluirCredito);
                B(Clientes.PuntosClientesService.KEY_EXCLUIR_CON_DESCUENTO, _chkPuntosExcluirConDescuento);
                // El método contable y el canje esperado son de toda la empresa y solo se publican si cambiaron.
                if (MetodoPuntosElegido() is { } metodo)
                    CapturarGlobal(Contabilidad.ContabilidadPuntosConfig.ClaveMetodo, Contabilidad.ContabilidadPuntosConfig.Escribir(metodo), ConfigAlcanceService.ModoGlobal.TablaBase);
                // The pattern matches only a non-null decimal, so a null from CanjeEsperadoElegido
                // writes nothing.
                if (CanjeEsperadoElegido() is decimal canje)
                    CapturarGlobal(Contabilidad.ContabilidadPuntosConfig.ClaveCanje, Contabilidad.ContabilidadPuntosConfig.EscribirCanje(canje), ConfigAlcanceService.ModoGlobal.TablaBase);
            }

            if (Toca(Pestana.Rollos))
            {
                // The remnant threshold and minimum keep their decimal scale, while the cut and
                // row limits are truncated to integers.
                B("INV_CONTROL_ROLLO", _chkRolloActivo);
                N("INV_ROLLO_UMBRAL_RETAZO", _spnRolloUmbralRetazo.Value);
                N("INV_ROLLO_REMANENTE_MINIMO", _spnRolloRemanenteUtil.Value);
                B("INV_ROLLO_EXIGE_TONO", _chkRolloExigeTono);
                B("INV_ROLLO_MULTI", _chkRolloMulti);
                N("INV_ROLLO_MAX_CORTES", (int)_spnRolloMaxCortes.Value);
                B(Inventario.TraspasoGenericoService.ClaveActivo, _chkGenericoActivo);
                B(Inventario.TraspasoGenericoService.ClaveExigeCategoria, _chkGenericoExigeCat);
                B(Inventario.TraspasoGenericoService.ClaveRecorta, _chkGenericoRecorta);
                N(Inventario.TraspasoGenericoService.ClaveMaxRenglones, (int)_spnGenericoMaxRen.Value);
            }

            if (Toca(Pestana.Catalogos))
            {
                B(Articulos.CatalogosExtendidosConfig.Clave, _chkCatalogosExtendidos);
                // Saving the extended-catalogs switch hands the menu module cache's invalidation
                // to AlGuardar.
                AlGuardar(ModulosMenu.InvalidarCache);
            }

            if (Toca(Pestana.Restaurante))
            {
                // Restaurant switches are per-scope TRUE/FALSE keys through B.
                B(KEY_REST_FILTRAR_PLATILLOS, _chkRestFiltrarPlatillos);
                B(KEY_REST_MOSTRAR_PRECIO_BOTON, _chkRestMostrarPrecioBoton);
                B(KEY_REST_PEDIR_PERSONAS, _chkRestPedirPersonas);
                B(KEY_REST_PEDIR_NOTAS, _chkRestPedirNotas);
                B(KEY_REST_PARTIDA_FUNCIONES, _chkRestPartidaFunciones);
                B(KEY_REST_PEDIR_CANTIDAD, _chkRestPedirCantidad);
                B(KEY_REST_COMIDA_RAPIDA, _chkRestComidaRapida);
                B(KEY_REST_IMPRIMIR_CUENTA_AUTO, _chkRestImprimirCuentaAuto);
                B(KEY_REST_IMPRIMIR_PUNTOS_COBRO, _chkRestImprimirPuntosCobro);
                B(KEY_REST_PAGOS_EN_CAJA, _chkRestPagosEnCaja);
                B(KEY_REST_PAGOS_COBRO_DIRECTO, _chkRestPagosCobroDirecto);
                B(KEY_REST_COBRO_TIEMPO, _chkRestCobroTiempo);
                B(KEY_REST_SURTIDO_AUTO, _chkRestSurtidoAuto);
                B(KEY_REST_CUENTA_CAJERO, _chkRestCuentaCajero);
                B(KEY_REST_CUENTA_TIEMPO, _chkRestCuentaTiempo);
                B(KEY_REST_CUENTA_CANCELADOS, _chkRestCuentaCancelados);
                B(KEY_REST_CUENTA_ORDEN_CAT, _chkRestCuentaOrdenCat);
                B(KEY_REST_KIT_UN_RENGLON, _chkRestKitUnRenglon);
                B(KEY_REST_OCULTA_MODIFICADORES, _chkRestOcultaModif);
                B(KEY_REST_CLAVE_POR_CUENTA, _chkRestClavePorCuenta);
                I(KEY_REST_SEGUNDOS_INACTIVIDAD, _spnRestSegInactividad.EditValue);
                I(Core.Restaurante.ProtectorPantallaRestaurante.Clave, _spnRestProtectorMin.EditValue);
                B(KEY_REST_CLAVE_NUMERICA, _chkRestClaveNumerica);
                // Each restaurant combo clamps -1 to 0 before the enum cast, so nothing selected
                // stores the first enum value's text.
                Capturar("REST_TAMANO_TARJETAS", Core.Restaurante.RepartoPantallaComanda.ATexto((Core.Restaurante.TamanoTarjetasComanda)Math.Max(0, _cboRestTamanoTarjetas.SelectedIndex)));
                Capturar("REST_AGRUPADOR_INICIAL", Core.Restaurante.CuadriculaGruposComanda.ATexto((Core.Restaurante.AgrupadorComanda)Math.Max(0, _cboRestAgrupadorInicial.SelectedIndex)));
                Capturar("KIOSKO_AGRUPADOR", Core.Restaurante.CuadriculaGruposComanda.ATexto((Core.Restaurante.AgrupadorComanda)Math.Max(0, _cboKioskoAgrupador.SelectedIndex)));
                I("REST_GRUPOS_COLUMNAS", _spnRestGruposColumnas.EditValue);
                I("REST_GRUPOS_FILAS", _spnRestGruposFilas.EditValue);
                Capturar("REST_GRUPOS_AJUSTE", Core.Restaurante.CuadriculaGruposComanda.ATexto((Core.Restaurante.AjusteCuadriculaGrupos)Math.Max(0, _cboRestGruposAjuste.SelectedIndex)));
                I(KEY_REST_COVER_ARTICULO, _spnRestCoverArticulo.EditValue);
                I(KEY_REST_MIN_DESATENDIDA, _spnRestMinDesatendida.EditValue);
                N(KEY_REST_TASA_IVA, _spnRestTasaIva.Value);
                // The bill legend is trimmed here directly rather than through T.
                Capturar(KEY_REST_LEYENDA_CUENTA, (_txtRestLeyendaCuenta.Text ?? string.Empty).Trim());
            }

            if (Toca(Pestana.PlataformasReparto))
            {
                // Delivery-platform options are two plain checkbox keys.
                B(KEY_REST_RECIBE_ORDENES_PLAT, _chkRestRecibeOrdenesPlat);
                B(KEY_RPT_PLAT_COMISION_ESTIM, _chkRptPlatComisionEstimada);
            }

            if (Toca(Pestana.Terminales))
            {
                // The terminal values come from one object built by TerminalConfigDesdeForm, not
                // straight from the controls, so its conversions apply to every key below.
                Bancario.TerminalConfig ntp = TerminalConfigDesdeForm();
                Capturar(Bancario.TerminalConfig.KEY_HABILITADA, ntp.Habilitada ? "TRUE" : "FALSE");
                Capturar(Bancario.TerminalConfig.KEY_SANDBOX, ntp.Sandbox ? "TRUE" : "FALSE");
                N(Bancario.TerminalConfig.KEY_TIMEOUT_SEG, ntp.TimeoutSeg);
                // The receipt destination stores one of two texts from NetPayComprobante, chosen
                // by ComprobanteEnImpresora.
                Capturar(Bancario.TerminalConfig.KEY_COMPROBANTE, ntp.ComprobanteEnImpresora ? Core.Bancario.NetPayComprobante.DestinoImpresora : Core.Bancario.NetPayComprobante.DestinoTerminal);
                Capturar(Bancario.TerminalConfig.KEY_COPIA_NEGOCIO, ntp.CopiaNegocio ? "TRUE" : "FALSE");
                Capturar(Bancario.TerminalConfig.KEY_MSI, ntp.MesesSinIntereses);
                Capturar(Bancario.TerminalConfig.KEY_PROPINA, ntp.MandarPropina ? "TRUE" : "FALSE");
                // The tip cap is stored through N with the object's value.
                N(Bancario.TerminalConfig.KEY_PROPINA_TOPE, ntp.TopePropinaPct);
                Capturar(Bancario.TerminalConfig.KEY_DEV_URL_TICKET, ntp.DevolucionUrlTicket);
                Capturar(Bancario.TerminalConfig.KEY_DEV_URL, ntp.DevolucionUrl);
                // Credentials go through CapturarSecreto instead of Capturar, unlike the plain
                // settings around them.
                CapturarSecreto(Bancario.TerminalConfig.KEY_OAUTH_PASS, ntp.OauthPass);
                CapturarSecreto(Bancario.TerminalConfig.KEY_AUTH_STRING, ntp.AuthString);
                CapturarSecreto(Bancario.TerminalConfig.KEY_CALLBACK_SECRET, ntp.CallbackSecret);
                CapturarSecreto(Bancario.TerminalConfig.KEY_DEV_API_KEY, ntp.DevolucionApiKey);
                B(Bancario.MercadoPagoPointConfig.KEY_HABILITADA, _chkMpHab);
                // The second provider's token also goes through CapturarSecreto, taken from the
                // raw text box.
                CapturarSecreto(Bancario.MercadoPagoPointConfig.KEY_ACCESS_TOKEN, _txtMpToken.Text);
                T(Bancario.MercadoPagoPointConfig.KEY_TERMINAL_ID, _txtMpTerminal);
                T(Bancario.MercadoPagoPointConfig.KEY_STORE_ID, _txtMpStore);
                T(Bancario.MercadoPagoPointConfig.KEY_POS_ID, _txtMpPos);
                N(Bancario.MercadoPagoPointConfig.KEY_TIMEOUT_SEG, (int)_spnMpTimeout.Value);
                B(Bancario.MercadoPagoPointConfig.KEY_PRINT_ON_TERMINAL, _chkMpImprimeTerminal);
                // Index 1 and 2 store the two provider names written in the switch. Any other
                // index, including -1, stores NINGUNO.
                Capturar(Bancario.TerminalFactory.KEY_PROVEEDOR, _cmbTermProveedor.SelectedIndex switch { 1 => "NETPAY", 2 => "MERCADOPAGO", _ => "NINGUNO" });
            }

            if (Toca(Pestana.Hibrido))
            {
                // La cadena local y la remota viven en el conexion.ini de esta caja (cifradas): se escriben tras guardar.
                string cadenaLocal = ConstruirCadenaLocalDesdeForm();
                // The hybrid flag is written as "1"/"0" into the general ini section, not as
                // TRUE/FALSE.
                string activo = _chkHibActivo.Checked ? "1" : "0";
                // The remote string is taken untrimmed, exactly as typed.
                string remota = _txtSyncRemoto.Text;
                // The lambda uses the three locals, so the ini gets the values read here even
                // though it runs after the save.
                TrasGuardar("el modo híbrido en el conexion.ini de esta caja", () =>
                {
                    AppConfig.SetGeneral("HIBRIDO_ACTIVO", activo);
                    EscribirCadenaSiCambia("HIBRIDO_LOCAL_CS", cadenaLocal);
                    EscribirCadenaSiCambia("SYNC_REMOTO_CS", remota);
                });
            }

            if (Toca(Pestana.Dispositivos))
            {
                // Every key is prefixed with DEV_, the device code and an underscore, so the
                // device code VISOR gives DEV_VISOR_HABILITADO and DEV_VISOR_PUERTO_COM.
                foreach (var def in _serialDevices.Values)
                {
                    var prefijo = "DEV_" + def.DeviceCode + "_";
                    // A null control means that device has no such field, and its key is skipped
                    // rather than written empty.
                    if (def.Habilitado != null) B(prefijo + "HABILITADO", def.Habilitado);
                    if (def.Puerto != null) T(prefijo + "PUERTO_COM", def.Puerto);
                    if (def.BaudRate != null) T(prefijo + "BAUD", def.BaudRate);
                    if (def.Paridad != null) T(prefijo + "PARIDAD", def.Paridad);
                    if (def.BitsDatos != null) T(prefijo + "BITS_DATOS", def.BitsDatos);
                    if (def.BitsParo != null) T(prefijo + "BITS_PARO", def.BitsParo);
                    if (def.Handshake != null) T(prefijo + "HANDSHAKE", def.Handshake);
                    // Read and write timeouts are truncated to integers.
                    if (def.TimeoutLectura != null) N(prefijo + "TIMEOUT_LECTURA", (int)def.TimeoutLectura.Value);
                    if (def.TimeoutEscritura != null) N(prefijo + "TIMEOUT_ESCRITURA", (int)def.TimeoutEscritura.Value);
                    // The extra parameter is stored under the device's own ExtraKey after the
                    // prefix.
                    if (def.ParametroExtra != null) T(prefijo + def.ExtraKey, def.ParametroExtra);
                    // El modo de la impresora se elige en Tickets y formatos; el visor, además, con su tipo.
                    if (def.DeviceCode == "VISOR")
                        Capturar(prefijo + "MODO", _cmbVisorTipo?.SelectedIndex == 1 ? "PANTALLA" : def.ToggleOpos.IsOn ? "OPOS" : string.Empty);
                    else if (def.DeviceCode != "IMPRESORA")
                        Capturar(prefijo + "MODO", def.ToggleOpos.IsOn ? "OPOS" : string.Empty);
                    // The OPOS name and ProgId are captured for every device, including the
                    // printer, whose mode is skipped above.
                    T(prefijo + "OPOS_NOMBRE", def.OposNombre);
                    T(prefijo + "OPOS_PROGID", def.OposProgId);
                }
                // The display and drawer controls may be absent, so each key is written only when
                // its control exists.
                if (_spnVisorMonitor != null) N("DEV_VISOR_MONITOR", (int)_spnVisorMonitor.Value);
                if (_txtVisorImagen != null) T("DEV_VISOR_IMAGEN", _txtVisorImagen);
                if (_spnVisorImagenSegundos != null) I("DEV_VISOR_IMAGEN_SEGUNDOS", _spnVisorImagenSegundos.EditValue);
                if (_txtVisorTitulo != null) T("DEV_VISOR_TITULO", _txtVisorTitulo);
                if (_spnVisorColumnas != null) N("DEV_VISOR_COLUMNAS", (int)_spnVisorColumnas.Value);
                if (_txtVisorReposo1 != null) T("DEV_VISOR_REPOSO1", _txtVisorReposo1);
                if (_txtVisorReposo2 != null) T("DEV_VISOR_REPOSO2", _txtVisorReposo2);
                // The caption "Puerto COM" stores COM. Any other caption stores IMPRESORA.
                if (_cmbCajonMetodo != null) Capturar("DEV_CAJON_METODO", _cmbCajonMetodo.Text == "Puerto COM" ? "COM" : "IMPRESORA");
                if (_cmbCajonTipoComando != null) T("DEV_CAJON_TIPO_COMANDO", _cmbCajonTipoComando);
                if (_cmbBasculaModelo != null) T("DEV_BASCULA_MODELO", _cmbBasculaModelo);
                // Both sides are trimmed and compared ordinally, so the key is written
                // company-wide and hidden only when it really differs from the stored global
                // value.
                if (_txtHuellaKey != null && !string.Equals(_txtHuellaKey.Text.Trim(), (_configService.GetGlobal("HUELLA_KEY") ?? string.Empty).Trim(), StringComparison.Ordinal))
                    CapturarGlobal("HUELLA_KEY", _txtHuellaKey.Text.Trim(), ConfigAlcanceService.ModoGlobal.TablaBase, oculta: true);
            }

            // Secciones de Módulos que se cargan una sola vez: sus secretos y el siguiente folio de recargas.
            if (_txtIaApiKey != null)
                CapturarSecreto("Claude_ApiKey", _txtIaApiKey.Text);
            // This token is rewritten only when a plain value was kept at load and the trimmed
            // text now differs from it.
            if (_txtBanxicoToken != null && _secretoCargadoEnClaro.TryGetValue("BANXICO_SIE_TOKEN", out string? banxico)
                && !string.Equals(banxico, _txtBanxicoToken.Text.Trim(), StringComparison.Ordinal))
                CapturarSecreto("BANXICO_SIE_TOKEN", _txtBanxicoToken.Text);
            // The recharge credentials are captured only when this section's controls were built.
            if (_txtEmidaEndpoint != null)
            {
                CapturarSecreto("EmidaTerminalId", _txtEmidaTerminalId.Text);
                CapturarSecreto("EmidaClerkId", _txtEmidaClerkId.Text);
                CapturarSecreto("EmidaMerchantId", _txtEmidaMerchantId.Text);
                // The folio is pushed only when it differs from the baseline and a terminal id is
                // present. After the save the baseline becomes what SubirSiguiente returns.
                int folio = (int)_spnEmidaInvoice.Value;
                string terminal = _txtEmidaTerminalId.Text.Trim();
                if (folio != _emidaInvoiceBaseline && terminal.Length > 0)
                    TrasGuardar("el siguiente folio de recargas", () => _emidaInvoiceBaseline = new Recargas.InvoiceManager(terminal).SubirSiguiente(folio));
            }
        }
    }
}

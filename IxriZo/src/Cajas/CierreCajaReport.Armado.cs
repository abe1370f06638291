using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Drawing.Printing;
using IxriZo.Helpers;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Core.Ventas;
using IxriZo.Core.Impresion;
using IxriZo.Impresion;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport : XtraReport
    {
        /// <summary>
        /// Partes del corte cuyo desglose no se pudo leer completo.
        /// </summary>
        private readonly List<string> _apartadosIlegibles = new List<string>();

        private readonly FormatoImpresion _papel;
        private readonly IxriZo.Configuracion.EmpresaIdentidad _empresa;

        // Ocultar los importes del corte (parámetro CORTE_OCULTA_IMPORTES) sólo aplica al
        // corte que se está imprimiendo al momento: el corte X (inventario en ceros). El
        // corte Z es el cierre definitivo y siempre imprime sus importes completos, por
        // eso esta bandera queda apagada fuera de _enVivo.
        private readonly bool _enVivo;

        private readonly bool _ocultaImportes;

        // Impresión - proporciones de las ternas (valor|concepto|importe) de ROLLO TÉRMICO.
        private const float PropTernaDer = 0.32f;
        private const float PropTernaIzq = 0.20f;
        private string _folioVtaIni;
        private string _folioVtaFin;

        internal const string ClaveFormaPagoDocumento = "CORTE_DESGLOSE_FORMA_PAGO";

        private const int MinCaracteresArticulo = 18;

        // Conservado por compatibilidad; el constructor real es el de 4 parámetros.
        public CierreCajaReport(DataRow cierre, DataTable denominaciones)
            : this(cierre, denominaciones, false, null)
        { }

        public CierreCajaReport(DataRow cierre, DataTable denominaciones, bool enVivo, FormatoImpresion? papel)
        {
            base.DisplayName = "CierreCaja_" + cierre["id"].ToString();
            _enVivo  = enVivo;
            // Without an explicit format, the one configured under FORMATO_IMPRESION_CORTE is
            // used. The live corte then overrides any sheet format with 80 mm thermal.
            _papel   = papel ?? FormatoImpresion.Para("FORMATO_IMPRESION_CORTE");
            // Con la caja abierta el corte siempre sale en rollo térmico.
            if (_enVivo && !_papel.EsTermico)
                _papel = FormatoImpresion.De(TipoFormatoImpresion.Termico80);
            // Con la parametrización puesta, al abrir la caja el corte sale sin importes para
            // poder inventariar todo el dinero real (Caja/ArqueoCaja).
            _ocultaImportes = _enVivo && IxriZo.Cajas.CorteCandados.CorteXOcultaImportes();
            base.PaperKind   = _papel.PaperKind;
            if (_papel.EsTermico) base.PageWidth = _papel.PageWidth;
            // Thermal paper uses a fixed 8 for the top and bottom margins. Sheet paper takes its
            // margin from the format. The same value also sizes the top and bottom margin bands.
            int mar          = _papel.EsTermico ? 8 : _papel.Margen;
            base.Margins     = new Margins(_papel.MargenIzquierdo, _papel.MargenDerecho, mar, mar);

            TopMarginBand      top     = new TopMarginBand { HeightF = mar };
            DetailBand         det     = new DetailBand { HeightF = 0 };
            ReportFooterBand   f       = new ReportFooterBand { HeightF = 0 };
            // Las hojas aún no saben calcular su alto: se abre generoso y
            // CierreCajaHojaReport.Pintar lo réduce a lo que realmente ocupa.
            ReportHeaderBand   rhBand  = new ReportHeaderBand { HeightF = 2000 };
            // The band order is top margin, header, detail, report footer, then the sheet page
            // footer if any, then bottom margin.
            List<Band> bandas = new List<Band> { top, rhBand, det, f };
            // El pie de página de hoja (folio | página | fecha) sólo en impresión de hoja.
            if (!_papel.EsTermico) bandas.Add(PiePaginaHoja(cierre));
            bandas.Add(new BottomMarginBand { HeightF = mar });
            base.Bands.AddRange(bandas.ToArray());
            // _empresa has to be read before Reunir, because Reunir passes it to
            // ObtenerInfoTienda. If reading it failed, it is null at this point.
            _empresa = LeerEmpresa();

            var corte = Reunir(cierre, denominaciones);
            if (_papel.EsTermico)
                PintarRollo(rhBand, corte);
            else
                CierreCajaHojaReport.Pintar(this, rhBand, corte, _papel);

            if (_papel.EsTermico)
            {
                // The usable height is both margins plus the three bands, e.g. 8*2 + 612.4 + 0 + 0
                // = 628.4, which becomes a 629 page height.
                float altoUtil = mar * 2 + rhBand.HeightF + det.HeightF + f.HeightF;
                // El alto de página se redondea hacia arriba: si quedaba 1 px corto el motor
                // partía el cuadro del total en dos páginas y sobraba una hoja en blanco.
                base.PageHeight = (int)Math.Ceiling((double)altoUtil);
                // This only runs for thermal paper. Sheet paper keeps the fixed height of its
                // PaperKind and breaks into pages.
                base.RollPaper  = true;   // alto = contenido, largo variable (rollo de papel)
            }
            // El corte se genera solo, sin preguntar nada.
            base.RequestParameters = false;
            // This runs last, after painting, with _empresa possibly null.
            ParametrosEmpresa.Aplicar(this, _empresa);
        }

        private static IxriZo.Configuracion.EmpresaIdentidad LeerEmpresa()
        {
            // Any exception from building the identity is logged and turned into null. The corte
            // still prints without the company data.
            try { return new IxriZo.Configuracion.EmpresaIdentidad(); }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "[CierreCajaReport] No se pudo leer la identidad de la empresa; el corte sale sin esos datos.",
                    ex);
                return null;
            }
        }

        // Pie de página de la hoja: corte, caja y fecha a la izquierda; página a la derecha.
        private PageFooterBand PiePaginaHoja(DataRow cierre)
        {
            // An empty folio or caja prints as empty text in the footer rather than failing.
            string folio   = cierre["id"]?.ToString() ?? string.Empty;
            string caja    = cierre["numero_caja"]?.ToString() ?? string.Empty;
            DateTime fecha = ToDate(cierre["fecha_cierre"]);
            var band = new PageFooterBand { HeightF = 16f };
            band.Controls.Add(new XRLabel
            {
                Text      = string.Format("Corte {0} - Caja {1} - {2}", folio, caja, IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(fecha)),
                BoundsF   = new System.Drawing.RectangleF(0, 2f, _papel.AnchoCaption, 12f),
                Font      = new System.Drawing.Font("Tahoma", 7f),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                ForeColor = System.Drawing.Color.DimGray,
                WordWrap  = false
            });
            band.Controls.Add(new XRPageInfo
            {
                PageInfo       = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
                Format         = "Página {0} de {1}",
                BoundsF        = new System.Drawing.RectangleF(_papel.AnchoCaption, 2f, _papel.AnchoValor, 12f),
                Font           = new System.Drawing.Font("Tahoma", 7f),
                TextAlignment  = DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                ForeColor      = System.Drawing.Color.DimGray
            });
            return band;
        }

        // Todo el dato del corte se junta aquí.
        private CorteDatos Reunir(DataRow cierre, DataTable denominaciones)
        {
            DateTime fechaApertura = ToDate(cierre["fecha_apertura"]);
            DateTime fechaCierre   = ToDate(cierre["fecha_cierre"]);
            decimal montoInicial   = ToDec(cierre["monto_inicial"]);
            decimal efectivoContado= ToDec(cierre["efectivo_contado"]);

            // El corte se acota por la caja, la tienda y la apertura del cierre.
            int? idEpocaCorte = LeerIdScope(cierre, "id_caja");
            int? idTiendaCorte = LeerIdScope(cierre, "id_tienda");
            int? idAperturaCorte = LeerIdScope(cierre, "apertura_id");

            _folioVtaIni = ToStr(cierre, "folio_venta_ini");
            _folioVtaFin = ToStr(cierre, "folio_venta_fin");
            var tienda = ObtenerInfoTienda(_empresa);
            // Sin folios guardados en el cierre, los rangos se leen del periodo del corte.
            string rangoNotas = HayFolios
                ? _folioVtaIni + " al " + _folioVtaFin
                : ObtenerRango("Ventas", "Folio", "Fecha", fechaApertura, fechaCierre, "ISNULL(Cancelada,0) = 0", idEpocaCorte, idTiendaCorte);
            string rangoPagos = ObtenerRango("Pagos", "IdPago", "Fecha", fechaApertura, fechaCierre, "UPPER(ISNULL(Tipo,'')) = 'PAGO'", idEpocaCorte, idTiendaCorte);
            string rangoMovimientos = ObtenerRango("MovimientosCaja", "IdMovimiento", "Fecha", fechaApertura, fechaCierre, "Tipo IN ('Retiro','Incremento')", idEpocaCorte, idTiendaCorte);
            var iva = ObtenerDesgloseIva(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);

            CajaService.FoliosDelTurno foliosTurno;
            // If reading the turno folios fails, only a debug message is logged and an empty
            // FoliosDelTurno is used. The folios stored on the cierre still take priority in the
            // ranges below.
            try
            {
                // The connection is opened only for this call and is disposed before the rest of
                // the queries run.
                using (SqlConnection conn = SqlConnectionFactory.OpenNew())
                {
                    foliosTurno = CajaService.FoliosDelTurnoPorFrontera(
                        conn,
                        null,
                        idTiendaCorte ?? Program.IdTienda,
                        idEpocaCorte,
                        idAperturaCorte);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CierreCajaReport] folios del turno: " + ex.Message, null);
                foliosTurno = new CajaService.FoliosDelTurno();
            }

            CorteDatos corte = new CorteDatos
            {
                TiendaNombre    = tienda.Item1,
                TiendaDireccion = tienda.Item2,
                TiendaContacto  = tienda.Item3,
                TiendaRfc       = tienda.Item4,
                NumeroCaja      = cierre["numero_caja"]?.ToString() ?? "",
                FolioCorte      = cierre["id"]?.ToString() ?? "",
                Cajero          = cierre["usuario"]?.ToString() ?? string.Empty,
                FechaApertura   = fechaApertura,
                FechaCierre     = fechaCierre,
                RangoNotas      = RangoFolios(ToStr(cierre, "folio_venta_ini"), ToStr(cierre, "folio_venta_fin"), rangoNotas),
                RangoFacturas   = RangoFolios(ToStr(cierre, "folio_factura_ini"), ToStr(cierre, "folio_factura_fin"), "Sin operaciones"),
                RangoPagos      = rangoPagos,
                RangoAlmacen    = RangoFolios(ToStr(cierre, "folio_alm_ini"), ToStr(cierre, "folio_alm_fin"), RangoFolios(foliosTurno.AlmIni, foliosTurno.AlmFin, "Sin operaciones")),
                RangoPedidos    = RangoFolios(ToStr(cierre, "folio_pedido_ini"), ToStr(cierre, "folio_pedido_fin"), RangoFolios(foliosTurno.PedIni, foliosTurno.PedFin, "Sin operaciones")),
                RangoCotizaciones = RangoFolios(ToStr(cierre, "folio_cotiz_ini"), ToStr(cierre, "folio_cotiz_fin"), RangoFolios(foliosTurno.CotIni, foliosTurno.CotFin, "Sin operaciones")),
                RangoMovimientos = RangoFolios(ToStr(cierre, "folio_mov_ini"), ToStr(cierre, "folio_mov_fin"), rangoMovimientos),
                EfectivoContado = efectivoContado,
                Denominaciones  = denominaciones,
                // "No desglosar los impuestos" apagada: salen las tres líneas
                // (subtotal, IVA y total).
                DesglosaIva     = !SeccionPrendida("CORTE_NO_DESGLOSA_IMPUESTOS"),
                Iva             = iva
            };

            var tbl           = ObtenerDesglosePorFormaPago(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, ToStr(cierre, "folio_venta_ini"), ToStr(cierre, "folio_venta_fin"), out bool ventasIlegibles);
            // Every entry added to _apartadosIlegibles names a part whose breakdown came back
            // incomplete. The report keeps going with whatever was read.
            if (ventasIlegibles) _apartadosIlegibles.Add("el desglose de cobros por forma");
            // Lo que sale o entra de caja (retiros, incrementos, cobranza y devoluciones)
            // por forma de pago.
            var tblMovimientos = ObtenerMovimientosPorFormaDelCierre(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, idAperturaCorte, out bool movsIlegibles);
            if (movsIlegibles) _apartadosIlegibles.Add("los retiros, incrementos y devoluciones");
            decimal cambioPeriodo = ObtenerCambioPeriodo(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);

            // De qué se clasificó cada forma: la tabla de cobros ya trae marcada esa
            // clasificación.
            var esEfectivoPorNombre = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow rf in tbl.Rows)
            {
                string nom = rf["FormaPago"]?.ToString() ?? "";
                bool ef = rf.Table.Columns.Contains("EsEfectivo")
                          && rf["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(rf["EsEfectivo"]);
                if (!string.IsNullOrWhiteSpace(nom)) esEfectivoPorNombre[nom] = ef;
            }

            // A forma that is absent from the cobros table counts as not efectivo here.
            bool EsEfectivo(string nombre) => esEfectivoPorNombre.TryGetValue(nombre, out bool ef) && ef;

            var formas = new List<CorteCajaCalculo.FormaMovto>();
            foreach (DataRow row in tbl.Rows)
            {
                string nombre = row["FormaPago"]?.ToString() ?? "";
                // Rows with a blank FormaPago are dropped from the calculation. The same rule
                // applies to the movements rows below.
                if (string.IsNullOrWhiteSpace(nombre)) continue;
                formas.Add(new CorteCajaCalculo.FormaMovto
                {
                    Nombre    = nombre,
                    EsEfectivo = EsEfectivo(nombre),
                    Cobrado   = ToDec(row["Total"]),
                    Devuelto  = 0
                });
            }
            // El fondo de caja va en la forma que resuelve el cierre; nunca se asume
            // "Efectivo".
            var fondoForma = ResolverFormaFondo(cierre);
            string nombreFondo = fondoForma.Item1;
            bool fondoEsEfectivo = fondoForma.Item2;
            // The opening fund is added onto the matching forma's SaldoInicial if that forma
            // already has a row. Otherwise it gets a row of its own. For example, a 500 fund in
            // "Efectivo" with 3,200 cobrado leaves that row at SaldoInicial 500 and Cobrado 3,200.
            var fondoFila = formas.FirstOrDefault(f => string.Equals(f.Nombre, nombreFondo, StringComparison.OrdinalIgnoreCase));
            if (fondoFila != null) fondoFila.SaldoInicial += montoInicial;
            else formas.Add(new CorteCajaCalculo.FormaMovto { Nombre = nombreFondo, EsEfectivo = fondoEsEfectivo, SaldoInicial = montoInicial });

            // Retiros, incrementos, cobranza, anticipos, monedero, traspasos y
            // devoluciones: todo lo que sale o entra por forma de pago.
            foreach (DataRow row in tblMovimientos.Rows)
            {
                string nom = row["FormaPago"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(nom)) continue;
                decimal retiros   = ToDec(row["Retiros"]);
                decimal incrementos = ToDec(row["Incrementos"]);
                decimal cobranza  = ToDec(row["Cobranza"]);
                // These four columns are optional in the movements table, and a missing column
                // counts as 0. Retiros, Incrementos, Cobranza and Devuelto must always be present.
                decimal anticipos        = tblMovimientos.Columns.Contains("Anticipos") ? ToDec(row["Anticipos"]) : 0m;
                decimal monederoEnsayo   = tblMovimientos.Columns.Contains("Monedero")  ? ToDec(row["Monedero"])  : 0m;
                decimal traspasosEnviados   = tblMovimientos.Columns.Contains("TraspasosEnviados")   ? ToDec(row["TraspasosEnviados"])   : 0m;
                decimal traspasosRecibidos  = tblMovimientos.Columns.Contains("TraspasosRecibidos")  ? ToDec(row["TraspasosRecibidos"])  : 0m;
                decimal devuelto  = ToDec(row["Devuelto"]);
                // When a forma already exists, its amounts are summed onto it and its EsEfectivo
                // stays as the cobros table set it. Only a new forma takes EsEfectivo from the
                // movements row.
                var fila = formas.FirstOrDefault(f => string.Equals(f.Nombre, nom, StringComparison.OrdinalIgnoreCase));
                if (fila != null) { fila.Retiros += retiros; fila.Incrementos += incrementos; fila.Cobranza += cobranza; fila.Anticipos += anticipos; fila.Monedero += monederoEnsayo; fila.TraspasosEnviados += traspasosEnviados; fila.TraspasosRecibidos += traspasosRecibidos; fila.Devuelto += devuelto; }
                else formas.Add(new CorteCajaCalculo.FormaMovto
                {
                    Nombre   = nom,
                    EsEfectivo = row["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(row["EsEfectivo"]),
                    Cobrado  = 0,
                    Devuelto = devuelto,
                    Retiros  = retiros,
                    Incrementos = incrementos,
                    Cobranza = cobranza,
                    Anticipos = anticipos,
                    Monedero  = monederoEnsayo,
                    TraspasosEnviados = traspasosEnviados,
                    TraspasosRecibidos = traspasosRecibidos
                });
            }

            var restCredito = ObtenerCreditoOtorgado(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte,
                ToStr(cierre, "folio_venta_ini"), ToStr(cierre, "folio_venta_fin"), idAperturaCorte);
            corte.CreditoOtorgado = restCredito.Credito;
            // Las formas del catálogo que no aparecen arriba también salen en renglón propio.
            AgregarRubrosDelCatalogo(formas, restCredito);

            // Cobranza de clientes a cuenta sin movimiento de caja: entra por forma. Sólo
            // en vivo.
            if (_enVivo && idTiendaCorte.HasValue)
            {
                foreach (var (formaCxc, totalCxc, efCxc) in CajaService.CobranzaSinMovimientoPorForma(idTiendaCorte.Value, idEpocaCorte, idAperturaCorte))
                {
                    var fila = formas.FirstOrDefault(f => string.Equals(f.Nombre, formaCxc, StringComparison.OrdinalIgnoreCase));
                    if (fila != null) fila.Cobranza += totalCxc;
                    else formas.Add(new CorteCajaCalculo.FormaMovto { Nombre = formaCxc, EsEfectivo = efCxc, Cobranza = totalCxc });
                }
            }

            // Calcular has to run after every row is in place: cobros, fondo, movements, catalog
            // rubros and live cobranza. Anything added to formas after this point would not be
            // counted.
            var calculando = CorteCajaCalculo.Calcular(cambioPeriodo, formas);
            corte.Calculo = calculando;
            corte.Cambio = cambioPeriodo;
            // La comisión bancaria se calcula con la misma tabla de desglose del corte,
            // por el mes de apertura.
            corte.ComisionBancaria = ComisionBancariaService.Calcular(tbl, fechaApertura);
            // In a live corte the cash has not been handed over yet. Contado and the difference
            // therefore print as 0, and only the expected amount is calculated.
            if (_enVivo)
            {
                corte.EfectivoEsperado = calculando.EfectivoEsperado;
                corte.EfectivoContado  = 0.0m;                       // todavía no se entrega
                corte.DiferenciaArqueo = 0.0m;
            }
            else
            {
                corte.EfectivoEsperado = ToDec(cierre["efectivo_esperado"]);
                // Without a diferencia column, the difference is contado minus the stored expected
                // amount. For example, 1,000 - 1,050 = -50.
                corte.DiferenciaArqueo = cierre.Table.Columns.Contains("diferencia")
                    ? ToDec(cierre["diferencia"])
                    : efectivoContado - corte.EfectivoEsperado;
            }

            // Devoluciones del turno por forma de pago.
            corte.TotalDevuelto = tblMovimientos.AsEnumerable().Sum(r => ToDec(r["Devuelto"]));

            var resumen = ObtenerResumenOperaciones(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, ToStr(cierre, "folio_venta_ini"), ToStr(cierre, "folio_venta_fin"));
            corte.NumVentas         = resumen.NumVentas;
            corte.NumEliminaciones  = resumen.NumEliminaciones;
            corte.NumDevoluciones   = resumen.NumDevoluciones;
            corte.NumFacturas       = resumen.NumFacturas;
            if (SeccionPrendida("CORTE_IMPRIME_TOTALES_OPERACIONES"))
                corte.EgresosCompras    = CajaService.EgresosComprasEfectivo(idTiendaCorte ?? Program.IdTienda, fechaApertura, fechaCierre);
            corte.RetirosCompras = CajaService.ObtenerRetirosComprasPorForma(fechaApertura, fechaCierre, idAperturaCorte, idEpocaCorte, idTiendaCorte);
            corte.CancelacionesPago = CajaService.ObtenerCancelacionesPagoPorForma(fechaApertura, fechaCierre, idAperturaCorte, idEpocaCorte, idTiendaCorte);
            // A cierre whose fechaCierre is not after fechaApertura is passed with no end date
            // (null).
            corte.DesgloseRepartidor = IxriZo.Pedidos.DesgloseRepartidorService.Obtener(idTiendaCorte ?? Program.IdTienda, idEpocaCorte, idAperturaCorte,
                fechaApertura, fechaCierre > fechaApertura ? (DateTime?)fechaCierre : null, restCredito.Renglones);
            if (SeccionPrendida("CORTE_IMPRIME_DESGLOSE_OPERACIONES"))
            {
                // FormaPagoPorDocumento has to be set before ObtenerOperaciones, because that same
                // value is passed in. Both keep their defaults when the section is off.
                corte.FormaPagoPorDocumento = SeccionPrendida(ClaveFormaPagoDocumento);
                corte.Operaciones           = ObtenerOperaciones(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, corte.FormaPagoPorDocumento, out bool formaIlegible);
                corte.FormaPagoIlegible     = formaIlegible;
            }
            if (SeccionPrendida("CORTE_IMPRIME_ARTICULOS_VENDIDOS"))
            {
                corte.Articulos = ObtenerArticulosVendidos(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);
            }
            // Ventas por agrupador. Cada sección es independiente.
            foreach (var (propuesta, claveSeccion, campoAgrupador, tablaCatalogo) in CorteAgrupadorSql.Secciones)
            {
                if (!SeccionPrendida(claveSeccion)) continue;
                // Agrupados stays null unless at least one agrupador section is on. The null check
                // below relies on that.
                corte.Agrupados ??= new List<SeccionAgrupadaCorte>();
                corte.Agrupados.Add(ObtenerVentasPorAgrupador(propuesta, campoAgrupador, tablaCatalogo,
                    fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte));
            }
            // Devoluciones del turno, junto con las ventas por artículo y por agrupador.
            if (corte.Agrupados != null || corte.Articulos != null)
            {
                DevolucionesCorte dvel = ObtenerDevolucionesTurno(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);
                corte.DevolucionesVendidos = dvel;
                if (corte.Agrupados != null)
                    foreach (var sec in corte.Agrupados) sec.Devoluciones = dvel;
            }
            if (SeccionPrendida("CORTE_IMPRIME_RETIROS"))
            {
                corte.Retiros     = ObtenerMovimientosDetalle("Retiro",     fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, idAperturaCorte);
                corte.Incrementos = ObtenerMovimientosDetalle("Incremento", fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte, idAperturaCorte);
            }
            // Tiempo aire del turno. Sale si la sección está prendida o si hay recargas
            // sin cobrar.
            {
                bool secTiempoAire = SeccionPrendida("CORTE_IMPRIME_TIEMPO_AIRE");
                var tiempoAire = Recargas.RecargaRepository.ObtenerResumenPorPeriodo(fechaApertura, idEpocaCorte, idTiendaCorte, fechaCierre);
                // A null SinCobrar counts as 0. With the section off and nothing unpaid,
                // TiempoAire stays unset.
                if (secTiempoAire || tiempoAire.SinCobrar.GetValueOrDefault() > 0)
                {
                    corte.TiempoAire = tiempoAire;
                    // Si la sección está apagada pero hay recargas sin cobrar, sólo se
                    // avisan esas.
                    corte.TiempoAireSoloSinCobrar = !secTiempoAire;
                }
            }
            if (SeccionPrendida("CORTE_IMPRIME_DESCUENTOS"))
            {
                corte.Descuentos = ObtenerDescuentosTurno(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);
            }
            // The restaurant part is read on every corte, with no section switch.
            corte.Restaurante = ObtenerRestaurante(fechaApertura, fechaCierre, idEpocaCorte, idTiendaCorte);
            if (SeccionPrendida("CORTE_IMPRIME_COTIZACIONES_PENDIENTES"))
                corte.Cotizaciones = ObtenerCotizacionesPendientes(idTiendaCorte);

            return corte;
        }
    }
}

/*
 * Imports a collector file of key, quantity, cost and lot-or-size rows into this inventory
 * movement form. ImportarDesdeColector requires an origin warehouse and reads the file. It
 * resolves each key against the catalog with ResolverDelCatalogo, which fills per-article size and
 * lot lists from static caches, and for purchases fills provider and warehouse costs. It then
 * builds a plan with ImportacionMovimiento.Planear and shows it. Only after the user confirms does
 * AgregarRenglonImportado feed each accepted line through the normal capture box and
 * btnAgregar_Click. _importandoColector, _lotePreset, _tallaPreset and _asignacionDiferida are set
 * only while those lines are being added and are always reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using IxriZo.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Devoluciones;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Trazabilidad;
using Application = System.Windows.Forms.Application;
using ArticuloBuscadorPos = IxriZo.Articulos.ArticuloBuscadorPos;
using Color = System.Drawing.Color;
using ComboBox = System.Windows.Forms.ComboBox;
using CommonDialog = System.Windows.Forms.CommonDialog;
using Control = System.Windows.Forms.Control;
using DataRowState = System.Data.DataRowState;
using DialogResult = System.Windows.Forms.DialogResult;
using Exception = System.Exception;
using FileDialog = System.Windows.Forms.FileDialog;
using MessageBox = DevExpress.XtraEditors.XtraMessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using Task = System.Threading.Tasks.Task;
using TextEdit = DevExpress.XtraEditors.TextEdit;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        /// <summary>
        /// True only while ImportarDesdeColector is adding the plan's accepted lines; a finally
        /// block resets it even if adding throws.
        /// </summary>
        private bool _importandoColector;
        private const string TituloImportar = "Importar archivo";
        /// <summary>
        /// When not null, RenglonesSinGuardar counts it as one extra unsaved row on top of the
        /// detail table.
        /// </summary>
        private PartidaEnCaptura _partidaEnCaptura;
        private IxriZo.Compras.MonedaCompraUi _monedaCompra;
        private CapturaEnMoneda _capturaEnMoneda;
        private bool _guardandoMovimiento;
        private readonly int _idArticuloInicial;
        private bool _iniciarEnDevolucion;
        private string _folioConsultaAlAbrir;
        /// <summary>
        /// Read by ResolverCostosConocidos as the provider id; a value of zero or less skips the
        /// provider cost lookup.
        /// </summary>
        private int _entidadMovimientoId;
        private int _idOrdenCompraRef;
        /// <summary>
        /// While true, gridViewDetalle_DoubleClick does nothing, so a loaded query cannot have its
        /// rows corrected.
        /// </summary>
        private bool _consultaCargada;
        private bool _cargandoConsulta;
        private InventarioService.MovimientoConsulta _docConsultado;
        private IxriZo.Compras.CfdiXml.CfdiComprobante _cfdiImportado;
        private List<IxriZo.Compras.CfdiXml.ConceptoMapeado> _mapeosImportados;
        private bool _impuestosDesdeXml;
        private decimal _xmlIeps;
        private decimal _xmlSubtotal;
        private decimal _xmlImpuestos;
        private decimal _xmlTotal;
        private decimal _xmlDescuento;
        private int _idVentaDevolucion;
        private string _avisoPuntosDevolucion;
        private bool _suppressCellChange;
        private int _idArticuloSeleccionado;
        private string _folioPrevio;
        private int _versionFolioPrevio;
        private int _idVentaPrecarga;
        private int _idArticuloCostoPrecargado;
        private int _idAlmacenCostoPrecargado;
        private bool _costoTecleado;
        private bool _suprimirEventoCosto;
        private bool _omitirPreciosResto;
        private bool _avisoPrecioCentralDado;
        private bool _seleccionarFolioAlSoltar;
        private bool _codigoYaConvirtioUnidad;
        private bool _unidadPrevEntrada;
        private bool _suprimirEventoUnidad;
        private List<decimal?> _netoPorRenglon;
        private List<(decimal, decimal)?> _impuestoPorRenglon;
        private int _idArticuloDevolviblePrecargado;
        private bool _permiteCapturarOtro;
        private (string, int)? _siguienteCaptura;
        private int _idAlmacenInicial;
        private bool _cerrandoTrasGuardar;
        private CompraCajaResultado _planCajaCompra;
        private string _exprUltCostoExist;
        private bool _exprUltCostoInit;
        /// <summary>
        /// Lot value for the line being imported. AgregarRenglonImportado sets it just before the
        /// add and clears it in its finally block.
        /// </summary>
        private string _lotePreset;
        /// <summary>
        /// True while an imported line is added without a lot or size, so the value is requested at
        /// save time instead.
        /// </summary>
        private bool _asignacionDiferida;
        /// <summary>
        /// Size value for the line being imported. It follows the same set-then-clear lifetime as
        /// _lotePreset.
        /// </summary>
        private string _tallaPreset;
        private decimal _valorDevolucionLanvevik;
        private ReembolsoPlan _planReembolso;
        private string _valeGenerado;
        private decimal _valeImporte;
        private PlanReintegro _reintegroPendiente;
        private const string OrigenDevolucion = "Devolucion";
        private long _idDevolucionKardex;
        internal const string OrigenDevolucionSinTicket = "DevolucionSinTicket";
        private int _idCompraDevProv;
        private DevolucionValuacionService.TicketDevolucion _ticketValuacion;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private System.Windows.Forms.TableLayoutPanel tlpTitulo;
        private LabelControl lblTitulo;
        private System.Windows.Forms.FlowLayoutPanel flowFolio;
        private LabelControl _lblFolioConsulta;
        private TextEdit _txtFolioConsulta;
        private SimpleButton _btnConsultarFolio;
        private System.Windows.Forms.FlowLayoutPanel flowInfo;
        private LabelControl lblFechaHora;
        private LabelControl txtFechaHora;
        private LabelControl lblUsuarioLbl;
        private LabelControl txtUsuario;
        private GroupControl grpEncabezado;
        private System.Windows.Forms.TableLayoutPanel tlpEncabezado;
        private LabelControl lblTipoMovimiento;
        private ComboBoxEdit cmbTipoMovimiento;
        private LabelControl lblAlmacenOrigen;
        private LookUpEdit lueAlmacenOrigen;
        private System.Windows.Forms.FlowLayoutPanel flowEntidad;
        private LabelControl _lblEntidadMovimiento;
        private TextEdit _txtEntidadMovimiento;
        private SimpleButton _btnBuscarEntidad;
        private LabelControl lblAlmacenDestino;
        private LookUpEdit lueAlmacenDestino;
        private LabelControl _lblClienteDev;
        private LookUpEdit _lueClienteDev;
        private LabelControl lblReferencia;
        private TextEdit txtReferencia;
        private LabelControl lblObservaciones;
        private MemoEdit txtObservaciones;
        private LabelControl lblUuidCfdi;
        private TextEdit txtUuidCfdi;
        private System.Windows.Forms.FlowLayoutPanel flowAccionesEnc;
        private SimpleButton _btnBuscarTicketDev;
        private SimpleButton _btnCargarOrden;
        private SimpleButton _btnImportarXml;
        private SimpleButton _btnImportarColector;
        private SimpleButton _btnCancelarDevProv;
        private GroupControl grpAgregar;
        private System.Windows.Forms.TableLayoutPanel tlpAgregar;
        private LabelControl lblArticuloBuscar;
        private TextEdit lueArticuloBuscar;
        private TextEdit _txtArticuloTexto;
        private LabelControl lblCantidad;
        private SpinEdit spnCantidad;
        private LabelControl lblUnidad;
        private ComboBoxEdit _cboUnidad;
        private LabelControl _lblCosto;
        private System.Windows.Forms.FlowLayoutPanel flowCosto;
        private SpinEdit _spnCosto;
        private LabelControl lblExistenciaDisp;
        private System.Windows.Forms.FlowLayoutPanel flowBotonesAgregar;
        private SimpleButton btnAgregar;
        private SimpleButton btnEliminarLinea;
        private LabelControl lblAvisoCaptura;
        private GroupControl grpDetalle;
        private GridControl gridControlDetalle;
        private GridView gridViewDetalle;
        private PanelControl _panelCompra;
        private System.Windows.Forms.TableLayoutPanel tlpDesglose;
        private LabelControl lblcSubCap;
        private LabelControl lblcIvaCap;
        private LabelControl lblcIepsCap;
        private LabelControl lblcDescCap;
        private LabelControl lblcTotalCap;
        private LabelControl lblcDescProvCap;
        private LabelControl _lblcSub;
        private LabelControl _lblcIva;
        private LabelControl _lblcIeps;
        private LabelControl _lblcDesc;
        private LabelControl _lblcTotal;
        private System.Windows.Forms.FlowLayoutPanel flowDescProv;
        private LabelControl lblcPesos;
        private TextEdit _txtcDescMonto;
        private LabelControl lblcPct;
        private TextEdit _txtcDescPct;
        private LabelControl lblcMonedaCap;
        private System.Windows.Forms.FlowLayoutPanel flowMoneda;
        private ComboBoxEdit _cmbcMoneda;
        private LabelControl lblcTipoCambio;
        private TextEdit _txtcTipoCambio;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private System.Windows.Forms.FlowLayoutPanel flowTotales;
        private LabelControl lblTotalLineas;
        private LabelControl lblTotalUnidades;
        private System.Windows.Forms.FlowLayoutPanel flowBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;
        private SimpleButton _btnNuevoMov;
        private SimpleButton _btnExcelMov;
        private SimpleButton _btnPdfMov;
        private SimpleButton _btnEnviarMov;
        private SimpleButton _btnImprimirMov;

        // ---------------------------------------------------------------------
        // Botón y importación desde el colector
        // ---------------------------------------------------------------------
        private void InicializarBotonColector()
        {
            // Any failure while setting the tooltip or wiring the click is only logged at debug
            // level, so form initialization still continues.
            try
            {
                _btnImportarColector.ToolTip =
                    "Lee un archivo de texto (.txt, .csv: columnas separadas por tabulador, punto y coma o coma) o de Excel (.xls, .xlsx) con CLAVE, CANTIDAD, COSTO —en una compra— y LOTE o TALLA, y agrega los renglones al movimiento." +
                    Environment.NewLine + Environment.NewLine +
                    "La CUARTA columna es el lote o la talla, según lo que maneje el artículo. Si no viene, el renglón entra igual y se le pide al GUARDAR, con la cantidad que ya trae." +
                    Environment.NewLine + Environment.NewLine +
                    "Sin la columna de costo, la compra toma el último costo del proveedor y, si no lo hay, el último costo de este almacén; el renglón que no tenga ninguno se enumera para capturarlo a mano." +
                    Environment.NewLine + Environment.NewLine +
                    "Lo que no se pueda importar se ENUMERA antes de agregar nada.";

                // The discards ignore the sender and event args; the handler always runs the whole
                // import flow.
                _btnImportarColector.Click += (_, _) => ImportarDesdeColector();
            }
            catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario.Colector] " + ex.Message); }
        }

        private void ActualizarVisibilidadColector(bool esDevolucion)
        {
            // The null check lets this run before the button exists. Returns hide the button;
            // every other movement type shows it.
            if (_btnImportarColector != null)
                _btnImportarColector.Visible = !esDevolucion;
        }

        // =====================================================================
        // Importación de archivo del colector
        // =====================================================================
        // El encabezado fija el TIPO y el ALMACÉN (no van columnas para eso):
        //     CLAVE  CANTIDAD  COSTO  LOTE     |     CLAVE  CANTIDAD  TALLA
        //
        // Se planea antes de agregar: lo que no se puede importar se enumera y el
        // formulario no se toca hasta que se confirma.
        private void ImportarDesdeColector()
        {
            try
            {
                // A null or DBNull warehouse stops the import before any dialog opens, because
                // each row's stock is read from this warehouse.
                if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value)
                {
                    MessageBox.Show("Seleccione primero el almacén: la existencia de cada renglón se lee de ahí.",
                        TituloImportar, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueAlmacenOrigen.Focus();
                    return;
                }

                // This warehouse id is passed to ResolverCostosConocidos, which uses it for the
                // last-cost-in-this-warehouse lookup.
                int almacen = Convert.ToInt32(lueAlmacenOrigen.EditValue);
                // La compra importa además el costo; el resto, sólo cantidades.
                bool compra = EsTipoCompra();

                using OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = compra ? "Importar archivo (clave, cantidad, costo y lote/talla)"
                                   : "Importar archivo (clave, cantidad y lote/talla)",
                    Filter = "Archivos de importación (*.txt;*.tsv;*.csv;*.xls;*.xlsx)|*.txt;*.tsv;*.csv;*.xls;*.xlsx;*.xlsm|Texto (*.txt;*.tsv;*.csv)|*.txt;*.tsv;*.csv|Excel (*.xls;*.xlsx)|*.xls;*.xlsx;*.xlsm|Todos (*.*)|*.*",
                    CheckFileExists = true
                };
                // Cancelling the dialog leaves the form exactly as it was.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                LecturaColector lectura;
                // A read failure is logged and reported, and the method returns, so nothing is
                // added from a file that could not be parsed.
                try { lectura = ImportacionArchivo.Leer(dlg.FileName); }
                catch (Exception ex)
                {
                    ErroresUi.Registrar("FrmMovimientoInventario.ImportarDesdeColector", ex);
                    MessageBox.Show("No se pudo leer el archivo: " + ex.Message, TituloImportar,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The early exit applies only when there are no valid rows and no rejected rows. A
                // file whose rows were all rejected goes on to the plan, so the confirmation can
                // list the reasons.
                if (lectura.Renglones.Count == 0 && lectura.Rechazos.Count == 0)
                {
                    // A non-null header means the file held a recognised header line and nothing
                    // after it, which gets its own message.
                    MessageBox.Show(lectura.Encabezado == null
                            ? "El archivo no trae renglones."
                            : $"El archivo solo trae el encabezado («{lectura.Encabezado}») y ningún renglón.",
                        TituloImportar, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Cada CLAVE se resuelve contra el catálogo, y del catálogo se toma lo que
                // el renglón ya no tiene que preguntar.
                List<ArticuloDelArchivo> resueltos = ResolverDelCatalogo(lectura.Renglones);

                // Only a purchase looks up known costs; other movement types import quantities
                // only.
                if (compra)
                    ResolverCostosConocidos(resueltos, almacen);

                PlanImportacionMovimiento plan =
                    ImportacionMovimiento.Planear(resueltos, compra);

                // A No answer, or a plan with no accepted lines, returns here without touching the
                // capture box or the detail.
                if (!ConfirmarImportacion(plan, lectura, compra))
                    return;

                // Sólo AHORA hay algo que agregar.
                RegresarPartidaSinCambios(false, true);
                // Counts only the lines that actually changed the detail. Example: 5 accepted
                // lines where 1 fails validation gives 4.
                int agregadas = 0;
                // Raised before the loop and lowered in finally, so the flag never stays on after
                // an exception inside an add.
                _importandoColector = true;
                try
                {
                    // AgregarRenglonImportado returns false both for a validation rejection and
                    // for a caught exception, so neither is counted.
                    foreach (LineaImportada l in plan.Aceptadas)
                        if (AgregarRenglonImportado(l))
                            agregadas++;
                }
                finally
                {
                    _importandoColector = false;
                }

                // The message shows a partial count when some lines did not enter. Example: 4 of 5
                // added gives «Se agregaron 4 de 5 renglones…» with a warning icon instead of an
                // information icon.
                string msg = agregadas == plan.Aceptadas.Count
                    ? $"Se agregaron {agregadas} renglón(es), {plan.TotalUnidades:0.####} unidades."
                    : $"Se agregaron {agregadas} de {plan.Aceptadas.Count} renglones. Los demás no " +
                      "pasaron la validación del movimiento (almacén, existencia o candados) y se capturan a mano.";
                // TotalCosto comes from the plan's accepted lines, not only from those that were
                // actually added. That is why the message asks for the costs to be reviewed in the
                // detail.
                if (compra && agregadas > 0)
                    msg += Environment.NewLine +
                           $"Suma cantidad × costo de lo importado: {plan.TotalCosto:N2}. Revise los " +
                           "costos en el detalle antes de guardar.";
                MessageBox.Show(msg, TituloImportar, MessageBoxButtons.OK,
                    agregadas == plan.Aceptadas.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any failure not caught inside, such as in resolving, planning or confirming, is
                // logged and shown as a warning.
                ErroresUi.Registrar("FrmMovimientoInventario.ImportarDesdeColector", ex);
                MessageBox.Show("No se pudo importar: " + ex.Message, TituloImportar,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Tallas del artículo (ArticulosTallaService.ObtenerTallasDeArticulo), guardadas
        /// en caché por artículo.
        /// </summary>
        private static IReadOnlyList<string> TallasDeArticulo(int idArticulo)
        {
            // A hit returns the cached list, even an empty one. An article whose lookup failed is
            // therefore not queried again for the rest of the process.
            if (_tallasCache.TryGetValue(idArticulo, out IReadOnlyList<string> ya)) return ya;
            List<string> tallas = new();
            try
            {
                // Each row's «Valor» is trimmed. A null or blank value yields an empty string and
                // is skipped, so the list holds only non-empty sizes.
                foreach (DataRow row in ArticulosTallaService.ObtenerTallasDeArticulo(idArticulo).Rows)
                {
                    string talla = row["Valor"]?.ToString()?.Trim() ?? string.Empty;
                    if (talla.Length > 0) tallas.Add(talla);
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged; whatever sizes were read before it are cached and
                // returned.
                AppLogger.Debug($"[Colector] tallas de {idArticulo}: {ex.Message}");
            }
            _tallasCache[idArticulo] = tallas;                  // caché por proceso
            return tallas;
        }

        /// <summary>
        /// Lotes activos del artículo con existencia mayor que cero.
        /// </summary>
        private static IReadOnlyList<string> LotesDeArticulo(int idArticulo)
        {
            // Works like TallasDeArticulo: per-article caching, including empty results after a
            // failure.
            if (_lotesCache.TryGetValue(idArticulo, out IReadOnlyList<string> ya)) return ya;
            List<string> lotes = new();
            try
            {
                TrazabilidadService svc = new();
                // Runs the async query on the thread pool and blocks for its result. Doing this
                // keeps the continuation off the UI synchronization context, so the synchronous
                // wait cannot deadlock the form. A null result is treated as no lots.
                List<Lote> activos = Task.Run(() => svc.ObtenerLotesActivosAsync(idArticulo))
                    .GetAwaiter().GetResult() ?? new List<Lote>();
                // Only lots with current quantity above zero and a non-blank number are kept,
                // trimmed. A lot at 0 or a negative quantity is not offered as valid.
                foreach (Lote l in activos)
                    if (l.CantidadActual > 0 && !string.IsNullOrWhiteSpace(l.NumeroLote))
                        lotes.Add(l.NumeroLote.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[Colector] lotes de {idArticulo}: {ex.Message}");
            }
            // Stored even after an exception, so a failed lookup stays empty for the rest of the
            // process.
            _lotesCache[idArticulo] = lotes;
            return lotes;
        }

        /// <summary>
        /// Resuelve cada clave contra el catálogo y aporta, del maestro, el nombre y
        /// los datos de lote/talla. NO fija el costo (eso es de cada renglón) ni toca
        /// el formulario, para que el PLAN se vea y se pueda rechazar antes.
        /// </summary>
        private static List<ArticuloDelArchivo> ResolverDelCatalogo(System.Collections.Generic.IReadOnlyList<RenglonColector> renglones)
        {
            List<ArticuloDelArchivo> lista = new();
            foreach (RenglonColector r in renglones)
            {
                // The file's values are copied first. A key that is not found, or whose lookup
                // throws, still reaches the plan, carrying the file data without article data.
                ArticuloDelArchivo a = new()
                {
                    Clave = r.Clave,
                    Cantidad = r.Cantidad,
                    CostoArchivo = r.Costo,
                    Detalle = r.Detalle,
                    Linea = r.Linea
                };
                try
                {
                    ArticuloBuscadorPos.Resultado hallado = ArticuloBuscadorPos.Resolver(r.Clave);
                    // The warning is recorded before checking whether the key was found. A
                    // deactivated equivalent therefore carries its reason whether or not an
                    // article id is also set.
                    if (hallado.EquivalenteDesactivado)
                        a.MotivoSinArticulo = hallado.AvisoDesactivado;
                    if (hallado.Encontrado && hallado.IdArticulo > 0)
                    {
                        a.IdArticulo = hallado.IdArticulo;
                        // The catalog's own key replaces the file key when it is non-blank.
                        // Example: a file key that resolves through an equivalent is stored under
                        // the article's key.
                        a.Clave = string.IsNullOrWhiteSpace(hallado.Clave) ? r.Clave : hallado.Clave;
                        a.Nombre = hallado.Nombre;
                        // Una clave por MONTO no trae cantidad embebida.
                        a.FactorEquivalente = hallado.FactorEquivalente;
                        a.CantidadEmbebida = hallado.EsMonto ? 0m : hallado.CantidadEmbebida;

                        // A key that points to a specific size counts as a size article without
                        // querying the article flag.
                        a.ManejaTallas = hallado.IdArticuloTalla > 0
                                         || ArticulosTallaService.ArticuloManejaTallas(hallado.IdArticulo);
                        ArticuloSnapshot art = ArticuloCache.Obtener(hallado.IdArticulo);
                        // Expiry tracking also counts as lot handling, so those articles get the
                        // list of valid lots too.
                        a.ManejaLote = art.ManejeLote || art.ManejeCaducidad;
                        a.PorRollo = RolloService.EsArticuloPorRollo(art);
                        if (a.ManejaTallas)
                            a.TallasValidas = TallasDeArticulo(hallado.IdArticulo);

                        if (a.ManejaLote)
                            a.LotesValidos = LotesDeArticulo(hallado.IdArticulo);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one key is logged and the row is still added with whatever
                    // fields were filled before the exception.
                    AppLogger.Debug($"[FrmMovimientoInventario.Colector] «{r.Clave}»: {ex.Message}");
                }
                lista.Add(a);
            }
            return lista;
        }

        // =====================================================================
        // Costos conocidos de los artículos de la importación
        // =====================================================================
        /// <summary>
        /// Para cada artículo de una COMPRA toma
        /// 1) el costo de este proveedor (CostoProveedorService.CostoDelProveedor), y
        /// 2) el último costo en ESTE almacén (ObtenerUltimoCostoAlmacen).
        /// Se consulta UNA vez por artículo.
        /// </summary>
        private void ResolverCostosConocidos(System.Collections.Generic.List<ArticuloDelArchivo> articulos, int idAlmacen)
        {
            // The provider comes from the movement's entity field. If none is selected, every
            // provider cost is 0.
            int idProveedor = _entidadMovimientoId;

            System.Collections.Generic.Dictionary<int, decimal> costoPorIdArticulo
                = new System.Collections.Generic.Dictionary<int, decimal>();
            System.Collections.Generic.Dictionary<int, decimal> costoPorIdArticuloAlmacen
                = new System.Collections.Generic.Dictionary<int, decimal>();

            foreach (ArticuloDelArchivo a in articulos)
            {
                // Unresolved keys get no cost lookups at all.
                if (a.IdArticulo <= 0) continue;

                decimal costoProvArt;
                // The two dictionaries make each article query at most once per import. Example:
                // article 17 on three rows costs one provider query and one warehouse query.
                if (!costoPorIdArticulo.TryGetValue(a.IdArticulo, out costoProvArt))
                {
                    costoProvArt = idProveedor > 0
                        ? IxriZo.Compras.CostoProveedorService.CostoDelProveedor(idProveedor, a.IdArticulo)
                        : 0m;
                    costoPorIdArticulo[a.IdArticulo] = costoProvArt;
                }

                decimal costoAlmArt;
                if (!costoPorIdArticuloAlmacen.TryGetValue(a.IdArticulo, out costoAlmArt))
                {
                    costoAlmArt = ObtenerUltimoCostoAlmacen(a.IdArticulo, idAlmacen);
                    costoPorIdArticuloAlmacen[a.IdArticulo] = costoAlmArt;
                }

                // Both costs are stored on every row of the article. Choosing between the file
                // cost, the provider cost and the warehouse cost is left to the plan.
                a.CostoProveedor = costoProvArt;
                a.CostoAlmacen = costoAlmArt;
            }
        }

        /// <summary>
        /// Muestra el PLAN antes de tocar la caja: los renglones NO importables con su
        /// motivo (todos juntos, para corregir el archivo de una vez) y los que sí entran.
        /// </summary>
        private bool ConfirmarImportacion(PlanImportacionMovimiento plan, LecturaColector lectura, bool compra)
        {
            // The file's unreadable rows are collected first and the plan's rejections after them,
            // so each count covers both kinds.
            var lineas = new System.Collections.Generic.List<string>();

            // Primero las que el archivo no permitió leer, con el número de LÍNEA del
            // archivo para encontrarlas.
            foreach (RechazoColector c in lectura.Rechazos)
                lineas.Add($"  • Línea {c.Linea}: {c.Motivo}");

            // Después las que el plan no importa, con su motivo.
            foreach (RechazoImportacion r in plan.Rechazadas)
                lineas.Add($"  • {r.Motivo}");

            // The plan's own summary heads the dialog, followed by the detected column layout when
            // there is one.
            string texto = plan.Resumen;
            if (!string.IsNullOrWhiteSpace(lectura.Columnas))
                texto += Environment.NewLine + "Columnas: " + lectura.Columnas +
                         (lectura.Encabezado != null ? " (encabezado omitido)." : ".");

            // A non-purchase file that has a third column gets a warning that the cost column is
            // ignored, and why a comma separator can split decimal quantities.
            if (!compra && lectura.TraeCosto)
                texto += Environment.NewLine + Environment.NewLine +
                         "El archivo trae una tercera columna (costo) que este movimiento no usa. Si sus " +
                         "cantidades llevan coma decimal, sepárelas con tabulador o punto y coma: con la " +
                         "coma como separador de columna, «12,5» son DOS columnas (12 y 5).";

            if (lineas.Count > 0)
            {
                // The list is capped at 15 lines. Example: 20 rejections show the first 15
                // followed by «… y 5 más».
                int mostradas = Math.Min(lineas.Count, 15);
                texto += Environment.NewLine + Environment.NewLine +
                         $"NO se pueden importar {lineas.Count}:" + Environment.NewLine +
                         string.Join(Environment.NewLine, lineas.GetRange(0, mostradas));
                if (lineas.Count > mostradas)
                    texto += Environment.NewLine + $"  … y {lineas.Count - mostradas} más";
            }

            // With nothing to add, only an OK warning is shown and false is returned, so the
            // caller stops.
            if (plan.Aceptadas.Count == 0)
            {
                MessageBox.Show(texto, TituloImportar, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // El botón por defecto va en «No»: ante rechazados, primero se corrige el archivo.
            MessageBoxDefaultButton def = lineas.Count > 0 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
            // Warns when some lines are rejected and asks a plain question otherwise; only Yes
            // returns true.
            DialogResult r2 = MessageBox.Show(texto + Environment.NewLine + Environment.NewLine + "¿Agregar los renglones?",
                TituloImportar, MessageBoxButtons.YesNo,
                lineas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question, def);
            return r2 == DialogResult.Yes;
        }

        /// <summary>
        /// Agrega un renglón por la RUTA DE SIEMPRE (caja + «Agregar») con los datos del
        /// colector. El lote o la talla viajan en los campos preestablecidos mientras
        /// se agrega.
        /// </summary>
        private bool AgregarRenglonImportado(LineaImportada l)
        {
            try
            {
                // The row count and the quantity already captured for the article are both
                // measured before adding. An add can either create a new row or raise the quantity
                // of an existing one.
                int antes = _dtDetalle.Rows.Count;
                decimal capAntes = TotalCapturadoDelArticulo(l.IdArticulo);

                // Detail goes to the lot preset for lot or expiry articles and to the size preset
                // otherwise. Example: Detalle «L-01» on a lot article sets _lotePreset to «L-01»
                // and leaves _tallaPreset null. When assignment is required, both stay null.
                _lotePreset = l.Detalle.Length > 0 && !l.RequiereAsignacion && EsArticuloDeLote(l.IdArticulo)
                    ? l.Detalle : null;
                _tallaPreset = l.Detalle.Length > 0 && !l.RequiereAsignacion && !EsArticuloDeLote(l.IdArticulo)
                    ? l.Detalle : null;
                _asignacionDiferida = l.RequiereAsignacion;

                // The article, key text and quantity are set as a user would type them, so the add
                // reads them from the same controls.
                AsignarArticuloSeleccionado(l.IdArticulo, l.Clave, l.Nombre);
                lueArticuloBuscar.Text = l.Clave;
                spnCantidad.EditValue = l.Cantidad;

                // Cost is set only for a purchase with a positive cost; otherwise the cost field
                // keeps whatever the normal flow puts there.
                if (EsTipoCompra() && l.Costo > 0m)
                    EstablecerCostoCampo(l.Costo, true);

                // Calling the Add click handler directly applies every usual check on warehouse,
                // stock and locks to imported lines too.
                btnAgregar_Click(this, EventArgs.Empty);
                // Success means either a new row or more quantity for the article. A rejection by
                // btnAgregar_Click leaves both unchanged and returns false.
                return _dtDetalle.Rows.Count > antes || TotalCapturadoDelArticulo(l.IdArticulo) > capAntes;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmMovimientoInventario.Colector] no se pudo agregar «{l.Clave}»: {ex.Message}");
                return false;
            }
            finally
            {
                // Clearing the presets in finally keeps the next manual add from inheriting an
                // imported line's lot, size or deferred assignment.
                _lotePreset = null;
                _tallaPreset = null;
                _asignacionDiferida = false;
            }
        }

        private static bool EsArticuloDeLote(int idArticulo)
        {
            // Any failure reading the article returns false. AgregarRenglonImportado then routes
            // the detail to the size preset.
            try
            {
                ArticuloSnapshot art = ArticuloCache.Obtener(idArticulo);
                return art.ManejeLote || art.ManejeCaducidad;
            }
            catch { return false; }
        }

        /// <summary>Suma de cantidad YA EN EL DETALLE para un artículo.</summary>
        private decimal TotalCapturadoDelArticulo(int idArticulo)
        {
            decimal total = 0m;
            foreach (DataRow r in _dtDetalle.Rows)
            {
                // Deleted rows are skipped because their current field values cannot be read.
                if (r.RowState == DataRowState.Deleted) continue;
                // A null article id never matches, and a null quantity counts as 0.
                if (r["IdArticulo"] != DBNull.Value && Convert.ToInt32(r["IdArticulo"]) == idArticulo)
                    total += r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
            }
            return total;
        }

        /// <summary>Renglones que se irían si se sale: lo que ya está en el detalle más el que estás armando.</summary>
        private int RenglonesSinGuardar()
            => (_dtDetalle?.Rows.Count ?? 0) + (_partidaEnCaptura != null ? 1 : 0);

        private void gridViewDetalle_DoubleClick(object sender, EventArgs e)
        {
            // En una consulta el renglón no se corrige.
            if (_consultaCargada) return;

            // The screen position of the mouse is converted to grid coordinates to find which row
            // was double-clicked.
            var hit = gridViewDetalle.CalcHitInfo(gridControlDetalle.PointToClient(Control.MousePosition));
            // Clicks outside a row, and group rows, which have negative handles, are ignored.
            if (!hit.InRow || hit.RowHandle < 0) return;
            DataRow fila = gridViewDetalle.GetDataRow(hit.RowHandle);
            if (fila == null) return;

            // BeginInvoke runs the correction after the double-click event has finished, rather
            // than from inside the grid's event handler.
            BeginInvoke(new Action(() => CorregirPartida(fila)));
        }
    }
}

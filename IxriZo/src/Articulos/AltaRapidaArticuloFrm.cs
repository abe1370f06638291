/*
 * Adds an "Información adicional" tab to the article form, with one editor for each configured
 * additional field, and moves those fields' values between the editors and the database.
 * InicializarTabCamposAdicionales fills _camposAdic with the field definitions and
 * _editoresCampoAdic with an editor for each field id, so it must run before any load, clear or
 * validate. CargarCamposAdicionales puts the stored values into those editors and sets
 * _camposAdicSinLeer when the stored values cannot be read. ValidarCamposAdicionales checks each
 * editor and returns the values to save, or an empty dictionary when there are no fields or the
 * stored values were unreadable. GuardarCamposAdicionales then writes that dictionary inside the
 * caller's article transaction and skips the write when it is empty.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IxriZo.Farmacia;
using IxriZo.Core.Inventario;
using IxriZo.Core.Articulos;
using IxriZo.Edicion;
using IxriZo.Consultas;

namespace IxriZo.Articulos
{
  public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
  {
    /// <summary>
    /// Page for the additional fields. It stays null when no definitions exist, so validation must
    /// check it before selecting it.
    /// </summary>
    private DevExpress.XtraTab.XtraTabPage _tabCamposAdic;
    /// <summary>
    /// Set when the stored values of the loaded article could not be read. While it is set,
    /// validation returns an empty dictionary, so the unread values are not overwritten with
    /// whatever the editors hold.
    /// </summary>
    private bool _camposAdicSinLeer;

    // ====== Columnas del layout de la página General ======
    private const int GEN_LBL_IZQ = 20;
    /// <summary>
    /// Layout columns of the General page, in pixels: label and editor x positions and widths for
    /// the left and right columns.
    /// </summary>
    private const int GEN_LBL_ANCHO = 125;
    private const int GEN_ED_IZQ = 150;
    private const int GEN_ED_ANCHO = 305;
    private const int GEN_LBL_DER = 490;
    private const int GEN_LBL_DER_ANCHO = 125;
    private const int GEN_ED_DER = 620;
    private const int GEN_ED_DER_ANCHO = 310;
    private const int GEN_ED_LARGO = 780;
    private const int GEN_ED_NUMERO = 150;
    /// <summary>
    /// Vertical layout of the General page: first row position, row step, title height and gap
    /// between sections.
    /// </summary>
    private const int GEN_FILA0 = 12;          // y de la primera fila
    private const int GEN_DFILA = 36;          // paso de fila
    private const int GEN_TITULO = 28;
    private const int GEN_ENTRE_SECCIONES = 8;
    private LabelControl _lblAyudaExistencia;
    private bool _generalUnificada;
    private bool _guardadoOk;
    private IxriZo.Edicion.CatalogoCrudBar _barra;
    private int _totalArticulos;
    // ====== Catálogos extendidos en la ficha ======
    private const string TituloCatalogosExt = "Catálogos extendidos";
    private DevExpress.XtraTab.XtraTabPage _tabCatalogosExt;
    private DevExpress.XtraEditors.LabelControl _lblAvisoCatExt;
    private bool _catExtSinCargar;
    private bool _catExtAcomodando;
    private const int IdSinGrupo = 0;
    private IxriZo.Farmacia.GruposControlRepo.Arbol _arbolControl;
    private bool _conGruposControl;
    private bool _eventosControlCableados;
    private bool _filtrandoControl;
    private const string ColCostoUnitario = "CostoUnitarioComponente";
    private const string ColImporte = "ImporteComponente";
    private const string ColComponente = "IdArticuloComponente";
    private const string ColNombre = "NombreComponente";
    private MetodoCosteo? _metodoCosteo;
    private decimal? _costoGuardadoCompuesto;
    private RepositoryItemSearchLookUpEdit _repoComponente;
    private GridColumnSummaryItem _pieCostoTotal;
    private GridColumnSummaryItem _pieRotuloTotal;
    private ModoCapturaConsulta _modo;
    private readonly int? _idArticuloEdicion;
    private TextEdit txtExistenciaInicial;
    private TextEdit txtExistenciaInicialAux;
    private LabelControl _lblExistenciaInicial;
    private LabelControl _lblExistenciaInicialAux;
    private int? _idArticuloEdicionActivo;
    private bool _cargandoArticulo;
    private const int IMG_SLOTS = 5;
    private int _slotSel;
    private int _slotPrincipal;
    private PictureEdit[] _thumbs;
    private LabelControl[] _thumbCaps;
    private LabelControl _lblSlotInfo;
    private SimpleButton _btnMarcarPrincipal;
    private SimpleButton _btnVerGaleria;
    private LabelControl _lblEsquemaImpuesto;
    private LookUpEdit _lkpEsquemaImpuesto;
    private LabelControl _lblIeps;
    private SpinEdit _txtIeps;
    private CheckEdit _chkPrecioConImpuesto;
    private bool _precioGuardadoConImpuesto;
    private bool? _configPreciosConIva;
    private CheckEdit _chkPrecioSiempreLibre;
    private CheckEdit _chkManejaPrecioMinimo;
    private LabelControl _lblPrecioMinimo;
    private SpinEdit _txtPrecioMinimo;
    private CheckEdit _chkDescontinuado;
    private CheckEdit _chkEnBaja;
    private CheckEdit _chkNoPermiteDescuento;
    private CheckEdit _chkVendeEnLinea;
    private CheckEdit _chkNoDaPuntos;
    private LabelControl _lblFactorPuntos;
    private SpinEdit _spnFactorPuntos;
    private LabelControl _lblPuntosPorUnidad;
    private SpinEdit _spnPuntosPorUnidad;
    private LabelControl _lblDescuentoMaximo;
    private SpinEdit _spnDescuentoMaximo;
    private LabelControl _lblNotaPreparacion;
    private MemoEdit _txtNotaPreparacion;
    private bool _platilloDisponible;
    private bool _tiempoDisponible;
    private const int SinTiempoPropio = 0;
    private TextEdit _txtTipo;
    private LabelControl _lblTipo;
    private (string, string, decimal, decimal, decimal, string)? _prefillCfdi;
    private string _prefillClave;
    private Control _focoInicial;
    private bool _tallasDisponibles;
    private bool _manejaTallasAlCargar;
    private bool _cargandoTallas;
    private DevExpress.XtraTab.XtraTabPage _tabTallas;
    private CheckEdit _chkManejaTallas;
    private LookUpEdit _lkpCurvaTalla;
    private GridControl _gridTallasArt;
    private GridView _viewTallasArt;
    private int _margenesSinGuardar;
    private bool _recalcMargenGuard;
    private bool _imagenesModificadas;
    private string _errTablaCodEq;
    private const string COL_BUSCABLE = "_ClaveYNombre";
    private bool _recalculandoCostoCompuesto;
    private IContainer components;
    private DevExpress.XtraTab.XtraTabControl tabControl;
    private DevExpress.XtraTab.XtraTabPage tabGeneral;
    private DevExpress.XtraTab.XtraTabPage tabInventario;
    private DevExpress.XtraTab.XtraTabPage tabPrecios;
    private DevExpress.XtraTab.XtraTabPage tabCfdi;
    private DevExpress.XtraTab.XtraTabPage tabConfiguracion;
    private DevExpress.XtraTab.XtraTabPage tabProveedores;
    private DevExpress.XtraTab.XtraTabPage tabCompuestos;
    private DevExpress.XtraTab.XtraTabPage tabImagen;
    private PictureEdit picImagen;
    private SimpleButton btnCargarImagen;
    private SimpleButton btnPegarImagen;
    private SimpleButton btnQuitarImagen;
    private LabelControl lblInfoImagen;
    private TextEdit txtSKU;
    private TextEdit txtCodigoBarras;
    private TextEdit txtEquivalentes;
    private GridControl gridEquivalencias;
    private GridView viewEquivalencias;
    private TextEdit txtNombre;
    private MemoEdit memoDescripcion;
    private LookUpEdit lkpFamilia;
    private LookUpEdit lkpSubFamilia;
    private LookUpEdit lkpCategoria;
    private CheckEdit chkActivo;
    private CheckEdit chkEsCompuesto;
    private CheckEdit chkEsInsumo;
    private CheckEdit chkEsPlatillo;
    private LabelControl lblTiempoOrden;
    private LookUpEdit lkpTiempoOrden;
    private TextEdit txtCosto;
    private TextEdit txtStockMinimo;
    private TextEdit txtStockMaximo;
    private LookUpEdit lueAlmacenInv;
    private TextEdit txtExistenciaActual;
    private TextEdit txtRelacionCompraVenta;
    private LookUpEdit lkpUnidadEntrada;
    private LookUpEdit lkpUnidadSalida;
    private CheckEdit chkManejaInventario;
    private TextEdit txtPrecioBase;
    private TextEdit txtPrecioVenta;
    private TextEdit txtMargenVenta;
    private LookUpEdit lkpListaPrecios;
    private GridControl gridPreciosLista;
    private GridView viewPreciosLista;
    private GridControl gridPreciosVolumen;
    private GridView viewPreciosVolumen;
    private LookUpEdit lkpClaveSAT;
    private LookUpEdit lkpUnidadSAT;
    private LookUpEdit lkpObjetoImpuesto;
    private SpinEdit txtIVA;
    private CheckEdit chkExento;
    private CheckEdit chkEsPesable;
    private CheckEdit chkRequiereReceta;
    private CheckEdit chkManejeLote;
    private CheckEdit chkEsTelaPorRollo;
    private CheckEdit chkManejeCaducidad;
    private CheckEdit chkPermiteVentaSinExistencia;
    private CheckEdit chkManejaUnidadAuxiliar;
    private LookUpEdit lkpUnidadAuxiliar;
    private DevExpress.XtraTab.XtraTabPage tabControlado;
    private LabelControl lblNotaControlado;
    private LabelControl lblGrupoControlado;
    private LookUpEdit lkpClasificacion;
    private LabelControl lblGrupoControl;
    private LookUpEdit lkpGrupoControl;
    private LabelControl lblMaxUnidadesReceta;
    private SpinEdit spinMaxUnidadesReceta;
    private LabelControl lblRegistroSanitario;
    private TextEdit txtRegistroSanitario;
    private LabelControl lblClaveProductoControl;
    private TextEdit txtClaveProductoControl;
    private CheckEdit chkManejaTara;
    private CheckEdit chkManejaTallas;
    private TextEdit txtTaraDefault;
    private GridControl gridArticulosProveedor;
    private GridView viewArticulosProveedor;
    private GridControl gridComponentesCompuestos;
    private GridView viewComponentesCompuestos;
    private CheckEdit chkEsProductoTerminado;
    private SimpleButton btnQuitarComponentes;
    private SimpleButton btnGuardar;
    private SimpleButton btnCancelar;
    private LabelControl lblSKU;
    private LabelControl lblCodigoBarras;
    private LabelControl lblEquivalentes;
    private LabelControl lblNombre;
    private LabelControl lblDescripcionDetalle;
    private LabelControl lblFamilia;
    private LabelControl lblSubFamilia;
    private LabelControl lblCategoria;
    private LabelControl lblCosto;
    private LabelControl lblStockMinimo;
    private LabelControl lblStockMaximo;
    private LabelControl lblAlmacenInv;
    private LabelControl lblExistenciaActual;
    private LabelControl lblRelacionCompraVenta;
    private LabelControl lblUnidadEntrada;
    private LabelControl lblUnidadSalida;
    private LabelControl lblPrecioBase;
    private LabelControl lblPrecioVenta;
    private LabelControl lblMargenVenta;
    private LabelControl lblResumenPrecio;
    private LabelControl lblSeccionMasDatos;
    private LabelControl lblListasPrecios;
    private LabelControl lblPreciosVolumen;
    private LabelControl lblClaveSat;
    private LabelControl lblUnidadSat;
    private LabelControl lblObjetoImpuesto;
    private LabelControl lblIva;
    private LabelControl lblUnidadAuxiliar;
    private LabelControl lblTaraDefault;
    private LabelControl lblArticulosProveedor;
    private LabelControl lblComponentesCompuestos;
    private const int ESC_COLUMNA_DERECHA = 460;
    private const int ESC_MARGEN_IZQ = 20;
    private const int ESC_MARGEN_DER = 12;
    private bool _escaladoPreparado;
    private bool _reacomodando;
    private bool _huellaTomada;
    private const string COL_ES_BASE = "EsBase";
    private bool _sincronizandoPrecioVenta;
    private Control _origenCampoPrecio;
    private const int CFG_COL_IZQ = 20;
    private const int CFG_COL_DER = 490;
    private const int CFG_ANCHO_COL = 440;
    private const int CFG_SANGRIA = 24;
    private const int CFG_DFILA = 28;

    /// <summary>
    /// Builds the additional-fields tab from the stored definitions. The tab is only created when
    /// at least one definition exists. Any exception is logged, not shown to the user, so the form
    /// still opens without the tab.
    /// </summary>
    private void InicializarTabCamposAdicionales()
    {
      try
      {
        // Both collections are emptied first so that the definitions and editors always match what
        // was read in this call.
        _camposAdic.Clear(); _editoresCampoAdic.Clear();
        bool falloLectura;
        // falloLectura tells a read failure apart from "no fields configured". Both give an empty
        // list, but only the failure is logged.
        _camposAdic.AddRange(CamposArticuloRepo.Definiciones(true, out falloLectura));
        if (_camposAdic.Count == 0)                                           // sin campos configurados, sin pestaña
        {
          if (falloLectura)
            AppLogger.Debug("[CamposAdicionales] no se pudieron leer las definiciones: la pestaña no se crea.");
          return;
        }
        _tabCamposAdic = new DevExpress.XtraTab.XtraTabPage { Text = "Información adicional" };
        tabControl.TabPages.Add(_tabCamposAdic);

        // A scrolling panel fills the page, so a long list of fields stays reachable.
        var cont = new DevExpress.XtraEditors.PanelControl { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
        _tabCamposAdic.Controls.Add(cont);
        // Rows start at 16 px and step 32 px. With three fields, the rows sit at 16, 48 and 80,
        // each label 3 px lower to line up with its editor's text.
        int y = 16;
        foreach (var campo in _camposAdic)
        {
          // A required field gets " *" before the colon. For example, a required field named Color
          // is shown as "Color *:". The label grows horizontally with its text.
          var lbl = new DevExpress.XtraEditors.LabelControl
          {
            Text = campo.Nombre + (campo.Obligatorio ? " *" : string.Empty) + ":",
            Location = new System.Drawing.Point(20, y + 3),
            AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
            Size = new System.Drawing.Size(180, 18)
          };
          cont.Controls.Add(lbl);
          var ed = CrearEditorCampo(campo);
          ed.Location = new System.Drawing.Point(210, y);
          ed.Width = 320;
          cont.Controls.Add(ed);
          // The editor is registered under the definition id. Loading and validation find each
          // field's editor through this key and skip fields that have no entry.
          _editoresCampoAdic[campo.Id] = ed;
          y += 32;
        }
        // After the loop, y points at the next free row. With three fields y is 112, so the note
        // is placed at 122.
        var nota = new DevExpress.XtraEditors.LabelControl
        {
          Text = "Los campos con * son obligatorios. Se dan de alta en Catálogos → Campos adicionales de artículos.",
          Location = new System.Drawing.Point(20, y + 10),
          AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
          Size = new System.Drawing.Size(520, 18)
        };
        cont.Controls.Add(nota);
      }
      catch (System.Exception ex)
      {
        AppLogger.Debug("[CamposAdicionales] " + ex.Message);
      }
    }

    /// Crea el editor del control según el tipo del campo.
    private static DevExpress.XtraEditors.BaseEdit CrearEditorCampo(DefinicionCampoArticulo campo)
    {
      // Each field type gets its own kind of editor. Any type not listed falls to a plain text box
      // limited to 200 characters.
      switch (campo.Tipo)
      {
        case TipoCampoArticulo.Lista:
          var cb = new DevExpress.XtraEditors.ComboBoxEdit();
          // Text typing is disabled, so the user can only pick an item. The empty first item lets
          // the field be left blank.
          cb.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
          cb.Properties.Items.Add(string.Empty);
          foreach (var op in CampoLibreArticulo.Opciones(campo)) cb.Properties.Items.Add(op);
          return cb;
        case TipoCampoArticulo.Fecha:
          return new DevExpress.XtraEditors.DateEdit();
        case TipoCampoArticulo.SiNo:
          var bo = new DevExpress.XtraEditors.ComboBoxEdit();
          bo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
          // Yes/no fields use a fixed three-item list whose empty first item means "not set", so
          // the field is not forced to a value.
          bo.Properties.Items.AddRange(new object[] { string.Empty, "Sí", "No" });
          return bo;
        default:
          return new DevExpress.XtraEditors.TextEdit { Properties = { MaxLength = 200 } };
      }
    }

    /// Carga los valores guardados de los campos del artículo en edición.
    private void CargarCamposAdicionales(int idArticulo)
    {
      // The flag is reset on every load, so a failure while reading one article does not block
      // saving the next one.
      _camposAdicSinLeer = false;
      // A new article (id of zero or below) has nothing stored, and the editors keep their current
      // values.
      if (_camposAdic.Count == 0 || idArticulo <= 0) return;
      try
      {
        bool fallo;
        var valores = CamposArticuloRepo.Valores(idArticulo, out fallo);
        if (fallo)
        {
          // Stored values could not be read: the editors are left as they are and nothing is saved.
          _camposAdicSinLeer = true;
          AppLogger.Debug("[CamposAdicionales] cargar: no se pudieron leer los valores guardados.");
          return;
        }
        foreach (var campo in _camposAdic)
        {
          if (!_editoresCampoAdic.TryGetValue(campo.Id, out var ed)) continue;
          // A field with no stored value leaves crudo null, and ParaMostrar receives that null to
          // produce the value shown.
          valores.TryGetValue(campo.Id, out var crudo);
          ed.EditValue = CampoLibreArticulo.ParaMostrar(campo, crudo);
        }
      }
      catch (System.Exception ex)
      {
        AppLogger.Debug("[CamposAdicionales] cargar: " + ex.Message);
      }
    }

    /// Vacía los editores de los campos adicionales (antes de cargar otro artículo).
    private void LimpiarCamposAdicionales()
    {
      // Only the editors are reset. The definitions and the unread-values flag are left untouched.
      foreach (var ed in _editoresCampoAdic.Values) ed.EditValue = null;
    }

    /// Valida los campos adicionales y devuelve el diccionario a guardar. false = no se guarda.
    private bool ValidarCamposAdicionales(out Dictionary<int, string> valores)
    {
      // The dictionary is created before any early return, so callers always receive a non-null
      // object, even when nothing is to be saved.
      valores = new Dictionary<int, string>();
      // With no fields, or with unreadable stored values, validation passes with an empty
      // dictionary. GuardarCamposAdicionales then writes nothing.
      if (_camposAdic.Count == 0 || _camposAdicSinLeer) return true;
      foreach (var campo in _camposAdic)
      {
        if (!_editoresCampoAdic.TryGetValue(campo.Id, out var ed)) continue;
        // A date editor holding a date is turned into year-month-day text with the invariant
        // culture, so the stored text does not depend on the machine's regional settings. Any
        // other editor, or an empty date, uses its value's text, and null becomes an empty string.
        string crudo = ed is DevExpress.XtraEditors.DateEdit de
          ? (de.EditValue == null || de.EditValue == System.DBNull.Value
              ? (ed.EditValue?.ToString() ?? string.Empty)
              : de.DateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
          : (ed.EditValue?.ToString() ?? string.Empty);
        // CampoLibreArticulo.Revisar checks the raw text against the definition and returns
        // whether it is valid, the reason if it is not, and the value to store.
        var dict = CampoLibreArticulo.Revisar(campo, crudo);
        if (!dict.Valido)
        {
          // The check stops at the first invalid field. It brings the tab forward and focuses that
          // editor before showing the reason, then returns false. The partly filled dictionary
          // must not be saved.
          if (_tabCamposAdic != null) tabControl.SelectedTabPage = _tabCamposAdic;
          ed.Focus();
          DevExpress.XtraEditors.XtraMessageBox.Show(dict.Motivo, "Información adicional",
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
          return false;
        }
        // Fields whose editor is missing are skipped, so they are not in the dictionary and are
        // not written.
        valores[campo.Id] = dict.Valor;
      }
      return true;
    }

    /// Guarda los valores de los campos adicionales dentro de la transacción del artículo.
    private void GuardarCamposAdicionales(SqlTransaction trx, int idArticulo, Dictionary<int, string> valores)
    {
      // An empty dictionary means no fields, unreadable stored values, or no editors. In each case
      // the repository is not called, and the rest of the caller's transaction goes ahead on its
      // own.
      if (valores.Count == 0) return;
      CamposArticuloRepo.Guardar(trx, idArticulo, valores);
    }

  }
}

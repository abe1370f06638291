/*
 * Shows a dialog for editing one register's notification settings and saves only the values that
 * changed, to the scope picked in the footer. The constructor builds the controls, then indexes
 * every option control tagged with a key and keeps its designer value as the default. On Load, the
 * scope selector is mounted and the saved values are read into the controls. Those values are also
 * snapshotted as strings. Save compares the current strings with that snapshot and passes only the
 * differences to AlcanceConfigUi.Guardar. If loading fails, saving stays blocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Ventas;

namespace IxriZo.Notificaciones;

/// <summary>
/// Configuración de notificaciones por caja. Un <see cref="DevExpress.XtraEditors.RadioGroup"/> en el
/// pie elige a qué cajas se aplica lo que cambie, junto al estado y Guardar / Cancelar; las opciones
/// van en un panel con scroll para que entren enteras en pantallas chicas.
/// </summary>
public sealed class FrmConfigNotificaciones : XtraForm
{
  private const string Titulo = "Configurar Notificaciones";

  /// <summary>
  /// Checkbox and spinner indexes keyed by the control's Tag. They use the default case-sensitive
  /// comparer, unlike _cargado. If two controls share a tag, the one later in layout order replaces
  /// the earlier one.
  /// </summary>
  private readonly Dictionary<string, CheckEdit> _chks = new();
  private readonly Dictionary<string, SpinEdit> _spins = new();
  /// <summary>Valor por omisión de cada opción, tomado del Designer.</summary>
  private readonly Dictionary<string, string> _porOmision = new();

  /// <summary>Lo que está cargado (efectivo): para guardar solo lo que cambie.</summary>
  private readonly Dictionary<string, string> _cargado =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Dónde se guarda lo que se cambie (<see cref="AlcanceConfigUi"/>). Va en el pie.
  /// Se crea en <see cref="MontarSelector"/>, antes de <see cref="Cargar"/>.
  /// </summary>
  private RadioGroup? _rgAplicarA;

  // ======= Construcción / wiring =======
  public FrmConfigNotificaciones()
  {
    // InitializeComponent must run first, because RegistrarOpciones reads the designer values as
    // defaults before Cargar overwrites them on Load.
    InitializeComponent();
    ConfigurarUi();
  }

  private void ConfigurarUi()
  {
    TemaTouch.AccionPrincipal(btnGuardar);
    RegistrarOpciones();
  }

  /// <summary>
  /// Conecta cada control del formulario (etiquetado en el Designer con <c>Tag = "CLAVE"</c>) con
  /// su clave <c>NOTIF_*</c>, y guarda su valor por omisión.
  /// </summary>
  private void RegistrarOpciones()
  {
    // Only direct children of tlpOpciones with a string Tag are taken, so the untagged labels are
    // skipped. Sorting by row, then column, makes Pares list the options in on-screen order.
    foreach (var ctrl in tlpOpciones.Controls.Cast<Control>()
      .Where(c => c.Tag is string)
      .OrderBy(c => tlpOpciones.GetRow(c))
      .ThenBy(c => tlpOpciones.GetColumn(c)))
    {
      var clave = (string)ctrl.Tag!;
      switch (ctrl)
      {
        case CheckEdit chk:
          _chks[clave] = chk;
          // The default uses the same "1"/"0" form that Pares writes, so comparisons match.
          _porOmision[clave] = chk.Checked ? "1" : "0";
          break;
        case SpinEdit num:
          _spins[clave] = num;
          // The default is written with the invariant culture, for example spnFaltanteMin's 20m
          // becomes "20", so Cargar can parse it back regardless of regional settings.
          _porOmision[clave] = num.Value.ToString(CultureInfo.InvariantCulture);
          // Only spinners with IsFloatValue set get the currency format. In the designer these are
          // spnFaltanteMin and spnMetaMensual, and this format replaces their "n2".
          if (num.Properties.IsFloatValue)
          {
            // Montos: mostrar con decimales y símbolo de moneda
            num.Properties.DisplayFormat.FormatType = FormatType.Numeric;
            num.Properties.DisplayFormat.FormatString = "$#,##0.00";
          }
          break;
      }
    }
  }

  // ======= Ciclo de vida del formulario =======
  private void FrmConfigNotificaciones_Load(object? sender, EventArgs e)
  {
    // Si no se puede leer la configuración, se desactiva Guardar; ErroresUi deja folio + detalle.
    try
    {
      // The selector must exist before Cargar and before any save. _cargaOk becomes true only once
      // both steps have succeeded.
      MontarSelector();
      Cargar();
      _cargaOk = true;
    }
    catch (Exception ex)
    {
      _cargaOk = false;
      btnGuardar.Enabled = false; // no escribir valores que no se leyeron
      // The returned folio is shown in lblEstado so the failure can be traced.
      var folio = IxriZo.Diagnostico.ErroresUi.Mostrar(this,
        "FrmConfigNotificaciones.Load", "No se pudo leer la configuración de notificaciones de esta caja.", ex);
      lblEstado.Text =
        $"No se pudo leer la configuración de esta caja (folio {folio}). «Guardar» " +
        "queda desactivado para no escribir valores que no son los de esta caja: cierre la ventana y " +
        "vuelva a abrirla.";
    }
  }

  /// <summary>
  /// Stays false until Load has completed without error. Guardar is reachable only when it is true.
  /// </summary>
  private bool _cargaOk;

  private void btnGuardar_Click(object? sender, EventArgs e)
  {
    // Sin una carga correcta no se guarda: se escribirían valores que no son los de esta caja.
    if (!_cargaOk || !btnGuardar.Enabled) return;
    Guardar();
  }

  private void btnCancelar_Click(object? sender, EventArgs e) => Close();

  // ======= Control de los valores en la UI =======
  /// <summary>
  /// Crea el selector «Aplicar lo que cambie a:» (<see cref="AlcanceConfigUi.CrearSelector"/>) en
  /// <c>pnlAplicarA</c>, antes de <see cref="Cargar"/>.
  /// </summary>
  private void MontarSelector()
  {
    // Makes mounting happen once, so a second call does not add another selector to pnlAplicarA.
    if (_rgAplicarA != null) return;
    _rgAplicarA = AlcanceConfigUi.CrearSelector();
    _rgAplicarA.Dock = DockStyle.Fill;
    pnlAplicarA.Controls.Add(_rgAplicarA);
  }

  private void Cargar()
  {
    foreach (var kv in _chks)
      kv.Value.Checked = ConfigCaja.Get(kv.Key, _porOmision[kv.Key]) != "0";

    foreach (var kv in _spins)
    {
      var def = _porOmision[kv.Key];
      // If the stored text does not parse, the spinner falls back to the designer default. For
      // example, an unreadable NOTIF_DIAS_OFERTA shows 3.
      var actual = decimal.TryParse(ConfigCaja.Get(kv.Key, def), NumberStyles.Any,
        CultureInfo.InvariantCulture, out var n) ? n : decimal.Parse(def, CultureInfo.InvariantCulture);
      kv.Value.Value = actual;
    }

    // The snapshot is built from the controls after they are filled, not from the raw stored text.
    // It therefore has exactly the format Pares will produce at save time.
    _cargado.Clear();
    foreach (var (k, v) in Pares()) _cargado[k] = v ?? string.Empty;
  }

  /// <summary>
  /// Builds key/value strings: checkboxes first as "1"/"0", then spinners as invariant-culture
  /// decimals.
  /// </summary>
  private List<KeyValuePair<string, string>> Pares()
  {
    var pares = new List<KeyValuePair<string, string>>();
    foreach (var kv in _chks)
      pares.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.Checked ? "1" : "0"));
    foreach (var kv in _spins)
      pares.Add(new KeyValuePair<string, string>(kv.Key,
        kv.Value.Value.ToString(CultureInfo.InvariantCulture)));
    return pares;
  }

  /// <summary>
  /// Delta: solo se guardan los valores que difieren de lo cargado, y se aplican al alcance elegido
  /// en el selector del pie.
  /// </summary>
  private void Guardar()
  {
    // Delta: solo lo que el usuario cambió contra lo que esta caja ya tenía cargado.
    var cambios = new List<KeyValuePair<string, string>>();
    // A key missing from the snapshot counts as changed. Otherwise AlcanceConfiguracion.MismoValor
    // decides whether the value differs. An empty list is still passed on.
    foreach (var par in Pares())
    {
      if (!_cargado.TryGetValue(par.Key, out var inicial) ||
          !IxriZo.Core.Configuracion.AlcanceConfiguracion.MismoValor(inicial, par.Value))
        cambios.Add(par);
    }

    // Los cambios se aplican al alcance elegido en el RadioGroup y el recuento se muestra en el
    // mensaje de confirmación.
    var alcance = AlcanceConfigUi.Leer(_rgAplicarA);
    // When this returns false, the dialog stays open with its values intact and no DialogResult is
    // set.
    if (!AlcanceConfigUi.Guardar(this, cambios, alcance, "Notificaciones", null, out var plan))
      return;

    // The current register and level are needed only to describe the chosen scope in the
    // confirmation text.
    var (myCaja, myNivel) = IxriZo.Configuracion.ConfigService.ContextoScope();
    var aviso = plan is { HayCambios: true }
      ? $"{IxriZo.Core.Configuracion.AlcanceConfiguracion.ResumenGuardado(plan, ConfigAlcanceService.DescribirAlcance(alcance, myCaja, myNivel, true))} Aplica en la próxima revisión (o al reabrir)."
      : "No había cambios que guardar: lo que muestra la pantalla es lo que esta caja ya usa.";

    XtraMessageBox.Show(this,
      aviso,
      "Configurar Notificaciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
    // OK tells the caller that the save went through. Cancel only closes the form.
    DialogResult = DialogResult.OK;
    Close();
  }

  // ======= Designer =======
  private System.ComponentModel.IContainer? components;
  private Panel pnlScroll = null!;
  private TableLayoutPanel tlpOpciones = null!;
  private LabelControl lblGeneral = null!;
  private CheckEdit chkActivar = null!;
  private LabelControl lblAvisos = null!;
  private CheckEdit chkStock = null!;
  private CheckEdit chkOfertas = null!;
  private CheckEdit chkCaducidad = null!;
  private CheckEdit chkRetiros = null!;
  private CheckEdit chkCartera = null!;
  private CheckEdit chkNegativos = null!;
  private CheckEdit chkBajoCosto = null!;
  private CheckEdit chkFaltante = null!;
  private CheckEdit chkCancelaciones = null!;
  private CheckEdit chkSinFacturar = null!;
  private CheckEdit chkCxp = null!;
  private CheckEdit chkMeta = null!;
  private CheckEdit chkInactivos = null!;
  private CheckEdit chkSinVenta = null!;
  private CheckEdit chkResurtido = null!;
  private CheckEdit chkCotizaciones = null!;
  private LabelControl lblUmbrales = null!;
  private LabelControl lblIntervaloMin = null!;
  private SpinEdit spnIntervaloMin = null!;
  private LabelControl lblDiasOferta = null!;
  private SpinEdit spnDiasOferta = null!;
  private LabelControl lblDiasCaducidad = null!;
  private SpinEdit spnDiasCaducidad = null!;
  private LabelControl lblBajoCostoDias = null!;
  private SpinEdit spnBajoCostoDias = null!;
  private LabelControl lblFaltanteMin = null!;
  private SpinEdit spnFaltanteMin = null!;
  private LabelControl lblFaltanteDias = null!;
  private SpinEdit spnFaltanteDias = null!;
  private LabelControl lblCancelaMin = null!;
  private SpinEdit spnCancelaMin = null!;
  private LabelControl lblCxpDias = null!;
  private SpinEdit spnCxpDias = null!;
  private LabelControl lblMetaMensual = null!;
  private SpinEdit spnMetaMensual = null!;
  private LabelControl lblInactivoDias = null!;
  private SpinEdit spnInactivoDias = null!;
  private LabelControl lblSinVentaDias = null!;
  private SpinEdit spnSinVentaDias = null!;
  private LabelControl lblResurtidoDias = null!;
  private SpinEdit spnResurtidoDias = null!;
  private LabelControl lblTransitoDias = null!;
  private SpinEdit spnTransitoDias = null!;
  private LabelControl lblCotizacionesDias = null!;
  private SpinEdit spnCotizacionesDias = null!;
  private TableLayoutPanel tlpPie = null!;
  private LabelControl lblEstado = null!;
  private LabelControl lblAplicarA = null!;
  private Panel pnlAplicarA = null!;
  private SimpleButton btnGuardar = null!;
  private SimpleButton btnCancelar = null!;

  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }

  /// <summary>
  /// Each option's Tag here is its setting key, and its EditValue is its default. A new option
  /// needs only a tagged control placed in tlpOpciones. pnlScroll is added before tlpPie, so the
  /// footer docks first and the scroll panel fills the remaining space. tlpOpciones, docked top and
  /// autosized, grows and lets pnlScroll scroll.
  /// </summary>
  private void InitializeComponent()
  {
    pnlScroll = new Panel();
    tlpOpciones = new TableLayoutPanel();
    lblGeneral = new LabelControl();
    chkActivar = new CheckEdit();
    lblAvisos = new LabelControl();
    chkStock = new CheckEdit();
    chkOfertas = new CheckEdit();
    chkCaducidad = new CheckEdit();
    chkRetiros = new CheckEdit();
    chkCartera = new CheckEdit();
    chkNegativos = new CheckEdit();
    chkBajoCosto = new CheckEdit();
    chkFaltante = new CheckEdit();
    chkCancelaciones = new CheckEdit();
    chkSinFacturar = new CheckEdit();
    chkCxp = new CheckEdit();
    chkMeta = new CheckEdit();
    chkInactivos = new CheckEdit();
    chkSinVenta = new CheckEdit();
    chkResurtido = new CheckEdit();
    chkCotizaciones = new CheckEdit();
    lblUmbrales = new LabelControl();
    lblIntervaloMin = new LabelControl();
    spnIntervaloMin = new SpinEdit();
    lblDiasOferta = new LabelControl();
    spnDiasOferta = new SpinEdit();
    lblDiasCaducidad = new LabelControl();
    spnDiasCaducidad = new SpinEdit();
    lblBajoCostoDias = new LabelControl();
    spnBajoCostoDias = new SpinEdit();
    lblFaltanteMin = new LabelControl();
    spnFaltanteMin = new SpinEdit();
    lblFaltanteDias = new LabelControl();
    spnFaltanteDias = new SpinEdit();
    lblCancelaMin = new LabelControl();
    spnCancelaMin = new SpinEdit();
    lblCxpDias = new LabelControl();
    spnCxpDias = new SpinEdit();
    lblMetaMensual = new LabelControl();
    spnMetaMensual = new SpinEdit();
    lblInactivoDias = new LabelControl();
    spnInactivoDias = new SpinEdit();
    lblSinVentaDias = new LabelControl();
    spnSinVentaDias = new SpinEdit();
    lblResurtidoDias = new LabelControl();
    spnResurtidoDias = new SpinEdit();
    lblTransitoDias = new LabelControl();
    spnTransitoDias = new SpinEdit();
    lblCotizacionesDias = new LabelControl();
    spnCotizacionesDias = new SpinEdit();
    tlpPie = new TableLayoutPanel();
    lblEstado = new LabelControl();
    lblAplicarA = new LabelControl();
    pnlAplicarA = new Panel();
    btnGuardar = new SimpleButton();
    btnCancelar = new SimpleButton();
    pnlScroll.SuspendLayout();
    tlpOpciones.SuspendLayout();
    ((System.ComponentModel.ISupportInitialize)chkActivar.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkStock.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkOfertas.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkCaducidad.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkRetiros.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkCartera.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkNegativos.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkBajoCosto.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkFaltante.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkCancelaciones.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkSinFacturar.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkCxp.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkMeta.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkInactivos.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkSinVenta.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkResurtido.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)chkCotizaciones.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnIntervaloMin.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnDiasOferta.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnDiasCaducidad.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnBajoCostoDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnFaltanteMin.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnFaltanteDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnCancelaMin.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnCxpDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnMetaMensual.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnInactivoDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnSinVentaDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnResurtidoDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnTransitoDias.Properties).BeginInit();
    ((System.ComponentModel.ISupportInitialize)spnCotizacionesDias.Properties).BeginInit();
    tlpPie.SuspendLayout();
    SuspendLayout();
    //
    // pnlScroll
    //
    pnlScroll.AutoScroll = true;
    pnlScroll.Controls.Add(tlpOpciones);
    pnlScroll.Dock = DockStyle.Fill;
    pnlScroll.Name = "pnlScroll";
    pnlScroll.Size = new Size(544, 470);
    pnlScroll.TabIndex = 0;
    //
    // tlpOpciones
    //
    tlpOpciones.AutoSize = true;
    tlpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    tlpOpciones.ColumnCount = 2;
    tlpOpciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    tlpOpciones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
    tlpOpciones.Controls.Add(lblGeneral, 0, 0);
    tlpOpciones.Controls.Add(chkActivar, 0, 1);
    tlpOpciones.Controls.Add(lblAvisos, 0, 2);
    tlpOpciones.Controls.Add(chkStock, 0, 3);
    tlpOpciones.Controls.Add(chkOfertas, 0, 4);
    tlpOpciones.Controls.Add(chkCaducidad, 0, 5);
    tlpOpciones.Controls.Add(chkRetiros, 0, 6);
    tlpOpciones.Controls.Add(chkCartera, 0, 7);
    tlpOpciones.Controls.Add(chkNegativos, 0, 8);
    tlpOpciones.Controls.Add(chkBajoCosto, 0, 9);
    tlpOpciones.Controls.Add(chkFaltante, 0, 10);
    tlpOpciones.Controls.Add(chkCancelaciones, 0, 11);
    tlpOpciones.Controls.Add(chkSinFacturar, 0, 12);
    tlpOpciones.Controls.Add(chkCxp, 0, 13);
    tlpOpciones.Controls.Add(chkMeta, 0, 14);
    tlpOpciones.Controls.Add(chkInactivos, 0, 15);
    tlpOpciones.Controls.Add(chkSinVenta, 0, 16);
    tlpOpciones.Controls.Add(chkResurtido, 0, 17);
    tlpOpciones.Controls.Add(chkCotizaciones, 0, 18);
    tlpOpciones.Controls.Add(lblUmbrales, 0, 19);
    tlpOpciones.Controls.Add(lblIntervaloMin, 0, 20);
    tlpOpciones.Controls.Add(spnIntervaloMin, 1, 20);
    tlpOpciones.Controls.Add(lblDiasOferta, 0, 21);
    tlpOpciones.Controls.Add(spnDiasOferta, 1, 21);
    tlpOpciones.Controls.Add(lblDiasCaducidad, 0, 22);
    tlpOpciones.Controls.Add(spnDiasCaducidad, 1, 22);
    tlpOpciones.Controls.Add(lblBajoCostoDias, 0, 23);
    tlpOpciones.Controls.Add(spnBajoCostoDias, 1, 23);
    tlpOpciones.Controls.Add(lblFaltanteMin, 0, 24);
    tlpOpciones.Controls.Add(spnFaltanteMin, 1, 24);
    tlpOpciones.Controls.Add(lblFaltanteDias, 0, 25);
    tlpOpciones.Controls.Add(spnFaltanteDias, 1, 25);
    tlpOpciones.Controls.Add(lblCancelaMin, 0, 26);
    tlpOpciones.Controls.Add(spnCancelaMin, 1, 26);
    tlpOpciones.Controls.Add(lblCxpDias, 0, 27);
    tlpOpciones.Controls.Add(spnCxpDias, 1, 27);
    tlpOpciones.Controls.Add(lblMetaMensual, 0, 28);
    tlpOpciones.Controls.Add(spnMetaMensual, 1, 28);
    tlpOpciones.Controls.Add(lblInactivoDias, 0, 29);
    tlpOpciones.Controls.Add(spnInactivoDias, 1, 29);
    tlpOpciones.Controls.Add(lblSinVentaDias, 0, 30);
    tlpOpciones.Controls.Add(spnSinVentaDias, 1, 30);
    tlpOpciones.Controls.Add(lblResurtidoDias, 0, 31);
    tlpOpciones.Controls.Add(spnResurtidoDias, 1, 31);
    tlpOpciones.Controls.Add(lblTransitoDias, 0, 32);
    tlpOpciones.Controls.Add(spnTransitoDias, 1, 32);
    tlpOpciones.Controls.Add(lblCotizacionesDias, 0, 33);
    tlpOpciones.Controls.Add(spnCotizacionesDias, 1, 33);
    tlpOpciones.Dock = DockStyle.Top;
    tlpOpciones.Name = "tlpOpciones";
    tlpOpciones.Padding = new Padding(12, 6, 12, 10);
    tlpOpciones.RowCount = 34;
    for (var fila = 0; fila < 34; fila++)
      tlpOpciones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tlpOpciones.Size = new Size(544, 980);
    tlpOpciones.TabIndex = 0;
    //
    // lblGeneral
    //
    lblGeneral.Appearance.FontSizeDelta = 1;
    lblGeneral.Appearance.FontStyleDelta = FontStyle.Bold;
    lblGeneral.Appearance.Options.UseFont = true;
    tlpOpciones.SetColumnSpan(lblGeneral, 2);
    lblGeneral.Margin = new Padding(3, 10, 3, 4);
    lblGeneral.Name = "lblGeneral";
    lblGeneral.TabIndex = 0;
    lblGeneral.Text = "General";
    //
    // chkActivar
    //
    chkActivar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkActivar, 2);
    chkActivar.EditValue = true;
    chkActivar.Margin = new Padding(12, 2, 3, 2);
    chkActivar.Name = "chkActivar";
    chkActivar.Properties.Caption = "Activar el centro de notificaciones";
    chkActivar.Size = new Size(500, 22);
    chkActivar.TabIndex = 1;
    chkActivar.Tag = "NOTIF_ENABLED";
    //
    // lblAvisos
    //
    lblAvisos.Appearance.FontSizeDelta = 1;
    lblAvisos.Appearance.FontStyleDelta = FontStyle.Bold;
    lblAvisos.Appearance.Options.UseFont = true;
    tlpOpciones.SetColumnSpan(lblAvisos, 2);
    lblAvisos.Margin = new Padding(3, 10, 3, 4);
    lblAvisos.Name = "lblAvisos";
    lblAvisos.TabIndex = 2;
    lblAvisos.Text = "Avisos activos";
    //
    // chkStock
    //
    chkStock.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkStock, 2);
    chkStock.EditValue = true;
    chkStock.Margin = new Padding(12, 2, 3, 2);
    chkStock.Name = "chkStock";
    chkStock.Properties.Caption = "Stock (bajo / agotado / sobre-stock)";
    chkStock.Size = new Size(500, 22);
    chkStock.TabIndex = 3;
    chkStock.Tag = "NOTIF_STOCK";
    //
    // chkOfertas
    //
    chkOfertas.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkOfertas, 2);
    chkOfertas.EditValue = true;
    chkOfertas.Margin = new Padding(12, 2, 3, 2);
    chkOfertas.Name = "chkOfertas";
    chkOfertas.Properties.Caption = "Ofertas (por vencer / inician hoy)";
    chkOfertas.Size = new Size(500, 22);
    chkOfertas.TabIndex = 4;
    chkOfertas.Tag = "NOTIF_OFERTAS";
    //
    // chkCaducidad
    //
    chkCaducidad.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkCaducidad, 2);
    chkCaducidad.EditValue = true;
    chkCaducidad.Margin = new Padding(12, 2, 3, 2);
    chkCaducidad.Name = "chkCaducidad";
    chkCaducidad.Properties.Caption = "Caducidades (lotes)";
    chkCaducidad.Size = new Size(500, 22);
    chkCaducidad.TabIndex = 5;
    chkCaducidad.Tag = "NOTIF_CADUCIDAD";
    //
    // chkRetiros
    //
    chkRetiros.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkRetiros, 2);
    chkRetiros.EditValue = true;
    chkRetiros.Margin = new Padding(12, 2, 3, 2);
    chkRetiros.Name = "chkRetiros";
    chkRetiros.Properties.Caption = "Retiros de efectivo programados";
    chkRetiros.Size = new Size(500, 22);
    chkRetiros.TabIndex = 6;
    chkRetiros.Tag = "NOTIF_RETIROS";
    //
    // chkCartera
    //
    chkCartera.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkCartera, 2);
    chkCartera.EditValue = true;
    chkCartera.Margin = new Padding(12, 2, 3, 2);
    chkCartera.Name = "chkCartera";
    chkCartera.Properties.Caption = "Cuentas por cobrar";
    chkCartera.Size = new Size(500, 22);
    chkCartera.TabIndex = 7;
    chkCartera.Tag = "NOTIF_CARTERA";
    //
    // chkNegativos
    //
    chkNegativos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkNegativos, 2);
    chkNegativos.EditValue = true;
    chkNegativos.Margin = new Padding(12, 2, 3, 2);
    chkNegativos.Name = "chkNegativos";
    chkNegativos.Properties.Caption = "Existencias negativas";
    chkNegativos.Size = new Size(500, 22);
    chkNegativos.TabIndex = 8;
    chkNegativos.Tag = "NOTIF_NEGATIVOS";
    //
    // chkBajoCosto
    //
    chkBajoCosto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkBajoCosto, 2);
    chkBajoCosto.EditValue = true;
    chkBajoCosto.Margin = new Padding(12, 2, 3, 2);
    chkBajoCosto.Name = "chkBajoCosto";
    chkBajoCosto.Properties.Caption = "Ventas por debajo del costo";
    chkBajoCosto.Size = new Size(500, 22);
    chkBajoCosto.TabIndex = 9;
    chkBajoCosto.Tag = "NOTIF_BAJOCOSTO";
    //
    // chkFaltante
    //
    chkFaltante.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkFaltante, 2);
    chkFaltante.EditValue = true;
    chkFaltante.Margin = new Padding(12, 2, 3, 2);
    chkFaltante.Name = "chkFaltante";
    chkFaltante.Properties.Caption = "Faltante en arqueo de caja";
    chkFaltante.Size = new Size(500, 22);
    chkFaltante.TabIndex = 10;
    chkFaltante.Tag = "NOTIF_FALTANTE";
    //
    // chkCancelaciones
    //
    chkCancelaciones.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkCancelaciones, 2);
    chkCancelaciones.EditValue = true;
    chkCancelaciones.Margin = new Padding(12, 2, 3, 2);
    chkCancelaciones.Name = "chkCancelaciones";
    chkCancelaciones.Properties.Caption = "Cancelaciones del día";
    chkCancelaciones.Size = new Size(500, 22);
    chkCancelaciones.TabIndex = 11;
    chkCancelaciones.Tag = "NOTIF_CANCELACIONES";
    //
    // chkSinFacturar
    //
    chkSinFacturar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkSinFacturar, 2);
    chkSinFacturar.EditValue = true;
    chkSinFacturar.Margin = new Padding(12, 2, 3, 2);
    chkSinFacturar.Name = "chkSinFacturar";
    chkSinFacturar.Properties.Caption = "Ventas sin facturar (> 72 h)";
    chkSinFacturar.Size = new Size(500, 22);
    chkSinFacturar.TabIndex = 12;
    chkSinFacturar.Tag = "NOTIF_SINFACTURAR";
    //
    // chkCxp
    //
    chkCxp.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkCxp, 2);
    chkCxp.EditValue = true;
    chkCxp.Margin = new Padding(12, 2, 3, 2);
    chkCxp.Name = "chkCxp";
    chkCxp.Properties.Caption = "Cuentas por pagar (vencidas/por vencer)";
    chkCxp.Size = new Size(500, 22);
    chkCxp.TabIndex = 13;
    chkCxp.Tag = "NOTIF_CXP";
    //
    // chkMeta
    //
    chkMeta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkMeta, 2);
    chkMeta.EditValue = true;
    chkMeta.Margin = new Padding(12, 2, 3, 2);
    chkMeta.Name = "chkMeta";
    chkMeta.Properties.Caption = "Avance de meta mensual";
    chkMeta.Size = new Size(500, 22);
    chkMeta.TabIndex = 14;
    chkMeta.Tag = "NOTIF_META";
    //
    // chkInactivos
    //
    chkInactivos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkInactivos, 2);
    chkInactivos.EditValue = true;
    chkInactivos.Margin = new Padding(12, 2, 3, 2);
    chkInactivos.Name = "chkInactivos";
    chkInactivos.Properties.Caption = "Clientes por reactivar";
    chkInactivos.Size = new Size(500, 22);
    chkInactivos.TabIndex = 15;
    chkInactivos.Tag = "NOTIF_INACTIVOS";
    //
    // chkSinVenta
    //
    chkSinVenta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkSinVenta, 2);
    chkSinVenta.Margin = new Padding(12, 2, 3, 2);
    chkSinVenta.Name = "chkSinVenta";
    chkSinVenta.Properties.Caption = "Productos sin venta (consulta pesada)";
    chkSinVenta.Size = new Size(500, 22);
    chkSinVenta.TabIndex = 16;
    chkSinVenta.Tag = "NOTIF_SINVENTA";
    //
    // chkResurtido
    //
    chkResurtido.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkResurtido, 2);
    chkResurtido.EditValue = true;
    chkResurtido.Margin = new Padding(12, 2, 3, 2);
    chkResurtido.Name = "chkResurtido";
    chkResurtido.Properties.Caption = "Resurtido: ordenes por surtir y traspasos sin recibir";
    chkResurtido.Size = new Size(500, 22);
    chkResurtido.TabIndex = 17;
    chkResurtido.Tag = "NOTIF_RESURTIDO";
    //
    // chkCotizaciones
    //
    chkCotizaciones.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpOpciones.SetColumnSpan(chkCotizaciones, 2);
    chkCotizaciones.EditValue = true;
    chkCotizaciones.Margin = new Padding(12, 2, 3, 2);
    chkCotizaciones.Name = "chkCotizaciones";
    chkCotizaciones.Properties.Caption = "Cotizaciones por vencer y vencidas sin cerrar";
    chkCotizaciones.Size = new Size(500, 22);
    chkCotizaciones.TabIndex = 18;
    chkCotizaciones.Tag = "NOTIF_COTIZACIONES";
    //
    // lblUmbrales
    //
    lblUmbrales.Appearance.FontSizeDelta = 1;
    lblUmbrales.Appearance.FontStyleDelta = FontStyle.Bold;
    lblUmbrales.Appearance.Options.UseFont = true;
    tlpOpciones.SetColumnSpan(lblUmbrales, 2);
    lblUmbrales.Margin = new Padding(3, 10, 3, 4);
    lblUmbrales.Name = "lblUmbrales";
    lblUmbrales.TabIndex = 19;
    lblUmbrales.Text = "Umbrales y frecuencia";
    //
    // lblIntervaloMin
    //
    lblIntervaloMin.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblIntervaloMin.AutoSizeMode = LabelAutoSizeMode.None;
    lblIntervaloMin.Margin = new Padding(12, 3, 6, 3);
    lblIntervaloMin.Name = "lblIntervaloMin";
    lblIntervaloMin.Size = new Size(360, 18);
    lblIntervaloMin.TabIndex = 20;
    lblIntervaloMin.Text = "Frecuencia de revisión (minutos)";
    //
    // spnIntervaloMin
    //
    spnIntervaloMin.Anchor = AnchorStyles.Left;
    spnIntervaloMin.EditValue = 15m;
    spnIntervaloMin.Margin = new Padding(3, 2, 3, 2);
    spnIntervaloMin.Name = "spnIntervaloMin";
    spnIntervaloMin.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnIntervaloMin.Properties.DisplayFormat.FormatString = "n0";
    spnIntervaloMin.Properties.EditFormat.FormatString = "n0";
    spnIntervaloMin.Properties.IsFloatValue = false;
    spnIntervaloMin.Properties.MaxValue = 100000m;
    spnIntervaloMin.Size = new Size(120, 24);
    spnIntervaloMin.TabIndex = 21;
    spnIntervaloMin.Tag = "NOTIF_INTERVALO_MIN";
    //
    // lblDiasOferta
    //
    lblDiasOferta.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblDiasOferta.AutoSizeMode = LabelAutoSizeMode.None;
    lblDiasOferta.Margin = new Padding(12, 3, 6, 3);
    lblDiasOferta.Name = "lblDiasOferta";
    lblDiasOferta.Size = new Size(360, 18);
    lblDiasOferta.TabIndex = 22;
    lblDiasOferta.Text = "Ofertas: avisar X días antes de vencer";
    //
    // spnDiasOferta
    //
    spnDiasOferta.Anchor = AnchorStyles.Left;
    spnDiasOferta.EditValue = 3m;
    spnDiasOferta.Margin = new Padding(3, 2, 3, 2);
    spnDiasOferta.Name = "spnDiasOferta";
    spnDiasOferta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnDiasOferta.Properties.DisplayFormat.FormatString = "n0";
    spnDiasOferta.Properties.EditFormat.FormatString = "n0";
    spnDiasOferta.Properties.IsFloatValue = false;
    spnDiasOferta.Properties.MaxValue = 100000m;
    spnDiasOferta.Size = new Size(120, 24);
    spnDiasOferta.TabIndex = 23;
    spnDiasOferta.Tag = "NOTIF_DIAS_OFERTA";
    //
    // lblDiasCaducidad
    //
    lblDiasCaducidad.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblDiasCaducidad.AutoSizeMode = LabelAutoSizeMode.None;
    lblDiasCaducidad.Margin = new Padding(12, 3, 6, 3);
    lblDiasCaducidad.Name = "lblDiasCaducidad";
    lblDiasCaducidad.Size = new Size(360, 18);
    lblDiasCaducidad.TabIndex = 24;
    lblDiasCaducidad.Text = "Caducidad: avisar X días antes";
    //
    // spnDiasCaducidad
    //
    spnDiasCaducidad.Anchor = AnchorStyles.Left;
    spnDiasCaducidad.EditValue = 30m;
    spnDiasCaducidad.Margin = new Padding(3, 2, 3, 2);
    spnDiasCaducidad.Name = "spnDiasCaducidad";
    spnDiasCaducidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnDiasCaducidad.Properties.DisplayFormat.FormatString = "n0";
    spnDiasCaducidad.Properties.EditFormat.FormatString = "n0";
    spnDiasCaducidad.Properties.IsFloatValue = false;
    spnDiasCaducidad.Properties.MaxValue = 100000m;
    spnDiasCaducidad.Size = new Size(120, 24);
    spnDiasCaducidad.TabIndex = 25;
    spnDiasCaducidad.Tag = "NOTIF_DIAS_CADUCIDAD";
    //
    // lblBajoCostoDias
    //
    lblBajoCostoDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblBajoCostoDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblBajoCostoDias.Margin = new Padding(12, 3, 6, 3);
    lblBajoCostoDias.Name = "lblBajoCostoDias";
    lblBajoCostoDias.Size = new Size(360, 18);
    lblBajoCostoDias.TabIndex = 26;
    lblBajoCostoDias.Text = "Bajo costo: revisar últimos X días";
    //
    // spnBajoCostoDias
    //
    spnBajoCostoDias.Anchor = AnchorStyles.Left;
    spnBajoCostoDias.EditValue = 7m;
    spnBajoCostoDias.Margin = new Padding(3, 2, 3, 2);
    spnBajoCostoDias.Name = "spnBajoCostoDias";
    spnBajoCostoDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnBajoCostoDias.Properties.DisplayFormat.FormatString = "n0";
    spnBajoCostoDias.Properties.EditFormat.FormatString = "n0";
    spnBajoCostoDias.Properties.IsFloatValue = false;
    spnBajoCostoDias.Properties.MaxValue = 100000m;
    spnBajoCostoDias.Size = new Size(120, 24);
    spnBajoCostoDias.TabIndex = 27;
    spnBajoCostoDias.Tag = "NOTIF_BAJOCOSTO_DIAS";
    //
    // lblFaltanteMin
    //
    lblFaltanteMin.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblFaltanteMin.AutoSizeMode = LabelAutoSizeMode.None;
    lblFaltanteMin.Margin = new Padding(12, 3, 6, 3);
    lblFaltanteMin.Name = "lblFaltanteMin";
    lblFaltanteMin.Size = new Size(360, 18);
    lblFaltanteMin.TabIndex = 28;
    lblFaltanteMin.Text = "Faltante mínimo para avisar ($)";
    //
    // spnFaltanteMin
    //
    spnFaltanteMin.Anchor = AnchorStyles.Left;
    spnFaltanteMin.EditValue = 20m;
    spnFaltanteMin.Margin = new Padding(3, 2, 3, 2);
    spnFaltanteMin.Name = "spnFaltanteMin";
    spnFaltanteMin.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnFaltanteMin.Properties.DisplayFormat.FormatString = "n2";
    spnFaltanteMin.Properties.EditFormat.FormatString = "n2";
    spnFaltanteMin.Properties.IsFloatValue = true;
    spnFaltanteMin.Properties.MaxValue = 99999999m;
    spnFaltanteMin.Size = new Size(120, 24);
    spnFaltanteMin.TabIndex = 29;
    spnFaltanteMin.Tag = "NOTIF_FALTANTE_MIN";
    //
    // lblFaltanteDias
    //
    lblFaltanteDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblFaltanteDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblFaltanteDias.Margin = new Padding(12, 3, 6, 3);
    lblFaltanteDias.Name = "lblFaltanteDias";
    lblFaltanteDias.Size = new Size(360, 18);
    lblFaltanteDias.TabIndex = 30;
    lblFaltanteDias.Text = "Faltante: revisar últimos X días";
    //
    // spnFaltanteDias
    //
    spnFaltanteDias.Anchor = AnchorStyles.Left;
    spnFaltanteDias.EditValue = 7m;
    spnFaltanteDias.Margin = new Padding(3, 2, 3, 2);
    spnFaltanteDias.Name = "spnFaltanteDias";
    spnFaltanteDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnFaltanteDias.Properties.DisplayFormat.FormatString = "n0";
    spnFaltanteDias.Properties.EditFormat.FormatString = "n0";
    spnFaltanteDias.Properties.IsFloatValue = false;
    spnFaltanteDias.Properties.MaxValue = 100000m;
    spnFaltanteDias.Size = new Size(120, 24);
    spnFaltanteDias.TabIndex = 31;
    spnFaltanteDias.Tag = "NOTIF_FALTANTE_DIAS";
    //
    // lblCancelaMin
    //
    lblCancelaMin.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblCancelaMin.AutoSizeMode = LabelAutoSizeMode.None;
    lblCancelaMin.Margin = new Padding(12, 3, 6, 3);
    lblCancelaMin.Name = "lblCancelaMin";
    lblCancelaMin.Size = new Size(360, 18);
    lblCancelaMin.TabIndex = 32;
    lblCancelaMin.Text = "Cancelaciones: avisar a partir de";
    //
    // spnCancelaMin
    //
    spnCancelaMin.Anchor = AnchorStyles.Left;
    spnCancelaMin.EditValue = 1m;
    spnCancelaMin.Margin = new Padding(3, 2, 3, 2);
    spnCancelaMin.Name = "spnCancelaMin";
    spnCancelaMin.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnCancelaMin.Properties.DisplayFormat.FormatString = "n0";
    spnCancelaMin.Properties.EditFormat.FormatString = "n0";
    spnCancelaMin.Properties.IsFloatValue = false;
    spnCancelaMin.Properties.MaxValue = 100000m;
    spnCancelaMin.Size = new Size(120, 24);
    spnCancelaMin.TabIndex = 33;
    spnCancelaMin.Tag = "NOTIF_CANCELA_MIN";
    //
    // lblCxpDias
    //
    lblCxpDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblCxpDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblCxpDias.Margin = new Padding(12, 3, 6, 3);
    lblCxpDias.Name = "lblCxpDias";
    lblCxpDias.Size = new Size(360, 18);
    lblCxpDias.TabIndex = 34;
    lblCxpDias.Text = "CxP: avisar X días antes de vencer";
    //
    // spnCxpDias
    //
    spnCxpDias.Anchor = AnchorStyles.Left;
    spnCxpDias.EditValue = 7m;
    spnCxpDias.Margin = new Padding(3, 2, 3, 2);
    spnCxpDias.Name = "spnCxpDias";
    spnCxpDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnCxpDias.Properties.DisplayFormat.FormatString = "n0";
    spnCxpDias.Properties.EditFormat.FormatString = "n0";
    spnCxpDias.Properties.IsFloatValue = false;
    spnCxpDias.Properties.MaxValue = 100000m;
    spnCxpDias.Size = new Size(120, 24);
    spnCxpDias.TabIndex = 35;
    spnCxpDias.Tag = "NOTIF_CXP_DIAS";
    //
    // lblMetaMensual
    //
    lblMetaMensual.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblMetaMensual.AutoSizeMode = LabelAutoSizeMode.None;
    lblMetaMensual.Margin = new Padding(12, 3, 6, 3);
    lblMetaMensual.Name = "lblMetaMensual";
    lblMetaMensual.Size = new Size(360, 18);
    lblMetaMensual.TabIndex = 36;
    lblMetaMensual.Text = "Meta mensual sin «Metas de ventas» ($, 0 = apagado)";
    //
    // spnMetaMensual
    //
    spnMetaMensual.Anchor = AnchorStyles.Left;
    spnMetaMensual.EditValue = 0m;
    spnMetaMensual.Margin = new Padding(3, 2, 3, 2);
    spnMetaMensual.Name = "spnMetaMensual";
    spnMetaMensual.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnMetaMensual.Properties.DisplayFormat.FormatString = "n2";
    spnMetaMensual.Properties.EditFormat.FormatString = "n2";
    spnMetaMensual.Properties.IsFloatValue = true;
    spnMetaMensual.Properties.MaxValue = 99999999m;
    spnMetaMensual.Size = new Size(120, 24);
    spnMetaMensual.TabIndex = 37;
    spnMetaMensual.Tag = "NOTIF_META_MENSUAL";
    //
    // lblInactivoDias
    //
    lblInactivoDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblInactivoDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblInactivoDias.Margin = new Padding(12, 3, 6, 3);
    lblInactivoDias.Name = "lblInactivoDias";
    lblInactivoDias.Size = new Size(360, 18);
    lblInactivoDias.TabIndex = 38;
    lblInactivoDias.Text = "Cliente inactivo: X días sin comprar";
    //
    // spnInactivoDias
    //
    spnInactivoDias.Anchor = AnchorStyles.Left;
    spnInactivoDias.EditValue = 60m;
    spnInactivoDias.Margin = new Padding(3, 2, 3, 2);
    spnInactivoDias.Name = "spnInactivoDias";
    spnInactivoDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnInactivoDias.Properties.DisplayFormat.FormatString = "n0";
    spnInactivoDias.Properties.EditFormat.FormatString = "n0";
    spnInactivoDias.Properties.IsFloatValue = false;
    spnInactivoDias.Properties.MaxValue = 100000m;
    spnInactivoDias.Size = new Size(120, 24);
    spnInactivoDias.TabIndex = 39;
    spnInactivoDias.Tag = "NOTIF_INACTIVO_DIAS";
    //
    // lblSinVentaDias
    //
    lblSinVentaDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblSinVentaDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblSinVentaDias.Margin = new Padding(12, 3, 6, 3);
    lblSinVentaDias.Name = "lblSinVentaDias";
    lblSinVentaDias.Size = new Size(360, 18);
    lblSinVentaDias.TabIndex = 40;
    lblSinVentaDias.Text = "Sin venta: X días";
    //
    // spnSinVentaDias
    //
    spnSinVentaDias.Anchor = AnchorStyles.Left;
    spnSinVentaDias.EditValue = 60m;
    spnSinVentaDias.Margin = new Padding(3, 2, 3, 2);
    spnSinVentaDias.Name = "spnSinVentaDias";
    spnSinVentaDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnSinVentaDias.Properties.DisplayFormat.FormatString = "n0";
    spnSinVentaDias.Properties.EditFormat.FormatString = "n0";
    spnSinVentaDias.Properties.IsFloatValue = false;
    spnSinVentaDias.Properties.MaxValue = 100000m;
    spnSinVentaDias.Size = new Size(120, 24);
    spnSinVentaDias.TabIndex = 41;
    spnSinVentaDias.Tag = "NOTIF_SINVENTA_DIAS";
    //
    // lblResurtidoDias
    //
    lblResurtidoDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblResurtidoDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblResurtidoDias.Margin = new Padding(12, 3, 6, 3);
    lblResurtidoDias.Name = "lblResurtidoDias";
    lblResurtidoDias.Size = new Size(360, 18);
    lblResurtidoDias.TabIndex = 42;
    lblResurtidoDias.Text = "Resurtido: orden sin surtir tras X días";
    //
    // spnResurtidoDias
    //
    spnResurtidoDias.Anchor = AnchorStyles.Left;
    spnResurtidoDias.EditValue = 3m;
    spnResurtidoDias.Margin = new Padding(3, 2, 3, 2);
    spnResurtidoDias.Name = "spnResurtidoDias";
    spnResurtidoDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnResurtidoDias.Properties.DisplayFormat.FormatString = "n0";
    spnResurtidoDias.Properties.EditFormat.FormatString = "n0";
    spnResurtidoDias.Properties.IsFloatValue = false;
    spnResurtidoDias.Properties.MaxValue = 100000m;
    spnResurtidoDias.Size = new Size(120, 24);
    spnResurtidoDias.TabIndex = 43;
    spnResurtidoDias.Tag = "NOTIF_RESURTIDO_DIAS";
    //
    // lblTransitoDias
    //
    lblTransitoDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblTransitoDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblTransitoDias.Margin = new Padding(12, 3, 6, 3);
    lblTransitoDias.Name = "lblTransitoDias";
    lblTransitoDias.Size = new Size(360, 18);
    lblTransitoDias.TabIndex = 44;
    lblTransitoDias.Text = "Traspaso sin recibir tras X días (0 = no avisa)";
    //
    // spnTransitoDias
    //
    spnTransitoDias.Anchor = AnchorStyles.Left;
    spnTransitoDias.EditValue = 2m;
    spnTransitoDias.Margin = new Padding(3, 2, 3, 2);
    spnTransitoDias.Name = "spnTransitoDias";
    spnTransitoDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnTransitoDias.Properties.DisplayFormat.FormatString = "n0";
    spnTransitoDias.Properties.EditFormat.FormatString = "n0";
    spnTransitoDias.Properties.IsFloatValue = false;
    spnTransitoDias.Properties.MaxValue = 100000m;
    spnTransitoDias.Size = new Size(120, 24);
    spnTransitoDias.TabIndex = 45;
    spnTransitoDias.Tag = "NOTIF_TRANSITO_DIAS";
    //
    // lblCotizacionesDias
    //
    lblCotizacionesDias.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    lblCotizacionesDias.AutoSizeMode = LabelAutoSizeMode.None;
    lblCotizacionesDias.Margin = new Padding(12, 3, 6, 3);
    lblCotizacionesDias.Name = "lblCotizacionesDias";
    lblCotizacionesDias.Size = new Size(360, 18);
    lblCotizacionesDias.TabIndex = 46;
    lblCotizacionesDias.Text = "Cotización: avisar X días antes de vencer (0 = no avisa)";
    //
    // spnCotizacionesDias
    //
    spnCotizacionesDias.Anchor = AnchorStyles.Left;
    spnCotizacionesDias.EditValue = 3m;
    spnCotizacionesDias.Margin = new Padding(3, 2, 3, 2);
    spnCotizacionesDias.Name = "spnCotizacionesDias";
    spnCotizacionesDias.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
    spnCotizacionesDias.Properties.DisplayFormat.FormatString = "n0";
    spnCotizacionesDias.Properties.EditFormat.FormatString = "n0";
    spnCotizacionesDias.Properties.IsFloatValue = false;
    spnCotizacionesDias.Properties.MaxValue = 100000m;
    spnCotizacionesDias.Size = new Size(120, 24);
    spnCotizacionesDias.TabIndex = 47;
    spnCotizacionesDias.Tag = "NOTIF_COTIZACIONES_DIAS";
    //
    // tlpPie
    //
    tlpPie.AutoSize = true;
    tlpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    tlpPie.ColumnCount = 3;
    tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
    tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
    tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    tlpPie.Controls.Add(lblEstado, 0, 0);
    tlpPie.Controls.Add(lblAplicarA, 0, 1);
    tlpPie.Controls.Add(pnlAplicarA, 0, 2);
    tlpPie.Controls.Add(btnGuardar, 0, 3);
    tlpPie.Controls.Add(btnCancelar, 1, 3);
    tlpPie.Dock = DockStyle.Bottom;
    tlpPie.Name = "tlpPie";
    tlpPie.Padding = new Padding(12, 6, 12, 10);
    tlpPie.RowCount = 4;
    tlpPie.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
    tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tlpPie.Size = new Size(544, 150);
    tlpPie.TabIndex = 1;
    //
    // lblEstado
    //
    lblEstado.Appearance.Options.UseTextOptions = true;
    lblEstado.Appearance.TextOptions.VAlignment = VertAlignment.Top;
    lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
    lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
    tlpPie.SetColumnSpan(lblEstado, 3);
    lblEstado.Dock = DockStyle.Fill;
    lblEstado.Name = "lblEstado";
    lblEstado.TabIndex = 0;
    lblEstado.Text = "La pantalla enseña lo que usa esta caja. Al guardar, solo lo que cambie se aplica a lo que se elija abajo.";
    //
    // lblAplicarA
    //
    tlpPie.SetColumnSpan(lblAplicarA, 3);
    lblAplicarA.Margin = new Padding(3, 3, 3, 2);
    lblAplicarA.Name = "lblAplicarA";
    lblAplicarA.TabIndex = 1;
    lblAplicarA.Text = "Aplicar lo que cambie a:";
    //
    // pnlAplicarA
    //
    pnlAplicarA.Anchor = AnchorStyles.Left | AnchorStyles.Right;
    tlpPie.SetColumnSpan(pnlAplicarA, 3);
    pnlAplicarA.Margin = new Padding(3, 0, 3, 6);
    pnlAplicarA.Name = "pnlAplicarA";
    pnlAplicarA.Size = new Size(514, 30);
    pnlAplicarA.TabIndex = 2;
    //
    // btnGuardar
    //
    btnGuardar.Anchor = AnchorStyles.Left;
    btnGuardar.Name = "btnGuardar";
    btnGuardar.Size = new Size(120, 30);
    btnGuardar.TabIndex = 3;
    btnGuardar.Text = "Guardar";
    btnGuardar.Click += btnGuardar_Click;
    //
    // btnCancelar
    //
    btnCancelar.Anchor = AnchorStyles.Left;
    btnCancelar.Name = "btnCancelar";
    btnCancelar.Size = new Size(110, 30);
    btnCancelar.TabIndex = 4;
    btnCancelar.Text = "Cancelar";
    btnCancelar.Click += btnCancelar_Click;
    //
    // FrmConfigNotificaciones
    //
    CancelButton = btnCancelar;
    ClientSize = new Size(544, 620);
    Controls.Add(pnlScroll);
    Controls.Add(tlpPie);
    MinimumSize = new Size(520, 420);
    Name = "FrmConfigNotificaciones";
    StartPosition = FormStartPosition.CenterParent;
    Text = Titulo;
    Load += FrmConfigNotificaciones_Load;
    pnlScroll.ResumeLayout(false);
    pnlScroll.PerformLayout();
    tlpOpciones.ResumeLayout(false);
    tlpOpciones.PerformLayout();
    ((System.ComponentModel.ISupportInitialize)chkActivar.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkStock.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkOfertas.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkCaducidad.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkRetiros.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkCartera.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkNegativos.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkBajoCosto.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkFaltante.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkCancelaciones.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkSinFacturar.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkCxp.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkMeta.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkInactivos.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkSinVenta.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkResurtido.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)chkCotizaciones.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnIntervaloMin.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnDiasOferta.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnDiasCaducidad.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnBajoCostoDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnFaltanteMin.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnFaltanteDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnCancelaMin.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnCxpDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnMetaMensual.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnInactivoDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnSinVentaDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnResurtidoDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnTransitoDias.Properties).EndInit();
    ((System.ComponentModel.ISupportInitialize)spnCotizacionesDias.Properties).EndInit();
    tlpPie.ResumeLayout(false);
    tlpPie.PerformLayout();
    ResumeLayout(false);
    PerformLayout();
  }
}

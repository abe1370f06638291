/*
 * Previews and then posts automatic accounting entries for a chosen date range, and keeps the
 * automatic-posting start date. Load fills a default period and shows the stored start date.
 * Consultar calls Previsualizar, keeps that result together with the dates it used, and draws it
 * through Pintar. Contabilizar works only from that kept preview, and only while the date editors
 * still match it; it then calls Ejecutar with the kept dates. Changing a start date, here or in
 * the per-type dialog, discards the preview through Limpiar. The errors, batches and templates
 * tabs are read each time they are selected.
 */
namespace IxriZo.Contabilidad;

using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

public class FrmContabilizacionAutomatica : XtraForm
{
    /// <summary>
    /// Last preview; null means there is nothing to post. BtnConsultar sets it, while Limpiar and a
    /// finished Ejecutar clear it.
    /// </summary>
    private ContabilizacionAutomaticaService.Resultado _previa;
    /// <summary>
    /// The period the preview was built from. BtnContabilizar compares it with the editors and
    /// passes it, not the editors, to Ejecutar.
    /// </summary>
    private DateTime _desdePrevia;
    private DateTime _hastaPrevia;
    /// <summary>
    /// Set only once Load gets past the access check, so Tabs_SelectedPageChanged queries nothing
    /// before then, or at all if the form is being closed.
    /// </summary>
    private bool _cargada;

    private System.ComponentModel.IContainer components = null;
    private BandaContable _banda;
    private FlowLayoutPanel _piezaInicio;
    private LabelControl _lblInicio;
    private DateEdit _dtInicio;
    private SimpleButton _btnGuardarInicio;
    private SimpleButton _btnFechasTipo;
    private FlowLayoutPanel _piezaDesde;
    private LabelControl _lblDesde;
    private DateEdit _dtDesde;
    private FlowLayoutPanel _piezaHasta;
    private LabelControl _lblHasta;
    private DateEdit _dtHasta;
    private SimpleButton _btnConsultar;
    private SimpleButton _btnContabilizar;
    private XtraTabControl _tabs;
    private XtraTabPage _tabResultado;
    private GridControl _gridResultado;
    private GridView _vistaResultado;
    private XtraTabPage _tabErrores;
    private GridControl _gridErrores;
    private GridView _vistaErrores;
    private XtraTabPage _tabLotes;
    private GridControl _gridLotes;
    private GridView _vistaLotes;
    private XtraTabPage _tabPlantillas;
    private GridControl _gridPlantillas;
    private GridView _vistaPlantillas;
    private PanelControl _pie;
    private MemoEdit _memoAvisos;
    private LabelControl _lblEstado;

    public FrmContabilizacionAutomatica()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Needs the views created by InitializeComponent, which is why the constructor calls it
    /// afterwards.
    /// </summary>
    private void ConfigurarUi()
    {
        foreach (GridView vista in new[] { _vistaResultado, _vistaErrores, _vistaLotes, _vistaPlantillas })
        {
            GridViewHelper.AplicarTodasMejoras(vista);
        }
    }

    private void FrmContabilizacionAutomatica_Load(object sender, EventArgs e)
    {
        // When this returns true, the form skips all loading and _cargada stays false, so no tab
        // reads the service.
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
        {
            return;
        }
        _cargada = true;
        // Default period runs from the first of the current month to today; for example, today
        // 17/05 gives 01/05 to 17/05.
        DateTime hoy = HorarioSistema.Ahora().Date;
        _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dtHasta.DateTime = hoy;

        DateTime? inicio = ContabilizacionAutomaticaConfig.FechaInicio();
        if (inicio.HasValue)
        {
            _dtInicio.DateTime = inicio.Value;
        }
        else
        {
            // A null EditValue shows the "Sin capturar" text and is what BtnGuardarInicio reads as
            // "no start date".
            _dtInicio.EditValue = null;
        }
        _lblEstado.Text = !inicio.HasValue
            ? "Capture primero la FECHA DE INICIO: desde ella el sistema contabiliza solo las ventas, los cobros y los gastos."
            : $"Contabiliza desde el {inicio.Value:dd/MM/yyyy}. Elija el periodo y presione Consultar.";
    }

    private void BtnGuardarInicio_Click(object sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_FECHA_INICIO", "Cambiar la fecha de inicio de la contabilización automática"))
        {
            return;
        }

        // An empty editor means removing the start date; otherwise the time of day is dropped.
        DateTime? nueva = _dtInicio.EditValue != null ? _dtInicio.DateTime.Date : null;
        DateTime? anterior = ContabilizacionAutomaticaConfig.FechaInicio();
        // Nullable equality is true when both dates are null or both hold the same day, so nothing
        // is asked or saved.
        if (nueva == anterior)
        {
            _lblEstado.Text = "La fecha de inicio no cambió.";
            return;
        }

        string mensaje;
        if (nueva.HasValue)
        {
            // Extra warning only when an existing date moves earlier; for example, 01/03 changed
            // to 01/02 warns, while a first-time date does not.
            string atras = anterior.HasValue && nueva.Value < anterior.Value
                ? $"ATENCIÓN: la fecha se mueve HACIA ATRÁS (antes era el {anterior.Value:dd/MM/yyyy}). Lo de en medio se volverá contabilizable.\n\n"
                : "";
            mensaje = $"Desde el {nueva.Value:dd/MM/yyyy} el sistema contabilizará solo cada día de VENTAS (ingreso y costo), cada "
                + "COBRO a cliente y los gastos que se queden sin póliza.\n\nLo anterior a esa fecha NO se genera: se da por capturado. Si ya registró pólizas de ventas a mano o con «Pólizas contables» para días posteriores, esos días se respetan (no se asientan otra vez). Los COBROS asentados con «Pólizas de clientes y proveedores» desde esta versión tampoco se repiten (cada uno queda ligado a su póliza); los registrados con una versión anterior, sí: elija una fecha posterior al último mes que haya registrado así.\n\n"
                + atras
                + "¿Guardar?";
        }
        else
        {
            mensaje = "Se va a QUITAR la fecha de inicio.\n\nEl sistema dejará de contabilizar solo las ventas, los cobros y los gastos. Lo ya contabilizado no se toca.";
        }

        if (XtraMessageBox.Show(this, mensaje, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Saving happens only after the user answers Yes; any other answer returns above with no
        // change.
        ContabilizacionAutomaticaConfig.GuardarFechaInicio(nueva);
        _lblEstado.Text = !nueva.HasValue ? "Fecha de inicio retirada." : $"Contabiliza desde el {nueva.Value:dd/MM/yyyy}.";
        // Any shown preview was computed under the old start date, so it is discarded.
        Limpiar();
    }

    /// <summary>
    /// Opens the per-type start-date dialog. Only if it reports Cambio, the general date is
    /// reloaded into the editor and the preview is discarded.
    /// </summary>
    private void BtnFechasTipo_Click(object sender, EventArgs e)
    {
        using (var frm = new FrmFechasInicioContables())
        {
            frm.ShowDialog(this);
            if (!frm.Cambio)
            {
                return;
            }
            DateTime? inicio = ContabilizacionAutomaticaConfig.FechaInicio();
            if (inicio.HasValue)
            {
                _dtInicio.DateTime = inicio.Value;
            }
            else
            {
                _dtInicio.EditValue = null;
            }
            Limpiar();
            _lblEstado.Text = "Cambiaron las fechas de inicio: presione Consultar.";
        }
    }

    /// <summary>
    /// Disables Contabilizar and drops the preview. _desdePrevia and _hastaPrevia are left as they
    /// are, but a null _previa blocks posting on its own.
    /// </summary>
    private void Limpiar()
    {
        _previa = null;
        _gridResultado.DataSource = null;
        _memoAvisos.Text = "";
        _btnContabilizar.Enabled = false;
        _tabResultado.Text = "Por contabilizar";
    }

    private void BtnConsultar_Click(object sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_VER_POLIZAS", "Consultar la contabilización automática"))
        {
            return;
        }
        if (!ContabilidadAcceso.Permite(this, Text))
        {
            return;
        }

        // Dates are read before Limpiar. They are stored in the fields only after Previsualizar
        // succeeds; on an exception _previa stays null and Contabilizar stays disabled.
        DateTime desde = _dtDesde.DateTime.Date;
        DateTime hasta = _dtHasta.DateTime.Date;
        Limpiar();
        try
        {
            Cursor = Cursors.WaitCursor;
            _previa = ContabilizacionAutomaticaService.Previsualizar(desde, hasta);
            _desdePrevia = desde;
            _hastaPrevia = hasta;
            Pintar(_previa);
            ResumenLote resumen = _previa.Resumen;
            // Failed rows alone do not enable posting; at least one pending document is needed.
            _btnContabilizar.Enabled = resumen.PorContabilizar > 0;
            // With nothing pending and nothing failed, the summary gets a "nothing to post"
            // prefix. Otherwise the "review and press" hint is added only when something is
            // pending.
            _lblEstado.Text = resumen.PorContabilizar == 0 && resumen.Fallidos == 0
                ? "No hay nada por contabilizar en ese periodo. " + resumen.Texto()
                : resumen.Texto() + (resumen.PorContabilizar > 0 ? " Revise y presione Contabilizar." : "");
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmContabilizacionAutomatica] " + ex.Message, ex);
            XtraMessageBox.Show(this, "No se pudo preparar la contabilización.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Draws both a preview and an execution result into the same grid; r.Escribio decides whether
    /// the tab title says Resultado or Por contabilizar, with the row count.
    /// </summary>
    private void Pintar(ContabilizacionAutomaticaService.Resultado r)
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Resultado", typeof(string));
        tabla.Columns.Add("Documento", typeof(string));
        tabla.Columns.Add("Folio", typeof(string));
        tabla.Columns.Add("Fecha", typeof(DateTime));
        tabla.Columns.Add("Tienda", typeof(int));
        tabla.Columns.Add("Documentos", typeof(int));
        tabla.Columns.Add("Importe", typeof(decimal));
        tabla.Columns.Add("Póliza", typeof(int));
        tabla.Columns.Add("Motivo", typeof(string));

        // Failed rows come first, then pending or posted rows, then omitted ones, and everything
        // else last. Within each group, rows are ordered by date and document type.
        foreach (RenglonLote renglon in r.Renglones
                     .OrderBy(x => OrdenResultado(x.Resultado))
                     .ThenBy(x => x.Fecha)
                     .ThenBy(x => x.TipoDocumento))
        {
            tabla.Rows.Add(
                TextoResultado(renglon.Resultado),
                ContabilizacionAutomatica.NombreTipo(renglon.TipoDocumento),
                renglon.Folio,
                (object)renglon.Fecha ?? DBNull.Value,
                (object)renglon.IdTienda ?? DBNull.Value,
                renglon.Documentos,
                renglon.Importe,
                (object)renglon.IdPoliza ?? DBNull.Value,
                renglon.Motivo);
        }

        _gridResultado.DataSource = tabla;
        _vistaResultado.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vistaResultado);
        _tabResultado.Text = r.Escribio ? $"Resultado ({tabla.Rows.Count})" : $"Por contabilizar ({tabla.Rows.Count})";
        // Each warning from the result goes on its own line in the footer memo.
        _memoAvisos.Text = string.Join(Environment.NewLine, r.Avisos);
    }

    /// <summary>
    /// Unknown enum values fall back to their enum name.
    /// </summary>
    private static string TextoResultado(ResultadoRenglon r)
    {
        switch (r)
        {
            case ResultadoRenglon.PorContabilizar:
                return "Se contabiliza";
            case ResultadoRenglon.Contabilizado:
                return "Contabilizado";
            case ResultadoRenglon.YaEstaba:
                return "Ya estaba";
            case ResultadoRenglon.Fallido:
                return "NO se contabiliza";
            case ResultadoRenglon.Omitido:
                return "Omitido";
            default:
                return r.ToString();
        }
    }

    /// <summary>
    /// Sort key for Pintar. PorContabilizar and Contabilizado share rank 1, so they mix by date;
    /// YaEstaba and any other value fall to 3.
    /// </summary>
    private static int OrdenResultado(ResultadoRenglon r)
    {
        switch (r)
        {
            case ResultadoRenglon.Fallido:
                return 0;
            case ResultadoRenglon.PorContabilizar:
            case ResultadoRenglon.Contabilizado:
                return 1;
            case ResultadoRenglon.Omitido:
                return 2;
            default:
                return 3;
        }
    }

    private void BtnContabilizar_Click(object sender, EventArgs e)
    {
        // Posting without a preview does nothing, since the enabled button is the only other gate.
        if (_previa == null)
        {
            return;
        }
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "Contabilizar automáticamente el periodo"))
        {
            return;
        }
        if (!ContabilidadAcceso.Permite(this, Text))
        {
            return;
        }
        // Blocks posting when the editors changed after Consultar; for example, consulting
        // 01/05–17/05 and then setting Hasta to 31/05 refuses and forces a new Consultar.
        if (_desdePrevia != _dtDesde.DateTime.Date || _hastaPrevia != _dtHasta.DateTime.Date)
        {
            XtraMessageBox.Show(this, "Las fechas cambiaron después de Consultar, así que lo de abajo no es lo de este periodo.\n\nNo se contabilizó nada: presione Consultar y revíselo antes.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _btnContabilizar.Enabled = false;
            return;
        }

        ResumenLote previa = _previa.Resumen;
        string pregunta = $"Se van a contabilizar {previa.PorContabilizar} documento(s) del {_desdePrevia:dd/MM/yyyy} al {_hastaPrevia:dd/MM/yyyy}"
            + (previa.Fallidos > 0 ? $"; {previa.Fallidos} no se pueden y quedarán en el registro de errores con su motivo" : "")
            + ".\n\nUna póliza registrada NO se edita: se corrige anulándola en Consulta de pólizas (y el documento vuelve a quedar pendiente). Volver a correr esto es seguro: lo que ya tiene su póliza no se duplica.\n\n¿Contabilizar?";
        if (XtraMessageBox.Show(this, pregunta, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            // Disabled before the run so a second click cannot start another run. It stays off
            // afterwards, because a new Consultar is the only thing that re-enables it.
            _btnContabilizar.Enabled = false;
            ContabilizacionAutomaticaService.Resultado resultado = ContabilizacionAutomaticaService.Ejecutar(_desdePrevia, _hastaPrevia);
            Pintar(resultado);
            ResumenLote resumen = resultado.Resumen;
            // IdLote is nullable; the "Lote #n." prefix appears only when a batch number came
            // back.
            _lblEstado.Text = (resultado.IdLote is int lote ? $"Lote #{lote}. " : "") + resumen.Texto();
            // Clearing the preview stops a second run on the same reviewed data without a new
            // Consultar.
            _previa = null;
            XtraMessageBox.Show(this,
                (resultado.IdLote is int idLote ? $"Lote #{idLote}.\n\n" : "")
                    + resumen.Texto()
                    + (resumen.Fallidos > 0 ? "\n\nLo que no se contabilizó está en la pestaña «Registro de errores» con su motivo." : ""),
                Text,
                MessageBoxButtons.OK,
                resumen.Fallidos > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The button stays disabled here, so a retry has to go through Consultar.
            AppLogger.Error("[FrmContabilizacionAutomatica.Contabilizar] " + ex.Message, ex);
            XtraMessageBox.Show(this, "Se detuvo por un error: " + ex.Message + "\n\nLo que alcanzó a contabilizarse quedó contabilizado; volver a correrlo es seguro.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Lazy loader for the secondary tabs. It re-reads the service on every selection, so reopening
    /// a tab refreshes it or retries after a failure.
    /// </summary>
    private void Tabs_SelectedPageChanged(object sender, TabPageChangedEventArgs e)
    {
        // The result tab is filled only by Consultar and Contabilizar.
        if (!_cargada || e.Page == _tabResultado)
        {
            return;
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            if (e.Page == _tabErrores)
            {
                _gridErrores.DataSource = ContabilizacionAutomaticaService.Errores(null, 2000);
                _vistaErrores.BestFitColumns();
                GridViewHelper.AplicarFormatoPorNaturaleza(_vistaErrores);
            }
            else if (e.Page == _tabLotes)
            {
                _gridLotes.DataSource = ContabilizacionAutomaticaService.Lotes(50);
                _vistaLotes.BestFitColumns();
                GridViewHelper.AplicarFormatoPorNaturaleza(_vistaLotes);
            }
            else if (e.Page == _tabPlantillas)
            {
                _gridPlantillas.DataSource = ContabilizacionAutomaticaService.Plantillas();
                _vistaPlantillas.BestFitColumns();
            }
        }
        catch (Exception ex)
        {
            // Only the grid of the failing tab is emptied, so it does not show data from an
            // earlier read as current.
            if (e.Page == _tabErrores)
            {
                _gridErrores.DataSource = null;
            }
            else if (e.Page == _tabLotes)
            {
                _gridLotes.DataSource = null;
            }
            else if (e.Page == _tabPlantillas)
            {
                _gridPlantillas.DataSource = null;
            }
            // Registrar returns a folio, which the status line shows next to the error text.
            string folio = ErroresUi.Registrar("FrmContabilizacionAutomatica.Pestaña", ex, null);
            _lblEstado.Text = $"No se pudo leer «{e.Page.Text}» (folio {folio}): {ex.Message} Vuelva a abrir la pestaña.";
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Releases the designer container, if any, before the base form cleans up.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and places every control and attaches the Click, Load and SelectedPageChanged
    /// handlers. Contabilizar starts disabled. The page-change handler is attached after
    /// SelectedTabPage is set, so that assignment does not run it.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new BandaContable();
        _piezaInicio = new FlowLayoutPanel();
        _lblInicio = new LabelControl();
        _dtInicio = new DateEdit();
        _btnGuardarInicio = new SimpleButton();
        _btnFechasTipo = new SimpleButton();
        _piezaDesde = new FlowLayoutPanel();
        _lblDesde = new LabelControl();
        _dtDesde = new DateEdit();
        _piezaHasta = new FlowLayoutPanel();
        _lblHasta = new LabelControl();
        _dtHasta = new DateEdit();
        _btnConsultar = new SimpleButton();
        _btnContabilizar = new SimpleButton();
        _tabs = new XtraTabControl();
        _tabResultado = new XtraTabPage();
        _gridResultado = new GridControl();
        _vistaResultado = new GridView();
        _tabErrores = new XtraTabPage();
        _gridErrores = new GridControl();
        _vistaErrores = new GridView();
        _tabLotes = new XtraTabPage();
        _gridLotes = new GridControl();
        _vistaLotes = new GridView();
        _tabPlantillas = new XtraTabPage();
        _gridPlantillas = new GridControl();
        _vistaPlantillas = new GridView();
        _pie = new PanelControl();
        _memoAvisos = new MemoEdit();
        _lblEstado = new LabelControl();
        _banda.SuspendLayout();
        _piezaInicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties.CalendarTimeProperties).BeginInit();
        _piezaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        _piezaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
        _tabs.SuspendLayout();
        _tabResultado.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridResultado).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaResultado).BeginInit();
        _tabErrores.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridErrores).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaErrores).BeginInit();
        _tabLotes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridLotes).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaLotes).BeginInit();
        _tabPlantillas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridPlantillas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaPlantillas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
        _pie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).BeginInit();
        SuspendLayout();
        //
        // _banda
        //
        _banda.Controls.Add(_piezaInicio);
        _banda.Controls.Add(_btnGuardarInicio);
        _banda.Controls.Add(_btnFechasTipo);
        _banda.Controls.Add(_piezaDesde);
        _banda.Controls.Add(_piezaHasta);
        _banda.Controls.Add(_btnConsultar);
        _banda.Controls.Add(_btnContabilizar);
        _banda.Location = new System.Drawing.Point(0, 0);
        _banda.Name = "_banda";
        _banda.Size = new System.Drawing.Size(1000, 41);
        _banda.TabIndex = 0;
        //
        // _piezaInicio
        //
        _piezaInicio.AutoSize = true;
        _piezaInicio.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaInicio.Controls.Add(_lblInicio);
        _piezaInicio.Controls.Add(_dtInicio);
        _piezaInicio.Location = new System.Drawing.Point(8, 6);
        _piezaInicio.Margin = new Padding(0, 0, 4, 4);
        _piezaInicio.Name = "_piezaInicio";
        _piezaInicio.Size = new System.Drawing.Size(232, 25);
        _piezaInicio.TabIndex = 0;
        _piezaInicio.WrapContents = false;
        //
        // _lblInicio
        //
        _lblInicio.Location = new System.Drawing.Point(0, 5);
        _lblInicio.Margin = new Padding(0, 5, 6, 0);
        _lblInicio.Name = "_lblInicio";
        _lblInicio.Size = new System.Drawing.Size(110, 15);
        _lblInicio.TabIndex = 0;
        _lblInicio.Text = "Contabilizar desde:";
        //
        // _dtInicio
        //
        _dtInicio.EditValue = null;
        _dtInicio.Location = new System.Drawing.Point(116, 2);
        _dtInicio.Margin = new Padding(0, 2, 0, 0);
        _dtInicio.Name = "_dtInicio";
        _dtInicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtInicio.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtInicio.Properties.NullText = "Sin capturar";
        _dtInicio.Size = new System.Drawing.Size(116, 20);
        _dtInicio.TabIndex = 1;
        //
        // _btnGuardarInicio
        //
        _btnGuardarInicio.Location = new System.Drawing.Point(244, 8);
        _btnGuardarInicio.Margin = new Padding(0, 2, 16, 4);
        _btnGuardarInicio.Name = "_btnGuardarInicio";
        _btnGuardarInicio.Size = new System.Drawing.Size(104, 23);
        _btnGuardarInicio.TabIndex = 1;
        _btnGuardarInicio.Text = "Guardar fecha";
        _btnGuardarInicio.Click += BtnGuardarInicio_Click;
        //
        // _btnFechasTipo
        //
        _btnFechasTipo.Margin = new Padding(0, 2, 16, 4);
        _btnFechasTipo.Name = "_btnFechasTipo";
        _btnFechasTipo.Size = new System.Drawing.Size(120, 23);
        _btnFechasTipo.TabIndex = 1;
        _btnFechasTipo.Text = "Fechas por tipo…";
        _btnFechasTipo.Click += BtnFechasTipo_Click;
        //
        // _piezaDesde
        //
        _piezaDesde.AutoSize = true;
        _piezaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaDesde.Controls.Add(_lblDesde);
        _piezaDesde.Controls.Add(_dtDesde);
        _piezaDesde.Location = new System.Drawing.Point(364, 6);
        _piezaDesde.Margin = new Padding(0, 0, 10, 4);
        _piezaDesde.Name = "_piezaDesde";
        _piezaDesde.Size = new System.Drawing.Size(160, 25);
        _piezaDesde.TabIndex = 2;
        _piezaDesde.WrapContents = false;
        //
        // _lblDesde
        //
        _lblDesde.Location = new System.Drawing.Point(0, 5);
        _lblDesde.Margin = new Padding(0, 5, 6, 0);
        _lblDesde.Name = "_lblDesde";
        _lblDesde.Size = new System.Drawing.Size(38, 15);
        _lblDesde.TabIndex = 0;
        _lblDesde.Text = "Desde:";
        //
        // _dtDesde
        //
        _dtDesde.EditValue = null;
        _dtDesde.Location = new System.Drawing.Point(44, 2);
        _dtDesde.Margin = new Padding(0, 2, 0, 0);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtDesde.Size = new System.Drawing.Size(116, 20);
        _dtDesde.TabIndex = 1;
        //
        // _piezaHasta
        //
        _piezaHasta.AutoSize = true;
        _piezaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaHasta.Controls.Add(_lblHasta);
        _piezaHasta.Controls.Add(_dtHasta);
        _piezaHasta.Location = new System.Drawing.Point(534, 6);
        _piezaHasta.Margin = new Padding(0, 0, 10, 4);
        _piezaHasta.Name = "_piezaHasta";
        _piezaHasta.Size = new System.Drawing.Size(158, 25);
        _piezaHasta.TabIndex = 3;
        _piezaHasta.WrapContents = false;
        //
        // _lblHasta
        //
        _lblHasta.Location = new System.Drawing.Point(0, 5);
        _lblHasta.Margin = new Padding(0, 5, 6, 0);
        _lblHasta.Name = "_lblHasta";
        _lblHasta.Size = new System.Drawing.Size(36, 15);
        _lblHasta.TabIndex = 0;
        _lblHasta.Text = "Hasta:";
        //
        // _dtHasta
        //
        _dtHasta.EditValue = null;
        _dtHasta.Location = new System.Drawing.Point(42, 2);
        _dtHasta.Margin = new Padding(0, 2, 0, 0);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtHasta.Size = new System.Drawing.Size(116, 20);
        _dtHasta.TabIndex = 1;
        //
        // _btnConsultar
        //
        _btnConsultar.Location = new System.Drawing.Point(702, 8);
        _btnConsultar.Margin = new Padding(0, 2, 8, 4);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new System.Drawing.Size(96, 23);
        _btnConsultar.TabIndex = 4;
        _btnConsultar.Text = "Consultar";
        _btnConsultar.Click += BtnConsultar_Click;
        //
        // _btnContabilizar
        //
        _btnContabilizar.Enabled = false;
        _btnContabilizar.Location = new System.Drawing.Point(806, 8);
        _btnContabilizar.Margin = new Padding(0, 2, 8, 4);
        _btnContabilizar.Name = "_btnContabilizar";
        _btnContabilizar.Size = new System.Drawing.Size(130, 23);
        _btnContabilizar.TabIndex = 5;
        _btnContabilizar.Text = "Contabilizar";
        _btnContabilizar.Click += BtnContabilizar_Click;
        //
        // _tabs
        //
        _tabs.Dock = DockStyle.Fill;
        _tabs.Location = new System.Drawing.Point(0, 41);
        _tabs.Name = "_tabs";
        _tabs.SelectedTabPage = _tabResultado;
        _tabs.Size = new System.Drawing.Size(1000, 437);
        _tabs.TabIndex = 1;
        _tabs.TabPages.AddRange(new XtraTabPage[] { _tabResultado, _tabErrores, _tabLotes, _tabPlantillas });
        _tabs.SelectedPageChanged += Tabs_SelectedPageChanged;
        //
        // _tabResultado
        //
        _tabResultado.Controls.Add(_gridResultado);
        _tabResultado.Name = "_tabResultado";
        _tabResultado.Size = new System.Drawing.Size(998, 412);
        _tabResultado.Text = "Por contabilizar";
        //
        // _gridResultado
        //
        _gridResultado.Dock = DockStyle.Fill;
        _gridResultado.Location = new System.Drawing.Point(0, 0);
        _gridResultado.MainView = _vistaResultado;
        _gridResultado.Name = "_gridResultado";
        _gridResultado.Size = new System.Drawing.Size(998, 412);
        _gridResultado.TabIndex = 0;
        _gridResultado.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaResultado });
        //
        // _vistaResultado
        //
        _vistaResultado.GridControl = _gridResultado;
        _vistaResultado.Name = "_vistaResultado";
        _vistaResultado.OptionsBehavior.Editable = false;
        //
        // _tabErrores
        //
        _tabErrores.Controls.Add(_gridErrores);
        _tabErrores.Name = "_tabErrores";
        _tabErrores.Size = new System.Drawing.Size(998, 412);
        _tabErrores.Text = "Registro de errores";
        //
        // _gridErrores
        //
        _gridErrores.Dock = DockStyle.Fill;
        _gridErrores.Location = new System.Drawing.Point(0, 0);
        _gridErrores.MainView = _vistaErrores;
        _gridErrores.Name = "_gridErrores";
        _gridErrores.Size = new System.Drawing.Size(998, 412);
        _gridErrores.TabIndex = 0;
        _gridErrores.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaErrores });
        //
        // _vistaErrores
        //
        _vistaErrores.GridControl = _gridErrores;
        _vistaErrores.Name = "_vistaErrores";
        _vistaErrores.OptionsBehavior.Editable = false;
        //
        // _tabLotes
        //
        _tabLotes.Controls.Add(_gridLotes);
        _tabLotes.Name = "_tabLotes";
        _tabLotes.Size = new System.Drawing.Size(998, 412);
        _tabLotes.Text = "Lotes";
        //
        // _gridLotes
        //
        _gridLotes.Dock = DockStyle.Fill;
        _gridLotes.Location = new System.Drawing.Point(0, 0);
        _gridLotes.MainView = _vistaLotes;
        _gridLotes.Name = "_gridLotes";
        _gridLotes.Size = new System.Drawing.Size(998, 412);
        _gridLotes.TabIndex = 0;
        _gridLotes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaLotes });
        //
        // _vistaLotes
        //
        _vistaLotes.GridControl = _gridLotes;
        _vistaLotes.Name = "_vistaLotes";
        _vistaLotes.OptionsBehavior.Editable = false;
        //
        // _tabPlantillas
        //
        _tabPlantillas.Controls.Add(_gridPlantillas);
        _tabPlantillas.Name = "_tabPlantillas";
        _tabPlantillas.Size = new System.Drawing.Size(998, 412);
        _tabPlantillas.Text = "Plantillas de contabilización";
        //
        // _gridPlantillas
        //
        _gridPlantillas.Dock = DockStyle.Fill;
        _gridPlantillas.Location = new System.Drawing.Point(0, 0);
        _gridPlantillas.MainView = _vistaPlantillas;
        _gridPlantillas.Name = "_gridPlantillas";
        _gridPlantillas.Size = new System.Drawing.Size(998, 412);
        _gridPlantillas.TabIndex = 0;
        _gridPlantillas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaPlantillas });
        //
        // _vistaPlantillas
        //
        _vistaPlantillas.GridControl = _gridPlantillas;
        _vistaPlantillas.Name = "_vistaPlantillas";
        _vistaPlantillas.OptionsBehavior.Editable = false;
        //
        // _pie
        //
        _pie.Controls.Add(_memoAvisos);
        _pie.Controls.Add(_lblEstado);
        _pie.Dock = DockStyle.Bottom;
        _pie.Location = new System.Drawing.Point(0, 478);
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(1000, 122);
        _pie.TabIndex = 2;
        //
        // _memoAvisos
        //
        _memoAvisos.Dock = DockStyle.Fill;
        _memoAvisos.Location = new System.Drawing.Point(2, 26);
        _memoAvisos.Name = "_memoAvisos";
        _memoAvisos.Properties.ReadOnly = true;
        _memoAvisos.Size = new System.Drawing.Size(996, 94);
        _memoAvisos.TabIndex = 1;
        //
        // _lblEstado
        //
        _lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
        _lblEstado.Dock = DockStyle.Top;
        _lblEstado.Location = new System.Drawing.Point(2, 2);
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new Padding(6, 4, 6, 0);
        _lblEstado.Size = new System.Drawing.Size(996, 24);
        _lblEstado.TabIndex = 0;
        _lblEstado.Text = "Capture la fecha de inicio, elija el periodo y presione Consultar.";
        //
        // FrmContabilizacionAutomatica
        //
        ClientSize = new System.Drawing.Size(1000, 600);
        Controls.Add(_tabs);
        Controls.Add(_pie);
        Controls.Add(_banda);
        MinimumSize = new System.Drawing.Size(560, 400);
        Name = "FrmContabilizacionAutomatica";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Contabilización automática";
        Load += FrmContabilizacionAutomatica_Load;
        _banda.ResumeLayout(false);
        _banda.PerformLayout();
        _piezaInicio.ResumeLayout(false);
        _piezaInicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtInicio.Properties).EndInit();
        _piezaDesde.ResumeLayout(false);
        _piezaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
        _piezaHasta.ResumeLayout(false);
        _piezaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
        _tabs.ResumeLayout(false);
        _tabResultado.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridResultado).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaResultado).EndInit();
        _tabErrores.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridErrores).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaErrores).EndInit();
        _tabLotes.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridLotes).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaLotes).EndInit();
        _tabPlantillas.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_gridPlantillas).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaPlantillas).EndInit();
        ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
        _pie.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Lets the user request bulk CFDI downloads from the SAT web service, later verify and download a
 * chosen request, or import .zip packages directly, and lists the requests in a grid. Load first
 * probes the database schema and, if it is missing, disables the action panel before anything
 * reads the tables. Each action checks permissions, calls DescargaMasivaService, writes the result
 * to lblResumen and reloads the grid in its finally block, so the list is refreshed even after an
 * error. The e.firma is opened once through ObtenerLlave, kept in _llave for the following
 * actions, and disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Descarga masiva de los CFDI desde el Web Service del SAT. La e.firma la
/// aporta la persona en cada operación — pide los DOS archivos (.cer y .key) y la
/// contraseña — y no se guarda en ningún sitio (se quita al cerrar). Dos pasos: pedir,
/// y bajar cuando el SAT ya armó el paquete.
/// </summary>
public class FrmDescargaMasiva : XtraForm
{
    /// <summary>
    /// The combos are filled with these strings, and the click handlers compare the combo Text
    /// against them to choose the enum. Any text that is not Emitidos or SoloMetadatos falls back
    /// to Recibidos or Xml, so a renamed label must still match here.
    /// </summary>
    private const string Recibidos = "Recibidos";
    private const string Emitidos = "Emitidos";
    private const string ConXml = "XML completo";
    private const string SoloMetadatos = "Solo metadatos (con su estatus)";

    /// <summary>
    /// Stays null until the first successful open, is reused by every later request and
    /// verification, and is disposed and cleared in OnFormClosed.
    /// </summary>
    private LlaveFirma? _llave;

    public FrmDescargaMasiva()
    {
        InitializeComponent();
        TablaAcomodo.RodarEnVezDeEncimar(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        cmbTipo.Properties.Items.AddRange(new object[] { Recibidos, Emitidos });
        cmbTipo.SelectedIndex = 0;
        cmbContenido.Properties.Items.AddRange(new object[] { ConXml, SoloMetadatos });
        cmbContenido.SelectedIndex = 0;
        // El mes anterior, que es el más habitual.
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        // The date is set to the first of the current month and then moved back one month, so the
        // range runs from the first day of the previous month (December of the prior year when the
        // current month is January) up to today.
        dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        dtHasta.DateTime = hoy;
        GridViewHelper.AplicarTodasMejoras(viewSolicitudes);
    }

    private void FrmDescargaMasiva_Load(object sender, EventArgs e)
    {
        // Returning here keeps a closed form from probing or loading anything.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        // When the probe fails, only the message is shown and Recargar is never called, so the
        // grid stays empty and none of the three actions can run.
        var sonda = DescargaMasivaService.SondearEsquema();
        if (!sonda.Disponible)
        {
            lblResumen.Text = SondaEsquema.Texto(sonda,
                "Esta base todavía no tiene la descarga masiva del SAT. Se crea con " +
                "Administración → Verificar/Reparar tablas (migración V700).");
            flpAcciones.Enabled = false;
            return;
        }

        // soloActivas: false also offers inactive companies in the selector.
        SelectorRazonSocial.Cargar(lkpRazon, flpRazon, soloActivas: false);
        Recargar();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Releases the opened key along with the window, so it does not outlive the form.
        _llave?.Dispose();
        _llave = null;
        base.OnFormClosed(e);
    }

    private void Recargar()
    {
        try
        {
            gridSolicitudes.DataSource = DescargaMasivaService.Solicitudes();
            // The pattern match skips the rename when the bound data has no IdDescarga column.
            if (viewSolicitudes.Columns["IdDescarga"] is { } id) id.Caption = "Núm.";
        }
        catch (Exception ex)
        {
            // A failed reload only writes to lblAvisos, so it never interrupts the action that
            // called it from its finally block.
            lblAvisos.Text = "No se pudieron leer las solicitudes: " + ex.Message;
        }
    }

    /// <summary>
    /// Both conditions must hold. The company check runs only if the role check passes, and que
    /// describes the operation being authorized.
    /// </summary>
    private bool Permitido(string que) =>
        RoleGuard.RequirePermission(this, "FUNC_CONT_SAT", que)
        && SelectorRazonSocial.Permite(lkpRazon, this, Text);

    /// <summary>
    /// Pide los dos archivos y la contraseña. Si ya se tiene la e.firma aparatada —
    /// para seguir pidiendo sin volver a escribir la contraseña— se usa esa.
    /// </summary>
    private LlaveFirma? ObtenerLlave()
    {
        // When a key is cached, neither dialog nor the password prompt appears again. A failed
        // open leaves _llave null, so the next action asks for everything again.
        if (_llave is not null) return _llave;

        using var cer = new OpenFileDialog
        {
            Title = "Certificado de la e.firma (.cer)",
            Filter = "Certificado (*.cer)|*.cer|Todos los archivos (*.*)|*.*",
        };
        if (cer.ShowDialog(this) != DialogResult.OK) return null;

        using var key = new OpenFileDialog
        {
            Title = "Llave privada de la e.firma (.key)",
            Filter = "Llave privada (*.key)|*.key|Todos los archivos (*.*)|*.*",
            InitialDirectory = Path.GetDirectoryName(cer.FileName) ?? "",
        };
        if (key.ShowDialog(this) != DialogResult.OK) return null;

        var pas = new TextEdit();
        pas.Properties.UseSystemPasswordChar = true;
        var input = new XtraInputBoxArgs
        {
            Caption = "e.firma",
            Prompt = "Contraseña de la llave privada:",
            Editor = pas,
            DefaultResponse = "",
        };
        // Cancelling yields no string and aborts the action. An empty password is still a string
        // and is passed to Abrir.
        if (XtraInputBox.Show(input) is not string pass) return null;

        try
        {
            // On failure Abrir returns null and gives the reason in por. Only IOException from
            // reading the files is caught here; any other exception leaves this method.
            _llave = LlaveFirma.Abrir(File.ReadAllBytes(cer.FileName),
                File.ReadAllBytes(key.FileName), pass, out var por);
            if (_llave is null) lblAvisos.Text = "La e.firma no se abrió: " + por;
        }
        catch (IOException ex)
        {
            lblAvisos.Text = "No se pudo leer la e.firma: " + ex.Message;
        }
        return _llave;
    }

    private void btnSolicitar_Click(object sender, EventArgs e)
    {
        if (!Permitido("solicitar la descarga masiva de CFDI al SAT")) return;
        // Only the dates are compared, so an equal start and end date is accepted.
        if (dtHasta.DateTime.Date < dtDesde.DateTime.Date)
        {
            lblAvisos.Text = "La fecha final es anterior a la inicial.";
            return;
        }
        var llave = ObtenerLlave();
        if (llave is null) return;

        try
        {
            Cursor = Cursors.WaitCursor;
            // The end is the chosen day plus one day minus one second, which takes in that whole
            // day. For example, 1 to 31 becomes day 1 at 00:00:00 through day 31 at 23:59:59.
            var res = DescargaMasivaService.Solicitar(
                SelectorRazonSocial.Elegida(lkpRazon),
                cmbTipo.Text == Emitidos ? TipoSolicitudCfdi.Emitidos : TipoSolicitudCfdi.Recibidos,
                cmbContenido.Text == SoloMetadatos ? TipoContenidoCfdi.Metadata : TipoContenidoCfdi.Xml,
                dtDesde.DateTime.Date, dtHasta.DateTime.Date.AddDays(1).AddSeconds(-1), llave);
            lblResumen.Text = string.Join("\r\n", res);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmDescargaMasiva.Solicitar",
                "No se pudo solicitar la descarga.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
            Recargar();
        }
    }

    private void btnVerificar_Click(object sender, EventArgs e)
    {
        if (!Permitido("verificar y descargar una solicitud del SAT")) return;
        // The result is null when no row is focused, for example when the grid is empty.
        var fila = viewSolicitudes.GetFocusedDataRow();
        if (fila is null)
        {
            lblAvisos.Text = "Elija la solicitud que quiere verificar.";
            return;
        }
        var llave = ObtenerLlave();
        if (llave is null) return;

        try
        {
            Cursor = Cursors.WaitCursor;
            lblResumen.Text = DescargaMasivaService.VerificarYDescargar(
                Convert.ToInt32(fila["IdDescarga"]), llave);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmDescargaMasiva.Verificar",
                "No se pudo verificar la solicitud.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
            Recargar();
        }
    }

    /// <summary>
    /// Por si el paquete se bajó con otra herramienta: se importa directo, sin
    /// pasar por una solicitud.
    /// </summary>
    private void btnImportar_Click(object sender, EventArgs e)
    {
        if (!Permitido("importar un paquete de CFDI del SAT")) return;
        using var d = new OpenFileDialog
        {
            Title = "Paquete del SAT (.zip)",
            Filter = "Paquete (*.zip)|*.zip|Todos los archivos (*.*)|*.*",
            Multiselect = true,
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            Cursor = Cursors.WaitCursor;
            // ToList forces the lazy Select to run inside the try. An exception on any file stops
            // at that file and jumps to the catch, so no summary is shown for the files before it.
            var lineas = d.FileNames.Select(f =>
            {
                var r = DescargaMasivaService.ImportarArchivo(File.ReadAllBytes(f),
                    SelectorRazonSocial.Elegida(lkpRazon), f);
                return $"{Path.GetFileName(f)}: {r.Leidos} comprobante(s), " +
                    $"{r.Nuevos} nuevos, {r.Cancelados} pasaron a cancelados" +
                    (r.Avisos.Count > 0 ? ". " + string.Join(" | ", r.Avisos.Take(3)) : ".");
            }).ToList();
            lblResumen.Text = string.Join("\r\n", lineas)
                + "\r\nLo importado se revisa en Contabilidad → Cierre → CFDI del SAT contra el sistema.";
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmDescargaMasiva.Importar",
                "No se pudo importar el paquete.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
            Recargar();
        }
    }

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    protected override void Dispose(bool disposing)
    {
        // components is never assigned in this form, so only the base disposal does work.
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a one-column table with six rows. Only the grid row takes a percentage and absorbs
    /// the extra height; the other rows size to their content, with BeginInit/EndInit around the
    /// editor setup.
    /// </summary>
    private void InitializeComponent()
    {
        tlpPrincipal = new TableLayoutPanel();
        flpFiltros = new FlowLayoutPanel();
        flpRazon = new FlowLayoutPanel();
        lblRazon = new LabelControl();
        lkpRazon = new LookUpEdit();
        lblTipo = new LabelControl();
        cmbTipo = new ComboBoxEdit();
        lblContenido = new LabelControl();
        cmbContenido = new ComboBoxEdit();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        flpAcciones = new FlowLayoutPanel();
        btnSolicitar = new SimpleButton();
        btnVerificar = new SimpleButton();
        btnImportar = new SimpleButton();
        lblResumen = new LabelControl();
        gridSolicitudes = new DevExpress.XtraGrid.GridControl();
        viewSolicitudes = new GridView();
        lblAvisos = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        tlpPrincipal.SuspendLayout();
        flpFiltros.SuspendLayout();
        flpRazon.SuspendLayout();
        flpAcciones.SuspendLayout();
        flpBotones.SuspendLayout();
        ((ISupportInitialize)lkpRazon.Properties).BeginInit();
        ((ISupportInitialize)cmbTipo.Properties).BeginInit();
        ((ISupportInitialize)cmbContenido.Properties).BeginInit();
        ((ISupportInitialize)dtDesde.Properties).BeginInit();
        ((ISupportInitialize)dtHasta.Properties).BeginInit();
        ((ISupportInitialize)gridSolicitudes).BeginInit();
        ((ISupportInitialize)viewSolicitudes).BeginInit();
        SuspendLayout();
        //
        // tlpPrincipal
        //
        tlpPrincipal.ColumnCount = 1;
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(flpFiltros, 0, 0);
        tlpPrincipal.Controls.Add(flpAcciones, 0, 1);
        tlpPrincipal.Controls.Add(lblResumen, 0, 2);
        tlpPrincipal.Controls.Add(gridSolicitudes, 0, 3);
        tlpPrincipal.Controls.Add(lblAvisos, 0, 4);
        tlpPrincipal.Controls.Add(flpBotones, 0, 5);
        tlpPrincipal.Dock = DockStyle.Fill;
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new Padding(8);
        tlpPrincipal.AutoScroll = true;
        tlpPrincipal.RowCount = 6;
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.Size = new Size(984, 601);
        tlpPrincipal.TabIndex = 0;
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.Controls.Add(flpRazon);
        flpFiltros.Controls.Add(lblTipo);
        flpFiltros.Controls.Add(cmbTipo);
        flpFiltros.Controls.Add(lblContenido);
        flpFiltros.Controls.Add(cmbContenido);
        flpFiltros.Controls.Add(lblDesde);
        flpFiltros.Controls.Add(dtDesde);
        flpFiltros.Controls.Add(lblHasta);
        flpFiltros.Controls.Add(dtHasta);
        flpFiltros.Dock = DockStyle.Fill;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Size = new Size(962, 36);
        flpFiltros.TabIndex = 0;
        //
        // flpRazon
        //
        flpRazon.AutoSize = true;
        flpRazon.Controls.Add(lblRazon);
        flpRazon.Controls.Add(lkpRazon);
        flpRazon.Margin = new Padding(0);
        flpRazon.Name = "flpRazon";
        flpRazon.Size = new Size(330, 30);
        flpRazon.TabIndex = 0;
        //
        // lblRazon
        //
        lblRazon.Margin = new Padding(3, 8, 3, 3);
        lblRazon.Name = "lblRazon";
        lblRazon.Size = new Size(70, 13);
        lblRazon.TabIndex = 0;
        lblRazon.Text = "Razón social:";
        //
        // lkpRazon
        //
        lkpRazon.Margin = new Padding(3, 5, 3, 3);
        lkpRazon.Name = "lkpRazon";
        lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        lkpRazon.Size = new Size(250, 20);
        lkpRazon.TabIndex = 1;
        //
        // lblTipo
        //
        lblTipo.Margin = new Padding(9, 8, 3, 3);
        lblTipo.Name = "lblTipo";
        lblTipo.Size = new Size(75, 13);
        lblTipo.TabIndex = 1;
        lblTipo.Text = "Comprobantes:";
        //
        // cmbTipo
        //
        cmbTipo.Margin = new Padding(3, 5, 3, 3);
        cmbTipo.Name = "cmbTipo";
        cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbTipo.Size = new Size(110, 20);
        cmbTipo.TabIndex = 2;
        //
        // lblContenido
        //
        lblContenido.Margin = new Padding(9, 8, 3, 3);
        lblContenido.Name = "lblContenido";
        lblContenido.Size = new Size(58, 13);
        lblContenido.TabIndex = 3;
        lblContenido.Text = "Contenido:";
        //
        // cmbContenido
        //
        cmbContenido.Margin = new Padding(3, 5, 3, 3);
        cmbContenido.Name = "cmbContenido";
        cmbContenido.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cmbContenido.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbContenido.Size = new Size(200, 20);
        cmbContenido.TabIndex = 4;
        //
        // lblDesde
        //
        lblDesde.Margin = new Padding(9, 8, 3, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.Size = new Size(25, 13);
        lblDesde.TabIndex = 5;
        lblDesde.Text = "Del:";
        //
        // dtDesde
        //
        dtDesde.Margin = new Padding(3, 5, 3, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Size = new Size(110, 20);
        dtDesde.TabIndex = 6;
        //
        // lblHasta
        //
        lblHasta.Margin = new Padding(9, 8, 3, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.Size = new Size(20, 13);
        lblHasta.TabIndex = 7;
        lblHasta.Text = "al:";
        //
        // dtHasta
        //
        dtHasta.Margin = new Padding(3, 5, 3, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Size = new Size(110, 20);
        dtHasta.TabIndex = 8;
        //
        // flpAcciones
        //
        flpAcciones.AutoSize = true;
        flpAcciones.Controls.Add(btnSolicitar);
        flpAcciones.Controls.Add(btnVerificar);
        flpAcciones.Controls.Add(btnImportar);
        flpAcciones.Dock = DockStyle.Fill;
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Size = new Size(962, 36);
        flpAcciones.TabIndex = 1;
        //
        // btnSolicitar
        //
        btnSolicitar.Margin = new Padding(3);
        btnSolicitar.Name = "btnSolicitar";
        btnSolicitar.Size = new Size(150, 30);
        btnSolicitar.TabIndex = 0;
        btnSolicitar.Text = "Solicitar al SAT…";
        btnSolicitar.Click += btnSolicitar_Click;
        //
        // btnVerificar
        //
        btnVerificar.Margin = new Padding(3);
        btnVerificar.Name = "btnVerificar";
        btnVerificar.Size = new Size(230, 30);
        btnVerificar.TabIndex = 1;
        btnVerificar.Text = "Verificar y descargar la elegida…";
        btnVerificar.Click += btnVerificar_Click;
        //
        // btnImportar
        //
        btnImportar.Margin = new Padding(3);
        btnImportar.Name = "btnImportar";
        btnImportar.Size = new Size(180, 30);
        btnImportar.TabIndex = 2;
        btnImportar.Text = "Importar paquete .zip…";
        btnImportar.Click += btnImportar_Click;
        //
        // lblResumen
        //
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Fill;
        lblResumen.Margin = new Padding(3, 6, 3, 6);
        lblResumen.Name = "lblResumen";
        lblResumen.Size = new Size(962, 13);
        lblResumen.TabIndex = 2;
        lblResumen.Text = "Elija qué pedir y presione «Solicitar al SAT». La e.firma se pide en cada operación y no se guarda.";
        //
        // gridSolicitudes
        //
        gridSolicitudes.Dock = DockStyle.Fill;
        gridSolicitudes.MainView = viewSolicitudes;
        gridSolicitudes.MinimumSize = new Size(0, 160);
        gridSolicitudes.Name = "gridSolicitudes";
        gridSolicitudes.Size = new Size(962, 380);
        gridSolicitudes.TabIndex = 3;
        gridSolicitudes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewSolicitudes });
        //
        // viewSolicitudes
        //
        viewSolicitudes.GridControl = gridSolicitudes;
        viewSolicitudes.Name = "viewSolicitudes";
        viewSolicitudes.OptionsBehavior.Editable = false;
        viewSolicitudes.OptionsView.ShowGroupPanel = false;
        //
        // lblAvisos
        //
        lblAvisos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAvisos.Dock = DockStyle.Fill;
        lblAvisos.Margin = new Padding(3, 6, 3, 6);
        lblAvisos.Name = "lblAvisos";
        lblAvisos.Size = new Size(962, 13);
        lblAvisos.TabIndex = 4;
        lblAvisos.Text = " ";
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Size = new Size(962, 36);
        flpBotones.TabIndex = 5;
        //
        // btnCerrar
        //
        btnCerrar.Margin = new Padding(3);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(110, 30);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // FrmDescargaMasiva
        //
        ClientSize = new Size(1000, 640);
        Controls.Add(tlpPrincipal);
        MinimumSize = new Size(640, 480);
        Name = "FrmDescargaMasiva";
        Text = "Descarga masiva de CFDI";
        Load += FrmDescargaMasiva_Load;
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        flpRazon.ResumeLayout(false);
        flpRazon.PerformLayout();
        flpAcciones.ResumeLayout(false);
        flpAcciones.PerformLayout();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ((ISupportInitialize)lkpRazon.Properties).EndInit();
        ((ISupportInitialize)cmbTipo.Properties).EndInit();
        ((ISupportInitialize)cmbContenido.Properties).EndInit();
        ((ISupportInitialize)dtDesde.Properties).EndInit();
        ((ISupportInitialize)dtHasta.Properties).EndInit();
        ((ISupportInitialize)gridSolicitudes).EndInit();
        ((ISupportInitialize)viewSolicitudes).EndInit();
        ResumeLayout(false);
    }

    private IContainer? components = null;
    private TableLayoutPanel tlpPrincipal;
    private FlowLayoutPanel flpFiltros;
    private FlowLayoutPanel flpRazon;
    private LabelControl lblRazon;
    private LookUpEdit lkpRazon;
    private LabelControl lblTipo;
    private ComboBoxEdit cmbTipo;
    private LabelControl lblContenido;
    private ComboBoxEdit cmbContenido;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private FlowLayoutPanel flpAcciones;
    private SimpleButton btnSolicitar;
    private SimpleButton btnVerificar;
    private SimpleButton btnImportar;
    private LabelControl lblResumen;
    private DevExpress.XtraGrid.GridControl gridSolicitudes;
    private GridView viewSolicitudes;
    private LabelControl lblAvisos;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
}

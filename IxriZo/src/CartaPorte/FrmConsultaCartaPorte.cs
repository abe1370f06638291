/*
 * Lists Carta Porte records for a date range and status in a grid, and runs actions on the focused
 * row: create, open, stamp, save the XML to disk and delete. Every action reads the focused row
 * through IdSeleccionado and EstatusSeleccionado. ActualizarBotones turns those two values into
 * the enabled state of the row buttons, and it reruns on focus change, after each search and after
 * stamping. Actions that change data call Buscar again so the grid shows the new state. One
 * permission keeps the form open, and stamping checks a second one.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.CartaPorte;

/// <summary>
/// Consulta de Cartas Porte 3.1. Permite generar, timbrar
/// y descargar el XML como archivo.
/// </summary>
public class FrmConsultaCartaPorte : XtraForm
{
    private System.ComponentModel.IContainer? components = null;
    private DevExpress.XtraEditors.DateEdit dtDesde;
    private DevExpress.XtraEditors.DateEdit dtHasta;
    private DevExpress.XtraEditors.ComboBoxEdit cmbEstatus;
    private DevExpress.XtraEditors.SimpleButton btnBuscar;
    private GridControl grid;
    private GridView view;
    private DevExpress.XtraEditors.SimpleButton btnNuevo;
    private DevExpress.XtraEditors.SimpleButton btnEditar;
    private DevExpress.XtraEditors.SimpleButton btnTimbrar;
    private DevExpress.XtraEditors.SimpleButton btnDescargar;
    private DevExpress.XtraEditors.SimpleButton btnEliminar;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;
    private DevExpress.XtraEditors.LabelControl lblDesde;
    private DevExpress.XtraEditors.LabelControl lblHasta;
    private DevExpress.XtraEditors.LabelControl lblEst;

    public FrmConsultaCartaPorte()
    {
        // ConfigurarUi must run after this, because it sets values and wires events on the
        // controls created here.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The default range is the last month up to today, taken from the HorarioSistema clock;
        // AddMonths clamps the day, so starting on a 31st after a 30-day month gives the 30th.
        dtDesde.DateTime = HorarioSistema.Ahora().Date.AddMonths(-1);
        dtHasta.DateTime = HorarioSistema.Ahora().Date;

        btnBuscar.Click += (_, _) => Buscar();
        view.DoubleClick += (_, _) => EditarSeleccionada();
        view.FocusedRowChanged += (_, _) => ActualizarBotones();
        GridViewHelper.ReforzarSeleccion(view, ActualizarBotones);

        // Buttons sit at y 548, below the grid's bottom edge at 46 + 490 = 536, and each leaves a
        // 6-pixel gap after its width: Nueva spans 12 to 112 and Abrir starts at 118; Cerrar ends
        // at 1028, 12 pixels from the 1040-wide edge.
        var yBtn = 548;
        btnNuevo.Location = new System.Drawing.Point(12, yBtn);
        btnEditar.Location = new System.Drawing.Point(118, yBtn);
        btnTimbrar.Location = new System.Drawing.Point(234, yBtn);
        btnDescargar.Location = new System.Drawing.Point(340, yBtn);
        btnEliminar.Location = new System.Drawing.Point(466, yBtn);
        btnCerrar.Location = new System.Drawing.Point(928, yBtn);

        btnNuevo.Click += (_, _) => NuevaCartaPorte();
        btnEditar.Click += (_, _) => EditarSeleccionada();
        // Awaited so the UI thread stays responsive while stamping; the method handles its own
        // errors and button state.
        btnTimbrar.Click += async (_, _) => await TimbrarSeleccionadaAsync();
        btnDescargar.Click += (_, _) => DescargarSeleccionada();
        btnEliminar.Click += (_, _) => EliminarSeleccionada();
        btnCerrar.Click += (_, _) => Close();

        IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);

        Load += (_, _) =>
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CARTA_PORTE_GENERAR", "Consultar Carta Porte"))
            {
                // BeginInvoke defers the close until the Load handler has returned, rather than
                // closing the form in the middle of loading.
                BeginInvoke(new System.Action(Close));
                return;
            }
            // With no rows bound yet, nothing is focused, so the row buttons start disabled; Nueva
            // and Cerrar are never touched by this method.
            ActualizarBotones();
        };

        view.CustomDrawEmptyForeground += (_, e) =>
        {
            // The prompt shows only before the first search; once any data source is bound, an
            // empty result draws the grid's normal empty area.
            if (grid.DataSource != null) return;
            e.Appearance.DrawString(e.Cache,
                "Elija el periodo y el estatus y presione Consultar.", e.Bounds);
        };
    }

    /// <summary>
    /// On an error the message is shown and the previously bound data stays in the grid.
    /// </summary>
    private void Buscar()
    {
        try
        {
            var tabla = CartaPorteService.ObtenerLista(
                dtDesde.DateTime.Date,
                dtHasta.DateTime.Date,
                cmbEstatus.SelectedItem?.ToString());

            grid.DataSource = tabla;
            ConfigurarColumnas();
            ActualizarBotones();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show($"Error al cargar Cartas Porte:\n{ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Each column is looked up by name and skipped if the returned table lacks it, so a result
    /// with fewer fields still binds. IdCartaPorte is hidden but still readable by IdSeleccionado.
    /// </summary>
    private void ConfigurarColumnas()
    {
        if (view.Columns["IdCartaPorte"] != null)
            view.Columns["IdCartaPorte"].Visible = false;

        if (view.Columns["Folio"] != null)
        {
            view.Columns["Folio"].Caption = "Folio";
            view.Columns["Folio"].Width = 130;
        }

        if (view.Columns["FechaCreacion"] != null)
        {
            view.Columns["FechaCreacion"].Caption = "Creación";
            view.Columns["FechaCreacion"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.DateTime;
            view.Columns["FechaCreacion"].DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        if (view.Columns["TotalDistRec"] != null)
        {
            view.Columns["TotalDistRec"].Caption = "Dist. (km)";
            view.Columns["TotalDistRec"].DisplayFormat.FormatString = "N3";
        }

        if (view.Columns["Estatus"] != null)
        {
            view.Columns["Estatus"].Width = 90;
        }

        if (view.Columns["UUID"] != null)
        {
            view.Columns["UUID"].Caption = "UUID";
        }

        if (view.Columns["FolioFactura"] != null)
        {
            view.Columns["FolioFactura"].Caption = "Factura";
        }

        if (view.Columns["FechaTimbrado"] != null)
        {
            view.Columns["FechaTimbrado"].Caption = "Timbrado";
            view.Columns["FechaTimbrado"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.DateTime;
            view.Columns["FechaTimbrado"].DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        // Sizes the columns to their content after the captions and formats are in place.
        view.BestFitColumns();
    }

    /// <summary>
    /// A negative handle means no data row is focused. A missing or DBNull id also yields null,
    /// which disables the row buttons and makes each action return early.
    /// </summary>
    private int? IdSeleccionado()
    {
        if (view.FocusedRowHandle < 0) return null;
        var val = view.GetFocusedRowCellValue("IdCartaPorte");
        return val != null && val != DBNull.Value ? Convert.ToInt32(val) : null;
    }

    private string? EstatusSeleccionado()
    {
        if (view.FocusedRowHandle < 0) return null;
        return view.GetFocusedRowCellValue("Estatus")?.ToString();
    }

    private void ActualizarBotones()
    {
        var id = IdSeleccionado();
        // Stamping and deleting are allowed only for the exact status text "Borrador"; opening and
        // downloading need just a focused id.
        var puedeTimbrar = EstatusSeleccionado() == "Borrador";

        btnEditar.Enabled = id.HasValue;
        btnTimbrar.Enabled = id.HasValue && puedeTimbrar;
        btnDescargar.Enabled = id.HasValue;
        btnEliminar.Enabled = id.HasValue && puedeTimbrar;
    }

    private void NuevaCartaPorte()
    {
        using var frm = new FrmGenerarCartaPorte();
        frm.ShowDialog(this);
        // Requeries after the dialog closes, whatever its result, using the current filter, so a
        // record outside that range or status won't appear.
        Buscar();
    }

    private void EditarSeleccionada()
    {
        var id = IdSeleccionado();
        if (!id.HasValue) return;

        using var frm = new FrmGenerarCartaPorte(id.Value);
        frm.ShowDialog(this);
        Buscar();
    }

    private async System.Threading.Tasks.Task TimbrarSeleccionadaAsync()
    {
        var id = IdSeleccionado();
        if (!id.HasValue) return;

        // This permission is checked at click time, separately from the one checked on load.
        if (!RoleGuard.RequirePermission(this, "FUNC_CARTA_PORTE_TIMBRAR", "Timbrar Carta Porte"))
            return;

        var confirmar = XtraMessageBox.Show(
            "¿Timbrar la Carta Porte seleccionada?",
            "Timbrado", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (confirmar != DialogResult.Yes) return;

        // Disabled while the call runs so repeated clicks can't send the same record twice; the
        // finally block recomputes it from the row focused once the refresh is done.
        btnTimbrar.Enabled = false;

        try
        {
            var resultado = await CartaPorteService.TimbrarAsync(id.Value);
            // A result with Exitoso false is still shown and followed by a refresh, only with a
            // warning icon and title; the UUID line is appended only when one came back.
            XtraMessageBox.Show(
                resultado.Mensaje +
                (string.IsNullOrEmpty(resultado.UUID) ? "" : $"\n\nUUID: {resultado.UUID}"),
                resultado.Exitoso ? "Timbrado exitoso" : "Resultado del timbrado",
                MessageBoxButtons.OK,
                resultado.Exitoso ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            Buscar();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show($"Error al timbrar:\n{ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            ActualizarBotones();
        }
    }

    private void DescargarSeleccionada()
    {
        var id = IdSeleccionado();
        if (!id.HasValue) return;

        // Falls back to "CartaPorte" when the row has no folio; a folio A-12 suggests A-12.xml.
        var folio = view.GetFocusedRowCellValue("Folio")?.ToString() ?? "CartaPorte";

        using var sfd = new System.Windows.Forms.SaveFileDialog
        {
            Filter = "Archivo XML (*.xml)|*.xml",
            FileName = $"{folio}.xml",
            Title = "Descargar XML de Carta Porte"
        };

        // Cancelling the dialog skips the download; otherwise the service writes to the chosen
        // path.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            CartaPorteService.DescargarXml(id.Value, sfd.FileName);
            XtraMessageBox.Show($"XML descargado correctamente en:\n{sfd.FileName}", "Descarga",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show($"Error al descargar XML:\n{ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void EliminarSeleccionada()
    {
        var id = IdSeleccionado();
        if (!id.HasValue) return;

        // The status is rechecked here as well as through the button state, with the same exact
        // "Borrador" match.
        if (EstatusSeleccionado() != "Borrador")
        {
            XtraMessageBox.Show("Solo se pueden eliminar Cartas Porte en estatus Borrador.",
                "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirmar = XtraMessageBox.Show("¿Eliminar la Carta Porte seleccionada?",
            "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        if (confirmar != DialogResult.Yes) return;

        try
        {
            // A false return means the service did not delete the row; the grid is refreshed only
            // on success.
            var eliminado = CartaPorteService.Eliminar(id.Value);
            if (eliminado) Buscar();
            else XtraMessageBox.Show("No se pudo eliminar (¿ya fue timbrada?).", "Eliminar",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show($"Error al eliminar:\n{ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        dtDesde = new DevExpress.XtraEditors.DateEdit();
        dtHasta = new DevExpress.XtraEditors.DateEdit();
        cmbEstatus = new DevExpress.XtraEditors.ComboBoxEdit();
        btnBuscar = new DevExpress.XtraEditors.SimpleButton();
        grid = new GridControl();
        view = new GridView();
        btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        btnEditar = new DevExpress.XtraEditors.SimpleButton();
        btnTimbrar = new DevExpress.XtraEditors.SimpleButton();
        btnDescargar = new DevExpress.XtraEditors.SimpleButton();
        btnEliminar = new DevExpress.XtraEditors.SimpleButton();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();

        Text = "Consulta de Cartas Porte 3.1";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(1040, 600);
        MinimumSize = new System.Drawing.Size(900, 480);

        lblDesde = new DevExpress.XtraEditors.LabelControl
        {
            Text = "Desde:",
            Location = new System.Drawing.Point(12, 16),
            AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
            Width = 44
        };

        dtDesde.Location = new System.Drawing.Point(58, 12);
        dtDesde.Width = 120;

        lblHasta = new DevExpress.XtraEditors.LabelControl
        {
            Text = "Hasta:",
            Location = new System.Drawing.Point(190, 16),
            Width = 44
        };

        dtHasta.Location = new System.Drawing.Point(236, 12);
        dtHasta.Width = 120;

        lblEst = new DevExpress.XtraEditors.LabelControl
        {
            Text = "Estatus:",
            Location = new System.Drawing.Point(368, 16),
            Width = 50
        };

        cmbEstatus.Location = new System.Drawing.Point(420, 12);
        cmbEstatus.Width = 140;
        cmbEstatus.Properties.TextEditStyle =
            DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbEstatus.Properties.Items.AddRange(new object[] { "Todos", "Borrador", "Timbrada", "Cancelada" });
        cmbEstatus.SelectedIndex = 0;

        btnBuscar.Text = "Consultar";
        btnBuscar.Location = new System.Drawing.Point(572, 11);
        btnBuscar.Width = 90;

        grid.Location = new System.Drawing.Point(12, 46);
        grid.Size = new System.Drawing.Size(1016, 490);
        grid.Anchor = System.Windows.Forms.AnchorStyles.Top |
                      System.Windows.Forms.AnchorStyles.Left |
                      System.Windows.Forms.AnchorStyles.Right |
                      System.Windows.Forms.AnchorStyles.Bottom;
        grid.MainView = view;
        grid.ViewCollection.Add(view);

        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;

        btnNuevo.Text = "Nueva";
        btnNuevo.Width = 100;
        btnEditar.Text = "Abrir";
        btnEditar.Width = 110;
        btnTimbrar.Text = "Timbrar";
        btnTimbrar.Width = 100;
        btnDescargar.Text = "Descargar XML";
        btnDescargar.Width = 120;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Width = 100;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Width = 100;

        btnNuevo.Anchor = btnEditar.Anchor = btnTimbrar.Anchor =
            btnDescargar.Anchor = btnEliminar.Anchor =
            System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Bottom |
                           System.Windows.Forms.AnchorStyles.Right;

        Controls.AddRange(new System.Windows.Forms.Control[]
        {
            lblDesde, dtDesde, lblHasta, dtHasta, lblEst, cmbEstatus,
            btnBuscar, grid,
            btnNuevo, btnEditar, btnTimbrar, btnDescargar, btnEliminar, btnCerrar
        });
    }
}

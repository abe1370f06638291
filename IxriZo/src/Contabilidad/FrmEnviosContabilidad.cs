/*
 * Lists the electronic accounting files registered for the year chosen in the spin editor, shows
 * one grid row per file with its acknowledgment, and lets the user record that acknowledgment by
 * double-click or button. Consultar fills _envios and builds a DataTable for the grid, then writes
 * a footer summary. RegistrarAcuse reads the hidden Id of the focused row and finds the record in
 * that same _envios list. It opens FrmAcuseEnvio with the current values, saves through
 * EnviosContabilidadService and queries again. On load, the first query runs only when
 * ContabilidadAcceso.CerrarSiFranquicia returns false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// El registro, por ejercicio, de los archivos de contabilidad electrónica que
/// se generan, con el acuse que se registra de cada uno: estado, número de
/// operación, fecha de envío y, si fue rechazado, el motivo.
/// </summary>
public class FrmEnviosContabilidad : DevExpress.XtraEditors.XtraForm
{
    private System.ComponentModel.IContainer components;
    private BandaContable _banda;
    private System.Windows.Forms.FlowLayoutPanel _piezaEjercicio;
    private DevExpress.XtraEditors.LabelControl _lblEjercicio;
    private DevExpress.XtraEditors.SpinEdit _ejercicio;
    private DevExpress.XtraEditors.SimpleButton _btnConsultar;
    private DevExpress.XtraEditors.SimpleButton _btnAcuse;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista;
    private DevExpress.XtraEditors.PanelControl _pie;
    private DevExpress.XtraEditors.LabelControl _lblEstado;

    /// <summary>Los envíos de la consulta, para ubicar la fila en la grilla.</summary>
    private System.Collections.Generic.List<EnviosContabilidadService.Envio> _envios
        = new System.Collections.Generic.List<EnviosContabilidadService.Envio>();

    public FrmEnviosContabilidad()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The designer leaves 2026 in the editor; this replaces it with the current year, within
        // the editor's 2015–2100 limits.
        _ejercicio.Value = HorarioSistema.Ahora().Year;
        GridViewHelper.AplicarTodasMejoras(_vista);
    }

    private void FrmEnviosContabilidad_Load(object? sender, EventArgs e)
    {
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        Consultar();
    }

    private void BtnConsultar_Click(object? sender, EventArgs e) => Consultar();

    private void Consultar()
    {
        try
        {
            int ejercicio = (int)_ejercicio.Value;

            _envios = EnviosContabilidadService.Listar(ejercicio);
            // ToDictionary throws on a repeated Id, and that lands in the catch below. The map
            // only resolves which earlier file a submission corrects.
            var porId = _envios.ToDictionary(x => x.Id);

            var dt = new System.Data.DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Mes", typeof(int));
            dt.Columns.Add("Archivo", typeof(string));
            dt.Columns.Add("RFC", typeof(string));
            dt.Columns.Add("Solicitud", typeof(string));
            dt.Columns.Add("Generado", typeof(DateTime));
            dt.Columns.Add("Sellado", typeof(string));
            dt.Columns.Add("Acuse", typeof(string));
            dt.Columns.Add("Núm. operación", typeof(string));
            dt.Columns.Add("Enviado", typeof(DateTime));
            dt.Columns.Add("Motivo del rechazo", typeof(string));
            dt.Columns.Add("Corrige a", typeof(string));
            dt.Columns.Add("Nombre del archivo", typeof(string));
            dt.Columns.Add("Huella (SHA-256)", typeof(string));

            foreach (var x in _envios)
            {
                // The name appears only when the earlier submission is in this year's list. A
                // record with IdEnvioAnterior 3, where Id 3 is in the list, shows file 3's
                // NombreArchivo; otherwise the cell is empty.
                string corrige = x.IdEnvioAnterior is int idAnterior && porId.TryGetValue(idAnterior, out var viejo)
                    ? viejo.NombreArchivo
                    : "";

                // Values must follow the column order above. An unknown Tipo shows its raw code.
                // Solicitud joins type and order, e.g. "X" and "123" give "X 123", and stays empty
                // when TipoSolicitud is null. A missing FechaEnvio goes in as DBNull, because the
                // DateTime column takes no null.
                dt.Rows.Add(
                    x.Id,
                    x.Mes,
                    EnviosContabilidad.Tipos.TryGetValue(x.Tipo, out var nombreTipo) ? nombreTipo : x.Tipo,
                    x.Rfc,
                    x.TipoSolicitud == null ? "" : x.TipoSolicitud + (x.NumOrdenTramite == null ? "" : " " + x.NumOrdenTramite),
                    x.FechaGeneracion,
                    x.Sellado ? "Sí (" + x.NoCertificado + ")" : "No",
                    EnviosContabilidad.Leyenda(x.Estado),
                    x.NumeroOperacion ?? "",
                    (object?)x.FechaEnvio ?? DBNull.Value,
                    x.MotivoRechazo ?? "",
                    corrige,
                    x.NombreArchivo,
                    x.Huella);
            }

            _grid.DataSource = dt;

            // The Id column stays in the table although hidden, because RegistrarAcuse reads it
            // from the focused row.
            var col = _vista.Columns["Id"];
            if (col != null) col.Visible = false;

            int porAcusar = _envios.Count(x => x.Estado == EstadoAcuse.Pendiente);
            int rechazados = _envios.Count(x => x.Estado == EstadoAcuse.Rechazado);

            // With 5 files, 2 Pendiente and 1 Rechazado, this reads "5 archivo(s) de …" followed
            // by both hints. A count of zero drops its hint.
            _lblEstado.Text =
                _envios.Count == 0
                    ? $"No hay archivos registrados de {ejercicio}. " +
                      "Cada archivo que se genera en «Contabilidad electrónica» se registra solo."
                    : $"{_envios.Count} archivo(s) de {ejercicio}." +
                      (porAcusar > 0
                           ? $" {porAcusar} sin acuse: al subirlo al Buzón Tributario, registre el acuse (doble clic)."
                           : "") +
                      (rechazados > 0
                           ? $" {rechazados} rechazado(s): corrija lo que dice el motivo y vuelva a generarlo."
                           : "");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[FrmEnviosContabilidad] consultar: {ex.Message}", ex);

            // Clearing the grid leaves no row to focus, so RegistrarAcuse asks for a selection
            // instead of using stale rows.
            _grid.DataSource = null;

            _lblEstado.Text =
                "No se pudo leer el registro de envíos (no quiere decir que no haya).\r\n" +
                ex.Message;
        }
    }

    // ---------------------------------------------------------- el acuse --

    private void Vista_DoubleClick(object? sender, EventArgs e) => RegistrarAcuse();

    private void BtnAcuse_Click(object? sender, EventArgs e) => RegistrarAcuse();

    private void RegistrarAcuse()
    {
        // Selection is checked before the permission prompt, so the prompt only appears once a
        // valid row is in focus.
        if (!(_vista.GetFocusedRowCellValue("Id") is int id) ||
            _envios.FirstOrDefault(x => x.Id == id) is not EnviosContabilidadService.Envio envio)
        {
            _lblEstado.Text = "Elija en la lista el archivo cuyo acuse va a registrar.";
            return;
        }

        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_SAT",
                "registrar el acuse de la contabilidad electrónica"))
            return;

        // The dialog starts from the stored state, number, date and reason, so reopening an
        // acknowledgment edits it rather than starting blank.
        using var frm = new FrmAcuseEnvio(envio.NombreArchivo, envio.FechaGeneracion);

        frm.Cargar(
            envio.Estado,
            envio.NumeroOperacion,
            envio.FechaEnvio,
            envio.MotivoRechazo);

        if (frm.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // If FechaEnvio is null here, .Value throws InvalidOperationException, which the catch
            // reports.
            EnviosContabilidadService.RegistrarAcuse(
                id,
                frm.NumeroOperacion,
                frm.FechaEnvio!.Value,
                frm.Estado,
                frm.Motivo);

            // Consultar rewrites _lblEstado, so the confirmation is set after it. The confirmation
            // uses the pre-query envio only for the file name.
            Consultar();

            _lblEstado.Text = $"Acuse de {envio.NombreArchivo} registrado: " +
                $"{EnviosContabilidad.Leyenda(frm.Estado)}, operación {frm.NumeroOperacion.Trim()}, " +
                $"{frm.FechaEnvio!.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}.";
        }
        catch (Exception ex)
        {
            // On failure the grid and _envios keep their previous contents.
            ErroresUi.Mostrar(this, $"{nameof(FrmEnviosContabilidad)}.{nameof(RegistrarAcuse)}",
                "No se registró el acuse.", ex);
        }
    }

    #region Código generado por el Diseñador de Windows Forms

    /// <summary>
    /// Limpiar los recursos que se estén usando.
    /// </summary>
    /// <param name="disposing">
    /// true si los recursos administrados se deben desechar; false en caso contrario.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the footer and band, so WinForms docks those later-added controls
    /// first and the grid fills what remains.
    /// </summary>
    private void InitializeComponent()
    {
            this._banda = new BandaContable();
            this._piezaEjercicio = new System.Windows.Forms.FlowLayoutPanel();
            this._lblEjercicio = new DevExpress.XtraEditors.LabelControl();
            this._ejercicio = new DevExpress.XtraEditors.SpinEdit();
            this._btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this._btnAcuse = new DevExpress.XtraEditors.SimpleButton();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._pie = new DevExpress.XtraEditors.PanelControl();
            this._lblEstado = new DevExpress.XtraEditors.LabelControl();
            this._banda.SuspendLayout();
            this._piezaEjercicio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._ejercicio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._pie)).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();
            // 
            // _piezaEjercicio
            // 
            this._piezaEjercicio.AutoSize = true;
            this._piezaEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaEjercicio.Controls.Add(this._lblEjercicio);
            this._piezaEjercicio.Controls.Add(this._ejercicio);
            this._piezaEjercicio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaEjercicio.Name = "_piezaEjercicio";
            this._piezaEjercicio.TabIndex = 0;
            this._piezaEjercicio.WrapContents = false;
            // 
            // _lblEjercicio
            // 
            this._lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblEjercicio.Name = "_lblEjercicio";
            this._lblEjercicio.Text = "Ejercicio:";
            // 
            // _ejercicio
            // 
            this._ejercicio.EditValue = new decimal(new int[] {
            2026,
            0,
            0,
            0});
            this._ejercicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._ejercicio.Name = "_ejercicio";
            this._ejercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._ejercicio.Properties.IsFloatValue = false;
            this._ejercicio.Properties.MaxValue = new decimal(new int[] {
            2100,
            0,
            0,
            0});
            this._ejercicio.Properties.MinValue = new decimal(new int[] {
            2015,
            0,
            0,
            0});
            this._ejercicio.Size = new System.Drawing.Size(80, 20);
            this._ejercicio.TabIndex = 1;
            // 
            // _btnConsultar
            // 
            this._btnConsultar.Name = "_btnConsultar";
            this._btnConsultar.Size = new System.Drawing.Size(100, 26);
            this._btnConsultar.TabIndex = 1;
            this._btnConsultar.Text = "Consultar";
            this._btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            // 
            // _btnAcuse
            // 
            this._btnAcuse.Name = "_btnAcuse";
            this._btnAcuse.Size = new System.Drawing.Size(170, 26);
            this._btnAcuse.TabIndex = 2;
            this._btnAcuse.Text = "Registrar acuse…";
            this._btnAcuse.Click += new System.EventHandler(this.BtnAcuse_Click);
            // 
            // _banda
            // 
            this._banda.Controls.Add(this._piezaEjercicio);
            this._banda.Controls.Add(this._btnConsultar);
            this._banda.Controls.Add(this._btnAcuse);
            this._banda.Name = "_banda";
            this._banda.TabIndex = 0;
            // 
            // _grid
            // 
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.MainView = this._vista;
            this._grid.Name = "_grid";
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._vista});
            // 
            // _vista
            // 
            this._vista.GridControl = this._grid;
            this._vista.Name = "_vista";
            this._vista.OptionsBehavior.Editable = false;
            this._vista.OptionsView.ShowGroupPanel = false;
            this._vista.DoubleClick += new System.EventHandler(this.Vista_DoubleClick);
            // 
            // _pie
            // 
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.Name = "_pie";
            this._pie.Size = new System.Drawing.Size(1000, 70);
            this._pie.TabIndex = 2;
            this._pie.Controls.Add(this._lblEstado);
            // 
            // _lblEstado
            // 
            this._lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this._lblEstado.Text = "";
            // 
            // FrmEnviosContabilidad
            // 
            this.ClientSize = new System.Drawing.Size(1000, 520);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._pie);
            this.Controls.Add(this._banda);
            this.MinimumSize = new System.Drawing.Size(640, 400);
            this.Name = "FrmEnviosContabilidad";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Envíos de contabilidad electrónica";
            this.Load += new System.EventHandler(this.FrmEnviosContabilidad_Load);
            ((System.ComponentModel.ISupportInitialize)(this._ejercicio.Properties)).EndInit();
            this._piezaEjercicio.ResumeLayout(false);
            this._piezaEjercicio.PerformLayout();
            this._banda.ResumeLayout(false);
            this._banda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._pie)).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    #endregion
}

/*
 * Lists what the ledger still holds that was written under earlier accounting rules, and offers
 * two repairs: reclassifying the example accounts and registering the payments the XML import left
 * out. Revisar fills the grid with the findings from RevisionLibroService.Censar. Each repair has
 * a preview method that fills the same grid with what would be written and returns whether
 * anything would be. Each write handler runs in this order: permission check, fresh preview, a
 * reason from the user, the service call, then Revisar again. All three views share one grid and
 * one status label, so whichever ran last decides what is on screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Revisión de lo contabilizado con reglas anteriores. Cada corrección contable cambió lo que se
/// asienta de aquí en adelante; el libro no se edita, así que lo ya escrito se quedó como estaba.
///
/// Esta vista lee lo asentado, cuenta lo que quedó escrito con la regla anterior y dice qué hacer con
/// cada cosa. Lo único que escribe es la reclasificación de las cuentas de ejemplo y los pagos que la
/// importación del XML no registró, y antes los enseña.
/// </summary>
public class FrmRevisionLibro : XtraForm
{
    private System.ComponentModel.IContainer? components = null;
    private BandaContable _banda;
    private SimpleButton _btnConsultar;
    private SimpleButton _btnVistaPrevia;
    private SimpleButton _btnReclasificar;
    private SimpleButton _btnPagosVistaPrevia;
    private SimpleButton _btnPagosRegistrar;
    /// <summary>
    /// The single grid whose DataSource is replaced by the findings, the reclassification preview
    /// or the payment preview, depending on the last action.
    /// </summary>
    private GridControl _grid;
    private GridView _vista;
    private PanelControl _pie;
    /// <summary>
    /// Status text under the grid; every action overwrites it, including on failure.
    /// </summary>
    private LabelControl _lblEstado;

    public FrmRevisionLibro()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it needs _vista to already exist.
        ConfigurarUi();
    }

    private void ConfigurarUi() => GridViewHelper.AplicarTodasMejoras(_vista);

    private void FrmRevisionLibro_Load(object? sender, EventArgs e)
    {
        // A true result ends the load before the introductory text is set.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
        _lblEstado.Text =
            "Cada corrección contable de esta versión cambió lo que se asienta de aquí " +
            "en adelante; lo ya escrito se quedó como estaba, porque el libro no se edita. Esta revisión " +
            "cuenta lo que quedó escrito con la regla anterior y dice qué hacer con cada cosa. Solo lee: " +
            "lo único que escribe es la reclasificación de las cuentas de ejemplo y los pagos que la " +
            "importación del XML no registró, y antes los enseña.\r\n" +
            "Presione Revisar.";
    }

    // ---- Consulta -----------------------------------------------------------

    private void BtnConsultar_Click(object? sender, EventArgs e) => Revisar();

    private void Revisar()
    {
        try
        {
            // Each finding carries Tema, Detalle, Cantidad, Importe, QueHacer and Reparable; the
            // last is used only for the message below.
            var hallazgos = RevisionLibroService.Censar();
            var dt = new DataTable();
            dt.Columns.Add("Tema", typeof(string));
            dt.Columns.Add("Dónde", typeof(string));
            dt.Columns.Add("Cantidad", typeof(int));
            // Número, no texto: suma en el pie de la grilla y se alinea a la derecha.
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("Qué hacer", typeof(string));
            foreach (var h in hallazgos)
                dt.Rows.Add(h.Tema, h.Detalle, h.Cantidad, h.Importe, h.QueHacer);
            _grid.DataSource = dt;
            var reparables = hallazgos.Count(h => h.Reparable);
            // Zero findings reports the ledger as current. With 3 findings of which 1 is
            // Reparable, it reads "3 hallazgo(s). 1 se reparan desde aquí…".
            _lblEstado.Text = hallazgos.Count == 0
                ? "No hay nada escrito con las reglas anteriores: el libro está al día."
                : $"{hallazgos.Count} hallazgo(s)." + (reparables > 0
                    ? $" {reparables} se reparan desde aquí: cada uno dice con qué botón, y su vista previa "
                      + "enseña lo que se escribiría antes de escribirlo."
                    : " Ninguno se repara solo: cada uno dice qué hacer.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmRevisionLibro] revisar: " + ex.Message, ex);
            // Clearing the grid keeps an earlier result from being read as the outcome of this
            // failed review.
            _grid.DataSource = null;
            _lblEstado.Text = "No se pudo revisar el libro (no quiere decir que no haya nada).\r\n" + ex.Message;
        }
    }

    // ---- Reclasificación de las cuentas de ejemplo --------------------------

    private void BtnVistaPrevia_Click(object? sender, EventArgs e) => VistaPrevia();

    /// <summary>Lo que se movería, tienda por tienda, con los motivos de lo que no se mueve.
    /// Devuelve si hay algo que registrar.</summary>
    private bool VistaPrevia()
    {
        try
        {
            // One plan per store, each with the entries it would post, the reasons for what stays,
            // whether it emits, and its total.
            var planes = RevisionLibroService.PrevisualizarReclasificacion();
            var tabla = new DataTable();
            tabla.Columns.Add("Tienda", typeof(string));
            tabla.Columns.Add("Cuenta", typeof(string));
            tabla.Columns.Add("Concepto", typeof(string));
            tabla.Columns.Add("Cargo", typeof(decimal));
            tabla.Columns.Add("Abono", typeof(decimal));
            foreach (var plan in planes)
            {
                // A plan with no store id is labelled "(sin tienda)" instead of an empty cell.
                var tienda = plan.IdTienda?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "(sin tienda)";
                foreach (var p in plan.Partidas)
                    tabla.Rows.Add(tienda, p.Cuenta, p.Concepto, p.Cargo, p.Abono);
                // Reasons are added as rows with zero debit and credit, so they appear next to the
                // entries without changing the column sums.
                foreach (var motivo in plan.Motivos)
                    tabla.Rows.Add(tienda, "", "No se mueve: " + motivo, 0m, 0m);
            }
            _grid.DataSource = tabla;
            // Only emitting plans count. A plan can have reason rows and still emit nothing, which
            // is why the zero case checks whether the table has rows.
            int emiten = planes.Count(p => p.Emite);
            _lblEstado.Text = emiten == 0
                ? "No hay nada que reclasificar." + (tabla.Rows.Count > 0
                      ? " Los renglones dicen por qué lo que queda no se mueve." : "")
                : $"Se escribirían {emiten} póliza(s) de diario con fecha de hoy, por "
                  + $"{planes.Where(p => p.Emite).Sum(p => p.Total).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}. "
                  + "Nada se ha escrito todavía: «Reclasificar cuentas de ejemplo…» las registra.";
            // BtnReclasificar_Click uses this result as its gate.
            return emiten > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmRevisionLibro] vista previa: " + ex.Message, ex);
            _grid.DataSource = null;
            _lblEstado.Text = "No se pudo armar la vista previa.\r\n" + ex.Message;
            // On failure nothing is reported as pending, so the write handler stops.
            return false;
        }
    }

    private void BtnReclasificar_Click(object? sender, EventArgs e)
    {
        // The permission is checked before the preview, so a user without it never reaches the
        // reason prompt.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "reclasificar lo asentado en las cuentas de ejemplo"))
            return;
        // The preview is recomputed right before writing. When nothing would be emitted, or the
        // preview fails, no reason is requested.
        if (!VistaPrevia()) return; // se ve lo que se va a escribir, no se adivina.
        // El motivo se pide antes de escribir: cancelar no deja rastro.
        var motivo = XtraInputBox.Show(
            "Las pólizas de la lista mueven lo asentado en las cuentas de ejemplo a las del catálogo, "
            + "con fecha de hoy. ¿Por qué se reclasifica? (queda en la bitácora)",
            "Reclasificar cuentas de ejemplo", "") ?? "";
        // A cancelled prompt (null becomes "") or a blank or whitespace reason ends here without
        // writing.
        if (motivo.Trim().Length == 0) return;
        try
        {
            // The service receives only the reason and works out again what to post. That is why a
            // zero count is read as someone else having done it first.
            var (polizas, importe, quedaron) = RevisionLibroService.Reclasificar(motivo);
            // Refreshes the findings grid; the status text it sets is replaced right after by the
            // result of the write.
            Revisar();
            _lblEstado.Text = polizas == 0
                ? "No había nada que reclasificar (otra persona pudo haberlo hecho)."
                : $"Se registraron {polizas} póliza(s) por "
                  + $"{importe.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}."
                  + (quedaron.Count > 0 ? " Se quedan: " + string.Join("; ", quedaron) : "");
        }
        catch (Exception ex)
        {
            // This path does not call Revisar, so the grid keeps showing the preview.
            ErroresUi.Mostrar(this, "FrmRevisionLibro.Reclasificar",
                "No se reclasificó nada: la operación se revirtió completa.", ex);
        }
    }

    // ---- Pagos que la importación del XML no registró -----------------------

    private void BtnPagosVistaPrevia_Click(object? sender, EventArgs e) => VistaPreviaPagos();

    /// <summary>Lo que se registraría, compra por compra: las compras que la importación del XML dejó
    /// sin pago. Devuelve si hay algo que registrar.</summary>
    private bool VistaPreviaPagos()
    {
        try
        {
            // The plan brings one row per purchase, a prepared summary text and the count of rows
            // that would be repaired.
            var plan = PagoFaltanteCfdiService.Previsualizar();
            var tabla = new DataTable();
            tabla.Columns.Add("Compra", typeof(string));
            tabla.Columns.Add("Fecha", typeof(DateTime));
            // Número, no texto: se acumula en el pie.
            tabla.Columns.Add("Total", typeof(decimal));
            tabla.Columns.Add("Se registra", typeof(string));
            // Cantidad, fecha y motivo en columnas APARTE: el total no se vuelve a sacar de un texto.
            tabla.Columns.Add("Pago", typeof(decimal));
            tabla.Columns.Add("Fecha del pago", typeof(DateTime));
            tabla.Columns.Add("Motivo", typeof(string));
            // Missing payment amount or date is stored as DBNull, because typed DataTable columns
            // take DBNull for an empty value. Rows that are not repaired show "No".
            foreach (var r in plan.Renglones)
                tabla.Rows.Add(r.Folio, r.Fecha, r.Total, r.Repara ? "Sí" : "No",
                    (object?)r.MontoPago ?? DBNull.Value,
                    (object?)r.FechaPago ?? DBNull.Value, r.Motivo);
            _grid.DataSource = tabla;
            _lblEstado.Text = plan.Resumen
                + (plan.Reparables > 0
                    ? " Nada se ha escrito todavía: «Registrar los pagos que faltan…» los registra."
                    : "");
            // BtnPagosRegistrar_Click uses this result as its gate.
            return plan.Reparables > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmRevisionLibro] vista previa de pagos: " + ex.Message, ex);
            _grid.DataSource = null;
            // The message warns that a failed preview does not mean no payment is missing.
            _lblEstado.Text = "No se pudo armar la vista previa de los pagos (no quiere decir que no falte ninguno).\r\n"
                              + ex.Message;
            return false;
        }
    }

    private void BtnPagosRegistrar_Click(object? sender, EventArgs e)
    {
        // This write needs a payables permission, not the accounting capture one used for
        // reclassification.
        if (!RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO",
                "registrar los pagos que la importación del XML no registró"))
            return;
        // Shows the up-to-date list before asking for a reason; stops if nothing would be repaired
        // or the preview failed.
        if (!VistaPreviaPagos()) return; // lo que se va a escribir, a la vista antes de pedir motivo.
        // Motivo antes de registrar: cancelar no deja rastro. Va a la bitácora y a cada pago.
        var motivo = XtraInputBox.Show(
            "Se registraría el pago de contado de las compras marcadas «Sí», con la fecha de cada compra. "
            + "No mueve el saldo de ningún proveedor. ¿Por qué se registran? "
            + "(queda en la bitácora y en cada pago)",
            "Registrar los pagos que faltan", "") ?? "";
        // Cancelling or leaving the reason blank writes nothing.
        if (motivo.Trim().Length == 0) return;
        try
        {
            // Returns how many payments were written, their total, and the dates used to name the
            // periods that must be posted again.
            var (polizas, importe, fechas) = PagoFaltanteCfdiService.Registrar(motivo);
            Revisar();
            // Each returned date is printed as two-digit month and four-digit year, joined with
            // commas, to tell the user which periods to post again.
            _lblEstado.Text = polizas == 0
                ? "No había pagos que registrar (otra persona pudo haberlo hecho)."
                : $"Se registraron {polizas} pago(s) por {importe.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}. "
                  + "Ahora vuelva a correr la contabilización de "
                  + string.Join(", ", fechas.Select(m => m.ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)))
                  + " (Contabilización automática o Pólizas de compras y pagos): "
                  + "ahí sale la póliza de cada pago.";
        }
        catch (Exception ex)
        {
            // As with reclassification, the grid keeps the preview after a failure.
            ErroresUi.Mostrar(this, "FrmRevisionLibro.RegistrarPagos",
                "No se registró ningún pago: la operación se revirtió completa.", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // components is disposed only when it was created.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the footer and the band. WinForms docks the last-added controls
    /// first, so the band and the bottom panel take their space and the Fill grid gets the rest.
    /// The view is read-only and shows its footer, where the numeric columns are totalled.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new BandaContable();
        _btnConsultar = new SimpleButton();
        _btnVistaPrevia = new SimpleButton();
        _btnReclasificar = new SimpleButton();
        _btnPagosVistaPrevia = new SimpleButton();
        _btnPagosRegistrar = new SimpleButton();
        _grid = new GridControl();
        _vista = new GridView();
        _pie = new PanelControl();
        _lblEstado = new LabelControl();
        _banda.SuspendLayout();
        _pie.SuspendLayout();
        SuspendLayout();

        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new System.Drawing.Size(100, 26);
        _btnConsultar.TabIndex = 0;
        _btnConsultar.Text = "Revisar";
        _btnConsultar.Click += BtnConsultar_Click;

        _btnVistaPrevia.Name = "_btnVistaPrevia";
        _btnVistaPrevia.Size = new System.Drawing.Size(210, 26);
        _btnVistaPrevia.TabIndex = 1;
        _btnVistaPrevia.Text = "Vista previa de la reclasificación";
        _btnVistaPrevia.Click += BtnVistaPrevia_Click;

        _btnReclasificar.Name = "_btnReclasificar";
        _btnReclasificar.Size = new System.Drawing.Size(220, 26);
        _btnReclasificar.TabIndex = 2;
        _btnReclasificar.Text = "Reclasificar cuentas de ejemplo…";
        _btnReclasificar.Click += BtnReclasificar_Click;

        _btnPagosVistaPrevia.Name = "_btnPagosVistaPrevia";
        _btnPagosVistaPrevia.Size = new System.Drawing.Size(230, 26);
        _btnPagosVistaPrevia.TabIndex = 3;
        _btnPagosVistaPrevia.Text = "Vista previa de los pagos que faltan";
        _btnPagosVistaPrevia.Click += BtnPagosVistaPrevia_Click;

        _btnPagosRegistrar.Name = "_btnPagosRegistrar";
        _btnPagosRegistrar.Size = new System.Drawing.Size(220, 26);
        _btnPagosRegistrar.TabIndex = 4;
        _btnPagosRegistrar.Text = "Registrar los pagos que faltan…";
        _btnPagosRegistrar.Click += BtnPagosRegistrar_Click;

        _banda.Controls.Add(_btnConsultar);
        _banda.Controls.Add(_btnVistaPrevia);
        _banda.Controls.Add(_btnReclasificar);
        _banda.Controls.Add(_btnPagosVistaPrevia);
        _banda.Controls.Add(_btnPagosRegistrar);
        _banda.Name = "_banda";
        _banda.TabIndex = 0;

        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });

        _vista.GridControl = _grid;
        _vista.Name = "_vista";
        _vista.OptionsBehavior.Editable = false;
        _vista.OptionsView.ShowGroupPanel = false;
        _vista.OptionsView.ShowFooter = true;

        _pie.Dock = DockStyle.Bottom;
        _pie.Name = "_pie";
        _pie.Size = new System.Drawing.Size(1000, 84);
        _pie.TabIndex = 2;
        _pie.Controls.Add(_lblEstado);

        _lblEstado.Dock = DockStyle.Fill;
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new Padding(8, 4, 8, 4);
        _lblEstado.Text = "";

        ClientSize = new System.Drawing.Size(1000, 520);
        Controls.Add(_grid);
        Controls.Add(_pie);
        Controls.Add(_banda);
        MinimumSize = new System.Drawing.Size(640, 400);
        Name = "FrmRevisionLibro";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Revisión de lo contabilizado con reglas anteriores";
        Load += FrmRevisionLibro_Load;
        _banda.ResumeLayout(false);
        _pie.ResumeLayout(false);
        ResumeLayout(false);
    }
}

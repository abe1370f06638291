/*
 * Lets the user pick a payroll period, loads that period's per-receipt summary without blocking
 * the screen, and lets them generate or view the period's accounting entries. The load handler
 * fills the period lookup once; Consultar reads the chosen IdPeriodo and runs
 * NominaReporteService.ResumenPorPeriodo on a worker task, then Pintar binds the rows to the grid
 * and writes the totals line. The _consultando flag is shared by Consultar and the period-change
 * handler so a query in progress is neither started twice nor wiped by a period change.
 * GenerarPoliza and VerPoliza call NominaContabilidadService directly on the UI thread, and each
 * reports failures through ErroresUi.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Consulta del período de nómina: un renglón por recibo del período, con percepciones,
    /// ISR, cuota obrera del IMSS y neto, más el total del período en pie de columna y el
    /// UUID del CFDI. Desde aquí también se genera y se consulta la póliza contable del período.
    /// </summary>
    public partial class FrmReporteNomina : XtraForm
    {
        /// <summary>
        /// Caption used by every message box the form shows.
        /// </summary>
        private const string Titulo = "Reportes de nómina";
        /// <summary>
        /// Restored on the button once a query ends, replacing the temporary "Consultando…" text.
        /// </summary>
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Same text the designer puts in lblResumen at startup, shown again whenever the previous
        /// result is discarded.
        /// </summary>
        private const string Instruccion = "Elija el período y presione Consultar.";

        /// <summary>
        /// True from just before the awaited query until its finally block; it blocks a second
        /// query and makes period changes leave the screen alone.
        /// </summary>
        private bool _consultando;

        public FrmReporteNomina()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it changes grid and lookup columns that
            // the designer creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Formato de moneda en cada columna de importe y en su totalizador del pie.
            foreach (GridColumn columna in new[]
            {
                colPercepciones, colIsr, colImss, colOtrasDeducciones, colNeto
            })
            {
                // The same mask is reused in the footer Sum item, so cells and column totals look
                // the same; the footer only appears because the designer turns ShowFooter on.
                columna.DisplayFormat.FormatType = FormatType.Numeric;
                columna.DisplayFormat.FormatString = "$#,##0.00";
                columna.Summary.Add(DevExpress.Data.SummaryItemType.Sum, columna.FieldName,
                    "{0:$#,##0.00}");
            }

            // Las fechas del período se ven como 'dd/MM/yyyy' en el desplegable.
            foreach (string campo in new[] { "FechaInicio", "FechaFin" })
            {
                // Lookup columns are found by field name, and the null check skips any name that
                // has no matching column.
                LookUpColumnInfo c = luPeriodo.Properties.Columns[campo];
                if (c != null)
                {
                    c.FormatType = FormatType.DateTime;
                    c.FormatString = "dd/MM/yyyy";
                }
            }

            TemaTouch.AccionPrincipal(btnConsultar);
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmReporteNomina_Load(object sender, EventArgs e)
        {
            try
            {
                // Los períodos se consultan una sola vez al abrir.
                luPeriodo.Properties.DataSource = NominaPeriodoService.ListarPeriodos();
            }
            catch (Exception ex)
            {
                // If loading fails, the lookup has no data source, so its placeholder text
                // explains the empty list. The folio returned by ErroresUi.Mostrar is repeated in
                // the label so the user can still quote it after the dialog closes.
                luPeriodo.Properties.NullText = "(no se pudieron consultar los períodos)";
                string folio = ErroresUi.Mostrar(this, "FrmReporteNomina.Load",
                    "No se pudo consultar la lista de períodos de nómina.", ex);
                lblResumen.Text = "No se pudo consultar la lista de períodos (folio "
                    + folio + "). Cierre y vuelva a abrir esta ventana.";
            }
        }

        /// <summary>
        /// Fires on every change to the selected period, including one made in code.
        /// </summary>
        private void luPeriodo_EditValueChanged(object sender, EventArgs e)
        {
            // Mientras corre una consulta, el cambio de período no toca la pantalla.
            if (_consultando)
                return;

            // Cambiar de período invalida el resultado anterior: el usuario debe volver a presionar
            // Consultar, así nunca ve datos de un período distinto al elegido arriba.
            grid.DataSource = null;
            lblResumen.Text = Instruccion;
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            Consultar();
        }

        private void btnCuentas_Click(object sender, EventArgs e)
        {
            // The accounts dialog is modal and is disposed as soon as it closes.
            using (FrmNominaCuentasPoliza ventana = new FrmNominaCuentasPoliza())
                ventana.ShowDialog(this);
        }

        private void btnGenerarPoliza_Click(object sender, EventArgs e)
        {
            GenerarPoliza();
        }

        private void btnVerPoliza_Click(object sender, EventArgs e)
        {
            VerPoliza();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// async void, so any exception must be handled here. The catch and finally blocks exist so
        /// that no error escapes and the controls are always unlocked.
        /// </summary>
        private async void Consultar()
        {
            // Guards against a second click or call while a query is still running.
            if (_consultando)
                return;

            // The lookup reports "nothing chosen" as either null or DBNull, so both are checked.
            if (luPeriodo.EditValue == null || luPeriodo.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija el período y vuelva a presionar Consultar.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // EditValue holds the IdPeriodo value member, not the displayed start date.
            int idPeriodo = Convert.ToInt32(luPeriodo.EditValue);

            // The flag is set before any control changes, so events raised by those changes
            // already see a query in progress.
            _consultando = true;
            btnConsultar.Enabled = false;
            // El período queda bloqueado mientras corre la consulta: cambiarlo a media consulta
            // dejaría en pantalla los datos de uno pero el resumen del otro.
            luPeriodo.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;

            try
            {
                // La consulta va fuera del hilo de la UI.
                List<NominaReporteService.RenglonResumen> renglones =
                    await Task.Run(() => NominaReporteService.ResumenPorPeriodo(idPeriodo));

                // El usuario pudo cerrar la ventana mientras se consultaba: no hay nada que pintar.
                if (IsDisposed)
                    return;

                // Reached only on the UI thread after the await, so Pintar can touch controls
                // directly.
                Pintar(renglones);
            }
            catch (Exception ex)
            {
                // A form closed during the query has disposed controls, so nothing is shown for
                // the error.
                if (IsDisposed)
                    return;

                // Clears rows left over from an earlier period so they are not mistaken for this
                // one.
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmReporteNomina.Consultar",
                    "No se pudo consultar el resumen de nómina del período.", ex,
                    "IdPeriodo=" + idPeriodo);
                lblResumen.Text = "No se pudo consultar (folio " + folio
                    + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // Reset even when the form is disposed, so the flag never stays stuck at true.
                _consultando = false;

                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                    luPeriodo.Enabled = true;
                }
            }
        }

        private void Pintar(List<NominaReporteService.RenglonResumen> renglones)
        {
            // Column names must match the FieldName of the grid columns. Renaming one here leaves
            // that column blank and its footer sum at zero.
            DataTable table = new DataTable();
            table.Columns.Add("Empleado", typeof(string));
            table.Columns.Add("Estado", typeof(string));
            table.Columns.Add("Percepciones", typeof(decimal));
            table.Columns.Add("ISR", typeof(decimal));
            table.Columns.Add("IMSS", typeof(decimal));
            table.Columns.Add("OtrasDeducciones", typeof(decimal));
            table.Columns.Add("Neto", typeof(decimal));
            table.Columns.Add("UUID", typeof(string));

            foreach (NominaReporteService.RenglonResumen r in renglones)
            {
                // Values go in the same order the columns were added. A missing UUID shows as an
                // empty cell.
                table.Rows.Add(
                    r.Empleado,
                    r.Estado,
                    r.TotalPercepciones,
                    r.IsrRetenido,
                    r.ImssCuotaObrera,
                    r.OtrasDeducciones,
                    r.Neto,
                    r.UUID ?? "");
            }

            // Bound before the empty check, so an empty period replaces the previous rows with an
            // empty grid.
            grid.DataSource = table;

            if (renglones.Count == 0)
            {
                lblResumen.Text = "No hay recibos en el período elegido.";
                return;
            }

            // Totales en aritmética decimal, así el importe del resumen coincide al centavo
            // con las filas del grid.
            decimal totalPercepciones = renglones.Sum(r => r.TotalPercepciones);
            decimal totalIsr = renglones.Sum(r => r.IsrRetenido);
            decimal totalImss = renglones.Sum(r => r.ImssCuotaObrera);
            decimal totalNeto = renglones.Sum(r => r.Neto);

            // Other deductions appear only in the grid footer, not in this line. The receipt count
            // uses "n0", so 1234 receipts show as "1,234" with the current culture's separator.
            lblResumen.Text = "Total percepciones: " + Pesos(totalPercepciones)
                + "   ·   ISR a enterar: " + Pesos(totalIsr)
                + "   ·   IMSS a enterar: " + Pesos(totalImss)
                + "   ·   Neto total: " + Pesos(totalNeto)
                + "   ·   Recibos: " + renglones.Count.ToString("n0");
        }

        /// <summary>
        /// Same mask as the grid columns. For example, 1234.5m becomes "$1,234.50", with separators
        /// taken from the current culture.
        /// </summary>
        private static string Pesos(decimal valor)
        {
            return valor.ToString("$#,##0.00");
        }

        // ----- contabilidad: póliza del período -----

        private void GenerarPoliza()
        {
            // Unlike Consultar, generating the entry runs synchronously, so the window stays busy
            // until the service returns.
            if (luPeriodo.EditValue == null || luPeriodo.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija un período.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            int idPeriodo = Convert.ToInt32(luPeriodo.EditValue);

            try
            {
                // The period id is passed both as a number and as its text form.
                NominaContabilidadService.ResultadoPolizas resultado =
                    NominaContabilidadService.RegistrarPolizas(idPeriodo,
                        idPeriodo.ToString());

                // With no IdPoliza, the receipts entry was not created and Motivo says why. The
                // employer entry may still have been saved, so its Id is reported to show the
                // partial result.
                if (!resultado.IdPoliza.HasValue)
                {
                    XtraMessageBox.Show(this,
                        "No se generó la póliza. " + resultado.Motivo
                        + (resultado.IdPolizaPatronal.HasValue
                            ? "\n\nLa póliza patronal sí quedó registrada (Id "
                              + resultado.IdPolizaPatronal + ")."
                            : ""),
                        Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // On success, the employer entry line appears only when that entry exists, and
                // Aviso is added only when it is non-empty.
                XtraMessageBox.Show(this,
                    "Póliza de los recibos: Id " + resultado.IdPoliza + "."
                    + (resultado.IdPolizaPatronal.HasValue
                        ? "\nPóliza de cuotas patronales, impuesto sobre nóminas y provisiones: Id " + resultado.IdPolizaPatronal + "."
                        : "")
                    + (resultado.Aviso.Length > 0 ? "\n\n" + resultado.Aviso : ""),
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The period id goes into the error record so the failing period can be traced.
                ErroresUi.Mostrar(this, "FrmReporteNomina.GenerarPoliza",
                    "No se pudo generar la póliza del período.", ex, "IdPeriodo=" + idPeriodo);
            }
        }

        private void VerPoliza()
        {
            // Uses the same period check as GenerarPoliza, because both actions depend only on the
            // selected period and not on a prior query.
            if (luPeriodo.EditValue == null || luPeriodo.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija un período.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            int idPeriodo = Convert.ToInt32(luPeriodo.EditValue);

            try
            {
                DataTable polizas = NominaContabilidadService.ObtenerPolizas(idPeriodo);
                // An empty result means the receipts entry was never generated. In that case the
                // employer entry is not looked up either.
                if (polizas.Rows.Count == 0)
                {
                    XtraMessageBox.Show(this, "Este período no tiene póliza generada todavía.",
                        Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // Only the first row returned is shown.
                DataRow poliza = polizas.Rows[0];
                int idPoliza = Convert.ToInt32(poliza["IdPoliza"]);
                // Estatus is read only when the service returns that column; a missing column or
                // null value becomes an empty string.
                string estatus = polizas.Columns.Contains("Estatus")
                    ? poliza["Estatus"]?.ToString() ?? "" : "";

                DataTable partidas = NominaContabilidadService.ObtenerPartidas(idPoliza);

                // Modal, so the employer entry window opens only after this one is closed.
                using (FrmNominaPolizaGenerada ventana =
                    new FrmNominaPolizaGenerada(idPoliza, estatus, partidas))
                    ventana.ShowDialog(this);

                // La póliza patronal es una póliza propia, con su propio Id: se consulta y se
                // muestra por separado.
                DataTable patronales = NominaContabilidadService.ObtenerPolizasPatronales(idPeriodo);
                // A period with no employer entry shows only the receipts window.
                if (patronales.Rows.Count > 0)
                {
                    DataRow patronal = patronales.Rows[0];
                    int idPatronal = Convert.ToInt32(patronal["IdPoliza"]);
                    string estatusPatronal = patronales.Columns.Contains("Estatus")
                        ? patronal["Estatus"]?.ToString() ?? "" : "";
                    // The employer window's second argument is a status prefix plus a fixed
                    // description. For a status "S" it reads "S · cuotas patronales, impuesto
                    // sobre nóminas y provisiones", and with no status just the description.
                    string tituloPatronal = (estatusPatronal.Length > 0
                        ? estatusPatronal + " · " : "")
                        + "cuotas patronales, impuesto sobre nóminas y provisiones";

                    using (FrmNominaPolizaGenerada ventana2 = new FrmNominaPolizaGenerada(
                        idPatronal, tituloPatronal,
                        NominaContabilidadService.ObtenerPartidas(idPatronal)))
                        ventana2.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteNomina.VerPoliza",
                    "No se pudo consultar la póliza del período.", ex, "IdPeriodo=" + idPeriodo);
            }
        }
    }
}

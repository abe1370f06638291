/*
 * Lists draft journal entries in a chosen date range and lets the user approve, discard or print
 * the focused one. Consultar loads the drafts from PolizaLibro into the upper grid and sums up in
 * the status label how many are out of balance or have fewer than two lines. Focusing a row fills
 * the lower grid with that draft's lines. Approve and discard each check a permission, then read
 * the focused IdPoliza and Folio, then rerun Consultar after success so the list shows the change.
 * The status label carries most outcomes, errors included.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Documentos preliminares (pólizas en borrador): lo que se capturó pero TODAVÍA NO está en los libros.
    ///
    /// ESTA PANTALLA NO CALCULA nada: muestra trabajo sin contabilizar. La balanza, los estados
    /// y la DIOT no incluyen un borrador hasta que se aprueba. Aprobarlo sí lo contabiliza: toma
    /// su número de póliza del Anexo 24 y ya no se puede editar ni borrar.
    /// </summary>
    public partial class FrmPolizasBorrador : XtraForm
    {
        /// <summary>
        /// InitializeComponent must run first because it creates the grid views that ConfigurarUi
        /// then adjusts.
        /// </summary>
        public FrmPolizasBorrador()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The document list and the line list get the same helper treatment so both grids
            // behave alike.
            GridViewHelper.AplicarTodasMejoras(_vista);
            GridViewHelper.AplicarTodasMejoras(_vistaDet);
        }

        private void FrmPolizasBorrador_Load(object sender, EventArgs e)
        {
            // When this returns true, Load stops before setting the default dates or the
            // explanatory text.
            if (ContabilidadAcceso.CerrarSiFranquicia(this))
                return;

            // The default range runs from the first of the current month through today; on day 17
            // of a month the query covers days 1 to 17.
            DateTime hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            _dtHasta.DateTime = hoy;
            _lblEstado.Text =
                "Un documento preliminar es una póliza capturada que TODAVÍA NO está en los libros: no " +
                "entra a la balanza, ni a los estados financieros, ni a la DIOT, ni al XML del Anexo 24. " +
                "Al APROBARLO entra, toma su número de póliza del Anexo 24 y ya no se puede editar ni " +
                "borrar (se corrige con un contra-asiento).\r\n" +
                "Elija el periodo y presione Consultar.";
        }

        // ─────────────────────────────────────────────────────────────
        // CONSULTA
        // ─────────────────────────────────────────────────────────────
        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void Consultar()
        {
            try
            {
                // Dropping the time part makes both the comparison and the query work on whole
                // days.
                DateTime desde = _dtDesde.DateTime.Date;
                DateTime hasta = _dtHasta.DateTime.Date;
                // An inverted range returns here without touching either grid, so earlier results
                // stay on screen.
                if (desde > hasta)
                {
                    _lblEstado.Text = "El «Desde» es posterior al «Hasta»: no hay periodo que consultar.";
                    return;
                }

                DataTable dt = PolizaLibro.ObtenerBorradores(desde, hasta);
                // The table is bound before the empty check, so an empty result still clears rows
                // from a previous query.
                _grid.DataSource = dt;

                if (dt.Rows.Count == 0)
                {
                    _lblEstado.Text =
                        $"No hay documentos preliminares entre el {desde:dd/MM/yyyy} y el {hasta:dd/MM/yyyy}. " +
                        "Se capturan desde «Captura de pólizas», guardando como borrador en vez de registrar.";
                    return;
                }

                // Lo que NO cuadra y lo que trae menos de dos renglones es exactamente lo que impide aprobar.
                int descuadradas = 0;
                int sinPartidas = 0;
                foreach (DataRow r in dt.Rows)
                {
                    // A null Descuadre counts as zero, and anything under one cent either way
                    // counts as balanced: -0.005 passes, while 0.02 or -0.01 adds to descuadradas.
                    decimal descuadre = r["Descuadre"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuadre"]);
                    // A draft with 0 or 1 lines adds to sinPartidas, and one draft can add to both
                    // counters.
                    int partidas = Convert.ToInt32(r["Partidas"]);
                    if (Math.Abs(descuadre) >= 0.01m) descuadradas++;
                    if (partidas < 2) sinPartidas++;
                }

                string resumen = $"{dt.Rows.Count} documento(s) preliminar(es).";
                if (descuadradas > 0)
                    resumen += $" {descuadradas} NO cuadra(n) y no se podrá(n) aprobar hasta corregirlos: " +
                               "un asiento descuadrado desbalancearía la balanza del mes.";
                if (sinPartidas > 0)
                    resumen += $" {sinPartidas} tiene(n) menos de dos renglones: un asiento de partida " +
                               "doble necesita de dónde sale y a dónde entra.";
                // The all-clear sentence appears only when neither counter found a problem.
                if (descuadradas == 0 && sinPartidas == 0)
                    resumen += " Todos cuadran. Seleccione uno y presione «Aprobar y contabilizar».";

                _lblEstado.Text = resumen;
            }
            catch (Exception ex)
            {
                // Both grids are emptied on failure so no stale draft stays selected for approval
                // or discard.
                AppLogger.Error("[FrmPolizasBorrador] consultar: " + ex.Message, ex);
                _grid.DataSource = null;
                _gridDet.DataSource = null;
                _lblEstado.Text = "No se pudieron leer los documentos preliminares.\r\n" + ex.Message;
            }
        }

        /// <summary>IdPoliza del borrador seleccionado, o null si no hay selección.</summary>
        private int? IdSeleccionado()
        {
            // A negative handle means no data row is focused, which covers an empty grid.
            int fila = _vista.FocusedRowHandle;
            if (fila < 0) return null;
            object v = _vista.GetRowCellValue(fila, "IdPoliza");
            // Both null and DBNull give null, so every caller treats a missing id as no selection.
            return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
        }

        private string FolioSeleccionado()
        {
            int fila = _vista.FocusedRowHandle;
            // Returns an empty string instead of null, so the dialog texts can concatenate it
            // directly.
            return fila < 0 ? "" : _vista.GetRowCellValue(fila, "Folio")?.ToString() ?? "";
        }

        // ─────────────────────────────────────────────────────────────
        // ACCIONES
        // ─────────────────────────────────────────────────────────────
        private void BtnAprobar_Click(object sender, EventArgs e)
        {
            // The permission check comes before anything is read from the grid or shown to the
            // user.
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_APROBAR_BORRADOR",
                "aprobar un documento preliminar, que es contabilizarlo"))
                return;

            int? id = IdSeleccionado();
            if (id == null)
            {
                _lblEstado.Text = "Seleccione el documento preliminar que quiere aprobar.";
                return;
            }
            string folio = FolioSeleccionado();

            // Any answer other than Yes cancels, and nothing is sent to PolizaLibro.
            if (XtraMessageBox.Show(
                    "¿Aprobar el documento preliminar «" + folio + "»?\n\n" +
                    "Al aprobarlo ENTRA a los libros: cuenta en la balanza, en el libro mayor, en los " +
                    "estados financieros, en la DIOT y en el XML del Anexo 24, y toma su número de " +
                    "póliza, que es el que identifica el asiento ante la autoridad.\n\n" +
                    "Después ya no se podrá editar ni borrar: se corregiría con un contra-asiento.",
                    "Aprobar y contabilizar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // On success Consultar reloads the list, and it rewrites the status label with its own
            // summary afterwards.
            if (PolizaLibro.AprobarBorrador(id.Value, out string msg))
            {
                _lblEstado.Text = "Aprobado: " + msg;
                Consultar();
            }
            else
            {
                // On failure the message is both shown in a dialog and left in the status label,
                // and the list is not reloaded.
                XtraMessageBox.Show(msg, "No se puede aprobar todavía",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lblEstado.Text = msg;
            }
        }

        private void BtnImprimir_Click(object sender, EventArgs e)
        {
            // Printing only needs a focused draft; no permission is checked here.
            int? id = IdSeleccionado();
            if (id == null)
            {
                _lblEstado.Text = "Seleccione el documento preliminar que quiere imprimir.";
                return;
            }
            // The printing routine takes an array of ids, so a single draft goes as a one-element
            // array.
            PolizaImpresionUi.Imprimir(this, new[] { id.Value }, $"Imprimir el documento preliminar #{id.Value}");
        }

        private void BtnDescartar_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_DESCARTAR_BORRADOR",
                "descartar un documento preliminar"))
                return;

            int? id = IdSeleccionado();
            if (id == null)
            {
                _lblEstado.Text = "Seleccione el documento preliminar que quiere descartar.";
                return;
            }
            string folio = FolioSeleccionado();

            // A null result from the input box becomes an empty string, so DescartarBorrador
            // always receives a string.
            string motivo = XtraInputBox.Show(
                "¿Por qué se descarta? El documento se borra de verdad —nunca estuvo en los libros, " +
                "así que no deja hueco ni mueve un saldo—, y este motivo es lo ÚNICO que va a quedar " +
                "de él.",
                "Descartar «" + folio + "»", "") ?? "";

            // Same pattern as approval: reload after success, dialog plus status text after
            // failure.
            if (PolizaLibro.DescartarBorrador(id.Value, motivo, out string msg))
            {
                _lblEstado.Text = "Descartado: " + msg;
                Consultar();
            }
            else
            {
                XtraMessageBox.Show(msg, "No se descartó",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lblEstado.Text = msg;
            }
        }

        private void Vista_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // The line grid follows the focused draft, and losing focus clears it.
            int? id = IdSeleccionado();
            if (id == null)
            {
                _gridDet.DataSource = null;
                return;
            }
            try
            {
                // A read error empties the line grid and explains the problem in the status label
                // instead of leaving the previous draft's lines on screen.
                _gridDet.DataSource = PolizaLibro.ObtenerPartidas(id.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmPolizasBorrador] partidas: " + ex.Message, ex);
                _gridDet.DataSource = null;
                _lblEstado.Text = "No se pudieron leer los renglones de este documento.\r\n" + ex.Message;
            }
        }
    }
}

/*
 * Finds payment complements that are already stamped but whose payment never reached the
 * customer's balance, shows them in a grid with checkboxes, and posts the missing payments for the
 * rows the user checks. Buscar gets the list from ComplementoAbonoReparador, keeps it in
 * _pendientes and copies it into the bound table _dt. Aplicar reads the checkboxes back from _dt
 * and matches each checked IdPagoCFDI to its entry in _pendientes, so a search must run before
 * anything can be applied. After posting, Aplicar calls Buscar again, which rebuilds the grid, the
 * list and the summary together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cobranza;
using IxriZo.Diagnostico;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Lista —y, sí los arregla— los complementos YA TIMBRADOS cuyo pago
    /// nunca se abonó al saldo del cliente.
    ///
    /// Se puede abonar con total seguridad porque el UUID del CFDI sigue
    /// siendo exactamente el mismo: no se vuelve a emitir, no se cancela ni
    /// se recompone nada.
    /// </summary>
    internal sealed partial class FrmAbonosFaltantesComplemento : XtraForm
    {
        /// <summary>
        /// One table instance, bound once to the grid; each search clears and refills its rows and
        /// keeps its columns.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        /// <summary>
        /// Last search result; Aplicar takes amounts and the SePuedeAplicar flag from here, not
        /// from the grid cells, so the checkbox is the only value the user's edits contribute.
        /// </summary>
        private List<ComplementoAbonoReparador.ComplementoSinAbono> _pendientes = new List<ComplementoAbonoReparador.ComplementoSinAbono>();

        public FrmAbonosFaltantesComplemento()
        {
            // Controls must exist before ConfigurarUi anchors them and ArmarTabla binds the table
            // to _grid.
            InitializeComponent();
            ConfigurarUi();
            ArmarTabla();
        }

        private void ConfigurarUi()
        {
            // Anchoring left and right makes both labels widen with the form instead of keeping
            // their designer width.
            lblExplicacion.Anchor = _lblResumen.Anchor =
                System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        }

        private void BtnBuscar_Click(object sender, EventArgs e) => Buscar();
        private void BtnAplicar_Click(object sender, EventArgs e) => Aplicar();
        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        private void ArmarTabla()
        {
            // A boolean column shows as a checkbox, and it is the only column AjustarColumna makes
            // editable.
            _dt.Columns.Add("Aplicar", typeof(bool));
            _dt.Columns.Add("IdPagoCFDI", typeof(int));
            _dt.Columns.Add("Comprobante", typeof(string));
            _dt.Columns.Add("Fecha", typeof(DateTime));
            _dt.Columns.Add("Cliente", typeof(string));
            _dt.Columns.Add("Facturas", typeof(int));
            _dt.Columns.Add("Monto", typeof(decimal));
            _dt.Columns.Add("UUID", typeof(string));
            _dt.Columns.Add("NoSePuede", typeof(string));

            _grid.DataSource = _dt;
        }

        private void Buscar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                // If Diagnosticar throws, the earlier list and rows are left untouched, because
                // the assignment and the clear never run.
                _pendientes = ComplementoAbonoReparador.Diagnosticar();
                _dt.Rows.Clear();

                foreach (ComplementoAbonoReparador.ComplementoSinAbono p in _pendientes)
                {
                    DataRow r = _dt.NewRow();
                    // Rows start checked only when they can be applied; the user may still check a
                    // blocked row, and Aplicar filters it out again.
                    r["Aplicar"] = p.SePuedeAplicar;
                    r["IdPagoCFDI"] = p.IdPagoCFDI;
                    r["Comprobante"] = p.Comprobante;
                    // When FechaPago boxes to null, DBNull is stored, since a DataRow cell cannot
                    // hold null.
                    r["Fecha"] = (object)p.FechaPago ?? DBNull.Value;
                    // Example: with a blank name and IdCliente 42 the cell shows "(cliente 42)".
                    r["Cliente"] = string.IsNullOrWhiteSpace(p.Cliente) ? "(cliente " + p.IdCliente + ")" : p.Cliente;
                    // Shows at least 1, so a count of 0 is displayed as 1.
                    r["Facturas"] = Math.Max(1, p.Facturas);
                    r["Monto"] = p.Monto;
                    r["UUID"] = p.Uuid;
                    r["NoSePuede"] = p.NoSePuede;
                    _dt.Rows.Add(r);
                }
                // Runs on every search; it only sets captions, widths and formats, so repeating it
                // is harmless.
                ConfigurarColumnas();

                // Example: 3 pending, 2 of them allowed at 1000 and 500.50, give seguros 2,
                // bloqueados 1 and importe 1500.50.
                int seguros = _pendientes.Where(p => p.SePuedeAplicar).Count();
                int bloqueados = _pendientes.Count - seguros;
                decimal importe = _pendientes.Where(p => p.SePuedeAplicar).Sum(p => p.Monto);

                _btnAplicar.Enabled = seguros > 0;

                // Unstamped complements are counted here only to add a warning to the summary
                // text; they never enter the grid.
                var fueraDeAlcance = ComplementoAbonoReparador.ContarFueraDeAlcance();
                string avisoTimbradoFallido = fueraDeAlcance.SinTimbrar > 0
                    ? "  ATENCIÓN: hay " + fueraDeAlcance.SinTimbrar + " complemento(s) SIN TIMBRAR por "
                      + fueraDeAlcance.ImporteSinTimbrar.ToString("N2") + " "
                      + "que no aparecen aquí: mientras no se timbren NO abonan al cliente ni entran a la caja. "
                      + "Revise por qué falló el timbrado."
                    : string.Empty;

                // N2 formats with the current culture's separators and two decimals.
                _lblResumen.Text = (_pendientes.Count == 0
                    ? "No hay complementos timbrados sin abono."
                    : seguros + " complemento(s) por " + importe.ToString("N2") + " se pueden abonar"
                        + (bloqueados > 0 ? "; otros " + bloqueados + " NO — vea la última columna." : "."))
                        + avisoTimbradoFallido;
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmAbonosFaltantesComplemento.Buscar", ex, null);
                XtraMessageBox.Show("No se pudo revisar los complementos:\n" + ex.Message, "Complementos",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void ConfigurarColumnas()
        {
            // With no generated columns there is nothing to adjust yet.
            if (_view.Columns.Count == 0) return;

            AjustarColumna("Aplicar", "Aplicar", 60, null, editable: true);
            AjustarColumna("IdPagoCFDI", "Id", 50);
            AjustarColumna("Comprobante", "Complemento", 110);
            AjustarColumna("Fecha", "Fecha del pago", 130, "dd/MM/yyyy HH:mm");
            AjustarColumna("Cliente", "Cliente", 280);
            AjustarColumna("Facturas", "Facturas", 70);
            AjustarColumna("Monto", "Importe", 100, "n2");
            AjustarColumna("UUID", "UUID", 220);
            AjustarColumna("NoSePuede", "Lo que NO se puede, y por qué", 300);
        }

        private void Aplicar()
        {
            // Commits a checkbox edit still open in the cell; without this, the last click might
            // not be in _dt when the rows are read.
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            var aAbonar = new List<ComplementoAbonoReparador.ComplementoSinAbono>();
            foreach (DataRow r in _dt.Rows)
            {
                // A null cell counts as unchecked.
                if (r["Aplicar"] == DBNull.Value || !Convert.ToBoolean(r["Aplicar"])) continue;
                int id = Convert.ToInt32(r["IdPagoCFDI"]);
                // Looks up by IdPagoCFDI; if an id appeared twice, the first entry would be taken.
                var f = _pendientes.FirstOrDefault(p => p.IdPagoCFDI == id);
                if (f != null && f.SePuedeAplicar) aAbonar.Add(f);
            }

            if (aAbonar.Count == 0)
            {
                // Distinguishes "checked only blocked rows" from "checked nothing" so the warning
                // can explain which case applies.
                bool haySinCliente = _dt.Rows.Cast<DataRow>().Any(r =>
                    r["Aplicar"] != DBNull.Value && Convert.ToBoolean(r["Aplicar"]) &&
                    _pendientes.Any(p => p.IdPagoCFDI == Convert.ToInt32(r["IdPagoCFDI"]) && !p.SePuedeAplicar));

                XtraMessageBox.Show(
                    haySinCliente
                        ? "Los complementos marcados NO se pueden abonar: su factura no tiene CLIENTE capturado, "
                          + "así que el abono no se puede atribuir a nadie.\n\n"
                          + "Eso se corrige en la FACTURA —no aquí—: elegir el cliente desde esta pantalla sería "
                          + "cargarle el pago a alguien que el CFDI no nombra. Capture el cliente en la factura "
                          + "y vuelva a buscar."
                        : "Marque al menos un complemento.",
                    "Complementos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            decimal importe = aAbonar.Sum(s => s.Monto);
            var resp = XtraMessageBox.Show(
                "Se registrará el abono de " + aAbonar.Count + " complemento(s) por " + importe.ToString("N2")
                + " en el estado de cuenta de sus clientes.\n\n"
                + "Los saldos de esos clientes BAJARÁN por ese importe. No se emite ni se cancela ningún CFDI.\n\n"
                + "¿Continuar?",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes leaves everything unchanged.
            if (resp != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // Disabled during the run so a second click cannot resubmit the same list.
                _btnAplicar.Enabled = false;

                var res = ComplementoAbonoReparador.Reparar(aAbonar);

                // Example: 25 messages show the first 20 lines followed by "… y 5 más (ver
                // bitácora).".
                string detalle = res.Mensajes.Count > 0
                    ? "\n\n" + string.Join("\n", res.Mensajes.Take(20))
                      + (res.Mensajes.Count > 20 ? "\n… y " + (res.Mensajes.Count - 20) + " más (ver bitácora)." : string.Empty)
                    : string.Empty;

                XtraMessageBox.Show(
                    "Abonos registrados: " + res.Reparados + " por " + res.TotalAbonado.ToString("N2") + "."
                        + (res.Fallidos > 0 ? "\nNo se pudieron abonar: " + res.Fallidos + "." : string.Empty) + detalle,
                    "Complementos", MessageBoxButtons.OK,
                    res.Fallidos > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

                // Reloads from ComplementoAbonoReparador so the grid and _pendientes match the
                // state after the repair.
                Buscar();
            }
            catch (Exception ex)
            {
                // The error is logged and shown; the list is not reloaded on this path.
                ErroresUi.Registrar("FrmAbonosFaltantesComplemento.Aplicar", ex, null);
                XtraMessageBox.Show("Falló la aplicación de abonos:\n" + ex.Message, "Complementos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                // Runs after the Buscar call inside try, so this row-count rule decides the final
                // button state, on success and on error alike.
                _btnAplicar.Enabled = _dt.Rows.Count > 0;
            }
        }

        private void AjustarColumna(string campo, string titulo, int ancho, string formato = null, bool editable = false)
        {
            // A field missing from the view is skipped without error.
            GridColumn c = _view.Columns.ColumnByFieldName(campo);
            if (c == null) return;
            c.Caption = titulo;
            c.Width = ancho;
            c.OptionsColumn.AllowEdit = editable;
            // The format is applied only when one is given; otherwise the column keeps its default
            // display.
            if (formato != null) { c.DisplayFormat.FormatType = FormatType.Custom; c.DisplayFormat.FormatString = formato; }
        }
    }
}

/*
 * Loads the per-person breakdown of the current cash cut from DesgloseRepartidorService. It turns
 * the result into a table, with one total row per person followed by one indented row per payment
 * form, and shows it in a read-only grid with an explanatory footer. Focusing a row maps it back
 * through the hidden "_ix" column to a person in the last result, and that choice enables or
 * disables the delivery button. Registering a delivery posts one "Incremento" cash movement per
 * form that still has money to hand over, then re-queries so the grid shows the new amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Pedidos;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Cajas
{
    /// <summary>
    /// La cuenta por persona del corte: de cada repartidor, qué entrega, en qué se le pagaron los
    /// clientes y qué le entregan en ese momento. Aquí hay una columna por cada forma de pago
    /// aunque no tenga movimiento.
    /// </summary>
    public sealed class FrmDesgloseRepartidorCorte : XtraForm
    {
        private System.ComponentModel.IContainer? components = null;
        private DevExpress.XtraGrid.GridControl _grid = null!;
        private GridView _vista = null!;
        private LabelControl _lblPie = null!;
        private SimpleButton _btnEntrega = null!;
        private PanelControl pie = null!;

        /// <summary>
        /// Person behind the focused row, cleared and recomputed by SeguirRenglon on each focus
        /// change; RegistrarEntrega works only from this value.
        /// </summary>
        private DesgloseRepartidorCalculo.RenglonRepartidor? _seleccionado;
        /// <summary>
        /// Last result read from the service; the "_ix" values in the grid are indexes into its
        /// Renglones list, so it must always match the grid's current data source.
        /// </summary>
        private DesgloseRepartidorCalculo.Resultado? _ultimo;

        public FrmDesgloseRepartidorCorte()
        {
            // InitializeComponent creates the controls that ConfigurarUi subscribes to, so it has
            // to run first.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _btnEntrega.Click += (_, _) => RegistrarEntrega();
            _vista.FocusedRowChanged += (_, _) => SeguirRenglon();
            GridViewHelper.AplicarTodasMejoras(_vista);

            // The first query waits for Load; RegistrarEntrega calls Consultar again after every
            // attempt.
            Load += (_, _) => Consultar();
        }

        private void Consultar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                int idTienda = CajaService.TiendaActual;
                int? idCaja = CajaService.CajaActual;
                int? idCorte = CajaService.ObtenerIdCorteCajaActual(idTienda, idCaja);
                DateTime? inicio = CajaService.ObtenerFechaHoraInicioOperacion(idTienda, idCaja);

                var r = DesgloseRepartidorService.Obtener(idTienda, idCaja, idCorte, inicio, null);
                // Stored before the grid is rebound, so that the SeguirRenglon call below resolves
                // indexes against this result and not the previous one.
                _ultimo = r;

                _grid.DataSource = ATabla(r);

                // The grid builds its columns from the table, so the index column is hidden again
                // after every bind.
                if (_vista.Columns["_ix"] is { } cIx)
                    cIx.Visible = false;

                _vista.BestFitColumns();
                // Refreshes the selection and the button state against the new data even if no
                // focus-change event fires.
                SeguirRenglon();

                // Warnings go on a new line at the end of either footer text; with no warnings
                // nothing is added.
                string tail = r.Avisos.Count == 0
                    ? string.Empty
                    : "\r\nAVISOS: " + string.Join("  •  ", r.Avisos);

                // Terms that are zero are left out of the formula. For example, cobrado 500, fondo
                // 200, entregado 300, devuelto 0 and cambio 50 read as "(cobrado $500.00 + fondo
                // $200.00 − entregado $300.00 − cambio $50.00)", with the currency format taken
                // from the current culture. The street-cash and cobranza sentences appear only
                // when those totals are positive or non-zero.
                _lblPie.Text = r.HayQueImprimir
                    ? $"A RECOGER entre todos: {r.TotalDebeEntregar:C2}   " +
                      (r.TotalEfectivoEnCalle > 0m
                          ? $"| EFECTIVO QUE NO ESTÁ EN EL CAJÓN: {r.TotalEfectivoEnCalle:C2} " +
                            "(cobrado en la calle y sin entregar — el arqueo saldrá corto por esa cifra hasta que se registre la entrega).   "
                          : string.Empty) +
                      $"(cobrado {r.TotalCobrado:C2} + fondo {r.TotalRetiros:C2} − entregado {r.TotalIncrementos:C2}" +
                      (r.TotalDevuelto != 0m ? $" − devuelto {r.TotalDevuelto:C2}" : string.Empty) +
                      (r.TotalCambio != 0m ? $" − cambio {r.TotalCambio:C2}" : string.Empty) +
                      ").  " +
                      (r.TotalCobranza != 0m
                          ? $"Cobranza del corte: {r.TotalCobranza:C2} — dinero que un cliente pagó de su deuda; " +
                            "NO se le pide a nadie aquí porque su incremento ya subió el efectivo esperado.  "
                          : string.Empty) +
                      "Todo esto YA está contado en el desglose por forma del corte: aquí solo se dice de quién es cada peso, " +
                      "no se vuelve a sumar. «Sin cobrar» es lo levantado y no pagado — se enseña y NO suma." +
                      tail
                    : "No hay movimientos ni cobros por persona en este corte. " +
                      "Si esperaba verlos, revise que la caja tenga encendida la casilla de reparto en " +
                      CasillaRepartoCaja.RutaConCasilla + "." +
                      tail;
            }
            catch (Exception ex)
            {
                // The error is logged and its message replaces the footer text; the finally block
                // still restores the cursor.
                ErroresUi.Registrar(nameof(FrmDesgloseRepartidorCorte) + "." + nameof(Consultar), ex);
                _lblPie.Text = "No se pudo leer el desglose: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void SeguirRenglon()
        {
            // Cleared first so that any early return or exception leaves nothing selected and the
            // button disabled.
            _seleccionado = null;
            try
            {
                if (_ultimo == null) return;
                object? ix = _vista.GetFocusedRowCellValue("_ix");
                // Null when no row has focus, for example when the grid is empty.
                if (ix == null || ix == DBNull.Value) return;

                int i = Convert.ToInt32(ix);
                // An index outside the current result's range leaves nothing selected instead of
                // throwing.
                if (i >= 0 && i < _ultimo.Renglones.Count) _seleccionado = _ultimo.Renglones[i];
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level; the selection stays null.
                AppLogger.Debug("[" + nameof(FrmDesgloseRepartidorCorte) + "] " + ex.Message);
            }
            finally
            {
                // Enabled only for a real person who owes a positive amount. The counter row and a
                // person whose DebeEntregar is 0 keep the button disabled.
                _btnEntrega.Enabled = _seleccionado != null && !_seleccionado.EsSinRepartidor
                    && _seleccionado.DebeEntregar > 0m;
            }
        }

        /// <summary>
        /// Asienta el INCREMENTO por lo que esta persona está entregando, a su nombre y en la forma de
        /// pago que entregó — el mismo movimiento que se registra desde Movimientos de caja, solo que
        /// leyendo directo lo que debe entregar.
        /// </summary>
        private void RegistrarEntrega()
        {
            // The guard is repeated here because this method works only from _seleccionado,
            // whatever state the button is in.
            if (_seleccionado == null || _seleccionado.EsSinRepartidor)
            {
                XtraMessageBox.Show(
                    "Elija primero el renglón de la PERSONA que está entregando.\n\n" +
                    "El renglón «(mostrador / sin repartidor)» no entrega nada: ese dinero ya está en el cajón.",
                    "Registrar entrega", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only forms with a positive amount are posted; forms at zero or below get no
            // movement.
            var aEntregar = _seleccionado.Formas.Where(f => f.DebeEntregar > 0m).ToList();
            if (aEntregar.Count == 0)
            {
                XtraMessageBox.Show(_seleccionado.Nombre + " no tiene nada pendiente de entregar en este corte.",
                    "Registrar entrega", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The permission is checked only after the nothing-to-deliver cases, so those messages
            // appear without a permission prompt.
            if (!RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA", "Registrar el dinero que entrega el repartidor"))
                return;

            // Example: Efectivo 350 and Tarjeta 120 give a total of 470 and two detail lines in
            // the confirmation.
            decimal total = aEntregar.Sum(f => f.DebeEntregar);
            string detalle = string.Join("\n", aEntregar.Select(f => $"   · {f.FormaPago}: {f.DebeEntregar:C2}"));

            if (XtraMessageBox.Show(
                    $"Registrar la entrega de {_seleccionado.Nombre} por {total:C2}:\n\n{detalle}\n\n" +
                    "Se asienta un INCREMENTO por cada forma, a su nombre. Es un movimiento de caja normal: entra al corte y se puede consultar después.\n\n" +
                    "¿Continuar?",
                    "Registrar entrega", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int hechos = 0;
            var errores = new List<string>();
            var asentados = new List<string>();
            try
            {
                Cursor = Cursors.WaitCursor;
                foreach (var f in aEntregar)
                {
                    // Names are compared trimmed and case-insensitively, with a null catalogue
                    // name treated as empty. Exactly one match is required: zero or several
                    // matches record an error for that form, and the loop goes on with the other
                    // forms.
                    var coinciden = FormasPagoFlags.Catalogo()
                        .Where(x => string.Equals((x.Nombre ?? "").Trim(), f.FormaPago.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (coinciden.Count == 0)
                    {
                        errores.Add(f.FormaPago + ": no está en el catálogo de formas de pago");
                        continue;
                    }

                    if (coinciden.Count > 1)
                    {
                        errores.Add(
                            $"{f.FormaPago}: hay {coinciden.Count} formas de pago con ese nombre; " +
                            "renombre una en Catálogos → Formas de Pago y vuelva a registrar");
                        continue;
                    }

                    var flag = coinciden[0];

                    try
                    {
                        // Each form is posted as its own movement, with its amount, the person's
                        // name in the reason and their IdRepartidor. One failure does not stop the
                        // rest, so some forms can end up posted while others are not.
                        var r = CajaService.RegistrarMovimientoCaja(
                            tipoMovimiento: "Incremento",
                            monto: f.DebeEntregar,
                            motivo: "Entrega de " + _seleccionado.Nombre,
                            idFormaPago: flag.Id,
                            idRepartidor: _seleccionado.IdRepartidor);
                        hechos++;
                        // Each posted form is listed with its amount and the receipt folio built
                        // from the new movement id.
                        asentados.Add($"{f.FormaPago}: {f.DebeEntregar:C2} — {FrmMovimientoCaja.FolioComprobante(r.IdMovimiento)}");
                    }
                    catch (Exception ex)
                    {
                        string ticket = ErroresUi.Registrar(nameof(FrmDesgloseRepartidorCorte) + ".RegistrarEntrega", ex);
                        errores.Add(f.FormaPago + ": no se pudo registrar (incidente " + ticket + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-form try, such as reading the catalogue,
                // and records the incident id returned by ErroresUi.Registrar.
                string ticket = ErroresUi.Registrar(nameof(FrmDesgloseRepartidorCorte) + ".RegistrarEntrega", ex);
                errores.Add("no se pudo terminar (incidente " + ticket + ")");
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // If every form is posted the user sees an information box. If there are errors, a
            // warning lists what was posted and then what is still pending, or says nothing was
            // posted.
            string mensaje = asentados.Count == 0
                ? string.Empty
                : "Quedó registrado, con el folio de su movimiento de caja:\n\n   " + string.Join("\n   ", asentados);
            if (errores.Count > 0)
            {
                XtraMessageBox.Show(this,
                    (mensaje.Length > 0 ? mensaje + "\n\nPero quedó PENDIENTE:\n\n   " : "NO se asentó la entrega:\n\n   ")
                    + string.Join("\n   ", errores),
                    "Registrar entrega", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (mensaje.Length > 0)
            {
                XtraMessageBox.Show(this, "Entrega de " + _seleccionado.Nombre + ".\n\n" + mensaje,
                    "Registrar entrega", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Always re-queries, even after failures, so the amounts owed reflect whatever was
            // actually posted.
            Consultar();
        }

        /// <summary>
        /// On the person row, only the last columns are filled and the component columns are blank;
        /// on form rows it is the other way round. Zeros become DBNull so they show as empty cells.
        /// The counter row leaves "Debe entregar" blank. A person row and all of its form rows
        /// carry the same "_ix", so focusing any of them selects that person.
        /// </summary>
        private static DataTable ATabla(DesgloseRepartidorCalculo.Resultado r)
        {
            var t = new DataTable();
            t.Columns.Add("Repartidor", typeof(string));
            t.Columns.Add("Forma de pago", typeof(string));
            t.Columns.Add("Cobrado", typeof(decimal));
            t.Columns.Add("+ Fondo entregado", typeof(decimal));
            t.Columns.Add("- Ya entregó", typeof(decimal));
            t.Columns.Add("- Devolvió", typeof(decimal));
            t.Columns.Add("- Cambio", typeof(decimal));
            t.Columns.Add("Cobranza", typeof(decimal));
            t.Columns.Add("Fiado", typeof(decimal));
            t.Columns.Add("= Debe entregar", typeof(decimal));
            // Levantado y no pagado: se enseña pero NO suma en «Debe entregar».
            t.Columns.Add("Sin cobrar", typeof(decimal));
            t.Columns.Add("Pedidos", typeof(int));
            t.Columns.Add("Efectivo en la calle", typeof(decimal));
            // Helper column used to map a grid row back to a person; Consultar hides it after each
            // bind.
            t.Columns.Add("_ix", typeof(int));

            foreach (var p in r.Renglones)
            {
                // El total de la persona: las formas no se suman entre sí, así que las filas de forma van en blanco.
                t.Rows.Add(p.Nombre, "", DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,
                    p.EsSinRepartidor ? DBNull.Value : (object)p.DebeEntregar, p.ImporteSinCobrar == 0m ? DBNull.Value : (object)p.ImporteSinCobrar, p.PedidosCobrados == 0 ? DBNull.Value : (object)p.PedidosCobrados, p.EfectivoEnCalle == 0m ? DBNull.Value : (object)p.EfectivoEnCalle,
                    r.Renglones.IndexOf(p));
                foreach (var f in p.Formas)
                {
                    t.Rows.Add("    " + p.Nombre, f.FormaPago,
                        f.Cobrado == 0m ? DBNull.Value : (object)f.Cobrado,
                        f.Retiros == 0m ? DBNull.Value : (object)f.Retiros,
                        f.Incrementos == 0m ? DBNull.Value : (object)f.Incrementos,
                        f.Devuelto == 0m ? DBNull.Value : (object)f.Devuelto,
                        f.Cambio == 0m ? DBNull.Value : (object)f.Cambio,
                        f.Cobranza == 0m ? DBNull.Value : (object)f.Cobranza,
                        f.Credito == 0m ? DBNull.Value : (object)f.Credito,
                        DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,
                        r.Renglones.IndexOf(p));
                }
            }

            return t;
        }

        // =====================================================================
        //  Diseño
        // =====================================================================

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose and one exists; base
            // cleanup always runs.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added before the footer panel, so the panel takes the bottom edge first and
        /// the grid fills the space that remains.
        /// </summary>
        private void InitializeComponent()
        {
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblPie = new DevExpress.XtraEditors.LabelControl();
            _btnEntrega = new DevExpress.XtraEditors.SimpleButton();

            Text = "Corte — cuenta por persona";
            ClientSize = new Size(900, 420);
            StartPosition = FormStartPosition.CenterParent;

            pie = new DevExpress.XtraEditors.PanelControl { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(8) };

            _btnEntrega.Text = "Registrar entrega…";
            _btnEntrega.Dock = DockStyle.Right;
            _btnEntrega.Width = 160;
            _btnEntrega.ToolTip =
                "Asienta el INCREMENTO por lo que esta persona está entregando, con su forma de pago. " +
                "Es lo que le dice al corte que ese dinero ya volvió al cajón.";
            pie.Controls.Add(_btnEntrega);

            _lblPie.Dock = DockStyle.Fill;
            _lblPie.Appearance.ForeColor = Color.FromArgb(90, 90, 90);
            _lblPie.Appearance.Options.UseForeColor = true;
            _lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            pie.Controls.Add(_lblPie);

            _grid.MainView = _vista;
            _grid.Dock = DockStyle.Fill;
            _vista.GridControl = _grid;
            _vista.OptionsBehavior.Editable = false;

            Controls.Add(_grid);
            Controls.Add(pie);
        }
    }
}

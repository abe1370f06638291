/*
 * Runs the annual income-tax calculation of one legal entity for one fiscal year and keeps its
 * saved history. On Load the form probes the database schema and, only if it is usable, loads the
 * year's manual reconciliation items, the saved calculations and the annual RESICO rate table.
 * Calcular stores a prepared result in _calculo and Guardar persists that same object. Changes to
 * the entity or year reload everything, while the start month and the three captured amounts only
 * call Limpiar. Limpiar drops _calculo and disables Guardar, so no stale result can be saved. The
 * history buttons act only on the focused row whose Estatus is "Vigente".
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Nomina;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Cálculo anual del ISR (Libro IV de la LISR): calcula el ejercicio de la razón social,
    /// guarda el cálculo con su póliza preliminar, anota la presentación y lleva el
    /// coeficiente y la PTU a lo que sigue.
    /// </summary>
    public partial class FrmCalculoAnualIsr : XtraForm
    {
        /// <summary>
        /// Caption of every message box and input box here, also handed to
        /// SelectorRazonSocial.Permite.
        /// </summary>
        private const string Titulo = "Cálculo anual del ISR";

        /// <summary>
        /// Fixed culture for month names and for the "C0"/"C2" amounts, so the text does not follow
        /// the machine's culture.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// The last result of Preparar. It is null after Limpiar, and btnGuardar_Click saves only
        /// this object.
        /// </summary>
        private CalculoAnualPreparado _calculo;

        // la tabla editable del ejercicio
        private readonly BindingList<TramoEditable> _tramos = new();
        /// <summary>
        /// Fingerprint of _tramos taken right after loading. btnGuardarTabla_Click compares against
        /// it to tell whether the user edited the table.
        /// </summary>
        private string _tablaOriginal = "";
        /// <summary>
        /// Starts true so the EditValueChanged handlers ignore values set while the constructor and
        /// Load fill the editors. Load sets it to false just before the schema probe.
        /// </summary>
        private bool _cargando = true;

        public FrmCalculoAnualIsr()
        {
            InitializeComponent();
            TablaAcomodo.RodarEnVezDeEncimar(this);
            // Must run after InitializeComponent, because it fills cmbInicio and binds gridTabla,
            // which only exist from then on.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Twelve Spanish month names in calendar order, so index 0 is January and MesInicio is
            // SelectedIndex + 1. For example "Abril" is index 3, which gives month 4.
            for (int m = 1; m <= 12; m++)
                cmbInicio.Properties.Items.Add(Mayus(Mx.DateTimeFormat.GetMonthName(m)));
            // Fires Filtro_EditValueChanged, but _cargando is still true, so nothing is cleared.
            cmbInicio.SelectedIndex = 0;
            // The grid edits the BindingList directly. Rows typed in the new-item row become
            // TramoEditable objects with zero defaults until filled.
            gridTabla.DataSource = _tramos;
        }

        /// <summary>
        /// Uppercases only the first character, using es-MX rules. An empty string comes back
        /// unchanged, so s[0] is never read on it. For example "enero" becomes "Enero".
        /// </summary>
        private static string Mayus(string s) =>
            s.Length == 0 ? s : char.ToUpper(s[0], Mx) + s[1..];

        private void FrmCalculoAnualIsr_Load(object sender, System.EventArgs e)
        {
            foreach (var vista in new[] { viewCalculo, viewPartidas, viewHistorial, viewTabla })
                GridViewHelper.AplicarTodasMejoras(vista);
            // Set after the helper has run on all four views, so this is the setting that holds
            // for the RESICO table grid.
            viewTabla.OptionsBehavior.Editable = true;

            // Defaults to the year before the system clock's year, for example 2025 when Ahora is
            // in 2026. The spin editor's range is 2000 to 2100. No reload happens here because
            // _cargando is still true; CargarEjercicio runs at the end of Load.
            spnEjercicio.EditValue = (decimal)(HorarioSistema.Ahora().Year - 1);
            SelectorRazonSocial.Cargar(lkpRazon, flpRazon);
            // From here on, entity and year changes reload the data, and the other filters clear
            // the calculation.
            _cargando = false;

            try
            {
                // When the schema is not available, Load writes the reason in lblRegimen, disables
                // the action buttons and never calls CargarEjercicio.
                var sonda = CalculoAnualIsrService.SondearEsquema();
                if (!sonda.Disponible)
                {
                    // With no answer from the database, the error is logged, or a new
                    // InvalidOperationException when the probe carried none, and the user sees its
                    // folio. Any other state gets SondaEsquema.Texto with the migration hint as
                    // its text.
                    lblRegimen.Text = sonda.Estado == EstadoEsquema.SinRespuesta
                        ? "No se pudo leer la base (folio " + ErroresUi.Registrar(
                            "FrmCalculoAnualIsr.Load", sonda.Error ?? new System.InvalidOperationException(
                                "Sin respuesta de la base."), null) + "). Cierre la ventana y vuelva a intentarlo."
                        : SondaEsquema.Texto(sonda, "Esta base todavía no tiene el cálculo anual del ISR" +
                                                    " (falta la migración V697). Corra Verificar/Reparar tablas.");
                    // Guardar and the three history buttons are already disabled from the
                    // designer.
                    btnCalcular.Enabled = btnDatos.Enabled = btnAgregarPartida.Enabled =
                        btnBajaPartida.Enabled = false;
                    return;
                }
            }
            catch (System.Exception ex)
            {
                // A probe that throws is handled like one that got no answer: logged, folio shown,
                // buttons disabled.
                string folio = ErroresUi.Registrar("FrmCalculoAnualIsr.Load", ex, null);
                lblRegimen.Text = "No se pudo leer la base (folio " + folio +
                                  "). Cierre la ventana y vuelva a intentarlo.";
                btnCalcular.Enabled = btnDatos.Enabled = btnAgregarPartida.Enabled =
                    btnBajaPartida.Enabled = false;
                return;
            }

            // Reached only when the probe reports the schema as available.
            CargarEjercicio();
        }

        /// <summary>
        /// A null editor value reads as year 0. The editor holds whole numbers only (IsFloatValue
        /// is false).
        /// </summary>
        private int Ejercicio => System.Convert.ToInt32(spnEjercicio.EditValue ?? 0m);
        /// <summary>
        /// With nothing selected, SelectedIndex is −1, and Max(1, 0) gives January.
        /// </summary>
        private int MesInicio => System.Math.Max(1, cmbInicio.SelectedIndex + 1);

        // al cambiar cualquier filtro lo que estaba calculado ya no aplica
        private void Filtro_EditValueChanged(object sender, System.EventArgs e)
        {
            // Only clears the result. The start month and the captured amounts feed Preparar, not
            // the items, history or table that CargarEjercicio loads by entity and year.
            if (_cargando)
                return;
            Limpiar();
        }

        /// <summary>
        /// Entity and year key every grid on the form, so besides clearing, the stored data is read
        /// again.
        /// </summary>
        private void Ejercicio_EditValueChanged(object sender, System.EventArgs e)
        {
            if (_cargando)
                return;
            Limpiar();
            CargarEjercicio();
        }

        /// <summary>
        /// Resets only the calculation: the items grid, the history, the table and the table
        /// group's visibility stay as they are. The label goes back to the single space the
        /// designer gives it.
        /// </summary>
        private void Limpiar()
        {
            _calculo = null;
            gridCalculo.DataSource = null;
            lblAvisos.Text = " ";
            btnGuardar.Enabled = false;
            lblRegimen.Text = "Presione Calcular.";
        }

        /// <summary>
        /// La razón social del filtro o, si no se ha elegido, la principal;
        /// <b>null</b> si no hay ninguna.
        /// </summary>
        private int? RazonLeida()
        {
            // Resolves the entity silently, with no message box, and falls back to what
            // ResolverRazonSocial returns for a null choice. Only the id (Item1) is returned.
            int? elegida = SelectorRazonSocial.Leida(lkpRazon)
                ? SelectorRazonSocial.Elegida(lkpRazon) : null;
            return PagosProvisionalesService.ResolverRazonSocial(elegida).Item1;
        }

        /// <summary><b>null</b> si todavía no cargan o no hay ninguna.</summary>
        private (int Id, string Rfc, string Nombre)? Razon()
        {
            // Unlike RazonLeida, this is for user actions: it stops when Permite refuses and warns
            // when no entity exists at all.
            if (!SelectorRazonSocial.Permite(lkpRazon, this, Titulo))
                return null;

            var (id, rfc, nombre) = PagosProvisionalesService.ResolverRazonSocial(
                SelectorRazonSocial.Elegida(lkpRazon));
            if (id == null)
            {
                XtraMessageBox.Show(this, "No hay ninguna razón social dada de alta. Dé de alta" +
                    " la de la empresa en Contabilidad → Razones sociales.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            return (id.Value, rfc, nombre);
        }

        private void CargarEjercicio()
        {
            try
            {
                // Without an entity, both grids are emptied. The early return also skips the table
                // reload and the button refresh at the end of the method.
                if (RazonLeida() is not int idRazon)
                {
                    gridPartidas.DataSource = null;
                    gridHistorial.DataSource = null;
                    return;
                }

                // las partidas a mano quedan a la vista; el cálculo las lee tal como están guardadas
                var partidas = new DataTable();
                // IdPartida is bound but hidden below. btnBajaPartida_Click reads it from the
                // focused row as an int.
                partidas.Columns.Add("IdPartida", typeof(int));
                partidas.Columns.Add("Concepto", typeof(string));
                partidas.Columns.Add("Importe", typeof(decimal));
                partidas.Columns.Add("Ingreso", typeof(bool));
                partidas.Columns.Add("Motivo", typeof(string));
                foreach (var p in CalculoAnualIsrService.Partidas(idRazon, Ejercicio))
                    partidas.Rows.Add(p.IdPartida, p.Concepto, p.Importe, p.EsIngreso, p.Motivo);
                gridPartidas.DataSource = partidas;
                // Hidden rather than removed, because the delete button needs the value.
                if (viewPartidas.Columns["IdPartida"] is GridColumn idPartida)
                    idPartida.Visible = false;
                Titular(viewPartidas,
                    ("Concepto", "Concepto"),
                    ("Importe", "Importe (+ aumenta, − disminuye)"),
                    ("Ingreso", "Ingreso"),
                    ("Motivo", "Motivo"));
                GridViewHelper.AplicarFormatoPorNaturaleza(viewPartidas);

                // el historial del ejercicio, con lo guardado y su póliza preliminar
                var historial = CalculoAnualIsrService.Historial(idRazon, Ejercicio);
                // Vigente and btnGuardar_Click read these rows' Estatus, IdCalculoAnual,
                // CoeficienteUtilidad, PtuARepartir and NumeroOperacion fields. btnGuardar_Click
                // detects a prior calculation only if the source is a DataTable.
                gridHistorial.DataSource = historial;
                if (viewHistorial.Columns["IdCalculoAnual"] is GridColumn idCalculo)
                    idCalculo.Visible = false;
                // Titular skips any of these names that the returned table lacks.
                Titular(viewHistorial,
                    ("Regimen", "Régimen"),
                    ("UtilidadFiscal", "Utilidad fiscal"),
                    ("ResultadoFiscal", "Resultado fiscal"),
                    ("IsrCausado", "ISR del ejercicio"),
                    ("PagosProvisionales", "Pagos provisionales"),
                    ("IsrACargo", "A cargo"),
                    ("IsrAFavor", "A favor"),
                    ("PtuARepartir", "PTU a repartir"),
                    ("CoeficienteUtilidad", "Coeficiente propuesto"),
                    ("FechaPresentacion", "Presentado el"),
                    ("NumeroOperacion", "Número de operación"),
                    ("Poliza", "Póliza"),
                    ("Fecha", "Calculado el"));
                GridViewHelper.AplicarFormatoPorNaturaleza(viewHistorial);

                // la tabla del RESICO del ejercicio; si se enseña la de otro año, el título lo dice
                _tramos.Clear();
                // Cleared first so a reload replaces rows instead of appending. The service stores
                // each rate as a fraction and the grid shows a percent: 0.011 becomes 1.1. deA is
                // the year the returned table belongs to.
                var tabla = CalculoAnualIsrService.TablaResicoAnual(Ejercicio, out int? deA);
                foreach (var t in tabla)
                    _tramos.Add(new TramoEditable
                    {
                        LimiteSuperior = t.LimiteSuperior,
                        TasaPorcentaje = t.Tasa * 100m
                    });
                // Taken after filling, so an untouched table compares equal on save.
                _tablaOriginal = HuellaTabla();
                // The suffix appears only when deA has a value different from the chosen year. For
                // example year 2025 with deA 2024 adds " — se enseña la de 2024"; null or 2025
                // adds nothing.
                grpTabla.Text = "Tabla anual del RESICO de personas físicas (art. 113-F)" +
                                (deA is int a && a != Ejercicio ? $" — se enseña la de {a}" : "");
                // The grid's columns are named after TramoEditable's properties, so they are
                // looked up by those names.
                if (viewTabla.Columns["LimiteSuperior"] is GridColumn lim)
                {
                    lim.Caption = "Ingreso del año hasta ($)";
                    lim.DisplayFormat.FormatString = "n2";
                    lim.DisplayFormat.FormatType = FormatType.Numeric;
                }
                if (viewTabla.Columns["TasaPorcentaje"] is GridColumn tasa)
                {
                    tasa.Caption = "Tasa (%)";
                    // Shows two to four decimals: 1.1 shows as "1.10" and 1.125 as "1.125".
                    tasa.DisplayFormat.FormatString = "0.00##";
                    tasa.DisplayFormat.FormatType = FormatType.Numeric;
                }
            }
            catch (System.Exception ex)
            {
                // Load errors go to lblAvisos with a folio instead of a dialog, and execution
                // falls through to the button refresh.
                string folio = ErroresUi.Registrar("FrmCalculoAnualIsr.Ejercicio", ex);
                lblAvisos.Text = "No se pudo leer lo guardado del ejercicio (folio " + folio + ").";
            }
            // The history grid was rebound, so the focused row and its buttons are recomputed.
            ActualizarBotonesHistorial();
        }

        /// <summary>
        /// Huella de la tabla editada —ordenada y por límite, porque la rejilla
        /// agrega una fila nueva al final, que no es un cambio de la tabla.
        /// </summary>
        private string HuellaTabla() =>
            string.Join(";", _tramos.OrderBy(t => t.LimiteSuperior)
                .Select(t => t.LimiteSuperior.ToString(CultureInfo.InvariantCulture) + "="
                             + t.TasaPorcentaje.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Renames each listed column that exists. Names missing from the view are skipped with no
        /// error.
        /// </summary>
        private static void Titular(GridView v, params (string col, string cap)[] tt)
        {
            foreach (var (col, cap) in tt)
                if (v.Columns[col] is GridColumn c)
                    c.Caption = cap;
        }

        private void btnDatos_Click(object sender, System.EventArgs e)
        {
            if (Razon() is not { } razon)
                return;
            var (idRazon, rfc, nombre) = razon;

            // The dialog is disposed on leaving the method. On OK only Limpiar runs: the year data
            // changes the calculation, not the grids shown here.
            using var frm = new FrmDatosEjercicioIsr
            {
                IdRazonSocial = idRazon,
                Rfc = rfc,
                NombreRazon = nombre,
                Ejercicio = Ejercicio
            };
            // lo guardado en los datos del ejercicio cambia el cálculo
            if (frm.ShowDialog(this) == DialogResult.OK)
                Limpiar();
        }

        private void btnCalcular_Click(object sender, System.EventArgs e)
        {
            if (Razon() is not { } razon)
                return;
            int idRazon = razon.Id;

            // The finally block restores the cursor on every exit path, including the returns
            // inside the catch blocks.
            this.Cursor = Cursors.WaitCursor;
            CalculoAnualPreparado calc;
            try
            {
                // Null editor values count as 0. Start month and amounts are read at click time,
                // which is why changing them clears the previous result.
                calc = CalculoAnualIsrService.Preparar(
                    idRazon, Ejercicio, MesInicio,
                    System.Convert.ToDecimal(spnOtros.EditValue ?? 0m),
                    System.Convert.ToDecimal(spnPersonales.EditValue ?? 0m),
                    System.Convert.ToDecimal(spnRetencion.EditValue ?? 0m));
            }
            catch (System.InvalidOperationException ex)
            {
                // InvalidOperationException carries a message meant for the user and is shown as a
                // warning. Every other exception is logged through ErroresUi.
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.Calcular",
                    "No se pudo calcular el ejercicio.", ex);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }

            // Reached only when Preparar returned without throwing.
            MostrarCalculo(calc);
        }

        private void MostrarCalculo(CalculoAnualPreparado calc)
        {
            // Stored before display, because btnGuardar_Click saves exactly this object.
            _calculo = calc;

            // The editable table matters only for RESICO individuals. Any other regime, or none,
            // hides the group.
            grpTabla.Visible = calc.Regimen == RegimenPagoProvisional.ResicoPersonaFisica;
            // With a regime: its text, entity and year, plus the rejection on a new line when
            // there is one. Without a regime, only the rejection text, or an empty label when
            // there is none.
            lblRegimen.Text = calc.Regimen is RegimenPagoProvisional regimen
                ? $"{PagoProvisionalIsr.Texto(regimen)} · " +
                  $"{calc.RazonSocial} · ejercicio {calc.Ejercicio}" +
                  (calc.Rechazo == null ? "" : "\n" + calc.Rechazo)
                : calc.Rechazo ?? "";

            // los renglones del cálculo del ejercicio
            var tabla = new DataTable();
            tabla.Columns.Add("Concepto", typeof(string));
            tabla.Columns.Add("Importe", typeof(decimal));
            // With no Resultado the grid is bound to an empty two-column table, so an earlier
            // result disappears.
            if (calc.Resultado is { } r)
                foreach (var ren in r.Renglones)
                    tabla.Rows.Add(ren.Concepto, ren.Importe);
            gridCalculo.DataSource = tabla;
            Titular(viewCalculo, ("Concepto", "Concepto"), ("Importe", "Importe"));
            if (viewCalculo.Columns["Importe"] is GridColumn col)
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                // For example 1234.5 shows as "1,234.50", and up to six decimals are kept for
                // small factors.
                col.DisplayFormat.FormatString = "#,##0.00####";
            }
            viewCalculo.BestFitColumns();

            // Duplicate notices are shown once: ["A","B","A"] becomes "• A\n• B".
            lblAvisos.Text = calc.Avisos.Count == 0 ? " "
                : "• " + string.Join("\n• ", calc.Avisos.Distinct());
            btnGuardar.Enabled = calc.SePuedeGuardar;
            // A positive IsrAFavor shows the refund. Otherwise the amount due is shown, and the
            // PTU only when PtuARepartir has a value. C0 rounds to whole pesos: 12345.67 shows as
            // "$12,346".
            if (calc.SePuedeGuardar && calc.Resultado is { } res)
                lblRegimen.Text += "\n" + (res.IsrAFavor > 0
                    ? "Saldo a favor del ejercicio: " + res.IsrAFavor.ToString("C0", Mx) + "."
                    : "ISR a cargo del ejercicio: " + res.IsrACargo.ToString("C0", Mx) + "." +
                      (res.PtuARepartir is decimal ptu
                          ? " PTU a repartir: " + ptu.ToString("C2", Mx) + "."
                          : ""));
        }

        private void btnAgregarPartida_Click(object sender, System.EventArgs e)
        {
            if (Razon() is not { } razon)
                return;
            int idRazon = razon.Id;

            // On OK the result is cleared and the items grid reloaded, because a new item changes
            // what Preparar reads.
            using var frm = new FrmPartidaConciliacion { IdRazonSocial = idRazon, Ejercicio = Ejercicio };
            if (frm.ShowDialog(this) != DialogResult.OK)
                return;
            Limpiar();
            CargarEjercicio();
        }

        private void btnBajaPartida_Click(object sender, System.EventArgs e)
        {
            // Needs a focused data row whose hidden IdPartida is an int. The new-item row and an
            // empty grid give no id.
            if (viewPartidas.FocusedRowHandle < 0
                || viewPartidas.GetFocusedRowCellValue("IdPartida") is not int id)
            {
                XtraMessageBox.Show(this, "Elija la partida que se da de baja.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A blank reason, or a cancelled box, aborts without touching anything.
            string motivo = XtraInputBox.Show(this,
                "La partida deja de contar en el cálculo y queda en la bitácora. ¿Por qué" +
                " se da de baja?", Titulo, "");
            if (string.IsNullOrWhiteSpace(motivo))
                return;

            try
            {
                CalculoAnualIsrService.DarDeBajaPartida(id, motivo);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.BajaPartida",
                    "No se pudo dar de baja la partida.", ex);
                return;
            }

            // The item no longer counts, so the result is cleared and the list read again.
            Limpiar();
            CargarEjercicio();
        }

        private void btnGuardarTabla_Click(object sender, System.EventArgs e)
        {
            // Commits a cell still being edited into _tramos. Without this, the last typed value
            // would be missing from the fingerprint and the save.
            viewTabla.CloseEditor();
            viewTabla.UpdateCurrentRow();

            // The fingerprint sorts by limit, so an empty new row or reordered rows alone do not
            // count as a change unless values differ.
            if (HuellaTabla() == _tablaOriginal)
            {
                XtraMessageBox.Show(this, "La tabla no cambió.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string motivo = XtraInputBox.Show(this,
                $"La tabla anual del RESICO de {Ejercicio} queda como está en pantalla." +
                " ¿Por qué cambia?", Titulo, "");
            if (string.IsNullOrWhiteSpace(motivo))
                return;

            try
            {
                // Rows whose limit is 0 or less are dropped; a new row left empty has 0. Percent
                // goes back to a fraction: 2.5 becomes 0.025.
                CalculoAnualIsrService.GuardarTablaResicoAnual(
                    Ejercicio,
                    _tramos.Where(t => t.LimiteSuperior > 0)
                        .Select(t => new TramoResico(t.LimiteSuperior, t.TasaPorcentaje / 100m))
                        .ToList(),
                    motivo);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.GuardarTabla",
                    "No se pudo guardar la tabla.", ex);
                return;
            }

            // lo ya calculado se calculó con la tabla anterior
            Limpiar();
            // Reloads the saved table, which also retakes _tablaOriginal.
            CargarEjercicio();
        }

        private void btnGuardar_Click(object sender, System.EventArgs e)
        {
            // Does nothing unless a prepared result exists and allows saving.
            if (_calculo is not { SePuedeGuardar: true } calc)
                return;

            // si ya hay uno vigente, el nuevo lo sustituye como complementaria
            bool reemplaza = gridHistorial.DataSource is DataTable t
                && t.AsEnumerable().Any(x => System.Convert.ToString(x["Estatus"]) == "Vigente");

            // Stays null on a first save. When a vigente calculation is replaced, it carries the
            // required reason to Guardar.
            string aviso = null;
            if (reemplaza)
            {
                aviso = XtraInputBox.Show(this,
                    $"El ejercicio {calc.Ejercicio} ya tiene un cálculo guardado. El nuevo" +
                    " lo sustituye (en el SAT, una declaración complementaria). ¿Por qué" +
                    " se recalcula?", Titulo, "");
                if (string.IsNullOrWhiteSpace(aviso))
                    return;
            }
            else
            {
                // First save: a yes/no confirmation naming the refund or the amount due, in whole
                // pesos.
                var res = calc.Resultado;
                string a = res.IsrAFavor > 0
                    ? "saldo a favor de " + res.IsrAFavor.ToString("C0", Mx)
                    : "ISR a cargo de " + res.IsrACargo.ToString("C0", Mx);
                if (XtraMessageBox.Show(this, $"¿Guardar el cálculo anual {calc.Ejercicio} con" +
                        $" {a}? Queda su póliza preliminar.", Titulo,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            CalculoAnualGuardado guardado;
            try
            {
                // Its Aviso is appended to the success message.
                guardado = CalculoAnualIsrService.Guardar(calc, aviso);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.Guardar",
                    "No se pudo guardar el cálculo anual. No quedó nada escrito: ni el" +
                    " cálculo ni su póliza.", ex);
                return;
            }

            XtraMessageBox.Show(this, $"Se guardó el cálculo anual {calc.Ejercicio}.\n\n" +
                                      guardado.Aviso, Titulo, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Clearing disables Guardar, and the reload shows the new row in the history.
            Limpiar();
            CargarEjercicio();
        }

        // ---- el cálculo vigente: lo que se presentó y lo que se lleva al siguiente ----

        private void viewHistorial_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) =>
            ActualizarBotonesHistorial();

        /// <summary>
        /// Only the focused row counts, and only when its Estatus is exactly "Vigente". Focusing
        /// any other row gives null and disables the history buttons.
        /// </summary>
        private DataRow Vigente() =>
            viewHistorial.FocusedRowHandle >= 0
            && viewHistorial.GetDataRow(viewHistorial.FocusedRowHandle) is { } r
            && System.Convert.ToString(r["Estatus"]) == "Vigente"
                ? r : null;

        /// <summary>
        /// Presentation needs a vigente row. Coefficient also needs a non-null CoeficienteUtilidad.
        /// PTU needs PtuARepartir to be a decimal above zero, so DBNull or 0 keeps it disabled.
        /// </summary>
        private void ActualizarBotonesHistorial()
        {
            var vigente = Vigente();
            btnPresentacion.Enabled = vigente != null;
            btnCoeficiente.Enabled = vigente != null && vigente["CoeficienteUtilidad"] is not System.DBNull;
            btnPtu.Enabled = vigente != null && vigente["PtuARepartir"] is decimal ptu && ptu > 0;
        }

        private void btnPresentacion_Click(object sender, System.EventArgs e)
        {
            if (Vigente() is not { } row || row["IdCalculoAnual"] is not int id)
                return;

            // Prefilled with the current operation number; Convert.ToString turns DBNull into "".
            // The date recorded is the system clock's now.
            string numero = XtraInputBox.Show(this,
                "Número de operación del acuse del SAT (se anota con la fecha de hoy):",
                Titulo, System.Convert.ToString(row["NumeroOperacion"]) ?? "");
            if (string.IsNullOrWhiteSpace(numero))
                return;

            try
            {
                CalculoAnualIsrService.RegistrarPresentacion(id, HorarioSistema.Ahora(), numero);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.Presentacion",
                    "No se pudo anotar la presentación.", ex);
                return;
            }
            // Reloads the history without Limpiar, so a calculation on screen is kept.
            CargarEjercicio();
        }

        private void btnCoeficiente_Click(object sender, System.EventArgs e)
        {
            // Resolves the entity silently, since the button is only enabled when a vigente row is
            // loaded.
            if (Vigente() == null || RazonLeida() is not int idRazon)
                return;

            // The target is the next year: from 2025 the coefficient goes to 2026's data. A blank
            // note aborts.
            string motivo = XtraInputBox.Show(this,
                $"El coeficiente del cálculo vigente queda en los datos del ejercicio {Ejercicio + 1} y con él se " +
                "calculan sus pagos provisionales. Escriba el motivo o una nota (queda en la bitácora).",
                Titulo, "Coeficiente confirmado por el contador");
            if (string.IsNullOrWhiteSpace(motivo))
                return;

            try
            {
                // The service's result text is shown as is. Nothing on this form is reloaded
                // afterwards.
                string resultado = CalculoAnualIsrService.LlevarCoeficiente(idRazon, Ejercicio, motivo);
                XtraMessageBox.Show(this, resultado, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.Coeficiente",
                    "No se pudo llevar el coeficiente al ejercicio siguiente.", ex);
            }
        }

        private void btnPtu_Click(object sender, System.EventArgs e)
        {
            // Besides the vigente row and the entity, needs PtuARepartir to be a decimal. That
            // amount is the one quoted in the confirmation.
            if (Vigente() is not { } row || RazonLeida() is not int idRazon
                || row["PtuARepartir"] is not decimal ptu)
                return;

            if (XtraMessageBox.Show(this, "Se propone un reparto de PTU de " + ptu.ToString("C2", Mx)
                    + " para los trabajadores de esta razón social en Nómina → Reparto de PTU,"
                    + " con los días y el salario de sus recibos del ejercicio. Si ya hay un"
                    + " reparto sin recibos generados, se le cambia el monto. ¿Continuar?", Titulo,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Hands off to the payroll PTU service for the same entity and year, then shows
                // its result text.
                string resultado = NominaPtuService.ProponerDesdeCalculoAnual(idRazon, Ejercicio);
                XtraMessageBox.Show(this, resultado, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (System.InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (System.Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCalculoAnualIsr.Ptu",
                    "No se pudo mandar la PTU a Nómina.", ex);
            }
        }

        private void btnCerrar_Click(object sender, System.EventArgs e) => Close();

        /// <summary>Renglón editable de la tabla del RESICO: el límite superior y la tasa en %.</summary>
        private sealed class TramoEditable
        {
            /// <summary>
            /// Upper bound of annual income for this rate. A new row starts at 0 and is dropped on
            /// save unless filled.
            /// </summary>
            public decimal LimiteSuperior { get; set; }
            /// <summary>
            /// Rate as a percent, for example 1.5 for 1.5%. It is divided by 100 on save.
            /// </summary>
            public decimal TasaPorcentaje { get; set; }
        }
    }
}

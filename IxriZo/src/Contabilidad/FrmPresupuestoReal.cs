/*
 * Builds a budget-versus-actual table for one fiscal year and month range. Consultar loads the
 * budget rows, the actual figures and the cost-center names, passes them to
 * PresupuestoContable.Comparar, keeps the result in _ultimo and turns it into grid rows through
 * Tabla. ResumenDe and MotivoDelVacio read _ultimo and _versiones as the last Consultar left them,
 * so they describe the latest query. Ticking the per-center box clears the grid, because the
 * column set depends on that choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Presupuesto contra real: el presupuesto capturado se pone frente al real del libro,
    /// cuenta por cuenta, y la desviación se señala.
    /// </summary>
    public sealed partial class FrmPresupuestoReal : FrmReporteContableBase
    {
        /// <summary>
        /// A fixed es-MX culture makes the percentages and currency format the same on any machine.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// Null until the first Consultar. Holds the comparison rows that ResumenDe summarizes.
        /// </summary>
        private IReadOnlyList<ComparacionPresupuesto> _ultimo;
        /// <summary>
        /// Number of budget versions found by the last query. Zero switches the empty-result and
        /// summary messages.
        /// </summary>
        private int _versiones;

        public FrmPresupuestoReal()
        {
            InitializeComponent();
            // Runs after InitializeComponent because _porCentro only exists once that has run.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Vista.RowCellStyle += Vista_RowCellStyle;
            _porCentro.CheckedChanged += PorCentro_CheckedChanged;
        }

        private void PorCentro_CheckedChanged(object sender, EventArgs e)
        {
            // Cambió el modo de agrupar: hay que volver a consultar.
            if (Grid.DataSource != null)
            {
                // Only clears when something is shown. Rows grouped the old way would lack or
                // carry the extra center column.
                Grid.DataSource = null;
                Estado.Text = "Cambió cómo se agrupa: presione Consultar.";
            }
        }

        protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
        {
            int? conjunto = RazonSocialElegida;
            _versiones = PresupuestosService.Versiones(conjunto, ejercicio).Count;

            var renglones = PresupuestosService.Renglones(conjunto, ejercicio);
            // Only the month numbers of desde and hasta are passed, and the year comes from
            // ejercicio. For example, 1 March to 30 June gives months 3 to 6.
            var real = PresupuestosService.Real(conjunto, ejercicio, desde.Month, hasta.Month);
            var nombres = CentrosCostoService.Opciones(false)
                .ToDictionary(o => o.IdCentroCosto, o => o.Etiqueta);

            // Gets the same checkbox state that Tabla receives, so the rows carry centers exactly
            // when the column exists.
            _ultimo = PresupuestoContable.Comparar(
                renglones, real, desde.Month, hasta.Month,
                PresupuestosService.LectorCuentas(),
                porCentro: _porCentro.Checked);

            return Tabla(_ultimo, nombres, _porCentro.Checked);
        }

        /// <summary>
        /// Static and free of form state, so it can be called with any comparison list.
        /// </summary>
        internal static DataTable Tabla(
            IReadOnlyList<ComparacionPresupuesto> cmp,
            IReadOnlyDictionary<int, string> nombres,
            bool porCentro)
        {
            var dt = new DataTable();
            dt.Columns.Add("Cuenta", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            if (porCentro)
            {
                dt.Columns.Add("Centro de costo", typeof(string));
            }
            dt.Columns.Add("Presupuesto", typeof(decimal));
            dt.Columns.Add("Real", typeof(decimal));
            dt.Columns.Add("Desviación", typeof(decimal));
            dt.Columns.Add("Desviación %", typeof(string));
            dt.Columns.Add("Juicio", typeof(string));

            foreach (ComparacionPresupuesto f in cmp)
            {
                DataRow r = dt.NewRow();
                r["Cuenta"] = f.Cuenta;
                r["Nombre"] = f.Nombre;
                if (porCentro)
                {
                    // A null center shows "Toda la empresa / sin centro". A known id shows its
                    // label, and an id missing from nombres shows, for example, "Centro 7".
                    r["Centro de costo"] = f.IdCentroCosto is int id
                        ? (nombres.TryGetValue(id, out string n) ? n : $"Centro {id}")
                        : "Toda la empresa / sin centro";
                }
                r["Presupuesto"] = f.Presupuesto;
                r["Real"] = f.Real;
                r["Desviación"] = f.Desviacion;
                // A null percentage means there is no budget. Otherwise 12.345 becomes "+12.3 %"
                // and -4 becomes "-4.0 %".
                r["Desviación %"] = f.DesviacionPorcentaje is decimal p
                    ? p.ToString("+0.0;-0.0;0.0", Mx) + " %"
                    : "sin presupuesto";
                // A null Favorable means the row matches its budget.
                r["Juicio"] = f.Favorable == true ? "Favorable"
                    : f.Favorable == false ? "Desfavorable" : "En lo presupuestado";
                dt.Rows.Add(r);
            }

            // Y la línea de utilidad, que es la que lee la gerencia.
            if (cmp.Count > 0)
            {
                (decimal pres, decimal real) = PresupuestoContable.Utilidad(cmp);
                // The profit row is added only when there are comparison rows. Its figures come
                // from PresupuestoContable.Utilidad over those same rows.
                DataRow u = dt.NewRow();
                u["Cuenta"] = "";
                u["Nombre"] = "UTILIDAD (ingresos − costos − gastos)";
                u["Presupuesto"] = pres;
                u["Real"] = real;
                u["Desviación"] = real - pres;
                // Dividing by the absolute budget keeps the sign meaningful for a budgeted loss:
                // pres -100 and real -50 give +50.0 %.
                u["Desviación %"] = pres == 0m ? "sin presupuesto"
                    : ((real - pres) / Math.Abs(pres) * 100m).ToString("+0.0;-0.0;0.0", Mx) + " %";
                // For profit, a higher actual than budget is always favorable.
                u["Juicio"] = real == pres ? "En lo presupuestado"
                    : real > pres ? "Favorable" : "Desfavorable";
                dt.Rows.Add(u);
            }
            return dt;
        }

        /// <summary>Color de celda: un juicio — favorable,
        /// desfavorable o en lo presupuestado — no puede vivir solo en el texto.</summary>
        private void Vista_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.Column.FieldName != "Juicio")
            {
                return;
            }
            // A missing value becomes "", which falls through to the neutral colors.
            string juicio = Vista.GetRowCellValue(e.RowHandle, "Juicio") as string ?? "";
            (Color c, Color t) = ColorSemantico.Suave(juicio == "Favorable" ? ColorSemantico.Bueno
                : juicio == "Desfavorable" ? ColorSemantico.Malo
                : ColorSemantico.Neutro);
            e.Appearance.BackColor = c;
            e.Appearance.ForeColor = t;
        }

        protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
        {
            // Sin presupuesto capturado no hay qué comparar: el dicho del motivo cambia.
            if (_versiones == 0)
            {
                // Used only when no budget version exists. Otherwise the base message applies.
                return $"No hay presupuesto capturado para el ejercicio {desde.Year} en esta razón social, y el libro no tiene resultados "
                    + "en el periodo. Capture el presupuesto en Contabilidad → Catálogos → Presupuestos.";
            }
            return base.MotivoDelVacio(desde, hasta);
        }

        protected override string ResumenDe(DataTable dt)
        {
            IReadOnlyList<ComparacionPresupuesto> cmp = _ultimo;
            if (cmp == null || cmp.Count == 0)
            {
                return base.ResumenDe(dt);
            }
            (decimal pres, decimal real) = PresupuestoContable.Utilidad(cmp);
            // Counted over _ultimo, so the profit row, which exists only in the table, is not
            // included.
            int desf = cmp.Count(f => f.Favorable == false);
            // Rows with zero budget had actual movement that was never budgeted.
            int sin = cmp.Count(f => f.Presupuesto == 0m);
            string sinPres = _versiones == 0 ? " No hay presupuesto capturado para este ejercicio: todo sale como «sin presupuesto»." : "";

            // Se dice qué versión se comparó, porque puede haber varias capturadas.
            return $"Utilidad presupuestada {pres.ToString("C2", Mx)} contra real {real.ToString("C2", Mx)}. {desf} renglón(es) "
                + $"desfavorable(s); {sin} con movimiento que no se presupuestó.{sinPres} Se compara la versión VIGENTE del presupuesto.";
        }
    }
}

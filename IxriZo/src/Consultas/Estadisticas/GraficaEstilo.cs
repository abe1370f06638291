using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Estilo común de las gráficas que pintan los datos ya consultados (Ventas &gt; Estadísticas):
    /// mensaje de "sin datos" legible del tema oscuro y leyenda solo cuando hay series que comparar.
    /// </summary>
    internal static class GraficaEstilo
    {
        public const string TextoVacioPredeterminado =
            "Sin datos en el periodo elegido.\nCambie las fechas o los filtros y presione Consultar.";

        // Conjunto de gráficas ya preparadas (por referencia); cada una se quita al desecharse.
        private static readonly HashSet<ChartControl> _preparadas = new HashSet<ChartControl>();

        /// <summary>
        /// Prepara todas las gráficas hijas de un control, con el texto de "sin datos" predeterminado.
        /// </summary>
        public static void PrepararTodas(Control raiz)
        {
            if (raiz == null) return;
            foreach (var chart in Todos(raiz).OfType<ChartControl>())
                Preparar(chart);
        }

        /// <summary>
        /// Pone el texto "sin datos" legible y deja la leyenda ajustándose sola cada vez que
        /// cambian los datos enlazados de la gráfica. Es idempotente.
        /// </summary>
        public static void Preparar(ChartControl chart, string textoVacio = null)
        {
            if (chart == null) return;
            chart.EmptyChartText.Text = textoVacio ?? TextoVacioPredeterminado;
            chart.EmptyChartText.TextColor = TemaTouch.TextoTenue;
            chart.EmptyChartText.Font = TemaTouch.Fuente(11f);

            // The set is static and shared by every form, so each access takes the same lock.
            lock (_preparadas)
            {
                // Add returns false when the chart was already prepared. In that case the handlers
                // below are not attached again, so a repeated call only refreshes the text and the
                // legend and never stacks a second BoundDataChanged handler.
                if (!_preparadas.Add(chart))
                {
                    AjustarLeyenda(chart);
                    return;
                }
            }

            chart.BoundDataChanged += (_, __) => AjustarLeyenda(chart);
            // Removing the chart on dispose keeps the static set from holding disposed charts by
            // reference.
            chart.Disposed += (_, __) =>
            {
                lock (_preparadas) _preparadas.Remove(chart);
            };
            AjustarLeyenda(chart);
        }

        /// <summary>
        /// Con dos o más series visibles en la leyenda, la leyenda se muestra; con una sola
        /// (o ninguna) se oculta.
        /// </summary>
        public static void AjustarLeyenda(ChartControl chart)
        {
            // A series counts only if it is both visible and shown in the legend. For example,
            // three series with one hidden give 2, so the legend shows.
            int activas = chart.Series.Cast<Series>().Count(s => s.Visible && s.ShowInLegend);
            chart.Legend.Visibility = activas > 1 ? DefaultBoolean.True : DefaultBoolean.False;
        }

        private static IEnumerable<Control> Todos(Control c)
        {
            // Walks depth-first, yielding each child before its own descendants, to any nesting
            // depth.
            foreach (Control h in c.Controls)
            {
                yield return h;
                foreach (var d in Todos(h)) yield return d;
            }
        }
    }
}

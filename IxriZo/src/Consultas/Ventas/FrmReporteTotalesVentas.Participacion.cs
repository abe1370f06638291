using System.Data;
using DevExpress.XtraCharts;

namespace IxriZo.Consultas.Ventas
{
    public sealed partial class FrmReporteTotalesVentas
    {
        /// <summary>Pastel: la parte de cada renglón del eje en la métrica; los de menor peso van
        /// juntos en «Otros».</summary>
        private void PintarParticipacion(List<(string Etiqueta, DataRow Fila)> filas, string metrica, int tope = 12)
        {
            Series s = new Series(_cboMetrica.Text, ViewType.Pie);
            var (dibujadas, omitidos, restante) = Recortar(filas, metrica, tope);
            foreach (var (Etiqueta, Fila) in dibujadas)
                s.Points.Add(new SeriesPoint(Etiqueta, (double)Valor(Fila, metrica)));
            if (omitidos > 0)
                s.Points.Add(new SeriesPoint($"Otros ({omitidos})", (double)restante));
            Rematar(s, EsDinero(metrica));
            _chart.Series.Add(s);
            _chart.Titles.Add(new ChartTitle { Text = "Participación de " + _cboMetrica.Text + " por " + EjeTexto() });
        }
    }
}

using System.Globalization;
using DevExpress.XtraCharts;
using IxriZo.Core.Reportes;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Consultas;

/// <summary>Un combo y las tajadas sobre su propio total.</summary>
internal sealed record BloqueGrafica(int IdCombo, string Combo, string Hueco,
    IReadOnlyList<Tajada> Tajadas)
{
    public string Titulo => $"{Combo} › {Hueco}";
}

/// <summary>Arma los paneles de la grafica de composicion (uno por combo).</summary>
internal static class GraficaTajadas
{
    // Texto que se presenta cuando no hay barras: la grafica vacia, sola, no explica nada.
    public const string TextoVacio = "Sin combos vendidos en el periodo.\n" +
        "Cambie las fechas o los filtros y presione Consultar.";

    // Ancho de los nombres antes de partirse en dos lineas, y grosor de cada barra
    // (0,7 deja un hueco de 0,3).
    private const int AnchoNombre = 220;
    private const double AnchoBarra = 0.7;

    // Distancia entre un panel y el siguiente, y el margen de la grafica.
    private const int DistanciaPaneles = 6;
    private const int MargenGrafica = 48;

    // Altura maxima de la pila de paneles.
    internal const int AltoMaximo = 12000;

    private static void PrepararEje(AxisXBase eje)
    {
        eje.Reverse = true; // el combo mas vendido encima
        eje.Label.TextColor = Paleta.Texto;
        eje.Label.Font = Tipo.Cuerpo;
        eje.Label.MaxWidth = AnchoNombre;
        eje.Label.MaxLineCount = 2;
        eje.Label.ResolveOverlappingOptions.AllowHide = false;
        // Sin esto, el eje rota o escalona los nombres segun el espacio disponible.
        eje.Label.ResolveOverlappingOptions.AllowRotate = false;
        eje.Label.ResolveOverlappingOptions.AllowStagger = false;
        eje.Tickmarks.Visible = false;
        eje.Tickmarks.MinorVisible = false;
        eje.GridLines.Visible = false;
        eje.Color = Paleta.Separador;
    }

    /// <summary>Alto en pixeles que necesita la grafica para mostrar todos los bloques.</summary>
    internal static int AltoNecesario(IReadOnlyList<BloqueGrafica> bloques)
    {
        var (futura, alto, cabecera) = Medidas();

        if (bloques is null || bloques.Count == 0)
            return Math.Max(160, 8 * futura);

        // Gaps come only between panels, hence Count - 1. Two panels of 100 px give 100 + 100 + 6
        // + 48 = 254.
        return bloques.Sum(b => AltoPanel(b, (futura, alto, cabecera)))
            + (bloques.Count - 1) * DistanciaPaneles + MargenGrafica;
    }

    private static int AltoPanel(BloqueGrafica bloque, (int futura, int alto, int cabecera) m)
        => Math.Max(1, bloque.Tajadas.Count) * m.alto + m.cabecera;

    private static (int futura, int alto, int cabecera) Medidas()
    {
        // Measured from the live font so the layout follows the system's text scaling.
        int av = System.Windows.Forms.TextRenderer.MeasureText("Ág", Tipo.Cuerpo).Height;
        int cab = System.Windows.Forms.TextRenderer.MeasureText("Ág", Tipo.CuerpoFuerte).Height;
        // Each bar row is two text lines plus 6 px; the header adds 20 px. With a 15 px body font
        // a row is 36 px.
        return (av, 2 * av + 6, cab + 20);
    }

    /// <summary>Cuantos bloques (de los ya ordenados) entran bajo el limite de pantalla.</summary>
    internal static int CuantosCaben(IReadOnlyList<BloqueGrafica> bloques, int maxCombos)
    {
        var ids = bloques.Select(b => b.IdCombo).Distinct().ToList();
        var m = Medidas();
        int ok = 0;
        // Each step measures the first n distinct combos in input order. The first combo is always
        // kept even when taller than AltoMaximo, so the result is 0 only when there are no combos
        // or maxCombos is below 1.
        for (int n = 1; n <= Math.Min(maxCombos, ids.Count); n++)
        {
            var prueba = bloques.Where(b => ids.Take(n).Contains(b.IdCombo)).ToList();
            if (n > 1 && AltoNecesario(prueba) > AltoMaximo)
                break;
            ok = n;
        }

        return ok;
    }

    /// <summary>
    /// Pinta un panel por bloque, con las barras horizontales de sus tajadas (el porcentaje sobre el
    /// total del combo); cada panel pesa tanto como sus barras, como lo mide <see cref="AltoNecesario"/>.
    /// </summary>
    internal static void Pintar(ChartControl chart, IReadOnlyList<BloqueGrafica> bloques)
    {
        chart.Series.Clear();
        chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;
        if (bloques is null || bloques.Count == 0) return;

        var series = bloques.Select(b =>
        {
            var s = new Series(b.Titulo, ViewType.Bar) { LabelsVisibility = DevExpress.Utils.DefaultBoolean.True, ShowInLegend = false };
            foreach (var t in b.Tajadas)
                s.Points.Add(new SeriesPoint(t.Etiqueta, (double)t.Porcentaje) { Tag = t });
            s.Label.TextPattern = "{V:0.#} %";
            s.Label.Font = Tipo.Cuerpo;
            s.Label.TextColor = Paleta.Texto;
            return s;
        }).ToArray();
        chart.Series.AddRange(series);

        if (chart.Diagram is not XYDiagram d) return;
        d.Rotated = true;
        d.PaneDistance = DistanciaPaneles;
        d.Panes.Clear();
        d.SecondaryAxesX.Clear();
        PrepararEje(d.AxisX);
        d.AxisY.Visibility = DevExpress.Utils.DefaultBoolean.False;
        d.AxisY.GridLines.Visible = false;
        for (int i = 0; i < series.Length; i++)
        {
            var vista = (BarSeriesView)series[i].View;
            vista.BarWidth = AnchoBarra;
            vista.Color = Paleta.Categorias[i % Paleta.Categorias.Length];
            // El primer bloque va en el panel de siempre; los demás, cada uno en el suyo con su eje.
            XYDiagramPaneBase panel = d.DefaultPane;
            if (i > 0)
            {
                var nuevo = new XYDiagramPane("Bloque" + i.ToString(CultureInfo.InvariantCulture));
                d.Panes.Add(nuevo);
                var eje = new SecondaryAxisX("Eje" + i.ToString(CultureInfo.InvariantCulture));
                PrepararEje(eje);
                d.SecondaryAxesX.Add(eje);
                vista.Pane = nuevo;
                vista.AxisX = eje;
                panel = nuevo;
            }
            panel.Weight = Math.Max(1, bloques[i].Tajadas.Count);
            panel.Title.Text = bloques[i].Titulo;
            panel.Title.Font = Tipo.CuerpoFuerte;
            panel.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
        }
    }

    // Un decimal, con formato invariable.
    internal static string Porcentaje(decimal valor)
        => valor.ToString("0.#", CultureInfo.InvariantCulture) + " %";
}

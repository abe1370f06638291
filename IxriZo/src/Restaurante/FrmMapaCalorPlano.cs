/*
 * Draws the table floor plan as a heat map: each table is filled with a mix of a base color and
 * the palette red, in proportion to its value for the chosen measure against the highest value
 * among all tables. Cargar stores the tables, the measure and the range label, then invalidates
 * the panel. All drawing happens in Pintar on the panel's Paint event, which a resize also
 * triggers. Positions come from MapaCalorMesas.Acomodar for the current panel size, and the color
 * fraction comes from MapaCalorMesas.Intensidad.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Plano de las mesas pintado por rendimiento: cada mesa en su lugar del plano, más intensa
    /// cuanto más vendió (o más comensales o cuentas tuvo) en el rango.
    /// </summary>
    public sealed class FrmMapaCalorPlano : XtraForm
    {
        private readonly Label _lblRango = new() { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Panel _plano = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        private IReadOnlyList<MesaPlano> _mesas = Array.Empty<MesaPlano>();
        private MedidaCalor _medida;

        public FrmMapaCalorPlano()
        {
            Text = "Mapa de calor de mesas";
            Size = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent;
            // DoubleBuffered is not public on Panel, so it is set through reflection to stop the
            // plan flickering on every repaint.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(_plano, true);
            _plano.Paint += Pintar;
            // The layout from Acomodar depends on the panel's width and height, so any resize has
            // to repaint.
            _plano.Resize += (_, _) => _plano.Invalidate();
            Controls.Add(_plano);
            // The label is added after the fill panel so it claims the top strip, and the plan
            // fills the space below it.
            Controls.Add(_lblRango);
        }

        /// <summary>Pone las mesas, la medida que se pinta y el rango que se muestra arriba.</summary>
        public void Cargar(IReadOnlyList<MesaPlano> mesas, MedidaCalor medida, string rango)
        {
            // A null list becomes empty, so Count and Max in Pintar still work.
            _mesas = mesas ?? Array.Empty<MesaPlano>();
            _medida = medida;
            _lblRango.Text = rango;
            _plano.Invalidate();
        }

        private void Pintar(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // With no tables the maximum is 0, which avoids calling Max on an empty sequence,
            // since that throws.
            decimal maximo = _mesas.Count == 0 ? 0m : _mesas.Max(m => m.De(_medida));
            // Grouping by IdMesa and keeping the first entry lets ToDictionary work even when an
            // id repeats.
            var porMesa = _mesas.GroupBy(m => m.Mesa.IdMesa).ToDictionary(x => x.Key, x => x.First());
            using var letra = new Font("Segoe UI", 8.5f);
            foreach (var (mesa, r) in MapaCalorMesas.Acomodar(_mesas.Select(m => m.Mesa).ToList(), _plano.Width, _plano.Height))
            {
                // A table with no entry in the dictionary is drawn at value 0.
                decimal valor = porMesa.TryGetValue(mesa.IdMesa, out var mp) ? mp.De(_medida) : 0m;
                var color = Diseno.Mezclar(Color.FromArgb(245, 245, 245), Diseno.Paleta.Rojo,
                    (float)MapaCalorMesas.Intensidad(valor, maximo));
                var rect = new Rectangle(r.X, r.Y, r.Ancho, r.Alto);
                using (var relleno = new SolidBrush(color))
                using (var borde = new Pen(Diseno.Paleta.Separador))
                {
                    // Round tables are drawn as ellipses; every other shape is drawn as a
                    // rectangle.
                    if (mesa.Forma == (int)FormaMesa.Redonda) { g.FillEllipse(relleno, rect); g.DrawEllipse(borde, rect); }
                    else { g.FillRectangle(relleno, rect); g.DrawRectangle(borde, rect); }
                }
                // Sales show as whole-number currency in the current culture; other measures show
                // as counts with grouping, for example 1234 becomes "1,234".
                string cifra = _medida == MedidaCalor.Venta
                    ? valor.ToString("C0", CultureInfo.CurrentCulture)
                    : valor.ToString("#,##0", CultureInfo.InvariantCulture);
                TextRenderer.DrawText(g, mesa.Mesa + "\n" + cifra, letra, rect, Diseno.Paleta.Texto,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }
    }
}

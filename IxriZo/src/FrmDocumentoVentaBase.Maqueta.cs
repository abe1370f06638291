using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// Agrega a la banda una celda con sus controles (los nulos se omiten), guardando
        /// la maqueta de cada uno: separación con el anterior, desfase vertical y anchos.
        /// Los rótulos de la captura solo cuentan en compacto.
        /// </summary>
        private void AgregarCelda(List<CeldaUi> celdas, Dictionary<Control, int> compacto, string nombre, params Control?[] controles)
        {
            var miembros = controles.Where(c => c != null).Select(c => c!).ToList();
            if (miembros.Count == 0) return;

            foreach (var c in miembros)
                if (!_maquetaOriginal.ContainsKey(c)) _maquetaOriginal[c] = c.Bounds;

            var arriba = miembros.Min(c => _maquetaOriginal[c].Top);
            var abajo = miembros.Max(c => _maquetaOriginal[c].Bottom);
            var celda = new CeldaUi { Nombre = nombre, Alto = Math.Max(1, abajo - arriba) };

            Control? anterior = null;
            foreach (var c in miembros)
            {
                var b = _maquetaOriginal[c];
                celda.Miembros.Add(new MiembroCelda
                {
                    Control = c,
                    Gap = anterior == null ? 0 : Math.Max(0, b.Left - _maquetaOriginal[anterior].Right),
                    OffsetY = b.Top - arriba,
                    AnchoOriginal = b.Width,
                    AnchoCompacto = compacto.TryGetValue(c, out var ancho) ? ancho : b.Width,
                    SoloCompacto = c is DevExpress.XtraEditors.LabelControl l && _rotulosCaptura.ContainsValue(l)
                });
                anterior = c;
            }
            celdas.Add(celda);
        }

        /// <summary>Reacomoda las bandas cuando cambia el tamaño o la visibilidad de algo.</summary>
        private void ReajustarLayout(object? sender, EventArgs e) => AjustarLayoutAdaptable();
    }
}

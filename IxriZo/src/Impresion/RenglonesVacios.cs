using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Impresion
{
    /// <summary>Helpers compartidos por los reportes de documentos.</summary>
    internal static class RenglonesVacios
    {
        /// <summary>Busca un control por su <c>Name</c> en cualquier banda del reporte.</summary>
        public static XRControl Buscar(XtraReport report, string nombre)
        {
            // Depth-first, in band order. The first control whose Name matches wins, so duplicate
            // names return the earliest one found. Returns null when nothing matches.
            foreach (Band banda in report.Bands)
            {
                XRControl c = BuscarEnBanda(banda, nombre);
                if (c != null) return c;
            }
            return null;
        }

        private static XRControl BuscarEnBanda(Band b, string nombre)
        {
            XRControl c = Buscar(b, nombre);
            if (c != null) return c;
            // Sub-bands are searched only after the band's own controls.
            foreach (SubBand sb in b.SubBands)
            {
                XRControl d = BuscarEnBanda(sb, nombre);
                if (d != null) return d;
            }
            return null;
        }

        private static XRControl Buscar(XRControl padre, string nombre)
        {
            foreach (XRControl c in padre.Controls)
            {
                if (c.Name == nombre) return c;
                XRControl d = Buscar(c, nombre);
                if (d != null) return d;
            }
            return null;
        }

        /// <summary>
        /// Renglones sin datos: además de ocultarlos, quita del detalle la altura que ocupan.
        /// Los controles que siguen debajo suben y la banda se encoge en la misma medida.
        /// Una franja que otro control visible atraviesa se deja como está.
        /// </summary>
        public static void Quitar(IEnumerable<XRControl> controles)
        {
            try
            {
                // Only controls that are still visible are processed, so calling this twice on the
                // same control does nothing the second time. Nulls are ignored.
                foreach (var grupo in controles.Where(c => c != null && c.Visible)
                                               .GroupBy(c => c.Parent as Band))
                {
                    var banda = grupo.Key;
                    var ocultos = grupo.Select(c => c).ToList();

                    // A control whose parent is not a band is just hidden, with no layout shift.
                    if (banda == null) { foreach (var c in ocultos) c.Visible = false; continue; }

                    // Franjas verticales que ocupaban los renglones a quitar.
                    var filas = ocultos.Select(c => (ini: c.TopF, fin: c.TopF + c.HeightF)).ToList();

                    List<XRControl> visibles() => banda.Controls.Cast<XRControl>().Where(c => c.Visible).ToList();

                    // Los ocultos se encogen para que no cuenten en la altura de la banda.
                    foreach (var c in ocultos) { c.Visible = false; c.TopF = 0; c.HeightF = Math.Min(c.HeightF, 1); }

                    // Strips are handled bottom-up, so shifting one strip never moves the
                    // coordinates of strips above it that are still pending.
                    foreach (var f in filas.OrderByDescending(f => f.ini))
                    {
                        var bajo = visibles();
                        // Si otro control visible cruza la franja, no se puede quitar.
                        if (bajo.Any(c => c.TopF < f.fin - .5f && c.TopF + c.HeightF > f.ini + .5f))
                            continue;

                        var abajo = bajo.Where(c => c.TopF >= f.fin - .5f).ToList();
                        if (abajo.Count == 0)
                        {
                            // Nada debajo: si la franja era lo último, la banda termina ahí.
                            float hasta = bajo.Count == 0 ? 0 : bajo.Max(c => c.TopF + c.HeightF);
                            // The band is trimmed only if the strip began at or below the last
                            // visible content. It then ends 2 units past that content.
                            if (f.ini >= hasta - .5f) banda.HeightF = Math.Max(hasta, f.ini) + 2;
                            continue;
                        }
                        // Distance to raise everything below. A strip from 100 to 130 with the
                        // next control at 134 raises it by 34, closing the gap too.
                        float sube = abajo.Min(c => c.TopF) - f.ini;
                        if (sube <= 0) continue;
                        foreach (var c in abajo) c.TopF -= sube;
                        // The band shrinks by the same amount and never below 1.
                        banda.HeightF = Math.Max(1, banda.HeightF - sube);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any layout failure is only logged at debug level. Controls already changed stay
                // as they are, and printing goes on.
                AppLogger.Debug($"[RenglonesVacios] {ex.Message}");
            }
        }
    }
}

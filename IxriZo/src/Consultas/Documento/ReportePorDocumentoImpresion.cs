using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraPrintingLinks;

namespace IxriZo.Consultas.Documento
{
    /// <summary>
    /// Adapta la foto del documento (ReporteDocumento) al lienzo comun de
    /// impresion (TableroImpresion). El hallazgo cambia lo de los panoramas:
    /// el reporte por documento es POCO (tiendas ~100 facturas al mes; el
    /// detalle se consulta documento por documento), asi que va NORMAL — el
    /// panel, las tablas en vivo completas (estado de cuenta del factor, cobro,
    /// partidas) y el cuadro —; lo que el papel no necesita son los botones
    /// freemium del navegador ni la consulta de abono (viven en el panel
    /// interno). La foto, no la pantalla.
    /// </summary>
    internal static class ReportePorDocumentoImpresion
    {
        internal static CompositeLink Armar(ReporteDocumento rep, Control respuesta, GridControl partidas)
        {
            // Only the partidas grid is passed as a live table; the fourth argument is always null
            // here.
            return TableroImpresion.Armar(rep.Etiqueta.Titulo, Hallazgo(rep), respuesta, null, partidas);
        }

        /// <summary>
        /// El renglon de hallazgo del documento: "la linea es el hallazgo"
        /// y las reglas operativas del panel
        /// amarillo ya dicen POR QUE (solo avisos) — Hechos lleva los mismos
        /// Avisos MAS el hallazgo de cada panel ("deposito finalizado",
        /// "abonado sin corte"...), asi que ES el panel traducido a una linea:
        /// etiqueta + sus totales.
        /// </summary>
        internal static string Hallazgo(ReporteDocumento rep)
        {
            // Each total is printed as field and value separated by a space, and totals are joined
            // with " · " in the order of the printed report.
            string totales = string.Join(" · ", rep.Totales.Select(t => t.Campo + " " + t.Valor));
            // An empty Estado adds nothing, so no empty parentheses are printed.
            string estado = rep.Etiqueta.Estado.Length > 0 ? " (" + rep.Etiqueta.Estado + ")" : string.Empty;
            // When there are no totals the line still ends in a period, so the printed summary
            // reads the same either way. Example: Linea "Venta 12", Estado "Cancelada", no totals
            // gives "Venta 12 (Cancelada).".
            return totales.Length > 0 ? $"{rep.Etiqueta.Linea}{estado}. {totales}." : rep.Etiqueta.Linea + estado + ".";
        }
    }
}

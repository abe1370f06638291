using System.Collections.Generic;
using DevExpress.XtraGrid;
using IxriZo.Core.Vistas;
using IxriZo.Helpers;
using System.Windows.Forms;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Stateless helpers; every caller shares GruposConMenuPropio, which is read-only through its
    /// interface type.
    /// </summary>
    internal static class PuertaConsulta
    {
        /// <summary>
        /// Aplica a cada formulario de consulta el layout del formulario y copiar celda/fila (Ctrl+C) en todas las grillas.
        /// </summary>
        /// <remarks>
        /// Las Importaciones propias (wizard) y el Asistente no reciben el layout de consultas; solo Ctrl+C.
        /// </remarks>
        internal static void Preparar(Form form)
        {
            // Only these two form types skip the layout helper; every other form, including new
            // kinds, gets the saved grid layout attached.
            if (form is not IxriZo.Migracion.FrmMigracionCatalogo && form is not IxriZo.Asistente.FrmAsistente)
            {
                ConsultaVistasLayoutHelper.Attach(form);
            }

            // Copiar celda/fila por Ctrl+C. También las Importaciones.
            GridClipboardHelper.HabilitarCopiaCelda(form);
        }

        /// <summary>
        /// Crea la consulta de un renglón de la Tabla de Despliegue de Vistas. Si el renglón
        /// es SQL Libre con SQL guardado en el catálogo, usa exactamente ese mismo SELECT;
        /// en otro caso abre la vista como SELECT *. Un renglón SQL Libre sin SQL guardado
        /// abre la vista con el nombre del renglón. Una vista vw_totvtas_* abre su reporte de totales.
        /// </summary>
        internal static Form CrearConsultaDeVista(RenglonVistaMenu r)
        {
            if (Ventas.PresetTotalesVentas.PorVista(r.NombreVista) is { } preset) return new Ventas.FrmReporteTotalesVentas(preset);
            // Saved SQL counts only when it has non-whitespace text; a free row with empty or
            // blank SQL falls through to the view path and opens its view name as SELECT *.
            if (r.EsLibre && !string.IsNullOrWhiteSpace(r.ConsultaSql))
                return new ConsultasGenericoFrm(r.NombreItem, r.ConsultaSql,
                    r.FiltraTienda, Program.IdTienda, r.NombreItem, r.FiltrosFijos, r.ControlesUi, false);

            // The last title argument differs by path: the view name here, the item name for saved
            // SQL. Both paths pass the current store id and false.
            return new ConsultasGenericoFrm(r.NombreItem, ConsultaDeVista(r.NombreVista),
                r.FiltraTienda, Program.IdTienda, r.NombreVista, r.FiltrosFijos, r.ControlesUi, false);
        }

        /// <summary>SQL por defecto de una vista de reporte: trae todas sus columnas.</summary>
        internal static string ConsultaDeVista(string nombreVista)
        {
            // The name goes through CitarNombreObjeto before concatenation, so a view name is
            // never placed raw into the SELECT text.
            string citada = PublicacionVista.CitarNombreObjeto(nombreVista, null);
            return "SELECT * FROM " + citada;
        }

        /// <summary>Grupos que tienen menú propio.</summary>
        internal static readonly IReadOnlyList<string> GruposConMenuPropio = new[]
        {
            "Contabilidad",
            "Prospectos",
            "Estacionamiento",
            "Lavandería",
            "Nómina",
            "Producción",
        };

        /// <summary>Renglón de la Tabla de Despliegue de Vistas.</summary>
        internal sealed record RenglonVistaMenu(
            string NombreItem,
            string NombreVista,
            bool EsLibre,
            string ConsultaSql,
            bool FiltraTienda,
            string FiltrosFijos,
            string ControlesUi);
    }
}

using DevExpress.XtraPrinting;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using System;
using System.Linq;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Exporta a <c>.xlsx</c> o <c>.pdf</c> el corte del turno abierto: <c>CortesEnVivoService.ObtenerTurnos</c> encuentra el
    /// turno, <c>CortesEnVivoService.ConstruirReporte</c> construye el reporte y <c>PdfExportHelper.ResolverRutaExport</c>
    /// resuelve la ruta de guardado.
    /// </summary>
    public static class CajaExportService
    {
        /// <summary>
        /// Exporta el corte de turno abierto de la caja indicada a <c>.pdf</c> o <c>.xlsx</c> y devuelve la ruta escrita, o
        /// <see cref="string.Empty"/> si el usuario canceló. Cuando no se resuelve un turno abierto lanza
        /// <see cref="SinTurnoAbiertoException"/> para que la UI pueda orientar a «Repetir corte de caja», sin inventar datos.
        /// </summary>
        public static string ExportarCorte(int idTienda, int? idCaja, bool pdf)
        {
            // The shift is looked up before asking for a path, so the user does not choose a file
            // when there is nothing to export.
            var t = TurnoAbierto(idTienda, idCaja);
            if (t == null)
            {
                throw new SinTurnoAbiertoException(
                    "No se encontró el turno abierto de esta caja, así que no hay corte que exportar.\n\n" +
                    "Un corte ya cerrado se reimprime desde «Repetir corte de caja».");
            }

            var ruta = PedirRutaGuardado(pdf ? "pdf" : "xlsx");
            // An empty string means cancellation; the caller tells it apart from the exception,
            // which means there is no shift.
            if (string.IsNullOrEmpty(ruta))
                return string.Empty;

            using (var reporte = CortesEnVivoService.ConstruirReporte(t, papel: null))
            {
                if (pdf) reporte.ExportToPdf(ruta);
                else reporte.ExportToXlsx(ruta);

                AuditLogService.Log("Caja", pdf ? "ExportarPDF" : "ExportarExcel",
                    $"Corte en vivo del turno {t.IdCorteCaja} (caja {t.NumeroCaja}) exportado a {ruta}",
                    null, null, "Info", "CajaExportService");
                return ruta;
            }
        }

        /// <summary>
        /// El turno <b>abierto</b> que corresponde a la caja indicada. Con <c>idCaja</c> se busca el turno cuyo <c>IdCaja</c>
        /// coincida; en su defecto, un único turno abierto sin caja nombrada es inequívoco. Sin <c>idCaja</c> solo sirve un
        /// único turno abierto. Si hay ambigüedad se devuelve <c>null</c> en lugar de escoger al azar.
        /// </summary>
        private static CortesEnVivoService.TurnoCorte TurnoAbierto(int idTienda, int? idCaja)
        {
            var f = new CortesEnVivoService.Filtros { SoloAbiertos = true };
            f.Tiendas.Add(idTienda);
            if (idCaja.HasValue) f.Cajas.Add(idCaja.Value);
            var turnosAbiertos = CortesEnVivoService.ObtenerTurnos(f)
                .Where(t => t.Abierto)
                .ToList();

            if (idCaja.HasValue)
            {
                var exacto = turnosAbiertos.FirstOrDefault(t => t.IdCaja == idCaja.Value);
                if (exacto == null)
                {
                    // Without an exact match, the single shift is accepted only if it has no
                    // register; one that names another register is never used.
                    if (turnosAbiertos.Count != 1 || turnosAbiertos[0].IdCaja.HasValue)
                        return null;

                    exacto = turnosAbiertos[0];
                }

                return exacto;
            }

            // Zero or several open shifts without a register give null, which leads to
            // SinTurnoAbiertoException.
            if (turnosAbiertos.Count != 1)
                return null;

            return turnosAbiertos[0];
        }

        private static string PedirRutaGuardado(string extension)
        {
            var filtro = extension.Equals("pdf", StringComparison.OrdinalIgnoreCase)
                ? "Archivos PDF|*.pdf"
                : "Libro de Excel|*.xlsx";
            // The name uses server time to the minute, so two exports within the same minute
            // suggest the same file name.
            var nombre = $"CorteCaja_{HorarioSistema.AhoraDelServidorOLocal():yyyyMMdd_HHmm}.{extension}";
            var ruta = PdfExportHelper.ResolverRutaExport(filtro, nombre);
            return ruta ?? string.Empty;
        }

        /// <summary>
        /// Señala que no hay forma confiable de identificar el turno abierto de la caja pedida. La UI lo muestra en lugar de
        /// exportar un archivo vacío o uno que correspondiera a otra caja.
        /// </summary>
        public sealed class SinTurnoAbiertoException : Exception
        {
            public SinTurnoAbiertoException(string mensaje) : base(mensaje) { }
        }
    }
}

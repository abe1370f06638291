using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Imprime una o varias pólizas del libro. El reporte se arma en <c>try</c> y se libera en <c>finally</c>;
/// el documento se genera UNA sola vez con <c>CreateDocument</c> y se muestra con
/// <c>ReportPrintTool.ShowPreviewDialog</c>.
/// </summary>
internal static class PolizaImpresionUi
{
    /// <param name="ids">Pólizas a imprimir, EN EL ORDEN DE LA CONSULTA (Fecha, Tipo, Número): el Listado
    /// Corrido sale en la misma secuencia que el libro, no la del identificador interno.</param>
    /// <param name="queSeImprime">Para el mensaje: "la póliza 00023", "las 12 pólizas de junio", etc.</param>
    public static void Imprimir(Form owner, IReadOnlyList<int> ids, string queSeImprime)
    {
        // An empty selection is told apart from entries that have since disappeared, which are
        // reported after reading.
        if (ids.Count == 0)
        {
            XtraMessageBox.Show(owner, "No hay pólizas que imprimir: consulte un periodo y elija una.",
                "Imprimir pólizas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Es sólo lectura, pero va tras el mismo permiso de ver pólizas del libro.
        if (!RoleGuard.RequirePermission(owner, "FUNC_CONT_VER_POLIZAS", queSeImprime)) return;

        // Un preview con cientos de páginas multiplica la memoria: se imprimen las primeras tantas y se
        // avisa, en vez de prohibirlo por completo.
        if (ids.Count > PolizaImpresionService.MaximoPorImpresion)
        {
            // The question comes after the permission check, so users without permission never see
            // it.
            var r = XtraMessageBox.Show(owner,
                $"La consulta trae {ids.Count:#,##0} pólizas y de una vez se imprimen hasta {PolizaImpresionService.MaximoPorImpresion:#,##0}: " +
                "las más recientes de la lista. Para el resto, acorte el periodo.\n\n¿Continuar con esas?",
                "Imprimir pólizas", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer but Yes cancels with nothing read.
            if (r != DialogResult.Yes) return;
        }

        var cursor0 = owner.Cursor;
        XtraReport? report = null;
        try
        {
            owner.Cursor = Cursors.WaitCursor;

            // The service applies the same cap, so only the first MaximoPorImpresion ids of the
            // list are read.
            var pols = PolizaImpresionService.Leer(ids);
            if (pols.Count == 0)
            {
                XtraMessageBox.Show(owner, "Las pólizas elegidas ya no están en el libro. Vuelva a consultar.",
                    "Imprimir pólizas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            report = Construir(pols, ReporteConfig.Cargar());
            // The document is generated before the preview, and the cursor is restored before the
            // modal dialog opens.
            report.CreateDocument();
            owner.Cursor = cursor0;

            // Passing false leaves disposal of the report to the finally block, which disposes it
            // even on failure.
            using var ptool = new ReportPrintTool(report, false);
            ptool.ShowPreviewDialog();
        }
        catch (Exception ex)
        {
            // Only the first 20 ids go into the error detail, to keep it short.
            ErroresUi.Mostrar(owner, "PolizaImpresionUi.Imprimir",
                "No se pudo armar la impresión de las pólizas.", ex,
                $"{ids.Count} póliza(s): {string.Join(",", ids.Take(20))}");
        }
        finally
        {
            // Runs on every path, including the early return when nothing was found.
            owner.Cursor = cursor0;
            report?.Dispose();
        }
    }

    internal static XtraReport Construir(IReadOnlyList<PolizaImpresa> polizas, ReporteConfig cfg)
    {
        // Nombres de las firmas: "Elaboró|Revisó|Autorizó" es el supuesto cuando la constante configurada
        // no se puede usar.
        string firmas = FirmasDocumento.Resolver(new ConfigService().Get("CONT_POLIZA_FIRMAS"), "Elaboró|Revisó|Autorizó");

        return new PolizaReport(polizas, cfg, EstiloImpreso.Logo(), firmas);
    }
}

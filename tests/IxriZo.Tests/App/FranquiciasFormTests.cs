using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Franquicias;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Franquicias: traspasos a franquicias, franquiciatarios, consignación y reportes.</summary>
    public class FranquiciasFormTests
    {
        // Job: ADM-46 Franchise operations (franchisees): sin nombre no se guarda el franquiciatario
        [Fact]
        public void FranquiciatarioSinNombreNoSeGuarda()
        {
            using var frm = Mostrar(new FrmFranquiciatarios());
            Avisos(() => Campo<SimpleButton>(frm, "btnNuevo").PerformClick());
            Campo<TextEdit>(frm, "txtNombre").Text = "  ";

            var avisos = Avisos(() => Campo<SimpleButton>(frm, "btnGuardar").PerformClick());

            Assert.Equal(new[] { "Franquiciatarios: Capture el nombre del franquiciatario." }, avisos);
        }

        // Job: ADM-46 Franchise operations: sin catálogo de reportes no se guarda (borraría la lista de la tienda)
        [Fact]
        public void ReportesPermitidosSinCatalogoNoSeGuardan()
        {
            var guardia = typeof(FranquiciaReportGuard);
            var catalogo = (List<FranquiciaReportGuard.ReporteInfo>)guardia.GetField("_catalogo", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var antes = catalogo.ToList();
            catalogo.Clear();
            // La lista guardada de la tienda 5, como la dejaría la base.
            guardia.GetField("_cacheWlTienda", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 5);
            guardia.GetField("_cacheWl", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Rpt_Ventaspordia" });
            try
            {
                using var frm = new FrmReportesPermitidosTienda(5, "Centro");
                var avisos = Avisos(() => Mostrar(frm));

                Assert.Contains(avisos, a => a.StartsWith("Reportes permitidos: Todavía no hay reportes en el catálogo"));
                Assert.False(Campo<SimpleButton>(frm, "btnGuardar").Enabled);
            }
            finally
            {
                catalogo.AddRange(antes);
                FranquiciaReportGuard.InvalidarCache();
            }
        }
    }
}

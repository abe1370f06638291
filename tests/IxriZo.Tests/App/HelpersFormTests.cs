using System;
using IxriZo.Helpers;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Ayudantes de IxriZo que cargan un trabajo propio (respaldo de la base).</summary>
    public class HelpersFormTests
    {
        // Job: CFG-07 Back up / restore the database: sin ruta no se pide el respaldo al servidor
        [Fact]
        public void RespaldoSinRutaNoSeIntenta()
        {
            var ex = Assert.Throws<ArgumentException>(() => BackupService.CrearBackup("  "));
            Assert.Equal("rutaCompleta", ex.ParamName);
        }

        // Job: ADM-05 Run customer receivables (manual charges/credits): el importe propuesto no pasa de un documento a otro
        [Fact]
        public void ImportePropuestoDeDocumentoSaldadoNoConservaElAnterior()
        {
            using var monto = new DevExpress.XtraEditors.SpinEdit();
            var propuesto = new ImportePropuesto();

            propuesto.Proponer(monto, "V1", 250m);
            propuesto.Proponer(monto, "V2", 0m);

            Assert.Equal(0m, monto.Value);
        }
    }
}

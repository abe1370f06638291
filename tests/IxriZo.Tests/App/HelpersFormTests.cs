using System;
using IxriZo.Helpers;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Ayudantes de 001 que cargan un trabajo propio (respaldo de la base).</summary>
    public class HelpersFormTests
    {
        // Job: CFG-07 Back up / restore the database: sin ruta no se pide el respaldo al servidor
        [Fact]
        public void RespaldoSinRutaNoSeIntenta()
        {
            var ex = Assert.Throws<ArgumentException>(() => BackupService.CrearBackup("  "));
            Assert.Equal("rutaCompleta", ex.ParamName);
        }
    }
}

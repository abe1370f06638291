using System;
using IxriZo.Clientes;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Clientes y cobranza (sin base de datos).</summary>
    public class ClientesFormTests
    {
        // Job: POS-13 Maintain customers (quick add from POS...)
        [Fact]
        public void AltaRapidaPideNombre()
        {
            using var frm = Mostrar(new AltaRapidaClienteFrm(true));
            var avisos = Avisos(() => Llamar(frm, "Guardar"));
            Assert.Equal(new[] { "Alta rápida de cliente: Escriba el nombre del cliente." }, avisos);
        }
    }
}

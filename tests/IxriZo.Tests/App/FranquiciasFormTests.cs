using System;
using System.Collections.Generic;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Franquicias;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Franquicias: traspasos de la fábrica a la franquicia.</summary>
    public class FranquiciasFormTests
    {
        // Job: ADM-46 Franchise operations (traspaso fábrica → franquicia)
        [Fact]
        public void TraspasoPideAlmacenesDistintosYArticulos()
        {
            using var admin = new ComoAdministrador();
            using var frm = new FrmTraspasoFranquicia();
            Assert.Equal(new[] { "Traspaso: Elija el almacén de origen y el de destino." }, Avisos(() => Llamar(frm, "Registrar")));

            Campo<LookUpEdit>(frm, "lkpOrigen").EditValue = 2;
            Campo<LookUpEdit>(frm, "lkpDestino").EditValue = 2;
            Assert.Equal(new[] { "Traspaso: El almacén de origen y el de destino no pueden ser el mismo." }, Avisos(() => Llamar(frm, "Registrar")));

            Campo<LookUpEdit>(frm, "lkpDestino").EditValue = 5;
            Assert.Equal(new[] { "Traspaso: Agregue al menos un artículo." }, Avisos(() => Llamar(frm, "Registrar")));
        }

        /// <summary>Un usuario administrador en sesión (pasa RoleGuard sin base) mientras dure.</summary>
        private sealed class ComoAdministrador : IDisposable
        {
            private static readonly PropertyInfo Usuario = Type.GetType("IxriZo.Program, IxriZo").GetProperty("UsuarioActual");
            private readonly object _antes = Usuario.GetValue(null);
            public ComoAdministrador() =>
                Usuario.SetValue(null, new UsuarioActual { IdUsuario = 1, Usuario = "prueba", Roles = new List<string> { "ADMIN" } });
            public void Dispose() => Usuario.SetValue(null, _antes);
        }
    }
}

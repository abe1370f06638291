using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Bancario;
using System;
using DevExpress.XtraEditors;
using IxriZo.Nomina;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Nómina: empleados, periodos, conceptos, PTU y ajuste anual, reportes y dispersión.</summary>
    public class NominaFormTests
    {
        // Job: NOM-05 Payroll reports and bank dispersion: el layout guardado se vuelve archivo para el banco
        [Fact]
        public void LayoutDeDispersionGuardadoArmaElArchivoDelBanco()
        {
            var layout = new NominaDispersionService.Layout { Nombre = "Banco", AnchoFijo = true, SaltoLinea = "LF" };
            var campos = new List<NominaDispersionService.Campo>
            {
                new() { Orden = 3, NombreCampo = "FechaPago", Tipo = "Fecha" },
                new() { Orden = 1, NombreCampo = "CLABE", Ancho = 18 },
                new() { Orden = 2, NombreCampo = "Monto", Tipo = "Numero", Ancho = 10, Alineacion = "Derecha", CaracterRelleno = '0', ImplicaPuntoDecimal = true },
            };
            var renglones = new[]
            {
                new Dictionary<string, string> { ["CLABE"] = "002010077777777771", ["Monto"] = "1234.5", ["FechaPago"] = "2024-03-15" },
                new Dictionary<string, string> { ["CLABE"] = "012180001234567897", ["Monto"] = "80", ["FechaPago"] = "2024-03-15" },
            };

            var archivo = DispersionLayoutBuilder.ConstruirArchivo(NominaDispersionService.ConvertirLayout(layout, campos),
                renglones.Select(r => (IReadOnlyDictionary<string, string>)r));

            Assert.Equal("002010077777777771000012345020240315\n012180001234567897000000800020240315\n", archivo);
        }

        // Job: NOM-01 Maintain employees (employer registrations): registro sin capturar, demasiado largo o prima ilegible no se guarda
        [Fact]
        public void RegistroPatronalSeRevisaAntesDeGuardar()
        {
            FrmNominaRegistrosPatronales frm = null;
            Avisos(() => frm = Mostrar(new FrmNominaRegistrosPatronales()));
            using var _ = frm;
            var registro = Campo<TextEdit>(frm, "txtRegistro");
            var avisos = new System.Collections.Generic.List<string>();

            registro.Text = " ";
            avisos.AddRange(Avisos(() => Llamar(frm, "Guardar")));
            registro.Text = "Y123456710-123456789X";
            avisos.AddRange(Avisos(() => Llamar(frm, "Guardar")));
            registro.Text = "Y1234567101";
            Campo<TextEdit>(frm, "txtPrima").Text = "150";
            avisos.AddRange(Avisos(() => Llamar(frm, "Guardar")));

            Assert.Equal(new[]
            {
                "Registros patronales (IMSS): Capture el registro patronal.",
                "Registros patronales (IMSS): El registro patronal admite 20 caracteres como máximo (límite del CFDI de nómina).",
                "Registros patronales (IMSS): La prima de riesgo es un porcentaje con punto decimal, por ejemplo 0.54355 (vacía: vale la de la empresa).",
            }, avisos);
        }

        // Job: NOM-02 Run a payroll period: sin período elegido no se cierra
        [Fact]
        public void CerrarPeriodoSinPeriodoElegidoNoHaceNada()
        {
            FrmNominaPeriodo frm = null;
            Avisos(() => frm = Mostrar(new FrmNominaPeriodo()));
            using var _ = frm;

            var avisos = Avisos(() => Llamar(frm, "btnCerrarPeriodo_Click", null, EventArgs.Empty));

            Assert.Equal(new[] { "Nóminas: Elija el período que quiere cerrar." }, avisos);
        }

        // Job: NOM-03 Payroll concepts, ISR/IMSS tables: la tarifa no se guarda sin vigencia y periodicidad
        [Fact]
        public void TablasFiscalesSinVigenciaNoSeGuardan()
        {
            FrmNominaTablasFiscales frm = null;
            Avisos(() => frm = Mostrar(new FrmNominaTablasFiscales()));
            using var _ = frm;
            Campo<TextEdit>(frm, "txtVigencia").Text = "";

            var avisos = Avisos(() => Llamar(frm, "GuardarTablas"));

            Assert.Equal(new[] { "Tablas fiscales (ISR/IMSS): Capture la vigencia y la periodicidad." }, avisos);
        }

        // Job: NOM-03 Payroll concepts, ISR/IMSS tables: una tarifa con coma decimal y punto y coma se lee con sus decimales
        [Fact]
        public void TarifaCsvConComaDecimalConservaLosDecimales()
        {
            var rangos = NominaTablasFiscalesService.ParsearCsvTarifa("0,01;746,04;0,00;1,92\n746,05;6332,05;14,32;6,40");

            Assert.Equal(2, rangos.Count);
            Assert.Equal((0.01m, (decimal?)746.04m, 0m, 1.92m), rangos[0]);
            Assert.Equal((746.05m, (decimal?)6332.05m, 14.32m, 6.40m), rangos[1]);
        }

        // Job: NOM-04 ISR annual adjustment: sin empleado no se calcula
        [Fact]
        public void AjusteAnualSinEmpleadoNoSeCalcula()
        {
            FrmNominaAjusteAnual frm = null;
            Avisos(() => frm = Mostrar(new FrmNominaAjusteAnual()));
            using var _ = frm;

            var avisos = Avisos(() => Llamar(frm, "Calcular"));

            Assert.Equal(new[] { "Ajuste anual de ISR: Elija un empleado y vuelva a presionar Calcular." }, avisos);
        }

        // Job: section 6 shell (FrmNominaShell): un renglón del menú abre la ventana de su nombre dentro de IxriZo.Nomina
        [Fact]
        public void ShellDeNominaAbreLasVentanasDelMenuPorSuNombre()
        {
            using var shell = new FrmNominaShell();

            using var ptu = Assert.IsType<FrmNominaPtu>(Llamar(shell, "Instanciar", "FrmNominaPtu"));
            Assert.Null(Llamar(shell, "Instanciar", "FrmNominaFiniquito"));   // pide el empleado: no se abre por sí sola
            Assert.Null(Llamar(shell, "Instanciar", "FrmBalanza"));           // es de otro módulo
            Assert.Null(Llamar(shell, "Instanciar", "frmnominaptu"));
        }
    }
}

using System;
using System.Linq;
using System.Xml.Linq;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using DevExpress.XtraEditors;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Contabilidad: pólizas, catálogos, reportes y lo que se entrega al SAT.</summary>
    public class ContabilidadFormTests
    {
        // Job: CNT-05 Tax compliance (e-accounting and submissions): catálogo de cuentas del Anexo 24
        [Fact]
        public void CatalogoAnexo24LlevaNivelPadreYNaturalezaYPideCodigoAgrupador()
        {
            var envio = new EnvioContabilidad("eku9003173c9", 2024, 3, TipoEnvioContabilidad.Normal);
            var cuentas = new[]
            {
                new CuentaBalanza("102", "Bancos", NaturalezaCuenta.Deudora, CodigoAgrupador: "102"),
                new CuentaBalanza("102-01-003", "Banco del Norte", NaturalezaCuenta.Deudora, CodigoAgrupador: "102.01"),
                new CuentaBalanza("201", "Proveedores", NaturalezaCuenta.Acreedora, CodigoAgrupador: "201"),
            };

            var archivo = AnexoVeinticuatroXml.Catalogo(envio, cuentas);

            Assert.Equal("EKU9003173C9202403CT.xml", archivo.NombreArchivo);
            var raiz = XDocument.Parse(archivo.Xml).Root;
            Assert.Equal(new[] { "1.3", "EKU9003173C9", "03", "2024" }, new[] { "Version", "RFC", "Mes", "Anio" }.Select(a => (string)raiz.Attribute(a)));
            var ctas = raiz.Elements().ToList();
            Assert.Null(ctas[0].Attribute("SubCtaDe"));
            // 102-01 no está en el catálogo: la subcuenta cuelga de la mayor más cercana que sí está.
            Assert.Equal(new[] { "102.01", "102-01-003", "102", "3", "D" }, new[] { "CodAgrup", "NumCta", "SubCtaDe", "Nivel", "Natur" }.Select(a => (string)ctas[1].Attribute(a)));
            Assert.Equal("A", (string)ctas[2].Attribute("Natur"));

            var sinAgrupador = AnexoVeinticuatroXml.Catalogo(envio, cuentas.Append(new CuentaBalanza("401", "Ventas", NaturalezaCuenta.Acreedora)));
            Assert.False(sinAgrupador.Generado);
            Assert.Contains("401", sinAgrupador.Motivo);
            Assert.False(AnexoVeinticuatroXml.Catalogo(envio with { Rfc = "ABC" }, cuentas).Generado);
        }

        // Job: CNT-05 Tax compliance (annual ISR): una partida de la conciliación fiscal pide concepto, importe positivo y motivo
        [Fact]
        public void PartidaDeConciliacionSinImporteNoSeAgrega()
        {
            using var frm = Mostrar(new FrmPartidaConciliacion { IdRazonSocial = 1, Ejercicio = 2024 });
            Campo<TextEdit>(frm, "txtConcepto").Text = "Multas";
            Campo<MemoEdit>(frm, "memoMotivo").Text = "No deducible";
            Campo<SpinEdit>(frm, "spnImporte").EditValue = -50m;

            var avisos = Avisos(() => Campo<SimpleButton>(frm, "btnAceptar").PerformClick());

            Assert.Equal(new[] { "Partida de la conciliación fiscal: Capture el concepto, un importe mayor que cero y el motivo." }, avisos);
            Assert.NotEqual(System.Windows.Forms.DialogResult.OK, frm.DialogResult);
        }

        // Job: CNT-01 Journal entries (import): sin archivo revisado no hay cuentas que asignar
        [Fact]
        public void ImportarPolizasSinArchivoNoAsignaCuentas()
        {
            FrmImportarPolizas frm = null;
            Avisos(() => frm = Mostrar(new FrmImportarPolizas()));
            using var _ = frm;

            var avisos = Avisos(() => Llamar(frm, "btnAsignar_Click", null, EventArgs.Empty));

            Assert.Equal(new[] { "Importar pólizas: Primero elija el archivo." }, avisos);
        }

        // Job: CNT-03 Chart of accounts: la cuenta pide código y nombre; el guion dice su nivel y su mayor
        [Fact]
        public void CuentaNuevaPideCodigoYNombreYDiceDeQuienCuelga()
        {
            // FrmCuentaEdicion es interna (los InternalsVisibleTo de IxriZo no se generan): se crea por su tipo.
            var tipo = typeof(FrmBalanza).Assembly.GetType("IxriZo.Contabilidad.FrmCuentaEdicion");
            using var frm = Mostrar((System.Windows.Forms.Form)Activator.CreateInstance(tipo, new object[] { null }));
            Campo<TextEdit>(frm, "_codigo").Text = "102-01-003";
            Campo<TextEdit>(frm, "_nombre").Text = " ";

            var avisos = Avisos(() => Llamar(frm, "Aceptar"));

            Assert.Equal(new[] { "Nueva cuenta: El código y el nombre son obligatorios." }, avisos);
            Assert.StartsWith("Nivel 3  ·  cuelga de «102-01»  ·  será AFECTABLE", Campo<LabelControl>(frm, "_pista").Text);
            Assert.NotEqual(System.Windows.Forms.DialogResult.OK, frm.DialogResult);
        }

        // Job: CNT-06 Fixed assets (retirement): la baja pide motivo, fecha desde la adquisición y, si se vendió, su precio
        [Fact]
        public void BajaDeActivoRevisaMotivoFechaYPrecio()
        {
            FrmBajaActivo frm = null;
            Avisos(() => frm = Mostrar(new FrmBajaActivo("Camioneta", new DateTime(2022, 1, 10), 100000m)));
            using var _ = frm;
            var motivo = Campo<MemoEdit>(frm, "_txtMotivo");
            var fecha = Campo<DateEdit>(frm, "_dtFecha");
            var avisos = new System.Collections.Generic.List<string>();

            motivo.Text = "baja";
            avisos.AddRange(Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));
            motivo.Text = "Se vendió a un tercero";
            fecha.DateTime = new DateTime(2021, 12, 31);
            avisos.AddRange(Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));
            fecha.DateTime = new DateTime(2024, 6, 30);
            Campo<ComboBoxEdit>(frm, "_cmbQue").SelectedIndex = 0;
            Campo<SpinEdit>(frm, "_spnPrecio").EditValue = 0m;
            avisos.AddRange(Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));

            Assert.Equal(3, avisos.Count);
            Assert.StartsWith("Falta el motivo: Falta el motivo de la baja.", avisos[0]);
            Assert.StartsWith("La fecha no cuadra: La fecha de la baja (31/12/2021) es anterior a la de adquisición (10/01/2022)", avisos[1]);
            Assert.Contains("Capture el precio de la venta sin IVA.", avisos[2]);
            Assert.NotEqual(System.Windows.Forms.DialogResult.OK, frm.DialogResult);
        }

        // Job: CNT-02 Automatic accounting: cada forma de pago del cobro va a su cuenta; la tarjeta lleva la de su banco
        [Fact]
        public void CobroSeClasificaPorSuFormaDePago()
        {
            var destinoDe = typeof(ContabilizacionAutomaticaService).GetMethod("DestinoDe", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var flags = new System.Collections.Generic.Dictionary<int, IxriZo.Cajas.FormasPagoFlags.Flags>
            {
                [1] = new() { Id = 1, Nombre = "Efectivo", EsEfectivo = true },
                [4] = new() { Id = 4, Nombre = "Tarjeta", EsTarjeta = true, IdCuentaBancaria = 2 },
                [5] = new() { Id = 5, Nombre = "Puntos", PorPuntos = true },
            };
            var bancos = new System.Collections.Generic.Dictionary<int, (string, string)> { [2] = ("102-01", "BBVA 1234") };
            (DestinoCobro? Destino, bool Puntos, string Nombre, string CtaLib, string Ref) De(int? forma, MetodoPuntos metodo) =>
                ((DestinoCobro?, bool, string, string, string))destinoDe.Invoke(null, new object[] { forma, flags, bancos, metodo });

            Assert.Equal((DestinoCobro.TpvPorCobrar, false, "Tarjeta", "102-01", "BBVA 1234"), De(4, MetodoPuntos.Descuento));
            Assert.Equal((DestinoCobro.Caja, false, "Efectivo", (string)null, (string)null), De(1, MetodoPuntos.Descuento));
            Assert.Equal(DestinoCobro.PuntosPorRedimir, De(5, MetodoPuntos.Pasivo).Destino);
            Assert.Equal((DestinoCobro.SinNaturaleza, false, "forma 9 (no está en el catálogo)", (string)null, (string)null), De(9, MetodoPuntos.Descuento));
            Assert.Equal(((DestinoCobro?)null, false, "sin forma de pago", (string)null, (string)null), De(0, MetodoPuntos.Descuento));
        }

        // Job: CNT-02 Automatic accounting: un renglón con base y sin IEPS no agrega tasa de IEPS (ni pide su cuenta)
        [Fact]
        public void RenglonSinIepsNoAgregaTasaCeroDeIeps()
        {
            var acumular = typeof(PolizaPeriodoService).GetMethod("Acumular", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var ieps = new System.Collections.Generic.Dictionary<decimal, decimal>();
            var args = new object[] { ieps, 100m, 0m, new[] { 0m, 0.08m, 0.16m }, null, 0, 0m };

            acumular.Invoke(null, args);
            args[1] = 50m; args[2] = 4m;   // 50 al 8 %
            acumular.Invoke(null, args);

            Assert.Equal(new[] { 0.08m }, ieps.Keys);
            Assert.Equal(0, (int)args[5]);
        }

        // Job: CNT-04 Financial statements: el periodo del reporte va dentro de un ejercicio y en orden
        [Fact]
        public void PeriodoDelReporteContableDentroDelEjercicio()
        {
            Assert.Equal("", ContabilidadService.RangoFueraDelEjercicio(2024, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)));
            Assert.Equal("La fecha final es anterior a la inicial.", ContabilidadService.RangoFueraDelEjercicio(2024, new DateTime(2024, 5, 1), new DateTime(2024, 4, 30)));
            Assert.StartsWith("El rango del 01/12/2024 al 15/01/2025 no está dentro del ejercicio 2024.",
                ContabilidadService.RangoFueraDelEjercicio(2024, new DateTime(2024, 12, 1), new DateTime(2025, 1, 15)));
        }
    }
}

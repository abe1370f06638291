using System;
using System.Linq;
using System.Reflection;
using System.IO;
using DevExpress.XtraEditors;
using IxriZo.Bancos;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Bancos: cuentas, cheques, depósitos, conciliación y el saldo de recargas.</summary>
    public class BancosFormTests
    {
        // Job: ADM-43 Top-up balance purchases: lo que el proveedor reporta de cada depósito avisado, dicho para el negocio
        [Fact]
        public void EstadoDelDepositoAvisadoSeDiceEnPalabrasDelNegocio()
        {
            var texto = typeof(FrmComprasSaldoRecargas).GetMethod("TextoAviso", BindingFlags.Static | BindingFlags.NonPublic);
            string Texto(string estatus, string solicitud, string motivo) =>
                (string)texto.Invoke(null, new object[] { new IxriZo.Recargas.DepositoEmidaService.Aviso(1, solicitud, estatus, motivo, new DateTime(2024, 3, 1)) });

            Assert.Equal(new[]
            {
                "En revisión (solicitud 123)",
                "Aplicado (solicitud 123)",
                "Rechazado (solicitud 123): Referencia inválida",
                "No aceptado: Falta la ficha",
                "Ya avisado",
                "pending (solicitud 9)",
            }, new[]
            {
                Texto("submitted", "123", ""),
                Texto("APPROVED", "123", ""),
                Texto("REJECTED", "123", "Referencia inválida"),
                Texto("NO ACEPTADO", "123", "Falta la ficha"),
                Texto("YA AVISADO", "", ""),
                Texto("pending", "9", ""),
            });
        }

        // Job: ADM-42 Bank reconciliation (import statement): el archivo del banco se lee con el formato de la pantalla, sin guardar nada
        [Fact]
        public void EstadoDeCuentaSeLeeConSuFormatoYDiceQueEntraYQueNo()
        {
            var archivo = Path.Combine(Path.GetTempPath(), "edocta_" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(archivo, "Fecha,Descripcion,Referencia,Cargo,Abono\n15/03/2024,Deposito cliente,REF1,,1500.50\n16/03/2024,Comision,REF2,12.00,\nayer,Sin fecha,,5,\n");
            try
            {
                // Sin mostrarla: al abrir pregunta a la base por la cuenta; leer el archivo no la toca.
                using var frm = new FrmImportarEstadoCuenta();
                Campo<ButtonEdit>(frm, "_btnArchivo").Text = archivo;
                Campo<SpinEdit>(frm, "_spinEncabezado").Value = 1;
                Campo<SpinEdit>(frm, "_spinColFecha").Value = 1;
                Campo<SpinEdit>(frm, "_spinColDescripcion").Value = 2;
                Campo<SpinEdit>(frm, "_spinColReferencia").Value = 3;
                Campo<RadioGroup>(frm, "_rgImportes").EditValue = 0;
                Campo<SpinEdit>(frm, "_spinColCargo").Value = 4;
                Campo<SpinEdit>(frm, "_spinColAbono").Value = 5;
                Campo<ComboBoxEdit>(frm, "_cboFormatoFecha").Text = "dd/MM/yyyy";

                Llamar(frm, "Leer");

                Assert.Equal("2 movimiento(s) se pueden importar: entraron $ 1,500.50 y salieron $ 12.00. 1 renglón(es) no entran: su motivo va en «Resultado».",
                    Campo<LabelControl>(frm, "_lblAvisos").Text);
                Assert.True(Campo<SimpleButton>(frm, "_btnImportar").Enabled);
                var vista = (System.Data.DataTable)Campo<DevExpress.XtraGrid.GridControl>(frm, "_gridVista").DataSource;
                Assert.Equal(new[] { "Entra", "Entra" }, vista.Rows.Cast<System.Data.DataRow>().Take(2).Select(r => (string)r["Resultado"]));
                Assert.StartsWith("No entra: ", (string)vista.Rows[2]["Resultado"]);
            }
            finally { File.Delete(archivo); }
        }

        // Job: ADM-41 Bank accounts, cheques and deposits: un depósito pide importe y cuenta; una compra pagada desde el banco, su cuenta;
        // cancelar un cheque, su motivo
        [Fact]
        public void DepositoCompraYCancelacionDeChequePidenLoQueFalta()
        {
            var avisos = new System.Collections.Generic.List<string>();
            // Sin mostrarlas: al abrir preguntan a la base; lo que se revisa al guardar no la toca.
            using (var deposito = new FrmCapturaTesoreria(IxriZo.Core.Bancos.DocumentoTesoreria.Deposito))
            {
                Campo<DateEdit>(deposito, "_dtFecha").EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                avisos.AddRange(Avisos(() => Llamar(deposito, "BtnGuardar_Click", null, EventArgs.Empty)));
                Campo<CalcEdit>(deposito, "_calcImporte").EditValue = 1500m;
                avisos.AddRange(Avisos(() => Llamar(deposito, "BtnGuardar_Click", null, EventArgs.Empty)));
            }
            using (var compra = new FrmCapturaTesoreria(IxriZo.Core.Bancos.DocumentoTesoreria.CompraSaldoRecargas))
            {
                Campo<CalcEdit>(compra, "_calcImporte").EditValue = 500m;
                avisos.AddRange(Avisos(() => Llamar(compra, "BtnGuardar_Click", null, EventArgs.Empty)));
            }
            using (var cheque = new FrmCancelarCheque(7))
            {
                Campo<MemoEdit>(cheque, "_memoMotivo").Text = "   ";
                avisos.AddRange(Avisos(() => Llamar(cheque, "BtnCancelar_Click", null, EventArgs.Empty)));
            }

            Assert.Equal(new[]
            {
                "Nuevo depósito al banco: Capture el importe: tiene que ser mayor que cero.",
                "Nuevo depósito al banco: Elija la cuenta bancaria a la que entró el depósito.",
                "Nueva compra de saldo de recargas: Elija la cuenta bancaria desde la que se pagó, o marque «Con el efectivo de la tienda».",
                "Cancelar cheque: Escriba el motivo de la cancelación: queda en el cheque y en su bitácora.",
            }, avisos);
        }
    }
}

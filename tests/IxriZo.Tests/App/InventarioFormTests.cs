using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Inventario;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Inventarios: conteo físico y alertas de existencia.</summary>
    public class InventarioFormTests
    {
        // Job: ADM-12 Physical and cyclic inventory counts (FrmConteoFisico): sin almacén no se crea el conteo
        [Fact]
        public void ConteoFisicoPideAlmacen()
        {
            using var frm = new FrmConteoFisico();
            var avisos = Avisos(() => Llamar(frm, "btnNuevoConteo_Click", null, System.EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Seleccione un almacén primero." }, avisos);
        }

        // Job: ADM-13 Stock analytics and AI alerts (FrmAlertasStock): la orden de compra sale de un solo almacén
        [Fact]
        public void AlertasDeDosAlmacenesNoArmanUnaOrden()
        {
            using var frm = new FrmAlertasStock();
            var alertas = Campo<List<AlertaStock>>(frm, "_alertas");
            alertas.Add(new AlertaStock { IdArticulo = 1, IdAlmacen = 2, Almacen = "Centro" });
            alertas.Add(new AlertaStock { IdArticulo = 2, IdAlmacen = 5, Almacen = "" });
            var avisos = Avisos(() => Llamar(frm, "btnGenerarOC_Click", null, System.EventArgs.Empty));
            var aviso = Assert.Single(avisos);
            Assert.StartsWith("Elija el almacén: Las alertas a la vista son de 2 almacenes (Centro, #5)", aviso);
        }

        // Job: ADM-15 Distribute stock by size (FrmRepartoTallas): el plan del reparto y el tope de lo que hay sin talla
        [Fact]
        public void RepartoPorTallaNoPasaDeLoQueHay()
        {
            using var frm = new FrmRepartoTallas();
            Campo<List<RepartoPendiente>>(frm, "_pendientes").Add(new RepartoPendiente { IdArticulo = 4, Clave = "TEN-1", Nombre = "Tenis", IdAlmacen = 1, Existencia = 10m });
            var pend = new DataTable();
            pend.Columns.Add("Fila", typeof(int));
            pend.Rows.Add(0);
            Campo<GridControl>(frm, "gridPend").DataSource = pend;
            Campo<GridView>(frm, "viewPend").FocusedRowHandle = 0;
            var tallas = new DataTable();
            tallas.Columns.Add("IdArticuloTalla", typeof(int));
            tallas.Columns.Add("Talla", typeof(string));
            tallas.Columns.Add("Reparte", typeof(decimal));
            tallas.Rows.Add(1, "25", 4m);
            tallas.Rows.Add(2, "26", 3m);
            Poner(frm, "_dtTallas", tallas);
            var aplicar = Campo<SimpleButton>(frm, "btnAplicar");
            var plan = Campo<LabelControl>(frm, "lblPlan");

            Llamar(frm, "RecalcularPlan");
            Assert.True(aplicar.Enabled);
            Assert.StartsWith("Se moverán 7", plan.Text);
            Assert.Contains("quedarían 3", plan.Text);

            tallas.Rows[1]["Reparte"] = 7m;
            Llamar(frm, "RecalcularPlan");
            Assert.False(aplicar.Enabled);
            Assert.StartsWith("Está repartiendo 11", plan.Text);
        }

        // Job: POS-26 Replenish stores, receiving a transfer in transit (FrmRecibirTraspaso): lo que entra, se pierde y sigue en camino
        [Fact]
        public void RecepcionDeTraspasoResumeLoCapturado()
        {
            using var frm = new FrmRecibirTraspaso(9, "T-9");
            Campo<List<RenglonTransito>>(frm, "_renglones").AddRange(new[]
            {
                new RenglonTransito { IdDetalle = 1, Clave = "A", Enviado = 10m },
                new RenglonTransito { IdDetalle = 2, Clave = "B", Enviado = 5m, Recibido = 5m },
            });
            Llamar(frm, "Cargar", "");
            var dt = Campo<DataTable>(frm, "_dt");
            var resumen = Campo<LabelControl>(frm, "_lblResumen");
            var fila = Assert.Single(dt.Rows.Cast<DataRow>());
            Assert.Equal("A", fila["Clave"]);
            Assert.Equal($"Entran {0m:N4} al destino · {0m:N4} declaradas perdidas · {0m:N4} regresan al origen · {10m:N4} seguirían en camino.", resumen.Text);

            fila["Recibe"] = 7m;
            fila["Perdido"] = 1m;
            Llamar(frm, "Resumir");
            Assert.Equal($"Entran {7m:N4} al destino · {1m:N4} declaradas perdidas · {0m:N4} regresan al origen · {2m:N4} seguirían en camino.", resumen.Text);
        }

        // Job: POS-24 Record and consult warehouse movements, kardex (KardexFrm): agrupado, los renglones de cada artículo quedan juntos y el artículo sigue a la vista
        [Fact]
        public void KardexAgrupadoJuntaCadaArticulo()
        {
            using var frm = new KardexFrm();
            var vista = Campo<GridView>(frm, "viewKardex");
            Campo<GridControl>(frm, "gridKardex").DataSource = Kardex(("Tornillo", "A-1", 1m), ("Clavo", "B-1", 2m), ("Tornillo", "A-2", 3m));
            Llamar(frm, "AplicarVistaAgrupada", true);
            Assert.Equal(new object[] { "B-1", "A-1", "A-2" }, Enumerable.Range(0, vista.RowCount).Select(h => vista.GetRowCellValue(h, "Documento")));
            Assert.Contains(vista.Columns["Articulo"], vista.VisibleColumns);
        }

        // Job: POS-24 Record and consult warehouse movements, kardex (KardexFrm): el pie suma las entradas de los renglones a la vista
        [Fact]
        public void KardexSumaAlPieLoQueSeVe()
        {
            using var frm = Mostrar(new KardexFrm());
            var grid = Campo<GridControl>(frm, "gridKardex");
            grid.DataSource = Kardex(("Tornillo", "Compra 1", 5m), ("Tornillo", "Ajuste 2", 4m), ("Tornillo", "Compra 3", 2.5m));
            Campo<GridView>(frm, "viewKardex").ApplyFindFilter("Compra");
            System.Windows.Forms.Application.DoEvents();
            Assert.Contains($"Entradas: {7.5m:#,##0.####}   ", grid.Controls.OfType<System.Windows.Forms.Label>().Single().Text);
        }

        private static DataTable Kardex(params (string Articulo, string Documento, decimal Entradas)[] renglones)
        {
            var dt = new DataTable();
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Documento", typeof(string));
            dt.Columns.Add("Entradas", typeof(decimal));
            foreach (var r in renglones) dt.Rows.Add(r.Articulo, r.Documento, r.Entradas);
            return dt;
        }

        // Job: POS-24 Record warehouse movements (FrmMovimientoInventario): tipo y almacén antes de guardar
        [Fact]
        public void MovimientoAlmacenPideTipoYAlmacen()
        {
            using var frm = new FrmMovimientoInventario();
            var tipo = Campo<ComboBoxEdit>(frm, "cmbTipoMovimiento");
            tipo.Text = "";
            Assert.Equal(new[] { "Validación: Seleccione el tipo de movimiento." }, Avisos(() => Llamar(frm, "btnGuardar_Click", null, System.EventArgs.Empty)));
            tipo.Text = tipo.Properties.Items[0].ToString();
            Assert.Equal(new[] { "Validación: Seleccione el almacén origen." }, Avisos(() => Llamar(frm, "btnGuardar_Click", null, System.EventArgs.Empty)));
        }

        // Job: POS-24 Record warehouse movements (FrmMovimientoInventario): un renglón borrado de la compra no tumba su total
        [Fact]
        public void CompraConRenglonBorradoSumaLoQueQueda()
        {
            using var frm = new FrmMovimientoInventario();
            Llamar(frm, "InicializarGridDetalle");
            var det = Campo<DataTable>(frm, "_dtDetalle");
            foreach (var (cant, costo) in new[] { (2m, 10m), (1m, 5m) })
            {
                var r = det.NewRow();
                r["IdArticulo"] = 0;
                r["Cantidad"] = cant;
                r["Costo"] = costo;
                det.Rows.Add(r);
            }
            det.AcceptChanges();
            det.Rows[1].Delete();
            var totales = new object[5];
            Llamar(frm, "CalcularDesgloseCompra", totales);
            Assert.Equal(20m, (decimal)totales[4]);
        }

        // Job: POS-11 Undo a sale, refund of a merchandise return (FrmDevolucionReembolso): sin cliente no hay abono y la forma de pago se pide
        [Fact]
        public void ReembolsoSinClienteNiFormaNoSeAcepta()
        {
            using var frm = new FrmDevolucionReembolso(new IxriZo.Core.Devoluciones.ReembolsoDatos(200m, 0m, false));
            var canal = Campo<RadioGroup>(frm, "rgCanal");
            var aceptar = Campo<SimpleButton>(frm, "btnAceptar");
            Assert.False(canal.Properties.Items[1].Enabled);

            canal.EditValue = IxriZo.Core.Devoluciones.CanalReembolso.ValeInterno;
            Llamar(frm, "Recalcular");
            Assert.True(aceptar.Enabled);

            canal.EditValue = IxriZo.Core.Devoluciones.CanalReembolso.FormaOriginal;
            Llamar(frm, "Recalcular");
            Assert.False(aceptar.Enabled);
            Assert.Equal("Elija la forma de pago por la que se le regresa el dinero.", Campo<LabelControl>(frm, "lblAviso").Text);
        }
    }
}

using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        // Controles y estado del diálogo «Editar partida» (EditarPartidaSeleccionada): los arma el diálogo
        // y su vista previa los lee mientras está abierto.
        private DevExpress.XtraEditors.TextEdit txtCantidadEdit;
        private DevExpress.XtraEditors.TextEdit txtPrecioEdit;
        private DevExpress.XtraEditors.TextEdit? txtDescuentoEdit;
        private DevExpress.XtraEditors.ComboBoxEdit? cboUnidad;
        private DevExpress.XtraEditors.LabelControl lblTotalPrev;
        /// <summary>Precio de lista por cantidad base ya consultado en este diálogo.</summary>
        private Dictionary<decimal, decimal> cachePrecio = new();
        /// <summary>Lo que el ticket ya lleva del mismo artículo en otras partidas (cuenta para el escalón).</summary>
        private decimal otrasPartidasArticulo;
        /// <summary>El precio de la caja lo tecleó el cajero: la cantidad ya no lo cambia.</summary>
        private bool precioTecleado;
        /// <summary>El precio lo está escribiendo la vista previa, no el cajero.</summary>
        private bool suprimirPrecio;
        /// <summary>La línea que enseña la vista previa, en unidad base.</summary>
        private LineaUnidad lineaVista;

        private DataRow? FilaEnEdicion => gridViewDetalle.GetDataRow(gridViewDetalle.FocusedRowHandle);

        private static int ArticuloDe(DataRow? row) =>
            row == null || row["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ArticuloId"]);

        private int DecimalesUnitarioEdicion => EsCompra ? 4 : 2;

        /// <summary>Precio de lista por unidad base para <paramref name="cantidadBase"/>, contando las otras partidas del artículo.</summary>
        private decimal PrecioBase(decimal cantidadBase)
        {
            if (cachePrecio.TryGetValue(cantidadBase, out var p)) return p;
            p = PrecioPorCantidadBase(ArticuloDe(FilaEnEdicion), otrasPartidasArticulo + cantidadBase);
            cachePrecio[cantidadBase] = p;
            return p;
        }

        /// <summary>El precio que enseña el diálogo para <paramref name="cantidadBase"/>; 0 si no hay escalón.</summary>
        private decimal PrecioPorCantidad(decimal cantidadBase)
        {
            var lista = PrecioBase(cantidadBase);
            return lista > 0m && FilaEnEdicion is { } row ? PrecioMostradoDe(row, lista) : 0m;
        }

        /// <summary>El precio tecleado, pasado a unidad base; dice si se capturó en unidad de entrada y con qué factor.</summary>
        private decimal PrecioManualBaseDe(DataRow row, out bool esEntrada, out decimal factor)
        {
            factor = UnidadesArticulo.Obtener(ArticuloDe(row)).Factor;
            esEntrada = cboUnidad != null && cboUnidad.SelectedIndex == 1;
            decimal.TryParse(txtPrecioEdit.Text, out var precio);
            return UnidadEntradaCalculo.ResolverPrecioManual(1m, esEntrada, factor, precio, DecimalesUnitarioEdicion).PrecioBase;
        }

        /// <summary>
        /// Recalcula la línea con lo capturado: sin precio tecleado, el precio sigue al escalón de la cantidad
        /// y se escribe en su caja; con precio tecleado, se respeta. Enseña el total con descuento.
        /// </summary>
        private void ActualizarVistaPrevia()
        {
            var row = FilaEnEdicion;
            if (row == null || txtCantidadEdit == null) return;
            decimal.TryParse(txtCantidadEdit.Text, out var cantidad);
            if (precioTecleado)
            {
                var baseTecleado = PrecioManualBaseDe(row, out var esEntrada, out var factor);
                lineaVista = UnidadEntradaCalculo.Resolver(cantidad, esEntrada, factor, baseTecleado, null, DecimalesUnitarioEdicion);
            }
            else
            {
                bool esEntrada = cboUnidad != null && cboUnidad.SelectedIndex == 1;
                decimal factor = UnidadesArticulo.Obtener(ArticuloDe(row)).Factor;
                lineaVista = UnidadEntradaCalculo.Resolver(cantidad, esEntrada, factor,
                    PrecioMostradoDe(row, PrecioEfectivoDe(row)), PrecioPorCantidad, DecimalesUnitarioEdicion);
                suprimirPrecio = true;
                try { txtPrecioEdit.Text = lineaVista.PrecioUnidad.ToString("N2"); }
                finally { suprimirPrecio = false; }
            }
            decimal pct = txtDescuentoEdit != null && decimal.TryParse(txtDescuentoEdit.Text, out var d) ? Math.Min(100m, Math.Max(0m, d)) : 0m;
            decimal total = lineaVista.Importe - Math.Round(lineaVista.Importe * pct / 100m, 2);
            if (lblTotalPrev != null) lblTotalPrev.Text = "Total: " + total.ToString("C2");
        }

        /// <summary>Al cambiar la cantidad, un precio tecleado se queda; si no, sigue al escalón.</summary>
        private void RespetarPrecioDelTeclado() => ActualizarVistaPrevia();

        /// <summary>Al cambiar de unidad, un precio tecleado se pasa a la unidad nueva.</summary>
        private void AlCambiarUnidadPartida()
        {
            if (precioTecleado && FilaEnEdicion is { } row && decimal.TryParse(txtPrecioEdit.Text, out var precio))
            {
                decimal factor = UnidadesArticulo.Obtener(ArticuloDe(row)).Factor;
                bool aEntrada = cboUnidad != null && cboUnidad.SelectedIndex == 1;
                decimal nuevo = aEntrada
                    ? UnidadEntradaCalculo.PrecioDeUnidad(precio, factor, true)
                    : UnidadEntradaCalculo.ResolverPrecioManual(1m, true, factor, precio, DecimalesUnitarioEdicion).PrecioBase;
                suprimirPrecio = true;
                try { txtPrecioEdit.Text = nuevo.ToString("N2"); }
                finally { suprimirPrecio = false; }
            }
            ActualizarVistaPrevia();
        }

        /// <summary>Junto a la cifra se ve qué es y en qué unidad está (la elegida en el combo).</summary>
        private void EtiquetarUnidadEnCampo(DevExpress.XtraEditors.TextEdit? campo, string que, string formato)
        {
            if (campo == null) return;
            string unidad = cboUnidad?.Text ?? string.Empty;
            campo.Properties.DisplayFormat.FormatString = formato;
            campo.ToolTip = unidad.Length > 0 && que != "Descuento (%)" ? $"{que} ({unidad})" : que;
        }
    }
}

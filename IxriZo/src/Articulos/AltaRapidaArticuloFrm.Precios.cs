using System;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm
    {
        /// <summary>Carga el grid unificado: fila 1 = precio base, más niveles por cantidad.</summary>
        private void CargarPreciosUnificados(int idArticulo)
        {
            // Rows are cleared first so every exit path below, including the fallbacks, starts
            // from an empty grid rather than mixing in the previous article's tiers.
            _dtPrecios.Clear();

            // Without a Precios table or a selected price list there is nothing to query, so the
            // grid falls back to a single base row built from the price field.
            if (!TablaExiste("Precios") ||
                lkpListaPrecios.EditValue == null ||
                lkpListaPrecios.EditValue == DBNull.Value)
            {
                CargarPreciosDefault();
                return;
            }

            // Column names are read once and cached; later loads reuse the same list.
            if (_colsPrecios.Count == 0)
            {
                CargarColumnas("Precios", _colsPrecios);
            }

            var colArticulo = Col(_colsPrecios, "ArticuloId", "articulo_id");
            var colArticuloAlt = Col(_colsPrecios, "IdArticulo", "id_articulo");
            var colLista = Col(_colsPrecios, "ListaPrecioId", "lista_precio_id");
            var colListaAlt = Col(_colsPrecios, "IdListaPrecio", "id_lista_precio", "lista_id");
            var colCantidad = Col(_colsPrecios, "CantidadMinima", "cantidad_minima", "cantidad", "desde");
            var colPrecio = Col(_colsPrecios, "Precio", "precio", "precio_venta", "PrecioVenta");

            // Quantity and price are the minimum the grid needs; if either column cannot be
            // resolved the query would be meaningless, so the default row is used instead.
            if (string.IsNullOrWhiteSpace(colCantidad) || string.IsNullOrWhiteSpace(colPrecio))
            {
                CargarPreciosDefault();
                return;
            }

            // Both spellings of the article and list key may exist in the same table; duplicates
            // are dropped case-insensitively so the same column is not tested twice.
            var camposArticulo = new[] { colArticulo, colArticuloAlt }
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var camposLista = new[] { colLista, colListaAlt }
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Without at least one key column for both article and list the WHERE clause could not
            // filter, so the default row is used instead.
            if (camposArticulo.Count == 0 || camposLista.Count == 0)
            {
                CargarPreciosDefault();
                return;
            }

            // Each alternative key column gets its own parameter, joined with OR, so a row matches
            // whichever spelling the table actually has.
            var wArticulo = "(" + string.Join(" OR ", camposArticulo.Select((c, i) => $"[{c}] = @idArticulo{i}")) + ")";
            var wLista = "(" + string.Join(" OR ", camposLista.Select((c, i) => $"[{c}] = @idLista{i}")) + ")";
            var colNivel = Col(_colsPrecios, "NivelPrecio", "nivel_precio", "nivel");
            // A missing or NULL level is treated as level 1, the base row, so the ORDER BY always
            // puts the base price first.
            var selectNivel = !string.IsNullOrWhiteSpace(colNivel)
                ? $", ISNULL([{colNivel}], 1) AS NivelPrecio"
                : ", 1 AS NivelPrecio";
            var colMargen = Col(_colsPrecios, "Margen", "margen");
            // When there is no margin column a typed NULL keeps the result shape stable, and later
            // code falls back to the derived margin.
            var selectMargen = !string.IsNullOrWhiteSpace(colMargen)
                ? $", [{colMargen}] AS Margen"
                : ", CAST(NULL AS DECIMAL(9,4)) AS Margen";

            using (var cn = SqlConnectionFactory.OpenNew("CargarPreciosUnificados"))
            using (var cmd = new SqlCommand($@"
SELECT [{colCantidad}] AS CantidadMinima, [{colPrecio}] AS Precio{selectNivel}{selectMargen}
FROM [Precios]
WHERE {wArticulo}
  AND {wLista}
ORDER BY NivelPrecio ASC, [{colCantidad}] ASC", cn))
            {
                // One parameter per key column; the indices must match the names built in
                // wArticulo and wLista.
                for (int i = 0; i < camposArticulo.Count; i++)
                {
                    cmd.Parameters.AddWithValue($"@idArticulo{i}", idArticulo);
                }
                for (int i = 0; i < camposLista.Count; i++)
                {
                    cmd.Parameters.AddWithValue($"@idLista{i}", Convert.ToInt32(lkpListaPrecios.EditValue));
                }

                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);

                // Cost and tax rates are read once from the form, so every row is compared against
                // the same cost.
                var (costoBase, ivaPct, iepsPct) = ParamsMargen();
                var metodo = _metodoUtilidad;
                var convencion = ConvencionDeLaFicha();
                // The conversion depends on how the price was stored and on the convention now
                // active, so stored prices may be shown grossed up, stripped of tax, or unchanged.
                var conversion = convencion.AlCargar(_precioGuardadoConImpuesto);

                foreach (DataRow row in dt.Rows)
                {
                    var newRow = _dtPrecios.NewRow();
                    newRow["NivelPrecio"] = row["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(row["NivelPrecio"]);
                    var precioGuardado = row["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Precio"]);
                    // The base price without taxes is what the margin is computed from, whichever
                    // convention was used to store it.
                    var precioBase = _precioGuardadoConImpuesto
                        ? CalculosPrecio.ExtraerBase(precioGuardado, ivaPct, iepsPct)
                        : precioGuardado;

                    // Lo que el usuario confirmó: la columna Precio en su convención.
                    newRow["Precio"] = conversion switch
                    {
                        ConversionPrecioVenta.PonerImpuestos => CalculosPrecio.AplicarImpuestos(precioGuardado, ivaPct, iepsPct),
                        ConversionPrecioVenta.QuitarImpuestos => precioBase,
                        _ => precioGuardado
                    };
                    // A missing minimum quantity becomes 0.001, the same value the default row
                    // uses, so the tier applies from any quantity.
                    newRow["CantidadMinima"] = row["CantidadMinima"] == DBNull.Value ? 0.001m : Convert.ToDecimal(row["CantidadMinima"]);

                    // El neto es siempre la columna auxiliar de lectura.
                    newRow["PrecioNeto"] = _precioGuardadoConImpuesto
                        ? precioGuardado
                        : CalculosPrecio.AplicarImpuestos(precioGuardado, ivaPct, iepsPct);

                    // The real margin always comes from the pre-tax base against the pre-tax cost.
                    var margenCalculado = CalculosPrecio.MargenReal(precioBase, costoBase, metodo);
                    newRow["MargenReal"] = margenCalculado;
                    newRow["CostoConImpuestos"] = CostoConImpuestosDelArticulo(costoBase, ivaPct, iepsPct);

                    // El margen que el usuario confirmó sigue siendo la verdad: el guardado prima sobre el derivado.
                    newRow["Margen"] = row.Table.Columns.Contains("Margen") && row["Margen"] != DBNull.Value
                        ? CalculosPrecio.MargenParaMostrar(Convert.ToDecimal(row["Margen"]), metodo) ?? margenCalculado
                        : margenCalculado;
                    _dtPrecios.Rows.Add(newRow);
                }

                // A price list with no stored tiers still needs its base row, so the default row
                // is added.
                if (_dtPrecios.Rows.Count == 0)
                {
                    CargarPreciosDefault();
                }

                // The base row is marked before the price field is refreshed from it.
                MarcarFilaBasePrecios();
                ActualizarPrecioBaseDesdeGrid();
            }
        }

        private void CargarPreciosDefault()
        {
            _dtPrecios.Clear();
            // The positional values are level 1, the price from the base field, and a minimum
            // quantity of 0.001.
            _dtPrecios.Rows.Add(1, txtPrecioBase.EditValue == null || txtPrecioBase.EditValue == DBNull.Value ? 0m : Convert.ToDecimal(txtPrecioBase.EditValue), 0.001m);
            MarcarFilaBasePrecios();
            // The default row has no stored margin, so all derived columns are calculated here.
            RecalcularMargenRealTodas();
        }

        private void viewPreciosVolumen_InitNewRow(object sender, InitNewRowEventArgs e)
        {
            // A new row takes one more than the highest live level. For example, with levels 1 and
            // 3 it gets 4. Deleted rows are skipped because reading their fields throws.
            var maxNivel = 1;
            foreach (DataRow dr in _dtPrecios.Rows)
            {
                if (dr.RowState == DataRowState.Deleted || dr["NivelPrecio"] == DBNull.Value)
                {
                    continue;
                }

                var nivel = Convert.ToInt32(dr["NivelPrecio"]);
                if (nivel >= maxNivel)
                {
                    maxNivel = nivel + 1;
                }
            }

            viewPreciosVolumen.SetRowCellValue(e.RowHandle, "NivelPrecio", maxNivel);
        }

        private void ActualizarPrecioBaseDesdeGrid()
        {
            var dr = FilaBasePrecios();
            if (dr != null)
            {
                // The base-price field mirrors the grid's base row; a NULL price shows as 0.
                txtPrecioBase.EditValue = dr["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Precio"]);
            }

            RefrescarCampoPrecioVenta();
        }

        private void SincronizarPrecioBaseEnGrid()
        {
            var precio = txtPrecioBase.EditValue == null || txtPrecioBase.EditValue == DBNull.Value
                ? 0m
                : Convert.ToDecimal(txtPrecioBase.EditValue);

            var dr = FilaBasePrecios();
            if (dr != null)
            {
                dr["Precio"] = precio;
                return;
            }

            // Without a base row, a price of zero does not create one, so an empty grid stays
            // empty until there is a real price.
            if (precio > 0)
            {
                _dtPrecios.Rows.Add(1, precio, 0.001m);
            }
        }

        // Segunda declaración: el campo ya está en AltaRapidaArticuloFrm.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
        private bool? _configPreciosConIva;
#endif

        /// <summary>Modo global resuelto una vez por ficha (ver ConvencionPrecioVenta).</summary>
        private bool ConfigPreciosConIva()
        {
            // The global mode is queried only once while the form is open; later calls use the
            // cached value.
            if (_configPreciosConIva is bool cached)
            {
                return cached;
            }
            var incluye = Consultas.PrecioNetoSqlHelper.PreciosIncluyenIvaConfig();
            _configPreciosConIva = incluye;
            return incluye;
        }

        /// <summary>Convención de la ficha abierta: en la tienda el chk manda; con el modo ON el checkbox no existe.</summary>
        private ConvencionPrecioVenta ConvencionDeLaFicha()
            => ConvencionPrecioVenta.DeLaFicha(ConfigPreciosConIva(), _chkPrecioConImpuesto?.Checked ?? false);

        private bool CapturaIncluyeImpuesto() => ConvencionDeLaFicha().CapturaConImpuestos;

        /// <summary>Cambiar el chk cambia cómo se interpreta lo capturado.</summary>
        private void ChkPrecioConImpuesto_CheckedChanged(object sender, EventArgs e)
        {
            // While an article is loading, the checkbox is being set from stored data, not changed
            // by the user, so no recalculation is done.
            if (_cargandoArticulo)
            {
                return;
            }

            // Solo cambia la interpretación de los mismos dígitos: se refrescan
            // las vistas derivadas sin tocar el precio capturado.
            RecalcularMargenRealTodas();
        }

        /// <summary>Pinta en la grilla y el campo la convención vigente.</summary>
        private void PintarConvencionDePrecio()
        {
            var conImpuestos = CapturaIncluyeImpuesto();

            // Con el modo interno encendido el global manda y el chk muere: ocultarlo evita que parezca activo.
            if (_chkPrecioConImpuesto != null)
            {
                // The checkbox is hidden whenever the global mode is on, because the global
                // setting then decides the convention.
                _chkPrecioConImpuesto.Visible = !ConfigPreciosConIva();
            }

            var subtitulo = conImpuestos
                ? "Lo que paga el cliente por unidad, con impuestos incluidos."
                : "Precio por unidad SIN impuestos: la caja le suma el IVA y el IEPS.";

            var colPrecio = viewPreciosVolumen.Columns.ColumnByFieldName("Precio");
            if (colPrecio != null && colPrecio.ToolTip != subtitulo)
            {
                colPrecio.ToolTip = subtitulo;
            }

            // Columna auxiliar: visible solo en la convención sin impuestos.
            var colPrecioNeto = viewPreciosVolumen.Columns.ColumnByFieldName("PrecioNeto");
            // The column's visibility only changes when it disagrees with the convention, so it is
            // not repositioned on every repaint.
            if (colPrecioNeto != null && colPrecioNeto.Visible == conImpuestos)
            {
                colPrecioNeto.Visible = !conImpuestos;
                if (!conImpuestos)
                {
                    colPrecioNeto.VisibleIndex = 3;
                }
            }

            if (txtPrecioVenta != null && txtPrecioVenta.ToolTip != subtitulo)
            {
                txtPrecioVenta.ToolTip = subtitulo;
                txtPrecioVenta.Properties.NullValuePrompt = conImpuestos ? "Con impuestos" : "Sin impuestos";
            }
        }

        private (decimal costo, decimal ivaPct, decimal iepsPct) ParamsMargen()
        {
            // Text that cannot be parsed, or a cost of zero or less, counts as no cost (0).
            var costo = decimal.TryParse(txtCosto.Text, out var c) && c > 0 ? c : 0m;
            // An exempt article uses 0% VAT whatever the VAT field holds.
            var iva = chkExento.Checked ? 0m : Convert.ToDecimal(txtIVA.EditValue ?? 0m);
            decimal ieps = 0m;
            if (_txtIeps?.EditValue != null && decimal.TryParse(_txtIeps.EditValue.ToString(), out var iepsDec))
            {
                ieps = iepsDec;
            }
            return (costo, iva, ieps);
        }

        /// <summary>Base de la fila según la convención de la ficha (la matemática vive en <see cref="CalculosPrecio"/>).</summary>
        private decimal BaseDeFila(decimal precioCaptura, decimal ivaPct, decimal iepsPct)
            => CapturaIncluyeImpuesto() ? CalculosPrecio.ExtraerBase(precioCaptura, ivaPct, iepsPct) : precioCaptura;

        private void RecalcularFilaPrecio(int rowHandle, string colEditada)
        {
            // Empty or NULL cells are read as 0 so the calculation never sees DBNull.
            RecalcularPrecio(
                col => viewPreciosVolumen.GetRowCellValue(rowHandle, col) is { } val && val != DBNull.Value ? Convert.ToDecimal(val) : 0m,
                (col, val) => viewPreciosVolumen.SetRowCellValue(rowHandle, col, val),
                colEditada);
        }

        /// <summary>Costo con IVA + IEPS: lo que comparan los márgenes de todos los niveles (una fila no debería pedirlo solo).</summary>
        private decimal CostoConImpuestosDelArticulo(decimal costo, decimal ivaPct, decimal iepsPct)
        {
            // With no cost there is nothing to gross up, so the taxed cost is 0.
            if (costo <= 0)
            {
                return 0m;
            }

            // Rates are passed as fractions. For example, 16 becomes 0.16. The result is rounded
            // to 4 decimals, half away from zero.
            return Math.Round(
                Core.Compras.CostoCompraNeto.Bruto(costo, ivaPct / 100m, "Tasa", iepsPct / 100m, Compras.IepsCostoConfig.EsCosto),
                4, MidpointRounding.AwayFromZero);
        }

        // Segunda declaración: el campo ya está en AltaRapidaArticuloFrm.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
        private bool _recalcMargenGuard;
#endif

        /// <summary>Refresca MargenReal y CostoConImpuestos de TODAS las filas.
        /// Se llama al cambiar costo/impuestos de la ficha — el margen de la fila base debe seguirlos en vivo sin reabrir el artículo.</summary>
        private void RecalcularMargenRealTodas()
        {
            // The guard prevents re-entry: writing cells here raises CellValueChanged, which could
            // otherwise call back into this method.
            if (_recalcMargenGuard || _dtPrecios == null) return;

            var (costo, iva, ieps) = ParamsMargen();
            var metodo = _metodoUtilidad;
            var conImpuestos = CapturaIncluyeImpuesto(); // interruptor Precio con impuestos: la convención activa

            _recalcMargenGuard = true;
            try
            {
                foreach (DataRow row in _dtPrecios.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    var precioCaptura = row["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Precio"]);
                    var precioBase = BaseDeFila(precioCaptura, iva, ieps);
                    // In the tax-included convention the captured price already is the net price;
                    // otherwise taxes are added to the base.
                    row["PrecioNeto"] = conImpuestos
                        ? precioCaptura
                        : CalculosPrecio.AplicarImpuestos(precioBase, iva, ieps);
                    row["MargenReal"] = CalculosPrecio.MargenReal(precioBase, costo, metodo);
                    row["CostoConImpuestos"] = CostoConImpuestosDelArticulo(costo, iva, ieps);
                }
            }
            finally
            {
                _recalcMargenGuard = false;
            }

            RefrescarCampoPrecioVenta();
        }

        private void viewPreciosVolumen_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Cell changes made by the recalculation itself, or during loading, are ignored so
            // they do not start another round.
            if (_cargandoArticulo || _recalcMargenGuard) return;

            var field = e.Column?.FieldName;
            if (field == "Margen" || field == "Precio")
            {
                // The recalculation writes back into other cells of the same row, so the guard is
                // held to stop those writes from triggering it again.
                _recalcMargenGuard = true;
                try
                {
                    RecalcularFilaPrecio(e.RowHandle, field);
                }
                finally
                {
                    _recalcMargenGuard = false;
                }
            }

            // La convención decide a cuál se le aplica el cambio, pero cualquiera
            // de las dos es el precio base de la caja: PrecioNeto también es capturable.
            if (field == "Precio" || field == "Margen" || field == "PrecioNeto")
            {
                ActualizarPrecioBaseDesdeGrid();
            }
        }

        private void ControlMargen_Changed(object sender, EventArgs e)
        {
            if (_cargandoArticulo) return;
            RecalcularMargenRealTodas();
        }
    }
}

/*
 * Adds cost figures to the recipe grid of the quick article form and a cost column to the
 * component picker's dropdown list. Each ingredient's unit cost comes from the chosen warehouse,
 * either from its Existencias rows (last or average cost) or from its open PEPS layers. Those
 * costs are held in three dictionaries keyed by article id. AsegurarCostosDelAlmacen refills them
 * only when the warehouse changes. The grid's unbound-data, summary and display-text handlers all
 * read these dictionaries through CostoInsumoDe. The view caption holds a legend that compares the
 * recipe total with the composite's saved cost, and AvisosInsumoRepetido reports any ingredient
 * entered on more than one row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Microsoft.Data.SqlClient;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm
    {
        /// <summary>
        /// Builds the cost columns and footer and hooks up every handler in this file. None of the
        /// other handlers here runs until this has been called. The three new columns are unbound,
        /// so their values come from ComponentesCustomUnboundColumnData and not from
        /// _dtComponentesCompuestos.
        /// </summary>
        private void ConfigurarCostoComponentes(
            RepositoryItemSearchLookUpEdit repoComponente)
        {
            _repoComponente = repoComponente;

            GridColumn colNombre = viewComponentesCompuestos.Columns.AddVisible(ColNombre, "Nombre");
            colNombre.UnboundDataType = typeof(string);
            colNombre.Width = 340;
            colNombre.OptionsColumn.AllowEdit = false;
            colNombre.OptionsColumn.ReadOnly = true;
            colNombre.OptionsColumn.AllowFocus = false;
            // VisibleIndex 1 puts the name right after the first visible column, next to the
            // component picked in that row.
            colNombre.VisibleIndex = 1;

            GridColumn colUnitario = viewComponentesCompuestos.Columns.AddVisible(
                ColCostoUnitario, "Costo unitario");
            colUnitario.UnboundDataType = typeof(decimal);
            colUnitario.ToolTip =
                "El costo de una unidad del insumo en el almacén elegido, por el " +
                "método de costeo configurado. Si dice otro método entre paréntesis, " +
                "ese almacén no tenía el configurado.";
            PrepararColumnaCosto(colUnitario, 150);

            GridColumn colImporte = viewComponentesCompuestos.Columns.AddVisible(
                ColImporte, "Importe");
            colImporte.UnboundDataType = typeof(decimal);
            colImporte.ToolTip =
                "Cantidad por costo unitario: lo que este insumo le aporta al costo del compuesto.";
            PrepararColumnaCosto(colImporte, 130);

            viewComponentesCompuestos.OptionsView.ShowFooter = true;
            // The footer cell under the unit-cost column acts as the label for the total. It is a
            // Custom summary whose text ("Costo total" or "Suma de la receta") is set in
            // ComponentesCustomSummaryCalculate, so it uses a plain "{0}" format.
            _pieRotuloTotal = new GridColumnSummaryItem(
                DevExpress.Data.SummaryItemType.Custom, ColCostoUnitario, "{0}");
            colUnitario.Summary.Add(_pieRotuloTotal);
            // Right-aligns the label so it sits against the total shown in the next column.
            viewComponentesCompuestos.CustomDrawFooterCell += (_, e) =>
            {
                if (e.Column?.FieldName != ColCostoUnitario)
                {
                    return;
                }

                e.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            };
            // The total is a Custom summary filled by CostoTotalComponentes. It is not a plain sum
            // of the displayed cells, so rows that CostoCompuesto leaves out are kept out of it.
            _pieCostoTotal = new GridColumnSummaryItem(
                DevExpress.Data.SummaryItemType.Custom, ColImporte, "{0:N2}");
            colImporte.Summary.Add(_pieCostoTotal);

            // The caption carries the legend from PintarLeyendaCosto. Word wrap is on because the
            // legend often runs past one line; its height is set there to two lines.
            viewComponentesCompuestos.OptionsView.ShowViewCaption = true;
            AppearanceObject apCaption = viewComponentesCompuestos.Appearance.ViewCaption;
            apCaption.Options.UseTextOptions = true;
            apCaption.TextOptions.HAlignment = HorzAlignment.Near;
            apCaption.TextOptions.VAlignment = VertAlignment.Center;
            apCaption.TextOptions.WordWrap = WordWrap.Wrap;

            // Marking the article as a finished product changes where its cost comes from, so the
            // legend and footer label have to be rebuilt.
            chkEsProductoTerminado.CheckedChanged += (_, _) =>
                RecalcularCostoCompuestoUI();

            viewComponentesCompuestos.CustomUnboundColumnData +=
                ComponentesCustomUnboundColumnData;
            viewComponentesCompuestos.CustomSummaryCalculate +=
                ComponentesCustomSummaryCalculate;
            viewComponentesCompuestos.CustomColumnDisplayText +=
                ComponentesCustomColumnDisplayText;

            // The picker is optional. When it is present, its list gets a cost column 150 wide and
            // the popup is widened by the same 150 so the existing columns keep their room.
            if (_repoComponente is not null)
            {
                GridColumn colUnitarioLista = _repoComponente.View.Columns.AddVisible(ColCostoUnitario, "Costo");
                colUnitarioLista.UnboundDataType = typeof(decimal);
                PrepararColumnaCosto(colUnitarioLista, 150);

                _repoComponente.View.CustomUnboundColumnData += ListaComponentesCustomUnboundColumnData;
                _repoComponente.View.CustomColumnDisplayText += ListaComponentesCustomColumnDisplayText;
                _repoComponente.PopupFormSize = new Size(
                    _repoComponente.PopupFormSize.Width + 150,
                    _repoComponente.PopupFormSize.Height);
            }
        }

        /// <summary>
        /// Shared setup for every cost column: read-only, skipped by keyboard focus, and shown with
        /// four decimals.
        /// </summary>
        private static void PrepararColumnaCosto(GridColumn col, int ancho)
        {
            col.Width = ancho;
            col.OptionsColumn.AllowEdit = false;
            col.OptionsColumn.ReadOnly = true;
            col.OptionsColumn.AllowFocus = false;
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = "N4";
        }

        /// <summary>
        /// 0 means no warehouse is chosen, including when EditValue is null or not an int.
        /// </summary>
        private int IdAlmacenElegido =>
            lueAlmacenInv.EditValue is int id ? id : 0;

        /// <summary>
        /// Missing cache entries count as 0. The PEPS unit cost depends on the quantity, because
        /// consuming more units can reach into later, differently priced layers. It is computed
        /// only under PEPS and only when the article has layers. CostoCompuesto.Insumo picks the
        /// figure for the method and reports its origin. The result is only as current as the last
        /// AsegurarCostosDelAlmacen call.
        /// </summary>
        private CostoInsumo CostoInsumoDe(int idArticulo, decimal cantidad)
        {
            decimal ultimo = _costoUltimoAlmacen.TryGetValue(idArticulo, out decimal u) ? u : 0m;
            decimal promedio = _costoPromedioAlmacen.TryGetValue(idArticulo, out decimal p) ? p : 0m;

            decimal peps =
                Metodo == MetodoCosteo.Peps &&
                _capasAlmacen.TryGetValue(idArticulo, out List<ConsumoFifoCalc.CapaConId> capas)
                    ? CostoCompuesto.PepsUnitario(capas, cantidad)
                    : 0m;

            return CostoCompuesto.Insumo(Metodo, ultimo, promedio, peps);
        }

        /// <summary>
        /// Returns false when the caches already belong to the chosen warehouse, and true when they
        /// were reset. With no warehouse the caches stay empty, so every cost reads 0.
        /// </summary>
        private bool AsegurarCostosDelAlmacen()
        {
            int idAlmacen = IdAlmacenElegido;
            if (idAlmacen == _idAlmacenDeCostos)
            {
                return false;
            }

            _costoUltimoAlmacen.Clear();
            _costoPromedioAlmacen.Clear();
            _capasAlmacen.Clear();
            _idAlmacenDeCostos = idAlmacen;
            if (idAlmacen <= 0)
            {
                return true;
            }

            try
            {
                CargarCostosDeExistencias(idAlmacen);
                // Layers are loaded only under PEPS, the only case in which CostoInsumoDe reads
                // them.
                if (Metodo == MetodoCosteo.Peps)
                {
                    CargarCapasDelAlmacen(idAlmacen);
                }
            }
            catch (Exception ex)
            {
                // El costo es un complemento de la lista: si la consulta falla
                // ésta sigue funcionando sin costos.
                _costoUltimoAlmacen.Clear();
                _costoPromedioAlmacen.Clear();
                _capasAlmacen.Clear();
                // -1 never equals a chosen warehouse id (positive) or the no-warehouse value (0),
                // so the next call queries again.
                _idAlmacenDeCostos = -1;
                AppLogger.Warn(
                    $"[AltaRapida] costos del almacén {idAlmacen}: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Column names are resolved through Col, which accepts either spelling. The method gives
        /// up silently if the article or warehouse column is missing, or if both cost columns are.
        /// </summary>
        private void CargarCostosDeExistencias(int idAlmacen)
        {
            string colArt = Col(_colsExistencias, "IdArticulo", "id_articulo");
            string colAlm = Col(_colsExistencias, "IdAlmacen", "id_almacen");
            string colUlt = Col(_colsExistencias, "CostoUltimo", "costo_ultimo");
            string colProm = Col(_colsExistencias, "CostoPromedio", "costo_promedio");
            if (string.IsNullOrWhiteSpace(colArt) || string.IsNullOrWhiteSpace(colAlm) ||
                (string.IsNullOrWhiteSpace(colUlt) && string.IsNullOrWhiteSpace(colProm)))
            {
                return;
            }

            // Un artículo puede tener la misma fila dos veces: entra el mayor
            // de cada columna. Las que falten se sustituyen por 0.
            string selUlt = string.IsNullOrWhiteSpace(colUlt)
                ? "CAST(0 AS DECIMAL(18,4))"
                : $"ISNULL(CONVERT(DECIMAL(18,4), [{colUlt}]), 0)";
            string selProm = string.IsNullOrWhiteSpace(colProm)
                ? "CAST(0 AS DECIMAL(18,4))"
                : $"ISNULL(CONVERT(DECIMAL(18,4), [{colProm}]), 0)";

            using SqlConnection conn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(
            $"""
            SELECT [{colArt}] AS IdArticulo, {selUlt} AS CostoUltimo, {selProm} AS CostoPromedio
            FROM dbo.Existencias
            WHERE [{colAlm}] = @IdAlmacen
            """, conn);
            // The warehouse id goes in as a parameter. The bracketed names are the ones resolved
            // from _colsExistencias.
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);

            using SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // Rows without an article id can't be keyed and are skipped.
                if (dr.IsDBNull(0))
                {
                    continue;
                }

                int idArticulo = Convert.ToInt32(dr.GetValue(0));
                decimal ultimo = dr.GetDecimal(1);
                decimal promedio = dr.GetDecimal(2);
                // A zero or negative cost is not stored, so the lookup falls back to 0. When
                // duplicates exist the larger value stays: rows of 10 and 12 for the same article
                // keep 12.
                if (ultimo > 0m)
                {
                    _costoUltimoAlmacen[idArticulo] =
                        _costoUltimoAlmacen.TryGetValue(idArticulo, out decimal u) && u >= ultimo
                            ? u : ultimo;
                }
                if (promedio > 0m)
                {
                    _costoPromedioAlmacen[idArticulo] =
                        _costoPromedioAlmacen.TryGetValue(idArticulo, out decimal p) && p >= promedio
                            ? p : promedio;
                }
            }
        }

        /// <summary>
        /// Loads the warehouse's layers that still have units left, grouped per article. Every one
        /// of the six CapasCosto columns must be present, otherwise nothing is loaded and the PEPS
        /// cost reads 0.
        /// </summary>
        private void CargarCapasDelAlmacen(int idAlmacen)
        {
            var cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CargarColumnas("CapasCosto", cols, null);

            string colId = Col(cols, "IdCapa");
            string colArt = Col(cols, "IdArticulo");
            string colAlm = Col(cols, "IdAlmacen");
            string colCosto = Col(cols, "CostoUnitario");
            string colRest = Col(cols, "CantidadRestante");
            string colFec = Col(cols, "Fecha");
            if (string.IsNullOrWhiteSpace(colId) || string.IsNullOrWhiteSpace(colArt) ||
                string.IsNullOrWhiteSpace(colAlm) || string.IsNullOrWhiteSpace(colCosto) ||
                string.IsNullOrWhiteSpace(colRest) || string.IsNullOrWhiteSpace(colFec))
            {
                return;
            }

            using SqlConnection conn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(
            $"""
            SELECT [{colArt}], [{colId}], CONVERT(DECIMAL(18,4), [{colCosto}]), CONVERT(DECIMAL(18,4), [{colRest}])
            FROM dbo.CapasCosto
            WHERE [{colAlm}] = @IdAlmacen AND ISNULL([{colRest}], 0) > 0
            ORDER BY [{colArt}], [{colFec}], [{colId}]
            """, conn);
            // Ordering by article, date and layer id leaves each article's list oldest first, the
            // order first-in first-out consumption works through.
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);

            using SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A row with any of the four read values null is skipped rather than turned into a
                // zero-cost layer.
                if (dr.IsDBNull(0) || dr.IsDBNull(1) || dr.IsDBNull(2) || dr.IsDBNull(3))
                {
                    continue;
                }

                int idArticulo = Convert.ToInt32(dr.GetValue(0));
                // Each article's list is created on its first layer. Rows arrive grouped by
                // article, so appends keep date order.
                if (!_capasAlmacen.TryGetValue(idArticulo, out List<ConsumoFifoCalc.CapaConId> capas))
                {
                    capas = new List<ConsumoFifoCalc.CapaConId>();
                    _capasAlmacen[idArticulo] = capas;
                }

                capas.Add(new ConsumoFifoCalc.CapaConId(Convert.ToInt32(dr.GetValue(1)), dr.GetDecimal(2), dr.GetDecimal(3)));
            }
        }

        /// <summary>
        /// Reads the composite article's own stored cost in the warehouse. It uses the last-cost
        /// column under Ultimo and the average-cost column otherwise. It returns null for a new
        /// article, no warehouse, PEPS, missing columns, no matching row or a null value. A query
        /// error is logged at debug level and also gives null.
        /// </summary>
        private decimal? LeerCostoGuardadoCompuesto(int idArticulo, int idAlmacen)
        {
            // Con PEPS no se lee un costo guardado de Existencias.
            if (idArticulo <= 0 || idAlmacen <= 0 || Metodo == MetodoCosteo.Peps)
            {
                return null;
            }

            string colArt = Col(_colsExistencias, "IdArticulo", "id_articulo");
            string colAlm = Col(_colsExistencias, "IdAlmacen", "id_almacen");
            string colCosto = Metodo == MetodoCosteo.Ultimo
                ? Col(_colsExistencias, "CostoUltimo", "costo_ultimo")
                : Col(_colsExistencias, "CostoPromedio", "costo_promedio");
            if (string.IsNullOrWhiteSpace(colArt) || string.IsNullOrWhiteSpace(colAlm) ||
                string.IsNullOrWhiteSpace(colCosto))
            {
                return null;
            }

            try
            {
                using SqlConnection conn = SqlConnectionFactory.OpenNew();
                using SqlCommand cmd = new SqlCommand(
                $"""
                SELECT TOP 1 CONVERT(DECIMAL(18,4), [{colCosto}])
                FROM dbo.Existencias
                WHERE [{colArt}] = @IdArticulo AND [{colAlm}] = @IdAlmacen
                """, conn);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);

                object res = cmd.ExecuteScalar();
                // ExecuteScalar yields null when no row matches and DBNull when the column is
                // null; both become null.
                return res is null || res == DBNull.Value ? (decimal?)null : Convert.ToDecimal(res);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[AltaRapida] costo guardado del compuesto: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lazily yields one entry per live recipe row. Deleted or detached rows and rows with no
        /// component are skipped, and a null quantity counts as 0. Each unit cost is looked up at
        /// that row's quantity, and the sequence is enumerated again each time a total is computed.
        /// </summary>
        private IEnumerable<RenglonCompuesto> RenglonesDeLaReceta()
        {
            foreach (DataRow row in _dtComponentesCompuestos.Rows)
            {
                if (row.RowState == DataRowState.Deleted ||
                    row.RowState == DataRowState.Detached ||
                    row[ColComponente] is DBNull)
                {
                    continue;
                }

                int idArticulo = Convert.ToInt32(row[ColComponente]);
                decimal cantidad = row["Cantidad"] is DBNull
                    ? 0m
                    : Convert.ToDecimal(row["Cantidad"]);
                yield return new RenglonCompuesto(
                    idArticulo,
                    cantidad,
                    CostoInsumoDe(idArticulo, cantidad).Unitario);
            }
        }

        /// <summary>
        /// The edited article's id goes along with the rows. It is the same id that makes a row
        /// holding the article itself show "No suma" in ComponentesCustomColumnDisplayText.
        /// </summary>
        private decimal CostoTotalComponentes() =>
            CostoCompuesto.Total(RenglonesDeLaReceta(), _idArticuloEdicionActivo);

        /// <summary>
        /// A finished product's production cost is its own cost in the warehouse, taken at quantity
        /// 1. A new article has no id yet and so gets SinCosto.
        /// </summary>
        private CostoInsumo CostoProduccion()
        {
            if (_idArticuloEdicionActivo is not int idArticulo || idArticulo <= 0)
            {
                return new CostoInsumo(0m, OrigenCostoInsumo.SinCosto);
            }

            return CostoInsumoDe(idArticulo, 1m);
        }

        /// <summary>
        /// Builds the caption. With no warehouse it returns a fixed explanation. A finished product
        /// gets its production cost and the recipe sum as reference only. Otherwise the recipe
        /// total is compared with the saved cost after rounding both to two decimals away from
        /// zero: a saved 12.345 becomes 12.35 and matches a total of 12.35, so only the base
        /// message is shown.
        /// </summary>
        private string LeyendaCosto()
        {
            if (IdAlmacenElegido <= 0)
            {
                return
                    "Sin almacén elegido no hay costo: el costo de cada insumo sale de las existencias de un almacén.";
            }

            string origenMetodo = CostoCompuesto.Nombre(CostoCompuesto.OrigenDe(Metodo));
            string nombreAlmacen = string.IsNullOrWhiteSpace(lueAlmacenInv.Text)
                ? "elegido"
                : "«" + lueAlmacenInv.Text.Trim() + "»";
            decimal total = Math.Round(CostoTotalComponentes(), 2, MidpointRounding.AwayFromZero);

            if (!CostoCompuesto.SeDerivaDeLaReceta(EsProductoTerminadoEnFicha))
            {
                CostoInsumo produccion = CostoProduccion();
                if (produccion.Origen == OrigenCostoInsumo.SinCosto)
                {
                    return
                        $"Producto terminado: todavía no tiene costo de producción en el almacén {nombreAlmacen}; lo deja su " +
                        $"primera orden de producción. La suma de la receta ({total:N2}) es solo referencia.";
                }

                // When the production cost came from a different method than the configured one,
                // that other origin is named instead.
                string origenProduccion = produccion.EsDelMetodo(Metodo)
                    ? origenMetodo
                    : CostoCompuesto.Nombre(produccion.Origen);
                return
                    $"Producto terminado: su costo es el de producción, {produccion.Unitario:N2} ({origenProduccion}) en el almacén {nombreAlmacen}. " +
                    $"La suma de la receta ({total:N2}) es solo referencia: guardar no lo cambia.";
            }

            string mensaje = $"Costo de cada insumo: {origenMetodo} del almacén {nombreAlmacen}.";

            // With no saved cost or a new article there is nothing to compare.
            if (_costoGuardadoCompuesto is null || _idArticuloEdicionActivo is null)
            {
                return mensaje;
            }

            decimal guardado = Math.Round(_costoGuardadoCompuesto.Value, 2, MidpointRounding.AwayFromZero);
            if (guardado == total)
            {
                return mensaje;
            }

            // A total of 0 here means no ingredient had a cost in this warehouse, so the saved
            // cost is shown alone.
            if (total <= 0m)
            {
                return
                    $"{mensaje} Ningún insumo tiene costo en este almacén (la receta da 0.00); el costo guardado es {guardado:N2}.";
            }

            return
                $"{mensaje} El costo guardado es {guardado:N2}; al guardar queda en {total:N2}, lo que da la receta hoy.";
        }

        /// <summary>
        /// The caption and its height are assigned only when they differ, so an unchanged legend
        /// does not reassign the view's properties.
        /// </summary>
        private void PintarLeyendaCosto()
        {
            string leyenda = LeyendaCosto();
            if (!string.Equals(
                viewComponentesCompuestos.ViewCaption, leyenda, StringComparison.Ordinal))
            {
                viewComponentesCompuestos.ViewCaption = leyenda;
            }

            // Two lines of the caption font plus 10: a font height of 15.2 gives ceil 16, then 16
            // × 2 + 10 = 42.
            int altura = (int)Math.Ceiling(
                viewComponentesCompuestos.Appearance.ViewCaption.GetFont().GetHeight()) * 2 + 10;
            if (viewComponentesCompuestos.ViewCaptionHeight != altura)
            {
                viewComponentesCompuestos.ViewCaptionHeight = altura;
            }
        }

        /// <summary>
        /// Returns one warning per repeated ingredient, and none when the article is not composite.
        /// Pending edits are posted first so a component or quantity still being typed is counted.
        /// Rows are read by visible handle and passed with cost 0, since cost plays no part in the
        /// check.
        /// </summary>
        private List<string> AvisosInsumoRepetido()
        {
            List<string> avisos = new List<string>();
            if (!chkEsCompuesto.Checked)
            {
                return avisos;
            }

            viewComponentesCompuestos.PostEditor();
            viewComponentesCompuestos.UpdateCurrentRow();
            List<RenglonCompuesto> renglones = new List<RenglonCompuesto>();
            List<int> indices = new List<int>();
            for (int handle = 0; handle < viewComponentesCompuestos.RowCount; handle++)
            {
                // Non-data handles, such as group rows, are left out so positions in renglones
                // match the rows the user counts.
                if (!viewComponentesCompuestos.IsDataRow(handle))
                {
                    continue;
                }

                object idComp = viewComponentesCompuestos.GetRowCellValue(handle, ColComponente);
                object cant = viewComponentesCompuestos.GetRowCellValue(handle, "Cantidad");
                int idArt = idComp is null || idComp == DBNull.Value ? 0 : Convert.ToInt32(idComp);
                decimal c = cant is null || cant == DBNull.Value ? 0m : Convert.ToDecimal(cant);
                renglones.Add(new RenglonCompuesto(idArt, c, 0m));
                indices.Add(handle);
            }

            IReadOnlyList<InsumoRepetido> repetidos =
                CostoCompuesto.Repetidos(renglones, _idArticuloEdicionActivo);
            foreach (InsumoRepetido repetido in repetidos)
            {
                // Shows the component's code when _dtArticulosComponentes has it, otherwise its id
                // as text.
                string clave = _dtArticulosComponentes.AsEnumerable()
                    .Where(x => x.Field<int>("IdArticulo") == repetido.IdComponente)
                    .Select(x => x.Field<string>("Clave"))
                    .FirstOrDefault() ?? repetido.IdComponente.ToString();
                string nombre = NombreComponente(repetido.IdComponente);

                avisos.Add(
                    $"Componentes: el insumo «{clave} · {nombre}» está en los renglones " +
                    $"{CostoCompuesto.RenglonesEnTexto(repetido.Renglones)}. La receta lleva cada insumo una sola vez: " +
                    $"deje uno con la cantidad total y, en los demás, elija el insumo correcto o quítelos con " +
                    $"«Quitar componente(s)».");
            }

            if (repetidos.Count > 0)
            {
                // Renglones holds 1-based positions into renglones, hence the -1 to reach indices.
                // For a first duplicate on rows 2 and 5, indices[4] gives the handle of the fifth
                // data row. Focus then lands on its quantity so the user can merge the amounts.
                int handle = indices[repetidos[0].Renglones[repetidos[0].Renglones.Count - 1] - 1];
                viewComponentesCompuestos.FocusedRowHandle = handle;
                GridColumn colCant = viewComponentesCompuestos.Columns.ColumnByFieldName("Cantidad");
                if (colCant is not null)
                {
                    viewComponentesCompuestos.FocusedColumn = colCant;
                }
            }

            return avisos;
        }

        /// <summary>
        /// Names come from _nombreComponente; an id not found there is reported as an article that
        /// no longer exists.
        /// </summary>
        private string NombreComponente(int idArticulo) =>
            _nombreComponente.TryGetValue(idArticulo, out string nombre)
                ? nombre
                : $"Artículo que ya no existe (Id {idArticulo})";

        /// <summary>
        /// Does nothing unless the article is composite. It re-reads the composite's saved cost for
        /// the current article and warehouse before recalculating, so the legend compares against
        /// the stored figure for that warehouse.
        /// </summary>
        private void RefrescarCostosComponentes()
        {
            if (!chkEsCompuesto.Checked)
            {
                return;
            }

            _costoGuardadoCompuesto = _idArticuloEdicionActivo is null
                ? null
                : LeerCostoGuardadoCompuesto(_idArticuloEdicionActivo.Value, IdAlmacenElegido);

            RecalcularCostoCompuestoUI();
        }

        /// <summary>
        /// Supplies the Nombre, Costo unitario and Importe cells for each row as the grid reads
        /// them. A row without a component shows all three empty. Errors are logged at debug level
        /// and leave the cell empty.
        /// </summary>
        private void ComponentesCustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            if (!e.IsGetData || e.Row is not DataRowView row)
            {
                return;
            }

            if (e.Column.FieldName != ColCostoUnitario &&
                e.Column.FieldName != ColImporte &&
                e.Column.FieldName != ColNombre)
            {
                return;
            }

            try
            {
                if (row[ColComponente] is DBNull)
                {
                    e.Value = null;
                    return;
                }

                int idArticulo = Convert.ToInt32(row[ColComponente]);
                if (e.Column.FieldName == ColNombre)
                {
                    e.Value = NombreComponente(idArticulo);
                    return;
                }

                decimal cantidad = row["Cantidad"] is DBNull
                    ? 0m
                    : Convert.ToDecimal(row["Cantidad"]);
                // The unit cost is looked up at this row's quantity, which changes the result
                // under PEPS.
                decimal costo = CostoInsumoDe(idArticulo, cantidad).Unitario;

                if (e.Column.FieldName == ColCostoUnitario)
                {
                    e.Value = costo;
                    return;
                }

                // El renglón que no cuenta para el costo queda sin importe.
                e.Value = CostoCompuesto.Cuenta(idArticulo, cantidad, _idArticuloEdicionActivo)
                    ? CostoCompuesto.Importe(cantidad, costo)
                    : null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[AltaRapida] costo del renglón: {ex.Message}");
            }
        }

        // Costo unitario de cada artículo en la lista de componentes.
        private void ListaComponentesCustomUnboundColumnData(
            object sender, CustomColumnDataEventArgs e)
        {
            if (!e.IsGetData || e.Column.FieldName != ColCostoUnitario || e.Row is not DataRowView row)
            {
                return;
            }

            if (row["IdArticulo"] is DBNull)
            {
                return;
            }

            e.Value = CostoInsumoDe(Convert.ToInt32(row["IdArticulo"]), 1m).Unitario;
        }

        private void ComponentesCustomSummaryCalculate(
            object sender, DevExpress.Data.CustomSummaryEventArgs e)
        {
            // Both footer items are Custom, so their values are set only at the Finalize stage.
            // The start and per-row calculate calls are ignored.
            if (e.SummaryProcess != DevExpress.Data.CustomSummaryProcess.Finalize ||
                e.Item is not GridColumnSummaryItem item)
            {
                return;
            }

            try
            {
                if (item == _pieCostoTotal)
                {
                    e.TotalValue = CostoTotalComponentes();
                }
                else if (item == _pieRotuloTotal)
                {
                    // The label follows where the cost comes from: "Costo total" when the recipe
                    // sets it, "Suma de la receta" when the article is a finished product costed
                    // by production.
                    e.TotalValue = CostoCompuesto.SeDerivaDeLaReceta(EsProductoTerminadoEnFicha)
                        ? "Costo total"
                        : "Suma de la receta";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[AltaRapida] pie de componentes: {ex.Message}");
            }
        }

        /// <summary>
        /// Overrides cell text for data rows that have a component. The unit cost is shown through
        /// TextoCosto, which gets the whole CostoInsumo with its origin and not just the number. An
        /// empty amount gets an explanation instead of a blank.
        /// </summary>
        private void ComponentesCustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.IsForGroupRow || e.IsForFilter || e.Column is null ||
                sender is not ColumnView view || e.ListSourceRowIndex < 0)
            {
                return;
            }

            object idComp = view.GetListSourceRowCellValue(e.ListSourceRowIndex, ColComponente);
            if (idComp is null || idComp == DBNull.Value)
            {
                return;
            }

            int id = Convert.ToInt32(idComp);
            if (e.Column.FieldName == ColCostoUnitario)
            {
                object cantCelda = view.GetListSourceRowCellValue(e.ListSourceRowIndex, "Cantidad");
                decimal cant = cantCelda is null || cantCelda == DBNull.Value ? 0m : Convert.ToDecimal(cantCelda);
                e.DisplayText = TextoCosto(CostoInsumoDe(id, cant));
                return;
            }

            if (e.Column.FieldName != ColImporte)
            {
                return;
            }

            // An amount with a value keeps its normal N4 formatting.
            if (e.Value is not null && e.Value != DBNull.Value)
            {
                return;
            }

            // An empty amount on the row holding the article itself is explained as not adding to
            // the total. Any other empty amount is shown as a missing quantity.
            e.DisplayText = id == _idArticuloEdicionActivo
                ? "No suma: es el mismo artículo"
                : "Falta la cantidad";
        }
    }
}

/*
 * Turns the rows already shown in the grid into a DevExpress chart, and also handles email,
 * export, sales goals and drill-down from a row. PintarGrafica reads the grid's DataTable, picks
 * the metric and view from the combo boxes, and hands labelled rows to one of four painters (axis,
 * sales vs cost vs profit, pie share, running total). Labels and titles come from the
 * `_ejeConsultado` grouping fields and the `_desdeConsultado`/`_hastaConsultado` dates stored by
 * the last query, not from the current controls. So the chart, email and export describe what was
 * actually queried. AgregarMeta is static: it adds goal and progress columns to a table using a
 * Peticion.
 */
using System.Data;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Estadisticas;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Ventas
{
    /// <summary>
    /// Formas distintas de leer el mismo periodo. El agrupador obliga a mirar
    /// un solo eje; la vista deja compararlo contra si mismo en el tiempo o
    /// contra otro renglon, que es lo que un dueno realmente pregunta.
    /// </summary>
    public sealed partial class FrmReporteTotalesVentas : DevExpress.XtraEditors.XtraForm
    {
        private void PintarGrafica()
        {
            // Both collections are cleared first so each call fully replaces the previous drawing,
            // including when it ends early with only a notice title.
            _chart.Series.Clear();
            _chart.Titles.Clear();
            DataTable? dt = _grid.DataSource as DataTable;
            // With no table or no rows, only a title is drawn; `_avisoSinCifras` decides whether
            // the user is pointed to the footer or told to run the query first.
            if (dt == null || dt.Rows.Count == 0)
            {
                _chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
                {
                    Text = _avisoSinCifras.Length > 0
                        ? "No hay cifras que dibujar para su usuario: el motivo está en el pie de la ventana."
                        : "Consulte primero: la gráfica dibuja lo mismo que la tabla."
                });
                return;
            }

            // Any combo text not in the list, including an empty one, falls back to "Total".
            string metrica = _cboMetrica.Text switch
            {
                "Subtotal" => "Subtotal",
                "Utilidad" => "Utilidad",
                "Costo" => "Costo",
                "Cantidad" => "Cantidad",
                "Tickets" => "Tickets",
                _ => "Total"
            };
            // The sales/cost/profit view always counts as money even if the chosen metric is a
            // count such as Cantidad.
            bool dinero = EsDinero(metrica) || _cboVista.Text == "Ventas vs Costo vs Utilidad";
            // Each row gets its axis label once here, and every painter reuses these same labelled
            // tuples.
            var filas = FilasDeLaGrafica(dt, dinero).Select(r => (Etiqueta: EtiquetaEje(r), Fila: r)).ToList();

            // Any view text not matched, including a plain axis view, falls to PintarEje.
            switch (_cboVista.Text)
            {
                case "Ventas vs Costo vs Utilidad":
                    PintarVentasCostoUtilidad(filas);
                    break;
                case "Participación (pastel)":
                    PintarParticipacion(filas, metrica);
                    break;
                case "Acumulado del periodo":
                    PintarAcumulado(filas, metrica);
                    break;
                default:
                    PintarEje(filas, metrica);
                    break;
            }

            // The legend only appears when there is something to tell apart, such as the
            // previous-period line or the three sales/cost/profit bars.
            _chart.Legend.Visibility = _chart.Series.Count > 1
                ? DevExpress.Utils.DefaultBoolean.True
                : DevExpress.Utils.DefaultBoolean.False;

            // Only XY diagrams have axes; a pie leaves the diagram in another type, so this block
            // is skipped.
            if (_chart.Diagram is DevExpress.XtraCharts.XYDiagram xy)
            {
                // More than eight categories tilt the labels to keep them from overlapping, for
                // example twelve months get -30 degrees.
                xy.AxisX.Label.Angle = filas.Count > 8 ? -30 : 0;
                xy.AxisX.Label.Staggered = false;
                xy.AxisX.GridLines.Visible = false;
                xy.AxisX.Title.Text = EjeTexto();
                xy.AxisX.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
                xy.AxisY.Title.Text = _cboMetrica.Text;
                xy.AxisY.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
                // The axis format follows the metric, not the view, so the sales/cost/profit view
                // with Cantidad still shows whole numbers on the axis.
                xy.AxisY.Label.TextPattern = EsDinero(metrica) ? PatronEjeDinero : "{V:N0}";
                // Un eje que no incluye cero exagera diferencias pequenas entre
                // valores grandes.
                xy.AxisY.WholeRange.AlwaysShowZeroLevel = true;
            }
        }

        private static bool EsDinero(string metrica)
        {
            // Cantidad and Tickets are counts; the other four metrics are amounts of money.
            return metrica is "Total" or "Subtotal" or "Utilidad" or "Costo";
        }

        private static void Rematar(DevExpress.XtraCharts.Series s, bool dinero)
        {
            s.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;
            // Values are only shown on hover; money gets a currency pattern, counts two decimals.
            s.ToolTipPointPattern = dinero ? "{A}: {V:$#,##0.00}" : "{A}: {V:N2}";
        }

        /// <summary>
        /// Builds one label from every grouped field in the row, in query order. Example: grouped
        /// by Hora and DiaSemana with 9 and 1 gives "09:00 · lunes".
        /// </summary>
        private string EtiquetaEje(DataRow r)
        {
            // Una fila por TODO el rango (un solo total) no tiene eje que
            // etiquetar.
            if (_ejeConsultado.Count == 0) return "Periodo";
            List<string> partes = new List<string>();
            foreach (string c in _ejeConsultado)
            {
                // A field missing from the table or null in this row is skipped, not written as
                // empty; if all are skipped the label falls back to "Periodo".
                if (!r.Table.Columns.Contains(c) || r.IsNull(c)) continue;
                object v = r[c];
                // Fecha, Hora and Semana use invariant culture; Mes is written with the current
                // culture, so its month name follows the machine's language.
                partes.Add(c switch
                {
                    "Fecha" => Convert.ToDateTime(v).ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture),
                    "Mes" => Convert.ToDateTime(v).ToString("MMM yyyy"),
                    "Hora" => Convert.ToInt32(v).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":00",
                    "DiaSemana" => NombreDiaSemana(v),
                    "TasaIeps" => TextoTasaIeps(v),
                    "Semana" => "sem " + Convert.ToDateTime(v).ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture),
                    _ => v.ToString() ?? ""
                });
            }
            return partes.Count > 0 ? string.Join(" · ", partes) : "Periodo";
        }

        /// <summary>
        /// Only these four metrics have a previous-period column; Subtotal and Costo yield null,
        /// which turns off the comparison series in PintarEje.
        /// </summary>
        private static string ColumnaAnterior(string metrica) => metrica switch
        {
            "Total" => "TotalAnterior",
            "Cantidad" => "CantidadAnterior",
            "Utilidad" => "UtilidadAnterior",
            "Tickets" => "TicketsAnterior",
            _ => null!
        };
        // ================================================================
        //  Correo: el MISMO reporte que se ve, por el mismo camino
        // ================================================================

        private async Task EnviarPorCorreo()
        {
            // Checks the view's row count, so a grid filtered down to nothing also blocks sending.
            if (_view.RowCount <= 0)
            {
                XtraMessageBox.Show(this, _avisoSinCifras.Length > 0
                        ? "No hay nada que enviar. " + _avisoSinCifras
                        : "Primero consulte: no hay nada que enviar.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The period and file name come from the stored query dates, not from the date
            // pickers.
            string per = $"{_desdeConsultado:dd/MM/yyyy} al {_hastaConsultado:dd/MM/yyyy}";
            // The button stays disabled during the await to prevent a second send of the same
            // report.
            _btnCorreo.Enabled = false;
            try
            {
                // The chart is only attached when it has series; a chart holding only the no-data
                // title is sent as null.
                await IxriZo.Consultas.Estadisticas.EstadisticasEmailHelper.EnviarReporteAsync(
                    $"{Text} por {EjeTexto()} — {per}",
                    $"TotalesDeVentas_{_desdeConsultado:yyyyMMdd}_{_hastaConsultado:yyyyMMdd}",
                    "TotalesVentas",
                    _view, _grid, _chart.Series.Count > 0 ? new[] { _chart } : null,
                    _lblEstado.Text, s => Estado(s), null);
            }
            finally
            {
                // The form can be closed while the send is awaited, so the button is only touched
                // if it still exists.
                if (!IsDisposed) _btnCorreo.Enabled = true;
            }
        }

        // ================================================================
        //  Metas de ventas
        // ================================================================

        /// <summary>
        /// Si la tabla se agrupo por dia (meta diaria) o por mes (meta mensual),
        /// le pone a cada fila su propia meta y el % de cumplimiento sobre esa
        /// meta. Devuelve si se agregaron las columnas, la etiqueta del tipo de
        /// meta y un aviso para el pie.
        /// </summary>
        private static (bool, string, string) AgregarMeta(DataTable dt, Peticion p)
        {
            // No goal type requested: no columns, and the request's own notice becomes the footer
            // text.
            if (p.TipoMeta == null) return (false, "", p.AvisoMeta);
            bool diaria = p.TipoMeta == "Diario";
            // Daily goals match rows by Fecha, monthly goals by Mes; a table grouped another way
            // cannot be matched and gets nothing, with no notice.
            string colClave = diaria ? "Fecha" : "Mes";
            if (!dt.Columns.Contains(colClave)) return (false, "", "");
            try
            {
                // Null keys are left out, and times are dropped so each key matches the resolver's
                // date keys.
                List<DateTime> fechas = dt.AsEnumerable()
                    .Where(r => !r.IsNull(colClave))
                    .Select(r => Convert.ToDateTime(r[colClave]).Date)
                    .ToList();
                var resueltas = MetasVentasService.ResolverPorPeriodo(p.TipoMeta, p.TiendasMeta, p.TodasMeta,
                    fechas, out bool hayHistorial);
                // With no goal history at all, nothing is added and no notice is given.
                if (!hayHistorial) return (false, "", "");
                string etiq = p.TipoMeta.ToLowerInvariant();
                // At most two distinct reasons are kept so the footer stays short; a third reason
                // is silently dropped.
                List<string> motivos = resueltas.Values.Where(m => !m.Hay && m.Motivo.Length > 0)
                    .Select(m => m.Motivo).Distinct().Take(2).ToList();
                string txt = motivos.Count == 0 ? "" : " (" + string.Join("; ", motivos) + ")";
                // If not one period has a goal, the columns are not added at all rather than left
                // empty.
                if (!resueltas.Values.Any(m => m.Hay))
                    return (false, "", $"sin meta {etiq} que comparar en el periodo{txt}: la columna de meta no se pinta");
                dt.Columns.Add("Meta", typeof(decimal));
                dt.Columns.Add("AvanceMetaPct", typeof(decimal));
                int sinMeta = 0;
                foreach (DataRow r in dt.Rows)
                {
                    // Rows whose key is null, not resolved, or resolved without a goal keep Meta
                    // and AvanceMetaPct as DBNull and are counted for the footer.
                    if (r.IsNull(colClave) || !resueltas.TryGetValue(Convert.ToDateTime(r[colClave]).Date, out MetaResuelta meta) || !meta.Hay)
                    {
                        sinMeta++;
                        continue;
                    }
                    // A null Total counts as zero sales, so the row still shows its goal and the
                    // percent from zero.
                    decimal tot = r.IsNull("Total") ? 0 : Convert.ToDecimal(r["Total"]);
                    r["Meta"] = meta.Monto;
                    r["AvanceMetaPct"] = MetaVentasCalculo.PorcentajeCumplimiento(tot, meta.Monto);
                }
                // Example: three of thirty days without a daily goal returns true, "diario" and "3
                // renglón(es) sin meta diario que comparar".
                return (true, etiq, sinMeta == 0 ? "" : $"{sinMeta} renglón(es) sin meta {etiq} que comparar{txt}");
            }
            catch (Exception ex)
            {
                // The error is logged and its folio is shown in the footer instead of breaking the
                // query.
                string f = IxriZo.Diagnostico.ErroresUi.Registrar("FrmReporteTotalesVentas.Meta", ex);
                return (false, "", "no se pudo leer la meta de ventas (folio " + f + "): la columna de meta no se pinta");
            }
        }

        private void BajarAlDetalle()
        {
            try
            {
                int fila = _view.FocusedRowHandle;
                // A negative handle means no focused data row, as with a group row, so nothing
                // opens.
                if (fila < 0) return;
                // Returns null when the grid has no such column, so the same checks work for any
                // grouping.
                object Celda(string col) { GridColumn c = _view.Columns[col]!; return c == null ? null! : _view.GetRowCellValue(fila, c); }

                object clave = Celda("Clave");
                // A row with an article key opens that article's kardex instead of the sales
                // detail.
                if (clave != null && clave != DBNull.Value && clave.ToString()!.Length > 0)
                {
                    // The key is looked up before the permission check, so an unknown key reports
                    // the missing article first.
                    int idArt = IdArticuloPorClave(clave.ToString()!);
                    if (idArt <= 0)
                    {
                        XtraMessageBox.Show(this, $"No se encontró el artículo con clave «{clave}».",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_KARDEX", "Ver el kardex del artículo")) return;
                    using var art = new IxriZo.Inventario.KardexFrm(idArt);
                    art.ShowDialog(this);
                    return;
                }

                // Defaults to the whole consulted range; a row with Fecha narrows it to that day,
                // a row with Mes to that month.
                DateTime desde = _desdeConsultado.Date, hasta = _hastaConsultado.Date;
                object fecha = Celda("Fecha"); object mes = Celda("Mes");
                if (fecha != null && fecha != DBNull.Value) desde = hasta = Convert.ToDateTime(fecha).Date;
                else if (mes != null && mes != DBNull.Value)
                {
                    DateTime m = Convert.ToDateTime(mes).Date;
                    desde = new DateTime(m.Year, m.Month, 1);
                    // The last day is the first of next month minus one, so a February row in a
                    // leap year spans day 1 to 29.
                    hasta = desde.AddMonths(1).AddDays(-1);
                }
                if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_RPT_VENTAS", "Ver el detalle de las ventas")) return;
                using var detalle = new DetalleVentasFrm(desde, hasta);
                detalle.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.BajarAlDetalle",
                    "No se pudo abrir el detalle del renglón.", ex);
            }
        }

        private static int IdArticuloPorClave(string clave)
        {
            // The value goes through a parameter, not text pasted into the query.
            using var cn = SqlConnectionFactory.OpenNew("IdArticuloPorClave");
            using var cmd = new SqlCommand("SELECT TOP 1 IdArticulo FROM dbo.Articulos WHERE Clave = @c", cn);
            cmd.Parameters.AddWithValue("@c", clave);
            object? id = cmd.ExecuteScalar();
            // No match or a null id gives 0, which the caller treats as article not found.
            return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
        }
        /// <summary>
        /// Dia de la semana 1 (lunes) .. 7 (domingo) a palabra.
        /// </summary>
        private static string NombreDiaSemana(object valor)
        {
            int dow = Convert.ToInt32(valor);
            string[] dias = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };
            // Values outside 1..7 are shown as their own text, not as a day name.
            return dow >= 1 && dow <= 7 ? dias[dow - 1] : valor.ToString() ?? "";
        }

        private static string TextoTasaIeps(object valor)
        {
            if (valor == null || valor == DBNull.Value) return "(sin IEPS)";
            decimal t = Convert.ToDecimal(valor);
            // A rate of zero or less is shown the same as a null rate.
            if (t <= 0) return "(sin IEPS)";
            // The rate is a fraction: 0.08 gives "8 %", 0.265 gives "26.5 %".
            return (t * 100m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " %";
        }

        private static bool Tiene(List<(string Etiqueta, DataRow Fila)> filas, string col)
        {
            // Looks only at the table of the first row; an empty list is false.
            return filas.Count > 0 && filas[0].Fila.Table.Columns.Contains(col);
        }

        private static decimal Valor(DataRow r, string col)
        {
            // A missing column or a null value counts as zero, so painters can ask for any metric
            // without checking.
            return r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDecimal(r[col]) : 0;
        }

        private ViewType TipoElegido()
        {
            // Unknown or empty chart type text draws bars.
            return _cboTipo.Text switch
            {
                "Líneas" => ViewType.Line,
                "Áreas" => ViewType.Area,
                "Pastel" => ViewType.Pie,
                _ => ViewType.Bar
            };
        }

        /// <summary>
        /// Draws the chosen metric with the chosen chart type, trimmed to `tope` categories plus an
        /// "Otros" point holding the sum of the rest.
        /// </summary>
        private void PintarEje(List<(string Etiqueta, DataRow Fila)> filas, string metrica, int tope = 30)
        {
            DevExpress.XtraCharts.Series s = new DevExpress.XtraCharts.Series(_cboMetrica.Text, TipoElegido());
            // Example: 35 rows with tope 30 keep the 30 largest in their original order; the other
            // 5 are summed into restante.
            var (dibujadas, omitidos, restante) = Recortar(filas, metrica, tope);
            foreach (var (Etiqueta, Fila) in dibujadas)
                s.Points.Add(new DevExpress.XtraCharts.SeriesPoint(Etiqueta, (double)Valor(Fila, metrica)));
            if (omitidos > 0)
                s.Points.Add(new DevExpress.XtraCharts.SeriesPoint(
                    $"Otros ({omitidos})", (double)restante));
            Rematar(s, EsDinero(metrica));
            _chart.Series.Add(s);

            // Con el comparativo activo va una segunda serie con el mismo eje
            // contra el periodo anterior.
            string anterior = ColumnaAnterior(metrica)!;
            // The comparison line needs the comparison to have been active in the query, a
            // previous-period column for this metric, and that column in the rows.
            bool conAnterior = _comparandoEnConsulta && anterior != null && Tiene(dibujadas, anterior);
            if (conAnterior)
            {
                DevExpress.XtraCharts.Series sa = new DevExpress.XtraCharts.Series("Año anterior", ViewType.Line);
                foreach (var (Etiqueta, Fila) in dibujadas)
                    sa.Points.Add(new DevExpress.XtraCharts.SeriesPoint(Etiqueta, (double)Valor(Fila, anterior)));
                if (omitidos > 0)
                    sa.Points.Add(new DevExpress.XtraCharts.SeriesPoint($"Otros ({omitidos})", 0));
                Rematar(sa, EsDinero(metrica));
                _chart.Series.Add(sa);
            }
            // The title states the comparison dates and how many rows went into "Otros", so the
            // chart explains its own trimming.
            _chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
            {
                Text = _cboMetrica.Text + " por " + EjeTexto()
                    + (conAnterior ? $"  ·  contra {_antDesde:dd/MM/yyyy}–{_antHasta:dd/MM/yyyy}" : "")
                    + (omitidos > 0 ? $"  (los {dibujadas.Count} de mayor peso; {omitidos} más van en «Otros»)" : "")
            });
        }

        private void PintarVentasCostoUtilidad(List<(string Etiqueta, DataRow Fila)> filas, int tope = 30)
        {
            // Rows are ranked by Total even though the bars show Subtotal, Costo and Utilidad, and
            // the omitted rows are dropped with no "Otros" bar.
            var (dibujadas, omitidos, _) = Recortar(filas, "Total", tope);
            foreach (string m in new[] { "Subtotal", "Costo", "Utilidad" })
            {
                DevExpress.XtraCharts.Series s = new DevExpress.XtraCharts.Series(
                    m == "Subtotal" ? "Venta (sin impuestos)" : m, ViewType.Bar);
                foreach (var (Etiqueta, Fila) in dibujadas)
                    s.Points.Add(new DevExpress.XtraCharts.SeriesPoint(Etiqueta, (double)Valor(Fila, m)));
                Rematar(s, EsDinero(m));
                _chart.Series.Add(s);
            }
            _chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
            {
                Text = "Venta, costo y utilidad por " + EjeTexto()
                    + (omitidos > 0 ? $"  (se dibujan los {dibujadas.Count} de mayor venta; {omitidos} más quedan fuera)" : "")
            });
        }

        /// <summary>
        /// No trimming here: a running total needs every row in order. Example: 100, 50, -20 give
        /// 100, 150, 130.
        /// </summary>
        private void PintarAcumulado(List<(string Etiqueta, DataRow Fila)> filas, string metrica)
        {
            DevExpress.XtraCharts.Series s = new DevExpress.XtraCharts.Series(
                _cboMetrica.Text + " acumulado", ViewType.Line);
            decimal acum = 0;
            foreach (var (Etiqueta, Fila) in filas)
            {
                acum += Valor(Fila, metrica);
                s.Points.Add(new DevExpress.XtraCharts.SeriesPoint(Etiqueta, (double)acum));
            }
            Rematar(s, EsDinero(metrica));
            _chart.Series.Add(s);
            _chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle { Text = _cboMetrica.Text + " acumulado del periodo" });
        }

        /// <summary>
        /// Con mas valores que el tope deja los de mayor peso, en su orden, y
        /// devuelve cuantos quedaron fuera y cuanto suman.
        /// </summary>
        private static (List<(string, DataRow)> dibujadas, int omitidos, decimal restante) Recortar(
            List<(string Etiqueta, DataRow Fila)> filas, string metrica, int tope = 30)
        {
            // At or under the limit the same list is returned, with nothing omitted.
            if (filas.Count <= tope) return (filas, 0, 0);
            // On ties at the cut, the stable sort keeps the earlier rows.
            var top = filas.OrderByDescending(f => Valor(f.Fila, metrica)).Take(tope).ToList();
            // Each tuple holds its DataRow, so rows are told apart even when their labels match.
            var resto = filas.Except(top).ToList();
            // Filtering the original list, not returning `top`, keeps the axis in its query order
            // instead of value order.
            return (filas.Where(f => top.Contains(f)).ToList(), resto.Count, resto.Sum(f => Valor(f.Fila, metrica)));
        }

        private string EjeTexto()
        {
            // No grouping means the query returned one total row for the whole range.
            if (_ejeConsultado.Count == 0) return "el periodo completo (un solo renglón)";
            List<string> partes = new List<string>();
            foreach (string c in _ejeConsultado)
            {
                // Clave is left out of the axis name, so grouping by Clave alone reads as the
                // whole period.
                if (c == "Clave") continue;
                partes.Add(c switch
                {
                    "Fecha" => "día",
                    "Mes" => "mes",
                    "Hora" => "hora",
                    "DiaSemana" => "día de la semana",
                    "TasaIeps" => "tasa de IEPS",
                    "Semana" => "semana",
                    "Cajero" => "cajero",
                    "Vendedor" => "vendedor",
                    "Tienda" => "tienda",
                    "Almacen" => "almacén",
                    "Caja" => "caja",
                    "Articulo" => "artículo",
                    "Categoria" => "categoría",
                    "Familia" => "familia",
                    "Subfamilia" => "subfamilia",
                    "Cliente" => "cliente",
                    "Tipo" => "tipo",
                    "Proveedor" => "proveedor",
                    _ => c.ToLowerInvariant()
                });
            }
            return partes.Count > 0 ? string.Join(" · ", partes) : "el periodo completo (un solo renglón)";
        }

        private void Exportar(string tipo)
        {
            // As with email, a filtered-empty grid counts as nothing to export.
            if (_view.RowCount <= 0)
            {
                XtraMessageBox.Show(this, _avisoSinCifras.Length > 0
                        ? "No hay datos que exportar. " + _avisoSinCifras
                        : "Primero consulte: no hay datos que exportar.", this.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string ext = tipo == "pdf" ? ".pdf" : ".xlsx";
            // The time from HorarioSistema goes into the default name, so two exports do not
            // suggest the same file.
            string base0 = $"TotalesDeVentas_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}{ext}";
            string? fileName = PdfExportHelper.ResolverRutaExport(tipo == "pdf" ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx", base0);
            // A null path means the user cancelled the save dialog.
            if (fileName == null) return;
            try
            {
                // Encabezado con los criterios consultados, no los que tenga
                // la ventana en este momento.
                string sub = $"{Text} por {EjeTexto()} — {_desdeConsultado:dd/MM/yyyy} al {_hastaConsultado:dd/MM/yyyy}"
                    + (_comparandoEnConsulta ? $" · contra {_antDesde:dd/MM/yyyy} al {_antHasta:dd/MM/yyyy}" : "")
                    + ((_costeoConsultado.Length) > 0 ? " · costeado con " + _costeoConsultado : "")
                    + (_restarDevConsultado ? " · neto de devoluciones"
                                      : " · sin restar devoluciones");
                if (tipo == "pdf") PdfExportHelper.ExportarPdf(_grid, fileName, sub);
                else PdfExportHelper.ExportarXlsx(_grid, fileName, sub);
                XtraMessageBox.Show(this, $"Archivo generado:\n" + fileName, "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The file path is passed along so the error report shows which file failed.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.Exportar", tipo == "pdf" ? "No se pudo generar el archivo PDF del reporte." : "No se pudo generar el archivo de Excel del reporte.", ex, fileName);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // `components` can be null when the form created no designer components.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

    }
}

#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    // ── Horas y días de más venta ────────────────────────────────────────
    // Para cada hora del día (filas) y cada día de la semana (columnas)
    // muestra, en cuadricula, con un degradado de verde, cuánto se vende.
    public sealed partial class FrmReporteHeatmap : XtraForm
    {
        private const string Titulo = "Horas y días de más venta";
        private const string TextoConsultar = "Consultar";

        public FrmReporteHeatmap()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // ── Presentacion ─────────────────────────────────────────────────
        private void ConfigurarUi()
        {
            var hoy = HorarioSistema.Ahora().Date;
            // The default period runs from the first of the current month to today.
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;

            // Si el contenido (filtros + grid) no cabe en el form, se activa
            // el scroll.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        // ── Eventos ──────────────────────────────────────────────────────
        private void FrmReporteHeatmap_Load(object? sender, EventArgs e)
        {
            // Una falla cargando los combos (salas o cajas) no deja al cajero
            // sin el reporte: se informa y queda el filtro por defecto.
            try
            {
                // Stores load before registers. Registers start with no store filter.
                ReporteFiltros.CargarTiendas(cboTiendas);
                ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteHeatmap.Load",
                    "No se pudieron cargar las tiendas y las cajas del filtro.", ex);
            }
        }

        // Cambiar de sala actualiza la lista de sus cajas.
        private void cboTiendas_EditValueChanged(object? sender, EventArgs e)
        {
            // The register list follows the stores that are checked.
            ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
        }

        private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

        private bool _consultando;
        private decimal _max;

        // La consulta va en otro hilo para no congelar la pantalla.
        private async void Consultar()
        {
            // This guard is set before the await, so a second click during the query does nothing.
            if (_consultando)
                return;
            if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hastaRaw)
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Times are dropped so the comparison and the query work on whole days.
            var hasta = hastaRaw.Date;
            desde = desde.Date;
            if (hasta < desde)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo " +
                    "y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Index 0 is "Importe" because of the item order in the designer. Reordering the items
            // flips the measure.
            bool importe = cboMedida.SelectedIndex == 0; // "Importe" | "Tickets"
            // Filters are read here, on the UI thread. Leer runs in the background and must not
            // touch controls.
            string candado = ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas);
            var cajas = ReporteFiltros.Seleccionados(cboCajas);

            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            Estado("Consultando las ventas del periodo…");

            try
            {
                var (dt, maximo) = await Task.Run(() => Leer(desde, hasta, importe, candado, cajas));
                // The form may have been closed while the query ran. Touching its controls after
                // that would throw.
                if (IsDisposed)
                    return;
                Pintar(dt, maximo, importe);
            }
            catch (Exception ex)
            {
                // Same check as above. A closed form must not show errors or change controls.
                if (IsDisposed)
                    return;
                // Clearing _max makes the cell style return early, so no stale shading is left on
                // an emptied grid.
                _max = 0m;
                grid.DataSource = null;
                var folio = ErroresUi.Mostrar(this, "FrmReporteHeatmap.Consultar",
                    "No se pudo consultar la venta por hora y día de la semana.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a " +
                       "presionar Consultar.", ColorSemantico.Neutro);
            }
            finally
            {
                // The flag is reset even if the form is closed. The controls are reset only if it
                // is still open.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        // ── Lectura de datos (hilo en segundo plano) ─────────────────────
        private static (DataTable dt, decimal max) Leer(DateTime desde, DateTime hasta, bool importe,
            string candado, List<int> cajas)
        {
            // One connection serves both the column checks and the query. It is closed when Leer
            // returns or throws.
            using var cn = Helpers.SqlConnectionFactory.OpenNew("Leer");
            bool hayCaja = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja");
            // La hora sale de Ventas.Hora si la columna existe; si no, de
            // v.Fecha.
            string exprHora = ReporteFiltros.ColExiste(cn, "Ventas", "Hora")
                ? "v.Hora"
                : "v.Fecha";
            // Filtro por caja; en los esquemas sin IdCaja no se filtra por
            // caja.
            string caja = hayCaja ? ReporteFiltros.InClause("v.IdCaja", cajas) : "";
            // @@DATEFIRST normaliza el día de la semana: con
            // (n + @@DATEFIRST + 5) % 7, lunes->0 ... domingo->6 con cualquier
            // DATEFIRST.
            string diaSemana = "((DATEPART(WEEKDAY, v.Fecha) + @@DATEFIRST + 5) % 7)";
            // Both measures are cast to decimal(18,2) so the column type is the same for importe
            // and tickets.
            string valor = importe ? "SUM(ISNULL(v.Total,0))" : "COUNT(*)";
            string sql = $@"
                    SELECT DATEPART(HOUR, {exprHora}) AS Hora,
                           {diaSemana} AS Dia,
                           CAST({valor} AS decimal(18,2)) AS Valor
                    FROM dbo.Ventas v
                    WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){candado}{caja}
                    GROUP BY DATEPART(HOUR, {exprHora}), {diaSemana}";

            var fuente = new DataTable();
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn))
            {
                cmd.Parameters.AddWithValue("@desde", desde);
                cmd.Parameters.AddWithValue("@hasta", hasta);
                new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(fuente);
            }

            // Se arma la tabla: una fila por cada hora del día con venta
            // (00-23) y siete columnas, una por día de la semana en orden
            // "Lun a Dom".
            var dt = new DataTable();
            dt.Columns.Add("Hora", typeof(string));
            foreach (var dia in Dias)
                dt.Columns.Add(dia, typeof(decimal));

            // Hour/day pairs the query did not return keep the default 0.
            var celdas = new decimal[24, 7];
            var hayHora = new bool[24];
            decimal maximo = 0m;
            foreach (DataRow r in fuente.Rows)
            {
                int hora = Convert.ToInt32(r["Hora"]);
                int dia = Convert.ToInt32(r["Dia"]);
                // A day or hour outside the 7×24 grid would overflow the array, so that row is
                // skipped.
                if (hora < 0 || hora > 23 || dia < 0 || dia > 6)
                    continue;
                decimal v = r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]);
                celdas[hora, dia] = v;
                // A row appears only if at least one of its days is non-zero. An hour with only
                // zero sums, such as a day of returns cancelling sales, is dropped.
                hayHora[hora] = hayHora[hora] || v != 0m;
                if (v > maximo)
                    maximo = v;
            }
            for (int h = 0; h < 24; h++)
            {
                if (!hayHora[h])
                    continue; // hora sin ventas en todo el periodo → se omite la fila
                var row = dt.NewRow();
                row["Hora"] = $"{h:00}:00";
                for (int d = 0; d < 7; d++)
                    row[Dias[d]] = celdas[h, d];
                dt.Rows.Add(row);
            }
            return (dt, maximo);
        }

        // ── Render y estado ──────────────────────────────────────────────
        private void Pintar(DataTable dt, decimal maximo, bool importe)
        {
            _max = maximo;
            grid.DataSource = dt;
            // The columns are rebuilt on every query, so the widths, formats and alignment below
            // must be applied after this call.
            view.PopulateColumns();

            var colHora = view.Columns["Hora"];
            if (colHora != null)
            {
                colHora.Width = 60;
                colHora.AppearanceCell.Options.UseTextOptions = true;
                colHora.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            }
            foreach (var dia in Dias)
            {
                var col = view.Columns[dia];
                if (col == null)
                    continue;
                col.DisplayFormat.FormatType = FormatType.Numeric;
                // The format follows the measure: currency with cents for importe, whole numbers
                // for tickets.
                col.DisplayFormat.FormatString = importe ? "$#,##0.00" : "#,##0";
                col.AppearanceCell.Options.UseTextOptions = true;
                col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            }
            view.BestFitColumns();

            // An empty table is still bound above, so the previous result is cleared before this
            // message.
            if (dt.Rows.Count == 0)
            {
                Estado("No hay ventas en el periodo, las tiendas y las cajas elegidas.");
                return;
            }
            Estado(importe
                ? $"Importe vendido por hora y día de la semana. Mientras más intenso el verde, más se vendió; la celda mayor es de {maximo:$#,##0.00}."
                : $"Tickets por hora y día de la semana. Mientras más intenso el verde, más tickets; la celda mayor tiene {maximo:#,##0}.");
        }

        // Estado = la leyenda de lo que se mira. Con tono, va tintado (no es
        // un error); sin tono vuelve a la franja gris por defecto.
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            if (tono.HasValue)
            {
                var (fondo, fg) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = fg;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                // Turning off the Use flags returns the strip to the skin colours instead of
                // leaving the last tint.
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        // Intensidad por celda: COUNT/SUM sobre 0 significa "sin ventas", que
        // se deja en blanco para que resalten los días con actividad.
        private void view_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // _max <= 0 means no data or a failed query, and it also keeps the division below from
            // dividing by zero.
            if (e.Column.FieldName == "Hora" || _max <= 0m)
                return;
            var valor = view.GetRowCellValue(e.RowHandle, e.Column);
            if (valor == null || valor == DBNull.Value)
                return;
            decimal v = Convert.ToDecimal(valor);
            // Zero stays white so that only cells with sales carry any green.
            if (v <= 0m)
            {
                e.Appearance.BackColor = Color.White;
                return;
            }
            // t is the cell's share of the largest cell, capped at 1. For example, v = 50 with
            // _max = 200 gives t = 0.25 and the colour (201, 234, 215). At t = 1 the colour is
            // (39, 174, 96). Each channel moves on a straight line from white.
            double t = Math.Min(1.0, (double)(v / _max));
            int r = (int)(255 - 216 * t); // FF -> 27
            int gColor = (int)(255 - 81 * t); // FF -> AE
            int b = (int)(255 - 159 * t); // FF -> 60
            e.Appearance.BackColor = Color.FromArgb(r, gColor, b);
        }
    }
}

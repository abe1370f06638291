using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Reporte de producción por artículo: qué se produjo o qué se consumió en el periodo, y cuánto.
    ///
    /// No abre ni un documento: lee la producción agrupada por artículo. Un documento cancelado ya
    /// regresó al almacén lo que consumió y lo que produjo, por eso solo cuenta lo aplicado.
    ///
    /// Dos vistas, y no son la misma cosa (docs/PRODUCCION.md): «Lo producido» muestra lo que entró al
    /// almacén—el producto terminado, con el costo acumulado de producirlo; «Lo consumido» muestra lo
    /// que salió—el insumo de la receta, con lo que costó. No se suman entre sí.
    ///
    /// La lectura corre en segundo plano con SegundoPlanoUi, con una conexión nueva por consulta.
    /// </summary>
    public partial class FrmProduccionPorArticulo : XtraForm, IAperturaAutorizada
    {
        private const string Titulo = "Producción por artículo";

        /// <summary>
        /// Estado inicial del reporte: todavía no se ha presionado Consultar.
        /// </summary>
        private const string TextoInicial = "Elija los filtros y presione Consultar.";

        /// <summary>
        /// Sin las columnas de producción no se puede armar nada (degradación elegante: avisar, no reventar).
        /// </summary>
        private const string TextoSinEsquema =
            "Esta base todavía no tiene las órdenes de producción: aplique las migraciones (Administración → Verificar y reparar tablas) y vuelva a abrir esta ventana.";

        private string _permisoAutorizadoAlAbrir;

        private FiltroMovimientosBar _filtros;

        /// <summary>
        /// Lo producido—el producto terminado—o lo consumido—el insumo, por la receta. Selector en
        /// vez de dos reportes: las dos caras del mismo dato no se suman.
        /// </summary>
        private RadioGroup _rgVer;

        /// <summary>
        /// Que Consultar no congele la venta: la lectura corre aparte (docs/PATRONES.md).
        /// </summary>
        private SegundoPlanoUi _segundoPlano;

        /// <summary>
        /// Lo que la base tiene de producción, leído al abrir.
        /// </summary>
        private ProduccionDocumentoConsultaSql.Esquema _esquema;
        private bool _esquemaLeido;
        private bool _negada;
        private bool _consultando;
        private int _consultas;

        /// <summary>
        /// El GridView dibuja este texto cuando la consulta no trajo artículos.
        /// </summary>
        private string _textoVacio = TextoInicial;

        /// <summary>
        /// Qué está puesto en el selector: producido o consumido. Al cambiarlo no se reconsulta solo: se
        /// limpia el resultado y se espera a Consultar.
        /// </summary>
        internal enum Ver
        {
            Producido,
            Consumido,
        }

        /// <summary>
        /// Lo elegido, de una pieza.
        /// </summary>
        private sealed record Consulta(
            Ver Ver,
            string Where,
            string WhereSinFecha,
            DateTime Desde,
            DateTime Hasta,
            bool VerCostos);

        public FrmProduccionPorArticulo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Cuántas veces se consultó la base.
        /// </summary>
        internal int ConsultasRealizadas => Volatile.Read(ref _consultas);

        /// <summary>
        /// La consulta que corre ahora, o null.
        /// </summary>
        internal Task ConsultaEnCurso { get; private set; }

        internal FiltroMovimientosBar Filtros => _filtros;

        /// <summary>
        /// Producido o consumido.
        /// </summary>
        internal RadioGroup SelectorVer => _rgVer;

        /// <summary>
        /// La grilla de artículos.
        /// </summary>
        internal GridView VistaArticulos => gvArticulos;

        /// <summary>
        /// Lo que dice la grilla cuando no trajo artículos.
        /// </summary>
        internal string TextoVacio => _textoVacio;

        /// <summary>
        /// Lo que dice el resumen.
        /// </summary>
        internal string TextoResumen => lblResumen.Text;

        /// <summary>
        /// Lo seleccionado; producido si el selector todavía no tiene valor.
        /// </summary>
        internal Ver Viendo
        {
            get
            {
                // Falls back to Producido while the RadioGroup has no Ver value, for example
                // before its items are loaded.
                return _rgVer.EditValue is Ver v ? v : Ver.Producido;
            }
        }

        private void ConfigurarUi()
        {
            _segundoPlano = new SegundoPlanoUi(this);

            // La grilla se trae al frente después de montar la barra de filtros.
            _filtros = FiltroMovimientosBar.Montar(this);
            // Docking order: the grid comes to the front after the bar is mounted, so the Fill
            // area takes what the filter bar leaves.
            gridArticulos.BringToFront();

            _filtros.MostrarFiltros(true, true, true, true, false);
            _filtros.RotularFiltro(_filtros.Cajeros, "Registró:");

            // Lo producido o lo consumido: una pregunta con dos respuestas y no dos reportes.
            _rgVer = new RadioGroup { Size = new System.Drawing.Size(240, 22) };
            _rgVer.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _rgVer.Properties.Columns = 2;
            _rgVer.Properties.Items.AddRange(new[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(Ver.Producido, "Lo producido"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(Ver.Consumido, "Lo consumido"),
            });
            _rgVer.EditValue = Ver.Producido;
            _rgVer.ToolTip = "Lo producido: por producto terminado. Lo consumido: por insumo. Al cambiarlo, presione Consultar.";

            _filtros.AgregarCampos(
                UiReflujo.Campo("Ver:", _rgVer, 240, 36, 26));
            // Subscribed after EditValue is first set, so the initial assignment does not clear
            // anything.
            _rgVer.EditValueChanged += (_, _) => CambioDeVer();

            _filtros.Consultar += Consultar;

            _filtros.Limpiado += Limpiar;

            // Up to four decimals, shown only when present. Example: 2.5 shows as "2.5" and 1234
            // as "1,234".
            const string numero = "#,##0." + "####";
            Numero(colCantidad, numero);
            Numero(colDocumentos, "#,##0");
            Numero(colCosto, "$#,##0.00");
            // Unit cost always shows two decimals and up to four. Example: 12.3456 shows as
            // "$12.3456" and 12.3 as "$12.30".
            Numero(colCostoUnitario, "$#,##0.00##");

            // Si los filtros no caben, el marco se desplaza.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
            Rotular();
        }

        /// <summary>
        /// Cantidades alineadas a la derecha con miles: el mismo formato de las demás cantidades del POS.
        /// </summary>
        private static void Numero(GridColumn col, string formato)
        {
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = formato;
            col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            col.AppearanceCell.Options.UseTextOptions = true;
            col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Far;
            col.AppearanceHeader.Options.UseTextOptions = true;
        }

        /// <summary>
        /// Los encabezados cambian con lo que se está viendo: producido o consumido son cosas distintas,
        /// y un «Artículo» sin más no dice si lo que se produjo o lo que se consumió.
        /// </summary>
        private void Rotular()
        {
            var producido = Viendo == Ver.Producido;
            colArticulo.Caption = producido ? "Producto terminado" : "Insumo";
            colCantidad.Caption = producido ? "Cantidad producida" : "Cantidad consumida";
            colCosto.Caption = producido ? "Costo total" : "Costo";
        }

        string IAperturaAutorizada.PermisoAutorizadoAlAbrir
        {
            get => _permisoAutorizadoAlAbrir;
            set => _permisoAutorizadoAlAbrir = value;
        }

        private void FrmProduccionPorArticulo_Load(object sender, EventArgs e)
        {
            // El permiso es el del reporte, no el de producir (docs/PRODUCCION.md).
            if (!RoleGuard.RequirePermissionAlAbrir(this, "FUNC_PROD_REPORTE", "consultar la producción por artículo"))
            {
                Negar();
                return;
            }

            // Sin órdenes de producción en la base no hay reporte.
            ProduccionDocumentoConsultaSql.Esquema esquema = default;
            // The lambda captures the schema it read so it is available after the probe. Only
            // HayOrdenes decides whether the report is available.
            var resultado = SondaEsquema.Preguntar("FrmProduccionPorArticulo.Esquema", cnn =>
            {
                esquema = ProduccionDocumentoConsultaSql.Sondear(cnn);
                return esquema.HayOrdenes;
            });
            if (!resultado.Disponible)
            {
                SondaEsquema.Avisar(
                    this,
                    resultado,
                    "FrmProduccionPorArticulo.Esquema",
                    TextoSinEsquema,
                    Titulo,
                    MessageBoxIcon.Information);
                Negar();
                return;
            }

            _esquema = esquema;
            _esquemaLeido = true;

            // Filter loading can fail apart from the schema. The error is shown and the form stays
            // open, with _esquemaLeido already true.
            try
            {
                _filtros.Cargar();

                // Los filtros visibles son los que las columnas de la base permiten.
                _filtros.SincronizarVisibilidad(ProduccionDocumentoConsultaSql.Columnas(_esquema));
                MostrarCostos(CostosVisibles.Permitido());

                FuenteGridPos.Aplicar(gvArticulos);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmProduccionPorArticulo.Load", "No se pudieron cargar los filtros de la consulta.", ex);
            }
        }

        /// <summary>
        /// Si no le compete la consulta, ni se muestra el formulario: salir al primer OnShow.
        /// </summary>
        private void Negar()
        {
            _negada = true;
            // Close is queued with BeginInvoke because the form is still inside Load and cannot
            // close synchronously yet.
            BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Every callback that comes back from the background checks this before touching controls.
        /// </summary>
        private bool Viva => !_negada && !IsDisposed && !Disposing;

        /// <summary>
        /// Sin permiso de costos, las dos columnas de costo se ocultan y no se pueden volver a mostrar
        /// (docs/REPORTES_PENDIENTES.md).
        /// </summary>
        private void MostrarCostos(bool verCostos)
        {
            foreach (var col in new[] { colCosto, colCostoUnitario })
            {
                // Columns are only ever hidden here, never made visible. Once costs are denied, a
                // later call with permission does not bring them back by itself.
                if (!verCostos)
                {
                    col.Visible = false;
                }

                // Lo ocultado no vuelve a aparecer desde el panel «Personalizar columnas».
                col.OptionsColumn.ShowInCustomizationForm = verCostos;
            }
        }

        /// <summary>
        /// Qué se pidió, leído en el hilo de los botones y guardado para consultarlo desde otro hilo.
        /// </summary>
        private void Consultar()
        {
            // Three guards: a read already running (a second one would race on the grid and on
            // _consultando), a form being closed or refused, and a schema never read (Load failed
            // or returned early). In each case pressing Consultar does nothing.
            if (_consultando || !Viva || !_esquemaLeido)
            {
                return;
            }

            Consulta consulta;
            try
            {
                consulta = new Consulta(
                    Viendo,
                    _filtros.ConstruirWhere(ProduccionDocumentoConsultaSql.Columnas(_esquema)),
                    _filtros.ConstruirWhere(ProduccionDocumentoConsultaSql.ColumnasSinFecha(_esquema)),
                    _filtros.FechaDesde,
                    _filtros.FechaHasta,
                    CostosVisibles.Permitido());
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmProduccionPorArticulo.Filtros", "No se pudieron leer los filtros de la consulta.", ex);
                return;
            }

            // The Task is kept only so callers can await the current read; the form itself never
            // waits on it.
            ConsultaEnCurso = ConsultarEnSegundoPlano(consulta);
        }

        /// <summary>
        /// La consulta corre aparte (docs/PATRONES.md). Mientras espera, los filtros también esperan.
        /// </summary>
        private Task ConsultarEnSegundoPlano(Consulta consulta)
        {
            // The flag and the disabled controls are set before the read starts, so a second click
            // in the same instant finds _consultando already true.
            _consultando = true;
            PintarControles();
            Resumen("Consultando…");
            UseWaitCursor = true;

            // The schema is copied into a local so the background lambda works from the value
            // taken at this moment and does not read the field from another thread.
            var esquema = _esquema;

            return _segundoPlano.Correr(
                () => Leer(consulta, esquema),
                resultado =>
                {
                    try
                    {
                        // The result can arrive after the form closed or was refused; binding then
                        // would touch disposed controls, so the data is dropped.
                        if (Viva)
                        {
                            Enlazar(resultado.Dt, consulta, resultado.SinFecha);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception while binding is reported like a failed read, so the grid
                        // is emptied and the summary points to the error folio instead of showing
                        // a half-bound result.
                        FalloDeConsulta(ex, consulta);
                    }
                    finally
                    {
                        FinDeConsulta();
                    }
                },
                ex =>
                {
                    try
                    {
                        FalloDeConsulta(ex, consulta);
                    }
                    finally
                    {
                        FinDeConsulta();
                    }
                });
        }

        private void FalloDeConsulta(Exception ex, Consulta consulta)
        {
            if (!Viva)
            {
                return;
            }

            // After a failure the previous result is removed, so figures that no longer match the
            // filters are not left on screen.
            gridArticulos.DataSource = null;
            _textoVacio = "No se pudo consultar. Vuelva a presionar Consultar.";
            var folio = ErroresUi.Mostrar(
                this,
                "FrmProduccionPorArticulo.Consultar",
                "No se pudo consultar la producción del periodo.",
                ex,
                $"{consulta.Ver}; desde {consulta.Desde:yyyy-MM-dd} hasta {consulta.Hasta:yyyy-MM-dd}");
            Resumen($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.");
        }

        private void FinDeConsulta()
        {
            // The flag is cleared before the Viva check, so even a form that is closing is never
            // left marked as still consulting.
            _consultando = false;
            if (!Viva)
            {
                return;
            }

            UseWaitCursor = false;
            PintarControles();
            gvArticulos.Invalidate();
        }

        /// <summary>
        /// Se apagan mientras espera la consulta (docs/PATRONES.md): si no, el usuario cambia un filtro
        /// y aplica otro encima.
        /// </summary>
        private void PintarControles()
        {
            var disponibles = !_consultando;
            _rgVer.Enabled = disponibles;
            _filtros.BtnConsultar.Enabled = disponibles;
            _filtros.BtnLimpiar.Enabled = disponibles;
        }

        /// <summary>
        /// Hilo de fondo: la conexión se abre aquí, con el Where ya construido: nadie mira la UI desde
        /// este hilo.
        /// </summary>
        private (DataTable Dt, int SinFecha) Leer(Consulta consulta, ProduccionDocumentoConsultaSql.Esquema esquema)
        {
            // Incremented with Interlocked because this runs on the background thread while
            // ConsultasRealizadas reads the counter from the UI thread with Volatile.Read.
            Interlocked.Increment(ref _consultas);

            // Sin permiso de costos, se arma la consulta sin leerlos.
            var sql = consulta.Ver == Ver.Producido
                ? ProduccionDocumentoConsultaSql.Producido(consulta.Where, consulta.VerCostos, esquema)
                : ProduccionDocumentoConsultaSql.Consumido(consulta.Where, consulta.VerCostos, esquema);

            // One new connection per read, opened and disposed on this thread; both commands below
            // share it and it closes when Leer returns or throws.
            using var cnn = SqlConnectionFactory.OpenNew();

            DataTable dt;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn))
            {
                Parametros(cmd, consulta);
                dt = ConsultaSqlDiag.Llenar(cmd, "FrmProduccionPorArticulo." + consulta.Ver);
            }

            // The second command uses the Where without the date columns, so it can count what
            // falls outside any date filter. It gets the same @desde and @hasta parameters as the
            // main query.
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                ProduccionDocumentoConsultaSql.SinFecha(consulta.WhereSinFecha, esquema), cnn))
            {
                Parametros(cmd, consulta);
                // A null scalar becomes 0 before conversion, so an empty count never throws here.
                return (dt, Convert.ToInt32(cmd.ExecuteScalar() ?? 0));
            }
        }

        /// <summary>
        /// Desde y Hasta van como parámetros.
        /// </summary>
        private static void Parametros(Microsoft.Data.SqlClient.SqlCommand cmd, Consulta consulta)
        {
            cmd.Parameters.AddWithValue("@desde", consulta.Desde);
            cmd.Parameters.AddWithValue("@hasta", consulta.Hasta);
        }

        /// <summary>
        /// Enlaza el resultado a la grilla y escribe el resumen.
        /// </summary>
        private void Enlazar(DataTable dt, Consulta consulta, int sinFecha)
        {
            gvArticulos.BeginUpdate();
            try
            {
                gridArticulos.DataSource = dt;

                // Las columnas de costo se pintan con lo de la consulta, no con lo que estaba antes.
                MostrarCostos(consulta.VerCostos);

                GridViewHelper.AplicarTodasMejoras(gvArticulos);
                PieSoloCuenta();
            }
            finally
            {
                gvArticulos.EndUpdate();
            }

            var producido = consulta.Ver == Ver.Producido;
            _textoVacio = producido
                ? "No se produjo nada en el periodo con los filtros elegidos."
                : "No se consumió ningún insumo en el periodo con los filtros elegidos.";

            // With zero rows the summary repeats the empty-grid text, so the label and the grid
            // say the same thing.
            var texto = dt.Rows.Count == 0
                ? _textoVacio
                : $"{Plural(dt.Rows.Count, producido ? "producto terminado" : "insumo", producido ? "productos terminados" : "insumos")} " +
                    $"{(producido ? "producidos" : "consumidos")} del {consulta.Desde:dd/MM/yyyy} al {consulta.Hasta:dd/MM/yyyy}. " +
                    "Solo lo aplicado: lo de un documento cancelado ya regresó al almacén.";

            // El aviso de lo que quedó fuera por fecha va siempre, aunque no queden filas.
            texto += FrmProduccionPorDocumento.TextoSinFecha(sinFecha);

            // The no-cost-permission notice only goes out when there are rows, because with no
            // rows there are no costs to hide.
            if (dt.Rows.Count > 0 && !consulta.VerCostos)
            {
                texto += " Los costos no se enseñan: su usuario no tiene el permiso de ver costos.";
            }

            Resumen(texto);
        }

        /// <summary>
        /// El pie lleva una sola cuenta: los artículos distintos. Sumar aquí la cantidad, los
        /// documentos o el costo no respondería ninguna pregunta del reporte
        /// (docs/REPORTES_PENDIENTES.md, sección 8).
        /// </summary>
        private void PieSoloCuenta()
        {
            foreach (var col in gvArticulos.Columns)
            {
                ((GridColumn)col).Summary.Clear();
            }

            gvArticulos.GroupSummary.Clear();

            // The count is tied to the Articulo field. If the column's FieldName changes in the
            // designer, this must change with it, or the footer stays empty.
            colArticulo.Summary.Add(new GridColumnSummaryItem(
                SummaryItemType.Count,
                "Articulo",
                "Artículos: {0:n0}"));

            gvArticulos.GroupSummary.Add(new GridGroupSummaryItem(
                SummaryItemType.Count,
                "Articulo",
                colArticulo,
                "Artículos: {0:n0}"));

            gvArticulos.OptionsView.ShowFooter = true;
        }

        /// <summary>
        /// Example: 1 gives "1 insumo", and 1500 gives "1,500 insumos" with a thousands separator.
        /// </summary>
        private static string Plural(int n, string uno, string varios)
            => n == 1 ? $"1 {uno}" : $"{n:n0} {varios}";

        /// <summary>
        /// Al cambiar lo que se ve, el resultado anterior ya no corresponde: se limpia y se espera a
        /// Consultar.
        /// </summary>
        private void CambioDeVer()
        {
            // While a read is running the selector is disabled, but EditValue can still change in
            // code. Ignoring the change keeps the grid from being cleared under a result that is
            // about to be bound.
            if (_consultando)
            {
                return;
            }

            gridArticulos.DataSource = null;
            _textoVacio = TextoInicial;
            Rotular();
            gvArticulos.Invalidate();
            Resumen(TextoInicial);
        }

        /// <summary>
        /// El selector vuelve a producido y el resultado se limpia.
        /// </summary>
        private void Limpiar()
        {
            if (_consultando)
            {
                return;
            }

            // Setting EditValue fires CambioDeVer, which also clears the grid and relabels the
            // headers. It is only set when it differs, so the clearing below does not run twice
            // needlessly.
            if (Viendo != Ver.Producido)
            {
                _rgVer.EditValue = Ver.Producido;
            }

            gridArticulos.DataSource = null;
            _textoVacio = TextoInicial;
            gvArticulos.Invalidate();
            Resumen(TextoInicial);
        }

        private void Resumen(string texto)
        {
            lblResumen.Text = texto;
        }

        private void gv_CustomDrawEmptyForeground(object sender, CustomDrawEventArgs e)
        {
            // The message is only drawn when the view has no rows. Otherwise it would be painted
            // over the data.
            if (sender is GridView vista && vista.RowCount > 0)
            {
                return;
            }

            e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
        }
    }
}

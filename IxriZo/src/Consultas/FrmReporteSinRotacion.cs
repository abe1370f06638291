using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Artículos sin venta en N días: filtros arriba, grid abajo.
    /// </summary>
    public sealed partial class FrmReporteSinRotacion : DevExpress.XtraEditors.XtraForm
    {
        private FiltroCatalogoBar _barCatalogo;
        private RotacionSql.Opciones _esquema;

        // Lo que se pintó la última vez, y el nombre de cada grupo. El nombre va desde la
        // consulta (GrupoNombre), para que los grupos vacíos también lleven el suyo; aquí
        // solo se recuerda, para pintar: la "Descripción" del socket llega en blanco.
        private RotacionSql.Agrupador _agrupadorPintado = RotacionSql.Agrupador.Articulo;
        private readonly Dictionary<object, string> _nombresGrupo = new Dictionary<object, string>();

        public FrmReporteSinRotacion()
        {
            // ConfigurarUi needs the designer controls to exist, so it must come after this call.
            InitializeComponent();   // el diseñador
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
            _barCatalogo = FiltroCatalogoBar.Montar(this);
            // Controls at the back of the z-order dock first, so this keeps barra at the very top
            // above any bar Montar added.
            barra.SendToBack();
            // Called with null so the combo already holds "Artículo" before Load resolves the
            // schema.
            LlenarVerPor(null);
            _view.CustomColumnDisplayText += Vista_CustomColumnDisplayText;
        }

        private void FrmReporteSinRotacion_Load(object sender, EventArgs e)
        {
            ReporteFiltros.CargarAlmacenes(_cboAlmacenes);
            _barCatalogo.CargarCatalogos();
            _barCatalogo.MostrarFiltros(categoria: true, familia: true,
                subfamilia: true, proveedor: true, tipoArticulo: true);

            try
            {
                // Failure here is logged, not shown. The combo then offers only the flat view, and
                // Consultar tries Resolver again.
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    _esquema = RotacionSql.Resolver(cn);
            }
            catch (Exception ex)
            {
                // Sin socket ni vista la opción ni siquiera se ofrece; falla solo lo que la pide.
                IxriZo.Helpers.AppLogger.Debug("[FrmReporteSinRotacion] esquema: " + ex.Message);
            }
            LlenarVerPor(_esquema);
        }

        private void LlenarVerPor(RotacionSql.Opciones esquema)
        {
            // Read before Clear, which empties the items the current choice depends on.
            var elegido = AgrupadorElegido();

            _cboVerPor.Properties.Items.BeginUpdate();
            try
            {
                _cboVerPor.Properties.Items.Clear();
                // Enum order sets the order of the list. "Artículo" is always present, even with
                // no schema.
                foreach (RotacionSql.Agrupador a in Enum.GetValues(typeof(RotacionSql.Agrupador)))
                    if (a == RotacionSql.Agrupador.Articulo || (esquema != null && esquema.Disponible(a)))
                        _cboVerPor.Properties.Items.Add(
                            new DevExpress.XtraEditors.Controls.ImageComboBoxItem(RotacionSql.NombreAgrupador(a), a));
            }
            finally { _cboVerPor.Properties.Items.EndUpdate(); }

            // A null schema means the form is still being built or Resolver failed. In either case
            // only "Artículo" is offered, so any earlier choice falls back to flat.
            _cboVerPor.EditValue = (esquema != null && esquema.Disponible(elegido))
                ? elegido : RotacionSql.Agrupador.Articulo;   // lo que pidió, o planos
        }

        private RotacionSql.Agrupador AgrupadorElegido() =>
            _cboVerPor.EditValue is RotacionSql.Agrupador a ? a : RotacionSql.Agrupador.Articulo;

        // Sin agrupar no hay grupos que mirar: el "solo" está apagado y no toca nada.
        private void CboVerPor_EditValueChanged(object sender, EventArgs e)
        {
            bool agrupando = AgrupadorElegido() != RotacionSql.Agrupador.Articulo;
            _chkSoloGruposSinVenta.Enabled = agrupando;
            // Unchecked as well as disabled, so a hidden "solo" cannot carry over into a flat
            // query.
            if (!agrupando) _chkSoloGruposSinVenta.Checked = false;
        }

        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void Consultar()
        {
            try
            {
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    // The spin is integer-only, in 0..3650, so the cast loses nothing.
                    int dias = (int)_spDias.Value;
                    // This retries the schema lookup if Load could not resolve it. If that throws
                    // too, the error reaches the message box below.
                    var esquema = _esquema ?? (_esquema = RotacionSql.Resolver(cn));

                    var agrupador = AgrupadorElegido();
                    // This guards against a grouping that the resolved schema does not support,
                    // since the combo can hold a value set before the schema was known.
                    if (!esquema.Disponible(agrupador)) agrupador = RotacionSql.Agrupador.Articulo;

                    // The "solo grupos" filter only means something when grouping, whatever the
                    // checkbox state.
                    bool soloGruposSinVenta = agrupador != RotacionSql.Agrupador.Articulo
                                              && _chkSoloGruposSinVenta.Checked;

                    var filtros = new RotacionSql.Filtros
                    {
                        AlmacenExistencias = ReporteFiltros.FiltroAlmacenCandado("e.IdAlmacen", _cboAlmacenes),
                        AlmacenCapas       = ReporteFiltros.FiltroAlmacenCandado("cc.IdAlmacen", _cboAlmacenes),
                        // Sin la marca del esquema "venta por almacén" el valor no existiría: se omite.
                        AlmacenMovimiento  = esquema.PuedeAcotarVentaPorAlmacen
                                               ? ReporteFiltros.FiltroAlmacenCandado("mv.id_almacen", _cboAlmacenes) : "",
                        TiendaVenta        = esquema.TieneVentaTienda
                                               ? ReporteFiltros.FiltroTiendaCandado("v.IdTienda", null) : "",
                        // Cada una solo si el esquema la confirma: una sin columna nueva deja esa clave libre.
                        CatalogoArticulo = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
                        {
                            ColCategoria = "ar.IdCategoria",
                            ColFamilia = "ar.IdFamilia",
                            ColSubfamilia = "ar.IdSubfamilia",
                            ColProveedor = _barCatalogo.HayProveedorArticulo ? "ar.IdProveedor" : null,
                            ColTipoArticulo = _barCatalogo.HayTipoArticulo ? "ar.Tipo" : null
                        })
                    };

                    // Each filter string may be empty. An empty string leaves that condition out
                    // of the SQL.
                    string sql = RotacionSql.SinRotacion(esquema, filtros,
                        incluirNuncaVendidos: _chkNunca.Checked,
                        soloConExistencia:    _chkConExistencia.Checked,
                        agrupador:            agrupador, soloGruposSinVenta: soloGruposSinVenta);

                    var dt = new DataTable();
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        // The day count travels as a parameter; the catalogue bar adds its own
                        // parameters next.
                        cmd.Parameters.AddWithValue("@dias", dias);
                        _barCatalogo.AgregarParametros(cmd);
                        new SqlDataAdapter(cmd).Fill(dt);
                    }
                    Pintar(dt, agrupador);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al generar el reporte:\n" + ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void Pintar(DataTable dt, RotacionSql.Agrupador agrupador)
        {
            _view.BeginUpdate();
            try
            {
                // Grouping, sorting and group summaries point at columns, so they are cleared
                // before Columns.Clear and before the new table arrives with different columns.
                _view.ClearGrouping();
                _view.ClearSorting();
                _view.GroupSummarySortInfo.Clear();
                _view.GroupSummary.Clear();
                _view.Columns.Clear();

                // Set before the DataSource is assigned, because CustomColumnDisplayText fires
                // while the grid repopulates and must already see the new grouping and names.
                _agrupadorPintado = agrupador;
                _nombresGrupo.Clear();
                if (agrupador != RotacionSql.Agrupador.Articulo) RecordarNombres(dt, agrupador);

                _grid.DataSource = dt;
                _view.PopulateColumns();

                var ultimaVenta = _view.Columns["UltimaVenta"];
                if (ultimaVenta != null)
                {
                    ultimaVenta.Caption = "Última venta";
                    ultimaVenta.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                    ultimaVenta.DisplayFormat.FormatString = "dd/MM/yyyy";
                }

                var diasCol = _view.Columns["DiasSinVenta"];
                if (diasCol != null)
                {
                    diasCol.Caption = "Días sin venta";
                    diasCol.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    diasCol.DisplayFormat.FormatString = "n0";
                }

                var exist = _view.Columns["Existencia"];
                if (exist != null)
                {
                    exist.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    exist.DisplayFormat.FormatString = "n2";
                }

                var clave = _view.Columns["Clave"];
                if (clave != null) clave.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Clave", "{0:n0} artículos");

                // El costeo va DETRÁS del permiso, no del nombre: sin él, escribirlo a mano
                // bastaba. Se quitan las columnas, no se vacían.
                // Unitario Y valor van juntos: el unitario solo ya diría lo que el valor oculta.
                if (!IxriZo.Inventario.CostosVisibles.Permitido())
                {
                    // Removal happens before the formatting blocks below, so those blocks find
                    // null and skip. Removing rather than hiding keeps the columns out of the
                    // customization form too.
                    foreach (string n in new[] { "CostoUnit", "CostoPeps", "ValorInmovilizado", "ValorInmovilizado PEPS" })
                    {
                        var col = _view.Columns[n];
                        if (col != null) _view.Columns.Remove(col);
                    }
                }

                var cu = _view.Columns["CostoUnit"];
                if (cu != null)
                {
                    cu.Caption = "Costo Unit.";
                    cu.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    cu.DisplayFormat.FormatString = "c2";
                }
                // Valor = unitario × existencia. Es el dinero "atorado"; el unitario sirve
                // para saber valuar un ajuste o una transformación futura.
                var val = _view.Columns["ValorInmovilizado"];
                if (val != null)
                {
                    val.Caption = "Valor inmovilizado";
                    val.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    val.DisplayFormat.FormatString = "c2";
                    val.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "ValorInmovilizado", "Total: {0:c2}");
                }

                var cp = _view.Columns["CostoPeps"];
                if (cp != null)
                {
                    cp.Caption = "Costo PEPS";
                    cp.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    cp.DisplayFormat.FormatString = "c2";
                }

                var vi = _view.Columns["ValorInmovilizado PEPS"];
                if (vi != null)
                {
                    vi.Caption = "Valor inmov. PEPS";
                    vi.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    vi.DisplayFormat.FormatString = "c2";
                    vi.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "ValorInmovilizado PEPS", "Total PEPS: {0:c2}");
                }

                var articulo = _view.Columns["Articulo"];
                if (articulo != null) articulo.Width = 260;

                // Grouping comes after PopulateColumns, because it needs the GrupoId column and
                // the value columns that survived the permission check.
                if (agrupador != RotacionSql.Agrupador.Articulo) Agrupar(agrupador);
                _view.BestFitColumns();
            }
            finally
            {
                // This must run even if formatting throws, or the view stays locked and stops
                // repainting.
                _view.EndUpdate();
            }

            // Recogidos es lo útil: la lista tiene cientos de filas y abierta no cabe
            // en la ventana. EndUpdate vuelve a repoblar y anula un CollapseAllGroups
            // anterior, por eso va después.
            if (agrupador != RotacionSql.Agrupador.Articulo) _view.CollapseAllGroups();
        }

        // La columna "Grupo" se esconde: agrupada repetiría ahí, en cada renglón, el
        // nombre que ya pinta el Group Row (dos veces). Sin agrupar es la única señal.
        private void Agrupar(RotacionSql.Agrupador agrupador)
        {
            var grupoId = _view.Columns["GrupoId"];
            // Without GrupoId the data stays flat, with no grouping and no group summaries.
            if (grupoId == null) return;

            var grupo = _view.Columns["Grupo"];
            if (grupo != null)
            {
                grupo.Visible = false;
                grupo.OptionsColumn.ShowInCustomizationForm = false;
            }
            grupoId.Caption = RotacionSql.NombreAgrupador(agrupador);
            grupoId.GroupIndex = 0;

            // En el pie de cada grupo, no solo el total: es lo que se le muestra al usuario.
            var gs = new DevExpress.XtraGrid.GridGroupSummaryItem(
                DevExpress.Data.SummaryItemType.Count, "Clave", null, "{0:n0} artículos");
            _view.GroupSummary.Add(gs);

            DevExpress.XtraGrid.GridGroupSummaryItem gsVal = null;
            if (_view.Columns["ValorInmovilizado"] != null)
            {
                gsVal = new DevExpress.XtraGrid.GridGroupSummaryItem(
                    DevExpress.Data.SummaryItemType.Sum, "ValorInmovilizado", null, "valor inmovilizado {0:c2}");
                _view.GroupSummary.Add(gsVal);
            }
            // PEPS por grupo: sin esto la columna salía siempre en blanco al agrupar.
            if (_view.Columns["ValorInmovilizado PEPS"] != null)
                _view.GroupSummary.Add(new DevExpress.XtraGrid.GridGroupSummaryItem(
                    DevExpress.Data.SummaryItemType.Sum, "ValorInmovilizado PEPS", null, "PEPS {0:c2}"));

            // Groups are sorted by tied-up value, largest first. When cost columns were removed
            // for lack of permission, gsVal is null and the sort falls back to article count.
            _view.GroupSummarySortInfo.Add(gsVal ?? (DevExpress.XtraGrid.GridSummaryItem)gs,
                                           DevExpress.Data.ColumnSortOrder.Descending, grupoId);
        }

        // Cada nombre llega repetido fila por fila y el resumen del grupo toma el que
        // ordena primero: por eso las etiquetas de estado ("Sin ventas: …") se
        // enterraban. Aquí se recuerda el preferible para pintar el grupo entero.
        private void RecordarNombres(DataTable dt, RotacionSql.Agrupador agrupador)
        {
            // Without both columns there is nothing to recall, and the grid shows raw ids.
            if (!dt.Columns.Contains("GrupoId") || !dt.Columns.Contains("Grupo")) return;

            foreach (DataRow row in dt.Rows)
            {
                object id = row["GrupoId"];
                // Rows with no group id are not recorded. They are labelled at paint time instead.
                if (id is DBNull) continue;

                string nuevo = RotacionSql.EtiquetaGrupo(agrupador, id, row["Grupo"] as string);
                // This keeps the ordinally lowest label per id, so the name chosen does not depend
                // on row order. For example, if two rows give "B" and "A", then "A" wins whichever
                // arrives first.
                if (_nombresGrupo.TryGetValue(id, out string actual)
                    && string.CompareOrdinal(nuevo, actual) >= 0) continue;
                _nombresGrupo[id] = nuevo;
            }
        }

        // El nombre del grupo por encima del valor crudo, con el mismo criterio de las
        // filas: un grupo sin nombre vuelve a salir como "Sin …".
        private void Vista_CustomColumnDisplayText(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            // Runs for every GrupoId cell and group row. It does nothing for flat lists, so the
            // raw id shows as is there. It reads _agrupadorPintado rather than the combo, so
            // changing "Ver por" without querying again keeps the labels of the grid on screen.
            if (e.Column?.FieldName != "GrupoId" || _agrupadorPintado == RotacionSql.Agrupador.Articulo) return;

            // A null or DBNull id gets the generic "Sin …" label. An id missing from _nombresGrupo
            // falls back to the label built from the id alone.
            e.DisplayText = (e.Value == null || e.Value is DBNull)
                ? RotacionSql.EtiquetaGrupo(_agrupadorPintado, null, null)
                : _nombresGrupo.TryGetValue(e.Value, out string nombre)
                    ? nombre : RotacionSql.EtiquetaGrupo(_agrupadorPintado, e.Value, null);
        }
    }
}

/*
 * Loads the finished-product recipe proposals, lets the user choose which ones to save, and saves
 * them one at a time. Consultar reads the proposals and Cargar turns them into a DataTable for the
 * upper grid. Each row links back to its Propuesta through the hidden IdArticuloPT column and the
 * _propuestas dictionary. Checking rows, the state chips and the lower detail grid all work on
 * that table. The import runs each marked proposal in a background task, writes its outcome into
 * the row and into _resultados, then queries again. _resultados lets each outcome outlive the
 * reload, and _importando blocks editing, reloading and closing while the import runs.
 */
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System.ComponentModel;
using System.Data;
using DC = DevExpress.XtraGrid.Columns;
using WinForms = System.Windows.Forms;
using Propuesta = IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Arma la receta de producción de cada producto terminado desde su ficha de componentes. No inventa
    /// nada: con la información que ya capturaron escribe el documento que el artículo no tiene. Una
    /// receta que ya existe y es distinta se guarda como versión nueva y la anterior se conserva.
    /// </summary>
    public sealed partial class FrmImportarRecetasPT : DevExpress.XtraEditors.XtraForm
    {
        private const string Titulo = "Importar recetas de productos terminados";

        /// <summary>
        /// Stays null until the first Cargar. The empty-grid message uses null to show that the
        /// products are still being read.
        /// </summary>
        private DataTable? _tabla;
        /// <summary>
        /// Keyed by IdArticuloPT, the same value stored in each row's hidden column. Cargar clears
        /// and refills it, so it always matches the current table.
        /// </summary>
        private readonly Dictionary<int, Propuesta> _propuestas = new();
        /// <summary>
        /// Outcome text per product. It is never cleared, so the Resultado column is written back
        /// after the reload that follows an import.
        /// </summary>
        private readonly Dictionary<int, string> _resultados = new();
        /// <summary>
        /// Only products whose import reported Escribio. It grows across every import done while
        /// the form is open.
        /// </summary>
        private readonly HashSet<int> _importados = new();
        /// <summary>
        /// When not null, its text replaces every other empty-grid message. It is set by each read,
        /// to the reader's notice or to the error text.
        /// </summary>
        private string? _aviso;
        /// <summary>
        /// True only while btnImportar_Click is saving. Closing, reloading, marking and opening the
        /// checkbox editor all check it.
        /// </summary>
        private bool _importando;
        private ImportacionRecetasPT.Estado? _filtro;
        /// <summary>
        /// Set while lblEstado_Click assigns the grid filter itself, so
        /// viewPropuestas_ColumnFilterChanged does not take that change for a user edit.
        /// </summary>
        private bool _aplicandoFiltro;

        /// <summary>IdArticuloPT de los productos cuya receta se guardó en esta apertura.</summary>
        public IReadOnlyCollection<int> Importados => _importados;

        public FrmImportarRecetasPT()
        {
            InitializeComponent();
            // The controls exist only after InitializeComponent, so styling has to follow it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblTitulo.Appearance.Font = TemaTouch.Fuente(12f, bold: true);
            lblTitulo.Appearance.Options.UseFont = true;
            TemaTouch.AccionPrincipal(btnImportar);

            // For example 1234.5 shows as "1,234.5" and 2 shows as "2", with up to four decimals.
            colCantidad.DisplayFormat.FormatType = FormatType.Numeric;
            colCantidad.DisplayFormat.FormatString = "#,##0.####";
            colMerma.DisplayFormat.FormatType = FormatType.Numeric;
            // The quoted suffix is literal text, so a waste of 5 shows as "5.00 %".
            colMerma.DisplayFormat.FormatString = "#,##0.00' %'";
            colRenglones.DisplayFormat.FormatType = FormatType.Numeric;
            colRenglones.DisplayFormat.FormatString = "#,##0";

            // Chip reads totales[estado] directly, so Contar must return a count for every state
            // even for an empty list. Here it paints zero counts before any data arrives.
            PintarEstados(ImportacionRecetasPT.Contar([]), 0);
            ActualizarBotonImportar();
        }

        private void FrmImportarRecetasPT_Load(object? sender, EventArgs e) => Consultar();
        private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

        /// <summary>
        /// btnCerrar is disabled during the import, but the title-bar close still reaches this
        /// handler. Canceling here keeps the window open until every save has finished.
        /// </summary>
        private void FrmImportarRecetasPT_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!_importando) return;
            e.Cancel = true;
            XtraMessageBox.Show(this,
                "La importación sigue en curso: espere a que termine (cada receta se guarda completa o no se guarda).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void viewPropuestas_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e) => MostrarDetalle();

        // La columna «Importar» solo se puede marcar en las filas cuya receta se puede importar.
        private void viewPropuestas_ShowingEditor(object? sender, CancelEventArgs e)
        {
            // No check can change while saving, because the rows being saved are unmarked and
            // rewritten as results arrive.
            if (_importando) { e.Cancel = true; return; }
            // Only the Importar column can be edited. The other columns already block editing, and
            // this also covers any column added later.
            if (viewPropuestas.FocusedColumn != colImportar) { e.Cancel = true; return; }

            var propuesta = PropuestaDe(viewPropuestas.FocusedRowHandle);
            if (propuesta == null || !propuesta.SePuedeImportar) e.Cancel = true;
        }

        // El Sí/No de una grilla se confirma cuando sale de la celda: al pulsar «Importar recetas marcadas»
        // la fila en curso aún no se había confirmado y la receta se habría perdido.
        private void repoImportar_EditValueChanged(object? sender, EventArgs e) => viewPropuestas.PostEditor();

        private void viewPropuestas_CellValueChanged(object? sender, CellValueChangedEventArgs e)
        {
            // Only changes to the checkbox change the count on the import button.
            if (e.Column == colImportar) ActualizarBotonImportar();
        }

        private void viewPropuestas_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // Negative handles are not data rows, and PropuestaDe could not resolve them.
            if (e.RowHandle < 0) return;
            var propuesta = PropuestaDe(e.RowHandle);
            if (propuesta == null) return;

            if (e.Column == colEstado)
            {
                // The Estado cell uses the colors of the judgement for its state. The other cells
                // keep the default colors.
                var (fondo, texto) = JuicioEstadoUi.Colores(ImportacionRecetasPT.Juicio(propuesta.Estado));
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
            }
            else if (!propuesta.SePuedeImportar && e.Column != colResultado)
            {
                // Rows that cannot be imported are dimmed, but Resultado stays readable so a
                // failure message still stands out.
                e.Appearance.ForeColor = TemaTouch.TextoTenue;
            }
        }

        private void viewPropuestas_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
        {
            // DataRowCount counts rows left after the filter, so this also runs when a chip filter
            // leaves nothing to show.
            if (viewPropuestas.DataRowCount > 0) return;
            // Priority order: a notice or read error, then the still-reading message while _tabla
            // is null, then the empty-filter hint, and finally the no-products message.
            var texto = _aviso
                        ?? (_tabla == null
                            ? "Leyendo los productos terminados…"
                            : (_filtro.HasValue
                                ? $"No hay productos «{ImportacionRecetasPT.Rotulo(_filtro.Value, plural: true)}». Presione «Todos» para ver los demás."
                                : "No hay artículos activos marcados «Es producto terminado». La casilla está en la ficha del artículo, pestaña Componentes, junto a sus componentes."));
            using var centro = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            // The text gets a band 64 pixels high, inset 16 at the sides and 24 from the top.
            // Math.Max keeps the width from going negative when the grid is narrower than 32
            // pixels.
            var area = new System.Drawing.Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(texto, gridPropuestas.Font, System.Drawing.SystemBrushes.GrayText, area, centro);
        }

        private void lblEstado_Click(object? sender, EventArgs e)
        {
            // Any other sender, in practice lblTodas, gives null, which means no filter.
            var estado =
                sender == lblSinReceta ? ImportacionRecetasPT.Estado.SinReceta
                : sender == lblDistintas ? ImportacionRecetasPT.Estado.Distinta
                : sender == lblCoinciden ? ImportacionRecetasPT.Estado.Coincide
                : sender == lblSinComponentes ? ImportacionRecetasPT.Estado.SinComponentes
                : (ImportacionRecetasPT.Estado?)null;

            _filtro = estado == _filtro ? null : estado;

            _aplicandoFiltro = true;
            try
            {
                // The filter compares the Estado column with the label that Cargar wrote there, so
                // Rotulo must give the same text in both places.
                viewPropuestas.ActiveFilterCriteria = _filtro.HasValue
                    ? new BinaryOperator("Estado", ImportacionRecetasPT.Rotulo(_filtro.Value))
                    : null;
            }
            finally
            {
                _aplicandoFiltro = false;
            }

            // Only the bold chip changes here. The counts come from every proposal, not only the
            // filtered ones.
            PintarEstados(ImportacionRecetasPT.Contar(_propuestas.Values), _propuestas.Count);
            // The filter can move the focus to another row or to none, so the detail pane is
            // rebuilt.
            MostrarDetalle();
        }

        private void viewPropuestas_ColumnFilterChanged(object? sender, EventArgs e)
        {
            if (_aplicandoFiltro || !_filtro.HasValue) return;

            // Si el filtro se cambió desde la grilla, el estado elegido arriba deja de estar resaltado.
            var esperado = new BinaryOperator("Estado", ImportacionRecetasPT.Rotulo(_filtro.Value)).ToString();
            if (!string.Equals(viewPropuestas.ActiveFilterCriteria?.ToString(), esperado, StringComparison.Ordinal))
            {
                _filtro = null;
                PintarEstados(ImportacionRecetasPT.Contar(_propuestas.Values), _propuestas.Count);
            }
        }

        private void btnCerrar_Click(object? sender, EventArgs e) => Close();

        /// <summary>
        /// Marcar writes every row, so rows marked before in other states, such as Distinta, become
        /// unmarked.
        /// </summary>
        private void btnMarcarSinReceta_Click(object? sender, EventArgs e) =>
            Marcar(p => p.Estado == ImportacionRecetasPT.Estado.SinReceta && p.SePuedeImportar);

        private void btnDesmarcar_Click(object? sender, EventArgs e) => Marcar(_ => false);

        private void Consultar()
        {
            // A reload during an import would replace the table that the save loop is still
            // writing results into.
            if (_importando) return;
            UseWaitCursor = true;
            try
            {
                // The read runs on the UI thread, so the wait cursor is all the feedback given.
                var lectura = ImportacionRecetasPTService.Leer();
                _aviso = lectura.Aviso;
                Cargar(lectura.Propuestas);
            }
            catch (Exception ex)
            {
                // The grid is emptied first, then _aviso is set, because Cargar keeps whatever
                // _aviso held. Invalidate redraws the empty message with the error and its folio.
                Cargar([]);
                var folio = ErroresUi.Mostrar(this, "FrmImportarRecetasPT.Consultar",
                    "No se pudieron leer los productos terminados ni sus recetas.", ex);
                _aviso = $"No se pudieron leer los productos terminados (folio {folio}). Presione «Volver a consultar».";
                viewPropuestas.Invalidate();
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private void Cargar(IReadOnlyList<Propuesta> propuestas)
        {
            // The old proposals go, but _resultados stays so past outcomes can be shown again.
            _propuestas.Clear();

            var tabla = new DataTable("Propuestas");
            // Only the columns with grid columns are shown. IdArticuloPT and EstadoClave stay
            // hidden in the table.
            tabla.Columns.Add("Importar", typeof(bool));
            tabla.Columns.Add("IdArticuloPT", typeof(int));
            tabla.Columns.Add("EstadoClave", typeof(int));
            tabla.Columns.Add("Clave", typeof(string));
            tabla.Columns.Add("Producto", typeof(string));
            tabla.Columns.Add("Estado", typeof(string));
            tabla.Columns.Add("Renglones", typeof(int));
            tabla.Columns.Add("RecetaActual", typeof(string));
            tabla.Columns.Add("QueSeHara", typeof(string));
            tabla.Columns.Add("Avisos", typeof(string));
            tabla.Columns.Add("Resultado", typeof(string));

            foreach (var propuesta in propuestas)
            {
                var idArticuloPt = propuesta.Origen.IdArticuloPT;
                _propuestas[idArticuloPt] = propuesta;
                // The values must follow the column order above. Rows are marked at first only
                // when the proposal says so by default.
                tabla.Rows.Add(
                    propuesta.MarcadaPorOmision,
                    idArticuloPt,
                    (int)propuesta.Estado,
                    propuesta.Origen.Clave,
                    propuesta.Origen.Nombre,
                    ImportacionRecetasPT.Rotulo(propuesta.Estado),
                    propuesta.Lineas.Count,
                    propuesta.Origen.Vigente == null ? "—" : $"versión {propuesta.Origen.Vigente.Version}",
                    propuesta.Explicacion,
                    string.Join(" · ", propuesta.Avisos),
                    _resultados.TryGetValue(idArticuloPt, out var resultado) ? resultado : string.Empty);
            }

            // _tabla is set before the chips, the button and the detail pane are refreshed,
            // because Marcadas and Marcar read it.
            _tabla = tabla;
            gridPropuestas.DataSource = tabla;
            PintarEstados(ImportacionRecetasPT.Contar(propuestas), propuestas.Count);
            ActualizarBotonImportar();
            MostrarDetalle();
        }

        private Propuesta? PropuestaDe(int rowHandle)
        {
            // GetDataRow returns null for handles with no data row, such as an invalid focus in an
            // empty grid.
            if (viewPropuestas.GetDataRow(rowHandle) is not DataRow row) return null;
            return _propuestas.TryGetValue(Convert.ToInt32(row["IdArticuloPT"]), out var propuesta) ? propuesta : null;
        }

        private void PintarEstados(IReadOnlyDictionary<ImportacionRecetasPT.Estado, int> totales, int total)
        {
            JuicioEstadoUi.Pintar(lblTodas, $"Todos  {total:N0}", JuicioEstado.Neutro);
            Chip(lblSinReceta, ImportacionRecetasPT.Estado.SinReceta, totales);
            Chip(lblDistintas, ImportacionRecetasPT.Estado.Distinta, totales);
            Chip(lblCoinciden, ImportacionRecetasPT.Estado.Coincide, totales);
            Chip(lblSinComponentes, ImportacionRecetasPT.Estado.SinComponentes, totales);
            Negritas(lblTodas, _filtro == null);
        }

        private void Chip(LabelControl lbl, ImportacionRecetasPT.Estado estado,
            IReadOnlyDictionary<ImportacionRecetasPT.Estado, int> totales)
        {
            JuicioEstadoUi.Pintar(lbl,
                $"{ImportacionRecetasPT.Rotulo(estado, plural: true)}  {totales[estado]:N0}",
                ImportacionRecetasPT.Juicio(estado));
            Negritas(lbl, _filtro == estado);
        }

        private static void Negritas(LabelControl lbl, bool si)
        {
            // 9 points in either case, so a chip does not change size when it becomes bold.
            lbl.Appearance.Font = TemaTouch.Fuente(9f, bold: si);
            lbl.Appearance.Options.UseFont = true;
        }

        private void MostrarDetalle()
        {
            var propuesta = PropuestaDe(viewPropuestas.FocusedRowHandle);
            // With no focused proposal, the placeholder text comes back and the lines grid is
            // emptied.
            if (propuesta == null)
            {
                lblDetalle.Text = "Elija un producto para ver lo que llevará su receta.";
                gridLineas.DataSource = null;
                return;
            }

            // A blank code leaves only the name, with no leading separator.
            var producto = string.IsNullOrWhiteSpace(propuesta.Origen.Clave)
                ? propuesta.Origen.Nombre
                : $"{propuesta.Origen.Clave} · {propuesta.Origen.Nombre}";
            // A yield of 1 shows as "1", and 2.5 shows as "2.5".
            var rendimiento = propuesta.Rendimiento.ToString("#,##0.###");

            // With no lines there is no recipe to describe, so only the proposal's explanation is
            // shown.
            lblDetalle.Text = propuesta.Lineas.Count == 0
                ? $"«{producto}»: {propuesta.Explicacion}"
                : $"Lo que llevará la receta «{propuesta.NombreReceta}» de «{producto}» (rendimiento base {rendimiento}). {propuesta.Explicacion}"
                  + (propuesta.Avisos.Count > 0 ? "  Avisos: " + string.Join("; ", propuesta.Avisos) + "." : string.Empty);

            var tabla = new DataTable("Lineas");
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("Clave", typeof(string));
            tabla.Columns.Add("Insumo", typeof(string));
            tabla.Columns.Add("Cantidad", typeof(decimal));
            tabla.Columns.Add("Merma", typeof(decimal));
            foreach (var linea in propuesta.Lineas)
                tabla.Rows.Add(linea.IdRecetaSub > 0 ? "Sub-receta" : "Insumo", linea.Clave, linea.Nombre,
                    linea.Cantidad, linea.MermaPct);
            gridLineas.DataSource = tabla;
        }

        private void Marcar(Func<Propuesta, bool> criterio)
        {
            if (_tabla == null || _importando) return;
            // Closes an open checkbox editor first, so its pending value cannot overwrite what is
            // set below.
            viewPropuestas.CloseEditor();
            foreach (DataRow row in _tabla.Rows)
            {
                if (!_propuestas.TryGetValue(Convert.ToInt32(row["IdArticuloPT"]), out var propuesta)) continue;
                // Rows that cannot be imported always end unmarked, whatever the criterion says.
                row["Importar"] = propuesta.SePuedeImportar && criterio(propuesta);
            }
            ActualizarBotonImportar();
        }

        private List<Propuesta> Marcadas()
        {
            var lista = new List<Propuesta>();
            if (_tabla == null) return lista;
            foreach (DataRow row in _tabla.Rows)
            {
                // An unmarked or DBNull cell is skipped, because only a boxed true counts.
                if (!(row["Importar"] is bool marcada && marcada)) continue;
                if (!_propuestas.TryGetValue(Convert.ToInt32(row["IdArticuloPT"]), out var propuesta)) continue;
                // Checked again here, so a row cannot be imported even if its cell got set some
                // other way.
                if (!propuesta.SePuedeImportar) continue;
                lista.Add(propuesta);
            }
            return lista;
        }

        private void ActualizarBotonImportar()
        {
            var cuantas = Marcadas().Count;
            // For example, 3 marked rows read "Importar 3 recetas".
            btnImportar.Text = cuantas switch
            {
                0 => "Importar recetas marcadas",
                1 => "Importar 1 receta",
                _ => $"Importar {cuantas:N0} recetas"
            };
            // While saving, the button stays off even if rows are marked.
            btnImportar.Enabled = cuantas > 0 && !_importando;
        }

        private async void btnImportar_Click(object? sender, EventArgs e)
        {
            if (_importando) return;
            // A denied permission ends the click before anything is asked or saved.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_RECETAS", Titulo)) return;
            // Commits the current checkbox before reading the marks, so the row in progress is
            // counted.
            viewPropuestas.CloseEditor();

            var elegidas = Marcadas();
            if (elegidas.Count == 0)
            {
                XtraMessageBox.Show(this, "Marque en la columna «Importar» las recetas que quiere guardar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var cuantasNuevas = elegidas.Count(p => p.Estado == ImportacionRecetasPT.Estado.SinReceta);
            // Proposals in any other state count toward the total only, with no line of their own.
            var cuantasVersion = elegidas.Count(p => p.Estado == ImportacionRecetasPT.Estado.Distinta);

            var pregunta = $"Se van a guardar {elegidas.Count:N0} receta(s):\n\n"
                + (cuantasNuevas > 0 ? $"• {cuantasNuevas:N0} nueva(s), con los componentes de la ficha.\n" : "")
                + (cuantasVersion > 0
                    ? $"• {cuantasVersion:N0} versión(es) nueva(s) de recetas que ya existen y son distintas a la ficha. La versión "
                      + "anterior se conserva inactiva, con sus órdenes; las órdenes que se creen después usarán la nueva.\n"
                    : "")
                + "\n¿Continuar?";

            // When existing recipes get a new version, the default button is No, so pressing Enter
            // without reading does not replace them.
            if (XtraMessageBox.Show(this, pregunta, Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    cuantasVersion > 0 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1)
                != WinForms.DialogResult.Yes)
                return;

            _importando = true;
            // btnCerrar is disabled too, and FormClosing covers the other ways to close.
            foreach (var boton in new WinForms.Control[] { btnImportar, btnConsultar, btnMarcarSinReceta, btnDesmarcar, btnCerrar })
                boton.Enabled = false;

            var resultados = new List<ImportacionRecetasPTService.Resultado>();
            try
            {
                // One proposal at a time, each in its own background task. When awaiting returns
                // to the UI thread, the progress label and the row can be updated directly.
                for (var i = 0; i < elegidas.Count; i++)
                {
                    var propuesta = elegidas[i];
                    lblAvance.Text = $"Importando {i + 1:N0} de {elegidas.Count:N0}: {propuesta.Origen.Nombre}…";
                    lblAvance.Visible = true;

                    var resultado = await Task.Run(() => ImportacionRecetasPTService.Importar(propuesta));
                    resultados.Add(resultado);
                    // Only a result that reports it wrote something adds the product to
                    // Importados. Results with no changes and failures do not.
                    if (resultado.Escribio) _importados.Add(propuesta.Origen.IdArticuloPT);
                    _resultados[propuesta.Origen.IdArticuloPT] = Resultado(resultado);
                    // This also unmarks the row, so it is not counted again if the loop is
                    // interrupted.
                    EscribirResultado(propuesta.Origen.IdArticuloPT, _resultados[propuesta.Origen.IdArticuloPT]);
                }

                // El registro del resumen no debe estropear un guardado que ya terminó bien.
                try { await Task.Run(() => ImportacionRecetasPTService.RegistrarResumen(resultados)); }
                catch (Exception ex) { ErroresUi.Registrar("FrmImportarRecetasPT.Resumen", ex); }
            }
            finally
            {
                // btnImportar is left out on purpose. The Consultar at the end reloads and
                // ActualizarBotonImportar turns it on again by the new marks.
                _importando = false;
                lblAvance.Text = string.Empty;
                lblAvance.Visible = false;
                foreach (var boton in new WinForms.Control[] { btnConsultar, btnMarcarSinReceta, btnDesmarcar, btnCerrar })
                    boton.Enabled = true;
            }

            var creadas = resultados.Count(r => r.Accion == RecetaVersion.Accion.Alta);
            var nuevasVersiones = resultados.Count(r => r.Accion == RecetaVersion.Accion.NuevaVersion);
            var sinCambios = resultados.Count(r => r.Accion == RecetaVersion.Accion.SinCambios);
            // Failures are counted apart from the action totals, and their message comes from
            // Resultado.
            var omitidasAlGuardar = resultados.Count(r => r.Fallo);

            XtraMessageBox.Show(this,
                $"Recetas nuevas: {creadas:N0}\nVersiones nuevas: {nuevasVersiones:N0}\nSin cambios: {sinCambios:N0}"
                + $"\nNo se importaron: {omitidasAlGuardar:N0}"
                + (omitidasAlGuardar > 0 ? "\n\nEl motivo de cada una está en la columna «Resultado»." : string.Empty),
                Titulo, MessageBoxButtons.OK, omitidasAlGuardar > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // Reloading shows each product's new state. The Resultado column survives through
            // _resultados.
            Consultar();
        }

        /// <summary>
        /// A failure takes priority over any action. An unknown action falls back to the service
        /// message.
        /// </summary>
        private static string Resultado(ImportacionRecetasPTService.Resultado resultado) => resultado.Accion switch
        {
            _ when resultado.Fallo => resultado.Mensaje,
            RecetaVersion.Accion.Alta => $"Creada: versión {resultado.Version}",
            RecetaVersion.Accion.NuevaVersion => $"Guardada como versión {resultado.Version}; la anterior se conserva",
            RecetaVersion.Accion.SinCambios => "Sin cambios: ya coincidía",
            _ => resultado.Mensaje
        };

        /// <summary>
        /// Writes the outcome into the first row with this product and unmarks it, so the import
        /// button count drops as the loop goes on.
        /// </summary>
        private void EscribirResultado(int idArticuloPT, string texto)
        {
            if (_tabla == null) return;
            foreach (DataRow row in _tabla.Rows)
            {
                if (Convert.ToInt32(row["IdArticuloPT"]) != idArticuloPT) continue;
                row["Resultado"] = texto;
                row["Importar"] = false;
                return;
            }
        }
    }
}

/*
 * Runs the physical inventory count screen. The user picks a warehouse; the open count or a chosen
 * historical count is loaded into _dtConteo and shown in the grid. _idConteoActual and
 * _estadoConteoActual hold the count in the header, while _idConteoEnGrid holds the count whose
 * detail fills the grid. The detail query adds talla, auxiliary, double-count and location columns
 * only when the schema or service reports them available. The form also works out its own minimum
 * scroll height from the rows that are visible.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Articulos;

namespace IxriZo.Inventario
{
    public partial class FrmConteoFisico : XtraForm
    {
        /// <summary>
        /// Re-entry guard: assigning AutoScrollMinSize raises Layout, which would call
        /// RecalcularAltoMinimo again from inside itself.
        /// </summary>
        private bool _ajustandoAlto;
        /// <summary>
        /// Makes the cycle row be removed only once; without it, each call to ConfigurarOpcionCiclo
        /// would shrink gcFiltros by another 26 pixels.
        /// </summary>
        private bool _renglonCicloRetirado;
        /// <summary>
        /// Null means no count is loaded. It is set by CargarConteoAbierto and
        /// CargarConteoHistorico and cleared by LimpiarEstado.
        /// </summary>
        private int? _idConteoActual;
        /// <summary>
        /// Set from UbicacionesService.Disponible in ConfigurarFiltroUbicacion; when false,
        /// CargarFiltroUbicaciones does nothing.
        /// </summary>
        private bool _hayFiltroUbicacion;
        /// <summary>
        /// Static, so once these hold a value it is shared by every instance of the form in the
        /// process.
        /// </summary>
        private static bool? _esquemaTallas;
        private static bool? _detalleTieneTalla;
        private const string SerieFolioConteo = "CF";

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel raiz;
        private TableLayoutPanel tlpEncabezado;
        private FlowLayoutPanel flowAcciones;
        private TableLayoutPanel tlpFiltros;
        private TableLayoutPanel tlpEscaneo;
        private TableLayoutPanel tlpBuscar;
        private GroupControl gcEncabezado;
        private LabelControl lblAlmacenLabel;
        private LookUpEdit lueAlmacen;
        private LabelControl lblFolioLabel;
        private LabelControl lblFolio;
        private LabelControl lblEstadoLabel;
        private LabelControl lblEstado;
        private LabelControl lblFechaLabel;
        private LabelControl lblFecha;
        private SimpleButton btnNuevoConteo;
        private SimpleButton btnGuardar;
        private SimpleButton btnAplicarAjustes;
        private SimpleButton btnCerrarConteo;
        private SimpleButton btnHistorial;
        private SimpleButton btnImportar;
        private SimpleButton btnExportarExcel;
        private SimpleButton btnConsultar;
        private GroupControl gcFiltros;
        private LabelControl lblProveedorLabel;
        private LookUpEdit lueProveedor;
        private LabelControl lblFamiliaLabel;
        private LookUpEdit lueFamilia;
        private LabelControl lblSubfamiliaLabel;
        private LookUpEdit lueSubfamilia;
        private LabelControl lblCategoriaLabel;
        private LookUpEdit lueCategoria;
        private GroupControl gcEscaneo;
        private LabelControl lblCodigoLabel;
        private TextEdit txtCodigo;
        private LabelControl lblCantidadLabel;
        private TextEdit txtCantidad;
        private SimpleButton btnAgregarEscaneo;
        private SimpleButton btnDeshacerEscaneo;
        private LabelControl lblUbicacionEsc;
        private LookUpEdit lueUbicacionEsc;
        private LabelControl lblUnidadEsc;
        private ComboBoxEdit cboUnidadEsc;
        private CheckEdit chkAuxiliarEsc;
        private LabelControl lblUltimoEscaneo;
        private PanelControl pnlBuscar;
        private LabelControl lblBuscar;
        private TextEdit txtBuscar;
        private CheckEdit chkSoloDiferencias;
        private DevExpress.XtraGrid.GridControl gridConteo;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewConteo;
        private LabelControl lblStats;
        private CheckEdit _chkCeroNoCapturado;
        private CheckEdit _chkSegundaCaptura;
        private LabelControl _lblUbicacionFiltro;
        private LookUpEdit _lueUbicacionFiltro;
        private CheckEdit _chkTraerPorFiltros;
        private CheckEdit _chkTraerPorCiclo;
        private ArticuloBuscadorPos.Resultado _escaneoPendiente;

        /// <summary>
        /// AutoScrollMinSize sale de la suma REAL de los controles visibles y del
        /// MinimumSize del grid: si pide más alto que la ventana, aparece el scroll
        /// de la ventana.
        /// </summary>
        private void ConfigurarAltoMinimo()
        {
            // With AutoScroll on, the form shows a scrollbar only when AutoScrollMinSize is taller
            // than the client area.
            AutoScroll = true;
            // Layout catches rows that change height, and SizeChanged catches a new ClientSize,
            // which decides whether the minimum is zero.
            Layout += (_, _) => RecalcularAltoMinimo();
            SizeChanged += (_, _) => RecalcularAltoMinimo();
            // First run so the scroll minimum is right before any event fires.
            RecalcularAltoMinimo();
        }

        /// <summary>
        /// Muestra u oculta "Filtros para el conteo nuevo" y recalcula el alto mínimo.
        /// </summary>
        private void MostrarFiltrosDeConteoNuevo(bool visibles)
        {
            // Returning on an unchanged state avoids a recalculation and a layout pass for
            // nothing.
            if (_filtrosVisibles == visibles) return;
            _filtrosVisibles = visibles;
            gcFiltros.Visible = visibles;
            RecalcularAltoMinimo();
        }

        /// <summary>
        /// Calcula el alto que la ventana PIDE (filas visibles y el MinimumSize
        /// del grid) y se lo da a AutoScrollMinSize. Corre en el Layout y al
        /// cambiar de tamaño.
        /// </summary>
        private void RecalcularAltoMinimo()
        {
            // Returns when re-entered from its own AutoScrollMinSize assignment, or while the root
            // table is still null.
            if (_ajustandoAlto || raiz == null) return;
            int alto = raiz.Padding.Vertical;
            foreach (Control fila in new Control[]
            {
                gcEncabezado, flowAcciones, gcFiltros, gcEscaneo, pnlBuscar, lblStats,
            })
            {
                // A hidden GroupControl keeps its Height, so it must be skipped explicitly or its
                // height would still be counted.
                if (ReferenceEquals(fila, gcFiltros) && !_filtrosVisibles) continue;
                alto += Math.Max(0, fila.Height) + fila.Margin.Vertical;
            }
            // The grid adds only its MinimumSize because it stretches to fill the rest. Example:
            // padding 10, rows 500 and grid 200 + margin 6 give 716; with ClientSize.Height 600
            // the minimum is 716 and the form scrolls, and with 800 it is 0.
            alto += gridConteo.MinimumSize.Height + gridConteo.Margin.Vertical;
            // Zero height when everything fits, so no scrollbar appears.
            Size minimo = new Size(0, alto <= ClientSize.Height ? 0 : alto);
            // Skipping an equal value avoids setting the property and starting another layout
            // pass.
            if (AutoScrollMinSize == minimo) return;
            _ajustandoAlto = true;
            try { AutoScrollMinSize = minimo; }
            finally { _ajustandoAlto = false; }
        }

        /// <summary>
        /// When cycle counting is off, the checkbox is unchecked, and the first time its row is
        /// collapsed (RowStyles[3] set to 0 and the group 26 pixels shorter). When it is on, the
        /// caption and tooltip are filled from the policy's per-day count and the per-class cadence
        /// in days.
        /// </summary>
        private void ConfigurarOpcionCiclo()
        {
            if (!ConteoCiclicoService.Habilitado)
            {
                _chkTraerPorCiclo.Checked = false;
                if (!_renglonCicloRetirado)
                {
                    _renglonCicloRetirado = true;
                    _chkTraerPorCiclo.Visible = false;
                    tlpFiltros.RowStyles[3].Height = 0;
                    gcFiltros.Height -= 26;
                }
                return;
            }
            IxriZo.Core.Inventario.PoliticaCiclo poli = ConteoCiclicoService.Politica();
            // The number in the caption is the policy's PorDia, read each time this runs.
            _chkTraerPorCiclo.Properties.Caption = $"Traer solo lo que toca contar hoy ({poli.PorDia} artículos)";
            _chkTraerPorCiclo.ToolTip =
                "Un conteo físico completo es un paro: se hace una o dos veces al año, y entre uno y " +
                "otro nadie sabe qué falta. El faltante que aparece en diciembre pudo ocurrir en marzo, " +
                "y para entonces no hay de dónde reconstruir qué pasó." + Environment.NewLine + Environment.NewLine +
                "El ciclo cuenta unos pocos cada día. Salen primero los más atrasados respecto de " +
                $"la cadencia de SU clase: un clase A cada {poli.DiasA} días, un B cada {poli.DiasB} " +
                $"y un C cada {poli.DiasC}." + Environment.NewLine + Environment.NewLine +
                "El desempate entre igual de atrasados cambia cada día a propósito: si el almacenista " +
                "pudiera predecir la lista, sabría qué artículos NO van a salir nunca.";
        }

        /// <summary>Sólo informa qué toca contar hoy.</summary>
        internal string ResumenCiclo(int idAlmacen)
        {
            // Gets the proposal with a sinDatos flag. Failure and an empty list each get a fixed
            // message; otherwise it builds a count line and up to 10 bullet reasons. Example: 14
            // proposals with 3 overdue give "14 artículo(s) propuestos, 3 de ellos VENCIDOS.", 10
            // bullets, then "… y 4 más."
            System.Collections.Generic.IReadOnlyList<IxriZo.Core.Inventario.SugerenciaCiclo> propuesta =
                ConteoCiclicoService.Proponer(idAlmacen, out bool sinDatos);
            if (sinDatos) return "No se pudo calcular qué toca contar hoy.";
            if (propuesta.Count == 0) return "Hoy no hay artículos atrasados: todo está al corriente.";
            int vencidos = propuesta.Count(s => s.Vencido);
            return $"{propuesta.Count} artículo(s) propuestos, {vencidos} de ellos VENCIDOS." +
                   "\n\n• " + string.Join("\n• ", propuesta.Take(10).Select(s => s.Motivo)) +
                   (propuesta.Count > 10 ? $"\n… y {propuesta.Count - 10} más." : "");
        }
        /// <summary>
        /// Starts true, so calling MostrarFiltrosDeConteoNuevo(true) before any hide returns at
        /// once.
        /// </summary>
        private bool _filtrosVisibles = true;
        private string _estadoConteoActual = "";
        /// <summary>
        /// A new table replaces this one on every load or clear; the grid is bound to whichever
        /// instance is current.
        /// </summary>
        private DataTable _dtConteo = new DataTable();
        private string _codigoPendiente = "";
        private readonly System.Collections.Generic.Dictionary<int, bool> _cacheTieneLotes = new();

        private bool _ultimoAvisoFueReposo = true;

        private decimal _factorEntradaPendiente = 1m;

        /// <summary>Texto de ayuda del escaneo en reposo.</summary>
        private const string AyudaEscaneoReposo =
            "Elija el rack donde está parado, escanee, teclee la cantidad y presione Enter.  " +
            "Ctrl+B busca por clave, nombre o descripción.";

        /// <summary>
        /// Set only at the end of CargarDetalleConteo, so while GuardarAntesDeRecargar runs it
        /// still names the count on screen, even though _idConteoActual may already hold the new
        /// one.
        /// </summary>
        private int? _idConteoEnGrid;
        private DateTime? _ultimoGuardado;

        /// <summary>Índice, en (Contado + Sistema), de la columna UnidadEntrada.</summary>
        private const int IdxUnidadEntrada = 1;
        private const string ColUnidadEntrada = "UnidadEntrada";
        private const string ColContadoEntrada = "ContadoEntrada";
        private const string ColFactorEntrada = "FactorEntrada";

        /// <summary>True cuando el conteo cargado trae captura en unidad de entrada
        /// en alguna de sus líneas.</summary>
        private bool _hayUnidadEntradaEnConteo;

        private bool _suprimirEspejoUnidad;

        public FrmConteoFisico()
        {
            InitializeComponent();
            // Runs after InitializeComponent because RecalcularAltoMinimo reads the controls it
            // creates.
            ConfigurarAltoMinimo();
        }

        private void FrmConteoFisico_Load(object sender, EventArgs e)
        {
            try
            {
                // The tables are ensured first because the later steps read count tables. Order
                // matters below: ConfigurarFiltroUbicacion sets _hayFiltroUbicacion before
                // CargarFiltroUbicaciones reads it, and CargarAlmacenes picks a warehouse before
                // CargarFiltroUbicaciones reads lueAlmacen.
                ConteoInventarioSchemaHelper.AsegurarTablas();
                ConfigurarOpcionCeroNoCapturado();
                ConfigurarFiltroUbicacion();
                ConfigurarOpcionTraerPorFiltros();
                CargarAlmacenes();
                CargarFiltros();
                PrepararCasillaAuxiliar();
                CargarUbicacionesEscaneo();
                CargarFiltroUbicaciones();
                // Removing before adding keeps exactly one handler if Load runs more than once.
                gridViewConteo.DoubleClick -= GridConteo_DoubleClick;
                gridViewConteo.DoubleClick += GridConteo_DoubleClick;
                if (txtCodigo.Enabled) txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // An exception ends the chain at the failing step; the steps after it do not run.
                XtraMessageBox.Show("Error al inicializar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConfigurarOpcionCeroNoCapturado()
        {
            PintarCasillaCero();
            ConfigurarOpcionSegundaCaptura();
        }

        private void PintarCasillaCero()
        {
            // Checked paints the box in the "bad" semantic color and bold; the Use* flags set to
            // false give back the default look.
            bool activo = _chkCeroNoCapturado.Checked;
            _chkCeroNoCapturado.Properties.Appearance.ForeColor = activo ? ColorSemantico.Malo : Color.Empty;
            _chkCeroNoCapturado.Properties.Appearance.FontStyleDelta = activo ? FontStyle.Bold : FontStyle.Regular;
            _chkCeroNoCapturado.Properties.Appearance.Options.UseForeColor = activo;
            _chkCeroNoCapturado.Properties.Appearance.Options.UseFont = activo;
        }

        private void chkCeroNoCapturado_CheckedChanged(object sender, EventArgs e)
        {
            PintarCasillaCero();
        }

        private void chkTraerPorFiltros_CheckedChanged(object sender, EventArgs e)
        {
            AplicarEstadoFiltros();
        }

        private void ConfigurarOpcionTraerPorFiltros()
        {
            ConfigurarOpcionCiclo();
            AplicarEstadoFiltros();
        }

        private void ConfigurarFiltroUbicacion()
        {
            _hayFiltroUbicacion = UbicacionesService.Disponible();
            _lblUbicacionFiltro.Visible = _hayFiltroUbicacion;
            _lueUbicacionFiltro.Visible = _hayFiltroUbicacion;
            // Starts with no rack selected.
            _lueUbicacionFiltro.EditValue = null;
        }

        private void CargarFiltroUbicaciones()
        {
            if (!_hayFiltroUbicacion) return;
            try
            {
                _lueUbicacionFiltro.EditValue = null;
                // With no warehouse, or an id of 0 or less, the list is emptied and no query runs.
                if (!(lueAlmacen.EditValue is int idAlmacen) || idAlmacen <= 0)
                {
                    _lueUbicacionFiltro.Properties.DataSource = null;
                    return;
                }
                DataTable dt = UbicacionesService.ObtenerUbicaciones(idAlmacen, true);
                // Etiqueta is added when the service's table lacks it, so the loop below can write
                // it.
                if (!dt.Columns.Contains("Etiqueta"))
                    dt.Columns.Add("Etiqueta", typeof(string));
                foreach (DataRow row in dt.Rows)
                {
                    string codigo = row["Codigo"]?.ToString() ?? "";
                    string nombre = row["Nombre"]?.ToString() ?? "";
                    // The code alone shows when the name is empty or equal to it ignoring case.
                    // Example: "A-01" and "Pasillo 1" give "A-01 — Pasillo 1"; "A-01" and "a-01"
                    // give "A-01".
                    row["Etiqueta"] = string.IsNullOrWhiteSpace(nombre) ||
                                      string.Equals(codigo, nombre, StringComparison.OrdinalIgnoreCase)
                        ? codigo
                        : codigo + " — " + nombre;
                }
                _lueUbicacionFiltro.Properties.DataSource = dt;
                _lueUbicacionFiltro.Properties.ValueMember = "IdUbicacion";
                _lueUbicacionFiltro.Properties.DisplayMember = "Etiqueta";
                _lueUbicacionFiltro.Properties.Columns.Clear();
                _lueUbicacionFiltro.Properties.Columns.Add(new LookUpColumnInfo("Etiqueta", "Ubicación", 200));
                _lueUbicacionFiltro.Properties.ShowHeader = false;
                // The null text tells "no racks" apart from "all racks".
                _lueUbicacionFiltro.Properties.NullText = dt.Rows.Count == 0 ? "(sin racks capturados)" : "-- Todas --";
                // Enabled only when there are racks and the filter checkbox is on, the same rule
                // as AplicarEstadoFiltros.
                _lueUbicacionFiltro.Enabled = dt.Rows.Count > 0 && _chkTraerPorFiltros.Checked;
            }
            catch (Exception ex)
            {
                // A failure is only logged at debug level; EditValue has already been set to null.
                AppLogger.Debug("[FrmConteoFisico.CargarFiltroUbicaciones] " + ex.Message, null);
            }
        }

        private void AplicarEstadoFiltros()
        {
            bool activos = _chkTraerPorFiltros.Checked;
            foreach (LookUpEdit combo in new[] { lueProveedor, lueFamilia, lueSubfamilia, lueCategoria })
                combo.Enabled = activos;
            // The type pattern also covers the case where the rack list is not loaded yet: the
            // combo stays disabled.
            _lueUbicacionFiltro.Enabled = activos &&
                _lueUbicacionFiltro.Properties.DataSource is DataTable ubicaciones &&
                ubicaciones.Rows.Count > 0;
            // The title warns that with filters off the new count starts with no lines.
            gcFiltros.Text = activos
                ? "Filtros para el conteo nuevo"
                : "Filtros para el conteo nuevo  —  apagados: el conteo nace VACÍO";
        }

        private void CargarFiltros()
        {
            CargarComboFiltro(lueProveedor, "IdProveedor", "Nombre", "SELECT IdProveedor, Nombre FROM Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");
            CargarComboFiltro(lueFamilia, "IdFamilia", "Nombre", "SELECT IdFamilia, Nombre FROM Familias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");
            // The full subfamily list is loaded here; lueFamilia_EditValueChanged narrows it
            // later.
            CargarComboFiltro(lueSubfamilia, "IdSubfamilia", "Nombre", "SELECT IdSubfamilia, Nombre FROM Subfamilias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");
            CargarComboFiltro(lueCategoria, "IdCategoria", "Nombre", "SELECT IdCategoria, Nombre FROM Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");
        }

        private void lueFamilia_EditValueChanged(object sender, EventArgs e)
        {
            // Cleared before reloading so no subfamily from another family stays selected.
            lueSubfamilia.EditValue = null;
            // A non-int value, such as null when the family is cleared, reloads the full active
            // list.
            if (lueFamilia.EditValue is int idFamilia)
            {
                CargarComboFiltro(lueSubfamilia, "IdSubfamilia", "Nombre",
                    "SELECT IdSubfamilia, Nombre FROM Subfamilias WHERE ISNULL(Activo,1)=1 AND IdFamilia = @IdFamilia ORDER BY Nombre",
                    new SqlParameter("@IdFamilia", idFamilia));
            }
            else
            {
                CargarComboFiltro(lueSubfamilia, "IdSubfamilia", "Nombre",
                    "SELECT IdSubfamilia, Nombre FROM Subfamilias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre");
            }
        }

        /// <summary>
        /// Each call opens its own connection, fills a new table, binds it and clears the
        /// selection. The params array lets callers pass zero or more SQL parameters.
        /// </summary>
        private void CargarComboFiltro(LookUpEdit combo, string valueMember, string displayMember, string sql,
            params SqlParameter[] parametros)
        {
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                DataTable dt = new DataTable();
                using SqlCommand cmd = new SqlCommand(sql, cn);
                // Parameters are added only when given; the unfiltered queries have no
                // placeholders.
                if (parametros != null && parametros.Length > 0)
                    cmd.Parameters.AddRange(parametros);
                using SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                combo.Properties.DataSource = dt;
                combo.Properties.ValueMember = valueMember;
                combo.Properties.DisplayMember = displayMember;
                combo.Properties.ShowHeader = false;
                combo.EditValue = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lists active warehouses, where a null Activo counts as active, ordered by name. The
        /// table passes through the franchise guard before binding.
        /// </summary>
        private void CargarAlmacenes()
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(@"
                SELECT IdAlmacen, ISNULL(Clave, '') AS Clave, ISNULL(Nombre, '') AS Nombre
                FROM Almacenes
                WHERE ISNULL(Activo, 1) = 1
                ORDER BY Nombre", cn))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                da.Fill(dt);
            }
            // The table is given to the franchise guard before binding; the row check below sees
            // the table as that call left it.
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "IdAlmacen");
            lueAlmacen.Properties.DataSource = dt;
            lueAlmacen.Properties.ValueMember = "IdAlmacen";
            lueAlmacen.Properties.DisplayMember = "Nombre";
            lueAlmacen.Properties.Columns.Clear();
            lueAlmacen.Properties.Columns.Add(new LookUpColumnInfo("Clave", "Clave", 70));
            lueAlmacen.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén", 200));
            lueAlmacen.Properties.ShowHeader = true;
            lueAlmacen.Properties.SearchMode = SearchMode.AutoFilter;
            // Index 1 is the Nombre column, so typed text searches by warehouse name.
            lueAlmacen.Properties.AutoSearchColumnIndex = 1;
            if (dt.Rows.Count > 0)
            {
                // With rows, the default warehouse is applied and LimpiarEstado is skipped; with
                // none, the header is reset.
                AlmacenPredeterminado.Aplicar(lueAlmacen, dt, "IdAlmacen", IxriZo.Core.Inventario.RolAlmacen.CualquieraOperable);
                return;
            }
            LimpiarEstado();
        }

        private void CargarConteoAbierto()
        {
            // Both null and DBNull mean no warehouse, so nothing is queried.
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
            {
                LimpiarEstado();
                return;
            }
            int idAlmacen = Convert.ToInt32(lueAlmacen.EditValue);
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(@"
                SELECT TOP 1 IdConteo, Folio, Estado, FechaInicio
                FROM ConteosInventario
                WHERE IdAlmacen = @IdAlmacen AND Estado = 'Abierto'
                ORDER BY FechaInicio DESC", cn);
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
            using SqlDataReader rd = cmd.ExecuteReader();
            // TOP 1 with FechaInicio DESC picks the newest open count if there is more than one.
            if (rd.Read())
            {
                _idConteoActual = Convert.ToInt32(rd["IdConteo"]);
                _estadoConteoActual = "Abierto";
                lblFolio.Text = rd["Folio"]?.ToString() ?? "";
                lblEstado.Text = "Abierto";
                lblFecha.Text = Convert.ToDateTime(rd["FechaInicio"]).ToString("dd/MM/yyyy HH:mm");
                // The reader is closed before loading the detail, which opens its own connection.
                rd.Close();
                CargarDetalleConteo(_idConteoActual.Value);
                ActualizarBotones("Abierto");
                return;
            }
            // No open count for this warehouse resets the screen to empty.
            rd.Close();
            LimpiarEstado();
        }

        /// <summary>
        /// The state shown comes from the estado argument, not the row's Estado column. If the id
        /// is not found, it returns and the previous count stays on screen.
        /// </summary>
        private void CargarConteoHistorico(int idConteo, string estado)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(@"
                SELECT IdConteo, Folio, Estado, FechaInicio
                FROM ConteosInventario
                WHERE IdConteo = @IdConteo", cn);
            cmd.Parameters.AddWithValue("@IdConteo", idConteo);
            using SqlDataReader rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                rd.Close();
                return;
            }
            _idConteoActual = idConteo;
            _estadoConteoActual = estado;
            lblFolio.Text = rd["Folio"]?.ToString() ?? "";
            lblEstado.Text = estado;
            lblFecha.Text = Convert.ToDateTime(rd["FechaInicio"]).ToString("dd/MM/yyyy HH:mm");
            rd.Close();
            CargarDetalleConteo(idConteo);
            ActualizarBotones(estado);
        }

        private void LimpiarEstado()
        {
            _idConteoActual = null;
            _estadoConteoActual = "";
            lblFolio.Text = "-";
            lblEstado.Text = "Sin conteo abierto";
            lblFecha.Text = "-";
            // A new table is created instead of clearing the old one, matching how
            // CargarDetalleConteo swaps tables.
            _dtConteo = new DataTable();
            _idConteoEnGrid = null;
            gridConteo.DataSource = null;
            lblStats.Text = "";
            // An empty state is passed to ActualizarBotones.
            ActualizarBotones("");
        }

        private void CargarDetalleConteo(int idConteo)
        {
            // Runs before _dtConteo and _idConteoEnGrid are replaced, so it still sees the table
            // and id of the count on screen.
            GuardarAntesDeRecargar(idConteo);
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            bool hayTallas = EsquemaTallasDetalleDisponible(cn);
            string colsAuxiliar = ConteoEscaneoService.EsquemaAuxiliarDisponible()
                ? ", d.ExistenciaSistemaAuxiliar, d.CantidadContadaAuxiliar" : "";
            string colsDobleConteo = ConteoEscaneoService.EsquemaDobleConteoDisponible()
                ? ", d.CantidadContada2, d.CantidadContada2Auxiliar, d.IdUsuarioConteo1, d.IdUsuarioConteo2" : "";
            // Without tallas, typed NULL columns keep IdArticuloTalla and Talla in the result, so
            // the grid's columns stay the same.
            string colsTalla = hayTallas
                ? "d.IdArticuloTalla, d.Talla,"
                : "CAST(NULL AS INT) AS IdArticuloTalla, CAST(NULL AS NVARCHAR(30)) AS Talla,";
            string ordenTalla = hayTallas ? "d.Clave, d.Talla" : "d.Clave";
            // Location columns need the service and a selected warehouse; @IdAlmacen is added only
            // in that case.
            bool conUbicacion = UbicacionesService.Disponible() && lueAlmacen.EditValue is int;
            int idAlmacen = lueAlmacen.EditValue is int id ? id : 0;
            string colUbicacion = conUbicacion ? ", ISNULL(u.Codigo, N'') AS Ubicacion" : "";
            string joinUbicacion = conUbicacion ? @"
                LEFT JOIN dbo.ArticuloUbicacion au ON au.IdArticulo = d.IdArticulo
                                                 AND au.IdAlmacen  = @IdAlmacen
                                                 AND au.EsPrincipal = 1
                LEFT JOIN dbo.UbicacionesAlmacen u ON u.IdUbicacion = au.IdUbicacion AND u.Activo = 1" : "";
            // Articles with no main location sort last (1 after 0), then by rack Orden and Codigo,
            // then by clave and talla.
            string ordenUbicacion = conUbicacion
                ? "CASE WHEN u.IdUbicacion IS NULL THEN 1 ELSE 0 END, u.Orden, u.Codigo, " : "";

            using SqlCommand cmd = new SqlCommand($@"
                SELECT d.IdDetalle, d.IdArticulo, d.Clave, d.Nombre, {colsTalla}
                       d.ExistenciaSistema, d.CantidadContada,
                       d.CantidadContada - d.ExistenciaSistema AS Diferencia{colsAuxiliar}{colsDobleConteo}{colUbicacion}
                FROM ConteoInventarioDetalle d{joinUbicacion}
                WHERE d.IdConteo = @IdConteo AND d.NumeroLote IS NULL
                ORDER BY {ordenUbicacion}{ordenTalla}", cn);
            cmd.Parameters.AddWithValue("@IdConteo", idConteo);
            if (conUbicacion)
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
            _dtConteo = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                da.Fill(_dtConteo);
            }
            // The unit columns are prepared before ConfigurarGrid and binding, then the filter,
            // stats and title follow on the new table.
            PrepararColumnasUnidadEntrada();
            ConfigurarGrid();
            gridConteo.DataSource = _dtConteo;
            _idConteoEnGrid = idConteo;
            AplicarFiltro();
            ActualizarEstadisticas();
            ActualizarTituloEncabezado();
        }
    }
}

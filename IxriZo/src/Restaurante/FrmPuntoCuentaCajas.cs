/*
 * Loads the print-routing configuration and the register catalog, then shows one grid row per
 * register plus a leading all-registers row, where the user picks a print point from a combo that
 * stores the point id. Every edit runs Recalcular. Recalcular rebuilds the assignment list from
 * the table, fills the read-only outcome column and refreshes the summary label. _cajaDeClave maps
 * each row key to its register id, and _original keeps each row's point as it was at load time.
 * Cambios uses both to work out which rows changed, and Guardar sends only those rows in one
 * transaction before invalidating the repository cache.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// Administración → Restaurante: matriz de qué punto de impresión saca la cuenta del cliente para cada
/// caja (V555).
///
/// La fila «Todas las cajas» es el punto por defecto del negocio y se evalúa después de la caja; sin ella,
/// la cuenta sale por la impresora de tickets de cada caja, como solía. El punto se elige de un combo y se
/// guarda por clave, así renombrarlo no mueve ninguna asignación.
public sealed class FrmPuntoCuentaCajas : XtraForm {
    /// Fila «Todas las cajas». No existe ninguna caja con clave «T».
    private const string ClaveTodas = "T";

    /// <summary>
    /// Set while the form writes to _dt itself, during loading and when filling SaleEn;
    /// viewCajas_CellValueChanged returns early while it is set, so those writes cannot start
    /// another recalculation. Both writers reset it in a finally block, so an exception cannot
    /// leave later user edits ignored.
    /// </summary>
    private bool _cargando;

    /// <summary>
    /// The grid's data source, with one row per register or the all-registers row; Punto holds a
    /// point id or DBNull, and SaleEn holds computed text only.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Combo editor for the Punto column; its DataSource is set in LlenarPuntos.
    /// </summary>
    private readonly RepositoryItemLookUpEdit _repPunto = new();
    /// <summary>
    /// Replaced in Load; if reading fails it keeps this empty value, the grid stays unfilled and
    /// Guardar is disabled.
    /// </summary>
    private ConfigRuteo _config = ConfigRuteo.Vacia;

    /// Fila (`Clave`) → caja que representa. Solo la fila «todas las cajas» guarda `null`; el resto guarda
    /// el `IdCaja`.
    private readonly Dictionary<string, int?> _cajaDeClave = new();

    /// Punto como estaba al abrir (`Clave` → valor), para distinguir un cambio real de los re-activa
    /// valores iguales. La ausencia = sin punto.
    private readonly Dictionary<string, int> _original = new();

    /// <summary>
    /// The designer controls must exist before ConfigurarUi styles them and binds the grid.
    /// </summary>
    public FrmPuntoCuentaCajas() {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi() {
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblExplica, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblResumen, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnCancelar, EstiloBoton.Neutro);

        lblExplica.Text =
            "La cuenta del cliente sale por el punto que su caja tenga asignado; «Todas las cajas» vale "
            + "para las que no tengan el suyo, y sin ninguno sale por la impresora de tickets de esa caja. "
            + "El punto se elige por su nombre y se guarda por su clave: renombrarlo no mueve la cuenta.";

        // The columns are added before binding, because PopulateColumns creates one grid column
        // per table column and the lookups below find them by these field names.
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Caja", typeof(string));
        _dt.Columns.Add("Punto", typeof(int));     // vacío = ninguno (cada caja, su impresora de tickets)
        _dt.Columns.Add("SaleEn", typeof(string));
        gridCajas.DataSource = _dt;
        viewCajas.PopulateColumns();

        // ValueMember IdPunto matches the int Punto column, so the row stores the id; the empty
        // NullText shows an unassigned cell as blank.
        _repPunto.DisplayMember = "Nombre";
        _repPunto.ValueMember = "IdPunto";
        _repPunto.NullText = string.Empty;
        _repPunto.ShowHeader = false;
        _repPunto.ShowFooter = false;
        _repPunto.Columns.Add(new LookUpColumnInfo("Nombre", "Punto"));
        _repPunto.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
        _repPunto.Buttons.Add(new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete) {
            ToolTip = "Quitar la asignación"
        });

        // The Delete button sets the editor to null, and AllowNullInput lets that null reach the
        // row as DBNull, meaning no assignment.
        _repPunto.ButtonClick += (s, e) => {
            if (e.Button.Kind != DevExpress.XtraEditors.Controls.ButtonPredefines.Delete) {
                return;
            }
            if (s is BaseEdit edit) {
                edit.EditValue = null;
            }
        };
        // Posting on each selection pushes the value into the row at once, so CellValueChanged and
        // Recalcular run without waiting for the cell to lose focus.
        _repPunto.EditValueChanged += (_, _) => viewCajas.PostEditor();
        gridCajas.RepositoryItems.Add(_repPunto);

        GridColumn? colClave = viewCajas.Columns["Clave"];
        if (colClave is not null) {
            colClave.Visible = false;
        }

        GridColumn? colCaja = viewCajas.Columns["Caja"];
        if (colCaja is not null) {
            colCaja.Caption = "Caja";
            colCaja.OptionsColumn.AllowEdit = false;
            colCaja.Width = 190;
        }
        GridColumn? colPunto = viewCajas.Columns["Punto"];
        if (colPunto is not null) {
            colPunto.Caption = "Punto que imprime la cuenta";
            colPunto.ColumnEdit = _repPunto;
            colPunto.Width = 190;
        }
        GridColumn? colSaleEn = viewCajas.Columns["SaleEn"];
        if (colSaleEn is not null) {
            colSaleEn.Caption = "La cuenta sale en";
            colSaleEn.OptionsColumn.AllowEdit = false;
            colSaleEn.Width = 240;
        }
    }

    // --- Carga ------------------------------------------------------------

    private void FrmPuntoCuentaCajas_Load(object? sender, EventArgs e) {
        // Both reads share the one connection opened here. Any failure shows the message and
        // disables Guardar, and it returns before the grid is filled.
        IReadOnlyList<Cajas.CajaDelCatalogo> cajas;
        try {
            using var cn = SqlConnectionFactory.OpenNew();
            _config = RuteoImpresionRepo.Cargar(cn);
            cajas = CatalogoCajas.Listar(cn, null, false, out _);
        } catch (Exception ex) {
            XtraMessageBox.Show(this, "No se pudo leer la configuración de impresión:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            btnGuardar.Enabled = false;
            return;
        }

        // Both checks can apply; the second text then replaces the first. The grid is still filled
        // so that existing assignments can be seen.
        if (!_config.HayCuenta) {
            lblExplica.Text = "Esta base todavía no puede guardar por dónde sale la cuenta (le falta la "
                              + "migración V555). Actualícela desde Administración → Verificar/Reparar tablas.";
            btnGuardar.Enabled = false;
        }
        if (_config.NombresPunto.Count == 0) {
            lblExplica.Text = "No hay puntos de impresión dados de alta: sin uno asignado, la cuenta sale "
                              + "por la impresora de tickets de cada caja.";
            btnGuardar.Enabled = false;
        }

        // Points go in before registers so the combo can resolve ids, and Recalcular runs last so
        // SaleEn and the summary reflect what was loaded.
        LlenarPuntos();
        LlenarCajas(cajas);
        Recalcular();
    }

    /// Los puntos dados de alta, primero los activos. Los desactivados quedan en el combo (marcados como
    /// desactivados), porque una asignación vieja tiene que poder verse y dejarse.
    private void LlenarPuntos() {
        // Active points sort first, then by name ignoring case. For example, points 1 "Barra"
        // (inactive), 2 "Cocina" and 3 "" give the rows "Punto 3", "Cocina" and then "Barra
        // (desactivado)", because the empty name sorts before "Cocina".
        var t = new DataTable();
        t.Columns.Add("IdPunto", typeof(int));
        t.Columns.Add("Nombre", typeof(string));
        foreach (KeyValuePair<int, string> kv in _config.NombresPunto
                     .OrderBy(kv => _config.PuntosActivos.Contains(kv.Key) ? 0 : 1)
                     .ThenBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase)) {
            string nombre = kv.Value.Length > 0 ? kv.Value : $"Punto {kv.Key}";
            t.Rows.Add(kv.Key, _config.PuntosActivos.Contains(kv.Key) ? nombre : nombre + " (desactivado)");
        }
        _repPunto.DataSource = t;
    }

    /// <summary>
    /// Rows appear in this order: the all-registers row, then registers from the catalog, then
    /// assigned ids missing from the catalog in ascending order. An inactive register is listed
    /// only when it has its own assignment. AcceptChanges leaves every row unchanged after loading.
    /// </summary>
    private void LlenarCajas(IReadOnlyList<Cajas.CajaDelCatalogo> cajas) {
        _cargando = true;
        try {
            _dt.BeginLoadData();
            _dt.Rows.Clear();
            _cajaDeClave.Clear();
            _original.Clear();

            Agregar(ClaveTodas, null, "Todas las cajas");
            // Cajas de la matriz que ya no están en el catálogo: siguen guardadas y se pueden reasignar o
            // quitar.
            var conAsignacion = new HashSet<int>(_config.Cuenta.Where(a => a.IdCaja.HasValue).Select(a => a.IdCaja!.Value));
            foreach (Cajas.CajaDelCatalogo caja in cajas) {
                if (!caja.Activa && !conAsignacion.Contains(caja.IdCaja)) {
                    continue;
                }
                Agregar(ClaveDe(caja.IdCaja), caja.IdCaja, caja.ToString());
            }
            // For example, with assignments for registers 3 and 7 and only register 3 in the
            // catalog, this adds row "C7" labelled as outside the catalog.
            foreach (int id in conAsignacion.Where(id => cajas.All(c => c.IdCaja != id)).OrderBy(id => id)) {
                Agregar(ClaveDe(id), id, $"Caja {id} (no está en el catálogo)");
            }

            _dt.EndLoadData();
            _dt.AcceptChanges();
        } finally {
            _cargando = false;
        }
    }

    /// <summary>
    /// The "C" prefix keeps register keys apart from "T", and invariant formatting makes register
    /// 12 always become "C12".
    /// </summary>
    private static string ClaveDe(int idCaja) => "C" + idCaja.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the first assignment whose IdCaja equals idCaja; for the all-registers row a null
    /// idCaja matches the assignment with a null IdCaja. _original gets an entry only when an
    /// assignment exists, so an absent key means no point.
    /// </summary>
    private void Agregar(string clave, int? idCaja, string texto) {
        _cajaDeClave[clave] = idCaja;
        int? punto = null;
        foreach (AsignacionCuenta a in _config.Cuenta) {
            if (a.IdCaja == idCaja) {
                punto = a.IdPuntoImpresion;
                _original[clave] = a.IdPuntoImpresion;
                break;
            }
        }
        _dt.Rows.Add(clave, texto, punto.HasValue ? (object)punto.Value : DBNull.Value, string.Empty);
    }

    /// El valor guardado para una fila, como nullable (`null` = «Ninguno»).
    private static int? Valor(object? v) => v is null or DBNull ? null : Convert.ToInt32(v);

    /// La matriz con lo elegido hasta ahora (se recalcula en cada cambio para mostrarlo en la columna nueva).
    private List<AsignacionCuenta> AsignacionesActuales() {
        // Rows without a point are skipped; the row key maps back to the register id, so the
        // all-registers row yields an assignment with a null IdCaja.
        var lista = new List<AsignacionCuenta>();
        foreach (DataRow row in _dt.Rows) {
            if (Valor(row["Punto"]) is { } punto) {
                lista.Add(new AsignacionCuenta(_cajaDeClave[row["Clave"].ToString()!], punto));
            }
        }
        return lista;
    }

    // --- Eventos ----------------------------------------------------------

    private void viewCajas_CellValueChanged(object sender, CellValueChangedEventArgs e) {
        if (_cargando) {
            return;
        }
        Recalcular();
    }

    /// <summary>
    /// The list is built once and shared by every row. Cambios compares against _original rather
    /// than the row state, so the AcceptChanges here does not hide unsaved edits.
    /// </summary>
    private void Recalcular() {
        List<AsignacionCuenta> asignaciones = AsignacionesActuales();
        _cargando = true;
        try {
            foreach (DataRow row in _dt.Rows) {
                int? caja = _cajaDeClave[row["Clave"].ToString()!];
                row["SaleEn"] = TextoSalida(caja, asignaciones);
            }
            _dt.AcceptChanges();
        } finally {
            _cargando = false;
        }
        PintarResumen(asignaciones);
    }

    /// Por dónde saldría la cuenta de una caja con esta matriz, igual que `RuteoImpresion.PuntoCuenta`.
    private string TextoSalida(int? caja, List<AsignacionCuenta> asignaciones) {
        // The point is resolved by RuteoImpresion.PuntoCuenta. porRegla checks whether this
        // register's own assignment names that point; if not, the suffix is added. For example,
        // register 5 with no assignment that resolves to point 2 "Cocina" with printer P1 shows
        // "«Cocina» → P1 — la de todas las cajas".
        int? punto = RuteoImpresion.PuntoCuenta(caja, asignaciones, _config.PuntosActivos);
        if (punto.HasValue) {
            string nombre = NombrePunto(punto.Value);
            bool porRegla = caja.HasValue && asignaciones.Any(a => a.IdCaja == caja && a.IdPuntoImpresion == punto.Value);
            string impresora = _config.ImpresorasPunto.TryGetValue(punto.Value, out string? imp) && !string.IsNullOrWhiteSpace(imp)
                ? imp.Trim()
                : "(el punto no tiene impresora)";
            return $"«{nombre}» → {impresora}{(caja.HasValue && !porRegla ? " — la de todas las cajas" : string.Empty)}";
        }
        // No point resolved: the all-registers row and a register row get different wording.
        return caja.HasValue ? "La impresora de tickets de esa caja" : "Cada caja, su impresora de tickets";
    }

    /// <summary>
    /// A Punto cell turns red when its id is not among the active points, and the computed SaleEn
    /// column is always grey.
    /// </summary>
    private void viewCajas_RowCellStyle(object? sender, RowCellStyleEventArgs e) {
        if (e.Column?.FieldName == "Punto" && Valor(viewCajas.GetRowCellValue(e.RowHandle, e.Column)) is { } punto
            && !_config.PuntosActivos.Contains(punto)) {
            e.Appearance.ForeColor = Diseno.Paleta.Rojo;
        } else if (e.Column?.FieldName == "SaleEn") {
            e.Appearance.ForeColor = Diseno.Paleta.TextoSecundario;
        }
    }

    /// Las filas cuyo punto cambió respecto de lo abierto (`null` = quitar → borrar la asignación).
    private List<(int? IdCaja, int? IdPuntoImpresion)> Cambios() {
        // A row is included only when its current point differs from _original. For example, C3
        // loaded with 4 and now blank gives (3, null), a removal, and T absent at load and now 2
        // gives (null, 2).
        var lista = new List<(int?, int?)>();
        foreach (DataRow row in _dt.Rows) {
            string clave = row["Clave"].ToString()!;
            int? punto = Valor(row["Punto"]);
            if (punto == (_original.TryGetValue(clave, out int orig) ? (int?)orig : null)) {
                continue;
            }
            lista.Add((_cajaDeClave[clave], punto));
        }
        return lista;
    }

    private void PintarResumen(List<AsignacionCuenta> asignaciones) {
        // The counts come from the current grid, not from what is saved. The inactive count
        // includes the all-registers row. For example, T→2 and C3→4 with point 4 inactive after
        // one edit gives four parts that end in "1 cambio sin guardar".
        int porCaja = asignaciones.Count(a => a.IdCaja.HasValue);
        bool hayTodas = asignaciones.Any(a => !a.IdCaja.HasValue);
        var partes = new List<string> { hayTodas ? "hay punto para todas las cajas" : "sin punto para todas las cajas", porCaja == 1 ? "1 caja con el suyo" : $"{porCaja} cajas con el suyo" };
        int desactivados = asignaciones.Count(a => !_config.PuntosActivos.Contains(a.IdPuntoImpresion));
        if (desactivados > 0) {
            partes.Add(desactivados == 1 ? "1 apunta a un punto DESACTIVADO (no se usa)" : $"{desactivados} apuntan a un punto DESACTIVADO (no se usan)");
        }
        int cambios = Cambios().Count;
        if (cambios > 0) {
            partes.Add(cambios == 1 ? "1 cambio sin guardar" : $"{cambios} cambios sin guardar");
        }
        lblResumen.Text = string.Join(" · ", partes) + ".";
    }

    /// <summary>
    /// Uses the same "Punto {id}" fallback as LlenarPuntos, but without the deactivated suffix.
    /// </summary>
    private string NombrePunto(int id) =>
        _config.NombresPunto.TryGetValue(id, out string? n) && n.Length > 0 ? n : $"Punto {id}";

    // --- Botones ----------------------------------------------------------

    private void btnGuardar_Click(object? sender, EventArgs e) {
        // La celda editada (el combo) aún no confirmó su valor; si no, el último cambio se pierde.
        viewCajas.CloseEditor();
        viewCajas.UpdateCurrentRow();

        // Closing the editor and updating the row first ensure that Cambios sees the last combo
        // selection.
        List<(int? IdCaja, int? IdPuntoImpresion)> cambios = Cambios();
        // With nothing changed the dialog closes as OK without touching the database.
        if (cambios.Count == 0) {
            DialogResult = DialogResult.OK;
            return;
        }
        // Only changed rows that now point at an inactive point are counted, so removals never
        // trigger the warning. The default button is No, and any answer other than Yes keeps the
        // form open.
        int desactivados = cambios.Count(c => c.IdPuntoImpresion is int p && !_config.PuntosActivos.Contains(p));
        if (desactivados > 0 && XtraMessageBox.Show(this,
                (desactivados == 1 ? "1 asignación apunta" : $"{desactivados} asignaciones apuntan")
                + " a un punto DESACTIVADO: mientras lo esté no se usa, y la cuenta de esa caja sale por la "
                + "siguiente opción (todas las cajas o su impresora de tickets)."
                + "\n\n¿Guardar de todos modos?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
            return;
        }

        // All changes go through one transaction; on an exception Commit is not reached, the
        // disposed transaction rolls back, and the form stays open for another attempt.
        try {
            using var cn = SqlConnectionFactory.OpenNew();
            using SqlTransaction tx = cn.BeginTransaction();
            RuteoImpresionRepo.GuardarCuenta(cn, tx, cambios);
            tx.Commit();
        } catch (Exception ex) {
            XtraMessageBox.Show(this, "No se guardó nada:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The cache is invalidated only after a successful commit.
        RuteoImpresionRepo.InvalidarCache();
        DialogResult = DialogResult.OK;
    }

    // --- Diseñador --------------------------------------------------------

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// gridCajas is added to Controls first, so under WinForms docking order it fills the space
    /// that the top labels and the bottom summary and button panel leave.
    /// </summary>
    private void InitializeComponent() {
        this.gridCajas = new DevExpress.XtraGrid.GridControl();
        this.viewCajas = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.lblExplica = new DevExpress.XtraEditors.LabelControl();
        this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
        this.lblResumen = new DevExpress.XtraEditors.LabelControl();
        this.pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)(this.gridCajas)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewCajas)).BeginInit();
        this.pnlBotones.SuspendLayout();
        this.SuspendLayout();
        //
        // gridCajas
        //
        this.gridCajas.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridCajas.Location = new System.Drawing.Point(0, 122);
        this.gridCajas.MainView = this.viewCajas;
        this.gridCajas.Name = "gridCajas";
        this.gridCajas.Size = new System.Drawing.Size(640, 270);
        this.gridCajas.TabIndex = 2;
        this.gridCajas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewCajas });
        //
        // viewCajas
        //
        this.viewCajas.GridControl = this.gridCajas;
        this.viewCajas.Name = "viewCajas";
        this.viewCajas.OptionsBehavior.Editable = true;
        this.viewCajas.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
        this.viewCajas.OptionsSelection.MultiSelect = false;
        this.viewCajas.OptionsView.ShowGroupPanel = false;
        this.viewCajas.OptionsView.ShowIndicator = false;
        this.viewCajas.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.viewCajas_CellValueChanged);
        this.viewCajas.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(this.viewCajas_RowCellStyle);
        //
        // lblExplica
        //
        this.lblExplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblExplica.Appearance.Options.UseTextOptions = true;
        this.lblExplica.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblExplica.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblExplica.Location = new System.Drawing.Point(0, 44);
        this.lblExplica.Name = "lblExplica";
        this.lblExplica.Padding = new System.Windows.Forms.Padding(12, 4, 12, 8);
        this.lblExplica.Size = new System.Drawing.Size(640, 78);
        this.lblExplica.TabIndex = 1;
        this.lblExplica.Text = "La cuenta del cliente sale por el punto que su caja tenga asignado.";
        //
        // lblTitulo
        //
        this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblTitulo.Location = new System.Drawing.Point(0, 0);
        this.lblTitulo.Name = "lblTitulo";
        this.lblTitulo.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
        this.lblTitulo.Size = new System.Drawing.Size(640, 44);
        this.lblTitulo.TabIndex = 0;
        this.lblTitulo.Text = "Por dónde sale la cuenta de cada caja";
        //
        // lblResumen
        //
        this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        this.lblResumen.Appearance.Options.UseTextOptions = true;
        this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblResumen.Location = new System.Drawing.Point(0, 392);
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Padding = new System.Windows.Forms.Padding(12, 6, 12, 2);
        this.lblResumen.Size = new System.Drawing.Size(640, 28);
        this.lblResumen.TabIndex = 3;
        //
        // pnlBotones
        //
        this.pnlBotones.Controls.Add(this.btnCancelar);
        this.pnlBotones.Controls.Add(this.btnGuardar);
        this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.pnlBotones.Location = new System.Drawing.Point(0, 420);
        this.pnlBotones.Name = "pnlBotones";
        this.pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
        this.pnlBotones.Size = new System.Drawing.Size(640, 60);
        this.pnlBotones.TabIndex = 4;
        //
        // btnCancelar
        //
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancelar.Location = new System.Drawing.Point(518, 9);
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(106, 40);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        //
        // btnGuardar
        //
        this.btnGuardar.Location = new System.Drawing.Point(406, 9);
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.Size = new System.Drawing.Size(106, 40);
        this.btnGuardar.TabIndex = 0;
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
        //
        // FrmPuntoCuentaCajas
        //
        this.CancelButton = this.btnCancelar;
        this.ClientSize = new System.Drawing.Size(640, 480);
        this.Controls.Add(this.gridCajas);
        this.Controls.Add(this.lblExplica);
        this.Controls.Add(this.lblTitulo);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.pnlBotones);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(480, 400);
        this.Name = "FrmPuntoCuentaCajas";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Cuenta del cliente: qué punto la imprime";
        this.Load += new System.EventHandler(this.FrmPuntoCuentaCajas_Load);
        ((System.ComponentModel.ISupportInitialize)(this.gridCajas)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewCajas)).EndInit();
        this.pnlBotones.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Never assigned here, so Dispose checks it for null before disposing.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    private DevExpress.XtraGrid.GridControl gridCajas;
    private DevExpress.XtraGrid.Views.Grid.GridView viewCajas;
    private DevExpress.XtraEditors.LabelControl lblExplica;
    private DevExpress.XtraEditors.LabelControl lblTitulo;
    private DevExpress.XtraEditors.LabelControl lblResumen;
    private System.Windows.Forms.FlowLayoutPanel pnlBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
}

/*
 * Edits a yearly budget for results accounts, by month and cost center. Every captured amount is
 * kept in `_todo`, keyed by account, center and month, while the grid shows only the center that
 * is currently painted. On load the form fills the lookups. `CargarVersiones` then selects the
 * vigente version, `CargarRenglones` reads its rows into `_todo`, and `Pintar` rebuilds the grid
 * from it. `Volcar` must run before anything that reads `_todo` (switching center, copying,
 * adjusting, saving) so that grid edits are folded back in. `_cargando` makes the event handlers
 * ignore changes made by code, and `_cambios` drives the discard prompt and the summary line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Presupuestos por cuenta de RESULTADOS, mes a mes y por centro de costo. El presupuesto es una
/// foto versionada con vigente única: guardar crea la versión siguiente y conserva la anterior —no
/// sobrescribe—, y las vigentes anteriores quedan sustituidas. CopiarDeReal lo arranca desde lo
/// real, sin capturar 12 meses por cada cuenta.
/// </summary>
public class FrmPresupuestos : XtraForm
{
    /// <summary>
    /// Used only to format the grand total as currency in `Resumir`.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// These names are also the DataTable column names, and position m stands for month m + 1, so
    /// the order must stay January to December.
    /// </summary>
    private static readonly string[] Meses =
    {
        "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"
    };

    /// <summary>
    /// The grid's data source, holding only the painted center's rows; `Pintar` rebuilds it and
    /// `Volcar` reads it back.
    /// </summary>
    private readonly DataTable _tabla = new();

    /// <summary>
    /// Todo lo capturado, sin importar el centro en pantalla: cuenta, centro (o null) y mes → importe.
    /// Cambiar de centro pliega la tabla y lo que se había capturado en el otro no se pierde.
    /// </summary>
    private readonly Dictionary<(string Cuenta, int? Centro, int Mes), decimal> _todo = new();

    /// <summary>
    /// The center whose amounts are in `_tabla` right now; null means the whole-company option.
    /// `Volcar` writes under this key, so it may change only after a `Volcar`.
    /// </summary>
    private int? _centroPintado;
    private bool _cambios;
    /// <summary>
    /// Set while code assigns editor values or refills the table, so the EditValueChanged and
    /// CellValueChanged handlers ignore those changes.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// Stays false until `Load` has run its setup, so selection handlers don't load anything before
    /// the lookups exist; it also stays false when `Load` returns early.
    /// </summary>
    private bool _listo;
    /// <summary>
    /// The selection last loaded; it is restored when the user refuses to discard unsaved changes.
    /// </summary>
    private object? _razonCargada;
    private object? _ejercicioCargado;
    private object? _versionCargada;
    /// <summary>
    /// Maps account code to name for the offered results accounts, without regard to case; it fills
    /// the hidden `Nombre` column.
    /// </summary>
    private Dictionary<string, string> _nombres = new(StringComparer.OrdinalIgnoreCase);

    private IContainer? components = null;
    private TableLayoutPanel tlpPrincipal = null!;
    private FlowLayoutPanel flpFiltros = null!;
    private FlowLayoutPanel flpRazon = null!;
    private LabelControl lblRazon = null!;
    private LookUpEdit lkpRazon = null!;
    private LabelControl lblEjercicio = null!;
    private SpinEdit spnEjercicio = null!;
    private LabelControl lblCentro = null!;
    private LookUpEdit lkpCentro = null!;
    private LabelControl lblVersion = null!;
    private LookUpEdit lkpVersion = null!;
    private FlowLayoutPanel flpCopiar = null!;
    private LabelControl lblAjuste = null!;
    private SpinEdit spnAjuste = null!;
    private SimpleButton btnCopiarReal = null!;
    private SimpleButton btnAjustar = null!;
    private LabelControl lblResumen = null!;
    private GridControl gridPresupuesto = null!;
    private GridView viewPresupuesto = null!;
    private LabelControl lblAvisos = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnGuardar = null!;
    private SimpleButton btnQuitar = null!;

    public FrmPresupuestos()
    {
        InitializeComponent();
        TablaAcomodo.RodarEnVezDeEncimar(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Una columna por mes + total, igual que el Control Presupuestal: de un vistazo se pesa el plan.
        _tabla.Columns.Add("Cuenta", typeof(string));
        _tabla.Columns.Add("Nombre", typeof(string));
        foreach (var m in Meses)
        {
            _tabla.Columns.Add(m, typeof(decimal));
        }

        // An expression column that counts empty months as 0: a row with Ene = 100 and Mar = 50
        // totals 150. It is recomputed by the DataTable, so it can't be edited.
        _tabla.Columns.Add("Total", typeof(decimal), string.Join(" + ", Meses.Select(m => $"ISNULL([{m}], 0)")));

        // This fires `Seleccion_EditValueChanged`, but `_listo` is still false, so nothing loads
        // yet.
        spnEjercicio.Value = HorarioSistema.Ahora().Year;
        GridViewHelper.AplicarTodasMejoras(viewPresupuesto);
    }

    private void FrmPresupuestos_Load(object? sender, EventArgs e)
    {
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
        {
            return;
        }

        // Without the cost-center schema the whole layout is disabled and `_listo` stays false, so
        // no selection ever loads data.
        var esquema = CentrosCostoService.SondearEsquema();
        if (!esquema.Disponible)
        {
            lblResumen.Text = SondaEsquema.Texto(esquema,
                "Esta base todavía no tiene los centros de costo. Se crean con Administración → " +
                "Verificar/Reparar tablas (migración V699).");
            tlpPrincipal.Enabled = false;
            return;
        }

        // Covers programmatic assignments below, such as `lkpCentro.EditValue = 0`, which would
        // otherwise trigger `Centro_EditValueChanged`.
        _cargando = true;
        try
        {
            SelectorRazonSocial.Cargar(lkpRazon, flpRazon, soloActivas: false);

            // Option 0 is the whole company; `CentroElegido` turns 0 into null, so those amounts
            // are stored with a null center.
            var centros = new List<CentroCostoOpcion>
            {
                new(0, "", "(Toda la empresa)", null, true)
            };
            centros.AddRange(CentrosCostoService.Opciones(true));
            lkpCentro.Properties.DataSource = centros;
            lkpCentro.Properties.DisplayMember = nameof(CentroCostoOpcion.Etiqueta);
            lkpCentro.Properties.ValueMember = nameof(CentroCostoOpcion.IdCentroCosto);
            lkpCentro.Properties.Columns.Clear();
            lkpCentro.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
                nameof(CentroCostoOpcion.Etiqueta), "Centro"));
            lkpCentro.EditValue = 0;

            // SOLO cuentas de resultados: un presupuesto de activo o pasivo lo administra la tesorería,
            // no se planea por centro. Se ofrecen también las de detalle —son donde se carga el gasto.
            var arbol = ContabilidadService.LeerArbol(soloActivas: false);
            var cuentas = new DataTable();
            cuentas.Columns.Add("Codigo", typeof(string));
            cuentas.Columns.Add("Etiqueta", typeof(string));
            // Only postable accounts whose rubro, derived from the grouping code, is a results
            // rubro are offered.
            foreach (var c in arbol.Afectables.Where(c => EstadosFinancieros.EsDeResultados(
                         EstadosFinancieros.RubroDe(c.CodigoAgrupador))))
            {
                cuentas.Rows.Add(c.Codigo, $"{c.Codigo} — {c.Nombre}");
                _nombres[c.Codigo] = c.Nombre;
            }

            var rie = new RepositoryItemLookUpEdit
            {
                DisplayMember = "Etiqueta",
                ValueMember = "Codigo",
                NullText = "(cuenta de resultados)",
                DataSource = cuentas
            };
            rie.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Cuenta"));
            gridPresupuesto.RepositoryItems.Add(rie);
            // Binding creates the grid columns from `_tabla`, which is why they are looked up by
            // name afterwards and checked for null.
            gridPresupuesto.DataSource = _tabla;

            var colCuenta = viewPresupuesto.Columns["Cuenta"];
            if (colCuenta is not null)
            {
                colCuenta.ColumnEdit = rie;
                colCuenta.Width = 260;
            }

            var colNombre = viewPresupuesto.Columns["Nombre"];
            if (colNombre is not null)
            {
                colNombre.OptionsColumn.AllowEdit = false;
                colNombre.Visible = false;
            }

            var total = viewPresupuesto.Columns["Total"];
            if (total is not null)
            {
                total.OptionsColumn.AllowEdit = false;
            }

            // Each month and the total get a footer sum; the footer is visible because
            // `ShowFooter` is set in the designer.
            foreach (var m in Meses.Append("Total"))
            {
                var col = viewPresupuesto.Columns[m];
                if (col is null)
                {
                    continue;
                }

                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = "n2";
                col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, m, "{0:n2}");
            }

            if (cuentas.Rows.Count == 0)
            {
                lblAvisos.Text = "El catálogo no tiene cuentas de resultados con código agrupador (4, 5, 6 o 7): " +
                                 "no hay qué presupuestar.";
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPresupuestos.Load", "No se pudo preparar la pantalla de presupuestos.", ex);
        }
        finally
        {
            _cargando = false;
        }

        // Set even if setup threw, so the versions are still read with whatever lookups were
        // filled.
        _listo = true;
        CargarVersiones();
    }

    private int Ejercicio => (int)spnEjercicio.Value;

    private int? Razon => SelectorRazonSocial.Elegida(lkpRazon);

    // ------------------------------------------------------------------ datos ----------------

    private void CargarVersiones()
    {
        _cargando = true;
        try
        {
            // Lists the versions for the current razón social and ejercicio and selects the
            // vigente one. It runs under `_cargando` so this selection doesn't reload rows twice;
            // `CargarRenglones` runs once at the end.
            var versiones = PresupuestosService.Versiones(Razon, Ejercicio);
            lkpVersion.Properties.DataSource = versiones
                .Select(v => new
                {
                    v.IdPresupuesto,
                    Texto = $"v{v.Version} · {(v.Estatus == "Vigente" ? "VIGENTE" : "sustituida")} · " +
                            $"{v.Fecha:dd/MM/yyyy}" + (string.IsNullOrWhiteSpace(v.Motivo) ? "" : " · " + v.Motivo)
                })
                .ToList();
            lkpVersion.Properties.DisplayMember = "Texto";
            lkpVersion.Properties.ValueMember = "IdPresupuesto";
            lkpVersion.Properties.Columns.Clear();
            lkpVersion.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Versión"));
            lkpVersion.Properties.NullText = versiones.Count == 0 ? "(sin presupuesto todavía)" : "";
            // With no vigente version this is null, and `CargarRenglones` then shows an empty
            // budget.
            lkpVersion.EditValue = versiones.FirstOrDefault(v => v.Estatus == "Vigente")?.IdPresupuesto;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPresupuestos.Versiones", "No se pudieron leer las versiones del presupuesto.", ex);
        }
        finally
        {
            _cargando = false;
        }

        CargarRenglones();
    }

    private void CargarRenglones()
    {
        // The selection is recorded before reading, so a later declined discard returns to exactly
        // what was loaded.
        _razonCargada = lkpRazon.EditValue;
        _ejercicioCargado = spnEjercicio.EditValue;
        _versionCargada = lkpVersion.EditValue;
        // Cleared first: if the read fails, the form shows an empty budget rather than the
        // previous one.
        _todo.Clear();
        try
        {
            var id = lkpVersion.EditValue is int v ? (int?)v : null;
            if (id is not null)
            {
                foreach (var r in PresupuestosService.Renglones(Razon, Ejercicio, id))
                {
                    // A repeated account, center and month from the service keeps the last amount
                    // read.
                    _todo[(r.Cuenta, r.IdCentroCosto, r.Mes)] = r.Importe;
                }
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPresupuestos.Renglones", "No se pudo leer el presupuesto.", ex);
        }

        // The painted center is taken from the current lookup, so rows of other centers stay in
        // `_todo` unseen until that center is chosen.
        _centroPintado = CentroElegido();
        Pintar();
        // Reset after `Pintar` so a freshly loaded version counts as unchanged.
        _cambios = false;
        Resumir();
    }

    private int? CentroElegido()
        => lkpCentro.EditValue is int c && c > 0 ? c : null;

    /// <summary>Vuelca la tabla en pantalla sobre el diccionario del centro pintado.</summary>
    private void Volcar()
    {
        // Commits the cell being edited and the current row; without this the last typed value
        // would not be in `_tabla` yet.
        viewPresupuesto.CloseEditor();
        viewPresupuesto.UpdateCurrentRow();

        // Every key of the painted center is removed first, so deleted rows and cleared cells
        // vanish from `_todo`. `ToList` lets the dictionary be modified while looping.
        foreach (var k in _todo.Keys.Where(k => k.Centro == _centroPintado).ToList())
        {
            _todo.Remove(k);
        }

        foreach (DataRow row in _tabla.Rows)
        {
            // Rows deleted with `btnQuitar` are still in `Rows` with state Deleted, and reading
            // their values would fail.
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }

            var cuenta = (row["Cuenta"]?.ToString() ?? "").Trim();
            if (cuenta.Length == 0)
            {
                continue;
            }

            for (var m = 0; m < 12; m++)
            {
                // Empty and zero cells are not stored, so `_todo` holds only non-zero amounts.
                if (row[Meses[m]] == DBNull.Value || Convert.ToDecimal(row[Meses[m]]) == 0m)
                {
                    continue;
                }

                var clave = (cuenta, _centroPintado, m + 1);
                // The same account in two rows adds up: rows of 5100 with Ene = 100 and Ene = 50
                // store 150 for Ene, and the next `Pintar` shows them as one row.
                _todo[clave] = (_todo.TryGetValue(clave, out var ya) ? ya : 0m) + Convert.ToDecimal(row[Meses[m]]);
            }
        }
    }

    private void Pintar()
    {
        // Builds one row per account of the painted center, in ordinal code order. `_cargando`
        // keeps `CellValueChanged` quiet, and `AcceptChanges` leaves every row Unchanged.
        _cargando = true;
        _tabla.Rows.Clear();
        foreach (var g in _todo.Where(kv => kv.Key.Centro == _centroPintado)
                     .GroupBy(kv => kv.Key.Cuenta)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var row = _tabla.NewRow();
            row["Cuenta"] = g.Key;
            row["Nombre"] = _nombres.TryGetValue(g.Key, out var n) ? n : "";
            foreach (var kv in g)
            {
                row[Meses[kv.Key.Mes - 1]] = kv.Value;
            }

            _tabla.Rows.Add(row);
        }

        _tabla.AcceptChanges();
        _cargando = false;
    }

    private void Resumir()
    {
        // Totals and counts cover every center, not only the painted one. The null center counts
        // as one: keys under null and under center 3 give "2 centro(s)".
        var total = _todo.Values.Sum();
        var centros = _todo.Keys.Select(k => k.Centro).Distinct().Count();
        lblResumen.Text = _todo.Count == 0
            ? $"Ejercicio {Ejercicio} sin presupuesto. Capture los importes por cuenta y mes, o cópielos de lo real " +
              "del ejercicio anterior."
            : $"Ejercicio {Ejercicio}: {_todo.Count} importe(s) en {centros} centro(s), total " +
              $"{total.ToString("C2", Mx)}" + (_cambios ? " · CAMBIOS SIN GUARDAR" : "") +
              ". Guardar crea la versión siguiente y conserva la anterior.";
    }

    private bool PuedeDescartar()
    {
        if (!_cambios)
        {
            return true;
        }

        return XtraMessageBox.Show(this,
                   "Hay cambios sin guardar en el presupuesto. ¿Descartarlos?",
                   Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    // ------------------------------------------------------------------ eventos --------------

    private void Seleccion_EditValueChanged(object? sender, EventArgs e)
    {
        // Shared by the razón social, ejercicio and version lookups.
        if (_cargando || !_listo)
        {
            return;
        }

        if (!PuedeDescartar())
        {
            // Reverting all three under `_cargando` keeps the revert from raising another load.
            _cargando = true;
            lkpRazon.EditValue = _razonCargada;
            spnEjercicio.EditValue = _ejercicioCargado;
            lkpVersion.EditValue = _versionCargada;
            _cargando = false;
            return;
        }

        // A new version reloads only its rows; a new razón social or ejercicio reloads the version
        // list, which in turn reloads the rows.
        if (sender == lkpVersion)
        {
            CargarRenglones();
        }
        else
        {
            CargarVersiones();
        }
    }

    private void Centro_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando || !_listo)
        {
            return;
        }

        // Switching center is not an edit. The shown center is folded into `_todo` and the new one
        // painted, and `_cambios` is put back to its value before the switch.
        var antes = _cambios;
        Volcar();
        _centroPintado = CentroElegido();
        Pintar();
        _cambios = antes;
        Resumir();
    }

    private void viewPresupuesto_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        if (_cargando)
        {
            return;
        }

        _cambios = true;
        // Choosing an account refreshes its name from `_nombres`, or blanks it for an unknown
        // code.
        if (e.Column.FieldName == "Cuenta")
        {
            var row = viewPresupuesto.GetDataRow(e.RowHandle);
            if (row is not null)
            {
                row["Nombre"] = _nombres.TryGetValue(e.Value?.ToString() ?? "", out var n) ? n : "";
            }
        }

        Resumir();
    }

    private void btnQuitar_Click(object? sender, EventArgs e)
    {
        // Only marks the rows Deleted in `_tabla`; their amounts leave `_todo` on the next
        // `Volcar`.
        viewPresupuesto.DeleteSelectedRows();
        _cambios = true;
        Resumir();
    }

    private void btnCopiarReal_Click(object? sender, EventArgs e)
    {
        // Folding first makes `_todo.Count` reflect the grid, so confirmation is asked only when
        // something would be replaced.
        Volcar();
        if (_todo.Count > 0 && XtraMessageBox.Show(this,
                $"Se reemplaza lo capturado por lo REAL de {Ejercicio - 1}, mes por mes y por centro, con un ajuste de " +
                $"{spnAjuste.Value:0.##} %. ¿Continuar?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Reads all twelve months of the previous ejercicio, and `CopiarDeReal` applies the
            // adjustment percentage. The result replaces every center in `_todo`, not only the
            // painted one.
            var real = PresupuestosService.Real(Razon, Ejercicio - 1, 1, 12);
            var copiado = PresupuestoContable.CopiarDeReal(real, spnAjuste.Value);
            _todo.Clear();
            foreach (var r in copiado)
            {
                _todo[(r.Cuenta, r.IdCentroCosto, r.Mes)] = r.Importe;
            }

            Pintar();
            _cambios = true;
            Resumir();
            lblAvisos.Text = copiado.Count == 0
                ? $"El libro de {Ejercicio - 1} no tiene resultados que copiar en esta razón social."
                : $"Se copiaron {copiado.Count} importe(s) de {Ejercicio - 1}. " +
                  "Revíselos y guarde la versión.";
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPresupuestos.CopiarReal", "No se pudo leer lo real del ejercicio anterior.", ex);
        }
    }

    private void btnAjustar_Click(object? sender, EventArgs e)
    {
        Volcar();
        if (_todo.Count == 0)
        {
            lblAvisos.Text = "No hay importes capturados a los que aplicar el ajuste.";
            return;
        }

        // The adjustment covers the amounts of all centers held in `_todo`, not just those on
        // screen.
        var ajustado = PresupuestoContable.Ajustar(
            _todo.Select(kv => new RenglonPresupuesto(kv.Key.Cuenta, kv.Key.Centro, kv.Key.Mes, kv.Value)), spnAjuste.Value);
        _todo.Clear();
        foreach (var r in ajustado)
        {
            _todo[(r.Cuenta, r.IdCentroCosto, r.Mes)] = r.Importe;
        }

        Pintar();
        _cambios = true;
        Resumir();
        lblAvisos.Text = $"Se aplicó un ajuste de {spnAjuste.Value:0.##} % a todos los centros.";
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "guardar un presupuesto"))
        {
            return;
        }

        if (!SelectorRazonSocial.Permite(lkpRazon, this, Text))
        {
            return;
        }

        // The grid is folded before building the rows, so what is saved covers every center,
        // including unsaved edits on screen.
        Volcar();
        var renglones = _todo.Select(kv =>
            new RenglonPresupuesto(kv.Key.Cuenta, kv.Key.Centro, kv.Key.Mes, kv.Value)).ToList();

        string? motivo = null;
        try
        {
            // When a vigente version exists, a reason is required; an empty answer or a cancel
            // leaves without saving.
            if (PresupuestosService.Versiones(Razon, Ejercicio).Any(v => v.Estatus == "Vigente"))
            {
                motivo = XtraInputBox.Show(this,
                    $"El ejercicio {Ejercicio} ya tiene un presupuesto vigente. La versión nueva lo sustituye " +
                    "y la anterior se conserva. ¿Por qué cambia?",
                    Text, "");
                if (string.IsNullOrWhiteSpace(motivo))
                {
                    return;
                }
            }

            var version = PresupuestosService.Guardar(Razon, Ejercicio,
                $"Presupuesto {Ejercicio}", renglones, motivo);
            _cambios = false;
            lblAvisos.Text = $"Presupuesto {Ejercicio} guardado como versión {version}.";
            // Reloading selects the new vigente version and reads it back from the database, which
            // also resets `_cambios`.
            CargarVersiones();
        }
        catch (InvalidOperationException ex)
        {
            // These are shown as a warning with the service's own message, while any other
            // exception goes through `ErroresUi`.
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPresupuestos.Guardar", "No se pudo guardar el presupuesto.", ex);
        }
    }

    private void btnCerrar_Click(object? sender, EventArgs e)
    {
        if (!PuedeDescartar())
        {
            return;
        }

        // Cleared after the user accepts discarding, before `Close` runs.
        _cambios = false;
        Close();
    }

    // ------------------------------------------------------------------ diseño ---------------

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out six stacked rows in which the grid takes the remaining height, and wires every
    /// event handler. The ejercicio value set here is replaced by `ConfigurarUi` with the current
    /// year, and the adjustment spinner ranges from -100 to 1000 percent.
    /// </summary>
    private void InitializeComponent()
    {
        tlpPrincipal = new TableLayoutPanel();
        flpFiltros = new FlowLayoutPanel();
        flpRazon = new FlowLayoutPanel();
        lblRazon = new LabelControl();
        lkpRazon = new LookUpEdit();
        lblEjercicio = new LabelControl();
        spnEjercicio = new SpinEdit();
        lblCentro = new LabelControl();
        lkpCentro = new LookUpEdit();
        lblVersion = new LabelControl();
        lkpVersion = new LookUpEdit();
        flpCopiar = new FlowLayoutPanel();
        lblAjuste = new LabelControl();
        spnAjuste = new SpinEdit();
        btnCopiarReal = new SimpleButton();
        btnAjustar = new SimpleButton();
        lblResumen = new LabelControl();
        gridPresupuesto = new GridControl();
        viewPresupuesto = new GridView();
        lblAvisos = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnQuitar = new SimpleButton();
        tlpPrincipal.SuspendLayout();
        flpFiltros.SuspendLayout();
        flpRazon.SuspendLayout();
        flpCopiar.SuspendLayout();
        flpBotones.SuspendLayout();
        ((ISupportInitialize)lkpRazon.Properties).BeginInit();
        ((ISupportInitialize)spnEjercicio.Properties).BeginInit();
        ((ISupportInitialize)lkpCentro.Properties).BeginInit();
        ((ISupportInitialize)lkpVersion.Properties).BeginInit();
        ((ISupportInitialize)spnAjuste.Properties).BeginInit();
        ((ISupportInitialize)gridPresupuesto).BeginInit();
        ((ISupportInitialize)viewPresupuesto).BeginInit();
        SuspendLayout();
        //
        // tlpPrincipal
        //
        tlpPrincipal.ColumnCount = 1;
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(flpFiltros, 0, 0);
        tlpPrincipal.Controls.Add(flpCopiar, 0, 1);
        tlpPrincipal.Controls.Add(lblResumen, 0, 2);
        tlpPrincipal.Controls.Add(gridPresupuesto, 0, 3);
        tlpPrincipal.Controls.Add(lblAvisos, 0, 4);
        tlpPrincipal.Controls.Add(flpBotones, 0, 5);
        tlpPrincipal.AutoScroll = true;
        tlpPrincipal.Dock = DockStyle.Fill;
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new Padding(8);
        tlpPrincipal.RowCount = 6;
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.Size = new Size(984, 601);
        tlpPrincipal.TabIndex = 0;
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.Controls.Add(flpRazon);
        flpFiltros.Controls.Add(lblEjercicio);
        flpFiltros.Controls.Add(spnEjercicio);
        flpFiltros.Controls.Add(lblCentro);
        flpFiltros.Controls.Add(lkpCentro);
        flpFiltros.Controls.Add(lblVersion);
        flpFiltros.Controls.Add(lkpVersion);
        flpFiltros.Dock = DockStyle.Fill;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Size = new Size(962, 36);
        flpFiltros.TabIndex = 0;
        //
        // flpRazon
        //
        flpRazon.AutoSize = true;
        flpRazon.Controls.Add(lblRazon);
        flpRazon.Controls.Add(lkpRazon);
        flpRazon.Margin = new Padding(0);
        flpRazon.Name = "flpRazon";
        flpRazon.Size = new Size(330, 30);
        flpRazon.TabIndex = 0;
        //
        // lblRazon
        //
        lblRazon.Margin = new Padding(3, 8, 3, 3);
        lblRazon.Name = "lblRazon";
        lblRazon.Size = new Size(70, 13);
        lblRazon.TabIndex = 0;
        lblRazon.Text = "Razón social:";
        //
        // lkpRazon
        //
        lkpRazon.Margin = new Padding(3, 5, 3, 3);
        lkpRazon.Name = "lkpRazon";
        lkpRazon.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpRazon.Size = new Size(250, 20);
        lkpRazon.TabIndex = 1;
        lkpRazon.EditValueChanged += Seleccion_EditValueChanged;
        //
        // lblEjercicio
        //
        lblEjercicio.Margin = new Padding(9, 8, 3, 3);
        lblEjercicio.Name = "lblEjercicio";
        lblEjercicio.Size = new Size(48, 13);
        lblEjercicio.TabIndex = 1;
        lblEjercicio.Text = "Ejercicio:";
        //
        // spnEjercicio
        //
        spnEjercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
        spnEjercicio.Margin = new Padding(3, 5, 3, 3);
        spnEjercicio.Name = "spnEjercicio";
        spnEjercicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnEjercicio.Properties.IsFloatValue = false;
        spnEjercicio.Properties.Mask.EditMask = "0000";
        spnEjercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        spnEjercicio.Properties.MinValue = new decimal(new int[] { 2000, 0, 0, 0 });
        spnEjercicio.Size = new Size(70, 20);
        spnEjercicio.TabIndex = 2;
        spnEjercicio.EditValueChanged += Seleccion_EditValueChanged;
        //
        // lblCentro
        //
        lblCentro.Margin = new Padding(9, 8, 3, 3);
        lblCentro.Name = "lblCentro";
        lblCentro.Size = new Size(90, 13);
        lblCentro.TabIndex = 3;
        lblCentro.Text = "Centro de costo:";
        //
        // lkpCentro
        //
        lkpCentro.Margin = new Padding(3, 5, 3, 3);
        lkpCentro.Name = "lkpCentro";
        lkpCentro.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpCentro.Size = new Size(220, 20);
        lkpCentro.TabIndex = 4;
        lkpCentro.EditValueChanged += Centro_EditValueChanged;
        //
        // lblVersion
        //
        lblVersion.Margin = new Padding(9, 8, 3, 3);
        lblVersion.Name = "lblVersion";
        lblVersion.Size = new Size(45, 13);
        lblVersion.TabIndex = 5;
        lblVersion.Text = "Versión:";
        //
        // lkpVersion
        //
        lkpVersion.Margin = new Padding(3, 5, 3, 3);
        lkpVersion.Name = "lkpVersion";
        lkpVersion.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lkpVersion.Size = new Size(220, 20);
        lkpVersion.TabIndex = 6;
        lkpVersion.EditValueChanged += Seleccion_EditValueChanged;
        //
        // flpCopiar
        //
        flpCopiar.AutoSize = true;
        flpCopiar.Controls.Add(lblAjuste);
        flpCopiar.Controls.Add(spnAjuste);
        flpCopiar.Controls.Add(btnCopiarReal);
        flpCopiar.Controls.Add(btnAjustar);
        flpCopiar.Dock = DockStyle.Fill;
        flpCopiar.Name = "flpCopiar";
        flpCopiar.Size = new Size(962, 36);
        flpCopiar.TabIndex = 1;
        //
        // lblAjuste
        //
        lblAjuste.Margin = new Padding(3, 8, 3, 3);
        lblAjuste.Name = "lblAjuste";
        lblAjuste.Size = new Size(60, 13);
        lblAjuste.TabIndex = 0;
        lblAjuste.Text = "Ajuste (%):";
        //
        // spnAjuste
        //
        spnAjuste.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        spnAjuste.Margin = new Padding(3, 5, 3, 3);
        spnAjuste.Name = "spnAjuste";
        spnAjuste.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnAjuste.Properties.MaxValue = new decimal(new int[] { 1000, 0, 0, 0 });
        spnAjuste.Properties.MinValue = new decimal(new int[] { 100, 0, 0, int.MinValue });
        spnAjuste.Size = new Size(80, 20);
        spnAjuste.TabIndex = 1;
        //
        // btnCopiarReal
        //
        btnCopiarReal.Margin = new Padding(3, 3, 3, 3);
        btnCopiarReal.Name = "btnCopiarReal";
        btnCopiarReal.Size = new Size(230, 30);
        btnCopiarReal.TabIndex = 2;
        btnCopiarReal.Text = "Copiar lo real del ejercicio anterior";
        btnCopiarReal.Click += btnCopiarReal_Click;
        //
        // btnAjustar
        //
        btnAjustar.Margin = new Padding(3, 3, 3, 3);
        btnAjustar.Name = "btnAjustar";
        btnAjustar.Size = new Size(210, 30);
        btnAjustar.TabIndex = 3;
        btnAjustar.Text = "Aplicar el ajuste a lo capturado";
        btnAjustar.Click += btnAjustar_Click;
        //
        // lblResumen
        //
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Fill;
        lblResumen.Margin = new Padding(3, 6, 3, 6);
        lblResumen.Name = "lblResumen";
        lblResumen.Size = new Size(962, 13);
        lblResumen.TabIndex = 2;
        lblResumen.Text = "Elija el ejercicio. Se carga la versión vigente; guardar crea la versión siguiente y conserva la anterior.";
        //
        // gridPresupuesto
        //
        gridPresupuesto.Dock = DockStyle.Fill;
        gridPresupuesto.MainView = viewPresupuesto;
        gridPresupuesto.MinimumSize = new Size(0, 160);
        gridPresupuesto.Name = "gridPresupuesto";
        gridPresupuesto.Size = new Size(962, 380);
        gridPresupuesto.TabIndex = 3;
        gridPresupuesto.ViewCollection.AddRange(new BaseView[] { viewPresupuesto });
        //
        // viewPresupuesto
        //
        viewPresupuesto.GridControl = gridPresupuesto;
        viewPresupuesto.Name = "viewPresupuesto";
        viewPresupuesto.OptionsView.ShowGroupPanel = false;
        viewPresupuesto.OptionsView.ShowFooter = true;
        viewPresupuesto.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        viewPresupuesto.CellValueChanged += viewPresupuesto_CellValueChanged;
        //
        // lblAvisos
        //
        lblAvisos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAvisos.Dock = DockStyle.Fill;
        lblAvisos.Margin = new Padding(3, 6, 3, 6);
        lblAvisos.Name = "lblAvisos";
        lblAvisos.Size = new Size(962, 13);
        lblAvisos.TabIndex = 4;
        lblAvisos.Text = " ";
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnQuitar);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Size = new Size(962, 36);
        flpBotones.TabIndex = 5;
        //
        // btnCerrar
        //
        btnCerrar.Margin = new Padding(3, 3, 3, 3);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(110, 30);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Margin = new Padding(3, 3, 3, 3);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(140, 30);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar versión…";
        btnGuardar.Click += btnGuardar_Click;
        //
        // btnQuitar
        //
        btnQuitar.Margin = new Padding(3, 3, 3, 3);
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new Size(120, 30);
        btnQuitar.TabIndex = 2;
        btnQuitar.Text = "Quitar renglón";
        btnQuitar.Click += btnQuitar_Click;
        //
        // FrmPresupuestos
        //
        ClientSize = new Size(1000, 640);
        Controls.Add(tlpPrincipal);
        MinimumSize = new Size(640, 480);
        Name = "FrmPresupuestos";
        Text = "Presupuestos";
        Load += FrmPresupuestos_Load;
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        flpRazon.ResumeLayout(false);
        flpRazon.PerformLayout();
        flpCopiar.ResumeLayout(false);
        flpCopiar.PerformLayout();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ((ISupportInitialize)lkpRazon.Properties).EndInit();
        ((ISupportInitialize)spnEjercicio.Properties).EndInit();
        ((ISupportInitialize)lkpCentro.Properties).EndInit();
        ((ISupportInitialize)lkpVersion.Properties).EndInit();
        ((ISupportInitialize)spnAjuste.Properties).EndInit();
        ((ISupportInitialize)gridPresupuesto).EndInit();
        ((ISupportInitialize)viewPresupuesto).EndInit();
        ResumeLayout(false);
    }
}

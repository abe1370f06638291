/*
 * Lets a user choose which active payment methods one store offers. When the database has a
 * register level and enough registers, it also chooses which of the store's registers offer each
 * method. Abrir checks the store id and a permission, then shows the form modally. On Load, Cargar
 * reads the methods and the store and register pairs into a DataTable bound to the grid, and
 * records the opening state in _alAbrir, _cajasAlAbrir and a fingerprint. GuardarCambios compares
 * the grid with that opening state, runs a chain of refusals and yes/no questions, sends only the
 * changed rows to the repository and reloads. Closing asks about unsaved changes by comparing
 * fingerprints.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Cajas;
using IxriZo.Core.Catalogos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

#pragma warning disable CS0618 // especificación de controles generada

namespace IxriZo.Cajas;

/// <summary>
/// Qué <b>formas de pago</b> ofrece cada <b>tienda</b> y, cuando existe el nivel
/// de caja, en cuáles de sus cajas.
/// </summary>
public sealed class FrmFormasPagoDeTienda : XtraForm
{
    /// <summary>
    /// Every message box the form shows goes through this settable hook, which returns the button
    /// pressed. Replacing it lets callers answer without showing a dialog.
    /// </summary>
    internal static System.Func<IWin32Window?, string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Preguntar { get; set; }
        = (dueno, texto, titulo, botones, icono)
            => XtraMessageBox.Show(dueno, texto, titulo, botones, icono);

    /// <summary>
    /// Settable hook used by Abrir to show the window. The default shows it modally with ShowDialog
    /// under the given owner.
    /// </summary>
    internal static System.Func<System.Windows.Forms.Form, FrmFormasPagoDeTienda, DialogResult> Mostrar { get; set; }
        = (dueno, ventana) => ventana.ShowDialog(dueno);

    private const string Titulo = "Formas de pago de la tienda";

    /// <summary>
    /// Holds one row per active method, with the columns IdFormaPago, Forma and Ofrece. When
    /// ConColumnasDeCaja holds, it also has one nullable bool column per active register, named
    /// Caja_&lt;id&gt;. DBNull in a register cell means the store does not offer that method.
    /// </summary>
    private readonly DataTable _dt = new DataTable();
    /// <summary>
    /// Store-level Ofrece for each method id as of the last Cargar. GuardarCambios only sends rows
    /// whose id has an entry here.
    /// </summary>
    private readonly Dictionary<int, bool> _alAbrir = new Dictionary<int, bool>();
    /// <summary>
    /// Display name for each method id: the name to write, trimmed, or "Forma &lt;id&gt;" when it
    /// is blank. Used in messages and in the change records.
    /// </summary>
    private readonly Dictionary<int, string> _nombres = new Dictionary<int, string>();
    /// <summary>
    /// Fingerprint of the grid taken right after loading. HayCambios compares it with the current
    /// Huella().
    /// </summary>
    private string _huella = string.Empty;

    /// <summary>
    /// The store's active registers, in the order their columns appear.
    /// </summary>
    private readonly List<CajaDelCatalogo> _cajas = new List<CajaDelCatalogo>();
    /// <summary>
    /// Register state at opening, keyed by (method, register). It is filled only for methods the
    /// store offered at load, so a missing key reads as "not offered" in CajaOfrecia.
    /// </summary>
    private readonly Dictionary<(int Forma, int Caja), bool> _cajasAlAbrir = new();

    private RepositoryItemCheckEdit _casilla = null!;
    private RepositoryItemCheckEdit _casillaDeCaja = null!;
    /// <summary>
    /// False until a Cargar completes. It blocks saving and change detection after a failed load.
    /// </summary>
    private bool _cargada;
    /// <summary>
    /// True when the repository reports local mode. It disables editing and saving.
    /// </summary>
    private bool _soloConsulta;
    /// <summary>
    /// Set only after a successful save, so FormClosing skips the unsaved-changes question.
    /// </summary>
    private bool _cerrarSinPreguntar;

    // Si en esta base existe el nivel de la caja.
    private bool _hayNivelDeCaja;

    // Si hay al menos un renglón de caja para alguna forma de esta tienda.
    private bool _hayParesDeCaja;

    private IContainer? components = null;
    private LabelControl lblIntro = null!;
    private LabelControl lblConsulta = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private FlowLayoutPanel flpPie = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnGuardar = null!;

    /// <summary>
    /// Register columns show when the register level exists and there are two or more active
    /// registers. They also show with exactly one register if some method already has a register
    /// row for this store. Example: one register and no register rows gives no columns, so the grid
    /// works at store level only.
    /// </summary>
    private bool ConColumnasDeCaja => _hayNivelDeCaja && (_cajas.Count >= 2 || _cajas.Count == 1 && _hayParesDeCaja);

    private static string ColumnaDe(int idCaja)
    {
        // Example: id 7 gives "Caja_7". The "Caja_" prefix is how ArmarColumnasDeCaja and
        // Vista_ShowingEditor recognize register columns.
        return "Caja_" + idCaja.ToString(CultureInfo.InvariantCulture);
    }

    internal string NombreTienda { get; private set; } = string.Empty;

    public FrmFormasPagoDeTienda()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Must run before Load, because Cargar filters the registers and pairs by IdTienda. A blank
    /// name becomes "Tienda &lt;id&gt;".
    /// </summary>
    public void Preparar(int idTienda, string nombreTienda)
    {
        IdTienda = idTienda;
        NombreTienda = string.IsNullOrWhiteSpace(nombreTienda)
            ? "Tienda " + idTienda
            : nombreTienda.Trim();
        Text = "Formas de pago que ofrece «" + NombreTienda + "»";
    }

    /// <summary>
    /// Stops with a notice for a null or non-positive id. Returns when RequirePermission is false.
    /// Otherwise it builds, prepares and shows the form, and the using disposes it after the dialog
    /// closes.
    /// </summary>
    public static void Abrir(Form? dueno, int? idTienda, string nombreTienda)
    {
        if (idTienda is null or <= 0)
        {
            // Una tienda nueva se guarda primero: todavía no tiene con qué cruzar nada.
            Preguntar.Invoke(dueno,
                "Guarde la tienda primero: después se puede decir qué formas de pago ofrece.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!RoleGuard.RequirePermission(dueno, "FUNC_CFG_FORMAS_PAGO",
                "decidir qué formas de pago ofrece cada tienda"))
        {
            return;
        }

        using var ventana = new FrmFormasPagoDeTienda();
        ventana.Preparar(idTienda.Value, nombreTienda);
        Mostrar(dueno!, ventana);
    }

    internal int IdTienda { get; private set; }

    internal bool SoloConsulta => _soloConsulta;
    internal bool GuardarHabilitado => btnGuardar.Enabled;

    internal string AvisoDeConsulta => _soloConsulta ? lblConsulta.Text : string.Empty;

    /// <summary>
    /// True only after a completed load, outside read-only mode, when the current fingerprint
    /// differs from the one at load. Ticking a box and unticking it again leaves no change.
    /// </summary>
    internal bool HayCambios => _cargada && !_soloConsulta && Huella() != _huella;

    /// <summary>
    /// Fresh copy of the store-level state of every row. A DBNull Ofrece reads as false.
    /// </summary>
    internal IReadOnlyList<(int IdFormaPago, string Forma, bool Ofrece)> Filas => _dt.Rows.Cast<DataRow>()
        .Select(r => (Convert.ToInt32(r["IdFormaPago"]),
            Convert.ToString(r["Forma"]) ?? string.Empty,
            r["Ofrece"] != DBNull.Value && Convert.ToBoolean(r["Ofrece"])))
        .ToList();

    /// <summary>
    /// Does the same as ticking the store box in code. It is ignored in read-only mode or for an
    /// unknown id. Writing Ofrece raises ColumnChanged, so Tabla_ColumnChanged adjusts the row's
    /// register cells too.
    /// </summary>
    internal void Marcar(int idFormaPago, bool ofrece)
    {
        if (_soloConsulta)
        {
            return;
        }

        var fila = FilaDe(idFormaPago);
        if (fila is not null)
        {
            fila["Ofrece"] = ofrece;
        }
    }

    /// <summary>
    /// Empty when register columns are hidden, so callers see the same columns as the grid.
    /// </summary>
    internal IReadOnlyList<(int IdCaja, string Nombre)> ColumnasDeCajas
    {
        get
        {
            if (!ConColumnasDeCaja)
            {
                return new List<(int IdCaja, string Nombre)>();
            }

            return _cajas.Select(c => (c.IdCaja, c.Nombre)).ToList();
        }
    }

    /// <summary>
    /// Returns null when register columns are hidden, when the method or the register column is
    /// unknown, or when the cell is DBNull because the store box is off. Otherwise it returns the
    /// box's value.
    /// </summary>
    internal bool? EstadoCaja(int idFormaPago, int idCaja)
    {
        if (!ConColumnasDeCaja)
        {
            return null;
        }

        var fila = FilaDe(idFormaPago);
        if (fila is null || !_dt.Columns.Contains(ColumnaDe(idCaja)))
        {
            return null;
        }

        var valor = fila[ColumnaDe(idCaja)];
        if (valor == DBNull.Value)
        {
            return null;
        }

        return Convert.ToBoolean(valor);
    }

    internal void MarcarCaja(int idFormaPago, int idCaja, bool ofrece)
    {
        // Going through EstadoCaja means only an existing, non-null cell is written. A greyed cell
        // of an unoffered method stays DBNull.
        if (_soloConsulta || EstadoCaja(idFormaPago, idCaja) is null)
        {
            return;
        }

        FilaDe(idFormaPago)![ColumnaDe(idCaja)] = ofrece;
    }

    /// <summary>
    /// Linear search over the rows. Returns null when no row has the id.
    /// </summary>
    private DataRow? FilaDe(int idFormaPago)
    {
        return _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdFormaPago"]) == idFormaPago);
    }

    /// <summary>
    /// Runs once from the constructor and builds the fixed columns, editors and event wiring.
    /// Register columns are added later, on every load, by ArmarColumnasDeCaja.
    /// </summary>
    private void ConfigurarUi()
    {
        _dt.Columns.Add("IdFormaPago", typeof(int));
        _dt.Columns.Add("Forma", typeof(string));
        _dt.Columns.Add("Ofrece", typeof(bool));

        _casilla = new RepositoryItemCheckEdit();
        // Posting the editor on each click writes the value into the DataRow immediately.
        // ColumnChanged then fires and the register cells follow without leaving the cell.
        _casilla.EditValueChanged += (_, _) => _view.PostEditor();
        _grid.RepositoryItems.Add(_casilla);

        _casillaDeCaja = new RepositoryItemCheckEdit();
        // A null register value is drawn as an inactive check, marking the cells of methods the
        // store does not offer.
        _casillaDeCaja.NullStyle = StyleIndeterminate.Inactive;
        _casillaDeCaja.EditValueChanged += (_, _) => _view.PostEditor();
        _grid.RepositoryItems.Add(_casillaDeCaja);

        _dt.ColumnChanged += Tabla_ColumnChanged;
        _view.ShowingEditor += Vista_ShowingEditor;

        var estilo = new GridColumn
        {
            FieldName = "Forma",
            Caption = "Forma de pago",
            Visible = true,
            VisibleIndex = 0,
            Width = 380,
        };
        estilo.OptionsColumn.AllowEdit = false;
        estilo.OptionsColumn.AllowFocus = false;

        var ofrece = new GridColumn
        {
            FieldName = "Ofrece",
            Caption = "Se ofrece en la tienda",
            Visible = true,
            VisibleIndex = 1,
            Width = 170,
            ColumnEdit = _casilla,
        };

        // Columns are added by hand rather than generated from the DataTable, so each one gets its
        // caption, width and check editor.
        _view.OptionsBehavior.AutoPopulateColumns = false;
        _view.Columns.AddRange(new GridColumn[] { estilo, ofrece });
        _view.OptionsCustomization.AllowSort = false;
        _view.OptionsCustomization.AllowFilter = false;
        _view.OptionsCustomization.AllowGroup = false;
        _view.OptionsMenu.EnableColumnMenu = false;

        _grid.DataSource = _dt;
        GridViewHelper.AsegurarScroll(_view);

        lblIntro.Appearance.ForeColor = TemaTouch.TextoTenue;
        (var avisoFondo, var avisoTinta) = ColorSemantico.Suave(ColorSemantico.Alerta);
        lblConsulta.Appearance.BackColor = avisoFondo;
        lblConsulta.Appearance.ForeColor = avisoTinta;
        lblConsulta.Appearance.Options.UseBackColor = true;
        lblConsulta.Appearance.Options.UseForeColor = true;
    }

    /// <summary>
    /// A failed read leaves the form open but unable to save. _cargada false blocks GuardarCambios
    /// and HayCambios, and the Save button is disabled.
    /// </summary>
    private void FrmFormasPagoDeTienda_Load(object? sender, EventArgs e)
    {
        try
        {
            Cargar();
        }
        catch (Exception ex)
        {
            _cargada = false;
            btnGuardar.Enabled = false;
            ErroresUi.Mostrar(this, "FrmFormasPagoDeTienda.Cargar",
                "No se pudieron leer las formas de pago de la tienda. No se cambió nada.", ex, null);
        }
    }

    internal void Cargar()
    {
        // Read-only mode is decided again on every load, including the reload after saving.
        _soloConsulta = FormasPagoTiendaRepo.EnModoLocal();

        List<(int Id, string NombreInterno, string NombreAEscribir)> todas;
        ILookup<int, int> tiendasPorForma;
        ILookup<int, int> cajasPorForma;
        List<CajaDelCatalogo> cajas;
        bool hayNivelDeCaja;
        // All reads share one connection without a transaction, and it is closed before the table
        // is touched.
        using (var cn = FormasPagoTiendaRepo.AbrirConexion())
        {
            todas = FormasPagoTiendaRepo.LeerFormasActivas(cn, null);
            // (method, store) pairs grouped by method. A method with no pairs at all counts as
            // offered by every store.
            tiendasPorForma = FormasPagoTiendaRepo.Leer(cn, (SqlTransaction?)null).ToLookup(p => p.idFormaPago, p => p.idTienda);
            hayNivelDeCaja = FormasPagoTiendaRepo.HayNivelDeCaja(cn, null);
            // Solo las cajas activas van en los encabezados.
            cajas = FormasPagoTiendaRepo.CajasDeTienda(cn, null, IdTienda).Where(c => c.Activa).ToList();
            // (method, register) pairs of this store, grouped by method. Their existence also
            // decides _hayParesDeCaja below.
            cajasPorForma = FormasPagoTiendaRepo.LeerCajasDeTienda(cn, null, IdTienda).ToLookup(p => p.idFormaPago, p => p.idCaja);
        }

        // Keeps Tabla_ColumnChanged from reacting while rows and columns are rebuilt. The finally
        // block clears the flag even if filling throws.
        _ajustando = true;
        try
        {
            _dt.Rows.Clear();
            _alAbrir.Clear();
            _nombres.Clear();
            _cajasAlAbrir.Clear();

            _hayNivelDeCaja = hayNivelDeCaja;
            // Both values must be set, together with _cajas, before ArmarColumnasDeCaja, because
            // ConColumnasDeCaja reads all three.
            _hayParesDeCaja = cajasPorForma.Any();
            _cajas.Clear();
            _cajas.AddRange(cajas);
            ArmarColumnasDeCaja();

            foreach ((var id, var nombreInterno, var nombreAEscribir) in todas)
            {
                var tiendas = tiendasPorForma[id].ToList();
                var lasCajas = cajasPorForma[id].ToList();

                // Sin ningún renglón, todas las tiendas la ofrecen.
                var ofrece = tiendas.Count == 0 || tiendas.Contains(IdTienda);
                var forma = string.IsNullOrWhiteSpace(nombreAEscribir)
                    ? "Forma " + id
                    : nombreAEscribir.Trim();

                _alAbrir[id] = ofrece;
                _nombres[id] = forma;

                var fila = _dt.NewRow();
                fila["IdFormaPago"] = id;
                fila["Forma"] = string.IsNullOrWhiteSpace(nombreInterno)
                    ? forma
                    : nombreInterno.Trim() + " · " + forma;
                fila["Ofrece"] = ofrece;

                if (ConColumnasDeCaja)
                {
                    foreach (var caja in _cajas)
                    {
                        // An unoffered method gets no register state: its cells are DBNull and
                        // nothing goes into _cajasAlAbrir.
                        if (!ofrece)
                        {
                            fila[ColumnaDe(caja.IdCaja)] = DBNull.Value;
                        }
                        else
                        {
                            // Sin renglones de caja, todas las cajas la ofrecen.
                            var ofreceCaja = lasCajas.Count == 0 || lasCajas.Contains(caja.IdCaja);

                            fila[ColumnaDe(caja.IdCaja)] = ofreceCaja;
                            _cajasAlAbrir[(id, caja.IdCaja)] = ofreceCaja;
                        }
                    }
                }

                _dt.Rows.Add(fila);
            }

            // Leaves the loaded rows unchanged. Change detection itself relies on _alAbrir,
            // _cajasAlAbrir and the fingerprint.
            _dt.AcceptChanges();
        }
        finally
        {
            _ajustando = false;
        }

        // Chosen after the columns are rebuilt, so the wording matches whether register columns
        // are visible.
        lblIntro.Text = ConColumnasDeCaja
            ? "Marque las formas de pago que esta tienda ofrece al cobrarle a un cliente, y en cuáles de sus cajas. Una forma que aquí quede limitada a ciertas tiendas o a ciertas cajas NO se ofrecerá en una tienda ni en una caja nueva hasta que alguien la marque. Las compras y los pagos a proveedores no se limitan."
            : "Marque las formas de pago que esta tienda ofrece al cobrarle a un cliente. Una forma que aquí quede limitada a ciertas tiendas NO se ofrecerá en una tienda nueva hasta que alguien la marque. Las compras y los pagos a proveedores no se limitan.";

        _cargada = true;
        // Taken once the table is complete, so HayCambios starts false.
        _huella = Huella();
        // Applied last, so a load that finds local mode also turns editing and Save off.
        AplicarConsulta();
    }

    /// <summary>
    /// Removes every Caja_ grid column and then the matching DataTable columns. If register columns
    /// apply, it adds one nullable bool column and one grid column per register, with visible index
    /// 2 onward after the two fixed columns. Cargar calls it after clearing the rows.
    /// </summary>
    private void ArmarColumnasDeCaja()
    {
        // ToList copies the matches first, so the column collection is not changed while it is
        // being enumerated.
        foreach (var columna in _view.Columns.Cast<GridColumn>().Where(c => c.FieldName.StartsWith("Caja_", StringComparison.Ordinal)).ToList())
        {
            _view.Columns.Remove(columna);
        }

        foreach (var col in _dt.Columns.Cast<DataColumn>().Where(c => c.ColumnName.StartsWith("Caja_", StringComparison.Ordinal)).ToList())
        {
            _dt.Columns.Remove(col);
        }

        if (!ConColumnasDeCaja)
        {
            return;
        }

        var visible = 2;
        foreach (var caja in _cajas)
        {
            _dt.Columns.Add(new DataColumn(ColumnaDe(caja.IdCaja), typeof(bool)) { AllowDBNull = true });

            var totalDeCaja = new GridColumn
            {
                FieldName = ColumnaDe(caja.IdCaja),
                Caption = caja.Nombre,
                Visible = true,
                VisibleIndex = visible++,
                Width = 120,
                ColumnEdit = _casillaDeCaja,
            };

            _view.Columns.Add(totalDeCaja);
        }
    }

    // Evita que los cambios hechos por la propia ventana vuelvan a disparar
    // el ajuste de las casillas de caja.
    private bool _ajustando;

    // Al marcar o desmarcar la tienda, las casillas de sus cajas se apagan
    // (sin valor) o recuperan lo que tenían al abrir.
    private void Tabla_ColumnChanged(object? sender, DataColumnChangeEventArgs e)
    {
        // Only store-box changes matter, and only when register columns are shown. Writes made by
        // Cargar or by this handler are skipped through _ajustando.
        if (_ajustando || !ConColumnasDeCaja || e.Column?.ColumnName != "Ofrece")
        {
            return;
        }

        // Each register write below raises ColumnChanged again, and the flag stops that from
        // re-entering.
        _ajustando = true;
        try
        {
            var idForma = Convert.ToInt32(e.Row["IdFormaPago"]);
            var ofrece = e.Row["Ofrece"] != DBNull.Value && Convert.ToBoolean(e.Row["Ofrece"]);

            foreach (var caja in _cajas)
            {
                // Unticking blanks every register cell. Ticking again restores the opening value,
                // or true when no opening entry exists. Example: method 4 opened as register 1
                // true and register 2 false. Untick gives DBNull, DBNull; re-tick gives true,
                // false. A method unoffered at load comes back true in every register.
                e.Row[ColumnaDe(caja.IdCaja)] = !ofrece
                    ? DBNull.Value
                    : (object)(_cajasAlAbrir.TryGetValue((idForma, caja.IdCaja), out var estaba) ? estaba : true);
            }
        }
        finally
        {
            _ajustando = false;
        }
    }

    // Una casilla de caja sin valor no se edita.
    private void Vista_ShowingEditor(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels the editor on a register cell whose value is null or DBNull, so a greyed box
        // cannot be ticked while the store box is off.
        var campo = _view.FocusedColumn?.FieldName;
        var esCajaVacia = campo is not null && campo.StartsWith("Caja_", StringComparison.Ordinal)
            && (_view.GetFocusedRowCellValue(_view.FocusedColumn!) is null or DBNull);

        if (esCajaVacia)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Shows the notice and locks both the grid and Save in read-only mode. It undoes both when the
    /// mode is off.
    /// </summary>
    private void AplicarConsulta()
    {
        lblConsulta.Text = _soloConsulta
            ? "La tienda está trabajando sin conexión con la nube: esta ventana se abre en consulta. Dónde se ofrece cada forma de pago se captura cuando la conexión se restablece, para que llegue a todas las cajas."
            : string.Empty;
        lblConsulta.Visible = _soloConsulta;

        _view.OptionsBehavior.Editable = !_soloConsulta;
        btnGuardar.Enabled = !_soloConsulta;
    }

    /// <summary>
    /// For each row it lists the id, Ofrece and, when shown, the register values in _cajas order,
    /// and HuellaCaptura.DeRenglones combines the lists. The Forma text is left out, so only
    /// checkbox state counts.
    /// </summary>
    private string Huella()
    {
        return HuellaCaptura.DeRenglones(_dt.Rows.Cast<DataRow>().Select(r =>
        {
            var datos = new object?[] { r["IdFormaPago"], r["Ofrece"] };
            var lasCajas = ConColumnasDeCaja
                ? _cajas.Select(c => r[ColumnaDe(c.IdCaja)])
                : Enumerable.Empty<object?>();
            return (IReadOnlyList<object?>)datos.Concat(lasCajas).ToList();
        }));
    }

    private bool CajaOfrece(int idFormaPago, int idCaja)
    {
        // Current state. Hidden columns, unknown ids and DBNull cells all count as false.
        return EstadoCaja(idFormaPago, idCaja) == true;
    }

    // Lo que la caja ofrecía al abrir la ventana.
    private bool CajaOfrecia(int idFormaPago, int idCaja)
    {
        // Opening state. True only when the store offered the method at load and the register's
        // opening entry is true.
        return _alAbrir.TryGetValue(idFormaPago, out var tienda) && tienda
            && _cajasAlAbrir.TryGetValue((idFormaPago, idCaja), out var lasCajas) && lasCajas;
    }

    /// <summary>
    /// Returns true when nothing needs saving or the save succeeded. Returns false on a refusal, a
    /// declined question or an error. The checks run in order: local mode, no store box left, this
    /// store being the last holder, methods without registers, registers without methods,
    /// store-wide methods becoming limited, then loss of cash.
    /// </summary>
    internal bool GuardarCambios()
    {
        if (_soloConsulta || !_cargada)
        {
            return false;
        }

        // Commits a pending cell edit into the DataTable before the rows are read.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        var filas = Filas.ToList();
        // A row is sent when its store box differs from the opening value. With register columns,
        // it is also sent when any register's CajaOfrece differs from CajaOfrecia.
        var aCambiar = filas.Where(f => _alAbrir.TryGetValue(f.IdFormaPago, out var alAbrir)
            && (alAbrir != f.Ofrece
                || ConColumnasDeCaja && _cajas.Any(c => CajaOfrecia(f.IdFormaPago, c.IdCaja) != CajaOfrece(f.IdFormaPago, c.IdCaja)))).ToList();
        if (aCambiar.Count == 0)
        {
            return true;
        }

        // Checked again because local mode may have started after the load.
        if (FormasPagoTiendaRepo.EnModoLocal())
        {
            Preguntar(this,
                "No se guardó: la tienda se quedó sin conexión con la nube. Lo capturado no llegaría a las demás cajas." +
                "\n\n" + "Vuelva a intentarlo cuando la conexión se restablezca.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Every row is checked, not only the changed ones: at least one method must stay ticked.
        if (!filas.Any(f => f.Ofrece))
        {
            Preguntar(this,
                "No se guardó: la tienda «" + NombreTienda + "» se quedaría sin ninguna forma de pago. " +
                "Deje marcada al menos una." + "\n\n" + "Guardarlo así no la dejaría sin cobrar —el sistema " +
                "le ofrecería todas, para que ninguna caja se quede sin poder cobrar—, que es lo contrario " +
                "de lo capturado.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        try
        {
            ILookup<int, int> tiendasPorForma;
            List<int> todas;
            List<string> tiendasQueSeQuedaron, dondeSigueFaltando;
            // Pairs and stores are reread here, so the checks below use the current database
            // rather than the state at load.
            using (var cn = FormasPagoTiendaRepo.AbrirConexion())
            {
                tiendasPorForma = FormasPagoTiendaRepo.Leer(cn, (SqlTransaction?)null).ToLookup(p => p.idFormaPago, p => p.idTienda);
                // Las tiendas de hoy, no las de cuando se abrió la ventana.
                todas = FormasPagoTiendaRepo.LeerTiendas(cn, null).Select(t => t.id).ToList();
            }

            // An unticked method is refused when TiendasAlCambiar reports Valido false. It
            // receives the method's current stores, all stores, this store and false, and the
            // message treats that result as this store being the only one left.
            tiendasQueSeQuedaron = aCambiar.Where(f => !f.Ofrece
                && !FormasPagoTienda.TiendasAlCambiar((IReadOnlyCollection<int>)tiendasPorForma[f.IdFormaPago].ToList(), (IReadOnlyCollection<int>)todas,
                    IdTienda, false).Valido)
                .Select(f => _nombres[f.IdFormaPago]).ToList();
            if (tiendasQueSeQuedaron.Count > 0)
            {
                Preguntar(this,
                    "No se guardó: esta tienda es la única que ofrece " + EnLista(tiendasQueSeQuedaron) + ", " +
                    "y una forma de pago no puede quedarse sin ninguna tienda." + "\n\n" +
                    "Para dejar de usarla, desactívela en Catálogos → Formas de Pago.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (ConColumnasDeCaja)
            {
                // A changed method that stays ticked for the store needs at least one ticked
                // register.
                var quedaronSinCajas = aCambiar.Where(f => f.Ofrece
                    && !_cajas.Any(c => CajaOfrece(f.IdFormaPago, c.IdCaja)))
                    .Select(f => _nombres[f.IdFormaPago]).ToList();
                if (quedaronSinCajas.Count > 0)
                {
                    Preguntar(this,
                        "No se guardó: " + EnLista(quedaronSinCajas) + (quedaronSinCajas.Count == 1 ? " quedó marcada" : " quedaron marcadas")
                        + " en la tienda y sin ninguna de sus cajas.\n" +
                        "\nMarque al menos una caja, o desmarque la tienda.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Each active register is checked across all rows, changed or not. Every register
                // must keep at least one method.
                var cajasDejadasSinNada = _cajas.Where(c => !filas.Any(f => CajaOfrece(f.IdFormaPago, c.IdCaja)))
                    .Select(c => c.Nombre).ToList();
                if (cajasDejadasSinNada.Count > 0)
                {
                    Preguntar(this,
                        "No se guardó: " + EnLista(cajasDejadasSinNada) + (cajasDejadasSinNada.Count == 1 ? " se quedaría" : " se quedarían") + " sin ninguna forma de pago. " +
                        "Deje marcada al menos una en cada caja." + "\n\n" + "Guardarlo así no la dejaría sin cobrar —el sistema " +
                        "le ofrecería todas—, que es lo contrario de lo capturado.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // An unticked method with no store pairs is currently offered everywhere. Removing it
            // here limits it to today's other stores, so it is asked as yes/no.
            dondeSigueFaltando = aCambiar.Where(f => !f.Ofrece && !tiendasPorForma[f.IdFormaPago].Any())
                .Select(f => _nombres[f.IdFormaPago]).ToList();
            if (dondeSigueFaltando.Count > 0)
            {
                if (Preguntar(this,
                        (dondeSigueFaltando.Count == 1
                            ? "Esta forma de pago se ofrece hoy en TODAS las tiendas: "
                            : "Estas formas de pago se ofrecen hoy en TODAS las tiendas: ") + EnLista(dondeSigueFaltando) + ".\n" +
                        "\nAl quitarla de «" + NombreTienda + "» queda limitada a las demás tiendas de hoy: " +
                        "una tienda NUEVA no la ofrecerá hasta que alguien la marque." + "\n\n" + "¿Guardar?",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return false;
                }
            }

            // Compares the cash methods ticked at opening with those ticked now. Only a loss asks,
            // so a store that never had cash is not asked.
            var teniaEfectivo = _alAbrir.Any(kv => kv.Value && FormasPagoFlags.EsEfectivo(kv.Key));
            var quedaraSinEfectivo = filas.Any(f => f.Ofrece && FormasPagoFlags.EsEfectivo(f.IdFormaPago));
            if (teniaEfectivo && !quedaraSinEfectivo
                && Preguntar(this,
                        "La tienda «" + NombreTienda + "» se queda sin ninguna forma de pago en efectivo: " +
                        "el corte de sus cajas no tendrá qué contar en el cajón." + "\n\n" + "¿Guardar de todos modos?",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return false;
            }

            // Runs only while the store keeps some cash, because a total loss was asked above. It
            // lists registers that offered any cash method at opening and offer none now.
            if (ConColumnasDeCaja && quedaraSinEfectivo)
            {
                var cajasQueLaPierden = _cajas.Where(c => _alAbrir.Keys.Any(id => FormasPagoFlags.EsEfectivo(id) && CajaOfrecia(id, c.IdCaja))
                    && !filas.Any(f => FormasPagoFlags.EsEfectivo(f.IdFormaPago) && CajaOfrece(f.IdFormaPago, c.IdCaja)))
                   .Select(c => c.Nombre).ToList();
                if (cajasQueLaPierden.Count > 0
                    && Preguntar(this,
                        EnLista(cajasQueLaPierden) + (cajasQueLaPierden.Count == 1 ? " se queda" : " se quedan") + " sin ninguna forma de pago en efectivo: su corte no tendrá qué contar en el cajón." +
                        "\n\n¿Guardar de todos modos?",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return false;
                }
            }

            // CajasMarcadasDe gives null without the register level and empty when the method is
            // unticked. When columns are hidden it gives every active register; otherwise it gives
            // the ticked registers.
            FormasPagoTiendaRepo.GuardarDeTienda(IdTienda, NombreTienda,
                aCambiar.Select(f => new CambioFormaTienda(f.IdFormaPago, _nombres[f.IdFormaPago],
                    f.Ofrece, CajasMarcadasDe(f.IdFormaPago, f.Ofrece))).ToList());
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmFormasPagoDeTienda.Guardar",
                "No se pudo guardar qué formas de pago ofrece la tienda. Sigue como estaba.", ex, null);
            return false;
        }

        try
        {
            // Reloads so the opening state and fingerprint match what was saved.
            Cargar();
        }
        catch (Exception ex)
        {
            // Sí quedó guardado, y cerrar es seguro.
            AppLogger.Debug("[FrmFormasPagoDeTienda] relectura tras guardar: " + ex.Message);
            // If the reload fails, the store values and fingerprint are refreshed from the saved
            // rows. HayCambios then reads false and closing does not ask again.
            foreach ((var idForma, _, var ofrece) in filas)
            {
                _alAbrir[idForma] = ofrece;
            }
            _huella = Huella();
        }

        return true;
    }

    private static string EnLista(IReadOnlyList<string> nombres)
    {
        // Example: ["A", "B"] gives «A», «B».
        return string.Join(", ", nombres.Select(n => "«" + n + "»"));
    }

    // Las cajas que quedan marcadas para la forma; null si la base no tiene nivel de caja.
    private IReadOnlyCollection<int>? CajasMarcadasDe(int idFormaPago, bool laTiendaLaOfrece)
    {
        if (!_hayNivelDeCaja)
        {
            return null;
        }

        if (!laTiendaLaOfrece)
        {
            return Array.Empty<int>();
        }

        // With the register level but no visible columns, a ticked method goes to every register
        // in _cajas.
        if (!ConColumnasDeCaja)
        {
            return _cajas.Select(c => c.IdCaja).ToList();
        }

        return _cajas.Where(c => CajaOfrece(idFormaPago, c.IdCaja)).Select(c => c.IdCaja).ToList();
    }

    /// <summary>
    /// Returns true when the form may close. Yes closes only if GuardarCambios succeeds; No
    /// discards the edits; Cancel keeps the form open.
    /// </summary>
    internal bool ConfirmarCierre()
    {
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        if (!HayCambios)
        {
            return true;
        }

        var respuesta = Preguntar(this,
            "Hay cambios sin guardar en las formas de pago de «" + NombreTienda + "»." + "\n\n" + "¿Desea guardarlos?",
            Titulo, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (respuesta == DialogResult.Cancel)
        {
            return false;
        }

        if (respuesta == DialogResult.No)
        {
            return true;
        }

        return GuardarCambios();
    }

    private void FrmFormasPagoDeTienda_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Skips the question right after a successful save, which has already compared the grid
        // with the database.
        if (_cerrarSinPreguntar)
        {
            return;
        }

        if (!ConfirmarCierre())
        {
            e.Cancel = true;
        }
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        if (!GuardarCambios())
        {
            return;
        }

        // Set before Close so FormClosing lets the form close without asking.
        _cerrarSinPreguntar = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCerrar_Click(object? sender, EventArgs e)
    {
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout in docking order. The last control added docks first, so flpPie takes the
    /// bottom edge and lblIntro the top, lblConsulta sits below lblIntro, and the grid fills the
    /// rest. The right-to-left footer places Cerrar at the far right, with Guardar to its left.
    /// </summary>
    private void InitializeComponent()
    {
        lblIntro = new LabelControl();
        lblConsulta = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        flpPie = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        ((ISupportInitialize)_grid).BeginInit();
        ((ISupportInitialize)_view).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        //
        // lblIntro
        //
        lblIntro.Appearance.Options.UseTextOptions = true;
        lblIntro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblIntro.Dock = DockStyle.Top;
        lblIntro.Location = new Point(16, 16);
        lblIntro.Name = "lblIntro";
        lblIntro.Padding = new Padding(0, 0, 0, 8);
        lblIntro.Size = new Size(608, 47);
        lblIntro.TabIndex = 0;
        lblIntro.Text = "Marque las formas de pago que esta tienda ofrece al cobrarle a un cliente. Una forma que aquí quede limitada a ciertas tiendas NO se ofrecerá en una tienda nueva hasta que alguien la marque. Las compras y los pagos a proveedores no se limitan.";
        //
        // lblConsulta
        //
        lblConsulta.Appearance.Options.UseTextOptions = true;
        lblConsulta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblConsulta.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblConsulta.Dock = DockStyle.Top;
        lblConsulta.Location = new Point(16, 63);
        lblConsulta.Name = "lblConsulta";
        lblConsulta.Padding = new Padding(8, 6, 8, 6);
        lblConsulta.Size = new Size(608, 25);
        lblConsulta.TabIndex = 1;
        lblConsulta.Text = "";
        lblConsulta.Visible = false;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(16, 88);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(608, 370);
        _grid.TabIndex = 2;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ShowIndicator = false;
        //
        // flpPie
        //
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnGuardar);
        flpPie.Dock = DockStyle.Bottom;
        flpPie.FlowDirection = FlowDirection.RightToLeft;
        flpPie.Location = new Point(16, 458);
        flpPie.Name = "flpPie";
        flpPie.Padding = new Padding(0, 8, 0, 0);
        flpPie.Size = new Size(608, 46);
        flpPie.TabIndex = 3;
        flpPie.WrapContents = false;
        //
        // btnCerrar
        //
        btnCerrar.Location = new Point(488, 11);
        btnCerrar.Margin = new Padding(8, 3, 0, 3);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(120, 32);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Location = new Point(360, 11);
        btnGuardar.Margin = new Padding(8, 3, 0, 3);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(120, 32);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;
        //
        // FrmFormasPagoDeTienda
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(640, 520);
        Controls.Add(_grid);
        Controls.Add(lblConsulta);
        Controls.Add(lblIntro);
        Controls.Add(flpPie);
        MinimumSize = new Size(480, 360);
        Name = "FrmFormasPagoDeTienda";
        Padding = new Padding(16);
        StartPosition = FormStartPosition.CenterParent;
        Text = "Formas de pago que ofrece la tienda";
        FormClosing += FrmFormasPagoDeTienda_FormClosing;
        Load += FrmFormasPagoDeTienda_Load;
        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

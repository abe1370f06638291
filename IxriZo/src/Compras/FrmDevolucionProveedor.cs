/*
 * Loads the lines of one purchase into an editable grid where the user types, in the «DEVOLVER»
 * column, how much of each item goes back to the supplier. Every cell edit or warehouse change
 * rebuilds a return plan from the grid, stores it in _plan and enables the apply button only when
 * the plan applies and a warehouse is chosen. Applying asks for a credit channel, asks for
 * confirmation, registers through DevolucionProveedorService.Registrar and reloads. The same
 * column feeds the cancel path, which plans against freshly read purchase lines and reverses
 * returns through DevolucionProveedorService.Cancelar. Both paths share _dt, _plan and the
 * warehouse lookup.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Cajas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxriZo.Compras;

/// <summary>
/// Devolver al proveedor lo ya comprado, o cancelar una devolución hecha: la lógica es
/// <see cref="IxriZo.Core.Compras.DevolucionProveedorPlan"/> y <see cref="CancelacionDevolucionProveedorPlan"/>;
/// aquí sólo se le pregunta al usuario.
/// </summary>
public sealed class FrmDevolucionProveedor : DevExpress.XtraEditors.XtraForm
{
    private readonly int _idCompra;
    private readonly int _idProveedor;
    private readonly string _folio;
    /// <summary>
    /// Warning about purchase rows without tax, read again on each Cargar and passed into the plan
    /// texts shown in the summary and the confirmation.
    /// </summary>
    private string _avisoSinImpuesto = string.Empty;
    /// <summary>
    /// Backing table of the grid; Cargar replaces it with a new table, so anything typed into the
    /// old one is dropped on reload.
    /// </summary>
    private DataTable _dt = new();
    /// <summary>
    /// Last plan computed by Refrescar; it starts as a non-applying plan with an empty reason, so
    /// Aplicar refuses until a refresh has produced a real one.
    /// </summary>
    private DevolucionProveedorPlan.Plan _plan = DevolucionProveedorPlan.Plan.No(string.Empty);

    public FrmDevolucionProveedor(int idCompra, int idProveedor, string folio)
    {
        InitializeComponent();
        _idCompra = idCompra;
        _idProveedor = idProveedor;
        // A null folio becomes empty so the title and the later texts never carry null.
        _folio = folio ?? string.Empty;
        Text = "Devolución al proveedor — compra " + _folio;
    }

    private void FrmDevolucionProveedor_Load(object? sender, EventArgs e) => Cargar();
    private void BtnAplicar_Click(object? sender, EventArgs e) => Aplicar();
    private void BtnCancelar_Click(object? sender, EventArgs e) => CancelarDevolucion();
    /// <summary>
    /// Any committed cell edit recomputes the plan, the summary and both buttons.
    /// </summary>
    private void View_CellValueChanged(object? sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e) => Refrescar();
    private void LueAlmacen_EditValueChanged(object? sender, EventArgs e) => Refrescar();

    /// <summary>
    /// Fills the warehouse lookup once per form: the early return on an existing DataSource keeps
    /// the user's choice across the reloads done after each apply or cancel. The catalog is
    /// filtered by the franchise guard before binding. If loading throws, the error is logged and
    /// the lookup stays empty, so AlmacenElegido returns 0 and applying stays disabled.
    /// </summary>
    private void CargarAlmacenes(SqlConnection cnn)
    {
        if (_lueAlmacen.Properties.DataSource != null) return;
        try
        {
            var dt = DevolucionProveedorService.CatalogoAlmacenes(cnn);
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "IdAlmacen");
            _lueAlmacen.Properties.DataSource = dt;
            _lueAlmacen.Properties.ValueMember = "IdAlmacen";
            _lueAlmacen.Properties.DisplayMember = "Nombre";
            _lueAlmacen.Properties.Columns.Clear();
            _lueAlmacen.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén"));
            var deLaCompra = DevolucionProveedorService.AlmacenDeLaCompra(_idCompra, cnn);
            // Preselects the purchase's own warehouse only when it is positive and survived the
            // franchise filter; otherwise the default warehouse for the origin role is applied.
            if (deLaCompra > 0 && dt.Rows.Cast<DataRow>().Any(r => Convert.ToInt32(r["IdAlmacen"]) == deLaCompra))
                _lueAlmacen.EditValue = deLaCompra;
            else
                IxriZo.Inventario.AlmacenPredeterminado.Aplicar(
                    _lueAlmacen, dt, "IdAlmacen", IxriZo.Core.Inventario.RolAlmacen.Origen);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("FrmDevolucionProveedor.CargarAlmacenes", ex);
        }
    }

    /// <summary>
    /// Returns 0 for null, DBNull or any value that fails conversion; every caller treats 0 or less
    /// as no warehouse chosen.
    /// </summary>
    private int AlmacenElegido()
    {
        try
        {
            return _lueAlmacen.EditValue == null || _lueAlmacen.EditValue == DBNull.Value
                ? 0 : Convert.ToInt32(_lueAlmacen.EditValue);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Name used in the plan texts; a blank editor text shows as «(sin elegir)».
    /// </summary>
    private string NombreAlmacenElegido()
    {
        return string.IsNullOrWhiteSpace(_lueAlmacen.Text)
            ? "(sin elegir)" : _lueAlmacen.Text.Trim();
    }

    /// <summary>Si hay algo ya devuelto: «Cancelar devolución» lo revierte, así que el botón
    /// queda habilitado aunque no se capture nada.</summary>
    private bool HayDevuelto()
    {
        // Before the first Cargar the table has no columns, so this returns false instead of
        // throwing on the missing field.
        if (!_dt.Columns.Contains("YaDevuelto")) return false;
        foreach (DataRow r in _dt.Rows)
            if (r["YaDevuelto"] != DBNull.Value && Convert.ToDecimal(r["YaDevuelto"]) > 0m) return true;
        return false;
    }

    /// <summary>
    /// Reads the purchase lines, the tax warning and the warehouses on one connection, then
    /// rebuilds _dt from scratch. Runs on load and again after each successful apply or cancel,
    /// which resets every «DEVOLVER» value to zero and refreshes the already-returned amounts.
    /// </summary>
    private void Cargar()
    {
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew("Cargar");
            var lineas = DevolucionProveedorService.LineasDeLaCompra(_idCompra, cnn);
            _avisoSinImpuesto = DevolucionProveedorService.AvisoRenglonSinImpuesto(_idCompra, cnn);
            CargarAlmacenes(cnn);

            _dt = new DataTable();
            _dt.Columns.Add("IdArticulo", typeof(int));
            _dt.Columns.Add("Clave", typeof(string));
            _dt.Columns.Add("Articulo", typeof(string));
            _dt.Columns.Add("Comprado", typeof(decimal));
            _dt.Columns.Add("YaDevuelto", typeof(decimal));
            _dt.Columns.Add("PorDevolver", typeof(decimal));
            _dt.Columns.Add("Costo", typeof(decimal));
            _dt.Columns.Add("Devolver", typeof(decimal));

            foreach (var l in lineas)
            {
                // One query per line against the same open connection.
                var (clave, nombre) = NombreArticulo(cnn, l.IdArticulo);
                // Clamped at zero: bought 10 and returned 4 leaves 6; bought 5 and returned 7
                // leaves 0 rather than -2.
                var porDevolver = l.Comprado > l.YaDevuelto ? l.Comprado - l.YaDevuelto : 0m;
                // «Devolver» starts at 0 in every row, so nothing counts as captured until the
                // user types it.
                _dt.Rows.Add(l.IdArticulo, clave, nombre, l.Comprado, l.YaDevuelto, porDevolver,
                    l.CostoUnitario, 0m);
            }

            _grid.DataSource = _dt;
            ConfigurarColumnas();

            // With no lines both buttons are disabled and Refrescar is skipped, so this message
            // stays in the summary.
            if (lineas.Count == 0)
            {
                _lblResumen.Text = "No se encontraron los renglones de esta compra. Sin ellos no hay con" +
                    " qué comprobar qué se le compró a este proveedor.";
                _btnAplicar.Enabled = false; _btnCancelar.Enabled = false;
                return;
            }
            Refrescar();
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("FrmDevolucionProveedor.Cargar", ex);
            // Any failure while loading leaves both buttons disabled and shows the exception
            // message.
            _lblResumen.Text = "No se pudo leer la compra: " + ex.Message;
            _btnAplicar.Enabled = false; _btnCancelar.Enabled = false;
        }
    }

    /// <summary>
    /// Only «Devolver» is editable; IdArticulo is hidden but must stay in the table because
    /// Capturado and Refrescar read it.
    /// </summary>
    private void ConfigurarColumnas()
    {
        ConfigurarColumna("Clave", "Clave", 90);
        ConfigurarColumna("Articulo", "Artículo", 230);
        ConfigurarColumna("Comprado", "Comprado", 90, false, "n4");
        ConfigurarColumna("YaDevuelto", "Ya devuelto", 90, false, "n4");
        ConfigurarColumna("PorDevolver", "Queda", 80, false, "n4");
        ConfigurarColumna("Costo", "Costo", 90, false, "n4");
        ConfigurarColumna("Devolver", "DEVOLVER", 100, true, "n4");
        if (_view.Columns["IdArticulo"] is { } id) id.Visible = false;
        _view.OptionsBehavior.Editable = true;
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_view);
    }

    /// <summary>Clave y nombre del artículo; si ya no se encuentra queda sólo la clave interna.</summary>
    private static (string Clave, string Nombre) NombreArticulo(SqlConnection cnn, int idArticulo)
    {
        try
        {
            // The using disposes the reader before the next line's query runs on the same
            // connection.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(Clave,''), ISNULL(Nombre,'') FROM dbo.Articulos WHERE IdArticulo = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            using var rd = cmd.ExecuteReader();
            if (rd.Read()) return (rd.GetString(0), rd.GetString(1));
        }
        catch { }
        // Reached when the row is missing or the query fails, e.g. article 42 not found gives
        // ("42", "").
        return (idArticulo.ToString(), string.Empty);
    }

    /// <summary>
    /// Opens its own connection and reads the lines from the database, not from _dt, so the cancel
    /// plan works on the stored already-returned amounts. On failure it logs at debug level and
    /// returns an empty list, which is still passed to the planner.
    /// </summary>
    private List<DevolucionProveedorPlan.LineaComprada> LeerLineas()
    {
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew("LeerLineas");
            return DevolucionProveedorService.LineasDeLaCompra(_idCompra, cnn);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[FrmDevolucionProveedor.LeerLineas] " + ex.Message);
            return new List<DevolucionProveedorPlan.LineaComprada>();
        }
    }

    private List<DevolucionProveedorPlan.LineaADevolver> Capturado()
    {
        var lista = new List<DevolucionProveedorPlan.LineaADevolver>();
        // Commits the cell being edited, so a value typed but not yet left is counted.
        _view.CloseEditor();
        foreach (DataRow r in _dt.Rows)
        {
            var d = r["Devolver"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Devolver"]);
            // Only positive amounts become lines; zero, negative and blank cells are skipped, e.g.
            // rows with 3, 0 and -1 yield one line of 3.
            if (d > 0m) lista.Add(new DevolucionProveedorPlan.LineaADevolver(Convert.ToInt32(r["IdArticulo"]), d));
        }
        return lista;
    }

    private void Refrescar()
    {
        var capturado = Capturado();
        // The cancel button depends only on what was already returned, not on what is typed now.
        _btnCancelar.Enabled = HayDevuelto();
        if (capturado.Count == 0)
        {
            _lblResumen.Text = "Capture en «DEVOLVER» cuánto regresa de cada renglón." +
                "\nSale del almacén y se le abona al proveedor lo que esa mercancía costó." +
                (_btnCancelar.Enabled
                    ? "\nPara deshacer una devolución, capture cuánto vuelve al almacén y presione" +
                      " «Cancelar devolución»."
                    : string.Empty);
            // With nothing captured, applying is disabled and _plan is reset to a non-applying
            // plan so a later Aplicar cannot reuse an old one.
            _btnAplicar.Enabled = false; _plan = DevolucionProveedorPlan.Plan.No(string.Empty);
            return;
        }
        // Plan input comes from the grid's Comprado, YaDevuelto and Costo, i.e. the values of the
        // last Cargar.
        var lineas = new List<DevolucionProveedorPlan.LineaComprada>();
        foreach (DataRow r in _dt.Rows)
            lineas.Add(new DevolucionProveedorPlan.LineaComprada(Convert.ToInt32(r["IdArticulo"]),
                Convert.ToDecimal(r["Comprado"]), Convert.ToDecimal(r["YaDevuelto"]), Convert.ToDecimal(r["Costo"])));

        var plan = DevolucionProveedorPlan.Planear(lineas, capturado);
        _plan = plan;
        // A valid plan without a warehouse still shows its summary, but the button stays off.
        _btnAplicar.Enabled = plan.Aplica && AlmacenElegido() > 0;
        if (!plan.Aplica) { _lblResumen.Text = plan.Motivo; return; }

        _lblResumen.Text = DevolucionProveedorPlan.TextoAplicar(plan, NombreAlmacenElegido(),
            folioCompra: null, avisoSinImpuesto: _avisoSinImpuesto);
    }

    private void Aplicar()
    {
        // Refreshing first makes _plan match the current grid, including an edit still open in a
        // cell. The checks then run in order: capture, warehouse, permission, plan, credit
        // channel, confirmation, registration.
        Refrescar();
        var capturado = Capturado();
        if (capturado.Count == 0) return;
        if (AlmacenElegido() <= 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "Elija el almacén de donde sale la mercancía que se le devuelve al proveedor.",
                "Devolución al proveedor",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            _lueAlmacen.Focus();
            return;
        }
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_SALIDA",
                "Devolver mercancía al proveedor")) return;

        if (!_plan.Aplica)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                _plan.Motivo.Length > 0
                    ? _plan.Motivo
                    : "No quedó nada que devolver.",
                "Devolución al proveedor",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // The user chooses how the credit for the plan's amount is given; backing out stops here
        // with nothing written.
        var (elegido, canal, idFormaPago) = FrmCanalCreditoProveedor.Pedir(
            this, _plan.ImporteAbono, _idCompra, _folio);
        if (!elegido)
            return;

        // The confirmation defaults to No, so pressing Enter does not register the return.
        if (DevExpress.XtraEditors.XtraMessageBox.Show(
                DevolucionProveedorPlan.TextoAplicar(_plan, NombreAlmacenElegido(),
                    folioCompra: null, avisoSinImpuesto: _avisoSinImpuesto, canal: canal,
                    nombreFormaPago: FormasPagoFlags.NombreDe(idFormaPago ?? 0))
                + Environment.NewLine + Environment.NewLine
                + "¿Registrar la devolución?",
                "Devolución al proveedor",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            return;

        // Registration receives the captured lines, not _plan, and returns the amount; zero or
        // less means it failed and aviso may hold the reason.
        var importe = DevolucionProveedorService.Registrar(_idCompra, _idProveedor,
            AlmacenElegido(), capturado, _txtRef.Text, canal, idFormaPago,
            out var aviso, out var plan, out var folio);
        if (importe <= 0m)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                string.IsNullOrWhiteSpace(aviso) ? "No se pudo registrar la devolución." : aviso,
                "Devolución al proveedor",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        DevExpress.XtraEditors.XtraMessageBox.Show(
            DevolucionProveedorPlan.TextoRegistrada(importe, folio: folio, folioCompra: _folio,
                canal: canal, nombreFormaPago: FormasPagoFlags.NombreDe(idFormaPago ?? 0)),
            "Devolución al proveedor",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Information);
        // Reload so the grid shows the new already-returned amounts and «Devolver» is cleared.
        Cargar();
    }

    /// <summary>
    /// Revierte una devolución al proveedor: la mercancía vuelve al almacén.
    /// </summary>
    private void CancelarDevolucion()
    {
        // Reuses the «DEVOLVER» column as the quantities coming back to the warehouse.
        var capturado = Capturado();
        if (capturado.Count == 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "Capture en «DEVOLVER» cuánto de lo ya devuelto regresa al almacén," +
                " y vuelva a presionar «Cancelar devolución».",
                "Cancelar devolución",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_SALIDA",
                "Cancelar una devolución al proveedor")) return;

        // Sin almacén elegido se toma el de la caja de esta computadora.
        int? almacen = AlmacenElegido() > 0 ? AlmacenElegido() : Program.IdAlmacen;
        // Covers both a null warehouse from the cash register context and a non-positive one; the
        // effective context's reason is appended when it has one.
        if (almacen is not int idAlmacen || idAlmacen <= 0)
        {
            var motivoAlmacen = Program.ContextoEfectivo().Motivo;
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "Elija el almacén al que regresa la mercancía y vuelva a presionar" +
                " «Cancelar devolución»: no se pudo tomar el de la caja de esta computadora." +
                (string.IsNullOrWhiteSpace(motivoAlmacen)
                    ? "" : " " + motivoAlmacen),
                "Cancelar devolución",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // The user picks which return folio to reverse; returning false aborts with nothing
        // written.
        if (!SelectorDevolucionProveedorUi.ElegirFolioACancelar(_btnCancelar, _idCompra,
                out string? folioReversa, out string? condicionReversa))
            return;

        var aCancelar = capturado.Select(l => new CancelacionDevolucionProveedorPlan.LineaACancelar(
            l.IdArticulo, l.Cantidad)).ToList();
        // Planned against lines read again from the database, not against the grid.
        var plan = CancelacionDevolucionProveedorPlan.Planear(LeerLineas(), aCancelar);
        if (!plan.Aplica)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(plan.Motivo, "Cancelar devolución",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        if (DevExpress.XtraEditors.XtraMessageBox.Show(
                CancelacionDevolucionProveedorPlan.TextoCancelar(plan, folioReversa, condicionReversa)
                + Environment.NewLine + Environment.NewLine
                + "¿Cancelar la devolución?",
                "Cancelar devolución",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            return;

        // An empty folio is passed as null.
        var importe = DevolucionProveedorService.Cancelar(_idCompra, _idProveedor, idAlmacen,
            aCancelar, _txtRef.Text, out var aviso, out _, out var reversa,
            string.IsNullOrEmpty(folioReversa) ? null : folioReversa);
        if (importe <= 0m)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                string.IsNullOrWhiteSpace(aviso) ? "No se pudo cancelar la devolución." : aviso,
                "Cancelar devolución",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // When no reversal details come back, the text receives nulls and zero money returned.
        DevExpress.XtraEditors.XtraMessageBox.Show(
            CancelacionDevolucionProveedorPlan.TextoCancelada(importe, reversa?.Canal, reversa?.Folio,
                reversa?.DineroDevuelto ?? 0m, reversa?.FormaDinero, reversa?.Aviso),
            "Cancelar devolución",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Information);
        Cargar();
    }

    // =================== Diseñador ===================

    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Disposes the designer container, then the base form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
    private DevExpress.XtraEditors.LabelControl _lblResumen = null!;
    private System.Windows.Forms.FlowLayoutPanel barra = null!;
    private DevExpress.XtraEditors.LabelControl lblRef = null!;
    private DevExpress.XtraEditors.TextEdit _txtRef = null!;
    private DevExpress.XtraEditors.SimpleButton _btnAplicar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnCancelar = null!;
    private DevExpress.XtraEditors.LabelControl lblAlmacen = null!;
    private DevExpress.XtraEditors.LookUpEdit _lueAlmacen = null!;

    /// <summary>
    /// Builds and wires the controls; these handlers are what connect grid edits and warehouse
    /// changes to Refrescar. The grid is added first so it fills the space left after the top bar
    /// and the bottom summary are docked.
    /// </summary>
    private void InitializeComponent()
    {
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this._lblResumen = new DevExpress.XtraEditors.LabelControl();
        this.barra = new System.Windows.Forms.FlowLayoutPanel();
        this.lblRef = new DevExpress.XtraEditors.LabelControl();
        this._txtRef = new DevExpress.XtraEditors.TextEdit();
        this._btnAplicar = new DevExpress.XtraEditors.SimpleButton();
        this._btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.lblAlmacen = new DevExpress.XtraEditors.LabelControl();
        this._lueAlmacen = new DevExpress.XtraEditors.LookUpEdit();
        ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
        this.barra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._txtRef.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._lueAlmacen.Properties)).BeginInit();
        this.SuspendLayout();
        // _grid
        this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this._grid.Location = new System.Drawing.Point(0, 40);
        this._grid.MainView = this._view;
        this._grid.Name = "_grid";
        this._grid.Size = new System.Drawing.Size(760, 364);
        this._grid.TabIndex = 0;
        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
        // _view
        this._view.GridControl = this._grid;
        this._view.Name = "_view";
        this._view.OptionsView.ShowGroupPanel = false;
        this._view.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.View_CellValueChanged);
        // _lblResumen
        this._lblResumen.Appearance.Options.UseTextOptions = true;
        this._lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this._lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this._lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._lblResumen.Location = new System.Drawing.Point(0, 404);
        this._lblResumen.Name = "_lblResumen";
        this._lblResumen.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
        this._lblResumen.Size = new System.Drawing.Size(760, 56);
        this._lblResumen.TabIndex = 1;
        // barra
        this.barra.AutoSize = true;
        this.barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.barra.Controls.Add(this.lblAlmacen);
        this.barra.Controls.Add(this._lueAlmacen);
        this.barra.Controls.Add(this.lblRef);
        this.barra.Controls.Add(this._txtRef);
        this.barra.Controls.Add(this._btnAplicar);
        this.barra.Controls.Add(this._btnCancelar);
        this.barra.Dock = System.Windows.Forms.DockStyle.Top;
        this.barra.Location = new System.Drawing.Point(0, 0);
        this.barra.Name = "barra";
        this.barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        this.barra.Size = new System.Drawing.Size(760, 40);
        this.barra.TabIndex = 2;
        // lblAlmacen
        this.lblAlmacen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblAlmacen.Location = new System.Drawing.Point(10, 15);
        this.lblAlmacen.Margin = new System.Windows.Forms.Padding(2, 9, 2, 4);
        this.lblAlmacen.Name = "lblAlmacen";
        this.lblAlmacen.Size = new System.Drawing.Size(56, 20);
        this.lblAlmacen.TabIndex = 0;
        this.lblAlmacen.Text = "Almacén:";
        // _lueAlmacen
        this._lueAlmacen.Location = new System.Drawing.Point(70, 13);
        this._lueAlmacen.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
        this._lueAlmacen.Name = "_lueAlmacen";
        this._lueAlmacen.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(
            DevExpress.XtraEditors.Controls.ButtonPredefines.Combo));
        this._lueAlmacen.Properties.NullText = "(elija el almacén)";
        this._lueAlmacen.Properties.ShowHeader = false;
        this._lueAlmacen.Size = new System.Drawing.Size(170, 22);
        this._lueAlmacen.TabIndex = 1;
        this._lueAlmacen.EditValueChanged += new System.EventHandler(this.LueAlmacen_EditValueChanged);
        // lblRef
        this.lblRef.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblRef.Location = new System.Drawing.Point(254, 15);
        this.lblRef.Margin = new System.Windows.Forms.Padding(2, 9, 2, 4);
        this.lblRef.Name = "lblRef";
        this.lblRef.Size = new System.Drawing.Size(72, 20);
        this.lblRef.TabIndex = 2;
        this.lblRef.Text = "Referencia:";
        // _txtRef
        this._txtRef.Location = new System.Drawing.Point(330, 13);
        this._txtRef.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
        this._txtRef.Name = "_txtRef";
        this._txtRef.Properties.NullValuePrompt = "nota de crédito, guía…";
        this._txtRef.Size = new System.Drawing.Size(180, 22);
        this._txtRef.TabIndex = 3;
        // _btnAplicar
        this._btnAplicar.Location = new System.Drawing.Point(523, 10);
        this._btnAplicar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this._btnAplicar.Name = "_btnAplicar";
        this._btnAplicar.Size = new System.Drawing.Size(180, 28);
        this._btnAplicar.TabIndex = 4;
        this._btnAplicar.Text = "Devolver al proveedor";
        this._btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);
        // _btnCancelar
        this._btnCancelar.Location = new System.Drawing.Point(11, 44);
        this._btnCancelar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this._btnCancelar.Name = "_btnCancelar";
        this._btnCancelar.Size = new System.Drawing.Size(160, 28);
        this._btnCancelar.TabIndex = 5;
        this._btnCancelar.Text = "Cancelar devolución";
        this._btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
        // FrmDevolucionProveedor
        this.ClientSize = new System.Drawing.Size(760, 460);
        this.Controls.Add(this._grid);
        this.Controls.Add(this._lblResumen);
        this.Controls.Add(this.barra);
        this.MinimumSize = new System.Drawing.Size(640, 380);
        this.Name = "FrmDevolucionProveedor";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Devolución al proveedor";
        this.Load += new System.EventHandler(this.FrmDevolucionProveedor_Load);
        ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
        this.barra.ResumeLayout(false);
        this.barra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._txtRef.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._lueAlmacen.Properties)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// A field absent from the view is skipped silently. A non-empty format makes the column
    /// numeric and right-aligned; "n4" shows four decimals, e.g. 2.5 as 2.5000.
    /// </summary>
    private void ConfigurarColumna(string campo, string titulo, int ancho, bool editable = false,
                     string fmt = "")
    {
        if (_view.Columns[campo] is not { } col) return;
        col.Caption = titulo;
        col.Width = ancho;
        col.OptionsColumn.AllowEdit = editable;
        if (fmt.Length > 0)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = fmt;
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }
    }
}

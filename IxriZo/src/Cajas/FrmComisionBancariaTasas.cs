/*
 * Edits the table of card-terminal commission rates in a grid bound to an in-memory DataTable.
 * Loading fills the payment-form lookup first and then reads every rate row, ordered by Orden,
 * payment form and term. Adding a row and toggling Activo only change rows in memory; Guardar
 * checks every row before it writes any of them, then writes all of them in one transaction.
 * Deleting goes straight to the database, and a rate whose payment form already has payments is
 * deactivated instead of removed. After each database write the form calls
 * ComisionBancariaService.Invalidar() and reloads the grid, replacing whatever was still unsaved.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas;

/// <summary>
/// Catálogo de comisiones que la terminal bancaria le descuenta a una venta cobrada con tarjeta: una tasa
/// distinta según la marca y según a cuántos meses sin interés se cobre, porque ni el costo de Visa es el costo
/// de Amex ni es el mismo cobrar de contado que a 12 meses.
///
/// Se captura el porcentaje CON IVA incluido, que es como lo retiene de verdad la terminal: del total de $5,000
/// con 1.95% se va $97.50 y le quedan $4,902.50.
///
/// Las tasas VIEJAS no se corrigen ni se borran: el total ya impreso en un corte tuvo que quedar como salió.
/// Para cambiar una tasa se le pone fecha de fin y se captura otra.
/// </summary>
public class FrmComisionBancariaTasas : XtraForm
{
    private System.ComponentModel.IContainer components = null;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnNueva;
    private SimpleButton btnGuardar;
    private SimpleButton btnAlternar;
    private SimpleButton btnEliminar;
    private LabelControl lblInstruccion;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colForma;
    private DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit repoForma;
    private DevExpress.XtraGrid.Columns.GridColumn colPlazo;
    private DevExpress.XtraGrid.Columns.GridColumn colTasa;
    private DevExpress.XtraGrid.Columns.GridColumn colDesde;
    private DevExpress.XtraGrid.Columns.GridColumn colHasta;
    private DevExpress.XtraGrid.Columns.GridColumn colNota;
    private DevExpress.XtraGrid.Columns.GridColumn colOrden;
    private DevExpress.XtraGrid.Columns.GridColumn colActivo;

    /// <summary>
    /// Holds the rate rows shown in the grid. It starts with no columns and only gains them when
    /// Leer fills it, which is what CatalogoCargado checks.
    /// </summary>
    private DataTable _dt = new DataTable();
    /// <summary>
    /// Holds the card payment forms that feed the lookup editor, which turns each row's IdFormaPago
    /// into a name.
    /// </summary>
    private DataTable _formas = new DataTable();

    public FrmComisionBancariaTasas()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it styles buttons that only exist once the
        // designer code has created them.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnGuardar);
        TemaTouch.AccionPeligrosa(btnEliminar);
    }

    private void FrmComisionBancariaTasas_Load(object? sender, EventArgs e) => Cargar();
    private void btnNueva_Click(object? sender, EventArgs e) => Agregar();
    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();
    private void btnAlternar_Click(object? sender, EventArgs e) => AlternarActivo();
    private void btnEliminar_Click(object? sender, EventArgs e) => Eliminar();

    /// <summary>
    /// Loads the payment forms before the rates, then rebinds both the lookup and the grid. If
    /// either read throws, the fields keep their previous tables and the error is shown instead.
    /// </summary>
    private void Cargar()
    {
        try
        {
            _formas = FormasTarjeta();
            _dt = Leer();
            repoForma.DataSource = _formas;
            grid.DataSource = _dt;

            // Leaving without card forms is not an error: the grid still loads, but a new row
            // would have no payment form to pick.
            if (_formas.Rows.Count == 0)
                XtraMessageBox.Show(
                    "No hay ninguna forma de pago marcada como TARJETA, así que no hay a qué asignarle una comisión.\n\n" +
                    "Márquelas en Catálogos → Formas de Pago (casilla «Es tarjeta») y vuelva a entrar.",
                    "Falta marcar las tarjetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmComisionBancariaTasas.Cargar", "No se pudo cargar el catálogo de tasas de comisión bancaria.", ex);
        }
    }

    private static DataTable Leer()
    {
        using var cn = SqlConnectionFactory.OpenNew("Leer");
        using var cmd = new SqlCommand(@"
SELECT IdComisionBancariaTasa, IdFormaPago, PlazoMeses, TasaPct,
       VigenteDesde, VigenteHasta, Nota, Orden, Activo
  FROM dbo.ComisionBancariaTasas
 ORDER BY Orden, IdFormaPago, PlazoMeses", cn);
        var dt = new DataTable();
        // Fill creates the table's columns from the SELECT, so an empty result still gives a table
        // with columns.
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    // Solo las formas de pago que SON tarjeta, las activas primero y por nombre. Eso evita capturar, por error, una
    // tasa de comisión contra EFECTIVO o TRANSFERENCIA, que no la tienen.
    private static DataTable FormasTarjeta()
    {
        var dt = new DataTable();
        dt.Columns.Add("IdFormaPago", typeof(int));
        dt.Columns.Add("Nombre", typeof(string));
        // Catálogo COMPLETO (activas e inactivas).
        var catalogo = default(System.Collections.Generic.List<FormasPagoFlags.Flags>);
        using (var cn = SqlConnectionFactory.OpenNew("FormasTarjeta"))
        {
            catalogo = FormasPagoFlags.LeerCatalogo(cn);
        }
        // Inactive card forms stay in the list with a suffix, so a rate already tied to one still
        // shows a name. For example, an inactive form named VISA appears last as "VISA
        // (inactiva)".
        foreach (var f in catalogo
                     .Where(f => f.EsTarjeta)
                     .OrderBy(f => f.Activo ? 0 : 1)   // activas primero; inactivas al final y marcadas
                     .ThenBy(f => f.Nombre, StringComparer.OrdinalIgnoreCase))
            dt.Rows.Add(f.Id, f.Activo ? f.Nombre : f.Nombre + "  (inactiva)");
        return dt;
    }

    /// <summary>True si el catálogo de tasas cargó. Si no, avisa y las operaciones de abajo no hacen nada.</summary>
    private bool CatalogoCargado()
    {
        // A failed first load leaves _dt with zero columns, which is how this tells "nothing
        // loaded" apart from "loaded but empty".
        if (_dt.Columns.Count > 0) return true;
        XtraMessageBox.Show(this,
            "El catálogo de tasas no se pudo cargar, así que no hay nada que capturar ni que guardar.\n\n" +
            "Cierre esta ventana y vuelva a abrirla cuando haya conexión con la base de datos.",
            "Catálogo sin cargar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    private void Agregar()
    {
        if (!CatalogoCargado()) return;
        var row = _dt.NewRow();
        // Defaults to the first card form in the lookup, which is an active one whenever any card
        // form is active.
        if (_formas.Rows.Count > 0) row["IdFormaPago"] = _formas.Rows[0]["IdFormaPago"];
        row["PlazoMeses"] = 0;
        row["TasaPct"] = 0m;
        // Spaces Orden in steps of ten from the row count. With 3 rows the new one gets 40; with
        // none it gets 10. Two earlier rows may hold the same value.
        row["Orden"] = _dt.Rows.Count > 0 ? 10 * (_dt.Rows.Count + 1) : 10;
        row["Activo"] = true;
        _dt.Rows.Add(row);

        // Moves focus to the last row of the view and opens the payment-form editor there, so
        // capture starts on the field that Guardar requires.
        view.FocusedRowHandle = view.RowCount - 1;
        view.FocusedColumn = view.Columns["IdFormaPago"];
        view.ShowEditor();
    }

    private void AlternarActivo()
    {
        if (view.FocusedRowHandle < 0) return;
        var row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null) return;
        // A null Activo counts as inactive, so the first toggle sets it to true. Nothing is
        // written here; the change only reaches the database through Guardar.
        bool activo = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
        row["Activo"] = !activo;
    }

    private void Eliminar()
    {
        // Mismo permiso que Guardar.
        if (!RoleGuard.RequirePermission(this, "FUNC_COMBANC_CATALOGO")) return;
        // Checks the permission before looking at the focused row, so a user without it is refused
        // even when no row is selected.
        if (view.FocusedRowHandle < 0) return;
        var row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null) return;

        // Una tasa nunca guardada no llegó a la base: se quita del grid sin preguntar.
        if (row["IdComisionBancariaTasa"] == DBNull.Value) { row.Delete(); return; }

        int id = Convert.ToInt32(row["IdComisionBancariaTasa"]);
        try
        {
            // Asks about payments for the whole payment form, not about this rate. Any card with
            // even one payment makes its rates deactivate-only.
            int conCobros = CobrosDeLaForma(row);

            if (conCobros > 0)
            {
                // Una tasa cuya forma de pago ya tiene cobros no se borra: se DESACTIVA, que es lo que aplica de
                // aquí en adelante, y el histórico se conserva.
                var resp = XtraMessageBox.Show(
                    "Esta forma de pago ya tiene cobros registrados, así que esta tasa pudo haber sido la que se usó " +
                    "para estimar la comisión de cortes ya impresos.\n\n" +
                    "Borrarla dejaría sin explicación un número que ya salió en papel.\n\n" +
                    "¿Desactivarla? Deja de aplicarse de aquí en adelante y el histórico se conserva.",
                    "Mejor desactivarla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes) return;

                // Writes only Activo for this id. The following Cargar rereads the table and
                // replaces _dt, so pending edits in other rows are dropped.
                Ejecutar("UPDATE dbo.ComisionBancariaTasas SET Activo = 0 WHERE IdComisionBancariaTasa = @id", id);
                ComisionBancariaService.Invalidar();
                Cargar();
                return;
            }

            if (XtraMessageBox.Show("¿Borrar esta tasa?\n\nEsa forma de pago no tiene cobros, así que no deja huecos.",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            Ejecutar("DELETE FROM dbo.ComisionBancariaTasas WHERE IdComisionBancariaTasa = @id", id);
            ComisionBancariaService.Invalidar();
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmComisionBancariaTasas.Eliminar", "No se pudo eliminar la tasa de comisión.", ex);
        }
    }

    private static int CobrosDeLaForma(DataRow r)
    {
        if (r["IdFormaPago"] == DBNull.Value) return 0;
        int idForma = Convert.ToInt32(r["IdFormaPago"]);
        using var cn = SqlConnectionFactory.OpenNew("CobrosDeLaForma");
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM (SELECT TOP (1) 1 AS x FROM dbo.Pagos WHERE IdFormaPago = @id) q", cn)
        { CommandTimeout = 8 };
        cmd.Parameters.AddWithValue("@id", idForma);
        // A null scalar falls back to 0, which the caller treats as "no payments" and allows a
        // real delete.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static void Ejecutar(string sql, int id)
    {
        using var cn = SqlConnectionFactory.OpenNew("Ejecutar");
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    private void Guardar()
    {
        if (!CatalogoCargado()) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_COMBANC_CATALOGO")) return;
        // Commits the cell being edited and the focused row into _dt, so the checks below see the
        // value just typed.
        view.CloseEditor();
        view.UpdateCurrentRow();

        // This first pass stops at the first invalid row and shows one message. Because it runs
        // before any connection opens, an invalid row means nothing at all is written.
        foreach (DataRow r in _dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;

            if (r["IdFormaPago"] == DBNull.Value || Convert.ToInt32(r["IdFormaPago"]) <= 0)
            { XtraMessageBox.Show("Hay un renglón sin forma de pago. Elija a qué tarjeta le aplica esa tasa.", "Falta la forma de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // A null TasaPct is checked as 0, the same value the save writes for it.
            decimal tasa = r["TasaPct"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TasaPct"]);
            if (tasa < 0)
            { XtraMessageBox.Show("Una comisión no puede ser negativa: el banco no le devuelve dinero por cobrar.", "Tasa inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Tope de sanidad (100%). Se captura el PORCENTAJE del banco, NO el importe: una tasa mayor que 100
            // casi seguro es un importe tecleado por error.
            if (tasa > 100m)
            { XtraMessageBox.Show($"La tasa {tasa.ToString("n4", System.Globalization.CultureInfo.InvariantCulture)}% es mayor que 100%.\n\n¿No quiso teclear 2.90 en vez de 290? Se captura el PORCENTAJE, no el importe. Con una tasa así el corte imprimiría un depósito negativo.", "Revise el porcentaje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            int plazo = r["PlazoMeses"] == DBNull.Value ? 0 : Convert.ToInt32(r["PlazoMeses"]);
            // Term 0 means cash; the accepted range is 0 to 60 inclusive, and a null term counts
            // as 0.
            if (plazo < 0 || plazo > 60)
            { XtraMessageBox.Show("El plazo va de 0 (contado) a 60 meses.", "Plazo inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            DateTime? vDesde = r["VigenteDesde"] == DBNull.Value ? null : Convert.ToDateTime(r["VigenteDesde"]);
            DateTime? vHasta = r["VigenteHasta"] == DBNull.Value ? null : Convert.ToDateTime(r["VigenteHasta"]);
            // Compares only the date parts, so Desde and Hasta on the same day is a valid one-day
            // range. An open start or end is not checked.
            if (vDesde.HasValue && vHasta.HasValue && vHasta.Value.Date < vDesde.Value.Date)
            { XtraMessageBox.Show("La vigencia termina antes de empezar, así que esa tasa no aplicaría ni un solo día.", "Vigencia al revés", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }

        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Guardar");
            using var tr = cn.BeginTransaction();
            try
            {
                // Writes every row that is not deleted, including unchanged ones, which are sent
                // as a full UPDATE.
                foreach (DataRow r in _dt.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;

                    bool nuevo = r["IdComisionBancariaTasa"] == DBNull.Value;
                    using var cmd = new SqlCommand(nuevo
                        ? @"INSERT INTO dbo.ComisionBancariaTasas
                                (IdFormaPago, PlazoMeses, TasaPct, VigenteDesde, VigenteHasta, Nota, Orden, Activo)
                            VALUES (@f, @p, @t, @vd, @vh, @n, @o, @act)"
                        : @"UPDATE dbo.ComisionBancariaTasas
                               SET IdFormaPago = @f, PlazoMeses = @p, TasaPct = @t,
                                   VigenteDesde = @vd, VigenteHasta = @vh, Nota = @n,
                                   Orden = @o, Activo = @act
                             WHERE IdComisionBancariaTasa = @id", cn, tr);

                    cmd.Parameters.AddWithValue("@f", Convert.ToInt32(r["IdFormaPago"]));
                    cmd.Parameters.AddWithValue("@p", r["PlazoMeses"] == DBNull.Value ? 0 : Convert.ToInt32(r["PlazoMeses"]));
                    cmd.Parameters.AddWithValue("@t", r["TasaPct"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TasaPct"]));
                    // Vigency dates are stored without their time part, so a range covers whole
                    // days.
                    cmd.Parameters.AddWithValue("@vd", r["VigenteDesde"] == DBNull.Value ? DBNull.Value : Convert.ToDateTime(r["VigenteDesde"]).Date);
                    cmd.Parameters.AddWithValue("@vh", r["VigenteHasta"] == DBNull.Value ? DBNull.Value : Convert.ToDateTime(r["VigenteHasta"]).Date);
                    // The note is trimmed; a blank note is stored as NULL and a long one is cut to
                    // 200 characters.
                    string nota = _dt.Columns.Contains("Nota") && r["Nota"] != DBNull.Value ? (r["Nota"]?.ToString() ?? "").Trim() : "";
                    cmd.Parameters.AddWithValue("@n", nota.Length == 0 ? DBNull.Value
                        : (object)(nota.Length <= 200 ? nota : nota.Substring(0, 200)));
                    cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]));
                    // A null Activo is saved as active, unlike AlternarActivo, which reads null as
                    // inactive.
                    cmd.Parameters.AddWithValue("@act", r["Activo"] == DBNull.Value ? true : Convert.ToBoolean(r["Activo"]));
                    if (!nuevo) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdComisionBancariaTasa"]));
                    cmd.ExecuteNonQuery();
                }

                tr.Commit();
            }
            catch
            {
                // Rolls back all rows written so far, then rethrows so the outer catch shows the
                // error and neither the cache clear nor the reload runs.
                tr.Rollback();
                throw;
            }

            // Sin invalidar, un corte reimpreso en esta caja estimaría la comisión con el catálogo viejo aunque
            // la base ya tuviera las tasas nuevas.
            ComisionBancariaService.Invalidar();

            XtraMessageBox.Show("Catálogo guardado.\n\nPara verlo en el corte, encienda «Mostrar la comisión de la terminal bancaria» en Configuración → Caja.",
                "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Rereads the table so rows inserted in this save get their database ids; otherwise a
            // second save would insert them again.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmComisionBancariaTasas.Guardar", "No se pudo guardar la tasa de comisión.", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are laid out in reverse order of how they were added, so the buttons end up
    /// on top, the instructions below them and the grid fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnNueva = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAlternar = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            this.lblInstruccion = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colForma = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repoForma = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();
            this.colPlazo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colTasa = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDesde = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colHasta = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNota = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colOrden = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colActivo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repoForma)).BeginInit();
            this.SuspendLayout();
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnNueva);
            this.flpBotones.Controls.Add(this.btnGuardar);
            this.flpBotones.Controls.Add(this.btnAlternar);
            this.flpBotones.Controls.Add(this.btnEliminar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
            this.flpBotones.TabIndex = 0;
            // 
            // btnNueva
            // 
            this.btnNueva.Name = "btnNueva";
            this.btnNueva.Size = new System.Drawing.Size(100, 32);
            this.btnNueva.TabIndex = 0;
            this.btnNueva.Text = "Nueva";
            this.btnNueva.ToolTip = "Agrega un renglón para capturar una tasa";
            this.btnNueva.Click += new System.EventHandler(this.btnNueva_Click);
            // 
            // btnGuardar
            // 
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(150, 32);
            this.btnGuardar.TabIndex = 1;
            this.btnGuardar.Text = "Guardar cambios";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            // 
            // btnAlternar
            // 
            this.btnAlternar.Name = "btnAlternar";
            this.btnAlternar.Size = new System.Drawing.Size(170, 32);
            this.btnAlternar.TabIndex = 2;
            this.btnAlternar.Text = "Activar / desactivar";
            this.btnAlternar.ToolTip = "Activa o desactiva la tasa del renglón elegido (se aplica al guardar)";
            this.btnAlternar.Click += new System.EventHandler(this.btnAlternar_Click);
            // 
            // btnEliminar
            // 
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(100, 32);
            this.btnEliminar.TabIndex = 3;
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            // 
            // lblInstruccion
            // 
            this.lblInstruccion.Appearance.Options.UseTextOptions = true;
            this.lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblInstruccion.Name = "lblInstruccion";
            this.lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            this.lblInstruccion.TabIndex = 1;
            this.lblInstruccion.Text = "El porcentaje se captura CON IVA incluido: lo que el banco de verdad le descuenta" +
    " del depósito. Plazo 0 = contado.  ·  Para cambiar una tasa, póngale fecha de fi" +
    "n a la vigente y capture otra: así los cortes ya impresos no cambian.";
            // 
            // grid
            // 
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repoForma});
            this.grid.TabIndex = 2;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            // 
            // view
            // 
            this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colForma,
            this.colPlazo,
            this.colTasa,
            this.colDesde,
            this.colHasta,
            this.colNota,
            this.colOrden,
            this.colActivo});
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsView.ColumnAutoWidth = true;
            this.view.OptionsView.ShowGroupPanel = false;
            // 
            // colForma
            // 
            this.colForma.Caption = "Forma de pago";
            this.colForma.ColumnEdit = this.repoForma;
            this.colForma.FieldName = "IdFormaPago";
            this.colForma.Name = "colForma";
            this.colForma.Visible = true;
            this.colForma.VisibleIndex = 0;
            this.colForma.Width = 210;
            // 
            // repoForma
            // 
            this.repoForma.AutoHeight = false;
            this.repoForma.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repoForma.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Forma de pago")});
            this.repoForma.DisplayMember = "Nombre";
            this.repoForma.Name = "repoForma";
            this.repoForma.NullText = "(elija la forma de pago)";
            this.repoForma.ValueMember = "IdFormaPago";
            // 
            // colPlazo
            // 
            this.colPlazo.Caption = "Plazo (meses, 0 = contado)";
            this.colPlazo.FieldName = "PlazoMeses";
            this.colPlazo.Name = "colPlazo";
            this.colPlazo.Visible = true;
            this.colPlazo.VisibleIndex = 1;
            this.colPlazo.Width = 150;
            // 
            // colTasa
            // 
            this.colTasa.Caption = "% que retiene el banco";
            this.colTasa.DisplayFormat.FormatString = "n4";
            this.colTasa.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colTasa.FieldName = "TasaPct";
            this.colTasa.Name = "colTasa";
            this.colTasa.Visible = true;
            this.colTasa.VisibleIndex = 2;
            this.colTasa.Width = 150;
            // 
            // colDesde
            // 
            this.colDesde.Caption = "Vigente desde";
            this.colDesde.FieldName = "VigenteDesde";
            this.colDesde.Name = "colDesde";
            this.colDesde.Visible = true;
            this.colDesde.VisibleIndex = 3;
            this.colDesde.Width = 110;
            // 
            // colHasta
            // 
            this.colHasta.Caption = "Vigente hasta";
            this.colHasta.FieldName = "VigenteHasta";
            this.colHasta.Name = "colHasta";
            this.colHasta.Visible = true;
            this.colHasta.VisibleIndex = 4;
            this.colHasta.Width = 110;
            // 
            // colNota
            // 
            this.colNota.Caption = "Nota";
            this.colNota.FieldName = "Nota";
            this.colNota.Name = "colNota";
            this.colNota.Visible = true;
            this.colNota.VisibleIndex = 5;
            this.colNota.Width = 200;
            // 
            // colOrden
            // 
            this.colOrden.Caption = "Orden";
            this.colOrden.FieldName = "Orden";
            this.colOrden.Name = "colOrden";
            this.colOrden.Visible = true;
            this.colOrden.VisibleIndex = 6;
            this.colOrden.Width = 70;
            // 
            // colActivo
            // 
            this.colActivo.Caption = "Activa";
            this.colActivo.FieldName = "Activo";
            this.colActivo.Name = "colActivo";
            this.colActivo.Visible = true;
            this.colActivo.VisibleIndex = 7;
            this.colActivo.Width = 70;
            // 
            // FrmComisionBancariaTasas
            // 
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(980, 520);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblInstruccion);
            this.Controls.Add(this.flpBotones);
            this.Name = "FrmComisionBancariaTasas";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Comisiones del banco por tarjeta";
            this.Load += new System.EventHandler(this.FrmComisionBancariaTasas_Load);
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repoForma)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

    }
}

/*
 * Shows the chart of accounts in a read-only DevExpress grid and lets the user add, edit, delete,
 * activate or deactivate accounts, or seed the base catalog. On load, Cargar reads every account,
 * builds the hierarchy with CuentaJerarquia, fills a new DataTable and writes a summary to the
 * footer through Estado. Editing, deleting and toggling each check a permission through RoleGuard,
 * then re-read the focused account from the database through Seleccionada. Changes are saved
 * through Guardar, and the grid is reloaded with Cargar only when the save succeeds.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Helpers;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Catálogo de cuentas de la contabilidad: el listado y la captura de cada cuenta.
/// </summary>
public sealed class FrmCatalogoCuentas : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Cargar shows this text when no accounts are read, and then returns before the summary counts
    /// are built.
    /// </summary>
    private const string TextoCatalogoVacio =
        "El catálogo de cuentas está vacío: sin cuentas no se puede registrar ninguna póliza ni armar un reporte. "
        + "Presione «Sembrar catálogo base…» para crear las cuentas del catálogo base del SAT, o capture las de su contador con «Nueva».";

    public FrmCatalogoCuentas()
    {
        InitializeComponent();
        // InitializeComponent must run first, because ConfigurarUi passes _vista to the grid
        // helpers and that view does not exist until then.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Reportes.GridDobleClic.Propio(_vista);
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_vista);
    }

    private void FrmCatalogoCuentas_Load(object sender, EventArgs e)
    {
        // When this returns true, the form stops here: no layout helper is attached and no data is
        // read.
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
        {
            return;
        }

        ConsultaVistasLayoutHelper.Attach(this);
        Cargar();
    }

    private System.ComponentModel.IContainer components;
    private BandaContable _banda;
    private DevExpress.XtraEditors.SimpleButton _btnNueva;
    private DevExpress.XtraEditors.SimpleButton _btnEditar;
    private DevExpress.XtraEditors.SimpleButton _btnBorrar;
    private DevExpress.XtraEditors.SimpleButton _btnActivar;
    private DevExpress.XtraEditors.SimpleButton _btnSembrar;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _vista;
    private DevExpress.XtraEditors.PanelControl _pie;
    private DevExpress.XtraEditors.LabelControl _estado;

    private void BtnNueva_Click(object sender, EventArgs e) => Editar(nueva: true);
    private void BtnEditar_Click(object sender, EventArgs e) => Editar(nueva: false);
    private void BtnBorrar_Click(object sender, EventArgs e) => Borrar();
    private void BtnActivar_Click(object sender, EventArgs e) => Alternar();
    private void BtnSembrar_Click(object sender, EventArgs e) => Sembrar();

    /// <summary>Doble clic sobre una fila = editar ésa.</summary>
    private void Vista_DoubleClick(object sender, EventArgs e)
    {
        // Cursor.Position is in screen coordinates, so it is converted to grid client coordinates
        // before the hit test. A double-click on a header or on empty space then opens nothing.
        var hit = _vista.CalcHitInfo(_grid.PointToClient(Cursor.Position));
        if (!hit.InRow && !hit.InRowCell)
        {
            return;
        }

        Editar(nueva: false);
    }

    // ------------------------------------------------------------------------------------
    // Datos
    // ------------------------------------------------------------------------------------
    private void Cargar()
    {
        try
        {
            List<ContabilidadService.CuentaEditable> cuentas;
            using (var conn = SqlConnectionFactory.OpenNew())
            {
                // The connection is disposed as soon as the list is read; everything below works
                // on the list in memory.
                cuentas = ContabilidadService.LeerCuentas(conn, null, false);
            }

            // The hierarchy supplies the level, the afectable and title flags, the child counts
            // and the list of problems used below.
            var arbol = CuentaJerarquia.Construir(cuentas.Select(ContabilidadService.Catalogo));

            var dt = new DataTable();
            dt.Columns.Add("IdCuenta", typeof(int));
            dt.Columns.Add("Cuenta", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("Nivel", typeof(int));
            dt.Columns.Add("Naturaleza", typeof(string));
            dt.Columns.Add("Agrupador", typeof(string));
            dt.Columns.Add("Rubro", typeof(string));
            dt.Columns.Add("Afectable", typeof(string));
            dt.Columns.Add("Rol", typeof(string));
            dt.Columns.Add("Activa", typeof(bool));
            foreach (var c in cuentas)
            {
                // Accounts are matched to the tree by code, ignoring case, with a linear search
                // for each row. With no match, the level falls back to CuentaJerarquia.NivelDe and
                // the Afectable column is left empty.
                var enArbol = arbol.Cuentas.FirstOrDefault(
                    a => string.Equals(a.Codigo, c.Codigo, StringComparison.OrdinalIgnoreCase));
                // Any nature other than Deudora is shown as "Acreedora". For Afectable, a title
                // account with 3 children shows "No — de título (3 subcuentas)", one with 0
                // children shows "No — de título", and a non-title, non-afectable account with 2
                // children shows "No — de mayor (2 subcuentas)".
                dt.Rows.Add(
                    c.IdCuenta,
                    c.Codigo,
                    c.Nombre,
                    enArbol?.Nivel ?? CuentaJerarquia.NivelDe(c.Codigo),
                    c.Naturaleza == NaturalezaCuenta.Deudora ? "Deudora" : "Acreedora",
                    c.CodigoAgrupador ?? "",
                    EstadosFinancieros.NombreRubro(EstadosFinancieros.RubroDe(c.CodigoAgrupador)),
                    enArbol == null
                        ? ""
                        : enArbol.Afectable ? "Sí"
                        : enArbol.DeTitulo && enArbol.Hijas == 0 ? "No — de título"
                        : enArbol.DeTitulo ? $"No — de título ({enArbol.Hijas} subcuentas)"
                        : $"No — de mayor ({enArbol.Hijas} subcuentas)",
                    c.Rol ?? "",
                    c.Activo);
            }

            // Each load builds a fresh table and replaces the whole data source, so no rows from
            // the previous load remain.
            _grid.DataSource = dt;

            // Anchos al contenido y formato por naturaleza.
            _vista.BestFitColumns();
            // Formatting runs after binding so that it sees the columns of the new table.
            IxriZo.Reportes.GridViewHelper.AplicarFormatoPorNaturaleza(_vista);

            // An empty catalog still binds an empty table with all its columns, so the grid shows
            // its headers.
            if (cuentas.Count == 0)
            {
                Estado(TextoCatalogoVacio);
                return;
            }

            int soloGrupo = arbol.Afectables.Count(a => string.IsNullOrWhiteSpace(a.CodigoAgrupador));
            int deTitulo = arbol.Cuentas.Count(a => a.DeTitulo);

            // For example, 10 accounts, 7 afectable, 2 title accounts and 1 afectable account
            // without an agrupador give "10 cuenta(s) · 7 de detalle (afectables) · 2 de título."
            // followed by the ATENCIÓN warning. At most the first three hierarchy problems are
            // added on a second line.
            Estado(
                $"{cuentas.Count} cuenta(s) · {arbol.Afectables.Count} de detalle (afectables)"
                + (deTitulo > 0 ? $" · {deTitulo} de título" : "") + "."
                + (soloGrupo > 0
                    ? $"  ATENCIÓN: {soloGrupo} de detalle SIN código agrupador — no entran a los "
                      + "estados financieros ni a la contabilidad electrónica."
                    : "")
                + (arbol.Problemas.Count > 0
                    ? "\n" + string.Join("   ·   ", arbol.Problemas.Take(3)
                        .Select(p => $"{p.Cuenta}: {p.Motivo}"))
                    : ""));
        }
        catch (Exception ex)
        {
            // The grid is emptied so that no stale row stays focused for later actions. The folio
            // from ErroresUi is repeated in the footer with the neutral tone.
            _grid.DataSource = null;
            string folio = ErroresUi.Mostrar(this, "FrmCatalogoCuentas.Cargar",
                "No se pudo leer el catálogo de cuentas.", ex);
            Estado($"No se pudo leer el catálogo de cuentas "
                   + $"(folio {folio}). Cierre la ventana y vuelva a abrirla para intentarlo de nuevo.",
                ColorSemantico.Neutro);
        }
    }

    /// <summary>Cuenta seleccionada, ya confirmada contra la base.</summary>
    private bool Seleccionada(string accion, out ContabilidadService.CuentaEditable cuenta)
    {
        // The out parameter must be assigned on every path, including the early returns.
        cuenta = null;

        // ValorInt returns 0 when there is no focused row or the cell is null, so an id of 0 or
        // less means nothing is selected.
        int id = ValorInt("IdCuenta");
        if (id <= 0)
        {
            XtraMessageBox.Show(this, $"Seleccione en la lista la cuenta que desea {accion}.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Se relee la cuenta desde la base.
        try
        {
            using var conn = SqlConnectionFactory.OpenNew();
            // The whole catalog is read again and filtered by id, so the action works on the
            // current database copy rather than on the grid row.
            cuenta = ContabilidadService.LeerCuentas(conn, null, false)
                                        .FirstOrDefault(c => c.IdCuenta == id);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmCatalogoCuentas.Seleccionada", "No se pudo leer la cuenta seleccionada.", ex, $"IdCuenta {id}");
            return false;
        }

        if (cuenta != null)
        {
            return true;
        }

        XtraMessageBox.Show(this,
            "La cuenta seleccionada ya no existe: se borró desde otra computadora. Se vuelve a leer el catálogo.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The account no longer exists, so the grid is reloaded to drop the row before returning
        // false.
        Cargar();
        return false;
    }

    private int ValorInt(string col)
    {
        var v = _vista.GetFocusedRowCellValue(col);
        // Both null and DBNull map to 0, which callers treat as "no selection".
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }

    // ------------------------------------------------------------------------------------
    // Acciones
    // ------------------------------------------------------------------------------------
    private void Editar(bool nueva)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "Editar el catálogo de cuentas"))
        {
            return;
        }

        ContabilidadService.CuentaEditable existente = null;
        // For a new account the selection step is skipped, and existente stays null when it is
        // passed to the dialog.
        if (!nueva && !Seleccionada("editar", out existente))
        {
            return;
        }

        using var dlg = new FrmCuentaEdicion(existente);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Only the account returned by the dialog is saved, and the grid reloads only if Guardar
        // succeeds.
        if (Guardar(dlg.Cuenta, "FrmCatalogoCuentas.Editar", "No se pudo guardar la cuenta."))
        {
            Cargar();
        }
    }

    private void Borrar()
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "Borrar una cuenta"))
        {
            return;
        }

        if (!Seleccionada("borrar", out var c) || c == null)
        {
            return;
        }

        if (XtraMessageBox.Show(this, $"¿Borrar la cuenta «{c.Codigo} — {c.Nombre}»?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // When BorrarCuenta returns false, its note is shown and the user is offered deactivation
        // instead. That sets Activo to false on the re-read copy and saves it through Guardar.
        if (!ContabilidadService.BorrarCuenta(c.IdCuenta, out string notaError))
        {
            // Si no se puede borrar, se ofrece desactivarla.
            if (XtraMessageBox.Show(this, notaError + "\n\n¿Desactivarla?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                c.Activo = false;
                if (Guardar(c, "FrmCatalogoCuentas.Borrar", "No se pudo desactivar la cuenta."))
                {
                    Cargar();
                }
            }

            return;
        }

        Cargar();
    }

    /// <summary>Botón de sembrar: crea las cuentas del catálogo base del SAT que faltan y completa el rol de las que ya existen.</summary>
    private void Sembrar()
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_SEMBRAR_CATALOGO", "Sembrar el catálogo base"))
        {
            return;
        }

        // The total in the prompt comes from CatalogoBaseSat.Cuentas.Count.
        if (XtraMessageBox.Show(this,
                $"Se van a crear las cuentas que FALTEN del catálogo base del SAT "
                + $"({CatalogoBaseSat.Cuentas.Count} en total), con su {"código agrupador y el rol que IxriZo usa para contabilizar solo."
                }\n\nLas cuentas que YA existen no se tocan: solo se les completa el rol si está vacío. "
                + $"Sembrar dos veces no duplica nada.\n\nEs un punto de partida, no una "
                + $"recomendación fiscal: si su contador tiene su propio catálogo, capture el suyo.\n\n¿Sembrar?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // The wait cursor is restored in the finally block, even when seeding throws.
            Cursor = Cursors.WaitCursor;

            // The return value is the number of accounts created; completadas receives the number
            // of existing accounts whose role was filled in.
            int creadas = ContabilidadService.SembrarCatalogoBase(out int completadas);

            // When both counts are 0 the catalog is reported as complete. Otherwise, for example 5
            // created and 2 completed, the message reads "Se crearon 5 cuenta(s) y se completó el
            // rol de 2 que ya existían." followed by the next-step hint.
            XtraMessageBox.Show(this, creadas == 0 && completadas == 0
                    ? "El catálogo ya estaba completo: no hizo falta crear ninguna cuenta."
                    : $"Se crearon {creadas} cuenta(s)"
                      + (completadas > 0 ? $" y se completó el rol de {completadas} que ya existían." : ".")
                      + $"\n\n{"Siguiente paso: cree el ejercicio en Periodos contables y "
                      }genere la póliza del periodo en Pólizas contables.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmCatalogoCuentas.Sembrar", "No se pudo sembrar el catálogo base.", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Alternar()
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "Activar o desactivar una cuenta"))
        {
            return;
        }

        if (!Seleccionada("activar o desactivar", out var c) || c == null)
        {
            return;
        }

        // The flag is flipped before the error text is chosen, so the message names the state the
        // user asked for.
        c.Activo = !c.Activo;
        if (Guardar(c, "FrmCatalogoCuentas.Alternar", c.Activo ? "No se pudo activar la cuenta." : "No se pudo desactivar la cuenta."))
        {
            Cargar();
        }
    }

    /// <summary>
    /// Errores de negocio: se muestran tal cual, sin catalogarse. El resto lleva folio.
    /// </summary>
    private bool Guardar(ContabilidadService.CuentaEditable c, string origen, string queFallo)
    {
        // The catch order matters. Non-SqlClient InvalidOperationExceptions are shown as a plain
        // warning with their own message. Every other exception goes to ErroresUi with the account
        // code and id as context.
        try
        {
            ContabilidadService.GuardarCuenta(c);
            return true;
        }
        catch (InvalidOperationException ex) when (!EsDeSqlClient(ex))
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, origen, queFallo, ex, $"cuenta {c.Codigo} (Id {c.IdCuenta})");
            return false;
        }
    }

    /// <summary>Los errores de SqlClient no son de negocio: llevan folio con el resto.</summary>
    private static bool EsDeSqlClient(Exception ex) =>
        ex.Source?.Contains("SqlClient", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>El pie lleva tono semántico en fondo+texto (nunca solo texto).</summary>
    private void Estado(string texto, Color? tono = null)
    {
        // Callers that pass a tone get the paired background and text colors from
        // ColorSemantico.Suave. Calls without a tone switch both Use flags off, so a successful
        // reload clears the colors left by an earlier error.
        _estado.Text = texto;
        if (tono.HasValue)
        {
            var (fondo, letras) = ColorSemantico.Suave(tono.Value);
            _estado.Appearance.BackColor = fondo;
            _estado.Appearance.ForeColor = letras;
            _estado.Appearance.Options.UseBackColor = true;
            _estado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            _estado.Appearance.Options.UseBackColor = false;
            _estado.Appearance.Options.UseForeColor = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // components owns the designer-created non-control components; base.Dispose releases the
        // child controls.
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid, docked Fill, is added before the footer and the band, so WinForms docks those two
    /// first and the grid fills the space that remains. Each BeginInit and SuspendLayout is paired
    /// with an EndInit or ResumeLayout at the end of the method.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new BandaContable();
        _btnNueva = new DevExpress.XtraEditors.SimpleButton();
        _btnEditar = new DevExpress.XtraEditors.SimpleButton();
        _btnBorrar = new DevExpress.XtraEditors.SimpleButton();
        _btnActivar = new DevExpress.XtraEditors.SimpleButton();
        _btnSembrar = new DevExpress.XtraEditors.SimpleButton();
        _grid = new DevExpress.XtraGrid.GridControl();
        _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pie = new DevExpress.XtraEditors.PanelControl();
        _estado = new DevExpress.XtraEditors.LabelControl();
        _banda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
        _pie.SuspendLayout();
        SuspendLayout();
        //
        // _banda
        //
        _banda.Controls.Add(_btnNueva);
        _banda.Controls.Add(_btnEditar);
        _banda.Controls.Add(_btnBorrar);
        _banda.Controls.Add(_btnActivar);
        _banda.Controls.Add(_btnSembrar);
        _banda.Name = "_banda";
        _banda.TabIndex = 0;
        //
        // _btnNueva
        //
        _btnNueva.Margin = new Padding(0, 2, 8, 4);
        _btnNueva.Name = "_btnNueva";
        _btnNueva.Size = new Size(90, 26);
        _btnNueva.TabIndex = 0;
        _btnNueva.Text = "Nueva";
        _btnNueva.Click += BtnNueva_Click;
        //
        // _btnEditar
        //
        _btnEditar.Margin = new Padding(0, 2, 8, 4);
        _btnEditar.Name = "_btnEditar";
        _btnEditar.Size = new Size(90, 26);
        _btnEditar.TabIndex = 1;
        _btnEditar.Text = "Editar";
        _btnEditar.Click += BtnEditar_Click;
        //
        // _btnBorrar
        //
        _btnBorrar.Margin = new Padding(0, 2, 8, 4);
        _btnBorrar.Name = "_btnBorrar";
        _btnBorrar.Size = new Size(90, 26);
        _btnBorrar.TabIndex = 2;
        _btnBorrar.Text = "Borrar";
        _btnBorrar.Click += BtnBorrar_Click;
        //
        // _btnActivar
        //
        _btnActivar.Margin = new Padding(0, 2, 8, 4);
        _btnActivar.Name = "_btnActivar";
        _btnActivar.Size = new Size(150, 26);
        _btnActivar.TabIndex = 3;
        _btnActivar.Text = "Activar / desactivar";
        _btnActivar.Click += BtnActivar_Click;
        //
        // _btnSembrar
        //
        _btnSembrar.Margin = new Padding(0, 2, 8, 4);
        _btnSembrar.Name = "_btnSembrar";
        _btnSembrar.Size = new Size(190, 26);
        _btnSembrar.TabIndex = 4;
        _btnSembrar.Text = "Sembrar catálogo base…";
        _btnSembrar.ToolTip = "Crea las cuentas que faltan del catálogo base del SAT, con su código agrupador. No toca las que ya existen.";
        _btnSembrar.Click += BtnSembrar_Click;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
        //
        // _vista
        //
        _vista.GridControl = _grid;
        _vista.Name = "_vista";
        _vista.OptionsBehavior.Editable = false;
        _vista.DoubleClick += Vista_DoubleClick;
        //
        // _pie
        //
        _pie.Controls.Add(_estado);
        _pie.Dock = DockStyle.Bottom;
        _pie.Name = "_pie";
        _pie.Size = new Size(1000, 52);
        _pie.TabIndex = 2;
        //
        // _estado
        //
        _estado.Appearance.Options.UseTextOptions = true;
        _estado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _estado.AutoSizeMode = LabelAutoSizeMode.None;
        _estado.Dock = DockStyle.Fill;
        _estado.Name = "_estado";
        _estado.Padding = new Padding(8, 6, 8, 0);
        _estado.TabIndex = 0;
        _estado.Text = "Leyendo el catálogo de cuentas…";
        //
        // FrmCatalogoCuentas
        //
        ClientSize = new Size(1000, 600);
        Controls.Add(_grid);
        Controls.Add(_pie);
        Controls.Add(_banda);
        MinimumSize = new Size(560, 400);
        Name = "FrmCatalogoCuentas";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Catálogo de cuentas";
        Load += FrmCatalogoCuentas_Load;
        _banda.ResumeLayout(false);
        _banda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
        ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
        _pie.ResumeLayout(false);
        _pie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

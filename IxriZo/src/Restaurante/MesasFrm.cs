/*
 * Shows the restaurant's tables in a DevExpress grid and, when the schema has store columns,
 * filters them by the store chosen in a combo. On load the form checks the schema, fills the
 * selector and loads the rows. Every later change goes through Recargar: a new selection, the edit
 * dialog, delete or deactivate, and the zones and types dialogs. Recargar refills the selector
 * while keeping the current store, then Cargar rebinds the grid, enables the buttons and writes
 * the footer. Three fields shape this flow: _conTienda turns store filtering on, _cargando mutes
 * selector events while it is being rebuilt, and _nota carries a one-time message into the next
 * footer.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;

using DevExpress.XtraEditors;

using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de mesas del salón, filtrado por la tienda elegida en el selector.
/// </summary>
public sealed class MesasFrm : XtraForm
{
    /// <summary>
    /// Set at load from ColumnasDisponibles. When false, the selector is hidden, all tables are
    /// listed and «Nueva mesa» stays enabled.
    /// </summary>
    private bool _conTienda;
    /// <summary>
    /// Becomes true only after LlenarSelector has assigned an index. If reading the stores throws,
    /// it stays false and Pie explains why no tables are shown.
    /// </summary>
    private bool _selectorLeido;
    /// <summary>
    /// True while LlenarSelector rebuilds the combo, so the SelectedIndexChanged events raised by
    /// Clear and by setting the index do not start a load; the caller runs Cargar itself
    /// afterwards.
    /// </summary>
    private bool _cargando;
    private IContainer? components;
    private FlowLayoutPanel pnlTienda = null!;
    private LabelControl lblTienda = null!;
    private ComboBoxEdit cboTienda = null!;
    private FlowLayoutPanel pnlBarra = null!;
    private SimpleButton btnNueva = null!;
    private SimpleButton btnEditar = null!;
    private SimpleButton btnBorrar = null!;
    private SimpleButton btnZonas = null!;
    private SimpleButton btnTipos = null!;
    private SimpleButton btnCerrar = null!;
    private DevExpress.XtraGrid.GridControl gridMesas = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView viewMesas = null!;
    private LabelControl lblPie = null!;

    /// <summary>
    /// Holds the combo items in the same order, so a FindIndex position is also a valid combo
    /// index. NombreTienda searches this list before asking the service.
    /// </summary>
    private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new();

    /// <summary>
    /// Consumed and cleared by Pie, so it shows in exactly one footer.
    /// </summary>
    private string _nota = "";

    public MesasFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    // ------------------------------------------------------------------
    // Cara
    // ------------------------------------------------------------------

    private void ConfigurarUi()
    {
        Diseno.Boton(btnNueva, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnEditar);
        Diseno.Boton(btnBorrar, EstiloBoton.Destructivo);
        Diseno.Boton(btnZonas);
        Diseno.Boton(btnTipos);
        Diseno.Boton(btnCerrar);
        Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
    }

    private void MesasFrm_Load(object sender, EventArgs e)
    {
        try
        {
            _conTienda = MesasTiendaService.ColumnasDisponibles();

            // El boton de tipos de tiempo solo aparece si el esquema esta listo.
            btnTipos.Visible = TiempoMesaService.EsquemaDisponible();

            // With conservar false, the starting store comes from IndiceInicial.
            LlenarSelector(false, null);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Runs outside the try, so the grid and footer are set even when reading the stores
        // failed.
        Cargar(null);
    }

    // ------------------------------------------------------------------
    // Selector de tienda
    // ------------------------------------------------------------------

    private void LlenarSelector(bool conservar, int? idTienda)
    {
        pnlTienda.Visible = _conTienda;
        if (!_conTienda) return;

        List<MesasTiendaService.OpcionTienda> tiendas =
            MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Mesas);

        _cargando = true;
        try
        {
            _tiendas.Clear();
            _tiendas.AddRange(tiendas);
            cboTienda.Properties.Items.Clear();

            foreach (MesasTiendaService.OpcionTienda t in _tiendas)
                cboTienda.Properties.Items.Add(t);

            // Restores the previous store by id. If that store is no longer offered, FindIndex
            // gives -1 and the index falls back to IndiceInicial; for example, a previous id of 4
            // that is missing from the list leads to IndiceInicial.
            int indice = conservar ? _tiendas.FindIndex(t => t.IdTienda == idTienda) : -1;
            cboTienda.SelectedIndex = indice >= 0 ? indice : MesasTiendaService.IndiceInicial(_tiendas);
            // Reached only if TiendasParaSelector did not throw, because that call runs before
            // this block.
            _selectorLeido = true;
        }
        finally { _cargando = false; }
    }

    private MesasTiendaService.OpcionTienda? TiendaElegida() =>
        cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;

    private void cboTienda_SelectedIndexChanged(object sender, EventArgs e) { if (!_cargando) Cargar(null); }

    // ------------------------------------------------------------------
    // Datos
    // ------------------------------------------------------------------

    private void Cargar(int? enfocar)
    {
        MesasTiendaService.OpcionTienda? elegida = TiendaElegida();

        DataTable dt;
        try
        {
            // Sin columnas de tienda se listan todas las mesas.
            dt = !_conTienda
                ? MesasTiendaService.ListarMesas(null)
                : elegida != null
                    ? MesasTiendaService.ListarMesas(elegida.IdTienda)
                    : new DataTable();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudieron leer las mesas: " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            dt = new DataTable();
        }

        gridMesas.DataSource = dt;
        // Columns are generated only when the data has IdMesa and the view lacks it. An empty,
        // columnless table skips this step, and later loads reuse the columns already built.
        if (dt.Columns.Contains("IdMesa") && viewMesas.Columns["IdMesa"] is null)
            viewMesas.PopulateColumns();

        DevExpress.XtraGrid.Columns.GridColumn? colId = viewMesas.Columns["IdMesa"];
        if (colId != null) colId.Visible = false;

        DevExpress.XtraGrid.Columns.GridColumn? colNumero = viewMesas.Columns["Numero"];
        if (colNumero != null) colNumero.Caption = "Número";

        // Focus is applied after binding so that row handles refer to the new data.
        if (enfocar != null) Enfocar(enfocar.Value);

        // When filtering by store, a new table is created in the chosen store, so one must be
        // selected.
        btnNueva.Enabled = !_conTienda || elegida != null;
        // Depends only on the row count; MesaSeleccionada still returns null when no data row is
        // focused.
        btnEditar.Enabled = btnBorrar.Enabled = dt.Rows.Count > 0;
        lblPie.Text = Pie(elegida, dt);
    }

    private void Enfocar(int idMesa)
    {
        // Scans row handles 0 to RowCount-1 in order. If the id is not found, the focus is left
        // unchanged.
        for (int i = 0; i < viewMesas.RowCount; i++)
        {
            object? valor = viewMesas.GetRowCellValue(i, "IdMesa");
            if (valor is not null && valor != DBNull.Value &&
                Convert.ToInt32(valor, CultureInfo.InvariantCulture) == idMesa)
            {
                viewMesas.FocusedRowHandle = i;
                return;
            }
        }
    }

    private string Pie(MesasTiendaService.OpcionTienda? tienda, DataTable dt)
    {
        int activas = 0, desactivadas = 0;
        // A null Activa counts as deactivated. Without an Activa column both counts stay 0, even
        // when there are rows.
        if (dt.Columns.Contains("Activa"))
            foreach (DataRow r in dt.Rows)
                if (r["Activa"] != DBNull.Value && Convert.ToBoolean(r["Activa"], CultureInfo.InvariantCulture)) activas++;
                else desactivadas++;

        string texto;
        // The branches are checked in this order: no store columns, selector never read, no store
        // selected, the pseudo-option for tables without a store, and finally a normal store.
        if (!_conTienda)
            texto = dt.Rows.Count == 0
                ? "No hay mesas. «Nueva mesa» da de alta la primera."
                : Conteo(activas, desactivadas) + ".";
        else if (!_selectorLeido)
            texto = "No se pudieron leer las tiendas, así que no se enseña ninguna mesa: cierre el catálogo y vuelva a abrirlo.";
        else if (tienda == null)
            texto = "El candado de franquicia de su usuario no deja ver ninguna tienda.";
        else if (tienda.EsSinTienda)
            texto = dt.Rows.Count == 0
                ? "Ya no quedan mesas sin tienda asignada."
                : Conteo(activas, desactivadas) +
                    " sin tienda asignada: no se ven en ningún plano. Se abre con «Editar» y se elige su tienda.";
        else
            texto = dt.Rows.Count == 0
                ? $"«{tienda.Nombre}» no tiene mesas. «Nueva mesa» da de alta la primera en esta tienda."
                : $"«{tienda.Nombre}»: {Conteo(activas, desactivadas)}. Una mesa nueva nace en esta tienda.";

        // The note is placed before the footer with two spaces between them, then emptied.
        if (_nota.Length > 0) { texto = _nota + "  " + texto; _nota = ""; }
        return texto;
    }

    /// <summary>
    /// Example: 1 active and 0 deactivated gives "1 mesa activa". 1234 active and 2 deactivated
    /// gives "1,234 mesas activas y 2 desactivadas", because invariant N0 groups digits with
    /// commas.
    /// </summary>
    private static string Conteo(int activas, int desactivadas)
    {
        string s = activas == 1
            ? "1 mesa activa"
            : activas.ToString("N0", CultureInfo.InvariantCulture) + " mesas activas";
        if (desactivadas <= 0) return s;
        return s + (desactivadas == 1
            ? " y 1 desactivada"
            : " y " + desactivadas.ToString("N0", CultureInfo.InvariantCulture) + " desactivadas");
    }

    /// <summary>
    /// Returns null when the focused handle is negative or the row has no IdMesa. In those cases
    /// the out values remain "" and false.
    /// </summary>
    private int? MesaSeleccionada(out string numero, out bool activa)
    {
        numero = "";
        activa = false;
        int fila = viewMesas.FocusedRowHandle;
        if (fila < 0) return null;

        object? id = viewMesas.GetRowCellValue(fila, "IdMesa");
        if (id is null || id == DBNull.Value) return null;

        numero = viewMesas.GetRowCellValue(fila, "Numero")?.ToString()?.Trim() ?? "";
        object? a = viewMesas.GetRowCellValue(fila, "Activa");
        activa = a != null && a != DBNull.Value && Convert.ToBoolean(a, CultureInfo.InvariantCulture);
        return Convert.ToInt32(id, CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    // Alta y edicion: se abre con la tienda ya elegida.
    // ------------------------------------------------------------------

    private void btnNueva_Click(object sender, EventArgs e) => Editar(null);

    private void btnEditar_Click(object sender, EventArgs e)
    {
        int? id = MesaSeleccionada(out _, out _);
        if (id != null) Editar(id);
    }

    private void viewMesas_DoubleClick(object sender, EventArgs e)
    {
        // Converts the current mouse position to grid coordinates, so double-clicks on headers or
        // empty space are ignored.
        DevExpress.XtraGrid.Views.Grid.ViewInfo.GridHitInfo info =
            viewMesas.CalcHitInfo(gridMesas.PointToClient(System.Windows.Forms.Control.MousePosition));
        if (!info.InRow) return;
        int? id = MesaSeleccionada(out _, out _);
        if (id != null) Editar(id);
    }

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    private void Editar(int? id)
    {
        MesasTiendaService.OpcionTienda? tienda = TiendaElegida();
        using FrmEditarMesa dlg = new(id, tienda?.IdTienda);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Focuses the id the dialog reports, which is needed for a new table, or else the edited
        // id. The store where the table was saved is passed on so Recargar can warn if it differs
        // from the one shown.
        Recargar(dlg.IdMesaGuardada ?? id, dlg.IdTiendaGuardada);
    }

    // ------------------------------------------------------------------
    // Borrar / desactivar
    // ------------------------------------------------------------------

    private void btnBorrar_Click(object sender, EventArgs e)
    {
        int? idN = MesaSeleccionada(out string numero, out bool activa);
        if (idN is not int id) return;

        MesasPorTienda.Veredicto veredicto;
        try
        {
            // The verdict decides between deleting and offering to deactivate. If the check
            // throws, the message is shown and the list is reloaded without focusing any row.
            veredicto = MesasTiendaService.RevisarBorradoMesa(id);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Recargar(null, null);
            return;
        }

        if (!veredicto.Permitido)
        {
            // An inactive table cannot be deactivated again, so the user is only informed.
            if (!activa)
            {
                XtraMessageBox.Show(this,
                    veredicto.Explicacion + "\n\nYa está desactivada.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Button2 makes "No" the default answer.
            if (XtraMessageBox.Show(this,
                    veredicto.Explicacion +
                        "\n\n¿Desactivarla? Deja de verse en el plano, conserva todo lo que la usó y se reactiva desde «Editar».",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            // Deactivation keeps the row, so it is focused again. Deletion passes null because the
            // row is gone.
            Ejecutar(() => MesasTiendaService.CambiarActiva(id, false), id);
            return;
        }

        if (XtraMessageBox.Show(this,
                "¿Borrar la mesa " + numero + "? Nunca se usó, así que se quita del catálogo.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes) return;

        Ejecutar(() => MesasTiendaService.BorrarMesa(id), null);
    }

    /// <summary>
    /// InvalidOperationException is shown as a warning and any other exception as an error. In
    /// every case Recargar runs afterwards, so the grid matches the stored state whether the action
    /// succeeded or failed.
    /// </summary>
    private void Ejecutar(Action accion, int? enfocar)
    {
        try
        {
            accion();
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        Recargar(enfocar);
    }

    private void btnZonas_Click(object sender, EventArgs e)
    {
        MesasTiendaService.OpcionTienda? tienda = TiendaElegida();
        // The zones form receives a store id only when filtering by store and a store is chosen.
        using (ZonasFrm frm = _conTienda && tienda != null ? new ZonasFrm(tienda.IdTienda) : new ZonasFrm())
            frm.ShowDialog(this);
        // The selection is read after the dialog closes, so the same table is focused again after
        // reloading.
        Recargar(MesaSeleccionada(out _, out _));
    }

    private void btnTipos_Click(object sender, EventArgs e)
    {
        using (TiposMesaFrm frm = new())
            frm.ShowDialog(this);
        Recargar(MesaSeleccionada(out _, out _));
    }

    private void Recargar(int? enfocar, int? idTiendaGuardada = null)
    {
        MesasTiendaService.OpcionTienda? elegida = TiendaElegida();
        try
        {
            // Keeps the current store if it still exists. Errors are only logged, and Cargar still
            // runs with whatever the combo now holds.
            LlenarSelector(elegida != null, elegida?.IdTienda);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[MesasFrm] selector: " + ex.Message);
        }

        // Una mesa guardada puede quedar fuera de la tienda elegida; se avisa
        // con su tienda real en vez de desaparecer en silencio.
        if (_conTienda && idTiendaGuardada is int idTienda)
        {
            MesasTiendaService.OpcionTienda? elegidaAhora = TiendaElegida();
            // Example: a table saved to store 7 while store 3 is shown sets a note naming store 7.
            // The note is also set when no store ends up selected.
            bool quedo = elegidaAhora == null || elegidaAhora.IdTienda != idTienda;
            if (quedo)
                _nota = "La mesa quedó en «" + NombreTienda(idTienda) +
                    "»: elija esa tienda arriba para verla.";
        }

        Cargar(enfocar);
    }

    /// <summary>
    /// Uses the cached list first, then the service, and finally "Tienda 7" when the service
    /// returns an empty name for id 7.
    /// </summary>
    private string NombreTienda(int idTienda)
    {
        foreach (MesasTiendaService.OpcionTienda t in _tiendas)
            if (t.IdTienda == idTienda) return t.Nombre;
        string nombre = MesasTiendaService.NombreTienda(idTienda);
        return nombre.Length > 0 ? nombre : "Tienda " + idTienda.ToString(CultureInfo.InvariantCulture);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added grid first and pnlTienda last. WinForms docks the last-added control
    /// first, so the store panel sits above the button bar, the footer takes the bottom, and the
    /// grid fills the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTienda = new FlowLayoutPanel();
        lblTienda = new LabelControl();
        cboTienda = new ComboBoxEdit();
        pnlBarra = new FlowLayoutPanel();
        btnNueva = new SimpleButton();
        btnEditar = new SimpleButton();
        btnBorrar = new SimpleButton();
        btnZonas = new SimpleButton();
        btnTipos = new SimpleButton();
        btnCerrar = new SimpleButton();
        gridMesas = new DevExpress.XtraGrid.GridControl();
        viewMesas = new DevExpress.XtraGrid.Views.Grid.GridView();
        lblPie = new LabelControl();
        ((ISupportInitialize)cboTienda.Properties).BeginInit();
        ((ISupportInitialize)gridMesas).BeginInit();
        ((ISupportInitialize)viewMesas).BeginInit();
        pnlTienda.SuspendLayout();
        pnlBarra.SuspendLayout();
        SuspendLayout();

        pnlTienda.AutoSize = true;
        pnlTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlTienda.Controls.Add(lblTienda);
        pnlTienda.Controls.Add(cboTienda);
        pnlTienda.Dock = DockStyle.Top;
        pnlTienda.Location = new System.Drawing.Point(0, 0);
        pnlTienda.Name = "pnlTienda";
        pnlTienda.Padding = new Padding(6, 6, 6, 0);
        pnlTienda.Size = new System.Drawing.Size(820, 35);
        pnlTienda.TabIndex = 0;
        pnlTienda.WrapContents = false;

        lblTienda.Location = new System.Drawing.Point(9, 14);
        lblTienda.Name = "lblTienda";
        lblTienda.Size = new System.Drawing.Size(38, 13);
        lblTienda.TabIndex = 0;
        lblTienda.Text = "Tienda:";
        lblTienda.Margin = new Padding(3, 8, 3, 3);

        cboTienda.Location = new System.Drawing.Point(53, 11);
        cboTienda.Name = "cboTienda";
        cboTienda.Margin = new Padding(3, 5, 3, 4);
        cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cboTienda.Size = new System.Drawing.Size(280, 20);
        cboTienda.TabIndex = 1;
        cboTienda.SelectedIndexChanged += cboTienda_SelectedIndexChanged;

        pnlBarra.AutoSize = true;
        pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlBarra.Controls.Add(btnNueva);
        pnlBarra.Controls.Add(btnEditar);
        pnlBarra.Controls.Add(btnBorrar);
        pnlBarra.Controls.Add(btnZonas);
        pnlBarra.Controls.Add(btnTipos);
        pnlBarra.Controls.Add(btnCerrar);
        pnlBarra.Dock = DockStyle.Top;
        pnlBarra.Location = new System.Drawing.Point(0, 35);
        pnlBarra.Name = "pnlBarra";
        pnlBarra.Padding = new Padding(6, 2, 6, 2);
        pnlBarra.Size = new System.Drawing.Size(820, 42);
        pnlBarra.TabIndex = 1;

        btnNueva.Location = new System.Drawing.Point(9, 5);
        btnNueva.Name = "btnNueva";
        btnNueva.Size = new System.Drawing.Size(110, 32);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "Nueva mesa";
        btnNueva.Click += btnNueva_Click;

        btnEditar.Location = new System.Drawing.Point(125, 5);
        btnEditar.Name = "btnEditar";
        btnEditar.Size = new System.Drawing.Size(90, 32);
        btnEditar.TabIndex = 1;
        btnEditar.Text = "Editar";
        btnEditar.Click += btnEditar_Click;

        btnBorrar.Location = new System.Drawing.Point(221, 5);
        btnBorrar.Name = "btnBorrar";
        btnBorrar.Size = new System.Drawing.Size(90, 32);
        btnBorrar.TabIndex = 2;
        btnBorrar.Text = "Borrar";
        btnBorrar.Click += btnBorrar_Click;

        btnZonas.Location = new System.Drawing.Point(317, 5);
        btnZonas.Name = "btnZonas";
        btnZonas.Size = new System.Drawing.Size(90, 32);
        btnZonas.TabIndex = 3;
        btnZonas.Text = "Zonas…";
        btnZonas.Click += btnZonas_Click;

        btnTipos.Location = new System.Drawing.Point(413, 5);
        btnTipos.Name = "btnTipos";
        btnTipos.Size = new System.Drawing.Size(90, 32);
        btnTipos.TabIndex = 4;
        btnTipos.Text = "Tipos…";
        btnTipos.Click += btnTipos_Click;

        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Location = new System.Drawing.Point(509, 5);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 32);
        btnCerrar.TabIndex = 5;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;

        gridMesas.Dock = DockStyle.Fill;
        gridMesas.Location = new System.Drawing.Point(0, 77);
        gridMesas.MainView = viewMesas;
        gridMesas.Name = "gridMesas";
        gridMesas.Size = new System.Drawing.Size(820, 361);
        gridMesas.TabIndex = 2;
        gridMesas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewMesas });

        viewMesas.GridControl = gridMesas;
        viewMesas.Name = "viewMesas";
        viewMesas.OptionsBehavior.Editable = false;
        viewMesas.OptionsSelection.MultiSelect = false;
        viewMesas.OptionsView.ShowGroupPanel = false;
        viewMesas.DoubleClick += viewMesas_DoubleClick;

        lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblPie.Appearance.Options.UseTextOptions = true;
        lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPie.Dock = DockStyle.Bottom;
        lblPie.Location = new System.Drawing.Point(0, 438);
        lblPie.Name = "lblPie";
        lblPie.Padding = new Padding(12, 6, 12, 8);
        lblPie.Size = new System.Drawing.Size(820, 42);
        lblPie.TabIndex = 3;
        lblPie.Text = "Las mesas de la tienda elegida.";

        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(820, 480);
        Controls.Add(gridMesas);
        Controls.Add(lblPie);
        Controls.Add(pnlBarra);
        Controls.Add(pnlTienda);
        MinimumSize = new System.Drawing.Size(520, 360);
        Name = "MesasFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Catálogo de Mesas";
        Load += MesasFrm_Load;

        ((ISupportInitialize)cboTienda.Properties).EndInit();
        ((ISupportInitialize)gridMesas).EndInit();
        ((ISupportInitialize)viewMesas).EndInit();
        pnlTienda.ResumeLayout(false);
        pnlTienda.PerformLayout();
        pnlBarra.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Edits the ordered operations of one recipe in a grid bound to an in-memory DataTable. On Load it
 * fills the stage and work-center combo columns, each led by a placeholder with id 0, and then
 * reads the recipe's operations. The Save button is enabled only when all of that loading
 * succeeded. Adding, removing or editing a row recomputes a per-unit labor total from each row's
 * minutes and its center's hourly cost. Saving renumbers the rows from 1, turns id 0 into null and
 * hands the whole list to the service in one call.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Produccion;

public sealed class FrmOperacionesReceta : XtraForm
{
    private const string Titulo = "Ruta de operaciones";
    private readonly int _idReceta;
    /// <summary>
    /// Gates saving. It is set true only after Load has read both lookups and the operations, and
    /// Guardar checks it again in case the button is reached some other way.
    /// </summary>
    private bool _cargada;

    private System.ComponentModel.IContainer? components = null;
    private LabelControl lblAyuda = null!;
    private FlowLayoutPanel flpAcciones = null!;
    private SimpleButton btnAgregar = null!;
    private SimpleButton btnQuitar = null!;
    private DataGridView grid = null!;
    private DataGridViewTextBoxColumn colSecuencia = null!;
    private DataGridViewTextBoxColumn colNombre = null!;
    private DataGridViewComboBoxColumn colEtapa = null!;
    private DataGridViewComboBoxColumn colCentro = null!;
    private DataGridViewTextBoxColumn colTiempo = null!;
    private LabelControl lblTotal = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnGuardar = null!;

    /// <summary>
    /// Its column names must match the grid columns' DataPropertyName values set in
    /// InitializeComponent.
    /// </summary>
    private readonly DataTable _dt = new DataTable();
    /// <summary>
    /// RecalcularTotal looks up hourly cost here, so every row costs 0 until Load fills this list.
    /// </summary>
    private List<CentrosTrabajoService.CentroTrabajo> _centros = new();
    private List<EtapasProduccionService.Etapa> _etapas = new();

    public FrmOperacionesReceta(int idReceta, string tituloReceta)
    {
        InitializeComponent();
        _idReceta = idReceta;
        Text = "Ruta de operaciones — " + tituloReceta;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _dt.Columns.Add("Secuencia", typeof(int));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("IdEtapa", typeof(int));
        _dt.Columns.Add("IdCentroTrabajo", typeof(int));
        _dt.Columns.Add("TiempoEstandarMin", typeof(decimal));
        // Shows only the five designer columns, which bind by DataPropertyName.
        grid.AutoGenerateColumns = false;
        grid.DataSource = _dt;

        IxriZo.Ventas.TemaTouch.AccionPrincipal(btnGuardar);
        IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmOperacionesReceta_Load(object sender, EventArgs e)
    {
        try
        {
            _centros = CentrosTrabajoService.Listar(true);
            // When the stage table does not exist, the stage combo offers only the placeholder.
            _etapas = EtapasProduccionService.TablaExiste() ? EtapasProduccionService.Listar(true) : new();
            // Id 0 gives stored null stage or center ids a matching combo item, because Cargar
            // loads nulls as 0.
            var etapas = new List<object> { new { Id = 0, Texto = "(sin etapa)" } };
            etapas.AddRange(_etapas.Select(et => (object)new { Id = et.IdEtapa, Texto = et.Nombre }));
            colEtapa.DataSource = etapas;

            var centros = new List<object> { new { Id = 0, Texto = "(ninguno)" } };
            centros.AddRange(_centros.Select(c => (object)new { Id = c.IdCentroTrabajo, Texto = $"{c.Nombre} ({c.CostoHora:N2}/h)" }));
            colCentro.DataSource = centros;

            // Runs after both combo sources and _centros are set, so the loaded ids show as text
            // and the total uses real costs.
            Cargar();
            _cargada = true;
        }
        catch (Exception ex)
        {
            // Si no se puede leer, no se podría guardar honestamente — habríamos reemplazado la ruta
            // que ya existe.
            _cargada = false;
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOperacionesReceta.Load",
                "No se pudo leer la ruta de operaciones de la receta. Mientras no se pueda leer, no se " +
                "puede guardar: se reemplazaría la ruta que ya existe.", ex, $"IdReceta={_idReceta}");
        }
        finally
        {
            // Runs on both paths, so a failed read leaves Save disabled.
            btnGuardar.Enabled = _cargada;
        }
    }

    private void btnAgregar_Click(object sender, EventArgs e)
    {
        _dt.Rows.Add(_dt.Rows.Count + 1, "", DBNull.Value, DBNull.Value, 0m);
        RecalcularTotal();
    }

    private void btnQuitar_Click(object sender, EventArgs e)
    {
        // CurrentRow is null when the grid is empty, and the click then does nothing.
        if (grid.CurrentRow?.DataBoundItem is DataRowView v)
        {
            _dt.Rows.Remove(v.Row);
            RecalcularTotal();
        }
    }

    private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Stops the grid from throwing on a value it cannot show or parse, such as text in the minutes
    /// column.
    /// </summary>
    private void grid_DataError(object? sender, DataGridViewDataErrorEventArgs e) => e.ThrowException = false;

    private void grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e) => RecalcularTotal();

    private void Cargar()
    {
        // Cleared first so that a repeated call does not duplicate rows.
        _dt.Rows.Clear();
        foreach (var o in RecetaOperacionesService.Obtener(_idReceta))
        {
            _dt.Rows.Add(o.Secuencia, o.Nombre, o.IdEtapa ?? 0, o.IdCentroTrabajo ?? 0, o.TiempoEstandarMin);
        }
        RecalcularTotal();
    }

    private void RecalcularTotal()
    {
        decimal total = 0m;
        foreach (DataRow r in _dt.Rows)
        {
            int idc = r["IdCentroTrabajo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdCentroTrabajo"]);
            decimal min = r["TiempoEstandarMin"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TiempoEstandarMin"]);
            // An id of 0 or an unknown id finds no center, so that row adds 0.
            decimal costo = _centros.FirstOrDefault(c => c.IdCentroTrabajo == idc)?.CostoHora ?? 0m;
            // For example, 15 minutes at a center costing 120 per hour adds 15/60 × 120 = 30.
            total += (min / 60m) * costo;
        }
        lblTotal.Text = $"Mano de obra estándar: {total:N4} por unidad";
    }

    private void Guardar()
    {
        if (!_cargada) return;
        // Commits the cell still being edited, so its value is included in the list.
        grid.EndEdit();
        try
        {
            var lista = new List<RecetaOperacionesService.Operacion>();
            // Numbers come from row order, not from the editable "#" column. Rows shown as 3 and 1
            // are saved as 1 and 2.
            int sec = 1;
            foreach (DataRow r in _dt.Rows)
            {
                int idc = r["IdCentroTrabajo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdCentroTrabajo"]);
                int ide = r["IdEtapa"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdEtapa"]);
                lista.Add(new RecetaOperacionesService.Operacion
                {
                    Secuencia = sec++,
                    Nombre = r["Nombre"]?.ToString() ?? "",
                    IdCentroTrabajo = idc > 0 ? idc : null,
                    TiempoEstandarMin = r["TiempoEstandarMin"] == DBNull.Value ? 0m : Convert.ToDecimal(r["TiempoEstandarMin"]),
                    IdEtapa = ide > 0 ? ide : null
                });
            }
            RecetaOperacionesService.Guardar(_idReceta, lista);
            XtraMessageBox.Show(this, "Ruta de operaciones guardada.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOperacionesReceta.Guardar", "No se pudo guardar la ruta de operaciones.", ex, $"IdReceta={_idReceta}");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the docked panels and labels, so they take their top and bottom
    /// space first and the grid fills what is left. Save starts disabled until Load enables it.
    /// </summary>
    private void InitializeComponent()
    {
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        flpAcciones = new FlowLayoutPanel();
        btnAgregar = new SimpleButton();
        btnQuitar = new SimpleButton();
        grid = new DataGridView();
        colSecuencia = new DataGridViewTextBoxColumn();
        colNombre = new DataGridViewTextBoxColumn();
        colEtapa = new DataGridViewComboBoxColumn();
        colCentro = new DataGridViewComboBoxColumn();
        colTiempo = new DataGridViewTextBoxColumn();
        lblTotal = new DevExpress.XtraEditors.LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        flpAcciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // lblAyuda
        // 
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = DockStyle.Top;
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new Padding(8, 8, 8, 2);
        lblAyuda.TabIndex = 0;
        lblAyuda.Text = "Defina las operaciones del proceso. El tiempo estándar se captura en minutos por unidad producida.";
        // 
        // flpAcciones
        // 
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnAgregar);
        flpAcciones.Controls.Add(btnQuitar);
        flpAcciones.Dock = DockStyle.Top;
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new Padding(6, 2, 6, 2);
        flpAcciones.TabIndex = 1;
        // 
        // btnAgregar
        // 
        btnAgregar.Name = "btnAgregar";
        btnAgregar.Size = new Size(150, 28);
        btnAgregar.TabIndex = 0;
        btnAgregar.Text = "Agregar operación";
        btnAgregar.Click += btnAgregar_Click;
        // 
        // btnQuitar
        // 
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new Size(90, 28);
        btnQuitar.TabIndex = 1;
        btnQuitar.Text = "Quitar";
        btnQuitar.Click += btnQuitar_Click;
        // 
        // grid
        // 
        grid.AllowUserToAddRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.AddRange(new DataGridViewColumn[] { colSecuencia, colNombre, colEtapa, colCentro, colTiempo });
        grid.Dock = DockStyle.Fill;
        grid.Name = "grid";
        grid.RowHeadersVisible = false;
        grid.TabIndex = 2;
        grid.CellEndEdit += grid_CellEndEdit;
        grid.DataError += grid_DataError;
        // 
        // colSecuencia
        // 
        colSecuencia.DataPropertyName = "Secuencia";
        colSecuencia.FillWeight = 8F;
        colSecuencia.HeaderText = "#";
        colSecuencia.Name = "colSecuencia";
        // 
        // colNombre
        // 
        colNombre.DataPropertyName = "Nombre";
        colNombre.FillWeight = 32F;
        colNombre.HeaderText = "Operación";
        colNombre.Name = "colNombre";
        // 
        // colEtapa
        // 
        colEtapa.DataPropertyName = "IdEtapa";
        colEtapa.DisplayMember = "Texto";
        colEtapa.FillWeight = 22F;
        colEtapa.FlatStyle = FlatStyle.Flat;
        colEtapa.HeaderText = "Etapa (tracker)";
        colEtapa.Name = "colEtapa";
        colEtapa.ValueMember = "Id";
        // 
        // colCentro
        // 
        colCentro.DataPropertyName = "IdCentroTrabajo";
        colCentro.DisplayMember = "Texto";
        colCentro.FillWeight = 26F;
        colCentro.FlatStyle = FlatStyle.Flat;
        colCentro.HeaderText = "Centro de trabajo";
        colCentro.Name = "colCentro";
        colCentro.ValueMember = "Id";
        // 
        // colTiempo
        // 
        colTiempo.DataPropertyName = "TiempoEstandarMin";
        colTiempo.FillWeight = 14F;
        colTiempo.HeaderText = "Tiempo (min/u)";
        colTiempo.Name = "colTiempo";
        // 
        // lblTotal
        // 
        lblTotal.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTotal.Appearance.Options.UseFont = true;
        lblTotal.Appearance.Options.UseTextOptions = true;
        lblTotal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblTotal.Dock = DockStyle.Bottom;
        lblTotal.Name = "lblTotal";
        lblTotal.Padding = new Padding(8, 4, 8, 4);
        lblTotal.TabIndex = 3;
        lblTotal.Text = "Mano de obra estándar: —";
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(6, 2, 6, 6);
        flpBotones.TabIndex = 4;
        // 
        // btnCerrar
        // 
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(90, 30);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        // 
        // btnGuardar
        // 
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(130, 30);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar ruta";
        btnGuardar.Click += btnGuardar_Click;
        // 
        // FrmOperacionesReceta
        // 
        CancelButton = btnCerrar;
        ClientSize = new Size(720, 460);
        Controls.Add(grid);
        Controls.Add(flpAcciones);
        Controls.Add(lblAyuda);
        Controls.Add(lblTotal);
        Controls.Add(flpBotones);
        MinimizeBox = false;
        Name = "FrmOperacionesReceta";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmOperacionesReceta_Load;
        flpAcciones.ResumeLayout(false);
        flpAcciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

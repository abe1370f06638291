/*
 * Lets an operator record how much of each input a production order really consumed. On load the
 * grid is filled from ProduccionOrdenService; if that read fails, saving is disabled, the error is
 * shown and the form closes itself. Saving first commits the cell being edited, then maps each
 * row's article id to its entered quantity (null when blank) and sends the whole map to the
 * service in one call. The form closes only when that call succeeds. The _insumosLeidos flag, set
 * only by a successful load, gates saving.
 */
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Produccion;

public sealed class FrmConsumoRealOrden : XtraForm
{
    private const string Titulo = "Consumo real de insumos";

    private readonly int _idOrden;
    private readonly string? _folio;
    /// <summary>
    /// True only after Cargar has bound the input table; Guardar returns at once while it is false.
    /// </summary>
    private bool _insumosLeidos;

    public FrmConsumoRealOrden(int idOrden, string? folio)
    {
        InitializeComponent();
        _idOrden = idOrden;
        // A null folio becomes an empty string, so the title and the error details never show a
        // null.
        _folio = folio ?? "";
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Text = "Consumo real de insumos — orden " + _folio;
        TemaTouch.AccionPrincipal(_btnGuardar);
    }

    private void FrmConsumoRealOrden_Load(object sender, EventArgs e) => Cargar();

    private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();

    private void BtnCerrar_Click(object sender, EventArgs e) => Close();

    private void Grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
    {
        // El Id de artículo no es para el operador, solo se usa para identificar
        // el insumo al guardar.
        if (_grid.Columns["IdArticulo"] is not null) _grid.Columns["IdArticulo"]!.Visible = false;

        // With these columns locked and IdArticulo hidden, Real is the quantity the operator is
        // meant to edit.
        foreach (var col in new[] { "Clave", "Nombre", "Planeada" })
        {
            if (_grid.Columns[col] is not null) _grid.Columns[col]!.ReadOnly = true;
        }
        if (_grid.Columns["Planeada"] is not null) _grid.Columns["Planeada"]!.HeaderText = "Planeada";
        if (_grid.Columns["Real"] is not null) _grid.Columns["Real"]!.HeaderText = "Real consumida";
    }

    // Una cantidad que no se lee como número no debe hundir la captura: se avisa y
    // la celda queda como estaba.
    private void Grid_DataError(object sender, DataGridViewDataErrorEventArgs e)
    {
        // Turning off the exception stops a bad entry from escaping the grid as an unhandled
        // error.
        e.ThrowException = false;
        e.Cancel = true;
        XtraMessageBox.Show(this,
            "La cantidad capturada no es un número válido. Escríbala con número (por ejemplo 2.5), o deje la celda vacía para usar el consumo proporcional.",
            Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs from the Load handler, so on failure Close is queued with BeginInvoke and takes effect
    /// after Load returns.
    /// </summary>
    private void Cargar()
    {
        try
        {
            var dt = ProduccionOrdenService.ObtenerInsumosParaConsumo(_idOrden);
            _grid.DataSource = dt;
            _insumosLeidos = true;
        }
        catch (Exception ex)
        {
            // Se deshabilita Guardar: sin la lista no hay con qué capturar, y dejarlo
            // activo invitaría a guardar una pantalla vacía.
            _insumosLeidos = false;
            _grid.DataSource = null;
            _btnGuardar.Enabled = false;
            ErroresUi.Mostrar(this, "FrmConsumoRealOrden.Cargar",
                "No se pudieron consultar los insumos de la orden. No se guardó nada.", ex,
                $"IdOrden={_idOrden} Folio={_folio}");
            // Se cierra tras mostrar el error, para no dejar la pantalla sin datos.
            BeginInvoke(new Action(Close));
        }
    }

    private void Guardar()
    {
        // La lista no se pudo leer: no hay insumos que guardar.
        if (!_insumosLeidos) return;

        // Confirma la celda en edición antes de tomar los valores.
        if (!_grid.EndEdit()) return;

        // Keyed by article id, so if two rows share an id, the later row's value replaces the
        // earlier one.
        var reales = new Dictionary<int, decimal?>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var vId = row.Cells["IdArticulo"].Value;
            if (vId is null || vId == DBNull.Value) continue;
            int idArticulo = Convert.ToInt32(vId);

            var vReal = row.Cells["Real"].Value;
            // A cell holding 2.5 yields 2.5m; an empty or DBNull cell yields null, which the label
            // says means proportional consumption.
            decimal? real = vReal is null || vReal == DBNull.Value ? null : Convert.ToDecimal(vReal);
            reales[idArticulo] = real;
        }

        try
        {
            // On failure the method returns before the success message, leaving the form open so
            // the operator can retry.
            ProduccionOrdenService.GuardarConsumoReal(_idOrden, reales);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmConsumoRealOrden.Guardar",
                "No se pudo guardar el consumo real. No se guardó ninguna cantidad.", ex,
                $"IdOrden={_idOrden} Folio={_folio}");
            return;
        }

        XtraMessageBox.Show(this, "Consumo real guardado. Se usará al aplicar la orden.", Titulo,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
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
    /// Docks the label at the top, the button panel at the bottom and the grid in between;
    /// right-to-left flow puts Cerrar rightmost and Guardar to its left.
    /// </summary>
    private void InitializeComponent()
    {
        _lblInstruccion = new LabelControl();
        _grid = new DataGridView();
        _flpBotones = new FlowLayoutPanel();
        _btnCerrar = new SimpleButton();
        _btnGuardar = new SimpleButton();

        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        _flpBotones.SuspendLayout();
        SuspendLayout();

        _lblInstruccion.Appearance.Options.UseTextOptions = true;
        _lblInstruccion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblInstruccion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblInstruccion.Dock = DockStyle.Top;
        _lblInstruccion.Name = "_lblInstruccion";
        _lblInstruccion.Padding = new Padding(2, 0, 2, 6);
        _lblInstruccion.Size = new Size(596, 36);
        _lblInstruccion.TabIndex = 0;
        _lblInstruccion.Text = "Capture la cantidad que realmente se consumió de cada insumo. " +
            "Si la deja vacía, al aplicar la orden se usa el consumo proporcional a lo producido.";

        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Dock = DockStyle.Fill;
        _grid.Name = "_grid";
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.Size = new Size(596, 330);
        _grid.TabIndex = 1;
        _grid.DataBindingComplete += Grid_DataBindingComplete;
        _grid.DataError += Grid_DataError;

        _flpBotones.AutoSize = true;
        _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _flpBotones.Controls.Add(_btnCerrar);
        _flpBotones.Controls.Add(_btnGuardar);
        _flpBotones.Dock = DockStyle.Bottom;
        _flpBotones.FlowDirection = FlowDirection.RightToLeft;
        _flpBotones.Name = "_flpBotones";
        _flpBotones.Padding = new Padding(0, 6, 0, 0);
        _flpBotones.TabIndex = 2;

        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new Size(100, 30);
        _btnCerrar.TabIndex = 1;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;

        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new Size(170, 30);
        _btnGuardar.TabIndex = 0;
        _btnGuardar.Text = "Guardar consumo real";
        _btnGuardar.Click += BtnGuardar_Click;

        ClientSize = new Size(620, 440);
        Controls.Add(_grid);
        Controls.Add(_lblInstruccion);
        Controls.Add(_flpBotones);
        Name = "FrmConsumoRealOrden";
        Padding = new Padding(12, 10, 12, 10);
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmConsumoRealOrden_Load;

        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        _flpBotones.ResumeLayout(false);
        _flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private IContainer? components;
    private LabelControl _lblInstruccion;
    private DataGridView _grid;
    private FlowLayoutPanel _flpBotones;
    private SimpleButton _btnCerrar;
    private SimpleButton _btnGuardar;
}

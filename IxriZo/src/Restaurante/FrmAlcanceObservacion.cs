/*
 * Edits the rules that limit where a quick observation phrase is offered or, in obligatory mode,
 * where a global rule forces an observation when an item is added. On load it fills the reference
 * lookup for the chosen scope and then the grid of existing rules. Adding or removing a rule
 * writes to the database and then reloads the grid. Each database step opens its own connection
 * through Abrir and shows any exception as a warning instead of letting it escape. One set of
 * queries serves both modes by switching table, key column and labels on _modoObligatoria.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

/// <summary>
/// Alcance de una <b>frase rápida</b> de observación. Sin ligas, la frase se ofrece en todo el
/// menú; mientras tenga al menos una, se acota a lo ligado. Las ligas DIRECTAS a un
/// artículo sobreviven a una exclusión de su grupo.
/// </summary>
public sealed class FrmAlcanceObservacion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Phrase whose links are read and written; ParaObligatorias passes 0 and the obligatory
    /// queries never use it, because those rules are global.
    /// </summary>
    private readonly int _idObservacion;
    /// <summary>
    /// Chooses the table, key column, labels and checkbox caption for the whole form.
    /// </summary>
    private readonly bool _modoObligatoria;

    private System.ComponentModel.IContainer? components;
    private LabelControl lblExplica = null!;
    private FlowLayoutPanel flpAlta = null!;
    private ComboBoxEdit _cmbAmbito = null!;
    private LookUpEdit _lkpReferencia = null!;
    private CheckEdit _chkExcluir = null!;
    private SimpleButton btnAgregar = null!;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private GridView _view = null!;
    private FlowLayoutPanel flpPie = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnQuitar = null!;

    /// <summary>Alcance de la frase elegida (frases rápidas del POS).</summary>
    public FrmAlcanceObservacion(int idObservacion, string textoFrase, bool modoObligatoria = false)
    {
        InitializeComponent();
        _idObservacion = idObservacion;
        _modoObligatoria = modoObligatoria;
        Text = modoObligatoria ? "Dónde es OBLIGATORIA la observación"
                               : "Alcance — «" + textoFrase + "»";
        lblExplica.Text = modoObligatoria
            ? "Sin reglas, NINGÚN artículo exige observación (como siempre). Una regla a una " +
              "categoría/familia/subfamilia o artículo OBLIGA a capturar una observación al " +
              "agregarlo — frase rápida o texto libre, pero algo. «Excluir» perdona a ese ámbito " +
              "dentro de un grupo obligado (la regla directa a un artículo sobrevive a una " +
              "exclusión de su grupo)."
            : "Sin ligas, la frase se ofrece en TODO el menú. Ligarla a una categoría/familia/subfamilia " +
              "o artículo la ACOTA ahí; marcar «Excluir» la quita de ese ámbito (la liga directa a un " +
              "artículo sobrevive a una exclusión de su grupo).";
        // Only the caption changes; in both modes the box is stored in the same Excluir column.
        _chkExcluir.Text = modoObligatoria ? "Perdonar" : "Excluir";
        ConfigurarUi();
    }

    /// <summary>Modo artículos obligatorios (reglas en <c>ObservacionesObligatorias</c>).</summary>
    public static FrmAlcanceObservacion ParaObligatorias() => new(0, "", modoObligatoria: true);

    private void ConfigurarUi()
    {
        Diseno.Boton(btnAgregar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnQuitar, EstiloBoton.Destructivo);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
        Diseno.Rotulo(lblExplica, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
    }

    /// <summary>
    /// Fills the lookup for the default scope first, then the grid of rules already saved.
    /// </summary>
    private void FrmAlcanceObservacion_Load(object? sender, EventArgs e)
    {
        CargarReferencias();
        CargarLigas();
    }

    /// <summary>
    /// Reloading also clears the chosen reference, so an id taken from one table is never saved
    /// under a different scope.
    /// </summary>
    private void _cmbAmbito_SelectedIndexChanged(object? sender, EventArgs e) => CargarReferencias();

    private void btnAgregar_Click(object? sender, EventArgs e) => AgregarLiga();

    private void btnQuitar_Click(object? sender, EventArgs e) => QuitarLiga();

    /// <summary>1=Categoría, 2=Familia, 3=Subfamilia, 4=Artículo.</summary>
    private byte AmbitoElegido() => (byte)(_cmbAmbito.SelectedIndex + 1);

    /// <summary>Llena el selector de referencia según el ámbito elegido.</summary>
    private void CargarReferencias()
    {
        try
        {
            using SqlConnection cn = Abrir();
            // The combo index maps 0..3 to scopes 1..4; scope 4 and any other value fall to the
            // article query, which joins key and name with a dash. Rows whose Activo is null count
            // as active.
            string sql = AmbitoElegido() switch
            {
                1 => "SELECT IdCategoria AS Id, Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre",
                2 => "SELECT IdFamilia AS Id, Nombre FROM dbo.Familias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre",
                3 => "SELECT IdSubFamilia AS Id, Nombre FROM dbo.SubFamilias WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre",
                _ => "SELECT IdArticulo AS Id, ISNULL(Clave,'') + N' — ' + ISNULL(Nombre,'') AS Nombre " +
                     "FROM dbo.Articulos WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre",
            };
            var dt = new DataTable();
            new SqlDataAdapter(sql, cn).Fill(dt);
            _lkpReferencia.Properties.DataSource = dt;
            _lkpReferencia.Properties.ValueMember = "Id";
            _lkpReferencia.Properties.DisplayMember = "Nombre";
            // Clearing the value makes AgregarLiga refuse to save until the user picks a row from
            // the new list.
            _lkpReferencia.EditValue = null;
        }
        catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Recarga la tabla de la frase o, en modo obligatorias, la de las reglas globales.</summary>
    private void CargarLigas()
    {
        try
        {
            using SqlConnection cn = Abrir();
            string tabla = _modoObligatoria ? "ObservacionesObligatorias" : "ObservacionesRapidasAlcance";
            string colLlave = _modoObligatoria ? "IdRegla" : "IdAlcance";
            // Phrase mode filters by phrase; obligatory mode has no WHERE and shows every global
            // rule.
            string where = _modoObligatoria ? "" : "WHERE al.IdObservacion = @obs";
            // Text constants pasted into the SQL, not user input, so they are written as N''
            // literals.
            string efExcluir = _modoObligatoria ? "N'PERDONAR'" : "N'EXCLUIR'";
            string efOfrecer = _modoObligatoria ? "N'Obligar'" : "N'Ofrecer'";
            var dt = new DataTable();
            // Each rule's name is resolved per scope with a correlated subquery, so a reference
            // that no longer exists shows an empty name. The key is aliased IdAlcance in both
            // modes so the grid and QuitarLiga read one column name. Ordering by Excluir lists
            // inclusion rules before exclusions, then by scope.
            using var da = new SqlDataAdapter($@"
                    SELECT al.{colLlave} AS IdAlcance,
                           CASE al.Ambito WHEN 1 THEN N'Categoría' WHEN 2 THEN N'Familia'
                                          WHEN 3 THEN N'Subfamilia' ELSE N'Artículo' END AS Ambito,
                           CASE al.Ambito
                                WHEN 1 THEN (SELECT c.Nombre FROM dbo.Categorias c WHERE c.IdCategoria = al.IdReferencia)
                                WHEN 2 THEN (SELECT f.Nombre FROM dbo.Familias f WHERE f.IdFamilia = al.IdReferencia)
                                WHEN 3 THEN (SELECT s.Nombre FROM dbo.SubFamilias s WHERE s.IdSubFamilia = al.IdReferencia)
                                ELSE (SELECT a.Nombre FROM dbo.Articulos a WHERE a.IdArticulo = al.IdReferencia)
                           END AS Referencia,
                           CASE WHEN al.Excluir = 1 THEN {efExcluir} ELSE {efOfrecer} END AS Efecto
                    FROM dbo.{tabla} al
                    {where}
                    ORDER BY al.Excluir, al.Ambito", cn);
            // The parameter is added only when the WHERE clause uses it.
            if (!_modoObligatoria)
                da.SelectCommand.Parameters.AddWithValue("@obs", _idObservacion);
            da.Fill(dt);
            _grid.DataSource = dt;
            // The key stays in the row for QuitarLiga but is hidden from the user.
            if (_view.Columns["IdAlcance"] != null) _view.Columns["IdAlcance"].Visible = false;
            _view.BestFitColumns();
        }
        catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void AgregarLiga()
    {
        // With nothing chosen EditValue is null, the pattern fails and the user is asked to pick a
        // reference.
        if (_lkpReferencia.EditValue is not int idRef || idRef <= 0)
        {
            XtraMessageBox.Show("Elija a qué se liga la frase.", "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using SqlConnection cn = Abrir();
            // NOT EXISTS keeps one row per scope and reference (per phrase in phrase mode).
            // Excluir is not part of the check, so adding the same reference with the box flipped
            // does not change the stored rule; the old rule must be removed first.
            using var cmd = _modoObligatoria
                ? new SqlCommand(@"
                    INSERT INTO dbo.ObservacionesObligatorias (Ambito, IdReferencia, Excluir)
                    SELECT @a, @r, @e
                    WHERE NOT EXISTS (SELECT 1 FROM dbo.ObservacionesObligatorias
                                      WHERE Ambito = @a AND IdReferencia = @r)", cn)
                : new SqlCommand(@"
                    INSERT INTO dbo.ObservacionesRapidasAlcance (IdObservacion, Ambito, IdReferencia, Excluir)
                    SELECT @o, @a, @r, @e
                    WHERE NOT EXISTS (SELECT 1 FROM dbo.ObservacionesRapidasAlcance
                                      WHERE IdObservacion = @o AND Ambito = @a AND IdReferencia = @r)", cn);
            if (!_modoObligatoria) cmd.Parameters.AddWithValue("@o", _idObservacion);
            cmd.Parameters.AddWithValue("@a", AmbitoElegido());
            cmd.Parameters.AddWithValue("@r", idRef);
            cmd.Parameters.AddWithValue("@e", _chkExcluir.Checked);
            // Zero affected rows means the guard found an existing rule, so nothing was inserted.
            if (cmd.ExecuteNonQuery() == 0)
                XtraMessageBox.Show(_modoObligatoria ? "Ese ámbito ya tiene regla." : "Esa liga ya existe para esta frase.",
                    "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The grid is reloaded even after a duplicate, so it shows what is in the table.
            CargarLigas();
        }
        catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void QuitarLiga()
    {
        // Null when the grid is empty or no row has focus; then nothing is deleted.
        DataRow? fila = _view.GetFocusedDataRow();
        if (fila == null) return;
        try
        {
            using SqlConnection cn = Abrir();
            using var cmd = new SqlCommand(_modoObligatoria
                ? "DELETE FROM dbo.ObservacionesObligatorias WHERE IdRegla = @id"
                : "DELETE FROM dbo.ObservacionesRapidasAlcance WHERE IdAlcance = @id", cn);
            // In obligatory mode this column holds IdRegla through the alias set in CargarLigas.
            cmd.Parameters.AddWithValue("@id", Convert.ToInt32(fila["IdAlcance"]));
            cmd.ExecuteNonQuery();
            CargarLigas();
        }
        catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Returns an already opened connection; callers own it and dispose it with using.
    /// </summary>
    private static SqlConnection Abrir()
    {
        var cn = new SqlConnection(ConexionRouter.CadenaActiva());
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Releases the designer container, then lets the form dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout by hand. Cerrar returns OK and is also the CancelButton, so Esc closes the
    /// form the same way. The grid is added to Controls first, so it is docked last and fills the
    /// space left by the explanation label and entry row at the top and the button row at the
    /// bottom.
    /// </summary>
    private void InitializeComponent()
    {
        lblExplica = new LabelControl();
        flpAlta = new FlowLayoutPanel();
        _cmbAmbito = new ComboBoxEdit();
        _lkpReferencia = new LookUpEdit();
        _chkExcluir = new CheckEdit();
        btnAgregar = new SimpleButton();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        flpPie = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnQuitar = new SimpleButton();
        flpAlta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cmbAmbito.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_lkpReferencia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkExcluir.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        // 
        // lblExplica
        // 
        lblExplica.Appearance.Options.UseTextOptions = true;
        lblExplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblExplica.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblExplica.Dock = DockStyle.Top;
        lblExplica.Location = new Point(0, 0);
        lblExplica.Name = "lblExplica";
        lblExplica.Padding = new Padding(10, 8, 10, 8);
        lblExplica.Size = new Size(680, 50);
        lblExplica.TabIndex = 0;
        // 
        // flpAlta
        // 
        flpAlta.AutoSize = true;
        flpAlta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAlta.Controls.Add(_cmbAmbito);
        flpAlta.Controls.Add(_lkpReferencia);
        flpAlta.Controls.Add(_chkExcluir);
        flpAlta.Controls.Add(btnAgregar);
        flpAlta.Dock = DockStyle.Top;
        flpAlta.Location = new Point(0, 50);
        flpAlta.Name = "flpAlta";
        flpAlta.Padding = new Padding(6, 4, 6, 4);
        flpAlta.Size = new Size(680, 56);
        flpAlta.TabIndex = 1;
        // 
        // _cmbAmbito
        // 
        _cmbAmbito.EditValue = "Categoría";
        _cmbAmbito.Margin = new Padding(4, 12, 4, 4);
        _cmbAmbito.Name = "_cmbAmbito";
        _cmbAmbito.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cmbAmbito.Properties.Items.AddRange(new object[] { "Categoría", "Familia", "Subfamilia", "Artículo" });
        _cmbAmbito.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        _cmbAmbito.Size = new Size(130, 26);
        _cmbAmbito.TabIndex = 0;
        _cmbAmbito.SelectedIndexChanged += _cmbAmbito_SelectedIndexChanged;
        // 
        // _lkpReferencia
        // 
        _lkpReferencia.Margin = new Padding(4, 12, 4, 4);
        _lkpReferencia.Name = "_lkpReferencia";
        _lkpReferencia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _lkpReferencia.Properties.NullText = "(elija…)";
        _lkpReferencia.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
        _lkpReferencia.Size = new Size(300, 26);
        _lkpReferencia.TabIndex = 1;
        // 
        // _chkExcluir
        // 
        _chkExcluir.Margin = new Padding(4, 12, 4, 4);
        _chkExcluir.Name = "_chkExcluir";
        _chkExcluir.Properties.Caption = "Excluir";
        _chkExcluir.Size = new Size(96, 26);
        _chkExcluir.TabIndex = 2;
        // 
        // btnAgregar
        // 
        btnAgregar.Margin = new Padding(4);
        btnAgregar.Name = "btnAgregar";
        btnAgregar.Size = new Size(130, 44);
        btnAgregar.TabIndex = 3;
        btnAgregar.Text = "＋ Agregar";
        btnAgregar.Click += btnAgregar_Click;
        // 
        // _grid
        // 
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(0, 106);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(680, 294);
        _grid.TabIndex = 2;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        // 
        // _view
        // 
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        // 
        // flpPie
        // 
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnQuitar);
        flpPie.Dock = DockStyle.Bottom;
        flpPie.FlowDirection = FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new Padding(6, 4, 6, 6);
        flpPie.Size = new Size(680, 60);
        flpPie.TabIndex = 3;
        // 
        // btnCerrar
        // 
        btnCerrar.DialogResult = DialogResult.OK;
        btnCerrar.Margin = new Padding(4);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 44);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        // 
        // btnQuitar
        // 
        btnQuitar.Margin = new Padding(4);
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new Size(220, 44);
        btnQuitar.TabIndex = 0;
        btnQuitar.Text = "Quitar la liga seleccionada";
        btnQuitar.Click += btnQuitar_Click;
        // 
        // FrmAlcanceObservacion
        // 
        CancelButton = btnCerrar;
        ClientSize = new Size(680, 460);
        Controls.Add(_grid);
        Controls.Add(flpAlta);
        Controls.Add(lblExplica);
        Controls.Add(flpPie);
        MinimumSize = new Size(480, 320);
        Name = "FrmAlcanceObservacion";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Alcance";
        Load += FrmAlcanceObservacion_Load;
        flpAlta.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_cmbAmbito.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_lkpReferencia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkExcluir.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

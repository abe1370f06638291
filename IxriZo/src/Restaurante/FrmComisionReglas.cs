/*
 * Shows every commission rule in a read-only grid and lets the user add, edit, toggle or delete
 * rules. Load and Refresh both call Cargar, which rereads the whole table with names joined in and
 * rebinds the grid; each change that succeeds calls it again, so the grid follows the database.
 * New and edited rules go through the modal FrmComisionReglaEdicion dialog. Actions on an existing
 * rule take the Id of the focused row. A rule can only be deleted if no accrued commission points
 * to it; otherwise the user is offered deactivation instead.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de tarifas de comisión. Gana la regla de ámbito más específico
/// (artículo → categoría → familia → todos).
/// </summary>
public sealed class FrmComisionReglas : XtraForm
{
    private System.ComponentModel.IContainer components;
    private FlowLayoutPanel flpBarra;
    private SimpleButton btnNueva;
    private SimpleButton btnEditar;
    private SimpleButton btnActivar;
    private SimpleButton btnEliminar;
    private SimpleButton btnRefresh;
    private LabelControl _lblAyuda;
    private GridControl _grid;
    private GridView _view;

    public FrmComisionReglas()
    {
        InitializeComponent();
        // This must run after InitializeComponent, because it styles buttons and a label that only
        // exist once that method has created them.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Boton(btnNueva,     EstiloBoton.Relleno,     Diseno.Paleta.Verde);
        Diseno.Boton(btnEditar,    EstiloBoton.Tinte,       Diseno.Paleta.Azul);
        Diseno.Boton(btnActivar,   EstiloBoton.Tinte,       Diseno.Paleta.Naranja);
        Diseno.Boton(btnEliminar,  EstiloBoton.Destructivo);
        Diseno.Boton(btnRefresh,   EstiloBoton.Neutro);

        Diseno.Rotulo(_lblAyuda, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
    }

    private void FrmComisionReglas_Load(object sender, EventArgs e) => Cargar();

    /// <summary>
    /// New passes null to the dialog. Edit and double-click pass the focused Id, which is 0 when no
    /// row is focused.
    /// </summary>
    private void btnNueva_Click(object sender, EventArgs e)   => Editar(null);
    private void btnEditar_Click(object sender, EventArgs e)  => Editar(IdEnfocado());
    private void btnActivar_Click(object sender, EventArgs e) => AlternarActivo();
    private void btnEliminar_Click(object sender, EventArgs e) => Eliminar();
    private void btnRefresh_Click(object sender, EventArgs e) => Cargar();
    private void _view_DoubleClick(object sender, EventArgs e) => Editar(IdEnfocado());

    private void Cargar()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Cargar");
            // Ambito codes map 4 to article, 3 to category, 2 to family and anything else to
            // global. AplicaA shows a name only for codes 4 and 3, and falls back to the raw
            // IdReferencia text when no matching row joins, so a missing article 57 shows "57".
            // Each join is limited to its own Ambito, so an id is never looked up in the wrong
            // table. Sorting by Ambito DESC lists the most specific rules first, then by Orden,
            // and then by id to break ties.
            using var cmd = new SqlCommand(@"
                    SELECT r.IdReglaComision                      AS Id,
                           r.Nombre,
                           CASE r.Ambito WHEN 4 THEN 'Artículo' WHEN 3 THEN 'Categoría'
                                         WHEN 2 THEN 'Familia'  ELSE 'Global' END AS Ambito,
                           CASE r.Ambito
                                WHEN 4 THEN ISNULL(a.Nombre, CAST(r.IdReferencia AS NVARCHAR(20)))
                                WHEN 3 THEN ISNULL(c.Nombre, CAST(r.IdReferencia AS NVARCHAR(20)))
                                ELSE '' END                       AS AplicaA,
                           CASE r.BaseCalculo WHEN 2 THEN '% de la utilidad'
                                              WHEN 3 THEN 'Monto por unidad'
                                              ELSE '% del importe' END AS Base,
                           r.Valor,
                           ISNULL(m.Nombre, '(todos)')            AS Mesero,
                           r.Desde, r.Hasta,
                           CASE WHEN r.Activo = 1 THEN 'Sí' ELSE 'No' END AS Activa
                    FROM   dbo.ComisionReglas r
                    LEFT   JOIN dbo.Articulos  a ON a.IdArticulo  = r.IdReferencia AND r.Ambito = 4
                    LEFT   JOIN dbo.Categorias c ON c.IdCategoria = r.IdReferencia AND r.Ambito = 3
                    LEFT   JOIN dbo.Meseros    m ON m.IdMesero    = r.IdMesero
                    ORDER  BY r.Ambito DESC, r.Orden, r.IdReglaComision", cn);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            _grid.DataSource = dt;

            // Formatting runs after binding, because the columns come from the newly bound table.
            GridViewHelper.AplicarFormatoPorNaturaleza(_view);
            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comisiones",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private int IdEnfocado()
    {
        var v = _view.GetFocusedRowCellValue("Id");
        // Both null and DBNull become 0, and callers treat 0 as meaning no rule is selected.
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    private void Editar(int? id)
    {
        using var dlg = new FrmComisionReglaEdicion(id);
        // The grid reloads only when the dialog returns OK, so a cancelled edit causes no database
        // read.
        if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            Cargar();
    }

    private void AlternarActivo()
    {
        int id = IdEnfocado();
        if (id <= 0) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("AlternarActivo");
            // The flip happens in a single statement on the row's current value. A 1 becomes 0,
            // while a 0 or NULL becomes 1.
            using var cmd = new SqlCommand(
                "UPDATE dbo.ComisionReglas SET Activo = CASE WHEN Activo = 1 THEN 0 ELSE 1 END WHERE IdReglaComision = @id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            Cargar();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comisiones",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Eliminar()
    {
        int id = IdEnfocado();
        if (id <= 0) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Eliminar");

            using var chk = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.ComisionesDevengadas WHERE IdReglaAplicada = @id", cn);
            chk.Parameters.AddWithValue("@id", id);
            // This counts accrued commissions that name this rule; ?? 0 covers a null scalar.
            int usos = Convert.ToInt32(chk.ExecuteScalar() ?? 0);

            // For example, 3 recorded uses lead here, and the rule can then only be deactivated,
            // never deleted.
            if (usos > 0)
            {
                var r = XtraMessageBox.Show(
                    $"Esta tarifa ya pagó {usos} comisión(es) y no se puede borrar: el reporte de esos " +
                    "pagos dejaría de poder explicar con qué se calcularon.\n\n¿Desactivarla?",
                    "No se puede eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // The rule's Activo value is forced to 0, so an already inactive rule stays
                // inactive.
                if (r == System.Windows.Forms.DialogResult.Yes)
                {
                    using var off = new SqlCommand(
                        "UPDATE dbo.ComisionReglas SET Activo = 0 WHERE IdReglaComision = @id", cn);
                    off.Parameters.AddWithValue("@id", id);
                    off.ExecuteNonQuery();
                    Cargar();
                }
                // The method returns whether or not the user chose to deactivate, so a rule that
                // has been used never reaches the DELETE below.
                return;
            }

            // Only rules with zero recorded uses get this far, and they still need an explicit
            // Yes.
            if (XtraMessageBox.Show("¿Eliminar la tarifa? Nunca se ha usado.", "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;

            using var del = new SqlCommand("DELETE dbo.ComisionReglas WHERE IdReglaComision = @id", cn);
            del.Parameters.AddWithValue("@id", id);
            del.ExecuteNonQuery();
            Cargar();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comisiones",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only components held in the components container are released here; the controls are
    /// released by base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the label and the toolbar. Docking fills controls in reverse order
    /// of addition, so the top toolbar and bottom label claim their space first and the Fill grid
    /// takes what remains.
    /// </summary>
    private void InitializeComponent()
    {
        flpBarra = new FlowLayoutPanel();
        btnNueva = new SimpleButton();
        btnEditar = new SimpleButton();
        btnActivar = new SimpleButton();
        btnEliminar = new SimpleButton();
        btnRefresh = new SimpleButton();
        _lblAyuda = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        //
        // flpBarra
        //
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(btnNueva);
        flpBarra.Controls.Add(btnEditar);
        flpBarra.Controls.Add(btnActivar);
        flpBarra.Controls.Add(btnEliminar);
        flpBarra.Controls.Add(btnRefresh);
        flpBarra.Dock = DockStyle.Top;
        flpBarra.Location = new Point(0, 0);
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new Padding(6, 6, 6, 2);
        flpBarra.Size = new Size(1020, 58);
        flpBarra.TabIndex = 0;
        //
        // btnNueva
        //
        btnNueva.Margin = new Padding(4);
        btnNueva.Name = "btnNueva";
        btnNueva.Size = new Size(110, 44);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "Nueva";
        btnNueva.Click += btnNueva_Click;
        //
        // btnEditar
        //
        btnEditar.Margin = new Padding(4);
        btnEditar.Name = "btnEditar";
        btnEditar.Size = new Size(110, 44);
        btnEditar.TabIndex = 1;
        btnEditar.Text = "Editar";
        btnEditar.Click += btnEditar_Click;
        //
        // btnActivar
        //
        btnActivar.Margin = new Padding(4);
        btnActivar.Name = "btnActivar";
        btnActivar.Size = new Size(170, 44);
        btnActivar.TabIndex = 2;
        btnActivar.Text = "Activar / desactivar";
        btnActivar.Click += btnActivar_Click;
        //
        // btnEliminar
        //
        btnEliminar.Margin = new Padding(4);
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new Size(110, 44);
        btnEliminar.TabIndex = 3;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Click += btnEliminar_Click;
        //
        // btnRefresh
        //
        btnRefresh.Margin = new Padding(4);
        btnRefresh.Name = "btnRefresh";
        btnRefresh.Size = new Size(120, 44);
        btnRefresh.TabIndex = 4;
        btnRefresh.Text = "Actualizar";
        btnRefresh.Click += btnRefresh_Click;
        //
        // _lblAyuda
        //
        _lblAyuda.Appearance.Options.UseTextOptions = true;
        _lblAyuda.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblAyuda.AutoSizeMode = LabelAutoSizeMode.None;
        _lblAyuda.Dock = DockStyle.Bottom;
        _lblAyuda.Name = "_lblAyuda";
        _lblAyuda.Padding = new Padding(8, 4, 8, 4);
        _lblAyuda.Size = new Size(1020, 48);
        _lblAyuda.TabIndex = 2;
        _lblAyuda.Text = "Gana la regla MÁS ESPECÍFICA (artículo → categoría → familia → global) y las reglas NO se suman.\nSe comisiona sobre lo que el cliente PAGÓ, no sobre el precio de lista; las cortesías no comisionan.";
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(0, 58);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(1020, 502);
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsSelection.MultiSelect = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.DoubleClick += _view_DoubleClick;
        //
        // FrmComisionReglas
        //
        ClientSize = new Size(1020, 560);
        Controls.Add(_grid);
        Controls.Add(_lblAyuda);
        Controls.Add(flpBarra);
        MinimumSize = new Size(480, 320);
        Name = "FrmComisionReglas";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Restaurante — Tarifas de comisión";
        Load += FrmComisionReglas_Load;
        flpBarra.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Edits the catalog of reasons for missing items in a grid bound to a DataTable that holds active
 * and inactive reasons. Load calls Cargar, which sets _catalogoLeido; that flag controls Nuevo and
 * Guardar, while Activar and Eliminar also need a focused data row. Guardar writes every named,
 * non-deleted row in a single transaction and then reloads. Eliminar works straight against the
 * database through FaltantesCatalogoSql: a reason already used by missing items is deactivated, an
 * unused one is deleted, and both paths reload the table.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Faltantes
{
    /// <summary>
    /// Catálogo de motivos de faltante.
    ///
    /// Se borra UNO QUE NO SE HA USADO. Si ya está en algún faltante, no se
    /// borra: dejaría huecos y el reporte del periodo cambiaría solo un día
    /// después de cerrarlo. En su lugar se desactiva: deja de ofrecerse al
    /// capturar y el histórico se conserva. Misma regla con el estatus.
    /// </summary>
    public class FrmFaltantesMotivo : XtraForm
    {
        /// <summary>
        /// Used as the form caption and as the title of the read-failure warning.
        /// </summary>
        private const string Titulo = "Motivos de faltante";

        /// <summary>
        /// Replaced on each successful Cargar and bound to the grid, so rows added or edited here
        /// are the ones Guardar writes.
        /// </summary>
        private DataTable _dt = new DataTable();

        // Lectura bien hecha antes de habilitar. Si FaltantesService.ObtenerMotivos
        // falla y se dejara avanzar, _dt quedaría vacío, la grilla se pintaría
        // sin renglones y Guardar no haría nada: el catálogo se ve vacío igual
        // que si nunca se hubiera capturado uno.
        private bool _catalogoLeido;

        private IContainer? components = null;
        private FlowLayoutPanel flpBarra;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnActivar;
        private SimpleButton btnEliminar;
        private LabelControl lblAyuda;
        private GridControl grid;
        private GridView view;
        private GridColumn colNombre;
        private RepositoryItemTextEdit rteNombre;
        private GridColumn colOrden;
        private GridColumn colActivo;

        public FrmFaltantesMotivo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            TemaTouch.AccionPeligrosa(btnEliminar);
            HabilitarAcciones();
        }

        private void FrmFaltantesMotivo_Load(object sender, EventArgs e) => Cargar();

        private void BtnNuevo_Click(object sender, EventArgs e)     => Agregar();
        private void BtnGuardar_Click(object sender, EventArgs e)   => Guardar();
        private void BtnActivar_Click(object sender, EventArgs e)   => AlternarActivo();
        private void BtnEliminar_Click(object sender, EventArgs e)  => Eliminar();
        private void view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
            => HabilitarAcciones();

        private void HabilitarAcciones()
        {
            // A negative handle is not a data row, so Activar and Eliminar stay off until a real
            // row is focused and the catalog has been read.
            bool hayFoco = _catalogoLeido
                && view.FocusedRowHandle >= 0
                && view.GetDataRow(view.FocusedRowHandle) != null;

            btnNuevo.Enabled   = _catalogoLeido;
            btnGuardar.Enabled = _catalogoLeido;
            btnActivar.Enabled = hayFoco;
            btnEliminar.Enabled = hayFoco;
        }

        private void Cargar()
        {
            try
            {
                DataTable dt = FaltantesService.ObtenerMotivos(soloActivos: false);
                // A table without the id column counts as a failed read, even if the call itself
                // returned without throwing.
                _catalogoLeido = dt.Columns.Contains("IdMotivoFaltante");
                _dt = dt;

                // The grid is bound even on a failed read, but the flag keeps adding and saving
                // disabled.
                grid.DataSource = _dt;

                if (!_catalogoLeido)
                {
                    XtraMessageBox.Show(this,
                        "No se pudo consultar el catálogo de motivos de faltante. "
                        + "Revise la conexión con el servidor y vuelva a abrir esta pantalla.\n\n"
                        + "La lista vacía no quiere decir que no haya motivos: mientras el catálogo "
                        + "no se pueda leer, no se puede agregar ni guardar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // When ObtenerMotivos throws, _dt and the grid keep their previous contents, but
                // the flag now blocks adding and saving.
                _catalogoLeido = false;
                ErroresUi.Mostrar(this, "FrmFaltantesMotivo.Cargar",
                    "No se pudo cargar el catálogo de motivos de faltante.", ex);
            }
            finally
            {
                // Runs on every path, so the buttons always match the final value of the flag.
                HabilitarAcciones();
            }
        }

        private void Agregar()
        {
            if (!_catalogoLeido) return;

            DataRow nuevo = _dt.NewRow();
            nuevo["Nombre"] = "Nuevo motivo";
            // Example: with 3 rows the new reason gets Orden 40, and with an empty table it gets
            // 10.
            nuevo["Orden"]  = _dt.Rows.Count > 0 ? (_dt.Rows.Count + 1) * 10 : 10;
            nuevo["Activo"] = true;
            _dt.Rows.Add(nuevo);

            // Focuses the last grid row and opens its name editor so the placeholder text can be
            // typed over at once.
            view.FocusedRowHandle = view.RowCount - 1;
            view.FocusedColumn    = colNombre;
            view.ShowEditor();
        }

        private void AlternarActivo()
        {
            if (view.FocusedRowHandle < 0) return;
            DataRow? dr = view.GetDataRow(view.FocusedRowHandle);
            if (dr == null) return;
            // A null Activo is read as false here, so toggling it stores true; Guardar also saves
            // a null Activo as active.
            bool activo = dr["Activo"] != DBNull.Value && Convert.ToBoolean(dr["Activo"]);
            dr["Activo"] = !activo;
        }

        private void Eliminar()
        {
            // The permission is checked before anything else, so even removing an unsaved row
            // requires it.
            if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CATALOGO")) return;
            if (view.FocusedRowHandle < 0) return;
            DataRow? dr = view.GetDataRow(view.FocusedRowHandle);
            if (dr == null) return;

            string nombre = (dr["Nombre"]?.ToString() ?? string.Empty).Trim();

            // Nunca guardado: solo sale de la grilla.
            if (dr["IdMotivoFaltante"] == DBNull.Value)
            {
                // The row was only added and never saved, so Delete drops it from the table and no
                // database call is needed.
                dr.Delete();
                HabilitarAcciones();
                return;
            }

            int id = Convert.ToInt32(dr["IdMotivoFaltante"]);

            try
            {
                // Counts the missing-item rows that point to this id, using a separate connection.
                int enUso = FaltantesCatalogoSql.ContarUsos("IdMotivoFaltante", id);
                if (enUso > 0)
                {
                    if (XtraMessageBox.Show(this,
                          $"«{nombre}» ya se usó en {enUso} faltante(s), así que no se puede borrar: "
                        + "esos renglones se quedarían sin motivo y el reporte del periodo cambiaría solo.\n\n"
                        + "¿Desactivarlo? Deja de ofrecerse al capturar y el histórico se conserva.",
                        "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                        != DialogResult.Yes) return;

                    // Deactivates the reason directly in the database; the Cargar that follows
                    // replaces _dt, so unsaved grid edits are dropped.
                    FaltantesCatalogoSql.Ejecutar(
                        "UPDATE dbo.FaltantesMotivo SET Activo = 0 WHERE IdMotivoFaltante = @id", id);
                    Cargar();
                    return;
                }

                if (XtraMessageBox.Show(this, "¿Borrar el motivo «" + nombre + "»?\n\n"
                        + "Nunca se ha usado, así que no deja huecos.",
                        "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return;

                // Reached only when the use count is zero and the user confirmed the delete.
                FaltantesCatalogoSql.Ejecutar(
                    "DELETE FROM dbo.FaltantesMotivo WHERE IdMotivoFaltante = @id", id);
                Cargar();
            }
            catch (Exception ex)
            {
                // The id is passed as extra detail so the error can be traced to a specific row.
                ErroresUi.Mostrar(this, "FrmFaltantesMotivo.Eliminar",
                    "No se pudo eliminar ni desactivar el motivo «" + nombre + "».", ex,
                    $"IdMotivoFaltante={id}");
            }
        }

        private void Guardar()
        {
            if (!_catalogoLeido) return;
            if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CATALOGO")) return;

            // Commits the cell being edited and the current row into the DataRow, so the loop
            // reads the value on screen.
            view.CloseEditor();
            view.UpdateCurrentRow();

            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Every row goes through this one transaction, so a failure on any row leaves the
                // database unchanged.
                using var tran = cn.BeginTransaction();

                try
                {
                    foreach (DataRow dr in _dt.Rows)
                    {
                        // Reading a field of a deleted row throws, so those rows are skipped.
                        if (dr.RowState == DataRowState.Deleted) continue;

                        string nombre = (dr["Nombre"]?.ToString() ?? string.Empty).Trim();
                        // Rows with a blank name are neither inserted nor updated, and the reload
                        // after saving removes them from the grid.
                        if (nombre.Length == 0) continue;

                        bool nuevo = dr["IdMotivoFaltante"] == DBNull.Value;

                        string sql = nuevo
                            ? "INSERT INTO dbo.FaltantesMotivo (Nombre, Orden, Activo) VALUES (@n, @o, @act)"
                            : @"UPDATE dbo.FaltantesMotivo
                                   SET Nombre = @n, Orden = @o, Activo = @act
                                 WHERE IdMotivoFaltante = @id";

                        using var cmd = new SqlCommand(sql, cn, tran);
                        // Cut to 80 characters, the same limit rteNombre sets on the editor;
                        // example: a 95-character name is saved as its first 80.
                        cmd.Parameters.AddWithValue("@n",   nombre.Length > 80 ? nombre[..80] : nombre);
                        // A null Orden is saved as 0.
                        cmd.Parameters.AddWithValue("@o",   dr["Orden"]  == DBNull.Value ? 0 : Convert.ToInt32(dr["Orden"]));
                        cmd.Parameters.AddWithValue("@act", dr["Activo"] == DBNull.Value || Convert.ToBoolean(dr["Activo"]));
                        if (!nuevo) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(dr["IdMotivoFaltante"]));
                        cmd.ExecuteNonQuery();
                    }

                    // The success message and the reload run only after the commit succeeds.
                    tran.Commit();
                }
                catch { tran.Rollback(); throw; }

                XtraMessageBox.Show(this, "Catálogo guardado.",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmFaltantesMotivo.Guardar",
                    "No se pudo guardar el catálogo de motivos de faltante.", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// All four buttons start disabled until Cargar runs. Docked controls added later are
        /// placed first, so the button bar is on top, the help label below it, and the grid fills
        /// the rest.
        /// </summary>
        private void InitializeComponent()
        {
            flpBarra    = new FlowLayoutPanel();
            btnNuevo    = new SimpleButton();
            btnGuardar  = new SimpleButton();
            btnActivar  = new SimpleButton();
            btnEliminar = new SimpleButton();
            lblAyuda    = new LabelControl();
            grid        = new GridControl();
            view        = new GridView();
            colNombre   = new GridColumn();
            rteNombre   = new RepositoryItemTextEdit();
            colOrden    = new GridColumn();
            colActivo   = new GridColumn();
            flpBarra.SuspendLayout();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            ((ISupportInitialize)rteNombre).BeginInit();
            SuspendLayout();

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnNuevo);
            flpBarra.Controls.Add(btnGuardar);
            flpBarra.Controls.Add(btnActivar);
            flpBarra.Controls.Add(btnEliminar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;

            // btnNuevo
            btnNuevo.Enabled = false;
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(90, 30);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nuevo";
            btnNuevo.Click += BtnNuevo_Click;

            // btnGuardar
            btnGuardar.Enabled = false;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(130, 30);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar cambios";
            btnGuardar.Click += BtnGuardar_Click;

            // btnActivar
            btnActivar.Enabled = false;
            btnActivar.Name = "btnActivar";
            btnActivar.Size = new Size(150, 30);
            btnActivar.TabIndex = 2;
            btnActivar.Text = "Activar / desactivar";
            btnActivar.Click += BtnActivar_Click;

            // btnEliminar
            btnEliminar.Enabled = false;
            btnEliminar.Margin = new Padding(18, 3, 3, 3);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(90, 30);
            btnEliminar.TabIndex = 3;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += BtnEliminar_Click;

            // lblAyuda
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = DockStyle.Top;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new Padding(10, 2, 10, 6);
            lblAyuda.TabIndex = 1;
            lblAyuda.Text = "Un motivo ya usado no se borra: se desactiva.";

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.RepositoryItems.AddRange(new RepositoryItem[] { rteNombre });
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new BaseView[] { view });

            // view
            view.Columns.AddRange(new GridColumn[] { colNombre, colOrden, colActivo });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;

            // colNombre
            colNombre.Caption = "Motivo";
            colNombre.ColumnEdit = rteNombre;
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 0;
            colNombre.Width = 320;

            // rteNombre
            rteNombre.AutoHeight = false;
            rteNombre.MaxLength = 80;
            rteNombre.Name = "rteNombre";

            // colOrden
            colOrden.Caption = "Orden";
            colOrden.FieldName = "Orden";
            colOrden.Name = "colOrden";
            colOrden.Visible = true;
            colOrden.VisibleIndex = 1;
            colOrden.Width = 70;

            // colActivo
            colActivo.Caption = "Activo";
            colActivo.FieldName = "Activo";
            colActivo.Name = "colActivo";
            colActivo.Visible = true;
            colActivo.VisibleIndex = 2;
            colActivo.Width = 70;

            // FrmFaltantesMotivo
            ClientSize = new Size(760, 480);
            Controls.Add(grid);
            Controls.Add(lblAyuda);
            Controls.Add(flpBarra);
            Name = "FrmFaltantesMotivo";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmFaltantesMotivo_Load;

            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ((ISupportInitialize)rteNombre).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>
    /// SQL de los dos catálogos, en un solo lugar.
    /// </summary>
    internal static class FaltantesCatalogoSql
    {
        /// <summary>
        /// Cuántos faltantes siguen apuntando a este id.
        ///
        /// <paramref name="columna"/> sale de dos constantes fijas donde se llama,
        /// no del usuario; la validación evita que alguien lo arme desde una entrada.
        /// El id va por parámetro.
        /// </summary>
        public static int ContarUsos(string columna, int id)
        {
            // The column name is joined into the SQL text, so only these two names are accepted;
            // the id travels as a parameter.
            if (columna != "IdMotivoFaltante" && columna != "IdEstatusFaltante")
                throw new ArgumentException("Columna no reconocida.", nameof(columna));

            // Opens its own connection, outside any transaction Guardar may have open.
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.Faltantes WHERE " + columna + " = @id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            // COUNT(*) returns an integer, so the conversion turns it into the use count.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public static void Ejecutar(string sql, int id)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }
}

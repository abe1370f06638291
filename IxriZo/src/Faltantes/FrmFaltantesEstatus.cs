/*
 * Maintains the `FaltantesEstatus` catalog in one editable grid bound to a `DataTable`. `Cargar`
 * fills the table with every status, active and inactive, and sets `_catalogoLeido`; that flag,
 * together with the focused row, decides through `HabilitarAcciones` which buttons work. New rows
 * and Activo toggles stay local until `Guardar` writes the whole table in one transaction.
 * `Eliminar` instead goes straight to the server: it deletes an unused status or offers to
 * deactivate a used one. Every successful server write ends in `Cargar`, which rebinds the grid to
 * a freshly read table.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Faltantes
{
    /// <summary>
    /// Mantenimiento de <c>FaltantesEstatus</c>: altas, bajas, renombres, cambios de orden y, sobre todo,
    /// qué significa cada estatus.
    /// </summary>
    public class FrmFaltantesEstatus : XtraForm
    {
        private const string Titulo = "Estatus de faltante";
        /// <summary>
        /// Set only by `Cargar`: true when the read returned a table with the `IdEstatusFaltante`
        /// column. Until then Nuevo and Guardar stay disabled and `Agregar`/`Guardar` return
        /// without acting.
        /// </summary>
        private bool _catalogoLeido;

        private IContainer? components;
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
        private GridColumn colEsFinal;
        private GridColumn colEsAtendido;
        private GridColumn colEsDescartado;
        private GridColumn colActivo;
        /// <summary>
        /// The table the grid shows. `Cargar` replaces it on every load. Rows added in the grid
        /// keep a `DBNull` id until `Guardar` inserts them and the reload brings back the server
        /// id.
        /// </summary>
        private DataTable _dt = new DataTable();

        public FrmFaltantesEstatus()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            TemaTouch.AccionPeligrosa(btnEliminar);
            // Runs before any load, with `_catalogoLeido` still false, so all four buttons start
            // disabled.
            HabilitarAcciones();
        }

        private void FrmFaltantesEstatus_Load(object? sender, EventArgs e)
        {
            Cargar();
        }

        private void BtnNuevo_Click(object? sender, EventArgs e)
        {
            Agregar();
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            Guardar();
        }

        private void BtnActivar_Click(object? sender, EventArgs e)
        {
            AlternarActivo();
        }

        private void BtnEliminar_Click(object? sender, EventArgs e)
        {
            Eliminar();
        }

        private void view_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            HabilitarAcciones();
        }

        private void HabilitarAcciones()
        {
            // A negative handle or a null `DataRow` means no data row is focused, so Activar and
            // Eliminar are disabled even when the catalog was read.
            bool hayFila = _catalogoLeido && view.FocusedRowHandle >= 0 && view.GetDataRow(view.FocusedRowHandle) != null;
            btnNuevo.Enabled = _catalogoLeido;
            btnGuardar.Enabled = _catalogoLeido;
            btnActivar.Enabled = hayFila;
            btnEliminar.Enabled = hayFila;
        }

        /// <summary>
        /// Trae el catálogo completo (activos e inactivos) hacia el panel. Si la consulta falla se avisa y
        /// se bloquea el panel, en vez de mostrarlo vacío: con el catálogo sin leer no se puede agregar ni
        /// guardar, y una lista vacía induce a creer que no hay estatus que editar.
        /// </summary>
        private void Cargar()
        {
            try
            {
                DataTable t = FaltantesService.ObtenerEstatus(false);
                // A returned table that lacks the id column counts as a failed read, even though
                // no exception was thrown.
                _catalogoLeido = t.Columns.Contains("IdEstatusFaltante");
                _dt = t;
                // The grid is bound even when the read counts as failed, so it shows the empty
                // table next to the warning.
                grid.DataSource = _dt;
                if (!_catalogoLeido)
                {
                    XtraMessageBox.Show(this,
                        "No se pudo consultar el catálogo de estatus de faltante. Revise la conexión" +
                        " con el servidor y vuelva a abrir esta pantalla.\n\n" +
                        "La lista vacía no quiere decir que no haya estatus: mientras el catálogo no se" +
                        " pueda leer, no se puede agregar ni guardar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // On an exception the previous `_dt` stays bound; only the flag drops, which
                // disables adding and saving.
                _catalogoLeido = false;
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmFaltantesEstatus.Cargar",
                    "No se pudo cargar el catálogo de estatus de faltante.", ex);
            }
            finally
            {
                // Runs on success, warning and exception alike, so the buttons always match the
                // flag left behind.
                HabilitarAcciones();
            }
        }

        private void Agregar()
        {
            // Sin el catálogo leído, el alta se iría a ciegas.
            if (!_catalogoLeido) return;

            DataRow r = _dt.NewRow();
            r["Nombre"] = "Nuevo estatus";
            // Orden steps by ten after the current row count. With 3 rows the new one gets 10 + 30
            // = 40; with none it gets 10.
            r["Orden"] = _dt.Rows.Count > 0 ? 10 + (_dt.Rows.Count * 10) : 10;
            r["EsFinal"] = false;
            r["EsAtendido"] = false;
            r["EsDescartado"] = false;
            r["Activo"] = true;
            _dt.Rows.Add(r);
            // Focuses the last row and opens the name editor so the placeholder name can be typed
            // over at once.
            view.FocusedRowHandle = view.RowCount - 1;
            view.FocusedColumn = colNombre;
            view.ShowEditor();
        }

        private void AlternarActivo()
        {
            if (view.FocusedRowHandle < 0) return;

            DataRow r = view.GetDataRow(view.FocusedRowHandle);
            if (r == null) return;

            // A null Activo counts as false, so toggling it sets true. The change stays in the
            // table until `Guardar`.
            bool activo = r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"]);
            r["Activo"] = !activo;
        }

        /// <summary>
        /// Un estatus con el identificador aún en blanco todavía no existe en el servidor, así que solo se
        /// quita del panel. Uno ya guardado se borra si nunca se ha usado; si ya se usó, solo se ofrece
        /// desactivarlo.
        /// </summary>
        private void Eliminar()
        {
            // Checked before anything else, so without this permission neither local removal nor a
            // server delete happens.
            if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CATALOGO", null)) return;

            if (view.FocusedRowHandle < 0) return;

            DataRow r = view.GetDataRow(view.FocusedRowHandle);
            if (r == null) return;

            string nombre = (r["Nombre"]?.ToString() ?? string.Empty).Trim();

            // A null id means the row was never saved. Deleting it only affects the local table
            // and needs no server call or usage check.
            if (r["IdEstatusFaltante"] == DBNull.Value)
            {
                r.Delete();
                HabilitarAcciones();
                return;
            }

            int id = Convert.ToInt32(r["IdEstatusFaltante"]);
            try
            {
                // Counts references to this id. Any count above zero blocks the delete.
                int usos = FaltantesCatalogoSql.ContarUsos("IdEstatusFaltante", id);
                if (usos > 0)
                {
                    // Un estatus ya usado no se borra: los renglones que lo tienen se quedarían sin estatus
                    // y los conteos de pendientes y atendidas dejarían de cuadrar.
                    string explicacion =
                        $"«{nombre}» ya se usó en {usos} faltante(s), así que no se puede borrar: " +
                        "esos renglones se quedarían sin estatus y dejarían de contarse como pendientes " +
                        "o como atendidos.\n\n¿Desactivarlo? Deja de ofrecerse y el histórico se conserva.";
                    if (XtraMessageBox.Show(this, explicacion, "No se puede borrar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        return;
                    }
                    // The deactivation is written immediately on its own, outside `Guardar`'s
                    // transaction.
                    FaltantesCatalogoSql.Ejecutar(
                        "UPDATE dbo.FaltantesEstatus SET Activo = 0 WHERE IdEstatusFaltante = @id", id);
                    // Reloading rebinds the grid to the server's rows, so the deactivated state
                    // shows up.
                    Cargar();
                    return;
                }

                if (XtraMessageBox.Show(this, "¿Borrar el estatus «" + nombre + "»?\n\nNunca se ha usado, así que no deja huecos.",
                        "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                FaltantesCatalogoSql.Ejecutar("DELETE FROM dbo.FaltantesEstatus WHERE IdEstatusFaltante = @id", id);
                // Same reload after a real delete, so the removed row disappears from the grid.
                Cargar();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmFaltantesEstatus.Eliminar",
                    "No se pudo eliminar ni desactivar el estatus «" + nombre + "».", ex, $"IdEstatusFaltante={id}");
            }
        }

        /// <summary>
        /// Guarda el grid entero en una sola transacción.
        /// </summary>
        private void Guardar()
        {
            if (!_catalogoLeido) return;

            if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CATALOGO", null)) return;

            // Commits the cell being edited into its `DataRow`, so the checks and the save see the
            // last keystrokes.
            view.CloseEditor();
            view.UpdateCurrentRow();

            // No se permite marcar a la vez «Se surtió» y «Se decidió no tenerlo»: son finales distintos.
            foreach (DataRow r in _dt.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Validation runs over all rows before any connection opens, so a conflict writes
                // nothing. Only the first offending row is reported.
                if (Bandera(r, "EsAtendido") && Bandera(r, "EsDescartado"))
                {
                    XtraMessageBox.Show(this,
                        $"«{r["Nombre"]}» no puede estar marcado a la vez como surtido y como " +
                        "descartado: uno dice que ya se tiene y el otro que se decidió no tenerlo.",
                        "Revise las marcas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            try
            {
                // One connection and one transaction cover every row, so the catalog is saved
                // entirely or not at all.
                using (SqlConnection cn = SqlConnectionFactory.OpenNew(nameof(Guardar)))
                using (SqlTransaction tx = cn.BeginTransaction())
                {
                    try
                    {
                        foreach (DataRow r in _dt.Rows)
                        {
                            if (r.RowState == DataRowState.Deleted) continue;

                            string nombre = (r["Nombre"]?.ToString() ?? string.Empty).Trim();
                            // A blank name skips the row silently: a new one is not inserted and
                            // an existing one keeps its stored values.
                            if (nombre.Length == 0) continue;

                            bool esNuevo = r["IdEstatusFaltante"] == DBNull.Value;

                            // New ids are MAX + 1 read under `UPDLOCK`, `HOLDLOCK` inside the
                            // transaction. With a current max of 7, two new rows get 8 and then 9,
                            // because the second insert sees the first.
                            string sql = esNuevo
                                ? @"INSERT INTO dbo.FaltantesEstatus
                                    (IdEstatusFaltante, Nombre, Orden, EsFinal, EsAtendido, EsDescartado, Activo)
                                SELECT ISNULL(MAX(IdEstatusFaltante),0) + 1, @n, @o, @f, @a, @d, @act
                                  FROM dbo.FaltantesEstatus WITH (UPDLOCK, HOLDLOCK)"
                                : @"UPDATE dbo.FaltantesEstatus
                                   SET Nombre = @n, Orden = @o, EsFinal = @f,
                                       EsAtendido = @a, EsDescartado = @d, Activo = @act
                                 WHERE IdEstatusFaltante = @id";

                            using (SqlCommand cmd = new SqlCommand(sql, cn, tx))
                            {
                                // Cut to 40 characters, the same limit `rteNombre` enforces in the
                                // grid.
                                cmd.Parameters.AddWithValue("@n", nombre.Length > 40 ? nombre.Substring(0, 40) : nombre);
                                // A null Orden is saved as 0.
                                cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? (object)0 : (object)Convert.ToInt32(r["Orden"]));
                                cmd.Parameters.AddWithValue("@f", Bandera(r, "EsFinal"));
                                cmd.Parameters.AddWithValue("@a", Bandera(r, "EsAtendido"));
                                cmd.Parameters.AddWithValue("@d", Bandera(r, "EsDescartado"));
                                // A null Activo is saved as true here, while `AlternarActivo`
                                // reads null as false.
                                cmd.Parameters.AddWithValue("@act", r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]));
                                if (!esNuevo)
                                {
                                    cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdEstatusFaltante"]));
                                }
                                cmd.ExecuteNonQuery();
                            }
                        }

                        tx.Commit();
                    }
                    catch
                    {
                        // Any failed row rolls back every row, then rethrows to the outer catch,
                        // which reports the error.
                        tx.Rollback();
                        throw;
                    }

                    XtraMessageBox.Show(this, "Catálogo guardado.", "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The reload after commit brings in server-assigned ids, so saved rows are
                    // updated rather than inserted on the next save.
                    Cargar();
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmFaltantesEstatus.Guardar",
                    "No se pudo guardar el catálogo de estatus de faltante.", ex);
            }
        }

        /// <summary>
        /// Returns false when the column is missing or the value is null, and otherwise converts
        /// the value to bool.
        /// </summary>
        private static bool Bandera(DataRow r, string columna)
        {
            return r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value && Convert.ToBoolean(r[columna]);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // `components` is only disposed when it is set. The base form then releases its own
            // controls.
            base.Dispose(disposing);
        }

        /// <summary>
        /// All four buttons are created disabled and only `HabilitarAcciones` enables them. Load is
        /// wired to `Cargar`, and the docked controls are added fill-first so the toolbar and help
        /// label stack above the grid.
        /// </summary>
        private void InitializeComponent()
        {
            flpBarra = new FlowLayoutPanel();
            btnNuevo = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnActivar = new SimpleButton();
            btnEliminar = new SimpleButton();
            lblAyuda = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            colNombre = new GridColumn();
            rteNombre = new RepositoryItemTextEdit();
            colOrden = new GridColumn();
            colEsFinal = new GridColumn();
            colEsAtendido = new GridColumn();
            colEsDescartado = new GridColumn();
            colActivo = new GridColumn();
            flpBarra.SuspendLayout();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            ((ISupportInitialize)rteNombre).BeginInit();
            SuspendLayout();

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

            btnNuevo.Enabled = false;
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(90, 30);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nuevo";
            btnNuevo.Click += BtnNuevo_Click;

            btnGuardar.Enabled = false;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(130, 30);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar cambios";
            btnGuardar.Click += BtnGuardar_Click;

            btnActivar.Enabled = false;
            btnActivar.Name = "btnActivar";
            btnActivar.Size = new Size(150, 30);
            btnActivar.TabIndex = 2;
            btnActivar.Text = "Activar / desactivar";
            btnActivar.Click += BtnActivar_Click;

            btnEliminar.Enabled = false;
            btnEliminar.Margin = new Padding(18, 3, 3, 3);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(90, 30);
            btnEliminar.TabIndex = 3;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += BtnEliminar_Click;

            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = DockStyle.Top;
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Padding = new Padding(10, 2, 10, 6);
            lblAyuda.TabIndex = 1;
            lblAyuda.Text = "«Se surtió» indica que la mercancía ya se tiene; «Se decidió no tenerlo», que no se va a tener. Son dos finales distintos y no se marcan juntos. Un estatus ya usado no se borra: se desactiva.";

            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.RepositoryItems.AddRange(new RepositoryItem[] { rteNombre });
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new BaseView[] { view });

            view.Columns.AddRange(new GridColumn[] { colNombre, colOrden, colEsFinal, colEsAtendido, colEsDescartado, colActivo });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;

            colNombre.Caption = "Estatus";
            colNombre.ColumnEdit = rteNombre;
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 0;
            colNombre.Width = 200;

            rteNombre.AutoHeight = false;
            rteNombre.MaxLength = 40;
            rteNombre.Name = "rteNombre";

            colOrden.Caption = "Orden";
            colOrden.FieldName = "Orden";
            colOrden.Name = "colOrden";
            colOrden.Visible = true;
            colOrden.VisibleIndex = 1;
            colOrden.Width = 70;

            colEsFinal.Caption = "Ya no se mueve";
            colEsFinal.FieldName = "EsFinal";
            colEsFinal.Name = "colEsFinal";
            colEsFinal.Visible = true;
            colEsFinal.VisibleIndex = 2;
            colEsFinal.Width = 110;

            colEsAtendido.Caption = "Se surtió";
            colEsAtendido.FieldName = "EsAtendido";
            colEsAtendido.Name = "colEsAtendido";
            colEsAtendido.Visible = true;
            colEsAtendido.VisibleIndex = 3;
            colEsAtendido.Width = 100;

            colEsDescartado.Caption = "Se decidió no tenerlo";
            colEsDescartado.FieldName = "EsDescartado";
            colEsDescartado.Name = "colEsDescartado";
            colEsDescartado.Visible = true;
            colEsDescartado.VisibleIndex = 4;
            colEsDescartado.Width = 140;

            colActivo.Caption = "Activo";
            colActivo.FieldName = "Activo";
            colActivo.Name = "colActivo";
            colActivo.Visible = true;
            colActivo.VisibleIndex = 5;
            colActivo.Width = 70;

            ClientSize = new Size(900, 480);
            Controls.Add(grid);
            Controls.Add(lblAyuda);
            Controls.Add(flpBarra);
            Name = "FrmFaltantesEstatus";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmFaltantesEstatus_Load;

            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ((ISupportInitialize)rteNombre).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

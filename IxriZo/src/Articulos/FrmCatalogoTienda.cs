/*
 * Lets the user pick an active store and edit which active articles that store sells, then saves
 * the result. Loading the store list sets the lookup's value, which fires Cargar; Cargar fills _dt
 * with every active article and its per-store flag and records _idTienda. The search box filters
 * only the grid, the two bulk buttons change _dt through the visible rows, and Guardar writes all
 * of _dt in one transaction. Only unavailable articles keep a row in ArticulosTienda, because a
 * missing row is read back as available.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Catálogo de los artículos que maneja cada tienda, guardado en ArticulosTienda.
    ///
    /// La regla de "sin filas => todos" se queda: una tienda nueva sigue vendiendo todo hasta que se
    /// le arme el catálogo.
    /// </summary>
    public partial class FrmCatalogoTienda : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Caption for the form and for every message box it shows.
        /// </summary>
        private const string Titulo = "Catálogo por tienda";

        // Qué tienda está cargada; 0 = ninguna.
        private int _idTienda;

        public FrmCatalogoTienda()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it touches the buttons; with _idTienda still
            // 0 it leaves them disabled.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            HabilitarAcciones();
        }

        private void FrmCatalogoTienda_Load(object sender, EventArgs e) => CargarTiendas();

        /// <summary>
        /// Cargar replaces _dt, so any unsaved marks for the previous store are discarded without a
        /// prompt.
        /// </summary>
        private void cboTienda_EditValueChanged(object sender, EventArgs e) => Cargar();

        private void txtBuscar_EditValueChanged(object sender, EventArgs e) => AplicarBusqueda();

        private void btnMarcar_Click(object sender, EventArgs e) => MarcarVisibles(true);

        private void btnQuitar_Click(object sender, EventArgs e) => MarcarVisibles(false);

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        /// <summary>
        /// Recounts the footer after each checkbox edit, so it can show the new count and the
        /// unsaved-changes notice.
        /// </summary>
        private void view_CellValueChanged(object sender, CellValueChangedEventArgs e) => PintarPie();

        // Los botones se prenden en cuanto hay tienda cargada.
        private void HabilitarAcciones()
        {
            bool hayTienda = _idTienda > 0;
            btnMarcar.Enabled = hayTienda;
            btnQuitar.Enabled = hayTienda;
            btnGuardar.Enabled = hayTienda;
        }

        /// <summary>
        /// Las tiendas activas, ordenadas por nombre.
        /// </summary>
        private void CargarTiendas()
        {
            try
            {
                using SqlConnection cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                DataTable dt = new DataTable();
                // ISNULL(Activo,1)=1 treats a store with a null Activo as active.
                new SqlDataAdapter(
                    "SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                    cn).Fill(dt);
                cboTienda.Properties.DataSource = dt;

                // La tienda actual de CatalogoTiendaConfig; si no hay, la primera.
                int? ultima = CatalogoTiendaConfig.TiendaActual();
                // Setting EditValue fires cboTienda_EditValueChanged, and that handler loads the
                // catalog of the chosen store.
                if (ultima.HasValue && ultima.Value > 0)
                    cboTienda.EditValue = ultima.Value;
                else if (dt.Rows.Count > 0)
                    cboTienda.EditValue = dt.Rows[0]["IdTienda"];
                else
                    PintarPie("No hay tiendas activas: dé de alta una en Catálogos → Tiendas.", true);
            }
            catch (Exception ex)
            {
                // The footer gets a neutral message and the error is reported; the lookup stays
                // empty, so no catalog loads.
                PintarPie("No se pudieron leer las tiendas. Cierre y vuelva a abrir esta pantalla.", true);
                ErroresUi.Mostrar(this, "FrmCatalogoTienda.CargarTiendas", "No se pudieron leer las tiendas.", ex);
            }
        }

        /// <summary>
        /// Lee el catálogo completo al cambiar de tienda: se cargan todos los artículos activos y la
        /// búsqueda se filtra en el grid.
        ///
        /// El LEFT JOIN da disponible=1 cuando no hay fila de la tienda: el default es "maneja todo".
        /// </summary>
        private void Cargar()
        {
            // The lookup returns null or DBNull while nothing is chosen.
            if (cboTienda.EditValue == null || cboTienda.EditValue == DBNull.Value) return;
            int idTienda = Convert.ToInt32(cboTienda.EditValue);

            try
            {
                using SqlConnection cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                // The CASE returns 1 when the store has no row for the article, and the stored
                // Disponible otherwise. For example, an article with no row shows checked, and one
                // with a row holding Disponible=0 shows unchecked.
                const string sql = @"
SELECT a.IdArticulo,
       a.Clave,
       a.Nombre,
       ISNULL(f.Nombre, '')  AS Familia,
       ISNULL(ca.Nombre, '') AS Categoria,
       CAST(CASE WHEN at.IdArticulo IS NULL THEN 1 ELSE at.Disponible END AS BIT) AS Disponible
FROM   dbo.Articulos a
LEFT   JOIN dbo.Familias   f  ON f.IdFamilia   = a.IdFamilia
LEFT   JOIN dbo.Categorias ca ON ca.IdCategoria = a.IdCategoria
LEFT   JOIN dbo.ArticulosTienda at ON at.IdArticulo = a.IdArticulo AND at.IdTienda = @t
WHERE  ISNULL(a.Activo,1) = 1
ORDER  BY a.Nombre";
                using SqlCommand cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@t", idTienda);
                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);

                // _dt and _idTienda are assigned before binding and before PintarPie, because both
                // methods read them.
                _dt = dt;
                _idTienda = idTienda;
                grid.DataSource = _dt;
                GridViewHelper.AplicarTodasMejoras(view);
                AplicarBusqueda();
                PintarPie();
            }
            catch (Exception ex)
            {
                // On failure the state goes back to an empty table with no store, so the footer
                // shows the error and the finally block disables the buttons.
                _dt = new DataTable();
                _idTienda = 0;
                grid.DataSource = null;
                PintarPie("No se pudo consultar el catálogo de esta tienda. Vuelva a elegirla para intentarlo de nuevo.", true);
                ErroresUi.Mostrar(this, "FrmCatalogoTienda.Cargar", "No se pudo leer el catálogo de la tienda.", ex,
                    $"IdTienda={idTienda}");
            }
            finally
            {
                // Runs on both paths, so the buttons always match _idTienda.
                HabilitarAcciones();
            }
        }

        /// <summary>
        /// Filtra el grid por clave o nombre.
        /// </summary>
        private void AplicarBusqueda()
        {
            string q = (txtBuscar.Text ?? string.Empty).Trim();
            // Single quotes are doubled so the text stays a valid criteria literal: O'Brien
            // becomes 'O''Brien'. The match is a substring test on either column, and _dt keeps
            // every row.
            view.ActiveFilterString = q.Length == 0
                ? string.Empty
                : $"[Clave] Like '%{q.Replace("'", "''")}%' OR [Nombre] Like '%{q.Replace("'", "''")}%'";
        }

        /// <summary>
        /// El pie muestra un mensaje dado o, si no, cuántos artículos activos hay en todo el catálogo
        /// y cuántos no maneja la tienda, avisando si hay cambios sin guardar.
        /// </summary>
        private void PintarPie(string mensaje = null, bool neutro = false)
        {
            // An explicit message wins. neutro picks the semantic neutral color; otherwise
            // Color.Empty restores the default.
            if (mensaje != null)
            {
                lblPie.Text = mensaje;
                lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : Color.Empty;
                return;
            }
            if (_idTienda <= 0)
            {
                lblPie.Text = "Elija una tienda para ver los artículos que maneja.";
                lblPie.Appearance.ForeColor = Color.Empty;
                return;
            }

            // Counts all of _dt, not the filtered view. With 120 rows of which 3 are unchecked,
            // the footer reads "120 artículo(s) activo(s); esta tienda NO maneja 3."
            int activos = 0, fuera = 0;
            foreach (DataRow r in _dt.Rows)
            {
                // Deleted rows have no readable current values, so they are skipped.
                if (r.RowState == DataRowState.Deleted) continue;
                activos++;
                // A DBNull flag counts as not available, the same rule Guardar uses.
                bool disponible = r["Disponible"] != DBNull.Value && Convert.ToBoolean(r["Disponible"]);
                if (!disponible) fuera++;
            }

            // GetChanges returns null only when no row changed since the last AcceptChanges.
            string cambios = _dt.GetChanges() != null ? "  Hay cambios sin guardar." : string.Empty;
            lblPie.Text = activos == 0
                ? "No hay artículos activos en el catálogo."
                : fuera == 0
                    ? $"{activos:N0} artículo(s) activo(s); esta tienda los maneja todos.{cambios}"
                    : $"{activos:N0} artículo(s) activo(s); esta tienda NO maneja {fuera:N0}.{cambios}";
            lblPie.Appearance.ForeColor = Color.Empty;
        }

        /// <summary>
        /// Solo los que el grid muestra con el filtro vigente, y pidiendo confirmación con la cifra.
        /// </summary>
        private void MarcarVisibles(bool disponible)
        {
            if (_idTienda <= 0) return;
            // Commits a checkbox that is still being edited, so the bulk change does not race with
            // it.
            view.PostEditor();
            // RowCount counts only the rows that pass the active filter, which is the number the
            // confirmation shows.
            int cuantos = view.RowCount;
            if (cuantos == 0) return;

            if (XtraMessageBox.Show(this,
                    $"Se van a {(disponible ? "marcar" : "quitar")} {cuantos:N0} artículo(s) visibles. ¿Continuar?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;

            // Suppresses repainting while many cells change; the finally block always resumes it.
            view.BeginUpdate();
            try
            {
                for (int i = 0; i < cuantos; i++)
                {
                    // La fila de vista con ese índice puede no ser la del dt: se traduce a la de origen
                    int fila = view.GetDataSourceRowIndex(i);
                    if (fila >= 0 && fila < _dt.Rows.Count)
                        _dt.Rows[fila]["Disponible"] = disponible;
                }
            }
            finally
            {
                view.EndUpdate();
            }
            // The assignments leave the rows modified, so the footer now adds the unsaved-changes
            // notice.
            PintarPie();
        }

        /// <summary>
        /// Guarda todo el catálogo de la tienda en una sola transacción. Lo que se marca como disponible
        /// se borra de ArticulosTienda: el default es "maneja todo" y el LEFT JOIN de arriba da
        /// disponible=1 cuando no hay fila. Lo no disponible se actualiza o se inserta con Disponible=0,
        /// la fecha de baja y el usuario.
        /// </summary>
        private void Guardar()
        {
            if (_idTienda <= 0) return;
            view.PostEditor();
            // PostEditor and UpdateCurrentRow push the pending edit into _dt before the rows are
            // read.
            view.UpdateCurrentRow();

            try
            {
                using SqlConnection cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                using SqlTransaction tx = cn.BeginTransaction();
                int incluidos = 0;
                // Every loaded row is written, changed or not. Articles outside the query, such as
                // inactive ones, are left as they are.
                foreach (DataRow r in _dt.Rows)
                {
                    int idArticulo = Convert.ToInt32(r["IdArticulo"]);
                    bool disponible = r["Disponible"] != DBNull.Value && Convert.ToBoolean(r["Disponible"]);
                    // Available means there is no row. Deleting an absent row affects nothing, so
                    // this is harmless for articles that never had one.
                    if (disponible)
                    {
                        using SqlCommand cmdDel = new SqlCommand(
                            "DELETE FROM dbo.ArticulosTienda WHERE IdArticulo=@a AND IdTienda=@t", cn, tx);
                        cmdDel.Parameters.AddWithValue("@a", idArticulo);
                        cmdDel.Parameters.AddWithValue("@t", _idTienda);
                        cmdDel.ExecuteNonQuery();
                        continue;
                    }
                    // incluidos counts the articles the store does not sell, for the final
                    // message.
                    incluidos++;
                    // An existing row is updated and a missing one is inserted, both with
                    // Disponible=0, the time expression from HorarioSistema and the user.
                    string sql = @"
IF EXISTS (SELECT 1 FROM dbo.ArticulosTienda WHERE IdArticulo=@a AND IdTienda=@t)
    UPDATE dbo.ArticulosTienda
       SET Disponible = 0, FechaBaja = " + Configuracion.HorarioSistema.SqlAhora() + @", Usuario = @u
     WHERE IdArticulo = @a AND IdTienda = @t;
ELSE
    INSERT INTO dbo.ArticulosTienda (IdArticulo, IdTienda, Disponible, FechaBaja, Usuario)
    VALUES (@a, @t, 0, " + Configuracion.HorarioSistema.SqlAhora() + @", @u);";
                    using SqlCommand cmd = new SqlCommand(sql, cn, tx);
                    cmd.Parameters.AddWithValue("@a", idArticulo);
                    cmd.Parameters.AddWithValue("@t", _idTienda);
                    // With no current user, Usuario is stored as NULL.
                    cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.Usuario ?? (object)DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                // The commit comes only after every row has been written. An exception before it
                // disposes the transaction uncommitted, which rolls it back, as the error message
                // says.
                tx.Commit();
                // Called only after a successful commit.
                CatalogoTiendaConfig.Invalidar();

                // Runs only after the commit, so a failed save keeps the rows modified and the
                // footer keeps the notice.
                _dt.AcceptChanges();
                PintarPie();
                XtraMessageBox.Show(this,
                    incluidos == 0
                        ? "Guardado. Esta tienda maneja TODO el catálogo."
                        : $"Guardado. Esta tienda NO maneja {incluidos:N0} artículo(s).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCatalogoTienda.Guardar",
                    "No se pudo guardar el catálogo de la tienda. No se guardó ningún cambio.",
                    ex, $"IdTienda={_idTienda}");
            }
        }

        /// <summary>
        /// Disposes the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Diseñador

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTienda;
        private LabelControl lblTienda;
        private LookUpEdit cboTienda;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaBuscar;
        private LabelControl lblBuscar;
        private TextEdit txtBuscar;
        private SimpleButton btnMarcar;
        private SimpleButton btnQuitar;
        private SimpleButton btnGuardar;
        private LabelControl lblPie;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colClave;
        private DevExpress.XtraGrid.Columns.GridColumn colNombre;
        private DevExpress.XtraGrid.Columns.GridColumn colFamilia;
        private DevExpress.XtraGrid.Columns.GridColumn colCategoria;
        private DevExpress.XtraGrid.Columns.GridColumn colDisponible;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit rceDisponible;
        /// <summary>
        /// Starts as an empty table so it is never null before the first successful load.
        /// </summary>
        private DataTable _dt = new DataTable();

        /// <summary>
        /// Grid columns bind by FieldName to the aliases in Cargar's query. Only colDisponible is
        /// editable, through the checkbox repository item. The bulk buttons and Save start disabled
        /// until a store loads.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaTienda = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.cboTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCeldaBuscar = new System.Windows.Forms.TableLayoutPanel();
            this.lblBuscar = new DevExpress.XtraEditors.LabelControl();
            this.txtBuscar = new DevExpress.XtraEditors.TextEdit();
            this.btnMarcar = new DevExpress.XtraEditors.SimpleButton();
            this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.lblPie = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colClave = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colFamilia = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colCategoria = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDisponible = new DevExpress.XtraGrid.Columns.GridColumn();
            this.rceDisponible = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.flpBarra.SuspendLayout();
            this.tlpCeldaTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboTienda.Properties).BeginInit();
            this.tlpCeldaBuscar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.rceDisponible).BeginInit();
            this.SuspendLayout();
            //
            // flpBarra
            //
            this.flpBarra.AutoSize = true;
            this.flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarra.Controls.Add(this.tlpCeldaTienda);
            this.flpBarra.Controls.Add(this.tlpCeldaBuscar);
            this.flpBarra.Controls.Add(this.btnMarcar);
            this.flpBarra.Controls.Add(this.btnQuitar);
            this.flpBarra.Controls.Add(this.btnGuardar);
            this.flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarra.Name = "flpBarra";
            this.flpBarra.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpBarra.TabIndex = 0;
            //
            // tlpCeldaTienda
            //
            this.tlpCeldaTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTienda.AutoSize = true;
            this.tlpCeldaTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTienda.ColumnCount = 2;
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.Controls.Add(this.lblTienda, 0, 0);
            this.tlpCeldaTienda.Controls.Add(this.cboTienda, 1, 0);
            this.tlpCeldaTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTienda.Name = "tlpCeldaTienda";
            this.tlpCeldaTienda.RowCount = 1;
            this.tlpCeldaTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.TabIndex = 0;
            //
            // lblTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            //
            // cboTienda
            //
            this.cboTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cboTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cboTienda.Name = "cboTienda";
            this.cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.DropDown)});
            this.cboTienda.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda")});
            this.cboTienda.Properties.DisplayMember = "Nombre";
            this.cboTienda.Properties.NullText = "(elija la tienda)";
            this.cboTienda.Properties.ValueMember = "IdTienda";
            this.cboTienda.Size = new System.Drawing.Size(210, 20);
            this.cboTienda.TabIndex = 1;
            this.cboTienda.EditValueChanged += new System.EventHandler(this.cboTienda_EditValueChanged);
            //
            // tlpCeldaBuscar
            //
            this.tlpCeldaBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaBuscar.AutoSize = true;
            this.tlpCeldaBuscar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaBuscar.ColumnCount = 2;
            this.tlpCeldaBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.Controls.Add(this.lblBuscar, 0, 0);
            this.tlpCeldaBuscar.Controls.Add(this.txtBuscar, 1, 0);
            this.tlpCeldaBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaBuscar.Name = "tlpCeldaBuscar";
            this.tlpCeldaBuscar.RowCount = 1;
            this.tlpCeldaBuscar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaBuscar.TabIndex = 1;
            //
            // lblBuscar
            //
            this.lblBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblBuscar.Name = "lblBuscar";
            this.lblBuscar.TabIndex = 0;
            this.lblBuscar.Text = "Buscar:";
            //
            // txtBuscar
            //
            this.txtBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtBuscar.Name = "txtBuscar";
            this.txtBuscar.Size = new System.Drawing.Size(180, 20);
            this.txtBuscar.TabIndex = 1;
            this.txtBuscar.EditValueChanged += new System.EventHandler(this.txtBuscar_EditValueChanged);
            //
            // btnMarcar
            //
            this.btnMarcar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnMarcar.Enabled = false;
            this.btnMarcar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.btnMarcar.Name = "btnMarcar";
            this.btnMarcar.Size = new System.Drawing.Size(130, 28);
            this.btnMarcar.TabIndex = 2;
            this.btnMarcar.Text = "Marcar lo visible";
            this.btnMarcar.Click += new System.EventHandler(this.btnMarcar_Click);
            //
            // btnQuitar
            //
            this.btnQuitar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnQuitar.Enabled = false;
            this.btnQuitar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnQuitar.Name = "btnQuitar";
            this.btnQuitar.Size = new System.Drawing.Size(130, 28);
            this.btnQuitar.TabIndex = 3;
            this.btnQuitar.Text = "Quitar lo visible";
            this.btnQuitar.Click += new System.EventHandler(this.btnQuitar_Click);
            //
            // btnGuardar
            //
            this.btnGuardar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnGuardar.Enabled = false;
            this.btnGuardar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(100, 28);
            this.btnGuardar.TabIndex = 4;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            //
            // lblPie
            //
            this.lblPie.Appearance.Options.UseTextOptions = true;
            this.lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblPie.Name = "lblPie";
            this.lblPie.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblPie.TabIndex = 2;
            this.lblPie.Text = "Elija una tienda para ver los artículos que maneja.";
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.rceDisponible});
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            //
            // view
            //
            this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colClave,
            this.colNombre,
            this.colFamilia,
            this.colCategoria,
            this.colDisponible});
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = true;
            this.view.OptionsView.ColumnAutoWidth = true;
            this.view.OptionsView.ShowGroupPanel = false;
            this.view.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.view_CellValueChanged);
            //
            // colClave
            //
            this.colClave.Caption = "Clave";
            this.colClave.FieldName = "Clave";
            this.colClave.Name = "colClave";
            this.colClave.OptionsColumn.AllowEdit = false;
            this.colClave.Visible = true;
            this.colClave.VisibleIndex = 0;
            //
            // colNombre
            //
            this.colNombre.Caption = "Artículo";
            this.colNombre.FieldName = "Nombre";
            this.colNombre.Name = "colNombre";
            this.colNombre.OptionsColumn.AllowEdit = false;
            this.colNombre.Visible = true;
            this.colNombre.VisibleIndex = 1;
            //
            // colFamilia
            //
            this.colFamilia.Caption = "Familia";
            this.colFamilia.FieldName = "Familia";
            this.colFamilia.Name = "colFamilia";
            this.colFamilia.OptionsColumn.AllowEdit = false;
            this.colFamilia.Visible = true;
            this.colFamilia.VisibleIndex = 2;
            //
            // colCategoria
            //
            this.colCategoria.Caption = "Categoría";
            this.colCategoria.FieldName = "Categoria";
            this.colCategoria.Name = "colCategoria";
            this.colCategoria.OptionsColumn.AllowEdit = false;
            this.colCategoria.Visible = true;
            this.colCategoria.VisibleIndex = 3;
            //
            // colDisponible
            //
            this.colDisponible.Caption = "Se vende aquí";
            this.colDisponible.ColumnEdit = this.rceDisponible;
            this.colDisponible.FieldName = "Disponible";
            this.colDisponible.Name = "colDisponible";
            this.colDisponible.Visible = true;
            this.colDisponible.VisibleIndex = 4;
            this.colDisponible.Width = 90;
            //
            // rceDisponible
            //
            this.rceDisponible.AutoHeight = false;
            this.rceDisponible.Name = "rceDisponible";
            //
            // FrmCatalogoTienda
            //
            this.ClientSize = new System.Drawing.Size(940, 560);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblPie);
            this.Controls.Add(this.flpBarra);
            this.Name = "FrmCatalogoTienda";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmCatalogoTienda_Load);
            this.flpBarra.ResumeLayout(false);
            this.flpBarra.PerformLayout();
            this.tlpCeldaTienda.ResumeLayout(false);
            this.tlpCeldaTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboTienda.Properties).EndInit();
            this.tlpCeldaBuscar.ResumeLayout(false);
            this.tlpCeldaBuscar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.rceDisponible).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}

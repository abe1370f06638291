/*
 * Keeps the dbo.ArticulosGenericos table, where each row links a generic article to one category
 * and an optional source warehouse, and shows it in a read-only grid. Cargar first checks that the
 * table exists, then fills a DataTable by joining article and category names, adds the derived
 * "SaleDe" column and binds the result. The add, change-warehouse, toggle and delete actions each
 * check the FUNC_INV_TRANSFERENCIA permission first and write straight to the database. After a
 * write that succeeds, each action calls Cargar again, so the grid is always a fresh reload and is
 * never edited in place. The change-warehouse, toggle and delete actions take the focused row from
 * FilaEnfocada and find the link by the pair (IdArticuloGenerico, IdCategoria).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Reportes;

namespace IxriZo.Inventario
{
    /// <summary>
    /// <para><b>Traspaso: genéricos.</b></para>
    ///
    /// <para>Catálogo de las ligas entre un artículo genérico y las <b>CATEGORIAS</b> de las
    /// que se alimenta (un renglón por categoría), con el almacén desde el que se permite
    /// convertir. Una liga que ya se usó en algún traspaso no se borra: se desactiva.</para>
    /// </summary>
    public sealed class FrmArticulosGenericos : XtraForm
    {
        private IContainer components;
        private GridControl gridGenericos;
        private GridView vistaGenericos;
        private LabelControl lblInfo;
        private FlowLayoutPanel flujoBotones;
        private SimpleButton btnCerrar;
        private SimpleButton btnActualizar;
        private SimpleButton btnEliminar;
        private SimpleButton btnActivo;
        private SimpleButton btnAlmacen;
        private SimpleButton btnAgregar;

        /// <summary>
        /// The table currently bound to the grid. Cargar replaces it as a whole on every load, and
        /// the row actions read their ids from its DataRows.
        /// </summary>
        private DataTable _dt = new DataTable();

        public FrmArticulosGenericos() { InitializeComponent(); }

        /// <summary>
        /// Opening the form and the Actualizar button both do the same full reload.
        /// </summary>
        private void FrmArticulosGenericos_Load(object sender, EventArgs e) => Cargar();

        private void BtnAgregar_Click(object sender, EventArgs e) => Agregar();

        private void BtnAlmacen_Click(object sender, EventArgs e) => CambiarAlmacen();

        private void BtnActivo_Click(object sender, EventArgs e) => AlternarActivo();

        private void BtnEliminar_Click(object sender, EventArgs e) => Eliminar();

        private void BtnActualizar_Click(object sender, EventArgs e) => Cargar();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Loads the catalog in three steps: a schema probe, the query with name lookups, and the
        /// derived "SaleDe" column plus captions. If the probe or the query fails, the grid keeps
        /// whatever it showed before.
        /// </summary>
        private void Cargar()
        {
            // ---- 1) Soporte de ESTA base ---------------------------------------------
            ResultadoSonda sn = TraspasoGenericoService.SondearEsquema();
            // When the database has no generic-articles table, the user is warned and the form
            // closes itself instead of running a query that would fail.
            if (!sn.Disponible)
            {
                SondaEsquema.Avisar(this, sn, "FrmArticulosGenericos.Esquema",
                    "Esta base todavía no tiene la tabla de artículos genéricos.\n\n" +
                    "Vaya a Administración → Verificar / Reparar tablas.",
                    "Artículos genéricos", MessageBoxIcon.Warning);
                // Close is posted through BeginInvoke so that it runs after the current handler
                // (usually Load) returns, not in the middle of it.
                BeginInvoke(new Action(Close));   // ya no tiene nada util que ofrecer aqui
                return;
            }

            try
            {
                // ---- 2) Nombres de almacén para «Sólo sale de» -----------------------
                Dictionary<int, string> almacenes = TraspasoGenericoService.NombresDeAlmacenes();

                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    // The per-category article count is built only when Articulos.IdCategoria
                    // exists. Otherwise a typed NULL keeps the "Articulos" column in the result.
                    // The count skips the generic article itself and treats a NULL Activo as
                    // active.
                    string artSql = TraspasoGenericoService.ColumnaExiste(cn, "Articulos", "IdCategoria")
                        ? "(SELECT COUNT(*) FROM dbo.Articulos x\r\n" +
                          "                          WHERE x.IdCategoria = g.IdCategoria AND ISNULL(x.Activo, 1) = 1\r\n" +
                          "                            AND x.IdArticulo <> g.IdArticuloGenerico)"
                        : "CAST(NULL AS INT)";   // base sin Articulos.IdCategoria: no hay con que contar

                    // The LEFT JOINs keep links whose article or category row is missing. The
                    // generic's name falls back to Descripcion when Nombre is blank or only
                    // spaces, and the category name falls back to ''.
                    using (SqlDataAdapter da = new SqlDataAdapter(@"
SELECT g.IdArticuloGenerico,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Generico,
       g.IdCategoria,
       ISNULL(c.Nombre,'') AS Categoria,
       g.IdAlmacenOrigen,
       " + artSql + @" AS Articulos,
       g.Activo
  FROM dbo.ArticulosGenericos g
  LEFT JOIN dbo.Articulos  a ON a.IdArticulo  = g.IdArticuloGenerico
  LEFT JOIN dbo.Categorias c ON c.IdCategoria = g.IdCategoria
 ORDER BY Generico, g.IdArticuloGenerico, Categoria, g.IdCategoria;", cn))
                    {
                        DataTable dt = new DataTable();
                        da.Fill(dt);

                        // ---- 3) Columna derivada ----------------------------------
                        dt.Columns.Add("SaleDe", typeof(string));
                        foreach (DataRow r in dt.Rows)
                        {
                            // A NULL or non-positive warehouse means "any warehouse". An id that
                            // is missing from the dictionary, such as 7, is shown as "almacén 7".
                            if (r["IdAlmacenOrigen"] == DBNull.Value || Convert.ToInt32(r["IdAlmacenOrigen"]) <= 0)
                                r["SaleDe"] = "(cualquier almacén)";
                            else
                            {
                                int idAlm = Convert.ToInt32(r["IdAlmacenOrigen"]);
                                r["SaleDe"] = almacenes.TryGetValue(idAlm, out string? n) ? n : $"almacén {idAlm}";
                            }
                        }

                        // This moves "SaleDe" to sit right after "Categoria" before the table is
                        // bound, so the grid's generated columns show it next to the category.
                        dt.Columns["SaleDe"].SetOrdinal(dt.Columns["Categoria"].Ordinal + 1);

                        _dt = dt;
                        gridGenericos.DataSource = _dt;

                        // The id columns are hidden but stay in the table, because CambiarAlmacen,
                        // AlternarActivo and Eliminar read them from the DataRow.
                        foreach (string c in new[] { "IdArticuloGenerico", "IdCategoria", "IdAlmacenOrigen" })
                            if (vistaGenericos.Columns[c] != null) vistaGenericos.Columns[c].Visible = false;

                        // Each lookup is null-checked because these grid columns are generated
                        // from the bound table, not declared ahead of time.
                        if (vistaGenericos.Columns["Generico"] != null)
                            vistaGenericos.Columns["Generico"].Caption = "Entra al destino como";
                        if (vistaGenericos.Columns["Categoria"] != null)
                            vistaGenericos.Columns["Categoria"].Caption = "Se alimenta de la categoría";
                        if (vistaGenericos.Columns["SaleDe"] != null)
                            vistaGenericos.Columns["SaleDe"].Caption = "Sólo sale de";
                        if (vistaGenericos.Columns["Articulos"] != null)
                            vistaGenericos.Columns["Articulos"].Caption = "Artículos en la categoría";

                        // Any failure in the shared grid improvements is ignored, so the data
                        // still shows without them.
                        try { GridViewHelper.AplicarTodasMejoras(vistaGenericos); }
                        catch { }
                        vistaGenericos.BestFitColumns();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its exception and then shown. Since _dt and DataSource
                // were not replaced, the previous contents stay visible.
                AppLogger.Error($"[FrmArticulosGenericos] Cargar: {ex.Message}", ex);
                XtraMessageBox.Show("No se pudo cargar el catálogo: " + ex.Message, "Artículos genéricos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds a new link chosen in FrmLigaGenerico. If the dialog is cancelled, nothing is
        /// written and nothing is reloaded.
        /// </summary>
        private void Agregar()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Artículos genéricos")) return;

            using FrmLigaGenerico f = new FrmLigaGenerico();
            if (f.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                // The pair (generic, category) finds a link for every update and delete in this
                // form, so a second row with the same pair is refused before the insert.
                using (SqlCommand dup = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.ArticulosGenericos\r\n" +
                    "                       WHERE IdArticuloGenerico = @g AND IdCategoria = @c;", cn))
                {
                    dup.Parameters.Add("@g", SqlDbType.Int).Value = f.IdArticuloGenerico;
                    dup.Parameters.Add("@c", SqlDbType.Int).Value = f.IdCategoria;
                    // A null scalar counts as 0. Any match means the link already exists, even an
                    // inactive one, and the user is pointed to the toggle and change-warehouse
                    // buttons instead.
                    if (Convert.ToInt32(dup.ExecuteScalar() ?? 0) > 0)
                    {
                        XtraMessageBox.Show(
                            "Esa liga ya existe. Si está desactivada, actívela con «Activar / desactivar»; " +
                            "para cambiar desde qué almacén sale, use «Cambiar almacén…».",
                            "Artículos genéricos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.ArticulosGenericos (IdArticuloGenerico, IdCategoria, IdAlmacenOrigen, Activo)
VALUES (@g, @c, @alm, 1);", cn))
                {
                    cmd.Parameters.Add("@g", SqlDbType.Int).Value = f.IdArticuloGenerico;
                    cmd.Parameters.Add("@c", SqlDbType.Int).Value = f.IdCategoria;
                    // When the dialog's warehouse is null, it is stored as DB NULL, which Cargar
                    // shows as "(cualquier almacén)". New links always start active.
                    cmd.Parameters.Add("@alm", SqlDbType.Int).Value = (object)f.IdAlmacenOrigen ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    Cargar();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo guardar: " + ex.Message, "Artículos genéricos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CambiarAlmacen()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Artículos genéricos")) return;

            DataRow? r = FilaEnfocada();
            if (r is null) return;

            // The keys and the current warehouse are read before the dialog opens. The UPDATE
            // below uses these values, so it changes only the row that was focused when the button
            // was pressed.
            int idGen = Convert.ToInt32(r["IdArticuloGenerico"]);
            int idCat = Convert.ToInt32(r["IdCategoria"]);
            int? actual = r["IdAlmacenOrigen"] == DBNull.Value
                ? (int?)null : Convert.ToInt32(r["IdAlmacenOrigen"]);

            using FrmLigaGenerico f = new FrmLigaGenerico();
            // This preloads the dialog with the link's names and current warehouse. A null current
            // value stands for "any warehouse".
            f.EditarAlmacen(idGen, r["Generico"]?.ToString() ?? "", idCat,
                            r["Categoria"]?.ToString() ?? "", actual);
            if (f.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                using SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.ArticulosGenericos SET IdAlmacenOrigen = @alm
 WHERE IdArticuloGenerico = @g AND IdCategoria = @c;", cn);
                cmd.Parameters.Add("@g", SqlDbType.Int).Value = idGen;
                cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCat;
                // Only IdAlmacenOrigen changes. A null result clears the restriction by writing
                // NULL.
                cmd.Parameters.Add("@alm", SqlDbType.Int).Value = (object)f.IdAlmacenOrigen ?? DBNull.Value;
                cmd.ExecuteNonQuery();
                Cargar();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo guardar: " + ex.Message, "Artículos genéricos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AlternarActivo()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Artículos genéricos")) return;

            DataRow? r = FilaEnfocada();
            if (r is null) return;

            // A NULL Activo counts as inactive, so toggling that row writes 1. A row with Activo =
            // 1 gets @a = false.
            bool activo = r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"]);
            Ejecutar("UPDATE dbo.ArticulosGenericos SET Activo = @a\r\n" +
                     "                        WHERE IdArticuloGenerico = @g AND IdCategoria = @c;",
                Convert.ToInt32(r["IdArticuloGenerico"]),
                Convert.ToInt32(r["IdCategoria"]),
                !activo);
            Cargar();
        }

        /// <summary>
        /// Deletes a link only if its generic has never been used in GenericoComposicion. Otherwise
        /// it offers to deactivate the link so the history stays valid.
        /// </summary>
        private void Eliminar()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Artículos genéricos")) return;

            DataRow? r = FilaEnfocada();
            if (r is null) return;

            int idGen = Convert.ToInt32(r["IdArticuloGenerico"]);
            int idCat = Convert.ToInt32(r["IdCategoria"]);
            string nombre = r["Generico"]?.ToString()?.Trim() ?? "";

            try
            {
                // The count is taken by generic article only, across all of its categories. If
                // another category of the same generic was ever used, this link is blocked from
                // deletion too.
                int usos = ContarComposicion(idGen);
                if (usos > 0)
                {
                    if (XtraMessageBox.Show(
                            $"«{nombre}» ya se usó en {usos} traspaso(s), así que no se puede borrar: se perdería " +
                            "el registro de qué artículos lo componen y no habría forma de regresar esa mercancía a la bodega repartida.\n\n" +
                            "¿Desactivar la liga? Deja de ofrecerse al traspasar y el histórico se conserva.",
                            "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        return;

                    // Deactivating sets Activo to 0 directly in the SQL text. Answering No to the
                    // prompt leaves the row unchanged.
                    Ejecutar("UPDATE dbo.ArticulosGenericos SET Activo = 0\r\n" +
                             "                                WHERE IdArticuloGenerico = @g AND IdCategoria = @c;", idGen, idCat, false);
                    Cargar();
                    return;
                }

                if (XtraMessageBox.Show(
                        $"¿Borrar la liga de «{nombre}» con la categoría «{r["Categoria"]}»?\n\n" +
                        "Nunca se ha usado, así que no deja huecos.",
                        "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // Passing null means no @a parameter is added, since the DELETE uses only the two
                // keys.
                Ejecutar("DELETE FROM dbo.ArticulosGenericos\r\n" +
                         "                            WHERE IdArticuloGenerico = @g AND IdCategoria = @c;", idGen, idCat, null);
                Cargar();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo eliminar: " + ex.Message, "Artículos genéricos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Counts the GenericoComposicion rows that point to the generic. A null scalar is treated
        /// as 0, which would allow deletion.
        /// </summary>
        private static int ContarComposicion(int idGenerico)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.GenericoComposicion WHERE IdArticuloGenerico = @g;", cn);
            cmd.Parameters.Add("@g", SqlDbType.Int).Value = idGenerico;
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        private DataRow? FilaEnfocada()
        {
            // A negative handle means no data row has focus. The user is told to pick one, and
            // every caller then returns without doing anything.
            if (vistaGenericos.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Elija un renglón.", "Artículos genéricos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return vistaGenericos.GetDataRow(vistaGenericos.FocusedRowHandle);
        }

        private static void Ejecutar(string sql, int idGen, int idCat, bool? activo)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@g", SqlDbType.Int).Value = idGen;
            cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCat;
            if (activo.HasValue) cmd.Parameters.Add("@a", SqlDbType.Bit).Value = activo.Value;
            cmd.ExecuteNonQuery();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a grid docked to fill, a word-wrapped help label and a button row. The buttons
        /// are added Cerrar-first into a right-to-left flow, so Cerrar sits at the right edge and
        /// Agregar at the left. The grid is not editable, so every change goes through the buttons
        /// and Cargar.
        /// </summary>
        private void InitializeComponent()
        {
            gridGenericos = new GridControl();
            vistaGenericos = new GridView();
            lblInfo = new LabelControl();
            flujoBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnActualizar = new SimpleButton();
            btnEliminar = new SimpleButton();
            btnActivo = new SimpleButton();
            btnAlmacen = new SimpleButton();
            btnAgregar = new SimpleButton();
            ((ISupportInitialize)gridGenericos).BeginInit();
            ((ISupportInitialize)vistaGenericos).BeginInit();
            flujoBotones.SuspendLayout();
            SuspendLayout();

            // gridGenericos
            gridGenericos.Dock = DockStyle.Fill;
            gridGenericos.Location = new Point(10, 10);
            gridGenericos.MainView = vistaGenericos;
            gridGenericos.Name = "gridGenericos";
            gridGenericos.Size = new Size(900, 388);
            gridGenericos.TabIndex = 0;
            gridGenericos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vistaGenericos });

            // vistaGenericos
            vistaGenericos.GridControl = gridGenericos;
            vistaGenericos.Name = "vistaGenericos";
            vistaGenericos.OptionsBehavior.Editable = false;
            vistaGenericos.OptionsView.ShowGroupPanel = false;

            // lblInfo
            lblInfo.Appearance.Options.UseTextOptions = true;
            lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInfo.Dock = DockStyle.Bottom;
            lblInfo.Location = new Point(10, 398);
            lblInfo.MinimumSize = new Size(0, 30);
            lblInfo.Name = "lblInfo";
            lblInfo.Padding = new Padding(0, 6, 0, 2);
            lblInfo.Size = new Size(900, 60);
            lblInfo.TabIndex = 1;
            lblInfo.Text = "Un genérico —«Tela General»— se alimenta de una o varias CATEGORÍAS: al traspasar sólo acepta " +
                           "artículos de esas categorías (se captura una por renglón). «Sólo sale de» acota desde qué " +
                           "almacén se permite convertir; vacío = desde cualquiera. Qué artículos pertenecen lo dice la " +
                           "Categoría en la ficha de cada uno. Una liga que YA se usó no se borra: se desactiva.";

            // flujoBotones
            flujoBotones.AutoSize = true;
            flujoBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoBotones.Controls.Add(btnCerrar);
            flujoBotones.Controls.Add(btnActualizar);
            flujoBotones.Controls.Add(btnEliminar);
            flujoBotones.Controls.Add(btnActivo);
            flujoBotones.Controls.Add(btnAlmacen);
            flujoBotones.Controls.Add(btnAgregar);
            flujoBotones.Dock = DockStyle.Bottom;
            flujoBotones.FlowDirection = FlowDirection.RightToLeft;
            flujoBotones.Location = new Point(10, 458);
            flujoBotones.Name = "flujoBotones";
            flujoBotones.Padding = new Padding(0, 6, 0, 0);
            flujoBotones.Size = new Size(900, 42);
            flujoBotones.TabIndex = 2;

            // btnCerrar
            btnCerrar.Location = new Point(797, 9);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 30);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;

            // btnActualizar
            btnActualizar.Location = new Point(691, 9);
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(100, 30);
            btnActualizar.TabIndex = 4;
            btnActualizar.Text = "Actualizar";
            btnActualizar.Click += BtnActualizar_Click;

            // btnEliminar
            btnEliminar.Location = new Point(585, 9);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(100, 30);
            btnEliminar.TabIndex = 3;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += BtnEliminar_Click;

            // btnActivo
            btnActivo.Location = new Point(429, 9);
            btnActivo.Name = "btnActivo";
            btnActivo.Size = new Size(150, 30);
            btnActivo.TabIndex = 2;
            btnActivo.Text = "Activar / desactivar";
            btnActivo.Click += BtnActivo_Click;

            // btnAlmacen
            btnAlmacen.Location = new Point(273, 9);
            btnAlmacen.Name = "btnAlmacen";
            btnAlmacen.Size = new Size(150, 30);
            btnAlmacen.TabIndex = 1;
            btnAlmacen.Text = "Cambiar almacén…";
            btnAlmacen.Click += BtnAlmacen_Click;

            // btnAgregar
            btnAgregar.Location = new Point(147, 9);
            btnAgregar.Name = "btnAgregar";
            btnAgregar.Size = new Size(120, 30);
            btnAgregar.TabIndex = 0;
            btnAgregar.Text = "Agregar…";
            btnAgregar.Click += BtnAgregar_Click;

            // FrmArticulosGenericos
            ClientSize = new Size(920, 510);
            Controls.Add(gridGenericos);
            Controls.Add(lblInfo);
            Controls.Add(flujoBotones);
            MinimumSize = new Size(560, 380);
            Name = "FrmArticulosGenericos";
            Padding = new Padding(10);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Artículos genéricos";
            Load += FrmArticulosGenericos_Load;

            ((ISupportInitialize)gridGenericos).EndInit();
            ((ISupportInitialize)vistaGenericos).EndInit();
            flujoBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

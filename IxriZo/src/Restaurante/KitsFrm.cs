using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Operación para la encargada del restaurante: revisar los
    /// kits y los slots de cada uno. Barra de botones arriba y la lista debajo.
    ///
    /// La edición de slots se hace desde aquí sin tocar código.
    /// </summary>
    public sealed class KitsFrm : XtraForm
    {
        private IContainer components;
        private FlowLayoutPanel flpBarra;
        private SimpleButton btnMarcar;
        private SimpleButton btnEditar;
        private SimpleButton btnQuitar;
        private SimpleButton btnCerrar;
        private GridControl _grid;
        private GridView _view;

        public KitsFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnMarcar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnEditar, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnQuitar, EstiloBoton.Destructivo);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
        }

        private void KitsFrm_Load(object sender, EventArgs e)
        {
            Cargar();
        }

        private void btnMarcar_Click(object sender, System.EventArgs e)
        {
            MarcarKit();
        }

        private void btnEditar_Click(object sender, System.EventArgs e)
        {
            EditarSel();
        }

        private void btnQuitar_Click(object sender, System.EventArgs e)
        {
            DesmarcarKit();
        }

        private void btnCerrar_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void _view_DoubleClick(object sender, System.EventArgs e)
        {
            EditarSel();
        }

        /// <summary>
        /// This one table is reused on every reload. It is cleared before refilling so the grid
        /// keeps the same source.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        void Cargar()
        {
            try
            {
                // Each action opens its own short connection to the currently active database, so
                // reloads always show what the server has now.
                using (var cn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Solo se cuentan los slots activos cuando la base ya tiene la columna.
                    string filtroActivo = KitHuecosService.HayColumna(cn, null, "KitSlots", "Activo")
                        ? " AND ks.Activo = 1"
                        : string.Empty;
                    // Precio VIGENTE según la lista de precios de esta caja: el
                    // dueño marca/revisa kits y así ve el precio real que se
                    // cobrará, no el de Articulos que una lista con precio por
                    // caja pudo haber sobreescrito.
                    using (var cmd = new SqlCommand($@"
                    SELECT a.IdArticulo,
                           a.Clave, a.Nombre, {IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(cn, "a")} AS PrecioVenta,
                           (SELECT COUNT(*) FROM dbo.KitSlots ks
                            WHERE ks.IdArticuloKit = a.IdArticulo{filtroActivo}) AS Slots
                    FROM   dbo.Articulos a
                    WHERE  ISNULL(a.EsKit, 0) = 1 AND ISNULL(a.Activo,1) = 1
                    ORDER  BY a.Nombre", cn))
                    {
                        // Cleared inside the using, just before the query runs.
                        _dt.Clear();
                        new SqlDataAdapter(cmd).Fill(_dt);
                        _grid.DataSource = _dt;
                        // The id column stays in the data because edit and remove read it from the
                        // focused row, but staff do not see it.
                        if (_view.Columns["IdArticulo"] != null) _view.Columns["IdArticulo"].Visible = false;
                    }
                }
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        /// <summary>
        /// Ctrl+B is a shortcut for "mark as kit" anywhere on the form, handled before any control
        /// gets the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            if (keyData == (System.Windows.Forms.Keys.B | System.Windows.Forms.Keys.Control))
            {
                MarcarKit();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Marca un artículo como kit y le abre el editor de slots enseguida,
        /// sin tener que salir a buscarlo en el catálogo de productos.
        /// </summary>
        private void MarcarKit()
        {
            using (var f = new FrmSeleccionarArticuloKit())
            {
                // Cancelling the picker changes nothing.
                if (f.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    using (var cn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                    {
                        cn.Open();
                        using (var cmd = new SqlCommand(
                            "UPDATE dbo.Articulos SET EsKit = 1 WHERE IdArticulo = @id", cn))
                        {
                            cmd.Parameters.AddWithValue("@id", f.IdArticulo);
                            cmd.ExecuteNonQuery();

                            // This runs while the connection is still open. The update is already
                            // committed because no transaction is used, so the new kit shows up in
                            // the list.
                            Cargar();   // ya aparece en la lista antes de abrir el editor

                            // Sin kit no hay slots que llenar: abrimos el editor enseguida.
                            using (var frm = new FrmEditarKit(f.IdArticulo, f.Nombre))
                            {
                                frm.ShowDialog(this);
                                // Reloads after the editor closes, whatever the dialog result, so
                                // the slot count reflects any edits.
                                Cargar();
                            }
                        }
                    }
                }
                catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
            }
        }

        /// <summary>
        /// Quita un artículo del listado de kits sin tener que bajar a
        /// Catálogo, abrir el artículo y destildar «Es kit».
        ///
        /// La condición que SÍ importa es «ya se vendió». Si el kit ya pasó por
        /// caja, las líneas guardan IdKitSlot y un borrado duro dejaría inválidas
        /// las referencias FK que sostienen la atribución y las devoluciones.
        /// En ese caso se desactivan los huecos en vez de borrarlos.
        /// Todo va en una transacción: si algo falla, no se deja a medias.
        /// </summary>
        private void DesmarcarKit()
        {
            // A negative handle means no data row is focused (for example, an empty grid), so
            // there is nothing to remove.
            int h = _view.FocusedRowHandle;
            if (h < 0) return;
            int idArticulo = Convert.ToInt32(_view.GetRowCellValue(h, "IdArticulo"));
            string nombre = _view.GetRowCellValue(h, "Nombre")?.ToString() ?? "";

            if (XtraMessageBox.Show(
                    "¿Quitar «" + nombre + "» del listado de kits?\n\n" +
                    "Sus huecos se quitan: los que nunca se usaron se borran y los " +
                    "que ya se vendieron quedan desactivados, para que lo vendido " +
                    "conserve su liga.",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                using (var cn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Every slot change, the flag reset and the audit entry commit together. If
                    // any step throws, none of them is kept.
                    using (var tx = cn.BeginTransaction())
                    {
                        // The ids are read into a list first because the reader must be closed
                        // before other commands can run on the same connection.
                        var huecos = new List<int>();
                        using (var cmd = new SqlCommand(
                            "SELECT IdKitSlot FROM dbo.KitSlots WHERE IdArticuloKit = @id", cn, tx))
                        {
                            cmd.Parameters.AddWithValue("@id", idArticulo);
                            using (var rs = cmd.ExecuteReader())
                                while (rs.Read()) huecos.Add(rs.GetInt32(0));
                        }

                        // Checked once for the whole loop instead of once per slot.
                        bool tieneActivo = KitHuecosService.HayColumna(cn, tx, "KitSlots", "Activo");

                        foreach (int idSlot in huecos)
                        {
                            if (tieneActivo)
                            {
                                using (var cmd = new SqlCommand(
                                    "SELECT CAST(Activo AS INT) FROM dbo.KitSlots WHERE IdKitSlot = @h", cn, tx))
                                {
                                    cmd.Parameters.AddWithValue("@h", idSlot);
                                    // A slot that is already inactive and has sales would only be
                                    // deactivated and logged again, so it is skipped. An inactive
                                    // slot that was never used still goes on and is deleted.
                                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 0
                                        && KitHuecosService.VecesUsado(cn, tx, idSlot) > 0)
                                        continue; // ya quedó fuera en una pasada anterior
                                }
                            }

                            // Misma regla de siempre: si se vendió, no se borra.
                            KitHuecosService.QuitarHueco(cn, tx, idSlot);
                        }

                        using (var cmd = new SqlCommand(
                            "UPDATE dbo.Articulos SET EsKit = 0 WHERE IdArticulo = @id", cn, tx))
                        {
                            cmd.Parameters.AddWithValue("@id", idArticulo);
                            cmd.ExecuteNonQuery();
                        }

                        // The count includes slots skipped above as already deactivated.
                        KitHuecosService.Bitacora(cn, tx, "Artículo quitado de los kits", "Articulo", idArticulo,
                            $"«{nombre}» (#{idArticulo}) deja de ser kit; {huecos.Count} hueco(s) quitado(s)");

                        tx.Commit();
                        // The list is reloaded only after a successful commit.
                        Cargar();
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Otra caja usó/agregó algo mientras se hacía el quitar: no se forzó nada.
                XtraMessageBox.Show(this, ex.Message, "Quitar kit",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        void EditarSel()
        {
            int h = _view.FocusedRowHandle;
            if (h < 0) return;
            int idArticulo = Convert.ToInt32(_view.GetRowCellValue(h, "IdArticulo"));
            string nombre = _view.GetRowCellValue(h, "Nombre")?.ToString() ?? "";
            using (var f = new FrmEditarKit(idArticulo, nombre))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            flpBarra = new FlowLayoutPanel();
            btnMarcar = new SimpleButton();
            btnEditar = new SimpleButton();
            btnQuitar = new SimpleButton();
            btnCerrar = new SimpleButton();
            _grid = new GridControl();
            _view = new GridView();
            flpBarra.SuspendLayout();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnMarcar);
            flpBarra.Controls.Add(btnEditar);
            flpBarra.Controls.Add(btnQuitar);
            flpBarra.Controls.Add(btnCerrar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Location = new Point(0, 0);
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(4);
            flpBarra.Size = new Size(820, 56);
            flpBarra.TabIndex = 0;
            // btnMarcar
            btnMarcar.Name = "btnMarcar";
            btnMarcar.Size = new Size(200, 40);
            btnMarcar.TabIndex = 0;
            btnMarcar.Text = "Marcar artículo como Kit";
            btnMarcar.Click += btnMarcar_Click;
            // btnEditar
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(130, 40);
            btnEditar.TabIndex = 1;
            btnEditar.Text = "Editar slots";
            btnEditar.Click += btnEditar_Click;
            // btnQuitar
            btnQuitar.Name = "btnQuitar";
            btnQuitar.Size = new Size(140, 40);
            btnQuitar.TabIndex = 2;
            btnQuitar.Text = "Quitar de kits";
            btnQuitar.Click += btnQuitar_Click;
            // btnCerrar
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 40);
            btnCerrar.TabIndex = 3;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new Point(0, 56);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new Size(820, 424);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new BaseView[] { _view });
            // _view
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += _view_DoubleClick;
            // KitsFrm
            ClientSize = new Size(820, 480);
            Controls.Add(_grid);
            Controls.Add(flpBarra);
            MinimumSize = new Size(420, 300);
            Name = "KitsFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Kits / Combos";
            Load += KitsFrm_Load;
            flpBarra.ResumeLayout(false);
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

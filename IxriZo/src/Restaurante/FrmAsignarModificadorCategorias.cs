/*
 * Lets the user pick which categories carry one modifier and saves that choice as rows of
 * CategoriasModificadores. On Load, Cargar first checks that the table exists, then reads all
 * categories and the current links for the modifier and checks the matching items. If the table is
 * missing or the load fails, the form closes. Guardar rewrites every link for the modifier from
 * the checked items inside one transaction. Each list item is a CatItem, which carries the
 * category id and shows the category's name.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using Diseno = IxriZo.Helpers.Diseno;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Aplica un modificador a categorías completas; todos sus artículos lo heredan.
    /// </summary>
    internal sealed class FrmAsignarModificadorCategorias : XtraForm
    {
        /// <summary>
        /// Modifier whose category links are read and rewritten; set once in the constructor.
        /// </summary>
        private readonly int _idModificador;
        private System.ComponentModel.IContainer components;
        private LabelControl lblExplicacion;
        private CheckedListBoxControl _list;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;
        /// <summary>
        /// Category rows read by Cargar, in name order; each becomes one list item.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmAsignarModificadorCategorias(int idModificador)
        {
            InitializeComponent();
            _idModificador = idModificador;
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmAsignarModificadorCategorias_Load(object sender, EventArgs e) => Cargar();
        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Cargar()
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    // Checked before any query touches the table, since selecting from a missing
                    // table would fail. Instead, the user gets an informational message and the
                    // dialog closes.
                    if (!TablaExiste(cnn, "CategoriasModificadores"))
                    {
                        XtraMessageBox.Show(
                            "Esta base todavía no tiene la tabla de modificadores por categoría.\nSe crea con la migración V390: actualice y vuelva a entrar.",
                            "Modificadores", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                        return;
                    }

                    // Two separate reads: all categories here and the linked ids below, matched in
                    // memory rather than joined in SQL.
                    new SqlDataAdapter(
                        "SELECT IdCategoria, Nombre FROM dbo.Categorias ORDER BY Nombre", cnn).Fill(_dt);

                    // Ids of categories already linked to this modifier; the set turns the per-row
                    // check below into a hash lookup.
                    var out_ = new System.Collections.Generic.HashSet<int>();
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT IdCategoria FROM dbo.CategoriasModificadores WHERE IdModificador = @m", cnn))
                    {
                        cmd.Parameters.AddWithValue("@m", _idModificador);
                        using (SqlDataReader rd = cmd.ExecuteReader())
                            while (rd.Read()) out_.Add(Convert.ToInt32(rd[0]));
                    }

                    _list.Items.Clear();
                    foreach (DataRow r in _dt.Rows)
                    {
                        int id = Convert.ToInt32(r["IdCategoria"]);
                        // The bool argument sets the initial check state. Example: the category
                        // with id 7 starts checked only if 7 came back from the link query.
                        _list.Items.Add(new CatItem(id, r["Nombre"]?.ToString() ?? ""), out_.Contains(id));
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Modificadores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        /// <summary>
        /// Replace-all save: it deletes every link for the modifier, then inserts one row per
        /// checked category. Example: with links to categories 2 and 4, and the user keeping 4 and
        /// checking 6, rows 2 and 4 are deleted and rows 4 and 6 are inserted.
        /// </summary>
        private void Guardar()
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    using (SqlTransaction tx = cnn.BeginTransaction())
                    {
                        // Any failure inside this block rolls the transaction back explicitly and
                        // rethrows. The outer catch then shows the message, the dialog stays open
                        // and nothing is changed.
                        try
                        {
                            using (SqlCommand del = new SqlCommand(
                                "DELETE dbo.CategoriasModificadores WHERE IdModificador = @m", cnn, tx))
                            {
                                del.Parameters.AddWithValue("@m", _idModificador);
                                del.ExecuteNonQuery();
                            }
                            // CheckedItems yields only the checked items; anything that is not a
                            // CatItem is skipped and gets no row.
                            foreach (object it in _list.CheckedItems)
                            {
                                CatItem c = it as CatItem;
                                if (c == null) continue;
                                using (SqlCommand ins = new SqlCommand(
                                    "INSERT INTO dbo.CategoriasModificadores (IdCategoria, IdModificador) VALUES (@c, @m)",
                                    cnn, tx))
                                {
                                    ins.Parameters.AddWithValue("@c", c.Id);
                                    ins.Parameters.AddWithValue("@m", _idModificador);
                                    ins.ExecuteNonQuery();
                                }
                            }
                            tx.Commit();
                        }
                        catch { tx.Rollback(); throw; }
                        // Reached only after Commit; it reports success to the caller, and Close
                        // then ends the dialog.
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Modificadores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Tells whether a user table named dbo. followed by tabla exists. OBJECT_ID with type 'U'
        /// yields null otherwise, so the query returns 0 or 1. Any error is logged at debug level
        /// and treated as a missing table, which makes Cargar close the dialog.
        /// </summary>
        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            try
            {
                using (SqlCommand c = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    c.Parameters.AddWithValue("@o", "dbo." + tabla);
                    return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Modificadores] " + ex.Message); return false; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblExplicacion = new LabelControl();
            _list = new CheckedListBoxControl();
            flpBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_list).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            lblExplicacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblExplicacion.Dock = DockStyle.Top;
            lblExplicacion.Name = "lblExplicacion";
            lblExplicacion.Padding = new Padding(0, 0, 0, 6);
            lblExplicacion.Size = new Size(396, 40);
            lblExplicacion.TabIndex = 0;
            lblExplicacion.Text = "Categorías en las que aplica este modificador.\nTodos sus artículos lo heredan; las excepciones se quitan artículo por artículo.";

            _list.Dock = DockStyle.Fill;
            _list.Name = "_list";
            _list.TabIndex = 1;

            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(0, 6, 0, 0);
            flpBotones.Size = new Size(396, 54);
            flpBotones.TabIndex = 9;
            flpBotones.WrapContents = false;

            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += new EventHandler(btnGuardar_Click);

            CancelButton = btnCancelar;
            ClientSize = new Size(420, 480);
            Controls.Add(_list);
            Controls.Add(lblExplicacion);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAsignarModificadorCategorias";
            Padding = new Padding(12, 10, 12, 10);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Aplicar a categorías…";
            Load += new EventHandler(FrmAsignarModificadorCategorias_Load);
            ((System.ComponentModel.ISupportInitialize)_list).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// List item that keeps the category id for the inserts, while the list shows only the name
        /// through ToString.
        /// </summary>
        private sealed class CatItem
        {
            public int Id { get; }
            private readonly string _nombre;
            public CatItem(int id, string nombre) { Id = id; _nombre = nombre; }
            public override string ToString() => _nombre;
        }
    }
}

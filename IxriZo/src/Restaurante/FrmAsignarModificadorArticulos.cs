/*
 * Lets the user pick which active articles carry one modifier, and saves that choice as rows of
 * ArticulosModificadores. The constructor fixes the modifier id. The form's Load runs Cargar,
 * which fills a checked list from the database. The save button runs Guardar, which rewrites every
 * row for that modifier inside one transaction, reading the check state straight from the list
 * items.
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
    /// <summary>Diálogo para asignar un modificador a muchos artículos.</summary>
    internal sealed class FrmAsignarModificadorArticulos : XtraForm
    {
        /// <summary>
        /// Modifier whose article links are read and rewritten; set once in the constructor and
        /// used by both queries.
        /// </summary>
        private readonly int _idModificador;
        private System.ComponentModel.IContainer components;
        private LabelControl lblExplicacion;
        private CheckedListBoxControl _list;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;
        /// <summary>
        /// Holds the rows read by Cargar; each row becomes one list item.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmAsignarModificadorArticulos(int idModificador)
        {
            InitializeComponent();
            _idModificador = idModificador;
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmAsignarModificadorArticulos_Load(object sender, EventArgs e) => Cargar();
        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Cargar()
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    // The LEFT JOIN keeps every active article and marks Asignado as 1 only when a
                    // link to this modifier exists, and a null Activo counts as active. Example:
                    // Clave "A12" with Nombre "Tacos" is shown as "A12 Tacos".
                    string sql = @"
                    SELECT a.IdArticulo, RTRIM(ISNULL(a.Clave,'') + ' ' + a.Nombre) AS Nombre,
                           CASE WHEN am.IdArticulo IS NULL THEN 0 ELSE 1 END AS Asignado
                    FROM   dbo.Articulos a
                    LEFT JOIN dbo.ArticulosModificadores am
                           ON am.IdArticulo = a.IdArticulo AND am.IdModificador = @id
                    WHERE  ISNULL(a.Activo,1) = 1
                    ORDER  BY a.Nombre";
                    using (SqlCommand cmd = new SqlCommand(sql, cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", _idModificador);
                        // Cleared first so that a repeated load does not append rows to the
                        // earlier ones.
                        _dt.Clear();
                        new SqlDataAdapter(cmd).Fill(_dt);
                        // Batches the item adds so the list repaints once instead of once per
                        // article; the finally keeps EndUpdate paired even if a conversion throws.
                        _list.BeginUpdate();
                        try
                        {
                            _list.Items.Clear();
                            foreach (DataRow r in _dt.Rows)
                            {
                                int     id       = Convert.ToInt32(r["IdArticulo"]);
                                string  nombre   = r["Nombre"]?.ToString() ?? "";
                                bool    asignado = Convert.ToInt32(r["Asignado"]) == 1;
                                // The item value is the article id, which Guardar reads back to
                                // build the inserts.
                                _list.Items.Add(new CheckedListBoxItem(
                                    id, nombre,
                                    asignado ? CheckState.Checked : CheckState.Unchecked));
                            }
                        }
                        finally { _list.EndUpdate(); }
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudieron cargar los artículos:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failed load the list may be empty, and saving it would delete every link
                // to the modifier and insert none, so both the button and the Enter key path are
                // cut off.
                btnGuardar.Enabled = false;
                AcceptButton = null;
            }
        }

        /// <summary>
        /// Replace-all save: it deletes every link of the modifier, then inserts one row per
        /// checked item. Example: with links to articles 5 and 9, and the user checking 9 and 12,
        /// rows 5 and 9 are deleted and rows 9 and 12 are inserted.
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
                        using (SqlCommand del = new SqlCommand(
                            "DELETE dbo.ArticulosModificadores WHERE IdModificador=@id", cnn, tx))
                        {
                            del.Parameters.AddWithValue("@id", _idModificador);
                            del.ExecuteNonQuery();
                        }

                        // Unchecked and indeterminate items are skipped; only the Checked state
                        // produces a row.
                        for (int i = 0; i < _list.ItemCount; i++)
                        {
                            if (_list.GetItemCheckState(i) != CheckState.Checked) continue;
                            CheckedListBoxItem item = _list.GetItem(i) as CheckedListBoxItem;
                            if (item == null) continue;

                            using (SqlCommand ins = new SqlCommand(
                                @"INSERT INTO dbo.ArticulosModificadores (IdArticulo, IdModificador)
                                  VALUES (@a, @m)", cnn, tx))
                            {
                                ins.Parameters.AddWithValue("@a", Convert.ToInt32(item.Value));
                                ins.Parameters.AddWithValue("@m", _idModificador);
                                ins.ExecuteNonQuery();
                            }
                        }
                        // If any command throws before this point, the transaction is disposed
                        // uncommitted and rolled back, so the earlier links stay as they were.
                        tx.Commit();
                        // On a dialog shown modally, setting DialogResult closes it and tells the
                        // caller the save succeeded; on an error the dialog stays open and shows
                        // the message.
                        DialogResult = DialogResult.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error");
            }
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
            lblExplicacion.Text = "Seleccione los platillos a los que aplica este modificador:";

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

            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new Size(420, 480);
            Controls.Add(_list);
            Controls.Add(lblExplicacion);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAsignarModificadorArticulos";
            Padding = new Padding(12, 10, 12, 10);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Aplicar a artículos…";
            Load += new EventHandler(FrmAsignarModificadorArticulos_Load);
            ((System.ComponentModel.ISupportInitialize)_list).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

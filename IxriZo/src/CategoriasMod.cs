/*
 * Shows a small dialog that adds, renames or deletes one row of the categorias table. The caller
 * sets identificador to pick the mode and, for modify and delete, sets id_categoria_mod to pick
 * the row. Both fields must be set before the form loads, because the Load handler reads them once
 * to fill the two boxes and relabel the action button. The action button validates both boxes,
 * opens its own connection, runs the statement for the mode, reports success and closes. Any
 * exception is shown in a message box and leaves the form open.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo
{
    public class CategoriasMod : XtraForm
    {
        // 0: Insertar, 1: Modificar, 2: Eliminar
        public int id_categoria_mod = 0;
        /// <summary>
        /// Read by both Load and the action click. Any value other than 0, 1 or 2 leaves the boxes
        /// empty, and a click then passes validation and opens a connection without running any
        /// statement.
        /// </summary>
        public int identificador = 0;

        private IContainer components = null;
        private LabelControl labelControl1;
        private TextEdit textEdit1;
        private TextEdit textEdit2;
        private LabelControl labelControl2;
        private SimpleButton simpleButton1;
        private SimpleButton simpleButton2;

        public CategoriasMod()
        {
            InitializeComponent();
        }

        private void simpleButton2_Click(object sender, EventArgs e) { this.Close(); }

        private void CategoriasMod_Load(object sender, EventArgs e)
        {
            try
            {
                // Each handler opens and disposes its own connection, so no connection is held
                // while the dialog waits for the user.
                using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CategoriasMod_Load"))
                {
                    if (identificador == 1) // Modificar
                    {
                        using (SqlCommand command = new SqlCommand("SELECT * FROM categorias WHERE idCategoria = @id_cat", conn))
                        {
                            command.Parameters.AddWithValue("@id_cat", id_categoria_mod);
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                // If no row matches the id, the boxes stay empty, the key stays
                                // editable and the button keeps "Guardar". A click then stops at
                                // the description check.
                                if (reader.Read())
                                {
                                    textEdit1.Text = reader["CLAVE"].ToString();
                                    textEdit2.Text = reader["NOMBRE"].ToString();
                                    // The key is locked because the update statement writes only
                                    // NOMBRE, matched by idCategoria, so any edit to the key would
                                    // be ignored.
                                    this.textEdit1.Enabled = false; // No se debe editar la clave
                                    this.simpleButton1.Text = "Modificar";
                                }
                            }
                        }
                    }
                    else if (identificador == 2) // Eliminar
                    {
                        using (SqlCommand command = new SqlCommand("SELECT * FROM categorias WHERE idCategoria = @id_cat", conn))
                        {
                            command.Parameters.AddWithValue("@id_cat", id_categoria_mod);
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    textEdit1.Text = reader["CLAVE"].ToString();
                                    textEdit2.Text = reader["NOMBRE"].ToString();
                                    // In delete mode both boxes are locked, because the row is
                                    // only shown for confirmation before it is deleted by id.
                                    this.textEdit1.Enabled = false;
                                    this.textEdit2.Enabled = false;
                                    this.simpleButton1.Text = "Eliminar";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar datos: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void simpleButton1_Click(object sender, EventArgs e)
        {
            // The description is checked before the key, so with both boxes empty only the
            // description message appears. This check runs in every mode, including delete.
            if (textEdit2.Text == "")
            {
                XtraMessageBox.Show("Debe Capturar la Descripcion de la Categoria", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Validar Clave
            if (string.IsNullOrEmpty(textEdit1.Text))
            {
                XtraMessageBox.Show("Debe Capturar la Clave de la Categoria", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("simpleButton1_Click"))
                {
                    if (identificador == 0) // INSERTAR
                    {
                        // Validar si la clave ya existe
                        using (SqlCommand validateCmd = new SqlCommand("SELECT COUNT(1) FROM categorias WHERE CLAVE = @clave", conn))
                        {
                            validateCmd.Parameters.AddWithValue("@clave", textEdit1.Text.Trim());
                            // COUNT(1) returns one number, such as 0 for a new key or 1 for a
                            // taken one. Any value above 0 returns before the INSERT and leaves
                            // the form open for another key.
                            int count = Convert.ToInt32(validateCmd.ExecuteScalar());
                            if (count > 0)
                            {
                                XtraMessageBox.Show("La Clave ya existe en la base de datos. Capture una clave distinta.", "Clave Duplicada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                        }

                        // Every new category is stored with ACTIVO set to 1.
                        using (SqlCommand command = new SqlCommand("INSERT INTO categorias (CLAVE, NOMBRE, ACTIVO) VALUES (@clave, @descr, 1)", conn))
                        {
                            command.Parameters.AddWithValue("@clave", textEdit1.Text);
                            command.Parameters.AddWithValue("@descr", textEdit2.Text);
                            command.ExecuteNonQuery();
                        }
                        XtraMessageBox.Show("Categoria Agregada Correctamente", "Agregar Categoria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.Close();
                    }
                    else if (identificador == 1) // MODIFICAR
                    {
                        // The key is not part of the SET clause, so a category keeps the key it
                        // was created with.
                        using (SqlCommand command = new SqlCommand("UPDATE categorias SET NOMBRE = @descr WHERE idCategoria = @id_cat", conn))
                        {
                            command.Parameters.AddWithValue("@descr", textEdit2.Text);
                            command.Parameters.AddWithValue("@id_cat", id_categoria_mod);
                            command.ExecuteNonQuery();
                        }
                        XtraMessageBox.Show("Categoria Modificada Correctamente", "Modificar Categoria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.Close();
                    }
                    else if (identificador == 2) // ELIMINAR
                    {
                        using (SqlCommand command = new SqlCommand("DELETE FROM categorias WHERE idCategoria = @id_cat", conn))
                        {
                            command.Parameters.AddWithValue("@id_cat", id_categoria_mod);
                            // Only the id is used here; the text boxes matter to delete mode only
                            // through the earlier validation.
                            command.ExecuteNonQuery();
                        }
                        XtraMessageBox.Show("Categoria Eliminada Correctamente", "Eliminar Categoria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The form is not closed on failure, so the user can correct the input and retry.
                XtraMessageBox.Show("Error al procesar la solicitud: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The key box accepts at most 10 characters and the description box
        /// 255. Enter triggers the action button and Esc triggers Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelControl1 = new LabelControl();
            this.textEdit1 = new TextEdit();
            this.textEdit2 = new TextEdit();
            this.labelControl2 = new LabelControl();
            this.simpleButton1 = new SimpleButton();
            this.simpleButton2 = new SimpleButton();
            ((ISupportInitialize)(this.textEdit1.Properties)).BeginInit();
            ((ISupportInitialize)(this.textEdit2.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // labelControl1
            // 
            this.labelControl1.Appearance.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.labelControl1.Appearance.Options.UseFont = true;
            this.labelControl1.Location = new Point(12, 21);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new Size(34, 13);
            this.labelControl1.TabIndex = 0;
            this.labelControl1.Text = "Clave:";
            // 
            // textEdit1
            // 
            this.textEdit1.Location = new Point(98, 14);
            this.textEdit1.Name = "textEdit1";
            this.textEdit1.Properties.MaxLength = 10;
            this.textEdit1.Size = new Size(128, 20);
            this.textEdit1.TabIndex = 1;
            // 
            // textEdit2
            // 
            this.textEdit2.Location = new Point(98, 48);
            this.textEdit2.Name = "textEdit2";
            this.textEdit2.Properties.MaxLength = 255;
            this.textEdit2.Size = new Size(335, 20);
            this.textEdit2.TabIndex = 3;
            // 
            // labelControl2
            // 
            this.labelControl2.Appearance.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.labelControl2.Appearance.Options.UseFont = true;
            this.labelControl2.Location = new Point(12, 55);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new Size(68, 13);
            this.labelControl2.TabIndex = 2;
            this.labelControl2.Text = "Descripción:";
            // 
            // simpleButton1
            // 
            this.simpleButton1.Location = new Point(12, 103);
            this.simpleButton1.Name = "simpleButton1";
            this.simpleButton1.Size = new Size(91, 33);
            this.simpleButton1.TabIndex = 4;
            this.simpleButton1.Text = "Guardar";
            this.simpleButton1.Click += new EventHandler(this.simpleButton1_Click);
            // 
            // simpleButton2
            // 
            this.simpleButton2.Location = new Point(342, 103);
            this.simpleButton2.Name = "simpleButton2";
            this.simpleButton2.Size = new Size(91, 33);
            this.simpleButton2.TabIndex = 5;
            this.simpleButton2.Text = "Cancelar";
            this.simpleButton2.Click += new EventHandler(this.simpleButton2_Click);
            // 
            // CategoriasMod
            // 
            this.AcceptButton = this.simpleButton1;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.simpleButton2;
            this.ClientSize = new Size(445, 162);
            this.Controls.Add(this.simpleButton2);
            this.Controls.Add(this.simpleButton1);
            this.Controls.Add(this.textEdit2);
            this.Controls.Add(this.labelControl2);
            this.Controls.Add(this.textEdit1);
            this.Controls.Add(this.labelControl1);
            this.IconOptions.Image = IxriZo.Properties.Resources.Icono;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CategoriasMod";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Categoria";
            this.Load += new EventHandler(this.CategoriasMod_Load);
            ((ISupportInitialize)(this.textEdit1.Properties)).EndInit();
            ((ISupportInitialize)(this.textEdit2.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

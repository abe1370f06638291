/*
 * Adds, modifies or deletes one row of the tipos_credito table. The public identificador field
 * picks the mode: 0 inserts a new CLAVE/DESCRIPCION pair, 1 updates the description of the row
 * whose id is id_tipo_credito_mod, and 2 deletes that row. The caller must set both fields before
 * the form loads. The Load handler reads the row into the two text boxes, locks fields and
 * relabels the main button to match the mode. The main button checks the input, runs the matching
 * SQL on a new connection from SqlConnectionFactory.OpenNew, shows a message and closes the form.
 */
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo
{
    public class TiposDeCreditoMod : XtraForm
    {
        /// <summary>
        /// Key of the row to show, update or delete; modes 1 and 2 read it, mode 0 ignores it.
        /// </summary>
        public int id_tipo_credito_mod;
        /// <summary>
        /// Mode selector. With any value other than 0, 1 or 2, Load fills nothing and the save
        /// button only runs its input checks.
        /// </summary>
        public int identificador;

        private IContainer components;
        private LabelControl labelControl1;
        private TextEdit textEdit1;
        private TextEdit textEdit2;
        private LabelControl labelControl2;
        private SimpleButton simpleButton1;
        private SimpleButton simpleButton2;

        public TiposDeCreditoMod()
        {
            InitializeComponent();
        }

        private void simpleButton2_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// If no row matches the id, the boxes stay empty and the button keeps its "Guardar"
        /// caption. Database nulls come out of ToString as empty text.
        /// </summary>
        private void TiposDeCreditoMod_Load(object sender, EventArgs e)
        {
            if (identificador == 1)
            {
                string query = "SELECT * FROM tipos_credito WHERE id = @id";

                using (SqlConnection connection = SqlConnectionFactory.OpenNew())
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@id", id_tipo_credito_mod);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            textEdit1.Text = reader["CLAVE"]?.ToString() ?? string.Empty;
                            textEdit2.Text = reader["DESCRIPCION"]?.ToString() ?? string.Empty;
                            // The key is locked in modify mode because the UPDATE in the save
                            // handler changes only DESCRIPCION.
                            textEdit1.Enabled = false;
                            simpleButton1.Text = "Modificar";
                        }
                    }
                }
            }

            if (identificador == 2)
            {
                string query = "SELECT * FROM tipos_credito WHERE id = @id";

                using (SqlConnection connection = SqlConnectionFactory.OpenNew())
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@id", id_tipo_credito_mod);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            textEdit1.Text = reader["CLAVE"]?.ToString() ?? string.Empty;
                            textEdit2.Text = reader["DESCRIPCION"]?.ToString() ?? string.Empty;
                            textEdit1.Enabled = false;
                            // Both boxes are locked in delete mode, so the user can only confirm
                            // or cancel.
                            textEdit2.Enabled = false;
                            simpleButton1.Text = "Eliminar";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The checks run in every mode, delete included. The description is checked before the
        /// key, so with both boxes empty only the description message appears.
        /// </summary>
        private void simpleButton1_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(textEdit2.Text))
            {
                XtraMessageBox.Show("Debe Capturar la Descripción", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (string.IsNullOrEmpty(textEdit1.Text))
            {
                XtraMessageBox.Show("Debe Capturar la Clave", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The duplicate check and the insert share one connection. The check trims the key,
            // but the insert stores the text as typed: " A1" is checked as "A1" and stored as "
            // A1".
            if (identificador == 0)
            {
                using (SqlConnection connection = SqlConnectionFactory.OpenNew())
                {
                    using (SqlCommand checkCommand = new SqlCommand("SELECT COUNT(1) FROM tipos_credito WHERE CLAVE = @clave", connection))
                    {
                        checkCommand.Parameters.AddWithValue("@clave", textEdit1.Text.Trim());
                        // Any count above zero stops the insert with a warning, and the form stays
                        // open for correction.
                        int count = Convert.ToInt32(checkCommand.ExecuteScalar());
                        if (count > 0)
                        {
                            XtraMessageBox.Show("La Clave ya existe", "Duplicada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }

                    using (SqlCommand insertCommand = new SqlCommand(
                        "INSERT INTO tipos_credito (CLAVE, DESCRIPCION) VALUES (@clave, @descr)", connection))
                    {
                        insertCommand.Parameters.AddWithValue("@clave", textEdit1.Text);
                        insertCommand.Parameters.AddWithValue("@descr", textEdit2.Text);
                        insertCommand.ExecuteNonQuery();
                    }

                    XtraMessageBox.Show("Agregado Correctamente", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }

            if (identificador == 1)
            {
                // The success message is shown whatever number of rows the statement affects.
                string query = "UPDATE tipos_credito SET DESCRIPCION = @descr WHERE id = @id";

                using (SqlConnection connection = SqlConnectionFactory.OpenNew())
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@descr", textEdit2.Text);
                    command.Parameters.AddWithValue("@id", id_tipo_credito_mod);
                    command.ExecuteNonQuery();

                    XtraMessageBox.Show("Modificado Correctamente", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }

            if (identificador == 2)
            {
                // As with the update, the affected-row count is not read before the success
                // message.
                string query = "DELETE FROM tipos_credito WHERE id = @id";

                using (SqlConnection connection = SqlConnectionFactory.OpenNew())
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@id", id_tipo_credito_mod);
                    command.ExecuteNonQuery();

                    XtraMessageBox.Show("Eliminado Correctamente", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }
        }

        /// <summary>
        /// Disposes the designer container only on an explicit dispose, then lets the base form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Limits the key to 10 characters and the description to 255. AcceptButton makes Enter
        /// trigger the save handler, and CancelButton makes Esc trigger the close handler.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TiposDeCreditoMod));
            labelControl1 = new LabelControl();
            textEdit1 = new TextEdit();
            textEdit2 = new TextEdit();
            labelControl2 = new LabelControl();
            simpleButton1 = new SimpleButton();
            simpleButton2 = new SimpleButton();
            ((ISupportInitialize)textEdit1.Properties).BeginInit();
            ((ISupportInitialize)textEdit2.Properties).BeginInit();
            SuspendLayout();
            //
            // labelControl1
            //
            labelControl1.Appearance.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            labelControl1.Appearance.Options.UseFont = true;
            labelControl1.Location = new Point(12, 21);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new Size(34, 13);
            labelControl1.TabIndex = 0;
            labelControl1.Text = "Clave:";
            //
            // textEdit1
            //
            textEdit1.Location = new Point(98, 14);
            textEdit1.Name = "textEdit1";
            textEdit1.Properties.MaxLength = 10;
            textEdit1.Size = new Size(128, 28);
            textEdit1.TabIndex = 1;
            //
            // textEdit2
            //
            textEdit2.Location = new Point(98, 48);
            textEdit2.Name = "textEdit2";
            textEdit2.Properties.MaxLength = 255;
            textEdit2.Size = new Size(335, 28);
            textEdit2.TabIndex = 3;
            //
            // labelControl2
            //
            labelControl2.Appearance.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            labelControl2.Appearance.Options.UseFont = true;
            labelControl2.Location = new Point(12, 55);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new Size(68, 13);
            labelControl2.TabIndex = 2;
            labelControl2.Text = "Descripción:";
            //
            // simpleButton1
            //
            simpleButton1.Location = new Point(12, 103);
            simpleButton1.Name = "simpleButton1";
            simpleButton1.Size = new Size(91, 33);
            simpleButton1.TabIndex = 4;
            simpleButton1.Text = "Guardar";
            simpleButton1.Click += new EventHandler(simpleButton1_Click);
            //
            // simpleButton2
            //
            simpleButton2.Location = new Point(342, 103);
            simpleButton2.Name = "simpleButton2";
            simpleButton2.Size = new Size(91, 33);
            simpleButton2.TabIndex = 5;
            simpleButton2.Text = "Cancelar";
            simpleButton2.Click += new EventHandler(simpleButton2_Click);
            //
            // TiposDeCreditoMod
            //
            AcceptButton = simpleButton1;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = simpleButton2;
            ClientSize = new Size(445, 162);
            Controls.Add(simpleButton2);
            Controls.Add(simpleButton1);
            Controls.Add(textEdit2);
            Controls.Add(labelControl2);
            Controls.Add(textEdit1);
            Controls.Add(labelControl1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TiposDeCreditoMod";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Tipo de Crédito";
            Load += new EventHandler(TiposDeCreditoMod_Load);
            ((ISupportInitialize)textEdit1.Properties).EndInit();
            ((ISupportInitialize)textEdit2.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

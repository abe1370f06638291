/*
 * Edits one row of dbo.TiposReceta. Ir fills the editors, either with defaults for a new type or
 * from the row read with SqlCargar. Guardar validates, checks that the clave is unique, then
 * inserts or updates inside a transaction. The field _id is the shared state: null means alta
 * mode, and Guardar sets it to the new identity after an insert, so the next save updates that
 * row. On Load the form calls Ir with the constructor's id, then passes Ir, Guardar, a getter for
 * _id, the table's column names and both buttons to CatalogoCrudEnganche.Montar.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraEditors.Repository;
using IxriZo.Edicion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Catálogo «Tipos de receta»: cada tipo dice cuántos días es vigente, cuántas veces se surte, si sirve para
    /// controlados, si lleva sello o firma, el color que lo distingue y su fundamento legal.
    /// </summary>
    public partial class FrmTiposReceta : XtraForm
    {
        /// <summary>
        /// Null means alta mode: it decides the window title, whether Ir reads from the database,
        /// and whether Guardar runs INSERT or UPDATE.
        /// </summary>
        private int? _id;

        /// <summary>
        /// The ISNULL defaults (30 days, 1 surtido, firma and activo true) match the values Ir sets
        /// for a new record, so a row with NULL columns loads like a fresh one. Ir reads columns by
        /// ordinal, so the column order here must match its GetXxx calls.
        /// </summary>
        internal const string SqlCargar = @"
                SELECT Clave, Nombre, ISNULL(DiasVigencia,30), CAST(ISNULL(PermiteControlados,0) AS BIT), CAST(ISNULL(RequiereSello,0) AS BIT),
                       CAST(ISNULL(RequiereFirma,1) AS BIT), ISNULL(MaxSurtidos,1), ISNULL(ColorReceta,''), ISNULL(NormaNOM,''),
                       CAST(ISNULL(Activo,1) AS BIT)
                  FROM dbo.TiposReceta WHERE IdTipo = @id";

        /// <summary>
        /// With no id the form opens in alta mode.
        /// </summary>
        public FrmTiposReceta() : this(null) { }

        public FrmTiposReceta(int? id)
        {
            _id = id;
            InitializeComponent();
            Text = _id.HasValue ? "Tipos de receta - Edición" : "Tipos de receta - Alta";
        }

        private void FrmTiposReceta_Load(object sender, EventArgs e)
        {
            Ir(_id);
            // A lambda is passed instead of the value, so each read sees the current _id,
            // including the one Guardar assigns after an insert.
            CatalogoCrudEnganche.Montar(this, new[] { "TiposReceta" }, () => _id, Guardar, Ir,
                new[] { "Clave", "Nombre", "DiasVigencia", "PermiteControlados", "RequiereSello", "RequiereFirma",
                        "MaxSurtidos", "ColorReceta", "NormaNOM", "Activo" },
                null, new Control[] { btnGuardar, btnCancelar });
        }

        private void Ir(int? id)
        {
            _id = id;
            Text = id.HasValue ? "Tipos de receta - Edición" : "Tipos de receta - Alta";
            if (!id.HasValue)
            {
                txtClave.Text = string.Empty;
                txtNombre.Text = string.Empty;
                // These are the same defaults as the designer's EditValue settings and the ISNULL
                // fallbacks in SqlCargar.
                spnDiasVigencia.Value = 30;
                spnMaxSurtidos.Value = 1;
                chkPermiteControlados.Checked = false;
                chkRequiereSello.Checked = false;
                chkRequiereFirma.Checked = true;
                txtColor.Text = string.Empty;
                txtFundamento.Text = string.Empty;
                chkActivo.Checked = true;
                return;
            }
            using (var cn = SqlConnectionFactory.OpenNew(nameof(Ir), @"C:\ixrizo-inst\IxriZo\Farmacia\FrmTiposReceta.cs"))
            using (var sel = new SqlCommand(SqlCargar, cn))
            {
                sel.Parameters.AddWithValue("@id", id.Value);
                using (var r = sel.ExecuteReader())
                {
                    // If no row matches, the editors keep their previous contents, although _id
                    // and the title already indicate edición.
                    if (!r.Read()) return;
                    txtClave.Text = r.GetString(0);
                    txtNombre.Text = r.GetString(1);
                    // The value is clamped to the designer's spin range. For example, a stored 0
                    // shows as 1 and a stored 5000 shows as 3650; MaxSurtidos is clamped the same
                    // way to 1..99.
                    spnDiasVigencia.Value = Math.Clamp(r.GetInt32(2), 1, 3650);
                    chkPermiteControlados.Checked = r.GetBoolean(3);
                    chkRequiereSello.Checked = r.GetBoolean(4);
                    chkRequiereFirma.Checked = r.GetBoolean(5);
                    spnMaxSurtidos.Value = Math.Clamp(r.GetInt32(6), 1, 99);
                    txtColor.Text = r.GetString(7);
                    txtFundamento.Text = r.GetString(8);
                    chkActivo.Checked = r.GetBoolean(9);
                }
            }
        }

        private int? Guardar()
        {
            // The trimmed values are the ones that are validated, checked for duplicates and
            // saved.
            string clave = txtClave.Text.Trim();
            string nombre = txtNombre.Text.Trim();
            if (clave.Length == 0) { XtraMessageBox.Show("Capture la clave del tipo de receta.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtClave.Focus(); return null; }
            if (nombre.Length == 0) { XtraMessageBox.Show("Capture el nombre del tipo de receta: es lo que se elige al capturar una receta.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtNombre.Focus(); return null; }
            using (var cn = SqlConnectionFactory.OpenNew(nameof(Guardar), @"C:\ixrizo-inst\IxriZo\Farmacia\FrmTiposReceta.cs"))
            {
                // In alta, @id is NULL, so every row counts as a duplicate. In edición the row's
                // own IdTipo is excluded, which lets a type keep its clave. This check runs before
                // the transaction starts.
                using (var dup = new SqlCommand("SELECT TOP 1 1 FROM dbo.TiposReceta WHERE Clave = @clave AND (@id IS NULL OR IdTipo <> @id)", cn))
                {
                    dup.Parameters.AddWithValue("@clave", clave);
                    // The cast to object is needed so that ?? can mix int? with DBNull.
                    dup.Parameters.AddWithValue("@id", (object)_id ?? DBNull.Value);
                    if (dup.ExecuteScalar() != null)
                    {
                        XtraMessageBox.Show("La clave «" + clave + "» ya la usa otro tipo de receta.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtClave.Focus();
                        return null;
                    }
                }
                using var trans = cn.BeginTransaction();
                // Saved so that a failed insert does not leave _id pointing at a row that was
                // rolled back.
                int? idPrevio = _id;
                try
                {
                    using (var cmd = new SqlCommand { Connection = cn, Transaction = trans })
                    {
                        cmd.Parameters.AddWithValue("@clave", clave);
                        cmd.Parameters.AddWithValue("@nombre", nombre);
                        // The cast drops the decimal part; IsFloatValue is false, so the spin
                        // already holds a whole number.
                        cmd.Parameters.AddWithValue("@dias", (int)spnDiasVigencia.Value);
                        cmd.Parameters.AddWithValue("@ctrl", chkPermiteControlados.Checked);
                        cmd.Parameters.AddWithValue("@sello", chkRequiereSello.Checked);
                        cmd.Parameters.AddWithValue("@firma", chkRequiereFirma.Checked);
                        cmd.Parameters.AddWithValue("@surt", (int)spnMaxSurtidos.Value);
                        // A blank color or fundamento is stored as NULL, which SqlCargar reads
                        // back as an empty string.
                        cmd.Parameters.AddWithValue("@color", txtColor.Text.Trim().Length == 0 ? (object)DBNull.Value : txtColor.Text.Trim());
                        cmd.Parameters.AddWithValue("@norma", txtFundamento.Text.Trim().Length == 0 ? (object)DBNull.Value : txtFundamento.Text.Trim());
                        cmd.Parameters.AddWithValue("@activo", chkActivo.Checked);
                        if (_id.HasValue)
                        {
                            // COL_LENGTH plus sp_executesql keeps the batch valid on databases
                            // without IdTipoRecetaRequerida, because the inner statement is
                            // compiled only when that column exists. The propagation runs in the
                            // same transaction, so it commits or rolls back together with the
                            // type's own update.
                            cmd.CommandText = @"
                        UPDATE dbo.TiposReceta
                           SET Clave=@clave, Nombre=@nombre, DiasVigencia=@dias, PermiteControlados=@ctrl, RequiereSello=@sello,
                               RequiereFirma=@firma, MaxSurtidos=@surt, ColorReceta=@color, NormaNOM=@norma, Activo=@activo
                         WHERE IdTipo=@id;
                        -- La clave de texto que las clasificaciones guardan de respaldo sigue a la del tipo: las cajas con una
                        -- versión anterior todavía enlazan por ese texto.
                        IF COL_LENGTH('dbo.ClasificacionControlados','IdTipoRecetaRequerida') IS NOT NULL
                            EXEC sp_executesql
                                N'UPDATE c SET RequiereTipoReceta = t.Clave
                                    FROM dbo.ClasificacionControlados c JOIN dbo.TiposReceta t ON t.IdTipo = c.IdTipoRecetaRequerida
                                   WHERE c.IdTipoRecetaRequerida = @id AND ISNULL(c.RequiereTipoReceta, '''') <> t.Clave',
                                N'@id INT', @id = @id;";
                            cmd.Parameters.AddWithValue("@id", _id.Value);
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            cmd.CommandText = @"
                        INSERT INTO dbo.TiposReceta
                            (Clave, Nombre, DiasVigencia, PermiteControlados, RequiereSello, RequiereFirma, MaxSurtidos, ColorReceta, NormaNOM, Activo)
                        VALUES (@clave, @nombre, @dias, @ctrl, @sello, @firma, @surt, @color, @norma, @activo);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);";
                            // SCOPE_IDENTITY returns the identity generated by this INSERT. It is
                            // stored in _id before Commit, which is why idPrevio is restored on
                            // failure.
                            _id = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // A failure during rollback is only logged, so the message shown to the user
                    // is the original save error.
                    try { trans.Rollback(); } catch (Exception ex2) { AppLogger.Debug("[FrmTiposReceta] rollback: " + ex2.Message); }
                    _id = idPrevio;
                    XtraMessageBox.Show("No se pudo guardar el tipo de receta:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                // After a successful save the form stays in edición mode, and the caller receives
                // the id; a null return means validation or saving failed.
                Text = "Tipos de receta - Edición";
                return _id;
            }
        }
    }
}

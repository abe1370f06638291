/*
 * Edits the units catalog through the shared catalog editor base and swaps in a lookup editor for
 * the SAT unit key column, filled from the sat_unidades table. Once the fields exist, a change to
 * the name suggests a SAT key, but only while that key is still empty. Validation fills a blank
 * abbreviation from the name. Loading the SAT list first checks which descriptive column exists,
 * and a failed load yields an empty table, so the form still opens.
 */
using System;
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.CFDI;
using IxriZo.Fiscal;

namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de unidades: clave corta, nombre y la clave SAT para CFDI 4.0.
    /// </summary>
    public sealed class FrmUnidades : CatalogoEditorFrm
    {
        /// <summary>
        /// This name and clave_unidad_sat are both accepted, compared without case, in EditorDe and
        /// CamposListos.
        /// </summary>
        private const string ColumnaClaveSat = "ClaveUnidadSAT";

        private System.ComponentModel.IContainer components;

        public FrmUnidades(int? id = null)
            : base(new[] { "Unidades", "unidades" }, "Unidades", id)
        {
            InitializeComponent();
        }

        protected override DevExpress.XtraEditors.BaseEdit EditorDe(CatalogoColumna columna)
        {
            // Only the SAT key column gets a custom editor, and every other column returns null.
            if (!columna.Nombre.Equals(ColumnaClaveSat, StringComparison.OrdinalIgnoreCase) &&
                !columna.Nombre.Equals("clave_unidad_sat", StringComparison.OrdinalIgnoreCase))
                return null;

            var editorClave = new DevExpress.XtraEditors.LookUpEdit();
            editorClave.Properties.NullText = "(sin clave del SAT)";
            // The popup shows the combined "key — description" text, while the stored value is the
            // bare clave.
            editorClave.Properties.DisplayMember = "descripcion";
            editorClave.Properties.ValueMember = "clave";
            editorClave.Properties.ShowHeader = false;
            editorClave.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.OnlyInPopup;
            editorClave.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            // The SAT table is queried again each time this editor is built.
            editorClave.Properties.DataSource = CargarUnidadesSat();
            // Builds the popup columns from the loaded table, so an empty table gives an editor
            // with no rows.
            editorClave.Properties.PopulateColumns();
            return editorClave;
        }

        protected override void CamposListos()
        {
            // Both capitalizations are tried, and if either field is missing, no suggestion
            // handler is attached.
            var campoNombre = Campo("Nombre") ?? Campo("nombre");
            var campoClaveSat = Campo(ColumnaClaveSat) ?? Campo("clave_unidad_sat");
            if (campoNombre == null || campoClaveSat == null) return;

            campoNombre.Editor.EditValueChanged += (_, __) =>
            {
                var claveActual = campoClaveSat.Editor.EditValue;
                // Null, DBNull and whitespace-only values all count as empty and allow a
                // suggestion.
                if (claveActual != null && claveActual != DBNull.Value &&
                    !string.IsNullOrWhiteSpace(claveActual.ToString()))
                    return; // el operador ya eligió una clave a propósito; no la pisamos
                var sugerida = ClaveUnidadSat.Sugerir(campoNombre.Editor.EditValue?.ToString());
                // When Sugerir finds nothing, the key is left empty for manual entry.
                if (sugerida != null) campoClaveSat.Editor.EditValue = sugerida;
            };
        }

        /// <summary>
        /// Always returns null, so it never reports an error and only fills in the abbreviation.
        /// </summary>
        protected override string Validar()
        {
            var campoAbreviatura = Campo("Abreviatura");
            var campoNombre = Campo("Nombre");
            if (campoAbreviatura == null || campoNombre == null) return null;

            // Si la abreviatura quedó vacía, se deriva del nombre acotada a 8 caracteres
            // (o a la longitud de la columna si es menor).
            var valorAbreviatura = campoAbreviatura.Editor.EditValue?.ToString() ?? string.Empty;
            if (valorAbreviatura.Trim().Length > 0) return null;

            var nombre = (campoNombre.Editor.EditValue?.ToString() ?? string.Empty).Trim();
            if (nombre.Length == 0) return null;

            // With a column length of 5, the name "Kilogramo" becomes "Kilog". With a length of 0
            // or less, the limit stays 8 and gives "Kilogram".
            int limite = campoAbreviatura.Columna.Longitud > 0
                ? Math.Min(8, campoAbreviatura.Columna.Longitud)
                : 8;
            campoAbreviatura.Editor.EditValue = nombre.Length > limite ? nombre.Substring(0, limite) : nombre;
            return null;
        }

        /// <summary>Carga el catálogo SAT de unidades (c_ClaveUnidad); si la tabla
        /// sat_unidades no existe (ambiente sin importar catálogos) regresa una
        /// tabla vacía y el operador captura la clave a mano.</summary>
        private static DataTable CargarUnidadesSat()
        {
            var dt = new DataTable();
            try
            {
                using (var cnn = new SatDatabase().CreateConnection())
                {
                    cnn.Open();
                    // El nombre de la columna descriptiva varía según cómo se importó el
                    // catálogo (`nombre` o `descripcion`). Se comprueba con COL_LENGTH para
                    // no fallar con "invalid column name".
                    string colDescripcion = ColExiste(cnn, "sat_unidades", "nombre") ? "nombre"
                        : ColExiste(cnn, "sat_unidades", "descripcion") ? "descripcion"
                        : "clave";
                    // If neither descriptive column exists, clave is used twice, giving "X — X"
                    // ordered by key.
                    string sql =
                        "SELECT clave, CAST(clave AS NVARCHAR(300)) + N' — ' + CAST([" + colDescripcion + "] AS NVARCHAR(300)) AS descripcion " +
                        "FROM sat_unidades ORDER BY [" + colDescripcion + "]";
                    using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(sql, cnn))
                        da.Fill(dt);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, and the empty or partly filled table is still
                // returned.
                Helpers.AppLogger.Debug("[FrmUnidades] catálogo SAT de unidades: " + ex.Message, null);
            }
            return dt;
        }

        private static bool ColExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    // A null scalar becomes 0 and counts as missing. Any failure also returns
                    // false, which moves on to the next candidate column.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer container before the base class disposes the form.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "FrmUnidades";
            ResumeLayout(false);
        }
    }
}

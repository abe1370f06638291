/*
 * Edits one bank-account record through the shared catalog editor bound to the CuentasBancarias
 * table. Three columns get their own editors: two lookups filled by read-only SQL queries, and a
 * closed currency list that defaults to MXN when empty. Each query catches its exceptions, writes
 * them to the debug log and returns whatever it had, so a missing table leaves an empty list
 * rather than failing the screen. Validar feeds the captured values and the names of other active
 * accounts sharing the chosen ledger account to CuentaBancariaReglas. Errors block the save,
 * warnings need a Yes from the user, and only then is the Clabe reduced to digits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Bancos;
using IxriZo.Edicion;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Alta y edición de una cuenta bancaria. La cuenta contable sale del
    /// plan de cuentas y el formato del cheque de las plantillas de impresión.
    /// </summary>
    public sealed class FrmCuentasBancarias : CatalogoEditorFrm
    {
        private IContainer components;

        /// <summary>
        /// Delegates with a null id to the main constructor.
        /// </summary>
        public FrmCuentasBancarias()
            : this(null)
        {
        }

        public FrmCuentasBancarias(int? id)
            : base(new[] { "CuentasBancarias" }, "Cuentas bancarias", id)
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            // When this check returns true, base.OnLoad is never called, so none of the base
            // form's loading runs.
            if (BancosAcceso.CerrarSiNoProcede(this))
            {
                return;
            }

            base.OnLoad(e);
        }

        // ------------------------------------------------------------------
        // Editores propios para los campos que apuntan a otras tablas o que
        // se eligen de una lista cerrada.
        // ------------------------------------------------------------------

        protected override BaseEdit EditorDe(CatalogoColumna columna)
        {
            // Column names are matched ignoring case, so "idcuentacontable" also gets this editor.
            if (columna.Nombre.Equals("IdCuentaContable", StringComparison.OrdinalIgnoreCase))
            {
                // The null text is what the lookup shows while no ledger account is chosen.
                return Lista(CuentasContables(), "(sin cuenta: se usa la del rol BANCOS)");
            }

            if (columna.Nombre.Equals("IdPlantillaCheque", StringComparison.OrdinalIgnoreCase))
            {
                return Lista(PlantillasDeCheque(), "(formato de fábrica)");
            }

            if (columna.Nombre.Equals("Moneda", StringComparison.OrdinalIgnoreCase))
            {
                // Sólo las monedas que los cheques saben escribir con letra:
                // otra no imprimiria bien (regla de Core).
                var combo = new ComboBoxEdit();
                // With the text box hidden the user can only pick one of the listed currencies,
                // never type another.
                combo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
                combo.Properties.Items.AddRange(CuentaBancariaReglas.Monedas.ToArray());
                return combo;
            }

            // Any other column gets no custom editor from this form.
            return null;
        }

        protected override void CamposListos()
        {
            var moneda = Campo("Moneda");
            // Only a null or DBNull value is replaced, so a currency already loaded from the
            // record is kept.
            if (moneda != null && (moneda.Editor.EditValue == null || moneda.Editor.EditValue == DBNull.Value))
            {
                moneda.Editor.EditValue = "MXN";
            }
        }

        protected override string Validar()
        {
            var clabe = Campo("Clabe");
            // Entero turns an unconvertible value into null, so a bad id is treated as no account.
            int? idContable = Entero(Campo("IdCuentaContable")?.Editor.EditValue);

            var captura = new CuentaBancariaReglas.Captura(
                Texto(Campo("Nombre")),
                Texto(Campo("Banco")),
                Texto(Campo("NumeroCuenta")),
                Texto(clabe),
                Texto(Campo("Moneda")),
                Entero(Campo("SiguienteCheque")?.Editor.EditValue),
                idContable);

            CuentaBancariaReglas.Veredicto veredicto = CuentaBancariaReglas.Validar(captura, OtrasConLaMismaContable(idContable));

            if (!veredicto.Procede)
            {
                // Each error goes on its own line of the returned message, and no warning is
                // shown.
                return string.Join("\n", veredicto.Errores);
            }

            // Warnings are reached only when there are no errors. Any answer other than Yes
            // returns a message instead of null.
            if (veredicto.Advertencias.Count > 0 &&
                XtraMessageBox.Show(
                    this,
                    string.Join("\n\n", veredicto.Advertencias) + "\n\n¿Guardar de todos modos?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning)
                != DialogResult.Yes)
            {
                return "No se guardó: revise la cuenta contable.";
            }

            // La Clabe se guarda limpia.
            if (clabe != null)
            {
                // The rules received the raw Clabe text. Cleaning happens only after the save is
                // confirmed: "12 34-56" becomes "123456", and text with no digits is stored as
                // null.
                string limpia = CuentaBancariaReglas.SoloDigitos(Texto(clabe));
                clabe.Editor.EditValue = limpia.Length == 0 ? null : limpia;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Listas de apoyo (sólo lectura, con tolerancia a las tablas que no
        // existan: la pantalla no debe caerse por una opción sin datos).
        // ------------------------------------------------------------------

        private static LookUpEdit Lista(DataTable datos, string textoNulo)
        {
            // DisplayMember and ValueMember must match the Id and Descripcion aliases that both
            // queries return.
            var editor = new LookUpEdit();
            editor.Properties.NullText = textoNulo;
            editor.Properties.DisplayMember = "Descripcion";
            editor.Properties.ValueMember = "Id";
            editor.Properties.ShowHeader = false;
            // Es un catálogo con muchas opciones: escribir filtra en vez de
            // obligar a recorrer la lista desde arriba.
            editor.Properties.SearchMode = SearchMode.AutoFilter;
            editor.Properties.TextEditStyle = TextEditStyles.Standard;
            editor.Properties.DataSource = datos;
            editor.Properties.Columns.Add(new LookUpColumnInfo("Descripcion", "Descripción"));
            // Lets the user clear the choice back to the null text.
            editor.Properties.AllowNullInput = DefaultBoolean.True;
            return editor;
        }

        private static DataTable CuentasContables()
        {
            // If anything fails, this empty table with no columns is returned and the lookup shows
            // no options.
            var datos = new DataTable();

            try
            {
                using SqlConnection cnn = SqlConnectionFactory.OpenNew("CuentasContables");

                // The DeTitulo filter is added to the SQL only when that column exists. COL_LENGTH
                // also yields NULL when the whole table is missing.
                bool hayMarca = Columna(cnn, "CuentasContables", "DeTitulo");

                // The SELECT runs inside EXEC under the OBJECT_ID test, so it is compiled only
                // when the table exists. Otherwise the batch returns no result set and the table
                // stays empty. Inner quotes are doubled because the query is itself a string
                // literal.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
    EXEC(N'SELECT IdCuenta AS Id,
                  Codigo + N'' · '' + Nombre + CASE WHEN ISNULL(Activo, 1) = 1 THEN N'''' ELSE N'' (inactiva)'' END AS Descripcion
             FROM dbo.CuentasContables
            WHERE 1 = 1 " + (hayMarca ? "AND ISNULL(DeTitulo, 0) = 0" : string.Empty) + @"
            ORDER BY Codigo');", cnn);

                using var da = new SqlDataAdapter(cmd);
                da.Fill(datos);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmCuentasBancarias] cuentas contables: " + ex.Message, null);
            }

            return datos;
        }

        private static DataTable PlantillasDeCheque()
        {
            var datos = new DataTable();

            try
            {
                using SqlConnection cnn = SqlConnectionFactory.OpenNew("PlantillasDeCheque");

                // Same existence check as for ledger accounts, here for the es_sistema column.
                bool hayMarcaSistema = Columna(cnn, "plantillas_impresion", "es_sistema");

                // Unlike the ledger query, there is no table guard here: a missing table raises an
                // error that the catch logs.
                using var cmd = new SqlCommand(@"
SELECT id AS Id, nombre + CASE WHEN ISNULL(activo, 1) = 1 THEN N'' ELSE N' (apagada)' END AS Descripcion
  FROM dbo.plantillas_impresion
 WHERE tipo_documento = @tipo " + (hayMarcaSistema ? "AND ISNULL(es_sistema, 0) = 0" : string.Empty) + @"
 ORDER BY nombre", cnn);

                cmd.Parameters.AddWithValue("@tipo", "CHEQUE");

                using var da = new SqlDataAdapter(cmd);
                da.Fill(datos);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmCuentasBancarias] plantillas: " + ex.Message, null);
            }

            return datos;
        }

        /// <summary>
        /// Otras cuentas activas que apuntan a la misma contable, para avisar
        /// antes de guardar.
        /// </summary>
        private List<string> OtrasConLaMismaContable(int? idContable)
        {
            // An empty list means no warning about a shared ledger account.
            var otras = new List<string>();

            // With no ledger account chosen, nothing can be shared and no query runs.
            if (idContable == null)
            {
                return otras;
            }

            try
            {
                using SqlConnection cnn = SqlConnectionFactory.OpenNew("OtrasConLaMismaContable");

                using var cmd = new SqlCommand(@"
SELECT Nombre FROM dbo.CuentasBancarias
 WHERE IdCuentaContable = @c AND ISNULL(Activo, 1) = 1 AND (@id IS NULL OR IdCuentaBancaria <> @id)", cnn);

                cmd.Parameters.AddWithValue("@c", idContable.Value);
                // A record without an id passes DBNull, which makes the @id IS NULL branch true.
                cmd.Parameters.AddWithValue("@id", IdActual ?? (object)DBNull.Value);

                using SqlDataReader lector = cmd.ExecuteReader();
                while (lector.Read())
                {
                    otras.Add(lector.GetString(0));
                }
            }
            catch (Exception ex)
            {
                // On failure, the names read before the error are still returned.
                AppLogger.Debug("[FrmCuentasBancarias] contable compartida: " + ex.Message, null);
            }

            return otras;
        }

        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            // Returns 1 only when COL_LENGTH finds both the table and the column.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private static string Texto(CatalogoCampo campo)
        {
            object valor = campo?.Editor.EditValue;
            // A missing field, a null value and DBNull all give null instead of an empty string.
            return valor == null || valor == DBNull.Value ? null : Convert.ToString(valor);
        }

        private static int? Entero(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return null;
            }

            try
            {
                // Convert.ToInt32 rounds fractional values, so 3.6 gives 4. Text such as "abc"
                // throws and is turned into null below.
                return Convert.ToInt32(v);
            }
            catch
            {
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is released only on an explicit dispose and only if it was ever created.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "FrmCuentasBancarias";
            ResumeLayout(false);
        }
    }
}

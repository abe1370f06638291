/*
 * Lets the user assign active users to a franchisee. The lookup is filled with franchisees and the
 * user rows go into _dt, whose hidden IdFranqActual column keeps each user's stored franchisee.
 * Choosing a franchisee ticks the users already assigned to it. Saving compares the ticks with
 * IdFranqActual and writes only the rows that differ, each with an audit entry, inside one
 * transaction. After a successful save, the rows are reloaded so the next comparison uses the
 * stored values.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Asignar USUARIOS a un franquiciatario (dbo.Usuarios.IdFranquiciatario): en reportes,
    /// estadísticas y BI esos usuarios solo ven las tiendas de ese franquiciatario.
    /// Marca/desmarca y guarda en lote. NO toca las tiendas.
    /// </summary>
    public sealed partial class FrmUsuariosFranquiciatario : XtraForm
    {
        /// <summary>
        /// Also used as the form caption in InitializeComponent, as the message box title and as
        /// the context for the permission check.
        /// </summary>
        private const string Titulo = "Usuarios por franquiciatario";

        // columnas: Pertenece(bool) | Usuario | Nombre | Id | IdFranqActual
        private readonly System.Data.DataTable _dt = new System.Data.DataTable();

        public FrmUsuariosFranquiciatario()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it binds _dt to the grid the designer
            // creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The first three names match the FieldName of the designer's grid columns. Id and
            // IdFranqActual have no grid column, so they stay hidden but remain on each row.
            _dt.Columns.Add("Pertenece", typeof(bool));
            _dt.Columns.Add("Usuario", typeof(string));
            _dt.Columns.Add("Nombre", typeof(string));
            _dt.Columns.Add("Id", typeof(int));
            _dt.Columns.Add("IdFranqActual", typeof(int));
            grid.DataSource = _dt;
            TemaTouch.AccionPrincipal(btnGuardar);
        }

        private void FrmUsuariosFranquiciatario_Load(object sender, EventArgs e)
        {
            // The combo is loaded first. CargarUsuarios then calls RefrescarChecks, which with no
            // franchisee chosen yet leaves every row unticked.
            CargarFranquiciatarios();
            CargarUsuarios();
        }

        /// <summary>
        /// Every change of franchisee rebuilds all ticks from IdFranqActual, so unsaved ticks made
        /// for the previous franchisee are discarded.
        /// </summary>
        private void cboFranq_EditValueChanged(object sender, EventArgs e) => RefrescarChecks();

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        // =====================================================================
        // Datos
        // =====================================================================

        private void CargarFranquiciatarios()
        {
            try
            {
                var t = new DataTable();
                t.Columns.Add("Id", typeof(int));
                t.Columns.Add("Nombre", typeof(string));
                foreach (var f in FranquiciatariosService.Listar(true))
                    t.Rows.Add(f.IdFranquiciatario, f.Nombre);
                cboFranq.Properties.DataSource = t;
            }
            catch (Exception ex)
            {
                // On failure the combo keeps no data source, so NombreFranquiciatario returns null
                // and the audit falls back to the combo text.
                ErroresUi.Mostrar(this, "FrmUsuariosFranquiciatario." + nameof(CargarFranquiciatarios),
                    "No se pudo cargar la lista de franquiciatarios.", ex);
            }
        }

        private void CargarUsuarios()
        {
            try
            {
                // Clearing first keeps the reload after a save from duplicating rows.
                _dt.Rows.Clear();
                using var cnn = SqlConnectionFactory.OpenNew();
                // A NULL franchisee is read as 0, which never equals a selection because a
                // selection must be greater than 0. A NULL Activo counts as active.
                using var cmd = new SqlCommand(
                    "SELECT IdUsuario, ISNULL(Usuario,'') AS Usuario, ISNULL(Nombre,'') AS Nombre, " +
                    "ISNULL(IdFranquiciatario,0) AS IdFranq " +
                    "FROM dbo.Usuarios WHERE ISNULL(Activo,1)=1 ORDER BY Usuario", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    _dt.Rows.Add(false,
                        rd["Usuario"]?.ToString() ?? "",
                        rd["Nombre"]?.ToString() ?? "",
                        Convert.ToInt32(rd["IdUsuario"]),
                        Convert.ToInt32(rd["IdFranq"]));
                RefrescarChecks();
            }
            catch (Exception ex)
            {
                // Drops rows added before the failure so a partial list is not shown.
                _dt.Rows.Clear();
                ErroresUi.Mostrar(this, "FrmUsuariosFranquiciatario." + nameof(CargarUsuarios),
                    "No se pudo consultar la lista de usuarios.", ex);
            }
        }

        /// <summary>Al cambiar el franquiciatario del combo: "Pertenece" pasa a ser si el
        /// usuario ya está asignado a ese franquiciatario (así el gerente ve su estado
        /// actual y puede cambiarlo).</summary>
        private void RefrescarChecks()
        {
            // Closes any open cell editor first, so a pending edit cannot be written back over the
            // recalculated values.
            view.CloseEditor();
            // If EditValue is not a positive int, for example when nothing is chosen, sel is 0 and
            // every row is unticked.
            int sel = (cboFranq.EditValue is int i && i > 0) ? i : 0;
            foreach (System.Data.DataRow r in _dt.Rows)
                r["Pertenece"] = sel > 0 && Convert.ToInt32(r["IdFranqActual"]) == sel;
        }

        // =====================================================================
        // Guardar
        // =====================================================================

        private void Guardar()
        {
            view.CloseEditor();
            // Commits the checkbox being edited. Without this step the last click would be lost.
            view.UpdateCurrentRow();

            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_USUARIOS", Titulo)) return;
            // The lookup's ValueMember column is typed int, so a chosen franchisee arrives as a
            // boxed int.
            if (!(cboFranq.EditValue is int idFranq) || idFranq <= 0)
            {
                XtraMessageBox.Show(this, "Elija un franquiciatario.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var trx = cnn.BeginTransaction(); // transaccional: el cohorte se mueve entero o no se toca nada
                try
                {
                    string nomFranq = NombreFranquiciatario(idFranq) ?? cboFranq.Text; // auditoría: nombre legible, no el #Id
                    foreach (System.Data.DataRow r in _dt.Rows)
                    {
                        int idU = Convert.ToInt32(r["Id"]);
                        int actual = Convert.ToInt32(r["IdFranqActual"]);
                        // A DBNull tick counts as not belonging.
                        bool debe = r["Pertenece"] != DBNull.Value && Convert.ToBoolean(r["Pertenece"]);
                        string nomU = r["Usuario"]?.ToString() ?? ("#" + idU);
                        // Example with franchisee 5 chosen. A ticked user at 3 is set to 5, with
                        // 3's name audited as the previous owner. A ticked user at 0 is set to 5
                        // with no previous owner. An unticked user at 5 is cleared. An unticked
                        // user at 3 and a ticked user at 5 are left untouched.
                        if (debe && actual != idFranq)
                        {
                            EjecutarSet(cnn, trx, idU, idFranq);
                            // audita el cambio de ASIGNACIÓN del usuario (anterior → nuevo).
                            FranquiciaAuditoria.AsentarCambioDeUsuario(trx, nomFranq, idU, nomU,
                                actual > 0 ? (NombreFranquiciatario(actual) ?? ("#" + actual)) : null, nomFranq);
                        }
                        else if (!debe && actual == idFranq)
                        {
                            // Writes NULL rather than 0, so the user belongs to no franchisee.
                            EjecutarSet(cnn, trx, idU, null);
                            // un RETIRO (deja de pertenecer) también se audita.
                            FranquiciaAuditoria.AsentarCambioDeUsuario(trx, nomFranq, idU, nomU, nomFranq, null);
                        }
                    }
                    trx.Commit(); // reasigna el cohorte entero o no se toca nada
                }
                catch
                {
                    // A failing Rollback is swallowed so that the original exception reaches the
                    // outer catch.
                    try { trx.Rollback(); } catch { /* noop */ }
                    throw;
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmUsuariosFranquiciatario." + nameof(Guardar),
                    "No se pudieron guardar los usuarios del franquiciatario. No se cambió nada.", ex,
                    $"IdFranquiciatario={idFranq}");
                // Skips the reload, so the grid keeps the user's ticks and the save can be
                // retried.
                return;
            }

            FranquiciaReportGuard.InvalidarCache();
            // Refreshes IdFranqActual from the database. The ticks are then rebuilt for the
            // franchisee still chosen in the combo.
            CargarUsuarios();
            XtraMessageBox.Show(this, "Usuarios actualizados.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Nombre del franquiciatario a partir de su Id, desde el propio combo
        /// (sin otra consulta). Null si no está en la lista cargada.</summary>
        private string NombreFranquiciatario(int id)
        {
            // Searches the rows already loaded in the combo, so no extra query is run inside the
            // transaction.
            if (cboFranq.Properties.DataSource is System.Data.DataTable t)
                foreach (System.Data.DataRow r in t.Rows)
                    if (Convert.ToInt32(r["Id"]) == id) return r["Nombre"]?.ToString();
            return null;
        }

        private static void EjecutarSet(SqlConnection cnn, SqlTransaction trx, int idUsuario, int? idFranq)
        {
            // Solo cambia a QUIÉN pertenece el usuario, nada más.
            using var cmd = new SqlCommand(
                "UPDATE dbo.Usuarios SET IdFranquiciatario=@f WHERE IdUsuario=@u", cnn, trx);
            // A null idFranq is sent as DBNull, which clears the assignment. The command runs on
            // trx, so it is covered by the caller's Commit or Rollback.
            cmd.Parameters.AddWithValue("@f", (object)idFranq ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@u", idUsuario);
            cmd.ExecuteNonQuery();
        }
    }
}

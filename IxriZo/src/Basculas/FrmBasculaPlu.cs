/*
 * Maps articles to scale PLU numbers in an editable grid and writes the whole set to the database
 * in one transaction. Cargar reads scales and PLUs through BasculasService into two DataTables:
 * one backs the scale lookup editor, the other backs the grid. The _catalogoLeido flag keeps the
 * buttons disabled until that read succeeds. Assigning, toggling and cell edits only change the
 * in-memory table until Guardar inserts or updates each row. Eliminar writes to the database
 * directly for rows that were already saved. Each successful save, delete or deactivation calls
 * Cargar again, which replaces both tables.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Basculas
{
    // Asignación de un artículo a un número de PLU de la báscula, por báscula.
    //
    // Nada se guarda solo: los cambios necesitan Guardar.
    public partial class FrmBasculaPlu : XtraForm
    {
        // Cargada de verdad. Sin esto, un FocusedRowChanged previo a Load (o puesto a
        // mano) habilitaría Asignar/Eliminar sobre el DataTable vacío.
        private bool _catalogoLeido;

        // Cargado con todos los PLUs del sistema.
        private DataTable _dt = new();
        /// <summary>
        /// Scale list bound to the lookup editor of the scale column; a PLU row whose IdBascula is
        /// null shows the lookup's null text and means the number applies to every scale.
        /// </summary>
        private DataTable _basculas = new();

        /// <summary>
        /// ConfigurarUi must run after InitializeComponent, because it styles and enables buttons
        /// that only exist once the designer code has built them.
        /// </summary>
        public FrmBasculaPlu()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            TemaTouch.AccionPeligrosa(btnEliminar);
            // At construction _catalogoLeido is false, so this leaves all four buttons disabled
            // until Cargar succeeds.
            HabilitarAcciones();
        }

        private void FrmBasculaPlu_Load(object sender, EventArgs e) => Cargar();

        // ---------------------------------------------------------------------
        // Acciones
        // ---------------------------------------------------------------------

        private void btnAsignar_Click(object sender, EventArgs e) => Agregar();
        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();
        private void btnAlternar_Click(object sender, EventArgs e) => AlternarActivo();
        private void btnEliminar_Click(object sender, EventArgs e) => Eliminar();

        private void view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
            => HabilitarAcciones();

        /// <summary>
        /// Assign and Save depend only on a successful load. Toggle and Delete also need a focused
        /// data row, so a negative handle or a handle with no DataRow keeps them off.
        /// </summary>
        private void HabilitarAcciones()
        {
            bool hayFoco = _catalogoLeido
                && view.FocusedRowHandle >= 0
                && view.GetDataRow(view.FocusedRowHandle) != null;

            btnAsignar.Enabled = _catalogoLeido;
            btnGuardar.Enabled = _catalogoLeido;
            btnAlternar.Enabled = hayFoco;
            btnEliminar.Enabled = hayFoco;
        }

        // ---------------------------------------------------------------------
        // Carga
        // ---------------------------------------------------------------------

        private void Cargar()
        {
            // The schema check comes first: without the tables every query below would fail, so
            // the form warns and closes instead of showing a generic error.
            var sonda = BasculasService.SondearEsquema();
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, "FrmBasculaPlu.Esquema",
                    "Esta base todavía no tiene el esquema de básculas.\n\n" +
                    "Se crea solo al actualizar el sistema (migración 1.9.227).",
                    "Módulo no disponible", MessageBoxIcon.Information);
                // Close is queued rather than called directly, so it runs after the Load handler
                // has returned; the return sits before the try, so the finally block does not run
                // on this path.
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // Both reads finish before either field is assigned, so a throw in the second read
                // leaves the old tables in place and never half-replaced.
                var basculas = BasculasService.ObtenerBasculas();
                var plus = BasculasService.ObtenerPlus();

                _basculas = basculas;
                _dt = plus;

                rleBascula.DataSource = _basculas;
                grid.DataSource = _dt;
                _catalogoLeido = true;
            }
            catch (Exception ex)
            {
                // Dejar la pantalla abierta con lo viejo habilitaría acciones sobre un
                // catálogo que no corresponde a la consulta que falló.
                _catalogoLeido = false;
                _dt = new DataTable();
                grid.DataSource = null;
                ErroresUi.Mostrar(this, "FrmBasculaPlu.Cargar",
                    "No se pudieron cargar los números de PLU. Cierre y vuelva a abrir esta pantalla.", ex);
            }
            finally
            {
                // Runs on success and on failure alike, so the buttons always follow the new value
                // of _catalogoLeido.
                HabilitarAcciones();
            }
        }

        // ---------------------------------------------------------------------
        // Asignación: por clave o por código de barras, nunca "el primero que haya"
        // ---------------------------------------------------------------------

        private void Agregar()
        {
            if (!_catalogoLeido) return;

            // A cancelled input box returns null, and blank entry is trimmed to empty; both end
            // the method without a search.
            string clave = XtraInputBox.Show(
                "Clave o código de barras del artículo:",
                "Asignar artículo a una báscula", string.Empty)?.Trim() ?? string.Empty;
            if (clave.Length == 0) return;

            try
            {
                // The text is matched as a key or a barcode. A result that is not found, or has no
                // positive id, is rejected, and the dialog title says whether the code exists but
                // is deactivated.
                var art = ArticuloBuscadorPos.Resolver(clave);
                if (!art.Encontrado || art.IdArticulo <= 0)
                {
                    XtraMessageBox.Show(this, art.NoEncontradoTexto($"No se encontró ningún artículo con «{clave}»."),
                        art.EquivalenteDesactivado ? "Código desactivado" : "No encontrado",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Con la báscula en blanco el PLU vale para todas: el mismo artículo no
                // se asigna dos veces así.
                foreach (DataRow existente in _dt.Rows)
                {
                    // Only an existing all-scales row for the same article blocks the assignment.
                    // Rows for that article tied to a specific scale do not block it, and neither
                    // do deleted rows or rows with no article.
                    if (existente.RowState == DataRowState.Deleted) continue;
                    if (existente["IdArticulo"] == DBNull.Value) continue;
                    if (Convert.ToInt32(existente["IdArticulo"]) != art.IdArticulo) continue;
                    if (existente["IdBascula"] != DBNull.Value) continue;

                    XtraMessageBox.Show(this,
                        $"«{art.Nombre}» ya tiene el PLU {existente["NumPlu"]} para todas las básculas.",
                        "Ya asignado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The new row has no IdBasculaPlu and a null IdBascula, so Guardar will INSERT it
                // as an all-scales number; EsPesable is fixed to false here.
                var row = _dt.NewRow();
                row["IdArticulo"] = art.IdArticulo;
                row["Clave"] = art.Clave;
                row["Articulo"] = art.Nombre;
                row["EsPesable"] = false;
                row["Bascula"] = "(todas)";
                // El siguiente número libre, para todas las básculas.
                row["NumPlu"] = BasculasService.SiguientePluLibre();
                row["Activo"] = true;
                _dt.Rows.Add(row);

                // Setting focus raises FocusedRowChanged, which enables the toggle and delete
                // buttons for the new row.
                view.FocusedRowHandle = view.RowCount - 1;
                // Al terminar, abrir el editor del número: es lo único que el usuario
                // tiene que tocar y, sin esto, habría que entrar con un clic aparte.
                view.FocusedColumn = colNumPlu;
                view.ShowEditor();
            }
            catch (Exception ex)
            {
                // The typed text goes into the error detail, to identify which lookup failed.
                ErroresUi.Mostrar(this, "FrmBasculaPlu.Agregar", "No se pudo asignar el artículo.",
                    ex, $"Codigo={clave}");
            }
        }

        // ---------------------------------------------------------------------
        // Activar, borrar y guardar
        // ---------------------------------------------------------------------

        private void AlternarActivo()
        {
            // Only flips the in-memory value, and nothing reaches the database until Guardar. A
            // null Activo counts as inactive here, so it becomes true.
            if (view.FocusedRowHandle < 0) return;
            if (view.GetDataRow(view.FocusedRowHandle) is not DataRow row) return;

            bool activo = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
            row["Activo"] = !activo;
        }

        private void Eliminar()
        {
            // Permission is checked before anything else, even for rows that were never saved.
            if (!RoleGuard.RequirePermission(this, "FUNC_BASCULA_PLU")) return;

            if (view.FocusedRowHandle < 0) return;
            if (view.GetDataRow(view.FocusedRowHandle) is not DataRow row) return;

            string nombre = (row["Articulo"]?.ToString() ?? string.Empty).Trim();

            if (row["IdBasculaPlu"] == DBNull.Value)          // nunca se guardó: solo sale del grid
            {
                // For a row added in this session and not yet saved, Delete drops it from the
                // DataTable, so Guardar never sees it.
                row.Delete();
                return;
            }

            int id = Convert.ToInt32(row["IdBasculaPlu"]);

            try
            {
                // El "ya enviado" no va en el PLU, sino en la báscula: aunque se borre el
                // PLU la balanza conserva el número.
                //
                // Si ya se envió, el número sigue en la tecla física y NO se libera:
                // borrarlo le pondría a otro artículo en esa tecla. Por eso no se borra.
                int enviado = row["IdBascula"] == DBNull.Value
                    ? BasculasService.ContarUso(
                        "SELECT COUNT(*) FROM dbo.BasculaEnvios WHERE @id = @id", id)
                    : BasculasService.ContarUso(
                        "SELECT COUNT(*) FROM dbo.BasculaEnvios e " +
                        " JOIN dbo.BasculaPlu p ON p.IdBascula = e.IdBascula " +
                        " WHERE p.IdBasculaPlu = @id", id);

                // Any positive count blocks deletion and offers deactivation instead. That
                // includes int.MaxValue, which the message treats as a check that could not be
                // done. For an all-scales row the count covers every send record; for a
                // scale-specific row, it covers the sends of that row's scale as stored in the
                // database.
                if (enviado > 0)
                {
                    string escenario = enviado == int.MaxValue
                        ? $"No se pudo comprobar si el PLU de «{nombre}» ya se envió a la báscula, " +
                          "así que no se borra: si ya se envió, el número sigue en su tecla física."
                        : $"El PLU de «{nombre}» ya se envió a la báscula, así que el número sigue en su tecla física.";

                    var desactivar = XtraMessageBox.Show(this,
                        $"{escenario}\n\n¿Desactivarlo? Deja de mandarse y el número queda libre para otro artículo.",
                        "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (desactivar != DialogResult.Yes) return;

                    // Deactivation is written straight to the database, then Cargar reloads the
                    // grid. Any unsaved edits in the grid are replaced by that reload.
                    BasculasService.Ejecutar(
                        "UPDATE dbo.BasculaPlu SET Activo = 0 WHERE IdBasculaPlu = @id", id);
                    Cargar();
                    return;
                }

                var r = XtraMessageBox.Show(this, $"¿Quitar el PLU de «{nombre}»?\n\nNunca se envió, así que no deja huecos.",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;

                // As with deactivation, the reload after the DELETE discards unsaved grid edits.
                BasculasService.Ejecutar("DELETE FROM dbo.BasculaPlu WHERE IdBasculaPlu = @id", id);
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmBasculaPlu.Eliminar",
                    "No se pudo quitar ni desactivar el número de PLU.",
                    ex, $"IdBasculaPlu={id}");
            }
        }

        private void Guardar()
        {
            if (!_catalogoLeido) return;

            if (!RoleGuard.RequirePermission(this, "FUNC_BASCULA_PLU")) return;

            // Closing the editor and committing the current row push any value still being typed
            // into the DataRow; without this, the last edited cell would be neither validated nor
            // saved.
            view.CloseEditor();
            view.UpdateCurrentRow();

            // This first pass validates every row before a connection is opened, so one bad number
            // aborts the save with nothing written. For example, a null NumPlu reads as 0 and
            // fails, as does 100000; 1 and 99999 pass.
            foreach (DataRow chk in _dt.Rows)
            {
                if (chk.RowState == DataRowState.Deleted) continue;
                if (chk["IdArticulo"] == DBNull.Value) continue;

                int numero = chk["NumPlu"] == DBNull.Value ? 0 : Convert.ToInt32(chk["NumPlu"]);
                if (numero <= 0 || numero > 99999)
                {
                    XtraMessageBox.Show(this,
                        $"El número de PLU {numero} de «{chk["Articulo"]}» está fuera del rango " +
                        $"1–{99999}. Corríjalo y vuelva a guardar; no se guardó nada.",
                        "Número fuera de rango", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var tx = cn.BeginTransaction();

                try
                {
                    foreach (DataRow row in _dt.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted) continue;
                        if (row["IdArticulo"] == DBNull.Value) continue;

                        // The range check is repeated inside the transaction; a throw here rolls
                        // back the statements already run in this save.
                        int numero = row["NumPlu"] == DBNull.Value ? 0 : Convert.ToInt32(row["NumPlu"]);
                        if (numero <= 0 || numero > 99999)
                            throw new InvalidOperationException(
                                $"El número de PLU {numero} de «{row["Articulo"]}» está fuera del rango " +
                                $"1–{99999}.");

                        // Rows with no IdBasculaPlu are inserted and the rest are updated by id;
                        // deleted rows were skipped above.
                        bool nuevo = row["IdBasculaPlu"] == DBNull.Value;

                        using var cmd = new SqlCommand(nuevo
                            ? "INSERT INTO dbo.BasculaPlu (IdBascula, IdArticulo, NumPlu, Activo) " +
                              "VALUES (@b, @a, @n, @act)"
                            : "UPDATE dbo.BasculaPlu SET IdBascula = @b, IdArticulo = @a, " +
                              "NumPlu = @n, Activo = @act WHERE IdBasculaPlu = @id", cn, tx);

                        // A null scale is sent as DB NULL, which keeps the number valid for all
                        // scales.
                        cmd.Parameters.AddWithValue("@b",
                            row["IdBascula"] == DBNull.Value ? DBNull.Value : Convert.ToInt32(row["IdBascula"]));
                        cmd.Parameters.AddWithValue("@a", Convert.ToInt32(row["IdArticulo"]));
                        cmd.Parameters.AddWithValue("@n", numero);
                        // Unlike AlternarActivo, a null Activo is saved as active.
                        cmd.Parameters.AddWithValue("@act", row["Activo"] == DBNull.Value || Convert.ToBoolean(row["Activo"]));

                        if (!nuevo)
                            cmd.Parameters.AddWithValue("@id", Convert.ToInt32(row["IdBasculaPlu"]));

                        cmd.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
                catch
                {
                    // Rollback comes before the rethrow, so the outer handlers report an error
                    // with no partial writes.
                    tx.Rollback();
                    throw;
                }

                XtraMessageBox.Show(this, "Asignaciones guardadas.", "Listo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloading picks up the ids generated for inserted rows, so a second save updates
                // those rows instead of inserting them again.
                Cargar();
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // El índice único frena dos artículos activos con el mismo número en la
                // misma báscula. Aviso claro en vez del error genérico.
                XtraMessageBox.Show(this,
                    "Dos artículos activos no pueden tener el mismo número de PLU en la misma " +
                    "báscula: el segundo pisaría al primero y desaparecería sin avisar.\n\n" +
                    "Cambie uno de los dos números o desactive el que ya no se use.",
                    "Número repetido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure lands here after the rollback, including the range check
                // thrown inside the transaction.
                ErroresUi.Mostrar(this, "FrmBasculaPlu.Guardar",
                    "No se pudieron guardar las asignaciones de PLU. No se guardó ningún cambio.", ex);
            }
        }
    }
}

using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Basculas;

public partial class FrmBasculas : XtraForm
{
    DataTable _dt = new DataTable();
    DataTable _modelos = new DataTable();

    // False mientras no se hayan leído bien modelos y básculas. Antes de una lectura buena, _dt
    // está vacío: con los botones activos un tablero en blanco invita a creer que la pantalla
    // está editando el catálogo entero.
    bool _catalogoLeido;

    public FrmBasculas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnGuardar);
        TemaTouch.AccionPeligrosa(btnEliminar);
        HabilitarAcciones();
    }

    // Un botón solo se activa cuando hay qué hacer con él. Guardar y Nueva dependen de haber
    // podido leer la tabla de básculas; Activar y Eliminar, además, de que haya fila elegida.
    private void HabilitarAcciones()
    {
        bool hayFila = _catalogoLeido
            && view.FocusedRowHandle >= 0
            && view.GetDataRow(view.FocusedRowHandle) != null;
        btnNueva.Enabled = _catalogoLeido;
        btnGuardar.Enabled = _catalogoLeido;
        btnAlternar.Enabled = hayFila;
        btnEliminar.Enabled = hayFila;
    }

    private void FrmBasculas_Load(object sender, EventArgs e) => Cargar();

    private void btnNueva_Click(object sender, EventArgs e) => Agregar();
    private void btnGuardar_Click(object sender, EventArgs e) => Guardar();
    private void btnAlternar_Click(object sender, EventArgs e) => AlternarActivo();
    private void btnEliminar_Click(object sender, EventArgs e) => Eliminar();
    private void btnModelos_Click(object sender, EventArgs e) => AbrirModelos();
    private void view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e) => HabilitarAcciones();

    private void Cargar()
    {
        // The schema is checked before any read, so a database without the tables shows a notice
        // instead of a query error.
        ResultadoSonda esquema = BasculasService.SondearEsquema();
        if (!esquema.Disponible)
        {
            SondaEsquema.Avisar(this, esquema, "FrmBasculas.Esquema",
                "Esta base todavía no tiene el esquema de básculas.\n\n" +
                "Se crea solo al actualizar el sistema (migración 1.9.227).", "Módulo no disponible", MessageBoxIcon.Information);
            // The form is still inside Load, so closing is deferred until pending window messages
            // are processed.
            BeginInvoke(new Action(Close));
            return;
        }

        // Modelos y básculas se leen primero a variables: si fallara la segunda lectura, el
        // catálogo no queda a medias.
        try
        {
            DataTable modelos = BasculasService.ObtenerModelos(false);
            DataTable basculas = BasculasService.ObtenerBasculas(false);
            _modelos = modelos;
            _dt = basculas;
            // El combo de modelo vive enganchado a la tabla de modelos: se reengancha a la
            // recién leída.
            rleModelo.DataSource = _modelos;
            grid.DataSource = _dt;
            _catalogoLeido = true;
        }
        catch (Exception ex)
        {
            // Sin catálogo leído los botones quedan apagados.
            _catalogoLeido = false;
            _dt = new DataTable();
            grid.DataSource = null;
            ErroresUi.Mostrar(this, "FrmBasculas.Cargar",
                "No se pudo cargar el catálogo de básculas. Cierre y vuelva a abrir esta pantalla.", ex);
        }
        finally
        {
            HabilitarAcciones();
        }
    }

    private void Agregar()
    {
        // Sin catálogo leído, _dt está vacío y agregar filas ahí no aparece en la pantalla.
        if (!_catalogoLeido) return;

        DataRow row = _dt.NewRow();
        row["Nombre"] = "Nueva báscula";
        row["Ip"] = string.Empty;
        row["Puerto"] = 0;
        row["FiltroDepto"] = string.Empty;
        // Leaves a gap of ten between rows so one can later be placed in between. For example,
        // with three rows already loaded, the new row gets 40.
        row["Orden"] = 10 * (_dt.Rows.Count + 1);
        row["Activo"] = true;       // la báscula que apenas se está dando de alta debe ser enviable
        _dt.Rows.Add(row);
        // The added row is the last in the view, so focus moves there and the name editor opens at
        // once.
        view.FocusedRowHandle = view.RowCount - 1;
        view.FocusedColumn = colNombre;
        view.ShowEditor();
    }

    // Se alterna directo sobre la celda y el cambio lo guarda el botón "Guardar cambios".
    private void AlternarActivo()
    {
        if (view.FocusedRowHandle < 0) return;
        DataRow row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null) return;
        // A null Activo counts as inactive here, so toggling it gives true.
        bool activa = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
        row["Activo"] = !activa;
    }

    // Los modelos se recargan aunque se haya cancelado la ventana: así los recién dados de alta
    // quedan disponibles para elegirlos en esta misma sesión.
    private void AbrirModelos()
    {
        using (FrmBasculaModelos f = new FrmBasculaModelos())
            f.ShowDialog(this);

        // Sin catálogo leído no hay combo que refrescar.
        if (!_catalogoLeido) return;
        try
        {
            // This reads only the models. Básculas are not reread, so unsaved edits in the grid
            // survive.
            _modelos = BasculasService.ObtenerModelos(false);
            rleModelo.DataSource = _modelos;
        }
        catch (Exception ex)
        {
            // No se cierra la pantalla: el catálogo de básculas sigue bien.
            ErroresUi.Mostrar(this, "FrmBasculas.AbrirModelos",
                "No se pudo volver a leer la lista de modelos; los recién dados de alta se verán al volver a abrir esta pantalla.", ex);
        }
    }

    private void Eliminar()
    {
        // The permission is checked before anything else, so a user without it never sees the
        // confirmation dialogs.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BASCULA_CATALOGO")) return;

        if (view.FocusedRowHandle < 0) return;
        DataRow row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null) return;
        string nombre = (row["Nombre"]?.ToString() ?? string.Empty).Trim();

        // A row with no IdBascula exists only in memory, so no reference count or confirmation is
        // needed.
        if (row["IdBascula"] == DBNull.Value)
        {
            // Todavía ni siquiera se grabó: solo se quita de la tabla en memoria.
            row.Delete();
            return;
        }
        int id = Convert.ToInt32(row["IdBascula"]);

        // Una báscula con envíos o PLUs asignados NO se borra: se perdería el registro de qué se
        // mandó a dónde, así que se ofrece desactivarla. Si ni el conteo de referencias funciona,
        // tampoco se borra a ciegas.
        try
        {
            int envios = BasculasService.ContarUso("SELECT COUNT(*) FROM dbo.BasculaEnvios WHERE IdBascula = @id", id);
            int plus = BasculasService.ContarUso("SELECT COUNT(*) FROM dbo.BasculaPlu WHERE IdBascula = @id", id);
            // int.MaxValue from ContarUso is treated as "count unknown", and that case is handled
            // the same as having references.
            bool incierto = envios == int.MaxValue || plus == int.MaxValue;

            if (incierto || envios > 0 || plus > 0)
            {
                string detalle = incierto
                    ? "No se pudo comprobar si «" + nombre + "» tiene envíos o números de PLU asignados, " +
                      "así que no se borra: podría perderse el registro de qué precios se le mandaron.\n\n" +
                      "¿Desactivarla? Deja de aparecer al sincronizar y el histórico se conserva."
                    : $"«{nombre}» tiene {envios} envío(s) y {plus} PLU(s) asignados, así que no se puede borrar: " +
                      "se perdería el registro de qué precios se le mandaron.\n\n" +
                      "¿Desactivarla? Deja de aparecer al sincronizar y el histórico se conserva.";
                if (XtraMessageBox.Show(this, detalle, "No se puede borrar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                // Deactivating writes straight to the database, outside Guardar, and the reload
                // then discards any unsaved edits in the grid.
                BasculasService.Ejecutar("UPDATE dbo.Basculas SET Activo = 0 WHERE IdBascula = @id", id);
                // The catalog is reloaded so the grid shows the row as it is now stored.
                Cargar();
                return;
            }

            if (XtraMessageBox.Show(this,
                    "¿Borrar la báscula «" + nombre + "»?\n\nNunca recibió un envío, así que no deja huecos.",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // This point is reached only when both counts are zero and the user confirmed.
            BasculasService.Ejecutar("DELETE FROM dbo.Basculas WHERE IdBascula = @id", id);
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmBasculas.Eliminar",
                "No se pudo eliminar ni desactivar la báscula.", ex, $"IdBascula={id}");
        }
    }

    private void Guardar()
    {
        // Sin catálogo leído no hay cambios que aplicar.
        if (!_catalogoLeido) return;

        // Guardar also requires the permission, so editing rows in the grid does not by itself
        // allow saving them.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BASCULA_CATALOGO")) return;

        // CloseEditor + UpdateCurrentRow primero: si el usuario está tecleando el IP y pulsa
        // "Guardar" sin salir de la celda, ese texto aún no está en _dt y se habría perdido.
        view.CloseEditor();
        view.UpdateCurrentRow();
        try
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew("Guardar");
            using SqlTransaction tx = cn.BeginTransaction();
            // Every insert and update shares one transaction. If any row fails, none is kept,
            // which matches the "nothing was saved" message.
            try
            {
                foreach (DataRow r in _dt.Rows)
                {
                    // Rows removed with Delete are skipped here. Only unsaved rows can be deleted
                    // this way, and those have nothing to remove in the database.
                    if (r.RowState == DataRowState.Deleted) continue;
                    string nombre = (r["Nombre"]?.ToString() ?? string.Empty).Trim();
                    if (nombre.Length == 0) continue;   // fila vacía que quedó al apretar "Nueva" sin llenarla
                    bool nueva = r["IdBascula"] == DBNull.Value;
                    string sql = nueva
                        ? @"INSERT INTO dbo.Basculas (Nombre, IdTienda, IdModelo, Ip, Puerto, FiltroDepto, Orden, Activo)
                                VALUES (@n, @t, @m, @ip, @p, @f, @o, @act)"
                        : @"UPDATE dbo.Basculas
                                   SET Nombre = @n, IdTienda = @t, IdModelo = @m, Ip = @ip,
                                       Puerto = @p, FiltroDepto = @f, Orden = @o, Activo = @act
                                 WHERE IdBascula = @id";
                    using SqlCommand cmd = new SqlCommand(sql, cn, tx);
                    // The name is cut to its first 80 characters before being written.
                    cmd.Parameters.AddWithValue("@n", nombre.Length > 80 ? nombre.Substring(0, 80) : nombre);
                    cmd.Parameters.AddWithValue("@t", r["IdTienda"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(r["IdTienda"]));
                    cmd.Parameters.AddWithValue("@m", r["IdModelo"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(r["IdModelo"]));
                    cmd.Parameters.AddWithValue("@ip", (r["Ip"]?.ToString() ?? string.Empty).Trim());
                    // A null Puerto or Orden is saved as 0.
                    cmd.Parameters.AddWithValue("@p", r["Puerto"] == DBNull.Value ? 0 : Convert.ToInt32(r["Puerto"]));
                    cmd.Parameters.AddWithValue("@f", (r["FiltroDepto"]?.ToString() ?? string.Empty).Trim());
                    cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]));
                    // A null Activo is saved as active, the opposite of how AlternarActivo reads
                    // it.
                    cmd.Parameters.AddWithValue("@act", r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]));
                    if (!nueva) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdBascula"]));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            XtraMessageBox.Show(this, "Catálogo guardado.", "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload picks up the IdBascula values of inserted rows. Without it, a second
            // Guardar would insert those rows again.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmBasculas.Guardar",
                "No se pudo guardar el catálogo de básculas. No se guardó ningún cambio.", ex);
        }
    }
}

using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Gastos;

// El administrador da de alta, renombra y desactiva las categorías en que se
// clasifican los gastos del negocio. Cada categoría declara además si RESTA EN
// LA UTILIDAD: la bóveda y un préstamo al gerente son salidas de dinero pero no
// son gasto, y si contaran como tal el negocio registraría una pérdida que no lo es.
public partial class FrmCategoriasGastos : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Categorías de gastos";

    private bool _catalogoLeido;

    private DataTable _dt = new();

    public FrmCategoriasGastos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Acción principal del formulario y, aparte, la peligrosa: borrar es
        // irreversible y nunca comparte el mismo peso visual que Guardar.
        Ventas.TemaTouch.AccionPrincipal(btnGuardar);
        Ventas.TemaTouch.AccionPeligrosa(btnEliminar);

        // Las listas de ricTipoDiot/ricNaturalezaDiot se arman una sola vez, aquí,
        // y no dentro de Cargar().
        foreach ((string valor, string etiqueta) in DiotCalculo.OperacionesDeGasto)
            ricTipoDiot.Items.Add(new DevExpress.XtraEditors.Controls.ImageComboBoxItem(etiqueta, valor));

        // La naturaleza "Normal" lleva valor NULL: el rubro se queda sin marca.
        foreach ((string valor, string etiqueta) in DiotCalculo.NaturalezasDeGasto)
        {
            // The empty value, "Normal", gets no combo item, so that choice is shown through
            // NullText and kept as NULL.
            if (valor.Length == 0) continue;
            ricNaturalezaDiot.Items.Add(new DevExpress.XtraEditors.Controls.ImageComboBoxItem(etiqueta, valor));
        }

        HabilitarAcciones();
    }

    private void FrmCategoriasGastos_Load(object? sender, EventArgs e)
    {
        Cargar();
    }

    private void BtnNueva_Click(object? sender, EventArgs e)
    {
        Agregar();
    }

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        Guardar();
    }

    private void BtnActivar_Click(object? sender, EventArgs e)
    {
        AlternarActivo();
    }

    private void BtnEliminar_Click(object? sender, EventArgs e)
    {
        Eliminar();
    }

    private void view_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        HabilitarAcciones();
    }

    // Mientras el catálogo no se lea no hay contra qué guardar: en ese caso
    // Guardar no debe empezar a crear filas ni a sobreescribirlas.
    private void HabilitarAcciones()
    {
        // Row actions need both a read catalogue and a focused data row; a group or new-item row
        // handle is negative and disables them.
        bool hayFila = _catalogoLeido
            && view.FocusedRowHandle >= 0
            && view.GetDataRow(view.FocusedRowHandle) != null;

        btnNueva.Enabled = _catalogoLeido;
        btnGuardar.Enabled = _catalogoLeido;
        btnActivar.Enabled = hayFila;
        btnEliminar.Enabled = hayFila;
    }

    private void Cargar()
    {
        try
        {
            DataTable dt = GastosService.ObtenerCategorias(soloActivas: false);
            // The catalogue counts as read only when the table has the id column; an empty table
            // that does have it still enables add and save.
            _catalogoLeido = dt.Columns.Contains("IdCategoriaGasto");

            _dt = dt;
            grid.DataSource = _dt;
            // Las columnas DIOT son opcionales para el grid: si faltan, se quedan ocultas.
            colTipoDiot.Visible = dt.Columns.Contains("TipoOperacionDiot");
            colNaturalezaDiot.Visible = dt.Columns.Contains("NaturalezaIvaDiot");

            if (!_catalogoLeido)
            {
                // Una tabla sin la columna de id es el fallback de ObtenerCategorias
                // cuando el servidor rechaza la consulta: no se puede distinguir de
                // «la tabla está vacía», así que se avisa y se le niega al usuario
                // las acciones que escribirían por encima del catálogo existente.
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    this,
                    "No se pudo consultar el catálogo de categorías de gasto. " +
                    "Revise la conexión con el servidor y vuelva a abrir esta pantalla.\n\n" +
                    "La lista vacía no quiere decir que no haya categorías: mientras el " +
                    "catálogo no se pueda leer, no se puede agregar ni guardar.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // A failed load leaves every write action disabled.
            _catalogoLeido = false;
            Diagnostico.ErroresUi.Mostrar(this, "FrmCategoriasGastos.Cargar",
                "No se pudo cargar el catálogo de categorías de gasto.", ex);
        }
        finally
        {
            // The finally block updates the buttons on both the success and the failure path.
            HabilitarAcciones();
        }
    }

    private void Agregar()
    {
        // Without a read catalogue, a new row could not be told apart from existing categories
        // that failed to load.
        if (!_catalogoLeido)
            return;

        DataRow row = _dt.NewRow();
        row["Nombre"] = "Nueva categoría";
        row["EsFijo"] = false;
        row["AfectaUtilidad"] = true;
        // El orden incremental mantiene la fila nueva al final del listado
        row["Orden"] = _dt.Rows.Count > 0 ? 10 * (_dt.Rows.Count + 1) : 10;
        row["Activo"] = true;
        _dt.Rows.Add(row);

        // The new row is assumed to be the last visible one; that holds while the grid is unsorted
        // and unfiltered.
        view.FocusedRowHandle = view.RowCount - 1;
        view.FocusedColumn = colNombre;
        // The name editor opens at once so the placeholder text can be overwritten.
        view.ShowEditor();

        // No se guarda solo: el usuario puede descartar la captura a medio hacer
    }

    private void AlternarActivo()
    {
        if (view.FocusedRowHandle < 0)
            return;

        DataRow row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null)
            return;

        // A null Activo counts as inactive here, so toggling it marks the row active.
        bool activoActual = row["Activo"] != DBNull.Value && Convert.ToBoolean(row["Activo"]);
        row["Activo"] = !activoActual;
        // No se guarda solo: el usuario confirma con «Guardar cambios»
    }

    private void Eliminar()
    {
        // Borrar es un cambio de catálogo: exige el mismo permiso que Guardar.
        if (!Security.RoleGuard.RequirePermission(this, "FUNC_GASTO_CATALOGO"))
            return;

        if (view.FocusedRowHandle < 0)
            return;

        DataRow? row = view.GetDataRow(view.FocusedRowHandle);
        if (row == null)
            return;

        string nombre = (row["Nombre"]?.ToString() ?? string.Empty).Trim();

        // La fila de «Nueva categoría» que solo se agregó no lleva id todavía
        if (row["IdCategoriaGasto"] == DBNull.Value)
        {
            row.Delete();
            HabilitarAcciones();
            return;
        }

        int idCategoria = Convert.ToInt32(row["IdCategoriaGasto"]);

        try
        {
            // La categoría del sistema se reconoce por su clave, no por el nombre.
            if (EsCategoriaDelSistema(idCategoria))
            {
                string aviso =
                    $"«{nombre}» es la categoría con que Lavandería paga las indemnizaciones de los " +
                    "reclamos; el sistema la reconoce aunque se le cambie el nombre. No se puede borrar.\n\n" +
                    "¿Desactivarla? Deja de ofrecerse al capturar, y mientras esté desactivada un " +
                    "reclamo no se puede indemnizar.";

                if (DevExpress.XtraEditors.XtraMessageBox.Show(
                        this,
                        aviso,
                        "No se puede borrar",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                EjecutarNoQuery(
                    "UPDATE dbo.CategoriasGastos SET Activo = 0 WHERE IdCategoriaGasto = @id",
                    idCategoria);
                // Cargar replaces the whole table, so any unsaved edits in other rows are
                // discarded after the deactivation.
                Cargar();
                return;
            }

            // Lo ya capturado no se borra: cambiaría los reportes de periodos pasados.
            int usos = ContarGastos(idCategoria);
            // With usage, the only offer is to deactivate, and the change is written straight to
            // the database without waiting for Guardar.
            if (usos > 0)
            {
                string aviso =
                    $"«{nombre}» tiene {usos} gasto(s) registrados, así que no se puede borrar: " +
                    "los reportes de esos periodos dejarían de cuadrar.\n\n" +
                    "¿Desactivarla? Deja de ofrecerse al capturar y el histórico se conserva.";

                if (DevExpress.XtraEditors.XtraMessageBox.Show(
                        this,
                        aviso,
                        "No se puede borrar",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                EjecutarNoQuery(
                    "UPDATE dbo.CategoriasGastos SET Activo = 0 WHERE IdCategoriaGasto = @id",
                    idCategoria);
                Cargar();
                return;
            }

            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    this,
                    $"¿Borrar la categoría «{nombre}»?\n\nNunca se ha usado, así que no deja huecos.",
                    "Confirmar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            EjecutarNoQuery(
                "DELETE FROM dbo.CategoriasGastos WHERE IdCategoriaGasto = @id",
                idCategoria);
            Cargar();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmCategoriasGastos.Eliminar",
                $"No se pudo eliminar ni desactivar la categoría «{nombre}».", ex,
                $"IdCategoriaGasto={idCategoria}");
        }
    }

    // Una categoría es del sistema cuando lleva ClaveSistema, así que renombrarla
    // no la libera para borrarse.
    private static bool EsCategoriaDelSistema(int idCategoria)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.CategoriasGastos WHERE IdCategoriaGasto = @id AND ClaveSistema IS NOT NULL",
            cn);
        cmd.Parameters.AddWithValue("@id", idCategoria);
        // The query only counts matching rows, so a missing id gives false rather than an error.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static int ContarGastos(int idCategoria)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.Gastos WHERE IdCategoriaGasto = @id",
            cn);
        cmd.Parameters.AddWithValue("@id", idCategoria);
        // The count covers every expense, active or not, in any period.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void EjecutarNoQuery(string sql, int id)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    private void Guardar()
    {
        if (!_catalogoLeido)
            return;
        // The catalogue check comes first, so a form that failed to load never asks for the
        // permission.
        if (!Security.RoleGuard.RequirePermission(this, "FUNC_GASTO_CATALOGO"))
            return;

        // Pending cell edits are pushed into the DataTable first; otherwise the value still in the
        // editor would not be saved.
        view.CloseEditor();
        view.UpdateCurrentRow();

        try
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlTransaction tx = cn.BeginTransaction();

            try
            {
                // All rows, new and existing, are written in one transaction, so a failure in any
                // row leaves the database unchanged.
                foreach (DataRow row in _dt.Rows)
                {
                    // No quedan filas borradas en el data source (se elimina en vivo), pero
                    // por robustez se omiten igual
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    string nombre = (row["Nombre"]?.ToString() ?? string.Empty).Trim();
                    // Rows with a blank name are skipped rather than rejected. They are neither
                    // inserted nor updated, and nothing tells the user.
                    if (nombre.Length == 0)
                        continue;

                    bool esNueva = row["IdCategoriaGasto"] == DBNull.Value;

                    // The SQL names the DIOT columns only when the loaded table has them, so
                    // saving also works against a catalogue without them.
                    bool tieneColumnaDiot = _dt.Columns.Contains("TipoOperacionDiot");
                    bool tieneColumnaNaturaleza = _dt.Columns.Contains("NaturalezaIvaDiot");

                    string sql = esNueva
                        ? "INSERT INTO dbo.CategoriasGastos (Nombre, EsFijo, AfectaUtilidad, Orden, Activo" +
                          (tieneColumnaDiot ? ", TipoOperacionDiot" : "") +
                          (tieneColumnaNaturaleza ? ", NaturalezaIvaDiot" : "") + @")
                                VALUES (@n, @f, @a, @o, @act" + (tieneColumnaDiot ? ", @tipo" : "") + (tieneColumnaNaturaleza ? ", @nat" : "") + ")"
                        : @"UPDATE dbo.CategoriasGastos
                                   SET Nombre = @n, EsFijo = @f, AfectaUtilidad = @a, Orden = @o, Activo = @act" +
                                   (tieneColumnaDiot ? ", TipoOperacionDiot = @tipo" : "") +
                                   (tieneColumnaNaturaleza ? ", NaturalezaIvaDiot = @nat" : "") + @"
                                 WHERE IdCategoriaGasto = @id";

                    using var cmd = new SqlCommand(sql, cn, tx);
                    // La columna Nombre mide NVARCHAR(80): nunca se pasa de ahí
                    cmd.Parameters.AddWithValue("@n", nombre.Length > 80 ? nombre.Substring(0, 80) : nombre);
                    cmd.Parameters.AddWithValue("@f", row["EsFijo"] != DBNull.Value && Convert.ToBoolean(row["EsFijo"]));
                    // A missing AfectaUtilidad or Activo is saved as true, and a missing EsFijo as
                    // false.
                    cmd.Parameters.AddWithValue("@a", row["AfectaUtilidad"] == DBNull.Value || Convert.ToBoolean(row["AfectaUtilidad"]));
                    cmd.Parameters.AddWithValue("@o", row["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(row["Orden"]));
                    cmd.Parameters.AddWithValue("@act", row["Activo"] == DBNull.Value || Convert.ToBoolean(row["Activo"]));
                    if (tieneColumnaDiot)
                    {
                        // An empty or blank type is stored as NULL, which the grid shows with the
                        // editor's null text.
                        string tipo = row["TipoOperacionDiot"] == DBNull.Value ? "" : (row["TipoOperacionDiot"]?.ToString() ?? "").Trim();
                        // The parameter is fixed at NVarChar(2), so longer values are cut to two
                        // characters.
                        cmd.Parameters.Add("@tipo", System.Data.SqlDbType.NVarChar, 2).Value =
                            tipo.Length == 0 ? (object)DBNull.Value : tipo;
                    }
                    if (tieneColumnaNaturaleza)
                    {
                        // The naturaleza goes through DiotCalculo.NaturalezaDeGasto. An empty
                        // result is stored as NULL, the same unmarked state as the "Normal" choice
                        // the combo omits.
                        string naturaleza = DiotCalculo.NaturalezaDeGasto(
                            row["NaturalezaIvaDiot"] == DBNull.Value ? null : row["NaturalezaIvaDiot"]?.ToString());
                        cmd.Parameters.Add("@nat", System.Data.SqlDbType.NVarChar, 2).Value =
                            naturaleza.Length == 0 ? (object)DBNull.Value : naturaleza;
                    }
                    if (!esNueva)
                        cmd.Parameters.AddWithValue("@id", Convert.ToInt32(row["IdCategoriaGasto"]));

                    cmd.ExecuteNonQuery();
                }

                // The success message and reload come only after commit. When a row fails, the
                // rollback is followed by rethrowing to the outer handler.
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            DevExpress.XtraEditors.XtraMessageBox.Show(
                this,
                "Catálogo guardado.",
                "Listo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Reloading gives newly inserted rows their database id; without it, a second save
            // would insert them again. It also replaces _dt, so the grid is rebound.
            Cargar();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmCategoriasGastos.Guardar",
                "No se pudo guardar el catálogo de categorías de gasto.", ex);
        }
    }
}

using Microsoft.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Basculas;

/// <summary>
/// Catálogo de marcas y modelos de básculas, editable.
///
/// Las marcas y los modelos son datos en la base: agregar una marca no requiere recompilar,
/// y el módulo de control ofrece este catálogo en sus combos.
/// </summary>
public partial class FrmBasculaModelos : DevExpress.XtraEditors.XtraForm
{
    // ---------- Estado ----------

    private System.Data.DataTable _marcas = new();
    private System.Data.DataTable _modelos = new();

    /// <summary>
    /// True sólo cuando se leyó de verdad el catálogo. Si la lectura falla el formulario se
    /// queda vacío, y sin esto la grilla muestra unas columnas sin nombre y los botones quedan
    /// activos para editar nada.
    /// </summary>
    private bool _catalogoLeido;

    // ---------- Construcción ----------

    public FrmBasculaModelos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnGuardar);
        TemaTouch.AccionPeligrosa(btnEliminarModelo);

        // Precio máximo con moneda.
        colModPrecioMaximo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colModPrecioMaximo.DisplayFormat.FormatString = "$#,##0.00";
        HabilitarAcciones();
    }

    private void HabilitarAcciones()
    {
        // Every action follows _catalogoLeido. The designer creates the buttons disabled, so they
        // stay off until a read succeeds.
        btnNuevaMarca.Enabled = _catalogoLeido;
        btnNuevoModelo.Enabled = _catalogoLeido;
        btnGuardar.Enabled = _catalogoLeido;
        btnEliminarModelo.Enabled = _catalogoLeido;
    }

    // ---------- Eventos de la pantalla ----------

    private void FrmBasculaModelos_Load(object? sender, EventArgs e) => Cargar();

    private void btnNuevaMarca_Click(object? sender, EventArgs e) => AgregarMarca();

    private void btnNuevoModelo_Click(object? sender, EventArgs e) => AgregarModelo();

    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void btnEliminarModelo_Click(object? sender, EventArgs e) => EliminarModelo();

    // ---------- Operaciones ----------

    /// <summary>
    /// Lee el catálogo a través del servicio de básculas. Si algo falla se muestra un aviso
    /// con dónde ocurrió en vez de cerrar la pantalla en silencio.
    /// </summary>
    private void Cargar()
    {
        // Si la base no tiene el módulo no intenta leer columnas que no están.
        ResultadoSonda sonda = BasculasService.SondearEsquema();
        if (!sonda.Disponible)
        {
            SondaEsquema.Avisar(this, sonda, "FrmBasculaModelos.Esquema",
                "Esta base todavía no tiene el esquema de básculas.\n\n" +
                "Se crea solo al actualizar el sistema (migración 1.9.227).",
                "Módulo no disponible", MessageBoxIcon.Information);
            // Close is queued instead of called directly because this runs inside the Load
            // handler. The return keeps the grids unbound and _catalogoLeido false.
            BeginInvoke(new Action(Close));
            return;
        }

        try
        {
            _marcas = BasculasService.ObtenerMarcas(soloActivas: false);
            _modelos = BasculasService.ObtenerModelos(soloActivos: false);

            gridMarcas.DataSource = _marcas;
            gridModelos.DataSource = _modelos;
            _catalogoLeido = true;
        }
        catch (Exception ex)
        {
            // Reset to empty tables and unbind the grids, so the failed read leaves no half-loaded
            // data that could be edited or saved.
            _catalogoLeido = false;
            _marcas = new System.Data.DataTable();
            _modelos = new System.Data.DataTable();
            gridMarcas.DataSource = null;
            gridModelos.DataSource = null;
            ErroresUi.Mostrar(this, "FrmBasculaModelos.Cargar",
                "No se pudo cargar el catálogo de marcas y modelos de básculas. " +
                "Cierre y vuelva a abrir esta pantalla.", ex, null);
        }
        finally
        {
            // This is in finally so the buttons follow _catalogoLeido on both success and failure.
            HabilitarAcciones();
        }
    }

    private void AgregarMarca()
    {
        if (!_catalogoLeido) return;
        DataRow fila = _marcas.NewRow();
        fila["Nombre"] = "Nueva marca";
        // Orden leaves gaps of 10 so an entry can be placed between two others. For example, with
        // 3 brands the new one gets 40.
        fila["Orden"] = 10 * (_marcas.Rows.Count + 1);
        fila["Activo"] = true;
        _marcas.Rows.Add(fila);
        viewMarcas.FocusedRowHandle = viewMarcas.RowCount - 1;
        viewMarcas.FocusedColumn = colMarcaNombre;
        viewMarcas.ShowEditor();
    }

    private void AgregarModelo()
    {
        if (!_catalogoLeido) return;

        // El nuevo renglón cuelga de la marca que esté seleccionada arriba.
        DataRow? marca = viewMarcas.GetDataRow(viewMarcas.FocusedRowHandle);
        // A brand that has not been saved yet has no IdMarca. Guardar skips any model without
        // IdMarca, so a model added under that brand would be silently dropped.
        if (marca == null || marca["IdMarca"] == DBNull.Value)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                "Primero elija la marca a la que pertenece el modelo (y guárdela si es nueva).",
                "Falta la marca", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DataRow fila = _modelos.NewRow();
        fila["IdMarca"] = Convert.ToInt32(marca["IdMarca"]);
        // Marca is copied only so the read-only column shows the brand. Guardar writes IdMarca and
        // ignores this text.
        fila["Marca"] = marca["Nombre"]?.ToString() ?? string.Empty;
        fila["Modelo"] = "Nuevo modelo";
        fila["Version"] = string.Empty;
        fila["CapacidadPlus"] = 0;
        fila["LongDescripcion"] = 0;
        fila["PrecioMaximo"] = 0m;
        fila["ClaveFormato"] = string.Empty;
        fila["PuertoDefault"] = 0;
        fila["CodigoTipoPesable"] = string.Empty;
        fila["CodigoTipoPieza"] = string.Empty;
        fila["Activo"] = true;
        _modelos.Rows.Add(fila);

        viewModelos.FocusedRowHandle = viewModelos.RowCount - 1;
        viewModelos.FocusedColumn = colModModelo;
        viewModelos.ShowEditor();
    }

    private void EliminarModelo()
    {
        // Sólo quien tenga el permiso del catálogo de básculas puede tocarlo.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BASCULA_CATALOGO")) return;

        DataRow? fila = viewModelos.GetDataRow(viewModelos.FocusedRowHandle);
        // Returns quietly when no row has focus.
        if (fila == null) return;

        string texto = $"{fila["Marca"]} {fila["Modelo"]} {fila["Version"]}".Trim();

        // Fila todavía no guardada (no existe en la base): se quita de la grilla y listo.
        if (fila["IdModelo"] == DBNull.Value)
        {
            // Delete on a row that was never saved removes it from the table outright. The save
            // loop also skips Deleted rows, so nothing reaches the database.
            fila.Delete();
            return;
        }

        int idModelo = Convert.ToInt32(fila["IdModelo"]);

        try
        {
            // Si una báscula lo usa, se desactiva en vez de borrarse para no dejarla huérfana.
            int enUso = BasculasService.ContarUso(
                "SELECT COUNT(*) FROM dbo.Basculas WHERE IdModelo = @id",
                idModelo);

            if (enUso > 0)
            {
                // ContarUso returning int.MaxValue is read as "the count could not be checked".
                // Because that value is still greater than zero, an unknown count takes the
                // deactivate path and never the delete path.
                string pregunta = enUso == int.MaxValue
                    ? "No se pudo comprobar si alguna báscula usa «" + texto + "», así que no se borra: " +
                      "si alguna lo usa, se quedaría sin capacidad ni formato y dejaría de poder recibir precios." +
                      "\n\n¿Desactivarlo? Deja de ofrecerse al dar de alta y las que ya lo usan siguen igual."
                    : $"«{texto}» lo usan {enUso} báscula(s), así que no se puede borrar: se quedarían " +
                      "sin capacidad ni formato y dejarían de poder recibir precios." +
                      "\n\n¿Desactivarlo? Deja de ofrecerse al dar de alta y las que ya lo usan siguen igual.";

                var resp = DevExpress.XtraEditors.XtraMessageBox.Show(this, pregunta,
                    "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes) return;

                BasculasService.Ejecutar(
                    "UPDATE dbo.BasculaModelos SET Activo = 0 WHERE IdModelo = @id",
                    idModelo);
            }
            else
            {
                var resp = DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "¿Borrar el modelo «" + texto + "»?\n\nNinguna báscula lo usa.",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (resp != DialogResult.Yes) return;

                BasculasService.Ejecutar(
                    "DELETE FROM dbo.BasculaModelos WHERE IdModelo = @id",
                    idModelo);
            }

            // Update only this row so the grid shows it as deleted or as Activo = 0, matching the
            // database, while other pending edits stay in the grids.
            if (enUso > 0)
            {
                fila["Activo"] = false;
            }
            else
            {
                fila.Delete();
                fila.AcceptChanges();
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmBasculaModelos.EliminarModelo",
                "No se pudo eliminar ni desactivar el modelo.", ex, $"IdModelo={idModelo}");
        }
    }

    private void Guardar()
    {
        // Even with the button disabled, an empty catalogue must never be written.
        if (!_catalogoLeido) return;

        // Editar el catálogo pide el mismo permiso que eliminar un modelo.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BASCULA_CATALOGO")) return;

        // Cierra cualquier celda que esté en edición antes de leer los datos.
        viewMarcas.CloseEditor();
        viewMarcas.UpdateCurrentRow();
        viewModelos.CloseEditor();
        viewModelos.UpdateCurrentRow();

        try
        {
            using var cnx = SqlConnectionFactory.OpenNew("Guardar",
                @"C:\ixrizo-inst\IxriZo\Basculas\FrmBasculaModelos.cs");
            using var tran = cnx.BeginTransaction();
            try
            {
                // Primero las marcas: los modelos cuelgan de ellas.
                foreach (DataRow fila in _marcas.Rows)
                {
                    // Deleted rows are skipped because their current values can't be read. This
                    // loop issues no DELETE for them.
                    if (fila.RowState == DataRowState.Deleted) continue;

                    string nombre = (fila["Nombre"]?.ToString() ?? string.Empty).Trim();
                    // Una marca sin nombre no se guarda.
                    if (nombre.Length == 0) continue;
                    // A name longer than 60 characters is cut to 60 without warning the user.
                    if (nombre.Length > 60) nombre = nombre.Substring(0, 60);

                    bool esNueva = fila["IdMarca"] == DBNull.Value;
                    string sql = esNueva
                        ? "INSERT INTO dbo.BasculaMarcas (Nombre, Orden, Activo) VALUES (@n, @o, @act)"
                        : "UPDATE dbo.BasculaMarcas SET Nombre = @n, Orden = @o, Activo = @act WHERE IdMarca = @id";

                    using var cmd = new SqlCommand(sql, cnx, tran);
                    cmd.Parameters.AddWithValue("@n", nombre);
                    cmd.Parameters.AddWithValue("@o", fila["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(fila["Orden"]));
                    // A null Activo is saved as active.
                    cmd.Parameters.AddWithValue("@act", fila["Activo"] == DBNull.Value || Convert.ToBoolean(fila["Activo"]));
                    if (!esNueva) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(fila["IdMarca"]));
                    cmd.ExecuteNonQuery();
                }

                foreach (DataRow fila in _modelos.Rows)
                {
                    if (fila.RowState == DataRowState.Deleted) continue;

                    string modelo = (fila["Modelo"]?.ToString() ?? string.Empty).Trim();
                    if (modelo.Length == 0) continue;
                    // Models whose brand has no IdMarca are skipped, and so are models with an
                    // empty name. The rest of the save continues.
                    if (fila["IdMarca"] == DBNull.Value) continue; // sin marca no se sabe a quién pertenece
                    if (modelo.Length > 60) modelo = modelo.Substring(0, 60);

                    bool esNuevo = fila["IdModelo"] == DBNull.Value;
                    string sql = esNuevo
                        ? @"INSERT INTO dbo.BasculaModelos
                                    (IdMarca, Modelo, [Version], CapacidadPlus, LongDescripcion, PrecioMaximo,
                                     ClaveFormato, PuertoDefault, CodigoTipoPesable, CodigoTipoPieza, Activo)
                                VALUES (@ma, @mo, @ve, @cap, @lon, @pmax, @fmt, @pto, @tp, @tu, @act)"
                        : @"UPDATE dbo.BasculaModelos
                                   SET IdMarca = @ma, Modelo = @mo, [Version] = @ve, CapacidadPlus = @cap,
                                       LongDescripcion = @lon, PrecioMaximo = @pmax, ClaveFormato = @fmt,
                                       PuertoDefault = @pto, CodigoTipoPesable = @tp, CodigoTipoPieza = @tu,
                                       Activo = @act
                                 WHERE IdModelo = @id";

                    using var cmd = new SqlCommand(sql, cnx, tran);
                    cmd.Parameters.AddWithValue("@ma", Convert.ToInt32(fila["IdMarca"]));
                    cmd.Parameters.AddWithValue("@mo", modelo);
                    cmd.Parameters.AddWithValue("@ve", Texto(fila, "Version", 40));
                    cmd.Parameters.AddWithValue("@cap", Entero(fila, "CapacidadPlus"));
                    cmd.Parameters.AddWithValue("@lon", Entero(fila, "LongDescripcion"));
                    // A null price is saved as 0.
                    cmd.Parameters.AddWithValue("@pmax", fila["PrecioMaximo"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["PrecioMaximo"]));
                    cmd.Parameters.AddWithValue("@fmt", Texto(fila, "ClaveFormato", 40));
                    cmd.Parameters.AddWithValue("@pto", Entero(fila, "PuertoDefault"));
                    cmd.Parameters.AddWithValue("@tp", Texto(fila, "CodigoTipoPesable", 10));
                    cmd.Parameters.AddWithValue("@tu", Texto(fila, "CodigoTipoPieza", 10));
                    cmd.Parameters.AddWithValue("@act", fila["Activo"] == DBNull.Value || Convert.ToBoolean(fila["Activo"]));
                    if (!esNuevo) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(fila["IdModelo"]));
                    cmd.ExecuteNonQuery();
                }

                // Commit happens only after both loops finish. A failure on any row rolls back
                // every brand and model written in this call.
                tran.Commit();
            }
            catch
            {
                tran.Rollback();
                throw;
            }

            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Catálogo guardado.",
                "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // This reload is required. New rows still have a DBNull IdMarca or IdModelo, so saving
            // again without it would insert them a second time instead of updating them.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmBasculaModelos.Guardar",
                "No se pudo guardar el catálogo de marcas y modelos. No se guardó ningún cambio.", ex, null);
        }
    }

    /// <summary>Texto recortado al largo de la columna, para no reventar contra el ancho máximo.</summary>
    private static string Texto(DataRow r, string campo, int max)
    {
        string v = (r[campo]?.ToString() ?? string.Empty).Trim();
        // The value is trimmed first and then cut. With max 10, "  ABCDEFGHIJKL " becomes
        // "ABCDEFGHIJ".
        return v.Length <= max ? v : v.Substring(0, max);
    }

    private static int Entero(DataRow r, string campo) =>
        r[campo] == DBNull.Value ? 0 : Convert.ToInt32(r[campo]);
}

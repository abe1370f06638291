using DevExpress.XtraEditors;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Windows.Forms;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de frases cortas de la comanda.
///
/// <para>
/// Es un catálogo LIGERO a propósito — pocas filas, capturadas una a una en la fila nueva
/// del grid —, así que se lee completo al abrir el form. El flujo de captura de una comanda
/// CONSULTA este catálogo (ver `ObservacionesRapidasCache`), no abre el editor.
/// </para>
/// </summary>
public sealed partial class FrmObservacionesRapidas : XtraForm
{
    public FrmObservacionesRapidas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnAlcance, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        Diseno.Boton(btnObligatorias, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
    }

    private void FrmObservacionesRapidas_Load(object? sender, EventArgs e) => Cargar();

    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void btnAlcance_Click(object? sender, EventArgs e) => AbrirAlcance();

    // Reglas de la casa: dónde es necesaria ALGUNA observación antes de confirmar la
    // línea de la comanda. Misma división que en Alcance.
    private void btnObligatorias_Click(object? sender, EventArgs e) => AbrirObligatorias();

    #region Datos

    private DataTable _dt = new();

    private void Cargar()
    {
        try
        {
            using var cn = Abrir();

            // Esquema primero, su propio SELECT: si la migración no corrió, decirlo claro
            // en vez del "Invalid object name" sin contexto.
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.ObservacionesRapidas','U') IS NULL THEN 0 ELSE 1 END", cn))
            {
                // A null scalar is treated as 0, the same as a missing table.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0)
                {
                    XtraMessageBox.Show(
                        "Esta base todavía no tiene el catálogo (migración V491 pendiente). "
                        + "Cierre y vuelva a abrir la aplicación para que se aplique.",
                        "Observaciones rápidas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The form closes instead of showing an empty grid that Guardar could not
                    // write to.
                    Close();
                    return;
                }
            }

            const string sql = @"SELECT IdObservacion, Texto, Orden, Activo FROM dbo.ObservacionesRapidas ORDER BY Orden, Texto";
            _dt = new DataTable();
            new SqlDataAdapter(sql, cn).Fill(_dt);

            // The id comes from the database; editing it in the grid would make the UPDATE target
            // another row.
            _dt.Columns["IdObservacion"]!.ReadOnly = true;

            _grid.DataSource = _dt;
            if (_view.Columns["IdObservacion"] != null)
                _view.Columns["IdObservacion"]!.Visible = false;
            _view.BestFitColumns();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Observaciones rápidas", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Una fila sin valor en Activo cuenta como activa.
    private static bool ActivoDe(DataRow r) =>
        r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]);

    private void Guardar()
    {
        // Commits the cell still being edited so its value is in _dt before the rows are walked.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        try
        {
            using var cn = Abrir();
            bool huboDuplicados = false;
            foreach (DataRow r in _dt.Rows)
            {
                // Deleted rows are skipped; the grid also disallows deletes, so rows only leave
                // the catalogue by turning Activo off.
                if (r.RowState is DataRowState.Unchanged or DataRowState.Deleted)
                    continue;
                string texto = (r["Texto"]?.ToString() ?? "").Trim();
                // A blank text is neither inserted nor updated, and the row keeps its pending
                // state.
                if (texto.Length == 0)
                    continue;

                if (r.RowState == DataRowState.Added)
                {
                    // Se omite el INSERT si el texto ya existe y el cajero recibe el aviso.
                    const string sqlIns = @"
                            INSERT INTO dbo.ObservacionesRapidas (Texto, Orden, Activo)
                            SELECT @t, @o, @a
                            WHERE NOT EXISTS (SELECT 1 FROM dbo.ObservacionesRapidas WHERE Texto = @t)";
                    using var cmd = new SqlCommand(sqlIns, cn);
                    cmd.Parameters.AddWithValue("@t", texto);
                    cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]));
                    cmd.Parameters.AddWithValue("@a", ActivoDe(r));
                    // Zero affected rows means the NOT EXISTS found the same text; the row is left
                    // unaccepted and the user is told.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        huboDuplicados = true;
                        continue;
                    }
                }
                else
                {
                    // This path does not check for duplicate text; an edited row can end up with
                    // the same text as another.
                    const string sqlUpd = @"UPDATE dbo.ObservacionesRapidas SET Texto = @t, Orden = @o, Activo = @a WHERE IdObservacion = @id";
                    using var cmd = new SqlCommand(sqlUpd, cn);
                    cmd.Parameters.AddWithValue("@t", texto);
                    cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]));
                    cmd.Parameters.AddWithValue("@a", ActivoDe(r));
                    cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdObservacion"]));
                    cmd.ExecuteNonQuery();
                }
                // Each row is accepted right after its own command, so an error halfway keeps the
                // already saved rows from being sent again.
                r.AcceptChanges();
            }

            // Invalidate before reloading so order capture sees the new catalogue on its next
            // read.
            ObservacionesRapidasCache.Invalidar();
            // The reload gives newly inserted rows their database ids, needed before opening their
            // scope.
            Cargar();
            XtraMessageBox.Show(huboDuplicados
                ? "Catálogo guardado. Alguna frase ya existía y no se duplicó."
                : "Catálogo guardado.",
                "Observaciones rápidas", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
        XtraMessageBox.Show(ex.Message, "Observaciones rápidas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Abre el alcance de la frase enfocada. Una frase nueva SIN guardar todavía no tiene
    /// id, así que se avisa en vez de abrir el editor sobre una fila que no existe.
    /// </summary>
    private void AbrirAlcance()
    {
        var fila = _view.GetFocusedDataRow();
        // A row added in the grid and not yet saved has a DBNull id.
        if (fila == null || fila["IdObservacion"] == DBNull.Value)
        {
            XtraMessageBox.Show("Seleccione una frase YA GUARDADA para configurar su alcance.",
                "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int id = Convert.ToInt32(fila["IdObservacion"]);
        string texto = fila["Texto"]?.ToString() ?? "";

        // The connection is only for the schema check and stays open until this method ends,
        // including while the dialog is shown.
        using var cn = Abrir();
        using (var chk = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.ObservacionesRapidasAlcance','U') IS NULL THEN 0 ELSE 1 END", cn))
        {
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0)
            {
                XtraMessageBox.Show(
                    "Esta base todavía no tiene el alcance de observaciones (migración V492 pendiente). "
                    + "Cierre y vuelva a abrir la aplicación para que se aplique.",
                    "Alcance", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        using var dlg = new FrmAlcanceObservacion(id, texto);
        dlg.ShowDialog(this);
        // La comanda puede estar abierta en este mismo momento: que la próxima línea que
        // se capture ya vea el alcance recién guardado, no el de hace una hora.
        ObservacionesRapidasCache.Invalidar();
    }

    /// <summary>
    /// Abre el mismo editor de reglas, pero para las OBLIGATORIAS: la pantalla y las
    /// divisiones son las mismas, las reglas se guardan aparte.
    /// </summary>
    private void AbrirObligatorias()
    {
        using var cn = Abrir();
        using (var chk = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.ObservacionesObligatorias','U') IS NULL THEN 0 ELSE 1 END", cn))
        {
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0)
            {
                XtraMessageBox.Show(
                    "Esta base todavía no tiene las reglas de observación obligatoria (migración V493 pendiente). "
                    + "Cierre y vuelva a abrir la aplicación para que se aplique.",
                    "Observación obligatoria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        using var dlg = FrmAlcanceObservacion.ParaObligatorias();
        dlg.ShowDialog(this);
        // La comanda puede estar abierta: que la próxima línea ya vea la regla recién guardada.
        ObservacionesRapidasCache.Invalidar();
    }

    private static SqlConnection Abrir()
    {
        // The caller owns the returned connection and must dispose it.
        var cn = new SqlConnection(ConexionRouter.CadenaActiva());
        cn.Open();
        return cn;
    }

    #endregion
}

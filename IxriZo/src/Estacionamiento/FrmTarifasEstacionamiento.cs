/*
 * Provides the screen for maintaining parking tariffs. It shows a list of tariffs, an editor for
 * the focused one, its grid of time bands ("tramos") and a read-only preview. Every action opens
 * its own SQL connection through Abrir, runs its command and then reloads through Cargar or
 * CargarTramos. The state that ties the editor to the database is _idTarifaActual and the two
 * DataTables. Changing the focused row reloads the editor and its tramos through
 * CargarSeleccionada. Probar feeds the values on screen to the shared tariff calculation, and
 * Guardar writes the header and every tramo before it asks the service which tariff is in effect.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.Estacionamiento;

/// <summary>
/// Mantenimiento de las TARIFAS del estacionamiento.
/// </summary>
public class FrmTarifasEstacionamiento : XtraForm
{
    /// <summary>
    /// Position i of this list stands for code i + 1, both in the ModoRedondeo column and in the
    /// cast to Core.Estacionamiento.ModoRedondeo. Reordering the entries changes what existing rows
    /// mean.
    /// </summary>
    private static readonly string[] ModosRedondeo =
    {
        "Fracción iniciada — toda fracción empezada se cobra completa",
        "Exacto — se prorratea por minuto",
        "Cercano — a la fracción más cercana"
    };

    /// <summary>
    /// Same position-to-code rule as ModosRedondeo: entry i is stored as ModoBoletoExtraviado = i +
    /// 1.
    /// </summary>
    private static readonly string[] ModosExtraviado =
    {
        "Tarifa fija — se cobra el importe y ya",
        "El mayor — entre el tiempo real y el importe fijo",
        "Tiempo + cargo — el tiempo real MÁS el importe"
    };

    /// <summary>
    /// Id of the tariff shown in the editor. A value of 0 means none, and Guardar, EliminarTarifa
    /// and AgregarTramo all refuse to run while it is 0.
    /// </summary>
    private int _idTarifaActual;
    /// <summary>
    /// Raised while CargarSeleccionada fills the controls, so Probar skips any preview over a
    /// half-loaded tariff.
    /// </summary>
    private bool _cargando;

    private System.ComponentModel.IContainer components;
    private TableLayoutPanel tlpCuerpo;
    private Panel pnlLista;
    private DevExpress.XtraGrid.GridControl _gridTarifas;
    private DevExpress.XtraGrid.Views.Grid.GridView _viewTarifas;
    private DevExpress.XtraGrid.Columns.GridColumn colTarifaNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colTarifaActiva;
    private FlowLayoutPanel flpLista;
    private SimpleButton btnNueva;
    private SimpleButton btnEliminar;
    private LabelControl lblTituloTarifas;
    private Panel pnlDatos;
    private MemoEdit _memoPrueba;
    private FlowLayoutPanel flpTramos;
    private SimpleButton btnAgregarTramo;
    private SimpleButton btnQuitarTramo;
    private FlowLayoutPanel flpProbar;
    private LabelControl lblProbar;
    private SpinEdit _spnPruebaMinutos;
    private SimpleButton btnCalcular;
    private DevExpress.XtraGrid.GridControl _gridTramos;
    private DevExpress.XtraGrid.Views.Grid.GridView _viewTramos;
    private DevExpress.XtraGrid.Columns.GridColumn colTramoDesde;
    private DevExpress.XtraGrid.Columns.GridColumn colTramoFraccion;
    private DevExpress.XtraGrid.Columns.GridColumn colTramoImporte;
    private LabelControl lblTituloTramos;
    private ComboBoxEdit _cmbModoExtraviado;
    private LabelControl lblModoExtraviado;
    private FlowLayoutPanel flpImportes;
    private FlowLayoutPanel flpTopeDiario;
    private LabelControl lblTopeDiario;
    private SpinEdit _spnTopeDiario;
    private FlowLayoutPanel flpExtraviado;
    private LabelControl lblExtraviado;
    private SpinEdit _spnExtraviado;
    private FlowLayoutPanel flpTiempos;
    private FlowLayoutPanel flpMinimo;
    private LabelControl lblMinimo;
    private SpinEdit _spnMinimo;
    private FlowLayoutPanel flpTolerancia;
    private LabelControl lblTolerancia;
    private SpinEdit _spnTolerancia;
    private FlowLayoutPanel flpMaximo;
    private LabelControl lblMaximo;
    private SpinEdit _spnMaximo;
    private FlowLayoutPanel flpGracia;
    private LabelControl lblGracia;
    private SpinEdit _spnGraciaSalida;
    private ComboBoxEdit _cmbModo;
    private LabelControl lblModo;
    private LookUpEdit _cmbArticulo;
    private LabelControl lblArticulo;
    private TableLayoutPanel tlpNombre;
    private LabelControl lblNombre;
    private TextEdit _txtNombre;
    private CheckEdit _chkActiva;
    private LabelControl lblTituloDatos;
    private LabelControl _lblEstado;
    private FlowLayoutPanel flpPie;
    private SimpleButton btnCerrar;
    private SimpleButton btnGuardar;

    /// <summary>
    /// InitializeComponent must run first because ConfigurarUi fills controls it creates. Data is
    /// loaded later, in Load.
    /// </summary>
    public FrmTarifasEstacionamiento()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Fills both combos in the order that Indice and Guardar rely on and applies currency display
    /// formats. Display formats change only how values look, not the stored values.
    /// </summary>
    private void ConfigurarUi()
    {
        _cmbModo.Properties.Items.AddRange(ModosRedondeo);
        _cmbModoExtraviado.Properties.Items.AddRange(ModosExtraviado);

        _spnTopeDiario.Properties.DisplayFormat.FormatString = "$#,##0.00";
        _spnExtraviado.Properties.DisplayFormat.FormatString = "$#,##0.00";
        colTramoImporte.DisplayFormat.FormatString = "$#,##0.00";

        // La vista previa se lee como tabla. En el campo le coloco la letra de ancho fijo para
        // que los importes queden alineados.
        _memoPrueba.Properties.Appearance.Font = new System.Drawing.Font("Consolas", 9F);
        _memoPrueba.Properties.Appearance.Options.UseFont = true;

        Ventas.TemaTouch.AccionPrincipal(btnGuardar);
        Ventas.TemaTouch.AccionPeligrosa(btnEliminar);
    }

    /// <summary>
    /// Both tables are replaced with new instances on each reload rather than cleared, and the
    /// grids are rebound to the new ones.
    /// </summary>
    private DataTable _dtTarifas = new DataTable();
    private DataTable _dtTramos = new DataTable();

    /// <summary>
    /// Articles are loaded before tariffs so the lookup already has its data source when
    /// CargarSeleccionada assigns IdArticuloServicio to it.
    /// </summary>
    private void FrmTarifasEstacionamiento_Load(object sender, EventArgs e)
    {
        CargarArticulos();
        Cargar();
    }

    /// <summary>
    /// Each caller disposes the returned connection with using, so no connection outlives a single
    /// operation.
    /// </summary>
    private static SqlConnection Abrir() =>
        Helpers.SqlConnectionFactory.OpenNew("Abrir",
            @"C:\ixrizo-inst\IxriZo\Estacionamiento\FrmTarifasEstacionamiento.cs");

    /// <summary>
    /// El dato que conserva la tarifa es <c>IdArticuloServicio</c>; este combo es el que le
    /// muestra el artículo al dueño. Se cargan únicamente los ACTIVOS —un artículo dado de
    /// baja no puede comandar ningún cobro— y se recarga en cada apertura del formulario, que
    /// es lo que deja ver un servicio que se acaba de crear sin reiniciar nada.
    /// El cobro se asienta con ese artículo: aquí se elige cuál es, no se le da un precio.
    /// </summary>
    private void CargarArticulos()
    {
        // A failure only shows the error. The lookup keeps whatever data source it had, which is
        // none on first open.
        try
        {
            using var cn = Abrir();
            var dt = new DataTable();
            // The display text is the trimmed Nombre, falling back to Descripcion and then to an
            // empty string. A null Activo counts as active, and ORDER BY 2 sorts by that display
            // text.
            using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT IdArticulo,
       LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(Nombre)),''), NULLIF(LTRIM(RTRIM(Descripcion)),''), ''))) AS Articulo
FROM   dbo.Articulos
WHERE  ISNULL(Activo,1) = 1
ORDER BY 2", cn);
            da.Fill(dt);
            _cmbArticulo.Properties.DataSource = dt;
            _cmbArticulo.Properties.DisplayMember = "Articulo";
            _cmbArticulo.Properties.ValueMember = "IdArticulo";
            // La selección es sólo el NOMBRE, que es lo que le sirve al dueño. Las otras columnas
            // del artículo se ocultan.
            _cmbArticulo.Properties.PopulateColumns();
            var cIdArt = _cmbArticulo.Properties.Columns["IdArticulo"];
            if (cIdArt != null) cIdArt.Visible = false;
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.CargarArticulos",
                "No se pudo cargar la lista de artículos: sin ella no se puede elegir el artículo con el que se asienta el cobro.", ex);
        }
    }

    /// <summary>
    /// Reloads the whole list, then calls CargarSeleccionada directly so the editor matches the row
    /// the grid focuses after rebinding.
    /// </summary>
    private void Cargar()
    {
        try
        {
            using var cn = Abrir();
            var dt = new DataTable();
            // El combo de artículo se LEE aunque no se elija nada: una tarifa que no tenga
            // artículo queda incompleta, y su pantalla debe poder decirlo.
            using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(@"
SELECT IdTarifa, Nombre, Activo, IdTienda, MinutosMinimo, ToleranciaMinutos, MinutosMaximo,
       ToleranciaSalidaMinutos, TopeDiario, ModoRedondeo, ImporteBoletoExtraviado,
       ModoBoletoExtraviado, IdArticuloServicio
FROM   dbo.EstTarifas ORDER BY IdTarifa DESC", cn);
            da.Fill(dt);
            _dtTarifas = dt;
            _gridTarifas.DataSource = _dtTarifas;
            CargarSeleccionada();
            // On an empty list CargarSeleccionada has already cleared the editor, so only this
            // message is left to explain the blank screen.
            if (_dtTarifas.Rows.Count == 0)
                Estado("No hay ninguna tarifa capturada. Presione «Nueva tarifa»: sin tarifa vigente no se pueden abrir boletos, porque a la salida no habría con qué cobrarlos.");
        }
        catch (Exception ex)
        {
            // Un DataSource viejo no sirve de nada una vez que el `SELECT` revienta: la rejilla
            // seguiría mostrando información que ya nadie verificó contra el servidor.
            _dtTarifas = new DataTable();
            _gridTarifas.DataSource = null;
            Estado("No se pudieron consultar las tarifas. Revise la conexión con el servidor y vuelva a abrir esta pantalla.");
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.Cargar",
                "No se pudieron cargar las tarifas del estacionamiento.", ex);
        }
    }

    /// <summary>
    /// Any change of focus rebuilds the editor, the tramos and the preview from the newly focused
    /// row.
    /// </summary>
    private void ViewTarifas_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e) =>
        CargarSeleccionada();

    /// <summary>
    /// Copies the focused row into the controls, then loads its tramos. With no row the controls go
    /// back to the defaults that NuevaTarifa also uses for the modes.
    /// </summary>
    private void CargarSeleccionada()
    {
        _cargando = true;
        try
        {
            var r = _viewTarifas.GetFocusedDataRow();
            // The id is set before anything else so CargarTramos queries the new tariff. The catch
            // block reports this value.
            _idTarifaActual = r == null || r["IdTarifa"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdTarifa"]);
            if (r == null)
            {
                _txtNombre.Text = "";
                _chkActiva.Checked = false;
                _cmbArticulo.EditValue = null;
                _cmbModo.SelectedIndex = 0;
                // Chained assignment: all three minute spins receive 0.
                _spnMinimo.Value = _spnTolerancia.Value = _spnMaximo.Value = 0;
                _spnGraciaSalida.Value = _spnTopeDiario.Value = _spnExtraviado.Value = 0;
                // Index 1 matches ModoBoletoExtraviado code 2, the same default that Indice uses
                // when the column is null.
                _cmbModoExtraviado.SelectedIndex = 1;
                _dtTramos = new DataTable();
                _gridTramos.DataSource = null;
                return;
            }

            _txtNombre.Text = r["Nombre"] == DBNull.Value ? "" : r["Nombre"].ToString();
            // A null Activo shows as inactive.
            _chkActiva.Checked = r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"]);
            _cmbArticulo.EditValue = r["IdArticuloServicio"] == DBNull.Value ? null : r["IdArticuloServicio"];
            // For example, ModoRedondeo 3 gives index 2. A null, 0 or 4 falls back to default code
            // 1, which gives index 0.
            _cmbModo.SelectedIndex = Indice(r["ModoRedondeo"], ModosRedondeo.Length, 1);
            _spnMinimo.Value = Num(r["MinutosMinimo"]);
            _spnTolerancia.Value = Num(r["ToleranciaMinutos"]);
            _spnMaximo.Value = Num(r["MinutosMaximo"]);
            _spnGraciaSalida.Value = Num(r["ToleranciaSalidaMinutos"]);
            _spnTopeDiario.Value = Num(r["TopeDiario"]);
            _spnExtraviado.Value = Num(r["ImporteBoletoExtraviado"]);
            _cmbModoExtraviado.SelectedIndex = Indice(r["ModoBoletoExtraviado"], ModosExtraviado.Length, 2);
            // This call stays inside the try, so a failed tramo query goes to the catch below,
            // which clears the id and blocks Guardar.
            CargarTramos();
        }
        catch (Exception ex)
        {
            // Los datos de la tarifa vigente no se pudieron leer completos. Se limpia todo lo que
            // depende de ellos: dejar los tramos del renglón anterior permitiría guardarlos contra
            // la tarifa actual.
            int tarifaAnterior = _idTarifaActual;
            _idTarifaActual = 0;
            _dtTramos = new DataTable();
            _gridTramos.DataSource = null;
            Estado("No se pudieron leer los datos de la tarifa elegida: vuelva a elegirla. Mientras tanto no se puede guardar.");
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.CargarSeleccionada",
                "No se pudieron leer los datos de la tarifa elegida.", ex, $"IdTarifa={tarifaAnterior}");
        }
        finally
        {
            _cargando = false;
            // Con la bandera ya bajada, para que la vista previa pregunte a la tarifa recién
            // cargada y no a la que estaba en pantalla hasta hace un momento.
            Probar();
        }
    }

    /// <summary>
    /// Turns DBNull into 0 so the spin edits always receive a number.
    /// </summary>
    private static decimal Num(object v) => v == DBNull.Value ? 0 : Convert.ToDecimal(v);

    /// <summary>
    /// Converts a stored 1-based code into a 0-based combo index. Null or any code outside
    /// 1..cuantos gives porOmision - 1. For example, (5, 3, 2) gives index 1.
    /// </summary>
    private static int Indice(object valor, int cuantos, int porOmision)
    {
        int i = valor == DBNull.Value ? porOmision : Convert.ToInt32(valor);
        return i < 1 || i > cuantos ? porOmision - 1 : i - 1;
    }

    private void CargarTramos()
    {
        // A fresh table is bound even when there is no tariff, so the grid never keeps rows from
        // the previous tariff.
        _dtTramos = new DataTable();
        if (_idTarifaActual > 0)
        {
            using var cn = Abrir();
            using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(
                "SELECT IdTramo, DesdeMinuto, MinutosFraccion, ImporteFraccion FROM dbo.EstTarifaTramos WHERE IdTarifa = @id ORDER BY DesdeMinuto", cn);
            da.SelectCommand.Parameters.AddWithValue("@id", _idTarifaActual);
            da.Fill(_dtTramos);
        }
        _gridTramos.DataSource = _dtTramos;
    }

    private void BtnNueva_Click(object sender, EventArgs e) => NuevaTarifa();

    /// <summary>
    /// Inserts a tariff with fixed defaults: fifteen minutes of exit grace, rounding code 1,
    /// lost-ticket code 2, and active. The list is then reloaded newest id first, and the owner
    /// completes the data from the editor.
    /// </summary>
    private void NuevaTarifa()
    {
        try
        {
            using var cn = Abrir();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
INSERT INTO dbo.EstTarifas (Nombre, IdTienda, MinutosMinimo, ToleranciaMinutos, MinutosMaximo,
                            ToleranciaSalidaMinutos, TopeDiario, ModoRedondeo,
                            ImporteBoletoExtraviado, ModoBoletoExtraviado, Activo)
VALUES (@n, @t, 0, 0, 0, 15, 0, 1, 0, 2, 1);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cn);
            cmd.Parameters.AddWithValue("@n", "Tarifa general");
            cmd.Parameters.AddWithValue("@t", Program.IdTienda);
            cmd.ExecuteScalar();
            Cargar();
            Estado("Tarifa creada. Capture el nombre, elija el ARTÍCULO de servicio y agregue los TRAMOS; el primero debe empezar en el minuto 0. Después presione Guardar.");
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.NuevaTarifa",
                "No se pudo crear la tarifa.", ex);
        }
    }

    private void BtnEliminar_Click(object sender, EventArgs e) => EliminarTarifa();

    private void EliminarTarifa()
    {
        // Nothing happens without a selected tariff.
        if (_idTarifaActual <= 0) return;
        // Copied because Cargar below refocuses the grid and overwrites _idTarifaActual. The catch
        // must still report the tariff that was acted on.
        int tarifaActual = _idTarifaActual;
        try
        {
            // Un EstBoleto guarda IdTarifa: borrarla dejaría huecos en el histórico.
            bool enUso;
            using (var cn = Abrir())
            using (var q = new Microsoft.Data.SqlClient.SqlCommand(
                       "SELECT COUNT(1) FROM dbo.EstBoletos WHERE IdTarifa = @id", cn))
            {
                q.Parameters.AddWithValue("@id", tarifaActual);
                // Any ticket that references the tariff switches the action from delete to
                // deactivate.
                enUso = Convert.ToInt32(q.ExecuteScalar() ?? 0) > 0;
            }

            if (enUso)
            {
                if (XtraMessageBox.Show(this,
                        "Esta tarifa ya se usó en boletos, así que NO se puede borrar sin dejar huecos en el histórico.\n\n¿Desea DESACTIVARLA? Dejará de aplicarse a los boletos nuevos y los anteriores conservan la suya.",
                        "Tarifa en uso", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                using (var cn = Abrir())
                using (var up = new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.EstTarifas SET Activo = 0 WHERE IdTarifa = @id", cn))
                {
                    up.Parameters.AddWithValue("@id", tarifaActual);
                    up.ExecuteNonQuery();
                }
                // The deactivated tariff stays in the list, now showing Activa unchecked.
                Cargar();
                Estado("Tarifa desactivada.");
                return;
            }

            if (XtraMessageBox.Show(this, "¿Eliminar esta tarifa?", "Estacionamiento",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Tramos are deleted before their tariff so that no EstTarifaTramos row is left
            // pointing at an IdTarifa that no longer exists.
            using (var cn = Abrir())
            {
                using (var t = new Microsoft.Data.SqlClient.SqlCommand("DELETE FROM dbo.EstTarifaTramos WHERE IdTarifa = @id", cn))
                {
                    t.Parameters.AddWithValue("@id", tarifaActual);
                    t.ExecuteNonQuery();
                }
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("DELETE FROM dbo.EstTarifas WHERE IdTarifa = @id", cn);
                cmd.Parameters.AddWithValue("@id", tarifaActual);
                cmd.ExecuteNonQuery();
            }
            Cargar();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.EliminarTarifa",
                "No se pudo eliminar ni desactivar la tarifa.", ex, $"IdTarifa={tarifaActual}");
        }
    }

    private void BtnAgregarTramo_Click(object sender, EventArgs e) => AgregarTramo();

    /// <summary>
    /// Adds a tramo straight to the database and reloads the grid. The new row exists even if the
    /// owner never presses Guardar.
    /// </summary>
    private void AgregarTramo()
    {
        if (_idTarifaActual <= 0)
        {
            Estado("Seleccione o cree una tarifa antes de agregarle tramos.");
            return;
        }
        try
        {
            // El siguiente renglón arranca después de los minutos del que ya existe, para que no
            // nazca encimado sobre ellos.
            using var cn = Abrir();
            // Orden becomes the current maximum plus 1. DesdeMinuto is the largest start plus the
            // largest fraction, for example a single 0/60 tramo gives 60 for the next one. With no
            // tramos both ISNULL fallbacks give Orden 1 and start 0. The new band defaults to 60
            // minutes at 0.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
INSERT INTO dbo.EstTarifaTramos (IdTarifa, Orden, DesdeMinuto, MinutosFraccion, ImporteFraccion)
VALUES (@id, ISNULL((SELECT MAX(Orden) FROM dbo.EstTarifaTramos WHERE IdTarifa=@id),0)+1,
        ISNULL((SELECT MAX(DesdeMinuto) + MAX(MinutosFraccion) FROM dbo.EstTarifaTramos WHERE IdTarifa=@id), 0),
        60, 0)", cn);
            cmd.Parameters.AddWithValue("@id", _idTarifaActual);
            cmd.ExecuteNonQuery();
            CargarTramos();
            Estado("Tramo agregado: capture su fracción e importe en la rejilla y presione Guardar.");
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.AgregarTramo",
                "No se pudo agregar el tramo.", ex, $"IdTarifa={_idTarifaActual}");
        }
    }

    private void BtnQuitarTramo_Click(object sender, EventArgs e) => QuitarTramo();

    private void QuitarTramo()
    {
        // A missing row, or one without an IdTramo, is ignored.
        var r = _viewTramos.GetFocusedDataRow();
        if (r == null || r["IdTramo"] == DBNull.Value) return;
        try
        {
            using var cn = Abrir();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("DELETE FROM dbo.EstTarifaTramos WHERE IdTramo = @id", cn);
            cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdTramo"]));
            cmd.ExecuteNonQuery();
            // The reload comes first so the preview reads the table without the deleted band.
            // _cargando is down here, so Probar runs.
            CargarTramos();
            Probar();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.QuitarTramo",
                "No se pudo quitar el tramo.", ex, $"IdTarifa={_idTarifaActual}");
        }
    }

    /// <summary>
    /// The preview reruns on every minute change and on Calcular. Neither handler writes to the
    /// database.
    /// </summary>
    private void SpnPruebaMinutos_EditValueChanged(object sender, EventArgs e) => Probar();

    private void BtnCalcular_Click(object sender, EventArgs e) => Probar();

    private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();

    private void BtnCerrar_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Writes the header fields and every tramo, reloads and refocuses the saved tariff. It then
    /// reports whether the tariff in effect for the store can actually charge.
    /// </summary>
    private void Guardar()
    {
        if (_idTarifaActual <= 0)
        {
            Estado("No hay ninguna tarifa seleccionada.");
            return;
        }
        try
        {
            // Confirmar la edición en curso de la rejilla de tramos: sin esto, una celda que se acaba de
            // teclear y todavía no pierde el foco no llega nunca al UPDATE.
            _viewTramos.PostEditor();
            // Commits the row being edited into _dtTramos so the loop below sees its values.
            _viewTramos.UpdateCurrentRow();

            int guardado;
            TarifaVigente? vigente;
            string problema;

            // The header update and every tramo update run on this one connection.
            using (var cn = Abrir())
            {
                // El artículo SÍ se guarda.
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
UPDATE dbo.EstTarifas
SET Nombre=@n, Activo=@act, IdArticuloServicio=@art, ModoRedondeo=@modo,
    MinutosMinimo=@min, ToleranciaMinutos=@tol, MinutosMaximo=@max,
    ToleranciaSalidaMinutos=@tsal, TopeDiario=@tope,
    ImporteBoletoExtraviado=@ext, ModoBoletoExtraviado=@mext
WHERE IdTarifa=@id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", _idTarifaActual);
                    // A blank name is saved as "Tarifa" instead of an empty string.
                    cmd.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(_txtNombre.Text) ? "Tarifa" : _txtNombre.Text.Trim());
                    cmd.Parameters.AddWithValue("@act", _chkActiva.Checked);
                    // With no article chosen the column is written as NULL, which the checks after
                    // saving report.
                    cmd.Parameters.AddWithValue("@art", (object?)_cmbArticulo.EditValue ?? DBNull.Value);
                    // Adding 1 restores the stored code. Math.Max turns index -1 (nothing
                    // selected) into code 1.
                    cmd.Parameters.AddWithValue("@modo", Math.Max(1, _cmbModo.SelectedIndex + 1));
                    // The minute spins do not accept decimals, so the int cast drops nothing.
                    cmd.Parameters.AddWithValue("@min", (int)_spnMinimo.Value);
                    cmd.Parameters.AddWithValue("@tol", (int)_spnTolerancia.Value);
                    cmd.Parameters.AddWithValue("@max", (int)_spnMaximo.Value);
                    cmd.Parameters.AddWithValue("@tsal", (int)_spnGraciaSalida.Value);
                    cmd.Parameters.AddWithValue("@tope", _spnTopeDiario.Value);
                    cmd.Parameters.AddWithValue("@ext", _spnExtraviado.Value);
                    cmd.Parameters.AddWithValue("@mext", Math.Max(1, _cmbModoExtraviado.SelectedIndex + 1));
                    cmd.ExecuteNonQuery();
                }

                // Cada renglón de la rejilla de tramos que todavía no se ha tocado sería redundante guardarlo, pero
                // el UPDATE éste es barato.
                foreach (DataRow r in _dtTramos.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;    // el DELETE ya se hizo en el acto
                    using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
UPDATE dbo.EstTarifaTramos
SET DesdeMinuto=@d, MinutosFraccion=@f, ImporteFraccion=@i, Orden=@d
WHERE IdTramo=@id", cn);
                    cmd.Parameters.AddWithValue("@id", r["IdTramo"]);
                    cmd.Parameters.AddWithValue("@d", r["DesdeMinuto"]);
                    cmd.Parameters.AddWithValue("@f", r["MinutosFraccion"]);
                    cmd.Parameters.AddWithValue("@i", r["ImporteFraccion"]);
                    cmd.ExecuteNonQuery();
                }
            }

            // Kept because Cargar refocuses the grid, and SeleccionarPorId needs this id to return
            // to the tariff just saved.
            guardado = _idTarifaActual;
            Cargar();
            SeleccionarPorId(guardado);

            var svc = new EstacionamientoService();
            // The service picks the tariff in effect for the whole store, which is not necessarily
            // the one just edited. The messages below describe that tariff.
            vigente = svc.ObtenerTarifaVigente(Program.IdTienda);
            if (vigente == null)
            {
                Estado("Guardado. AVISO: ninguna tarifa quedó VIGENTE para esta tienda (revise «Activa»).");
                return;
            }

            // An empty string means the tariff passes validation, and any text is the reason it
            // cannot charge.
            problema = Core.Estacionamiento.EstacionamientoTarifaCalculo.ValidarTarifa(vigente.Tarifa);
            if (problema.Length > 0)
            {
                Estado("Guardado, pero la tarifa NO PUEDE COBRAR: " + problema);
                return;
            }
            // Rejects both a missing article and an id of 0 or less.
            if (vigente.IdArticuloServicio is null or <= 0)
            {
                Estado("Guardado, pero FALTA el artículo de servicio: el cobro se asienta como un renglón de venta y sin artículo la salida se negará.");
                return;
            }
            Estado($"Guardado. Tarifa vigente: «{vigente.Nombre}», {vigente.Tarifa.Tramos.Count} tramo(s). Lista para cobrar.");
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTarifasEstacionamiento.Guardar",
                "No se pudo guardar la tarifa.",
                ex, $"IdTarifa={_idTarifaActual}");
        }
    }

    /// <summary>
    /// Looks for the row by id among the view's rows. Setting FocusedRowHandle raises
    /// FocusedRowChanged, which reloads the editor. If no row matches, focus stays where it was.
    /// </summary>
    private void SeleccionarPorId(int idTarifa)
    {
        for (int i = 0; i < _viewTarifas.RowCount; i++)
        {
            var row = _viewTarifas.GetDataRow(i);
            if (row != null && row["IdTarifa"] != DBNull.Value && Convert.ToInt32(row["IdTarifa"]) == idTarifa)
            {
                _viewTarifas.FocusedRowHandle = i;
                return;
            }
        }
    }

    /// <summary>
    /// Corre la tarifa recién capturada en el panel de la derecha por el MISMO cálculo que usa
    /// el cobro real, para que lo que aparezca sea lo que va a cobrar —y no una estimación hecha
    /// a ojo aparte—. No conversa con la base ni toca los datos.
    /// </summary>
    private void Probar()
    {
        // Returns early during loading. CargarSeleccionada calls Probar again in its finally block
        // once the flag is down.
        if (_cargando) return;
        try
        {
            var tramos = new List<Core.Estacionamiento.TramoTarifa>();
            // The rows are read as they are in the grid. A DBNull value makes the Convert calls
            // throw, which the catch below turns into a message in the preview.
            foreach (DataRow r in _dtTramos.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                tramos.Add(new Core.Estacionamiento.TramoTarifa(
                    Convert.ToInt32(r["DesdeMinuto"]),
                    Convert.ToInt32(r["MinutosFraccion"]),
                    Convert.ToDecimal(r["ImporteFraccion"])));
            }
            // Tramos are sorted by start minute before the calculation, whatever their order in
            // the grid.
            tramos.Sort((a, b) => a.DesdeMinuto.CompareTo(b.DesdeMinuto));

            var tarifa = new Core.Estacionamiento.TarifaEstacionamiento(
                tramos,
                (int)_spnMinimo.Value,
                (int)_spnTolerancia.Value,
                (int)_spnMaximo.Value,
                (Core.Estacionamiento.ModoRedondeo)Math.Max(1, _cmbModo.SelectedIndex + 1),
                _spnTopeDiario.Value,
                _spnExtraviado.Value,
                (Core.Estacionamiento.ModoBoletoExtraviado)Math.Max(1, _cmbModoExtraviado.SelectedIndex + 1),
                (int)_spnGraciaSalida.Value);

            // Uses the same check as Guardar, so the preview refuses exactly what could not charge
            // once saved.
            string problema = Core.Estacionamiento.EstacionamientoTarifaCalculo.ValidarTarifa(tarifa);
            if (problema.Length > 0)
            {
                _memoPrueba.Text = "No cobraría: " + problema;
                return;
            }

            // The entry time is fixed, so the result depends only on the number of minutes entered
            // in the test spin.
            var entrada = new DateTime(2026, 1, 1, 8, 0, 0);
            int minutos = (int)_spnPruebaMinutos.Value;
            var cobro = Core.Estacionamiento.EstacionamientoTarifaCalculo.Calcular(entrada, entrada.AddMinutes(minutos), tarifa, false);

            var txt = new StringBuilder();
            txt.AppendLine($"Un coche de {Core.Estacionamiento.EstacionamientoTarifaCalculo.FormatoDuracion(minutos)} pagaría:");
            foreach (var ren in cobro.Renglones)
            {
                // Fixed-width columns line up in the monospaced font: concept 30 characters,
                // quantity 6, " x ", unit price 8, amount 10.
                txt.AppendLine($"  {ren.Concepto,-30}{ren.Cantidad,6:0.###} x {ren.ValorUnitario,8:n2}{ren.Importe,10:n2}");
            }
            // The blank fields of 6 and 11 characters cover the quantity column and " x " plus the
            // unit price (3 + 8), so the total falls under the amounts.
            txt.AppendLine($"  {"TOTAL",-30}{"",-6}{"",-11}{cobro.Importe,10:n2}");
            // Each flag from the calculation adds its own note below the total.
            if (cobro.AplicoMinimo) txt.AppendLine("  (se aplicó el cobro mínimo)");
            if (cobro.AplicoTope) txt.AppendLine("  (se aplicó el tope de tiempo)");
            if (cobro.AplicoTopeDiario) txt.AppendLine("  (se aplicó la tarifa máxima del día)");
            _memoPrueba.Text = txt.ToString();
        }
        catch (Exception ex)
        {
            // Un importe que el control no pudo leer no debe dejar la vista previa quieta con lo
            // de antes.
            string incidente = Diagnostico.ErroresUi.Registrar("FrmTarifasEstacionamiento.Probar", ex, $"IdTarifa={_idTarifaActual}");
            // The incident id from Registrar is shown so the entry in the log can be found.
            _memoPrueba.Text = "No se pudo calcular con lo capturado. Revise que cada tramo tenga su minuto, su fracción y su importe. (Incidente " + incidente + ")";
        }
    }

    /// <summary>
    /// Every message to the owner goes through this single status label.
    /// </summary>
    private void Estado(string texto) => _lblEstado.Text = texto;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout and wires the events for the tariff grid focus, Load and each button.
    /// Controls docked Top in pnlDatos stack in reverse of their Add order, so lblTituloDatos is at
    /// the top and _memoPrueba at the bottom. The test spin gets its initial value before its
    /// handler is attached, so setting it here does not run Probar.
    /// </summary>
    private void InitializeComponent()
    {
        tlpCuerpo = new TableLayoutPanel();
        pnlLista = new Panel();
        _gridTarifas = new DevExpress.XtraGrid.GridControl();
        _viewTarifas = new DevExpress.XtraGrid.Views.Grid.GridView();
        colTarifaNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        colTarifaActiva = new DevExpress.XtraGrid.Columns.GridColumn();
        flpLista = new FlowLayoutPanel();
        btnNueva = new SimpleButton();
        btnEliminar = new SimpleButton();
        lblTituloTarifas = new LabelControl();
        pnlDatos = new Panel();
        _memoPrueba = new MemoEdit();
        flpTramos = new FlowLayoutPanel();
        btnAgregarTramo = new SimpleButton();
        btnQuitarTramo = new SimpleButton();
        flpProbar = new FlowLayoutPanel();
        lblProbar = new LabelControl();
        _spnPruebaMinutos = new SpinEdit();
        btnCalcular = new SimpleButton();
        _gridTramos = new DevExpress.XtraGrid.GridControl();
        _viewTramos = new DevExpress.XtraGrid.Views.Grid.GridView();
        colTramoDesde = new DevExpress.XtraGrid.Columns.GridColumn();
        colTramoFraccion = new DevExpress.XtraGrid.Columns.GridColumn();
        colTramoImporte = new DevExpress.XtraGrid.Columns.GridColumn();
        lblTituloTramos = new LabelControl();
        _cmbModoExtraviado = new ComboBoxEdit();
        lblModoExtraviado = new LabelControl();
        flpImportes = new FlowLayoutPanel();
        flpTopeDiario = new FlowLayoutPanel();
        lblTopeDiario = new LabelControl();
        _spnTopeDiario = new SpinEdit();
        flpExtraviado = new FlowLayoutPanel();
        lblExtraviado = new LabelControl();
        _spnExtraviado = new SpinEdit();
        flpTiempos = new FlowLayoutPanel();
        flpMinimo = new FlowLayoutPanel();
        lblMinimo = new LabelControl();
        _spnMinimo = new SpinEdit();
        flpTolerancia = new FlowLayoutPanel();
        lblTolerancia = new LabelControl();
        _spnTolerancia = new SpinEdit();
        flpMaximo = new FlowLayoutPanel();
        lblMaximo = new LabelControl();
        _spnMaximo = new SpinEdit();
        flpGracia = new FlowLayoutPanel();
        lblGracia = new LabelControl();
        _spnGraciaSalida = new SpinEdit();
        _cmbModo = new ComboBoxEdit();
        lblModo = new LabelControl();
        _cmbArticulo = new LookUpEdit();
        lblArticulo = new LabelControl();
        tlpNombre = new TableLayoutPanel();
        lblNombre = new LabelControl();
        _txtNombre = new TextEdit();
        _chkActiva = new CheckEdit();
        lblTituloDatos = new LabelControl();
        _lblEstado = new LabelControl();
        flpPie = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        tlpCuerpo.SuspendLayout();
        pnlLista.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridTarifas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewTarifas).BeginInit();
        flpLista.SuspendLayout();
        pnlDatos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_memoPrueba.Properties).BeginInit();
        flpTramos.SuspendLayout();
        flpProbar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnPruebaMinutos.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_gridTramos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewTramos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cmbModoExtraviado.Properties).BeginInit();
        flpImportes.SuspendLayout();
        flpTopeDiario.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnTopeDiario.Properties).BeginInit();
        flpExtraviado.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnExtraviado.Properties).BeginInit();
        flpTiempos.SuspendLayout();
        flpMinimo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMinimo.Properties).BeginInit();
        flpTolerancia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnTolerancia.Properties).BeginInit();
        flpMaximo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMaximo.Properties).BeginInit();
        flpGracia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnGraciaSalida.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cmbModo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cmbArticulo.Properties).BeginInit();
        tlpNombre.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkActiva.Properties).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 2;
        tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270F));
        tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpCuerpo.Controls.Add(pnlLista, 0, 0);
        tlpCuerpo.Controls.Add(pnlDatos, 1, 0);
        tlpCuerpo.Dock = DockStyle.Fill;
        tlpCuerpo.Location = new System.Drawing.Point(0, 0);
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new Padding(8, 6, 8, 0);
        tlpCuerpo.RowCount = 1;
        tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpCuerpo.Size = new System.Drawing.Size(980, 560);
        tlpCuerpo.TabIndex = 0;
        //
        // pnlLista
        //
        pnlLista.Controls.Add(_gridTarifas);
        pnlLista.Controls.Add(flpLista);
        pnlLista.Controls.Add(lblTituloTarifas);
        pnlLista.Dock = DockStyle.Fill;
        pnlLista.Margin = new Padding(0);
        pnlLista.Name = "pnlLista";
        pnlLista.Size = new System.Drawing.Size(270, 554);
        pnlLista.TabIndex = 0;
        //
        // _gridTarifas
        //
        _gridTarifas.Dock = DockStyle.Fill;
        _gridTarifas.MainView = _viewTarifas;
        _gridTarifas.Name = "_gridTarifas";
        _gridTarifas.Size = new System.Drawing.Size(270, 470);
        _gridTarifas.TabIndex = 1;
        _gridTarifas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewTarifas });
        //
        // _viewTarifas
        //
        _viewTarifas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colTarifaNombre, colTarifaActiva });
        _viewTarifas.GridControl = _gridTarifas;
        _viewTarifas.Name = "_viewTarifas";
        _viewTarifas.OptionsBehavior.Editable = false;
        _viewTarifas.OptionsView.ShowGroupPanel = false;
        _viewTarifas.FocusedRowChanged += ViewTarifas_FocusedRowChanged;
        //
        // colTarifaNombre
        //
        colTarifaNombre.Caption = "Tarifa";
        colTarifaNombre.FieldName = "Nombre";
        colTarifaNombre.Name = "colTarifaNombre";
        colTarifaNombre.Visible = true;
        colTarifaNombre.VisibleIndex = 0;
        //
        // colTarifaActiva
        //
        colTarifaActiva.Caption = "Activa";
        colTarifaActiva.FieldName = "Activo";
        colTarifaActiva.Name = "colTarifaActiva";
        colTarifaActiva.Visible = true;
        colTarifaActiva.VisibleIndex = 1;
        colTarifaActiva.Width = 60;
        //
        // flpLista
        //
        flpLista.AutoSize = true;
        flpLista.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpLista.Controls.Add(btnNueva);
        flpLista.Controls.Add(btnEliminar);
        flpLista.Dock = DockStyle.Bottom;
        flpLista.Name = "flpLista";
        flpLista.Padding = new Padding(0, 4, 0, 4);
        flpLista.Size = new System.Drawing.Size(270, 46);
        flpLista.TabIndex = 2;
        //
        // btnNueva
        //
        btnNueva.Name = "btnNueva";
        btnNueva.Size = new System.Drawing.Size(125, 32);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "Nueva tarifa";
        btnNueva.Click += BtnNueva_Click;
        //
        // btnEliminar
        //
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new System.Drawing.Size(125, 32);
        btnEliminar.TabIndex = 1;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Click += BtnEliminar_Click;
        //
        // lblTituloTarifas
        //
        lblTituloTarifas.Appearance.FontSizeDelta = 1;
        lblTituloTarifas.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTituloTarifas.Appearance.Options.UseFont = true;
        lblTituloTarifas.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTituloTarifas.Dock = DockStyle.Top;
        lblTituloTarifas.Name = "lblTituloTarifas";
        lblTituloTarifas.Padding = new Padding(0, 4, 0, 6);
        lblTituloTarifas.Size = new System.Drawing.Size(270, 26);
        lblTituloTarifas.TabIndex = 0;
        lblTituloTarifas.Text = "Tarifas";
        //
        // pnlDatos
        //
        pnlDatos.AutoScroll = true;
        pnlDatos.Controls.Add(_memoPrueba);
        pnlDatos.Controls.Add(flpTramos);
        pnlDatos.Controls.Add(_gridTramos);
        pnlDatos.Controls.Add(lblTituloTramos);
        pnlDatos.Controls.Add(_cmbModoExtraviado);
        pnlDatos.Controls.Add(lblModoExtraviado);
        pnlDatos.Controls.Add(flpImportes);
        pnlDatos.Controls.Add(flpTiempos);
        pnlDatos.Controls.Add(_cmbModo);
        pnlDatos.Controls.Add(lblModo);
        pnlDatos.Controls.Add(_cmbArticulo);
        pnlDatos.Controls.Add(lblArticulo);
        pnlDatos.Controls.Add(tlpNombre);
        pnlDatos.Controls.Add(lblTituloDatos);
        pnlDatos.Dock = DockStyle.Fill;
        pnlDatos.Margin = new Padding(0);
        pnlDatos.Name = "pnlDatos";
        pnlDatos.Padding = new Padding(14, 0, 6, 8);
        pnlDatos.Size = new System.Drawing.Size(694, 554);
        pnlDatos.TabIndex = 1;
        //
        // _memoPrueba
        //
        _memoPrueba.Dock = DockStyle.Top;
        _memoPrueba.Name = "_memoPrueba";
        _memoPrueba.Properties.ReadOnly = true;
        _memoPrueba.Size = new System.Drawing.Size(654, 96);
        _memoPrueba.TabIndex = 13;
        _memoPrueba.TabStop = false;
        //
        // flpTramos
        //
        flpTramos.AutoSize = true;
        flpTramos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTramos.Controls.Add(btnAgregarTramo);
        flpTramos.Controls.Add(btnQuitarTramo);
        flpTramos.Controls.Add(flpProbar);
        flpTramos.Controls.Add(btnCalcular);
        flpTramos.Dock = DockStyle.Top;
        flpTramos.Name = "flpTramos";
        flpTramos.Padding = new Padding(0, 2, 0, 4);
        flpTramos.Size = new System.Drawing.Size(654, 60);
        flpTramos.TabIndex = 12;
        //
        // btnAgregarTramo
        //
        btnAgregarTramo.Margin = new Padding(0, 18, 6, 3);
        btnAgregarTramo.Name = "btnAgregarTramo";
        btnAgregarTramo.Size = new System.Drawing.Size(130, 32);
        btnAgregarTramo.TabIndex = 0;
        btnAgregarTramo.Text = "Agregar tramo";
        btnAgregarTramo.Click += BtnAgregarTramo_Click;
        //
        // btnQuitarTramo
        //
        btnQuitarTramo.Margin = new Padding(0, 18, 18, 3);
        btnQuitarTramo.Name = "btnQuitarTramo";
        btnQuitarTramo.Size = new System.Drawing.Size(130, 32);
        btnQuitarTramo.TabIndex = 1;
        btnQuitarTramo.Text = "Quitar tramo";
        btnQuitarTramo.Click += BtnQuitarTramo_Click;
        //
        // flpProbar
        //
        flpProbar.AutoSize = true;
        flpProbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpProbar.Controls.Add(lblProbar);
        flpProbar.Controls.Add(_spnPruebaMinutos);
        flpProbar.FlowDirection = FlowDirection.TopDown;
        flpProbar.Margin = new Padding(0);
        flpProbar.Name = "flpProbar";
        flpProbar.Size = new System.Drawing.Size(102, 52);
        flpProbar.TabIndex = 2;
        flpProbar.WrapContents = false;
        //
        // lblProbar
        //
        lblProbar.Margin = new Padding(3, 3, 3, 2);
        lblProbar.Name = "lblProbar";
        lblProbar.TabIndex = 0;
        lblProbar.Text = "Probar:  minutos";
        //
        // _spnPruebaMinutos
        //
        _spnPruebaMinutos.EditValue = 93m;
        _spnPruebaMinutos.Name = "_spnPruebaMinutos";
        _spnPruebaMinutos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnPruebaMinutos.Properties.IsFloatValue = false;
        _spnPruebaMinutos.Properties.MaxValue = 100000m;
        _spnPruebaMinutos.Size = new System.Drawing.Size(96, 22);
        _spnPruebaMinutos.TabIndex = 1;
        _spnPruebaMinutos.EditValueChanged += SpnPruebaMinutos_EditValueChanged;
        //
        // btnCalcular
        //
        btnCalcular.Margin = new Padding(6, 18, 3, 3);
        btnCalcular.Name = "btnCalcular";
        btnCalcular.Size = new System.Drawing.Size(150, 32);
        btnCalcular.TabIndex = 3;
        btnCalcular.Text = "Calcular";
        btnCalcular.Click += BtnCalcular_Click;
        //
        // _gridTramos
        //
        _gridTramos.Dock = DockStyle.Top;
        _gridTramos.MainView = _viewTramos;
        _gridTramos.Name = "_gridTramos";
        _gridTramos.Size = new System.Drawing.Size(654, 118);
        _gridTramos.TabIndex = 11;
        _gridTramos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewTramos });
        //
        // _viewTramos
        //
        _viewTramos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colTramoDesde, colTramoFraccion, colTramoImporte });
        _viewTramos.GridControl = _gridTramos;
        _viewTramos.Name = "_viewTramos";
        _viewTramos.OptionsView.ShowGroupPanel = false;
        //
        // colTramoDesde
        //
        colTramoDesde.Caption = "Desde el minuto";
        colTramoDesde.FieldName = "DesdeMinuto";
        colTramoDesde.Name = "colTramoDesde";
        colTramoDesde.Visible = true;
        colTramoDesde.VisibleIndex = 0;
        //
        // colTramoFraccion
        //
        colTramoFraccion.Caption = "Fracción (min)";
        colTramoFraccion.FieldName = "MinutosFraccion";
        colTramoFraccion.Name = "colTramoFraccion";
        colTramoFraccion.Visible = true;
        colTramoFraccion.VisibleIndex = 1;
        //
        // colTramoImporte
        //
        colTramoImporte.Caption = "Importe ($)";
        colTramoImporte.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colTramoImporte.FieldName = "ImporteFraccion";
        colTramoImporte.Name = "colTramoImporte";
        colTramoImporte.Visible = true;
        colTramoImporte.VisibleIndex = 2;
        //
        // lblTituloTramos
        //
        lblTituloTramos.Appearance.FontSizeDelta = 1;
        lblTituloTramos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTituloTramos.Appearance.Options.UseFont = true;
        lblTituloTramos.Appearance.Options.UseTextOptions = true;
        lblTituloTramos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblTituloTramos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTituloTramos.Dock = DockStyle.Top;
        lblTituloTramos.Name = "lblTituloTramos";
        lblTituloTramos.Padding = new Padding(0, 16, 0, 4);
        lblTituloTramos.Size = new System.Drawing.Size(654, 36);
        lblTituloTramos.TabIndex = 10;
        lblTituloTramos.Text = "Tramos  —  \"primera hora $30, después $10 cada 15 min\" son DOS renglones";
        //
        // _cmbModoExtraviado
        //
        _cmbModoExtraviado.Dock = DockStyle.Top;
        _cmbModoExtraviado.Name = "_cmbModoExtraviado";
        _cmbModoExtraviado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cmbModoExtraviado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbModoExtraviado.Size = new System.Drawing.Size(654, 22);
        _cmbModoExtraviado.TabIndex = 9;
        //
        // lblModoExtraviado
        //
        lblModoExtraviado.Appearance.Options.UseTextOptions = true;
        lblModoExtraviado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblModoExtraviado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblModoExtraviado.Dock = DockStyle.Top;
        lblModoExtraviado.Name = "lblModoExtraviado";
        lblModoExtraviado.Padding = new Padding(0, 8, 0, 2);
        lblModoExtraviado.Size = new System.Drawing.Size(654, 23);
        lblModoExtraviado.TabIndex = 8;
        lblModoExtraviado.Text = "Cómo se cobra el boleto extraviado";
        //
        // flpImportes
        //
        flpImportes.AutoSize = true;
        flpImportes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpImportes.Controls.Add(flpTopeDiario);
        flpImportes.Controls.Add(flpExtraviado);
        flpImportes.Dock = DockStyle.Top;
        flpImportes.Name = "flpImportes";
        flpImportes.Padding = new Padding(0, 4, 0, 0);
        flpImportes.Size = new System.Drawing.Size(654, 66);
        flpImportes.TabIndex = 7;
        //
        // flpTopeDiario
        //
        flpTopeDiario.AutoSize = true;
        flpTopeDiario.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTopeDiario.Controls.Add(lblTopeDiario);
        flpTopeDiario.Controls.Add(_spnTopeDiario);
        flpTopeDiario.FlowDirection = FlowDirection.TopDown;
        flpTopeDiario.Margin = new Padding(0, 0, 12, 0);
        flpTopeDiario.Name = "flpTopeDiario";
        flpTopeDiario.Size = new System.Drawing.Size(166, 60);
        flpTopeDiario.TabIndex = 0;
        flpTopeDiario.WrapContents = false;
        //
        // lblTopeDiario
        //
        lblTopeDiario.Appearance.Options.UseTextOptions = true;
        lblTopeDiario.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblTopeDiario.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTopeDiario.Margin = new Padding(3, 3, 3, 2);
        lblTopeDiario.Name = "lblTopeDiario";
        lblTopeDiario.Size = new System.Drawing.Size(160, 26);
        lblTopeDiario.TabIndex = 0;
        lblTopeDiario.Text = "Tarifa máxima por día ($)  ·  0 = sin tope";
        //
        // _spnTopeDiario
        //
        _spnTopeDiario.EditValue = 0m;
        _spnTopeDiario.Name = "_spnTopeDiario";
        _spnTopeDiario.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnTopeDiario.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnTopeDiario.Properties.MaxValue = 1000000m;
        _spnTopeDiario.Size = new System.Drawing.Size(150, 22);
        _spnTopeDiario.TabIndex = 1;
        //
        // flpExtraviado
        //
        flpExtraviado.AutoSize = true;
        flpExtraviado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpExtraviado.Controls.Add(lblExtraviado);
        flpExtraviado.Controls.Add(_spnExtraviado);
        flpExtraviado.FlowDirection = FlowDirection.TopDown;
        flpExtraviado.Margin = new Padding(0);
        flpExtraviado.Name = "flpExtraviado";
        flpExtraviado.Size = new System.Drawing.Size(166, 60);
        flpExtraviado.TabIndex = 1;
        flpExtraviado.WrapContents = false;
        //
        // lblExtraviado
        //
        lblExtraviado.Appearance.Options.UseTextOptions = true;
        lblExtraviado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblExtraviado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblExtraviado.Margin = new Padding(3, 3, 3, 2);
        lblExtraviado.Name = "lblExtraviado";
        lblExtraviado.Size = new System.Drawing.Size(160, 13);
        lblExtraviado.TabIndex = 0;
        lblExtraviado.Text = "Boleto extraviado ($)";
        //
        // _spnExtraviado
        //
        _spnExtraviado.EditValue = 0m;
        _spnExtraviado.Name = "_spnExtraviado";
        _spnExtraviado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnExtraviado.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnExtraviado.Properties.MaxValue = 1000000m;
        _spnExtraviado.Size = new System.Drawing.Size(150, 22);
        _spnExtraviado.TabIndex = 1;
        //
        // flpTiempos
        //
        flpTiempos.AutoSize = true;
        flpTiempos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTiempos.Controls.Add(flpMinimo);
        flpTiempos.Controls.Add(flpTolerancia);
        flpTiempos.Controls.Add(flpMaximo);
        flpTiempos.Controls.Add(flpGracia);
        flpTiempos.Dock = DockStyle.Top;
        flpTiempos.Name = "flpTiempos";
        flpTiempos.Padding = new Padding(0, 8, 0, 0);
        flpTiempos.Size = new System.Drawing.Size(654, 70);
        flpTiempos.TabIndex = 6;
        //
        // flpMinimo
        //
        flpMinimo.AutoSize = true;
        flpMinimo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpMinimo.Controls.Add(lblMinimo);
        flpMinimo.Controls.Add(_spnMinimo);
        flpMinimo.FlowDirection = FlowDirection.TopDown;
        flpMinimo.Margin = new Padding(0, 0, 12, 0);
        flpMinimo.Name = "flpMinimo";
        flpMinimo.Size = new System.Drawing.Size(136, 60);
        flpMinimo.TabIndex = 0;
        flpMinimo.WrapContents = false;
        //
        // lblMinimo
        //
        lblMinimo.Appearance.Options.UseTextOptions = true;
        lblMinimo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblMinimo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblMinimo.Margin = new Padding(3, 3, 3, 2);
        lblMinimo.Name = "lblMinimo";
        lblMinimo.Size = new System.Drawing.Size(130, 13);
        lblMinimo.TabIndex = 0;
        lblMinimo.Text = "Cobro mínimo (min)";
        //
        // _spnMinimo
        //
        _spnMinimo.EditValue = 0m;
        _spnMinimo.Name = "_spnMinimo";
        _spnMinimo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnMinimo.Properties.IsFloatValue = false;
        _spnMinimo.Properties.MaxValue = 100000m;
        _spnMinimo.Size = new System.Drawing.Size(120, 22);
        _spnMinimo.TabIndex = 1;
        //
        // flpTolerancia
        //
        flpTolerancia.AutoSize = true;
        flpTolerancia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTolerancia.Controls.Add(lblTolerancia);
        flpTolerancia.Controls.Add(_spnTolerancia);
        flpTolerancia.FlowDirection = FlowDirection.TopDown;
        flpTolerancia.Margin = new Padding(0, 0, 12, 0);
        flpTolerancia.Name = "flpTolerancia";
        flpTolerancia.Size = new System.Drawing.Size(136, 60);
        flpTolerancia.TabIndex = 1;
        flpTolerancia.WrapContents = false;
        //
        // lblTolerancia
        //
        lblTolerancia.Appearance.Options.UseTextOptions = true;
        lblTolerancia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblTolerancia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTolerancia.Margin = new Padding(3, 3, 3, 2);
        lblTolerancia.Name = "lblTolerancia";
        lblTolerancia.Size = new System.Drawing.Size(130, 26);
        lblTolerancia.TabIndex = 0;
        lblTolerancia.Text = "Tolerancia del excedente (min)";
        //
        // _spnTolerancia
        //
        _spnTolerancia.EditValue = 0m;
        _spnTolerancia.Name = "_spnTolerancia";
        _spnTolerancia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnTolerancia.Properties.IsFloatValue = false;
        _spnTolerancia.Properties.MaxValue = 100000m;
        _spnTolerancia.Size = new System.Drawing.Size(120, 22);
        _spnTolerancia.TabIndex = 1;
        //
        // flpMaximo
        //
        flpMaximo.AutoSize = true;
        flpMaximo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpMaximo.Controls.Add(lblMaximo);
        flpMaximo.Controls.Add(_spnMaximo);
        flpMaximo.FlowDirection = FlowDirection.TopDown;
        flpMaximo.Margin = new Padding(0, 0, 12, 0);
        flpMaximo.Name = "flpMaximo";
        flpMaximo.Size = new System.Drawing.Size(136, 60);
        flpMaximo.TabIndex = 2;
        flpMaximo.WrapContents = false;
        //
        // lblMaximo
        //
        lblMaximo.Appearance.Options.UseTextOptions = true;
        lblMaximo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblMaximo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblMaximo.Margin = new Padding(3, 3, 3, 2);
        lblMaximo.Name = "lblMaximo";
        lblMaximo.Size = new System.Drawing.Size(130, 13);
        lblMaximo.TabIndex = 0;
        lblMaximo.Text = "Tope de tiempo (min)";
        //
        // _spnMaximo
        //
        _spnMaximo.EditValue = 0m;
        _spnMaximo.Name = "_spnMaximo";
        _spnMaximo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnMaximo.Properties.IsFloatValue = false;
        _spnMaximo.Properties.MaxValue = 100000m;
        _spnMaximo.Size = new System.Drawing.Size(120, 22);
        _spnMaximo.TabIndex = 1;
        //
        // flpGracia
        //
        flpGracia.AutoSize = true;
        flpGracia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpGracia.Controls.Add(lblGracia);
        flpGracia.Controls.Add(_spnGraciaSalida);
        flpGracia.FlowDirection = FlowDirection.TopDown;
        flpGracia.Margin = new Padding(0);
        flpGracia.Name = "flpGracia";
        flpGracia.Size = new System.Drawing.Size(136, 60);
        flpGracia.TabIndex = 3;
        flpGracia.WrapContents = false;
        //
        // lblGracia
        //
        lblGracia.Appearance.Options.UseTextOptions = true;
        lblGracia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblGracia.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblGracia.Margin = new Padding(3, 3, 3, 2);
        lblGracia.Name = "lblGracia";
        lblGracia.Size = new System.Drawing.Size(130, 13);
        lblGracia.TabIndex = 0;
        lblGracia.Text = "Gracia para salir (min)";
        //
        // _spnGraciaSalida
        //
        _spnGraciaSalida.EditValue = 0m;
        _spnGraciaSalida.Name = "_spnGraciaSalida";
        _spnGraciaSalida.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnGraciaSalida.Properties.IsFloatValue = false;
        _spnGraciaSalida.Properties.MaxValue = 100000m;
        _spnGraciaSalida.Size = new System.Drawing.Size(130, 22);
        _spnGraciaSalida.TabIndex = 1;
        //
        // _cmbModo
        //
        _cmbModo.Dock = DockStyle.Top;
        _cmbModo.Name = "_cmbModo";
        _cmbModo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cmbModo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbModo.Size = new System.Drawing.Size(654, 22);
        _cmbModo.TabIndex = 5;
        //
        // lblModo
        //
        lblModo.Appearance.Options.UseTextOptions = true;
        lblModo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblModo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblModo.Dock = DockStyle.Top;
        lblModo.Name = "lblModo";
        lblModo.Padding = new Padding(0, 8, 0, 2);
        lblModo.Size = new System.Drawing.Size(654, 23);
        lblModo.TabIndex = 4;
        lblModo.Text = "Cómo se redondea el tiempo";
        //
        // _cmbArticulo
        //
        _cmbArticulo.Dock = DockStyle.Top;
        _cmbArticulo.Name = "_cmbArticulo";
        _cmbArticulo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cmbArticulo.Properties.NullText = "(sin artículo — no podrá cobrar)";
        _cmbArticulo.Size = new System.Drawing.Size(654, 22);
        _cmbArticulo.TabIndex = 3;
        //
        // lblArticulo
        //
        lblArticulo.Appearance.Options.UseTextOptions = true;
        lblArticulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblArticulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblArticulo.Dock = DockStyle.Top;
        lblArticulo.Name = "lblArticulo";
        lblArticulo.Padding = new Padding(0, 8, 0, 2);
        lblArticulo.Size = new System.Drawing.Size(654, 23);
        lblArticulo.TabIndex = 2;
        lblArticulo.Text = "Artículo con el que se asienta el cobro  ·  obligatorio para poder cobrar";
        //
        // tlpNombre
        //
        tlpNombre.AutoSize = true;
        tlpNombre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpNombre.ColumnCount = 2;
        tlpNombre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpNombre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpNombre.Controls.Add(lblNombre, 0, 0);
        tlpNombre.Controls.Add(_txtNombre, 0, 1);
        tlpNombre.Controls.Add(_chkActiva, 1, 1);
        tlpNombre.Dock = DockStyle.Top;
        tlpNombre.Name = "tlpNombre";
        tlpNombre.RowCount = 2;
        tlpNombre.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpNombre.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpNombre.Size = new System.Drawing.Size(654, 48);
        tlpNombre.TabIndex = 1;
        //
        // lblNombre
        //
        lblNombre.Margin = new Padding(0, 3, 3, 2);
        lblNombre.Name = "lblNombre";
        lblNombre.TabIndex = 0;
        lblNombre.Text = "Nombre";
        //
        // _txtNombre
        //
        _txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtNombre.Margin = new Padding(0, 3, 3, 3);
        _txtNombre.Name = "_txtNombre";
        _txtNombre.Size = new System.Drawing.Size(560, 22);
        _txtNombre.TabIndex = 1;
        //
        // _chkActiva
        //
        _chkActiva.Anchor = AnchorStyles.Left;
        _chkActiva.Margin = new Padding(12, 3, 3, 3);
        _chkActiva.Name = "_chkActiva";
        _chkActiva.Properties.Caption = "Activa";
        _chkActiva.Size = new System.Drawing.Size(80, 22);
        _chkActiva.TabIndex = 2;
        //
        // lblTituloDatos
        //
        lblTituloDatos.Appearance.FontSizeDelta = 1;
        lblTituloDatos.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTituloDatos.Appearance.Options.UseFont = true;
        lblTituloDatos.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTituloDatos.Dock = DockStyle.Top;
        lblTituloDatos.Name = "lblTituloDatos";
        lblTituloDatos.Padding = new Padding(0, 4, 0, 6);
        lblTituloDatos.Size = new System.Drawing.Size(654, 26);
        lblTituloDatos.TabIndex = 0;
        lblTituloDatos.Text = "Datos de la tarifa";
        //
        // _lblEstado
        //
        _lblEstado.Appearance.Options.UseTextOptions = true;
        _lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblEstado.Dock = DockStyle.Bottom;
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new Padding(12, 6, 12, 4);
        _lblEstado.Size = new System.Drawing.Size(980, 23);
        _lblEstado.TabIndex = 1;
        _lblEstado.Text = "Elija una tarifa de la lista para editarla, o presione «Nueva tarifa».";
        //
        // flpPie
        //
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnGuardar);
        flpPie.Dock = DockStyle.Bottom;
        flpPie.FlowDirection = FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new Padding(8, 2, 8, 6);
        flpPie.Size = new System.Drawing.Size(980, 46);
        flpPie.TabIndex = 2;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(108, 32);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(120, 32);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += BtnGuardar_Click;
        //
        // FrmTarifasEstacionamiento
        //
        ClientSize = new System.Drawing.Size(980, 640);
        Controls.Add(tlpCuerpo);
        Controls.Add(_lblEstado);
        Controls.Add(flpPie);
        MinimizeBox = false;
        Name = "FrmTarifasEstacionamiento";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Tarifas";
        Load += FrmTarifasEstacionamiento_Load;
        ((System.ComponentModel.ISupportInitialize)_gridTarifas).EndInit();
        ((System.ComponentModel.ISupportInitialize)_viewTarifas).EndInit();
        ((System.ComponentModel.ISupportInitialize)_memoPrueba.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnPruebaMinutos.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridTramos).EndInit();
        ((System.ComponentModel.ISupportInitialize)_viewTramos).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cmbModoExtraviado.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnTopeDiario.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnExtraviado.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnMinimo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnTolerancia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnMaximo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnGraciaSalida.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cmbModo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cmbArticulo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkActiva.Properties).EndInit();
        flpProbar.ResumeLayout(false);
        flpProbar.PerformLayout();
        flpTramos.ResumeLayout(false);
        flpTramos.PerformLayout();
        flpTopeDiario.ResumeLayout(false);
        flpTopeDiario.PerformLayout();
        flpExtraviado.ResumeLayout(false);
        flpExtraviado.PerformLayout();
        flpImportes.ResumeLayout(false);
        flpImportes.PerformLayout();
        flpMinimo.ResumeLayout(false);
        flpMinimo.PerformLayout();
        flpTolerancia.ResumeLayout(false);
        flpTolerancia.PerformLayout();
        flpMaximo.ResumeLayout(false);
        flpMaximo.PerformLayout();
        flpGracia.ResumeLayout(false);
        flpGracia.PerformLayout();
        flpTiempos.ResumeLayout(false);
        flpTiempos.PerformLayout();
        tlpNombre.ResumeLayout(false);
        tlpNombre.PerformLayout();
        pnlDatos.ResumeLayout(false);
        pnlDatos.PerformLayout();
        flpLista.ResumeLayout(false);
        flpLista.PerformLayout();
        pnlLista.ResumeLayout(false);
        pnlLista.PerformLayout();
        tlpCuerpo.ResumeLayout(false);
        tlpCuerpo.PerformLayout();
        flpPie.ResumeLayout(false);
        flpPie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

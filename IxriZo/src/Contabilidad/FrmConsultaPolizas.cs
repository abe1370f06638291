/*
 * Shows the accounting vouchers (pólizas) of a chosen date range in an upper grid, with the
 * entries of the focused voucher in a lower grid and buttons to cancel or print. Clicking
 * Consultar in the filter bar runs Cargar, which checks permission and dates, builds the filter,
 * and hands the command to ConsultarAsync. ConsultarAsync reads on a worker thread through Leer
 * and AgregarFoliosFiscales, then goes back to the screen thread to call Pintar or Fallo. Every
 * change of focus goes through CargarPartidas, which loads the entries and enables the buttons.
 * The _consultando flag, set only by Ocupado, keeps the query from running twice and keeps the
 * buttons off while it runs.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Contabilidad;

/// <summary>
/// Consultar pólizas: el libro del periodo con su partida doble debajo y la anulación, en su
/// sitio (se ve cuál póliza se anula y se pregunta antes de anularla).
/// </summary>
public sealed class FrmConsultaPolizas : XtraForm
{
    /// <summary>
    /// Status text shown when the form opens and again after Limpiar, telling the user how to
    /// start.
    /// </summary>
    private const string TextoInstruccion = "Elija el periodo y presione Consultar.";

    // Título del panel de partidas mientras no hay póliza elegida; al elegir una,
    // "Partidas de la póliza #N".
    private const string TituloPartidas = "Partidas de la póliza seleccionada";

    // Cuántos UUID se muestran por renglón antes de resumir el resto.
    private const int UuidsPorRenglon = 5;

    /// <summary>
    /// Default tooltip of the cancel button; CargarPartidas swaps it for the reason whenever the
    /// focused voucher cannot be cancelled.
    /// </summary>
    private const string TextoAnular =
        "Emite el CONTRA-ASIENTO de la póliza: los mismos importes del lado contrario. La original " +
        "no se borra ni se edita: queda marcada como anulada y sigue en su mes, y el contra-asiento " +
        "la neutraliza en el mes abierto.";

    /// <summary>
    /// Filter bar that FiltroMovimientosBar.Montar creates and attaches in ConfigurarUi; it
    /// supplies the dates, the Consultar and Limpiar buttons and the SQL filter.
    /// </summary>
    private FiltroMovimientosBar _filtros = null!;

    // La consulta no se reentra y guarda su tarea, para que el formulario sepa si está en curso.
    private bool _consultando;
    /// <summary>
    /// Holds the running query task, or null when none is pending; ConsultarAsync clears it in its
    /// finally block.
    /// </summary>
    internal Task? ConsultaEnCurso { get; private set; }

    private System.ComponentModel.IContainer? components = null;
    private SplitContainerControl _split = null!;
    private GroupControl _grpPolizas = null!;
    private GridControl _grid = null!;
    private GridView _vista = null!;
    private GroupControl _grpPartidas = null!;
    private GridControl _gridDet = null!;
    private GridView _vistaDet = null!;
    private PanelControl _pie = null!;
    private LabelControl _estado = null!;
    private SimpleButton _btnAnular = null!;
    private SimpleButton _btnImprimir = null!;
    private SimpleButton _btnImprimirPeriodo = null!;

    public FrmConsultaPolizas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The bar must be mounted before subscribing, because Cargar and Filtros_Limpiado are
        // hooked to its events.
        _filtros = FiltroMovimientosBar.Montar(this);
        _filtros.MostrarFiltros(false, false, false, false, false);
        _filtros.Consultar += Cargar;
        _filtros.Limpiado += Filtros_Limpiado;

        _btnAnular.ToolTip = TextoAnular;

        GridViewHelper.AplicarTodasMejoras(_vista);
        GridViewHelper.AplicarTodasMejoras(_vistaDet);
    }

    /// <summary>Si la sucursal es franquicia, el formulario se cierra sin abrir el módulo.</summary>
    private void FrmConsultaPolizas_Load(object? sender, EventArgs e)
    {
        if (ContabilidadAcceso.CerrarSiFranquicia(this))
        {
            // Returning early keeps the saved layout from being attached to a form that is already
            // closing.
            return;
        }
        // Lo que su usuario haya fijado de columnas y orden en estos libros.
        ConsultaVistasLayoutHelper.Attach(this);
    }

    private void Vista_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        CargarPartidas();
    }

    private void BtnAnular_Click(object? sender, EventArgs e)
    {
        Anular();
    }

    /// <summary>
    /// Imprime la póliza de la fila seleccionada. Si no se ha elegido ninguna, no hace nada.
    /// </summary>
    private void BtnImprimir_Click(object? sender, EventArgs e)
    {
        // Reads the id from the focused row; with no data or no focus the value comes back null
        // and nothing is printed.
        var valor = _vista.GetFocusedRowCellValue("IdPoliza");
        if (valor is null || valor == DBNull.Value)
        {
            return;
        }
        int idPoliza = Convert.ToInt32(valor);
        PolizaImpresionUi.Imprimir(this, new[] { idPoliza }, $"Imprimir la póliza #{idPoliza}");
    }

    /// <summary>Imprime de una vez todas las pólizas que están en la tabla del periodo.</summary>
    private void BtnImprimirPeriodo_Click(object? sender, EventArgs e)
    {
        var ids = new List<int>();
        // Walks row handles 0 to DataRowCount-1, so the ids follow the rows the view currently
        // holds, in its current order; rows without an id are skipped.
        for (int fila = 0; fila < _vista.DataRowCount; fila++)
        {
            var valor = _vista.GetRowCellValue(fila, "IdPoliza");
            if (valor is not null && valor != DBNull.Value)
            {
                ids.Add(Convert.ToInt32(valor));
            }
        }
        PolizaImpresionUi.Imprimir(this, ids, "Imprimir las pólizas del periodo");
    }

    /// <summary>
    /// Limpiar vacía el libro y las partidas y vuelve a la instrucción inicial; no vuelve a
    /// consultar sola.
    /// </summary>
    private void Filtros_Limpiado()
    {
        // Clearing the data source leaves no focused row, so the CargarPartidas call that follows
        // empties the entries grid and turns the voucher buttons off.
        _grid.DataSource = null;
        CargarPartidas();
        Estado(TextoInstruccion);
    }

    /// <summary>
    /// Trae las pólizas del periodo en segundo plano, con los botones apagados mientras corre.
    /// Sin fechas, o con «Hasta» antes de «Desde», dice qué falta y no consulta.
    /// </summary>
    private void Cargar()
    {
        // The flag is set by Ocupado(true) below and cleared only when ConsultarAsync finishes, so
        // a repeat click in between returns here.
        if (_consultando)
        {
            // Un segundo clic o un Enter de sobra mientras corre la consulta no la repite.
            return;
        }
        // Para consultar basta el permiso de ver pólizas.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_VER_POLIZAS", "Consultar pólizas"))
        {
            return;
        }

        // Both pattern matches must succeed; an empty editor holds null or a non-date value, and
        // the user is told before anything is queried.
        if (_filtros.Desde.EditValue is not DateTime desde || _filtros.Hasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the date parts are compared, so the same day with different times counts as a valid
        // one-day range.
        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y " +
                "vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DateTime inicio = desde.Date;
        DateTime fin = hasta.Date;

        // The command is created here so ConstruirWhere can add its parameters to it; from this
        // point it belongs to this method until ConsultarAsync takes it over and disposes it.
        var cmd = new SqlCommand();
        string where;
        try
        {
            where = _filtros.ConstruirWhere(
                cmd, "p.Fecha", "p.IdTienda", null, null, null, null, null);
        }
        catch (Exception plazo)
        {
            // If building the filter throws, the query never starts, so the command is disposed
            // here and the error is shown with the requested range.
            cmd.Dispose();
            Fallo(plazo, inicio, fin);
            return;
        }

        // Ocupado must run before the task starts, so that _consultando is already true while the
        // read is in progress.
        Ocupado(true);
        Estado("Consultando…");

        // La lectura corre fuera del hilo de la pantalla.
        Task carga = ConsultarAsync(cmd, where, inicio, fin);
        // If the task already finished synchronously, its finally block has already set
        // ConsultaEnCurso to null, and storing the completed task would undo that; this check
        // keeps it null.
        ConsultaEnCurso = carga.IsCompleted ? null : carga;
    }

    /// <summary>
    /// Called from the screen thread, so each await resumes there through the WinForms
    /// synchronization context and may touch controls.
    /// </summary>
    private async Task ConsultarAsync(SqlCommand cmd, string where, DateTime desde, DateTime hasta)
    {
        try
        {
            // Leer opens its own connection inside Task.Run, so the screen stays responsive while
            // SQL Server answers.
            DataTable dt = await Task.Run(() => Leer(cmd, where));
            // The form may have been closed during the read; touching its disposed controls would
            // throw, so the result is dropped.
            if (IsDisposed)
            {
                return;
            }
            // Ocupado(false) comes before Pintar so that CargarPartidas, which Pintar calls at the
            // end, sees _consultando false and can enable the buttons.
            Ocupado(false);
            Pintar(dt);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }
            Ocupado(false);
            Fallo(ex, desde, hasta);
        }
        finally
        {
            // The command is always disposed here, on every path, including a closed form and a
            // failure.
            cmd.Dispose();
            if (IsDisposed)
            {
                // On a disposed form only the flag is reset; Ocupado would touch disposed
                // controls.
                _consultando = false;
            }
            else
            {
                // Repeats the release already done in the try or catch, so the buttons come back
                // even if Pintar or Fallo threw on their way.
                Ocupado(false);
            }
            ConsultaEnCurso = null;
        }
    }

    /// <summary>
    /// El libro del periodo, con su estado de anulación y, donde exista, la razón social.
    /// </summary>
    private static DataTable Leer(SqlCommand cmd, string where)
    {
        var dt = new DataTable();
        // The connection is disposed when Leer returns, so the command that received it cannot be
        // reused against it afterwards.
        using var cnn = SqlConnectionFactory.OpenNew("Leer");
        cmd.Connection = cnn;
        bool anulacion;
        using (var existeMotivo = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Polizas','MotivoCancelacion') IS NULL THEN 0 ELSE 1 END", cnn))
        {
            // COL_LENGTH returns NULL when the column does not exist, so the query yields 0 and
            // the cancellation columns and join are left out.
            anulacion = Convert.ToInt32(existeMotivo.ExecuteScalar() ?? 0) == 1;
        }
        // SQL condition, with the alias p, that marks a voucher as cancelled; it is reused for the
        // Estatus text and for each cancellation column.
        string anuladaComo = IxriZo.Core.Contabilidad.PolizaLibroSql.ConContraAsiento("p");
        // El motivo de la anulación solo existe en bases que ya tienen la columna; sin ella,
        // la consulta sigue andando sin esas columnas.
        string columnasAnulacion = anulacion
            ? $@",
       CASE WHEN {anuladaComo} THEN p.MotivoCancelacion END AS MotivoAnulacion,
       CASE WHEN {anuladaComo} THEN p.FechaCancelacion END  AS FechaAnulacion,
       CASE WHEN {anuladaComo} THEN uc.Nombre END           AS AnuladaPor"
            : "";
        string joinAnulacion = anulacion
            ? "LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = p.IdUsuarioCancela"
            : "";
        // Con más de una razón social se dice a cuál pertenece cada póliza; con una sola, o
        // sin el esquema, no se agrega la columna.
        bool razones;
        using (var existeRazon = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NOT NULL
             AND OBJECT_ID(N'dbo.RazonesSociales','U') IS NOT NULL THEN 1 ELSE 0 END", cnn))
        {
            // Both the column on Polizas and the RazonesSociales table must exist; otherwise there
            // is no column or join to add.
            razones = Convert.ToInt32(existeRazon.ExecuteScalar() ?? 0) == 1;
        }
        if (razones)
        {
            using var cuenta = new SqlCommand("SELECT COUNT(*) FROM dbo.RazonesSociales", cnn);
            // A second query counts the legal entities: with 1 there is nothing to tell apart and
            // the column is dropped, while with 2 or more it is added.
            razones = Convert.ToInt32(cuenta.ExecuteScalar() ?? 0) > 1;
        }
        string columnaRazon = razones
            ? ",\n       rs.Nombre + CASE WHEN rs.Rfc IS NULL THEN N'' ELSE N' · ' + rs.Rfc END AS RazonSocial"
            : "";
        string joinRazon = razones
            ? "LEFT JOIN dbo.RazonesSociales rs ON rs.IdRazonSocial = p.IdRazonSocial"
            : "";
        // ContraAsiento holds the id of the voucher whose Origen is 'Anulacion' and whose
        // IdDocumento points back to this row, and AnulaA gives the reverse link on the reversing
        // entry itself. The condition 1=1 lets the filter text from ConstruirWhere be appended as
        // is, and the sort puts the newest date and highest id first.
        cmd.CommandText = $@"
SELECT p.IdPoliza, p.Fecha, ISNULL(p.Folio,'') AS Folio, ISNULL(p.Modulo,'') AS Modulo,
       ISNULL(p.Origen,'') AS Origen, ISNULL(p.Concepto,'') AS Concepto,
       p.TotalCargos AS Cargos, p.TotalAbonos AS Abonos,
       CASE WHEN {anuladaComo} THEN N'Anulada'
            ELSE ISNULL(p.Estatus, N'Registrada') END AS Estatus,
       (SELECT TOP 1 pa.IdPoliza FROM dbo.Polizas pa
         WHERE pa.Origen = N'Anulacion' AND pa.IdDocumento = p.IdPoliza) AS ContraAsiento,
       CASE WHEN p.Origen = N'Anulacion' THEN p.IdDocumento END AS AnulaA{columnasAnulacion}{columnaRazon}
  FROM dbo.Polizas p
  {joinAnulacion}
  {joinRazon}
 WHERE 1=1 {where}
 ORDER BY p.Fecha DESC, p.IdPoliza DESC";
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        // The fiscal folio column is filled from a separate reading that shares the same open
        // connection.
        AgregarFoliosFiscales(cnn, dt);
        return dt;
    }

    private static void AgregarFoliosFiscales(SqlConnection cnn, DataTable dt)
    {
        // The column is added even when there are no rows, so Pintar always finds it to set its
        // caption.
        dt.Columns.Add("FoliosFiscales", typeof(string));
        if (dt.Rows.Count == 0)
        {
            return;
        }

        // La misma lectura que la contabilidad electrónica, acotada a las fechas de las pólizas
        // leídas y en una sola pasada: los UUID de los CFDI de cada póliza.
        DateTime desde = DateTime.MaxValue;
        DateTime hasta = DateTime.MinValue;
        foreach (DataRow linea in dt.Rows)
        {
            object fechaLinea = linea["Fecha"];
            if (fechaLinea is DateTime f)
            {
                if (f < desde) desde = f;
                if (f > hasta) hasta = f;
            }
        }
        // No row had a DateTime in Fecha, so the bounds never moved and there is no range to read.
        if (desde > hasta)
        {
            return;
        }

        try
        {
            // The result is looked up by IdPoliza, giving the list of documents of each voucher.
            var folios = ContabilidadElectronicaService.LeerComprobantes(
                cnn, desde.Date, hasta.Date, null, true);
            foreach (DataRow linea in dt.Rows)
            {
                if (!folios.TryGetValue(Convert.ToInt32(linea["IdPoliza"]), out var compro))
                {
                    continue;
                }
                // Blank UUIDs are dropped, and duplicates are removed without regard to letter
                // case.
                var uuids = compro.Select(c => c.Uuid)
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (uuids.Count > 0)
                {
                    // Hasta cinco UUID por renglón, con «(y N más)» cuando son más.
                    linea["FoliosFiscales"] = string.Join(", ", uuids.Take(UuidsPorRenglon))
                        + (uuids.Count > UuidsPorRenglon ? $" (y {uuids.Count - UuidsPorRenglon} más)" : "");
                }
            }
        }
        catch (Exception ex)
        {
            // El libro sigue viéndose; el folio del error queda en la tabla y Pintar le agrega
            // el aviso a la leyenda.
            dt.ExtendedProperties["FallaFolios"] = ErroresUi.Registrar(
                "FrmConsultaPolizas.FoliosFiscales", ex);
        }
    }

    private void Pintar(DataTable dt)
    {
        _grid.DataSource = dt;
        // Encabezado propio para la columna de folios fiscales.
        GridColumn? columnaFoliosFiscales = _vista.Columns["FoliosFiscales"];
        if (columnaFoliosFiscales is not null)
        {
            columnaFoliosFiscales.Caption = "Folios fiscales (UUID)";
        }
        // Columns are fitted and formatted first, and the user's saved view is applied last so it
        // overrides those widths.
        _vista.BestFitColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(_vista);
        // Lo último: la vista guardada del usuario, después de que la vista haya ajustado columnas.
        ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, _vista);

        if (dt.Rows.Count == 0)
        {
            Estado("No hay pólizas en el periodo elegido.");
        }
        else
        {
            decimal cargos = 0m;
            foreach (DataRow linea in dt.Rows)
            {
                // Adds up only the debit column; for rows with 1000 and 234.5, the text shows
                // $1,234.50, using the culture's separators.
                cargos += Convert.ToDecimal(linea["Cargos"]);
            }
            string marcoFolios = dt.ExtendedProperties["FallaFolios"] as string is string folioAviso
                ? " No se pudieron leer los folios fiscales (UUID) de sus documentos (folio "
                  + folioAviso + "): la columna vacía no quiere decir «sin CFDI»."
                : "";
            // The neutral tone is used only when the fiscal folio reading failed; otherwise the
            // default appearance is restored.
            Estado($"{dt.Rows.Count} póliza(s) · total cargado {cargos.ToString("$#,##0.00")}. " +
                "Seleccione una para ver sus partidas." + marcoFolios,
                dt.ExtendedProperties.ContainsKey("FallaFolios") ? ColorSemantico.Neutro : null);
        }
        // Called explicitly so the entries grid and the buttons match the new table even if no
        // focus change event fires.
        CargarPartidas();
    }

    /// <summary>
    /// Vacía el libro, muestra el error con su folio y deja la leyenda para volver a consultar.
    /// </summary>
    private void Fallo(Exception ex, DateTime desde, DateTime hasta)
    {
        // Clears both grids first, so the failed query leaves no data from a previous range on
        // screen.
        _grid.DataSource = null;
        CargarPartidas();
        string folio = ErroresUi.Mostrar(this, "FrmConsultaPolizas.Cargar",
            "No se pudieron consultar las pólizas del periodo.", ex,
            $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
        // The reference returned by ErroresUi.Mostrar goes into the status text, so the user can
        // quote it after closing the message.
        Estado("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.",
            ColorSemantico.Neutro);
    }

    /// <summary>
    /// Despliega las partidas de la póliza enfocada en el grid inferior y decide si se puede
    /// anular o imprimir. Si las partidas no se pueden leer, el título lo dice con el folio
    /// del error.
    /// </summary>
    private void CargarPartidas()
    {
        var valor = _vista.GetFocusedRowCellValue("IdPoliza");
        if (valor is null || valor == DBNull.Value)
        {
            // Sin póliza enfocada: título genérico, y Anular e Imprimir apagados.
            _gridDet.DataSource = null;
            _grpPartidas.Text = TituloPartidas;
            _btnAnular.Enabled = false;
            _btnImprimir.Enabled = false;
            // Printing the whole period only needs rows in the grid, not a focused voucher.
            _btnImprimirPeriodo.Enabled = !_consultando && _vista.DataRowCount > 0;
            _btnAnular.ToolTip = TextoAnular;
            return;
        }

        int idPoliza = Convert.ToInt32(valor);
        try
        {
            // The entries are read synchronously on the screen thread each time the focused row
            // changes.
            DataTable partidas = PolizaLibro.ObtenerPartidas(idPoliza);
            _gridDet.DataSource = partidas;
            _vistaDet.BestFitColumns();
            GridViewHelper.AplicarFormatoPorNaturaleza(_vistaDet);
            _grpPartidas.Text = partidas.Rows.Count > 0
                ? $"Partidas de la póliza #{idPoliza}"
                : $"Partidas de la póliza #{idPoliza}: no se recibió ninguna";
        }
        catch (Exception ex)
        {
            // A failed read of the entries is only logged, with no message box, so moving through
            // the grid is not interrupted at every row.
            _gridDet.DataSource = null;
            string falloFolio = ErroresUi.Registrar("FrmConsultaPolizas.Partidas",
                ex, $"IdPoliza {idPoliza}");
            _grpPartidas.Text = $"Partidas de la póliza #{idPoliza}: no se pudieron leer (folio {falloFolio})";
        }

        // No se anula la póliza ya anulada, un contra-asiento, la de cierre ni la que no
        // cuenta en los libros; el tooltip dice por qué.
        string estatus = (_vista.GetFocusedRowCellValue("Estatus")?.ToString() ?? "").Trim();
        string origen = (_vista.GetFocusedRowCellValue("Origen")?.ToString() ?? "").Trim();
        string modulo = (_vista.GetFocusedRowCellValue("Modulo")?.ToString() ?? "").Trim();
        bool yaAnulada = PolizaAnulacionPlan.EstaAnulada(estatus, false);
        bool esContraAsiento = origen.Equals("Anulacion",
            StringComparison.OrdinalIgnoreCase);
        bool esCierre = modulo.Equals("Cierre",
            StringComparison.OrdinalIgnoreCase);
        // Cancelled vouchers are kept out of this case, so a cancelled voucher gets the "already
        // cancelled" tooltip and not this one.
        bool sinContabilizar = !yaAnulada && !PolizaAnulacionPlan.CuentaEnReportes(estatus);
        // All five conditions must allow it; for example, a row with Modulo 'Cierre' keeps the
        // button off even when its status counts in the books.
        _btnAnular.Enabled = !_consultando && !yaAnulada && !esContraAsiento && !esCierre && !sinContabilizar;
        // Printing is allowed even when the entries could not be read, as long as no query is
        // running.
        _btnImprimir.Enabled = !_consultando;
        _btnImprimirPeriodo.Enabled = !_consultando && _vista.DataRowCount > 0;
        // The checks run in order, so the first case that applies sets the tooltip: not posted
        // (draft or otherwise), then already cancelled, then reversing entry, then year-end
        // closing.
        _btnAnular.ToolTip = sinContabilizar
            ? (PolizaBorradorPlan.EsBorrador(estatus)
                ? "Es un documento preliminar: todavía no está en los libros. Si está mal, se descarta en Contabilidad → Documentos preliminares."
                : "Esta póliza no cuenta en los libros: no hay nada que anular.")
            : yaAnulada
            ? "Esta póliza YA está anulada: su contra-asiento ya está en el libro."
            : esContraAsiento
            ? "Esta póliza ES un contra-asiento y no se puede anular: repondría el importe de la original, que sigue en el libro, y quedaría dos veces."
            : esCierre
            ? "La póliza de cierre de ejercicio no se anula: lo que cambie después del cierre se cierra con una complementaria (Contabilidad → Cierre de ejercicio → Aplicar cierre)."
            : TextoAnular;
    }

    private void Anular()
    {
        // The focused row is read again on click, because the grid may have changed since the
        // button was enabled.
        var valor = _vista.GetFocusedRowCellValue("IdPoliza");
        if (valor is null || valor == DBNull.Value)
        {
            XtraMessageBox.Show(this,
                "Elija primero la póliza que desea anular.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int idPoliza = Convert.ToInt32(valor);

        // Cancelling needs its own permission, separate from the one for viewing; the check comes
        // after choosing a voucher so the message can name it.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ANULAR_POLIZA", $"Anular la póliza #{idPoliza}"))
        {
            return;
        }

        string folio = _vista.GetFocusedRowCellValue("Folio")?.ToString() ?? "";
        string concepto = _vista.GetFocusedRowCellValue("Concepto")?.ToString() ?? "";

        // The dialog returns null when cancelled, which becomes an empty reason; the editor limits
        // the reason to 300 characters.
        string motivo = (XtraInputBox.Show(new XtraInputBoxArgs
        {
            Caption = "Anular la póliza",
            Prompt = $"Póliza #{idPoliza}  ·  {folio}\n{concepto}\n\n" +
                     "¿Por qué se anula? El motivo queda en el libro junto al contra-asiento.",
            DefaultResponse = "",
            Editor = new DevExpress.XtraEditors.MemoEdit { Height = 70, Properties = { MaxLength = 300 } }
        })?.ToString() ?? "").Trim();
        if (motivo.Length == 0)
        {
            return;  // Cancelar o dejarlo en blanco: no se anula
        }

        // Anything other than Yes leaves the voucher untouched.
        if (XtraMessageBox.Show(this,
                $"Se va a emitir el CONTRA-ASIENTO de la póliza #{idPoliza}.\n\n" +
                "La póliza original NO se borra ni se edita: queda marcada como anulada y sigue " +
                "en su mes, y el contra-asiento la neutraliza. En el libro quedan las dos — la " +
                "original y la que la deshace —, con el motivo, la fecha y quién la anuló. Así " +
                "se puede reconstruir qué pasó.\n\n¿Continuar?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            // A null id means the voucher was not cancelled; the summary text then gives the
            // reason and is shown as a warning.
            int? idContraAsiento = PolizaLibro.Anular(idPoliza, motivo, out string resumen);
            if (idContraAsiento is null)
            {
                XtraMessageBox.Show(this,
                    "NO se anuló.\n\n" + resumen,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            XtraMessageBox.Show(this,
                "Póliza #" + idPoliza + " anulada.\n\nContra-asiento: #" + idContraAsiento +
                "\n\n" + resumen,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // El error queda registrado con su folio para copiar; la póliza sigue sin anular.
            ErroresUi.Mostrar(this, "FrmConsultaPolizas.Anular",
                $"No se pudo anular la póliza #{idPoliza}.", ex,
                $"IdPoliza {idPoliza}");
            return;
        }
        finally
        {
            // The finally block restores the cursor on every exit, including the early returns.
            Cursor = Cursors.Default;
        }
        // Reached only after a successful cancellation; it reruns the query so the grid shows the
        // Anulada status and the new reversing entry.
        Cargar();   // el libro ya cambió
    }

    /// <summary>
    /// Apaga Consultar, Limpiar y los botones de la póliza mientras corre la consulta, con
    /// cursor de espera.
    /// </summary>
    private void Ocupado(bool ocupado)
    {
        // This is the only place the flag changes, apart from the disposed-form path in
        // ConsultarAsync.
        _consultando = ocupado;
        _filtros.BtnConsultar.Enabled = !ocupado;
        _filtros.BtnConsultar.Text = ocupado ? "Consultando…" : "Consultar";
        _filtros.BtnLimpiar.Enabled = !ocupado;
        // When busy is switched off, the voucher buttons are not turned back on here;
        // CargarPartidas decides them from the focused row.
        if (ocupado)
        {
            _btnAnular.Enabled = false;
            _btnImprimir.Enabled = false;
            _btnImprimirPeriodo.Enabled = false;
        }
        UseWaitCursor = ocupado;
    }

    private void Estado(string texto, Color? tono = null)
    {
        _estado.Text = texto;
        // A color gives a soft background and text pair; with no color, the label goes back to its
        // default look, so an earlier warning color does not remain.
        if (tono is { } color)
        {
            var (fondo, letras) = ColorSemantico.Suave(color);
            _estado.Appearance.BackColor = fondo;
            _estado.Appearance.ForeColor = letras;
            _estado.Appearance.Options.UseBackColor = true;
            _estado.Appearance.Options.UseForeColor = true;
            return;
        }
        _estado.Appearance.Options.UseBackColor = false;
        _estado.Appearance.Options.UseForeColor = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _split = new SplitContainerControl();
        _grpPolizas = new GroupControl();
        _grid = new GridControl();
        _vista = new GridView();
        _grpPartidas = new GroupControl();
        _gridDet = new GridControl();
        _vistaDet = new GridView();
        _pie = new PanelControl();
        _estado = new LabelControl();
        _btnAnular = new SimpleButton();
        _btnImprimir = new SimpleButton();
        _btnImprimirPeriodo = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)_split).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_split.Panel1).BeginInit();
        _split.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_split.Panel2).BeginInit();
        _split.Panel2.SuspendLayout();
        _split.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grpPolizas).BeginInit();
        _grpPolizas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grpPartidas).BeginInit();
        _grpPartidas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridDet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_vistaDet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
        _pie.SuspendLayout();
        SuspendLayout();

        // _split
        _split.Dock = DockStyle.Fill;
        _split.Horizontal = false;
        _split.Name = "_split";
        _split.Panel1.Controls.Add(_grpPolizas);
        _split.Panel2.Controls.Add(_grpPartidas);
        _split.SplitterPosition = 300;
        _split.TabIndex = 1;

        // _grpPolizas
        _grpPolizas.Controls.Add(_grid);
        _grpPolizas.Dock = DockStyle.Fill;
        _grpPolizas.Name = "_grpPolizas";
        _grpPolizas.TabIndex = 0;
        _grpPolizas.Text = "Pólizas";

        // _grid
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _vista;
        _grid.Name = "_grid";
        _grid.TabIndex = 0;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });

        // _vista
        _vista.GridControl = _grid;
        _vista.Name = "_vista";
        _vista.OptionsBehavior.Editable = false;
        _vista.FocusedRowChanged += Vista_FocusedRowChanged;

        // _grpPartidas
        _grpPartidas.Controls.Add(_gridDet);
        _grpPartidas.Dock = DockStyle.Fill;
        _grpPartidas.Name = "_grpPartidas";
        _grpPartidas.TabIndex = 0;
        _grpPartidas.Text = TituloPartidas;

        // _gridDet
        _gridDet.Dock = DockStyle.Fill;
        _gridDet.MainView = _vistaDet;
        _gridDet.Name = "_gridDet";
        _gridDet.TabIndex = 0;
        _gridDet.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaDet });

        // _vistaDet
        _vistaDet.GridControl = _gridDet;
        _vistaDet.Name = "_vistaDet";
        _vistaDet.OptionsBehavior.Editable = false;

        // _pie
        _pie.Controls.Add(_estado);
        _pie.Controls.Add(_btnImprimirPeriodo);
        _pie.Controls.Add(_btnImprimir);
        _pie.Controls.Add(_btnAnular);
        _pie.Dock = DockStyle.Bottom;
        _pie.Name = "_pie";
        _pie.Padding = new Padding(0, 4, 4, 4);
        _pie.Size = new Size(1000, 44);
        _pie.TabIndex = 2;

        // _estado
        _estado.Appearance.Options.UseTextOptions = true;
        _estado.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        _estado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _estado.AutoSizeMode = LabelAutoSizeMode.None;
        _estado.Dock = DockStyle.Fill;
        _estado.Name = "_estado";
        _estado.Padding = new Padding(8, 0, 8, 0);
        _estado.TabIndex = 0;
        _estado.Text = TextoInstruccion;

        // _btnAnular
        _btnAnular.Dock = DockStyle.Right;
        _btnAnular.Enabled = false;
        _btnAnular.Name = "_btnAnular";
        _btnAnular.Size = new Size(130, 36);
        _btnAnular.TabIndex = 1;
        _btnAnular.Text = "Anular póliza…";
        _btnAnular.Click += BtnAnular_Click;

        // _btnImprimir
        _btnImprimir.Dock = DockStyle.Right;
        _btnImprimir.Enabled = false;
        _btnImprimir.Name = "_btnImprimir";
        _btnImprimir.Size = new Size(120, 36);
        _btnImprimir.TabIndex = 2;
        _btnImprimir.Text = "Imprimir póliza";
        _btnImprimir.Click += BtnImprimir_Click;

        // _btnImprimirPeriodo
        _btnImprimirPeriodo.Dock = DockStyle.Right;
        _btnImprimirPeriodo.Enabled = false;
        _btnImprimirPeriodo.Name = "_btnImprimirPeriodo";
        _btnImprimirPeriodo.Size = new Size(160, 36);
        _btnImprimirPeriodo.TabIndex = 3;
        _btnImprimirPeriodo.Text = "Imprimir las del periodo";
        _btnImprimirPeriodo.Click += BtnImprimirPeriodo_Click;

        // FrmConsultaPolizas
        ClientSize = new Size(1000, 620);
        Controls.Add(_split);
        Controls.Add(_pie);
        MinimumSize = new Size(560, 400);
        Name = "FrmConsultaPolizas";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Consulta de pólizas";
        Load += FrmConsultaPolizas_Load;

        ((System.ComponentModel.ISupportInitialize)_split.Panel1).EndInit();
        _split.Panel1.ResumeLayout(false);
        _split.Panel1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_split.Panel2).EndInit();
        _split.Panel2.ResumeLayout(false);
        _split.Panel2.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_split).EndInit();
        _split.ResumeLayout(false);
        _split.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_grpPolizas).EndInit();
        _grpPolizas.ResumeLayout(false);
        _grpPolizas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grpPartidas).EndInit();
        _grpPartidas.ResumeLayout(false);
        _grpPartidas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_gridDet).EndInit();
        ((System.ComponentModel.ISupportInitialize)_vistaDet).EndInit();
        ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
        _pie.ResumeLayout(false);
        _pie.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Fills a restock order from a grid. On load, Cargar reads the order's lines, sorts them by the
 * warehouse walking route and copies them into a DataTable bound to the grid, where «Manda» is the
 * column set as editable. Each edit runs Evaluar, which applies OrdenResurtido.Surtir to every
 * row, and the summary label shows the totals and why rows come out short. Printing reads the same
 * evaluation and leaves the order unchanged. Surtir copies the captures onto the order lines, asks
 * for confirmation, calls the service and closes with OK. Closing with unsent captures asks before
 * discarding them.
 */
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Impresion;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using DefaultBoolean = DevExpress.Utils.DefaultBoolean;

namespace IxriZo.Inventario;

/// <summary>
/// Surte una orden de resurtido. El administrador captura lo que decide mandar en la
/// columna «Manda»; donde la deja vacía se manda lo que se pueda de lo que falta.
/// </summary>
public sealed partial class FrmSurtirOrden : XtraForm
{
    private readonly int _idOrden;
    private readonly DataTable _dt = new();
    /// <summary>
    /// Lines as read from the service. Grid rows point back to them by IdDetalle, and Surtir writes
    /// each capture onto these same objects.
    /// </summary>
    private List<RenglonOrden> _renglones = new();
    /// <summary>
    /// Count of lines with no location, taken at load and reported in the summary only when route
    /// ordering is on.
    /// </summary>
    private int _sinUbicacion;
    /// <summary>
    /// Set when the route could not be read. The summary then reports that instead of missing
    /// locations.
    /// </summary>
    private bool _falloRecorrido;
    /// <summary>
    /// Warehouse that ships the goods. A value of zero or less keeps the Surtir button disabled.
    /// </summary>
    private int _idSurte;
    private int _idPide;
    /// <summary>
    /// Set only after a successful Surtir, so closing afterwards does not ask about the captured
    /// values.
    /// </summary>
    private bool _surtida;

    public FrmSurtirOrden(int idOrden)
    {
        InitializeComponent();
        _idOrden = idOrden;
    }

    private void FrmSurtirOrden_Load(object? sender, EventArgs e)
    {
        // The title gets the folio only when the service returns a non-empty one.
        var folio = OrdenResurtidoService.FolioDe(_idOrden);
        if (folio.Length > 0) Text = "Surtir la orden " + folio;
        Cargar();
    }

    private void BtnSurtir_Click(object? sender, EventArgs e) => Surtir();
    private void BtnImprimir_Click(object? sender, EventArgs e) => ImprimirLista();

    // Mientras el administrador captura lo que manda, revalúa el resumen.
    private void View_CellValueChanged(object? sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        => Recalcular();

    /// <summary>
    /// Highlights rows where something is still missing and stock cannot cover it. With Falta 10
    /// and Hay 4 the row gets the alert colour; Falta 0 never does. Negative handles are not data
    /// rows, and null or DBNull values are skipped.
    /// </summary>
    private void View_RowStyle(object? sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
    {
        if (e.RowHandle < 0) return;
        var falta = _view.GetRowCellValue(e.RowHandle, "Falta");
        var hay = _view.GetRowCellValue(e.RowHandle, "Hay");
        if (falta is null || hay is null || falta == DBNull.Value || hay == DBNull.Value) return;

        if (Convert.ToDecimal(falta) > 0 && Convert.ToDecimal(hay) < Convert.ToDecimal(falta))
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Que no se pierda lo capturado con solo cerrar.
        bool hayCaptura = false;
        // Commits a value still being typed so it counts as captured. A failure here is ignored.
        try
        {
            _view.CloseEditor();
            _view.UpdateCurrentRow();
        }
        catch
        {
            // El formulario aún puede estar cargando.
        }

        // The columns exist only after Cargar has run, hence the check.
        if (_dt.Columns.Contains("Manda"))
            foreach (DataRow r in _dt.Rows)
                if (r.RowState != DataRowState.Deleted && r["Manda"] != DBNull.Value)
                { hayCaptura = true; break; }

        // The prompt defaults to No. It is skipped on Windows shutdown, and a cancel already set
        // by another handler is left alone.
        if (!e.Cancel && !_surtida && hayCaptura && e.CloseReason != CloseReason.WindowsShutDown
            && XtraMessageBox.Show(this,
                "Lo capturado en «Manda» NO se ha surtido.\n\n¿Cerrar y descartarlo?",
                "Surtido sin guardar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    private void Cargar()
    {
        _renglones = OrdenResurtidoService.Renglones(_idOrden, out var estado, out var idSurte, out var idPide, out var fallo);
        _idSurte = idSurte;
        _idPide = idPide;

        // Rows and columns are both cleared so that loading again does not add duplicate columns.
        _dt.Clear();
        _dt.Columns.Clear();
        _dt.Columns.Add("IdDetalle", typeof(int));
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Descripcion", typeof(string));
        _dt.Columns.Add("Pedido", typeof(decimal));
        _dt.Columns.Add("Surtido", typeof(decimal));
        _dt.Columns.Add("EnCamino", typeof(decimal));
        _dt.Columns.Add("Perdido", typeof(decimal));
        _dt.Columns.Add("Falta", typeof(decimal));
        _dt.Columns.Add("Hay", typeof(decimal));
        _dt.Columns.Add("Manda", typeof(decimal));
        _dt.Columns.Add("Ubicacion", typeof(string));

        // Las líneas quedan ordenadas por el recorrido físico del almacén: el surtidor repone caminando
        // sin ir y volver, que es donde más se pierde el tiempo.
        var rec = UbicacionesService.RecorridoPorArticulo(idSurte, out _falloRecorrido);
        var lineas = new List<IxriZo.Core.Inventario.RecorridoAlmacen.Linea>();
        for (int i = 0; i < _renglones.Count; i++)
        {
            var r = _renglones[i];
            // The route maps an article id to a pair: location id and location code. Articles not
            // found get a null id and an empty code.
            rec.TryGetValue(r.IdArticulo, out var u);
            // The index i lets each sorted line be mapped back to its order line.
            lineas.Add(new(i, r.IdArticulo, rec.ContainsKey(r.IdArticulo) ? u.Item1 : (int?)null,
                           rec.ContainsKey(r.IdArticulo) ? u.Item2 : string.Empty));
        }
        // Whether the route order is applied depends on RecorridoConfig.PorRecorrido.
        var ordenadas = IxriZo.Core.Inventario.RecorridoAlmacen.Ordenar(lineas, RecorridoConfig.PorRecorrido);
        _sinUbicacion = IxriZo.Core.Inventario.RecorridoAlmacen.SinUbicacion(lineas);

        foreach (var ln in ordenadas)
        {
            var r = _renglones[ln.Indice];
            var row = _dt.NewRow();
            row["IdDetalle"] = r.IdDetalle;
            row["Clave"] = r.Clave;
            row["Descripcion"] = r.Descripcion;
            row["Pedido"] = r.Pedido;
            row["Surtido"] = r.Surtido;
            row["EnCamino"] = r.EnCamino;
            row["Perdido"] = r.Perdido;
            row["Falta"] = r.Pendiente;
            row["Hay"] = r.Disponible;
            // An empty «Manda» means sending whatever can be sent of what is missing.
            row["Manda"] = DBNull.Value;
            row["Ubicacion"] = IxriZo.Core.Inventario.RecorridoAlmacen.Texto(ln.CodigoUbicacion);
            _dt.Rows.Add(row);
        }

        // The grid builds its columns from the table, so Col skips any column it does not find.
        _grid.DataSource = _dt;
        if (_view.Columns["IdDetalle"] != null) _view.Columns["IdDetalle"].Visible = false;
        Col("Clave", "Clave", 110, false, "");
        Col("Descripcion", "Descripción", 300, false, "");
        Col("Pedido", "Pedido", 90, false);
        Col("Surtido", "Ya surtido", 90, false);
        // «En camino» y «Perdido» solo se formatean si alguna línea los trae.
        bool hayParcial = false;
        foreach (var r in _renglones)
            if (r.EnCamino != 0 || r.Perdido != 0) { hayParcial = true; break; }
        if (hayParcial)
        {
            Col("EnCamino", "En camino", 90, false);
            Col("Perdido", "Perdido", 90, false);
        }
        Col("Falta", "Falta", 90, false);
        Col("Hay", "Hay en bodega", 110, false);
        Col("Ubicacion", "Ubicación", 110, false, "");
        Col("Manda", "Manda", 100, true);

        // The total still pending goes into PuedeSurtir. The button also needs a shipping
        // warehouse and a successful read.
        var (puede, motivo) = OrdenResurtido.PuedeSurtir(estado, TotalFalta());
        _btnSurtir.Enabled = puede && idSurte > 0 && !fallo;

        // Priority of the summary: read failure, then no warehouse, then the refusal reason. Only
        // when none apply does Recalcular fill it.
        if (fallo)
        {
            _lblResumen.Text =
                "No se pudo leer el detalle de esta orden. No es que le falten renglones ni el almacén: " +
                "la consulta falló. Vuelva a intentarlo y, si sigue, avise a soporte con el número de orden " +
                _idOrden + ".";
        }
        else if (_idSurte <= 0)
            _lblResumen.Text = "Esta orden no dice de qué almacén se surte, así que no se puede mandar nada. Captúrelo en la orden.";
        else if (!puede)
            _lblResumen.Text = motivo;
        else
            Recalcular();
    }

    /// <summary>
    /// Sum of Pendiente over every order line, not only the lines shown in the grid.
    /// </summary>
    private decimal TotalFalta()
    {
        decimal t = 0;
        foreach (var r in _renglones) t += r.Pendiente;
        return t;
    }

    /// <summary>
    /// Lo que se va a surtir según lo que el administrador capturó en «Manda». Es la misma
    /// regla que se aplica al surtir y, por eso, lo que marca el resumen es exacto.
    /// </summary>
    private Evaluacion Evaluar()
    {
        // Imprimir y Surtir leen la captura del grid, no los renglones de la orden: hay que dejarla
        // completa antes de evaluar, si no, lo que se acaba de teclear y no se ha salido de la celda
        // se queda fuera del papel.
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        decimal manda = 0;
        int lineas = 0, cortadosHay = 0, cortadosPedido = 0;
        var papel = new List<IxriZo.Core.Impresion.LineaSurtido>();

        // Goes through the grid rows in table order, which is route order. Rows whose IdDetalle
        // matches no order line are skipped.
        foreach (DataRow r in _dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            var idDet = Convert.ToInt32(r["IdDetalle"]);
            var ren = _renglones.Find(x => x.IdDetalle == idDet);
            if (ren is null) continue;

            // A blank cell becomes null, so the rule falls back to sending what it can.
            var captura = r["Manda"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["Manda"]);
            // Lo ya surtido INCLUYE lo que está en camino: si no fuera así se mandaría material de más.
            var porSurtir = OrdenResurtido.Surtir(new RenglonSurtido(
                ren.Pedido,
                ren.Recibido + ren.EnCamino,
                ren.Disponible,
                captura,
                ren.PermiteSinExistencia));

            // Only a positive Surte counts as a line that ships. A single row can add to both cut
            // counters.
            if (porSurtir.Surte > 0) { manda += porSurtir.Surte; lineas++; }
            if (porSurtir.RecortadoPorExistencia) cortadosHay++;
            if (porSurtir.RecortadoPorPedido) cortadosPedido++;

            // Every row goes on the paper, including rows that ship 0, so the printed list covers
            // the whole order.
            papel.Add(new IxriZo.Core.Impresion.LineaSurtido(
                r["Ubicacion"] as string, ren.Clave, ren.Descripcion, porSurtir.Surte, ren.Pendiente));
        }

        return new Evaluacion(manda, lineas, cortadosHay, cortadosPedido, papel);
    }

    /// <summary>
    /// The amount is shown with four decimals, so 12.5 appears as 12.5000.
    /// </summary>
    private void Recalcular()
    {
        var ev = Evaluar();
        var (manda, lineas, cortadosHay, cortadosPedido, _) = ev;

        var msg = $"Se mandarían {manda:N4} unidades en {lineas} renglón(es). " +
                  "Deje «Manda» en blanco para enviar lo que se pueda de lo que falta.";
        if (cortadosHay > 0)
            msg += $"{Environment.NewLine}{cortadosHay} renglón(es) salen cortos por FALTA DE EXISTENCIA " +
                   "en la bodega: eso se arregla comprando, no hablando con quien surte.";
        if (cortadosPedido > 0)
            msg += $"{Environment.NewLine}{cortadosPedido} renglón(es) se recortan a lo pedido: " +
                   "no se manda más de lo que la sucursal pidió.";
        // A failed route read takes the place of the missing-location note. That note appears only
        // when route ordering is on.
        if (_falloRecorrido)
            msg += $"{Environment.NewLine}No se pudieron leer las ubicaciones del almacén, así que la " +
                   "lista sale en el orden en que se pidió. No es que falten racks capturados.";
        else if (_sinUbicacion > 0 && RecorridoConfig.PorRecorrido)
            msg += $"{Environment.NewLine}{_sinUbicacion} renglón(es) no tienen ubicación capturada: " +
                   "salen al FINAL de la lista y hay que buscarlos a mano. Se les captura su rack en " +
                   "Inventarios → Ubicaciones del almacén.";

        _lblResumen.Text = msg;
    }

    /// <summary>
    /// Saca la lista de surtido aparte. No cambia la orden: se puede imprimir las veces que
    /// haga falta y el estado sigue donde estaba.
    /// </summary>
    private void ImprimirLista()
    {
        var ev = Evaluar();
        // Papel is empty only when no grid row matched an order line.
        if (ev.Papel.Count == 0)
        {
            XtraMessageBox.Show("Esta orden no tiene renglones que surtir, así que no hay lista que imprimir.",
                "Lista de surtido", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var imp = new ListaSurtidoPrintService();
            // A false return comes with a reason, and an empty reason is replaced by a generic
            // message. Exceptions are shown through ErroresUi.
            if (!imp.Imprimir(_idOrden, _idSurte, _idPide, ev.Papel, RecorridoConfig.PorRecorrido, out var motivo))
                XtraMessageBox.Show(motivo.Length > 0 ? motivo : "No se pudo imprimir la lista.",
                    "Lista de surtido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmSurtirOrden.ImprimirLista",
                "No se pudo imprimir la lista de surtido. La orden no cambió.", ex);
        }
    }

    private void Surtir()
    {
        // Commits the cell being edited so the last value typed is sent.
        _view.CloseEditor();
        _view.UpdateCurrentRow();

        var capturas = new List<RenglonOrden>();
        foreach (DataRow r in _dt.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            var idDet = Convert.ToInt32(r["IdDetalle"]);
            var ren = _renglones.Find(x => x.IdDetalle == idDet);
            if (ren is null) continue;
            // The raw capture, null when blank, is what reaches the service. The rows are not
            // passed through Evaluar here.
            ren.SurteAhora = r["Manda"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["Manda"]);
            capturas.Add(ren);
        }

        // The confirmation repeats the current summary text. The default button is No.
        if (XtraMessageBox.Show(
            _lblResumen.Text + Environment.NewLine + Environment.NewLine +
            "Al aceptar se genera el TRASPASO y la mercancía sale del almacén que surte. ¿Continuar?",
            "Surtir orden", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            var (transferidos, manda, nuevoEstado, traspaso) = OrdenResurtidoService.Surtir(
                _idOrden, capturas, Program.UsuarioActual?.IdUsuario ?? 0);
            // Set before Close so that OnFormClosing does not ask about discarding the captures.
            _surtida = true;

            XtraMessageBox.Show(
                $"Se surtieron {manda:N4} unidades en {transferidos} renglón(es).{Environment.NewLine}" +
                $"Traspaso generado: {traspaso}{Environment.NewLine}" +
                $"La orden queda {nuevoEstado}.",
                "Orden surtida", MessageBoxButtons.OK, MessageBoxIcon.Information);

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the form stays open and the captures are kept.
            ErroresUi.Mostrar(this, "FrmSurtirOrden.Surtir",
                "No se surtió la orden.", ex);
        }
    }

    /// <summary>
    /// An empty fmt leaves the column as plain text. Any other value gives a right-aligned numeric
    /// format, "n4" by default.
    /// </summary>
    private void Col(string campo, string titulo, int ancho, bool edita, string fmt = "n4")
    {
        var c = _view.Columns[campo];
        if (c is null) return;
        c.Caption = titulo;
        c.Width = ancho;
        c.OptionsColumn.AllowEdit = edita;
        if (fmt.Length > 0)
        {
            c.DisplayFormat.FormatType = FormatType.Numeric;
            c.DisplayFormat.FormatString = fmt;
            c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }
    }

    /// <summary>
    /// The result of Evaluar: the units that ship, how many lines ship, the two cut counts and the
    /// lines to print.
    /// </summary>
    private sealed record Evaluacion(
        decimal Manda,
        int Lineas,
        int CortadosHay,
        int CortadosPedido,
        List<IxriZo.Core.Impresion.LineaSurtido> Papel);
}

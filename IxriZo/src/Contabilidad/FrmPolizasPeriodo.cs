/*
 * A DevExpress window that computes and shows the income and cost-of-sales journal entries for a
 * chosen date range and «Incluir» scope, then lets the user record them in the ledger or export
 * them to files. Consultar runs PolizaPeriodoService on a background thread and keeps the result
 * together with the dates and combo index it used. Pintar puts the entry lines in two grids with
 * totals and writes warnings below. Registrar and Exportar act only on that stored result, and
 * they refuse when the controls no longer match it. Limpiar resets the snapshot, so the action
 * buttons stay off until a new query succeeds.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

public sealed class FrmPolizasPeriodo : XtraForm
{
    /// <summary>
    /// Restored as the button caption in Consultar's finally block, after the caption was swapped
    /// to a progress text.
    /// </summary>
    private const string TextoConsultar = "Consultar";
    private const string TextoInstruccion = "Elija el periodo y presione Consultar.";

    /// <summary>
    /// Snapshot of the last successful query: the computed entries plus the exact dates and combo
    /// index used. Null dates with -1 mean nothing has been consulted, so CambioDespuesDeConsultar
    /// then always reports a change.
    /// </summary>
    private PolizaPeriodoService.ResultadoPeriodo? _resultado;
    private DateTime? _desdeCalculado;
    private DateTime? _hastaCalculado;
    private int _alcanceCalculado = -1;
    /// <summary>
    /// Set while a background read is pending, so a second click returns at once instead of
    /// starting a parallel query.
    /// </summary>
    private bool _consultando;

    private IContainer? components;
    private BandaContable _banda = null!;
    private FlowLayoutPanel _pnlDesde = null!;
    private LabelControl _lblDesde = null!;
    private DateEdit _dtDesde = null!;
    private FlowLayoutPanel _pnlHasta = null!;
    private LabelControl _lblHasta = null!;
    private DateEdit _dtHasta = null!;
    private FlowLayoutPanel _pnlAlcance = null!;
    private LabelControl _lblAlcance = null!;
    private ComboBoxEdit _cboAlcance = null!;
    private SimpleButton _btnConsultar = null!;
    private SimpleButton _btnRegistrar = null!;
    private SimpleButton _btnExportar = null!;
    private SplitContainerControl _split = null!;
    private GroupControl _grpIngresos = null!;
    private GridControl _gridIngresos = null!;
    private GridView _vistaIngresos = null!;
    private GroupControl _grpCosto = null!;
    private GridControl _gridCosto = null!;
    private GridView _vistaCosto = null!;
    private PanelControl _pnlPie = null!;
    private MemoEdit _memoAvisos = null!;
    private LabelControl _lblEstado = null!;

    /// <summary>
    /// The designer setup must run first, because ConfigurarUi writes into the date editors created
    /// there.
    /// </summary>
    public FrmPolizasPeriodo()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // El periodo por omisión es el mes en curso, con la fecha que da HorarioSistema.
        var hoy = HorarioSistema.Ahora().Date;
        // With today on the 17th of a month, Desde becomes the 1st of that month and Hasta the
        // 17th. `.Date` drops the time of day.
        _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dtHasta.DateTime = hoy;
    }

    private void FrmPolizasPeriodo_Load(object? sender, EventArgs e)
    {
        // Por la puerta de atrás no se abre ni siquiera esta ventana: Franquicia no contabiliza.
        ContabilidadAcceso.CerrarSiFranquicia(this);
    }

    /// <summary>
    /// The event signature forces async void. Read failures are caught inside Consultar and
    /// reported through ErroresUi.
    /// </summary>
    private async void BtnConsultar_Click(object? sender, EventArgs e) => await Consultar();

    private void BtnRegistrar_Click(object? sender, EventArgs e) => Registrar();

    private void BtnExportar_Click(object? sender, EventArgs e) => Exportar();

    /// <summary>
    /// La lectura de las ventas corre en un Task.Run. El botón se desactiva, el cursor de espera
    /// se muestra y el resultado sale publicado en el hilo de la ventana, que es el único que puede
    /// tocar la grilla y los botones de DevExpress.
    /// </summary>
    private async Task Consultar()
    {
        if (_consultando) return;
        // Buttons are switched off and the old entries erased before validating. A rejected range
        // therefore leaves nothing that Registrar or Exportar could act on.
        _btnRegistrar.Enabled = false;
        _btnExportar.Enabled = false;
        Limpiar();

        // NUNCA se usa el cero de un DateEdit: en .NET vale 1/1/0001 y armaría un periodo de dos mil
        // años en lugar de ser una fecha vacía. Un día en blanco se le pregunta al cajero.
        if (_dtDesde.EditValue is not DateTime dtDesde || _dtHasta.EditValue is not DateTime dtHasta)
        {
            Estado(TextoInstruccion);
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Both dates are cut to midnight. A single-day period (Desde equal to Hasta) passes,
        // because only Hasta before Desde is rejected.
        var desde = dtDesde.Date;
        var hasta = dtHasta.Date;
        if (hasta < desde)
        {
            Estado(TextoInstruccion);
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var alcanceIdx = _cboAlcance.SelectedIndex;
        // Index 1 is the second item, «Solo lo NO facturado». Index 0, or -1 with nothing
        // selected, falls back to all sales of the period.
        var alcance = alcanceIdx == 1 ? AlcanceIngresos.SoloNoFacturado : AlcanceIngresos.TodasLasVentasDelPeriodo;

        _consultando = true;
        _btnConsultar.Enabled = false;
        _btnConsultar.Text = "Consultando…";
        Estado("Consultando las ventas del periodo…");
        UseWaitCursor = true;
        try
        {
            // La lectura NO toca ningún control: corre fuera del hilo de la ventana y devuelve
            // lo que hay que pintar.
            var lectura = await Task.Run(() => Leer(desde, hasta, alcance)).ConfigureAwait(true);
            if (IsDisposed) return; // el cajero cerró la ventana antes de que terminara
            // The dates and index stored here were captured before the await, not re-read from the
            // controls. Edits made during the read are therefore caught later by
            // CambioDespuesDeConsultar.
            _resultado = lectura.Resultado;
            _desdeCalculado = desde;
            _hastaCalculado = hasta;
            _alcanceCalculado = alcanceIdx;
            Pintar(lectura.PorQueVacio);
        }
        catch (Exception ex)
        {
            // A failed read clears the snapshot and logs with the period and scope index as
            // context. The returned folio is shown in the status line.
            if (IsDisposed) return;
            Limpiar();
            var folio = ErroresUi.Mostrar(this, nameof(FrmPolizasPeriodo) + "." + nameof(Consultar),
                "No se pudieron leer las ventas del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, incluir {alcanceIdx}");
            Estado("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.", ColorSemantico.Neutro);
        }
        finally
        {
            _consultando = false;
            // _consultando is reset in every case. Controls are touched only if the form still
            // exists.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _btnConsultar.Text = TextoConsultar;
                _btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>Lo que trae una lectura de fondo: resultado y, si no se armó ninguna póliza, por qué.</summary>
    private sealed record Lectura(PolizaPeriodoService.ResultadoPeriodo Resultado, string PorQueVacio);

    /// <summary>
    /// Runs on a pool thread, so it must not touch any control. Its result is painted afterwards on
    /// the window's thread.
    /// </summary>
    private static Lectura Leer(DateTime desde, DateTime hasta, AlcanceIngresos alcance)
    {
        var resultado = PolizaPeriodoService.Preparar(desde, hasta, null, alcance);
        // The extra explanation is queried only when neither entry emits and no account role is
        // missing. Otherwise Pintar's own warnings already explain the emptiness, and an empty
        // string is returned.
        var porQueVacio = resultado.Ingresos?.Emite != true && resultado.Costo?.Emite != true
                          && resultado.RolesFaltantes.Count == 0
            ? ContabilidadService.PorQueVacio(desde, hasta)
            : "";
        return new Lectura(resultado, porQueVacio);
    }

    /// <summary>
    /// Resets the snapshot to its "not consulted" values and empties both grids and the warnings
    /// box.
    /// </summary>
    private void Limpiar()
    {
        _resultado = null;
        _desdeCalculado = _hastaCalculado = null;
        _alcanceCalculado = -1;
        _gridIngresos.DataSource = null;
        _gridCosto.DataSource = null;
        _memoAvisos.Text = "";
    }

    /// <summary>
    /// Vuelca el asiento calculado en las dos cuadrículas y escribe los avisos debajo.
    /// </summary>
    private void Pintar(string porQueVacio)
    {
        // Bails out unless a completed query left a result and both dates, which the messages
        // below format.
        if (_resultado is null || _desdeCalculado is null || _hastaCalculado is null) return;

        // A null list still yields the four columns. Importes then finds "Debe" and "Haber" in
        // each freshly bound view.
        _gridIngresos.DataSource = Tabla(_resultado.Ingresos?.Partidas);
        _gridCosto.DataSource = Tabla(_resultado.Costo?.Partidas);
        Importes(_vistaIngresos, "Debe", "Haber");
        Importes(_vistaCosto, "Debe", "Haber");

        // ToList gives a new list, so the inserts below do not alter the service's own warnings.
        var avisos = _resultado.Avisos.ToList();
        // Las cuentas están nombradas en _resultado.RolesFaltantes y se avisan aquí, debajo.
        if (_resultado.RolesFaltantes.Count > 0)
        {
            // Inserted at index 0. When no entry emits, the blocking message inserted later at
            // index 0 lands above this one. The final order is then: blocking message, missing
            // roles, service warnings, per-part reasons, discards.
            avisos.Insert(0, "Faltan cuentas por capturar en el catálogo (Catálogos → Catálogo de cuentas), "
                             + "una por cada rol:\n    " + string.Join("\n    ", _resultado.RolesFaltantes));
        }

        // A qué parte de la póliza no le alcanza lo que falta: puede faltar la de ingresos y no la
        // de costo (o al revés).
        if (_resultado.Ingresos is { Emite: false, Motivo: { Length: > 0 } mi })
        {
            avisos.Add($"Ingresos: {mi}");
        }
        if (_resultado.Costo is { Emite: false, Motivo: { Length: > 0 } mc })
        {
            avisos.Add($"Costo: {mc}");
        }

        // Only the first 12 discards are listed, while the count covers all of them. With 15
        // discards the text says 15 and names 12.
        var descartados = _resultado.Ingresos?.Descartes.Count ?? 0;
        if (descartados > 0)
        {
            avisos.Add($"{descartados} documento(s) quedaron fuera del asiento de ingresos. "
                       + "Motivos:\n    "
                       + string.Join("\n    ", _resultado.Ingresos!.Descartes.Select(d => d.Folio + ": " + d.Motivo).Take(12)));
        }

        // Neither entry emits. Without missing roles, the reason comes from the background read,
        // or else a plain "no sales" note when nothing was discarded. With missing roles, the
        // blocking message is shown instead.
        if (_resultado.Ingresos?.Emite != true && _resultado.Costo?.Emite != true)
        {
            if (_resultado.RolesFaltantes.Count == 0)
            {
                // porQueVacio viene del Core (ContabilidadService.PorQueVacio) calculado en la
                // lectura.
                if (porQueVacio.Length > 0)
                    avisos.Insert(0, porQueVacio);
                else if (_resultado.Ingresos?.Descartes.Count == 0)
                    avisos.Insert(0, $"No hay ventas entre {_desdeCalculado:dd/MM/yyyy} y {_hastaCalculado:dd/MM/yyyy}. "
                                     + "Ajuste el rango: el periodo por omisión es el mes en curso.");
            }
            else
            {
                avisos.Insert(0, "NO se puede generar la póliza todavía porque faltan cuentas del catálogo "
                                 + "(abajo, una por rol). Captúrelas en Catálogos → Catálogo de cuentas, o use "
                                 + "ahí el botón «Sembrar catálogo base» para crear las del SAT de una vez.");
            }
        }

        // Blocks are separated by a blank line. Renglones replaces "\r\n" before "\n", so an
        // existing pair is not turned into "\r\r\n".
        _memoAvisos.Text = Renglones(avisos.Count == 0
            ? "Sin avisos: el periodo se puede contabilizar."
            : string.Join("\n\n", avisos));
        Estado(Resumen());

        // Both buttons come on when at least one of the two entries both emits and balances.
        _btnRegistrar.Enabled = HayAlgoQueRegistrar();
        _btnExportar.Enabled = HayAlgoQueRegistrar();
    }

    /// <summary>
    /// Los registros de libro y los archivos de exportación amparan ESTE asiento. Si las fechas o
    /// el «Incluir» cambiaron después de la última consulta, generarlos registraría el asiento de
    /// un periodo distinto al que se está viendo, aunque la ventana siga mostrando el viejo. Se
    /// verifica antes de escribir nada.
    /// </summary>
    private bool CambioDespuesDeConsultar()
        => _desdeCalculado != _dtDesde.DateTime.Date
           || _hastaCalculado != _dtHasta.DateTime.Date
           || _alcanceCalculado != _cboAlcance.SelectedIndex;

    /// <summary>
    /// El libro y los archivos de exportación llevan la razón social activa, y un periodo que
    /// no le pertenece a una sola se rechaza con el motivo que da el resolutor.
    /// </summary>
    /// <returns><c>true</c> si se cancela: no se registró ni se exportó nada.</returns>
    private bool SeNiegaPorRazonSocial(DateTime desde, DateTime hasta, string participio, string accion)
    {
        string fronteras;
        try
        {
            // An empty string means the period raises no objection. Any text is the reason shown
            // to the user.
            fronteras = RazonesSocialesService.Resolutor().NegativaRangoSinDocumento(desde, hasta);
        }
        catch (Exception ex)
        {
            // Failing to resolve ownership counts as a refusal, so nothing is written when the
            // check cannot run.
            ErroresUi.Mostrar(this, nameof(FrmPolizasPeriodo) + "." + accion,
                "No se pudo leer a qué razón social pertenece el periodo; no se " + participio + " nada.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            return true;
        }

        if (fronteras.Length == 0) return false;

        XtraMessageBox.Show(this, fronteras + "\n\nNo se " + participio + " nada.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return true;
    }

    private void Exportar()
    {
        // Check order: permission, then unchanged controls, then entity ownership, then the export
        // dialog.
        if (_resultado is null) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_EXPORTAR", "Exportar pólizas contables")) return;
        // The pattern also extracts the stored dates. Once no change is detected they equal the
        // controls, so file names use the consulted period.
        if (CambioDespuesDeConsultar() || _desdeCalculado is not { } desde || _hastaCalculado is not { } hasta)
        {
            XtraMessageBox.Show(this,
                "Las fechas o el «Incluir» cambiaron después de Consultar, así que el asiento de abajo no es el "
                + "de este periodo.\n\nNo se exportó nada: presione Consultar y revise el asiento antes de "
                + "exportarlo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The button stays off until a new query re-enables it through Pintar.
            _btnExportar.Enabled = false;
            return;
        }
        if (SeNiegaPorRazonSocial(desde, hasta, "exportó", nameof(Exportar))) { _btnExportar.Enabled = false; return; }

        // The dialog supplies Formato, Opciones and Carpeta. Any result other than OK leaves
        // without writing a file.
        using var dlg = new FrmExportarPolizas();
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        var opciones = dlg.Opciones;

        var generados = new List<string>();
        var problemas = new List<string>();

        // Each part goes through GenerarArchivo with only one of its two plan arguments set.
        // Income is exported as TipoPoliza.Ingreso and cost as TipoPoliza.Diario.
        GenerarArchivo(_resultado.Ingresos, null, "Polizas_Ingresos",
            $"Ingresos del periodo {desde:dd/MM/yyyy} a {hasta:dd/MM/yyyy}", TipoPoliza.Ingreso);
        GenerarArchivo(null, _resultado.Costo, "Polizas_Costo",
            $"Costo de ventas del periodo {desde:dd/MM/yyyy} a {hasta:dd/MM/yyyy}", TipoPoliza.Diario);

        // The icon turns to a warning when no file was written, even if there were no problems.
        var mensaje = generados.Count > 0
            ? "Se generaron:\n    " + string.Join("\n    ", generados)
            : "No se generó ningún archivo.";
        if (problemas.Count > 0)
            mensaje += "\n\n" + string.Join("\n", problemas);
        if (generados.Count > 0)
            mensaje += "\n\nRevise con su contador el número de póliza y, en CONTPAQi, la marca de abono: "
                       + "si viene invertida el asiento importa cuadrado pero espejado.";

        XtraMessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK,
            generados.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // Escribe en la carpeta elegida el archivo de una póliza, si emite y cuadra.
        void GenerarArchivo(PlanPolizaIngresos? i, PlanPolizaCosto? c, string prefijo, string concepto, TipoPoliza tipo)
        {
            // The callers pass exactly one of i or c, so the ?? chains take that plan's values. A
            // missing plan, or one that does not both emit and balance, adds neither a file nor a
            // problem line.
            var partidas = i?.Partidas ?? c?.Partidas;
            if (partidas is null) return;
            // Un asiento que no cuadra NO se exporta.
            var emite = i?.Emite ?? c?.Emite ?? false;
            var cuadra = i?.Cuadra ?? c?.Cuadra ?? false;
            if (!emite || !cuadra) return;

            // The entry's identifier is the prefix plus Desde as yyyyMMdd, and its date is Hasta.
            var poliza = new PolizaExportable($"{prefijo}-{desde:yyyyMMdd}", hasta, concepto, tipo, partidas);
            var archivo = ExportadorPolizas.Generar(poliza, dlg.Formato, opciones);
            if (!archivo.Generado)
            {
                problemas.Add(concepto + ": " + archivo.Motivo);
                return;
            }

            // The name has the form Polizas_Costo_<Desde yyyyMMdd>_<Hasta yyyyMMdd> followed by
            // the extension the exporter returned. WriteAllText overwrites an existing file of
            // that name.
            var nombre = $"{prefijo}_{desde:yyyyMMdd}_{hasta:yyyyMMdd}{archivo.Extension}";
            var ruta = Path.Combine(dlg.Carpeta, nombre);
            try
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(ruta, archivo.Contenido, new UTF8Encoding(true));
                generados.Add(ruta);
            }
            catch (Exception ex)
            {
                // A write failure does not stop the other part. It is logged, and its folio goes
                // into the summary message.
                var folio = ErroresUi.Mostrar(this, nameof(FrmPolizasPeriodo) + "." + nameof(Exportar),
                    "No se pudo escribir el archivo «" + nombre + "» en la carpeta elegida.", ex, ruta);
                problemas.Add(concepto + ": no se pudo escribir el archivo (folio " + folio + ").");
            }
        }
    }

    private string Resumen()
    {
        var i = _resultado?.Ingresos;
        var c = _resultado?.Costo;
        // With cargos and abonos of 1250 that balance and 3 documents, this reads "Ingresos:
        // 1,250.00 / 1,250.00  (cuadra)  ·  3 documento(s)". The separators follow the current
        // culture.
        var ingresos = i is { Emite: true }
            ? $"Ingresos: {i.TotalCargos:N2} / {i.TotalAbonos:N2}"
              + (i.Cuadra ? "  (cuadra)" : $"  ¡DESCUADRE {i.Descuadre:N2}!")
              + $"  ·  {i.DocumentosAmparados.Count} documento(s)"
            : "Ingresos: sin asiento.";
        // Cobertura is a fraction: 0.875 shows as "cobertura 87.5%".
        var costo = c is { Emite: true }
            ? $"   |   Costo: {c.TotalCargos:N2}"
              + (c.Cuadra ? "  (cuadra)" : $"  ¡DESCUADRE {c.Descuadre:N2}!")
              + $"  ·  cobertura {c.Cobertura * 100:N1}%"
            : "   |   Costo: sin asiento.";
        return ingresos + costo;
    }

    private bool HayAlgoQueRegistrar()
        => _resultado?.Ingresos is { Emite: true, Cuadra: true } || _resultado?.Costo is { Emite: true, Cuadra: true };

    /// <summary>
    /// Builds a table with fixed columns, so both grids get the same four columns even when the
    /// list is null or empty.
    /// </summary>
    private static DataTable Tabla(IReadOnlyList<PartidaIngreso>? partidas)
    {
        var dt = new DataTable();
        dt.Columns.Add("Cuenta", typeof(string));
        dt.Columns.Add("Concepto", typeof(string));
        dt.Columns.Add("Debe", typeof(decimal));
        dt.Columns.Add("Haber", typeof(decimal));
        if (partidas is not null)
        {
            foreach (var p in partidas)
            {
                // Cargo fills the Debe column and Abono fills the Haber column.
                dt.Rows.Add(p.Cuenta, p.Concepto, p.Cargo, p.Abono);
            }
        }
        return dt;
    }

    /// <summary>Importes con dos decimales y total al pie en las dos columnas.</summary>
    private static void Importes(GridView vista, params string[] campos)
    {
        // Unknown field names are skipped. Clearing the summaries before adding keeps repeated
        // Pintar calls from stacking a second footer total.
        foreach (var campo in campos)
        {
            GridColumn? col = vista.Columns[campo];
            if (col is null) continue;
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
            col.Summary.Clear();
            col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
        }
    }

    /// <summary>Separa el texto por renglón en la caja de avisos.</summary>
    private static string Renglones(string texto) => texto.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

    private void Estado(string texto, Color? tono = null)
    {
        // Con tono se pintan fondo y letra; sin tono vuelven los colores propios del control.
        _lblEstado.Text = texto;
        if (tono is { } color)
        {
            var (fondo, letra) = ColorSemantico.Suave(color);
            _lblEstado.Appearance.BackColor = fondo;
            _lblEstado.Appearance.ForeColor = letra;
            _lblEstado.Appearance.Options.UseBackColor = true;
            _lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            // Turning the Use flags off makes the label ignore the colours set earlier, so a
            // neutral message drops a previous tint.
            _lblEstado.Appearance.Options.UseBackColor = false;
            _lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    private void Registrar()
    {
        if (_resultado is null) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "Registrar pólizas del periodo")) return;

        // Read from the controls. Once CambioDespuesDeConsultar passes, they equal the consulted
        // dates.
        var desde = _dtDesde.DateTime.Date;
        var hasta = _dtHasta.DateTime.Date;
        var periodo = $"{desde:dd/MM/yyyy} a {hasta:dd/MM/yyyy}";

        // El asiento mostrado amparaba un periodo y se registraría otro si se cambió algo después
        // de la consulta: no se registra nada mientras eso no se resuelva.
        if (CambioDespuesDeConsultar())
        {
            XtraMessageBox.Show(this,
                "Las fechas o el «Incluir» cambiaron después de Consultar, así que el asiento de abajo no es el "
                + "de este periodo.\n\nNo se registró nada: presione Consultar y revise el asiento antes de "
                + "registrarlo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _btnRegistrar.Enabled = false;
            return;
        }

        // Antes de pedir confirmación se revisa que el periodo no se sobreponga con lo ya registrado.
        var sobre = ContabilizacionAutomaticaService.SobreposicionPeriodo(desde, hasta);
        if (sobre.Length > 0)
        {
            XtraMessageBox.Show(this, sobre + "\n\nNo se registró nada.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _btnRegistrar.Enabled = false;
            return;
        }

        // El libro pertenece a la razón social activa: si el periodo no le pertenece a una sola,
        // se bloquea con el motivo.
        if (SeNiegaPorRazonSocial(desde, hasta, "registró", nameof(Registrar)))
        {
            _btnRegistrar.Enabled = false;
            return;
        }

        // Confirmation is asked only after every check has passed. Any answer but Yes leaves
        // without writing.
        var siNo = XtraMessageBox.Show(this,
            $"Se van a registrar las pólizas del periodo {periodo}.\n\nUna póliza registrada NO se edita: se corrige con "
            + "contra-asiento. Revise el asiento antes de continuar.\n\n¿Registrar?",
            "Registrar pólizas", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (siNo != System.Windows.Forms.DialogResult.Yes) return;

        var registradas = 0;
        var yaEstaban = 0;
        var errores = new List<string>();
        // Desde formatted as eight digits, at most 99991231, which fits in an int.
        var periodoAAAAMM = int.Parse(desde.ToString("yyyyMMdd"));
        // Only entries that both emit and balance are written. The references are ING- or CTO-
        // plus Desde as yyyyMMdd, and the entry is dated Hasta.
        if (_resultado.Ingresos is { Emite: true, Cuadra: true } i)
        {
            var id = PolizaLibro.Registrar(
                "Ingresos", "PeriodoVentas", periodoAAAAMM, $"ING-{desde:yyyyMMdd}", "Ingresos del periodo " + periodo,
                i.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                out var errIng, fecha: hasta);
            // A returned id with an error text that YaEstaba recognizes counts as already
            // recorded. Any other id counts as newly recorded, and a null id is reported as an
            // error with its text.
            if (id is not null && PolizaLibro.YaEstaba(errIng)) yaEstaban++;
            else if (id is not null) registradas++;
            else errores.Add("Ingresos: " + errIng);
        }

        if (_resultado.Costo is { Emite: true, Cuadra: true } c)
        {
            var id = PolizaLibro.Registrar(
                "Costo", "PeriodoCosto", periodoAAAAMM, $"CTO-{desde:yyyyMMdd}", "Costo de ventas del periodo " + periodo,
                c.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                out var errCto, fecha: hasta);
            if (id is not null && PolizaLibro.YaEstaba(errCto)) yaEstaban++;
            else if (id is not null) registradas++;
            else errores.Add("Costo: " + errCto);
        }

        var mensaje = registradas > 0
            ? $"Se registraron {registradas} póliza(s) del periodo {periodo}."
            : "No se registró ninguna póliza.";
        if (yaEstaban > 0)
        {
            // The separator is a blank line when something new was recorded, and a single space
            // after "No se registró ninguna póliza."
            mensaje += (registradas > 0 ? "\n\n" : " ")
                       + $"{yaEstaban} póliza(s) de este periodo YA estaban registradas y no se "
                       + "volvieron a escribir: en el libro sigue el asiento de la primera vez. Si desde "
                       + "entonces cambiaron las ventas, la diferencia se captura como contra-asiento.";
        }
        if (errores.Count > 0)
            mensaje += "\n\n" + string.Join("\n", errores);

        XtraMessageBox.Show(this, mensaje,
            Text, MessageBoxButtons.OK, registradas > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        // The button stays off after any attempt, so recording again needs a new query.
        _btnRegistrar.Enabled = false;
    }

    /// <summary>
    /// Disposes the designer container when there is one, then lets the base form release its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls inside BeginInit/EndInit and Suspend/ResumeLayout brackets. The combo's
    /// item order fixes index 0 as all sales and index 1 as not invoiced, as Consultar reads it.
    /// Registrar and Exportar start disabled.
    /// </summary>
    private void InitializeComponent()
    {
        _banda = new BandaContable();
        _pnlDesde = new FlowLayoutPanel();
        _lblDesde = new LabelControl();
        _dtDesde = new DateEdit();
        _pnlHasta = new FlowLayoutPanel();
        _lblHasta = new LabelControl();
        _dtHasta = new DateEdit();
        _pnlAlcance = new FlowLayoutPanel();
        _lblAlcance = new LabelControl();
        _cboAlcance = new ComboBoxEdit();
        _btnConsultar = new SimpleButton();
        _btnRegistrar = new SimpleButton();
        _btnExportar = new SimpleButton();
        _split = new SplitContainerControl();
        _grpIngresos = new GroupControl();
        _gridIngresos = new GridControl();
        _vistaIngresos = new GridView();
        _grpCosto = new GroupControl();
        _gridCosto = new GridControl();
        _vistaCosto = new GridView();
        _pnlPie = new PanelControl();
        _memoAvisos = new MemoEdit();
        _lblEstado = new LabelControl();
        _banda.SuspendLayout();
        _pnlDesde.SuspendLayout();
        ((ISupportInitialize)_dtDesde.Properties).BeginInit();
        ((ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        _pnlHasta.SuspendLayout();
        ((ISupportInitialize)_dtHasta.Properties).BeginInit();
        ((ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        _pnlAlcance.SuspendLayout();
        ((ISupportInitialize)_cboAlcance.Properties).BeginInit();
        ((ISupportInitialize)_split).BeginInit();
        ((ISupportInitialize)_split.Panel1).BeginInit();
        _split.Panel1.SuspendLayout();
        ((ISupportInitialize)_split.Panel2).BeginInit();
        _split.Panel2.SuspendLayout();
        _split.SuspendLayout();
        ((ISupportInitialize)_grpIngresos).BeginInit();
        _grpIngresos.SuspendLayout();
        ((ISupportInitialize)_gridIngresos).BeginInit();
        ((ISupportInitialize)_vistaIngresos).BeginInit();
        ((ISupportInitialize)_grpCosto).BeginInit();
        _grpCosto.SuspendLayout();
        ((ISupportInitialize)_gridCosto).BeginInit();
        ((ISupportInitialize)_vistaCosto).BeginInit();
        ((ISupportInitialize)_pnlPie).BeginInit();
        _pnlPie.SuspendLayout();
        ((ISupportInitialize)_memoAvisos.Properties).BeginInit();
        SuspendLayout();
        //
        // _banda
        //
        _banda.AutoSize = true;
        _banda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _banda.Controls.Add(_pnlDesde);
        _banda.Controls.Add(_pnlHasta);
        _banda.Controls.Add(_pnlAlcance);
        _banda.Controls.Add(_btnConsultar);
        _banda.Controls.Add(_btnRegistrar);
        _banda.Controls.Add(_btnExportar);
        _banda.Dock = DockStyle.Top;
        _banda.Location = new Point(0, 0);
        _banda.Name = "_banda";
        _banda.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        _banda.Size = new Size(980, 41);
        _banda.TabIndex = 0;
        //
        // _pnlDesde
        //
        _pnlDesde.AutoSize = true;
        _pnlDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlDesde.Controls.Add(_lblDesde);
        _pnlDesde.Controls.Add(_dtDesde);
        _pnlDesde.Location = new Point(8, 6);
        _pnlDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _pnlDesde.Name = "_pnlDesde";
        _pnlDesde.Size = new Size(160, 25);
        _pnlDesde.TabIndex = 0;
        _pnlDesde.WrapContents = false;
        //
        // _lblDesde
        //
        _lblDesde.Location = new Point(0, 5);
        _lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblDesde.Name = "_lblDesde";
        _lblDesde.Size = new Size(38, 15);
        _lblDesde.TabIndex = 0;
        _lblDesde.Text = "Desde:";
        //
        // _dtDesde
        //
        _dtDesde.EditValue = null;
        _dtDesde.Location = new Point(44, 2);
        _dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtDesde.Size = new Size(116, 20);
        _dtDesde.TabIndex = 1;
        //
        // _pnlHasta
        //
        _pnlHasta.AutoSize = true;
        _pnlHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlHasta.Controls.Add(_lblHasta);
        _pnlHasta.Controls.Add(_dtHasta);
        _pnlHasta.Location = new Point(178, 6);
        _pnlHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _pnlHasta.Name = "_pnlHasta";
        _pnlHasta.Size = new Size(158, 25);
        _pnlHasta.TabIndex = 1;
        _pnlHasta.WrapContents = false;
        //
        // _lblHasta
        //
        _lblHasta.Location = new Point(0, 5);
        _lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblHasta.Name = "_lblHasta";
        _lblHasta.Size = new Size(36, 15);
        _lblHasta.TabIndex = 0;
        _lblHasta.Text = "Hasta:";
        //
        // _dtHasta
        //
        _dtHasta.EditValue = null;
        _dtHasta.Location = new Point(42, 2);
        _dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtHasta.Size = new Size(116, 20);
        _dtHasta.TabIndex = 1;
        //
        // _pnlAlcance
        //
        _pnlAlcance.AutoSize = true;
        _pnlAlcance.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlAlcance.Controls.Add(_lblAlcance);
        _pnlAlcance.Controls.Add(_cboAlcance);
        _pnlAlcance.Location = new Point(346, 6);
        _pnlAlcance.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        _pnlAlcance.Name = "_pnlAlcance";
        _pnlAlcance.Size = new Size(318, 25);
        _pnlAlcance.TabIndex = 2;
        _pnlAlcance.WrapContents = false;
        //
        // _lblAlcance
        //
        _lblAlcance.Location = new Point(0, 5);
        _lblAlcance.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        _lblAlcance.Name = "_lblAlcance";
        _lblAlcance.Size = new Size(42, 15);
        _lblAlcance.TabIndex = 0;
        _lblAlcance.Text = "Incluir:";
        //
        // _cboAlcance
        //
        _cboAlcance.EditValue = "Todas las ventas del periodo";
        _cboAlcance.Location = new Point(48, 2);
        _cboAlcance.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        _cboAlcance.Name = "_cboAlcance";
        _cboAlcance.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboAlcance.Properties.Items.AddRange(new object[]
        {
            "Todas las ventas del periodo",
            "Solo lo NO facturado (el contador captura los CFDI)"
        });
        _cboAlcance.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cboAlcance.Size = new Size(270, 20);
        _cboAlcance.TabIndex = 1;
        _cboAlcance.ToolTip = "Si el contador arrastra los XML de sus facturas a su sistema, elija «Solo lo NO facturado». "
                              + "Con las dos cosas a la vez el ingreso se registraría DOS veces.";
        //
        // _btnConsultar
        //
        _btnConsultar.Location = new Point(674, 8);
        _btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new Size(100, 23);
        _btnConsultar.TabIndex = 3;
        _btnConsultar.Text = TextoConsultar;
        _btnConsultar.Click += BtnConsultar_Click;
        //
        // _btnRegistrar
        //
        _btnRegistrar.Enabled = false;
        _btnRegistrar.Location = new Point(782, 8);
        _btnRegistrar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnRegistrar.Name = "_btnRegistrar";
        _btnRegistrar.Size = new Size(120, 23);
        _btnRegistrar.TabIndex = 4;
        _btnRegistrar.Text = "Registrar pólizas";
        _btnRegistrar.Click += BtnRegistrar_Click;
        //
        // _btnExportar
        //
        _btnExportar.Enabled = false;
        _btnExportar.Location = new Point(8, 39);
        _btnExportar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        _btnExportar.Name = "_btnExportar";
        _btnExportar.Size = new Size(112, 23);
        _btnExportar.TabIndex = 5;
        _btnExportar.Text = "Exportar…";
        _btnExportar.ToolTip = "Genera el archivo de pólizas para Aspel COI o CONTPAQi Contabilidad.";
        _btnExportar.Click += BtnExportar_Click;
        //
        // _split
        //
        _split.Dock = DockStyle.Fill;
        _split.Horizontal = false;
        _split.Location = new Point(0, 41);
        _split.Name = "_split";
        _split.Panel1.Controls.Add(_grpIngresos);
        _split.Panel2.Controls.Add(_grpCosto);
        _split.Size = new Size(980, 491);
        _split.SplitterPosition = 260;
        _split.TabIndex = 1;
        //
        // _grpIngresos
        //
        _grpIngresos.Controls.Add(_gridIngresos);
        _grpIngresos.Dock = DockStyle.Fill;
        _grpIngresos.Location = new Point(0, 0);
        _grpIngresos.Name = "_grpIngresos";
        _grpIngresos.Size = new Size(980, 260);
        _grpIngresos.TabIndex = 0;
        _grpIngresos.Text = "Póliza de INGRESOS";
        //
        // _gridIngresos
        //
        _gridIngresos.Dock = DockStyle.Fill;
        _gridIngresos.Location = new Point(2, 23);
        _gridIngresos.MainView = _vistaIngresos;
        _gridIngresos.Name = "_gridIngresos";
        _gridIngresos.Size = new Size(976, 235);
        _gridIngresos.TabIndex = 0;
        _gridIngresos.ViewCollection.AddRange(new BaseView[] { _vistaIngresos });
        //
        // _vistaIngresos
        //
        _vistaIngresos.GridControl = _gridIngresos;
        _vistaIngresos.Name = "_vistaIngresos";
        _vistaIngresos.OptionsBehavior.Editable = false;
        _vistaIngresos.OptionsView.ShowFooter = true;
        _vistaIngresos.OptionsView.ShowGroupPanel = false;
        //
        // _grpCosto
        //
        _grpCosto.Controls.Add(_gridCosto);
        _grpCosto.Dock = DockStyle.Fill;
        _grpCosto.Location = new Point(0, 0);
        _grpCosto.Name = "_grpCosto";
        _grpCosto.Size = new Size(980, 221);
        _grpCosto.TabIndex = 0;
        _grpCosto.Text = "Póliza de COSTO DE VENTAS";
        //
        // _gridCosto
        //
        _gridCosto.Dock = DockStyle.Fill;
        _gridCosto.Location = new Point(2, 23);
        _gridCosto.MainView = _vistaCosto;
        _gridCosto.Name = "_gridCosto";
        _gridCosto.Size = new Size(976, 196);
        _gridCosto.TabIndex = 0;
        _gridCosto.ViewCollection.AddRange(new BaseView[] { _vistaCosto });
        //
        // _vistaCosto
        //
        _vistaCosto.GridControl = _gridCosto;
        _vistaCosto.Name = "_vistaCosto";
        _vistaCosto.OptionsBehavior.Editable = false;
        _vistaCosto.OptionsView.ShowFooter = true;
        _vistaCosto.OptionsView.ShowGroupPanel = false;
        //
        // _pnlPie
        //
        _pnlPie.Controls.Add(_memoAvisos);
        _pnlPie.Controls.Add(_lblEstado);
        _pnlPie.Dock = DockStyle.Bottom;
        _pnlPie.Location = new Point(0, 532);
        _pnlPie.Name = "_pnlPie";
        _pnlPie.Size = new Size(980, 108);
        _pnlPie.TabIndex = 2;
        //
        // _memoAvisos
        //
        _memoAvisos.Dock = DockStyle.Fill;
        _memoAvisos.Location = new Point(2, 24);
        _memoAvisos.Name = "_memoAvisos";
        _memoAvisos.Properties.ReadOnly = true;
        _memoAvisos.Size = new Size(976, 82);
        _memoAvisos.TabIndex = 1;
        //
        // _lblEstado
        //
        _lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
        _lblEstado.Dock = DockStyle.Top;
        _lblEstado.Location = new Point(2, 2);
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
        _lblEstado.Size = new Size(976, 22);
        _lblEstado.TabIndex = 0;
        _lblEstado.Text = TextoInstruccion;
        //
        // FrmPolizasPeriodo
        //
        ClientSize = new Size(980, 640);
        Controls.Add(_split);
        Controls.Add(_pnlPie);
        Controls.Add(_banda);
        MinimumSize = new Size(560, 400);
        Name = "FrmPolizasPeriodo";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Pólizas contables";
        Load += FrmPolizasPeriodo_Load;
        _banda.ResumeLayout(false);
        _banda.PerformLayout();
        _pnlDesde.ResumeLayout(false);
        _pnlDesde.PerformLayout();
        ((ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)_dtDesde.Properties).EndInit();
        _pnlHasta.ResumeLayout(false);
        _pnlHasta.PerformLayout();
        ((ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)_dtHasta.Properties).EndInit();
        _pnlAlcance.ResumeLayout(false);
        _pnlAlcance.PerformLayout();
        ((ISupportInitialize)_cboAlcance.Properties).EndInit();
        ((ISupportInitialize)_split.Panel1).EndInit();
        _split.Panel1.ResumeLayout(false);
        _split.Panel1.PerformLayout();
        ((ISupportInitialize)_split.Panel2).EndInit();
        _split.Panel2.ResumeLayout(false);
        _split.Panel2.PerformLayout();
        ((ISupportInitialize)_split).EndInit();
        _split.ResumeLayout(false);
        _split.PerformLayout();
        ((ISupportInitialize)_grpIngresos).EndInit();
        _grpIngresos.ResumeLayout(false);
        _grpIngresos.PerformLayout();
        ((ISupportInitialize)_gridIngresos).EndInit();
        ((ISupportInitialize)_vistaIngresos).EndInit();
        ((ISupportInitialize)_grpCosto).EndInit();
        _grpCosto.ResumeLayout(false);
        _grpCosto.PerformLayout();
        ((ISupportInitialize)_gridCosto).EndInit();
        ((ISupportInitialize)_vistaCosto).EndInit();
        ((ISupportInitialize)_pnlPie).EndInit();
        _pnlPie.ResumeLayout(false);
        _pnlPie.PerformLayout();
        ((ISupportInitialize)_memoAvisos.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Pólizas de ingreso y egreso por las cobranzas y los pagos del periodo:
/// libro de Clientes (cuentas por cobrar) y libro de Proveedores (cuentas
/// por pagar).
/// </summary>
public sealed partial class FrmPolizasTerceros : XtraForm
{
    #region Estado

    // Lo último consultado.
    private PolizaTercerosService.ResultadoTerceros? _resultado;
    /// <summary>
    /// These are kept only on a successful query and are read by Registrar and Imprimir, so editing
    /// the date bar afterwards never changes what gets registered or printed.
    /// </summary>
    private DateTime _desdeConsultado;
    private DateTime _hastaConsultado;
    private int? _razonConsultada;
    /// <summary>
    /// Guards against a second query starting while the first is still running; it is cleared in
    /// finally so an exception cannot leave the button blocked.
    /// </summary>
    private bool _consultando;

    /// <summary>
    /// El texto del botón "Consultar" cuando no se está consultando — se
    /// repone desde acá (en vez de escribirlo dos veces) y así no puede
    /// desincronizarse.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    /// <summary>
    /// La instrucción que hay en la barra al abrir y después de cada cambio
    /// en los filtros: le dice al usuario qué tiene que hacer antes de que
    /// aparezca la primera lista.
    /// </summary>
    private const string TextoInstruccion = "Elija el periodo y presione Consultar.";

    // Nombre de la razón social consultada: va en los mensajes y en la
    // impresión (vacío si no hay).
    private string _razonNombre = "";


    #endregion

    #region Ciclo de vida

    public FrmPolizasTerceros()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Periodo inicial: del primero del mes corriente a hoy.</summary>
    private void ConfigurarUi()
    {
        var hoy = HorarioSistema.Ahora().Date;
        _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dtHasta.DateTime = hoy;
    }

    private void FrmPolizasTerceros_Load(object? sender, EventArgs e)
    {
        ContabilidadAcceso.CerrarSiFranquicia(this);
        // CerrarSiFranquicia may close the form; the selector must not be loaded on a disposed
        // form.
        if (IsDisposed)
        {
            return;
        }

        // El selector de razón social.
        SelectorRazonSocial.Cargar(_razon, _pnlRazon, true);
        // The handler is attached after Cargar so that filling the selector does not count as a
        // user change.
        _razon.EditValueChanged += Razon_EditValueChanged;
    }

    /// <summary>
    /// Cambió la razón: la consulta hecha es de otra razón, así que
    /// se descarta — con Imprimir/Registrar prendidos se registraría o
    /// imprimiría una lista que no corresponde a lo que el selector muestra.
    /// Solo limpia si ya había consulta: con la barra intacta lo correcto es
    /// dejarla como estaba.
    /// </summary>
    private void Razon_EditValueChanged(object? sender, EventArgs e)
    {
        // Before the first query there is nothing to discard, and an unchanged status bar is left
        // alone.
        if (_resultado == null)
        {
            return;
        }

        Limpiar();
        _btnRegistrar.Enabled = false;
        _btnImprimir.Enabled = false;
        Estado(TextoInstruccion);
    }

    #endregion

    #region Consulta

    private async void BtnConsultar_Click(object? sender, EventArgs e)
    {
        await Consultar();
    }

    private void BtnRegistrar_Click(object? sender, EventArgs e)
    {
        Registrar();
    }

    private void BtnImprimir_Click(object? sender, EventArgs e)
    {
        Imprimir();
    }

    private async Task Consultar()
    {
        if (_consultando)
        {
            return;
        }

        // En todo salir de aquí (un error, un mal clic) las pólizas ya
        // consultadas no deben dejarse registrar contra un periodo borrado.
        _btnRegistrar.Enabled = false;
        // Both actions are turned off before any check that can return early, so every exit leaves
        // them off until a successful Pintar turns them back on.
        _btnImprimir.Enabled = false;
        // Lo que se pinta arranca de cero: si nada se puede consultar no queda
        // la lista del periodo anterior mostrada como si fuera la nueva.
        Limpiar();

        // Fechas nulas: consultar sin rango no dice nada.
        if (_dtDesde.EditValue is not DateTime d || _dtHasta.EditValue is not DateTime h)
        {
            Estado(TextoInstruccion);
            XtraMessageBox.Show(this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var desde = d.Date;
        // Solo cuenta el día, no la hora del EditValue.
        var hasta = h.Date;

        // Rango al revés: el filtro de las partidas no casaba con nada y la
        // póliza salía en cero sin explicación.
        if (hasta < desde)
        {
            Estado(TextoInstruccion);
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Index 1 is the only option that adds customer collections; any other value, including
        // none selected, falls back to counter-only.
        var alcance = _cboAlcance.SelectedIndex == 1
            ? AlcanceTerceros.IncluyeCobroDeClientes
            : AlcanceTerceros.SoloLoNoContabilizado;

        // Permite shows its own message when it refuses, so this method only returns; the grids
        // were already cleared above.
        if (!SelectorRazonSocial.Permite(_razon, this, Text))
        {
            return;
        }

        int? razon = SelectorRazonSocial.Elegida(_razon, null);
        // Guardado del consultado: el título de Imprimir se arma del rango
        // CONSULTADO (no de la barra) y por eso viaja junto al resultado.
        string razonNombre = SelectorRazonSocial.Nombre(_razon);

        _consultando = true;
        _btnConsultar.Enabled = false;
        _btnConsultar.Text = "Consultando…";
        Estado("Consultando los movimientos de clientes y proveedores…");
        UseWaitCursor = true;
        try
        {
            // La lectura de los dos libros va fuera del hilo de la UI.
            var resultado = await Task.Run(() => PolizaTercerosService.Preparar(desde, hasta, alcance, razon));
            // El formulario pudo cerrarse mientras la tarea seguía.
            if (IsDisposed)
            {
                return;
            }

            // Every consulted value is assigned together, only after success, so the result, dates
            // and company name always describe the same query.
            _resultado = resultado;
            _razonConsultada = razon;
            _razonNombre = razonNombre;
            _desdeConsultado = desde;
            _hastaConsultado = hasta;
            Pintar();
        }
        catch (Exception ex)
        {
            // An exception can arrive after the form has closed; touching controls then would
            // throw again.
            if (IsDisposed)
            {
                return;
            }

            // Una consulta fallida no deja visible la del periodo anterior:
            // la pantalla queda como de arranque y Registrar apagado.
            Limpiar();
            var folio = ErroresUi.Mostrar(this, nameof(FrmPolizasTerceros) + ".Consultar",
                "No se pudieron leer los movimientos de clientes y proveedores del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, alcance {alcance}");
            Estado("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.",
                ColorSemantico.Neutro);
        }
        finally
        {
            _consultando = false;
            // The flag is reset even when the form is gone, but controls are only restored while
            // they still exist.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _btnConsultar.Text = TextoConsultar;
                _btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Deja la pantalla como la de arranque: sin pólizas, sin avisos y sin
    /// nada que registrar. Se llama antes de cada consulta y cuando esta se
    /// queda sin resultado, para no pintar dos periodos mezclados.
    /// </summary>
    private void Limpiar()
    {
        _resultado = null;
        _gridCli.DataSource = null;
        _gridProv.DataSource = null;
        _memoAvisos.Text = "";
    }

    /// <summary>
    /// Tabla de visualización de un libro: cuenta, concepto y los dos
    /// importes.
    /// </summary>
    private static DataTable Tabla(IReadOnlyList<PartidaIngreso>? partidas)
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Cuenta", typeof(string));
        tabla.Columns.Add("Concepto", typeof(string));
        tabla.Columns.Add("Cargo", typeof(decimal));
        tabla.Columns.Add("Abono", typeof(decimal));
        if (partidas != null)
        {
            foreach (var p in partidas)
            {
                tabla.Rows.Add(p.Cuenta, p.Concepto, p.Cargo, p.Abono);
            }
        }

        return tabla;
    }

    /// <summary>Pinta las partidas y arma los renglones de justificación.</summary>
    private void Pintar()
    {
        if (_resultado == null)
        {
            return;
        }

        var desde = _desdeConsultado;
        var hasta = _hastaConsultado;
        var r = _resultado;

        // Sin ningún libro no hay nada que pintar: el aviso es todo lo que se
        // puede decir.
        if (r.Clientes == null && r.Proveedores == null)
        {
            // With neither book present, the notice is the whole explanation; the result is
            // dropped so Registrar and Imprimir have nothing to act on.
            _memoAvisos.Text = Renglones(r.Aviso);
            // El resultado se desecha: el motivo es del periodo consultado.
            _resultado = null;
            Estado("No se pudieron consultar los movimientos de clientes y proveedores: abajo está el motivo. Vuelva a presionar Consultar.",
                ColorSemantico.Neutro);
            return;
        }

        _gridCli.DataSource = Tabla(r.Clientes?.Partidas);
        _gridProv.DataSource = Tabla(r.Proveedores?.Partidas);

        // Formato monetario, porque el total de la columna vive aquí (no en
        // el memo).
        Importes(_vistaCli, "Cargo", "Abono");
        Importes(_vistaProv, "Cargo", "Abono");

        // Los avisos: el del rango y, por cada libro, su motivo y lo que no
        // generó, agrupado por motivo.
        var avisos = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Aviso))
        {
            avisos.Add(r.Aviso!);
        }

        foreach (var (libro, plan) in new[] { ("CLIENTES", r.Clientes), ("PROVEEDORES", r.Proveedores) })
        {
            if (plan == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(plan.Motivo))
            {
                avisos.Add($"{libro}: {plan.Motivo}");
            }

            if (plan.Descartes.Count == 0)
            {
                continue;
            }

            // Cada razón en su renglón propio: un aviso por motivo, con el
            // total de cada grupo.
            foreach (var grupo in plan.Descartes.GroupBy(d => d.Motivo).OrderByDescending(g => g.Count()))
            {
                // Amounts are summed as absolute values so that positive and negative discards in
                // the same group do not cancel out. For example, +100 and −40 show as 140.00.
                avisos.Add($"    · {grupo.Count()} movimiento(s) por {grupo.Sum(x => Math.Abs(x.Monto)):N2} — {grupo.Key}");
            }
        }

        // Ningún libro emitiría: el aviso dice por qué no hay póliza.
        var emiten = r.Clientes?.Emite == true || r.Proveedores?.Emite == true;
        // This line is added only when nothing else explains the empty result; an existing notice
        // or discard already says why.
        if (!emiten && avisos.Count == 0)
        {
            avisos.Add($"No hay movimientos de clientes ni de proveedores entre {desde:dd/MM/yyyy} y {hasta:dd/MM/yyyy}.");
        }

        _memoAvisos.Text = Renglones(string.Join("\n", avisos));

        // The status total adds only the debits; a balanced book has equal credits, so debits
        // alone give the amount.
        var totalCargos = (r.Clientes?.TotalCargos ?? 0m) + (r.Proveedores?.TotalCargos ?? 0m);
        // A missing book counts as balanced, so only a book that is present and unbalanced blocks
        // Registrar.
        var cuadran = (r.Clientes?.Cuadra ?? true) && (r.Proveedores?.Cuadra ?? true);

        Estado(emiten
            ? $"Asientos por {totalCargos:N2}. {(cuadran ? "Cuadran." : "NO CUADRAN: no se pueden registrar.")}"
            : "Sin asiento en este periodo — el detalle de abajo dice por qué.");

        // Registrar solo si los libros emiten y cuadran; Imprimir con que
        // emitan.
        _btnRegistrar.Enabled = emiten && cuadran;
        _btnImprimir.Enabled = emiten;
    }

    /// <summary>Formato de moneda y total al pie sobre las columnas de importe (los dos libros).</summary>
    private static void Importes(GridView vista, params string[] campos)
    {
        foreach (var campo in campos)
        {
            // A column that is missing from the view is skipped instead of throwing; the columns
            // come from the table the grid is bound to.
            var columna = vista.Columns[campo];
            if (columna == null)
            {
                continue;
            }

            columna.DisplayFormat.FormatType = FormatType.Numeric;
            columna.DisplayFormat.FormatString = "$#,##0.00";
            // The summary is cleared before adding, because Pintar runs on every query and would
            // otherwise stack duplicate footers.
            columna.Summary.Clear();
            columna.Summary.Add(SummaryItemType.Sum, campo, "{0:$#,##0.00}");
        }
    }

    /// <summary>
    /// Normaliza los renglones del memo a los saltos de línea del sistema:
    /// el memo no muestra bien los saltos sueltos.
    /// </summary>
    private static string Renglones(string? texto)
    {
        // CRLF is turned into LF first so the second replace does not double the existing pairs.
        return (texto ?? "")
            .Replace("\r\n", "\n")
            .Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Estado de la consulta, con tono opcional: sin tono la etiqueta usa su
    /// apariencia normal.
    /// </summary>
    private void Estado(string texto, Color? tono = null)
    {
        _lblEstado.Text = texto;

        if (tono is { } c)
        {
            var (fondo, letra) = ColorSemantico.Suave(c);
            _lblEstado.Appearance.BackColor = fondo;
            _lblEstado.Appearance.ForeColor = letra;
            _lblEstado.Appearance.Options.UseBackColor = true;
            _lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            // Without a tone, the colours from an earlier call are switched off so an old warning
            // colour does not remain.
            _lblEstado.Appearance.Options.UseBackColor = false;
            _lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    #endregion

    #region Acciones

    private void Registrar()
    {
        if (_resultado == null)
        {
            return;
        }

        // The permission is checked on each click, not when the button is enabled.
        if (!RoleGuard.RequirePermission(
                this, "FUNC_CONT_CAPTURA", "Registrar pólizas de terceros"))
        {
            return;
        }

        // La póliza es por mes completo. Las fechas consultadas son las que
        // GUARDÓ Consultar — cambiar la barra después no altera lo ya pintado.
        var desde = _desdeConsultado;
        var hasta = _hastaConsultado;
        // The check uses the stored consulted dates: a partial range such as 1 to 15 March is
        // refused here even if the book balanced, and the message suggests 1 to 31 March.
        if (!PolizaTercerosPlan.EsMesCompleto(desde, hasta))
        {
            // The suggested month comes from the Desde date; the last day is the first of the next
            // month minus one day, so February shows 28 or 29 on its own.
            var mes = new DateTime(desde.Year, desde.Month, 1);
            XtraMessageBox.Show(this,
                "Para REGISTRAR, el rango tiene que ser un mes completo: del primero al último día.\n\n" +
                $"Elija del {mes:dd/MM/yyyy} al {mes.AddMonths(1).AddDays(-1):dd/MM/yyyy} y vuelva a consultar. " +
                "La póliza de este libro es una por mes: registrar una parte dejaría el resto del mes fuera.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var renglones = new List<string>();
        foreach (var (libro, plan) in new[] { (LibroTercero.Clientes, _resultado.Clientes), (LibroTercero.Proveedores, _resultado.Proveedores) })
        {
            if (plan == null || !plan.Emite)
            {
                continue;
            }

            // Each book is registered on its own: a failure or an already-registered month in one
            // book does not stop the other from being attempted, and each gets its own line in the
            // summary.
            var poliza = PolizaTercerosService.Registrar(libro, plan, desde, hasta, out string detalle, _razonConsultada);
            string renglon;
            if (poliza.HasValue)
            {
                // An existing póliza for the month also comes back with a number, so the detail
                // text is what tells a new entry from one that was already there; showing both the
                // same way would report a write that never happened.
                renglon = !PolizaLibro.YaEstaba(detalle)
                    ? $"{libro}: póliza #{poliza}{(detalle.Length > 0 ? " — " + detalle : "")}"
                    : $"{libro}: ese mes YA tenía su póliza (#{poliza}); no se escribió nada. Si hay que rehacerla, " +
                      "anúlela en Consulta de pólizas y vuelva a registrar el mes.";
            }
            else
            {
                renglon = $"{libro}: NO se registró — {detalle}";
            }

            renglones.Add(renglon);
        }

        // Con la razón del consultado, no con la del selector.
        if (renglones.Count > 0 && _razonNombre.Length > 0)
        {
            renglones.Insert(0, "Libro de " + _razonNombre + ":");
        }

        XtraMessageBox.Show(this,
            renglones.Count == 0 ? "No había asiento que registrar." : string.Join("\n", renglones),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Registrar stays off after one attempt, whatever the outcome, so a second click cannot
        // send the same month again; only a new Consultar can turn it back on.
        _btnRegistrar.Enabled = false;
    }

    private void Imprimir()
    {
        if (_resultado == null)
        {
            return;
        }

        // Lo CONSULTADO, no el rango en curso de la barra: el título y las
        // partidas deben ser del mismo periodo.
        var desde = _desdeConsultado;
        var hasta = _hastaConsultado;

        // Una tabla con las partidas de los dos libros, cada una con su libro.
        var datos = new DataTable();
        datos.Columns.Add("Libro", typeof(string));
        datos.Columns.Add("Cuenta", typeof(string));
        datos.Columns.Add("Concepto", typeof(string));
        datos.Columns.Add("Cargo", typeof(decimal));
        datos.Columns.Add("Abono", typeof(decimal));
        // Only books that are present are printed; a book that does not emit is still printed,
        // with whatever entries it has.
        foreach (var (etiqueta, plan) in new[] { ("Clientes", _resultado.Clientes), ("Proveedores", _resultado.Proveedores) })
        {
            if (plan == null)
            {
                continue;
            }

            foreach (var p in plan.Partidas)
            {
                datos.Rows.Add(etiqueta, p.Cuenta, p.Concepto, p.Cargo, p.Abono);
            }
        }

        // Errors from the preview are reported with a folio, and the form stays usable.
        try
        {
            ReporteXtraHelper.MostrarReporte(datos,
                $"Pólizas de clientes y proveedores  ·  {desde:dd/MM/yyyy} a {hasta:dd/MM/yyyy}" +
                (_razonNombre.Length > 0 ? "  ·  " + _razonNombre : ""));
        }
        catch (Exception ex)
        {
            // La falla va a folio.
            ErroresUi.Mostrar(this, nameof(FrmPolizasTerceros) + ".Imprimir",
                "No se pudo abrir la vista previa de las pólizas de clientes y proveedores.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
        }
    }

    #endregion
}

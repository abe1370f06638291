/*
 * Consolidates the ledgers of several checked legal entities (razones sociales) and returns the
 * consolidated trial balance, income statement or balance sheet as a DataTable for the base report
 * form. On load it fills a checked combo from SelectorRazonSocial, or stores a blocking reason in
 * _motivoRazones when reading fails or none exist. Consultar runs ConsolidacionService and keeps
 * the result in _ultimo, which MotivoDelVacio and ResumenDe read later to explain an empty table
 * or to summarize eliminations, balance and warnings. Changing either filter clears the grid, so
 * the user must query again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public sealed class FrmEstadosConsolidados : FrmReporteContableBase
{
    /// <summary>
    /// Used only to format the eliminated amount as currency in ResumenDe.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// Last consolidation result; null before the first query or when Consultar returned early, in
    /// which case ResumenDe uses the base summary.
    /// </summary>
    private Consolidacion? _ultimo;

    /// <summary>
    /// These texts are both the combo options and the keys of the switch in Consultar, so renaming
    /// one changes the label and the branch together.
    /// </summary>
    private const string VerBalanza = "Balanza consolidada";
    private const string VerResultados = "Estado de resultados consolidado";
    private const string VerBalance = "Balance general consolidado";

    public FrmEstadosConsolidados()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _estado.Properties.Items.AddRange(new object[] { VerBalanza, VerResultados, VerBalance });
        // Index 0 makes the trial balance the default view.
        _estado.SelectedIndex = 0;
        // Cambiar qué se consolida vuelve obsoleta la tabla mostrada: así no queda a la vista
        // resuelta para las razones de antes mientras el «Enseñar» ya dice otra cosa.
        _estado.EditValueChanged += Filtro_Cambio;
        _razones.EditValueChanged += Filtro_Cambio;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // El selector de una sola razón social no aplica: aquí se eligen varias en «Razones sociales».
        if (RazonSocial.Parent != null)
            RazonSocial.Parent.Visible = false;

        try
        {
            // Inactive entities are listed too; they are recognised only by the "(inactiva)"
            // suffix of their text.
            var opciones = SelectorRazonSocial.Leer(soloActivas: false);
            _razones.Properties.Items.Clear();
            foreach (var o in opciones)
            {
                // Las activas arrancan marcadas y las inactivas no: es casi siempre el primer caso de uso.
                _razones.Properties.Items.Add(o.Id, o.Texto,
                    o.Texto.EndsWith("(inactiva)", StringComparison.Ordinal) ? CheckState.Unchecked : CheckState.Checked,
                    true);
            }

            // An empty string means nothing blocks a query; any other value makes Consultar return
            // an empty table, and MotivoDelVacio shows this text.
            _motivoRazones = opciones.Count == 0
                ? "Esta base no tiene razones sociales dadas de alta: todo el libro es de una sola y no hay nada que consolidar. " +
                  "Las razones sociales se capturan en Contabilidad → Catálogos → Razones sociales."
                : "";
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Warn($"[FrmEstadosConsolidados] {ex.Message}");
            _motivoRazones = "No se pudieron leer las razones sociales de la base, así que no se sabe en qué libro (de qué RFC) consultar o registrar. " +
                "Cierre y vuelva a abrir esta ventana; si persiste, revise la conexión con el servidor.";
            // The combo is disabled, and the non-empty reason also keeps Consultar from running.
            _razones.Enabled = false;
        }
    }

    private void Filtro_Cambio(object? sender, EventArgs e)
    {
        // Acts only when a result is on screen, so an already empty grid keeps its own status
        // message.
        if (Grid.DataSource == null) return;
        Grid.DataSource = null;
        Estado.Text = "Cambió lo que se consolida o lo que se enseña: presione Consultar.";
    }

    /// <summary>
    /// Las razones sociales marcadas (Id, texto), en el orden en que aparecen en la lista.
    /// </summary>
    private List<(int Id, string Rfc)> Elegidas()
    {
        var lista = new List<(int, string)>();
        foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem item in _razones.Properties.Items)
        {
            if (item.CheckState != CheckState.Checked) continue;
            // Items whose Value is not an int are skipped; the item's description text is what
            // goes in the second slot.
            if (((DevExpress.XtraEditors.Controls.ListBoxItem)item).Value is int id)
                lista.Add((id, item.Description));
        }
        return lista;
    }

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        var elegidas = Elegidas();
        // A load-time reason or no checked entity gives an empty table with _ultimo null, leaving
        // MotivoDelVacio to explain why.
        if (_motivoRazones.Length > 0 || elegidas.Count == 0)
        {
            _ultimo = null;
            return new DataTable();
        }

        // Closing entries are included only for the trial balance; both statements are built with
        // them excluded.
        _ultimo = ConsolidacionService.Consolidar(
            elegidas, ejercicio, desde, hasta,
            _estado.Text == VerBalanza ? CierreEnBalanza.Incluir : CierreEnBalanza.Excluir);

        // The account tree is read on every query and lets EstadosFinancieros group accounts into
        // rubros.
        var arbol = ContabilidadService.LeerArbol();
        // Any text other than the two statements falls through to the trial balance.
        return _estado.Text switch
        {
            VerResultados => TablaResultados(EstadosFinancieros.Resultados(_ultimo.Consolidada, arbol)),
            VerBalance => TablaBalance(EstadosFinancieros.Balance(_ultimo.Consolidada, arbol)),
            _ => TablaBalanza(_ultimo),
        };
    }

    internal static DataTable TablaBalanza(Consolidacion c)
    {
        var t = new DataTable();
        t.Columns.Add("Cuenta", typeof(string));
        t.Columns.Add("Nombre", typeof(string));

        // Una columna por razón social: el nombre puede repetirse (RFCs distintos, mismo nombre
        // impreso) y DataTable no acepta columnas repetidas.
        var colRazon = new List<string>();
        foreach (var r in c.Razones)
        {
            var nombre = r;
            // Example: two entities printed as "ACME" become columns "ACME" and "ACME (2)", and a
            // third becomes "ACME (3)".
            for (var n = 2; t.Columns.Contains(nombre); n++) nombre = $"{r} ({n})";
            t.Columns.Add(nombre, typeof(decimal));
            colRazon.Add(nombre);
        }

        t.Columns.Add("Suma", typeof(decimal));
        t.Columns.Add("Eliminación", typeof(decimal));
        t.Columns.Add("Consolidado", typeof(decimal));

        foreach (var r in c.Renglones)
        {
            var dr = t.NewRow();
            dr["Cuenta"] = r.Cuenta; dr["Nombre"] = r.Nombre;
            // Relies on SaldoPorRazon holding one balance per entity, in the same order as
            // c.Razones.
            for (var i = 0; i < colRazon.Count; i++) dr[colRazon[i]] = r.SaldoPorRazon[i];
            dr["Suma"] = r.Suma; dr["Eliminación"] = r.Eliminacion; dr["Consolidado"] = r.Consolidado;
            t.Rows.Add(dr);
        }

        return t;
    }

    internal static DataTable TablaResultados(EstadoResultados e)
    {
        var t = Estado3();
        foreach (var r in e.Renglones)
            t.Rows.Add(EstadosFinancieros.NombreRubro(r.Rubro), r.Cuenta, r.Nombre, r.Importe);
        // Without Emite only the detail rows are returned, with no totals.
        if (!e.Emite) return t;

        // Totals follow the detail under a marker in the Rubro column, with Cuenta blank and the
        // label in Nombre.
        t.Rows.Add("── RESULTADO ──", "", "Ingresos", e.Ingresos);
        t.Rows.Add("── RESULTADO ──", "", "Costos", e.Costos);
        t.Rows.Add("── RESULTADO ──", "", "Utilidad bruta", e.UtilidadBruta);
        t.Rows.Add("── RESULTADO ──", "", "Gastos", e.Gastos);
        t.Rows.Add("── RESULTADO ──", "", "UTILIDAD NETA", e.UtilidadNeta);
        return t;
    }

    internal static DataTable TablaBalance(BalanceGeneral b)
    {
        var t = Estado3();
        foreach (var r in b.Renglones)
            t.Rows.Add(EstadosFinancieros.NombreRubro(r.Rubro), r.Cuenta, r.Nombre, r.Importe);
        if (!b.Emite) return t;

        t.Rows.Add("── TOTALES ──", "", "Activo", b.Activo);
        t.Rows.Add("── TOTALES ──", "", "Pasivo", b.Pasivo);
        t.Rows.Add("── TOTALES ──", "", "Capital", b.Capital);
        t.Rows.Add("── TOTALES ──", "", "Utilidad del ejercicio", b.UtilidadDelEjercicio);
        t.Rows.Add("── TOTALES ──", "", "Pasivo + capital", b.PasivoMasCapital);
        return t;
    }

    /// <summary>
    /// Both statements share this four-column shape, and the Rows.Add calls pass values in exactly
    /// this order.
    /// </summary>
    private static DataTable Estado3() => new()
    {
        Columns = { { "Rubro", typeof(string) }, { "Cuenta", typeof(string) }, { "Nombre", typeof(string) }, { "Importe", typeof(decimal) } },
    };

    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        // Checked in order: load-time reason, then an empty selection, then the service's own
        // reason.
        if (_motivoRazones.Length > 0) return _motivoRazones;
        if (Elegidas().Count == 0) return "Marque al menos una razón social en «Razones sociales».";
        // The service's Motivo wins when it is non-empty; otherwise a generic no-movements message
        // is shown.
        return _ultimo?.Motivo is { Length: > 0 } m ? m : "Ninguna de las razones sociales elegidas tiene movimientos en el periodo.";
    }

    protected override string ResumenDe(DataTable dt)
    {
        if (_ultimo is null) return base.ResumenDe(dt);
        // Only a positive amount counts as an elimination; zero reads as none.
        var elim = _ultimo.Eliminado > 0m
            ? $"Se eliminaron {_ultimo.Eliminado.ToString("C2", Mx)} de partes relacionadas."
            : "No hubo saldos de partes relacionadas que eliminar.";
        var cuadra = _ultimo.Consolidada.Cuadra
            ? "La consolidada cuadra."
            : "La consolidada NO cuadra: revise las balanzas de cada razón social.";
        // Example: six warnings show the first four joined, followed by " (y 2 más)".
        var avisos = _ultimo.Avisos.Count > 0
            ? " " + string.Join(" ", _ultimo.Avisos.Take(4)) + (_ultimo.Avisos.Count > 4 ? $" (y {_ultimo.Avisos.Count - 4} más)" : "")
            : "";
        // The closing sentence is always added, since intercompany sales and purchases stay in the
        // figures.
        return $"{_ultimo.Razones.Count} razón(es) social(es). {elim} {cuadra}{avisos} " +
               $"No se eliminan las ventas y compras entre las razones sociales: el sistema no las distingue de las demás.";
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the designer container before the base form disposes its own resources.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer
    private IContainer? components;
    private FlowLayoutPanel _piezaRazones = null!;
    private LabelControl _lblRazones = null!;
    private DevExpress.XtraEditors.CheckedComboBoxEdit _razones = null!;
    private FlowLayoutPanel _piezaEstado = null!;
    private LabelControl _lblEstado = null!;
    private ComboBoxEdit _estado = null!;

    /// <summary>
    /// Set in OnLoad; while non-empty it blocks every query.
    /// </summary>
    private string _motivoRazones = "";

    /// <summary>
    /// Both filter panels are added to the base form's Banda; _estado disables free text, so its
    /// value is always one of the three options the switch expects.
    /// </summary>
    private void InitializeComponent()
    {
        _piezaRazones = new FlowLayoutPanel();
        _lblRazones = new LabelControl();
        _razones = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        _piezaEstado = new FlowLayoutPanel();
        _lblEstado = new LabelControl();
        _estado = new ComboBoxEdit();
        Banda.SuspendLayout();
        _piezaRazones.SuspendLayout();
        ((ISupportInitialize)_razones.Properties).BeginInit();
        _piezaEstado.SuspendLayout();
        ((ISupportInitialize)_estado.Properties).BeginInit();
        SuspendLayout();
        // 
        // Banda
        // 
        Banda.Controls.Add(_piezaRazones);
        Banda.Controls.Add(_piezaEstado);
        // 
        // _piezaRazones
        // 
        _piezaRazones.AutoSize = true;
        _piezaRazones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaRazones.Controls.Add(_lblRazones);
        _piezaRazones.Controls.Add(_razones);
        _piezaRazones.Margin = new Padding(0, 0, 10, 4);
        _piezaRazones.Name = "_piezaRazones";
        _piezaRazones.Size = new Size(380, 25);
        _piezaRazones.TabIndex = 6;
        _piezaRazones.WrapContents = false;
        // 
        // _lblRazones
        // 
        _lblRazones.Margin = new Padding(0, 5, 6, 0);
        _lblRazones.Name = "_lblRazones";
        _lblRazones.Size = new Size(84, 15);
        _lblRazones.TabIndex = 0;
        _lblRazones.Text = "Razones sociales:";
        // 
        // _razones
        // 
        _razones.Margin = new Padding(0, 2, 0, 0);
        _razones.Name = "_razones";
        _razones.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
        });
        _razones.Size = new Size(280, 22);
        _razones.TabIndex = 1;
        // 
        // _piezaEstado
        // 
        _piezaEstado.AutoSize = true;
        _piezaEstado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaEstado.Controls.Add(_lblEstado);
        _piezaEstado.Controls.Add(_estado);
        _piezaEstado.Margin = new Padding(0, 0, 10, 4);
        _piezaEstado.Name = "_piezaEstado";
        _piezaEstado.Size = new Size(300, 25);
        _piezaEstado.TabIndex = 7;
        _piezaEstado.WrapContents = false;
        // 
        // _lblEstado
        // 
        _lblEstado.Margin = new Padding(0, 5, 6, 0);
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Size = new Size(40, 15);
        _lblEstado.TabIndex = 0;
        _lblEstado.Text = "Enseñar:";
        // 
        // _estado
        // 
        _estado.Margin = new Padding(0, 2, 0, 0);
        _estado.Name = "_estado";
        _estado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
        });
        _estado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        _estado.Size = new Size(240, 22);
        _estado.TabIndex = 1;
        // 
        // FrmEstadosConsolidados
        // 
        ClientSize = new Size(980, 600);
        Name = "FrmEstadosConsolidados";
        Text = "Estados consolidados";
        Banda.ResumeLayout(false);
        Banda.PerformLayout();
        _piezaRazones.ResumeLayout(false);
        _piezaRazones.PerformLayout();
        ((ISupportInitialize)_razones.Properties).EndInit();
        _piezaEstado.ResumeLayout(false);
        _piezaEstado.PerformLayout();
        ((ISupportInitialize)_estado.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
    #endregion
}

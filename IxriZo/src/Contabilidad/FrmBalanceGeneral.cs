/*
 * Builds the balance sheet report for a period and can set it beside the balance of another
 * period. Consultar builds a trial balance that includes closing entries, turns it into a balance
 * with the account tree, and returns either a table of rows plus totals or, when a comparison is
 * chosen and a comparable period exists, a comparative table. Consultar stores the balance, the
 * trial balance and the comparison note in fields that MotivoDelVacio and ResumenDe then read, so
 * those overrides reflect the most recent query.
 */
using System.Data;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Balance general al periodo: los renglones por rubro, ordenados por cuenta, y los totales del activo, el
/// pasivo, el capital contable y la utilidad del ejercicio; opcionalmente comparado con el balance de otro
/// periodo.
/// </summary>
public sealed class FrmBalanceGeneral : FrmReporteContableBase
{
    /// <summary>
    /// Last balance built by Consultar; null before the first query, and read by MotivoDelVacio and
    /// ResumenDe.
    /// </summary>
    private BalanceGeneral _ultimo;
    private Balanza _balanza;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel _piezaComparar;
    private DevExpress.XtraEditors.LabelControl _lblComparar;
    private DevExpress.XtraEditors.ComboBoxEdit _comparar;

    /// <summary>
    /// Note about the comparison, appended on its own line to the summary when not empty.
    /// </summary>
    private string _comparacionTexto = "";

    /// <summary>
    /// InitializeComponent has to run first: it creates the combo that ConfigurarUi fills.
    /// </summary>
    public FrmBalanceGeneral()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Items are added in the order Opciones(true) returns them, so ComparacionElegida can map
        // the selected index back to the same list.
        foreach (var (_, texto) in ComparativoFinanciero.Opciones(true))
            _comparar.Properties.Items.Add(texto);
        _comparar.SelectedIndex = 0;
    }

    /// <summary>La comparación que dice el combo.</summary>
    private Comparacion ComparacionElegida =>
        ComparativoFinanciero.Opciones(true).ElementAtOrDefault(Math.Max(0, _comparar.SelectedIndex)).Modo;

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        // El balance a la fecha es un corte puro: los renglones de resultados son la utilidad del ejercicio.
        var balanza = ContabilidadService.ArmarBalanza(ejercicio, desde, hasta,
            CierreEnBalanza.Incluir, RazonSocialElegida);
        var arbol = ContabilidadService.LeerArbol(true);
        var bal = EstadosFinancieros.Balance(balanza, arbol);
        _ultimo = bal;
        _balanza = balanza;

        var dt = new DataTable();
        dt.Columns.Add("Rubro", typeof(string));
        dt.Columns.Add("Cuenta", typeof(string));
        dt.Columns.Add("Nombre", typeof(string));
        dt.Columns.Add("Importe", typeof(decimal));
        // Sorts by the numeric value of the heading, then by account in ordinal order, so "110"
        // comes before "1100" and "1102" before "1110".
        foreach (var r in bal.Renglones.OrderBy(x => (int)x.Rubro).ThenBy(x => x.Cuenta, StringComparer.Ordinal))
            dt.Rows.Add(EstadosFinancieros.NombreRubro(r.Rubro), r.Cuenta, r.Nombre, r.Importe);
        // An empty balance with zero profit returns the table with no totals and no comparison,
        // leaving the explanation to MotivoDelVacio and ResumenDe.
        if (bal.Renglones.Count == 0 && bal.UtilidadDelEjercicio == 0) return dt;

        _comparacionTexto = "";
        var comparacion = ComparacionElegida;
        if (comparacion != Comparacion.Ninguna)
        {
            var periodo = ComparativoFinanciero.Periodo(comparacion, ejercicio, desde, hasta,
                                                         true, out var motivo);
            // When no comparable period can be derived, the note gives the reason and the plain
            // table with totals is returned.
            if (periodo is null)
            {
                _comparacionTexto = $"No se comparó: {motivo}";
            }
            else
            {
                var (ejercicioP, desdeP, hastaP) = periodo.Value;
                var balanzaP = ContabilidadService.ArmarBalanza(ejercicioP, desdeP, hastaP,
                    CierreEnBalanza.Incluir, RazonSocialElegida);
                var balP = EstadosFinancieros.Balance(balanzaP, arbol);
                _comparacionTexto = $"Comparado con el balance al {hastaP:dd/MM/yyyy}." +
                                    (balanzaP.Emite ? "" : $" (Ese periodo no tiene pólizas: {balanzaP.Motivo})");
                // The comparative table replaces dt entirely: the rows already added to it are
                // dropped and the totals rows below are never added.
                return EstadoComparativoTabla.Armar(
                    ComparativoFinanciero.Unir(bal.Renglones, balP.Renglones),
                    ("Activo", bal.Activo, balP.Activo), ("Pasivo", bal.Pasivo, balP.Pasivo),
                    ("Capital contable", bal.Capital, balP.Capital),
                    ("Utilidad del ejercicio", bal.UtilidadDelEjercicio, balP.UtilidadDelEjercicio),
                    ("Pasivo + capital + utilidad", bal.PasivoMasCapital, balP.PasivoMasCapital));
            }
        }
        // Totals rows put a marker in the heading column, leave the account empty and carry the
        // label in the name column.
        dt.Rows.Add("── TOTALES ──", "", "Activo", bal.Activo);
        dt.Rows.Add("── TOTALES ──", "", "Pasivo", bal.Pasivo);
        dt.Rows.Add("── TOTALES ──", "", "Capital contable", bal.Capital);
        dt.Rows.Add("── TOTALES ──", "", "Utilidad del ejercicio", bal.UtilidadDelEjercicio);
        dt.Rows.Add("── TOTALES ──", "", "Pasivo + capital + utilidad", bal.PasivoMasCapital);
        return dt;
    }

    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        // When the balance has problems, returns an empty text so that the diagnostic in the
        // summary is the only explanation shown.
        if (_ultimo is { Problemas: { Count: > 0 } })
            return "";                          // lo dice el diagnóstico: que ponga la cuenta y la corrija
        return base.MotivoDelVacio(desde, hasta);
    }

    protected override string ResumenDe(DataTable dt)
    {
        if (_ultimo is null) return base.ResumenDe(dt);
        // Un balance sin pólizas no tiene catálogo que mirar: lo que falta es el asiento, y el diagnóstico
        // del motor daría la lectura de un balance con movimientos y sin renglones.
        if (dt.Rows.Count == 0 && _balanza is { Emite: false })
            return _balanza.Motivo;
        // The engine's diagnostic, followed by the comparison note when there is one.
        return EstadosFinancieros.Diagnostico(_ultimo)
            + (_comparacionTexto.Length > 0 ? "\n" + _comparacionTexto : "");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Places the comparison panel, a label and a closed combo, inside the inherited band, with
    /// layout suspended until every control is set up.
    /// </summary>
    private void InitializeComponent()
    {
            _piezaComparar = new System.Windows.Forms.FlowLayoutPanel();
            _lblComparar = new DevExpress.XtraEditors.LabelControl();
            _comparar = new DevExpress.XtraEditors.ComboBoxEdit();
            Banda.SuspendLayout();
            _piezaComparar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_comparar.Properties).BeginInit();
            SuspendLayout();
            //
            // Banda
            //
            Banda.Controls.Add(_piezaComparar);
            //
            // _piezaComparar
            //
            _piezaComparar.AutoSize = true;
            _piezaComparar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaComparar.Controls.Add(_lblComparar);
            _piezaComparar.Controls.Add(_comparar);
            _piezaComparar.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _piezaComparar.Name = "_piezaComparar";
            _piezaComparar.TabIndex = 6;
            _piezaComparar.WrapContents = false;
            //
            // _lblComparar
            //
            _lblComparar.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblComparar.Name = "_lblComparar";
            _lblComparar.Text = "Comparar con:";
            //
            // _comparar
            //
            _comparar.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _comparar.Name = "_comparar";
            _comparar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _comparar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _comparar.Size = new System.Drawing.Size(220, 20);
            _comparar.TabIndex = 1;
            //
            // FrmBalanceGeneral
            //
            ClientSize = new System.Drawing.Size(980, 600);
            Name = "FrmBalanceGeneral";
            Text = "Balance general";
            Banda.ResumeLayout(false);
            Banda.PerformLayout();
            _piezaComparar.ResumeLayout(false);
            _piezaComparar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_comparar.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
}

/*
 * Builds the income statement for the base report form. Consultar builds a trial balance for the
 * chosen company with CierreEnBalanza.Excluir and derives the results over the tree of active
 * accounts. It returns the lines ordered by heading and account, followed by five totals rows.
 * When a comparison period resolves, it returns a side-by-side table from EstadoComparativoTabla
 * instead. The statement, trial balance and range are kept in fields that MotivoDelVacio and
 * ResumenDe read, so their text reflects the last Consultar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// El estado de resultados del periodo: ingresos, costo, utilidad bruta,
/// gastos y utilidad neta, con cada cuenta bajo su rubro y, si se elige, la
/// comparación contra otro periodo.
/// </summary>
public sealed class FrmEstadoResultados : FrmReporteContableBase
{
    /// <summary>
    /// Null until the first Consultar; ResumenDe then falls back to the base summary.
    /// </summary>
    private EstadoResultados? _ultimo;

    // Para decir por qué la pantalla se quedó vacía: sin movimiento en el
    // rango, o una balanza que no se emite.
    private IxriZo.Core.Contabilidad.Balanza? _balanza;
    private DateTime _desde, _hasta;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel _piezaComparar;
    private DevExpress.XtraEditors.LabelControl _lblComparar;
    private DevExpress.XtraEditors.ComboBoxEdit _comparar;
    /// <summary>
    /// Reset only after rows are found. An empty result returns before the reset, but ResumenDe's
    /// empty branch never reads this text.
    /// </summary>
    private string _comparacionTexto = "";

    public FrmEstadoResultados()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Contra qué periodo se le compara.
        foreach (var (_, titulo) in ComparativoFinanciero.Opciones(esBalance: false))
            _comparar.Properties.Items.Add(titulo);
        _comparar.SelectedIndex = 0;
    }

    /// <summary>
    /// Math.Max turns -1, meaning nothing selected, into 0. An index past the end yields the
    /// default tuple and its default Modo.
    /// </summary>
    private Comparacion ComparacionElegida =>
        ComparativoFinanciero.Opciones(esBalance: false)
            .ElementAtOrDefault(Math.Max(0, _comparar.SelectedIndex)).Modo;

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        // Both periods use the same CierreEnBalanza.Excluir and company, so the two statements
        // compare like with like.
        var balanza = ContabilidadService.ArmarBalanza(ejercicio, desde, hasta, CierreEnBalanza.Excluir,
            RazonSocialElegida);
        var arbol = ContabilidadService.LeerArbol(soloActivas: true);

        // El resultado (y, con él, la utilidad neta) sale de la balanza.
        var resultados     = EstadosFinancieros.Resultados(balanza, arbol);
        // Stored before any early return so the summary and empty-reason methods see this query
        // even when it has no lines.
        _ultimo            = resultados;
        _balanza           = balanza;
        _desde             = desde;
        _hasta             = hasta;

        var dt = new DataTable();
        dt.Columns.Add("Rubro",   typeof(string));
        dt.Columns.Add("Cuenta",  typeof(string));
        dt.Columns.Add("Nombre",  typeof(string));
        dt.Columns.Add("Importe", typeof(decimal));

        // Ordinal ordering ignores culture: "510" sorts before "5100", and "5100" before "5200".
        foreach (var r in resultados.Renglones.OrderBy(x => (int)x.Rubro).ThenBy(x => x.Cuenta,
                     StringComparer.Ordinal))
        {
            dt.Rows.Add(EstadosFinancieros.NombreRubro(r.Rubro), r.Cuenta, r.Nombre, r.Importe);
        }

        // Without lines there are no totals and no comparison; the grid stays empty and ResumenDe
        // explains why.
        if (resultados.Renglones.Count == 0) return dt;

        _comparacionTexto = "";

        var comparacion = ComparacionElegida;
        if (comparacion != Comparacion.Ninguno)
        {
            var periodo = ComparativoFinanciero.Periodo(comparacion, ejercicio, desde, hasta,
                esBalance: false, out string error);

            // A null period falls through to the plain table with the error in the summary.
            if (periodo is { } elegido)
            {
                var balanzaOtra = ContabilidadService.ArmarBalanza(elegido.Ejercicio, elegido.Desde,
                    elegido.Hasta, CierreEnBalanza.Excluir, RazonSocialElegida);
                var otro = EstadosFinancieros.Resultados(balanzaOtra, arbol);

                _comparacionTexto =
                    $"Comparado con {ComparativoFinanciero.Titulo(comparacion, elegido.Desde, elegido.Hasta)}: " +
                    $"utilidad neta {otro.UtilidadNeta:N2}." +
                    (balanzaOtra.Emite ? "" : " (Ese periodo no tiene pólizas: " + balanzaOtra.Motivo + ")");

                // This table replaces the plain one, and the five totals go in as label, current
                // and other.
                return EstadoComparativoTabla.Armar(
                    ComparativoFinanciero.Unir(resultados.Renglones, otro.Renglones),
                    ("Ingresos",        resultados.Ingresos,        otro.Ingresos),
                    ("Costo de ventas", resultados.Costos,          otro.Costos),
                    ("Utilidad bruta",  resultados.UtilidadBruta,   otro.UtilidadBruta),
                    ("Gastos",          resultados.Gastos,          otro.Gastos),
                    ("UTILIDAD NETA",   resultados.UtilidadNeta,    otro.UtilidadNeta));
            }

            _comparacionTexto = "No se comparó: " + error;
        }

        // Los totales, al final de la tabla.
        dt.Rows.Add("── TOTALES ──", "", "Ingresos",        resultados.Ingresos);
        dt.Rows.Add("── TOTALES ──", "", "Costo de ventas", resultados.Costos);
        dt.Rows.Add("── TOTALES ──", "", "Utilidad bruta",  resultados.UtilidadBruta);
        dt.Rows.Add("── TOTALES ──", "", "Gastos",          resultados.Gastos);
        dt.Rows.Add("── TOTALES ──", "", "UTILIDAD NETA",   resultados.UtilidadNeta);

        return dt;
    }

    /// <summary>
    /// When accounts were left out, the empty-reason is blank because ResumenDe already carries
    /// that warning.
    /// </summary>
    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
        => _ultimo is { Problemas.Count: > 0 } ? "" : base.MotivoDelVacio(desde, hasta);

    protected override string ResumenDe(DataTable dt)
    {
        // Sin estado todavía, el resumen de la base; con él, la utilidad y las
        // cuentas que quedaron fuera.
        if (_ultimo is null) return base.ResumenDe(dt);

        string aviso = _ultimo.Problemas.Count == 0
            ? ""
            : $"ATENCIÓN: {_ultimo.Problemas.Count} cuenta(s) con movimientos en el periodo quedaron " +
              "FUERA y la utilidad está incompleta: " + EstadosFinancieros.ListaDeFuera(_ultimo.Problemas, 5);

        if (dt.Rows.Count == 0)
        {
            // A trial balance that does not emit gives only its Motivo, without the left-out
            // warning.
            if (_balanza is not null && !_balanza.Emite) return _balanza.Motivo;

            return $"Ninguna cuenta de resultados se movió del {_desde:dd/MM/yyyy} al " +
                   $"{_hasta:dd/MM/yyyy}: el libro no tiene ingresos, costos ni gastos en ese rango." +
                   (aviso.Length > 0 ? "\n" + aviso : "");
        }

        // N2 follows the current culture; for example, 1234.5 shows as "1,234.50" where the comma
        // groups thousands.
        return $"Ingresos {_ultimo.Ingresos:N2}  −  costo {_ultimo.Costos:N2}  −  gastos {_ultimo.Gastos:N2}  " +
               $"=  UTILIDAD NETA {_ultimo.UtilidadNeta:N2}"
               + (_comparacionTexto.Length > 0 ? "\n" + _comparacionTexto : "")
               + (aviso.Length > 0 ? "\n" + aviso : "");
    }

    #region Código generado por el Diseñador de Windows Forms

    /// <summary>
    /// Limpiar los recursos que se estén usando.
    /// </summary>
    /// <param name="disposing">
    /// true si los recursos administrados se deben desechar; false en caso contrario.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            this._piezaComparar = new System.Windows.Forms.FlowLayoutPanel();
            this._lblComparar = new DevExpress.XtraEditors.LabelControl();
            this._comparar = new DevExpress.XtraEditors.ComboBoxEdit();
            this.Banda.SuspendLayout();
            this._piezaComparar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._comparar.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // Banda
            // 
            this.Banda.Controls.Add(this._piezaComparar);
            // 
            // _piezaComparar
            // 
            this._piezaComparar.AutoSize = true;
            this._piezaComparar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaComparar.Controls.Add(this._lblComparar);
            this._piezaComparar.Controls.Add(this._comparar);
            this._piezaComparar.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaComparar.Name = "_piezaComparar";
            this._piezaComparar.TabIndex = 6;
            this._piezaComparar.WrapContents = false;
            // 
            // _lblComparar
            // 
            this._lblComparar.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblComparar.Name = "_lblComparar";
            this._lblComparar.Text = "Comparar con:";
            // 
            // _comparar
            // 
            this._comparar.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._comparar.Name = "_comparar";
            this._comparar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._comparar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._comparar.Size = new System.Drawing.Size(220, 20);
            this._comparar.TabIndex = 1;
            // 
            // FrmEstadoResultados
            // 
            this.ClientSize = new System.Drawing.Size(980, 600);
            this.Name = "FrmEstadoResultados";
            this.Text = "Estado de resultados";
            this.Banda.ResumeLayout(false);
            this.Banda.PerformLayout();
            this._piezaComparar.ResumeLayout(false);
            this._piezaComparar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._comparar.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    #endregion
}

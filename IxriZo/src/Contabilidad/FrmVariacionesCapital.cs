using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraPrinting;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Estado de variaciones en el capital contable. Ver
/// <see cref="VariacionesCapital"/>.
/// </summary>
public sealed class FrmVariacionesCapital : FrmReporteContableBase
{
    /// <summary>
    /// Null until the first query runs.
    /// </summary>
    private EstadoVariacionesCapital? _ultimo;
    private IContainer? components;

    /// <summary>
    /// Constructor vacío, exigido por el diseñador de Visual Studio.
    /// </summary>
#pragma warning disable CS8618
    public FrmVariacionesCapital()
    {
        InitializeComponent();
    }
#pragma warning restore CS8618

    protected override DataTable Consultar(int ejercicio, DateTime desde,
                                           DateTime hasta)
    {
        var razon = RazonSocialElegida;

        // Dos balanzas: la COMPLETA (cierre incluido) y la LIMPIA (cierre
        // excluido), junto con el árbol de cuentas.
        var completa = ContabilidadService.ArmarBalanza(
            ejercicio, desde, hasta, CierreEnBalanza.Incluir, razon);
        // The clean trial balance leaves out closing entries; both balances feed the statement
        // together.
        var limpia = ContabilidadService.ArmarBalanza(
            ejercicio, desde, hasta, CierreEnBalanza.Excluir, razon);
        var estado = VariacionesCapital.Construir(
            completa, limpia, ContabilidadService.LeerArbol(true));

        // Kept so the footer and summary can explain a later empty table; it is overwritten on
        // every query.
        _ultimo = estado;
        return Tabla(estado);
    }

    /// <summary>
    /// Tabla del reporte. El renglón final totaliza; si el estado no se
    /// emite, la tabla se devuelve VACÍA y el pie explica el porqué.
    /// </summary>
    internal static DataTable Tabla(EstadoVariacionesCapital v)
    {
        var dt = new DataTable();
        dt.Columns.Add("Cuenta", typeof(string));
        dt.Columns.Add("Nombre", typeof(string));
        dt.Columns.Add("SaldoInicial", typeof(decimal));
        dt.Columns.Add("Aumentos", typeof(decimal));
        dt.Columns.Add("Disminuciones", typeof(decimal));
        dt.Columns.Add("SaldoFinal", typeof(decimal));

        // A statement that is not issued yields only the columns, never a lone total row, so the
        // footer can explain the empty result.
        if (!v.Emite || v.Renglones.Count == 0)
            return dt;

        foreach (var r in v.Renglones)
        {
            dt.Rows.Add(r.Cuenta, r.Nombre, r.SaldoInicial, r.Aumentos,
                        r.Disminuciones, r.SaldoFinal);
        }

        // The total row goes last and uses the statement's totals as given, not sums of the rows
        // above.
        dt.Rows.Add("── TOTAL ──", "Capital contable",
                    v.TotalInicial, v.TotalAumentos,
                    v.TotalDisminuciones, v.TotalFinal);
        return dt;
    }

    /// <summary>
    /// El pie, cuando no hay datos que mostrar, explica el <b>porqué</b>.
    /// </summary>
    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        // Si hubo resultados, el estado ya dice si se emite.
        if (_ultimo is { Emite: true })
            return VariacionesCapital.Diagnostico(_ultimo);

        // Sin estado emitible: el motivo de la base o, si no hay, el del estado.
        var motivo = base.MotivoDelVacio(desde, hasta);
        // If the base gives no reason, fall back to the last statement's own reason; with no
        // statement yet the footer gets an empty string.
        return motivo.Length > 0 ? motivo : _ultimo?.Motivo ?? "";
    }

    /// <summary>
    /// Usa el diagnóstico del estado y, si no hay estado, el genérico.
    /// </summary>
    protected override string ResumenDe(DataTable dt)
    {
        // Before the first query there is no statement, so the generic summary of the base is
        // used.
        return _ultimo != null
            ? VariacionesCapital.Diagnostico(_ultimo)
            : base.ResumenDe(dt);
    }

    protected override void Dispose(bool disposing)
    {
        // Only managed components are released, and only when called from Dispose rather than from
        // the finalizer.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        ClientSize = new Size(980, 600);
        Name = "FrmVariacionesCapital";
        Text = "Estado de variaciones en el capital contable";
        ResumeLayout(false);
        PerformLayout();
    }
}

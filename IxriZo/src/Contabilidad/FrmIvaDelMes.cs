using System.Data;
using System.Globalization;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>Reporte del IVA del mes: lo trasladado, lo acreditable y el resultado (pagar o a favor).</summary>
public sealed partial class FrmIvaDelMes : FrmReporteContableBase
{
    /// <summary>El desglose del último cálculo, para rotular el texto de avisos/diagnóstico.</summary>
    private EstadoIvaMes? _ultimo;

    public FrmIvaDelMes()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Por omisión el mes en curso, del día primero a hoy.
        var hoy = HorarioSistema.Ahora().Date;
        // The range defaults to the current month, from its first day up to today.
        Desde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta.DateTime = hoy;
    }

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        EstadoIvaMes e = ContabilidadIvaService.Calcular(ejercicio, desde, hasta,
            RazonSocialElegida);
        // Kept so MotivoDelVacio and ResumenDe describe this same calculation; it is replaced on
        // every query.
        _ultimo = e;
        return Tabla(e);
    }

    /// <summary>
    /// El resultado se presenta en renglones, y el último es la respuesta: cuánto se paga o cuánto
    /// queda a favor. Los resultados que NO son IVA (retenciones de ISR, otros impuestos retenidos) se
    /// rotulan así, para que no se confundan con el IVA.
    /// </summary>
    internal static DataTable Tabla(EstadoIvaMes e)
    {
        DataTable t = new();
        t.Columns.Add("Concepto", typeof(string));
        t.Columns.Add("Cuenta", typeof(string));
        t.Columns.Add("Nombre", typeof(string));
        t.Columns.Add("Importe", typeof(decimal));

        // When the calculation does not emit, the table keeps its columns but has no rows, so
        // MotivoDelVacio can show e.Motivo instead of the generic empty message.
        if (!e.Emite)
            return t;

        // ── El IVA (lo único que se determina y se paga como IVA) ─────────────────────────────────
        foreach (RenglonIvaMes r in e.Detalle)
            t.Rows.Add(IvaDelMes.NombreConcepto(r.Concepto), r.Cuenta, r.Nombre, r.Importe);

        const string grupo = "── RESULTADO ──";
        t.Rows.Add(grupo, "", "IVA trasladado cobrado (causado)", e.Trasladado);
        t.Rows.Add(grupo, "", "IVA acreditable pagado", e.Acreditable);
        // Exactly one of the two lines appears: a zero result counts as a charge, so it shows "IVA
        // A CARGO" and never "A FAVOR".
        if (e.Resultado >= 0)
            t.Rows.Add(grupo, "", "IVA A CARGO", e.ACargo);
        else
            t.Rows.Add(grupo, "", "IVA A FAVOR", e.SaldoAFavor);

        // Retentions and pending amounts appear only when they are nonzero, so a month without
        // them adds no empty rows.
        if (e.Retenido != 0m)
            t.Rows.Add(grupo, "", "IVA retenido a enterar", e.Retenido);
        if (e.IsrRetenido != 0m)
            t.Rows.Add(grupo, "", "ISR retenido a enterar (honorarios y arrendamiento; no es IVA)",
                e.IsrRetenido);
        if (e.OtrasRetenciones != 0m)
            t.Rows.Add(grupo, "", "Otros impuestos retenidos a enterar (ISR de otros pagos e " +
                "impuestos locales; no es IVA)", e.OtrasRetenciones);

        if (e.NoCobradoAlFinal != 0m)
            t.Rows.Add("── PENDIENTE PARA MESES SIGUIENTES ──", "",
                "IVA trasladado no cobrado (se causa al cobrar)",    e.NoCobradoAlFinal);
        if (e.PendienteAlFinal != 0m)
            t.Rows.Add("── PENDIENTE PARA MESES SIGUIENTES ──", "",
                "IVA pendiente de acreditar (se acredita al pagar; el retenido, al enterarlo)",
                e.PendienteAlFinal);
        if (e.AFavorAlInicio != 0m)
            t.Rows.Add("── PENDIENTE PARA MESES SIGUIENTES ──", "",
                "Saldo a favor al inicio del periodo (113.01)",      e.AFavorAlInicio);
        if (e.PorPagarAlFinal != 0m)
            t.Rows.Add("── PENDIENTE PARA MESES SIGUIENTES ──", "",
                "IVA por pagar al final del periodo (213.01)",       e.PorPagarAlFinal);

        // Las pólizas de determinación o de pago ya registradas, cada una con su importe neto
        // (por pagar menos a favor).
        foreach (PolizaDeterminacionIva p in e.Determinaciones)
            t.Rows.Add("── DETERMINACIÓN REGISTRADA ──", p.Folio,
                p.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " · " +
                (p.EsDeterminacion ? "determinación (por pagar − a favor)"
                                   : "pago o compensación (por pagar − a favor)"),
                p.PorPagar - p.AFavor);

        // El folio va en su propia columna, fuera del texto.
        foreach (GastoIvaPendiente g in e.GastosPendientes)
            t.Rows.Add("── GASTOS CON IVA PENDIENTE ──", g.Folio,
                $"{g.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} · " +
                $"{(g.Proveedor.Length == 0 ? "sin proveedor" : g.Proveedor)} · " +
                $"total {g.Total.ToString("N2", CultureInfo.InvariantCulture)} · " +
                (g.PorRetencion ? "IVA retenido: se acredita al enterarlo" : "a crédito: espera su pago"),
                g.Iva);

        return t;
    }

    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        EstadoIvaMes? e = _ultimo;
        return e is not null && !e.Emite ? e.Motivo : base.MotivoDelVacio(desde, hasta);
    }

    /// <summary>El diagnóstico del último cálculo, si lo hay.</summary>
    protected override string ResumenDe(DataTable dt) =>
        _ultimo is null ? base.ResumenDe(dt) : IvaDelMes.Diagnostico(_ultimo);
}

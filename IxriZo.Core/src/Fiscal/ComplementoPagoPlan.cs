namespace IxriZo.Core.Fiscal;

/// <summary>
/// La aritmética del saldo de una factura PPD para su complemento de pago, y el plan de un
/// complemento con varios pagos: cada pago, en el orden en que se capturó, se aplica a sus
/// facturas sobre el saldo que les dejó el anterior, con su número de parcialidad.
/// </summary>
public static class ComplementoPagoPlan
{
    /// <summary>A centavos, con los medios hacia arriba.</summary>
    public static decimal Redondear(decimal importe) => Math.Round(importe, 2, MidpointRounding.AwayFromZero);

    /// <summary>Lo que le falta por cobrar a la factura: el total menos lo pagado con complemento timbrado y las notas de crédito; nunca negativo.</summary>
    public static decimal SaldoVigente(decimal total, decimal pagado, decimal notasCredito)
        => Math.Max(0m, Redondear(total - pagado - notasCredito));

    /// <summary>Una factura timbrada PPD con lo que ya se amparó de ella.</summary>
    public sealed class Documento
    {
        public int IdFactura { get; init; }
        public string Uuid { get; init; } = string.Empty;
        public string MonedaDR { get; init; } = "MXN";
        public decimal TotalDocumento { get; init; }
        /// <summary>Lo pagado con complementos timbrados antes.</summary>
        public decimal PagadoPrevio { get; init; }
        public decimal NotasCredito { get; init; }
        public int ParcialidadesPrevias { get; init; }
    }

    /// <summary>Lo que un pago abona a una factura.</summary>
    public sealed class Aplicacion
    {
        public int IdFactura { get; init; }
        public decimal Monto { get; init; }
    }

    /// <summary>Un pago capturado con sus aplicaciones.</summary>
    public sealed class Pago
    {
        public int OrdenCaptura { get; init; }
        public DateTime FechaPago { get; init; }
        public string FormaPago { get; init; } = string.Empty;
        public string Moneda { get; init; } = "MXN";
        public decimal TipoCambio { get; init; } = 1m;
        public IReadOnlyList<Aplicacion> Aplicaciones { get; init; } = Array.Empty<Aplicacion>();
    }

    /// <summary>Un documento relacionado del pago, con su parcialidad y saldos.</summary>
    public sealed class DocumentoPlaneado
    {
        public int IdFactura { get; init; }
        public string Uuid { get; init; } = string.Empty;
        public string MonedaDR { get; init; } = "MXN";
        public int NumParcialidad { get; init; }
        public decimal ImpSaldoAnt { get; init; }
        public decimal ImpPagado { get; init; }
        public decimal ImpSaldoInsoluto { get; init; }
    }

    /// <summary>Un pago del complemento: su número (desde 1), sus datos y sus documentos.</summary>
    public sealed class PagoPlaneado
    {
        public int Orden { get; init; }
        public int OrdenCaptura { get; init; }
        public DateTime FechaPago { get; init; }
        public string FormaPago { get; init; } = string.Empty;
        public string Moneda { get; init; } = "MXN";
        public decimal TipoCambio { get; init; } = 1m;
        /// <summary>La suma de lo pagado a sus documentos.</summary>
        public decimal Monto { get; init; }
        public IReadOnlyList<DocumentoPlaneado> Documentos { get; init; } = Array.Empty<DocumentoPlaneado>();
    }

    /// <summary>Por qué una aplicación o un pago quedó fuera.</summary>
    public enum MotivoOmision
    {
        FacturaNoElegible,
        ImporteNoPositivo,
        SinSaldo,
        MonedaDistinta,
        PagoSinFacturas,
    }

    /// <summary>Lo que quedó fuera; IdFactura 0 cuando es el pago completo.</summary>
    public sealed record Omision(int OrdenCaptura, int IdFactura, MotivoOmision Motivo);

    /// <summary>El complemento planeado.</summary>
    public sealed class Plan
    {
        public IReadOnlyList<PagoPlaneado> Pagos { get; init; } = Array.Empty<PagoPlaneado>();
        public IReadOnlyList<Omision> Omitidos { get; init; } = Array.Empty<Omision>();
        /// <summary>Algún importe se bajó al saldo de su factura.</summary>
        public bool HayRecortes { get; init; }
        public decimal MontoTotalPagos => Redondear(Pagos.Sum(p => p.Monto));
        public bool Vacio => Pagos.Count == 0;
    }

    /// <summary>
    /// Aplica los pagos, en su orden de captura, a los saldos de las facturas. Un importe mayor
    /// que el saldo se baja al saldo; una aplicación sin factura elegible, sin importe, sin saldo
    /// o en otra moneda queda fuera, y un pago sin documentos también.
    /// </summary>
    public static Plan Calcular(IReadOnlyList<Documento> documentos, IReadOnlyList<Pago> pagos)
    {
        var porId = new Dictionary<int, Documento>();
        foreach (var d in documentos) if (!porId.ContainsKey(d.IdFactura)) porId[d.IdFactura] = d;
        var saldo = porId.Values.ToDictionary(d => d.IdFactura, d => SaldoVigente(d.TotalDocumento, d.PagadoPrevio, d.NotasCredito));
        var parcialidad = porId.Values.ToDictionary(d => d.IdFactura, d => d.ParcialidadesPrevias);
        var planeados = new List<PagoPlaneado>();
        var omitidos = new List<Omision>();
        var recortes = false;

        foreach (var p in pagos.OrderBy(x => x.OrdenCaptura))
        {
            var docs = new List<DocumentoPlaneado>();
            foreach (var a in p.Aplicaciones ?? Array.Empty<Aplicacion>())
            {
                if (!porId.TryGetValue(a.IdFactura, out var d)) { omitidos.Add(new Omision(p.OrdenCaptura, a.IdFactura, MotivoOmision.FacturaNoElegible)); continue; }
                var monto = Redondear(a.Monto);
                if (monto <= 0m) { omitidos.Add(new Omision(p.OrdenCaptura, a.IdFactura, MotivoOmision.ImporteNoPositivo)); continue; }
                if (!string.Equals((p.Moneda ?? "MXN").Trim(), (d.MonedaDR ?? "MXN").Trim(), StringComparison.OrdinalIgnoreCase))
                { omitidos.Add(new Omision(p.OrdenCaptura, a.IdFactura, MotivoOmision.MonedaDistinta)); continue; }
                var antes = saldo[a.IdFactura];
                if (antes <= 0m) { omitidos.Add(new Omision(p.OrdenCaptura, a.IdFactura, MotivoOmision.SinSaldo)); continue; }
                var pagado = Math.Min(monto, antes);
                recortes |= pagado < monto;
                saldo[a.IdFactura] = Redondear(antes - pagado);
                parcialidad[a.IdFactura]++;
                docs.Add(new DocumentoPlaneado
                {
                    IdFactura = d.IdFactura, Uuid = d.Uuid, MonedaDR = d.MonedaDR,
                    NumParcialidad = parcialidad[a.IdFactura],
                    ImpSaldoAnt = antes, ImpPagado = pagado, ImpSaldoInsoluto = saldo[a.IdFactura],
                });
            }
            if (docs.Count == 0) { omitidos.Add(new Omision(p.OrdenCaptura, 0, MotivoOmision.PagoSinFacturas)); continue; }
            planeados.Add(new PagoPlaneado
            {
                Orden = planeados.Count + 1, OrdenCaptura = p.OrdenCaptura, FechaPago = p.FechaPago,
                FormaPago = p.FormaPago, Moneda = p.Moneda, TipoCambio = p.TipoCambio,
                Monto = Redondear(docs.Sum(x => x.ImpPagado)), Documentos = docs,
            });
        }
        return new Plan { Pagos = planeados, Omitidos = omitidos, HayRecortes = recortes };
    }

    /// <summary>El motivo de una omisión, para el mensaje.</summary>
    public static string DescribirOmision(MotivoOmision motivo) => motivo switch
    {
        MotivoOmision.FacturaNoElegible => "la factura no es una factura timbrada PPD de este cliente",
        MotivoOmision.ImporteNoPositivo => "el importe aplicado no es mayor que cero",
        MotivoOmision.SinSaldo => "la factura ya no tiene saldo por cobrar",
        MotivoOmision.MonedaDistinta => "el pago está en otra moneda que la factura",
        _ => "el pago no quedó aplicado a ninguna factura",
    };
}

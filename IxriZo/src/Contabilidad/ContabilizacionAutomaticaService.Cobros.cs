using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    // Las lecturas y escrituras de la pasada de cobros de clientes (.CobrosClientes), en la forma en que las llama.

    /// Folio, fecha y cancelación de las facturas directas dadas (las que aún no tienen póliza).
    private static string FacturasSinLibroSql(ContabilizacionAutomaticaSql.OpcionesFacturasDirectas o, string facturas)
        => ContabilizacionAutomaticaSql.FacturasDirectasPorId(o, facturas);

    /// Una factura directa sin póliza: su folio (serie y folio), su fecha y si está cancelada.
    private static void LeerFacturasSinLibro(SqlDataReader rd, Dictionary<int, (string, DateTime, bool)> facturas)
        => facturas[Convert.ToInt32(rd["IdFactura"])] = (
            ((rd["Serie"]?.ToString()?.Trim() ?? "") + (rd["Folio"]?.ToString()?.Trim() ?? "")).Trim(),
            Convert.ToDateTime(rd["Fecha"]), Convert.ToBoolean(rd["Cancelada"]));

    /// El IVA no cobrado que la póliza del documento dejó, por tasa y cuenta puente, con lo que
    /// los cobros anteriores ya reclasificaron de cada tasa.
    private static List<IvaNoCobradoVenta> IvaNoCobradoDeVenta(IReadOnlyList<PartidaIngreso> partidas, int venta,
        Dictionary<(int, decimal), decimal> reclasificado)
        => partidas.Select(p => (p, tasa: PolizaIngresosPlan.TasaDeConceptoNoCobrado(p.Concepto)))
            .Where(x => x.tasa.HasValue && x.p.Abono > 0m)
            .GroupBy(x => (tasa: x.tasa!.Value, cuenta: x.p.Cuenta))
            .Select(g => new IvaNoCobradoVenta(g.Key.tasa, g.Key.cuenta, g.Sum(x => x.p.Abono),
                reclasificado.TryGetValue((venta, g.Key.tasa), out var ya) ? ya : 0m))
            .ToList();

    /// Partida de dinero del cobro: el cargo al destino del dinero (caja, banco, terminal o
    /// plataforma); no lo son el IVA que se reclasifica ni la parte del canje de puntos.
    private static bool EsPartidaDeDinero(PartidaIngreso p, Dictionary<string, string> roles)
        => p.Cargo > 0m && PolizaIngresosPlan.TasaDeConceptoNoCobrado(p.Concepto) is null
           && p.Cuenta != Cuenta(roles, "PUNTOS_CANJEADOS");

    /// Anota, en la transacción de la póliza del cobro, en qué ventas se aplicó el cobro a cuenta
    /// y el IVA que cada aplicación pasó a cobrado (CobrosACuentaAplicados).
    private static void RegistrarAplicaciones(SqlConnection cnn, SqlTransaction trx, int idPoliza, CobroCliente c,
        List<(AplicacionCobroACuenta abono, List<ReclasificacionIva> reclas)> aplicaciones)
    {
        foreach (var (abono, reclas) in aplicaciones)
        {
            var asiento = reclas.SelectMany(x => new[]
            {
                new PartidaIngreso(x.CuentaNoCobrado, PolizaIngresosPlan.ConceptoNoCobrado(x.Tasa), x.Importe, 0m),
                new PartidaIngreso(x.CuentaTrasladado, PolizaIngresosPlan.ConceptoTrasladado(x.Tasa) + " (cobrado)", 0m, x.Importe),
            }).ToList();
            using var cmd = new SqlCommand(CobroACuentaSql.Insertar, cnn, trx);
            cmd.Parameters.AddWithValue("@m", c.IdMovimiento);
            cmd.Parameters.AddWithValue("@td", abono.Tipo);
            cmd.Parameters.AddWithValue("@v", abono.IdVenta);
            cmd.Parameters.AddWithValue("@p", idPoliza);
            cmd.Parameters.AddWithValue("@i", abono.Importe);
            cmd.Parameters.AddWithValue("@a", ContabilizacionAutomatica.Serializar(asiento));
            cmd.ExecuteNonQuery();
        }
    }
}

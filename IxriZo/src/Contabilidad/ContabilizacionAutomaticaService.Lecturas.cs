using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    // Las lecturas por tienda y por documento de cada pasada, en la forma en que las llaman;
    // el trabajo lo hacen, donde las hay, las de estado por ref (.Auxiliares).

    /// ¿La venta del documento del anticipo ya está en el libro?
    private static bool DocEnLibro(SqlConnection cnn, ContabilizacionAutomaticaSql.OpcionesAnticipos o, string sello, int doc)
    {
        var e = new EstadoAnticipos { cnn = cnn, o = o };
        return VentaEnLibro(sello, doc, ref e);
    }

    /// Total, IVA y tasas del pedido o nota de lavandería, leídos una vez por documento.
    private static DocumentoAnticipo DocumentoDe(SqlConnection cnn, ContabilizacionAutomaticaSql.OpcionesAnticipos o,
        Dictionary<(string, int), DocumentoAnticipo> docCache, string sello, int doc)
    {
        var e = new EstadoAnticipos { cnn = cnn, o = o, docCache = docCache };
        return DocumentoDeAnticipo(sello, doc, ref e);
    }

    /// Recibos de anticipo ya contabilizados del documento, leídos una vez por documento.
    private static List<(decimal, decimal, decimal)> RecibosDe(SqlConnection cnn,
        Dictionary<(string, int), List<(decimal, decimal, decimal)>> recibosCache, string sello, int doc)
    {
        var e = new EstadoAnticipos { cnn = cnn, recibosCache = recibosCache };
        return RecibosDeAnticipo(sello, doc, ref e);
    }

    /// Cuentas de ingresos de la tienda y la de clientes, leídas una vez por tienda.
    private static (CuentasIngresos Cuentas, string CuentaContrapartida) CuentasIngresosDe(int? tienda, Resultado r,
        SqlConnection cnn, Dictionary<int, (CuentasIngresos, string)> cache)
    {
        var e = new EstadoClientes { cnn = cnn, r = r, cache = cache };
        return CuentasDeClientes(tienda, ref e);
    }

    /// Cuentas de ingresos de la tienda con la de Descuentos sobre ventas; el segundo valor es
    /// el rol que falta ("" si está), leídas una vez por tienda.
    private static (CuentasIngresos Cuentas, string Rol) CuentasDelRenglon(SqlConnection cnn, IEnumerable<decimal> tasas,
        Dictionary<int, (CuentasIngresos Cuentas, string Rol)> cache, int? tienda)
    {
        int k = tienda ?? 0;
        if (cache.TryGetValue(k, out var ya)) return ya;
        var m = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda);
        var c = PolizaPeriodoService.CuentasIngresosDesde(m, tasas, Array.Empty<decimal>(), new List<string>());
        return cache[k] = (c, c.DescuentosSobreVentas == null ? "DESCUENTOS_VENTAS" : "");
    }

    /// Lee una tanda de traspasos entre almacenes (o de pérdidas de traspaso) del periodo.
    private static void Leer(string sql, bool perdida, DateTime desde, DateTime hasta, Resultado r, SqlConnection cnn,
        List<(TraspasoAlmacenContable, long?, bool, bool)> leidos)
    {
        var e = new EstadoTraspasosAlmacen { cnn = cnn, desde = desde, hasta = hasta, leidos = leidos };
        ContabilizarTanda(sql, perdida, ref e);
    }

    /// Cuentas de la tienda para el traspaso entre almacenes, leídas una vez por tienda (.Tipos).
    private static (string?, string?, string?, string?) CuentasTiendaTraspaso(int? tienda, SqlConnection cnn, Resultado r,
        Dictionary<int, (string?, string?, string?, string?)> cache)
    {
        var a = new LecturaCuentas { cache = cache, cnn = cnn, r = r };
        return CuentasDeTienda(tienda, ref a);
    }

    /// Tipo de cambio vigente al cierre de la moneda (null si no lo hay), leído una vez por moneda.
    private static decimal? TipoCambioEnFecha(SqlConnection cnn, SqlTransaction? trx, string moneda, DateTime fecha,
        Dictionary<string, decimal?> leidos)
    {
        if (leidos.TryGetValue(moneda, out var ya)) return ya;
        return leidos[moneda] = IxriZo.Cobranza.TipoCambioCatalogo.A(cnn, trx, moneda, fecha)?.Valor;
    }

    /// Tipos de documento de las consultas por lotes de los cobros: lo repartido a las ventas
    /// (@tv) y los asientos de las facturas directas (@t).
    private static void PrepararLote(SqlCommand cmd)
    {
        cmd.Parameters.AddWithValue("@tv", "Venta");
        cmd.Parameters.AddWithValue("@t", "FacturaDirecta");
    }

    /// Nombre de la razón social entre comillas para el concepto de la póliza cruzada.
    private static string CuentasDeRazonSocial(SqlConnection cnn, int? idRazonSocial)
        => NombreRazonSocial(RazonSocialDeDocumentos.Leer(cnn, null), idRazonSocial);
}

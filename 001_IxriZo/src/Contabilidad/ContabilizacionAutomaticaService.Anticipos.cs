using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    // Las lecturas de la pasada de anticipos y de devoluciones de saldo, en la forma en que
    // las llaman; el trabajo lo hacen las de estado por ref (.21).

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
}

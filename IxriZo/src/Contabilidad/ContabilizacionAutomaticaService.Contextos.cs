using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// Lo que la pasada de notas de crédito de clientes leyó: ventas, renglones, componentes,
    /// mercancía devuelta, libro de la cuenta, abonos y cuentas por tienda.
    private sealed partial class ContextoNotasCredito
    {
        public SqlConnection cnn;
        public Resultado r;
        public ContabilizacionAutomaticaSql.OpcionesDevoluciones od;
        public ContabilizacionAutomaticaSql.OpcionesNotasCredito o;
        public EsquemaContable esq;
        public HashSet<int> ligas;
        public SortedSet<decimal> tasasIva;
        public SortedSet<decimal> tasasIeps;
        public Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? Tienda, int? idCfdi, bool aCredito, bool noCobrado)> venta;
        public Dictionary<int, List<RenglonVendido>> renglones;
        public Dictionary<int, List<ComponenteVendido>> componentes;
        public Dictionary<int, List<(int IdVenta, PiezaDevuelta Pieza, int? IdAlmacen)>> mercancia;
        public Dictionary<int, List<MovimientoCuentaVenta>> libro;
        public Dictionary<int, (decimal, DateTime)> abono;
        public Dictionary<int, (CuentasIngresos, CuentasCosto)> cache;
    }

    /// Los locales de cada nota de la pasada: la nota leída.
    private struct LocalesNota
    {
        public (int Id, string, string, int, DateTime, decimal, int?, int?, bool, int?) n;
    }

    /// Una bandera leída de la base: DBNull o nulo dan null.
    private static bool? B(object v) => v is null or DBNull ? null : Convert.ToBoolean(v);
}

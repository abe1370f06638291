using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    // Estado compartido de cada pasada con sus funciones auxiliares (se pasa por ref).

    /// Pasada del monedero de clientes: cuentas por tienda.
    private struct EstadoMonedero
    {
        public Dictionary<int, (CuentasIngresos Cuentas, string CuentaContrapartida)> cache;
        public SqlConnection cnn;
        public Resultado r;
    }

    /// Lector de una consulta de sondeo.
    private struct EstadoLector
    {
        public SqlDataReader rd;
    }

    /// Pasada del inventario: cuentas por tienda, sellos de merma normal y si es la apertura.
    private struct EstadoInventario
    {
        public bool apertura;
        public Dictionary<int, CuentasInventario> cache;
        public SqlConnection cnn;
        public Resultado r;
        public IReadOnlyCollection<string> sellosNormales;
    }

    /// Pasada de los anticipos de clientes: cuentas por tienda y documentos y recibos ya leídos.
    private struct EstadoAnticipos
    {
        public Dictionary<int, (CuentasIngresos Cuentas, string CuentaContrapartida)> cache;
        public SqlConnection cnn;
        public Resultado r;
        public ContabilizacionAutomaticaSql.OpcionesAnticipos o;
        public Dictionary<(string, int), DocumentoAnticipo> docCache;
        public Dictionary<(string, int), List<(decimal, decimal, decimal)>> recibosCache;
    }

    /// Pasada de los movimientos de clientes: cuentas por tienda.
    private struct EstadoClientes
    {
        public Dictionary<int, (CuentasIngresos Cuentas, string CuentaContrapartida)> cache;
        public SqlConnection cnn;
        public Resultado r;
    }

    /// Pasada de los traspasos entre almacenes: el rango y los traspasos leídos.
    private struct EstadoTraspasosAlmacen
    {
        public SqlConnection cnn;
        public DateTime desde;
        public DateTime hasta;
        public List<(TraspasoAlmacenContable, long?, bool, bool)> leidos;
    }

    /// Lectura de las cuentas de traspaso por tienda: lo ya leído por tienda.
    private struct LecturaCuentas
    {
        public Dictionary<int, (string?, string?, string?, string?)> cache;
        public SqlConnection cnn;
        public Resultado r;
    }

    /// El traspaso de caja entre tiendas que se está asentando.
    private struct TraspasoActual
    {
        public TraspasoContable t;
    }

    /// Día y folio de la póliza del traspaso de caja.
    private struct DiaTraspaso
    {
        public DateTime dia;
        public string folio;
    }
}

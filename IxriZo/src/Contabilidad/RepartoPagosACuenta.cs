/*
 * Tracks how supplier payments on account have been split across purchase documents, so the same
 * amount is not applied twice. Leer first probes the schema for the tables and columns the feature
 * needs and returns null when they are missing. It then loads the supplier of each payment in a
 * date range and the amounts each payment already assigned to each purchase. Repartido and
 * PagosQueRepartieronA read that in-memory map, and Anotar adds splits decided later in the run.
 * PagadoDeCompra combines the map with a supplier's payment rows to compute what other payments
 * already covered of a purchase.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>Plan de aplicación de los pagos a cuenta: a qué documentos debe aplicarse cada partida
/// del pago, recordando lo que ya se aplicó.</summary>
internal sealed partial class RepartoPagosACuenta
{
    /// <summary>
    /// Every command in Leer runs on this connection and transaction, so reads see uncommitted
    /// changes made earlier in the same transaction.
    /// </summary>
    private readonly SqlConnection _cnn;
    private readonly SqlTransaction _trx;
    private readonly PagoACuentaSql.Opciones _o;
    private readonly PolizaPagoProveedorSql.Opcionales _op;
    private readonly DateTime _hasta;
    private readonly DateTime _inicioCompras;
    private readonly DateTime? _inicioCreditos;
    private readonly DateTime? _inicioAplicaciones;
    private readonly DateTime? _inicioNotas;

    private readonly IReadOnlyDictionary<int, PolizaPagoProveedorService.PendienteDeCompra> _porRegistrar;
    private readonly string _cuentaIvaPendienteRol;
    /// <summary>
    /// Payment id to supplier id, filled by Leer only for payments in the range that have a
    /// supplier.
    /// </summary>
    private readonly Dictionary<int, int> _proveedorDePago = new();
    private readonly Dictionary<int, DatosProveedor> _datos = new();
    /// <summary>
    /// Keyed by (payment id, document type, document id). Leer loads only "COMPRA" entries, while
    /// Anotar can add any type.
    /// </summary>
    private readonly Dictionary<(int, string, int), decimal> _repartido = new();

    /// <summary>Plan resultante de un pago: a qué documento por pagar corresponde cada monto.
    /// <c>Bloqueo</c> avisa de lo que el reparto no pudo resolver (no silencia) y <c>Aviso</c> de las
    /// restituciones de crédito a facturas ya canceladas.</summary>
    internal sealed record Resultado(IReadOnlyList<(DocumentoPorPagar Doc, decimal Monto)> Reparto,
        string Bloqueo, string Aviso)
    {
        /// <summary>Resultado vacío.</summary>
        public static readonly Resultado Nada = new(Array.Empty<(DocumentoPorPagar, decimal)>(), null, null);
    }

    /// <summary>
    /// Only stores its arguments. Leer builds the instance after the schema probe succeeds and then
    /// fills the maps.
    /// </summary>
    private RepartoPagosACuenta(SqlConnection cnn, SqlTransaction trx, PagoACuentaSql.Opciones o,
        PolizaPagoProveedorSql.Opcionales op, DateTime hasta, DateTime inicioCompras,
        DateTime? inicioCreditos, DateTime? inicioNotas,
        IReadOnlyDictionary<int, PolizaPagoProveedorService.PendienteDeCompra> porRegistrar,
        string cuentaIvaPendienteRol, DateTime? inicioAplicaciones)
    {
        _cnn = cnn;
        _trx = trx;
        _o = o;
        _op = op;
        _hasta = hasta;
        _inicioCompras = inicioCompras;
        _inicioCreditos = inicioCreditos;
        _inicioNotas = inicioNotas;
        _porRegistrar = porRegistrar;
        _cuentaIvaPendienteRol = cuentaIvaPendienteRol;
        _inicioAplicaciones = inicioAplicaciones;
    }

    /// <summary>Prepara el repartidor: lee el proveedor de cada pago del rango y lo ya repartido
    /// de esos pagos a cada compra.</summary>
    internal static RepartoPagosACuenta Leer(SqlConnection cnn, SqlTransaction trx,
        PolizaPagoProveedorSql.Opcionales op, DateTime desde, DateTime hasta, DateTime inicioCompras,
        DateTime? inicioCreditos, DateTime? inicioNotas,
        IReadOnlyDictionary<int, PolizaPagoProveedorService.PendienteDeCompra> porRegistrar, string cuentaIvaPendienteRol,
        DateTime? inicioAplicaciones = null)
    {
        PagoACuentaSql.Opciones o;
        // The probe returns one row of 0/1 flags, each 1 only when all of its listed tables and
        // columns exist. DeSonda turns the row into the options object.
        using (var c = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.PagosACuentaAplicados', N'U') IS NULL OR OBJECT_ID(N'dbo.Polizas', N'U') IS NULL
              OR COL_LENGTH('dbo.PagosProveedores', 'IdProveedor') IS NULL OR COL_LENGTH('dbo.Compras', 'IdProveedor') IS NULL
              OR COL_LENGTH('dbo.Polizas', 'Estatus') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL OR OBJECT_ID(N'dbo.PolizaDocumentos', N'U') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores', 'Activo') IS NULL OR COL_LENGTH('dbo.MovimientosProveedores', 'Referencia') IS NULL
              THEN 0 ELSE 1 END AS N,
       CASE WHEN COL_LENGTH('dbo.Compras', 'Moneda') IS NULL THEN 0 ELSE 1 END AS M,
       CASE WHEN COL_LENGTH('dbo.Compras', 'Cancelada') IS NULL THEN 0 ELSE 1 END AS K,
       CASE WHEN COL_LENGTH('dbo.Polizas', 'IdRazonSocial') IS NULL THEN 0 ELSE 1 END AS RS", cnn, trx))
        using (var r = c.ExecuteReader())
        {
            // With no row, or with options not available, Leer returns null, so callers must check
            // for null before using the result.
            if (!r.Read()) return null;
            o = PagoACuentaSql.Opciones.DeSonda(r);
        }
        if (!o.Disponible) return null;
        var s = new RepartoPagosACuenta(cnn, trx, o, op, hasta, inicioCompras, inicioCreditos, inicioNotas, porRegistrar, cuentaIvaPendienteRol, inicioAplicaciones);

        // Payment dates are truncated to the day and compared inclusively on both ends. If a
        // payment id is repeated, the last row read wins.
        using (var c = new SqlCommand(@"
SELECT p.IdPagoProveedor AS IdPago, p.IdProveedor AS IdProveedor
  FROM dbo.PagosProveedores p
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta AND p.IdProveedor IS NOT NULL", cnn, trx))
        {
            Rango(c, desde, hasta);
            using (var r = c.ExecuteReader())
                while (r.Read()) s._proveedorDePago[Convert.ToInt32(r["IdPago"])] = Convert.ToInt32(r["IdProveedor"]);
        }

        // Rows for the same payment and purchase are summed. For example, rows of 30 and 20 for
        // payment 5 and purchase 9 give (5, "COMPRA", 9) = 50.
        var repartido = new Dictionary<(int, string, int), decimal>();
        using (var c = new SqlCommand(PagoACuentaSql.RepartidoAComprasDelRango(op), cnn, trx))
        {
            Rango(c, desde, hasta);
            c.Parameters.AddWithValue("@tc", "COMPRA");
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    var k = (Convert.ToInt32(r["IdPago"]), "COMPRA", Convert.ToInt32(r["IdCompra"]));
                    repartido[k] = (repartido.TryGetValue(k, out var a) ? a : 0m) + Convert.ToDecimal(r["Monto"]);
                }
        }
        // The new instance's map starts empty, so this copy reproduces the summed totals exactly.
        foreach (var kv in repartido) s._repartido[kv.Key] = kv.Value;
        return s;
    }

    private static void Rango(SqlCommand c, DateTime desde, DateTime hasta)
    {
        // Typing both parameters as Date drops the time part, so a payment at 23:59 on the hasta
        // day is still in range.
        c.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        c.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
    }

    /// <summary>Cuánto se ha asignado ya de ese pago a esa factura.</summary>
    internal decimal Repartido(int idPago, string tipo, int idDocumento)
        => _repartido.TryGetValue((idPago, tipo, idDocumento), out var monto) ? monto : 0m;

    /// <summary>Los pagos que ya asignaron monto a esa factura, excluyendo al actual.</summary>
    internal IEnumerable<int> PagosQueRepartieronA(string tipo, int idDocumento, int excepto)
        => _repartido.Keys.Where(k => k.Item2 == tipo && k.Item3 == idDocumento && k.Item1 != excepto)
            .Select(k => k.Item1).Distinct();

    /// <summary>Anota la aplicación ya hecha de un pago en el tiempo.</summary>
    internal void Anotar(int idPago, IEnumerable<(DocumentoPorPagar Doc, decimal Monto)> reparto)
    {
        // Amounts accumulate, so annotating the same split twice counts it twice. For example, 100
        // plus 50 gives 150, and a second 50 gives 200.
        foreach (var (d, m) in reparto)
        {
            var k = (idPago, d.Tipo, d.Id);
            _repartido[k] = (_repartido.TryGetValue(k, out var a) ? a : 0m) + m;
        }
    }

    /// <summary>Lo que otros pagos vigentes ya cubrieron de la compra antes del pago dado.</summary>
    private decimal PagadoDeCompra(DatosProveedor dp, int idCompra, int idPago, DateTime fecha)
    {
        // && binds tighter than ||, so a row qualifies if it has a policy, is dated earlier, or
        // shares the date with a lower payment id. Ties on date are therefore ordered by id.
        var porFactura = dp.Pagado
            .Where(x => x.IdCompra == idCompra && x.IdPago != idPago && !x.Cancelado
                && (x.ConPoliza || x.Fecha < fecha || x.Fecha == fecha && x.IdPago < idPago))
            .GroupBy(x => x.IdPago)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Aplicado));
        // The union adds payments known only from the repartido map, passing 0 as their applied
        // amount. Each payment's value from Contribucion is then summed.
        return porFactura.Keys.Union(PagosQueRepartieronA("COMPRA", idCompra, idPago))
            .Sum(q => PagoACuentaPlan.Contribucion(porFactura.TryGetValue(q, out var a) ? a : 0m,
                Repartido(q, "COMPRA", idCompra)));
    }

    /// <summary>
    /// A blank or null folio becomes "#" plus the id, for example id 42 gives "#42". Otherwise
    /// surrounding spaces are trimmed, so "  A12 " gives "A12".
    /// </summary>
    private static string Folio(string folio, int id)
        => !string.IsNullOrWhiteSpace(folio) ? folio.Trim() : "#" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// DBNull maps to null and any other value is converted to int.
    /// </summary>
    internal static int? EnteroONulo(object v) => v != DBNull.Value ? Convert.ToInt32(v) : null;

    /// <summary>
    /// DBNull maps to 0, so a missing amount adds nothing to totals.
    /// </summary>
    internal static decimal DecimalOCero(object v) => v != DBNull.Value ? Convert.ToDecimal(v) : 0m;

    /// <summary>
    /// DBNull and null both map to null, and other values are turned into their text.
    /// </summary>
    internal static string TextoONulo(object v) => v != DBNull.Value ? v?.ToString() : null;

    private sealed record Compra(int Id, string Folio, DateTime Fecha, decimal Total, bool EnOtraMoneda,
        int? IdPoliza, int? IdRazonSocial, decimal IvaPendiente, string Cuenta);

    private sealed record Nota(long Id, DateTime Fecha, decimal Monto, decimal Iva, string Referencia,
        int? IdPoliza, int? IdRazonSocial, decimal IvaPendiente, string Cuenta);

    /// <summary>
    /// One row of what a payment applied to a purchase. PagadoDeCompra filters these rows by
    /// Cancelado, ConPoliza, Fecha and IdPago.
    /// </summary>
    private sealed record PagoPorFactura(int IdPago, int IdCompra, decimal Aplicado, DateTime Fecha,
        bool Cancelado, bool ConPoliza);

    /// <summary>
    /// Per-supplier lists that PagadoDeCompra reads, through Pagado, when it computes what earlier
    /// payments covered.
    /// </summary>
    private sealed class DatosProveedor
    {
        public List<Compra> Compras { get; } = new();
        public List<Nota> Notas { get; } = new();
        public List<PagoPorFactura> Pagado { get; } = new();
        public HashSet<int> ConCreditos { get; } = new();
    }
}

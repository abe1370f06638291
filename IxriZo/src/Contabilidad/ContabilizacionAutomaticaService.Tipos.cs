using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Automatización del asiento contable: dado un periodo desde cuándo está
/// cerrado contablemente, arma las pólizas de los días de ese periodo que
/// nadie ha contabilizado todavía (ventas, notas de crédito, reintegros,
/// cobros de caja, traspasos entre tiendas) y las deja como lote
/// Borrador/Revisado, nunca contabilizado, para revisión antes del corte
/// fiscal mensual. Lo contabilizado se protege: el lote-día con asiento no
/// se vuelve a tocar (tope) y los renglones que reflejen papel contabilizado
/// (la MISMA regla de la anulación) solo se señalan para ajuste.
///
/// LEY DE ORO: procesos automáticos en silencio, problemas en avisos.
/// Una venta mal apareada, un almacén sin cuenta o una póliza inválida no
/// tumban el traspaso: ese renglón queda &#34;cobrar manualmente&#34; (o omitido
/// por el resolutor) y el resto se escribe; el día trae Revision=1 y el total
/// del lote lleva el aviso. Jamás contabiliza: el periodo se cierra como
/// Revisado; la contabilización es acto humano.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Valor leído como decimal; null si viene vacío o DBNull.
    /// </summary>
    internal static decimal? DecimalONulo(object? v)
    {
        // Both a missing value and a database null read as null, so callers can tell "no value"
        // apart from a real zero.
        if (v is null || v == DBNull.Value)
            return null;
        return Convert.ToDecimal(v);
    }

    /// <summary>
    /// Cuentas del plan de POS de una tienda para cada rol que aplica a los
    /// días del periodo, leídas una vez por tienda (cache).
    /// </summary>
    private static (string? Inventarios, string? Mermas,
        string? DeudoresPartesRelacionadas, string? AcreedoresPartesRelacionadas) CuentasDeTienda(
        int? tienda, ref LecturaCuentas a)
    {
        // A null store and store 0 share the same cache key, so they resolve to one cached set of
        // accounts.
        int t = tienda ?? 0;
        // A cache hit returns before the read, so each store's accounts are queried once and its
        // warnings are merged once per run.
        if (a.cache.TryGetValue(t, out var hecho))
            return hecho;
        var m = PolizaPeriodoService.LeerCuentasDeTienda(a.cnn, null, tienda, out var avisos);
        // Several stores can raise the same reading warning. The Contains check keeps each text in
        // the batch only once.
        foreach (var av in avisos) // los avisos de la lectura: fusionados al lote
            if (!a.r.Avisos.Contains(av))
                a.r.Avisos.Add(av);

        // An account that comes back empty is stored as null, so an unconfigured role shows up as
        // "no account", never as an empty account code.
        hecho = (CuentaONula(PolizaPeriodoService.Cuenta(m, "INVENTARIOS")),
            CuentaONula(PolizaPeriodoService.Cuenta(m, "MERMAS")),
            CuentaONula(PolizaPeriodoService.Cuenta(m, "DEUDORES_PARTES_RELACIONADAS")),
            CuentaONula(PolizaPeriodoService.Cuenta(m, "ACREEDORES_PARTES_RELACIONADAS")));
        // The cache entry is written only after the warnings are merged. A later hit for the same
        // store adds nothing more to Avisos.
        a.cache[t] = hecho;

        return hecho;
    }

    /// <summary>
    /// Cuenta vacía como null: el rol no configurado queda sin cuenta.
    /// </summary>
    internal static string? CuentaONula(string v)
        => v.Length != 0 ? v : null;

    /// <summary>Renglón del lote para un traspaso de caja entre tiendas.</summary>
    private static RenglonLote RenglonTraspaso(ResultadoRenglon res, string motivo,
        [Optional] int? idPoliza, ref TraspasoActual a, ref DiaTraspaso b)
        => new RenglonLote("TraspasoCaja", a.t.Id, b.folio, b.dia, a.t.Monto,
            res, motivo, idPoliza, 1, a.t.IdTiendaDestino);

    /// <summary>Resultado de la automatización. «init»: lo arma el servicio.</summary>
    public sealed partial class Resultado
    {
        /// <summary>Id del lote</summary>
        public int? IdLote { get; set; }

        /// <summary>Hubo actividad en el periodo: lote escrito o conflictos</summary>
        public bool Escribio { get; init; }

        /// Totales agregados del lote (Débito/Crédito/Días cifrados y
        /// conciliación). NO es un conteo de filas: el lote se reconcilia por
        /// su cuadre, no por renglones afectados ni insertados.
        public ResumenLote Resumen => ResumenLote.De(Renglones);

        /// <summary>
        /// Resumen is rebuilt from this list on every read. Rows added here change the totals
        /// without any separate update.
        /// </summary>
        public List<RenglonLote> Renglones { get; } = [];

        /// Notas de avance del lote.
        public List<string> Avisos { get; } = [];

        /// <summary>
        /// Cuentas de decisión NO configuradas en el lote: la póliza líquida
        /// quedó SIN escribir porque el rol declarado no admite el default que
        /// quedaría. Ordenados por comparación ordinal.
        /// </summary>
        public SortedSet<string> RolesFaltantes { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Una pieza del kardex: el ticket (Id) la ordena, la fecha la fija en
    /// su día, y IdVenta/IdAlmacen/IdCaja/IdTienda separan (venta con caja·
    /// documento de la tienda contable de la venta · entrada con almacén) o
    /// traspasan (salida de una tienda, entrada de otra).
    /// </summary>
    private sealed record PiezaKardex(
        long Id, DateTime Fecha, string? Folio, int? IdVenta,
        int IdArticulo, int? IdCompuesto, decimal Cantidad,
        int? IdAlmacen, int? IdCaja, int? IdTienda);

    /// <summary>
    /// Una nota de crédito, con lo que hace falta para resolver su origen: la
    /// factura inmediata y las salidas que dio (IdFactura). «init»: lo arma el
    /// servicio.
    /// </summary>
    private sealed class DevolucionLeida(int idVenta, string? folio,
        IReadOnlyList<PiezaKardex> piezas)
    {
        public int IdVenta { get; } = idVenta;
        public string? Folio { get; } = folio;
        public IReadOnlyList<PiezaKardex> Piezas { get; } = piezas;

        /// <summary>Retorno de la mercancía: el reintegro sale ligado a la
        /// factura</summary>
        public List<Cobro> Reintegros { get; } = [];
        /// <summary>Problemas del armado: podar el reintegro y cobrarlo a mano
        /// sin perder las pólizas que ya salieron verdes</summary>
        public List<string> Problemas { get; } = [];

        /// <summary>
        /// Min throws on an empty sequence, so a credit note must always be built with at least one
        /// kardex piece.
        /// </summary>
        public DateTime Inicio { get; } = piezas.Min(p => p.Fecha); // la nota entera cae en su día
        /// <summary>
        /// When two pieces share a date, the lowest kardex Id gives a fixed order. It is also the
        /// fallback shown as K&lt;Id&gt;, for example K1042 when the sale has no folio.
        /// </summary>
        public long IdPrimero { get; } = piezas.Min(p => p.Id); // orden estable si se empatan fechas

        /// <summary>
        /// Referencia visible del ticket: el folio de la venta o, si no trae
        /// uno, la llave del kardex.
        /// </summary>
        public string FolioVisible => Folio is { Length: > 0 } ? Folio : $"K{IdPrimero}";
    }

    /// <summary>
    /// Un cobro del periodo: el Id lo ordena, el día y la caja los fija, la
    /// forma de pago elige cuenta.
    /// <param name="Ya">El reintegro del provisional cuyo porcentaje ya se
    /// cobró — traspasado o contenido por un cobro mayor - consumiéndolo: ni
    /// la propina del mismo cobro ni el remanente posterior lo vuelven a
    /// cobrar</param>
    /// </summary>
    private sealed record CobroLeido(
        CobroCliente Cobro, int? IdVenta, int? IdTienda, bool Ya, int? IdCaja = null);

    private sealed record FacturaOrigenNota(
        int IdFactura, string? Folio, DateTime Fecha, bool Cancelada,
        string? Asiento, bool ConCosto,
        IReadOnlyList<SalidaFacturaDirecta> Salidas);
}

/*
 * Declares a record for one operation line and a field-only class that gathers the totals, counts,
 * tables, folio ranges and store header text of a cash close. Nothing here computes or checks
 * values. Whatever fills a CorteDatos must assign every field initialised with null! before any
 * code reads it.
 */
using System.Data;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Cajas;

namespace IxriZo.Cajas
{
    /// <summary>
    /// FormaPago defaults to an empty string, so callers may build an operation from the first four
    /// values alone.
    /// </summary>
    internal sealed record OperacionCorte(string Hora, string Folio, decimal Total, bool EsDevolucion,
        string FormaPago = "");

    internal sealed class CorteDatos
    {
        public DateTime FechaApertura, FechaCierre;
        public decimal Cambio, EfectivoEsperado, EfectivoContado, DiferenciaArqueo, TotalDevuelto, CreditoOtorgado;
        public int NumVentas, NumEliminaciones, NumDevoluciones, NumFacturas;
        /// <summary>
        /// null! only silences nullable warnings; the table stays null until assigned, and reading
        /// it earlier throws.
        /// </summary>
        public DataTable RetirosCompras = null!;
        public DataTable CancelacionesPago = null!;
        public ComisionBancariaResultado ComisionBancaria = null!;
        public IxriZo.Core.Cajas.DesgloseRepartidorCalculo.Resultado DesgloseRepartidor = null!;
        /// <summary>
        /// Being nullable lets null mean "not provided", which is distinct from a real zero outlay.
        /// </summary>
        public decimal? EgresosCompras;
        public List<OperacionCorte> Operaciones = null!;
        public bool FormaPagoPorDocumento;
        public bool FormaPagoIlegible;
        public DataTable Articulos = null!;
        public List<SeccionAgrupadaCorte> Agrupados = null!;
        public DataTable Retiros = null!;
        public DataTable Incrementos = null!;
        public IxriZo.Core.Recargas.ResumenRecargasCorte? TiempoAire;
        public bool TiempoAireSoloSinCobrar;
        public DataTable Cotizaciones = null!;
        /// <summary>
        /// A null tuple is distinct from a tuple with Cantidad 0.
        /// </summary>
        public (int Cantidad, decimal Monto, decimal MontoNeto)? Descuentos;
        public CorteRestauranteDatos? Restaurante;
        public bool DesglosaIva;

        /// <summary>
        /// Header strings start empty rather than null, so they can be concatenated without null
        /// checks.
        /// </summary>
        public string TiendaNombre = string.Empty;
        public string TiendaDireccion = string.Empty;
        public string TiendaContacto = string.Empty;
        public string TiendaRfc = string.Empty;
        public string NumeroCaja = string.Empty;
        public string FolioCorte = string.Empty;
        public string Cajero = string.Empty;

        public string RangoNotas = string.Empty;
        public string RangoAlmacen = string.Empty;
        public string RangoPedidos = string.Empty;
        public string RangoCotizaciones = string.Empty;
        public string RangoFacturas = string.Empty;
        public string RangoPagos = string.Empty;
        public string RangoMovimientos = string.Empty;

        /// <summary>
        /// Unlike the null! fields, these four start with usable defaults, and
        /// DevolucionesCorte.Ninguna stands for no returns.
        /// </summary>
        public CorteCajaCalculo.Resultado Calculo = new();
        public DevolucionesCorte DevolucionesVendidos = DevolucionesCorte.Ninguna;
        public DataTable Denominaciones = new();
        public CierreCajaReport.DesgloseIva Iva = new();
    }
}

using System;
using System.Collections.Concurrent;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        /// <summary>Sondas de esquema (columnas y tablas) que dieron sí, por servidor y base.</summary>
        private static readonly ConcurrentDictionary<string, bool> _sondasConSi = new ConcurrentDictionary<string, bool>();

        /// <summary>Rubro de una forma de pago en el corte.</summary>
        private enum CategoriaFormaPago { Efectivo, Tarjeta, Transferencia, Otros }

        /// <summary>Resultado de pedir el candado del corte de la tienda.</summary>
        public enum EstadoCandadoCorte { Adquirido, Ocupado, NoDisponible }

        /// <summary>Qué movimientos de caja busca la reimpresión.</summary>
        public enum TipoBusquedaMovimiento { Retiro, Incremento, Gasto }

        /// <summary>Un movimiento de caja (retiro, incremento o gasto) que se puede volver a imprimir.</summary>
        public sealed class MovimientoReimprimible
        {
            public int IdMovimiento { get; set; }
            public string Tipo { get; set; } = "";
            public decimal Monto { get; set; }
            public string Motivo { get; set; } = "";
            public DateTime Fecha { get; set; }
            public int? AperturaId { get; set; }
            public int? IdFormaPago { get; set; }
            public int? FolioForma { get; set; }
            public int? IdTienda { get; set; }
            public int? IdCaja { get; set; }
            public string FormaPago { get; set; } = "";
            public string Tienda { get; set; } = "";
            public string Caja { get; set; } = "";
            public string Usuario { get; set; } = "";
            public string FolioGasto { get; set; } = "";
            public string CategoriaGasto { get; set; } = "";
            /// <summary>Si el retiro quedó asentado como gasto.</summary>
            public bool EsGasto => FolioGasto.Length > 0;
        }

        /// <summary>Una caja con turno abierto en la tienda.</summary>
        public sealed class CajaAbiertaInfo
        {
            public int IdCorteCaja { get; set; }
            public int? IdCaja { get; set; }
            public string Caja { get; set; } = "";
            public string Folio { get; set; } = "";
            public string Cajero { get; set; } = "";
            public DateTime? Apertura { get; set; }
            /// <summary>Texto para elegirla en la lista.</summary>
            public string Descripcion =>
                Caja + (Cajero.Length > 0 ? " — " + Cajero : "") + (Apertura.HasValue ? $" ({Apertura:dd/MM/yyyy HH:mm})" : "");
        }

        /// <summary>Totales del turno abierto de la caja (ObtenerTotalesCaja): ventas por forma, compras de
        /// contado, movimientos y el efectivo que debe haber.</summary>
        public sealed class TotalesCaja
        {
            public int IdTienda { get; set; }
            public decimal FondoInicial { get; set; }
            /// <summary>El fondo con la forma en que se dejó (null = sin forma registrada).</summary>
            public (decimal Fondo, int? FormaId, string NombreFp, bool EsEfectivo) FondoConForma { get; set; }
            public int NumVentas { get; set; }
            public decimal MontoTotalVentas { get; set; }
            public decimal TotalDescuentos { get; set; }
            public DataTable DesglosePorFormaPago { get; set; } = new();
            public decimal VentasEfectivo { get; set; }
            public decimal VentasTarjeta { get; set; }
            public decimal VentasTransferencia { get; set; }
            public decimal VentasOtros { get; set; }
            public decimal TotalVentas { get; set; }
            public decimal CreditoOtorgado { get; set; }
            public decimal EgresosComprasEfectivo { get; set; }
            public decimal EgresosComprasTarjeta { get; set; }
            public decimal EgresosComprasTransferencia { get; set; }
            public decimal EgresosComprasOtros { get; set; }
            public decimal TotalEgresosCompras { get; set; }
            public decimal Retiros { get; set; }
            public decimal Incrementos { get; set; }
            public decimal CobranzaRescatada { get; set; }
            /// <summary>Fondo en efectivo + ventas en efectivo + incrementos + cobranza rescatada - retiros.</summary>
            public decimal EfectivoEnCaja { get; set; }
        }

        /// <summary>Primer y último folio de cada documento que amparó el turno (null = ninguno).</summary>
        public sealed class FoliosDelTurno
        {
            public string? VentaIni { get; set; }
            public string? VentaFin { get; set; }
            public string? FactIni { get; set; }
            public string? FactFin { get; set; }
            public string? AlmIni { get; set; }
            public string? AlmFin { get; set; }
            public string? PedIni { get; set; }
            public string? PedFin { get; set; }
            public string? CotIni { get; set; }
            public string? CotFin { get; set; }
            /// <summary>Retiros, incrementos y devoluciones de caja del turno.</summary>
            public string? MovIni { get; set; }
            public string? MovFin { get; set; }
        }

        /// <summary>Corte X: foto de sólo lectura del turno abierto.</summary>
        public sealed class CorteXResultado
        {
            public DateTime FechaHora { get; set; }
            public int NumVentas { get; set; }
            public decimal MontoTotalVentas { get; set; }
            public decimal TotalDescuentos { get; set; }
            public decimal FondoInicial { get; set; }
            public decimal VentasEfectivo { get; set; }
            public decimal VentasTarjeta { get; set; }
            public decimal VentasTransferencia { get; set; }
            public decimal VentasOtros { get; set; }
            public decimal TotalVentas { get; set; }
            public decimal EgresosComprasEfectivo { get; set; }
            public decimal EgresosComprasTarjeta { get; set; }
            public decimal EgresosComprasTransferencia { get; set; }
            public decimal EgresosComprasOtros { get; set; }
            public decimal TotalEgresosCompras { get; set; }
            public decimal CreditoOtorgado { get; set; }
            public decimal Retiros { get; set; }
            public decimal Incrementos { get; set; }
            public decimal EfectivoEnCaja { get; set; }
            public DataTable DesglosePorFormaPago { get; set; } = new();
            /// <summary>Recargas del periodo: informativas, no entran al efectivo.</summary>
            public int NumRecargas { get; set; }
            public decimal MontoRecargas { get; set; }
            public decimal ComisionRecargas { get; set; }
            public IxriZo.Core.Recargas.ResumenRecargasCorte Recargas { get; set; } = IxriZo.Core.Recargas.ResumenRecargasCorte.Vacio;
        }

        /// <summary>Corte Z: el cierre del turno con lo esperado, lo contado y los folios que abarcó.</summary>
        public sealed class CorteZResultado
        {
            public int IdCorteCaja { get; set; }
            public string Folio { get; set; } = "";
            public decimal FondoInicial { get; set; }
            public decimal VentasEfectivo { get; set; }
            public decimal VentasTarjeta { get; set; }
            public decimal VentasTransferencia { get; set; }
            public decimal VentasOtros { get; set; }
            public decimal TotalVentas { get; set; }
            public decimal CreditoOtorgado { get; set; }
            public decimal EgresosComprasEfectivo { get; set; }
            public decimal Retiros { get; set; }
            public decimal Incrementos { get; set; }
            public decimal EfectivoEsperado { get; set; }
            public decimal EfectivoReal { get; set; }
            /// <summary>Contado - esperado.</summary>
            public decimal Diferencia { get; set; }
            public decimal RetiroAutomatico { get; set; }
            public string? FolioVentaInicial { get; set; }
            public string? FolioVentaFinal { get; set; }
            public string? FolioFacturaInicial { get; set; }
            public string? FolioFacturaFinal { get; set; }
            public string? FolioMovInicial { get; set; }
            public string? FolioMovFinal { get; set; }
            /// <summary>Traspasos pendientes del turno que el cajero debe ver al cerrar; null si no hay.</summary>
            public string? AvisoTraspasos { get; set; }
        }

        /// <summary>Saldo esperado en efectivo del turno abierto (ObtenerSaldoEsperado).</summary>
        public sealed class SaldoCaja
        {
            public decimal FondoInicial { get; set; }
            public decimal VentasEfectivo { get; set; }
            /// <summary>Compras de contado pagadas en efectivo: se informan, no entran al saldo.</summary>
            public decimal EgresosComprasEfectivo { get; set; }
            public decimal TotalRetiros { get; set; }
            public decimal TotalIncrementos { get; set; }
            /// <summary>Fondo + ventas en efectivo + incrementos - retiros.</summary>
            public decimal SaldoEsperado { get; set; }
        }

        /// <summary>Saldo de una forma de pago en el turno: fondo, entradas, salidas y lo apartado.</summary>
        public sealed class SaldoCajaForma
        {
            public string Nombre { get; set; } = "";
            public bool EsEfectivo { get; set; }
            public decimal FondoInicial { get; set; }
            public decimal Ventas { get; set; }
            public decimal Retiros { get; set; }
            public decimal Incrementos { get; set; }
            public decimal Cobranza { get; set; }
            public decimal Anticipos { get; set; }
            public decimal Monedero { get; set; }
            public decimal Devuelto { get; set; }
            /// <summary>Apartado por traspasos pendientes.</summary>
            public decimal Apartado { get; set; }
            /// <summary>Saldo disponible.</summary>
            public decimal Esperado { get; set; }
        }

        /// <summary>Una caja de la tienda para elegir al habilitar, con la marca de turno abierto.</summary>
        public sealed class CajaInfo
        {
            public int IdCaja { get; set; }
            public int IdTienda { get; set; }
            public string Nombre { get; set; } = "";
            public int Numero { get; set; }
            /// <summary>Tiene un turno abierto.</summary>
            public bool Abierta { get; set; }
        }

        /// <summary>Un pago de una compra tal como lo entrega la pantalla, para decidir qué sale de la caja.</summary>
        public sealed class PagoCompraCaja
        {
            public int IdFormaPago { get; set; }
            /// <summary>Vacío: se toma el nombre del catálogo.</summary>
            public string NombreForma { get; set; } = "";
            public decimal Monto { get; set; }
            public bool EsCredito { get; set; }
            public bool EsCreditoDevolucion { get; set; }
        }

        /// <summary>Movimiento de caja ya guardado (RegistrarMovimientoCaja) y el saldo del turno tras él.</summary>
        public sealed class MovimientoCajaResultado
        {
            public int IdMovimiento { get; set; }
            /// <summary>Folio por forma de pago; null si la tabla no lo lleva.</summary>
            public int? FolioForma { get; set; }
            public string TipoMovimiento { get; set; } = "";
            public decimal Monto { get; set; }
            public DateTime Fecha { get; set; }
            public decimal TotalRetirosDia { get; set; }
            public decimal TotalIncrementosDia { get; set; }
            public decimal SaldoEsperado { get; set; }
            /// <summary>False si el saldo no se pudo leer después de guardar (el movimiento sí quedó).</summary>
            public bool SaldoDisponible { get; set; }
        }
    }
}

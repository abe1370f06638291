/*
 * Plain data models and request DTOs for accounts receivable, covering customer ledger movements,
 * account statements, aging buckets, credit control, block history, exchange rates, credit notes
 * and payment applications. The only logic lives in read-only derived properties, which recompute
 * their totals on every read from the settable fields instead of storing them. String properties
 * start as empty strings, and currency fields start as "MXN" at rate 1, so a freshly built
 * instance has no null text.
 */
namespace IxriZo.Cobranza
{
    using System;
    using System.Collections.Generic;

    // ═══════════════════════════════════════════════════════════
    //  MODELOS CxC
    // ═══════════════════════════════════════════════════════════
    public sealed class MovimientoCliente
    {
        public int IdMovimiento { get; set; }
        public int IdCliente { get; set; }
        public DateTime Fecha { get; set; }
        public string NombreCliente { get; set; } = "";
        public string RFC { get; set; } = "";
        public string TipoDoc { get; set; } = "";
        public string SubTipo { get; set; } = "";
        public string Folio { get; set; } = "";
        public decimal Cargo { get; set; }
        public decimal Abono { get; set; }
        public decimal SaldoAcumulado { get; set; }
        public string FormaPago { get; set; } = "";
        public string Moneda { get; set; } = "MXN";
        /// <summary>
        /// Defaults to 1 so a peso movement needs no explicit rate; ImporteMXN beside it is a
        /// separately set value, not derived from Cargo, Abono and this rate.
        /// </summary>
        public decimal TipoCambio { get; set; } = 1m;
        public decimal ImporteMXN { get; set; }
        public string UUID { get; set; } = "";
        public string Referencia { get; set; } = "";
        public string Observaciones { get; set; } = "";
        public string Usuario { get; set; } = "";
        public int? NumeroParcialidad { get; set; }
        public bool EsVencido { get; set; }
        public int DiasVencido { get; set; }
    }

    public sealed class EstadoCuentaCliente
    {
        public int IdCliente { get; set; }
        public string NombreCliente { get; set; } = "";
        public string RFC { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string TipoCliente { get; set; } = "";
        public DateTime FechaCorte { get; set; }
        public decimal SaldoAnterior { get; set; }
        public decimal TotalCargos { get; set; }
        public decimal TotalAbonos { get; set; }
        /// <summary>
        /// Recomputed on each read from the three stored totals. For example, SaldoAnterior 1000,
        /// TotalCargos 500 and TotalAbonos 300 give 1200.
        /// </summary>
        public decimal SaldoActual => SaldoAnterior + TotalCargos - TotalAbonos;
        public decimal SaldoVencido { get; set; }
        /// <summary>
        /// Clamped at zero so an overdue amount larger than the balance never shows a negative
        /// current part. For example, SaldoActual 1200 and SaldoVencido 1500 give 0, not -300.
        /// </summary>
        public decimal SaldoVigente => Math.Max(0, SaldoActual - SaldoVencido);
        public List<MovimientoCliente> Movimientos { get; set; } = new();
    }

    public sealed class AntiguedadSaldos
    {
        public int IdCliente { get; set; }
        public string Cliente { get; set; } = "";
        public string Clave { get; set; } = "";
        public string RFC { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string TipoCliente { get; set; } = "";
        public decimal Corriente { get; set; }
        public decimal Dias1_30 { get; set; }
        public decimal Dias31_60 { get; set; }
        public decimal Dias61_90 { get; set; }
        public decimal Mas90 { get; set; }
        /// <summary>
        /// Sums the five aging buckets, so each amount must be placed in exactly one bucket or it
        /// is counted twice.
        /// </summary>
        public decimal Total => Corriente + Dias1_30 + Dias31_60 + Dias61_90 + Mas90;
        /// <summary>
        /// The overdue share is every bucket except Corriente, as a percentage rounded to one
        /// decimal with the default to-even midpoint rule; a zero or negative Total returns 0
        /// instead of dividing. For example, Corriente 600, Dias1_30 200 and Mas90 200 give 40.0.
        /// </summary>
        public decimal PorcentajeVencido => Total > 0 ? Math.Round((Dias1_30 + Dias31_60 + Dias61_90 + Mas90) / Total * 100, 1) : 0;
        public bool Bloqueado { get; set; }
        public decimal LimiteCredito { get; set; }
    }

    public sealed class ControlCredito
    {
        public int IdControlCredito { get; set; }
        public int IdCliente { get; set; }
        public string NombreCliente { get; set; } = "";
        public string TipoCliente { get; set; } = "";
        public decimal LimiteCredito { get; set; }
        /// <summary>
        /// These three values are only defaults for a new instance (30 credit days, automatic
        /// blocking on, 60 overdue days); nothing in this class applies them.
        /// </summary>
        public int DiasCredito { get; set; } = 30;
        public bool BloqueoAutomatico { get; set; } = true;
        public int DiasVencidoBloqueo { get; set; } = 60;
        public decimal MontoVencidoBloqueo { get; set; }
        public bool Bloqueado { get; set; }
        public DateTime? FechaBloqueo { get; set; }
        public string MotivoBloqueo { get; set; } = "";
        public string UsuarioBloqueo { get; set; } = "";
        public decimal SaldoActual { get; set; }
        public decimal SaldoVencido { get; set; }
        public int DiasVencidoMax { get; set; }
        /// <summary>
        /// Clamped at zero, so an over-limit customer shows no available credit. For example, a
        /// limit of 10000 with a balance of 12000 gives 0.
        /// </summary>
        public decimal CreditoDisponible => Math.Max(0, LimiteCredito - SaldoActual);
    }

    public sealed class HistorialBloqueo
    {
        public int IdHistorial { get; set; }
        public int IdCliente { get; set; }
        public DateTime Fecha { get; set; }
        public string TipoAccion { get; set; } = "";
        public string Motivo { get; set; } = "";
        public decimal SaldoVencido { get; set; }
        public int DiasVencido { get; set; }
        public string Usuario { get; set; } = "";
    }

    public sealed class TipoCambio
    {
        public int IdTipoCambio { get; set; }
        public DateTime Fecha { get; set; }
        public decimal ValorCambio { get; set; }
        public string Moneda { get; set; } = "";
        public string Fuente { get; set; } = "";
        public string Usuario { get; set; } = "";
    }

    public sealed class NotaCredito
    {
        public int IdNotaCredito { get; set; }
        public int IdCliente { get; set; }
        public string NombreCliente { get; set; } = "";
        public DateTime Fecha { get; set; }
        public string Folio { get; set; } = "";
        public string SubTipo { get; set; } = "";
        public string Concepto { get; set; } = "";
        public decimal Importe { get; set; }
        public decimal ImporteAplicado { get; set; }
        /// <summary>
        /// Unlike the balances above, this difference is not clamped: Importe 500 with 200 applied
        /// gives 300, and any amount applied beyond Importe gives a negative value.
        /// </summary>
        public decimal SaldoDisponible => Importe - ImporteAplicado;
        public string UUID { get; set; } = "";
        public string Estado { get; set; } = "PENDIENTE";
        public string Usuario { get; set; } = "";
    }

    // ═══════════════════════════════════════════════════════════
    //  DTOs
    // ═══════════════════════════════════════════════════════════
    public sealed class AplicarPagoDto
    {
        public int IdCliente { get; set; }
        public decimal Monto { get; set; }
        public int IdFormaPago { get; set; }
        public string Moneda { get; set; } = "MXN";
        public decimal TipoCambio { get; set; } = 1m;
        public string Referencia { get; set; } = "";
        public string UUID { get; set; } = "";
        public string Observaciones { get; set; } = "";
        public string Usuario { get; set; } = "";
        public int? NumeroParcialidad { get; set; }
        /// <summary>
        /// Starts as an empty list, so a payment built without document applications can be
        /// iterated without a null check; each entry names one document and the amount taken from
        /// Monto.
        /// </summary>
        public List<AplicacionDocumento> Aplicaciones { get; set; } = new();
    }

    public sealed class AplicacionDocumento
    {
        public int IdDocumento { get; set; }
        /// <summary>
        /// Defaults to "VENTA", so an application that does not set a type is treated as a sale
        /// document.
        /// </summary>
        public string TipoDocumento { get; set; } = "VENTA";
        public decimal ImporteAplicado { get; set; }
    }
}

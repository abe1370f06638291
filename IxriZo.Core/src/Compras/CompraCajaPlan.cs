using System;
using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Qué sale de la caja al pagar una compra: cada forma de pago de contado que hace retiros,
    /// con la caja abierta y el interruptor de compras encendido, es un retiro; lo demás queda
    /// como descarte con su explicación. La reversa regresa a la caja lo que salió.
    /// </summary>
    public static class CompraCajaPlan
    {
        public const string Retiro = "Retiro";
        public const string Incremento = "Incremento";

        public static CompraCajaResultado Planear(CompraCajaEntrada entrada)
        {
            var r = new CompraCajaResultado();
            foreach (var p in entrada.Pagos ?? Array.Empty<PagoCompra>())
            {
                if (p == null || p.Monto == 0m) continue;
                var monto = Math.Round(p.Monto, 2, MidpointRounding.AwayFromZero);
                var motivo =
                    p.Monto < 0m ? MotivoSinAsientoCompra.MontoNegativo
                    : p.IdFormaPago <= 0 ? MotivoSinAsientoCompra.SinFormaDePago
                    : p.EsCredito ? MotivoSinAsientoCompra.FormaEsCredito
                    : p.EsCreditoDevolucion ? MotivoSinAsientoCompra.CreditoDeDevolucion
                    : !entrada.DescuentaCaja ? MotivoSinAsientoCompra.InterruptorApagado
                    : !p.AplicaRetirosIncrementos ? MotivoSinAsientoCompra.FormaNoAplicaRetiros
                    : !entrada.HayCajaAbierta ? MotivoSinAsientoCompra.SinCajaAbierta
                    : MotivoSinAsientoCompra.Ninguno;
                if (motivo == MotivoSinAsientoCompra.Ninguno)
                    r.Movimientos.Add(new MovimientoCompraCaja { IdFormaPago = p.IdFormaPago, NombreForma = p.NombreForma, Monto = monto, Tipo = Retiro });
                else
                    r.Descartes.Add(new DescarteCompraCaja
                    {
                        IdFormaPago = p.IdFormaPago, NombreForma = p.NombreForma, Monto = monto,
                        Motivo = motivo, Explicacion = Explicar(motivo),
                    });
            }
            return r;
        }

        /// <summary>
        /// Regresa a la caja, por forma de pago, lo retirado menos lo ya devuelto; sin nada
        /// pendiente el resultado queda vacío.
        /// </summary>
        public static CompraCajaResultado PlanearReversa(IEnumerable<AsientoCompraCaja> asientos)
        {
            var r = new CompraCajaResultado();
            foreach (var a in asientos ?? Array.Empty<AsientoCompraCaja>())
            {
                if (a == null) continue;
                var neto = Math.Round(a.Retirado - a.Devuelto, 2, MidpointRounding.AwayFromZero);
                if (neto > 0m)
                    r.Movimientos.Add(new MovimientoCompraCaja { IdFormaPago = a.IdFormaPago, NombreForma = a.NombreForma, Monto = neto, Tipo = Incremento });
            }
            return r;
        }

        /// <summary>La explicación de un descarte para el cajero.</summary>
        public static string Explicar(MotivoSinAsientoCompra motivo) => motivo switch
        {
            MotivoSinAsientoCompra.InterruptorApagado => "las compras no se descuentan de la caja (Configuración).",
            MotivoSinAsientoCompra.FormaNoAplicaRetiros => "esa forma de pago no hace retiros ni incrementos de caja.",
            MotivoSinAsientoCompra.SinCajaAbierta => "no hay caja abierta; regístrelo como retiro cuando se habilite la caja.",
            MotivoSinAsientoCompra.FormaEsCredito => "es a crédito del proveedor: no sale dinero de la caja.",
            MotivoSinAsientoCompra.CreditoDeDevolucion => "se pagó con el crédito de una devolución: no sale dinero de la caja.",
            MotivoSinAsientoCompra.SinFormaDePago => "el pago no tiene forma de pago.",
            MotivoSinAsientoCompra.MontoNegativo => "el importe es negativo.",
            _ => string.Empty,
        };
    }
}

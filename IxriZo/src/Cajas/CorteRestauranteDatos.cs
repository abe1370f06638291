using System;
using System.Collections.Generic;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Datos de RESTAURANTE que se estampan dentro del corte, en el MISMO momento
    /// en que se cierra la caja.
    ///
    /// Estos campos son el desglose por mesero/plataforma/tipo de propina dentro de
    /// un corte ya CERRADO: se estampan para que ese corte cierre EXACTO y nadie tenga
    /// que volver a calcular a partir de ventas que luego crecen, se reabren o se
    /// rehacen. No duplican la forma de pago ni el efectivo, que siguen siendo de la
    /// tabla Cortecaja.
    /// </summary>
    internal sealed class CorteRestauranteDatos
    {
        /// <summary>
        /// Stored alongside the recorded totals without feeding into TieneAlgo.
        /// </summary>
        public decimal PropinaEstimada;

        public int TotalCuentas;
        public int TotalComensales;
        public decimal TotalCobrado;
        public decimal TotalPropinas;
        public DateTime Desde;
        public DateTime Hasta;

        public List<RenglonMesero> Meseros = new List<RenglonMesero>();
        public List<RenglonPlataforma> Plataformas = new List<RenglonPlataforma>();

        // Propinas por forma de pago.
        public List<RenglonPropinaForma> PropinasPorForma = new List<RenglonPropinaForma>();

        // Falso cuando la propina no se pudo leer — distinto a que la cuenta traiga una
        // propina CERO de verdad.
        public bool PropinaPorFormaLegible = true;
        /// <summary>
        /// False marks the tip as unreadable; it also makes TieneAlgo true so the failure is still
        /// recorded with the closing.
        /// </summary>
        public bool PropinaLegible = true;

        // Avisos internos que se estampan junto al corte. No se muestran; sirven para
        // enterarse de una degradación que de otro modo quedaría oculta.
        public List<string> Avisos = new List<string>();

        public sealed class RenglonMesero
        {
            /// <summary>
            /// Nullable so tabs without an assigned waiter can still have a row.
            /// </summary>
            public int? IdMesero;
            public string Nombre = string.Empty;
            public int Cuentas;

            // Las mesas que atendió este mesero.
            public int Mesas;
            public int Comensales;

            public decimal Cobrado;
            public decimal Propina;
        }

        public sealed class RenglonPlataforma
        {
            /// <summary>
            /// Nullable so sales without a platform can be grouped in their own row.
            /// </summary>
            public int? IdPlataforma;
            public string Nombre = string.Empty;
            public int Cuentas;
            public decimal Cobrado;
        }

        public sealed class RenglonPropinaForma
        {
            public int IdFormaPago;
            public string Nombre = string.Empty;
            public decimal Propina;
        }

        /// <summary>
        /// True si hay algo que aportar al corte: sin esto, estampar datos de
        /// restaurante sería escribir ruido en cada corte de una caja de abarrotes.
        /// </summary>
        public bool TieneAlgo => TotalCuentas > 0 || TotalPropinas != 0m
                                 || Meseros.Count > 0 || !PropinaLegible
                                 || Plataformas.Count > 0;
    }
}

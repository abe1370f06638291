using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes
{
    /// <summary>
    /// Matemática PURA de los puntos de fidelidad: función determinista, sin BD ni estado.
    /// </summary>
    /// <remarks>
    /// Por cada $X de compra acumulable se dan puntos; los puntos se canjean por pesos
    /// (1 punto = valor capturado en la forma de pago "Por puntos"). Al no depender de quién
    /// llama, la venta y la reversa por devolución usan exactamente estas funciones.
    ///
    /// <list type="bullet">
    ///   <item>Lo que se paga con puntos no acumula; lo que se compra a crédito o con descuento
    ///     puede excluirse según la configuración de la tienda.</item>
    ///   <item>1 punto se canjea por una cantidad fija de pesos que la tienda captura.</item>
    ///   <item>El "Público en general" no acumula puntos.</item>
    ///   <item>No se canjean más puntos que el importe de la venta.</item>
    /// </list>
    /// </remarks>
    public static class PuntosCalculo
    {
        /// <summary>
        /// Importe de la venta del que sí se gana fidelidad: el total, menos la parte pagada
        /// con puntos.
        /// </summary>
        public static decimal BaseAcumulable(decimal totalVenta, decimal pesosPagadosConPuntos)
        {
            // Negative inputs count as zero, and the result never goes below zero. For example, a
            // total of 500 with 120 paid in points gives 380. If the points payment exceeds the
            // total, the result is 0.
            decimal total = Math.Max(0m, totalVenta);
            decimal conPuntos = Math.Max(0m, pesosPagadosConPuntos);
            return Math.Max(0m, total - conPuntos);
        }

        /// <summary>
        /// Base acumulable aplicando además las exclusiones de la tienda: lo pagado A CRÉDITO y
        /// lo vendido CON DESCUENTO. Cada exclusión solo actúa cuando viene prendida.
        /// </summary>
        public static decimal BaseAcumulable(
            decimal totalVenta,
            decimal pesosPagadosConPuntos,
            decimal pesosACredito,
            decimal pesosConDescuento,
            bool excluirCredito,
            bool excluirConDescuento)
        {
            decimal baseTotal = BaseAcumulable(totalVenta, pesosPagadosConPuntos);

            // Each exclusion is added only when its flag is on, and both can be on together. The
            // combined exclusion may exceed the base, so the final Max keeps the result at 0. For
            // example, a base of 380, credit 200 and discount 250, both excluded, gives 0.
            decimal excluir = 0m;
            if (excluirCredito) excluir += Math.Max(0m, pesosACredito);
            if (excluirConDescuento) excluir += Math.Max(0m, pesosConDescuento);

            return Math.Max(0m, baseTotal - excluir);
        }

        /// <summary>
        /// Puntos que da una compra: la base entre lo que vale un punto, redondeado hacia abajo
        /// (un punto es uno completo; el cliente no recibe medios). 0 si no alcanza ni un punto.
        /// </summary>
        public static decimal PuntosPorCompra(decimal baseAcumulable, decimal pesosPorPunto)
        {
            // This guard avoids dividing by zero when no rate is captured. Floor keeps whole
            // points only: 380 / 50 = 7.6 gives 7.
            if (baseAcumulable <= 0m || pesosPorPunto <= 0m) return 0m;
            return Math.Floor(baseAcumulable / pesosPorPunto);
        }

        /// <summary>
        /// Valor en pesos de un canje: cada punto se canjea por una cantidad fija que la tienda
        /// captura. Redondeo comercial a centavos.
        /// </summary>
        public static decimal PuntosAPesos(decimal puntos, decimal valorCanje)
        {
            if (puntos <= 0m || valorCanje <= 0m) return 0m;
            // Rounds to cents with midpoints away from zero. For example, 3 points at 0.335 is
            // 1.005, which becomes 1.01.
            return Math.Round(puntos * valorCanje, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Máximo de puntos que un cliente puede canjear en una venta: su saldo, topado a los
        /// puntos que cubren la venta entera, en enteros hacia abajo. 0 si no alcanza el mínimo
        /// configurado.
        /// </summary>
        public static decimal MaximoCanjeable(decimal saldoPuntos, decimal totalVenta, decimal valorCanje, decimal minimoCanje)
        {
            if (saldoPuntos <= 0m || totalVenta <= 0m || valorCanje <= 0m) return 0m;

            // Caps redemption so it never pays more than the sale. For example, a total of 95 at
            // 10 per point allows 9 points ($90), not 10. A fractional balance is also floored.
            decimal puntosParaTotal = Math.Floor(totalVenta / valorCanje);
            decimal canjeable = Math.Floor(Math.Min(Math.Max(0m, saldoPuntos), puntosParaTotal));

            if (canjeable <= 0m) return 0m;
            // The minimum is checked after the cap. A client with plenty of balance still gets 0
            // when the sale is too small to reach the minimum.
            if (canjeable < Math.Max(0m, minimoCanje)) return 0m;

            return canjeable;
        }

        /// <summary>
        /// Puntos para pagar un abono. Exige puntos ENTEROS: si el importe no es un múltiplo
        /// exacto del valor del punto, el abono se rechaza con el motivo.
        /// </summary>
        public static (decimal Puntos, string Error) CanjeDeAbono(decimal importe, decimal saldoPuntos, decimal valorCanje, decimal minimoCanje)
        {
            if (importe <= 0m)
            {
                return (0m, "El importe del abono tiene que ser mayor que cero.");
            }
            if (valorCanje <= 0m)
            {
                return (0m, "La forma de pago está marcada «Por puntos» pero no tiene capturado cuánto vale un punto. Captúrelo en Catálogos → Formas de pago → «Valor del punto al canjear», o use otra forma de pago.");
            }

            // Floor and then convert back: if the points do not reproduce the amount exactly, it
            // is not a whole number of points. For example, 25 at 10 per point gives 2 points = 20
            // ≠ 25, so it is rejected, and the message suggests paying 20.
            decimal puntosNecesarios = Math.Floor(importe / valorCanje);
            decimal pesosDePuntos = PuntosAPesos(puntosNecesarios, valorCanje);
            // The amount is rounded to cents before comparing, so digits below a cent do not cause
            // a rejection by themselves.
            if (pesosDePuntos != Math.Round(importe, 2, MidpointRounding.AwayFromZero))
            {
                // En un abono la diferencia no se regala: el importe tiene que cubrirse con
                // puntos completos.
                return (0m, $"Con puntos se abona por puntos completos de {Pesos(valorCanje)}: {Pesos(importe)} no lo es. " +
                    (puntosNecesarios > 0m
                        ? $"Abone {Pesos(pesosDePuntos)} ({puntosNecesarios:0} puntos) con puntos y el resto con otra forma de pago."
                        : "Use otra forma de pago."));
            }

            // Only whole points of the balance can be used; a fractional remainder is ignored.
            decimal disponibles = Math.Floor(Math.Max(0m, saldoPuntos));
            if (puntosNecesarios > disponibles)
            {
                return (0m, $"El cliente tiene {disponibles:0} puntos ({Pesos(PuntosAPesos(disponibles, valorCanje))}) " +
                    $"y el abono necesita {puntosNecesarios:0}. Abone hasta {Pesos(PuntosAPesos(disponibles, valorCanje))} con puntos y el resto con otra forma.");
            }
            // Checks run in a fixed order: whole multiple, then balance, then minimum. Only the
            // first failure is reported.
            if (puntosNecesarios < Math.Max(0m, minimoCanje))
            {
                return (0m, $"El mínimo para canjear es de {Math.Max(0m, minimoCanje):0} puntos y el abono usa {puntosNecesarios:0}.");
            }

            // Success is signalled by an empty error string together with the points.
            return (puntosNecesarios, string.Empty);
        }

        private static string Pesos(decimal v) =>
            "$" + v.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Resultado del cálculo de una reversa de puntos.</summary>
        public readonly struct PlanReversa
        {
            public PlanReversa(decimal puntos, decimal objetivo, decimal noAplicado, string motivo)
            {
                Puntos = puntos;
                Objetivo = objetivo;
                NoAplicado = noAplicado;
                // Motivo is never null, so callers can show it without checking.
                Motivo = motivo ?? string.Empty;
            }

            /// <summary>Puntos a descontar AHORA (0 si no procede nada).</summary>
            public decimal Puntos { get; }

            /// <summary>Puntos que la reversa debería llevar aplicados en total, ya revertidos
            /// incluidos.</summary>
            public decimal Objetivo { get; }

            /// <summary>Puntos que no se revierten aunque correspondan (ya canjeados).</summary>
            public decimal NoAplicado { get; }

            public string Motivo { get; }
        }

        /// <summary>
        /// Próximo vencimiento del cliente: la fecha de vencimiento de la acumulación VIGENTE
        /// más vieja y los puntos de ESE vencimiento. Función pura: no lee BD ni el reloj.
        /// Si la vigencia es 0 ("no maneja"), no caduca nunca y devuelve null.
        ///
        /// <para>Consumo EN ORDEN: lo canjeado se descuenta primero de las acumulaciones más
        /// viejas; lo que queda de ese bloque es lo que caduca primero.</para>
        /// </summary>
        public static ProximoVence? ProximoVencimiento(
            IEnumerable<PuntosCaducidadCalculo.Acumulacion> acumulaciones,
            decimal totalConsumido,
            int diasVigencia)
        {
            // A validity of zero or less means points never expire; null is returned.
            if (diasVigencia <= 0) return null;

            decimal consumoPorAplicar = Math.Max(0m, totalConsumido);

            // A null list counts as empty. Sorting by date makes consumption come out of the
            // oldest lots first.
            foreach (PuntosCaducidadCalculo.Acumulacion a in (acumulaciones ?? Enumerable.Empty<PuntosCaducidadCalculo.Acumulacion>())
                .OrderBy(x => x.Fecha))
            {
                decimal vigente = a.Puntos;
                if (vigente <= 0m) continue;

                // Consumption is applied oldest-first. For example, lots of 100 (older) and 50
                // (newer) with 120 consumed: the older lot is used up and 30 remain in the newer
                // one. That lot's date plus the validity is returned with 30 points.
                if (consumoPorAplicar > 0m)
                {
                    decimal consumido = Math.Min(consumoPorAplicar, vigente);
                    vigente -= consumido;
                    consumoPorAplicar -= consumido;
                }

                if (vigente > 0m)
                {
                    // Date drops the time of day, so expiry always falls on a day boundary.
                    return new ProximoVence(a.Fecha.Date.AddDays(diasVigencia), vigente);
                }
            }

            // Null is also returned when every lot is consumed or no lot has positive points.
            return null;
        }

        /// <summary>
        /// Próximo vencimiento de un cliente cuyos lotes pueden traer vigencias DISTINTAS: de los
        /// que aún quedan tras aplicar el consumo en orden, el que caduca ANTES según la regla de
        /// cada lote (o <paramref name="vigenciaPorOmision"/> si el lote no fija la suya).
        /// Si varios lotes vencen el mismo día, se suman sus puntos.
        /// </summary>
        public static ProximoVence? ProximoVencimientoPorLote(
            IEnumerable<PuntosCaducidadCalculo.Acumulacion> acumulaciones,
            decimal totalConsumido,
            int vigenciaPorOmision)
        {
            // Consumption follows date order regardless of each lot's own validity. A newer lot
            // with a short validity can therefore expire before older ones.
            decimal consumoPorAplicar = Math.Max(0m, totalConsumido);

            DateTime? masTemprano = null;
            decimal puntosEnEse = 0m;

            foreach (PuntosCaducidadCalculo.Acumulacion a in (acumulaciones ?? Enumerable.Empty<PuntosCaducidadCalculo.Acumulacion>())
                .OrderBy(x => x.Fecha))
            {
                decimal vigente = a.Puntos;
                if (vigente <= 0m) continue;

                if (consumoPorAplicar > 0m)
                {
                    decimal consumido = Math.Min(consumoPorAplicar, vigente);
                    vigente -= consumido;
                    consumoPorAplicar -= consumido;
                }

                if (vigente <= 0m) continue;

                int dias = PuntosCaducidadCalculo.VigenciaDe(a, vigenciaPorOmision);
                // A lot whose rule gives zero or fewer days never expires. It has still absorbed
                // consumption in the step above.
                if (dias <= 0) continue; // este lote no caduca

                DateTime vence = a.Fecha.Date.AddDays(dias);
                // The earliest expiry wins. Lots that expire on that same day add their points: 20
                // and 15 expiring on the same date report 35.
                if (masTemprano is null || vence < masTemprano.Value)
                {
                    masTemprano = vence;
                    puntosEnEse = vigente;
                }
                else if (vence == masTemprano.Value)
                {
                    // Varios lotes vencen el mismo día: la cifra es la de toda esa fecha.
                    puntosEnEse += vigente;
                }
            }

            return masTemprano is null ? null : new ProximoVence(masTemprano.Value, puntosEnEse);
        }

        public readonly struct ProximoVence
        {
            public ProximoVence(DateTime fecha, decimal puntos)
            {
                Fecha = fecha;
                Puntos = puntos;
            }

            public DateTime Fecha { get; }

            public decimal Puntos { get; }
        }

        /// <summary>Plan para revertir los puntos de una venta en proporción a lo devuelto.</summary>
        /// <param name="puntosAcumuladosVenta">Puntos que otorgó la venta.</param>
        /// <param name="totalVenta">Importe pagado en la venta.</param>
        /// <param name="importeDevueltoAcumulado">Importe devuelto de la venta hasta ahora.</param>
        /// <param name="puntosYaRevertidos">Puntos que ya se revirtieron antes por esta misma
        /// venta: se restan para no descontar dos veces.</param>
        /// <param name="saldoActualCliente">Saldo actual del cliente: no se le quitan puntos que
        /// ya no tiene.</param>
        /// <returns>Puntos a descontar; si no, el motivo de por qué no hay nada que hacer.</returns>
        public static PlanReversa ReversaPorDevolucion(
            decimal puntosAcumuladosVenta,
            decimal totalVenta,
            decimal importeDevueltoAcumulado,
            decimal puntosYaRevertidos,
            decimal saldoActualCliente)
        {
            decimal otorgados = Math.Max(0m, puntosAcumuladosVenta);
            decimal yaRevertidos = Math.Max(0m, puntosYaRevertidos);

            if (otorgados <= 0m)
                return new PlanReversa(0m, yaRevertidos, 0m, "La venta no otorgó puntos: no hay nada que revertir.");

            if (totalVenta <= 0m)
                return new PlanReversa(0m, yaRevertidos, 0m, "La venta no tiene importe: no hay proporción que aplicar.");

            if (importeDevueltoAcumulado <= 0m)
                return new PlanReversa(0m, yaRevertidos, 0m, "No hay importe devuelto.");

            // The proportion is capped at 1 so returns above the sale total do not over-reverse.
            // Floor favours the client: 100 points with 333 returned of 1000 gives 33.
            decimal proporcion = Math.Min(1m, importeDevueltoAcumulado / totalVenta);
            decimal puntosQueCorresponden = Math.Floor(otorgados * proporcion);
            // No revertir más de lo otorgado.
            if (puntosQueCorresponden > otorgados) puntosQueCorresponden = otorgados;

            // The returned amount is cumulative, so earlier reversals are subtracted. For example,
            // returns reaching 500 of 1000 target 50 points. With 33 already reversed, 17 remain.
            decimal puntosPorRevertir = puntosQueCorresponden - yaRevertidos;
            if (puntosPorRevertir <= 0m)
                return new PlanReversa(0m, puntosQueCorresponden, 0m, "La devolución ya está reflejada en los puntos del cliente.");

            // No le quitamos más de los que tiene: ya canjeó el resto.
            decimal saldo = Math.Max(0m, saldoActualCliente);
            // Only points the client still holds are deducted. The shortfall goes into NoAplicado,
            // while Objetivo keeps the full target.
            decimal descontar = Math.Min(puntosPorRevertir, saldo);
            decimal noAplicado = puntosPorRevertir - descontar;

            string motivo = noAplicado > 0m
                ? $"Devuelto {proporcion:P2} de la venta: corresponden {puntosPorRevertir:N0} puntos, " +
                  $"pero el cliente solo tiene {saldo:N0} (ya canjeó el resto). Quedan {noAplicado:N0} sin descontar."
                : $"Devuelto {proporcion:P2} de la venta: se descuentan {descontar:N0} de los {otorgados:N0} puntos otorgados.";

            return new PlanReversa(descontar, puntosQueCorresponden, noAplicado, motivo);
        }

        // ---------------------------------------------------------------
        // Público en general
        // ---------------------------------------------------------------

        /// <summary>
        /// ¿El cliente con el que se hace una venta acumula puntos de fidelidad?
        /// </summary>
        /// <param name="idCliente">Cliente con el que se hizo la venta (0 = sin cliente).</param>
        /// <param name="idClientePredeterminado">Cliente predeterminado de la tienda (0 si no
        /// lo hay): el «Público en general», que no acumula.</param>
        /// <param name="nombreCliente">Su nombre, para reconocer al «Público en general» dado de
        /// alta como cliente normal.</param>
        /// <param name="excluirEspeciales">Si hay que excluir a ese público de los puntos. Apagado,
        /// todo cliente identificado acumula.</param>
        public static bool ClienteAcumula(int idCliente, int idClientePredeterminado, string nombreCliente, bool excluirEspeciales)
        {
            // An id of zero or less means no client, and a sale with no client never earns points.
            if (idCliente <= 0) return false;
            if (!excluirEspeciales) return true;
            // Id 1 is always treated as the general public when exclusion is on, even with no
            // default client configured.
            if (idCliente == 1) return false;
            if (idClientePredeterminado > 0 && idCliente == idClientePredeterminado) return false;

            // The name check catches a general-public client registered under some other id.
            return !EsNombreDePublicoGeneral(nombreCliente);
        }

        /// <summary>
        /// ¿El nombre corresponde al «Público en general» o a una venta de mostrador?
        ///
        /// <para>El nombre se NORMALIZA antes de comparar: mayúsculas, sin acentos, con puntos y
        /// comas tratados como separadores y sin espacios repetidos.</para>
        /// </summary>
        public static bool EsNombreDePublicoGeneral(string nombre)
        {
            string n = Normalizar(nombre);
            // Empty or whitespace names are never treated as general public.
            if (n.Length == 0) return false;

            return n == "PUBLICO EN GENERAL" || n == "PUBLICO GENERAL" || n == "PUBLICO"
                || n == "VENTA AL PUBLICO EN GENERAL" || n == "MOSTRADOR" || n == "VENTA MOSTRADOR"
                || n == "CLIENTE MOSTRADOR" || n == "VENTA DE MOSTRADOR" || n == "SIN CLIENTE";
        }

        private static string Normalizar(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            var sb = new System.Text.StringBuilder(s.Length);
            bool espacio = false;

            // Trim and upper-casing happen first, so the accent map needs only uppercase vowels.
            // Other characters, such as Ñ, pass through unchanged.
            foreach (char c in s.Trim().ToUpperInvariant())
            {
                // Se quitan los acentos de las vocales.
                char b = c switch
                {
                    'Á' or 'À' or 'Â' or 'Ä' => 'A',
                    'É' or 'È' or 'Ê' or 'Ë' => 'E',
                    'Í' or 'Ì' or 'Î' or 'Ï' => 'I',
                    'Ó' or 'Ò' or 'Ô' or 'Ö' => 'O',
                    'Ú' or 'Ù' or 'Û' or 'Ü' => 'U',
                    _ => c,
                };

                // Espacios, puntos y comas cuentan como un solo separador.
                if (char.IsWhiteSpace(b) || b == '.' || b == ',')
                {
                    // Leading separators are dropped, and a pending space is emitted only before
                    // the next real character, so trailing separators vanish. For example, "
                    // Público,  en general. " becomes "PUBLICO EN GENERAL".
                    if (sb.Length > 0) espacio = true;
                    continue;
                }

                if (espacio)
                {
                    sb.Append(' ');
                    espacio = false;
                }

                sb.Append(b);
            }

            return sb.ToString();
        }
    }
}

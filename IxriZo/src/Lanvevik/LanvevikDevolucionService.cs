#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using IxriZo.Core.Lanvevik;
using IxriZo.Helpers;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Resultado de la devolución al cancelar/regresar una venta.
    /// </summary>
    /// <param name="HuboCargos">Hubo al menos un cargo Lanvevik que revisar.</param>
    /// <param name="Devueltos">Devoluciones confirmadas por Lanvevik.</param>
    /// <param name="MontoDevuelto">Monto total devuelto confirmado.</param>
    /// <param name="Avisos">Avisos para mostrarle al cajero.</param>
    public sealed record LanvevikDevolucionResultado(
        bool HuboCargos,
        int Devueltos,
        decimal MontoDevuelto,
        IReadOnlyList<string> Avisos)
    {
        /// <summary>Sin cargos: nada que hacer y nada que avisar.</summary>
        public static LanvevikDevolucionResultado SinCargos { get; } =
            new LanvevikDevolucionResultado(false, 0, 0m, Array.Empty<string>());

        public bool RequiereAtencion => Avisos.Count > 0;
    }

    /// <summary>
    /// Devuelve el saldo Lanvevik Ejad al CANCELAR o REGRESAR una venta.
    ///
    /// Si Lanvevik no confirma la devolución de un cargo se AVISA, pero el resultado
    /// no impide seguir con la cancelación.
    /// </summary>
    public static class LanvevikDevolucionService
    {
        /// <summary>
        /// Devuelve el saldo de todos los cargos de una venta que estén aplicados
        /// a la cuenta Lanvevik del cliente. Bloqueante a propósito: el llamador
        /// (cancelación/regreso) espera el resultado.
        /// </summary>
        public static LanvevikDevolucionResultado DevolverPorVenta(int idVenta, decimal? montoADevolver = null)
        {
            try
            {
                // A missing table or invalid sale id is treated as having no charges, so
                // cancellation proceeds with no warning.
                if (idVenta <= 0 || !TransaccionLanvevikRepo.TablaDisponible())
                    return LanvevikDevolucionResultado.SinCargos;

                List<LanvevikCargoLocal> cargos = TransaccionLanvevikRepo.ObtenerPorVenta(idVenta);
                if (cargos.Count == 0)
                    return LanvevikDevolucionResultado.SinCargos;

                List<string> avisos = new List<string>();
                int devueltos = 0;
                decimal montoDevuelto = 0m;

                // Cargos INCIERTOS: no se sabe si Lanvevik llegó a aplicarlos. No se
                // devuelven a ciegas: se le avisa al cajero que lo verifique en el portal.
                foreach (LanvevikCargoLocal c in cargos.Where(c => c.EstaIncierto))
                    avisos.Add($"El cargo Lanvevik {c.Referencia} ({c.Monto:C2}) quedó SIN CONFIRMAR: verifique con " +
                               "Lanvevik Ejad si se aplicó y, si sí, devuélvalo desde su portal.");

                // Only applied charges that carry a remote ChargeId can be refunded remotely;
                // uncertain ones were already turned into warnings above.
                List<LanvevikCargoLocal> aplicados = cargos.Where(c => c.EstaAplicado && !string.IsNullOrWhiteSpace(c.ChargeId)).ToList();
                if (aplicados.Count == 0)
                    return new LanvevikDevolucionResultado(cargos.Count > 0, 0, 0m, avisos);

                LanvevikService servicio = new LanvevikService(null);
                if (!servicio.Habilitada)
                {
                    // La venta SÍ tuvo cobro Lanvevik y ahora no se puede devolver desde el
                    // POS. Eso debe quedar visible aunque la cancelación siga adelante.
                    avisos.Add("Hay cargos con saldo Lanvevik Ejad en esta venta, pero la integración no está configurada en este equipo: el saldo NO se regresó. Configúrela o devuelva el cargo desde el portal de Lanvevik Ejad.");
                    return new LanvevikDevolucionResultado(true, 0, 0m, avisos);
                }

                decimal? restante = montoADevolver;
                foreach (LanvevikCargoLocal cargo in aplicados)
                {
                    try
                    {
                        // Antes de devolver se consulta el cargo REAL en Lanvevik: si la consulta
                        // tiene éxito se usan su total y lo ya devuelto; si no, los datos locales.
                        LanvevikCargoDetalle consulta = EsperarRed(() => servicio.ObtenerCargoAsync(cargo.ChargeId));

                        // A successful lookup that reports a zero total is ignored in favour of
                        // the local amount, so the plan never starts from zero.
                        decimal totalActual = consulta.Resultado.EsExito && consulta.TotalAmount > 0m
                            ? consulta.TotalAmount
                            : cargo.Monto;
                        decimal yaDevuelto = consulta.Resultado.EsExito ? consulta.TotalRefunded : cargo.MontoDevuelto;
                        // If the remote lookup failed, the charge is assumed refundable and the
                        // local totals are used, letting the refund still be attempted.
                        bool devolvible = consulta.Resultado.EsExito ? consulta.EsRefundable : true;

                        // This check runs after the totals are computed but before planning, so a
                        // charge unknown remotely never reaches the refund call.
                        if (consulta.Resultado.Tipo == LanvevikResultadoTipo.CargoNoEncontrado)
                        {
                            // Lanvevik no tiene esa referencia. No hay nada sensato que
                            // intentar: se avisa y se deja para el portal.
                            avisos.Add($"Lanvevik Ejad no encuentra el cargo {cargo.ChargeId} ({cargo.Monto:C2}): " +
                                       "revíselo en su portal.");
                            continue;
                        }

                        // El monto se PLANEA (y valida) antes de llamar al remoto.
                        if (restante <= 0m) continue;
                        LanvevikDevolucion plan = LanvevikDevolucionPlan.Planear(
                            totalActual, yaDevuelto, restante ?? totalActual, devolvible, true);

                        if (plan.Accion == LanvevikDevolucionAccion.NadaQueHacer)
                        {
                            // Solo se registra localmente lo que Lanvevik ya devolvió.
                            if (yaDevuelto > 0) TransaccionLanvevikRepo.MarcarDevuelto(cargo.Id, yaDevuelto);
                            continue;
                        }

                        if (plan.Accion == LanvevikDevolucionAccion.Bloqueada)
                        {
                            avisos.Add(plan.Motivo);
                            continue;
                        }

                        LanvevikClasificacion resultado = EsperarRed(() =>
                            servicio.DevolverAsync(cargo.ChargeId));

                        // Se reconcilia cuando la devolución quedó confirmada O cuando
                        // ya lo estaba (un "ya devuelto" no es falla).
                        if (resultado.EsExito || resultado.Tipo == LanvevikResultadoTipo.YaDevuelto)
                        {
                            TransaccionLanvevikRepo.MarcarDevuelto(cargo.Id, plan.Monto);
                            devueltos++;
                            montoDevuelto += plan.Monto;
                            restante -= plan.Monto;
                        }
                        else
                        {
                            avisos.Add($"No se pudo regresar el saldo del cargo {cargo.ChargeId} ({plan.Monto:C2})" +
                                       $": {resultado.Mensaje} Devuélvalo desde el portal de Lanvevik Ejad.");
                        }
                    }
                    catch (Exception exCargo)
                    {
                        AppLogger.Error($"[Lanvevik] falló la devolución del cargo {cargo.ChargeId} de la venta {idVenta}", exCargo);
                        avisos.Add($"No se pudo regresar el saldo del cargo {cargo.ChargeId} ({cargo.Monto:C2})" +
                                   $": {exCargo.Message} Devuélvalo desde el portal de Lanvevik Ejad.");
                    }
                }

                return new LanvevikDevolucionResultado(true, devueltos, montoDevuelto, avisos);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[Lanvevik] error al devolver el saldo de la venta {idVenta}", ex);
                // Nunca se silencia: siempre queda un aviso visible en la cancelación.
                return new LanvevikDevolucionResultado(true, 0, 0m, new[] {
                    "No se pudo procesar la devolución del saldo Lanvevik Ejad de esta venta: " + ex.Message +
                    " Revise el cargo en el portal de Lanvevik Ejad." });
            }
        }

        /// <summary>
        /// Ejecuta una operación de red de forma bloqueante (el POS es síncrono y este
        /// flujo ocurre antes de confirmar la cancelación) SIN anidados de contexto.
        /// </summary>
        private static T EsperarRed<T>(Func<Task<T>> operacion)
        {
            // Task.Run executes the async operation on the thread pool so that blocking on it from
            // the UI thread does not deadlock against the captured synchronization context.
            return Task.Run(operacion).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Cuánto se puede devolver Lanvevik Ejad de una venta: la suma de los cargos
        /// aplicados menos lo ya devuelto. 0 si la venta no tuvo cobro Lanvevik o ya se
        /// devolvió todo. Es LOCAL (no toca la red).
        /// </summary>
        public static decimal ImporteDevolvible(int idVenta)
        {
            try
            {
                if (idVenta <= 0 || !TransaccionLanvevikRepo.TablaDisponible()) return 0m;
                decimal pendiente = 0m;
                foreach (LanvevikCargoLocal c in TransaccionLanvevikRepo.ObtenerPorVenta(idVenta))
                {
                    // Each applied charge contributes at least zero, so an over-recorded refund on
                    // one charge cannot reduce the pending amount of another; for example, charges
                    // 100/30 and 50/60 give 70, not 60.
                    if (c.EstaAplicado) pendiente += Math.Max(0m, c.Monto - c.MontoDevuelto);
                }
                // Rounded to cents away from zero; for example 12.345 becomes 12.35.
                return Math.Max(0m, Math.Round(pendiente, 2, MidpointRounding.AwayFromZero));
            }
            catch (Exception ex)
            {
                // Errors return 0, which callers cannot tell apart from a sale with nothing left
                // to refund.
                AppLogger.Debug("[Lanvevik] importe devolvible: " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Cuánto YA se le regresó a Lanvevik de esta venta (acumulado de las devoluciones
        /// registradas en todos sus cargos). 0 si no hubo devolución.
        /// Local (consulta), como <see cref="ImporteDevolvible"/>.
        /// </summary>
        public static decimal DevueltoAcumuladoPorVenta(int idVenta)
        {
            try
            {
                if (idVenta <= 0 || !TransaccionLanvevikRepo.TablaDisponible()) return 0m;
                decimal devuelto = 0m;
                foreach (LanvevikCargoLocal c in TransaccionLanvevikRepo.ObtenerPorVenta(idVenta))
                    devuelto += Math.Max(0m, c.MontoDevuelto);
                return Math.Max(0m, Math.Round(devuelto, 2, MidpointRounding.AwayFromZero));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Lanvevik] devuelto acumulado: " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// La venta tuvo algún cargo Lanvevik (aplicado o incierto), aunque ya no se pueda
        /// devolver.
        /// </summary>
        public static bool VentaTieneCargosLanvevik(int idVenta)
        {
            try
            {
                return idVenta > 0
                    && TransaccionLanvevikRepo.TablaDisponible()
                    && TransaccionLanvevikRepo.ObtenerPorVenta(idVenta).Any(c => c.EstaAplicado || c.EstaIncierto);
            }
            catch
            {
                // Any failure is reported as "no Lanvevik charges".
                return false;
            }
        }
    }
}

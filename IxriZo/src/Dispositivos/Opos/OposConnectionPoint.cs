/*
 * Subscribes an event sink to a COM control's connection points and later unsubscribes it.
 * Conectar records each accepted subscription as a point-and-cookie pair in one list, and Dispose
 * walks that same list to undo them. Dispose should therefore run once the events are no longer
 * wanted.
 */
using System;
using System.Collections.Generic;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Conecta un receptor de eventos a los puntos de conexión COM de un control
    ///     OPOS y los desconecta al liberarse.
    /// </summary>
    internal sealed class OposConnectionPoint : IDisposable
    {
        /// <summary>
        /// Each entry pairs a connection point with the nonzero cookie its Advise returned, because
        /// Unadvise needs that exact cookie.
        /// </summary>
        private readonly List<(IConnectionPoint Punto, int Cookie)> _conexiones =
            new List<(IConnectionPoint Punto, int Cookie)>();

        /// <summary>
        ///     Intenta primero el punto de conexión de <paramref name="sourceIid"/>; si
        ///     no se puede, se suscribe a todos los que ofrezca el control.
        /// </summary>
        public bool Conectar(object controlObject, object sink, Guid? sourceIid = null)
        {
            try
            {
                if (controlObject is not IConnectionPointContainer contenedor)
                    return false;

                // When an interface id is given, its point is tried first and success returns at
                // once. Any failure falls through to subscribing to every point the control
                // offers.
                if (sourceIid.HasValue)
                {
                    try
                    {
                        var iid = sourceIid.Value;
                        contenedor.FindConnectionPoint(ref iid, out var punto);
                        if (punto != null)
                        {
                            punto.Advise(sink, out var cookie);
                            // A zero cookie counts as no subscription and is not recorded.
                            if (cookie != 0)
                            {
                                _conexiones.Add((punto, cookie));
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[OPOS] FindConnectionPoint: " + ex.Message);
                    }
                }

                contenedor.EnumConnectionPoints(out var puntos);
                puntos.Reset();
                var uno = new IConnectionPoint[1];
                // Fetches one point per call. The loop ends when Next stops returning 0 or returns
                // no element.
                while (puntos.Next(1, uno, out var traidos) == 0 && traidos == 1 && uno[0] != null)
                {
                    try
                    {
                        uno[0].Advise(sink, out var cookie);
                        if (cookie != 0)
                            _conexiones.Add((uno[0], cookie));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[OPOS] Advise CP: " + ex.Message);
                    }
                    uno[0] = null;
                }

                // True if at least one subscription is held, including ones left from earlier
                // calls on this instance.
                return _conexiones.Count > 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] Advise: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            foreach (var (punto, cookie) in _conexiones)
            {
                try
                {
                    punto.Unadvise(cookie);
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[OPOS] Unadvise: " + ex.Message);
                }
            }
            _conexiones.Clear();
        }
    }
}

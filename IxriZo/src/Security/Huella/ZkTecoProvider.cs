/*
 * Captures fingerprints from a ZKTeco reader and matches them with SourceAFIS. Disponible and
 * Capturar each initialize the SDK and close it in a finally block, so no device handle survives
 * between calls. A capture yields serialized SourceAFIS template bytes, which Verificar and
 * Identificar rebuild into FingerprintTemplate objects and score against Umbral.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxriZo.Helpers;
using SourceAFIS;
using ZkTecoFingerPrint;

namespace IxriZo.Security.Huella
{
    /// <summary>
    /// ZKTeco vía ZKFinger (ZkTecoFingerPrint.dll). Captura la plantilla; el emparejamiento se hace con SourceAFIS.
    /// Cada captura inicializa el SDK, abre el dispositivo y lo cierra al terminar.
    /// </summary>
    public sealed class ZkTecoProvider : IFingerprintProvider
    {
        /// <summary>
        /// After 15 seconds the token cancels the capture, which becomes the timeout failure.
        /// </summary>
        private const int TimeoutMs = 15000;
        /// <summary>
        /// The comparison is inclusive: a score of 40.0 passes and 39.9 fails.
        /// </summary>
        private const double Umbral = 40; // score mínimo para aceptar la coincidencia

        public string Nombre => "ZKTeco (ZKFinger)";
        public string Formato => "ZK-SourceAFIS";

        public bool Disponible
        {
            get
            {
                try
                {
                    // Every read initializes and then closes the SDK; any exception becomes false.
                    var init = ZkTecoFingerHost.Initialize();
                    return init.IsSuccess && ZkTecoFingerHost.GetDeviceCount() > 0;
                }
                catch (Exception ex) { AppLogger.Debug("[ZkTeco.Disponible] " + ex.Message); return false; }
                finally { try { ZkTecoFingerHost.Close(); } catch { } }
            }
        }

        public HuellaCaptura Capturar()
        {
            ZkDeviceResult open = null;
            try
            {
                var init = ZkTecoFingerHost.Initialize();
                if (!init.IsSuccess) return Fail("No se pudo inicializar el SDK ZKTeco.");
                if (ZkTecoFingerHost.GetDeviceCount() <= 0) return Fail("No se detectó el lector ZKTeco.");

                // Only the first device, index 0, is used, even when several are connected.
                open = ZkTecoFingerHost.OpenDevice(0);
                if (!open.IsSuccess || open.Value == null) return Fail("No se pudo abrir el lector ZKTeco.");

                using (var cts = new CancellationTokenSource(TimeoutMs))
                {
                    // Blocks the calling thread until a finger is read or the timeout cancels.
                    var r = open.Value.AcquireFingerprintAsync(cts.Token).GetAwaiter().GetResult();
                    if (r == null || !r.IsSuccess || r.Value?.Template == null)
                        return Fail("No se capturó la huella.");
                    // Calidad is fixed at 100, not measured from the capture.
                    return new HuellaCaptura { Ok = true, Template = r.Value.Template.ToByteArray(), Calidad = 100 };
                }
            }
            catch (OperationCanceledException) { return Fail("Tiempo de espera agotado para la huella."); }
            catch (Exception ex) { return Fail("ZKTeco: " + ex.Message); }
            finally
            {
                // Cleanup errors are swallowed so they don't replace the result already returned.
                try { open?.Dispose(); } catch { }
                try { ZkTecoFingerHost.Close(); } catch { }
            }
        }

        /// <summary>
        /// The sample count is ignored; enrolment is a single capture.
        /// </summary>
        public HuellaCaptura Enrolar(int muestras = 4) => Capturar(); // SourceAFIS empareja con 1 template; una captura basta

        public bool Verificar(byte[] template, byte[] candidato, out int score)
        {
            score = 0;
            try
            {
                // Invalid bytes in either template throw, which gives false with score 0.
                double s = new FingerprintMatcher(new FingerprintTemplate(template)).Match(new FingerprintTemplate(candidato));
                // The reported score is truncated, but acceptance uses the unrounded value: 39.9
                // reports 39 and fails, 40.7 reports 40 and passes.
                score = (int)s;
                return s >= Umbral;
            }
            catch (Exception ex) { AppLogger.Debug("[ZkTeco.Verificar] " + ex.Message); return false; }
        }

        public HuellaIdentificacion Identificar(byte[] candidato, IReadOnlyList<(int Id, byte[] Tpl)> universo)
        {
            try
            {
                var pCandidato = new FingerprintTemplate(candidato);
                var matcher = new FingerprintMatcher(pCandidato);
                // Starting at 0 means a template scoring 0 is never picked.
                double mejor = 0; int idMejor = 0;
                foreach (var u in universo)
                {
                    double s;
                    // A stored template that fails to parse or match is logged and skipped, not
                    // fatal.
                    try { s = matcher.Match(new FingerprintTemplate(u.Tpl)); }
                    catch (Exception ex) { AppLogger.Debug("[ZkTeco.Identificar] template inválido: " + ex.Message); continue; }
                    // Strict greater-than keeps the first of tied scores: with 12, 55, 55 the
                    // first 55's user wins.
                    if (s > mejor) { mejor = s; idMejor = u.Id; }
                }
                // Below the threshold, for example a best score of 38, or with an empty universe,
                // the result is "Huella no reconocida.".
                return mejor >= Umbral && idMejor > 0
                    ? new HuellaIdentificacion { Ok = true, IdUsuario = idMejor, Score = (int)mejor }
                    : new HuellaIdentificacion { Ok = false, Error = "Huella no reconocida." };
            }
            catch (Exception ex) { return new HuellaIdentificacion { Ok = false, Error = "ZKTeco: " + ex.Message }; }
        }

        private static HuellaCaptura Fail(string msg) => new HuellaCaptura { Ok = false, Error = msg };
    }
}

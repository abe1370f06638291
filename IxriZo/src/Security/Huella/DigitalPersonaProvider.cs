/*
 * Wraps the DPUruNet SDK behind IFingerprintProvider. It can detect a reader, enroll by merging
 * several captures into one ANSI template, capture a single template, and compare templates
 * one-to-one or one-to-many. Enrolar and Capturar each open the first reader found and dispose it
 * in a finally block, so no reader is kept between calls. Stored templates arrive as bytes and
 * pass through ImportarFmd before any comparison. Failures come back as Ok=false results carrying
 * a message rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using DPUruNet;
using IxriZo.Helpers;

namespace IxriZo.Security.Huella
{
    /// <summary>
    /// Proveedor real para el lector HID DigitalPersona/Crossmatch "U.are.U".
    /// </summary>
    public sealed class DigitalPersonaProvider : IFingerprintProvider
    {
        private const int TimeoutMs = 10000;
        private static readonly Constants.Formats.Fmd FmtFmd = Constants.Formats.Fmd.ANSI;
        /// <summary>
        /// Integer division gives 21474. Verificar accepts only scores strictly below it, and
        /// Identificar passes it to the SDK as the threshold.
        /// </summary>
        private static readonly int Umbral = 0x7FFFFFFF / 100000; // ≈ 21474

        public string Nombre => "DigitalPersona U.are.U";
        public string Formato => "DP-ANSI";

        public bool Disponible
        {
            get
            {
                try
                {
                    // The reader counts as available when at least one reader is enumerated. Any
                    // SDK exception is logged at debug level and reported as false, so the getter
                    // does not throw.
                    var lectores = ReaderCollection.GetReaders();
                    return lectores != null && lectores.Count > 0;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[DigitalPersona.Disponible] " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>En apertura debe devolver un lector ABIERTO y listo para Capture().</summary>
        private static Reader AbrirLector()
        {
            var lectores = ReaderCollection.GetReaders();
            if (lectores == null || lectores.Count == 0) return null;
            // Only the first reader is used. A failed Open yields null, which callers report as no
            // reader detected. On success the caller owns the open reader and must dispose it.
            var reader = lectores[0];
            if (reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE) != Constants.ResultCode.DP_SUCCESS)
                return null;
            return reader;
        }

        /// <summary>Capture a la resolución nativa del lector (evita reescalado del SDK).</summary>
        private static CaptureResult CapturarFid(Reader reader)
        {
            // Falls back to 500 when the reader lists no resolutions; otherwise the first listed
            // value is used, so a list {500, 1000} captures at 500.
            int resolucion = 500;
            var res = reader.Capabilities?.Resolutions;
            if (res != null && res.Length > 0) resolucion = res[0];
            return reader.Capture(Constants.Formats.Fid.ANSI, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, TimeoutMs, resolucion);
        }

        public HuellaCaptura Enrolar(int muestras = 4)
        {
            try
            {
                var reader = AbrirLector();
                if (reader == null) return Fail("No se detectó el lector DigitalPersona.");
                try
                {
                    // Each sample is extracted as a pre-registration FMD. Any failed capture or
                    // extraction aborts the whole enrollment, and a failed capture reports its
                    // 1-based sample number.
                    var fmds = new List<Fmd>();
                    for (int i = 0; i < muestras; i++)
                    {
                        var res = CapturarFid(reader);
                        if (res == null || res.ResultCode != Constants.ResultCode.DP_SUCCESS || res.Data == null)
                            return Fail($"No se pudo capturar la muestra {i + 1}.");
                        var fe = FeatureExtraction.CreateFmdFromFid(res.Data, Constants.Formats.Fmd.DP_PRE_REGISTRATION);
                        if (fe.ResultCode != Constants.ResultCode.DP_SUCCESS || fe.Data == null)
                            return Fail("No se pudieron extraer las características de la huella.");
                        fmds.Add(fe.Data);
                    }
                    // The collected samples are merged into one ANSI template. Calidad is then set
                    // to a fixed 100, not a measured value.
                    var enroll = Enrollment.CreateEnrollmentFmd(FmtFmd, fmds);
                    if (enroll.ResultCode != Constants.ResultCode.DP_SUCCESS || enroll.Data == null)
                        return Fail("No se pudo crear el template de enrolamiento.");
                    return new HuellaCaptura { Ok = true, Template = enroll.Data.Bytes, Calidad = 100 };
                }
                finally { reader.Dispose(); }
            }
            catch (Exception ex) { return Fail("DigitalPersona: " + ex.Message); }
        }

        public HuellaCaptura Capturar()
        {
            try
            {
                var reader = AbrirLector();
                if (reader == null) return Fail("No se detectó el lector DigitalPersona.");
                try
                {
                    var res = CapturarFid(reader);
                    if (res == null || res.ResultCode != Constants.ResultCode.DP_SUCCESS || res.Data == null)
                        return Fail("No se capturó la huella.");
                    // Unlike enrollment, the single capture is extracted straight to ANSI, and
                    // Calidad takes the SDK quality cast to int.
                    var fe = FeatureExtraction.CreateFmdFromFid(res.Data, FmtFmd);
                    if (fe.ResultCode != Constants.ResultCode.DP_SUCCESS || fe.Data == null)
                        return Fail("No se pudieron extraer las características.");
                    return new HuellaCaptura { Ok = true, Template = fe.Data.Bytes, Calidad = (int)res.Quality };
                }
                finally { reader.Dispose(); }
            }
            catch (Exception ex) { return Fail("DigitalPersona: " + ex.Message); }
        }

        public bool Verificar(byte[] template, byte[] candidato, out int score)
        {
            // int.MaxValue remains the score whenever import, comparison or an exception ends the
            // method before a real score exists.
            score = int.MaxValue;
            try
            {
                var a = ImportarFmd(template);
                var b = ImportarFmd(candidato);
                if (a == null || b == null) return false;

                var cmp = Comparison.Compare(a, 0, b, 0);
                if (cmp.ResultCode != Constants.ResultCode.DP_SUCCESS) return false;

                score = cmp.Score;
                // Lower scores pass: a score of 500 returns true, while 21474 or more returns
                // false.
                return score < Umbral;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DigitalPersona.Verificar] " + ex.Message);
                return false;
            }
        }

        public HuellaIdentificacion Identificar(byte[] candidato, IReadOnlyList<(int Id, byte[] Tpl)> universo)
        {
            try
            {
                var sonda = ImportarFmd(candidato);
                if (sonda == null) return NoOk("Huella inválida.");

                // lista and mapa grow together, so position k in the SDK result maps back to
                // mapa[k]. Templates that fail to import are skipped in both. For example,
                // universo [(7, unreadable), (9, valid)] gives one FMD and mapa [9], so index 0
                // resolves to user 9.
                var lista = new List<Fmd>(universo.Count);
                var mapa = new List<int>(universo.Count);
                foreach ((int Usuario, byte[] Template) u in universo)
                {
                    var f = ImportarFmd(u.Template);
                    if (f != null) { lista.Add(f); mapa.Add(u.Usuario); }
                }
                if (lista.Count == 0) return NoOk("No hay templates válidos para comparar.");

                // Requests at most one candidate under Umbral; indices[0][0] is that candidate's
                // position in lista.
                var id = Comparison.Identify(sonda, 0, lista, Umbral, 1);
                if (id.ResultCode != Constants.ResultCode.DP_SUCCESS) return NoOk("Huella no reconocida.");

                var indices = id.Indexes;
                if (indices != null && indices.Length > 0 && indices[0] != null && indices[0].Length > 0)
                {
                    int pos = indices[0][0];
                    // A position outside mapa is reported as not recognized.
                    if (pos >= 0 && pos < mapa.Count) return new HuellaIdentificacion { Ok = true, IdUsuario = mapa[pos] };
                }
                return NoOk("Huella no reconocida.");
            }
            catch (Exception ex) { return NoOk("DigitalPersona: " + ex.Message); }
        }

        private static Fmd ImportarFmd(byte[] bytes)
        {
            // Null or empty input and a failed import both return null, so callers treat either as
            // an invalid template.
            if (bytes == null || bytes.Length == 0) return null;
            var imp = Importer.ImportFmd(bytes, FmtFmd, FmtFmd);
            return imp.ResultCode == Constants.ResultCode.DP_SUCCESS ? imp.Data : null;
        }

        private static HuellaCaptura Fail(string msg) => new HuellaCaptura { Ok = false, Error = msg };
        private static HuellaIdentificacion NoOk(string msg) => new HuellaIdentificacion { Ok = false, Error = msg };
    }
}

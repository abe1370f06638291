using IxriZo.Core.Fiscal;
using System;

namespace IxriZo.Core.Nomina
{
    /// <summary>
    /// Decide cómo timbrar un recibo de nómina y redacta el aviso de lo que el PAC dijo.
    /// </summary>
    public static class TimbradoReciboNomina
    {
        /// <summary>Qué hace el despacho en una llamada.</summary>
        public enum Paso
        {
            /// <summary>Construir el XML a partir del recibo y timbrarlo de entrada.</summary>
            Construir = 0,
            /// <summary>Reenviar el XML ya guardado en este recibo.</summary>
            Reenviar = 1,
        }

        /// <summary>QUÉ hace el despacho con el resultado de un timbrado.</summary>
        public enum ResultadoEnvio
        {
            /// <summary>Aceptado: el recibo sale como <b>TIMBRADO</b>.</summary>
            Timbrado = 0,
            /// <summary>El PAC lo devolvió y NO se timbró: se limpia el XML pendiente.</summary>
            Rechazado = 1,
            /// <summary>
            /// El PAC ya timbró y NO se pudo guardar, o el resultado no se pudo determinar: se CONSERVA el
            /// XML para que el siguiente intento reenvíe el MISMO XML y el PAC devuelva el mismo UUID en
            /// vez de emitir un segundo CFDI.
            /// </summary>
            EnDuda = 2,
        }

        /// <summary>
        /// Elige el paso. <b>Si ya hay un XML GUARDADO se REENVÍA ese y NO se reconstruye</b> — única
        /// forma de que el reenvío sea el mismo comprobante. Sin XML, se construye.
        /// </summary>
        public static Paso Decidir(string? xmlPendiente) =>
            string.IsNullOrWhiteSpace(xmlPendiente) ? Paso.Construir : Paso.Reenviar;

        /// <summary>
        /// Clasifica el resultado del envío: sin error es timbrado; un error ambiguo, o uno que indica
        /// que ya hubo timbre o que no vino UUID, queda en duda; cualquier otro es rechazo.
        /// </summary>
        public static ResultadoEnvio Clasificar(Exception? ex)
        {
            // No exception means the PAC accepted the stamp.
            if (ex is null) return ResultadoEnvio.Timbrado;
            // The ambiguity check runs before the message scan, so an ambiguous error is never
            // classified as a rejection.
            if (TimbradoAmbiguo.EsAmbiguo(ex)) return ResultadoEnvio.EnDuda;
            // The whole InnerException chain is searched, so a matching phrase at any depth marks
            // the result as in doubt. The match ignores case but depends on the exact wording.
            for (var cur = ex; cur is not null; cur = cur.InnerException)
            {
                var msg = cur.Message ?? string.Empty;
                if (msg.IndexOf("timbre previo", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("ya está timbrado",  StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("no devolvió UUID",            StringComparison.OrdinalIgnoreCase) >= 0)
                    return ResultadoEnvio.EnDuda;
            }
            // Anything else counts as a rejection, which clears the pending XML so the next
            // attempt builds a new one.
            return ResultadoEnvio.Rechazado;
        }

        /// <summary>Solo el rechazo del PAC limpia el XML pendiente.</summary>
        public static bool LimpiaPendiente(ResultadoEnvio r) => r == ResultadoEnvio.Rechazado;

        /// <summary>
        /// El mensaje cuando el PAC no respondió a tiempo: NO afirma que el recibo se timbró.
        /// </summary>
        public static string MensajeSinRespuesta(string recibo, string causa) =>
            $"El PAC no respondió a tiempo al timbrar {Doc(recibo)} ({Limpia(causa)}). El recibo PUDO haberse timbrado. " +
            "Vuelva a presionar «Timbrar»: se manda el MISMO comprobante y, si ya se timbró, el PAC devuelve el mismo UUID y se guarda. " +
            "Mientras tanto el recibo no se puede recalcular ni editar.";

        /// <summary><b>El PAC YA TIMBRÓ y NO se guardó.</b></summary>
        public static string MensajeTimbradoSinGuardar(string recibo, string uuid,
                                                       string rutaResguardo, string causa) =>
            $"El PAC TIMBRÓ {Doc(recibo)} (UUID {uuid}), pero no se pudo guardar en la base ({Limpia(causa)}). " +
            (string.IsNullOrWhiteSpace(rutaResguardo)
                ? string.Empty
                : "El XML timbrado quedó resguardado en «" + rutaResguardo + "». ") +
            "Vuelva a presionar «Timbrar»: se manda el MISMO comprobante, el PAC devuelve el mismo UUID y se guarda. Ese CFDI ya existe ante el SAT: no recalcule el recibo.";

        /// <summary>El mensaje cuando el PAC rechazó el recibo.</summary>
        public static string MensajeRechazo(string recibo, string motivo) =>
            $"El PAC rechazó {Doc(recibo)}: {Limpia(motivo).TrimEnd('.', ' ')}. Corrija el dato que indica y vuelva a timbrar.";

        /// <summary>
        /// This message is for when the last attempt stayed in doubt. It explains that editing now
        /// would produce a second CFDI instead of reusing the saved XML.
        /// </summary>
        public static string MotivoBloqueoEdicion(string recibo) =>
            "El último intento de timbrar " + Doc(recibo) + " quedó en DUDA (el PAC no contestó, o timbró y no " +
            "se guardó). Antes de recalcularlo o cambiar cualquier dato, vuelva a presionar «Timbrar»: se manda " +
            "el mismo comprobante y, si ya se timbró, se guarda su UUID. Cambiarlo ahora emitiría un SEGUNDO CFDI " +
            "del mismo recibo.";

        /// <summary>El mensaje cuando otra caja está timbrando el mismo recibo.</summary>
        public static string MensajeOtraCaja(string recibo) =>
            "Otra caja está timbrando " + Doc(recibo) + " en este momento. Espere a que termine y actualice la lista.";

        /// <summary>Cómo se nombra un recibo en los mensajes.</summary>
        public static string Nombre(int idRecibo) =>
            idRecibo > 0 ? "el recibo " + idRecibo.ToString(System.Globalization.CultureInfo.InvariantCulture) : "el recibo";

        /// <summary>
        /// A blank name falls back to the generic wording, so messages never show an empty gap.
        /// </summary>
        private static string Doc(string? recibo) =>
            !string.IsNullOrWhiteSpace(recibo) ? recibo!.Trim() : "el recibo";

        /// <summary>
        /// A blank cause becomes "sin detalle", so the parentheses in messages are never empty.
        /// </summary>
        private static string Limpia(string? s)
        {
            var t = (s ?? string.Empty).Trim();
            return t.Length > 0 ? t : "sin detalle";
        }
    }
}

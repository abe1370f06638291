namespace IxriZo.Core.Inventario
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Qué se anota cuando un lote se bloquea y qué queda para cuando se libera.
    ///
    /// Separado de <see cref="LoteCaducado"/> a propósito: bloqueo y caducidad son dos decisiones
    /// distintas.
    /// </summary>
    public static class BloqueoLote
    {
        public const string Bloqueado = "BLOQUEADO";
        public const string Activo = "ACTIVO";
        public const string Agotado = "AGOTADO";

        /// <summary>
        /// Estados a los que un lote con saldo vuelve tal cual al liberarse.
        /// </summary>
        private static readonly string[] _recuperables = { Activo, "CADUCADO", "RETAZO" };

        /// <summary>Nombres con que se registra el movimiento en la bitácora.</summary>
        public const string AccionBloqueo = "LoteBloqueado";
        /// <summary>
        /// Both action names are stored in the log, so changing them separates new entries from the
        /// ones already recorded.
        /// </summary>
        public const string AccionDesbloqueo = "LoteDesbloqueado";
        public const string EntidadLote = "Lote";

        public static string ValidarMotivo(string? motivo)
        {
            // Returns null when the reason is valid, and the error text otherwise. Whitespace only
            // counts as missing.
            if (!string.IsNullOrWhiteSpace(motivo)) return null;
            return "El motivo es obligatorio: queda en la bitácora del lote y es lo que se consulta cuando alguien pregunta por qué.";
        }

        public static string ValidarBloqueo(string estadoActual)
            => EsBloqueado(estadoActual) ? "El lote ya está bloqueado." : null;

        public static string ValidarDesbloqueo(string estadoActual)
            => EsBloqueado(estadoActual) ? null : "El lote no está bloqueado.";

        /// <summary>
        /// Comparison is trimmed and upper-cased, so " bloqueado " counts as blocked. A null state
        /// is treated as empty and is not blocked.
        /// </summary>
        public static bool EsBloqueado(string estado)
            => string.Equals(Normalizar(estado), Bloqueado, StringComparison.Ordinal);

        /// <summary>
        /// A qué vuelve el lote al liberarlo. Sin saldo, AGOTADO. Con saldo, el estado anterior si
        /// es uno de los recuperables y, si no, ACTIVO.
        /// </summary>
        public static string EstadoAlDesbloquear(decimal cantidadActual, string estadoAnterior)
        {
            // Zero or negative stock always goes to AGOTADO, whatever the state was before.
            if (cantidadActual <= 0) return Agotado;
            var anterior = Normalizar(estadoAnterior);
            // Any state outside the recoverable list, including BLOQUEADO itself or an empty one,
            // falls back to ACTIVO.
            return System.Array.IndexOf(_recuperables, anterior) >= 0 ? anterior : Activo;
        }

        /// <summary>
        /// El texto que va a Bitacora.Detalle. Empieza con «ANTES → DESPUÉS.», que es el
        /// encabezado que lee <see cref="EstadoAnteriorDelBloqueo"/>.
        /// </summary>
        public static string Detalle(
            string? estadoAntes,
            string? estadoDespues,
            string? numeroLote,
            string? claveArticulo,
            string? nombreArticulo,
            string? almacen,
            decimal cantidadActual,
            string? autorizo,
            string? motivo)
            => $"{Normalizar(estadoAntes)} → {Normalizar(estadoDespues)}. " +
               $"Lote «{(numeroLote ?? string.Empty).Trim()}» de [{(claveArticulo ?? string.Empty).Trim()}] {(nombreArticulo ?? string.Empty).Trim()}, " +
               $"almacén {(almacen ?? string.Empty).Trim()}, saldo {cantidadActual.ToString("0.####", CultureInfo.InvariantCulture)}. " +
               $"Autorizó {autorizo}. Motivo: {(motivo ?? string.Empty).Trim()}";

        /// <summary>
        /// Only matches headers whose destination state is BLOQUEADO, and the previous state must
        /// be uppercase letters A–Z only. The arrow must be the same character that Detalle writes.
        /// </summary>
        static readonly Regex _encabezado = new Regex(
            @"^\s*([A-Z]+)\s*→\s*BLOQUEADO\.",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// El estado al que volver, leído del encabezado de <see cref="Detalle"/>. Queda null con
        /// un detalle que no tiene esa forma.
        /// </summary>
        public static string EstadoAnteriorDelBloqueo(string? detalle)
        {
            if (string.IsNullOrWhiteSpace(detalle)) return null;
            var m = _encabezado.Match(detalle);
            // For "CADUCADO → BLOQUEADO. Lote ..." this returns "CADUCADO". For an unblock entry
            // ("BLOQUEADO → ACTIVO.") it returns null.
            return m.Success ? m.Groups[1].Value : null;
        }

        static string Normalizar(string estado) => (estado ?? string.Empty).Trim().ToUpperInvariant();
    }
}

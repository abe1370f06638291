using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Decodifica el código de barras EAN-13 puro con peso/piezas
    /// embebidos. Soporta N prefijos simultáneos para peso y N prefijos para piezas
    /// (cada uno con su propio número de decimales). Defaults vendrían de Config.
    /// </summary>
    public static class CodigoBarrasPeso
    {
        // Configurable desde Config.
        private static int _longTotal = 13;
        private static int _longClave = 5;

        // Grupo peso (1..N códigos, tres decimales por defecto).
        private static GrupoPrefijos _grupoPeso = new GrupoPrefijos(Array.Empty<string>(), 3, TipoCantidadEmbebida.Peso);

        // Grupo piezas (1..N códigos, cero decimales por defecto).
        private static GrupoPrefijos _grupoPiezas = new GrupoPrefijos(Array.Empty<string>(), 0, TipoCantidadEmbebida.Piezas);

        // Grupo monto: la " cantidad" es el TOTAL $ de la partida.
        private static GrupoPrefijos _grupoMonto = new GrupoPrefijos(Array.Empty<string>(), 2, TipoCantidadEmbebida.Monto);

        // Flag "0.00 = pieza": si el monto decodificado == 0, tratar como Piezas(1)
        // en lugar de error. Lo pone ConfigurarDesdeConfig.
        private static bool _montoCeroEsPieza;

        // Cuando true, clave incluye prefijo completo (sin strip de 0).
        // Precisión: usar cuando ambos "25" y "26" tienen PLUs válidos.
        private static bool _claveIncluyePrefijo;

        /// <summary>
        /// Configura los prefijos, decimales, longitudes y modo de trim desde Config.
        /// Llamar antes de cada escaneo asegura que cambios en Configuración
        /// se apliquen sin reiniciar el POS.
        ///
        /// Parámetros de peso:   prefijosPeso   — CSV de 1..N códigos de 2 dígitos
        /// Parámetros de piezas: prefijosPiezas — CSV de 1..N códigos de 2 dígitos
        /// </summary>
        public static void Configurar(
            string prefijosPeso  = "25",
            string prefijosPiezas = "26",
            int longTotal          = 13,
            int longClave          = 5,
            int decimalesPeso      = 3,
            int decimalesPiezas    = 0,
            string prefijosMonto   = "",
            int decimalesMonto     = 2,
            bool montoCeroEsPieza  = false,
            bool claveIncluyePrefijo = false)
        {
            // A total length of 6 or less falls back to 13, and a non-positive key length falls
            // back to 5.
            _longTotal = longTotal > 6 ? longTotal : 13;
            _longClave = longClave > 0 ? longClave : 5;
            _grupoPeso   = CrearGrupo(prefijosPeso,   decimalesPeso,   TipoCantidadEmbebida.Peso);
            _grupoPiezas = CrearGrupo(prefijosPiezas, decimalesPiezas, TipoCantidadEmbebida.Piezas);
            _grupoMonto  = CrearGrupo(prefijosMonto,  decimalesMonto,  TipoCantidadEmbebida.Monto);
            _montoCeroEsPieza = montoCeroEsPieza;
            _claveIncluyePrefijo = claveIncluyePrefijo;
        }

        /// <summary>
        /// Lee la configuración desde ConfigService y llama a Configurar.
        /// </summary>
        public static void ConfigurarDesdeConfig()
        {
            try
            {
                var svc = new IxriZo.Configuracion.ConfigService();

                // Only "TRUE" (any case) enables a group here; "1" does not.
                bool pesoHab   = string.Equals(svc.Get("ART_CB_PESO_HABILITADO"),     "TRUE", StringComparison.OrdinalIgnoreCase);
                bool piezasHab = string.Equals(svc.Get("ART_CB_PIEZAS_HABILITADO"),    "TRUE", StringComparison.OrdinalIgnoreCase);
                bool montoHab  = string.Equals(svc.Get("ART_CB_MONTO_HABILITADO"),     "TRUE", StringComparison.OrdinalIgnoreCase);
                bool ceroEsPza = string.Equals(svc.Get("CBMONTO_CERO_ES_PIEZA"),       "TRUE",   StringComparison.OrdinalIgnoreCase);
                bool incPref   = string.Equals(svc.Get("CBCLAVE_INCLUYE_PREFIJO"),      "TRUE",   StringComparison.OrdinalIgnoreCase);

                int longTotal  = int.TryParse(svc.Get("CBPESO_LONG_TOTAL"),  out int lt) && lt > 6 ? lt : 13;
                int longClave  = int.TryParse(svc.Get("CBPESO_LONG_CLAVE"),  out int lc) && lc > 0 ? lc : 5;
                int decPeso    = int.TryParse(svc.Get("CBPESO_DECIMALES"),    out int dp) && dp >= 0 ? dp : 3;
                int decPiezas  = int.TryParse(svc.Get("CBPIEZA_DECIMALES"),   out int dpz) && dpz >= 0 ? dpz : 0;
                int decMonto   = int.TryParse(svc.Get("CBMONTO_DECIMALES"),   out int dm) && dm >= 0 ? dm : 2;

                // Leer CSV de prefijos; si la clave está inhabilitada → lista vacía.
                string prefPeso   = pesoHab   ? (svc.Get("CBPESO_PREFIJOS")  is string pp && pp.Trim().Length > 0 ? pp.Trim() : "25") : string.Empty;
                // Pieces and amount both default to prefix "26". With both enabled on defaults,
                // Decodificar tries amount first, so pieces only gets zero-amount codes, and only
                // while _montoCeroEsPieza is off.
                string prefPiezas = piezasHab ? (svc.Get("CBPIEZA_PREFIJOS") is string ppz && ppz.Trim().Length > 0 ? ppz.Trim() : "26") : string.Empty;
                string prefMonto  = montoHab  ? (svc.Get("CBMONTO_PREFIJOS") is string pm && pm.Trim().Length > 0 ? pm.Trim() : "26") : string.Empty;

                Configurar(prefPeso, prefPiezas, longTotal, longClave, decPeso, decPiezas,
                           prefMonto, decMonto, ceroEsPza, incPref);
            }
            catch (Exception ex)
            {
                // On any failure Configurar is not called, so the previous configuration stays in
                // effect.
                IxriZo.Helpers.AppLogger.Debug("[CodigoBarrasPeso.ConfigurarDesdeConfig] " + ex.Message);
            }
        }

        // Construye un GrupoPrefijos a partir de un CSV y parámetros.
        private static GrupoPrefijos CrearGrupo(string csvPrefijos, int decimales, TipoCantidadEmbebida tipo)
        {
            // An empty or blank CSV gives a group with no prefixes, which DecodificarConGrupo
            // always skips.
            string[] pres = string.IsNullOrWhiteSpace(csvPrefijos)
                ? Array.Empty<string>()
                : csvPrefijos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new GrupoPrefijos(pres, decimales >= 0 ? decimales : 0, tipo);
        }

        private static readonly Regex _soloDigitos = new Regex(@"^\d+$", RegexOptions.Compiled);

        /// <summary>
        /// Decodifica un código de barras. Prueba primero grupo peso, luego grupo monto y al final grupo piezas.
        /// </summary>
        public static ResultadoCodigoPeso Decodificar(string codigoBarras)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras))
                return ResultadoCodigoPeso.NoEsPeso;

            string cb = codigoBarras.Trim();
            // The length must match _longTotal exactly, and the code must be digits only.
            // Otherwise no group is tried.
            if (cb.Length != _longTotal || !_soloDigitos.IsMatch(cb))
                return ResultadoCodigoPeso.NoEsPeso;

            // Intentar peso primero; si no, monto; si no, piezas — prefijos disjuntos conviene.
            return DecodificarConGrupo(cb, _grupoPeso)
                ?? DecodificarConGrupo(cb, _grupoMonto)
                ?? DecodificarConGrupo(cb, _grupoPiezas)
                ?? ResultadoCodigoPeso.NoEsPeso;
        }

        /// <summary>
        /// Returns null when this group does not apply, so Decodificar falls through to the next
        /// group.
        /// </summary>
        private static ResultadoCodigoPeso? DecodificarConGrupo(string cb, GrupoPrefijos grupo)
        {
            if (grupo.Prefijos.Length == 0)
                return null;

            // Probar cada prefijo del grupo en orden; el primero que coincida gana.
            string? prefijoCoincidente = null;
            // CSV order decides the match. A shorter prefix listed before a longer one that starts
            // with it (for example "2" before "25") always wins.
            foreach (var pre in grupo.Prefijos)
            {
                if (pre.Length > 0 && cb.StartsWith(pre, StringComparison.Ordinal))
                {
                    prefijoCoincidente = pre;
                    break;
                }
            }
            if (prefijoCoincidente == null)
                return null;

            int longPrefijo = prefijoCoincidente.Length;

            // El dígito de control (EAN-13) ocupa la última posición — se ignora
            int longCantidad = _longTotal - longPrefijo - _longClave - 1;
            if (longCantidad <= 0)
                return null;

            int inicioClave = longPrefijo;
            int inicioNumero = inicioClave + _longClave;
            if (inicioNumero + longCantidad > _longTotal)
                return null;

            string clavePura = cb.Substring(inicioClave, _longClave);
            string cantPura  = cb.Substring(inicioNumero, longCantidad);

            // Modo precisión: clave completa con prefijo (sin strip de 0).
            // Útil cuando "25"+PLU y "26"+PLU son ambos PLUs válidos distintos.
            string claveCodigo;
            if (_claveIncluyePrefijo)
            {
                // In this mode both CodigoArticulo and CodigoRaw become prefix plus key, for
                // example "25" + "00123" = "2500123".
                claveCodigo = prefijoCoincidente + clavePura;
                clavePura   = claveCodigo; // reutilizamos para el return
            }
            else
            {
                // An all-zero key would trim to an empty string, so it becomes "0".
                claveCodigo = clavePura.TrimStart('0');
                if (string.IsNullOrEmpty(claveCodigo))
                    claveCodigo = "0";
            }

            // A quantity field too long for a long fails to parse, and the group is skipped.
            if (!long.TryParse(cantPura, NumberStyles.None,
                    CultureInfo.InvariantCulture, out long cantRaw))
                return null;

            // For example, "01234" with 3 decimals gives 1.234, and "12345" with 2 decimals gives
            // 123.45.
            decimal divisor  = (decimal)Math.Pow(10, grupo.Decimales);
            decimal cantidad = cantRaw / divisor;

            // Monto: 0.00 → opcionalmente tratar como pieza (hay proveedores que
            // imprimen 0.00 porque la partida no está cobrada). Si no, el código no se toma como monto.
            if (grupo.Tipo == TipoCantidadEmbebida.Monto && cantidad == 0m)
            {
                // With the flag off, a zero amount returns null, so the piezas group can still
                // match the same prefix.
                if (!_montoCeroEsPieza)
                    return null; // → caudrá en otros grupos o ResultadoCodigoPeso.NoEsPeso
                // Monto=0 ≡ pieza: sustituimos por Piezas(1) para que el item se lea como pieza.
                return new ResultadoCodigoPeso(true, claveCodigo, clavePura, 1m, TipoCantidadEmbebida.Piezas);
            }

            // A zero weight or zero piece count is not accepted as an embedded quantity.
            if (cantidad <= 0)
                return null;

            return new ResultadoCodigoPeso(true, claveCodigo, clavePura, cantidad, grupo.Tipo);
        }

        // Reemplaza los campos PrefPeso/PrefPiezas por grupos con metadata propia.
        private sealed class GrupoPrefijos
        {
            public string[] Prefijos { get; }
            public int Decimales { get; }
            public TipoCantidadEmbebida Tipo { get; }
            public int LongPrefijo => Prefijos.Length > 0 ? Prefijos[0].Length : 2; // compat

            public GrupoPrefijos(string[] prefijos, int decimales, TipoCantidadEmbebida tipo)
            {
                Prefijos = prefijos;
                Decimales = decimales;
                Tipo = tipo;
            }
        }
    }

    /// <summary>Resultado del intento de decodificar un código de barras de peso/piezas.</summary>
    public readonly struct ResultadoCodigoPeso
    {
        /// <summary>True solo si el código tenía el formato esperado.</summary>
        public bool EsCodigoPeso { get; }

        /// <summary>
        /// Clave del artículo (sin ceros de relleno a la izquierda, o con el prefijo si así se configura).
        /// </summary>
        public string CodigoArticulo { get; }

        /// <summary>
        /// Clave tal como viene en el código (con ceros de relleno, o con el prefijo si así se configura).
        /// </summary>
        public string CodigoRaw { get; }

        /// <summary>
        /// Cantidad embebida en unidades de dominio.
        /// Para Peso: kilogramos (0.001 kg de resolución).
        /// Para Piezas: número entero de piezas/unidades.
        /// </summary>
        public decimal Cantidad { get; }

        /// <summary>Alias de <see cref="Cantidad"/> para código existente que use Peso explícitamente.</summary>
        public decimal Peso => Cantidad;

        /// <summary>Discriminador: Peso, Piezas o Monto.</summary>
        public TipoCantidadEmbebida TipoCantidad { get; }

        /// <summary>True si el código tiene prefijo de peso.</summary>
        public bool EsPeso    => TipoCantidad == TipoCantidadEmbebida.Peso;

        /// <summary>True si el código tiene prefijo de piezas/unidades.</summary>
        public bool EsPiezas  => TipoCantidad == TipoCantidadEmbebida.Piezas;

        /// <summary>True si el código tiene prefijo de monto $.</summary>
        public bool EsMonto   => TipoCantidad == TipoCantidadEmbebida.Monto;

        internal ResultadoCodigoPeso(bool es, string codigo, string codigoRaw,
                                     decimal cantidad, TipoCantidadEmbebida tipo)
        {
            EsCodigoPeso   = es;
            CodigoArticulo = codigo;
            CodigoRaw      = codigoRaw;
            Cantidad       = cantidad;
            TipoCantidad   = tipo;
        }

        /// <summary>
        /// TipoCantidad is Peso here, so EsPeso is true even on this value. Check EsCodigoPeso
        /// before reading the type.
        /// </summary>
        public static readonly ResultadoCodigoPeso NoEsPeso = new ResultadoCodigoPeso(
            false, string.Empty, string.Empty, 0m, TipoCantidadEmbebida.Peso);
    }
}

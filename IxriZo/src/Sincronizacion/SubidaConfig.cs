#nullable enable
using IxriZo.Core.Configuracion;
using System;
using System.Globalization;
using System.Linq;

namespace IxriZo.Sincronizacion
{
    /// <summary>Reglas y textos de la cola de configuración (<c>dbo.ConfiguracionColaSubida</c>):
    /// cuándo un renglón está detenido, cuándo hay conflicto con Azure, el SQL que lee y aplica un
    /// renglón y el rastro que queda en la bitácora.</summary>
    internal static class SubidaConfig
    {
        /// <summary>Intentos tras los cuales un renglón queda detenido (el mismo tope con que se cuenta la cola viva).</summary>
        internal const int TopeIntentos = 5;

        /// <summary>El renglón ya agotó sus intentos: no se aplica ni detiene el regreso a Azure.</summary>
        internal static bool EstaDetenido(int intentos) => intentos >= TopeIntentos;

        /// <summary>La cola detiene el regreso a Azure sólo si hay renglones vivos y Azure tiene la
        /// llave natural para recibirlos; sin ella lo pendiente espera.</summary>
        internal static bool ColaBloqueaRegreso(bool azureTieneLlave, int renglonesVivos) => azureTieneLlave && renglonesVivos > 0;

        /// <summary>Valor vigente en la tabla base.</summary>
        internal static string SqlLeerBase() =>
            "SELECT Valor FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave;";

        /// <summary>Valor vigente del renglón de tienda/caja (null = todas).</summary>
        internal static string SqlLeerScope() =>
            "SELECT TOP 1 Valor FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)\r\n" +
            " WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)\r\n" +
            " ORDER BY IdConfiguracionScope DESC;";

        /// <summary>Aplica un renglón a la tabla base: baja o alta/cambio.</summary>
        internal static string SqlMergeBase() =>
            "IF @EsBaja = 1\r\n" +
            "    DELETE FROM dbo.ConfiguracionSistema WHERE Clave = @Clave;\r\n" +
            "ELSE IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave)\r\n" +
            "    UPDATE dbo.ConfiguracionSistema SET Valor = @Valor WHERE Clave = @Clave;\r\n" +
            "ELSE\r\n" +
            "    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@Clave, @Valor);";

        /// <summary>Aplica un renglón a la tabla de tienda/caja con la fecha con que se guardó.</summary>
        internal static string SqlMergeScope() =>
            "IF @EsBaja = 1\r\n" +
            "    DELETE FROM dbo.ConfiguracionSistemaScope\r\n" +
            "     WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0);\r\n" +
            "ELSE IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)\r\n" +
            "                 WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0))\r\n" +
            "    UPDATE dbo.ConfiguracionSistemaScope SET Valor = @Valor, FechaModificacion = @Fecha\r\n" +
            "     WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0);\r\n" +
            "ELSE\r\n" +
            "    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja, FechaModificacion)\r\n" +
            "    VALUES (@Clave, @Valor, @IdTienda, @IdCaja, @Fecha);";

        /// <summary>Hay conflicto cuando Azure ya no tiene lo que la caja vio antes de su cambio y
        /// tampoco tiene ya lo que la caja quiere dejar.</summary>
        internal static bool HayConflicto(bool existiaAntes, string? valorAnterior, bool existeEnAzure, string? valorEnAzure,
            bool esBaja, string? valor)
        {
            bool igualAntes = existiaAntes == existeEnAzure && (!existeEnAzure || Igual(valorAnterior, valorEnAzure));
            bool yaQuedo = esBaja ? !existeEnAzure : existeEnAzure && Igual(valor, valorEnAzure);
            return !igualAntes && !yaQuedo;
        }

        /// <summary>Dónde vive un renglón de tienda/caja, para el rastro.</summary>
        internal static string Lugar(int? idTienda, int? idCaja) =>
            idCaja is int c ? "caja " + Num(c) + (idTienda is int t0 ? " (tienda " + Num(t0) + ")" : string.Empty)
            : idTienda is int t ? "tienda " + Num(t)
            : "todas las cajas";

        /// <summary>Rastro de un cambio guardado: clave, antes → después y dónde.</summary>
        internal static string TextoCambio(string clave, bool existia, string? anterior, bool esBaja, string? valor,
            string donde, bool secreto) =>
            clave + ": " + Estado(existia, anterior, secreto) + " → " + Estado(!esBaja, valor, secreto) + " · en " + donde;

        /// <summary>El cambio hecho sin conexión no se aplicó porque Azure ya tenía otro valor.</summary>
        internal static string TextoAzureGana(bool existiaAntes, string? valorAnterior, bool existeEnAzure, string? valorEnAzure,
            bool esBaja, string? valor, bool secreto) =>
            "Sin conexión se cambió " + Estado(existiaAntes, valorAnterior, secreto) + " → " + Estado(!esBaja, valor, secreto) +
            ", pero en Azure ya estaba " + Estado(existeEnAzure, valorEnAzure, secreto) + ": se conserva el de Azure";

        /// <summary>En modo local gana la tienda: el valor de Azure que se reemplazó.</summary>
        internal static string TextoConflicto(bool existeEnAzure, string? valorEnAzure, bool esBaja, string? valor, bool secreto) =>
            "Al reconectar se reemplazó en Azure " + Estado(existeEnAzure, valorEnAzure, secreto) + " por " + Estado(!esBaja, valor, secreto);

        /// <summary>La clave o alguno de sus valores es secreto: el rastro no enseña valores.</summary>
        internal static bool EsSecreto(string clave, bool marcado, params string?[] valores)
        {
            if (marcado) return true;
            var c = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (ClavesMovidas.Buscar(c)?.EsSecreto == true) return true;
            if (c.Contains("PASS") || c.Contains("TOKEN") || c.Contains("SECRET") || c.Contains("_KEY") || c.Contains("APIKEY"))
                return true;
            return (valores ?? Array.Empty<string?>()).Any(v => v != null &&
                (v.StartsWith("DPAPI:", StringComparison.Ordinal) || v.StartsWith("AESK1:", StringComparison.Ordinal)));
        }

        private static string Estado(bool existe, string? valor, bool secreto) =>
            !existe ? "(sin renglón)" : secreto ? "(secreto)" : "«" + (valor ?? string.Empty) + "»";

        private static bool Igual(string? a, string? b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);

        private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
    }
}

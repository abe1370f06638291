using System;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// Apartar una comanda de mostrador sin mesa y borrarla al salir sin cobrar.
    ///
    /// La regla vive aquí partida en tres, porque la piden sitios distintos y cada uno necesita
    /// una respuesta distinta: si se descarta una comanda, si la ventana lo intenta y el
    /// predicado SQL de las comandas vacías.
    /// </summary>
    public static class ComandaVacia
    {
        /// <summary>`Status = 1` es «Abierta» en el catálogo.</summary>
        public const int StatusAbierta = 1;

        /// <summary>Y `6` es «Cancelada».</summary>
        public const int StatusCancelada = 6;

        /// <summary>`TipoServicio = 2` es Mostrador. Es el único que acepta una cuenta sin mesa.</summary>
        public const int TipoServicioMostrador = 2;

        /// <summary>
        /// Reason recorded when an empty counter order is discarded.
        /// </summary>
        public const string Motivo = "Orden de mostrador sin captura";

        /// <summary>Se descarta una comanda de mostrador, sin mesa, abierta, sin venta y sin
        /// renglones.</summary>
        public static bool SeDescarta(int? tipoServicio, int? idMesa, int status,
            bool tieneVenta, int renglones) =>
            tipoServicio == TipoServicioMostrador
                && !(idMesa.HasValue && idMesa.Value > 0)
                && status == StatusAbierta
                && !tieneVenta
                && renglones <= 0;

        /// <summary>¿La ventana intenta descartar la comanda? Solo sin mesa, con comanda y sin
        /// cobro forzado.</summary>
        public static bool LaVentanaLoIntenta(int idMesa, int idComanda, bool forzarCobro) =>
            idMesa <= 0 && idComanda > 0 && !forzarCobro;

        /// <summary>El predicado de las comandas vacías de mostrador, con el alias que quepa y ya
        /// partido con su punto.</summary>
        public static string CondicionSql(string alias)
        {
            // Accepts "c", "c." or blank; trailing dots are trimmed and one is added back, so "c."
            // and "c" both give "c.Status".
            var a = string.IsNullOrWhiteSpace(alias) ? "" : alias.Trim().TrimEnd('.') + ".";
            // Must stay equivalent to SeDescarta: open, no sale, no table, counter service and no
            // detail rows.
            return $"{a}Status = {StatusAbierta} AND {a}IdVenta IS NULL AND ISNULL({a}IdMesa, 0) <= 0 " +
                   $"AND {a}TipoServicio = {TipoServicioMostrador} " +
                   $"AND NOT EXISTS (SELECT 1 FROM dbo.DetalleComandas d WHERE d.IdComanda = {a}IdComanda)";
        }
    }
}

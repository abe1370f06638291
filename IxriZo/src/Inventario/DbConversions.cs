using System;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Conversiones de los valores que llegan de una celda de datos (que puede traer DBNull).
    /// </summary>
    internal static class DbConversions
    {
        /// <summary>El entero de la celda; <c>null</c> si viene vacía (null o DBNull).</summary>
        public static int? ToNullableInt(object? valor) =>
            valor == null || valor == DBNull.Value ? (int?)null : Convert.ToInt32(valor);
    }
}

using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxriZo
{
    /// <summary>Ayudas para pasar filas de LINQ a una tabla.</summary>
    internal static class FilasDataRowExtensiones
    {
        /// <summary>
        /// Copia las filas a una tabla nueva; sin filas devuelve <paramref name="vacia"/> (así la tabla
        /// conserva sus columnas, que <c>CopyToDataTable</c> no puede dar de una lista vacía).
        /// </summary>
        public static DataTable CopyToDataTableOrEmpty(this IEnumerable<DataRow> filas, DataTable vacia)
            => filas.Any() ? filas.CopyToDataTable() : vacia;
    }
}

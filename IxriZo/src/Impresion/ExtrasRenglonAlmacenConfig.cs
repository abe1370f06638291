using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Carga y memoriza las dos casillas que activan los renglones opcionales de
    /// <see cref="RenglonAlmacen"/>, sin leer la configuración en cada renglón.
    /// <para>
    /// Es la única pieza atada a la aplicación de esta lógica: lee
    /// <see cref="ConfigService"/>, consulta <see cref="UbicacionesService"/> y
    /// escribe en la <see cref="DataTable"/> del pedido.
    /// </para>
    /// </summary>
    public static class ExtrasRenglonAlmacenConfig
    {
        /// <summary>
        /// These are configuration keys that turn on the location line and the family line.
        /// </summary>
        public const string ClaveUbicacion = "INV_DOC_IMPRIME_UBICACION";
        public const string ClaveFamilia   = "INV_DOC_IMPRIME_FAMILIA";

        /// <summary>Nombre de la columna calculada (el estándar NO tiene <c>ExtraRenglon</c>).</summary>
        public const string Columna = "ExtraRenglon";

        /// <summary>
        /// Null means the setting has not been read yet. Once read, the value stays cached until
        /// Refrescar is called.
        /// </summary>
        private static bool? _ubicacion;
        private static bool? _familia;

        public static bool ImprimeUbicacion => _ubicacion ??= Leer(ClaveUbicacion);
        public static bool ImprimeFamilia   => _familia   ??= Leer(ClaveFamilia);

        public static ExtraRenglonAlmacen Pedido =>
            RenglonAlmacen.Pedido(ImprimeUbicacion, ImprimeFamilia);

        /// <summary>Vuelve a leer las casillas (tras guardarlas en Configuración).</summary>
        public static void Refrescar()
        {
            _ubicacion = null;
            _familia = null;
        }

        /// <summary>
        /// Only "TRUE", "1" or "SI" turn the setting on, ignoring case and spaces. Any other value,
        /// or any error while reading, counts as off.
        /// </summary>
        private static bool Leer(string clave)
        {
            try
            {
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Llena <see cref="Columna"/> en cada renglón del pedido y devuelve cuántos
        /// renglones NO tienen ubicación (para que el aviso del reporte pueda
        /// contarlos). Con las dos casillas apagadas la columna queda vacía y no
        /// cuesta nada.
        /// </summary>
        public static int Aplicar(DataTable detalle, int idAlmacen, int columnas)
        {
            // Returns early for a null or empty table, so the column is not added in that case.
            if (detalle == null || detalle.Rows.Count == 0) return 0;
            if (!detalle.Columns.Contains(Columna))
                detalle.Columns.Add(Columna, typeof(string));

            ExtraRenglonAlmacen extra = Pedido;
            // With both settings off, the column is cleared so that no text left over from an
            // earlier run gets printed.
            if (extra == ExtraRenglonAlmacen.Ninguno)
            {
                foreach (DataRow r in detalle.Rows) r[Columna] = string.Empty;
                return 0;
            }

            Dictionary<int, (int Orden, string Texto)> rec;
            try
            {
                // Locations are only looked up when they will be printed. If the lookup fails, the
                // lines are printed without a location instead of the whole print failing.
                rec = ImprimeUbicacion
                    ? UbicacionesService.RecorridoPorArticulo(idAlmacen)
                    : new Dictionary<int, (int, string)>();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ExtrasRenglonAlmacen] ubicaciones: " + ex.Message);
                rec = new Dictionary<int, (int, string)>();
            }

            int sinUbicacion = 0;
            foreach (DataRow r in detalle.Rows)
            {
                // A missing IdArticulo column or a null value gives 0, which never matches a
                // location.
                int idArticulo = r.Table.Columns.Contains("IdArticulo") && r["IdArticulo"] != DBNull.Value
                    ? Convert.ToInt32(r["IdArticulo"]) : 0;

                string ubicacion = idArticulo > 0 && rec.TryGetValue(idArticulo, out var u) ? u.Texto : string.Empty;
                // Rows without a location are counted only when the location is meant to be
                // printed.
                if (ImprimeUbicacion && string.IsNullOrWhiteSpace(ubicacion)) sinUbicacion++;

                string familia = ImprimeFamilia ? LeerFamilia(r) : string.Empty;
                // The extra lines are joined with line breaks into the one text column.
                r[Columna] = string.Join(Environment.NewLine, RenglonAlmacen.Extras(ubicacion, familia, extra, columnas));
            }
            return sinUbicacion;
        }

        /// <summary>
        /// La familia puede venir con alias distintos según la consulta que alimenta
        /// el pedido; se prueban los habituales y, si ninguno está, queda vacía.
        /// </summary>
        private static string LeerFamilia(DataRow r)
        {
            // The aliases are tried in this order, and the first one with text that is not blank
            // wins.
            foreach (string c in new[] { "Familia", "familia", "NombreFamilia", "FamiliaNombre" })
                if (r.Table.Columns.Contains(c) && r[c] != DBNull.Value)
                {
                    string v = r[c]?.ToString() ?? string.Empty;
                    if (v.Trim().Length > 0) return v;
                }
            return string.Empty;
        }
    }
}

using System.Globalization;
using System.Text;

namespace IxriZo.Core.Lavanderia
{
    /// <summary>
    /// Que se le dice al duenho sobre el descuento de insumos: si esta APAGADO, o si hay servicios sin receta
    /// con el descuento prendido. Con el descuento prendido, cada orden gasta la receta del servicio.
    ///
    /// Y el caso peligroso: un servicio SIN receta vende con costo CERO y la utilidad no le descuenta la
    /// quimica que si gasto. Invisible sin este aviso.
    /// </summary>
    public static class AvisoInsumosLavanderia
    {
        /// <summary>Nombres que se ensenan; el resto cae en "N más".</summary>
        public const int NombresAVista = 3;

        /// <summary>El aviso con el descuento apagado.</summary>
        public const string TextoApagado =
            "El descuento de insumos está apagado en esta caja: los servicios de lavandería se venden con costo cero y la utilidad no descuenta la química que gastan. Se enciende en Configuración del sistema → Punto de venta → pestaña Lavandería.";

        /// <summary>
        /// El aviso para los servicios activos; <c>null</c> si no hay nada que avisar (sin servicios, o todos
        /// con receta y el descuento prendido).
        /// </summary>
        public static string? Texto(bool descuentoActivo, IEnumerable<Servicio>? serviciosActivos)
        {
            // Copying into a list enumerates the input once and turns null into empty; with no
            // services there is nothing to warn about, even with deduction off.
            var servicios = new List<Servicio>(serviciosActivos ?? Array.Empty<Servicio>());
            if (servicios.Count == 0) return null;
            // With deduction off, recipes are irrelevant: every service sells at zero cost, so a
            // single general message replaces the per-service list.
            if (!descuentoActivo) return TextoApagado;

            var sinReceta = new List<string>();
            foreach (var s in servicios)
                if (!s.TieneReceta) sinReceta.Add(string.IsNullOrWhiteSpace(s.Nombre) ? "(sin nombre)" : s.Nombre.Trim());
            if (sinReceta.Count == 0) return null;

            var sb = new StringBuilder();
            sb.Append(sinReceta.Count == 1
                ? "Un servicio sin receta: "
                : sinReceta.Count.ToString(CultureInfo.InvariantCulture) + " servicios sin receta: ");
            sb.Append(Nombres(sinReceta));
            sb.Append(". Su venta no descuenta insumos y sale con costo cero.");
            sb.Append(" La receta se captura en la ficha del artículo del servicio, pestaña «Componentes».");
            return sb.ToString();
        }

        private static string Nombres(IReadOnlyList<string> nombres)
        {
            // Shows at most NombresAVista names; for 5 names with the limit at 3 the result is
            // «A», «B», «C» y 2 más.
            var visibles = Math.Min(nombres.Count, NombresAVista);
            var resto = nombres.Count - visibles;
            var partes = new List<string>(visibles + 1);
            for (int i = 0; i < visibles; i++) partes.Add("«" + nombres[i] + "»");
            if (resto > 0) partes.Add(resto.ToString(CultureInfo.InvariantCulture) + " más");
            // A single part gets no conjunction; for two or more, the last one is joined with " y
            // " and the rest with commas.
            if (partes.Count == 1) return partes[0];
            return string.Join(", ", partes.GetRange(0, partes.Count - 1)) + " y " + partes[partes.Count - 1];
        }

        /// <summary>
        /// Los servicios activos y si tienen receta. Sin la tabla de recetas todos salen sin receta.
        /// </summary>
        public static string SqlServicios(bool hayTablaRecetas)
        {
            // Without the recipe table every active service is reported as lacking a recipe, so
            // the warning lists all of them.
            if (!hayTablaRecetas)
                return "\r\nSELECT s.Nombre, CAST(0 AS BIT) AS TieneReceta" +
                       "\r\n  FROM dbo.LavTiposServicio s" +
                       "\r\n WHERE ISNULL(s.Activo, 1) = 1" +
                       "\r\n ORDER BY s.Nombre";

            // A service only has a recipe if it is linked to an article that has at least one
            // component row; an unlinked service counts as lacking one.
            return "\r\nSELECT s.Nombre," +
                   "\r\n       CAST(CASE WHEN s.IdArticulo IS NOT NULL" +
                   "\r\n                  AND EXISTS (SELECT 1 FROM dbo.ArticulosCompuestos c WHERE c.IdArticuloCompuesto = s.IdArticulo)" +
                   "\r\n                 THEN 1 ELSE 0 END AS BIT) AS TieneReceta" +
                   "\r\n  FROM dbo.LavTiposServicio s" +
                   "\r\n WHERE ISNULL(s.Activo, 1) = 1" +
                   "\r\n ORDER BY s.Nombre";
        }

        /// <summary>TRUE: el servicio tiene receta. FALSE: no (se AVISA y vende sin descontar insumos).</summary>
        public readonly record struct Servicio(string Nombre, bool TieneReceta);
    }
}

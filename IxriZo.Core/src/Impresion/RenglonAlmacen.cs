using System;
using System.Collections.Generic;

namespace IxriZo.Core.Impresion
{
    /// <summary>Qué metadatos del artículo se imprimen en el renglón — opcionales.</summary>
    [Flags]
    public enum ExtraRenglonAlmacen
    {
        Ninguno = 0,
        Ubicacion = 1,
        Familia = 2,
    }

    /// <summary>
    ///     Decisiones puras de los documentos de almacén: líneas de metadatos opcionales bajo la
    ///     descripción y aviso de los renglones sin ubicación asignada.
    /// </summary>
    public static class RenglonAlmacen
    {
        /// <summary>
        ///     Texto del renglón sin ubicación asignada.
        /// </summary>
        public const string TextoSinUbicacion = "(sin ubicacion)";

        public const string EtiquetaFamilia = "Familia: ";
        public const string Sangria = "  ";

        /// <summary>
        ///     La línea de metadatos del renglón, o sus líneas envueltas si no caben las dos en una sola:
        ///     «  UBICACIÓN  ·  Familia: …», sangrada. Sin ubicación sale «(sin ubicacion)»; sin familia, la
        ///     parte se omite. Sin extras ⇒ ninguna línea.
        /// </summary>
        public static IReadOnlyList<string> Extras(string ubicacion, string familia, ExtraRenglonAlmacen extra, int columnas)
        {
            var lineas = new List<string>();
            if (extra == ExtraRenglonAlmacen.Ninguno) return lineas;
            // A non-positive width falls back to 40 columns instead of wrapping to nothing.
            if (columnas < 1) columnas = 40;

            string u = (ubicacion ?? string.Empty).Trim();
            string f = (familia ?? string.Empty).Trim();
            bool coUbicacion = (extra & ExtraRenglonAlmacen.Ubicacion) != 0;
            // Family is printed only when requested and non-blank, while a requested location
            // always prints, using the placeholder when blank.
            bool coFamilia = (extra & ExtraRenglonAlmacen.Familia) != 0 && f.Length > 0;

            string parteU = coUbicacion ? (u.Length > 0 ? u : TextoSinUbicacion) : string.Empty;
            string parteF = coFamilia ? EtiquetaFamilia + f : string.Empty;

            // En una sola línea si las dos caben con la sangría.
            if (parteU.Length > 0 && parteF.Length > 0)
            {
                string inline = Sangria + parteU + "  ·  " + parteF;
                // Both parts share one line only if the whole indented text fits; otherwise each
                // part is wrapped on its own lines.
                if (inline.Length <= columnas)
                {
                    lineas.Add(inline);
                    return lineas;
                }
            }

            Envolver(lineas, parteU, columnas);
            Envolver(lineas, parteF, columnas);

            return lineas;
        }

        /// <summary>Cuántos renglones van SIN ubicación asignada.</summary>
        public static int CuantosSinUbicacion(IEnumerable<string> ubicaciones)
        {
            if (ubicaciones == null) return 0;
            int n = 0;
            // Null, empty or whitespace-only locations all count as missing.
            foreach (string u in ubicaciones) if (string.IsNullOrWhiteSpace(u)) n++;
            return n;
        }

        /// <summary>
        ///     Los extras del documento de pedido a partir de sus dos decisiones.
        /// </summary>
        public static ExtraRenglonAlmacen Pedido(bool ubicacion, bool familia)
            => (ubicacion ? ExtraRenglonAlmacen.Ubicacion : 0) | (familia ? ExtraRenglonAlmacen.Familia : 0);

        /// <summary>
        ///     Envuelve un texto al ancho disponible descontando la sangría, y sangra cada línea no vacía.
        /// </summary>
        private static void Envolver(List<string> destino, string texto, int columnas)
        {
            if (texto.Length == 0) return;
            // Width left after the indent, never below one column, so a very narrow width still
            // wraps.
            int disponible = Math.Max(1, columnas - Sangria.Length);
            foreach (string l in TicketTexto.Envolver(texto, disponible))
                if (l.Length > 0) destino.Add(Sangria + l);
        }
    }
}

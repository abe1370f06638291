// Stand-in for DevExpress (not served by any registry here): the layout that GridView and TreeList save and restore.
using System.Xml;
using System.Xml.Linq;

namespace DevExpress.Utils
{
    /// <summary>Layout de columnas como XML: nombre, campo, posición entre las visibles (-1 oculta) y ancho de cada una.</summary>
    internal static class DisposicionColumnas
    {
        public static void Guardar(Stream destino, IEnumerable<(string Nombre, string Campo, int Indice, int Ancho)> columnas)
        {
            var xml = new XElement("Columnas", columnas.Select(c => new XElement("Columna",
                new XAttribute("Nombre", c.Nombre ?? string.Empty), new XAttribute("Campo", c.Campo ?? string.Empty),
                new XAttribute("Indice", c.Indice), new XAttribute("Ancho", c.Ancho))));
            using var escritor = XmlWriter.Create(destino, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
            xml.Save(escritor);
        }

        /// <summary>Devuelve a cada columna del layout (por su nombre o, sin él, por su campo) su posición y su ancho con
        /// <paramref name="poner"/>; las columnas que el layout no trae se quedan como están.</summary>
        public static void Restaurar<T>(Stream origen, Func<string, T?> porNombre, Func<string, T?> porCampo, Action<T, int, int> poner) where T : class
        {
            foreach (var e in XElement.Load(origen).Elements("Columna"))
            {
                string nombre = (string)e.Attribute("Nombre") ?? string.Empty;
                var c = (nombre.Length > 0 ? porNombre(nombre) : null) ?? porCampo((string)e.Attribute("Campo") ?? string.Empty);
                if (c != null) poner(c, (int)e.Attribute("Indice"), (int)e.Attribute("Ancho"));
            }
        }
    }
}

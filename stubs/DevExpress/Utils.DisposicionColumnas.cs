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

        public static List<(string Nombre, string Campo, int Indice, int Ancho)> Leer(Stream origen)
            => XElement.Load(origen).Elements("Columna")
                .Select(e => ((string)e.Attribute("Nombre") ?? string.Empty, (string)e.Attribute("Campo") ?? string.Empty, (int)e.Attribute("Indice"), (int)e.Attribute("Ancho")))
                .ToList();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using IxriZo.Core.Ayuda;
using IxriZo.Helpers;

namespace IxriZo.Ayuda
{
    /// <summary>
    /// El manual que viaja dentro del propio ejecutable.
    ///
    /// Los archivos .md se incrustan como recursos: con el manual adentro no hay ruta
    /// que buscar ni instalación que pudiera quedar incompleta.
    ///
    /// Un .md nuevo que no se agregue al proyecto como recurso se queda afuera sin error.
    /// </summary>
    public static class AyudaManualEmbebido
    {
        /// <summary>
        /// Only resources whose names start with this prefix are part of the manual. The prefix
        /// depends on the project's default namespace and folder.
        /// </summary>
        private const string Prefijo = "IxriZo.Ayuda.";

        private static readonly object _candado = new object();
        private static List<SeccionAyuda> _indice;

        public static IReadOnlyList<SeccionAyuda> Indice
        {
            get
            {
                // The index is built once under the lock. Later reads skip the lock once the field
                // is set.
                if (_indice != null) return _indice;
                lock (_candado)
                {
                    // A failed load yields an empty list that is not null, so it stays cached and
                    // is never retried.
                    _indice = _indice ?? Cargar();
                    return _indice;
                }
            }
        }

        /// <summary>
        /// False both when the manual has no .md resources and when loading failed.
        /// </summary>
        public static bool Disponible => Indice.Count > 0;

        private static List<SeccionAyuda> Cargar()
        {
            try
            {
                var asm = typeof(AyudaManualEmbebido).Assembly;
                var nombres = asm.GetManifestResourceNames()
                    .Where(n => n.StartsWith(Prefijo, StringComparison.Ordinal)
                             && n.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();

                var entradas = new List<(string Relativa, string Contenido)>();
                foreach (var nombre in nombres)
                {
                    using var s = asm.GetManifestResourceStream(nombre);
                    // A name that is listed but has no stream is skipped instead of failing the
                    // whole manual.
                    if (s == null) continue;
                    using var r = new System.IO.StreamReader(s, Encoding.UTF8);
                    // Sin el prefijo, el nombre queda en la forma que AyudaIndice espera.
                    entradas.Add((nombre.Substring(Prefijo.Length), r.ReadToEnd()));
                }

                var indice = AyudaIndice.Parsear(entradas);
                AppLogger.Debug($"[AyudaManualEmbebido] {entradas.Count} archivo(s), {indice.Count} sección(es)");
                return indice;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[AyudaManualEmbebido] " + ex.Message);
                return new List<SeccionAyuda>();
            }
        }
    }
}

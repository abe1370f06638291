/*
 * Holds maintenance purge data: row counts for each table, and the outcome of a real run. The run
 * records deleted rows by table name, ignoring case, so "Users" and "users" share one entry.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Mantenimiento
{
    /// <summary>Conteo de filas por tabla.</summary>
    public sealed class ConteoTabla
    {
        public string Tabla { get; set; } = "";
        public bool Existe { get; set; }
        public long Filas { get; set; }
    }

    /// <summary>Resultado de la ejecución real.</summary>
    public sealed class ResultadoEjecucion
    {
        public bool Ok { get; set; }
        public string Mensaje { get; set; } = "";
        /// <summary>Tabla → filas borradas</summary>
        public Dictionary<string,long> Borrados { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int Desligados { get; set; }
        /// <summary>
        /// The list is read-only as a property but starts empty, so callers add skipped names to it
        /// rather than replace it.
        /// </summary>
        public List<string> Omitidos { get; } = new();
    }
}

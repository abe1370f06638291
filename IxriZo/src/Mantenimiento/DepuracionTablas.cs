using System;
using System.Collections.Generic;

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Una tabla de la que el módulo puede cortar historia. Las tablas hijas
    /// cuelgan de su padre por su clave foránea.
    /// </summary>
    public sealed class TablaDepurable
    {
        public string Tabla { get; }

        public string ColFecha { get; }

        public int Orden { get; }

        // --- Jerarquía padre-hija (cabecera → detalles) ---
        // Padre = la tabla que trae la fecha y gobierna el borrado.
        public string Padre { get; }

        // Fk = la columna de la hija que apunta al padre.
        public string Fk { get; }

        // PkPadre = el identificador del padre que la hija referencia.
        public string PkPadre { get; }

        // Pk = el identificador PROPIO de la hija.
        public string Pk { get; }

        // Conserva condicional por arrastre. Cada par es (columna de la
        // entidad ligada, su conjunto ocupado).
        public IReadOnlyList<(string col, string conj)> ConservaSiLaOcupa { get; }

        // Filas hijas que se van con su cabecera: (tabla, col referencia en
        // la hija, pk del padre del hijo).
        public (string tabla, string fk, string pk)? SeVaCon { get; }

        // Conserva incondicional: (referencia, columnas).
        public (string referencia, IReadOnlyList<string> columnas)? ConservaSiempre { get; }

        /// <summary>
        /// No argument is validated. A header table leaves padre, fk, pkPadre and pk as null, and
        /// EsHija then reports false.
        /// </summary>
        public TablaDepurable(
            string tabla,
            string colFecha,
            int orden,
            string padre = null,
            string fk = null,
            string pkPadre = null,
            string pk = null,
            IReadOnlyList<(string col, string conj)> conservaSiLaOcupa = null,
            (string tabla, string fk, string pk)? seVaCon = null,
            (string referencia, IReadOnlyList<string> columnas)? conservaSiempre = null)
        {
            Tabla = tabla;
            ColFecha = colFecha;
            Orden = orden;
            Padre = padre;
            Fk = fk;
            PkPadre = pkPadre;
            Pk = pk;
            // A null list becomes an empty array, so callers can iterate ConservaSiLaOcupa without
            // a null check. SeVaCon and ConservaSiempre stay nullable and must be checked with
            // HasValue.
            ConservaSiLaOcupa = conservaSiLaOcupa ?? Array.Empty<(string col, string conj)>();
            SeVaCon = seVaCon;
            ConservaSiempre = conservaSiempre;
        }

        /// <summary>
        /// Being a child depends only on Padre. A table with Fk set but no Padre is still treated
        /// as a header.
        /// </summary>
        public bool EsHija => Padre != null;
    }

    /// <summary>Un módulo depurable: sus tablas y si es fiscal.</summary>
    public sealed class ModuloDepuracion
    {
        public string Clave { get; }

        public string Nombre { get; }

        public bool Fiscal { get; }

        public IReadOnlyList<TablaDepurable> Tablas { get; }

        public ModuloDepuracion(string clave, string nombre, bool fiscal, IReadOnlyList<TablaDepurable> tablas)
        {
            Clave = clave;
            Nombre = nombre;
            Fiscal = fiscal;
            // The table list is stored as given, without copying or a null check.
            Tablas = tablas;
        }
    }

    /// <summary>
    /// Un paso de borrado ya resuelto: que tabla se barre y bajo que filtro.
    /// </summary>
    public sealed class PasoBorrado
    {
        public string Tabla { get; }

        /// <summary>
        /// The filter is stored as literal text and is not parsed or validated here.
        /// </summary>
        public string Where { get; }

        public int Orden { get; }

        public IReadOnlyList<(string col, string tipo)> Columnas { get; }

        public PasoBorrado(string tabla, string where, int orden, IReadOnlyList<(string col, string tipo)> columnas = null)
        {
            Tabla = tabla;
            Where = where;
            Orden = orden;
            // A null column list becomes empty, as with ConservaSiLaOcupa, so Columnas is never
            // null.
            Columnas = columnas ?? Array.Empty<(string col, string tipo)>();
        }
    }
}

namespace IxriZo.Configuracion
{
    using System;

    using Microsoft.Data.SqlClient;

    /// <summary>
    /// Una migración = una versión + una descripción humana
    /// + el SQL a ejecutar.
    /// El SQL se recibe como una acción sobre la conexión y la transacción.
    /// </summary>
    internal sealed class MigrationEntry
    {
        #region Campos
        private readonly Action<SqlConnection, SqlTransaction> _sql;
        #endregion

        #region Constructores
        public MigrationEntry(
            string version,
            string descripcion,
            Action<SqlConnection, SqlTransaction> sql,
            bool diferible = false)
        {
            // Stored as given, with no null check.
            _sql = sql;
            Version = version;
            Descripcion = descripcion;
            Diferible = diferible;
        }
        #endregion

        #region Propiedades
        public string Version { get; }

        public string Descripcion { get; }

        /// <summary>
        /// False unless the constructor is told otherwise, so a change may be postponed only when
        /// it is marked so explicitly.
        /// </summary>
        public bool Diferible { get; }
        #endregion

        #region Métodos
        /// <summary>
        /// Runs the stored step on the caller's connection and transaction. It neither commits nor
        /// rolls back, so the caller decides the outcome.
        /// </summary>
        public void Ejecutar(SqlConnection c, SqlTransaction t)
        {
            _sql(c, t);
        }
        #endregion
    }
}

using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Sincronizacion;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Resuelve la base de la que se leen los catálogos SAT. Primero intenta la conexión
    /// activa; si esa conexión no tiene las tablas SAT locales cargadas, usa la fiscal
    /// configurada para evitar combos vacíos.
    /// </summary>
    public sealed class SatDatabase
    {
        private readonly string _connectionString;

        public SatDatabase()
        {
            _connectionString = ResolverConnectionString();
        }

        public SqlConnection CreateConnection()
        {
            return new SqlConnection(_connectionString);
        }

        /// <summary>
        /// Resuelve la conexión a usar: la activa si ya tiene los catálogos SAT
        /// esenciales locales; la fiscal local (SAT_FISCAL_SERVER/DB) como respaldo.
        /// </summary>
        private static string ResolverConnectionString()
        {
            // This probe opens a connection each time a SatDatabase is constructed.
            string actual = ConexionRouter.CadenaActiva();
            if (CatalogosLocalesDisponibles(actual))
                return actual;

            string servidor = ConfigCaja.Get("SAT_FISCAL_SERVER", string.Empty);
            string baseDatos = ConfigCaja.Get("SAT_FISCAL_DB", string.Empty);

            if (!string.IsNullOrWhiteSpace(servidor) && !string.IsNullOrWhiteSpace(baseDatos))
            {
                try
                {
                    // Credentials and other settings are kept from the active string; only the
                    // server and database change.
                    var b = new SqlConnectionStringBuilder(actual)
                    {
                        DataSource = servidor,
                        InitialCatalog = baseDatos
                    };
                    return b.ConnectionString;
                }
                catch { /* cae a la cadena actual */ }
            }

            // If the fiscal settings are missing or invalid, the active string is used even
            // without catalogs, and queries return empty tables or fail.
            return actual;
        }

        private static bool CatalogosLocalesDisponibles(string connStr)
        {
            try
            {
                using (var cn = new SqlConnection(connStr))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT CASE WHEN OBJECT_ID('dbo.sat_regimenes_fiscales','U') IS NOT NULL AND EXISTS (SELECT 1 FROM dbo.sat_regimenes_fiscales) THEN 1 ELSE 0 END", cn))
                    {
                        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}

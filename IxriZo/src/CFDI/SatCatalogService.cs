using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Consulta los catálogos SAT de las tablas locales a través de la conexión
    /// que resuelve SatDatabase.
    /// </summary>
    public sealed class SatCatalogService
    {
        private readonly SatDatabase _database;

        public SatCatalogService() : this(new SatDatabase()) { }

        public SatCatalogService(SatDatabase database)
        {
            _database = database;
        }

        public DataTable ObtenerClavesProdServ()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_claves_prod_serv ORDER BY clave");

        public DataTable ObtenerFormasPago()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_formas_pago ORDER BY clave");

        public DataTable ObtenerMetodosPago()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_metodos_pago ORDER BY clave");

        public DataTable ObtenerRegimenesFiscales()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_regimenes_fiscales ORDER BY clave");

        /// <summary>
        /// Filtra por tipo de persona (F = física, puede usar fisica=1; M = moral).
        /// </summary>
        public DataTable ObtenerRegimenesFiscales(char? tipoPersona)
            => ObtenerCatalogo(
                "SELECT clave, descripcion FROM sat_regimenes_fiscales " +
                "WHERE (@t IS NULL OR (@t='F' AND fisica=1) OR (@t='M' AND moral=1)) " +
                "ORDER BY clave",
                ("@t", tipoPersona?.ToString() ?? (object)DBNull.Value));

        public DataTable ObtenerUnidades()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_unidades ORDER BY clave");

        public DataTable ObtenerUsosCfdi()
            => ObtenerCatalogo("SELECT clave, descripcion FROM sat_usos_cfdi ORDER BY clave");

        /// <summary>
        /// Filtra por tipo de persona y por régimen fiscal del receptor. Anexo 20:
        /// cada C_USOCFDI solo es válido para ciertos C_REGIMENFISCAL del receptor.
        /// </summary>
        public DataTable ObtenerUsosCfdi(char? tipoPersona, string regimenReceptor)
            => ObtenerCatalogo(
                "SELECT clave, descripcion FROM sat_usos_cfdi " +
                "WHERE (@t IS NULL OR (@t='F' AND fisica=1) OR (@t='M' AND moral=1)) " +
                "  AND (@reg IS NULL OR @reg='' OR regimenes_receptor IS NULL OR regimenes_receptor='' " +
                "       OR ',' + regimenes_receptor + ',' LIKE '%,' + @reg + ',%') " +
                "ORDER BY clave",
                ("@t", tipoPersona?.ToString() ?? (object)DBNull.Value),
                ("@reg", regimenReceptor ?? (object)DBNull.Value));

        /// <summary>
        /// Heurística por la longitud del RFC: persona física (13) vs moral (12). Los RFC
        /// XAXX010101000 (público general) y XEXX010101000 (extranjeros) se tratan
        /// como desconocidos para mantener las opciones del SAT completas.
        /// </summary>
        public static char? TipoPersonaPorRfc(string rfc)
        {
            // Null, whitespace and any casing are normalized first, so " xaxx010101000 " is
            // recognized as the generic RFC.
            string r = (rfc ?? "").Trim().ToUpperInvariant();
            // The generic RFCs are 13 characters long and would otherwise be classified as F,
            // hiding the M-only options.
            if (r.Length == 0 || r == "XAXX010101000" || r == "XEXX010101000") return null;
            if (r.Length == 13) return 'F';
            if (r.Length == 12) return 'M';
            return null;
        }

        /// <summary>
        /// Ejecuta un SELECT simple y devuelve un DataTable.
        /// </summary>
        private DataTable ObtenerCatalogo(string sql, params (string Param, object Valor)[] ps)
        {
            var dt = new DataTable();
            // Each call opens and disposes its own connection; a failure to open or query
            // propagates to the caller.
            using (SqlConnection cn = _database.CreateConnection())
            {
                using (var cmd = new SqlCommand(sql, cn))
                {
                    foreach (var p in ps) cmd.Parameters.AddWithValue(p.Param, p.Valor ?? (object)DBNull.Value);
                    using (var da = new SqlDataAdapter(cmd))
                    {
                        cn.Open();
                        da.Fill(dt);
                        return dt;
                    }
                }
            }
        }
    }
}

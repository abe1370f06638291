using IxriZo.Configuracion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Sincronizacion
{
    public static partial class SyncConfiguracionService
    {
        /// <summary>
        /// Asegura en la base de <paramref name="cadena"/> las tablas de la cola de configuración
        /// (<c>ConfiguracionColaSubida</c> y <c>ConfiguracionColaAplicada</c>) con la misma
        /// migración que las crea (V653); es idempotente.
        /// </summary>
        private static void AsegurarTablas(string cadena)
        {
            using var cnn = new SqlConnection(cadena);
            cnn.Open();
            Migrations.V653_ConfiguracionCola(cnn, null!);
        }
    }
}

using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
public sealed partial class ConfigService
{
    /// <summary>
    /// Crea la tabla base <c>dbo.ConfiguracionSistema</c> (Clave, Valor) en el destino de este
    /// servicio si aún no existe. La tabla por alcance la crean las migraciones; mientras falte,
    /// las lecturas y escrituras usan sólo la base.
    /// </summary>
    private void EnsureTable()
    {
        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionSistema (
    Clave  NVARCHAR(150) NOT NULL PRIMARY KEY,
    Valor  NVARCHAR(MAX) NULL
);", cnn);
        cmd.ExecuteNonQuery();
    }
}
}

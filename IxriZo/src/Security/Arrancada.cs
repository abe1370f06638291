using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

/// <summary>
/// La conexión y transacción ya abiertas con que se revisa el uso de un registro; sin conexión
/// la revisión abre la suya.
/// </summary>
internal struct Arrancada
{
    public SqlConnection? cnn;
    public SqlTransaction? tx;
}

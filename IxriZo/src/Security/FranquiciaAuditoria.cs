using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Security;

/// <summary>
/// V791: el cambio de franquiciatario de un usuario queda en bitácora.
/// </summary>
public static class FranquiciaAuditoria
{
    /// <summary>
    /// Asienta un cambio de franquiciatario de un usuario dentro de la transacción dada,
    /// con el valor anterior y el nuevo.
    /// </summary>
    public static void AsentarCambioDeUsuario(
        SqlTransaction trx, string franquiciatario, int idUsuario,
        string usuario, string? antes, string? despues)
        => AutorizacionAuditoria.RegistrarCambioEnTx(
            trx, "FRANQUICIA_USUARIO", franquiciatario,
            $"usuario «{usuario}»: franquiciatario «{(string.IsNullOrWhiteSpace(antes) ? "(ninguno)" : antes)}» → «{(string.IsNullOrWhiteSpace(despues) ? "(ninguno)" : despues)}»",
            idUsuario);
}

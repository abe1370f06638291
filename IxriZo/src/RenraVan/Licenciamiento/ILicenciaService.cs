namespace RenraVan.Licenciamiento;

/// <summary>
/// Interfaz para validar y activar licencias.
/// </summary>
public interface ILicenciaService
{
    /// <summary>
    /// Valida la licencia ingresada y la activa para el equipo actual.
    /// </summary>
    ResultadoActivacion ValidarYActivar(string licenseKey, string fingerprint, string nombreEquipo, string ip, string version);

    /// <summary>
    /// Revalida una licencia ya activa.
    /// </summary>
    ResultadoActivacion Revalidar(string licenseKey, string fingerprint);
}

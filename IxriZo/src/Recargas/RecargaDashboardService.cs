/*
 * Thin pass-through from dashboard callers to the given repository; neither method adds caching,
 * validation or error handling.
 */
using System.Collections.Generic;
using IxriZo.Recargas.Models;

namespace IxriZo.Recargas;

public sealed class RecargaDashboardService
{
    private readonly RecargaRepository _repository;

    public RecargaDashboardService(RecargaRepository repository)
    {
        _repository = repository;
    }

    public RecargaDashboardStatus ObtenerResumen() =>
        _repository.ObtenerDashboardEstatus();

    /// <summary>
    /// Defaults to 20 rows; the limit goes to the repository as is.
    /// </summary>
    public List<PendienteRecargaItem> ObtenerPendientes(int maxRegistros = 20) =>
        _repository.ObtenerPendientes(maxRegistros);
}

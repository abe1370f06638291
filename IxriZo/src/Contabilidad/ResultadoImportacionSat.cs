using Dapper;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Resultado de importar las facturas de una descarga masiva SAT.
/// </summary>
public sealed record ResultadoImportacionSat(
    int IdDescarga,
    int Leidos,
    int Nuevos,
    int Cancelados,
    int Ajenos,
    IReadOnlyList<string> Avisos);

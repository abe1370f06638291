using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

// ════════════════════════════════════════════════════════════════════════════
// PolizasModelos — los tipos de la importación de pólizas.
// ════════════════════════════════════════════════════════════════════════════

/// <summary>
/// Un archivo en cola con su formato, su lectura y su huella.
/// </summary>
public sealed record ArchivoPolizas(
    string Ruta,
    FormatoImportacionPolizas Formato,
    LecturaPolizas Lectura,
    string Huella);

/// <summary>
/// Lo que se aplicó de una corrida de importación.
/// </summary>
public sealed record ResultadoImportacionPolizas(
    int IdImportacion,
    int Polizas,
    int Omitidas,
    decimal Cargos,
    int CfdiDescartados);

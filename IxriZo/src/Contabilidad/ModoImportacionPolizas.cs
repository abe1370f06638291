namespace IxriZo.Contabilidad;

/// <summary>Cómo entran al libro las pólizas importadas de un archivo.</summary>
public enum ModoImportacionPolizas
{
    /// <summary>Como documentos preliminares, para revisarse y aprobarse.</summary>
    Preliminar,

    /// <summary>Registradas directamente en el libro.</summary>
    Registrada,
}

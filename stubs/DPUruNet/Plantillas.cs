// DPUruNet: stand-in for the DigitalPersona U.are.U SDK (DPUruNet.dll), which no registry serves. Only the members the project calls.
namespace DPUruNet;

/// <summary>Plantilla de huella (minucias) en bytes.</summary>
public sealed class Fmd
{
    internal Fmd(byte[] bytes) => Bytes = bytes;

    public byte[] Bytes { get; }
}

/// <summary>Resultado de una operación que devuelve datos.</summary>
public sealed class DataResult<T>
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public T Data { get; internal set; }
}

/// <summary>Resultado de comparar dos plantillas: disimilitud, menor es más parecido.</summary>
public sealed class CompareResult
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public int Score { get; internal set; }
}

/// <summary>Resultado de identificar: posiciones de las plantillas que coinciden.</summary>
public sealed class IdentifyResult
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public int[][] Indexes { get; internal set; }
}

/// <summary>Extracción de la plantilla desde una imagen: sin lector no hay imagen que extraer.</summary>
public static class FeatureExtraction
{
    public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        => new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_FAILURE };
}

/// <summary>Unión de varias muestras en la plantilla de enrolamiento: sin lector no hay muestras.</summary>
public static class Enrollment
{
    public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> fmds)
        => new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_FAILURE };
}

/// <summary>Lectura de una plantilla guardada: la envuelve tal cual.</summary>
public static class Importer
{
    public static DataResult<Fmd> ImportFmd(byte[] bytes, Constants.Formats.Fmd from, Constants.Formats.Fmd to)
        => new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd(bytes) };
}

/// <summary>Comparador sin motor: nunca hay coincidencia.</summary>
public static class Comparison
{
    /// <summary>Disimilitud máxima: no coincide.</summary>
    public static CompareResult Compare(Fmd a, int viewA, Fmd b, int viewB)
        => new CompareResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Score = int.MaxValue };

    /// <summary>Ninguna plantilla coincide con la sonda.</summary>
    public static IdentifyResult Identify(Fmd probe, int view, IEnumerable<Fmd> gallery, int threshold, int maxResults)
        => new IdentifyResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Indexes = new int[0][] };
}

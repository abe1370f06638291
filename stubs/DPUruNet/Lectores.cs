// DPUruNet: stand-in for the DigitalPersona U.are.U SDK (DPUruNet.dll), which no registry serves. Only the members the project calls.
using System.Collections.ObjectModel;

namespace DPUruNet;

/// <summary>Lectores conectados: aquí no hay ninguno.</summary>
public sealed class ReaderCollection : ReadOnlyCollection<Reader>
{
    private ReaderCollection() : base(new List<Reader>()) { }

    /// <summary>Devuelve la lista de lectores, siempre vacía: no hay dispositivo.</summary>
    public static ReaderCollection GetReaders() => new ReaderCollection();
}

/// <summary>Un lector U.are.U. Sin dispositivo nunca se crea uno; toda operación responde "sin lector".</summary>
public sealed class Reader : IDisposable
{
    private Reader() { }

    public ReaderCapabilities Capabilities { get; } = new ReaderCapabilities();

    public Constants.ResultCode Open(Constants.CapturePriority priority) => Constants.ResultCode.DP_INVALID_DEVICE;

    public CaptureResult Capture(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int timeout, int resolution)
        => new CaptureResult { ResultCode = Constants.ResultCode.DP_INVALID_DEVICE };

    public void Dispose() { }
}

/// <summary>Capacidades del lector: resoluciones que admite (ninguna).</summary>
public sealed class ReaderCapabilities
{
    public int[] Resolutions { get; } = new int[0];
}

/// <summary>Imagen de huella capturada.</summary>
public sealed class Fid
{
    private Fid() { }
}

/// <summary>Resultado de una captura.</summary>
public sealed class CaptureResult
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public Fid Data { get; internal set; }
    public Constants.CaptureQuality Quality { get; internal set; }
}

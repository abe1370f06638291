// ZkTecoFingerPrint: stand-in for the ZKTeco ZKFinger wrapper (ZkTecoFingerPrint.dll), which no registry serves. Only the members the project calls.
namespace ZkTecoFingerPrint;

/// <summary>Resultado de una operación del SDK.</summary>
public class ZkResult
{
    public ZkResult(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

/// <summary>Resultado de abrir un lector; al desecharlo se cierra el lector.</summary>
public sealed class ZkDeviceResult : ZkResult, IDisposable
{
    public ZkDeviceResult(ZkDevice device) : base(device != null) => Value = device;

    public ZkDevice Value { get; }

    public void Dispose() => Value?.Dispose();
}

/// <summary>Resultado de una captura.</summary>
public sealed class ZkCaptureResult : ZkResult
{
    public ZkCaptureResult(ZkFingerprint value) : base(value != null) => Value = value;

    public ZkFingerprint Value { get; }
}

/// <summary>Huella capturada.</summary>
public sealed class ZkFingerprint
{
    public ZkTemplate Template { get; }
}

/// <summary>Plantilla de la huella capturada.</summary>
public sealed class ZkTemplate
{
    public byte[] ToByteArray() => new byte[0];
}

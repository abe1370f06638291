// ZkTecoFingerPrint: stand-in for the ZKTeco ZKFinger wrapper (ZkTecoFingerPrint.dll), which no registry serves. Only the members the project calls.
namespace ZkTecoFingerPrint;

/// <summary>Un lector ZKTeco abierto. Sin dispositivo nunca se abre uno; capturar no devuelve huella.</summary>
public sealed class ZkDevice : IDisposable
{
    private ZkDevice() { }

    public Task<ZkCaptureResult> AcquireFingerprintAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ZkCaptureResult(null));

    public void Dispose() { }
}

// ZkTecoFingerPrint: stand-in for the ZKTeco ZKFinger wrapper (ZkTecoFingerPrint.dll), which no registry serves. Only the members the project calls.
namespace ZkTecoFingerPrint;

/// <summary>Arranque del SDK y acceso a los lectores: el SDK arranca, pero no hay ningún dispositivo.</summary>
public static class ZkTecoFingerHost
{
    public static ZkResult Initialize() => new ZkResult(true);

    /// <summary>Lectores conectados: ninguno.</summary>
    public static int GetDeviceCount() => 0;

    /// <summary>Sin dispositivo, abrir siempre falla.</summary>
    public static ZkDeviceResult OpenDevice(int index) => new ZkDeviceResult(null);

    public static void Close() { }
}

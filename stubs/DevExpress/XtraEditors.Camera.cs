// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.Data.Camera;

namespace DevExpress.XtraEditors.Camera
{
    /// <summary>Cámara abierta.</summary>
    public partial class CameraDevice
    {
        public CameraDevice(CameraDeviceInfo info) { Info = info; }
        public CameraDeviceInfo Info { get; }
    }

    /// <summary>Vista de cámara: aquí no hay lector de video, así que no hay cámaras.</summary>
    public partial class CameraControl : Control
    {
        public bool AutoStartDefaultDevice { get; set; } = true;
        public CameraDevice Device { get; private set; }

        public static List<CameraDeviceInfo> GetDevices() => new List<CameraDeviceInfo>();
        public static CameraDevice GetDevice(CameraDeviceInfo info) => new CameraDevice(info);

        public void Start(CameraDevice device) => Device = device;
        public void Stop() => Device = null;
        /// <summary>Sin cámara no hay cuadro: null.</summary>
        public Bitmap TakeSnapshot() => null;
    }
}

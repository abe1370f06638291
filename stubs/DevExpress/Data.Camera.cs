// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Data.Camera
{
    /// <summary>Datos de una cámara del equipo.</summary>
    public partial class CameraDeviceInfo
    {
        public CameraDeviceInfo(string devicePath, string name) { DevicePath = devicePath; Name = name; }
        public string DevicePath { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}

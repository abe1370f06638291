// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Portable.Input
{
    /// <summary>Teclas modificadoras, como Keys de Windows Forms.</summary>
    [Flags]
    public enum PortableKeys { None = 0, Shift = 65536, Control = 131072, Alt = 262144 }
}

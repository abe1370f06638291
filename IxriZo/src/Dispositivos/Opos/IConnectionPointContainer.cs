using System;
using System.Runtime.InteropServices;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>Contenedor COM de puntos de conexión (IConnectionPointContainer) de un control OPOS.</summary>
    [ComImport]
    [Guid("B196B284-BAB4-101A-B69C-00AA00341D07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConnectionPointContainer
    {
        void EnumConnectionPoints(out IEnumConnectionPoints ppEnum);
        void FindConnectionPoint([In] ref Guid riid, out IConnectionPoint ppCP);
    }
}

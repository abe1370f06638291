using System;
using System.Runtime.InteropServices;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>Punto de conexión COM (IConnectionPoint): suscribe y da de baja receptores de eventos.</summary>
    [ComImport]
    [Guid("B196B286-BAB4-101A-B69C-00AA00341D07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConnectionPoint
    {
        void GetConnectionInterface(out Guid pIID);
        void GetConnectionPointContainer(out IConnectionPointContainer ppCPC);
        void Advise([MarshalAs(UnmanagedType.IUnknown)] object pUnkSink, out int pdwCookie);
        void Unadvise(int dwCookie);
        void EnumConnections(out object ppEnum);
    }
}

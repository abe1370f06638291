/*
 * Declares the COM enumerator over a control's connection points, so callers can walk them one by
 * one.
 */
using System.Runtime.InteropServices;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>Enumerador COM de los puntos de conexión de un control (IEnumConnectionPoints).</summary>
    [ComImport]
    [Guid("B196B285-BAB4-101A-B69C-00AA00341D07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumConnectionPoints
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing; pcFetched tells how many
        /// entries were filled.
        /// </summary>
        [PreserveSig]
        int Next(int cConnections, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IConnectionPoint[] ppCP, out int pcFetched);
        [PreserveSig]
        int Skip(int cConnections);
        void Reset();
        void Clone(out IEnumConnectionPoints ppEnum);
    }
}

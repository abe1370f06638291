/*
 * Declares the OPOS scanner's dispatch event interface; its GUID picks the connection point that
 * event sinks subscribe to.
 */
using System.Runtime.InteropServices;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>Interfaz de eventos (dispinterface) del control OPOS del escáner.</summary>
    [ComImport]
    [Guid("CCB90183-B81E-11D2-AB74-0040054C3719")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IOposScannerEvents
    {
        /// <summary>
        /// Each DispId has to match the control's own dispatch numbers for the event to arrive.
        /// </summary>
        [DispId(1)] void DataEvent(int Status);
        /// <summary>
        /// Parameters marked ref are passed by reference.
        /// </summary>
        [DispId(2)] void DirectIOEvent(int EventNumber, ref int pData, ref string pString);
        [DispId(3)] void ErrorEvent(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse);
        [DispId(5)] void StatusUpdateEvent(int Data);
    }
}

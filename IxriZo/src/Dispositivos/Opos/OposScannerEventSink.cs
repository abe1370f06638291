/*
 * Receives the OPOS scanner's COM events and turns each DataEvent into a call to the callback
 * given at construction. The other three events are accepted and ignored. An instance can be
 * passed as the sink to OposConnectionPoint.Conectar, with Iid as its source interface id.
 */
using System;
using System.Runtime.InteropServices;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Receptor de los eventos COM del escáner OPOS: solo atiende DataEvent y
    ///     avisa a quien lo creó.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class OposScannerEventSink : IOposScannerEvents
    {
        public static readonly Guid Iid = new Guid("CCB90183-B81E-11D2-AB74-0040054C3719");

        private readonly Action _onDataEvent;

        public OposScannerEventSink(Action onDataEvent)
        {
            _onDataEvent = onDataEvent;
        }

        public void DataEvent(int Status)
        {
            try
            {
                // Exceptions from the callback are logged and do not propagate back to the COM
                // caller. Status is not passed on.
                _onDataEvent();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] sink DataEvent: " + ex.Message);
            }
        }

        public void DirectIOEvent(int EventNumber, ref int pData, ref string pString)
        {
        }

        public void ErrorEvent(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse)
        {
        }

        public void StatusUpdateEvent(int Data)
        {
        }
    }
}

using System;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>El control OPOS pedido no está registrado o no se pudo crear.</summary>
    public sealed class OposNoDisponibleException : Exception
    {
        public OposNoDisponibleException(string progId)
            : base("El control OPOS '" + progId + "' no está disponible. Verifique que los drivers OPOS de 64 bits " +
                   "y los Common Control Objects (CCO) estén instalados.")
        {
        }
    }

    /// <summary>Una operación OPOS devolvió un código distinto de éxito.</summary>
    public sealed class OposResultException : Exception
    {
        public int ResultCode { get; }

        public int ResultCodeExtended { get; }

        public OposResultException(string operacion, int resultCode, int resultCodeExtended)
            : base($"OPOS {operacion} falló (ResultCode={resultCode}, Extendido={resultCodeExtended}).")
        {
            ResultCode = resultCode;
            ResultCodeExtended = resultCodeExtended;
        }
    }
}

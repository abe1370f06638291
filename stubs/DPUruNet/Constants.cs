// DPUruNet: stand-in for the DigitalPersona U.are.U SDK (DPUruNet.dll), which no registry serves. Only the members the project calls.
namespace DPUruNet;

/// <summary>Códigos, formatos y opciones del SDK.</summary>
public static class Constants
{
    /// <summary>Resultado de cada operación del SDK.</summary>
    public enum ResultCode
    {
        DP_SUCCESS = 0,
        /// <summary>La operación no se pudo hacer (sin lector no hay muestra que procesar).</summary>
        DP_FAILURE,
        /// <summary>No hay lector.</summary>
        DP_INVALID_DEVICE,
    }

    /// <summary>Prioridad con la que se abre el lector.</summary>
    public enum CapturePriority
    {
        DP_PRIORITY_COOPERATIVE,
    }

    /// <summary>Procesado de la imagen capturada.</summary>
    public enum CaptureProcessing
    {
        DP_IMG_PROC_DEFAULT,
    }

    /// <summary>Calidad de la captura.</summary>
    public enum CaptureQuality
    {
        DP_QUALITY_GOOD,
    }

    /// <summary>Formatos de imagen (Fid) y de plantilla (Fmd).</summary>
    public static class Formats
    {
        public enum Fid
        {
            ANSI,
        }

        public enum Fmd
        {
            ANSI,
            DP_PRE_REGISTRATION,
        }
    }
}

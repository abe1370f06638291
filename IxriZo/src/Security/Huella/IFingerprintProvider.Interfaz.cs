using System.Collections.Generic;

namespace IxriZo.Security.Huella
{
    /// <summary>
    /// Un lector de huella (DigitalPersona, ZKTeco o ninguno): captura, enrola, verifica 1:1 e
    /// identifica 1:N con plantillas en el formato propio del proveedor.
    /// </summary>
    public interface IFingerprintProvider
    {
        string Nombre { get; }
        /// <summary>Formato de las plantillas que produce; solo se comparan plantillas del mismo formato.</summary>
        string Formato { get; }
        bool Disponible { get; }
        HuellaCaptura Enrolar(int muestras = 4);
        HuellaCaptura Capturar();
        bool Verificar(byte[] template, byte[] candidato, out int score);
        HuellaIdentificacion Identificar(byte[] candidato, IReadOnlyList<(int Id, byte[] Tpl)> universo);
    }
}

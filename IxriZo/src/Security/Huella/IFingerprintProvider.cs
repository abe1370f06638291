/*
 * Holds the result types returned by fingerprint providers and a base class for readers whose SDK
 * is not integrated. Every operation of that base class reports failure, and
 * StubFingerprintProvider only supplies its name, so selecting it disables fingerprint login
 * without null results.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Security.Huella
{
    /// <summary>
    /// Template and Error start as an empty array and an empty string, so a failed capture never
    /// carries nulls.
    /// </summary>
    public sealed class HuellaCaptura
    {
        public bool Ok { get; set; }
        public byte[] Template { get; set; } = System.Array.Empty<byte>();
        public int Calidad { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// On failure IdUsuario and Score stay 0 and Error holds the reason.
    /// </summary>
    public sealed class HuellaIdentificacion
    {
        public bool Ok { get; set; }
        public int IdUsuario { get; set; }
        public int Score { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Disponible is false and Formato is "STUB"; every capture and identification result has Ok
    /// false with a message built from Nombre.
    /// </summary>
    public abstract class ProveedorBaseNoIntegrado : IFingerprintProvider
    {
        public abstract string Nombre { get; }
        public virtual string Formato => "STUB";
        public virtual bool Disponible => false;
        protected HuellaCaptura NoDisponibleCaptura() => new HuellaCaptura
        {
            Ok = false,
            Error = "Lector de huella '" + Nombre + "' no disponible (SDK no instalado/integrado en esta PC)."
        };
        /// <summary>
        /// The sample count is ignored.
        /// </summary>
        public virtual HuellaCaptura Enrolar(int muestras = 4) => NoDisponibleCaptura();
        public virtual HuellaCaptura Capturar() => NoDisponibleCaptura();
        /// <summary>
        /// Always rejects, with score 0.
        /// </summary>
        public virtual bool Verificar(byte[] template, byte[] candidato, out int score) { score = 0; return false; }
        public virtual HuellaIdentificacion Identificar(byte[] candidato, IReadOnlyList<(int Id, byte[] Tpl)> universo)
            => new HuellaIdentificacion { Ok = false, Error = "Lector de huella '" + Nombre + "' no disponible (SDK no instalado/integrado en esta PC)." };
    }

    /// <summary>Proveedor sin lector conectado: siempre "no disponible".</summary>
    public sealed class StubFingerprintProvider : ProveedorBaseNoIntegrado
    {
        public override string Nombre => "Ninguno (sin lector)";
    }
}

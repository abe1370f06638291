using System.Collections.Generic;

namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Una partida lista para el motor de impresión: su descripción y sus líneas de metadatos.
    /// </summary>
    public readonly record struct PartidaImpresa(string Descripcion, IReadOnlyList<string> Extras);
}

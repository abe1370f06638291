using System.Collections.Generic;

namespace IxriZo.Core.Basculas;

/// <summary>
/// Configuración del traductor código que viene del TPV → clave que la
/// báscula conoce. `PrefijosPesoPos` son los prefijos de peso que usa el
/// TPV; `PrefijoPesoBascula` es el que el formato espera. Idem piezas.
/// </summary>
public readonly record struct ConfigCodigo(
    IReadOnlyList<string> PrefijosPesoPos,
    IReadOnlyList<string> PrefijosPiezaPos,
    string PrefijoPesoBascula,
    string PrefijoPiezaBascula,
    int LongClave);

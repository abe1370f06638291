/*
 * Kit slot record whose generated equality compares the option list by reference, not by contents.
 */
using System.Collections.Generic;

namespace IxriZo.Core.Plataformas;

public sealed record MenuRanura(
    int IdKitSlot,
    string Etiqueta,
    int Cantidad,
    bool Obligatoria,
    IReadOnlyList<MenuOpcionKit> Opciones);

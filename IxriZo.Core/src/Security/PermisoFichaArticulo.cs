using System.Collections.Generic;

namespace IxriZo.Core.Security;

/// <summary>
/// Los permisos que la ficha del artículo exige para darlo de alta, para guardar el precio y para guardar el costo, y la única forma de decidirlos.
///
///   1. Alta            → <see cref="Crear"/>            (FUNC_ART_CREAR)
///   2. Cambiar precio  → <see cref="EditarPrecio"/>     (FUNC_ART_EDITAR_PRECIO)
///   3. Cambiar costo   → <see cref="EditarCosto"/>      (FUNC_ART_EDITAR_COSTO)
/// </summary>
public static class PermisoFichaArticulo
{
    /// <summary>FUNC_ART_CREAR.</summary>
    public const string Crear = "FUNC_ART_CREAR";

    /// <summary>FUNC_ART_EDITAR_PRECIO.</summary>
    public const string EditarPrecio = "FUNC_ART_EDITAR_PRECIO";

    /// <summary>FUNC_ART_EDITAR_COSTO.</summary>
    public const string EditarCosto = "FUNC_ART_EDITAR_COSTO";

    /// <summary>
    /// Los permisos que una operación en la ficha exige, con la acción con la que sale en la bitácora.
    ///
    /// <para>El alta solo exige <see cref="Crear"/>; el cambio exige el permiso del precio y el del costo según lo que cambió.</para>
    /// </summary>
    /// <param name="esAlta"><c>true</c> cuando la ficha da de alta un artículo; <c>false</c> cuando lo modifica.</param>
    /// <param name="cambioPrecio">Si el importe capturado en el precio diverge del registrado. Solo importa en el cambio.</param>
    /// <param name="cambioCosto">Si el importe capturado en el costo diverge del registrado. Solo importa en el cambio.</param>
    /// <param name="costoCapturable">
    /// Si el costo se puede capturar en la ficha; cuando no, un cambio del costo no exige permiso.
    /// </param>
    public static IReadOnlyList<Exigencia> Requeridos(
        bool esAlta, bool cambioPrecio, bool cambioCosto, bool costoCapturable)
    {
        // An alta returns right here, so any price or cost flags passed with it are ignored and
        // only Crear is demanded.
        if (esAlta)
        {
            return new[] { new Exigencia(Crear, "Dar de alta el artículo") };
        }

        // Capacity 2 because at most the price and the cost requirement can be added.
        var exigencias = new List<Exigencia>(2);
        // When nothing changed the list comes back empty, meaning the edit demands no permission
        // at all.
        if (cambioPrecio)
        {
            exigencias.Add(new Exigencia(EditarPrecio, "Cambiar los precios del artículo"));
        }
        // A cost change only demands EditarCosto when the cost field can be captured; otherwise a
        // changed cost passes without a permission.
        if (cambioCosto && costoCapturable)
        {
            exigencias.Add(new Exigencia(EditarCosto, "Cambiar el costo del artículo"));
        }
        return exigencias;
    }

    /// <param name="Permiso">La clave del permiso exigido.</param>
    /// <param name="Accion">La descripción de la acción que queda en la bitácora.</param>
    public readonly record struct Exigencia(string Permiso, string Accion);
}

/*
 * Resolves whether a screen's module is enabled, answering the franchise key from configuration
 * and any other key from the menu catalog.
 */
using IxriZo.Configuracion;

namespace IxriZo.Security
{
    static class PermisosPantalla
    {
        // Devuelve null si la pantalla no depende de un catálogo administrable.
        internal static bool? ModuloHabilitado(string? claveModulo )
        {
            // The match ignores case, so "franquicias" also takes this branch and never reaches
            // the catalog.
            if (string.Equals(claveModulo, "FRANQUICIAS", StringComparison.OrdinalIgnoreCase))
            {
                return ModulosConfig.ManejaFranquicias;
            }
            var modulo = ModulosMenu.Catalogo.FirstOrDefault(x =>
                string.Equals(x.Clave, claveModulo, StringComparison.OrdinalIgnoreCase));
            return modulo is null ? null : ModulosMenu.Habilitado(modulo);
        }
    }
}

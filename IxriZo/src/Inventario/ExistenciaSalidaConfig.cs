/*
 * Decides whether an article must have stock before it can leave inventory. It combines the
 * article's cached flags with the register-wide negative-stock setting and hands the rule itself
 * to ExistenciaSalida.Decidir.
 */
using System;
using IxriZo.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

public static class ExistenciaSalidaConfig
{
    public static bool CajaPermiteNegativo
    {
        get
        {
            try
            {
                return ExistenciaSalida.EsVerdadero(ConfigCache.Get("MOV_PERMITIR_NEGATIVO"));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ExistenciaSalidaConfig] " + ex.Message);
                // Any failure reading the setting counts as not allowing negatives, so stock keeps
                // being checked.
                return false;
            }
        }
    }

    public static DecisionExistencia Decidir(int idArticulo,
        MomentoSalida momento = MomentoSalida.ConsumoOcurrido)
    {
        // These defaults apply when the article lookup fails: the article is treated as
        // inventoried and not sellable without stock, which is the strictest case.
        bool maneja = true, sinExist = false;
        try
        {
            ArticuloSnapshot a = ArticuloCache.Obtener(idArticulo);
            maneja = a.ManejaInventario;
            sinExist = a.PermiteVentaSinExistencia;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ExistenciaSalidaConfig] artículo {idArticulo}: {ex.Message}");
        }

        return ExistenciaSalida.Decidir(maneja, sinExist, CajaPermiteNegativo, momento);
    }

    /// <summary>
    /// True when the decision for an already-occurred consumption does not demand stock.
    /// </summary>
    public static bool PermiteSacarSinExistencia(int idArticulo)
        => !Decidir(idArticulo, MomentoSalida.ConsumoOcurrido).Exige;
}

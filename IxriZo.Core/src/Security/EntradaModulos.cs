using System.Linq;

namespace IxriZo.Core.Security;

/// <summary>
/// La decisión de a dónde entra el usuario cuando termina de autenticarse.
/// </summary>
public static class EntradaModulos
{
    public enum Modulo
    {
        Administracion,
        PuntoVenta,
        Configuracion,
        Restaurante,
        Kiosko,
        Produccion,
        Nomina,
        Estacionamiento,
        Lavanderia,
        Verificador,
        Crm,
    }

    public enum Destino
    {
        /// <summary>Hay varios módulos y hay que elegir uno.</summary>
        Selector,
        /// <summary>El usuario es mesero y no tiene otro módulo de operación.</summary>
        RestauranteDirecto,
        /// <summary>Ningún módulo visible.</summary>
        SelectorVacio,
    }

    /// <summary>
    /// Decides where a user lands after login; visibles should already be filtered by Visible.
    /// </summary>
    public static Decision Decidir(bool esMesero, bool esAdmin, IReadOnlyCollection<Modulo> visibles)
    {
        if (visibles is null) throw new ArgumentNullException(nameof(visibles));

        if (visibles.Count == 0)
            return new Decision(Destino.SelectorVacio,
                "El usuario no tiene ningún módulo asignado. Debe solicitarse al administrador que lo conceda a su puesto en Administración → Puestos y permisos.");

        if (esAdmin) return new Decision(Destino.Selector, "el administrador ve todos los módulos y elige");
        if (!esMesero) return new Decision(Destino.Selector, "no está marcado como mesero: elige en el selector");

        // A waiter without access to the restaurant module goes to the selector, never straight
        // into the restaurant.
        if (!visibles.Contains(Modulo.Restaurante))
            return new Decision(Destino.Selector, "es mesero pero el restaurante no está disponible para él (módulo apagado o sin permiso)");

        // Kiosko and Verificador are not in DeOperacion, so a waiter who also has them still goes
        // straight to the restaurant.
        var otros = visibles.Where(m => DeOperacion.Contains(m)).ToList();

        return otros.Count > 0
            ? new Decision(Destino.Selector, $"es mesero y además tiene otros módulos: {string.Join(", ", otros)}; elige")
            : new Decision(Destino.RestauranteDirecto, "solo atiende mesas: entra directo al restaurante");
    }

    /// <summary>
    /// Si al cerrar el módulo se vuelve al login: solo cuando se entró directo al restaurante.
    /// </summary>
    public static bool VuelveAlLoginAlCerrar(Decision decision)
        => decision is not null && decision.Destino == Destino.RestauranteDirecto;

    /// <summary>
    /// A module shows only when all three conditions hold.
    /// </summary>
    public static bool Visible(bool activacionValida, bool moduloEncendido, bool tienePermiso)
        => activacionValida && moduloEncendido && tienePermiso;

    /// <summary>
    /// Los módulos que, junto al restaurante, mandan al mesero al selector.
    /// </summary>
    public static readonly IReadOnlyList<Modulo> DeOperacion =
    [
        Modulo.Administracion,
        Modulo.PuntoVenta,
        Modulo.Configuracion,
        Modulo.Produccion,
        Modulo.Nomina,
        Modulo.Estacionamiento,
        Modulo.Lavanderia,
        Modulo.Crm,
    ];

    public sealed record Decision(Destino Destino, string Motivo);
}

using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using IxriZo.Helpers;

namespace IxriZo.Cajas;

public static class TituloCaja
{
    private const string Separador = " — ";

    /// <summary>
    /// <c>ConditionalWeakTable</c> y no un diccionario plano: el diccionario sostendría los forms para
    /// siempre (hay forms que se cierran y se reabren), y cada reapertura acumularía una entrada más.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, Func<string>> _bases = new();

    // Caja → NombreCaja, de la sesión o del catálogo. Se asume que no cambia en vuelo.
    private static readonly ConcurrentDictionary<int, string> _nombres = new();

    /// <summary>
    /// Pone el marco en el título y se lo vuelve a poner a la ventana cada vez que se activa.
    /// </summary>
    /// <remarks>
    /// Los MDI hijos nunca llevan el marco: el padre ya lo muestra.
    /// </remarks>
    public static void Mantener(Form ventana, Func<string> tituloBase)
    {
        if (ventana == null || tituloBase == null)
            return;

        // El evento se anota UNA sola vez por ventana.
        var teniaFuncion = _bases.TryGetValue(ventana, out _);
        // AddOrUpdate replaces the title function on later calls while the handler below is
        // attached only the first time.
        _bases.AddOrUpdate(ventana, tituloBase);
        if (!teniaFuncion)
            ventana.Activated += AlActivarse;
        // Only this first application may query the catalog; activations use puedeConsultar false
        // so they never touch the database.
        Aplicar(ventana, puedeConsultar: true);
    }

    /// <summary>
    /// El marco: «Tienda — Caja». Si falta uno de los dos pedazos, solo el que haya.
    /// </summary>
    public static string Rotulo(bool puedeConsultar = true)
    {
        var u = Program.UsuarioActual;
        if (u == null)
            return string.Empty;

        // La sesión ya trae el nombre de la tienda.
        var tienda = (u.NombreTienda ?? string.Empty).Trim();

        var caja = string.Empty;
        try
        {
            var idCaja = CajaService.CajaActual;
            if (idCaja is > 0)
                caja = NombreCaja(u, idCaja.Value, puedeConsultar) ?? string.Empty;
        }
        catch (Exception ex)
        {
            // No conocer la caja deja el marco solo con la tienda.
            AppLogger.Warn("[TituloCaja] no se pudo saber la caja de la sesión: " + ex.Message);
        }

        if (tienda.Length == 0)
            return caja;
        // With only one part present no separator is added; with neither the result is empty.
        return caja.Length == 0 ? tienda : tienda + Separador + caja;
    }

    /// <summary>Arma un título con el marco anexo: «Arqueo de caja — Tienda — Caja».</summary>
    public static string Con(string titulo, bool puedeConsultar = true)
    {
        var rotulo = Rotulo(puedeConsultar);
        // An empty frame leaves the title untouched, without a trailing separator.
        return rotulo.Length == 0 ? titulo : titulo + Separador + rotulo;
    }

    private static string NombreCaja(UsuarioActual u, int idCaja, bool puedeConsultar)
    {
        // Sesión con el nombre ya a la mano.
        if (u.IdCaja == idCaja && !string.IsNullOrWhiteSpace(u.NombreCaja))
            return _nombres[idCaja] = u.NombreCaja.Trim();

        if (_nombres.TryGetValue(idCaja, out var cacheado))
            return cacheado;

        // Sin permiso de consultar no se abre la base: la caja se queda sin nombre.
        if (!puedeConsultar)
            return null;

        var nombre = CatalogoCajas.NombreDe(idCaja)?.Trim();
        // Empty names are not cached, so a later call with permission retries the catalog.
        if (string.IsNullOrEmpty(nombre))
            return null;
        return _nombres[idCaja] = nombre;
    }

    private static void AlActivarse(object sender, EventArgs e)
    {
        if (sender is Form ventana)
            Aplicar(ventana, puedeConsultar: false);
    }

    /// <summary>
    /// Rearma el título de la ventana con su título base y el marco.
    /// </summary>
    private static void Aplicar(Form ventana, bool puedeConsultar)
    {
        // Disposed forms and forms never registered through Mantener are skipped.
        if (ventana.IsDisposed || !_bases.TryGetValue(ventana, out var tituloBase))
            return;

        string baseConcreto;
        try
        {
            baseConcreto = tituloBase() ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[TituloCaja] {ventana.Name}: no se pudo armar el título: {ex.Message}");
            // If the base title throws, the current title is kept as is.
            return;
        }

        // Un MDI hijo nunca lleva el marco: el padre ya lo muestra.
        var concreto = ventana.IsMdiChild ? baseConcreto : Con(baseConcreto, puedeConsultar);

        // Solo se escribe el título cuando cambia.
        if (!string.Equals(ventana.Text, concreto, StringComparison.Ordinal))
            ventana.Text = concreto;
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace IxriZo.Consultas;

/// <summary>
/// Fuente en memoria de la clave de la vista que está al frente.
/// </summary>
public static class VistaActiva
{
    /// <summary>
    /// Weak tables let a closed form be collected without anyone removing its entries; the form
    /// itself is never kept alive by these maps.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, string> _claves = new();

    /// <summary>
    /// Clave de origen por formulario: la última clave registrada que no es nombrada (ver Registrar).
    /// </summary>
    private static readonly ConditionalWeakTable<Form, string> _originales = new();

    /// <summary>
    /// Id del VistaMenu desde el que se abrió el formulario.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object?> _origenes = new();

    /// <summary>
    /// Título del formulario guardado por <see cref="RecordarTitulo"/>.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, string?> _titulos = new();

    /// <summary>
    /// Se dispara cuando un formulario se registra. El parámetro es el propio formulario. Usar
    /// <see cref="AlCambiar"/> en vez de suscribirse a pelo, para que el formulario se desuscriba
    /// al cerrarse.
    /// </summary>
    public static event Action<Form>? Cambio;

    /// <summary>Delegados de <see cref="Cambio"/> todavía suscritos.</summary>
    internal static int Suscriptores => Cambio?.GetInvocationList().Length ?? 0;

    /// <summary>
    /// Suscribe <paramref name="alCambiar"/> a <see cref="Cambio"/> mientras <paramref name="form"/>
    /// permanece abierto y lo desuscribe al cerrarse o al desecharse.
    /// </summary>
    public static void AlCambiar(Form? form, Action<Form> alCambiar)
    {
        // A null handler is ignored rather than subscribed, so Cambio never holds a null delegate.
        if (form == null || alCambiar == null) return;
        // Removing a delegate that is no longer subscribed does nothing, so calling this from both
        // FormClosed and Disposed is harmless.
        void Quitar() => Cambio -= alCambiar;
        Cambio += alCambiar;
        form.FormClosed += (_, _) => Quitar();
        // El desecho puede no pasar por el cierre: desuscribir otra vez es inofensivo.
        form.Disposed += (_, _) => Quitar();
    }

    /// <summary>Registra el formulario bajo su clave.</summary>
    public static void Registrar(Form? form, string clave)
    {
        if (form == null || string.IsNullOrWhiteSpace(clave)) return;
        // Named keys do not replace the origin key, so ClaveOriginal keeps returning the last
        // plain key while Clave follows the current one.
        if (!IxriZo.Core.Vistas.ClaveVista.EsNombrada(clave, out _))
        {
            _originales.AddOrUpdate(form, clave);
        }
        _claves.AddOrUpdate(form, clave);
        // Subscribers are notified after both tables are updated, so a handler calling Clave or
        // ClaveOriginal sees the new values.
        Cambio?.Invoke(form);
    }

    /// <summary>
    /// Clave de origen registrada para el formulario; si no la hay, el override; si tampoco, el
    /// nombre del tipo del formulario (vacío si no hay formulario).
    /// </summary>
    public static string? ClaveOriginal(Form? form, string? formularioOverride)
    {
        if (form != null && _originales.TryGetValue(form, out var clave)) return clave;
        if (!string.IsNullOrWhiteSpace(formularioOverride)) return formularioOverride;
        return form?.GetType().Name ?? string.Empty;
    }

    /// <summary>
    /// Id del VistaMenu registrado para el formulario, o null si no se registró ninguno.
    /// </summary>
    public static int? Origen(Form? form)
        => form != null && _origenes.TryGetValue(form, out var id) && id is int i ? i : null;

    /// <summary>
    /// Registra el Id del menú por el que se abrió el formulario.
    /// </summary>
    public static void RegistrarOrigen(Form? form, int idVistaMenu)
    {
        // Zero and negative ids are ignored, so Origen returns null instead of an invalid menu id.
        if (form == null || idVistaMenu <= 0) return;
        _origenes.AddOrUpdate(form, idVistaMenu);
    }

    /// <summary>
    /// Guarda el título actual del formulario. Primera llamada gana: si ya hay un título
    /// guardado, no se sobreescribe.
    /// </summary>
    public static void RecordarTitulo(Form? form)
    {
        // An existing entry stops the write even if the stored title is empty; later title changes
        // never overwrite the first one.
        if (form == null || _titulos.TryGetValue(form, out var ya)) return;
        _titulos.AddOrUpdate(form, form.Text ?? string.Empty);
    }

    /// <summary>
    /// Título recordado del formulario, o null si no se pasó por <see cref="RecordarTitulo"/>.
    /// </summary>
    public static string? TituloOriginal(Form? form)
        => form != null && _titulos.TryGetValue(form, out var t) ? t : null;

    /// <summary>
    /// Clave del formulario: la registrada, si la tiene; si no, el override; si tampoco, el
    /// nombre del tipo del formulario (vacío si no hay formulario).
    /// </summary>
    public static string? Clave(Form? form, string? formularioOverride = null)
    {
        // A registered key always takes precedence; the override only applies to forms that were
        // never registered.
        if (form != null && _claves.TryGetValue(form, out var clave)) return clave;
        if (!string.IsNullOrWhiteSpace(formularioOverride)) return formularioOverride;
        return form?.GetType().Name ?? string.Empty;
    }
}

/*
 * Turns menu icon keys into SVG images and keeps every result, failures included, in a
 * case-insensitive dictionary behind a lock. Obtener trims the key, checks that dictionary, then
 * dispatches on the prefix. A "res:" key goes to DesdeRecurso, which tries an embedded resource
 * and then a file under the application folder. Any other key, with or without "dx:", goes to
 * DesdeDevExpress, which retries with spaces and "%20" swapped. DefaultDeGrupo turns a module name
 * into a default key that can be passed to Obtener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.Images;
using DevExpress.Utils.Svg;

namespace IxriZo.Helpers;

/// <summary>Iconos SVG del menu. "dx:<ruta>" se resuelve por la cache de imagenes de DevExpress
/// y "res:<archivo>" sale del ensamblado. Una imagen que no resuelve devuelve null.</summary>
public static class IconosMenu
{
    /// <summary>
    /// Null values mark keys that failed to resolve. The ignore-case comparer lets "DX:..." and
    /// "dx:..." share one entry.
    /// </summary>
    private static readonly Dictionary<string, SvgImage?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();

    /// <summary>Grupo → icono por omision.</summary>
    public static readonly IReadOnlyDictionary<string, string?> DefaultPorGrupo =
        new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["VENTAS"] = Ib + "shopping_shoppingcart.svg",
            ["CAJAS"] = Ib + "business_cash.svg",
            ["CLIENTES"] = Ib + "actions_user.svg",
            ["ARTICULOS"] = Ib + "shopping_box.svg",
            ["PRECIOS"] = Ib + "business_dollar.svg",
            ["INVENTARIOS"] = Ib + "shopping_package.svg",
            ["COMPRAS Y PROVEEDORES"] = Ib + "shopping_delivery.svg",
            ["ANALISIS Y ESTADISTICAS"] = Ib + "business_barchart.svg",
            ["RESTAURANTE"] = Ib + "travel_restaurant.svg",
            ["TRAZABILIDAD"] = Ib + "shopping_barcode.svg",
            ["NOMINA"] = Ib + "business_businessman.svg",
            ["NOMINAS"] = Ib + "business_businessman.svg",
            ["CATALOGOS"] = Ib + "actions_book.svg",
            ["CONTABILIDAD"] = Ib + "business_calculator.svg",
            ["ADMINISTRACION"] = Ib + "security_key.svg",
            ["VISTAS"] = Ib + "actions_table.svg",
            ["VISTAS LIBRES"] = Ib + "actions_new.svg",
            ["ESTACIONAMIENTO"] = Ib + "travel_car.svg",
            ["PROSPECTOS"] = Ib + "business_idea.svg",
            ["BANCOS"] = Ib + "business_bank.svg",
            ["FARMACIA"] = "res:menu_farmacia.svg",
            ["LAVANDERIA"] = "res:menu_lavanderia.svg",
            ["PRODUCCION"] = "res:menu_produccion.svg",
        };

    /// <summary>Iconos que se ofrecen para elegir.</summary>
    public static readonly IReadOnlyList<(string Blob, string Nombre)> Vocabulario =
    [
        (Ib + "business_money.svg", "Dinero"),
        (Ib + "business_report.svg", "Hoja"),
        (Ib + "security_warning.svg", "Alerta"),
        (Ib + "shopping_delivery.svg", "Camión"),
        (Ib + "actions_table.svg", "Tabla"),
        (Ib + "shopping_store.svg", "Tienda"),
        (Ib + "shopping_box.svg", "Artículo"),
        (Ib + "shopping_package.svg", "Existencias"),
        (Ib + "business_barchart.svg", "Barras"),
        (Ib + "business_piechart.svg", "Pastel"),
        (Ib + "actions_calendar.svg", "Calendario"),
        (Ib + "actions_clock.svg", "Reloj"),
        (Ib + "actions_user.svg", "Gente"),
        (Ib + "actions_rollback.svg", "Reversa"),
        (Ib + "business_calculator.svg", "Calculadora"),
        (Ib + "business_bank.svg", "Banco"),
    ];

    /// <summary>SvgImage listo para el panel.</summary>
    public static SvgImage? Obtener(string clave)
    {
        // Blank keys return null without touching the cache.
        if (string.IsNullOrWhiteSpace(clave))
            return null;
        // Trimming first makes " res:a.svg " and "res:a.svg" share one cache entry.
        var key = clave.Trim();
        // The lock covers only the lookup, so two threads can resolve the same key at once; the
        // later write at the end replaces the earlier one.
        lock (_lock)
            if (_cache.TryGetValue(key, out var hecha))
                return hecha;

        SvgImage? img = null;
        try
        {
            if (key.StartsWith("res:", StringComparison.OrdinalIgnoreCase))
                img = DesdeRecurso(key[4..].Trim());
            else
            {
                // A key without a prefix is treated as a DevExpress path, so "dx:svgimages/a.svg"
                // and "svgimages/a.svg" load the same image.
                var ruta = key.StartsWith("dx:", StringComparison.OrdinalIgnoreCase) ? key[3..].Trim() : key;
                img = DesdeDevExpress(ruta);
            }
        }
        catch (Exception ex)
        {
            // After an exception img stays null and is cached as a failure below.
            AppLogger.Debug($"[IconosMenu] '{key}': {ex.Message}");
        }

        if (img is null)
            AppLogger.Debug($"[IconosMenu] no resolvió: '{key}'");

        lock (_lock)
            _cache[key] = img; // también se guarda el fracaso: no reintentar cada vez
        return img;
    }

    /// <summary>Por la cache de imagenes de DevExpress. El espacio se prueba
    /// tal cual, luego como %20 y luego al reves.</summary>
    private static SvgImage? DesdeDevExpress(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return null;
        var cache = ImageResourceCache.Default;
        var img = cache.GetSvgImage(ruta);
        if (img is not null)
            return img;
        // For "icon builder/a.svg" the second try is "icon%20builder/a.svg". Reversing that on the
        // original changes nothing, so no third lookup is made.
        var espacios = ruta.Replace(" ", "%20");
        if (!string.Equals(espacios, ruta, StringComparison.Ordinal))
        {
            img = cache.GetSvgImage(espacios);
            if (img is not null)
                return img;
        }
        // For "icon%20builder/a.svg" the second try was skipped, and this one looks up "icon
        // builder/a.svg".
        var directo = ruta.Replace("%20", " ");
        return string.Equals(directo, ruta, StringComparison.Ordinal) ? null : cache.GetSvgImage(directo);
    }

    /// <summary>De un .svg embebido en el ensamblado o, si no, de Resources/Images/<archivo>.</summary>
    private static SvgImage? DesdeRecurso(string archivo)
    {
        if (string.IsNullOrWhiteSpace(archivo))
            return null;
        var asm = typeof(IconosMenu).Assembly;
        // Manifest names carry a dotted prefix, so the file name is matched as a suffix after a
        // dot. The first match wins.
        var nombre = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("." + archivo, StringComparison.OrdinalIgnoreCase));
        if (nombre is not null)
        {
            // The stream is disposed once SvgImage has read it.
            using var st = asm.GetManifestResourceStream(nombre);
            if (st is not null)
                return SvgImage.FromStream(st);
        }
        // Reached when no resource matched or its stream was null.
        var copia = Path.Combine(AppContext.BaseDirectory, "Resources", "Images", archivo);
        if (File.Exists(copia))
            return SvgImage.FromFile(copia);
        AppLogger.Debug($"[IconosMenu] recurso no encontrado: {archivo}");
        return null;
    }

    private static string Normalizar(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. Only the
        // marks are dropped.
        var dn = s.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(dn.Length);
        foreach (var c in dn)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // Example: " Nóminas " becomes "NOMINAS", which matches a key in DefaultPorGrupo.
        return sb.ToString().ToUpperInvariant();
    }

    public static string? DefaultDeGrupo(string modulo)
    {
        if (string.IsNullOrWhiteSpace(modulo))
            return null;
        // Names with no entry return null.
        return DefaultPorGrupo.TryGetValue(Normalizar(modulo), out var v) ? v : null;
    }

    /// <summary>
    /// As a constant, Ib already has its value when the static dictionaries above are built. Its
    /// "dx:" prefix sends those entries through DesdeDevExpress.
    /// </summary>
    private const string Ib = "dx:svgimages/icon builder/";
}

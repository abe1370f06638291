/*
 * Decides where each field of a sale line is typed: in the merchandise strip, in a separate
 * window, or nowhere because the line goes in directly. It also walks the chosen fields, checks
 * the text typed into each one and computes the line amount. `Planear` turns an `EntradaCaptura`
 * into a `PlanCaptura` whose fields keep the fixed order in `Orden`. `Siguiente`, `Anterior` and
 * `TextoEstado` then move through that list on Enter and back. `Revisar` rejects barcode-like
 * input before parsing, so a scan made mid-capture is not taken as a number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Qué se captura en la franja de mercancía en vez de en ventana aparte.
/// </summary>
public static class CapturaPartidaFranja
{
    public const string ClaveModo = "POS_CAPTURA_EN_FRANJA";

    /// <summary>Llaves de configuración</summary>
    public const string ClaveMuestraExistencia = "POS_MUESTRA_EXISTENCIA_CAPTURA";

    /// <summary>
    /// Un código de barras tiene ocho dígitos o más. Llega como teclas en ráfaga seguidas de Enter.
    /// </summary>
    public const int DigitosCodigoBarras = 8;

    /// <summary>
    /// Fixed order in which `Planear` lists the fields, and so the order Enter moves through them;
    /// reordering this changes navigation and the status text.
    /// </summary>
    private static readonly CampoFranja[] Orden =
    {
        CampoFranja.Cantidad,
        CampoFranja.Precio,
        CampoFranja.Descuento,
        CampoFranja.Iva,
        CampoFranja.Ieps,
    };

    // ------------------------------------------------------------------
    // Decidir
    // ------------------------------------------------------------------

    /// <summary>
    /// <paramref name="valor"/> es la configuración tal como viene en la tabla (puede venir vacía).
    /// </summary>
    public static bool LeerModo(string? valor)
    {
        // Only the spellings recognized by `EsVerdadero` turn the mode on; null, blank, "0", "NO"
        // or any typo give false.
        return EsVerdadero(valor);
    }

    /// <summary>La existencia de la captura nace encendida.</summary>
    public static bool LeerMuestraExistencia(string? valor)
    {
        // Unlike `LeerModo`, a null or blank value counts as on, but any nonblank text must be a
        // true spelling, so "NO" or a misspelled "SII" turns it off.
        return string.IsNullOrWhiteSpace(valor) || EsVerdadero(valor);
    }

    private static bool EsVerdadero(string? valor)
    {
        // The value is trimmed and compared ignoring case, so " yes " and "sí" are true; "1" must
        // match exactly.
        var v = (valor ?? string.Empty).Trim();
        return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || v == "1"
            || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase)
            || v.Equals("YES", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decide dónde se capturan los campos de una partida y por qué. Todo lo que la decisión necesita va en
    /// una estructura para que sea una función pura.
    /// </summary>
    public static PlanCaptura Planear(EntradaCaptura e)
    {
        if (e == null)
        {
            throw new ArgumentNullException(nameof(e));
        }

        var none = Array.Empty<CampoFranja>();

        // ---- Lo que la franja no captura ---------------------------------------------------
        if (!e.FranjaEncendida || e.EsCompra)
        {
            // With the strip off, or on a purchase, only `AbririaVentana` chooses between window
            // and direct; the purchase wording appears only when a window opens.
            return e.AbririaVentana
                ? new PlanCaptura(DestinoCaptura.Ventana, none, e.EsCompra
                    ? "En compras se captura el costo en su ventana."
                    : "Esta caja captura la partida en la ventana.")
                : new PlanCaptura(DestinoCaptura.Directo, none, "No hay nada que preguntar: la partida entra directo.");
        }

        // ---- Nada que preguntar: entra directo ----------------------------------------------
        if (!e.AbririaVentana)
        {
            // The strip is on but nothing would be asked, so the line goes in directly; the reason
            // only says why, depending on whether the quantity came pre-captured.
            return new PlanCaptura(
                DestinoCaptura.Directo,
                none,
                e.CantidadPrecapturada
                    ? "La cantidad ya viene dada: la partida entra directo, como con la ventana."
                    : "No hay nada que preguntar: la partida entra directo.");
        }

        // ---- Lo que la franja no puede dar --------------------------------------------------
        var porque = new List<string>();
        // All missing features are collected before deciding, so the message names every one; tara
        // plus box unit reads "tara y la unidad de entrada (la caja)".
        if (e.ManejaTara)
        {
            porque.Add("tara");
        }

        if (e.ManejaAuxiliar)
        {
            porque.Add("cantidad auxiliar");
        }

        if (e.OfreceUnidadEntrada)
        {
            porque.Add("la unidad de entrada (la caja)");
        }

        // Item features are checked before `SoloVentana` and screen availability, so their reason
        // wins when several apply.
        if (porque.Count > 0)
        {
            return new PlanCaptura(DestinoCaptura.Ventana, none, $"Este artículo pide {Unir(porque)}, que la franja no tiene: se captura en la ventana.");
        }

        if (e.SoloVentana)
        {
            return new PlanCaptura(DestinoCaptura.Ventana, none, "Quien pidió esta partida la necesita en el ticket al volver: se captura en la ventana.");
        }

        if (!e.PantallaDisponible)
        {
            return new PlanCaptura(DestinoCaptura.Ventana, none, "Hay otra ventana encima del punto de venta y la franja quedaría detrás: se captura en la ventana.");
        }

        // ---- Qué campos pide la partida ------------------------------------------------------
        var campos = new List<CampoFranja>(Orden.Length);
        // Filtering keeps `Orden`'s order; a weighed item with an editable price and a discount
        // gives [Precio, Descuento].
        foreach (var c in Orden)
        {
            if (!SePide(c, e))
            {
                continue;
            }

            campos.Add(c);
        }

        // An empty field list still targets the strip, where the line enters on confirm instead of
        // going in directly.
        return new PlanCaptura(
            DestinoCaptura.Franja,
            campos.AsReadOnly(),
            campos.Count == 0
                ? "No hay campo que teclear (el precio ya está a la vista): la partida entra al confirmar."
                : $"Se captura en la franja: {Unir(campos.ConvertAll(Nombre))}.");
    }

    private static bool SePide(CampoFranja campo, EntradaCaptura e)
    {
        // Quantity is asked only when requested, the item is not weighed and no quantity was
        // pre-captured; an enum value not listed is never asked.
        return campo switch
        {
            CampoFranja.Cantidad => e.PideCantidad && !e.EsPesable && !e.CantidadPrecapturada,
            CampoFranja.Precio => e.PrecioEditable,
            CampoFranja.Descuento => e.PideDescuento,
            CampoFranja.Iva => e.PideIva,
            CampoFranja.Ieps => e.PideIeps,
            _ => false,
        };
    }

    // ------------------------------------------------------------------
    // Recorrer los campos
    // ------------------------------------------------------------------

    public static CampoFranja? Siguiente(IReadOnlyList<CampoFranja>? campos, CampoFranja actual)
    {
        // A null list, or a field not in the list, returns null just as the last field does, so
        // callers cannot tell these cases apart.
        if (campos == null)
        {
            return null;
        }

        for (int i = 0; i < campos.Count; i++)
        {
            if (campos[i] != actual)
            {
                continue;
            }

            // After the last field there is no next one; `TextoEstado` then offers "agregar al
            // ticket".
            return i + 1 < campos.Count ? campos[i + 1] : null;
        }

        return null;
    }

    public static CampoFranja? Anterior(IReadOnlyList<CampoFranja>? campos, CampoFranja actual)
    {
        if (campos == null)
        {
            return null;
        }

        for (int i = 0; i < campos.Count; i++)
        {
            if (campos[i] != actual)
            {
                continue;
            }

            // The first field has no previous one, so going back from it yields null.
            return i > 0 ? campos[i - 1] : null;
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Escáner
    // ------------------------------------------------------------------

    /// <summary>
    /// Un código de barras entra como tecleo muy rápido de ocho dígitos o más seguido de Enter. Una cantidad
    /// de captura no llega ahí, así que es la señal que se usa para no confirmarlo como si fuera una cantidad.
    /// </summary>
    public static bool PareceCodigoDeBarras(string? texto)
    {
        var t = (texto ?? string.Empty).Trim();
        // Length is checked after trimming: "1234567" is never a barcode, "12345678" can be.
        if (t.Length < DigitosCodigoBarras)
        {
            return false;
        }

        foreach (var ch in t)
        {
            // Only ASCII digits qualify; a sign, decimal point, separator or inner space means it
            // is not a barcode.
            if (ch is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    public static string MotivoCodigoDeBarras(CampoFranja campo, string? texto)
    {
        // This overload names the field being captured, while the one below says only "un número".
        return $"«{(texto ?? string.Empty).Trim()}» parece un código de barras, no {Sustantivo(campo)}. "
            + "Termine esta partida con Enter o cancélela con Esc antes de escanear el siguiente artículo.";
    }

    public static string MotivoCodigoDeBarras(string? texto)
    {
        return $"«{(texto ?? string.Empty).Trim()}» parece un código de barras, no un número. "
            + "Termine esta partida con Enter o cancélela con Esc antes de escanear el siguiente artículo.";
    }

    // ------------------------------------------------------------------
    // Revisar lo capturado
    // ------------------------------------------------------------------

    public static RevisionCampo Revisar(CampoFranja campo, string? texto, IFormatProvider? cultura = null)
    {
        var t = (texto ?? string.Empty).Trim();

        // The barcode check runs before parsing so a long digit string is not accepted as a huge
        // quantity or price; the value reported is 0.
        if (PareceCodigoDeBarras(t))
        {
            return new RevisionCampo(false, 0m, MotivoCodigoDeBarras(campo, t));
        }

        // Parsing follows the given culture or else the current one; with `NumberStyles.Number`,
        // "12,345.6" in an en-US culture reads as 12345.6.
        var c = cultura ?? CultureInfo.CurrentCulture;
        if (!decimal.TryParse(t, NumberStyles.Number, c, out var v))
        {
            return new RevisionCampo(false, 0m, $"Capture {Sustantivo(campo)} con número.");
        }

        // Quantity and price must be above zero, and every other field must lie in 0–100
        // inclusive; the parsed value is returned even when rejected.
        return campo switch
        {
            CampoFranja.Cantidad => v > 0m
                ? new RevisionCampo(true, v, string.Empty)
                : new RevisionCampo(false, v, "La cantidad tiene que ser mayor que cero."),
            CampoFranja.Precio => v > 0m
                ? new RevisionCampo(true, v, string.Empty)
                : new RevisionCampo(false, v, "Capture un precio mayor que cero."),
            _ => v >= 0m && v <= 100m
                ? new RevisionCampo(true, v, string.Empty)
                : new RevisionCampo(false, v, $"{ConArticulo(campo)} va de 0 a 100 %."),
        };
    }

    public static decimal Importe(decimal cantidad, decimal precio, decimal descuentoPct)
    {
        // The discount is clamped to 0–100 before use: quantity 3, price 19.99 and a 10 % discount
        // give 59.97 × 0.9 = 53.973, which rounds to 53.97, while .125 would round up to .13.
        var d = Math.Min(100m, Math.Max(0m, descuentoPct));
        return Math.Round(cantidad * precio * (1m - d / 100m), 2, MidpointRounding.AwayFromZero);
    }

    public static bool MostrarExistencia(bool casillaEncendida, bool manejaInventario, bool esCompuesto, bool esProductoTerminado, bool pideComponentesKit)
    {
        // If any gate fails, stock is hidden; otherwise a composite item shows stock only when it
        // is a finished product.
        if (!casillaEncendida || !manejaInventario || pideComponentesKit)
        {
            return false;
        }

        return !esCompuesto || esProductoTerminado;
    }

    public static string TextoEstado(IReadOnlyList<CampoFranja>? campos, CampoFranja actual)
    {
        var siguiente = Siguiente(campos, actual);
        // The next field's name is lowercased, giving for example "Enter: iva" when the current
        // field is the discount.
        var accion = siguiente is { } s ? $"Enter: {Nombre(s).ToLowerInvariant()}" : "Enter: agregar al ticket";
        return $"Capturando la partida · {Nombre(actual)} · {accion} · Esc: cancelar";
    }

    public static string Nombre(CampoFranja campo)
    {
        // A value not listed falls back to the enum member's own name.
        return campo switch
        {
            CampoFranja.Cantidad => "Cantidad",
            CampoFranja.Precio => "Precio",
            CampoFranja.Descuento => "Descuento",
            CampoFranja.Iva => "IVA",
            CampoFranja.Ieps => "IEPS",
            _ => campo.ToString(),
        };
    }

    private static string Sustantivo(CampoFranja campo)
    {
        return campo switch
        {
            CampoFranja.Cantidad => "una cantidad",
            CampoFranja.Precio => "un precio",
            CampoFranja.Descuento => "un descuento",
            CampoFranja.Iva => "un % de IVA",
            CampoFranja.Ieps => "un % de IEPS",
            _ => "un número",
        };
    }

    private static string ConArticulo(CampoFranja campo)
    {
        // Quantity and price fall back to `Nombre`, so their message reads "Cantidad va de 0 a 100
        // %" without an article.
        return campo switch
        {
            CampoFranja.Descuento => "El descuento",
            CampoFranja.Iva => "El IVA",
            CampoFranja.Ieps => "El IEPS",
            _ => Nombre(campo),
        };
    }

    /// <summary>
    /// Joins the parts in Spanish: ["a", "b", "c"] gives "a, b y c", one part is returned as is and
    /// none gives an empty string.
    /// </summary>
    private static string Unir(IReadOnlyList<string> partes)
    {
        if (partes.Count == 0)
        {
            return string.Empty;
        }

        if (partes.Count == 1)
        {
            return partes[0];
        }

        return $"{string.Join(", ", partes.Take(partes.Count - 1))} y {partes[partes.Count - 1]}";
    }
}

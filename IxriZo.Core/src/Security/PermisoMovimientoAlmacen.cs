using System.Collections.Generic;

namespace IxriZo.Core.Security;

/// <summary>
/// La exigencia propia de los movimientos de almacén: el permiso, la acción y si el tipo del movimiento se reconoció.
/// </summary>
public readonly record struct ExigenciaAlmacen(string Permiso, string Accion, bool Reconocido);

/// <summary>
/// Los permisos que cada movimiento de almacén exige, y la única forma de decidirlos.
///
/// <para>El parámetro es el texto del tipo de movimiento: "Compra", "Devolucion", "Merma", "Ajuste Entrada", "Ajuste Salida",
/// "Transferencia", "Desperdicio" y "Devolucion Proveedor". Se recorta y normaliza antes de comparar. Cualquier otro valor
/// exige <see cref="DenyDefault"/>: ver <see cref="ExigenciaAlmacen.Reconocido"/>.</para>
/// </summary>
public static class PermisoMovimientoAlmacen
{
    /// <summary>FUNC_COMPRAS_CREAR.</summary>
    public const string ComprasCrear = "FUNC_COMPRAS_CREAR";

    /// <summary>FUNC_COMPRAS_RECIBIR.</summary>
    public const string ComprasRecibir = "FUNC_COMPRAS_RECIBIR";

    /// <summary>FUNC_VENTA_DEVOLUCION.</summary>
    public const string VentaDevolucion = "FUNC_VENTA_DEVOLUCION";

    /// <summary>FUNC_INV_ENTRADA.</summary>
    public const string InvEntrada = "FUNC_INV_ENTRADA";

    /// <summary>FUNC_INV_SALIDA.</summary>
    public const string InvSalida = "FUNC_INV_SALIDA";

    /// <summary>FUNC_INV_TRANSFERENCIA.</summary>
    public const string InvTransferencia = "FUNC_INV_TRANSFERENCIA";

    /// <summary>
    /// Lo que se exige cuando el tipo no coincide con ninguno de los conocidos.
    /// </summary>
    public const string DenyDefault = "FUNC_INV_AJUSTE";

    /// <summary>
    /// Traduce el tipo del movimiento en su exigencia, tratando una compra como compra sin orden de compra.
    /// </summary>
    public static ExigenciaAlmacen Requerido(string tipo)
        => Requerido(tipo, conOrdenDeCompra: false);

    /// <summary>
    /// Lo que se exige al registrar el movimiento de almacén. <c>Compra</c> elige entre dos permisos:
    /// <c>FUNC_COMPRAS_RECIBIR</c> cuando la mercancía llega de una orden de compra y <c>FUNC_COMPRAS_CREAR</c>
    /// en cualquier otra compra.
    /// </summary>
    public static ExigenciaAlmacen Requerido(string tipo, bool conOrdenDeCompra)
    {
        // The switch compares against the normalized text, so "  Ajuste   Entrada " and "ajuste
        // entrada" match the same case.
        switch (Normalizar(tipo))
        {
            // Compra is the only type whose permission depends on conOrdenDeCompra; the
            // one-argument overload always takes the CREAR branch.
            case "compra":
                return conOrdenDeCompra
                    ? new ExigenciaAlmacen(ComprasRecibir, "Recibir la mercancía de una orden de compra", Reconocido: true)
                    : new ExigenciaAlmacen(ComprasCrear, "Registrar una compra en el almacén", Reconocido: true);
            case "devolucion":
                return new ExigenciaAlmacen(VentaDevolucion, "Registrar una devolución de mercancía de un cliente", Reconocido: true);
            case "ajuste entrada":
                return new ExigenciaAlmacen(InvEntrada, "Registrar un ajuste de entrada al almacén", Reconocido: true);
            case "ajuste salida":
                return new ExigenciaAlmacen(InvSalida, "Registrar un ajuste de salida del almacén", Reconocido: true);
            // Merma, desperdicio, ajuste salida and devolucion proveedor all share InvSalida; only
            // the logged action tells them apart.
            case "merma":
                return new ExigenciaAlmacen(InvSalida, "Registrar una merma", Reconocido: true);
            case "desperdicio":
                return new ExigenciaAlmacen(InvSalida, "Registrar un desperdicio", Reconocido: true);
            case "transferencia":
                return new ExigenciaAlmacen(InvTransferencia, "Registrar un traspaso entre almacenes", Reconocido: true);
            case "devolucion proveedor":
                return new ExigenciaAlmacen(InvSalida, "Devolver mercancía al proveedor", Reconocido: true);
            // Null, blank or unknown types land here with Reconocido false, demanding DenyDefault
            // instead of being let through.
            default:
                return new ExigenciaAlmacen(DenyDefault, "Registrar un movimiento de almacén de un tipo que el sistema no reconoce", Reconocido: false);
        }
    }

    // Compara sin mayúsculas, sin acentos y con un solo espacio entre palabras.
    private static string Normalizar(string s)
    {
        // Null or whitespace input becomes an empty string, which matches no case and so falls to
        // the default.
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }
        // FormD splits accented letters into base letter plus combining mark, so "Devolución" can
        // lose its accent in the loop below.
        var sinAcentos = s.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var cabe = new System.Text.StringBuilder(sinAcentos.Length);
        var huboEspacio = false;
        foreach (var c in sinAcentos)
        {
            // Combining marks are dropped entirely; they never reset or set the pending-space
            // flag.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Whitespace is not copied; it only marks that a single space is owed before the next
            // visible character.
            if (char.IsWhiteSpace(c))
            {
                huboEspacio = true;
                continue;
            }
            // The length check keeps leading spaces out; trailing ones never emit because no
            // character follows them. "Ajuste  Salida" yields "ajuste salida".
            if (huboEspacio && cabe.Length > 0)
            {
                cabe.Append(' ');
            }
            huboEspacio = false;
            // Invariant lowering keeps the comparison independent of the current culture.
            cabe.Append(char.ToLowerInvariant(c));
        }
        return cabe.ToString();
    }

    /// <summary>
    /// Los ocho tipos de movimiento, con el texto tal como se guarda.
    /// </summary>
    public static readonly IReadOnlyList<string> Tipos =
    [
        "Compra", "Devolucion", "Merma", "Ajuste Entrada",
        "Ajuste Salida", "Transferencia", "Desperdicio", "Devolucion Proveedor",
    ];
}

using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// El folio por mesero y por DÍA de una cuenta de comanda: reinicia cada
/// día, arranca en 1 y avanza a la siguiente venta que el mesero abra
/// ese día. Es el número que el mesero comunica a caja, y el sistema es
/// quien lo calcula.
/// </summary>
public static class FolioMesero
{
    /// <summary>La clave del catálogo de configuración.</summary>
    public const string Clave = "REST_FOLIO_MESERO";

    /// <summary>El folio de un mesero cuyo mayor folio del día es
    /// <paramref name="mayorDelDia"/>: sin folio (NULL o 0) es 1; si no,
    /// el mayor más uno.</summary>
    public static int Siguiente(int? mayorDelDia)
        => mayorDelDia is > 0 ? mayorDelDia.Value + 1 : 1;

    /// <summary>El rótulo de la comanda: el número "por mesero", que es el
    /// que el mesero le comunica a caja. Vacío si la
    /// cuenta no trae folio, y "del mesero" si no se conoce su
    /// nombre.</summary>
    public static string Rotulo(int? folioMesero, string? mesero)
    {
        // Null, zero or a negative folio gives no label at all, matching Siguiente, which never
        // hands out less than 1.
        if (folioMesero is not > 0) return "";
        string m = (mesero ?? "").Trim();
        // Invariant culture keeps the number free of thousands separators.
        string n = folioMesero.Value.ToString(CultureInfo.InvariantCulture);
        return m.Length == 0 ? "Comanda " + n + " del mesero" : "Comanda " + n + " de " + m;
    }
}

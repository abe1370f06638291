namespace IxriZo.Core.Cajas;

/// <summary>
/// Distingue un ANTICIPO (dinero APARTADO del cliente para una venta o un
/// servicio futuros) de una VENTA ya realizada.
///
/// <para>
/// La marca principal es la columna <c>EsAnticipo</c>; el
/// <c>OrigenDocumento</c> cubre los movimientos sellados solo por origen.
/// </para>
///
/// <para><b>Es puro</b>: no toca BD ni UI.</para>
/// </summary>
public static class AnticipoCaja
{
    /// <summary>Origen que estampa el anticipo de PEDIDO.</summary>
    public const string OrigenAnticipoPedido = "AnticipoPedido";

    /// <summary>Origen que estampa el anticipo de LAVANDERÍA.</summary>
    public const string OrigenAnticipoLavanderia = "LavOrden";

    /// <summary>
    /// <c>true</c> si el movimiento es un anticipo. La columna declarada manda;
    /// el origen cubre lo sellado solo por origen.
    /// </summary>
    public static bool EsAnticipo(bool? declarado, string? origenDocumento)
    {
        if (declarado == true)
        {
            return true;
        }

        // Spaces are trimmed and case is ignored here; the SQL in CondicionSql compares with "=",
        // without trimming, and follows the database collation.
        string origen = (origenDocumento ?? string.Empty).Trim();
        if (origen.Length == 0)
        {
            return false;
        }

        return origen.Equals(OrigenAnticipoPedido, StringComparison.OrdinalIgnoreCase)
            || origen.Equals(OrigenAnticipoLavanderia, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La misma condición en SQL, con las columnas que pidas.
    /// </summary>
    /// <param name="colDeclarado">Expresión de la columna <c>EsAnticipo</c>; vacía
    /// cuando el origen de datos no define esa columna.</param>
    /// <param name="colOrigen">Expresión de la columna <c>OrigenDocumento</c>.</param>
    public static string CondicionSql(string? colDeclarado, string colOrigen)
    {
        if (string.IsNullOrWhiteSpace(colOrigen))
        {
            throw new ArgumentException("Falta la columna de origen.", nameof(colOrigen));
        }

        // colOrigen is pasted into the SQL text as is, so it has to be a column expression and not
        // a value typed by a user.
        string porOrigen =
            $"(ISNULL({colOrigen},'') = N'{OrigenAnticipoPedido}'" +
            $" OR ISNULL({colOrigen},'') = N'{OrigenAnticipoLavanderia}')";

        if (!string.IsNullOrWhiteSpace(colDeclarado))
        {
            // If there is no declared column, ISNULL(...,0) is left out and only the origin
            // decides.
            return $"(ISNULL({colDeclarado}, 0) = 1 OR {porOrigen})";
        }

        return "(" + porOrigen + ")";
    }
}

namespace IxriZo.Core.Ventas;

/// <summary>
/// El vendedor de un documento que se levanta en caja. Una cotización, un
/// presupuesto, un pedido o una reserva lo recibe de su operación de origen, y
/// esos documentos pueden haberlos creado otros vendedores: abrir uno en esta
/// caja no tiene por qué reasignar la venta al cajero que cobra. Con este
/// preferencial en sí la venta se cierra con el vendedor del documento; sin él
/// se queda el del responsable de la caja.
///
/// Si el vendedor del documento ya no está en la lista de esta operación/caja,
/// igual se conserva y se avisa, porque la comisión le pertenece a quien levantó
/// el documento.
///
/// Función pura, como los preferenciales de precio: lo que se sabe del vendedor
/// llega por parámetro.
/// </summary>
public static class VendedorDocumentoOrigen
{
    /// <summary>
    /// Sufijo que se pinta en la etiqueta de un vendedor que no figura en la
    /// lista de la tienda (dado de baja, o de otra sucursal).
    /// </summary>
    public const string MarcaFueraDeLista = " (fuera de esta tienda)";

    /// <summary>
    /// Lectura del preferencial tal como lo trae la respuesta: si falta o llega con
    /// un valor que no es claramente falso, se conserva.
    /// </summary>
    public static bool LeerConservar(string? valor)
    {
        var s = (valor ?? string.Empty).Trim().ToUpperInvariant();
        // Only FALSE, 0 or NO (any case, surrounding spaces ignored) turn the preference off;
        // null, empty text or something like "N" or "falso" keep the document's seller.
        return s is not ("FALSE" or "0" or "NO");
    }

    /// <summary>
    /// Decide con qué vendedor se cobra el documento que se levanta en caja.
    /// </summary>
    /// <param name="conservar">El preferencial vendedor_documento_origen.</param>
    /// <param name="idVendedorDocumento">
    /// El idVendedor del documento.
    /// </param>
    /// <param name="idVendedorCaja">El vendedor del cajero (cvnd de sesión).</param>
    /// <param name="enListaDeLaTienda">
    /// Si el vendedor consta en la lista de esta operación/caja. Se conserva
    /// igual; sirve para avisar.
    /// </param>
    /// <param name="documento">Nombre del tipo de documento, para el motivo.</param>
    public static Decision Decidir(
        bool conservar,
        int idVendedorDocumento,
        int idVendedorCaja,
        bool enListaDeLaTienda,
        string? documento)
    {
        // The type name goes inside the message, so blank input becomes "documento" instead of
        // leaving a gap in the text.
        var tipo = string.IsNullOrWhiteSpace(documento) ? "documento" : documento.Trim();
        // A zero or negative cashier seller becomes 0, so the result never carries a negative id
        // and 0 means the sale has no cvnd.
        var idCaja = idVendedorCaja > 0 ? idVendedorCaja : 0;

        // This check comes before the preference, so a document without a seller always falls back
        // to the cashier, even when conservar is true.
        if (idVendedorDocumento <= 0)
            return new Decision(idCaja, Origen.Caja, false, false,
                $"La {tipo} no trae vendedor: se queda el de la caja.");

        if (!conservar)
            return new Decision(idCaja, Origen.Caja, false, false,
                $"Configurado así: el vendedor es el del cajero que cobra, no el de la {tipo}.");

        // A seller missing from the list is still kept and locked; only FueraDeLista is raised so
        // the label can show the warning.
        if (!enListaDeLaTienda)
            return new Decision(idVendedorDocumento, Origen.Documento, true, true,
                $"Se conserva el vendedor de la {tipo} aunque ya no esté en la " +
                "lista de esta tienda (dado de baja o de otra sucursal): la " +
                "comisión es de quien la levantó.");

        return new Decision(idVendedorDocumento, Origen.Documento, true, false,
            $"Se conserva el vendedor de la {tipo}: la comisión es de quien la levantó.");
    }

    /// <summary>
    /// ¿Pide autorización que un vendedor cambie a otro? Solo cuando está
    /// bloqueado y el vendedor nuevo es distinto del de origen: al mismo valor no
    /// se le pide nada.
    /// </summary>
    public static bool CambioPideAutorizacion(bool bloqueado, int idOrigen, int idNuevo) =>
        bloqueado && idNuevo != idOrigen;

    /// <summary>
    /// Cómo se muestra un vendedor: la clave (cvnd) al frente y el nombre detrás,
    /// "cvnd - Nombre". Sin nombre se usa "Vendedor cvnd".
    /// </summary>
    /// <param name="fueraDeLista">
    /// Si el vendedor ya no está en la lista de esta tienda: se añade
    /// <see cref="MarcaFueraDeLista"/>.
    /// </param>
    public static string Etiqueta(int idVendedor, string? nombre, bool fueraDeLista)
    {
        var n = string.IsNullOrWhiteSpace(nombre)
            ? "Vendedor " + idVendedor.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : nombre.Trim();
        // Invariant culture keeps the cvnd digits free of culture formatting, so IdDeEtiqueta can
        // read them back.
        return idVendedor.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - " +
               n + (fueraDeLista ? MarcaFueraDeLista : string.Empty);
    }

    /// <summary>
    /// El cvnd que precede al primer separador " - " de una etiqueta, o 0 si no
    /// lo hay. Se parte en el primero para que un nombre con guiones no mueva el
    /// cvnd.
    /// </summary>
    public static int IdDeEtiqueta(string? etiqueta)
    {
        var s = etiqueta ?? string.Empty;
        // Ordinal search matches the exact separator that Etiqueta writes.
        var sep = s.IndexOf(" - ", StringComparison.Ordinal);
        // Only the text before the first " - " is parsed, so "12 - Ana - Pérez" gives 12; a label
        // whose leading number is zero, negative or not a number also gives 0, the same as a label
        // with no separator.
        return int.TryParse((sep >= 0 ? s[..sep] : s).Trim(),
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0
            ? id
            : 0;
    }

    /// <summary>
    /// El vendedor con el que se termina la venta: si hubo documento, el de caja
    /// antes del documento (0 si no lo había); si no, el actual.
    /// </summary>
    /// <param name="huboDocumento">Si cprf y ctad viajaron en la venta.</param>
    /// <param name="idAntesDelDocumento">El vendedor de caja antes de decidir.</param>
    /// <param name="idActual">El vendedor de la venta al decidir.</param>
    public static int VendedorAlTerminar(bool huboDocumento, int idAntesDelDocumento, int idActual)
    {
        // When a document was raised, the sale ends with the cashier's earlier seller, never the
        // document's, so the next sale does not inherit it; a zero or negative earlier id gives 0.
        if (huboDocumento) return idAntesDelDocumento > 0 ? idAntesDelDocumento : 0;
        return idActual;
    }

    /// <summary>
    /// El resultado de la decisión: vendedor, origen, si queda bloqueado, si está
    /// fuera de la lista de la tienda y el motivo para mostrar.
    /// </summary>
    /// <param name="IdVendedor">
    /// 0 cuando ninguno de los dos consta: la venta se queda sin cvnd.
    /// </param>
    public sealed record Decision(
        int IdVendedor,
        Origen Origen,
        bool Bloqueado,
        bool FueraDeLista,
        string Motivo);

    public enum Origen
    {
        Caja,
        Documento,
    }
}

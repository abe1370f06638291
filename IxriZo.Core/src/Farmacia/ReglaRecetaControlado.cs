namespace IxriZo.Core.Farmacia;

/// <summary>
/// Reglas de las fórmulas médicas con medicamento CONTROLADO.
///
/// La ley amarra cada tipo de fórmula a lo que puede contener y a cuántas veces
/// se puede surtir, y la autoridad revisa la receta. Estas reglas son puras:
/// pueden ser bloqueo (volumen excedido) o sólo advertencia (un surtido de más,
/// el farmacéutico decide).
/// </summary>
public static class ReglaRecetaControlado
{
    /// <summary>Tope de unidades por renglón. Manda el del artículo y, si no tiene, el de su clasificación.</summary>
    public static int? TopeUnidades(int? delArticulo, int? deLaClasificacion)
    {
        // Zero or negative limits count as unset, so a 0 on the item falls back to its
        // classification.
        if (delArticulo.HasValue && delArticulo.Value > 0) return delArticulo;
        if (deLaClasificacion.HasValue && deLaClasificacion.Value > 0) return deLaClasificacion;
        return null;
    }

    /// <summary>Mensaje si la cantidad de un renglón controlado excede su tope; null si cabe.</summary>
    public static string? RevisarUnidades(decimal cantidad, int? tope, string? articulo = null)
    {
        // No positive limit means no check; the quantity is never compared.
        if (!tope.HasValue || tope.Value <= 0) return null;
        // The limit itself is allowed: 5 units against a limit of 5 passes, 5.5 does not.
        if (cantidad <= tope.Value) return null;

        var quien = string.IsNullOrWhiteSpace(articulo)
            ? "este medicamento controlado"
            : "«" + articulo.Trim() + "»";

        return $"La cantidad de {quien} ({Cifra(cantidad)}) excede el máximo de {tope.Value} " +
               (tope.Value == 1 ? "unidad" : "unidades") + " por receta.";
    }

    /// <summary>
    /// Revisa cuántas veces se surte la receta. Regresa null si no lleva
    /// controlado o si los surtidos capturados no exceden lo permitido
    /// (al menos uno).
    ///
    /// Es una advertencia, no un impedimento: la decisión la toma el farmacéutico.
    /// </summary>
    public static string? RevisarSurtidos(int surtidosCapturados, int surtidosDelTipo, bool llevaControlado)
    {
        // Sin controlado no hay tope de surtidos.
        if (!llevaControlado) return null;

        // A type with zero or negative fills still allows one, so surtidosDelTipo = 0 with 2
        // captured warns "a lo más 1 vez".
        var permitido = Math.Max(1, surtidosDelTipo);
        if (surtidosCapturados <= permitido) return null;

        return $"Con este tipo de receta, una receta con medicamento controlado se surte a " +
               $"lo más {permitido} {(permitido == 1 ? "vez" : "veces")}, y se capturaron {surtidosCapturados}.";
    }

    /// <summary>
    /// ¿El tipo de formato elegido es el que el medicamento pide?
    ///
    /// Se mide por el id del tipo requerido; si no lo hay, se compara la clave
    /// como texto, sin distinguir mayúsculas.
    /// </summary>
    public static bool TipoCorrecto(int? idTipoRequerido, string? claveRequerida, int idTipoElegido, string? claveElegida)
    {
        // A positive required id decides alone; the keys are then ignored even if they match.
        if (idTipoRequerido is > 0)
            return idTipoElegido == idTipoRequerido.Value;

        // With no usable id and no required key, any chosen type is accepted.
        if (string.IsNullOrWhiteSpace(claveRequerida)) return true;
        // A null chosen key compares as empty, so it fails against any non-blank required key.
        return string.Equals(claveRequerida.Trim(), (claveElegida ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El mensaje cuando se eligió el tipo que no es.</summary>
    public static string MotivoTipo(string? nombreRequerido)
    {
        var quien = string.IsNullOrWhiteSpace(nombreRequerido)
            ? "el que indica su clasificación"
            : "«" + nombreRequerido.Trim() + "»";

        return "Este medicamento controlado requiere receta de tipo " + quien + ". " +
               "Seleccione ese tipo de receta.";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as "." whatever the server locale; "0.####" drops
    /// trailing zeros and rounds past four decimals, so 2.50m prints "2.5" and 3m prints "3".
    /// </summary>
    private static string Cifra(decimal v) => v.ToString("0.####",
        System.Globalization.CultureInfo.InvariantCulture);
}

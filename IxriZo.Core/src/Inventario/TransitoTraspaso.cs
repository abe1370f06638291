namespace IxriZo.Core.Inventario;

/// <summary>
/// El tránsito de un traspaso: lo que salió del origen menos lo recibido, la merma y lo devuelto;
/// cuándo se puede recibir o cancelar, cómo se reparte lo capturado al recibir y el estatus que
/// queda (Enviada mientras algo siga en camino, Recibida al terminar).
/// </summary>
public static class TransitoTraspaso
{
    public const string Enviada = "Enviada";
    public const string Recibida = "Recibida";

    /// <summary>Lo que sigue en camino; nunca negativo.</summary>
    public static decimal EnTransito(decimal enviado, decimal recibido, decimal merma, decimal devuelto) =>
        Math.Max(0m, enviado - recibido - merma - devuelto);

    /// <summary>
    /// La misma cuenta en SQL sobre <c>DetalleTransferencias</c> con el alias dado (vacío: sin
    /// alias); sin la columna CantidadDevuelta, ésta no entra.
    /// </summary>
    public static string EnTransitoSqlPositivo(string alias, bool conDevuelta)
    {
        var p = string.IsNullOrEmpty(alias) ? string.Empty : alias + ".";
        var x = $"ISNULL({p}Cantidad,0) - ISNULL({p}CantidadRecibida,0) - ISNULL({p}CantidadMerma,0)"
                + (conDevuelta ? $" - ISNULL({p}CantidadDevuelta,0)" : string.Empty);
        return $"CASE WHEN {x} > 0 THEN {x} ELSE 0 END";
    }

    private static bool EsEnviada(string? estatus) =>
        string.Equals((estatus ?? string.Empty).Trim(), Enviada, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sólo un traspaso Enviada con algo en camino se recibe.</summary>
    public static PlanAccionTraspaso PuedeRecibir(string? estatus, decimal enTransito)
    {
        if (!EsEnviada(estatus))
            return new PlanAccionTraspaso(AccionTraspaso.No, $"El traspaso está {Estatus(estatus)}: sólo se recibe uno enviado.");
        return enTransito <= 0m
            ? new PlanAccionTraspaso(AccionTraspaso.No, "El traspaso ya no tiene nada en camino.")
            : new PlanAccionTraspaso(AccionTraspaso.Recibir, $"Siguen en camino {enTransito:N4} unidades.");
    }

    /// <summary>Sólo un traspaso Enviada con algo en camino se cancela; el motivo dice cuánto regresa.</summary>
    public static PlanAccionTraspaso PuedeCancelar(string? estatus, decimal enCamino)
    {
        if (!EsEnviada(estatus))
            return new PlanAccionTraspaso(AccionTraspaso.No, $"El traspaso está {Estatus(estatus)}: sólo se cancela uno enviado.");
        return enCamino <= 0m
            ? new PlanAccionTraspaso(AccionTraspaso.No, "El traspaso ya no tiene nada en camino: no hay qué cancelar.")
            : new PlanAccionTraspaso(AccionTraspaso.Cancelar, $"Siguen en camino {enCamino:N4} unidades de este traspaso.");
    }

    private static string Estatus(string? estatus) =>
        string.IsNullOrWhiteSpace(estatus) ? "sin estatus" : "«" + estatus!.Trim() + "»";

    /// <summary>
    /// Reparte lo capturado de un renglón sobre lo que sigue pendiente: primero lo recibido (lo que
    /// se vio), luego la merma y luego lo devuelto al origen; lo que no cabe se recorta y lo que no
    /// se capturó sigue en tránsito. Sin marcar (null) no entra nada al destino.
    /// </summary>
    public static PlanRenglonRecepcion Recibir(RenglonRecepcion r)
    {
        var pendiente = Math.Max(0m, r.Enviado - r.RecibidoAntes);
        var pedido = Math.Max(0m, r.RecibeAhora ?? 0m);
        var alDestino = Math.Min(pedido, pendiente);
        var merma = Math.Min(Math.Max(0m, r.MermaDeclarada), pendiente - alDestino);
        var alOrigen = Math.Min(Math.Max(0m, r.DevueltoAlOrigen), pendiente - alDestino - merma);
        var recortado = alDestino < pedido || merma < Math.Max(0m, r.MermaDeclarada)
                        || alOrigen < Math.Max(0m, r.DevueltoAlOrigen);
        return new PlanRenglonRecepcion(alDestino, merma, pendiente - alDestino - merma - alOrigen, recortado,
            recortado ? $"Lo capturado pasa de lo que venía en camino ({pendiente:N4}): se tomó hasta eso." : string.Empty,
            alOrigen);
    }

    /// <summary>
    /// Un renglón cuya mercancía ya entró al destino por talla sólo se marca recibido: no admite
    /// merma ni devolución, porque ya está en el destino.
    /// </summary>
    public static PlanRenglonYaEnDestino RecibirRenglonYaEnDestino(string clave, decimal enTransito,
        decimal? recibeAhora, decimal mermaAhora, decimal devueltoAhora)
    {
        if (mermaAhora > 0m || devueltoAhora > 0m)
            return new PlanRenglonYaEnDestino(0m, true,
                $"El artículo {clave} ya entró al almacén destino por talla: no se puede declarar perdido ni regresarlo al origen.");
        return new PlanRenglonYaEnDestino(Math.Min(Math.Max(0m, recibeAhora ?? 0m), Math.Max(0m, enTransito)), false, string.Empty);
    }

    /// <summary>Un renglón que ya entró al destino impide cancelar el traspaso.</summary>
    public static PlanAccionTraspaso CancelarConRenglonYaEnDestino(string clave) =>
        new(AccionTraspaso.No,
            $"El artículo {clave} ya entró al almacén destino por talla: el traspaso no se puede cancelar, recíbalo.");

    /// <summary>Enviada mientras algo siga en camino; Recibida cuando ya no.</summary>
    public static string EstatusTrasRecibir(decimal restante) => restante > 0m ? Enviada : Recibida;

    /// <summary>La nota de la entrada al origen de lo devuelto.</summary>
    public static string NotaRegresoAlOrigen(string folio) => $"Regreso al origen del traspaso {folio}";

    /// <summary>La nota de la entrada al destino: el folio del traspaso y, si la traía, la nota de la salida.</summary>
    public static string NotaRecepcion(string folio, string? notaSalida)
    {
        var n = (notaSalida ?? string.Empty).Trim();
        return $"Recepción del traspaso {folio}" + (n.Length > 0 ? " — " + n : string.Empty);
    }

    /// <summary>La nota de la entrada al origen al cancelar.</summary>
    public static string NotaCancelacion(string folio) => $"Cancelación del traspaso {folio}";
}

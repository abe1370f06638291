using IxriZo.Core.Compras;

namespace IxriZo.Core.Gastos;

/// <summary>
/// Pure decision helpers: nothing here writes a link. Callers run Revisar before applying and
/// MotivoRepetido against the pending list.
/// </summary>
public static class RelacionCfdiGasto
{
    private static readonly System.Globalization.CultureInfo Mx
        = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    public sealed record Gasto(
        int IdGasto, string Folio, DateTime Fecha,
        int? IdProveedor, string? RfcProveedor, decimal Importe, decimal Retenciones)
    {
        /// <summary>
        /// Amount the invoice is expected to carry: what was paid plus what was withheld is
        /// Importe, so 1160 with 116 withheld expects 1044.
        /// </summary>
        public decimal ImporteFactura => Importe - Retenciones;
    };

    public sealed record Comprobante(
        string Uuid, string? RfcEmisor, string? NombreEmisor, DateTime? Fecha,
        decimal? Total, string? Efecto, bool Vigente, bool TraeXml);

    public sealed record Revision(bool Procede, string Motivo, string Aviso);

    /// <summary>
    /// A partir de aquí la diferencia entre la fecha de la factura y la del gasto se
    /// avisa: no se rechaza (puede ser una factura recibida con retraso) pero se
    /// enseña antes de pegar, para que el que da lo válido vea lo que hace.
    /// </summary>
    public const int DiasSinAviso = 31;

    /// <summary>
    /// Qué pasaría relacionando <paramref name="c"/> a <paramref name="g"/>, sin
    /// poner nada. Se niega si el comprobante está cancelado, no es de ingreso, lo
    /// emitió otro RFC o no hay de dónde tomar al proveedor; el monto que no cuadra,
    /// la fecha lejana y el proveedor faltante solo se avisan.
    /// </summary>
    public static Revision Revisar(Gasto g, Comprobante c)
    {
        // Refusals are checked in a fixed order and the first one wins, so a cancelled credit note
        // reports cancellation, not its type.
        if (!c.Vigente)
            return new Revision(false,
                $"El SAT reporta CANCELADO el comprobante {c.Uuid}: no se le asigna a ningún gasto.", "");

        // Null or blank Efecto trims to empty and is refused like any non-income type.
        if (!string.Equals((c.Efecto ?? "").Trim(), "I", StringComparison.OrdinalIgnoreCase))
            return new Revision(false,
                $"El comprobante {c.Uuid} no es una factura de ingreso ({TextoEfecto(c.Efecto)})" +
                ": no es la factura de un gasto.", "");

        var diferenciaRfc = UuidCfdi.MotivoRfcDistinto(
            UuidCfdi.DocumentoUuid.Gasto, c.RfcEmisor, g.RfcProveedor);
        // The shared RFC message speaks of the XML; it is reworded because here the comprobante
        // may be metadata only.
        if (diferenciaRfc is not null)
            return new Revision(false,
                diferenciaRfc.Replace("El XML lo emitió", "El comprobante lo emitió", StringComparison.Ordinal), "");

        // Sin proveedor en el gasto y sin el XML no hay de dónde tomar uno.
        if (!g.IdProveedor.HasValue && !c.TraeXml)
            return new Revision(false,
                $"El gasto {g.Folio} no tiene proveedor y del comprobante {c.Uuid} solo se descargaron los metadatos: sin el XML no " +
                "hay de dónde tomar al proveedor. Descargue los XML (no los metadatos) del periodo o capture el proveedor en el gasto.", "");

        // Warnings never block: Procede stays true and they are joined with spaces into Aviso.
        var avisos = new List<string>();

        // A gap of exactly 0.01 passes silently; 0.02 warns. A missing total warns separately.
        if (c.Total is { } total && Math.Abs(total - g.ImporteFactura) > ToleranciaImporte)
            avisos.Add($"El comprobante es por {total.ToString("C2", Mx)} y al proveedor se le pagaron " +
                $"{g.ImporteFactura.ToString("C2", Mx)}" +
                (g.Retenciones > 0 ? $" ({g.Importe.ToString("C2", Mx)} menos {g.Retenciones.ToString("C2", Mx)} de retenciones)" : "") + ".");
        else if (c.Total is null)
            avisos.Add("El SAT no reportó el importe del comprobante: compárelo con la factura.");

        // Calendar days ignoring time of day: 31 days apart is quiet, 32 warns.
        if (Dias(g, c) is { } dias && dias > DiasSinAviso)
            avisos.Add($"La factura es del {c.Fecha:dd/MM/yyyy} y el gasto del {g.Fecha:dd/MM/yyyy}: {dias} días de diferencia.");

        // Reached only with TraeXml true, since the supplier-less metadata case was refused above.
        if (g.IdProveedor is null)
            avisos.Add("El gasto no tiene proveedor: tomará el del RFC " + c.RfcEmisor + " del XML.");

        return new Revision(true, "", string.Join(" ", avisos));
    }

    /// <summary>Días de diferencia entre las fechas, sin signo; <c>null</c> si la
    /// factura no trae fecha.</summary>
    public static int? Dias(Gasto g, Comprobante c)
        => c.Fecha is { } f ? (int)Math.Abs((f.Date - g.Fecha.Date).TotalDays) : null;

    /// <summary>Cuánto le falta al monto de la factura para cuadrar con lo pagado;
    /// <c>null</c> si el SAT no trae el total. Solo informa: ver
    /// <see cref="ToleranciaImporte"/>.</summary>
    public static decimal? Diferencia(Gasto g, Comprobante c)
        => c.Total is { } total ? total - g.ImporteFactura : null;

    /// <summary>
    /// Ordena los candidatos para que se note a la primera cuál encaja: primero los
    /// que SÍ procederían, y entre esos los de monto y fecha más parecidos; los otros al
    /// fondo, para poder mirarlos por si el monto se capturó equivocado.
    /// </summary>
    public static IReadOnlyList<Comprobante> Ordenar(Gasto g, IEnumerable<Comprobante> candidatos)
        => candidatos
            .OrderBy(c => Revisar(g, c).Procede ? 0 : 1)
            .ThenBy(c => Diferencia(g, c) is { } d ? Math.Abs(d) : decimal.MaxValue)
            .ThenBy(c => Dias(g, c) ?? int.MaxValue)
            .ThenBy(c => c.Uuid, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Si el gasto o la factura ya están en la lista de relaciones por aplicar,
    /// explica por qué no se les puede agregar otra: el gasto lleva UNA factura y cada factura va
    /// en UN documento. <c>null</c> si todavía cabe. Idempotente a propósito: quien pulsa Cargar
    /// dos veces no debe poder amontonar el mismo par.
    /// </summary>
    public static string? MotivoRepetido(IEnumerable<(int IdGasto, string? Uuid)> yaRelacionados,
                                         int idGasto, string uuid)
    {
        // If normalizing yields null, the raw text is compared instead, so equal UUIDs written
        // differently may slip through.
        var dueUuid = UuidCfdi.Normalizar(uuid) ?? uuid;
        // The first pending pair that matches decides the message; a gasto clash is reported
        // before a UUID clash on the same entry.
        foreach (var (yaGasto, yaUuid) in yaRelacionados)
        {
            // Checked against every pending entry, so the exact same pair is rejected too, which
            // makes pressing Cargar twice harmless.
            if (yaGasto == idGasto)
                return "Ese gasto ya está en las relaciones por aplicar: un gasto lleva una sola factura. Quite la otra relación si se equivocó.";
            if (string.Equals(UuidCfdi.Normalizar(yaUuid) ?? yaUuid, dueUuid, StringComparison.Ordinal))
                return "El comprobante " + dueUuid + " ya está relacionado con otro gasto en la lista: una factura va en un solo documento.";
        }
        return null;
    }

    /// <summary>
    /// Describe con palabras el tipo de un comprobante que no es de ingreso.
    /// </summary>
    private static string TextoEfecto(string? efecto) => (efecto ?? "").Trim().ToUpperInvariant() switch
    {
        "E" => "es una nota de crédito",
        "P" => "es un complemento de pago",
        "N" => "es un recibo de nómina",
        "T" => "es un traslado",
        ""  => "el SAT no reportó su tipo",
        var e => "su tipo es «" + e + "»",
    };

    /// <summary>Diferencias de hasta 0.01 se consideran redondeo, no error.</summary>
    public const decimal ToleranciaImporte = 0.01m;
}

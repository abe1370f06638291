namespace IxriZo.Fiscal;

/// <summary>
/// Qué tan grave es un pendiente de la firma de una cuenta.
///
/// Ok es el renglón en verde que confirma que un dato quedó bien.
/// </summary>
public enum NivelCsd
{
    /// <summary>Revisado y correcto: renglón de confirmación.</summary>
    Ok,

    /// <summary>Dato raro pero no sustancial. No bloquea.</summary>
    Advertencia,

    /// <summary>La cuenta no puede firmar sin esto: el .cer y el .key no casan, o no están a nombre del RFC.</summary>
    Error,
}

/// <summary>
/// Lo que se le muestra a la dueña de la cuenta para que sepa, ANTES de firmar algo, si la
/// firma que le entregó el SAT es la que este sistema sabe manejar.
///
/// No bloquea nada: aunque haya un error grave, el informe se arma igual y se le muestra
/// completo.
/// </summary>
public sealed class InformeCsd
{
    /// <summary>
    /// Findings keep their insertion order, and Texto prints them in that same order.
    /// </summary>
    private readonly List<HallazgoCsd> _hallazgos = [];

    public IReadOnlyList<HallazgoCsd> Hallazgos => _hallazgos;

    /// <summary>
    /// El nivel del hallazgo más grave de la lista, para pintar la casilla en la bandeja sin
    /// volver a recorrer los detalles. <c>Ok</c> si no hay ninguno.
    ///
    /// Los de <c>Ok</c> son renglones de confirmación ("el RFC coincide"), no faltantes, así
    /// que nunca suben el nivel.
    /// </summary>
    public NivelCsd Nivel => _hallazgos.Count == 0 ? NivelCsd.Ok : _hallazgos.Max(h => h.Nivel);

    /// <summary>
    /// ¿Se puede arrancar a timbrar con esta firma? Sí, cuando hubo revisión (al menos un
    /// hallazgo) y ninguno es <c>Error</c>.
    /// </summary>
    public bool SePuedeTimbrar => _hallazgos.Count > 0 && Nivel != NivelCsd.Error;

    /// <summary>
    /// These fields are filled only from inside this assembly and stay null when the certificate
    /// could not be read.
    /// </summary>
    public string? NumeroCertificado { get; internal set; }
    public DateTime? VigenteDesde { get; internal set; }
    public DateTime? VigenteHasta { get; internal set; }
    public string? RfcDelCertificado { get; internal set; }
    public string? RazonSocialDelCertificado { get; internal set; }

    /// <summary>
    /// Nivel takes the Max of the enum, so the declaration order Ok &lt; Advertencia &lt; Error
    /// decides severity. Reordering NivelCsd changes which finding wins.
    /// </summary>
    internal void Agregar(NivelCsd nivel, string que, string detalle) =>
        _hallazgos.Add(new HallazgoCsd(nivel, que, detalle));

    /// <summary>Para la consola del servidor y los renglones de la bandeja de avisos.</summary>
    public string Texto()
    {
        IEnumerable<string> lineas = _hallazgos.Select(h =>
        {
            // Any level other than Ok or Advertencia prints as ERROR. The markers are padded to
            // the same width so the text columns line up.
            var marca = h.Nivel switch
            {
                NivelCsd.Ok => "OK    ",
                NivelCsd.Advertencia => "AVISO ",
                _ => "ERROR ",
            };

            // A blank or whitespace-only detail leaves out the dash, so the line ends after the
            // title.
            return marca + h.Que + (string.IsNullOrWhiteSpace(h.Detalle) ? "" : " — " + h.Detalle);
        });

        // With no findings the result is an empty string, not a line saying "OK".
        return string.Join(Environment.NewLine, lineas);
    }
}

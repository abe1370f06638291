namespace IxriZo.Core.Cobranza;

/// <summary>
/// Reasigna el sello con el que cada movimiento marcado por un complemento de pago apunta a ese
/// complemento, cuando su motivo cita el folio y el importe lo corrobora.
/// </summary>
public static class ReselladoComplementoPlan
{
    public const string SelloDetalle = "ComplementoPago";
    public const string SelloEncabezado = "ComplementoPagoHdr";

    public sealed class MovimientoSellado
    {
        public MovimientoSellado(int idMovimiento, int idDocumento, string sello, decimal importe, string motivo)
        {
            IdMovimiento = idMovimiento;
            IdDocumento = idDocumento;
            Sello = sello ?? string.Empty;
            Importe = importe;
            Motivo = motivo ?? string.Empty;
        }

        public int IdMovimiento { get; }

        public int IdDocumento { get; }

        public string Sello { get; }

        public decimal Importe { get; }

        public string Motivo { get; }
    }

    public sealed class Complemento
    {
        public Complemento(int idPagoCfdi, string folio, decimal monto, IReadOnlyList<int> idsDePago)
        {
            IdPagoCfdi = idPagoCfdi;
            Folio = folio ?? string.Empty;
            Monto = monto;
            IdsDePago = idsDePago ?? Array.Empty<int>();
        }

        public int IdPagoCfdi { get; }

        public string Folio { get; }

        public decimal Monto { get; }

        /// <summary>Los idpago de complementopagodoctos: un complemento puede cubrir varios pagos.</summary>
        public IReadOnlyList<int> IdsDePago { get; }

        public bool TieneDetalle => IdsDePago.Count > 0;
    }

    public sealed class Correccion
    {
        public Correccion(MovimientoSellado movimiento, int idDocumentoNuevo, string selloNuevo, int idPagoCfdi, string folio)
        {
            Movimiento = movimiento;
            IdDocumentoNuevo = idDocumentoNuevo;
            SelloNuevo = selloNuevo;
            IdPagoCfdi = idPagoCfdi;
            Folio = folio;
        }

        public MovimientoSellado Movimiento { get; }

        public int IdDocumentoNuevo { get; }

        public string SelloNuevo { get; }

        public int IdPagoCfdi { get; }

        public string Folio { get; }
    }

    public sealed class Omitido
    {
        public Omitido(MovimientoSellado movimiento, Motivo motivo)
        {
            Movimiento = movimiento;
            MotivoOmision = motivo;
        }

        public MovimientoSellado Movimiento { get; }

        public Motivo MotivoOmision { get; }
    }

    public enum Motivo
    {
        YaCorrecto,
        SinFolioEnMotivo,
        FolioDesconocido,
        /// <summary>
        /// El monto del movimiento no corroboró el pago del complemento que cita. No se reasigna
        /// por un texto: aplicaría el monto de un pago a otro.
        /// </summary>
        ImporteNoCorrobora,
    }

    public sealed class Plan
    {
        public Plan(IReadOnlyList<Correccion> correcciones, IReadOnlyList<Omitido> omitidos)
        {
            Correcciones = correcciones;
            Omitidos = omitidos;
        }

        public IReadOnlyList<Correccion> Correcciones { get; }

        public IReadOnlyList<Omitido> Omitidos { get; }
    }

    /// <summary>
    /// Cruza cada movimiento marcado por un complemento contra el complemento que cita en su motivo.
    /// </summary>
    public static Plan Planear(
        IReadOnlyList<MovimientoSellado> movimientos,
        IReadOnlyList<Complemento> complementos)
    {
        var correcciones = new List<Correccion>();
        var omitidos = new List<Omitido>();
        // Un folio duplicado no es único: mejor no aplicar.
        var porFolio = new Dictionary<string, Complemento?>(StringComparer.OrdinalIgnoreCase);
        var porPago = new Dictionary<int, Complemento>();
        foreach (var c in complementos ?? Array.Empty<Complemento>())
        {
            if (c == null)
                continue;
            string f = NormalizarFolio(c.Folio);
            // A complement whose folio is blank after normalizing cannot be cited, so it is not
            // indexed by folio.
            if (f.Length > 0)
                porFolio[f] = porFolio.ContainsKey(f) ? null : c;
            // If two complements list the same payment id, the last one wins.
            foreach (int idPago in c.IdsDePago)
                porPago[idPago] = c;
        }

        foreach (var m in movimientos ?? Array.Empty<MovimientoSellado>())
        {
            if (m == null)
                continue;
            string folio = FolioDelMotivo(m.Motivo);
            if (folio.Length == 0)
            {
                omitidos.Add(new Omitido(m, Motivo.SinFolioEnMotivo));
                continue;
            }
            // Lookup ignores case, hyphens and spaces because both sides go through
            // NormalizarFolio.
            if (!porFolio.TryGetValue(folio, out Complemento? c) || c == null)
            {
                omitidos.Add(new Omitido(m, Motivo.FolioDesconocido));
                continue;
            }

            bool conDetalle = c.TieneDetalle;
            string esperado = conDetalle ? SelloDetalle : SelloEncabezado;
            // -1 marks a complement spread over several payments, where no single document id is
            // implied.
            int idPago = conDetalle ? (c.IdsDePago.Count == 1 ? c.IdsDePago[0] : -1) : c.IdPagoCfdi;

            // El docto debe corresponder al complemento que cita el motivo, no a cualquier complemento.
            bool apuntaAlCorrecto = string.Equals(m.Sello, esperado, StringComparison.OrdinalIgnoreCase)
                && (idPago >= 0
                    ? m.IdDocumento == idPago
                    : porPago.TryGetValue(m.IdDocumento, out Complemento? su) && su?.IdPagoCfdi == c.IdPagoCfdi);
            if (apuntaAlCorrecto)
            {
                omitidos.Add(new Omitido(m, Motivo.YaCorrecto));
                continue;
            }
            // Un complemento de varios pagos: no hay a cuál de ellos atribuirlo.
            if (idPago < 0)
            {
                omitidos.Add(new Omitido(m, Motivo.ImporteNoCorrobora));
                continue;
            }
            // Si el importe no cuadra, no se reasigna por un texto.
            if (Math.Abs(m.Importe - c.Monto) > 0.01m)
            {
                omitidos.Add(new Omitido(m, Motivo.ImporteNoCorrobora));
                continue;
            }

            // The movement is relabelled to the expected seal and to the single payment id, or to
            // IdPagoCfdi for header-only complements.
            correcciones.Add(new Correccion(m, idPago, esperado, c.IdPagoCfdi, c.Folio));
        }

        return new Plan(correcciones, omitidos);
    }

    /// <summary>
    /// El folio del complemento que cita el motivo, sin espacios ni guiones.
    /// </summary>
    public static string FolioDelMotivo(string? motivo)
    {
        string m = (motivo ?? string.Empty).Trim();
        const string ancla = "Complemento de pago ";
        // Only motives starting with this exact phrase, in any letter case, are parsed.
        if (!m.StartsWith(ancla, StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        string siguiente = m.Substring(ancla.Length).TrimStart();
        // El folio termina en el primer carácter que no sea letra, dígito ni guion.
        int topeFolio = siguiente.Length;
        for (int i = 0; i < siguiente.Length; i++)
        {
            char c = siguiente[i];
            // Letters, digits and hyphens form the folio, so a trailing period or comma ends it.
            if (!(char.IsLetterOrDigit(c) || c == '-'))
            {
                topeFolio = i;
                break;
            }
        }
        string despuesDeAncla = siguiente.Substring(0, topeFolio).Trim();
        if (despuesDeAncla.Length == 0)
            return string.Empty;
        // Un número pelado no es folio de recepción de pago.
        bool soloDígitos = true;
        foreach (char c in despuesDeAncla)
            if (!char.IsDigit(c))
            {
                soloDígitos = false;
                break;
            }
        // An all-digit token is rejected so a plain number after the phrase is not mistaken for a
        // folio.
        if (soloDígitos)
            return string.Empty;
        return NormalizarFolio(despuesDeAncla);
    }

    public static string NormalizarFolio(string? folio)
    {
        // Both index keys and cited folios go through this, so "A-12" and "A 12" compare equal.
        return (folio ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
    }

    public static string DescribirMotivo(Motivo motivo)
    {
        return motivo switch
        {
            Motivo.YaCorrecto => "ya apunta al complemento correcto",
            Motivo.SinFolioEnMotivo => "su motivo no cita el folio de ningún complemento",
            Motivo.FolioDesconocido => "el folio que cita su motivo no existe en esta base",
            Motivo.ImporteNoCorrobora => "el importe no coincide con el del complemento que cita, así que no se reasigna por un texto",
            _ => "no se pudo decidir",
        };
    }
}

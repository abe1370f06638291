namespace IxriZo.Core.Lanvevik;

using System;
using System.Linq;

/// <summary>
/// Lo que se puede gastar de un Lanvevik: el monto disponible, el total reportado
/// por la plataforma y lo que no esta disponible hoy, con su explicacion.
/// </summary>
public sealed record LanvevikDisponible(decimal Monto, decimal TotalReportado, decimal NoDisponible, string Nota)
{
    /// <summary>Hay una parte del total que no se puede gastar hoy.</summary>
    public bool HayDiferencia => NoDisponible > 0m;
}

/// <summary>Si la tarjeta alcanza para el importe y, si no, cuanto falta y por que.</summary>
public sealed record LanvevikSuficiencia(bool Alcanza, decimal Disponible, decimal Solicitado, decimal Faltante, string Motivo)
{
    /// <summary>Resultado negativo: el faltante se calcula a partir de lo disponible.</summary>
    public static LanvevikSuficiencia No(decimal disponible, decimal solicitado, string motivo) =>
        new LanvevikSuficiencia(false, disponible, solicitado, Math.Max(0m, LanvevikSaldoCalculo.Redondear(solicitado - disponible)), motivo);
}

/// <summary>Reparto de un cobro entre el saldo del Lanvevik y el resto en otro cobro.</summary>
public sealed record LanvevikReparto(bool PuedeCobrar, decimal ConSaldo, decimal Resto, decimal Disponible, string Motivo)
{
    /// <summary>Se cobra una parte con el saldo y queda un resto por cobrar.</summary>
    public bool EsParcial => PuedeCobrar && Resto > 0m;
}

/// <summary>
/// Disponible, saldo de un Lanvevik y la logica de compra/cobro.
///
/// El saldo se toma por cada plantilla (nombre) con su propio saldo y su
/// vigencia propia; las fuera de vigencia no cuentan.
/// </summary>
public static class LanvevikSaldoCalculo
{
    /// <summary>Estatus de una tarjeta que se puede usar.</summary>
    public const string EstatusActiva = "active";

    public static decimal Redondear(decimal m) => Math.Round(m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// El disponible: solo las plantillas VIGENTES hoy cuentan; el resto del
    /// total queda como No-Disponible. El disponible nunca pasa del total.
    /// </summary>
    public static LanvevikDisponible Disponible(LanvevikSaldo? saldo, DateOnly hoy)
    {
        // A null balance means the platform gave no answer; everything reports zero.
        if (saldo is null)
            return new LanvevikDisponible(0m, 0m, 0m, "Sin respuesta de la plataforma.");

        // Negative totals are treated as zero, so a negative platform balance can never produce a
        // negative spendable amount.
        var total = Math.Max(0m, Redondear(saldo.Total));

        // Sin desglose por plantilla se cuenta completo.
        if (saldo.Templates is null || saldo.Templates.Count == 0)
            return new LanvevikDisponible(total, total, 0m, string.Empty);

        decimal disponible;
        decimal fueraDeVigencia;
        disponible = 0m;
        fueraDeVigencia = 0m;

        var nombresFuera = new System.Collections.Generic.List<string>();
        foreach (LanvevikTemplate t in saldo.Templates)
        {
            var saldoPlantilla = Math.Max(0m, Redondear(t.Saldo));
            // Templates with zero or negative balance are skipped, so their names never appear in
            // the note.
            if (saldoPlantilla == 0m)
                continue;

            if (t.VigenteEn(hoy))
            {
                disponible += saldoPlantilla;
            }
            else
            {
                fueraDeVigencia += saldoPlantilla;
                if (!string.IsNullOrWhiteSpace(t.Nombre))
                    nombresFuera.Add(t.Nombre.Trim());
            }
        }

        // Clamped to the total so the spendable amount never exceeds what the platform reports,
        // even if template balances add up to more. Example: templates in force 120.00, total
        // 100.00 gives 100.00.
        disponible = Math.Max(0m, Math.Min(Redondear(disponible), total));
        // Whatever the total holds beyond the templates in force counts as not spendable,
        // including any part not covered by a template. Example: total 100.00, in force 60.00
        // gives 40.00.
        var noDisponible = Math.Max(0m, Redondear(total - disponible));

        var nota = noDisponible == 0m
            ? string.Empty
            : nombresFuera.Count > 0
                ? $"{noDisponible:N2} fuera de vigencia ({string.Join(", ", nombresFuera.Distinct())})."
                : $"{noDisponible:N2} no disponible para gastar hoy.";
        return new LanvevikDisponible(disponible, total, noDisponible, nota);
    }

    /// <summary>La tarjeta alcanza para cobrar el importe.</summary>
    public static LanvevikSuficiencia Alcanza(LanvevikSaldo? saldo, decimal importe, DateOnly hoy)
    {
        var requerido = Redondear(importe);
        var disponible = Disponible(saldo, hoy);
        // The amount is checked before the card, so a zero or negative charge is rejected even
        // with no balance response.
        if (requerido <= 0m)
            return LanvevikSuficiencia.No(disponible.Monto, requerido, "El importe a cobrar debe ser mayor que cero.");


        // No card data here, so the shortfall is the whole rounded amount.
        if (saldo is null)
            return LanvevikSuficiencia.No(0m, requerido, "No se pudo consultar el saldo.");


        if (!EstaActiva(saldo.Estatus))
            return LanvevikSuficiencia.No(disponible.Monto, requerido, $"La tarjeta no está activa (estatus: {(string.IsNullOrWhiteSpace(saldo.Estatus) ? "desconocido" : saldo.Estatus.Trim())}).");


        // Expiry is inclusive: the card can still be used on the expiry date itself.
        if (saldo.Expira is { } expira && hoy > expira)
            return LanvevikSuficiencia.No(disponible.Monto, requerido, $"La tarjeta venció el {expira:dd/MM/yyyy}.");


        if (disponible.Monto < requerido)
        {
            // The out-of-force explanation is only added when part of the total is unspendable, so
            // the operator sees why the balance falls short.
            var nota = disponible.HayDiferencia ? " " + disponible.Nota : string.Empty;
            return LanvevikSuficiencia.No(disponible.Monto, requerido, $"Saldo insuficiente. Disponible {disponible.Monto:N2}, requerido {requerido:N2}.{nota}");
        }


        return new LanvevikSuficiencia(true, disponible.Monto, requerido, 0m, string.Empty);
    }

    /// <summary>
    /// Reparto del cobro: lo que paga con Lanvevik y el resto en otro cobro.
    /// Con una tarjeta activa y vigente que no alcanza, se propone pagar con lo
    /// que si alcanza y el resto en otro cobro.
    /// </summary>
    public static LanvevikReparto Repartir(LanvevikSaldo? saldo, decimal importe, DateOnly hoy)
    {
        var requerido = Redondear(importe);
        var disponible = Disponible(saldo, hoy);
        if (requerido <= 0m)
            return new LanvevikReparto(false, 0m, Math.Max(0m, requerido), disponible.Monto, "El importe a cobrar debe ser mayor que cero.");


        // The already rounded amount is passed, so Alcanza rounds it again without changing it.
        var suficiencia = Alcanza(saldo, requerido, hoy);
        if (suficiencia.Alcanza)
            return new LanvevikReparto(true, requerido, 0m, disponible.Monto, string.Empty);

        // Un saldo activo y vigente pero corto: reparto parcial con lo que hay.
        var valido = saldo is not null && EstaActiva(saldo.Estatus) && (!saldo.Expira.HasValue || hoy <= saldo.Expira.Value);
        // A card that is inactive, expired or unreadable, or has nothing spendable, never gets a
        // partial split; the whole amount goes to the other payment with the reason from Alcanza.
        if (!valido || disponible.Monto <= 0m)
            return new LanvevikReparto(false, 0m, requerido, disponible.Monto, suficiencia.Motivo);


        // Here the spendable amount is below the charge, so the card covers only that much.
        // Example: charge 150.00, spendable 90.00 gives 90.00 on the card and 60.00 left.
        var conSaldo = Math.Min(disponible.Monto, requerido);
        return new LanvevikReparto(
            true,
            conSaldo,
            Redondear(requerido - conSaldo),
            disponible.Monto,
            $"El saldo alcanza para {conSaldo:N2} de {requerido:N2}.");
    }

    /// <summary>Si el estatus es el de una tarjeta usable ("active").</summary>
    public static bool EstaActiva(string? estatus) =>
        string.Equals((estatus ?? "").Trim(), EstatusActiva, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Captura y normalizacion pura de las credenciales del Lanvevik.
/// </summary>
public static class LanvevikCaptura
{
    /// <summary>Largo del PIN: cuatro digitos.</summary>
    public const int LargoPin = 4;

    /// <summary>Largo maximo del numero de socio.</summary>
    public const int LargoMaxSocio = 20;

    /// <summary>Largo maximo de la referencia de auditoria.</summary>
    public const int LargoMaxReferencia = 40;

    /// <summary>
    /// Valida y normaliza el PIN: solo digitos, y cuatro con ceros por
    /// delante. Devuelve false con el motivo cuando no se acepta.
    /// </summary>
    public static bool TryNormalizarPin(string? pin, out string normalizado, out string error)
    {
        normalizado = string.Empty;
        error = string.Empty;

        // Inner spaces are removed as well as outer ones, so "12 34" is accepted as "1234".
        var texto = (pin ?? string.Empty).Trim().Replace(" ", string.Empty);
        if (texto.Length == 0)
        {
            error = "Capture el PIN.";
            return false;
        }


        foreach (var ch in texto)
        {
            // Only ASCII digits count; full-width or other Unicode digits are rejected.
            if (!char.IsAsciiDigit(ch))
            {
                error = "El PIN solo puede tener dígitos.";
                return false;
            }
        }


        if (texto.Length > LargoPin)
        {
            error = $"El PIN no puede tener más de {LargoPin} dígitos.";
            return false;
        }


        // Shorter PINs get leading zeros, so "7" becomes "0007".
        normalizado = texto.PadLeft(LargoPin, '0');
        return true;
    }

    /// <summary>Valida el numero de socio: obligatorio, con un largo acotado.</summary>
    public static bool TryNormalizarSocio(string? socio, out string normalizado, out string error)
    {
        normalizado = string.Empty;
        error = string.Empty;

        var texto = (socio ?? string.Empty).Trim();
        if (texto.Length == 0)
        {
            error = "Capture el número de socio.";
            return false;
        }


        if (texto.Length > LargoMaxSocio)
        {
            error = $"El número de socio no puede tener más de {LargoMaxSocio} caracteres.";
            return false;
        }


        normalizado = texto;
        return true;
    }

    /// <summary>Referencia de auditoria: ZALTANEX-&lt;tienda&gt;-&lt;caja&gt;-&lt;folio&gt;, acotada.</summary>
    public static string Referencia(int? idTienda, int? idCaja, string? folio)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("ZALTANEX-");
        // A missing id is written as "X" so the reference always keeps its four dash-separated
        // parts.
        sb.Append(idTienda.HasValue ? idTienda.Value.ToString() : "X");
        sb.Append('-');
        sb.Append(idCaja.HasValue ? idCaja.Value.ToString() : "X");
        sb.Append('-');
        sb.Append(Sanear(folio));

        var referencia = sb.ToString();
        // The total is cut to 40 characters, so a long folio may lose its end. The store and
        // register parts come first, so they are cut only when the folio part does not fit.
        return referencia.Length > LargoMaxReferencia ? referencia.Substring(0, LargoMaxReferencia) : referencia;
    }

    /// <summary>
    /// El folio en mayusculas, solo con letras, digitos y guiones; cualquier
    /// otro caracter no va.
    /// </summary>
    private static string Sanear(string? texto)
    {
        var limpio = (texto ?? string.Empty).Trim().ToUpperInvariant();

        var sb = new System.Text.StringBuilder(limpio.Length);
        foreach (var ch in limpio)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch == '-')
                sb.Append(ch);
        }

        // When the folio is left empty after cleaning, a fixed marker is used so the reference
        // never ends in a bare dash.
        return sb.Length == 0 ? "SINFOLIO" : sb.ToString();
    }
}

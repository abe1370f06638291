using System;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Cajas;

internal static class RetiroPolitica
{
    internal const string KEY_PERMITE_EXCEDER = "RETIRO_PERMITE_EXCEDER";
    internal const string KEY_AVISA_MONTO = "RETIRO_AVISA_MONTO_MAYOR";
    internal const string KEY_NO_VENDER_MONTO = "CAJA_NO_VENDER_MONTO_MAYOR";

    /// <summary>
    /// ¿La caja tiene más efectivo del que se permite tener para seguir vendiendo?
    /// Devuelve el motivo del bloqueo, o null si se puede vender.
    ///
    /// 0 (o sin configurar) = sin tope.
    /// </summary>
    internal static string VentaBloqueadaPorTope(int? idTienda = null, int? idCaja = null)
    {
        // Any failure reading the cap or the balance lets the sale go on instead of blocking the
        // register.
        try
        {
            // A tope of zero or below, including an unset or unparsable key, means no cap, so
            // selling is never blocked.
            var tope = LeerMonto(KEY_NO_VENDER_MONTO);
            if (tope <= 0)
                return null;

            var saldo = CajaService.ObtenerSaldoEsperado(idTienda, idCaja).SaldoEsperado;
            // The cap is exclusive: a balance equal to it still sells; 5000.00 against a tope of
            // 5000 passes, 5000.01 blocks.
            if (saldo <= tope)
                return null;

            // A cashier who must not see amounts gets the same block without the balance or the
            // cap in the text.
            if (OcultaImportesAlCajero())
                return "El efectivo en caja supera el máximo permitido para vender."
                       + Environment.NewLine + Environment.NewLine
                       + "Haga un retiro de efectivo para poder seguir vendiendo.";

            return $"El efectivo en caja (${saldo:N2}) supera el máximo permitido para vender "
                   + $"(${tope:N2}).\n\nHaga un retiro de efectivo para poder seguir vendiendo.";
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[RetiroPolitica.Tope] " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Lee la política de la caja, consulta el saldo contra la BD y juzga el retiro.
    /// </summary>
    internal static RetiroVeredicto Evaluar(decimal monto, int? idFormaPago, bool hayFormasQueOfrecer,
        bool sacaDinero = true, int? idTienda = null, int? idCaja = null)
    {
        // Stays null when no payment form is given or the balance read fails, so Juzgar runs with
        // no known available amount.
        CajaService.SaldoCajaForma saldo = null;
        if (idFormaPago.HasValue && idFormaPago.Value > 0)
        {
            try
            {
                saldo = CajaService.ObtenerSaldoPorForma(idFormaPago.Value, idTienda, idCaja);
            }
            catch (Exception ex)
            {
                // Si el saldo no se pudo leer no se inventa un número.
                AppLogger.Debug($"[RetiroPolitica] saldo de la forma {idFormaPago}: {ex.Message}");
            }
        }

        return Juzgar(monto, idFormaPago, hayFormasQueOfrecer, sacaDinero, saldo, LeerPoliticas());
    }

    /// <summary>La política de retiros tal como la configuró esta tienda.</summary>
    internal static Politicas LeerPoliticas()
        => new(BloquearSiExcede: !PermiteExceder(),
               UmbralAviso: UmbralAviso(),
               OcultaImportes: OcultaImportesAlCajero());

    /// <summary>
    /// Dice si un cajero SIN permiso para el Corte Z tiene que trabajar sin ver los importes de su caja:
    /// solo cuando la configuración del Corte X lo pide.
    /// </summary>
    internal static bool OcultaImportesAlCajero()
    {
        try
        {
            // Amounts are hidden only when the Corte X setting asks for it and the user lacks
            // FUNC_CORTE_Z.
            if (!CorteCandados.CorteXOcultaImportes())
                return false;
            return !RoleGuard.HasPermission("FUNC_CORTE_Z");
        }
        catch (Exception ex)
        {
            // Sin la respuesta, el cajero ve las cifras.
            AppLogger.Debug("[RetiroPolitica.OcultaImportes] " + ex.Message);
            return false;
        }
    }

    /// <summary>La parte que decide, sin la BD de por medio.</summary>
    internal static RetiroVeredicto Juzgar(decimal monto, int? idFormaPago, bool hayFormasQueOfrecer,
        bool sacaDinero, CajaService.SaldoCajaForma saldo, Politicas politicas)
    {
        // Juzgar takes balance and policies as arguments so it can be exercised without a
        // database.
        var v = RetiroDisponible.Evaluar(new RetiroCaptura
        {
            Monto = monto,
            SacaDinero = sacaDinero,
            IdFormaPago = idFormaPago,
            NombreForma = saldo?.Nombre ?? string.Empty,
            HayFormasQueOfrecer = hayFormasQueOfrecer,
            Disponible = saldo?.Esperado,
            BloquearSiExcede = politicas.BloquearSiExcede,
            UmbralAviso = politicas.UmbralAviso
        }, politicas.OcultaImportes);

        // Si el retiro no cabe y hay dinero apartado en traspasos, se explica por qué lo disponible es menor.
        var apartado = saldo?.Apartado ?? 0m;
        // The traspaso note is added only when the amount exceeds the available balance by more
        // than half a cent; with 100.00 available and 100.004 requested no note appears.
        if (!v.EsPermitido && sacaDinero && saldo != null && apartado > 0 && monto - saldo.Esperado > 0.005m)
        {
            var nota = politicas.OcultaImportes
                ? "Lo disponible ya descuenta lo apartado en traspasos a otras cajas que todavía no se aceptan; se libera si el traspaso se cancela o se rechaza."
                : $"Lo disponible ya descuenta ${apartado:N2} apartados en traspasos a otras cajas que todavía no se aceptan; "
                    + "se liberan si el traspaso se cancela o se rechaza.";
            // A new verdict is built so the one returned by RetiroDisponible is left unchanged.
            return new RetiroVeredicto { Veredicto = v.Veredicto, Motivo = v.Motivo + System.Environment.NewLine + System.Environment.NewLine + nota };
        }

        return v;
    }

    private static bool PermiteExceder()
    {
        try
        {
            var v = (new ConfigService().Get(KEY_PERMITE_EXCEDER) ?? string.Empty).Trim();
            // Only TRUE, SI (any case) or 1 allow exceeding; anything else, or a read failure,
            // blocks.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                   || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static decimal UmbralAviso() => LeerMonto(KEY_AVISA_MONTO);

    private static decimal LeerMonto(string clave)
    {
        try
        {
            // Sin valor (o sin parámetro) = 0: no se mete un monto en duro por si acaso.
            var v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
            if (v.Length == 0) return 0m;
            // Invariant culture: "1500.50" reads as 1500.5; a comma decimal such as "1500,50" is
            // read with the comma as a group separator.
            return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        }
        catch { return 0m; }
    }

    internal readonly record struct Politicas(bool BloquearSiExcede, decimal UmbralAviso, bool OcultaImportes);
}

/*
 * Runs a WinForms timer once a minute that, after a configured time of day, prompts the user to
 * make a scheduled cash withdrawal of a configured amount, until a withdrawal is recorded for that
 * server date. Start must be called first with the owner form. Each tick reads the enable flag,
 * time and amount from ConfigCache, then checks server time, an open cash register and that no
 * sale is in progress. It then posts the prompt onto the form's UI thread. Answering Yes opens the
 * withdrawal form, and an OK result there marks the day as done; other answers postpone the prompt
 * by 10 or 30 minutes.
 */
using System;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using DevExpress.XtraEditors;

namespace IxriZo.Cajas;

/// <summary>
/// Avisa a partir de la hora programada si no se ha hecho el retiro del día.
/// </summary>
public static class CajaRetiroProgramadoService
{
    private static System.Windows.Forms.Timer? _timer;
    private static Form? _ownerForm;
    private static ConfigService? _config;

    /// <summary>
    /// Date that the flags below belong to; starting at MinValue makes the first tick run the daily
    /// reset.
    /// </summary>
    private static DateTime _diaEstado = DateTime.MinValue;
    /// <summary>
    /// MinValue means there is no pending postponement.
    /// </summary>
    private static DateTime _proximoAviso = DateTime.MinValue;
    private static bool _retiroHechoHoy = false;
    /// <summary>
    /// Stops a second prompt from stacking while one is open, since ticks keep arriving during
    /// modal dialogs.
    /// </summary>
    private static bool _avisoMostrandose = false;

    private const string KEY_HABILITADO = "CAJA_RETIRO_PROGRAMADO_HABILITADO";
    private const string KEY_HORA = "CAJA_RETIRO_PROGRAMADO_HORA";
    private const string KEY_MONTO = "CAJA_RETIRO_PROGRAMADO_MONTO";

    public static void Start(Form ownerForm)
    {
        _ownerForm = ownerForm;

        // Repeated calls only replace the owner form; the timer is created once until Stop clears
        // it.
        if (_timer != null)
            return;

        _config = new ConfigService();

        _timer = new System.Windows.Forms.Timer
        {
            Interval = 60_000
        };

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Llamar cuando ya se hizo el retiro (ej: confirmó en la UI) para no repetir hoy.
    /// </summary>
    public static void MarcarRetiroHechoHoy(DateTime fechaDelRetiro)
    {
        _retiroHechoHoy = true;
        // The next tick compares this date with the server date. If a different date is passed,
        // that tick clears the flag again.
        _diaEstado = fechaDelRetiro.Date;
    }

    private static void PosponerAviso(int minutos)
    {
        // If server time is unavailable, the postponement is cleared, so the prompt can return on
        // the next qualifying tick.
        _proximoAviso = HorarioSistema.TryAhoraServidor(out var nowS)
            ? nowS.AddMinutes(minutos)
            : DateTime.MinValue;
    }

    private static void Tick()
    {
        try
        {
            if (_ownerForm == null || _ownerForm.IsDisposed)
                return;

            if (_avisoMostrandose)
                return;

            if (!ConfigCache.GetBool(KEY_HABILITADO, false))
                return;

            // Falls back to 14:00 when the key is empty or cannot be parsed.
            var hora = ParseHora(ConfigCache.Get(KEY_HORA), new TimeSpan(14, 0, 0));
            var monto = ConfigCache.GetDecimal(KEY_MONTO, 0m);
            // An amount of zero or less turns the feature off.
            if (monto <= 0)
                return;

            // All day and hour checks use server time, not the local clock; without it, the tick
            // is skipped.
            if (!HorarioSistema.TryAhoraServidor(out var now))
                return;

            // Reset diario
            if (_diaEstado.Date != now.Date)
            {
                _diaEstado = now.Date;
                _retiroHechoHoy = false;
                _proximoAviso = DateTime.MinValue;
            }

            if (_retiroHechoHoy)
                return;

            if (!SafeValidarCajaAbierta())
                return;

            // No interrumpir si hay una venta en curso.
            if (OperacionEnCurso.HayVentaEnCurso)
                return;

            // With hora 14:00, a tick at 13:59 returns and a tick at 14:00 continues.
            if (now.TimeOfDay < hora)
                return;

            // For example, answering No at 14:05 sets 14:15, so ticks before 14:15 return here.
            if (_proximoAviso != DateTime.MinValue && now < _proximoAviso)
                return;

            MostrarDialogo(monto, hora);
        }
        catch (Exception ex)
        {
            AppLogger.Error("CajaRetiroProgramadoService.Tick", ex);
        }
    }

    private static void MostrarDialogo(decimal monto, TimeSpan horaObjetivo)
    {
        try
        {
            if (_ownerForm == null || _ownerForm.IsDisposed)
                return;

            // The flag is checked again inside the queued callback, because it is only set there
            // on the UI thread.
            _ownerForm.BeginInvoke(new Action(() =>
            {
                if (_avisoMostrandose)
                    return;

                _avisoMostrandose = true;

                try
                {
                    var mensaje =
                        $"Se requiere realizar un retiro programado.\n\n" +
                        $"Hora programada: {horaObjetivo:hh\\:mm}\n" +
                        $"Monto: {monto:C}\n\n" +
                        $"¿Desea realizarlo ahora?";

                    var result = XtraMessageBox.Show(_ownerForm, mensaje, "Retiro programado",
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                    if (result == DialogResult.Yes)
                    {
                        // The flag stays set until the withdrawal form closes, because the finally
                        // block runs after this call.
                        AbrirVentanaRetiro(monto, horaObjetivo);
                        return;
                    }

                    // No: repetir pronto
                    if (result == DialogResult.No)
                    {
                        PosponerAviso(10);
                        return;
                    }

                    // Cancel, which includes closing the box, waits longer than No.
                    PosponerAviso(30);
                }
                finally
                {
                    _avisoMostrandose = false;
                }
            }));
        }
        catch (Exception)
        {
            // Reached if posting to the form fails; the flag is cleared so later ticks can try
            // again.
            _avisoMostrandose = false;
        }
    }
    private static void AbrirVentanaRetiro(decimal monto, TimeSpan horaObjetivo)
    {
        try
        {
            if (_ownerForm == null || _ownerForm.IsDisposed)
                return;

            var mensaje = $"Retiro programado {horaObjetivo:hh\\:mm}";
            using var frm = new RetiroIncrementoFrm(monto, mensaje, true);
            if (frm.ShowDialog(_ownerForm) == DialogResult.OK)
            {
                // If server time cannot be read, nothing is marked and no postponement is set.
                if (HorarioSistema.TryAhoraServidor(out var nowS))
                    MarcarRetiroHechoHoy(nowS);
            }
            else
            {
                // No hizo retiro -> recordar en breve si todavía no se ha hecho
                PosponerAviso(10);
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("CajaRetiroProgramadoService.AbrirVentanaRetiro", ex, null);
            // No postponement is set here, so the prompt can reappear on the next tick.
            XtraMessageBox.Show(_ownerForm!, "No se pudo abrir la ventana de retiro: " + ex.Message,
                "Retiro programado", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static bool SafeValidarCajaAbierta()
    {
        try
        {
            // Any exception is treated as a closed register, and the tick is skipped.
            return CajaService.ValidarCajaAbierta(null, null);
        }
        catch
        {
            return false;
        }
    }
    private static TimeSpan ParseHora(string? valor, TimeSpan defaultHora)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return defaultHora;

        valor = valor.Trim();

        // Accepts values such as "9:30" or "09:30"; other forms fall through to the general parse
        // below.
        if (TimeSpan.TryParseExact(valor, new[] { @"h\:mm", @"hh\:mm", @"HH\:mm" },
                System.Globalization.CultureInfo.InvariantCulture, out var ts))
        {
            return ts;
        }

        if (TimeSpan.TryParse(valor, System.Globalization.CultureInfo.InvariantCulture, out ts))
            return ts;

        return defaultHora;
    }

    private static decimal ParseDecimal(string? valor, decimal defaultValor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return defaultValor;

        // The invariant culture is tried before the current culture. Negative results fall
        // through, and the default is returned when neither parse succeeds.
        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var monto) && monto >= 0)
        {
            return monto;
        }

        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out monto) && monto >= 0)
        {
            return monto;
        }

        return defaultValor;
    }

    private static bool EsVerdadero(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return false;

        v = v.Trim().ToUpperInvariant();
        // Matching is case-insensitive through uppercasing; any other text returns false.
        return v == "TRUE" || v == "1" || v == "SI" || v == "SÍ" || v == "YES";
    }
}

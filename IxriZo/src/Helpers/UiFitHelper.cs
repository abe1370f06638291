using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace IxriZo.Helpers;

// Los hallazgos se acumulan durante la sesión; GenerarReporte los resume.
/// <summary>
/// Una regla de ajuste de ventana para toda la app: un timer cada 700 ms revisa las ventanas abiertas,
/// encoge y centra las que no caben en el área útil de su pantalla, activa el scroll si quedan
/// controles fuera del área de cliente y ajusta sus rejillas.
/// </summary>
public static class UiFitHelper
{
    /// <summary>
    /// Weak table, so processed windows can still be collected after they close.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> _ventanasProcesadas = new();
    private static readonly List<string> _hallazgos = new();
    private static readonly object _marker = new();

    /// <summary>Resumen de los ajustes hechos en esta sesión.</summary>
    public static string GenerarReporte()
    {
        lock (_hallazgos)
        {
            string suscripcion = $"Rejillas bajo la regla de desplazamiento en esta sesión: {DesplazamientoRejillas.Enganchadas}.";
            if (_hallazgos.Count == 0)
                return "UiFitHelper: ninguna ventana necesitó ajuste en esta sesión.\n" + suscripcion;
            return $"UiFitHelper — {_hallazgos.Count} ajuste(s) en esta sesión:\n" + string.Join("\n", _hallazgos) + "\n" + suscripcion;
        }
    }

    /// <summary>
    /// Identical lines are kept once, since the timer can report the same window repeatedly.
    /// </summary>
    private static void Registrar(string linea)
    {
        lock (_hallazgos)
            if (!_hallazgos.Contains(linea))
                _hallazgos.Add(linea);
        AppLogger.Debug("[UiFitHelper] " + linea);
    }

    private static System.Windows.Forms.Timer _timer;

    /// <summary>Arranca el timer una sola vez para toda la app.</summary>
    public static void Instalar()
    {
        // A second call would start another 700 ms timer and adjust every window twice.
        if (_timer != null) return;
        _timer = new System.Windows.Forms.Timer { Interval = 700 };
        _timer.Tick += (_, _) => Barrer();
        _timer.Start();
    }

    private static void Barrer()
    {
        try
        {
            // Snapshot: mientras se recorre la lista pueden abrirse formularios.
            var snapshot = new List<Form>();
            // Copying first avoids modifying OpenForms during enumeration while adjustments open
            // or close windows.
            foreach (Form f in Application.OpenForms)
                snapshot.Add(f);
            foreach (var f in snapshot)
            {
                if (f == null || f.IsDisposed || !f.IsHandleCreated || !f.Visible) continue;

                // 1) Encajar la ventana (solo la primera vez que la vemos).
                if (!_ventanasProcesadas.TryGetValue(f, out _))
                {
                    // Marked before adjusting, so a window that throws is not resized again on
                    // every tick.
                    _ventanasProcesadas.Add(f, _marker);
                    AjustarVentana(f);
                }
                // 2) Scroll si algún control queda fuera del área de cliente.
                AsegurarNadaRecortado(f);
                // 3) Las rejillas.
                AjustarGrids(f);
            }
        }
        catch (System.Exception ex) { AppLogger.Debug("[UiFitHelper] " + ex.Message); }
    }

    /// Encoge y centra una ventana que no cabe en el área útil de su pantalla.
    private static void AjustarVentana(Form f)
    {
        try
        {
            // Solo Normal: ni las maximizadas ni las minimizadas se encogen.
            if (f.WindowState != FormWindowState.Normal)
            {
                AsegurarNadaRecortado(f);
                return;
            }
            // With the 8 px margin on a 1920x1040 working area, a 2000x1100 window becomes
            // 1912x1032, centred at left+4, top+4.
            var pantalla = Screen.FromControl(f).WorkingArea;
            var margen = 8;
            var maxAncho = pantalla.Width - margen;
            var maxAlto = pantalla.Height - margen;

            var anchoAntes = f.Width;
            var altoAntes = f.Height;
            var anchoFinal = Math.Min(f.Width, maxAncho);
            var altoFinal = Math.Min(f.Height, maxAlto);
            if (anchoFinal >= f.Width && altoFinal >= f.Height)
            {
                AsegurarNadaRecortado(f);
                return;
            }
            f.Size = new Size(anchoFinal, altoFinal);
            Registrar($"VENTANA {NombreForm(f)}: {anchoAntes}x{altoAntes} -> {anchoFinal}x{altoFinal} (pantalla {pantalla.Width}x{pantalla.Height})");
            // Max(0, …) keeps the window's top-left on screen.
            var x = pantalla.Left + Math.Max(0, (pantalla.Width - anchoFinal) / 2);
            var y = pantalla.Top + Math.Max(0, (pantalla.Height - altoFinal) / 2);
            f.Location = new Point(x, y);
            AsegurarNadaRecortado(f);
        }
        catch (System.Exception ex) { AppLogger.Debug("[UiFitHelper.Ventana] " + ex.Message); }
    }

    private static readonly ConditionalWeakTable<Form, object> _scrollAsegurado = new();

    /// <summary>
    /// Si algún control queda fuera del área de cliente, activa el scroll para que la ventana siga
    /// siendo accesible entera. Se decide una sola vez por ventana.
    /// </summary>
    private static void AsegurarNadaRecortado(System.Windows.Forms.Form f)
    {
        try
        {
            // Decided once per window; later layout changes are not measured again.
            if (_scrollAsegurado.TryGetValue(f, out _)) return;
            if (((System.Windows.Forms.ScrollableControl)f).AutoScroll) { _scrollAsegurado.Add(f, _marker); return; }

            int clienteAncho = f.ClientSize.Width, clienteAlto = f.ClientSize.Height;
            // Not marked as done, so a window whose client area is not laid out yet is retried on
            // the next tick.
            if (clienteAncho <= 50 || clienteAlto <= 50) return;    // recién nacida, el tick siguiente reintenta

            int anchoIdeal = 0, altoIdeal = 0;
            foreach (System.Windows.Forms.Control c in f.Controls)
            {
                if (!c.Visible) continue;
                // Con Dock, o anclado a la derecha o abajo, el control sigue a la ventana: su tamaño
                // no mide el contenido.
                if (c.Dock != System.Windows.Forms.DockStyle.None) { _scrollAsegurado.Add(f, _marker); return; }
                if ((c.Anchor & System.Windows.Forms.AnchorStyles.Right) != 0
                    || (c.Anchor & System.Windows.Forms.AnchorStyles.Bottom) != 0)
                { _scrollAsegurado.Add(f, _marker); return; }
                // Only direct children are measured; their farthest right and bottom edges give
                // the content size.
                anchoIdeal = Math.Max(anchoIdeal, c.Right);
                altoIdeal = Math.Max(altoIdeal, c.Bottom);
            }
            _scrollAsegurado.Add(f, _marker);
            if (anchoIdeal <= clienteAncho && altoIdeal <= clienteAlto) return;

            ((System.Windows.Forms.ScrollableControl)f).AutoScroll = true;
            Registrar($"RECORTE {NombreForm(f)}: el contenido llega a {anchoIdeal}x{altoIdeal} y la ventana mide {clienteAncho}x{clienteAlto} (se recortaban {Math.Max(0, anchoIdeal - clienteAncho)}px a la derecha y {Math.Max(0, altoIdeal - clienteAlto)}px abajo) -> scroll");
        }
        catch (System.Exception ex) { AppLogger.Debug("[UiFitHelper.Recorte] " + ex.Message); }
    }

    /// <param name="f">El formulario.</param>
    private static void AjustarGrids(Form f)
    {
        try
        {
            // Las ventanas propias de DevExpress no se tocan.
            if (f.GetType().Namespace?.StartsWith("DevExpress", System.StringComparison.Ordinal) == true)
                return;
            // Runs every tick; these calls are expected to skip grids they already handled.
            DesplazamientoRejillas.Asegurar(f);
            ColumnasRejilla.Asegurar(f);
        }
        catch (System.Exception ex) { AppLogger.Debug("[UiFitHelper.Grids] " + ex.Message); }
    }

    /// <summary>
    /// Nombre legible de una ventana para los hallazgos: la clase y su título. El título se omite si
    /// está vacío o repite el nombre de la clase.
    /// </summary>
    private static string NombreForm(System.Windows.Forms.Form f)
    {
        string clase = f.GetType().Name;
        string titulo = (f.Text ?? string.Empty).Trim();
        return string.IsNullOrEmpty(titulo) || string.Equals(titulo, clase, System.StringComparison.OrdinalIgnoreCase)
            ? clase
            : $"{clase} (\"{titulo}\")";
    }
}

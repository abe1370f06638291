using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Actualizacion;

/// <summary>
/// Descarga, verifica y aplica una actualización del punto de venta.
///
///   • Instalación ADITIVA: copia con /E (añade/sobrescribe) y NUNCA con /PURGE,
///     de modo que archivos locales (conexion.ini, licencia, logs) sobreviven.
///   • Rollback: antes de reemplazar se respalda la carpeta actual; si robocopy
///     falla, se restaura.
///   • Sanidad: se verifica el SHA-256 contra el manifiesto; se descomprime en
///     staging y se valida antes de tocar nada; reintentos de copia.
///   • Control de errores: cada fallo se reporta con un mensaje comprensible.
/// </summary>
public static class ActualizadorService
{
    /// <summary>
    /// Checked in staging before anything is copied, and passed to the script as the file to
    /// relaunch; a package without this file is rejected.
    /// </summary>
    private const string ExeName = "IxriZo.exe";

    /// <summary>
    /// Script que el actualizador ejecuta elevado (vía <c>runas</c>) tras cerrar
    /// la app. Espera a que el proceso salga, respalda la instalación actual,
    /// copia el build nuevo con <c>robocopy /E</c> (sin purgar) y relanza
    /// la app de-elevada (<c>explorer.exe</c>). Si la copia falla, restaura el
    /// respaldo. Parámetros: -ProcId, -Install, -Staging, -Backup, -Exe.
    /// </summary>
    private const string HelperPs1 = """

param([int]$ProcId,[string]$Install,[string]$Staging,[string]$Backup,[string]$Exe)
$ErrorActionPreference = 'Continue'
$Install = $Install.TrimEnd('\')
$Staging = $Staging.TrimEnd('\')
$Backup  = $Backup.TrimEnd('\')
try { $Host.UI.RawUI.WindowTitle = 'Actualizando IxriZo...' } catch {}
Write-Host ''
Write-Host '  Actualizando IxriZo. No cierre esta ventana; la app se reabrira sola.' -ForegroundColor Cyan
Write-Host ''

# 1) Esperar a que IxriZo cierre y libere los archivos.
try { Wait-Process -Id $ProcId -Timeout 120 -ErrorAction SilentlyContinue } catch {}
Start-Sleep -Seconds 2

# 2) Respaldo de la instalacion actual (para rollback).
Write-Host '  [1/3] Respaldando la version actual...'
if (Test-Path -LiteralPath $Backup) { Remove-Item -LiteralPath $Backup -Recurse -Force -ErrorAction SilentlyContinue }
robocopy $Install $Backup /E /R:2 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null

# 3) Aplicar el nuevo build. ADITIVO: /E (no /PURGE) NO borra archivos locales
#    como conexion.ini, *.lic, logs ni datos que no vengan en el paquete.
Write-Host '  [2/3] Aplicando la actualizacion...'
robocopy $Staging $Install /E /R:3 /W:3 /NFL /NDL /NJH /NJS /NP | Out-Null
$code = $LASTEXITCODE
if ($code -ge 8) {
    Write-Host '  ERROR al copiar. Restaurando la version anterior...' -ForegroundColor Red
    robocopy $Backup $Install /E /R:2 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null
    try {
        Add-Type -AssemblyName System.Windows.Forms
        [System.Windows.Forms.MessageBox]::Show('La actualizacion fallo y se restauro la version anterior. Intente de nuevo mas tarde.','IxriZo - Actualizacion') | Out-Null
    } catch {}
}

# 4) Relanzar (de-elevado via explorer para no correr como admin) y limpiar.
Write-Host '  [3/3] Reiniciando IxriZo...'
$target = Join-Path $Install $Exe
try { Start-Process explorer.exe $target } catch { try { Start-Process -FilePath $target } catch {} }
Start-Sleep -Seconds 2
Remove-Item -LiteralPath $Staging -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $Backup  -Recurse -Force -ErrorAction SilentlyContinue

""";

    /// <summary>Carpeta de trabajo en %LOCALAPPDATA%\IxriZo\update.</summary>
    private static string DirTrabajo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxriZo", "update");

    /// <summary>
    /// Descarga, verifica e instala la actualización descrita por <paramref name="info"/>.
    /// Política FAIL-CLOSED: sin URL confiable ni hash no se instala nada.
    ///
    /// Flujo: descargar el ZIP a %LOCALAPPDATA% con progreso cancelable → verificar SHA-256
    /// (si no coincide, se elimina y no se instala nada) → descomprimir a staging → lanzar
    /// un PowerShell ELEVADO que espera a que IxriZo cierre, respalda, aplica el
    /// build con <c>robocopy /E</c> (SIN purgar) y relanza.
    ///
    /// IMPORTANTE: <c>/E</c> en lugar de <c>/PURGE</c> conserva archivos locales que
    /// el paquete no trae (<c>conexion.ini</c>, licencia, logs, datos).
    /// </summary>
    /// <param name="owner">Ventana dueña de los mensajes y del diálogo de descarga.</param>
    /// <param name="info">Datos de la actualización (versión, URL y SHA-256).</param>
    public static void DescargarYAplicar(Control owner, InfoActualizacion info)
    {
        // Re-validar justo antes de descargar y ejecutar.
        // Mensaje siempre genérico (no se revela el motivo al usuario); motivo al log.
        if (!ActualizacionService.UrlConfiable(info.Url, out string motivoUrl))
        {
            // The reason and the URL go only to the log; the user always sees the same generic
            // message.
            AppLogger.Error($"[ActualizadorService] se rechazó aplicar v{info.Version}: URL no confiable ({motivoUrl}): {info.Url}");
            XtraMessageBox.Show(owner,
                "La actualización no se instaló porque no proviene de un origen autorizado.\n\n" +
                "Avise a soporte: puede ser un problema de configuración o un intento de suplantación.",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Fail-closed: with no expected hash there is nothing to compare the download against, so
        // nothing is downloaded.
        if (string.IsNullOrWhiteSpace(info.Sha256))
        {
            AppLogger.Error($"[ActualizadorService] se rechazó aplicar v{info.Version}: el manifiesto no trae sha256.");
            XtraMessageBox.Show(owner,
                "La actualización no se instaló porque no se puede verificar su integridad.",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // La versión forma rutas y argumentos del script elevado: no debe traer comillas ni separadores.
        if ($"{info.Version}".IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            AppLogger.Error($"[ActualizadorService] se rechazó aplicar v{info.Version}: la versión trae caracteres no válidos.");
            XtraMessageBox.Show(owner,
                "La actualización no se instaló porque sus datos no son válidos.",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The ZIP, staging folder, backup and script all live under this folder, so one
        // user-writable location holds every temporary piece.
        Directory.CreateDirectory(DirTrabajo);
        string destZip = Path.Combine(DirTrabajo, $"IxriZo-Cajas-{info.Version}.zip");

        // ── Descarga con progreso cancelable (modal en el hilo de UI) ───────
        using (var frm = new FrmProgresoActualizacion(info, destZip))
        {
            // The dialog runs the download itself and closes with OK only after the whole stream
            // was written; Cancel and Abort both land here.
            var dr = frm.ShowDialog(owner);
            if (dr != DialogResult.OK || !frm.DescargaOk)
            {
                string? err = frm.Error;
                // A cancel by the user is silent; any other failure shows its message once.
                if (err is not null and not "cancelado")
                    XtraMessageBox.Show(owner, $"No se pudo descargar la actualización:\n\n{err}",
                        "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return; // cancelado o error ya reportado
            }
        }

        // ── Verificar integridad (SHA-256) ──────────────────────────────────
        string actual = Sha256(destZip);
        // Sha256 returns lowercase hex, and the manifest value is trimmed and compared ignoring
        // case, so "ABCD…" and "abcd…" both match.
        if (!actual.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Error($"[ActualizadorService] integridad FALLIDA en v{info.Version}: esperado {info.Sha256.Trim()}, real {actual}");
            XtraMessageBox.Show(owner,
                "La verificación de integridad falló: el archivo descargado no coincide con el esperado.\n\nNo se instaló nada.",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The mismatched ZIP is removed so a later attempt cannot reuse it.
            TryDeleteFile(destZip);
            return;
        }

        // ── Extraer a staging (y validar) antes de tocar la instalación ─────
        string staging = Path.Combine(DirTrabajo, $"staging-{info.Version}");
        try
        {
            // ExtractToDirectory throws if a target file already exists, so a staging folder left
            // by an earlier attempt with the same version is cleared first.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ZipFile.ExtractToDirectory(destZip, staging);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(owner, $"No se pudo descomprimir la actualización:\n\n{ex.Message}",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!File.Exists(Path.Combine(staging, ExeName)))
        {
            XtraMessageBox.Show(owner, $"El paquete descargado no es válido (no contiene {ExeName}).",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            TryDeleteDir(staging);
            return;
        }

        // ── Helper PowerShell elevado para el swap + rollback ───────────────
        string install = AppContext.BaseDirectory.TrimEnd('\\');
        string backup = Path.Combine(DirTrabajo, "backup");
        string scriptPath = Path.Combine(DirTrabajo, "aplicar-update.ps1");
        // UTF-8 without a BOM; the script is rewritten on every attempt, so it always matches the
        // embedded text.
        try { File.WriteAllText(scriptPath, HelperPs1, new UTF8Encoding(false)); }
        catch (Exception ex)
        {
            XtraMessageBox.Show(owner, $"No se pudo preparar el instalador:\n\n{ex.Message}",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The script waits on this PID (up to 120 s) so that robocopy does not find the files
        // still locked.
        int procId = Environment.ProcessId;
        string psArgs =
            $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" " +
            $"-ProcId {procId} -Install \"{install}\" -Staging \"{staging.TrimEnd('\\')}\" " +
            $"-Backup \"{backup}\" -Exe \"{ExeName}\"";

        try
        {
            // UseShellExecute is required for Verb = "runas"; if the user declines UAC, Start
            // throws and the app stays open.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = psArgs,
                UseShellExecute = true,
                Verb = "runas",                 // pide elevación (UAC)
                WindowStyle = ProcessWindowStyle.Normal
            });
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(owner,
                $"No se inició la actualización. Se requiere permiso de administrador para reemplazar los archivos.\n\n{ex.Message}",
                "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // ── Cerrar la app para liberar los archivos ─────────────────────────
        AppLogger.Info($"[ActualizadorService] aplicando v{info.Version}: helper elevado lanzado, cerrando la app.");
        // Exit only happens once the elevated script has started; every earlier failure returns
        // with the installation untouched.
        Application.Exit();

        // Watchdog: Application.Exit() es cooperativo y no garantiza que el proceso
        // termine; un cierre atascado dejaría los archivos bloqueados para robocopy.
        // Tras un margen generoso se fuerza el cierre.
        _ = Task.Run(async () =>
        {
            // The 15 s margin is well inside the script's 120 s wait, so the forced exit happens
            // before the script stops waiting.
            await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            try { AppLogger.Warn("[ActualizadorService] la app seguía abierta 15 s después de aceptar la actualización: se fuerza el cierre para no dejar los archivos bloqueados."); } catch { }
            Environment.Exit(0);
        });
    }

    // ---------------- helpers ----------------

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Best-effort cleanup: a failed delete is ignored and never replaces the error already
    /// reported.
    /// </summary>
    private static void TryDeleteFile(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
}

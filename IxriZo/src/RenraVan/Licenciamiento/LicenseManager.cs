using System;
using System.IO;
using System.Threading.Tasks;

namespace RenraVan.Licenciamiento;

/// <summary>
/// Gestiona la licencia LOCAL de este equipo: la llave firmada <c>licencia.lic</c> y el estado
/// <c>estado.dat</c>. La validación completa la hace el servidor; esto evita esperarlo en cada inicio.
/// </summary>
/// <remarks>
/// Carpeta de estado: se usa la común
/// (<c>%ProgramData%\IxriZo</c>); si no es escribible, se cae a la del usuario. Siempre se
/// <em>lee</em> de ambas, para reencontrar licencias escritas por versiones o identidades previas.
/// </remarks>
public static class LicenseManager
{
    /// <summary>
    /// This limit, along with the clock tolerance, is passed to AvisoLicencia.JuzgarSinConexion
    /// when deciding offline use.
    /// </summary>
    private static readonly TimeSpan MaxOffline = TimeSpan.FromDays(15);
    // Si el reloj va hacia atrás más que esto, el equipo asume manipulación
    private static readonly TimeSpan ToleranciaReloj = TimeSpan.FromHours(6);

    private static string? _carpeta;
    private static bool _licenciaLeida;
    private static LicenciaArchivo? _licenciaCache;

    // Hallazgo de licencia inválida/vencida descubierto en la revalidación de segundo plano; se lee al
    // abrir la app para bloquearla en el próximo arranque (nunca durante la sesión en curso: no debe
    // revocar en caliente a un usuario que ya está trabajando).
    private static volatile string _mensajeInvalidacion = string.Empty;
    private static volatile bool _invalidadaEnSegundoPlano;

    /// <summary>
    /// The folder is worked out once, including the test write. Later writes go to the same place
    /// even if permissions change.
    /// </summary>
    private static string Carpeta => _carpeta ??= ResolverCarpeta();

    private static string ResolverCarpeta()
    {
        string comun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxriZo");
        if (CarpetaEscribible(comun)) return comun;

        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriZo");
        // The result is ignored on purpose: the user folder is returned even if the test write
        // fails, and later writes report or swallow their own errors.
        CarpetaEscribible(local);
        return local;
    }

    private static bool CarpetaEscribible(string carpeta)
    {
        try
        {
            Directory.CreateDirectory(carpeta);
            string prueba = Path.Combine(carpeta, ".w");
            File.WriteAllText(prueba, "1");
            File.Delete(prueba);
            return true;
        }
        catch { return false; }
    }

    private static string Archivo => Path.Combine(Carpeta, "licencia.lic");
    private static string Estado => Path.Combine(Carpeta, "estado.dat");

    /// <summary>Carpetas donde puede estar la licencia, sin crear ninguna (solo para lectura).</summary>
    private static string[] CarpetasCandidatas() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxriZo"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriZo"),
    };

    /// <summary>Ruta real de un archivo de estado: el que existe en cualquiera de las carpetas, o el de la carpeta de escritura.</summary>
    private static string RutaLectura(string nombre)
    {
        // The common folder is checked first, so a file left there wins over a newer copy in the
        // user folder.
        foreach (string c in CarpetasCandidatas())
        {
            string p = Path.Combine(c, nombre);
            try { if (File.Exists(p)) return p; } catch { }
        }
        return Path.Combine(Carpeta, nombre);
    }

    /// <summary>Licencia local (ya verificada y cacheada en memoria), o null si falta o es inválida. No comprueba el fingerprint; el chequeo de equipo está en <see cref="LicenciaLocalValida"/>.</summary>
    private static LicenciaArchivo? LicenciaLocal()
    {
        // The cache is not synchronized. Calls are assumed to come from the UI thread. The
        // background revalidation does not touch it.
        if (_licenciaLeida) return _licenciaCache;
        _licenciaLeida = true;
        try
        {
            string contenido = LicenseFile.Leer(RutaLectura("licencia.lic"));
            if (string.IsNullOrEmpty(contenido)) { _licenciaCache = null; return null; }
            // The assignment also caches a null when the signature check fails, so a bad file is
            // not re-read until OlvidarLicenciaLeida is called.
            return _licenciaCache = LicenseFile.LeerYVerificar(contenido, ClavesLicencia.ObtenerPublicaPem());
        }
        catch { _licenciaCache = null; return null; }
    }

    /// <summary>Fecha de vencimiento de la licencia local activada, o null si no hay licencia válida (no comprueba el fingerprint). Lo usa el chequeo de vencimiento próximo en el arranque.</summary>
    public static DateTime? FechaVencimientoLicencia() => LicenciaLocal()?.FechaVencimiento;

    /// <summary>Llave de licencia activada en este equipo, ya formateada (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX), o cadena vacía si no hay licencia válida. No comprueba el fingerprint.</summary>
    public static string LicenseKeyLocal()
    {
        string? k = LicenciaLocal()?.LicenseKey;
        return !string.IsNullOrWhiteSpace(k) ? LicenseKey.Formatear(k) : string.Empty;
    }

    /// <summary>
    /// Garantiza que este equipo tenga licencia vigente. Si no, abre la ventana de activación.
    /// Devuelve false si el operador cancela.
    /// </summary>
    /// <param name="forzarRevalidacionSincrona">Para Configuración / acción explícita del usuario.</param>
    public static bool AsegurarActivacion(ILicenciaService service, string version, bool forzarRevalidacionSincrona = false)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));

        string fingerprintActual = Fingerprint.Generar();

        // Fast start: a signed license for this machine that is still within the offline window
        // lets the app open at once. The server verdict arrives later and only flags the result
        // for the next start.
        if (!forzarRevalidacionSincrona)
        {
            LicenciaArchivo? localRapida = LeerLicenciaLocalVerificada(fingerprintActual);
            if (localRapida != null && OfflineValido(localRapida, out _))
            {
                RevalidarEnSegundoPlano(service, localRapida, fingerprintActual);
                return true;
            }
        }

        // Reached on a forced check or when the fast path failed. Here the server's answer
        // decides, and it blocks until it arrives.
        if (LicenciaLocalValida(service, fingerprintActual, out string motivo)) return true;

        using var ventana = new ActivacionClienteForm(service, version, motivo);
        // An OK result with no signed license is treated the same as a cancel.
        if (ventana.ShowDialog() == System.Windows.Forms.DialogResult.OK && ventana.Resultado?.LicenciaFirmada?.Length > 0)
        {
            // Guarda ANTES de soltar la licencia activa: así, si escribir falla, la anterior sigue intacta
            // en disco para el siguiente arranque, en lugar de perderse por haber soltado el estado en memoria.
            if (!GuardarLicencia(ventana.Resultado.LicenciaFirmada)) return false;
            GuardarServerTime(ventana.Resultado.ServerTimeUtc);
            OlvidarLicenciaLeida();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Abre la activación a pedido del usuario para reemplazar la licencia local válida
    /// (upgrade/downgrade). No es de arranque automático: sirve para botones de configuración/menú.
    /// Si se activa, limpia la invalidación pendiente de segundo plano.
    /// </summary>
    public static bool Reactivar(ILicenciaService service, string version, string motivo,
        System.Windows.Forms.IWin32Window? owner, out string claveActivada)
    {
        claveActivada = string.Empty;
        if (service == null) throw new ArgumentNullException(nameof(service));
        using var ventana = new ActivacionClienteForm(service, version, motivo);
        if (ventana.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK
            || string.IsNullOrEmpty(ventana.Resultado?.LicenciaFirmada)) return false;
        // Guarda ANTES de soltar la licencia activa (mismo criterio que AsegurarActivacion): si falla, queda intacta.
        if (!GuardarLicencia(ventana.Resultado.LicenciaFirmada)) return false;
        GuardarServerTime(ventana.Resultado.ServerTimeUtc);
        OlvidarLicenciaLeida();
        // The new license replaces the one the background check flagged, so the pending block must
        // not carry over.
        _mensajeInvalidacion = string.Empty;
        _invalidadaEnSegundoPlano = false;
        claveActivada = ventana.ClaveActivada;
        return true;
    }

    /// <summary>Invalida la cache de memoria (tras reemplazar licencia.lic) para que la próxima lectura relea disco.</summary>
    private static void OlvidarLicenciaLeida()
    {
        _licenciaLeida = false;
        _licenciaCache = null;
    }

    /// <summary>Última fecha (hora local, día calendario) en que se avisó del vencimiento próximo, o null si nunca.</summary>
    public static DateTime? UltimoAvisoVencimiento()
    {
        try
        {
            string ruta = Path.Combine(Carpeta, "aviso_vencimiento.dat");
            if (!File.Exists(ruta)) return null;
            return DateTime.TryParseExact(File.ReadAllText(ruta).Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        }
        catch { return null; }
    }

    /// <summary>Registra que ya se avisó en esta fecha local (un solo aviso por día calendario).</summary>
    public static void MarcarAvisoVencimiento(DateTime hoyLocal)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Path.Combine(Carpeta, "aviso_vencimiento.dat"), hoyLocal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// True si una revalidación de segundo plano detectó que la licencia ya no es válida (vencida, rol
    /// final, etc.). El llamador debe preguntar al operador, antes de los servicios, si quiere
    /// reactivar con otra licencia, y bloquear la app si no.
    /// </summary>
    public static bool HayInvalidacionPendiente(out string mensaje)
    {
        mensaje = _mensajeInvalidacion;
        return _invalidadaEnSegundoPlano;
    }

    /// <summary>
    /// Revalida la licencia contra el servidor sin bloquear el arranque de la app. Si lo hace:
    /// - OK: refresca server_time (destraba el control de offline), sin más efecto.
    /// - ERROR_CONEXION: deja la licencia local intacta (el reloj sigue corriendo, no la redatamos).
    /// - Otro fallo del servidor: la activación existe pero es inválida/vencida/duplicada; se marca
    ///   para que el próximo arranque informe y, si el operador lo confirma, bloquee el uso.
    /// </summary>
    private static void RevalidarEnSegundoPlano(ILicenciaService service, LicenciaArchivo lic, string fingerprintActual)
    {
        _ = Task.Run(() =>
        {
            try
            {
                ResultadoActivacion r = service.Revalidar(lic.LicenseKey, fingerprintActual);
                if (r.EsExito)
                {
                    GuardarServerTime(r.ServerTimeUtc);
                    return;
                }
                // A connection failure says nothing about the license itself, so it does not mark
                // anything.
                if (r.Codigo == "ERROR_CONEXION") return;
                _mensajeInvalidacion = r.Mensaje;
                _invalidadaEnSegundoPlano = true;
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The license stays valid for this session and the
                // offline window keeps counting.
                IxriZo.Helpers.AppLogger.Debug("[LicenseManager] revalidación diferida: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Lee y verifica la licencia local, impidiendo que un archivo de otro equipo pueda cargarse.
    /// Lo compartimos con la rama offline para no duplicar el chequeo de firma + fingerprint.
    /// </summary>
    private static LicenciaArchivo? LeerLicenciaLocalVerificada(string fingerprintActual)
    {
        string contenido;
        try { contenido = LicenseFile.Leer(RutaLectura("licencia.lic")); }
        catch { BorrarLicenciaLocal(); return null; }
        if (string.IsNullOrEmpty(contenido)) return null;

        LicenciaArchivo? local = LicenseFile.LeerYVerificar(contenido, ClavesLicencia.ObtenerPublicaPem());
        // Both checks are required: a correctly signed file from another machine fails the
        // fingerprint comparison. The comparison ignores case, even though Generar always produces
        // uppercase hex.
        if (local == null || !string.Equals(local.Fingerprint, fingerprintActual, StringComparison.OrdinalIgnoreCase))
            return null;
        return local;
    }

    /// <summary>
    /// Persiste el <c>licencia.lic</c> recién emitido por el servidor. Devuelve false (con aviso) si
    /// no se pudo escribir: el llamador debe tratarlo como fallo de activación, no como éxito, o el
    /// estado en memoria y el de disco quedan contradictorios. Si hay un archivo preexistente (una
    /// licencia anterior del mismo equipo, por ejemplo al reactivar), un primer intento puede fallar
    /// por estar bloqueado; reintenta tras borrarlo antes de rendirse.
    /// </summary>
    private static bool GuardarLicencia(string contenidoFirmado)
    {
        try
        {
            LicenseFile.Guardar(Archivo, contenidoFirmado);
            return true;
        }
        catch (Exception exPrimero)
        {
            try
            {
                // Deletes in every candidate folder, not only the write folder, before trying one
                // more time.
                BorrarLicenciaLocal();
                LicenseFile.Guardar(Archivo, contenidoFirmado);
                return true;
            }
            catch
            {
                // The message shows the first exception, because the retry's error usually repeats
                // the same cause.
                System.Windows.Forms.MessageBox.Show(
                    "La licencia se activo, pero no se pudo guardar el archivo de licencia en:\n" + Archivo + "\n\n" + exPrimero.Message +
                    "\n\nRevise los permisos de esa carpeta o ejecute IxriZo con el mismo usuario de Windows.",
                    "IxriZo - Activacion", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
        }
    }

    /// <summary>
    /// Valida la licencia local contra el servidor (revalidar: documento + equipo + estado).
    /// Si hay red manda el servidor; si no, el respaldo offline acotado.
    /// </summary>
    private static bool LicenciaLocalValida(ILicenciaService service, string fingerprintActual, out string motivo)
    {
        motivo = string.Empty;
        LicenciaArchivo? local = LeerLicenciaLocalVerificada(fingerprintActual);
        if (local == null) return false;

        ResultadoActivacion r = service.Revalidar(local.LicenseKey, fingerprintActual);
        if (r.EsExito)
        {
            GuardarServerTime(r.ServerTimeUtc);
            return true;
        }
        // Solo si no hubo forma de hablar con el servidor vale la validación sin red
        if (r.Codigo == "ERROR_CONEXION") return OfflineValido(local, out motivo);

        motivo = IxriZo.Core.Licencias.AvisoLicencia.MotivoDelServidor(r.Mensaje);
        return false;
    }

    // Toda la decisión de offline vive en IxriZo.Core.Licencias.AvisoLicencia;
    // acá solo se cablea con la configuración real y el reloj del equipo.
    private static bool OfflineValido(LicenciaArchivo lic, out string motivo)
    {
        var juicio = IxriZo.Core.Licencias.AvisoLicencia.JuzgarSinConexion(
            DateTime.UtcNow, LeerServerTime(), lic.FechaVencimiento, MaxOffline, ToleranciaReloj);
        motivo = juicio.Motivo;
        return juicio.Valida;
    }

    /// <summary>Guarda la hora del servidor como ancla del control de clock-tamper, siempre en UTC (aun si el servidor devuelve un Local/Unspecified).</summary>
    private static void GuardarServerTime(DateTime? t)
    {
        try
        {
            // A null server time keeps the previous anchor instead of erasing it.
            if (t == null) return;
            Directory.CreateDirectory(Carpeta);
            // Written in round-trip format, which LeerServerTime parses with RoundtripKind.
            File.WriteAllText(Estado, t.Value.ToUniversalTime().ToString("o"));
        }
        catch { }
    }

    private static DateTime? LeerServerTime()
    {
        try
        {
            if (!File.Exists(Estado)) return null;
            // Unlike the license file, this reads only the write folder, not every candidate
            // folder.
            return DateTime.TryParse(File.ReadAllText(Estado).Trim(), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                ? t.ToUniversalTime() : null;
        }
        catch { return null; }
    }

    /// <summary>Borra la licencia local (en todas las carpetas candidatas) para reactivar.</summary>
    public static void BorrarLicenciaLocal()
    {
        foreach (string c in CarpetasCandidatas())
        {
            try { string f = Path.Combine(c, "licencia.lic"); if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }
}

using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Cajas;

/// <summary>
/// El aviso de los traspasos por recibir: cada tic del reloj pregunta qué aguarda a esta caja y, cuando hay algo nuevo por señalar, se lo entrega
/// a quien escucha para pintarlo. Consulta y avisa; no se queda con la lista.
///
/// La consulta corre en un hilo de fondo. Con un ciclo todavía en curso, el tic salta.
/// </summary>
internal sealed class TraspasosAviso : IDisposable
{
    /// <summary>
    /// Regular pause between checks, which is twenty seconds.
    /// </summary>
    public const int IntervaloMs = 20_000;
    /// <summary>
    /// The first check comes after two seconds, so a freshly opened window shows the count almost
    /// at once. AlTic then switches to IntervaloMs.
    /// </summary>
    public const int PrimerCicloMs = 2_000;
    public const string TituloGlobo = "Traspaso por recibir";

    /// <summary>Cuántos avisos viven a la vez. La memoria de lo ya anunciado es común a todos.</summary>
    private static int _vivos;
    /// <summary>
    /// A single lock guards both _vivos and _anunciados, because several instances share that
    /// memory.
    /// </summary>
    private static readonly object _memoria = new();

    /// <summary>
    /// Lo que ya se anunció y sigue pendiente. Lo que deja de estar pendiente se olvida y, al detenerse el último aviso, se vacía.
    /// </summary>
    private static readonly HashSet<int> _anunciados = new();

    private readonly Control _dueño;
    private readonly System.Windows.Forms.Timer _reloj;
    private readonly int _intervaloMs;
    /// <summary>
    /// This flag, _repetir and _detenido change through Interlocked and Volatile, because they are
    /// read both on the UI thread and from the background query.
    /// </summary>
    private int _enCurso;      // 1 mientras un ciclo está consultando; el siguiente tic salta sin encimarse
    private int _detenido;     // 1 una vez que el aviso se detuvo
    private int _repetir;      // 1 si se pidió una consulta mientras el ciclo estaba a la mitad
    private int _ticsSaltados;
    private int _fallasSeguidas;
    /// <summary>
    /// Starts at -1 so the first result, even a total of 0, counts as a change and the button gets
    /// painted.
    /// </summary>
    private int _totalAvisado = -1;
    private int _total;
    private bool _hayPorAnunciar;
    /// <summary>
    /// Last count and max id that were seen. The same pair on the next tick, with nothing left to
    /// announce, skips loading the list.
    /// </summary>
    private (int Total, int UltimoId)? _ultimaFirma;
    /// <summary>Si el texto del globo oculta el importe, según la política del retiro.</summary>
    private volatile bool _ocultaImportes;

    /// <summary>
    /// Hook for tests, run on the background thread just before the database is queried.
    /// </summary>
    internal Action? AntesDeConsultarParaPrueba;

    /// <summary>Cuántos traspasos aguardan a esta caja, por si el botón de la barra pide el dato sin esperar al siguiente tic.</summary>
    public int Total => Volatile.Read(ref _total);

    private bool Detenido => Volatile.Read(ref _detenido) == 1;

    /// <summary>
    /// Lo que entrega una consulta: <c>Total</c> es cuántos hay por recibir en esta caja y <c>Nuevos</c> los que aún no se habían anunciado.
    /// </summary>
    private sealed record Resultado(int Total, IReadOnlyList<TraspasoCajaService.Traspaso> Nuevos);

    /// <summary>El texto del globo: el importe, salvo que la política lo oculte, y quién lo manda.</summary>
    public string TextoGlobo(TraspasoCajaService.Traspaso t) => TextoGlobo(t, _ocultaImportes);

    /// <summary>
    /// With the invariant culture and this format, 1234.5 always renders as $1,234.50, whatever the
    /// machine's regional settings.
    /// </summary>
    internal static string TextoGlobo(TraspasoCajaService.Traspaso t, bool ocultaImportes) =>
        ocultaImportes
            ? $"Llegó un traspaso de {t.Origen}"
            : $"Llegó un traspaso de {t.Monto.ToString("$#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} de {t.Origen}";

    /// <summary>
    /// Called with the total and the new transfer, or null when only the count changed. Subscribers
    /// must accept a null second argument.
    /// </summary>
    public event Action<int, TraspasoCajaService.Traspaso>? CambioPorRecibir;

    private TraspasosAviso(Control dueño, int intervaloMs)
    {
        _dueño = dueño;
        // Clamped to at least 1, so an interval of zero or less never reaches the timer.
        _intervaloMs = Math.Max(1, intervaloMs);
        _reloj = new System.Windows.Forms.Timer();
    }

    /// <summary>Levanta el aviso sobre una ventana dueña; se detiene solo cuando esa ventana se cierra o se libera.</summary>
    public static TraspasosAviso Iniciar(Control dueño) => Iniciar(dueño, IntervaloMs, PrimerCicloMs);

    internal static TraspasosAviso Iniciar(Control dueño, int intervaloMs, int primerCicloMs)
    {
        ArgumentNullException.ThrowIfNull(dueño);
        var aviso = new TraspasosAviso(dueño, intervaloMs);
        aviso.Arrancar(Math.Max(1, primerCicloMs));
        return aviso;
    }

    private void Arrancar(int primerCicloMs)
    {
        lock (_memoria) _vivos++;
        // Both Disposed and FormClosed are hooked, so whichever happens first stops the notice.
        // Detener runs its work only once.
        _dueño.Disposed += AlLiberarseElDueño;
        if (_dueño is Form f) f.FormClosed += AlCerrarseElDueño;
        _reloj.Interval = primerCicloMs; // el primer ciclo llega pronto; después AlTic pone la cadencia normal
        _reloj.Tick += AlTic;
        _reloj.Start();
    }

    /// <summary>Texto del botón de la barra, con el número entre paréntesis.</summary>
    public static string TextoBoton(int total) => $"Traspasos por recibir ({total})";

    public void Detener()
    {
        // Only the first call goes on. Later calls return here, so _vivos is decremented once per
        // instance.
        if (Interlocked.Exchange(ref _detenido, 1) == 1) return;
        try
        {
            _reloj.Stop();
            _reloj.Tick -= AlTic;
            _reloj.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[TraspasosAviso] al detener el reloj: {ex.Message}");
        }

        try
        {
            _dueño.Disposed -= AlLiberarseElDueño;
            if (_dueño is Form f) f.FormClosed -= AlCerrarseElDueño;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[TraspasosAviso] al soltar la ventana: {ex.Message}");
        }

        lock (_memoria)
        {
            if (_vivos > 0) _vivos--;
            // The shared memory empties only when no notice is left alive. While one window lives,
            // the other windows keep what was announced.
            if (_vivos == 0) _anunciados.Clear();
        }
    }

    public void Dispose() => Detener();

    // FormClosed se engancha además de Disposed; Detener no se repite, así que el segundo aviso no hace nada.
    private void AlLiberarseElDueño(object? sender, EventArgs e) => Detener();
    private void AlCerrarseElDueño(object? sender, FormClosedEventArgs e) => Detener();

    private void AlTic(object? sender, EventArgs e)
    {
        // Tras el primer ciclo se pone la cadencia permanente.
        if (_reloj.Interval != _intervaloMs) _reloj.Interval = _intervaloMs;
        Tic();
    }

    /// <summary>
    /// Fire and forget. Correr catches its own failures, so the discarded task never carries an
    /// exception.
    /// </summary>
    internal void Tic() => _ = CicloAsync();

    internal int TicsSaltados => Volatile.Read(ref _ticsSaltados);

    internal Task? CicloEnCurso { get; private set; }

    /// <summary>Borra lo anunciado de la memoria compartida, para que una prueba no herede lo que anunció la anterior.</summary>
    internal static void OlvidarParaPrueba()
    {
        lock (_memoria) _anunciados.Clear();
    }

    /// <summary>
    /// Pide la consulta sin esperar al reloj. Si llega a la mitad de un ciclo, queda anotada y corre en cuanto ese termine, en vez de perderse.
    /// </summary>
    public Task ConsultarYa()
    {
        if (Detenido) return Task.CompletedTask;
        if (Volatile.Read(ref _enCurso) == 1)
        {
            Volatile.Write(ref _repetir, 1);
            // The repeat is only noted here. Correr's finally starts it once the current cycle
            // ends, and the caller awaits that current cycle.
            return CicloEnCurso ?? Task.CompletedTask;
        }

        return CicloAsync();
    }

    /// <summary>
    /// Un ciclo: consulta y avisa. Si ya hay uno corriendo, lo cuenta en <see cref="TicsSaltados"/> y devuelve el que está en curso.
    /// </summary>
    internal Task CicloAsync()
    {
        if (Detenido) return Task.CompletedTask;
        // Only one cycle at a time. A tic that finds one running is counted and skipped, not
        // queued.
        if (Interlocked.CompareExchange(ref _enCurso, 1, 0) != 0)
        {
            Interlocked.Increment(ref _ticsSaltados);
            return CicloEnCurso ?? Task.CompletedTask;
        }

        return CicloEnCurso = Correr();
    }

    private async Task Correr()
    {
        try
        {
            bool puedeRecibirUnClic = PuedeRecibirUnClic();
            // The focus check is taken before leaving the UI thread, because the control must be
            // read on its own thread. ConfigureAwait(true) brings Aplicar back to the UI thread to
            // raise events.
            var r = await Task.Run(() => Consultar(puedeRecibirUnClic)).ConfigureAwait(true);
            if (r is not null && !Detenido) Aplicar(r);
        }
        catch (Exception ex)
        {
            RegistrarFalla(ex);
        }
        finally
        {
            // Cleared before looking at _repetir. Otherwise the repeat cycle would see itself as
            // still running and skip.
            Volatile.Write(ref _enCurso, 0);
            // Una consulta pedida a la mitad del ciclo no se pierde: corre enseguida.
            if (Interlocked.Exchange(ref _repetir, 0) == 1 && !Detenido)
                _ = CicloAsync();
        }
    }

    /// <summary>
    /// Si la ventana dueña sigue viva, tiene su handle y puede tomar el foco.
    /// </summary>
    private bool PuedeRecibirUnClic()
    {
        try
        {
            return !_dueño.IsDisposed && _dueño.IsHandleCreated && _dueño.CanFocus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Lo que aguarda a esta caja y cuáles de eso aún no se han anunciado; <c>null</c> si este tic no tiene nada que entregar.</summary>
    private Resultado? Consultar(bool puedeRecibirUnClic)
    {
        try
        {
            var contexto = Program.ContextoEfectivo();
            // Without a valid register context, or without a register id, nothing is checked and
            // the previous state stays as it was.
            if (contexto.Estado != IxriZo.Core.Configuracion.EstadoCaja.Valida || contexto.IdCaja is not { } idCaja) return null;
            // En modo local no se consulta.
            if (ConexionRouter.EnModoLocal) return null;

            AntesDeConsultarParaPrueba?.Invoke();
            var firma = TraspasoCajaService.FirmaPorRecibir(idCaja);
            if (firma is null) return null;
            // Any query that answers ends the failure streak, so the next failure is logged as
            // Warn again.
            Interlocked.Exchange(ref _fallasSeguidas, 0);

            var fotografia = firma.Value;
            // With a matching count and max id, a transfer that was resolved and replaced by
            // another with a lower id would go unnoticed. Only a new higher id or a count change
            // triggers the full read.
            if (_ultimaFirma == fotografia && !_hayPorAnunciar) return null;

            // A count of 0 needs no list. It clears the shared memory for every window, not just
            // this one.
            if (fotografia.Item1 == 0)
            {
                // Se vació: nada de lo anunciado sigue pendiente.
                lock (_memoria) _anunciados.Clear();
                _ultimaFirma = fotografia;
                _hayPorAnunciar = false;
                return new Resultado(0, Array.Empty<TraspasoCajaService.Traspaso>());
            }

            var lista = TraspasoCajaService.PorRecibir(idCaja);
            // Si mientras tanto se pasó a modo local, este tic no entrega nada.
            if (ConexionRouter.EnModoLocal) return null;

            List<TraspasoCajaService.Traspaso> aAnunciar;
            bool quedaPorAnunciar;
            lock (_memoria)
            {
                // Drops from memory anything that is no longer pending here, so the set cannot
                // grow without bound.
                _anunciados.IntersectWith(lista.Select(t => t.IdTraspasoCaja));
                var nuevos = lista.Where(t => !_anunciados.Contains(t.IdTraspasoCaja)).ToList();
                // Ids are marked as announced only when a window can show the balloon. Otherwise
                // they would be lost without anyone having seen them.
                if (puedeRecibirUnClic)
                {
                    foreach (var t in nuevos) _anunciados.Add(t.IdTraspasoCaja);
                    aAnunciar = nuevos;
                    quedaPorAnunciar = false;
                }
                else
                {
                    // Sin ventana que reciba el clic no se marca nada: se recuerda aparte que hay algo por anunciar.
                    aAnunciar = new List<TraspasoCajaService.Traspaso>();
                    quedaPorAnunciar = nuevos.Count > 0;
                }
            }

            // La política decide si el texto del globo muestra el importe.
            if (aAnunciar.Count > 0) _ocultaImportes = RetiroPolitica.OcultaImportesAlCajero();
            // If something remains to announce, the next tic reads the list again even when the
            // signature has not changed.
            _hayPorAnunciar = quedaPorAnunciar;
            _ultimaFirma = fotografia;
            return new Resultado(lista.Count, aAnunciar);
        }
        catch (Exception ex)
        {
            RegistrarFalla(ex);
            return null;
        }
    }

    private void Aplicar(Resultado r)
    {
        if (_dueño.IsDisposed) return;

        // Comparing against the last total raised, not the last one read, avoids raising the same
        // count twice.
        bool totalCambio = r.Total != _totalAvisado;
        _totalAvisado = r.Total;
        Volatile.Write(ref _total, r.Total);

        if (r.Nuevos.Count == 0)
        {
            if (totalCambio) Disparar(r.Total, null); // p. ej. otra caja acaba de enviar: el cajero debe verlo sin esperar un clic
            return;
        }

        foreach (var t in r.Nuevos) Disparar(r.Total, t);
    }

    private void Disparar(int total, TraspasoCajaService.Traspaso? nuevo)
    {
        var suscritos = CambioPorRecibir;
        // The list is taken once into a local, so a subscriber that unsubscribes while running
        // does not break the loop.
        if (suscritos is null) return;
        // Cada suscriptor por separado: si uno falla, los demás se enteran igual.
        foreach (Action<int, TraspasoCajaService.Traspaso> alguien in suscritos.GetInvocationList())
        {
            try { alguien(total, nuevo!); }
            catch (Exception ex) { AppLogger.Warn($"[TraspasosAviso] quien escucha el aviso falló: {ex.Message}"); }
        }
    }

    private void RegistrarFalla(Exception ex)
    {
        // Una consola caída se repite cada tic: el primer fallo de la racha se anota como Warn y los siguientes como Debug para no ahogar el log.
        int falla = Interlocked.Increment(ref _fallasSeguidas);
        string msg = $"[TraspasosAviso] no se pudo preguntar qué hay por recibir (falla {falla} seguida; el próximo tic reintenta): {ex.Message}";
        // For example, with a database that is down for three tics, the first failure is logged as
        // Warn and the next two as Debug.
        if (falla == 1)
            AppLogger.Warn(msg);
        else
            AppLogger.Debug(msg);
    }
}

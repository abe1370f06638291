using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion;

/// <summary>
/// La BAJADA de la central hacia la tienda local: baja las tablas con clase de bajada,
/// reajusta las bandas de identidad de la tienda y recalcula los saldos de los clientes
/// y los topes de campaña que la bajada tocó.
/// </summary>
public static class SyncBajadaLocal
{
    public sealed class Resultado
    {
        public List<SyncEspejoService.ResultadoTabla> Tablas { get; init; } = [];

        public int SaldosRecalculados { get; init; }

        /// <summary>Si la cuenta final falló, el motivo.</summary>
        public string? ErrorSaldos { get; init; }

        public int AperturasTopes { get; init; }

        public int TopesRecalculados { get; init; }

        public int TopesSinApertura { get; init; }

        /// <summary>Si los topes fallaron, el motivo.</summary>
        public string? ErrorTopes { get; init; }

        /// <summary>Las tablas sin clase declarada.</summary>
        public IReadOnlyList<string> SinClase { get; init; } = [];

        /// <summary>
        /// Las tablas CON clase de bajada que el plan NO bajó, con la razón.
        /// </summary>
        public IReadOnlyList<(string Tabla, string Motivo)> NoBajanPorLlave { get; init; } = [];

        /// <summary>
        /// Sana ignores tables left without a class or skipped for their keys; only errors count.
        /// </summary>
        public bool Sana => ErrorSaldos == null && ErrorTopes == null
                            && Tablas.All(t => t.Error == null);
    }

    /// <summary>
    /// Las tablas que la bajada juzga seguras y las que quedan fuera sin clase.
    /// </summary>
    public static (List<string> Bajan, List<string> NoBajan) Planear(string csCentral,
        IEnumerable<string>? conBanda = null)
    {
        var plan = SyncEsquema.ResolverConClases(SyncDescubrimiento.Descubrir(csCentral));
        var filtro = SyncClases.FiltroBajada(ModoSync.BajadaTienda, conBanda);
        return (
            plan.Incluidas.Where(filtro).ToList(),
            plan.Excluidas.Where(e => e.Motivo == MotivoExclusion.SinClase).Select(e => e.Nombre).ToList());
    }

    /// <summary>
    /// Baja todas las tablas con clase de bajada hacia la tienda.
    /// </summary>
    public static Resultado Bajar(string csCentral, string csTienda, int idTienda, int lote = 5000,
        Action<string>? progreso = null, IReadOnlyCollection<string>? conBanda = null)
    {
        // Zero or negative ids are rejected because the store's identity band is derived from this
        // id.
        if (idTienda <= 0)
            throw new ArgumentException("La bajada necesita la tienda que recibe: de ella sale su banda de identidad.", nameof(idTienda));
        // Central and store being the same database would make the mirror write onto its own
        // source.
        if (ConexionRouter.MismaBaseDeDatos(csCentral, csTienda))
            throw new InvalidOperationException("La central y la tienda son la misma base de datos: no hay nada que bajar.");

        var (bajan, sinClase) = Planear(csCentral, conBanda);

        // Las tablas que no bajan por sus llaves no se callan: el motivo por tabla, en la traza.
        var acceso = SyncBajadaLlaves.Resolver(bajan, SyncDescubrimiento.LlavesForaneas(csTienda));
        var tablas = acceso.Bajan.ToList();
        foreach (var (tabla, motivo) in acceso.NoBajan)
            AppLogger.Info($"[SyncBajadaLocal] {tabla} no baja: {motivo}");

        int aperturasTopes = 0;
        string? errorTopes = null;
        // Campaign openings are ensured on the central side before the download, so the mirrored
        // PromocionesConsumo carries them; a failure here is recorded but does not stop the
        // download.
        if (tablas.Contains("PromocionesConsumo", StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var cnnCentral = new SqlConnection(csCentral);
                cnnCentral.Open();
                aperturasTopes = SyncRecalculoTopes.AsegurarAperturas(cnnCentral).Aperturas;
            }
            catch (Exception ex)
            {
                errorTopes = $"apertura en la central: {ex.Message}";
                AppLogger.Warn($"[SyncBajadaLocal] apertura de los topes de campaña: {ex.Message}");
            }
        }

        var opciones = new SyncEspejoService.OpcionesBajada
        {
            IdTiendaDestino = idTienda,
            SoloLoAjeno = SyncClases.FiltroBajadaSoloAjeno(ModoSync.BajadaTienda),
            ColumnasQueNoBajan = SyncClases.ColumnasQueNoBajan,
            ColumnasQueNoSeActualizan = SyncClases.ColumnasQueNoSeActualizan,
            MarcarMotor = true,
            AnularSinPadre = acceso.SeAnulanSiFalta,
            ExigirColumnas = true
        };

        var r = SyncEspejoService.Espejar(csCentral, csTienda, lote, progreso, tablas, opciones);

        // La bajada escribió encima de la identidad de la tienda; se reclampa al cerrar.
        try { SyncProvision.ReclamparBandasIdentidadLocal(csTienda, idTienda, SyncClases.TablasConBanda(conBanda)); }
        catch (Exception ex) { AppLogger.Warn($"[SyncBajadaLocal] re-clamp de bandas: {ex.Message}"); }

        // Duplicated customers across tables collapse here, so each balance is recalculated once.
        var clientesTocados = new HashSet<long>(r.SelectMany(tabla => tabla.ClientesTocados));

        int saldos = 0;
        string? errorSaldos = null;
        if (clientesTocados.Count > 0)
        {
            try
            {
                using var cnnTienda = new SqlConnection(csTienda);
                cnnTienda.Open();
                saldos = SyncRecalculoSaldos.RecalcularClientes(cnnTienda, clientesTocados, asentarSaldoInicial: false);
            }
            catch (Exception ex)
            {
                errorSaldos = ex.Message;
                AppLogger.Warn($"[SyncBajadaLocal] saldo de clientes: {ex.Message}");

                // El libro MovimientosClientes ya bajó y quedó marcado: se regresa su marca a
                // cero para que la siguiente bajada lo vuelva a pedir.
                try
                {
                    using var cnnTienda = new SqlConnection(csTienda);
                    cnnTienda.Open();
                    // Resetting the watermark to zero makes the next download fetch the whole
                    // ledger again, so the balances get another chance to be recalculated.
                    SyncDb.GuardarMarca(cnnTienda, null, "MovimientosClientes", "espejo", SyncMarcaAgua.Cero, 0);
                }
                catch (Exception ex2)
                {
                    AppLogger.Warn($"[SyncBajadaLocal] no se pudo regresar la marca del libro: {ex2.Message}");
                }
            }
        }

        // El recálculo de topes corre AL FINAL, después de la bajada.
        int ajustados = 0, sinApertura = 0;
        // Each key is a (char, int) pair gathered from every table; duplicates collapse.
        var promoTocados = new HashSet<(char, int)>(r.SelectMany(tabla => tabla.TopesTocados));
        if (promoTocados.Count > 0)
        {
            try
            {
                using var cnnTienda = new SqlConnection(csTienda);
                cnnTienda.Open();
                var rec = SyncRecalculoTopes.RecalcularEnTienda(cnnTienda, promoTocados);
                ajustados = rec.Ajustados;
                sinApertura = rec.SinApertura;
            }
            catch (Exception ex)
            {
                // Errors are joined with " | ", so an opening error from earlier is kept alongside
                // this one.
                errorTopes = (errorTopes == null ? "" : errorTopes + " | ") + $"recálculo en la tienda: {ex.Message}";
                AppLogger.Warn($"[SyncBajadaLocal] tope de campaña: {ex.Message}");

                // Igual que con el saldo: se regresa a cero la marca de PromocionesConsumo para
                // que la siguiente bajada lo vuelva a pedir.
                try
                {
                    using var cnnTienda = new SqlConnection(csTienda);
                    cnnTienda.Open();
                    // Resetting the watermark to zero makes the next download fetch the
                    // PromocionesConsumo ledger again, so the campaign caps are recomputed.
                    SyncDb.GuardarMarca(cnnTienda, null, "PromocionesConsumo", "espejo", SyncMarcaAgua.Cero, 0);
                }
                catch (Exception ex2)
                {
                    AppLogger.Warn($"[SyncBajadaLocal] no se pudo regresar la marca del libro de topes: {ex2.Message}");
                }
            }
        }

        return new Resultado
        {
            Tablas = r,
            SaldosRecalculados = saldos,
            ErrorSaldos = errorSaldos,
            SinClase = sinClase,
            AperturasTopes = aperturasTopes,
            TopesRecalculados = ajustados,
            TopesSinApertura = sinApertura,
            ErrorTopes = errorTopes,
            NoBajanPorLlave = acceso.NoBajan
        };
    }
}

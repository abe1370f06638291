/*
 * Splits identity values into per-store bands above a fixed base, with one layout for INT keys and
 * one for BIGINT, and maps ids back to their store. The two target helpers pick a value for an
 * identity that has left its band.
 */
namespace IxriZo.Core.Sincronizacion;

public static class SyncBandas {
    public const long BaseInt = 1_050_000_000L;
    public const long TamanoInt = 4_000_000L;
    public const long BaseBigInt = 1_000_000_000_000L;
    public const long TamanoBigInt = 1_000_000_000L;

    public static long Inicio(int idTienda, bool pkEsBigInt) {
        if (idTienda <= 0) throw new ArgumentException("IdTienda debe ser positivo.");
        if (pkEsBigInt) return BaseBigInt + (long)idTienda * TamanoBigInt;
        // Store 1 gets 1,054,000,000 to 1,057,999,999, and store 273 is the last whose band ends
        // within int.MaxValue.
        long inicio = BaseInt + (long)idTienda * TamanoInt;
        if (inicio + TamanoInt - 1 > int.MaxValue)
            throw new ArgumentException(
                $"IdTienda {idTienda} rebasa el rango de bandas INT (máx ~{273} tiendas).");
        return inicio;
    }

    public static long Fin(int idTienda, bool pkEsBigInt) =>
        Inicio(idTienda, pkEsBigInt) + (pkEsBigInt ? TamanoBigInt : TamanoInt) - 1;

    public static bool EsIdDeBandaLocal(long id, bool pkEsBigInt) =>
        id >= (pkEsBigInt ? BaseBigInt : BaseInt);

    public static int? TiendaDe(long id, bool pkEsBigInt) {
        long baseBanda = pkEsBigInt ? BaseBigInt : BaseInt;
        long tamano = pkEsBigInt ? TamanoBigInt : TamanoInt;
        // Band index 0 belongs to no store, since Inicio only accepts positive ids; 1,055,000,000
        // gives 5,000,000 / 4,000,000 = 1.
        if (id < baseBanda + tamano) return null;
        long idx = (id - baseBanda) / tamano;
        if (idx > int.MaxValue) return null;
        if (!pkEsBigInt && baseBanda + (idx + 1) * tamano - 1 > int.MaxValue) return null;
        return (int)idx;
    }

    public static int? TiendaPorMayoria(IEnumerable<int> votos) {
        if (votos is null) return null;
        List<int> lista = votos.ToList();
        if (lista.Count == 0) return null;
        var mejor = lista.GroupBy(v => v).OrderByDescending(g => g.Count()).First();
        // Needs a strict majority: [3, 3, 5] yields 3, while [3, 5] or any tie yields null.
        return mejor.Count() * 2 <= lista.Count ? null : mejor.Key;
    }

    /// <summary>
    /// Null means the identity is still inside the band; otherwise it is the highest id already in
    /// the band, or the band's start.
    /// </summary>
    public static long? ObjetivoReclampLocal(long identActual, long? maxEnBandaPropia,
        int idTienda, bool pkEsBigInt) =>
        identActual > Fin(idTienda, pkEsBigInt)
            ? maxEnBandaPropia ?? Inicio(idTienda, pkEsBigInt)
            : null;

    public static long? ObjetivoReclampAzure(long identActual, long? maxNativo, bool pkEsBigInt) =>
        identActual >= (pkEsBigInt ? BaseBigInt : BaseInt)
            ? maxNativo ?? 0
            : null;
}

namespace IxriZo.Core.Contabilidad;

public sealed record CuentasPartesRelacionadas(string Deudores, string Acreedores);

public sealed record PolizasCruzadas(
    IReadOnlyList<PartidaIngreso> LibroDocumento,
    IReadOnlyList<PartidaIngreso> LibroDinero,
    string Motivo)
{
    /// <summary>Hay póliza en los dos libros.</summary>
    public bool Emite => LibroDocumento.Count > 0 && LibroDinero.Count > 0;
}

/// <summary>
/// Cruza la razón social del documento con la razón social del dinero: cada póliza se parte
/// en una parte por razón social y en medio queda la cuenta de partes relacionadas (activo o
/// pasivo). Función pura: no toca cuentas, libros ni consultas.
/// </summary>
public static class CruceRazonSocial
{
    public const string RolDeudores = "DEUDORES_PARTES_RELACIONADAS";
    public const string RolAcreedores = "ACREEDORES_PARTES_RELACIONADAS";

    /// <summary>
    /// Cada partida se clasifica por su cuenta: las de dinero (las que <paramref name="esDinero"/>
    /// reconoce) se asientan donde está el dinero y las demás en el otro libro; en el libro del
    /// documento, cada movimiento de dinero se sustituye por la cuenta de partes relacionadas.
    /// </summary>
    public static PolizasCruzadas Partir(
        IReadOnlyList<PartidaIngreso> partidas,
        Func<PartidaIngreso, bool> esDinero,
        CuentasPartesRelacionadas cuentas,
        string razonDocumento,
        string razonDinero)
    {
        if (partidas is null || partidas.Count == 0)
            return new PolizasCruzadas([], [], "No hay póliza que partir.");

        // `esDinero` runs again in the loop below, so it must give the same answer for the same
        // entry both times.
        var dinero = partidas.Where(esDinero).ToList();
        if (dinero.Count == 0)
            return new PolizasCruzadas([], [], "La operación no movió dinero: no hay nada que una razón social haya hecho por la otra.");

        var faltantes = new List<string>();
        if (string.IsNullOrWhiteSpace(cuentas?.Deudores)) faltantes.Add(RolDeudores + " (107.03)");
        if (string.IsNullOrWhiteSpace(cuentas?.Acreedores)) faltantes.Add(RolAcreedores + " (205.04)");
        // Any failure returns both books empty, which makes `Emite` false, so nothing is posted to
        // either entity.
        if (faltantes.Count > 0)
            return new PolizasCruzadas([], [], "La operación cruza dos razones sociales y falta la cuenta de " + string.Join(" y de ", faltantes)
                + ". Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya; mientras tanto no se asienta en ninguno de los dos libros.");

        var deudores = cuentas!.Deudores!.Trim();
        var acreedores = cuentas.Acreedores!.Trim();

        // Las de dinero se abren en dos cargos y abonos: la parte del documento, la cuenta de
        // partes relacionadas, y la parte del dinero. Si cuadran por separado, la suma entera cuadra.
        var libroDocumento = new List<PartidaIngreso>();
        foreach (var p in partidas)
        {
            // In the document book each money entry is swapped for a related-party entry of the
            // same side and amount, so the document book balances exactly when the original entry
            // did. A bank debit of 100 becomes a receivable debit of 100.
            if (!esDinero(p)) { libroDocumento.Add(p); continue; }
            // This and the next check are independent, so an entry carrying both a debit and a
            // credit yields two related-party entries.
            if (p.Cargo > 0) // entró dinero: lo recibió la razón social del dinero, por cuenta de la del documento
            {
                libroDocumento.Add(new PartidaIngreso(deudores, "Lo recibió " + razonDinero + " — " + p.Concepto, p.Cargo, 0));
            }
            if (p.Abono > 0) // salió dinero: lo pagó la del dinero por cuenta de la del documento
            {
                libroDocumento.Add(new PartidaIngreso(acreedores, "Lo pagó " + razonDinero + " — " + p.Concepto, 0, p.Abono));
            }
        }

        var libroDinero = new List<PartidaIngreso>();
        // Each money entry is paired with an equal counterpart, so this book balances whatever the
        // non-money entries hold. For example, a bank debit of 100 gets a related-party payable
        // credit of 100.
        foreach (var p in dinero)
        {
            libroDinero.Add(p);
            if (p.Cargo > 0) // entró dinero: se le debe a la del documento
            {
                libroDinero.Add(new PartidaIngreso(acreedores, "Recibido por cuenta de " + razonDocumento, 0, p.Cargo));
            }
            if (p.Abono > 0) // salió dinero: la del documento lo debe
            {
                libroDinero.Add(new PartidaIngreso(deudores, "Pagado por cuenta de " + razonDocumento, p.Abono, 0));
            }
        }

        if (!Cuadra(libroDocumento) || !Cuadra(libroDinero))
            return new PolizasCruzadas([], [], "Al partir la póliza entre las dos razones sociales una de las dos no cuadra. No se emite.");

        return new PolizasCruzadas(libroDocumento, libroDinero,
            $"Cruza dos razones sociales: el documento se asienta en {razonDocumento} y el dinero en {razonDinero}, cada uno "
            + "contra la cuenta de partes relacionadas.");
    }

    /// <summary>
    /// Treats a book as balanced when debits minus credits, rounded to two decimals, is under half
    /// a cent, so 100.004 against 100.00 passes and 100.01 against 100.00 fails.
    /// </summary>
    private static bool Cuadra(IReadOnlyList<PartidaIngreso> ps)
        => Math.Abs(Math.Round(ps.Sum(p => p.Cargo) - ps.Sum(p => p.Abono), 2)) < 0.005m;
}

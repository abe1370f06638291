using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Reparto a mano de la propina de un corte: el admin puede mover la propina entre los del corte.
/// Esta clase es pura y no sabe nada de SQL: solo valida el ajuste antes de grabarlo.
/// </summary>
public static class AjusteRepartoPropina
{
    /// <summary>Modo de la fila de ajuste.</summary>
    public const string Modo = "Ajuste";

    /// <summary>Largo mínimo del motivo.</summary>
    public const int MotivoMinimo = 10;

    /// <summary>Largo máximo del motivo.</summary>
    public const int MotivoMaximo = 300;

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The invariant culture keeps messages the same on any machine. For example, 1234.5 becomes
    /// «$1,234.50».
    /// </summary>
    private static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>El renglón del ajuste para un empleado: positivo = le aumenta lo que ya le tocó; negativo = se lo quita.</summary>
    public readonly record struct Linea(int IdUsuario, decimal Importe);

    /// <summary>Resultado de validar un ajuste: dice si se puede grabar ANTES de escribir nada, y por qué.</summary>
    public sealed record Veredicto(bool Procede, string Motivo, IReadOnlyList<Linea> Lineas, decimal Neto)
    {
        /// <summary>Suma de los renglones positivos.</summary>
        public decimal AFavor => Lineas.Where(l => l.Importe > 0).Sum(l => l.Importe);

        /// <summary>Suma de los renglones negativos, en positivo.</summary>
        public decimal EnContra => -Lineas.Where(l => l.Importe < 0).Sum(l => l.Importe);
    }

    /// <summary>
    /// Valida un ajuste sin escribir nada. Reglas: el motivo debe tener un largo razonable; al menos un
    /// renglón debe cambiar algo; a nadie se le quita más de lo que recibió de ese corte; y lo repartido
    /// con el ajuste nunca pasa de la propina del corte.
    /// </summary>
    /// <param name="lineas">Lo que se le suma o se le resta a cada empleado.</param>
    /// <param name="motivo">Por qué se ajusta.</param>
    /// <param name="propinaDelCorte">Propina total del corte.</param>
    /// <param name="recibidoPorEmpleado">Por empleado, lo que ya recibió de este corte.</param>
    /// <param name="nombre">Solo para armar el mensaje; sin nombre dice «el empleado 7».</param>
    public static Veredicto Validar(IEnumerable<Linea>? lineas, string? motivo,
        decimal propinaDelCorte,
        IReadOnlyDictionary<int, decimal>? recibidoPorEmpleado,
        Func<int, string>? nombre = null)
    {
        // A null or empty name from the callback falls back to «el empleado {id}».
        string Quien(int id) => nombre?.Invoke(id) is { Length: > 0 } n ? n : $"el empleado {id}";

        var vacio = Array.Empty<Linea>();
        var recibido = recibidoPorEmpleado ?? new Dictionary<int, decimal>();
        // Ids of 0 or less are dropped. Repeated ids are summed and then rounded. Net zeros are
        // removed, so (7, 50) and (7, -50) disappear. Sorting gives a stable order for saving.
        var depurado = (lineas ?? Enumerable.Empty<Linea>()).Where(l => l.IdUsuario > 0)
            .GroupBy(l => l.IdUsuario).Select(g => new Linea(g.Key, R(g.Sum(x => x.Importe)))).Where(l => l.Importe != 0)
            .OrderBy(l => l.IdUsuario).ToList();

        // The motive is trimmed before counting, so padding with spaces does not reach the
        // minimum.
        var txt = (motivo ?? "").Trim();
        if (txt.Length < MotivoMinimo)
            return new Veredicto(false,
                $"Escriba por qué se ajusta el reparto (al menos {MotivoMinimo} letras): es lo que va a explicar el " +
                "ajuste en la bitácora y en la póliza. No se registró nada.", vacio, 0);
        if (txt.Length > MotivoMaximo)
            return new Veredicto(false, $"El motivo pasa de {MotivoMaximo} letras; acórtelo. No se registró nada.", vacio, 0);
        // Checked after the motive, so a short motive is reported even when the lines are empty.
        if (depurado.Count == 0)
            return new Veredicto(false,
                "El ajuste no le cambia nada a nadie: capture al menos un importe a favor o en contra. No se registró nada.", vacio, 0);

        // A nadie se le quita más de lo que le tocó de ESTE corte.
        foreach (var r in depurado.Where(x => x.Importe < 0))
        {
            // An employee missing from the dictionary counts as having received 0, so any
            // deduction from them is rejected.
            var le = R(recibido.TryGetValue(r.IdUsuario, out var v) ? v : 0);
            if (-r.Importe > le)
                return new Veredicto(false,
                    $"A {Quien(r.IdUsuario)} se le quitarían {Pesos(-r.Importe)} y de este corte ha recibido {Pesos(le)}: " +
                    "no se le puede quitar más de lo que recibió. No se registró nada.", vacio, 0);
        }

        // This is the net of all lines, so deductions offset additions. For example, +100 and -40
        // give 60.
        var aFavor = R(depurado.Sum(l => l.Importe));
        var yaRepartido = R(recibido.Values.Sum());
        var propina = R(propinaDelCorte);
        // With a tip of 1000, 900 already handed out and a net of 60, the total is 960, which is
        // allowed. A net of 101 would give 1001 and be rejected. A negative net always passes this
        // check.
        if (yaRepartido + aFavor > propina)
            return new Veredicto(false,
                $"Con este ajuste se repartirían {Pesos(yaRepartido + aFavor)} y la propina del corte es de {Pesos(propina)} " +
                $"(ya se repartieron {Pesos(yaRepartido)}): nunca se reparte más de la propina del " +
                "corte. No se registró nada.", vacio, 0);

        // Only a passing verdict carries lines. Every rejection returns an empty list and a net of
        // 0.
        return new Veredicto(true, string.Empty, depurado, aFavor);
    }
}

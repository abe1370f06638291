using System.Text;

namespace IxriZo.Core.Cajas;

/// <summary>
/// Los tipos de movimiento de caja de la semilla, con su signo, su orden y sus banderas de rubro,
/// y el SQL que los siembra en una tabla vacía.
/// </summary>
public static class TipoMovimientoCaja
{
    /// <summary>Las filas sembradas, con su signo y su orden.</summary>
    public sealed class Semilla
    {
        public Semilla(
            string nombre, short signo, int orden,
            bool esPagoVenta = false, bool esCambio = false, bool esRetiro = false,
            bool esIncremento = false, bool esDevolucion = false, bool esGasto = false,
            bool esCobranza = false, bool esFondoInicial = false)
        {
            Nombre = nombre;
            Signo = signo;
            Orden = orden;
            EsPagoVenta = esPagoVenta;
            EsCambio = esCambio;
            EsRetiro = esRetiro;
            EsIncremento = esIncremento;
            EsDevolucion = esDevolucion;
            EsGasto = esGasto;
            EsCobranza = esCobranza;
            EsFondoInicial = esFondoInicial;
        }

        public string Nombre { get; }
        public short Signo { get; }
        public int Orden { get; }
        // Las banderas de rubro; un tipo puede llevar MÁS DE UNA.
        public bool EsPagoVenta { get; }
        public bool EsCambio { get; }
        public bool EsRetiro { get; }
        public bool EsIncremento { get; }
        public bool EsDevolucion { get; }
        public bool EsGasto { get; }
        public bool EsCobranza { get; }
        public bool EsFondoInicial { get; }
    }

    /// <summary>
    /// El SQL que inserta las semillas en <paramref name="tabla"/> si la tabla está vacía.
    /// </summary>
    public static string SqlSemilla(string tabla)
    {
        // Seeding runs only on an empty table, so running it again never duplicates rows or
        // overwrites edited ones.
        var sql = new StringBuilder();
        sql.Append("IF NOT EXISTS (SELECT 1 FROM ").Append(tabla).Append(")\nBEGIN\n");
        sql.Append("    INSERT INTO ").Append(tabla)
            .Append(" (Nombre, Signo, Orden, EsPagoVenta, EsCambio, EsRetiro, EsIncremento, EsDevolucion, EsGasto, EsCobranza, Activo)\n");
        sql.Append("    VALUES\n");

        for (var i = 0; i < Semillas.Count; i++)
        {
            var s = Semillas[i];
            // Order must match the column list above; the fund flag has no column and is not
            // written.
            var banderas = string.Join(", ",
                Bit(s.EsPagoVenta), Bit(s.EsCambio), Bit(s.EsRetiro), Bit(s.EsIncremento),
                Bit(s.EsDevolucion), Bit(s.EsGasto), Bit(s.EsCobranza));
            // The last row closes the statement with a semicolon; the others use commas, as one
            // multi-row VALUES list requires.
            var fin = i == Semillas.Count - 1 ? ";\n" : ",\n";

            // Single quotes in the name are doubled so the literal stays valid in SQL.
            sql.Append("        (N'").Append(s.Nombre.Replace("'", "''")).Append("', ")
                .Append(s.Signo).Append(", ")
                .Append(s.Orden).Append(", ")
                .Append(banderas).Append(", 1)")
                .Append(fin);
        }

        sql.Append("END;\n");
        return sql.ToString();
    }

    /// <summary>
    /// Flags are written as 1 or 0 for bit columns.
    /// </summary>
    private static string Bit(bool v) => v ? "1" : "0";

    /// <summary>
    /// Los tipos sembrados, en su orden.
    /// </summary>
    public static IReadOnlyList<Semilla> Semillas { get; } = new List<Semilla>
    {
        new Semilla("Pago de venta",        1,   10, esPagoVenta: true),
        new Semilla("Cambio entregado",    -1,   20, esCambio: true),
        new Semilla("Incremento",           1,   30, esIncremento: true),
        new Semilla("Retiro",              -1,   40, esRetiro: true),
        new Semilla("Devolución",          -1,   50, esDevolucion: true),
        new Semilla("Gasto",               -1,   60, esRetiro: true, esGasto: true),
        new Semilla("Cobranza",             1,   70, esIncremento: true, esCobranza: true),
    };

    /// <summary>
    /// El tipo de la apertura del turno, aparte de las semillas.
    /// </summary>
    public static Semilla FondoInicial { get; }
        = new("Fondo inicial", 1, 5, esFondoInicial: true);
}

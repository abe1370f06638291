using System.Data;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Compras;

namespace IxriZo.Consultas;

/// <summary>
/// Traduce el detalle plano de documentos a la hoja de antigüedad, usando el motor compartido
/// de envejecimiento: los tramos por fecha, el saldo a favor aparte y la fecha de corte.
/// Es lógica pura sobre un DataTable, separada del diálogo.
/// </summary>
internal static class AntiguedadSaldoUi
{
    /// <summary>
    /// De qué lado está la cuenta: cliente o proveedor. Cada uno tiene su propia clasificación
    /// de naturaleza.
    /// </summary>
    public enum Libro { Clientes, Proveedores }

    /// <summary>
    /// Etiqueta para el reporte: la línea «> 90» se muestra como «Mas de 90» y lo demás queda
    /// como está.
    /// </summary>
    private static string Titulo(string etiqueta) => etiqueta == "> 90" ? "Mas de 90" : etiqueta;

    /// <summary>
    /// Dirección del asiento para el envejecimiento (<c>true</c> carga saldo, <c>false</c> lo
    /// abona) a partir del concepto y el tipo de movimiento. Si la clasificación no da un lado,
    /// el resultado queda indefinido.
    /// </summary>
    internal static bool? Direccion(Libro libro, string concepto, string tipoMovimiento)
        => libro == Libro.Proveedores
            ? CuentasPagarSaldoCalculo.Clasificar(concepto, tipoMovimiento) switch
            {
                CuentasPagarSaldoCalculo.Naturaleza.Cargo => true,
                CuentasPagarSaldoCalculo.Naturaleza.Abono => false,
                _ => null
            }
            : CobranzaSaldoCalculo.Clasificar(concepto, tipoMovimiento) switch
            {
                CobranzaSaldoCalculo.Naturaleza.Cargo => true,
                CobranzaSaldoCalculo.Naturaleza.Abono => false,
                _ => null
            };

    /// <summary>
    /// Un renglón por tercero, agrupado por <paramref name="colClave"/>.
    ///
    /// <para>
    /// <b>Extras</b> son columnas adicionales del detalle que se copian al renglón desde la
    /// primera fila del grupo, si existen en la tabla de origen.
    /// </para>
    /// </summary>
    public static DataTable Envejecer(
        DataTable crudo, DateTime corte,
        string colClave, string colNombre, string tituloNombre,
        string colOrden,
        Libro libro,
        bool incluirPorVencer = false,
        IReadOnlyList<string>? extras = null)
    {
        var etiquetas = AntiguedadSaldoCalculo.Etiquetas(incluirPorVencer: incluirPorVencer);
        var tabla = new DataTable();
        tabla.Columns.Add(tituloNombre, typeof(string));
        tabla.Columns.Add("Saldo", typeof(decimal));
        // Each bucket column is named through Titulo. The fill loop below must use the same
        // mapping, or the column lookup fails.
        foreach (var etiqueta in etiquetas) tabla.Columns.Add(Titulo(etiqueta), typeof(decimal));
        tabla.Columns.Add("A favor", typeof(decimal));
        tabla.Columns.Add("Docs", typeof(int));
        // Extras missing from the source are silently dropped. The fill loop checks the result
        // table, so it skips them too.
        if (extras != null)
            foreach (var x in extras)
                if (crudo.Columns.Contains(x)) tabla.Columns.Add(x, crudo.Columns[x]!.DataType);

        // Empty input still returns the full column layout.
        if (crudo.Rows.Count == 0) return tabla;

        var conAntigueda = crudo.Columns.Contains("FechaAntiguedad");
        // A null key and a DBNull key both become an empty string, so rows without a key share one
        // group.
        foreach (var grupo in crudo.AsEnumerable().GroupBy(r => r[colClave]?.ToString() ?? ""))
        {
            // Un asiento por movimiento del tercero.
            var asientos = new List<AntiguedadSaldoCalculo.Asiento>();
            foreach (var fila in grupo)
            {
                // Rows without a date are left out of the aging entirely.
                if (fila["Fecha"] == DBNull.Value) continue;
                var fecha = Convert.ToDateTime(fila["Fecha"]);
                // A missing amount or order key counts as zero instead of failing the conversion.
                var monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
                var orden = fila[colOrden] == DBNull.Value ? 0L : Convert.ToInt64(fila[colOrden]);
                // The Concepto column is optional and null is passed when it is absent.
                // TipoMovimiento must exist in the source table.
                var carga = Direccion(libro,
                    crudo.Columns.Contains("Concepto") ? fila["Concepto"]?.ToString() : null,
                    fila["TipoMovimiento"]?.ToString());
                // Movements that classify as neither charge nor credit add nothing to the balance
                // or the buckets.
                if (carga is null) continue;

                DateTime? fechaAntiguedad = null;
                if (conAntigueda && fila["FechaAntiguedad"] != DBNull.Value)
                    fechaAntiguedad = Convert.ToDateTime(fila["FechaAntiguedad"]);

                // En proveedores, un documento sin fecha de antigüedad se marca como de
                // vencimiento inventado.
                var invento = libro == Libro.Proveedores && conAntigueda && fechaAntiguedad == null;
                asientos.Add(new AntiguedadSaldoCalculo.Asiento(fecha, monto, carga.Value,
                    orden: orden, fechaAntiguedad: fechaAntiguedad, sinVencimiento: invento));
            }

            var res = AntiguedadSaldoCalculo.Calcular(asientos, corte, incluirPorVencer: incluirPorVencer);
            // Accounts the engine rules out of the report get no row, even when they have
            // movements.
            if (!AntiguedadSaldoCalculo.SaleEnElReporte(res)) continue;

            // The name and extras come from the group's first row, even if that row was skipped
            // above.
            var primera = grupo.First();
            var fila2 = tabla.NewRow();
            fila2[tituloNombre] = primera[colNombre]?.ToString() ?? "";
            fila2["Saldo"] = res.Saldo;
            for (int i = 0; i < etiquetas.Length; i++)
                fila2[Titulo(etiquetas[i])] = res.Tramos[i];
            fila2["A favor"] = res.SaldoAFavor;
            fila2["Docs"] = res.DocumentosVivos;
            if (extras != null)
                foreach (var x in extras)
                    if (tabla.Columns.Contains(x)) fila2[x] = primera[x];
            tabla.Rows.Add(fila2);
        }

        // An empty filter returns every row, sorted by balance and then by credit balance, largest
        // first. The rows are imported into a clone so the returned table keeps that order.
        var vistas = tabla.Select("", "Saldo DESC, [A favor] DESC");
        var salida = tabla.Clone();
        foreach (var v in vistas) salida.ImportRow(v);
        return salida;
    }
}

using System;
using System.Collections.Concurrent;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Menú táctil por caja: qué grupos y artículos ve esta caja, en qué orden y con qué color
/// (tablas <c>CategoriasCaja</c>, <c>FamiliasCaja</c>, <c>SubfamiliasCaja</c>, <c>ArticulosCaja</c>).
/// Sin renglón de la caja, el botón se ve, va al final y toma el color general.
/// </summary>
internal static class MenuTouchCajaConfig
{
    /// <summary>Piezas de SQL para unir la configuración de la caja a una consulta de botones.</summary>
    internal sealed class Fragmentos
    {
        /// <summary>LEFT JOIN de la tabla de la caja (vacío si no existe).</summary>
        public string Join { get; init; } = "";
        /// <summary>Condición « AND ...» que deja fuera lo oculto en esta caja.</summary>
        public string Filtro { get; init; } = "";
        /// <summary>Inicio del ORDER BY («expr, ») con el orden de la caja.</summary>
        public string Orden { get; init; } = "";
        /// <summary>Expresión del color del botón: el de la caja o el general.</summary>
        public string Color { get; init; } = "NULL";
        /// <summary>La caja que el Join compara con @IdCajaMenu (null sin Join).</summary>
        public int? IdCaja { get; init; }

        /// <summary>Pone en el comando la caja que pide el Join.</summary>
        public void AgregarParametros(SqlCommand cmd)
        {
            if (IdCaja is int caja) cmd.Parameters.AddWithValue("@IdCajaMenu", caja);
        }
    }

    // Columnas vistas por tabla ("tabla.columna" → existe); se vacía con Invalidar.
    private static readonly ConcurrentDictionary<string, bool> _esquema = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>La caja de esta estación (null si no hay).</summary>
    internal static int? CajaActual() => Program.IdCaja;

    /// <summary>Olvida lo leído del esquema (tras guardar la configuración).</summary>
    internal static void Invalidar() => _esquema.Clear();

    /// <summary>Configuración de la caja para un grupo (Categorias, Familias, Subfamilias).</summary>
    internal static Fragmentos ParaAgrupador(string tabla, string alias, string colorGeneral)
    {
        string llave = tabla.Equals("Categorias", StringComparison.OrdinalIgnoreCase) ? "IdCategoria"
            : tabla.Equals("Familias", StringComparison.OrdinalIgnoreCase) ? "IdFamilia" : "IdSubfamilia";
        return Armar(tabla + "Caja", llave, alias, colorGeneral, conColor: true);
    }

    /// <summary>Configuración de la caja para los artículos (sin color propio de la caja).</summary>
    internal static Fragmentos ParaArticulos(string alias, string colorGeneral)
        => Armar("ArticulosCaja", "IdArticulo", alias, colorGeneral, conColor: false);

    private static Fragmentos Armar(string tablaCaja, string llave, string alias, string colorGeneral, bool conColor)
    {
        int? caja = CajaActual();
        if (caja is not > 0 || !Existe(tablaCaja, null)) return new Fragmentos { Color = colorGeneral };
        return new Fragmentos
        {
            Join = $" LEFT JOIN dbo.{tablaCaja} mtc ON mtc.{llave} = {alias}.{llave} AND mtc.IdCaja = @IdCajaMenu",
            IdCaja = caja,
            Filtro = " AND ISNULL(mtc.Visible, 1) = 1",
            Orden = "ISNULL(mtc.Orden, 999999), ",
            Color = conColor && Existe(tablaCaja, "ColorBoton") ? $"COALESCE(mtc.ColorBoton, {colorGeneral})" : colorGeneral
        };
    }

    private static bool Existe(string tabla, string? columna)
        => _esquema.GetOrAdd(tabla + "." + columna, _ =>
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(columna == null
                    ? "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END"
                    : "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                if (columna != null) cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[MenuTouchCajaConfig] " + ex.Message);
                return false;
            }
        });
}

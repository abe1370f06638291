using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Datos;
using IxriZo.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Datos del Saldo de cliente: la búsqueda de un cliente y su libro de movimientos.
    ///
    /// El candado de franquicia se resuelve sobre los movimientos del cliente: solo se muestran los clientes
    /// con algún movimiento activo en una tienda que el usuario puede ver.
    /// </summary>
    public static class SaldoClienteService
    {
        /// <summary>Tope de candidatos de la búsqueda; se pide uno más para saber si hubo más.</summary>
        public const int TopeBusqueda = 12;

        /// <summary>
        /// A placeholder for the store column. The lock is resolved once with this text and later
        /// replaced with each schema's real expression.
        /// </summary>
        private const string MarcadorTienda = "§TIENDA_LIBRO§";

        /// <summary>El candado con el <c>EXISTS</c> listo para pegarse: vacío sin restricción de franquicia; con ella,
        /// la condición sobre los movimientos del cliente en las tiendas permitidas.</summary>
        public static string CandadoSusClientes(LibroClientesSql.Esquema e, string aliasCliente)
            => SusClientes(PrepararSusClientes(), e, aliasCliente + ".IdCliente");

        /// <summary>Resuelve el candado una sola vez y devuelve la condición a medio armar (<see langword="null"/> = sin
        /// restricción), para pasarla a <see cref="SusClientes"/>.</summary>
        public static string? PrepararSusClientes()
            => FranquiciaReportGuard.AlcanceTiendas().Restringido
                ? Consultas.ReporteFiltros.CandadoFranquicia(MarcadorTienda)
                : null;

        /// <summary>Arma el <c>EXISTS</c> con un candado que ya viene resuelto. Es la misma expresión que devuelve
        /// <see cref="CandadoSusClientes"/>.</summary>
        public static string SusClientes(string? preparado, LibroClientesSql.Esquema e, string exprIdCliente)
        {
            // A null preparado means no restriction, so every client is visible.
            if (preparado == null) return string.Empty;
            // With a restriction but no movements book, no one can be proven to belong to an
            // allowed store, so everyone is hidden.
            if (!e.Existe) return " AND 1=0";

            // Expresión de tienda del movimiento según el esquema del libro de clientes.
            var exprTienda = LibroClientesSql.ExpresionTienda(e);
            var candadoPreparado = exprTienda == null
                ? " AND 1=0"                                                                // sin dónde amarrarlo: no se muestra nadie
                : preparado.Replace(MarcadorTienda, exprTienda);
            // A client shows only if at least one active movement falls in an allowed store. A
            // client with no movements is hidden when a restriction applies.
            return $" AND EXISTS (SELECT 1 FROM dbo.MovimientosClientes m{LibroClientesSql.JoinVenta(e)}" +
                   $" WHERE m.IdCliente = {exprIdCliente} AND ISNULL(m.Activo, 1) = 1{candadoPreparado})";
        }

        /// <summary>Busca clientes por una parte del nombre o escribiendo la clave completa. <paramref name="fallo"/>
        /// se levanta solo si la <b>consulta</b> se cayó, no si no hubo ninguna coincidencia.</summary>
        public static List<ClienteHallado> Buscar(string texto, out bool fallo)
        {
            fallo = false;
            var salida = new List<ClienteHallado>();
            var criterio = (texto ?? string.Empty).Trim();
            if (criterio.Length == 0) return salida;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var esquema = LibroClientesSql.Detectar(cnn);
                // Si la clave no existe en esta tabla la búsqueda sigue funcionando por nombre.
                var tieneClave = ColumnaExiste(cnn, "Clientes", "Clave");

                using var cmd = new SqlCommand($@"
SELECT TOP (@tope) c.IdCliente, ISNULL(c.Nombre, N'') AS Nombre, {(tieneClave ? "ISNULL(c.Clave, N'')" : "N''")} AS Clave
FROM dbo.Clientes c
WHERE (c.Nombre LIKE @q{(tieneClave ? " OR LTRIM(RTRIM(c.Clave)) = @exacta" : "")}){CandadoSusClientes(esquema, "c")}
ORDER BY CASE WHEN {(tieneClave ? "LTRIM(RTRIM(c.Clave)) = @exacta OR " : "")}c.Nombre = @exacta THEN 0 ELSE 1 END, c.Nombre", cnn);
                cmd.CommandTimeout = 60;
                // One more than the cap. If TopeBusqueda + 1 = 13 rows come back, the caller knows
                // there were more than 12.
                cmd.Parameters.AddWithValue("@tope", TopeBusqueda + 1);
                // The LIKE pattern is built by TextoBusqueda, while @exacta takes the trimmed text
                // as is.
                cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(criterio));
                cmd.Parameters.AddWithValue("@exacta", criterio);

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    salida.Add(new ClienteHallado
                    {
                        IdCliente = Convert.ToInt32(r["IdCliente"]),
                        Nombre    = r["Nombre"]?.ToString() ?? string.Empty,
                        Clave     = r["Clave"]?.ToString() ?? string.Empty
                    });
                }
            }
            catch (Exception ex)
            {
                // La consulta caída se distingue de la lista vacía.
                fallo = true;
                AppLogger.Debug("[SaldoClienteService.Buscar] " + ex.Message);
            }
            return salida;
        }

        /// <summary>El cliente, su saldo de inicio y su libro de movimientos, reducidos a los números del Estado de
        /// Cuenta. Devuelve <see langword="null"/> si el cliente no existe o no está al alcance del usuario.</summary>
        public static SaldoClienteResumen.Resultado? Consultar(int idCliente)
        {
            // Zero and negative ids return null without touching the database.
            if (idCliente <= 0) return null;
            using var cnn = SqlConnectionFactory.OpenNew();
            var esquema = LibroClientesSql.Detectar(cnn);

            // Accepts both column spellings and uses the first one found. The name is inserted
            // with brackets because it always comes from these fixed literals.
            var colInicial = ColumnaExiste(cnn, "Clientes", "SaldoInicial") ? "SaldoInicial" : (ColumnaExiste(cnn, "Clientes", "saldo_inicial") ? "saldo_inicial" : null);
            var colActual  = ColumnaExiste(cnn, "Clientes", "SaldoActual")  ? "SaldoActual"  : (ColumnaExiste(cnn, "Clientes", "saldo_actual") ? "saldo_actual" : null);

            string nombre;
            decimal inicialFicha;
            decimal? saldoColumna;

            using (var cmd = new SqlCommand($@"
SELECT ISNULL(c.Nombre, N'') AS Nombre,
       {(colInicial != null ? "ISNULL(c.[" + colInicial + "], 0)" : "CAST(0 AS DECIMAL(18,2))")} AS Inicial,
       {(colActual  != null ? "ISNULL(c.[" + colActual  + "], 0)" : "CAST(NULL AS DECIMAL(18,2))")} AS Actual
FROM dbo.Clientes c
WHERE c.IdCliente = @id" + CandadoSusClientes(esquema, "c"), cnn))
            {
                cmd.CommandTimeout = 60;
                cmd.Parameters.AddWithValue("@id", idCliente);
                using var r = cmd.ExecuteReader();
                // No row means the client does not exist or is out of reach.
                if (!r.Read()) return null;
                nombre       = r["Nombre"]?.ToString() ?? string.Empty;
                inicialFicha = Convert.ToDecimal(r["Inicial"]);
                saldoColumna = r["Actual"] is DBNull ? (decimal?)null : Convert.ToDecimal(r["Actual"]);
            }

            var asientos = LibroClientesSql.Leer(cnn, esquema, idCliente);
            var (bloqueado, motivo) = LimiteCreditoCliente.LeerBloqueo(idCliente);
            return SaldoClienteResumen.Calcular(new SaldoClienteResumen.Datos
            {
                IdCliente = idCliente,
                Nombre = nombre,
                Asientos = asientos,
                SaldoInicialFicha = inicialFicha,
                SaldoColumna = saldoColumna,
                Plazo = DiasCreditoRepo.Resolver(idCliente, DiasCreditoRepo.GlobalDeLaCaja()),
                Limite = LimiteCreditoCliente.Obtener(idCliente),
                Bloqueado = bloqueado,
                MotivoBloqueo = motivo,
                Hoy = HorarioSistema.Ahora()
            });
        }

        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            // Always prefixes "dbo.", so callers pass only the bare table name.
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        public sealed class ClienteHallado
        {
            public int IdCliente { get; init; }
            public string Nombre { get; init; } = string.Empty;
            public string Clave { get; init; } = string.Empty;
        }
    }
}

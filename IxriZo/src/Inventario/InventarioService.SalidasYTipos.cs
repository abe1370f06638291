/*
 * Supports inventory movements inside a caller's SQL transaction. It derives auxiliary-unit
 * quantities and stock, decides whether an outgoing movement may leave stock negative, and writes
 * the legacy warehouse-movement log when configuration allows it. Helpers that take a
 * SqlTransaction run on that transaction's connection, so they must be called while it is still
 * open. A separate report opens its own connection to compare row counts in the legacy and
 * canonical movement tables. Static maps translate movement type names into sign, folio series and
 * one-letter code, and plain data classes carry warehouse, stock, transfer and movement results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    public static partial class InventarioService
    {
        /// <summary>
        /// Returns 0 in two cases: when the Existencias table has no auxiliary column, and when no
        /// row exists for the article and warehouse pair. The UPDLOCK/ROWLOCK hint keeps the row
        /// locked until the transaction ends, so another transaction cannot change the value before
        /// this one writes the new stock.
        /// </summary>
        private static decimal ObtenerExistenciaAuxiliarEnTrx(int idArticulo, int idAlmacen, SqlTransaction trx)
        {
            // The column check comes first so the SELECT never names a column the table lacks.
            if (!ExistenciasTieneColumnaAux(trx)) return 0m;
            using var cmd = new SqlCommand(
                @"SELECT ISNULL(ExistenciaAuxiliar, 0)
                FROM Existencias WITH (UPDLOCK, ROWLOCK)
                WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen",
                trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
            object val = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row matches, and ISNULL already turns a NULL column
            // into 0, so both cases yield 0.
            return val != null && val != DBNull.Value ? Convert.ToDecimal(val) : 0m;
        }

        /// <summary>
        /// Returns all four values as null when the article has no auxiliary unit or the table has
        /// no auxiliary column. Otherwise the auxiliary quantity is always derived from the
        /// conversion factor. Example: cantidad 12 and factor 6 give 2; with signo -1 and previous
        /// stock 5, the delta is -2 and the new stock is 3.
        /// </summary>
        private static (decimal? CantAux, decimal? ExistAuxAnt, decimal? ExistAuxNueva, decimal? DeltaAux)
            AuxDerivado(int idArticulo, int idAlmacen, decimal cantidad, int signo, SqlTransaction trx)
        {
            decimal? cant = ResolverCantidadAuxiliar(idArticulo, cantidad, null);
            if (!cant.HasValue || !ExistenciasTieneColumnaAux(trx)) return (null, null, null, null);
            decimal ant = ObtenerExistenciaAuxiliarEnTrx(idArticulo, idAlmacen, trx);
            decimal delta = cant.Value * signo;
            return (cant, ant, ant + delta, delta);
        }

        /// <summary>
        /// A supplied auxiliary quantity wins no matter how the article is configured. Otherwise
        /// the regular quantity is divided by FactorConversion and rounded to 4 decimals, away from
        /// zero. Example: 10 / 3 gives 3.3333. The result is null when the article has no auxiliary
        /// unit, when the factor is not positive (this avoids a division by zero), or when the
        /// cache lookup throws.
        /// </summary>
        private static decimal? ResolverCantidadAuxiliar(int idArticulo, decimal cantidadRegular, decimal? cantidadAuxiliarProvista)
        {
            if (cantidadAuxiliarProvista.HasValue) return cantidadAuxiliarProvista.Value;
            try
            {
                var art = Articulos.ArticuloCache.Obtener(idArticulo);
                if (art.ManejaUnidadAuxiliar && art.FactorConversion > 0m)
                    return Math.Round(cantidadRegular / art.FactorConversion, 4, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                // Si la consulta falla no hay auxiliar; se registra para saber cuándo la derivación no corrió.
                IxriZo.Helpers.AppLogger.Debug("[InventarioService] ResolverCantidadAuxiliar: " + ex.Message);
            }
            return null;
        }

        public static void RegistrarSaldoInicial(
            int idArticulo,
            int idAlmacen,
            decimal cantidad,
            decimal? cantidadAuxiliar = null,
            int? idUsuario = null,
            string observaciones = "Saldo inicial",
            SqlTransaction trx = null)
        {
            // A zero or negative quantity writes nothing and raises no error.
            if (cantidad <= 0) return;
            // Records the opening balance as movement type 'I' with origin "SaldoInicial", passing
            // the optional transaction and auxiliary quantity through unchanged.
            RegistrarMovimiento('I', idArticulo, idAlmacen, cantidad,
                origenDocumento: "SaldoInicial",
                idUsuario: idUsuario,
                observaciones: observaciones,
                trx: trx,
                cantidadAuxiliar: cantidadAuxiliar);
        }

        private static void RegistrarMovimientoAlmacen(
            string tipoMovimiento,
            int idArticulo,
            int idAlmacen,
            int? idAlmacenDestino,
            decimal cantidad,
            decimal existenciaAnterior,
            decimal existenciaNueva,
            int idUsuario,
            string observaciones,
            SqlTransaction trx)
        {
            // When the legacy log is switched off, this returns without writing, so callers can
            // call it unconditionally.
            if (!DebeEscribirLegacyMovAlmacen()) return;
            // Previous and new stock are stored exactly as the caller passes them; nothing is
            // recomputed here. The timestamp comes from the SQL text that SqlAhora returns, while
            // every other value is sent as a parameter.
            using var cmd = new SqlCommand(@"
                INSERT INTO MovimientosAlmacen
                    (Fecha, TipoMovimiento, IdArticulo, IdAlmacen, IdAlmacenDestino,
                     Cantidad, ExistenciaAnterior, ExistenciaNueva, IdUsuario, Observaciones)
                VALUES
                    (" + Configuracion.HorarioSistema.SqlAhora() + @", @TipoMovimiento, @IdArticulo, @IdAlmacen, @IdAlmacenDestino,
                     @Cantidad, @ExistenciaAnterior, @ExistenciaNueva, @IdUsuario, @Observaciones)",
                trx.Connection, trx);
            cmd.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
            // Uses a typed Int parameter so that a missing destination is stored as SQL NULL.
            // AddWithValue with a null value would not send NULL.
            cmd.Parameters.Add("@IdAlmacenDestino", SqlDbType.Int).Value = (object?)idAlmacenDestino ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@Cantidad", cantidad);
            cmd.Parameters.AddWithValue("@ExistenciaAnterior", existenciaAnterior);
            cmd.Parameters.AddWithValue("@ExistenciaNueva", existenciaNueva);
            cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
            cmd.Parameters.AddWithValue("@Observaciones", observaciones);
            cmd.ExecuteNonQuery();
        }

        private static bool DebeValidarExistenciaSalida(char tipoMovimiento, int idArticulo, SqlTransaction trx)
        {
            // Delegado a IxriZo.Core, única fuente de la regla.
            return DecidirSalida(tipoMovimiento, idArticulo, consumo: null)?.Exige == true;
        }

        // La política de existencia negativa se decide una sola vez, en el Core. Acá solo hay que
        // conocerla. Devuelve null cuando no aplica (movimiento de entrada).
        private static IxriZo.Core.Inventario.DecisionExistencia? DecidirSalida(
            char tipoMovimiento,
            int idArticulo,
            ConsumoOcurrido consumo)
        {
            // Any type whose SignoO result is zero or positive counts as non-outgoing and gets no
            // decision. For outgoing types, passing a consumo object selects the ConsumoOcurrido
            // moment; passing null selects Compromiso.
            if (IxriZo.Core.Inventario.TipoMovimientoInventario.SignoO(tipoMovimiento, 0) >= 0) return null;
            return ExistenciaSalidaConfig.Decidir(idArticulo,
                momento: consumo != null
                    ? IxriZo.Core.Inventario.MomentoSalida.ConsumoOcurrido
                    : IxriZo.Core.Inventario.MomentoSalida.Compromiso);
        }

        /// <summary>
        /// Exige salida lógica con existencia suficiente. Si la regla no la exige pero avisa al
        /// quedar negativo, el artículo se anota en el <see cref="ConsumoOcurrido"/> recibido.
        /// </summary>
        private static void ValidarSalida(
            char tipoMovimiento,
            int idArticulo,
            int? idArticuloTalla,
            int idAlmacen,
            decimal existenciaAnterior,
            decimal cantidad,
            SqlTransaction trx,
            ConsumoOcurrido consumo)
        {
            // Stock that covers the quantity never consults the rule. Example: 5 - 5 = 0 returns
            // here, while 5 - 6 = -1 goes on to the decision.
            if (existenciaAnterior - cantidad >= 0) return;

            IxriZo.Core.Inventario.DecisionExistencia? decision = DecidirSalida(tipoMovimiento, idArticulo, consumo);
            if (decision == null) return;

            // A rule that demands stock takes priority: the exception is thrown and nothing is
            // noted. The warning branch runs only when stock is not demanded.
            if (decision.Value.Exige)
                throw ExistenciaInsuficienteException.DeUna(trx, idArticulo, idArticuloTalla,
                    existenciaAnterior, cantidad);
            // When no consumo object was passed, the warning is dropped silently.
            if (decision.Value.AvisaSiQuedaNegativo)
                consumo?.Anotar(idArticulo, idArticuloTalla, idAlmacen);
        }

        /// <summary>
        /// Applies the same compromiso rule as DebeValidarExistenciaSalida but never checks the
        /// movement sign, so call it only for movements already known to be outgoing.
        /// </summary>
        private static bool DebeValidarExistenciaSalidaSinLock(int idArticulo)
        {
            return ExistenciaSalidaConfig.Decidir(idArticulo,
                momento: IxriZo.Core.Inventario.MomentoSalida.Compromiso).Exige;
        }

        /// <summary>
        /// Defaults to writing the legacy log. A missing or blank setting, or any failure reading
        /// it, keeps it on. Only FALSE, NO or 0, in any letter case, turn it off. Example: "no"
        /// gives false, while "off" gives true.
        /// </summary>
        internal static bool DebeEscribirLegacyMovAlmacen()
        {
            try
            {
                var v = Helpers.ConfigCache.Get("INVENTARIO_ESCRIBIR_LEGACY");
                if (string.IsNullOrWhiteSpace(v)) return true;
                return !(string.Equals(v, "FALSE", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(v, "NO", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(v, "0", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Uses its own connection, not a transaction. Counts are read only for tables that exist,
        /// so a missing table leaves its counts at 0.
        /// </summary>
        public static ParidadBitacora ResumenParidadBitacora(int diasRecientes = 7)
        {
            var r = new ParidadBitacora { DiasReciente = diasRecientes };
            using var cnn = Helpers.SqlConnectionFactory.OpenNew("ResumenParidadBitacora");
            r.LegacyExiste    = TablaExisteInv(cnn, "MovimientosAlmacen");
            r.CanonicoExiste  = TablaExisteInv(cnn, "movimientos_inventario");
            if (r.LegacyExiste)
            {
                r.LegacyTotal    = ContarInv(cnn, "SELECT COUNT_BIG(*) FROM dbo.MovimientosAlmacen", null);
                // The window starts at midnight of the server date minus diasRecientes days. With
                // 7, it takes rows from the start of the day a week ago onward.
                r.LegacyReciente = ContarInv(cnn,
                    "SELECT COUNT_BIG(*) FROM dbo.MovimientosAlmacen WHERE Fecha >= DATEADD(DAY, -@d, CAST(" + Configuracion.HorarioSistema.SqlAhora() + " AS DATE))",
                    diasRecientes);
            }
            if (r.CanonicoExiste)
            {
                r.CanonicoTotal    = ContarInv(cnn, "SELECT COUNT_BIG(*) FROM dbo.movimientos_inventario", null);
                r.CanonicoReciente = ContarInv(cnn,
                    "SELECT COUNT_BIG(*) FROM dbo.movimientos_inventario WHERE fecha >= DATEADD(DAY, -@d, CAST(" + Configuracion.HorarioSistema.SqlAhora() + " AS DATE))",
                    diasRecientes);
            }
            return r;
        }
        private static bool TablaExisteInv(SqlConnection cnn, string tabla)
        {
            // The 'U' type limits the check to user tables, and the name is always qualified with
            // the dbo schema.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        private static long ContarInv(SqlConnection cnn, string sql, int? dias)
        {
            using var cmd = new SqlCommand(sql, cnn);
            // @d is added only when dias has a value, so queries that use @d must be passed a
            // non-null dias.
            if (dias.HasValue) cmd.Parameters.AddWithValue("@d", dias.Value);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0L : Convert.ToInt64(v);
        }
        public sealed class ParidadBitacora
        {
            public bool LegacyExiste    { get; set; }
            public bool CanonicoExiste  { get; set; }
            public long LegacyTotal     { get; set; }
            public long CanonicoTotal   { get; set; }
            public long LegacyReciente  { get; set; }
            public long CanonicoReciente { get; set; }
            public int  DiasReciente    { get; set; }
            /// <summary>
            /// Compares only the recent counts, never the totals. Example: legacy 120 recent rows
            /// against canonical 118 gives false. With no legacy table it gives true as long as the
            /// canonical table exists.
            /// </summary>
            public bool SeguroApagarLegacy =>
                CanonicoExiste
                && (!LegacyExiste || (CanonicoReciente >= LegacyReciente));
        }

        private static bool ArticuloManejaInventario(int idArticulo, SqlTransaction trx)
        {
            // If the cache lookup fails, the article is treated as inventory-managed, so stock is
            // still tracked.
            try { return Articulos.ArticuloCache.Obtener(idArticulo).ManejaInventario; }
            catch { return true; }
        }

        /// <summary>
        /// Column names are matched ignoring case. A missing table makes OBJECT_ID return NULL,
        /// which yields an empty set.
        /// </summary>
        private static HashSet<string> ObtenerColumnasTabla(string tabla, SqlTransaction trx)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb)",
                trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) set.Add(rd.GetString(0));
            return set;
        }

        /// <summary>
        /// Works in two passes. First every candidate is tried as an exact case-insensitive name,
        /// then as a substring. Candidate order sets the priority within each pass. A substring hit
        /// that matches several columns returns whichever one the HashSet enumerates first. Returns
        /// null when nothing matches.
        /// </summary>
        private static string BuscarColumna(HashSet<string> cols, params string[] candidatos)
        {
            foreach (var c in candidatos)
            {
                var match = System.Linq.Enumerable.FirstOrDefault(cols,
                    x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match)) return match;
            }
            foreach (var c in candidatos)
            {
                var match = System.Linq.Enumerable.FirstOrDefault(cols,
                    x => x.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(match)) return match;
            }
            return null;
        }

        /// <summary>
        /// Maps a type name to +1 (stock in) or -1 (stock out). Transferencia counts as -1, a
        /// deduction from the origin. Produccion and "Devolucion Proveedor" have no entry here, so
        /// lookups must handle missing keys.
        /// </summary>
        private static readonly Dictionary<string, int> _tipoSigno = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Compra"]          =  1,
            ["Devolucion"]      =  1,
            ["Ajuste Entrada"]  =  1,
            ["Merma"]           = -1,
            ["Ajuste Salida"]   = -1,
            ["Desperdicio"]     = -1,
            ["Transferencia"]   = -1,
        };

        /// <summary>
        /// Folio series per type name. "Devolucion Proveedor" is the only two-letter series and the
        /// only key absent from the sign map.
        /// </summary>
        private static readonly Dictionary<string, string> _serieFolioPorTipo = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Devolucion"]          = "D",
            ["Ajuste Entrada"]      = "E",
            ["Ajuste Salida"]       = "S",
            ["Merma"]               = "M",
            ["Desperdicio"]         = "W",
            ["Transferencia"]       = "X",
            ["Compra"]              = "C",
            // Devolución a proveedor: serie propia.
            ["Devolucion Proveedor"] = "DP",
        };

        /// <summary>
        /// One-letter type codes. They equal the series letters except that Produccion ('P') has no
        /// series entry.
        /// </summary>
        private static readonly Dictionary<string, char> _tipoChar = new Dictionary<string, char>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Compra"]          = 'C',
            ["Devolucion"]      = 'D',
            ["Ajuste Entrada"]  = 'E',
            ["Merma"]           = 'M',
            ["Ajuste Salida"]   = 'S',
            ["Desperdicio"]     = 'W',
            ["Transferencia"]   = 'X',
            ["Produccion"]      = 'P',
        };

        /// <summary>
        /// Case-insensitive name-to-flag cache that is safe to read and fill from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _columnaSabida =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive name-to-flag map held in a plain Dictionary.
        /// </summary>
        private static readonly Dictionary<string, bool> _movCols =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public class AlmacenInfo
        {
            public int    IdAlmacen      { get; set; }
            public int?   IdTienda       { get; set; }
            public string Clave          { get; set; } = "";
            public string Descripcion    { get; set; } = "";
            public bool   EsCentral      { get; set; }
            public string NombreTienda   { get; set; } = "";
        }

        public class ExistenciaInfo
        {
            public int     IdArticulo       { get; set; }
            public int     IdAlmacen        { get; set; }
            public string  Clave            { get; set; } = "";
            public string  Nombre           { get; set; } = "";
            public decimal Existencia       { get; set; }
            public decimal ExistenciaMinima { get; set; }
            public decimal ExistenciaMaxima { get; set; }
        }

        public class TransferenciaResultado
        {
            public int    IdTransferencia { get; set; }
            public string Folio           { get; set; } = "";
            public int    TotalLineas     { get; set; }
        }

        public class LineaTransferencia
        {
            public int     IdArticulo        { get; set; }
            public string  Clave             { get; set; } = "";
            public string  Nombre            { get; set; } = "";
            public decimal Cantidad          { get; set; }
            public decimal ExistenciaOrigen  { get; set; }
            public int?    IdArticuloTalla   { get; set; }
            public string  Talla             { get; set; } = "";
        }

        public class LineaMovimiento
        {
            public int     IdArticulo        { get; set; }
            public string  Clave             { get; set; } = "";
            public string  Nombre            { get; set; } = "";
            public decimal Cantidad          { get; set; }
            public decimal CostoUnitario     { get; set; }
            public decimal PrecioVenta       { get; set; }
            public decimal ExistenciaAnterior { get; set; }
            public decimal ExistenciaNueva   { get; set; }
            public int?    IdArticuloTalla   { get; set; }
            /// <summary>
            /// Null when the line carries no auxiliary-unit quantity.
            /// </summary>
            public decimal? CantidadAuxiliar { get; set; }
        }

        public class MovimientoResultado
        {
            public string Folio            { get; set; } = "";
            public string TipoMovimiento   { get; set; } = "";
            public int    TotalLineas      { get; set; }
            public decimal TotalUnidades   { get; set; }
            public List<LineaMovimiento> Detalle { get; set; } = new();
        }

        /// <summary>Datos de un folio para reimpresión/consulta (no altera inventario).</summary>
        public sealed class MovimientoConsulta
        {
            public string  Folio           { get; set; } = "";
            public string  TipoMovimiento  { get; set; } = "";
            public DateTime Fecha          { get; set; }
            public int     AlmacenOrigenId { get; set; }
            public string  AlmacenOrigen   { get; set; } = "";
            public string  AlmacenDestino  { get; set; }
            public string  Proveedor       { get; set; }
            public int     IdProveedor     { get; set; }
            public string  Observaciones   { get; set; }
            public string  Capturo         { get; set; }
            public string  Referencia      { get; set; }
            public string  UuidCfdi        { get; set; }
            public string  FolioCompra     { get; set; }
            public int     IdOrdenCompra   { get; set; }
            public decimal Subtotal        { get; set; }
            public decimal Impuestos       { get; set; }
            public decimal? Ieps           { get; set; }
            public decimal Total           { get; set; }
            public DataTable Detalle       { get; set; } = new DataTable();
            /// <summary>Pagos capturados con la compra. Null si no hay.</summary>
            public DataTable Pagos         { get; set; }
        }
        /// <summary>
        /// Devuelve las observaciones del primer movimiento canónico (entrada o compra)
        /// de la nota de compra, o null si no hay.
        /// </summary>
        internal static string ObtenerObservacionesCompra(Microsoft.Data.SqlClient.SqlConnection c, int idCompraNota)
        {
            // Returns the lowest-id canonical row of type 'E' or 'C' whose origin is Compra for
            // the given note. Any exception also gives null, so a failed read looks the same as a
            // note without observations.
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 mi.observaciones
FROM dbo.movimientos_inventario mi
WHERE mi.id_documento = @id AND mi.origen_documento = 'Compra' AND mi.tipo_movimiento IN ('E','C')
ORDER BY mi.id", c);
                cmd.Parameters.AddWithValue("@id", idCompraNota);
                object? v = cmd.ExecuteScalar();
                // No row and a NULL column both come back as null.
                return v == null || v == DBNull.Value ? null : v.ToString();
            }
            catch
            {
                // Un fallo de lectura no debe tumbar al llamador: se devuelve sin motivo.
                return null;
            }
        }
    }
}

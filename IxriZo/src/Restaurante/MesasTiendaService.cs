/*
 * Reads and writes restaurant tables (Mesas), zones (Zonas) and table groups in SQL Server, split
 * by store whenever the database has the store columns. Most public methods open their own
 * connection through Abrir, ask ColumnasDisponibles whether Mesas.IdTienda, Mesas.IdZona and
 * Zonas.IdTienda exist, and build their SQL with or without store filters, so the same code runs
 * on schemas that lack those columns. Saving, activating and deleting follow one pattern inside a
 * transaction: lock the row with UPDLOCK/HOLDLOCK, read its usage with LeerUso or
 * ContarMesasDeZona, let a MesasPorTienda verdict decide, then write and commit. The only state
 * shared between calls is the static flag that remembers a positive schema check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// La base de la separación por tienda de mesas y zonas: lecturas filtradas
    /// por tienda, guardado de mesas y zonas dentro de una transacción, y las
    /// revisiones antes de apagar o borrar.
    /// </summary>
    public static class MesasTiendaService
    {
        /// <summary>El parámetro que usa el predicado de <see cref="FiltroTienda"/>.</summary>
        public const string ParametroTienda = "@idTiendaMesas";

        /// <summary>¿Ya existen las columnas de tienda? Solo se memoriza el «sí».</summary>
        private static volatile bool _columnas;

        /// <summary>Abre la conexión activa.</summary>
        internal static SqlConnection Abrir()
        {
            // The connection string comes from ConexionRouter.CadenaActiva on every call. The
            // connection is opened before it is returned, so callers can start a transaction at
            // once. The caller owns the connection and must dispose it, which every method here
            // does with using.
            var cnn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
            cnn.Open();
            return cnn;
        }

        /// <summary>
        /// ¿La base ya trae <c>Mesas.IdTienda</c>, <c>Mesas.IdZona</c> y <c>Zonas.IdTienda</c>?
        /// </summary>
        public static bool ColumnasDisponibles(SqlConnection cnn, SqlTransaction? tx = null)
        {
            // Only a positive answer is cached. If the columns are added while the program runs,
            // the next call finds them. A negative answer costs one query on every call until the
            // columns exist.
            if (_columnas) return true;
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Mesas','IdTienda') IS NOT NULL AND COL_LENGTH('dbo.Mesas','IdZona') IS NOT NULL
             AND COL_LENGTH('dbo.Zonas','IdTienda') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
            // A null scalar becomes 0, so a missing result counts as "not ready". Passing the
            // caller's transaction lets the check run inside an open transaction on the same
            // connection.
            bool listo = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            if (listo) _columnas = true;   // solo se memoriza el «sí»
            return listo;
        }

        /// <summary>La misma revisión con su propia conexión; ante un error responde «no».</summary>
        public static bool ColumnasDisponibles()
        {
            // Any failure, including failing to connect, is logged at debug level and turned into
            // false. Callers on this path therefore fall back to the schema without store columns.
            try { using var cnn = Abrir(); return ColumnasDisponibles(cnn); }
            catch (Exception ex) { AppLogger.Debug($"[MesasTienda] esquema: {ex.Message}"); return false; }
        }

        /// <summary>El predicado con su parámetro, listo para pegar en el WHERE.</summary>
        public static string FiltroTienda(SqlConnection cnn, SqlTransaction? tx, string alias)
            => ColumnasDisponibles(cnn, tx)
                ? " AND " + MesasPorTienda.PredicadoSql(alias, ParametroTienda)
                : string.Empty;

        // ════════════════════ Selectores de tienda reales ════════════════════

        /// <summary>
        /// La lista de los desplegables de tienda del módulo de mesas: las tiendas
        /// reales de la base y, aparte, las opciones «Todas las tiendas» y
        /// «Sin tienda asignada» cuando hay registros que las necesitan.
        /// </summary>
        public static List<OpcionTienda> TiendasParaSelector(Catalogo catalogo)
        {
            // The result lists the real stores first, ordered by name and then by id. After them,
            // at most two store-less options follow: "Todas las tiendas" first, then "Sin tienda
            // asignada".
            var opciones = new List<OpcionTienda>();
            using (var cnn = Abrir())
            {
                // Older databases may lack Tiendas.Activo. The SELECT then puts the constant 1 in
                // its place, so every store reads as active.
                bool activoCol = Existe(cnn, null,
                    "SELECT CASE WHEN COL_LENGTH('dbo.Tiendas','Activo') IS NULL THEN 0 ELSE 1 END");
                // El usuario de una franquicia solo ve sus tiendas.
                var alcance = Franquicias.FranquiciaReportGuard.AlcanceTiendas();
                // The store of this register is read once, so the inactive-store exception below
                // compares every row against the same id.
                int cajaActual = Program.IdTienda;
                using (var cmd = new SqlCommand(
                    $"SELECT IdTienda, ISNULL(Nombre, N'') AS Nombre, "
                    + $"{(activoCol ? "CAST(ISNULL(Activo, 1) AS INT)" : "1")} AS Activa "
                    + $"FROM dbo.Tiendas ORDER BY Nombre, IdTienda", cnn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // A NULL Activo becomes 1 through the ISNULL in the SELECT, so only an
                        // explicit 0 marks a store inactive.
                        int idTienda = Convert.ToInt32(rd["IdTienda"]);
                        bool activa = Convert.ToInt32(rd["Activa"]) == 1;
                        // With a restricted scope, stores outside the allowed set are skipped
                        // before any other check.
                        if (alcance.Restringido && !alcance.Tiendas.Contains(idTienda))
                            continue;
                        // Las inactivas se ocultan, salvo la de la propia caja.
                        if (!activa && idTienda != cajaActual) continue;

                        // Blank or NULL names get a generated label. For example, store 12 with no
                        // name is shown as "Tienda 12", and the invariant culture keeps the digits
                        // plain.
                        string nombre = rd["Nombre"]?.ToString()?.Trim() ?? "";
                        if (nombre.Length == 0) nombre = "Tienda " + idTienda.ToString(System.Globalization.CultureInfo.InvariantCulture);

                        // An inactive store reaches this point only when it is the register's own
                        // store. It stays selectable but is marked " (inactiva)", and its Activa
                        // flag is false.
                        opciones.Add(new OpcionTienda(idTienda,
                            activa ? nombre : (nombre + " (inactiva)"), activa));
                    }

                // Both counters stay 0 for a restricted user, so neither store-less option is ever
                // offered in a franchise scope.
                int sueltas = 0, obsoletas = 0;
                if (!alcance.Restringido)
                {
                    // For tables and zones, rows without a store can only be counted when the
                    // store columns exist. Otherwise the count stays 0.
                    if (catalogo is Catalogo.Mesas or Catalogo.Zonas)
                    {
                        if (ColumnasDisponibles(cnn))
                        {
                            using var cmd = new SqlCommand(catalogo == Catalogo.Mesas
                                ? "SELECT COUNT(*) FROM dbo.Mesas WHERE IdTienda IS NULL"
                                : "SELECT COUNT(*) FROM dbo.Zonas WHERE IdTienda IS NULL", cnn);
                            sueltas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                        }
                    }
                    else if (catalogo is Catalogo.Meseros or Catalogo.CatalogoMeseros &&
                             MeserosService.TiendaDeMeseroDisponible(cnn))
                    {
                        // For waiters, the count of those without a store depends on which catalog
                        // is asked for. The "all stores" count adds the extra option only for
                        // these two catalogs.
                        sueltas    = MeserosService.ContarMeserosSinTienda(cnn, catalogo == Catalogo.CatalogoMeseros);
                        obsoletas  = MeserosService.ContarMeserosTodasTiendas(cnn);
                    }
                }

                // Counts use "N0" with the invariant culture. For example, 1234 waiters for all
                // stores show as "(Todas las tiendas · 1,234)". Passing esTodas forces IdTienda to
                // null in the constructor.
                if (obsoletas > 0)
                    opciones.Add(new OpcionTienda(null,
                        "(Todas las tiendas · " + obsoletas.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + ")",
                        true, esTodas: true));

                if (sueltas > 0)
                    opciones.Add(new OpcionTienda(null, "(Sin tienda asignada · "
                                 + sueltas.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + ")", true));
            }
            return opciones;
        }

        /// <summary>La tienda actual (la de la caja) como opción preseleccionada:
        /// si no está en la lista, se toma la primera.</summary>
        public static int IndiceInicial(IList<OpcionTienda> opciones)
        {
            // Returns the index of the register's store. For options with ids [5, 7, null],
            // register 7 gives 1. Register 9 is absent and gives 0, the first option. An empty
            // list gives -1.
            int actual = Program.IdTienda;
            for (int i = 0; i < opciones.Count; i++)
                if (opciones[i].IdTienda == actual) return i;
            return opciones.Count > 0 ? 0 : -1;    // lista vacía: sin selección
        }

        // ═══════════════════════ La ficha de mesa ═══════════════════

        /// <summary>Las tiendas reales para el desplegable de la ficha. Al re-editar un
        /// registro cuya tienda no está en la lista, se agrega para no cambiarlo de
        /// tienda sin que nadie lo pida.</summary>
        public static DataTable TiendasParaFicha(Catalogo catalogo, int? actual, bool esDelRegistro, out int? valor)
        {
            // The option list is reused from TiendasParaSelector, keeping only the entries with a
            // real IdTienda. The store-less options are dropped because a record cannot be saved
            // to them.
            var dt = new DataTable();
            dt.Columns.Add("IdTienda", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            foreach (var o in TiendasParaSelector(catalogo))
                if (o.IdTienda is int real)
                    dt.Rows.Add(real, o.Nombre);

            // A null, zero or negative current id leaves no preselected value.
            valor = null;
            if (!(actual is int id) || id <= 0) return dt;

            // If the current store is already in the list, it is selected and nothing is added.
            foreach (DataRow r in dt.Rows)
                if (Convert.ToInt32(r["IdTienda"], System.Globalization.CultureInfo.InvariantCulture) == id)
                { valor = id; return dt; }

            // Outside a re-edit, for example a default store that the user may not see, the value
            // is left unselected.
            if (!esDelRegistro) return dt;
            // Re-edición: se conserva la tienda que ya tiene el registro.
            string nombre = NombreTienda(id);
            if (nombre.Length == 0) nombre = "Tienda " + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // For example, a record in hidden store 12 named "Centro" adds the row "Centro (la que
            // tiene)". With no name it adds "Tienda 12 (la que tiene)". Saving unchanged then
            // keeps store 12.
            dt.Rows.Add(id, nombre + " (la que tiene)");
            valor = id;
            return dt;
        }

        /// <summary>El nombre de una tienda; vacío si no se encuentra o falla la lectura.</summary>
        public static string NombreTienda(int idTienda)
        {
            try { using var cnn = Abrir(); return NombreTienda(cnn, null, idTienda); }
            catch (Exception ex) { AppLogger.Debug($"[MesasTienda] nombre de tienda: {ex.Message}"); return ""; }
        }

        internal static string NombreTienda(SqlConnection cnn, SqlTransaction? tx, int idTienda)
        {
            // Returns the trimmed name, or an empty string when no store has that id. Callers
            // replace the empty result with their own text.
            using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre, N'') FROM dbo.Tiendas WHERE IdTienda = @t", cnn, tx);
            cmd.Parameters.AddWithValue("@t", idTienda);
            string n = cmd.ExecuteScalar()?.ToString()?.Trim() ?? "";
            return n;
        }

        /// <summary>El aviso de arriba del plano. Sin columnas de tienda, sin aviso.</summary>
        public static string AvisoPlano(int idTienda)
        {
            try
            {
                using var cnn = Abrir();
                // Without store columns there is no per-store split to report, so the banner stays
                // empty.
                if (!ColumnasDisponibles(cnn)) return "";

                // Una sola consulta: mesas activas de esta tienda, sin tienda y de otra tienda.
                using var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(CASE WHEN IdTienda = @t THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN IdTienda IS NULL THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN IdTienda IS NOT NULL AND IdTienda <> @t THEN 1 ELSE 0 END), 0)
FROM   dbo.Mesas WHERE Activa = 1", cnn);
                cmd.Parameters.AddWithValue("@t", idTienda);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return "";
                // For example, with idTienda 3 and active tables in stores 3, 3, NULL and 5, the
                // three counts are 2, 1 and 1. The ISNULL around each SUM returns 0 when there are
                // no active tables at all.
                int deLa   = Convert.ToInt32(r.GetValue(0));
                int sinTda = Convert.ToInt32(r.GetValue(1));
                int deOtra = Convert.ToInt32(r.GetValue(2));
                // The reader is closed before NombreTienda runs another command on the same
                // connection.
                r.Close();

                return MesasPorTienda.AvisoPlano(NombreTienda(cnn, null, idTienda), deLa, sinTda, deOtra);
            }
            catch (Exception ex) { AppLogger.Debug($"[MesasTienda] aviso del plano: {ex.Message}"); return ""; }   // nunca tumba el plano
        }

        /// <summary>Las zonas de una tienda (o las sin tienda si <paramref name="idTienda"/> es nulo).</summary>
        public static List<ZonaDeTienda> ZonasDeTienda(int? idTienda, bool soloActivas)
        {
            var zonas = new List<ZonaDeTienda>();
            using var cnn = Abrir();
            // A database without a Zonas table yields an empty list instead of an error.
            if (!Tabla(cnn, null, "Zonas")) return zonas;
            bool cols = ColumnasDisponibles(cnn);

            // Without store columns, idTienda is ignored and every zone is returned. A zone with
            // NULL Activa counts as active.
            string where = (soloActivas ? " AND ISNULL(Activa, 1) = 1" : "")
                         + (!cols ? "" : idTienda is not null ? " AND IdTienda = @t" : " AND IdTienda IS NULL");
            using var cmd = new SqlCommand(
                $"SELECT IdZona, Nombre, CAST(ISNULL(Activa, 1) AS BIT) AS Activa "
                + $"FROM dbo.Zonas WHERE 1 = 1{where} ORDER BY ISNULL(Orden, 0), Nombre", cnn);
            // The @t parameter is added only when the WHERE clause uses it, which is the same
            // condition used to build that clause.
            if (cols && idTienda is not null) cmd.Parameters.AddWithValue("@t", idTienda.Value);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                zonas.Add(new ZonaDeTienda(Convert.ToInt32(rd["IdZona"]),
                                            rd["Nombre"]?.ToString()?.Trim() ?? "",
                                            Convert.ToBoolean(rd["Activa"])));
            return zonas;
        }

        /// <summary>La grilla del catálogo: todas las mesas de la tienda, también las
        /// desactivadas. <c>idTienda</c> nulo = las que no tienen tienda.</summary>
        public static DataTable ListarMesas(int? idTienda)
        {
            var dt = new DataTable();
            using var cnn = Abrir();
            bool cols = ColumnasDisponibles(cnn);
            // The type and rate columns appear only when Mesas.IdTipoMesa and the TiposMesa table
            // both exist. Otherwise the grid has no Tipo or Tarifa columns.
            bool conTipos = Col(cnn, null, "Mesas", "IdTipoMesa") && Tabla(cnn, null, "TiposMesa");
            // Tarifa is filled only for types that charge by time. For example, a rate of 25 per
            // 15 minutes reads "25.00 / 15 min". Other types get an empty string.
            string campoTipo  = !conTipos ? "" : @", ISNULL(t.Nombre, '') AS Tipo,
                     CASE WHEN t.CobraTiempo = 1
                          THEN CONVERT(NVARCHAR(20), CAST(t.TarifaFraccion AS DECIMAL(18,2)))
                               + ' / ' + CONVERT(NVARCHAR(10), t.MinutosFraccion) + ' min'
                          ELSE '' END AS Tarifa";
            string join       = !conTipos ? "" : " LEFT JOIN dbo.TiposMesa t ON t.IdTipoMesa = m.IdTipoMesa";
            // With store columns, the zone name comes from the linked Zonas row and falls back to
            // the text stored on the table. Without them, only the stored text is used.
            string zonaNombre = cols ? "ISNULL(z.Nombre, m.Zona)" : "m.Zona";
            string joinZona   = cols ? " LEFT JOIN dbo.Zonas z ON z.IdZona = m.IdZona" : "";
            // Without store columns, there is no filter and every table is listed, whatever
            // idTienda is. With them, a null idTienda selects the tables that have no store.
            string filtro     = !cols ? "" : idTienda is not null ? " WHERE m.IdTienda = @t" : " WHERE m.IdTienda IS NULL";
            using var cmd = new SqlCommand($@"
SELECT m.IdMesa, m.Numero, {zonaNombre} AS Zona, m.Capacidad,
       CASE m.Status WHEN 1 THEN 'Libre' WHEN 2 THEN 'Ocupada' WHEN 3 THEN 'Reservada'
                     WHEN 4 THEN 'Cuenta' WHEN 5 THEN 'Limpieza' ELSE '?' END AS Estado,
       m.Activa{campoTipo}
FROM   dbo.Mesas m{joinZona}{join}{filtro}
ORDER  BY m.Activa DESC, Zona, m.Numero", cnn);
            // Inactive tables are included and sorted after the active ones, because Activa DESC
            // comes first in the ORDER BY.
            if (cols && idTienda is not null) cmd.Parameters.AddWithValue("@t", idTienda.Value);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        public sealed class OpcionTienda
        {
            public OpcionTienda(int? idTienda, string nombre, bool activa, bool esTodas = false)
            {
                // When esTodas is true, the id is always null whatever is passed. EsSinTienda can
                // then tell the two store-less options apart.
                IdTienda = esTodas ? null : idTienda;
                Nombre   = nombre;
                Activa   = activa;
                EsTodas = esTodas;
            }
            /// <summary>La tienda real; <c>null</c> en las opciones apartadas.</summary>
            public int? IdTienda { get; }
            public string Nombre { get; }
            public bool Activa   { get; }
            public bool EsTodas { get; }
            /// <summary>La opción apartada «(Sin tienda asignada · N)».</summary>
            public bool EsSinTienda => IdTienda is null && !EsTodas;
            /// <summary>
            /// The display text is the name, so any control that shows items through ToString lists
            /// the label with its count or inactive mark.
            /// </summary>
            public override string ToString() => Nombre;
        }

        /// <summary>Una zona con su estado, para los selectores.</summary>
        public sealed class ZonaDeTienda
        {
            public ZonaDeTienda(int idZona, string nombre, bool activa)
            { IdZona = idZona; Nombre = nombre; Activa = activa; }
            public int IdZona   { get; }
            public string Nombre { get; }
            public bool Activa   { get; }
            /// <summary>
            /// Inactive zones still appear in selectors but carry the " (inactiva)" suffix.
            /// </summary>
            public override string ToString() => Activa ? Nombre : Nombre + " (inactiva)";
        }

        /// <summary>La mesa tal como está guardada, para rellenar la ficha.
        /// Devuelve nulo si la mesa no existe.</summary>
        public static FichaMesa LeerMesa(int idMesa)
        {
            using var cnn = Abrir();
            bool cols     = ColumnasDisponibles(cnn);
            bool hayForma = Col(cnn, null, "Mesas", "Forma");
            bool conTipos = Col(cnn, null, "Mesas", "IdTipoMesa");

            // Optional columns are only selected when they exist. The readers below check the same
            // flags before indexing, so a missing column never causes a lookup error.
            using var cmd = new SqlCommand(
                $@"SELECT Numero, Zona, Capacidad, Activa{(cols ? ", IdTienda, IdZona" : "")}{(hayForma ? ", Forma" : "")}{(conTipos ? ", IdTipoMesa" : "")} FROM dbo.Mesas WHERE IdMesa = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idMesa);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null!;

            var f = new FichaMesa { IdMesa = idMesa };
            f.Numero    = rd["Numero"]?.ToString()?.Trim() ?? "";
            f.Zona      = rd["Zona"]?.ToString()?.Trim() ?? "";
            // A NULL capacity reads as 4 and a NULL or missing Forma reads as 1, matching the
            // FichaMesa defaults. A NULL Activa reads as false.
            f.Capacidad = rd["Capacidad"] == DBNull.Value ? 4 : Convert.ToInt32(rd["Capacidad"]);
            f.Activa    = rd["Activa"] != DBNull.Value && Convert.ToBoolean(rd["Activa"]);
            f.IdTienda  = cols && rd["IdTienda"] != DBNull.Value ? Convert.ToInt32(rd["IdTienda"]) : null;
            f.IdZona    = cols && rd["IdZona"]   != DBNull.Value ? Convert.ToInt32(rd["IdZona"])   : null;
            f.Forma     = hayForma && rd["Forma"] != DBNull.Value ? Convert.ToInt32(rd["Forma"]) : 1;
            f.IdTipoMesa = conTipos && rd["IdTipoMesa"] != DBNull.Value ? Convert.ToInt32(rd["IdTipoMesa"]) : null;
            return f;
        }

        /// <summary>
        /// Guarda la mesa con su zona y su tienda, en una transacción.
        /// Devuelve el <c>IdMesa</c>, nuevo o el mismo.
        /// </summary>
        public static int GuardarMesa(FichaMesa f)
        {
            // The number is checked before any connection opens. It is trimmed, must not be empty,
            // and must fit in 10 characters: "  12A " becomes "12A", while an 11-character label
            // is rejected.
            if (f is null) throw new ArgumentNullException(nameof(f));

            string numero = (f.Numero ?? "").Trim();
            if (numero.Length == 0)
                throw new InvalidOperationException("El número o la etiqueta de la mesa es obligatorio.");
            if (numero.Length > 10)
                throw new InvalidOperationException("El número de la mesa cabe en 10 caracteres.");

            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            // These are declared outside the try so the duplicate-key handler can still build its
            // message after a failure inside the transaction.
            bool cols = false;
            string nombreTda = "";
            try
            {
                // With store columns, a table must have a positive store id. The store name is
                // read inside the transaction only to word the error messages.
                cols = ColumnasDisponibles(cnn, tx);
                if (cols && (f.IdTienda is null or <= 0))
                    throw new InvalidOperationException(
                        "Elija la tienda de la mesa: una mesa sin tienda no se ve en ningún plano.");
                if (cols) nombreTda = NombreTienda(cnn, tx, f.IdTienda!.Value);

                // ── Los avisos se miran dentro de la transacción, antes del INSERT/UPDATE ──
                int? tiendaActual = null; bool activaActual = true;
                // Editing locks the existing row until commit, so two concurrent saves of the same
                // table run one after the other. If the row vanished, the edit fails instead of
                // silently inserting.
                if (f.IdMesa is int idEditada)
                {
                    using var que = new SqlCommand(
                        $"SELECT Activa{(cols ? ", IdTienda" : "")} FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id", cnn, tx);
                    que.Parameters.AddWithValue("@id", idEditada);
                    using var qr = que.ExecuteReader();
                    if (!qr.Read())
                        throw new InvalidOperationException(
                            "La mesa ya no existe: alguien la borró mientras se editaba.");
                    activaActual = qr["Activa"] != DBNull.Value && Convert.ToBoolean(qr["Activa"]);
                    if (cols && qr["IdTienda"] != DBNull.Value) tiendaActual = Convert.ToInt32(qr["IdTienda"]);
                }

                // A move between stores is only checked when the store columns exist and an
                // existing table is edited. For example, a stored store of NULL and a chosen store
                // of 4 counts as a change.
                bool cambiaDeTienda = cols && f.IdMesa is not null && tiendaActual != f.IdTienda;
                // The deactivation check runs only on an active-to-inactive transition. Saving a
                // table that was already inactive skips it.
                bool seApaga        = f.IdMesa is not null && activaActual && !f.Activa;
                if (cambiaDeTienda || seApaga)
                {
                    // Usage is read once and shared by both checks. A table with an open bill or
                    // pending reservations can neither move store nor be switched off.
                    var uso = LeerUso(cnn, tx, f.IdMesa!.Value);
                    if (cambiaDeTienda)
                    {
                        var v = MesasPorTienda.PuedeCambiarDeTienda(numero, uso.CuentaAbierta, uso.ReservacionesPendientes);
                        if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
                    }
                    if (seApaga)
                    {
                        var v = MesasPorTienda.PuedeDesactivar(numero, uso.CuentaAbierta, uso.ReservacionesPendientes);
                        if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
                    }
                }

                // ── El número repetido en la misma tienda se mira dentro de la transacción ──
                if (cols)
                {
                    // Numbers must be unique within the store, ignoring the table itself. A new
                    // table passes 0 as @id so the exclusion still has a value. Without store
                    // columns, uniqueness is left to the database and caught below as error 2601
                    // or 2627.
                    using var quien = new SqlCommand(
                        "SELECT TOP 1 1 FROM dbo.Mesas WHERE IdTienda = @t AND Numero = @n AND IdMesa <> @id", cnn, tx);
                    quien.Parameters.AddWithValue("@t", f.IdTienda!.Value);
                    quien.Parameters.AddWithValue("@n", numero);
                    quien.Parameters.AddWithValue("@id", f.IdMesa ?? 0);
                    if (quien.ExecuteScalar() != null)
                        throw new InvalidOperationException(MesasPorTienda.NumeroRepetido(numero, nombreTda));
                }

                // ── La zona en la tienda de la mesa ────────
                int? idZonaFinal = null;
                // With store columns, ResolverZona may swap both the id and the name, and may
                // create the zone. Without them, only the trimmed text is stored and IdZona is not
                // written.
                string zonaFinal = (f.Zona ?? "").Trim();
                if (cols)
                {
                    var quien = ResolverZona(cnn, tx, f.IdTienda!.Value, f.IdZona, zonaFinal);
                    idZonaFinal = quien.idZona;
                    zonaFinal = quien.nombre;
                }
                // The zone text is normalized in both schemas before it is written to Mesas.Zona.
                zonaFinal = MesasPorTienda.NormalizarNombre(zonaFinal);

                // ── El INSERT/UPDATE ───────────────────────────────────
                bool hayForma = Col(cnn, tx, "Mesas", "Forma");
                // Each optional column is probed inside the transaction. Its flag drives both the
                // SQL text and the parameters Parametros adds, so the two always stay in step.
                bool conTipos   = Col(cnn, tx, "Mesas", "IdTipoMesa");
                bool hayXY    = Col(cnn, tx, "Mesas", "PosX")
                             && Col(cnn, tx, "Mesas", "PosY");

                if (f.IdMesa is int id)
                {
                    // The update sets only the ficha fields. It leaves Status, PosX and PosY
                    // unchanged, so saving the ficha never moves a table on the plan or changes
                    // its service state.
                    using var upd = new SqlCommand(
                        @"UPDATE dbo.Mesas SET Numero = @n, Zona = @z, Capacidad = @c, Activa = @a"
                        + (cols    ? ", IdTienda = @t, IdZona = @zid" : "")
                        + (hayForma ? ", Forma = @f" : "")
                        + (conTipos ? ", IdTipoMesa = @tipo" : "")
                        // No se toca Status ni PosX/PosY.
                        + " WHERE IdMesa = @id", cnn, tx);
                    Parametros(upd, f, numero, zonaFinal, idZonaFinal, cols, hayForma, conTipos);
                    upd.Parameters.AddWithValue("@id", id);
                    upd.ExecuteNonQuery();
                    tx.Commit();
                    return id;
                }
                // ── INSERT, en la tienda que se eligió; con posición solo si la trae.
                bool conXY = hayXY && f.PosX is not null && f.PosY is not null;
                // New tables always start with Status 1, which ListarMesas shows as "Libre". PosX
                // and PosY are written only when both columns exist and the ficha carries both
                // values. Otherwise the database default applies.
                using var ins = new SqlCommand(
                    @"INSERT INTO dbo.Mesas (Numero, Zona, Capacidad, Activa, Status"
                    + (cols      ? ", IdTienda, IdZona" : "")
                    + (hayForma  ? ", Forma" : "")
                    + (conTipos  ? ", IdTipoMesa" : "")
                    + (conXY     ? ", PosX, PosY" : "")
                    + ") OUTPUT INSERTED.IdMesa VALUES (@n, @z, @c, @a, 1"
                    + (cols     ? ", @t, @zid" : "")
                    + (hayForma ? ", @f" : "")
                    + (conTipos ? ", @tipo" : "")
                    + (conXY    ? ", @x, @y" : "") + ")", cnn, tx);
                Parametros(ins, f, numero, zonaFinal, idZonaFinal, cols, hayForma, conTipos);
                if (conXY)
                {
                    // A negative coordinate is raised to 0. For example, (-15, 30) is stored as
                    // (0, 30).
                    ins.Parameters.AddWithValue("@x", Math.Max(0, f.PosX!.Value));
                    ins.Parameters.AddWithValue("@y", Math.Max(0, f.PosY!.Value));
                }
                // OUTPUT INSERTED.IdMesa returns the new id as the scalar result of the INSERT.
                int nuevo = Convert.ToInt32(ins.ExecuteScalar());
                tx.Commit();
                return nuevo;
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                // La garantía final sigue siendo la base.
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                // Unique-key violations (errors 2601 and 2627) become the user-facing duplicate
                // message, worded per store when store columns exist.
                throw new InvalidOperationException(
                    cols ? MesasPorTienda.NumeroRepetido(numero, nombreTda)
                         : "Ya existe una mesa con ese número. Puede estar desactivada: búsquela en el catálogo y reactívela, o use otro número.");
            }
            catch
            {
                // Any other failure rolls back and rethrows the original exception unchanged. A
                // failing rollback is ignored so it does not hide the real error.
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                throw;
            }
        }

        /// <summary>Los parámetros comunes del INSERT y el UPDATE de la mesa.</summary>
        private static void Parametros(SqlCommand cmd, FichaMesa f,
            string numero, string zona, int? idZona, bool cols, bool hayForma, bool conTipos)
        {
            cmd.Parameters.AddWithValue("@n", numero);
            cmd.Parameters.AddWithValue("@z", zona);
            // Capacity is clamped to 1..99. For example, 0 is stored as 1 and 150 as 99.
            cmd.Parameters.AddWithValue("@c", Math.Clamp(f.Capacidad, 1, 99));
            cmd.Parameters.AddWithValue("@a", f.Activa);
            if (cols)
            {
                cmd.Parameters.AddWithValue("@t", f.IdTienda!.Value);
                // A null zone id is sent as DBNull, so the table is stored without a linked zone.
                cmd.Parameters.AddWithValue("@zid", idZona is null ? (object)DBNull.Value : idZona.Value);
            }
            // Forma goes through MesaGeometria.Desde and is sent as a byte.
            if (hayForma) cmd.Parameters.AddWithValue("@f", (byte)MesaGeometria.Desde(f.Forma));
            // A missing, zero or negative type id is stored as NULL.
            if (conTipos)
                cmd.Parameters.AddWithValue("@tipo",
                    f.IdTipoMesa is int t && t > 0 ? (object)t : DBNull.Value);
        }

        /// <summary>La zona que va en la mesa: si el IdZona elegido es de esta
        /// tienda se usa; si no, se busca por nombre entre las zonas de esta tienda
        /// y, si no está, se crea.</summary>
        private static (int? idZona, string nombre) ResolverZona(SqlConnection cnn, SqlTransaction tx,
            int idTienda, int? idZona, string nombre)
        {
            // Todas las zonas de la tienda, también las desactivadas.
            var zonas = LeerZonasCore(cnn, tx, idTienda);

            // The chosen zone id is kept only if it belongs to this store, inactive zones
            // included. Otherwise only its name is reused, so the table never links to another
            // store's zone.
            if (idZona is int z)
            {
                var existente = zonas.FirstOrDefault(x => x.IdZona == z);
                if (existente != null) return (existente.IdZona, existente.Nombre);
                // La zona elegida es de otra tienda: se toma su nombre.
                using var cmd = new SqlCommand("SELECT Nombre FROM dbo.Zonas WHERE IdZona = @z", cnn, tx);
                cmd.Parameters.AddWithValue("@z", z);
                // If the id matches no zone at all, the name typed on the ficha is kept.
                nombre = cmd.ExecuteScalar()?.ToString() ?? nombre;
            }

            // ZonaDestino decides between no zone, an existing zone of this store, or a new one.
            // The result is a tuple of the action, the zone id and the final name.
            var accion = MesasPorTienda.ZonaDestino(nombre, zonas);
            if (accion is null) return (null, "");                         // sin zona
            // Reusing an existing zone takes both its id and its stored name.
            if (accion.Value.Item1 == MesasPorTienda.AccionZona.Usar)
                return (accion.Value.Item2, accion.Value.Item3);

            // Crear: siempre en la tienda en la que se guarda la mesa.
            using var ins = new SqlCommand(@"
INSERT INTO dbo.Zonas (Nombre, Orden, Activa, IdTienda)
OUTPUT INSERTED.IdZona
VALUES (@n, (SELECT ISNULL(MAX(Orden), 0) + 1 FROM dbo.Zonas WHERE IdTienda = @t), 1, @t)", cnn, tx);
            // The new zone is active and gets the next Orden within its store. For example, with
            // store zones ordered 1, 2 and 3 it gets 4, and in a store without zones it gets 1.
            ins.Parameters.AddWithValue("@n", accion.Value.Item3);
            ins.Parameters.AddWithValue("@t", idTienda);
            return (Convert.ToInt32(ins.ExecuteScalar()), accion.Value.Item3);
        }

        /// <summary>Las zonas de una tienda, para decidir la zona de la mesa.</summary>
        private static List<MesasPorTienda.ZonaExistente> LeerZonasCore(
            SqlConnection cnn, SqlTransaction? tx, int idTienda)
        {
            var zonas = new List<MesasPorTienda.ZonaExistente>();
            // Inactive zones are included so a name match can revive an existing zone instead of
            // creating a duplicate. The store id comes from the argument, not from the row.
            using var cmd = new SqlCommand("SELECT IdZona, IdTienda, Nombre, ISNULL(Orden, 0) AS Orden FROM dbo.Zonas WHERE IdTienda = @t ORDER BY IdZona", cnn, tx);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                zonas.Add(new MesasPorTienda.ZonaExistente(
                    Convert.ToInt32(rd["IdZona"]),
                    idTienda,
                    rd["Nombre"]?.ToString(),
                    Convert.ToInt32(rd["Orden"])));
            return zonas;
        }

        /// <summary>Lo que tiene una mesa guardado: cuenta abierta, reservaciones,
        /// comandas, tiempos y grupos que encabeza.</summary>
        internal static UsoMesa LeerUso(SqlConnection cnn, SqlTransaction? tx, int idMesa)
        {
            // Each optional table is probed first. A missing table turns its subquery into the
            // constant 0, so the same query runs on any schema.
            bool resv  = Tabla(cnn, tx, "Reservaciones");
            bool temp  = Tabla(cnn, tx, "ComandaTiempos");
            bool grupMd = Tabla(cnn, tx, "MesasGrupos");
            bool grupo = grupMd && Col(cnn, tx, "Mesas", "IdGrupoMesa");

            // An open bill is a comanda on this table with Status not in 5 or 6. When grouped, an
            // open comanda on the master table of an active group also counts. Pending
            // reservations are those with status 1 or 2 from midnight today, which is
            // HorarioSistema.SqlAhora() cast to a date.
            using var cmd = new SqlCommand($@"
SELECT m.Numero, m.Activa,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.MaestroComandas mc WHERE mc.IdMesa = m.IdMesa AND mc.Status NOT IN (5, 6))
            {(grupo ? "OR EXISTS (SELECT 1 FROM dbo.MesasGrupos g\r\n                                      INNER JOIN dbo.MaestroComandas mc ON mc.IdMesa = g.IdMesaMaestra AND mc.Status NOT IN (5, 6)\r\n                                      WHERE g.IdGrupoMesa = m.IdGrupoMesa AND ISNULL(g.Activo, 1) = 1)" : "")}
            THEN 1 ELSE 0 END AS CuentaAbierta,
       {(resv  ? "(SELECT COUNT(*) FROM dbo.Reservaciones r WHERE r.IdMesa = m.IdMesa AND r.Status IN (1, 2)\r\n                          AND r.FechaHora >= CAST(CAST(" + HorarioSistema.SqlAhora() + " AS DATE) AS DATETIME))" : "0")} AS ReservacionesPendientes,
       (SELECT COUNT(*) FROM dbo.MaestroComandas mc WHERE mc.IdMesa = m.IdMesa) AS Comandas,
       {(resv  ? "(SELECT COUNT(*) FROM dbo.Reservaciones r WHERE r.IdMesa = m.IdMesa)" : "0")} AS Reservaciones,
       {(temp  ? "(SELECT COUNT(*) FROM dbo.ComandaTiempos ct WHERE ct.IdMesa = m.IdMesa)" : "0")} AS Tiempos,
       {(grupMd  ? "(SELECT COUNT(*) FROM dbo.MesasGrupos g WHERE g.IdMesaMaestra = m.IdMesa)" : "0")} AS Grupos
FROM   dbo.Mesas m
WHERE  m.IdMesa = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idMesa);
            using var r = cmd.ExecuteReader();
            // A missing table is an error here, not an empty result, so each caller fails with a
            // clear message.
            if (!r.Read()) throw new InvalidOperationException("La mesa ya no existe.");
            return new UsoMesa
            {
                Numero = r["Numero"]?.ToString()?.Trim() ?? "",
                Activa = r["Activa"] != DBNull.Value && Convert.ToBoolean(r["Activa"]),
                CuentaAbierta = Convert.ToInt32(r["CuentaAbierta"]) == 1,
                ReservacionesPendientes = Convert.ToInt32(r["ReservacionesPendientes"]),
                Comandas       = Convert.ToInt32(r["Comandas"]),
                Reservaciones  = Convert.ToInt32(r["Reservaciones"]),
                Tiempos        = Convert.ToInt32(r["Tiempos"]),
                GruposQueEncabeza = Convert.ToInt32(r["Grupos"]),
            };
        }

        // ══════════════ Activar / desactivar ══════════════

        /// <summary>
        /// Apaga o prende una mesa. Apagarla se revisa contra cuenta abierta y
        /// reservaciones del día.
        /// </summary>
        public static void CambiarActiva(int idMesa, bool activa)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                // La fila queda bloqueada mientras se revisa.
                using (var sel = new SqlCommand("SELECT IdMesa FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id", cnn, tx))
                {
                    // The row is locked before the check so nothing can change it between the
                    // verdict and the UPDATE.
                    sel.Parameters.AddWithValue("@id", idMesa);
                    if (sel.ExecuteScalar() is null)
                        throw new InvalidOperationException("La mesa ya no existe.");
                }
                // Only switching off is checked. Turning a table on needs no verdict.
                if (!activa)
                {
                    var uso = LeerUso(cnn, tx, idMesa);
                    var v = MesasPorTienda.PuedeDesactivar(uso.Numero, uso.CuentaAbierta, uso.ReservacionesPendientes);
                    if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
                }
                using var cmd = new SqlCommand("UPDATE dbo.Mesas SET Activa = @a WHERE IdMesa = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@a", activa);
                cmd.Parameters.AddWithValue("@id", idMesa);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>La predicción del «Eliminar»: qué decir antes de borrar.</summary>
        public static MesasPorTienda.Veredicto RevisarBorradoMesa(int idMesa)
        {
            // This runs without a transaction or locks, so the answer may change before the
            // delete. BorrarMesa repeats the same check under a lock.
            using var cnn = Abrir();
            var uso = LeerUso(cnn, null, idMesa);
            return MesasPorTienda.PuedeBorrar(uso.Numero, uso.Comandas,
                uso.Reservaciones, uso.Tiempos, uso.GruposQueEncabeza);
        }

        /// <summary>Desactiva todas las mesas seleccionadas, o ninguna si alguna no
        /// se puede apagar; el error explica cuáles.</summary>
        public static void DesactivarMesas(IReadOnlyCollection<int> ids)
        {
            // A null or empty selection does nothing and opens no connection.
            if (ids is null || ids.Count == 0) return;
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                var encendidas = new List<string>();
                // Duplicates are removed and rows are locked in ascending id order, so two
                // overlapping calls request their locks in the same sequence.
                foreach (var id in ids.Distinct().OrderBy(i => i))
                {
                    using (var sel = new SqlCommand("SELECT IdMesa FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id", cnn, tx))
                    {
                        sel.Parameters.AddWithValue("@id", id);
                        // Ids that no longer exist are skipped. They stay in the IN list below,
                        // where the UPDATE simply matches nothing.
                        if (sel.ExecuteScalar() is null) continue;    // ya no existe
                    }
                    var uso = LeerUso(cnn, tx, id);
                    var v = MesasPorTienda.PuedeDesactivar(uso.Numero, uso.CuentaAbierta, uso.ReservacionesPendientes);
                    if (!v.Permitido) encendidas.Add(v.Explicacion);
                }
                // All or nothing: one refusal stops every table, and the error lists each
                // explanation on its own line.
                if (encendidas.Count > 0)
                    throw new InvalidOperationException(
                        "No se desactivó ninguna:\n\n" + string.Join("\n", encendidas));

                // The IN list is built from integers formatted with the invariant culture, for
                // example "3,8,15".
                string en = string.Join(",", ids.Distinct().Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                using var upd = new SqlCommand($"UPDATE dbo.Mesas SET Activa = 0 WHERE IdMesa IN ({en})", cnn, tx);
                upd.ExecuteNonQuery();
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>
        /// Borra la mesa solo si no tiene nada guardado; si lo tiene, el error
        /// explica que se desactive.
        /// </summary>
        public static void BorrarMesa(int idMesa)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            // The number is read under the lock and kept outside the try, so the foreign-key
            // handler can name the table.
            string numero = "";
            try
            {
                using (var sel = new SqlCommand("SELECT Numero FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id", cnn, tx))
                {
                    sel.Parameters.AddWithValue("@id", idMesa);
                    var el = sel.ExecuteScalar();
                    if (el is null) throw new InvalidOperationException("La mesa ya no existe.");
                    numero = el.ToString()?.Trim() ?? "";
                }

                // A table with comandas, reservations, times or groups it heads is refused. The
                // caller is told to deactivate it instead.
                var uso = LeerUso(cnn, tx, idMesa);
                var v   = MesasPorTienda.PuedeBorrar(uso.Numero, uso.Comandas,
                    uso.Reservaciones, uso.Tiempos, uso.GruposQueEncabeza);
                if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);

                using var del = new SqlCommand(
                    "DELETE FROM dbo.Mesas WHERE IdMesa = @id", cnn, tx);
                del.Parameters.AddWithValue("@id", idMesa);
                del.ExecuteNonQuery();
                tx.Commit();
            }
            catch (SqlException ex) when (ex.Number == 547)   // FK que el LeerUso no vio
            {
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                // Error 547 is a constraint conflict: a link that LeerUso does not count still
                // blocks the delete, and gets the same "deactivate instead" advice.
                throw new InvalidOperationException(
                    "La mesa " + numero + " ya se usó (otro registro la liga): no se borra, se desactiva.");
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        // ═══════════════════════════ Las zonas ═══════════════════════════
        /// <summary>Las zonas del catálogo; <c>idTienda</c> nulo = las que no tienen tienda.</summary>
        public static DataTable ListarZonas(int? idTienda)
        {
            var dt = new DataTable();
            using var cnn = Abrir();
            if (!Tabla(cnn, null, "Zonas")) return dt;
            bool cols = ColumnasDisponibles(cnn);
            // The Mesas column counts only active tables. With store columns, tables are matched
            // by IdZona. Without them, they are matched by zone name text.
            string mesas = cols ? "(SELECT COUNT(*) FROM dbo.Mesas m WHERE m.IdZona = z.IdZona AND m.Activa = 1)"
                                : "(SELECT COUNT(*) FROM dbo.Mesas m WHERE m.Zona = z.Nombre AND m.Activa = 1)";
            // With store columns, a null idTienda lists the zones without a store. Without them,
            // every zone is listed.
            string where = !cols ? "" : idTienda is not null ? " WHERE z.IdTienda = @t" : " WHERE z.IdTienda IS NULL";
            using var cmd = new SqlCommand(
                $"SELECT z.IdZona, z.Nombre, z.Orden, z.Activa, {mesas} AS Mesas FROM dbo.Zonas z{where} ORDER BY z.Orden, z.Nombre", cnn);
            if (cols && idTienda is not null) cmd.Parameters.AddWithValue("@t", idTienda.Value);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>La zona tal como está en la base, para rellenar la ficha.</summary>
        public static FichaZona LeerZona(int idZona)
        {
            using var cnn = Abrir();
            bool cols = ColumnasDisponibles(cnn);
            using var cmd = new SqlCommand(
                $"SELECT Nombre, Orden, Activa{(cols ? ", IdTienda" : "")} FROM dbo.Zonas WHERE IdZona = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idZona);
            using var rd = cmd.ExecuteReader();
            // Returns null when no zone has this id. A NULL Orden reads as 0 and a NULL Activa as
            // false.
            if (!rd.Read()) return null!;
            return new FichaZona
            {
                IdZona   = idZona,
                Nombre   = rd["Nombre"]?.ToString()?.Trim() ?? "",
                Orden    = rd["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Orden"]),
                Activa   = rd["Activa"] != DBNull.Value && Convert.ToBoolean(rd["Activa"]),
                IdTienda = cols && rd["IdTienda"] != DBNull.Value ? Convert.ToInt32(rd["IdTienda"]) : null,
            };
        }

        /// <summary>Guarda la zona. El nombre repetido en la misma tienda se mira
        /// dentro de la transacción.</summary>
        public static int GuardarZona(FichaZona f)
        {
            // The name is normalized before any check, so the emptiness test, the duplicate search
            // and the stored value all use the same text.
            if (f is null) throw new ArgumentNullException(nameof(f));
            // Se normaliza: sin espacios sobrantes ni dobles.
            string nombre = MesasPorTienda.NormalizarNombre(f.Nombre);
            if (nombre.Length == 0) throw new InvalidOperationException("El nombre de la zona es obligatorio.");

            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            // These are declared outside the try so the catch handlers can word their messages.
            bool cols = false; string nombreTda = ""; string nombreAnterior = "";
            try
            {
                cols = ColumnasDisponibles(cnn, tx);
                // With store columns, every zone must belong to a positive store id.
                if (cols && (f.IdTienda is null or <= 0))
                    throw new InvalidOperationException("Elija la tienda de la zona.");
                if (cols) nombreTda = NombreTienda(cnn, tx, f.IdTienda!.Value);

                if (f.IdZona is int id)
                {
                    // The zone row stays locked until commit. The previous name is kept so that,
                    // without store columns, tables can be relinked by their old text.
                    using var que = new SqlCommand(
                        $"SELECT Activa, Nombre{(cols ? ", IdTienda" : "")} FROM dbo.Zonas WITH (UPDLOCK, HOLDLOCK) WHERE IdZona = @id", cnn, tx);
                    que.Parameters.AddWithValue("@id", id);
                    using var qr = que.ExecuteReader();
                    if (!qr.Read()) throw new InvalidOperationException("La zona ya no existe.");
                    bool activaActual = qr["Activa"] != DBNull.Value && Convert.ToBoolean(qr["Activa"]);
                    int? tndActual    = cols && qr["IdTienda"] != DBNull.Value ? Convert.ToInt32(qr["IdTienda"]) : null;
                    nombreAnterior    = qr["Nombre"]?.ToString() ?? "";
                    qr.Close();

                    // Una zona con mesas no se pasa a otra tienda.
                    if (cols && tndActual != f.IdTienda && tndActual is not null)
                    {
                        // Only a zone that already had a store is blocked from moving, and only if
                        // it has any tables, active or not. A zone with no store can be assigned
                        // to one freely.
                        int conMesas = ContarMesasDeZona(cnn, tx, id, false);
                        if (conMesas > 0)
                            throw new InvalidOperationException(
                                "La zona «" + nombre + "» tiene mesas de su tienda: no se pasa a otra. "
                              + "Cree la zona en la otra tienda y pase ahí las mesas.");
                    }

                    // ── Desactivarla: se revisa contra las mesas activas que tiene ──
                    if (activaActual && !f.Activa)
                    {
                        // Switching off is refused while the zone has active tables. Inactive
                        // tables do not block it.
                        var v = MesasPorTienda.PuedeDesactivarZona(nombre,
                            ContarMesasDeZona(cnn, tx, id, soloActivas: true));
                        if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
                    }
                }

                // ── Repetida en la misma tienda ──
                using (var quien = new SqlCommand(
                    "SELECT TOP 1 1 FROM dbo.Zonas WHERE Nombre = @n AND IdZona <> @id" + (cols ? " AND IdTienda = @t" : ""), cnn, tx))
                {
                    // The duplicate search excludes the zone itself (0 for a new one). With store
                    // columns it looks only within the chosen store; without them, across all
                    // zones.
                    quien.Parameters.AddWithValue("@n", nombre);
                    quien.Parameters.AddWithValue("@id", f.IdZona ?? 0);
                    if (cols) quien.Parameters.AddWithValue("@t", f.IdTienda!.Value);
                    if (quien.ExecuteScalar() != null)
                        throw new InvalidOperationException(ZonaRepetida(nombre, nombreTda));
                }

                int idFinal;
                if (f.IdZona is int idZona)
                {
                    using var upd = new SqlCommand(
                        "UPDATE dbo.Zonas SET Nombre = @n, Orden = @o, Activa = @a"
                        + (cols ? ", IdTienda = @t" : "") + " WHERE IdZona = @id", cnn, tx);
                    upd.Parameters.AddWithValue("@n", nombre);
                    // A negative order is stored as 0.
                    upd.Parameters.AddWithValue("@o", Math.Max(0, f.Orden));
                    upd.Parameters.AddWithValue("@a", f.Activa);
                    if (cols) upd.Parameters.AddWithValue("@t", f.IdTienda!.Value);
                    upd.Parameters.AddWithValue("@id", idZona);
                    upd.ExecuteNonQuery();
                    idFinal = idZona;

                    // ── Renombrarla renombra el texto de zona de sus mesas ─────────────────────
                    if (cols)
                    {
                        // The VARBINARY comparison is byte by byte, so a change of case alone,
                        // such as "terraza" to "Terraza", is still copied onto the linked tables.
                        using var remesa = new SqlCommand("UPDATE dbo.Mesas SET Zona = @n WHERE IdZona = @id AND CAST(Zona AS VARBINARY(200)) <> CAST(@n AS VARBINARY(200))", cnn, tx);
                        remesa.Parameters.AddWithValue("@n", nombre);
                        remesa.Parameters.AddWithValue("@id", idZona);
                        remesa.ExecuteNonQuery();
                    }
                    else
                    {
                        // Sin columnas de tienda las mesas se ligan por el nombre anterior.
                        using var remesa = new SqlCommand("UPDATE dbo.Mesas SET Zona = @n WHERE Zona = @v", cnn, tx);
                        remesa.Parameters.AddWithValue("@n", nombre);
                        // The old name is matched exactly as stored. Tables whose text differs
                        // only by spaces or case keep the old zone text.
                        remesa.Parameters.AddWithValue("@v", nombreAnterior);
                        remesa.ExecuteNonQuery();
                    }
                }
                else
                {
                    // New zones take the typed order and active flag. OUTPUT INSERTED.IdZona
                    // returns the new id.
                    using var ins = new SqlCommand(
                        @"INSERT INTO dbo.Zonas (Nombre, Orden, Activa"
                        + (cols ? ", IdTienda" : "")
                        + ") OUTPUT INSERTED.IdZona VALUES (@n, @o, @a" + (cols ? ", @t" : "") + ")", cnn, tx);
                    ins.Parameters.AddWithValue("@n", nombre);
                    ins.Parameters.AddWithValue("@o", Math.Max(0, f.Orden));
                    ins.Parameters.AddWithValue("@a", f.Activa);
                    if (cols) ins.Parameters.AddWithValue("@t", f.IdTienda!.Value);
                    idFinal = Convert.ToInt32(ins.ExecuteScalar());
                }

                tx.Commit();
                return idFinal;
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                throw new InvalidOperationException(ZonaRepetida(nombre, nombreTda));
            }
            catch (SqlException ex) when (ex.Number == 547)   // una FK que la mirada de antes no vio
            {
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                // Error 547 here is a constraint conflict from the UPDATE or INSERT. It is
                // reported as a zone that cannot change store because it has tables.
                throw new InvalidOperationException(
                    "La zona «" + nombre + "» tiene mesas de su tienda: no se pasa a otra tienda.");
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>
        /// Deletes a zone under a row lock, only when ContarMesasDeZona finds no tables at all,
        /// inactive ones included. A constraint conflict (547) is turned into the advice to
        /// deactivate instead.
        /// </summary>
        public static void BorrarZona(int idZona)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            string nombre = "";
            try
            {
                using (var sel = new SqlCommand("SELECT Nombre FROM dbo.Zonas WITH (UPDLOCK, HOLDLOCK) WHERE IdZona = @id", cnn, tx))
                {
                    sel.Parameters.AddWithValue("@id", idZona);
                    var el = sel.ExecuteScalar();
                    if (el is null) throw new InvalidOperationException("La zona ya no existe.");
                    nombre = el.ToString()?.Trim() ?? "";
                }

                // Every table counts here, so a zone whose tables are all inactive still cannot be
                // deleted.
                var v = MesasPorTienda.PuedeBorrarZona(nombre, ContarMesasDeZona(cnn, tx, idZona, soloActivas: false));
                if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);

                using var del = new SqlCommand("DELETE FROM dbo.Zonas WHERE IdZona = @id", cnn, tx);
                del.Parameters.AddWithValue("@id", idZona);
                del.ExecuteNonQuery();
                tx.Commit();
            }
            catch (SqlException ex) when (ex.Number == 547)
            {
                try { tx.Rollback(); } catch { /* ya se abortó */ }
                throw new InvalidOperationException(
                    "La zona «" + nombre + "» tiene mesas: no se borra, se desactiva.");
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>La predicción del «Eliminar» de la zona.</summary>
        public static MesasPorTienda.Veredicto RevisarBorradoZona(int idZona)
        {
            // Same rule as BorrarZona but read-only and without locks, for the warning shown
            // before the delete. A missing zone throws.
            using var cnn = Abrir();
            string nombre;
            using (var sel = new SqlCommand("SELECT Nombre FROM dbo.Zonas WHERE IdZona = @id", cnn))
            {
                sel.Parameters.AddWithValue("@id", idZona);
                var el = sel.ExecuteScalar();
                if (el is null) throw new InvalidOperationException("La zona ya no existe.");
                nombre = el.ToString()?.Trim() ?? "";
            }
            return MesasPorTienda.PuedeBorrarZona(nombre, ContarMesasDeZona(cnn, null, idZona, soloActivas: false));
        }

        /// <summary>
        /// Apaga o prende la zona; apagarla se revisa contra sus mesas activas.
        /// </summary>
        public static void CambiarActivaZona(int idZona, bool activa)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                string nombre;
                using (var sel = new SqlCommand("SELECT Nombre FROM dbo.Zonas WITH (UPDLOCK, HOLDLOCK) WHERE IdZona = @id", cnn, tx))
                {
                    sel.Parameters.AddWithValue("@id", idZona);
                    var el = sel.ExecuteScalar();
                    if (el is null) throw new InvalidOperationException("La zona ya no existe.");
                    nombre = el.ToString()?.Trim() ?? "";
                }
                // Only switching off is checked, against active tables. Turning a zone on is
                // always written.
                if (!activa)
                {
                    var v = MesasPorTienda.PuedeDesactivarZona(nombre,
                        ContarMesasDeZona(cnn, tx, idZona, soloActivas: true));
                    if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
                }
                using var cmd = new SqlCommand("UPDATE dbo.Zonas SET Activa = @a WHERE IdZona = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@a", activa);
                cmd.Parameters.AddWithValue("@id", idZona);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>
        /// Las mesas de una zona: por IdZona o, sin columnas de tienda, por el nombre.
        /// <para>Con <paramref name="soloActivas"/>, solo las activas.</para></summary>
        private static int ContarMesasDeZona(SqlConnection cnn, SqlTransaction? tx, int idZona, bool soloActivas)
        {
            bool cols = ColumnasDisponibles(cnn, tx);
            // Without store columns, tables are linked by name. A zone "Terraza" then counts every
            // table whose Zona text equals that name.
            string sql = !cols
                ? "SELECT COUNT(*) FROM dbo.Mesas m INNER JOIN dbo.Zonas z ON z.Nombre = m.Zona WHERE z.IdZona = @id"
                : "SELECT COUNT(*) FROM dbo.Mesas WHERE IdZona = @id";
            // The column is qualified with m. only in the join form, where both tables have an
            // Activa column.
            if (soloActivas) sql += cols ? " AND Activa = 1" : " AND m.Activa = 1";
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@id", idZona);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>El mensaje de zona repetida en la misma tienda.</summary>
        public static string ZonaRepetida(string nombre, string nombreTienda)
            => (string.IsNullOrWhiteSpace(nombreTienda)
                    ? "Esta tienda"
                    : "«" + nombreTienda.Trim() + "»")
             + " ya tiene una zona «" + nombre + "». "
             + "Puede estar desactivada: búsquela en el catálogo y reactívela, o use otro nombre.";

        /// <summary>Las mesas activas de la tienda para elegir, con su zona en el texto.</summary>
        public static DataTable MesasParaElegir(int idTienda)
        {
            var dt = new DataTable();
            using var cnn = Abrir();
            // FiltroTienda returns either an empty string or " AND " plus the store predicate on
            // ParametroTienda.
            string filtro   = FiltroTienda(cnn, null, "m");
            string zona     = ColumnasDisponibles(cnn) ? "ISNULL(z.Nombre, m.Zona)" : "m.Zona";
            string joinZona = ColumnasDisponibles(cnn) ? " LEFT JOIN dbo.Zonas z ON z.IdZona = m.IdZona" : "";
            // Texto joins the number and the zone. For example, table "7" in "Terraza" reads "7 ·
            // Terraza", and a table without a zone reads "7". A NULL Numero on IdMesa 42 reads
            // "#42". A NULL Activa counts as active here.
            using var cmd = new SqlCommand($@"
SELECT m.IdMesa, m.Numero,
       ISNULL(CAST(m.Numero AS NVARCHAR(50)), N'#' + CAST(m.IdMesa AS NVARCHAR(20)))
         + CASE WHEN ISNULL({zona}, N'') = N'' THEN N'' ELSE N' · ' + {zona} END AS Texto
FROM   dbo.Mesas m{joinZona}
WHERE  ISNULL(m.Activa, 1) = 1{filtro}
ORDER  BY {zona}, m.Numero", cnn);
            // The parameter is added only when the filter text is present, since the SQL uses it
            // only then.
            if (filtro.Length > 0) cmd.Parameters.AddWithValue(ParametroTienda, idTienda);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// The zone ficha. A null IdZona means a new zone for GuardarZona. New zones default to
        /// active and order 0.
        /// </summary>
        public sealed class FichaZona
        {
            public int? IdZona    { get; set; }
            public string Nombre { get; set; } = "";
            public bool Activa  { get; set; } = true;
            public int? IdTienda  { get; set; }
            public int Orden       { get; set; }
        }

        /// <summary>Los datos de la ficha de una mesa.</summary>
        public sealed class FichaMesa
        {
            /// <summary>
            /// A null IdMesa makes GuardarMesa insert. PosX and PosY are used only on insert, and
            /// only when both are set.
            /// </summary>
            public int? IdMesa      { get; set; }
            public string Numero   { get; set; } = "";
            public string Zona     { get; set; } = "";
            public int Capacidad   { get; set; } = 4;
            public int Forma  { get; set; } = 1;
            public bool Activa   { get; set; } = true;
            public int? IdTienda  { get; set; }
            public int? IdZona    { get; set; }
            public int? IdTipoMesa { get; set; }
            public int? PosX      { get; set; }
            public int? PosY      { get; set; }
        }

        /// <summary>Lo que una mesa tiene guardado, para decidir si se apaga o se borra.</summary>
        internal sealed class UsoMesa
        {
            /// <summary>
            /// Counts come from LeerUso. Optional tables that do not exist report 0.
            /// </summary>
            public string Numero   { get; set; } = "";
            public bool Activa   { get; set; }
            public bool CuentaAbierta { get; set; }
            public int ReservacionesPendientes { get; set; }
            public int Comandas       { get; set; }
            public int Reservaciones  { get; set; }
            public int Tiempos        { get; set; }
            /// <summary>Grupos de mesas que encabeza.</summary>
            public int GruposQueEncabeza { get; set; }
        }

        /// <summary>Una mesa del mapa: geometría, capacidad y zona, para pintarla.</summary>
        public sealed class MesaDelMapa
        {
            /// <summary>
            /// When a column is NULL, MesasDelMapa fills in defaults: Status 1, position (0, 0),
            /// size 120 by 110, Forma 1 and capacity 0.
            /// </summary>
            public int IdMesa     { get; set; }
            public string Numero   { get; set; } = "";
            public string Zona     { get; set; } = "";
            public int? IdZona    { get; set; }
            public int Capacidad  { get; set; }
            public int Status     { get; set; }   // 1 libre · 2 ocupada · 3 reservada · 4 cuenta · 5 limpieza
            public int PosX       { get; set; }
            public int PosY       { get; set; }
            public int Ancho      { get; set; }
            public int Alto       { get; set; }
            public int Forma      { get; set; }
            public string Color    { get; set; } = "";
            public int? IdGrupo  { get; set; }
        }

        /// <summary>
        /// TiendasParaSelector uses this to decide which store-less rows to count: Mesas and Zonas
        /// count their rows with no store, and the two waiter catalogs count waiters through
        /// MeserosService.
        /// </summary>
        public enum Catalogo
        {
            Mesas = 0,
            Zonas = 1,
            Meseros = 2,
            CatalogoMeseros = 3,
        }

        /// <summary>El plano de una tienda: toda mesa activa de ella, en una consulta.</summary>
        /// <param name="idZona">nula = todas las zonas de la tienda.</param>
        public static List<MesaDelMapa> MesasDelMapa(int? idTienda, int? idZona, string? nombreZona)
        {
            var mesas = new List<MesaDelMapa>();
            using var cnn = Abrir();
            bool cols = ColumnasDisponibles(cnn);

            // Only rows with Activa = 1 are drawn, so tables with a NULL Activa stay off the plan.
            string where = "m.Activa = 1";
            // A null idTienda draws the tables without a store, but only when store columns exist.
            // Without them, every active table is drawn.
            if (cols) where += idTienda is not null ? " AND m.IdTienda = @t" : " AND m.IdTienda IS NULL";
            // With store columns the zone filter uses idZona and ignores nombreZona. Without them
            // it uses the trimmed nombreZona and ignores idZona.
            if (cols && idZona is not null) where += " AND m.IdZona = @z";
            else if (!cols && !string.IsNullOrWhiteSpace(nombreZona)) where += " AND m.Zona = @zn";

            // This query always reads PosX, PosY, Ancho, Alto, Forma, Color and IdGrupoMesa, so
            // those columns must exist in dbo.Mesas.
            using var cmd = new SqlCommand(
                "\r\nSELECT m.IdMesa, m.Numero, m.Zona, " + (cols ? "m.IdZona" : "CAST(NULL AS INT) AS IdZona") + @", m.Capacidad, m.Status,
       m.PosX, m.PosY, m.Ancho, m.Alto, m.Forma, m.Color, m.IdGrupoMesa
FROM   dbo.Mesas m
WHERE  " + where, cnn);
            if (cols && idTienda is not null) cmd.Parameters.AddWithValue("@t", idTienda.Value);
            if (cols && idZona is not null) cmd.Parameters.AddWithValue("@z", idZona.Value);
            if (!cols && !string.IsNullOrWhiteSpace(nombreZona)) cmd.Parameters.AddWithValue("@zn", nombreZona.Trim());

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                mesas.Add(new MesaDelMapa
                {
                    IdMesa    = Convert.ToInt32(rd["IdMesa"]),
                    Numero    = rd["Numero"]?.ToString() ?? "",
                    Zona      = rd["Zona"]?.ToString() ?? "",
                    IdZona    = rd["IdZona"] == DBNull.Value ? null : Convert.ToInt32(rd["IdZona"]),
                    Capacidad = rd["Capacidad"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Capacidad"]),
                    Status    = rd["Status"] == DBNull.Value ? 1 : Convert.ToInt32(rd["Status"]),
                    PosX      = rd["PosX"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PosX"]),
                    PosY      = rd["PosY"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PosY"]),
                    Ancho     = rd["Ancho"] == DBNull.Value ? 120 : Convert.ToInt32(rd["Ancho"]),
                    Alto      = rd["Alto"] == DBNull.Value ? 110 : Convert.ToInt32(rd["Alto"]),
                    Forma     = rd["Forma"] == DBNull.Value ? 1 : Convert.ToInt32(rd["Forma"]),
                    Color     = rd["Color"]?.ToString() ?? "",
                    IdGrupo   = rd["IdGrupoMesa"] == DBNull.Value ? null : Convert.ToInt32(rd["IdGrupoMesa"]),
                });
            return mesas;
        }

        // ══════════════ Unir mesas ══════════════

        /// <summary>
        /// Une las mesas seleccionadas en un grupo y devuelve su id. La mesa de
        /// menor id queda como maestra.
        /// </summary>
        public static int UnirEnGrupo(IReadOnlyCollection<int> ids, string? nombre)
        {
            // At least two ids are required. Duplicates count toward this test, but they are
            // removed from the IN list below.
            if (ids is null || ids.Count < 2)
                throw new InvalidOperationException("Seleccione al menos 2 mesas con Ctrl+clic para unirlas.");

            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                string en = string.Join(",", ids.Distinct().Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                // Nunca entre tiendas distintas.
                int idGrupo;
                // The selected rows are locked while their stores are counted. ISNULL(IdTienda, 0)
                // treats all store-less tables as one store, so mixing a store table with a
                // store-less one is refused too.
                if (ColumnasDisponibles(cnn, tx))
                {
                    using var quien = new SqlCommand("SELECT COUNT(DISTINCT ISNULL(IdTienda, 0)) FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa IN (" + en + ")", cnn, tx);
                    if (Convert.ToInt32(quien.ExecuteScalar() ?? 0) > 1)
                        throw new InvalidOperationException("Las mesas de un grupo tienen que ser de la misma tienda.");
                }

                using (var gru = new SqlCommand(@"
INSERT INTO dbo.MesasGrupos (Nombre, IdMesaMaestra, Activo)
OUTPUT INSERTED.IdGrupoMesa
VALUES (@n, @im, 1)", cnn, tx))
                {
                    // A blank name becomes "Mesas unidas". The master table is the smallest id
                    // passed; with ids 9, 4 and 7, table 4 becomes master.
                    gru.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(nombre) ? "Mesas unidas" : nombre.Trim());
                    gru.Parameters.AddWithValue("@im", ids.Min());
                    idGrupo = Convert.ToInt32(gru.ExecuteScalar());
                }

                // The new group id overwrites whatever group the selected tables had before.
                using var upd = new SqlCommand(
                    "UPDATE dbo.Mesas SET IdGrupoMesa = @g WHERE IdMesa IN (" + en + ")", cnn, tx);
                upd.Parameters.AddWithValue("@g", idGrupo);
                upd.ExecuteNonQuery();

                tx.Commit();
                return idGrupo;
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>
        /// Separa las mesas seleccionadas de su grupo, y apaga el grupo que queda
        /// con una mesa o ninguna.
        /// </summary>
        public static void SepararDeGrupo(IReadOnlyCollection<int> ids)
        {
            // A null or empty selection does nothing.
            if (ids is null || ids.Count == 0) return;

            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                string en = string.Join(",", ids.Distinct().Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                // ── Los grupos afectados, antes de desengancharlos ──
                var grupos = new List<int>();
                // The affected groups are collected before the tables are unlinked. After the
                // UPDATE, the selected rows no longer show which groups they left.
                using (var quienes = new SqlCommand(
                    "SELECT DISTINCT IdGrupoMesa FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa IN (" + en + ") AND IdGrupoMesa IS NOT NULL", cnn, tx))
                using (var rd = quienes.ExecuteReader())
                    while (rd.Read()) grupos.Add(Convert.ToInt32(rd[0]));

                using (var sep = new SqlCommand(
                    "UPDATE dbo.Mesas SET IdGrupoMesa = NULL WHERE IdMesa IN (" + en + ")", cnn, tx))
                    sep.ExecuteNonQuery();

                // ── El grupo que queda con una mesa o ninguna se apaga ──────────────
                bool existeGrupos = Tabla(cnn, tx, "MesasGrupos");
                // Each affected group is recounted after the unlink. For example, separating two
                // tables from a group of three leaves one, so the group is switched off and the
                // last table is released too.
                foreach (int g in grupos)
                {
                    int quedan;
                    using (var cuenta = new SqlCommand(
                        "SELECT COUNT(*) FROM dbo.Mesas WHERE IdGrupoMesa = @g", cnn, tx))
                    {
                        cuenta.Parameters.AddWithValue("@g", g);
                        quedan = Convert.ToInt32(cuenta.ExecuteScalar() ?? 0);
                    }
                    if (quedan <= 1)
                    {
                        // La última que quedaba también se suelta.
                        using var apaga = new SqlCommand(
                            (existeGrupos ? "UPDATE dbo.MesasGrupos SET Activo = 0 WHERE IdGrupoMesa = @g; " : "")
                          + "UPDATE dbo.Mesas SET IdGrupoMesa = NULL WHERE IdGrupoMesa = @g;", cnn, tx);
                        apaga.Parameters.AddWithValue("@g", g);
                        apaga.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>
        /// Guarda posición y tamaño de las mesas del plano en una sola transacción.
        /// </summary>
        public static void GuardarDiseno(IEnumerable<(int IdMesa, int X, int Y, int Ancho, int Alto)> mesas)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                // Every table is updated in one transaction, so one failure rolls back the whole
                // layout. A missing IdMesa just updates nothing.
                foreach (var m in mesas)
                {
                    using var upd = new SqlCommand(
                        "UPDATE dbo.Mesas SET PosX = @x, PosY = @y, Ancho = @w, Alto = @h WHERE IdMesa = @id", cnn, tx);
                    // Negative positions are raised to 0. Width and height are stored as given.
                    upd.Parameters.AddWithValue("@x", Math.Max(0, m.X));
                    upd.Parameters.AddWithValue("@y", Math.Max(0, m.Y));
                    upd.Parameters.AddWithValue("@w", m.Ancho);
                    upd.Parameters.AddWithValue("@h", m.Alto);
                    upd.Parameters.AddWithValue("@id", m.IdMesa);
                    upd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* ya se abortó */ } throw; }
        }

        /// <summary>Guarda la posición de una sola mesa.</summary>
        public static void GuardarPosicion(int idMesa, int x, int y)
        {
            // A single UPDATE with no transaction. Negative coordinates become 0, and an unknown
            // id changes nothing.
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Mesas SET PosX = @x, PosY = @y WHERE IdMesa = @id", cnn);
            cmd.Parameters.AddWithValue("@x", Math.Max(0, x));
            cmd.Parameters.AddWithValue("@y", Math.Max(0, y));
            cmd.Parameters.AddWithValue("@id", idMesa);
            cmd.ExecuteNonQuery();
        }

        // ══════════════ La mesa y la tienda de la cuenta ══════════════

        /// <summary>
        /// Revisa, en la misma transacción, que la mesa sea de la tienda de la cuenta.
        /// </summary>
        internal static void ValidarMesaParaCuenta(SqlConnection cnn, SqlTransaction? tx,
            int idMesa, int idTiendaCuenta)
        {
            // On a schema without store columns there is no store to compare, so any table is
            // accepted.
            if (!ColumnasDisponibles(cnn, tx)) return;   // base sin columnas de tienda

            string numero; int? tiendaMesa; string nombreTda;
            using (var det = new SqlCommand(@"
SELECT m.Numero, m.IdTienda, ISNULL(t.Nombre, N'') AS Tienda
FROM   dbo.Mesas m LEFT JOIN dbo.Tiendas t ON t.IdTienda = m.IdTienda
WHERE  m.IdMesa = @m", cnn, tx))
            {
                det.Parameters.AddWithValue("@m", idMesa);
                using var rd = det.ExecuteReader();
                // A table that does not exist is not rejected here; the method returns without
                // throwing.
                if (!rd.Read()) return;                    // la mesa no existe
                numero   = rd["Numero"]?.ToString() ?? "";
                tiendaMesa   = rd["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(rd["IdTienda"]);
                nombreTda = rd["Tienda"]?.ToString() ?? "";
            }

            // The table's store, its name and the bill's store go to MesaParaCuenta. A refusal
            // becomes an InvalidOperationException with its explanation.
            var v = MesasPorTienda.MesaParaCuenta(numero, tiendaMesa, idTiendaCuenta, nombreTda, true);
            if (!v.Permitido) throw new InvalidOperationException(v.Explicacion);
        }

        /// <summary>La tienda de una comanda; nula si no la tiene.</summary>
        internal static int? TiendaDeComanda(SqlConnection cnn, SqlTransaction? tx, int idComanda)
        {
            using var cmd = new SqlCommand(
                "SELECT IdTienda FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn, tx);
            cmd.Parameters.AddWithValue("@c", idComanda);
            var v = cmd.ExecuteScalar();
            // Both a missing comanda and a NULL IdTienda return null.
            return v is null or DBNull ? null : Convert.ToInt32(v);
        }

        // ══════════════════════════════════════════════════════════════════
        private static bool Existe(SqlConnection cnn, SqlTransaction? tx, string sql)
        {
            // The SQL must return a single value. The result is true only when that value is 1,
            // and a null scalar counts as false.
            using var cmd = new SqlCommand(sql, cnn, tx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Tabla(SqlConnection cnn, SqlTransaction? tx, string tabla)
        {
            // OBJECT_ID with type 'U' matches only a user table in the dbo schema. A view or other
            // object with the same name gives false.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Col(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
        {
            // COL_LENGTH is NULL both when the column is missing and when the table itself is
            // missing, so both cases give false.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}

using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;


namespace IxriZo.Cajas;


/// <summary>
/// Lectura y cálculo de la comisión bancaria (el dinero que el banco se queda al
/// cobrar con tarjeta).
///
/// Conviene llamarle así y no "corte": "corte" es, aquí, el corte de caja (turno).
///
/// <para>
/// <b>Débil a propósito</b> Mientras la tabla del catálogo no exista en la base,
/// <see cref="SondearEsquema"/> lo detecta y el módulo se apaga por completo:
/// el corte muestra el total de siempre, ya que leer una tabla inexistente
/// reventaría la consulta.
/// </para>
/// <para>
/// La caché del catálogo no tiene expiración: dentro de la aplicación basta con
/// invalidarla al terminar un guardado. Si el catálogo cambia fuera de la aplicación,
/// la primera consulta tras un reinicio ya reflejaría el cambio.
/// </para>
/// </summary>
internal static class ComisionBancariaService
{
    /// <summary>
    /// One lock guards both the catalog cache and the remembered schema result; database reads
    /// happen outside it, so two threads may both query before one of them stores the list.
    /// </summary>
    private static readonly object _lock = new();
    private static List<TasaComisionBancaria>? _cache;
    private static bool? _esquema;


    /// <summary>
    /// Invalida la caché. Conviene llamarlo al terminar de guardar un cambio en el
    /// catálogo, para que el siguiente corte ya lea lo recién capturado.
    /// </summary>
    internal static void Invalidar()
    {
        lock (_lock)
        {
            // Both are cleared together so that a catalog installed after startup is detected on
            // the next probe instead of staying "absent" for the rest of the session.
            _cache = null;
            _esquema = null;
        }
    }


    /// <summary>
    /// El cuadre de corte respeta <c>CORTE_MUESTRA_COMISION_BANCARIA</c> y, si no está
    /// activo, es como si el módulo no existiera.
    /// </summary>
    internal static bool Habilitada()
    {
        try
        {
            // A missing parameter becomes an empty string, which matches none of the accepted
            // values and leaves the module off.
            string bandera = (new ConfigService().Get("CORTE_MUESTRA_COMISION_BANCARIA")
                              ?? string.Empty).Trim();
            // Only "TRUE", "SI" (either case) or "1" turn it on; "yes", "S" or "true " with inner
            // spaces do not.
            return string.Equals(bandera, "TRUE", StringComparison.OrdinalIgnoreCase)
                   || bandera == "1"
                   || string.Equals(bandera, "SI", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Un fallo al leer el parámetro apaga el módulo y NO bloquea el corte.
            return false;
        }
    }


    /// <summary>
    /// El esquema está instalado cuando la tabla del catálogo existe. Se recuerda el
    /// valor y no se memoriza cuando la base no respondió: la siguiente consulta
    /// vuelve a preguntar.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
    {
        lock (_lock)
        {
            // A remembered result is returned without touching the database; only Si or No are
            // ever remembered here.
            if (_esquema.HasValue)
                return _esquema.Value ? ResultadoSonda.Si : ResultadoSonda.No;
        }

        var res = SondaEsquema.Preguntar(nameof(ComisionBancariaService),
            "SELECT CASE WHEN OBJECT_ID(N'dbo.ComisionBancariaTasas', N'U') IS NULL THEN 0 ELSE 1 END");
        // A probe with no answer is not stored, so a transient outage does not switch the module
        // off until restart.
        if (res.Estado != EstadoEsquema.SinRespuesta)
        {
            lock (_lock) _esquema = res.Disponible;
        }
        return res;
    }


    internal static bool EsquemaDisponible() => SondearEsquema().Disponible;


    // ============================ CATÁLOGO ====================================


    /// <summary>
    /// Catálogo completo (históricas y vigentes), con caché. Devuelve una lista vacía
    /// cuando la tabla no existe o la base no responde.
    /// </summary>
    internal static IReadOnlyList<TasaComisionBancaria> Catalogo()
    {
        lock (_lock)
        {
            // An empty list is cached like any other, so a catalog that is empty when first read
            // stays empty until Invalidar is called.
            if (_cache is not null) return _cache;
        }

        var lista = new List<TasaComisionBancaria>();
        try
        {
            // Returning here skips the cache assignment, so a missing table is asked again through
            // the schema probe on the next call.
            if (!EsquemaDisponible()) return Array.Empty<TasaComisionBancaria>();
            using var cnn = SqlConnectionFactory.OpenNew();
            const string sql = @"
SELECT IdComisionBancariaTasa, IdFormaPago, PlazoMeses, TasaPct,
       VigenteDesde, VigenteHasta, Activo
  FROM dbo.ComisionBancariaTasas";
            using var cmd = new SqlCommand(sql, cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Null plazo and null rate read as 0, null dates as open-ended, and a null Activo
                // counts as active.
                lista.Add(new TasaComisionBancaria
                {
                    Id = Convert.ToInt32(rd["IdComisionBancariaTasa"]),
                    IdFormaPago = Convert.ToInt32(rd["IdFormaPago"]),
                    PlazoMeses = rd["PlazoMeses"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PlazoMeses"]),
                    TasaPct = rd["TasaPct"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["TasaPct"]),
                    VigenteDesde = rd["VigenteDesde"] == DBNull.Value ? null
                        : Convert.ToDateTime(rd["VigenteDesde"]),
                    VigenteHasta = rd["VigenteHasta"] == DBNull.Value ? null
                        : Convert.ToDateTime(rd["VigenteHasta"]),
                    Activo = rd["Activo"] == DBNull.Value || Convert.ToBoolean(rd["Activo"]),
                });
            }
        }
        catch (Exception ex)
        {
            // Apagado y silencioso para el usuario: el corte no se cae por la comisión.
            AppLogger.Debug("[ComisionBancaria] no se pudo leer el catálogo: " + ex.Message);
            // The failure is not cached: the next call retries the read.
            return Array.Empty<TasaComisionBancaria>();
        }

        lock (_lock) _cache = lista;
        return lista;
    }


    // ========================= TASA A CONGELAR (venta) ========================


    /// <summary>
    /// Tasa vigente del catálogo para esa forma de pago, ese plazo y ese día, lista
    /// para CONGELARLA en la venta. <c>null</c> cuando no aplica (forma inválida o que
    /// no es tarjeta, sin tasa vigente o con tasa cero).
    ///
    /// <para>
    /// <b>Débil a propósito.</b> Sin esquema o ante cualquier error se cae a
    /// <c>null</c>, con lo que la venta se comporta como siempre.
    /// </para>
    /// </summary>
    internal static decimal? TasaParaCongelar(int idFormaPago, int plazoMeses, DateTime cuando)
    {
        try
        {
            if (idFormaPago <= 0) return null;
            var f = FormasPagoFlags.De(idFormaPago);
            // A null flag entry (unknown form) is treated the same as a non-card form.
            if (f?.EsTarjeta != true) return null;
            var vigente = ComisionBancariaCalculo.Vigente(Catalogo(), idFormaPago, plazoMeses, cuando);
            // A zero or negative rate freezes nothing, so the sale keeps a null rate and is later
            // resolved from the catalog.
            return vigente is { TasaPct: > 0m } ? vigente.TasaPct : null;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ComisionBancaria] tasa a congelar: " + ex.Message);
            return null;
        }
    }


    // ============================ CÁLCULO =====================================


    /// <summary>
    /// Calcula la comisión sobre un desglose de cobro. Lee la forma del desglose por
    /// NOMBRE y la resuelve en la caché de flags; si el desglose trae la columna
    /// <c>EsTarjeta</c>, esa manda.
    ///
    /// <para>
    /// Si el renglón trae la porción congelada (<c>ComisionMontoConTasa</c> /
    /// <c>ComisionBaseTasa</c>), esa porción se manda con su tasa congelada y el
    /// resto del renglón se manda sin tasa, para que el motor lo resuelva con el
    /// catálogo.
    /// </para>
    ///
    /// Débil a propósito: si el módulo está apagado o ocurre cualquier error,
    /// devuelve un resultado inactivo.
    /// </summary>
    internal static ComisionBancariaResultado Calcular(DataTable? desglose, DateTime diaDelTurno)
    {
        try
        {
            // The inactive result is still built by the engine, so callers always get a result
            // object, never null.
            if (!Habilitada()) return ComisionBancariaCalculo.Calcular(false, null, null, diaDelTurno);
            if (desglose is null || desglose.Rows.Count == 0)
                return ComisionBancariaCalculo.Calcular(true, null, null, diaDelTurno);

            // Catálogo de formas en memoria, leído una vez; el cruce por nombre es local.
            var flags = FormasPagoFlags.Catalogo();
            var cobros = new List<CobroConTarjeta>();
            foreach (DataRow r in desglose.Rows)
            {
                string forma = Texto(r, "FormaPago");
                // Rows without a form name are skipped; they cannot be matched to a flag or to a
                // card.
                if (forma.Length == 0) continue;
                var fl = flags.FirstOrDefault(f => string.Equals((f.Nombre ?? "").Trim(), forma,
                            StringComparison.OrdinalIgnoreCase));
                // The row's own EsTarjeta column, when present, overrides the catalog even if the
                // name is unknown; then idForma stays 0.
                bool esTarjeta = Existe(desglose, "EsTarjeta") ? Bandera(r, "EsTarjeta")
                                : (fl?.EsTarjeta ?? false);
                if (!esTarjeta) continue;
                int idForma = fl?.Id ?? 0;
                decimal total = Numero(r, "Total");
                decimal devuelto = Numero(r, "Devuelto");

                // Porción congelada del renglón: si viene informada, se usa tal cual.
                decimal cmt = Numero(r, "ComisionMontoConTasa");
                decimal cbt = Numero(r, "ComisionBaseTasa");
                if (cmt < 0m) cmt = 0m;
                // Clamping keeps the unfrozen remainder total - cmt from going negative.
                if (cmt > total) cmt = total;   // defensivo
                bool hayBucket = cmt > 0m;
                if (hayBucket)
                {
                    // Porción con tasa: la tasa congelada es la razón cbt/cmt.
                    cobros.Add(new CobroConTarjeta
                    {
                        IdFormaPago = idForma,
                        NombreForma = forma,
                        EsTarjeta = true,
                        Importe = cmt,
                        PlazoMeses = 0,
                        TasaSnapshot = cbt / cmt,
                        Devuelto = devuelto,
                    });
                }
                // Porción sin tasa congelada, o el renglón entero si no hay porción congelada.
                if (cmt == 0m || total - cmt != 0m)
                {
                    cobros.Add(new CobroConTarjeta
                    {
                        IdFormaPago = idForma,
                        NombreForma = forma,
                        EsTarjeta = true,
                        Importe = total - cmt,
                        PlazoMeses = 0,
                        TasaSnapshot = null,
                        // Con porción congelada el devuelto ya va en ella;
                        // sin ella, el devuelto es del renglón entero.
                        Devuelto = hayBucket ? 0m : devuelto,
                    });
                }
            }
            // Rows that are all non-card yield an empty list, which is still reported as active.
            return ComisionBancariaCalculo.Calcular(true, cobros, Catalogo(), diaDelTurno);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ComisionBancaria] al calcular: " + ex.Message);
            return ComisionBancariaCalculo.Calcular(false, null, null, diaDelTurno);
        }
    }


    // ============================ SQL DE APOYO ================================


    /// <summary>
    /// Columnas de SQL que suman, por renglón del desglose, el monto cobrado con tasa
    /// congelada (<c>ComisionMontoConTasa</c>) y la comisión que esa tasa produce
    /// (<c>ComisionBaseTasa</c>). Vacío cuando la columna de la tasa no existe.
    /// </summary>
    internal static string ColumnasSnapshot(string alias, bool tieneColumna)
    {
      // Callers splice the result straight after other columns, so the leading comma is part of
      // the fragment and an empty string adds nothing.
      if (!tieneColumna) return string.Empty;
      string pref = string.IsNullOrWhiteSpace(alias) ? "" : alias.Trim() + ".";
      return $@",
    ISNULL(SUM(CASE WHEN {pref}TasaComisionBancaria IS NOT NULL THEN {pref}Monto ELSE 0 END), 0) AS ComisionMontoConTasa,
    ISNULL(SUM(CASE WHEN {pref}TasaComisionBancaria IS NOT NULL
                    THEN {pref}Monto * {pref}TasaComisionBancaria / 100.0 ELSE 0 END), 0) AS ComisionBaseTasa";
    }


    private static bool Existe(DataTable dt, string col) => dt.Columns.Contains(col);
    private static string Texto(DataRow r, string col) =>
        !Existe(r.Table, col) || r[col] == DBNull.Value ? "" : (r[col]?.ToString() ?? "").Trim();
    private static decimal Numero(DataRow r, string col)
    {
        if (!Existe(r.Table, col) || r[col] == DBNull.Value) return 0m;
        // Invariant culture keeps string values with a dot decimal separator from being misread on
        // a Spanish-locale machine.
        try { return Convert.ToDecimal(r[col], System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }
    private static bool Bandera(DataRow r, string col)
    {
        if (!Existe(r.Table, col) || r[col] == DBNull.Value) return false;
        try { return Convert.ToBoolean(r[col]); } catch { return false; }
    }
}

/*
 * Builds the list of in-app bell notifications by running a fixed sequence of rules, each switched
 * on or off through a ConfigCaja "NOTIF_*" key read by On. Evaluar creates one list and hands it
 * to every rule, and each rule appends zero or more Notificacion entries through Add, so entries
 * appear in the order the rules are called. Most rules open their own SQL connection and narrow
 * the query with a filter fragment taken from the CandadoCampana, and AvisoCampana.SeCalla can
 * stop them early based on that fragment. Each rule catches its own exceptions and logs them at
 * debug level, so a failing rule adds nothing while the later rules still run. Thresholds come
 * from ConfigCaja through Int and Dec, which fall back to built-in defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.CuentasPorPagar;

namespace IxriZo.Notificaciones;

/// <summary>
/// Evalúa reglas relevantes de alerta y devuelve las notificaciones pendientes.
/// Se reevalúa periódicamente (campana in-app); es de solo lectura (no escribe nada).
/// Cada regla se activa/desactiva por ConfigCaja ("NOTIF_*"). A prueba de fallos.
/// </summary>
public static class NotificacionesService
{
    /// <summary>
    /// Runs the enabled rules against one shared list and returns it; an empty list means either
    /// nothing to report or notifications are off. idTienda is passed only to the
    /// scheduled-withdrawal and pending-CFDI rules, the candado scopes most of the others, and the
    /// accounts-payable rule receives only its CxP part.
    /// </summary>
    public static List<Notificacion> Evaluar(int idTienda, CandadoCampana candado, bool forzar = false)
    {
        // The same list instance is passed to every rule, so its final order follows the order of
        // the calls below.
        var lista = new List<Notificacion>();
        // forzar bypasses only this master switch; each rule's own key is still checked below.
        // Only the exact value "0" disables, and a missing key counts as "1".
        if (!forzar && ConfigCaja.Get("NOTIF_ENABLED", "1") == "0") return lista;

        if (On("NOTIF_LICENCIA", "1"))     LicenciaPorVencer(lista);
        if (On("NOTIF_STOCK",    "1"))     StockYExistencias(lista, candado);
        if (On("NOTIF_OFERTAS",  "1"))     Ofertas(lista, candado);
        if (On("NOTIF_CADUCIDAD","1"))     Caducidades(lista, candado);
        if (On("NOTIF_RETIROS",  "1"))     RetirosProgramados(lista, idTienda);
        if (On("NOTIF_CARTERA",  "1"))     Cartera(lista, candado);
        if (On("NOTIF_NEGATIVOS","1"))     ExistenciasNegativas(lista, candado);
        if (On("NOTIF_BAJOCOSTO","1"))     VentasBajoCosto(lista, candado);
        if (On("NOTIF_FALTANTE", "1"))     FaltanteCaja(lista, candado);
        if (On("NOTIF_CANCELACIONES","1")) CancelacionesDia(lista, candado);
        if (On("NOTIF_SINFACTURAR","1"))   SinFacturar(lista, candado);
        if (On("NOTIF_CFDI_PEND","1"))     CfdisPorTimbrar(lista, idTienda, candado);
        if (On("NOTIF_VENTAS_POR_CANCELAR","1")) VentasPorCancelar(lista, candado);
        if (On("NOTIF_GLOBAL_POR_REEXPEDIR","1")) GlobalPorReexpedir(lista, candado);
        if (On("NOTIF_CXP",      "1"))     CuentasPorPagarVencidas(lista, candado.CxP);
        if (On("NOTIF_META",     "1"))     MetaVentas(lista, candado);
        if (On("NOTIF_INACTIVOS","1"))     ClientesInactivos(lista, candado);
        // With a default of "0", this rule runs only when the key is set explicitly, because On
        // treats every value except "0" as on.
        if (On("NOTIF_SINVENTA", "0"))     ProductosSinVenta(lista, candado); // opt-in
        if (On("NOTIF_RESURTIDO","1"))     ResurtidoPendiente(lista, candado);
        if (On("NOTIF_COTIZACIONES","1"))  CotizacionesPorVencer(lista, candado);
        if (On("NOTIF_ALERTAS","1"))       AlertasSinEnviar(lista);
        return lista;
    }

    // ============================ REGLAS ============================

    private static void ResurtidoPendiente(List<Notificacion> l, CandadoCampana candado)
    {
        // Junta lo que hay que mirar en Resurtido (pedidos sin llegar + mercancía en tránsito) y
        // avisa con Core.Inventario.AvisoResurtido.
        try
        {
            var rp = IxriZo.Inventario.ResurtidoPendienteRepo.Leer(out bool ok, candado);
            if (ok) return;
            // AvisoResurtido decides which notices to produce. It uses the pending counts and the
            // ages of the oldest order and shipment, the NOTIF_RESURTIDO_DIAS limit (default 3),
            // the NOTIF_TRANSITO_DIAS limit (default 2) and whether the viewer is restricted.
            var avisos = IxriZo.Core.Inventario.AvisoResurtido.Evaluar(
                rp.Ordenes, rp.DiasOrdenMasVieja, rp.Embarques, rp.DiasEmbarqueMasViejo,
                Int("NOTIF_RESURTIDO_DIAS", 3), Int("NOTIF_TRANSITO_DIAS", 2), candado.Restringido);
            // Each aviso is copied field by field into a Notificacion, with its level converted by
            // Traducir.
            foreach (var av in avisos) Add(l, av.Tipo, av.Titulo, av.Mensaje, Traducir(av.Nivel), av.Modulo);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Resurtido] " + ex.Message); }
    }

    /// <summary>
    /// Warns about quotes that are close to or past their validity. It combines the validity policy
    /// in VigenciaCotizacionConfig with the NOTIF_COTIZACIONES_DIAS warning window (default 3).
    /// </summary>
    private static void CotizacionesPorVencer(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int dias = IxriZo.Ventas.VigenciaCotizacionConfig.Dias;
            if (dias <= 0) return; // política apagada
            // NOTIF_COTIZACIONES_DIAS is read twice, once here for the repository query and again
            // for AvisoCotizacion. Both reads see the same window unless the setting changes
            // between them.
            var p = IxriZo.Ventas.CotizacionPendienteRepo.Leer(
                dias, Int("NOTIF_COTIZACIONES_DIAS", 3), out bool ok, candado);
            if (ok) return;
            var avisos = IxriZo.Core.Ventas.AvisoCotizacion.Evaluar(
                p.PorVencer, p.DiasMasCercana, p.Vencidas, dias,
                Int("NOTIF_COTIZACIONES_DIAS", 3), candado.Restringido);
            // Same conversion as in ResurtidoPendiente: each aviso becomes one notification, with
            // its level passed through Traducir.
            foreach (var av in avisos) Add(l, av.Tipo, av.Titulo, av.Mensaje, Traducir(av.Nivel), av.Modulo);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Cotizaciones] " + ex.Message); }
    }

    /// <summary>
    /// Maps the NivelAviso produced by the resurtido and cotización evaluators to the bell's level.
    /// Critico and Advertencia map one to one, and any other value falls back to Info.
    /// </summary>
    private static NivelNotificacion Traducir(IxriZo.Core.Inventario.NivelAviso n) => n switch
    {
        IxriZo.Core.Inventario.NivelAviso.Critico      => NivelNotificacion.Critico,
        IxriZo.Core.Inventario.NivelAviso.Advertencia  => NivelNotificacion.Advertencia,
        _                                               => NivelNotificacion.Info,
    };

    /// <summary>
    /// Reports problems with the owner alerts feature: channels in use without credentials, and
    /// alerts that ran out of retries. Both checks come from one AlertasService.Diagnosticar call.
    /// </summary>
    private static void AlertasSinEnviar(List<Notificacion> l)
    {
        try
        {
            var d = AlertasService.Diagnosticar();
            // Nothing is reported until the alert tables exist and at least one rule is active, so
            // an unused feature stays silent.
            if (!d.TablasListas || d.ReglasActivas == 0) return;

            // Critical notice when an active rule uses a channel with no credentials; the channel
            // names are joined with ", ".
            if (d.CanalesUsadosSinConfigurar.Count > 0)
                Add(l, "Alertas", "Alertas al dueño sin configurar",
                    $"Hay reglas activas en {string.Join(", ", d.CanalesUsadosSinConfigurar)} pero ese canal no tiene " +
                    "credenciales: esas alertas NO se están enviando. Ábralo en Administración → Alertas al dueño y presione «Probar».",
                    NivelNotificacion.Critico, "Alertas al dueño");

            // Solo las que agotaron sus reintentos.
            if (d.Agotadas > 0)
                Add(l, "Alertas", "Alertas que no se pudieron enviar",
                    $"{d.Agotadas} alerta(s) agotaron sus reintentos." +
                    (string.IsNullOrWhiteSpace(d.UltimoError) ? "" : $"\nÚltimo error: {d.UltimoError}") +
                    "\nRevíselas en Administración → Alertas al dueño («Reintentar fallidas»).",
                    NivelNotificacion.Advertencia, "Alertas al dueño");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Alertas] " + ex.Message); }
    }

    // ============================ UTILIDADES ============================
    private static bool On(string key, string def = "1") => ConfigCaja.Get(key, def) != "0";
    /// <summary>
    /// Parses the ConfigCaja value as an integer and returns def when it is not a number, e.g.
    /// "abc" with def 3 gives 3. Zero and negative values pass through unchanged, so each caller
    /// sees them exactly as configured.
    /// </summary>
    private static int  Int(string key, int def) => int.TryParse(ConfigCaja.Get(key, def.ToString()), out var v) ? v : def;
    /// <summary>
    /// Single place where notifications are created. The module may be null, as the license,
    /// sales-to-cancel and global-invoice rules pass.
    /// </summary>
    private static void Add(List<Notificacion> l, string tipo, string titulo, string msg, NivelNotificacion nivel, string modulo) =>
        l.Add(new Notificacion { Tipo = tipo, Titulo = titulo, Mensaje = msg, Nivel = nivel, Modulo = modulo });

    /// <summary>Licencia: aviso si le faltan menos de N días a su vencimiento.</summary>
    private static void LicenciaPorVencer(List<Notificacion> l)
    {
        try
        {
            var venc = RenraVan.Licenciamiento.LicenseManager.FechaVencimientoLicencia();
            if (venc == null) return; // sin fecha de vencimiento
            // The threshold goes through AvisoLicencia.DiasAvisoEfectivos, so NOTIF_LICENCIA_DIAS
            // (default 30) may be adjusted before use. Remaining days are counted against UtcNow,
            // and the expiry date is converted to local time only for the message.
            int umbral = IxriZo.Core.Licencias.AvisoLicencia.DiasAvisoEfectivos(Int("NOTIF_LICENCIA_DIAS", 30));
            int restantes = IxriZo.Core.Licencias.AvisoLicencia.DiasRestantes(venc.Value, DateTime.UtcNow);
            // A notice appears when the remaining days are at or below the threshold, e.g. 12
            // remaining with a threshold of 30. The vencido flag from AvisoLicencia then picks
            // Critico over Advertencia.
            if (restantes > umbral) return;
            var (titulo, msg, vencido) = IxriZo.Core.Licencias.AvisoLicencia.Notificacion(venc.Value.ToLocalTime(), restantes);
            Add(l, "Licencia", titulo, msg, vencido ? NivelNotificacion.Critico : NivelNotificacion.Advertencia, null);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Licencia] " + ex.Message); }
    }

    /// <summary>Existencias negativas / stock bajo / sobre-stock — leídos de Existencias.</summary>
    private static void StockYExistencias(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            // Each rule opens and disposes its own connection, so one rule's failure cannot leave
            // a shared connection in a bad state for the next.
            using var cn = SqlConnectionFactory.OpenNew();
            // The fragment is appended right after the last WHERE condition and is qualified with
            // the alias e used for Existencias in this query.
            string filAlm = candado.Almacen(cn, "Existencias", "IdAlmacen", "e.IdAlmacen");
            // Sin ninguna sucursal a su cargo no se consulta el inventario: mostraría el de todas.
            if (Core.Franquicias.AvisoCampana.SeCalla(filAlm)) return;
            // One pass counts three groups. Agotados is stock at or below zero, negatives
            // included. Bajos needs stock above zero and a minimum above zero, e.g. stock 3 with
            // minimum 5 counts, while a minimum of 0 is never tested. Sobre needs a maximum above
            // zero. A NULL Activo or ManejaInventario counts as 1.
            var sql = $@"
SELECT
  SUM(CASE WHEN e.Existencia<=0 THEN 1 ELSE 0 END) AS Agotados,
  SUM(CASE WHEN e.Existencia>0 AND e.ExistenciaMinima>0 AND e.Existencia<=e.ExistenciaMinima THEN 1 ELSE 0 END) AS Bajos,
  SUM(CASE WHEN e.ExistenciaMaxima>0 AND e.Existencia>e.ExistenciaMaxima THEN 1 ELSE 0 END) AS Sobre
FROM dbo.Existencias e JOIN dbo.Articulos a ON a.IdArticulo=e.IdArticulo
WHERE ISNULL(a.Activo,1)=1 AND ISNULL(a.ManejaInventario,1)=1" + filAlm;
            using var cmd = new SqlCommand(sql, cn);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                // Num turns the NULL that SUM returns over zero rows into 0, so an empty or fully
                // filtered inventory adds no notice.
                int agotados = Num(dr,0), bajos = Num(dr,1), sobre = Num(dr,2);
                string alcance = candado.Restringido ? " en sus tiendas" : "";
                // Each group gets its own notice with a falling level: Critico for out of stock,
                // Advertencia for low, Info for overstock.
                if (agotados > 0) Add(l, "Stock", "Artículos agotados", $"{agotados} artículo(s) con existencia en cero o negativa{alcance}.", NivelNotificacion.Critico, "Alertas de Stock e IA");
                if (bajos    > 0) Add(l, "Stock", "Stock bajo",        $"{bajos} artículo(s) en o por debajo del mínimo{alcance}. Conviene reabastecer.", NivelNotificacion.Advertencia, "Alertas de Stock e IA");
                if (sobre    > 0) Add(l, "Stock", "Sobre-stock",       $"{sobre} artículo(s) por encima del máximo{alcance} (capital inmovilizado).", NivelNotificacion.Info, "Alertas de Stock e IA");
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Stock] " + ex.Message); }
    }

    /// <summary>Ofertas por vencer / que inician hoy — solo si el módulo Ofertas existe.</summary>
    private static void Ofertas(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            // Tabla checks on its own connection that dbo.Ofertas exists; without it this rule
            // adds nothing.
            if (!Tabla("Ofertas")) return;
            int dias = Int("NOTIF_DIAS_OFERTA", 3);

            // Restringido: solo cuentan las ofertas que se le enseñan a sus tiendas.
            if (candado.Restringido) { OfertasDeSusTiendas(l, candado, dias); return; }

            using var cn = SqlConnectionFactory.OpenNew();
            // PorVencer counts active offers ending from today through today plus dias, inclusive;
            // e.g. dias 3 on the 10th covers the 10th to the 13th. Inician counts offers whose
            // start date equals today. HorarioSistema.SqlAhora() supplies the current-time SQL
            // expression used in each date test.
            var sql = $@"
SELECT
  SUM(CASE WHEN FechaFin   IS NOT NULL AND FechaFin   >= CAST({HorarioSistema.SqlAhora()} AS date) AND FechaFin <= DATEADD(DAY,@dias,CAST({HorarioSistema.SqlAhora()} AS date)) THEN 1 ELSE 0 END) AS PorVencer,
  SUM(CASE WHEN FechaInicio IS NOT NULL AND FechaInicio = CAST({HorarioSistema.SqlAhora()} AS date) THEN 1 ELSE 0 END) AS Inician
FROM dbo.Ofertas WHERE ISNULL(Activo,1)=1";
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@dias", dias);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                int porVencer = Num(dr,0), inician = Num(dr,1);
                if (porVencer > 0) Add(l, "Oferta", "Ofertas por vencer", $"{porVencer} oferta(s) vencen en los próximos {dias} día(s).", NivelNotificacion.Advertencia, "Gestión de Ofertas");
                if (inician  > 0) Add(l, "Oferta", "Ofertas que inician hoy", $"{inician} oferta(s) entran en vigor hoy.", NivelNotificacion.Info, "Gestión de Ofertas");
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Ofertas] " + ex.Message); }
    }

    /// <summary>Las ofertas de SUS tiendas: solo cuentan las que tienen alcance registrado y se le enseñan.</summary>
    private static void OfertasDeSusTiendas(List<Notificacion> l, CandadoCampana candado, int dias)
    {
        // Loads scope properties for the viewer's promotions. A null result becomes an empty map,
        // which skips every row and so produces no notice. This method has no try block, so its
        // errors end in the catch of Ofertas.
        var ap = Precios.AlcancePromocionesRepo.Propiedades(Precios.TablaAlcance.Ofertas,
                     candado.Promociones) ?? new Dictionary<int, Core.Franquicias.PropiedadPromocion>();
        using var cn = SqlConnectionFactory.OpenNew();
        // Same date tests as the aggregate query, but with one 0/1 flag pair per offer so each row
        // can be checked in C# against its scope.
        var sql = $@"
SELECT IdOferta,
  CASE WHEN FechaFin   IS NOT NULL AND FechaFin   >= CAST({HorarioSistema.SqlAhora()} AS date) AND FechaFin <= DATEADD(DAY,@dias,CAST({HorarioSistema.SqlAhora()} AS date)) THEN 1 ELSE 0 END AS PorVencer,
  CASE WHEN FechaInicio IS NOT NULL AND FechaInicio = CAST({HorarioSistema.SqlAhora()} AS date) THEN 1 ELSE 0 END AS Inicia
FROM dbo.Ofertas WHERE ISNULL(Activo,1)=1";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@dias", dias);
        int porVencer = 0, inician = 0;
        using (var dr = cmd.ExecuteReader())
            while (dr.Read())
            {
                // Offers without a registered scope are skipped, as are those that
                // AlcancePromocion.SeEnsena rejects. E.g. three offers ending soon, with only one
                // shown to the viewer, give porVencer 1.
                if (!ap.TryGetValue(Convert.ToInt32(dr.GetValue(0)), out var prop)) continue;
                if (!Core.Franquicias.AlcancePromocion.SeEnsena(prop)) continue;
                porVencer += Num(dr, 1);
                inician   += Num(dr, 2);
            }
        if (porVencer > 0)
            Add(l, "Oferta", "Ofertas por vencer", $"{porVencer} oferta(s){candado.DeSusTiendas} vencen en los próximos {dias} día(s).", NivelNotificacion.Advertencia, "Gestión de Ofertas");
        if (inician > 0)
            Add(l, "Oferta", "Ofertas que inician hoy", $"{inician} oferta(s){candado.DeSusTiendas} entran en vigor hoy.", NivelNotificacion.Info, "Gestión de Ofertas");
    }

    /// <summary>Lotes próximos a caducar (usa el servicio de caducidad).</summary>
    private static void Caducidades(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int dias = Int("NOTIF_DIAS_CADUCIDAD", 30);
            // Restricted viewers pass AlmacenDelLote as the lot filter, and others pass null to
            // get every lot. The notice reports how many lots fall within NOTIF_DIAS_CADUCIDAD
            // (default 30) days; a null or empty result adds nothing.
            var lotes = candado.Restringido
                ? Trazabilidad.CaducidadTableroService.ObtenerTablero(dias, null,
                    candado.AlmacenDelLote)
                : Trazabilidad.CaducidadTableroService.ObtenerTablero(dias, null, null);
            if (lotes != null && lotes.Count > 0)
                Add(l, "Caducidad", "Lotes por caducar", $"{lotes.Count} lote(s){candado.DeSusTiendas} caducan en ≤ {dias} día(s).", NivelNotificacion.Advertencia, "Lotes y Caducidades");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Caducidad] " + ex.Message); }
    }

    /// <summary>Retiros programados de la hora actual (módulo opcional), consultados en vivo.</summary>
    private static void RetirosProgramados(List<Notificacion> l, int idTienda)
    {
        try
        {
            if (!Tabla("RetirosProgramados")) return;
            // Ventana de gracia hacia atrás: el intervalo de revisión + 5 min (20 min por default),
            // para que un ciclo retrasado no deje esa hora sin aviso.
            int tolMin = Int("NOTIF_RETIRO_TOL_MIN", Int("NOTIF_INTERVALO_MIN", 15) + 5);
            using var cn = SqlConnectionFactory.OpenNew();
            // DiaSemana del catálogo (1=Dom..7=Sáb); NULL = diario.
            string isoDow = $"((DATEDIFF(DAY, CAST('19000101' AS DATE), CAST({HorarioSistema.SqlAhora()} AS DATE)) % 7 + 1) % 7 + 1)";
            // A row applies to every store when its IdTienda is NULL, or when the caller passes 0.
            // The time test compares minutes since midnight: Hora must be at or before now and
            // later than now minus the tolerance. E.g. at 14:10 with 20 minutes, a 14:00 entry
            // matches and a 13:50 one does not.
            var sql = $@"
SELECT Descripcion, CONVERT(varchar(5), Hora, 108) AS HHmm, ISNULL(MontoSugerido,0) AS Monto
FROM dbo.RetirosProgramados
WHERE ISNULL(Activo,1)=1
  AND (IdTienda IS NULL OR @idTienda=0 OR IdTienda=@idTienda)
  AND (DiaSemana IS NULL OR DiaSemana = {isoDow})
  AND DATEDIFF(MINUTE,0,Hora) <= DATEDIFF(MINUTE,0,CAST({HorarioSistema.SqlAhora()} AS time))
  AND DATEDIFF(MINUTE,0,Hora) >  DATEDIFF(MINUTE,0,CAST({HorarioSistema.SqlAhora()} AS time)) - @tol";
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@idTienda", idTienda);
            cmd.Parameters.AddWithValue("@tol", tolMin);
            using var dr = cmd.ExecuteReader();
            // Each matching row yields its own Critico notice. The HH:mm in Tipo keeps withdrawals
            // at different hours apart, and the suggested amount is shown only when above zero.
            while (dr.Read())
            {
                var desc = dr["Descripcion"]?.ToString() ?? "Retiro de efectivo";
                var hhmm = dr["HHmm"]?.ToString() ?? "";
                var monto = dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]);
                var sug = monto > 0 ? $" (sugerido ${monto:N2})" : "";
                Add(l, "Retiro " + hhmm, "Retiro programado " + hhmm, desc + sug + ". Realice el retiro de efectivo de la caja.", NivelNotificacion.Critico, "Movimientos de Caja");
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Retiros] " + ex.Message); }
    }

    /// <summary>Total por cobrar (clientes con saldo pendiente). Su tienda aquí
    /// es la del cliente.</summary>
    private static void Cartera(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The scope is applied to the client (alias c), not to the sale. SeCalla stops the
            // rule when the fragment says the viewer has no clients to look at.
            string filCli = candado.SusClientes(cn, "c.IdCliente");
            if (Core.Franquicias.AvisoCampana.SeCalla(filCli)) return;
            // Detectar reads from the connection how client balances are kept.
            // ExpresionSaldoDelCliente then combines that with the optional opening-balance and
            // sales-balance parts built below into one SQL expression per client.
            var es = Cobranza.LibroClientesSql.Detectar(cn);
            bool hayPend = Consultas.ReporteFiltros.ColExiste(cn, "Ventas", "SaldoPendiente");
            // Saldo pendiente de sus ventas no canceladas; sin la columna, cero.
            string saldoV = hayPend
                ? "ISNULL((SELECT SUM(ISNULL(v2.SaldoPendiente,0)) FROM dbo.Ventas v2 WHERE v2.IdCliente = c.IdCliente AND ISNULL(v2.Cancelada,0)=0), 0)"
                : "CAST(0 AS decimal(18,2))";
            // The opening-balance part is null when Clientes lacks a SaldoInicial column.
            string saldoIni = Consultas.ReporteFiltros.ColExiste(cn, "Clientes", "SaldoInicial")
                ? "ISNULL(c.SaldoInicial,0)" : null;
            string expr = Cobranza.LibroClientesSql.ExpresionSaldoDelCliente(
                es, "c.IdCliente", saldoIni, saldoV);
            // The 0.005 floor keeps rounding residues such as 0.004 out. COUNT and SUM run only
            // over clients above it, so the client count and the total describe the same set.
            using var cmd = new SqlCommand($@"
SELECT COUNT(*) AS Clientes, ISNULL(SUM(x.Saldo),0) AS Saldo
FROM (SELECT {expr} AS Saldo FROM dbo.Clientes c WHERE 1=1{filCli}) x
WHERE x.Saldo > 0.005", cn);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                int clientes = Num(dr,0);
                decimal saldo = dr["Saldo"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Saldo"]);
                // Restricted viewers see each client's full balance rather than only the part from
                // their stores, and the message says so. A notice needs a positive total.
                string ambito = candado.Restringido ? " de sus tiendas (el saldo completo de cada uno)" : "";
                if (saldo > 0) Add(l, "Cartera", "Cuentas por cobrar", $"${saldo:N2} por cobrar de {clientes} cliente(s){ambito}.", NivelNotificacion.Info, "Estado de Cuenta / Cobranza");
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Cartera] " + ex.Message); }
    }

    /// <summary>Artículos con existencia negativa (revisar movimientos).</summary>
    private static void ExistenciasNegativas(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // Existencias has no alias in this query, so the filter column is unqualified.
            string filAlm = candado.Almacen(cn, "Existencias", "IdAlmacen", "IdAlmacen");
            // Sin ninguna sucursal a su cargo no se consulta Existencias: mostraría el de todas.
            if (Core.Franquicias.AvisoCampana.SeCalla(filAlm)) return;
            // Strictly below zero, unlike Agotados in StockYExistencias, which also counts zero.
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.Existencias WHERE Existencia<0" + filAlm, cn);
            // COUNT(*) returns a row even with no matches, so n is 0 in that case.
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            string alcance = candado.Restringido ? " en sus tiendas" : "";
            if (n > 0) Add(l, "Inventario", "Existencias negativas", $"{n} artículo(s) con existencia negativa{alcance} (revisar movimientos).", NivelNotificacion.Advertencia, "Existencias Negativas");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Negativas] " + ex.Message); }
    }

    /// <summary>Artículos con existencia y sin ventas en X días (capital muerto).</summary>
    private static void ProductosSinVenta(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int dias = Int("NOTIF_SINVENTA_DIAS", 60);
            using var cn = SqlConnectionFactory.OpenNew();
            // La existencia y la venta que se miran son del almacén a su cargo y de la
            // sucursal que vendió.
            string filAlm = candado.Almacen(cn, "Existencias", "IdAlmacen", "e.IdAlmacen");
            // Two fragments are used. filTda goes inside NOT EXISTS, so only sales from the
            // viewer's stores count as recent; filAlm goes on the outer query after the subquery.
            // SeCalla receives both.
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            // Sin alcance no hay nada que medir.
            if (Core.Franquicias.AvisoCampana.SeCalla(filAlm, filTda)) return;
            // CommandTimeout explícito: el conteo puede tardar en sucursales con mucho inventario.
            using var cmd = new SqlCommand($@"
SELECT COUNT(*) FROM dbo.Existencias e JOIN dbo.Articulos a ON a.IdArticulo=e.IdArticulo
WHERE ISNULL(a.Activo,1)=1 AND e.Existencia>0
  AND NOT EXISTS (SELECT 1 FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta
                  WHERE dv.IdArticulo=e.IdArticulo AND v.Fecha >= DATEADD(DAY,-@dias,CAST({HorarioSistema.SqlAhora()} AS date)){filTda}){filAlm}", cn)
                  { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@dias", dias);
            // A row counts when the article is active, has stock above zero in an in-scope
            // warehouse and has no sale line since midnight dias days ago (default 60). The count
            // is per Existencias row, so one article held in two warehouses counts twice.
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (n > 0) Add(l, "SinVenta", "Productos sin venta", $"{n} artículo(s){candado.DeSusTiendas} con existencia sin venta en {dias} día(s) (capital muerto).", NivelNotificacion.Info, "Alertas y Acciones");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.SinVenta] " + ex.Message); }
    }

    /// <summary>Líneas de venta por debajo del costo registrado del artículo.</summary>
    private static void VentasBajoCosto(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int dias = Int("NOTIF_BAJOCOSTO_DIAS", 7);
            using var cn = SqlConnectionFactory.OpenNew();
            // La tienda de la VENTA, no la del artículo: el artículo es maestro global.
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
            // CommandTimeout explícito: en sucursales con volumen 30 s se queda corto.
            using var cmd = new SqlCommand($@"
SELECT COUNT(*) FROM dbo.DetalleVentas dv
JOIN dbo.Ventas v   ON v.IdVenta=dv.IdVenta
JOIN dbo.Articulos a ON a.IdArticulo=dv.IdArticulo
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=DATEADD(DAY,-@dias,CAST({HorarioSistema.SqlAhora()} AS date))
  AND a.Costo>0 AND dv.PrecioUnitario < a.Costo" + filTda, cn) { CommandTimeout = 40 };
            cmd.Parameters.AddWithValue("@dias", dias);
            // Counts sale lines, not sales, from non-cancelled sales since midnight dias days ago
            // (default 7) whose unit price is below the article's current cost. Articles with a
            // cost of zero or less are excluded, e.g. cost 10 and price 9.50 counts, while cost 0
            // does not.
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (n > 0) Add(l, "BajoCosto", "Ventas por debajo del costo", $"{n} línea(s){candado.DeSusTiendas} vendidas bajo costo en {dias} día(s). Revisar precios/ofertas.", NivelNotificacion.Advertencia, "Precio vs Costo (Margen)");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.BajoCosto] " + ex.Message); }
    }

    /// <summary>Arqueos con faltante mayor a una cantidad (módulo opcional arqueos_caja).</summary>
    private static void FaltanteCaja(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            if (!Tabla("arqueos_caja")) return;
            // Default threshold is 20; Dec reads it with the invariant culture.
            decimal umbral = Dec("NOTIF_FALTANTE_MIN", 20);
            int dias = Int("NOTIF_FALTANTE_DIAS", 7);
            using var cn = SqlConnectionFactory.OpenNew();
            string filTda = candado.Tienda(cn, "arqueos_caja", "IdTienda", "IdTienda");
            // La sucursal a su cargo solo ve los arqueos de sus cajas.
            if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
            // Diferencia must be below the negative threshold, e.g. with 20 a difference of -25
            // counts and -20 does not. Unlike the sales rules, the window starts dias days before
            // the current moment rather than at midnight.
            using var cmd = new SqlCommand(
                "\r\nSELECT COUNT(*) FROM dbo.arqueos_caja\r\nWHERE Diferencia < -@umbral AND Fecha >= DATEADD(DAY,-@dias," + HorarioSistema.SqlAhora() + ")" + filTda, cn);
            cmd.Parameters.AddWithValue("@umbral", umbral);
            cmd.Parameters.AddWithValue("@dias", dias);
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (n > 0) Add(l, "Faltante", "Faltante en arqueo de caja", $"{n} arqueo(s){candado.DeSusTiendas} con faltante mayor a ${umbral:N2} en {dias} día(s).", NivelNotificacion.Critico, "Movimientos de Caja");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Faltante] " + ex.Message); }
    }

    /// <summary>Notas de venta canceladas hoy (fraude / abuso).</summary>
    private static void CancelacionesDia(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int min = Int("NOTIF_CANCELA_MIN", 1);
            using var cn = SqlConnectionFactory.OpenNew();
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "IdTienda");
            // Sin alcance sobre algo no hay nada que medir.
            if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
            // Only the date part of Fecha is compared with today, so the count covers cancelled
            // sales dated today.
            using var cmd = new SqlCommand("\r\nSELECT COUNT(*) FROM dbo.Ventas\r\nWHERE ISNULL(Cancelada,0)=1 AND CAST(Fecha AS date)=CAST(" + HorarioSistema.SqlAhora() + " AS date)" + filTda, cn);
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            // Both tests matter. min sets the threshold (default 1), and n > 0 keeps a min of 0 or
            // less from producing a notice about zero cancellations; e.g. min 3 with n 2 adds
            // nothing.
            if (n >= min && n > 0) Add(l, "Cancelaciones", "Cancelaciones de hoy", $"{n} venta(s){candado.DeSusTiendas} canceladas hoy. Revisar motivo / cajero.", NivelNotificacion.Advertencia, "Ventas y Devoluciones");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Cancelaciones] " + ex.Message); }
    }

    /// <summary>Ventas a cliente identificado sin factura después de 72 h (dentro de los
    /// últimos 30 días).</summary>
    private static void SinFacturar(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            // Both checks run on their own connections; without a Facturas table carrying IdVenta
            // the rule adds nothing.
            if (!Tabla("Facturas") || !Col("Facturas", "IdVenta")) return;
            using var cn = SqlConnectionFactory.OpenNew();
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            // Sin alcance sobre algo no hay nada que medir.
            if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
            // IdCliente above 1 also excludes NULL and 0. The window runs from midnight 30 days
            // ago up to 72 hours before now; e.g. at 10:00 on the 31st it covers the 1st at 00:00
            // through the 28th at 10:00.
            var sql = $@"
SELECT COUNT(*) FROM dbo.Ventas v
WHERE ISNULL(v.Cancelada,0)=0
  AND ISNULL(v.IdCliente,0) > 1                              -- excluye Público en General
  AND v.Fecha <  DATEADD(HOUR,-72,{HorarioSistema.SqlAhora()})
  AND v.Fecha >= DATEADD(DAY,-30,CAST({HorarioSistema.SqlAhora()} AS date))
  AND NOT EXISTS (SELECT 1 FROM dbo.Facturas f WHERE f.IdVenta=v.IdVenta){filTda}";
            using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 40 };
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (n > 0) Add(l, "SinFacturar", "Ventas sin facturar (>72 h)",
                $"{n} venta(s){candado.DeSusTiendas} a cliente con más de 72 h sin factura.", NivelNotificacion.Advertencia, "Notas de Venta sin Facturar");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.SinFacturar] " + ex.Message); }
    }

    /// <summary>CFDI guardados sin timbre, contados por
    /// <see cref="IxriZo.Fiscal.CfdiPendientesService"/>.</summary>
    private static void CfdisPorTimbrar(List<Notificacion> l, int idTienda, CandadoCampana candado)
    {
        try
        {
            // Restringido: sin Facturas.IdTienda no se puede acotar a sus tiendas, así que no se avisa.
            if (candado.Restringido)
                using (var cn = SqlConnectionFactory.OpenNew())
                    if (!Consultas.ReporteFiltros.ColExiste(cn, "Facturas", "IdTienda")) return;

            // The count comes from CfdiPendientesService for the caller's idTienda. The candado
            // only decides, above, whether a restricted viewer gets this rule at all.
            int n = IxriZo.Fiscal.CfdiPendientesService.ContarPendientes(idTienda);
            if (n > 0)
                Add(l, "CfdiPend", "CFDI por timbrar",
                    $"{n} factura(s) guardadas sin timbre. Se reintentan automáticamente al haber " +
                    "internet; revíselas en Consulta de Facturas.",
                    NivelNotificacion.Advertencia, "Consulta de Facturas");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.CfdiPend] " + ex.Message); }
    }

    /// <summary>Ventas cuya factura ya canceló el SAT pero cuyo ticket sigue vigente:
    /// hay dinero que devolverle al cliente y falta terminar la cancelación.</summary>
    private static void VentasPorCancelar(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // No SeCalla check here: the store fragment goes straight to
            // CancelacionVentaPendienteService, which counts on this same connection.
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            int n = CFDI.CancelacionVentaPendienteService.ContarPorTerminar(cn, filTda);
            if (n > 0)
                Add(l, "VentasPorCancelar", "Ventas por cancelar",
                    $"{n} venta(s){candado.DeSusTiendas} esperan cancelarse: el SAT ya canceló su factura y hay dinero que " +
                    "devolver. Se terminan desde una caja abierta en Punto de Venta → Facturación → " +
                    "Cancelar una factura → «Ventas por cancelar».",
                    NivelNotificacion.Advertencia, null);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.VentasPorCancelar] " + ex.Message); }
    }

    /// <summary>Tickets que estaban en una factura global cancelada para facturarlos a un
    /// cliente, cuya global no se volvió a emitir.</summary>
    private static void GlobalPorReexpedir(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // Same pattern as VentasPorCancelar, with TicketEnGlobalService doing the count on
            // this connection.
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            int n = CFDI.TicketEnGlobalService.ContarSinReexpedir(cn, filTda);
            if (n > 0)
                Add(l, "GlobalPorReexpedir", "Factura global por volver a emitir",
                    $"{n} ticket(s){candado.DeSusTiendas} quedaron sin factura: estaban en una factura global que se canceló " +
                    "para facturarle a un cliente su ticket, y la global no se volvió a emitir. Se " +
                    "emite en Punto de Venta → Facturación → Facturar ventas de mostrador, con el " +
                    "periodo de esa global.",
                    NivelNotificacion.Advertencia, null);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.GlobalPorReexpedir] " + ex.Message); }
    }

    /// <summary>Compras vencidas / por vencer (CxP). Solo vencidas y próximas — el resumen
    /// completo de adeudo vive en la pantalla Cuentas por Pagar.</summary>
    private static void CuentasPorPagarVencidas(List<Notificacion> l, IxriZo.CuentasPorPagar.CandadoCxP candado)
    {
        try
        {
            // Without Compras.SaldoPendiente there is no balance to test, so the rule is skipped.
            if (!Col("Compras", "SaldoPendiente")) return;
            int dias = Int("NOTIF_CXP_DIAS", 7);
            using var cn = SqlConnectionFactory.OpenNew();
            // Resolver returns the purchase scope fragment and whether the viewer is restricted;
            // both are used below.
            var w = candado.Resolver(cn);
            // La franquicia sin ninguna cuenta asignada: a cero, no a todas las compras.
            if (w.Compras == " AND 1=0") return;
            // Vencimiento y saldo con las mismas expresiones que la pantalla de CxP.
            var venceExpr = CuentasPorPagarService.VenceCompra(cn);
            var saldoDoc = Core.Compras.VencimientoDocumento.SaldoCompraSql("c");
            // CROSS APPLY evaluates the due-date expression once per purchase, so all three sums
            // reuse v.Vence. Vencidas and SaldoVencido cover due dates before today. PorVencer
            // covers today through today plus dias, e.g. dias 7 on the 10th counts the 10th to the
            // 17th. Only non-cancelled purchases with a due date and a positive balance are
            // included.
            var sql = $@"
SELECT
  SUM(CASE WHEN v.Vence < CAST({HorarioSistema.SqlAhora()} AS date) THEN 1 ELSE 0 END) AS Vencidas,
  ISNULL(SUM(CASE WHEN v.Vence < CAST({HorarioSistema.SqlAhora()} AS date) THEN {saldoDoc} ELSE 0 END),0) AS SaldoVencido,
  SUM(CASE WHEN v.Vence >= CAST({HorarioSistema.SqlAhora()} AS date) AND v.Vence <= DATEADD(DAY,@dias,CAST({HorarioSistema.SqlAhora()} AS date)) THEN 1 ELSE 0 END) AS PorVencer
FROM dbo.Compras c
CROSS APPLY (SELECT {venceExpr} AS Vence) v
WHERE ISNULL(c.Cancelada,0)=0 AND v.Vence IS NOT NULL AND {saldoDoc} > 0{w.Compras}";
            using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 40 };
            cmd.Parameters.AddWithValue("@dias", dias);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                int vencidas = Num(dr, 0);
                // The overdue balance is null-checked so that a result with no overdue rows
                // reports 0.
                decimal saldoV = dr.IsDBNull(1) ? 0m : Convert.ToDecimal(dr.GetValue(1));
                int porVencer = Num(dr, 2);
                string m = w.Restringido ? " de sus tiendas" : "";
                if (vencidas > 0) Add(l, "CxP", "Cuentas por pagar vencidas", $"{vencidas} compra(s){m} vencidas (${saldoV:N2}) por pagar.", NivelNotificacion.Advertencia, "Cuentas por Pagar");
                if (porVencer > 0) Add(l, "CxP", "Pagos por vencer", $"{porVencer} compra(s){m} vencen en los próximos {dias} día(s).", NivelNotificacion.Info, "Cuentas por Pagar");
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.CxP] " + ex.Message); }
    }

    /// <summary>Avance hacia la meta mensual. Primero el catálogo de metas; si no hay ninguna,
    /// la meta de un número "NOTIF_META_MENSUAL" en ConfigCaja; y si tampoco hay esa, nada que
    /// avisar (no inventa cifras).</summary>
    private static void MetaVentas(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            // El catálogo de metas es de la SOCIEDAD: una sucursal no tiene meta propia y
            // compararía su venta del mes contra el total de todas. Sin meta y siendo
            // restringido no hay nada que avisar.
            switch (Core.Franquicias.AvisoCampana.FuenteMetaMensual(
                        Consultas.Estadisticas.MetasVentasService.HayMetasDelTipo("Mensual"),
                        candado.Restringido, Dec("NOTIF_META_MENSUAL", 0)))
            {
                // Each source has its own path; any other value returned by FuenteMetaMensual
                // falls through without a notice.
                case Core.Franquicias.AvisoCampana.FuenteMeta.Catalogo:
                    MetaVentasDelCatalogo(l, candado);
                    break;
                case Core.Franquicias.AvisoCampana.FuenteMeta.Casilla:
                    // NOTIF_META_MENSUAL is read again here for the amount, separately from the
                    // value used to pick the source.
                    MetaVentasContra(l, candado, Dec("NOTIF_META_MENSUAL", 0));
                    break;
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Meta] " + ex.Message); }
    }

    /// <summary>Ligado al catálogo: se toma la vigente y se compara su monto contra la venta real
    /// del mes, en el MISMO alcance en que se capturó (la sucursal o el negocio).</summary>
    private static void MetaVentasDelCatalogo(List<Notificacion> l, CandadoCampana candado)
    {
        // El alcance lo decide QUIÉN pregunta: si el que lee es restringido, la meta se
        // vuelve la de sus tiendas; si no, la consolidada.
        var m = Consultas.Estadisticas.MetasVentasService.ObtenerVigente("Mensual",
                    candado.Tiendas, todasLasTiendas: !candado.Restringido);
        // A missing goal or a non-positive amount stops here, so AvanceMeta never divides by zero
        // on this path.
        if (m.Estado != Core.Estadisticas.EstadoMeta.Hay || m.Monto <= 0) return;
        AvanceMeta(l, candado, m.VentasReales, m.Monto);
    }

    /// <summary>
    /// Shared by both goal sources; meta must be non-zero because it is the divisor.
    /// </summary>
    private static void AvanceMeta(List<Notificacion> l, CandadoCampana candado, decimal mtd, decimal meta)
    {
        // Math.Round with no mode rounds midpoints to even; e.g. 45,000 of 60,000 gives 75. Below
        // 50 the level is Advertencia and from 50 up, including past 100, it is Info; e.g. 29,000
        // of 60,000 gives 48 and Advertencia.
        int pct = (int)Math.Round(100m * mtd / meta);
        var nivel = pct >= 100 ? NivelNotificacion.Info : pct < 50 ? NivelNotificacion.Advertencia : NivelNotificacion.Info;
        Add(l, "Meta", "Avance de meta mensual", $"Las ventas del mes{candado.DeSusTiendas} llevan el {pct}% de la meta (${mtd:N0} de ${meta:N0}).", nivel, "Tablero Ejecutivo (BI)");
    }

    /// <summary>Ventas del mes en curso vs la meta numérica de ConfigCaja (camino de respaldo).</summary>
    private static void MetaVentasContra(List<Notificacion> l, CandadoCampana candado, decimal meta)
    {
        // No try block of its own; errors reach the catch in MetaVentas.
        using var cn = SqlConnectionFactory.OpenNew();
        // Sus ventas, no las de la empresa.
        string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "IdTienda");
        if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
        // Month to date: non-cancelled sales from the first day of the current month up to, but
        // not including, tomorrow's midnight, limited to the viewer's stores.
        using var cmd = new SqlCommand($@"
SELECT ISNULL(SUM(Total),0) FROM dbo.Ventas
WHERE ISNULL(Cancelada,0)=0
  AND Fecha >= DATEFROMPARTS(YEAR({HorarioSistema.SqlAhora()}),MONTH({HorarioSistema.SqlAhora()}),1)
  AND Fecha <  DATEADD(DAY,1,CAST({HorarioSistema.SqlAhora()} AS date)){filTda}", cn);
        decimal mtd = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0);
        AvanceMeta(l, candado, mtd, meta);
    }

    /// <summary>Clientes sin comprar en los últimos X días (reactivación).</summary>
    private static void ClientesInactivos(List<Notificacion> l, CandadoCampana candado)
    {
        try
        {
            int dias = Int("NOTIF_INACTIVO_DIAS", 60);
            using var cn = SqlConnectionFactory.OpenNew();
            // Sus clientes, no los de la empresa. El filtro va dentro de la sub-consulta
            // agrupada: ahí se decide la última compra de cada cliente.
            string filTda = candado.Tienda(cn, "Ventas", "IdTienda", "v.IdTienda");
            if (Core.Franquicias.AvisoCampana.SeCalla(filTda)) return;
            // For each client, the last non-cancelled in-scope sale must fall before midnight dias
            // days ago and not before midnight dias+90 days ago. E.g. with 60, the window is
            // between 60 and 150 days back, so clients gone longer drop out of the count.
            using var cmd = new SqlCommand($@"
SELECT COUNT(*) FROM (
  SELECT v.IdCliente
  FROM dbo.Ventas v
  WHERE ISNULL(v.Cancelada,0)=0 AND ISNULL(v.IdCliente,0) > 1{filTda}
  GROUP BY v.IdCliente
  HAVING MAX(v.Fecha) <  DATEADD(DAY,-@dias,CAST({HorarioSistema.SqlAhora()} AS date))
     AND MAX(v.Fecha) >= DATEADD(DAY,-(@dias+90),CAST({HorarioSistema.SqlAhora()} AS date))
) z", cn) { CommandTimeout = 40 };
            cmd.Parameters.AddWithValue("@dias", dias);
            int n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (n > 0) Add(l, "Inactivos", "Clientes por reactivar", $"{n} cliente(s) sin comprar{(candado.Restringido ? " en sus tiendas" : "")} hace más de {dias} día(s).", NivelNotificacion.Info, "Rentabilidad por Cliente (RFM)");
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[Notif.Inactivos] " + ex.Message); }
    }

    // ============================ HELPERS BD ============================
    private static int Num(SqlDataReader dr, int i) => dr.IsDBNull(i) ? 0 : Convert.ToInt32(dr.GetValue(i));
    /// <summary>
    /// Parses with the invariant culture, so a dot is the decimal separator on any machine, e.g.
    /// "20.5" gives 20.5. The default is formatted the same way, and an unparsable value falls back
    /// to def.
    /// </summary>
    private static decimal Dec(string key, decimal def) =>
        decimal.TryParse(ConfigCaja.Get(key, def.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                         System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing. Any error also
    /// counts as missing, so the rule that depends on the column is skipped.
    /// </summary>
    private static bool Col(string tabla, string col)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@t,@c)", cn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value;
        }
        catch { return false; }
    }

    /// <summary>
    /// OBJECT_ID with type 'U' matches only a user table named dbo.tabla; any error counts as
    /// absent.
    /// </summary>
    private static bool Tabla(string tabla)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }
}

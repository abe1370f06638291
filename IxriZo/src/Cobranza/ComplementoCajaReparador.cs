/*
 * Finds payment complements (PagosCFDI rows) whose money never produced cash-register movements,
 * and lets a caller re-enter them. Diagnosticar checks whether the register is open and whether
 * the schema exists. It reads candidates for the open shift window and for earlier dates through
 * LeerCandidatos, asks CfdiService to plan each one, and keeps those with something to enter or
 * something skipped worth reporting. Reparar takes the chosen items, stores a picked payment form
 * through FijarFormaDelPago when only the form is missing, and then calls
 * CfdiService.AplicarComplementoEnCaja. Tabla and Columna probe the schema at run time so every
 * query adapts to databases lacking a table or column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Cajas;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Cobros que no entraron a caja y que hay que reparar a mano.
    /// </summary>
    internal static class ComplementoCajaReparador
    {
        /// <summary>
        /// One reparable complement as built by Diagnosticar: Importe is the plan's TotalACaja, and
        /// ImportePendiente is the sum of the skipped payments that are not already registered.
        /// </summary>
        internal sealed class ComplementoSinCaja
        {
            public int      IdPagoCFDI { get; init; }
            public string   Serie      { get; init; } = string.Empty;
            public string   Folio      { get; init; } = string.Empty;
            public DateTime? FechaPago  { get; init; }
            public string   Cliente   { get; init; } = string.Empty;
            public string   Uuid      { get; init; } = string.Empty;
            public decimal  Importe   { get; init; }
            public int      Movimientos { get; init; }

            /// <summary>
            /// True for items read from before the shift opening; Diagnostico exposes them through
            /// Viejos instead of DelTurno.
            /// </summary>
            public bool FueraDeTurno { get; init; }

            // Ejercidos: se saben, pero no entran a caja
            public string Formas     { get; init; } = string.Empty;
            /// <summary>
            /// Each skipped payment that is not YaRegistrado appears here as "$amount: reason",
            /// followed by the planner warnings, all joined with "; ".
            /// </summary>
            public string NoEntra    { get; init; } = string.Empty;

            /// <summary>
            /// True only when there is at least one skipped payment and every one lacks a catalog
            /// form or has its form still undefined (see SoloLeFaltaLaForma).
            /// </summary>
            public bool    RequiereForma    { get; init; }
            public decimal ImportePendiente { get; init; }

            /// <summary>
            /// Settable after diagnosis so the caller can record the chosen form; Reparar uses it
            /// only when RequiereForma is true and the id is positive.
            /// </summary>
            public int     IdFormaElegida    { get; set; }

            // Entra lo que SÍ se puede; lo pendiente lleva su forma elegida
            public bool PuedeEntrar => Importe > 0m || (RequiereForma && ImportePendiente > 0m);

            /// <summary>
            /// Example: with Importe 0, RequiereForma true and ImportePendiente 350, the result is
            /// 350; with Importe 1200 the result is 1200 and any pending amount is not added.
            /// </summary>
            public decimal ImporteAEntrar => Importe > 0m ? Importe
                : RequiereForma ? ImportePendiente : 0m;

            /// <summary>
            /// Example: Serie "A" and Folio "15" give "A15"; a blank or whitespace Serie gives just
            /// "15".
            /// </summary>
            public string Comprobante => !string.IsNullOrWhiteSpace(Serie) ? Serie + Folio : Folio;
        }

        /// <summary>
        /// Forma de pago con nombre SAT, para poder elegirla cuando el XML no la trae.
        /// </summary>
        internal sealed class FormaElegible
        {
            public int    Id     { get; init; }
            public string Nombre { get; init; } = string.Empty;
        }

        /// <summary>
        /// Result of Diagnosticar. Reparables holds both groups, and DelTurno, Viejos and the two
        /// totals re-filter it into a new list on every access.
        /// </summary>
        internal sealed class Diagnostico
        {
            /// <summary>Inicio del turno de caja abierto (null si está cerrada).</summary>
            public DateTime? AperturaTurno { get; set; }

            /// <summary>Del turno — reparables CON clic, el flujo normal de siempre.</summary>
            public List<ComplementoSinCaja> DelTurno => Reparables.Where(r => !r.FueraDeTurno).ToList();

            /// <summary>Fuera del turno — reparables SOLO con clic aparte, jamás en el botón normal.</summary>
            public List<ComplementoSinCaja> Viejos   => Reparables.Where(r =>  r.FueraDeTurno).ToList();

            public bool CajaAbierta { get; set; }

            public List<ComplementoSinCaja> Reparables { get; } = new();

            /// <summary>
            /// True when movimientos_caja lacks id_documento or origen_documento; Diagnosticar then
            /// returns with Reparables empty.
            /// </summary>
            public bool SinSelloDeDocumento { get; set; }

            // ─── La mitad del problema ───
            // Las de arriba se GUARDARON pero sin movimiento de caja. Estas de abajo no
            // se guardaron siquiera: el botón «Guardar complementos» no las alcanza.
            public int SinTimbrar { get; set; }

            /// <summary>
            /// SinTimbrar and this amount come from ComplementoAbonoReparador.ContarFueraDeAlcance
            /// before the database checks, so they are filled even when diagnosis stops early.
            /// </summary>
            public decimal ImporteSinTimbrar { get; set; }

            /// <summary>
            /// Sums ImporteAEntrar, so a pending-form amount counts here only for items where it is
            /// the only thing to enter.
            /// </summary>
            public decimal TotalReparable => DelTurno.Sum(r => r.ImporteAEntrar);

            public decimal TotalViejo => Viejos.Sum(r => r.ImporteAEntrar);

            /// <summary>
            /// Exception message from the diagnosis; it stays empty when no exception was caught.
            /// </summary>
            public string Error { get; set; } = string.Empty;
        }

        /// <summary>
        /// Outcome of Reparar: each non-null item with a positive id adds exactly one to either
        /// Reparados or Fallidos.
        /// </summary>
        internal sealed class ResultadoReparacion
        {
            public int Reparados { get; set; }

            public int Fallidos { get; set; }

            public decimal TotalIngresado { get; set; }

            /// <summary>
            /// Set when any item found the register closed; the remaining items are still
            /// attempted.
            /// </summary>
            public bool CajaCerrada { get; set; }

            public List<string> Mensajes { get; } = new();
        }

        /// <summary>
        /// El máximo posible de DATETIME SQL Server (DateTime.MaxValue queda fuera).
        /// </summary>
        private static readonly DateTime TopeDatetimeSql = new(9999, 12, 31, 23, 59, 59, 997);

        /// <summary>
        /// The register check and the out-of-scope count run outside the try, so an exception from
        /// them is not turned into diag.Error.
        /// </summary>
        public static Diagnostico Diagnosticar()
        {
            var diag = new Diagnostico();

            var caja  = IxriZo.Cajas.CajaService.ValidarCajaAbierta();
            diag.CajaAbierta = caja;

            var fuera = ComplementoAbonoReparador.ContarFueraDeAlcance();
            diag.SinTimbrar = fuera.SinTimbrar; diag.ImporteSinTimbrar = fuera.ImporteSinTimbrar;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                // Without PagosCFDI there is nothing to inspect; the result carries only
                // CajaAbierta and the out-of-scope counts.
                if (!Tabla(cnn, "PagosCFDI")) return diag;

                // Sin el sello no se puede distinguir «ya quedó en caja» de
                // «nunca entró»: el candidato saldría siempre.
                diag.SinSelloDeDocumento = !Columna(cnn, "movimientos_caja", "id_documento")
                                        || !Columna(cnn, "movimientos_caja", "origen_documento");
                if (diag.SinSelloDeDocumento) return diag;

                // Decides whether LeerCandidatos dates a complement by its detail rows or only by
                // its header.
                bool tienePagos = Tabla(cnn, "PagosCFDIPago");
                // The same window serves both queries: desde starts the current shift range and is
                // also the cut-off for older items.
                var (desde, hasta) = CfdiService.VentanaDelTurnoAbierto();
                diag.AperturaTurno = desde;

                // ── Del turno: corrige todos los de un clic, como hasta ahora ──
                foreach (var c in LeerCandidatos(cnn, tienePagos, desde, hasta, viejos: false))
                {
                    // A null plan is logged and the candidate is skipped, so it appears in neither
                    // list.
                    var (plan, aviso, avisos) = CfdiService.PlanearComplementoEnCaja(c.IdPagoCFDI);
                    if (plan == null)
                    {
                        AppLogger.Warn($"[ComplementoCajaReparador] No se pudo planear el complemento {c.IdPagoCFDI}: {aviso}");
                        continue;
                    }

                    // Esos solo matan el candidato; los demás NO van silenciosos.
                    var noEntra = plan.Omitidos.Where(o =>
                        o.Motivo != ComplementoCajaPlan.Motivo.YaRegistrado).ToList();
                    // Example: one skipped payment of 500 plus planner warning W gives "$500.00:
                    // reason; W" (the decimal separator follows the current culture).
                    var texto = string.Join("; ", noEntra.Select(o =>
                                    $"${o.Pago.Monto:N2}: {ComplementoCajaPlan.DescribirMotivo(o)}")
                                .Concat(avisos));

                    // Dropped when nothing would move and every omission is YaRegistrado, meaning
                    // the complement is already fully in the register.
                    if (plan.Movimientos.Count == 0 && noEntra.Count == 0)
                        continue;

                    // Formas lists the display names of the forms the plan will move,
                    // de-duplicated without regard to case.
                    diag.Reparables.Add(new ComplementoSinCaja
                    {
                        IdPagoCFDI  = c.IdPagoCFDI,
                        Serie       = c.Serie,
                        Folio       = c.Folio,
                        FechaPago   = c.FechaPago,
                        Cliente     = c.Cliente,
                        Uuid        = c.Uuid,
                        Importe     = plan.TotalACaja,
                        Movimientos = plan.Movimientos.Count,
                        Formas      = string.Join(", ", plan.Movimientos
                                          .Select(m => NombreForma(cnn, m.IdFormaPago))
                                          .Distinct(System.StringComparer.OrdinalIgnoreCase)),
                        NoEntra     = texto,
                        RequiereForma    = SoloLeFaltaLaForma(noEntra),
                        ImportePendiente = ImporteDeLosPendientes(noEntra)
                    });
                }

                // ── De turnos anteriores: SOLO se listan, con clic aparte ──
                foreach (var c in LeerCandidatos(cnn, tienePagos, desde, hasta, viejos: true))
                {
                    // Same planning as the current-shift loop; the differences are FueraDeTurno =
                    // true and that LeerCandidatos already filtered out sealed rows in SQL.
                    var (plan, aviso, avisos) = CfdiService.PlanearComplementoEnCaja(c.IdPagoCFDI);
                    if (plan == null)
                    {
                        AppLogger.Warn($"[ComplementoCajaReparador] No se pudo planear el complemento viejo {c.IdPagoCFDI}: {aviso}");
                        continue;
                    }

                    var noEntra = plan.Omitidos.Where(o =>
                        o.Motivo != ComplementoCajaPlan.Motivo.YaRegistrado).ToList();
                    if (plan.Movimientos.Count == 0 && noEntra.Count == 0) continue;

                    diag.Reparables.Add(new ComplementoSinCaja
                    {
                        IdPagoCFDI  = c.IdPagoCFDI,
                        Serie       = c.Serie,
                        Folio       = c.Folio,
                        FechaPago   = c.FechaPago,
                        Cliente     = c.Cliente,
                        Uuid        = c.Uuid,
                        Importe     = plan.TotalACaja,
                        Movimientos = plan.Movimientos.Count,
                        Formas      = string.Join(", ", plan.Movimientos
                                          .Select(m => NombreForma(cnn, m.IdFormaPago))
                                          .Distinct(System.StringComparer.OrdinalIgnoreCase)),
                        NoEntra     = string.Join("; ", noEntra.Select(o =>
                                          $"${o.Pago.Monto:N2}: {ComplementoCajaPlan.DescribirMotivo(o)}")
                                      .Concat(avisos)),
                        FueraDeTurno     = true,
                        RequiereForma    = SoloLeFaltaLaForma(noEntra),
                        ImportePendiente = ImporteDeLosPendientes(noEntra)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure after the connection opens ends the diagnosis; items added to
                // Reparables before it stay in the result.
                AppLogger.Error("[ComplementoCajaReparador] diagnóstico", ex);
                diag.Error = ex.Message;
            }

            return diag;
        }

        /// <summary>
        /// Items are handled one at a time, each in its own try, so one failure does not stop the
        /// rest.
        /// </summary>
        public static ResultadoReparacion Reparar(IEnumerable<ComplementoSinCaja> complementos)
        {
            var res = new ResultadoReparacion();
            if (complementos == null) return res;

            foreach (var c in complementos)
            {
                // Null items and non-positive ids are skipped without counting as reparado or
                // fallido.
                if (c == null || c.IdPagoCFDI <= 0) continue;
                try
                {
                    // El pendiente lleva la forma que se eligió
                    if (c.RequiereForma && c.IdFormaElegida > 0)
                    {
                        // The form is written before applying, so it is already stored when
                        // AplicarComplementoEnCaja runs; a non-null message counts as a failure
                        // and the apply is skipped.
                        var fij = FijarFormaDelPago(c.IdPagoCFDI, c.IdFormaElegida);
                        if (fij != null)
                        { res.Fallidos++; res.Mensajes.Add($"Complemento {c.Comprobante}: no se pudo guardar la forma de pago — {fij}."); continue; }
                    }

                    var r = CfdiService.AplicarComplementoEnCaja(c.IdPagoCFDI);

                    // A closed register counts as a failure with no per-item message; the
                    // CajaCerrada flag reports it once for the whole batch.
                    if (r.CajaCerrada)
                    {
                        res.CajaCerrada = true;
                        res.Fallidos++;
                        continue;
                    }

                    // El método marca el complemento como aplicado aunque no haya
                    // entrado nada; así que «éxito» se mide por los movimientos.
                    if (r.Movimientos > 0)
                    {
                        res.Reparados++;
                        res.TotalIngresado += r.Total;
                        var etiquetaTurno = c.FueraDeTurno ? " [el pago es de otro corte]" : string.Empty;
                        res.Mensajes.Add($"Complemento {c.Comprobante}: ${r.Total:N2} en {r.Movimientos} movimiento(s).{etiquetaTurno}");
                        AppLogger.Info($"[ComplementoCajaReparador] Complemento {c.IdPagoCFDI} ({c.Comprobante}): " +
                                       $"${r.Total:N2} en {r.Movimientos} movimiento(s) de caja.{etiquetaTurno}");
                    }
                    else
                    {
                        // Zero movements counts as a failure; without warnings the reason shown is
                        // "ya estaba registrado".
                        res.Fallidos++;
                        var motivo = r.Avisos.Count > 0
                            ? string.Join("; ", r.Avisos)
                            : "ya estaba registrado";
                        res.Mensajes.Add($"Complemento {c.Comprobante}: SIN entrar — {motivo}.");
                        AppLogger.Warn($"[ComplementoCajaReparador] Complemento {c.IdPagoCFDI} " +
                                       $"no entró a la caja: {motivo}.");
                    }
                }
                catch (Exception ex)
                {
                    res.Fallidos++;
                    res.Mensajes.Add($"Complemento {c.Comprobante}: ERROR — {ex.Message}");
                    AppLogger.Error($"[ComplementoCajaReparador] Falló la reparación del complemento {c.IdPagoCFDI}.", ex);
                }
            }

            return res;
        }

        /// <summary>
        /// An empty list returns false, so an item with nothing skipped never asks for a form.
        /// </summary>
        private static bool SoloLeFaltaLaForma(List<ComplementoCajaPlan.Omitido> pendientes)
        {
            return pendientes.Count > 0
                && pendientes.All(o => o.Motivo == ComplementoCajaPlan.Motivo.SinFormaEnCatalogo
                                    || o.Motivo == ComplementoCajaPlan.Motivo.FormaPorDefinir);
        }

        /// <summary>
        /// Adds up every amount passed in; ImporteAEntrar only uses this total when RequiereForma
        /// is true.
        /// </summary>
        private static decimal ImporteDeLosPendientes(List<ComplementoCajaPlan.Omitido> pendientes)
            => pendientes.Sum(o => o.Pago.Monto);

        /// <summary>
        /// Las formas de pago del SAT que el cajero puede elegir cuando el XML no trae clave.
        /// </summary>
        public static List<FormaElegible> FormasElegibles()
        {
            // Any exception while listing is logged at debug level and yields whatever was
            // collected so far, possibly an empty list.
            var lista = new List<FormaElegible>();
            try
            {
                foreach (var f in FormaPagoSatPuente.Listar())
                    lista.Add(new FormaElegible { Id = f.Id, Nombre = f.Nombre });
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ComplementoCajaReparador.FormasElegibles] " + ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// Fija a mano la forma de pago de los pagos de un complemento que aún no la tienen,
        /// en el detalle y en el encabezado. Devuelve null si se guardó, o el motivo si no.
        /// </summary>
        public static string FijarFormaDelPago(int idPagoCfdi, int idFormaPago)
        {
            // Invalid input returns a message instead of throwing; null is the only success value.
            if (idPagoCfdi <= 0)   return "complemento inválido";
            if (idFormaPago <= 0)  return "no se eligió forma de pago";

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                int actualizo = 0;
                // Only rows whose form is NULL or 0 are updated, so a form already captured is
                // never overwritten; both the detail and the header are updated when their columns
                // exist.
                if (Tabla(cnn, "PagosCFDIPago") && Columna(cnn, "PagosCFDIPago", "IdFormaPago"))
                {
                    using var cmd = new SqlCommand(@"
UPDATE dbo.PagosCFDIPago SET IdFormaPago = @forma
WHERE IdPagoCFDI = @id AND ISNULL(IdFormaPago, 0) = 0", cnn);
                    cmd.Parameters.AddWithValue("@forma", idFormaPago);
                    cmd.Parameters.AddWithValue("@id",    idPagoCfdi);
                    actualizo += cmd.ExecuteNonQuery();
                }
                if (Columna(cnn, "PagosCFDI", "IdFormaPago"))
                {
                    using var cmd = new SqlCommand(@"
UPDATE dbo.PagosCFDI SET IdFormaPago = @forma
WHERE IdPagoCFDI = @id AND ISNULL(IdFormaPago, 0) = 0", cnn);
                    cmd.Parameters.AddWithValue("@forma", idFormaPago);
                    cmd.Parameters.AddWithValue("@id",    idPagoCfdi);
                    actualizo += cmd.ExecuteNonQuery();
                }

                // actualizo adds the rows touched in both tables; zero means neither column
                // existed or every row already had a form.
                if (actualizo == 0)
                    return "esta base no tiene la columna IdFormaPago del pago (migración V440/V439) o el pago ya tenía su forma capturada";

                AppLogger.Info($"[ComplementoCajaReparador] Complemento {idPagoCfdi}: forma de pago {idFormaPago} " +
                               $"capturada a mano desde «Cobros sin entrar a caja».");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ComplementoCajaReparador.FijarFormaDelPago] " + ex.Message);
                // An exception comes back as its message, which Reparar counts as a failure.
                return ex.Message;
            }
        }

        /// <summary>
        /// Raw row read by LeerCandidatos, before any planning.
        /// </summary>
        private sealed class Candidato
        {
            public int      IdPagoCFDI;
            public DateTime? FechaPago;
            public string   Serie   = string.Empty;
            public string   Folio   = string.Empty;
            public string   Cliente = string.Empty;
            public string   Uuid    = string.Empty;
        }

        /// <summary>
        /// Builds the candidate query text at run time from the schema probes, the window and the
        /// viejos flag.
        /// </summary>
        private static List<Candidato> LeerCandidatos(SqlConnection cnn, bool tienePagos,
            DateTime desde, DateTime hasta, bool viejos)
        {
            var candidatos = new List<Candidato>();

            // Missing columns are replaced by '' in the SELECT list, and the Clientes join is left
            // out without Nombre.
            bool tieneSerie = Columna(cnn, "PagosCFDI", "Serie");
            bool tieneFolio = Columna(cnn, "PagosCFDI", "Folio");
            bool tieneNom   = Columna(cnn, "Clientes", "Nombre");
            bool tieneSello = Columna(cnn, "movimientos_caja", "id_documento")
                           && Columna(cnn, "movimientos_caja", "origen_documento");

            // Del turno: la ventana [desde, hasta). Viejos: todo lo anterior a la apertura.
            string filtroPg = viejos
                ? "pg.FechaPago < @desde"
                : "pg.FechaPago >= @desde AND pg.FechaPago < @hasta";
            // Example: with desde at 08:00, a payment at 07:59 is old and one at 08:00 belongs to
            // the current shift window.
            string filtroT = viejos
                ? "p.FechaPago  < @desde"
                : "p.FechaPago  >= @desde AND p.FechaPago  < @hasta";

            // En los viejos se descarta lo que ya tiene su sello en caja,
            // por renglón de pago o por encabezado.
            bool filtrarSellados = viejos && tieneSello;
            // For old items with seal columns, a detail row is excluded when a movement with
            // origin ComplementoPago already points to its IdPagoCFDIPago; the header variant
            // checks ComplementoPagoHdr against IdPagoCFDI.
            string noSelladoDet = filtrarSellados
                ? " AND NOT EXISTS (SELECT 1 FROM dbo.movimientos_caja mc " +
                  "WHERE mc.id_documento = pg.IdPagoCFDIPago AND mc.origen_documento = @origenDet)"
                : string.Empty;
            // Both seal fragments are empty strings for the current shift window, so there the
            // planner alone decides what is already registered.
            string noSellado = filtrarSellados
                ? " AND NOT EXISTS (SELECT 1 FROM dbo.movimientos_caja mc " +
                  "WHERE mc.id_documento = p.IdPagoCFDI AND mc.origen_documento = @origenHdr)"
                : string.Empty;

            // Con detalle de pagos manda la fecha del renglón; sin detalle, la del encabezado.
            string filtro = tienePagos
                ? "(EXISTS (SELECT 1 FROM dbo.PagosCFDIPago pg\r\n" +
                  "                WHERE pg.IdPagoCFDI = p.IdPagoCFDI AND " + filtroPg + noSelladoDet + ")\r\n" +
                  "      OR (NOT EXISTS (SELECT 1 FROM dbo.PagosCFDIPago pg2 WHERE pg2.IdPagoCFDI = p.IdPagoCFDI)\r\n" +
                  "          AND " + filtroT + noSellado + "))"
                : "(" + filtroT + noSellado + ")";

            // A complement qualifies when any detail row passes the date and seal filter, or when
            // it has no detail rows and its header passes; it also needs a non-empty UUID not
            // starting with "PEND-" and must not be cancelled when that column exists. Results
            // come newest first.
            using var cmd = new SqlCommand($@"
SELECT p.IdPagoCFDI,
       {(tieneSerie ? "ISNULL(p.Serie,'')" : "''")} AS Serie,
       {(tieneFolio ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')" : "''")} AS Folio,
       p.FechaPago,
       {(tieneNom ? "ISNULL(c.Nombre,'')" : "''")} AS Cliente,
       ISNULL(p.UUID,'') AS Uuid
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
{(tieneNom ? "LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente" : string.Empty)}
WHERE ISNULL(p.UUID,'') <> ''
  AND p.UUID NOT LIKE 'PEND-%'
  {(Columna(cnn, "PagosCFDI", "Cancelada") ? "AND ISNULL(p.Cancelada, 0) = 0" : string.Empty)}
  AND {filtro}
ORDER BY p.FechaPago DESC, p.IdPagoCFDI DESC", cnn) { CommandTimeout = 120 };

            // El DATETIME de SQL Server llega al 31/12/9999: DateTime.MaxValue queda fuera.
            cmd.Parameters.AddWithValue("@desde", desde);
            // Example: hasta equal to DateTime.MaxValue becomes 9999-12-31 23:59:59.997, the last
            // value a DATETIME parameter accepts.
            cmd.Parameters.AddWithValue("@hasta", hasta > TopeDatetimeSql ? TopeDatetimeSql : hasta);
            // These parameters are added only when the seal placeholders were put into the query
            // text.
            if (filtrarSellados)
            {
                cmd.Parameters.AddWithValue("@origenDet", "ComplementoPago");
                cmd.Parameters.AddWithValue("@origenHdr", "ComplementoPagoHdr");
            }

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // A NULL FechaPago stays null instead of failing the conversion.
                candidatos.Add(new Candidato
                {
                    IdPagoCFDI = Convert.ToInt32(rd["IdPagoCFDI"]),
                    Serie      = rd["Serie"]?.ToString() ?? string.Empty,
                    Folio      = rd["Folio"]?.ToString() ?? string.Empty,
                    FechaPago  = rd["FechaPago"] != DBNull.Value ? Convert.ToDateTime(rd["FechaPago"]) : null,
                    Cliente    = rd["Cliente"]?.ToString() ?? string.Empty,
                    Uuid       = rd["Uuid"]?.ToString() ?? string.Empty
                });
            }
            return candidatos;
        }

        /// <summary>
        /// Nombre de la forma de pago para mostrarlo. Sin el catálogo no estorba:
        /// entonces enseña el código, como hacía antes.
        /// </summary>
        private static string NombreForma(SqlConnection cnn, int idFormaPago)
        {
            // One query per movement; a blank name becomes "Forma N" in SQL, and a missing row or
            // any error gives the same text in C#.
            if (idFormaPago <= 0) return "(sin forma)";
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''), CONCAT('Forma ', @id)) FROM dbo.FormasPago WHERE IdFormaPago = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idFormaPago);
                return cmd.ExecuteScalar()?.ToString() ?? $"Forma {idFormaPago}";
            }
            catch { return $"Forma {idFormaPago}"; }
        }

        private static bool Tabla(SqlConnection cnn, string tabla)
        {
            // OBJECT_ID with type 'U' returns non-null only for a user table in the dbo schema.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases read as false.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}

/*
 * Runs one accounting pass over a date range, either as a preview that only reports
 * (Previsualizar) or as a write that posts entries (Ejecutar), walking each document type in a
 * fixed order behind its own start date. Before any work it rejects a reversed range and checks
 * that the accounting tables exist. In write mode it opens a connection, takes a lock and creates
 * a batch whose id is kept on the result. Each flow's range is clipped to the later of desde and
 * its start date, and the flow is skipped when that lands after hasta; a missing start date only
 * adds a notice. The razon-social data is read lazily at most once and shared, id sets filled by
 * the sales flows feed later ones, and the finally block closes the batch and releases the
 * connection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Contabilizador automático: asienta en pólizas lo que registra el sistema, por tipo de
/// documento, cada uno desde su propia fecha de inicio. Una sola corrida a la vez; los
/// errores se reportan como avisos del resultado.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// The probe yields 1 only when all five tables exist as user tables ('U'); if any one of them
    /// is missing it yields 0.
    /// </summary>
    internal static ResultadoSonda SondearEsquema() => SondaEsquema.Preguntar(
        "ContabilizacionAutomaticaService",
        """
        SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL
                     AND OBJECT_ID('dbo.PolizaPartidas','U') IS NOT NULL
                     AND OBJECT_ID('dbo.PolizaDocumentos','U') IS NOT NULL
                     AND OBJECT_ID('dbo.ContabilizacionLotes','U') IS NOT NULL
                     AND OBJECT_ID('dbo.ContabilizacionErrores','U') IS NOT NULL
                    THEN 1 ELSE 0 END
        """);
    /// <summary>
    /// Checked at the start of every run, preview or write, so an unmigrated database never returns
    /// an empty result that looks complete.
    /// </summary>
    public static bool EsquemaDisponible() => SondearEsquema().Disponible;

    /// <summary>
    /// Same pipeline with escribir false: no connection, lock or batch is opened here, and every
    /// flow receives escribir: false.
    /// </summary>
    public static Resultado Previsualizar(DateTime desde, DateTime hasta) => Correr(desde, hasta, escribir: false);
    /// <summary>
    /// Same pipeline with escribir true: it takes the lock, creates a batch and passes escribir:
    /// true to every flow.
    /// </summary>
    public static Resultado Ejecutar(DateTime desde, DateTime hasta) => Correr(desde, hasta, escribir: true);

    private static Resultado Correr(DateTime desde, DateTime hasta, bool escribir)
    {
        // Escribio is set before any check so that even an early return (reversed range, missing
        // tables, lock held) reports which mode was requested.
        var r = new Resultado { Escribio = escribir };
        // Time parts are dropped so every comparison below is by calendar day; for example, desde
        // 15/03 18:00 and hasta 15/03 09:00 both become 15/03 and pass as a one-day range.
        desde = desde.Date; hasta = hasta.Date;
        // Equal dates are accepted; only a strictly earlier hasta is rejected, before any database
        // access.
        if (hasta < desde)
        {
            r.Avisos.Add("El rango está al revés: «Hasta» es anterior a «Desde».");
            return r;
        }
        // Si la base todavía no tiene las tablas de la migración, el resultado NO puede salir
        // vacío y parecer «todo ya está contabilizado»: advertirlo y no tocar nada.
        if (!EsquemaDisponible())
        {
            // Returned before any connection, lock or batch exists, so nothing is written and the
            // finally block is never reached.
            r.Avisos.Add("Esta base todavía no tiene las tablas de la contabilización automática "
                + "(migración V641). Cierre IxriZo y vuelva a entrar para que se apliquen, o use "
                + "Verificar/Reparar tablas.");
            return r;
        }
        // corte is the general start date for sales, collections and expenses; while it is null
        // those flows only add a notice and never run.
        var corte = ContabilizacionAutomaticaConfig.FechaInicio();
        // El corte de las devoluciones de venta: mientras no se capture, no se contabilizan solas.
        var corteDevolVenta = FechasInicioContables.Leer("DEVOLUCIONES_VENTA");

        // cn is opened only in write mode and stays null in a preview; the finally block checks it
        // before releasing the lock.
        SqlConnection? cn = null;
        // Passed to CerrarLote when the batch is closed; only the catch block changes it, to
        // "Interrumpido".
        string estado = "Terminado";
        try
        {
            // Previews skip the lock and the batch, so they can run while a write is in progress.
            if (escribir)
            {
                cn = SqlConnectionFactory.OpenNew("Correr", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
                // This return is inside the try, so the finally block still runs with cn set;
                // IdLote is still null, so no batch is closed.
                if (!TomarCandado(cn))
                {
                    r.Avisos.Add("Otra caja está contabilizando en este momento. Espere a que termine "
                        + "y vuelva a intentarlo: dos corridas a la vez no duplicarían nada, pero se "
                        + "estorbarían.");
                    return r;
                }
                // The batch is created only after the lock is held; once IdLote has a value, the
                // finally block closes it whatever happens afterwards.
                r.IdLote = CrearLote(desde, hasta);
            }

            // El criterio de puntos de lealtad se fija ANTES de cualquier asiento.
            var puntosIni = FechasInicioContables.Leer("PUNTOS_LEALTAD");
            // Only in write mode, and only when the general or the loyalty-points start date is
            // set, the points method for the range is fixed before any flow posts entries.
            if (escribir && (corte.HasValue || puntosIni.HasValue))
                FijarMetodoPuntos(desde, hasta);

            // Read lazily: each enabled flow that needs it loads it if it is still null, so it is
            // read at most once per run and flows that are disabled never cause the read.
            RazonSocialDeDocumentos? razon = null;

            // Cargos contra el cliente o proveedor con IVA: corren ANTES que las ventas de esta pasada.
            var ivaIni = FechasInicioContables.Leer("OTROS_CARGOS_IVA");
            // Without its start date, both charge flows and both charge-cancellation flows are
            // skipped.
            if (!ivaIni.HasValue)
                r.Avisos.Add("Otros cargos y notas de débito con IVA: no se contabilizan solos hasta "
                    + "capturar su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto los "
                    + "asienta el libro mensual de clientes y proveedores, completos a la contrapartida "
                    + "de otros cargos, sin separar su IVA.");
            else
            {
                razon = RazonSocialDeDocumentos.Leer();
                // Clip example: desde 01/01 and ivaIni 15/01 give cargosDesde 15/01; if hasta is
                // 10/01 the dated calls are skipped.
                var cargosDesde = desde < ivaIni.Value ? ivaIni.Value : desde;
                if (hasta >= cargosDesde)
                {
                    // Client charges and then supplier charges, in that order, each using the same
                    // clipped range.
                    CargosConIva(cargosDesde, hasta, escribir, r, razon, LibroTercero.Cliente);
                    CargosConIva(cargosDesde, hasta, escribir, r, razon, LibroTercero.Proveedor);
                }
                // Cancellations take no date range and run whenever the start date exists, even if
                // the clipped range is empty.
                CargosConIvaCancelados(escribir, r, razon, LibroTercero.Cliente);
                CargosConIvaCancelados(escribir, r, razon, LibroTercero.Proveedor);
            }

            // Compras e importaciones: corren antes que el resto de los flujos de esta pasada.
            r.Renglones.AddRange(ComprasPagosContables.Contabilizar(desde, hasta, escribir, r.Avisos));

            // Read early because the razon check just below also depends on it.
            var anticiposIni = FechasInicioContables.Leer("ANTICIPOS_CLIENTES");
            // Loads razon when any flow further down that receives it without its own null check
            // (sales, sales returns, advances) is enabled.
            if (razon == null && (corte.HasValue || corteDevolVenta.HasValue || anticiposIni.HasValue))
                razon = RazonSocialDeDocumentos.Leer();

            // Devoluciones y notas de crédito de proveedores.
            var corteProv = FechasInicioContables.Leer("DEVOLUCIONES_NOTAS_PROVEEDOR");
            if (!corteProv.HasValue)
            {
                r.Avisos.Add("Devoluciones y notas de crédito de proveedores: no se contabilizan solas hasta "
                    + "capturar su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a "
                    + "mano, y lo que se le debe al proveedor en el libro no baja por lo que él acreditó.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                // The flow also gets the uncut start date corteProv.Value alongside the clipped
                // range.
                var provDesde = desde < corteProv.Value ? corteProv.Value : desde;
                if (hasta >= provDesde)
                    CreditosDeProveedores(provDesde, hasta, corteProv.Value, escribir, r, razon);
                // Cancellations of purchase credits and of notes (the two-argument overload) take
                // no range and run whenever corteProv is set.
                CreditosDeComprasCanceladas(escribir, r);
                NotasCreditoCanceladas(escribir, r);
            }

            // Créditos de devolución aplicados a una compra.
            var corteAplicados = FechasInicioContables.Leer("CREDITOS_PROVEEDOR_APLICADOS");
            if (!corteAplicados.HasValue)
            {
                r.Avisos.Add("Créditos de devolución aplicados a una compra: no se contabilizan solos hasta "
                    + "capturar su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto, la compra que "
                    + "se cubre con el crédito de una devolución deja su IVA en «pendiente de acreditar» y "
                    + "no se acredita.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var aplicadosDesde = desde < corteAplicados.Value ? corteAplicados.Value : desde;
                if (hasta >= aplicadosDesde)
                    AplicacionesDeCreditoProveedor(aplicadosDesde, hasta, corteAplicados.Value, corteProv, escribir, r, razon);
            }

            // Revaluación cambiaria, desde la fecha de inicio de compras y pagos.
            var corteCompras = ComprasPagosContables.FechaInicio();
            if (corteCompras.HasValue)
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                // Unlike the other flows, it receives the full requested range plus the purchases
                // start date rather than a clipped range, and it adds no notice when that date is
                // missing.
                RevaluacionCambiaria(desde, hasta, corteCompras.Value, escribir, r, razon);
            }

            if (!anticiposIni.HasValue)
                r.Avisos.Add("Anticipos de clientes: no se contabilizan solos hasta capturar su "
                    + "fecha de inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano, "
                    + "y la venta que aplica un anticipo causa todo su IVA.");
            else
            {
                // Same clip pattern; razon was already loaded by the earlier check because
                // anticiposIni has a value.
                var anticiposDesde = desde < anticiposIni.Value ? anticiposIni.Value : desde;
                if (hasta >= anticiposDesde)
                    AnticiposDeClientes(anticiposDesde, hasta, escribir, r, razon);
            }

            // Shared id sets passed to Ventas, DevolucionesDeVentas and the client credit-note,
            // discount and rebate flows; they stay empty when Ventas does not run.
            var idsCredito = new HashSet<int>();
            var idsPuntos = new HashSet<int>();
            // Clip example: desde 01/03 and corte 10/03 give desdeV 10/03; with no corte desdeV
            // equals desde but is only used when corte exists.
            var desdeV = corte.HasValue
                ? (desde < corte.Value ? corte.Value : desde)
                : desde;
            if (!corte.HasValue)
            {
                r.Avisos.Add(
                    "Ventas, cobros y gastos: no se contabilizan solos hasta capturar la FECHA DE INICIO "
                    + "de esta pantalla. Elija el primer día que el sistema debe llevar: lo anterior se "
                    + "da por capturado.");
            }
            else
            {
                // Warns that days before the cut date are left untouched, even though the clipped
                // range may still run.
                if (desde < corte.Value)
                    r.Avisos.Add(
                        $"Ventas, cobros y gastos: lo anterior al {corte:dd/MM/yyyy} no se toca (se capturó a mano "
                        + "o lo asentaron las pólizas del periodo).");
                if (hasta >= desdeV)
                    Ventas(desdeV, hasta, corte.Value, escribir, r, razon, idsCredito, idsPuntos);
            }

            // Devoluciones de venta: detrás de su propio corte.
            if (!corteDevolVenta.HasValue)
                r.Avisos.Add("Devoluciones de venta: no se contabilizan solas hasta capturar su fecha de "
                    + "inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano.");
            else
            {
                // DevolucionesDeVentas also receives corte, which may be null here because it has
                // its own start date.
                var devolVentaDesde = desde < corteDevolVenta.Value ? corteDevolVenta.Value : desde;
                if (hasta >= devolVentaDesde)
                    DevolucionesDeVentas(devolVentaDesde, hasta, corte, escribir, r, razon, idsCredito, idsPuntos);
            }

            // Facturas directas (venta sin ticket). Va DESPUÉS de las ventas.
            var corteFact = FechasInicioContables.Leer("FACTURAS_DIRECTAS");
            // Filled by FacturasDirectas and read later by NotasCreditoDeClientes and, for
            // idsFact, by Cobros; they stay empty when invoices are disabled.
            var idsFact = new HashSet<int>();
            var idsFactLotes = new HashSet<int>();
            if (!corteFact.HasValue)
                r.Avisos.Add("Facturas directas (sin ticket): no se contabilizan solas hasta capturar su "
                    + "fecha de inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano: su "
                    + "ingreso, su IVA, su costo y su cancelación.");
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var factDesde = desde < corteFact.Value ? corteFact.Value : desde;
                // Must precede the credit-note and collection flows, which read idsFact and
                // idsFactLotes.
                if (hasta >= factDesde) FacturasDirectas(factDesde, hasta, escribir, r, razon, idsFact, idsFactLotes);
            }

            // Notas de crédito y rebajas. Van DESPUÉS de las ventas y de las facturas directas.
            var corteNota = FechasInicioContables.Leer("NOTAS_CREDITO_CLIENTES");
            if (!corteNota.HasValue)
            {
                r.Avisos.Add("Notas de crédito a clientes: no se contabilizan solas hasta capturar su "
                    + "fecha de inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var notasDesde = desde < corteNota.Value ? corteNota.Value : desde;
                // Receives the sales and invoice cut dates and all four id sets, so it depends on
                // Ventas and FacturasDirectas having already run.
                if (hasta >= notasDesde)
                    NotasCreditoDeClientes(notasDesde, hasta, corte, escribir, r, razon, idsCredito, idsPuntos, corteFact, idsFact, idsFactLotes);
                // This is the three-argument overload with razon, distinct from the supplier call
                // above; like the other cancellation flows it takes no range.
                NotasCreditoCanceladas(escribir, r, razon);
                if (hasta >= notasDesde)
                    DescuentosPactados(notasDesde, hasta, corte, escribir, r, razon, idsCredito);
                // Each cancellation call runs even when the clipped range for its dated flow is
                // empty.
                DescuentosPactadosCancelados(escribir, r, razon);
                if (hasta >= notasDesde)
                    RebajasCliente(notasDesde, hasta, corte, escribir, r, razon, idsCredito);
                RebajasClienteCanceladas(escribir, r, razon);
            }

            // Recargas de monedero. Van DESPUÉS de las ventas.
            var corteRecarga = FechasInicioContables.Leer("RECARGAS_MONEDERO");
            if (!corteRecarga.HasValue)
            {
                r.Avisos.Add("Recargas de monedero: no se contabilizan solas hasta capturar su fecha de "
                    + "inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var recDesde = desde < corteRecarga.Value ? corteRecarga.Value : desde;
                if (hasta >= recDesde)
                    RecargasMonedero(recDesde, hasta, escribir, r, razon);
            }

            // Puntos de lealtad. Va DESPUÉS de las ventas y de las notas.
            if (razon == null)
                razon = puntosIni.HasValue ? RazonSocialDeDocumentos.Leer() : null;
            // Called every run even when puntosIni is null; razon may then be null, and the method
            // receives the unclipped range.
            PuntosLealtad(puntosIni, desde, hasta, escribir, r, razon);

            // Cortes de caja: el fondo, el retiro a la bóveda y la diferencia del arqueo.
            var corteCaja = FechasInicioContables.Leer("CORTES_CAJA");
            // Read here because CortesDeCaja also receives it, ahead of the transfers flow that
            // uses it below.
            var corteTraspaso = FechasInicioContables.Leer("TRASPASOS_CAJA");
            if (!corteCaja.HasValue)
            {
                r.Avisos.Add("Cortes de caja: no se contabilizan solos hasta capturar su fecha de inicio "
                    + "(botón «Fechas por tipo…»). Mientras tanto, el fondo, los retiros a la bóveda y "
                    + "las diferencias del arqueo se capturan a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var cortesDesde = desde < corteCaja.Value ? corteCaja.Value : desde;
                if (hasta >= cortesDesde)
                    CortesDeCaja(cortesDesde, hasta, escribir, r, razon, corteTraspaso, FechasInicioContables.Leer("DEVOLUCIONES_NOTAS_PROVEEDOR"));
            }

            // Traspasos entre cajas.
            if (!corteTraspaso.HasValue)
            {
                r.Avisos.Add("Traspasos entre cajas: no se contabilizan solos hasta capturar su fecha de "
                    + "inicio (botón «Fechas por tipo…»). Mientras tanto, el efectivo que pasa de la "
                    + "caja de una tienda a la de otra con otra cuenta de Caja se captura a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var traspasosDesde = desde < corteTraspaso.Value ? corteTraspaso.Value : desde;
                if (hasta >= traspasosDesde)
                    TraspasosEntreCajas(traspasosDesde, hasta, escribir, r, razon);
            }

            // Las devoluciones de saldo a favor. Van DESPUÉS de las ventas.
            var corteSaldo = FechasInicioContables.Leer("DEVOLUCIONES_SALDO_FAVOR");
            if (!corteSaldo.HasValue)
            {
                r.Avisos.Add("Devoluciones de saldo a favor: no se contabilizan solas hasta capturar su "
                    + "fecha de inicio (botón «Fechas por tipo…»). Mientras tanto se capturan a mano "
                    + "(Clientes contra la caja o el banco por donde salió).");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var saldoDesde = desde < corteSaldo.Value ? corteSaldo.Value : desde;
                if (hasta >= saldoDesde)
                    DevolucionesSaldoFavor(saldoDesde, hasta, escribir, r, razon);
            }

            // Mermas y diferencias de inventario.
            var corteMerma = FechasInicioContables.Leer("MERMAS_DIFERENCIAS_INVENTARIO");
            if (!corteMerma.HasValue)
            {
                r.Avisos.Add("Mermas y diferencias de inventario: no se contabilizan solas hasta capturar "
                    + "su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto el inventario del "
                    + "libro no baja por lo que se pierde ni se corrige con el conteo físico: se "
                    + "capturan a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var mermasDesde = desde < corteMerma.Value ? corteMerma.Value : desde;
                if (hasta >= mermasDesde)
                    MermasYDiferencias(mermasDesde, hasta, escribir, r, razon, apertura: false);
            }

            // Traspasos entre tiendas.
            var corteTraspasoTiendas = FechasInicioContables.Leer("TRASPASOS_INVENTARIO");
            if (!corteTraspasoTiendas.HasValue)
            {
                r.Avisos.Add("Traspasos entre tiendas: no se contabilizan solos hasta capturar su fecha de inicio "
                    + "(botón «Fechas por tipo…»). Mientras tanto, si las tiendas llevan su Inventarios en cuentas "
                    + "distintas o en dos razones sociales, el traspaso y lo perdido en el camino se capturan a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var traspasosTiendasDesde = desde < corteTraspasoTiendas.Value ? corteTraspasoTiendas.Value : desde;
                if (hasta >= traspasosTiendasDesde)
                    TraspasosEntreTiendas(traspasosTiendasDesde, hasta, escribir, r, razon);
            }

            // Existencia inicial y «Carga masiva de inventario»: por su propio corte.
            var corteAp = FechasInicioContables.Leer("APERTURA_INVENTARIO");
            if (!corteAp.HasValue)
            {
                r.Avisos.Add("Existencia inicial y carga masiva de inventario: no se contabilizan solas "
                    + "hasta capturar su fecha de inicio (botón «Fechas por tipo…»). Mientras tanto, la "
                    + "mercancía que entra con el saldo inicial de un artículo o con la carga masiva de "
                    + "existencias no llega al libro: se captura a mano contra Saldos iniciales.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var aperturaDesde = desde < corteAp.Value ? corteAp.Value : desde;
                if (hasta >= aperturaDesde)
                    MermasYDiferencias(aperturaDesde, hasta, escribir, r, razon, apertura: true);
            }

            // Propinas.
            var corteProp = FechasInicioContables.Leer("PROPINAS");
            if (!corteProp.HasValue)
            {
                r.Avisos.Add("Propinas: no se contabilizan solas hasta capturar su fecha de inicio "
                    + "(botón «Fechas por tipo…»). Mientras tanto la propina queda fuera de la póliza "
                    + "de ventas y su reparto se captura a mano.");
            }
            else
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                var propDesde = desde < corteProp.Value ? corteProp.Value : desde;
                if (hasta >= propDesde)
                    RepartosDePropinas(propDesde, hasta, corteProp.Value, escribir, r, razon);
            }

            // Cancelaciones de factura. Van DESPUÉS de las facturas (el original debe existir)
            // y ANTES de los cobros.
            if (corteFact.HasValue)
            {
                if (razon == null) razon = RazonSocialDeDocumentos.Leer();
                // Invoice cancellations take no range; they run whenever corteFact is set and
                // before the collections below.
                FacturasDirectasCanceladas(escribir, r, razon);
            }

            // Collections, expenses and treasury share desdeV with Ventas, so they run only when
            // the general cut date exists.
            if (corte.HasValue)
            {
                if (hasta >= desdeV)
                {
                    // Receives corteFact and idsFact, so it depends on FacturasDirectas having
                    // already run in this pass.
                    Cobros(desdeV, hasta, escribir, r, razon, corteFact, idsFact);
                    // Gastos and Tesoreria do not receive razon.
                    Gastos(desdeV, hasta, escribir, r);
                    Tesoreria(desdeV, hasta, escribir, r);
                }
                // Fuera del rango de fechas.
                CancelacionesDeVentas(escribir, r, razon);
                // Sale and collection cancellations take no range and run whenever corte exists,
                // even if desdeV falls after hasta.
                CobrosCancelados(escribir, r);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the rest of the pass; flows already run keep whatever they
            // posted.
            estado = "Interrumpido";
            AppLogger.Error("[ContabilizacionAutomatica] " + ex.Message, ex);
            // In write mode the message adds that rerunning is harmless; in a preview only the
            // error text is shown.
            r.Avisos.Add("Se detuvo por un error: " + ex.Message + (escribir
                ? " Lo que alcanzó a contabilizarse quedó contabilizado; volver a correrlo es seguro." : ""));
        }
        finally
        {
            if (escribir)
            {
                // Closes the batch with the result and the final status, only when the batch was
                // created.
                if (r.IdLote is int idLote) CerrarLote(idLote, r, estado);
                if (cn != null)
                {
                    // Runs whenever a connection was opened, including after the lock was refused.
                    SoltarCandado(cn);
                    cn.Dispose();
                }
            }
        }

        // La lista puede crecer en CUALQUIER flujo que escribió, no solo en Ventas.
        if (r.RolesFaltantes.Count > 0)
            r.Avisos.Insert(0, "Falta capturar la cuenta de: " + string.Join(", ", r.RolesFaltantes) +
                               ". Se asigna en Contabilidad → Catálogo de cuentas, en la columna "
                               + "«Rol».");
        // Early returns inside the try skip the missing-roles notice; only this path inserts it at
        // position 0, ahead of every other notice.
        return r;
    }
}

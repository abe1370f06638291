/*
 * Exercises the accounting calculators and planners with xUnit facts and theories. Each test
 * builds small in-memory inputs (account trees, capture rows, cost lines, balances, payments, bank
 * items), calls one static method, and asserts totals, chosen accounts, rounding and the refusal
 * cases where nothing is emitted. Two private helpers build shared fixtures. Hoja makes a leaf
 * account for ArbolCuentas, and BalanzaDe turns compact tuples into a Balanza that the
 * financial-statement tests then read. The tests share no mutable state, so they can run in any
 * order, and the hand-traced figures beside the assertions record the rounding each method is
 * expected to follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Contabilidad;
using Xunit;

namespace IxriZo.Tests.Core;

public class ContabilidadTests
{
    /// <summary>
    /// Builds a leaf account whose code doubles as its name, with level 2, no parent, true and 0 in
    /// the trailing positions. The unbalanced-entry test builds account 401 with false and 2 in
    /// those positions, and Validar reports that one as an impediment.
    /// </summary>
    private static CuentaEnArbol Hoja(string codigo, NaturalezaCuenta n, string? agrupador = null) =>
        new(codigo, codigo, n, agrupador, 2, null, true, 0);

    /// <summary>
    /// Each tuple feeds both one catalogue entry (code reused as name, opening balance, grouping
    /// code) and one movement with its debit and credit, so every account gets exactly one
    /// movement. An empty grouping code here produces an account that the statements report as a
    /// problem.
    /// </summary>
    private static Balanza BalanzaDe(params (string Cuenta, NaturalezaCuenta N, string Agrupador, decimal SaldoInicial, decimal Debe, decimal Haber)[] c) =>
        BalanzaCalculo.Construir(
            c.Select(x => new CuentaBalanza(x.Cuenta, x.Cuenta, x.N, x.SaldoInicial, x.Agrupador)),
            c.Select(x => new MovimientoBalanza(x.Cuenta, x.Debe, x.Haber)));

    // Job #1: Automatic posting engine (what to post, read SQL, start dates)
    [Fact]
    public void ContabilizacionAutomatica_ClasificaContraInicioYRangosCubiertos()
    {
        // The start date equals the covered range's first day, so the three cases check the start
        // cut-off and the range's last day separately. The range carries 7 and "P-7" as its
        // identifying values.
        var inicio = new DateTime(2024, 3, 1);
        var rango = new RangoCubierto(new DateTime(2024, 3, 1), new DateTime(2024, 3, 15), 7, "P-7");

        // 20/03 está después del inicio y fuera del rango cubierto: se contabiliza.
        Assert.Equal(EstadoContable.Pendiente,
            ContabilizacionAutomatica.Clasificar(new DateTime(2024, 3, 20, 23, 59, 0), false, false, inicio, new[] { rango }));
        // 15/03 a las 18:00 cae en el último día del rango: ya lo cubrió la póliza de periodo.
        Assert.Equal(EstadoContable.CubiertoPorPeriodo,
            ContabilizacionAutomatica.Clasificar(new DateTime(2024, 3, 15, 18, 0, 0), false, false, inicio, new[] { rango }));
        // 29/02 es anterior al inicio: manda aunque ya tenga póliza.
        Assert.Equal(EstadoContable.AnteriorAlInicio,
            ContabilizacionAutomatica.Clasificar(new DateTime(2024, 2, 29), false, true, inicio));
    }

    /// <summary>
    /// Each row reads (canceled, posted, counter-entry exists) -&gt; action. A canceled, posted
    /// document without a counter-entry needs one. An unposted document that still has a
    /// counter-entry leaves an orphan to void. When all three are true there is nothing left to do.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, AccionCancelacion.EmitirContraAsiento)]
    [InlineData(false, false, true, AccionCancelacion.AnularContraAsientoHuerfano)]
    [InlineData(true, true, true, AccionCancelacion.Ninguna)]
    public void ContabilizacionAutomatica_DecideCancelacion(bool cancelada, bool contabilizada, bool contra, AccionCancelacion esperada) =>
        Assert.Equal(esperada, ContabilizacionAutomatica.DecidirCancelacion(cancelada, contabilizada, contra));

    [Fact]
    public void ContabilizacionAutomatica_SerializaConCuatroDecimalesYRechazaNegativos()
    {
        // Each item becomes a tab-separated line of account, concept, debit and credit, with a
        // period as decimal separator. Lines are joined by a bare newline and have no trailing
        // one, as the expected string shows.
        var texto = ContabilizacionAutomatica.Serializar(new[]
        {
            new PartidaIngreso("101", "Caja", 1.23456m, 0m),
            new PartidaIngreso("401", "Ventas", 0m, 5m),
        });

        // 1.23456 -> "1.2346" (máximo 4 decimales); 5 -> "5.00" (mínimo 2).
        Assert.Equal("101\tCaja\t1.2346\t0.00\n401\tVentas\t0.00\t5.00", texto);
        // Reading the text back yields 1.2346 and not the original 1.23456, so a serialize and
        // deserialize round trip keeps only four decimals.
        var leidas = ContabilizacionAutomatica.Deserializar(texto);
        Assert.Equal(1.2346m, leidas[0].Cargo);
        Assert.Equal(5m, leidas[1].Abono);
        // Un solo renglón negativo invalida todo el asiento.
        Assert.Empty(ContabilizacionAutomatica.Deserializar("101\tCaja\t-1.00\t0.00"));
    }

    // Job #2: Journal book: manual entries, drafts, voiding, posting date
    [Fact]
    public void PolizaManualCalculo_PolizaCuadradaSePuedeGuardar()
    {
        // All three accounts used by the capture rows exist as leaves, so account checks raise no
        // impediment and only balance, period and concept remain to be validated.
        var arbol = new ArbolCuentas(new[]
        {
            Hoja("101-01", NaturalezaCuenta.Deudora), Hoja("401-01", NaturalezaCuenta.Acreedora),
            Hoja("208-01", NaturalezaCuenta.Acreedora),
        });
        var renglones = new[]
        {
            new RenglonCaptura("101-01", null, 116m, 0m),
            new RenglonCaptura("401-01", null, 0m, 100m),
            new RenglonCaptura("208-01", null, 0m, 16m),
        };

        // The date falls in a period marked Abierto for the same year and month, and the concept
        // is non-empty, so no impediment is raised.
        var v = PolizaManualCalculo.Validar(renglones, new DateTime(2024, 5, 10), arbol,
            new[] { new PeriodoContable(2024, 5, EstadoPeriodo.Abierto) }, "Venta de mostrador");

        Assert.True(v.SePuedeGuardar);
        Assert.Equal(116m, v.TotalCargos); // 116
        Assert.Equal(116m, v.TotalAbonos); // 100 + 16 = 116
        Assert.True(v.Cuadra);
    }

    [Fact]
    public void PolizaManualCalculo_ImpideDescuadreCuentaDeMayorYPeriodoCerrado()
    {
        // Account 401 is built with level 1, false and 2 in the trailing positions, unlike the
        // Hoja leaves, and a capture row posting to it is rejected.
        var arbol = new ArbolCuentas(new[]
        {
            Hoja("101-01", NaturalezaCuenta.Deudora),
            new CuentaEnArbol("401", "Ventas", NaturalezaCuenta.Acreedora, null, 1, null, false, 2),
        });
        // The credit is deliberately 0.01 short of the 116 debit, so the entry is both unbalanced
        // and posted to a non-leaf account.
        var renglones = new[]
        {
            new RenglonCaptura("101-01", null, 116m, 0m),
            new RenglonCaptura("401", null, 0m, 115.99m),
        };

        // The only period supplied for the entry's month is Cerrado, which adds a third,
        // independent impediment to the two caused by the rows.
        var v = PolizaManualCalculo.Validar(renglones, new DateTime(2024, 4, 30), arbol,
            new[] { new PeriodoContable(2024, 4, EstadoPeriodo.Cerrado) }, "x");

        Assert.False(v.SePuedeGuardar);
        Assert.Equal(0.01m, v.Descuadre); // 116.00 - 115.99
        // Renglon is zero-based here: the ledger-level account sits in the second capture row and
        // is reported as 1.
        Assert.Contains(v.Impedimentos, h => h.Renglon == 1);      // 401 es cuenta de mayor
        Assert.Equal(3, v.Impedimentos.Count);                     // periodo cerrado + mayor + descuadre
    }

    [Fact]
    public void PolizaAnulacionPlan_ContraAsientoNoSeFechaAntesDeLaPoliza()
    {
        // The entry to void is dated in the month that the period list marks closed. Its two items
        // balance at 116 each side.
        var poliza = new PolizaParaAnular(7, "Ventas", "Venta", "V-7", new DateTime(2024, 3, 10), "Venta",
            "Registrada", false, new[] { new PartidaIngreso("101", "Caja", 116m, 0m), new PartidaIngreso("401", "Ventas", 0m, 116m) });
        var periodos = new[] { new PeriodoContable(2024, 1, EstadoPeriodo.Abierto), new PeriodoContable(2024, 3, EstadoPeriodo.Cerrado) };

        // Marzo cerrado y solo enero abierto: el 31/01 quedaría antes de la póliza que anula.
        var p = PolizaAnulacionPlan.Calcular(poliza, periodos, "Venta duplicada", new DateTime(2024, 5, 15));

        // The May request date has no row in the period list, and the expected result is still no
        // emission.
        Assert.False(p.Emite);
    }

    // Job #3: Sales-side journal entries (income, cost of sales, returns, credit notes, discounts)
    [Fact]
    public void PolizaCostoPlan_CostoPorAlmacenYLineaSinCostoFuera()
    {
        // Cost of sales goes to 501 and generic inventory to 115. Only warehouse 1 has its own
        // inventory account in the map; warehouse 2 is absent and falls back to 115.
        var cuentas = new CuentasCosto("501", "115", new Dictionary<int, string> { [1] = "115-01" });
        var lineas = new[]
        {
            new LineaCosto(1, "V1", 1, 60m, true, 100m),
            new LineaCosto(2, "V2", 2, 40m, true, 80m),
            new LineaCosto(3, "V3", 1, 0m, false, 50m),
        };

        var p = PolizaCostoPlan.Construir(lineas, cuentas);

        Assert.Equal(new PartidaIngreso("501", "Costo de lo vendido en el periodo", 100m, 0m), p.Partidas[0]); // 60 + 40
        Assert.Equal(60m, p.Partidas.Single(x => x.Cuenta == "115-01").Abono); // almacén 1 con cuenta propia
        Assert.Equal(40m, p.Partidas.Single(x => x.Cuenta == "115").Abono);    // almacén 2 cae a Inventarios
        Assert.True(p.Cuadra);
        Assert.Equal(1, p.LineasSinCosto);
        Assert.Equal(0.7826m, p.Cobertura); // 1 - 50/230 = 0.78260.. -> 0.7826
    }

    [Fact]
    public void PolizaCostoPlan_RedondeoPorAlmacenCuadraConElCargo()
    {
        // Each warehouse's 10.005 rounds on its own to 10.01, which is away from zero, because
        // banker's rounding would give 10.00. The debit is the sum of those rounded credits,
        // 20.02, not the 20.01 obtained by rounding the raw 20.010 total, so the entry stays
        // balanced.
        var p = PolizaCostoPlan.Construir(new[]
        {
            new LineaCosto(1, "V1", 1, 10.005m, true, 20m),
            new LineaCosto(2, "V2", 2, 10.005m, true, 20m),
        }, new CuentasCosto("501", "115"));

        Assert.True(p.Emite);
        Assert.Equal(20.02m, p.Partidas[0].Cargo); // 10.01 + 10.01, igual que los abonos
    }

    [Fact]
    public void PolizaCostoPlan_SinCuentaDeInventariosNoEmite()
    {
        // The inventory account is a single space, which counts as missing. No entry is emitted,
        // and Motivo names Inventarios so the caller can tell which account to configure.
        var p = PolizaCostoPlan.Construir(new[] { new LineaCosto(1, "V1", null, 10m, true, 20m) },
            new CuentasCosto("501", " "));

        Assert.False(p.Emite);
        Assert.Contains("Inventarios", p.Motivo);
    }

    // Job #4: Customer-money journal entries (collections, VAT charges, advances, wallet, loyalty points)
    [Fact]
    public void PolizaCobroClientePlan_IvaQueSeCobraEnProporcionYElUltimoLiquida()
    {
        // One 16% VAT line with 16 still unpaid and nothing moved yet.
        var iva = new[] { new IvaNoCobradoVenta(0.16m, "209-01", 16m, 0m) };

        // The arguments are the sale total 1000, the 0 already collected and the 600 collected
        // now, which gives the proportion traced on the assertion.
        var primero = PolizaCobroClientePlan.IvaQueSeCobra(iva, 1000m, 0m, 600m);
        Assert.Equal(9.60m, primero.Single().Importe); // 16 * 600 / 1000 = 9.60

        var yaMovido = new[] { new IvaNoCobradoVenta(0.16m, "209-01", 16m, 9.60m) };
        // The final 400 brings collections to the full 1000. Here the proportional 16 * 400 / 1000
        // and the remaining 16 - 9.60 both give 6.40, so this case does not tell the two rules
        // apart.
        var ultimo = PolizaCobroClientePlan.IvaQueSeCobra(yaMovido, 1000m, 600m, 400m);
        Assert.Equal(6.40m, ultimo.Single().Importe); // liquida: 16 - 9.60 = 6.40
    }

    [Fact]
    public void CobroACuentaPlan_RepartePrimeroALaVentaMasAntigua()
    {
        var iva = new[] { new IvaNoCobradoVenta(0.16m, "209-01", 160m, 0m) };
        // The sales are listed newest first, so the expected order 1, 2 shows Repartir ordering by
        // date rather than keeping the input order. Both sales share the same 160 VAT line.
        var ventas = new[]
        {
            new VentaPendienteIva(2, new DateTime(2024, 2, 1), 1160m, 0m, iva),
            new VentaPendienteIva(1, new DateTime(2024, 1, 1), 580m, 0m, iva),
        };

        // The 870 covers the older 580 sale in full and leaves 290 for the newer 1160 one.
        var a = CobroACuentaPlan.Repartir(870m, ventas);

        Assert.Equal(new[] { 1, 2 }, a.Select(x => x.IdVenta));
        Assert.Equal(580m, a[0].Importe);             // la de enero completa
        Assert.Equal(290m, a[1].Importe);             // 870 - 580 = 290
        Assert.Equal(160m, a[0].Iva.Single().Item3);  // liquida la de enero: todo su IVA
        Assert.Equal(40m, a[1].Iva.Single().Item3);   // 160 * 290 / 1160 = 40.00
    }

    // Job #5: Supplier-side journal entries (purchases, supplier payments, supplier credits, expenses)
    [Fact]
    public void PolizaPagoProveedorPlan_ReclasificaIvaProporcionalAlPago()
    {
        // A purchase of 1160 carrying 160 VAT, with 580 paid before and 580 applied now, so the
        // cumulative payment reaches the whole 1160.
        var a = new AplicacionACompra(1, "C-1", 1160m, 160m, "119-02", 580m, 580m);

        // Acumulado 160 * 1160/1160 = 160 menos lo ya movido 160 * 580/1160 = 80 -> 80.
        Assert.Equal(80m, PolizaPagoProveedorPlan.IvaQueReclasifica(a));
    }

    [Fact]
    public void PolizaPagoProveedorPlan_SobrepagoNoMueveMasQueElIvaPendiente()
    {
        // Nothing was paid before and 2000 is applied against a 1160 purchase. The ratio 2000 /
        // 1160 ≈ 1.72 would move more than the 160 VAT, so the expected result is exactly 160.
        var a = new AplicacionACompra(1, "C-1", 1160m, 160m, "119-02", 0m, 2000m);

        Assert.Equal(160m, PolizaPagoProveedorPlan.IvaQueReclasifica(a)); // proporción topada en 1
        Assert.Equal(8.00m, IvaPendienteCompra.Acreditado(16m, 116m, 58m)); // 16 * 58/116 = 8.00
        Assert.Equal(0m, IvaPendienteCompra.Acreditado(16m, 116m, -10m));   // pago negativo: nada
    }

    [Fact]
    public void PolizaCreditoProveedorPlan_RebajaVaADescuentosSobreCompras()
    {
        // A Rebaja credit against purchase C-1 with a breakdown of 100 base and 16 VAT, whose VAT
        // effect carries 16 in its last position.
        var c = new CreditoProveedorContable(ClaseCreditoProveedor.Rebaja, 5, "DSP-5", new DateTime(2024, 3, 10), "Prov",
            new[] { new ParteCreditoCompra(1, "C-1", new IxriZo.Core.Compras.DesgloseCredito(100m, 16m, 0m), new EfectoIvaCompra(0, 0m, 0m, 16m), null) });

        // The accounts are positional. The test expects the 100 base credited to the third one,
        // 503-01, and no item at all on the second, 115.
        var p = PolizaCreditoProveedorPlan.Construir(c, new CuentasCreditoProveedor("201", "115", "503-01", "118", "119", ""));

        Assert.Equal(100m, p.Partidas.Single(x => x.Cuenta == "503-01").Abono); // la rebaja no toca el inventario
        Assert.DoesNotContain(p.Partidas, x => x.Cuenta == "115");
    }

    // Job #6: Cash, treasury and tips journal entries
    [Fact]
    public void PolizaTesoreriaPlan_DepositoDeCajaAlBanco()
    {
        // Only the bank and cash accounts are set and the second and fourth slots are null. The
        // first item debits the bank and the second credits cash, each by the rounded amount.
        var p = PolizaTesoreriaPlan.Deposito(1500.005m, new CuentasTesoreria("102-01", null, "101-01", null));

        // 1500.005 redondea lejos de cero a 1500.01; sin bóveda el efectivo sale de caja.
        Assert.Equal(new PartidaIngreso("102-01", PolizaTesoreriaPlan.ConceptoDepositoBanco, 1500.01m, 0m), p.Partidas[0]);
        Assert.Equal(new PartidaIngreso("101-01", PolizaTesoreriaPlan.ConceptoSalidaBoveda, 0m, 1500.01m), p.Partidas[1]);
    }

    [Fact]
    public void PolizaTesoreriaPlan_SinBancoOSinImporteNoEmite()
    {
        // With the bank slot null, nothing is emitted even though the amount is positive and a
        // cash-side account is set.
        Assert.False(PolizaTesoreriaPlan.Deposito(100m, new CuentasTesoreria(null, "101-02", null, null)).Emite);
        Assert.False(PolizaTesoreriaPlan.Deposito(0.004m, new CuentasTesoreria("102", "101-02", null, null)).Emite); // 0.004 -> 0.00
    }

    // Job #7: Inventory journal entries (stock adjustments, warehouse transfers)
    [Fact]
    public void PolizaTraspasoAlmacenPlan_EntreRazonesSocialesAsientaLosDosLibros()
    {
        // Transfers quantity 3 at unit cost 12.505 with no last cost. Planear receives 1 and 2 as
        // its next arguments, and that difference is what makes the test expect two books.
        var t = new TraspasoAlmacenContable(5, "T-5", new DateTime(2024, 6, 1), 1, 10, 2, 20, 3m, 12.505m, null);
        // The last two codes match the related-party debtor and creditor codes used in the
        // cross-company tests.
        var c = new CuentasTraspasoAlmacen("115-10", "115-20", "601-90", "107-03", "205-04");

        var p = PolizaTraspasoAlmacenPlan.Planear(t, 1, 2, c);

        Assert.True(p.DosLibros);
        Assert.Equal(37.52m, p.Importe); // 3 * 12.505 = 37.515 -> 37.52
        // Each book lists one intercompany account and one local inventory account. The origin
        // book puts 107-03 before its inventory, and the destination book puts its inventory
        // before 205-04.
        Assert.Equal(new[] { "107-03", "115-10" }, p.LibroOrigen.Select(x => x.Cuenta));
        Assert.Equal(new[] { "115-20", "205-04" }, p.LibroDestino.Select(x => x.Cuenta));
    }

    [Fact]
    public void PolizaTraspasoAlmacenPlan_CostoUltimoPerdidaYSinCostoCongelado()
    {
        var c = new CuentasTraspasoAlmacen("115-10", "115-20", "601-90", null, null);
        // A loss with average cost 0 and last cost 10. Passing 1 and 1 to Planear keeps it in one
        // book, and the loss account 601-90 is debited 2 * 10 = 20.
        var perdida = new TraspasoAlmacenContable(6, "T-6", new DateTime(2024, 6, 1), 1, 10, 2, 20, 2m, 0m, 10m, EsPerdida: true);
        // Both costs are null and SinCostoCongelado is set, so the transfer has no value to post
        // and Planear emits nothing.
        var sinCosto = new TraspasoAlmacenContable(7, "T-7", new DateTime(2024, 6, 1), 1, 10, 2, 20, 2m, null, null, SinCostoCongelado: true);

        var p = PolizaTraspasoAlmacenPlan.Planear(perdida, 1, 1, c);
        Assert.Equal(new PartidaIngreso("601-90", p.LibroOrigen[0].Concepto, 20m, 0m), p.LibroOrigen[0]); // 2 * 10 (último, el promedio es 0)
        Assert.False(PolizaTraspasoAlmacenPlan.Planear(sinCosto, 1, 1, c).Emite);
    }

    // Job #8: Customer/supplier auxiliary-ledger journal entries
    [Fact]
    public void PolizaTercerosPlan_ContracuentaDelPagoSegunSuForma()
    {
        var c = new CuentasTerceros("105-01", "201-01", Caja: "101-01", Bancos: "102-01");

        // The out message is discarded because a valid account is returned. The payment's
        // destination alone picks between Bancos and Caja.
        Assert.Equal("102-01", PolizaTercerosPlan.Contracuenta(LibroTercero.Proveedores, "Pago", c, DestinoPagoProveedor.Bancos, out _));
        Assert.Equal("101-01", PolizaTercerosPlan.Contracuenta(LibroTercero.Proveedores, "Pago", c, DestinoPagoProveedor.Caja, out _));
    }

    [Fact]
    public void PolizaTercerosPlan_SinCuentaDeBancosOConImpuestosNoSeAsienta()
    {
        // Caja is configured and Bancos is not, so any bank-bound payment has no counter-account.
        var sinBancos = new CuentasTerceros("105-01", "201-01", Caja: "101-01");

        // Un pago por transferencia no se manda a Caja aunque exista.
        Assert.Null(PolizaTercerosPlan.Contracuenta(LibroTercero.Proveedores, "Pago", sinBancos, DestinoPagoProveedor.Bancos, out var m1));
        Assert.Contains("BANCOS", m1);
        // Una venta trae IVA que este libro no conoce.
        Assert.Null(PolizaTercerosPlan.Contracuenta(LibroTercero.Clientes, "Venta", sinBancos, out var m2));
        Assert.Contains("IVA", m2);
        // Both calls start on the first of the month. Only the leap-year 29th counts as the last
        // day; the 28th leaves one day uncovered.
        Assert.True(PolizaTercerosPlan.EsMesCompleto(new DateTime(2024, 2, 1), new DateTime(2024, 2, 29)));
        Assert.False(PolizaTercerosPlan.EsMesCompleto(new DateTime(2024, 2, 1), new DateTime(2024, 2, 28)));
    }

    // Job #9: Period-end adjustments: depreciation, asset disposal, FX revaluation
    [Fact]
    public void DepreciacionCalculo_CuotaMensualContable()
    {
        // The type carries a 30 rate and 36 months. The expected charge is 10000 / 36 = 277.78,
        // not the 10000 * 0.30 / 12 = 250 the rate would give, so the month count drives the
        // monthly charge.
        var tipo = new TipoBien(1, "Equipo de cómputo", 30m, 36, "156", "171", "613", true);
        // Acquired mid-January, so January is not counted. Evaluating March leaves February and
        // March as the two elapsed months.
        var a = new ActivoFijo(1, "Laptop", 1, 10000m, new DateTime(2024, 1, 15));

        var d = DepreciacionCalculo.Contable(a, tipo, 2024, 3);

        Assert.Equal(277.78m, d.Importe);          // 10000 / 36 = 277.777.. -> 277.78
        Assert.Equal(2, d.MesesTranscurridos);     // febrero y marzo completos
        Assert.Equal(277.78m, d.AcumuladaAlCierre);
    }

    [Fact]
    public void DepreciacionCalculo_UltimoMesTopaAlMoiYTerrenoNoDeprecia()
    {
        var tipo = new TipoBien(1, "Equipo", 30m, 36, "156", "171", "613", true);
        // Previous accumulated depreciation of 9999 leaves only 1 of the 10000 original value to
        // depreciate.
        var casiDepreciado = new ActivoFijo(1, "Laptop", 1, 10000m, new DateTime(2022, 1, 15), DepreciacionAcumuladaPrevia: 9999m);
        var terreno = new TipoBien(2, "Terreno", 0m, 0, "151", "", "", false);

        var ultimo = DepreciacionCalculo.Contable(casiDepreciado, tipo, 2024, 12);
        Assert.Equal(1m, ultimo.Importe);                  // 10000 - 9999 = 1.00 < cuota 277.78
        Assert.Equal(10000m, ultimo.AcumuladaAlCierre);    // nunca pasa del MOI
        // The terreno type has 0 rate, 0 months and a false final flag. The accumulated amount is
        // reset to 0, so the result rests on the type and not on the asset being fully
        // depreciated.
        Assert.False(DepreciacionCalculo.Contable(casiDepreciado with { DepreciacionAcumuladaPrevia = 0m }, terreno, 2024, 12).Deprecia);
    }

    // Job #10: Multi-company (razón social) book separation
    [Fact]
    public void CruceRazonSocial_PartePorCuentasDePartesRelacionadas()
    {
        // A collection: cash debited 116 against the customer account credited 116.
        var partidas = new[]
        {
            new PartidaIngreso("101-01", "Cobro", 116m, 0m),
            new PartidaIngreso("105-01", "Cobro", 0m, 116m),
        };

        // The predicate marks cash as the item that belongs to the money company. Partir replaces
        // it in the document's book and carries it into the money's book, each side balanced
        // through a related-party account.
        var p = CruceRazonSocial.Partir(partidas, x => x.Cuenta == "101-01",
            new CuentasPartesRelacionadas("107-03", "205-04"), "EMPRESA A", "EMPRESA B");

        Assert.True(p.Emite);
        // Libro del documento: deudores partes relacionadas en lugar de la caja.
        Assert.Equal(new[] { ("107-03", 116m, 0m), ("105-01", 0m, 116m) }, p.LibroDocumento.Select(x => (x.Cuenta, x.Cargo, x.Abono)));
        // Libro del dinero: la caja contra acreedores partes relacionadas.
        Assert.Equal(new[] { ("101-01", 116m, 0m), ("205-04", 0m, 116m) }, p.LibroDinero.Select(x => (x.Cuenta, x.Cargo, x.Abono)));
    }

    [Fact]
    public void CruceRazonSocial_SinCuentaDeAcreedoresNoAsientaNinguno()
    {
        var partidas = new[] { new PartidaIngreso("101-01", "Cobro", 116m, 0m), new PartidaIngreso("105-01", "Cobro", 0m, 116m) };

        // The creditor code is empty, so neither book is posted; a half-posted cross-company entry
        // would leave one company unbalanced. Motivo names the missing role through RolAcreedores.
        var p = CruceRazonSocial.Partir(partidas, x => x.Cuenta == "101-01", new CuentasPartesRelacionadas("107-03", ""), "A", "B");

        Assert.False(p.Emite);
        Assert.Contains(CruceRazonSocial.RolAcreedores, p.Motivo);
    }

    // Job #11: Trial balance, consolidation and year-end close
    [Fact]
    public void BalanzaCalculo_SaldosPorNaturalezaYMovimientoSinCuentaDescartado()
    {
        var catalogo = new[]
        {
            new CuentaBalanza("101", "Caja", NaturalezaCuenta.Deudora, 1000m),
            new CuentaBalanza("301", "Capital", NaturalezaCuenta.Acreedora, 1000m),
            new CuentaBalanza("401", "Ventas", NaturalezaCuenta.Acreedora),
        };
        var movs = new[]
        {
            new MovimientoBalanza("101", 500m, 0m), new MovimientoBalanza("401", 0m, 500m),
            new MovimientoBalanza("999", 10m, 0m),
        };

        // Movement 999, with a debit of 10, is set aside instead of creating a row. That is why
        // both the debtor and creditor totals stay at 1500 and the balance squares.
        var b = BalanzaCalculo.Construir(catalogo, movs);

        Assert.Equal(1500m, b.Renglones.Single(r => r.Cuenta == "101").SaldoFinal); // 1000 + 500
        Assert.Equal(500m, b.Renglones.Single(r => r.Cuenta == "401").SaldoFinal);  // acreedora: 0 + 500
        Assert.Equal(1500m, b.TotalSaldosDeudores);
        Assert.Equal(1500m, b.TotalSaldosAcreedores); // 1000 + 500
        Assert.True(b.Cuadra);
        Assert.Equal("999", b.Descartes.Single().Cuenta); // no está en el catálogo
    }

    [Fact]
    public void BalanzaCalculo_ArrastraSaldoInicialDeMovimientosPrevios()
    {
        var catalogo = new[] { new CuentaBalanza("201", "Proveedores", NaturalezaCuenta.Acreedora, 100m) };

        // The third argument holds movements before the period. Their 80 credit and 30 debit fold
        // into the opening balance and do not count as period movement.
        var b = BalanzaCalculo.Construir(catalogo, new[] { new MovimientoBalanza("201", 30m, 80m) },
            new[] { new MovimientoBalanza("201", 0m, 20m) });

        Assert.Equal(150m, b.Renglones[0].SaldoInicial); // 100 + 80 - 30
        Assert.Equal(170m, b.Renglones[0].SaldoFinal);   // 150 + 20
    }

    // Job #12: Financial statements, comparatives and budget
    [Fact]
    public void EstadosFinancieros_EstadoDeResultadosPorRubro()
    {
        // Grouping codes put 401-01 in income, 501-01 in cost and 601-01 in expense, while 101-01
        // is a balance-sheet account.
        var b = BalanzaDe(
            ("401-01", NaturalezaCuenta.Acreedora, "401.01", 0m, 0m, 1000m),
            ("501-01", NaturalezaCuenta.Deudora, "501.01", 0m, 600m, 0m),
            ("601-01", NaturalezaCuenta.Deudora, "601.84", 0m, 150m, 0m),
            ("101-01", NaturalezaCuenta.Deudora, "101.01", 0m, 250m, 0m));
        var arbol = new ArbolCuentas(new[]
        {
            Hoja("401-01", NaturalezaCuenta.Acreedora, "401.01"), Hoja("501-01", NaturalezaCuenta.Deudora, "501.01"),
            Hoja("601-01", NaturalezaCuenta.Deudora, "601.84"), Hoja("101-01", NaturalezaCuenta.Deudora, "101.01"),
        });

        var e = EstadosFinancieros.Resultados(b, arbol);

        Assert.Equal(1000m, e.Ingresos);
        Assert.Equal(600m, e.Costos);
        Assert.Equal(150m, e.Gastos);
        Assert.Equal(400m, e.UtilidadBruta);  // 1000 - 600
        Assert.Equal(250m, e.UtilidadNeta);   // 1000 - 600 - 150
        Assert.Equal(3, e.Renglones.Count);   // la caja no es de resultados
    }

    [Fact]
    public void EstadosFinancieros_CuentaSinAgrupadorOFueraDelCatalogoSeReporta()
    {
        // 409-01 has no grouping code, and 410-01 has a valid one but is missing from the tree.
        // Both must surface as problems and add nothing to income.
        var b = BalanzaDe(
            ("401-01", NaturalezaCuenta.Acreedora, "401.01", 0m, 0m, 1000m),
            ("409-01", NaturalezaCuenta.Acreedora, "", 0m, 0m, 50m),
            ("410-01", NaturalezaCuenta.Acreedora, "401.01", 0m, 0m, 70m));
        var arbol = new ArbolCuentas(new[] { Hoja("401-01", NaturalezaCuenta.Acreedora, "401.01"), Hoja("409-01", NaturalezaCuenta.Acreedora, "") });

        var e = EstadosFinancieros.Resultados(b, arbol);

        Assert.Equal(1000m, e.Ingresos); // ni 50 (sin agrupador) ni 70 (fuera del árbol) se suman a escondidas
        // The problems are sorted before comparing, so the test does not depend on the order in
        // which Resultados reports them.
        Assert.Equal(new[] { "409-01", "410-01" }, e.Problemas.Select(p => p.Cuenta).OrderBy(x => x));
    }

    // Job #13: Chart of accounts (SAT base catalog, grouping codes, account audit log)
    [Fact]
    public void CatalogoBaseSat_AgrupadoresExistenYRolesUnicos()
    {
        // Collects every base-catalogue account whose grouping code is not in the grouping table.
        // An empty list proves each one resolves.
        var sinAgrupador = CatalogoBaseSat.Cuentas.Where(c => !CodigoAgrupadorSat.Existe(c.Agrupador)).Select(c => c.Codigo).ToList();

        Assert.Empty(sinAgrupador);
        // Comparing the count with the distinct count fails on any duplicate account code; the
        // next line does the same for roles.
        Assert.Equal(CatalogoBaseSat.Cuentas.Count, CatalogoBaseSat.Cuentas.Select(c => c.Codigo).Distinct().Count());
        Assert.Equal(CatalogoBaseSat.RolesCubiertos.Count, CatalogoBaseSat.RolesCubiertos.Distinct().Count());
        Assert.Equal(2, CodigoAgrupadorSat.Nivel("102.01"));
        // The code is passed with surrounding spaces and still resolves, so lookups trim their
        // input.
        Assert.Equal("Bancos nacionales", CodigoAgrupadorSat.Nombre(" 102.01 "));
    }

    // Job #14: Electronic accounting XML (Anexo 24): seal, validate, track SAT acknowledgements
    [Fact]
    public void EnviosContabilidad_ComplementariaCorrigeLaBalanzaAceptada()
    {
        // Two accepted BN sends for consecutive months. Only the one matching the requested year
        // and month matters.
        var previos = new[]
        {
            new EnvioRegistrado(3, "BN", 2024, 5, new DateTime(2024, 6, 2), EstadoAcuse.Aceptado, "OP-1", new DateTime(2024, 6, 3)),
            new EnvioRegistrado(4, "BN", 2024, 4, new DateTime(2024, 5, 2), EstadoAcuse.Aceptado, "OP-0", new DateTime(2024, 5, 3)),
        };

        // A BC send for May is expected to return the id of the accepted BN for May, 3, and not
        // the April one.
        var (corrige, _) = EnviosContabilidad.Antes("BC", 2024, 5, previos);
        // A second BN for the same month gets no id to correct. The warning names COMPLEMENTARIA
        // instead.
        var (normal, aviso) = EnviosContabilidad.Antes("BN", 2024, 5, previos);

        Assert.Equal(3, corrige);         // la de mayo, no la de abril
        Assert.Null(normal);
        Assert.Contains("COMPLEMENTARIA", aviso);
        // The type is read from the two letters before the .xml extension.
        Assert.Equal("BN", EnviosContabilidad.TipoDeArchivo("AAA010101AAA202405BN.xml"));
    }

    [Fact]
    public void EnviosContabilidad_AcuseConFechasImposiblesORechazoSinMotivo()
    {
        var gen = new DateTime(2024, 6, 2);
        var hoy = new DateTime(2024, 6, 10);

        // The acknowledgement date must fall between the generation date and today. A date before
        // generation yields a message containing "anterior", one after today yields "posterior", a
        // rejection with a blank reason yields "motivo", and a valid acknowledgement yields an
        // empty string.
        Assert.Contains("anterior", EnviosContabilidad.ValidarAcuse("OP-1", new DateTime(2024, 6, 1), EstadoAcuse.Aceptado, null, gen, hoy));
        Assert.Contains("posterior", EnviosContabilidad.ValidarAcuse("OP-1", new DateTime(2024, 6, 11), EstadoAcuse.Aceptado, null, gen, hoy));
        Assert.Contains("motivo", EnviosContabilidad.ValidarAcuse("OP-1", new DateTime(2024, 6, 3), EstadoAcuse.Rechazado, " ", gen, hoy));
        Assert.Equal("", EnviosContabilidad.ValidarAcuse("OP-1", new DateTime(2024, 6, 3), EstadoAcuse.Aceptado, null, gen, hoy));
    }

    // Job #15: Journal import/export and CFDI-per-entry report
    [Fact]
    public void ImportacionPolizas_LeePlantillaDeEjemplo()
    {
        // The header row comes first and the example rows follow, as the reader expects.
        var celdas = new List<string[]> { ImportacionPolizas.EncabezadosPlantilla };
        celdas.AddRange(ImportacionPolizas.EjemploPlantilla());

        var l = ImportacionPolizas.LeerPlantilla(celdas);

        Assert.Empty(l.Errores);
        var p = Assert.Single(l.Polizas);
        Assert.Equal(new DateTime(2026, 1, 31), p.Fecha);
        Assert.Equal("Nómina de la primera quincena", p.Concepto);
        // The example entry balances at 10000 on each side, so it parses without errors into a
        // single entry.
        Assert.Equal(10000m, p.Partidas.Sum(x => x.Cargo));
        Assert.Equal(10000m, p.Partidas.Sum(x => x.Abono)); // 850 + 9150
    }

    [Theory]
    [InlineData("$1,234.50", true, 1234.50)]
    [InlineData("-1,000", true, -1000)]
    [InlineData("1,2,3", false, 0)]
    public void ImportacionPolizas_ImporteConMilesSoloSiEstanBienPuestos(string texto, bool ok, double esperado)
    {
        // The out value is asserted even when parsing fails, so the malformed "1,2,3" must also
        // leave it at 0.
        Assert.Equal(ok, ImportacionPolizas.ImporteTexto(texto, out var v));
        Assert.Equal((decimal)esperado, v);
    }

    // Job #16: Monthly VAT and DIOT proportion
    [Fact]
    public void ProporcionIvaDiot_ProporcionDeVentasGravadas()
    {
        // Each tuple is (grouping code, debit, credit). 105.01 is not a sales code and is left out
        // of both totals.
        var v = ProporcionIvaDiot.DeMovimientos(new (string?, decimal, decimal)[]
        {
            ("401.01", 0m, 7000m), ("401.07", 0m, 3000m), ("402.01", 500m, 0m), ("105.01", 100m, 0m),
        });

        Assert.Equal(6500m, v.Gravadas); // 7000 - 500 de devolución gravada
        Assert.Equal(3000m, v.Exentas);
        Assert.Equal(0.6842m, ProporcionIvaDiot.Calcular(v)); // 6500 / 9500 = 0.68421.. -> 0.6842
    }

    [Fact]
    public void ProporcionIvaDiot_SinVentasNullYGuardadaFueraDeRangoNoSeAplica()
    {
        Assert.Null(ProporcionIvaDiot.Calcular(new VentasPorClaseIva(0m, 0m)));
        // 100 / 95 would exceed one, and the expected 1 shows the proportion does not go past
        // 100%.
        Assert.Equal(1m, ProporcionIvaDiot.Calcular(new VentasPorClaseIva(100m, -5m))); // sin exentas: 100 %
        // The stored 1.2 is out of range, so the computed 0.8 is used and a warning is set.
        Assert.Equal(0.8m, ProporcionIvaDiot.Aplicable(1.2m, 0.8m, out var aviso));
        Assert.NotEqual("", aviso);
    }

    // Job #17: Income tax (ISR): provisional payments, annual return, inflation adjustment
    [Fact]
    public void PagoProvisionalIsr_PersonaMoralConPtuPerdidasYAjusteAlPeso()
    {
        // Month 6, income 1,000,000, coefficient 0.10, PTU 40,000 with 5 as its month, losses
        // 20,000 and prior payments 15,000.40. The 40,000 * 2 / 8 traced below counts months 5 and
        // 6 out of the eight months 5 through 12.
        var e = new EntradaPagoProvisional(RegimenPagoProvisional.PersonaMoralGeneral, 6, 1_000_000m, 0m, 0.10m,
            40_000m, 5, 20_000m, 15_000.40m, 0m);

        var r = PagoProvisionalIsr.Calcular(e);

        Assert.True(r.EsValido);
        Assert.Equal(10_000m, r.PtuAplicada);     // 40000 * (6 - 4) / 8
        Assert.Equal(70_000m, r.BaseGravable);    // 1,000,000 * 0.10 - 10,000 - 20,000
        Assert.Equal(21_000m, r.IsrCausado);      // 70,000 * 30 %
        Assert.Equal(6_000m, r.IsrACargo);        // 21,000 - 15,000.40 = 5,999.60 -> 6,000 (art. 20 CFF)
    }

    [Fact]
    public void PagoProvisionalIsr_SinCoeficienteResicoYPagosQueSuperanAlIsr()
    {
        // No profit coefficient is given for the general corporate regime, so the calculation is
        // invalid.
        var pm = new EntradaPagoProvisional(RegimenPagoProvisional.PersonaMoralGeneral, 3, 100m, 0m, null, 0m, null, 0m, 0m, 0m);
        // The RESICO input has prior payments of 500, yet the expected 330 ignores them.
        var resico = new EntradaPagoProvisional(RegimenPagoProvisional.ResicoPersonaFisica, 3, 30_000m, 0m, null, 0m, null, 0m, 500m, 0m,
            TablaResico: PagoProvisionalIsr.TablaResicoLey);
        // 10,000 * 0.10 = 1,000 base, times 30% gives 300 tax, and prior payments of 1,000 exceed
        // it.
        var sobrepago = pm with { CoeficienteUtilidad = 0.10m, Ingresos = 10_000m, PagosAnteriores = 1_000m };

        Assert.False(PagoProvisionalIsr.Calcular(pm).EsValido);
        Assert.Equal(330m, PagoProvisionalIsr.Calcular(resico).IsrACargo);  // 30,000 * 1.10 %; pagos previos no cuentan
        Assert.Equal(0m, PagoProvisionalIsr.Calcular(sobrepago).IsrACargo); // 300 - 1,000 < 0: cero, sin saldo a favor
    }

    // Job #18: SAT bulk CFDI download and local reconciliation
    [Fact]
    public void DescargaMasivaSobres_PartePorMesSinHuecos()
    {
        // Only the first and last pieces keep the original start and end times. The inner months
        // run from midnight to 23:59:59 of their last day.
        var t = DescargaMasivaSobres.PartirPorMes(new DateTime(2024, 1, 15), new DateTime(2024, 3, 10, 12, 0, 0));

        Assert.Equal(3, t.Count);
        Assert.Equal((new DateTime(2024, 1, 15), new DateTime(2024, 1, 31, 23, 59, 59)), t[0]);
        Assert.Equal((new DateTime(2024, 2, 1), new DateTime(2024, 2, 29, 23, 59, 59)), t[1]); // bisiesto
        Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 10, 12, 0, 0)), t[2]);
        // An end before the start yields no pieces rather than an error.
        Assert.Empty(DescargaMasivaSobres.PartirPorMes(new DateTime(2024, 2, 1), new DateTime(2024, 1, 1)));
    }

    // Job #19: Bank reconciliation (statement vs bank book)
    [Fact]
    public void ConciliacionBancariaPlan_LiquidacionDeTerminalConComisionEIva()
    {
        // Bank 102-01, terminal receivable 107-05, 107-06, commission 602-01 and VAT 118-01.
        var c = new CuentasConciliacion("102-01", "107-05", "107-06", "602-01", "118-01");

        // A net deposit of 965.20 plus 30 commission and 4.80 VAT (16% of 30) settles the 1000
        // receivable.
        var p = ConciliacionBancariaPlan.Liquidacion(965.20m, 30m, 4.80m, false, c);

        Assert.Equal(new[] { ("102-01", 965.20m), ("602-01", 30m), ("118-01", 4.80m) },
            p.Partidas.Where(x => x.Cargo > 0).Select(x => (x.Cuenta, x.Cargo)));
        Assert.Equal(1000m, p.Partidas.Single(x => x.Cuenta == "107-05").Abono); // 965.20 + 30 + 4.80
        Assert.Equal(p.TotalCargos, p.TotalAbonos);
    }

    [Fact]
    public void ConciliacionBancariaPlan_CandidatosEstadoYLigasInvalidas()
    {
        var m = new MovimientoParaLigar(1, new DateTime(2024, 5, 10), 0m, 500m, 0m); // entró 500
        var partidas = new[]
        {
            new PartidaLibroBanco(1, 1, new DateTime(2024, 5, 10), "P1", "", 300m, 0m, 0m),
            new PartidaLibroBanco(2, 2, new DateTime(2024, 5, 13), "P2", "", 500m, 0m, 0m),
            new PartidaLibroBanco(3, 3, new DateTime(2024, 5, 10), "P3", "", 0m, 500m, 0m), // salida
            new PartidaLibroBanco(4, 4, new DateTime(2024, 5, 30), "P4", "", 500m, 0m, 0m), // fuera de ventana
        };

        // P3 is excluded because it is an outflow, and P4 because it lies 20 days away, while P2,
        // three days away, stays in. The exact 500 ranks before the partial 300.
        var cand = ConciliacionBancariaPlan.Candidatos(m, partidas);

        Assert.Equal(new[] { 2, 1 }, cand.Select(x => x.Partida.IdPartida)); // importe exacto primero
        Assert.Equal(EstadoConciliacion.Parcial, ConciliacionBancariaPlan.Estado(500m, 300m));
        // 499.996 rounds to 500.00, so a sub-cent difference still counts as fully reconciled.
        Assert.Equal(EstadoConciliacion.Conciliado, ConciliacionBancariaPlan.Estado(500m, 499.996m));
        // P1 has only 300 to match, so both 300.001, with three decimals, and 400 return an error
        // message.
        Assert.NotNull(ConciliacionBancariaPlan.ValidarLiga(m, partidas[0], 300.001m)); // más de dos decimales
        Assert.NotNull(ConciliacionBancariaPlan.ValidarLiga(m, partidas[0], 400m));     // a la partida solo le faltan 300
    }
}

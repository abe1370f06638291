using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Cajas;

namespace IxriZo.Cajas;

/// <summary>
/// Cálculo del corte de caja, puro y sin UI ni acceso a datos.
///
/// El corte agrupa los movimientos por la <b>forma de pago a la que realmente se
/// atribuyeron</b> (columna real), no por el <i>motivo</i>, y clasifica cada
/// movimiento por el dato de negocio (tipo, origen y declaración), nunca sólo por
/// el texto libre del motivo. La cobranza, el anticipo y el monedero llegan como
/// <c>Incremento</c> y se distinguen del ingreso normal por la declaración
/// (<c>EsCobranza</c>/<c>EsAnticipo</c>/<c>EsMonedero</c>), con el criterio de
/// origen para los registros que no la traen.
/// </summary>
public static class CorteCajaCalculo
{
    /// <summary>Clasificación del rubro del movimiento.</summary>
    public enum RubroMovimiento
    {
        /// <summary>Sin columna propia en el corte: no se suma ni se descuenta.</summary>
        NoLoLeeElCorte,
        Retiro,
        Incremento,
        /// <summary>Cobranza ("ajuste": cliente pagaba su nota vencida). Se suma como ingreso.</summary>
        Cobranza,
        /// <summary>Anticipo (cobrado por adelantado a cuenta de una venta futura).</summary>
        Anticipo,
        /// <summary>Monedero electrónico (recarga a cuenta monedero de un cliente).</summary>
        Monedero,
        Devuelto,
        TraspasoEnviado,
        TraspasoRecibido,
    }

    /// <summary>Acumulados del corte (las propiedades mantienen sus nombres históricos).</summary>
    public sealed class Resultado
    {
        /// <summary>Ventas cobradas en las formas de efectivo.</summary>
        public decimal VentasEfectivo;
        public decimal VentasNoEfectivo;
        public decimal TotalCobrado;
        public decimal DevolucionesEfectivo;
        public decimal DevolucionesNoEfectivo;
        public decimal RetirosEfectivo;
        public decimal IncrementosEfectivo;
        public decimal RetirosTotal;
        public decimal IncrementosTotal;
        /// <summary>Cobranza recibida en la sesión.</summary>
        public decimal CobranzaTotal;
        public decimal CobranzaEfectivo;
        /// <summary>Anticipos, ingreso a cuenta de una venta futura.</summary>
        public decimal AnticiposTotal;
        public decimal AnticiposEfectivo;
        /// <summary>Monedero, recargas a cuenta monedero.</summary>
        public decimal MonederoTotal;
        public decimal MonederoEfectivo;
        public decimal TraspasosEnviadosTotal;
        public decimal TraspasosEnviadosEfectivo;
        public decimal TraspasosRecibidosTotal;
        public decimal TraspasosRecibidosEfectivo;
        public decimal SaldoInicialTotal;
        public decimal EfectivoEsperado;
        public decimal TotalEnCaja;
        public List<FilaForma> Filas = new();
    }

    /// <summary>Entrada del corte por forma de pago: saldo inicial, cobrado y movimientos ya clasificados.</summary>
    public sealed class FormaMovto
    {
        public string Nombre = "";
        public bool EsEfectivo;
        public decimal SaldoInicial;
        public decimal Cobrado;
        public decimal Devuelto;
        public decimal Retiros;
        public decimal Incrementos;
        public decimal Cobranza;
        public decimal Anticipos;
        public decimal Monedero;
        public decimal TraspasosEnviados;
        public decimal TraspasosRecibidos;
    }

    public sealed class FilaForma
    {
        public string Nombre = "";
        public bool EsEfectivo;
        public decimal SaldoInicial;
        public decimal Cobrado;
        public decimal Cobranza;
        public decimal Anticipos;
        public decimal Monedero;
        public decimal Incrementos;
        public decimal Retiros;
        public decimal Devuelto;
        public decimal TraspasosEnviados;
        public decimal TraspasosRecibidos;
        public decimal Cambio;
        public decimal Total;
    }

    /// <summary>Forma de pago del catálogo.</summary>
    public sealed class FormaConfig
    {
        public int Id;
        public string Nombre = "";
        public bool EsEfectivo;
    }

    /// <summary>Movimiento de caja, reducido a los campos que decide el corte.</summary>
    public sealed class MovtoCaja
    {
        public int? IdFormaPago;
        /// <summary>Texto libre del motivo (puede llevar el prefijo legado "Dev:").</summary>
        public string? Motivo;
        public string Tipo = "";
        /// <summary>Origen del asiento (Venta, CambioDevolucion, Compra, ...).</summary>
        public string? Origen;
        /// <summary>Lo declara el cobro de cobranza; null en asientos no-ajuste.</summary>
        public bool? EsCobranzaDeclarado;
        /// <summary>Lo declara el cobro de anticipo; null se deriva del origen.</summary>
        public bool? EsAnticipoDeclarado;
        /// <summary>Lo declara una recarga de monedero; null se deriva del origen.</summary>
        public bool? EsMonederoDeclarado;
        public decimal Monto;
    }

    /// <summary>Forma de pago del reporte de movimientos.</summary>
    public sealed class MovtoPorForma
    {
        public string Forma = "";
        public bool EsEfectivo;
        public decimal Retiros;
        public decimal Incrementos;
        public decimal Cobranza;
        public decimal Anticipos;
        public decimal Monedero;
        public decimal Devuelto;
        public decimal TraspasosEnviados;
        public decimal TraspasosRecibidos;
    }

    /// <summary>Etiqueta de una forma de pago cuando no se puede resolver.</summary>
    public const string FormaSinResolver = "SIN FORMA";

    /// <summary>
    /// Atribución de la forma de un movimiento: el corte y la vista de
    /// movimientos por forma comparten esta regla. Devuelve el
    /// nombre del catálogo, si es efectivo y si la forma quedó resuelta;
    /// si no, <see cref="FormaSinResolver"/>. Precedencia: la columna real,
    /// luego el nombre embebido en el motivo.
    /// </summary>
    public static (string Forma, bool EsEfectivo, bool FormaResuelta) AtribuirForma(
        int? idFormaPago, string? nombreEmbebido, IEnumerable<FormaConfig> catalogo)
    {
        // A null catalog is treated as empty, and every movement is then reported as unresolved.
        var lista = catalogo?.ToList() ?? new List<FormaConfig>();

        if (idFormaPago.HasValue)
        {
            var f = lista.FirstOrDefault(c => c.Id == idFormaPago.Value);
            // A matching column wins even if the reason text names another method. The embedded
            // name is used only when the id is missing or not in the catalog.
            if (f is not null) return (f.Nombre, f.EsEfectivo, true);
        }
        if (!string.IsNullOrWhiteSpace(nombreEmbebido))
        {
            var f = lista.FirstOrDefault(c =>
                string.Equals(c.Nombre, nombreEmbebido.Trim(), StringComparison.OrdinalIgnoreCase));
            if (f is not null) return (f.Nombre, f.EsEfectivo, true);
        }
        // Unresolved movements are still counted, all under one "SIN FORMA" group that is not
        // treated as cash.
        return (FormaSinResolver, false, false);
    }

    /// <summary>
    /// Token inicial de un motivo con forma de pago embebida tras el prefijo
    /// legado "Dev:" (hasta el primer espacio). Null si el motivo no la lleva.
    /// </summary>
    public static string? NombreEmbebidoEnMotivo(string? motivo)
    {
        if (string.IsNullOrWhiteSpace(motivo)) return null;
        if (!motivo.StartsWith("Dev:", StringComparison.OrdinalIgnoreCase)) return null;
        // The prefix is matched without regard to case, and the spaces after it are removed before
        // the name is cut.
        var resto = motivo.Substring("Dev:".Length).TrimStart();
        if (resto.Length == 0) return null;
        int espacio = resto.IndexOf(' ');
        // Only the first word is taken. For example, "Dev: Tarjeta Credito x" gives "Tarjeta", so
        // a method whose name has a space is not found.
        return espacio >= 0 ? resto.Substring(0, espacio) : resto;
    }

    /// <summary>
    /// Agrupa los movimientos por la <b>forma de pago a la que realmente se
    /// atribuyó</b> en lugar de por el motivo.
    /// </summary>
    public static List<MovtoPorForma> AgruparPorForma(
        IEnumerable<MovtoCaja> movimientos, IEnumerable<FormaConfig> catalogo)
    {
        var lista = catalogo?.ToList() ?? new List<FormaConfig>();
        var porForma = new Dictionary<string, MovtoPorForma>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in movimientos ?? Enumerable.Empty<MovtoCaja>())
        {
            // Null entries are skipped, not counted as errors.
            if (m is null) continue;
            var c = Clasificar(m, lista);

            // Keys ignore case, and the first spelling seen fixes the group's name and cash flag.
            if (!porForma.TryGetValue(c.Forma, out var f))
            {
                f = new MovtoPorForma { Forma = c.Forma, EsEfectivo = c.EsEfectivo };
                porForma[c.Forma] = f;
            }
            // NoLoLeeElCorte matches no case, so the movement adds nothing, although its method
            // still gets a group.
            switch (c.Rubro)
            {
                case RubroMovimiento.Retiro:
                    f.Retiros += m.Monto;
                    break;
                case RubroMovimiento.Anticipo:
                    f.Anticipos += m.Monto;
                    break;
                case RubroMovimiento.Monedero:
                    f.Monedero += m.Monto;
                    break;
                case RubroMovimiento.Cobranza:
                    f.Cobranza += m.Monto;
                    break;
                case RubroMovimiento.Incremento:
                    f.Incrementos += m.Monto;
                    break;
                case RubroMovimiento.Devuelto:
                    f.Devuelto += m.Monto;
                    break;
                case RubroMovimiento.TraspasoEnviado:
                    f.TraspasosEnviados += m.Monto;
                    break;
                case RubroMovimiento.TraspasoRecibido:
                    f.TraspasosRecibidos += m.Monto;
                    break;
            }
        }
        // Sorted by name ignoring case, so the output order does not depend on the order of the
        // movements.
        return porForma.Values.OrderBy(f => f.Forma, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Clasifica y atribuye un movimiento con las mismas reglas que el reporte
    /// por forma. Devuelve <see cref="RubroMovimiento.NoLoLeeElCorte"/> para los
    /// tipos que no son Retiro, Incremento ni Devuelto. <paramref name="catalogo"/>
    /// resuelve la forma por columna o por nombre embebido; sin resolver devuelve
    /// <see cref="FormaSinResolver"/>.
    /// </summary>
    public static MovtoClasificado Clasificar(MovtoCaja m, IEnumerable<FormaConfig> catalogo)
    {
        var (nombre, esEfectivo, resuelta) = AtribuirForma(
            m.IdFormaPago, NombreEmbebidoEnMotivo(m.Motivo), catalogo ?? Enumerable.Empty<FormaConfig>());

        // A null or padded type is trimmed first, so " Retiro " still counts as a withdrawal.
        var tipo = (m.Tipo ?? string.Empty).Trim();
        bool esTraspaso = string.Equals((m.Origen ?? string.Empty).Trim(), "TraspasoCaja", StringComparison.OrdinalIgnoreCase);

        RubroMovimiento rubro;
        // A withdrawal whose origin is TraspasoCaja is a transfer sent, not a withdrawal, so it is
        // kept out of RetirosTotal.
        if (tipo.Equals("Retiro", StringComparison.OrdinalIgnoreCase))
            rubro = esTraspaso ? RubroMovimiento.TraspasoEnviado : RubroMovimiento.Retiro;
        else if (tipo.Equals("Incremento", StringComparison.OrdinalIgnoreCase) && esTraspaso)
            rubro = RubroMovimiento.TraspasoRecibido;
        else if (tipo.Equals("Incremento", StringComparison.OrdinalIgnoreCase))
        {
            // La declaración del cobro manda; sin ella, la regla de
            // Core.Cajas.AnticipoCaja/MonederoCaja/CobranzaCaja decide por el
            // origen (y el motivo, en la cobranza).
            if (AnticipoCaja.EsAnticipo(m.EsAnticipoDeclarado, m.Origen))
                rubro = RubroMovimiento.Anticipo;
            else if (MonederoCaja.EsRecarga(m.EsMonederoDeclarado, m.Origen))
                rubro = RubroMovimiento.Monedero;
            else if (CobranzaCaja.EsCobranza(m.EsCobranzaDeclarado, m.Origen, m.Motivo))
                rubro = RubroMovimiento.Cobranza;
            else
                rubro = RubroMovimiento.Incremento;
        }
        else if (tipo.Equals("Devuelto", StringComparison.OrdinalIgnoreCase))
            rubro = RubroMovimiento.Devuelto;
        else
            rubro = RubroMovimiento.NoLoLeeElCorte;

        return new MovtoClasificado(nombre, esEfectivo, resuelta, rubro);
    }

    /// <summary>Un movimiento atribuido y clasificado, listo para acumular.</summary>
    public readonly record struct MovtoClasificado(string Forma, bool EsEfectivo, bool FormaResuelta, RubroMovimiento Rubro);

    /// <summary>
    /// Calcula el corte a partir de las entradas por forma de pago y del cambio
    /// dado en efectivo.
    /// </summary>
    /// <param name="cambioEfectivo">
    /// Cambio dado en efectivo; se descuenta del efectivo esperado y de la
    /// primera forma de efectivo con nombre.
    /// </param>
    /// <param name="formas">
    /// Entradas por forma de pago, con sus movimientos ya atribuidos y
    /// clasificados por rubro. Varias pueden compartir el mismo <c>Nombre</c>;
    /// se agrupan por nombre (case-insensitive).
    /// </param>
    public static Resultado Calcular(decimal cambioEfectivo, IEnumerable<FormaMovto> formas)
    {
        var fs = formas?.ToList() ?? new List<FormaMovto>();
        var resultado = new Resultado();

        // Cash is decided by each entry's flag, not by its name, so any method marked as cash
        // counts toward the expected cash.
        var efectivoFs = fs.Where(f => f.EsEfectivo).ToList();
        var noEfectivoFs = fs.Where(f => !f.EsEfectivo).ToList();
        decimal siEfectivo = efectivoFs.Sum(f => f.SaldoInicial),  nsEfectivo = efectivoFs.Sum(f => f.Cobrado);
        decimal dvE = efectivoFs.Sum(f => f.Devuelto),             rtE = efectivoFs.Sum(f => f.Retiros);
        decimal inE = efectivoFs.Sum(f => f.Incrementos),          cbE = efectivoFs.Sum(f => f.Cobranza);
        decimal agE = efectivoFs.Sum(f => f.Anticipos),            moE = efectivoFs.Sum(f => f.Monedero);
        decimal trE = efectivoFs.Sum(f => f.TraspasosEnviados),    recE = efectivoFs.Sum(f => f.TraspasosRecibidos);

        resultado.VentasEfectivo        = nsEfectivo;
        resultado.VentasNoEfectivo      = noEfectivoFs.Sum(f => f.Cobrado);
        resultado.TotalCobrado          = fs.Sum(f => f.Cobrado);
        resultado.DevolucionesEfectivo  = dvE;
        resultado.DevolucionesNoEfectivo = noEfectivoFs.Sum(f => f.Devuelto);
        resultado.RetirosEfectivo       = rtE;
        resultado.IncrementosEfectivo   = inE;
        resultado.RetirosTotal          = fs.Sum(f => f.Retiros);
        resultado.IncrementosTotal      = fs.Sum(f => f.Incrementos);
        resultado.CobranzaTotal         = fs.Sum(f => f.Cobranza);
        resultado.CobranzaEfectivo      = cbE;
        resultado.AnticiposTotal        = fs.Sum(f => f.Anticipos);
        resultado.AnticiposEfectivo     = agE;
        resultado.MonederoTotal         = fs.Sum(f => f.Monedero);
        resultado.MonederoEfectivo      = moE;
        resultado.TraspasosEnviadosTotal     = fs.Sum(f => f.TraspasosEnviados);
        resultado.TraspasosEnviadosEfectivo  = trE;
        resultado.TraspasosRecibidosTotal    = fs.Sum(f => f.TraspasosRecibidos);
        resultado.TraspasosRecibidosEfectivo = recE;
        resultado.SaldoInicialTotal     = fs.Sum(f => f.SaldoInicial);
        // La cobranza, los anticipos y el monedero cobrados en efectivo SÍ
        // entran a caja, así que se suman al esperado antes de descontar
        // traspasos, retiros, devoluciones y cambio.
        resultado.EfectivoEsperado      = siEfectivo + nsEfectivo + cbE + agE + moE + inE + recE - trE - rtE - dvE - cambioEfectivo;

        // La primera forma de efectivo con nombre es la que atrapa el cambio.
        string? menor = efectivoFs.Select(f => f.Nombre).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        // Set once the row whose name matches the first named cash method takes the change, so a
        // later group with the same name can never take it twice. Cash groups are matched by name
        // only; a cash entry with a blank name never takes the change.
        bool cambioAsignado = false;

        // Agrupar por nombre de forma y acumular (varias pueden tener el mismo).
        foreach (var g in fs.GroupBy(f => f.Nombre ?? "", StringComparer.OrdinalIgnoreCase))
        {
            decimal s = g.Sum(f => f.SaldoInicial);
            decimal cobrado  = g.Sum(f => f.Cobrado);
            decimal dev = g.Sum(f => f.Devuelto);
            decimal ret = g.Sum(f => f.Retiros);
            decimal inc = g.Sum(f => f.Incrementos);
            decimal cob = g.Sum(f => f.Cobranza);
            decimal ant = g.Sum(f => f.Anticipos);
            decimal mon = g.Sum(f => f.Monedero);
            decimal tE  = g.Sum(f => f.TraspasosEnviados);
            decimal tR  = g.Sum(f => f.TraspasosRecibidos);
            // The cash flag comes from the first entry in the group. Entries that share a name but
            // differ in EsEfectivo still form one row, and EfectivoEsperado may then disagree with
            // that row.
            bool esEfectivo = g.First().EsEfectivo;

            decimal cambio = 0m;
            // The change goes on one row only. For example, with Efectivo and Dolares both cash
            // and Efectivo listed first, change of 50 lowers only the Efectivo row total by 50.
            if (esEfectivo && !cambioAsignado && string.Equals(g.Key, menor, StringComparison.OrdinalIgnoreCase))
            { cambio = cambioEfectivo; cambioAsignado = true; }

            resultado.Filas.Add(new FilaForma
            {
                Nombre = g.Select(f => f.Nombre).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                EsEfectivo = esEfectivo,
                SaldoInicial = s, Cobrado = cobrado, Cobranza = cob, Anticipos = ant, Monedero = mon,
                Incrementos = inc, Retiros = ret, Devuelto = dev,
                TraspasosEnviados = tE, TraspasosRecibidos = tR, Cambio = cambio,
                Total = s + cobrado + cob + ant + mon + inc + tR - ret - tE - dev - cambio
            });
        }

        // Si ninguna forma de efectivo atrapó el cambio (p.ej. sólo hay Tarjeta y
        // Vales), se agrega una fila "Efectivo" con el cambio para que ese
        // movimiento de caja real — y el "Total en Caja" de abajo — no se
        // pierdan en la impresión.
        if (!cambioAsignado && cambioEfectivo != 0m)
        {
            // The row has only change and a negative total, so TotalEnCaja drops by the change
            // even when there is no cash method.
            resultado.Filas.Add(new FilaForma
            {
                Nombre = "Efectivo",
                EsEfectivo = true,
                Cambio = cambioEfectivo,
                Total = -cambioEfectivo
            });
        }

        // Total en caja: suma de los totales de todas las filas.
        resultado.TotalEnCaja = resultado.Filas.Sum(f => f.Total);

        return resultado;
    }
}

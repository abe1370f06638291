using System;
using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Los candados con los que un usuario se limita a las compras y a los movimientos de proveedor de su propia
    /// tienda, traducidos a fragmentos de SQL para que cada lector los cuelgue de su consulta.
    /// </summary>
    public static class CandadoCuentasPagar
    {
        /// <summary>
        /// Lo que se anexa cuando el candado no puede resolverse: niega todas las filas en vez de abrir la consulta.
        /// </summary>
        public const string Niega = " AND 1=0";

        /// <summary>
        /// La columna de tienda de la compra en las consultas sobre <c>dbo.Compras</c> con alias <c>c</c>.
        /// </summary>
        public const string ColumnaTiendaCompra = "c.IdTienda";

        /// <summary>
        /// La tienda de un renglón del libro. Cuando el renglón es un pago (<paramref name="ligaPago"/>) la tienda
        /// se toma de la compra, del abono del pago, de sus aplicaciones si <paramref name="aplicacionesPago"/> y,
        /// si el libro la guarda, de la propia; cuando es una nota de crédito o saldo a favor
        /// (<paramref name="conConcepto"/>), de su compra. Los demás renglones usan
        /// <see cref="ExpresionTiendaRegistro"/>.
        /// </summary>
        public static string ExpresionTiendaRenglon(bool tiendaPropia, bool tiendaDeCompra, string aliasLibro = "mp", bool ligaPago = false, bool aplicacionesPago = false, bool conConcepto = false)
        {
            // Everything this method adds is an alternative in front of the plain registro rule,
            // which stays the ELSE branch; with no store column at all there is nothing to build.
            var puente = ExpresionTiendaRegistro(tiendaPropia, tiendaDeCompra, aliasLibro);

            // Payment and concept branches both read the purchase's store, so without
            // tiendaDeCompra, or with neither branch requested, the plain rule is returned
            // unchanged.
            if (puente == null || !tiendaDeCompra || (!ligaPago && !conConcepto))
                return puente;

            // El alias se pega en los subselects de referencia: no puede igualar a ninguno de los que esta
            // frase usa por dentro.
            if (aliasLibro is "k" or "pab" or "paa")
                throw new ArgumentException($"El alias «{aliasLibro}» lo usa la regla por dentro; use otro para el libro.", nameof(aliasLibro));

            // COALESCE order sets precedence: the linked purchase first, then the purchase of the
            // payment's single Abono, then applications, then the row's own store.
            var fuentes = new List<string>(4)
            {
                DeCompra(aliasLibro),
                "(SELECT k.IdTienda FROM dbo.Compras k WHERE k.IdCompra = (SELECT MAX(pab.IdCompra) FROM dbo.MovimientosProveedores pab " +
                    $"WHERE pab.IdPagoProveedor = {aliasLibro}.IdPagoProveedor AND pab.TipoMovimiento = N'Abono' HAVING COUNT(*) = 1))"
            };

            // An application only gives a store when every applied document is a purchase of one
            // single store and together they cover the Abono amount, allowing one cent of
            // rounding.
            if (aplicacionesPago)
                fuentes.Add("(SELECT MIN(k.IdTienda) FROM dbo.PagosProveedoresAplicaciones paa " +
                    "INNER JOIN dbo.Compras k ON k.IdCompra = paa.IdDocumento " +
                    $"WHERE paa.IdPagoProveedor = {aliasLibro}.IdPagoProveedor " +
                    "AND UPPER(ISNULL(NULLIF(paa.TipoDocumento, N''), N'COMPRA')) = N'COMPRA' " +
                    "HAVING COUNT(DISTINCT k.IdTienda) = 1 AND COUNT(k.IdTienda) = COUNT(*) " +
                    "AND SUM(paa.ImporteAplicado) >= (SELECT SUM(pab.Monto) FROM dbo.MovimientosProveedores pab " +
                    $"WHERE pab.IdPagoProveedor = {aliasLibro}.IdPagoProveedor AND pab.TipoMovimiento = N'Abono' HAVING COUNT(*) = 1) - 0.01)");

            // The row's own IdTienda is the last fallback so that a store derived from purchases
            // wins over the stored one.
            if (tiendaPropia)
                fuentes.Add($"{aliasLibro}.IdTienda");

            var renglones = new List<string>(2);

            // Payment rows are tested before concept rows, so a row with both IdPagoProveedor and
            // a credit-note concept takes the payment sources.
            if (ligaPago)
                renglones.Add($"WHEN {aliasLibro}.IdPagoProveedor IS NOT NULL THEN COALESCE({string.Join(", ", fuentes)})");

            if (conConcepto)
            {
                // With its own column the store of the purchase still wins and IdTienda only fills
                // in when the purchase gives none.
                var resuelta = tiendaPropia ? $"COALESCE({DeCompra(aliasLibro)}, {aliasLibro}.IdTienda)" : DeCompra(aliasLibro);

                // Las notas de crédito, los saldos a favor y sus cancelaciones ligados a una compra toman la
                // tienda de esa compra.
                renglones.Add($"WHEN {aliasLibro}.IdCompra IS NOT NULL AND {aliasLibro}.Concepto IN (N'{nameof(TipoMovimientoProveedor.NotaCredito)}', " +
                    $"N'{nameof(TipoMovimientoProveedor.SaldoFavorRecibido)}', N'{nameof(TipoMovimientoProveedor.CancelacionNotaCredito)}') THEN {resuelta}");
            }

            // With ligaPago and conConcepto both false the method returned earlier, so renglones
            // always holds at least one WHEN here.
            return $"CASE {string.Join(" ", renglones)} ELSE {puente} END";
        }

        /// <summary>
        /// La tienda del registro: la propia del libro, la de su compra (<c>Compras.IdTienda</c>) o ambas en
        /// <c>COALESCE</c>. Null cuando el libro no guarda ninguna de las dos.
        /// </summary>
        public static string ExpresionTiendaRegistro(bool tiendaPropia, bool tiendaDeCompra, string aliasLibro = "mp")
        {
            // The row's own store takes precedence; the purchase's store only fills in where
            // IdTienda is NULL.
            if (tiendaPropia && tiendaDeCompra)
                return $"COALESCE({aliasLibro}.IdTienda, {DeCompra(aliasLibro)})";

            if (tiendaPropia)
                return $"{aliasLibro}.IdTienda";

            if (tiendaDeCompra)
                return DeCompra(aliasLibro);

            // Null, not an empty string, tells the callers that the ledger cannot be locked to a
            // store.
            return null;
        }

        private static string DeCompra(string aliasLibro) =>
            $"(SELECT k.IdTienda FROM dbo.Compras k WHERE k.IdCompra = {aliasLibro}.IdCompra)";

        /// <summary>
        /// La restricción de proveedor para un usuario limitado a su tienda: el proveedor debe tener una compra
        /// que pase el candado de compras o un movimiento activo que pase el candado del libro. Sin ninguno de
        /// los dos candados se niega la consulta.
        /// </summary>
        public static string ProveedoresConMovimiento(bool restringido, string colProveedor, string candadoCompra, string candadoLibro)
        {
            if (!restringido)
                return string.Empty;

            var vias = new List<string>(2);

            // A null lock means that path cannot be checked, so it is left out rather than added
            // as an open condition.
            if (candadoCompra != null)
                vias.Add($"EXISTS (SELECT 1 FROM dbo.Compras c WHERE c.IdProveedor = {colProveedor}{candadoCompra})");

            if (candadoLibro != null)
                vias.Add($"EXISTS (SELECT 1 FROM dbo.MovimientosProveedores mp WHERE mp.IdProveedor = {colProveedor} AND ISNULL(mp.Activo, 1) = 1{candadoLibro})");

            // If neither path can be checked, the supplier list is denied instead of showing every
            // supplier.
            return vias.Count > 0 ? " AND (" + string.Join(" OR ", vias) + ")" : CandadoCuentasPagar.Niega;
        }

        /// <summary>
        /// El candado del libro para una vista de detalle, cruzando su <c>IdMovimiento</c> con
        /// <c>MovimientosProveedores</c>. Si el libro no tiene candado o la vista no lee el libro, la consulta se
        /// cierra con <see cref="CandadoCuentasPagar.Niega"/>.
        /// </summary>
        public static string RenglonDeVista(bool restringido, string aliasVista, string candadoLibro, bool vistaLeeLibro)
        {
            if (!restringido)
                return string.Empty;

            // Both conditions are needed; without either one the detail view cannot be tied to a
            // locked ledger row and returns nothing.
            return candadoLibro != null && vistaLeeLibro
                ? $" AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores mp WHERE mp.IdMovimientoProveedor = {aliasVista}.IdMovimiento{candadoLibro})"
                : CandadoCuentasPagar.Niega;
        }

        /// <summary>
        /// Un candado vacío se sustituye por <see cref="Niega"/>, para que la consulta no quede abierta.
        /// </summary>
        public static string NoVacio(string candado)
        {
            // Null and empty are handled alike, so a missing lock never leaves the query open.
            if (!string.IsNullOrEmpty(candado))
                return candado;

            return CandadoCuentasPagar.Niega;
        }
    }
}

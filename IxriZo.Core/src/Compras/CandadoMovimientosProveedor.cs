namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Los candados de tienda que cuelgan del libro de movimientos de proveedor para las lecturas que salen de él:
    /// el estado de cuenta, el saldo, el memorándum y las cuentas por pagar.
    /// </summary>
    public static class CandadoMovimientosProveedor
    {
        /// <summary>
        /// El renglón atado a la consulta por el id de su movimiento.
        /// </summary>
        public static string RenglonPorId(bool restringido, string colIdMovimiento, string libro)
        {
            if (!restringido)
                return string.Empty;

            // NoVacio makes an empty ledger lock deny the row instead of matching every movement
            // with that id.
            return " AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores mp WHERE mp.IdMovimientoProveedor = " +
                colIdMovimiento + CandadoCuentasPagar.NoVacio(libro) + ")";
        }

        /// <summary>
        /// Un pago a proveedor, visible sólo si su abono en el libro pasa el candado.
        /// </summary>
        public static string PagoAsentado(bool restringido, string colIdPago, string libro, bool libroLigaPago)
        {
            if (!restringido)
                return string.Empty;

            // Without a payment link in the ledger no Abono can be found, so the payment is denied
            // outright.
            if (!libroLigaPago)
                return CandadoCuentasPagar.Niega; // el libro no liga pagos

            return $" AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores mp WHERE mp.IdPagoProveedor = {colIdPago} AND mp.TipoMovimiento = N'Abono'{CandadoCuentasPagar.NoVacio(libro)})";
        }

        /// <summary>
        /// Una nota de crédito del proveedor por folio, visible sólo si su renglón en el libro pasa el candado.
        /// </summary>
        public static string NotaAsentada(bool restringido, string colIdProveedor, string colFolio, string libro, bool libroTraeConcepto)
        {
            if (!restringido)
                return string.Empty;

            // A note is found by Concepto and Referencia; a ledger without Concepto cannot match
            // it, so the note is denied.
            if (!libroTraeConcepto)
                return CandadoCuentasPagar.Niega; // no podía traer la NC — libro sin concepto

            return $" AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores mp WHERE mp.IdProveedor = {colIdProveedor} AND mp.Concepto = N'{nameof(TipoMovimientoProveedor.NotaCredito)}' AND mp.Referencia = {colFolio}{CandadoCuentasPagar.NoVacio(libro)})";
        }

        /// <summary>
        /// Una compra por id, visible sólo si pasa el candado de compras.
        /// </summary>
        public static string CompraPorId(bool restringido, string colIdCompra, string compras)
        {
            if (!restringido)
                return string.Empty;

            return " AND EXISTS (SELECT 1 FROM dbo.Compras c WHERE c.IdCompra = " + colIdCompra + CandadoCuentasPagar.NoVacio(compras) + ")";
        }

        /// <summary>
        /// El importe con el signo que le toca al renglón: según su concepto cuando el libro lo trae, y si no,
        /// sólo por <c>Cargo</c>/<c>Abono</c>.
        /// </summary>
        public static string ImporteConSigno(bool tieneConcepto)
        {
            // Without Concepto only Cargo adds and Abono subtracts; any other TipoMovimiento
            // counts zero, and a NULL Monto counts zero.
            if (!tieneConcepto)
                return "CASE WHEN mp.TipoMovimiento = N'" + nameof(TipoMovimientoProveedor.Cargo) + "' THEN ISNULL(mp.Monto, 0) WHEN mp.TipoMovimiento = N'" + nameof(TipoMovimientoProveedor.Abono) + "' THEN -ISNULL(mp.Monto, 0) ELSE 0 END";

            return CuentasPagarSaldoCalculo.ExpresionSaldoSql("mp.Concepto", "mp.TipoMovimiento", "mp.Monto");
        }

        /// <summary>
        /// El saldo del proveedor <c>@id</c>, sumando sus movimientos activos con el candado del libro anexado.
        /// </summary>
        public static string ConsultaSaldo(bool tieneConcepto, string libro)
        {
            // ISNULL around SUM makes a supplier with no active movements read 0.00 rather than
            // NULL. A null ledger lock appends nothing and leaves the balance unlocked, unlike
            // NoVacio.
            return $"SELECT CAST(ISNULL(SUM({ImporteConSigno(tieneConcepto)}), 0) AS DECIMAL(18,2))" +
                " FROM dbo.MovimientosProveedores mp" +
                " WHERE mp.IdProveedor = @id AND ISNULL(mp.Activo, 1) = 1" + (libro ?? string.Empty);
        }
    }
}

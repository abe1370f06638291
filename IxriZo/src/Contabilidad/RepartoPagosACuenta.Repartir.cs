using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

internal sealed partial class RepartoPagosACuenta
{
    /// <summary>
    /// Reparte el remanente de un pago entre los documentos que su proveedor aún debe (compras y
    /// notas con IVA), del más viejo al más reciente. Solo entran los de la razón social que pagó;
    /// una compra o nota sin póliza desde la fecha de inicio bloquea el pago.
    /// </summary>
    internal Resultado Repartir(int idPago, DateTime fecha, decimal remanente,
        IReadOnlyDictionary<int, decimal> cuadreReparto, Func<int?> razonDeQuienPago)
    {
        if (remanente <= 0m || !_proveedorDePago.TryGetValue(idPago, out int idProveedor)) return Resultado.Nada;
        var dp = Datos(idProveedor);
        int? razon = _o.RazonSocial ? razonDeQuienPago() : null;
        string? bloqueo = null;
        var documentos = new List<DocumentoPorPagar>();

        foreach (var c in dp.Compras.Where(x => x.Fecha.Date <= fecha.Date && !x.EnOtraMoneda))
        {
            if (razon is not null && c.IdRazonSocial is not null && c.IdRazonSocial != razon) continue;
            decimal iva = c.IvaPendiente;
            string cuenta = c.Cuenta;
            if (c.IdPoliza is null)
            {
                // La compra que se registra en esta misma corrida trae su IVA pendiente calculado.
                if (_porRegistrar.TryGetValue(c.Id, out var pendiente)) { iva = pendiente.Iva; cuenta = pendiente.Cuenta; }
                else if (c.Fecha.Date >= _inicioCompras.Date)
                {
                    bloqueo ??= $"La compra {c.Folio} (del {c.Fecha:dd/MM/yyyy}) todavía no tiene su póliza: contabilícela " +
                                "primero; repartirle el pago antes dejaría su IVA pendiente sin acreditar.";
                    continue;
                }
            }
            decimal pagadoAntes = PagadoDeCompra(dp, c.Id, idPago, fecha)
                + (cuadreReparto.TryGetValue(c.Id, out var propio) ? propio : 0m);
            documentos.Add(new DocumentoPorPagar(PagoACuentaPlan.TipoCompra, c.Id, c.Folio, c.Fecha, c.Total,
                pagadoAntes, iva, string.IsNullOrWhiteSpace(cuenta) ? _cuentaIvaPendienteRol : cuenta));
        }

        foreach (var n in dp.Notas.Where(x => x.Fecha.Date <= fecha.Date && x.Id <= int.MaxValue))
        {
            if (razon is not null && n.IdRazonSocial is not null && n.IdRazonSocial != razon) continue;
            // Desde la fecha de inicio de las notas, una nota sin póliza espera a la suya.
            if (n.IdPoliza is null && _inicioNotas is { } inicio && n.Fecha.Date >= inicio.Date)
            {
                bloqueo ??= $"La nota {Folio(n.Referencia, (int)n.Id)} (del {n.Fecha:dd/MM/yyyy}) todavía no tiene su póliza: " +
                            "contabilícela primero.";
                continue;
            }
            int id = (int)n.Id;
            decimal pagadoAntes = _repartido.Where(k => k.Key.Item2 == "NOTA" && k.Key.Item3 == id && k.Key.Item1 != idPago)
                .Sum(k => k.Value);
            documentos.Add(new DocumentoPorPagar("NOTA", id, Folio(n.Referencia, id), n.Fecha, n.Monto,
                pagadoAntes, n.IvaPendiente, string.IsNullOrWhiteSpace(n.Cuenta) ? _cuentaIvaPendienteRol : n.Cuenta));
        }

        if (bloqueo is not null) return new Resultado(Array.Empty<(DocumentoPorPagar, decimal)>(), bloqueo, null);
        return new Resultado(PagoACuentaPlan.Repartir(remanente, documentos), null, null);
    }

    /// <summary>Compras, notas y pagos aplicados del proveedor, leídos una vez por proveedor; lo
    /// ya repartido de sus pagos se suma a lo anotado.</summary>
    private DatosProveedor Datos(int idProveedor)
    {
        if (_datos.TryGetValue(idProveedor, out var dp)) return dp;
        _datos[idProveedor] = dp = new DatosProveedor();
        void Leer(string sql, Action<SqlDataReader> fila)
        {
            using var c = new SqlCommand(sql, _cnn, _trx) { CommandTimeout = 120 };
            c.Parameters.AddWithValue("@prov", idProveedor);
            c.Parameters.AddWithValue("@cIva", "IVA pendiente de acreditar");
            c.Parameters.AddWithValue("@mC", "Compras");
            c.Parameters.AddWithValue("@oC", "Compra");
            c.Parameters.AddWithValue("@mP", "Proveedores");
            c.Parameters.AddWithValue("@oP", "PagoProveedor");
            c.Parameters.AddWithValue("@tn", "CargoProveedorIva");
            c.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = _hasta.Date;
            using var r = c.ExecuteReader();
            while (r.Read()) fila(r);
        }
        Leer(PagoACuentaSql.ComprasDelProveedor(_o), r => dp.Compras.Add(new Compra(Convert.ToInt32(r["IdCompra"]),
            Folio(TextoONulo(r["Folio"]), Convert.ToInt32(r["IdCompra"])), Convert.ToDateTime(r["Fecha"]), DecimalOCero(r["Total"]),
            Convert.ToBoolean(r["EnOtraMoneda"]), EnteroONulo(r["IdPoliza"]), EnteroONulo(r["IdRazonSocial"]),
            DecimalOCero(r["IvaPendiente"]), TextoONulo(r["CuentaPendiente"]))));
        Leer(PagoACuentaSql.PagadoDeCompras(_op), r => dp.Pagado.Add(new PagoPorFactura(Convert.ToInt32(r["IdPago"]),
            Convert.ToInt32(r["IdCompra"]), DecimalOCero(r["Aplicado"]), Convert.ToDateTime(r["Fecha"]),
            Convert.ToBoolean(r["Cancelado"]), Convert.ToBoolean(r["ConPoliza"]))));
        if (_o.Notas)
            Leer(PagoACuentaSql.NotasDelProveedor(_o), r => dp.Notas.Add(new Nota(Convert.ToInt64(r["IdMov"]),
                Convert.ToDateTime(r["Fecha"]), DecimalOCero(r["Monto"]), DecimalOCero(r["Iva"]), TextoONulo(r["Referencia"]),
                EnteroONulo(r["IdPoliza"]), EnteroONulo(r["IdRazonSocial"]), DecimalOCero(r["IvaPendiente"]),
                TextoONulo(r["CuentaPendiente"]))));
        // Lo repartido antes a las notas del proveedor (el de las compras del rango ya se leyó).
        Leer(PagoACuentaSql.RepartidoDelProveedor, r =>
        {
            string tipo = r["Tipo"]?.ToString() ?? "";
            if (tipo == PagoACuentaPlan.TipoCompra) return;
            var k = (Convert.ToInt32(r["IdPago"]), tipo, Convert.ToInt32(r["IdDocumento"]));
            _repartido[k] = (_repartido.TryGetValue(k, out var a) ? a : 0m) + DecimalOCero(r["Monto"]);
        });
        return dp;
    }
}

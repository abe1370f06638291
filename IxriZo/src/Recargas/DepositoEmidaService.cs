using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Recargas;
using IxriZo.Recargas.Models;
using IxriZo.Sincronizacion;

namespace IxriZo.Recargas;

/// <summary>
/// Avisos al proveedor de los depósitos de las <b>compras de saldo propio</b>. Independiente de la venta de recargas: otro flujo y otra tabla.
/// El aviso sale con <c>SubmitPaymentNotificationExt</c> y su estado se consulta después.
/// </summary>
public sealed class DepositoEmidaService
{
    public const string EstatusEnRevision = "SUBMITTED";        // el proveedor lo recibió y lo pasa a la aplicación (15 min a 1 h)
    public const string EstatusNoAceptado = "NO ACEPTADO";      // el proveedor no lo aceptó: revisar y reintentar
    public const string EstatusYaAvisado = "YA AVISADO";        // duplicado: el proveedor ya tenía este aviso

    private readonly EmidaSoapClient cliente;
    private readonly EmidaOptions opciones;
    private readonly string cadenaConexion;
    private readonly IRecargaLogger logger;

    public DepositoEmidaService(EmidaSoapClient cliente, EmidaOptions opciones, string? connectionString = null, IRecargaLogger? logger = null)
    {
        this.cliente = cliente;
        this.opciones = opciones;
        // An empty or whitespace connection string falls back to the active connection from
        // ConexionRouter.
        cadenaConexion = string.IsNullOrWhiteSpace(connectionString) ? ConexionRouter.CadenaActiva() : connectionString;
        this.logger = logger ?? new NullRecargaLogger();
    }

    public static DepositoEmidaService ConBitacora(EmidaOptions opciones, System.Net.Http.HttpClient? http = null, string? connectionString = null)
    {
        // The same logger goes to both the SOAP client and the service, so both write to one log.
        var log = (IRecargaLogger)new RecargaLoggerAdapter(new Logger());
        return new DepositoEmidaService(new EmidaSoapClient(opciones, http, log), opciones, connectionString, log);
    }

    /// <summary>El catálogo de bancos y tipos de depósito que da el proveedor.</summary>
    public async Task<CatalogoDepositos> CatalogoAsync(CancellationToken ct = default)
        => DepositoEmida.LeerCatalogo(await cliente.SubmitPaymentNotificationUtilAsync(ct).ConfigureAwait(false));

    /// <summary>
    /// Avisa un depósito. El importe y la fecha salen de la compra ya guardada —no se confía en capturarlos otra vez— y la referencia
    /// se valida y se normaliza antes de enviarla.
    /// Si el aviso ya fue rechazado (NO ACEPTADO) se puede volver a enviar con la referencia corregida: el duplicado que responde EMIDA
    /// es la orden RECHAZADA, no un aviso guardado, y se trata como rechazo y no como "ya avisado".
    /// </summary>
    public async Task<Resultado> AvisarAsync(int idCompraSaldo, Captura c, int? idUsuario, CancellationToken ct = default)
    {
        if (!opciones.CredencialesCompletas)
            return new Resultado(false, opciones.FaltanCredenciales());
        if (c.TipoFactura is not ("INV" or "NINV"))
            return new Resultado(false, "Falta el tipo de factura de los depósitos (INV o NINV): lo captura el contador en la configuración de recargas.");

        // Importe and Fecha come from the stored purchase, not from the capture.
        var compra = LeerCompra(idCompraSaldo);
        if (compra is null)
            return new Resultado(false, "No se encontró la compra de saldo.");
        // Cancelled purchases are never notified.
        if (compra.Value.Cancelado)
            return new Resultado(false, $"La compra de saldo {compra.Value.Folio} está cancelada: no se avisa al proveedor.");

        var previo = AvisoDe(idCompraSaldo);
        // The test must accept the same states that the UPDATE in GuardarAviso overwrites;
        // otherwise a resend could be allowed here and then never saved.
        var previoRechazado = previo is not null && (previo.Estatus == EstatusNoAceptado || DepositoEmida.EsRechazo(previo.Estatus));
        if (previo is not null && (!previoRechazado))
            return new Resultado(false, $"La compra {compra.Value.Folio} ya se avisó al proveedor ({previo.Estatus}{(previo.PaymentRequestId.Length > 0 ? ", solicitud " + previo.PaymentRequestId : string.Empty)}).");

        var problemaReferencia = DepositoEmida.ValidarReferencia(c.Referencia, c.Tipo);
        if (problemaReferencia.Length > 0) return new Resultado(false, problemaReferencia);

        if (c.Tipo.TransferAccount)
        {
            var problemaCuenta = DepositoEmida.ValidarCuenta(c.CuentaOrigen, c.EsClabe);
            if (problemaCuenta.Length > 0) return new Resultado(false, problemaCuenta);
        }

        var referencia = DepositoEmida.Referencia(c.Referencia, c.Tipo);

        // The terminal lock is taken only after every local check has passed, so an invalid
        // capture never blocks another register. When the lock is busy, nothing is sent and
        // nothing is saved.
        await using var candado = await CandadoTerminalEmida.TomarAsync(opciones.TerminalId, 10000, null, ct).ConfigureAwait(false);
        if (candado.Resultado == CandadoTerminalEmida.Estado.Ocupado)
            return new Resultado(false, "En este momento otra caja está procesando una recarga con esta terminal del proveedor. La recarga no se envió ni se cobró; intente en unos segundos."
                .Replace("recarga", "operación", StringComparison.Ordinal));

        EmidaSoapClient.RespuestaAvisoDeposito respuesta;
        try
        {
            respuesta = await cliente.SubmitPaymentNotificationExtAsync(
                compra.Value.Importe,
                compra.Value.Fecha,
                referencia,
                c.Tipo.BankId,
                c.TipoFactura,
                c.Tipo.Code,
                c.Tipo.TransferAccount ? DepositoEmida.TipoCuenta(c.EsClabe) : null,
                c.Tipo.TransferAccount ? new string((c.CuentaOrigen ?? string.Empty).Where(char.IsDigit).ToArray()) : null,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Error($"[Depósitos] El aviso de la compra {compra.Value.Folio} no tuvo respuesta.", ex);
            return new Resultado(false, "El proveedor no contestó el aviso, así que no se sabe si lo recibió. " +
                "No se guardó nada: vuelva a avisarlo; si el proveedor ya lo tenía, contesta que está duplicado y queda como «ya avisado».");
        }

        // All later decisions read this parsed result: accepted, duplicate, request number and
        // reason.
        var fecha = DepositoEmida.Respuesta(respuesta.ResponseCode, respuesta.ResponseMessage, respuesta.PaymentRequestId);

        // El duplicado es la orden ya RECHAZADA: no es un aviso recibido, y se le avisa de nuevo con la referencia corregida.
        if (fecha.Duplicado && previoRechazado)
            return new Resultado(false, $"El proveedor ya tiene un depósito con la referencia {referencia} y es el que RECHAZÓ{(previo!.Motivo.Length > 0 ? " (" + previo.Motivo + ")" : string.Empty)}. " +
                $"Revise la referencia del comprobante del banco y vuelva a avisarlo con la correcta, o cancele la compra de saldo.");

        // Duplicado con número de solicitud: se guarda como en revisión. Un duplicado sin número queda como ya avisado.
        var estatus = (fecha.Aceptado || (fecha.Duplicado && fecha.PaymentRequestId.Length > 0)) ? EstatusEnRevision : (fecha.Duplicado ? EstatusYaAvisado : EstatusNoAceptado);
        // Only the last four digits of the source account are stored.
        GuardarAviso(idCompraSaldo, fecha.PaymentRequestId, c.Tipo, c.TipoFactura, referencia, c.Tipo.TransferAccount ? DepositoEmida.UltimosCuatro(c.CuentaOrigen) : null, estatus, fecha.Motivo, idUsuario);

        return fecha.Aceptado
            ? new Resultado(true, $"El proveedor recibió el aviso del depósito de la compra {compra.Value.Folio}. Número de solicitud: {fecha.PaymentRequestId}. " +
                "La aplicación tarda de 15 minutos a una hora; el estado se consulta solo.")
            : new Resultado(false, fecha.Motivo);
    }

    /// <summary>Consulta (una sola por corrida y por terminal) los depósitos enviados y actualiza lo que respondió el proveedor. Nunca reenvía.</summary>
    public async Task<IReadOnlyList<Cambio>> ActualizarEstadosAsync(CancellationToken ct = default)
    {
        // When this terminal has nothing in revision, the provider is not called at all.
        if (!opciones.CredencialesCompletas || !HayEnRevision())
            return Array.Empty<Cambio>();

        // Polling shares the terminal lock with notifications. A busy lock skips this run and
        // returns no changes instead of waiting.
        await using var candado = await CandadoTerminalEmida.TomarAsync(opciones.TerminalId, 10000, null, ct).ConfigureAwait(false);
        if (candado.Resultado == CandadoTerminalEmida.Estado.Ocupado)
            return Array.Empty<Cambio>();

        // A new invoice number is taken on every poll, sent zero-padded to nine digits: 42 becomes
        // "000000042".
        var factura = new InvoiceManager(opciones.TerminalId).GetNextInvoice();
        var respuesta = await cliente.EstadoDepositosAsync(factura.ToString("D9", CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
        return AplicarEstados(DepositoEmida.LeerEstado(respuesta));
    }

    /// <summary>Los datos de la compra para mandar el aviso: el importe y la fecha se leen de la tabla y no se confía en el cliente.</summary>
    internal (decimal Importe, DateTime Fecha, bool Cancelado, string Folio)? LeerCompra(int idCompraSaldo)
    {
        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        using var cmd = new SqlCommand("SELECT Importe, Fecha, CAST(Cancelado AS BIT), Folio FROM dbo.ComprasSaldoRecargas WHERE IdCompraSaldo = @id", cn);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCompraSaldo;
        using var dr = cmd.ExecuteReader();
        // The CAST to BIT lets GetBoolean read Cancelado whatever its column type. A missing
        // compra returns null.
        return dr.Read() ? (dr.GetDecimal(0), dr.GetDateTime(1), dr.GetBoolean(2), dr.GetString(3)) : null;
    }

    /// <summary>True si la tabla de avisos ya está creada en esta base.</summary>
    public bool TablaDisponible()
    {
        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        return Existe(cn);
    }

    public Aviso? AvisoDe(int idCompraSaldo)
        => AvisosDe([idCompraSaldo]).TryGetValue(idCompraSaldo, out var aviso) ? aviso : null;

    /// <summary>
    /// Los avisos de varias compras en una sola consulta: un solo viaje a la base en vez de uno por fila.
    /// Por lotes para no rebasar el límite de parámetros de SQL Server.
    /// </summary>
    public Dictionary<int, Aviso> AvisosDe(IEnumerable<int> idsCompra)
    {
        var avisos = new Dictionary<int, Aviso>();
        // Duplicate ids are dropped before binding parameters. With an empty list, no connection
        // is opened.
        var ids = idsCompra.Distinct().ToArray();
        if (ids.Length == 0) return avisos;

        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        // A database without the notices table yields no notices, so callers treat every compra as
        // not yet notified.
        if (!Existe(cn)) return avisos;

        // Batches of 500 stay well under the SQL Server limit of 2100 parameters; 1200 ids run as
        // 500, 500 and 200. Each batch uses a new command, so the names restart at @c0.
        foreach (var lote in ids.Chunk(500))
        {
            using var cmd = new SqlCommand { Connection = cn };
            var parametros = new List<string>(lote.Length);
            for (var i = 0; i < lote.Length; i++)
            {
                parametros.Add("@c" + i.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.Add(parametros[i], SqlDbType.Int).Value = lote[i];
            }

            cmd.CommandText = $@"
SELECT a.IdCompraSaldo, ISNULL(a.PaymentRequestId, N''), a.Estatus, ISNULL(a.Motivo, N''), a.FechaAviso
  FROM dbo.EmidaAvisosDeposito a
 WHERE a.IdCompraSaldo IN ({string.Join(", ", parametros)});";
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) avisos[dr.GetInt32(0)] = new Aviso(dr.GetInt32(0), dr.GetString(1), dr.GetString(2), dr.GetString(3), dr.GetDateTime(4));
        }
        return avisos;
    }

    public bool HayEnRevision()
    {
        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        // Without the table there is never anything in revision, so polling does nothing.
        if (!Existe(cn)) return false;
        using var cmd = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.EmidaAvisosDeposito WHERE Estatus = @e AND TerminalId = @t) THEN 1 ELSE 0 END", cn);
        cmd.Parameters.AddWithValue("@e", EstatusEnRevision);
        // A null TerminalId is matched as an empty string, the same value GuardarAviso stores.
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = opciones.TerminalId ?? string.Empty;
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    internal void GuardarAviso(int idCompraSaldo, string paymentRequestId, TipoDeposito tipo, string tipoFactura, string referencia, string? cuentaOrigen4, string estatus,
        string motivo, int? idUsuario)
    {
        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        // Updates the row only while it is in a rejected state (NO ACEPTADO, REJECT…, RECHAZ…), so
        // a resend overwrites the rejection and clears FechaEstatus. It inserts only when the
        // compra has no row at all. A row still in revision or marked as already notified is left
        // untouched and nothing is raised. UPDLOCK and HOLDLOCK hold the key range from the UPDATE
        // through the EXISTS check, so two concurrent saves cannot both insert.
        using var cmd = new SqlCommand($@"
UPDATE dbo.EmidaAvisosDeposito WITH (UPDLOCK, HOLDLOCK)
   SET TerminalId = @t, PaymentRequestId = NULLIF(@pr, N''), BancoEmida = @b, TipoDeposito = @td, TipoFactura = @tf, Referencia = @r,
       CuentaOrigen = @co, Estatus = @e, Motivo = NULLIF(@m, N''), FechaAviso = {HorarioSistema.SqlAhora()}, FechaEstatus = NULL, IdUsuario = @u
 WHERE IdCompraSaldo = @c AND (Estatus = N'{EstatusNoAceptado}' OR Estatus LIKE N'REJECT%' OR Estatus LIKE N'RECHAZ%');
IF @@ROWCOUNT = 0 AND NOT EXISTS (SELECT 1 FROM dbo.EmidaAvisosDeposito WHERE IdCompraSaldo = @c)
    INSERT INTO dbo.EmidaAvisosDeposito (IdCompraSaldo, TerminalId, PaymentRequestId, BancoEmida, TipoDeposito, TipoFactura, Referencia,
                                         CuentaOrigen, Estatus, Motivo, FechaAviso, IdUsuario)
    VALUES (@c, @t, NULLIF(@pr, N''), @b, @td, @tf, @r, @co, @e, NULLIF(@m, N''), {HorarioSistema.SqlAhora()}, @u);", cn);
        cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCompraSaldo;
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = opciones.TerminalId ?? string.Empty;
        cmd.Parameters.Add("@pr", SqlDbType.NVarChar, 20).Value = paymentRequestId ?? string.Empty;
        cmd.Parameters.Add("@b", SqlDbType.NVarChar, 10).Value = tipo.BankId;
        cmd.Parameters.Add("@td", SqlDbType.NVarChar, 40).Value = tipo.Code;
        cmd.Parameters.Add("@tf", SqlDbType.NVarChar, 4).Value = tipoFactura;
        cmd.Parameters.Add("@r", SqlDbType.NVarChar, 64).Value = referencia;
        cmd.Parameters.Add("@co", SqlDbType.NVarChar, 4).Value = (object?)cuentaOrigen4 ?? DBNull.Value;
        cmd.Parameters.Add("@e", SqlDbType.NVarChar, 20).Value = estatus;
        // Motivo is cut to the 250-character column.
        cmd.Parameters.Add("@m", SqlDbType.NVarChar, 250).Value = motivo.Length > 250 ? motivo[..250] : motivo;
        cmd.Parameters.Add("@u", SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Aplica los estados de la respuesta. Actualiza por el número de solicitud (único de EMIDA) y pendientes: lo final no se vuelve a tocar.</summary>
    internal IReadOnlyList<Cambio> AplicarEstados(IReadOnlyList<EstadoDeposito> estados)
    {
        var cambios = new List<Cambio>();
        if (estados.Count == 0) return cambios;

        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        if (!Existe(cn)) return cambios;

        // Only final states are applied. The WHERE on SUBMITTED means a notice that already
        // reached a final state is never overwritten. OUTPUT reports only rows that actually
        // changed, so unknown request ids or repeated statuses add no Cambio.
        foreach (var estado in estados.Where(x => x.Final))
        {
            using var cmd = new SqlCommand($@"
UPDATE a SET Estatus = @e, Motivo = NULLIF(@m, N''), FechaEstatus = {HorarioSistema.SqlAhora()}
OUTPUT inserted.IdCompraSaldo, c.Folio
  FROM dbo.EmidaAvisosDeposito a JOIN dbo.ComprasSaldoRecargas c ON c.IdCompraSaldo = a.IdCompraSaldo
 WHERE a.PaymentRequestId = @pr AND a.Estatus = N'{EstatusEnRevision}';", cn);
            // Estatus and Motivo are cut to their column sizes (20 and 250) so an overlong
            // provider text cannot make the UPDATE fail.
            cmd.Parameters.Add("@e", SqlDbType.NVarChar, 20).Value = estado.Estatus.Length > 20 ? estado.Estatus[..20] : estado.Estatus;
            cmd.Parameters.Add("@m", SqlDbType.NVarChar, 250).Value = estado.Motivo.Length > 250 ? estado.Motivo[..250] : estado.Motivo;
            cmd.Parameters.Add("@pr", SqlDbType.NVarChar, 20).Value = estado.RequestId;
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                cambios.Add(new Cambio(dr.GetInt32(0), dr.GetString(1), estado.RequestId, estado.Estatus, estado.Motivo));
        }
        return cambios;
    }

    /// <summary>Avisos que el proveedor rechazó de compras que SIGUEN vigentes: el cajero debe reenviarlos con la referencia corregida.</summary>
    public List<Cambio> RechazadosVigentes()
    {
        var lista = new List<Cambio>();
        using var cn = new SqlConnection(cadenaConexion);
        cn.Open();
        if (!Existe(cn)) return lista;
        using var cmd = new SqlCommand(@"
SELECT a.IdCompraSaldo, c.Folio, ISNULL(a.PaymentRequestId, N''), a.Estatus, ISNULL(a.Motivo, N'')
  FROM dbo.EmidaAvisosDeposito a JOIN dbo.ComprasSaldoRecargas c ON c.IdCompraSaldo = a.IdCompraSaldo
 WHERE (a.Estatus LIKE N'REJECT%' OR a.Estatus LIKE N'RECHAZ%') AND c.Cancelado = 0
 ORDER BY a.FechaEstatus;", cn);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
            lista.Add(new Cambio(dr.GetInt32(0), dr.GetString(1), dr.GetString(2), dr.GetString(3), dr.GetString(4)));
        return lista;
    }

    private static bool Existe(SqlConnection cn)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.EmidaAvisosDeposito', N'U') IS NULL THEN 0 ELSE 1 END", cn);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    public sealed record Aviso(int IdCompraSaldo, string PaymentRequestId, string Estatus, string Motivo, DateTime FechaAviso);

    public sealed record Captura(TipoDeposito Tipo, string Referencia, string TipoFactura, string CuentaOrigen, bool EsClabe);

    public sealed record Resultado(bool Aceptado, string Mensaje);

    public sealed record Cambio(int IdCompraSaldo, string Folio, string PaymentRequestId, string Estatus, string Motivo);
}

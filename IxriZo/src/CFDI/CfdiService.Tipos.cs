/*
 * Declares the data shapes passed between the CFDI service and its callers for payment
 * complements, credit notes and saved complements, together with two schema helpers and a helper
 * for SAT timing rejections. AsegurarEsquemaVariosPagos runs as a standalone, repeatable migration
 * on its own connection. GuardarFormaCatalogoEncabezado runs inside a caller's transaction and
 * writes to the column that migration may add. Most nested types are immutable carriers with
 * init-only properties and non-null string defaults; the few derived values (Estado, HayQueAvisar,
 * SinAbono, Exitoso) are computed on each read. CfdiVentanaTimbrado classifies an error text as a
 * 72-hour window rejection and then asks the user through a modal dialog whether to move the
 * document date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    internal sealed partial class CfdiService
    {
        /// <summary>
        /// Created together with each CfdiService instance; it is the IxriZo.Fiscal type, not this
        /// class, despite the similar name.
        /// </summary>
        private readonly IxriZo.Fiscal.CFDIService _timbradoFiscal = new();

        /// <summary>
        /// Copies the catalog payment-form id onto the complement header inside the caller's
        /// transaction. It silently does nothing when there is no id to write or when PagosCFDI
        /// lacks the column, so older schemas keep working.
        /// </summary>
        private static void GuardarFormaCatalogoEncabezado(SqlConnection cnn, SqlTransaction trx, int idPagoCfdi, int idFormaPago)
        {
            // Zero or negative ids leave the header as it was, which is NULL for rows that existed
            // before AsegurarEsquemaVariosPagos added the column.
            if (idFormaPago <= 0)
                return;

            // The column check passes the same transaction so that it can run on a connection that
            // has a pending transaction.
            if (!ExisteColumna("PagosCFDI", "IdFormaPago", trx))
                return;

            // Both cnn and trx are required: with SqlClient, a command on a connection with a
            // pending local transaction throws unless it is enlisted in that transaction.
            using var cmd = new SqlCommand("UPDATE dbo.PagosCFDI SET IdFormaPago = @forma WHERE IdPagoCFDI = @id",
                cnn, trx);
            cmd.Parameters.AddWithValue("@forma", idFormaPago);
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Idempotent migration: every statement is guarded by OBJECT_ID or COL_LENGTH, so a second
        /// run changes nothing. It uses its own connection and no transaction, so a failure partway
        /// can leave some columns added and others not.
        /// </summary>
        private static void AsegurarEsquemaVariosPagos()
        {
            try
            {
                // A fresh connection keeps this DDL outside any business transaction the caller
                // may hold.
                using var cnn = SqlConnectionFactory.OpenNew($"{nameof(AsegurarEsquemaVariosPagos)}");
                // Creates PagosCFDIPago when it is missing and adds IdFormaPago to it and to
                // PagosCFDI. When PagosCFDIDetalle exists, it also adds the link to PagosCFDIPago
                // and the parcialidad and balance columns. Every added column is NULL-able so
                // existing rows stay valid, and PagosCFDI and PagosCFDIDetalle are only altered,
                // never created.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PagosCFDIPago', N'U') IS NULL
CREATE TABLE dbo.PagosCFDIPago (
    IdPagoCFDIPago      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PagosCFDIPago_Aux PRIMARY KEY,
    IdPagoCFDI          INT           NOT NULL,
    Orden               INT           NOT NULL CONSTRAINT DF_PagosCFDIPago_Orden_Aux      DEFAULT(1),
    FechaPago           DATETIME      NOT NULL,
    FormaPago           NVARCHAR(3)   NOT NULL,
    Moneda              NVARCHAR(3)   NOT NULL CONSTRAINT DF_PagosCFDIPago_Moneda_Aux     DEFAULT('MXN'),
    TipoCambio          DECIMAL(18,6) NOT NULL CONSTRAINT DF_PagosCFDIPago_TipoCambio_Aux DEFAULT(1),
    Monto               DECIMAL(18,2) NOT NULL CONSTRAINT DF_PagosCFDIPago_Monto_Aux      DEFAULT(0),
    NumOperacion        NVARCHAR(100) NULL,
    RfcEmisorCtaOrd     NVARCHAR(20)  NULL,
    NomBancoOrdExt      NVARCHAR(300) NULL,
    CtaOrdenante        NVARCHAR(50)  NULL,
    RfcEmisorCtaBen     NVARCHAR(20)  NULL,
    CtaBeneficiario     NVARCHAR(50)  NULL,
    FechaRegistro       DATETIME      NOT NULL CONSTRAINT DF_PagosCFDIPago_FechaReg_Aux   DEFAULT(GETDATE())
);

IF OBJECT_ID(N'dbo.PagosCFDIPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCFDIPago','IdFormaPago') IS NULL
    ALTER TABLE dbo.PagosCFDIPago ADD IdFormaPago INT NULL;

IF OBJECT_ID(N'dbo.PagosCFDI', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCFDI','IdFormaPago') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD IdFormaPago INT NULL;

IF OBJECT_ID(N'dbo.PagosCFDIDetalle', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosCFDIDetalle','IdPagoCFDIPago') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD IdPagoCFDIPago INT NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','NumParcialidad') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD NumParcialidad INT NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','ImpSaldoAnt') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD ImpSaldoAnt DECIMAL(18,2) NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','ImpSaldoInsoluto') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD ImpSaldoInsoluto DECIMAL(18,2) NULL;
END", cnn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and swallowed, so callers continue whether or
                // not the schema was updated.
                AppLogger.Debug($"[CfdiService.AsegurarEsquemaVariosPagos] {ex.Message}");
            }
        }

        #region CompacteR

        /// <summary>
        /// Immutable summary of a cash-register posting; the warnings list is stored as the same
        /// reference that was passed in.
        /// </summary>
        internal sealed class ResultadoCajaComplemento
        {
            public ResultadoCajaComplemento(int movimientos, decimal total, List<string> avisos,
                bool cajaCerrada)
            {
                Movimientos = movimientos;
                Total = total;
                Avisos = avisos;
                CajaCerrada = cajaCerrada;
            }

            public int Movimientos { get; }
            public decimal Total { get; }
            public List<string> Avisos { get; }
            public bool CajaCerrada { get; }

            /// <summary>
            /// Example: no warnings and an open register give false, while a closed register alone
            /// gives true.
            /// </summary>
            public bool HayQueAvisar => Avisos.Count > 0 || CajaCerrada;
        }

        /// <summary>
        /// One invoice covered by one payment of a saved complement, with the balances recorded for
        /// that parcialidad.
        /// </summary>
        internal sealed class ComplementoRenglonAmparado
        {
            public int OrdenPago { get; init; }
            public DateTime FechaPago { get; init; }
            public string FormaPago { get; init; } = string.Empty;
            public int IdFactura { get; init; }
            public string FolioFactura { get; init; } = string.Empty;
            public int NumParcialidad { get; init; }
            public decimal ImpSaldoAnt { get; init; }
            public decimal ImpPagado { get; init; }
            public decimal ImpSaldoInsoluto { get; init; }
        }

        /// <summary>
        /// Read model of a stored complement: the header, its payments and the invoice rows each
        /// payment covered.
        /// </summary>
        internal sealed class ComplementoGuardado
        {
            // Quién es quién.
            public int IdPagoCfdi { get; init; }
            public int IdCliente { get; init; }
            public string ClienteNombre { get; init; } = string.Empty;

            public string Serie { get; init; } = string.Empty;
            public string Folio { get; init; } = string.Empty;
            public string Uuid { get; init; } = string.Empty;
            public DateTime FechaComprobante { get; init; }
            public DateTime? FechaTimbrado { get; init; }

            // Estado.
            public string Estatus { get; init; } = string.Empty;
            public bool Cancelada { get; init; }
            public string EstatusCancelacion { get; init; } = string.Empty;

            /// <summary>
            /// Cancellation wins over the UUID check. A cancelled record with a real UUID reports
            /// Cancelado, and a non-cancelled record without a real UUID reports Pendiente.
            /// </summary>
            public EstadoComplemento Estado
            {
                get
                {
                    if (Cancelada)
                        return EstadoComplemento.Cancelado;
                    return TieneUuidReal ? EstadoComplemento.Timbrado : EstadoComplemento.Pendiente;
                }
            }

            /// <summary>
            /// Hay UUID real en el complemento.
            /// </summary>
            public bool TieneUuidReal => EsUuidReal(Uuid);

            public decimal MontoTotal { get; init; }

            public List<ComplementoPagoInput> Pagos { get; init; } = new();

            // Quién amparaba cada parcialidad y con qué saldos.
            public List<ComplementoRenglonAmparado> Renglones { get; init; } = new();

            public string? Error { get; init; }
        }

        /// <summary>
        /// Optional bank details of one payment; empty strings rather than nulls mean "not
        /// captured".
        /// </summary>
        private sealed class DatosBancariosPago
        {
            public string NumOperacion { get; init; } = string.Empty;
            public string RfcEmisorCtaOrd { get; init; } = string.Empty;
            public string NomBancoOrdExt { get; init; } = string.Empty;
            public string CtaOrdenante { get; init; } = string.Empty;
            public string RfcEmisorCtaBen { get; init; } = string.Empty;
            public string CtaBeneficiario { get; init; } = string.Empty;
        }

        /// <summary>
        /// One PagosCFDIPago row. The Moneda and TipoCambio defaults match the table defaults, so
        /// rows read without those values behave like inserted ones.
        /// </summary>
        private sealed class FilaPagoComplemento
        {
            public int IdPagoCFDIPago { get; init; }
            public int Orden { get; init; }
            public DateTime FechaPago { get; init; }
            public int IdFormaPago { get; init; }
            public string FormaPago { get; init; } = string.Empty;
            public string Moneda { get; init; } = "MXN";
            public decimal TipoCambio { get; init; } = 1m;
            public decimal Monto { get; init; }
            public DatosBancariosPago Bancarios { get; init; } = new();
        }

        /// <summary>
        /// One PagosCFDIDetalle row; IdPagoCFDIPago ties it to the FilaPagoComplemento with the
        /// same id.
        /// </summary>
        private sealed class FilaDetalleComplemento
        {
            public int IdPagoCFDIPago { get; init; }
            public int IdFactura { get; init; }
            public string FolioFactura { get; init; } = string.Empty;
            public decimal Monto { get; init; }
            public int NumParcialidad { get; init; }
            public decimal ImpSaldoAnt { get; init; }
            public decimal ImpSaldoInsoluto { get; init; }
        }

        /// <summary>
        /// Amount that a single payment applies to one invoice.
        /// </summary>
        internal sealed class ComplementoFacturaInput
        {
            public int IdFactura { get; init; }
            public decimal Monto { get; init; }
        }

        // ==================================================================
        // NOTAS DE CRÉDITO
        // ==================================================================

        internal sealed class NotaCreditoDetalleInput
        {
            /// <summary>
            /// Per-line credit-note input; the catalog keys and description fall back to fixed
            /// defaults when the caller leaves them unset.
            /// </summary>
            public int IdArticulo { get; init; }
            public string ClaveProdServ { get; init; } = "01010101";
            public string ClaveUnidad { get; init; } = "H87";
            public string Descripcion { get; init; } = "Concepto";
            public decimal CantidadDevolver { get; init; }
            public decimal ValorUnitario { get; init; }
            public decimal DescuentoUnitario { get; init; }
            public decimal IvaUnitario { get; init; }
            public decimal TotalUnitario { get; init; }
        }

        /// <summary>
        /// Monto de una nota de crédito sin partidas.
        /// El monto capturado puede venir con o sin IVA.
        /// </summary>
        internal sealed class NotaCreditoMontoInput
        {
            public decimal Monto { get; init; }
            public bool MontoIncluyeIva { get; init; }
            /// <summary>
            /// Unless the caller supplies a reading, the input carries a Lectura whose message
            /// tells the user the origin invoice's stamped XML was not found and asks for capture
            /// by line items.
            /// </summary>
            public NotaCreditoImporte.Lectura Impuestos { get; init; } =
                new(false, "No se encontró el XML timbrado de la factura origen, así que no se puede saber con qué impuestos se emitió. Capture la nota de crédito por partidas.", "01", null, false);
            /// <summary>
            /// These defaults differ from the per-line ones in NotaCreditoDetalleInput, because an
            /// amount-only note has no article to take keys from.
            /// </summary>
            public string ClaveProdServ { get; init; } = "84111506";
            public string ClaveUnidad { get; init; } = "ACT";
        }

        /// <summary>
        /// Resultado de intentar llevar la devolución de una nota de crédito al saldo
        /// de la cuenta del cliente. Tres salidas distintas:
        /// no hay nada que hacer; ya estaba aplicado; o se movió saldo.
        /// </summary>
        internal readonly struct ResultadoAbonoComplemento
        {
            /// <summary>
            /// Immutable result of applying a credit note to the client balance.
            /// default(ResultadoAbonoComplemento) gives Abonos 0, YaAplicado false and a null
            /// Detalle, so SinAbono reads true.
            /// </summary>
            public ResultadoAbonoComplemento(int abonos, decimal total, bool yaAplicado, string detalle)
            {
                Abonos = abonos;
                Total = total;
                YaAplicado = yaAplicado;
                Detalle = detalle;
            }

            /// <summary>Abonos registrados por ESTA corrida. Cero no es un fallo.</summary>
            public int Abonos { get; }

            /// <summary>Saldo restado de cuentas por cobrar.</summary>
            public decimal Total { get; }

            /// <summary>
            /// La devolución ya se había aplicado antes.
            /// </summary>
            public bool YaAplicado { get; }

            public string Detalle { get; }

            /// <summary>No había saldo que tocar y nada se había aplicado antes.</summary>
            public bool SinAbono => Abonos == 0 && !YaAplicado;
        }

        /// <summary>
        /// Opciones del timbrado de una NC.
        /// </summary>
        private sealed class NotaCreditoOpcionesInput
        {
            /// <summary>
            /// Forma de pago capturada manualmente.
            /// </summary>
            public string? FormaPago { get; init; }

            /// <summary>
            /// Método capturado en el diálogo ('PUE' o 'PPD').
            /// </summary>
            public string? MetodoPago { get; init; }

            /// <summary>
            /// Uso de CFDI capturado en el diálogo.
            /// </summary>
            public string? UsoCfdi { get; init; }

            /// <summary>
            /// Registra el abono en la cuenta del cliente.
            /// </summary>
            public bool RegistrarAbonoCliente { get; init; } = true;
        }

        /// <summary>
        /// Exitoso needs a plan and no error. A plan returned together with an error message still
        /// counts as a failure.
        /// </summary>
        internal sealed class ComplementoPagoPlaneado
        {
            public ComplementoPagoPlan.Plan? Plan { get; init; }
            public string? Error { get; init; }
            public bool Exitoso => Plan != null && Error == null;
        }

        /// <summary>
        /// One captured payment with the invoices it pays. Currency, exchange rate and form fall
        /// back to fixed defaults, and OrdenCaptura keeps the capture order.
        /// </summary>
        internal sealed class ComplementoPagoInput
        {
            public int OrdenCaptura { get; init; }
            public DateTime FechaPago { get; init; }
            public string FormaPago { get; init; } = "03";
            public int IdFormaPago { get; init; }
            public string Moneda { get; init; } = "MXN";
            public decimal TipoCambio { get; init; } = 1m;
            public decimal Monto { get; init; }
            public string NumOperacion { get; init; } = string.Empty;
            public string RfcEmisorCtaOrd { get; init; } = string.Empty;
            public string NomBancoOrdExt { get; init; } = string.Empty;
            public string CtaOrdenante { get; init; } = string.Empty;
            public string RfcEmisorCtaBen { get; init; } = string.Empty;
            public string CtaBeneficiario { get; init; } = string.Empty;
            /// <summary>
            /// Defaults to the shared empty array, so callers can enumerate Facturas without a null
            /// check unless it is explicitly set to null.
            /// </summary>
            public IReadOnlyList<ComplementoFacturaInput> Facturas { get; init; } = Array.Empty<ComplementoFacturaInput>();
        }
        #endregion

        /// <summary>
        /// Explicit values keep the numbering fixed if the members are reordered.
        /// </summary>
        internal enum EstadoComplemento
        {
            Pendiente = 0,
            Timbrado = 1,
            Cancelado = 2
        }
    }

    /// <summary>
    /// Generic outcome of a CFDI operation; IdGenerado stays null when nothing was created.
    /// </summary>
    internal sealed class CfdiOperacionResult
    {
        public bool Exitoso { get; init; }
        public int? IdGenerado { get; init; }
        public string? Mensaje { get; init; }
        public string? Error { get; init; }
    }

    internal static class CfdiVentanaTimbrado
    {
        /// <summary>
        /// El SAT rechaza (validación 33144/40147) timbrar un CFDI cuya fecha de emisión
        /// es de hace más de 72 horas. Indica si el error corresponde a ese rechazo.
        /// </summary>
        public static bool EsRechazoPorVentana72Horas(string? error)
        {
            // Null or blank text is never treated as a window rejection.
            if (string.IsNullOrWhiteSpace(error))
                return false;

            // Lowercasing with the invariant culture makes every match below case-insensitive,
            // whatever the machine's culture.
            string texto = error.ToLowerInvariant();
            bool mencionaHoras = texto.Contains("72 hora") || texto.Contains("72 hrs") || texto.Contains("72 hr");
            bool mencionaFecha = texto.Contains("fecha") && texto.Contains("rango");
            bool reglaSat = texto.Contains("cfdi33144") || texto.Contains("cfdi40147") || texto.Contains("cfdi33143");

            // Example: "La fecha de emisión no está en el rango" passes through mencionaFecha plus
            // "emisi"; "CFDI40147" passes through the rule code alone; "fecha fuera de rango"
            // without "emisi" or "timbre" returns false.
            return mencionaHoras || ((mencionaFecha && (texto.Contains("emisi") || texto.Contains("timbre"))) || reglaSat);
        }

        /// <summary>
        /// Aviso previo y pregunta antes de tocar la fecha del documento.
        /// Devuelve true sólo si el usuario acepta actualizarla.
        /// </summary>
        public static bool PreguntarActualizarFecha(string tipoDocumento)
        {
            // tipoDocumento opens the sentence, so callers pass a capitalised noun phrase.
            string aviso = $"{tipoDocumento} tiene más de 72 horas, fuera del rango permitido por el SAT para timbrar.\n\n¿Desea actualizar la fecha a la fecha y hora actuales y reintentar el timbrado?";
            // Modal Yes/No dialog; any result other than Yes counts as a refusal.
            DialogResult r = XtraMessageBox.Show(aviso, "Timbrado fuera de rango (72 h)",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return r == DialogResult.Yes;
        }
    }
}

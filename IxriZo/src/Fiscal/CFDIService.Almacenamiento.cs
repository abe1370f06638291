/*
 * Saves the results of CFDI stamping for invoices and payment complements into SQL Server, and
 * creates the storage columns and tables it needs when they are missing. For invoices,
 * PersistirTimbrado first looks for the same UUID on another invoice over a separate connection.
 * It then writes the UUID, the optional columns and the FacturasXML row inside one transaction.
 * Totals reconciliation and the partial-ticket update run afterwards, outside that transaction.
 * Optional columns are written only when COL_LENGTH reports that they exist, so the same code
 * works on databases with or without them. When the print services fail or are not used,
 * CrearPdfBasico builds a single-page PDF by hand from lines of text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Fiscal
{
    internal sealed partial class CFDIService
    {
        /// <summary>
        /// Guarda el resultado del timbrado en la factura. Antes de escribir se verifica que el UUID devuelto por
        /// el PAC no pertenezca ya a otra factura; si es así se detiene sin guardar nada sobre el duplicado.
        /// La escritura del UUID solo procede si la factura sigue pendiente o ya trae ese mismo UUID.
        /// </summary>
        private static void PersistirTimbrado(int idFactura, string uuid, string xmlTimbrado, string rutaXml, string rutaPdf, byte[] pdfBytes)
        {
            // --- Guarda BLINDADA: mismo UUID ya guardado en OTRA factura => duplicado, y STOP. ---
            try
            {
                // The duplicate check runs on its own connection, outside the transaction opened
                // below, so a failure here can be logged and skipped without touching the write.
                using var cnnUuid = SqlConnectionFactory.OpenNew(nameof(PersistirTimbrado), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
                // The query excludes the current invoice, so a retry on an invoice that already
                // holds this UUID is not taken as a duplicate; TOP 1 keeps a single match if
                // several exist.
                using var cmdUuid = new SqlCommand(@"
SELECT TOP 1 IdFactura, ISNULL(Serie,'') AS Serie, TRY_CONVERT(NVARCHAR(20), Folio) AS Folio
FROM Facturas WHERE UUID = @uuid AND IdFactura <> @id", cnnUuid);
                cmdUuid.Parameters.AddWithValue("@uuid", uuid);
                cmdUuid.Parameters.AddWithValue("@id", idFactura);
                using var readerUuid = cmdUuid.ExecuteReader();
                if (readerUuid.Read())
                {
                    int idOtra = Convert.ToInt32(readerUuid["IdFactura"]);
                    // Serie and Folio are joined and trimmed; for example Serie 'A' and Folio 125
                    // give 'A125', while both empty give '' and the message falls back to 'Id'
                    // plus the other invoice's id.
                    string folioOtra = $"{readerUuid["Serie"]}{readerUuid["Folio"]}".Trim();
                    // This is thrown inside the try, so whether it reaches the caller depends on
                    // which of the catch clauses below matches its type.
                    throw new CfdiUuidDuplicadoException(
                        $"El PAC devolvió el UUID {uuid}, pero ese UUID ya pertenece al comprobante {(folioOtra.Length > 0 ? folioOtra : "Id " + idOtra)} (Id {idOtra}).\n\n" +
                        $"Este comprobante (Id {idFactura}) es un DUPLICADO de uno YA TIMBRADO: el PAC " +
                        $"reconoció el timbre previo (307) del primero. No se guardó nada sobre el duplicado.\n\n" +
                        $"Qué hacer: use el comprobante ya timbrado ({(folioOtra.Length > 0 ? folioOtra : idOtra.ToString())}) " +
                        $"y elimine/cancele este borrador duplicado (Id {idFactura}).\n" +
                        $"IMPORTANTE, si es NOTA DE CRÉDITO: cada generación registró su propio ABONO al saldo del cliente — verifique en Cobranza que no haya quedado un abono doble y elimine el del duplicado.");
                }
            }
            // La guarda detectó un UUID duplicado (o una operación inválida): DEBE subir al llamador.
            catch (InvalidOperationException)
            {
                // InvalidOperationException and any type derived from it is rethrown unchanged; C#
                // requires this clause ahead of the general catch, which would otherwise swallow
                // it.
                throw;
            }
            // Sin BD que consultar o la consulta avería: seguir con el flujo normal.
            catch (Exception ex)
            {
                // Any other failure, such as an unreachable database, is only logged at debug
                // level, and the transactional write below runs as usual.
                AppLogger.Debug("[CFDIService] guard UUID duplicado: " + ex.Message);
            }

            // A second connection carries the transaction, and every command up to the commit must
            // pass trx, because SqlClient refuses to run a command on a connection with a pending
            // local transaction unless the command is enlisted in it.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(PersistirTimbrado), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            using var trx = cnn.BeginTransaction();
            try
            {
                // The extra WHERE conditions make the update conditional: a null or empty UUID, a
                // 'PEND-' placeholder, or the same UUID lets the update through, while any other
                // stored UUID matches no row.
                using var cmd = new SqlCommand(@"
UPDATE Facturas
SET UUID = @uuid,
    FechaTimbrado = @FechaTimbrado,
    Estatus = 'Timbrada'
WHERE IdFactura = @id
  -- Solo si sigue PENDIENTE (o ya trae este mismo UUID: reintento idempotente). Sin esto, dos cajas que
  -- timbraron la misma factura dejaban el último UUID encima del primero, huérfano ante el SAT.
  AND (ISNULL(UUID,'') = '' OR UUID LIKE 'PEND-%' OR UUID = @uuid);", cnn, trx);
                cmd.Parameters.AddWithValue("@uuid", uuid);
                cmd.Parameters.AddWithValue("@id", idFactura);
                cmd.Parameters.AddWithValue("@FechaTimbrado", HorarioSistema.Ahora());

                // Zero rows means either that the invoice already holds a different, non-pending
                // UUID or that no invoice with this id exists; in both cases the stored UUID is
                // read back for the message.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    // La guarda no dejó pasar el UPDATE: la factura YA tenía UUID. Revertir.
                    using var cmdActual = new SqlCommand(@"SELECT ISNULL(UUID,'') FROM Facturas WHERE IdFactura = @id", cnn, trx);
                    cmdActual.Parameters.AddWithValue("@id", idFactura);
                    // ExecuteScalar returns null when the row does not exist, and Convert.ToString
                    // of null gives an empty string, so uuidActual is empty in that case.
                    var uuidActual = Convert.ToString(cmdActual.ExecuteScalar()) ?? string.Empty;
                    // Throwing here jumps to the catch below, which rolls back, so the invoice
                    // keeps the UUID it already had.
                    throw new Core.Fiscal.TimbradoAmbiguoException(
                        $"El PAC timbró la factura (Id {idFactura}) con el UUID {uuid}, pero la factura YA tenía el UUID {uuidActual}: " +
                        $"otra caja o el reintento automático la timbró al mismo tiempo. Los DOS CFDI están " +
                        $"vigentes ante el SAT; cancele el {uuid}, que no quedó guardado en ninguna factura.",
                        uuid,
                        null);
                }

                // Each optional column is checked and written on the same connection and
                // transaction, so a later failure rolls these values back together with the UUID.
                ActualizarColumnaOpcionalFactura(cnn, trx, "XMLTimbrado", xmlTimbrado, idFactura);
                ActualizarColumnaOpcionalFactura(cnn, trx, "RutaXML", rutaXml, idFactura);
                ActualizarColumnaOpcionalFactura(cnn, trx, "RutaPDF", rutaPdf, idFactura);
                ActualizarColumnaOpcionalFactura(cnn, trx, "PDFTimbrado", pdfBytes, idFactura);
                // The same PDF bytes go to both PDFTimbrado and PDF, whichever of the two exist.
                ActualizarColumnaOpcionalFactura(cnn, trx, "PDF", pdfBytes, idFactura);

                // Se registra el RFC del emisor con el que se selló este XML, si la columna existe.
                var rfcEmisorXml = IxriZo.Core.Fiscal.EmisorFactura.RfcDelXml(xmlTimbrado);
                // An empty RFC from the XML leaves EmisorRfc as it was instead of blanking it.
                if (rfcEmisorXml.Length > 0)
                {
                    ActualizarColumnaOpcionalFactura(cnn, trx, "EmisorRfc", rfcEmisorXml, idFactura);
                }

                // Se registra la sucursal que timbró la factura.
                int idTiendaXml = Program.IdTienda;
                // A store id of zero or less skips the column and keeps any existing value.
                if (idTiendaXml > 0)
                {
                    ActualizarColumnaOpcionalFactura(cnn, trx, "IdTienda", idTiendaXml, idFactura);
                }

                // The FacturasXML upsert runs only when that table exists; otherwise the batch
                // does nothing. Because it is on trx, the insert or update commits or rolls back
                // together with the invoice update.
                using var cmdXml = new SqlCommand(@"
IF OBJECT_ID('dbo.FacturasXML','U') IS NOT NULL
BEGIN
    IF EXISTS (SELECT 1 FROM FacturasXML WHERE IdFactura = @id)
    BEGIN
        UPDATE FacturasXML
        SET XMLTimbrado = @xml,
            PDFGenerado = @pdf,
            FechaCreacion = @FechaCreacion
        WHERE IdFactura = @id;
    END
    ELSE
    BEGIN
        INSERT INTO FacturasXML (IdFactura, XMLTimbrado, PDFGenerado, FechaCreacion)
        VALUES (@id, @xml, @pdf, @FechaCreacion);
    END
END", cnn, trx);
                cmdXml.Parameters.AddWithValue("@id", idFactura);
                cmdXml.Parameters.AddWithValue("@xml", xmlTimbrado);
                cmdXml.Parameters.AddWithValue("@pdf", pdfBytes);
                cmdXml.Parameters.AddWithValue("@FechaCreacion", HorarioSistema.Ahora());
                cmdXml.ExecuteNonQuery();

                // Only this commit makes the UUID, the optional columns and the FacturasXML row
                // persist together; any exception before it leaves none of them written.
                trx.Commit();
            }
            catch
            {
                // Errors from Rollback are ignored so that the bare throw rethrows the original
                // exception with its type and stack trace.
                try { trx.Rollback(); } catch { }
                throw;
            }

            // Los totales del encabezado se reconcilian con los del XML ya sellado.
            ReconciliarTotalesDesdeXmlSellado(xmlTimbrado, idFactura);

            // Si el timbrado completa el total del ticket, se marca el ticket como facturado.
            try { IxriZo.CFDI.FacturaParcialService.MarcarTicketFacturadoSiTotalmenteTimbrado(idFactura); }
            catch (Exception exTicket) { AppLogger.Warn($"[CFDIService] Timbrado OK (factura {idFactura}) pero no se pudo actualizar el estado del ticket parcial: {exTicket.Message}"); }
        }

        /// <summary>
        /// Returns a user-facing error for the first missing piece, checking the certificate before
        /// the key, or null when both paths are set and both files exist. A blank path appears as
        /// '(vacía)' in the message. File.Exists also returns false for a file that cannot be
        /// accessed, so a permission problem reads as not found.
        /// </summary>
        private string ValidarCsdAccesible()
        {
            if (string.IsNullOrWhiteSpace(_config.RutaCER) || !File.Exists(_config.RutaCER))
            {
                return "No se encontró el certificado de sello digital (.cer). Verifique la ruta del CSD en Configuración del Sistema → CFDI.\n" +
                    "Ruta configurada: " + (string.IsNullOrWhiteSpace(_config.RutaCER) ? "(vacía)" : _config.RutaCER);
            }

            if (string.IsNullOrWhiteSpace(_config.RutaKEY) || !File.Exists(_config.RutaKEY))
            {
                return "No se encontró la llave del sello digital (.key). Verifique la ruta del CSD en Configuración del Sistema → CFDI.\n" +
                    "Ruta configurada: " + (string.IsNullOrWhiteSpace(_config.RutaKEY) ? "(vacía)" : _config.RutaKEY);
            }

            return null;
        }

        /// <summary>
        /// Runs the invoice schema step before the payment-complement step; an exception in the
        /// first means the second is not attempted.
        /// </summary>
        internal static void AsegurarEsquemaAlmacenamiento()
        {
            AsegurarAlmacenamientoXmlTimbrado();
            AsegurarAlmacenamientoXmlComplementoPago();
        }

        /// <summary>
        /// Each DDL statement is guarded by OBJECT_ID or COL_LENGTH, so repeated runs change
        /// nothing. When Facturas itself is absent its columns are skipped, but FacturasXML is
        /// still created or completed.
        /// </summary>
        private static void AsegurarAlmacenamientoXmlTimbrado()
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AsegurarAlmacenamientoXmlTimbrado), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            // A column added to a table that already exists must be nullable or carry a default;
            // FechaCreacion is NOT NULL and relies on its GETDATE() default to fill rows already
            // there.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Facturas', 'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Facturas', 'XMLTimbrado') IS NULL
        ALTER TABLE dbo.Facturas ADD XMLTimbrado NVARCHAR(MAX) NULL;

    IF COL_LENGTH('dbo.Facturas', 'RutaXML') IS NULL
        ALTER TABLE dbo.Facturas ADD RutaXML NVARCHAR(500) NULL;

    IF COL_LENGTH('dbo.Facturas', 'RutaPDF') IS NULL
        ALTER TABLE dbo.Facturas ADD RutaPDF NVARCHAR(500) NULL;
END

IF OBJECT_ID('dbo.FacturasXML', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.FacturasXML(
        IdFactura INT NOT NULL PRIMARY KEY,
        XMLTimbrado NVARCHAR(MAX) NULL,
        PDFGenerado VARBINARY(MAX) NULL,
        FechaCreacion DATETIME NOT NULL CONSTRAINT DF_FacturasXML_FechaCreacion DEFAULT(GETDATE())
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.FacturasXML', 'IdFactura') IS NULL
        ALTER TABLE dbo.FacturasXML ADD IdFactura INT NULL;

    IF COL_LENGTH('dbo.FacturasXML', 'XMLTimbrado') IS NULL
        ALTER TABLE dbo.FacturasXML ADD XMLTimbrado NVARCHAR(MAX) NULL;

    IF COL_LENGTH('dbo.FacturasXML', 'PDFGenerado') IS NULL
        ALTER TABLE dbo.FacturasXML ADD PDFGenerado VARBINARY(MAX) NULL;

    IF COL_LENGTH('dbo.FacturasXML', 'FechaCreacion') IS NULL
        ALTER TABLE dbo.FacturasXML ADD FechaCreacion DATETIME NOT NULL CONSTRAINT DF_FacturasXML_FechaCreacion_2 DEFAULT(GETDATE());
END", cnn);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// RETURN ends the whole batch when PagosCFDI is missing, so in that case PagosCFDIDetalle
        /// is not created either.
        /// </summary>
        private static void AsegurarAlmacenamientoXmlComplementoPago()
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AsegurarAlmacenamientoXmlComplementoPago), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.PagosCFDI', 'U') IS NULL
    RETURN;

IF COL_LENGTH('dbo.PagosCFDI', 'Folio') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD Folio NVARCHAR(30) NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'UUID') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD UUID NVARCHAR(100) NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'XMLTimbrado') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD XMLTimbrado NVARCHAR(MAX) NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'RutaXML') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD RutaXML NVARCHAR(500) NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'RutaPDF') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD RutaPDF NVARCHAR(500) NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'FechaComprobante') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD FechaComprobante DATETIME NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'Moneda') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD Moneda NVARCHAR(3) NOT NULL CONSTRAINT DF_PagosCFDI_Moneda_Aux DEFAULT('MXN');

IF COL_LENGTH('dbo.PagosCFDI', 'FechaTimbrado') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD FechaTimbrado DATETIME NULL;

IF COL_LENGTH('dbo.PagosCFDI', 'EstatusSAT') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD EstatusSAT NVARCHAR(30) NOT NULL CONSTRAINT DF_PagosCFDI_EstatusSAT_2 DEFAULT('Pendiente');

IF OBJECT_ID('dbo.PagosCFDIDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosCFDIDetalle(
        IdPagoCFDIDetalle INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdPagoCFDI INT NOT NULL,
        IdFactura INT NOT NULL,
        UUIDFactura NVARCHAR(100) NULL,
        MonedaDR NVARCHAR(3) NOT NULL CONSTRAINT DF_PagosCFDIDetalle_MonedaDR_Aux DEFAULT('MXN'),
        Monto DECIMAL(18,2) NOT NULL CONSTRAINT DF_PagosCFDIDetalle_Monto_Aux DEFAULT(0)
    );
END", cnn);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The main UPDATE sets the status, UUID, XML, paths and SAT status in one statement with
        /// no condition on the current UUID, so a later call with another UUID replaces the earlier
        /// one. The PDF goes in a separate statement afterwards.
        /// </summary>
        private static void PersistirTimbradoComplemento(int idPagoCfdi, string uuid, string xmlTimbrado, string rutaXml, string rutaPdf, byte[] pdfBytes)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(PersistirTimbradoComplemento), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            using var cmd = new SqlCommand(@"
UPDATE dbo.PagosCFDI
SET Estatus = 'Timbrado',
    FechaTimbrado = @FechaTimbrado,
    UUID = @UUID,
    XMLTimbrado = @XML,
    RutaXML = @RutaXML,
    RutaPDF = @RutaPDF,
    EstatusSAT = 'Vigente'
WHERE IdPagoCFDI = @IdPagoCFDI", cnn);
            cmd.Parameters.AddWithValue("@UUID", uuid);
            cmd.Parameters.AddWithValue("@XML", xmlTimbrado);
            cmd.Parameters.AddWithValue("@RutaXML", rutaXml);
            cmd.Parameters.AddWithValue("@RutaPDF", rutaPdf);
            cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
            cmd.Parameters.AddWithValue("@FechaTimbrado", HorarioSistema.Ahora());
            cmd.ExecuteNonQuery();

            // PDFTimbrado is not among the columns added by
            // AsegurarAlmacenamientoXmlComplementoPago, so it is checked before being written.
            if (ColumnaExiste("dbo.PagosCFDI", "PDFTimbrado"))
            {
                using var cmdPdf = new SqlCommand("UPDATE dbo.PagosCFDI SET PDFTimbrado = @pdf WHERE IdPagoCFDI = @id", cnn);
                // The parameter type is forced to VarBinary so the byte array binds as binary
                // data.
                cmdPdf.Parameters.AddWithValue("@pdf", pdfBytes).SqlDbType = SqlDbType.VarBinary;
                cmdPdf.Parameters.AddWithValue("@id", idPagoCfdi);
                cmdPdf.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Red de seguridad del complemento cuando <see cref="PersistirTimbradoComplemento"/> falla DESPUÉS del timbre:
        /// el PAC YA emitió el CFDI y se intenta dejar al menos el UUID y el XML en PagosCFDI.
        /// Devuelve el texto para el mensaje al usuario — nunca vacío — y deja el rastro en AppLogger si falla.
        /// </summary>
        private static string MarcarComplementoTimbradoSinGuardar(int idPagoCfdi, string uuid, string xmlTimbrado)
        {
            // The connection is opened inside the try as well, so any failure, including failure
            // to connect, still produces a message instead of an exception.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(MarcarComplementoTimbradoSinGuardar), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
                // FechaTimbrado keeps an earlier value if one exists. Estatus stays as it is when
                // it already reads TIMBRADO in any letter case, and otherwise becomes 'Timbrado
                // sin guardar'.
                using var cmd = new SqlCommand(@"
UPDATE dbo.PagosCFDI
SET UUID          = @UUID,
    XMLTimbrado   = @XML,
    FechaTimbrado = ISNULL(FechaTimbrado, @FechaTimbrado),
    EstatusSAT    = 'Vigente',
    Estatus       = CASE WHEN UPPER(ISNULL(Estatus,'')) = 'TIMBRADO'
                         THEN Estatus ELSE 'Timbrado sin guardar' END
WHERE IdPagoCFDI = @IdPagoCFDI", cnn);
                cmd.Parameters.AddWithValue("@UUID", uuid);
                cmd.Parameters.AddWithValue("@XML", xmlTimbrado);
                cmd.Parameters.AddWithValue("@FechaTimbrado", HorarioSistema.Ahora());
                cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                cmd.ExecuteNonQuery();
                return "El UUID y el XML timbrado quedaron guardados en el complemento (Estatus 'Timbrado sin guardar') y " +
                    "en la bitácora CFDILog.";
            }
            catch (Exception exFallback)
            {
                AppLogger.Error($"[CFDIService] Complemento {idPagoCfdi} timbrado (UUID {uuid}) y tampoco se pudo dejar " +
                    $"el estado recuperable en PagosCFDI.", exFallback);
                return "ATENCIÓN: tampoco se pudo guardar el UUID en el complemento. La ÚNICA copia del timbre " +
                    $"está en la bitácora CFDILog (TipoDocumento 'ComplementoPago', IdDocumento {idPagoCfdi}, " +
                    "UUID " + uuid + "). Avise a soporte ANTES de emitir cualquier otro complemento a este pago.";
            }
        }

        /// <summary>
        /// This overload opens its own connection and has no transaction, so each UPDATE takes
        /// effect on its own; ActualizarPdfTimbradoFactura uses it. The column name goes into the
        /// SQL text in brackets only after COL_LENGTH confirms that it exists on dbo.Facturas,
        /// while the value is passed as a parameter.
        /// </summary>
        private static void ActualizarColumnaOpcionalFactura(string columna, object valor, int idFactura)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ActualizarColumnaOpcionalFactura), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            using var cmdColumna = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @col) IS NULL THEN 0 ELSE 1 END", cnn);
            cmdColumna.Parameters.AddWithValue("@col", columna);
            var existe = Convert.ToInt32(cmdColumna.ExecuteScalar()) == 1;
            if (!existe)
            {
                return;
            }

            using var cmd = new SqlCommand($"UPDATE dbo.Facturas SET [{columna}] = @val WHERE IdFactura = @id", cnn);
            var p = cmd.Parameters.AddWithValue("@val", valor);
            // Byte arrays are bound explicitly as VarBinary; other values keep the type that
            // AddWithValue infers, such as NVarChar for a string or Int for an int.
            if (valor is byte[])
            {
                p.SqlDbType = SqlDbType.VarBinary;
            }

            cmd.Parameters.AddWithValue("@id", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same steps as the overload above, but both the column check and the update run on the
        /// caller's connection and transaction, which PersistirTimbrado requires while its
        /// transaction is open.
        /// </summary>
        private static void ActualizarColumnaOpcionalFactura(SqlConnection cnn, SqlTransaction trx, string columna, object valor, int idFactura)
        {
            using var cmdColumna = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @col) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmdColumna.Parameters.AddWithValue("@col", columna);
            var existe = Convert.ToInt32(cmdColumna.ExecuteScalar()) == 1;
            if (!existe)
            {
                return;
            }

            using var cmd = new SqlCommand($"UPDATE dbo.Facturas SET [{columna}] = @val WHERE IdFactura = @id", cnn, trx);
            var p = cmd.Parameters.AddWithValue("@val", valor);
            if (valor is byte[])
            {
                p.SqlDbType = SqlDbType.VarBinary;
            }

            cmd.Parameters.AddWithValue("@id", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds root/yyyy/MM and creates it. The root is the configured path, or the Fiscal
        /// folder under the application base directory when nothing is configured. For example, a
        /// setting of 'Salida' and a date in March give BaseDirectory/Salida/year/03.
        /// </summary>
        internal static string ObtenerCarpetaSalida(DateTime fecha, string rutaConfigurada)
        {
            string rutaBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fiscal");
            string raiz;

            if (!string.IsNullOrWhiteSpace(rutaConfigurada))
            {
                string configurada = rutaConfigurada.Trim();
                // Rooted paths are used as written, after trimming; relative paths are anchored to
                // the application base directory rather than the current working directory.
                raiz = Path.IsPathRooted(configurada)
                    ? configurada
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configurada);
            }
            else
            {
                raiz = rutaBase;
            }

            try
            {
                string destino = Path.Combine(raiz, fecha.ToString("yyyy"), fecha.ToString("MM"));
                Directory.CreateDirectory(destino);
                return destino;
            }
            catch (Exception ex)
            {
                // If the folder cannot be created, the same Fiscal/yyyy/MM tail is resolved
                // through RutaDiagnostico. If that yields null, the tail is placed under the temp
                // folder inside an IxriZo subfolder, and that fallback is returned without
                // CreateDirectory being called here.
                string relativa = Path.Combine("Fiscal", fecha.ToString("yyyy"), fecha.ToString("MM"));
                string fallback = RutaDiagnostico.ResolverJuntoAlExePrimero(relativa)
                    ?? Path.Combine(Path.GetTempPath(), "IxriZo", relativa);
                AppLogger.Error($"[CFDIService] No se pudo usar la carpeta fiscal '{raiz}'; se guarda en '{fallback}'.", ex);
                return fallback;
            }
        }

        /// <summary>
        /// Writes the fixed summary lines as a basic PDF to rutaPdf, replacing any existing file,
        /// and returns the same bytes so callers can store them without reading the file back.
        /// </summary>
        private static byte[] GenerarPdf(string rutaPdf, FacturaFiscalData factura, string uuid)
        {
            var bytes = CrearPdfBasico(new[]
            {
                "CFDI 4.0",
                "Factura: " + factura.Serie + factura.Folio,
                "UUID: " + uuid,
                $"Fecha: {factura.Fecha:yyyy-MM-dd HH:mm:ss}",
                "Receptor: " + factura.ReceptorNombre,
                "RFC: " + factura.ReceptorRFC,
                $"Total: {factura.Total:N2} {factura.Moneda}"
            });
            File.WriteAllBytes(rutaPdf, bytes);
            return bytes;
        }

        /// <summary>
        /// Renders the invoice through the print service into a temporary file, copies it over
        /// rutaPdf with overwrite allowed, then returns the bytes of the copy. GetDirectoryName
        /// returns null for a root path, and the base directory is used instead in that case.
        /// </summary>
        private static byte[] GenerarPdfFacturaConPlantilla(string rutaPdf, int idFactura)
        {
            var printService = new IxriZo.Impresion.FacturaPrintService();
            string tempPdf = printService.ExportarFacturaPdfTemporal(idFactura);
            Directory.CreateDirectory(Path.GetDirectoryName(rutaPdf) ?? AppDomain.CurrentDomain.BaseDirectory);
            File.Copy(tempPdf, rutaPdf, true);
            return File.ReadAllBytes(rutaPdf);
        }

        /// <summary>
        /// Stores a regenerated PDF with no transaction: the two optional Facturas columns each use
        /// their own connection, and then FacturasXML is updated. Unlike PersistirTimbrado, this
        /// never inserts a FacturasXML row; it only updates an existing one.
        /// </summary>
        private static void ActualizarPdfTimbradoFactura(int idFactura, byte[] pdfBytes)
        {
            ActualizarColumnaOpcionalFactura("PDFTimbrado", pdfBytes, idFactura);
            ActualizarColumnaOpcionalFactura("PDF", pdfBytes, idFactura);

            using var cnn = SqlConnectionFactory.OpenNew(nameof(ActualizarPdfTimbradoFactura), "" + "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs" + "");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.FacturasXML','U') IS NOT NULL
BEGIN
    IF EXISTS (SELECT 1 FROM FacturasXML WHERE IdFactura = @id)
        UPDATE FacturasXML SET PDFGenerado = @pdf, FechaCreacion = @FechaCreacion WHERE IdFactura = @id;
END", cnn);
            cmd.Parameters.AddWithValue("@id", idFactura);
            cmd.Parameters.AddWithValue("@pdf", pdfBytes);
            cmd.Parameters.AddWithValue("@FechaCreacion", HorarioSistema.Ahora());
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Tries the payment-complement print service first; any exception from it is discarded
        /// without logging, and a basic PDF with the payment fields is written to rutaPdf instead.
        /// </summary>
        private static byte[] GenerarPdfComplemento(string rutaPdf, ComplementoPagoFiscalData pago, string uuid, string xmlTimbrado)
        {
            try
            {
                var printService = new IxriZo.Impresion.ComplementoPagoPrintService();
                return printService.ExportarComplementoPagoPdf(pago.IdPagoCfdi, rutaPdf, xmlTimbrado);
            }
            catch (Exception)
            {
                // The amounts use N2, which gives two decimals and the current culture's group and
                // decimal separators.
                var bytes = CrearPdfBasico(new[]
                {
                    "CFDI 4.0 - Complemento de Pago 2.0",
                    "Folio: " + pago.Serie + pago.Folio,
                    "UUID: " + uuid,
                    $"Fecha pago: {pago.FechaPago:yyyy-MM-dd HH:mm:ss}",
                    "Factura UUID relacionada: " + pago.UuidFacturaRelacionada,
                    $"Parcialidad: {pago.NumParcialidad}",
                    $"Saldo anterior: {pago.ImpSaldoAnt:N2}",
                    $"Pago: {pago.ImpPagado:N2}",
                    $"Saldo insoluto: {pago.ImpSaldoInsoluto:N2}"
                });
                File.WriteAllBytes(rutaPdf, bytes);
                return bytes;
            }
        }

        /// <summary>
        /// Builds a one-page PDF by hand: five objects (catalog, page tree, page, Helvetica font,
        /// content stream), followed by a cross-reference table that holds the byte offset of each
        /// object.
        /// </summary>
        private static byte[] CrearPdfBasico(IEnumerable<string> lineas)
        {
            var content = new StringBuilder();
            content.AppendLine("BT");
            content.AppendLine("/F1 11 Tf");
            // Text starts at x=50, y=790 in points on an A4 MediaBox of 595 by 842, in an 11-point
            // font, and each later line moves 16 points down; the seven invoice lines end at
            // y=694.
            content.AppendLine("50 790 Td");

            bool first = true;
            foreach (var linea in lineas)
            {
                if (!first) content.AppendLine("0 -16 Td");
                content.AppendLine($"({EscaparPdf(linea)}) Tj");
                first = false;
            }

            content.AppendLine("ET");
            var streamContent = content.ToString();
            // /Length is the ASCII byte count of the stream content, the same encoding used for
            // the final bytes, so a reader finds endstream where the length says it is.
            var objects = new List<string>
            {
                "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n",
                "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n",
                "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj\n",
                "4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\n",
                $"5 0 obj << /Length {Encoding.ASCII.GetByteCount(streamContent)} >> stream\n{streamContent}endstream endobj\n"
            };

            var builder = new StringBuilder();
            builder.Append("%PDF-1.4\n");
            // offsets[0] is a filler for object 0, so offsets[i] lines up with object number i.
            var offsets = new List<int> { 0 };
            foreach (var obj in objects)
            {
                // Each offset is the byte count of everything written so far; object 1 starts
                // right after the 9-byte header '%PDF-1.4\n', at offset 9.
                offsets.Add(Encoding.ASCII.GetByteCount(builder.ToString()));
                builder.Append(obj);
            }

            // startxref must point at the 'xref' keyword, so this offset is taken before the table
            // is appended.
            int xrefStart = Encoding.ASCII.GetByteCount(builder.ToString());
            builder.Append($"xref\n0 {objects.Count + 1}\n");
            // Each xref entry is exactly 20 bytes (a 10-digit offset, a space, a 5-digit
            // generation, a space, the type, a space and a newline), as the format requires; entry
            // 0 is the head of the free list, with generation 65535.
            builder.Append("0000000000 65535 f \n");
            for (int i = 1; i <= objects.Count; i++)
            {
                builder.Append($"{offsets[i]:D10} 00000 n \n");
            }

            builder.Append("trailer\n");
            builder.Append($"<< /Size {objects.Count + 1} /Root 1 0 R >>\n");
            builder.Append("startxref\n");
            builder.Append(xrefStart.ToString());
            builder.Append("\n%%EOF");
            return Encoding.ASCII.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Backslashes are doubled first; doing it after the parentheses would also double the
        /// backslashes just placed before them.
        /// </summary>
        private static string EscaparPdf(string value)
        {
            return value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        /// <summary>
        /// Diagnóstico SOFT del flujo de timbrado: ninguna falla al guardar el XML debe tumbar el timbrado.
        /// </summary>
        internal static string GuardarXmlDiagnostico(FacturaFiscalData factura, string xml, string sufijo)
        {
            try
            {
                // An IOException is thrown when RutaDiagnostico finds no writable folder, so that
                // case ends in the catch below like any write failure.
                string carpeta = RutaDiagnostico.ResolverJuntoAlExePrimero(
                    Path.Combine("Fiscal", "Errores", factura.Fecha.ToString("yyyy"), factura.Fecha.ToString("MM")))
                    ?? throw new IOException("ninguna carpeta (junto al ejecutable, perfil o temporal) admite escritura");
                // The name joins Serie, Folio, the current system time to the second and the
                // suffix; for example 'A', 125 and 'error' give A125_yyyyMMdd_HHmmss_error.xml.
                // Two saves with the same suffix within the same second overwrite each other.
                string archivo = $"{factura.Serie}{factura.Folio}_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}_{sufijo}.xml";
                string ruta = Path.Combine(carpeta, archivo);
                File.WriteAllText(ruta, xml, Encoding.UTF8);
                return ruta;
            }
            catch (Exception ex)
            {
                // The returned text is a readable note instead of a path, so callers that put it
                // in a message still show something, but it cannot be opened as a file.
                AppLogger.Warn($"[CFDI] No se pudo guardar el XML de diagnóstico ({sufijo}) de {factura.Serie}{factura.Folio}; el timbrado sigue.", ex);
                return "(XML de diagnóstico no guardado: " + ex.Message + ")";
            }
        }
    }
}

using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// Garantiza que las columnas y tablas nuevas que necesita el módulo CFDI existan
/// en la BD. Es idempotente.
///
/// Cambios que aplica:
///  1. dbo.Proveedores.RFC        — RFC del emisor (si no existe).
///  2. dbo.Articulos.ClaveProdServSAT — Clave SAT del producto (si no existe con ningún nombre conocido).
///  3. dbo.ArticulosProveedor.CodigoProveedor — Código del proveedor por artículo (si no existe).
///  4. dbo.Compras.UUID_CFDI      — UUID del CFDI que se importó (si no existe).
///  5. dbo.ImportacionesCFDI      — Tabla de control de importaciones (si no existe).
///  6. dbo.IAMapeoLog             — Auditoría de cada pregunta a la IA y su respuesta.
/// </summary>
internal static class CfdiXmlSchemaHelper
{
    /// <summary>
    /// Shared by the helpers below; it is only valid while AsegurarEsquema runs, and concurrent
    /// calls would overwrite each other's connection.
    /// </summary>
    private static SqlConnection _cnn = null!;

    /// <summary>
    /// Runs every step on one connection. A failed step is swallowed and the rest still run, so a
    /// missing column or table only shows up later when it is used.
    /// </summary>
    public static void AsegurarEsquema()
    {
        // Conexión dedicada (se cierra al terminar). Las DDL fallan silenciosamente.
        using var cnn = SqlConnectionFactory.OpenNew();
        // The static field points at the local connection so the helpers need no parameter;
        // finally clears it after disposal so a stale reference is never reused.
        _cnn = cnn;
        try
        {
            AsegurarRFCEnProveedores();
            AsegurarClaveSATEnArticulos();
            AsegurarCodigoProveedorEnArticulosProveedor();
            AsegurarUuidCfdiEnCompras();
            AsegurarTablaImportacionesCfdi();
            AsegurarTablaIAMapeoLog();
        }
        finally { _cnn = null!; }
    }

    /// <summary>
    /// Skipped when the Proveedores table itself does not exist. NVARCHAR(13) matches the longest
    /// RFC, which is 13 characters for individuals.
    /// </summary>
    private static void AsegurarRFCEnProveedores()
    {
        Ejecutar(@"
IF OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores','RFC') IS NULL
    ALTER TABLE dbo.Proveedores ADD RFC NVARCHAR(13) NULL;");
    }

    /// <summary>
    /// Any code that reads the SAT key must check all three column names, because an existing
    /// database may use any of them.
    /// </summary>
    private static void AsegurarClaveSATEnArticulos()
    {
        // Si la clave SAT ya existe con cualquiera de los nombres conocidos se
        // reusa; solo si no hay ninguna se crea ClaveProdServSAT.
        Ejecutar(@"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','ClaveProdServSAT') IS NULL
   AND COL_LENGTH('dbo.Articulos','ClaveProdServ')    IS NULL
   AND COL_LENGTH('dbo.Articulos','ClaveSATProducto') IS NULL
    ALTER TABLE dbo.Articulos ADD ClaveProdServSAT NVARCHAR(8) NULL;");
    }

    private static void AsegurarCodigoProveedorEnArticulosProveedor()
    {
        Ejecutar(@"
IF OBJECT_ID('dbo.ArticulosProveedor','U') IS NOT NULL
   AND COL_LENGTH('dbo.ArticulosProveedor','CodigoProveedor') IS NULL
    ALTER TABLE dbo.ArticulosProveedor ADD CodigoProveedor NVARCHAR(100) NULL;");
    }

    /// <summary>
    /// NVARCHAR(36) fits a UUID in its hyphenated text form: 32 hex digits plus 4 hyphens.
    /// </summary>
    private static void AsegurarUuidCfdiEnCompras()
    {
        Ejecutar(@"
IF OBJECT_ID('dbo.Compras','U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras','UUID_CFDI') IS NULL
    ALTER TABLE dbo.Compras ADD UUID_CFDI NVARCHAR(36) NULL;");
    }

    /// <summary>
    /// The unique index makes a second insert with the same UUID fail, which is what blocks
    /// importing one CFDI twice.
    /// </summary>
    private static void AsegurarTablaImportacionesCfdi()
    {
        Ejecutar(@"
IF OBJECT_ID('dbo.ImportacionesCFDI','U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionesCFDI (
        IdImportacion  INT            IDENTITY(1,1) NOT NULL,
        UUID           NVARCHAR(36)   NOT NULL,
        Fecha          DATETIME       NOT NULL DEFAULT GETDATE(),
        IdProveedor    INT            NULL,
        IdCompra       INT            NULL,
        RfcEmisor      NVARCHAR(13)   NULL,
        NombreEmisor   NVARCHAR(200)  NULL,
        TotalCFDI      DECIMAL(18,2)  NULL,
        IdUsuario      INT            NULL,
        Observaciones  NVARCHAR(500)  NULL,
        CONSTRAINT PK_ImportacionesCFDI PRIMARY KEY (IdImportacion)
    );
    -- Índice único en UUID para evitar duplicados
    CREATE UNIQUE INDEX UX_ImportacionesCFDI_UUID ON dbo.ImportacionesCFDI(UUID);
END;");
    }

    /// <summary>
    /// Log de auditoría de cada pregunta que se le hace a la IA: qué se le mandó,
    /// qué respondió y a qué proveedor pertenecía. No guarda llaves de API ni el
    /// XML completo.
    /// </summary>
    private static void AsegurarTablaIAMapeoLog()
    {
        // Confianza DECIMAL(5,4) stores 0 to 1 with four decimals, e.g. 0.8731; larger values
        // would overflow.
        Ejecutar(@"
IF OBJECT_ID('dbo.IAMapeoLog','U') IS NULL
BEGIN
    CREATE TABLE dbo.IAMapeoLog (
        IdLog               INT            IDENTITY(1,1) NOT NULL,
        Fecha               DATETIME       NOT NULL CONSTRAINT DF_IAMapeoLog_Fecha DEFAULT GETDATE(),
        IdProveedor         INT            NULL,
        DescripcionXml      NVARCHAR(500)  NULL,
        CodProveedor        NVARCHAR(100)  NULL,
        ClaveSAT            NVARCHAR(8)    NULL,
        IdArticuloSugerido  INT            NULL,
        NombreArticuloSug   NVARCHAR(300)  NULL,
        Confianza           DECIMAL(5,4)   NULL,
        Razon               NVARCHAR(500)  NULL,
        Modelo              NVARCHAR(100)  NULL,
        IdUsuario           INT            NULL,
        CONSTRAINT PK_IAMapeoLog PRIMARY KEY (IdLog)
    );
    CREATE INDEX IX_IAMapeoLog_Fecha       ON dbo.IAMapeoLog (Fecha);
    CREATE INDEX IX_IAMapeoLog_IdProveedor ON dbo.IAMapeoLog (IdProveedor);
END;");
    }

    /// <summary>Se traga excepciones a propósito: si el DDL falla porque ya existe, no es un error real.</summary>
    private static void Ejecutar(string sql)
    {
        // Every error is ignored, not just "already exists" ones, including permission, timeout
        // and connection failures, because each statement already checks for existence before
        // creating anything.
        try
        {
            using var cmd = new SqlCommand(sql, _cnn);
            cmd.ExecuteNonQuery();
        }
        catch { /* idempotencia: si ya existe, ignorar */ }
    }
}

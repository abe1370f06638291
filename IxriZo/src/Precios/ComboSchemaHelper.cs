using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Precios;

/// <summary>
/// AsegurarTablas: crea las tablas de combos si no existen.
/// </summary>
public static class ComboSchemaHelper
{
    /// <summary>
    /// Crea las tablas de combos si faltan y aplica los lotes de migracion de paquetes.
    /// </summary>
    public static void AsegurarTablas()
    {
        // Each statement checks OBJECT_ID first, so running this again leaves existing tables and
        // their data untouched.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Combos','U') IS NULL
BEGIN
    CREATE TABLE dbo.Combos (
        IdCombo              INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_Combos PRIMARY KEY,
        Nombre               NVARCHAR(200) NOT NULL,
        IdArticuloDisparador INT           NOT NULL,
        CantidadDisparador   DECIMAL(18,4) NOT NULL DEFAULT 1,
        TipoBeneficio        CHAR(1)       NOT NULL DEFAULT 'D',  -- D=Descuento %  P=Precio fijo
        ValorBeneficio       DECIMAL(18,4) NOT NULL DEFAULT 0,
        TieneVigencia        BIT           NOT NULL DEFAULT 0,
        FechaInicio          DATE          NULL,
        FechaFin             DATE          NULL,
        LimiteArticulos      INT           NULL,
        Activo               BIT           NOT NULL DEFAULT 1,
        FechaCreacion        DATETIME      NOT NULL DEFAULT GETDATE()
    )
END");

        // The unique key stops the same article from being listed twice in one combo.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.CombosDetalle','U') IS NULL
BEGIN
    CREATE TABLE dbo.CombosDetalle (
        IdComboDetalle INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_CombosDetalle PRIMARY KEY,
        IdCombo        INT NOT NULL,
        IdArticulo     INT NOT NULL,
        CONSTRAINT UQ_CombosDetalle UNIQUE (IdCombo, IdArticulo)
    )
END");

        // Tiendas en las que aplica cada combo. Sin filas = todas.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.CombosTienda','U') IS NULL
BEGIN
    CREATE TABLE dbo.CombosTienda (
        IdComboTienda INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_CombosTienda PRIMARY KEY,
        IdCombo       INT NOT NULL,
        IdTienda      INT NOT NULL,
        CONSTRAINT UQ_CombosTienda UNIQUE (IdCombo, IdTienda)
    )
END");

        // Niveles de precio en los que aplica cada combo. Sin filas = todos.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.CombosNivel','U') IS NULL
BEGIN
    CREATE TABLE dbo.CombosNivel (
        IdComboNivel INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_CombosNivel PRIMARY KEY,
        IdCombo      INT NOT NULL,
        NivelPrecio  INT NOT NULL,
        CONSTRAINT UQ_CombosNivel UNIQUE (IdCombo, NivelPrecio)
    )
END");

        // La lista de lotes es la de Configuracion.Migrations.
        foreach (string ddl in Migrations.LotesPaquetes)
        {
            EjecutarDDL(ddl);
        }
    }

    private static void EjecutarDDL(string sql)
    {
        using SqlConnection cnn = SqlConnectionFactory.OpenNew();
        using SqlCommand cmd = new(sql, cnn);
        cmd.ExecuteNonQuery();
    }
}

/*
 * Creates the three A×B promotion tables when they are missing: the promotion header, its
 * articles, and its price levels. Each statement runs on its own new connection from
 * SqlConnectionFactory. Because an existing table is skipped whole, columns added to this DDL
 * never reach databases that already have the table.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
	public static class PromocionesAxBSchemaHelper
	{
		/// <summary>
		/// Opens a fresh connection for each statement and disposes it afterwards, with no
		/// transaction around the three statements.
		/// </summary>
		private static void EjecutarDDL(string sql)
		{
			using SqlConnection sqlConnection = SqlConnectionFactory.OpenNew();
			using SqlCommand sqlCommand = new SqlCommand(sql, sqlConnection);
			sqlCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Crea las tablas de Promociones A×B si no existen.
		/// Seguro de llamar en cada inicio — idempotente.
		/// </summary>
		public static void AsegurarTablas()
		{
			// The defaults describe a 2×1 promotion: take two units, pay one.
			EjecutarDDL("\r\nIF OBJECT_ID('dbo.PromocionesAxB','U') IS NULL\r\nBEGIN\r\n    CREATE TABLE dbo.PromocionesAxB (\r\n        IdPromocion     INT           IDENTITY(1,1) NOT NULL\r\n            CONSTRAINT PK_PromocionesAxB PRIMARY KEY,\r\n        Nombre          NVARCHAR(200) NOT NULL,\r\n        CantidadA       INT           NOT NULL DEFAULT 2,  -- unidades que lleva el cliente\r\n        CantidadB       INT           NOT NULL DEFAULT 1,  -- unidades que paga\r\n        TipoVigencia    CHAR(1)       NOT NULL DEFAULT 'F', -- F=Fechas  C=Cantidad\r\n        FechaInicio     DATE          NULL,\r\n        FechaFin        DATE          NULL,\r\n        CantidadLimite  INT           NULL,  -- veces max que se puede aplicar (TipoVigencia='C')\r\n        VecesUsada      INT           NOT NULL DEFAULT 0,\r\n        Activo          BIT           NOT NULL DEFAULT 1,\r\n        FechaCreacion   DATETIME      NOT NULL DEFAULT GETDATE()\r\n    )\r\nEND");
			// The unique pair allows an article only once per promotion.
			EjecutarDDL("\r\nIF OBJECT_ID('dbo.PromocionesAxBDetalle','U') IS NULL\r\nBEGIN\r\n    CREATE TABLE dbo.PromocionesAxBDetalle (\r\n        IdDetalle   INT IDENTITY(1,1) NOT NULL\r\n            CONSTRAINT PK_PromocionesAxBDetalle PRIMARY KEY,\r\n        IdPromocion INT NOT NULL,\r\n        IdArticulo  INT NOT NULL,\r\n        CONSTRAINT UQ_PromocionesAxBDetalle UNIQUE (IdPromocion, IdArticulo)\r\n    )\r\nEND");
			// The unique pair allows each price level only once per promotion.
			EjecutarDDL("\r\nIF OBJECT_ID('dbo.PromocionesAxBNivel','U') IS NULL\r\nBEGIN\r\n    CREATE TABLE dbo.PromocionesAxBNivel (\r\n        IdPromocionNivel INT IDENTITY(1,1) NOT NULL\r\n            CONSTRAINT PK_PromocionesAxBNivel PRIMARY KEY,\r\n        IdPromocion      INT NOT NULL,\r\n        NivelPrecio      INT NOT NULL,\r\n        CONSTRAINT UQ_PromocionesAxBNivel UNIQUE (IdPromocion, NivelPrecio)\r\n    )\r\nEND");
		}
	}
}

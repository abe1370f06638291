/*
 * Builds two schema migration steps on the partial Migrations class. Each step takes an open
 * SqlConnection and SqlTransaction, and every statement inside it receives both through Exec.
 * V377_ModuloEstacionamiento creates the parking tables (rates, rate segments, tickets, extra
 * concepts per ticket, lost-ticket letters), then their foreign keys and indexes. Every one of
 * those statements is guarded by a catalog check, so a second run skips what already exists.
 * Tables are created before the constraints and indexes that name them, and those later statements
 * re-check that their tables exist. V378_GastosPermisosPropios moves two expense views from shared
 * permission codes to their own codes.
 */
using Microsoft.Data.SqlClient;    namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // Módulo de ESTACIONAMIENTO. Los catálogos y los boletos son tablas PROPIAS: colgarlo de
        // dbo.Tickets — cuyo 'Estatus' ya significa ABIERTO/COBRADO para meseros — habría obligado a
        // tocar ConsultarTodosAbiertos y el corte de caja, reabriendo caminos que hoy están probados.

        internal static void V377_ModuloEstacionamiento(SqlConnection c, SqlTransaction tx)
        {
            // Tarifa.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstTarifas', N'U') IS NULL
CREATE TABLE dbo.EstTarifas (
    IdTarifa          INT IDENTITY(1,1) NOT NULL,
    Nombre            NVARCHAR(60)      NOT NULL,
    IdTienda          INT               NULL,
    VigenteDesde      DATETIME          NULL,
    VigenteHasta      DATETIME          NULL,
    -- Gracia para SALIR después de pagar. Es OTRO reloj que la tolerancia sobre el excedente:
    -- va de la caseta al portón. Confundirlas cobra de más al que hizo todo bien.
    ToleranciaSalidaMinutos INT         NOT NULL CONSTRAINT DF_EstTar_TolSalida DEFAULT(0),
    -- Cobro mínimo en minutos y gracia sobre el EXCEDENTE de una fracción ya cobrada.
    MinutosMinimo     INT               NOT NULL CONSTRAINT DF_EstTar_Minimo    DEFAULT(0),
    ToleranciaMinutos INT               NOT NULL CONSTRAINT DF_EstTar_Toler     DEFAULT(0),
    -- Tope de MINUTOS cobrables (la red contra el boleto que nadie cerró). 0 = sin tope.
    MinutosMaximo     INT               NOT NULL CONSTRAINT DF_EstTar_Maximo    DEFAULT(0),
    -- Tope en PESOS por DÍA calendario, que se REINICIA cada día. El tope de minutos no lo
    -- sustituye: sobre tarifa escalonada, 8 h topadas en minutos dan otro número que el de la lona.
    TopeDiario        DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstTar_TopeDia   DEFAULT(0),
    -- 1=FracciónIniciada  2=Exacto (prorrateo)  3=Cercano
    ModoRedondeo      TINYINT           NOT NULL CONSTRAINT DF_EstTar_Modo      DEFAULT(1),
    -- Boleto extraviado: importe de la TARIFA AUTORIZADA, no un cobro a ojo.
    -- 1=TarifaFija  2=ElMayor(tiempo vs fija)  3=Tiempo+Cargo
    ImporteBoletoExtraviado DECIMAL(18,2) NOT NULL CONSTRAINT DF_EstTar_Extrav  DEFAULT(0),
    ModoBoletoExtraviado    TINYINT       NOT NULL CONSTRAINT DF_EstTar_ModoExt DEFAULT(2),
    -- Artículo con el que se asienta el renglón. Es un artículo de VERDAD (no inventariable,
    -- clave SAT 78111807 'Tarifas del parqueadero', unidad Hora/HUR) para que el cobro, el ticket,
    -- el corte y el CFDI lo traten como cualquier otro renglón: un importe que viviera aparte
    -- habría que sumarlo a mano en esos cuatro lugares y en el quinto se olvida.
    IdArticuloServicio INT              NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_EstTar_Activo    DEFAULT(1),
    CONSTRAINT PK_EstTarifas PRIMARY KEY (IdTarifa)
);");

            // Holds the segments of a rate: each row belongs to one EstTarifas row through
            // IdTarifa. It carries a starting minute, a fraction length and a price per fraction,
            // plus an optional hour window and weekday text. A row inserted with only IdTarifa
            // starts at minute 0 with a 60-minute fraction priced at 0. The table is created
            // without its foreign key, which the next statement adds, so a table that already
            // exists without the key still gets it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstTarifaTramos', N'U') IS NULL
CREATE TABLE dbo.EstTarifaTramos (
    IdTramo           INT IDENTITY(1,1) NOT NULL,
    IdTarifa          INT               NOT NULL,
    Orden             INT               NOT NULL CONSTRAINT DF_EstTra_Orden     DEFAULT(0),
    DesdeMinuto       INT               NOT NULL CONSTRAINT DF_EstTra_Desde     DEFAULT(0),
    MinutosFraccion   INT               NOT NULL CONSTRAINT DF_EstTra_Fraccion  DEFAULT(60),
    ImporteFraccion   DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstTra_Importe   DEFAULT(0),
    -- Tarifa nocturna / fin de semana. NULL = rige todo el día / todos los días.
    HoraInicioVigencia TIME             NULL,
    HoraFinVigencia    TIME             NULL,
    DiasSemana        NVARCHAR(20)      NULL,
    CONSTRAINT PK_EstTarifaTramos PRIMARY KEY (IdTramo)
);");

            // The key is added only when both tables exist and no foreign key with this name is
            // present, so rerunning the step does nothing here. With no ON DELETE clause SQL
            // Server applies NO ACTION: deleting a rate that still has segments is rejected, and a
            // segment whose IdTarifa matches no rate cannot be inserted. The constraint is checked
            // against existing rows when added, so rows already pointing at a missing rate make
            // the ADD fail.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstTarifaTramos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.EstTarifas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_EstTramo_Tarifa')
    ALTER TABLE dbo.EstTarifaTramos
        ADD CONSTRAINT FK_EstTramo_Tarifa FOREIGN KEY (IdTarifa)
            REFERENCES dbo.EstTarifas(IdTarifa);");

            // Boleto.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletos', N'U') IS NULL
CREATE TABLE dbo.EstBoletos (
    IdBoleto          INT IDENTITY(1,1) NOT NULL,
    Folio             NVARCHAR(30)      NOT NULL,
    IdTienda          INT               NULL,
    IdCaja            INT               NULL,
    -- La PLACA no es opcional por capricho: el reglamento la exige impresa en el boleto.
    Placas            NVARCHAR(20)      NOT NULL CONSTRAINT DF_EstBol_Placas   DEFAULT(''),
    -- 'Sin placa' (moto, vehículo sin placa) es una columna y NO una placa vacía: 'no tiene' y
    -- 'el operador no la capturó' son cosas distintas y solo una de las dos es legítima.
    SinPlaca          BIT               NOT NULL CONSTRAINT DF_EstBol_SinPlaca DEFAULT(0),
    Modelo            NVARCHAR(60)      NULL,
    Color             NVARCHAR(30)      NULL,
    TipoVehiculo      NVARCHAR(30)      NULL,
    -- Estado en que ENTRÓ. La mitad de los reclamos por daño se resuelven con este renglón.
    Observaciones     NVARCHAR(300)     NULL,
    -- Valores declarados: es EVIDENCIA de qué había al entrar, en los dos sentidos. Apagado por
    -- omisión en la pantalla; que lo encienda el negocio que lo quiera, con su abogado enterado.
    ValoresDeclarados NVARCHAR(300)     NULL,
    ImporteValores    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstBol_ImpVal   DEFAULT(0),
    FechaEntrada      DATETIME          NOT NULL,
    FechaSalida       DATETIME          NULL,
    -- SNAPSHOT de la tarifa al ENTRAR el coche. Igual que el pagaré congela nombres y domicilios:
    -- el boleto es el contrato, y una reimpresión tiene que decir lo que el cliente recibió, no lo
    -- que digan hoy los catálogos. Sin esto, subir la tarifa a media tarde recalcularía a los que
    -- ya están adentro, cobrándoles un precio que no existía cuando llegaron.
    IdTarifa          INT               NULL,
    NombreTarifa      NVARCHAR(60)      NOT NULL CONSTRAINT DF_EstBol_NomTar   DEFAULT(''),
    TarifaJson        NVARCHAR(MAX)     NULL,
    MinutosTranscurridos INT            NOT NULL CONSTRAINT DF_EstBol_MinTrans DEFAULT(0),
    MinutosCobrados   INT               NOT NULL CONSTRAINT DF_EstBol_MinCobr  DEFAULT(0),
    ImporteTiempo     DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstBol_ImpTiem  DEFAULT(0),
    BoletoExtraviado  BIT               NOT NULL CONSTRAINT DF_EstBol_Extrav   DEFAULT(0),
    IdCartaResponsiva INT               NULL,
    -- NULL hasta que se cobra. Es el CANDADO contra el doble cobro (dos casetas de salida sobre el
    -- mismo boleto es el escenario real), no una bandera: una bandera no diría CUÁL venta cancelar.
    IdVenta           INT               NULL,
    IdUsuarioEntrada  INT               NULL,
    IdUsuarioSalida   INT               NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_EstBol_Activo   DEFAULT(1),
    CONSTRAINT PK_EstBoletos PRIMARY KEY (IdBoleto)
);");

            // Conceptos Extra del boleto.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletoConceptos', N'U') IS NULL
CREATE TABLE dbo.EstBoletoConceptos (
    IdConcepto        INT IDENTITY(1,1) NOT NULL,
    IdBoleto          INT               NOT NULL,
    Linea             INT               NOT NULL CONSTRAINT DF_EstCon_Linea    DEFAULT(1),
    IdArticulo        INT               NOT NULL,
    Descripcion       NVARCHAR(200)     NOT NULL CONSTRAINT DF_EstCon_Desc     DEFAULT(''),
    Cantidad          DECIMAL(18,3)     NOT NULL CONSTRAINT DF_EstCon_Cant     DEFAULT(1),
    PrecioUnitario    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstCon_Precio   DEFAULT(0),
    Notas             NVARCHAR(200)     NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_EstCon_Activo   DEFAULT(1),
    CONSTRAINT PK_EstBoletoConceptos PRIMARY KEY (IdConcepto)
);");

            // Applies the same pattern to extra concepts. Each concept row must point at an
            // existing ticket, and a ticket that still has concept rows cannot be deleted until
            // they are removed. The ticket table gets no foreign key to rates or letters in this
            // step, so its IdTarifa and IdCartaResponsiva are plain integers as far as the
            // database is concerned.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletoConceptos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.EstBoletos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_EstConcepto_Boleto')
    ALTER TABLE dbo.EstBoletoConceptos
        ADD CONSTRAINT FK_EstConcepto_Boleto FOREIGN KEY (IdBoleto)
            REFERENCES dbo.EstBoletos(IdBoleto);");

            // Carta responsiva Extravío de Boleto. Aval IMPRESO y firmado para cobrar.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstCartasResponsivas', N'U') IS NULL
CREATE TABLE dbo.EstCartasResponsivas (
    IdCarta           INT IDENTITY(1,1) NOT NULL,
    Folio             NVARCHAR(30)      NOT NULL CONSTRAINT DF_EstCar_Folio    DEFAULT(''),
    IdBoleto          INT               NULL,
    Fecha             DATETIME          NOT NULL,
    NombreReclama     NVARCHAR(150)     NOT NULL CONSTRAINT DF_EstCar_Nombre   DEFAULT(''),
    TipoIdentificacion   NVARCHAR(40)   NULL,
    NumeroIdentificacion NVARCHAR(60)   NULL,
    -- El cotejo contra la tarjeta de circulación es lo que exigen los reglamentos revisados.
    CotejoTarjetaCirculacion BIT         NOT NULL CONSTRAINT DF_EstCar_Cotejo  DEFAULT(0),
    FotoIdentificacion   VARBINARY(MAX) NULL,
    FotoTarjeta          VARBINARY(MAX) NULL,
    -- COPIA del texto que se firmó, no una FK al formato de hoy. Si el abogado cambia la redacción
    -- el mes que viene, las cartas ya firmadas no se pueden reescribir solas — misma regla del
    -- pagaré, y por la misma razón: una reimpresión debe decir lo que el cliente firmó.
    TextoImpreso      NVARCHAR(MAX)     NULL,
    ImporteCobrado    DECIMAL(18,2)     NOT NULL CONSTRAINT DF_EstCar_Importe  DEFAULT(0),
    IdUsuario         INT               NULL,
    Activo            BIT               NOT NULL CONSTRAINT DF_EstCar_Activo   DEFAULT(1),
    CONSTRAINT PK_EstCartasResponsivas PRIMARY KEY (IdCarta)
);");

            // Una placa NO puede tener dos boletos abiertos. Filtrado a los que siguen abiertos.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UQ_EstBoletos_PlacaAbierta' AND object_id = OBJECT_ID('dbo.EstBoletos'))
    CREATE UNIQUE INDEX UQ_EstBoletos_PlacaAbierta
        ON dbo.EstBoletos(Placas)
        WHERE FechaSalida IS NULL AND Activo = 1 AND SinPlaca = 0 AND Placas <> '';");

            // Makes folios unique, filtered to non-empty values. Two tickets with folio 'A-1' make
            // the second insert fail, while any number of tickets with an empty folio are
            // accepted. The existence check matches both the index name and object_id because
            // index names are unique only within a table.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UQ_EstBoletos_Folio' AND object_id = OBJECT_ID('dbo.EstBoletos'))
    CREATE UNIQUE INDEX UQ_EstBoletos_Folio ON dbo.EstBoletos(Folio) WHERE Folio <> '';");

            // Filtered to rows with no exit date, so the index holds only vehicles still inside,
            // ordered by entry time, and shrinks as tickets get a FechaSalida. Unlike the plate
            // index, its filter does not look at Activo, so an inactive ticket without FechaSalida
            // still appears in it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_EstBoletos_Abiertos' AND object_id = OBJECT_ID('dbo.EstBoletos'))
    CREATE INDEX IX_EstBoletos_Abiertos ON dbo.EstBoletos(FechaEntrada) WHERE FechaSalida IS NULL;");

            // Unfiltered, keyed on entry date first and store second. A date-range seek works
            // across all stores and the store column narrows rows within that range, but a query
            // by IdTienda alone cannot seek on it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_EstBoletos_FechaTienda' AND object_id = OBJECT_ID('dbo.EstBoletos'))
    CREATE INDEX IX_EstBoletos_FechaTienda ON dbo.EstBoletos(FechaEntrada, IdTienda);");

            // Keeps each rate's segments ordered by starting minute. The Orden column is not part
            // of the key, so sorting segments by Orden is not served by this index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstTarifaTramos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_EstTramos_Tarifa' AND object_id = OBJECT_ID('dbo.EstTarifaTramos'))
    CREATE INDEX IX_EstTramos_Tarifa ON dbo.EstTarifaTramos(IdTarifa, DesdeMinuto);");

            // SQL Server does not index foreign key columns on its own. This index lets a lookup
            // of a ticket's concepts, and the NO ACTION check when a ticket is deleted, seek by
            // IdBoleto instead of scanning the table.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EstBoletoConceptos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_EstConceptos_Boleto' AND object_id = OBJECT_ID('dbo.EstBoletoConceptos'))
    CREATE INDEX IX_EstConceptos_Boleto ON dbo.EstBoletoConceptos(IdBoleto);");
        }

        /// <summary>
        /// Gives the expense report view and the expense category view their own permission codes,
        /// replacing the codes they shared with the cash report and the payment-method settings.
        /// </summary>
        internal static void V378_GastosPermisosPropios(SqlConnection c, SqlTransaction tx)
        {
            // When TablaExisteMig reports the table missing, the step returns without running any
            // SQL. The permiso column is checked separately inside the batch with COL_LENGTH.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Each UPDATE touches a row only when its permission is null, empty, or still the
            // previous shared code. For example, GastosReporte with NULL or FUNC_RPT_CAJA becomes
            // FUNC_RPT_GASTOS, while one already set to any other code keeps it. After one run the
            // new code no longer matches the IN list, so a rerun changes nothing.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
BEGIN
    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_RPT_GASTOS'
     WHERE nombre_vista = N'GastosReporte'
       AND ISNULL(permiso, N'') IN (N'', N'FUNC_RPT_CAJA');

    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_GASTO_CATALOGO'
     WHERE nombre_vista = N'GastosCategorias'
       AND ISNULL(permiso, N'') IN (N'', N'FUNC_CFG_FORMAS_PAGO');
END");
        }
    }
}

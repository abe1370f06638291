/*
 * Holds idempotent T-SQL schema migrations as string arrays grouped by feature, plus a few single
 * SQL strings and plan tables of menu, permission and table names for other code to read. Every
 * batch first tests OBJECT_ID, COL_LENGTH, sys.indexes or row existence, so running it again
 * changes nothing, and seed inserts fire only on empty tables. Within an array, later batches test
 * for what earlier ones create, for example the filtered index on the NumeroChecador column added
 * one batch before, so elements must run in order and as separate batches. CREATE TRIGGER and
 * statements on just-added columns go through EXEC or sp_executesql so they compile on their own.
 */
using Microsoft.Data.SqlClient;
using Dapper;
using IxriZo.Core.Sincronizacion;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones de esquema seguras y re-ejecutables (todas usan IF ... IS NULL o IF NOT EXISTS).
/// </summary>
internal static partial class Migrations
{
    // ----- Lote: asistencia / reloj checador -----
    internal static readonly string[] LotesAsistencia =
    [
        """

        IF OBJECT_ID(N'dbo.AsistenciaDispositivos', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaDispositivos (
                IdDispositivo     INT IDENTITY(1,1) NOT NULL,
                NumeroSerie       NVARCHAR(40)  NOT NULL,
                Nombre            NVARCHAR(100) NULL,
                IdTienda          INT           NULL,
                Estado            NVARCHAR(12)  NOT NULL CONSTRAINT DF_AsistenciaDispositivos_Estado DEFAULT (N'Pendiente'),
                UltimoContactoUtc DATETIME2(0)  NULL,
                FechaAlta         DATETIME      NOT NULL CONSTRAINT DF_AsistenciaDispositivos_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaDispositivos PRIMARY KEY (IdDispositivo),
                CONSTRAINT UX_AsistenciaDispositivos_Serie UNIQUE (NumeroSerie),
                CONSTRAINT CK_AsistenciaDispositivos_Estado CHECK (Estado IN (N'Pendiente', N'Activo', N'Bloqueado'))
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaChecadas', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaChecadas (
                IdChecada      BIGINT IDENTITY(1,1) NOT NULL,
                IdDispositivo  INT           NOT NULL,
                NumeroChecador NVARCHAR(24)  NOT NULL,
                FechaHoraReloj DATETIME2(0)  NOT NULL,
                Estado         NVARCHAR(10)  NULL,
                Verificacion   NVARCHAR(10)  NULL,
                RecibidoUtc    DATETIME2(0)  NOT NULL CONSTRAINT DF_AsistenciaChecadas_RecibidoUtc DEFAULT (SYSUTCDATETIME()),
                LineaCruda     NVARCHAR(400) NULL,
                CONSTRAINT PK_AsistenciaChecadas PRIMARY KEY (IdChecada),
                CONSTRAINT FK_AsistenciaChecadas_Dispositivo FOREIGN KEY (IdDispositivo) REFERENCES dbo.AsistenciaDispositivos (IdDispositivo),
                CONSTRAINT UX_AsistenciaChecadas_Natural UNIQUE (IdDispositivo, NumeroChecador, FechaHoraReloj)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaChecadas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AsistenciaChecadas_Numero_Fecha' AND object_id = OBJECT_ID(N'dbo.AsistenciaChecadas'))
            CREATE INDEX IX_AsistenciaChecadas_Numero_Fecha ON dbo.AsistenciaChecadas (NumeroChecador, FechaHoraReloj) INCLUDE (IdDispositivo);

        IF OBJECT_ID(N'dbo.AsistenciaAjustes', N'U') IS NULL AND OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaAjustes (
                IdAjuste          INT IDENTITY(1,1) NOT NULL,
                IdEmpleado        INT           NOT NULL,
                Fecha             DATE          NOT NULL,
                Tipo              NVARCHAR(20)  NOT NULL,
                FechaHora         DATETIME2(0)  NULL,
                IdChecadaAnulada  BIGINT        NULL,
                IdAjusteRevertido INT           NULL,
                Justificacion     NVARCHAR(20)  NULL,
                Horas             DECIMAL(9,2)  NULL,
                Motivo            NVARCHAR(300) NOT NULL,
                IdUsuario         INT           NULL,
                IdOperacion       UNIQUEIDENTIFIER NOT NULL CONSTRAINT DF_AsistenciaAjustes_IdOperacion DEFAULT (NEWID()),
                Origen            NVARCHAR(20)  NOT NULL,
                IdCaja            INT           NULL,
                Dispositivo       NVARCHAR(100) NULL,
                FechaRegistro     DATETIME      NOT NULL CONSTRAINT DF_AsistenciaAjustes_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaAjustes PRIMARY KEY (IdAjuste),
                CONSTRAINT FK_AsistenciaAjustes_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados (IdEmpleado),
                CONSTRAINT FK_AsistenciaAjustes_Checada FOREIGN KEY (IdChecadaAnulada) REFERENCES dbo.AsistenciaChecadas (IdChecada),
                CONSTRAINT FK_AsistenciaAjustes_Revertido FOREIGN KEY (IdAjusteRevertido) REFERENCES dbo.AsistenciaAjustes (IdAjuste),
                CONSTRAINT UX_AsistenciaAjustes_Operacion UNIQUE (IdOperacion),
                CONSTRAINT CK_AsistenciaAjustes_Tipo CHECK (Tipo IN (N'AgregarChecada', N'AnularChecada', N'Justificar', N'AutorizarHorasExtra', N'Revertir')),
                CONSTRAINT CK_AsistenciaAjustes_Motivo CHECK (LEN(LTRIM(RTRIM(Motivo))) > 0),
                CONSTRAINT CK_AsistenciaAjustes_Origen CHECK (Origen IN (N'Escritorio', N'ToGo')),
                -- Un CHECK que da UNKNOWN se cumple: por eso cada columna obligatoria de su tipo lleva IS NOT NULL antes de compararse.
                CONSTRAINT CK_AsistenciaAjustes_Forma CHECK (
                       (Tipo = N'AgregarChecada'      AND FechaHora IS NOT NULL AND IdChecadaAnulada IS NULL AND IdAjusteRevertido IS NULL AND Justificacion IS NULL AND Horas IS NULL)
                    OR (Tipo = N'AnularChecada'       AND IdChecadaAnulada IS NOT NULL AND FechaHora IS NULL AND IdAjusteRevertido IS NULL AND Justificacion IS NULL AND Horas IS NULL)
                    OR (Tipo = N'Justificar'          AND Justificacion IS NOT NULL AND Justificacion IN (N'PermisoConGoce', N'PermisoSinGoce', N'Vacaciones') AND FechaHora IS NULL AND IdChecadaAnulada IS NULL AND IdAjusteRevertido IS NULL AND Horas IS NULL)
                    OR (Tipo = N'AutorizarHorasExtra' AND Horas IS NOT NULL AND Horas >= 0 AND FechaHora IS NULL AND IdChecadaAnulada IS NULL AND IdAjusteRevertido IS NULL AND Justificacion IS NULL)
                    OR (Tipo = N'Revertir'            AND IdAjusteRevertido IS NOT NULL AND FechaHora IS NULL AND IdChecadaAnulada IS NULL AND Justificacion IS NULL AND Horas IS NULL))
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaAjustes', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AsistenciaAjustes_Empleado_Fecha' AND object_id = OBJECT_ID(N'dbo.AsistenciaAjustes'))
            CREATE INDEX IX_AsistenciaAjustes_Empleado_Fecha ON dbo.AsistenciaAjustes (IdEmpleado, Fecha);

        IF OBJECT_ID(N'dbo.AsistenciaHorarios', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaHorarios (
                IdHorario INT IDENTITY(1,1) NOT NULL,
                Nombre    NVARCHAR(100) NOT NULL,
                Orden     INT           NOT NULL CONSTRAINT DF_AsistenciaHorarios_Orden DEFAULT (0),
                Activo    BIT           NOT NULL CONSTRAINT DF_AsistenciaHorarios_Activo DEFAULT (1),
                FechaAlta DATETIME      NOT NULL CONSTRAINT DF_AsistenciaHorarios_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaHorarios PRIMARY KEY (IdHorario)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaHorarioDias', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaHorarioDias (
                IdHorario     INT     NOT NULL,
                DiaSemana     TINYINT NOT NULL,
                Entrada       TIME(0) NULL,
                Salida        TIME(0) NULL,
                MinutosComida INT     NOT NULL CONSTRAINT DF_AsistenciaHorarioDias_MinutosComida DEFAULT (0),
                CONSTRAINT PK_AsistenciaHorarioDias PRIMARY KEY (IdHorario, DiaSemana),
                CONSTRAINT FK_AsistenciaHorarioDias_Horario FOREIGN KEY (IdHorario) REFERENCES dbo.AsistenciaHorarios (IdHorario),
                CONSTRAINT CK_AsistenciaHorarioDias_Dia CHECK (DiaSemana BETWEEN 1 AND 7),
                CONSTRAINT CK_AsistenciaHorarioDias_Horas CHECK ((Entrada IS NULL AND Salida IS NULL) OR (Entrada IS NOT NULL AND Salida IS NOT NULL AND Entrada <> Salida)),
                CONSTRAINT CK_AsistenciaHorarioDias_Comida CHECK (MinutosComida >= 0)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaEmpleadoHorario', N'U') IS NULL AND OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaEmpleadoHorario (
                IdAsignacion  INT IDENTITY(1,1) NOT NULL,
                IdEmpleado    INT           NOT NULL,
                IdHorario     INT           NOT NULL,
                VigenteDesde  DATE          NOT NULL,
                Motivo        NVARCHAR(300) NULL,
                IdUsuario     INT           NULL,
                FechaRegistro DATETIME      NOT NULL CONSTRAINT DF_AsistenciaEmpleadoHorario_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaEmpleadoHorario PRIMARY KEY (IdAsignacion),
                CONSTRAINT FK_AsistenciaEmpleadoHorario_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados (IdEmpleado),
                CONSTRAINT FK_AsistenciaEmpleadoHorario_Horario FOREIGN KEY (IdHorario) REFERENCES dbo.AsistenciaHorarios (IdHorario)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaEmpleadoHorario', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AsistenciaEmpleadoHorario_Empleado' AND object_id = OBJECT_ID(N'dbo.AsistenciaEmpleadoHorario'))
            CREATE INDEX IX_AsistenciaEmpleadoHorario_Empleado ON dbo.AsistenciaEmpleadoHorario (IdEmpleado, VigenteDesde);

        IF OBJECT_ID(N'dbo.AsistenciaReglas', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaReglas (
                IdRegla                        INT IDENTITY(1,1) NOT NULL,
                IdHorario                      INT           NULL,
                MinutosTolerancia              INT           NOT NULL CONSTRAINT DF_AsistenciaReglas_MinutosTolerancia DEFAULT (10),
                MinutosDuplicado               INT           NOT NULL CONSTRAINT DF_AsistenciaReglas_MinutosDuplicado DEFAULT (2),
                MinutosAnticipacionEntrada     INT           NOT NULL CONSTRAINT DF_AsistenciaReglas_MinutosAnticipacionEntrada DEFAULT (240),
                DiaInicioSemana                TINYINT       NOT NULL CONSTRAINT DF_AsistenciaReglas_DiaInicioSemana DEFAULT (1),
                RetardosParaPerderPuntualidad  INT           NOT NULL CONSTRAINT DF_AsistenciaReglas_RetardosParaPerderPuntualidad DEFAULT (1),
                BonoPuntualidadTipo            NVARCHAR(20)  NOT NULL CONSTRAINT DF_AsistenciaReglas_BonoPuntualidadTipo DEFAULT (N'Ninguno'),
                BonoPuntualidadValor           DECIMAL(18,4) NOT NULL CONSTRAINT DF_AsistenciaReglas_BonoPuntualidadValor DEFAULT (0),
                BonoAsistenciaTipo             NVARCHAR(20)  NOT NULL CONSTRAINT DF_AsistenciaReglas_BonoAsistenciaTipo DEFAULT (N'Ninguno'),
                BonoAsistenciaValor            DECIMAL(18,4) NOT NULL CONSTRAINT DF_AsistenciaReglas_BonoAsistenciaValor DEFAULT (0),
                PermisoConGocePierdeAsistencia BIT           NOT NULL CONSTRAINT DF_AsistenciaReglas_PermisoConGocePierdeAsistencia DEFAULT (0),
                DescontarTiempoNoTrabajado     BIT           NOT NULL CONSTRAINT DF_AsistenciaReglas_DescontarTiempoNoTrabajado DEFAULT (0),
                RetardosEquivalenFalta         INT           NULL,
                MinutosMinimosExcedente        INT           NOT NULL CONSTRAINT DF_AsistenciaReglas_MinutosMinimosExcedente DEFAULT (0),
                Activo                         BIT           NOT NULL CONSTRAINT DF_AsistenciaReglas_Activo DEFAULT (1),
                FechaAlta                      DATETIME      NOT NULL CONSTRAINT DF_AsistenciaReglas_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaReglas PRIMARY KEY (IdRegla),
                CONSTRAINT FK_AsistenciaReglas_Horario FOREIGN KEY (IdHorario) REFERENCES dbo.AsistenciaHorarios (IdHorario),
                CONSTRAINT UX_AsistenciaReglas_Horario UNIQUE (IdHorario),
                CONSTRAINT CK_AsistenciaReglas_MinutosTolerancia CHECK (MinutosTolerancia >= 0),
                CONSTRAINT CK_AsistenciaReglas_MinutosDuplicado CHECK (MinutosDuplicado >= 0),
                CONSTRAINT CK_AsistenciaReglas_MinutosAnticipacionEntrada CHECK (MinutosAnticipacionEntrada BETWEEN 0 AND 720),
                CONSTRAINT CK_AsistenciaReglas_DiaInicioSemana CHECK (DiaInicioSemana BETWEEN 1 AND 7),
                CONSTRAINT CK_AsistenciaReglas_RetardosParaPerderPuntualidad CHECK (RetardosParaPerderPuntualidad >= 1),
                CONSTRAINT CK_AsistenciaReglas_BonoPuntualidadTipo CHECK (BonoPuntualidadTipo IN (N'Ninguno', N'Fijo', N'PorcentajeSalario')),
                CONSTRAINT CK_AsistenciaReglas_BonoPuntualidadValor CHECK (BonoPuntualidadValor >= 0),
                CONSTRAINT CK_AsistenciaReglas_BonoAsistenciaTipo CHECK (BonoAsistenciaTipo IN (N'Ninguno', N'Fijo', N'PorcentajeSalario')),
                CONSTRAINT CK_AsistenciaReglas_BonoAsistenciaValor CHECK (BonoAsistenciaValor >= 0),
                CONSTRAINT CK_AsistenciaReglas_RetardosEquivalenFalta CHECK (RetardosEquivalenFalta IS NULL OR RetardosEquivalenFalta >= 2),
                CONSTRAINT CK_AsistenciaReglas_MinutosMinimosExcedente CHECK (MinutosMinimosExcedente BETWEEN 0 AND 240)
            );
        END;

        IF OBJECT_ID(N'dbo.NominaDiasFestivos', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.NominaDiasFestivos (
                IdDiaFestivo INT IDENTITY(1,1) NOT NULL,
                Fecha        DATE          NOT NULL,
                Nombre       NVARCHAR(100) NOT NULL,
                Activo       BIT           NOT NULL CONSTRAINT DF_NominaDiasFestivos_Activo DEFAULT (1),
                FechaAlta    DATETIME      NOT NULL CONSTRAINT DF_NominaDiasFestivos_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_NominaDiasFestivos PRIMARY KEY (IdDiaFestivo),
                CONSTRAINT UX_NominaDiasFestivos_Fecha UNIQUE (Fecha)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaAplicaciones', N'U') IS NULL
           AND OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.NominaPeriodos', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.NominaRecibos', N'U') IS NOT NULL
        BEGIN
            CREATE TABLE dbo.AsistenciaAplicaciones (
                IdAplicacion        INT IDENTITY(1,1) NOT NULL,
                IdPeriodo           INT            NOT NULL,
                IdRecibo            INT            NOT NULL,
                IdEmpleado          INT            NOT NULL,
                -- El rango evaluado: no está amarrado al período del recibo (diseño §6.5), así que se guarda.
                Desde               DATE           NOT NULL,
                Hasta               DATE           NOT NULL,
                -- Los contadores van sin valor por omisión: quien escribe los declara todos.
                Faltas              INT            NOT NULL,
                Retardos            INT            NOT NULL,
                HorasExtra          DECIMAL(9,2)   NOT NULL,
                BonoPuntualidad     DECIMAL(18,2)  NOT NULL,
                BonoAsistencia      DECIMAL(18,2)  NOT NULL,
                MinutosNoTrabajados INT            NOT NULL,
                Resultado           NVARCHAR(MAX)  NOT NULL,
                VersionCalculo      NVARCHAR(20)   NOT NULL,
                IdUsuario           INT            NULL,
                FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_AsistenciaAplicaciones_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
                CONSTRAINT PK_AsistenciaAplicaciones PRIMARY KEY (IdAplicacion),
                CONSTRAINT FK_AsistenciaAplicaciones_Periodo FOREIGN KEY (IdPeriodo) REFERENCES dbo.NominaPeriodos (IdPeriodo),
                CONSTRAINT FK_AsistenciaAplicaciones_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos (IdRecibo),
                CONSTRAINT FK_AsistenciaAplicaciones_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados (IdEmpleado)
            );
        END;

        IF OBJECT_ID(N'dbo.AsistenciaAplicaciones', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AsistenciaAplicaciones_Recibo' AND object_id = OBJECT_ID(N'dbo.AsistenciaAplicaciones'))
            CREATE INDEX IX_AsistenciaAplicaciones_Recibo ON dbo.AsistenciaAplicaciones (IdRecibo, IdAplicacion);

        """,
        // El identificador que marca el empleado en el reloj. NULL = sin vincular; la llave del reloj es única (índice filtrado).
        """

        IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'NumeroChecador') IS NULL
            ALTER TABLE dbo.Empleados ADD NumeroChecador NVARCHAR(24) NULL;
        IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'IdTiendaChecador') IS NULL
            ALTER TABLE dbo.Empleados ADD IdTiendaChecador INT NULL;
        IF OBJECT_ID(N'dbo.NominaFaltasPermisos', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaFaltasPermisos', 'Origen') IS NULL
            ALTER TABLE dbo.NominaFaltasPermisos ADD Origen NVARCHAR(20) NULL;
        IF OBJECT_ID(N'dbo.NominaHorasExtra', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaHorasExtra', 'Origen') IS NULL
            ALTER TABLE dbo.NominaHorasExtra ADD Origen NVARCHAR(20) NULL;

        """,
        """

        IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.Empleados', 'NumeroChecador') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Empleados_NumeroChecador' AND object_id = OBJECT_ID(N'dbo.Empleados'))
            CREATE UNIQUE INDEX UX_Empleados_NumeroChecador ON dbo.Empleados (NumeroChecador) WHERE NumeroChecador IS NOT NULL;

        """,
        // Una checada no se modifica ni se borra: el trigger rechaza el DELETE y el UPDATE que cambie algún valor.
        """

        IF OBJECT_ID(N'dbo.AsistenciaChecadas', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.TR_AsistenciaChecadas_Inmutable', N'TR') IS NULL
            EXEC (N'CREATE TRIGGER dbo.TR_AsistenciaChecadas_Inmutable ON dbo.AsistenciaChecadas
        AFTER UPDATE, DELETE
        AS
        BEGIN
            -- Rechaza un DELETE y un UPDATE que cambie algún valor; el que reescribe los mismos valores (el espejo del modo híbrido) pasa.
            -- Las dos listas llevan TODAS las columnas de la tabla: la que se agregue después se suma a ambas, o su cambio pasaría.
            -- Las cadenas se comparan como binario (la comparación de texto ignora mayúsculas y espacios finales).
            IF EXISTS (
                SELECT IdChecada, IdDispositivo, CAST(NumeroChecador AS VARBINARY(MAX)), FechaHoraReloj, CAST(Estado AS VARBINARY(MAX)),
                       CAST(Verificacion AS VARBINARY(MAX)), RecibidoUtc, CAST(LineaCruda AS VARBINARY(MAX))
                FROM deleted
                EXCEPT
                SELECT IdChecada, IdDispositivo, CAST(NumeroChecador AS VARBINARY(MAX)), FechaHoraReloj, CAST(Estado AS VARBINARY(MAX)),
                       CAST(Verificacion AS VARBINARY(MAX)), RecibidoUtc, CAST(LineaCruda AS VARBINARY(MAX))
                FROM inserted)
                THROW 51000, N''Las checadas del reloj no se modifican ni se borran: se corrigen con un ajuste.'', 1;
        END');

        """,
        // Un ajuste no se modifica ni se borra: se corrige con «Revertir».
        """

        IF OBJECT_ID(N'dbo.AsistenciaAjustes', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.TR_AsistenciaAjustes_Inmutable', N'TR') IS NULL
            EXEC (N'CREATE TRIGGER dbo.TR_AsistenciaAjustes_Inmutable ON dbo.AsistenciaAjustes
        AFTER UPDATE, DELETE
        AS
        BEGIN
            -- Rechaza un DELETE y un UPDATE que cambie algún valor; el que reescribe los mismos valores (el espejo del modo híbrido) pasa.
            -- Las dos listas llevan TODAS las columnas de la tabla: la que se agregue después se suma a ambas, o su cambio pasaría.
            -- Las cadenas se comparan como binario (la comparación de texto ignora mayúsculas y espacios finales).
            IF EXISTS (
                SELECT IdAjuste, IdEmpleado, Fecha, CAST(Tipo AS VARBINARY(MAX)), FechaHora, IdChecadaAnulada, IdAjusteRevertido,
                       CAST(Justificacion AS VARBINARY(MAX)), Horas, CAST(Motivo AS VARBINARY(MAX)), IdUsuario, IdOperacion,
                       CAST(Origen AS VARBINARY(MAX)), IdCaja, CAST(Dispositivo AS VARBINARY(MAX)), FechaRegistro
                FROM deleted
                EXCEPT
                SELECT IdAjuste, IdEmpleado, Fecha, CAST(Tipo AS VARBINARY(MAX)), FechaHora, IdChecadaAnulada, IdAjusteRevertido,
                       CAST(Justificacion AS VARBINARY(MAX)), Horas, CAST(Motivo AS VARBINARY(MAX)), IdUsuario, IdOperacion,
                       CAST(Origen AS VARBINARY(MAX)), IdCaja, CAST(Dispositivo AS VARBINARY(MAX)), FechaRegistro
                FROM inserted)
                THROW 51000, N''Los ajustes de asistencia no se modifican ni se borran: se corrigen con «Revertir».'', 1;
        END');

        """,
        // Siembra de la regla general (IdHorario NULL) con los valores por omisión, solo si no hay ninguna.
        """

        IF NOT EXISTS (SELECT 1 FROM dbo.AsistenciaReglas)
            INSERT INTO dbo.AsistenciaReglas
                (IdHorario, MinutosTolerancia, MinutosDuplicado, MinutosAnticipacionEntrada, DiaInicioSemana, RetardosParaPerderPuntualidad,
                 BonoPuntualidadTipo, BonoPuntualidadValor, BonoAsistenciaTipo, BonoAsistenciaValor,
                 PermisoConGocePierdeAsistencia, DescontarTiempoNoTrabajado, RetardosEquivalenFalta, MinutosMinimosExcedente, Activo)
            VALUES
                (NULL, 10, 2, 240, 1, 1,
                 N'Ninguno', 0, N'Ninguno', 0,
                 0, 0, NULL, 0, 1);

        """
    ];

    // ----- Lote: autorizaciones remotas -----
    internal static readonly string[] LotesAutorizacionesRemotas =
    [
        """
        IF OBJECT_ID(N'dbo.AutorizacionesRemotas', N'U') IS NULL
        CREATE TABLE dbo.AutorizacionesRemotas (
            IdAutorizacionRemota INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AutorizacionesRemotas PRIMARY KEY,
            Permiso              NVARCHAR(120) NOT NULL,
            Operacion            NVARCHAR(200) NOT NULL,
            Encabezado           NVARCHAR(500) NULL,
            Motivo               NVARCHAR(500) NULL,
            IdUsuarioSolicita    INT           NULL,
            UsuarioSolicita      NVARCHAR(100) NULL,
            IdCaja               INT           NULL,
            IdTienda             INT           NULL,
            Equipo               NVARCHAR(120) NULL,
            FechaSolicitud       DATETIME      NOT NULL CONSTRAINT DF_AutorizacionesRemotas_Fecha DEFAULT (dbo.fn_HoraLocal()),
            FechaExpiraUtc       DATETIME2(0)  NOT NULL,
            Estado               NVARCHAR(20)  NOT NULL CONSTRAINT DF_AutorizacionesRemotas_Estado DEFAULT (N'Pendiente'),
            FechaRespuesta       DATETIME      NULL,
            IdUsuarioResponde    INT           NULL,
            UsuarioResponde      NVARCHAR(100) NULL,
            Comentario           NVARCHAR(500) NULL,
            Canal                NVARCHAR(20)  NULL,
            CONSTRAINT CK_AutorizacionesRemotas_Estado
                CHECK (Estado IN ('Pendiente', 'Aprobada', 'Rechazada', 'Cancelada', 'Caducada', 'AutorizadaLocal'))
        );
        """,
        """
        IF OBJECT_ID(N'dbo.AutorizacionesRemotas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AutorizacionesRemotas_Pendientes'
                           AND object_id = OBJECT_ID(N'dbo.AutorizacionesRemotas'))
            CREATE INDEX IX_AutorizacionesRemotas_Pendientes
                ON dbo.AutorizacionesRemotas (IdTienda, FechaSolicitud) WHERE Estado = N'Pendiente';
        """,
        """
        IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.BitacoraAutorizaciones', 'Motivo') IS NULL
            ALTER TABLE dbo.BitacoraAutorizaciones ADD Motivo NVARCHAR(500) NULL;
        """,
        """
        IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.BitacoraAutorizaciones', 'IdAutorizacionRemota') IS NULL
            ALTER TABLE dbo.BitacoraAutorizaciones ADD IdAutorizacionRemota INT NULL;
        """
    ];

    // ----- Lote: cola de cancelaciones de venta pendientes -----
    internal static readonly string[] LotesCancelacionVentaPendiente =
    [
        """

        IF OBJECT_ID(N'dbo.CancelacionVentaPendiente', N'U') IS NULL
        CREATE TABLE dbo.CancelacionVentaPendiente (
            IdCancelacionVentaPendiente INT IDENTITY(1,1) NOT NULL,
            IdFactura                   INT               NOT NULL,
            IdVenta                     INT               NOT NULL,
            FechaSolicitud              DATETIME          NOT NULL CONSTRAINT DF_CancelacionVentaPendiente_FechaSolicitud DEFAULT (dbo.fn_HoraLocal()),
            IdUsuarioSolicito           INT               NULL,
            IdUsuarioAutorizo           INT               NULL,
            IdTienda                    INT               NULL,
            IdCaja                      INT               NULL,
            Motivo                      NVARCHAR(500)     NOT NULL CONSTRAINT DF_CancelacionVentaPendiente_Motivo DEFAULT (N''),
            Estado                      NVARCHAR(20)      NOT NULL CONSTRAINT DF_CancelacionVentaPendiente_Estado DEFAULT (N'Pendiente'),
            FechaResuelta               DATETIME          NULL,
            IdUsuarioResolvio           INT               NULL,
            Resultado                   NVARCHAR(1000)    NULL,
            CONSTRAINT PK_CancelacionVentaPendiente PRIMARY KEY (IdCancelacionVentaPendiente),
            CONSTRAINT CK_CancelacionVentaPendiente_Estado CHECK (Estado IN (N'Pendiente', N'Cancelada', N'Omitida', N'Descartada'))
        );
        """,
        """

        IF OBJECT_ID(N'dbo.CancelacionVentaPendiente', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'UX_CancelacionVentaPendiente_Pendiente' AND object_id = OBJECT_ID(N'dbo.CancelacionVentaPendiente'))
            CREATE UNIQUE INDEX UX_CancelacionVentaPendiente_Pendiente ON dbo.CancelacionVentaPendiente (IdFactura, IdVenta)
                WHERE Estado = N'Pendiente';
        """,
        """

        IF OBJECT_ID(N'dbo.CancelacionVentaPendiente', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'IX_CancelacionVentaPendiente_Venta' AND object_id = OBJECT_ID(N'dbo.CancelacionVentaPendiente'))
            CREATE INDEX IX_CancelacionVentaPendiente_Venta ON dbo.CancelacionVentaPendiente (IdVenta)
                INCLUDE (IdFactura, Estado);
        """
    ];

    // ----- Lote: IVA de cargos de terceros y pagos a cuenta aplicados -----
    internal static readonly string[] LotesCargosIva =
    [
        """

        IF OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL
        CREATE TABLE dbo.CargosTerceroIva (
            IdCargoIva          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CargosTerceroIva PRIMARY KEY,
            Libro               CHAR(1)        NOT NULL,
            IdMovimiento        BIGINT         NOT NULL,
            Tasa                DECIMAL(9,6)   NOT NULL,
            Base                DECIMAL(18,2)  NOT NULL,
            Iva                 DECIMAL(18,2)  NOT NULL,
            IdUsuario           INT            NULL,
            FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_CargosTerceroIva_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
            CONSTRAINT CK_CargosTerceroIva_Libro CHECK (Libro IN ('C', 'P'))
        );
        """,
        """

        IF OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CargosTerceroIva_Movimiento' AND object_id = OBJECT_ID(N'dbo.CargosTerceroIva'))
            CREATE UNIQUE INDEX UX_CargosTerceroIva_Movimiento ON dbo.CargosTerceroIva (Libro, IdMovimiento);
        """,
        """

        IF OBJECT_ID(N'dbo.PagosACuentaAplicados', N'U') IS NULL
        CREATE TABLE dbo.PagosACuentaAplicados (
            IdAplicacion        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PagosACuentaAplicados PRIMARY KEY,
            IdPagoProveedor     INT            NOT NULL,
            TipoDocumento       NVARCHAR(40)   NOT NULL,
            IdDocumento         INT            NOT NULL,
            IdPoliza            INT            NOT NULL,
            Monto               DECIMAL(18,2)  NOT NULL,
            FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_PagosACuentaAplicados_FechaRegistro DEFAULT (dbo.fn_HoraLocal())
        );
        """,
        """

        IF OBJECT_ID(N'dbo.PagosACuentaAplicados', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PagosACuentaAplicados_Pago' AND object_id = OBJECT_ID(N'dbo.PagosACuentaAplicados'))
            CREATE UNIQUE INDEX UX_PagosACuentaAplicados_Pago ON dbo.PagosACuentaAplicados (IdPagoProveedor, TipoDocumento, IdDocumento, IdPoliza);
        """,
        """

        IF OBJECT_ID(N'dbo.PagosACuentaAplicados', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PagosACuentaAplicados_Documento' AND object_id = OBJECT_ID(N'dbo.PagosACuentaAplicados'))
            CREATE INDEX IX_PagosACuentaAplicados_Documento ON dbo.PagosACuentaAplicados (TipoDocumento, IdDocumento) INCLUDE (Monto, IdPoliza);
        """
    ];

    // ----- Lote: catálogo de pagos EMIDA — carrier, comisión del proveedor y referencias -----
    internal static readonly string[] LotesCatalogoEmida =
    [
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'CarrierId') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD CarrierId NVARCHAR(20) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'Subcategoria') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD Subcategoria NVARCHAR(100) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'ComisionProveedor') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD ComisionProveedor DECIMAL(18,4) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'Moneda') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD Moneda NVARCHAR(5) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'MontoMinimo') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD MontoMinimo DECIMAL(18,2) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'MontoMaximo') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD MontoMaximo DECIMAL(18,2) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'TipoPago') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD TipoPago NVARCHAR(60) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'EnCatalogoAsignado') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD EnCatalogoAsignado BIT NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductoReferencias', N'U') IS NULL
        CREATE TABLE dbo.EmidaProductoReferencias (
            IdEmidaProductoReferencia INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmidaProductoReferencias PRIMARY KEY,
            SKU                 NVARCHAR(50)  NOT NULL,
            Orden               INT           NOT NULL,
            Nombre              NVARCHAR(100) NULL,
            TipoCampo           NVARCHAR(5)   NULL,
            LongitudMinima      INT           NULL,
            LongitudMaxima      INT           NULL,
            Prefijo             NVARCHAR(10)  NULL,
            Ayuda               NVARCHAR(500) NULL,
            UrlImagen           NVARCHAR(500) NULL,
            ExtraObligatoria    BIT           NOT NULL CONSTRAINT DF_EmidaProductoReferencias_ExtraObligatoria DEFAULT (0),
            ExtraNombre         NVARCHAR(100) NULL,
            ExtraTipoCampo      NVARCHAR(5)   NULL,
            ExtraLongitudMinima INT           NULL,
            ExtraLongitudMaxima INT           NULL,
            ExtraPrefijo        NVARCHAR(10)  NULL,
            ExtraAyuda          NVARCHAR(500) NULL,
            CONSTRAINT UX_EmidaProductoReferencias_SKU_Orden UNIQUE (SKU, Orden)
        );
        """
    ];

    // ----- Lote: catálogos personalizados con dependencias -----
    internal static readonly string[] LotesCatalogosExtendidos =
    [
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidos', N'U') IS NULL
        CREATE TABLE dbo.CatalogosExtendidos (
            IdCatalogoExt   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CatalogosExtendidos PRIMARY KEY,
            Clave           NVARCHAR(20)  NOT NULL,
            Descripcion     NVARCHAR(60)  NOT NULL,
            IdCatalogoPadre INT           NULL,
            Obligatorio     BIT           NOT NULL CONSTRAINT DF_CatalogosExtendidos_Obligatorio DEFAULT (0),
            Orden           INT           NOT NULL CONSTRAINT DF_CatalogosExtendidos_Orden DEFAULT (0),
            Activo          BIT           NOT NULL CONSTRAINT DF_CatalogosExtendidos_Activo DEFAULT (1),
            CONSTRAINT FK_CatalogosExtendidos_Padre FOREIGN KEY (IdCatalogoPadre)
                REFERENCES dbo.CatalogosExtendidos (IdCatalogoExt)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidos', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CatalogosExtendidos_Clave'
                                                       AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidos'))
            EXEC sp_executesql N'CREATE UNIQUE INDEX UX_CatalogosExtendidos_Clave
                ON dbo.CatalogosExtendidos (Clave)';
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidos', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CatalogosExtendidos_Descripcion'
                                                       AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidos'))
            EXEC sp_executesql N'CREATE UNIQUE INDEX UX_CatalogosExtendidos_Descripcion
                ON dbo.CatalogosExtendidos (Descripcion) WHERE Activo = 1';
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidosValores', N'U') IS NULL
           AND OBJECT_ID(N'dbo.CatalogosExtendidos', N'U') IS NOT NULL
        CREATE TABLE dbo.CatalogosExtendidosValores (
            IdValorExt    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CatalogosExtendidosValores PRIMARY KEY,
            IdCatalogoExt INT           NOT NULL,
            Clave         NVARCHAR(20)  NOT NULL,
            Descripcion   NVARCHAR(100) NOT NULL,
            IdValorPadre  INT           NULL,
            Orden         INT           NOT NULL CONSTRAINT DF_CatalogosExtendidosValores_Orden DEFAULT (0),
            Activo        BIT           NOT NULL CONSTRAINT DF_CatalogosExtendidosValores_Activo DEFAULT (1),
            CONSTRAINT FK_CatalogosExtendidosValores_Catalogo FOREIGN KEY (IdCatalogoExt)
                REFERENCES dbo.CatalogosExtendidos (IdCatalogoExt),
            CONSTRAINT FK_CatalogosExtendidosValores_Padre FOREIGN KEY (IdValorPadre)
                REFERENCES dbo.CatalogosExtendidosValores (IdValorExt)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidosValores', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CatalogosExtendidosValores_Clave'
                                                       AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidosValores'))
            EXEC sp_executesql N'CREATE UNIQUE INDEX UX_CatalogosExtendidosValores_Clave
                ON dbo.CatalogosExtendidosValores (IdCatalogoExt, Clave)';
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidosValores', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CatalogosExtendidosValores_CatalogoValor'
                                                       AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidosValores'))
            EXEC sp_executesql N'CREATE UNIQUE INDEX UX_CatalogosExtendidosValores_CatalogoValor
                ON dbo.CatalogosExtendidosValores (IdCatalogoExt, IdValorExt)';
        """,
        """

        IF OBJECT_ID(N'dbo.CatalogosExtendidosValores', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CatalogosExtendidosValores_Padre'
                                                       AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidosValores'))
            EXEC sp_executesql N'CREATE INDEX IX_CatalogosExtendidosValores_Padre
                ON dbo.CatalogosExtendidosValores (IdValorPadre)';
        """,
        """

        IF OBJECT_ID(N'dbo.ArticuloCatalogoExtendido', N'U') IS NULL
           AND EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CatalogosExtendidosValores_CatalogoValor'
                                                   AND object_id = OBJECT_ID(N'dbo.CatalogosExtendidosValores'))
        CREATE TABLE dbo.ArticuloCatalogoExtendido (
            IdArticulo    INT NOT NULL,
            IdCatalogoExt INT NOT NULL,
            IdValorExt    INT NOT NULL,
            CONSTRAINT PK_ArticuloCatalogoExtendido PRIMARY KEY (IdArticulo, IdCatalogoExt),
            CONSTRAINT FK_ArticuloCatalogoExtendido_Valor FOREIGN KEY (IdCatalogoExt, IdValorExt)
                REFERENCES dbo.CatalogosExtendidosValores (IdCatalogoExt, IdValorExt)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.ArticuloCatalogoExtendido', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ArticuloCatalogoExtendido_Valor'
                                                       AND object_id = OBJECT_ID(N'dbo.ArticuloCatalogoExtendido'))
            EXEC sp_executesql N'CREATE INDEX IX_ArticuloCatalogoExtendido_Valor
                ON dbo.ArticuloCatalogoExtendido (IdCatalogoExt, IdValorExt)';
        """
    ];

    // ----- Lote: cobros a cuenta aplicados -----
    internal static readonly string[] LotesCobrosACuenta =
    [
        """

        IF OBJECT_ID(N'dbo.CobrosACuentaAplicados', N'U') IS NULL
        CREATE TABLE dbo.CobrosACuentaAplicados (
            IdAplicacion        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CobrosACuentaAplicados PRIMARY KEY,
            IdMovimientoCliente BIGINT         NOT NULL,
            TipoDocumento       NVARCHAR(40)   NOT NULL,
            IdDocumento         INT            NOT NULL,
            IdPoliza            INT            NOT NULL,
            Monto               DECIMAL(18,2)  NOT NULL,
            Asiento             NVARCHAR(MAX)  NULL,
            FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_CobrosACuentaAplicados_FechaRegistro DEFAULT (dbo.fn_HoraLocal())
        );
        """,
        """

        IF OBJECT_ID(N'dbo.CobrosACuentaAplicados', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CobrosACuentaAplicados_Cobro' AND object_id = OBJECT_ID(N'dbo.CobrosACuentaAplicados'))
            CREATE UNIQUE INDEX UX_CobrosACuentaAplicados_Cobro ON dbo.CobrosACuentaAplicados (IdMovimientoCliente, TipoDocumento, IdDocumento, IdPoliza);
        """,
        """

        IF OBJECT_ID(N'dbo.CobrosACuentaAplicados', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CobrosACuentaAplicados_Documento' AND object_id = OBJECT_ID(N'dbo.CobrosACuentaAplicados'))
            CREATE INDEX IX_CobrosACuentaAplicados_Documento ON dbo.CobrosACuentaAplicados (TipoDocumento, IdDocumento) INCLUDE (Monto, IdPoliza);
        """
    ];

    // ----- Lote: código de recarga — FlowType y CategoriaProveedor en EmidaProductos, Pin más ancho -----
    internal static readonly string[] LotesCodigoRecarga =
    [
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'FlowType') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD FlowType NVARCHAR(5) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL AND COL_LENGTH('dbo.EmidaProductos', 'CategoriaProveedor') IS NULL
            ALTER TABLE dbo.EmidaProductos ADD CategoriaProveedor NVARCHAR(100) NULL;
        """,
        """

        IF COL_LENGTH('dbo.RecargasEmida', 'Pin') BETWEEN 1 AND 999
            ALTER TABLE dbo.RecargasEmida ALTER COLUMN Pin NVARCHAR(500) NULL;
        """
    ];

    // ----- Lote: conciliación del saldo de recargas -----
    internal static readonly string[] LotesConciliacionSaldoRecargas =
    [
        """

        IF OBJECT_ID(N'dbo.ConciliacionesSaldoRecargas', N'U') IS NULL
        CREATE TABLE dbo.ConciliacionesSaldoRecargas (
            IdConciliacion      INT IDENTITY(1,1) NOT NULL,
            Fecha               DATETIME          NOT NULL CONSTRAINT DF_ConciliacionesSaldoRecargas_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdUsuario           INT               NULL,
            IdCaja              INT               NULL,
            IdTienda            INT               NULL,
            Terminal            NVARCHAR(20)      NULL,
            SaldoProveedor      DECIMAL(18,2)     NOT NULL,
            SaldoLibro          DECIMAL(18,2)     NULL,
            SaldoEsperado       DECIMAL(18,2)     NULL,
            Diferencia          DECIMAL(18,2)     NULL,
            AjusteSugerido      DECIMAL(18,2)     NOT NULL CONSTRAINT DF_ConciliacionesSaldoRecargas_Ajuste DEFAULT (0),
            Concluyente         BIT               NOT NULL CONSTRAINT DF_ConciliacionesSaldoRecargas_Concluyente DEFAULT (0),
            Conclusion          NVARCHAR(2000)    NULL,
            Detalle             NVARCHAR(MAX)     NULL,
            IdPolizaPreliminar  INT               NULL,
            ImportePoliza       DECIMAL(18,2)     NULL,
            MotivoPoliza        NVARCHAR(250)     NULL,
            FechaPoliza         DATETIME          NULL,
            IdUsuarioPoliza     INT               NULL,
            CONSTRAINT PK_ConciliacionesSaldoRecargas PRIMARY KEY (IdConciliacion)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.ConciliacionesSaldoRecargas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'IX_ConciliacionesSaldoRecargas_Fecha' AND object_id = OBJECT_ID(N'dbo.ConciliacionesSaldoRecargas'))
            CREATE INDEX IX_ConciliacionesSaldoRecargas_Fecha ON dbo.ConciliacionesSaldoRecargas (Fecha);
        """
    ];

    // ----- Lote: esquema CRM -----
    internal static readonly string[] LotesV613Esquema =
    [
        // Catálogos editables. Entre las etapas activas, una sola puede ser Ganada, una sola Perdida y una sola
        // AvanzaAlCotizar (índices únicos filtrados).
        """
        IF OBJECT_ID(N'dbo.crm_Etapas', N'U') IS NULL
        CREATE TABLE dbo.crm_Etapas (
            IdEtapa             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Etapas PRIMARY KEY,
            Nombre              NVARCHAR(50)  NOT NULL CONSTRAINT UQ_crm_Etapas_Nombre UNIQUE,
            Orden               INT           NOT NULL CONSTRAINT DF_crm_Etapas_Orden DEFAULT (0),
            ProbabilidadDefault DECIMAL(5,2)  NOT NULL CONSTRAINT DF_crm_Etapas_Prob DEFAULT (0),
            EsGanada            BIT           NOT NULL CONSTRAINT DF_crm_Etapas_Ganada DEFAULT (0),
            EsPerdida           BIT           NOT NULL CONSTRAINT DF_crm_Etapas_Perdida DEFAULT (0),
            AvanzaAlCotizar     BIT           NOT NULL CONSTRAINT DF_crm_Etapas_Cotizar DEFAULT (0),
            Activo              BIT           NOT NULL CONSTRAINT DF_crm_Etapas_Activo DEFAULT (1),
            CONSTRAINT CK_crm_Etapas_Prob CHECK (ProbabilidadDefault BETWEEN 0 AND 100),
            CONSTRAINT CK_crm_Etapas_GanadaPerdida CHECK (NOT (EsGanada = 1 AND EsPerdida = 1))
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Etapas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_crm_Etapas_Ganada' AND object_id = OBJECT_ID(N'dbo.crm_Etapas'))
            CREATE UNIQUE INDEX UX_crm_Etapas_Ganada ON dbo.crm_Etapas (EsGanada) WHERE EsGanada = 1 AND Activo = 1;
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Etapas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_crm_Etapas_Perdida' AND object_id = OBJECT_ID(N'dbo.crm_Etapas'))
            CREATE UNIQUE INDEX UX_crm_Etapas_Perdida ON dbo.crm_Etapas (EsPerdida) WHERE EsPerdida = 1 AND Activo = 1;
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Etapas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_crm_Etapas_Cotizar' AND object_id = OBJECT_ID(N'dbo.crm_Etapas'))
            CREATE UNIQUE INDEX UX_crm_Etapas_Cotizar ON dbo.crm_Etapas (AvanzaAlCotizar) WHERE AvanzaAlCotizar = 1 AND Activo = 1;
        """,
        // Carga condicional del catálogo inicial: solo si no hay ninguna etapa.
        """
        IF OBJECT_ID(N'dbo.crm_Etapas', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_Etapas)
        INSERT INTO dbo.crm_Etapas (Nombre, Orden, ProbabilidadDefault, EsGanada, EsPerdida, AvanzaAlCotizar, Activo) VALUES
            (N'Nuevo',              10,  10, 0, 0, 0, 1),
            (N'Contactado',         20,  20, 0, 0, 0, 1),
            (N'Demo',               30,  40, 0, 0, 0, 1),
            (N'Cotización enviada', 40,  60, 0, 0, 1, 1),
            (N'Negociación',        50,  80, 0, 0, 0, 1),
            (N'Ganado',             60, 100, 1, 0, 0, 1),
            (N'Perdido',            70,   0, 0, 1, 0, 1);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Origenes', N'U') IS NULL
        CREATE TABLE dbo.crm_Origenes (
            IdOrigen INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Origenes PRIMARY KEY,
            Nombre   NVARCHAR(60) NOT NULL CONSTRAINT UQ_crm_Origenes_Nombre UNIQUE,
            Orden    INT          NOT NULL CONSTRAINT DF_crm_Origenes_Orden DEFAULT (0),
            Activo   BIT          NOT NULL CONSTRAINT DF_crm_Origenes_Activo DEFAULT (1)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Origenes', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_Origenes)
        INSERT INTO dbo.crm_Origenes (Nombre, Orden, Activo) VALUES
            (N'Recomendación', 10, 1), (N'Facebook', 20, 1), (N'Visita en frío', 30, 1),
            (N'Llamada entrante', 40, 1), (N'Sitio web', 50, 1), (N'Otro', 60, 1);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Giros', N'U') IS NULL
        CREATE TABLE dbo.crm_Giros (
            IdGiro INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Giros PRIMARY KEY,
            Nombre NVARCHAR(60) NOT NULL CONSTRAINT UQ_crm_Giros_Nombre UNIQUE,
            Orden  INT          NOT NULL CONSTRAINT DF_crm_Giros_Orden DEFAULT (0),
            Activo BIT          NOT NULL CONSTRAINT DF_crm_Giros_Activo DEFAULT (1)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Giros', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_Giros)
        INSERT INTO dbo.crm_Giros (Nombre, Orden, Activo) VALUES
            (N'Farmacia', 10, 1), (N'Abarrotes', 20, 1), (N'Retail', 30, 1),
            (N'Restaurante', 40, 1), (N'Otro', 50, 1);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_MotivosPerdida', N'U') IS NULL
        CREATE TABLE dbo.crm_MotivosPerdida (
            IdMotivoPerdida INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_MotivosPerdida PRIMARY KEY,
            Nombre          NVARCHAR(80) NOT NULL CONSTRAINT UQ_crm_MotivosPerdida_Nombre UNIQUE,
            Orden           INT          NOT NULL CONSTRAINT DF_crm_MotivosPerdida_Orden DEFAULT (0),
            Activo          BIT          NOT NULL CONSTRAINT DF_crm_MotivosPerdida_Activo DEFAULT (1)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_MotivosPerdida', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_MotivosPerdida)
        INSERT INTO dbo.crm_MotivosPerdida (Nombre, Orden, Activo) VALUES
            (N'Precio', 10, 1), (N'Eligió a la competencia', 20, 1), (N'Sin presupuesto', 30, 1),
            (N'No respondió', 40, 1), (N'Pospuso la compra', 50, 1);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_TiposInteraccion', N'U') IS NULL
        CREATE TABLE dbo.crm_TiposInteraccion (
            IdTipoInteraccion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_TiposInteraccion PRIMARY KEY,
            Nombre            NVARCHAR(60) NOT NULL CONSTRAINT UQ_crm_TiposInteraccion_Nombre UNIQUE,
            Orden             INT          NOT NULL CONSTRAINT DF_crm_TiposInteraccion_Orden DEFAULT (0),
            Activo            BIT          NOT NULL CONSTRAINT DF_crm_TiposInteraccion_Activo DEFAULT (1)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_TiposInteraccion', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_TiposInteraccion)
        INSERT INTO dbo.crm_TiposInteraccion (Nombre, Orden, Activo) VALUES
            (N'Llamada', 10, 1), (N'Mensaje', 20, 1), (N'Correo', 30, 1),
            (N'Visita', 40, 1), (N'Demostración', 50, 1), (N'Nota', 60, 1);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_CanalesInteraccion', N'U') IS NULL
        CREATE TABLE dbo.crm_CanalesInteraccion (
            IdCanal INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_CanalesInteraccion PRIMARY KEY,
            Nombre  NVARCHAR(60) NOT NULL CONSTRAINT UQ_crm_CanalesInteraccion_Nombre UNIQUE,
            Orden   INT          NOT NULL CONSTRAINT DF_crm_CanalesInteraccion_Orden DEFAULT (0),
            Activo  BIT          NOT NULL CONSTRAINT DF_crm_CanalesInteraccion_Activo DEFAULT (1)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_CanalesInteraccion', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.crm_CanalesInteraccion)
        INSERT INTO dbo.crm_CanalesInteraccion (Nombre, Orden, Activo) VALUES
            (N'Teléfono', 10, 1), (N'WhatsApp', 20, 1), (N'Correo', 30, 1),
            (N'Presencial', 40, 1), (N'Chatbot', 50, 1), (N'Otro', 60, 1);
        """,
        // Prospecto: Cliente es opcional al capturar.
        """
        IF OBJECT_ID(N'dbo.crm_Prospectos', N'U') IS NULL
        CREATE TABLE dbo.crm_Prospectos (
            IdProspecto          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Prospectos PRIMARY KEY,
            NombreComercial      NVARCHAR(150) NOT NULL,
            RazonSocial          NVARCHAR(200) NULL,
            RFC                  NVARCHAR(13)  NULL,
            ContactoPrincipal    NVARCHAR(150) NOT NULL,
            Telefono             NVARCHAR(20)  NULL,
            Correo               NVARCHAR(150) NULL,
            IdGiro               INT           NULL CONSTRAINT FK_crm_Prospectos_Giro REFERENCES dbo.crm_Giros (IdGiro),
            CodigoPostal         NVARCHAR(5)   NULL,
            Colonia              NVARCHAR(150) NULL,
            Municipio            NVARCHAR(100) NULL,
            Estado               NVARCHAR(100) NULL,
            IdOrigen             INT           NOT NULL CONSTRAINT FK_crm_Prospectos_Origen REFERENCES dbo.crm_Origenes (IdOrigen),
            NumSucursales        SMALLINT      NULL,
            NumCajas             SMALLINT      NULL,
            IdVendedor           INT           NOT NULL,
            IdEtapa              INT           NOT NULL CONSTRAINT FK_crm_Prospectos_Etapa REFERENCES dbo.crm_Etapas (IdEtapa),
            IdCliente            INT           NULL,
            IdTienda             INT           NULL,
            Notas                NVARCHAR(MAX) NULL,
            FechaAlta            DATETIME      NOT NULL CONSTRAINT DF_crm_Prospectos_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
            FechaUltimaActividad DATETIME      NULL,
            IdUsuarioAlta        INT           NULL,
            Activo               BIT           NOT NULL CONSTRAINT DF_crm_Prospectos_Activo DEFAULT (1),
            CONSTRAINT CK_crm_Prospectos_Tamano CHECK (ISNULL(NumSucursales, 0) >= 0 AND ISNULL(NumCajas, 0) >= 0)
        );
        """,
        // Oportunidad: una operación comercial del prospecto.
        """
        IF OBJECT_ID(N'dbo.crm_Oportunidades', N'U') IS NULL
        CREATE TABLE dbo.crm_Oportunidades (
            IdOportunidad       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Oportunidades PRIMARY KEY,
            IdProspecto         INT           NOT NULL CONSTRAINT FK_crm_Oportunidades_Prospecto REFERENCES dbo.crm_Prospectos (IdProspecto),
            Descripcion         NVARCHAR(200) NOT NULL,
            MontoEstimado       DECIMAL(18,2) NOT NULL CONSTRAINT DF_crm_Oportunidades_Monto DEFAULT (0),
            IdEtapa             INT           NOT NULL CONSTRAINT FK_crm_Oportunidades_Etapa REFERENCES dbo.crm_Etapas (IdEtapa),
            Probabilidad        DECIMAL(5,2)  NOT NULL CONSTRAINT DF_crm_Oportunidades_Prob DEFAULT (0),
            FechaCierreEsperada DATE          NULL,
            FechaCierreReal     DATE          NULL,
            IdMotivoPerdida     INT           NULL CONSTRAINT FK_crm_Oportunidades_Motivo REFERENCES dbo.crm_MotivosPerdida (IdMotivoPerdida),
            IdVendedor          INT           NOT NULL,
            FechaAlta           DATETIME      NOT NULL CONSTRAINT DF_crm_Oportunidades_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
            FechaModificacion   DATETIME      NULL,
            IdUsuarioAlta       INT           NULL,
            CONSTRAINT CK_crm_Oportunidades_Prob CHECK (Probabilidad BETWEEN 0 AND 100),
            CONSTRAINT CK_crm_Oportunidades_Monto CHECK (MontoEstimado >= 0)
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_OportunidadEtapas', N'U') IS NULL
        CREATE TABLE dbo.crm_OportunidadEtapas (
            IdOportunidadEtapa  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_OportunidadEtapas PRIMARY KEY,
            IdOportunidad       INT           NOT NULL CONSTRAINT FK_crm_OportunidadEtapas_Oportunidad REFERENCES dbo.crm_Oportunidades (IdOportunidad),
            IdEtapaAnterior     INT           NULL CONSTRAINT FK_crm_OportunidadEtapas_Anterior REFERENCES dbo.crm_Etapas (IdEtapa),
            IdEtapaNueva        INT           NOT NULL CONSTRAINT FK_crm_OportunidadEtapas_Nueva REFERENCES dbo.crm_Etapas (IdEtapa),
            ProbabilidadAnterior DECIMAL(5,2) NULL,
            ProbabilidadNueva   DECIMAL(5,2)  NOT NULL,
            IdMotivoPerdida     INT           NULL CONSTRAINT FK_crm_OportunidadEtapas_Motivo REFERENCES dbo.crm_MotivosPerdida (IdMotivoPerdida),
            Nota                NVARCHAR(300) NULL,
            Fecha               DATETIME      NOT NULL CONSTRAINT DF_crm_OportunidadEtapas_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdUsuario           INT           NULL
        );
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Interacciones', N'U') IS NULL
        CREATE TABLE dbo.crm_Interacciones (
            IdInteraccion           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_crm_Interacciones PRIMARY KEY,
            IdProspecto             INT           NOT NULL CONSTRAINT FK_crm_Interacciones_Prospecto REFERENCES dbo.crm_Prospectos (IdProspecto),
            IdOportunidad           INT           NULL CONSTRAINT FK_crm_Interacciones_Oportunidad REFERENCES dbo.crm_Oportunidades (IdOportunidad),
            IdTipoInteraccion       INT           NOT NULL CONSTRAINT FK_crm_Interacciones_Tipo REFERENCES dbo.crm_TiposInteraccion (IdTipoInteraccion),
            IdCanal                 INT           NOT NULL CONSTRAINT FK_crm_Interacciones_Canal REFERENCES dbo.crm_CanalesInteraccion (IdCanal),
            Fecha                   DATETIME      NOT NULL CONSTRAINT DF_crm_Interacciones_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdUsuario               INT           NULL,
            Notas                   NVARCHAR(MAX) NULL,
            Resultado               NVARCHAR(200) NULL,
            FechaProximoSeguimiento DATETIME      NULL,
            SeguimientoCompletado   BIT           NOT NULL CONSTRAINT DF_crm_Interacciones_Completado DEFAULT (0),
            FechaCompletado         DATETIME      NULL,
            IdUsuarioCompleto       INT           NULL
        );
        """,
        // Cotizaciones: la oportunidad es opcional (NULL = cotización sin oportunidad).
        """
        IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones', 'IdOportunidad') IS NULL
            ALTER TABLE dbo.Cotizaciones ADD IdOportunidad INT NULL;
        """,
        """
        IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones', 'IdOportunidad') IS NOT NULL
           AND OBJECT_ID(N'dbo.crm_Oportunidades', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.FK_Cotizaciones_crm_Oportunidades', N'F') IS NULL
            EXEC sp_executesql N'ALTER TABLE dbo.Cotizaciones WITH CHECK ADD CONSTRAINT FK_Cotizaciones_crm_Oportunidades
                FOREIGN KEY (IdOportunidad) REFERENCES dbo.crm_Oportunidades (IdOportunidad);';
        """,
        """
        IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones', 'IdOportunidad') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Cotizaciones_IdOportunidad' AND object_id = OBJECT_ID(N'dbo.Cotizaciones'))
            EXEC sp_executesql N'CREATE INDEX IX_Cotizaciones_IdOportunidad ON dbo.Cotizaciones (IdOportunidad) WHERE IdOportunidad IS NOT NULL;';
        """,
        // Índices
        """
        IF OBJECT_ID(N'dbo.crm_Prospectos', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_Prospectos_Vendedor' AND object_id = OBJECT_ID(N'dbo.crm_Prospectos'))
            CREATE INDEX IX_crm_Prospectos_Vendedor ON dbo.crm_Prospectos (IdVendedor, IdEtapa) INCLUDE (Activo);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Prospectos', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_Prospectos_Actividad' AND object_id = OBJECT_ID(N'dbo.crm_Prospectos'))
            CREATE INDEX IX_crm_Prospectos_Actividad ON dbo.crm_Prospectos (FechaUltimaActividad);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Oportunidades', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_Oportunidades_Prospecto' AND object_id = OBJECT_ID(N'dbo.crm_Oportunidades'))
            CREATE INDEX IX_crm_Oportunidades_Prospecto ON dbo.crm_Oportunidades (IdProspecto);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_OportunidadEtapas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_OportunidadEtapas_Oportunidad' AND object_id = OBJECT_ID(N'dbo.crm_OportunidadEtapas'))
            CREATE INDEX IX_crm_OportunidadEtapas_Oportunidad ON dbo.crm_OportunidadEtapas (IdOportunidad, Fecha);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Interacciones', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_Interacciones_Seguimiento' AND object_id = OBJECT_ID(N'dbo.crm_Interacciones'))
            CREATE INDEX IX_crm_Interacciones_Seguimiento ON dbo.crm_Interacciones (FechaProximoSeguimiento, SeguimientoCompletado) INCLUDE (IdProspecto);
        """,
        """
        IF OBJECT_ID(N'dbo.crm_Interacciones', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_crm_Interacciones_Prospecto' AND object_id = OBJECT_ID(N'dbo.crm_Interacciones'))
            CREATE INDEX IX_crm_Interacciones_Prospecto ON dbo.crm_Interacciones (IdProspecto, Fecha);
        """,
        // Claves foráneas hacia el núcleo.
        LlaveNucleo("crm_Prospectos", "IdVendedor", "Vendedores", "IdVendedor", "FK_crm_Prospectos_Vendedor"),
        LlaveNucleo("crm_Prospectos", "IdCliente", "Clientes", "IdCliente", "FK_crm_Prospectos_Cliente"),
        LlaveNucleo("crm_Prospectos", "IdTienda", "Tiendas", "IdTienda", "FK_crm_Prospectos_Tienda"),
        LlaveNucleo("crm_Prospectos", "IdUsuarioAlta", "Usuarios", "IdUsuario", "FK_crm_Prospectos_Usuario"),
        LlaveNucleo("crm_Oportunidades", "IdVendedor", "Vendedores", "IdVendedor", "FK_crm_Oportunidades_Vendedor"),
        LlaveNucleo("crm_OportunidadEtapas", "IdUsuario", "Usuarios", "IdUsuario", "FK_crm_OportunidadEtapas_Usuario"),
        LlaveNucleo("crm_Interacciones", "IdUsuario", "Usuarios", "IdUsuario", "FK_crm_Interacciones_Usuario")
    ];

    /// <summary>
    /// Set during type initialization, which runs this file's static initializers in textual order.
    /// The line copies no elements; the field holds whatever array SyncTablas.Transaccionales
    /// yields at that moment. If reading that member throws, Migrations fails to initialize. Every
    /// later access to any of its static members then raises TypeInitializationException, including
    /// the migration arrays that have nothing to do with sync.
    /// </summary>
    internal static readonly string[] TablasSyncTransaccionales = SyncTablas.Transaccionales;

    /// <summary>
    /// NombresCatalogos() runs once, at type initialization, and ToArray materializes its result
    /// into a new array. The field is therefore a snapshot: if that method could return something
    /// different later, this field keeps the first result. An empty sequence gives an empty array,
    /// not null. Being readonly only stops the field from being reassigned; its elements can still
    /// be overwritten.
    /// </summary>
    internal static readonly string[] CatalogosSyncRowVer = SyncTablas.NombresCatalogos().ToArray();

    // ----- Lote: descuentos pactados por factura -----
    internal static readonly string[] LotesDescuentoPactado =
    [
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL
        CREATE TABLE dbo.FacturaDescuentoPactado (
            IdFacturaDescuento  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FacturaDescuentoPactado PRIMARY KEY,
            IdFactura           INT            NOT NULL,
            IdVenta             INT            NOT NULL,
            IdCliente           INT            NULL,
            TasaIva             DECIMAL(9,6)   NOT NULL,
            Base                DECIMAL(18,2)  NOT NULL,
            Iva                 DECIMAL(18,2)  NOT NULL,
            IdMovimientoCliente BIGINT         NULL,
            SaldoPendienteReducido DECIMAL(18,2) NOT NULL CONSTRAINT DF_FacturaDescuentoPactado_Reducido DEFAULT (0),
            IdUsuario           INT            NULL,
            FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_FacturaDescuentoPactado_FechaRegistro DEFAULT (dbo.fn_HoraLocal())
        );
        """,
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_FacturaDescuentoPactado_Factura' AND object_id = OBJECT_ID(N'dbo.FacturaDescuentoPactado'))
            CREATE INDEX IX_FacturaDescuentoPactado_Factura ON dbo.FacturaDescuentoPactado (IdFactura);
        """,
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_FacturaDescuentoPactado_Venta' AND object_id = OBJECT_ID(N'dbo.FacturaDescuentoPactado'))
            CREATE INDEX IX_FacturaDescuentoPactado_Venta ON dbo.FacturaDescuentoPactado (IdVenta);
        """,
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_FacturaDescuentoPactado_Movimiento' AND object_id = OBJECT_ID(N'dbo.FacturaDescuentoPactado'))
            CREATE INDEX IX_FacturaDescuentoPactado_Movimiento ON dbo.FacturaDescuentoPactado (IdMovimientoCliente) WHERE IdMovimientoCliente IS NOT NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_FacturaDescuentoPactado_Facturas')
            ALTER TABLE dbo.FacturaDescuentoPactado WITH CHECK
                ADD CONSTRAINT FK_FacturaDescuentoPactado_Facturas FOREIGN KEY (IdFactura) REFERENCES dbo.Facturas (IdFactura);
        """,
        """

        IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_FacturaDescuentoPactado_Ventas')
            ALTER TABLE dbo.FacturaDescuentoPactado WITH CHECK
                ADD CONSTRAINT FK_FacturaDescuentoPactado_Ventas FOREIGN KEY (IdVenta) REFERENCES dbo.Ventas (IdVenta);
        """,
        """

        IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Facturas', 'ConceptosDelDetalle') IS NULL
            ALTER TABLE dbo.Facturas ADD ConceptosDelDetalle BIT NULL;
        """
    ];

    // ----- Lote: devolución del proveedor procesada como crédito (v738) -----
    internal static readonly string[] LotesDevolucionProveedorCredito =
    [
        """

        IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosProveedores','Folio') IS NULL
            ALTER TABLE dbo.MovimientosProveedores ADD Folio NVARCHAR(20) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosProveedores','CanalCredito') IS NULL
            ALTER TABLE dbo.MovimientosProveedores ADD CanalCredito NVARCHAR(1) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosProveedores','IdFormaPagoReintegro') IS NULL
            ALTER TABLE dbo.MovimientosProveedores ADD IdFormaPagoReintegro INT NULL;
        """,
        """

        IF COL_LENGTH('dbo.MovimientosProveedores','CanalCredito') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_MovimientosProveedores_CanalCredito')
            EXEC sp_executesql N'ALTER TABLE dbo.MovimientosProveedores ADD CONSTRAINT CK_MovimientosProveedores_CanalCredito
                CHECK (CanalCredito IS NULL OR CanalCredito IN (N''N'', N''D'', N''S''));';
        """,
        """

        IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosProveedores','Folio') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_MovProveedores_Folio'
                                                       AND object_id = OBJECT_ID(N'dbo.MovimientosProveedores'))
        BEGIN
            DECLARE @cap INT = (SELECT CASE WHEN c.max_length = -1 THEN 2147483647
                                            WHEN t.name IN (N'nvarchar', N'nchar') THEN c.max_length / 2
                                            ELSE c.max_length END
                                  FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
                                 WHERE c.object_id = OBJECT_ID(N'dbo.MovimientosProveedores') AND c.name = N'Folio');
            DECLARE @cabeDP INT = CASE WHEN ISNULL(@cap, 0) >= 12 THEN 1 ELSE 0 END;
            DECLARE @dups INT = 0;
            IF @cabeDP = 1
                EXEC sp_executesql N'SELECT @n = COUNT(*) FROM (SELECT Folio FROM dbo.MovimientosProveedores
                                                                 WHERE Folio IS NOT NULL
                                                                 GROUP BY Folio HAVING COUNT(*) > 1) q;',
                                   N'@n INT OUTPUT', @n = @dups OUTPUT;

            IF @cabeDP = 1 AND @dups = 0
                EXEC sp_executesql N'CREATE UNIQUE INDEX UX_MovProveedores_Folio
                ON dbo.MovimientosProveedores (Folio) WHERE Folio IS NOT NULL';
            ELSE IF OBJECT_ID(N'dbo.EsquemaHuerfanosReparados','U') IS NOT NULL
            BEGIN
                DECLARE @accion NVARCHAR(20) = CASE WHEN @cabeDP = 0 THEN N'OMITIDO V738 CORTA' ELSE N'OMITIDO V738 DUP' END;
                EXEC sp_executesql N'
        INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
        SELECT N''MovimientosProveedores'', N''Folio'', N''UX_MovProveedores_Folio'', @a, @n, @acc
         WHERE NOT EXISTS (SELECT 1 FROM dbo.EsquemaHuerfanosReparados
                            WHERE Tabla = N''MovimientosProveedores'' AND Padre = N''UX_MovProveedores_Folio'');',
                               N'@a INT, @n INT, @acc NVARCHAR(20)', @a = @cap, @n = @dups, @acc = @accion;
            END
        END
        """,
        """

        IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.FormasPago','EsCreditoProveedor') IS NULL
            ALTER TABLE dbo.FormasPago ADD EsCreditoProveedor BIT NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.DevolucionProveedorAplicaciones', N'U') IS NULL
        CREATE TABLE dbo.DevolucionProveedorAplicaciones (
            IdAplicacion          BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DevolucionProveedorAplicaciones PRIMARY KEY,
            IdMovimientoProveedor BIGINT        NOT NULL,
            TipoDocumento         NVARCHAR(10)  NOT NULL,
            IdDocumento           INT           NOT NULL,
            ImporteAplicado       DECIMAL(18,2) NOT NULL,
            Fecha                 DATETIME      NOT NULL CONSTRAINT DF_DevolucionProveedorAplicaciones_Fecha DEFAULT (dbo.fn_HoraLocal()),
            CONSTRAINT CK_DevolucionProveedorAplicaciones_TipoDocumento CHECK (TipoDocumento IN (N'PAGO', N'COMPRA', N'NOTA'))
        );
        """,
        """

        IF OBJECT_ID(N'dbo.DevolucionProveedorAplicaciones', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DevProvAplicaciones_Movimiento'
                                                       AND object_id = OBJECT_ID(N'dbo.DevolucionProveedorAplicaciones'))
            EXEC sp_executesql N'CREATE INDEX IX_DevProvAplicaciones_Movimiento
                ON dbo.DevolucionProveedorAplicaciones (IdMovimientoProveedor) INCLUDE (ImporteAplicado)';
        """
    ];

    // ----- Lote: producción por documento -----
    internal static readonly string[] LotesDocumentosProduccion =
    [
        """
        IF OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NULL
        CREATE TABLE dbo.DocumentosProduccion (
            IdDocumentoProduccion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DocumentosProduccion PRIMARY KEY,
            Folio              NVARCHAR(30)  NOT NULL,
            Fecha              DATETIME      NOT NULL CONSTRAINT DF_DocProd_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdTienda           INT           NULL,
            IdCaja             INT           NULL,
            IdAlmacenInsumos   INT           NOT NULL,
            IdAlmacenPT        INT           NOT NULL,
            IdUsuario          INT           NULL,
            Estado             NVARCHAR(20)  NOT NULL CONSTRAINT DF_DocProd_Estado DEFAULT (N'Aplicado'),
            Observaciones      NVARCHAR(500) NULL,
            FechaCancelacion   DATETIME      NULL,
            IdUsuarioCancela   INT           NULL,
            MotivoCancelacion  NVARCHAR(500) NULL,
            CONSTRAINT CK_DocProd_Estado CHECK (Estado IN (N'Aplicado', N'Cancelado'))
        );
        """,
        """
        IF OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_DocumentosProduccion_Folio'
                           AND object_id = OBJECT_ID(N'dbo.DocumentosProduccion'))
            CREATE UNIQUE INDEX UX_DocumentosProduccion_Folio ON dbo.DocumentosProduccion(Folio);
        """,
        """
        IF OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DocumentosProduccion_Fecha'
                           AND object_id = OBJECT_ID(N'dbo.DocumentosProduccion'))
            CREATE INDEX IX_DocumentosProduccion_Fecha ON dbo.DocumentosProduccion(Fecha) INCLUDE (IdTienda, Estado);
        """,
        """
        IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.OrdenesProduccion', 'IdDocumentoProduccion') IS NULL
            ALTER TABLE dbo.OrdenesProduccion ADD IdDocumentoProduccion INT NULL;
        """,
        """
        IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.OrdenesProduccion', 'IdDocumentoProduccion') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_OrdProd_DocumentoProduccion'
                           AND parent_object_id = OBJECT_ID(N'dbo.OrdenesProduccion'))
            EXEC sp_executesql N'ALTER TABLE dbo.OrdenesProduccion WITH CHECK ADD CONSTRAINT FK_OrdProd_DocumentoProduccion
                FOREIGN KEY (IdDocumentoProduccion) REFERENCES dbo.DocumentosProduccion(IdDocumentoProduccion)';
        """,
        """
        IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.OrdenesProduccion', 'IdDocumentoProduccion') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrdenesProduccion_Documento'
                           AND object_id = OBJECT_ID(N'dbo.OrdenesProduccion'))
            EXEC sp_executesql N'CREATE INDEX IX_OrdenesProduccion_Documento ON dbo.OrdenesProduccion(IdDocumentoProduccion)
                WHERE IdDocumentoProduccion IS NOT NULL';
        """
    ];

    // Renglones del menú de producción.
    private static readonly (string Clave, string Texto, string Interno, string Tipo, int Orden, string? Perm, string? Icono)[] RenglonesDocumentosProduccion =
    [
        ("ProduccionRegistrar", "Registrar producción", "FrmRegistrarProduccion", "EDICION", 145, "FUNC_PROD_ORDEN_CREAR", "res:menu_produccion.svg"),
        ("ProduccionPorDocumento", "Producción por documento", "FrmProduccionPorDocumento", "CONSULTA", 370, "FUNC_PROD_REPORTE", "dx:svgimages/icon builder/business_report.svg"),
        ("ProduccionPorArticulo", "Producción por artículo", "FrmProduccionPorArticulo", "CONSULTA", 371, "FUNC_PROD_REPORTE", "dx:svgimages/icon builder/shopping_box.svg")
    ];

    // ----- Llave foránea Gastos → CategoriasGastos -----
    // La llave de la V408 sobre Gastos.IdCategoriaGasto apuntaba a dbo.Categorias: se retira toda llave que no sea la
    // correcta y la nueva se crea solo sin huérfanos; si no se puede, el motivo queda en EsquemaFkOmitida.
    internal static readonly string SqlFkCategoriaGasto = """

        IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.Gastos', 'IdCategoriaGasto') IS NOT NULL
           AND OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.CategoriasGastos', 'IdCategoriaGasto') IS NOT NULL
        BEGIN
            DECLARE @fkGasto SYSNAME, @sqlGasto NVARCHAR(MAX), @huerfGasto INT, @motivoGasto NVARCHAR(300);

            -- (1) Fuera toda llave sobre Gastos.IdCategoriaGasto que no sea la correcta (la de la V408 apuntaba a dbo.Categorias).
            DECLARE curFkGasto CURSOR LOCAL STATIC FOR
                SELECT fk.name
                  FROM sys.foreign_keys fk
                 WHERE fk.parent_object_id = OBJECT_ID(N'dbo.Gastos')
                   AND EXISTS (SELECT 1 FROM sys.foreign_key_columns k
                                 JOIN sys.columns pc ON pc.object_id = k.parent_object_id AND pc.column_id = k.parent_column_id
                                WHERE k.constraint_object_id = fk.object_id AND pc.name = N'IdCategoriaGasto')
                   AND NOT (fk.referenced_object_id = OBJECT_ID(N'dbo.CategoriasGastos')
                            AND fk.is_disabled = 0
                            AND NOT EXISTS (SELECT 1 FROM sys.foreign_key_columns k
                                              JOIN sys.columns pc ON pc.object_id = k.parent_object_id AND pc.column_id = k.parent_column_id
                                              JOIN sys.columns rc ON rc.object_id = k.referenced_object_id AND rc.column_id = k.referenced_column_id
                                             WHERE k.constraint_object_id = fk.object_id
                                               AND NOT (pc.name = N'IdCategoriaGasto' AND rc.name = N'IdCategoriaGasto')));
            OPEN curFkGasto;
            FETCH NEXT FROM curFkGasto INTO @fkGasto;
            WHILE @@FETCH_STATUS = 0
            BEGIN
                SET @sqlGasto = N'ALTER TABLE dbo.Gastos DROP CONSTRAINT ' + QUOTENAME(@fkGasto) + N';';
                EXEC sp_executesql @sqlGasto;
                FETCH NEXT FROM curFkGasto INTO @fkGasto;
            END
            CLOSE curFkGasto;
            DEALLOCATE curFkGasto;

            -- (2) La llave correcta, solo con CERO huerfanos.
            IF NOT
        """ + " " + """

        EXISTS (SELECT 1 FROM sys.foreign_keys fk
                 WHERE fk.parent_object_id = OBJECT_ID(N'dbo.Gastos')
                   AND fk.referenced_object_id = OBJECT_ID(N'dbo.CategoriasGastos')
                   AND fk.is_disabled = 0
                   AND EXISTS (SELECT 1 FROM sys.foreign_key_columns k
                                 JOIN sys.columns pc ON pc.object_id = k.parent_object_id AND pc.column_id = k.parent_column_id
                                 JOIN sys.columns rc ON rc.object_id = k.referenced_object_id AND rc.column_id = k.referenced_column_id
                                WHERE k.constraint_object_id = fk.object_id
                                  AND pc.name = N'IdCategoriaGasto' AND rc.name = N'IdCategoriaGasto')
                   AND (SELECT COUNT(*) FROM sys.foreign_key_columns x WHERE x.constraint_object_id = fk.object_id) = 1)
        """.Trim() + """

            BEGIN
                IF NOT EXISTS (SELECT 1 FROM sys.indexes i
                                JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                                JOIN sys.columns co       ON co.object_id = i.object_id AND co.column_id = ic.column_id
                               WHERE i.object_id = OBJECT_ID(N'dbo.CategoriasGastos')
                                 AND i.is_unique = 1 AND i.has_filter = 0 AND co.name = N'IdCategoriaGasto'
                                 AND (SELECT COUNT(*) FROM sys.index_columns x
                                       WHERE x.object_id = i.object_id AND x.index_id = i.index_id AND x.is_included_column = 0) = 1)
                    SET @motivoGasto = N'el destino no tiene PK/UNIQUE de una sola columna sobre IdCategoriaGasto';
                ELSE IF NOT EXISTS (SELECT 1 FROM sys.columns ch, sys.columns pa
                                     WHERE ch.object_id = OBJECT_ID(N'dbo.Gastos') AND ch.name = N'IdCategoriaGasto'
                                       AND pa.object_id = OBJECT_ID(N'dbo.CategoriasGastos') AND pa.name = N'IdCategoriaGasto'
                                       AND ch.system_type_id = pa.system_type_id AND ch.max_length = pa.max_length)
                    SET @motivoGasto = N'los tipos no coinciden entre Gastos.IdCategoriaGasto y CategoriasGastos.IdCategoriaGasto';
                ELSE
                BEGIN
                    SET @huerfGasto = 0;
                    EXEC sp_executesql N'SELECT @out = COUNT(*) FROM dbo.Gastos h
        WHERE h.IdCategoriaGasto IS NOT NULL
          AND NOT EXISTS (SELECT 1 FROM dbo.CategoriasGastos p WHERE p.IdCategoriaGasto = h.IdCategoriaGasto);',
                                       N'@out INT OUTPUT', @out = @huerfGasto OUTPUT;
                    IF @huerfGasto > 0
                        SET @motivoGasto = N'hay gastos con una categoria que no existe en CategoriasGastos; reparar el dato y correr Verificar/Reparar tablas';
                    ELSE IF OBJECT_ID(N'dbo.FK_Gastos_IdCategoriaGasto') IS NOT NULL
                        SET @motivoGasto = N'el nombre FK_Gastos_IdCategoriaGasto ya lo usa otro objeto de la base';
                    ELSE
                        EXEC sp_executesql N'ALTER TABLE dbo.Gastos WITH NOCHECK ADD CONSTRAINT FK_Gastos_IdCategoriaGasto
            FOREIGN KEY (IdCategoriaGasto) REFERENCES dbo.CategoriasGastos (IdCategoriaGasto);';
                END
            END

            -- (3) La bitacora de la V408: el renglon de esta llave dice lo que de verdad paso, una sola vez.
            IF OBJECT_ID(N'dbo.EsquemaFkOmitida', N'U') IS NOT NULL
                EXEC sp_executesql N'DELETE FROM dbo.EsquemaFkOmitida
         WHERE Hijo = N''Gastos'' AND Columna = N''IdCategoriaGasto''
           AND (@m IS NULL OR Padre <> N''CategoriasGastos'' OR ISNULL(Huerfanos, -1) <> ISNULL(@h, -1) OR Motivo <> @m);
        IF @m IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.EsquemaFkOmitida WHERE Hijo = N''Gastos'' AND Columna = N''IdCategoriaGasto'')
            INSERT INTO dbo.EsquemaFkOmitida (Hijo, Columna, Padre, Huerfanos, Motivo)
            VALUES (N''Gastos'', N''IdCategoriaGasto'', N''CategoriasGastos'', @h, @m);',
                             N'@h INT, @m NVARCHAR(300)', @h = @huerfGasto, @m = @motivoGasto;
        END
        """;

    // ----- Lote: asignación de formas de pago por caja -----
    internal static readonly string[] LotesFormaPagoCaja =
    [
        """

        IF OBJECT_ID(N'dbo.FormaPagoCaja', N'U') IS NULL
        CREATE TABLE dbo.FormaPagoCaja (
            IdFormaPagoCaja INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FormaPagoCaja PRIMARY KEY,
            IdFormaPago     INT NOT NULL,
            IdCaja          INT NOT NULL,
            Activo          BIT NOT NULL CONSTRAINT DF_FormaPagoCaja_Activo DEFAULT (1),
            FechaAsignacion DATETIME NOT NULL CONSTRAINT DF_FormaPagoCaja_Fecha DEFAULT (dbo.fn_HoraLocal()),
            CONSTRAINT UX_FormaPagoCaja_Par UNIQUE (IdFormaPago, IdCaja)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.FormaPagoCaja', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_FormaPagoCaja_Caja'
                                                       AND object_id = OBJECT_ID(N'dbo.FormaPagoCaja'))
            EXEC sp_executesql N'CREATE NONCLUSTERED INDEX IX_FormaPagoCaja_Caja
                ON dbo.FormaPagoCaja (IdCaja) INCLUDE (IdFormaPago)
                WHERE Activo = 1';
        """
    ];

    /// <summary>Reloj de la ventana de mantenimiento; por omisión la hora de <see cref="HorarioSistema"/>.</summary>
    internal static Func<DateTime> RelojVentanaMantenimiento { get; set; } = HorarioSistema.Ahora;

    // ----- Lote: vista de límites de crédito (v598) -----
    // El límite sale de la columna de la tabla (con los dos nombres que hay en campo); el saldo sale del libro.
    // TipoCredito va como columna constante vacía.
    internal static readonly string SqlV598 = """

        IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosClientes','Concepto') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosClientes','Referencia') IS NOT NULL
           AND COL_LENGTH('dbo.MovimientosClientes','Activo') IS NOT NULL
           AND COL_LENGTH('dbo.Clientes','SaldoInicial') IS NOT NULL
           AND COL_LENGTH('dbo.Clientes','Clave') IS NOT NULL
        BEGIN
            DECLARE @lc SYSNAME = (SELECT TOP 1 name FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Clientes') AND name IN ('LimiteCredito','limite_credito')
                ORDER BY CASE name WHEN 'LimiteCredito' THEN 0 ELSE 1 END);
            IF @lc IS NOT NULL
            BEGIN
                DECLARE @v598 NVARCHAR(MAX) = N'CREATE OR ALTER VIEW dbo.vw_limites_credito AS
        SELECT c.Clave AS Clave, c.Nombre AS Nombre, CAST('''' AS NVARCHAR(100)) AS TipoCredito,
               c.[~LC~] AS LimiteCredito,
               s.Saldo AS SaldoActual,
               c.[~LC~] - s.Saldo AS CreditoDisponible
        FROM dbo.Clientes c
        CROSS APPLY (SELECT CAST(
        """ + SaldoLibroParaVista() + """
         AS DECIMAL(18,2)) AS Saldo) s
        WHERE c.[~LC~] > 0';
                SET @v598 = REPLACE(@v598, N'~LC~', @lc);
                EXEC sp_executesql @v598;
            END
        END
        """;

    // ----- Plan de cajones del menú de administración -----
    internal static readonly (string, string, string, int?)[] PlanCajonesAdministracion =
    [
        ("ACCION:IxriZoToGo", "Mantenimiento", "Configuración", null),
        ("ACCION:AdminFolios", "Configuración", "Herramientas técnicas", 910),
        ("ACCION:Empresas", "Configuración", "Herramientas técnicas", 920),
        ("ACCION:Telemetria", "Mantenimiento", "Herramientas técnicas", 930),
        ("FrmDepuracionSistema", "Mantenimiento", "Herramientas técnicas", 940),
        ("FrmPrototiposDevExpress", "Mantenimiento", "Herramientas técnicas", 950)
    ];

    // ----- Plan de renglones sueltos que pasan a un cajón -----
    internal static readonly (string, string, string, int?)[] PlanSueltosACajon =
    [
        ("Inventarios", "Existencias", "FrmConsultaExistencias", 51),
        ("Inventarios", "Existencias", "FrmConsultaExistenciasPositivas", 52),
        ("Inventarios", "Existencias", "FrmConsultaExistenciasNegativas", 53),
        ("Inventarios", "Existencias", "FrmConsultaExistenciasen0", 54),
        ("Inventarios", "Catálogo de artículos", "FrmConsultaInventario", 45),
        ("Inventarios", "Existencias", "FrmConsultaAlmacenes", 56),
        ("Inventarios", "Compuestos y rollos", "CompuestosFrm", 129),
        ("Catálogos", "Del artículo", "FrmConsultaFamilias", 1),
        ("Catálogos", "Del artículo", "FrmConsultaSubFamilias", 2),
        ("Catálogos", "Del artículo", "FrmCamposArticulo", null),
        ("Catálogos", "Del negocio", "FrmConsultaCajas", 9),
        ("Catálogos", "Del negocio", "FrmCategoriasTienda", null),
        ("Artículos", "Artículos", "FrmConsultaArticulos", 105),
        ("Precios", "Precios", "FrmConsultaListasdePrecios", 101),
        ("Precios", "Precios", "FrmConsultaPrecios", 102),
        ("Precios", "Ofertas y promociones", "FrmConsultaOfertas", 121),
        ("Precios", "Ofertas y promociones", "FrmConsultaPromocionesAxB", 131),
        ("Clientes", "Clientes", "FrmConsultaClientes", 320),
        ("Clientes", "Clientes", "FrmConsultaVentasporCliente", 335),
        ("Compras y Proveedores", "Proveedores", "FrmConsultaProveedores", 300),
        ("Compras y Proveedores", "Proveedores", "FrmConsultaArticulosporproveedor", 310),
        ("Compras y Proveedores", "Proveedores", "FrmCalendarioProveedores", 315),
        ("Administración", "Usuarios y permisos", "FrmConsultaAutorizaciones", null),
        ("Administración", "Usuarios y permisos", "FrmConsultaVendedores", null),
        ("Lavandería", "Mostrador", "FrmReclamosLavanderia", null),
        ("Lavandería", "Mostrador", "FrmRopaSinRecogerLavanderia", null)
    ];

    // ----- Plan de textos del menú que se renombran -----
    internal static readonly (string, string, string, string)[] PlanRenombresMenu =
    [
        ("Catálogos", "FrmConsultaSubFamilias", "SubFamilias", "Subfamilias"),
        ("Catálogos", "FrmConsultaCategorias", "Categorias", "Categorías"),
        ("Catálogos", "FrmConsultaTiposdeCredito", "Tipos de Credito", "Tipos de crédito"),
        ("Precios", "FrmConsultaPromocionesAxB", "Promociones AxB", "Promociones A×B"),
        ("Inventarios", "FrmConsultaInventario", "Articulos", "Artículos por familia, subfamilia y categoría"),
        ("Compras y Proveedores", "FrmConsultaArticulosporproveedor", "Articulos por proveedor", "Artículos por proveedor")
    ];

    /// <summary>
    /// Six form names kept as exact strings, so only these spellings match.
    /// FrmConsultaAutorizaciones is listed here and also in PlanSueltosACajon under Administración
    /// / Usuarios y permisos. Any change to how that form is handled should be checked against both
    /// lists. FrmConsultaVendedores sits in that same drawer of PlanSueltosACajon but is not listed
    /// here.
    /// </summary>
    internal static readonly string[] FormulariosRetiradosPorUsuariosPermisos =
    [
        "FrmConsultaUsuarios", "FrmAutorizaciones", "FrmConsultaAutorizaciones", "FrmPermisosMesero", "FrmPermisosEfectivos", "FrmUsuario"
    ];

    /// <summary>
    /// Entries carry the ACCION: prefix that PlanCajonesAdministracion also uses for its keys. They
    /// share that naming space with menu actions rather than with the Frm form names of the list
    /// above. Their suffixes match FrmConsultaUsuarios and FrmAutorizaciones above by name only;
    /// nothing in the code links the two lists.
    /// </summary>
    internal static readonly string[] AccionesRetiradasPorUsuariosPermisos = ["ACCION:ConsultaUsuarios", "ACCION:Autorizaciones"];

    /// <summary>
    /// A fixed two-element array built with collection-expression syntax. Neither name appears in
    /// FormulariosRetiradosPorUsuariosPermisos, so these forms are handled through a separate list
    /// from the retired ones above.
    /// </summary>
    internal static readonly string[] FormulariosCajerosHaciaUsuariosPermisos = ["FrmCajeros", "FrmConsultaCajeros"];

    /// <summary>
    /// Each tuple holds three unnamed strings. The second is a view name with the vw_ prefix, and
    /// in both rows the first and third strings are equal. Because the elements carry no names,
    /// code reading them must go by position as Item1, Item2 and Item3. Reordering the values
    /// inside a tuple changes their meaning.
    /// </summary>
    internal static readonly (string, string, string)[] RenglonesPersonalDelExcelRetirados =
    [
        ("Autorizaciones", "vw_autorizaciones", "Autorizaciones"),
        ("Cajeros", "vw_cajeros", "Cajeros")
    ];

    /// <summary>
    /// Fourteen table names, written without the dbo. schema prefix the SQL batches above use and
    /// with their own casing, including the lower-case movimientos_inventario. Any code that builds
    /// SQL from them must add the schema itself and keep these spellings. Ventas, Facturas and
    /// Cotizaciones are also tables that batches in this file reference or alter.
    /// </summary>
    internal static readonly string[] TablasDocumentoSinConexion =
    [
        "Ventas", "Facturas", "Cotizaciones", "Pedidos", "Compras", "CorteCaja", "MaestroComandas", "movimientos_inventario",
        "PagosClientes", "Pagares", "EstBoletos", "EstCartasResponsivas", "LavOrdenes", "LavReclamos"
    ];

    // ----- Lote: paquetes -----
    internal static readonly string[] LotesPaquetes =
    [
        """

        IF OBJECT_ID(N'dbo.Combos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Combos', 'Modo') IS NULL
            ALTER TABLE dbo.Combos ADD Modo CHAR(1) NOT NULL CONSTRAINT DF_Combos_Modo DEFAULT ('D');
        """,
        """

        IF OBJECT_ID(N'dbo.Combos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Combos', 'CantidadLimite') IS NULL
            ALTER TABLE dbo.Combos ADD CantidadLimite INT NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.Combos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Combos', 'VecesUsada') IS NULL
            ALTER TABLE dbo.Combos ADD VecesUsada INT NOT NULL CONSTRAINT DF_Combos_VecesUsada DEFAULT (0);
        """,
        """

        IF OBJECT_ID(N'dbo.CombosDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.CombosDetalle', 'Cantidad') IS NULL
            ALTER TABLE dbo.CombosDetalle ADD Cantidad DECIMAL(18,4) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.CombosDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.CombosDetalle', 'PrecioConImpuestos') IS NULL
            ALTER TABLE dbo.CombosDetalle ADD PrecioConImpuestos DECIMAL(18,4) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.PromocionesConsumo', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.check_constraints
                           WHERE name = N'CK_PromocionesConsumo_Tipo' AND parent_object_id = OBJECT_ID(N'dbo.PromocionesConsumo')
                             AND definition LIKE N'%''K''%')
        BEGIN
            IF EXISTS (SELECT 1 FROM sys.check_constraints
                       WHERE name = N'CK_PromocionesConsumo_Tipo' AND parent_object_id = OBJECT_ID(N'dbo.PromocionesConsumo'))
                ALTER TABLE dbo.PromocionesConsumo DROP CONSTRAINT CK_PromocionesConsumo_Tipo;
            ALTER TABLE dbo.PromocionesConsumo ADD CONSTRAINT CK_PromocionesConsumo_Tipo CHECK (Tipo IN ('O','A','K'));
        END
        """,
        """

        IF OBJECT_ID(N'dbo.Combos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Combos', 'PaqueteActivo') IS NULL
            ALTER TABLE dbo.Combos ADD PaqueteActivo BIT NOT NULL CONSTRAINT DF_Combos_PaqueteActivo DEFAULT (0);
        """
    ];

    // ----- Lote: paquetes vendidos -----
    internal static readonly string[] LotesPaquetesVendidos =
    [
        """

        IF OBJECT_ID(N'dbo.PromocionesConsumoPaquete', N'U') IS NULL
            CREATE TABLE dbo.PromocionesConsumoPaquete (
                IdConsumoPaquete   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PromocionesConsumoPaquete PRIMARY KEY,
                IdVenta            INT           NOT NULL,
                IdPaquete          INT           NOT NULL,
                IdArticulo         INT           NOT NULL,
                Cantidad           DECIMAL(18,4) NOT NULL,
                PrecioConImpuestos DECIMAL(18,4) NOT NULL,
                Orden              INT           NOT NULL,
                Fecha              DATETIME      NOT NULL CONSTRAINT DF_PromocionesConsumoPaquete_Fecha DEFAULT (dbo.fn_HoraLocal())
            );
        """,
        """

        IF OBJECT_ID(N'dbo.PromocionesConsumoPaquete', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PromocionesConsumoPaquete_Venta' AND object_id = OBJECT_ID(N'dbo.PromocionesConsumoPaquete'))
            CREATE UNIQUE INDEX UX_PromocionesConsumoPaquete_Venta ON dbo.PromocionesConsumoPaquete (IdVenta, IdPaquete, Orden) INCLUDE (IdArticulo, Cantidad);
        """
    ];

    // ----- Lote: partidas quitadas de la venta -----
    internal static readonly string[] LotesPartidasQuitadas =
    [
        """

        IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NULL
        CREATE TABLE dbo.PartidasQuitadasVenta (
            IdPartidaQuitada  INT IDENTITY(1,1) NOT NULL,
            Fecha             DATETIME          NOT NULL CONSTRAINT DF_PartidasQuitadasVenta_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdTienda          INT               NULL,
            IdCaja            INT               NULL,
            IdCorteCaja       INT               NULL,
            IdUsuario         INT               NULL,
            IdUsuarioAutorizo INT               NULL,
            Captura           UNIQUEIDENTIFIER  NOT NULL,
            Accion            NVARCHAR(20)      NOT NULL,
            IdArticulo        INT               NULL,
            Clave             NVARCHAR(60)      NOT NULL CONSTRAINT DF_PartidasQuitadasVenta_Clave DEFAULT (N''),
            Descripcion       NVARCHAR(250)     NOT NULL CONSTRAINT DF_PartidasQuitadasVenta_Descripcion DEFAULT (N''),
            CantidadAntes     DECIMAL(18,4)     NOT NULL,
            CantidadDespues   DECIMAL(18,4)     NOT NULL,
            PrecioUnitario    DECIMAL(18,4)     NOT NULL,
            Importe           DECIMAL(18,2)     NOT NULL,
            IdVenta           INT               NULL,
            FolioDocumento    NVARCHAR(30)      NULL,
            RowGuid           UNIQUEIDENTIFIER  NULL CONSTRAINT DF_PartidasQuitadasVenta_RowGuid DEFAULT (NEWID()),
            CONSTRAINT PK_PartidasQuitadasVenta PRIMARY KEY (IdPartidaQuitada),
            CONSTRAINT CK_PartidasQuitadasVenta_Accion CHECK (Accion IN (N'QUITADA', N'REDUCIDA', N'DESCARTADA'))
        );
        """,
        """

        IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'IX_PartidasQuitadasVenta_Fecha' AND object_id = OBJECT_ID(N'dbo.PartidasQuitadasVenta'))
            CREATE INDEX IX_PartidasQuitadasVenta_Fecha ON dbo.PartidasQuitadasVenta (Fecha) INCLUDE (IdTienda, IdCaja, IdUsuario);
        """,
        """

        IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'IX_PartidasQuitadasVenta_Captura' AND object_id = OBJECT_ID(N'dbo.PartidasQuitadasVenta'))
            CREATE INDEX IX_PartidasQuitadasVenta_Captura ON dbo.PartidasQuitadasVenta (Captura);
        """,
        """

        IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'UX_PartidasQuitadasVenta_RowGuid' AND object_id = OBJECT_ID(N'dbo.PartidasQuitadasVenta'))
            CREATE UNIQUE INDEX UX_PartidasQuitadasVenta_RowGuid ON dbo.PartidasQuitadasVenta (RowGuid) WHERE RowGuid IS NOT NULL;
        """
    ];

    /// <summary>Pareja de permisos de contabilidad: la acción y la pantalla que la lleva.</summary>
    internal static readonly (string Accion, string Pantalla)[] PermisosAccionContabilidad =
    [
        ("FUNC_CONT_CERRAR_PERIODO", "FUNC_CONT_PERIODOS"),
        ("FUNC_CONT_REABRIR_PERIODO", "FUNC_CONT_PERIODOS"),
        ("FUNC_CONT_SALDOS_INICIALES", "FUNC_CONT_PERIODOS"),
        ("FUNC_CONT_ANULAR_POLIZA", "FUNC_CONT_CAPTURA"),
        ("FUNC_CONT_DESCARTAR_BORRADOR", "FUNC_CONT_CAPTURA"),
        ("FUNC_CONT_ASENTAR_DEPRECIACION", "FUNC_CONT_CAPTURA"),
        ("FUNC_CONT_SEMBRAR_CATALOGO", "FUNC_CONT_CONFIG_CUENTAS"),
        ("FUNC_CONT_FECHA_INICIO", "FUNC_CONT_CONFIG_CUENTAS")
    ];

    /// <summary>Columnas por tabla que consume la función de ventas detalladas.</summary>
    internal static readonly (string Tabla, string[] Columnas)[] ColumnasFnVentas =
    [
        ("DetalleVentas", ["IdVenta", "Linea", "IdArticulo", "Cantidad", "Total"]),
        ("Ventas", ["IdVenta", "Fecha", "Cancelada"]),
        ("Articulos", ["IdArticulo", "Clave", "Nombre"])
    ];

    // ----- Lote: rebajas de cartera -----
    // Un cobro ya reducido no se reduce de nuevo (índice único por movimiento).
    internal static readonly string[] LotesRebajasCliente =
    [
        """

        IF OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NULL
        CREATE TABLE dbo.RebajasCliente (
            IdRebaja            INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RebajasCliente PRIMARY KEY,
            IdMovimientoCliente BIGINT         NOT NULL,
            IdVenta             INT            NOT NULL,
            SaldoPendienteReducido DECIMAL(18,2) NOT NULL CONSTRAINT DF_RebajasCliente_Reducido DEFAULT (0),
            IdUsuario           INT            NULL,
            FechaRegistro       DATETIME       NOT NULL CONSTRAINT DF_RebajasCliente_FechaRegistro DEFAULT (dbo.fn_HoraLocal())
        );
        """,
        """

        IF OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_RebajasCliente_Movimiento' AND object_id = OBJECT_ID(N'dbo.RebajasCliente'))
            CREATE UNIQUE INDEX UX_RebajasCliente_Movimiento ON dbo.RebajasCliente (IdMovimientoCliente);
        """,
        """

        IF OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_RebajasCliente_Venta' AND object_id = OBJECT_ID(N'dbo.RebajasCliente'))
            CREATE INDEX IX_RebajasCliente_Venta ON dbo.RebajasCliente (IdVenta);
        """,
        """

        IF OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_RebajasCliente_Ventas')
            ALTER TABLE dbo.RebajasCliente WITH CHECK
                ADD CONSTRAINT FK_RebajasCliente_Ventas FOREIGN KEY (IdVenta) REFERENCES dbo.Ventas (IdVenta);
        """
    ];

    // ----- Lote: aclaraciones de recargas -----
    internal static readonly string[] LotesRecargaAclaracion =
    [
        """

        IF OBJECT_ID(N'dbo.RecargasAclaraciones', N'U') IS NULL
        CREATE TABLE dbo.RecargasAclaraciones (
            IdAclaracion      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RecargasAclaraciones PRIMARY KEY,
            IdRecargaEmida    INT           NOT NULL,
            Fecha             DATETIME      NOT NULL CONSTRAINT DF_RecargasAclaraciones_Fecha DEFAULT (dbo.fn_HoraLocal()),
            Decision          NVARCHAR(1)   NOT NULL,
            EstatusAntes      NVARCHAR(30)  NOT NULL,
            EstatusNuevo      NVARCHAR(30)  NOT NULL,
            Motivo            NVARCHAR(300) NOT NULL,
            IdUsuario         INT           NULL,
            IdUsuarioAutorizo INT           NULL,
            IdCaja            INT           NULL,
            CONSTRAINT CK_RecargasAclaraciones_Decision CHECK (Decision IN (N'E', N'N'))
        );
        """,
        """

        IF OBJECT_ID(N'dbo.RecargasAclaraciones', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_RecargasAclaraciones_Recarga'
                                                       AND object_id = OBJECT_ID(N'dbo.RecargasAclaraciones'))
            EXEC sp_executesql N'CREATE INDEX IX_RecargasAclaraciones_Recarga
                ON dbo.RecargasAclaraciones (IdRecargaEmida, IdAclaracion)';
        """
    ];

    // ----- Lote: tickets retirados de una factura global -----
    internal static readonly string[] LotesTicketEnGlobal =
    [
        """

        IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Facturas', 'UuidSustituye') IS NULL
            ALTER TABLE dbo.Facturas ADD UuidSustituye NVARCHAR(40) NULL;
        """,
        """

        IF OBJECT_ID(N'dbo.TicketsFueraDeGlobal', N'U') IS NULL
        CREATE TABLE dbo.TicketsFueraDeGlobal (
            IdTicketFueraDeGlobal INT IDENTITY(1,1) NOT NULL,
            IdFacturaGlobal       INT               NOT NULL,
            IdVenta               INT               NOT NULL,
            IdNotaCredito         INT               NOT NULL,
            Fecha                 DATETIME          NOT NULL CONSTRAINT DF_TicketsFueraDeGlobal_Fecha DEFAULT (dbo.fn_HoraLocal()),
            IdUsuario             INT               NULL,
            IdCaja                INT               NULL,
            Activo                BIT               NOT NULL CONSTRAINT DF_TicketsFueraDeGlobal_Activo DEFAULT (1),
            FechaBaja             DATETIME          NULL,
            MotivoBaja            NVARCHAR(500)     NULL,
            CONSTRAINT PK_TicketsFueraDeGlobal PRIMARY KEY (IdTicketFueraDeGlobal)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.TicketsFueraDeGlobal', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'UX_TicketsFueraDeGlobal_Vigente' AND object_id = OBJECT_ID(N'dbo.TicketsFueraDeGlobal'))
            CREATE UNIQUE INDEX UX_TicketsFueraDeGlobal_Vigente ON dbo.TicketsFueraDeGlobal (IdFacturaGlobal, IdVenta)
                WHERE Activo = 1;
        """,
        """

        IF OBJECT_ID(N'dbo.TicketsFueraDeGlobal', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes
                           WHERE name = N'IX_TicketsFueraDeGlobal_Venta' AND object_id = OBJECT_ID(N'dbo.TicketsFueraDeGlobal'))
            CREATE INDEX IX_TicketsFueraDeGlobal_Venta ON dbo.TicketsFueraDeGlobal (IdVenta)
                INCLUDE (IdFacturaGlobal, IdNotaCredito, Activo);
        """
    ];

    /// <summary>
    /// Llave única sobre Usuarios.Usuario: se crea solo si no hay ya un índice único de una sola columna sobre ella
    /// y no hay nombres de usuario repetidos.
    /// </summary>
    internal static readonly string SqlLlaveUsuarioUnico = """

        IF OBJECT_ID(N'dbo.Usuarios', N'U') IS NOT NULL
           AND COL_LENGTH('dbo.Usuarios', 'Usuario') BETWEEN 1 AND 1700
           AND NOT
        """ + " " + """

        EXISTS (SELECT 1 FROM sys.indexes i
                 WHERE i.object_id = OBJECT_ID(N'dbo.Usuarios') AND i.is_unique = 1 AND i.has_filter = 0 AND i.is_disabled = 0
                   AND EXISTS (SELECT 1 FROM sys.index_columns ic
                                 JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                                WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1 AND c.name = N'Usuario')
                   AND (SELECT COUNT(*) FROM sys.index_columns x
                         WHERE x.object_id = i.object_id AND x.index_id = i.index_id AND x.key_ordinal > 0) = 1)
        """.Trim() + """

           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Usuarios') AND name = N'UX_Usuarios_Usuario')
            EXEC sp_executesql N'IF NOT EXISTS (SELECT Usuario FROM dbo.Usuarios GROUP BY Usuario HAVING COUNT(*) > 1)
            CREATE UNIQUE NONCLUSTERED INDEX UX_Usuarios_Usuario ON dbo.Usuarios (Usuario);';
        """;

    // ----- Lote: vistas publicadas -----
    internal static readonly string[] LotesVistasPublicadas =
    [
        """

        IF OBJECT_ID(N'dbo.VistasCompartidas', N'U') IS NULL
        CREATE TABLE dbo.VistasCompartidas (
            IdVistaCompartida INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_VistasCompartidas PRIMARY KEY,
            Clave       NVARCHAR(200) NOT NULL CONSTRAINT UQ_VistasCompartidas_Clave UNIQUE,
            LayoutXML   NVARCHAR(MAX) NOT NULL,
            IdUsuario   INT           NOT NULL,
            Fecha       DATETIME      NOT NULL CONSTRAINT DF_VistasCompartidas_Fecha DEFAULT dbo.fn_HoraLocal()
        );
        """,
        """

        IF OBJECT_ID(N'dbo.EncabezadosVista', N'U') IS NULL
        CREATE TABLE dbo.EncabezadosVista (
            IdEncabezadoVista INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EncabezadosVista PRIMARY KEY,
            Clave       NVARCHAR(200) NOT NULL,
            Campo       NVARCHAR(200) NOT NULL,
            Encabezado  NVARCHAR(100) NOT NULL,
            IdUsuario   INT           NOT NULL,
            Fecha       DATETIME      NOT NULL CONSTRAINT DF_EncabezadosVista_Fecha DEFAULT dbo.fn_HoraLocal(),
            CONSTRAINT UQ_EncabezadosVista_Clave_Campo UNIQUE (Clave, Campo)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.VistasNombradas', N'U') IS NULL
        CREATE TABLE dbo.VistasNombradas (
            IdVistaNombrada   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_VistasNombradas PRIMARY KEY,
            ClaveBase         NVARCHAR(200) NOT NULL,
            Nombre            NVARCHAR(200) NOT NULL,
            IdVistaMenu       INT           NULL,
            IdVistaMenuOrigen INT           NULL,
            Activo            BIT           NOT NULL CONSTRAINT DF_VistasNombradas_Activo DEFAULT 1,
            IdUsuario         INT           NOT NULL,
            Fecha             DATETIME      NOT NULL CONSTRAINT DF_VistasNombradas_Fecha DEFAULT dbo.fn_HoraLocal(),
            CONSTRAINT UQ_VistasNombradas_Base_Nombre UNIQUE (ClaveBase, Nombre)
        );
        """,
        """

        IF OBJECT_ID(N'dbo.VistasNombradas', N'U') IS NOT NULL
           AND OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
           AND COL_LENGTH(N'dbo.VistasPersonalizadas', N'id') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_VistasNombradas_VistasMenu')
            EXEC sp_executesql N'ALTER TABLE dbo.VistasNombradas WITH CHECK
                ADD CONSTRAINT FK_VistasNombradas_VistasMenu FOREIGN KEY (IdVistaMenu)
                REFERENCES dbo.VistasPersonalizadas (id) ON DELETE SET NULL;';
        """,
        """

        IF OBJECT_ID(N'dbo.VistasBitacora', N'U') IS NULL
        CREATE TABLE dbo.VistasBitacora (
            IdVistaBitacora INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_VistasBitacora PRIMARY KEY,
            Clave         NVARCHAR(200) NOT NULL,
            Accion        NVARCHAR(40)  NOT NULL,
            Campo         NVARCHAR(200) NULL,
            ValorAnterior NVARCHAR(MAX) NULL,
            ValorNuevo    NVARCHAR(MAX) NULL,
            IdUsuario     INT           NOT NULL,
            IdCaja        INT           NULL,
            Equipo        NVARCHAR(128) NULL,
            Fecha         DATETIME      NOT NULL CONSTRAINT DF_VistasBitacora_Fecha DEFAULT dbo.fn_HoraLocal()
        );
        """,
        """

        IF OBJECT_ID(N'dbo.VistasBitacora', N'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VistasBitacora_Clave' AND object_id = OBJECT_ID(N'dbo.VistasBitacora'))
            CREATE INDEX IX_VistasBitacora_Clave ON dbo.VistasBitacora (Clave, IdVistaBitacora);
        """,
        """

        IF OBJECT_ID(N'dbo.ColumnasVistaCenso', N'U') IS NULL
        CREATE TABLE dbo.ColumnasVistaCenso (
            IdColumnaVistaCenso INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ColumnasVistaCenso PRIMARY KEY,
            Clave                 NVARCHAR(200) NOT NULL,
            Campo                 NVARCHAR(200) NOT NULL,
            TituloPantalla        NVARCHAR(200) NULL,
            EncabezadoOriginal    NVARCHAR(200) NULL,
            Tipo                  NVARCHAR(60)  NULL,
            UltimaVez             DATETIME      NOT NULL CONSTRAINT DF_ColumnasVistaCenso_UltimaVez DEFAULT dbo.fn_HoraLocal(),
            CONSTRAINT UQ_ColumnasVistaCenso_Clave_Campo UNIQUE (Clave, Campo)
        );
        """
    ];
}

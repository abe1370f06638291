/*
 * Creates, if they are absent, the SQL Server tables for the SAT payroll catalogs and three
 * internal calculation tables. It then fills each catalog table with its fixed list of codes, but
 * only when that table has no rows. Both public entry points store a connection, and optionally a
 * transaction, in static fields, run CrearYSembrar, and clear those fields afterwards; every
 * private step reads them instead of taking parameters. CrearYSembrar creates the tables first,
 * then runs one seeding method per catalog, each asking YaSembrado for a row count before issuing
 * a single multi-row INSERT through Exec. Because Exec and YaSembrado swallow errors, a failed
 * statement only skips its own step and the sequence keeps going, and the calculation tables are
 * created empty.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI {
    /// <summary>
    /// Garantiza las tablas del catálogo SAT de nómina 1.2 (patrón CFDI 4.0) y su contenido base.
    /// Crea si no existe e inserta solo si está vacía (INSERT plano). Idempotente.
    /// Sembrado estático completo: el CFDI de nómina DEBE escribir exactamente la clave del catálogo
    /// (la validación local del XSD la rechaza si no pertenece a la lista), así que el sembrado se
    /// contrasta contra los c_Nomina del PDF oficial «Catálogos de Nómina»: un código omitido es una
    /// nómina imposible de timbrar.
    /// Para abrir conexión propia llama a AsegurarEsquema(). Las claves son las oficiales SAT.
    /// </summary>
    public static class SatCatalogosNominaSchemaHelper {

        /// <summary>
        /// Connection read by Exec and YaSembrado; it is set only for the duration of an
        /// AsegurarEsquema call and reset to null in that call's finally block.
        /// </summary>
        private static SqlConnection _cnn;
        /// <summary>
        /// When non-null, Exec and YaSembrado attach this transaction to every command, which
        /// SqlClient requires for commands on a connection with an open transaction.
        /// </summary>
        private static SqlTransaction _tx;

        /// <summary>Asegura tablas + semilla (solo si están vacías). Abre conexión propia.</summary>
        public static void AsegurarEsquema() {
            // The using block disposes this connection once seeding ends; _tx is not assigned on
            // this path, so each statement runs and commits on its own.
            using (var cnn = SqlConnectionFactory.OpenNew("AsegurarEsquema", @"C:\ixrizo-inst\IxriZo\CFDI\SatCatalogosNominaSchemaHelper.cs")) {
                // Must be assigned before CrearYSembrar runs, since every step builds its commands
                // from _cnn.
                _cnn = cnn;
                // The finally block clears the field so it does not keep referring to a connection
                // that the using block is about to dispose.
                try { CrearYSembrar(); }
                finally { _cnn = null; }
            }
        }

        /// <summary>Misma asegurada, pero usando una <paramref name="cnn"/>/<paramref name="tx"/> ya abiertas.</summary>
        public static void AsegurarEsquema(SqlConnection cnn, SqlTransaction tx) {
            // The caller keeps ownership here: nothing is committed, rolled back or disposed, and
            // both references are only detached in finally, so the seeded rows live or die with
            // the caller's transaction.
            _cnn = cnn; _tx = tx;
            try { CrearYSembrar(); }
            finally { _cnn = null; _tx = null; }
        }

        /// <summary>
        /// Order matters: the tables must exist before the seeders count or insert. If a CREATE
        /// fails, YaSembrado on that table returns false, and the INSERT that follows fails quietly
        /// inside Exec.
        /// </summary>
        private static void CrearYSembrar() {
            CrearTablas();
            SembrarTipoPercepcion();
            SembrarTipoDeduccion();
            SembrarTipoContrato();
            SembrarTipoJornada();
            SembrarTipoRegimen();
            SembrarPeriodicidadPago();
            SembrarRiesgoPuesto();
        }

        /// <summary>
        /// Each CREATE is guarded by OBJECT_ID(name,'U') IS NULL, so reruns pass over existing
        /// tables. An existing table keeps its current columns, so editing a definition here does
        /// not change a database where the table already exists.
        /// </summary>
        private static void CrearTablas() {
            // --- Catálogos SAT de nómina (texto, patrón sat_cat) ---
            Exec(@"IF OBJECT_ID('dbo.sat_nom_tipo_percepcion','U') IS NULL CREATE TABLE dbo.sat_nom_tipo_percepcion (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(300) NOT NULL)");
            // clave is the primary key in every catalog table, so a code repeated inside one seed
            // INSERT makes that whole statement fail, and the table stays empty.
            Exec(@"IF OBJECT_ID('dbo.sat_nom_tipo_deduccion','U') IS NULL CREATE TABLE dbo.sat_nom_tipo_deduccion (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(300) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_nom_tipo_contrato','U') IS NULL CREATE TABLE dbo.sat_nom_tipo_contrato (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_nom_tipo_jornada','U') IS NULL CREATE TABLE dbo.sat_nom_tipo_jornada (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_nom_tipo_regimen','U') IS NULL CREATE TABLE dbo.sat_nom_tipo_regimen (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_nom_periodicidad_pago','U') IS NULL CREATE TABLE dbo.sat_nom_periodicidad_pago (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_nom_riesgo_puesto','U') IS NULL CREATE TABLE dbo.sat_nom_riesgo_puesto (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");

            // --- Tablas indexadas para CALCULO INTERNO de nómina (NO se emiten en el CFDI) ---
            // El CFDI 4.0 solo necesita el TOTAL de ISR/IMSS retenido; estas tablas son el
            // motor de cálculo para aproximar esos totales a partir del sueldo.
            Exec(@"IF OBJECT_ID('dbo.NominaTablaIsr','U') IS NULL
CREATE TABLE dbo.NominaTablaIsr (
    IdRango INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaTablaIsr PRIMARY KEY,
    Vigencia NVARCHAR(10) NOT NULL,        -- Año/vigencia RMF, ej. '2026'
    Periodicidad NVARCHAR(5) NOT NULL,     -- clave de sat_nom_periodicidad_pago
    LimiteInferior DECIMAL(18,4) NOT NULL,
    LimiteSuperior DECIMAL(18,4) NULL,     -- NULL = sin tope (último renglón de la tarifa)
    CuotaFija DECIMAL(18,4) NOT NULL,
    PorcentajeExcedente DECIMAL(9,4) NOT NULL
)");
            // Laid out like NominaTablaIsr, with Vigencia, Periodicidad and an open-ended
            // LimiteSuperior, but it holds a subsidy amount per range instead of a fixed fee and
            // percentage; this class creates it without rows.
            Exec(@"IF OBJECT_ID('dbo.NominaTablaSubsidioEmpleo','U') IS NULL
CREATE TABLE dbo.NominaTablaSubsidioEmpleo (
    IdRango INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaTablaSubsidioEmpleo PRIMARY KEY,
    Vigencia NVARCHAR(10) NOT NULL,
    Periodicidad NVARCHAR(5) NOT NULL,
    LimiteInferior DECIMAL(18,4) NOT NULL,
    LimiteSuperior DECIMAL(18,4) NULL,
    Subsidio DECIMAL(18,4) NOT NULL
)");
            // Keyed by the risk class code rather than an identity column; a row inserted without
            // PorcentajeCuotaPatronal gets 0 from the column default.
            Exec(@"IF OBJECT_ID('dbo.NominaTablaRiesgoImss','U') IS NULL
CREATE TABLE dbo.NominaTablaRiesgoImss (
    Clave NVARCHAR(5) NOT NULL CONSTRAINT PK_NominaTablaRiesgoImss PRIMARY KEY,   -- I..V, 99
    PorcentajeCuotaPatronal DECIMAL(9,4) NOT NULL DEFAULT (0),                    -- editable; confirmar anualmente
    Notas NVARCHAR(300) NULL
)");
        }

        /// <summary>
        /// Every seeder follows the same pattern: a row-count check, then one INSERT holding the
        /// whole list.
        /// </summary>
        private static void SembrarTipoPercepcion() {
            // The check is all-or-nothing. A table holding even one row, for example a code typed
            // in by hand, is skipped entirely, so codes added to this list later do not reach a
            // database that was already seeded.
            if (YaSembrado("sat_nom_tipo_percepcion")) return;
            // This is one statement, so a single bad row, such as a duplicate clave or a
            // description longer than NVARCHAR(300), rejects every row and leaves the table empty.
            // Codes must fit NVARCHAR(5).
            Exec(@"INSERT INTO dbo.sat_nom_tipo_percepcion (clave, descripcion) VALUES
('001','Sueldos, Salarios Rayas y Jornales'),
('002','Gratificación Anual (Aguinaldo)'),
('003','Participación de los Trabajadores en las Utilidades PTU'),
('004','Reembolso de Gastos Médicos Dentales y Hospitalarios'),
('005','Fondo de Ahorro'),
('006','Caja de ahorro'),
('009','Contribuciones a Cargo del Trabajador Pagadas por el Patrón'),
('010','Premios por puntualidad'),
('011','Prima de Seguro de vida'),
('012','Seguro de Gastos Médicos Mayores'),
('013','Cuotas Sindicales Pagadas por el Patrón'),
('014','Subsidios por incapacidad'),
('015','Becas para trabajadores y/o hijos'),
('019','Horas extra'),
('020','Prima dominical'),
('021','Prima vacacional'),
('022','Prima por antigüedad'),
('023','Pagos por separación'),
('024','Seguro de retiro'),
('025','Indemnizaciones'),
('026','Reembolso por funeral'),
('027','Cuotas de seguridad social pagadas por el patrón'),
('028','Comisiones'),
('029','Vales de despensa'),
('030','Vales de restaurante'),
('031','Vales de gasolina'),
('032','Vales de ropa'),
('033','Ayuda para renta'),
('034','Ayuda para artículos escolares'),
('035','Ayuda para anteojos'),
('036','Ayuda para transporte'),
('037','Ayuda para gastos de funeral'),
('038','Otros ingresos por salarios'),
('039','Jubilaciones, pensiones o haberes de retiro'),
('044','Jubilaciones, pensiones o haberes de retiro en parcialidades'),
('045','Ingresos en acciones o títulos valor que representan bienes'),
('046','Ingresos asimilados a salarios'),
('047','Alimentación diferentes a los establecidos en el Art 94 último párrafo LISR'),
('048','Habitación'),
('049','Premios por asistencia'),
('050','Viáticos'),
('051','Pagos por gratificaciones, primas, compensaciones, etc. a extrabajadores derivados de jubilación en parcialidades'),
('052','Pagos a extrabajadores que obtengan jubilación en parcialidades derivados de resolución judicial o laudo'),
('053','Pagos a extrabajadores que obtengan jubilación en una sola exhibición derivados de resolución judicial o laudo'),
('054','Días de descanso laborados'),
('055','Días de Descanso obligatorios laborados');");
        }

        /// <summary>
        /// Same check-then-insert pattern as the perceptions catalog, with the same all-or-nothing
        /// behaviour on an already populated table.
        /// </summary>
        private static void SembrarTipoDeduccion() {
            if (YaSembrado("sat_nom_tipo_deduccion")) return;
            // One INSERT carrying the whole deduction list, so any rejected row, such as a
            // repeated clave or an over-length description, cancels the insertion of the entire
            // catalog.
            Exec(@"INSERT INTO dbo.sat_nom_tipo_deduccion (clave, descripcion) VALUES
('001','Seguridad social'),
('002','ISR'),
('003','Aportaciones a retiro, cesantía en edad avanzada y vejez'),
('004','Otros'),
('005','Aportaciones a Fondo de vivienda'),
('006','Descuento por incapacidad'),
('007','Pensión alimenticia'),
('008','Renta'),
('009','Préstamos provenientes del Fondo Nacional de la Vivienda para los Trabajadores'),
('010','Pago por crédito de vivienda'),
('011','Pago de abonos INFONACOT'),
('012','Anticipo de salarios'),
('013','Pagos hechos con exceso al trabajador'),
('014','Errores'),
('015','Pérdidas'),
('016','Averías'),
('017','Adquisición de artículos producidos por la empresa o establecimiento'),
('018','Cuotas para la constitución y fomento de sociedades cooperativas y de cajas de ahorro'),
('019','Cuotas sindicales'),
('020','Ausencia (Ausentismo)'),
('021','Cuotas obrero patronales'),
('022','Impuestos Locales'),
('023','Aportaciones voluntarias'),
('024','Ajuste en Gratificación Anual (Aguinaldo) Exento'),
('025','Ajuste en Gratificación Anual (Aguinaldo) Gravado'),
('026','Ajuste en PTU Exento'),
('027','Ajuste en PTU Gravado'),
('028','Ajuste en Reembolso de Gastos Médicos Dentales y Hospitalarios Exento'),
('029','Ajuste en Fondo de ahorro Exento'),
('030','Ajuste en Caja de ahorro Exento'),
('031','Ajuste en Contribuciones a Cargo del Trabajador Pagadas por el Patrón Exento'),
('032','Ajuste en Premios por puntualidad Gravado'),
('033','Ajuste en Prima de Seguro de vida Exento'),
('034','Ajuste en Seguro de Gastos Médicos Mayores Exento'),
('035','Ajuste en Cuotas Sindicales Pagadas por el Patrón Gravado'),
('036','Ajuste en Subsidios por incapacidad Exento'),
('037','Ajuste en Becas para trabajadores y/o hijos Exento'),
('038','Ajuste en Horas extra Exento'),
('039','Ajuste en Horas extra Gravado'),
('040','Ajuste en Prima dominical Exento'),
('041','Ajuste en Prima dominical Gravado'),
('042','Ajuste en Prima vacacional Exento'),
('043','Ajuste en Prima vacacional Gravado'),
('044','Ajuste en Prima por antigüedad Exento'),
('045','Ajuste en Prima por antigüedad Gravado'),
('046','Ajuste en Pagos por separación Exento'),
('047','Ajuste en Pagos por separación Gravado'),
('048','Ajuste en Seguro de retiro Exento'),
('049','Ajuste en Indemnizaciones Exento'),
('050','Ajuste en Indemnizaciones Gravado'),
('051','Ajuste en Reembolso por funeral Exento'),
('052','Ajuste en Cuotas de seguridad social pagadas por el patrón Exento'),
('053','Ajuste en Comisiones Gravado'),
('054','Ajuste en Vales de despensa Exento'),
('055','Ajuste en Vales de restaurante Exento'),
('056','Ajuste en Vales de gasolina Exento'),
('057','Ajuste en Vales de ropa Exento'),
('058','Ajuste en Ayuda para renta Exento'),
('059','Ajuste en Ayuda para artículos escolares Exento'),
('060','Ajuste en Ayuda para anteojos Exento'),
('061','Ajuste en Ayuda para transporte Exento'),
('062','Ajuste en Ayuda para gastos de funeral Exento'),
('063','Ajuste en Otros ingresos por salarios Exento'),
('064','Ajuste en Otros ingresos por salarios Gravado'),
('065','Ajuste en Jubilaciones, pensiones o haberes de retiro en una sola exhibición Exento'),
('066','Ajuste en Jubilaciones, pensiones o haberes de retiro en una sola exhibición Gravado'),
('067','Ajuste en Pagos por separación Acumulable'),
('068','Ajuste en Pagos por separación No acumulable'),
('069','Ajuste en Jubilaciones, pensiones o haberes de retiro en parcialidades Exento'),
('070','Ajuste en Jubilaciones, pensiones o haberes de retiro en parcialidades Gravado'),
('071','Ajuste en Subsidio para el empleo (efectivamente entregado)'),
('073','Ajuste en Ingresos en acciones o títulos valor que representan bienes Gravado'),
('074','Ajuste en Alimentación Exento'),
('075','Ajuste en Alimentación Gravado'),
('076','Ajuste en Habitación Exento'),
('077','Ajuste en Habitación Gravado'),
('078','Ajuste en Premios por asistencia'),
('079','Ajuste en Pagos distintos a los listados anteriormente'),
('080','Ajuste en Viáticos gravados'),
('081','Ajuste en Viáticos (entregados al trabajador)'),
('082','Ajuste en Fondo de ahorro Gravado'),
('083','Ajuste en Caja de ahorro Gravado'),
('084','Ajuste en Prima de Seguro de vida Gravado'),
('085','Ajuste en Seguro de Gastos Médicos Mayores Gravado'),
('086','Ajuste en Subsidios por incapacidad Gravado'),
('087','Ajuste en Becas para trabajadores y/o hijos Gravado'),
('088','Ajuste en Seguro de retiro Gravado'),
('089','Ajuste en Vales de despensa Gravado'),
('090','Ajuste en Vales de restaurante Gravado'),
('091','Ajuste en Vales de gasolina Gravado'),
('092','Ajuste en Vales de ropa Gravado'),
('093','Ajuste en Ayuda para renta Gravado'),
('094','Ajuste en Ayuda para artículos escolares Gravado'),
('095','Ajuste en Ayuda para anteojos Gravado'),
('096','Ajuste en Ayuda para transporte Gravado'),
('097','Ajuste en Ayuda para gastos de funeral Gravado'),
('098','Ajuste a ingresos asimilados a salarios gravados'),
('099','Ajuste a ingresos por sueldos y salarios gravados'),
('100','Ajuste en Viáticos exentos'),
('101','ISR Retenido de ejercicio anterior'),
('102','Ajuste a pagos a extrabajadores (jubilación en parcialidades) Exento'),
('103','Ajuste a pagos a extrabajadores (jubilación en parcialidades) Gravado'),
('104','Ajuste a pagos a extrabajadores (resolución judicial o laudo, una exhibición) Exento'),
('105','Ajuste a pagos a extrabajadores (resolución judicial o laudo, una exhibición) Gravado'),
('106','Ajuste a pagos a extrabajadores (resolución judicial o laudo, parcialidades) Exento'),
('107','Ajuste al Subsidio Causado'),
('108','Ajuste a días de descanso laborados gravados'),
('109','Ajuste a días de descanso laborados exentos'),
('110','Ajuste a días de descanso obligatorios laborados gravados'),
('111','Ajuste a días de descanso obligatorios laborados exentos');");
        }

        /// <summary>
        /// Descriptions in this table and in the remaining catalogs are limited to NVARCHAR(200),
        /// not the 300 used for perceptions and deductions.
        /// </summary>
        private static void SembrarTipoContrato() {
            if (YaSembrado("sat_nom_tipo_contrato")) return;
            // Two-character codes stored as text, so '01' keeps its leading zero; the CFDI must
            // carry the code in exactly this form.
            Exec(@"INSERT INTO dbo.sat_nom_tipo_contrato (clave, descripcion) VALUES
('01','Contrato de trabajo por tiempo indeterminado'),
('02','Contrato de trabajo para obra determinada'),
('03','Contrato de trabajo por tiempo determinado'),
('04','Contrato de trabajo por temporada'),
('05','Contrato de trabajo sujeto a prueba'),
('06','Contrato de trabajo con capacitación inicial'),
('07','Modalidad de contratación por pago de hora laborada'),
('08','Modalidad de trabajo por comisión laboral'),
('09','Modalidades de contratación donde no existe relación de trabajo'),
('10','Jubilación, pensión, retiro'),
('99','Otro contrato');");
        }

        private static void SembrarTipoJornada() {
            if (YaSembrado("sat_nom_tipo_jornada")) return;
            Exec(@"INSERT INTO dbo.sat_nom_tipo_jornada (clave, descripcion) VALUES
('01','Diurna'),('02','Nocturna'),('03','Mixta'),('04','Por hora'),('05','Reducida'),
('06','Continuada'),('07','Partida'),('08','Por turnos'),('99','Otra Jornada');");
        }

        /// <summary>
        /// Same single-statement seed; a longer description added here still has to fit
        /// NVARCHAR(200), or the entire list is rejected.
        /// </summary>
        private static void SembrarTipoRegimen() {
            if (YaSembrado("sat_nom_tipo_regimen")) return;
            Exec(@"INSERT INTO dbo.sat_nom_tipo_regimen (clave, descripcion) VALUES
('02','Sueldos (incluye ingresos asimilados a salarios del Art. 94 fracción I LISR)'),
('03','Jubilados'),
('04','Pensionados'),
('05','Asimilados Miembros Sociedades Cooperativas Producción'),
('06','Asimilados Integrantes Sociedades Asociaciones Civiles'),
('07','Asimilados Miembros consejos'),
('08','Asimilados comisionistas'),
('09','Asimilados Honorarios'),
('10','Asimilados Acciones'),
('11','Asimilados Otros'),
('12','Jubilados o Pensionados'),
('13','Indemnización o Separación'),
('99','Otro Régimen');");
        }

        /// <summary>
        /// These are the codes that the Periodicidad column of NominaTablaIsr refers to, according
        /// to its column comment; no foreign key is declared, so nothing enforces that link.
        /// </summary>
        private static void SembrarPeriodicidadPago() {
            if (YaSembrado("sat_nom_periodicidad_pago")) return;
            Exec(@"INSERT INTO dbo.sat_nom_periodicidad_pago (clave, descripcion) VALUES
('01','Diario'),('02','Semanal'),('03','Catorcenal'),('04','Quincenal'),('05','Mensual'),
('06','Bimestral'),('07','Unidad obra'),('08','Comisión'),('09','Precio alzado'),
('10','Decenal'),('99','Otra Periodicidad');");
        }

        /// <summary>
        /// Codes here are plain text values, seeded once when the table is empty, like the other
        /// catalogs.
        /// </summary>
        private static void SembrarRiesgoPuesto() {
            if (YaSembrado("sat_nom_riesgo_puesto")) return;
            Exec(@"INSERT INTO dbo.sat_nom_riesgo_puesto (clave, descripcion) VALUES
('1','Clase I'),('2','Clase II'),('3','Clase III'),('4','Clase IV'),('5','Clase V'),
('99','No aplica');");
        }

        /// <summary>
        /// Returns true only when COUNT(*) is greater than zero. Any exception, such as a missing
        /// table or a timeout, yields false, which lets the caller attempt its INSERT; if the table
        /// does not exist, that INSERT then fails inside Exec. The table name is concatenated into
        /// the SQL text and comes only from the fixed names passed by the seeders above.
        /// </summary>
        private static bool YaSembrado(string tabla) {
            try {
                // The three-argument constructor is used only when a transaction is present, so
                // commands join the caller's transaction when there is one.
                using (var cmd = _tx != null
                    ? new SqlCommand("SELECT COUNT(*) FROM dbo." + tabla, _cnn, _tx)
                    : new SqlCommand("SELECT COUNT(*) FROM dbo." + tabla, _cnn))
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            } catch { return false; }
        }

        // Los catálogos son pobladores de referencia, opcionales en la base: un fallo aquí
        // no debe tumbar la apertura del módulo de nómina.
        private static void Exec(string sql) {
            // The caller gets no signal that a statement failed, so CrearYSembrar carries on with
            // the next table or seed either way.
            try {
                using (var cmd = _tx != null
                    ? new SqlCommand(sql, _cnn, _tx)
                    : new SqlCommand(sql, _cnn)) {
                    // 120 seconds, instead of SqlClient's 30-second default, leaves room for the
                    // large multi-row INSERTs and for waits on locks held by the caller's
                    // transaction.
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }
            } catch (SqlException) {
            } catch (Exception) {
            }
        }
    }
}

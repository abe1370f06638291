/*
 * Creates the SAT catalog tables when they are missing and fills each one with a fixed set of rows
 * when it is empty. Both AsegurarEsquema overloads place the connection, and optionally a
 * transaction, in the static _cnn and _tx fields, run CrearYSembrar, and clear the fields in
 * finally. Exec and YaSembrado read those fields, so they only work inside that window. Each
 * seeding step except the use/regime matrix is skipped once its table holds rows. Exec catches
 * statement errors, so one failing step does not stop the steps after it.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Crea y siembra las tablas de catálogos SAT en la base de datos operativa.
    /// Esta clase complementa con los valores más comúnmente utilizados para uso offline.
    /// </summary>
    public static class SatCatalogosSchemaHelper
    {
        /// <summary>
        /// Abre una conexión propia, crea las tablas y siembra catálogos.
        /// </summary>
        public static void AsegurarEsquema()
        {
            // Nothing sets _tx in this overload, so commands are built without a transaction. The
            // using block disposes the connection after the finally has cleared _cnn.
            using (SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("AsegurarEsquema"))
            { _cnn = cnn; try { CrearYSembrar(); } finally { _cnn = null; } }
        }

        /// <summary>
        /// Sobrecarga que usa la conexión/transacción del llamador, para que el
        /// SELECT COUNT(*) de YaSembrado vea las filas aún no confirmadas en esa
        /// transacción y no se vuelvan a sembrar los catálogos.
        /// </summary>
        public static void AsegurarEsquema(SqlConnection cnn, SqlTransaction tx)
        {
            // The caller keeps ownership of cnn and tx. They are only borrowed through the static
            // fields and are neither disposed nor committed here.
            _cnn = cnn;
            _tx  = tx;
            try { CrearYSembrar(); }
            finally { _cnn = null; _tx = null; }
        }

        /// <summary>
        /// CrearTablas must run first because every later step inserts into or alters those tables.
        /// AsegurarMatrizUsoRegimen must follow SembrarUsoCfdi because its UPDATEs only touch rows
        /// that already exist.
        /// </summary>
        private static void CrearYSembrar()
        {
            CrearTablas();
            SembrarRegimenFiscal();
            SembrarUsoCfdi();
            AsegurarMatrizUsoRegimen();
            SembrarFormaPago();
            SembrarMetodoPago();
            SembrarObjetoImp();
            SembrarTipoComprobante();
            SembrarExportacion();
            SembrarTipoRelacion();
            SembrarEstados();
            SembrarPaises();
            SembrarMonedas();
            SembrarUnidades();
            SembrarClaveProdServMuestra();
        }

        /// <summary>
        /// Each CREATE is guarded by OBJECT_ID(...,'U'), so running it again is harmless, but an
        /// existing table is never changed. A new column on an existing table needs its own
        /// conditional ALTER, as AsegurarMatrizUsoRegimen does for regimenes_receptor.
        /// </summary>
        private static void CrearTablas()
        {
            Exec(@"IF OBJECT_ID('dbo.sat_regimenes_fiscales','U') IS NULL CREATE TABLE dbo.sat_regimenes_fiscales (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(300) NOT NULL, fisica BIT NOT NULL DEFAULT 1, moral BIT NOT NULL DEFAULT 1)");
            Exec(@"IF OBJECT_ID('dbo.sat_usos_cfdi','U') IS NULL CREATE TABLE dbo.sat_usos_cfdi (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(300) NOT NULL, fisica BIT NOT NULL DEFAULT 1, moral BIT NOT NULL DEFAULT 1)");
            Exec(@"IF OBJECT_ID('dbo.sat_formas_pago','U') IS NULL CREATE TABLE dbo.sat_formas_pago (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_metodos_pago','U') IS NULL CREATE TABLE dbo.sat_metodos_pago (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_objeto_imp','U') IS NULL CREATE TABLE dbo.sat_objeto_imp (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_tipo_comprobante','U') IS NULL CREATE TABLE dbo.sat_tipo_comprobante (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_exportacion','U') IS NULL CREATE TABLE dbo.sat_exportacion (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_tipo_relacion','U') IS NULL CREATE TABLE dbo.sat_tipo_relacion (clave NVARCHAR(5) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            // sat_estados is keyed on (clave, pais), so the same state code may appear once per
            // country. pais defaults to 'MEX' when an insert omits it.
            Exec(@"IF OBJECT_ID('dbo.sat_estados','U') IS NULL CREATE TABLE dbo.sat_estados (clave NVARCHAR(5) NOT NULL, pais NVARCHAR(3) NOT NULL DEFAULT 'MEX', descripcion NVARCHAR(200) NOT NULL, CONSTRAINT PK_sat_estados PRIMARY KEY (clave, pais))");
            Exec(@"IF OBJECT_ID('dbo.sat_paises','U') IS NULL CREATE TABLE dbo.sat_paises (clave NVARCHAR(3) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_monedas','U') IS NULL CREATE TABLE dbo.sat_monedas (clave NVARCHAR(3) NOT NULL PRIMARY KEY, descripcion NVARCHAR(200) NOT NULL, decimales INT NOT NULL DEFAULT 2)");
            Exec(@"IF OBJECT_ID('dbo.sat_unidades','U') IS NULL CREATE TABLE dbo.sat_unidades (clave NVARCHAR(10) NOT NULL PRIMARY KEY, descripcion NVARCHAR(300) NOT NULL)");
            Exec(@"IF OBJECT_ID('dbo.sat_claves_prod_serv','U') IS NULL CREATE TABLE dbo.sat_claves_prod_serv (clave NVARCHAR(10) NOT NULL PRIMARY KEY, descripcion NVARCHAR(500) NOT NULL)");
            // sat_codigo_postal is created here, but none of the seeding steps below fill it.
            Exec(@"IF OBJECT_ID('dbo.sat_codigo_postal','U') IS NULL CREATE TABLE dbo.sat_codigo_postal (codigo_postal NVARCHAR(5) NOT NULL PRIMARY KEY, estado NVARCHAR(5) NULL, municipio NVARCHAR(5) NULL, localidad NVARCHAR(5) NULL)");
        }

        private static void SembrarRegimenFiscal()
        {
            if (YaSembrado("sat_regimenes_fiscales")) return;
            // The fisica and moral flags drive the tipoPersona filter in SatCatalogService. With
            // 'F', 601 (0,1) is left out while 605 (1,0) and 626 (1,1) remain. With 'M', 601 and
            // 626 remain and 605 is dropped.
            Exec(@"INSERT INTO dbo.sat_regimenes_fiscales (clave, descripcion, fisica, moral) VALUES
('601','General de Ley Personas Morales',0,1),
('603','Personas Morales con Fines no Lucrativos',0,1),
('605','Sueldos y Salarios e Ingresos Asimilados a Salarios',1,0),
('606','Arrendamiento',1,0),
('607','Régimen de Enajenación o Adquisición de Bienes',1,0),
('608','Demás ingresos',1,0),
('610','Residentes en el Extranjero sin Establecimiento Permanente en México',1,1),
('611','Ingresos por Dividendos (socios y accionistas)',1,0),
('612','Personas Físicas con Actividades Empresariales y Profesionales',1,0),
('614','Ingresos por intereses',1,0),
('615','Régimen de los ingresos por obtención de premios',1,0),
('616','Sin obligaciones fiscales',1,0),
('620','Sociedades Cooperativas de Producción que optan por diferir sus ingresos',0,1),
('621','Incorporación Fiscal',1,0),
('622','Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras',1,1),
('623','Opcional para Grupos de Sociedades',0,1),
('624','Coordinados',0,1),
('625','Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas',1,0),
('626','Régimen Simplificado de Confianza',1,1);");
        }

        private static void SembrarUsoCfdi()
        {
            if (YaSembrado("sat_usos_cfdi")) return;
            // The D keys and CN01 have moral=0, so they only appear for 'F' or an unknown person
            // type. AsegurarMatrizUsoRegimen gives CN01 no regimenes_receptor list, so the column
            // stays NULL and ObtenerUsosCfdi shows it for any receptor regime.
            Exec(@"INSERT INTO dbo.sat_usos_cfdi (clave, descripcion, fisica, moral) VALUES
('G01','Adquisición de mercancías',1,1),
('G02','Devoluciones, descuentos o bonificaciones',1,1),
('G03','Gastos en general',1,1),
('I01','Construcciones',1,1),
('I02','Mobiliario y equipo de oficina por inversiones',1,1),
('I03','Equipo de transporte',1,1),
('I04','Equipo de cómputo y accesorios',1,1),
('I05','Dados, troqueles, moldes, matrices y herramental',1,1),
('I06','Comunicaciones telefónicas',1,1),
('I07','Comunicaciones satelitales',1,1),
('I08','Otra maquinaria y equipo',1,1),
('D01','Honorarios médicos, dentales y gastos hospitalarios',1,0),
('D02','Gastos médicos por incapacidad o discapacidad',1,0),
('D03','Gastos funerales',1,0),
('D04','Donativos',1,0),
('D05','Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)',1,0),
('D06','Aportaciones voluntarias al SAR',1,0),
('D07','Primas por seguros de gastos médicos',1,0),
('D08','Gastos de transportación escolar obligatoria',1,0),
('D09','Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones',1,0),
('D10','Pagos por servicios educativos (colegiaturas)',1,0),
('S01','Sin efectos fiscales',1,1),
('CP01','Pagos',1,1),
('CN01','Nómina',1,0);");
        }

        /// <summary>
        /// Unlike the seeding steps, this runs on every call. The column is added only when
        /// COL_LENGTH reports it missing. The three UPDATEs rewrite the lists for the named keys
        /// each time, so values edited in the database for those keys are replaced.
        /// </summary>
        private static void AsegurarMatrizUsoRegimen()
        {
            // Anexo 20: cada C_USOCFDI solo es válido para ciertos regímenes del receptor.
            Exec(@"IF COL_LENGTH('dbo.sat_usos_cfdi','regimenes_receptor') IS NULL ALTER TABLE dbo.sat_usos_cfdi ADD regimenes_receptor NVARCHAR(400) NULL");
            // The ALTER and the UPDATEs run as separate Exec batches, so the column already exists
            // when each UPDATE is compiled. The lists hold no spaces because ObtenerUsosCfdi wraps
            // the column in commas and matches '%,' + regime + ',%'.
            Exec(@"UPDATE dbo.sat_usos_cfdi SET regimenes_receptor = N'601,603,606,612,620,621,622,623,624,625,626'
                   WHERE clave IN ('G01','G02','G03','I01','I02','I03','I04','I05','I06','I07','I08');");
            // Example for regime 605: ',601,603,606,...,626,' in the G/I list contains no ',605,',
            // so G01 to I08 are hidden. This D list does contain 605, so D01 to D10 remain.
            Exec(@"UPDATE dbo.sat_usos_cfdi SET regimenes_receptor = N'605,606,607,608,611,612,614,615,625'
                   WHERE clave IN ('D01','D02','D03','D04','D05','D06','D07','D08','D09','D10');");
            // This list names every regime seeded in sat_regimenes_fiscales (19 keys), so S01 and
            // CP01 pass the regime filter for any of those receptors.
            Exec(@"UPDATE dbo.sat_usos_cfdi SET regimenes_receptor = N'601,603,605,606,607,608,610,611,612,614,615,616,620,621,622,623,624,625,626'
                   WHERE clave IN ('S01','CP01');");
        }

        private static void SembrarFormaPago()
        {
            if (YaSembrado("sat_formas_pago")) return;
            // Keys are stored as NVARCHAR, so leading zeros such as '01' are kept. ORDER BY clave
            // in SatCatalogService sorts them as text, which gives numeric order for these
            // two-digit codes.
            Exec(@"INSERT INTO dbo.sat_formas_pago (clave, descripcion) VALUES
('01','Efectivo'),('02','Cheque nominativo'),('03','Transferencia electrónica de fondos'),
('04','Tarjeta de crédito'),('05','Monedero electrónico'),('06','Dinero electrónico'),
('08','Vales de despensa'),('12','Dación en pago'),('13','Pago por subrogación'),
('14','Pago por consignación'),('15','Condonación'),('17','Compensación'),('23','Novación'),
('24','Confusión'),('25','Remisión de deuda'),('26','Prescripción o caducidad'),
('27','A satisfacción del acreedor'),('28','Tarjeta de débito'),('29','Tarjeta de servicios'),
('30','Aplicación de anticipos'),('31','Intermediario pagos'),('99','Por definir');");
        }

        private static void SembrarMetodoPago()
        {
            if (YaSembrado("sat_metodos_pago")) return;
            Exec(@"INSERT INTO dbo.sat_metodos_pago (clave, descripcion) VALUES
('PUE','Pago en una sola exhibición'),
('PPD','Pago en parcialidades o diferido');");
        }

        private static void SembrarObjetoImp()
        {
            if (YaSembrado("sat_objeto_imp")) return;
            Exec(@"INSERT INTO dbo.sat_objeto_imp (clave, descripcion) VALUES
('01','No objeto de impuesto'),
('02','Sí objeto de impuesto'),
('03','Sí objeto del impuesto y no obligado al desglose'),
('04','Sí objeto del impuesto y no causa impuesto'),
('05','Sí objeto del impuesto, IVA crédito PODEBI');");
        }

        private static void SembrarTipoComprobante()
        {
            if (YaSembrado("sat_tipo_comprobante")) return;
            Exec(@"INSERT INTO dbo.sat_tipo_comprobante (clave, descripcion) VALUES
('I','Ingreso'),('E','Egreso'),('T','Traslado'),('N','Nómina'),('P','Pago');");
        }

        private static void SembrarExportacion()
        {
            if (YaSembrado("sat_exportacion")) return;
            Exec(@"INSERT INTO dbo.sat_exportacion (clave, descripcion) VALUES
('01','No aplica'),('02','Definitiva con clave A1'),('03','Temporal'),
('04','Definitiva con clave distinta a A1 o cuando no existe enajenación');");
        }

        private static void SembrarTipoRelacion()
        {
            if (YaSembrado("sat_tipo_relacion")) return;
            Exec(@"INSERT INTO dbo.sat_tipo_relacion (clave, descripcion) VALUES
('01','Nota de crédito de los documentos relacionados'),
('02','Nota de débito de los documentos relacionados'),
('03','Devolución de mercancía sobre facturas o traslados previos'),
('04','Sustitución de los CFDI previos'),
('05','Traslados de mercancías facturados previamente'),
('06','Factura generada por los traslados previos'),
('07','CFDI por aplicación de anticipo');");
        }

        private static void SembrarEstados()
        {
            if (YaSembrado("sat_estados")) return;
            Exec(@"INSERT INTO dbo.sat_estados (clave, pais, descripcion) VALUES
('AGU','MEX','Aguascalientes'),('BCN','MEX','Baja California'),('BCS','MEX','Baja California Sur'),
('CAM','MEX','Campeche'),('CHP','MEX','Chiapas'),('CHH','MEX','Chihuahua'),('CMX','MEX','Ciudad de México'),
('COA','MEX','Coahuila'),('COL','MEX','Colima'),('DUR','MEX','Durango'),('GUA','MEX','Guanajuato'),
('GRO','MEX','Guerrero'),('HID','MEX','Hidalgo'),('JAL','MEX','Jalisco'),('MEX','MEX','México'),
('MIC','MEX','Michoacán'),('MOR','MEX','Morelos'),('NAY','MEX','Nayarit'),('NLE','MEX','Nuevo León'),
('OAX','MEX','Oaxaca'),('PUE','MEX','Puebla'),('QUE','MEX','Querétaro'),('ROO','MEX','Quintana Roo'),
('SLP','MEX','San Luis Potosí'),('SIN','MEX','Sinaloa'),('SON','MEX','Sonora'),('TAB','MEX','Tabasco'),
('TAM','MEX','Tamaulipas'),('TLA','MEX','Tlaxcala'),('VER','MEX','Veracruz'),('YUC','MEX','Yucatán'),
('ZAC','MEX','Zacatecas');");
        }

        private static void SembrarPaises()
        {
            if (YaSembrado("sat_paises")) return;
            Exec(@"INSERT INTO dbo.sat_paises (clave, descripcion) VALUES
('MEX','México'),('USA','Estados Unidos (los)'),('CAN','Canadá'),('GTM','Guatemala'),
('BLZ','Belice'),('SLV','El Salvador'),('HND','Honduras'),('NIC','Nicaragua'),('CRI','Costa Rica'),
('PAN','Panamá'),('COL','Colombia'),('VEN','Venezuela'),('ECU','Ecuador'),('PER','Perú'),
('BRA','Brasil'),('ARG','Argentina'),('CHL','Chile'),('URY','Uruguay'),('PRY','Paraguay'),
('BOL','Bolivia'),('ESP','España'),('FRA','Francia'),('DEU','Alemania'),('ITA','Italia'),
('GBR','Reino Unido'),('PRT','Portugal'),('NLD','Países Bajos'),('CHN','China'),('JPN','Japón'),
('KOR','Corea (la República de)'),('IND','India'),('AUS','Australia');");
        }

        private static void SembrarMonedas()
        {
            if (YaSembrado("sat_monedas")) return;
            // decimales is 0 for JPY, CLP and XXX, and 2 for the rest, which matches the column
            // default.
            Exec(@"INSERT INTO dbo.sat_monedas (clave, descripcion, decimales) VALUES
('MXN','Peso Mexicano',2),('USD','Dólar americano',2),('EUR','Euro',2),('CAD','Dólar canadiense',2),
('GBP','Libra Esterlina',2),('JPY','Yen',0),('CHF','Franco Suizo',2),('CNY','Yuan Renminbi',2),
('BRL','Real Brasileño',2),('ARS','Peso Argentino',2),('COP','Peso Colombiano',2),
('CLP','Peso Chileno',0),('PEN','Sol',2),('XXX','Los códigos asignados para las transacciones donde intervenga ninguna moneda',0);");
        }

        private static void SembrarUnidades()
        {
            if (YaSembrado("sat_unidades")) return;
            Exec(@"INSERT INTO dbo.sat_unidades (clave, descripcion) VALUES
('H87','Pieza'),('EA','Elemento'),('KGM','Kilogramo'),('GRM','Gramo'),('MGM','Miligramo'),
('LTR','Litro'),('MLT','Mililitro'),('MTR','Metro'),('CMT','Centímetro'),('MMT','Milímetro'),
('MTK','Metro cuadrado'),('MTQ','Metro cúbico'),('KMT','Kilómetro'),('XBX','Caja'),('XPK','Paquete'),
('XKI','Kit'),('XUN','Unidad'),('E48','Unidad de servicio'),('ACT','Actividad'),('XLT','Lote'),
('DAY','Día'),('HUR','Hora'),('MON','Mes'),('ANN','Año'),('SEC','Segundo'),('MIN','Minuto'),
('SET','Conjunto'),('PR','Par'),('DPC','Docena de piezas'),('XPP','Caja con divisiones internas'),
('GLL','Galón'),('XBG','Bolsa'),('XBO','Botella'),('XCN','Contenedor'),('XCR','Caja de cartón'),
('XTK','Tanque rectangular'),('A9','Tarifa'),('C62','Uno'),('KT','Kit'),('TNE','Tonelada');");
        }

        private static void SembrarClaveProdServMuestra()
        {
            if (YaSembrado("sat_claves_prod_serv")) return;
            // Muestra mínima con los grupos y algunas claves muy comunes en punto de venta.
            Exec(@"INSERT INTO dbo.sat_claves_prod_serv (clave, descripcion) VALUES
('01010101','No existe en el catálogo'),
('50000000','Alimentos, Bebidas y Tabaco'),
('50100000','Vegetales y Frutas Frescas'),
('50110000','Carne y Aves de Corral'),
('50130000','Productos Lácteos y Huevos'),
('50160000','Chocolates, Azúcares, Edulcorantes y Productos de Confitería'),
('50170000','Condimentos y Conservantes'),
('50180000','Productos de Panadería'),
('50190000','Alimentos Preparados y Conservados'),
('50200000','Bebidas'),
('50202200','Bebidas no alcohólicas'),
('50202306','Agua purificada'),
('53100000','Ropa'),
('53110000','Calzado'),
('14110000','Productos de papel'),
('44120000','Suministros de oficina'),
('43210000','Equipo informático y accesorios'),
('52140000','Aparatos electrodomésticos'),
('10120000','Alimento para animales'),
('51000000','Medicamentos y Productos Farmacéuticos'),
('85120000','Servicios de salud'),
('80140000','Mercadotecnia y distribución'),
('78180000','Servicios de transporte'),
('90100000','Restaurantes y catering');");
        }

        // ====== Ayudantes ================================================
        private static SqlConnection _cnn;
        /// <summary>
        /// This is null when there is no caller transaction. When it is set, every command must
        /// carry it, because SqlClient rejects a command on a connection with a pending local
        /// transaction unless the command is enlisted in that transaction.
        /// </summary>
        private static SqlTransaction _tx;

        /// <summary>
        /// Returns true when COUNT(*) is above zero, so a table with even one row counts as seeded
        /// and missing rows are not added to it. Any error, such as a missing table or a null _cnn,
        /// yields false and lets the INSERT be attempted.
        /// </summary>
        private static bool YaSembrado(string tabla)
        {
            try
            {
                using (SqlCommand cmd = _tx != null
                    ? new SqlCommand($"SELECT COUNT(*) FROM dbo.{tabla}", _cnn, _tx)
                    : new SqlCommand($"SELECT COUNT(*) FROM dbo.{tabla}", _cnn))
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs one batch with a 120-second timeout on the shared connection. Every exception is
        /// caught and not rethrown, so callers cannot tell whether the statement ran. A failed
        /// INSERT statement adds none of its rows, so YaSembrado still sees an empty table on the
        /// next call and the seed is tried again.
        /// </summary>
        private static void Exec(string sql)
        {
            try
            {
                using (SqlCommand cmd = _tx != null
                    ? new SqlCommand(sql, _cnn, _tx)
                    : new SqlCommand(sql, _cnn))
                { cmd.CommandTimeout = 120; cmd.ExecuteNonQuery(); }
            }
            catch (SqlException ex)
            {
                // 2714 = objeto ya existe; en sembrado es inocuo.
                if (ex.Number != 2714 && ex.Number != 2759)
                    _ = ex.Number;
            }
            catch (Exception) { /* silencioso */ }
        }
    }
}

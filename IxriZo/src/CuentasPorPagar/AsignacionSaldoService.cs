/*
 * Finds a supplier's credit in its favor (unapplied advance payments, credit notes and
 * merchandise-return credits) and its open purchases and expenses, then applies one against the
 * other in SQL Server. SaldosAFavor and ComprasAbiertas are read-only queries on their own
 * connection; they report failure through an out flag instead of throwing. Aplicar re-reads the
 * same sets inside a transaction with UPDLOCK, lets AsignacionSaldoProveedor.Planear choose the
 * assignments and writes each one. AplicarCreditoDevolucion applies a single return's credit to
 * documents the operator picked. Every query is narrowed by per-store Filtros built from the
 * CandadoCxP, and the schema probes Tabla and Columna adapt the SQL to whichever tables and
 * columns exist. When a credit from one store covers a purchase of another store, ParEntreTiendas
 * writes a matched pair of supplier movements in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.CuentasPorPagar
{
    public static class AsignacionSaldoService
    {
        /// <summary>
        /// Holds SQL fragments that are appended verbatim to the end of a WHERE clause, so each one
        /// must be empty or begin with its own AND. Ninguno leaves all five empty, so unrestricted
        /// queries get nothing appended. Gasto and Devolucion default to empty; ArmarFiltros fills
        /// Devolucion from the resolved LibroRegistro clause.
        /// </summary>
        private readonly record struct Filtros(string Pago,string Nota,string Compra,string Gasto="",string Devolucion="")
        { public static readonly Filtros Ninguno=new(string.Empty,string.Empty,string.Empty); }
        /// <summary>
        /// Returns two SQL expressions over alias p: the payment amount and the part already
        /// applied. The amount prefers ImporteMXN when that column exists and is positive, and
        /// otherwise uses Monto. The used part is the sum of that payment's application rows,
        /// taking ImportePagadoMxn when present and ImporteAplicado otherwise. Example: Monto 1000,
        /// ImporteMXN null, applications of 300 and 200 give amount 1000 and used 500, so 500 is
        /// still available.
        /// </summary>
        private static (string imp,string usado) PagoEnPesos(SqlConnection cnn,SqlTransaction trx)
        {
            string imp=Columna(cnn,trx,"PagosProveedores","ImporteMXN")?
                "CASE WHEN ISNULL(p.ImporteMXN, 0) > 0 THEN p.ImporteMXN ELSE ISNULL(p.Monto, 0) END":
                "ISNULL(p.Monto,0)";
            // When the applications table is absent, the used part is the literal 0, so the whole
            // amount of each payment counts as available.
            if(!Tabla(cnn,trx,"dbo.PagosProveedoresAplicaciones"))return(imp,"0");
            string mxn=Columna(cnn,trx,"PagosProveedoresAplicaciones","ImportePagadoMxn")?
                "ISNULL(a.ImportePagadoMxn, a.ImporteAplicado)":"a.ImporteAplicado";
            return(imp,"ISNULL((SELECT SUM("+mxn+") FROM dbo.PagosProveedoresAplicaciones a WHERE a.IdPagoProveedor = p.IdPagoProveedor), 0)");
        }
        /// <summary>
        /// Restricts purchases to MXN or a null currency, but only when Compras has a Moneda
        /// column; otherwise it returns empty and purchases in any currency pass. The leading
        /// newline keeps the clause on its own line in the built SQL.
        /// </summary>
        private static string SoloEnPesos(SqlConnection cnn,SqlTransaction trx)
        { if(!Columna(cnn,trx,"Compras","Moneda"))return "";
            return "\n  AND (c.Moneda IS NULL OR c.Moneda = N'MXN')"; }
        /// <summary>
        /// Resolves the lock against the connection and returns Ninguno when the operator is not
        /// restricted. Otherwise the payment and credit-note clauses are built by
        /// CandadoMovimientosProveedor from the resolved LibroRegistro and the probes in
        /// SondasCandadoCxP, while the purchase, expense and return clauses come straight from the
        /// resolved ClausulasCxP. No transaction is passed here, and both Aplicar and
        /// AplicarCreditoDevolucion call it before BeginTransaction.
        /// </summary>
        private static Filtros ArmarFiltros(SqlConnection cnn,CandadoCxP candado)
        {
            ClausulasCxP cl=candado.Resolver(cnn);
            if(!cl.Restringido)return Filtros.Ninguno;
            return new Filtros(CandadoMovimientosProveedor.PagoAsentado(true,"p.IdPagoProveedor",cl.LibroRegistro,SondasCandadoCxP.LibroLigaPago(cnn)),
                CandadoMovimientosProveedor.NotaAsentada(true,"n.IdProveedor","n.Folio",cl.LibroRegistro,SondasCandadoCxP.LibroTraeConcepto(cnn)),
                cl.Compras,cl.Gastos,cl.LibroRegistro);
        }
        /// <summary>
        /// Returns an empty list for a non-positive id without touching the database. It reads
        /// without a transaction or locks, in this order: advances, then returns, then credit
        /// notes. Any exception sets falloConsulta, is logged at debug level and stops the reading,
        /// so a caller can get a partial list together with the flag set to true.
        /// </summary>
        public static List<AsignacionSaldoProveedor.SaldoAFavor> SaldosAFavor(
            int idProveedor,CandadoCxP candado,out bool falloConsulta)
        {
            falloConsulta=false;
            List<AsignacionSaldoProveedor.SaldoAFavor> saldos=new();
            if(idProveedor<=0)return saldos;
            try
            {
                using SqlConnection cnn=SqlConnectionFactory.OpenNew();
                Filtros f=ArmarFiltros(cnn,candado);
                // If the payments table is missing, advances are skipped and the return and note
                // sources are still read.
                if(Tabla(cnn,null,"dbo.PagosProveedores"))
            {
                var (impPago,usado)=PagoEnPesos(cnn,null);
                // The cancelled-payment filter is added only when the column exists; it has no
                // leading newline because it sits right after the @id test.
                string canc=Columna(cnn,null,"PagosProveedores","Cancelado")?"AND ISNULL(p.Cancelado,0) = 0":"";
            // The WHERE repeats the full amount and used expressions instead of referring to the
            // selected columns, and keeps only rows whose difference is above zero. For example,
            // 1000 paid with 1000 already applied is excluded. The oldest rows come first (date,
            // then id), and SaldoAFavor receives both the total and the used figure.
            using var cmdP=new SqlCommand($@"
SELECT p.IdPagoProveedor, ISNULL(p.Folio,''), p.Fecha, {impPago}, {usado}
FROM dbo.PagosProveedores p
WHERE p.IdProveedor = @id {canc}
  AND {impPago} - {usado} > 0{f.Pago}
ORDER BY p.Fecha, p.IdPagoProveedor",cnn){CommandTimeout=30};
            cmdP.Parameters.AddWithValue("@id",idProveedor);
            using var rP=cmdP.ExecuteReader();
            while(rP.Read())
                saldos.Add(new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.Anticipo,rP.GetInt32(0),
                    rP.GetString(1),rP.GetDateTime(2),rP.GetDecimal(3),rP.GetDecimal(4)));
            } // el using se cierra antes de la otra consulta: no se anidan
            // Return credits are read on the same connection with no transaction, so no UPDLOCK is
            // added.
            saldos.AddRange(DevolucionesConCreditoEn(cnn,null,idProveedor,f));

            if(Tabla(cnn,null,"dbo.NotasCreditoProveedor"))
            {
                // The cancelled-note filter is added only when the column exists; it carries its
                // own newline because it is placed after the balance test.
                string canc=Columna(cnn,null,"NotasCreditoProveedor","Cancelado")?"\n  AND ISNULL(n.Cancelado,0) = 0":"";
            // A note's remaining credit is Importe minus ImporteAplicado, the same column that
            // Aplicar increments. When Fecha is null, FechaRegistro is used both for the date and
            // for the ordering.
            using var cmdN=new SqlCommand($@"
SELECT n.IdNotaCredito, ISNULL(n.Folio,''), ISNULL(n.Fecha, n.FechaRegistro),
       ISNULL(n.Importe,0), ISNULL(n.ImporteAplicado,0)
FROM dbo.NotasCreditoProveedor n
WHERE n.IdProveedor = @id
  AND ISNULL(n.Importe,0) - ISNULL(n.ImporteAplicado,0) > 0{canc}{f.Nota}
ORDER BY ISNULL(n.Fecha, n.FechaRegistro), n.IdNotaCredito",cnn){CommandTimeout=30};
            cmdN.Parameters.AddWithValue("@id",idProveedor);
            using var rN=cmdN.ExecuteReader();
            while(rN.Read())
                saldos.Add(new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.NotaCredito,rN.GetInt32(0),
                    rN.GetString(1),rN.GetDateTime(2),rN.GetDecimal(3),rN.GetDecimal(4)));
            }
            }
            catch(Exception ex)
            { falloConsulta=true; AppLogger.Debug("[AsignacionSaldoService.SaldosAFavor] "+ex.Message); }
            return saldos;
        }
        /// <summary>
        /// Has the same failure contract as SaldosAFavor: a non-positive id returns empty, and an
        /// exception sets the flag and returns what was collected so far. It lists non-cancelled
        /// purchases in pesos that still owe money, then appends open expenses read without
        /// UPDLOCK.
        /// </summary>
        public static List<AsignacionSaldoProveedor.CompraAbierta> ComprasAbiertas(
            int idProveedor,CandadoCxP candado,out bool falloConsulta)
        {
            falloConsulta=false;
            List<AsignacionSaldoProveedor.CompraAbierta> compras=new();
            if(idProveedor<=0)return compras;
            try
            {
            using SqlConnection cnn=SqlConnectionFactory.OpenNew();
            Filtros f=ArmarFiltros(cnn,candado);
            // ISNULL(SaldoPendiente, Total) means a purchase with no recorded pending balance
            // counts as owing its full total. For example, a total of 5000 with a null
            // SaldoPendiente is listed at 5000.
            using var cmd=new SqlCommand($@"
SELECT c.IdCompra, ISNULL(c.Folio,''), c.Fecha, ISNULL(c.SaldoPendiente, c.Total)
FROM dbo.Compras c
WHERE c.IdProveedor = @id
  AND ISNULL(c.Cancelada,0) = 0
  AND ISNULL(c.SaldoPendiente, c.Total) > 0{f.Compra}{SoloEnPesos(cnn,null)}
ORDER BY c.Fecha, c.IdCompra",cnn){CommandTimeout=30};
            cmd.Parameters.AddWithValue("@id",idProveedor);
            using(var r=cmd.ExecuteReader())
            {
                while(r.Read())
                    compras.Add(new AsignacionSaldoProveedor.CompraAbierta(
                        r.GetInt32(0),r.GetString(1),r.GetDateTime(2),r.GetDecimal(3),EsGasto:false));
            }
            // Expenses are read with no transaction and with conCandado left false, so no lock
            // hint is added.
            compras.AddRange(GastosAbiertosEn(cnn,null,idProveedor,f));
            }
            catch(Exception ex)
            { falloConsulta=true; AppLogger.Debug("[AsignacionSaldoService.ComprasAbiertas] "+ex.Message); }
            return compras;
        }
        /// <summary>
        /// The flow is: build the store filters outside any transaction, open a transaction,
        /// re-read credits and open documents with UPDLOCK, let Planear pair them, write every
        /// assignment, then commit. Any exception after the transaction starts rolls back
        /// everything and returns a failed Resultado. The method does not throw for database errors
        /// that occur inside that try block.
        /// </summary>
        public static Resultado Aplicar(int idProveedor,CandadoCxP candado)
        {
            if(idProveedor<=0)return new Resultado(false,0,0m,"Proveedor inválido.");
            using SqlConnection cnn=SqlConnectionFactory.OpenNew();
            Filtros f;
            // If the store scope cannot be resolved, the method returns before a transaction
            // exists, so nothing has been written.
            try{f=ArmarFiltros(cnn,candado);}
            catch(Exception ex)
            { AppLogger.Error($"[CxP] no se pudo acotar a sus tiendas la asignación del saldo a favor del proveedor {idProveedor}",ex);
                return new Resultado(false,0,0m,
                    "NO se asignó nada: no se pudo determinar qué saldos a favor y qué compras son de sus tiendas. "+
                    "Vuelva a intentarlo.\n\nDetalle: "+ex.Message); }
            using var trx=cnn.BeginTransaction();
            try
            {
                // Reading inside the transaction with UPDLOCK keeps the credits and purchases the
                // plan is based on locked until commit, so another assignment cannot spend the
                // same balance meanwhile.
                var saldos=SaldosAFavorEn(cnn,trx,idProveedor,f);
                var compras=ComprasAbiertasEn(cnn,trx,idProveedor,f);
                AsignacionSaldoProveedor.PlanAsignacion plan=
                    AsignacionSaldoProveedor.Planear(saldos,compras);
                // No possible assignment counts as a success with zero applications, and Motivo is
                // passed back as the message; the rollback only releases the read locks.
                if(!plan.Hay)
                { trx.Rollback();
                    return new Resultado(true,0,0m,plan.Motivo); }

                foreach(var a in plan.Asignaciones)
                {
                    // An expense assignment writes an application row typed GASTO, with IdOrigen
                    // stored in IdPagoProveedor. The continue then skips BajarSaldoDocumentoEnTx
                    // and ParEntreTiendas for expense assignments.
                    if(a.EsGasto)
                    { using var cmdG=new SqlCommand(
                      "INSERT INTO dbo.PagosProveedoresAplicaciones (IdPagoProveedor, TipoDocumento, IdDocumento, ImporteAplicado) "+
                      "VALUES (@p, N'GASTO', @g, @m)",cnn,trx);
                      cmdG.Parameters.AddWithValue("@p",a.IdOrigen);
                      cmdG.Parameters.AddWithValue("@g",a.IdCompra);
                      cmdG.Parameters.AddWithValue("@m",a.Importe);
                      cmdG.ExecuteNonQuery();
                      continue; }
                    else if(a.Origen==OrigenSaldoProveedor.Devolucion)
                    {
                        // Return credits are applied through CreditoProveedorRepo against the
                        // movement row that IdOrigen identifies.
                        CreditoProveedorRepo.AplicarEnTx(a.IdOrigen,
                            "COMPRA",a.IdCompra,a.Importe,cnn,trx);
                    }
                    else if(a.Origen==OrigenSaldoProveedor.Anticipo)
                    {
                        // For an advance, the application row is the whole record of use:
                        // PagoEnPesos derives the used part by summing these rows, so
                        // PagosProveedores itself is not updated.
                        using var cmdP=new SqlCommand(
                           "INSERT INTO dbo.PagosProveedoresAplicaciones (IdPagoProveedor, TipoDocumento, IdDocumento, ImporteAplicado) "+
                           "VALUES (@p, 'COMPRA', @c, @m)",cnn,trx);
                        cmdP.Parameters.AddWithValue("@p",a.IdOrigen);
                        cmdP.Parameters.AddWithValue("@c",a.IdCompra);
                        cmdP.Parameters.AddWithValue("@m",a.Importe);
                        cmdP.ExecuteNonQuery();
                    }
                    else
                    {
                        // This branch handles every other origin as a credit note. It needs both
                        // the application row and the increment of ImporteAplicado, because the
                        // available note balance is read from ImporteAplicado; without the update,
                        // the same credit would show up again as unused.
                        using var cmdAp=new SqlCommand(
                            "INSERT INTO dbo.NotasCreditoProveedorAplicaciones (IdNotaCredito, IdDocumento, TipoDocumento, ImporteAplicado) "+
                            "VALUES (@n, @c, 'COMPRA', @m)",cnn,trx);
                        cmdAp.Parameters.AddWithValue("@n",a.IdOrigen);
                        cmdAp.Parameters.AddWithValue("@c",a.IdCompra);
                        cmdAp.Parameters.AddWithValue("@m",a.Importe);
                        cmdAp.ExecuteNonQuery();
                        using var cmdNc=new SqlCommand(
                            "UPDATE dbo.NotasCreditoProveedor SET ImporteAplicado = ISNULL(ImporteAplicado,0) + @m WHERE IdNotaCredito = @n",
                            cnn,trx);
                        cmdNc.Parameters.AddWithValue("@m",a.Importe);
                        cmdNc.Parameters.AddWithValue("@n",a.IdOrigen);
                        cmdNc.ExecuteNonQuery();
                    }
                    // Every non-expense assignment lowers the purchase's pending balance and then,
                    // if the credit comes from another store, records the cross-store pair, all
                    // inside the same transaction.
                    CreditoProveedorRepo.BajarSaldoDocumentoEnTx(a.IdCompra,a.Importe,cnn,trx);
                    ParEntreTiendas(cnn,trx,idProveedor,a);
                }
                // The count and total returned come from the plan, which has been written in full
                // by this point.
                trx.Commit();
                return new Resultado(true,plan.Asignaciones.Count,plan.Asignado,plan.Motivo);
            }
            catch(Exception ex)
            {
                // The rollback is wrapped because it can itself throw if the transaction is
                // already gone; the message then states that nothing was kept.
                try {trx.Rollback();} catch {}
                AppLogger.Error($"[CxP] no se pudo asignar el saldo a favor del proveedor {idProveedor}",ex);
                return new Resultado(false,0,0m,
                    "NO se asignó nada: la operación se revirtió completa.\n\nDetalle: "+ex.Message);
            }
        }

        /// <summary>Aplica el crédito de UNA devolución a los documentos que quien opera eligió en la pantalla
        /// «Aplicar pago a proveedor», en una sola transacción. No es un pago: no sale dinero del cajón y el
        /// saldo del proveedor no se mueve. Si algún renglón ya no se puede aplicar, no se aplica nada.</summary>
        /// <param name="monto">Lo que se autoriza del crédito de la devolución; el reparto a los documentos tiene
        /// que sumarlo a centavo.</param>
        /// <param name="folio">El folio de la devolución. Se vuelve a consultar dentro de la transacción y se
        /// comprueba que siga siendo un crédito usable de este proveedor.</param>
        /// <param name="destinos">Los renglones que quien opera capturó en «A Aplicar»: <c>(IdCompra, monto)</c>.</param>
        /// <param name="candado">El mismo candado por tienda del resto de este servicio.</param>
        public static Resultado AplicarCreditoDevolucion(
            int idProveedor,string folio,decimal monto,
            IReadOnlyList<(int Item1,decimal Item2)> destinos,CandadoCxP candado)
        {
            // Formats amounts with thousands separators and two decimals in the invariant culture,
            // for example 1234.5 becomes "1,234.50". It is used only in the audit text.
            static string Inv(decimal ci)=>ci.ToString("N2",System.Globalization.CultureInfo.InvariantCulture);
            // A null lock is rejected before any other check, because without it the store scope
            // of the credit and purchases cannot be decided.
            if(candado==null)
                return new Resultado(false,0,0m,
                    "NO se aplicó nada: esta caja no determinó a qué tiendas está acotado quien opera, así que no se "+
                    "puede saber si ese crédito y esas facturas son de sus tiendas. Cierre y vuelva a abrir "+
                    "«Aplicar pago a proveedor»; si vuelve a pasar, repórtelo a soporte.");
            if(idProveedor<=0)
                return new Resultado(false,0,0m,"Proveedor inválido.");
            // A null folio is treated as empty, and blanks around it are removed before it is used
            // in any lookup.
            string folioLimpio=(folio??string.Empty).Trim();
            if(folioLimpio.Length==0)
                return new Resultado(false,0,0m,"No se aplicó nada: falta el folio de la devolución cuyo crédito se gasta.");
            List<(int IdCompra,decimal Importe)> quitar=new();
            // A null list is treated as empty, and rows with a non-positive id or amount are
            // dropped. Example: (5,100), (0,50) and (7,0) leave only (5,100).
            foreach(var d in destinos??Array.Empty<(int,decimal)>())
                if(d.Item1>0 && d.Item2>0m)quitar.Add(d);
            if(quitar.Count==0)
                return new Resultado(false,0,0m,
                    "No se aplicó nada: no hay ningún documento al que aplicar el crédito. Escriba en "+
                    "«A Aplicar» cuánto del crédito corresponde a cada documento.");
            // vistos detects repeated ids; repetidos keeps each repeated id once, as invariant
            // text, and the message shows at most the first six.
            HashSet<int> vistos=new();
            List<string> repetidos=new();
            foreach(var (item1,_) in quitar)
                if(!vistos.Add(item1)
                    && !repetidos.Contains(item1.ToString(CultureInfo.InvariantCulture)))
                    repetidos.Add(item1.ToString(CultureInfo.InvariantCulture));
            if(repetidos.Count>0)
                return new Resultado(false,0,0m,
                    "No se aplicó nada: el mismo documento viene más de una vez en la lista a la que se "+
                    "aplica el crédito ("+string.Join(", ",repetidos.Take(6))+"). Los dos renglones leerían el "+
                    "mismo saldo y el excedente se gastaría del crédito sin cubrir nada. Aplique UN importe "+
                    "por documento; si vuelve a pasar, repórtelo a soporte.");
            using SqlConnection cnn=SqlConnectionFactory.OpenNew();
            Filtros filtrosC;
            long idPrevio;
            try{
                // The filters are built and the credit is read with the store lock before the
                // transaction. idPrevio captures which statement row the folio pointed to, and
                // MotivoNoUsable returns null when the credit can be used.
                filtrosC=ArmarFiltros(cnn,candado);
                string leidoMal=CreditoProveedorPlan.MotivoNoUsable(
                    CreditoProveedorRepo.LeerPorFolio(folioLimpio,candado,cnn,null,out idPrevio),
                    folioLimpio,idProveedor);
                if(leidoMal!=null)return new Resultado(false,0,0m,"No se aplicó nada. "+leidoMal);
            }catch(Exception caEx){
                AppLogger.Error("[CxP] no se pudo acotar a sus tiendas el crédito de la devolución "+folioLimpio,caEx);
                return new Resultado(false,0,0m,
                    "NO se aplicó nada: no se pudo determinar si ese crédito es de sus tiendas. "+
                    "Vuelva a intentarlo.\n\nDetalle: "+caEx.Message);}
            using var trx=cnn.BeginTransaction();
            try
            {
                // Se vuelve a leer dentro de la transacción, sin restricción: el candado por tienda ya se comprobó
                // arriba, así que el folio tiene que seguir señalando al mismo renglón.
                var credito=CreditoProveedorRepo.LeerPorFolio(folioLimpio,CandadoCxP.SinRestriccion,cnn,trx,out long idLectura);
                // A different row id means the folio was reassigned between the locked-scope read
                // and this one, so everything is rolled back.
                if(idLectura!=idPrevio)
                { trx.Rollback();
                    return new Resultado(false,0,0m,
                        "No se aplicó nada: el folio "+folioLimpio+" dejó de señalar al mismo renglón del estado de "+
                        "cuenta entre la consulta y el guardado. Vuelva a consultarlo."); }
                // The destination amounts are added and rounded through CreditoProveedorPlan.
                // Validar compares that total with the authorized monto, and validado.Monto is the
                // figure the rest of the method has to deliver exactly.
                decimal destinosTotal=0m;
                foreach(var q in quitar)destinosTotal+=q.Importe;
                destinosTotal=CreditoProveedorPlan.Redondear(destinosTotal);

                var validado=CreditoProveedorPlan.Validar(credito,folioLimpio,idProveedor,monto,destinosTotal);
                if(!validado.Procede){trx.Rollback();
                    return new Resultado(false,0,0m,"No se aplicó nada. "+validado.Motivo);}

                // El renglón del estado de cuenta tiene que caber en la clave entera con que se reparte el crédito.
                if(idLectura>int.MaxValue)
                { trx.Rollback();
                    return new Resultado(false,0,0m,
                        "No se aplicó nada: el renglón "+idLectura.ToString(CultureInfo.InvariantCulture)+
                        " del estado de cuenta del proveedor no cabe en la clave con que se reparte "+
                        "el crédito. Repórtelo a soporte: el crédito se tiene que aplicar a mano."); }

                // El candado por tienda de cada compra va en la misma consulta que la bloquea.
                string fTienda=filtrosC.Compra.Length==0?"1":"CAST(CASE WHEN 1=1"+filtrosC.Compra+" THEN 1 ELSE 0 END AS BIT)";

                // Antes de aplicar nada se vuelve a leer, con bloqueo, cada compra: que exista, que sea del proveedor
                // y de sus tiendas, y que su saldo alcance para lo que se le aplica.
                List<string> faltan=new();
                // Maps each purchase that exists to its folio, or to its id when the folio is
                // empty; it is used only for the audit detail.
                Dictionary<int,string> folioDeCompra=new();
                // Set only when a document is missing or its balance fell short, the cases a fresh
                // reload can resolve. It becomes RecargarDocumentos; a wrong supplier or store
                // does not set it.
                bool algunoVana=false;
                foreach(var (item1,item2) in quitar)
                {
                    // TOP 1 with UPDLOCK locks the purchase row until commit. The fourth column is
                    // the constant 1 when there is no store filter; otherwise the filter text
                    // follows 1=1 inside a CASE, so a clause starting with AND becomes a single
                    // bit per row.
                    using var cmd=new Microsoft.Data.SqlClient.SqlCommand
                        ("SELECT TOP 1 ISNULL(c.Folio, N''), c.IdProveedor, ISNULL(c.SaldoPendiente, c.Total), "+
                         fTienda+" FROM dbo.Compras c WITH (UPDLOCK) WHERE c.IdCompra = @c",cnn,trx);
                    cmd.Parameters.AddWithValue("@c",item1);
                    string renglon=item1.ToString(CultureInfo.InvariantCulture);
                    string folioDoc;int idProvDoc;decimal saldoDoc;bool deTienda;
                    using(var lector=cmd.ExecuteReader())
                    {
                        // A missing row is recorded, and continue leaves the reader block before
                        // moving to the next document.
                        if(!lector.Read()){faltan.Add("el documento "+renglon+" ya no existe");algunoVana=true;continue;}
                        folioDoc=lector.GetString(0).Length>0?lector.GetString(0):renglon;
                        // A null supplier becomes 0, which never equals a valid positive id; a
                        // null balance becomes 0, and a null store flag counts as outside the
                        // operator's stores.
                        idProvDoc=lector.IsDBNull(1)?0:lector.GetInt32(1);
                        saldoDoc=lector.IsDBNull(2)?0m:CreditoProveedorPlan.Redondear(lector.GetDecimal(2));
                        deTienda=!lector.IsDBNull(3) && Convert.ToBoolean(lector.GetValue(3));
                    }
                    folioDeCompra[item1]=folioDoc;
                    // Only the first failing check is reported for each document, in this order:
                    // supplier, store, balance.
                    if(idProvDoc!=idProveedor)
                    { faltan.Add("la compra "+folioDoc+" no es de ese proveedor"); continue; }
                    if(!deTienda)
                    { faltan.Add("la compra "+folioDoc+" no es de sus tiendas"); continue; }
                    // Both sides are rounded before comparing. Example: a balance of 250 with 300
                    // being applied reports that the purchase dropped to 250; a balance of 0
                    // reports that it was paid meanwhile.
                    if(saldoDoc<CreditoProveedorPlan.Redondear(item2))
                    {
                        faltan.Add(saldoDoc<=0m
                            ?$"la compra {folioDoc} se pagó entre la consulta y el guardado (ya no debe nada) y se le "+
                             $"están aplicando {CreditoProveedorPlan.Pesos(item2)}"
                            :$"la compra {folioDoc} bajó a {CreditoProveedorPlan.Pesos(saldoDoc)} entre la consulta y el "+
                             $"guardado y se le están aplicando {CreditoProveedorPlan.Pesos(item2)}");algunoVana=true;
                    }
                }
                // One failing document aborts the whole operation; at most six reasons are shown,
                // and the wording depends on whether a reload can help.
                if(faltan.Count>0)
                {
                    trx.Rollback();
                    return new Resultado(false,0,0m,
                        "No se aplicó nada: "+string.Join("; ",faltan.Take(6))+". "+
                        (algunoVana
                            ?"Se va a volver a consultar el estado de cuenta del proveedor: marque los importes "+
                             "sobre los saldos de hoy y vuelva a aplicar el crédito, que sigue entero."
                            :"El crédito de un proveedor solo cubre sus propias compras, y solo las de sus tiendas."),
                        RecargarDocumentos:algunoVana);
                }

                // Luego el reparto: el monto autorizado, a centavo, entre los documentos.
                var porDocumento=new List<decimal>();
                // parte lines up index by index with quitar; Recortar decides how validado.Monto
                // is spread over the captured amounts.
                foreach(var d in quitar)porDocumento.Add(d.Importe);
                var parte=CreditoProveedorPlan.Recortar(porDocumento,validado.Monto);

                int aplicaciones=0;
                decimal sumaAplicada=0m;
                for(int i=0;i<quitar.Count;i++)
                {
                    decimal tomo=parte[i];
                    // Documents that receive nothing from the split are skipped and are not
                    // counted as applications.
                    if(tomo<=0m)continue;
                    // Each slice is applied against the statement row idLectura and lowers that
                    // purchase's pending balance. sumaAplicada is rounded after every addition so
                    // it can be compared exactly with the authorized amount.
                    CreditoProveedorRepo.AplicarEnTx(idLectura,
                        "COMPRA",quitar[i].IdCompra,tomo,cnn,trx);
                    CreditoProveedorRepo.BajarSaldoDocumentoEnTx(quitar[i].IdCompra,tomo,cnn,trx);
                    aplicaciones++;
                    sumaAplicada=CreditoProveedorPlan.Redondear(sumaAplicada+tomo);
                    // The earlier int.MaxValue check is what keeps this checked cast from throwing
                    // an OverflowException.
                    ParEntreTiendas(cnn,trx,idProveedor,new AsignacionSaldoProveedor.Asignacion(
                        Core.Compras.OrigenSaldoProveedor.Devolucion,checked((int)idLectura),quitar[i].IdCompra,tomo,EsGasto:false));
                }
                // Si el reparto no entregó todo el monto, NO se aplica nada.
                if(aplicaciones==0||sumaAplicada!=validado.Monto)
                {
                    // Example: 500.00 authorized but only 499.99 delivered rolls everything back,
                    // including the applications already written in this transaction.
                    trx.Rollback();
                    return new Resultado(false,0,0m,
                        "No se aplicó nada: el reparto entregó "+CreditoProveedorPlan.Pesos(sumaAplicada)+" en "+
                        aplicaciones.ToString(CultureInfo.InvariantCulture)+" documento(s) y lo "+
                        "autorizado eran "+CreditoProveedorPlan.Pesos(validado.Monto)+" del crédito de "+folioLimpio+", "+
                        "así que no cuadra. Vuelva a capturar los importes en pesos y centavos; si vuelve a pasar, "+
                        "repórtelo a soporte.");
                }

                // Builds one "folio por amount" entry for each document that received credit, for
                // the audit text.
                List<string> vanas=new();
                for(int i=0;i<quitar.Count;i++)
                    if(parte[i]>0m)
                        vanas.Add((folioDeCompra.TryGetValue(quitar[i].IdCompra,out var f)?f:quitar[i].IdCompra.ToString(CultureInfo.InvariantCulture))
                            +" por "+Inv(parte[i]));
                // The audit entry is written in the same transaction, so it exists only if the
                // applications are committed.
                AuditLogService.LogEnTrx(cnn,trx,"Compras","AplicarCreditoDevolucionProveedor",
                    $"Crédito de la devolución {folioLimpio} (renglón {idLectura.ToString(CultureInfo.InvariantCulture)} "+
                    $"del estado de cuenta) del proveedor {idProveedor.ToString(CultureInfo.InvariantCulture)}: "+
                    $"se aplicaron {Inv(sumaAplicada)} a {aplicaciones.ToString(CultureInfo.InvariantCulture)} "+
                    $"documento(s) — {string.Join("; ",vanas)}. No es un pago: no sale dinero del cajón y el saldo del "+
                    "proveedor no se mueve (su abono ya estaba asentado).","DevolucionProveedorAplicaciones",folioLimpio,
                    "Warning","FrmAplicarPagoProveedor.AplicarCredito");
                // The commit makes the locks, applications, balance decrements, cross-store pairs
                // and audit entry final together.
                trx.Commit();
                return new Resultado(true,aplicaciones,sumaAplicada,
                    $"Se aplicaron {CreditoProveedorPlan.Pesos(sumaAplicada)} del crédito de la devolución {folioLimpio} en "+
                    $"{aplicaciones.ToString(CultureInfo.InvariantCulture)} documento(s).");
            }
            catch(Exception ex)
            {
                // As in Aplicar, the rollback cannot hide the original error, and the operator is
                // told that nothing was applied.
                try {trx.Rollback();} catch {}
                AppLogger.Error($"[CxP] no se pudo aplicar el crédito de la devolución {folioLimpio} del proveedor {idProveedor}",ex);
                return new Resultado(false,0,0m,
                    "NO se aplicó nada: la operación se revirtió completa.\n\nDetalle: "+ex.Message);
            }
        }

        /// <summary>El par de movimientos entre tiendas de las cuentas por pagar.
        /// Cuando un saldo a favor se aplica a una compra de OTRA TIENDA del mismo proveedor, se registran dos
        /// movimientos en la misma transacción: se confirman juntos o no existen.</summary>
        internal static void ParEntreTiendas(SqlConnection cnn,SqlTransaction trx,int idProveedor,
            AsignacionSaldoProveedor.Asignacion a)
        {
            // Columnas que deciden el par: sin ellas no hay nada que escribir.
            if(!Columna(cnn,trx,"MovimientosProveedores","IdTienda")
                || !Columna(cnn,trx,"MovimientosProveedores","Concepto")
                || !Columna(cnn,trx,"MovimientosProveedores","IdCompra")
                || !Columna(cnn,trx,"Compras","IdTienda"))return;
            // An advance also needs MovimientosProveedores.IdPagoProveedor, which is written into
            // both movements of the pair.
            bool esPago=a.Origen==OrigenSaldoProveedor.Anticipo;
            if(esPago&&!Columna(cnn,trx,"MovimientosProveedores","IdPagoProveedor"))return;
            bool esDevolucion=a.Origen==OrigenSaldoProveedor.Devolucion;

            // Escalar returns null both for a missing row and for a NULL store, and either one
            // ends the method without writing anything.
            object? tiendaCompra=Escalar(cnn,trx,
                "SELECT IdTienda FROM dbo.Compras WHERE IdCompra = @c",("@c",a.IdCompra));
            string folioCompra=Convert.ToString(Escalar(cnn,trx,
                "SELECT ISNULL(Folio, CAST(IdCompra AS NVARCHAR(20))) FROM dbo.Compras WHERE IdCompra = @c",
                ("@c",a.IdCompra)))??a.IdCompra.ToString();
            string folio;object? tiendaOrigen;
            // Return origins are MovimientosProveedores rows, whose ids are read as long. A return
            // whose movement has no folio ends without a pair.
            if(esDevolucion)
            {
                folio=Convert.ToString(Escalar(cnn,trx,
                    "SELECT ISNULL(Folio, N'') FROM dbo.MovimientosProveedores WHERE IdMovimientoProveedor = @m",
                    ("@m",(long)a.IdOrigen)))??"";
                if(folio.Length==0)return;
                tiendaOrigen=Escalar(cnn,trx,
                    "SELECT IdTienda FROM dbo.MovimientosProveedores WHERE IdMovimientoProveedor = @m",
                    ("@m",(long)a.IdOrigen));
            }
            else if(esPago)
            {
                // Unlike the return and note branches, an empty payment folio does not stop the
                // pair.
                folio=Convert.ToString(Escalar(cnn,trx,
                    "SELECT ISNULL(Folio, N'') FROM dbo.PagosProveedores WHERE IdPagoProveedor = @p",
                    ("@p",a.IdOrigen)))??"";
                // La tienda del pago se lee del movimiento del ABONO, no de PagosProveedores.
                tiendaOrigen=Escalar(cnn,trx,
                    "SELECT TOP 1 IdTienda FROM dbo.MovimientosProveedores\r\n"+
                    "                             WHERE IdPagoProveedor = @p AND TipoMovimiento = N'Abono'\r\n"+
                    "                               AND ISNULL(Concepto, N'') NOT IN (N'SaldoFavorEnviado', N'SaldoFavorRecibido')\r\n"+
                    "                             ORDER BY CASE WHEN IdCompra IS NULL THEN 0 ELSE 1 END, IdMovimientoProveedor",
                    ("@p",a.IdOrigen));
            }
            else
            {
                // The note's folio is also the key used to find its movement through Referencia,
                // so an empty folio ends without a pair.
                folio=Convert.ToString(Escalar(cnn,trx,
                    "SELECT ISNULL(Folio, N'') FROM dbo.NotasCreditoProveedor WHERE IdNotaCredito = @n",
                    ("@n",a.IdOrigen)))??"";
                if(folio.Length==0)return;
                // Among the note's movements, the query prefers one not tied to a purchase, then
                // the lowest id, the same choice the payment branch makes.
                tiendaOrigen=Escalar(cnn,trx,
                    "SELECT TOP 1 IdTienda FROM dbo.MovimientosProveedores\r\n"+
                    "                             WHERE IdProveedor = @prov AND Concepto = N'NotaCredito' AND Referencia = @f\r\n"+
                    "                             ORDER BY CASE WHEN IdCompra IS NULL THEN 0 ELSE 1 END, IdMovimientoProveedor",
                    ("@prov",idProveedor),("@f",folio));
            }
            if(tiendaCompra==null || tiendaOrigen==null)return;
            // Both stores are converted to int only after the null check, so a missing store never
            // reaches the comparison.
            int idTiendaCompra=Convert.ToInt32(tiendaCompra),idTiendaOrigen=Convert.ToInt32(tiendaOrigen);
            if(idTiendaCompra==idTiendaOrigen)return;   // la compra es de la misma tienda: no hay par
            // Rounding is half away from zero, so 10.005 becomes 10.01, while 0.004 becomes 0.00
            // and is skipped by the next check.
            decimal importe=Math.Round(a.Importe,2,MidpointRounding.AwayFromZero);
            if(importe<=0m)return;

            // The origin text names the kind of credit together with its folio, and it is used in
            // both movement descriptions.
            string origenEs=esDevolucion?"de la devolución "+folio:esPago?"del pago "+folio:"de la nota de crédito "+folio;
            // Only advances carry a payment id; returns and notes pass null.
            int? idPago=esPago?(int?)a.IdOrigen:null;
            // La salida del saldo a favor hacia la compra de otra tienda.
            IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                idProveedor,"SaldoFavorEnviado",importe,null,null,folio,
                $"Saldo a favor {origenEs} aplicado a la compra {folioCompra} de otra tienda.",
                null,idPago,trx,null,null,true,idTiendaOrigen,null,null,null,null,null,null);
            // Su contraparte, ligada a la compra, con el mismo monto y el mismo folio.
            IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                idProveedor,"SaldoFavorRecibido",importe,a.IdCompra,null,folio,
                $"Saldo a favor {origenEs}, registrado en otra tienda.",
                null,idPago,trx,null,null,false,idTiendaCompra,null,null,null,null,null,null);
        }
        /// <summary>
        /// This is the transactional counterpart of SaldosAFavor. It reads the same sources with
        /// UPDLOCK and has no try/catch, so any error propagates to the caller's rollback. Here the
        /// order is advances, notes, then returns.
        /// </summary>
        private static List<AsignacionSaldoProveedor.SaldoAFavor> SaldosAFavorEn(
            SqlConnection cnn,SqlTransaction trx,int idProveedor,Filtros f)
        {
            var saldos=new List<AsignacionSaldoProveedor.SaldoAFavor>();
            if(Tabla(cnn,trx,"dbo.PagosProveedores"))
            {
                var (impPago,usado)=PagoEnPesos(cnn,trx);
                // The cancelled-payment filter is added only when the column exists, as in the
                // read-only query.
                string canc=Columna(cnn,trx,"PagosProveedores","Cancelado")?"AND ISNULL(p.Cancelado,0) = 0":"";
            using var cmdP=new SqlCommand($@"
SELECT p.IdPagoProveedor, ISNULL(p.Folio,''), p.Fecha, {impPago}, {usado}
FROM dbo.PagosProveedores p WITH (UPDLOCK)
WHERE p.IdProveedor = @id {canc}
  AND {impPago} - {usado} > 0{f.Pago}
ORDER BY p.Fecha, p.IdPagoProveedor",cnn,trx){CommandTimeout=30};
            cmdP.Parameters.AddWithValue("@id",idProveedor);
            using var rP=cmdP.ExecuteReader();
            while(rP.Read())
                saldos.Add(new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.Anticipo,rP.GetInt32(0),
                    rP.GetString(1),rP.GetDateTime(2),rP.GetDecimal(3),rP.GetDecimal(4)));
            } // el reader se cierra antes de la siguiente consulta: dos lectores en una transacción no se anidan
            // A missing notes table skips credit notes and still reads return credits.
            if(Tabla(cnn,trx,"dbo.NotasCreditoProveedor"))
            {
                string canc=Columna(cnn,trx,"NotasCreditoProveedor","Cancelado")?"\n  AND ISNULL(n.Cancelado,0) = 0":"";
            using var cmdN=new SqlCommand($@"
SELECT n.IdNotaCredito, ISNULL(n.Folio,''), ISNULL(n.Fecha, n.FechaRegistro),
       ISNULL(n.Importe,0), ISNULL(n.ImporteAplicado,0)
FROM dbo.NotasCreditoProveedor n WITH (UPDLOCK)
WHERE n.IdProveedor = @id
  AND ISNULL(n.Importe,0) - ISNULL(n.ImporteAplicado,0) > 0{canc}{f.Nota}
ORDER BY ISNULL(n.Fecha, n.FechaRegistro), n.IdNotaCredito",cnn,trx){CommandTimeout=30};
            cmdN.Parameters.AddWithValue("@id",idProveedor);
            using var rN=cmdN.ExecuteReader();
            while(rN.Read())
                saldos.Add(new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.NotaCredito,rN.GetInt32(0),
                    rN.GetString(1),rN.GetDateTime(2),rN.GetDecimal(3),rN.GetDecimal(4)));
            }
            // La devolución que ya está en la cuenta a su favor y aún no se gastó, después del pago y de la nota.
            saldos.AddRange(DevolucionesConCreditoEn(cnn,trx,idProveedor,f));

            return saldos;
        }

        /// <summary>Lee las DEVOLUCIONES de mercancía cuyo crédito todavía tiene saldo por aplicar, con el candado
        /// por tienda. Dentro de una transacción las filas se leen con UPDLOCK.</summary>
        private static List<AsignacionSaldoProveedor.SaldoAFavor> DevolucionesConCreditoEn(
            SqlConnection cnn,SqlTransaction? trx,int idProveedor,Filtros f)
        {
            var saldos=new List<AsignacionSaldoProveedor.SaldoAFavor>();
            // Un sistema que todavía no creó las columnas del crédito de una devolución de mercancía no tiene aquí
            // nada que gastar.
            if(!CreditoProveedorRepo.Columnas(cnn,trx))return saldos;

            // Rows with a null Activo count as active. When CanceladaSql yields a non-empty
            // condition, it is negated so cancelled credits are left out.
            string soloActivas=Columna(cnn,trx,"MovimientosProveedores","Activo")?"\n  AND ISNULL(mp.Activo,1) = 1":"";
            soloActivas+=CreditoProveedorRepo.CanceladaSql("mp",cnn,trx) is { Length: > 0 } noCrCanc?"\n  AND NOT " + noCrCanc:"";

            // UPDLOCK is added only when a transaction is given. The applied total is summed from
            // DevolucionProveedorAplicaciones both in the SELECT and in the WHERE, and only rows
            // in the saldo-a-favor credit channel with a positive remainder are kept. Example:
            // Monto 800 with 300 applied yields 800 and 300.
            using var cmd=new SqlCommand($@"
SELECT mp.IdMovimientoProveedor, ISNULL(mp.Folio,''), mp.Fecha,
       CAST(ISNULL(mp.Monto,0) AS DECIMAL(18,2)),
       CAST(ISNULL((SELECT SUM(a.ImporteAplicado) FROM dbo.DevolucionProveedorAplicaciones a
                     WHERE a.IdMovimientoProveedor = mp.IdMovimientoProveedor), 0) AS DECIMAL(18,2))
FROM dbo.MovimientosProveedores mp{(trx!=null?" WITH (UPDLOCK)":"")}
WHERE mp.IdProveedor = @id
  AND mp.Concepto = @concepto
  AND mp.Folio IS NOT NULL
  AND UPPER(ISNULL(mp.CanalCredito, N'')) = N'{Core.Compras.CreditoDevolucionProveedor.LetraDe(Core.Compras.CanalCreditoProveedor.SaldoFavor)}'
  AND ISNULL(mp.Monto,0) - ISNULL((SELECT SUM(a.ImporteAplicado) FROM dbo.DevolucionProveedorAplicaciones a
                                    WHERE a.IdMovimientoProveedor = mp.IdMovimientoProveedor), 0) > 0{soloActivas}{f.Devolucion}
ORDER BY mp.Fecha, mp.IdMovimientoProveedor",cnn,trx){CommandTimeout=30};
            cmd.Parameters.AddWithValue("@id",idProveedor);
            // The concept is passed as a parameter instead of being built into the SQL text.
            cmd.Parameters.AddWithValue("@concepto","DevolucionMercancia");
            using var r=cmd.ExecuteReader();
            while(r.Read())
            {
                // The id is read as a 64-bit value, and the checked cast throws if it does not fit
                // an int. A null date becomes DateTime.MinValue, which sorts first when the plan
                // orders by date.
                long idMov=r.GetInt64(0);
                saldos.Add(new AsignacionSaldoProveedor.SaldoAFavor(
                    OrigenSaldoProveedor.Devolucion,checked((int)idMov),
                    r.GetString(1),r.IsDBNull(2)?DateTime.MinValue:r.GetDateTime(2),r.GetDecimal(3),r.GetDecimal(4)));
            }
            return saldos;
        }
        /// <summary>
        /// Has the same criteria as ComprasAbiertas, but runs inside the caller's transaction with
        /// UPDLOCK on purchases and, through conCandado, on expenses too.
        /// </summary>
        private static List<AsignacionSaldoProveedor.CompraAbierta> ComprasAbiertasEn(
            SqlConnection cnn,SqlTransaction trx,int idProveedor,Filtros f)
        {
            var compras=new List<AsignacionSaldoProveedor.CompraAbierta>();
            using var cmd=new SqlCommand($@"
SELECT c.IdCompra, ISNULL(c.Folio,''), c.Fecha, ISNULL(c.SaldoPendiente, c.Total)
FROM dbo.Compras c WITH (UPDLOCK)
WHERE c.IdProveedor = @id
  AND ISNULL(c.Cancelada,0) = 0
  AND ISNULL(c.SaldoPendiente, c.Total) > 0{f.Compra}{SoloEnPesos(cnn,trx)}
ORDER BY c.Fecha, c.IdCompra",cnn,trx){CommandTimeout=30};
            cmd.Parameters.AddWithValue("@id",idProveedor);
            using(var r=cmd.ExecuteReader())
            {
                while(r.Read())
                    compras.Add(new AsignacionSaldoProveedor.CompraAbierta(
                        r.GetInt32(0),r.GetString(1),r.GetDateTime(2),r.GetDecimal(3),EsGasto:false));
            }
            compras.AddRange(GastosAbiertosEn(cnn,trx,idProveedor,f,conCandado:true));
            return compras;
        }
        /// <summary>
        /// Returns nothing when the expenses probe finds no expense or application tables. The
        /// balance expression comes from SaldoGastoSql, and the 0.005 threshold drops sub-half-cent
        /// residues such as 0.004. An expense with a null or empty folio is shown as "G-" plus its
        /// id, for example G-42.
        /// </summary>
        private static List<AsignacionSaldoProveedor.CompraAbierta> GastosAbiertosEn(
            SqlConnection cnn,SqlTransaction? trx,int idProveedor,Filtros f,bool conCandado = false)
        {
            var gastos=new List<AsignacionSaldoProveedor.CompraAbierta>();
            var sonda=CuentasPorPagarService.SondearGastos(cnn,trx);
            if(!sonda.Hay || !sonda.Aplicaciones)return gastos;  // sin tablas nuevas no hay gastos a cuenta

            string saldo=CuentasPorPagarService.SaldoGastoSql(sonda);
            using var cmd=new SqlCommand($@"
SELECT g.IdGasto, ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)), g.Fecha, CAST({saldo} AS DECIMAL(18,4))
FROM dbo.Gastos g{(conCandado?" WITH (UPDLOCK)":"")}
WHERE g.IdProveedor = @id
  AND {GastoPorPagar.VivoSql("g")}
  AND {saldo} > 0.005{f.Gasto}
ORDER BY g.Fecha, g.IdGasto",cnn,trx){CommandTimeout=30};
            cmd.Parameters.AddWithValue("@id",idProveedor);
            using var r=cmd.ExecuteReader();
            while(r.Read())
                gastos.Add(new AsignacionSaldoProveedor.CompraAbierta(
                    r.GetInt32(0),r.GetString(1),r.GetDateTime(2),r.GetDecimal(3),EsGasto:true));
            return gastos;
        }
        /// <summary>
        /// OBJECT_ID with type U checks for a user table, and the caller passes a name already
        /// qualified with dbo. Any exception is reported as absent, so the caller silently skips
        /// that source.
        /// </summary>
        private static bool Tabla(SqlConnection cnn,SqlTransaction? trx,string tabla)
        {
            try
            {
                using var c=new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,N'U') IS NULL THEN 0 ELSE 1 END",cnn,trx){CommandTimeout=30};
                c.Parameters.AddWithValue("@t",tabla);
                return Convert.ToInt32(c.ExecuteScalar()??0)==1;
            }
            catch { return false; }
        }
        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// read as false; the method adds the dbo prefix itself.
        /// </summary>
        private static bool Columna(SqlConnection cnn,SqlTransaction? trx,string tabla,string col)
        {
            try
            {
                using var c=new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END",cnn,trx){CommandTimeout=30};
                c.Parameters.AddWithValue("@t","dbo."+tabla);
                c.Parameters.AddWithValue("@c",col);
                return Convert.ToInt32(c.ExecuteScalar()??0)==1;
            }
            catch { return false; }
        }
        /// <summary>
        /// Both a missing row (ExecuteScalar returns null) and a SQL NULL come back as null, so
        /// callers test for a single value.
        /// </summary>
        private static object? Escalar(SqlConnection cnn,SqlTransaction? trx,string sql,
            params (string Nombre,object? Valor)[] ps)
        {
            using var cmd=new SqlCommand(sql,cnn,trx){CommandTimeout=30};
            foreach((string nombre,object? valor) in ps)cmd.Parameters.AddWithValue(nombre,valor);
            var res=cmd.ExecuteScalar();
            return res==DBNull.Value?null:res;
        }
        /// <param name="RecargarDocumentos">True cuando algún documento cambió o desapareció entre la consulta y el
        /// guardado: el llamador debe reconsultar los documentos antes de volver a aplicar.</param>
        public readonly record struct Resultado(bool Exitoso,int Aplicaciones,decimal Asignado,string Mensaje,
            bool RecargarDocumentos=false);
    }
}

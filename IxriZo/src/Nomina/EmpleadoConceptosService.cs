/*
 * Reads and replaces an employee's template of recurring payroll concept lines. Listar returns the
 * employee's active lines joined with the concept catalog. Guardar deletes every existing row for
 * the employee and inserts the given lines inside one transaction, so the template is swapped in
 * whole or not at all.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Nomina;

public static class EmpleadoConceptosService
{
    /// <summary>
    /// One concept line of an employee's template: perceptions carry the taxed and exempt split,
    /// while deductions carry only Importe, as Guardar stores them.
    /// </summary>
    public sealed class LineaPlantilla
    {
        public int IdEmpleadoConcepto { get; set; }
        public int IdConcepto { get; set; }
        public string ConceptoNombre { get; set; } = "";
        public bool EsPercepcion { get; set; }
        public decimal ImporteGravado { get; set; }
        public decimal ImporteExento { get; set; }
        public decimal Importe { get; set; }
    }

    /// <summary>
    /// Only rows with Activo=1 are returned; an employee with no lines yields an empty list.
    /// EsPercepcion DESC puts perceptions (1) before deductions (0), then each group sorts by
    /// concept name.
    /// </summary>
    public static List<LineaPlantilla> Listar(int idEmpleado)
    {
        var lista = new List<LineaPlantilla>();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(@"
                SELECT ec.IdEmpleadoConcepto, ec.IdConcepto, c.Nombre AS ConceptoNombre, c.EsPercepcion,
                       ec.ImporteGravado, ec.ImporteExento, ec.Importe
                FROM dbo.EmpleadoConceptos ec
                JOIN dbo.NominaConceptos c ON c.IdConcepto = ec.IdConcepto
                WHERE ec.IdEmpleado=@e AND ec.Activo=1
                ORDER BY c.EsPercepcion DESC, c.Nombre", cnn);
        cmd.Parameters.AddWithValue("@e", idEmpleado);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new LineaPlantilla
            {
                IdEmpleadoConcepto = Convert.ToInt32(dr["IdEmpleadoConcepto"]),
                IdConcepto = Convert.ToInt32(dr["IdConcepto"]),
                ConceptoNombre = dr["ConceptoNombre"]?.ToString() ?? "",
                EsPercepcion = Convert.ToBoolean(dr["EsPercepcion"]),
                ImporteGravado = Convert.ToDecimal(dr["ImporteGravado"]),
                ImporteExento = Convert.ToDecimal(dr["ImporteExento"]),
                Importe = Convert.ToDecimal(dr["Importe"])
            });
        }
        return lista;
    }

    // Reemplaza la plantilla del empleado con las líneas indicadas (delete + insert).
    public static void Guardar(int idEmpleado, IEnumerable<LineaPlantilla> lineas)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // The delete and every insert share this transaction and Commit runs only at the end; if
        // any insert throws, disposing the uncommitted transaction rolls back, so the previous
        // template survives intact.
        using var tx = cnn.BeginTransaction();

        // The delete has no Activo filter, so inactive rows of the employee are removed too, and
        // the inserts below always write Activo=1.
        using (var del = new SqlCommand(
            "DELETE FROM dbo.EmpleadoConceptos WHERE IdEmpleado=@e", cnn, tx))
        {
            del.Parameters.AddWithValue("@e", idEmpleado);
            del.ExecuteNonQuery();
        }

        // An empty sequence commits the delete alone and leaves the employee with no template; a
        // repeated IdConcepto is inserted as separate rows.
        foreach (var l in lineas)
        {
            using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.EmpleadoConceptos (IdEmpleado, IdConcepto, ImporteGravado, ImporteExento, Importe, Activo)
                    VALUES (@e, @c, @g, @ex, @i, 1)", cnn, tx);
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@c", l.IdConcepto);
            // EsPercepcion picks which amounts are kept: a perception with gravado 100, exento 20
            // and Importe 500 is stored as 100, 20, 0, while a deduction with the same values is
            // stored as 0, 0, 500.
            cmd.Parameters.AddWithValue("@g", l.EsPercepcion ? l.ImporteGravado : 0m);
            cmd.Parameters.AddWithValue("@ex", l.EsPercepcion ? l.ImporteExento : 0m);
            cmd.Parameters.AddWithValue("@i", l.EsPercepcion ? 0m : l.Importe);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }
}

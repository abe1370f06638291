/*
 * Adapts DynamicTableModForm to the clientes table by returning the table name, the id key column,
 * the entity label, and this form's public mode and row id through the base class's overrides.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public class ClientesMod : DynamicTableModForm
    {
        // 0: Insertar, 1: Modificar, 2: Eliminar
        public int id_cliente_mod = 0;
        public int identificador = 0;

        private IContainer components = null;

        public ClientesMod()
        {
            InitializeComponent();
        }

        protected override string TableName => "clientes";

        protected override string PrimaryKeyColumn => "id";

        protected override string EntityName => "Cliente";

        protected override int Mode => identificador;

        /// <summary>
        /// An int always converts to a non-null int?, so the id is passed even in insert mode,
        /// where it stays 0.
        /// </summary>
        protected override int? EntityId => id_cliente_mod;

        protected override bool ShouldRenderColumn(string columnName, string sqlType, bool isNullable, bool hasDefault)
        {
            // Returns false only for SaldoActual, in any letter case, and true for every other
            // column.
            return !string.Equals(columnName, "SaldoActual", StringComparison.OrdinalIgnoreCase);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ClientesMod
            // 
            this.Name = "ClientesMod";
            this.ResumeLayout(false);
        }
    }
}

/*
 * Edit form for the "proveedores" table on DynamicTableModForm: it supplies the table name, the
 * "id" key column and the entity label, and exposes identificador and id_proveedor_mod as the base
 * class's Mode and EntityId, read live from the fields.
 */
using DevExpress.XtraEditors;


namespace IxriZo
{
    public class ProveedoresMod : DynamicTableModForm
    {
        public int id_proveedor_mod;
        public int identificador;

        private System.ComponentModel.IContainer components;

        public ProveedoresMod()
        {
            InitializeComponent();
        }

        protected override string TableName => "proveedores";
        protected override string PrimaryKeyColumn => "id";
        protected override string EntityName => "Proveedor";
        protected override int Mode => identificador;
        /// <summary>
        /// Never null: an unset id_proveedor_mod gives 0.
        /// </summary>
        protected override int? EntityId => id_proveedor_mod;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "ProveedoresMod";
            this.ResumeLayout(false);
        }
    }
}

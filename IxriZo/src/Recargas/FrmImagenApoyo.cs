using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Recargas
{
    /// <summary>Visor en grande de la imagen de apoyo (o de ejemplo) de un producto de recarga.</summary>
    public class FrmImagenApoyo : XtraForm
    {
        private readonly PictureEdit _imagen = new PictureEdit { Dock = DockStyle.Fill };

        /// <summary>Los bytes de la imagen descargada.</summary>
        public byte[]? Datos { get; set; }

        /// <summary>El producto al que pertenece la imagen (va en el título).</summary>
        public string Producto { get; set; } = string.Empty;

        public FrmImagenApoyo()
        {
            Text = "Imagen de apoyo";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(800, 600);
            KeyPreview = true;
            _imagen.Properties.SizeMode = PictureSizeMode.Zoom;
            _imagen.Properties.ShowMenu = false;
            _imagen.Properties.ReadOnly = true;
            Controls.Add(_imagen);
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Producto.Length > 0) Text = "Imagen de apoyo — " + Producto;
            _imagen.Image = Articulos.ArticulosImagenesService.AImage(Datos);
        }
    }
}

/*
 * A fixed-size Windows Forms window runs the boleta workflow from its buttons: it records a sale,
 * sends an XML file to the SII, checks a send by track ID, refreshes stored states and builds a
 * resend for a given folio. Each handler creates its own Ventas, SiiBoletaSender or
 * GenerarXmlSetDte and reports the result in a message box. Handlers share state only through the
 * text boxes. Sending writes the returned track ID into the Track ID box, which the status check
 * then reads, and both of them use the company RUT box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CALRIZO.DAO;
using CALRIZO.EnvioSII;
using CALRIZO.GenerarXmlFirmas;

namespace CALRIZO
{
    public class FormPrincipal : Form
    {
        /// <summary>
        /// Both amounts start at 0, so a sale with only one kind of amount can be recorded without
        /// typing the other.
        /// </summary>
        private readonly TextBox txtAfecto = new TextBox { Text = "0" };
        private readonly TextBox txtExento = new TextBox { Text = "0" };
        /// <summary>
        /// The default RUTs use the number-hyphen-check-digit form that the send handler splits on
        /// the hyphen.
        /// </summary>
        private readonly TextBox txtRutEnvia = new TextBox { Text = "12345678-5" };
        private readonly TextBox txtRutEmpresa = new TextBox { Text = "76123456-0" };
        private readonly TextBox txtTrackId = new TextBox();
        /// <summary>
        /// DropDownList blocks free text, so once SelectedIndex is set, SelectedItem is always one
        /// of the two DteItem entries added in the constructor.
        /// </summary>
        private readonly ComboBox cmbDte = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox txtFolio = new TextBox();

        public FormPrincipal()
        {
            Text = "CALRIZO - Boleta electrónica";
            ClientSize = new Size(440, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            cmbDte.Items.Add(new DteItem { Nombre = "Boleta", Dte = 39 });
            cmbDte.Items.Add(new DteItem { Nombre = "Boleta exenta", Dte = 41 });
            cmbDte.SelectedIndex = 0;

            // Rows are placed by y coordinate, and each button shares the row of the field before
            // it, for example Registrar venta at y 45 beside Exento.
            Campo("Afecto", txtAfecto, 15);
            Campo("Exento", txtExento, 45);
            Boton("Registrar venta", 45, RegistrarVenta_Click);
            Campo("RUT envía", txtRutEnvia, 90);
            Campo("RUT empresa", txtRutEmpresa, 120);
            Boton("Enviar boleta...", 120, EnviarBoleta_Click);
            Campo("Track ID", txtTrackId, 165);
            Boton("Consultar envío", 165, ConsultarEnvio_Click);
            Boton("Actualizar estados", 195, ActualizarEstados_Click);
            Campo("Documento", cmbDte, 240);
            Campo("Folio", txtFolio, 270);
            Boton("Reenviar...", 270, Reenviar_Click);
        }

        /// <summary>
        /// Places the caption at x 15, moved down 3 pixels to line up with the control's text, and
        /// the control at x 120, 150 wide and 23 high.
        /// </summary>
        private void Campo(string etiqueta, Control control, int y)
        {
            Controls.Add(new Label { Text = etiqueta, Location = new Point(15, y + 3), AutoSize = true });
            control.SetBounds(120, y, 150, 23);
            Controls.Add(control);
        }

        /// <summary>
        /// Adds a 140-by-25 button in the right-hand column at x 285 and attaches the given handler
        /// to its Click.
        /// </summary>
        private void Boton(string texto, int y, EventHandler clic)
        {
            Button boton = new Button { Text = texto, Location = new Point(285, y), Size = new Size(140, 25) };
            boton.Click += clic;
            Controls.Add(boton);
        }

        private void RegistrarVenta_Click(object sender, EventArgs e)
        {
            // Both amounts must parse as decimals in the current culture. The first argument is
            // their sum, so afecto 1190 and exento 500 record a sale of 1690.
            if (!decimal.TryParse(txtAfecto.Text, out decimal afecto) || !decimal.TryParse(txtExento.Text, out decimal exento))
            {
                MessageBox.Show("Ingrese montos numéricos en Afecto y Exento.", "Venta");
                return;
            }
            new Ventas().AgregarVentas(afecto + exento, afecto, exento, 0);
            MessageBox.Show("Venta registrada.", "Venta");
        }

        private void EnviarBoleta_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialogo = new OpenFileDialog { Filter = "XML (*.xml)|*.xml" })
            {
                if (dialogo.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                SiiBoletaSender sii = new SiiBoletaSender();
                string token = sii.AutenSII();
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("No se pudo obtener el token del SII.", "Envío");
                    return;
                }
                string[] envia = txtRutEnvia.Text.Split('-');
                string[] empresa = txtRutEmpresa.Text.Split('-');
                // The part before the first hyphen goes as the RUT number and the part after it as
                // the check digit, so both RUT boxes must contain a hyphen.
                int trackid = sii.EnviarBoletaElectronica(token, envia[0], envia[1], empresa[0], empresa[1], dialogo.FileName);
                // Putting the track ID into its box lets Consultar envío check this send without
                // retyping it.
                txtTrackId.Text = trackid.ToString();
                MessageBox.Show("Track ID: " + trackid, "Envío");
            }
        }

        private void ConsultarEnvio_Click(object sender, EventArgs e)
        {
            if (!long.TryParse(txtTrackId.Text, out long trackid))
            {
                MessageBox.Show("Ingrese un Track ID numérico.", "Envío");
                return;
            }
            SiiBoletaSender sii = new SiiBoletaSender();
            // Unlike the send, this passes the company RUT whole, hyphen included, and asks for a
            // new token on every check.
            MessageBox.Show(sii.ConsultarTrack(txtRutEmpresa.Text, trackid, sii.AutenSII()), "Estado del envío");
        }

        private void ActualizarEstados_Click(object sender, EventArgs e)
        {
            new SiiBoletaSender().ConsultarEstadoBol();
            MessageBox.Show("Estados actualizados.", "SII");
        }

        private void Reenviar_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialogo = new OpenFileDialog { Filter = "XML (*.xml)|*.xml" })
            {
                if (dialogo.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // Los archivos de boleta del programa ya son un EnvioBOLETA: se reenvía el DTE que contienen.
                XmlDocument boleta = new XmlDocument { PreserveWhitespace = true };
                boleta.Load(dialogo.FileName);
                // The XmlNodeList indexer gives null for a missing index, so a file with no SII
                // DTE element falls back to its root, and that whole root is resent.
                XmlNode dte = boleta.GetElementsByTagName("DTE", "http://www.sii.cl/SiiDte")[0] ?? boleta.DocumentElement;
                DteItem item = (DteItem)cmbDte.SelectedItem;
                // The type comes from the combo box and the folio from its box as typed; neither
                // is compared with the TipoDTE or Folio inside the file.
                new GenerarXmlSetDte().GenerarReenvioXmlSetDteBol(dte.OuterXml, item.Dte.ToString(), txtFolio.Text);
                MessageBox.Show("Reenvío generado para el folio " + txtFolio.Text + ".", "Reenvío");
            }
        }
    }
}

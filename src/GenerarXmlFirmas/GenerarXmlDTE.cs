/*
 * Builds a one-line boleta XML in the SII DTE namespace from the amounts of a sale, fills the
 * issuer from the database, saves it to a file named after type and folio, and passes that file to
 * GenerarXmlSetDte for wrapping. Xml39 and Xml41 only fix the document type and forward to
 * GenerarXmlBoleta. Every element is created through Agregar, so the order of the calls is the
 * order of the elements in the file.
 */
using System;
using System.Xml;
using CALRIZO.DAO;
using MySql.Data.MySqlClient;

namespace CALRIZO.GenerarXmlFirmas
{
    public class GenerarXmlDTE
    {
        private const string NsSii = "http://www.sii.cl/SiiDte";

        public void Xml39(int folio, int montoExento, int montoAfecto, int montoNeto, int montoIva, int total, long idVenta, DateTime fecha)
        {
            GenerarXmlBoleta(39, folio, montoExento, montoNeto, montoIva, total, fecha);
        }

        public void Xml41(int folio, int montoExento, int montoAfecto, int montoNeto, int montoIva, int total, long idVenta, DateTime fecha)
        {
            GenerarXmlBoleta(41, folio, montoExento, montoNeto, montoIva, total, fecha);
        }

        /// <summary>
        /// Escribe la boleta en DTE{tipo}F{folio}.xml y la envuelve en el EnvioBOLETA firmado.
        /// </summary>
        private void GenerarXmlBoleta(int tipoDte, int folio, int montoExento, int montoNeto, int montoIva, int total, DateTime fecha)
        {
            XmlDocument xml = new XmlDocument();
            // XmlDocument.Save writes the file in the encoding this declaration names, ISO-8859-1.
            xml.AppendChild(xml.CreateXmlDeclaration("1.0", "ISO-8859-1", null));
            XmlElement dte = xml.CreateElement("DTE", NsSii);
            dte.SetAttribute("version", "1.0");
            xml.AppendChild(dte);
            XmlElement documento = Agregar(dte, "Documento", null);
            XmlElement encabezado = Agregar(documento, "Encabezado", null);

            XmlElement idDoc = Agregar(encabezado, "IdDoc", null);
            Agregar(idDoc, "TipoDTE", tipoDte.ToString());
            Agregar(idDoc, "Folio", folio.ToString());
            Agregar(idDoc, "FchEmis", fecha.ToString("yyyy-MM-dd"));
            Agregar(idDoc, "IndServicio", "3");

            XmlElement emisor = Agregar(encabezado, "Emisor", null);
            // Issuer data comes from the first row of the ver_enxml view, columns 1 to 5 in order,
            // and column 0 is skipped. With no row, the Emisor element stays empty.
            ConexionDB con = new ConexionDB();
            using (MySqlConnection conexion = con.Conectar())
            using (MySqlCommand comando = new MySqlCommand("SELECT * FROM `ver_enxml`", conexion))
            using (MySqlDataReader reader = comando.ExecuteReader())
            {
                if (reader.Read())
                {
                    Agregar(emisor, "RUTEmisor", reader.GetString(1));
                    Agregar(emisor, "RznSocEmisor", reader.GetString(2));
                    Agregar(emisor, "GiroEmisor", reader.GetString(3));
                    Agregar(emisor, "DirOrigen", reader.GetString(4));
                    Agregar(emisor, "CmnaOrigen", reader.GetString(5));
                }
            }

            XmlElement receptor = Agregar(encabezado, "Receptor", null);
            // The receptor RUT is fixed, and no buyer data is taken from the sale.
            Agregar(receptor, "RUTRecep", "66666666-6");

            XmlElement totales = Agregar(encabezado, "Totales", null);
            // Example with neto 1000, IVA 190, exento 500 and total 1690: type 39 writes MntNeto
            // 1000, MntExe 500, IVA 190 and MntTotal 1690. An exempt amount of 0 leaves MntExe
            // out.
            if (tipoDte == 39)
            {
                Agregar(totales, "MntNeto", montoNeto.ToString());
                if (montoExento > 0)
                {
                    Agregar(totales, "MntExe", montoExento.ToString());
                }
                Agregar(totales, "IVA", montoIva.ToString());
            }
            else
            {
                // Type 41 writes MntExe even when it is 0 and never writes net or IVA.
                Agregar(totales, "MntExe", montoExento.ToString());
            }
            Agregar(totales, "MntTotal", total.ToString());

            XmlElement detalle = Agregar(documento, "Detalle", null);
            Agregar(detalle, "NroLinDet", "1");
            Agregar(detalle, "NmbItem", "Venta");
            Agregar(detalle, "QtyItem", "1");
            // The whole sale is one line of quantity 1 whose price and amount both equal the
            // total.
            Agregar(detalle, "PrcItem", total.ToString());
            Agregar(detalle, "MontoItem", total.ToString());

            // TmstFirma records when the file was generated, while FchEmis uses the sale date
            // passed in.
            Agregar(documento, "TmstFirma", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

            string ruta = "DTE" + tipoDte + "F" + folio + ".xml";
            // The relative path resolves against the working directory, and the same path is
            // handed to GenerarXmlSetDteBol.
            xml.Save(ruta);
            new GenerarXmlSetDte().GenerarXmlSetDteBol(ruta, tipoDte.ToString());
        }

        /// <summary>
        /// Creates the child in the SII namespace through the parent's document and appends it
        /// last. A null value leaves an empty element to which later children are added.
        /// </summary>
        private XmlElement Agregar(XmlElement padre, string nombre, string valor)
        {
            XmlElement elemento = padre.OwnerDocument.CreateElement(nombre, NsSii);
            if (valor != null)
            {
                elemento.InnerText = valor;
            }
            padre.AppendChild(elemento);
            return elemento;
        }
    }
}

/*
 * Wraps one XML document in an EnvioBOLETA envelope, writes the result to a file, then passes that
 * file's path to FirmaSetDTE.FirmaDocumentXml. Both methods build the same tree: a namespaced
 * root, then a SetDTE holding a Caratula of fixed identifiers, a timestamp and a SubTotDTE, then a
 * deep copy of the supplied document's root placed right after the Caratula. They differ in where
 * that content comes from and where the file goes. The first reads and overwrites the same path;
 * the second parses a string and writes to a path built from fol. No state is kept between calls.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using CALRIZO.Methods;

namespace CALRIZO.GenerarXmlFirmas
{
    public class GenerarXmlSetDte
    {
        /// <summary>
        /// rutaXml is both source and destination. Its root element is loaded first and the same
        /// file is then overwritten with the envelope, so the load must finish before the writer
        /// opens the path. tpoDte is copied verbatim into TpoDTE and is not checked.
        /// </summary>
        public void GenerarXmlSetDteBol(String rutaXml, String tpoDte)
        {
            String rutUsuarioFirma = "12345678-5";
            String rutCompany = "76123456-0";
            DateTime now = DateTime.Now;
            // Local time to the whole second, with no fraction or offset; the T is a literal
            // separator. The value is taken once at the start, so it does not reflect when the
            // file is later written or signed.
            String timestamp = now.ToString("yyyy-MM-ddTHH:mm:ss");
            //Nuevo Archivo xml
            //Cabecera
            XmlDocument xmlCompleto = new XmlDocument();//Generamos nuestro arcivo XML donde colocaremos todo el XML
            XmlDeclaration xmlDeclaration = xmlCompleto.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
            xmlCompleto.AppendChild(xmlDeclaration);
            XmlElement EnvioDTE = xmlCompleto.CreateElement("EnvioBOLETA", @"http://www.sii.cl/SiiDte");
            EnvioDTE.SetAttribute("version", "1.0");
            EnvioDTE.SetAttribute("xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            // The three-argument overload puts schemaLocation in the schema-instance namespace
            // rather than making it a plain attribute, and the line above declares the xsi prefix
            // for that namespace on the same element.
            EnvioDTE.SetAttribute("schemaLocation", @"http://www.w3.org/2001/XMLSchema-instance", @"http://www.sii.cl/SiiDte EnvioBOLETA_v11.xsd");
            //SetDTE
            XmlElement SetDTE = xmlCompleto.CreateElement("SetDTE", EnvioDTE.NamespaceURI);//Elemento que estaremos añadiendo al xmlCompleto
            SetDTE.SetAttribute("ID", "IdDoc");//Creamos el tipo de dato que compone nuestro Elemento
            //Caratula
            XmlElement Caratula = xmlCompleto.CreateElement("Caratula", EnvioDTE.NamespaceURI);
            Caratula.SetAttribute("version", "1.0");
            XmlElement RutEmisor = xmlCompleto.CreateElement("RutEmisor", EnvioDTE.NamespaceURI);
            RutEmisor.InnerText = rutCompany;
            XmlElement RutEnvia = xmlCompleto.CreateElement("RutEnvia", EnvioDTE.NamespaceURI);
            RutEnvia.InnerText = rutUsuarioFirma;
            XmlElement RutReceptor = xmlCompleto.CreateElement("RutReceptor", EnvioDTE.NamespaceURI);
            RutReceptor.InnerText = "60803000-K";
            XmlElement FchResol = xmlCompleto.CreateElement("FchResol", EnvioDTE.NamespaceURI);
            FchResol.InnerText = "2022-06-07";
            XmlElement NroResol = xmlCompleto.CreateElement("NroResol", EnvioDTE.NamespaceURI);
            NroResol.InnerText = "0";
            XmlElement TmstFirmaEnv = xmlCompleto.CreateElement("TmstFirmaEnv", EnvioDTE.NamespaceURI);
            TmstFirmaEnv.InnerText = timestamp;
            XmlElement SubTotDTE = xmlCompleto.CreateElement("SubTotDTE", EnvioDTE.NamespaceURI);
            XmlElement TpoDTE = xmlCompleto.CreateElement("TpoDTE", EnvioDTE.NamespaceURI);
            TpoDTE.InnerText = tpoDte;
            XmlElement NroDTE = xmlCompleto.CreateElement("NroDTE", EnvioDTE.NamespaceURI);
            NroDTE.InnerText = "1";//Cantidad de documentos a enviar, inicial siempre 1

            //Insertamos cada uno de los elementos hijos creados anteriormente
            xmlCompleto.AppendChild(EnvioDTE);
            //SetDTE
            EnvioDTE.AppendChild(SetDTE);
            // Caratula has to be attached before the detail is inserted, because that insertion
            // goes through Caratula.ParentNode, which stays null until this append.
            SetDTE.AppendChild(Caratula);
            //Cabecera de Caratula
            Caratula.AppendChild(RutEmisor);
            Caratula.AppendChild(RutEnvia);
            Caratula.AppendChild(RutReceptor);
            Caratula.AppendChild(FchResol);
            Caratula.AppendChild(NroResol);
            Caratula.AppendChild(TmstFirmaEnv);

            // Children are serialized in append order, so SubTotDTE always comes after
            // TmstFirmaEnv, with TpoDTE before NroDTE inside it.
            Caratula.AppendChild(SubTotDTE);
            SubTotDTE.AppendChild(TpoDTE);
            SubTotDTE.AppendChild(NroDTE);

            //Cuerpo del DTE;
            XmlDocument detalle = new XmlDocument();
            // Whitespace nodes in the source are kept and carried through the deep import instead
            // of being dropped at load.
            detalle.PreserveWhitespace = true;
            detalle.Load(rutaXml);
            // A node owned by another XmlDocument cannot be inserted here directly; without this
            // deep copy, InsertAfter would throw because the node belongs to a different document.
            XmlNode detalleImport = xmlCompleto.ImportNode(detalle.DocumentElement, true);
            // The parent is SetDTE, so the imported root becomes its second child, between
            // Caratula and anything appended later. If the load above throws, no file is written
            // and signing is not reached.
            Caratula.ParentNode.InsertAfter(detalleImport, Caratula);

            //aqui formateo el xml
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Encoding = Encoding.GetEncoding("ISO-8859-1"),
                Indent = true,
                IndentChars = "",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                NewLineOnAttributes = false,
                OmitXmlDeclaration = false
            };

            // Opening the writer truncates rutaXml. From this point the source content exists only
            // in memory, so a failure during Save leaves the file incomplete. The using block
            // closes and flushes the file before signing.
            using (XmlWriter Xwriter = XmlWriter.Create(rutaXml, settings))
            {
                xmlCompleto.Save(Xwriter);
            }

            //Creacion de  Firma de Documento
            FirmaSetDTE firma = new FirmaSetDTE();
            // Signing receives only the path, so it works on what was just written to disk, not on
            // xmlCompleto.
            firma.FirmaDocumentXml(rutaXml);

        }
        /// <summary>
        /// Builds the same envelope as GenerarXmlSetDteBol, but the content comes from xmlString
        /// instead of a file, and the output path is derived from fol.
        /// </summary>
        public void GenerarReenvioXmlSetDteBol(string xmlString, string tpoDte, string fol)
        {
            // For example, fol "125" gives a file name ending in DTE39F125.xml, and an existing
            // file with that name is overwritten.
            String rutaXml = "C:\\Users\\usuario\\OneDrive\\Desktop\\Pruebas\\39\\DTE39F"+fol+".xml";
            String rutSender = "12345678-5";
            String rutCompany = "76123456-0";
            DateTime now = DateTime.Now;
            String timestamp = now.ToString("yyyy-MM-ddTHH:mm:ss");
            //Nuevo Archivo xml
            //Cabecera
            XmlDocument xmlCompleto = new XmlDocument();//Generamos nuestro arcivo XML donde colocaremos todo el XML
            XmlDeclaration xmlDeclaration = xmlCompleto.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
            xmlCompleto.AppendChild(xmlDeclaration);
            XmlElement EnvioDTE = xmlCompleto.CreateElement("EnvioBOLETA", @"http://www.sii.cl/SiiDte");
            EnvioDTE.SetAttribute("version", "1.0");
            EnvioDTE.SetAttribute("xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            EnvioDTE.SetAttribute("schemaLocation", @"http://www.w3.org/2001/XMLSchema-instance", @"http://www.sii.cl/SiiDte EnvioBOLETA_v11.xsd");
            //SetDTE
            XmlElement SetDTE = xmlCompleto.CreateElement("SetDTE", EnvioDTE.NamespaceURI);//Elemento que estaremos añadiendo al xmlCompleto
            SetDTE.SetAttribute("ID", "IdDoc");//Creamos el tipo de dato que compone nuestro Elemento
            //Caratula
            XmlElement Caratula = xmlCompleto.CreateElement("Caratula", EnvioDTE.NamespaceURI);
            Caratula.SetAttribute("version", "1.0");
            XmlElement RutEmisor = xmlCompleto.CreateElement("RutEmisor", EnvioDTE.NamespaceURI);
            RutEmisor.InnerText = rutCompany;
            XmlElement RutEnvia = xmlCompleto.CreateElement("RutEnvia", EnvioDTE.NamespaceURI);
            RutEnvia.InnerText = rutSender;
            XmlElement RutReceptor = xmlCompleto.CreateElement("RutReceptor", EnvioDTE.NamespaceURI);
            RutReceptor.InnerText = "60803000-K";
            XmlElement FchResol = xmlCompleto.CreateElement("FchResol", EnvioDTE.NamespaceURI);
            FchResol.InnerText = "2022-06-07";
            XmlElement NroResol = xmlCompleto.CreateElement("NroResol", EnvioDTE.NamespaceURI);
            NroResol.InnerText = "0";
            XmlElement TmstFirmaEnv = xmlCompleto.CreateElement("TmstFirmaEnv", EnvioDTE.NamespaceURI);
            TmstFirmaEnv.InnerText = timestamp;
            XmlElement SubTotDTE = xmlCompleto.CreateElement("SubTotDTE", EnvioDTE.NamespaceURI);
            XmlElement TpoDTE = xmlCompleto.CreateElement("TpoDTE", EnvioDTE.NamespaceURI);
            TpoDTE.InnerText = tpoDte;
            XmlElement NroDTE = xmlCompleto.CreateElement("NroDTE", EnvioDTE.NamespaceURI);
            NroDTE.InnerText = "1";//Cantidad de documentos a enviar, inicial siempre 1

            //Insertamos cada uno de los elementos hijos creados anteriormente
            xmlCompleto.AppendChild(EnvioDTE);
            //SetDTE
            EnvioDTE.AppendChild(SetDTE);
            SetDTE.AppendChild(Caratula);
            //Cabecera de Caratula
            Caratula.AppendChild(RutEmisor);
            Caratula.AppendChild(RutEnvia);
            Caratula.AppendChild(RutReceptor);
            Caratula.AppendChild(FchResol);
            Caratula.AppendChild(NroResol);
            Caratula.AppendChild(TmstFirmaEnv);

            //Subtotal
            Caratula.AppendChild(SubTotDTE);
            SubTotDTE.AppendChild(TpoDTE);
            SubTotDTE.AppendChild(NroDTE);
            
            XmlDocument detalle = new XmlDocument();
            detalle.PreserveWhitespace = true;
            // xmlString must be well-formed XML with a single root element, or LoadXml throws
            // before anything is written.
            detalle.LoadXml(xmlString);
            XmlNode detalleImport = xmlCompleto.ImportNode(detalle.DocumentElement, true);
            // As in the file-based method, the imported root is placed right after Caratula inside
            // SetDTE.
            Caratula.ParentNode.InsertAfter(detalleImport, Caratula);

            // Indent with empty IndentChars puts each element on its own line with no leading
            // spaces. Replace turns line breaks in text into CRLF, and the declaration is written
            // in the same encoding the writer uses.
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Encoding = Encoding.GetEncoding("ISO-8859-1"),
                Indent = true,
                IndentChars = "",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                NewLineOnAttributes = false,
                OmitXmlDeclaration = false
            };

            // Unlike the file-based method, the target file is never read here, so any earlier
            // content at that path is simply replaced.
            using (XmlWriter Xwriter = XmlWriter.Create(rutaXml, settings))
            {
                xmlCompleto.Save(Xwriter);
            }

            //Creacion de  Firma de Documento
            FirmaSetDTE firma = new FirmaSetDTE();
            // Called only after the using block has closed the file, so the signer sees the
            // complete envelope.
            firma.FirmaDocumentXml(rutaXml);

        }
    }
}

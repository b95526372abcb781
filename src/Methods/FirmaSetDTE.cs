using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CALRIZO.DAO;
using MySql.Data.MySqlClient;

namespace CALRIZO.Methods
{
    public class FirmaSetDTE
    {
        /// <summary>
        /// Firma el EnvioBOLETA en su lugar: firma enveloped sobre #IdDoc (el SetDTE), con el
        /// certificado de la empresa en KeyInfo, agregada como último hijo de EnvioBOLETA.
        /// </summary>
        public void FirmaDocumentXml(string rutaXml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.Load(rutaXml);

            string ncertificado = "";
            ConexionDB dba = new ConexionDB();
            using (MySqlConnection conn = dba.Conectar())
            using (var cmd = new MySqlCommand("SELECT * FROM `ver_enxml`", conn))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    ncertificado = reader.GetString(6);
                }
            }
            CertificadoDigi certificadoDigi = new CertificadoDigi();
            var cert = certificadoDigi.BuscarCertificado(ncertificado);
            if (cert == null)
            {
                throw new Exception("Certificado no encontrado.");
            }

            var signedXml = new SignedXml(xmlDoc)
            {
                SigningKey = cert.GetRSAPrivateKey()
            };
            var reference = new Reference("#IdDoc");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signedXml.GetXml(), true));
            // La declaración del documento es ISO-8859-1, y Save la respeta.
            xmlDoc.Save(rutaXml);
        }
    }
}

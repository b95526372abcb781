/*
 * xUnit tests record sales through Ventas, then check the stored row and the signed EnvioBOLETA
 * file written for it, and also cover resend, certificate lookup and company registration.
 * UltimaVenta reads back the newest ventas row. EnvioFirmado checks a file's root, schema location
 * and signature before returning it for value checks. Parallel runs are turned off because every
 * test reads the newest sale by highest id_venta, and a sale inserted at the same time by another
 * test would replace it.
 */
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using CALRIZO.DAO;
using CALRIZO.GenerarXmlFirmas;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALRIZO.Tests
{
    // Necesitan la base y el certificado de prueba que deja stubs/preparar.sh.
    public class BoletaTests
    {
        internal static (int dte, int folio, int neto, int iva, int exento, int idVenta) UltimaVenta()
        {
            using (MySqlConnection conn = new ConexionDB().Conectar())
            using (var cmd = new MySqlCommand("SELECT dte, folio, neto, iva, exento, id_venta FROM ventas ORDER BY id_venta DESC LIMIT 1", conn))
            using (var r = cmd.ExecuteReader())
            {
                // With an empty ventas table, Read returns false and the column reads that follow
                // throw.
                r.Read();
                return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5));
            }
        }

        // El EnvioBOLETA y su firma, comprobada con el certificado de KeyInfo.
        internal static XmlDocument EnvioFirmado(string ruta)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(ruta);
            Assert.Equal("EnvioBOLETA", doc.DocumentElement.LocalName);
            Assert.Equal("http://www.sii.cl/SiiDte EnvioBOLETA_v11.xsd", doc.DocumentElement.GetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"));
            var firma = new SignedXml(doc);
            // Only the first XML-DSig Signature element is verified.
            firma.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(firma.CheckSignature());
            return doc;
        }

        static string Valor(XmlDocument doc, string nombre)
        {
            return doc.GetElementsByTagName(nombre, "http://www.sii.cl/SiiDte")[0]?.InnerText;
        }

        [Fact]
        public void VentaAfectoGuardaBoleta39Firmada()
        {
            // Afecto 1190 is expected to split into neto 1000 plus IVA 190, which is 19 percent of
            // 1000. The total is 1690 = 1190 + 500 exempt.
            new Ventas().AgregarVentas(1690, 1190, 500, 0);
            var v = UltimaVenta();
            Assert.Equal((39, 1000, 190, 500), (v.dte, v.neto, v.iva, v.exento));

            XmlDocument doc = EnvioFirmado("DTE39F" + v.folio + ".xml");
            Assert.Equal(v.folio.ToString(), Valor(doc, "Folio"));
            Assert.Equal("1690", Valor(doc, "MntTotal"));
            Assert.Equal("500", Valor(doc, "MntExe"));
        }

        [Fact]
        public void VentaExentaGuardaBoleta41Firmada()
        {
            // With no afecto amount, the sale is expected to become type 41 with neto 0.
            new Ventas().AgregarVentas(500, 0, 500, 0);
            var v = UltimaVenta();
            Assert.Equal((41, 0, 500), (v.dte, v.neto, v.exento));

            XmlDocument doc = EnvioFirmado("DTE41F" + v.folio + ".xml");
            Assert.Equal("41", Valor(doc, "TipoDTE"));
            Assert.Equal("500", Valor(doc, "MntExe"));
        }

        [Fact]
        public void ReenvioFirmaLaBoletaDadaYRechazaUnaMalFormada()
        {
            const string ruta = "C:\\Users\\usuario\\OneDrive\\Desktop\\Pruebas\\39\\DTE39F";
            var generador = new GenerarXmlSetDte();
            // The resend writes to the fixed path plus the folio, not to the working directory.
            generador.GenerarReenvioXmlSetDteBol("<DTE version=\"1.0\" xmlns=\"http://www.sii.cl/SiiDte\"><Documento><Folio>77</Folio></Documento></DTE>", "39", "77");
            Assert.Equal("77", Valor(EnvioFirmado(ruta + "77.xml"), "Folio"));

            // Deleting folio 78 first means the later existence check shows that the malformed
            // call wrote no file.
            File.Delete(ruta + "78.xml");
            // The "<DTE>" tag is never closed, so parsing fails. ThrowsAny also accepts subclasses
            // of XmlException.
            Assert.ThrowsAny<XmlException>(() => generador.GenerarReenvioXmlSetDteBol("<DTE>", "39", "78"));
            Assert.False(File.Exists(ruta + "78.xml"));
        }

        [Fact]
        public void BuscarCertificadoPorNombre()
        {
            var certificados = new CertificadoDigi();
            // A certificate found by name must carry its private key, and an unknown name must
            // give null.
            Assert.True(certificados.BuscarCertificado("CALRIZO Pruebas").HasPrivateKey);
            Assert.Null(certificados.BuscarCertificado("Certificado Inexistente"));
        }

        [Fact]
        public void HayEmpresaRegistrada()
        {
            Assert.True(new ConexionDB().VerificarRegistrosEmpresa());
        }
    }
}

/*
 * Authenticates against an SII web API, sends electronic boleta XML files to it and asks it for
 * the status of sent files and individual folios, keeping results in MySQL. Authentication fetches
 * a seed, signs it in a small XML envelope with a certificate whose name is read from the
 * database, and posts it to get a TOKEN. The other calls send that token as a cookie.
 * ConsultarEstadoBol reads pending sales, calls ConsultarFolio for each one, and writes each
 * returned code back to its row. Most failures come back as message boxes, "Error..." strings, -1,
 * or a null or empty token rather than as exceptions.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using CALRIZO.DAO;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace CALRIZO.EnvioSII
{
    public class SiiBoletaSender
    {
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Read once from app config. Endpoint names are appended with no separator, so the
        /// configured value must already end where the endpoint name begins.
        /// </summary>
        private static readonly string urlApiSii = ConfigurationManager.AppSettings["UrlApiSii"];

        /// <summary>
        /// Returns the signed getToken document as a string for AutenSII to post. The certificate
        /// name comes from column index 6 of the first row of ver_enxml, and CertificadoDigi finds
        /// the certificate with it. It throws when no certificate is found or the certificate has
        /// no RSA private key, and nothing here catches those exceptions.
        /// </summary>
        private string SignSeed(string valorsemilla)
        {
            string ncertificado = "";

            ConexionDB dba = new ConexionDB();
            using (MySqlConnection conn = dba.Conectar())
            using (var cmd = new MySqlCommand("SELECT * FROM `ver_enxml`", conn))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    ncertificado = reader.GetString(6);
                    reader.Close();
                }
            }
            CertificadoDigi certificadoDigi = new CertificadoDigi();
            var cert = certificadoDigi.BuscarCertificado(ncertificado);
            if (cert == null)
            {
                throw new Exception("Certificado no encontrado.");
            }

            // Both checks must pass before GetRSAPrivateKey is called, so a certificate without a
            // usable RSA key stops here with a clear message.
            if (!cert.HasPrivateKey || !(cert.PrivateKey is RSA))
            {
                throw new Exception("El certificado no tiene una clave privada RSA válida.");
            }

            RSA privateKey = cert.GetRSAPrivateKey();

            // Crear el documento XML
            var xmlDoc = new XmlDocument();
            // The declaration is added before the root, so OuterXml starts with it and the signed
            // content matches what is posted.
            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmlDeclaration);

            // The payload shape is getToken, then item, then Semilla holding the seed text exactly
            // as received.
            var root = xmlDoc.CreateElement("getToken");
            var item = xmlDoc.CreateElement("item");
            var semilla = xmlDoc.CreateElement("Semilla");
            semilla.InnerText = valorsemilla;
            item.AppendChild(semilla);
            root.AppendChild(item);
            xmlDoc.AppendChild(root);

            // Firmar el documento XML
            var signedXml = new SignedXml(xmlDoc)
            {
                SigningKey = privateKey
            };

            // An empty Uri makes the reference cover the whole document. The enveloped-signature
            // transform leaves the Signature element out of the digest, so adding it to the
            // document later does not invalidate the signature.
            var reference = new Reference();
            reference.Uri = "";

            var transform = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(transform);

            signedXml.AddReference(reference);

            // Putting the X509 certificate in KeyInfo lets the receiver verify the signature
            // without any other key exchange.
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;

            // This must come after AddReference and KeyInfo are set and before GetXml. GetXml
            // returns an element that belongs to another document, which is why it is imported
            // before it is appended.
            signedXml.ComputeSignature();

            var xmlDigitalSignature = signedXml.GetXml();
            // The Signature is placed inside item, next to Semilla, not directly under getToken.
            item.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

            return xmlDoc.OuterXml;
        }



        /// <summary>
        /// The result is null when the ping fails or the seed request throws. It is empty when the
        /// token step fails or has no TOKEN element, so callers must treat both null and empty as
        /// having no token. A non-OK seed status or a missing SEMILLA shows a message and also
        /// gives null, before any signing.
        /// </summary>
        public string AutenSII()
        {
            string SEMILLA = "";
            string TOKEN = "";

            // A failed ping returns null before any HTTP call is made, without showing a message.
            if (!CheckInternetConnection())
            {
                return null;
            }

            string urlToken = urlApiSii + "boleta.electronica.token"; //certificacion

            try
            {
                // 1. Obtener la semilla
                HttpWebRequest seedRequest = (HttpWebRequest)WebRequest.Create(urlApiSii + "boleta.electronica.semilla");
                seedRequest.Method = "GET";
                seedRequest.Accept = "application/xml";
                using (HttpWebResponse seedResponse = (HttpWebResponse)seedRequest.GetResponse())
                {
                    if (seedResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader sr = new StreamReader(seedResponse.GetResponseStream(), Encoding.UTF8))
                        {
                            string responseXml = sr.ReadToEnd();
                            var xmlResponse = new XmlDocument();
                            xmlResponse.LoadXml(responseXml);

                            var nsManager = new XmlNamespaceManager(xmlResponse.NameTable);
                            nsManager.AddNamespace("SII", "http://www.sii.cl/XMLSchema");

                            // RESP_BODY is matched in the SII namespace, but SEMILLA is matched
                            // with no namespace. A SEMILLA element that exists but is empty gives
                            // an empty string, not null, and goes on to be signed.
                            SEMILLA = xmlResponse.SelectSingleNode("//SII:RESP_BODY/SEMILLA", nsManager)?.InnerText;

                            if (SEMILLA == null)
                            {
                                MessageBox.Show("No se pudo obtener la semilla.");
                                return null;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error en la solicitud: " + seedResponse.StatusCode.ToString());
                        return null;
                    }
                }
            }
            catch (WebException webEx)
            {
                MessageBox.Show("No se pudo conectar con el servicio: " + webEx.Message);
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error inesperado: " + ex.Message);
                return null;
            }


            // Signing runs outside both try blocks, so a missing certificate or key propagates to
            // the caller of AutenSII instead of turning into a null result.
            string semillaFirmaXML = SignSeed(SEMILLA);

            try
            {
                // 2. Obtener el token
                HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(urlToken);
                tokenRequest.Method = "POST";
                tokenRequest.ContentType = "application/xml";

                // Disposing the writer flushes and closes the request stream. That must happen
                // before GetResponse, or the body is not sent.
                using (StreamWriter sw = new StreamWriter(tokenRequest.GetRequestStream()))
                {
                    sw.Write(semillaFirmaXML);
                }

                using (HttpWebResponse tokenResponse = (HttpWebResponse)tokenRequest.GetResponse())
                {
                    if (tokenResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new System.IO.StreamReader(tokenResponse.GetResponseStream()))
                        {
                            string tokenRespuesta = sr.ReadToEnd();
                            // Cargar la respuesta como XDocument y buscar la etiqueta <TOKEN>
                            XDocument doc = XDocument.Parse(tokenRespuesta);
                            // If there is no TOKEN element, FirstOrDefault gives null and reading
                            // Value throws. The catch below then shows the message and TOKEN stays
                            // empty.
                            TOKEN = doc.Descendants("TOKEN").FirstOrDefault().Value;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error en la solicitud: " + tokenResponse.StatusCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }

            

            return TOKEN;
        }

        /// <summary>
        /// Asks for the status of an upload by its track id and returns the JSON estado field, or a
        /// string starting with "Error". For example, rutEmpresa "11111111-1" and track 12345 build
        /// the path boleta.electronica.envio/11111111-1-12345. The caller provides the token; no
        /// authentication happens here.
        /// </summary>
        public string ConsultarTrack(string rutEmpresa, long track, string token)
        {
            string respuesta = string.Empty;
            string url = $"{urlApiSii}boleta.electronica.envio/{rutEmpresa}-{track}";

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";
                request.Headers.Add("Cookie", "TOKEN=" + token);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            string responseJson = sr.ReadToEnd();
                            dynamic jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject(responseJson);
                            // Through dynamic, a missing estado field gives null, so the method
                            // can return null as well as text.
                            respuesta = jsonResponse.estado;
                        }
                    }
                    else
                    {
                        respuesta = "Error en la solicitud: " + response.StatusCode.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                respuesta = "Error: " + ex.Message;
            }

            return respuesta;
        }

        /// <summary>
        /// Asks for the status of one document and returns the JSON codigo field, or a string
        /// starting with "Error". It runs a full AutenSII seed, sign and token exchange on every
        /// call, so each folio checked costs that exchange. A null or empty token is still sent as
        /// "TOKEN=".
        /// </summary>
        public string ConsultarFolio(string rutEmpresa, int dte, long folio, DateTime fchEmi, string rutReceptor, string dvReceptor, int monto)
        {
            string respuesta = string.Empty;
            string TOKEN = AutenSII();

            try
            {
                // Day, month and four-digit year joined by dashes, the form placed in the
                // fechaEmision query value.
                string fechaEmision = fchEmi.ToString("dd-MM-yyyy");
                // Path and query are joined as text with no URL encoding. For example, rutEmpresa
                // "11111111-1", dte 39 and folio 100 give
                // boleta.electronica/11111111-1-39-100/estado?rut_receptor=…&monto=….
                string url = $"{urlApiSii}boleta.electronica/{rutEmpresa}-{dte}-{folio}/estado?";
                url += $"rut_receptor={rutReceptor}&dv_receptor={dvReceptor}&monto={monto}&fechaEmision={fechaEmision}";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                    request.Headers.Add("Cookie", "TOKEN=" + TOKEN);
                    request.Accept = "application/json";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            string responseJson = sr.ReadToEnd();
                            dynamic jsonResponse = JsonConvert.DeserializeObject(responseJson);
                            respuesta = jsonResponse.codigo;
                        }
                    }
                    else
                    {
                        respuesta = "Error en la solicitud: " + response.StatusCode.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                respuesta = "Error: " + ex.Message;
            }

            return respuesta;
        }

        /// <summary>
        /// Re-checks every sale whose estadosii is empty. Rows marked FAU are first reset to empty,
        /// so they are checked again in the same pass. Exceptions are written to the console only,
        /// and the connection is closed in finally because it is not held in a using block.
        /// </summary>
        public void ConsultarEstadoBol()
        {
            // Two statements in one command text: the UPDATE runs first, and the reader returns
            // the SELECT rows. The FROM lists ventas and empresa with no join condition, so each
            // sale appears once per empresa row.
            string query1 = "UPDATE ventas SET estadosii=''"
                            + " WHERE estadosii='FAU'; "
                            + "SELECT e.`rUTEmisor`,v.`dte`,v.`folio`,v.`fchEmi`,v.`total`,v.`id_venta` "
                            + "FROM ventas v,empresa e WHERE  estadosii=''";

            ConexionDB db = new ConexionDB();
            MySqlConnection conn = db.Conectar();

            try
            {

                // All rows are buffered before any update. The reader must be closed before the
                // same connection can run the UPDATE commands.
                List<(string RutEmpresa, int dte, long folio, DateTime fchEmi, int total, int idVenta)> resultados
                    = new List<(string RutEmpresa, int dte, long folio, DateTime fchEmi, int total, int idVenta)>();

                using (MySqlCommand cmd = new MySqlCommand(query1, conn))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string rutEmpresa = reader.GetString(0);
                        int dte = reader.GetInt32(1);
                        long folio = reader.GetInt64(2);
                        DateTime fchEmi = reader.GetDateTime(3);
                        int total = reader.GetInt32(4);
                        int idVenta = reader.GetInt32(5);

                        resultados.Add((rutEmpresa, dte, folio, fchEmi, total, idVenta));
                    }
                }

                foreach (var (rutEmpresa, dte, folio, fchEmi, total, idVenta) in resultados)
                {
                    // An "Error..." answer is not stored: the row stays empty, so a later run asks again.
                    string respuesta = ConsultarFolio(rutEmpresa, dte, folio, fchEmi, "66666666", "6", total);
                    // A null answer, such as one with no codigo field, throws here. The outer
                    // catch then ends the whole pass, and the remaining sales wait for the next
                    // run.
                    if (respuesta.StartsWith("Error"))
                    {
                        continue;
                    }

                    using (MySqlCommand cmdUpdate = new MySqlCommand("UPDATE ventas SET estadosii = @respuesta WHERE id_venta = @id", conn))
                    {
                        cmdUpdate.Parameters.AddWithValue("@respuesta", respuesta);
                        cmdUpdate.Parameters.AddWithValue("@id", idVenta);
                        cmdUpdate.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Uploads one boleta XML file as multipart form data and returns the trackid from the JSON
        /// reply, or -1 when the request fails or the reply cannot be read. It uses the UrlEnvioSii
        /// config key, not urlApiSii, and the caller supplies the token.
        /// </summary>
        public int EnviarBoletaElectronica(string token, String rutSender, String dvSender, String rutCompany, String dvCompany, String archivoPath)
        {
            int trackid = -1;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["UrlEnvioSii"] + "boleta.electronica.envio");
                request.Method = "POST";
                request.UserAgent = "Mozilla/4.0 (compatible; PROG 1.0; Windows NT)";
                // The boundary uses the current tick count in hex, so it changes on each call. It
                // has to differ from any text in the file for the parts to split correctly.
                string boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("x");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Headers.Add("Cookie", "TOKEN=" + token);
                request.Accept = "application/json";

                // The file is read and written as ISO-8859-1, so its characters go out with the
                // same encoding the part header declares.
                string file = System.IO.File.ReadAllText(archivoPath, Encoding.GetEncoding("ISO-8859-1"));

                using (var requestStream = request.GetRequestStream())
                {
                    // WriteLine ends each line with Environment.NewLine. Each part is the boundary
                    // line, its headers, a blank line and then the value.
                    var writer = new System.IO.StreamWriter(requestStream, Encoding.GetEncoding("ISO-8859-1"));
                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Disposition: form-data; name=\"rutSender\"");
                    writer.WriteLine();
                    writer.WriteLine(rutSender);

                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Disposition: form-data; name=\"dvSender\"");
                    writer.WriteLine();
                    writer.WriteLine(dvSender);

                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Disposition: form-data; name=\"rutCompany\"");
                    writer.WriteLine();
                    writer.WriteLine(rutCompany);

                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Disposition: form-data; name=\"dvCompany\"");
                    writer.WriteLine();
                    writer.WriteLine(dvCompany);

                    writer.WriteLine("--" + boundary);
                    // The uploaded file name is fixed whatever archivoPath is. Only the file
                    // content comes from the path.
                    writer.WriteLine("Content-Disposition: form-data; name=\"archivo\"; filename=\"DTE39F6.xml\"");
                    writer.WriteLine("Content-Type: text/xml; charset=ISO-8859-1");
                    writer.WriteLine();
                    writer.WriteLine(file);

                    // The closing boundary ends with two dashes. Closing the writer closes the
                    // request stream, which must happen before GetResponse below.
                    writer.WriteLine("--" + boundary + "--");
                    writer.Flush();
                    writer.Close();
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            string responseJson = sr.ReadToEnd();
                            dynamic jsonResponse = JsonConvert.DeserializeObject(responseJson);
                            string rut_emisor = jsonResponse.rut_emisor;
                            string rut_envia = jsonResponse.rut_envia;
                            // The dynamic value is converted to int when it is assigned. A missing
                            // or non-numeric trackid throws, and the catch leaves the result at
                            // -1.
                            trackid = jsonResponse.trackid;
                            string fecha_recepcion = jsonResponse.fecha_recepcion;
                            string estado = jsonResponse.estado;
                            string file_name = jsonResponse.file;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error en la solicitud: " + response.StatusCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
            return trackid;
        }


        /// <summary>
        /// Pings the host named by the HostPing setting. Any exception, including a missing or
        /// unresolvable host, counts as no connection.
        /// </summary>
        bool CheckInternetConnection()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // Intenta hacer ping a un sitio web conocido (Google en este caso)
                    PingReply reply = ping.Send(ConfigurationManager.AppSettings["HostPing"]);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

    }
}

// Sustituto del API de boletas del SII (apicert.sii.cl y pangal.sii.cl) para probar en esta
// máquina: semilla, token, envío, estado del envío y estado de la boleta. Guarda en memoria lo que
// recibe y calcula cada respuesta a partir de ello. Uso: mono SiiServidor.exe [puerto]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SiiServidor
{
    static class Program
    {
        const string Base = "/recursos/v1/";
        const string NsSii = "http://www.sii.cl/SiiDte";
        static readonly Random azar = new Random();
        static readonly HashSet<string> semillas = new HashSet<string>();
        static readonly HashSet<string> tokens = new HashSet<string>();
        // El trackid de cada envío es su posición en la lista más uno.
        static readonly List<(XmlDocument Doc, bool FirmaValida)> envios = new List<(XmlDocument, bool)>();

        static void Main(string[] args)
        {
            string puerto = args.Length > 0 ? args[0] : "18090";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + puerto + Base);
            listener.Start();
            Console.WriteLine("SII de prueba en http://localhost:" + puerto + Base);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Atender(ctx);
                }
                catch (Exception ex)
                {
                    Responder(ctx, 400, "text/plain", ex.Message);
                }
            }
        }

        static void Atender(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string recurso = req.Url.AbsolutePath.Substring(Base.Length);
            // El envío (multipart) lleva el archivo en ISO-8859-1, como declara su parte; lo demás va en UTF-8.
            Encoding codificacion = (req.ContentType ?? "").StartsWith("multipart/") ? Encoding.GetEncoding("ISO-8859-1") : Encoding.UTF8;
            string cuerpo = new StreamReader(req.InputStream, codificacion).ReadToEnd();

            if (req.HttpMethod == "GET" && recurso == "boleta.electronica.semilla")
            {
                string semilla = azar.Next(100000, 999999).ToString() + azar.Next(100000, 999999);
                semillas.Add(semilla);
                Responder(ctx, 200, "application/xml", Respuesta("<SEMILLA>" + semilla + "</SEMILLA>", "00"));
            }
            else if (req.HttpMethod == "POST" && recurso == "boleta.electronica.token")
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(cuerpo);
                string semilla = doc.SelectSingleNode("/getToken/item/Semilla")?.InnerText;
                if (FirmaValida(doc) && semilla != null && semillas.Remove(semilla))
                {
                    string token = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    // Tokens stay valid for as long as the process runs and never expire here,
                    // unlike the SII's tokens, which lapse after a period, so code that renews an
                    // expired token gets no exercise against this stub.
                    tokens.Add(token);
                    Responder(ctx, 200, "application/xml", Respuesta("<TOKEN>" + token + "</TOKEN>", "00"));
                }
                else
                {
                    Responder(ctx, 200, "application/xml", Respuesta("", "11"));
                }
            }
            else if (!tokens.Contains(req.Cookies["TOKEN"]?.Value ?? ""))
            {
                Responder(ctx, 401, "text/plain", "Token no valido");
            }
            else if (req.HttpMethod == "POST" && recurso == "boleta.electronica.envio")
            {
                string boundary = req.ContentType.Substring(req.ContentType.IndexOf("boundary=") + 9);
                var partes = new Dictionary<string, string>();
                // Las líneas pueden terminar en CRLF o solo en LF.
                foreach (string bloque in cuerpo.Replace("\r\n", "\n").Split(new[] { "--" + boundary }, StringSplitOptions.None))
                {
                    int fin = bloque.IndexOf("\n\n");
                    Match nombre = Regex.Match(bloque.Substring(0, Math.Max(fin, 0)), "name=\"([^\"]*)\"");
                    if (nombre.Success)
                    {
                        partes[nombre.Groups[1].Value] = bloque.Substring(fin + 2).TrimEnd('\n');
                    }
                }
                var envio = new XmlDocument { PreserveWhitespace = true };
                envio.LoadXml(partes["archivo"]);
                envios.Add((envio, FirmaValida(envio)));
                Responder(ctx, 200, "application/json", string.Format(
                    "{{\"rut_emisor\":\"{0}-{1}\",\"rut_envia\":\"{2}-{3}\",\"trackid\":{4},\"fecha_recepcion\":\"{5:yyyy-MM-dd HH:mm:ss}\",\"estado\":\"REC\",\"file\":\"{6}\"}}",
                    partes["rutCompany"], partes["dvCompany"], partes["rutSender"], partes["dvSender"], envios.Count,
                    DateTime.Now, Regex.Match(cuerpo, "filename=\"([^\"]*)\"").Groups[1].Value));
            }
            else if (req.HttpMethod == "GET" && recurso.StartsWith("boleta.electronica.envio/"))
            {
                // {rut}-{dv}-{trackid}
                long.TryParse(recurso.Substring(recurso.LastIndexOf('-') + 1), out long trackid);
                if (trackid < 1 || trackid > envios.Count)
                {
                    Responder(ctx, 404, "text/plain", "Envio no encontrado");
                    return;
                }
                // The state here depends only on whether the last signature checks out, whereas
                // the SII also validates the schema and content of the envío before accepting it,
                // so an envío that is well signed but otherwise malformed still gets EPR in this
                // stub.
                string estado = envios[(int)trackid - 1].FirmaValida ? "EPR" : "RFR";
                Responder(ctx, 200, "application/json", "{\"trackid\":" + trackid + ",\"estado\":\"" + estado + "\"}");
            }
            else if (req.HttpMethod == "GET" && recurso.StartsWith("boleta.electronica/") && recurso.EndsWith("/estado"))
            {
                // {rut}-{dv}-{tipo}-{folio}
                string[] id = recurso.Split('/')[1].Split('-');
                string fecha = DateTime.ParseExact(req.QueryString["fechaEmision"], "dd-MM-yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                string codigo = "FAU";
                foreach (XmlElement doc in envios.SelectMany(e => e.Doc.GetElementsByTagName("Documento", NsSii).Cast<XmlElement>()))
                {
                    if (Valor(doc, "RUTEmisor") == id[0] + "-" + id[1] && Valor(doc, "TipoDTE") == id[2] && Valor(doc, "Folio") == id[3])
                    {
                        codigo = Valor(doc, "MntTotal") == req.QueryString["monto"] && Valor(doc, "FchEmis") == fecha ? "DOK" : "DNK";
                    }
                }
                Responder(ctx, 200, "application/json", "{\"codigo\":\"" + codigo + "\"}");
            }
            else
            {
                Responder(ctx, 404, "text/plain", "Recurso no encontrado");
            }
        }

        // La última firma XML del documento (la del envío), comprobada con el certificado de su KeyInfo.
        static bool FirmaValida(XmlDocument doc)
        {
            var firma = doc.SelectSingleNode("(//*[local-name()='Signature'])[last()]") as XmlElement;
            if (firma == null)
            {
                return false;
            }
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(firma);
            return signedXml.CheckSignature();
        }

        static string Valor(XmlElement padre, string nombre)
        {
            return padre.GetElementsByTagName(nombre, NsSii).Cast<XmlNode>().FirstOrDefault()?.InnerText;
        }

        static string Respuesta(string cuerpo, string estado)
        {
            return "<SII:RESPUESTA xmlns:SII=\"http://www.sii.cl/XMLSchema\"><SII:RESP_BODY>" + cuerpo
                + "</SII:RESP_BODY><SII:RESP_HDR><ESTADO>" + estado + "</ESTADO></SII:RESP_HDR></SII:RESPUESTA>";
        }

        static void Responder(HttpListenerContext ctx, int estado, string tipo, string texto)
        {
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            ctx.Response.StatusCode = estado;
            ctx.Response.ContentType = tipo;
            ctx.Response.OutputStream.Write(datos, 0, datos.Length);
            ctx.Response.Close();
        }
    }
}

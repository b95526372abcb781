/*
 * Records a sale through the generar_ventas stored procedure, then builds the matching XML
 * document. The taxed amount is split into net and IVA, and the document type is chosen from the
 * amounts. The folio, sale id and date returned by the procedure are passed to GenerarXmlDTE.
 */
using System;
using MySql.Data.MySqlClient;
using CALRIZO.GenerarXmlFirmas;

namespace CALRIZO.DAO {
    public class Ventas {
        public void AgregarVentas(decimal xtotal, decimal afecto, decimal exento, long trackid) {
            ConexionDB con = new ConexionDB();
            using (MySqlConnection conexion = con.Conectar()) {

            string query = "CALL generar_ventas(@dt,@total,@exento,@iva,@neto, @trackid)";
            // Casting decimal to int truncates toward zero, so 1000.9 becomes 1000 before any
            // split.
            int total = (int)xtotal;
            int montoExento = (int)exento;
            int montoAfecto = (int)afecto;
            // The taxed amount includes 19% IVA. For 1000, 1000 / 1.19 = 840.34, which rounds to
            // 840 net, and IVA is 1000 - 840 = 160. Net plus IVA always equals the truncated taxed
            // amount.
            int montoNeto = Convert.ToInt32(Math.Round(montoAfecto / 1.19m,MidpointRounding.AwayFromZero));
            int montoIva = montoAfecto - montoNeto;
            int dteIn = 39;
            // Type 41 is chosen only when the net is zero and some exempt amount is given, for
            // example afecto 0 and exento 500. Every other case stays 39.
            if (montoNeto == 0 && exento > 0) {
                dteIn = 41;
            }
            using (MySqlCommand comando = new MySqlCommand(query, conexion)) {
                comando.Parameters.AddWithValue("@dt", dteIn);
                comando.Parameters.AddWithValue("@total", total);
                comando.Parameters.AddWithValue("@exento", montoExento);
                comando.Parameters.AddWithValue("@iva", montoIva);
                comando.Parameters.AddWithValue("@neto", montoNeto);
                comando.Parameters.AddWithValue("@trackid", trackid);

                using (MySqlDataReader reader = comando.ExecuteReader()) {
                    if (reader.Read()) {
                        int folio = reader.GetInt32(0);
                        long idVenta = reader.GetInt64(1);
                        DateTime fecha = reader.GetDateTime(2);
                        // The row is read as folio, idVenta, fecha by position. With no row, no
                        // document is generated.
                        reader.Close();

                        // Método para pasar los datos
                        GenerarXmlDTE generarXml = new GenerarXmlDTE();
                        

                        if (dteIn == 39) {
                            generarXml.Xml39(folio, montoExento, montoAfecto, montoNeto, montoIva, total, idVenta, fecha);
                        } else if (dteIn == 41) {
                            generarXml.Xml41(folio, montoExento, montoAfecto, montoNeto, montoIva, total, idVenta, fecha);
                        }
                    }
                }
            }
            }
        }
    }
}

/*
 * Integration tests exercise SiiBoletaSender against the test SII server. They get a token, send a
 * freshly generated boleta, check its track ID and refresh stored states with ConsultarEstadoBol.
 * The helpers read MySQL directly: one counts open connections and the other reads a sale's
 * estadosii.
 */
using CALRIZO.DAO;
using CALRIZO.EnvioSII;
using MySql.Data.MySqlClient;
using Xunit;

namespace CALRIZO.Tests
{
    // Contra el SII de prueba (stubs/SiiServidor) al que apunta App.config.
    public class SiiTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own sender.
        /// </summary>
        readonly SiiBoletaSender sii = new SiiBoletaSender();

        [Fact]
        public void EnviaLaBoletaYConsultaSuEnvio()
        {
            string token = sii.AutenSII();
            Assert.False(string.IsNullOrEmpty(token));

            new Ventas().AgregarVentas(1190, 1190, 0, 0);
            int trackid = sii.EnviarBoletaElectronica(token, "12345678", "5", "76123456", "0", "DTE39F" + BoletaTests.UltimaVenta().folio + ".xml");
            Assert.True(trackid > 0);
            // The test server answers EPR when the send's last signature verifies. For an unknown
            // track ID it returns 404, which ConsultarTrack reports as text starting with Error.
            Assert.Equal("EPR", sii.ConsultarTrack("76123456-0", trackid, token));
            Assert.StartsWith("Error", sii.ConsultarTrack("76123456-0", trackid + 1000, token));
        }

        [Fact]
        public void ConsultarEstadoBolMarcaEnviadasYNoEnviadas()
        {
            new Ventas().AgregarVentas(2380, 2380, 0, 0);
            var enviada = BoletaTests.UltimaVenta();
            Assert.True(sii.EnviarBoletaElectronica(sii.AutenSII(), "12345678", "5", "76123456", "0", "DTE39F" + enviada.folio + ".xml") > 0);
            // This sale is never sent, so the server finds no document for it.
            new Ventas().AgregarVentas(300, 0, 300, 0);
            var noEnviada = BoletaTests.UltimaVenta();

            long conexiones = Conexiones();
            sii.ConsultarEstadoBol();
            // Cada venta pide un token: la conexión con que se firma la semilla vuelve al pool.
            Assert.True(Conexiones() <= conexiones + 1);
            // The server gives DOK when a sent document matches RUT, type and folio with the same
            // total and date, and FAU when none matches.
            Assert.Equal("DOK", EstadoSii(enviada.idVenta));
            Assert.Equal("FAU", EstadoSii(noEnviada.idVenta));
        }

        // Sin el privilegio PROCESS, processlist muestra solo las conexiones de user_velvivel.
        static long Conexiones()
        {
            using (MySqlConnection conn = new ConexionDB().Conectar())
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.processlist", conn))
            {
                // Both counts include the connection running this query, so it cancels out in the
                // comparison.
                return (long)cmd.ExecuteScalar();
            }
        }

        static string EstadoSii(int idVenta)
        {
            using (MySqlConnection conn = new ConexionDB().Conectar())
            using (var cmd = new MySqlCommand("SELECT estadosii FROM ventas WHERE id_venta = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                return (string)cmd.ExecuteScalar();
            }
        }
    }
}

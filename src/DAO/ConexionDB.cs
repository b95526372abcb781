/*
 * Opens MySQL connections to a local database using fixed settings. One variant also confirms
 * success in a message box. If opening fails, both variants show error messages, ask the
 * application to exit and still return the connection object. VerificarRegistrosEmpresa uses
 * Conectar to count the rows of the empresa table.
 */
using System;
using MySql.Data.MySqlClient;
using System.Windows.Forms;

namespace CALRIZO.DAO {
    public class ConexionDB {
        /// <summary>
        /// Unlike Conectar, this variant tells the user when the connection opens.
        /// </summary>
        public MySqlConnection ConexionInicial() {
            string server = "localhost";
            string dbuser = "user_velvivel";
            string userpass = "<DB_PASSWORD>";
            string dbase = "bdseben";
            //cadena de conexion a MySQL 
            string connectionString = "DataBase=" + dbase + "; " + "Data Source=" + server + "; " + "User Id=" + dbuser + ";" + "Password=" + userpass + "";

            //creo una nueva conexion 
            MySqlConnection conexion = new MySqlConnection(connectionString);

            //abro la base de datos 
            try {
                conexion.Open();
                MessageBox.Show("Conexión exitosa al Servidor.", "Estado Conexión");
            } catch (Exception e) {
                MessageBox.Show("Error al intentar conectar al Servidor. Verificar Servidor de DATOS  y/o conexión de RED.", "Estado Conexión");
                MessageBox.Show("La aplicacion se va a Cerrar.", "Estado Conexión");
                // Application.Exit only asks the message loops to close, so execution goes on and
                // the connection is returned whether or not it opened.
                Application.Exit();
            }
            return conexion;
        }

        /// <summary>
        /// This variant is silent on success. Callers own the returned connection and dispose it,
        /// as the using blocks here and in Ventas do.
        /// </summary>
        public MySqlConnection Conectar() {
            string server = "localhost";
            string dbuser = "user_velvivel";
            string userpass = "<DB_PASSWORD>";
            string dbase = "bdseben";
            //cadena de conexion a MySQL 

            string connectionString = "DataBase=" + dbase + "; " + "Data Source=" + server + "; " + "User Id=" + dbuser + ";" + "Password=" + userpass + "";

            //creo una nueva conexion 
            MySqlConnection conexion = new MySqlConnection(connectionString);

            //abro la base de datos 
            try {
                conexion.Open();
            } catch (Exception e) {
                MessageBox.Show("Error al intentar conectar al Servidor. Verificar Servidor de DATOS  y/o conexión de RED.", "Estado Conexión");
                MessageBox.Show("La aplicacion se va a Cerrar.", "Estado Conexión");
                Application.Exit();
            }

            return conexion;
        }

        public bool VerificarRegistrosEmpresa() {
            using (MySqlConnection conexion = Conectar()) {

                MySqlCommand comando = new MySqlCommand("SELECT COUNT(*) FROM empresa", conexion);
                // If Conectar could not open the connection, ExecuteScalar throws here and the
                // method returns false after the message. So false means either an empty table or
                // a failed query.
                try {
                    int count = Convert.ToInt32(comando.ExecuteScalar());
                    return count > 0; // Retorna true si hay al menos un registro
                } catch (Exception ex) {
                    MessageBox.Show("Error al consultar la base de datos: " + ex.Message);
                    return false;
                }
            }
        }
    }
}

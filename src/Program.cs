/*
 * Startup checks for MySQL and installs it if the check fails, opens and immediately disposes the
 * initial connection, and opens the main form only when a company is registered; otherwise it
 * shows a message and exits.
 */
using System;
using System.Windows.Forms;
using CALRIZO.DAO;

namespace CALRIZO
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Instalador instalador = new Instalador();
            if (!instalador.CheckMySQLInstallation())
            {
                instalador.InstalarMysql();
            }

            ConexionDB con = new ConexionDB();
            con.ConexionInicial().Dispose();
            if (!con.VerificarRegistrosEmpresa())
            {
                MessageBox.Show("No hay una empresa registrada. La aplicacion se va a Cerrar.", "CALRIZO");
                return;
            }

            Application.Run(new FormPrincipal());
        }
    }
}

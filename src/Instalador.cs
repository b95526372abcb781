/*
 * Installs a bundled MySQL 5.7 server on Windows from embedded resources and checks whether its
 * service exists and is running. InstalarMysql drives the sequence. ExtraerRecurso copies each
 * embedded MSI or SQL file to the temp folder. EjecutarComando runs the installer and the mysqld
 * and net commands elevated, one after another. ExecuteSqlScript then loads the database script
 * over a local connection. Results reach the user through message boxes rather than return values,
 * and CheckMySQLInstallation separately reads the MySQL57 service or starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.ServiceProcess;
using MySql.Data.MySqlClient;

namespace CALRIZO
{
    public class Instalador
    {

        /// <summary>
        /// Returns the path of a temp-folder copy of an embedded resource, whose name must match
        /// the manifest name exactly, namespace included.
        /// </summary>
        private string ExtraerRecurso(string recursoNombre)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(recursoNombre))
            {
                if (stream == null) throw new FileNotFoundException("Recurso no encontrado: " + recursoNombre);

                // Path.GetFileName leaves the whole resource name, e.g.
                // "CALRIZO.Resources.init.sql" in the temp folder, and FileMode.Create overwrites
                // an earlier copy.
                string ruta = Path.Combine(Path.GetTempPath(), Path.GetFileName(recursoNombre));
                using (FileStream fileStream = new FileStream(ruta, FileMode.Create, FileAccess.Write))
                {
                    // The inner using closes the file before the path is returned, so a later
                    // command can open it.
                    stream.CopyTo(fileStream);
                }

                return ruta;
            }
        }

        /// <summary>
        /// Runs the command through the shell with the runas verb, so Windows asks for elevation
        /// and the command shows its own console window. Output is not captured, so the caller gets
        /// only a status string. Exceptions from starting or waiting are caught and turned into
        /// that string rather than thrown.
        /// </summary>
        private string EjecutarComando(string nombreComando, string argumentos, bool esperar = true)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = nombreComando,
                Arguments = argumentos,
                UseShellExecute = true, 
                RedirectStandardOutput = false, 
                RedirectStandardError = false, 
                CreateNoWindow = false, 
                Verb = "runas" 
            };

            try
            {
                using (Process proc = Process.Start(psi))
                {

                    // Waiting keeps the install steps in order: each command finishes before the
                    // next starts. A server started in console mode does not end, so it is not
                    // waited for.
                    if (!esperar)
                    {
                        return "Instalación completada.";
                    }
                    proc.WaitForExit();
                    // A nonzero exit code is a failed step, reported like a failure to start.
                    if (proc.ExitCode != 0)
                    {
                        return "Ocurrió un error: código de salida " + proc.ExitCode;
                    }
                    return "Instalación completada.";
                }
            }
            catch (Exception ex)
            {
                return "Ocurrió un error: " + ex.Message;
            }
        }

        /// <summary>
        /// Sends the whole script text as one command to the local server as root, against the
        /// mysql system database. Connection and execution errors are shown in a message box and
        /// not rethrown. File.ReadAllText sits outside the try, so a missing file throws to the
        /// caller.
        /// </summary>
        private void ExecuteSqlScript(string scriptPath)
        {
            string script = File.ReadAllText(scriptPath);

            using (MySqlConnection conn = new MySqlConnection(@"Server=localhost;Database=mysql;User ID=root;Password=YOUR_PASSWORD;"))
            {
                try
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(script, conn);

                    command.ExecuteNonQuery();

                  
                    MessageBox.Show("Script ejecutado con éxito.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al ejecutar el script: " + ex.Message);
                }
            }
        }



        public void InstalarMysql()
        {
            // The return values of the mysqld and net steps are ignored, and EjecutarComando
            // catches its own exceptions. This catch is therefore reached mainly by ExtraerRecurso
            // failures, and a failed step does not stop the later ones.
            try
            {
                string msiPath = ExtraerRecurso("CALRIZO.Resources.mysql-5.7.44-win32.msi");
                // /qn runs msiexec silently with no UI, and the status string it returns is shown.
                MessageBox.Show(EjecutarComando("msiexec", $"/i \"{msiPath}\" /qn"));

                // 2. Registrar y Configurar MySQL en Windows
                EjecutarComando(@"""C:\Program Files (x86)\MySQL\MySQL Server 5.7\bin\mysqld.exe""", @"--install MySQL57");
                string initPath = ExtraerRecurso("CALRIZO.Resources.init.sql");

                EjecutarComando(@"""C:\Program Files (x86)\MySQL\MySQL Server 5.7\bin\mysqld.exe""", $@"--initialize --console --init-file=""{initPath}""");

                // 3. Iniciar el servicio MySQL
                EjecutarComando("net", "start MySQL57");
                // findstr exits with 1 when no line matches, so when nothing uses port 3306 this
                // holds the exit-code message. The netstat lines appear only in the command's own
                // window.
                string verificarPuerto = EjecutarComando("cmd.exe", "/c netstat -ano | findstr :3306");
                MessageBox.Show("Verificación del puerto:\n" + verificarPuerto);
                EjecutarComando(@"""C:\Program Files (x86)\MySQL\MySQL Server 5.7\bin\mysqld.exe""", @"--console", false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error: " + ex.Message);
                // Returning here skips the database script when an install resource could not be
                // extracted.
                return;
            }

            try
            {
                string databasePath = ExtraerRecurso("CALRIZO.Resources.database.sql");
                ExecuteSqlScript(databasePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error: " + ex.Message);
            }

        }

        /// <summary>
        /// Returns true when the MySQL57 service is running or could be started from stopped. Other
        /// states, such as paused or pending, fall through to false.
        /// </summary>
        public bool CheckMySQLInstallation()
        {
            try
            {
                // Check if MySQL service exists
                using (ServiceController sc = new ServiceController("MySQL57"))
                {
                    // Reading Status throws InvalidOperationException when no such service exists,
                    // which the catch below turns into false.
                    var status = sc.Status;
                    if (status == ServiceControllerStatus.Stopped)
                    {
                        MessageBox.Show("El servicio MySQL está instalado pero detenido.");

                        try
                        {
                            sc.Start();
                            // WaitForStatus has no timeout here, so this blocks until the service
                            // reports Running.
                            sc.WaitForStatus(ServiceControllerStatus.Running);
                            MessageBox.Show("El servicio MySQL se ha iniciado correctamente.");
                            return true;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    else if (status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }


    }
}

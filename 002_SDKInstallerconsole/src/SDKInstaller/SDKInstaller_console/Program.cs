/*
 * Command-line updater: it reads a package name and an urgency status from its arguments, stops
 * configured processes, then downloads a zip from a configured repository into the program folder,
 * extracts it and hands off to replace.bat. Main uses the status to choose which processes are
 * stopped or whether to abort. Both accepted paths end in update, which never returns because it
 * calls Environment.Exit. Settings repoUrl, basicAuth, processesToKill and processesNotToKill,
 * plus username and password when authenticating, come from app settings. Any exception, including
 * one from update, is caught in Main, logged by message only, and ends the process with exit code
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using NLog;

using System.IO;
using System.IO.Compression;

namespace SDKInstaller_console
{
    class Program
    {
        /// <summary>
        /// Entry point: args[0] is the package name and args[1] the integer status. Missing
        /// arguments or a non-numeric status throw and land in the catch block. Status values other
        /// than 1 and 2 do nothing, and Main simply returns.
        /// </summary>
        static void Main(string[] args)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                logger.Info("Inicia el proceso de instalacion");
                Console.WriteLine("Inicia la verificacion");
                String fileName = args[0];
                int status = int.Parse(args[1]);
                String repoUrl = ConfigurationSettings.AppSettings.Get("repoUrl");
                // The trim means " S " still enables basic auth in update, but the later
                // comparison with "S" is case-sensitive, so "s" does not.
                String basicAuth = ConfigurationSettings.AppSettings.Get("basicAuth").Trim();
            
                Console.WriteLine("File Name: " + fileName);
                Console.WriteLine("Estado (Urgencia): " + status);

                logger.Info("File Name: " + fileName);
                logger.Info("Estado (Urgencia): " + status);
            
                Console.WriteLine("Repositorio: " + repoUrl);
            

                // Status 1 kills every running process named in both lists, processesNotToKill
                // included, without checking anything first.
                if (status == 1)
                {
                    Console.WriteLine("Estatus 1, instalacio forzada " + fileName);
                    // Names are split on commas only, so spaces around a name stay part of it;
                    // GetProcessesByName matches names given without the .exe extension.
                    List<String> results = ConfigurationSettings.AppSettings.Get("processesNotToKill").Split(',').ToList();
                    Console.WriteLine("Eliminado procesos");
                    foreach (String result in results)
                    {
                        Process[] procs = Process.GetProcessesByName(result);
                        foreach (Process process in procs)
                        {
                            process.Kill();
                        }
                    }

                    List<String> results2 = ConfigurationSettings.AppSettings.Get("processesToKill").Split(',').ToList();
                    foreach (String result2 in results2)
                    {
                        Process[] procs = Process.GetProcessesByName(result2);
                        foreach (Process process in procs)
                        {
                            process.Kill();
                        }
                    }
                    Console.WriteLine("Procesos eliminados");
                    update(repoUrl, fileName, basicAuth);
                    Environment.Exit(0);
                } else if (status == 2)
                {
                    Console.WriteLine("Status 2, no eliminar procesos escenciales");
                    logger.Info("Verificando procesos escenciales");
                    // Status 2 aborts at the first essential process found, before any process has
                    // been killed, so a refusal leaves everything running.
                    List<String> results = ConfigurationSettings.AppSettings.Get("processesNotToKill").Split(',').ToList();
                    foreach (String result in results)
                    {
                        Process[] procs = Process.GetProcessesByName(result);
                        if (procs.Length > 0)
                        {
                            Console.WriteLine("No se puede realizar la instalacion ya que hay procesos escenciales ejecutandose");
                            logger.Info("No se puede realizar la instalacion ya que hay procesos escenciales ejecutandose");
                            Environment.Exit(0);
                        }
                    }
                    Console.WriteLine("No hay procesos escenciales ejecutandose");
                    logger.Info("No hay procesos escenciales ejecutandose");

                    Console.WriteLine("Status 2, eliminar procesos no escenciales");
                    logger.Info("Eliminando procesos no escenciales");
                    List<String> results2 = ConfigurationSettings.AppSettings.Get("processesToKill").Split(',').ToList();
                    foreach (String result2 in results2)
                    {
                        Process[] procs = Process.GetProcessesByName(result2);
                        foreach (Process process in procs)
                        {
                            process.Kill();
                        }
                    }
                    Console.WriteLine("Procesos eliminados");
                    logger.Info("Todos los procesos han sido verificados");
                    update(repoUrl, fileName, basicAuth);
                    Environment.Exit(0);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Ha ocurrido un error: " + e.Message);
                logger.Error("Ha ocurrido un error: " + e.Message);
                Environment.Exit(0);
            }

        }
        /// <summary>
        /// Downloads and unpacks the package into a folder named after fileName inside the program
        /// folder, then starts replace.bat with that folder and the program folder as arguments.
        /// </summary>
        static void update(String repoUrl, String fileName, String basicAuth)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            // For example, repoUrl "R" and fileName " pkg " give "R/pkg", while the extract folder
            // below uses fileName untrimmed.
            string url = repoUrl + "/" + fileName.Trim();

            logger.Info("Repo Url: " + url);

            //Descarga y extrae en la carpeta del programa, la que recibe replace.bat
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Makes the relative paths install_package.zip and the extract folder resolve against
            // the program folder instead of the directory the process was launched from.
            Directory.SetCurrentDirectory(path);

            string downloadPath = "install_package.zip";
            string extractPath = fileName;

            using (WebClient client = new WebClient())
            {
                if(basicAuth == "S")
                {
                    String username = ConfigurationSettings.AppSettings.Get("username");
                    String password = ConfigurationSettings.AppSettings.Get("password");
                    // The header value is the Base64 of the ASCII text "username:password".
                    var token = Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
                }
                
                //Check if download directory exists

                DirectoryInfo downloadDir = new DirectoryInfo(extractPath);
                // Existing files are deleted recursively but subdirectories are kept. Clearing the
                // files matters because ZipFile.ExtractToDirectory throws when a file it extracts
                // already exists.
                if (!downloadDir.Exists)
                {
                    downloadDir.Create();
                }
                else
                {
                    foreach (FileInfo file in downloadDir.GetFiles("*", SearchOption.AllDirectories))
                        file.Delete();
                }
                Console.WriteLine("Descargando Archivos...");
                logger.Info("Descargando Archivos...");
                // The zip lands in the program folder as install_package.zip and is deleted once
                // extraction succeeds.
                client.DownloadFile(url, downloadPath);
                Console.WriteLine("Descomprimiendo paquetes");
                logger.Info("Descomprimiendo paquetes");
                ZipFile.ExtractToDirectory(downloadPath, extractPath);
                Console.WriteLine("Finalizando instalacion");
                logger.Info("Finalizando instalacion");
                Console.WriteLine("Eliminando archivo");
                logger.Info("Eliminando archivo");
                File.Delete(downloadPath);
                Console.WriteLine("Finalizando instalacion");
                logger.Info("Finalizando instalacion, ejecutando .BAT");
                
                String newPath = "\"" + path + "\"";
                // Quoting keeps paths with spaces as single batch arguments. For example, program
                // folder C:\App and fileName pkg give source "C:\App\pkg" and destination
                // "C:\App".
                extractPath = "\"" + path + "\\" + extractPath + "\"";

                String copyPath = path + "\\";

                Process myProcess = new Process {
                    StartInfo = {
                        WorkingDirectory = copyPath,
                        FileName = "replace.bat"
                    }
                };
                
                logger.Info("Path origen: " + extractPath);
                logger.Info("Path destino: " + newPath);
                // replace.bat receives the source folder first and the destination second,
                // matching the two log lines above.
                myProcess.StartInfo.Arguments = String.Format("{0} {1}", extractPath, newPath);
                myProcess.StartInfo.CreateNoWindow = false;
                myProcess.Start();
                // Exits immediately after starting the batch file without waiting for it, so its
                // outcome is never checked or logged here.
                Environment.Exit(0);
            }
        }
    }
}

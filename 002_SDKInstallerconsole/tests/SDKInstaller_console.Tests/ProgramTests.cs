/*
 * Runs the installer under Mono as a separate process and checks its exit code, its output, the
 * files left in its folder, and the requests it made. The constructor builds a private folder with
 * the installer, its config files and a zip package, then serves that package from a local HTTP
 * listener. Serve records every request's path and Authorization header, so tests can check
 * whether a download happened and how it was authenticated. Configure must run before Run, because
 * the installer reads its repository address, credentials and process names from the .exe.config
 * it writes. Dispose stops the listener, kills leftover processes and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SDKInstaller_console.Tests
{
    // Cada prueba corre el instalador con Mono desde una carpeta propia, con su propio .exe.config
    // apuntando a un repositorio HTTP local que sirve sdk.zip.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test instance, so tests never share installed files or
        /// logs.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "sdkinstaller-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener repository = new HttpListener();
        /// <summary>
        /// Filled from listener callbacks, hence a concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        /// <summary>
        /// Every process started by a test, so Dispose can kill the ones still running.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        readonly string repoUrl;
        readonly byte[] package;

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            string output = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);
            foreach (string file in new[] { "SDKInstaller_console.exe", "NLog.dll", "NLog.config", "replace.bat" })
                File.Copy(Path.Combine(output, file), Path.Combine(dir, file));

            string content = Path.Combine(dir, "content");
            Directory.CreateDirectory(Path.Combine(content, "bin"));
            File.WriteAllText(Path.Combine(content, "nuevo.txt"), "version 2");
            File.WriteAllText(Path.Combine(content, "bin", "sdk.dll"), "dll");
            ZipFile.CreateFromDirectory(content, Path.Combine(dir, "package.zip"));
            package = File.ReadAllBytes(Path.Combine(dir, "package.zip"));

            // Binding to port 0 lets the system pick a free port; it is released right away for
            // HttpListener, and a short gap remains in which another program could take it.
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            repoUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            repository.Prefixes.Add(repoUrl + "/");
            repository.Start();
            // Only one request is awaited here; Serve re-arms the listener for the next one.
            repository.BeginGetContext(Serve, null);
        }

        void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose closes the listener, the pending EndGetContext throws, and
                // returning ends the callback chain.
                context = repository.EndGetContext(result);
                repository.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            // Without an Authorization header, the entry is the path plus a trailing space, as in
            // "/sdk.zip ".
            requests.Enqueue(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Authorization"]);
            if (context.Request.Url.AbsolutePath == "/sdk.zip")
                context.Response.OutputStream.Write(package, 0, package.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public void Dispose()
        {
            repository.Close();
            // Processes the installer already stopped are skipped, because killing an exited
            // process throws.
            foreach (Process process in started.Where(p => !p.HasExited))
                process.Kill();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Status1_StopsTheProcessesAndInstallsThePackage()
        {
            string essentialName = UniqueName(), otherName = UniqueName();
            Process essential = StartProcess(essentialName);
            Process other = StartProcess(otherName);
            // The install target is a folder named sdk.zip beside the program, seeded with an old
            // version to check that it is replaced.
            Directory.CreateDirectory(Path.Combine(dir, "sdk.zip", "bin"));
            File.WriteAllText(Path.Combine(dir, "sdk.zip", "viejo.txt"), "version 1");
            File.WriteAllText(Path.Combine(dir, "sdk.zip", "bin", "sdk.dll"), "dll 1");
            Configure("N", essentialName, otherName);

            // Arguments are the package name and the status; status 1 installs without waiting on
            // essential processes.
            Assert.Equal(0, Run("sdk.zip 1").Item1);

            Assert.True(essential.WaitForExit(5000));
            Assert.True(other.WaitForExit(5000));
            // Exactly one unauthenticated download is expected.
            Assert.Equal(new[] { "/sdk.zip " }, requests.ToArray());
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(dir, "sdk.zip", "nuevo.txt")));
            Assert.Equal("dll", File.ReadAllText(Path.Combine(dir, "sdk.zip", "bin", "sdk.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "sdk.zip", "viejo.txt")));
            // The downloaded package is removed after extraction.
            Assert.False(File.Exists(Path.Combine(dir, "install_package.zip")));
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs")).Single());
            Assert.Contains("Repo Url: " + repoUrl + "/sdk.zip", log);
            Assert.Contains("Descomprimiendo paquetes", log);
        }

        [Fact]
        public void Status2_WaitsWhileAnEssentialProcessRuns()
        {
            string essentialName = UniqueName(), otherName = UniqueName();
            Process essential = StartProcess(essentialName);
            Process other = StartProcess(otherName);
            Configure("N", essentialName, otherName);

            // With status 2, a running essential process blocks the install, yet the exit code is
            // still 0.
            Tuple<int, string> run = Run("sdk.zip 2");
            Assert.Equal(0, run.Item1);
            Assert.Contains("No se puede realizar la instalacion ya que hay procesos escenciales ejecutandose", run.Item2);
            Assert.Empty(requests);
            Assert.False(other.HasExited);

            // With the essential process gone, the same command proceeds and stops the other one.
            essential.Kill();
            essential.WaitForExit();
            Assert.Contains("No hay procesos escenciales ejecutandose", Run("sdk.zip 2").Item2);
            Assert.True(other.WaitForExit(5000));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(dir, "sdk.zip", "nuevo.txt")));
        }

        [Fact]
        public void BasicAuth_SendsTheConfiguredUserAndPassword()
        {
            Configure("S", UniqueName(), UniqueName());

            Run("sdk.zip 1");

            // Basic authentication is Base64 of "user:password", taken from the config.
            string token = Convert.ToBase64String(Encoding.ASCII.GetBytes("cajero:clave1"));
            Assert.Equal(new[] { "/sdk.zip Basic " + token }, requests.ToArray());
        }

        [Fact]
        public void OtherWorkingDirectory_InstallsBesideTheProgram()
        {
            string other = Path.Combine(dir, "otra");
            Directory.CreateDirectory(other);
            Configure("N", UniqueName(), UniqueName());

            // The working directory differs from the program folder, yet installed files must land
            // beside the program.
            Run("sdk.zip 1", other);

            Assert.Equal("version 2", File.ReadAllText(Path.Combine(dir, "sdk.zip", "nuevo.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(other));
        }

        [Fact]
        public void NoArguments_ReportsTheErrorAndExitsZero()
        {
            Configure("N", UniqueName(), UniqueName());

            Tuple<int, string> run = Run("");

            Assert.Equal(0, run.Item1);
            // With no arguments, reading the first argument fails; the message is printed and the
            // exit code stays 0.
            Assert.Contains("Ha ocurrido un error: Index was outside the bounds of the array.", run.Item2);
        }

        void Configure(string basicAuth, string processesNotToKill, string processesToKill)
        {
            // Rewritten per test, replacing any earlier config in the folder.
            File.WriteAllText(Path.Combine(dir, "SDKInstaller_console.exe.config"),
                "<configuration><appSettings>" +
                "<add key=\"repoUrl\" value=\"" + repoUrl + "\" />" +
                "<add key=\"basicAuth\" value=\"" + basicAuth + "\" />" +
                "<add key=\"username\" value=\"cajero\" /><add key=\"password\" value=\"clave1\" />" +
                "<add key=\"processesNotToKill\" value=\"" + processesNotToKill + "\" />" +
                "<add key=\"processesToKill\" value=\"" + processesToKill + "\" />" +
                "</appSettings></configuration>");
        }

        // Un proceso propio con un nombre unico (a lo sumo 15 caracteres): una copia de sleep.
        Process StartProcess(string name)
        {
            string program = Path.Combine(dir, name);
            // A copy of sleep under its own name lets the installer find and stop it by that name
            // without touching other processes.
            File.Copy("/bin/sleep", program);
            Process process = Process.Start(new ProcessStartInfo(program, "120") { UseShellExecute = false });
            started.Add(process);
            return process;
        }

        static string UniqueName()
        {
            // Four letters plus 10 hex digits make 14 characters, within the 15-character limit.
            return "sdkt" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        Tuple<int, string> Run(string arguments, string workingDirectory = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "SDKInstaller_console.exe") + " " + arguments)
            {
                WorkingDirectory = workingDirectory ?? dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process installer = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // installer; the wait allows 60 seconds.
                string output = installer.StandardOutput.ReadToEnd();
                Assert.True(installer.WaitForExit(60000));
                return Tuple.Create(installer.ExitCode, output);
            }
        }
    }
}

/*
 * Appends timestamped messages to a per-day file in a relative Logs folder. The date suffix is
 * fixed in the constructor, so an instance keeps writing to the file of the day it was created.
 * The one-argument ErrorLog writes only when a registry flag equals "S".
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PELNODEX.EMV.InteropStream
{
    [Serializable()]
    public class LogActivity
    {
        string sLogFormat;
        string sErrorTime;

        public LogActivity()
        {
            //log genera el nombre del archivo.
            sLogFormat = "";
            string sYear = DateTime.Now.Year.ToString();
            string sMonth = DateTime.Now.Month.ToString();
            string sDay = DateTime.Now.Day.ToString();
            // Month and day are not zero-padded, so single-digit values give shorter file names.
            sErrorTime = "_" + sYear + "_" + sMonth + "_" + sDay;
        }

        public void ErrorLog(bool Log, string sErrMsg)
        {
            // Logs resolves against the current working directory.
            if (Log)
            {
                //si existe o no el directorio logs se crea el directorio logs
                if (!Directory.Exists("Logs"))
                {
                    Directory.CreateDirectory("Logs");
                }
                sLogFormat = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.ffff") + " | ";
                //se crea el archivo de error.log escribe al final del archivo nuevo texto.
                StreamWriter sw = new StreamWriter("Logs/" + "ErrorLogs" + sErrorTime + ".log", true);
                sw.WriteLine(sLogFormat + sErrMsg);
                sw.Flush();
                sw.Close();
            }
        }
        public void ErrorLog(string sErrMsg)
        {
            try
            {
                // A missing value defaults to "N", which disables logging. A missing key throws,
                // and the empty catch swallows that error and any write error.
                string sLog = Registry.LocalMachine.OpenSubKey(@"Software\BAC Garmevia Network\InteropEMV\").GetValue("Log", "N").ToString();
                ErrorLog((sLog == "S"), sErrMsg);
            }
            catch (Exception) { }
        }
        
        public void TraceLog(string pTraceLog)
        {
          
        }
    }
}

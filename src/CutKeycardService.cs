/*
 * Runs as a Windows service that polls every five seconds for the request file cutkeycard.dat
 * under WebConfigManager.Download_Path. Each tick reads the file's first line as a reservation ID,
 * deletes the file, and passes any ID above zero to CutKeycard.CutKey. The static mBusy flag keeps
 * ticks from overlapping, so while an encoder exchange is slow, later ticks return at once instead
 * of queuing. Exceptions are logged and never stop the service.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Timers;
using SdlBase;
using static SdlBase.SdlDB;

namespace CutKeycard
{
    public class CutKeycardService : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public CutKeycardService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Logs the request file path, so the watched location shows up in the log.
            SdlDB.WriteLog(mFilename, LogType.Debug);
            SdlDB.WriteLog("API Service Started (CutKeyCard)", LogType.Debug);
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(this.Timer_Elapsed);
            timer.Interval = 5000; //miliseconds
            timer.Enabled = true;
            timer.Start();
            // Interval is in milliseconds, so 5000 is logged as "Starting 5 second timer."
            SdlDB.WriteLog("Starting " + (timer.Interval / 1000).ToString() + " second timer.", LogType.Debug);
        }

        protected override void OnStop()
        {
            SdlDB.WriteLog("API Service Stopped (CutKeyCard)", LogType.Debug);
        }

        private static int mBusy = 0;
        private static string mFilename = WebConfigManager.Download_Path + "cutkeycard.dat";
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timer ticks arrive on thread-pool threads. Exchange sets mBusy and returns its old
            // value in one step, so only one tick at a time gets past it. A tick that finds it set
            // returns without reading the file, and before the try, so only the tick that set it
            // clears it.
            if (System.Threading.Interlocked.Exchange(ref mBusy, 1) == 1)
                return;

            try
            {
                try
                {
                    int pResID = loadResID();
                    if (pResID > 0)
                        CutKeycard.CutKey(pResID);
                }
                catch (Exception ex)
                {
                    SdlDB.WriteLog(ex, LogType.Debug);
                }
            }
            catch (Exception ex)
            {
                SdlDB.WriteLog(ex, LogType.Debug);
            }
            finally
            {
                mBusy = 0;
            }
        }

        /// <summary>
        /// Returns the ID on the file's first line. "1234" gives 1234. An empty file gives 0,
        /// because ReadLine returns null and Convert.ToInt32(null) is 0. Text such as "abc" throws
        /// FormatException, which Timer_Elapsed catches. The file is deleted in finally whether or
        /// not the read worked, so each request is taken once.
        /// </summary>
        private static int loadResID()
        {
            string res_id = "0";

            try
            {
                if (File.Exists(mFilename))
                {
                    SdlDB.WriteLog("Cutting request received.", LogType.Debug);
                    using (StreamReader sr = new StreamReader(mFilename))
                    {
                        res_id = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                SdlDB.WriteLog(ex, LogType.Debug);
            }
            finally
            {
                File.Delete(mFilename);
            }

            return Convert.ToInt32(res_id);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}

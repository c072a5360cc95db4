/*
 * Runs a distributed-processing add-in inside the host, whether it was started as a processing
 * worker or to send key-ins. The constructor starts the native module, takes the job listener and
 * subscribes to reload and unload events. Run records the singleton, loads settings and picks a
 * path from the second command-line entry. SetJobId ties the instance to a job and, when asked,
 * claims this process's worker, so the job, worker, listener and native settings pointer are state
 * shared across these calls. Dispose saves settings.
 */
using System;
using Bentley.MicroStation.InteropServices;
using System.Diagnostics;
using Bentley.DistributedProcessing;

namespace Bentley.MicroStation.DistributedProcessingApp
{
    /*--------------------------------------------------------------------------------------+
    |   The "AddIn" attribute specifies the MDL task ID of the AddIn and the keyin tree. The
    |   string following the "=" specifies the task ID.
    +--------------------------------------------------------------------------------------*/
    [AddIn(MdlTaskID = "BMDP=", KeyinTree = "commands.xml", Password = "YOUR_ADDIN_PASSWORD")]
    public sealed partial class DistributedProcessingAddIn : AddIn, Bentley.DistributedProcessing.DistributedProcessingApp, IDisposable
    {
        #region Fields

        /// <summary>
        /// Assigned only in Run after the native module starts, so Instance returns null before
        /// then or if starting failed.
        /// </summary>
        static DistributedProcessingAddIn s_addInSingleton;

        /// <summary>
        /// Set by SetJobId; null when the id is empty or Job.GetJob finds nothing.
        /// </summary>
        Job m_job;
        Worker m_worker;
        /// <summary>
        /// Holds "@" followed by the quoted path from a -S or /S argument; stays null until
        /// ParseCommandLine sees one.
        /// </summary>
        string m_keyinFile = null;
        JobListener m_listener;

        /// <summary>
        /// Native settings block that Group reads from by raw byte offset.
        /// </summary>
        unsafe static distributedprocessingsettings* s_settings;

        public static bool s_sentKeyins = false;
        /// <summary>
        /// Holds the IntPtr passed to SetAbortProcessingFunction, boxed as a ValueType.
        /// </summary>
        System.ValueType m_abortProcessingFunc;

        #endregion

        #region Properties

        /*---------------------------------------------------------------------------------**//**
        * The singleton instance
        * @return the singleton instance
        +---------------+---------------+---------------+---------------+---------------+------*/
        public static DistributedProcessingAddIn Instance
            {
            get
                {
                return s_addInSingleton;
                }
            }
        public string JobId
            {
            set
                {
                // Setting the id this way also claims and starts this process's worker, unlike
                // SetPreviewJobId.
                SetJobId(value, true);
                }
            }
        public Job CurrentJob
            {
            get
                {
                return m_job;
                }
            }
        public Worker CurrentWorker
            {
            get
                {
                return m_worker;
                }
            }
        public unsafe string Group
            {
            get
                {
                // Reads a null-terminated byte string starting 8 bytes into the settings block and
                // returns null when its first byte is zero.
                return (IntPtr.Zero != (IntPtr)s_settings + 8) && (0 != *((sbyte*)s_settings + 8)) ? new string((sbyte*)s_settings + 8) : null;
                }
            }

        #endregion

        #region Constructors
        /*---------------------------------------------------------------------------------**//**
        * Constructor.
        +---------------+---------------+---------------+---------------+---------------+------*/
        DistributedProcessingAddIn(System.IntPtr mdlDescriptor) : base(mdlDescriptor)
            {
            // m_listener is assigned only when the start succeeds, and SetJobId uses it without a
            // null check.
            if (NativeModule.StartMdlApp())
                {
                m_listener = JobListener.Instance;
                }

            // A reload handled here lets a later "USER" launch pass its key-ins to this instance.
            this.ReloadEvent += new AddIn.ReloadEventHandler(DistributedProcessingAddIn_ReloadEvent);
            this.UnloadedEvent += new AddIn.UnloadedEventHandler(DistributedProcessingAddIn_UnloadedEvent);
            }
        #endregion

        /*---------------------------------------------------------------------------------**//**
        * Saves the settings when the add-in is disposed.
        +---------------+---------------+---------------+---------------+---------------+------*/
        private void ReleaseResources()
            {
            SaveSettings();
            }

        #region Overrides
        /*---------------------------------------------------------------------------------**//**
        * This method handles the startup commands.
        +---------------+---------------+---------------+---------------+---------------+------*/
        protected sealed override int Run(string[] commandLine)
            {
            // Returning here leaves s_addInSingleton unset.
            if (!NativeModule.StartMdlApp())
                {
                return -1;
                }

            s_addInSingleton = this;
            InteropInstance.m_app = this;

            // Settings load before the argument count is checked, so a one-entry command line
            // still loads them and then returns -1.
            LoadSettings();

            if (commandLine.Length < 2)
                {
                return -1;
                }

            // The second entry chooses the mode: "MS_INITAPPS" acts as a processor, "USER" sends
            // key-ins, and any other value returns 0 having done nothing more.
            if (commandLine[1] == "MS_INITAPPS")
                {
                ActAsProcessor(commandLine);
                return 0;
                }
            else if (commandLine[1] == "USER")
                {
                SendKeyinFromCommandLine(commandLine);
                return 0;
                }

            return 0;
            }

        public void SetAbortProcessingFunction(IntPtr function)
            {
            m_abortProcessingFunc = function;
            }
        public void SetPreviewJobId(string jobId)
            {
            // Passing false changes only the job, so m_worker keeps whatever it held before.
            SetJobId(jobId, false);
            }

        public void RemoveJobOutputDirectory()
            {
            Job job = this.CurrentJob;
            if (null != job)
                {
                // Does nothing when no job is set.
                Util.RemoveJobOutputDirectory(job.Id);
                }
            }

        #endregion

        #region Event Handlers

        void DistributedProcessingAddIn_ReloadEvent(AddIn sender, AddIn.ReloadEventArgs args)
            {
            // The length check keeps index 1 in range on a bare reload.
            if (args.CommandLine.Length > 1 && args.CommandLine[1] == "USER")
                {
                SendKeyinFromCommandLine(args.CommandLine);
                }
            }
        #endregion

        /// <summary>
        /// Reads the keyin file and the job id from the command line arguments
        /// </summary>
        /// <param name="commandLineArgs"></param>
        private void ParseCommandLine(string[] commandLineArgs)
            {
            if (null != commandLineArgs)
                {
                for (int i = 0; i < commandLineArgs.Length; ++i)
                    {
                    // Later matching arguments overwrite earlier ones; for example "-SC:\My
                    // Files\k.txt" sets m_keyinFile to @"C:\My Files\k.txt" in quotes, and "-I42"
                    // sets JobId to "42", which also claims a worker.
                    if (commandLineArgs[i].StartsWith("-S") || commandLineArgs[i].StartsWith("/S"))
                        {
                        // Need to enclose keyin file name in quotes since it may contain spaces
                        m_keyinFile = "@\"" + commandLineArgs[i].Substring(2) + "\"";
                        }
                    else if (commandLineArgs[i].StartsWith("-I") || commandLineArgs[i].StartsWith("/I"))
                        {
                        JobId = commandLineArgs[i].Substring(2);
                        }
                    }
                }
            }

        void SetJobId(string jobId, bool setWorker)
            {
            // Only String.Empty takes this path; a null id still goes to Job.GetJob, and m_worker
            // and the cancel handler stay as they were.
            if (jobId == String.Empty)
                {
                m_job = null;
                return;
                }

            m_job = Job.GetJob(jobId);
            // The cancel handler is detached before it is attached, so setting the id more than
            // once leaves it attached once.
            m_listener.Canceled -= new JobCanceledEventHandler(DistributedProcessingAddIn_JobCanceledEventHandler);
            m_listener.Canceled += new JobCanceledEventHandler(DistributedProcessingAddIn_JobCanceledEventHandler);

            if (setWorker)
                {
                m_worker = null;
                if (null != m_job)
                    {
                    // The worker is looked up by machine name and process id, so each host process
                    // claims its own entry.
                    m_worker = m_job.GetWorker(Environment.MachineName, Process.GetCurrentProcess().Id);
                    }

                // When the job is not found, no worker is claimed or marked running.
                if (null != m_worker)
                    {
                    m_worker.Status = WorkerStatus.Running;
                    }
                }
            }

        /// <summary>
        /// Opens the monitor
        /// </summary>
        /// <param name="args"></param>
        public static void OpenMonitor(string args)
            {
            // The monitor opens only when the shared directory validates.
            if (Util.ValidateSharedDirectory())
                {
                (new JobMonitor()).Show();
                }
            }

        #region Destructors

        /// <summary>
        /// With disposing false nothing is released, so settings are saved only on the explicit
        /// Dispose path.
        /// </summary>
        protected void Dispose(bool disposing)
            {
            if (disposing)
                {
                ReleaseResources();
                }
            }

        public sealed override void Dispose()
            {
            Dispose(true);
            // Cleanup already ran, so the finalizer is skipped.
            System.GC.SuppressFinalize(this);
            }
        #endregion
        }
    }

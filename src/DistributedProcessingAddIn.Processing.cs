/*
 * Keeps the add-in's native settings block in unmanaged memory, mirrored byte for byte to a
 * .settings file beside the assembly, and reacts to the host's command line and events.
 * LoadSettings allocates the block once and fills it from the file. SaveSettings writes it back,
 * but only after LoadSettings has run. ActAsProcessor and SendKeyinFromCommandLine send a keyin
 * taken from the command line and set s_sentKeyins. The unload and job-canceled handlers move the
 * current worker's status, and the cancel handler also calls the registered native abort function.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Bentley.MicroStation.InteropServices;
using Bentley.DistributedProcessing;

namespace Bentley.MicroStation.DistributedProcessingApp
{
    public sealed partial class DistributedProcessingAddIn
    {
        /// <summary>
        /// The path is the assembly path with its extension swapped, so X.dll gives X.settings; the
        /// tests build the same path to seed and read the file.
        /// </summary>
        static readonly string s_settingsFile = Path.ChangeExtension(typeof(DistributedProcessingAddIn).Assembly.Location, ".settings");

        /// Fills the settings block from the file; zero past its end.
        unsafe void LoadSettings()
            {
            // A fresh buffer starts all zero: with a 264-byte struct and an 11-byte file, bytes 0
            // to 10 come from the file and 11 to 263 stay zero.
            byte[] bytes = new byte[sizeof(distributedprocessingsettings)];
            // Allocated only on the first call; later loads reuse the same pointer and overwrite
            // its contents in place.
            if (null == s_settings)
                {
                s_settings = (distributedprocessingsettings*)Marshal.AllocHGlobal(bytes.Length);
                }
            if (File.Exists(s_settingsFile))
                {
                byte[] file = File.ReadAllBytes(s_settingsFile);
                // A longer file is cut to the struct size, and a shorter one fills only its own
                // length.
                Array.Copy(file, bytes, Math.Min(file.Length, bytes.Length));
                }
            // The whole buffer is copied every time, so a shorter or missing file also clears
            // values left by an earlier load.
            Marshal.Copy(bytes, 0, (IntPtr)s_settings, bytes.Length);
            }

        unsafe void SaveSettings()
            {
            // Without a prior LoadSettings there is no block, and no file is written.
            if (null != s_settings)
                {
                byte[] bytes = new byte[sizeof(distributedprocessingsettings)];
                Marshal.Copy((IntPtr)s_settings, bytes, 0, bytes.Length);
                // Always writes exactly the struct size, so an 11-byte file that was loaded is
                // saved as 264 bytes with zero padding.
                File.WriteAllBytes(s_settingsFile, bytes);
                }
            }

        /// Claims the command line's worker and sends its keyin file.
        void ActAsProcessor(string[] commandLine)
            {
            ParseCommandLine(commandLine);
            // m_keyinFile is read only after parsing; if it stays null, nothing is sent and
            // s_sentKeyins keeps its value.
            if (null != m_keyinFile)
                {
                Keyins.Send(m_keyinFile);
                s_sentKeyins = true;
                }
            }

        /// Sends the arguments after the mode as one keyin.
        void SendKeyinFromCommandLine(string[] commandLine)
            {
            // Elements 0 and 1 are the add-in path and mode: {path, "USER", "first", "keyin"}
            // sends "first keyin", while two or fewer elements send nothing.
            if (commandLine.Length > 2)
                {
                Keyins.Send(String.Join(" ", commandLine, 2, commandLine.Length - 2));
                s_sentKeyins = true;
                }
            }

        void DistributedProcessingAddIn_UnloadedEvent(AddIn sender, AddIn.UnloadedEventArgs args)
            {
            // Only a Running worker becomes Finished, so a Waiting or Canceled worker keeps its
            // status on unload.
            if (null != m_worker && WorkerStatus.Running == m_worker.Status)
                {
                m_worker.Status = WorkerStatus.Finished;
                }
            }

        void DistributedProcessingAddIn_JobCanceledEventHandler(string jobId)
            {
            // Notices for any other job id are ignored.
            if (null != m_job && jobId == m_job.Id)
                {
                if (null != m_worker)
                    {
                    m_worker.Status = WorkerStatus.Canceled;
                    }
                if (null != m_abortProcessingFunc)
                    {
                    // The native pointer is wrapped as a delegate and called at once, on whichever
                    // thread raised the cancel event.
                    Marshal.GetDelegateForFunctionPointer<AbortProcessingFunc>((IntPtr)m_abortProcessingFunc)();
                    }
                }
            }
        }
    }

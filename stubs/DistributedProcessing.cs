// Small replacement for the distributed processing library, on files in DP_SHARED_DIR: a job is
// <shared>/<job id>/; a worker, the file <machine name>.<process id> in it holding its status;
// output, <shared>/<job id>/output/; a file <shared>/<job id>.canceled cancels the job.
using System;
using System.IO;
using System.Windows.Forms;

namespace Bentley.DistributedProcessing
{
    public interface DistributedProcessingApp
    {
        }

    public enum WorkerStatus { Waiting, Running, Finished, Canceled }

    public delegate void JobCanceledEventHandler(string jobId);

    public static class Util
    {
        public static string SharedDirectory
            {
            get
                {
                return Environment.GetEnvironmentVariable("DP_SHARED_DIR") ?? "";
                }
            }

        public static bool ValidateSharedDirectory()
            {
            if (Directory.Exists(SharedDirectory))
                {
                return true;
                }
            Console.Error.WriteLine("Shared directory not found: " + SharedDirectory);
            return false;
            }

        public static void RemoveJobOutputDirectory(string jobId)
            {
            string output = Path.Combine(SharedDirectory, jobId, "output");
            if (Directory.Exists(output))
                {
                Directory.Delete(output, true);
                }
            }
        }

    public class Job
    {
        public string Id { get; private set; }

        public static Job GetJob(string jobId)
            {
            return Directory.Exists(Path.Combine(Util.SharedDirectory, jobId)) ? new Job { Id = jobId } : null;
            }

        public Worker GetWorker(string machineName, int processId)
            {
            string file = Path.Combine(Util.SharedDirectory, Id, machineName + "." + processId);
            return File.Exists(file) ? new Worker { m_file = file } : null;
            }
        }

    public class Worker
    {
        internal string m_file;

        public WorkerStatus Status
            {
            get
                {
                return (WorkerStatus)Enum.Parse(typeof(WorkerStatus), File.ReadAllText(m_file).Trim());
                }
            set
                {
                File.WriteAllText(m_file, value.ToString());
                }
            }
        }

    public class JobListener
    {
        static JobListener s_instance;
        FileSystemWatcher m_watcher;

        public event JobCanceledEventHandler Canceled;

        public static JobListener Instance
            {
            get
                {
                return s_instance ?? (s_instance = new JobListener());
                }
            }

        JobListener()
            {
            if (Directory.Exists(Util.SharedDirectory))
                {
                m_watcher = new FileSystemWatcher(Util.SharedDirectory, "*.canceled") { EnableRaisingEvents = true };
                m_watcher.Created += (sender, args) => Canceled?.Invoke(Path.GetFileNameWithoutExtension(args.Name));
                }
            }
        }

    /// Lists each job's workers with their status.
    public class JobMonitor : Form
    {
        public JobMonitor()
            {
            Text = "Job Monitor";
            ListBox list = new ListBox { Dock = DockStyle.Fill };
            foreach (string job in Directory.GetDirectories(Util.SharedDirectory))
                {
                foreach (string file in Directory.GetFiles(job))
                    {
                    list.Items.Add(Path.GetFileName(job) + " " + Path.GetFileName(file) + " " + File.ReadAllText(file));
                    }
                }
            Controls.Add(list);
            }
        }
    }

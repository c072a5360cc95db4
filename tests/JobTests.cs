/*
 * Drives the add-in through the host's static Load, Unload and Keyins.Send in xUnit facts against
 * a temporary shared directory. The facts check worker status files, echoed keyins, the monitor
 * window, cancel handling, preview jobs and the settings file. Each fact's constructor points
 * DP_SHARED_DIR at that directory and captures console output. Dispose unloads any add-in still
 * loaded, so the next fact's Load creates a new instance instead of raising the reload event.
 * MakeJob builds a job folder holding an output folder and a Waiting status file named after this
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Bentley.MicroStation;
using Bentley.MicroStation.DistributedProcessingApp;
using Bentley.MicroStation.InteropServices;
using Xunit;

/// One class, as the jobs share the host's one add-in.
public class JobTests : IDisposable
{
    /// <summary>
    /// Static, so a single directory serves the whole run; each fact uses its own job id, so the
    /// job folders do not collide.
    /// </summary>
    static readonly string s_shared = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    static readonly string s_addIn = typeof(DistributedProcessingAddIn).Assembly.Location;
    /// <summary>
    /// Machine name, a dot and the process id: the worker file name the add-in in this process
    /// looks up.
    /// </summary>
    static readonly string s_workerName = Environment.MachineName + "." + Process.GetCurrentProcess().Id;
    /// <summary>
    /// A new writer per fact; Console.SetOut in the constructor sends the host's keyin echoes here
    /// for Contains checks.
    /// </summary>
    readonly StringWriter m_out = new StringWriter();

    public JobTests()
        {
        Environment.SetEnvironmentVariable("DP_SHARED_DIR", s_shared);
        Console.SetOut(m_out);
        }

    public void Dispose()
        {
        // Some facts unload the add-in themselves and leave Loaded null, and Unload would then
        // fail on a null Loaded.
        if (null != AddIn.Loaded)
            {
            AddIn.Unload();
            }
        }

    /// Returns this process's Waiting worker in a new job.
    static string MakeJob(string jobId)
        {
        // Creating the output folder also creates the job folder, whose existence is what makes a
        // job id resolve.
        Directory.CreateDirectory(Path.Combine(s_shared, jobId, "output"));
        string worker = Path.Combine(s_shared, jobId, s_workerName);
        File.WriteAllText(worker, "Waiting");
        return worker;
        }

    [Fact]
    public void WorkerStartClaimsOwnWorkerOnly()
        {
        string worker = MakeJob("start");
        Assert.Equal(0, AddIn.Load(s_addIn, "MS_INITAPPS", "/S/tmp/a b.txt", "-Istart"));
        Assert.Equal("Running", File.ReadAllText(worker));
        Assert.Contains("keyin: @\"/tmp/a b.txt\"", m_out.ToString());

        // The file is reset to Waiting, then an unknown job id is set, and the worker must stay
        // untouched.
        File.WriteAllText(worker, "Waiting");
        DistributedProcessingAddIn.Instance.JobId = "unknown";
        Assert.Equal("Waiting", File.ReadAllText(worker));
        }

    [Fact]
    public void WorkerEndFinishesRunningWorker()
        {
        string worker = MakeJob("end");
        AddIn.Load(s_addIn, "MS_INITAPPS", "-Iend");
        // Unload raises UnloadedEvent before Dispose, which turns the Running worker into
        // Finished.
        AddIn.Unload();
        Assert.Equal("Finished", File.ReadAllText(worker));
        }

    [Fact]
    public void UserLoadAndReloadSendKeyins()
        {
        AddIn.Load(s_addIn, "USER", "first", "keyin");
        // A second load while one is loaded goes through the reload event, and it must still send
        // its trailing words as a keyin.
        Keyins.Send("load " + s_addIn + " second keyin");
        Assert.Contains("keyin: first keyin", m_out.ToString());
        Assert.Contains("keyin: second keyin", m_out.ToString());
        }

    [Fact]
    public void MonitorListsWorkersOrReportsMissingDirectory()
        {
        MakeJob("monitor");
        AddIn.Load(s_addIn, "USER");
        Keyins.Send("DISTRIBUTEDPROCESSING MONITOR");
        // Single fails if the keyin opened no window titled Job Monitor, or more than one.
        Form monitor = Application.OpenForms.Cast<Form>().Single(f => "Job Monitor" == f.Text);
        // Each list entry is the job name, the worker file name and the file's text, so MakeJob's
        // file shows as "monitor <machine>.<pid> Waiting".
        Assert.Contains("monitor " + s_workerName + " Waiting", monitor.Controls.OfType<ListBox>().Single().Items.Cast<string>());
        monitor.Close();

        StringWriter error = new StringWriter();
        Console.SetError(error);
        // A shared path that does not exist must produce the shared-directory error on standard
        // error and open no form.
        Environment.SetEnvironmentVariable("DP_SHARED_DIR", s_shared + "-missing");
        Keyins.Send("DISTRIBUTEDPROCESSING MONITOR");
        Assert.Contains("Shared directory not found", error.ToString());
        Assert.Empty(Application.OpenForms);
        }

    [Fact]
    public void CancelAbortsOnceAfterIdSetTwice()
        {
        string worker = MakeJob("cancel");
        int aborts = 0;
        // Interlocked is needed because the cancel notice comes from a FileSystemWatcher event,
        // which runs on a thread-pool thread.
        AbortProcessingFunc abort = () => Interlocked.Increment(ref aborts);
        AddIn.Load(s_addIn, "MS_INITAPPS", "-Icancel");
        // The job id is set a second time after load, and the fact expects one abort in total, not
        // one per set.
        DistributedProcessingAddIn.Instance.JobId = "cancel";
        DistributedProcessingAddIn.Instance.SetAbortProcessingFunction(Marshal.GetFunctionPointerForDelegate(abort));
        // The name without its extension, "cancel", is the job id the listener reports.
        File.WriteAllText(Path.Combine(s_shared, "cancel.canceled"), "");
        // Waits up to 5 s for the first abort, then 300 ms more so that a second call would be
        // counted before the check.
        SpinWait.SpinUntil(() => 0 != aborts, 5000);
        Thread.Sleep(300);
        Assert.Equal(1, aborts);
        Assert.Equal("Canceled", File.ReadAllText(worker));
        }

    [Fact]
    public void PreviewLeavesWorkerAndRemovesOutput()
        {
        string worker = MakeJob("preview");
        AddIn.Load(s_addIn, "USER");
        DistributedProcessingAddIn addIn = DistributedProcessingAddIn.Instance;
        // A preview id sets CurrentJob without claiming the worker, so the file still reads
        // Waiting.
        addIn.SetPreviewJobId("preview");
        Assert.Equal("preview", addIn.CurrentJob.Id);
        Assert.Equal("Waiting", File.ReadAllText(worker));
        addIn.RemoveJobOutputDirectory();
        Assert.False(Directory.Exists(Path.Combine(s_shared, "preview", "output")));
        // An empty id clears CurrentJob to null.
        addIn.SetPreviewJobId("");
        Assert.Null(addIn.CurrentJob);
        }

    [Fact]
    public void SettingsGiveGroupAndAreSaved()
        {
        string settings = Path.ChangeExtension(s_addIn, ".settings");
        // Eleven bytes; the fact expects Group to read "grp", the text after the first 8 bytes.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes("12345678grp");
        File.WriteAllBytes(settings, bytes);
        AddIn.Load(s_addIn, "USER");
        Assert.Equal("grp", DistributedProcessingAddIn.Instance.Group);
        // The file is deleted before Unload, so the bytes read back can only come from
        // SaveSettings.
        File.Delete(settings);
        AddIn.Unload();
        // 11 bytes in and 264 out: 253 zero bytes pad the saved block to the struct size.
        Assert.Equal(bytes.Concat(new byte[264 - bytes.Length]), File.ReadAllBytes(settings));

        // With no file, the block loads all zero, and the fact expects Group to be null.
        File.Delete(settings);
        AddIn.Load(s_addIn, "USER");
        Assert.Null(DistributedProcessingAddIn.Instance.Group);
        }
    }

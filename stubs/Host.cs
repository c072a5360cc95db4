// Stand-in for the CAD host: loads one add-in, runs its keyins and windows.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Bentley.MicroStation.InteropServices;

namespace Bentley.MicroStation
{
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID, KeyinTree, Password;
        }

    public abstract class AddIn : IDisposable
    {
        public delegate void ReloadEventHandler(AddIn sender, ReloadEventArgs args);
        public delegate void UnloadedEventHandler(AddIn sender, UnloadedEventArgs args);
        public class ReloadEventArgs
        {
            public string[] CommandLine;
            }
        public class UnloadedEventArgs
        {
            }

        public event ReloadEventHandler ReloadEvent;
        public event UnloadedEventHandler UnloadedEvent;

        /// The one loaded add-in
        public static AddIn Loaded;

        protected AddIn(IntPtr mdlDescriptor)
            {
            }

        protected abstract int Run(string[] commandLine);

        public virtual void Dispose()
            {
            }

        /// Runs the add-in at path, or raises its reload event when one is loaded.
        public static int Load(string path, string mode, params string[] args)
            {
            string[] commandLine = new[] { path, mode }.Concat(args).ToArray();
            if (null != Loaded)
                {
                Loaded.ReloadEvent?.Invoke(Loaded, new ReloadEventArgs { CommandLine = commandLine });
                return 0;
                }
            Type type = Assembly.LoadFrom(path).GetTypes().First(t => t.IsSubclassOf(typeof(AddIn)));
            Loaded = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            return Loaded.Run(commandLine);
            }

        public static void Unload()
            {
            Loaded.UnloadedEvent?.Invoke(Loaded, new UnloadedEventArgs());
            Loaded.Dispose();
            Loaded = null;
            }

        /// Host.exe ADDIN MODE [ARGS...]; reads keyins until "exit".
        static void Main(string[] args)
            {
            Load(args[0], args[1], args.Skip(2).ToArray());
            SynchronizationContext ui = new WindowsFormsSynchronizationContext();
            new Thread(() =>
                {
                string keyin;
                while (null != (keyin = Console.ReadLine()) && "exit" != keyin)
                    {
                    ui.Send(k => Keyins.Send((string)k), keyin);
                    }
                ui.Post(x => Application.ExitThread(), null);
                }) { IsBackground = true }.Start();
            Application.Run();
            Unload();
            }
        }
    }

namespace Bentley.MicroStation.InteropServices
{
    public static class Keyins
    {
        /// Runs "load PATH ARGS..." or a keyin of the add-in's tree; echoes the host's own.
        public static void Send(string keyin)
            {
            string[] words = keyin.Split(' ');
            if ("load" == words[0] && words.Length > 1)
                {
                AddIn.Load(words[1], "USER", words.Skip(2).ToArray());
                return;
                }
            if (null != AddIn.Loaded)
                {
                Assembly assembly = AddIn.Loaded.GetType().Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(AddIn.Loaded.GetType().GetCustomAttribute<AddInAttribute>().KeyinTree))
                    {
                    foreach (XElement element in XDocument.Load(stream).Descendants("Keyin"))
                        {
                        string name = (string)element.Attribute("Name");
                        string function = (string)element.Attribute("Function");
                        if (keyin.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                            {
                            int dot = function.LastIndexOf('.');
                            assembly.GetType(function.Substring(0, dot)).GetMethod(function.Substring(dot + 1)).Invoke(null, new object[] { keyin.Substring(name.Length).Trim() });
                            return;
                            }
                        }
                    }
                }
            Console.WriteLine("keyin: " + keyin);
            }
        }
    }

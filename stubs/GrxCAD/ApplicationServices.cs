// Stand-in for the host CAD's .NET API (GrxCAD.ApplicationServices, GrxCAD.Windows), written for
// the calls this plug-in makes: one open document, the menu groups, system variables and a command
// line on standard input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GcadVbaLib;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Windows;

namespace GrxCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly GcadApplicationImpl acadApplication = new GcadApplicationImpl();
        private static readonly Window mainWindow = new Window(IntPtr.Zero);
        private static LineSource lineSource;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The COM application object; cast it to GcadApplication.</summary>
        public static object AcadApplication => acadApplication;

        public static Version Version { get; } = new Version(20, 1);

        public static Window MainWindow => mainWindow;

        /// <summary>Loads a menu file as a menu group named after the file, in capitals.</summary>
        public static void LoadPartialMenu(string file)
        {
            if (!File.Exists(file))
            {
                throw new System.Exception("eFileNotFound: " + file);
            }
            string name = file.Substring(Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/')) + 1);
            name = name.Substring(0, name.LastIndexOf('.'));
            acadApplication.Groups.Add(new MenuGroupImpl(name.ToUpperInvariant(), file));
        }

        /// <summary>Unloads the menu group loaded from the file; false when none was.</summary>
        public static bool UnloadPartialMenu(string file)
        {
            return acadApplication.Groups.Remove(file);
        }

        public static DialogResult ShowModalDialog(IntPtr owner, Form form)
        {
            return form.ShowDialog();
        }

        /// <summary>ROAMABLEROOTPREFIX, the one variable asked for: a folder under this user's application data.</summary>
        public static object GetSystemVariable(string name)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CAD", "R1");
            return root + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The stand-in host's command line: the next line of standard input (Console.In), or null
        /// at the end of input. The WinForms message loop keeps turning while it waits.
        /// </summary>
        public static string ReadLine()
        {
            TextReader input = Console.In;
            if (lineSource == null || !ReferenceEquals(lineSource.Reader, input))
            {
                // Console.In was replaced (Console.SetIn): lines queued from the old reader are dropped.
                lineSource = new LineSource(input);
            }
            return lineSource.Next();
        }

        /// <summary>Reads lines of one reader on a background thread into a queue.</summary>
        private sealed class LineSource
        {
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            internal LineSource(TextReader reader)
            {
                Reader = reader;
                var thread = new Thread(ReadAll) { IsBackground = true, Name = "Stand-in command line" };
                thread.Start();
            }

            internal TextReader Reader { get; }

            internal string Next()
            {
                string line;
                while (!lines.IsCompleted)
                {
                    if (lines.TryTake(out line, 20))
                    {
                        return line;
                    }
                    System.Windows.Forms.Application.DoEvents();
                }
                return null;
            }

            private void ReadAll()
            {
                string line;
                while ((line = Reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }
        }
    }

    public sealed class DocumentCollection
    {
        private readonly Document active = new Document(new Database(true, false));

        internal DocumentCollection()
        {
        }

        public Document MdiActiveDocument => active;
    }

    public sealed class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        /// <summary>Queues a command string; the stand-in runs none (zooming is a display matter).</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace GrxCAD.Windows
{
    public sealed class Window
    {
        internal Window(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}

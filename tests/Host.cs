/*
 * Hosts the plug-in for the tests on one STA thread that drains a queue of actions, next to a
 * background HTTP listener serving the catalogue folder. Run posts an action to that thread,
 * redirects the console around it and loads the plug-in on first use with a config naming the
 * listener's URL. It then rethrows any failure on the calling thread. The other helpers read or
 * write the active document's database or drive Windows Forms windows, and are called from inside
 * Run actions. Parallel test runs are disabled because all tests share this thread, the document
 * and config.ini.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using acad_mivovo;
using GrxCAD.DatabaseServices;
using GrxCAD.Runtime;
using Cad = GrxCAD.ApplicationServices.Application;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plug-in as the host runs it: loaded once, on one UI thread, with the catalogue stand-in
    /// served by a server on 127.0.0.1.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// This queue has one consumer, and Run waits for each item, so actions execute one at a
        /// time in posting order.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// This flag is only touched inside queued actions, which all run on the one consumer
        /// thread.
        /// </summary>
        private static bool loaded;

        public static readonly string PluginDir = Path.GetDirectoryName(typeof(App).Assembly.Location);
        public static readonly string CatalogDir = FindCatalog(AppDomain.CurrentDomain.BaseDirectory);
        public static string CatalogUrl;
        public static StringWriter Output;

        static Host()
        {
            // The thread uses an STA apartment for Windows Forms and COM. It is a background
            // thread, so it does not keep the test process alive.
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            StartCatalog();
        }

        /// <summary>
        /// Climbs parent folders from the test output folder until one contains stubs/catalog.
        /// </summary>
        private static string FindCatalog(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs", "catalog")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, "stubs", "catalog");
        }

        /// <summary>
        /// Serves the catalogue folder: a folder answers with an HTML list of links, a file with its bytes.
        /// </summary>
        private static void StartCatalog()
        {
            var listener = new HttpListener();
            // The port lies in 20000–39999, because the upper bound of Next is exclusive.
            int port = new Random().Next(20000, 40000);
            CatalogUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(CatalogUrl);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The unescaped URL path, with its slashes trimmed, is taken relative to the
                    // catalogue folder. For example, /detail/detail.zip maps to
                    // CatalogDir/detail/detail.zip.
                    string path = Path.Combine(CatalogDir, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/'));
                    byte[] body;
                    if (Directory.Exists(path))
                    {
                        context.Response.ContentType = "text/html";
                        // Hrefs are built under the request path with a single trailing slash. A
                        // request for /cadastre therefore lists links such as
                        // /cadastre/aktualizace.zip.
                        string folder = context.Request.Url.AbsolutePath.TrimEnd('/') + "/";
                        body = System.Text.Encoding.UTF8.GetBytes("<html><body>" + string.Concat(Directory.GetFiles(path).OrderBy(f => f)
                            .Select(f => $"<a href=\"{folder}{Path.GetFileName(f)}\">{Path.GetFileName(f)}</a>")) + "</body></html>");
                    }
                    else
                    {
                        // Any path that is not a folder is read as a file and sent as a zip.
                        context.Response.ContentType = "application/zip";
                        body = File.ReadAllBytes(path);
                    }
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static string Config
        {
            // Run loads this config on first use, and tests that load a different config reload
            // this one before they end.
            get { return $"[Settings]\nLanguage=cs\nCatalogUrl={CatalogUrl}\n"; }
        }

        /// <summary>
        /// Writes config.ini beside the plug-in and loads it, as the host does at start.
        /// </summary>
        public static void Load(string config)
        {
            // The plug-in reads config.ini from its own folder during Initialize, so the file is
            // written first.
            File.WriteAllText(Path.Combine(PluginDir, "config.ini"), config);
            ((IExtensionApplication)new App()).Initialize();
        }

        /// <summary>
        /// Runs the action on the UI thread with the given command-line input; returns the command line's output.
        /// </summary>
        public static string Run(string input, Action action)
        {
            string output = null;
            ExceptionDispatchInfo error = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                TextWriter console = Console.Out;
                var writer = Output = new StringWriter();
                // The command's prompts read from this reader, one answer per line.
                Console.SetIn(new StringReader(input));
                Console.SetOut(writer);
                try
                {
                    if (!loaded)
                    {
                        Load(Config);
                        loaded = true;
                    }
                    action();
                }
                catch (Exception ex)
                {
                    // Capturing the exception keeps its original stack trace when it is rethrown
                    // on the test thread.
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    Console.SetOut(console);
                    output = writer.ToString();
                    done.Set();
                }
            });
            // The test thread blocks until the action has finished, whether or not it failed.
            done.Wait();
            error?.Throw();
            return output;
        }

        /// <summary>
        /// Keeps the message loop turning until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                // DoEvents lets the browser and timers progress on the UI thread while it waits
                // here, so WaitFor is meant to run inside a Run action.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Handles each window that matches when it shows; modal dialogs block, so the test closes them.
        /// </summary>
        public static void OnForm(Func<Form, bool> match, Action<Form> handle)
        {
            // A Forms timer ticks on the UI thread, including inside a modal dialog's message
            // loop, so it reaches dialogs opened by a blocking call.
            var timer = new System.Windows.Forms.Timer() { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form != null)
                {
                    // The timer is disposed before handling, so each OnForm call handles at most
                    // one form.
                    timer.Dispose();
                    handle(form);
                }
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // The search covers nested controls, and indexing [0] throws when nothing matches.
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static Database Db
        {
            get { return Cad.DocumentManager.MdiActiveDocument.Database; }
        }

        /// <summary>
        /// The entities of a block record (model space by default).
        /// </summary>
        public static List<Entity> Entities(string block = null)
        {
            using (Transaction tx = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tx.GetObject(Db.BlockTableId, OpenMode.ForRead);
                // A null block name selects model space.
                var btr = (BlockTableRecord)tx.GetObject(bt[block ?? BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return btr.Cast<ObjectId>().Select(id => (Entity)tx.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        public static T Open<T>(ObjectId id) where T : DBObject
        {
            using (Transaction tx = Db.TransactionManager.StartTransaction())
            {
                return (T)tx.GetObject(id, OpenMode.ForRead);
            }
        }

        public static ObjectId Add(Entity entity)
        {
            using (Transaction tx = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tx.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId id = ms.AppendEntity(entity);
                // The entity is registered with the transaction and committed, so it stays in the
                // current space after the transaction is disposed.
                tx.AddNewlyCreatedDBObject(entity, true);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// A copy of a catalogue sample's files in a new folder: its name to its path.
        /// </summary>
        public static Dictionary<string, string> Unzip(string sample)
        {
            // Each call uses a new GUID folder, so repeated unzips of one sample never collide.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var zip = Ionic.Zip.ZipFile.Read(Path.Combine(CatalogDir, sample)))
            {
                zip.ExtractAll(dir);
            }
            return Directory.GetFiles(dir).ToDictionary(f => Path.GetFileName(f), f => f);
        }
    }
}

// The host's part, and no more: loads the plug-in, calls Initialize, runs the [CommandMethod]
// named by each line of standard input (the WinForms message loop turns while it waits), prints
// the drawing on _list, and calls Terminate at quit or at the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.Runtime;

namespace Example
{
    public static class Program
    {
        public static int Main()
        {
            // The plug-in DLL must sit in the host's base directory, and LoadFrom throws if it is
            // not there.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad_mivovo.dll"));
            // Creates the first type that implements IExtensionApplication through its
            // parameterless constructor; First throws if there is none. Initialize runs before any
            // command is collected.
            IExtensionApplication app = (IExtensionApplication)Activator.CreateInstance(
                plugin.GetTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t)));
            app.Initialize();

            // Command names match without regard to case, so "list" and "LIST" find the same
            // method.
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            // GetMethods without binding flags returns only public methods, inherited ones
            // included, so only public methods marked [CommandMethod] become commands.
            foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods()))
            {
                var attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                if (attribute != null)
                {
                    // If two methods share a GlobalName, the one found later replaces the earlier
                    // one.
                    commands[attribute.GlobalName] = method;
                }
            }

            Console.Write("\nCommand: ");
            string line;
            // A null line from ReadLine ends the loop just like "quit". "quit" is compared
            // case-sensitively after trimming, unlike command names.
            while ((line = Application.ReadLine()) != null && line.Trim() != "quit")
            {
                string name = line.Trim();
                MethodInfo method;
                // The built-in listing is checked first, so it takes precedence over a plug-in
                // command with the same name, and it matches only the exact lower-case text.
                if (name == "_list")
                {
                    List(Application.DocumentManager.MdiActiveDocument.Database);
                }
                else if (commands.TryGetValue(name, out method))
                {
                    try
                    {
                        // An instance command gets a fresh object of its declaring type on every
                        // call, so instance fields keep nothing between calls. Static commands are
                        // invoked without a target, and no command receives arguments.
                        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Reflection wraps a command's own exception in TargetInvocationException.
                        // Printing the inner exception shows the command's error and keeps the
                        // prompt loop running.
                        Console.WriteLine("\n" + ex.InnerException);
                    }
                }
                else if (name.Length > 0)
                {
                    // Blank lines fall through every branch and just show the prompt again.
                    Console.WriteLine("Unknown command \"" + name + "\".");
                }
                Console.Write("\nCommand: ");
            }
            // Runs on "quit" and at end of input, but not if an exception escapes the loop.
            app.Terminate();
            return 0;
        }

        /// <summary>
        /// Layers, blocks with their entities, then model space with attributes and parcel ids.
        /// </summary>
        private static void List(Database db)
        {
            // One read-only transaction covers the whole listing; committing closes it normally.
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in layers)
                {
                    var layer = (LayerTableRecord)tx.GetObject(id, OpenMode.ForRead);
                    Console.WriteLine("LAYER " + layer.Name + " color " + layer.Color + " lineweight " + layer.LineWeight);
                }
                var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in blocks)
                {
                    var block = (BlockTableRecord)tx.GetObject(id, OpenMode.ForRead);
                    // Lists model space and ordinary block definitions; other layouts such as
                    // paper space are skipped.
                    if (block.Name == BlockTableRecord.ModelSpace || !block.IsLayout)
                    {
                        Console.WriteLine("BLOCK " + block.Name);
                        foreach (ObjectId entityId in block)
                        {
                            // Each object in a listed block is cast to Entity before it is
                            // printed.
                            ListEntity(tx, (Entity)tx.GetObject(entityId, OpenMode.ForRead));
                        }
                    }
                }
                tx.Commit();
            }
        }

        private static void ListEntity(Transaction tx, Entity entity)
        {
            // Stays empty unless the entity has an extension dictionary holding a "parcel"
            // Xrecord.
            string parcel = string.Empty;
            if (entity.ExtensionDictionary != ObjectId.Null)
            {
                var dictionary = (DBDictionary)tx.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
                if (dictionary.Contains("parcel"))
                {
                    var xrec = (Xrecord)tx.GetObject(dictionary.GetAt("parcel"), OpenMode.ForRead);
                    // Joins the Xrecord values with commas, e.g. values 123 and 45 give "
                    // parcel=123,45".
                    parcel = " parcel=" + string.Join(",", xrec.Data.Cast<TypedValue>().Select(v => v.Value));
                }
            }
            Console.WriteLine("  " + entity + parcel);
            var reference = entity as BlockReference;
            if (reference != null)
            {
                // Block references also print their attributes, indented one level deeper.
                foreach (ObjectId id in reference.AttributeCollection)
                {
                    Console.WriteLine("    " + tx.GetObject(id, OpenMode.ForRead));
                }
            }
        }
    }
}

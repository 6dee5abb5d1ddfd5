// Stand-in for the host CAD's .NET API (GrxCAD.EditorInput), written for the calls this plug-in
// makes: the command line is standard output, and each prompt reads one line through
// Application.ReadLine (an entity handle, a string, or a point "x,y").
using System;
using System.Globalization;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;

namespace GrxCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel = -5002,
        Error = -5001,
        OK = 5100
    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2
    }

    [Flags]
    public enum UserInputControls
    {
        NoZeroResponseAccepted = 32
    }

    public sealed class Editor
    {
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
        }

        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        /// <summary>Writes the message to standard output.</summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(message);
        }

        /// <summary>Reads an entity handle (hex); an empty line or the end of input cancels.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            string line = Ask(options.Message);
            if (string.IsNullOrWhiteSpace(line))
            {
                return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
            }
            long.TryParse(line.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long handle);
            var entity = document.Database.FindByHandle(handle) as Entity;
            if (entity == null)
            {
                WriteMessage("\n*Invalid selection*: no entity with handle " + line + "\n");
                return new PromptEntityResult(PromptStatus.Error, ObjectId.Null);
            }
            return new PromptEntityResult(PromptStatus.OK, entity.ObjectId);
        }

        /// <summary>Reads a line; an empty one gives the default, the end of input cancels.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Message + " <" + options.DefaultValue + ">");
            if (line == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            if (!options.AllowSpaces)
            {
                // As on the host's command line, a space ends the input.
                int space = line.IndexOf(' ');
                line = space >= 0 ? line.Substring(0, space) : line;
            }
            if (line.Length == 0)
            {
                line = options.DefaultValue;
            }
            return new PromptResult(PromptStatus.OK, line);
        }

        /// <summary>
        /// Runs the jig once: its Sampler acquires a point (one line of input); unless that is
        /// cancelled or fails, Update places the entity and the result is OK.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            jig.InvokeSampler(prompts);
            if (prompts.LastStatus != PromptStatus.OK)
            {
                return new PromptResult(prompts.LastStatus, null);
            }
            ((EntityJig)jig).InvokeUpdate();
            return new PromptResult(PromptStatus.OK, null);
        }

        internal string Ask(string message)
        {
            WriteMessage(message);
            return Application.ReadLine();
        }
    }

    public abstract class PromptOptions
    {
        internal PromptOptions(string message)
        {
            Message = message;
        }

        internal string Message { get; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message)
        {
        }

        public bool AllowSpaces { get; set; }

        public bool UseDefaultValue { get; set; }

        public string DefaultValue { get; set; } = "";
    }

    public sealed class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message)
        {
        }

        public Point3d BasePoint { get; set; }

        public UserInputControls UserInputControls { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId) : base(status, null)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, null)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    /// <summary>What a jig's Sampler uses to ask for input.</summary>
    public sealed class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        internal PromptStatus LastStatus { get; private set; }

        /// <summary>Reads "x,y" or "x,y,z" (invariant culture); an empty line or the end of input cancels.</summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            PromptPointResult result = Acquire(options);
            LastStatus = result.Status;
            return result;
        }

        private PromptPointResult Acquire(JigPromptPointOptions options)
        {
            string line = editor.Ask(options.Message);
            if (string.IsNullOrWhiteSpace(line))
            {
                return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
            }
            string[] parts = line.Split(',');
            var values = new double[3];
            bool valid = parts.Length == 2 || parts.Length == 3;
            for (int i = 0; valid && i < parts.Length; i++)
            {
                valid = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
            }
            if (!valid)
            {
                editor.WriteMessage("\nInvalid point: " + line + "\n");
                return new PromptPointResult(PromptStatus.Error, Point3d.Origin);
            }
            return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values[2]));
        }
    }

    public abstract class Jig
    {
        internal Jig()
        {
        }

        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        internal SamplerStatus InvokeSampler(JigPrompts prompts)
        {
            return Sampler(prompts);
        }
    }

    /// <summary>Drags one entity: Sampler takes the input, Update moves the entity to it.</summary>
    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract bool Update();

        internal bool InvokeUpdate()
        {
            return Update();
        }
    }
}

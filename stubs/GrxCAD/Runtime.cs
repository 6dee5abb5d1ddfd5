// Stand-in for the host CAD's .NET API (GrxCAD.Runtime), written for the calls this plug-in makes.
using System;

namespace GrxCAD.Runtime
{
    /// <summary>Implemented by the plug-in; the host calls Initialize at load and Terminate at unload.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Session = 0x200000
    }

    /// <summary>Marks a method the host runs when the user types GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}

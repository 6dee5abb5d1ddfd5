// Stand-in for the host CAD's COM library (GcadVbaLib), written for the calls this plug-in makes:
// the application object and its menu groups.
using System;
using System.Collections;
using System.Collections.Generic;

namespace GcadVbaLib
{
    public interface GcadApplication
    {
        GcadMenuGroups MenuGroups { get; }
    }

    public interface GcadMenuGroups : IEnumerable
    {
    }

    public interface GcadMenuGroup
    {
        string Name { get; }
        string MenuFileName { get; }
    }

    internal sealed class GcadApplicationImpl : GcadApplication
    {
        internal readonly MenuGroupsImpl Groups = new MenuGroupsImpl();

        public GcadMenuGroups MenuGroups => Groups;
    }

    internal sealed class MenuGroupsImpl : GcadMenuGroups
    {
        private readonly List<MenuGroupImpl> groups = new List<MenuGroupImpl>();

        internal void Add(MenuGroupImpl group)
        {
            groups.Add(group);
        }

        internal bool Remove(string menuFileName)
        {
            return groups.RemoveAll(g => string.Equals(g.MenuFileName, menuFileName, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        // A snapshot, so a group can be unloaded while the groups are being enumerated.
        public IEnumerator GetEnumerator()
        {
            return groups.ToArray().GetEnumerator();
        }
    }

    internal sealed class MenuGroupImpl : GcadMenuGroup
    {
        public MenuGroupImpl(string name, string menuFileName)
        {
            Name = name;
            MenuFileName = menuFileName;
        }

        public string Name { get; }
        public string MenuFileName { get; }
    }
}

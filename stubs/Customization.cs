// Stand-in for AutoCAD's customization API (Autodesk.AutoCAD.Customization, AcCui, part of the host
// program). A customization file is kept in a plain XML form of its own:
// <CustomizationSection MenuGroup="..."><MacroGroup Name="..."><MenuMacro ElementID Name Command HelpString/>
// </MacroGroup><DoubleClickAction Name Description DxfName MacroID/></CustomizationSection>
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        /// <summary>Loads the file, or starts an empty one named after it.</summary>
        public CustomizationSection(string fileName)
        {
            CUIFileName = fileName;
            var root = File.Exists(fileName) ? XElement.Load(fileName) : null;
            MenuGroup = new MenuGroup(this, (string)root?.Attribute("MenuGroup") ?? Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant());
            foreach (var group in root?.Elements("MacroGroup") ?? new XElement[0])
            {
                var macroGroup = new MacroGroup(MenuGroup, (string)group.Attribute("Name"));
                foreach (var m in group.Elements("MenuMacro"))
                    macroGroup.MenuMacros.Add(new MenuMacro(macroGroup, (string)m.Attribute("Name"), (string)m.Attribute("Command"), (string)m.Attribute("ElementID")) { macro = { HelpString = (string)m.Attribute("HelpString") } });
                MenuGroup.MacroGroups.Add(macroGroup);
            }
            if (MenuGroup.MacroGroups.Count == 0) MenuGroup.MacroGroups.Add(new MacroGroup(MenuGroup, MenuGroup.Name));
            foreach (var a in root?.Elements("DoubleClickAction") ?? new XElement[0])
            {
                var action = new DoubleClickAction(MenuGroup, (string)a.Attribute("Name"), (string)a.Attribute("Description"), (string)a.Attribute("DxfName"), null);
                if (a.Attribute("MacroID") != null) action.DoubleClickCmd = new DoubleClickCmd(action) { MacroID = (string)a.Attribute("MacroID") };
                MenuGroup.DoubleClickActions.Add(action);
            }
            IsModified = false;
        }

        public string CUIFileName { get; private set; }
        public MenuGroup MenuGroup { get; }
        /// <summary>True once something has really changed since loading or saving.</summary>
        public bool IsModified { get; internal set; }

        /// <summary>
        /// This stub writes its own plain XML form and always returns true. AutoCAD writes a CUIx
        /// package instead.
        /// </summary>
        public bool Save()
        {
            new XElement("CustomizationSection", new XAttribute("MenuGroup", MenuGroup.Name),
                MenuGroup.MacroGroups.Select(g => new XElement("MacroGroup", new XAttribute("Name", g.Name),
                    g.MenuMacros.Select(m => new XElement("MenuMacro", new XAttribute("ElementID", m.ElementID), new XAttribute("Name", m.macro.Name ?? ""),
                        new XAttribute("Command", m.macro.Command ?? ""), new XAttribute("HelpString", m.macro.HelpString ?? ""))))),
                MenuGroup.DoubleClickActions.Cast<DoubleClickAction>().Select(a => new XElement("DoubleClickAction", new XAttribute("Name", a.Name ?? ""),
                    new XAttribute("Description", a.Description ?? ""), new XAttribute("DxfName", a.DxfName),
                    a.DoubleClickCmd == null ? null : new XAttribute("MacroID", a.DoubleClickCmd.MacroID ?? "")))).Save(CUIFileName);
            IsModified = false;
            return true;
        }

        internal void Changed<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            IsModified = true;
        }
    }

    public class MenuGroup
    {
        internal MenuGroup(CustomizationSection section, string name) { Section = section; Name = name; DoubleClickActions = new DoubleClickCollection(this); }
        internal CustomizationSection Section { get; }
        public string Name { get; }
        public List<MacroGroup> MacroGroups { get; } = new List<MacroGroup>();
        public DoubleClickCollection DoubleClickActions { get; }
    }

    public class MacroGroup
    {
        readonly MenuGroup m_menuGroup;
        internal MacroGroup(MenuGroup menuGroup, string name) { m_menuGroup = menuGroup; Name = name; }
        public string Name { get; }
        public List<MenuMacro> MenuMacros { get; } = new List<MenuMacro>();

        public MenuMacro CreateMenuMacro(string name, string command, string tag)
        {
            var menuMacro = new MenuMacro(this, name, command, tag);
            MenuMacros.Add(menuMacro);
            m_menuGroup.Section.IsModified = true;
            return menuMacro;
        }

        internal CustomizationSection Section => m_menuGroup.Section;
    }

    public class MenuMacro
    {
        internal MenuMacro(MacroGroup group, string name, string command, string elementId)
        {
            ElementID = elementId;
            macro = new Macro(group.Section) { m_name = name, m_command = command };
        }
        public string ElementID { get; }
        public Macro macro { get; }
    }

    public class Macro
    {
        readonly CustomizationSection m_section;
        internal string m_name, m_command, m_helpString;
        internal Macro(CustomizationSection section) { m_section = section; }
        public string Name { get { return m_name; } set { m_section.Changed(ref m_name, value); } }
        public string Command { get { return m_command; } set { m_section.Changed(ref m_command, value); } }
        public string HelpString { get { return m_helpString; } set { m_section.Changed(ref m_helpString, value); } }
    }

    public class DoubleClickCollection : IEnumerable
    {
        readonly MenuGroup m_menuGroup;
        readonly List<DoubleClickAction> m_actions = new List<DoubleClickAction>();
        internal DoubleClickCollection(MenuGroup menuGroup) { m_menuGroup = menuGroup; }

        public int Add(DoubleClickAction action)
        {
            m_actions.Add(action);
            m_menuGroup.Section.IsModified = true;
            return m_actions.Count - 1;
        }

        public IEnumerator GetEnumerator() => m_actions.GetEnumerator();
    }

    public class DoubleClickAction
    {
        readonly MenuGroup m_owner;
        DoubleClickCmd m_doubleClickCmd;

        public DoubleClickAction(MenuGroup owner, string name, string description, string dxfName, MenuMacro menuMacro)
        {
            m_owner = owner; Name = name; Description = description; DxfName = dxfName;
            if (menuMacro != null) m_doubleClickCmd = new DoubleClickCmd(this) { m_macroId = menuMacro.ElementID };
        }

        public string Name { get; }
        public string Description { get; }
        public string DxfName { get; }
        public DoubleClickCmd DoubleClickCmd { get { return m_doubleClickCmd; } set { m_owner.Section.Changed(ref m_doubleClickCmd, value); } }
        internal CustomizationSection Section => m_owner.Section;
    }

    public class DoubleClickCmd
    {
        readonly DoubleClickAction m_owner;
        internal string m_macroId;
        public DoubleClickCmd(DoubleClickAction owner) { m_owner = owner; }
        public string MacroID { get { return m_macroId; } set { m_owner.Section.Changed(ref m_macroId, value); } }
    }
}

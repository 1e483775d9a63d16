using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using ObdeTor.Addin.Keyboard;

namespace ObdeTor.Addin.Ribbon
{
    /// <summary>
    /// Builds the Ribbon XML from the command catalogue. Button ids are the command's
    /// catalogue id; every button shares the one "OnButton" callback.
    /// </summary>
    static class RibbonXml
    {
        public const string TabId = "ssTab";
        public const string TabLabel = "ObdeTor";

        static List<RibbonGroup> _groups;
        static string _xml;

        public static string Xml
        {
            get
            {
                // The XML is built once from Groups on first read and then reused. Later changes
                // to the group list do not reach it.
                if (_xml == null)
                {
                    _xml = Build(Groups);
                }
                return _xml;
            }
        }

        /// <summary>The groups, categories merged: "Space" and "Size" are one button each and
        /// would otherwise pad out two near-empty groups.</summary>
        public static List<RibbonGroup> Groups
        {
            get
            {
                if (_groups == null)
                {
                    // The catalogue is read and laid out once. Find, Unmapped, ImageIds and
                    // Buttons all walk this same cached list.
                    _groups = Layout(LoadCatalog());
                }
                return _groups;
            }
        }

        /// <summary>
        /// Returns the first button with this id, or null.
        /// </summary>
        public static RibbonButton Find(string controlId)
        {
            foreach (RibbonGroup g in Groups)
            {
                foreach (RibbonButton b in g.Buttons)
                {
                    if (b.Id == controlId)
                    {
                        return b;
                    }
                }
            }
            return null;
        }

        static List<CatalogCommand> LoadCatalog()
        {
            // GetManifestResourceStream returns null when no resource has exactly this name, hence
            // the explicit throw below.
            using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("commands.json"))
            {
                if (s == null)
                {
                    throw new System.InvalidOperationException("commands.json is not embedded");
                }
                // A file without a Commands array gives an empty list. Layout still adds the
                // Panel, Share and Help groups.
                return ((CatalogFile)new DataContractJsonSerializer(typeof(CatalogFile)).ReadObject(s)).Commands
                       ?? new List<CatalogCommand>();
            }
        }

        /// <summary>The groups, categories merged: "Space" and "Size" are one button each and
        /// would otherwise pad out two near-empty groups.</summary>
        static List<RibbonGroup> Layout(List<CatalogCommand> commands)
        {
            var groups = new List<RibbonGroup>();
            var byName = new Dictionary<string, RibbonGroup>(System.StringComparer.Ordinal);
            foreach (CatalogCommand c in commands)
            {
                if (c.Windows == null)
                {
                    continue;                       // no Windows key sequence, no button
                }
                string run = c.Windows.Run ?? "";   // "ObdeTorMac.NudgeRight" — last part only
                // A command whose Run is missing or empty gets no button.
                if (run.Length == 0)
                {
                    continue;
                }
                int dot = run.LastIndexOf('.');
                if (dot >= 0)
                {
                    run = run.Substring(dot + 1);
                }

                if (c.Category == "Help")
                {
                    continue;
                }

                string groupName;
                if (!MergedCategory.TryGetValue(c.Category, out groupName))
                {
                    groupName = c.Category;
                }

                RibbonGroup group;
                // Groups keep the order in which their first command appears in the catalogue.
                // Later commands of the same merged name join that existing group.
                if (!byName.TryGetValue(groupName, out group))
                {
                    // Clean("Space and Size") gives "Space_and_Size", so the group id is
                    // "ssGrp_Space_and_Size". Clean keeps only letters, digits and '_', which is
                    // why ids are written into the XML without Esc.
                    group = new RibbonGroup { Id = "ssGrp_" + Clean(groupName), Label = groupName,
                        ImageMso = RibbonIcons.ForGroup(groupName) };
                    byName[groupName] = group;
                    groups.Add(group);
                }
                // Buttons are always small and unlabelled, so the icon carries them. The id is
                // "ss_" plus the cleaned catalogue id, and Find matches on that id.
                group.Buttons.Add(new RibbonButton { Id = "ss_" + Clean(c.Id), Label = c.Name,
                    Run = run, Keys = c.Windows.Keys ?? "", Description = c.Description ?? "",
                    ImageMso = RibbonIcons.For(c.Id, c.Category),
                    Large = false, ShowLabel = false });
            }

            // The panel's own pages, placed after the Insert group.
            int insert = groups.FindIndex(g => g.Label == "Insert");
            // The Panel group goes straight after the Insert group. With no Insert group it goes
            // at the end instead, so the panel buttons always appear.
            var panelGroup = new RibbonGroup { Id = "ssGrp_Panel", Label = "Panel", ImageMso = "IconInsertFromFile" };
            panelGroup.Buttons.Add(Extra("panelQuickActions", "Quick Actions", "PanelQuickActions", "", "The panel's Quick Actions page: Swap, Select Similar, group rows or columns, Convert to Dots.", "ObjectsArrangeMenu", false));
            panelGroup.Buttons.Add(Extra("panelSymbols", "Symbols", "PanelSymbols", "", "The panel's Symbols page: tracker symbols and icon symbols, dark, light or standalone. Without the panel, the Symbols dialog.", "SymbolInsert", false));
            panelGroup.Buttons.Add(Extra("panelLines", "Lines", "PanelLines", "", "The panel's Lines page: a line with the weight, colour, dash and arrowhead you choose. Without the panel, the Lines dialog.", "ShapeStraightConnectorArrow", false));
            panelGroup.Buttons.Add(Extra("panelTextboxTable", "Textbox Table", "PanelTextboxTable", "", "The panel's Textbox Table page: a grid of text boxes with optional dividers. Without the panel, the Textbox Table dialog.", "TableInsertGallery", false));
            panelGroup.Buttons.Add(Extra("panelIcons", "Icons", "PanelIcons", "", "The panel's Icons page: business icons, recoloured, with or without a circle behind. Without the panel, the Icons dialog.", "IconInsertFromFile", false));
            panelGroup.Buttons.Add(Extra("panelShortcuts", "Shortcuts", "PanelShortcuts", "", "The panel's Shortcuts page: every keyboard shortcut. Without the panel, keys.example/shortcuts.", "NumberingGallery", false));
            groups.Insert(insert < 0 ? groups.Count : insert + 1, panelGroup);

            // This index is looked up after the Panel group has been inserted, so it is current.
            // MergedCategory["Print"] is "Deck", so Share lands right after the Deck group, or at
            // the end when there is none.
            int print = groups.FindIndex(g => g.Label == MergedCategory["Print"]);
            var shareGroup = new RibbonGroup { Id = "ssGrp_Share", Label = "Share", ImageMso = "FileSendAsAttachment" };
            shareGroup.Buttons.Add(Extra("exportToExcel", "Export to Excel", "MacExportToExcel",
                "Alt+Shift+X", "The selected text shapes as a grid in a new Excel workbook (and on the clipboard).", "FileSaveAs"));
            shareGroup.Buttons.Add(Extra("sendAs", "Send As", "MacSendAs",
                "", "The deck, or the selected slides, as PDF and/or PPTX in a new Outlook message.", "FileSendAsAttachment"));
            groups.Insert(print < 0 ? groups.Count : print + 1, shareGroup);

            var helpGroup = new RibbonGroup
            {
                Id = "ssGrp_Help", Label = "Help", ImageMso = "Help"
            };
            helpGroup.Buttons.Add(Extra("togglePane", "Panel", "MacTogglePane",
                "Ctrl+Alt+`", "Show or hide the ObdeTor panel.", "SelectionPane"));
            helpGroup.Buttons.Add(Extra("license", "License", "ActivateDeckKeys", "Ctrl+Alt+Shift+L",
                "Your licence status, Sign out, and the shortcut-counts switch.", ""));
            helpGroup.Buttons.Add(Extra("about", "About", "ShowVersion", "",
                "The add-in's version.", ""));
            // Help is always the last group. Catalogue commands in the "Help" category are skipped
            // above, so this group holds only these three buttons.
            groups.Add(helpGroup);
            return groups;
        }

        /// <summary>A ribbon button that is not a catalogue command: the panel pages and the
        /// Share and Help buttons. A button with no image is never large.</summary>
        static RibbonButton Extra(string id, string label, string run, string keys, string description, string imageMso, bool large = true)
        {
            return new RibbonButton
            {
                Id = "ss_x_" + id, Label = label, Run = run, Keys = keys, Description = description,
                ImageMso = imageMso, Large = large && imageMso.Length > 0, ShowLabel = true,
            };
        }

        static string Clean(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
                else if (c == '-' || c == ' ')
                {
                    sb.Append('_');
                }
            }
            return sb.ToString();
        }

        static readonly Dictionary<string, string> MergedCategory = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "Space", "Space and Size" }, { "Size", "Space and Size" },
            { "Arrange", "Arrange and Select" }, { "Select", "Arrange and Select" },
            { "Slides", "Deck" }, { "View", "Deck" }, { "Print", "Deck" },
        };

        static string Build(List<RibbonGroup> groups)
        {
            StringBuilder xml = new StringBuilder();
            // OnRibbonLoad here and OnButton below are Ribbon callback names. They must match the
            // methods the add-in exposes to Office by name.
            xml.Append("<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnRibbonLoad\">");
            xml.Append("<ribbon><tabs><tab id=\"").Append(TabId).Append("\" label=\"")
               .Append(Esc(TabLabel)).Append("\">");
            foreach (RibbonGroup group in groups)
            {
                xml.Append("<group id=\"").Append(group.Id).Append("\" label=\"").Append(Esc(group.Label));
                if (!string.IsNullOrEmpty(group.ImageMso))
                {
                    xml.Append("\" imageMso=\"").Append(Esc(group.ImageMso));
                }
                xml.Append("\">");
                foreach (RibbonButton b in group.Buttons)
                {
                    // With description "Copy" and keys "Ctrl+C", the supertip is
                    // "Copy\n\nShortcut: Ctrl+C". With no description it is just "Shortcut:
                    // Ctrl+C".
                    string super = b.Description;
                    if (b.Keys.Length > 0)
                    {
                        super = super + (super.Length > 0 ? "\n\n" : "") + "Shortcut: " + b.Keys;
                    }
                    xml.Append("<button id=\"").Append(b.Id).Append("\" label=\"").Append(Esc(b.Label));
                    if (!string.IsNullOrEmpty(b.ImageMso))
                    {
                        xml.Append("\" imageMso=\"").Append(Esc(b.ImageMso));
                    }
                    xml.Append("\" size=\"").Append(b.Large ? "large" : "normal")
                       .Append("\" showLabel=\"").Append(b.ShowLabel ? "true" : "false")
                       // The label, with the shortcut beside it.
                       .Append("\" screentip=\"").Append(Esc(b.Label + (b.Keys.Length > 0 ? " (" + b.Keys + ")" : "")))
                       .Append("\" supertip=\"").Append(Esc(super)).Append("\" onAction=\"OnButton\"/>");
                }
                xml.Append("</group>");
            }
            xml.Append("</tab></tabs></ribbon></customUI>");
            return xml.ToString();
        }

        static string Esc(string s)
        {
            // The XML attribute delimiter " is escaped; a " in an attribute value would otherwise
            // end the attribute and swallow the rest of the customUI document.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("\n", "&#10;");
        }

        /// <summary>Every button whose callback is not a routed command, as "id=run" pairs
        /// joined by ';' — the assertion that keeps the Ribbon and the keyboard one set.</summary>
        public static string Unmapped()
        {
            var sb = new StringBuilder();
            foreach (RibbonGroup g in Groups)
            {
                foreach (RibbonButton b in g.Buttons)
                {
                    // A button whose Run has no routed command is listed. An empty result means
                    // every Ribbon button has a keyboard route.
                    if (Router.Find(b.Run) == null)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(';');
                        }
                        sb.Append(b.Id).Append('=').Append(b.Run);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Every built-in icon the Ribbon asks for — each group's plus each button's —
        /// sorted and joined by ';' with duplicates removed.</summary>
        public static string ImageIds()
        {
            var sb = new SortedSet<string>(System.StringComparer.Ordinal);
            foreach (RibbonGroup g in Groups)
            {
                if (!string.IsNullOrEmpty(g.ImageMso))
                {
                    sb.Add(g.ImageMso);
                }
                foreach (RibbonButton b in g.Buttons)
                {
                    if (!string.IsNullOrEmpty(b.ImageMso))
                    {
                        sb.Add(b.ImageMso);
                    }
                }
            }
            // The set is ordinal-sorted and deduplicated, so a group and a button sharing an icon
            // list it once.
            return string.Join(";", sb);
        }

        /// <summary>Every one of those that has no image at 16 px, joined the same way.</summary>
        public static string BadImageIds()
        {
            return CheckImageIds(ImageIds());
        }

        public static string CheckImageIds(string ids)
        {
            return MainThread.Run(() =>
            {
                var bad = new List<string>();
                dynamic root = Connect.App.CommandBars;
                // Entries are split on ';'; blank ones are skipped. Lookups use the trimmed id,
                // but reports keep the entry as given.
                foreach (string id in (ids ?? "").Split(';'))
                {
                    if (id.Trim().Length == 0)
                    {
                        continue;
                    }
                    // Each id is checked on its own, so one that throws is recorded with its
                    // message and the rest are still checked.
                    try
                    {
                        if (root.GetImageMso(id.Trim(), 16, 16) == null)
                        {
                            // An id that returns no image is reported as "id(null)". One that
                            // throws is reported as "id(message)".
                            bad.Add(id + "(null)");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        bad.Add(id + "(" + ex.Message.Trim() + ")");
                    }
                }
                return string.Join(";", bad);
            });
        }

        /// <summary>Groups and, per group, buttons — "group|id=label=run;id=label=run" lines.</summary>
        public static string Buttons()
        {
            var sb = new StringBuilder();
            foreach (RibbonGroup g in Groups)
            {
                // One line per group, for example
                // "Help|ss_x_togglePane=Panel=MacTogglePane;ss_x_license=License=ActivateDeckKeys;...".
                // A group with no buttons gives just "Label|".
                sb.Append(g.Label).Append('|');
                bool first = true;
                foreach (RibbonButton b in g.Buttons)
                {
                    if (!first)
                    {
                        sb.Append(';');
                    }
                    first = false;
                    sb.Append(b.Id).Append('=').Append(b.Label).Append('=').Append(b.Run);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Opens and closes the ObdeTor pane in PowerPoint: first by the pane's own keyboard
    /// shortcut, else by pressing the pane's buttons, on the panel's own tab or down the Home
    /// tab's ObdeTor menu. Closing is the pane's own Close pane button.
    /// </summary>
    internal static class PaneToggle
    {
        /// <summary>
        /// The same name finds the pane, the panel's tabs and the scope for its close button.
        /// </summary>
        public const string PaneName = "ObdeTor";      // the pane's header and close button

        // Whether this group is shown decides which of two panel tabs is the one to press.
        const string OurGroup = "Align";
        const string HomeTabId = "TabHome";
        const string MenuName = "ObdeTor"; // the Home tab's menu group, narrowed to its expander
        static readonly string[] OpenButtons = { "Quick Actions", "Shortcuts" };
        static readonly string[] CloseButtons = { "Close pane", "Close" };

        /// <summary>
        /// Set to 1 while a run is queued or running. It goes back to 0 in the worker's finally, so
        /// a run that throws does not block later runs.
        /// </summary>
        static int _busy;

        /// <summary>The label of the button it pressed, else "".</summary>
        public static string LastPress { get; private set; }

        /// <summary>Open the pane if it is closed, close it if it is open.</summary>
        public static void Run()
        {
            // The work runs on a thread-pool thread. Anything shown to the user goes through
            // MainThread.Post.
            Start(() =>
            {
                var main = MainWindow();
                if (main == null) return;

                // This is read before the key is sent, so the wait below is for the opposite
                // state.
                var wasOpen = FindDescendant(main, PaneName, ControlType.Pane) != null;

                // First the pane's own key, which a user could press without touching the mouse.
                if (PanelKeys.Supported)
                {
                    PanelKeys.Send(PanelKeys.Toggle);
                    // 2000 ms at 150 ms a step is 14 checks, about 2.1 s.
                    if (WaitForPane(main, !wasOpen, 2000))
                    {
                        Log.Info("pane toggle: " + (wasOpen ? "hidden" : "shown") + " by key");
                        return;
                    }
                    // After one miss the key is not tried again this session.
                    PanelKeys.Failed("the toggle");      // the tab from now on
                }

                // An open pane is closed by its own button. The open buttons are tried only when
                // there is no pane, or it has no close button.
                if (ClosePane(main, PaneName))
                {
                    Log.Info("pane toggle: closed");
                    return;
                }
                // Buttons are tried in array order, so Quick Actions wins over Shortcuts when both
                // are there.
                if (!PressPanelButton(main, OpenButtons)) NotInstalled();
            });
        }

        /// <summary>Open the pane with ONE of its pages shown. <paramref name="button"/> is the
        /// page's own button on the pane's front, <paramref name="fallback"/> what to do when
        /// there is no pane at all.</summary>
        public static void OpenPage(string button, Action fallback)
        {
            Start(() =>
            {
                var main = MainWindow();
                if (main == null) return;

                // With the pane already open, WaitForPane(true) would succeed at once and prove
                // nothing about the key, so only a closed pane takes the key route.
                if (FindDescendant(main, PaneName, ControlType.Pane) == null && PanelKeys.Supported)
                {
                    var key = PanelKeys.KeyForPage(button);
                    // 0 means the page has no key of its own.
                    if (key != 0)
                    {
                        PanelKeys.Send(key);
                        if (WaitForPane(main, true, 2000)) { Log.Info("pane: " + button + " by key"); return; }
                        PanelKeys.Failed(button);
                    }
                }

                // No key, or it did not bring the pane up: the panel tab's own buttons.
                if (PressPanelButton(main, new[] { button })) return;

                // The fallback runs on the main thread, never on this worker.
                if (fallback != null) MainThread.Post(fallback);
                else NotInstalled();
            });
        }

        static bool WaitForPane(AutomationElement main, bool wantOpen, int ms)
        {
            // The first check comes after the first sleep. With 2000 ms, t runs 0, 150, …, 1950.
            for (var t = 0; t < ms; t += 150)
            {
                Thread.Sleep(150);
                if ((FindDescendant(main, PaneName, ControlType.Pane) != null) == wantOpen) return true;
            }
            return false;
        }

        /// <summary>One run at a time: the wait for the tab and for the menu can take a second, and
        /// a second press while one runs would undo the first.</summary>
        static void Start(Action work)
        {
            // A call made while a run is busy is dropped, not queued.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Exceptions are logged here because nothing above a pool thread would see them.
                try { work(); }
                catch (Exception ex) { Log.Error("PaneToggle", ex); }
                finally { _busy = 0; }
            });
        }

        static void NotInstalled()
        {
            Log.Info("pane toggle: no ObdeTor panel tab in this PowerPoint");
            MainThread.Post(() => Ui.Info(
                "The ObdeTor panel is not installed in this PowerPoint, so there is nothing to show.\r\n\r\n" +
                "Get it from Insert > Add-ins (Get Add-ins) and search for ObdeTor.",
                "ObdeTor panel"));
        }

        /// <summary>Press a button that is on the pane: first on the panel's own tab if there is
        /// one, else down the Home tab's menu. <see cref="Via"/> can narrow it to one route.</summary>
        static bool PressPanelButton(AutomationElement main, string[] buttons)
        {
            // Reset first, so a press that finds nothing leaves "".
            LastPress = "";
            // "menu" skips the tab route and "tab" skips the menu route. Any other value allows
            // both, tab first.
            if (Via != "menu" && PressOnPanelTab(main, buttons)) return true;
            if (Via != "tab" && PressInHomeMenu(main, buttons)) return true;
            return false;
        }

        /// <summary>Down the Home tab's ObdeTor menu, for a panel tucked in there.</summary>
        static bool PressInHomeMenu(AutomationElement main, string[] buttons)
        {
            // This is taken before the Home tab is selected, so the user's own tab can be put
            // back.
            var selectedBefore = SelectedTab(main);
            var home = FindById(main, HomeTabId, ControlType.TabItem);
            if (home == null) { Log.Info("pane: no Home tab"); return false; }

            // The tab is put back only if Home was not already the selected tab.
            var wasSelected = IsSelected(home);
            Select(home);

            try
            {
                AutomationElement menu = null;
                // Up to 8 tries 150 ms apart, about 1.2 s, for the Home tab's content to appear.
                for (var t = 0; t < 8 && menu == null; t++) { Thread.Sleep(150); menu = FindMenu(main); }
                if (menu == null) { Log.Info("pane: no ObdeTor menu on the Home tab"); return false; }

                Expand(menu);

                // If the read throws, pid stays 0. Popups then returns nothing, so all 12 tries
                // (about 1.8 s) find no item.
                var pid = 0;
                try { pid = main.Current.ProcessId; } catch { }

                AutomationElement item = null;
                string which = "";
                // Each try checks the names in order, and the first one found wins.
                for (var t = 0; t < 12 && item == null; t++)
                {
                    Thread.Sleep(150);
                    foreach (var name in buttons)
                    {
                        item = FindItem(main, pid, name);
                        if (item != null) { which = name; break; }
                    }
                }
                if (item == null)
                {
                    // Collapsed so the open menu does not stay over the window.
                    Collapse(menu);
                    Log.Info("pane: the Home menu has none of: " + string.Join(", ", buttons));
                    return false;
                }

                ((InvokePattern)item.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                // The route prefix shows which path pressed it, e.g. "menu:Shortcuts".
                LastPress = "menu:" + which;
                Log.Info("pane: pressed " + which + " in the Home menu");
                Thread.Sleep(300);                 // let the pane react before the tab goes back
                return true;
            }
            finally
            {
                // Runs on every return, including the failures above.
                if (!wasSelected && selectedBefore != null) Select(selectedBefore);
            }
        }

        /// <summary>The Home tab's ObdeTor menu, narrowed to the button that expands it and
        /// expanded if need be.</summary>
        static AutomationElement FindMenu(AutomationElement main)
        {
            var group = FindDescendant(main, MenuName, ControlType.Group);
            if (group == null) return null;

            // An expander inside the group is preferred. Only a group without one is expanded
            // itself.
            var expander = FindExpander(group, MenuName);
            if (expander != null) return expander;
            // No expander and nothing to expand: no menu.
            if (!CanExpand(group)) return null;

            // No expander inside the group: expand the group itself and look in the popups it opens.
            Expand(group);
            var pid = 0;
            try { pid = main.Current.ProcessId; } catch { }
            // 8 rounds 150 ms apart for the popup to open.
            for (var t = 0; t < 8; t++)
            {
                Thread.Sleep(150);
                foreach (var popup in Popups(pid))
                {
                    var e = FindExpander(popup, MenuName);
                    if (e != null) return e;
                }
            }
            return null;
        }

        /// <summary>The expandable element that carries the name and is not a group, tab, pane or window.</summary>
        static AutomationElement FindExpander(AutomationElement scope, string name)
        {
            var byName = new PropertyCondition(AutomationElement.NameProperty, name);
            foreach (AutomationElement el in scope.FindAll(TreeScope.Descendants, byName))
            {
                ControlType type;
                try { type = el.Current.ControlType; } catch { continue; }
                // The group, tab, pane or window with the same name is skipped, so only a control
                // such as a button or menu item is returned.
                if (ReferenceEquals(type, ControlType.Group) || ReferenceEquals(type, ControlType.TabItem) ||
                    ReferenceEquals(type, ControlType.Pane) || ReferenceEquals(type, ControlType.Window)) continue;
                if (CanExpand(el)) return el;
            }
            return null;
        }

        static AutomationElement FindItem(AutomationElement main, int pid, string name)
        {
            // A menu item of that name in any popup wins over a button.
            foreach (var type in new[] { ControlType.MenuItem, ControlType.Button })
                foreach (var popup in Popups(pid))
                {
                    var i = FindDescendant(popup, name, type);
                    if (i != null && CanInvoke(i)) return i;
                }
            return null;
        }

        /// <summary>The top-level windows of PowerPoint's own process, where its menus open.</summary>
        static List<AutomationElement> Popups(int pid)
        {
            var list = new List<AutomationElement>();
            // Without a process id the popups cannot be told apart from other windows, so none are
            // returned.
            if (pid == 0) return list;
            try
            {
                var byOwner = new PropertyCondition(AutomationElement.ProcessIdProperty, pid);
                // Children of the desktop root are top-level windows. Menus open there, outside
                // the main window's subtree.
                foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, byOwner)) list.Add(w);
            }
            catch (Exception ex) { Log.Error("PaneToggle popups", ex); }
            return list;
        }

        static bool CanExpand(AutomationElement e) { object p; return e.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out p); }
        static bool CanInvoke(AutomationElement e) { object p; return e.TryGetCurrentPattern(InvokePattern.Pattern, out p); }
        /// <summary>
        /// A failed Expand is logged, while a failed Collapse below is ignored.
        /// </summary>
        static void Expand(AutomationElement e) { try { ((ExpandCollapsePattern)e.GetCurrentPattern(ExpandCollapsePattern.Pattern)).Expand(); } catch (Exception ex) { Log.Error("PaneToggle expand", ex); } }
        static void Collapse(AutomationElement e) { try { ((ExpandCollapsePattern)e.GetCurrentPattern(ExpandCollapsePattern.Pattern)).Collapse(); } catch { } }

        /// <summary>
        /// Matched by automation id, not by name.
        /// </summary>
        static AutomationElement FindById(AutomationElement scope, string id, ControlType type)
        {
            var cond = new AndCondition(
                new PropertyCondition(AutomationElement.AutomationIdProperty, id),
                new PropertyCondition(AutomationElement.ControlTypeProperty, type));
            return scope.FindFirst(TreeScope.Descendants, cond);
        }

        /// <summary>Select the panel's OWN tab if there is one, then press the button, then put
        /// the user back on the tab they were on. False when no such tab is found or it has none
        /// of the buttons.</summary>
        static bool PressOnPanelTab(AutomationElement main, string[] buttons)
        {
            AutomationElement mine = null, selectedBefore = null;
            // Up to 5 tries with 200 ms between them and none before the first, about 0.8 s of
            // waiting.
            for (var t = 0; t < 5 && mine == null; t++)
            {
                if (t > 0) Thread.Sleep(200);
                // The user's tab is taken again on each try, before FindPanelTab selects anything.
                mine = FindPanelTab(main, out selectedBefore);
            }
            if (mine == null) return false;

            Select(mine);

            // 8 rounds of 150 ms for the selected tab's buttons to appear.
            for (var t = 0; t < 8; t++)
            {
                Thread.Sleep(150);
                foreach (var name in buttons)
                {
                    // The whole window is searched, not only the selected tab.
                    var btn = FindDescendant(main, name, ControlType.Button);
                    if (btn == null) continue;

                    ((InvokePattern)btn.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                    LastPress = "tab:" + name;
                    Log.Info("pane toggle: pressed " + name);

                    Thread.Sleep(300);                 // let the pane react before the tab goes back
                    // If no tab was selected before, the panel tab stays selected.
                    if (selectedBefore != null) Select(selectedBefore);
                    return true;
                }
            }

            if (selectedBefore != null) Select(selectedBefore);
            Log.Info("pane toggle: the panel tab has none of: " + string.Join(", ", buttons));
            return false;
        }

        /// <summary>The panel's tab to press; the tab the user was on is returned through
        /// <paramref name="selectedBefore"/>. Null unless there are several panel tabs.</summary>
        static AutomationElement FindPanelTab(AutomationElement main, out AutomationElement selectedBefore)
        {
            // Taken before any Select below, so it is the user's tab.
            selectedBefore = SelectedTab(main);

            var mine = Tabs(main, PaneName);
            if (mine.Count == 0) return null;          // tucked into another tab

            // With one tab this returns null, so PressPanelButton goes on to the Home menu unless
            // Via is "tab".
            if (mine.Count == 1) return null;

            // Several: the one shown, else the first one, shown now.
            AutomationElement shown = null;
            foreach (var t in mine) if (IsSelected(t)) { shown = t; break; }
            // If none is selected, the first is selected and given 300 ms to show before the group
            // check.
            if (shown == null) { shown = mine[0]; Select(shown); Thread.Sleep(300); }

            // With the Align group showing, another tab than the shown one; without it, the shown one.
            var ours = FindDescendant(main, OurGroup, ControlType.Group) != null;
            foreach (var t in mine)
            {
                // Compared by UIA identity, since two AutomationElement objects can stand for the
                // same control.
                var isShown = System.Windows.Automation.Automation.Compare(t, shown);
                // Tabs A (shown) and B: with the Align group showing B is returned, without it A.
                if (ours ? !isShown : isShown) return t;
            }
            return null;
        }

        static AutomationElement SelectedTab(AutomationElement main)
        {
            var tabs = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem);
            // The first selected TabItem anywhere in the window.
            foreach (AutomationElement t in main.FindAll(TreeScope.Descendants, tabs)) if (IsSelected(t)) return t;
            return null;
        }

        static bool IsSelected(AutomationElement tab)
        {
            try
            {
                var p = (SelectionItemPattern)tab.GetCurrentPattern(SelectionItemPattern.Pattern);
                // A tab without SelectionItemPattern, or one that fails to answer, counts as not
                // selected.
                return p.Current.IsSelected;
            }
            catch { return false; }
        }

        static void Select(AutomationElement tab)
        {
            try
            {
                var p = (SelectionItemPattern)tab.GetCurrentPattern(SelectionItemPattern.Pattern);
                // An already selected tab is left alone.
                if (!p.Current.IsSelected) p.Select();
            }
            catch (Exception ex) { Log.Error("PaneToggle select tab", ex); }
        }

        /// <summary>Which route a button press may take: "tab" = only its own tab, "menu" = only the Home menu.
        /// Empty = either.</summary>
        internal static string Via = "";

        /// <summary>Select the tab of that name.</summary>
        internal static bool SelectTab(AutomationElement main, string name)
        {
            var tab = FindDescendant(main, name, ControlType.TabItem);
            if (tab == null) return false;
            Select(tab);
            return true;
        }

        /// <summary>Press the close button of the pane of that name.</summary>
        internal static bool ClosePane(AutomationElement main, string name)
        {
            var pane = FindDescendant(main, name, ControlType.Pane);
            if (pane == null) return false;
            // "Close pane" is tried before "Close". The search stays inside the pane, so a Close
            // button elsewhere in the window is never pressed.
            foreach (var b in CloseButtons)
            {
                var close = FindDescendant(pane, b, ControlType.Button);
                if (close == null) continue;
                ((InvokePattern)close.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                return true;
            }
            return false;
        }

        public static bool UiaSelectTab(string name)
        {
            var main = MainWindow();
            return main != null && SelectTab(main, name);
        }

        public static bool UiaClosePane(string name)
        {
            var main = MainWindow();
            return main != null && ClosePane(main, name);
        }

        /// <summary>Press a button on the ObdeTor pane by UIA, through the panel tab ("tab")
        /// or the Home menu ("menu") only, or either (empty). Returns what was pressed, else "".</summary>
        public static string UiaPressPanel(string via, string button)
        {
            var main = MainWindow();
            if (main == null) return "";
            // Via is put back in the finally, even when the press throws.
            var before = Via;
            Via = via ?? "";
            // Returns LastPress with its route, e.g. "tab:Shortcuts".
            try { return PressPanelButton(main, new[] { button }) ? LastPress : ""; }
            finally { Via = before; }
        }

        /// <summary>Whether the panel is there, for a health report: its tabs and whether its pane is open.</summary>
        public static string Probe()
        {
            var main = MainWindow();
            if (main == null) return "nowindow";
            var tabs = Tabs(main, PaneName).Count;
            var open = FindDescendant(main, PaneName, ControlType.Pane) != null;
            // E.g. "tabs=2;pane=yes".
            return "tabs=" + tabs + ";pane=" + (open ? "yes" : "no");
        }

        static AutomationElement MainWindow()
        {
            // A failure returns null, and every caller then gives up quietly.
            try { return AutomationElement.FromHandle(new IntPtr(Connect.App.HWND)); }
            catch (Exception ex) { Log.Error("PaneToggle main window", ex); return null; }
        }

        static List<AutomationElement> Tabs(AutomationElement main, string name)
        {
            var cond = new AndCondition(
                new PropertyCondition(AutomationElement.NameProperty, name),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));
            var list = new List<AutomationElement>();
            foreach (AutomationElement t in main.FindAll(TreeScope.Descendants, cond)) list.Add(t);
            return list;
        }

        static AutomationElement FindDescendant(AutomationElement scope, string name, ControlType type)
        {
            var cond = new AndCondition(
                new PropertyCondition(AutomationElement.NameProperty, name),
                new PropertyCondition(AutomationElement.ControlTypeProperty, type));
            return scope.FindFirst(TreeScope.Descendants, cond);
        }
    }
}

/*
 * Maps modifier-plus-keycode shortcuts to add-in commands and runs them from three entry points:
 * the keyboard hook (Route), panel buttons (RunByName) and ribbon buttons (RunFromRibbon).
 * BuildTable fills two shared static collections. Table is keyed by a packed modifier/keycode
 * value for hook lookups. Order lists every binding in registration order for name lookups and
 * enumeration, and name-only bindings go into Order alone. Route decides whether a keystroke is
 * consumed, updates KeyboardHook state on success and counts first presses; BuildTable must run
 * before any lookup can match.
 */
using System;
using System.Collections.Generic;
using ObdeTor.Addin.Commands;

namespace ObdeTor.Addin.Keyboard
{
    /// <summary>
    /// Routes physical shortcuts to commands and keeps the ordered command table.
    /// </summary>
    internal static class Router
    {
        // Lookup key: modifier mask (bit0=ctrl, bit1=shift, bit2=alt) + virtual keycode.
        private static long Key(Mods mods, int vk) { return ((long)mods << 16) | (vk & 0xffff); }

        // Last registration wins the routing lookup, so BuildTable below registers in a
        // fixed order.
        public static void Bind(Mods mods, int vk, string name, string countId, Action run)
        {
            var b = new Binding { Mods = mods, Vk = vk, Name = name, CountId = countId, Run = run };
            // Key packs the mask above the low 16 bits of the keycode, so the two never overlap.
            // For example, a mask of 1 with keycode 86 gives (1 << 16) | 86 = 65622.
            Table[Key(mods, vk)] = b;
            // Order keeps every registration while Table keeps one per shortcut, so rebinding a
            // combination changes what Route runs but Find may still return the earlier entry.
            Order.Add(b);
        }
        public static void BindReturning(Mods mods, int vk, string name, string countId, Func<bool> run)
        {
            // Registered like Bind, but the command's bool result decides whether Route consumes
            // the keystroke and whether RunFromRibbon counts the use.
            var b = new Binding { Mods = mods, Vk = vk, Name = name, CountId = countId, RunReturns = run };
            Table[Key(mods, vk)] = b;
            Order.Add(b);
        }

        /// <summary>
        /// Returns the live list in registration order, including the name-only entries with vk 0.
        /// </summary>
        public static IEnumerable<Binding> Bindings { get { return Order; } }

        // Entry lookup by command name, first match.
        public static Binding Find(string name)
        {
            // Linear, case-insensitive scan in registration order, so the earliest matching name
            // wins; null when nothing matches.
            foreach (var b in Order)
                if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        // Keyboard-hook entry point.
        public static bool Route(int vkCode, bool ctrl, bool shift, bool alt)
        {
            // With no modifier held the key is never intercepted, so plain typing always passes
            // through.
            var mods = (ctrl ? Mods.Ctrl : Mods.None) | (shift ? Mods.Shift : Mods.None) | (alt ? Mods.Alt : Mods.None);
            if (mods == Mods.None) return false;
            Binding b;
            // A binding whose Ported flag is false is treated as if it were not registered.
            if (!Table.TryGetValue(Key(mods, vkCode), out b) || !b.Ported) return false;  // not ours -> let Windows have it
            var ok = false;
            try
            {
                // This branch reports the key as handled and calls Run directly without consulting
                // RunReturns, so bindings on this combination are registered with Bind.
                if (mods == (Mods.Ctrl | Mods.Shift | Mods.Alt))
                {
                    // On key-repeat the combo is still "ours", but the command runs
                    // only on the first press.
                    ok = true;
                    if (!KeyboardHook.KeyIsRepeat) Invoke(b);
                }
                else if (b.RunReturns != null)
                {
                    // A returning command decides the outcome itself: false hands the keystroke
                    // back to Windows and skips the bookkeeping below.
                    ok = b.RunReturns();
                }
                else
                {
                    Invoke(b);
                    ok = true;
                }
            }
            catch (Exception ex) { Log.Error("Route " + b.Name, ex); ok = false; }
            // Only a handled key updates hook state and the usage count; a command that threw was
            // logged above and left ok false, so neither happens.
            if (ok)
            {
                // Any Ctrl combination clears SkipNextDismiss. The other combinations in this
                // table, Alt and Shift+Alt, call NotifyAltHandled instead.
                if ((mods & Mods.Ctrl) != 0) KeyboardHook.SkipNextDismiss = false;
                else KeyboardHook.NotifyAltHandled();
                // Because key-repeat presses are not counted, holding a shortcut down records one
                // use.
                if (!KeyboardHook.KeyIsRepeat) Counts.Hit(b.CountId);
            }
            return ok;
        }

        /// <summary>
        /// Calls Run with no null check, so it relies on the binding having been registered with
        /// Bind or BindNamed.
        /// </summary>
        private static void Invoke(Binding b) { b.Run(); }

        // Runs the matching binding by its command name if it is ported.
        public static bool RunByName(string name)
        {
            // Name lookup also reaches the name-only bindings, which Route can never match.
            var b = Find(name);
            if (b == null || !b.Ported) return false;
            // The command's own result is discarded and no usage is counted; true only means a
            // ported binding was found and run. Exceptions from the command are not caught here.
            if (b.RunReturns != null) { b.RunReturns(); return true; }
            b.Run();
            return true;
        }

        // Ribbon buttons: run by name and bump the feature count when the command
        // reports success.
        public static bool RunFromRibbon(string name)
        {
            var b = Find(name);
            if (b == null || !b.Ported) return false;
            var ok = true;
            if (b.RunReturns != null) ok = b.RunReturns();
            else b.Run();
            // The use is counted when a returning command reports success or when a plain command
            // finishes without throwing.
            if (ok) Counts.Hit(b.CountId);
            // Returns true whenever a ported binding was found, whatever the command reported.
            return true;
        }

        // ---- Table ------------------------------------------------------------------

        public static void BuildTable()
        {
            // Both collections are cleared first, so a rebuild replaces the table instead of
            // appending duplicate entries to Order.
            Table.Clear();
            Order.Clear();
            // Ctrl+key
            Bind(Mods.Ctrl, 55, "MacWordWrap", "wordWrap", TextCommands.WordWrap);
            // Keycodes are Windows virtual-key codes: 48 to 57 are the digit keys 0 to 9 and 65 to
            // 90 the letters A to Z, so this row is Ctrl+8.
            Bind(Mods.Ctrl, 56, "MacResize", "resize", TextCommands.Resize);
            Bind(Mods.Ctrl, 84, "MacToggleShapeState", "toggleShapeState", TextCommands.ToggleShapeState);
            Bind(Mods.Ctrl, 49, "MacCopyPosition", "copyPosition", Position.CopyPosition);
            Bind(Mods.Ctrl, 50, "MacPastePosition", "pastePosition", Position.PastePosition);
            Bind(Mods.Ctrl, 51, "MacNormalView", "normalView", Views.NormalView);
            Bind(Mods.Ctrl, 52, "MacSlideSorterView", "slideSorterView", Views.SlideSorterView);
            Bind(Mods.Ctrl, 53, "MacFitToWindow", "fitToWindow", Views.FitToWindow);
            Bind(Mods.Ctrl, 54, "MacInsertFlag", "insertFlag", Inserts.InsertFlag);
            Bind(Mods.Ctrl, 48, "MacInsertYellowSticky", "insertYellowSticky", Inserts.InsertYellowSticky);
            Bind(Mods.Ctrl, 77, "MacInsertNewSlide", "insertNewSlide", Geometry.InsertNewSlide);
            Bind(Mods.Ctrl, 32, "MacApplyDefaultTextFormat", "applyDefaultTextFormat", TextCommands.ApplyDefaultTextFormat);
            // 86 is V, so Ctrl+V is taken over only when PasteFromExcel returns true; otherwise
            // the keystroke reaches PowerPoint's own paste.
            BindReturning(Mods.Ctrl, 86, "MacPasteFromExcel", "pasteFromExcel", ClipboardCommands.PasteFromExcel);

            // Ctrl+Shift+key
            Bind(Mods.Ctrl | Mods.Shift, 55, "MacNoWordWrap", "noWordWrap", TextCommands.NoWordWrap);
            Bind(Mods.Ctrl | Mods.Shift, 56, "MacDoNotResize", "doNotResize", TextCommands.DoNotResize);
            Bind(Mods.Ctrl | Mods.Shift, 69, "MacMakeSameHeight", "makeSameHeight", Sizing.MakeSameHeight);
            Bind(Mods.Ctrl | Mods.Shift, 87, "MacShapeToTextBox", "shapeToTextBox", TextCommands.ShapeToTextBox);
            Bind(Mods.Ctrl | Mods.Shift, 79, "MacChangeFontSize", "changeFontSize", TextCommands.ChangeFontSize);
            Bind(Mods.Ctrl | Mods.Shift, 78, "MacNewWindow", "newWindow", Geometry.NewWindow);
            Bind(Mods.Ctrl | Mods.Shift, 50, "MacPasteSize", "pasteSize", Position.PasteSize);
            Bind(Mods.Ctrl | Mods.Shift, 84, "MacCycleCase", "cycleCase", TextCommands.CycleCase);
            Bind(Mods.Ctrl | Mods.Shift, 67, "MacPickupStyle", "pickupStyle", TextCommands.PickupStyle);
            Bind(Mods.Ctrl | Mods.Shift, 86, "MacApplyStyle", "applyStyle", TextCommands.ApplyStyle);
            Bind(Mods.Ctrl | Mods.Shift, 76, "MacListLineSpacing", "listLineSpacing", TextCommands.ListLineSpacing);

            // Ctrl+Alt+key: deck tools / alignment / toggles
            Bind(Mods.Ctrl | Mods.Alt, 69, "MacMakeSameWidth", "makeSameWidth", Sizing.MakeSameWidth);
            Bind(Mods.Ctrl | Mods.Alt, 83, "MacInsertSticker", "insertSticker", StickerForm.ShowSticker);
            Bind(Mods.Ctrl | Mods.Alt, 76, "MacInsertLegend", "insertLegend", Inserts.InsertLegend);
            Bind(Mods.Ctrl | Mods.Alt, 82, "MacResetFixedElements", "resetFixedElements", Inserts.ResetFixedElements);
            Bind(Mods.Ctrl | Mods.Alt, 74, "MacSplitJoinTextboxes", "splitJoinTextboxes", Inserts.SplitJoinTextboxes);
            Bind(Mods.Ctrl | Mods.Alt, 77, "MacAlignMiddle", "alignMiddle", Align.Middle);
            Bind(Mods.Ctrl | Mods.Alt, 67, "MacAlignCenter", "alignCenter", Align.Center);
            // 37 to 40 are the Left, Up, Right and Down arrow keys. The same codes under Alt alone
            // drive Navigation below, so the two sets differ only by Ctrl.
            Bind(Mods.Ctrl | Mods.Alt, 37, "MacAlignLeft", "alignLeft", Align.Left);
            Bind(Mods.Ctrl | Mods.Alt, 39, "MacAlignRight", "alignRight", Align.Right);
            Bind(Mods.Ctrl | Mods.Alt, 38, "MacAlignTop", "alignTop", Align.Top);
            Bind(Mods.Ctrl | Mods.Alt, 40, "MacAlignBottom", "alignBottom", Align.Bottom);
            Bind(Mods.Ctrl | Mods.Alt, 84, "MacPasteUnformattedText", "pasteUnformattedText", ClipboardCommands.PasteUnformattedText);
            Bind(Mods.Ctrl | Mods.Alt, 80, "MacGreenPrint", "greenPrint", DeckTools.GreenPrint);
            Bind(Mods.Ctrl | Mods.Alt, 50, "MacGreenPrint2PP", "greenPrint2PP", DeckTools.GreenPrint2PP);
            Bind(Mods.Ctrl | Mods.Alt, 52, "MacGreenPrint4PP", "greenPrint4PP", DeckTools.GreenPrint4PP);
            Bind(Mods.Ctrl | Mods.Alt, 70, "MacInsertFootnote", "insertFootnote", DeckTools.InsertFootnote);
            Bind(Mods.Ctrl | Mods.Alt, 68, "MacToggleDraftStamp", "toggleDraftStamp", DeckTools.ToggleDraftStamp);
            Bind(Mods.Ctrl | Mods.Alt, 78, "MacRemoveAllNotes", "removeAllNotes", DeckTools.RemoveAllNotes);
            Bind(Mods.Ctrl | Mods.Alt, 88, "MacScrubDeck", "scrubDeck", DeckTools.ScrubDeck);
            Bind(Mods.Ctrl | Mods.Alt, 71, "MacCloseGaps", "closeGaps", Geometry.CloseGaps);
            Bind(Mods.Ctrl | Mods.Alt, 65, "MacToggleAlignAnchor", "toggleAlignAnchor", Align.ToggleAnchor);
            // 192 is the OEM key that carries the backtick on a US layout.
            Bind(Mods.Ctrl | Mods.Alt, 192, "MacTogglePane", "togglePane", PaneToggle.Run);

            // Alt+key: geometry / layers / stacking
            Bind(Mods.Alt, 90, "MacMakeSameSize", "makeSameSize", Sizing.MakeSameSize);
            Bind(Mods.Alt, 81, "MacInsertTextbox", "insertTextbox", Geometry.InsertTextbox);
            Bind(Mods.Alt, 71, "MacAlignAndGroup", "alignAndGroup", Geometry.AlignAndGroup);
            Bind(Mods.Alt, 53, "SwapObjects", "swapObjects", QuickActions.SwapObjects);
            Bind(Mods.Alt, 54, "SelectSimilar", "selectSimilar", QuickActions.SelectSimilar);
            Bind(Mods.Alt, 55, "GroupHorizontal", "groupHorizontal", QuickActions.GroupHorizontal);
            Bind(Mods.Alt, 56, "GroupVertical", "groupVertical", QuickActions.GroupVertical);
            Bind(Mods.Alt, 57, "MacConvertToDots", "convertToDots", TextCommands.ConvertToDots);
            // 221 and 219 are the ] and [ keys on a US layout; with Shift added they map to front
            // and back instead of one step.
            Bind(Mods.Alt, 221, "MacBringForward", "bringForward", Geometry.BringForward);
            Bind(Mods.Alt, 219, "MacSendBackward", "sendBackward", Geometry.SendBackward);
            Bind(Mods.Alt, 37, "MacSelectLeft", "navLeft", Navigation.SelectLeft);
            Bind(Mods.Alt, 39, "MacSelectRight", "navRight", Navigation.SelectRight);
            Bind(Mods.Alt, 38, "MacSelectUp", "navUp", Navigation.SelectUp);
            Bind(Mods.Alt, 40, "MacSelectDown", "navDown", Navigation.SelectDown);

            // Shift+Alt+key
            Bind(Mods.Shift | Mods.Alt, 90, "MacTextToAutoshape", "textToAutoshape", Geometry.TextToAutoshape);
            Bind(Mods.Shift | Mods.Alt, 86, "MacDistributeVertically", "distributeVertically", Geometry.DistributeVertically);
            Bind(Mods.Shift | Mods.Alt, 72, "MacDistributeHorizontally", "distributeHorizontally", Geometry.DistributeHorizontally);
            Bind(Mods.Shift | Mods.Alt, 65, "MacCycleAccentColors", "cycleAccentColors", TextCommands.CycleAccentColors);
            Bind(Mods.Shift | Mods.Alt, 66, "CycleSelectedHarveyBall", "harveyCycle", HarveyBalls.CycleSelectedHarveyBall);
            Bind(Mods.Shift | Mods.Alt, 221, "MacBringToFront", "bringToFront", Geometry.BringToFront);
            Bind(Mods.Shift | Mods.Alt, 219, "MacSendToBack", "sendToBack", Geometry.SendToBack);
            Bind(Mods.Shift | Mods.Alt, 71, "MacSetGap", "setGap", Geometry.SetGap);
            Bind(Mods.Shift | Mods.Alt, 76, "MacStraightenLines", "straightenLines", Geometry.StraightenLines);
            Bind(Mods.Shift | Mods.Alt, 70, "MacStretchToFill", "stretchToFill", Geometry.StretchToFill);
            Bind(Mods.Shift | Mods.Alt, 88, "MacExportToExcel", "exportToExcel", ExportToExcel.Run);

            // Ctrl+Shift+Alt+key
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 84, "MacTableTextToggle", "tableTextToggle", TableTools.TableTextToggle);
            // Every binding in this group goes through Route's three-modifier branch: it is
            // consumed even on key-repeat and runs once per press.
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 69, "MacEvenTableColumns", "evenTableColumns", TableTools.EvenTableColumns);
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 72, "MacHarveyInCells", "harveyInCells", HarveyBalls.HarveyInCells);
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 75, "MacPreflightCheck", "preflightCheck", Preflight.PreflightCheck);
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 70, "MacFixThemeFonts", "fixThemeFonts", ThemeFonts.FixThemeFonts);
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 88, "MacDeepScrub", "deepScrub", DeckTools.DeepScrub);
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 68, "MacSetStampLabels", "setStampLabels", DeckTools.SetStampLabels);
            // ActivateDeckKeys below calls the same method with the same count id "license", so
            // both paths pass one id to Counts.Hit.
            Bind(Mods.Ctrl | Mods.Shift | Mods.Alt, 76, "ShowLicenseStatus", "license", Licensing.License.ShowLicenseStatus);

            // Name-lookup-only commands (vk 0): Route never sees these.
            BindNamed("MacRemoveAllComments", "removeAllComments", DeckTools.RemoveAllComments);
            // These entries go only into Order, so Bindings and Find list them alongside the
            // keyboard shortcuts.
            BindNamed("MacInsertSymbol", "insertSymbol",
                () => WebPanes.Show("symbols"));
            BindNamed("MacInsertLine", "insertLine",
                () => WebPanes.Show("lines"));
            BindNamed("MacInsertTextboxTable", "textboxTable",
                () => WebPanes.Show("textboxtable"));
            BindNamed("MacInsertIcon", "insertIcon",
                () => WebPanes.Show("icons"));
            BindNamed("MacSendAs", "sendAs",
                () => WebPanes.Show("sendas"));
            // Panel buttons, run via RunByName.
            BindNamed("PanelQuickActions", "panelQuickActions", PanelButtons.QuickActions);
            BindNamed("PanelSymbols", "panelSymbols", PanelButtons.Symbols);
            BindNamed("PanelLines", "panelLines", PanelButtons.Lines);
            BindNamed("PanelTextboxTable", "panelTextboxTable", PanelButtons.TextboxTable);
            BindNamed("PanelIcons", "panelIcons", PanelButtons.Icons);
            BindNamed("PanelShortcuts", "panelShortcuts", PanelButtons.Shortcuts);
            // The ribbon's activate command maps to the license check.
            BindNamed("ActivateDeckKeys", "license", Licensing.License.ShowLicenseStatus);
            // This is name-only like the entries above, so it runs through RunByName or
            // RunFromRibbon and never from the keyboard.
            BindNamed("ShowVersion", "showVersion", () =>
                Commands.Ui.Info("ObdeTor " + Automation.VersionString
                    + " for PowerPoint on Windows.\r\n\r\ndeckhelper.example", "About ObdeTor"));
        }
        public static void BindNamed(string name, string countId, Action run)
        {
            // No modifiers, vk 0: such a binding is never added to the routing table --
            // it is reachable only by name.
            Order.Add(new Binding { Mods = Mods.None, Vk = 0, Name = name, CountId = countId, Run = run });
        }

        /// <summary>
        /// Hook lookups by packed key; a later registration of the same shortcut replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<long, Binding> Table = new Dictionary<long, Binding>();
        /// <summary>
        /// Every registration in order, including name-only ones; Find's first-match rule and the
        /// Bindings enumeration depend on this order.
        /// </summary>
        private static readonly List<Binding> Order = new List<Binding>();
    }
}

/*
 * Checks that commands run from automation, ribbon clicks and the command catalogue, and that
 * command use is counted across restarts. Also covers Excel export falling back to the clipboard,
 * and the keyboard hook handing control to the macro add-in. Each test starts on a new deck in the
 * shared "addin" fixture. PumpDialogs runs pending timers and answers their dialogs until a time
 * limit passes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin.Settings;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Tests
{
    [Collection("addin")]
    public sealed class StartTests
    {
        private readonly AddinHost _host;

        public StartTests(AddinHost host)
        {
            _host = host;
            _host.NewDeck();
        }

        [Fact]
        public void AlignLeftThroughTheAutomationObject()
        {
            var a = _host.Box("A", 120, 100, 50, 40);
            var b = _host.Box("B", 300, 200, 80, 40);
            _host.Select(a, b);

            // Align left moves every selected shape to the leftmost left edge: B goes from 300 to
            // A's 120.
            Assert.True(_host.Ui(() => _host.Automation.Run("MacAlignLeft")));

            Assert.Equal(120f, a.Left);
            Assert.Equal(120f, b.Left);
        }

        [Fact]
        public void StartedAfterStartupARibbonCommandRunsAndItsUseIsCounted()
        {
            // No share counts are pending at the start.
            Assert.Equal("", _host.Automation.ShareCounts);
            _host.Restart();   // flushes the counts so far, then starts again
            // TryParse leaves before at 0 when the key is missing or not a number.
            int.TryParse(DeckKeys.Read("UsesTotal"), out int before);
            var a = _host.Box("A", 10, 100, 30, 30);
            var b = _host.Box("B", 50, 150, 60, 60);
            _host.Select(a, b);

            // Align right moves A so its right edge matches B's: B's right is 50 + 60 = 110, so
            // A's left becomes 110 − 30 = 80.
            Assert.True(_host.Click("ss_align_right"));
            _host.Pump();
            // Restarting flushes the counted use, so the stored total rises by exactly 1.
            _host.Restart();

            Assert.Equal(110f - 30f, a.Left);
            Assert.Equal((before + 1).ToString(), DeckKeys.Read("UsesTotal"));
        }

        [Fact]
        public void EveryCatalogueButtonRunsARoutedCommandWithItsChord()
        {
            // An empty string means every ribbon button maps to a command.
            Assert.Equal("", _host.Automation.RibbonUnmapped());
            // Commands() returns "name=chord" pairs separated by ';'. Buttons with no chord map to
            // "(none)".
            var chords = _host.Automation.Commands().Split(';').Select(c => c.Split('='))
                .ToDictionary(p => p[0], p => p[1]);
            // Buttons whose ids start with "ss_x_" are left out, and 77 remain to be checked.
            var catalogue = Ribbon.RibbonXml.Groups.SelectMany(g => g.Buttons).Where(b => !b.Id.StartsWith("ss_x_")).ToList();
            Assert.Equal(77, catalogue.Count);
            foreach (var b in catalogue)
                Assert.Equal(b.Keys == "" ? "(none)" : b.Keys, chords[b.Run]);
            Assert.Equal(new[] { "Align", "Space and Size", "Arrange and Select", "Text", "Format", "Clipboard", "Insert",
                                 "Panel", "Tables", "Deck", "Share", "Clean-up", "Help" },
                         Ribbon.RibbonXml.Groups.Select(g => g.Label));
        }

        [Fact]
        public void ExportToExcelCopiesTheSelectedTextShapesAsAGrid()
        {
            var a = _host.Box("a", 10, 10, 100, 30, "a");
            var b = _host.Box("b", 200, 15, 100, 30, "b");
            var c = _host.Box("c", 12, 100, 100, 30, "c");
            var d = _host.Box("d", 205, 95, 100, 30, "d");
            // Grouping c and d checks that the export looks inside groups for text shapes.
            _host.Ui(() => _host.Slide.Shapes.Range(new object[] { "c", "d" }).Group().Name = "cd");
            // The selection is made out of order (b, cd, a). The grid is ordered by position: the
            // tops 10/15 and 100/95 form two rows, each sorted left to right.
            _host.Ui(() => _host.Slide.Shapes.Range(new object[] { "b", "cd", "a" }).Select(MsoTriState.msoTrue));

            // Begin lets the "Excel is not installed" dialog be answered while the click is still
            // running.
            var r = _host.Begin(() => Connect.ClickButton("ss_x_exportToExcel"));
            Assert.Contains("Excel is not installed", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);

            // Tabs separate the cells in a row, and CRLF separates the rows, giving a 2 by 2 grid.
            Assert.Equal("a\tb\r\nc\td", _host.Ui(() => Clipboard.GetText()));
            Assert.Equal("copied 2x2; Excel not installed", _host.Automation.ExportToExcelLast());
        }

        [Fact]
        public void ExportToExcelWithNothingSelectedAsksForTextShapes()
        {
            var r = _host.Begin(() => Connect.ClickButton("ss_x_exportToExcel"));
            Assert.Contains("Select the text shapes", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);

            // With nothing selected, no text is produced for export.
            Assert.Equal("", _host.Automation.ExportToExcelText());
        }

        [Fact]
        public void TheMacroAddinTakesTheShortcutsOverOnceLoaded()
        {
            _host.Ui(() => _host.App.Visible = MsoTriState.msoTrue);
            _host.Restart();
            _host.Ui(() => _host.Automation.SetKeyboardHook(true));

            // Without the macro add-in the poll ends by itself after about ten seconds.
            Assert.DoesNotContain(PumpDialogs(11000), t => t.Contains("has been updated"));
            // Loading ObdeTor.ppam mid-run causes no update dialog, and the hook stays on.
            _host.Ui(() => _host.App.AddIns.Add("ObdeTor.ppam").Loaded = MsoTriState.msoTrue);
            Assert.DoesNotContain(PumpDialogs(1000), t => t.Contains("has been updated"));
            Assert.True(_host.Automation.HookEnabled);

            // Started again with it loaded: the first tick leaves the keys to it.
            _host.Restart();
            _host.Ui(() => _host.Automation.SetKeyboardHook(true));
            // After a restart with the macro add-in loaded, the first tick shows the update notice
            // and turns the hook off.
            Assert.Contains(PumpDialogs(1000), t => t.Contains("ObdeTor has been updated. Restart PowerPoint to finish"));
            Assert.False(_host.Automation.HookEnabled);
            _host.Restart();
        }

        /// <summary>Pumps the timers for a while; answers (No/OK) and returns every dialog they open.</summary>
        private System.Collections.Generic.List<string> PumpDialogs(int forMs)
        {
            // Each loop pass starts a pump and drains every dialog it opens. The update notice is
            // answered OK and any other dialog No, then the loop sleeps 50 ms before the next
            // pass.
            var seen = new System.Collections.Generic.List<string>();
            DateTime end = DateTime.UtcNow.AddMilliseconds(forMs);
            while (DateTime.UtcNow < end)
            {
                var r = _host.BeginPump();
                for (string d = _host.NextDialog(r); d != null; d = _host.NextDialog(r))
                {
                    seen.Add(d);
                    _host.Answer(d.Contains("has been updated") ? "OK" : "No");
                }
                _host.Finish(r);
                System.Threading.Thread.Sleep(50);
            }
            return seen;
        }
    }
}

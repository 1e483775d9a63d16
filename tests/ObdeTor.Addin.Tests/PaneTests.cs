/*
 * Runs the add-in's panel commands and its JSON-driven insert and send actions against a fresh
 * deck, and checks the shapes, files and dialogs they produce. Each test gets the shared AddinHost
 * fixture and starts from a new deck. The constructor also zeroes the PaneActions insert offsets,
 * so shape positions can be asserted exactly. Ribbon presses go through _host.Click and are
 * awaited with WaitFor, which polls PaneToggle's private busy flag. Actions that open a modal
 * dialog run through Begin/NextDialog/Answer/Finish, so the test can read and dismiss the dialog
 * while the call is still running.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin.Commands;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Tests
{
    /// <summary>
    /// Every class in the "addin" xUnit collection shares one AddinHost and runs one after another,
    /// so static state left by one test is seen by the next.
    /// </summary>
    [Collection("addin")]
    public sealed class PaneTests
    {
        private readonly AddinHost _host;
        /// <summary>
        /// Shorthand for the host's automation object, which most asserts call straight into.
        /// </summary>
        private IAutomation A => _host.Automation;

        public PaneTests(AddinHost host)
        {
            _host = host;
            // Each test starts on a new deck, so shape indexes below count from 1 on an empty
            // slide.
            _host.NewDeck();
            // These static offsets stagger repeated inserts and outlive a test; without the reset,
            // expected coordinates would depend on which tests ran earlier.
            foreach (string f in new[] { "_iconOffset", "_lineOffset", "_symbolOffset" })   // first inserts at the spec's places
                typeof(PaneActions).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        [Fact]
        public void PanelButtonAndQuickActionsSayThePanelIsNotInstalled()
        {
            foreach (string id in new[] { "ss_x_togglePane", "ss_x_panelQuickActions" })
            {
                // Waiting first keeps the second id's press from being dropped while the first is
                // still running.
                WaitFor(() => !Busy());   // a press while the last one runs is dropped
                Assert.True(_host.Click(id));
                // Passing null reads the dialog raised by the synchronous click rather than one
                // tied to a Begin result.
                Assert.Equal("ObdeTor panel: The ObdeTor panel is not installed in this PowerPoint, so there is nothing to show.\r\n\r\n" +
                    "Get it from Insert > Add-ins (Get Add-ins) and search for ObdeTor.", _host.NextDialog(null));
                _host.Answer("OK");
            }
        }

        [Fact]
        public void PanelProbesAnswerFromADesktopWithoutThePanel()
        {
            // With no panel, the probe reports zero tabs and no pane; the UI Automation calls find
            // nothing to select, close or press.
            Assert.Equal("tabs=0;pane=no", A.PaneToggleProbe());
            Assert.False(A.UiaSelectTab("ObdeTor"));
            Assert.False(A.UiaClosePane("ObdeTor"));
            Assert.Equal("", A.UiaPressPanel("", "Lines"));
            Assert.StartsWith("no (shortcut file not read: ", A.PanelKeysStatus());
        }

        [Fact]
        public void PanelPagesAndSendAsOpenTheirOwnEmptyDialogsOncePerKey()
        {
            // Each tuple is the ribbon id, the key WebPaneState/WebPaneClose take, and the window
            // title used to find the form.
            var pages = new[] { ("ss_x_panelSymbols", "symbols", "Symbols"), ("ss_x_panelLines", "lines", "Lines"),
                ("ss_x_panelTextboxTable", "textboxtable", "Textbox Table"), ("ss_x_panelIcons", "icons", "Icons"), ("ss_x_sendAs", "sendas", "Send As") };
            foreach (var (id, key, title) in pages)
            {
                Assert.True(_host.Click(id));
                // The window appears asynchronously, so the wait covers both the busy flag and the
                // titled form.
                WaitFor(() => !Busy() && _host.Forms().Any(f => f.Text == title));
                Assert.Equal("loading", A.WebPaneState(key));   // Mono's WebBrowser has no engine: never ready
            }
            Form lines = _host.Forms().Single(f => f.Text == "Lines");
            // The Lines window opens with a 720 by 320 client area.
            Assert.Equal(new System.Drawing.Size(720, 320), lines.ClientSize);

            Assert.True(_host.Click("ss_x_panelLines"));   // brings the same window forward
            WaitFor(() => !Busy());
            // Same instance: a second press reuses the open window per key instead of creating
            // one.
            Assert.Same(lines, _host.Forms().Single(f => f.Text == "Lines"));
            // The signal is refused because the page never reaches a ready state.
            Assert.False(A.WebPaneSignal("lines", "line", "{\"weight\":3}", ""));

            foreach (var (_, key, _) in pages) Assert.True(A.WebPaneClose(key));
            Assert.Equal("closed", A.WebPaneState("lines"));
            // Closing every key leaves no open forms, and a closed key reports "closed".
            Assert.Empty(_host.Forms());
        }

        [Fact]
        public void ShortcutsTriesItsWebAddress()
        {
            Assert.True(_host.Click("ss_x_panelShortcuts"));
            // The shortcuts command opens a web address through the shell; here that fails, is
            // logged as a Win32Exception, and opens no form.
            WaitFor(() => !Busy() && File.ReadAllText(A.LogPath).Contains("ERROR shortcuts page: Win32Exception"));   // no browser here
            Assert.Empty(_host.Forms());
        }

        [Fact]
        public void InsertLineJsonDrawsTheLineAskedForAndStaggers()
        {
            // _host.Ui runs the call on the UI thread and returns its bool result.
            Assert.True(_host.Ui(() => A.InsertLineJson("{\"weight\":2,\"color\":\"#C00000\",\"dash\":\"dash\",\"endArrow\":\"arrow\",\"vertical\":false}")));
            Assert.True(_host.Ui(() => A.InsertLineJson("{\"vertical\":true}")));

            PowerPoint.Shape red = _host.Slide.Shapes[1], plain = _host.Slide.Shapes[2];
            // The first line is horizontal and centred: 192 + 576/2 = 480 and top 270. It is 576
            // wide and 0 high.
            Assert.Equal((192f, 270f, 576f, 0f), (red.Left, red.Top, red.Width, red.Height));
            // "#C00000" arrives as RGB 0x0000C0 because Office stores colour as BGR. The JSON
            // "arrow" end maps to the triangle arrowhead.
            Assert.Equal((2f, 0x0000C0, MsoLineDashStyle.msoLineDash, MsoArrowheadStyle.msoArrowheadTriangle),
                (red.Line.Weight, red.Line.ForeColor.RGB, red.Line.DashStyle, red.Line.EndArrowheadStyle));
            // The vertical line is 324 high from top 108, so its centre is 270. Its left is 500 =
            // 480 + 20, the stagger of a second insert.
            Assert.Equal((500f, 108f, 0f, 324f), (plain.Left, plain.Top, plain.Width, plain.Height));   // second insert: 20 pt along
            // Keys left out of the JSON fall back to 0.5 pt, black, solid and no arrowhead.
            Assert.Equal((0.5f, 0, MsoLineDashStyle.msoLineSolid, MsoArrowheadStyle.msoArrowheadNone),
                (plain.Line.Weight, plain.Line.ForeColor.RGB, plain.Line.DashStyle, plain.Line.EndArrowheadStyle));
            // The most recent insert is left selected.
            Assert.Equal(plain.Name, _host.App.ActiveWindow.Selection.ShapeRange[1].Name);
        }

        [Fact]
        public void InsertSymbolJsonAddsTheGlyphOnItsCircle()
        {
            // The glyph is read from "char"; the second call passes it as "character", so both key
            // names are accepted.
            Assert.True(_host.Ui(() => A.InsertSymbolJson("{\"type\":\"char\",\"char\":\"✓\",\"variant\":\"dark\",\"fontSize\":14}")));
            Assert.True(_host.Ui(() => A.InsertSymbolJson("{\"type\":\"char\",\"character\":\"★\",\"variant\":\"light\"}")));
            // An unknown variant with no glyph is rejected, and nothing is added, as the count of
            // 2 confirms.
            Assert.False(_host.Ui(() => A.InsertSymbolJson("{\"variant\":\"huge\"}")));

            Assert.Equal(2, _host.Slide.Shapes.Count);
            PowerPoint.Shape dark = _host.Slide.Shapes[1], light = _host.Slide.Shapes[2];
            // The dark symbol is a 24 pt circle at 468, 258, so its centre is 480, 270.
            Assert.Equal((468f, 258f, 24f, 24f, MsoAutoShapeType.msoShapeOval), (dark.Left, dark.Top, dark.Width, dark.Height, dark.AutoShapeType));
            // Dark means a 0x333333 fill with a white, bold glyph at the requested font size.
            Assert.Equal((0x333333, "✓", 0xFFFFFF, 14f, MsoTriState.msoTrue), (dark.Fill.ForeColor.RGB, dark.TextFrame.TextRange.Text,
                dark.TextFrame.TextRange.Font.Color.RGB, dark.TextFrame.TextRange.Font.Size, dark.TextFrame.TextRange.Font.Bold));
            // The light symbol has no fill and a 1.5 pt outline, with a 0x333333 glyph. It sits 15
            // pt right of and below the first symbol.
            Assert.Equal((483f, 273f, MsoTriState.msoFalse, 1.5f, "★", 0x333333), (light.Left, light.Top, light.Fill.Visible,
                light.Line.Weight, light.TextFrame.TextRange.Text, light.TextFrame.TextRange.Font.Color.RGB));
            Assert.Equal(light.Name, _host.App.ActiveWindow.Selection.ShapeRange[1].Name);
        }

        [Fact]
        public void InsertSvgOnSlidePlacesTheIconAloneOrOnACircle()
        {
            // A minimal 24 by 24 SVG, Base64-encoded because InsertSvgOnSlide takes the image as
            // Base64 text.
            string svg = Convert.ToBase64String(Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\"/>"));
            Assert.True(_host.Ui(() => A.InsertSvgOnSlide(svg, true, "#C00000")));
            Assert.True(_host.Ui(() => A.InsertSvgOnSlide(svg, false, "")));
            // Text that is not valid Base64 makes the call return false and adds nothing.
            Assert.False(_host.Ui(() => A.InsertSvgOnSlide("not base64!", false, "")));

            PowerPoint.Shape group = _host.Slide.Shapes[1], alone = _host.Slide.Shapes[2];
            // In the grouped form, the circle is group item 1 and the picture is item 2.
            PowerPoint.Shape oval = group.GroupItems[1], pic = group.GroupItems[2];
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            // The circle is 80.64 wide from 439.68, centred on 480. Its "#C00000" fill reads back
            // as BGR 0x0000C0.
            Assert.Equal((439.68, 229.68, 80.64, 0x0000C0), (Math.Round(oval.Left, 3), Math.Round(oval.Top, 3), Math.Round(oval.Width, 3), oval.Fill.ForeColor.RGB));
            // The icon on the circle is 0.6 of its width (48.384 = 0.6 × 80.64) and shares its
            // centre: 455.808 + 24.192 = 480.
            Assert.Equal((MsoShapeType.msoPicture, 455.808, 245.808, 48.384), (pic.Type, Math.Round(pic.Left, 3), Math.Round(pic.Top, 3), Math.Round(pic.Width, 3)));
            // The lone icon is 48.24 wide, with its centre at 470.88 + 24.12 = 495, which is 15 pt
            // along as a second insert.
            Assert.Equal((MsoShapeType.msoPicture, 470.88, 260.88, 48.24), (alone.Type, Math.Round(alone.Left, 3), Math.Round(alone.Top, 3), Math.Round(alone.Width, 3)));
            Assert.Equal(alone.Name, _host.App.ActiveWindow.Selection.ShapeRange[1].Name);
        }

        [Fact]
        public void InsertTextboxTableJsonAddsAGroupedGridWithDividers()
        {
            // A 2 by 3 grid with both divider kinds yields 6 text cells, 1 row divider and 2
            // column dividers: 9 group items.
            Assert.True(_host.Ui(() => A.InsertTextboxTableJson("{\"rows\":2,\"cols\":3,\"rowDividers\":true,\"colDividers\":true}")));

            PowerPoint.Shape group = _host.Slide.Shapes.Cast<PowerPoint.Shape>().Single();
            PowerPoint.Shape[] items = group.GroupItems.Cast<PowerPoint.Shape>().ToArray();
            Assert.Equal(9, items.Length);
            // Cells run from 72 to 888 (816 wide). Each is 270.67 wide with a 2 pt gap, so 72 +
            // 272.67 = 344.67. Rows are 36 high: 247 and 285.
            Assert.Equal(new[] { "72 247", "344.67 247", "617.33 247", "72 285", "344.67 285", "617.33 285" },
                items.Take(6).Select(c => Math.Round(c.Left, 2) + " " + Math.Round(c.Top, 2)));
            Assert.All(items.Take(6), c => Assert.Equal(("Text", 270.67, 36f), (c.TextFrame.TextRange.Text, Math.Round(c.Width, 2), c.Height)));
            // Each divider sits in the middle of its 2 pt gap. The row line is at 284, midway
            // between 283 and 285, and spans 816. Column lines are at 343.67 and 616.33 and span
            // the 74 pt grid height.
            Assert.Equal(new[] { "72 284 816 0", "343.67 247 0 74", "616.33 247 0 74" },
                items.Skip(6).Select(l => Math.Round(l.Left, 2) + " " + Math.Round(l.Top, 2) + " " + Math.Round(l.Width, 2) + " " + Math.Round(l.Height, 2)));
            Assert.Equal(group.Name, _host.App.ActiveWindow.Selection.ShapeRange[1].Name);
        }

        [Fact]
        public void SendPresentationBothWritesPdfAndPptxThenNeedsOutlook()
        {
            // Both outputs are named after attachName and placed in the temp folder. They are
            // deleted first so that stale files cannot satisfy the asserts.
            string pdf = Path.Combine(Path.GetTempPath(), "Q3 review.pdf"), pptx = Path.ChangeExtension(pdf, ".pptx");
            File.Delete(pdf); File.Delete(pptx);

            // Begin runs the call off the test thread, so its modal error dialog can be read and
            // answered below.
            IAsyncResult r = _host.Begin(() => PaneActions.SendPresentation("{\"attachName\":\"Q3 review\",\"format\":\"both\"}"));
            Assert.StartsWith("Send As: Error creating email: ", _host.NextDialog(r));   // Mono: "Unmanaged activation is not supported"
            _host.Answer("OK");
            // Finish returns the call's result: false, because creating the email failed after
            // both files were written.
            Assert.False(_host.Finish(r));

            // A PDF file starts with "%PDF".
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            using (var zip = ZipFile.OpenRead(pptx)) Assert.NotNull(zip.GetEntry("ppt/slides/slide1.xml"));
            Assert.Equal("Presentation1", _host.App.ActivePresentation.Name);   // a copy: the deck keeps its name
        }

        [Fact]
        public void SendPresentationSelectedExportsOnlyTheSelectedSlides()
        {
            string pdf = Path.Combine(Path.GetTempPath(), "Two.pdf"), pptx = Path.ChangeExtension(pdf, ".pptx");
            _host.Ui(() =>
            {
                var slides = _host.App.ActivePresentation.Slides;
                // Two blank slides are added at positions 2 and 3. Selecting 1 and 3 then gives a
                // two-slide subset.
                slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutBlank);
                slides.Add(3, PowerPoint.PpSlideLayout.ppLayoutBlank);
                slides.Range(new[] { 1, 3 }).Select();
            });

            IAsyncResult r = _host.Begin(() => PaneActions.SendPresentation("{\"attachName\":\"Two\",\"format\":\"both\",\"slides\":\"selected\"}"));
            Assert.StartsWith("Send As: Error creating email: ", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);

            // "/Count 2 " is the PDF page-tree count, so only the two selected slides were
            // exported.
            Assert.Contains("/Count 2 ", File.ReadAllText(pdf));
            using (var zip = ZipFile.OpenRead(pptx))
                Assert.Equal(2, zip.Entries.Count(e => e.FullName.StartsWith("ppt/slides/slide")));
            // The temporary subset presentation does not stay open.
            Assert.Equal(1, _host.App.Presentations.Count);   // the subset deck is closed again
        }

        [Fact]
        public void StripPanelPartsRemovesOnlyOurTaskPane()
        {
            string path = Path.Combine(Path.GetTempPath(), "panel-parts.pptx");
            // The template is filled twice below: REF sets the reference id, and PROPS sets the
            // property list.
            const string we = "<we:webextension xmlns:we=\"http://schemas.microsoft.com/office/webextensions/webextension/2010/11\" id=\"{1}\">" +
                "<we:reference id=\"REF\" version=\"1.0.0.0\" store=\"en-US\" storeType=\"OMEX\"/><we:properties>PROPS</we:properties></we:webextension>";
            WriteZip(path,
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Override PartName=\"/ppt/webextensions/taskpanes.xml\" ContentType=\"application/vnd.ms-office.webextensiontaskpanes+xml\"/>" +
                    "<Override PartName=\"/ppt/webextensions/webextension1.xml\" ContentType=\"application/vnd.ms-office.webextension+xml\"/>" +
                    "<Override PartName=\"/ppt/webextensions/webextension2.xml\" ContentType=\"application/vnd.ms-office.webextension+xml\"/></Types>"),
                ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"ppt/presentation.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"http://schemas.microsoft.com/office/2011/relationships/webextensiontaskpanes\" Target=\"ppt/webextensions/taskpanes.xml\"/></Relationships>"),
                ("ppt/webextensions/taskpanes.xml", "<wetp:taskpanes xmlns:wetp=\"http://schemas.microsoft.com/office/webextensions/taskpanes/2010/11\">" +
                    "<wetp:taskpane dockstate=\"right\" visibility=\"0\" width=\"350\" row=\"1\">" +
                    "<wetp:webextensionref xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId1\"/></wetp:taskpane></wetp:taskpanes>"),
                ("ppt/webextensions/_rels/taskpanes.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.microsoft.com/office/2011/relationships/webextension\" Target=\"webextension1.xml\"/></Relationships>"),
                ("ppt/webextensions/webextension1.xml", we.Replace("REF", "wa200010944").Replace("PROPS", "<we:property name=\"ss_license_v1\" value=\"x\"/>")),
                ("ppt/webextensions/webextension2.xml", we.Replace("REF", "wa000000001").Replace("PROPS", "<we:property name=\"ss_license_v1\" value=\"y\"/><we:property name=\"keep\" value=\"z\"/>")),
                ("ppt/presentation.xml", "<p/>"));

            // Only webextension1 and the taskpane pointing at it are removed. The other extension
            // loses just its ss_license_v1 property, counted as the "other licence setting".
            Assert.Equal("removed 1 panel part(s); 1 other licence setting(s)", A.StripPanelParts(path));

            using (var zip = ZipFile.OpenRead(path))
            {
                // The taskpane part, its rels and webextension1 are gone; all other entries remain
                // in their original order.
                Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "ppt/webextensions/webextension2.xml", "ppt/presentation.xml" },
                    zip.Entries.Select(e => e.FullName));
                string ct = Read(zip, "[Content_Types].xml"), rels = Read(zip, "_rels/.rels"), theirs = Read(zip, "ppt/webextensions/webextension2.xml");
                Assert.DoesNotContain("taskpanes.xml", ct);
                Assert.DoesNotContain("webextension1.xml", ct);
                Assert.Contains("webextension2.xml", ct);
                // The package-level relationship to the taskpanes part (rId2) is removed, while
                // the main document relationship (rId1) remains.
                Assert.DoesNotContain("rId2", rels);
                Assert.Contains("rId1", rels);
                Assert.Contains("wa000000001", theirs);
                Assert.Contains("name=\"keep\" value=\"z\"", theirs);
                Assert.DoesNotContain("ss_license_v1", theirs);
            }

            // A zip with no [Content_Types].xml is reported as not an Office package and left as
            // it is.
            WriteZip(path, ("ppt/presentation.xml", "<p/>"));
            Assert.Equal("not an Office package: unchanged", A.StripPanelParts(path));
        }

        private static void WriteZip(string path, params (string name, string text)[] parts)
        {
            // ZipArchiveMode.Create needs a new file, so any earlier one is deleted.
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, text) in parts)
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        }

        private static string Read(ZipArchive zip, string name)
        {
            using (var r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd();
        }

        private static bool Busy()
        {
            // Reads PaneToggle's private static _busy through reflection. Any non-zero value means
            // a press is still being handled.
            return (int)typeof(PaneToggle).GetField("_busy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) != 0;
        }

        private void WaitFor(Func<bool> done)
        {
            // Polls for at most 500 × 20 ms, about 10 s, and stops early once the condition holds.
            for (int i = 0; i < 500 && !done(); i++) Thread.Sleep(20);
            // An empty UI call queues behind any work the command posted to the UI thread, so that
            // work has finished before the final check.
            _host.Ui(() => { });   // what the last run posted has run
            Assert.True(done());
        }
    }
}

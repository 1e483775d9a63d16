/*
 * Drives the add-in's text, format and clipboard commands through a shared PowerPoint host, one
 * test per command or pair of commands. Each test builds shapes on a fresh slide, selects them,
 * clicks a ribbon button by its id and then asserts on the shape properties. Commands that open a
 * dialog are started with Begin, answered through NextDialog and Answer, and completed with
 * Finish. The paste tests put data on the Windows clipboard and press Ctrl+V through the add-in's
 * keyboard hook. Colours are compared as 0x00BBGGRR integers.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Tests
{
    /// <summary>The text, format and clipboard commands, each from its ribbon button.</summary>
    [Collection("addin")]
    public sealed class TextTests
    {
        /// <summary>
        /// The fixture is shared by every test in the "addin" collection, so the PowerPoint session
        /// and any static add-in state carry over from test to test.
        /// </summary>
        private readonly AddinHost _host;

        public TextTests(AddinHost host)
        {
            _host = host;
            // xUnit builds a new instance of this class for each test, so each test starts on a
            // new deck while the host itself is reused.
            _host.NewDeck();
        }

        private const int Red = 0x0000FF, Green = 0x00FF00, Blue = 0xFF0000;   // 0x00BBGGRR

        /// <summary>
        /// Reads the text on the UI thread through the host, so it can be passed straight to Select
        /// in the LINQ checks below.
        /// </summary>
        private string Text(PowerPoint.Shape s) { return _host.Ui(() => s.TextFrame.TextRange.Text); }

        private PowerPoint.Shape Line(float x1, float y1, float x2, float y2)
        {
            // Shape creation goes through Ui as well, so the COM call runs on the thread that owns
            // PowerPoint.
            return _host.Ui(() => _host.Slide.Shapes.AddLine(x1, y1, x2, y2));
        }

        /// <summary>Answers the input box of Change Font Size with the text given.</summary>
        private void ChangeFontSize(string input)
        {
            // Begin starts the click without waiting for it, because the input box blocks the
            // command until it is answered; Finish then waits for the command to end.
            var r = _host.Begin(() => Connect.ClickButton("ss_change_font_size"));
            // Only the prompt's start is checked, so the rest of the message can change without
            // breaking the test.
            Assert.StartsWith("Change Font Size: Enter font size:", _host.NextDialog(r));
            _host.Answer("OK", input);
            _host.Finish(r);
        }

        [Fact]
        public void WordWrapAndNoWordWrap()
        {
            var a = _host.Box("A", 100, 100, 100, 20, "one two three four five");
            _host.Select(a);
            // The 100 pt wide box wraps five words onto several lines, so it is already taller
            // than 50 pt before any click.
            Assert.True(a.Height > 50f);

            _host.Click("ss_no_word_wrap");      // one line, the box widened: 23 chars x 9 + margins
            Assert.Equal(MsoTriState.msoFalse, a.TextFrame.WordWrap);
            // 23 characters at 9 pt each give 207, and the remaining 14.4 pt is the left and right
            // inner margin.
            Assert.Equal(221.4f, a.Width, 2);
            Assert.Equal(28.8f, a.Height, 2);

            _host.Click("ss_word_wrap");
            Assert.Equal(MsoTriState.msoTrue, a.TextFrame.WordWrap);
        }

        [Fact]
        public void ResizeToFitTextAndDoNotResize()
        {
            var a = _host.Box("A", 100, 100, 200, 200);
            _host.Ui(() => a.TextFrame.TextRange.Text = "Hello");
            _host.Select(a);

            // The box is 200 pt high at top 100, so its centre sits at 200; after it shrinks to
            // 28.8 pt the top is 200 - 14.4 = 185.6.
            _host.Click("ss_resize_to_fit_text");   // one 18 pt line + margins, middle anchor keeps the centre
            Assert.Equal(28.8f, a.Height, 2);
            Assert.Equal(185.6f, a.Top, 2);
            Assert.Equal(200f, a.Width);

            _host.Click("ss_do_not_resize");
            Assert.Equal(PowerPoint.PpAutoSize.ppAutoSizeNone, a.TextFrame.AutoSize);
            _host.Ui(() => a.TextFrame.TextRange.Text = "Hello\rworld");
            // With auto-size off, a second paragraph no longer grows the box, so the height stays
            // at the one-line value.
            Assert.Equal(28.8f, a.Height, 2);
        }

        [Fact]
        public void ToggleFillHidesAndBringsBackTheFill()
        {
            var a = _host.Box("A", 100, 100, 100, 50);
            _host.Select(a);

            _host.Click("ss_toggle_fill");
            Assert.Equal(MsoTriState.msoFalse, a.Fill.Visible);
            // Only the fill is toggled, and the outline is left visible.
            Assert.Equal(MsoTriState.msoTrue, a.Line.Visible);

            _host.Click("ss_toggle_fill");
            Assert.Equal(MsoTriState.msoTrue, a.Fill.Visible);
        }

        [Fact]
        public void ShapeToTextBoxAndTextToAutoshape()
        {
            var a = _host.Box("A", 100, 100, 100, 50);
            var line = Line(300, 100, 400, 100);
            _host.Select(a, line);

            _host.Click("ss_shape_to_text_box");    // fill and line off; a line (no text frame) keeps its line
            Assert.Equal(MsoTriState.msoFalse, a.Fill.Visible);
            Assert.Equal(MsoTriState.msoFalse, a.Line.Visible);
            // The shape stays an autoshape: only its fill and outline are hidden, and it is not
            // turned into a real text box.
            Assert.Equal(MsoShapeType.msoAutoShape, a.Type);
            // The line has no text frame, so the command leaves its outline alone.
            Assert.Equal(MsoTriState.msoTrue, line.Line.Visible);

            var b = _host.Box("B", 100, 300, 100, 50);
            var oval = _host.Ui(() => _host.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 300, 300, 80, 40));
            _host.Ui(() => { b.TextFrame.TextRange.Text = "B"; oval.Fill.ForeColor.RGB = Green; });
            _host.Select(b, oval);

            // The text box B and the green oval both become rounded rectangles, and the checks
            // below show that the text and the fill survive the change.
            _host.Click("ss_text_to_autoshape");
            Assert.Equal(MsoAutoShapeType.msoShapeRoundedRectangle, b.AutoShapeType);
            Assert.Equal(MsoAutoShapeType.msoShapeRoundedRectangle, oval.AutoShapeType);
            Assert.Equal("B", Text(b));
            Assert.Equal(Green, oval.Fill.ForeColor.RGB);
        }

        [Fact]
        public void DefaultTextFormatGivesTheBodyFontPlain()
        {
            var a = _host.Box("A", 100, 100, 200, 20, "Hello");
            _host.Ui(() =>
            {
                var f = a.TextFrame.TextRange.Font;
                f.Name = "Arial"; f.Size = 20; f.Bold = MsoTriState.msoTrue; f.Italic = MsoTriState.msoTrue;
                f.Underline = MsoTriState.msoTrue; f.Color.RGB = Red;
            });
            _host.Select(a);

            _host.Click("ss_default_text_format");

            // The expected values are the body font at 12 pt with bold, italic and underline
            // cleared, and colour 0, which is black in 0x00BBGGRR.
            var font = a.TextFrame.TextRange.Font;
            Assert.Equal("Calibri", font.Name);
            Assert.Equal(12f, font.Size);
            Assert.Equal(MsoTriState.msoFalse, font.Bold);
            Assert.Equal(MsoTriState.msoFalse, font.Italic);
            Assert.Equal(MsoTriState.msoFalse, font.Underline);
            Assert.Equal(0, font.Color.RGB);
        }

        [Fact]
        public void CycleAccentColorsTakesTheThemeAccentsInTurn()
        {
            // a new PowerPoint session starts at Accent 1; the fixture's session is shared
            typeof(Connect).Assembly.GetType("ObdeTor.Addin.Commands.TextCommands")
                .GetField("_accentIdx", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            // A has a fill and text, while T is a text-only box; the command is expected to colour
            // both fill and text of A but only the text of T.
            var a = _host.Box("A", 100, 100, 100, 50);
            var t = _host.Box("T", 300, 100, 100, 20, "text");
            _host.Ui(() => a.TextFrame.TextRange.Text = "filled");
            _host.Select(a, t);

            _host.Click("ss_cycle_accent_colors");
            // In 0x00BBGGRR, 0xC47244 is blue C4, green 72 and red 44, which is the #4472C4 in the
            // comment.
            Assert.Equal(0xC47244, t.TextFrame.TextRange.Font.Color.RGB);   // #4472C4
            Assert.Equal(0xC47244, a.Fill.ForeColor.RGB);
            Assert.Equal(0xC47244, a.TextFrame.TextRange.Font.Color.RGB);
            // T gets no fill, so a text-only box stays unfilled.
            Assert.Equal(MsoTriState.msoFalse, t.Fill.Visible);

            _host.Click("ss_cycle_accent_colors");
            // The second click moves on to the next accent, which shows the index is kept between
            // clicks.
            Assert.Equal(0x317DED, t.TextFrame.TextRange.Font.Color.RGB);   // #ED7D31
            Assert.Equal(0x317DED, a.Fill.ForeColor.RGB);
        }

        [Fact]
        public void ChangeFontSizeSetsTheEnteredSizeClamped()
        {
            var a = _host.Box("A", 100, 100, 200, 20, "Hello");
            _host.Select(a);

            ChangeFontSize("20");
            Assert.Equal(20f, a.TextFrame.TextRange.Font.Size);

            ChangeFontSize("0.5");
            // 0.5 is below the lower bound, so the size is clamped up to 1.
            Assert.Equal(1f, a.TextFrame.TextRange.Font.Size);
        }

        [Fact]
        public void ChangeFontSizeWithNothingEnteredChangesNothing()
        {
            var a = _host.Box("A", 100, 100, 200, 20, "Hello");
            _host.Select(a);

            ChangeFontSize("");
            ChangeFontSize("big");
            // An empty answer and a non-number both leave the box at its starting 18 pt.
            Assert.Equal(18f, a.TextFrame.TextRange.Font.Size);
        }

        [Fact]
        public void PickUpStyleThenApplyStyle()
        {
            var src = _host.Box("Src", 100, 100, 200, 20, "Source");
            var dst = _host.Box("Dst", 100, 300, 200, 20, "Target");
            _host.Ui(() =>
            {
                var f = src.TextFrame.TextRange.Font;
                f.Name = "Arial"; f.Size = 24; f.Bold = MsoTriState.msoTrue; f.Color.RGB = Red;
                src.Fill.ForeColor.RGB = Green;
                src.Line.ForeColor.RGB = Blue; src.Line.Weight = 3;
            });
            _host.Select(src);
            _host.Click("ss_pickup_style");
            _host.Select(dst);
            _host.Click("ss_apply_style");

            var font = dst.TextFrame.TextRange.Font;
            // Italic is expected false because the source font was never made italic, which shows
            // the full style is copied and not just the fields that were set.
            Assert.Equal(new object[] { "Arial", 24f, MsoTriState.msoTrue, MsoTriState.msoFalse, Red },
                         new object[] { font.Name, font.Size, font.Bold, font.Italic, font.Color.RGB });
            Assert.Equal(new object[] { MsoTriState.msoTrue, Green, MsoTriState.msoTrue, Blue, 3f },
                         new object[] { dst.Fill.Visible, dst.Fill.ForeColor.RGB, dst.Line.Visible, dst.Line.ForeColor.RGB, dst.Line.Weight });

            // A shape without text picks up no font: the target's own stays.
            _host.Ui(() => { font.Bold = MsoTriState.msoFalse; font.Italic = MsoTriState.msoTrue; font.Color.RGB = Green; });
            // The line has no text frame, so this pickup stores no font, and the apply below must
            // leave the target's bold, italic and colour as they are.
            _host.Select(Line(10, 400, 200, 400));
            _host.Click("ss_pickup_style");
            _host.Select(dst);
            _host.Click("ss_apply_style");
            Assert.Equal(new object[] { MsoTriState.msoFalse, MsoTriState.msoTrue, Green }, new object[] { font.Bold, font.Italic, font.Color.RGB });
        }

        [Fact]
        public void ConvertToDotsFillsEveryTextFrame()
        {
            var a = _host.Box("A", 100, 100, 200, 20, "Some text");
            var b = _host.Box("B", 100, 300, 100, 50);
            _host.Select(a, b);

            _host.Click("ss_convert_to_dots");

            // B started with no text, but it has a text frame, so it is filled with the dots too.
            Assert.Equal("...", Text(a));
            Assert.Equal("...", Text(b));
            // Both shapes are still selected after the command.
            Assert.Equal(2, _host.Ui(() => _host.App.ActiveWindow.Selection.ShapeRange.Count));
        }

        [Fact]
        public void ParagraphOptionsOpensTheParagraphDialog()
        {
            _host.Click("ss_paragraph_options");
            // Executed is the host's record of the command bar commands run, so the test only
            // checks that the paragraph dialog was asked for, once.
            Assert.Equal(new[] { "ParagraphDialog" }, _host.App.CommandBars.Executed);
        }

        [Fact]
        public void CycleCaseTurnsTitleSentenceUpper()
        {
            var a = _host.Box("A", 100, 100, 300, 20, "hello world");
            _host.Select(a);

            // The cycle goes from lower case to Title, then Sentence, then UPPER, and then back to
            // lower case.
            _host.Click("ss_cycle_case");
            Assert.Equal("Hello World", Text(a));
            _host.Click("ss_cycle_case");
            Assert.Equal("Hello world", Text(a));
            _host.Click("ss_cycle_case");
            Assert.Equal("HELLO WORLD", Text(a));
            _host.Click("ss_cycle_case");
            Assert.Equal("hello world", Text(a));

            // Characters is 1-based, so (7, 5) picks "world" after the six characters of "hello ";
            // the next cycle changes only that range.
            _host.Ui(() => a.TextFrame.TextRange.Characters(7, 5).Select());   // selected text only
            _host.Click("ss_cycle_case");
            Assert.Equal("hello World", Text(a));
        }

        [Fact]
        public void StraightenLinesSnapsNearlyStraightLinesOnly()
        {
            var flat = Line(100, 100, 200, 108);
            var steep = Line(300, 200, 306, 300);
            var slant = Line(500, 100, 600, 160);
            _host.Select(flat, steep, slant);

            _host.Click("ss_straighten_lines");

            // The flat line drops 8 pt over 100 and is snapped level at its midpoint, 100 + 8/2 =
            // 104, so its height becomes 0.
            Assert.Equal(new[] { 104f, 0f }, new[] { flat.Top, flat.Height });
            // The steep line shifts 6 pt over 100 and is snapped upright at x = 300 + 6/2 = 303.
            Assert.Equal(new[] { 303f, 0f }, new[] { steep.Left, steep.Width });
            // The slant line rises 60 pt over 100, so it is left unchanged.
            Assert.Equal(new[] { 100f, 60f }, new[] { slant.Top, slant.Height });
        }

        [Fact]
        public void JoinThenSplitTextBoxes()
        {
            var a = _host.Box("A", 50, 100, 300, 20, "Alpha");
            var b = _host.Box("B", 50, 200, 300, 20, "Beta");
            var c = _host.Box("C", 50, 300, 300, 20, "Gamma");
            _host.Select(a, b, c);

            _host.Click("ss_split_join_textboxes");
            // Joining keeps only the first box, A, and deletes the other two.
            Assert.Equal(1, _host.Slide.Shapes.Count);
            Assert.Equal("Alpha\rBeta\rGamma", Text(a));
            // The texts are joined with \r, so each source box becomes one paragraph.
            Assert.Equal(3, a.TextFrame.TextRange.Paragraphs().Count);

            // The same button splits when one box with several paragraphs is selected.
            _host.Click("ss_split_join_textboxes");   // the joined box is still selected
            var boxes = _host.Slide.Shapes.ToList();
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, boxes.Select(Text).ToArray());
            // The split boxes start at the joined box's top and are stacked 33.8 pt apart;
            // rounding to one decimal avoids float noise.
            Assert.Equal(new[] { 100f, 133.8f, 167.6f }, boxes.Select(s => (float)System.Math.Round(s.Top, 1)).ToArray());
            Assert.All(boxes, s => Assert.Equal(50f, s.Left));

            // A first shape without text (a line) stays, and the text goes into the first text box.
            var line = Line(400, 100, 500, 100);
            // The line is selected first and has no text, so the join uses the first text box in
            // the selection as the target.
            _host.Select(line, boxes[0], boxes[1]);
            _host.Click("ss_split_join_textboxes");
            Assert.Equal("Alpha\rBeta", Text(boxes[0]));
            // The second box is deleted; the third box and the line stay in their slide order.
            Assert.Equal(new[] { boxes[0].Name, boxes[2].Name, line.Name }, _host.Slide.Shapes.Select(s => s.Name).ToArray());
        }

        [Fact]
        public void FixThemeFontsRelinksTitleAndBodyOnYesOnly()
        {
            var slide = _host.Ui(() => _host.App.ActivePresentation.Slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutTitleOnly));
            var title = _host.Ui(() => slide.Shapes[1]);
            var body = _host.Box("Body", 100, 200, 300, 20, "Body");
            var star = _host.Box("Star", 100, 300, 100, 20, "\u2605");
            _host.Ui(() =>
            {
                title.TextFrame.TextRange.Text = "Title";
                title.TextFrame.TextRange.Font.Name = "Arial";
                body.TextFrame.TextRange.Font.Name = "Times New Roman";
                star.TextFrame.TextRange.Font.Name = "Wingdings";
            });
            // TextFrame2 returns the stored font name, such as a theme reference, while TextFrame
            // returns the resolved face; the checks below use both.
            System.Func<PowerPoint.Shape, string> stored = s => _host.Ui(() => s.TextFrame2.TextRange.Font.Name);

            var r = _host.Begin(() => Connect.ClickButton("ss_fix_theme_fonts"));
            // The Wingdings run is not counted, so symbol fonts are left out of the replacement.
            Assert.StartsWith("ObdeTor: Replace 2 runs in 2 fonts (Arial x1, Times New Roman x1) with the theme fonts?", _host.NextDialog(r));
            _host.Answer("No");
            _host.Finish(r);
            // Answering No leaves both fonts as they were.
            Assert.Equal(new[] { "Arial", "Times New Roman" }, new[] { stored(title), stored(body) });

            r = _host.Begin(() => Connect.ClickButton("ss_fix_theme_fonts"));
            Assert.EndsWith("Titles -> Calibri Light, everything else -> Calibri.", _host.NextDialog(r));
            _host.Answer("Yes");
            _host.Finish(r);
            // "+mj-lt" and "+mn-lt" are Office's references to the theme's major (heading) and
            // minor (body) Latin fonts; the title gets the heading font, the body gets the body
            // font, and Wingdings stays.
            Assert.Equal(new[] { "+mj-lt", "+mn-lt", "Wingdings" }, new[] { stored(title), stored(body), stored(star) });
            Assert.Equal("Calibri Light", title.TextFrame.TextRange.Font.Name);

            r = _host.Begin(() => Connect.ClickButton("ss_fix_theme_fonts"));
            // With nothing left to replace, the command only reports the theme fonts and asks for
            // OK.
            Assert.Equal("ObdeTor: All text already uses the theme fonts (Heading: Calibri Light, Body: Calibri).", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);
        }

        [Fact]
        public void PasteUnformattedTextAtTheCaretOrInANewBox()
        {
            var a = _host.Box("A", 100, 300, 300, 20, "Intro: ");
            _host.Ui(() => Clipboard.SetText("Hello world"));
            // Characters(8, 0) is an empty range right after "Intro: " (7 characters), so it works
            // as a caret.
            _host.Ui(() => a.TextFrame.TextRange.Characters(8, 0).Select());

            // With a caret in text, the clipboard text is inserted at that point.
            _host.Click("ss_paste_unformatted_text");
            Assert.Equal("Intro: Hello world", Text(a));

            _host.Select(a);
            // With the shape itself selected and no caret, the text goes into a new box, and A is
            // not changed.
            _host.Click("ss_paste_unformatted_text");
            var box = _host.Ui(() => _host.App.ActiveWindow.Selection.ShapeRange[1]);
            Assert.NotEqual(a.Name, box.Name);
            Assert.Equal("Hello world", Text(box));
            // The new box is placed at (100, 100) with a width of 400.
            Assert.Equal(new[] { 100f, 100f, 400f }, new[] { box.Left, box.Top, box.Width });
            Assert.Equal("Intro: Hello world", Text(a));
        }

        [Fact]
        public void PasteFromExcelFillsTheBoxesInReadingOrder()
        {
            // a 2x2 grid, selected in no particular order
            var d = _host.Box("D", 300, 202, 100, 50);
            var a = _host.Box("A", 100, 100, 100, 50);
            var c = _host.Box("C", 100, 200, 100, 50);
            var b = _host.Box("B", 300, 103, 100, 50);
            // The selection order is scrambled. A (top 100) and B (top 103) count as one row, C
            // and D as the next, so reading order is A, B, C, D despite the small offsets.
            _host.Select(d, a, c, b);
            // Tab separates cells and CRLF separates rows, so this is a 2x2 grid.
            _host.Ui(() => Clipboard.SetText("a\tb\r\nc\td\r\n"));
            // CtrlV returns true here, so the keyboard hook itself took the paste and PowerPoint
            // did not.
            Assert.True(CtrlV());
            Assert.Equal(new[] { "a", "b", "c", "d" }, new[] { a, b, c, d }.Select(Text).ToArray());

            _host.Ui(() => Clipboard.SetText("1\t2\t3\t4\t5"));   // extra cells are dropped
            _host.Click("ss_paste_from_excel");
            // Five cells go into four boxes in reading order, and the fifth is dropped.
            Assert.Equal(new[] { "1", "2", "3", "4" }, new[] { a, b, c, d }.Select(Text).ToArray());
        }

        [Fact]
        public void PasteFromExcelLeavesOtherClipboardsToPowerPoint()
        {
            var a = _host.Box("A", 100, 100, 100, 50);
            var b = _host.Box("B", 300, 100, 100, 50);
            // B is selected before A, but A is on the left, so A comes first in reading order.
            _host.Select(b, a);

            _host.Ui(() => Clipboard.SetText("plain"));
            Assert.False(CtrlV());
            _host.Ui(() => Clipboard.SetText("42\r\n"));                 // a newline alone is not a table...
            Assert.False(CtrlV());
            _host.Ui(() => Clipboard.SetDataObject(Clip("a\tb", "Art::GVML ClipFormat"), true));   // ...nor a picture
            Assert.False(CtrlV());
            // None of the three refused pastes wrote into the boxes.
            Assert.Equal(new[] { "", "" }, new[] { Text(a), Text(b) });

            _host.Ui(() => Clipboard.SetDataObject(Clip("42\r\n", "XML Spreadsheet"), true));    // ...but an Excel cell is
            Assert.True(CtrlV());
            // The one cell goes into the first box in reading order, and B stays empty.
            Assert.Equal(new[] { "42", "" }, new[] { Text(a), Text(b) });
        }

        private static DataObject Clip(string text, string format)
        {
            var o = new DataObject();
            o.SetText(text);
            // The one-byte stream only adds the named format next to the text; the command looks
            // at which formats are present, not at this data.
            o.SetData(format, new System.IO.MemoryStream(new byte[] { 1 }));
            return o;
        }

        /// <summary>Ctrl+V through the keyboard hook; true when the add-in took the paste.</summary>
        private bool CtrlV()
        {
            // The hook is turned on only for this key press; it must report success before the key
            // is sent.
            Assert.True(_host.Ui(() => _host.Automation.SetKeyboardHook(true)));
            // The finally block turns the hook off again even if Key throws, so a failure does not
            // leave it active for later tests.
            try { return _host.Key(Keys.Control, (int)Keys.V); }
            finally { _host.Ui(() => _host.Automation.SetKeyboardHook(false)); }
        }
    }
}

/*
 * Exercises the add-in's insert, table, Harvey ball, view and deck-wide commands through their
 * ribbon button ids on a fresh deck from the shared AddinHost. Each test then checks the shapes,
 * slides, windows, print jobs or stored settings the command leaves behind. Commands that show an
 * input box or message are driven asynchronously: Input starts the click, answers the first box
 * and returns whatever dialog follows, and the test then answers it or finishes the click. Tests
 * that touch state outliving the deck, such as the flag picture cache in the temp folder or the
 * stored stamp labels, undo their part in a finally block. Layout numbers assume a 960 by 540
 * point slide.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin.Settings;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Tests
{
    /// <summary>Inserts, tables, Harvey balls, views and deck tools, each from its ribbon button.</summary>
    [Collection("addin")]
    public sealed class InsertDeckTests
    {
        /// <summary>
        /// Fixture shared across the xUnit "addin" collection, so these tests never run in parallel
        /// with the arrangement tests.
        /// </summary>
        private readonly AddinHost _host;

        /// <summary>
        /// xUnit creates an instance per test, so every test starts from its own empty deck.
        /// </summary>
        public InsertDeckTests(AddinHost host)
        {
            _host = host;
            _host.NewDeck();
        }

        private PowerPoint.Application App => _host.App;
        /// <summary>
        /// Returns the shapes of the given slide from back to front, as an array, so that indices
        /// follow the order in which the commands created them.
        /// </summary>
        private PowerPoint.Shape[] All(int slide = 1) => _host.Ui(() => App.ActivePresentation.Slides[slide].Shapes.ToArray());
        private string[] Selected() => _host.Ui(() => App.ActiveWindow.Selection.ShapeRange.Cast<PowerPoint.Shape>().Select(s => s.Name).ToArray());
        /// <summary>
        /// Packs a colour the way PowerPoint's RGB property does, with red in the low byte:
        /// Rgb(255, 255, 102) is 0x66FFFF.
        /// </summary>
        private static int Rgb(int r, int g, int b) => r | g << 8 | b << 16;
        /// <summary>
        /// Returns left, top, width and height, the order every layout assertion uses.
        /// </summary>
        private static float[] Box(PowerPoint.Shape s) => new[] { s.Left, s.Top, s.Width, s.Height };

        private PowerPoint.Slide AddSlide(PowerPoint.PpSlideLayout layout = PowerPoint.PpSlideLayout.ppLayoutBlank)
        {
            return _host.Ui(() => App.ActivePresentation.Slides.Add(App.ActivePresentation.Slides.Count + 1, layout));
        }

        /// <summary>
        /// Builds a table whose total width is the sum of the column widths and whose rows are 40
        /// points each, then sets every column so the widths are exact. For example, Table(2, 3,
        /// 100, 100, 100, 100, 100) gives a table 300 by 80 at (100, 100).
        /// </summary>
        private PowerPoint.Shape Table(int rows, int cols, float left, float top, params float[] widths)
        {
            return _host.Ui(() =>
            {
                PowerPoint.Shape t = _host.Slide.Shapes.AddTable(rows, cols, left, top, widths.Sum(), rows * 40f);
                for (int c = 1; c <= cols; c++) t.Table.Columns[c].Width = widths[c - 1];
                return t;
            });
        }

        /// <summary>Answers one input box the work opens and returns the dialog that follows it (or null).</summary>
        private string Input(string button, string input, out IAsyncResult r)
        {
            // Begin lets the test reach the input box while the click is still running.
            r = _host.Begin(() => Connect.ClickButton(button));
            Assert.NotNull(_host.NextDialog(r));
            // A null input stands for pressing Cancel.
            _host.Answer(input == null ? "Cancel" : "OK", input);
            return _host.NextDialog(r, 15000);   // the flag download gives up after 10 s
        }

        [Fact]
        public void InsertTextBoxTwiceStacksTheSecondBelowTheFirst()
        {
            _host.Click("ss_insert_textbox");
            _host.Click("ss_insert_textbox");

            PowerPoint.Shape[] s = All();
            Assert.Equal(2, s.Length);
            Assert.All(s, x => Assert.Equal("Text", x.TextFrame.TextRange.Text));
            // The first box lands 14.4 points from the left and 100 points down. The second shares
            // its left and starts 7.2 points below the first one's bottom.
            Assert.Equal(new[] { 14.4f, 100f }, new[] { s[0].Left, s[0].Top });
            Assert.Equal(s[0].Left, s[1].Left);
            Assert.Equal(s[0].Top + s[0].Height + 7.2f, s[1].Top, 3);
        }

        [Fact]
        public void StickerDialogInsertsTypedAndSavedStickersAlongTheBottom()
        {
            _host.Click("ss_insert_sticker");
            // The sticker dialog stays open after the click, so the test works its controls
            // directly and closes it itself.
            Form f = _host.Forms().Single(x => x.Text == "Insert Sticker");
            _host.Ui(() =>
            {
                TextBox box = f.Controls.OfType<TextBox>().Single();
                Button insert = f.Controls.OfType<Button>().Single(b => b.Text == "Insert");
                insert.PerformClick();                       // blank: nothing
                box.Text = "Final";
                insert.PerformClick();
                // A successful insert clears the box, ready for the next label.
                Assert.Equal("", box.Text);
                LinkLabel draft = f.Controls.OfType<LinkLabel>().Single(l => l.Text == "Draft");
                // OnLinkClicked is protected, so reflection is used to raise LinkClicked for the
                // saved Draft link as a real click would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(draft, new object[] { new LinkLabelLinkClickedEventArgs(draft.Links[0]) });
                f.Close();
            });

            PowerPoint.Shape[] s = All();
            Assert.Equal(2, s.Length);
            Assert.StartsWith("Sticker_Final_", s[0].Name);
            Assert.StartsWith("Sticker_Draft_", s[1].Name);
            // Stickers run left to right from 20 with 20-point gaps, and each bottom edge sits at
            // 530, 10 points above the slide's bottom.
            Assert.Equal(20f, s[0].Left);
            Assert.Equal(20f + s[0].Width + 20f, s[1].Left, 3);
            Assert.All(s, x => Assert.Equal(530f, x.Top + x.Height, 3));
            // Only the latest sticker stays selected.
            Assert.Equal(new[] { s[1].Name }, Selected());
        }

        [Fact]
        public void YellowStickyGoesTopRightThenBelowTheLastOne()
        {
            _host.Click("ss_insert_yellow_sticky");
            _host.Click("ss_insert_yellow_sticky");

            // The rectangle is still middle-anchored when AutoSize fits it (36 -> 27.2 pt): its centre
            // stays, so the top is 14.4 + 4.4; the anchor goes to top only afterwards.
            PowerPoint.Shape[] s = All();
            // The right edge is 795.84 + 149.76 = 945.6, which is 14.4 points in from 960.
            Assert.Equal(new[] { 795.84f, 18.8f, 149.76f, 27.2f }, Box(s[0]).Select(v => (float)Math.Round(v, 2)));
            Assert.Equal(new[] { 795.84f, 57.6f }, new[] { s[1].Left, s[1].Top }.Select(v => (float)Math.Round(v, 2)));
            Assert.Equal(Rgb(255, 255, 102), s[1].Fill.ForeColor.RGB);
            // After the insert, the sticky's text is selected.
            Assert.Equal(PowerPoint.PpSelectionType.ppSelectionText, App.ActiveWindow.Selection.Type);
        }

        [Fact]
        public void SourceFooterAddsTheFootnoteOnceThenSelectsIt()
        {
            _host.Click("ss_insert_source_footer");
            // With nothing selected, the second click still adds no second footnote.
            _host.Ui(() => App.ActiveWindow.Selection.Unselect());
            _host.Click("ss_insert_source_footer");

            PowerPoint.Shape fn = All().Single();
            // The footnote sits 36 points in from the left and bottom edges: 36 + 888 = 924 = 960
            // - 36, and the top is 540 - 36 = 504.
            Assert.Equal(new[] { 36f, 504f, 888f }, new[] { fn.Left, fn.Top, fn.Width });
            PowerPoint.TextRange t = fn.TextFrame.TextRange;
            Assert.Equal("Source: ", t.Text);
            Assert.Equal(8f, t.Font.Size);
            Assert.Equal(MsoTriState.msoTrue, t.Font.Italic);
            Assert.Equal(Rgb(128, 128, 128), t.Font.Color.RGB);
            // The second click leaves the existing footnote selected.
            Assert.Equal(new[] { fn.Name }, Selected());
        }

        [Fact]
        public void LegendAddsASelectedGroupOfThreeSwatchesAndLabels()
        {
            _host.Click("ss_insert_legend");

            PowerPoint.Shape g = All().Single();
            Assert.Equal(MsoShapeType.msoGroup, g.Type);
            Assert.Equal(new[] { g.Name }, Selected());
            // Group items alternate swatch and label, so even indices are swatches and odd ones
            // are labels.
            PowerPoint.Shape[] items = g.GroupItems.ToArray();
            // Swatches sit at left 50 on rows 25 points apart starting at top 50. Each label is 20
            // points to the right of its swatch and 2 points higher.
            Assert.Equal(new[] { 50f, 50f, 70f, 48f, 50f, 75f, 70f, 73f, 50f, 100f, 70f, 98f },
                items.SelectMany(x => new[] { x.Left, x.Top }));
            Assert.Equal(new[] { Rgb(0, 51, 141), Rgb(0, 142, 194), Rgb(166, 166, 166) },
                new[] { 0, 2, 4 }.Select(i => items[i].Fill.ForeColor.RGB));
            Assert.Equal(new[] { "Series 1", "Series 2", "Series 3" },
                new[] { 1, 3, 5 }.Select(i => items[i].TextFrame.TextRange.Text));
        }

        [Fact]
        public void FlagAsksForACountryAndInsertsTheCachedPicture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ss_flags");
            string png = Path.Combine(dir, "fr.png"), gb = Path.Combine(dir, "gb.png");
            bool newDir = !Directory.Exists(dir), mine = !File.Exists(png), mineGb = !File.Exists(gb);   // the cache is the shared /tmp: undo only our part
            Directory.CreateDirectory(dir);
            // Writes a 30 by 20 picture only if none is cached, so an existing file is never
            // overwritten.
            if (mine) using (var bmp = new Bitmap(30, 20)) bmp.Save(png, ImageFormat.Png);
            // gb.png is copied from fr.png, again only when absent, so the UK case can be served
            // from the cache.
            if (mineGb) File.Copy(png, gb);
            try
            {
                IAsyncResult r;
                // An unknown country name gets a message naming it; OK dismisses the message, and
                // the click then finishes.
                Assert.StartsWith("Insert Flag: Country not found: Atlantis\r\n", Input("ss_insert_flag", "Atlantis", out r));
                _host.Answer("OK");
                _host.Finish(r);
                // A code whose flag cannot be fetched gets its own message, and after both
                // failures the slide is still empty.
                Assert.StartsWith("Insert Flag: Could not download flag for QZ.\r\n", Input("ss_insert_flag", "QZ", out r));
                _host.Answer("OK");
                _host.Finish(r);
                Assert.Empty(All());

                // A null result means no dialog followed the input box, so the flag went in
                // without a message.
                Assert.Null(Input("ss_insert_flag", "France", out r));
                _host.Finish(r);
                PowerPoint.Shape pic = All().Single();
                Assert.Equal(MsoShapeType.msoPicture, pic.Type);
                // The 30 by 20 cached picture comes in at (50, 50), 100 wide and 67 tall.
                Assert.Equal(new[] { 50f, 50f, 100f, 67f }, Box(pic));
                Assert.Equal(new[] { pic.Name }, Selected());

                Assert.Null(Input("ss_insert_flag", "UK", out r));   // the name's code GB, not the letters typed
                _host.Finish(r);
                // The UK flag is added as a second shape.
                Assert.Equal(2, All().Length);
            }
            finally
            {
                // Only the files and the folder this test created are removed, and the folder only
                // if it ended up empty.
                if (mine) File.Delete(png);
                if (mineGb) File.Delete(gb);
                if (newDir && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
        }

        [Fact]
        public void ResetFixedElementsSnapsFooterAndSlideNumberBackToTheLayout()
        {
            _host.Ui(() =>
            {
                // Showing the footer and slide number brings in their placeholders. Every shape is
                // then moved and narrowed so the reset has something to undo.
                _host.Slide.HeadersFooters.Footer.Visible = MsoTriState.msoTrue;
                _host.Slide.HeadersFooters.SlideNumber.Visible = MsoTriState.msoTrue;
                foreach (PowerPoint.Shape p in _host.Slide.Shapes) { p.Left = 10; p.Top = 10; p.Width = 50; }
            });

            _host.Click("ss_reset_fixed_elements");

            PowerPoint.Shape[] s = All();
            // The first placeholder returns centred, at 318 + 324 / 2 = 480, and the second goes
            // to the right, ending at 678 + 216 = 894.
            Assert.Equal(new[] { 318f, 500.5f, 324f, 28.75f }, Box(s[0]));
            Assert.Equal(new[] { 678f, 500.5f, 216f, 28.75f }, Box(s[1]));
        }

        [Fact]
        public void InsertNewSlideAddsABlankSlideAfterTheCurrentOne()
        {
            // A title-only slide is appended as slide 2, so a blank slide inserted after slide 1
            // pushes it to slide 3.
            PowerPoint.Slide second = AddSlide(PowerPoint.PpSlideLayout.ppLayoutTitleOnly);

            _host.Click("ss_insert_new_slide");

            PowerPoint.Slides slides = App.ActivePresentation.Slides;
            Assert.Equal(3, slides.Count);
            Assert.Same(second, slides[3]);
            // The view moves to the new slide, which holds no shapes.
            Assert.Same(slides[2], App.ActiveWindow.View.Slide);
            Assert.Equal(0, slides[2].Shapes.Count);
        }

        [Fact]
        public void TableTextToggleExplodesATableAndTabulatesBoxes()
        {
            PowerPoint.Shape t = Table(2, 3, 100, 100, 100, 100, 100);
            // Each cell's text is its row and column, which the exploded boxes must carry over.
            _host.Ui(() => { for (int r = 1; r <= 2; r++) for (int c = 1; c <= 3; c++) t.Table.Cell(r, c).Shape.TextFrame.TextRange.Text = r + "," + c; });
            _host.Select(t);

            _host.Click("ss_table_text_toggle");

            PowerPoint.Shape[] boxes = All();
            Assert.Equal(new[] { "Cell 1,1", "Cell 1,2", "Cell 1,3", "Cell 2,1", "Cell 2,2", "Cell 2,3" }, boxes.Select(b => b.Name));
            Assert.Equal(new[] { "1,1", "1,2", "1,3", "2,1", "2,2", "2,3" }, boxes.Select(b => b.TextFrame.TextRange.Text));
            // Box 1,1 takes its cell's place at (100, 100), 100 by 40. Box 2,3 sits at (300, 140),
            // matching the 100-wide columns and 40-high rows.
            Assert.Equal(new[] { 100f, 100f, 100f, 40f, 300f, 140f, 100f, 40f }, Box(boxes[0]).Concat(Box(boxes[5])));
            Assert.Equal(6, Selected().Length);

            _host.Ui(() => { foreach (PowerPoint.Shape b in boxes) b.Delete(); });
            // Four 100 by 30 boxes in a 2 by 2 grid: i % 2 picks the column at left 100 or 250,
            // and i / 2 picks the row at top 100 or 150. The sixth argument is each box's text.
            var four = new[] { "A", "B", "C", "D" }.Select((n, i) => _host.Box(n, 100 + 150 * (i % 2), 100 + 50 * (i / 2), 100, 30, n)).ToArray();
            // AutoSize is turned off first, since an autosizing box could change its height away
            // from 30 and with it the bounds.
            _host.Ui(() => { foreach (PowerPoint.Shape b in four) { b.TextFrame.AutoSize = PowerPoint.PpAutoSize.ppAutoSizeNone; b.Height = 30; } });
            _host.Select(four);

            _host.Click("ss_table_text_toggle");

            PowerPoint.Shape table = All().Single();
            // The table covers the boxes' bounds, 100..350 by 100..180, giving 250 by 80 at (100,
            // 100).
            Assert.Equal(new[] { 100f, 100f, 250f, 80f }, Box(table));
            PowerPoint.Table tb = table.Table;
            // That size is split evenly into two 125-point columns and two 40-point rows.
            Assert.Equal(new[] { 125f, 125f, 40f, 40f }, new[] { tb.Columns[1].Width, tb.Columns[2].Width, tb.Rows[1].Height, tb.Rows[2].Height });
            // Cells are filled row by row in reading order.
            Assert.Equal("A B C D", string.Join(" ", new[] { tb.Cell(1, 1), tb.Cell(1, 2), tb.Cell(2, 1), tb.Cell(2, 2) }.Select(c => c.Shape.TextFrame.TextRange.Text)));
            Assert.Equal(new[] { table.Name }, Selected());
        }

        [Fact]
        public void EvenTableColumnsEvensAllColumnsOrTheSelectedOnes()
        {
            PowerPoint.Shape t = Table(2, 3, 50, 50, 100, 200, 300);
            _host.Select(t);
            _host.Click("ss_even_table_columns");
            // 600 points shared by three columns gives 200 each.
            Assert.Equal(new[] { 200f, 200f, 200f }, t.Table.Columns.Select(c => c.Width));

            PowerPoint.Shape u = Table(2, 4, 50, 300, 100, 100, 50, 150);
            // Cells from row 1, column 2 to row 2, column 3 are selected, so only columns 2 and 3
            // are evened.
            _host.Ui(() => u.Table.SelectCells(1, 2, 2, 3));
            _host.Click("ss_even_table_columns");
            // Their combined 100 + 50 = 150 points are split into 75 and 75, while columns 1 and 4
            // keep 100 and 150.
            Assert.Equal(new[] { 100f, 75f, 75f, 150f }, u.Table.Columns.Select(c => c.Width));
        }

        [Fact]
        public void HarveyBallsInCellsCentresAnEmptyBallInEachSelectedCell()
        {
            PowerPoint.Shape t = Table(2, 3, 100, 100, 100, 100, 100);
            // Two cells of row 1 are selected; each is 100 by 40, with the table at (100, 100).
            _host.Ui(() => t.Table.SelectCells(1, 1, 1, 2));

            _host.Click("ss_harvey_balls_in_cells");

            // Skip(1) drops the table, which is the first shape on the slide.
            PowerPoint.Shape[] balls = All().Skip(1).ToArray();
            Assert.Equal(new[] { "HarveyBall_0_222222", "HarveyBall_0_222222" }, balls.Select(b => b.Name));
            // A 24-point ball centred in cell 1,1 (centre 150, 120) has its corner at (138, 108),
            // and cell 1,2 moves it 100 points to the right.
            Assert.Equal(new[] { 138f, 108f, 24f, 24f, 238f, 108f, 24f, 24f }, Box(balls[0]).Concat(Box(balls[1])));
            Assert.Equal(2, Selected().Length);
        }

        [Fact]
        public void CycleHarveyBallStepsThroughTheQuartersInPlace()
        {
            // A plain box named as an empty ball, 24 points square at (138, 108), is selected to
            // start the cycle.
            _host.Select(_host.Box("HarveyBall_0_222222", 138, 108, 24, 24));

            foreach (string pct in new[] { "25", "50", "75", "100", "0" })
            {
                _host.Click("ss_cycle_harvey_ball");
                string b = "HarveyBall_" + pct + "_222222";
                // Quarter steps are drawn as three shapes (base, trim and ring), while 0 and 100
                // percent use the base alone. The previous step's shapes are gone each time.
                string[] want = pct == "0" || pct == "100" ? new[] { b } : new[] { b, b + "_trim", b + "_ring" };
                PowerPoint.Shape[] s = All();
                Assert.Equal(want, s.Select(x => x.Name));
                // The last shape drawn is the one left selected, and it keeps the original
                // 24-point square.
                Assert.Equal(new[] { want.Last() }, Selected());
                Assert.Equal(new[] { 138f, 108f, 24f, 24f }, Box(s.Last()));
            }

            // Two more clicks go from 0 to 25 to 50.
            _host.Click("ss_cycle_harvey_ball"); _host.Click("ss_cycle_harvey_ball");
            _host.Select(All()[1]);   // the 50% ball's trim, half its width
            // Cycling from the trim still replaces the whole ball, now at 75, and every piece sits
            // in the full square rather than at the trim's half width.
            _host.Click("ss_cycle_harvey_ball");
            Assert.All(All(), x => Assert.Equal(new[] { 138f, 108f, 24f, 24f }, Box(x)));
        }

        [Fact]
        public void ViewButtonsSwitchViewsAndFitTheSlide()
        {
            _host.Click("ss_slide_sorter_view");
            Assert.Equal(PowerPoint.PpViewType.ppViewSlideSorter, App.ActiveWindow.ViewType);
            _host.Click("ss_normal_view");
            Assert.Equal(PowerPoint.PpViewType.ppViewNormal, App.ActiveWindow.ViewType);

            // Zoom-to-fit is switched off first so that the button is seen turning it on.
            _host.Ui(() => App.ActiveWindow.View.ZoomToFit = MsoTriState.msoFalse);
            _host.Click("ss_fit_to_window");
            Assert.Equal(MsoTriState.msoTrue, App.ActiveWindow.View.ZoomToFit);
        }

        [Fact]
        public void NewWindowOpensASecondWindowOnTheSameDeck()
        {
            PowerPoint.DocumentWindow first = App.ActiveWindow;

            _host.Click("ss_new_window");

            // The new window is active, shows the same presentation and stays on the same slide.
            Assert.Equal(2, App.Windows.Count);
            Assert.NotSame(first, App.ActiveWindow);
            Assert.Same(first.Presentation, App.ActiveWindow.Presentation);
            Assert.Same(_host.Slide, App.ActiveWindow.View.Slide);
        }

        [Fact]
        public void GreenPrintPrintsBlackAndWhiteAndRestoresThePrintOptions()
        {
            PowerPoint.PrintOptions po = App.ActivePresentation.PrintOptions;
            // Non-default options are set first so the test can see the command put them back.
            _host.Ui(() => { po.OutputType = PowerPoint.PpPrintOutputType.ppPrintOutputNotesPages; po.PrintColorType = PowerPoint.PpPrintColorType.ppPrintColor; });

            _host.Click("ss_green_print");
            _host.Click("ss_green_print_2");
            _host.Click("ss_green_print_4");

            // There is one job per button, in click order: full slides, two-slide handouts and
            // four-slide handouts.
            Assert.Equal("ppPrintOutputSlides ppPrintOutputTwoSlideHandouts ppPrintOutputFourSlideHandouts",
                string.Join(" ", App.PrintJobs.Select(j => j.OutputType)));
            Assert.All(App.PrintJobs, j => Assert.Equal(PowerPoint.PpPrintColorType.ppPrintBlackAndWhite, j.PrintColorType));
            // Each job prints slide 1 alone.
            Assert.All(App.PrintJobs, j => Assert.Equal(new[] { 1 }, j.Slides));
            // After printing, the options are back to notes pages in colour.
            Assert.Equal(PowerPoint.PpPrintOutputType.ppPrintOutputNotesPages, po.OutputType);
            Assert.Equal(PowerPoint.PpPrintColorType.ppPrintColor, po.PrintColorType);
        }

        /// <summary>Every slide's stamps as "text size".</summary>
        private string[] Stamps()
        {
            // Stamps are found on every slide by their alternative text and read as label and font
            // size.
            return _host.Ui(() => App.ActivePresentation.Slides.SelectMany(sl => sl.Shapes)
                .Where(s => s.AlternativeText == "obdetor:draft-stamp")
                .Select(s => s.TextFrame.TextRange.Text + " " + s.TextFrame.TextRange.Font.Size).ToArray());
        }

        [Fact]
        public void DraftStampCyclesTheLabelsOnEverySlideThenRemovesThem()
        {
            // An ordinary shape that the stamp commands must leave alone.
            _host.Box("Mine", 10, 10, 50, 50);

            _host.Click("ss_stamp_cycle");
            Assert.Equal(new[] { "DRAFT 120" }, Stamps());
            // The stamp is Shapes[1], behind Mine.
            PowerPoint.Shape st = _host.Slide.Shapes[1];
            // The stamp is centred on the slide (96 + 768 / 2 = 480 across and 189 + 162 / 2 = 270
            // down) and turned 315 degrees.
            Assert.Equal(new[] { 96f, 189f, 768f, 162f, 315f }, Box(st).Concat(new[] { st.Rotation }));

            AddSlide();
            _host.Click("ss_stamp_cycle");
            // The next click replaces the label on every slide, including the one added after the
            // first stamp, and uses a smaller size for the longer label.
            Assert.Equal(new[] { "CONFIDENTIAL 87", "CONFIDENTIAL 87" }, Stamps());
            _host.Click("ss_stamp_cycle");
            Assert.Equal(new[] { "WORK IN PROGRESS 65", "WORK IN PROGRESS 65" }, Stamps());
            _host.Click("ss_stamp_cycle");
            // The fourth click removes every stamp and leaves Mine in place.
            Assert.Empty(Stamps());
            Assert.Equal("Mine", All().Single().Name);
        }

        [Fact]
        public void StampLabelsAreKeptAndDriveTheCycle()
        {
            // The stored labels are read first so that the finally block can put them back.
            string before = DeckKeys.Read("StampLabels");
            IAsyncResult r;
            try
            {
                // Blanks around each label and around the bar are trimmed before saving.
                Assert.Null(Input("ss_stamp_labels", " Draft v1 | Client review ", out r));
                _host.Finish(r);
                Assert.Equal("Draft v1|Client review", DeckKeys.Read("StampLabels"));

                _host.Click("ss_stamp_cycle");
                // The stored labels replace the built-in ones in the cycle, which still ends with
                // removal.
                Assert.Equal(new[] { "Draft v1 120" }, Stamps());
                _host.Click("ss_stamp_cycle");
                Assert.Equal(new[] { "Client review 80" }, Stamps());
                _host.Click("ss_stamp_cycle");
                Assert.Empty(Stamps());
            }
            finally
            {
                // An empty earlier value is restored by answering reset, and any other value by
                // typing it back.
                Input("ss_stamp_labels", before.Length == 0 ? "reset" : before, out r);
                _host.Finish(r);
            }
        }

        /// <summary>Notes and two comments on every slide.</summary>
        private void NotesAndComments()
        {
            _host.Ui(() =>
            {
                foreach (PowerPoint.Slide sl in App.ActivePresentation.Slides)
                {
                    sl.NotesPage.Shapes[1].TextFrame.TextRange.Text = "say this";
                    sl.Comments.Add(0, 0, "A", "A", "one");
                    sl.Comments.Add(0, 0, "A", "A", "two");
                }
            });
        }

        /// <summary>
        /// Reports, per slide, the length of the notes text and the comment count; after
        /// NotesAndComments each slide reads "8/2", since "say this" has 8 characters.
        /// </summary>
        private string Left() => _host.Ui(() => string.Join(" ", App.ActivePresentation.Slides.Select(sl =>
            sl.NotesPage.Shapes[1].TextFrame.TextRange.Text.Length + "/" + sl.Comments.Count)));

        [Fact]
        public void RemoveNotesRemoveCommentsAndScrubEmptyEverySlide()
        {
            AddSlide();
            NotesAndComments();
            // Each remove command clears only its own kind on every slide, whereas scrub clears
            // both in one click.
            _host.Click("ss_remove_all_notes");
            Assert.Equal("0/2 0/2", Left());
            _host.Click("ss_remove_all_comments");
            Assert.Equal("0/0 0/0", Left());

            NotesAndComments();
            _host.Click("ss_scrub_deck");
            Assert.Equal("0/0 0/0", Left());
        }

        [Fact]
        public void DeepScrubAsksFirstAndDoesNothingOnNo()
        {
            AddSlide();
            AddSlide();
            _host.Ui(() =>
            {
                PowerPoint.Slides s = App.ActivePresentation.Slides;
                // Slide 2 is hidden, slide 3 has notes and slide 1 has two comments, matching the
                // counts the question names.
                s[2].SlideShowTransition.Hidden = MsoTriState.msoTrue;
                s[3].NotesPage.Shapes[1].TextFrame.TextRange.Text = "say this";
                s[1].Comments.Add(0, 0, "A", "A", "one");
                s[1].Comments.Add(0, 0, "A", "A", "two");
            });
            const string ask = "ObdeTor: Delete 1 hidden slide (2), speaker notes on 1 slide and 2 comments?  One Ctrl+Z undoes it.";

            IAsyncResult r = _host.Begin(() => Connect.ClickButton("ss_deep_scrub"));
            Assert.Equal(ask, _host.NextDialog(r));
            // No leaves the deck as it was: three slides, comments on slide 1 and notes on slide
            // 3.
            _host.Answer("No");
            _host.Finish(r);
            Assert.Equal("0/2 0/0 8/0", Left());

            r = _host.Begin(() => Connect.ClickButton("ss_deep_scrub"));
            Assert.Equal(ask, _host.NextDialog(r));
            _host.Answer("Yes");
            _host.Finish(r);
            // Yes deletes hidden slide 2 and clears the notes and comments, leaving two slides.
            Assert.Equal("0/0 0/0", Left());

            r = _host.Begin(() => Connect.ClickButton("ss_deep_scrub"));
            // With nothing left to remove, the command only reports that.
            Assert.Equal("ObdeTor: Nothing to scrub: no hidden slides, notes or comments.", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);
        }

        [Fact]
        public void PreflightReportsPlaceholderTextAndAHiddenSlideThenShowsTheFirst()
        {
            // Puts placeholder text on slide 1.
            PowerPoint.Shape todo = _host.Box("Todo", 100, 100, 200, 30, "TODO add numbers");
            AddSlide();
            // Slide 2 is hidden and shown in the view, so the jump back to slide 1 after the
            // report can be seen.
            _host.Ui(() => { App.ActivePresentation.Slides[2].SlideShowTransition.Hidden = MsoTriState.msoTrue; App.ActiveWindow.View.GotoSlide(2); });

            IAsyncResult r = _host.Begin(() => Connect.ClickButton("ss_preflight_check"));
            Assert.Equal("ObdeTor Pre-flight: 2 issues found\r\n\r\nPlaceholder text (TODO): slide 1\r\nHidden: slide 2", _host.NextDialog(r));
            _host.Answer("OK");
            _host.Finish(r);

            Assert.Same(_host.Slide, App.ActiveWindow.View.Slide);
            Assert.Equal(new[] { todo.Name }, Selected());
        }

        [Fact]
        public void CancelledInputBoxesChangeNothing()
        {
            IAsyncResult r;
            // Cancelling the flag input shows no further dialog and adds nothing.
            Assert.Null(Input("ss_insert_flag", null, out r));
            _host.Finish(r);
            Assert.Empty(All());

            // Cancelling the labels input keeps the stored labels, so the cycle still begins with
            // DRAFT at size 120.
            Assert.Null(Input("ss_stamp_labels", null, out r));
            _host.Finish(r);
            _host.Click("ss_stamp_cycle");
            Assert.Equal(new[] { "DRAFT 120" }, Stamps());
        }
    }
}

/*
 * Drives the add-in's arrangement commands the way a user would. Each test builds boxes on a fresh
 * deck through the shared AddinHost, sets the PowerPoint selection, clicks a ribbon button by its
 * id, and compares the resulting positions, sizes, stacking order or selection with values worked
 * out from the starting layout. Most reads of shape state go through small helpers that call
 * _host.Ui. Commands that open a dialog are driven through ClickAnswering, which starts the click,
 * answers the dialog and waits for the command to finish. The expected numbers assume a 960 by 540
 * point slide.
 */
using System;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Tests
{
    /// <summary>Arrangement, size, position and navigation commands from their ribbon buttons (issue 7).</summary>
    [Collection("addin")]
    public sealed class ArrangeTests
    {
        /// <summary>
        /// Fixture shared by every class in the xUnit "addin" collection, so those tests run one at
        /// a time against the same PowerPoint instance rather than in parallel.
        /// </summary>
        private readonly AddinHost _host;

        /// <summary>
        /// xUnit builds a new instance for each test, so NewDeck gives every test its own empty
        /// deck, and shapes made by one test never shift another test's expected numbers.
        /// </summary>
        public ArrangeTests(AddinHost host)
        {
            _host = host;
            _host.NewDeck();
        }

        /// <summary>
        /// L, T, W and H read one coordinate of each shape in argument order, so an expected array
        /// such as { 10f, 10f, 10f } lines up with A, B and C.
        /// </summary>
        private static float[] L(params PowerPoint.Shape[] s) { return s.Select(x => x.Left).ToArray(); }
        private static float[] T(params PowerPoint.Shape[] s) { return s.Select(x => x.Top).ToArray(); }
        private static float[] W(params PowerPoint.Shape[] s) { return s.Select(x => x.Width).ToArray(); }
        private static float[] H(params PowerPoint.Shape[] s) { return s.Select(x => x.Height).ToArray(); }

        /// <summary>
        /// Returns the comma-joined names of the current selection; tests use it to check that a
        /// command leaves the same shapes selected after moving them.
        /// </summary>
        private string Selected()
        {
            return _host.Ui(() => string.Join(",", _host.App.ActiveWindow.Selection.ShapeRange.Cast<PowerPoint.Shape>().Select(s => s.Name)));
        }

        /// <summary>
        /// Returns the names of all shapes on the slide from back to front, which is the order the
        /// z-order test compares against.
        /// </summary>
        private string Order() { return _host.Ui(() => string.Join(",", _host.Slide.Shapes.Select(s => s.Name))); }

        /// <summary>Clicks a button that opens one dialog, answers it and returns the dialog's text.</summary>
        private string ClickAnswering(string id, string button, string input = null)
        {
            // Begin starts the click without waiting for it, since the dialog would hold the
            // command open. NextDialog returns that dialog's text, Answer presses the button with
            // the optional input, and Finish waits for the command before the caller checks any
            // shape.
            IAsyncResult r = _host.Begin(() => Connect.ClickButton(id));
            string d = _host.NextDialog(r);
            Assert.NotNull(d);
            _host.Answer(button, input);
            _host.Finish(r);
            return d;
        }

        /// <summary>
        /// Three boxes of unequal size: A is 30 square at (10, 100), B is 60 square at (50, 150),
        /// and C is 20 square at (200, 120). Together they span left 10 to right 220 and top 100 to
        /// bottom 210.
        /// </summary>
        private PowerPoint.Shape[] Abc()
        {
            var s = new[] { _host.Box("A", 10, 100, 30, 30), _host.Box("B", 50, 150, 60, 60), _host.Box("C", 200, 120, 20, 20) };
            _host.Select(s);
            return s;
        }

        /// <summary>
        /// Puts each shape back at its recorded left and top, so the next alignment starts from
        /// Abc's layout rather than from the previous command's result.
        /// </summary>
        private void Place(PowerPoint.Shape[] s, float[] left, float[] top)
        {
            _host.Ui(() => { for (int i = 0; i < s.Length; i++) { s[i].Left = left[i]; s[i].Top = top[i]; } });
        }

        [Fact]
        public void AlignToSelectionBoundsAndOneShapeToSlide()
        {
            var s = Abc();
            float[] l0 = L(s), t0 = T(s);
            _host.Click("ss_align_left"); Assert.Equal(new[] { 10f, 10f, 10f }, L(s));
            // The centre of the bounds 10..220 is 115, so A goes to 115 - 15 = 100, B to 115 - 30
            // = 85 and C to 115 - 10 = 105.
            Place(s, l0, t0); _host.Click("ss_align_center"); Assert.Equal(new[] { 100f, 85f, 105f }, L(s));
            // The right edge of 220 gives lefts of 220 - 30, 220 - 60 and 220 - 20.
            Place(s, l0, t0); _host.Click("ss_align_right"); Assert.Equal(new[] { 190f, 160f, 200f }, L(s));
            // No Place call is needed here: align right moved only the lefts, so the tops are
            // still Abc's and the top bound is 100.
            _host.Click("ss_align_top"); Assert.Equal(new[] { 100f, 100f, 100f }, T(s));
            // The middle of 100..210 is 155, giving tops of 155 minus half of each height.
            Place(s, l0, t0); _host.Click("ss_align_middle"); Assert.Equal(new[] { 140f, 125f, 145f }, T(s));
            // The bottom bound of 210 less each height gives 180, 150 and 190.
            Place(s, l0, t0); _host.Click("ss_align_bottom"); Assert.Equal(new[] { 180f, 150f, 190f }, T(s));
            Assert.Equal("A,B,C", Selected());

            // With one shape selected the slide is the reference: 960 - 30 = 930 and 540 - 30 =
            // 510.
            _host.Select(s[0]);
            _host.Click("ss_align_right"); _host.Click("ss_align_bottom");
            Assert.Equal(930f, s[0].Left); Assert.Equal(510f, s[0].Top);
        }

        [Fact]
        public void ToggledAnchorAlignsToTheFirstShape()
        {
            // The setting is read before the test so the finally block can put back exactly what
            // was there, or remove it if it was absent.
            string saved = (string)Registry.CurrentUser.OpenSubKey("Software\\DeckKeys")?.GetValue("AlignToFirst");
            var s = Abc();
            try
            {
                Assert.Contains("Align anchor = first selected shape", ClickAnswering("ss_align_anchor_toggle", "OK"));
                Assert.Equal("1", Registry.CurrentUser.OpenSubKey("Software\\DeckKeys").GetValue("AlignToFirst"));
                _host.Click("ss_align_left");
                Assert.Equal(new[] { 10f, 10f, 10f }, L(s));
                _host.Click("ss_align_right");
                // A's right edge is 10 + 30 = 40, so B's left becomes 40 - 60 = -20 and C's
                // becomes 40 - 20 = 20, while A stays put.
                Assert.Equal(new[] { 10f, -20f, 20f }, L(s));
                _host.Click("ss_align_middle");
                // A's middle is 100 + 15 = 115, giving tops of 100, 85 and 105 instead of the ones
                // taken from the 155 midline of the selection bounds.
                Assert.Equal(new[] { 100f, 85f, 105f }, T(s));
            }
            finally
            {
                // Toggling again switches the anchor back, and the message confirms it, before the
                // stored value is restored below.
                Assert.Contains("= selection bounds", ClickAnswering("ss_align_anchor_toggle", "OK"));
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\DeckKeys"))
                {
                    if (saved == null) k.DeleteValue("AlignToFirst", false); else k.SetValue("AlignToFirst", saved);
                }
            }
        }

        [Fact]
        public void DistributeHorizontallyAndVertically()
        {
            // A and C stay put. The free span is 230 - 10 - 3 * 30 = 130, split into two gaps of
            // 65, so B's left is 40 + 65 = 105 and the same holds for the tops.
            var s = new[] { _host.Box("A", 10, 10, 30, 30), _host.Box("B", 50, 50, 30, 30), _host.Box("C", 200, 200, 30, 30) };
            _host.Select(s);
            _host.Click("ss_distribute_horizontally");
            Assert.Equal(new[] { 10f, 105f, 200f }, L(s));
            _host.Click("ss_distribute_vertically");
            Assert.Equal(new[] { 10f, 105f, 200f }, T(s));
            Assert.Equal("A,B,C", Selected());
        }

        [Fact]
        public void CloseGapsAlongEitherAxis()
        {
            // For shapes in a row, each left is set to the previous shape's right edge: 10 + 30 =
            // 40, then 40 + 30 = 70.
            var h = new[] { _host.Box("A", 10, 100, 30, 20), _host.Box("B", 80, 100, 30, 20), _host.Box("C", 200, 100, 50, 20) };
            _host.Select(h);
            _host.Click("ss_close_gaps");
            Assert.Equal(new[] { 10f, 40f, 70f }, L(h));

            // Shapes stacked in one column close up along the vertical axis: 100 + 20 = 120, then
            // 120 + 20 = 140.
            var v = new[] { _host.Box("D", 500, 100, 50, 20), _host.Box("E", 500, 140, 50, 20), _host.Box("F", 500, 200, 50, 20) };
            _host.Select(v);
            _host.Click("ss_close_gaps");
            Assert.Equal(new[] { 100f, 120f, 140f }, T(v));
        }

        [Fact]
        public void SetGapAsksForTheGapAndAnEmptyEntryChangesNothing()
        {
            var s = new[] { _host.Box("A", 10, 100, 30, 20), _host.Box("B", 80, 100, 30, 20), _host.Box("C", 200, 100, 50, 20) };
            _host.Select(s);
            // An empty answer leaves every left unchanged.
            Assert.StartsWith("Set Gap: Gap between shapes", ClickAnswering("ss_set_gap", "OK", ""));
            Assert.Equal(new[] { 10f, 80f, 200f }, L(s));
            // A gap of 5 puts B at 40 + 5 = 45 and C at 75 + 5 = 80.
            ClickAnswering("ss_set_gap", "OK", "5");
            Assert.Equal(new[] { 10f, 45f, 80f }, L(s));
            Assert.Equal("A,B,C", Selected());
        }

        [Fact]
        public void StretchToFillWidensEachShapeToTheNext()
        {
            var s = new[] { _host.Box("A", 10, 100, 30, 20), _host.Box("B", 80, 100, 30, 20), _host.Box("C", 200, 100, 50, 20) };
            _host.Select(s);
            // Each shape but the last is widened to reach the next shape's left edge: A to 80 - 10
            // = 70 and B to 200 - 80 = 120. C keeps its width of 50, and no left moves.
            _host.Click("ss_stretch_to_fill");
            Assert.Equal(new[] { 70f, 120f, 50f }, W(s));
            Assert.Equal(new[] { 10f, 80f, 200f }, L(s));
        }

        [Fact]
        public void AlignAndGroupCentresThenGroups()
        {
            var a = _host.Box("A", 10, 10, 40, 20);
            var b = _host.Box("B", 100, 50, 20, 40);
            _host.Select(a, b);
            // The bounds run 10..120 across and 10..90 down, so the shared centre is (65, 50). A's
            // left is 65 - 20 = 45, B's is 65 - 10 = 55, A's top is 50 - 10 = 40 and B's is 50 -
            // 20 = 30.
            _host.Click("ss_align_and_group");
            Assert.Equal(new[] { 45f, 55f }, L(a, b));
            Assert.Equal(new[] { 40f, 30f }, T(a, b));
            // The group replaces both boxes and becomes the only shape, spanning 45..85 by 30..70.
            var g = _host.Slide.Shapes[1];
            Assert.Equal(MsoShapeType.msoGroup, g.Type);
            Assert.Equal(new[] { 45f, 30f, 40f, 40f }, new[] { g.Left, g.Top, g.Width, g.Height });
            Assert.Equal(g.Name, Selected());
        }

        [Fact]
        public void MakeSameSizeWidthAndHeightTakeTheFirstShapes()
        {
            var s = new[] { _host.Box("A", 10, 10, 100, 50), _host.Box("B", 200, 10, 40, 40), _host.Box("C", 300, 10, 60, 20) };
            _host.Select(s);
            // reset restores B's and C's sizes between commands; A, at 100 by 50, is the size
            // source and never changes.
            Action reset = () => _host.Ui(() => { s[1].Width = 40; s[1].Height = 40; s[2].Width = 60; s[2].Height = 20; });
            _host.Click("ss_make_same_height");
            Assert.Equal(new[] { 100f, 40f, 60f }, W(s)); Assert.Equal(new[] { 50f, 50f, 50f }, H(s));
            reset(); _host.Click("ss_make_same_width");
            Assert.Equal(new[] { 100f, 100f, 100f }, W(s)); Assert.Equal(new[] { 50f, 40f, 20f }, H(s));
            reset(); _host.Click("ss_make_same_size");
            Assert.Equal(new[] { 100f, 100f, 100f }, W(s)); Assert.Equal(new[] { 50f, 50f, 50f }, H(s));
            Assert.Equal(new[] { 10f, 200f, 300f }, L(s));
            Assert.Equal("A,B,C", Selected());

            reset(); _host.Ui(() => s[2].LockAspectRatio = MsoTriState.msoTrue);   // as a picture has it
            _host.Click("ss_make_same_size");
            // PowerPoint's aspect lock would keep C at its 3:1 ratio, yet the test expects exactly
            // 100 by 50 and the lock still set afterwards.
            Assert.Equal(new[] { 100f, 50f }, new[] { s[2].Width, s[2].Height });
            Assert.Equal(MsoTriState.msoTrue, s[2].LockAspectRatio);
        }

        [Fact]
        public void ZOrderCommandsRestackTheSelection()
        {
            var a = _host.Box("A", 10, 10, 50, 50);
            _host.Box("B", 20, 20, 50, 50);
            var c = _host.Box("C", 30, 30, 50, 50);
            _host.Select(a);
            // The stack starts as A, B, C from back to front, and one step forward puts A above B.
            _host.Click("ss_bring_forward"); Assert.Equal("B,A,C", Order());
            _host.Click("ss_bring_to_front"); Assert.Equal("B,C,A", Order());
            _host.Click("ss_send_to_back"); Assert.Equal("A,B,C", Order());
            _host.Select(c);
            // Sending C one step back puts it beneath B.
            _host.Click("ss_send_backward"); Assert.Equal("A,C,B", Order());
            _host.Select(a, c);   // neighbours in the stack move together
            // From A, C, B, the two selected shapes each move up one place, past B.
            _host.Click("ss_bring_forward"); Assert.Equal("B,A,C", Order());
        }

        [Fact]
        public void SwapObjectsSwapsTopLeftCornersAndWarnsOnThree()
        {
            var a = _host.Box("A", 10, 10, 50, 50);
            var b = _host.Box("B", 200, 100, 20, 20);
            var c = _host.Box("C", 400, 400, 20, 20);
            _host.Select(a, b);
            // The top-left corners trade places while sizes stay, so A now sits at (200, 100) and
            // B at (10, 10).
            _host.Click("ss_swap_objects");
            Assert.Equal(new[] { 200f, 10f }, L(a, b));
            Assert.Equal(new[] { 100f, 10f }, T(a, b));

            _host.Select(a, b, c);
            // With three shapes selected, a warning appears and nothing moves.
            Assert.Contains("Select exactly 2 objects to swap.", ClickAnswering("ss_swap_objects", "OK"));
            Assert.Equal(new[] { 200f, 10f, 400f }, L(a, b, c));
        }

        [Fact]
        public void SelectSimilarSelectsMatchingFillAndShape()
        {
            var r1 = _host.Box("R1", 10, 10, 50, 50);
            _host.Box("R2", 100, 10, 50, 50);
            _host.Box("R3", 200, 10, 30, 30);
            var red = _host.Box("Red", 300, 10, 50, 50);
            var oval = _host.Box("Oval", 400, 10, 50, 50);
            // Red differs only in fill colour and Oval only in shape type. R3 differs only in size
            // and is still matched.
            _host.Ui(() => { red.Fill.ForeColor.RGB = 0x0000FF; oval.AutoShapeType = MsoAutoShapeType.msoShapeOval; });
            _host.Select(r1);
            _host.Click("ss_select_similar");
            Assert.Equal("R1,R2,R3", Selected());
        }

        [Fact]
        public void GroupRowsAndGroupColumns()
        {
            var rows = new[] { _host.Box("A", 10, 10, 50, 40), _host.Box("B", 100, 15, 50, 40), _host.Box("C", 10, 100, 50, 40), _host.Box("D", 100, 105, 50, 40) };
            var cols = new[] { _host.Box("E", 510, 10, 50, 40), _host.Box("F", 600, 15, 50, 40), _host.Box("G", 510, 100, 50, 40), _host.Box("H", 600, 105, 50, 40) };
            // Reads each selected group as the concatenated names of its items, with groups
            // separated by spaces.
            Func<string> groups = () => _host.Ui(() => string.Join(" ", _host.App.ActiveWindow.Selection.ShapeRange.Cast<PowerPoint.Shape>()
                .Select(g => string.Concat(g.GroupItems.Select(x => x.Name)))));
            _host.Select(rows);
            _host.Click("ss_group_rows");
            // Tops of 10 and 15 fall into one row, and tops of 100 and 105 into another.
            Assert.Equal("AB CD", groups());
            _host.Select(cols);
            _host.Click("ss_group_columns");
            // Lefts of 510 and 600 give the two columns, each read top to bottom.
            Assert.Equal("EG FH", groups());

            // An unselected shape of the same name is left out.
            _host.Box("A", 10, 400, 50, 40);
            var near = _host.Box("A", 300, 300, 50, 40);
            var b = _host.Box("B", 400, 305, 50, 40);
            // Selects the distant A alone, then adds B without replacing the selection.
            _host.Ui(() => { near.Select(MsoTriState.msoTrue); b.Select(MsoTriState.msoFalse); });
            _host.Click("ss_group_rows");
            // The selected duplicate appears as A_dup1 inside the group, next to B.
            Assert.Equal("A_dup1B", groups());
        }

        [Fact]
        public void NavigateMovesTheSelectionInEachDirection()
        {
            var a = _host.Box("A", 100, 100, 50, 50);
            _host.Box("B", 300, 110, 50, 50);
            _host.Box("C", 200, 300, 50, 50);
            _host.Box("D", 100, 300, 50, 50);
            _host.Select(a);
            // B is the only shape to the right of A.
            _host.Click("ss_navigate_right"); Assert.Equal("B", Selected());
            _host.Click("ss_navigate_left"); Assert.Equal("A", Selected());
            // Both C and D lie below A; D, directly under A at the same left, is the one chosen.
            _host.Click("ss_navigate_down"); Assert.Equal("D", Selected());
            _host.Click("ss_navigate_up"); Assert.Equal("A", Selected());
            // Nothing lies above A, so the selection stays where it is.
            _host.Click("ss_navigate_up"); Assert.Equal("A", Selected());
        }

        [Fact]
        public void NavigateKeepsItsAnchorLineAlongTheSameAxis()
        {
            var a = _host.Box("A", 100, 100, 50, 50);
            var b = _host.Box("B", 200, 120, 50, 50);
            _host.Box("C", 300, 150, 50, 50);
            _host.Box("D", 300, 95, 50, 40);
            _host.Select(a);
            _host.Click("ss_navigate_right"); Assert.Equal("B", Selected());
            // The second step stays on A's line and picks D over C.
            _host.Click("ss_navigate_right"); Assert.Equal("D", Selected());
            _host.Select(b);
            // A fresh start from B picks C, so the line that led to D came from A, not from B.
            _host.Click("ss_navigate_right"); Assert.Equal("C", Selected());
        }

        [Fact]
        public void CopyPositionThenPastePositionAndPasteSize()
        {
            var a = _host.Box("A", 100, 50, 80, 40);
            var b = _host.Box("B", 300, 300, 20, 20);
            var c = _host.Box("C", 350, 320, 20, 20);
            _host.Select(a);
            _host.Click("ss_copy_position");
            _host.Select(b);
            _host.Click("ss_paste_position");
            // Paste position sets only the left and top; the width and height stay at 20.
            Assert.Equal(new[] { 100f, 50f, 20f, 20f }, new[] { b.Left, b.Top, b.Width, b.Height });
            _host.Click("ss_paste_size");
            Assert.Equal(new[] { 100f, 50f, 80f, 40f }, new[] { b.Left, b.Top, b.Width, b.Height });

            _host.Ui(() => { b.Left = 300; b.Top = 300; });
            _host.Select(b, c);
            _host.Click("ss_paste_position");
            // With two shapes the selection moves as a block: B goes to (100, 50), and C keeps its
            // offset of 50 across and 20 down from B, landing at (150, 70).
            Assert.Equal(new[] { 100f, 150f }, L(b, c));
            Assert.Equal(new[] { 50f, 70f }, T(b, c));
        }
    }
}

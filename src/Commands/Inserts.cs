/*
 * Implements slide-insertion commands: a flag picture looked up from a country name or code, a
 * stacked yellow note, a grouped three-row legend, a reset of footer, date and slide-number
 * placeholders to their layout geometry, and splitting or joining text boxes. Each public command
 * opens a new undo entry first and works on the current slide from Selection. The flag path runs
 * from the selected or typed term through LookupCountryCode to FetchFlagToTemp, which caches
 * downloaded PNGs in a temp folder that later calls reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Net;
using O = Microsoft.Office.Core;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    internal static class Inserts
    {
        /// <summary>
        /// Shares the application object held by Selection, so every command acts on the same
        /// PowerPoint instance.
        /// </summary>
        private static PPT.Application App => Selection.App;

        /// <summary>Inserts the flag for the selected text or a typed country name or code.
        /// The PNG is downloaded once into a temp cache and placed at a fixed position.</summary>
        public static void InsertFlag()
        {
            // Opening an undo entry before any change lets one undo remove everything this command
            // adds.
            App.StartNewUndoEntry();
            PPT.Slide slide = Selection.CurrentSlide();
            if (slide == null) { return; }

            string term = "";
            // Selected text wins over the prompt; any failure reading the selection leaves term
            // empty, which falls through to the input box.
            try
            {
                if (App.ActiveWindow.Selection.Type == PPT.PpSelectionType.ppSelectionText)
                    term = App.ActiveWindow.Selection.TextRange.Text.Trim();
            }
            catch { }

            if (term.Length == 0)
            {
                term = Ui.InputBox("Enter country name or code (e.g., USA, France, JP):", "Insert Flag", "");
                if (term.Length == 0) { return; }
            }

            // Example: " France " is trimmed and looked up as FRANCE, giving FR; an unknown word
            // gives an empty code and the warning below.
            string code = LookupCountryCode(term.Trim());
            if (code.Length == 0)
            { Ui.Warn("Country not found: " + term + "\r\nTry a full name (e.g., United States) or 2-letter code (e.g., US).", "Insert Flag"); return; }

            // The code is lowercased because it becomes both the cache file name and the requested
            // file name, e.g. FR becomes fr.png.
            string png = FetchFlagToTemp(code.ToLowerInvariant());
            if (png.Length == 0)
            { Ui.Warn("Could not download flag for " + term + ".\r\nCheck your internet connection and try again.", "Insert Flag"); return; }

            // The picture is embedded rather than linked (LinkToFile false, SaveWithDocument
            // true), so the deck keeps the flag even if the temp cache is cleared; it is placed at
            // 50,50 in a 100 by 67 point box.
            PPT.Shape shape = slide.Shapes.AddPicture(
                png,
                O.MsoTriState.msoFalse,
                O.MsoTriState.msoTrue,
                50f, 50f, 100f, 67f);
            shape.Select(O.MsoTriState.msoTrue);

            // Sets the keyboard hook's SkipNextDismiss flag after the new selection, as the
            // navigation commands do.
            Keyboard.KeyboardHook.SkipNextDismiss = true;
        }

        /// <summary>
        /// Returns the path of a local PNG for the lowercase code, or an empty string on failure. A
        /// file already in the cache folder is returned without a request, so each code is
        /// downloaded at most once per cache folder; a non-OK status or any exception (which is
        /// logged) yields an empty string.
        /// </summary>
        private static string FetchFlagToTemp(string isoCode)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "ss_flags");
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                string path = Path.Combine(dir, isoCode + ".png");
                if (File.Exists(path)) { return path; }

                // ORs TLS 1.2 into the enabled protocols, keeping whatever protocols were already
                // set process-wide.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                    "https://obdetor.example/flags/" + isoCode + ".png");
                req.Method = "GET";
                // Both the response timeout and the stream read/write timeout are 10 seconds, so a
                // stalled download ends in the catch below instead of hanging the command.
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) { return ""; }
                    using (Stream stream = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The whole body is buffered in memory before writing, so a failure while
                        // reading the stream leaves no file that a later call would take from the
                        // cache.
                        stream.CopyTo(ms);
                        File.WriteAllBytes(path, ms.ToArray());
                    }
                }
                return path;
            }
            catch (Exception ex)
            { Log.Error("FetchFlagToTemp " + isoCode, ex); return ""; }
        }

        /// <summary>
        /// Built once when the class is first used, and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> CountryCodes = BuildCountryCodes();

        /// <summary>
        /// Maps three-letter codes, common names and aliases such as GER, HOLLAND or UK to
        /// two-letter codes. The comparer ignores case, so mixed-case keys and lookups match.
        /// </summary>
        private static Dictionary<string, string> BuildCountryCodes()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in new string[] {
                // Custom table
                "USA=US", "GBR=GB", "CAN=CA", "AUS=AU", "DEU=DE", "GER=DE",
                "FRA=FR", "JPN=JP", "CHN=CN", "BRA=BR", "IND=IN", "MEX=MX",
                "ITA=IT", "ESP=ES", "KOR=KR", "RUS=RU", "NLD=NL", "CHE=CH",
                "SWE=SE", "NOR=NO", "DNK=DK", "FIN=FI", "POL=PL", "BEL=BE",
                "AUT=AT", "IRL=IE", "PRT=PT", "GRC=GR", "TUR=TR", "ISR=IL",
                "SAU=SA", "ARE=AE", "SGP=SG", "IDN=ID", "THA=TH", "VNM=VN",
                "PHL=PH", "MYS=MY", "NZL=NZ", "ZAF=ZA", "NGA=NG", "EGY=EG",
                "ARG=AR", "CHL=CL", "COL=CO", "PER=PE", "TWN=TW", "HKG=HK",
                // Custom names
                "UNITED STATES=US", "UNITED STATES OF AMERICA=US", "AMERICA=US",
                "UNITED KINGDOM=GB", "GREAT BRITAIN=GB", "ENGLAND=GB", "UK=GB",
                "CANADA=CA", "AUSTRALIA=AU", "GERMANY=DE", "FRANCE=FR",
                "JAPAN=JP", "CHINA=CN", "BRAZIL=BR", "INDIA=IN", "MEXICO=MX",
                "ITALY=IT", "SPAIN=ES", "SOUTH KOREA=KR", "KOREA=KR", "RUSSIA=RU",
                "NETHERLANDS=NL", "HOLLAND=NL", "SWITZERLAND=CH", "SWEDEN=SE",
                "NORWAY=NO", "DENMARK=DK", "FINLAND=FI", "POLAND=PL", "BELGIUM=BE",
                "AUSTRIA=AT", "IRELAND=IE", "PORTUGAL=PT", "GREECE=GR", "TURKEY=TR",
                "ISRAEL=IL", "SAUDI ARABIA=SA", "UAE=AE", "UNITED ARAB EMIRATES=AE",
                "SINGAPORE=SG", "INDONESIA=ID", "THAILAND=TH", "VIETNAM=VN",
                "PHILIPPINES=PH", "MALAYSIA=MY", "NEW ZEALAND=NZ", "SOUTH AFRICA=ZA",
                "NIGERIA=NG", "EGYPT=EG", "ARGENTINA=AR", "CHILE=CL", "COLOMBIA=CO",
                "PERU=PE", "TAIWAN=TW", "HONG KONG=HK",
            })
            {
                // Splits at the first '='; assigning through the indexer means a repeated key
                // keeps its last value instead of throwing as Add would.
                int eq = pair.IndexOf('=');
                dict[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return dict;
        }

        /// <summary>Stateless: name-or-code in, 2-letter ISO code out.</summary>
        internal static string LookupCountryCode(string name)
        {
            // Uppercasing makes the two-letter pass-through below return codes in one case.
            name = name.Trim().ToUpperInvariant();
            // A two-letter input that is not itself a key is returned as a code unchecked: "jp"
            // gives JP, while "UK" is a key and gives GB. Any other input must be in the table,
            // e.g. USA gives US; otherwise the result is empty.
            if (name.Length == 2 && !CountryCodes.ContainsKey(name)) { return name; }   // already a 2-letter code
            return CountryCodes.TryGetValue(name, out string c) ? c : "";
        }

        /// <summary>Yellow callout. Font size and padding are constant across versions.
        /// Vertical anchoring uses TextFrame2 only where available.</summary>
        public static void InsertYellowSticky()
        {
            App.StartNewUndoEntry();
            PPT.Slide slide = Selection.CurrentSlide();
            if (slide == null) { return; }

            float slideW = App.ActivePresentation.PageSetup.SlideWidth;
            int yellow = TextCommands.Rgb(255, 255, 102);

            // The default spot is the top-right corner with 14.4-point margins: on a
            // 960-point-wide slide left is 960 - 149.76 - 14.4 = 795.84.
            float left = slideW - 149.76f - 14.4f, top = 14.4f;
            float bottom = -1;
            // Finds the yellow-filled shape with the lowest bottom edge and stacks the new note
            // 7.2 points under it, aligned to its left edge; shapes whose fill cannot be read are
            // skipped. A note at top 14.4 with height 36 puts the next one at 57.6.
            int total = slide.Shapes.Count;
            for (int i = 1; i <= total; i++)
            {
                try
                {
                    PPT.Shape sh = slide.Shapes[i];
                    if (sh.Fill.ForeColor.RGB == yellow && sh.Top + sh.Height > bottom)
                    {
                        bottom = sh.Top + sh.Height;
                        left = sh.Left;
                    }
                }
                catch { }
            }
            // bottom stays -1 when no yellow shape was found, keeping the default top.
            if (bottom > 0) { top = bottom + 7.2f; }

            PPT.Shape rect = slide.Shapes.AddShape(O.MsoAutoShapeType.msoShapeRectangle,
                left, top, 149.76f, 36f);
            rect.Fill.ForeColor.RGB = yellow;
            rect.Line.Visible = O.MsoTriState.msoFalse;
            rect.Shadow.Visible = O.MsoTriState.msoFalse;

            // Text styling applies only when the rectangle reports a text frame; autosize then
            // grows the note with its text from the 36-point starting height.
            if (rect.HasTextFrame == O.MsoTriState.msoTrue)
            {
                PPT.TextFrame tf = rect.TextFrame;
                tf.TextRange.Font.Size = 16f;
                tf.TextRange.Font.Color.RGB = TextCommands.Rgb(51, 51, 51);
                tf.TextRange.ParagraphFormat.Alignment = PPT.PpParagraphAlignment.ppAlignLeft;
                tf.MarginLeft = 6f;
                tf.MarginRight = 6f;
                tf.MarginTop = 4f;
                tf.MarginBottom = 4f;
                tf.WordWrap = O.MsoTriState.msoTrue;
                tf.AutoSize = PPT.PpAutoSize.ppAutoSizeShapeToFitText;
                // If TextFrame2 throws, the anchor keeps its default and the note is still
                // created.
                try { rect.TextFrame2.VerticalAnchor = O.MsoVerticalAnchor.msoAnchorTop; }
                catch { /* anchoring stays default */ }
            }

            rect.Select(O.MsoTriState.msoTrue);
            // Placing the caret in the text lets the user type straight away; if that fails the
            // shape stays selected.
            try { rect.TextFrame.TextRange.Select(); } catch { }
        }

        /// <summary>Chart legend. Colors, swatch size, and spacing are locked.</summary>
        public static void InsertLegend()
        {
            App.StartNewUndoEntry();
            PPT.Slide slide = Selection.CurrentSlide();
            if (slide == null) { return; }

            // Three fixed rows: a 15-point swatch at x 50 and a label box at x 70, rows 25 points
            // apart (y 50, 75, 100), each label raised 2 points to line up with its swatch.
            int[] colors = { TextCommands.Rgb(0, 51, 141), TextCommands.Rgb(0, 142, 194), TextCommands.Rgb(166, 166, 166) };
            string[] names = { "Series 1", "Series 2", "Series 3" };
            List<object> indices = new List<object>();

            for (int i = 0; i < 3; i++)
            {
                PPT.Shape sw = slide.Shapes.AddShape(O.MsoAutoShapeType.msoShapeRectangle,
                    50f, 50f + i * 25, 15f, 15f);
                sw.Fill.ForeColor.RGB = colors[i];
                sw.Line.Visible = O.MsoTriState.msoFalse;
                // A newly added shape is last in the collection, so the count right after adding
                // is its index; these six indices are grouped below.
                indices.Add(slide.Shapes.Count);

                PPT.Shape lbl = slide.Shapes.AddTextbox(
                    O.MsoTextOrientation.msoTextOrientationHorizontal,
                    70f, 50f + i * 25 - 2f, 80f, 20f);
                lbl.TextFrame.TextRange.Text = names[i];
                lbl.TextFrame.TextRange.Font.Size = 10f;
                lbl.TextFrame.TextRange.Font.Color.RGB = TextCommands.Rgb(51, 51, 51);
                lbl.TextFrame.WordWrap = O.MsoTriState.msoFalse;
                indices.Add(slide.Shapes.Count);
            }

            // Range takes the collected indices as an object array; the group, not its parts, ends
            // up selected.
            slide.Shapes.Range(indices.ToArray()).Group()
                .Select(O.MsoTriState.msoTrue);
        }

        /// <summary>Snap footer/date/slide-number placeholders back to the layout
        /// geometry (position and size).</summary>
        public static void ResetFixedElements()
        {
            App.StartNewUndoEntry();
            PPT.Slide slide = Selection.CurrentSlide();
            if (slide == null) { return; }
            // Each slide placeholder of type slide number, footer or date gets the position and
            // size of the first layout placeholder of the same type. Shapes with no matching
            // layout placeholder keep their geometry, and the inner try skips a shape that throws
            // without stopping the loop.
            try
            {
                int n = slide.Shapes.Count;
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        PPT.Shape sh = slide.Shapes[i];
                        if (sh.Type != O.MsoShapeType.msoPlaceholder) { continue; }

                        PPT.PpPlaceholderType phType = sh.PlaceholderFormat.Type;
                        if (phType != PPT.PpPlaceholderType.ppPlaceholderSlideNumber
                            && phType != PPT.PpPlaceholderType.ppPlaceholderFooter
                            && phType != PPT.PpPlaceholderType.ppPlaceholderDate) { continue; }

                        // Layout shapes are scanned again for each qualifying placeholder; the
                        // break stops at the first match.
                        PPT.Shapes lay = slide.CustomLayout.Shapes;
                        int m = lay.Count;
                        for (int j = 1; j <= m; j++)
                        {
                            PPT.Shape l = lay[j];
                            if (l.Type != O.MsoShapeType.msoPlaceholder) { continue; }
                            if (l.PlaceholderFormat.Type != phType) { continue; }
                            sh.Left = l.Left;
                            sh.Top = l.Top;
                            sh.Width = l.Width;
                            sh.Height = l.Height;
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Split a multi-paragraph text frame into one text box per
        /// paragraph, or rejoin a selection of text boxes into one frame.
        /// Geometry, size, and font are taken from the source shape.</summary>
        public static void SplitJoinTextboxes()
        {
            App.StartNewUndoEntry();
            PPT.ShapeRange sr = Selection.Shapes();
            if (sr == null) { return; }

            // A single selected shape is split; any other count goes to the join branch.
            if (sr.Count == 1)
            {
                // Split one multi-paragraph frame into one text box per paragraph.
                PPT.Shape s = sr[1];
                if (s.HasTextFrame != O.MsoTriState.msoTrue) { return; }
                // PowerPoint separates paragraphs with a carriage return, so splitting on '\r'
                // gives one entry per paragraph; a single paragraph leaves nothing to split.
                string[] lines = s.TextFrame.TextRange.Text.Split('\r');
                if (lines.Length < 2) { return; }

                PPT.Slide slide = Selection.CurrentSlide();
                if (slide == null) { return; }

                // Geometry and font are read before Delete, because the source shape is gone
                // afterwards.
                float top = s.Top, left = s.Left, width = s.Width;
                float fontSize = s.TextFrame.TextRange.Font.Size;
                string typeface = s.TextFrame.TextRange.Font.Name;
                // A non-positive size falls back to 12 points and an empty face name to a fixed
                // default.
                if (fontSize <= 0f) { fontSize = 12f; }
                if (string.IsNullOrEmpty(typeface)) { typeface = "DM Sans"; }
                s.Delete();

                foreach (string line in lines)
                {
                    // Blank or whitespace-only paragraphs produce no box.
                    if (line.Trim().Length == 0) { continue; }
                    PPT.Shape t = slide.Shapes.AddTextbox(
                        O.MsoTextOrientation.msoTextOrientationHorizontal,
                        left, top, width, 30f);
                    t.TextFrame.TextRange.Text = line;
                    t.TextFrame.TextRange.Font.Size = fontSize;
                    t.TextFrame.TextRange.Font.Name = typeface;
                    t.TextFrame.WordWrap = O.MsoTriState.msoTrue;
                    t.TextFrame.AutoSize = PPT.PpAutoSize.ppAutoSizeShapeToFitText;
                    // Each box autosizes to its text and the next starts 5 points below it: a box
                    // at top 100 that grows to 30 points puts the next at 135.
                    top += t.Height + 5f;
                }
                return;
            }

            // Rejoin the selection into a single text box.
            System.Text.StringBuilder combined = new System.Text.StringBuilder();
            // Text of every text-bearing shape is joined in selection order with '\r', so each
            // source shape becomes one paragraph; a shape that throws is skipped.
            for (int i = 1; i <= sr.Count; i++)
            {
                try
                {
                    if (sr[i].HasTextFrame != O.MsoTriState.msoTrue) { continue; }
                    if (combined.Length > 0) { combined.Append('\r'); }
                    combined.Append(sr[i].TextFrame.TextRange.Text);
                }
                catch { }
            }

            // The text goes into the first shape that can hold it; shapes without text stay.
            int firstIdx = 1;
            // The scan stops at the last index even when that shape has no text frame; the check
            // below then returns before anything is deleted.
            while (firstIdx < sr.Count && sr[firstIdx].HasTextFrame != O.MsoTriState.msoTrue) { firstIdx++; }
            PPT.Shape first = sr[firstIdx];
            if (first.HasTextFrame != O.MsoTriState.msoTrue) { return; }
            // Walks from the last index down, deleting every other text-bearing shape; failed
            // deletes are ignored and shapes without a text frame stay.
            for (int i = sr.Count; i >= 1; i--)
            {
                try { if (i != firstIdx && sr[i].HasTextFrame == O.MsoTriState.msoTrue) { sr[i].Delete(); } } catch { }
            }

            // The receiving shape keeps its position, autosizes to the combined text and becomes
            // the selection.
            first.TextFrame.TextRange.Text = combined.ToString();
            first.TextFrame.AutoSize = PPT.PpAutoSize.ppAutoSizeShapeToFitText;
            first.Select(O.MsoTriState.msoTrue);
        }
    }
}

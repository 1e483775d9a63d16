// Stand-in for PowerPoint's object model: presentations, slides, notes pages, comments, the slide
// master (theme, text styles, layouts), page setup and print options; saving, exporting and printing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Keeps a presentation in memory: its slides, each with a notes page and comments, sit in
    /// SlideList, and the master builds layouts on first use. Saving, exporting and printing hand
    /// the chosen slides to DeckFiles. Unlike PowerPoint, the stub only writes a .pptx package or a
    /// PDF, and printing only records a job in Application.PrintJobs and reaches no printer.
    /// </summary>
    public class Presentation
    {
        internal readonly Application App;
        internal readonly List<Slide> SlideList = new List<Slide>();
        private int _nextShapeId = 2;
        private int _nextSlideId = 256;
        internal bool Closed;

        internal Presentation(Application app, string name)
        {
            App = app;
            Name = name;
            Slides = new Slides(this);
            PageSetup = new PageSetup();
            SlideMaster = new Master(this);
        }

        internal int NextShapeId()
        {
            return _nextShapeId++;
        }

        internal int NextSlideId()
        {
            return _nextSlideId++;
        }

        /// <summary>The file name once saved ("Deck.pptx"), else "Presentation1" and so on.</summary>
        public string Name { get; internal set; }

        public Slides Slides { get; }
        public Master SlideMaster { get; }
        public PageSetup PageSetup { get; }
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        /// <summary>Closes the presentation and its windows.</summary>
        public void Close()
        {
            if (Closed) return;
            Closed = true;
            App.PresentationList.Remove(this);
            App.WindowList.RemoveAll(w => w.Presentation == this);
            if (App.ActiveWindowOrNull != null && App.ActiveWindowOrNull.Presentation == this)
                App.ActiveWindowOrNull = App.WindowList.LastOrDefault();
        }

        /// <summary>Writes the presentation (a .pptx package, or a PDF for ppSaveAsPDF) and takes the file's name.</summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            // EmbedTrueTypeFonts is ignored here, whereas PowerPoint embeds the fonts when it is
            // msoTrue. Every format except ppSaveAsPDF is written as a .pptx package, while
            // PowerPoint writes the format asked for, such as images or older file types.
            string full = Save(FileName, FileFormat);
            if (FileFormat == PpSaveAsFileType.ppSaveAsPDF) return;
            Name = Path.GetFileName(full);
        }

        /// <summary>Writes a copy; the open presentation keeps its name.</summary>
        public void SaveCopyAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            Save(FileName, FileFormat);
        }

        private string Save(string fileName, PpSaveAsFileType format)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentException("The specified file name is not valid.");
            string full = Path.GetFullPath(fileName);
            if (format == PpSaveAsFileType.ppSaveAsPDF) DeckFiles.WritePdf(this, SlideList, full);
            else DeckFiles.WritePptx(this, full);
            return full;
        }

        /// <summary>Writes a PDF of the slides picked by RangeType (ppPrintSlideRange: PrintRange, or else
        /// PrintOptions.Ranges), leaving out hidden slides unless PrintHiddenSlides.</summary>
        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType,
            PpFixedFormatIntent Intent = PpFixedFormatIntent.ppFixedFormatIntentScreen,
            MsoTriState FrameSlides = MsoTriState.msoFalse,
            PpPrintHandoutOrder HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
            PpPrintOutputType OutputType = PpPrintOutputType.ppPrintOutputSlides,
            MsoTriState PrintHiddenSlides = MsoTriState.msoFalse,
            PrintRange PrintRange = null,
            PpPrintRangeType RangeType = PpPrintRangeType.ppPrintAll,
            string SlideShowName = "",
            bool IncludeDocProperties = false,
            bool KeepIRMSettings = true,
            bool DocStructureTags = true,
            bool BitmapMissingFonts = true,
            bool UseISO19005_1 = false,
            object ExternalExporter = null)
        {
            // PowerPoint also exports XPS, but this stub throws for it. Intent, FrameSlides,
            // HandoutOrder, OutputType, SlideShowName and the later flags are ignored, so the PDF
            // always holds plain slides, never notes pages or handouts as PowerPoint would give.
            if (FixedFormatType != PpFixedFormatType.ppFixedFormatTypePDF)
                throw new NotSupportedException("The stand-in exports PDF only.");
            List<PrintRange> ranges = PrintRange != null ? new List<PrintRange> { PrintRange } : PrintOptions.RangeList;
            List<Slide> slides = Pick(RangeType, ranges)
                .Where(s => PrintHiddenSlides == MsoTriState.msoTrue || !s.Hidden).ToList();
            DeckFiles.WritePdf(this, slides, System.IO.Path.GetFullPath(Path));
        }

        /// <summary>Prints with the current PrintOptions (or slides From..To): the job goes to
        /// Application.PrintJobs, and to a PDF file when PrintToFile names one.</summary>
        public void PrintOut(int From = -1, int To = -1, string PrintToFile = "", int Copies = 0, MsoTriState Collate = MsoTriState.msoCTrue)
        {
            // Copies and Collate are ignored here, and no printer is used. When PrintToFile is
            // given, the stub writes a PDF, whereas PowerPoint writes the printer driver's output
            // to that file.
            List<Slide> slides;
            if (From > 0 || To > 0)
            {
                int a = From > 0 ? From : 1, b = To > 0 ? To : SlideList.Count;
                if (a > b || b > SlideList.Count) throw new ArgumentException("The specified value is out of range.");
                slides = SlideList.Skip(a - 1).Take(b - a + 1).ToList();
            }
            else slides = Pick(PrintOptions.RangeType, PrintOptions.RangeList);
            App.PrintJobs.Add(new PrintJob
            {
                Slides = slides.Select(s => s.SlideIndex).ToList(),
                OutputType = PrintOptions.OutputType,
                PrintColorType = PrintOptions.PrintColorType
            });
            if (!string.IsNullOrEmpty(PrintToFile)) DeckFiles.WritePdf(this, slides, System.IO.Path.GetFullPath(PrintToFile));
        }

        private List<Slide> Pick(PpPrintRangeType type, List<PrintRange> ranges)
        {
            DocumentWindow win = App.WindowList.FirstOrDefault(w => w == App.ActiveWindowOrNull && w.Presentation == this)
                ?? App.WindowList.FirstOrDefault(w => w.Presentation == this);
            switch (type)
            {
                case PpPrintRangeType.ppPrintSlideRange:
                    var picked = new List<Slide>();
                    foreach (PrintRange r in ranges)
                        for (int i = Math.Max(1, r.Start); i <= Math.Min(r.End, SlideList.Count); i++)
                            if (!picked.Contains(SlideList[i - 1])) picked.Add(SlideList[i - 1]);
                    return picked;
                case PpPrintRangeType.ppPrintCurrent:
                    return win != null && win.CurrentSlide != null ? new List<Slide> { win.CurrentSlide } : new List<Slide>();
                case PpPrintRangeType.ppPrintSelection:
                    if (win == null) return new List<Slide>();
                    try { return win.Selection.SlideRange.ToList(); }
                    catch { return new List<Slide>(); }
                default:
                    // ppPrintNamedSlideShow ends up here, so it picks every slide, while
                    // PowerPoint picks only the named custom show's slides.
                    return new List<Slide>(SlideList);
            }
        }
    }

    public class Slides : IEnumerable<Slide>
    {
        private readonly Presentation _pres;

        internal Slides(Presentation pres)
        {
            _pres = pres;
        }

        public int Count { get { return _pres.SlideList.Count; } }

        public Slide this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > Count) throw Errors.OutOfRange();
                return _pres.SlideList[i - 1];
            }
        }

        /// <summary>A new slide at Index with the layout's title/body placeholders (a blank layout has none).</summary>
        public Slide Add(int Index, PpSlideLayout Layout)
        {
            if (Index < 1 || Index > Count + 1) throw new ArgumentException("The specified value is out of range.");
            CustomLayout layout = _pres.SlideMaster.Layout(Layout);
            var s = new Slide(_pres, layout, false);
            foreach (Shape p in layout.Shapes)
                if (!Master.IsFixedElement(p.PlaceholderKind))
                    s.ShapeList.Items.Add(Master.MakePlaceholder(s.ShapeList, p.PlaceholderKind, p.Left, p.Top, p.Width, p.Height));
            Insert(s, Index);
            return s;
        }

        /// <summary>Pastes the slides Slide.Copy put on the clipboard, at Index or (-1) at the end.</summary>
        public SlideRange Paste(int Index = -1)
        {
            if (_pres.App.Clipboard.Count == 0) throw Errors.Invalid("Slides.Paste", "The clipboard is empty or contains data which may not be pasted here.");
            int at = Index < 1 ? Count + 1 : Math.Min(Index, Count + 1);
            var pasted = new List<Slide>();
            foreach (Slide clip in _pres.App.Clipboard)
            {
                Slide s = clip.CloneInto(_pres, false);
                Insert(s, at++);
                pasted.Add(s);
            }
            return new SlideRange(pasted);
        }

        /// <summary>Several slides by index, for selecting them (real API).</summary>
        public SlideRange Range(object Index = null)
        {
            if (Index == null || Index == Type.Missing) return new SlideRange(new List<Slide>(_pres.SlideList));
            var list = new List<Slide>();
            if (Index is Array arr) foreach (object o in arr) list.Add(this[o]);
            else list.Add(this[Index]);
            return new SlideRange(list);
        }

        private void Insert(Slide s, int index)
        {
            _pres.SlideList.Insert(index - 1, s);
            foreach (DocumentWindow w in _pres.App.WindowList)
                if (w.Presentation == _pres && w.CurrentSlide == null) w.CurrentSlide = s;
        }

        public IEnumerator<Slide> GetEnumerator()
        {
            return ((IEnumerable<Slide>)_pres.SlideList.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Slide
    {
        internal readonly Presentation Pres;
        internal readonly ShapeList ShapeList;
        internal CustomLayout Layout;
        internal Slide NotesSlide;
        internal Slide ParentSlide;
        internal readonly List<Comment> CommentList = new List<Comment>();
        internal bool Hidden;
        internal int LastIndex;

        internal Slide(Presentation pres, CustomLayout layout, bool detached)
        {
            Pres = pres;
            Layout = layout;
            ShapeList = new ShapeList(pres, this, detached);
            SlideID = pres.NextSlideId();
            NotesSlide = new Slide(this);
            Shapes = new Shapes(ShapeList);
        }

        /// <summary>A notes page: a body placeholder for the speaker notes.</summary>
        private Slide(Slide parent)
        {
            Pres = parent.Pres;
            ParentSlide = parent;
            Layout = parent.Layout;
            ShapeList = new ShapeList(parent.Pres, this, true);
            Shapes = new Shapes(ShapeList);
            PageSetup p = parent.Pres.PageSetup;
            Shape body = Master.MakePlaceholder(ShapeList, PpPlaceholderType.ppPlaceholderBody, 54f, 342f, 432f, 324f);
            body.Name = "Notes Placeholder 2";
            body.Frame.Body.EndFormat.Size = 12f;
            ShapeList.Items.Add(body);
        }

        internal Slide CloneInto(Presentation target, bool detached)
        {
            var s = new Slide(target, target.SlideMaster.Layout(Layout.Kind), detached) { Hidden = Hidden };
            foreach (Shape x in ShapeList.Items) s.ShapeList.Items.Add(x.CloneInto(s.ShapeList, null));
            s.NotesSlide.ShapeList.Items.Clear();
            foreach (Shape x in NotesSlide.ShapeList.Items) s.NotesSlide.ShapeList.Items.Add(x.CloneInto(s.NotesSlide.ShapeList, null));
            foreach (Comment c in CommentList) s.CommentList.Add(new Comment(s, c.Left, c.Top, c.Author, c.AuthorInitials, c.Text));
            return s;
        }

        public int SlideIndex
        {
            get { return ParentSlide != null ? ParentSlide.SlideIndex : Pres.SlideList.IndexOf(this) + 1; }
        }

        /// <summary>The slide's id in its presentation.</summary>
        internal int SlideID { get; }

        public Shapes Shapes { get; }
        public Comments Comments { get { return new Comments(this); } }
        public CustomLayout CustomLayout { get { return Layout; } }
        public Master Master { get { return Pres.SlideMaster; } }
        public MsoTriState HasNotesPage { get { return MsoTriState.msoTrue; } }
        public SlideShowTransition SlideShowTransition { get { return new SlideShowTransition(this); } }

        /// <summary>Footer, date and slide number placeholders (real API).</summary>
        public HeadersFooters HeadersFooters { get { return new HeadersFooters(this); } }

        public SlideRange NotesPage
        {
            get
            {
                if (ParentSlide != null) throw Errors.Invalid("Slide.NotesPage", "A notes page has no notes page.");
                return new SlideRange(new List<Slide> { NotesSlide });
            }
        }

        /// <summary>Puts a copy of the slide on the clipboard, for Slides.Paste.</summary>
        public void Copy()
        {
            // The copy is kept in Application.Clipboard and the system clipboard is left
            // untouched, unlike PowerPoint, which puts the slide on the Windows clipboard.
            Pres.App.Clipboard = new List<Slide> { CloneInto(Pres, true) };
        }

        public void Delete()
        {
            int i = Pres.SlideList.IndexOf(this);
            if (i < 0) return;
            LastIndex = i + 1;
            Pres.SlideList.RemoveAt(i);
            foreach (DocumentWindow w in Pres.App.WindowList)
            {
                if (w.Presentation != Pres) continue;
                w.Selection.DropSlide(this);
                w.SlidesChanged();
            }
        }
    }

    public class SlideRange : IEnumerable<Slide>
    {
        private readonly List<Slide> _slides;

        internal SlideRange(List<Slide> slides)
        {
            _slides = slides;
        }

        public int Count { get { return _slides.Count; } }

        public Slide this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > Count) throw Errors.OutOfRange();
                return _slides[i - 1];
            }
        }

        public Shapes Shapes
        {
            get
            {
                if (_slides.Count != 1) throw Errors.Invalid("SlideRange.Shapes", "This member can only be accessed for a single slide.");
                return _slides[0].Shapes;
            }
        }

        /// <summary>Selects these slides (real API) in the window showing their presentation.</summary>
        public void Select()
        {
            if (_slides.Count == 0 || _slides[0].ParentSlide != null) throw Errors.Invalid("SlideRange.Select", "These slides cannot be selected.");
            Presentation pres = _slides[0].Pres;
            DocumentWindow win = pres.App.ActiveWindowOrNull != null && pres.App.ActiveWindowOrNull.Presentation == pres
                ? pres.App.ActiveWindowOrNull : pres.App.WindowList.FirstOrDefault(w => w.Presentation == pres);
            if (win == null) throw Errors.Invalid("SlideRange.Select", "The presentation has no window.");
            win.CurrentSlide = _slides[0];
            win.Selection.SetSlides(new List<Slide>(_slides));
        }

        public IEnumerator<Slide> GetEnumerator()
        {
            return ((IEnumerable<Slide>)_slides.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SlideShowTransition
    {
        private readonly Slide _slide;

        internal SlideShowTransition(Slide slide)
        {
            _slide = slide;
        }

        public MsoTriState Hidden
        {
            get { return _slide.Hidden ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set { _slide.Hidden = value != MsoTriState.msoFalse; }
        }
    }

    public class Comments
    {
        private readonly Slide _slide;

        internal Comments(Slide slide)
        {
            _slide = slide;
        }

        public int Count { get { return _slide.CommentList.Count; } }

        public Comment this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.OutOfRange();
                return _slide.CommentList[Index - 1];
            }
        }

        public Comment Add(float Left, float Top, string Author, string AuthorInitials, string Text)
        {
            var c = new Comment(_slide, Left, Top, Author, AuthorInitials, Text);
            _slide.CommentList.Add(c);
            return c;
        }
    }

    public class Comment
    {
        private readonly Slide _slide;

        internal Comment(Slide slide, float left, float top, string author, string initials, string text)
        {
            _slide = slide;
            Left = left;
            Top = top;
            Author = author ?? "";
            AuthorInitials = initials ?? "";
            Text = text ?? "";
        }

        internal float Left { get; }
        internal float Top { get; }
        internal string Author { get; }
        internal string AuthorInitials { get; }
        public string Text { get; }

        public void Delete()
        {
            _slide.CommentList.Remove(this);
        }
    }

    public class HeadersFooters
    {
        private readonly Slide _slide;

        internal HeadersFooters(Slide slide)
        {
            _slide = slide;
        }

        public HeaderFooter Footer { get { return new HeaderFooter(_slide, PpPlaceholderType.ppPlaceholderFooter); } }
        public HeaderFooter SlideNumber { get { return new HeaderFooter(_slide, PpPlaceholderType.ppPlaceholderSlideNumber); } }
        public HeaderFooter DateAndTime { get { return new HeaderFooter(_slide, PpPlaceholderType.ppPlaceholderDate); } }
    }

    /// <summary>A footer, date or slide number: Visible puts the layout's placeholder on the slide (or takes it off).</summary>
    public class HeaderFooter
    {
        private readonly Slide _slide;
        private readonly PpPlaceholderType _type;

        internal HeaderFooter(Slide slide, PpPlaceholderType type)
        {
            _slide = slide;
            _type = type;
        }

        private Shape Placeholder()
        {
            return _slide.ShapeList.Items.FirstOrDefault(s => s.Kind == MsoShapeType.msoPlaceholder && s.PlaceholderKind == _type);
        }

        public MsoTriState Visible
        {
            get { return Placeholder() != null ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set
            {
                Shape p = Placeholder();
                if (value == MsoTriState.msoFalse)
                {
                    if (p != null) p.Delete();
                    return;
                }
                if (p != null) return;
                Shape l = _slide.Layout.ShapeList.Items.First(s => s.PlaceholderKind == _type);
                _slide.ShapeList.Items.Add(Master.MakePlaceholder(_slide.ShapeList, _type, l.Left, l.Top, l.Width, l.Height));
            }
        }
    }

    public class Master
    {
        private readonly Presentation _pres;
        private readonly Dictionary<PpSlideLayout, CustomLayout> _layouts = new Dictionary<PpSlideLayout, CustomLayout>();

        internal Master(Presentation pres)
        {
            _pres = pres;
            TextStyles = new TextStyles(Resolve);
        }

        public OfficeTheme Theme { get; } = new OfficeTheme();
        public TextStyles TextStyles { get; }

        /// <summary>A theme font reference ("+mj-lt" heading, "+mn-lt" body) as the theme's font name.</summary>
        internal string Resolve(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '+' || name.Length < 6) return name;
            ThemeFonts fonts = name.StartsWith("+mj", StringComparison.OrdinalIgnoreCase) ? Theme.ThemeFontScheme.MajorFont
                : name.StartsWith("+mn", StringComparison.OrdinalIgnoreCase) ? Theme.ThemeFontScheme.MinorFont : null;
            if (fonts == null) return name;
            string script = name.Substring(4).ToLowerInvariant();
            MsoFontLanguageIndex i = script == "ea" ? MsoFontLanguageIndex.msoThemeEastAsian
                : script == "cs" ? MsoFontLanguageIndex.msoThemeComplexScript : MsoFontLanguageIndex.msoThemeLatin;
            return fonts.Item(i).Name;
        }

        internal CustomLayout Layout(PpSlideLayout kind)
        {
            CustomLayout l;
            if (_layouts.TryGetValue(kind, out l)) return l;
            l = new CustomLayout(_pres, kind);
            PageSetup p = _pres.PageSetup;
            float w = p.SlideWidth, h = p.SlideHeight;
            var parts = new List<PpPlaceholderType>();
            // Only these four layouts get title, subtitle, body or object placeholders. Any other
            // kind, such as two-column text, ends up with just date, footer and slide number, so
            // Slides.Add gives it an empty slide, where PowerPoint adds that layout's title and
            // content placeholders.
            switch (kind)
            {
                case PpSlideLayout.ppLayoutTitle: parts.Add(PpPlaceholderType.ppPlaceholderCenterTitle); parts.Add(PpPlaceholderType.ppPlaceholderSubtitle); break;
                case PpSlideLayout.ppLayoutText: parts.Add(PpPlaceholderType.ppPlaceholderTitle); parts.Add(PpPlaceholderType.ppPlaceholderBody); break;
                case PpSlideLayout.ppLayoutObject: parts.Add(PpPlaceholderType.ppPlaceholderTitle); parts.Add(PpPlaceholderType.ppPlaceholderObject); break;
                case PpSlideLayout.ppLayoutTitleOnly: parts.Add(PpPlaceholderType.ppPlaceholderTitle); break;
            }
            parts.Add(PpPlaceholderType.ppPlaceholderDate);
            parts.Add(PpPlaceholderType.ppPlaceholderFooter);
            parts.Add(PpPlaceholderType.ppPlaceholderSlideNumber);
            foreach (PpPlaceholderType t in parts)
            {
                float[] b = LayoutBox(t);
                l.ShapeList.Items.Add(MakePlaceholder(l.ShapeList, t, b[0] * w / 960f, b[1] * h / 540f, b[2] * w / 960f, b[3] * h / 540f));
            }
            _layouts[kind] = l;
            return l;
        }

        // Placeholder boxes of the Office theme on a 960x540 slide; other sizes scale them.
        private static float[] LayoutBox(PpPlaceholderType t)
        {
            switch (t)
            {
                case PpPlaceholderType.ppPlaceholderCenterTitle: return new[] { 120f, 88.375f, 720f, 188f };
                case PpPlaceholderType.ppPlaceholderSubtitle: return new[] { 120f, 283.625f, 720f, 130.375f };
                case PpPlaceholderType.ppPlaceholderTitle: return new[] { 66f, 28.75f, 828f, 104.375f };
                case PpPlaceholderType.ppPlaceholderDate: return new[] { 66f, 500.5f, 216f, 28.75f };
                case PpPlaceholderType.ppPlaceholderFooter: return new[] { 318f, 500.5f, 324f, 28.75f };
                case PpPlaceholderType.ppPlaceholderSlideNumber: return new[] { 678f, 500.5f, 216f, 28.75f };
                default: return new[] { 66f, 143.75f, 828f, 342.625f };
            }
        }

        internal static bool IsFixedElement(PpPlaceholderType t)
        {
            return t == PpPlaceholderType.ppPlaceholderDate || t == PpPlaceholderType.ppPlaceholderFooter || t == PpPlaceholderType.ppPlaceholderSlideNumber;
        }

        internal static Shape MakePlaceholder(ShapeList host, PpPlaceholderType t, float left, float top, float width, float height)
        {
            Shape s = Shape.Create(host, MsoShapeType.msoPlaceholder, left, top, width, height);
            s.PlaceholderKind = t;
            CharFormat f = s.Frame.Body.EndFormat;
            string label;
            switch (t)
            {
                case PpPlaceholderType.ppPlaceholderTitle:
                case PpPlaceholderType.ppPlaceholderCenterTitle:
                case PpPlaceholderType.ppPlaceholderVerticalTitle:
                    label = t == PpPlaceholderType.ppPlaceholderVerticalTitle ? "Vertical Title" : "Title";
                    f.Name = "+mj-lt";
                    f.Size = t == PpPlaceholderType.ppPlaceholderCenterTitle ? 60f : 44f;
                    s.Frame.VerticalAnchor = t == PpPlaceholderType.ppPlaceholderCenterTitle ? MsoVerticalAnchor.msoAnchorBottom : MsoVerticalAnchor.msoAnchorMiddle;
                    if (t == PpPlaceholderType.ppPlaceholderCenterTitle) s.Frame.Body.Align[0] = PpParagraphAlignment.ppAlignCenter;
                    break;
                case PpPlaceholderType.ppPlaceholderSubtitle:
                    label = "Subtitle";
                    f.Size = 24f;
                    s.Frame.Body.Align[0] = PpParagraphAlignment.ppAlignCenter;
                    break;
                case PpPlaceholderType.ppPlaceholderDate:
                case PpPlaceholderType.ppPlaceholderFooter:
                case PpPlaceholderType.ppPlaceholderSlideNumber:
                    label = t == PpPlaceholderType.ppPlaceholderDate ? "Date Placeholder" : t == PpPlaceholderType.ppPlaceholderFooter ? "Footer Placeholder" : "Slide Number Placeholder";
                    f.Size = 12f;
                    f.Color = 0x898989;
                    s.Frame.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
                    s.Frame.Body.Align[0] = t == PpPlaceholderType.ppPlaceholderDate ? PpParagraphAlignment.ppAlignLeft
                        : t == PpPlaceholderType.ppPlaceholderFooter ? PpParagraphAlignment.ppAlignCenter : PpParagraphAlignment.ppAlignRight;
                    break;
                case PpPlaceholderType.ppPlaceholderBody:
                    label = "Text Placeholder";
                    f.Size = 28f;
                    break;
                default:
                    label = t == PpPlaceholderType.ppPlaceholderVerticalBody ? "Vertical Text Placeholder"
                        : t == PpPlaceholderType.ppPlaceholderVerticalObject ? "Vertical Content Placeholder" : "Content Placeholder";
                    f.Size = 28f;
                    break;
            }
            s.Name = label + " " + (s.Id - 1);
            return s;
        }
    }

    public class CustomLayout
    {
        internal readonly PpSlideLayout Kind;
        internal readonly ShapeList ShapeList;

        internal CustomLayout(Presentation pres, PpSlideLayout kind)
        {
            Kind = kind;
            ShapeList = new ShapeList(pres, null, true);
            Shapes = new Shapes(ShapeList);
        }

        /// <summary>The layout's placeholders (title/body ones and date, footer, slide number).</summary>
        public Shapes Shapes { get; }
    }

    public class TextStyles
    {
        private readonly Dictionary<PpTextStyleType, TextStyle> _styles = new Dictionary<PpTextStyleType, TextStyle>();

        internal TextStyles(Func<string, string> resolve)
        {
            _styles[PpTextStyleType.ppDefaultStyle] = new TextStyle(resolve, "+mn-lt", new[] { 18f, 18f, 18f, 18f, 18f });
            _styles[PpTextStyleType.ppTitleStyle] = new TextStyle(resolve, "+mj-lt", new[] { 44f, 44f, 44f, 44f, 44f });
            _styles[PpTextStyleType.ppBodyStyle] = new TextStyle(resolve, "+mn-lt", new[] { 28f, 24f, 20f, 18f, 18f });
        }

        public TextStyle this[PpTextStyleType Type]
        {
            get
            {
                TextStyle s;
                if (!_styles.TryGetValue(Type, out s)) throw Errors.OutOfRange();
                return s;
            }
        }
    }

    public class TextStyle
    {
        internal TextStyle(Func<string, string> resolve, string font, float[] sizes)
        {
            Levels = new TextStyleLevels(sizes.Select(z => new TextStyleLevel(new Font(new CharFormat { Name = font, Size = z }, resolve))).ToList());
        }

        public TextStyleLevels Levels { get; }
    }

    public class TextStyleLevels
    {
        private readonly List<TextStyleLevel> _levels;

        internal TextStyleLevels(List<TextStyleLevel> levels)
        {
            _levels = levels;
        }

        public TextStyleLevel this[int Level]
        {
            get
            {
                if (Level < 1 || Level > _levels.Count) throw Errors.OutOfRange();
                return _levels[Level - 1];
            }
        }
    }

    public class TextStyleLevel
    {
        internal TextStyleLevel(Font font)
        {
            Font = font;
        }

        public Font Font { get; }
    }

    public class PageSetup
    {
        private float _w = 960f, _h = 540f;

        internal PageSetup()
        {
        }

        public float SlideWidth
        {
            get { return _w; }
            set
            {
                if (value < 72f || value > 4032f) throw new ArgumentException("The specified value is out of range.");
                _w = value;
            }
        }

        public float SlideHeight
        {
            get { return _h; }
            set
            {
                if (value < 72f || value > 4032f) throw new ArgumentException("The specified value is out of range.");
                _h = value;
            }
        }
    }

    public class PrintOptions
    {
        internal readonly List<PrintRange> RangeList = new List<PrintRange>();

        internal PrintOptions()
        {
            Ranges = new PrintRanges(this);
        }

        public PpPrintColorType PrintColorType { get; set; } = PpPrintColorType.ppPrintColor;
        public PpPrintOutputType OutputType { get; set; } = PpPrintOutputType.ppPrintOutputSlides;

        /// <summary>Which slides PrintOut prints.</summary>
        internal PpPrintRangeType RangeType { get; set; } = PpPrintRangeType.ppPrintAll;

        public PrintRanges Ranges { get; }
    }

    public class PrintRanges
    {
        private readonly PrintOptions _options;

        internal PrintRanges(PrintOptions options)
        {
            _options = options;
        }

        public PrintRange Add(int Start, int End)
        {
            if (Start < 1 || End < Start) throw new ArgumentException("The specified value is out of range.");
            var r = new PrintRange(Start, End);
            _options.RangeList.Add(r);
            return r;
        }

        public void ClearAll()
        {
            _options.RangeList.Clear();
        }
    }

    public class PrintRange
    {
        internal PrintRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        internal int Start { get; }
        internal int End { get; }
    }
}

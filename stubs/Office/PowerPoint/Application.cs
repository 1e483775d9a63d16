// Stand-in for PowerPoint's object model: the application, its presentations and document windows,
// a window's view and selection, add-ins and the (empty) slide shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application
    {
        internal readonly List<Presentation> PresentationList = new List<Presentation>();
        internal readonly List<DocumentWindow> WindowList = new List<DocumentWindow>();
        internal DocumentWindow ActiveWindowOrNull;
        internal List<Slide> Clipboard = new List<Slide>();
        private int _presentationNumber;

        /// <summary>PowerPoint with one presentation of one blank 960×540 slide, shown in one
        /// normal-view window with nothing selected.</summary>
        public Application()
        {
            // A new Application already holds one presentation with a blank slide in an active
            // window. PowerPoint started through automation has no presentations until one is
            // added or opened.
            Presentations = new Presentations(this);
            Windows = new DocumentWindows(this);
            Presentation p = Presentations.Add(MsoTriState.msoTrue);
            p.Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        }

        internal string NextPresentationName()
        {
            return "Presentation" + (++_presentationNumber);
        }

        /// <summary>
        /// Version is fixed at 16.0 here; PowerPoint reports its own installed version.
        /// </summary>
        public string Version { get { return "16.0"; } }
        /// <summary>
        /// HWND is 0 and settable here, unlike PowerPoint, where it is read-only and gives the
        /// application's main window handle.
        /// </summary>
        public int HWND { get; set; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public CommandBars CommandBars { get; } = new CommandBars();
        public SlideShowWindows SlideShowWindows { get; } = new SlideShowWindows();
        public AddIns AddIns { get; } = new AddIns();
        public Presentations Presentations { get; }
        public DocumentWindows Windows { get; }

        /// <summary>Stand-in extra: what PrintOut sent to the printer, oldest first.</summary>
        public List<PrintJob> PrintJobs { get; } = new List<PrintJob>();

        public DocumentWindow ActiveWindow
        {
            get
            {
                if (ActiveWindowOrNull == null) throw Errors.Invalid("Application.ActiveWindow", "There is currently no active document window.");
                return ActiveWindowOrNull;
            }
        }

        public Presentation ActivePresentation
        {
            get
            {
                if (ActiveWindowOrNull == null) throw Errors.Invalid("Application.ActivePresentation", "There is no currently active presentation.");
                return ActiveWindowOrNull.Presentation;
            }
        }

        /// <summary>Undo is not kept; each call would start a new undo entry.</summary>
        public void StartNewUndoEntry()
        {
        }
    }

    public class Presentations
    {
        private readonly Application _app;

        internal Presentations(Application app)
        {
            _app = app;
        }

        public int Count { get { return _app.PresentationList.Count; } }

        /// <summary>A new empty presentation (no slides, 960×540), in a new active window unless WithWindow is msoFalse.</summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new Presentation(_app, _app.NextPresentationName());
            _app.PresentationList.Add(p);
            if (WithWindow != MsoTriState.msoFalse) new DocumentWindow(p).Activate();
            return p;
        }
    }

    public class DocumentWindows
    {
        private readonly Application _app;

        internal DocumentWindows(Application app)
        {
            _app = app;
        }

        /// <summary>
        /// Only Count is offered here; PowerPoint's DocumentWindows also has an indexer and
        /// Arrange.
        /// </summary>
        public int Count { get { return _app.WindowList.Count; } }
    }

    public class DocumentWindow
    {
        private PpViewType _viewType = PpViewType.ppViewNormal;
        internal Slide CurrentSlide;
        internal int ActivePaneIndex = 2;

        internal DocumentWindow(Presentation pres)
        {
            Presentation = pres;
            pres.App.WindowList.Add(this);
            CurrentSlide = pres.SlideList.FirstOrDefault();
            Selection = new Selection(this);
            View = new View(this);
        }

        public Presentation Presentation { get; }
        public Selection Selection { get; }
        public View View { get; }
        public Panes Panes { get { return new Panes(this); } }

        public PpViewType ViewType
        {
            get { return _viewType; }
            set
            {
                // Only these five views are accepted here; PowerPoint also switches to its master
                // views, which this stub rejects.
                if (value != PpViewType.ppViewNormal && value != PpViewType.ppViewSlideSorter && value != PpViewType.ppViewSlide
                    && value != PpViewType.ppViewNotesPage && value != PpViewType.ppViewOutline)
                    throw new ArgumentException("The specified value is out of range.");
                if (value == _viewType) return;
                _viewType = value;
                ActivePaneIndex = value == PpViewType.ppViewSlideSorter ? 1 : 2;
                Selection.Clear();
                if (value == PpViewType.ppViewSlideSorter && CurrentSlide != null) Selection.SetSlides(new List<Slide> { CurrentSlide });
            }
        }

        /// <summary>A second window on the same presentation, showing the same slide; it becomes active.</summary>
        public DocumentWindow NewWindow()
        {
            var w = new DocumentWindow(Presentation) { CurrentSlide = CurrentSlide };
            w.Activate();
            return w;
        }

        internal void Activate()
        {
            Presentation.App.ActiveWindowOrNull = this;
        }

        internal void SlidesChanged()
        {
            if (CurrentSlide != null && Presentation.SlideList.Contains(CurrentSlide)) return;
            int old = CurrentSlide == null ? 0 : CurrentSlide.LastIndex;
            CurrentSlide = Presentation.SlideList.Count == 0 ? null : Presentation.SlideList[Math.Max(0, Math.Min(old, Presentation.SlideList.Count) - 1)];
            Selection.Clear();
        }
    }

    public class View
    {
        private readonly DocumentWindow _win;
        private MsoTriState _zoomToFit = MsoTriState.msoTrue;

        internal View(DocumentWindow win)
        {
            _win = win;
        }

        /// <summary>The slide being edited; there is none in Slide Sorter or in an empty presentation.</summary>
        public object Slide
        {
            get
            {
                if (_win.ViewType == PpViewType.ppViewSlideSorter || _win.CurrentSlide == null)
                    throw Errors.Invalid("View.Slide", "This view does not show a single slide.");
                return _win.CurrentSlide;
            }
        }

        public void GotoSlide(int Index)
        {
            List<Slide> slides = _win.Presentation.SlideList;
            if (Index < 1 || Index > slides.Count) throw new ArgumentException("The specified value is out of range.");
            _win.CurrentSlide = slides[Index - 1];
            _win.Selection.Clear();
            if (_win.ViewType == PpViewType.ppViewSlideSorter) _win.Selection.SetSlides(new List<Slide> { _win.CurrentSlide });
        }

        public MsoTriState ZoomToFit
        {
            get { return _zoomToFit; }
            set { _zoomToFit = value == MsoTriState.msoFalse ? MsoTriState.msoFalse : MsoTriState.msoTrue; }
        }
    }

    public class Panes
    {
        private readonly DocumentWindow _win;

        internal Panes(DocumentWindow win)
        {
            _win = win;
        }

        /// <summary>Normal view: 1 thumbnails, 2 slide, 3 notes; other views have one pane.</summary>
        internal int Count { get { return _win.ViewType == PpViewType.ppViewNormal ? 3 : 1; } }

        public Pane this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.OutOfRange();
                return new Pane(_win, Index);
            }
        }
    }

    public class Pane
    {
        private readonly DocumentWindow _win;
        private readonly int _index;

        internal Pane(DocumentWindow win, int index)
        {
            _win = win;
            _index = index;
        }

        public void Activate()
        {
            _win.ActivePaneIndex = _index;
        }
    }

    /// <summary>A window's selection: nothing, slides, shapes, or text (a caret or a stretch of text,
    /// or table cells).</summary>
    public class Selection
    {
        private readonly DocumentWindow _win;
        private PpSelectionType _type = PpSelectionType.ppSelectionNone;
        private readonly List<Shape> _shapes = new List<Shape>();
        private readonly List<Slide> _slides = new List<Slide>();
        private TextRange _text;
        private Table _cellTable;
        private List<int[]> _cells = new List<int[]>();

        internal Selection(DocumentWindow win)
        {
            _win = win;
        }

        public PpSelectionType Type
        {
            get
            {
                _shapes.RemoveAll(s => s.Deleted);
                if ((_type == PpSelectionType.ppSelectionShapes || _type == PpSelectionType.ppSelectionText) && _shapes.Count == 0) Clear();
                return _type;
            }
        }

        public ShapeRange ShapeRange
        {
            get
            {
                PpSelectionType t = Type;
                if (t != PpSelectionType.ppSelectionShapes && t != PpSelectionType.ppSelectionText)
                    throw Errors.Invalid("Selection.ShapeRange", "Nothing appropriate is currently selected.");
                return new ShapeRange(new List<Shape>(_shapes));
            }
        }

        public TextRange TextRange
        {
            get
            {
                if (Type != PpSelectionType.ppSelectionText) throw Errors.Invalid("Selection.TextRange", "Nothing appropriate is currently selected.");
                return _text;
            }
        }

        public SlideRange SlideRange
        {
            get
            {
                PpSelectionType t = Type;
                if (t == PpSelectionType.ppSelectionNone) throw Errors.Invalid("Selection.SlideRange", "Nothing appropriate is currently selected.");
                if (t == PpSelectionType.ppSelectionSlides) return new SlideRange(new List<Slide>(_slides));
                return new SlideRange(new List<Slide> { _win.CurrentSlide });
            }
        }

        public void Unselect()
        {
            Clear();
        }

        internal void Clear()
        {
            _type = PpSelectionType.ppSelectionNone;
            _shapes.Clear();
            _slides.Clear();
            _text = null;
            _cellTable = null;
            _cells = new List<int[]>();
        }

        internal void SelectShape(Shape s, bool replace)
        {
            if (s.ParentGroup != null || s.CellOwner != null || s.Host.Slide != _win.CurrentSlide || _win.ViewType == PpViewType.ppViewSlideSorter)
                throw Errors.Invalid("Shape.Select", "To select a shape, its view must be active.");
            if (replace || _type != PpSelectionType.ppSelectionShapes)
            {
                List<Shape> keep = !replace && _type == PpSelectionType.ppSelectionText ? new List<Shape>(_shapes) : new List<Shape>();
                Clear();
                _shapes.AddRange(keep);
            }
            if (!_shapes.Contains(s)) _shapes.Add(s);
            _type = PpSelectionType.ppSelectionShapes;
        }

        internal void SetText(Shape owner, TextRange range)
        {
            if (owner.CellOwner != null)
            {
                Cell c = owner.CellOwner;
                SetCells(c.Table, new List<int[]> { new[] { c.R, c.C } }, range);
                return;
            }
            Shape top = owner;
            while (top.ParentGroup != null) top = top.ParentGroup;
            if (top.Host.Slide != _win.CurrentSlide) throw Errors.Invalid("TextRange.Select", "To select text, its view must be active.");
            Clear();
            _shapes.Add(owner);
            _text = range;
            _type = PpSelectionType.ppSelectionText;
        }

        internal void SetCells(Table table, List<int[]> cells, TextRange range)
        {
            if (table.Frame.Host.Slide != _win.CurrentSlide || table.Frame.Deleted)
                throw Errors.Invalid("Cell.Select", "To select a cell, its view must be active.");
            Clear();
            _shapes.Add(table.Frame);
            _text = range;
            _cellTable = table;
            _cells = cells;
            _type = PpSelectionType.ppSelectionText;
        }

        internal void SetSlides(List<Slide> slides)
        {
            Clear();
            _slides.AddRange(slides);
            _type = PpSelectionType.ppSelectionSlides;
        }

        internal bool HasCell(Table table, int r, int c)
        {
            PpSelectionType t = Type;
            if (t == PpSelectionType.ppSelectionShapes) return _shapes.Contains(table.Frame);
            return t == PpSelectionType.ppSelectionText && _cellTable == table && _cells.Any(x => x[0] == r && x[1] == c);
        }

        internal void Drop(List<Shape> shapes)
        {
            if (_shapes.RemoveAll(shapes.Contains) > 0 && _shapes.Count == 0) Clear();
        }

        internal void DropSlide(Slide slide)
        {
            if (_slides.Remove(slide) && _slides.Count == 0) Clear();
        }
    }

    public class SlideShowWindows
    {
        internal SlideShowWindows()
        {
        }

        /// <summary>No slide show runs here.</summary>
        public int Count { get { return 0; } }
    }

    public class AddIns
    {
        private readonly List<AddIn> _items = new List<AddIn>();

        internal AddIns()
        {
        }

        public int Count { get { return _items.Count; } }

        public AddIn this[object Index]
        {
            get
            {
                if (Index is string name)
                {
                    AddIn a = _items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileNameWithoutExtension(x.Name), name, StringComparison.OrdinalIgnoreCase));
                    if (a == null) throw Errors.OutOfRange();
                    return a;
                }
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > Count) throw Errors.OutOfRange();
                return _items[i - 1];
            }
        }

        /// <summary>Lists an add-in file; it is not loaded until Loaded is set.</summary>
        public AddIn Add(string FileName)
        {
            string full = Path.GetFullPath(FileName);
            AddIn a = _items.FirstOrDefault(x => string.Equals(x.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (a != null) return a;
            a = new AddIn(full);
            _items.Add(a);
            return a;
        }
    }

    public class AddIn
    {
        internal AddIn(string fullName)
        {
            FullName = fullName;
        }

        /// <summary>The file name, e.g. "ObdeTor.ppam".</summary>
        public string Name { get { return Path.GetFileName(FullName); } }
        /// <summary>
        /// FullName is internal here, while PowerPoint's AddIn exposes it as a public property.
        /// </summary>
        internal string FullName { get; }
        /// <summary>
        /// Setting Loaded only changes this value here; PowerPoint loads or unloads the add-in file
        /// when it is set.
        /// </summary>
        public MsoTriState Loaded { get; set; } = MsoTriState.msoFalse;
    }

    /// <summary>Stand-in extra: one PrintOut, as the printer would have got it.</summary>
    public class PrintJob
    {
        internal PrintJob()
        {
        }

        /// <summary>1-based indices of the slides printed, in order.</summary>
        public List<int> Slides { get; internal set; }
        public PpPrintOutputType OutputType { get; internal set; }
        public PpPrintColorType PrintColorType { get; internal set; }
    }
}

// Stand-in for PowerPoint's object model: shapes (Shape, Shapes, ShapeRange, GroupShapes) and their
// formats. A host's Shapes list is its z-order (index 1 = back); geometry is plain points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal static class Errors
    {
        internal static COMException Invalid(string member, string why)
        {
            return new COMException(member + " : Invalid request.  " + why, unchecked((int)0x80048240));
        }

        internal static ArgumentException OutOfRange()
        {
            return new ArgumentException("The index into the specified collection is out of bounds.");
        }
    }

    /// <summary>Where shapes live: a slide, a notes page or a layout. Items is the z-order.</summary>
    internal sealed class ShapeList
    {
        internal readonly List<Shape> Items = new List<Shape>();
        internal Presentation Pres;
        internal Slide Slide;
        private int _ownIds;

        internal ShapeList(Presentation pres, Slide slide, bool ownIds)
        {
            Pres = pres;
            Slide = slide;
            _ownIds = ownIds ? 2 : 0;
        }

        internal int NextId()
        {
            return _ownIds > 0 ? _ownIds++ : Pres.NextShapeId();
        }

        internal Shape Find(object index, IList<Shape> among)
        {
            if (index is string name)
            {
                foreach (Shape s in among) if (s.Name == name) return s;
                throw new ArgumentException("Item " + name + " not found in the Shapes collection.");
            }
            int i;
            try { i = Convert.ToInt32(index); }
            catch { throw Errors.OutOfRange(); }
            if (i < 1 || i > among.Count) throw Errors.OutOfRange();
            return among[i - 1];
        }
    }

    public class Shapes : IEnumerable<Shape>
    {
        internal readonly ShapeList List;

        internal Shapes(ShapeList list)
        {
            List = list;
        }

        public int Count { get { return List.Items.Count; } }

        public Shape this[object Index]
        {
            get { return List.Find(Index, List.Items); }
        }

        /// <summary>All shapes (no argument), or those named by index, name, or an array of them.</summary>
        public ShapeRange Range(object Index = null)
        {
            var picked = new List<Shape>();
            if (Index == null || Index == Type.Missing) picked.AddRange(List.Items);
            else if (Index is Array arr)
            {
                foreach (object o in arr)
                {
                    Shape s = List.Find(o, List.Items);
                    if (!picked.Contains(s)) picked.Add(s);
                }
            }
            else picked.Add(List.Find(Index, List.Items));
            return new ShapeRange(picked);
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            if (Type == MsoAutoShapeType.msoShapeMixed || Type == MsoAutoShapeType.msoShapeNotPrimitive)
                throw new ArgumentException("The specified value is out of range.");
            Shape s = Shape.Create(List, MsoShapeType.msoAutoShape, Left, Top, Width, Height);
            s.Geometry = Type;
            s.Name = Shape.KindName(s) + " " + (s.Id - 1);
            return Add(s);
        }

        /// <summary>A text box: word wrap on, AutoSize shape-to-fit (it fits once it holds text).</summary>
        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            // Orientation is ignored in this stub, so every text box gets horizontal text;
            // PowerPoint applies the orientation that was passed.
            Shape s = Shape.Create(List, MsoShapeType.msoTextBox, Left, Top, Width, Height);
            s.Name = "TextBox " + (s.Id - 1);
            s.Frame.WordWrapRaw(MsoTriState.msoTrue);
            s.Frame.AutoSizeRaw(PpAutoSize.ppAutoSizeShapeToFitText);
            return Add(s);
        }

        /// <summary>A straight connector from (BeginX, BeginY) to (EndX, EndY); flipped when it runs left or up.</summary>
        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            Shape s = Shape.Create(List, MsoShapeType.msoLine, Math.Min(BeginX, EndX), Math.Min(BeginY, EndY),
                Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY));
            s.HFlip = EndX < BeginX;
            s.VFlip = EndY < BeginY;
            s.IsConnector = true;
            s.Name = "Straight Connector " + (s.Id - 1);
            return Add(s);
        }

        /// <summary>A picture from a file (PNG, JPEG, GIF, SVG...); -1 for Width/Height takes the file's own size.</summary>
        public Shape AddPicture(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                throw new FileNotFoundException("The specified file wasn't found.", FileName);
            float nw, nh;
            if (!Pictures.NaturalSize(FileName, out nw, out nh))
                throw new COMException("Shapes.AddPicture : The specified file wasn't found or is not a picture.");
            if (Width < 0 && Height < 0) { Width = nw; Height = nh; }
            else if (Width < 0) Width = Height * nw / nh;
            else if (Height < 0) Height = Width * nh / nw;
            Shape s = Shape.Create(List, MsoShapeType.msoPicture, Left, Top, Width, Height);
            s.PictureFile = Path.GetFullPath(FileName);
            // SaveWithDocument is ignored in this stub, which only records the full path and the
            // link flag; PowerPoint uses it to decide whether a copy of the picture is stored in
            // the presentation.
            s.LinkedPicture = LinkToFile == MsoTriState.msoTrue;
            s.LockAspect = MsoTriState.msoTrue;
            s.Name = "Picture " + (s.Id - 1);
            return Add(s);
        }

        /// <summary>A table with even columns and rows; rows are never lower than their text needs.</summary>
        public Shape AddTable(int NumRows, int NumColumns, float Left = -1, float Top = -1, float Width = -1, float Height = -1)
        {
            if (NumRows < 1 || NumColumns < 1 || NumRows > 75 || NumColumns > 75)
                throw new ArgumentException("The specified value is out of range.");
            float sw = List.Pres.PageSetup.SlideWidth, sh = List.Pres.PageSetup.SlideHeight;
            if (Width <= 0) Width = NumColumns * 96f;
            if (Height <= 0) Height = NumRows * 28.8f;
            if (Left < 0) Left = (sw - Width) / 2f;
            if (Top < 0) Top = (sh - Height) / 2f;
            Shape s = Shape.Create(List, MsoShapeType.msoTable, Left, Top, Width, Height);
            s.TableData = new Table(s, NumRows, NumColumns, Width / NumColumns, Height / NumRows);
            s.Name = "Table " + (s.Id - 1);
            return Add(s);
        }

        internal Shape Add(Shape s)
        {
            List.Items.Add(s);
            return s;
        }

        public IEnumerator<Shape> GetEnumerator()
        {
            return ((IEnumerable<Shape>)List.Items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GroupShapes : IEnumerable<Shape>
    {
        private readonly Shape _group;

        internal GroupShapes(Shape group)
        {
            _group = group;
        }

        public int Count { get { return _group.Children.Count; } }

        public Shape this[object Index]
        {
            get { return _group.Host.Find(Index, _group.Children); }
        }

        public IEnumerator<Shape> GetEnumerator()
        {
            return ((IEnumerable<Shape>)_group.Children.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ShapeRange : IEnumerable<Shape>
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(List<Shape> shapes)
        {
            _shapes = shapes;
        }

        public int Count { get { return _shapes.Count; } }

        public Shape this[object Index]
        {
            get
            {
                if (_shapes.Count == 0) throw Errors.OutOfRange();
                return _shapes[0].Host.Find(Index, _shapes);
            }
        }

        private static float[] Bounds(IEnumerable<Shape> shapes)
        {
            float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
            foreach (Shape s in shapes)
            {
                x1 = Math.Min(x1, s.Left);
                y1 = Math.Min(y1, s.Top);
                x2 = Math.Max(x2, s.Left + s.Width);
                y2 = Math.Max(y2, s.Top + s.Height);
            }
            return new[] { x1, y1, x2 - x1, y2 - y1 };
        }

        private float[] SlideBounds()
        {
            PageSetup p = _shapes[0].Host.Pres.PageSetup;
            return new[] { 0f, 0f, p.SlideWidth, p.SlideHeight };
        }

        /// <summary>Lines the shapes up on the range's bounds (RelativeTo msoFalse) or on the slide.</summary>
        public void Align(MsoAlignCmd AlignCmd, MsoTriState RelativeTo)
        {
            if (_shapes.Count == 0) return;
            float[] b = RelativeTo == MsoTriState.msoFalse ? Bounds(_shapes) : SlideBounds();
            foreach (Shape s in _shapes)
            {
                switch (AlignCmd)
                {
                    case MsoAlignCmd.msoAlignLefts: s.Left = b[0]; break;
                    case MsoAlignCmd.msoAlignCenters: s.Left = b[0] + (b[2] - s.Width) / 2f; break;
                    case MsoAlignCmd.msoAlignRights: s.Left = b[0] + b[2] - s.Width; break;
                    case MsoAlignCmd.msoAlignTops: s.Top = b[1]; break;
                    case MsoAlignCmd.msoAlignMiddles: s.Top = b[1] + (b[3] - s.Height) / 2f; break;
                    case MsoAlignCmd.msoAlignBottoms: s.Top = b[1] + b[3] - s.Height; break;
                }
            }
        }

        /// <summary>Equal gaps between the shapes, in their order along the axis: between the outermost
        /// shapes (RelativeTo msoFalse) or across the slide.</summary>
        public void Distribute(MsoDistributeCmd DistributeCmd, MsoTriState RelativeTo)
        {
            int n = _shapes.Count;
            bool horiz = DistributeCmd == MsoDistributeCmd.msoDistributeHorizontally;
            bool toSlide = RelativeTo != MsoTriState.msoFalse;
            if (n == 0 || (n < 3 && !toSlide)) return;
            List<Shape> order = _shapes.Select((s, i) => new { s, i })
                .OrderBy(p => horiz ? p.s.Left : p.s.Top).ThenBy(p => p.i).Select(p => p.s).ToList();
            float[] b = toSlide ? SlideBounds() : Bounds(_shapes);
            float lo = horiz ? b[0] : b[1], span = horiz ? b[2] : b[3];
            float total = order.Sum(s => horiz ? s.Width : s.Height);
            if (n == 1)
            {
                if (horiz) order[0].Left = lo + (span - total) / 2f;
                else order[0].Top = lo + (span - total) / 2f;
                return;
            }
            float gap = (span - total) / (n - 1), pos = lo;
            foreach (Shape s in order)
            {
                if (horiz) { s.Left = pos; pos += s.Width + gap; }
                else { s.Top = pos; pos += s.Height + gap; }
            }
        }

        /// <summary>Replaces the shapes by one group shape at the z-position of the topmost of them.</summary>
        public Shape Group()
        {
            if (_shapes.Count < 2) throw Errors.Invalid("ShapeRange.Group", "This command needs at least two shapes.");
            ShapeList host = _shapes[0].Host;
            foreach (Shape s in _shapes)
            {
                if (s.Host != host || s.ParentGroup != null || s.Deleted || !host.Items.Contains(s))
                    throw Errors.Invalid("ShapeRange.Group", "The shapes must be on the same slide.");
                if (s.Kind == MsoShapeType.msoPlaceholder)
                    throw Errors.Invalid("ShapeRange.Group", "Placeholders cannot be grouped.");
            }
            List<Shape> members = _shapes.OrderBy(s => host.Items.IndexOf(s)).ToList();
            int top = host.Items.IndexOf(members[members.Count - 1]);
            int at = top - (members.Count - 1);
            foreach (Shape s in members) host.Items.Remove(s);
            Shape g = Shape.Create(host, MsoShapeType.msoGroup, 0, 0, 0, 0);
            g.Name = "Group " + (g.Id - 1);
            foreach (Shape s in members)
            {
                s.ParentGroup = g;
                g.Children.Add(s);
            }
            host.Items.Insert(at, g);
            Shape.Forget(members);
            return g;
        }

        /// <summary>Restacks the shapes as one: forward or backward each steps past the next shape that is
        /// not in the range, to front or back they go together; their own order stays.</summary>
        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            List<Shape> order = _shapes.OrderBy(s => s.Stack.IndexOf(s)).ToList();
            if (ZOrderCmd == MsoZOrderCmd.msoBringForward || ZOrderCmd == MsoZOrderCmd.msoSendToBack) order.Reverse();
            foreach (Shape s in order)
            {
                List<Shape> list = s.Stack;
                int i = list.IndexOf(s);
                if (ZOrderCmd == MsoZOrderCmd.msoBringForward && i + 1 < list.Count && _shapes.Contains(list[i + 1])) continue;
                if (ZOrderCmd == MsoZOrderCmd.msoSendBackward && i > 0 && _shapes.Contains(list[i - 1])) continue;
                s.ZOrder(ZOrderCmd);
            }
        }

        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            if (_shapes.Count == 0) return;
            Selection sel = Shape.WindowFor(_shapes[0]).Selection;
            bool first = true;
            foreach (Shape s in _shapes)
            {
                sel.SelectShape(s, first && Replace != MsoTriState.msoFalse);
                first = false;
            }
        }

        public IEnumerator<Shape> GetEnumerator()
        {
            return ((IEnumerable<Shape>)_shapes.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Shape
    {
        internal ShapeList Host;
        internal Shape ParentGroup;
        internal Cell CellOwner;
        internal bool Deleted;
        internal MsoShapeType Kind;
        internal MsoAutoShapeType Geometry = MsoAutoShapeType.msoShapeRectangle;
        internal PpPlaceholderType PlaceholderKind;
        internal float X, Y, W, H;
        internal float Rot;
        internal bool HFlip, VFlip, IsConnector;
        internal MsoTriState LockAspect = MsoTriState.msoFalse;
        internal List<Shape> Children = new List<Shape>();
        internal Table TableData;
        internal TextFrame Frame;
        internal string PictureFile;
        internal bool LinkedPicture;
        private FillFormat _fill;
        private LineFormat _line;
        private ShadowFormat _shadow;
        private MsoTriState _visible = MsoTriState.msoTrue;

        internal Shape()
        {
        }

        // ---- creation ----

        internal static Shape Create(ShapeList host, MsoShapeType kind, float left, float top, float width, float height)
        {
            var s = new Shape { Host = host, Kind = kind, X = left, Y = top, W = Math.Max(0, width), H = Math.Max(0, height) };
            s.Id = host.NextId();
            bool auto = kind == MsoShapeType.msoAutoShape;
            s._fill = new FillFormat(s, auto, auto ? 0xC47244 : 0xFFFFFF);
            s._line = new LineFormat(s, auto || kind == MsoShapeType.msoLine, auto ? 0x8F522F : kind == MsoShapeType.msoLine ? 0xC47244 : 0, auto ? 1f : 0.75f);
            s._shadow = new ShadowFormat();
            if (auto || kind == MsoShapeType.msoTextBox || kind == MsoShapeType.msoPlaceholder)
            {
                var f = new CharFormat { Color = auto ? 0xFFFFFF : 0 };
                PpParagraphAlignment a = auto ? PpParagraphAlignment.ppAlignCenter : PpParagraphAlignment.ppAlignLeft;
                s.Frame = new TextFrame(s, new TextBody(f, a), auto ? MsoVerticalAnchor.msoAnchorMiddle : MsoVerticalAnchor.msoAnchorTop);
            }
            return s;
        }

        /// <summary>The shape of one table cell: text and fill, its box taken from the table.</summary>
        internal static Shape CreateCell(ShapeList host, Cell cell)
        {
            var s = new Shape { Host = host, Kind = MsoShapeType.msoAutoShape, CellOwner = cell, Name = "" };
            s._fill = new FillFormat(s, false, 0xFFFFFF);
            s._line = new LineFormat(s, false, 0, 1f);
            s._shadow = new ShadowFormat();
            s.Frame = new TextFrame(s, new TextBody(new CharFormat(), PpParagraphAlignment.ppAlignLeft), MsoVerticalAnchor.msoAnchorTop);
            return s;
        }

        internal Shape CloneCellFor(Cell cell)
        {
            Shape s = CreateCell(cell.Table.Frame.Host, cell);
            s._fill = _fill.CloneFor(s);
            s.Frame = Frame.CloneFor(s);
            return s;
        }

        internal static string KindName(Shape s)
        {
            switch (s.Geometry)
            {
                case MsoAutoShapeType.msoShapeOval: return "Oval";
                case MsoAutoShapeType.msoShapeRoundedRectangle: return "Rounded Rectangle";
                case MsoAutoShapeType.msoShapePie: return "Pie";
                case MsoAutoShapeType.msoShapeRectangle: return "Rectangle";
                default: return "AutoShape";
            }
        }

        /// <summary>A deep copy of this shape in another place (new ids there).</summary>
        internal Shape CloneInto(ShapeList host, Shape parent)
        {
            var c = (Shape)MemberwiseClone();
            c.Host = host;
            c.ParentGroup = parent;
            c.Deleted = false;
            c.Id = host.NextId();
            c._fill = _fill.CloneFor(c);
            c._line = _line.CloneFor(c);
            c._shadow = new ShadowFormat { Visible = _shadow.Visible };
            c.Frame = Frame == null ? null : Frame.CloneFor(c);
            c.Children = new List<Shape>();
            foreach (Shape k in Children) c.Children.Add(k.CloneInto(host, c));
            c.TableData = TableData == null ? null : TableData.CloneFor(c);
            return c;
        }

        // ---- identity and kind ----

        public int Id { get; internal set; }
        public string Name { get; set; }
        public string AlternativeText { get; set; } = "";

        public MsoShapeType Type { get { return Kind; } }

        public MsoAutoShapeType AutoShapeType
        {
            get
            {
                switch (Kind)
                {
                    case MsoShapeType.msoAutoShape:
                    case MsoShapeType.msoTextBox:
                    case MsoShapeType.msoPlaceholder:
                    case MsoShapeType.msoPicture:
                        return Geometry;
                    default:
                        return MsoAutoShapeType.msoShapeMixed;
                }
            }
            set
            {
                if (AutoShapeType == MsoAutoShapeType.msoShapeMixed || value == MsoAutoShapeType.msoShapeMixed)
                    throw Errors.Invalid("Shape.AutoShapeType", "This shape has no geometry to change.");
                Geometry = value;
            }
        }

        public MsoTriState HasTextFrame { get { return Frame != null ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }
        public MsoTriState HasTable { get { return TableData != null ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }
        public MsoTriState Connector { get { return IsConnector ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }

        public TextFrame TextFrame
        {
            get
            {
                if (Frame == null) throw Errors.Invalid("Shape.TextFrame", "This type of shape cannot have text.");
                return Frame;
            }
        }

        public TextFrame2 TextFrame2
        {
            get
            {
                if (Frame == null) throw Errors.Invalid("Shape.TextFrame2", "This type of shape cannot have text.");
                return new TextFrame2(Frame.Body);
            }
        }

        public Table Table
        {
            get
            {
                if (TableData == null) throw Errors.Invalid("Shape.Table", "This shape does not have a table.");
                return TableData;
            }
        }

        public GroupShapes GroupItems
        {
            get
            {
                if (Kind != MsoShapeType.msoGroup) throw Errors.Invalid("Shape.GroupItems", "This member can only be accessed for a group.");
                return new GroupShapes(this);
            }
        }

        public PlaceholderFormat PlaceholderFormat
        {
            get
            {
                if (Kind != MsoShapeType.msoPlaceholder) throw Errors.Invalid("Shape.PlaceholderFormat", "This shape is not a placeholder.");
                return new PlaceholderFormat(PlaceholderKind);
            }
        }

        public ConnectorFormat ConnectorFormat
        {
            get
            {
                if (!IsConnector) throw Errors.Invalid("Shape.ConnectorFormat", "This member can only be accessed for a connector.");
                return new ConnectorFormat();
            }
        }

        public FillFormat Fill { get { return _fill; } }
        public LineFormat Line { get { return _line; } }
        public ShadowFormat Shadow { get { return _shadow; } }

        /// <summary>
        /// Visible is read-only in this stub and stays msoTrue; in PowerPoint it can be set to hide
        /// or show the shape.
        /// </summary>
        public MsoTriState Visible { get { return _visible; } }

        public MsoTriState LockAspectRatio
        {
            get { return LockAspect; }
            set { LockAspect = value == MsoTriState.msoFalse ? MsoTriState.msoFalse : MsoTriState.msoTrue; }
        }

        public MsoTriState HorizontalFlip { get { return HFlip ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }
        public MsoTriState VerticalFlip { get { return VFlip ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }

        // ---- geometry ----

        public float Left
        {
            get { return Kind == MsoShapeType.msoGroup ? GroupBounds()[0] : CellOwner != null ? CellOwner.Box()[0] : X; }
            set { NotCell(); MoveBy(value - Left, 0f); }
        }

        public float Top
        {
            get { return Kind == MsoShapeType.msoGroup ? GroupBounds()[1] : CellOwner != null ? CellOwner.Box()[1] : Y; }
            set { NotCell(); MoveBy(0f, value - Top); }
        }

        public float Width
        {
            get
            {
                if (Kind == MsoShapeType.msoGroup) return GroupBounds()[2];
                if (CellOwner != null) return CellOwner.Box()[2];
                return TableData != null ? TableData.TotalWidth() : W;
            }
            set
            {
                NotCell();
                if (value < 0) throw new ArgumentException("The specified value is out of range.");
                float old = Width, oldH = Height;
                Resize(value, LockAspect == MsoTriState.msoTrue && old > 0 ? oldH * value / old : oldH);
            }
        }

        public float Height
        {
            get
            {
                if (Kind == MsoShapeType.msoGroup) return GroupBounds()[3];
                if (CellOwner != null) return CellOwner.Box()[3];
                return TableData != null ? TableData.TotalHeight() : H;
            }
            set
            {
                NotCell();
                if (value < 0) throw new ArgumentException("The specified value is out of range.");
                float old = Height, oldW = Width;
                Resize(LockAspect == MsoTriState.msoTrue && old > 0 ? oldW * value / old : oldW, value);
            }
        }

        public float Rotation
        {
            get { return Rot; }
            set
            {
                NotCell();
                float r = value % 360f;
                Rot = r < 0 ? r + 360f : r;
            }
        }

        private void NotCell()
        {
            if (CellOwner != null) throw Errors.Invalid("Shape", "A table cell's size and position belong to its table.");
            if (Deleted) throw Errors.Invalid("Shape", "The shape has been deleted.");
        }

        private float[] GroupBounds()
        {
            if (Children.Count == 0) return new[] { X, Y, 0f, 0f };
            float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
            foreach (Shape s in Children)
            {
                x1 = Math.Min(x1, s.Left);
                y1 = Math.Min(y1, s.Top);
                x2 = Math.Max(x2, s.Left + s.Width);
                y2 = Math.Max(y2, s.Top + s.Height);
            }
            return new[] { x1, y1, x2 - x1, y2 - y1 };
        }

        internal void MoveBy(float dx, float dy)
        {
            if (Kind == MsoShapeType.msoGroup)
                foreach (Shape s in Children) s.MoveBy(dx, dy);
            else
            {
                X += dx;
                Y += dy;
            }
        }

        private void Resize(float w, float h)
        {
            if (Kind == MsoShapeType.msoGroup)
            {
                float[] b = GroupBounds();
                Scale(b[0], b[1], b[2] > 0 ? w / b[2] : 1f, b[3] > 0 ? h / b[3] : 1f);
                return;
            }
            if (TableData != null)
            {
                TableData.ScaleTo(w, h);
                return;
            }
            bool widthChanged = w != W;
            W = w;
            H = h;
            if (widthChanged && Frame != null) Frame.Fit();
        }

        private void Scale(float ox, float oy, float fx, float fy)
        {
            if (Kind == MsoShapeType.msoGroup)
            {
                foreach (Shape s in Children) s.Scale(ox, oy, fx, fy);
                return;
            }
            float nx = ox + (Left - ox) * fx, ny = oy + (Top - oy) * fy;
            if (TableData != null) TableData.ScaleTo(Width * fx, Height * fy);
            else
            {
                W *= fx;
                H *= fy;
            }
            X = nx;
            Y = ny;
        }

        /// <summary>Bounds set by PowerPoint itself (AutoSize), without the user-facing rules.</summary>
        internal void SetBounds(float left, float top, float width, float height)
        {
            X = left;
            Y = top;
            W = width;
            H = height;
        }

        // ---- actions ----

        public void Delete()
        {
            if (CellOwner != null) throw Errors.Invalid("Shape.Delete", "A table cell cannot be deleted.");
            if (Deleted) return;
            if (ParentGroup != null)
            {
                ParentGroup.Children.Remove(this);
                if (ParentGroup.Children.Count == 0) ParentGroup.Delete();
            }
            else Host.Items.Remove(this);
            MarkDeleted();
            Forget(new List<Shape> { this });
        }

        private void MarkDeleted()
        {
            Deleted = true;
            foreach (Shape s in Children) s.MarkDeleted();
        }

        /// <summary>Takes shapes that stopped being top-level out of every window's selection.</summary>
        internal static void Forget(List<Shape> shapes)
        {
            Application app = shapes.Count > 0 && shapes[0].Host.Pres != null ? shapes[0].Host.Pres.App : null;
            if (app == null) return;
            foreach (DocumentWindow w in app.WindowList) w.Selection.Drop(shapes);
        }

        /// <summary>Selects the shape in the window showing its slide; Replace msoFalse adds it.</summary>
        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            WindowFor(this).Selection.SelectShape(this, Replace != MsoTriState.msoFalse);
        }

        internal static DocumentWindow WindowFor(Shape s)
        {
            Shape top = s;
            while (top.ParentGroup != null) top = top.ParentGroup;
            if (top.CellOwner != null) top = top.CellOwner.Table.Frame;
            Slide slide = top.Host.Slide;
            Presentation pres = top.Host.Pres;
            if (slide == null || pres == null || top.Deleted) throw Errors.Invalid("Shape.Select", "This shape cannot be selected.");
            DocumentWindow win = pres.App.ActiveWindowOrNull;
            if (win == null || win.Presentation != pres) win = pres.App.WindowList.FirstOrDefault(w => w.Presentation == pres);
            if (win == null || win.ViewType == PpViewType.ppViewSlideSorter || win.CurrentSlide != slide)
                throw Errors.Invalid("Shape.Select", "To select a shape, its view must be active.");
            return win;
        }

        /// <summary>The z-order the shape stands in: its group's children, else its host's shapes.</summary>
        internal List<Shape> Stack { get { return ParentGroup != null ? ParentGroup.Children : Host.Items; } }

        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            if (CellOwner != null || Deleted) throw Errors.Invalid("Shape.ZOrder", "This shape has no place in a z-order.");
            List<Shape> list = Stack;
            int i = list.IndexOf(this);
            int j = i;
            switch (ZOrderCmd)
            {
                case MsoZOrderCmd.msoBringToFront: j = list.Count - 1; break;
                case MsoZOrderCmd.msoSendToBack: j = 0; break;
                case MsoZOrderCmd.msoBringForward: j = Math.Min(list.Count - 1, i + 1); break;
                case MsoZOrderCmd.msoSendBackward: j = Math.Max(0, i - 1); break;
            }
            list.RemoveAt(i);
            list.Insert(j, this);
        }

        internal string ResolveFont(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '+' || Host == null || Host.Pres == null) return name;
            return Host.Pres.SlideMaster.Resolve(name);
        }
    }

    public class ColorFormat
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;

        internal ColorFormat(Func<int> get, Action<int> set)
        {
            _get = get;
            _set = set;
        }

        /// <summary>The colour as 0x00BBGGRR.</summary>
        public int RGB
        {
            get { return _get(); }
            set { _set(value & 0xFFFFFF); }
        }
    }

    public class FillFormat
    {
        private MsoTriState _visible;
        private int _rgb;

        internal FillFormat(Shape shape, bool visible, int rgb)
        {
            _visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            _rgb = rgb;
        }

        internal FillFormat CloneFor(Shape s)
        {
            return new FillFormat(s, _visible == MsoTriState.msoTrue, _rgb);
        }

        public MsoTriState Visible
        {
            get { return _visible; }
            set { _visible = value == MsoTriState.msoFalse ? MsoTriState.msoFalse : MsoTriState.msoTrue; }
        }

        /// <summary>Setting the colour makes the fill visible, as in PowerPoint.</summary>
        public ColorFormat ForeColor
        {
            get { return new ColorFormat(() => _rgb, v => { _rgb = v; _visible = MsoTriState.msoTrue; }); }
        }

        public void Solid()
        {
            _visible = MsoTriState.msoTrue;
        }
    }

    public class LineFormat
    {
        private MsoTriState _visible;
        private int _rgb;
        private float _weight;

        internal LineFormat(Shape shape, bool visible, int rgb, float weight)
        {
            _visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            _rgb = rgb;
            _weight = weight;
        }

        internal LineFormat CloneFor(Shape s)
        {
            return new LineFormat(s, _visible == MsoTriState.msoTrue, _rgb, _weight) { DashStyle = DashStyle, EndArrowheadStyle = EndArrowheadStyle };
        }

        public MsoTriState Visible
        {
            get { return _visible; }
            set { _visible = value == MsoTriState.msoFalse ? MsoTriState.msoFalse : MsoTriState.msoTrue; }
        }

        /// <summary>Setting the colour makes the line visible, as in PowerPoint.</summary>
        public ColorFormat ForeColor
        {
            get { return new ColorFormat(() => _rgb, v => { _rgb = v; _visible = MsoTriState.msoTrue; }); }
        }

        public float Weight
        {
            get { return _weight; }
            set
            {
                if (value < 0) throw new ArgumentException("The specified value is out of range.");
                _weight = value;
            }
        }

        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public MsoArrowheadStyle EndArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;
    }

    public class ShadowFormat
    {
        internal ShadowFormat()
        {
        }

        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
    }

    public class ConnectorFormat
    {
        internal ConnectorFormat()
        {
        }

        /// <summary>Lines made by AddLine are straight connectors with neither end glued.</summary>
        public MsoConnectorType Type { get { return MsoConnectorType.msoConnectorStraight; } }
        /// <summary>
        /// BeginConnected and EndConnected always give msoFalse in this stub; in PowerPoint they
        /// report whether that end of the connector is attached to another shape.
        /// </summary>
        public MsoTriState BeginConnected { get { return MsoTriState.msoFalse; } }
        public MsoTriState EndConnected { get { return MsoTriState.msoFalse; } }
    }

    public class PlaceholderFormat
    {
        private readonly PpPlaceholderType _type;

        internal PlaceholderFormat(PpPlaceholderType type)
        {
            _type = type;
        }

        public PpPlaceholderType Type { get { return _type; } }
    }
}

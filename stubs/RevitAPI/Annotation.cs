// Stands in for Revit's API (RevitAPI.dll): what is drawn in a view — detail lines, text notes, filled regions, tags —
// with their types, line styles and fill patterns.
namespace Autodesk.Revit.DB
{
    public partial class CurveElement : Element
    {
        internal ElementId _style = ElementId.InvalidElementId;

        internal CurveElement(Document doc, Curve curve) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Lines);
            _location = new LocationCurve(this, curve);
            Derived(Bip.Length, e => ((LocationCurve)e.Location).Curve.Length);
        }

        /// <summary>A line style: the GraphicsStyle of Lines or of one of its subcategories.</summary>
        public Element LineStyle
        {
            get => Doc.GetElement(_style);
            set
            {
                if (value is not GraphicsStyle style || !Doc.Has(style) ||
                    (style.GraphicsStyleCategory.Parent ?? style.GraphicsStyleCategory).BuiltInCategory != BuiltInCategory.OST_Lines)
                    throw new Exceptions.ArgumentException("The line style is not a style of the Lines category.");
                Change(_style, v => _style = v, style.Id);
            }
        }

        internal override string NameOf() => LineStyle?.Name ?? "Lines";

        internal override BoundingBoxXYZ Box(View view) => BoundingBoxXYZ.Of(((LocationCurve)_location).Curve.Tessellate());
    }

    public partial class DetailCurve : CurveElement
    {
        internal DetailCurve(Document doc, View view, Curve curve) : base(doc, curve)
        {
            _owner = view.Id;
            var thin = _category.Subs.TryGetValue("Thin Lines", out var sub) ? sub : _category;
            _style = thin.StyleId;
        }
    }

    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }

    /// <summary>
    /// Revit's VerticalTextAlignment also has Middle (1); this stub leaves it out.
    /// </summary>
    public enum VerticalTextAlignment { Top = 0, Bottom = 2 }

    public partial class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }

        internal ElementId TypeId { get; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public double Rotation { get; set; }
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType(Document doc, string name, double size) : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_TextNotes), "Text", name)
        {
            Add(BuiltInParameter.TEXT_SIZE, size).Accept = (_, v) => v is double d && d > 0;
            Add(BuiltInParameter.TEXT_FONT, "Arial");
            Add(BuiltInParameter.TEXT_STYLE_BOLD, 0);
            Add(BuiltInParameter.TEXT_BACKGROUND, 1);
            Add(BuiltInParameter.LINE_COLOR, 0);
            Add(BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
        }
    }

    public partial class TextElement : Element
    {
        private string _text;

        internal TextElement(Document doc, string text) : base(doc) { _text = text ?? ""; }

        public string Text
        {
            get => _text;
            set => Change(_text, v => _text = v, value ?? "");
        }
    }

    public partial class TextNote : TextElement
    {
        internal HorizontalTextAlignment Horizontal;
        internal VerticalTextAlignment Vertical;
        internal double Rotation;

        internal TextNote(Document doc, View view, XYZ position, string text, TextNoteOptions options) : base(doc, text)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_TextNotes);
            _owner = view.Id;
            _typeId = options.TypeId;
            _location = new LocationPoint(this, position);
            Horizontal = options.HorizontalAlignment;
            Vertical = options.VerticalAlignment;
            Rotation = options.Rotation;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            var view = document.GetElement(viewId) as View;
            if (view == null || !view.HoldsDetail) throw new Exceptions.ArgumentException("Text notes go in a plan, section, elevation, drafting view or sheet.");
            if (options == null || document.GetElement(options.TypeId) is not TextNoteType)
                throw new Exceptions.ArgumentException("The options do not name a text note type.");
            if (position == null) throw new Exceptions.ArgumentException("The position is null.");
            return document.Add(new TextNote(document, view, position, text, options));
        }

        /// <summary>About as wide as its longest line, at the type's size and the view's scale.</summary>
        internal override BoundingBoxXYZ Box(View view)
        {
            var p = ((LocationPoint)_location).Point;
            var size = (Doc.GetElement(_typeId) as TextNoteType)?.Double(BuiltInParameter.TEXT_SIZE) ?? 0.01;
            var scale = (Doc.GetElement(_owner) as View)?.Scale ?? 1;
            var lines = Text.Split('\n');
            // Revit measures the rendered text; this stub estimates it and ignores the note's
            // rotation. For example, a 10-character single line at size 0.01 in a 1:100 view gives
            // w = 10·0.01·0.8·100 = 8 and h = 1·0.01·1.4·100 = 1.4. A type that is not found falls
            // back to size 0.01.
            double w = lines.Max(l => l.Length) * size * 0.8 * scale, h = lines.Length * size * 1.4 * scale;
            double left = Horizontal == HorizontalTextAlignment.Center ? -w / 2 : Horizontal == HorizontalTextAlignment.Right ? -w : 0;
            // Top alignment hangs the box below the point; Bottom builds it upward, and Left
            // starts at the point.
            double bottom = Vertical == VerticalTextAlignment.Top ? -h : 0;
            return new BoundingBoxXYZ { Min = p + new XYZ(left, bottom, 0), Max = p + new XYZ(left + w, bottom + h, 0) };
        }
    }

    /// <summary>
    /// Revit also has FillPatternTarget.Model; this stub only has Drafting.
    /// </summary>
    public enum FillPatternTarget { Drafting = 0 }

    public partial class FillPattern
    {
        internal FillPattern(FillPatternTarget target, bool solid) { Target = target; IsSolidFill = solid; }

        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        internal FillPatternElement(Document doc, string name, FillPatternTarget target, bool solid) : base(doc)
        {
            _name = name;
            _pattern = new FillPattern(target, solid);
        }

        public FillPattern GetFillPattern() => _pattern;

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) =>
            Doc.All.OfType<FillPatternElement>().Any(f => f != this && f._pattern.Target == _pattern.Target && Naming.Same(f._name, name));
    }

    public partial class FilledRegionType : ElementType
    {
        private ElementId _foreground = ElementId.InvalidElementId, _background = ElementId.InvalidElementId;
        private Color _foregroundColor = new(0, 0, 0);
        private bool _masking;
        private int _weight = 1;

        internal FilledRegionType(Document doc, string name, ElementId foreground)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_DetailComponents), "Filled region", name)
        {
            _foreground = foreground;
        }

        public ElementId ForegroundPatternId { get => _foreground; set => Change(_foreground, v => _foreground = v, Pattern(value)); }
        public Color ForegroundPatternColor { get => _foregroundColor; set => Change(_foregroundColor, v => _foregroundColor = v, value); }
        public ElementId BackgroundPatternId { get => _background; set => Change(_background, v => _background = v, Pattern(value)); }
        public bool IsMasking { get => _masking; set => Change(_masking, v => _masking = v, value); }

        public int LineWeight
        {
            get => _weight;
            set => Change(_weight, v => _weight = v, value >= 1 && value <= 16 ? value : throw new Exceptions.ArgumentException("A line weight is 1 to 16."));
        }

        private ElementId Pattern(ElementId id)
        {
            id ??= ElementId.InvalidElementId;
            if (id != ElementId.InvalidElementId && Doc.GetElement(id) is not FillPatternElement)
                throw new Exceptions.ArgumentException($"Element {id} is not a fill pattern.");
            return id;
        }

        internal override void Forget(HashSet<ElementId> gone)
        {
            base.Forget(gone);
            if (gone.Contains(_foreground)) ForegroundPatternId = ElementId.InvalidElementId;
            if (gone.Contains(_background)) BackgroundPatternId = ElementId.InvalidElementId;
        }
    }

    public partial class FilledRegion : Element
    {
        internal List<CurveLoop> _loops;

        internal FilledRegion(Document doc, ElementId type, View view, IList<CurveLoop> loops) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_DetailComponents);
            _typeId = type;
            _owner = view.Id;
            _loops = loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.Identity)).ToList();
            _location = new Location { Owner = this };
        }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (document.GetElement(typeId) is not FilledRegionType) throw new Exceptions.ArgumentException($"Element {typeId} is not a filled region type.");
            var view = document.GetElement(viewId) as View;
            if (view == null || !view.HoldsDetail) throw new Exceptions.ArgumentException("Filled regions go in a plan, section, elevation, drafting view or sheet.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b == null || !b.IsClosed))
                throw new Exceptions.ArgumentException("The boundaries of a filled region must be closed loops.");
            return document.Add(new FilledRegion(document, typeId, view, boundaries));
        }

        internal override BoundingBoxXYZ Box(View view) => BoundingBoxXYZ.Of(_loops.SelectMany(l => l.Ring()));

        internal override void Apply(Transform transform) =>
            Change(_loops, v => _loops = v, _loops.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList());

        internal override void Copied() => _loops = _loops.ToList();
    }

    /// <summary>
    /// Revit also offers multi-category and material tag modes; this stub only has
    /// TM_ADDBY_CATEGORY.
    /// </summary>
    public enum TagMode { TM_ADDBY_CATEGORY = 0 }

    /// <summary>
    /// Revit also has a Vertical orientation; this stub only has Horizontal.
    /// </summary>
    public enum TagOrientation { Horizontal = 0 }

    public partial class IndependentTag : Element
    {
        private readonly HashSet<ElementId> _tagged;

        internal IndependentTag(Document doc, View view, ElementId tagged, XYZ point, bool leader) : base(doc)
        {
            _category = doc.Settings.Categories.Of(Cat.Tags);
            _owner = view.Id;
            _tagged = new HashSet<ElementId> { tagged };
            _location = new LocationPoint(this, point);
            HasLeader = leader;
        }

        internal bool HasLeader { get; }

        public ICollection<ElementId> GetTaggedLocalElementIds() => _tagged.ToList();

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var view = document.GetElement(ownerDBViewId) as View;
            if (view == null || !view.HoldsDetail || view is ViewSheet || view is ViewDrafting)
                throw new Exceptions.ArgumentException("Tags go in a plan, section or elevation.");
            var element = document.GetElement(referenceToTag?.ElementId);
            if (element == null || element is ElementType || element.ViewSpecific || element.Category?.CategoryType != CategoryType.Model)
                throw new Exceptions.ArgumentException("The reference is not to a model element that can be tagged.");
            // A null point becomes the origin here rather than being refused.
            return document.Add(new IndependentTag(document, view, element.Id, pnt ?? XYZ.Zero, addLeader));
        }

        internal override IEnumerable<ElementId> Needs() => base.Needs().Concat(_tagged);
    }
}

/*
 * Converts the in-memory model document into WordprocessingML pieces for a .docx package: list and
 * bullet numbering tables, paragraph spacing, frame properties, inline and anchored drawings,
 * field runs, table-of-contents entries, and footnote and endnote parts. Per-thread static tables
 * carry state between a prepass and the later writing. CollectBullets must run before any
 * paragraph resolves a bullet or list numId. PrepareContentsTargets adds the _Toc bookmarks that
 * ContentsAnchor later finds. WriteNotes fills _noteIds and _writingNote while it renders each
 * note through ParagraphOf. Image parts are added to the MainDocumentPart as drawings are built,
 * and most drawing XML is assembled as strings and set as InnerXml.
 */
using System;
using System.Linq;
using TorsaLio.Model;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Document = TorsaLio.Model.Document;
using Paragraph = TorsaLio.Model.Paragraph;
using Footnote = TorsaLio.Model.Footnote;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace TorsaLio.Io.Docx;

public static partial class DocxWriter
{
    [ThreadStatic] private static StyleSheet _sheet;
    // bullet-ffffff: the list's symbol comes from an abstract level
    // (bullets are list properties in OOXML, not run formatting), so
    // every distinct (char, font, size, color) gets its own
    // abstractNum + num, collected in a prepass.
    [ThreadStatic] private static System.Collections.Generic.Dictionary<string, int> _bulletNums;
    /// <summary>
    /// One entry per distinct bullet key, in order of first appearance, holding the id
    /// CollectBullets assigned and the symbol text, font, color and size that id's definition is
    /// built from.
    /// </summary>
    [ThreadStatic] private static System.Collections.Generic.List<(int NumId, string Text, string? Font, Rgb? Color, double? Size)> _bulletDefs;
    // listNum-legal: each list instance gets its own abstractNum with a
    // cross-level lvlText. Collected across all paragraphs and all
    // styles up front; paragraphs resolve their numId from the table
    // at write time.
    [ThreadStatic] private static System.Collections.Generic.Dictionary<int, int> _listNums;
    /// <summary>
    /// Per list id, the (format, text, legal) triple for each level; the first paragraph or style
    /// seen at a level fixes it, and later ones at the same level never overwrite it.
    /// </summary>
    [ThreadStatic] private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, (NumberFormat Fmt, string Text, bool Legal)>> _listLevels;
    /// <summary>
    /// Not thread-static and never reset here, so ids keep rising across documents and threads;
    /// Interlocked.Increment keeps concurrent writers from drawing the same id.
    /// </summary>
    private static int _imageCounter;
    /// <summary>
    /// WordprocessingML main namespace, used when setting framePr attributes and declared as the w
    /// prefix on anchor XML so text-box paragraphs parse.
    /// </summary>
    private const string WNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// Paragraph id of a comment's marker paragraph. Top bits keep it
    /// clear of real paragraphIds.
    private static string CommentParaId(int id) => (0x0F000000 + (id & 0xFFFFFF)).ToString("X8");

    /// <summary>
    /// Null parts become empty, so formats that differ only in absent properties share a key; e.g.
    /// "•" in font Symbol at 10pt with no color gives "•|Symbol||10".
    /// </summary>
    private static string BulletKey(ParagraphFormat f) =>
        $"{f.ListBulletText}|{f.ListBulletFont}|{f.ListBulletColor?.ToHex()}|{f.ListBulletSize}";

    /// <summary>
    /// Two passes over paragraph formats: one builds multilevel list tables, one builds bullet
    /// definitions. Body paragraphs are visited with the paragraphs of any table before them first,
    /// so first appearance follows document order.
    /// </summary>
    private static void CollectBullets(Document doc)
    {
        // All four tables are replaced, so data from an earlier document on the same thread is
        // discarded.
        _bulletNums = new System.Collections.Generic.Dictionary<string, int>();
        _bulletDefs = new System.Collections.Generic.List<(int, string, string?, Rgb?, double?)>();
        _listNums = new System.Collections.Generic.Dictionary<int, int>();
        _listLevels = new System.Collections.Generic.Dictionary<int,
            System.Collections.Generic.Dictionary<int, (NumberFormat, string, bool)>>();
        foreach (var f in doc.Paragraphs.SelectMany(p => (p.TableBefore?.AllParagraphs() ?? Enumerable.Empty<Paragraph>()).Append(p)).Select(p => p.Format)
            .Concat(doc.Styles.Styles.Where(s => !s.IsCharacterStyle).Select(s => s.Paragraph)))
        {
            // A style may carry no paragraph format.
            if (f is null) continue;
            // listNum-legal: collect EVERY multilevel list's level
            // table so any paragraph of that list gets the full
            // abstractNum (levels referenced by other paragraphs).
            if (f.List is ListKind.Number && f.ListId is { } li)
            {
                // NumIds count up from 100 in order of first appearance: the first list id gets
                // 100, the second 101, which keeps them apart from bullet ids that start at 3.
                if (!_listNums.ContainsKey(li)) _listNums[li] = 100 + _listNums.Count;
                // The first sighting of a list creates its empty level map.
                var ll = _listLevels.TryGetValue(li, out var dm) ? dm : _listLevels[li] = new();
                // A format with no level is treated as level 0.
                var lvl = f.ListLevel ?? 0;
                // A missing number format falls back to the enum's default value, and a missing
                // legal flag to false.
                if (!ll.ContainsKey(lvl))
                    ll[lvl] = (f.ListNumberFormat.GetValueOrDefault(), f.ListBulletText, f.ListLegal ?? false);
            }
        }
        // This pass takes every style, character styles included, before body text, so a bullet
        // first defined by a style gets a lower id than one first met in a paragraph.
        foreach (var f in doc.Styles.Styles.Select(s => s.Paragraph)
            .Concat(doc.Paragraphs.SelectMany(p => (p.TableBefore?.AllParagraphs() ?? Enumerable.Empty<Paragraph>()).Append(p)).Select(p => p.Format)))
        {
            // Only formats for which HasCustomBullet returns true get a definition; the rest use
            // whatever the caller does for plain lists.
            if (f is null || !HasCustomBullet(f)) continue;
            var key = BulletKey(f);
            if (_bulletNums.ContainsKey(key)) continue;
            // Ids count up from 3: the first distinct key gets 3, the second 4; the same number
            // goes into both the key table and the definition list.
            var abs = 3 + _bulletDefs.Count;
            _bulletNums[key] = abs;
            // A bullet with no text is written with "•".
            _bulletDefs.Add((abs, f.ListBulletText ?? "•", f.ListBulletFont, f.ListBulletColor, f.ListBulletSize));
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding: 10.5pt gives 21, and 10.25pt gives 20.5, which rounds to
    /// 20.
    /// </summary>
    private static string Hp(double pt) => ((int)Math.Round(pt * 2)).ToString();   // half-points
    /// <summary>
    /// For example, 12pt gives 240 and 0.33pt gives 6.6, which rounds to 7.
    /// </summary>
    private static string Tw(double pt) => ((int)Math.Round(pt * 20)).ToString();  // twips (1/1440 in)

    // before-after: a paragraph's spacing is ONE w:spacing element with THREE
    // attributes – before, after, line. Each side is independent, so a pane
    // line-spacing install leaves the after-paragraph gap intact.
    private static SpacingBetweenLines? SpacingOf(ParagraphFormat f)
    {
        // With none of the three values set, no spacing element is written at all rather than an
        // empty one.
        if (f.SpaceBefore is null && f.SpaceAfter is null && f.LineSpacing is null) return null;
        var s = new SpacingBetweenLines();
        if (f.SpaceBefore is { } sb) s.Before = Tw(sb);
        if (f.SpaceAfter is { } sa) s.After = Tw(sa);
        if (f.LineSpacing is { } ls)
        {
            var rule = f.LineSpacingRule ?? LineSpacingRule.Multiple;
            if (rule == LineSpacingRule.Multiple)
            {
                // Multiple spacing is written in 240ths of a line with the auto rule: 1.5 gives
                // 360 and 1.15 gives 276.
                s.Line = ((int)Math.Round(ls * 240)).ToString();
                s.LineRule = LineSpacingRuleValues.Auto;
            }
            else
            {
                // Exact and at-least spacing are point values in twips (14pt gives 280); any rule
                // other than Multiple or Exact is written as AtLeast.
                s.Line = Tw(ls);
                s.LineRule = rule == LineSpacingRule.Exact
                    ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.AtLeast;
            }
        }
        return s;
    }

    // revision-ids – a four-digit pool counting up from 5000.
    private static int _revisionId = 5000;
    /// <summary>
    /// The counter is pre-incremented, so the first id handed out is "5001"; invariant culture
    /// keeps the digits unlocalized.
    /// </summary>
    private static string NextRevisionId() => (++_revisionId).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// svg-passthrough: an original SVG vector beside its PNG
    /// baseline, embedded as an asvg:svgBlip extension of the same
    /// picture; empty when the image has no SVG original.
    /// </summary>
    private static string SvgExtension(ImageData img, MainDocumentPart main)
    {
        // A null or empty SVG original yields an empty string, so the blip gets no extLst.
        if (img.SvgOriginal is not { Length: > 0 } svgData) return "";
        // The SVG gets its own image part and is referenced from svgBlip, while the PNG stays the
        // blip's r:embed target.
        var svgPart = main.AddImagePart(ImagePartType.Svg);
        using (var ms = new System.IO.MemoryStream(svgData)) svgPart.FeedData(ms);
        // The r and a prefixes are not declared in this fragment; it relies on the enclosing
        // wp:inline or wp:anchor string, both of which declare them.
        return "<a:extLst><a:ext uri=\"{96DAC541-7B7A-43D3-8B79-37D633B846F1}\"><asvg:svgBlip xmlns:asvg=\"http://schemas.microsoft.com/office/drawing/2016/SVG/main\" r:embed=\"" + main.GetIdOfPart(svgPart) + "\"/></a:ext></a:extLst>";
    }

    // inline-pictures
    private static Drawing DrawingOf(ImageData img, MainDocumentPart main)
    {
        const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        // Any content type not listed, image/png included, is stored as a PNG part.
        PartTypeInfo type = img.ContentType switch
        {
            "image/jpeg" => ImagePartType.Jpeg,
            "image/gif" => ImagePartType.Gif,
            "image/bmp" => ImagePartType.Bmp,
            "image/tiff" => ImagePartType.Tiff,
            _ => ImagePartType.Png,
        };
        // Each call adds a new part, so an image drawn twice is stored twice.
        var part = main.AddImagePart(type);
        using (var ms = new System.IO.MemoryStream(img.Bytes)) part.FeedData(ms);
        var rel = main.GetIdOfPart(part);
        // Sizes go from points to EMUs at 12700 per point; 72pt gives 914400.
        long cx = (long)Math.Round(img.WidthPt * 12700), cy = (long)Math.Round(img.HeightPt * 12700);
        // The counter value becomes the docPr id, the "Picture N" name and the "imageN.ext" file
        // name; the inner pic:cNvPr always uses id 0.
        var id = (uint)System.Threading.Interlocked.Increment(ref _imageCounter);
        var inner =
            $"<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"{A}\" xmlns:pic=\"{Pic}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/>{DocPr("wp:docPr", id, $"Picture {id}", img.Description, img.Decorative)}" +
            $"<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            $"<a:graphic><a:graphicData uri=\"{Pic}\"><pic:pic><pic:nvPicPr>{DocPr("pic:cNvPr", 0, $"image{id}.{img.Extension}", img.Description, img.Decorative)}<pic:cNvPicPr/></pic:nvPicPr>" +
            $"<pic:blipFill><a:blip r:embed=\"{rel}\">{SvgExtension(img, main)}</a:blip><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline>";
        // The whole wp:inline goes in as raw XML, so every namespace it uses is declared on
        // wp:inline itself.
        return new Drawing { InnerXml = inner };
    }

    // One w:framePr: a drop-cap frame, or a floating wrap frame. Both are
    // paragraph PROPERTIES.
    private static FrameProperties FramePropsOf(FrameProps f)
    {
        // Attributes go in only when they have a value, so properties left unset in the model are
        // omitted rather than written empty.
        var fp = new FrameProperties();
        // A skips null values; callers pass optional values straight through without checking
        // them.
        void A(string name, string? value) { if (value is not null) fp.SetAttribute(new OpenXmlAttribute("w", name, WNs, value)); }
        string? T(double? pt) => pt is { } v ? Tw(v) : null;
        // The drop-cap branch returns early, so width, height and x/y positioning are never
        // written for a drop cap.
        if (f.IsDropCap)
        {
            A("dropCap", f.DropCap);
            // Lines is raised to at least 1: 0 or a negative count is written as 1.
            A("lines", Math.Max(1, f.Lines).ToString());
            // Zero or negative spacing is omitted rather than written as 0.
            if (f.HSpace > 0) A("hSpace", Tw(f.HSpace));
            if (f.VSpace > 0) A("vSpace", Tw(f.VSpace));
            A("wrap", f.Wrap); A("vAnchor", f.VAnchor); A("hAnchor", f.HAnchor);
            return fp;
        }
        // A null width yields no w attribute, through T and A.
        A("w", T(f.Width));
        // hRule is written only when the rule isn't "auto"; a null rule passes the test but A then
        // drops it.
        if (f.Height is { } fh) { A("h", Tw(fh)); if (f.HeightRule != "auto") A("hRule", f.HeightRule); }
        if (f.HSpace > 0) A("hSpace", Tw(f.HSpace));
        if (f.VSpace > 0) A("vSpace", Tw(f.VSpace));
        A("wrap", f.Wrap); A("vAnchor", f.VAnchor); A("hAnchor", f.HAnchor);
        // An alignment keyword wins over a numeric x; with both absent, no horizontal position is
        // written.
        if (f.XAlign is not null) A("xAlign", f.XAlign); else A("x", T(f.X));
        // Vertical position is always written when there is no alignment keyword: a missing Y
        // becomes y="0".
        if (f.YAlign is not null) A("yAlign", f.YAlign); else A("y", Tw(f.Y ?? 0));
        return fp;
    }

    // Positioning primitives of the inline-content model, emitted as
    // DrawingML anchors: a floating IMAGE anchors its picture; a floating
    // FRAME anchors a wps:wsp text box holding the frame's paragraph
    // sub-model, so runs, fields and styles round-trip inside it like any
    // other paragraph content.
    private static string RefName(FrameRef r) =>
        r switch { FrameRef.Page => "page", FrameRef.Column => "column", FrameRef.Paragraph => "paragraph",
            FrameRef.Line => "line", FrameRef.Character => "character", _ => "margin" };
    /// <summary>
    /// The enum name in lower case, e.g. Center gives "center".
    /// </summary>
    private static string AlignName(FrameAlign a) => a.ToString().ToLowerInvariant();

    /// <summary>
    /// A null polygon, or one with fewer than two points, is replaced by the default closed square
    /// over 0..21600; the first point becomes wp:start and each later one wp:lineTo.
    /// </summary>
    private static string WrapPolygonXml(FloatingFrame fr)
    {
        var poly = fr.WrapPolygon is { Length: >= 2 } ? fr.WrapPolygon
            : new[] { (0L, 0L), (0L, 21600L), (21600L, 21600L), (21600L, 0L), (0L, 0L) };
        // The edited flag is honored only for a polygon the frame supplied itself; the default
        // square is always written unedited.
        bool edited = fr.WrapPolygon is { Length: >= 2 } && fr.WrapPolygonEdited;
        var p = new System.Text.StringBuilder($"<wp:wrapPolygon edited=\"{(edited ? 1 : 0)}\">");
        for (int i = 0; i < poly.Length; i++)
            p.Append(i == 0 ? "<wp:start" : "<wp:lineTo")
             .Append(" x=\"").Append(poly[i].Item1.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append("\" y=\"").Append(poly[i].Item2.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append("\"/>");
        return p.Append("</wp:wrapPolygon>").ToString();
    }

    /// <summary>
    /// Builds a wp:anchor for a floating frame: a picture frame with an image gets a pic:pic
    /// graphic, and every other frame a text box whose paragraphs are rendered through ParagraphOf.
    /// </summary>
    private static Drawing AnchorDrawingOf(FloatingFrame fr, Document doc, MainDocumentPart main)
    {
        const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        const string Wps = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
        // Points to EMUs, the same 12700 factor used for the extent.
        long E(double pt) => (long)Math.Round(pt * 12700);
        long cx = (long)Math.Round(fr.Width * 12700), cy = (long)Math.Round(fr.Height * 12700);
        var id = (uint)System.Threading.Interlocked.Increment(ref _imageCounter);

        // The default alignment means "use the offset": an HOffset of 36pt gives posOffset 457200,
        // while any other value writes its align keyword.
        string posH = fr.HAlign == default
            ? $"<wp:posOffset>{E(fr.HOffset)}</wp:posOffset>" : $"<wp:align>{AlignName(fr.HAlign)}</wp:align>";
        string posV = fr.VAlign == default
            ? $"<wp:posOffset>{E(fr.VOffset)}</wp:posOffset>" : $"<wp:align>{AlignName(fr.VAlign)}</wp:align>";

        // None, Behind and InFront all become wrapNone; whether the drawing sits behind text comes
        // from BehindText through behindDoc, not from Wrap. WrapText is inserted as given, and
        // unlisted kinds fall back to wrapSquare.
        string wrap = fr.Wrap switch
        {
            WrapKind.TopAndBottom => "<wp:wrapTopAndBottom/>",
            WrapKind.None or WrapKind.Behind or WrapKind.InFront => "<wp:wrapNone/>",
            WrapKind.Tight => $"<wp:wrapTight wrapText=\"{fr.WrapText}\">{WrapPolygonXml(fr)}</wp:wrapTight>",
            WrapKind.Through => $"<wp:wrapThrough wrapText=\"{fr.WrapText}\">{WrapPolygonXml(fr)}</wp:wrapThrough>",
            _ => $"<wp:wrapSquare wrapText=\"{fr.WrapText}\"/>",
        };

        string graphic;
        // A picture frame without an image falls through to the text-box branch.
        if (fr.Kind == FrameKind.Picture && fr.Image is { } img)
        {
            // The same content-type mapping as DrawingOf; unlisted types are stored as PNG.
            PartTypeInfo type = img.ContentType switch
            {
                "image/jpeg" => ImagePartType.Jpeg,
                "image/gif" => ImagePartType.Gif,
                "image/bmp" => ImagePartType.Bmp,
                "image/tiff" => ImagePartType.Tiff,
                _ => ImagePartType.Png,
            };
            var part = main.AddImagePart(type);
            using (var ms = new System.IO.MemoryStream(img.Bytes)) part.FeedData(ms);
            var rel = main.GetIdOfPart(part);
            graphic =
                $"<a:graphic><a:graphicData uri=\"{Pic}\"><pic:pic><pic:nvPicPr>{DocPr("pic:cNvPr", 0, $"image{id}.{img.Extension}", img.Description, img.Decorative)}<pic:cNvPicPr/></pic:nvPicPr>" +
                $"<pic:blipFill><a:blip r:embed=\"{rel}\">{SvgExtension(img, main)}</a:blip><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
                $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>";
        }
        else
        {
            var body = new System.Text.StringBuilder();
            // Each frame paragraph is rendered with the same main part and serialized to OuterXml;
            // its w: prefix resolves through the xmlns:w declared on wp:anchor.
            foreach (var bp in fr.Paragraphs) body.Append(ParagraphOf(bp, doc, main).OuterXml);
            // A positive line width gives a solid black outline of that width; zero or less gives
            // no outline.
            string ln = fr.LineWidth > 0
                ? $"<a:ln w=\"{E(fr.LineWidth)}\"><a:solidFill><a:prstClr val=\"black\"/></a:solidFill></a:ln>"
                : "<a:ln><a:noFill/></a:ln>";
            graphic =
                $"<a:graphic><a:graphicData uri=\"{Wps}\"><wps:wsp><wps:cNvSpPr txBox=\"1\"/><wps:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:noFill/>{ln}</wps:spPr>" +
                $"<wps:txbx><w:txbxContent>{body}</w:txbxContent></wps:txbx>" +
                $"<wps:bodyPr rot=\"0\" vert=\"horz\" wrap=\"square\" lIns=\"{E(fr.InsetLeft)}\" tIns=\"{E(fr.InsetTop)}\" rIns=\"{E(fr.InsetRight)}\" bIns=\"{E(fr.InsetBottom)}\" anchor=\"t\" anchorCtr=\"0\"><a:noAutofit/></wps:bodyPr></wps:wsp></a:graphicData></a:graphic>";
        }

        // relativeHeight adds the drawing id to a fixed base, so each later drawing gets a
        // distinct, larger value. An empty frame name becomes "Picture N" or "Text Box N", and a
        // text box with no image gets an empty description and is not decorative.
        var inner =
            $"<wp:anchor distT=\"{E(fr.DistTop)}\" distB=\"{E(fr.DistBottom)}\" distL=\"{E(fr.DistLeft)}\" distR=\"{E(fr.DistRight)}\" simplePos=\"0\" relativeHeight=\"{251658240u + id}\" behindDoc=\"{(fr.BehindText ? 1 : 0)}\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\"" +
            $" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"{A}\" xmlns:pic=\"{Pic}\" xmlns:wps=\"{Wps}\" xmlns:w=\"{WNs}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            $"<wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"{RefName(fr.HRef)}\">{posH}</wp:positionH><wp:positionV relativeFrom=\"{RefName(fr.VRef)}\">{posV}</wp:positionV>" +
            $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:effectExtent l=\"{E(fr.EffectLeft)}\" t=\"{E(fr.EffectTop)}\" r=\"{E(fr.EffectRight)}\" b=\"{E(fr.EffectBottom)}\"/>{wrap}" +
            DocPr("wp:docPr", id, fr.Name.Length > 0 ? fr.Name : (fr.Kind == FrameKind.Picture ? "Picture " : "Text Box ") + id, fr.Image?.Description ?? "", fr.Image?.Decorative ?? false) + "<wp:cNvGraphicFramePr/>" +
            graphic + "</wp:anchor>";
        return new Drawing { InnerXml = inner };
    }

    // image-descr: alt text → wp:docPr descr
    private static string DocPr(string element, uint id, string name, string description, bool decorative)
    {
        // Name and description are XML-escaped; descr is left out when the description is empty or
        // the image is decorative.
        var attrs = $"id=\"{id}\" name=\"{System.Security.SecurityElement.Escape(name)}\"" +
                    (description.Length > 0 && !decorative ? " descr=\"" + System.Security.SecurityElement.Escape(description) + "\"" : "");
        if (!decorative) return $"<{element} {attrs}/>";
        // A decorative image gets an extension child marking it decorative; the doubled braces are
        // interpolation escapes that write single braces around the uri.
        return $"<{element} {attrs}><a:extLst><a:ext uri=\"{{C183D7F6-B498-43B3-948B-1728B52AA6E4}}\"><adec:decorative xmlns:adec=\"http://schemas.microsoft.com/office/drawing/2017/decorative\" val=\"1\"/></a:ext></a:extLst></{element}>";
    }

    // Bookmark ids by name, kept per thread.
    [ThreadStatic] private static System.Collections.Generic.Dictionary<string, string> _bookmarkIdsStore;
    /// <summary>
    /// The per-thread table is created on first access and is not cleared anywhere in this code.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> _bookmarkIds =>
        _bookmarkIdsStore ??= new System.Collections.Generic.Dictionary<string, string>();

    // fields-lib: a field and its enclosing fields, outermost first.
    private static System.Collections.Generic.List<FieldSpan> FieldChain(FieldSpan f)
    {
        // Walks Parent links up to the root, inserting each at the front: f nested in g nested in
        // h gives [h, g, f].
        var chain = new System.Collections.Generic.List<FieldSpan>();
        for (var c = f; c is not null; c = c.Parent) chain.Insert(0, c);
        return chain;
    }
    /// <summary>
    /// The run properties element is appended only if FillRunProps added children, so an
    /// unformatted mark carries no empty rPr.
    /// </summary>
    private static Run FieldMark(RunFormat f, FieldCharValues type)
    {
        var run = new Run();
        var rp = new RunProperties();
        FillRunProps(rp, f);
        if (rp.HasChildren) run.Append(rp);
        run.Append(new FieldChar { FieldCharType = type });
        return run;
    }
    /// <summary>
    /// Preserve keeps the instruction's leading and trailing spaces, which would otherwise be
    /// collapsed.
    /// </summary>
    private static Run FieldInstr(RunFormat f, string instr)
    {
        var run = new Run();
        var rp = new RunProperties();
        FillRunProps(rp, f);
        if (rp.HasChildren) run.Append(rp);
        run.Append(new FieldCode(instr) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }
    // A hidden rule is written as an explicit none border; a visible one
    // as a single line in eighths of a point, at least 2.
    private static BorderType BorderOf<T>(BorderRule r) where T : BorderType, new()
    {
        // A hidden rule is still written, as an explicit none border with size 0.
        if (!r.IsVisible)
        {
            return new T { Val = BorderValues.None, Size = 0u, Space = 0u };
        }
        // Width in points becomes eighths with a floor of 2: 0.1pt gives 0.8, rounded to 1, raised
        // to 2; 1.5pt gives 12.
        return new T
        {
            Val = BorderValues.Single,
            Size = (uint)Math.Max(2, Math.Round(r.Width * 8)),
            Color = r.Color.ToHex(),
            Space = 0u,
        };
    }

    /// <summary>
    /// Unformatted counterparts of FieldMark and FieldInstr, used for the PAGEREF chain of Contents
    /// entries.
    /// </summary>
    private static Run FieldCharRun(FieldCharValues type) => new(new FieldChar { FieldCharType = type });
    private static Run InstrRun(string instr)
    {
        return new Run(new FieldCode(instr) { Space = SpaceProcessingModeValues.Preserve });
    }

    // bookmark-fmt: a TOC's field lives in ONE paragraph, but a Contents
    // one holds a pre-rendered _Toc link anchor per entry (TocTarget).
    // An entry with an anchor gets a PAGEREF chain over its page number;
    // entries without one fall back to plain runs.
    private static string ContentsAnchor(Document doc, Paragraph entry) =>
        entry.TocTarget is { } t && t >= 0 && t < doc.Paragraphs.Count
            ? doc.Paragraphs[t].Bookmarks?.FirstOrDefault(b => b.IsStart &&
                  b.Name.StartsWith("_Toc", StringComparison.Ordinal))?.Name
            : null;

    /// <summary>
    /// Gives every Contents entry whose target heading has no _Toc start bookmark a new bookmark
    /// around that heading, so AppendContentsEntry can link and PAGEREF it. It must run before
    /// writing and changes the model's Bookmarks lists.
    /// </summary>
    private static void PrepareContentsTargets(Document doc)
    {
        // Zero means "not yet computed"; the seed is worked out at most once per document, and
        // only if some entry lacks an anchor.
        int seed = 0;
        foreach (var host in doc.Paragraphs)
        {
            var toc = host.TocField;
            if (toc is null) continue;
            foreach (var entry in toc.Generated)
            {
                // Entries without a valid target index, or whose heading already has a _Toc start
                // bookmark, are left alone.
                if (entry.TocTarget is not { } ti || ti < 0 || ti >= doc.Paragraphs.Count
                    || ContentsAnchor(doc, entry) is not null) continue;
                // bookmark-fmt: a pane edit has dropped the anchors the
                // reader shipped; re-seed above the reader's 100000000+
                // space and anchor the heading so the links navigate.
                if (seed == 0)
                    seed = 1 + (doc.Paragraphs.SelectMany(
                        q => q.Bookmarks ?? Enumerable.Empty<BookmarkMark>())
                        .Select(b => b.Name.StartsWith("_Toc", StringComparison.Ordinal)
                                     && int.TryParse(b.Name.AsSpan(4), out var n) ? n : 0)
                        .DefaultIfEmpty(0).Max());
                // The seed is one above the largest number after "_Toc" among existing bookmarks;
                // names that don't parse count as 0. With _Toc100000005 present it becomes
                // 100000006, and with none it is raised from 1 to 100000001.
                if (seed < 100000001) seed = 100000001;
                // The start bookmark at offset 0 and the end at the heading's Length span the
                // whole heading.
                var heading = doc.Paragraphs[ti];
                // Once a heading gets a bookmark, later entries pointing at it find it through
                // ContentsAnchor and are skipped, so one heading never gets two.
                var anchor = "_Toc" + seed++;
                (heading.Bookmarks ??= new()).Add(new BookmarkMark { Name = anchor, Offset = 0, IsStart = true });
                heading.Bookmarks.Add(new BookmarkMark { Name = anchor, Offset = heading.Length, IsStart = false });
            }
        }
    }

    private static void AppendContentsEntry(OpenXmlCompositeElement wp, Paragraph entry, TocFieldSpec toc,
        Document doc, MainDocumentPart main)
    {
        // Entries with no anchor are written as their plain runs.
        string? anchor = ContentsAnchor(doc, entry);
        if (anchor is null)
        {
            foreach (var run in entry.Runs) AppendRun(wp, run, main);
            return;
        }
        OpenXmlCompositeElement dest = wp;
        var instr = toc.Instruction;
        // bookmark-fmt round five: \h is Word's link-the-entries
        // switch – with it the whole entry is one hyperlink to the
        // heading anchor; without it the entries stay plain and
        // only the page number is the PAGEREF field.
        bool hyperlinkEntries = instr.Contains("\\h", StringComparison.OrdinalIgnoreCase);
        // The \h test is a case-insensitive substring match on the instruction; when it matches,
        // the hyperlink is appended to the paragraph and takes the entry's runs.
        if (hyperlinkEntries)
        {
            var hl = new Hyperlink { Anchor = anchor, History = true };
            wp.Append(hl);
            dest = hl;
        }
        // \n (no page numbers): the reader stripped PAGEREF leaders
        // and the trailing run to keep reading order clean; there is
        // nothing to rebuild.
        bool hasRef = !toc.NoPageNumbers && entry.Runs.Count >= 2
            && entry.Runs[^1].Kind == RunKind.Text;  // page number is literal text
        // When a page reference is rebuilt, the last run is held back: for runs "Intro", tab, "5",
        // the first two are written here and "5" goes inside the field.
        int count = hasRef ? entry.Runs.Count - 1 : entry.Runs.Count;
        for (int i = 0; i < count; i++) AppendRun(dest, entry.Runs[i], main);
        if (!hasRef) return;
        // bookmark-fmt: reference the exact anchor the entry points at
        // – a derived _Toc<hex> name would drift when two entries share
        // a paragraph or a footnote re-sequences the counter.
        dest.Append(FieldCharRun(FieldCharValues.Begin),
                    InstrRun(" PAGEREF " + ContentsAnchor(doc, entry) + " \\h "),
                    FieldCharRun(FieldCharValues.Separate));
        // The held-back page-number run is the field's cached result, placed between the separate
        // and end marks.
        AppendRun(dest, entry.Runs[^1], main);
        dest.Append(FieldCharRun(FieldCharValues.End));
    }

    /// <summary>
    /// A lazy iterator: nothing is built until it is enumerated. Entry 0 is skipped, and each later
    /// entry becomes a paragraph built from a bare model paragraph carrying the entry's style and
    /// formats, rendered with a null main part before the entry runs are added with the real one.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Wordprocessing.Paragraph> TocTrailers(
        Paragraph p, Document doc, MainDocumentPart main)
    {
        var toc = p.TocField;
        // A field with zero or one generated entry yields no paragraphs.
        if (toc is null || toc.Generated.Count <= 1) yield break;
        for (int i = 1; i < toc.Generated.Count; i++)
        {
            var e = toc.Generated[i];
            var wp = ParagraphOf(new Paragraph { StyleId = e.StyleId, Format = e.Format, MarkFormat = e.MarkFormat }, doc, null);
            AppendContentsEntry(wp, e, toc, doc, main);
            // The final Contents paragraph also closes the TOC field.
            if (i == toc.Generated.Count - 1)
                wp.Append(FieldCharRun(FieldCharValues.End));
            yield return wp;
        }
    }

    /// <summary>
    /// Unlisted formats, Decimal included, map to Decimal.
    /// </summary>
    internal static NumberFormatValues WordNumberFormat(NumberFormat f) => f switch
    {
        NumberFormat.UpperLetter => NumberFormatValues.UpperLetter,
        NumberFormat.LowerLetter => NumberFormatValues.LowerLetter,
        NumberFormat.UpperRoman => NumberFormatValues.UpperRoman,
        NumberFormat.LowerRoman => NumberFormatValues.LowerRoman,
        NumberFormat.None => NumberFormatValues.None,
        NumberFormat.DecimalZero => NumberFormatValues.DecimalZero,
        NumberFormat.Ordinal => NumberFormatValues.Ordinal,
        NumberFormat.CardinalText => NumberFormatValues.CardinalText,
        NumberFormat.OrdinalText => NumberFormatValues.OrdinalText,
        _ => NumberFormatValues.Decimal,
    };

    /// <summary>
    /// Footnote and endnote ids share this table, each kind numbered from 1, so an id means
    /// something only together with its kind; _writingNote is the note whose paragraphs are being
    /// rendered, or null.
    /// </summary>
    [ThreadStatic] private static System.Collections.Generic.Dictionary<Footnote, int> _noteIds;
    [ThreadStatic] private static Footnote _writingNote;

    /// <summary>
    /// A narrower mapping than WordNumberFormat: zero-padded, ordinal and text formats all become
    /// Decimal.
    /// </summary>
    private static NumberFormatValues NoteFmt(NumberFormat f) => f switch
    {
        NumberFormat.UpperLetter => NumberFormatValues.UpperLetter,
        NumberFormat.LowerLetter => NumberFormatValues.LowerLetter,
        NumberFormat.UpperRoman => NumberFormatValues.UpperRoman,
        NumberFormat.LowerRoman => NumberFormatValues.LowerRoman,
        _ => NumberFormatValues.Decimal,
    };

    // notes: separators first (ids -1/0), then the notes in order,
    // numbered from 1.
    private static void WriteNotes(MainDocumentPart main, Document doc)
    {
        // Reference equality keeps two notes with equal content as separate entries.
        _noteIds = new System.Collections.Generic.Dictionary<Footnote, int>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        _writingNote = null;
        var fn = doc.NotesInOrder(false);
        var en = doc.NotesInOrder(true);
        if (fn.Count > 0)
        {
            var root = new Footnotes(
                new Wordprocessing.Footnote(SeparatorOf(new SeparatorMark())) { Type = FootnoteEndnoteValues.Separator, Id = -1 },
                new Wordprocessing.Footnote(SeparatorOf(new ContinuationSeparatorMark())) { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });
            int n = 1;
            foreach (var note in fn)
            {
                // The id and _writingNote are set before the note's paragraphs go through
                // ParagraphOf, so that rendering can read which note it is inside.
                _noteIds[note] = n;
                _writingNote = note;
                var el = new Wordprocessing.Footnote { Id = n++ };
                foreach (var bp in note.Paragraphs) el.Append(ParagraphOf(bp, doc, main));
                root.Append(el);
            }
            _writingNote = null;
            // The footnotes part is added only when there is at least one footnote.
            main.AddNewPart<FootnotesPart>().Footnotes = root;
        }
        if (en.Count > 0)
        {
            var root = new Endnotes(
                new Endnote(SeparatorOf(new SeparatorMark())) { Type = FootnoteEndnoteValues.Separator, Id = -1 },
                new Endnote(SeparatorOf(new ContinuationSeparatorMark())) { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });
            int n = 1;
            foreach (var note in en)
            {
                // Endnotes restart at 1 and overwrite nothing, since each note object appears in
                // only one of the two lists.
                _noteIds[note] = n;
                _writingNote = note;
                var el = new Endnote { Id = n++ };
                foreach (var bp in note.Paragraphs) el.Append(ParagraphOf(bp, doc, main));
                root.Append(el);
            }
            _writingNote = null;
            // The endnotes part is added only when there is at least one endnote.
            main.AddNewPart<EndnotesPart>().Endnotes = root;
        }
    }

    // omath-ole
    private static OpenXmlElement? EquationElement(string xml)
    {
        // Returns null for markup that doesn't parse, for a root outside the OMML namespace, or
        // for any root other than oMath or oMathPara; the string is parsed once here to check it
        // and again by the OpenXml constructor.
        try
        {
            var x = System.Xml.Linq.XElement.Parse(xml);
            if (x.Name.NamespaceName != "http://schemas.openxmlformats.org/officeDocument/2006/math") return null;
            return x.Name.LocalName switch
            {
                "oMath" => new DocumentFormat.OpenXml.Math.OfficeMath(xml),
                "oMathPara" => new DocumentFormat.OpenXml.Math.Paragraph(xml),
                _ => null,
            };
        }
        catch { return null; }
    }

    private static readonly Document DummyDoc = new Document();
}

using SRM = System.Reflection.Metadata;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio;

// The state the scenario helpers of SelfTest share with the scenario that calls them: each
// helper takes its scenario's state by reference, so the values set there are the ones read.
public static partial class SelfTest
{
    /// <summary>A scenario's check callback and temp folder.</summary>
    private struct ScenarioContext
    {
        public Action<string, bool, string?> check;
        public string tmp;
    }

    /// <summary>The three EPUBs a store scenario writes: no description, a given one, a front one.</summary>
    private struct StoreEpubPaths
    {
        public string ndEpub;
        public string gdEpub;
        public string fdEpub;
    }

    /// <summary>The document a punctuation walk scans.</summary>
    private struct PunctuationWalkState
    {
        public Document wd;
    }

    /// <summary>The findings of one accessibility check.</summary>
    private struct AccessibilityFindings
    {
        public List<AccessibilityFinding> a11y;
    }

    /// <summary>The layout a keep-together scenario looks pages up in.</summary>
    private struct KeepTogetherLayout
    {
        public DocumentLayout cl;
    }

    /// <summary>The line formatter a layout scenario lays its documents out with.</summary>
    private sealed class FormatterSetup
    {
        public ILineFormatter fmt;
    }

    /// <summary>The two upright rules a boxed scenario read off the page, left then right.</summary>
    private sealed partial class BoxSideRules
    {
        public List<Decoration> down;
    }

    /// <summary>The predicate that picks the line a page must hold.</summary>
    private sealed partial class PageLineQuery
    {
        public Func<LineBox, bool> lineTest;
    }

    /// <summary>The run format widths are measured in.</summary>
    private struct MeasureScope
    {
        public ResolvedRunFormat Format;
    }

    /// <summary>The document a paragraph-border scenario read back.</summary>
    private struct BorderXCase
    {
        public Document bxBack;
    }

    /// <summary>The rule a nested table is drawn with, and the layout it was set in.</summary>
    private struct NestCase
    {
        public BorderRule nestRule;
        public DocumentLayout nestLay;
    }

    /// <summary>The filler text of a bordered paragraph, and the document read back.</summary>
    private struct BorderCase
    {
        public string bxFill;
        public Document bxBack;
    }

    /// <summary>The spans set on one line.</summary>
    private static IReadOnlyList<PositionedSpan> SpansOf(LineBox l) => l.Line.Spans;

    /// <summary>The lines set in one cell of a table, in layout order.</summary>
    private static List<LineBox> CellLinesOf(DocumentLayout layout, Table t, int row, int column) =>
        layout.Pages.SelectMany(pg => pg.Lines)
            .Where(l => ReferenceEquals(l.Cell, t.Rows[row].Cells[column])).ToList();

    /// <summary>
    /// "Namespace.Type.Method" for a method definition, reference or instantiation. A method
    /// the compiler generated (a lambda, a local function, an iterator or async body) answers
    /// with the method it was written in, so its calls count as that method's.
    /// </summary>
    private static string MethodIdentity(SRM.MetadataReader md, SRM.EntityHandle handle)
    {
        switch (handle.Kind)
        {
            case SRM.HandleKind.MethodDefinition:
            {
                var def = md.GetMethodDefinition((SRM.MethodDefinitionHandle)handle);
                var name = md.GetString(def.Name);
                var ownGenerated = ParseGeneratedName(name);
                if (ownGenerated is not null) name = ownGenerated;
                var type = def.GetDeclaringType();
                // Generated types (closures, state machines) nest inside the type that holds the
                // method; a state machine's name carries the method's.
                while (true)
                {
                    var td = md.GetTypeDefinition(type);
                    var typeName = md.GetString(td.Name);
                    if (!typeName.StartsWith('<') || td.GetDeclaringType().IsNil) break;
                    if (ownGenerated is null && ParseGeneratedName(typeName) is { } fromType)
                    {
                        name = fromType;
                        ownGenerated = fromType;
                    }
                    type = td.GetDeclaringType();
                }
                return TypeName(md, type) + "." + name;
            }
            case SRM.HandleKind.MemberReference:
            {
                var mr = md.GetMemberReference((SRM.MemberReferenceHandle)handle);
                if (mr.GetKind() != SRM.MemberReferenceKind.Method) return "";
                var owner = mr.Parent.Kind == SRM.HandleKind.MethodDefinition
                    ? TypeName(md, md.GetMethodDefinition((SRM.MethodDefinitionHandle)mr.Parent).GetDeclaringType())
                    : TypeName(md, mr.Parent);
                return owner.Length == 0 ? "" : owner + "." + md.GetString(mr.Name);
            }
            case SRM.HandleKind.MethodSpecification:
                return MethodIdentity(md, md.GetMethodSpecification((SRM.MethodSpecificationHandle)handle).Method);
            default:
                return "";
        }
    }

    /// <summary>The dotted full name of a type definition, reference or generic instantiation.</summary>
    private static string TypeName(SRM.MetadataReader md, SRM.EntityHandle handle)
    {
        switch (handle.Kind)
        {
            case SRM.HandleKind.TypeDefinition:
            {
                var td = md.GetTypeDefinition((SRM.TypeDefinitionHandle)handle);
                var outer = td.GetDeclaringType();
                if (!outer.IsNil) return TypeName(md, outer) + "." + md.GetString(td.Name);
                var ns = md.GetString(td.Namespace);
                return ns.Length == 0 ? md.GetString(td.Name) : ns + "." + md.GetString(td.Name);
            }
            case SRM.HandleKind.TypeReference:
            {
                var tr = md.GetTypeReference((SRM.TypeReferenceHandle)handle);
                if (tr.ResolutionScope.Kind == SRM.HandleKind.TypeReference)
                    return TypeName(md, (SRM.EntityHandle)tr.ResolutionScope) + "." + md.GetString(tr.Name);
                var ns = md.GetString(tr.Namespace);
                return ns.Length == 0 ? md.GetString(tr.Name) : ns + "." + md.GetString(tr.Name);
            }
            case SRM.HandleKind.TypeSpecification:
            {
                // A generic instantiation names its generic type: GENERICINST (CLASS|VALUETYPE) type.
                var blob = md.GetBlobReader(md.GetTypeSpecification((SRM.TypeSpecificationHandle)handle).Signature);
                if (blob.ReadSignatureTypeCode() != SRM.SignatureTypeCode.GenericTypeInstance) return "";
                blob.ReadSignatureTypeCode();
                return TypeName(md, blob.ReadTypeHandle());
            }
            default:
                return "";
        }
    }

    /// <summary>Whether a method passes the licence gate: it is part of the gate, or calls into it.</summary>
    private static bool PassesGate(KeyValuePair<string, HashSet<string>> method, HashSet<string> licenceGate) =>
        licenceGate.Contains(method.Key) || method.Value.Overlaps(licenceGate);
}

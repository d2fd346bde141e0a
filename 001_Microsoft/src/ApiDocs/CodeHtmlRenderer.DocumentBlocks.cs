using Parsing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Declarations;


namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string RenderDocument(string a, ParsedDocument b, List<Declaration> c, bool d = false) {
            // Both lists are sorted by line, so output follows source order. A null or empty list
            // produces only an error fragment, without the page template.
            List<Declaration> e = c != null ? c.OrderBy(x => x.GetLine()).ToList() : new List<Declaration>();
            if (e.Count == 0) {
                return RenderError(StringTable.StringTable.Lookup(16240));
            }
            StringBuilder f = new StringBuilder();
            // When the parsed document has no declarations, the requested ones stand in as the
            // pool for nested-member lookups.
            List<Declaration> g = b != null && b.Declarations != null ? b.Declarations.OrderBy(h => h.GetLine()).ToList() : e;
            // A single type declaration is written directly as a type block, with the wrapper flag
            // off.
            if (e.Count == 1 && DirectDeclarationKinds.Contains(e[0].GetOwner())) {
                WriteTypeBlock(f, e[0], g, d);
            }
            else {
                WriteMembers(f, e, g, d);
            }
            return WrapInTemplate(string.IsNullOrWhiteSpace(a) ? StringTable.StringTable.Lookup(49610) : a, f.ToString(), b?.GetFullPath());
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string WrapInTemplate(string a, string b, string c = null, string d = null) {
            StringBuilder e = new StringBuilder();
            e.AppendLine(StringTable.StringTable.Lookup(15008));
            e.AppendLine(StringTable.StringTable.Lookup(49622));
            e.AppendLine(StringTable.StringTable.Lookup(49664));
            e.AppendLine(StringTable.StringTable.Lookup(49680));
            e.AppendLine(StringTable.StringTable.Lookup(49740));
            e.Append(StringTable.StringTable.Lookup(49862)).Append(HtmlEncode(a)).AppendLine(StringTable.StringTable.Lookup(49888));
            e.AppendLine(StringTable.StringTable.Lookup(49908));
            e.AppendLine(HeaderNote);
            e.AppendLine(StringTable.StringTable.Lookup(49934));
            e.AppendLine(StringTable.StringTable.Lookup(3042));
            e.AppendLine(StringTable.StringTable.Lookup(7022));
            e.AppendLine(StringTable.StringTable.Lookup(49962));
            e.Append(StringTable.StringTable.Lookup(50048));
            // RenderDocument never passes d, so this anchor appears only for other callers.
            if (!string.IsNullOrWhiteSpace(d)) {
                e.Append(' ').Append(HtmlEncode(d));
            }
            e.AppendLine(StringTable.StringTable.Lookup(16042));
            // b is already markup and is added without escaping. The title goes through EncodeHtml
            // and the path through EscapeXmlText.
            e.AppendLine(b);
            e.AppendLine(StringTable.StringTable.Lookup(50120));
            e.AppendLine(StringTable.StringTable.Lookup(50160));
            e.AppendLine(StringTable.StringTable.Lookup(50204));
            e.Append(StringTable.StringTable.Lookup(50232)).Append(EscapeXmlText(c ?? string.Empty)).AppendLine(StringTable.StringTable.Lookup(50268));
            e.AppendLine(FooterNote);
            e.AppendLine(StringTable.StringTable.Lookup(50276));
            e.AppendLine(StringTable.StringTable.Lookup(7692));
            e.AppendLine(StringTable.StringTable.Lookup(50306));
            return e.ToString();
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string EscapeXmlText(string a) {
            if (string.IsNullOrEmpty(a)) {
                return string.Empty;
            }
            // The replacements run in sequence, so each one sees the output of the ones before it.
            // Reordering them can escape text twice.
            return a
                .Replace(StringTable.StringTable.Lookup(16036), StringTable.StringTable.Lookup(50324))
                .Replace(StringTable.StringTable.Lookup(16220), StringTable.StringTable.Lookup(50332))
                .Replace(StringTable.StringTable.Lookup(43338), StringTable.StringTable.Lookup(50340))
                .Replace(StringTable.StringTable.Lookup(43184), StringTable.StringTable.Lookup(50348));
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteMembers(StringBuilder a, List<Declaration> b, List<Declaration> c, bool d = false, bool e = false) {
            // The order of checks matters. Type kinds come first, then LiteralKeywords owners.
            // Owner 16686 goes to AppendMethodDoc only when its text parses as a function pointer;
            // every other declaration gets generic member output.
            foreach (Declaration f in b.OrderBy(g => g.GetLine())) {
                if (DirectDeclarationKinds.Contains(f.GetOwner())) {
                    WriteTypeBlock(a, f, c, d, e);
                } else if (LiteralKeywords.Contains(f.GetOwner())) {
                    WriteMethodBlock(a, f, c, d);
                } else if (f.GetOwner() == StringTable.StringTable.Lookup(16686) && IsFunctionPointerDeclaration(f.DeclarationText)) {
                    AppendMethodDoc(a, f, c, d);
                } else {
                    AppendMemberDoc(a, f, c, d);
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteTypeBlock(StringBuilder a, Declaration b, List<Declaration> c, bool d = false, bool e = false) {
            // When d is set, a declaration for which HasOnlyVisibleAncestors returns false is
            // dropped along with all its nested members, because the return comes before the
            // recursion below.
            bool g = HasOnlyVisibleAncestors(b, c);
            if (d && !g) {
                return;
            }
            if (e) {
                string h = BuildMemberAnchor(b);
                a.Append(StringTable.StringTable.Lookup(50356)).Append(g ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442))
                    .Append(StringTable.StringTable.Lookup(50468)).Append(b.GetLine())
                    .Append(StringTable.StringTable.Lookup(50498))
                    .Append(HtmlEncode(h)).Append(StringTable.StringTable.Lookup(50666))
                    .Append(ClassifyVisibility(b.GetOwner())).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(GetKindLabel(b.GetOwner()))).Append(StringTable.StringTable.Lookup(50796)).Append(HtmlEncode(GetSymbolName(b)))
                    .AppendLine(StringTable.StringTable.Lookup(50864));
                a.Append(StringTable.StringTable.Lookup(50894)).Append(HtmlEncode(h)).AppendLine(StringTable.StringTable.Lookup(16042));
                a.AppendLine(StringTable.StringTable.Lookup(50952));
            }
            AppendMemberDoc(a, b, c, d);
            // Nested members are the entries of c whose parent id (GetOffset) is this declaration's
            // own id (GetEndColumn). An end column of 0 means no nested lookup is done.
            if (b.GetEndColumn() != 0) {
                List<Declaration> i = c.Where(j => j.GetOffset() == b.GetEndColumn()).OrderBy(k => k.GetLine()).ToList();
                if (i.Count > 0) {
                    WriteMembers(a, i, c, d, e);
                }
            }
            // These closing lines are written under the same flag as the opening lines above, so
            // the wrapper output stays paired.
            if (e) {
                a.AppendLine(StringTable.StringTable.Lookup(45958));
                a.AppendLine(StringTable.StringTable.Lookup(45958));
                a.AppendLine(StringTable.StringTable.Lookup(45958));
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteMethodBlock(StringBuilder a, Declaration b, List<Declaration> c, bool d = false) {
            // The doc comment and signature are parsed before the visibility check, so they are
            // parsed even for blocks that are then skipped.
            CommandSet e = ParseXmlDoc(b.GetName());
            Command f = ParseMethodSignature(b, e);
            bool g = HasOnlyVisibleAncestors(b, c);
            if (d && !g) {
                return;
            }
            string h = BuildTypeAnchor(b);
            string i = string.Empty;
            if (!string.IsNullOrWhiteSpace(e.GetTitle())) {
                i = e.GetTitle();
            }
            // Title and footer are joined with StringTable value 43184 between them only when both
            // are present.
            if (!string.IsNullOrWhiteSpace(e.GetFooter())) {
                if (!string.IsNullOrWhiteSpace(i)) {
                    i += StringTable.StringTable.Lookup(43184);
                }
                i += StringTable.StringTable.Lookup(51002) + e.GetFooter();
            }

            string k = b.DeclarationText ?? string.Empty;
            string l;
            // Modifiers are taken from the declaration text only when the doc gives neither a
            // title nor a footer. k then loses them, which changes the signature text built at the
            // end.
            if (string.IsNullOrWhiteSpace(i)) {
                string m;
                k = ExtractInlineComment(k, out m);
                if (!string.IsNullOrWhiteSpace(m)) {
                    i = m;
                }
            }

            a.Append(StringTable.StringTable.Lookup(51022)).Append(g ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442))
                .Append(StringTable.StringTable.Lookup(50468)).Append(b.GetLine()).AppendLine(StringTable.StringTable.Lookup(16042));
            a.AppendLine(StringTable.StringTable.Lookup(51120));
            l = GetQualifiedName(b, StringTable.StringTable.Lookup(51176));
            a.Append(StringTable.StringTable.Lookup(51188)).Append(HtmlEncode(l)).AppendLine(StringTable.StringTable.Lookup(51232));
            a.Append(StringTable.StringTable.Lookup(51354));
            a.Append(StringTable.StringTable.Lookup(51438));
            a.Append(StringTable.StringTable.Lookup(51556))
                .Append(HtmlEncode(h))
                .Append(StringTable.StringTable.Lookup(51672));
            a.Append(FormatSignatureName(f.Name, b.GetModifiers()));
            a.Append(StringTable.StringTable.Lookup(49134))
                .Append(StringTable.StringTable.Lookup(51700)).Append(HtmlEncode(FallbackIfBlank(f.GetSummary())))
                .Append(StringTable.StringTable.Lookup(51770)).Append(HtmlEncode(i))
                .AppendLine(StringTable.StringTable.Lookup(51846));
            // The parameter header row is written only when at least one parameter was parsed.
            if (f.Parameters.Count > 0) {
                a.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(h)).AppendLine(StringTable.StringTable.Lookup(51906));
                foreach (Parameter o in f.Parameters) {
                    a.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(h))
                        .Append(StringTable.StringTable.Lookup(52180))
                        .Append(FormatSignatureName(o.Name, b.GetModifiers()))
                        .Append(StringTable.StringTable.Lookup(51700))
                        .Append(HtmlEncode(FallbackIfBlank(o.GetKind())))
                        .Append(StringTable.StringTable.Lookup(52244))
                        .Append(HtmlEncode(FallbackIfBlank(o.GetDescription())))
                        .Append(StringTable.StringTable.Lookup(52244))
                        .Append(HtmlEncode(FallbackIfBlank(o.GetAlias())))
                        .Append(StringTable.StringTable.Lookup(52316))
                        .Append(HtmlEncode(FallbackIfBlank(o.DefaultValue)))
                        .Append(StringTable.StringTable.Lookup(52388))
                        .Append(HtmlEncode(o.GetExample()))
                        .AppendLine(StringTable.StringTable.Lookup(51846));
                }
            }
            a.AppendLine(StringTable.StringTable.Lookup(52440));
            a.Append(StringTable.StringTable.Lookup(52460))
                .Append(HtmlEncode(h))
                .Append(StringTable.StringTable.Lookup(16042))
                .Append(HtmlEncode(BuildSourceSnippet(b.GetName(), k)))
                .AppendLine(StringTable.StringTable.Lookup(45958));
            a.AppendLine(StringTable.StringTable.Lookup(45958));
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsFunctionPointerDeclaration(string a) {
            if (string.IsNullOrWhiteSpace(a)) {
                return false;
            }
            string b = NormalizeDeclaration(a);
            bool c = b.StartsWith(StringTable.StringTable.Lookup(44982), StringComparison.Ordinal);
            bool d = b.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal);
            if (!c && !d) {
                return false;
            }
            // For the second prefix, only the text after '=' is checked, and a declaration with no
            // '=' never counts as a function pointer.
            if (d) {
                int e = b.IndexOf('=');
                if (e < 0) {
                    return false;
                }
                return HasFunctionPointerSignature(b.Substring(e + 1).Trim());
            }
            return HasFunctionPointerSignature(b.Substring(8).Trim());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HasFunctionPointerSignature(string a) {
            // d counts open '<' so that parentheses inside template arguments are ignored. A '>'
            // with no open '<' is treated as an ordinary character.
            int b = 0;
            int c = a.Length;
            int d = 0;
            while (b < c) {
                char e = a[b];
                if (e == '<') {
                    d++;
                    b++;
                    continue;
                }
                if (e == '>' && d > 0) {
                    d--;
                    b++;
                    continue;
                }
                if (d > 0) {
                    b++;
                    continue;
                }
                // Matches a parenthesised group containing '*' that is followed, after optional
                // whitespace, by another '('. For example, "void (*cb)(int)" gives true, while
                // "int f(int*)" gives false because nothing follows the group. If the parentheses
                // are unbalanced, the scan runs to the end and returns false.
                if (e == '(') {
                    int f = 1;
                    b++;
                    bool g = false;
                    for (; b < c && f > 0; b++) {
                        if (a[b] == '(') {
                            f++;
                        } else if (a[b] == ')') {
                            f--;
                        } else if (a[b] == '*') {
                            g = true;
                        }
                    }
                    if (g) {
                        int h = b;
                        for (; h < c && char.IsWhiteSpace(a[h]); h++) {
                        }
                        if (h < c && a[h] == '(') {
                            return true;
                        }
                    }
                } else {
                    b++;
                }
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Command ParseFunctionPointer(Declaration a, CommandSet b) {
            Command c = new Command();
            string d = NormalizeDeclaration(a.DeclarationText);
            if (d.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal)) {
                int e = d.IndexOf('=');
                if (e < 0) {
                    c.Name = GetSymbolName(a);
                    return c;
                }
                // The name is the text between the fixed 5-character prefix and '='. The alias
                // flag passed to ParseSignature keeps this name from being overwritten.
                c.Name = d.Substring(5, e - 5).Trim();
                ParseSignature(d.Substring(e + 1).Trim().TrimEnd(';').Trim(), c, b, true);
            } else {
                // The fixed 8-character prefix is skipped. The trailing ';' is trimmed so it does
                // not end up in the parameter text.
                ParseSignature(d.Substring(8).Trim().TrimEnd(';').Trim(), c, b, false);
            }
            return c;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ParseSignature(string a, Command b, CommandSet c, bool d) {
            int e = 0;
            int f = a.Length;
            int g = 0;
            int h = -1;
            int i = -1;
            // Same scan as HasFunctionPointerSignature, but it records where the pointer group is.
            // h is its '(' and i is its matching ')'.
            for (; e < f; ) {
                char j = a[e];
                if (j == '<') {
                    g++;
                    e++;
                    continue;
                }
                if (j == '>' && g > 0) {
                    g--;
                    e++;
                    continue;
                }
                if (g > 0) {
                    e++;
                    continue;
                }
                if (j == '(') {
                    int k = 1;
                    int l = e;
                    e++;
                    bool m = false;
                    for (; e < f && k > 0; e++) {
                        if (a[e] == '(') {
                            k++;
                        } else if (a[e] == ')') {
                            k--;
                        } else if (a[e] == '*') {
                            m = true;
                        }
                    }
                    if (!m) {
                        // e already points past the group, so the outer loop must not advance it
                        // again.
                        continue;
                    }
                    int n = e;
                    for (; n < f && char.IsWhiteSpace(a[n]); n++) {
                    }
                    if (n >= f || a[n] != '(') {
                        continue;
                    }
                    h = l;
                    // The for loop increments e after the closing ')', so the ')' sits at e - 1.
                    i = e - 1;
                    break;
                }
                e++;
            }
            // No pointer group was found. A plain declaration then takes its whole text as the
            // name, and an alias keeps the name ParseFunctionPointer set from before '='.
            if (h < 0) {
                if (!d) {
                    b.Name = a;
                }
                return;
            }
            // For "int (*Fn)(int a, char b)", the summary is "int", o is "*Fn", the name is "Fn"
            // (the text after the last '*'), and the parameters are "int a" and "char b".
            b.SetSummary(a.Substring(0, h).Trim());
            string o = a.Substring(h + 1, i - h - 1).Trim();
            if (!d) {
                int p = o.LastIndexOf('*');
                if (p >= 0) {
                    b.Name = o.Substring(p + 1).Trim();
                } else {
                    b.Name = o;
                }
            }
            int q = i + 1;
            for (; q < f && char.IsWhiteSpace(a[q]); q++) {
            }
            if (q < f && a[q] == '(') {
                int r = 1;
                int s = q + 1;
                int t = s;
                // t stops on the matching ')' without passing it, so u excludes it. If the
                // parentheses are unbalanced, u runs to the end of the text.
                while (t < f && r > 0) {
                    if (a[t] == '(') {
                        r++;
                    } else if (a[t] == ')') {
                        r--;
                    }
                    if (r > 0) {
                        t++;
                    }
                }
                string u = a.Substring(s, t - s);
                List<string> v = SplitTopLevel(u, ',');
                foreach (string w in v) {
                    string x = w.Trim();
                    // Blank entries and entries equal to StringTable value 52532 add no parameter.
                    if (!string.IsNullOrWhiteSpace(x) && x != StringTable.StringTable.Lookup(52532)) {
                        b.Parameters.Add(ParseParameter(x, c));
                    }
                }
            }
        }
    }
}

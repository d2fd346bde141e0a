/*
 * Builds the lookup data that the renderer's other partial parts read, and defines small mutable
 * holder types for command descriptions. The static constructor fills the header and footer text,
 * two ordinal string sets of declaration and member kinds, two compiled regular expressions and a
 * keyword set, all from the string table, before any static member of the class is first used.
 * Command owns a list of Parameter records, and CommandSet owns a dictionary of Option records
 * keyed by string. Both collections are created up front, so callers only add to them.
 * CallbackCache exposes one shared instance plus static delegate slots that stay null until
 * something assigns them.
 */
using Microsoft.Win32;
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Exception = System.Exception;
using Thread = System.Threading.Thread;  

namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        /// <summary>
        /// Runs once per application domain, on first access to a static member, so every field
        /// below is ready before other code reads it. If a lookup or a regex construction throws,
        /// the runtime wraps the error in a TypeInitializationException. Each later access to the
        /// class then throws again, so one bad table entry disables the whole class, not just one
        /// field.
        /// </summary>
        static CodeHtmlRenderer()
        {
            // Both notes are read once here and kept in their fields. Nothing in this constructor
            // checks what the lookups return.
            HeaderNote = StringTable.StringTable.Lookup(72764);
            FooterNote = StringTable.StringTable.Lookup(85584);
            // Ordinal comparison makes membership exact and case-sensitive, whatever the current
            // culture. A kind that differs only in case is not a member. The collection
            // initializer calls Add, and Add returns false on a repeat instead of throwing, so a
            // duplicate entry is dropped silently and the set can end up with fewer than five
            // members.
            DirectDeclarationKinds = new HashSet<string>(StringComparer.Ordinal)
            {
                StringTable.StringTable.Lookup(2254),
                StringTable.StringTable.Lookup(2198),
                StringTable.StringTable.Lookup(2212),
                StringTable.StringTable.Lookup(2228),
                StringTable.StringTable.Lookup(2242)
            };
            // Follows the same ordinal, case-sensitive rules as the declaration kinds. It holds at
            // most six distinct entries, and fewer if two lookups return equal strings.
            MethodMemberKinds = new HashSet<string>(StringComparer.Ordinal)
            {
                StringTable.StringTable.Lookup(16618),
                StringTable.StringTable.Lookup(16814),
                StringTable.StringTable.Lookup(16782),
                StringTable.StringTable.Lookup(16846),
                StringTable.StringTable.Lookup(16872),
                StringTable.StringTable.Lookup(16896)
            };
            // RegexOptions.Compiled makes construction slower once in exchange for faster matching
            // on every later call. Both patterns come from the table, so a malformed pattern
            // throws ArgumentException here, inside the static constructor, with the consequences
            // described above.
            IdentifierRegex = new Regex(StringTable.StringTable.Lookup(95286), RegexOptions.Compiled);
            TokenPattern = new Regex(StringTable.StringTable.Lookup(95510), RegexOptions.Compiled);
            // No comparer is passed, so the default string equality applies, which is also ordinal
            // and case-sensitive. Contains checks take constant time on average, no matter how
            // many keywords the set holds.
            Keywords = new HashSet<string>
            {
                StringTable.StringTable.Lookup(45018),
                StringTable.StringTable.Lookup(45036),
                StringTable.StringTable.Lookup(95724),
                StringTable.StringTable.Lookup(95736),
                StringTable.StringTable.Lookup(45270),
                StringTable.StringTable.Lookup(95748),
                StringTable.StringTable.Lookup(44928),
                StringTable.StringTable.Lookup(95760),
                StringTable.StringTable.Lookup(95772),
                StringTable.StringTable.Lookup(95790),
                StringTable.StringTable.Lookup(95810),
                StringTable.StringTable.Lookup(53436),
                StringTable.StringTable.Lookup(95830),
                StringTable.StringTable.Lookup(95850),
                StringTable.StringTable.Lookup(95872),
                StringTable.StringTable.Lookup(95892),
                StringTable.StringTable.Lookup(95910),
                StringTable.StringTable.Lookup(95924),
                StringTable.StringTable.Lookup(95946),
                StringTable.StringTable.Lookup(95968),
                StringTable.StringTable.Lookup(95990),
                StringTable.StringTable.Lookup(45284),
                StringTable.StringTable.Lookup(45070),
                StringTable.StringTable.Lookup(96014),
                StringTable.StringTable.Lookup(96032),
                StringTable.StringTable.Lookup(44894),
                StringTable.StringTable.Lookup(96048),
                StringTable.StringTable.Lookup(96064),
                StringTable.StringTable.Lookup(44942),
                StringTable.StringTable.Lookup(96092),
                StringTable.StringTable.Lookup(96104),
                StringTable.StringTable.Lookup(96124),
                StringTable.StringTable.Lookup(44912),
                StringTable.StringTable.Lookup(50442),
                StringTable.StringTable.Lookup(96140),
                StringTable.StringTable.Lookup(96154),
                StringTable.StringTable.Lookup(96164),
                StringTable.StringTable.Lookup(96180),
                StringTable.StringTable.Lookup(96192),
                StringTable.StringTable.Lookup(96200),
                StringTable.StringTable.Lookup(96216),
                StringTable.StringTable.Lookup(96226),
                StringTable.StringTable.Lookup(96238),
                StringTable.StringTable.Lookup(96256),
                StringTable.StringTable.Lookup(96278),
                StringTable.StringTable.Lookup(45090),
                StringTable.StringTable.Lookup(96288),
                StringTable.StringTable.Lookup(43470),
                StringTable.StringTable.Lookup(96306),
                StringTable.StringTable.Lookup(43622),
                StringTable.StringTable.Lookup(43600),
                StringTable.StringTable.Lookup(43584),
                StringTable.StringTable.Lookup(96326),
                StringTable.StringTable.Lookup(96346),
                StringTable.StringTable.Lookup(43156),
                StringTable.StringTable.Lookup(52920),
                StringTable.StringTable.Lookup(96382),
                StringTable.StringTable.Lookup(96396),
                StringTable.StringTable.Lookup(45054),
                StringTable.StringTable.Lookup(44574),
                StringTable.StringTable.Lookup(45110),
                StringTable.StringTable.Lookup(96412),
                StringTable.StringTable.Lookup(96438),
                StringTable.StringTable.Lookup(96454),
                StringTable.StringTable.Lookup(43136),
                StringTable.StringTable.Lookup(96470),
                StringTable.StringTable.Lookup(96482),
                StringTable.StringTable.Lookup(96510),
                StringTable.StringTable.Lookup(50456),
                StringTable.StringTable.Lookup(44902),
                StringTable.StringTable.Lookup(96524),
                StringTable.StringTable.Lookup(96542),
                StringTable.StringTable.Lookup(96558),
                StringTable.StringTable.Lookup(96578),
                StringTable.StringTable.Lookup(96592),
                StringTable.StringTable.Lookup(96612),
                StringTable.StringTable.Lookup(96626),
                StringTable.StringTable.Lookup(52532),
                StringTable.StringTable.Lookup(96644),
                StringTable.StringTable.Lookup(96664),
                StringTable.StringTable.Lookup(96682),
                StringTable.StringTable.Lookup(96696),
                StringTable.StringTable.Lookup(96708),
                StringTable.StringTable.Lookup(96720),
                StringTable.StringTable.Lookup(96734),
                StringTable.StringTable.Lookup(96746),
                StringTable.StringTable.Lookup(96758),
                StringTable.StringTable.Lookup(96770),
                StringTable.StringTable.Lookup(96784),
                StringTable.StringTable.Lookup(96796),
                StringTable.StringTable.Lookup(96808),
                StringTable.StringTable.Lookup(96818),
                StringTable.StringTable.Lookup(96834),
                StringTable.StringTable.Lookup(96852),
                StringTable.StringTable.Lookup(96868),
                StringTable.StringTable.Lookup(96880),
                StringTable.StringTable.Lookup(96900),
                StringTable.StringTable.Lookup(96916),
                StringTable.StringTable.Lookup(96932),
                StringTable.StringTable.Lookup(96950),
                StringTable.StringTable.Lookup(96966),
                StringTable.StringTable.Lookup(96982),
                StringTable.StringTable.Lookup(97000),
                StringTable.StringTable.Lookup(97018),
                StringTable.StringTable.Lookup(97036),
                StringTable.StringTable.Lookup(97054),
                StringTable.StringTable.Lookup(97074),
                StringTable.StringTable.Lookup(97094)
            };
        }

        /// <summary>
        /// Mutable record for one command: a name, a summary read and written through a method
        /// pair, and an ordered list of parameters.
        /// </summary>
        private sealed class Command
        {
            private string name;
            private string summary;
            private List<Parameter> parameters;

            public Command()
            {
                // The list is created here and its setter is private, so Parameters is never null
                // for an instance built by this constructor. Callers fill the list in place rather
                // than replacing it, and entries keep their insertion order.
                Parameters = new List<Parameter>();
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            /// <summary>
            /// Summary is exposed as a get/set method pair instead of a property. Both methods only
            /// read or write the field, with no checks, so the summary stays null until it is set.
            /// </summary>
            public string GetSummary()
            {
                return summary;
            }

            public void SetSummary(string value)
            {
                summary = value;
            }

            public List<Parameter> Parameters
            {
                get { return parameters; }
                private set { parameters = value; }
            }
        }

        /// <summary>
        /// Holds optional strings describing one parameter. Every field starts null, and nothing
        /// here validates the fields or ties them to each other. Callers must therefore handle
        /// unset values, such as a missing alias, default or example.
        /// </summary>
        private sealed class Parameter
        {
            private string name;
            private string kind;
            private string description;
            private string alias;
            private string defaultValue;
            private string example;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public string GetKind()
            {
                return kind;
            }

            public void SetKind(string value)
            {
                kind = value;
            }

            public string GetDescription()
            {
                return description;
            }

            public void SetDescription(string value)
            {
                description = value;
            }

            public string GetAlias()
            {
                return alias;
            }

            public void SetAlias(string value)
            {
                alias = value;
            }

            public string DefaultValue
            {
                get { return defaultValue; }
                set { defaultValue = value; }
            }

            public string GetExample()
            {
                return example;
            }

            public void SetExample(string value)
            {
                example = value;
            }
        }

        /// <summary>
        /// Groups options under a title and a footer, which start null. Despite its name,
        /// Parameters maps string keys to Option instances.
        /// </summary>
        private sealed class CommandSet
        {
            private string title;
            private string footer;
            private Dictionary<string, Option> options;

            public CommandSet()
            {
                // The ordinal comparer makes keys case-sensitive, so two keys that differ only in
                // case are separate entries. Dictionary.Add throws on a repeated key, while the
                // indexer overwrites the existing entry. Which of the two callers use decides how
                // duplicates are handled.
                Parameters = new Dictionary<string, Option>(StringComparer.Ordinal);
            }

            public string GetTitle()
            {
                return title;
            }

            public void SetTitle(string value)
            {
                title = value;
            }

            public string GetFooter()
            {
                return footer;
            }

            public void SetFooter(string value)
            {
                footer = value;
            }

            public Dictionary<string, Option> Parameters
            {
                get { return options; }
                private set { options = value; }
            }
        }

        /// <summary>
        /// Describes one option. Required starts false, the name, default value and help start
        /// null, and only the builder is set at construction.
        /// </summary>
        private sealed class Option
        {
            private string name;
            private bool required;
            private string defaultValue;
            private StringBuilder builder;
            private string help;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public bool GetRequired()
            {
                return required;
            }

            public void SetRequired(bool value)
            {
                required = value;
            }

            public string DefaultValue
            {
                get { return defaultValue; }
                set { defaultValue = value; }
            }

            public StringBuilder GetBuilder()
            {
                return builder;
            }

            private void SetBuilder(StringBuilder value)
            {
                builder = value;
            }

            public string GetHelp()
            {
                return help;
            }

            public void SetHelp(string value)
            {
                help = value;
            }

            public Option()
            {
                // The builder is created once here, and SetBuilder is private and called nowhere
                // else. GetBuilder therefore returns the same non-null StringBuilder for the
                // object's whole lifetime, and callers append to it rather than replacing it.
                SetBuilder(new StringBuilder());
            }
        }

        [Serializable]
        private sealed partial class CallbackCache
        {
            /// <summary>
            /// Single shared instance, created when the nested class is first initialized. The
            /// field is readonly, so it can never be reassigned.
            /// </summary>
            public static readonly CallbackCache Instance = new CallbackCache();
            /// <summary>
            /// These delegate fields are static and writable by any code that can reach the class,
            /// so there is one value per field, shared by all threads. Each stays null until
            /// assigned, and invoking one before then throws NullReferenceException. Because they
            /// are static, they are not part of any serialized instance state, despite the
            /// Serializable attribute.
            /// </summary>
            public static Func<Declarations.Declaration, int> RankSelector;
            public static Func<Declarations.Declaration, bool> IsFlag;
            public static Func<Declarations.Declaration, int> LengthSelector;
            public static Func<Declarations.Declaration, int> IndexSelector;
            public static Func<Declarations.Declaration, int> WeightSelector;
            public static Func<Declarations.Declaration, int> OffsetSelector;
            public static Func<string, string> NormalizeName;
            public static Func<string, bool> IsValidName;
            public static Func<string, bool> IsReservedName;
            public static Func<Declarations.Declaration, int> DepthSelector;
            public static Func<Declarations.Declaration, int> SizeSelector;
        }
    }
}

/*
 * Tests the AlraNix XAML compiler. Instantiate turns text into object graphs, Save writes graphs
 * back as text, and Compiler.Compare checks round trips; the same text can also be compiled to a
 * binary token form. The types at the top are fixtures, and tag names resolve to them through the
 * Tests.Xaml prefix and this assembly's module. Covered are primitive members, References inside
 * arrays, lists and hashtables, include files, services for IXAMLItem, mandatory and
 * typed-collection checks, error messages and the Tokenizer.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using AlraNix.XAML;
using Xunit;

namespace Tests.Xaml
{
    public enum Kind { Small, Large }

    [Serializable]
    public class Part
    {
        public string Name;
        public int Size;
    }

    [Serializable]
    public class Doc
    {
        public string Name;
        public int Count;
        public long Big;
        public double Ratio;
        public bool Flag;
        public DateTime When;
        public Kind Kind;
        public Color Color;
        public Part Main;
        public Part Link;
        public Part[] Items;
        [ContainsType(typeof(Part), "Name")]
        public Hashtable Table;
    }

    [Serializable]
    public class Extras
    {
        public string Name;
        /// <summary>
        /// Holds a default text plus language entries; the Extras test expects it saved as an
        /// attribute with its default text.
        /// </summary>
        public LocalString Title;
        public Guid Id;
        public ArrayList Values;
        /// <summary>
        /// Declared as object; the surrogate tests store a Type in it.
        /// </summary>
        public object Kind;
    }

    /// <summary>
    /// Name and Main carry [Mandatory] and Size does not, so a load without Main fails.
    /// </summary>
    public class Required : IHasMandatory
    {
        [Mandatory] public string Name;
        [Mandatory] public Part Main;
        public int Size;
    }

    public class Checked : IRequiresValidation
    {
        public int Size;

        /// <summary>
        /// Always reports field Size and this message, and passes only when Size is not negative.
        /// The compiler is expected to raise "field Size: must not be negative".
        /// </summary>
        public bool Validate(ref string field, ref string errorMessage)
        {
            field = "Size";
            errorMessage = "must not be negative";
            return Size >= 0;
        }
    }

    public class Service
    {
    }

    public class Setup : IXAMLItem
    {
        public string Name;
        public object Found;

        /// <summary>
        /// Called after loading with a host as service provider; keeps whatever the host returns
        /// for Service so the test can compare it.
        /// </summary>
        public void FinishedSetup(IServiceProvider host)
        {
            Found = host.GetService(typeof(Service));
        }
    }

    [Serializable]
    public class Animal
    {
        public string Name;
    }

    [Serializable]
    public class Park
    {
        public string Name;
        public Animal[] Animals;
        public Hashtable Pens;
        public Animal Star;
        public ArrayList Queue;
    }

    public class Aisle
    {
        public string Name;
        /// <summary>
        /// Every entry of Only must be an Animal.
        /// </summary>
        [ContainsType(typeof(Animal))] public ArrayList Only;
    }

    [Serializable]
    public class Cage
    {
        public string Name;
        public Type Species;
    }

    public class Turnstile : IXAMLItem
    {
        public string Name;
        public int Lanes;
        public int Calls;

        public void FinishedSetup(IServiceProvider host)
        {
            // Counts the calls so the test can check FinishedSetup runs once per load.
            Calls++;
        }
    }

    [Serializable]
    public class Derived : Part, IXamlDerivable
    {
        public string From;
        /// <summary>
        /// Counts as derived only when From is set, and DerivedFrom returns that value.
        /// </summary>
        public bool IsDerived { get { return From != null; } }
        public string DerivedFrom { get { return From; } }
        public FieldOverride[] FieldOverrides { get; set; }
    }

    [Serializable]
    public class Badge
    {
        public int Size;
        /// <summary>
        /// Name is read-only and returns null; Save must still write Size.
        /// </summary>
        public string Name { get { return null; } }
    }

    public class XamlTests
    {
        /// <summary>
        /// Covers each primitive kind, a Link attribute that points at root.Main by dotted path, a
        /// Reference inside Items and a Table entry with the key k.
        /// </summary>
        internal const string DocText = @"<Doc Name=""root"" Count=""7"" Big=""12345678901"" Ratio=""1.5"" Flag=""True"" When=""2020-03-04"" Kind=""Large"" Color=""Red"" Link=""root.Main"">
  <Main Name=""m"" Size=""3"" />
  <Items>
    <Reference Path=""root.Main"" />
    <Part Name=""a"" Size=""1"" />
  </Items>
  <Table>
    <Part _Key=""k"" Name=""t"" Size=""2"" />
  </Table>
</Doc>";

        /// <summary>
        /// Resolves tag names in this assembly's module under the "Tests.Xaml" prefix; the returned
        /// Tag's Object is the root.
        /// </summary>
        internal static Compiler.Tag Load(Compiler compiler, string text)
        {
            Compiler.InstantiateParams inst = new Compiler.InstantiateParams();
            inst.originalText = text;
            inst.modules = new Module[] { typeof(Doc).Module };
            inst.prefixes = new string[] { "Tests.Xaml" };
            return compiler.Instantiate(inst);
        }

        internal static object Load(string text)
        {
            return Load(new Compiler(), text).Object;
        }

        internal static string Save(object graph)
        {
            StringWriter writer = new StringWriter();
            // Saves graph as its own root, with its type's short name as the tag and empty or null
            // values for the remaining arguments.
            Compiler.Save(graph, graph, "", graph.GetType().Name, null, writer, null);
            return writer.ToString();
        }

        [Fact]
        public void InstantiateBuildsTheGraph()
        {
            Doc doc = (Doc)Load(DocText);
            Assert.Equal("root", doc.Name);
            Assert.Equal(7, doc.Count);
            Assert.Equal(12345678901L, doc.Big);
            Assert.Equal(1.5, doc.Ratio);
            Assert.True(doc.Flag);
            Assert.Equal(new DateTime(2020, 3, 4), doc.When);
            Assert.Equal(Kind.Large, doc.Kind);
            Assert.Equal(Color.Red.ToArgb(), doc.Color.ToArgb());
            Assert.Equal(3, doc.Main.Size);
            // Link and Items[0] must be the same instance as Main, since both name root.Main.
            Assert.Same(doc.Main, doc.Link);
            Assert.Equal(2, doc.Items.Length);
            Assert.Same(doc.Main, doc.Items[0]);
            Assert.Equal("a", doc.Items[1].Name);
            Assert.Equal(2, ((Part)doc.Table["k"]).Size);
        }

        [Fact]
        public void ReferencesInsideCollectionsLandInPlace()
        {
            // The Reference to Star comes before the Star element yet still fills the third array
            // slot, so references resolve after the whole document is read.
            Park park = (Park)Load(@"<Park Name=""w""><Animals><Animal Name=""Kim""/><Animal Name=""Lee""/><Reference Path=""w.Star""/></Animals><Star Name=""Pip""/></Park>");
            Assert.Equal(new[] { "Kim", "Lee", "Pip" }, Array.ConvertAll(park.Animals, a => a.Name));
            Assert.Same(park.Star, park.Animals[2]);

            // In a list, references keep their position between ordinary entries (B, A, C, A), and
            // paths reach list entries by their Name, as in z.Queue.C.
            park = (Park)Load(@"<Park Name=""z""><Star Name=""A""/><Queue><Animal Name=""B""/><Reference Path=""z.Star""/><Animal Name=""C""/><Reference Path=""z.Star""/></Queue><Animals><Reference Path=""z.Queue.C""/><Reference Path=""z.Queue.B""/><Reference Path=""z.Star""/></Animals></Park>");
            Assert.Equal(new[] { "B", "A", "C", "A" }, Array.ConvertAll(park.Queue.ToArray(), a => ((Animal)a).Name));
            Assert.Equal(new[] { "C", "B", "A" }, Array.ConvertAll(park.Animals, a => a.Name));
            Assert.Same(park.Star, park.Queue[3]);

            // A Reference placed in a hashtable is stored under its _Key.
            park = (Park)Load(@"<Park Name=""e""><Star Name=""Ivy""/><Pens><Reference _Key=""pond"" Path=""e.Star""/></Pens></Park>");
            Assert.Same(park.Star, park.Pens["pond"]);

            // Paths reach hashtable entries by key, and a Derived entry resolves like any Part.
            Doc doc = (Doc)Load(@"<Doc Name=""root""><Table><Derived _Key=""k"" Name=""d"" /></Table><Items><Part Name=""a"" /><Reference Path=""root.Table.k"" /></Items></Doc>");
            Assert.Same(doc.Table["k"], doc.Items[1]);

            Animal shared = new Animal { Name = "Pip" };
            park = new Park { Name = "s", Star = shared, Animals = new[] { new Animal { Name = "Kim" }, shared }, Pens = new Hashtable { { "pond", shared } } };
            // One Animal shared three ways must come back as one shared instance in all three
            // places, and Compare must find the two graphs equal.
            Park again = (Park)Load(Save(park));
            Assert.Same(again.Star, again.Animals[1]);
            Assert.Same(again.Star, again.Pens["pond"]);
            Assert.True(Compiler.Compare(park, again));
        }

        [Fact]
        public void SaveAndLoadBack()
        {
            Doc doc = (Doc)Load(DocText);
            string text = Save(doc);
            Doc again = (Doc)Load(text);
            Assert.True(Compiler.Compare(doc, again));

            Part part = new Part { Name = "a<b>'c", Size = 1 };
            text = Save(part);
            // Attribute values escape <, > and ' as XML entities, and the saved form puts spaces
            // around "=".
            Assert.Contains("Name = \"a&lt;b&gt;&apos;c\"", text);
            Assert.Equal(part.Name, ((Part)Load(text)).Name);

            // DerivedFrom must appear exactly once in the saved text.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Save(new Derived { Name = "d", From = "base" }), "DerivedFrom"));
            Assert.Contains("Size = \"2\"", Save(new Badge { Size = 2 }));
        }

        internal static string TempFile(string text)
        {
            // Each call writes a new GUID-named xml file in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), "xaml-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SaveToAFileAndLoadIt()
        {
            Doc doc = (Doc)Load(DocText);
            // The file starts with other text, and the load still matches, so Save replaces the
            // file's contents.
            string path = TempFile("old");
            Compiler.Save(doc, doc, "", "Doc", null, path, null);
            Doc again = (Doc)new Compiler().Instantiate(path, new Module[] { typeof(Doc).Module }, null, new string[] { "Tests.Xaml" }).Object;
            Assert.True(Compiler.Compare(doc, again));
        }

        [Fact]
        public void CompiledBinaryFormLoads()
        {
            // Compile turns the text into bytes that Instantiate accepts with the same module and
            // prefix, giving a graph equal to the one loaded from text.
            byte[] binary = new Compiler().Compile(DocText);
            Doc doc = (Doc)new Compiler().Instantiate(binary, new Module[] { typeof(Doc).Module }, new string[] { "Tests.Xaml" }).Object;
            Assert.True(Compiler.Compare(Load(DocText), doc));
        }

        [Fact]
        public void ConvertedFileLoadsAsBinary()
        {
            string path = TempFile(DocText);
            Compiler.ConvertFileToBinary(path);
            // After conversion the file holds the binary form, checked through eight ASCII bytes
            // at offset 2.
            Assert.Equal("RADEOTOK", Encoding.ASCII.GetString(File.ReadAllBytes(path), 2, 8));
            Doc doc = (Doc)new Compiler().Instantiate(true, path, new Module[] { typeof(Doc).Module }, null, new string[] { "Tests.Xaml" }).Object;
            Assert.True(Compiler.Compare(Load(DocText), doc));

            // Each line is padded with 80 spaces; converting that file must give exactly the bytes
            // Compile gives for the same text.
            string padded = DocText.Replace("\n", "\n" + new string(' ', 80));
            path = TempFile(padded);
            Compiler.ConvertFileToBinary(path);
            Assert.Equal(new Compiler().Compile(padded), File.ReadAllBytes(path));
        }

        [Fact]
        public void IncludeLoadsAnotherFileIntoTheParent()
        {
            // An include element loads another file's element into the parent as if written
            // inline, so the included Main becomes doc.Main.
            string part = TempFile(@"<Main Name=""m"" Size=""3"" />");
            Doc doc = (Doc)Load(@"<Doc Name=""root""><include href=""" + part + @""" /></Doc>");
            Assert.Equal(3, doc.Main.Size);

            // Items follows the include here, and the Link to root.Items.a still resolves, so the
            // include does not disturb references to later siblings.
            doc = (Doc)Load(@"<Doc Name=""root"" Link=""root.Items.a""><include href=""" + part + @""" /><Items><Part Name=""a"" Size=""1"" /></Items></Doc>");
            Assert.Equal(3, doc.Main.Size);
            Assert.Same(doc.Items[0], doc.Link);
        }

        [Fact]
        public void FinishedSetupGetsTheServicesAndDerivedObjectsAreAnnounced()
        {
            Compiler compiler = new Compiler();
            Service service = new Service();
            compiler.AddService(typeof(Service), service);
            ArrayList announced = new ArrayList();
            // DeriveObject is expected once for each loaded Derived with From set, in load order,
            // and it keeps firing across loads on the same compiler.
            compiler.DeriveObject += (sender, fixUp) => announced.Add(fixUp.Object);

            Setup setup = (Setup)Load(compiler, @"<Setup Name=""s"" />").Object;
            Assert.Same(service, setup.Found);

            Derived derived = (Derived)Load(compiler, @"<Derived Name=""d"" From=""base"" />").Object;
            Assert.Equal(new object[] { derived }, announced.ToArray());

            Derived second = (Derived)Load(compiler, @"<Derived Name=""e"" From=""base"" />").Object;
            Assert.Equal(new object[] { derived, second }, announced.ToArray());
        }

        [Fact]
        public void FinishedSetupIsCalledOncePerObject()
        {
            // A single load must call FinishedSetup exactly once.
            Assert.Equal(1, ((Turnstile)Load(@"<Turnstile Name=""main"" Lanes=""2"" />")).Calls);
        }

        [Fact]
        public void TokenizerReadsQuotesEscapesAndCommentsAndSavesTokens()
        {
            Tokenizer tokens = new Tokenizer();
            tokens.ProcessCPPComments = true;
            // C++ comments stay as tokens until RemoveCPPComments. Inside a quoted token, \t
            // becomes a tab and \" a quote while the outer quotes remain; 'c' stays whole and -5
            // is one token.
            tokens.Read("call(\"a\\tb \\\"q\\\"\", 'c', -5) // note\nx = y;");
            tokens.RemoveCPPComments();
            Assert.Equal(new[] { "call", "(", "\"a\tb \"q\"\"", ",", "'c'", ",", "-5", ")", "x", "=", "y", ";" }, Array.ConvertAll(tokens.Tokens, t => t.Item));
            // GetNext, MustBe and GetNextRemoveQuotes move one cursor through Tokens, and the last
            // one strips the outer quotes.
            Assert.Equal("call", tokens.GetNext());
            tokens.MustBe("(");
            Assert.Equal("a\tb \"q\"", tokens.GetNextRemoveQuotes());

            MemoryStream stream = new MemoryStream();
            // Save and Load must keep every token's text.
            tokens.Save(stream);
            Tokenizer loaded = new Tokenizer();
            loaded.Load(new MemoryStream(stream.ToArray()));
            Assert.Equal(Array.ConvertAll(tokens.Tokens, t => t.Item), Array.ConvertAll(loaded.Tokens, t => t.Item));

            // SkipToNext throws SyntaxException when the token never appears.
            Assert.Throws<Tokenizer.SyntaxException>(() => loaded.SkipToNext("nowhere"));

            // An unterminated quote becomes a lone quote token rather than an error.
            tokens.Read("a = \"");
            Assert.Equal(new[] { "a", "=", "\"" }, Array.ConvertAll(tokens.Tokens, t => t.Item));
        }

        [Fact]
        public void LinesAfterACommentAreCountedOnce()
        {
            Tokenizer tokens = new Tokenizer();
            tokens.ProcessPoundComments = true;
            tokens.Read("x # note\ny");
            Assert.Equal(2, tokens.Tokens[tokens.Tokens.Length - 1].Line);
        }

        [Fact]
        public void LocalStringSavedAsTextLoadsBack()
        {
            Extras extras = new Extras();
            extras.Name = "x";
            // Each LangEntry pairs a language code with its text.
            extras.Title = new LocalString("Hello", new LocalString.LangEntry[] { new LocalString.LangEntry("DE-DE", "Hallo") });
            string text = Save(extras);
            Assert.Contains("Title = \"Hello\"", text);
            Assert.Equal("Hello", ((Extras)Load(text)).Title.Default);
        }

        [Fact]
        public void GuidMembersLoad()
        {
            Guid id = Guid.NewGuid();
            Assert.Equal(id, ((Extras)Load(@"<Extras Name=""x"" Id=""" + id + @""" />")).Id);
        }

        [Fact]
        public void CollectionsOfPrimitivesLoadBack()
        {
            Extras extras = new Extras();
            extras.Name = "x";
            // Five primitive types; each is saved as an element named by its type, such as
            // <Boolean Value = "True" />, and must load back with the same type and value.
            extras.Values = new ArrayList(new object[] { true, 2.5, 5L, (byte)7, 'c' });
            string text = Save(extras);
            Assert.Contains("<Boolean Value = \"True\" />", text);
            Assert.Equal(extras.Values.ToArray(), ((Extras)Load(text)).Values.ToArray());
        }

        [Fact]
        public void HashtableOfPrimitivesLoadsBack()
        {
            // String and int values in a hashtable must load back with their types.
            Park park = new Park { Name = "m", Pens = new Hashtable { { "am", "fish" }, { "pm", 3 } } };
            Park again = (Park)Load(Save(park));
            Assert.Equal("fish", again.Pens["am"]);
            Assert.Equal(3, again.Pens["pm"]);
        }

        [Fact]
        public void TypeSurrogateKeepsTheAssembly()
        {
            Extras extras = new Extras();
            extras.Name = "x";
            extras.Kind = typeof(Part);
            // Mapping Type to TypeSerializerSurrogate saves the assembly name with the type. A
            // type nested in Compiler also loads back as the same Type object.
            Hashtable surrogates = new Hashtable();
            surrogates[typeof(Type)] = typeof(TypeSerializerSurrogate);
            StringWriter writer = new StringWriter();
            Compiler.Save(extras, extras, "", "Extras", null, writer, surrogates);
            Assert.Contains("AssemblyName = \"Tests\"", writer.ToString());
            Assert.Same(typeof(Part), ((Extras)Load(writer.ToString())).Kind);

            extras.Kind = typeof(Compiler.Tag);
            writer = new StringWriter();
            Compiler.Save(extras, extras, "", "Extras", null, writer, surrogates);
            Assert.Same(typeof(Compiler.Tag), ((Extras)Load(writer.ToString())).Kind);
        }

        [Fact]
        public void TypeMembersLoadBack()
        {
            // A member declared as Type, holding a type from System.Drawing, loads back as the
            // same Type object.
            Cage cage = new Cage { Name = "c", Species = typeof(Color) };
            Hashtable surrogates = new Hashtable();
            surrogates[typeof(Type)] = typeof(TypeSerializerSurrogate);
            StringWriter writer = new StringWriter();
            Compiler.Save(cage, cage, "", "Cage", null, writer, surrogates);
            Assert.Same(typeof(Color), ((Cage)Load(writer.ToString())).Species);
        }

        [Fact]
        public void MandatoryMembersMustBeGiven()
        {
            Required given = (Required)Load(@"<Required Name=""r"" Size=""1""><Main Name=""m"" /></Required>");
            Assert.Equal("m", given.Main.Name);

            // Without Main the load throws an ApplicationException whose message names Main.
            Exception missing = Assert.Throws<ApplicationException>(() => Load(@"<Required Name=""r"" Size=""1"" />"));
            Assert.StartsWith("Mandatory field missing: Main", missing.Message);
        }

        [Fact]
        public void ContainsTypeChecksEveryEntry()
        {
            Assert.Single(((Aisle)Load(@"<Aisle Name=""a""><Only><Animal Name=""x""/></Only></Aisle>")).Only);
            // A Part in a list restricted to Animal fails with a message naming the list and the
            // required type.
            Exception wrong = Assert.Throws<ApplicationException>(() => Load(@"<Aisle Name=""a""><Only><Animal Name=""x""/><Part Name=""k""/></Only></Aisle>"));
            Assert.StartsWith("Entries in Only must be of type Tests.Xaml.Animal", wrong.Message);
        }

        [Fact]
        public void MalformedTagsAndBadDocumentsAreRefused()
        {
            // Four bad inputs and their expected messages: a primitive element without "=", an
            // unknown tag, a failed Validate and a mismatched close tag.
            Exception syntax = Assert.Throws<Tokenizer.SyntaxException>(() => Load(@"<Extras Name=""x""><Values><Int32 Value 5 /></Values></Extras>"));
            Assert.StartsWith("Expected 'Value ='", syntax.Message);

            Assert.StartsWith("Could not locate object Nope", Assert.Throws<ApplicationException>(() => Load(@"<Doc Name=""root""><Nope /></Doc>")).Message);
            Assert.StartsWith("field Size: must not be negative", Assert.Throws<ApplicationException>(() => Load(@"<Checked Size=""-1"" />")).Message);
            Assert.Contains("found 'Items' close tag", Assert.Throws<ApplicationException>(() => Load(@"<Doc Name=""root""><Main Name=""m""></Items></Doc>")).Message);
        }

        [Fact]
        public void FixUpWithoutErrorsKeepsUnresolvedPaths()
        {
            Compiler compiler = new Compiler();
            // DelayedFixUp defers resolving references. FixUp(false) then leaves the unresolved
            // Link null, while FixUp(true) throws naming the item and its full path.
            compiler.DelayedFixUp = true;
            Doc doc = (Doc)Load(compiler, @"<Doc Name=""root"" Link=""root.Missing"" />").Object;

            compiler.FixUp(false, doc);
            Assert.Null(doc.Link);
            Assert.StartsWith("Unable to resolve item Missing of root.Missing", Assert.Throws<ApplicationException>(() => compiler.FixUp(true, doc)).Message);
        }
    }
}

/*
 * Checks PropertyLinkManager's bookkeeping of links keyed by source path and property name, with
 * its Changed and LinkRemoved events. GetLinks with a path matches that path and its dotted
 * children but not other paths that merely start with the same characters.
 */
using System.Collections.Generic;
using Welvilor.Utilities;
using Xunit;

namespace Tests
{
    public class WelvilorTests
    {
        /// <summary>
        /// Builds a link; the asserts expect its ToString to read "source/property".
        /// </summary>
        private static PropertyLink Link(string source, string property, string target)
        {
            PropertyLink link = new PropertyLink();
            link.SourcePath = source;
            link.PropertyName = property;
            link.TargetPath = target;
            return link;
        }

        [Fact]
        public void LinksAreAddedUpdatedAndRemovedWithTheirEvents()
        {
            PropertyLinkManager links = new PropertyLinkManager();
            int changed = 0;
            List<string> removed = new List<string>();
            links.Changed += delegate { changed++; };
            links.LinkRemoved += (source, property) => removed.Add(source + "/" + property);

            links.AddLink(Link("a", "Text", "b"));
            links.AddLink(Link("a.x", "Value", "c"));
            Assert.Equal(2, changed);
            Assert.Equal(2, links.GetLinks("a").Length);

            PropertyLink replacement = Link("a", "Text", "d");
            // UpdateLink replaces the link found by source and property, and the replacement takes
            // its place at the front of the list.
            links.UpdateLink("a", "Text", replacement);
            Assert.Equal(3, changed);
            Assert.Same(replacement, links.GetLinks()[0]);

            // A second a/Text link followed by one removal leaves no a/Text link, one LinkRemoved
            // call and a single extra Changed between them.
            links.AddLink(Link("a", "Text", "e"));
            links.RemoveLink(replacement);
            Assert.Equal(new[] { "a/Text" }, removed);
            Assert.Equal(4, changed);
            Assert.Equal(new[] { "a.x/Value" }, System.Array.ConvertAll(links.GetLinks(), l => l.ToString()));
        }

        [Fact]
        public void GetLinksLeavesOutObjectsThatOnlyShareThePrefix()
        {
            PropertyLinkManager links = new PropertyLinkManager();
            links.AddLink(Link("a", "Text", "t"));
            links.AddLink(Link("a.x", "Text", "t"));
            // "ab.x" shares its first character with "a" but is not under it, so only "a" and
            // "a.x" come back.
            links.AddLink(Link("ab.x", "Text", "t"));
            Assert.Equal(new[] { "a/Text", "a.x/Text" }, System.Array.ConvertAll(links.GetLinks("a"), l => l.ToString()));
        }
    }
}

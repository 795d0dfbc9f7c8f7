/*
 * Loads the release notes embedded in the assembly, once and lazily, and formats them as plain
 * text. Current is null when the resource is missing, has no non-null groups, or fails to read or
 * parse. Read or parse failures are logged.
 */
using ZenbeTro.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenbeTro.Services.Updates
{
    // Release notes embedded in the build and therefore valid for the running
    // executable.
    internal sealed class BundledReleaseNotes
    {
        /// <summary>
        /// Lazy runs Load at most once, so a null result stays in place for the life of the
        /// process.
        /// </summary>
        private static readonly Lazy<BundledReleaseNotes> bundled = new(Load);

        internal static BundledReleaseNotes Current => bundled.Value;

        public string Version { get; set; }

        public string Date { get; set; }

        public List<Group> Groups { get; set; }

        /// <summary>
        /// Groups are separated by a blank line. Each group is its title followed by one bullet per
        /// item. For example, a group "Fixes" with items ["A","B"] gives "Fixes\n• A\n• B". A null
        /// Items list produces the title only.
        /// </summary>
        internal string Format() => string.Join(
            "\n\n",
            Groups.Select(group => group.Title + "\n" +
                string.Join("\n", (group.Items ?? []).Select(item => "• " + item))));

        private static BundledReleaseNotes Load()
        {
            try
            {
                var assembly = typeof(BundledReleaseNotes).Assembly;
                using var resource = assembly.GetManifestResourceStream(
                    "ZenbeTro.Resources.release_notes.json");
                if (resource is null)
                    return null;
                using var reader = new StreamReader(resource);
                var notes = JsonConvert.DeserializeObject<BundledReleaseNotes>(
                    reader.ReadToEnd());
                if (notes?.Groups is null)
                    return null;
                // Null groups are removed so that Format never dereferences one. If that leaves no
                // groups, the whole result is null.
                notes.Groups.RemoveAll(group => group is null);
                return notes.Groups.Count > 0 ? notes : null;
            }
            catch (Exception error) when (error is IOException or JsonException)
            {
                // Only IO and JSON errors are logged and turned into null. Other exceptions reach
                // the caller of Current.
                LoggingHelper.Log("Release notes failed to load: " + error.Message);
                return null;
            }
        }

        public sealed class Group
        {
            public string Title { get; set; }

            public string Style { get; set; }

            public List<string> Items { get; set; }
        }
    }
}

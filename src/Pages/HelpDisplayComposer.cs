using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Pages;

/// <summary>
/// Pure composition of the admin help page's display sections: the shared backend list with
/// `whatsNew` excised and the runtime changelog added as one section.
///
/// The runtime section combines the cards of the current release with those of the bundled
/// `whatsNew`, and gets an order one past the highest order of the shared list (including the
/// bundled `whatsNew` and the current release), so it sorts after every shared section.
/// The bundled `whatsNew` itself is always dropped from the display list.
/// </summary>
public static class HelpDisplayComposer {
    public const string BundledWhatsNewId = "whatsNew";

    public static List<TSection> Compose<TSection, TCard>(
        IEnumerable<TSection> shared,
        TSection currentRelease,
        Func<TSection, string> idOf,
        Func<TSection, int> orderOf,
        Func<TSection, IEnumerable<TCard>> cardsOf,
        Func<TSection, IEnumerable<TCard>, int, TSection> rebuild)
        where TSection : class {
        // Materialize once, because shared is read several times below.
        var listed = shared.ToList();
        var bundled = listed.FirstOrDefault(section => idOf(section) == BundledWhatsNewId);

        var display = listed.Where(section => idOf(section) != BundledWhatsNewId).ToList();

        // When there is no current release, the bundled section stands in as the base for rebuild,
        // so its cards still show.
        var release = currentRelease ?? bundled;
        if (release is not null) {
            var cards = new List<TCard>();
            if (currentRelease is not null) {
                // Current release cards come first, then the bundled ones.
                cards.AddRange(cardsOf(currentRelease));
            }

            if (bundled is not null) {
                cards.AddRange(cardsOf(bundled));
            }

            // Runtime order is the max over the shared list plus the current release, plus one;
            // with no sections at all it is 0, from the -1 default. Example: orders 1, 4 and a
            // release at 7 give 8. Adding one overflows at int.MaxValue.
            var runtimeOrder = (currentRelease is not null ? listed.Append(currentRelease) : listed).Select(orderOf).DefaultIfEmpty(-1).Max() + 1;
            display.Add(rebuild(release, cards, runtimeOrder));
        }

        // OrderBy is stable, so sections with equal orders keep their list order.
        return display.OrderBy(orderOf).ToList();
    }
}

/*
 * Pairs a menu title and glyph with the page view model shown when the item is selected. All
 * values are fixed at construction.
 */
namespace BELREVEL.ViewModels
{
    public sealed class NavigationItem
    {
        public NavigationItem(string title, string glyph, PageViewModel page)
        {
            Title = title;
            Glyph = glyph;
            Page = page;
        }

        public string Title { get; private set; }

        public string Glyph { get; private set; }

        public PageViewModel Page { get; private set; }
    }
}

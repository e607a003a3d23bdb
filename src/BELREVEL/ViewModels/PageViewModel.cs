/*
 * Abstract base that gives every page a title and subtitle fixed at construction. MainViewModel
 * reads Title to build CurrentPageTitle.
 */
namespace BELREVEL.ViewModels
{
    public abstract class PageViewModel : ObservableObject
    {
        protected PageViewModel(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public string Title { get; private set; }

        public string Subtitle { get; private set; }
    }
}

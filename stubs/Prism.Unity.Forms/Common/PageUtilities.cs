// Stand-in for Prism.Forms' PageUtilities (Prism is not served).
using System.Linq;
using Xamarin.Forms;

namespace Prism.Common
{
    public static class PageUtilities
    {
        /// <summary>The page the user sees: the top modal page, or else the given page, each down through
        /// the current page of a NavigationPage or TabbedPage.</summary>
        public static Page GetCurrentPage(Page mainPage)
        {
            Page page = mainPage.Navigation.ModalStack.LastOrDefault() ?? mainPage;
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
            {
                page = container.CurrentPage;
            }
            return page;
        }
    }
}

using System.Collections.Generic;
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Carousel of content pages that passes its navigation lifetime on to each of them.
    /// </summary>
    class MyCarouselPage : CarouselPage, IPageLifetime
    {
        public MyCarouselPage(IEnumerable<ContentPage> pages)
        {
            foreach (ContentPage page in pages)
                Children.Add(page);
        }

        public void SetCurrentPage(int index)
        {
            CurrentPage = Children[index];
        }

        public void NavPop()
        {
            foreach (ContentPage page in Children)
                (page as IPageLifetime)?.NavPop();
        }

        public void NavPush()
        {
            foreach (ContentPage page in Children)
                (page as IPageLifetime)?.NavPush();
        }
    }
}

/*
 * ListView that builds its own MenuListData from the access value and shows each entry as a
 * MyImageCell, in a transparent list without separators.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace LanmeRen
{
    public class MenuListView : ListView
    {
        public MenuListView(int access)
        {
            List<MenuItem> data = new MenuListData(access);

            ItemsSource = data;
            VerticalOptions = LayoutOptions.StartAndExpand;

            BackgroundColor = Color.Transparent;
            SeparatorVisibility = SeparatorVisibility.None;

            // Fixed height used for every row, which fits the icon-and-title cell.
            RowHeight = 65;

            var cell = new DataTemplate(typeof(MyImageCell));

            // Binds each MenuItem's Title and IconSource to the cell's name and image.
            cell.SetBinding(MyImageCell.NameProperty, "Title");
            cell.SetBinding(MyImageCell.ImageProperty, "IconSource");

            ItemTemplate = cell;
        }
    }
}

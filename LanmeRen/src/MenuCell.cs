/*
 * Image cell whose text defaults to one fixed grey.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    public class MenuCell : ImageCell
    {
        public MenuCell()
        {
            TextColor = Color.FromHex("AAAAAA");
        }
    }
}

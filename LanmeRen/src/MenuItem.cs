/*
 * Holds one side-menu row. Only TextColor and BackgroundColor raise PropertyChanged, so a bound
 * cell repaints when SetColors switches the row between selected (white on red) and unselected
 * (grey on transparent).
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// One side-menu row: its text, icon, the page it opens and the colours its cell shows.
    /// </summary>
    public class MenuItem : INotifyPropertyChanged
    {
        Color _textColor = Color.FromHex("AAAAAA");
        Color _backgroundColor = Color.Transparent;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These three raise no change notice, so changing them after binding does not update the
        /// cell.
        /// </summary>
        public string Title { get; set; }
        public string IconSource { get; set; }
        public Type TargetType { get; set; }

        public Color TextColor
        {
            get { return _textColor; }
            set { _textColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextColor))); }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set { _backgroundColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor))); }
        }

        public void SetColors(bool selected)
        {
            // The grey here must match the _textColor initial value so an unselected row looks the
            // same before and after a SetColors(false) call.
            TextColor = selected ? Color.White : Color.FromHex("AAAAAA");
            BackgroundColor = selected ? Color.Red : Color.Transparent;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}

/*
 * Event data carrying one search string, set once at construction.
 */
using System;
using Xamarin.Forms;

namespace LanmeRen
{
    public class SearchArgs : EventArgs
    {
        public string searchParm { get; private set; }
        public SearchArgs (string parm)
        {
            searchParm = parm;
        }
    }                        
}

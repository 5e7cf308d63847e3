/*
 * An Image subclass that holds a ForegroundColor value and announces each change to it through its
 * own PropertyChanged event.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
    public class MenuImage : Image, INotifyPropertyChanged
    {
        private Color _ForegroundColor;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Color ForegroundColor
        {
            get { return _ForegroundColor; }
            // Raises the notification on every assignment, even when the new color equals the old
            // one.
            set
            {
                _ForegroundColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ForegroundColor"));
            }
        }
    }
}

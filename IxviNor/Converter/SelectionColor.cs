/*
 * Holds a shared static highlight colour and a small holder class that exposes a StackLayout cell.
 */
using System;
using IxviNor.Views;
using Xamarin.Forms;

namespace IxviNor.Converter
{
    public class SelectionColor
    {
        public static Color Highlighted = Color.FromHex("#30FFFFFF");
    }

    public class SelectionBehaviorController
    {
        public StackLayout Cell { get; set; }
    }
}

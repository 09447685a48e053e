using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace IxviNor.Views
{
    /// <summary>
    /// A label whose http(s) link opens in the browser when the label is tapped.
    /// </summary>
    public class LinksLabel : Label
    {
        static readonly Regex Link = new Regex(@"https?://\S+");

        public LinksLabel()
        {
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    Match match = Link.Match(Text ?? string.Empty);
                    if (match.Success)
                    {
                        Device.OpenUri(new Uri(match.Value));
                    }
                })
            });
        }
    }
}

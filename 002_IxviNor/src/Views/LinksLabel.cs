using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace IxviNor.Views
{
    /// <summary>
    /// A label whose http(s) links are shown as tappable spans that open in the browser.
    /// </summary>
    public class LinksLabel : Label
    {
        static readonly Regex Link = new Regex(@"https?://[^\s]+");

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == TextProperty.PropertyName && Text != null && Link.IsMatch(Text))
            {
                var text = Text;
                var formatted = new FormattedString();
                int start = 0;
                foreach (Match match in Link.Matches(text))
                {
                    formatted.Spans.Add(new Span { Text = text.Substring(start, match.Index - start) });
                    var link = new Span { Text = match.Value, TextColor = Color.FromHex("#0077C0"), TextDecorations = TextDecorations.Underline };
                    var uri = new Uri(match.Value);
                    link.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Device.OpenUri(uri)) });
                    formatted.Spans.Add(link);
                    start = match.Index + match.Length;
                }
                formatted.Spans.Add(new Span { Text = text.Substring(start) });
                FormattedText = formatted;
            }
        }
    }
}

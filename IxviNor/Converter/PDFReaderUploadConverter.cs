/*
 * A one-way converter that turns a bound PostDetail into true only when it has a non-empty PDFUrl.
 */
using IxviNor.Models;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace IxviNor.Converter
{
    public class PDFReaderUploadConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The `as` cast yields null for any other type, so such bindings give false.
            PostDetail postDetail = value as PostDetail;
            if (postDetail != null && !String.IsNullOrEmpty(postDetail.PDFUrl))
            {
                return true;
            }
            return false;
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Convert is supported.
            throw new NotSupportedException();
        }
    }
}

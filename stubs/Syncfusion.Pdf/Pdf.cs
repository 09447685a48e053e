// Stand-in for Syncfusion.Pdf and Syncfusion.Drawing: the drawing calls the app makes are
// recorded per page and written as a real PDF through PdfPig's builder. Syncfusion's origin is the
// top left of the page, PdfPig's the bottom left. With no valid licence every page carries the
// trial line, as Syncfusion's unlicensed library does.
using System.Collections.Generic;
using System.IO;
using Syncfusion.Drawing;
using Syncfusion.Licensing;
using Syncfusion.Pdf.Graphics;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Drawing
{
    public struct PointF
    {
        public PointF(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }

    public struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
    }
}

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        public void Save(Stream stream)
        {
            var builder = new PdfDocumentBuilder();
            // Helvetica is the only family the app asks for.
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var page in Pages.All)
            {
                var output = builder.AddPage(PageSize.A4);
                double height = output.PageSize.Height;
                if (!SyncfusionLicenseProvider.IsLicensed)
                    output.AddText(SyncfusionLicenseProvider.TrialMessage, 8, new PdfPoint(5, height - 10), font);
                foreach (var op in page.Graphics.Operations)
                {
                    if (op.Text != null)
                    {
                        output.SetTextAndFillColor(op.Brush.R, op.Brush.G, op.Brush.B);
                        // Every string is set in Helvetica whatever family its PdfStandardFont
                        // names, where Syncfusion draws in the requested family; only the font's
                        // size is used.
                        output.AddText(op.Text, op.Font.Size, new PdfPoint(op.At.X, height - op.At.Y - op.Font.Size), font);
                        output.ResetColor();
                    }
                    else
                    {
                        var box = new PdfRectangle(op.Box.X, height - op.Box.Y - op.Box.Height, op.Box.X + op.Box.Width, height - op.Box.Y);
                        // Any image that does not start with the PNG signature is passed on as
                        // JPEG, so other formats Syncfusion's PdfBitmap accepts, such as BMP or
                        // GIF, are not handled in this stub.
                        if (op.Image.IsPng)
                            output.AddPng(op.Image.Data, box);
                        else
                            output.AddJpeg(op.Image.Data, box);
                    }
                }
            }
            var bytes = builder.Build();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Does nothing in this stub, whereas Syncfusion's Close(true) releases the document and
        /// its pages.
        /// </summary>
        public void Close(bool completely)
        {
        }
    }

    public class PdfPageCollection
    {
        internal List<PdfPage> All { get; } = new List<PdfPage>();

        public PdfPage Add()
        {
            var page = new PdfPage();
            All.Add(page);
            return page;
        }
    }

    public class PdfPage
    {
        public PdfGraphics Graphics { get; } = new PdfGraphics();
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public enum PdfFontFamily { Helvetica, Courier, TimesRoman, Symbol, ZapfDingbats }

    public abstract class PdfFont
    {
        public PdfFontFamily FontFamily { get; protected set; }
        public float Size { get; protected set; }
    }

    public class PdfStandardFont : PdfFont
    {
        public PdfStandardFont(PdfFontFamily fontFamily, float size)
        {
            FontFamily = fontFamily;
            Size = size;
        }
    }

    public class PdfBrush
    {
        internal PdfBrush(byte r, byte g, byte b) { R = r; G = g; B = b; }
        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new PdfBrush(0, 0, 0);
        public static PdfBrush Green { get; } = new PdfBrush(0, 128, 0);
        public static PdfBrush Red { get; } = new PdfBrush(255, 0, 0);
    }

    public abstract class PdfImage
    {
        internal byte[] Data { get; set; }
        internal bool IsPng => Data.Length > 4 && Data[0] == 0x89 && Data[1] == 'P' && Data[2] == 'N' && Data[3] == 'G';
    }

    public class PdfBitmap : PdfImage
    {
        public PdfBitmap(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Data = copy.ToArray();
            }
        }
    }

    public class PdfGraphics
    {
        internal class Operation
        {
            public string Text;
            public PdfFont Font;
            public PdfBrush Brush;
            public PointF At;
            public PdfImage Image;
            public RectangleF Box;
        }

        internal List<Operation> Operations { get; } = new List<Operation>();

        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point) =>
            Operations.Add(new Operation { Text = s ?? string.Empty, Font = font, Brush = brush, At = point });

        public void DrawImage(PdfImage image, RectangleF rectangle) =>
            Operations.Add(new Operation { Image = image, Box = rectangle });
    }
}
